/*
 * Exercises the KAL curve and event-key math, with times normalised to 0..1. It covers key edits
 * and overlap errors, linear slopes, added keys, removal rules, delay holds, stretching to a
 * longer duration, event placement, graph dragging and insertion, numeric drafts, uniform
 * placement, flips and copies. A delay hold gives a key flat copies on each side at its delay, and
 * a KalDelayLink records the origin, the delay and the copies' times. Points builds KalPoint
 * arrays from flat time/value pairs, and HeldMiddleKey is the shared fixture. Inputs are checked
 * against exact outputs or ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CraftSettings;
using UnityEngine;
using Xunit;

public class KalMathTests
{
    static KalPoint[] Points(params float[] timeValue)
    {
        // An odd count drops the last number, since the integer division rounds down.
        var points = new KalPoint[timeValue.Length / 2];
        for (int i = 0; i < points.Length; i++) points[i] = new KalPoint(timeValue[2 * i], timeValue[2 * i + 1]);
        return points;
    }

    static KalDelayPlan HeldMiddleKey()
    {
        // The middle key at 0.5 is raised to 2 with a 0.1 delay, which gives keys at 0, 0.4, 0.5,
        // 0.6 and 1 with values 0, 2, 2, 2, 0.
        return KalDelayMath.Prepare(Points(0, 0, 0.5f, 1, 1, 0), 1, 0.5f, 2, 0.1f, 1, new List<KalDelayLink>());
    }

    [Fact]
    public void KeyEditRefusesBadInputAndNamesTheOverlappedNeighbour()
    {
        var source = Points(0, 0, 0.5f, 1, 1, 0);
        // Refused inputs: an index past the end, a time past 1, a NaN value, a time only 0.000005
        // from the key at 0, and a zero delay.
        Assert.Throws<ArgumentException>(() => KalKeyMath.Edit(source, 3, 0.5f, 1, null, 1));
        Assert.Throws<ArgumentException>(() => KalKeyMath.Edit(source, 1, 1.5f, 1, null, 1));
        Assert.Throws<ArgumentException>(() => KalKeyMath.Edit(source, 1, 0.5f, float.NaN, null, 1));
        Assert.Throws<ArgumentException>(() => KalKeyMath.Edit(source, 1, 0.000005f, 1, null, 1));
        Assert.Throws<ArgumentException>(() => KalKeyMath.Edit(source, 1, 0.5f, 1, 0f, 1));
        // A 0.5 delay at 0.5 reaches back to the key at 0, so the exception reports the neighbour
        // before, at 0. A 0.3 delay at 0.8 runs past the end key at 1 and reports that neighbour.
        var before = Assert.Throws<KalOverlapException>(() => KalKeyMath.Edit(source, 1, 0.5f, 1, 0.5f, 1));
        Assert.True(before.before);
        Assert.Equal(0f, before.neighborTime);
        var after = Assert.Throws<KalOverlapException>(() => KalKeyMath.Edit(source, 1, 0.8f, 1, 0.3f, 1));
        Assert.False(after.before);
        Assert.Equal(1f, after.neighborTime);

        // A delay on an end key adds only the inner copy: 0.1 after the first key, or 0.9 before
        // the last.
        Assert.Equal(new[] { 0f, 0.1f, 0.5f, 1f }, KalKeyMath.Edit(source, 0, 0f, 0f, 0.1f, 1).Select(p => p.time));
        Assert.Equal(new[] { 0f, 0.5f, 0.9f, 1f }, KalKeyMath.Edit(source, 2, 1f, 0f, 0.1f, 1).Select(p => p.time));
    }

    [Fact]
    public void LinearizeSortsAndGivesChordSlopesWithFlatOpenEnds()
    {
        // Keys are sorted first. Chord slopes are (4 - 0) / 0.5 = 8 and (2 - 4) / 0.5 = -4, and
        // the open ends stay flat at 0.
        var points = KalKeyMath.Linearize(Points(1, 2, 0, 0, 0.5f, 4));
        Assert.Equal(new[] { 0f, 0.5f, 1f }, points.Select(p => p.time));
        Assert.Equal(new[] { 0f, 8f, -4f }, points.Select(p => p.inSlope));
        Assert.Equal(new[] { 8f, -4f, 0f }, points.Select(p => p.outSlope));
        Assert.Throws<ArgumentException>(() => KalKeyMath.Linearize(Points(0.5f, 0, 0.5f, 1)));
    }

    [Fact]
    public void AddBetweenPutsAKeyOneStepAfterTheSecondToLastOnTheLine()
    {
        // The new key lands 0.01 after 0.5, on the line to (1,3) of slope 4, so its value is 1 + 4
        // × 0.01 = 1.04.
        var added = KalKeyMath.AddBetween(Points(0, 0, 0.5f, 1, 1, 3), 1, 0.01f);
        Assert.Equal(4, added.Length);
        Assert.Equal(0.51f, added[2].time, 5);
        Assert.Equal(1.04f, added[2].value, 4);
        Assert.Throws<ArgumentException>(() => KalKeyMath.AddBetween(Points(0, 0), 1, 0.01f));
        // One key has no segment to add into. At 0.995, one step of 0.01 would pass the end.
        Assert.Throws<ArgumentException>(() => KalKeyMath.AddBetween(Points(0, 0, 0.995f, 1, 1, 0), 1, 0.01f));
    }

    [Fact]
    public void EventKeysMayGoAnywhereButAxisEndKeysStay()
    {
        // CanRemove takes an event flag, an index and a count. Event keys may go at any valid
        // index, axis curves keep their first and last keys, and out-of-range indexes are refused.
        Assert.True(KalKeyRemovalRules.CanRemove(true, 0, 3));
        Assert.True(KalKeyRemovalRules.CanRemove(true, 2, 3));
        Assert.True(KalKeyRemovalRules.CanRemove(false, 1, 3));
        Assert.False(KalKeyRemovalRules.CanRemove(false, 0, 3));
        Assert.False(KalKeyRemovalRules.CanRemove(false, 2, 3));
        Assert.False(KalKeyRemovalRules.CanRemove(true, 3, 3));
        Assert.False(KalKeyRemovalRules.CanRemove(true, -1, 3));
    }

    [Fact]
    public void DelayAddsFlatCopiesAroundTheKeyAndLinksThem()
    {
        var plan = HeldMiddleKey();
        Assert.Equal(new[] { 0f, 0.4f, 0.5f, 0.6f, 1f }, plan.points.Select(p => (float)Math.Round(p.time, 5)));
        Assert.Equal(new[] { 0f, 2f, 2f, 2f, 0f }, plan.points.Select(p => p.value));
        // The copy before the key and the origin itself both leave flat, so the hold is level.
        Assert.Equal(0f, plan.points[1].outSlope);
        Assert.Equal(0f, plan.points[2].outSlope);
        KalDelayLink link = Assert.Single(plan.links);
        Assert.Equal(0.5f, link.origin);
        Assert.Equal(0.1f, link.delay);
        Assert.Equal(new[] { plan.points[1].time, plan.points[3].time }, link.children);

        // A curve of a single key gets no link.
        var lone = KalDelayMath.Prepare(Points(0.5f, 1), 0, 0.5f, 1, 0.1f, 1, new List<KalDelayLink>());
        Assert.Empty(lone.links);
    }

    [Fact]
    public void MovingAHeldKeyKeepsItsDelayAndRefusesEditsOnCopies()
    {
        var held = HeldMiddleKey();
        // Index 1 is a copy, and editing it directly is refused.
        Assert.Throws<ArgumentException>(() =>
            KalDelayMath.Prepare(held.points, 1, 0.35f, 2, null, 1, held.links));

        // A null delay keeps the existing 0.1. Moving the origin to 0.3 with value 5 rebuilds the
        // copies at 0.2 and 0.4.
        var moved = KalDelayMath.Prepare(held.points, 2, 0.3f, 5, null, 1, held.links);
        Assert.Equal(new[] { 0f, 0.2f, 0.3f, 0.4f, 1f }, moved.points.Select(p => (float)Math.Round(p.time, 5)));
        Assert.Equal(new[] { 0f, 5f, 5f, 5f, 0f }, moved.points.Select(p => p.value));
        KalDelayLink link = Assert.Single(moved.links);
        Assert.Equal(0.3f, link.origin);
        Assert.Equal(0.1f, link.delay);
        Assert.Equal(new[] { moved.points[1].time, moved.points[3].time }, link.children);
        // The caller's link still has its old origin, so Prepare returns new links instead of
        // changing the given ones.
        Assert.Equal(0.5f, held.links[0].origin);
    }

    [Fact]
    public void RemovingAKeyUpdatesLinksWithoutTouchingTheCallersList()
    {
        var held = HeldMiddleKey();
        // Removing the origin keeps both copies as plain keys and drops the link, while the
        // caller's link keeps its two children.
        var origin = KalDelayMath.Remove(held.points, 2, held.links);
        Assert.Equal(4, origin.points.Length);
        Assert.Equal(new[] { 0f, 2f, 2f, 0f }, origin.points.Select(p => p.value));
        Assert.Empty(origin.links);
        Assert.Equal(2, held.links[0].children.Count);

        // Removing one copy leaves a one-sided link. Removing the other copy, now at index 2,
        // drops the link entirely.
        var oneSide = KalDelayMath.Remove(held.points, 1, held.links);
        Assert.Equal(new[] { held.points[3].time }, Assert.Single(oneSide.links).children);
        var none = KalDelayMath.Remove(oneSide.points, 2, oneSide.links);
        Assert.Empty(none.links);
        Assert.Throws<ArgumentException>(() => KalDelayMath.Remove(held.points, 5, held.links));
    }

    [Fact]
    public void MovingAOneSidedHoldRegeneratesOnlyThatSide()
    {
        var held = HeldMiddleKey();
        var oneSide = KalDelayMath.Remove(held.points, 1, held.links);
        // A one-sided hold moved to 0.45 regenerates only its copy after, at 0.55.
        var moved = KalDelayMath.Prepare(oneSide.points, 1, 0.45f, 2, null, 1, oneSide.links);
        Assert.Equal(new[] { 0f, 0.45f, 0.55f, 1f }, moved.points.Select(p => (float)Math.Round(p.time, 5)));
        Assert.Equal(new[] { moved.points[2].time }, Assert.Single(moved.links).children);
    }

    [Fact]
    public void SynchronizeGivesCopiesTheOriginValueAndSkipsLinksWithoutOrigin()
    {
        var links = new List<KalDelayLink> {
            new KalDelayLink { origin = 0.5f, delay = 0.1f, children = { 0.4f, 0.6f } },
            new KalDelayLink { origin = 0.3f, delay = 0.3f, children = { 0f } }
        };
        // The copies at 0.4 and 0.6 take the origin's value 7. The second link's origin 0.3 is not
        // a key, so the key at 0 keeps its 9.
        var synced = KalDelayMath.Synchronize(Points(0, 9, 0.4f, 2, 0.5f, 7, 0.6f, 2, 1, 0), links);
        Assert.Equal(new[] { 9f, 7f, 7f, 7f, 0f }, synced.Select(p => p.value));
        Assert.Equal(0f, synced[1].outSlope);
    }

    [Fact]
    public void LengtheningKeepsKeysAtTheirSecondAndLinksOnTheirKeys()
    {
        // Going from 2 s to 4 s keeps each key at its second: 0.5 becomes 0.25 and 1 becomes 0.5.
        // A flat end key is added at 1 with the last value, and tangents double from 20 to 40
        // because normalised time is halved. The segment after the old end is flat.
        var keys = new[] { new Keyframe(0, 0, 0, 20), new Keyframe(0.5f, 10, 20, -20), new Keyframe(1, 0, -20, 5) };
        var extended = KalDurationMath.ExtendCurve(keys, 2, 4);
        Assert.Equal(new[] { 0f, 0.25f, 0.5f, 1f }, extended.Select(k => k.time));
        Assert.Equal(new[] { 0f, 10f, 0f, 0f }, extended.Select(k => k.value));
        Assert.Equal(new[] { 0f, 40f, -40f, 0f }, extended.Select(k => k.inTangent));
        Assert.Equal(new[] { 40f, -40f, 0f, 0f }, extended.Select(k => k.outTangent));
        // Events are only rescaled; no end event is added.
        Assert.Equal(new[] { 0f, 0.25f, 0.5f }, KalDurationMath.ExtendEvents(new[] { 0f, 0.5f, 1f }, 2, 4));

        // After stretching the held fixture from 3 s to 7 s, the link's times still fall on keys,
        // and the delay is scaled to 0.1 × 3/7.
        var held = HeldMiddleKey();
        var heldKeys = held.points.Select(p => new Keyframe(p.time, p.value, p.inSlope, p.outSlope)).ToArray();
        float[] times = KalDurationMath.ExtendCurve(heldKeys, 3, 7).Select(k => k.time).ToArray();
        KalDelayLink link = Assert.Single(KalDurationMath.ExtendLinks(held.links, 3, 7));
        Assert.Contains(link.origin, times);
        Assert.All(link.children, child => Assert.Contains(child, times));
        Assert.Equal(0.1f * 3 / 7, link.delay, 6);

        // An unchanged duration still returns a new, equal array.
        var same = KalDurationMath.ExtendCurve(keys, 2, 2);
        Assert.NotSame(keys, same);
        Assert.Equal(keys, same);
    }

    [Fact]
    public void ShorteningAndInvalidLengthsAreRefused()
    {
        // Validate takes the old then the new duration. Equal durations pass, while shortening,
        // 0.001 to 0.005, zero, NaN and infinity are refused.
        KalDurationMath.Validate(2, 2);
        Assert.Throws<ArgumentException>(() => KalDurationMath.Validate(4, 2));
        Assert.Throws<ArgumentException>(() => KalDurationMath.Validate(0.001f, 0.005f));
        Assert.Throws<ArgumentException>(() => KalDurationMath.Validate(0, 1));
        Assert.Throws<ArgumentException>(() => KalDurationMath.Validate(float.NaN, 1));
        Assert.Throws<ArgumentException>(() => KalDurationMath.Validate(1, float.PositiveInfinity));
        Assert.Throws<ArgumentException>(() => KalDurationMath.ExtendCurve(new[] { new Keyframe(0, 0) }, 4, 2));
        Assert.Throws<ArgumentException>(() => KalDurationMath.ExtendCurve(new[] { new Keyframe(1.5f, 0) }, 1, 2));
    }

    [Fact]
    public void LengtheningRefusesKeysThatWouldMergeButKeepsEqualEvents()
    {
        // Stretching by 1e30 would push the 1e-20 key onto the key at 0, which is refused.
        Assert.Throws<ArgumentException>(() =>
            KalDurationMath.ExtendCurve(new[] { new Keyframe(0, 0), new Keyframe(1e-20f, 1), new Keyframe(1, 0) }, 1, 1e30f));
        // Halving 3ε and 4ε rounds both to the same smallest float, so the events would merge.
        // Events that were already equal are kept as they are.
        Assert.Throws<ArgumentException>(() =>
            KalDurationMath.ExtendEvents(new[] { 3 * float.Epsilon, 4 * float.Epsilon }, 1, 2));
        Assert.Equal(new[] { 0.15f, 0.15f, 0.3f }, KalDurationMath.ExtendEvents(new[] { 0.3f, 0.3f, 0.6f }, 1, 2));
    }

    [Fact]
    public void NewEventGoesAfterTheLastThenIntoTheLatestGapThenBeforeTheFirst()
    {
        // AddNext takes times and a duration. With no times it starts at 0. Otherwise it steps
        // 0.01 s in normalised time, which is 0.005 for 2 s, after the last event, so 0.5 gives
        // 0.505 and unsorted input comes back sorted.
        var first = KalEventKeyMath.AddNext(null, 2);
        Assert.Equal(new[] { 0f }, first.Times);
        Assert.Equal(0f, first.AddedTime);
        var afterLast = KalEventKeyMath.AddNext(new[] { 0.5f, 0f }, 2);
        Assert.Equal(0.505f, afterLast.AddedTime);
        Assert.Equal(new[] { 0f, 0.5f, 0.505f }, afterLast.Times);
        // The last event at 1 leaves no room, so the new event goes into the latest gap, 0.5 +
        // 0.005.
        Assert.Equal(0.505f, KalEventKeyMath.AddNext(new[] { 0f, 0.5f, 1f }, 2).AddedTime);
        // With a 1 s duration neither the end nor the 0.005 gap fits a 0.01 step, so the new event
        // goes before the first: 0.995 - 0.01 = 0.985.
        Assert.Equal(0.985f, KalEventKeyMath.AddNext(new[] { 0.995f, 1f }, 1).AddedTime, 6);
        // At a 0.01 s duration the step is the whole range, so nothing fits. Duplicate times,
        // times past 1 and a zero duration are refused too.
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.AddNext(new[] { 0f, 1f }, 0.01f));
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.AddNext(new[] { 0.5f, 0.5f }, 1));
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.AddNext(new[] { 1.5f }, 1));
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.AddNext(new[] { 0f }, 0));
    }

    [Fact]
    public void EventEditCountsTheIndexInSourceOrderAndReturnsSortedTimes()
    {
        var source = new[] { 0.5f, 0.1f, 0.9f };
        // Index 0 is the 0.5 in source order. It moves to 0.95 and the result is sorted.
        Assert.Equal(new[] { 0.1f, 0.9f, 0.95f }, KalEventKeyMath.Edit(source, 0, 0.95f));
        // Moving onto an existing time, editing a list that holds duplicates, an index past the
        // end and a time past 1 are all refused.
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.Edit(source, 0, 0.1f));
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.Edit(new[] { 0.2f, 0.2f, 0.5f }, 2, 0.7f));
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.Edit(source, 3, 0.7f));
        Assert.Throws<ArgumentException>(() => KalEventKeyMath.Edit(source, 0, 1.5f));
    }

    [Fact]
    public void GraphEvaluateIsLinearAndHoldsTheEnds()
    {
        var points = Points(0.2f, 1, 0.6f, 3);
        // 0.4 lies halfway between the keys at 0.2 and 0.6, giving 2. Times outside the keys hold
        // the end values, and no keys give 0.
        Assert.Equal(2f, KalGraphEditMath.Evaluate(points, 0.4f), 5);
        Assert.Equal(1f, KalGraphEditMath.Evaluate(points, 0f));
        Assert.Equal(3f, KalGraphEditMath.Evaluate(points, 1f));
        Assert.Equal(0f, KalGraphEditMath.Evaluate(new KalPoint[0], 0.5f));
    }

    [Fact]
    public void DraggedKeyStaysClearOfNeighboursByItsDelayAndItsValueInTheAxisRange()
    {
        // The origin at 0.5 holds from 0.4 to 0.6. The value limits passed are 2 and -3.
        var keys = Points(0, 0, 0.2f, 0, 0.4f, 1, 0.5f, 1, 0.6f, 1, 0.8f, 0, 1, 0);
        var links = new List<KalDelayLink> { new KalDelayLink { origin = 0.5f, delay = 0.1f, children = { 0.4f, 0.6f } } };

        // Dragging left stops when the copy before the key is 0.00002 clear of the key at 0.2, so
        // the origin lands at 0.30002. The value 100 is clamped to 2.
        var left = KalGraphEditMath.Drag(keys, 3, -1, 100, false, 2, -3, links);
        Assert.Equal(0.30002, left.time, 5);
        Assert.Equal(2f, left.value);
        // Dragging right stops likewise against the key at 0.8, at 0.69998, and the value -100 is
        // clamped to -3.
        var right = KalGraphEditMath.Drag(keys, 3, 1, -100, false, 2, -3, links);
        Assert.Equal(0.69998, right.time, 5);
        Assert.Equal(-3f, right.value);
        // The preview moves both copies with the origin.
        var preview = KalDelayMath.Prepare(keys, 3, left.time, left.value, null, 1, links);
        Assert.Equal(new[] { 0f, 0.2f, 0.20002f, 0.30002f, 0.40002f, 0.8f, 1f }, preview.points.Select(p => (float)Math.Round(p.time, 5)));

        // End keys never move in time, and dragging a copy is refused.
        Assert.Equal(0f, KalGraphEditMath.Drag(keys, 0, 0.3, 0, false, 0, 1, links).time);
        Assert.Equal(1f, KalGraphEditMath.Drag(keys, 6, -0.3, 0, false, 0, 1, links).time);
        Assert.Throws<ArgumentException>(() => KalGraphEditMath.Drag(keys, 2, 0.01, 0, false, 0, 1, links));
        // A key boxed in by neighbours 0.00001 away stays at 0.5.
        Assert.Equal(0.5f, KalGraphEditMath.Drag(Points(0.49999f, 0, 0.5f, 0, 0.50001f, 0, 1, 0), 1, 0.1, 0, false, 0, 1, null).time);
    }

    [Fact]
    public void DraggedEventMovesOnlyInTimeAndStaysPutOnACollision()
    {
        var events = Points(0.2f, 1, 0.5f, 1, 0.8f, 1);
        // An event moves only in time, so the value 5 is ignored.
        var moved = KalGraphEditMath.Drag(events, 1, 0.1, 5, true, 0, 1, null);
        Assert.Equal(0.6f, moved.time, 5);
        Assert.Equal(1f, moved.value);
        // Moving onto the event at 0.8 leaves it at 0.5, and a drag past the start clamps to 0.
        Assert.Equal(0.5f, KalGraphEditMath.Drag(events, 1, 0.3, 0, true, 0, 1, null).time);
        Assert.Equal(0f, KalGraphEditMath.Drag(events, 1, -2, 0, true, 0, 1, null).time);
        Assert.Equal(0.3f, KalGraphEditMath.Drag(events, 0, 0.1, 0, true, 0, 1, null).time, 5);
    }

    [Fact]
    public void PointerTimeMapsThroughTheViewAndFallsBackToItsStart()
    {
        var view = new KalCurveViewport { TimeMinimum = 0.25, TimeMaximum = 0.75, ValueMinimum = 0, ValueMaximum = 1 };
        // (150 - 100) / 200 = 0.25 of the 0.5-wide view gives 0.25 + 0.125 = 0.375.
        Assert.Equal(0.375, KalGraphEditMath.PointerTime(150, 100, 200, view), 9);
        // Past the plot, the time is clamped to 1, the end of the whole range rather than of the
        // view.
        Assert.Equal(1, KalGraphEditMath.PointerTime(1000, 100, 200, view));
        // A NaN pointer or a zero width falls back to the view start.
        Assert.Equal(0.25, KalGraphEditMath.PointerTime(double.NaN, 100, 200, view));
        Assert.Equal(0.25, KalGraphEditMath.PointerTime(150, 100, 0, view));
    }

    [Fact]
    public void DoubleClickHitsTheCurveWithinSixPixels()
    {
        var plot = new Rect(0, 0, 400, 200);
        var scale = KalCurveScale.FromPropertyRange(0, 1);
        Func<float, float> line = t => t;
        float time, value;
        // On the y = t line, x 200 gives time 0.5, which sits at y 100 in a 200-high plot. A point
        // 6 px away hits, and one 8 px away misses.
        Assert.True(KalGraphInsertMath.TryHitCurve(new Vector2(200, 106), plot, KalCurveViewport.Full, scale, new[] { 0f, 1f }, line, out time, out value));
        Assert.Equal(time, value);
        Assert.InRange(time, 0.49f, 0.51f);
        Assert.False(KalGraphInsertMath.TryHitCurve(new Vector2(200, 108), plot, KalCurveViewport.Full, scale, new[] { 0f, 1f }, line, out time, out value));
    }

    [Fact]
    public void GraphInsertStaysInsideTheEndsAndOutsideHolds()
    {
        var held = HeldMiddleKey();
        // Refused: a time 0.000005 from the start, the end itself, a time inside the 0.4–0.6 hold,
        // and a one-key curve.
        Assert.Throws<ArgumentException>(() => KalGraphInsertMath.Insert(held.points, 0.000005f, 0, held.links));
        Assert.Throws<ArgumentException>(() => KalGraphInsertMath.Insert(held.points, 1f, 0, held.links));
        Assert.Throws<ArgumentException>(() => KalGraphInsertMath.Insert(held.points, 0.45f, 0, held.links));
        Assert.Throws<ArgumentException>(() => KalGraphInsertMath.Insert(Points(0, 0), 0.5f, 0, null));
        // Inserting value 3 at 0.8 gives chord slopes (3 - 2) / 0.2 = 5 in and (0 - 3) / 0.2 = -15
        // out.
        var plan = KalGraphInsertMath.Insert(held.points, 0.8f, 3, held.links);
        Assert.Equal(6, plan.points.Length);
        Assert.Equal(0.8f, plan.points[4].time);
        Assert.Equal(5f, plan.points[4].inSlope, 4);
        Assert.Equal(-15f, plan.points[4].outSlope, 4);
        // The plan's links are copies, not the caller's objects.
        Assert.NotSame(held.links[0], plan.links[0]);

        // A null list starts a new one, and new events are sorted in. A time 0.000005 from an
        // existing event or past 1 is refused.
        Assert.Equal(new[] { 0f }, KalGraphInsertMath.InsertEvent(null, 0));
        Assert.Equal(new[] { 0.2f, 0.7f }, KalGraphInsertMath.InsertEvent(new[] { 0.7f }, 0.2f));
        Assert.Throws<ArgumentException>(() => KalGraphInsertMath.InsertEvent(new[] { 0.2f }, 0.200005f));
        Assert.Throws<ArgumentException>(() => KalGraphInsertMath.InsertEvent(new[] { 0.2f }, 1.1f));
    }

    [Fact]
    public void NumericDraftKeepsNumbersAndTheirStartsAndRefusesOtherText()
    {
        // Partial numbers typed so far are kept, including empty, blank, a lone sign, a point or
        // an unfinished exponent.
        foreach (string typed in new[] { "", " ", "-", ".", "1.", "1e", "1e-", "-2.5E+3", "42" })
            Assert.Equal(typed, NumericDraft.Filter("7", typed));
        // Any other text keeps the previous draft "7", including commas, NaN and Infinity. A null
        // previous draft becomes empty.
        foreach (string typed in new[] { "abc", "1,5", "1.2.3", "--", "1e-e", "NaN", "Infinity" })
            Assert.Equal("7", NumericDraft.Filter("7", typed));
        Assert.Equal("7", NumericDraft.Filter("7", null));
        Assert.Equal("", NumericDraft.Filter(null, "x"));
        Assert.Equal("", NumericDraft.Display(null));
        Assert.Equal("1.50", NumericDraft.Display("1.50"));
    }

    static KalWaveformData Curve(params Keyframe[] keys)
    {
        // Curve builds axis-curve data (not events) with an empty links list.
        return new KalWaveformData { Events = false, Keys = keys, Links = new List<KalDelayLink>() };
    }

    [Fact]
    public void UniformPlacementSpreadsEventsOverTheWholeLength()
    {
        var ends = new KalWaveformData { Events = true, Keys = new[] { new Keyframe(0, 1), new Keyframe(1, 1) }, Links = new List<KalDelayLink>() };
        // With only the end events and a count of 1, the event goes to the middle. A count of 5
        // spreads events 0.25 apart and keeps the existing value 1.
        Assert.Equal(new[] { 0.5f }, KalUniformPlacement.Build(ends, 1, 10).Keys.Select(k => k.time));
        var five = KalUniformPlacement.Build(ends, 5, 10);
        Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.75f, 1f }, five.Keys.Select(k => k.time));
        Assert.All(five.Keys, k => Assert.Equal(1f, k.value));
        var empty = new KalWaveformData { Events = true, Keys = new Keyframe[0], Links = new List<KalDelayLink>() };
        // With no events at all, 3 events go at 0, 0.5 and 1.
        Assert.Equal(new[] { 0f, 0.5f, 1f }, KalUniformPlacement.Build(empty, 3, 10).Keys.Select(k => k.time));
        var interior = new KalWaveformData { Events = true, Keys = new[] { new Keyframe(0.5f, 1) }, Links = new List<KalDelayLink>() };
        // An interior event gives InteriorError. Counts 0 and 10001 give CountError, and a zero
        // duration is refused.
        Assert.Equal(KalUniformPlacement.InteriorError, Assert.Throws<ArgumentException>(() => KalUniformPlacement.Build(interior, 3, 10)).Message);
        Assert.Equal(KalUniformPlacement.CountError, Assert.Throws<ArgumentException>(() => KalUniformPlacement.Build(ends, 0, 10)).Message);
        Assert.Equal(KalUniformPlacement.CountError, Assert.Throws<ArgumentException>(() => KalUniformPlacement.Build(ends, 10001, 10)).Message);
        Assert.Throws<ArgumentException>(() => KalUniformPlacement.Build(ends, 3, 0));
    }

    [Fact]
    public void UniformPlacementFillsAStraightCurveBetweenItsOnlyTwoKeys()
    {
        // A count of 3 fills three keys between (0,0) and (1,4) on the line, each with tangent 4
        // toward its neighbours.
        var built = KalUniformPlacement.Build(Curve(new Keyframe(0, 0), new Keyframe(1, 4)), 3, 10);
        Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.75f, 1f }, built.Keys.Select(k => k.time));
        Assert.Equal(new[] { 0f, 1f, 2f, 3f, 4f }, built.Keys.Select(k => k.value));
        Assert.All(built.Keys.Take(4), k => Assert.Equal(4f, k.outTangent));
        Assert.All(built.Keys.Skip(1), k => Assert.Equal(4f, k.inTangent));
        // An interior key, any link, or a single key is refused.
        Assert.Equal(KalUniformPlacement.InteriorError, Assert.Throws<ArgumentException>(() =>
            KalUniformPlacement.Build(Curve(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 4)), 3, 10)).Message);
        var linked = Curve(new Keyframe(0, 0), new Keyframe(1, 4));
        linked.Links.Add(new KalDelayLink { origin = 0, delay = 1, children = { 1 } });
        Assert.Equal(KalUniformPlacement.InteriorError, Assert.Throws<ArgumentException>(() => KalUniformPlacement.Build(linked, 3, 10)).Message);
        Assert.Throws<ArgumentException>(() => KalUniformPlacement.Build(Curve(new Keyframe(0, 0)), 3, 10));
    }

    [Fact]
    public void HorizontalFlipMirrorsTimesSwapsSidesAndUndoesItself()
    {
        var first = new Keyframe(0, 0, 0, 5) { inWeight = 0.1f, outWeight = 0.2f, weightedMode = WeightedMode.Out };
        var source = Curve(first, new Keyframe(0.25f, 1, 3, 7) { weightedMode = WeightedMode.In },
            new Keyframe(0.5f, 1), new Keyframe(1, 2, 1, 0));
        source.Links.Add(new KalDelayLink { origin = 0.25f, delay = 0.25f, children = { 0.5f } });

        // Times mirror as 1 - t and order reverses. Tangents swap sides and change sign, so the
        // first key's out 5 becomes the last key's in -5. Weights and the In/Out weighted modes
        // swap too.
        var flipped = KalWaveformMath.Horizontal(source);
        Assert.Equal(new[] { 0f, 0.5f, 0.75f, 1f }, flipped.Keys.Select(k => k.time));
        Assert.Equal(new[] { 2f, 1f, 1f, 0f }, flipped.Keys.Select(k => k.value));
        Keyframe last = flipped.Keys[3];
        Assert.Equal(-5f, last.inTangent);
        Assert.Equal(0f, last.outTangent);
        Assert.Equal(0.2f, last.inWeight);
        Assert.Equal(0.1f, last.outWeight);
        Assert.Equal(WeightedMode.In, last.weightedMode);
        Assert.Equal(WeightedMode.Out, flipped.Keys[2].weightedMode);
        // The link origin 0.25 mirrors to 0.75, while the child 0.5 stays at 0.5.
        KalDelayLink link = Assert.Single(flipped.Links);
        Assert.Equal(0.75f, link.origin);
        Assert.Equal(new[] { 0.5f }, link.children);
        // Flipping twice restores the data, and the source itself is left unchanged.
        Assert.True(KalWaveformMath.Equivalent(source, KalWaveformMath.Horizontal(flipped)));
        Assert.Equal(0.25f, source.Links[0].origin);
    }

    [Fact]
    public void VerticalFlipMirrorsValuesBetweenTheAxisLimits()
    {
        // Each value v becomes min + max - v, so with limits 0 and 10, 3 becomes 7 and 10 becomes
        // 0. Tangents change sign.
        var flipped = KalWaveformMath.Vertical(Curve(new Keyframe(0, 3, 1, 2), new Keyframe(1, 10, -4, 0)), 0, 10);
        Assert.Equal(new[] { 7f, 0f }, flipped.Keys.Select(k => k.value));
        Assert.Equal(new[] { -1f, 4f }, flipped.Keys.Select(k => k.inTangent));
        Assert.Equal(new[] { -2f, 0f }, flipped.Keys.Select(k => k.outTangent));
        var events = new KalWaveformData { Events = true, Keys = new[] { new Keyframe(0, 1) }, Links = new List<KalDelayLink>() };
        // Events are refused, and so are NaN limits.
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Vertical(events, 0, 10));
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Vertical(Curve(new Keyframe(0, 0)), float.NaN, 10));
        // Mirroring -MaxValue between two MaxValue limits would overflow, so it is refused.
        Assert.Throws<ArgumentException>(() =>
            KalWaveformMath.Vertical(Curve(new Keyframe(0, -float.MaxValue)), float.MaxValue, float.MaxValue));
    }

    [Fact]
    public void CopiedWaveformIsIndependentAndBrokenWaveformsAreRefused()
    {
        var source = Curve(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 0));
        source.Links.Add(new KalDelayLink { origin = 0.5f, delay = 0.5f, children = { 1f } });
        // The copy is deep, so changing its key or its link children leaves the source untouched.
        var copy = KalWaveformMath.Copy(source);
        Assert.True(KalWaveformMath.Equivalent(source, copy));
        copy.Keys[1].value = 9;
        copy.Links[0].children.Clear();
        Assert.Equal(1f, source.Keys[1].value);
        Assert.Single(source.Links[0].children);
        Assert.False(KalWaveformMath.Equivalent(source, copy));

        // Copy refuses empty data, unsorted keys and an unknown weighted mode.
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Copy(Curve()));
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Copy(Curve(new Keyframe(1, 0), new Keyframe(0, 0))));
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Copy(Curve(new Keyframe(0, 0) { weightedMode = (WeightedMode)4 })));
        // It also refuses a link child that is not on a key, a child that is another link's
        // origin, and links on event data.
        var missingChild = Curve(new Keyframe(0, 0), new Keyframe(1, 0));
        missingChild.Links.Add(new KalDelayLink { origin = 0, delay = 0.5f, children = { 0.5f } });
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Copy(missingChild));
        var chained = Curve(new Keyframe(0, 0), new Keyframe(0.5f, 0), new Keyframe(1, 0));
        chained.Links.Add(new KalDelayLink { origin = 0, delay = 0.5f, children = { 0.5f } });
        chained.Links.Add(new KalDelayLink { origin = 0.5f, delay = 0.5f, children = { 1f } });
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Copy(chained));
        var linkedEvents = new KalWaveformData { Events = true, Keys = new[] { new Keyframe(0, 1), new Keyframe(1, 1) }, Links = new List<KalDelayLink>() };
        linkedEvents.Links.Add(new KalDelayLink { origin = 0, delay = 1, children = { 1f } });
        Assert.Throws<ArgumentException>(() => KalWaveformMath.Copy(linkedEvents));
    }
}
