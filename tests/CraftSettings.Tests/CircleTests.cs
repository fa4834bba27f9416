/*
 * Checks CircleMath and CircleHandleGeometry with worked numbers, then the circle tool end to end
 * through a PinEditor fixture. The math tests fix the conventions the tool relies on: nine handles
 * with 0 at the centre, radii measured along two frame axes, a 0.001 m floor on each radius, and
 * ArgumentException for non-finite inputs or results. The fixture tests place a centre pin and
 * check the nine marker pins it spawns and where they sit. They then change the size through
 * RulerController and through the MeasurementPropertiesWindow text field, and stack further
 * sections along the centre pin.
 */
using System;
using System.Linq;
using CraftSettings;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class CircleTests
{
    [Fact]
    public void CircleMathRefusesNonFiniteInputAndResultsBeyondFloatRange()
    {
        Vector3 nan = new Vector3(float.NaN, 0f, 0f);
        Assert.Throws<ArgumentException>(() => CircleMath.SignedHeight(Vector3.zero, Vector3.up, nan));
        Assert.Throws<ArgumentException>(() => CircleMath.SectionCenter(Vector3.zero, Vector3.up, float.PositiveInfinity));
        Assert.Throws<ArgumentException>(() => CircleMath.SectionSpan(new[] { 1f, float.NaN }));
        Assert.Throws<ArgumentException>(() => CircleMath.HandlePoint(Vector3.zero, Vector3.right, Vector3.up, float.NaN, 1f, 1));
        Assert.Throws<ArgumentException>(() => CircleMath.Resize(new Vector2(1f, 1f), 1, new Vector2(float.NegativeInfinity, 1f), false));
        Assert.Throws<ArgumentException>(() => CircleMath.Point(Vector3.zero, Vector3.right, Vector3.up, 1f, 1f, float.NaN));
        Assert.Throws<ArgumentException>(() => CircleMath.IsCircle(float.NaN, 1f));
        Assert.Throws<ArgumentException>(() => CircleMath.Circumference(1f, float.PositiveInfinity));
        // Finite inputs whose result overflows are refused too: MaxValue moved a further MaxValue
        // along x, a circumference on radii of MaxValue, and a span of twice MaxValue.
        Assert.Throws<ArgumentException>(() => CircleMath.SectionCenter(new Vector3(float.MaxValue, 0f, 0f), Vector3.right, float.MaxValue));
        Assert.Throws<ArgumentException>(() => CircleMath.Circumference(float.MaxValue, float.MaxValue));
        Assert.Throws<ArgumentException>(() => CircleMath.SectionSpan(new[] { -float.MaxValue, float.MaxValue }));
    }

    [Fact]
    public void SectionHeightRunsAlongTheNormalisedAxisAndSectionCenterInvertsIt()
    {
        Vector3 center = new Vector3(1f, 2f, 3f);
        // The axis (0, 2, 0) is normalised first, so an offset of (5, 3, −1) has a height of 3,
        // not 6.
        Assert.Equal(3f, CircleMath.SignedHeight(center, new Vector3(0f, 2f, 0f), center + new Vector3(5f, 3f, -1f)));
        Assert.Equal(-1.5f, CircleMath.SignedHeight(center, Vector3.up, center + Vector3.down * 1.5f));
        Vector3 axis = new Vector3(1f, 1f, 0f);
        // The axis of length 7√2 is normalised, so the section centre lies exactly 2 from the
        // centre, and SignedHeight reads that 2 back.
        Vector3 section = CircleMath.SectionCenter(center, axis * 7f, 2f);
        Assert.Equal(2f, Vector3.Distance(center, section), 4);
        Assert.Equal(2f, CircleMath.SignedHeight(center, axis, section), 4);
        // A zero axis has no direction to normalise and is refused in both methods.
        Assert.Throws<ArgumentException>(() => CircleMath.SignedHeight(center, Vector3.zero, Vector3.one));
        Assert.Throws<ArgumentException>(() => CircleMath.SectionCenter(center, Vector3.zero, 1f));
    }

    [Fact]
    public void SectionSpanAlwaysIncludesTheBaseSection()
    {
        Assert.Throws<ArgumentNullException>(() => CircleMath.SectionSpan(null));
        // The base section at height 0 always counts: {2, 5} spans 5 − 0 = 5, {−1, 2} spans 2 −
        // (−1) = 3, {−4} spans 0 − (−4) = 4, and no sections span 0.
        Assert.Equal(0f, CircleMath.SectionSpan(new float[0]));
        Assert.Equal(5f, CircleMath.SectionSpan(new[] { 2f, 5f }));
        Assert.Equal(3f, CircleMath.SectionSpan(new[] { -1f, 2f }));
        Assert.Equal(4f, CircleMath.SectionSpan(new[] { -4f }));
    }

    [Fact]
    public void NextSectionGoesOneMetreAboveTheHighestAndStopsWhereFloatsCannotStep()
    {
        Assert.Throws<ArgumentNullException>(() => CircleMath.NextSectionHeight(null));
        // The next height is one above the highest, with the base 0 included: none or all negative
        // give 1, and {0, 2.5, 1} gives 3.5.
        Assert.Equal(1f, CircleMath.NextSectionHeight(new float[0]));
        Assert.Equal(1f, CircleMath.NextSectionHeight(new[] { -3f, -1f }));
        Assert.Equal(3.5f, CircleMath.NextSectionHeight(new[] { 0f, 2.5f, 1f }));
        // At 16777216, which is 2^24, adding 1 rounds back to the same float, so no new height can
        // be made and the call throws.
        Assert.Throws<ArgumentException>(() => CircleMath.NextSectionHeight(new[] { 16777216f }));
    }

    [Fact]
    public void HandlesRunClockwiseFromTheTopLeftCornerScaledByTheRadii()
    {
        // Handle 0 is the centre; 1 to 8 run clockwise from the top-left corner (−1, 1), and any
        // index outside 0..8 throws.
        var roles = Enumerable.Range(0, 9).Select(CircleMath.Handle).ToArray();
        Assert.Equal(new[]
        {
            new Vector2(0f, 0f), new Vector2(-1f, 1f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f),
            new Vector2(1f, -1f), new Vector2(0f, -1f), new Vector2(-1f, -1f), new Vector2(-1f, 0f)
        }, roles);
        Assert.Throws<ArgumentOutOfRangeException>(() => CircleMath.Handle(9));
        Assert.Throws<ArgumentOutOfRangeException>(() => CircleMath.Handle(-1));
        Vector3 center = new Vector3(1f, 1f, 1f);
        // HandlePoint adds the handle's x times rx along the first axis and its y times ry along
        // the second: (1, 1, 1) − 2 right + 1 back gives (−1, 1, 0).
        Assert.Equal(new Vector3(-1f, 1f, 0f), CircleMath.HandlePoint(center, Vector3.right, Vector3.back, 2f, 1f, 1));
        // A radius of −2 acts as 2, so handle 4 lands 2 along +x.
        Assert.Equal(new Vector3(3f, 1f, 1f), CircleMath.HandlePoint(center, Vector3.right, Vector3.back, -2f, 1f, 4));
        // A radius of 0 is raised to the 0.001 floor, putting handle 4 at x 1.001.
        Assert.Equal(1.001f, CircleMath.HandlePoint(center, Vector3.right, Vector3.up, 0f, 1f, 4).x, 5);
    }

    [Fact]
    public void ResizeChangesOnlyTheAxesOfTheDraggedHandle()
    {
        Vector2 start = new Vector2(2f, 1f);
        // Handle 0 leaves the size alone apart from the floor, which lifts the zero y to 0.001.
        Assert.Equal(new Vector2(2f, 0.001f), CircleMath.Resize(new Vector2(2f, 0f), 0, new Vector2(9f, 9f), true));
        // Edge handles change one axis, using the point's absolute value: handle 2 takes y 3,
        // handle 8 takes x 5 from −5, and corner 5 takes both, 3 and 0.5.
        Assert.Equal(new Vector2(2f, 3f), CircleMath.Resize(start, 2, new Vector2(9f, 3f), false));
        Assert.Equal(new Vector2(5f, 1f), CircleMath.Resize(start, 8, new Vector2(-5f, 9f), false));
        Assert.Equal(new Vector2(3f, 0.5f), CircleMath.Resize(start, 5, new Vector2(3f, -0.5f), false));
        // Dragging a corner to the origin drops both radii to the 0.001 floor, and handle 9 is
        // refused.
        Assert.Equal(new Vector2(0.001f, 0.001f), CircleMath.Resize(start, 3, Vector2.zero, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => CircleMath.Resize(start, 9, new Vector2(1f, 1f), false));
    }

    [Fact]
    public void CornerResizeKeepingTheRatioFollowsTheAxisThatChangedMore()
    {
        Vector2 start = new Vector2(2f, 1f);
        // Keeping the 2:1 ratio, x moves from 2 to 3 while y moves only from 1 to 1.2, so x leads
        // and y follows at half, 1.5.
        Vector2 wider = CircleMath.Resize(start, 3, new Vector2(3f, 1.2f), true);
        Assert.Equal(3f, wider.x, 5);
        Assert.Equal(1.5f, wider.y, 5);
        // Here y moves from 1 to 2 while x moves only from 2 to 2.2, so y leads and x becomes 4.
        Vector2 taller = CircleMath.Resize(start, 7, new Vector2(-2.2f, -2f), true);
        Assert.Equal(4f, taller.x, 5);
        Assert.Equal(2f, taller.y, 5);
        // An edge handle ignores the ratio flag: handle 2 sets y to 2 and leaves x at 2.
        Assert.Equal(new Vector2(2f, 2f), CircleMath.Resize(start, 2, new Vector2(3f, 2f), true));
        // At the floor the ratio still holds: y stops at 0.001 and x at 0.002.
        Vector2 floored = CircleMath.Resize(start, 1, new Vector2(0f, 0f), true);
        Assert.Equal(0.002f, floored.x, 6);
        Assert.Equal(0.001f, floored.y, 6);
    }

    [Fact]
    public void RingPointsAndProjectionShareTheEllipseFrame()
    {
        Vector3 center = new Vector3(1f, 2f, 3f);
        // Angle 0 lies rx along the first axis and π/2 lies ry along the second; Project reverses
        // this and drops the 7 that lies off the plane.
        Assert.Equal(center + Vector3.right * 2f, CircleMath.Point(center, Vector3.right, Vector3.back, 2f, 0.5f, 0f));
        Vector3 quarter = CircleMath.Point(center, Vector3.right, Vector3.back, 2f, 0.5f, Mathf.PI / 2f);
        Assert.Equal(0f, Vector3.Distance(center + Vector3.back * 0.5f, quarter), 5);
        Assert.Equal(new Vector2(2f, 0.5f), CircleMath.Project(center, Vector3.right, Vector3.back, center + new Vector3(2f, 7f, -0.5f)));
    }

    [Fact]
    public void ShapesWithinATenthOfAPercentCountAsCircles()
    {
        // A difference of 0.001 on a radius of 1 still counts as a circle but 0.002 does not;
        // signs are ignored, and 0 against 0.001 counts too.
        Assert.True(CircleMath.IsCircle(1f, 0.999f));
        Assert.True(CircleMath.IsCircle(-2f, 2f));
        Assert.False(CircleMath.IsCircle(1f, 0.998f));
        Assert.True(CircleMath.IsCircle(0f, 0.001f));
    }

    [Fact]
    public void TypedDimensionsAreCheckedAndTheMajorKeepsTheLongerAxis()
    {
        // As a circle, the diameter 3 gives radii of 1.5 and the minor NaN is ignored.
        Assert.Equal(new Vector2(1.5f, 1.5f), CircleMath.FromDimensions(new Vector2(1f, 3f), 3f, float.NaN, true));
        // Diameters 4 and 2 give radii 2 and 1, and the 2 goes on the axis that was already
        // longer; with equal radii it goes on x.
        Assert.Equal(new Vector2(1f, 2f), CircleMath.FromDimensions(new Vector2(1f, 3f), 4f, 2f, false));
        Assert.Equal(new Vector2(2f, 1f), CircleMath.FromDimensions(new Vector2(3f, 1f), 4f, 2f, false));
        Assert.Equal(new Vector2(2f, 1f), CircleMath.FromDimensions(new Vector2(1f, 1f), 4f, 2f, false));
        // A diameter of 0.002 gives the 0.001 floor, while 0.0019, a minor larger than the major,
        // or a NaN minor when not a circle all throw.
        Assert.Equal(new Vector2(0.001f, 0.001f), CircleMath.FromDimensions(new Vector2(1f, 1f), 0.002f, 0.002f, false));
        Assert.Throws<ArgumentException>(() => CircleMath.FromDimensions(new Vector2(1f, 1f), 0.0019f, 0f, true));
        Assert.Throws<ArgumentException>(() => CircleMath.FromDimensions(new Vector2(1f, 1f), 4f, 0.0019f, false));
        Assert.Throws<ArgumentException>(() => CircleMath.FromDimensions(new Vector2(1f, 1f), 2f, 3f, false));
        Assert.Throws<ArgumentException>(() => CircleMath.FromDimensions(new Vector2(1f, 1f), 4f, float.NaN, false));
    }

    [Fact]
    public void CircumferenceIsRamanujansApproximation()
    {
        // Negative radii count as positive; for radii 2 and 1, π(3(2 + 1) − √(7 × 5)) = π × 3.0839
        // ≈ 9.6884.
        Assert.Equal(2f * Mathf.PI * 1.5f, CircleMath.Circumference(1.5f, -1.5f), 4);
        Assert.Equal(9.6884f, CircleMath.Circumference(2f, 1f), 3);
        Assert.Equal(CircleMath.Circumference(1f, 2f), CircleMath.Circumference(2f, 1f));
        // Radii of 0 are floored to 0.001 each, giving 2π × 0.001.
        Assert.Equal(2f * Mathf.PI * 0.001f, CircleMath.Circumference(0f, 0f), 6);
    }

    [Fact]
    public void OnlyCircleHandlesGetAClosedOutwardSphereAboveThePinFoot()
    {
        // Only tool 3 with handles 1 to 8 is a sphere; the centre handle 0, index 9 and other
        // tools are not.
        Assert.True(CircleHandleGeometry.IsSphere(3, 1));
        Assert.True(CircleHandleGeometry.IsSphere(3, 8));
        Assert.False(CircleHandleGeometry.IsSphere(3, 0));
        Assert.False(CircleHandleGeometry.IsSphere(3, 9));
        Assert.False(CircleHandleGeometry.IsSphere(0, 1));
        Assert.False(CircleHandleGeometry.IsSphere(2, 1));

        CircleHandleGeometry.Data mesh = CircleHandleGeometry.Create();
        Vector3 middle = new Vector3(0f, CircleHandleGeometry.Elevation, 0f);
        // With 482 vertices, 960 triangles and 1440 edges, V − E + F = 2, as a closed sphere
        // needs.
        Assert.Equal(482, mesh.Vertices.Length);
        Assert.Equal(482, mesh.Normals.Length);
        Assert.Equal(960 * 3, mesh.Triangles.Length);
        // Every vertex sits Radius from the point Elevation above the origin, and its normal is
        // the unit direction out from that point.
        foreach (Vector3 v in mesh.Vertices) Assert.Equal(CircleHandleGeometry.Radius, Vector3.Distance(v, middle), 5);
        for (int i = 0; i < mesh.Vertices.Length; i++)
            Assert.Equal(0f, Vector3.Distance(mesh.Normals[i], (mesh.Vertices[i] - middle) / CircleHandleGeometry.Radius), 4);
        var edges = new System.Collections.Generic.HashSet<long>();
        for (int t = 0; t < mesh.Triangles.Length; t += 3)
        {
            Vector3 a = mesh.Vertices[mesh.Triangles[t]], b = mesh.Vertices[mesh.Triangles[t + 1]], c = mesh.Vertices[mesh.Triangles[t + 2]];
            // A positive dot product means each triangle's winding faces away from the middle.
            Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - middle) > 0f);
            for (int k = 0; k < 3; k++)
                Assert.True(edges.Add((long)mesh.Triangles[t + k] * 1000 + mesh.Triangles[t + (k + 1) % 3]));
        }
        // Every directed edge once, so each edge is shared by two faces wound the same way: the sphere is closed.
        foreach (long edge in edges) Assert.Contains(edge % 1000 * 1000 + edge / 1000, edges);
    }

    [Fact]
    public void CircleToolBuildsResizableSectionsStackedAlongTheCenterPin()
    {
        using (var editor = new PinEditor())
        {
            var ruler = editor.Helper.AddComponent<RulerController>();
            Host.Frame();
            // Placing the one centre pin ends placing and spawns nine marker pins, endpoints 0 to
            // 8, all on tool 3 and sharing the centre's measurement.
            Assert.True(ruler.BeginCircle(), ruler.Message);
            ModuleCraftRulerMarker center = editor.Place(new Vector3(0f, 0.9375f, 0f));
            Assert.False(ruler.IsPlacing);
            var pins = editor.Logic.ship.parts.Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                .Where(m => m != null).OrderBy(m => m.endpoint).ToArray();
            Assert.Equal(Enumerable.Range(0, 9), pins.Select(m => m.endpoint));
            Assert.All(pins, m => Assert.Equal(3, m.tool));
            Assert.All(pins, m => Assert.Equal(center.measurement, m.measurement));
            // Only the centre pin keeps stack attachment; the handle pins get a PinVisual instead.
            Assert.True(pins[0].part.attachRules.stack);
            Assert.False(pins[1].part.attachRules.stack);
            Assert.NotNull(pins[1].part.GetComponent<PinVisual>());
            // The pin's up is the circle normal and its right the x axis, so the frame's up is world -z.
            Assert.Equal(0f, Vector3.Distance(new Vector3(-1f, 0.9375f, -1f), pins[1].part.transform.position), 4);
            // The default radii of 1 give a circumference of 2π.
            Assert.Equal(2f * Mathf.PI, ruler.CircleCircumference(pins[5]), 4);

            string error;
            // A major of 2 below a minor of 3 is refused with a message, and the radius stays 1.
            Assert.False(ruler.SetCircleDimensions(pins[3], 2f, 3f, false, out error));
            Assert.NotEmpty(error);
            Assert.Equal(1f, center.circleRadiusX);
            // Diameters 4 and 2 give radii 2 and 1 on all nine pins; handle 5 (1, −1) then lies 2
            // along +x and 1 along +z, since the frame's up is −z.
            Assert.True(ruler.SetCircleDimensions(pins[3], 4f, 2f, false, out error), error);
            Assert.All(pins, m => Assert.Equal(new Vector2(2f, 1f), new Vector2(m.circleRadiusX, m.circleRadiusY)));
            Assert.Equal(0f, Vector3.Distance(new Vector3(2f, 0.9375f, 1f), pins[5].part.transform.position), 4);
            Assert.Equal(9.6884f, ruler.CircleCircumference(center), 3);
            Assert.False(ruler.HasCircleSections(center));
            Assert.Equal(0f, ruler.CircleHeight(center));

            // Two additions give sections at heights 1 and 2, each one above the highest so far;
            // the second lands at y 0.9375 + 2.
            Assert.True(ruler.AddCircleSection(pins[2]), ruler.Message);
            Assert.True(ruler.AddCircleSection(pins[2]), ruler.Message);
            var upper = editor.Logic.ship.parts.Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                .Where(m => m != null && m.circleSection == 2).OrderBy(m => m.endpoint).ToArray();
            Assert.Equal(9, upper.Length);
            Assert.Equal(0f, Vector3.Distance(new Vector3(0f, 2.9375f, 0f), upper[0].part.transform.position), 4);
            Assert.Equal(0f, Vector3.Distance(new Vector3(2f, 2.9375f, 1f), upper[5].part.transform.position), 4);
            Assert.True(ruler.HasCircleSections(center));
            Assert.Equal(2f, ruler.CircleHeight(upper[4]));
            // Three sections of nine pins make 27, plus one other part.
            Assert.Equal(28, editor.Logic.ship.parts.Count);
            Assert.Empty(editor.Errors);
        }
    }

    [Fact]
    public void CirclePopupTakesTypedSizesInTheActiveUnit()
    {
        using (var editor = new PinEditor())
        {
            var ruler = editor.Helper.AddComponent<RulerController>();
            var popup = editor.Helper.AddComponent<MeasurementPropertiesWindow>();
            Host.Frame();
            // After these preferences are saved, the popup shows sizes in feet: 2π m is 6.2832 /
            // 0.3048 = 20.614 ft.
            EditorPreferences.SaveTo(System.IO.Path.Combine(editor.Folder, "editor.cfg"), true, 100, false);
            Assert.True(ruler.BeginCircle(), ruler.Message);
            ModuleCraftRulerMarker center = editor.Place(new Vector3(0f, 0.9375f, 0f));
            popup.OpenForMarker(center);
            Host.Frame();
            Assert.NotNull(GUIHost.Find("20.614 ft"));
            // Types into the popup's first text field: click to focus, Ctrl+A to select the old
            // value, the new characters, then Return.
            Action<string> type = text =>
            {
                GUIControlRecord field = GUIHost.LastFrame.SelectMany(w => w.Controls).First(c => c.Kind == "TextField");
                GUIHost.QueueMouseDown(field.Center, 0);
                GUIHost.QueueMouseUp(field.Center, 0);
                Host.Frame();
                GUIHost.QueueKey(KeyCode.A, '\0', EventModifiers.Control);
                foreach (char c in text) GUIHost.QueueKey(KeyCode.None, c);
                GUIHost.QueueKey(KeyCode.Return, '\n');
                Host.Frame();
                Host.Frame();
            };
            // The field shows the 2 m diameter in feet: 2 / 0.3048 = 6.5617.
            Assert.Equal("6.5617", GUIHost.LastFrame.SelectMany(w => w.Controls).First(c => c.Kind == "TextField").Text);
            // 10 ft is 3.048 m across, so both radii become 1.524 and the circumference becomes
            // 10π ≈ 31.416 ft.
            type("10");
            Assert.Equal(1.524f, center.circleRadiusX, 4);
            Assert.Equal(1.524f, center.circleRadiusY, 4);
            Assert.NotNull(GUIHost.Find("31.416 ft"));

            // A typed 0 is refused with the 0.002 m minimum, and the radius keeps its 1.524.
            type("0");
            Assert.NotNull(GUIHost.Find("The minimum is 0.002 m"));
            Assert.Equal(1.524f, center.circleRadiusX, 4);
            Assert.Empty(editor.Errors);
        }
    }
}
