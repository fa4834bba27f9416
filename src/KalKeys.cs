/*
 * Maps key times and values into normalized plot coordinates and back, and supports a graph that
 * can be zoomed and panned. KalCurveScale converts a property's value range to and from the 0..1
 * unit scale and builds sample times. KalCurveViewport holds the visible window in unit
 * coordinates; KalCurveZoom resizes it around the pointer, shifts it by drags and clips segments
 * against it. KalGraphInsertMath combines scale and viewport to find the curve point nearest the
 * pointer, then validates a new key or event at that time and hands the points to
 * KalKeyMath.Linearize. KalKeyEditorGeometry lays out the editor rectangles from the window size,
 * and KalEditorSelection keeps a selection valid after the list changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace CraftSettings {
    /// <summary>
    /// Linear mapping between one property's value range and the 0..1 unit scale. Unit clamps its
    /// result, while RawUnit and ValueAt are unclamped inverses of each other.
    /// </summary>
    public struct KalCurveScale {
        /// <summary>Maps a numeric property range onto the existing normalized key editor scale.</summary>
        public static KalCurveScale FromPropertyRange(float minimum, float maximum) {
            // Any non-finite bound falls back to the plain 0..1 scale.
            if (float.IsNaN(minimum) || float.IsInfinity(minimum) || float.IsNaN(maximum) || float.IsInfinity(maximum)) return new KalCurveScale { Minimum = 0, Maximum = 1 };
            // Bounds may arrive in either order, so they are sorted to give a positive span.
            double low = Math.Min(minimum, maximum), high = Math.Max(minimum, maximum);
            // A zero-width range would leave no span to divide by, so it is widened by 5% of its
            // magnitude, with at least 0.5 on each side: 3..3 becomes 2.5..3.5 and 100..100
            // becomes 95..105.
            if (low == high) { double pad = Math.Max(.5, Math.Abs(low) * .05); low -= pad; high += pad; }
            return new KalCurveScale { Minimum = low, Maximum = high };
        }
        public double Minimum, Maximum;
        /// <summary>
        /// Result is clamped to 0..1. Non-finite input or a non-positive span yields 0.5, the
        /// middle of the scale. With a 0..10 scale, 2.5 gives .25 and 15 gives 1.
        /// </summary>
        public float Unit(float value) { double span = Maximum - Minimum; return float.IsNaN(value) || float.IsInfinity(value) || double.IsNaN(span) || double.IsInfinity(span) || span <= 0 ? .5f : (float)Math.Max(0, Math.Min(1, (value - Minimum) / span)); }
        /// <summary>
        /// Unclamped, so values outside the range map below 0 or above 1; TryHitCurve uses this to
        /// test values against the viewport.
        /// </summary>
        public double RawUnit(double value) { return (value - Minimum) / (Maximum - Minimum); }
        /// <summary>
        /// Inverse of RawUnit: unit .25 on a 0..10 scale gives 2.5.
        /// </summary>
        public double ValueAt(double unit) { return Minimum + (Maximum - Minimum) * unit; }

        /// <summary>
        /// Merges a uniform grid over 0..1 with the finite key times inside 0..1, then deduplicates
        /// and sorts ascending, so sampling a piecewise curve at these times hits every corner.
        /// Intervals are clamped to 16..512: asking for 4 still gives the 17 grid points 0, 1/16,
        /// ..., 1.
        /// </summary>
        public static float[] SampleTimes(IEnumerable<float> keyTimes, int intervals) {
            intervals = Math.Max(16, Math.Min(512, intervals));
            return Enumerable.Range(0, intervals + 1).Select(i => (float)i / intervals).Concat((keyTimes ?? new float[0]).Where(t => !float.IsNaN(t) && !float.IsInfinity(t) && t >= 0 && t <= 1)).Distinct().OrderBy(t => t).ToArray();
        }

        /// <summary>
        /// Same merge as SampleTimes, but over the visible window minimum..maximum, so a zoomed
        /// view keeps full grid resolution; key times outside the window are dropped.
        /// </summary>
        public static float[] VisibleSampleTimes(IEnumerable<float> keyTimes, int intervals, double minimum, double maximum) {
            intervals = Math.Max(16, Math.Min(512, intervals));
            return Enumerable.Range(0, intervals + 1).Select(i => (float)(minimum + (maximum - minimum) * i / intervals)).Concat((keyTimes ?? new float[0]).Where(t => !float.IsNaN(t) && !float.IsInfinity(t) && t >= minimum && t <= maximum)).Distinct().OrderBy(t => t).ToArray();
        }
    }

    /// <summary>
    /// Visible window of the graph in unit coordinates on both axes; Full is the unzoomed 0..1
    /// square. TimeUnit and ValueUnit give a coordinate's 0..1 position inside the window.
    /// </summary>
    public struct KalCurveViewport {
        public double TimeMinimum, TimeMaximum, ValueMinimum, ValueMaximum;
        public static KalCurveViewport Full { get { return new KalCurveViewport { TimeMinimum = 0, TimeMaximum = 1, ValueMinimum = 0, ValueMaximum = 1 }; } }
        public double TimeUnit(double value) { return (value - TimeMinimum) / (TimeMaximum - TimeMinimum); }
        public double ValueUnit(double value) { return (value - ValueMinimum) / (ValueMaximum - ValueMinimum); }
        /// <summary>
        /// Keeps the time zoom but resets the value axis to the full 0..1 range.
        /// </summary>
        public KalCurveViewport TimeOnly() { return new KalCurveViewport { TimeMinimum = TimeMinimum, TimeMaximum = TimeMaximum, ValueMinimum = 0, ValueMaximum = 1 }; }
        /// <summary>
        /// Inclusive on all four edges.
        /// </summary>
        public bool Contains(double time, double value) { return time >= TimeMinimum && time <= TimeMaximum && value >= ValueMinimum && value <= ValueMaximum; }
    }

    public static class KalCurveZoom {
        /// <summary>
        /// Smallest span a zoomed axis may shrink to.
        /// </summary>
        public const double MinimumSpan = 1.0 / 4096.0;
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Zooms both axes by the same factor around the pointer, given on each axis as a 0..1
        /// fraction of the current window. A positive wheel widens the window and a negative one
        /// narrows it; the wheel is clamped to ±50 so Exp stays finite. Wheel 1 gives a factor of
        /// about 1.17, wheel -1 about 0.85.
        /// </summary>
        public static KalCurveViewport Apply(KalCurveViewport view, double pointerTime, double pointerValue, double wheel) {
            if (!Finite(wheel) || wheel == 0) return view;
            double factor = Math.Exp(Math.Max(-50, Math.Min(50, wheel)) * .16);
            ZoomAxis(ref view.TimeMinimum, ref view.TimeMaximum, pointerTime, factor);
            ZoomAxis(ref view.ValueMinimum, ref view.ValueMaximum, pointerValue, factor);
            return view;
        }
        public static bool CanPan(KalCurveViewport view) {
            // Panning only applies when at least one axis is narrower than the full range; the
            // 1e-12 tolerance treats a span that rounds to nearly 1 as full.
            return ValidAxis(view.TimeMinimum, view.TimeMaximum) && ValidAxis(view.ValueMinimum, view.ValueMaximum) && (view.TimeMaximum - view.TimeMinimum < 1 - 1e-12 || view.ValueMaximum - view.ValueMinimum < 1 - 1e-12);
        }
        public static KalCurveViewport Pan(KalCurveViewport view, double horizontalDrag, double verticalDrag) {
            if (!Finite(horizontalDrag) || !Finite(verticalDrag)) return view;
            // Drags are fractions of the current span, as applied in PanAxis. The horizontal drag
            // is negated and the vertical one is not.
            PanAxis(ref view.TimeMinimum, ref view.TimeMaximum, -horizontalDrag);
            PanAxis(ref view.ValueMinimum, ref view.ValueMaximum, verticalDrag);
            return view;
        }
        /// <summary>
        /// Shifts the window by drag times its span, clamped so the window stays inside 0..1 with
        /// its span unchanged. A span of .25 at .5 with drag .4 moves to .6..0.85; drag 2 stops at
        /// .75..1. An invalid axis is reset to 0..1.
        /// </summary>
        static void PanAxis(ref double minimum, ref double maximum, double drag) {
            if (!ValidAxis(minimum, maximum)) {
                minimum = 0;
                maximum = 1;
                return;
            }
            double span = maximum - minimum;
            minimum = Math.Max(0, Math.Min(1 - span, minimum + drag * span));
            maximum = minimum + span;
        }
        static bool ValidAxis(double minimum, double maximum) {
            // A valid axis is finite, lies inside 0..1 and has positive width.
            return Finite(minimum) && Finite(maximum) && minimum >= 0 && maximum <= 1 && maximum > minimum;
        }
        /// <summary>
        /// Scales the span by factor while the anchor under the pointer keeps the same fraction of
        /// the window, then slides the window back inside 0..1. From 0..1 with pointer .5 and
        /// factor .852: anchor .5, new span .852, window .074..0.926. A span that reaches 1 snaps
        /// to exactly 0..1.
        /// </summary>
        static void ZoomAxis(ref double minimum, ref double maximum, double pointer, double factor) {
            if (!Finite(minimum) || !Finite(maximum) || minimum < 0 || maximum > 1 || maximum <= minimum) {
                minimum = 0;
                maximum = 1;
            }
            // A non-finite pointer zooms about the centre.
            pointer = Finite(pointer) ? Math.Max(0, Math.Min(1, pointer)) : .5;
            double span = maximum - minimum;
            double anchor = minimum + span * pointer;
            double next = Math.Max(MinimumSpan, Math.Min(1, span * factor));
            if (next >= 1 - 1e-12) { minimum = 0; maximum = 1; return; }
            minimum = Math.Max(0, Math.Min(1 - next, anchor - next * pointer));
            maximum = minimum + next;
        }
        /// <summary>
        /// Clips a segment in unit coordinates to the 0..1 square, in place, by parametric
        /// clipping. The fractions first and last start as the whole segment (0..1), and each of
        /// the four edge tests can only narrow them. Returns false when nothing remains or any
        /// coordinate is non-finite.
        /// </summary>
        public static bool ClipSegment(ref double x0, ref double y0, ref double x1, ref double y1) {
            if (!Finite(x0) || !Finite(y0) || !Finite(x1) || !Finite(y1)) return false;
            double dx = x1 - x0, dy = y1 - y0, first = 0, last = 1;
            if (!Clip(-dx, x0, ref first, ref last) || !Clip(dx, 1 - x0, ref first, ref last) || !Clip(-dy, y0, ref first, ref last) || !Clip(dy, 1 - y0, ref first, ref last)) return false;
            // x1 and y1 are computed first because they depend on the original x0 and y0.
            x1 = x0 + last * dx; y1 = y0 + last * dy; x0 = x0 + first * dx; y0 = y0 + first * dy;
            return true;
        }
        /// <summary>
        /// One edge test. direction is the signed change across the edge and distance is the room
        /// left at the start. A negative direction means the segment enters through this edge, so
        /// the crossing raises first; a positive one means it leaves, which lowers last. A segment
        /// parallel to the edge is kept only if it starts inside.
        /// </summary>
        static bool Clip(double direction, double distance, ref double first, ref double last) {
            if (direction == 0) return distance >= 0;
            double value = distance / direction;
            if (direction < 0) { if (value > last) return false; if (value > first) first = value; }
            else { if (value < first) return false; if (value < last) last = value; }
            return true;
        }
    }

    public static class KalGraphInsertMath {
        /// <summary>
        /// Minimum separation in key time between a new key or event and any existing one.
        /// </summary>
        const double TimeGap = 1e-5;
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Samples the curve across the visible window and projects each pair of neighbouring
        /// samples to plot pixels. It clips that line to the plot and keeps the segment whose
        /// closest point lies nearest the pointer, within 6 pixels (squared distance 36). The time
        /// is interpolated along that segment and the value re-evaluated there, so the returned
        /// point lies on the real curve, not on the chord.
        /// </summary>
        public static bool TryHitCurve(Vector2 pointer, Rect plot, KalCurveViewport view, KalCurveScale scale, IEnumerable<float> keyTimes, Func<float, float> evaluate, out float time, out float value) {
            time = value = 0;
            // The pointer may sit up to 6 pixels outside the plot, so hits along the border still
            // count. Degenerate plots, views and scales are rejected before their spans are
            // divided by.
            if (evaluate == null || !Finite(pointer.x) || !Finite(pointer.y) || !Finite(plot.x) || !Finite(plot.y) || !Finite(plot.width) || !Finite(plot.height) || plot.width <= 0 || plot.height <= 0 || pointer.x < plot.x - 6 || pointer.x > plot.x + plot.width + 6 || pointer.y < plot.y - 6 || pointer.y > plot.y + plot.height + 6 ||
                !Finite(view.TimeMinimum) || !Finite(view.TimeMaximum) || view.TimeMaximum <= view.TimeMinimum || !Finite(view.ValueMinimum) || !Finite(view.ValueMaximum) || view.ValueMaximum <= view.ValueMinimum ||
                !Finite(scale.Minimum) || !Finite(scale.Maximum) || scale.Maximum <= scale.Minimum) return false;
            // About one sample per 4 pixels of width, clamped to 16..512: a 400-pixel plot gives
            // 100 intervals.
            int intervals = (int)Math.Min(512, Math.Max(16, Math.Ceiling(plot.width / 4)));
            float[] samples = KalCurveScale.VisibleSampleTimes(keyTimes, intervals, view.TimeMinimum, view.TimeMaximum);
            double best = 36, bestTime = 0; bool found = false;
            for (int index = 1; index < samples.Length; index++) {
                float beforeValue = evaluate(samples[index - 1]), afterValue = evaluate(samples[index]); if (!Finite(beforeValue) || !Finite(afterValue)) continue;
                // Pixel coordinates are relative to the plot's top-left corner, and the value axis
                // is flipped so larger values draw higher.
                double x0 = view.TimeUnit(samples[index - 1]) * plot.width, y0 = (1 - view.ValueUnit(scale.RawUnit(beforeValue))) * plot.height;
                double x1 = view.TimeUnit(samples[index]) * plot.width, y1 = (1 - view.ValueUnit(scale.RawUnit(afterValue))) * plot.height; if (!Finite(x0) || !Finite(x1) || !Finite(y0) || !Finite(y1)) continue;
                double dx = x1 - x0, dy = y1 - y0, first = 0, last = 1;
                // Same edge tests as KalCurveZoom.ClipSegment, but against the plot's pixel
                // bounds; segments entirely off the plot are skipped.
                if (!Clip(-dx, x0, ref first, ref last) || !Clip(dx, plot.width - x0, ref first, ref last) || !Clip(-dy, y0, ref first, ref last) || !Clip(dy, plot.height - y0, ref first, ref last)) continue;
                double sx0 = x0 + dx * first, sy0 = y0 + dy * first, sx1 = x0 + dx * last, sy1 = y0 + dy * last;
                double edx = sx1 - sx0, edy = sy1 - sy0, span = edx * edx + edy * edy;
                // Projects the plot-local pointer onto the clipped segment and clamps it to the
                // segment's ends; a segment shorter than 1e-10 pixels collapses to its start.
                double mix = span <= 1e-20 ? 0 : Math.Max(0, Math.Min(1, ((pointer.x - plot.x - sx0) * edx + (pointer.y - plot.y - sy0) * edy) / span));
                double ex = pointer.x - plot.x - (sx0 + edx * mix), ey = pointer.y - plot.y - (sy0 + edy * mix), distance = ex * ex + ey * ey;
                // A tie does not skip, so a later segment at the same distance replaces an earlier
                // one.
                if (distance > best) continue;
                // mix is a fraction of the clipped part, so first + (last - first) * mix turns it
                // into a fraction of the whole sample interval before the time is interpolated.
                best = distance; bestTime = samples[index - 1] + ((double)samples[index] - samples[index - 1]) * (first + (last - first) * mix); found = true;
            }
            if (!found || !Finite(bestTime)) return false;
            time = (float)bestTime; value = evaluate(time);
            // Rejects hits whose re-evaluated value lands outside the visible window.
            return Finite(value) && view.Contains(time, scale.RawUnit(value));
        }
        static bool Clip(double direction, double distance, ref double first, ref double last) {
            if (direction == 0) return distance >= 0;
            double value = distance / direction;
            if (direction < 0) { if (value > last) return false; if (value > first) first = value; }
            else { if (value < first) return false; if (value < last) last = value; }
            return true;
        }

        /// <summary>
        /// The new key must lie strictly between the first and last key times, at least TimeGap
        /// from every key. It must also fall outside the span that each delay link covers from its
        /// origin to its farthest child. The plan returns the links produced by each link's Copy,
        /// with the points sorted and given chord slopes by Linearize.
        /// </summary>
        public static KalDelayPlan Insert(KalPoint[] source, float time, float value, IEnumerable<KalDelayLink> links) {
            if (source == null || source.Length < 2 || !Finite(time) || !Finite(value)) throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            var points = source.OrderBy(point => point.time).ToArray();
            // Any non-finite existing key also rejects the insert.
            if (time <= points[0].time + TimeGap || time >= points[points.Length - 1].time - TimeGap || points.Any(point => !Finite(point.time) || !Finite(point.value) || Math.Abs((double)point.time - time) < TimeGap)) throw new ArgumentException("같은 시간에 다른 키가 있습니다.");
            var updated = (links ?? Enumerable.Empty<KalDelayLink>()).Select(link => link.Copy()).ToList();
            foreach (var link in updated) {
                if (link.children.Count == 0) continue;
                // Span from the link's origin to its farthest child on either side; a time exactly
                // on a boundary passes.
                double low = Math.Min(link.origin, link.children.Min()), high = Math.Max(link.origin, link.children.Max());
                if (time > low && time < high) throw new ArgumentException("지연시간 안에 이웃 키가 있습니다. 지연시간을 줄이세요.");
            }
            return new KalDelayPlan { points = KalKeyMath.Linearize(points.Concat(new[] { new KalPoint(time, value) }).ToArray()), links = updated };
        }

        /// <summary>
        /// Events are bare times. The new time must lie in 0..1 and at least TimeGap from each
        /// existing event, and the result is the combined list sorted ascending. Unlike Insert, an
        /// empty source is accepted.
        /// </summary>
        public static float[] InsertEvent(IEnumerable<float> source, float time) {
            var times = (source ?? Enumerable.Empty<float>()).ToArray();
            if (!Finite(time) || time < 0 || time > 1 || times.Any(at => !Finite(at))) throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            if (times.Any(at => Math.Abs((double)at - time) < TimeGap)) throw new ArgumentException("같은 시간에 다른 키가 있습니다.");
            return times.Concat(new[] { time }).OrderBy(at => at).ToArray();
        }
    }

    public static class KalKeyEditorGeometry {
        /// <summary>
        /// Splits a width × height window into a header, a left sidebar and a right column. The
        /// column stacks a tool band, the Tools row, Graph and Keys, with an optional warning strip
        /// at the bottom. Non-finite or tiny sizes are raised to 1, so widths and heights stay
        /// positive.
        /// </summary>
        public static KalKeyEditorRects Calculate(float width, float height, float warningHeight) {
            const float margin = 12, gap = 12, sidebar = 36, header = 78, rowGap = 6, toolsHeight = 28, graphMinimum = 100;
            width = Mathf.Max(1, Finite(width) ? width : 1);
            height = Mathf.Max(1, Finite(height) ? height : 1);
            // Side margins shrink to 2% of the width on narrow windows.
            float horizontal = Mathf.Min(margin, width * .02f), vertical = Mathf.Min(gap, width * .02f), innerWidth = Mathf.Max(1, width - horizontal * 2);
            float contentTop = Mathf.Min(header, Mathf.Max(0, height - 1));
            // The warning is capped at 20% of the window height; when present it also takes a
            // rowGap from the content.
            float warning = Finite(warningHeight) ? Mathf.Clamp(warningHeight, 0, Mathf.Max(0, height * .2f)) : 0, contentHeight = Mathf.Max(1, height - contentTop - gap - warning - (warning > 0 ? rowGap : 0));
            // The sidebar is 28% of the inner width clamped to 148..240, but never more than 42%
            // of it. Width 1000 gives an inner width of 976 and a 240 sidebar, so the content
            // column starts at x 252 and is 736 wide.
            float rawSidebar = Mathf.Clamp(innerWidth * .28f, 148, 240); float sidebarWidth = Mathf.Min(rawSidebar, Mathf.Max(1, innerWidth * .42f)); float sidebarGap = sidebarWidth + vertical;
            float contentWidth = Mathf.Max(1, width - horizontal - sidebarGap);
            // Graph height is 32% of the content clamped to 100..190. It is then capped at 48% of
            // what remains after the tool band, the Tools row and the gap, and on the next line so
            // that at least 80 remains for Keys. Height 600 with no warning gives content 510,
            // tool band 48, Tools 28, graph 163.2 and Keys 258.8.
            float toolHeight = Mathf.Min(48, contentHeight * .2f), actionHeight = Mathf.Min(toolsHeight, contentHeight * .1f), rawGraph = Mathf.Clamp(contentHeight * .32f, graphMinimum, 190), graphHeight = Mathf.Min(rawGraph, Mathf.Max(1, (contentHeight - toolHeight - actionHeight - vertical) * .48f));
            graphHeight = Mathf.Min(graphHeight, Mathf.Max(1, contentHeight - toolHeight - actionHeight - vertical - 80));
            return new KalKeyEditorRects {
                Controller = new Rect(sidebarGap, 44, contentWidth, 24),
                Sidebar = new Rect(0, sidebar, sidebarWidth, Mathf.Max(1, height - sidebar)),
                Content = new Rect(sidebarGap, contentTop, contentWidth, contentHeight),
                Tools = new Rect(sidebarGap, contentTop + toolHeight, contentWidth, actionHeight),
                Graph = new Rect(sidebarGap, contentTop + toolHeight + actionHeight, contentWidth, graphHeight),
                Keys = new Rect(sidebarGap, contentTop + toolHeight + actionHeight + graphHeight + vertical, contentWidth, Mathf.Max(1, contentHeight - toolHeight - actionHeight - graphHeight - vertical)),
                Warning = new Rect(sidebarGap, height - margin - warning, contentWidth, warning)
            };
        }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    public static class KalEditorSelection {
        /// <summary>
        /// Keeps the requested item if it is still present, else the current selection. Failing
        /// both, it takes an item with the same owner and same name (ordinal), then one with just
        /// the same owner, then the first item. Presence is checked by reference, and owner and
        /// name run only when selected is non-null and missing. Returns null only for a null or
        /// empty list.
        /// </summary>
        public static T Resolve<T>(IList<T> available, T selected, T requested, Func<T,object> owner, Func<T,string> name) where T : class {
            if (available == null || available.Count == 0) return null;
            if (requested != null && available.Any(item => object.ReferenceEquals(item, requested))) return requested;
            if (selected != null && available.Any(item => object.ReferenceEquals(item, selected))) return selected;
            if (selected != null) {
                object part = owner(selected); string action = name(selected);
                T match = available.FirstOrDefault(item => object.ReferenceEquals(owner(item), part) && string.Equals(name(item), action, StringComparison.Ordinal)); if (match != null) return match;
                match = available.FirstOrDefault(item => object.ReferenceEquals(owner(item), part)); if (match != null) return match;
            }
            return available[0];
        }
    }
}
