// Stand-in for the game's assembly (Assembly-CSharp): the editor scene around EditorLogic (driver, tools, panels, bounds, hangar cameras, gizmos).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class EditorDriver : MonoBehaviour {
    public static EditorDriver fetch;
    public static EditorFacility editorFacility = EditorFacility.None;
    public VABCamera vabCamera;
    public SPHCamera sphCamera;
    private Transform editorSceneryRoot;

    private void Awake() { fetch = this; }

    private void OnDestroy() { if (fetch == this) fetch = null; }

    // Host hook, the scene load of the editor: announces the scene, then builds what the game's editor scene holds
    // (hangar scenery root, main camera with its hangar camera, EditorLogic with tools, sound and name fields,
    // bounds, part action windows, action groups, the UI master and the app launcher).
    public static EditorDriver StartEditor(EditorFacility facility) {
        GameEvents.onGameSceneLoadRequested.Fire(GameScenes.EDITOR);
        editorFacility = facility;
        HighLogic.LoadedScene = GameScenes.EDITOR;

        GameObject scenery = new GameObject(facility == EditorFacility.SPH ? "SPHlvl1" : "VABlvl2");
        BuildHangar(scenery.transform, facility);
        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        Camera camera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<CameraOffCenter>().enabled = false;

        EditorDriver driver = new GameObject("EditorDriver").AddComponent<EditorDriver>();
        driver.editorSceneryRoot = scenery.transform;
        if (facility == EditorFacility.SPH) driver.sphCamera = cameraObject.AddComponent<SPHCamera>();
        else driver.vabCamera = cameraObject.AddComponent<VABCamera>();

        new GameObject("EditorBounds").AddComponent<EditorBounds>();

        GameObject logicObject = new GameObject("EditorLogic");
        AudioSource audio = logicObject.AddComponent<AudioSource>();
        EditorLogic logic = logicObject.AddComponent<EditorLogic>();
        logic.editorCamera = camera;
        logic.audioSource = audio;
        logic.toolsUI = new GameObject("EditorToolsUI").AddComponent<EditorToolsUI>();
        logic.shipNameField = new GameObject("ShipNameField").AddComponent<TMPro.TMP_InputField>();
        logic.shipDescriptionField = new GameObject("ShipDescriptionField").AddComponent<TMPro.TMP_InputField>();
        foreach (string clip in new[] { "partGrabClip", "partReleaseClip", "attachClip", "deletePartClip", "cannotPlaceClip", "tweakGrabClip", "tweakReleaseClip", "reRootClip" })
            typeof(EditorLogic).GetField(clip).SetValue(logic, new AudioClip { name = clip });

        // The editor's screen canvas: the top bar, anchored to the top left of the screen, the panel buttons at the
        // left, the name field in the middle (x, y from the top left as at 1920x1080), and the part action windows.
        GameObject ui = new GameObject("EditorUI");
        ui.AddComponent<RectTransform>();
        ui.AddComponent<Canvas>();
        ScreenRect(logic.shipNameField.gameObject, ui.transform, 880f, 4f, 300f, 28f);
        string[] buttons = { "partPanelBtn", "actionPanelBtn", "crewPanelBtn", "cargoPanelBtn", "switchEditorBtn" };
        for (int i = 0; i < buttons.Length; i++)
            typeof(EditorLogic).GetField(buttons[i]).SetValue(logic, ScreenRect(new GameObject(buttons[i]), ui.transform, 306f + 36f * i, 2f, 32f, 32f));
        ui.AddComponent<UIPartActionController>();
        new GameObject("EditorActionGroups").AddComponent<EditorActionGroups>();
        if (KSP.UI.UIMasterController.Instance == null) {
            GameObject master = new GameObject("UIMaster");
            master.AddComponent<KSP.UI.UIMasterController>();
            Object.DontDestroyOnLoad(master);
        }
        if (KSP.UI.Screens.ApplicationLauncher.Instance == null) {
            GameObject launcher = new GameObject("ApplicationLauncher");
            launcher.AddComponent<KSP.UI.Screens.ApplicationLauncher>();
            Object.DontDestroyOnLoad(launcher);
        }
        else KSP.UI.Screens.ApplicationLauncher.Instance.SceneReady();
        return driver;
    }

    // The hangar under the scenery root: its building, the floor's shadow catcher beside the crew, the sun casting
    // shadows and the hangar's ambient sound, playing.
    static void BuildHangar(Transform scenery, EditorFacility facility) {
        string prefix = facility == EditorFacility.SPH ? "SPH" : "VAB";
        GameObject building = new GameObject(prefix + "_Interior_Geometry");
        building.transform.SetParent(scenery, false);
        building.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse")) { name = prefix + " hangar" };
        GameObject crew = new GameObject(prefix + "Crew");
        crew.transform.SetParent(scenery, false);
        GameObject plane = new GameObject("ShadowPlane");
        plane.transform.SetParent(scenery, false);
        plane.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse")) { name = "ShadowPlane" };
        GameObject sun = new GameObject("Hangar light");
        sun.transform.SetParent(scenery, false);
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        light.shadows = LightShadows.Soft;
        GameObject ambience = new GameObject("Hangar ambience");
        ambience.transform.SetParent(scenery, false);
        AudioSource sound = ambience.AddComponent<AudioSource>();
        sound.clip = new AudioClip { name = prefix + " ambience" };
        sound.Play();
    }

    static RectTransform ScreenRect(GameObject item, Transform canvas, float x, float y, float width, float height) {
        RectTransform rect = item.AddComponent<RectTransform>();
        rect.SetParent(canvas, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, -y);
        return rect;
    }
}

public class EditorToolsUI : MonoBehaviour {
    public ConstructionMode constructionMode { get; private set; }

    // Switches the editor tool; leaving Move or Rotate lets go of the part the gizmo held.
    public void SetMode(ConstructionMode mode, bool updateUI) {
        constructionMode = mode;
        if (EditorLogic.fetch != null) EditorLogic.fetch.OnModeChanged(mode);
    }
}

/// <summary>
/// Only the instance and its grid transform are kept here, with no icons, filters or refresh; the
/// game's part list fills the parts panel with the icons of the available parts and refilters them
/// as categories and searches change.
/// </summary>
public class EditorPartList : MonoBehaviour {
    public static EditorPartList Instance;
    private RectTransform partGrid;

    private void Awake() { Instance = this; partGrid = GetComponent<RectTransform>(); }
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class EditorActionGroups : MonoBehaviour {
    public static EditorActionGroups Instance;
    private Expansions.Serenity.ModuleRoboticController selectedController;

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    // The controller whose axes and actions the action group screen edits.
    private void SelectController(Expansions.Serenity.ModuleRoboticController controller) { selectedController = controller; }

    // Host hooks, the Actions screen with a controller picked: a part's list holds its slider fields (the axes a
    // controller can drive) and its actions; clicking one adds it to the controller.
    public Expansions.Serenity.ModuleRoboticController HostController {
        get { return EditorLogic.fetch != null && EditorLogic.fetch.editorScreen == EditorScreen.Actions ? selectedController : null; }
    }

    public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<PartModule, object>> HostItems(Part part) {
        var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<PartModule, object>>();
        foreach (PartModule module in part.Modules) {
            if (module == null || module is Expansions.Serenity.ModuleRoboticController) continue;
            foreach (BaseField field in module.Fields)
                if (field.FieldType == typeof(float) && field.uiControlEditor is UI_FloatRange) items.Add(new System.Collections.Generic.KeyValuePair<PartModule, object>(module, field));
            foreach (BaseAction action in module.Actions) items.Add(new System.Collections.Generic.KeyValuePair<PartModule, object>(module, action));
        }
        return items;
    }

    // The item is named by its field or action name or its gui name.
    public object HostAdd(Part part, string item) {
        Expansions.Serenity.ModuleRoboticController controller = HostController;
        if (controller == null) throw new System.InvalidOperationException("no controller picked on the Actions screen");
        foreach (var entry in HostItems(part)) {
            BaseField field = entry.Value as BaseField;
            BaseAction action = entry.Value as BaseAction;
            string name = field != null ? field.name : action.name, gui = field != null ? field.guiName : action.guiName;
            if (!string.Equals(name, item, System.StringComparison.OrdinalIgnoreCase) && !string.Equals(gui, item, System.StringComparison.OrdinalIgnoreCase)) continue;
            if (field != null) return controller.AddAxis(part, entry.Key, field);
            return controller.AddAction(part, entry.Key, action);
        }
        throw new System.ArgumentException("no item " + item + " on " + part.name);
    }
}

public class EditorBounds : MonoBehaviour {
    public static EditorBounds Instance;
    public float cameraMinDistance = 3f;
    public float cameraMaxDistance = 150f;
    public Bounds cameraOffsetBounds = new Bounds(new Vector3(0f, 20f, 0f), new Vector3(100f, 40f, 100f));

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

// Keeps the view centred on the part of the screen the editor panels leave free; drawing is the engine's, so nothing shifts here.
public class CameraOffCenter : MonoBehaviour { }

// The VAB orbit camera: right drag turns heading and pitch (radians) around a pivot over endPos at the height
// scrollHeight, the wheel moves the pivot up and down, Shift+wheel zooms.
public class VABCamera : MonoBehaviour {
    public float distance = 35f, startDistance = 35f, minDistance = 5f, maxDistance = 100f;
    public float minHeight = 2f, maxHeight = 60f, scrollHeight = 15f, clampedScrollHeight = 15f, startHeight = 15f;
    public float minPitch = -1.2f, maxPitch = 1.4f, camPitch = 0.2f, camHdg, startPitch = 0.2f, startHdg;
    public float orbitSensitivity = 0.005f, zoomStep = 2f, scrollStep = 1f;
    public GameObject pivot;
    public Vector3 endPos, offset;
    public Quaternion endRot = Quaternion.identity;
    private Vector3 lastMouse;

    private void Start() {
        if (pivot == null) pivot = new GameObject("VABCameraPivot");
        ResetCamera();
    }

    public void ResetCamera() {
        distance = startDistance; scrollHeight = clampedScrollHeight = startHeight;
        camPitch = startPitch; camHdg = startHdg; endPos = Vector3.zero; offset = Vector3.zero;
        Place();
    }

    public void Update() {
        Vector3 mouse = Input.mousePosition;
        bool pointerOverUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        if (!pointerOverUi && InputLockManager.IsUnlocked(ControlTypes.CAMERACONTROLS)) {
            if (Input.GetMouseButton(1)) {
                camHdg += (mouse.x - lastMouse.x) * orbitSensitivity;
                camPitch -= (mouse.y - lastMouse.y) * orbitSensitivity;
            }
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f) {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) distance -= wheel * zoomStep;
                else scrollHeight += wheel * scrollStep;
            }
        }
        Place();
    }

    // The pointer's movement is counted from frame to frame, also over frames whose Update did not run.
    private void LateUpdate() { lastMouse = Input.mousePosition; }

    private void Place() {
        EditorBounds bounds = EditorBounds.Instance;
        float least = bounds != null ? Mathf.Max(minDistance, bounds.cameraMinDistance) : minDistance;
        float most = bounds != null ? Mathf.Min(maxDistance, bounds.cameraMaxDistance) : maxDistance;
        distance = Mathf.Clamp(distance, least, Mathf.Max(least, most));
        camPitch = Mathf.Clamp(camPitch, minPitch, maxPitch);
        scrollHeight = Mathf.Clamp(scrollHeight, minHeight, maxHeight);
        clampedScrollHeight = scrollHeight;
        endRot = Quaternion.AngleAxis(camHdg * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(camPitch * Mathf.Rad2Deg, Vector3.right);
        Vector3 center = new Vector3(endPos.x, clampedScrollHeight, endPos.z);
        if (pivot != null) pivot.transform.position = center;
        transform.SetPositionAndRotation(center - endRot * Vector3.forward * distance, endRot);
    }
}

// The SPH orbit camera: its pivot as the VAB's plus the pan offset; right drag turns heading and pitch, middle drag
// pans the pivot (within maxDisplaceX/Z, faster when far), the wheel zooms and Shift+wheel moves the pivot up and down.
public class SPHCamera : MonoBehaviour {
    public float distance = 35f, startDistance = 35f, minDistance = 5f, maxDistance = 120f;
    public float minHeight = 2f, maxHeight = 50f, scrollHeight = 8f, clampedScrollHeight = 8f, startHeight = 8f;
    public float minPitch = -1.2f, maxPitch = 1.4f, camPitch = 0.3f, camHdg = 0.8f, startPitch = 0.3f, startHdg = 0.8f;
    public float maxDisplaceX = 40f, maxDisplaceZ = 40f, offsetSensitivityAtMinDist = 0.02f, offsetSensitivityAtMaxDist = 0.2f;
    public float orbitSensitivity = 0.005f, zoomStep = 2f, scrollStep = 1f;
    public GameObject pivot;
    public Vector3 endPos, offset;
    public Quaternion endRot = Quaternion.identity;
    private Vector3 lastMouse;

    private void Start() {
        if (pivot == null) pivot = new GameObject("SPHCameraPivot");
        ResetCamera();
    }

    public void ResetCamera() {
        distance = startDistance; scrollHeight = clampedScrollHeight = startHeight;
        camPitch = startPitch; camHdg = startHdg; endPos = Vector3.zero; offset = Vector3.zero;
        Place();
    }

    public void Update() {
        Vector3 mouse = Input.mousePosition;
        bool pointerOverUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        if (!pointerOverUi && InputLockManager.IsUnlocked(ControlTypes.CAMERACONTROLS)) {
            Vector3 moved = mouse - lastMouse;
            if (Input.GetMouseButton(1)) {
                camHdg += moved.x * orbitSensitivity;
                camPitch -= moved.y * orbitSensitivity;
            }
            if (Input.GetMouseButton(2)) {
                float span = Mathf.Max(0.0001f, maxDistance - minDistance);
                float sensitivity = Mathf.Lerp(offsetSensitivityAtMinDist, offsetSensitivityAtMaxDist, (distance - minDistance) / span);
                Quaternion heading = Quaternion.AngleAxis(camHdg * Mathf.Rad2Deg, Vector3.up);
                offset -= heading * new Vector3(moved.x, 0f, moved.y) * sensitivity;
            }
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f) {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) scrollHeight += wheel * scrollStep;
                else distance -= wheel * zoomStep;
            }
        }
        Place();
    }

    // The pointer's movement is counted from frame to frame, also over frames whose Update did not run.
    private void LateUpdate() { lastMouse = Input.mousePosition; }

    private void Place() {
        EditorBounds bounds = EditorBounds.Instance;
        float least = bounds != null ? Mathf.Max(minDistance, bounds.cameraMinDistance) : minDistance;
        float most = bounds != null ? Mathf.Min(maxDistance, bounds.cameraMaxDistance) : maxDistance;
        distance = Mathf.Clamp(distance, least, Mathf.Max(least, most));
        camPitch = Mathf.Clamp(camPitch, minPitch, maxPitch);
        scrollHeight = Mathf.Clamp(scrollHeight, minHeight, maxHeight);
        clampedScrollHeight = scrollHeight;
        offset.x = Mathf.Clamp(offset.x, -maxDisplaceX, maxDisplaceX);
        offset.z = Mathf.Clamp(offset.z, -maxDisplaceZ, maxDisplaceZ);
        offset.y = 0f;
        endRot = Quaternion.AngleAxis(camHdg * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(camPitch * Mathf.Rad2Deg, Vector3.right);
        Vector3 center = new Vector3(endPos.x, clampedScrollHeight, endPos.z) + offset;
        if (pivot != null) pivot.transform.position = center;
        transform.SetPositionAndRotation(center - endRot * Vector3.forward * distance, endRot);
    }
}

namespace EditorGizmos {
    /// <summary>
    /// Here a handle gets no mesh or collider, so the pointer can never grab it, and it only holds
    /// its axis and drag flag. In the game the move and rotate gizmo handles are shown on the part
    /// and dragged with the mouse.
    /// </summary>
    public class GizmoOffsetHandle : MonoBehaviour {
        public Vector3 axis;
        public bool Drag { get; internal set; }
    }

    public class GizmoRotateHandle : MonoBehaviour {
        public Vector3 axis;
        public bool Drag { get; internal set; }
    }

    // The move gizmo on a selected part: three axis handles; dragging one reports the displacement from the drag start.
    public class GizmoOffset : MonoBehaviour {
        private Transform host;
        private Vector3 trfPos0;
        private GizmoOffsetHandle[] handles;
        private Callback<Vector3> onMove, onMoved;
        private Camera referenceCamera;
        private GizmoOffsetHandle held;
        private Vector3 heldAxis;
        private float heldAmount;

        public bool IsDragging { get; private set; }
        internal Vector3 StartPosition { get { return trfPos0; } }

        public static GizmoOffset Attach(Transform host, Quaternion rotOffset, Callback<Vector3> onMove, Callback<Vector3> onMoved, Camera refCamera) {
            GizmoOffset gizmo = new GameObject("GizmoOffset").AddComponent<GizmoOffset>();
            gizmo.host = host; gizmo.onMove = onMove; gizmo.onMoved = onMoved; gizmo.referenceCamera = refCamera;
            gizmo.transform.SetPositionAndRotation(host.position, rotOffset);
            gizmo.handles = new GizmoOffsetHandle[3];
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int i = 0; i < 3; i++) {
                GizmoOffsetHandle handle = new GameObject("handle" + i).AddComponent<GizmoOffsetHandle>();
                handle.transform.SetParent(gizmo.transform, false);
                handle.axis = axes[i];
                gizmo.handles[i] = handle;
            }
            return gizmo;
        }

        public void Detach() {
            if (IsDragging) HostEndDrag();
            Destroy(gameObject);
        }

        private void LateUpdate() { if (host != null && !IsDragging) transform.position = host.position; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMoveStart(GizmoOffsetHandle handle, Vector3 axis) {
            IsDragging = true;
            handle.Drag = true;
            trfPos0 = transform.position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMove(GizmoOffsetHandle handle, Vector3 axis, float amount) {
            if (onMove != null) onMove(axis * amount);
            if (host != null) transform.position = host.position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMoveEnd(GizmoOffsetHandle handle, Vector3 axis, float amount) {
            handle.Drag = false;
            IsDragging = false;
            if (onMoved != null) onMoved(axis * amount);
        }

        // Host hooks: grab the handle nearest a world axis, drag it to an amount (metres from the start), let go.
        public void HostBeginDrag(Vector3 worldAxis) {
            if (IsDragging) return;
            heldAxis = worldAxis.normalized;
            heldAmount = 0f;
            held = handles[Nearest(System.Array.ConvertAll(handles, h => h.axis), transform.rotation, heldAxis)];
            OnHandleMoveStart(held, heldAxis);
        }

        public void HostDragTo(float amount) { if (IsDragging) { heldAmount = amount; OnHandleMove(held, heldAxis, amount); } }

        public void HostEndDrag() { if (IsDragging) OnHandleMoveEnd(held, heldAxis, heldAmount); }

        // The index of the handle axis (turned by the gizmo's rotation) most nearly along the world axis.
        internal static int Nearest(Vector3[] axes, Quaternion rotation, Vector3 worldAxis) {
            int best = 0;
            float score = -1f;
            for (int i = 0; i < axes.Length; i++) {
                float dot = Mathf.Abs(Vector3.Dot(rotation * axes[i], worldAxis));
                if (dot > score) { score = dot; best = i; }
            }
            return best;
        }
    }

    // The rotate gizmo on a selected part: three ring handles; dragging one reports the part's rotation turned by the
    // angle (degrees) about the axis from where the drag started.
    public class GizmoRotate : MonoBehaviour {
        private Transform host;
        private Quaternion hostRot0;
        private GizmoRotateHandle[] handles;
        private Callback<Quaternion> onRotate, onRotated;
        private Camera referenceCamera;
        private GizmoRotateHandle held;
        private Vector3 heldAxis;
        private float heldAngle;

        public bool IsDragging { get; private set; }

        public static GizmoRotate Attach(Transform host, Quaternion rotOffset, Callback<Quaternion> onRotate, Callback<Quaternion> onRotated, Camera refCamera) {
            GizmoRotate gizmo = new GameObject("GizmoRotate").AddComponent<GizmoRotate>();
            gizmo.host = host; gizmo.onRotate = onRotate; gizmo.onRotated = onRotated; gizmo.referenceCamera = refCamera;
            gizmo.transform.SetPositionAndRotation(host.position, rotOffset);
            gizmo.handles = new GizmoRotateHandle[3];
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int i = 0; i < 3; i++) {
                GizmoRotateHandle handle = new GameObject("ring" + i).AddComponent<GizmoRotateHandle>();
                handle.transform.SetParent(gizmo.transform, false);
                handle.axis = axes[i];
                gizmo.handles[i] = handle;
            }
            return gizmo;
        }

        public void Detach() {
            if (IsDragging) HostEndDrag();
            Destroy(gameObject);
        }

        private void LateUpdate() { if (host != null) transform.position = host.position; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleRotateStart(GizmoRotateHandle handle, Vector3 axis) {
            IsDragging = true;
            handle.Drag = true;
            hostRot0 = host != null ? host.rotation : Quaternion.identity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleRotate(GizmoRotateHandle handle, Vector3 axis, float angle) {
            if (onRotate != null) onRotate(Quaternion.AngleAxis(angle, axis) * hostRot0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleRotateEnd(GizmoRotateHandle handle, Vector3 axis, float angle) {
            handle.Drag = false;
            IsDragging = false;
            if (onRotated != null) onRotated(Quaternion.AngleAxis(angle, axis) * hostRot0);
        }

        // Host hooks: grab the ring nearest a world axis, turn it to an angle (degrees from the start), let go.
        public void HostBeginDrag(Vector3 worldAxis) {
            if (IsDragging) return;
            heldAxis = worldAxis.normalized;
            heldAngle = 0f;
            held = handles[GizmoOffset.Nearest(System.Array.ConvertAll(handles, h => h.axis), transform.rotation, heldAxis)];
            OnHandleRotateStart(held, heldAxis);
        }

        public void HostDragTo(float angle) { if (IsDragging) { heldAngle = angle; OnHandleRotate(held, heldAxis, angle); } }

        public void HostEndDrag() { if (IsDragging) OnHandleRotateEnd(held, heldAxis, heldAngle); }
    }
}
