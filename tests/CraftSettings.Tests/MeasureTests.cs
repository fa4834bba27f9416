/*
 * Exercises the measuring tools at two levels: math and layout helpers called directly with worked
 * numbers, and whole editor sessions in which a PinEditor spawns pins, drags gizmos, advances
 * frames and reads drawn labels back through GUIHost. The session tests share the static host, the
 * thread culture, the editor preferences and the application root path. Each one therefore runs
 * inside a using block whose Dispose puts these back. Labels are found by their exact text, which
 * is why the invariant culture is set first. Every session ends by asserting that nothing was
 * logged as an error or exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CraftSettings;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs the tests of one collection one after another, which the shared engine host and
/// static preferences need.
/// </summary>
[Collection("Engine")]
public class MeasureTests
{
    [Fact]
    public void PlaneProjectionAcceptsAnyNormalLengthAndIgnoresADegenerateOne()
    {
        // A normal of length 2 acts like a unit one, so (1,3,0) loses its y and lands at (1,0,0).
        // With the plane through (0,5,0), the point (1,7,2) drops to (1,5,2).
        Assert.Equal(new Vector3(1f, 0f, 0f), RulerMath.ProjectPlane(Vector3.zero, new Vector3(1f, 3f, 0f), new Vector3(0f, 2f, 0f)));
        Assert.Equal(new Vector3(1f, 5f, 2f), RulerMath.ProjectPlane(new Vector3(0f, 5f, 0f), new Vector3(1f, 7f, 2f), Vector3.up));
        // A normal only 0.0001 long is too short to use, so the point comes back unchanged.
        Assert.Equal(new Vector3(1f, 3f, 0f), RulerMath.ProjectPlane(Vector3.zero, new Vector3(1f, 3f, 0f), new Vector3(0f, 0.0001f, 0f)));
    }

    [Fact]
    public void AngleIsMeasuredAtTheVertexAndIsUndefinedForAShortArm()
    {
        // The first argument is the vertex: arms up and (0,1,1) make 45°, and opposite arms make
        // 180°.
        Assert.Equal(45f, RulerMath.Angle(Vector3.zero, Vector3.up, new Vector3(0f, 1f, 1f)), 3);
        Assert.Equal(180f, RulerMath.Angle(Vector3.zero, Vector3.left, Vector3.right), 3);
        // An arm 0.0009 long is too short to give a direction, so the angle is NaN. Exterior, 180
        // minus the angle, passes NaN through.
        Assert.True(float.IsNaN(RulerMath.Angle(Vector3.zero, new Vector3(0.0009f, 0f, 0f), Vector3.up)));
        Assert.Equal(135f, RulerMath.Exterior(45f));
        Assert.True(float.IsNaN(RulerMath.Exterior(float.NaN)));
    }

    [Fact]
    public void ConstrainKeepsTheLargestBasisComponentWithTiesToXThenY()
    {
        Vector3 anchor = new Vector3(1f, 1f, 1f);
        // The offset (3,-5,1) keeps only its largest component, -5 on y, so the result is the
        // anchor plus (0,-5,0).
        Assert.Equal(new Vector3(1f, -4f, 1f), RulerMath.Constrain(anchor, anchor + new Vector3(3f, -5f, 1f), Quaternion.identity));
        // Equal components (2,2,2) keep x, and with y and z tied in (0,2,-2), y wins.
        Assert.Equal(new Vector3(3f, 1f, 1f), RulerMath.Constrain(anchor, anchor + new Vector3(2f, 2f, 2f), Quaternion.identity));
        Assert.Equal(new Vector3(1f, 3f, 1f), RulerMath.Constrain(anchor, anchor + new Vector3(0f, 2f, -2f), Quaternion.identity));
        // Turned 90° about y, the basis x axis is world -z.
        Vector3 turned = RulerMath.Constrain(Vector3.zero, new Vector3(0.5f, 0.2f, -3f), Quaternion.Euler(0f, 90f, 0f));
        // The offset's component along that axis is 3, larger than 0.5 along basis z (world x) and
        // 0.2 along y, so only it survives.
        Assert.Equal(0f, turned.x, 4);
        Assert.Equal(0f, turned.y, 4);
        Assert.Equal(-3f, turned.z, 4);
    }

    [Fact]
    public void UnwrapAngleTakesTheShortStepAcrossTheWrapAndSkipsBadReadings()
    {
        // Going from 350 to 10 is a +20 step across the wrap rather than -340, and 10 to 350 is
        // -20. The step is added to the running total passed last.
        Assert.Equal(20f, ToolMeasureMath.UnwrapAngle(350f, 10f, 0f), 3);
        Assert.Equal(-20f, ToolMeasureMath.UnwrapAngle(10f, 350f, 0f), 3);
        // From 170 to -170 is also +20, so a total of 180 becomes 200 and does not fold back.
        Assert.Equal(200f, ToolMeasureMath.UnwrapAngle(170f, -170f, 180f), 3);
        // A NaN or infinite reading is skipped, and the total is returned as it was.
        Assert.Equal(5f, ToolMeasureMath.UnwrapAngle(float.NaN, 10f, 5f));
        Assert.Equal(5f, ToolMeasureMath.UnwrapAngle(0f, float.PositiveInfinity, 5f));
    }

    [Fact]
    public void FixedAxisRotationReadsOnlyTheTwistAboutTheAxis()
    {
        // A 30° twist about up reads 30. About a downward axis it reads -30, and the axis length
        // of 4 makes no difference.
        Assert.Equal(30f, ToolMeasureMath.FixedAxisRotation(Quaternion.identity, Quaternion.AngleAxis(30f, Vector3.up), Vector3.up), 3);
        Assert.Equal(-30f, ToolMeasureMath.FixedAxisRotation(Quaternion.identity, Quaternion.AngleAxis(30f, Vector3.up), Vector3.down * 4f), 3);
        // Results fall in (-180, 180]: 270° reads -90, while 180° stays 180.
        Assert.Equal(-90f, ToolMeasureMath.FixedAxisRotation(Quaternion.identity, Quaternion.AngleAxis(270f, Vector3.up), Vector3.up), 3);
        Assert.Equal(180f, ToolMeasureMath.FixedAxisRotation(Quaternion.identity, Quaternion.AngleAxis(180f, Vector3.up), Vector3.up), 3);
        Quaternion basis = Quaternion.AngleAxis(40f, Vector3.right);
        // With a basis tilted 40° about x, a further 25° world turn about forward still reads 25,
        // so the basis is factored out.
        Assert.Equal(25f, ToolMeasureMath.FixedAxisRotation(basis, Quaternion.AngleAxis(25f, Vector3.forward) * basis, Vector3.forward), 3);
        // A turn about x has no twist about up, and a zero axis gives 0.
        Assert.Equal(0f, ToolMeasureMath.FixedAxisRotation(Quaternion.identity, Quaternion.AngleAxis(90f, Vector3.right), Vector3.up), 3);
        Assert.Equal(0f, ToolMeasureMath.FixedAxisRotation(Quaternion.identity, Quaternion.AngleAxis(30f, Vector3.up), Vector3.zero));
    }

    [Fact]
    public void LengthsAreShownAndReadInTheActiveUnit()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            // The invariant culture fixes the decimal point in the formatted text. Loading a file
            // that does not exist leaves the defaults, which use metres.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            EditorPreferences.LoadFrom(Path.Combine(folder, "missing.cfg"));
            Assert.Equal("1.500 m", EditorPreferences.MeasurementLength(1.5));
            Assert.Equal(10.0, EditorPreferences.ToMetres(10.0));
            // Saving also applies the new values, so the unit is feet straight away: 3.048 m /
            // 0.3048 = 10 ft, and ToMetres(10) = 3.048.
            EditorPreferences.SaveTo(Path.Combine(folder, "editor.cfg"), true, 100, false);
            Assert.Equal("ft", EditorPreferences.LengthUnit);
            Assert.Equal("10.000 ft", EditorPreferences.MeasurementLength(3.048));
            Assert.Equal(3.048, EditorPreferences.ToMetres(10.0), 9);
            // DisplayLength and ToMetres undo each other, so 2.5 m survives the round trip.
            Assert.Equal(2.5, EditorPreferences.ToMetres(EditorPreferences.DisplayLength(2.5)), 9);
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
            // Reloading the missing file restores the defaults for other tests, even after a
            // failed assertion.
            EditorPreferences.LoadFrom(Path.Combine(folder, "missing.cfg"));
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PinColorsFollowTheIndexOrAStableHashOfTheGroup()
    {
        // Each hue is the previous one plus 0.38196602, wrapped into [0,1), for example 0.84393204
        // + 0.38196602 - 1 = 0.22589806.
        float[] hues = { 0.08f, 0.46196602f, 0.84393204f, 0.22589806f };
        for (int i = 0; i < hues.Length; i++)
        {
            // A non-negative index chooses the hue, at saturation 0.78 and value 1, and the group
            // name is ignored.
            Color expected = Color.HSVToRGB(hues[i], 0.78f, 1f), actual = PinVisual.PairColor(i, "ignored");
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }
        // Any negative index hashes the group name instead. So -1 and -7 agree, different names
        // differ, and null counts as empty.
        Assert.Equal(PinVisual.PairColor(-1, "group"), PinVisual.PairColor(-7, "group"));
        Assert.NotEqual(PinVisual.PairColor(-1, "group"), PinVisual.PairColor(-1, "other"));
        Assert.Equal(PinVisual.PairColor(-1, null), PinVisual.PairColor(-1, ""));
        // FNV-1a of "" is its offset basis 0x811C9DC5, which is 3525 mod 4096.
        Assert.Equal(PinVisual.PairColor(3525, "x"), PinVisual.PairColor(-1, ""));
    }

    [Fact]
    public void PropertyRowsStartWithAddAndColorAndWidthLosesMarginsAndScrollbar()
    {
        // A width of 300 loses 24 for margins, giving 276. The Add button is 32 wide at the right
        // edge, with an 8 gap before it. The Color field is 68 wide and sits 2 lower and 4 shorter
        // than its 28-high row, which starts 34 down.
        MeasurementPropertyRects r = MeasurementPropertyLayout.Calculate(300f, false, true, false, 98f, true, 0f, false);
        Assert.Equal(276f, r.Width);
        Assert.Equal(new Rect(0f, 0f, 236f, 28f), r.AddLabel);
        Assert.Equal(new Rect(244f, 0f, 32f, 28f), r.Add);
        Assert.Equal(new Rect(0f, 34f, 200f, 28f), r.ColorLabel);
        Assert.Equal(new Rect(208f, 36f, 68f, 24f), r.Color);
        // The body ends 6 below the second row (34 + 28 + 6 = 68), and the window adds 56, giving
        // 124. Rows not asked for stay at default(Rect).
        Assert.Equal(68f, r.BodyHeight);
        Assert.Equal(124f, r.WindowHeight);
        Assert.Equal(default(Rect), r.Major);
        Assert.Equal(default(Rect), r.HeightValue);
        // Setting the last flag takes another 16 off for a scrollbar, so 276 becomes 260.
        Assert.Equal(260f, MeasurementPropertyLayout.Calculate(300f, false, true, false, 98f, false, 0f, true).Width);
    }

    [Fact]
    public void OptionalPropertyRowsStackBelowInOrder()
    {
        MeasurementPropertyRects ellipse = MeasurementPropertyLayout.Calculate(300f, true, false, true, 98f, true, 40f, false);
        // The palette starts at 68 with the 98 height passed in. The size row follows 10 below it
        // (176, 22 high) and the shape row 4 below that (202). Each 28-high row after it steps
        // down by 34.
        Assert.Equal(new Rect(0f, 68f, 276f, 98f), ellipse.Palette);
        Assert.Equal(new Rect(0f, 176f, 276f, 22f), ellipse.Size);
        Assert.Equal(new Rect(0f, 202f, 276f, 28f), ellipse.Shape);
        // Major and Minor start at 78 and leave room for a 24-wide unit button: 78 + 168 + 6 =
        // 252. Circumference and Height have no button and reach 276.
        Assert.Equal(new Rect(78f, 236f, 168f, 28f), ellipse.Major);
        Assert.Equal(new Rect(252f, 236f, 24f, 28f), ellipse.MajorUnit);
        Assert.Equal(new Rect(78f, 270f, 168f, 28f), ellipse.Minor);
        Assert.Equal(new Rect(78f, 304f, 198f, 28f), ellipse.Circumference);
        Assert.Equal(new Rect(78f, 338f, 198f, 28f), ellipse.HeightValue);
        // The message takes the 40 passed in, the body ends 6 below it at 418, and the window
        // again adds 56.
        Assert.Equal(new Rect(0f, 372f, 276f, 40f), ellipse.Message);
        Assert.Equal(418f, ellipse.BodyHeight);
        Assert.Equal(474f, ellipse.WindowHeight);

        MeasurementPropertyRects circle = MeasurementPropertyLayout.Calculate(300f, true, true, true, 0f, false, 0f, false);
        // A palette height of 0 is raised to 1, so the size row sits at 68 + 1 + 10 = 79. With no
        // minor, height or message rows, circumference comes straight after shape and diameter.
        Assert.Equal(1f, circle.Palette.height);
        Assert.Equal(default(Rect), circle.Minor);
        Assert.Equal(default(Rect), circle.HeightValue);
        Assert.Equal(default(Rect), circle.Message);
        Assert.Equal(79f + 26f + 34f + 34f, circle.Circumference.y);
        Assert.Equal(79f + 26f + 34f * 3f, circle.BodyHeight);
    }

    [Fact]
    public void PropertyRowsStayAtLeastOnePixelWideInATinyWindow()
    {
        // After margins a 10-wide window would leave a negative width, so the width clamps to 1.
        // No rect is narrower than 1, and no button starts left of 0.
        MeasurementPropertyRects r = MeasurementPropertyLayout.Calculate(10f, true, false, false, 98f, true, 0f, true);
        Assert.Equal(1f, r.Width);
        foreach (Rect rect in new[] { r.AddLabel, r.ColorLabel, r.Major, r.Minor, r.Circumference, r.HeightValue, r.Size })
            Assert.True(rect.width >= 1f);
        foreach (Rect rect in new[] { r.Add, r.Color, r.MajorUnit, r.MinorUnit })
            Assert.True(rect.x >= 0f);
    }

    [Fact]
    public void RulerShowsTheDistanceBetweenItsPinsInTheActiveUnit()
    {
        using (var editor = new PinEditor())
        {
            var ruler = editor.Helper.AddComponent<RulerController>();
            Host.Frame();
            // The message is shown if Begin fails. Placing the second pin ends placement, and both
            // pins share a measurement and a color index, with endpoints 0 and 1.
            Assert.True(ruler.Begin(), ruler.Message);
            Assert.True(ruler.IsPlacing);
            ModuleCraftRulerMarker first = editor.Place(new Vector3(0.6f, 0f, 0f));
            ModuleCraftRulerMarker second = editor.Place(new Vector3(0.6f, 0.5f, 0.3f));
            Assert.False(ruler.IsPlacing);
            Assert.Equal(first.measurement, second.measurement);
            Assert.Equal(new[] { 0, 1 }, new[] { first.endpoint, second.endpoint });
            Assert.Equal(first.colorIndex, second.colorIndex);
            // The pins are sqrt(0.5² + 0.3²) = 0.583 m apart.
            Assert.NotNull(GUIHost.Find("0.583 m"));

            // After switching to feet, one frame is enough for the label to read 0.583 / 0.3048 =
            // 1.913 ft and for the metre text to go away.
            EditorPreferences.SaveTo(Path.Combine(editor.Folder, "editor.cfg"), true, 100, false);
            Host.Frame();
            Assert.NotNull(GUIHost.Find("1.913 ft"));
            Assert.Null(GUIHost.Find("0.583 m"));
            Assert.Empty(editor.Errors);
        }
    }

    [Fact]
    public void AngleToolMeasuresAtTheSecondPin()
    {
        using (var editor = new PinEditor())
        {
            var ruler = editor.Helper.AddComponent<RulerController>();
            Host.Frame();
            Assert.True(ruler.BeginAngle(), ruler.Message);
            // The second pin, (0.6,0,0), is the vertex. Arms (0,1,0) and (0,1,1) give 45° inside
            // and 180 - 45 = 135° outside, both in one label.
            editor.Place(new Vector3(0.6f, 1f, 0f));
            editor.Place(new Vector3(0.6f, 0f, 0f));
            ModuleCraftRulerMarker last = editor.Place(new Vector3(0.6f, 1f, 1f));
            Assert.False(ruler.IsPlacing);
            // Pins placed by the angle tool carry tool 2.
            Assert.Equal(2, last.tool);
            GUIControlRecord label = GUIHost.Find("Interior: 45.00°");
            Assert.NotNull(label);
            Assert.Contains("Exterior: 135.00°", label.Text);
            Assert.Empty(editor.Errors);
        }
    }

    [Fact]
    public void ShiftMovingARulerEndSnapsToTheOtherEndNotToABranchPin()
    {
        using (var editor = new PinEditor())
        {
            var ruler = editor.Helper.AddComponent<RulerController>();
            Host.Frame();
            Assert.True(ruler.Begin(), ruler.Message);
            ModuleCraftRulerMarker start = editor.Place(new Vector3(0.6f, 0f, 0f));
            ModuleCraftRulerMarker end = editor.Place(new Vector3(0.6f, 2f, 0.3f));
            // BeginFrom starts a new pin from an existing one, so the branch gets endpoint 2 and
            // records start as the pin it came from.
            Assert.True(ruler.BeginFrom(start), ruler.Message);
            ModuleCraftRulerMarker branch = editor.Place(new Vector3(0.6f, 0.2f, 1.5f));
            Assert.Equal(2, branch.endpoint);
            Assert.Equal(start.markerId, branch.fromMarkerId);
            // Picking the end up and dropping it again puts it last in the craft, after the branch.
            Assert.True(editor.Logic.HostSelect(end.part));
            Host.Frame();
            Assert.True(editor.Logic.HostDropOn(editor.Tank, new Vector3(0.6f, 2f, 0.3f)));
            Host.Frame();
            Assert.True(editor.Logic.ship.parts.IndexOf(branch.part) < editor.Logic.ship.parts.IndexOf(end.part));

            // Shift is held while the move gizmo shifts start 0.1 along x, from (0.6,0,0) to
            // (0.7,0,0).
            editor.Logic.toolsUI.SetMode(ConstructionMode.Move, false);
            Assert.True(editor.Logic.HostSelect(start.part));
            Host.KeyDown(KeyCode.LeftShift);
            Host.Frame();
            var gizmo = UnityEngine.Object.FindObjectOfType<EditorGizmos.GizmoOffset>();
            gizmo.HostBeginDrag(Vector3.right);
            gizmo.HostDragTo(0.1f);
            Host.Frame();
            gizmo.HostEndDrag();
            Host.Frame();
            // Offset from the end (0.1, -2, -0.3) keeps its y; from the branch it would keep z.
            Vector3 snapped = start.part.transform.position;
            // Keeping the y of that offset puts start at the end's position plus (0,-2,0), which
            // is (0.6,0,0.3). From the branch it would have been (0.6,0.2,0).
            Assert.Equal(0.6f, snapped.x, 4);
            Assert.Equal(0f, snapped.y, 4);
            Assert.Equal(0.3f, snapped.z, 4);
            Assert.Empty(editor.Errors);
        }
    }

    [Fact]
    public void RecolorPaintsTheWholeMeasurementAndAPreviewedDragIsOneUndoStep()
    {
        using (var editor = new PinEditor())
        {
            int modified = 0;
            // Counts onEditorShipModified calls. The handler is removed in finally so it cannot
            // outlive the test.
            EventData<ShipConstruct>.OnEvent count = ship => modified++;
            var ruler = editor.Helper.AddComponent<RulerController>();
            Host.Frame();
            Assert.True(ruler.Begin(), ruler.Message);
            ModuleCraftRulerMarker first = editor.Place(new Vector3(0.6f, 0f, 0f));
            ModuleCraftRulerMarker second = editor.Place(new Vector3(0.6f, 1f, 0f));
            int backups = ShipConstruction.backups.Count;
            GameEvents.onEditorShipModified.Add(count);
            try
            {
                // A NaN channel is refused. Out-of-range channels are clamped to 0..1 and alpha is
                // forced to 1, and the color also lands on the other pin of the same measurement.
                Assert.False(ruler.SetMeasurementColor(first, new Color(float.NaN, 0f, 0f), false));
                Assert.True(ruler.SetMeasurementColor(first, new Color(2f, 0.5f, -1f, 0.2f), false));
                Assert.Equal(new Vector3(1f, 0.5f, 0f), second.customColor);
                Assert.Equal(new Color(1f, 0.5f, 0f, 1f), second.MarkerColor);
                // The previews, with last argument false, add one undo backup between them and
                // raise no modified event.
                Assert.True(ruler.SetMeasurementColor(first, new Color(0.2f, 0.5f, 0f), false));
                Assert.Equal(backups + 1, ShipConstruction.backups.Count);
                Assert.Equal(0, modified);
                // Committing adds a second backup and raises the event once.
                Assert.True(ruler.SetMeasurementColor(first, new Color(0.2f, 0.5f, 0f), true));
                Assert.Equal(backups + 2, ShipConstruction.backups.Count);
                Assert.Equal(1, modified);
                Assert.True(second.customColorEnabled);
                Assert.Equal(new Color(0.2f, 0.5f, 0f, 1f), second.MarkerColor);
                Assert.Empty(editor.Errors);
            }
            finally { GameEvents.onEditorShipModified.Remove(count); }
        }
    }

    [Fact]
    public void GizmoDragsShowTheMovedDistanceAndTheUnwrappedTurn()
    {
        using (var editor = new PinEditor())
        {
            // ToolAutoMeasure needs no pins, since it labels what the gizmos are doing.
            editor.Helper.AddComponent<ToolAutoMeasure>();
            Host.Frame();
            editor.Logic.toolsUI.SetMode(ConstructionMode.Move, false);
            Assert.True(editor.Logic.HostSelect(editor.Tank));
            var move = UnityEngine.Object.FindObjectOfType<EditorGizmos.GizmoOffset>();
            move.HostBeginDrag(Vector3.up);
            move.HostDragTo(1.5f);
            Host.Frame();
            // The label shows only during a drag and is gone one frame after the drag ends.
            Assert.NotNull(GUIHost.Find("Moved 1.500 m"));
            move.HostEndDrag();
            Host.Frame();
            Assert.Null(GUIHost.Find("Moved"));

            editor.Logic.toolsUI.SetMode(ConstructionMode.Rotate, false);
            Assert.True(editor.Logic.HostSelect(editor.Tank));
            var turn = UnityEngine.Object.FindObjectOfType<EditorGizmos.GizmoRotate>();
            turn.HostBeginDrag(Vector3.up);
            turn.HostDragTo(170f);
            Host.Frame();
            Assert.NotNull(GUIHost.Find("Rotated 170.00°"));
            // Passing 180 keeps counting and reads 200 instead of -160, as UnwrapAngle does above.
            turn.HostDragTo(200f);
            Host.Frame();
            Assert.NotNull(GUIHost.Find("Rotated 200.00°"));
            turn.HostEndDrag();
            Host.Frame();
            Assert.Null(GUIHost.Find("Rotated"));
            Assert.Empty(editor.Errors);
        }
    }

    [Fact]
    public void PropertiesPopupShowsTheRowsOfThePinKindAndScrollsOnAShortScreen()
    {
        using (var editor = new PinEditor())
        {
            var ruler = editor.Helper.AddComponent<RulerController>();
            var popup = editor.Helper.AddComponent<MeasurementPropertiesWindow>();
            Host.Frame();
            Assert.True(ruler.Begin(), ruler.Message);
            ModuleCraftRulerMarker pin = editor.Place(new Vector3(0.6f, 0f, 0f));
            editor.Place(new Vector3(0.6f, 1f, 0f));
            // A ruler pin gets the generic title and no Circumference row.
            popup.OpenForMarker(pin);
            Host.Frame();
            Assert.NotNull(GUIHost.Find("Measurement properties"));
            Assert.NotNull(GUIHost.Find("Add pin"));
            Assert.NotNull(GUIHost.Find("Color"));
            Assert.Null(GUIHost.Find("Circumference"));

            Assert.True(ruler.BeginCircle(), ruler.Message);
            // A circumference of 6.283 m is 2π × 1 m, so this circle's radius comes out at 1 m. A
            // plain circle has no Minor axis or Height row and fits without scrolling.
            ModuleCraftRulerMarker center = editor.Place(new Vector3(0f, 0.9375f, 0f));
            popup.OpenForMarker(center);
            Host.Frame();
            Assert.NotNull(GUIHost.Find("Circle properties"));
            Assert.NotNull(GUIHost.Find("Add section"));
            Assert.NotNull(GUIHost.Find("Diameter"));
            Assert.Null(GUIHost.Find("Minor axis"));
            Assert.NotNull(GUIHost.Find("6.283 m"));
            Assert.Null(GUIHost.Find("Height"));
            Assert.DoesNotContain(GUIHost.LastFrame.SelectMany(w => w.Controls), c => c.Kind == "ScrollView");

            // Adding a section brings in the Height row. On an 800 × 300 screen the taller window
            // no longer fits and is wrapped in a scroll view.
            Assert.True(ruler.AddCircleSection(center), ruler.Message);
            Host.Frame();
            Assert.NotNull(GUIHost.Find("Height"));
            Screen.SetResolution(800, 300, FullScreenMode.Windowed);
            Host.Frame();
            Assert.Contains(GUIHost.LastFrame.SelectMany(w => w.Controls), c => c.Kind == "ScrollView");
            Assert.Empty(editor.Errors);
        }
    }
}

/// <summary>
/// A VAB editor on the stand-in with an FL-T400 tank as root, the plug-in's install folder laid out in
/// a temp game folder, and an empty object for the plug-in's components.
/// </summary>
internal sealed class PinEditor : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly List<string> Errors = new List<string>();
    public readonly EditorLogic Logic;
    public readonly Part Tank;
    public readonly GameObject Helper;
    /// <summary>
    /// The root path and culture are captured at construction so that Dispose can restore them.
    /// </summary>
    readonly string gameRoot = KSPUtil.ApplicationRootPath;
    readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

    public PinEditor()
    {
        Host.Reset();
        Host.Logged += Log;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // Climbs up from the test binaries until it finds the solution file, to reach the
        // repository's GameData trees.
        string repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "CraftSettings.slnx"))) repo = Path.GetDirectoryName(repo.TrimEnd('/', '\\'));
        Copy(Path.Combine(repo, "stubs", "GameData"), Path.Combine(Folder, "GameData"));
        // The stub content is copied first, then the plug-in's. File.Copy does not overwrite, so
        // the two trees must not share a file path.
        Copy(Path.Combine(repo, "GameData"), Path.Combine(Folder, "GameData"));
        // The root path points at the temp folder before preferences and parts are loaded.
        KSPUtil.ApplicationRootPath = Folder;
        EditorPreferences.LoadFrom(Path.Combine(Folder, "missing.cfg"));
        PartLoader.LoadParts(Path.Combine(Folder, "GameData"));
        EditorDriver.StartEditor(EditorFacility.VAB);
        Host.Frame();
        Logic = EditorLogic.fetch;
        Tank = Logic.HostSpawnPart("fuelTank");
        // Dropping the spawned tank on no parent makes it the root part.
        Logic.HostDropOn(null, Vector3.zero);
        Helper = new GameObject("CraftHelper");
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Strips the source root and its separator to get the path relative to it.
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    void Log(string kind, string text)
    {
        // Only errors and exceptions are kept, and the tests assert that the list stays empty.
        if (kind == "Error" || kind == "Exception") Errors.Add(text);
    }

    /// <summary>Waits for the pin the ruler spawns onto the cursor and drops it on the tank.</summary>
    public ModuleCraftRulerMarker Place(Vector3 point)
    {
        // Allows up to five frames for the spawned pin to become the selected part. If none
        // appears, the assertion below fails.
        for (int i = 0; i < 5 && EditorLogic.SelectedPart == null; i++) Host.Frame();
        Part held = EditorLogic.SelectedPart;
        Assert.NotNull(held);
        Assert.True(Logic.HostDropOn(Tank, point));
        // A frame runs after the drop, before the marker module is returned.
        Host.Frame();
        return held.FindModuleImplementing<ModuleCraftRulerMarker>();
    }

    public void Dispose()
    {
        // Undoes the constructor's steps: the host is reset and unhooked, the editor scene and
        // facility are cleared, the parts list is emptied, the default preferences are reloaded,
        // the root path and culture are restored, and the folder is deleted last.
        Host.Reset();
        Host.Logged -= Log;
        HighLogic.LoadedScene = GameScenes.LOADING;
        EditorDriver.editorFacility = EditorFacility.None;
        PartLoader.LoadedPartsList.Clear();
        EditorPreferences.LoadFrom(Path.Combine(Folder, "missing.cfg"));
        KSPUtil.ApplicationRootPath = gameRoot;
        Thread.CurrentThread.CurrentCulture = culture;
        Directory.Delete(Folder, true);
    }
}
