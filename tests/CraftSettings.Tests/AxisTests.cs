/*
 * Checks the view and move helpers: first the plain math of EditorAxisMath and EditorMoveLimit,
 * then the same behaviour driven through a PinEditor fixture whose frames, keys and mouse events
 * come from the static Host and GUIHost. The fixture tests add components, step frames so they
 * react, then read part positions or camera state and require editor.Errors to stay empty.
 * EditorMoveLimit.Enabled is static, so the drag test restores it in a finally block and later
 * tests find the limit in place.
 */
using System;
using CraftSettings;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, which these need because
/// they all drive the static Host, GUIHost and EditorMoveLimit state.
/// </summary>
[Collection("Engine")]
public class AxisTests
{
    [Fact]
    public void OrbitAnglesGivePitchAndYawAndRefuseAMissingDirection()
    {
        // Angles come back as (pitch, yaw): +x gives a yaw of −π/2, (0, 0, −1) gives both zero and
        // +y a pitch of π/2, and the lengths 3 and 5 show that the input's size does not matter.
        Assert.Equal(new Vector2(0f, -Mathf.PI / 2f), EditorAxisMath.OrbitAngles(new Vector3(3f, 0f, 0f)));
        Assert.Equal(new Vector2(0f, 0f), EditorAxisMath.OrbitAngles(new Vector3(0f, 0f, -1f)));
        Assert.Equal(new Vector2(Mathf.PI / 2f, 0f), EditorAxisMath.OrbitAngles(new Vector3(0f, 5f, 0f)));
        // An x of 1e-20 beside a straight-down direction must still give a yaw of exactly 0, so a
        // nearly vertical direction comes out like an exact one.
        Assert.Equal(new Vector2(-Mathf.PI / 2f, 0f), EditorAxisMath.OrbitAngles(new Vector3(1e-20f, -1f, 0f)));
        // Zero, NaN and infinite components throw instead of giving angles, and ViewDirection
        // refuses NaN angles the same way.
        Assert.Throws<ArgumentException>(() => EditorAxisMath.OrbitAngles(Vector3.zero));
        Assert.Throws<ArgumentException>(() => EditorAxisMath.OrbitAngles(new Vector3(float.NaN, 1f, 0f)));
        Assert.Throws<ArgumentException>(() => EditorAxisMath.OrbitAngles(new Vector3(0f, float.PositiveInfinity, 0f)));
        Assert.Throws<ArgumentException>(() => EditorAxisMath.ViewDirection(new Vector2(float.NaN, 0f)));
    }

    [Fact]
    public void ViewDirectionTurnsOrbitAnglesBackIntoTheUnitAxis()
    {
        Vector3[] directions =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
            new Vector3(2f, -3f, 6f), new Vector3(1e6f, 1e6f, -1e6f)
        };
        // Each direction, including one with components of 1e6, must come back through OrbitAngles
        // then ViewDirection as its normalised self to five places.
        foreach (Vector3 direction in directions)
        {
            Vector3 back = EditorAxisMath.ViewDirection(EditorAxisMath.OrbitAngles(direction));
            Assert.Equal(0f, Vector3.Distance(direction.normalized, back), 5);
        }
    }

    [Fact]
    public void OrthographicPanMovesAgainstTheDragByTheViewHeightPerPixel()
    {
        // Worked numbers: a view height of 5 over 500 pixels gives 0.02 m per pixel (twice 5 /
        // 500), so a drag of (10, −5) pans −0.2 along right and +0.1 along up, each against the
        // drag.
        Vector3 pan = EditorAxisMath.OrthographicPan(Vector3.right, Vector3.up, new Vector2(10f, -5f), 5f, 500);
        Assert.Equal(-0.2f, pan.x, 5);
        Assert.Equal(0.1f, pan.y, 5);
        Assert.Equal(0f, pan.z, 5);
        // A screen height of 0 still gives a finite pan: 2 pixels move −20 along forward, which is
        // 10 m per pixel, as if the screen were 1 pixel high.
        Assert.Equal(-20f, EditorAxisMath.OrthographicPan(Vector3.forward, Vector3.up, new Vector2(2f, 0f), 5f, 0).z, 5);
    }

    [Fact]
    public void MoveLimitIsLiftedOnlyInTheEditorWhenEnabledOrForAPin()
    {
        // The threshold becomes 1e12 only when both flags are true; with either flag false the
        // given value, 0.2 or 3, comes back unchanged.
        Assert.Equal(0.2f, EditorMoveLimit.EffectiveThreshold(0.2f, false, true));
        Assert.Equal(0.2f, EditorMoveLimit.EffectiveThreshold(0.2f, true, false));
        Assert.Equal(1e12f, EditorMoveLimit.EffectiveThreshold(0.2f, true, true));
        Assert.Equal(3f, EditorMoveLimit.EffectivePinThreshold(3f, true, false));
        Assert.Equal(3f, EditorMoveLimit.EffectivePinThreshold(3f, false, true));
        Assert.Equal(1e12f, EditorMoveLimit.EffectivePinThreshold(3f, true, true));
    }

    [Fact]
    public void InstalledMoveLimitLetsShiftMoveAndPinsGoPastTheNativeClamp()
    {
        using (var editor = new PinEditor())
        {
            // Install runs before any drag, so Available already holds for the whole test.
            EditorMoveLimit.Install();
            Assert.True(EditorMoveLimit.Available);
            Part side = editor.Logic.HostSpawnPart("fuelTank");
            // The tank dropped at x 1.25 is the part dragged below; the two pins are placed at y
            // ±0.9375.
            Assert.True(editor.Logic.HostDropOn(editor.Tank, new Vector3(1.25f, 0f, 0f)));
            var ruler = editor.Helper.AddComponent<RulerController>();
            Host.Frame();
            Assert.True(ruler.Begin(), ruler.Message);
            ModuleCraftRulerMarker pin = editor.Place(new Vector3(0f, 0.9375f, 0f));
            editor.Place(new Vector3(0f, -0.9375f, 0f));
            editor.Logic.toolsUI.SetMode(ConstructionMode.Move, false);
            // Left Shift stays held for every drag below, so each one is a Shift move.
            Host.KeyDown(KeyCode.LeftShift);
            Host.Frame();
            // Selects the part, lets one frame bring up the offset gizmo, drags it 3 along
            // forward, releases, then returns the part's z after one more frame.
            Func<Part, float> drag = part =>
            {
                Assert.True(editor.Logic.HostSelect(part));
                Host.Frame();
                var gizmo = UnityEngine.Object.FindObjectOfType<EditorGizmos.GizmoOffset>();
                gizmo.HostBeginDrag(Vector3.forward);
                gizmo.HostDragTo(3f);
                gizmo.HostEndDrag();
                Host.Frame();
                return part.transform.position.z;
            };
            try
            {
                // Both parts are attached at z = 0; each drag moves 3 m along z from where the part is.
                Assert.Equal(0.2f, drag(side), 4);
                // Enabled, the drag goes the full 3 m from 0.2 and ends at 3.2; disabled again,
                // the next drag from 3.2 ends back at 0.2, so the clamp keeps the part within 0.2
                // of z 0, where it is attached.
                EditorMoveLimit.Enabled = true;
                Assert.Equal(3.2f, drag(side), 4);
                EditorMoveLimit.Enabled = false;
                Assert.Equal(0.2f, drag(side), 4);
                // The pin goes past the clamp with the limit disabled and moves the whole 3 m from
                // z 0.
                Assert.Equal(3f, drag(pin.part), 4);
                Assert.Empty(editor.Errors);
            }
            finally { EditorMoveLimit.Enabled = false; }
        }
    }

    [Fact]
    public void ClickingAnAxisTipLooksAlongItAndAgainFromTheOtherSide()
    {
        using (var editor = new PinEditor())
        {
            var viewport = editor.Helper.AddComponent<EditorViewport>();
            var widget = editor.Helper.AddComponent<EditorAxisGizmo>();
            Host.Frame();
            Camera camera = editor.Logic.editorCamera;
            // The widget's middle in GUI coordinates, with y measured down from the top; each tip
            // lies 37 px from it along the axis as the camera sees it.
            Vector2 middle = new Vector2(Screen.width - 18f - 62f, 105f + 62f);
            Func<Vector3, Vector2> tip = axis =>
            {
                // Turning the axis into camera space and flipping y gives its screen offset, so an
                // axis pointing straight at or away from the camera lands on the middle.
                Vector3 projected = Quaternion.Inverse(camera.transform.rotation) * axis;
                return middle + new Vector2(projected.x, -projected.y) * 37f;
            };
            Action<Vector2, Vector2> click = (down, up) =>
            {
                // Host.MouseMove takes y up from the bottom while the queued GUI events take y
                // down from the top, hence Screen.height − y.
                Host.MouseMove(new Vector2(down.x, Screen.height - down.y));
                Host.Frame();
                GUIHost.QueueMouseDown(down, 0);
                Host.Frame();
                Host.MouseMove(new Vector2(up.x, Screen.height - up.y));
                Host.Frame();
                GUIHost.QueueMouseUp(up, 0);
                Host.Frame();
            };
            Vector2 x = tip(Vector3.right);
            // With the viewport not yet enabled, a click on the +X tip changes nothing and the
            // pointer does not count as over the widget.
            click(x, x);
            Assert.False(widget.PointerOverGizmo());
            Assert.False(camera.orthographic);

            viewport.SetEnabled(true);
            Host.Frame();
            Assert.True(widget.PointerOverGizmo());
            // A release on the +Y tip is too far from the press to count as a click; a release 8
            // px away still counts and turns the camera orthographic, looking along −x.
            click(x, tip(Vector3.up));
            Assert.False(camera.orthographic);
            click(x, x + new Vector2(8f, 0f));
            Assert.True(camera.orthographic);
            Assert.Equal(0f, Vector3.Distance(Vector3.left, camera.transform.rotation * Vector3.forward), 4);

            // +X now points at the viewer from the middle of the widget; its tip turns the view around.
            Assert.Equal(0f, (middle - tip(Vector3.right)).magnitude, 3);
            // Clicking the middle hits the +X tip again and turns the view round to look along +x.
            click(middle, middle);
            Assert.Equal(0f, Vector3.Distance(Vector3.right, camera.transform.rotation * Vector3.forward), 4);
            Assert.Empty(editor.Errors);
        }
    }
}
