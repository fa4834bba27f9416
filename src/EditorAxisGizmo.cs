/*
 * Draws a small clickable orientation widget near the top-right of the editor screen and turns a
 * click on one of its axis tips into a camera alignment on the sibling EditorViewport. It shows
 * the world X, Y and Z axes as seen from the editor camera. Each OnGUI pass rebuilds six tips from
 * the camera rotation, hit-tests the pointer, and tracks mouse capture through a GUI control id.
 * Drawing happens only on Repaint, back to front. Textures and the label style are built on first
 * draw and destroyed with the component, and sibling helper windows under the pointer take
 * precedence over the widget.
 */
using System;
using UnityEngine;

namespace CraftSettings {
public sealed class EditorAxisGizmo : MonoBehaviour {
const float Size = 124f;
const int ControlHint = 1129857351;
EditorViewport viewport;
Texture2D disc, background, linePixel;
GUIStyle letters;
int control;
/// <summary>
/// Tip index captured on left mouse down over the widget, or -1 when none; a click counts only if
/// the button is released over this same tip.
/// </summary>
int pressed = -1;
bool Visible {
get {
// The viewport lookup is retried on each access until a sibling component is found, then cached.
if (viewport == null) viewport = GetComponent<EditorViewport>();
return isActiveAndEnabled && HighLogic.LoadedSceneIsEditor && viewport != null && viewport.Enabled;
}
}
Rect WidgetRect {
// Keeps an 18 px gap from the right edge and sits at most 105 px from the top, moving up on short
// screens. For example, 1920x1080 gives x 1778 and y 105, while a 200 px tall screen gives y 76.
get { return new Rect(Mathf.Max(0f, Screen.width - Size - 18f), Mathf.Min(105f, Mathf.Max(0f, Screen.height - Size)), Size, Size); }
}
/// <summary>
/// Returns true when any sibling window reports the pointer over it, so overlapping windows keep
/// the input instead of the gizmo.
/// </summary>
bool HelperWindowUnderPointer() {
var addon = GetComponent<CraftSettingsAddon>();
if (addon != null && addon.PointerOverWindow()) return true;
var vessel = GetComponent<VesselPropertiesWindow>();
if (vessel != null && vessel.PointerOverWindow()) return true;
var part = GetComponent<PartPropertyEditor>();
if (part != null && part.PointerOverWindow()) return true;
var kerbal = GetComponent<KerbalPropertiesWindow>();
if (kerbal != null && kerbal.PointerOverWindow()) return true;
var measurement = GetComponent<MeasurementPropertiesWindow>();
if (measurement != null && measurement.PointerOverWindow()) return true;
var measurementDock = GetComponent<MeasurementWindow>();
if (measurementDock != null && measurementDock.PointerOverWindow()) return true;
var reference = GetComponent<ReferenceImageController>();
if (reference != null && reference.PointerOverWindow()) return true;
var kal = GetComponent<KalControllerWindow>();
if (kal != null && kal.PointerOverWindow()) return true;
var settings = GetComponent<EditorSettingsWindow>();
return settings != null && settings.PointerOverWindow();
}
public bool PointerOverGizmo() {
if (!Visible) return false;
// Input.mousePosition has its origin at the bottom-left, so y is flipped to match the top-left GUI
// coordinates of WidgetRect.
Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
return WidgetRect.Contains(mouse) && !HelperWindowUnderPointer();
}
void OnGUI() {
if (EditorUiVisibility.Hidden) { ReleaseCapture(); return; }
if (!Visible) { ReleaseCapture(); return; }
Camera editorCamera = EditorLogic.fetch == null ? null : EditorLogic.fetch.editorCamera;
if (editorCamera == null) editorCamera = Camera.main;
if (editorCamera == null) return;
EnsureAssets();
Rect rect = WidgetRect;
// The control id is requested on every GUI event so it stays the same across the layout, input and
// repaint passes of a frame.
control = GUIUtility.GetControlID(ControlHint, FocusType.Passive, rect);
Vector2 center = new Vector2(rect.center.x, rect.center.y);
Quaternion inverse = Quaternion.Inverse(editorCamera.transform.rotation);
Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
Color[] colors = { new Color(0.91f, 0.30f, 0.33f), new Color(0.40f, 0.75f, 0.31f), new Color(0.29f, 0.56f, 0.96f) };
string[] labels = { "X", "Y", "Z" };
// Tips are stored at index axis * 2 + sign, with sign 0 the positive end, so +X is 0, −X is 1, +Y
// is 2 and so on.
var tips = new Tip[6];
for (int axis = 0; axis < 3; axis++) for (int sign = 0; sign < 2; sign++) {
int index = axis * 2 + sign;
bool positive = sign == 0;
Vector3 direction = axes[axis] * (positive ? 1f : -1f);
// Rotating by the inverse camera rotation gives the axis in camera space. Screen y is negated
// because GUI y grows downward, and the 37 px scale sets the arm length, while z is kept as depth
// for sorting.
Vector3 projected = inverse * direction;
tips[index] = new Tip { index = index, direction = direction, position = center + new Vector2(projected.x, -projected.y) * 37f, color = colors[axis], text = labels[axis], depth = projected.z, positive = positive };
}
bool hovered = PointerOverGizmo();
int hotIndex = hovered ? HitTip(tips, Event.current.mousePosition) : -1;
Event e = Event.current;
// The press captures the mouse even when it lands on empty widget space, where pressed stays -1
// and the release then aligns nothing.
if (e.type == EventType.MouseDown && e.button == 0 && hovered) {
pressed = hotIndex;
GUIUtility.hotControl = control;
e.Use();
} else if (e.type == EventType.MouseUp && e.button == 0 && GUIUtility.hotControl == control) {
int old = pressed;
ReleaseCapture();
if (old >= 0 && hotIndex == old) viewport.AlignCameraAxis(viewport.GizmoAxisDirection(tips[old].direction));
e.Use();
} else if ((GUIUtility.hotControl == control && e.isMouse) || (hovered && (e.isMouse || e.type == EventType.ScrollWheel || e.type == EventType.ContextClick))) {
e.Use();
}
if (e.type != EventType.Repaint) return;
int oldDepth = GUI.depth;
Color oldColor = GUI.color;
GUI.depth = 5;
try {
GUI.color = Color.white;
GUI.DrawTexture(new Rect(center.x - 51f, center.y - 51f, 102f, 102f), background);
// Larger camera-space z is farther from the camera, so sorting by descending depth draws far arms
// first and near ones on top.
foreach (Tip tip in System.Linq.Enumerable.OrderByDescending(tips, t => t.depth)) {
Color line = tip.color;
line.a = tip.positive ? 0.85f : 0.36f;
DrawLine(center, tip.position, line, tip.positive ? 2f : 1.4f);
}
GUI.color = new Color(0.65f, 0.68f, 0.73f, 0.9f);
GUI.DrawTexture(new Rect(center.x - 3f, center.y - 3f, 6f, 6f), disc);
foreach (Tip tip in System.Linq.Enumerable.OrderByDescending(tips, t => t.depth)) DrawTip(tip, hotIndex == tip.index);
} finally { GUI.color = oldColor; GUI.depth = oldDepth; }
if (hotIndex >= 0) {
Tip tip = tips[hotIndex];
float r = tip.positive ? 10f : 7f;
// The tooltip shows "+" when the sign of this dot product agrees with whether the tip is a
// positive end, and "−" otherwise.
bool alignsPositive = Vector3.Dot(viewport.GizmoAxisDirection(tip.direction), tip.direction) > 0f;
DarkTheme.DrawDockTooltip(new Rect(tip.position.x - r, tip.position.y - r, r * 2f, r * 2f), (alignsPositive == tip.positive ? "+" : "−") + tip.text);
}
}
static int HitTip(Tip[] tips, Vector2 mouse) {
// Tips are tested nearest-first, the reverse of the draw order, so the tip drawn on top wins where
// circles overlap. The hit radii are 3 to 4 px larger than the drawn discs.
foreach (Tip tip in System.Linq.Enumerable.OrderBy(tips, t => t.depth)) {
float radius = tip.positive ? 13f : 11f;
if ((tip.position - mouse).sqrMagnitude <= radius * radius) return tip.index;
}
return -1;
}
void DrawTip(Tip tip, bool hovered) {
float r = tip.positive ? 10f : 7f;
Color c = hovered ? Color.Lerp(tip.color, Color.white, 0.25f) : tip.color;
GUI.color = c;
GUI.DrawTexture(new Rect(tip.position.x - r, tip.position.y - r, r * 2f, r * 2f), disc);
// Negative ends become rings: a dark disc inset by 1.5 px is painted over the colored one, and
// their letter appears only while hovered.
if (!tip.positive) {
GUI.color = new Color(0.12f, 0.135f, 0.16f, 1f);
GUI.DrawTexture(new Rect(tip.position.x - r + 1.5f, tip.position.y - r + 1.5f, (r - 1.5f) * 2f, (r - 1.5f) * 2f), disc);
if (!hovered) return;
}
GUI.color = Color.white;
letters.normal.textColor = tip.positive ? new Color(0.075f, 0.085f, 0.11f) : c;
letters.fontSize = tip.positive ? 11 : 9;
GUI.Label(new Rect(tip.position.x - 11f, tip.position.y - 10f, 22f, 20f), tip.positive ? tip.text : "−" + tip.text, letters);
}
void DrawLine(Vector2 start, Vector2 end, Color color, float thickness) {
Vector2 delta = end - start;
float length = delta.magnitude;
if (length < 0.1f) return;
Matrix4x4 matrix = GUI.matrix;
GUI.color = color;
// The GUI matrix is rotated around the start point so a plain horizontal strip of the line's
// length lands along the segment. The saved matrix is restored after drawing so later GUI calls
// are not rotated.
GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, start);
GUI.DrawTexture(new Rect(start.x, start.y - thickness * 0.5f, length, thickness), linePixel);
GUI.matrix = matrix;
}
void EnsureAssets() {
// The disc texture doubles as the marker that all assets already exist.
if (disc != null) return;
disc = CircleTexture(false); background = CircleTexture(true);
// HideAndDontSave keeps these textures out of scene cleanup, which is why OnDestroy destroys them
// explicitly.
linePixel = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
linePixel.SetPixel(0, 0, Color.white); linePixel.Apply(false, true);
letters = new GUIStyle(DarkTheme.Skin.label) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(), margin = new RectOffset(), wordWrap = false };
}
static Texture2D CircleTexture(bool panel) {
var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
Color[] colors = new Color[64 * 64];
for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
float dx = x + .5f - 32f, dy = y + .5f - 32f;
// Alpha is 1 up to a radius of 30.75 px and fades to 0 at 31.75 px, which antialiases the edge.
// For example, pixel (0, 32) is about 31.5 px from the center and gets alpha of about 0.25.
float alpha = Mathf.Clamp01(31.75f - Mathf.Sqrt(dx * dx + dy * dy));
colors[y * 64 + x] = panel ? new Color(.10f,.115f,.14f,alpha*.58f) : new Color(1f,1f,1f,alpha);
}
texture.SetPixels(colors); texture.Apply(false, true); return texture;
}
/// <summary>
/// A control of 0 means no id has been requested yet. Hot control is cleared only when this widget
/// owns it, so capture held by other GUI code is left alone.
/// </summary>
void ReleaseCapture() { if (control != 0 && GUIUtility.hotControl == control) GUIUtility.hotControl = 0; pressed = -1; }
void OnDisable() { ReleaseCapture(); }
void OnDestroy() {
ReleaseCapture();
if (disc != null) Destroy(disc); if (background != null) Destroy(background); if (linePixel != null) Destroy(linePixel);
}
sealed class Tip { public int index; public Vector3 direction; public Vector2 position; public Color color; public string text; public float depth; public bool positive; }
}
}
