/*
 * Tracks the editor's move and rotate gizmos and shows how far the part being dragged has moved or
 * turned. It also adds a mass readout and a properties button below each open part action window.
 * Harmony patches on the gizmo callbacks call Begin and Clear on the single active instance.
 * LateUpdate also reads the editor's gizmo fields by reflection each frame, so a drag already
 * under way is still picked up, and then builds the label text and, for moves, a world-space line.
 * OnGUI draws that label and the footer rows; a footer click is stored and acted on in the next
 * LateUpdate, outside the GUI event.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using EditorGizmos;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CraftSettings
{
    /// <summary>
    /// Shows a floating distance readout while an editor gizmo handle is held.
    /// </summary>
    [DefaultExecutionOrder(33000)]
    public sealed class ToolAutoMeasure : MonoBehaviour
    {
        /// <summary>
        /// The lookups cover public and non-public instance fields. Any FieldInfo below can be null
        /// if its name is not found, and each use checks for null before reading it.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Hint passed to GUIUtility.GetControlID so the footer buttons get a matching control id
        /// on every OnGUI event.
        /// </summary>
        private const int MassButtonHint = 5546017;
        private static readonly FieldInfo OffsetField = typeof(EditorLogic).GetField("gizmoOffset", Flags);
        private static readonly FieldInfo RotateField = typeof(EditorLogic).GetField("gizmoRotate", Flags);
        private static readonly FieldInfo SelectedField = typeof(EditorLogic).GetField("selectedPart", Flags);
        private static readonly FieldInfo OffsetHost = typeof(GizmoOffset).GetField("host", Flags);
        private static readonly FieldInfo RotateHost = typeof(GizmoRotate).GetField("host", Flags);
        private static readonly FieldInfo OffsetStart = typeof(GizmoOffset).GetField("trfPos0", Flags);
        private static readonly FieldInfo RotateHandles = typeof(GizmoRotate).GetField("handles", Flags);
        private static readonly FieldInfo HandleAxis = typeof(GizmoRotateHandle).GetField("axis", Flags);
        private static readonly FieldInfo PawTransform = typeof(UIPartActionWindow).GetField("windowTransform", Flags);
        /// <summary>
        /// Most recently enabled instance. The static Harmony callbacks and
        /// PointerOverPartProperties act through it, and only the instance that set it resets it to
        /// null.
        /// </summary>
        private static ToolAutoMeasure active;
        /// <summary>
        /// Set only after all five patches install. If one throws it stays false, so a later Start
        /// tries again, and hookError holds the exception text.
        /// </summary>
        private static bool hooksReady;
        private static string hookError;
        private enum ToolMode { None, Move, Rotate }
        private ToolMode mode;
        private Component gizmo;
        private Part part;
        /// <summary>
        /// origin is the part position when tracking begins, or the gizmo's recorded start when
        /// joining a drag late. current is refreshed each LateUpdate.
        /// </summary>
        private Vector3 origin, current, rotationAxis = Vector3.up;
        /// <summary>
        /// fixedRotation is captured once from the vessel rotation and reused for every rotate drag
        /// as the reference angle.
        /// </summary>
        private Quaternion originRotation, fixedRotation;
        private bool fixedReferenceReady;
        /// <summary>
        /// previousAngle is the last raw sample. rotation is the unwrapped running total, so
        /// turning past a wrap point keeps counting instead of jumping back.
        /// </summary>
        private float previousAngle, rotation;
        private bool hasAngle, leaving;
        private string text = "";
        private LineRenderer line;
        private Material material;
        /// <summary>
        /// Rebuilt on each Repaint with the button rectangle of each footer drawn, so pointer tests
        /// read the last repaint's layout.
        /// </summary>
        private readonly List<KeyValuePair<UIPartActionWindow, Rect>> massButtons = new List<KeyValuePair<UIPartActionWindow, Rect>>();
        /// <summary>
        /// Set by a click on a footer button during OnGUI and consumed once in the next LateUpdate.
        /// </summary>
        private Part pendingProperties;
        private UIPartActionWindow pressedMassWindow;
        private int massButtonControl;
        /// <summary>
        /// Converts the mouse position from Unity's bottom-left origin to the GUI's top-left origin
        /// by flipping y; for example, y 100 on a 1080-pixel screen becomes 980. Returns false when
        /// there is no instance, a scene is being left, or the feature is off.
        /// </summary>
        internal static bool PointerOverPartProperties()
        {
            if (active == null || active.leaving || !EditorPreferences.ToolAutoMeasure) return false;
            Vector2 point = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            foreach (KeyValuePair<UIPartActionWindow, Rect> button in active.massButtons)
                if (button.Key != null && button.Key.isValid && button.Key.isActiveAndEnabled && button.Value.Contains(point)) return true;
            return false;
        }
        /// <summary>
        /// Subscribes to scene load requests so drawing stops before a scene change. OnDisable and
        /// OnDestroy remove the handler.
        /// </summary>
        private void OnEnable()
        { active = this; leaving = false; GameEvents.onGameSceneLoadRequested.Add(SceneLeaving); }
        private void Start() { InstallHooks(); }
        /// <summary>
        /// The patches belong to one process-wide Harmony id. hooksReady makes repeat calls from
        /// later instances return at once.
        /// </summary>
        private static void InstallHooks()
        {
            if (hooksReady) return;
            try
            {
                Harmony harmony = new Harmony("CraftHelper.ToolAutoMeasure");
                // The start callbacks are prefixes, so Begin reads the part position before the
                // original method moves it. The end callbacks and the per-step rotate callback are
                // postfixes.
                Patch(harmony, typeof(GizmoOffset), "OnHandleMoveStart", new[] { typeof(GizmoOffsetHandle), typeof(Vector3) }, "BeforeMove", true);
                Patch(harmony, typeof(GizmoOffset), "OnHandleMoveEnd", new[] { typeof(GizmoOffsetHandle), typeof(Vector3), typeof(float) }, "AfterMoveEnd", false);
                Patch(harmony, typeof(GizmoRotate), "OnHandleRotateStart", new[] { typeof(GizmoRotateHandle), typeof(Vector3) }, "BeforeRotate", true);
                Patch(harmony, typeof(GizmoRotate), "OnHandleRotate", new[] { typeof(GizmoRotateHandle), typeof(Vector3), typeof(float) }, "AfterRotate", false);
                Patch(harmony, typeof(GizmoRotate), "OnHandleRotateEnd", new[] { typeof(GizmoRotateHandle), typeof(Vector3), typeof(float) }, "AfterRotateEnd", false);
                hooksReady = true;
            }
            catch (System.Exception error) { hookError = error.ToString(); Debug.LogWarning("[CraftHelper] Tool measurement hooks: " + hookError); }
        }
        /// <summary>
        /// Resolves the exact overload by its parameter types and throws if it is missing, so
        /// InstallHooks logs the error. Returns early if this owner id already has the same
        /// callback attached, so a retry does not stack duplicate patches.
        /// </summary>
        private static void Patch(Harmony harmony, System.Type type, string method, System.Type[] parameters, string callback, bool prefix)
        {
            MethodInfo target = AccessTools.Method(type, method, parameters);
            if (target == null) throw new System.MissingMethodException(type.FullName, method);
            Patches patches = Harmony.GetPatchInfo(target);
            if (patches != null)
                foreach (Patch patch in prefix ? patches.Prefixes : patches.Postfixes)
                    if (patch.owner == "CraftHelper.ToolAutoMeasure" && patch.PatchMethod.Name == callback) return;
            HarmonyMethod replacement = new HarmonyMethod(typeof(ToolAutoMeasure), callback);
            if (prefix) harmony.Patch(target, prefix: replacement);
            else harmony.Patch(target, postfix: replacement);
        }
        /// <summary>
        /// Harmony passes the patched gizmo as __instance. alreadyMoving is false because the drag
        /// starts now, with the part still at its start.
        /// </summary>
        private static void BeforeMove(GizmoOffset __instance) { if (active != null) active.Begin(__instance, ToolMode.Move, false); }
        private static void BeforeRotate(GizmoRotate __instance) { if (active != null) active.Begin(__instance, ToolMode.Rotate, false); }
        /// <summary>
        /// __1 binds by index to the second argument of OnHandleRotate, the Vector3. It is kept
        /// only when the event comes from the gizmo being tracked.
        /// </summary>
        private static void AfterRotate(GizmoRotate __instance, Vector3 __1) { if (active != null && active.gizmo == __instance) active.rotationAxis = __1; }
        /// <summary>
        /// The end callbacks clear state only for the tracked gizmo, so ending some other gizmo
        /// leaves the current readout alone.
        /// </summary>
        private static void AfterMoveEnd(GizmoOffset __instance) { if (active != null && active.gizmo == __instance) active.Clear(); }
        private static void AfterRotateEnd(GizmoRotate __instance) { if (active != null && active.gizmo == __instance) active.Clear(); }
        /// <summary>
        /// Any component that is not a GizmoOffset is read as a GizmoRotate.
        /// </summary>
        private static Transform Host(Component value)
        {
            if (value is GizmoOffset) return OffsetHost == null ? null : OffsetHost.GetValue(value) as Transform;
            return RotateHost == null ? null : RotateHost.GetValue(value) as Transform;
        }
        /// <summary>
        /// Fallback order: the Part above the host transform, then EditorLogic.SelectedPart, then
        /// the non-public selectedPart field. Returns null if none is found, and Begin then does
        /// nothing.
        /// </summary>
        private static Part FindPart(Component value)
        {
            Transform host = Host(value);
            Part result = host == null ? null : host.GetComponentInParent<Part>();
            if (result == null) result = EditorLogic.SelectedPart;
            if (result == null && EditorLogic.fetch != null && SelectedField != null) result = SelectedField.GetValue(EditorLogic.fetch) as Part;
            return result;
        }
        private void Begin(Component value, ToolMode tool, bool alreadyMoving)
        {
            // Same guard as LateUpdate, so hooks that fire outside the editor or while leaving do
            // not start tracking.
            if (leaving || HighLogic.LoadedScene != GameScenes.EDITOR || !EditorPreferences.ToolAutoMeasure || EditorLogic.fetch == null) return;
            Part target = FindPart(value);
            if (target == null) return;
            // origin and current start equal, so the move distance reads zero until the part
            // moves.
            gizmo = value; part = target; mode = tool; origin = current = part.transform.position;
            // Clear does not reset fixedReferenceReady, so every rotate drag measures from the
            // vessel rotation seen at the first Begin.
            if (!fixedReferenceReady) { fixedRotation = EditorLogic.VesselRotation; fixedReferenceReady = true; }
            originRotation = tool == ToolMode.Rotate ? fixedRotation : part.transform.rotation;
            rotationAxis = Vector3.up; previousAngle = rotation = 0f; hasAngle = false; text = "";
            // When joining a drag already under way, the part has already moved. origin is
            // therefore rebuilt from the gizmo's recorded start plus the part's offset from the
            // gizmo. For example, a start of (0,0,0) with the part one unit above the gizmo gives
            // (0,1,0).
            if (alreadyMoving && tool == ToolMode.Move && OffsetStart != null)
                origin = (Vector3)OffsetStart.GetValue(value) + (part.transform.position - value.transform.position);
        }
        /// <summary>
        /// NaN and infinite samples are dropped and leave the total unchanged. The first sample is
        /// taken as is; later samples are unwrapped against the previous one.
        /// </summary>
        private void ObserveAngle(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return;
            rotation = hasAngle ? ToolMeasureMath.UnwrapAngle(previousAngle, value, rotation) : value;
            previousAngle = value; hasAngle = true;
        }
        /// <summary>
        /// DefaultExecutionOrder(33000) runs this after default-order scripts, so the gizmo has
        /// already moved the part this frame.
        /// </summary>
        private void LateUpdate()
        {
            // The pending request is read and cleared before any early return, so one click opens
            // the property editor at most once.
            Part properties = pendingProperties;
            pendingProperties = null;
            if (properties != null && !leaving && HighLogic.LoadedSceneIsEditor && EditorPreferences.ToolAutoMeasure && !EditorUiVisibility.Hidden)
            {
                PartPropertyEditor editor = GetComponent<PartPropertyEditor>();
                if (editor != null) editor.OpenForPart(properties, true);
            }
            // If any condition fails, state is cleared and the line is hidden.
            if (leaving || HighLogic.LoadedScene != GameScenes.EDITOR || !EditorPreferences.ToolAutoMeasure || EditorLogic.fetch == null) { Clear(); return; }
            GizmoOffset move = OffsetField == null ? null : OffsetField.GetValue(EditorLogic.fetch) as GizmoOffset;
            GizmoRotate turn = RotateField == null ? null : RotateField.GetValue(EditorLogic.fetch) as GizmoRotate;
            // If both gizmos report dragging, the move gizmo wins.
            Component held = move != null && move.IsDragging ? (Component)move : turn != null && turn.IsDragging ? turn : null;
            if (held == null) { Clear(); return; }
            // Calls Begin with alreadyMoving when the dragged gizmo is not the tracked one, for
            // example when the drag began before this instance was enabled or the patches failed
            // to install.
            if (gizmo != held || part == null) Begin(held, held is GizmoOffset ? ToolMode.Move : ToolMode.Rotate, true);
            // Begin leaves part null when it cannot find a part.
            if (part == null || gizmo == null) return;
            current = part.transform.position;
            if (mode == ToolMode.Move)
            {
                // Straight-line distance from origin to current, formatted by the length
                // preference after a localized label.
                text = L10n.Text("이동 거리 ") + EditorPreferences.MeasurementLength(ToolMeasureMath.Distance(origin, current));
                DrawLine(); return;
            }
            // The axis of the handle being dragged replaces the one from AfterRotate; only the
            // first dragging handle is used.
            if (RotateHandles != null && HandleAxis != null)
            {
                GizmoRotateHandle[] handles = RotateHandles.GetValue(turn) as GizmoRotateHandle[];
                if (handles != null)
                    foreach (GizmoRotateHandle handle in handles)
                        if (handle != null && handle.Drag) { if (HandleAxis != null) rotationAxis = (Vector3)HandleAxis.GetValue(handle); break; }
            }
            // The angle between originRotation and the current rotation about rotationAxis is fed
            // through ObserveAngle for unwrapping.
            ObserveAngle(ToolMeasureMath.FixedAxisRotation(originRotation, part.transform.rotation, rotationAxis));
            text = L10n.Text("회전 각도 ") + rotation.ToString("F2", CultureInfo.CurrentCulture) + "°";
            // Rotation has no line, so hide any line left from a move.
            if (line != null) line.enabled = false;
        }
        /// <summary>
        /// The renderer and material are created on first use. If neither shader is found it
        /// returns without drawing and tries again next frame.
        /// </summary>
        private void DrawLine()
        {
            if (line == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
                if (shader == null)
                    return;
                // ZTest Always, no depth write and render queue 5000 draw the line over the craft
                // with alpha blending. OnDestroy destroys this material.
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 5000 };
                material.SetInt("_ZTest", (int)CompareFunction.Always); material.SetInt("_ZWrite", 0);
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                GameObject container = new GameObject("CraftHelper.ToolMeasurement");
                container.transform.SetParent(transform, false);
                line = container.AddComponent<LineRenderer>(); line.sharedMaterial = material;
                line.useWorldSpace = true; line.positionCount = 2;
                line.startColor = line.endColor = new Color(.96f, .78f, .2f, 1f);
                line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            }
            line.enabled = true; line.SetPosition(0, origin); line.SetPosition(1, current);
            // Line width grows with camera distance to the line's midpoint and is clamped. For
            // example, 20 units gives .024, while 2 units gives .0024, raised to .004. With no
            // main camera, the 10-unit default gives .012.
            float distance = Camera.main == null ? 10f : Vector3.Distance(Camera.main.transform.position, (origin + current) * .5f);
            line.startWidth = line.endWidth = Mathf.Clamp(distance * .0012f, .004f, .08f);
        }
        /// <summary>
        /// Footers are processed on every event so clicks work; the measurement box is drawn only
        /// on Repaint.
        /// </summary>
        private void OnGUI()
        {
            // While hidden, the cached rectangles are dropped and any held button released, so
            // PointerOverPartProperties returns false and hotControl is not left held.
            if (leaving || !HighLogic.LoadedSceneIsEditor || EditorUiVisibility.Hidden || !EditorPreferences.ToolAutoMeasure)
            {
                massButtons.Clear();
                ReleaseMassButton();
                return;
            }
            DrawPartMassLabels();
            if (Event.current.type != EventType.Repaint) return;
            EditorLogic logic = EditorLogic.fetch;
            Camera camera = logic == null ? null : logic.editorCamera;
            if (camera == null) camera = Camera.main;
            if (camera == null || mode == ToolMode.None || part == null || string.IsNullOrEmpty(text)) return;
            // A move label sits at the midpoint of the line, a rotate label at the part.
            Vector3 screen = camera.WorldToScreenPoint(mode == ToolMode.Move ? (origin + current) * .5f : current);
            // A z of zero or less means the point is behind the camera.
            if (screen.z <= 0) return;
            GUIStyle style = new GUIStyle(DarkTheme.Skin.box) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(10, 10, 5, 5) };
            // Font size comes from the style, then the skin font, then 14, and is scaled by
            // ActiveScale as a percent. For example, 14 at 125 gives 17.5, which rounds to 18.
            int baseSize = style.fontSize > 0 ? style.fontSize : DarkTheme.Skin.font != null && DarkTheme.Skin.font.fontSize > 0 ? DarkTheme.Skin.font.fontSize : 14;
            style.fontSize = Mathf.RoundToInt(baseSize * EditorPreferences.ActiveScale / 100f);
            Vector2 size = style.CalcSize(new GUIContent(text));
            // At least 150 pixels wide, but never wider than the screen minus 20.
            float width = Mathf.Min(Screen.width - 20, Mathf.Max(150, size.x + 20));
            float height = Mathf.Max(26, size.y + 8);
            // Screen y is flipped to GUI y and the box is placed 12 pixels above the point,
            // clamped to 10-pixel margins. Max(10, …) keeps the clamp range valid on a tiny
            // screen.
            GUI.Box(new Rect(Mathf.Clamp(screen.x - width * .5f, 10, Mathf.Max(10, Screen.width - width - 10)), Mathf.Clamp(Screen.height - screen.y - height - 12, 10, Mathf.Max(10, Screen.height - height - 10)), width, height), text, style);
        }
        /// <summary>
        /// Every OnGUI event computes the same layout. Repaint draws the footers and records the
        /// button rectangles, while mouse down and up drive the button through hotControl.
        /// </summary>
        private void DrawPartMassLabels()
        {
            Event current = Event.current;
            bool repaint = current.type == EventType.Repaint;
            if (repaint) massButtons.Clear();
            UIPartActionController controller = UIPartActionController.Instance;
            if (controller == null || controller.windows == null) { ReleaseMassButton(); return; }
            // Requested on every event so the id matches between MouseDown and MouseUp.
            int controlId = GUIUtility.GetControlID(MassButtonHint, FocusType.Passive);
            GUISkin skin = DarkTheme.Skin; GUIStyle style = new GUIStyle(skin.button) { alignment = TextAnchor.MiddleCenter, wordWrap = false, padding = new RectOffset(10, 10, 0, 0) };
            style.normal.background = null;
            style.normal.textColor = Color.white;
            GUIContent properties = new GUIContent(L10n.Text("부품속성"));
            string massPrefix = L10n.Text("질량:") + " ";
            float buttonWidth = Mathf.Min(Screen.width * .4f, Mathf.Max(64, style.CalcSize(properties).x + 16));
            bool imperial = EditorPreferences.ActiveImperial; bool hover = false;
            // Walks the windows from last to first. The hover flag lets only the first row hit in
            // that order count as hovered when rows overlap.
            for (int index = controller.windows.Count - 1; index >= 0; index--)
            {
                UIPartActionWindow window = controller.windows[index];
                // Resource-only windows get no footer.
                if (window == null || !window.isValid || !window.isActiveAndEnabled || window.Display == UIPartActionWindow.DisplayType.ResourceOnly) continue;
                Part target = window.part;
                if (target == null || PartOriginRules.IsCraftHelperPart(target)) continue;
                RectTransform body = PawTransform == null ? null : PawTransform.GetValue(window) as RectTransform;
                // Windows whose body bounds cannot be resolved are skipped.
                if (!EditorDockPlacement.TryBounds(body, out Rect box)) continue;
                // Dry mass plus resource mass, converted to the active units; non-finite results
                // are skipped.
                double mass = VesselUnits.Mass((double)target.mass + (double)target.GetResourceMass(), imperial);
                if (double.IsNaN(mass) || double.IsInfinity(mass)) continue;
                GUIContent massContent = new GUIContent(massPrefix + mass.ToString("N3", CultureInfo.CurrentCulture) + (imperial ? " lb" : " t"));
                Vector2 contentSize = style.CalcSize(massContent);
                // At least 90 pixels, capped so the row and the button fit on the screen together.
                float width = Mathf.Min(Mathf.Max(1, Screen.width - buttonWidth - 16), Mathf.Max(90, contentSize.x + 10));
                // For example, a content height of 20 gives max(26, 46) × .9 = 41.4, which rounds
                // to 41.
                float height = Mathf.Round(Mathf.Max(26, contentSize.y + 26) * .9f);
                // The row sits 4 pixels below the window and is left-aligned with it, clamped so
                // it stays on screen.
                Rect massRect = new Rect(Mathf.Clamp(box.x, 6, Mathf.Max(6, Screen.width - width - buttonWidth - 10)), Mathf.Min(box.yMax + 4, Screen.height - height - 4), width, height);
                Rect buttonRect = new Rect(massRect.xMax + 4, massRect.y, buttonWidth, height);
                bool rowHover = !hover && buttonRect.Contains(current.mousePosition);
                hover |= rowHover;
                if (repaint)
                {
                    DrawPawFooter(window, body, massRect, buttonRect, style, massContent, properties, rowHover);
                    massButtons.Add(new KeyValuePair<UIPartActionWindow, Rect>(window, buttonRect));
                }
                else if (rowHover && current.button == 0 && current.type == EventType.MouseDown && GUIUtility.hotControl == 0)
                { pressedMassWindow = window; massButtonControl = controlId; GUIUtility.hotControl = controlId; EditorUiInput.CaptureCurrentPointerGesture(); current.Use(); }
                else if (rowHover && current.button == 0 && current.type == EventType.MouseUp && pressedMassWindow == window && GUIUtility.hotControl == controlId)
                { ReleaseMassButton(); current.Use(); EditorUiInput.CaptureCurrentPointerGesture(); pendingProperties = target; }
            }
            // rawType still sees a mouse-up that was used or released away from any button, so
            // hotControl is never left held.
            if (current.rawType == EventType.MouseUp && current.button == 0) ReleaseMassButton();
        }
        /// <summary>
        /// Matches the window's background by taking a patch of at most one texel from the centre
        /// of the Image's inner UV area. It stretches that patch over both rectangles, tinted by
        /// the image and canvas renderer colours. Falls back to a translucent grey fill.
        /// </summary>
        private void DrawPawFooter(UIPartActionWindow window, RectTransform body, Rect massRect, Rect buttonRect, GUIStyle style, GUIContent massContent, GUIContent propertiesContent, bool hover)
        {
            Image background = body.GetComponent<Image>();
            if (background == null) background = window.GetComponent<Image>();
            Color originalColor = GUI.color;
            Color originalContent = GUI.contentColor;
            try
            {
                if (background != null && background.isActiveAndEnabled && background.color.a > 0f)
                {
                    Sprite sprite = background.overrideSprite;
                    Texture texture = background.mainTexture;
                    // Inner UV holds xMin, yMin, xMax, yMax. Without a sprite, the whole texture
                    // is used.
                    Vector4 inner = sprite == null ? new Vector4(0, 0, 1, 1) : UnityEngine.Sprites.DataUtility.GetInnerUV(sprite);
                    float width = Mathf.Min(1f / texture.width, inner.z - inner.x);
                    float height = Mathf.Min(1f / texture.height, inner.w - inner.y);
                    // For a 64-pixel texture with inner UV .25 to .75, the width is 1/64 and x is
                    // (1 − 1/64) / 2, about .492.
                    Rect tiled = new Rect((inner.x + inner.z - width) * .5f, (inner.y + inner.w - height) * .5f, width, height);
                    GUI.color = background.color * background.canvasRenderer.GetColor();
                    GUI.DrawTextureWithTexCoords(massRect, texture, tiled);
                    GUI.DrawTextureWithTexCoords(buttonRect, texture, tiled);
                }
                else
                {
                    GUI.color = new Color(.4f, .43f, .48f, .65f);
                    GUI.DrawTexture(massRect, Texture2D.whiteTexture);
                    GUI.DrawTexture(buttonRect, Texture2D.whiteTexture);
                }
                if (hover)
                {
                    // The overlay is brighter while the button is pressed.
                    GUI.color = new Color(1, 1, 1, pressedMassWindow == window ? .25f : .15f);
                    GUI.DrawTexture(buttonRect, Texture2D.whiteTexture);
                }
                Color white = Color.white;
                GUI.contentColor = white; GUI.color = white;
                // All state flags are false, so the style's normal state, which has no background,
                // draws only the text.
                style.Draw(massRect, massContent, false, false, false, false);
                style.Draw(buttonRect, propertiesContent, false, false, false, false);
            }
            finally { GUI.color = originalColor; GUI.contentColor = originalContent; }
        }
        /// <summary>
        /// Frees hotControl only inside a GUI event and only when this button still holds it.
        /// </summary>
        private void ReleaseMassButton()
        {
            if (massButtonControl != 0 && Event.current != null && GUIUtility.hotControl == massButtonControl) GUIUtility.hotControl = 0;
            massButtonControl = 0; pressedMassWindow = null;
        }
        /// <summary>
        /// fixedRotation and the cached button rectangles are kept.
        /// </summary>
        private void Clear()
        {
            mode = ToolMode.None; gizmo = null; part = null; text = ""; hasAngle = false; rotation = previousAngle = 0;
            if (line != null) line.enabled = false;
        }
        /// <summary>
        /// leaving is reset only by OnEnable.
        /// </summary>
        private void SceneLeaving(GameScenes scene) { leaving = true; Clear(); }
        private void OnDisable()
        { GameEvents.onGameSceneLoadRequested.Remove(SceneLeaving); if (active == this) active = null; Clear(); }
        /// <summary>
        /// Destroys the line object and material that DrawLine created.
        /// </summary>
        private void OnDestroy()
        { GameEvents.onGameSceneLoadRequested.Remove(SceneLeaving); if (active == this) active = null; if (line != null) Destroy(line.gameObject); if (material != null) Destroy(material); }
    }
}
