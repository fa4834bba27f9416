/*
 * Turns pointer drags on a curve graph into new key positions, and evaluates points by straight
 * lines between them. For event tracks Drag moves only the time and fixes the value at 1. For
 * value tracks it refuses to move a delay child, and keeps an origin key at least its delay plus
 * MinimumGap away from its neighbours. The first and last keys keep their times. PointerTime maps
 * a screen x to a normalized time through the viewport. Evaluate interpolates between sorted
 * points and holds flat beyond both ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CraftSettings {
    public static class KalGraphEditMath {
        public const double MinimumGap = 0.00002;

        private static double Clamp(double value, double lower, double upper) {
            return Math.Max(lower, Math.Min(upper, value));
        }

        private static bool Finite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static KalPoint Drag(KalPoint[] source, int index, double timeDelta, double valueDelta,
            bool eventTrack, double minimum, double maximum, IList<KalDelayLink> links) {
            if (source == null || index < 0 || index >= source.Length ||
                    !Finite(timeDelta) || !Finite(valueDelta) ||
                    !Finite(minimum) || !Finite(maximum)) {
                throw new ArgumentException("Invalid graph drag.");
            }
            KalPoint original = source[index];
            if (eventTrack) {
                // The time is clamped to 0..1; if another key already sits there, the key snaps
                // back to its old time.
                float candidate = (float)Clamp(original.time + timeDelta, 0, 1);
                if (source.Where(delegate (KalPoint point, int at) { return at != index; })
                        .Any(delegate (KalPoint point) { return point.time == candidate; })) {
                    candidate = original.time;
                }
                // Called only to validate: the result is discarded, but bad ranges or duplicates
                // throw.
                KalEventKeyMath.Edit(source.Select(delegate (KalPoint point) { return point.time; }), index, candidate);
                return new KalPoint(candidate, 1);
            }
            if (links != null && links.Any(delegate (KalDelayLink link) { return link.children.Contains(original.time); })) {
                throw new ArgumentException("지연 키의 값과 시간은 원본 키에서 수정하세요.");
            }
            KalDelayLink own = links == null ? null :
                links.FirstOrDefault(delegate (KalDelayLink link) { return link.origin == original.time; });
            // The baseline is sorted and leaves out this key's own children, so the neighbours
            // found are independent keys.
            KalPoint[] baseline = source.Where(delegate (KalPoint point) {
                return own == null || !own.children.Contains(point.time);
            }).OrderBy(delegate (KalPoint point) { return point.time; }).ToArray();
            int baseIndex = Array.FindIndex(baseline, delegate (KalPoint point) { return point.time == original.time; });
            if (baseIndex < 0) {
                throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            double proposed = original.time;
            // index counts positions in source, so the first and last source keys never move in
            // time. baseIndex is its position in the baseline.
            if (index > 0 && index < source.Length - 1) {
                double delay = own == null ? 0 : own.delay;
                // With neighbours at 0.2 and 0.8 and a delay of 0.1, the window is 0.30002 to
                // 0.69998. If the window is empty, the time stays as it was.
                double lower = baseIndex > 0 ? baseline[baseIndex - 1].time + delay + MinimumGap : 0;
                double upper = baseIndex + 1 < baseline.Length ? baseline[baseIndex + 1].time - delay - MinimumGap : 1;
                if (lower <= upper) {
                    proposed = Clamp(original.time + timeDelta, lower, upper);
                }
            }
            // Minimum and maximum may arrive in either order. The bounds are also capped to float
            // range so the final cast stays finite.
            double lowerValue = Math.Min(minimum, maximum);
            double upperValue = Math.Max(minimum, maximum);
            double value = eventTrack ? 1 : Clamp(
                original.value + valueDelta,
                Math.Max(-float.MaxValue, lowerValue),
                Math.Min(float.MaxValue, upperValue));
            return new KalPoint((float)proposed, (float)value);
        }

        public static double PointerTime(double pointerX, double plotX, double width, KalCurveViewport view) {
            // Bad geometry or a non-positive width falls back to the start of the view.
            if (!Finite(pointerX) || !Finite(plotX) || !Finite(width) || width <= 0) {
                return view.TimeMinimum;
            }
            // For example, with plotX 100, width 200, pointer 200 and a view from 0 to 0.5, the
            // result is 0.25.
            return Clamp(view.TimeMinimum + (pointerX - plotX) / width *
                (view.TimeMaximum - view.TimeMinimum), 0, 1);
        }

        public static float Evaluate(KalPoint[] points, float time) {
            if (points == null || points.Length == 0) {
                return 0;
            }
            // Points must be sorted by time. For points (0,0) and (1,10), time 0.25 gives 2.5; a
            // zero-length span returns the right point's value.
            if (time <= points[0].time) {
                return points[0].value;
            }
            for (int i = 1; i < points.Length; i++) {
                if (time <= points[i].time) {
                    double span = (double)points[i].time - points[i - 1].time;
                    return span <= 0 ? points[i].value : (float)(points[i - 1].value
                        + (points[i].value - points[i - 1].value)
                        * ((double)time - points[i - 1].time) / span);
                }
            }
            return points[points.Length - 1].value;
        }
    }
}
