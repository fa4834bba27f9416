/*
 * Works on event-track key times held as normalized floats from 0 to 1. AddNext chooses a time for
 * a new key one 0.01-second step from an existing key. It prefers a spot after the last key, then
 * gaps from the end backward, then a spot before the first key, and returns the sorted times with
 * the chosen one in a KalEventKeyPlan. Edit moves one key and returns the times re-sorted,
 * rejecting any out-of-range or duplicate time. Neither method changes its input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CraftSettings {
    public sealed class KalEventKeyPlan {
        public readonly float[] Times;
        public readonly float AddedTime;

        public KalEventKeyPlan(float[] times, float addedTime) {
            Times = times;
            AddedTime = addedTime;
        }
    }

    public static class KalEventKeyMath {
        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static KalEventKeyPlan AddNext(IEnumerable<float> source, float seconds) {
            // Only seconds greater than 0 is checked here, although the message states a
            // 0.01-second minimum.
            if (!Finite(seconds) || seconds <= 0) {
                throw new ArgumentException("컨트롤러 길이는 0.01초 이상의 유한한 숫자로 입력하세요.");
            }
            float[] old = (source ?? Enumerable.Empty<float>()).OrderBy(delegate (float time) {
                return time;
            }).ToArray();
            for (int i = 0; i < old.Length; i++) {
                if (!Finite(old[i]) || old[i] < 0 || old[i] > 1) {
                    throw new ArgumentException("키 시간이 재생 길이 범위를 벗어났습니다.");
                }
                if (i > 0 && old[i] == old[i - 1]) {
                    throw new ArgumentException("같은 시간에 다른 키가 있습니다.");
                }
            }
            // An empty track gets a single key at 0.
            if (old.Length == 0) {
                return new KalEventKeyPlan(new float[] { 0 }, 0);
            }
            // The step turns 0.01 s into a normalized amount: with 10 seconds it is 0.001, so a
            // last key at 0.5 gives 0.501.
            double step = 0.01 / seconds;
            float candidate = (float)(old[old.Length - 1] + step);
            // Requiring the candidate to exceed the last key guards against float rounding, where
            // adding a tiny step leaves the value unchanged.
            if (candidate > old[old.Length - 1] && candidate <= 1) {
                return With(old, candidate);
            }
            // Walks gaps from right to left and takes the first in which old[i]+step falls
            // strictly below the next key. With keys {0.2, 0.5, 1.0} and 10 seconds, the spot
            // after the last key fails because 1.001 > 1, and the gap after 0.5 gives 0.501.
            for (int i = old.Length - 2; i >= 0; i--) {
                candidate = (float)(old[i] + step);
                if (candidate > old[i] && candidate < old[i + 1]) {
                    return With(old, candidate);
                }
            }
            // As a last resort the key goes before the first one, which fails when the first key
            // is below the step.
            candidate = (float)(old[0] - step);
            if (candidate >= 0 && candidate < old[0]) {
                return With(old, candidate);
            }
            throw new ArgumentException("키를 추가할 0.01초 간격이 없습니다.");
        }

        private static KalEventKeyPlan With(float[] source, float time) {
            return new KalEventKeyPlan(source.Concat(new float[] { time }).OrderBy(delegate (float value) {
                return value;
            }).ToArray(), time);
        }

        public static float[] Edit(IEnumerable<float> source, int index, float time) {
            float[] old = (source ?? Enumerable.Empty<float>()).ToArray();
            // The index refers to the source's own order, since old is not sorted before use.
            if (index < 0 || index >= old.Length) {
                throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            if (!Finite(time) || time < 0 || time > 1 || old.Any(delegate (float value) { return !Finite(value) || value < 0 || value > 1; })) {
                throw new ArgumentException("키 시간이 재생 길이 범위를 벗어났습니다.");
            }
            float[] baseline = old.Where(delegate (float value, int at) { return at != index; }).ToArray();
            // Duplicates among the remaining keys are rejected too, not only a clash with the new
            // time.
            if (baseline.Contains(time) || baseline.Distinct().Count() != baseline.Length) {
                throw new ArgumentException("같은 시간에 다른 키가 있습니다.");
            }
            return baseline.Concat(new float[] { time }).OrderBy(delegate (float value) { return value; }).ToArray();
        }
    }
}
