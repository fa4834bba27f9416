/*
 * Keeps the editor world from reacting to mouse input aimed at the addon's windows, and routes
 * right-clicks on helper parts to the addon's property windows. EditorUiInput samples the mouse in
 * Update, FixedUpdate and LateUpdate, feeding three gesture trackers and holding one named control
 * lock while the pointer is over a window or a press that began there is still active. Harmony
 * prefixes on part picking, part-action clicks and Unity's event-system press and drag read the
 * resulting BlockWorldPointer state to skip the game's own handling. EditorUiVisibility hides the
 * game UI on request and holds pause and editing locks until Escape or the game's show event.
 * While the UI is hidden, Refresh clears all pointer state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KSP.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CraftSettings
{
    [DefaultExecutionOrder(-3000)]
    public sealed class EditorUiInput : MonoBehaviour
    {
        /// <summary>
        /// When set, right-clicking an ordinary part, one that is not a helper part, also opens
        /// PartPropertyEditor alongside the game's menu.
        /// </summary>
        public static bool AutomaticPartProperties = false;
        const string LockId = "CraftHelper.WindowPointer";
        /// <summary>
        /// The static properties and the Harmony prefixes read state only through this instance;
        /// OnEnable sets it and OnDisable clears it.
        /// </summary>
        static EditorUiInput instance;
        static bool installed;
        readonly EditorUiPointerGesture gesture = new EditorUiPointerGesture();
        readonly EditorContextPointerGesture contextGesture = new EditorContextPointerGesture();
        readonly EditorShortRightClick rightClick = new EditorShortRightClick();
        /// <summary>
        /// Parts whose context window was dismissed during the current right press; the set is
        /// cleared whenever a right press or dismissal comes in a new frame.
        /// </summary>
        readonly HashSet<Part> dismissedContextParts = new HashSet<Part>();
        int contextPressFrame = -1;
        bool locked;
        CraftSettingsAddon main;
        PartPropertyEditor properties;
        KerbalPropertiesWindow kerbals;
        MeasurementPropertiesWindow measurementProperties;
        MeasurementWindow measurement;
        ReferenceImageController references;
        VesselPropertiesWindow vessel;
        KalControllerWindow kal;
        EditorSettingsWindow settings;
        EditorAxisGizmo axisGizmo;
        ReferenceSliceController slicer;

        public static bool PointerOverUi { get { return instance != null && instance.PointerOverWindow(); } }
        public static bool ShortRightClick { get { return instance != null && instance.rightClick.Clicked(Time.frameCount); } }
        /// <summary>
        /// True in the editor while the component is active and any of these holds: a press that
        /// began over a window is still held or was released this frame, the pointer is over a
        /// window, the slice controller is active, or part-property selection is active.
        /// </summary>
        public static bool BlockWorldPointer
        {
            get
            {
                var value = instance;
                return value != null && value.isActiveAndEnabled && HighLogic.LoadedSceneIsEditor &&
                    (value.gesture.Blocked(Time.frameCount) || value.PointerOverWindow() || (value.GetComponent<ReferenceSliceController>() != null && value.GetComponent<ReferenceSliceController>().Active) || (value.properties != null && value.properties.SelectionActive));
            }
        }

        void Awake()
        {
            instance = this;
            Install();
        }
        void OnEnable() { instance = this; }
        /// <summary>
        /// Sampling in every loop keeps the state current for consumers at any point in the frame;
        /// the frame-number checks in the trackers stop repeat samples of the same press from
        /// restarting a gesture.
        /// </summary>
        void Update() { Refresh(); }
        void FixedUpdate() { Refresh(); }
        void LateUpdate() { Refresh(); }

        /// <summary>
        /// Lets a window claim the current press as starting over UI even when PointerOverWindow
        /// missed it; the lock is applied at once instead of waiting for the next Refresh.
        /// </summary>
        public static void CaptureCurrentPointerGesture()
        {
            var value = instance;
            if (value == null || !HighLogic.LoadedSceneIsEditor) return;
            value.gesture.Sample(true, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonDown(1), Input.GetMouseButton(1), Time.frameCount);
            value.SetLocked(true);
        }
        public static void RememberContextDismissal(Part part)
        {
            var value = instance;
            if (value == null || part == null) return;
            // The first dismissal in a new frame starts a fresh set, so dismissals from earlier
            // presses do not carry over.
            if (value.contextPressFrame != Time.frameCount) { value.dismissedContextParts.Clear(); value.contextPressFrame = Time.frameCount; }
            value.dismissedContextParts.Add(part);
        }

        void Refresh()
        {
            // Leaving the editor or hiding the UI drops all gestures and releases the lock, so no
            // stale press survives into the next scene or reveal.
            if (!HighLogic.LoadedSceneIsEditor || EditorUiVisibility.Hidden)
            {
                gesture.Reset();
                contextGesture.Reset();
                rightClick.Reset();
                dismissedContextParts.Clear();
                contextPressFrame = -1;
                SetLocked(false);
                return;
            }
            var pointer = PointerOverWindow();
            // A new right press starts a new dismissal set, but only once per frame, because
            // Refresh can run several times in one frame.
            if (Input.GetMouseButtonDown(1) && contextPressFrame != Time.frameCount)
            {
                dismissedContextParts.Clear();
                contextPressFrame = Time.frameCount;
            }
            var ruler = GetComponent<RulerController>();
            var selectingTool = (kal != null && kal.SelectionActive) || (references != null && references.SelectionActive) || (ruler != null && ruler.IsPlacing);
            // Records whether the right press began while a tool was selecting, so
            // BeforePartContext leaves that click to the tool.
            contextGesture.Sample(Input.GetMouseButtonDown(1), Input.GetMouseButton(1), selectingTool, Time.frameCount);
            rightClick.Sample(Input.GetMouseButtonDown(1), Input.GetMouseButton(1), Input.GetMouseButtonUp(1), Time.realtimeSinceStartup, Input.mousePosition.x, Input.mousePosition.y, Time.frameCount);
            gesture.Sample(pointer, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonDown(1), Input.GetMouseButton(1), Time.frameCount);
            // The lock stays on while the pointer is over a window and through the frame a window
            // press is released.
            SetLocked(pointer || gesture.Blocked(Time.frameCount));
        }

        bool PointerOverWindow()
        {
            if (EditorUiVisibility.Hidden) return false;
            // Components that are still null are looked up again on each call, so windows added
            // after this component are picked up.
            if (main == null) main = GetComponent<CraftSettingsAddon>();
            if (properties == null) properties = GetComponent<PartPropertyEditor>();
            if (kerbals == null) kerbals = GetComponent<KerbalPropertiesWindow>();
            if (measurementProperties == null) measurementProperties = GetComponent<MeasurementPropertiesWindow>();
            if (measurement == null) measurement = GetComponent<MeasurementWindow>();
            if (references == null) references = GetComponent<ReferenceImageController>();
            if (vessel == null) vessel = GetComponent<VesselPropertiesWindow>();
            if (kal == null) kal = GetComponent<KalControllerWindow>();
            if (settings == null) settings = GetComponent<EditorSettingsWindow>();
            if (axisGizmo == null) axisGizmo = GetComponent<EditorAxisGizmo>();
            if (slicer == null) slicer = GetComponent<ReferenceSliceController>();
            return (main != null && main.PointerOverWindow()) || (properties != null && properties.PointerOverWindow()) ||
                ToolAutoMeasure.PointerOverPartProperties() ||
                (kerbals != null && kerbals.PointerOverWindow()) || (measurementProperties != null && measurementProperties.PointerOverWindow()) || (measurement != null && measurement.PointerOverWindow()) ||
                (references != null && references.PointerOverWindow()) || (vessel != null && vessel.PointerOverWindow()) ||
                (kal != null && kal.PointerOverWindow()) || (settings != null && settings.PointerOverWindow()) ||
                (axisGizmo != null && axisGizmo.PointerOverGizmo()) || (slicer != null && slicer.PointerOverWindow());
        }

        void SetLocked(bool value)
        {
            // Calls InputLockManager only when the state changes, so the three Refresh calls per
            // frame do not repeatedly set and remove the lock; the mask is a raw ControlTypes
            // value.
            if (locked == value) return;
            locked = value;
            if (value) InputLockManager.SetControlLock((ControlTypes)576517793227215872UL, LockId);
            else InputLockManager.RemoveControlLock(LockId);
        }

        static void Install()
        {
            // installed is set only after all five patches succeed; a missing method is logged as
            // an error instead of thrown.
            if (installed) return;
            try
            {
                var harmony = new Harmony("CraftHelper.EditorUiInput");
                Patch(harmony, typeof(EditorLogic), "pickPart", "BeforePickPart");
                Patch(harmony, typeof(UIPartActionController), "TrySelect", "BeforeWorldClick");
                Patch(harmony, typeof(UIPartActionController), "HandleMouseClick", "BeforePartContext");
                Patch(harmony, typeof(UnityEngine.EventSystems.StandaloneInputModule), "ProcessMousePress", "BeforeNativeMousePress");
                Patch(harmony, typeof(UnityEngine.EventSystems.PointerInputModule), "ProcessDrag", "BeforeNativeDrag");
                installed = true;
            }
            catch (Exception ex) { Debug.LogError("[CraftHelper] Window pointer guard: " + ex); }
        }
        static void Patch(Harmony harmony, Type type, string method, string prefix)
        {
            // Only instance methods, public or not, are searched; the prefix is found by name on
            // EditorUiInput.
            var original = type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (original == null) throw new MissingMethodException(type.FullName, method);
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(EditorUiInput), prefix));
        }

        /// <summary>
        /// Returning false makes Harmony skip pickPart, and setting __result to null makes it
        /// report that no part was picked.
        /// </summary>
        static bool BeforePickPart(ref Part __result) { if (!BlockWorldPointer) return true; __result = null; return false; }
        static bool BeforeWorldClick() { return !BlockWorldPointer; }
        /// <summary>
        /// Native presses go through unless the editor is open and a window gesture is blocking.
        /// </summary>
        static bool BeforeNativePointer() { return instance == null || !HighLogic.LoadedSceneIsEditor || !instance.gesture.Blocked(Time.frameCount); }
        /// <summary>
        /// Even while blocked, a press or drag that a UI object already owns is let through, so a
        /// drag started inside a window keeps working; __0 is Harmony's positional name for the
        /// first argument.
        /// </summary>
        static bool BeforeNativeMousePress(UnityEngine.EventSystems.PointerInputModule.MouseButtonEventData __0) { return BeforeNativePointer() || (__0 != null && NativePointerAlreadyOwned(__0.buttonData)); }
        static bool BeforeNativeDrag(UnityEngine.EventSystems.PointerEventData __0) { return BeforeNativePointer() || NativePointerAlreadyOwned(__0); }
        static bool NativePointerAlreadyOwned(UnityEngine.EventSystems.PointerEventData pointer) { return pointer != null && (pointer.pointerPress != null || pointer.pointerDrag != null); }

        /// <summary>
        /// Decides whether the game's part-action menu handles a click. Returning false suppresses
        /// the menu, and blocked input or a tool-owned press leaves it to other handlers.
        /// </summary>
        static bool BeforePartContext()
        {
            if (BlockWorldPointer) return false;
            var window = instance;
            if (window == null || !HighLogic.LoadedSceneIsEditor) return true;
            var eventSystem = EventSystem.current;
            if (eventSystem != null && eventSystem.IsPointerOverGameObject()) return true;
            var editor = EditorLogic.fetch;
            var part = Mouse.HoveredPart;
            // Only parts of the current ship are considered; anything else is left to the game.
            if (editor == null || editor.ship == null || part == null ||
                !editor.ship.parts.Contains(part)) return true;
            var kal = window.GetComponent<KalControllerWindow>();
            var references = window.GetComponent<ReferenceImageController>();
            var ruler = window.GetComponent<RulerController>();
            // A right press that began while a tool was selecting belongs to that tool, so no
            // addon window opens.
            if (window.contextGesture.Owns(Time.frameCount) || ((kal != null && kal.SelectionActive) || (references != null && references.SelectionActive) || (ruler != null && ruler.IsPlacing))) return true;
            var marker = part.FindModuleImplementing<ModuleCraftRulerMarker>();
            var image = part.FindModuleImplementing<ModuleCraftReferenceImage>();
            // A short right click asks the window for the part's kind to handle a repeat on the
            // same target: the measurement window for ruler markers, the reference controller for
            // images, and otherwise the part editor.
            if (ShortRightClick)
            {
                var measurementWindow = window.GetComponent<MeasurementPropertiesWindow>();
                var partWindow = window.GetComponent<PartPropertyEditor>();
                if (marker != null && measurementWindow != null) measurementWindow.DismissSameTarget(part);
                else if (image != null && references != null) references.DismissSameTarget(part);
                else if (partWindow != null) partWindow.DismissSameTarget(part);
            }
            // A part dismissed during this press is not reopened. Markers with tool 0 to 3 and
            // image parts also suppress the game's menu, while other parts fall through to it.
            if (window.dismissedContextParts.Contains(part)) return image == null && (marker == null || marker.tool < 0 || marker.tool > 3);
            if (marker != null)
            {
                // Markers with a tool outside 0 to 3 get the game's menu rather than the
                // measurement window.
                if (marker.tool < 0 || marker.tool > 3) return true;
                var measurementProperties = window.GetComponent<MeasurementPropertiesWindow>();
                if (measurementProperties == null) return true;
                measurementProperties.OpenForMarker(marker);
                return false;
            }
            if (image != null)
            {
                if (references == null) return true;
                references.OpenProperties(image);
                return false;
            }
            // Opening the part editor here still returns true, so the game's own menu runs as
            // well.
            if (AutomaticPartProperties && !PartOriginRules.IsCraftHelperPart(part))
            {
                var partEditor = window.GetComponent<PartPropertyEditor>();
                if (partEditor != null) partEditor.OpenForPart(part);
            }
            return true;
        }

        /// <summary>
        /// Windows call this from OnGUI with their own bounds; mouse, scroll and context-click
        /// events inside those bounds are consumed only while world pointer input is blocked.
        /// </summary>
        public static void ConsumeWindowPointerEvent(Rect localBounds)
        {
            var input = Event.current;
            if (input == null || !BlockWorldPointer || !localBounds.Contains(input.mousePosition)) return;
            if (input.isMouse || input.type == EventType.ScrollWheel || input.type == EventType.ContextClick)
                input.Use();
        }

        void OnDisable()
        {
            gesture.Reset(); contextGesture.Reset(); rightClick.Reset(); dismissedContextParts.Clear(); contextPressFrame = -1;
            SetLocked(false);
            // Clears the instance only when it is this one, so another active instance is left in
            // place.
            if (instance == this) instance = null;
        }
        /// <summary>
        /// Repeats the OnDisable cleanup; SetLocked does nothing if the lock is already released.
        /// </summary>
        void OnDestroy() { OnDisable(); }
    }

    [DefaultExecutionOrder(-4000)]
    public sealed class EditorUiVisibility : MonoBehaviour
    {
        const string PauseLock = "CraftHelper.HiddenUiPause";
        const string EditorLock = "CraftHelper.HiddenUiEditor";
        /// <summary>
        /// A raw ControlTypes mask for the editing controls held while the UI is hidden.
        /// </summary>
        const ControlTypes HiddenEditingControls = (ControlTypes)57040923787264UL;
        int releasePauseAt = -1;
        public static bool Hidden { get; private set; }
        public static float NoticeUntil { get; private set; }
        /// <summary>
        /// Listening to the game's show event lets any source of that event restore the hidden
        /// state.
        /// </summary>
        void OnEnable() { GameEvents.onShowUI.Add(OnShowUi); }
        public void Hide()
        {
            var master = KSP.UI.UIMasterController.Instance;
            // Does nothing if the UI is already hidden, the scene is not the editor, or the game
            // UI is not showing.
            if (Hidden || !HighLogic.LoadedSceneIsEditor || master == null || !master.IsUIShowing) return;
            Hidden = true;
            NoticeUntil = Time.unscaledTime + 4f;
            releasePauseAt = -1;
            // Pausing is blocked for as long as the UI is hidden, and Escape's key-up in Update
            // brings the UI back.
            InputLockManager.SetControlLock(ControlTypes.PAUSE, PauseLock);
            InputLockManager.SetControlLock(HiddenEditingControls, EditorLock);
            GameEvents.onHideUI.Fire();
        }
        void Update()
        {
            if (Hidden && Input.GetKeyUp(KeyCode.Escape)) Show();
            // The pause lock is held until the frame after the UI is shown, then removed once.
            if (releasePauseAt >= 0 && Time.frameCount >= releasePauseAt) { InputLockManager.RemoveControlLock(PauseLock); releasePauseAt = -1; }
        }
        /// <summary>
        /// Firing the event calls OnShowUi a second time, but Hidden is already false by then, so
        /// it returns at once.
        /// </summary>
        void Show() { OnShowUi(); GameEvents.onShowUI.Fire(); }
        void OnShowUi()
        {
            if (!Hidden) return;
            Hidden = false;
            NoticeUntil = 0f;
            // The editing lock is released at once, while the pause lock waits one frame for
            // Update.
            releasePauseAt = Time.frameCount + 1;
            InputLockManager.RemoveControlLock(EditorLock);
        }
        void OnDisable()
        {
            // Unsubscribes first so the Show below does not call this handler through the event,
            // then removes both locks at once instead of waiting for the delayed release.
            GameEvents.onShowUI.Remove(OnShowUi);
            if (Hidden) Show();
            InputLockManager.RemoveControlLock(PauseLock);
            InputLockManager.RemoveControlLock(EditorLock);
            releasePauseAt = -1;
        }
    }
}
