/*
 * Pins down the pure geometry and value helpers behind the KAL timeline and key editor. These
 * cover panel layout, time from a pointer x, tick steps, playhead badges, editor fitting, speed
 * slider rules, captions, the key editor split, graph scaling, zoom and pan, and track selection.
 * No game runs; each test feeds plain numbers and compares exact results. Many cases pass NaN,
 * zero widths or out-of-range values, which must come back as a fixed fallback rather than spread
 * through the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CraftSettings;
using UnityEngine;
using Xunit;

public class KalLayoutTests
{
    [Fact]
    public void TransportGroupsWrapByPanelWidthAndThePanelSitsOnTheScreenBottom()
    {
        // Calculate takes screen width, screen height and an x offset. At 2400 all three groups
        // share the first row at y 4. At 1600 the direction group wraps to y 36, at 1000 every
        // group drops a row, and at 800 the size label reaches a third row, with rows 32 apart.
        var wide = KalTimelineLayout.Calculate(2400, 1080, 0);
        Assert.Equal(new[] { 4f, 4f, 4f }, new[] { wide.Priority.y, wide.Direction.y, wide.SizeLabel.y });
        var medium = KalTimelineLayout.Calculate(1600, 1080, 0);
        Assert.Equal(new[] { 4f, 36f, 4f }, new[] { medium.Priority.y, medium.Direction.y, medium.SizeLabel.y });
        var narrow = KalTimelineLayout.Calculate(1000, 1080, 0);
        Assert.Equal(new[] { 36f, 68f, 36f }, new[] { narrow.Priority.y, narrow.Direction.y, narrow.SizeLabel.y });
        var smallest = KalTimelineLayout.Calculate(800, 1080, 0);
        Assert.Equal(new[] { 36f, 68f, 100f }, new[] { smallest.Priority.y, smallest.Direction.y, smallest.SizeLabel.y });
        // The ruler starts 8 below the lowest direction group.
        Assert.Equal(medium.Direction.yMax + 8, medium.Ruler.y);

        // The extra flag makes the panel 22 taller. Both panels still end at the 1080 screen
        // bottom, so the extra height grows upward.
        var warned = KalTimelineLayout.Calculate(1600, 1080, 0, true);
        Assert.Equal(22f, warned.Panel.height - medium.Panel.height, 3);
        Assert.Equal(1080f, medium.Panel.yMax, 3);
        Assert.Equal(1080f, warned.Panel.yMax, 3);

        // An offset of 500 on a 1000-wide screen leaves 492 of width, that is 1000 minus 500 minus
        // 8.
        var shifted = KalTimelineLayout.Calculate(1000, 1080, 500);
        Assert.Equal(500f, shifted.Panel.x);
        Assert.Equal(492f, shifted.Panel.width, 3);
        // An offset past the screen is clamped to 920.
        Assert.Equal(920f, KalTimelineLayout.Calculate(1000, 1080, 5000).Panel.x);
    }

    [Fact]
    public void ScrubTimeClampsToTheRulerAndSnapsToTheNearestMinorTickOrTheEnd()
    {
        // The ruler starts at x 8 and is 360 wide, so 10 seconds give 36 px per second.
        var ruler = new Rect(8, 50, 360, 40);
        // (188 - 8) / 360 * 10 = 5 seconds.
        Assert.Equal(5f, KalTimelineLayout.TimeAt(188, ruler, 10), 4);
        Assert.Equal(0f, KalTimelineLayout.TimeAt(-100, ruler, 10));
        Assert.Equal(10f, KalTimelineLayout.TimeAt(1000, ruler, 10));
        // A zero duration or a zero-width ruler yields 0 instead of dividing by zero.
        Assert.Equal(0f, KalTimelineLayout.TimeAt(188, ruler, 0));
        Assert.Equal(0f, KalTimelineLayout.TimeAt(188, new Rect(8, 50, 0, 40), 10));

        // The minor step for 10 s over 360 px is 0.2. 5.09 s is 0.09 from 5.0 and 0.11 from 5.2,
        // so it snaps to 5.0, while 5.11 s snaps to 5.2.
        Assert.Equal(5f, KalTimelineLayout.MagneticTimeAt(8 + 5.09f * 36, ruler, 10), 4);
        Assert.Equal(5.2f, KalTimelineLayout.MagneticTimeAt(8 + 5.11f * 36, ruler, 10), 4);
        // Near the end of a 9.9 s ruler, 9.88 snaps to the end itself and 9.81 snaps to the 9.8
        // tick.
        Assert.Equal(9.9f, KalTimelineLayout.MagneticTimeAt(8 + 9.88f / 9.9f * 360, ruler, 9.9f), 4);
        Assert.Equal(9.8f, KalTimelineLayout.MagneticTimeAt(8 + 9.81f / 9.9f * 360, ruler, 9.9f), 4);
    }

    [Fact]
    public void MajorTickStepRoundsUpToOneTwoOrFive()
    {
        // TickStep takes the duration and the ruler width. 10 s over 360 px gives 2, and its minor
        // step 0.2 is a tenth of that. Doubling the width to 720 halves the step to 1, while 100
        // px widens it to 10. Results stay on the 1, 2 or 5 series, as 1000 s over 100000 px gives
        // 5, and NaN falls back to 1.
        Assert.Equal(2f, KalTimelineLayout.TickStep(10, 360), 5);
        Assert.Equal(0.2f, KalTimelineLayout.MinorTickStep(10, 360), 6);
        Assert.Equal(1f, KalTimelineLayout.TickStep(10, 720), 5);
        Assert.Equal(10f, KalTimelineLayout.TickStep(10, 100), 5);
        Assert.Equal(1f, KalTimelineLayout.TickStep(3, 360), 5);
        Assert.Equal(5f, KalTimelineLayout.TickStep(1000, 100000), 5);
        Assert.Equal(1f, KalTimelineLayout.TickStep(float.NaN, 360));
        // A zero-width ruler gets no minor ticks.
        Assert.Equal(40, KalTimelineLayout.MinorTickCount(40, 360));
        Assert.Equal(0, KalTimelineLayout.MinorTickCount(40, 0));
    }

    [Fact]
    public void PlayheadBadgeStaysInsideTheRulerAndItsStemReachesTheBottom()
    {
        // The third argument sizes the badge: 50 gives 64 wide, 0 is raised to 34 and 500 is
        // capped at 180.
        var ruler = new Rect(10, 20, 300, 40);
        var left = KalTimelineLayout.PlayheadBadge(ruler, 10, 50, 14);
        // At the ruler's left edge the badge starts at x 10, and its tip sits 1 px inside at 11.
        Assert.Equal(new Rect(10, 21, 64, 20), left.Badge);
        Assert.Equal(11f, left.TipX);
        Assert.Equal(left.Badge.yMax, left.Pointer.y);
        Assert.Equal(ruler.yMax, left.Stem.yMax);
        var right = KalTimelineLayout.PlayheadBadge(ruler, 310, 50, 14);
        // At the right edge the badge is pushed back to 310 - 64 = 246, and the tip sits 1 px
        // inside at 309.
        Assert.Equal(246f, right.Badge.x);
        Assert.Equal(309f, right.TipX);
        Assert.Equal(34f, KalTimelineLayout.PlayheadBadge(ruler, 100, 0, 14).Badge.width);
        Assert.Equal(180f, KalTimelineLayout.PlayheadBadge(ruler, 100, 500, 14).Badge.width);
        Assert.Equal(0f, KalTimelineLayout.PlayheadBadge(new Rect(10, 20, 0, 40), 100, 50, 14).Badge.width);
    }

    [Fact]
    public void KeyEditorKeepsItsShapeWithinWidthLimitsAndTheScreen()
    {
        // EditorFit keeps a 1.25 width-to-height shape, so 850 wide gives 680 high. A width of 300
        // is raised to 600 × 480.
        Assert.Equal(new Rect(100, 20, 850, 680), KalTimelineLayout.EditorFit(new Rect(100, 20, 1, 1), 1280, 720, 850));
        Assert.Equal(new Rect(0, 0, 600, 480), KalTimelineLayout.EditorFit(new Rect(0, 0, 1, 1), 1280, 720, 300));
        // On a 4000 × 3000 screen, 3000 is capped at 2000 × 1600.
        var largest = KalTimelineLayout.EditorFit(new Rect(0, 0, 1, 1), 4000, 3000, 3000);
        Assert.Equal(2000f, largest.width, 2);
        Assert.Equal(1600f, largest.height, 2);
        // A NaN width falls back to 850 × 680.
        Assert.Equal(new Rect(0, 0, 850, 680), KalTimelineLayout.EditorFit(new Rect(0, 0, 1, 1), 4000, 3000, float.NaN));
        // On an 800 × 600 screen the window shrinks to 720 × 576, and the far-off position is
        // pulled back to 800 - 720 = 80 and 600 - 576 = 24.
        var small = KalTimelineLayout.EditorFit(new Rect(5000, 5000, 1, 1), 800, 600, 850);
        Assert.Equal(720f, small.width, 2);
        Assert.Equal(576f, small.height, 2);
        Assert.Equal(80f, small.x, 2);
        Assert.Equal(24f, small.y, 2);
    }

    [Fact]
    public void SpeedSliderShowsClampedValuesSnapsAwayFromZeroAndAppliesOnlyDeliberateChanges()
    {
        // VisualValue clamps to 0..100 and shows 100 for NaN. SnapValue rounds halves up, so 48.5
        // becomes 49, but it leaves 150 unclamped.
        Assert.Equal(100f, KalSpeedSlider.VisualValue(float.NaN));
        Assert.Equal(100f, KalSpeedSlider.VisualValue(150));
        Assert.Equal(0f, KalSpeedSlider.VisualValue(-5));
        Assert.Equal(49f, KalSpeedSlider.SnapValue(48.5f));
        Assert.Equal(48f, KalSpeedSlider.SnapValue(48.4f));
        Assert.Equal(150f, KalSpeedSlider.SnapValue(150));
        // ShouldApply needs the deliberate flag and a real change. A change of 0.00001, a new
        // value of 150 (out of range) or a NaN is refused, while a NaN old value still allows the
        // change.
        Assert.True(KalSpeedSlider.ShouldApply(50, 60, true));
        Assert.True(KalSpeedSlider.ShouldApply(float.NaN, 60, true));
        Assert.False(KalSpeedSlider.ShouldApply(50, 60, false));
        Assert.False(KalSpeedSlider.ShouldApply(50, 50.00001f, true));
        Assert.False(KalSpeedSlider.ShouldApply(50, 150, true));
        Assert.False(KalSpeedSlider.ShouldApply(50, float.NaN, true));
    }

    [Fact]
    public void CaptionKeepsOneLineAndCutsWholeTextElementsBeforeAnEllipsis()
    {
        // Width is measured as the character count, so Fit's limits are counted in characters.
        Func<string, float> length = text => text.Length;
        // CR, LF, tab and both Unicode line and paragraph separators each become one space, which
        // is why "\r\n" leaves two spaces.
        Assert.Equal("a  b c d e", KalCaption.OneLine("a\r\nb\tc\u2028d\u2029e"));
        Assert.Equal("", KalCaption.OneLine(null));
        Assert.Equal("a b", KalCaption.Fit("a\nb", 3, length));
        Assert.Equal("abc…", KalCaption.Fit("abcdef", 4, length));
        // Each e with a combining accent is one text element. Two of them plus the ellipsis would
        // measure 5 and exceed 4, so only one is kept.
        Assert.Equal("e\u0301…", KalCaption.Fit("e\u0301e\u0301e\u0301", 4, length));
        // A zero, NaN or sub-one width, or a null measure, yields the empty string.
        Assert.Equal("", KalCaption.Fit("abc", 0, length));
        Assert.Equal("", KalCaption.Fit("abc", float.NaN, length));
        Assert.Equal("", KalCaption.Fit("abc", 0.5f, length));
        Assert.Equal("", KalCaption.Fit("abc", 10, null));
    }

    [Fact]
    public void KeyEditorGivesTheSidebarItsShareAndKeepsRoomForKeys()
    {
        // An 800-wide editor gives the sidebar 217.28. The sidebar is capped at 240 on wide
        // editors, and 400 and 300 give 148 and 120.96. The third argument is 0 here and the
        // warning has no height.
        var regular = KalKeyEditorGeometry.Calculate(800, 680, 0);
        Assert.Equal(217.28f, regular.Sidebar.width, 2);
        Assert.Equal(0f, regular.Warning.height);
        Assert.Equal(240f, KalKeyEditorGeometry.Calculate(2000, 680, 0).Sidebar.width, 2);
        Assert.Equal(148f, KalKeyEditorGeometry.Calculate(400, 680, 0).Sidebar.width, 2);
        Assert.Equal(120.96f, KalKeyEditorGeometry.Calculate(300, 680, 0).Sidebar.width, 2);
        // At height 300 the keys row keeps 80 px and sits 12 below the graph.
        var low = KalKeyEditorGeometry.Calculate(800, 300, 0);
        Assert.Equal(80f, low.Keys.height, 2);
        Assert.Equal(low.Graph.yMax + 12, low.Keys.y, 2);
        Assert.Equal(136f, KalKeyEditorGeometry.Calculate(800, 680, 500).Warning.height, 2);
    }

    [Fact]
    public void GraphScalePadsFlatRangesAndSamplesOnlyTheVisibleWindow()
    {
        // A flat range is padded: 100 becomes 95..105 and 0 becomes -0.5..0.5. Reversed limits are
        // swapped, and a NaN limit falls back to 0..1.
        var flat = KalCurveScale.FromPropertyRange(100, 100);
        Assert.Equal(new[] { 95.0, 105.0 }, new[] { flat.Minimum, flat.Maximum });
        var zero = KalCurveScale.FromPropertyRange(0, 0);
        Assert.Equal(new[] { -0.5, 0.5 }, new[] { zero.Minimum, zero.Maximum });
        var reversed = KalCurveScale.FromPropertyRange(5, -5);
        Assert.Equal(new[] { -5.0, 5.0 }, new[] { reversed.Minimum, reversed.Maximum });
        var broken = KalCurveScale.FromPropertyRange(float.NaN, 1);
        Assert.Equal(new[] { 0.0, 1.0 }, new[] { broken.Minimum, broken.Maximum });

        // Sampling the 0.25..0.5 window at 4 gives 18 times. The list includes the window ends and
        // the 0.3 key inside the window.
        float[] samples = KalCurveScale.VisibleSampleTimes(new[] { 0.3f, 0.9f }, 4, 0.25, 0.5);
        Assert.Equal(18, samples.Length);
        Assert.Contains(0.3f, samples);
        Assert.Equal(0.25f, samples.First());
        Assert.Equal(0.5f, samples.Last());
        // A request for 1000 samples over the whole range is limited to 513 times.
        Assert.Equal(513, KalCurveScale.VisibleSampleTimes(null, 1000, 0, 1).Length);
    }

    [Fact]
    public void ZoomAndPanKeepTheViewInsideTheUnitSquare()
    {
        // One wheel step of -1 scales the span by e^-0.16 around the 0.5 pointer, so the centre
        // stays at 0.5.
        var zoomed = KalCurveZoom.Apply(KalCurveViewport.Full, 0.5, 0.5, -1);
        Assert.Equal(Math.Exp(-0.16), zoomed.TimeMaximum - zoomed.TimeMinimum, 9);
        Assert.Equal(0.5, (zoomed.TimeMinimum + zoomed.TimeMaximum) / 2, 9);
        Assert.True(KalCurveZoom.CanPan(zoomed));
        // Zooming in far never shrinks the span below MinimumSpan.
        var deepest = KalCurveZoom.Apply(KalCurveZoom.Apply(KalCurveViewport.Full, 0.5, 0.5, -1000), 0.5, 0.5, -1000);
        Assert.Equal(KalCurveZoom.MinimumSpan, deepest.ValueMaximum - deepest.ValueMinimum, 12);
        // Zooming out far clamps the view back to the full unit square, where there is nothing
        // left to pan.
        var back = KalCurveZoom.Apply(zoomed, 0.5, 0.5, 20);
        Assert.Equal(new[] { 0.0, 1.0, 0.0, 1.0 }, new[] { back.TimeMinimum, back.TimeMaximum, back.ValueMinimum, back.ValueMaximum });
        Assert.False(KalCurveZoom.CanPan(back));

        var quarter = new KalCurveViewport { TimeMinimum = 0, TimeMaximum = 0.25, ValueMinimum = 0, ValueMaximum = 1 };
        // For a 0.25-wide window, -0.4 moves it forward by 0.4 × 0.25 = 0.1.
        var panned = KalCurveZoom.Pan(quarter, -0.4, 0);
        Assert.Equal(0.1, panned.TimeMinimum, 9);
        Assert.Equal(0.35, panned.TimeMaximum, 9);
        // A large pan stops at the square's edge, and a NaN pan leaves the window in place.
        var edge = KalCurveZoom.Pan(quarter, -10, 0);
        Assert.Equal(0.75, edge.TimeMinimum, 9);
        Assert.Equal(1.0, edge.TimeMaximum, 9);
        Assert.Equal(0.0, KalCurveZoom.Pan(quarter, double.NaN, 0).TimeMinimum);

        // A horizontal segment from -1 to 2 is clipped to 0..1. A segment lying wholly outside the
        // square returns false.
        double x0 = -1, y0 = 0.5, x1 = 2, y1 = 0.5;
        Assert.True(KalCurveZoom.ClipSegment(ref x0, ref y0, ref x1, ref y1));
        Assert.Equal(new[] { 0.0, 0.5, 1.0, 0.5 }, new[] { x0, y0, x1, y1 });
        x0 = 2; y0 = 2; x1 = 3; y1 = 3;
        Assert.False(KalCurveZoom.ClipSegment(ref x0, ref y0, ref x1, ref y1));
    }

    [Fact]
    public void TrackSelectionPrefersRequestedThenSelectedThenSameOwnerThenFirst()
    {
        // The expected results follow this order: the fourth argument if it is in the list by
        // reference, then the third argument by reference, then a same-owner and same-name item,
        // then any item with the same owner, then the first item. Tuples compare equal by value,
        // so Assert.Same is what shows the reference match. With a1 as third and a2 as fourth
        // argument, a2 wins. A fourth argument not in the list falls back to a1Again, not the
        // equal a1.
        object partA = new object(), partB = new object();
        var b1 = Tuple.Create(partB, "x");
        var a1 = Tuple.Create(partA, "x");
        var a2 = Tuple.Create(partA, "y");
        var a1Again = Tuple.Create(partA, "x");
        var available = new List<Tuple<object, string>> { b1, a1, a2, a1Again };
        Func<Tuple<object, string>, object> owner = item => item.Item1;
        Func<Tuple<object, string>, string> name = item => item.Item2;

        Assert.Same(a2, KalEditorSelection.Resolve(available, a1, a2, owner, name));
        Assert.Same(a1Again, KalEditorSelection.Resolve(available, a1Again, Tuple.Create(partA, "y"), owner, name));
        Assert.Same(a2, KalEditorSelection.Resolve(available, Tuple.Create(partA, "y"), null, owner, name));
        Assert.Same(a1, KalEditorSelection.Resolve(available, Tuple.Create(partA, "z"), null, owner, name));
        Assert.Same(b1, KalEditorSelection.Resolve(available, Tuple.Create(new object(), "x"), null, owner, name));
        Assert.Null(KalEditorSelection.Resolve(new List<Tuple<object, string>>(), a1, a1, owner, name));
    }
}
