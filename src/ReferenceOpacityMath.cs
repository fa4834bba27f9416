/*
 * Holds the opacity math and the interactive 3D slice tool for reference images in the editor. The
 * opacity helpers turn a mode string, an alpha and a cutoff into pixel alpha, material alpha and a
 * fade or cutout choice. SliceToolState keeps the active flag, the chosen axis and whether a first
 * point is marked, and the controller drives it from Update: a first click on a slice-ready model
 * records a plane, then a second click or an option button calls ApplyCut. OnGUI draws captions
 * and the option window, while AfterCamera, hooked to Camera.onPostRender, draws plane and contour
 * previews with a lazily built material.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CraftSettings
{
    public static class ReferenceOpacityMath
    {
        /// <summary>
        /// Lowest value DisplayOpacity returns, so a shown opacity never drops below a tenth.
        /// </summary>
        public const float Minimum = 0.1f;

        /// <summary>
        /// Non-finite input, including NaN and either infinity, maps to fully opaque 1; anything
        /// else is limited to 0..1, so 1.5 gives 1 and -0.2 gives 0.
        /// </summary>
        public static float Clamp(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Math.Max(0f, Math.Min(1f, value));
        }

        /// <summary>
        /// Clamps first, then raises the result to Minimum: 0.02 becomes 0.1, 0.6 stays 0.6, and
        /// NaN becomes 1.
        /// </summary>
        public static float DisplayOpacity(float value)
        {
            return Math.Max(Minimum, Clamp(value));
        }

        /// <summary>
        /// Scales each colour channel to 3.5 percent and forces full alpha; for example (1, 0.5, 0)
        /// yields (0.035, 0.0175, 0, 1).
        /// </summary>
        public static Color AmbientFill(Color source)
        {
            return new Color(source.r * 0.035f, source.g * 0.035f, source.b * 0.035f, 1f);
        }

        /// <summary>
        /// Rewrites pixel alpha in place to either 255 or 0 and keeps RGB; only OPAQUE and MASK
        /// change anything, while a null array or any other mode leaves the pixels as they are.
        /// </summary>
        public static void PrepareTexture(
            Color32[] pixels, string mode, float materialAlpha, float cutoff)
        {
            if (pixels == null)
                return;
            bool opaque = mode == "OPAQUE";
            bool mask = mode == "MASK";
            if (!opaque && !mask)
                return;
            // Clamping makes a NaN alpha or cutoff behave as 1 instead of turning every comparison
            // below false.
            materialAlpha = Clamp(materialAlpha);
            cutoff = Clamp(cutoff);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 color = pixels[i];
                // OPAQUE makes every pixel opaque; MASK keeps a pixel when its alpha scaled by
                // materialAlpha reaches the cutoff. For example alpha 128 with materialAlpha 0.8
                // gives about 0.40, which is below a cutoff of 0.5, so that pixel becomes fully
                // transparent.
                color.a = opaque || (color.a / 255f) * materialAlpha >= cutoff
                    ? (byte)255 : (byte)0;
                pixels[i] = color;
            }
        }

        /// <summary>
        /// Works with PrepareTexture: once a MASK texture is prepared, its cutoff already lives in
        /// pixel alpha, so the material stays at 1, just as in OPAQUE.
        /// </summary>
        public static float MaterialAlpha(
            string mode, float alpha, bool preparedTexture, float cutoff)
        {
            if (mode == "OPAQUE" || (mode == "MASK" && preparedTexture))
                return 1f;
            // Without a prepared texture MASK is all or nothing for the whole material: alpha 0.4
            // against cutoff 0.5 gives 0, and alpha 0.5 gives 1.
            if (mode == "MASK")
                return Clamp(alpha) >= Clamp(cutoff) ? 1f : 0f;
            // Any other mode string, null included, passes the clamped alpha through.
            return Clamp(alpha);
        }

        /// <summary>
        /// Any alpha below 1 forces fading whatever the mode. The negated comparison also sends NaN
        /// into the textured branch, where fading needs BLEND, or AUTO with a graded texture.
        /// </summary>
        public static bool Fade(
            float alpha, bool textured, string mode, bool gradedTexture)
        {
            if (!(alpha < 1f))
                return textured && (mode == "BLEND" || (mode == "AUTO" && gradedTexture));
            return true;
        }

        /// <summary>
        /// Cutout is chosen only when Fade said no, so the two never both hold; it also needs a
        /// texture plus MASK, or AUTO with a transparent texture.
        /// </summary>
        public static bool Cutout(
            bool fade, bool textured, string mode, bool transparentTexture)
        {
            return !fade && textured &&
                (mode == "MASK" || (mode == "AUTO" && transparentTexture));
        }
    }

    /// <summary>
    /// Maps axis index 0, 1 or 2 to world X, Y or Z; Normal and Color both fall back to the X case
    /// for any other index.
    /// </summary>
    public static class SliceAxisMath
    {
        public static Vector3 Normal(int axis)
        {
            return axis == 2 ? Vector3.forward : axis == 1 ? Vector3.up : Vector3.right;
        }

        /// <summary>
        /// Uses the same index mapping as Normal (reddish X, greenish Y, bluish Z), so captions,
        /// planes and contours share one hue per axis.
        /// </summary>
        public static Color Color(int axis)
        {
            return axis == 2 ? new Color(0.29f, 0.56f, 0.96f) :
                axis == 1 ? new Color(0.4f, 0.75f, 0.31f) : new Color(0.91f, 0.3f, 0.33f);
        }

        /// <summary>
        /// Picks the two button labels from the normal's on-screen direction in GUI coordinates,
        /// where positive y points down. A direction shorter than 0.01 pixels gets the generic
        /// negative and positive labels; this includes the zero vector returned for a point behind
        /// the camera.
        /// </summary>
        public static void AxisLabels(
            int axis, Vector2 positiveDirection, out string negative, out string positive)
        {
            if (positiveDirection.sqrMagnitude < 0.0001f)
            {
                negative = "음의 방향 제거";
                positive = "양의 방향 제거";
                return;
            }
            // The larger component decides: (5, -2) counts as horizontal with x positive, so the
            // negative side gets the left label. (-1, 4) counts as vertical and points down, so
            // the negative side gets the upper label.
            if (Mathf.Abs(positiveDirection.x) >= Mathf.Abs(positiveDirection.y))
            {
                negative = positiveDirection.x >= 0f ? "왼쪽 제거" : "오른쪽 제거";
                positive = positiveDirection.x >= 0f ? "오른쪽 제거" : "왼쪽 제거";
            }
            else
            {
                negative = positiveDirection.y >= 0f ? "위쪽 제거" : "아래쪽 제거";
                positive = positiveDirection.y >= 0f ? "아래쪽 제거" : "위쪽 제거";
            }
        }
    }

    /// <summary>
    /// Any change that could invalidate a pending first point clears HasFirst.
    /// </summary>
    public sealed class SliceToolState
    {
        public bool Active { get; private set; }
        public bool HasFirst { get; private set; }
        public int Axis { get; private set; }

        public Vector3 Normal
        {
            get { return SliceAxisMath.Normal(Axis); }
        }

        /// <summary>
        /// Clears the first mark whether turning on or off, so each session starts from a first
        /// click.
        /// </summary>
        public void SetActive(bool value)
        {
            Active = value;
            HasFirst = false;
        }

        /// <summary>
        /// Ignored while inactive. Wraps 0 to 1 to 2 to 0 and drops the first mark, because that
        /// point was taken with the old axis normal.
        /// </summary>
        public void CycleAxis()
        {
            if (!Active)
                return;
            Axis = (Axis + 1) % 3;
            HasFirst = false;
        }

        /// <summary>
        /// Has no effect while inactive, so HasFirst can be true only during an active session.
        /// </summary>
        public void MarkFirst()
        {
            if (Active)
                HasFirst = true;
        }

        /// <summary>
        /// Clears only the first mark; Active and Axis are kept, so the next cut uses the same
        /// axis.
        /// </summary>
        public void CompleteCut()
        {
            HasFirst = false;
        }
    }

    /// <summary>
    /// The negative execution order runs this component's Update ahead of scripts at the default
    /// order.
    /// </summary>
    [DefaultExecutionOrder(-1350)]
    public sealed class ReferenceSliceController : MonoBehaviour
    {
        readonly SliceToolState state = new SliceToolState();
        /// <summary>
        /// Cleared when the application loses focus; while it is false, Update reads no keys or
        /// clicks.
        /// </summary>
        bool focused = true;
        /// <summary>
        /// target is the model fixed by the first click, and hover is the slice-ready model found
        /// by this frame's raycast; both are nulled whenever a pending cut is dropped.
        /// </summary>
        ModuleCraftReferenceImage hover, target;
        /// <summary>
        /// firstPoint and firstNormal define the marked plane in world space; hoverPoint is the
        /// latest ray hit on hover.
        /// </summary>
        Vector3 hoverPoint, firstPoint, firstNormal;
        /// <summary>
        /// Snapshot of the target's position, rotation, width and slice history taken at the first
        /// click. Update cancels the pending cut once any of them differs, because firstPoint would
        /// no longer sit on the same spot of the model.
        /// </summary>
        Vector3 markedPosition;
        Quaternion markedRotation;
        float markedWidth;
        string markedHistory;
        /// <summary>
        /// Set after activation, a cut, a cancel or a focus loss, so a held left button is ignored
        /// until it is released and one press is never read twice.
        /// </summary>
        bool waitRelease;
        /// <summary>
        /// Option window rectangle in GUI coordinates with a top-left origin; the first click
        /// places it, and OnGUI clamps it every frame.
        /// </summary>
        Rect options = new Rect(0f, 0f, 250f, 112f);
        Material previewMaterial;
        /// <summary>
        /// Cache key for contourIndex: the index is rebuilt only when the model's contour mesh
        /// instance changes.
        /// </summary>
        Mesh contourMesh;
        SliceContourIndex contourIndex;
        /// <summary>
        /// Screen-space segment endpoints stored in pairs; ProjectContourLine fills it and
        /// DrawContourStrokes consumes it.
        /// </summary>
        readonly System.Collections.Generic.List<Vector2> contourScreenPoints =
            new System.Collections.Generic.List<Vector2>();
        const string LockId = "CraftHelper.ModelSlice";

        public bool Active { get { return state.Active; } }

        /// <summary>
        /// Input.mousePosition has a bottom-left origin, so y is flipped to compare against the GUI
        /// rectangle; the result is false unless a first point is marked.
        /// </summary>
        public bool PointerOverWindow()
        {
            return Active && state.HasFirst &&
                options.Contains(new Vector2(Input.mousePosition.x,
                    Screen.height - Input.mousePosition.y));
        }

        public void SetActive(bool value)
        {
            if (value)
            {
                RulerController ruler = GetComponent<RulerController>();
                if (ruler != null && !ruler.CancelIncompletePlacement()) return;
                Part selected = EditorLogic.SelectedPart;
                // A selected part that is missing from the ship's parts counts as held; activation
                // then stops with an on-screen message.
                if (selected != null && (EditorLogic.fetch == null || EditorLogic.fetch.ship == null || !EditorLogic.fetch.ship.parts.Contains(selected)))
                {
                    Ui.Message("들고 있는 파츠를 내려놓은 뒤 실행하세요.", 4f, ScreenMessageStyle.UPPER_LEFT);
                    return;
                }
                PartPropertyEditor properties = GetComponent<PartPropertyEditor>();
                if (properties != null) properties.CancelSelection();
                ReferenceImageController references = GetComponent<ReferenceImageController>();
                if (references != null) references.CancelSelection();
                KalControllerWindow kal = GetComponent<KalControllerWindow>();
                if (kal != null) kal.CancelSelection();
                // Event.current is set only while an IMGUI event is being processed, and only then
                // is keyboard focus cleared.
                if (Event.current != null) GUI.FocusControl(null);
            }
            state.SetActive(value);
            hover = target = null;
            // waitRelease follows the new value, so the click that switched the tool on cannot
            // also mark a first point.
            waitRelease = value;
            // Deactivation drops the input lock and releases the preview material together with
            // the contour cache.
            if (!value)
            {
                InputLockManager.RemoveControlLock(LockId);
                ReleasePreviewMaterial();
            }
        }

        /// <summary>
        /// Drops the pending point and target but keeps the tool active, then waits for the button
        /// to be released before taking the next click.
        /// </summary>
        public void CancelPendingForHistory()
        {
            state.CompleteCut();
            hover = target = null;
            waitRelease = true;
        }

        /// <summary>
        /// Prefers the editor's camera and falls back to Camera.main; the result can still be null,
        /// and each caller checks for that.
        /// </summary>
        static Camera EditorCamera()
        {
            EditorLogic logic = EditorLogic.fetch;
            return logic != null && logic.editorCamera != null ? logic.editorCamera : Camera.main;
        }

        /// <summary>
        /// Order matters here. Guards that turn the tool off run first, then the lock is refreshed
        /// and input gating applies. Stale pending cuts are cancelled before the raycast, and only
        /// after that is a click read as a first or second point.
        /// </summary>
        void Update()
        {
            if (EditorUiVisibility.Hidden) return;
            if (!Active) return;
            CraftSettingsAddon addon = GetComponent<CraftSettingsAddon>();
            // Leaving the editor scene or hiding the main UI turns the tool off rather than
            // leaving a cut pending.
            if (!HighLogic.LoadedSceneIsEditor || (addon != null && !addon.MainUiVisible))
            {
                SetActive(false);
                return;
            }
            RulerController ruler = GetComponent<RulerController>();
            KalControllerWindow kal = GetComponent<KalControllerWindow>();
            Part heldPart = EditorLogic.SelectedPart;
            if ((ruler != null && ruler.IsPlacing) ||
                (kal != null && kal.SelectionActive) ||
                (heldPart != null && EditorLogic.fetch != null && EditorLogic.fetch.ship != null &&
                 !EditorLogic.fetch.ship.parts.Contains(heldPart)))
            {
                SetActive(false);
                return;
            }
            // Refreshed on every active frame to block editor pad and UI input; SetActive(false),
            // OnGUI while the UI is hidden, and OnDestroy remove it.
            InputLockManager.SetControlLock(
                ControlTypes.PAD_ALL | ControlTypes.EDITOR_UI, LockId);
            // With the window unfocused or a save-as pending, input is ignored but the lock stays.
            if (!focused || EditorFileActions.SaveAsPending)
                return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetActive(false);
                return;
            }
            // Skips the rest of the frame until the left button is up, so the next press starts
            // fresh.
            if (waitRelease)
            {
                if (!Input.GetMouseButton(0)) waitRelease = false;
                return;
            }
            if (target != null && (EditorLogic.fetch == null || EditorLogic.fetch.ship == null ||
                !EditorLogic.fetch.ship.parts.Contains(target.part)))
            {
                CancelPendingForHistory();
                return;
            }
            // A move, a rotation beyond 0.001 degrees, a width change or a new slice history on
            // the target since the first click cancels the pending cut, because firstPoint is
            // stored in world space.
            if (state.HasFirst && target != null &&
                (target.part.transform.position != markedPosition ||
                 Quaternion.Angle(target.part.transform.rotation, markedRotation) > 0.001f ||
                 target.width != markedWidth || target.sliceOperations != markedHistory))
            {
                CancelPendingForHistory();
                return;
            }
            UnityEngine.EventSystems.EventSystem eventSystem = UnityEngine.EventSystems.EventSystem.current;
            // Either the add-on's own UI flag or an EventSystem object under the pointer counts as
            // over UI.
            bool overUi = EditorUiInput.PointerOverUi ||
                (eventSystem != null && eventSystem.IsPointerOverGameObject());
            Camera activeCamera = EditorCamera();
            if (activeCamera == null)
                return;
            // R cycles the axis only off the UI, with no IMGUI control holding keyboard focus and
            // no IME composition running, so typing does not change the axis; the pending target
            // is dropped with it.
            if (!overUi && GUIUtility.keyboardControl == 0 && string.IsNullOrEmpty(Input.compositionString) &&
                Input.GetKeyDown(KeyCode.R))
            {
                state.CycleAxis();
                target = hover = null;
            }
            // hover is recomputed each frame; while the right or middle button is held, no hover
            // and no click is taken.
            hover = null;
            if (overUi || Input.GetMouseButton(1) || Input.GetMouseButton(2))
                return;
            Ray ray = activeCamera.ScreenPointToRay(Input.mousePosition);
            // RaycastAll returns hits unsorted, so they are ordered nearest first. Hits outside
            // ship parts are skipped, and the first ship part decides. It becomes hover only if it
            // carries a slice-ready model and, during a pending cut, is the target itself;
            // otherwise the search stops, so a model behind another part is never picked.
            foreach (RaycastHit occurrence in Physics.RaycastAll(ray, 10000f).OrderBy(item => item.distance))
            {
                Part owner = occurrence.collider.GetComponentInParent<Part>();
                if (owner == null || EditorLogic.fetch == null || EditorLogic.fetch.ship == null ||
                    !EditorLogic.fetch.ship.parts.Contains(owner))
                    continue;
                ModuleCraftReferenceImage model =
                    owner.FindModuleImplementing<ModuleCraftReferenceImage>();
                if (model == null || !model.SliceReady ||
                    (target != null && state.HasFirst && model != target))
                    break;
                hover = model;
                hoverPoint = occurrence.point;
                break;
            }
            if (hover == null || !Input.GetMouseButtonDown(0))
                return;
            EditorUiInput.CaptureCurrentPointerGesture();
            // The first click fixes the target, the hit point and the current axis normal, and
            // takes the snapshot used by the staleness checks above.
            if (!state.HasFirst)
            {
                target = hover;
                firstPoint = hoverPoint;
                firstNormal = state.Normal;
                state.MarkFirst();
                markedPosition = target.part.transform.position;
                markedRotation = target.part.transform.rotation;
                markedWidth = target.width;
                markedHistory = target.sliceOperations;
                Vector2 mouse = new Vector2(Input.mousePosition.x,
                    Screen.height - Input.mousePosition.y);
                // Places the option window 20 pixels right of and below the pointer, clamped to
                // fit on screen; on a screen narrower than the window it sits at 0.
                options.x = Mathf.Clamp(mouse.x + 20f, 0f,
                    Mathf.Max(0f, Screen.width - options.width));
                options.y = Mathf.Clamp(mouse.y + 20f, 0f,
                    Mathf.Max(0f, Screen.height - options.height));
                return;
            }
            // A second click on the same target cuts with mode 2, using the newly hit point as the
            // second point.
            ApplyCut(2, hoverPoint);
        }

        /// <summary>
        /// Mode 2 is the two-point cut from a second click, while DrawOptions passes 0 or 1 with
        /// firstPoint. Success resets the tool to wait for a new first click. Any exception is
        /// logged and shown as a six-second message, and the pending cut remains.
        /// </summary>
        void ApplyCut(int mode, Vector3 second)
        {
            if (target == null || !target.SliceReady || EditorFileActions.SaveAsPending)
                return;
            try
            {
                // A second point lying on the marked plane is rejected. With normal (1, 0, 0),
                // first (0, 0, 0) and second (0, 2, 3), the dot product is 0, so the
                // ArgumentException path is taken.
                if (mode == 2 && Mathf.Abs(Vector3.Dot(firstNormal, second - firstPoint)) < 0.00001f)
                    throw new ArgumentException("절단 위치 또는 모델의 복잡도를 확인하세요.");
                target.CommitSlice(target.WorldSlice(firstNormal, firstPoint, second, mode));
                state.CompleteCut();
                target = null;
                hover = null;
                waitRelease = true;
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                // Any ArgumentException, whether from this check or from the slice calls, is shown
                // with the same fixed text; other errors show their own message.
                string details = error is ArgumentException ? "절단 위치 또는 모델의 복잡도를 확인하세요." : error.Message;
                Ui.Message(L10n.Text("3D 절단 실패") + ": " + L10n.Text(details),
                    6f, ScreenMessageStyle.UPPER_LEFT);
            }
        }

        void OnGUI()
        {
            // While the UI is hidden, Update returns before touching the lock, so it is removed
            // here.
            if (EditorUiVisibility.Hidden) { InputLockManager.RemoveControlLock(LockId); return; }
            if (!Active || !HighLogic.LoadedSceneIsEditor) return;
            Camera activeCamera = EditorCamera();
            if (activeCamera == null) return;
            // Captions are drawn on Repaint events only; layout and input events skip them.
            if (Event.current.type == EventType.Repaint)
            {
                Color axisColor = SliceAxisMath.Color(state.Axis);
                if (state.HasFirst && target != null)
                    DrawAxisCaption(activeCamera, firstPoint, firstNormal, axisColor, true);
                if (hover != null)
                    DrawAxisCaption(activeCamera, hoverPoint, state.Normal, axisColor, false);
            }
            // Resized and clamped each frame so a resolution change cannot push the window off
            // screen. Width is 250, or less when the screen is narrower than 266, and never below
            // 1.
            if (state.HasFirst && target != null)
            {
                options.width = Mathf.Min(250f, Mathf.Max(1f, Screen.width - 16f));
                options.height = 112f;
                options.x = Mathf.Clamp(options.x, 0f, Mathf.Max(0f, Screen.width - options.width));
                options.y = Mathf.Clamp(options.y, 0f, Mathf.Max(0f, Screen.height - options.height));
                options = Ui.FixedWindow(GetInstanceID(), options, DrawOptions, "3D 자르기");
            }
        }

        /// <summary>
        /// Projects the normal to a screen vector by stepping along it. The step is 5 percent of
        /// the view depth, kept between 0.001 and 1, so depth 10 gives 0.5. The y difference is
        /// reversed to match GUI coordinates, and a point behind the camera yields the zero vector.
        /// </summary>
        static Vector2 PositiveScreenDirection(Camera camera, Vector3 point, Vector3 normal)
        {
            Vector3 first = camera.WorldToScreenPoint(point);
            float step = Mathf.Max(0.001f, Mathf.Min(1f, Mathf.Abs(first.z) * 0.05f));
            Vector3 second = camera.WorldToScreenPoint(point + normal * step);
            if (first.z <= 0f || second.z <= 0f) return Vector2.zero;
            return new Vector2(second.x - first.x, first.y - second.y);
        }

        void DrawOptions(int id)
        {
            DarkTheme.DrawWindowBody(options.width, options.height, false);
            // Closing drops only the pending cut; the tool stays active.
            if (Ui.CloseButton(options.width))
            {
                state.CompleteCut();
                target = null;
                return;
            }
            string negative, positive;
            Camera activeCamera = EditorCamera();
            SliceAxisMath.AxisLabels(state.Axis,
                activeCamera == null ? Vector2.zero : PositiveScreenDirection(
                    activeCamera, firstPoint, firstNormal),
                out negative, out positive);
            // Puts the left or upper label first. With screen direction (5, 0) the negative label
            // is the left one, and the first button sends mode 1. With (-5, 0) the left label is
            // the positive one, and the first button sends mode 0. The negative side always maps
            // to mode 1 and the positive side to mode 0, whichever button shows it.
            bool negativeFirst = negative == "왼쪽 제거" || negative == "위쪽 제거" ||
                negative == "음의 방향 제거";
            GUILayout.BeginArea(new Rect(10f, 45f, options.width - 20f, 58f));
            GUILayout.BeginHorizontal();
            if (Ui.Button(negativeFirst ? negative : positive, GUILayout.Height(30f)))
                ApplyCut(negativeFirst ? 1 : 0, firstPoint);
            if (Ui.Button(negativeFirst ? positive : negative, GUILayout.Height(30f)))
                ApplyCut(negativeFirst ? 0 : 1, firstPoint);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            // Only the title strip left of the close button drags the window.
            GUI.DragWindow(new Rect(0f, 0f, options.width - 42f, 32f));
        }

        /// <summary>
        /// Runs after every camera renders, but draws only for the active editor camera and only
        /// when there is a target or hover to preview.
        /// </summary>
        void AfterCamera(Camera camera)
        {
            if (EditorUiVisibility.Hidden) return;
            if (!Active || !HighLogic.LoadedSceneIsEditor || camera == null ||
                camera != EditorCamera() || !camera.gameObject.activeInHierarchy ||
                (target == null && hover == null))
                return;
            if (previewMaterial == null)
            {
                // Built on first use after each release. It uses alpha blending, no culling, no
                // depth write and an Always depth test, so the overlay shows over the model from
                // either side.
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) return;
                previewMaterial = new Material(shader);
                previewMaterial.hideFlags = HideFlags.HideAndDontSave;
                previewMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                previewMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                previewMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                previewMaterial.SetInt("_ZWrite", 0);
                previewMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            Color axisColor = SliceAxisMath.Color(state.Axis);
            // Both filled planes are drawn before either contour, so the contour strokes stay on
            // top.
            if (state.HasFirst && target != null)
                DrawFilledPlane(camera, target, firstPoint, firstNormal, axisColor, true);
            // The hover plane is skipped when it would repeat the marked one: same model, and the
            // hovered point within 0.00001 of the marked plane. The normals then match, because
            // changing the axis clears the mark.
            bool showHover = hover != null &&
                (!state.HasFirst || hover != target ||
                 Mathf.Abs(Vector3.Dot(state.Normal, hoverPoint - firstPoint)) > 0.00001f);
            if (showHover)
                DrawFilledPlane(camera, hover, hoverPoint, state.Normal, axisColor, false);
            if (state.HasFirst && target != null)
                DrawContourOverlay(camera, target, firstPoint, firstNormal, axisColor, true);
            if (showHover)
                DrawContourOverlay(camera, hover, hoverPoint, state.Normal, axisColor, false);
        }

        /// <summary>
        /// Draws the plane, limited to the model's slice bounds, as a translucent quad with a
        /// stronger outline; the marked plane uses higher alpha than the hover plane.
        /// </summary>
        void DrawFilledPlane(
            Camera camera, ModuleCraftReferenceImage model, Vector3 point, Vector3 normal,
            Color color, bool marked)
        {
            Vector3[] corners = SlicePlanePreviewMath.Corners(model.SliceBounds, point, normal);
            if (corners.Length != 4) return;
            // Tracks an open GL.Begin so the finally block can close it before popping the matrix
            // if a call throws.
            bool inPrimitive = false;
            GL.PushMatrix();
            try
            {
                if (!previewMaterial.SetPass(0)) return;
                GL.LoadProjectionMatrix(camera.projectionMatrix);
                GL.modelview = camera.worldToCameraMatrix;
                color.a = marked ? 0.42f : 0.34f;
                GL.Begin(GL.TRIANGLES);
                inPrimitive = true;
                GL.Color(color);
                // Triangles 0-1-2 and 0-2-3 fill the quad; the lines then trace edges 0-1, 1-2,
                // 2-3 and 3-0.
                foreach (int index in new[] { 0, 1, 2, 0, 2, 3 }) GL.Vertex(corners[index]);
                GL.End();
                inPrimitive = false;
                color.a = marked ? 0.92f : 0.72f;
                GL.Begin(GL.LINES);
                inPrimitive = true;
                GL.Color(color);
                for (int index = 0; index < 4; index++)
                {
                    GL.Vertex(corners[index]);
                    GL.Vertex(corners[(index + 1) % 4]);
                }
                GL.End();
                inPrimitive = false;
            }
            finally
            {
                if (inPrimitive) GL.End();
                GL.PopMatrix();
            }
        }

        /// <summary>
        /// Draws the plane frame and the mesh section as screen-space strokes, each laid over a
        /// wider dark stroke that outlines it.
        /// </summary>
        void DrawContourOverlay(
            Camera camera, ModuleCraftReferenceImage model, Vector3 point, Vector3 normal,
            Color color, bool marked)
        {
            Mesh mesh; Matrix4x4 localToWorld;
            if (!model.TryGetSliceContourSource(out mesh, out localToWorld)) return;
            if (mesh != contourMesh)
            {
                contourIndex = new SliceContourIndex(mesh.vertices, mesh.triangles);
                contourMesh = mesh;
            }
            // A world plane n·x = d maps to local space through the transpose of localToWorld,
            // since n·(M p) equals (Mᵀ n)·p. The result is then normalized, and d is taken at the
            // point carried into local space.
            Vector3 localNormal = localToWorld.transpose.MultiplyVector(normal);
            float normalLength = localNormal.magnitude;
            // A zero or non-finite local normal skips the contour.
            if (normalLength < 0.000000000001f || float.IsNaN(normalLength) || float.IsInfinity(normalLength)) return;
            localNormal /= normalLength;
            float localD = Vector3.Dot(localNormal, localToWorld.inverse.MultiplyPoint3x4(point));
            // Section returns local-space endpoints, two entries per segment; they are carried
            // back to world space before projection.
            Vector3[] segments = contourIndex.Section(localNormal, localD, marked ? 0 : 1);
            contourScreenPoints.Clear();
            Vector3[] frame = SlicePlanePreviewMath.Corners(model.SliceBounds, point, normal);
            for (int index = 0; index < frame.Length; index++)
                ProjectContourLine(camera, frame[index], frame[(index + 1) % frame.Length]);
            // Frame edges get a 4 pixel dark stroke, then a 1.8 pixel stroke in the axis colour at
            // 0.95 alpha.
            DrawContourStrokes(new Color(0.015f, 0.02f, 0.025f, 0.9f), 4f);
            Color faceColor = color; faceColor.a = 0.95f;
            DrawContourStrokes(faceColor, 1.8f);
            contourScreenPoints.Clear();
            for (int index = 0; index + 1 < segments.Length; index += 2)
                ProjectContourLine(camera, localToWorld.MultiplyPoint3x4(segments[index]),
                                   localToWorld.MultiplyPoint3x4(segments[index + 1]));
            // Section lines are heavier: an 8 pixel dark stroke under a 3.5 pixel stroke tinted 32
            // percent toward white.
            DrawContourStrokes(new Color(0.015f, 0.02f, 0.025f, 1f), 8f);
            color = Color.Lerp(color, Color.white, 0.32f); color.a = 1f;
            DrawContourStrokes(color, 3.5f);
        }

        /// <summary>
        /// Appends one segment trimmed to the clip range, or nothing if DepthInterval returns
        /// false. near and far act as fractions of the segment: far 0.6 moves the end 60 percent of
        /// the way from start, and near above 0 moves the start in the same way. Non-finite
        /// coordinates and segments shorter than 0.01 pixels are dropped.
        /// </summary>
        void ProjectContourLine(Camera camera, Vector3 start, Vector3 end)
        {
            Vector3 first = camera.WorldToScreenPoint(start);
            Vector3 second = camera.WorldToScreenPoint(end);
            float near, far;
            if (!SliceContourProjection.DepthInterval(first.z, second.z,
                    camera.nearClipPlane, camera.farClipPlane, out near, out far)) return;
            Vector3 vector = end - start;
            if (far < 1f) second = camera.WorldToScreenPoint(start + vector * far);
            if (near > 0f) first = camera.WorldToScreenPoint(start + vector * near);
            if (float.IsNaN(first.x) || float.IsNaN(first.y) || float.IsInfinity(first.x) ||
                float.IsInfinity(first.y) || float.IsNaN(second.x) || float.IsNaN(second.y) ||
                float.IsInfinity(second.x) || float.IsInfinity(second.y)) return;
            Vector2 a = new Vector2(first.x, first.y), b = new Vector2(second.x, second.y);
            if ((b - a).sqrMagnitude < 0.0001f) return;
            contourScreenPoints.Add(a); contourScreenPoints.Add(b);
        }

        /// <summary>
        /// Widens each point pair into a quad in pixel coordinates, using the bottom-left origin of
        /// WorldToScreenPoint. For start (0, 0), end (10, 0) and width 4, the direction is (1, 0)
        /// and the offset (0, 2), giving corners (0, -2), (0, 2), (10, 2) and (10, -2).
        /// </summary>
        void DrawContourStrokes(Color color, float width)
        {
            if (contourScreenPoints.Count == 0) return;
            bool inPrimitive = false;
            GL.PushMatrix();
            try
            {
                if (!previewMaterial.SetPass(0)) return;
                GL.LoadPixelMatrix(0f, Screen.width, 0f, Screen.height);
                GL.modelview = Matrix4x4.identity;
                GL.Begin(GL.TRIANGLES);
                inPrimitive = true;
                GL.Color(color);
                for (int index = 0; index + 1 < contourScreenPoints.Count; index += 2)
                {
                    Vector2 start = contourScreenPoints[index];
                    Vector2 end = contourScreenPoints[index + 1];
                    Vector2 direction = (end - start).normalized;
                    Vector2 offset = new Vector2(-direction.y, direction.x) * (width * 0.5f);
                    GL.Vertex3(start.x - offset.x, start.y - offset.y, 0f);
                    GL.Vertex3(start.x + offset.x, start.y + offset.y, 0f);
                    GL.Vertex3(end.x + offset.x, end.y + offset.y, 0f);
                    GL.Vertex3(start.x - offset.x, start.y - offset.y, 0f);
                    GL.Vertex3(end.x + offset.x, end.y + offset.y, 0f);
                    GL.Vertex3(end.x - offset.x, end.y - offset.y, 0f);
                }
                GL.End();
                inPrimitive = false;
            }
            finally
            {
                if (inPrimitive) GL.End();
                GL.PopMatrix();
            }
        }

        /// <summary>
        /// Labels the point X, Y or Z by the normal's dominant axis and adds a 1 for the marked
        /// point. Points behind the camera get no label, and GUI.color is restored even if drawing
        /// throws.
        /// </summary>
        static void DrawAxisCaption(Camera camera, Vector3 point, Vector3 normal, Color color, bool marked)
        {
            Vector3 screen = camera.WorldToScreenPoint(point);
            if (screen.z <= 0f) return;
            Vector2 gui = new Vector2(screen.x, Screen.height - screen.y);
            Rect caption = new Rect(gui.x + 10f, gui.y + 10f, 70f, 22f);
            Color oldColor = GUI.color;
            try
            {
                GUI.color = color;
                GUI.Label(caption, (Mathf.Abs(normal.x) > 0.5f ? "X" :
                    Mathf.Abs(normal.y) > 0.5f ? "Y" : "Z") + (marked ? "  1" : ""),
                    DarkTheme.TooltipStyle);
            }
            finally { GUI.color = oldColor; }
        }

        /// <summary>
        /// Removing the handler before adding it keeps a repeated enable from subscribing
        /// AfterCamera twice.
        /// </summary>
        void OnEnable()
        {
            Camera.onPostRender -= AfterCamera;
            Camera.onPostRender += AfterCamera;
        }

        /// <summary>
        /// Besides destroying the material, clears the contour cache so the next preview rebuilds
        /// it from the current mesh.
        /// </summary>
        void ReleasePreviewMaterial()
        {
            if (previewMaterial != null)
            {
                Destroy(previewMaterial);
                previewMaterial = null;
            }
            contourMesh = null;
            contourIndex = null;
            contourScreenPoints.Clear();
        }

        /// <summary>
        /// Losing focus also sets waitRelease, so a button still held on return is not read as a
        /// click.
        /// </summary>
        void OnApplicationFocus(bool value) { focused = value; if (!value) waitRelease = true; }
        /// <summary>
        /// Turning the tool off here also drops the lock and the preview resources.
        /// </summary>
        void OnDisable() { Camera.onPostRender -= AfterCamera; SetActive(false); ReleasePreviewMaterial(); }
        void OnDestroy()
        {
            Camera.onPostRender -= AfterCamera;
            InputLockManager.RemoveControlLock(LockId);
            ReleasePreviewMaterial();
        }
    }
}
