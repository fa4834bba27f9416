/*
 * Rescales normalized key times, which run from 0 to 1, when a controller's playback length grows,
 * so each key keeps its time in seconds. Validate guards each public entry and refuses to shorten.
 * Scale maps a time t to t*old/new. Slope multiplies tangents by new/old, because a slope per
 * normalized unit gets steeper as the same seconds squeeze into a smaller fraction. ExtendCurve
 * also adds a flat key at 1 to hold the last value out to the new end. ExtendEvents and
 * ExtendLinks scale event times and delay-link fields the same way. Precision loss that would zero
 * or merge key times raises an error.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CraftSettings {
    public static class KalDurationMath {
        public const float Minimum = 0.01f;

        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static void Validate(float oldLength, float newLength) {
            if (!Finite(oldLength) || oldLength <= 0 ||
                    !Finite(newLength) || newLength < Minimum) {
                throw new ArgumentException("컨트롤러 길이는 0.01초 이상의 유한한 숫자로 입력하세요.");
            }
            // Shrinking is refused because it would push existing key times past 1.
            if (newLength < oldLength) {
                throw new ArgumentException("기존 키를 유지하려면 현재 길이 이상으로 입력하세요.");
            }
        }

        private static float Scale(float time, float oldLength, float newLength) {
            if (!Finite(time) || time < 0 || time > 1) {
                throw new ArgumentException("키 시간이 재생 길이 범위를 벗어났습니다.");
            }
            // Computed in double; for example t=0.5, old 10, new 20 gives 0.25, which is still 5
            // seconds.
            float output = (float)((double)time * oldLength / newLength);
            // Catches a nonzero time that underflows to 0 when the new length is huge.
            if (time > 0 && output <= 0) {
                throw new ArgumentException("길이가 너무 커서 키 시간의 정밀도를 유지할 수 없습니다.");
            }
            return output;
        }

        private static float Slope(float value, float oldLength, float newLength) {
            if (float.IsNaN(value)) {
                throw new ArgumentException("키 기울기를 계산할 수 없습니다.");
            }
            // Infinite tangents are returned unchanged, since scaling cannot change them.
            if (float.IsInfinity(value)) {
                return value;
            }
            // For example, a slope of 2 with old 10 and new 20 becomes 4.
            double output = (double)value * newLength / oldLength;
            if (output > float.MaxValue || output < -float.MaxValue) {
                throw new ArgumentException("길이가 너무 커서 키 기울기를 유지할 수 없습니다.");
            }
            return (float)output;
        }

        public static Keyframe[] ExtendCurve(Keyframe[] source, float oldLength, float newLength) {
            Validate(oldLength, newLength);
            if (source == null) {
                throw new ArgumentNullException("source");
            }
            // With equal lengths the keys come back as an unscaled copy.
            if (newLength == oldLength) {
                return (Keyframe[])source.Clone();
            }
            var output = new System.Collections.Generic.List<Keyframe>();
            foreach (Keyframe key in source) {
                if (!Finite(key.value)) {
                    throw new ArgumentException("키 값은 유한한 숫자로 입력하세요.");
                }
                Keyframe edited = key;
                edited.time = Scale(key.time, oldLength, newLength);
                edited.inTangent = Slope(key.inTangent, oldLength, newLength);
                edited.outTangent = Slope(key.outTangent, oldLength, newLength);
                // The source must be strictly increasing in time. A pair that comes out equal or
                // reversed after scaling throws.
                if (output.Count > 0 && edited.time <= output.Last().time) {
                    throw new ArgumentException("길이가 너무 커서 키 시간의 정밀도를 유지할 수 없습니다.");
                }
                output.Add(edited);
            }
            // For example, with old 10 and new 20, a last key at 1 moves to 0.5. Its out-tangent
            // is zeroed and a flat key with the same value is added at 1, so the curve holds level
            // from 5 s to 20 s. An empty source stays empty.
            if (output.Count > 0 && output.Last().time < 1) {
                Keyframe last = output.Last();
                last.outTangent = 0;
                output[output.Count - 1] = last;
                output.Add(new Keyframe(1, last.value, 0, 0) { weightedMode = WeightedMode.None });
            }
            return output.ToArray();
        }

        public static float[] ExtendEvents(float[] times, float oldLength, float newLength) {
            Validate(oldLength, newLength);
            if (times == null) {
                throw new ArgumentNullException("times");
            }
            float[] output = times.Select(delegate (float time) {
                return Scale(time, oldLength, newLength);
            }).ToArray();
            // Only neighbours in input order are compared: two different adjacent times must not
            // collapse into one. Order itself is not enforced here.
            for (int i = 1; i < times.Length; i++) {
                if (times[i] != times[i - 1] && output[i] == output[i - 1]) {
                    throw new ArgumentException("길이가 너무 커서 키 시간의 정밀도를 유지할 수 없습니다.");
                }
            }
            return output;
        }

        public static System.Collections.Generic.List<KalDelayLink> ExtendLinks(
            System.Collections.Generic.List<KalDelayLink> source, float oldLength, float newLength) {
            Validate(oldLength, newLength);
            // Delay is scaled like a time, as a fraction of the length, so the link keeps its
            // delay in seconds.
            return source.Select(delegate (KalDelayLink link) {
                return new KalDelayLink {
                    origin = Scale(link.origin, oldLength, newLength),
                    delay = Scale(link.delay, oldLength, newLength),
                    children = link.children.Select(delegate (float time) {
                        return Scale(time, oldLength, newLength);
                    }).ToList()
                };
            }).ToList();
        }
    }
}
