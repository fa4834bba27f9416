using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace CraftSettings
{
    /// <summary>
    /// The execution order value makes LateUpdate run after behaviours with a lower order, so the
    /// scenery hiding and material restores happen after their per-frame work.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public sealed class EditorViewport : MonoBehaviour
    {
        /// <summary>
        /// Harmony instance IDs. PatchAudio compares prefix owners with the audio ID so a retry
        /// never stacks a second prefix, and the camera and surface IDs let a failed install undo
        /// its own partial patches with UnpatchAll.
        /// </summary>
        private const string AudioPatchId = "CraftHelper.ViewportAudio";
        private const string CameraPatchId = "CraftHelper.EditorCamera";
        private const string SurfacePatchId = "CraftHelper.ViewportSurfaces";
        /// <summary>
        /// Name prefix given to every unlit copy; IsViewportMaterialCopy uses it to recognise a
        /// copy even after Renderer.material has cloned it under an " (Instance)" name.
        /// </summary>
        private const string SurfaceMaterialPrefix = "CraftHelper.ViewportSurface.";
        /// <summary>
        /// Replacement shaders picked by SurfaceShader: this one for opaque materials, the next two
        /// for transparent and alpha-tested ones.
        /// </summary>
        private const string OpaqueSurfaceShader = "KSP/Unlit";
        private const string TransparentSurfaceShader = "KSP/Alpha/Unlit Transparent";
        private const string CutoutSurfaceShader = "KSP/Alpha/Sorted Cutout";
        /// <summary>
        /// The blueprint mesh is drawn after opaque geometry and before transparent geometry, so
        /// with depth testing on, the craft already in the depth buffer hides the grid wherever it
        /// is closer.
        /// </summary>
        private const CameraEvent BlueprintEvent = CameraEvent.BeforeForwardAlpha;
        /// <summary>
        /// Lock mask tested through InputLockManager.IsUnlocked before orthographic input may react
        /// to the mouse.
        /// </summary>
        private const ControlTypes CameraInputLock = (ControlTypes)1024L;
        /// <summary>
        /// Both public and private instance members, because the camera controllers and editor
        /// objects keep their state in private fields that are reached by reflection.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// These reflective handles can be null when a member is missing, and every user checks for
        /// that before reading through them.
        /// </summary>
        private static readonly FieldInfo SceneryField = typeof(EditorDriver).GetField("editorSceneryRoot", InstanceFlags);
        private static readonly FieldInfo EditorAudioField = typeof(EditorLogic).GetField("audioSource", InstanceFlags);
        /// <summary>
        /// Camera's projection-mode property. When it is missing, EnterOrthographic treats the
        /// projection as explicit only if a CameraOffCenter component was enabled.
        /// </summary>
        private static readonly PropertyInfo ProjectionMode = typeof(Camera).GetProperty("projectionMatrixMode", InstanceFlags);
        /// <summary>
        /// Instance whose audio state the static playback prefixes consult; set in UpdateAudioState
        /// and cleared in RestoreAudio.
        /// </summary>
        private static EditorViewport active;
        /// <summary>
        /// Set only once every audio patch has been applied, so later calls to InstallAudioFilter
        /// return at once.
        /// </summary>
        private static bool audioFilterReady;
        /// <summary>
        /// The one instance whose orthographic view is live. A new owner first makes the old one
        /// exit, so two instances never drive the same camera.
        /// </summary>
        private static EditorViewport orthographicOwner;
        private static bool cameraInputInstalled;
        private static bool surfacePatchInstalled;
        /// <summary>
        /// Instance whose material swaps are on screen during the current render; the highlighter
        /// lookups read the original materials through it.
        /// </summary>
        private static EditorViewport drawingSurfaces;
        private bool audioActive;
        /// <summary>
        /// Set on scene change or shutdown. It forces SetEnabled to false and makes
        /// ResetDefaultCamera and the orthographic context checks refuse to act.
        /// </summary>
        private bool leavingEditor;
        /// <summary>
        /// Once the audio filter fails to install, this stops UpdateAudioState from retrying and
        /// showing the message every frame. It is cleared when silence is no longer wanted.
        /// </summary>
        private bool audioFailureReported;
        /// <summary>
        /// The facility shadow plane is hidden only while shadow removal is on, so it is kept apart
        /// from the scenery renderers, and its enabled state is kept beside it for restoring.
        /// </summary>
        private Renderer viewportShadowPlane;
        private bool viewportShadowPlaneEnabled;
        /// <summary>
        /// Scenery root last read from the editor driver. When it changes, everything recorded for
        /// the old root is restored and a full scan follows.
        /// </summary>
        private Transform scenery;
        /// <summary>
        /// Root part for which floorHeight was last measured; a different root part triggers
        /// FindFloor again.
        /// </summary>
        private Part floorRoot;
        /// <summary>
        /// Unscaled time of the next full scenery scan, which runs at most every half second unless
        /// forced.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// World height of the floor below the root part, used for the grid plane; zero when no
        /// floor was hit.
        /// </summary>
        private float floorHeight;
        private Material gridMaterial;
        private Camera orthographicCamera;
        private CameraOffCenter cameraOffset;
        /// <summary>
        /// Projection matrix saved on entry to orthographic mode, used only when
        /// originalProjectionExplicit says the camera had an explicit matrix.
        /// </summary>
        private Matrix4x4 originalProjection;
        private bool originalOffsetEnabled;
        private bool originalProjectionExplicit;
        private MonoBehaviour orthographicController;
        private Transform orthographicPivot;
        private Part orthographicRoot;
        /// <summary>
        /// Orbit rotation of the axis view, built from orthographicAngles as heading about world up
        /// times pitch about world right.
        /// </summary>
        private Quaternion orthographicRotation;
        /// <summary>
        /// Point the orthographic camera looks at; Shift-drag panning moves it.
        /// </summary>
        private Vector3 orthographicCenter;
        /// <summary>
        /// Centre fixed when the axis view is entered. Panning is clamped to MaxCameraRange around
        /// it, and the blueprint grid is laid out relative to it so the lines stay put in the world
        /// while panning.
        /// </summary>
        private Vector3 blueprintOrigin;
        /// <summary>
        /// Pitch in x and heading in y, in radians, as returned by EditorAxisMath.OrbitAngles;
        /// handed back to the native controller when orbit resumes.
        /// </summary>
        private Vector2 orthographicAngles;
        private Vector2 previousPointer;
        /// <summary>
        /// Distance from orthographicCenter back to the camera, chosen by ViewDepth so the camera
        /// sits outside the craft's bounds.
        /// </summary>
        private float orthographicDistance;
        /// <summary>
        /// Half the visible height in world units; the mouse wheel scales it, within
        /// MinCameraDistance to MaxCameraRange.
        /// </summary>
        private float orthographicSize;
        private float originalOrthographicSize;
        private bool originalOrthographic;
        private bool draggingCamera;
        /// <summary>
        /// Pixels of right-drag without Shift since the button went down; more than two leaves the
        /// axis view for native orbit.
        /// </summary>
        private float dragDistance;
        private Material blueprintMaterial;
        private Mesh blueprintMesh;
        private CommandBuffer blueprintCommands;
        /// <summary>
        /// The last half-size, position, rotation and depth used for the blueprint mesh. The mesh
        /// and command buffer are rebuilt only when one of them changes.
        /// </summary>
        private Vector3 blueprintPosition;
        private Vector2 blueprintHalfSize;
        private Quaternion blueprintRotation;
        private float blueprintDepth;
        private Shader opaqueSurface;
        private Shader transparentSurface;
        private Shader cutoutSurface;
        /// <summary>
        /// Root part and held part whose renderers were last collected; a change to either forces a
        /// new surface scan.
        /// </summary>
        private Part surfaceRoot;
        private Part heldSurfaceRoot;
        /// <summary>
        /// Camera whose pre-cull swapped the materials. A non-null value means a swap is in
        /// progress, and AfterCamera restores only for this camera.
        /// </summary>
        private Camera surfaceCamera;
        /// <summary>
        /// Directional fill light that lights procedural fairings, which keep their native lit
        /// materials while shadows are removed.
        /// </summary>
        private Light fairingFill;
        /// <summary>
        /// Number of entries at the front of surfaceSwaps in use this render; the pool objects are
        /// reused from frame to frame rather than reallocated.
        /// </summary>
        private int surfaceSwapCount;
        private float nextSurfaceScan;
        /// <summary>
        /// Set when a surface swap throws. It turns the feature off until ReleaseViewportSurfaces
        /// clears it.
        /// </summary>
        private bool surfaceFailure;
        /// <summary>
        /// Scenery renderers mapped to their enabled state when first seen; RefreshEnvironment
        /// turns them off on every call, and RestoreRenderers writes the states back.
        /// </summary>
        private readonly Dictionary<Renderer, bool> originalRenderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Lights whose shadows were switched off, mapped to their previous shadow type.
        /// </summary>
        private readonly Dictionary<Light, LightShadows> originalShadows = new Dictionary<Light, LightShadows>();
        /// <summary>
        /// Editor cameras mapped to the clear flags and background colour they had before the solid
        /// viewport colour was applied.
        /// </summary>
        private readonly Dictionary<Camera, CameraState> originalCameras = new Dictionary<Camera, CameraState>();
        /// <summary>
        /// Audio sources mapped to their mute state when first tracked; RestoreAudio writes these
        /// back.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> originalAudio = new Dictionary<AudioSource, bool>();
        /// <summary>
        /// Per camera controller, the original values of the limit fields that exist on it. They
        /// are recorded once and restored by RestoreCameraLimits.
        /// </summary>
        private readonly Dictionary<MonoBehaviour, ControllerLimits> controllerLimits = new Dictionary<MonoBehaviour, ControllerLimits>();
        private readonly Dictionary<EditorBounds, BoundsLimits> editorLimits = new Dictionary<EditorBounds, BoundsLimits>();
        /// <summary>
        /// Original near and far clip planes per camera. ApplyClipRange only ever widens the range
        /// beyond them.
        /// </summary>
        private readonly Dictionary<Camera, Vector2> originalClipRanges = new Dictionary<Camera, Vector2>();
        /// <summary>
        /// Crew members already processed for the current orthographic session, so the repeated
        /// scans skip them.
        /// </summary>
        private readonly HashSet<SpaceCenterCrew> orthographicCrew = new HashSet<SpaceCenterCrew>();
        /// <summary>
        /// Renderers hidden for the axis view, mapped to their earlier forceRenderingOff value.
        /// </summary>
        private readonly Dictionary<Renderer, bool> orthographicScenery = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Vehicle prop lights mapped to their culling mask before it was set to zero.
        /// </summary>
        private readonly Dictionary<Light, int> orthographicVehicleLights = new Dictionary<Light, int>();
        /// <summary>
        /// Reused buffers for the blueprint line mesh: two vertices, two colours and two indices
        /// per line.
        /// </summary>
        private readonly List<Vector3> blueprintVertices = new List<Vector3>();
        private readonly List<Color32> blueprintColors = new List<Color32>();
        private readonly List<int> blueprintIndices = new List<int>();
        private readonly List<Renderer> surfaceRenderers = new List<Renderer>();
        private readonly List<Renderer> heldSurfaceRenderers = new List<Renderer>();
        private readonly List<Renderer> fairingSurfaceRenderers = new List<Renderer>();
        private readonly List<ModuleJettison> shroudModules = new List<ModuleJettison>();
        private readonly HashSet<Transform> shroudTransforms = new HashSet<Transform>();
        /// <summary>
        /// Scratch list filled by GetSharedMaterials, so reading material slots does not allocate a
        /// new array.
        /// </summary>
        private readonly List<Material> surfaceSlots = new List<Material>();
        private readonly List<SurfaceSwap> surfaceSwaps = new List<SurfaceSwap>();
        /// <summary>
        /// Renderers whose materials are swapped in the current render. The highlighter lookups use
        /// it to reach the originals.
        /// </summary>
        private readonly Dictionary<Renderer, SurfaceSwap> activeSurfaceSwaps = new Dictionary<Renderer, SurfaceSwap>();
        /// <summary>
        /// Cache of unlit copies keyed by source material. Entries unused for more than 120 frames
        /// are destroyed during a surface rescan.
        /// </summary>
        private readonly Dictionary<Material, SurfaceMaterial> surfaceMaterials = new Dictionary<Material, SurfaceMaterial>();
        /// <summary>
        /// Keys are collected here first and removed afterwards, because surfaceMaterials cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<Material> unusedSurfaceMaterials = new List<Material>();

        public bool Enabled { get; private set; }
        /// <summary>
        /// Switches the viewport mode. Enabling can throw if the audio patches cannot be installed,
        /// and because that happens before Enabled changes, a failure leaves the state untouched.
        /// Disabling restores the camera, scenery, limits and audio in a fixed order.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            // Once the scene is being left, a request to enable is treated as a request to
            // disable, so nothing is reapplied during teardown.
            if (leavingEditor) enabled = false;
            if (Enabled == enabled)
            {
                // A repeat request to enable still forces a full environment pass, which picks up
                // scenery that appeared since the last scan.
                if (enabled) RefreshEnvironment(true);
                UpdateAudioState();
                return;
            }
            if (enabled) InstallAudioFilter();
            Enabled = enabled;
            if (enabled)
            {
                // Zeroing the scan time makes the next LateUpdate scan as well, besides the forced
                // refresh below.
                nextScan = 0f;
                RefreshEnvironment(true);
            }
            else
            {
                // The orthographic exit runs first because it restores forceRenderingOff and the
                // camera projection; the general visual restore follows, then the limits, and only
                // then the camera reset.
                ExitOrthographic(false);
                RestoreVisualEnvironment();
                RestoreCameraLimits(false);
                // Puts the native editor camera back at its starting view after the widened limits
                // have been removed.
                ResetDefaultCamera();
            }
            UpdateAudioState();
        }

        /// <summary>
        /// Returns false and leaves the camera unchanged when the viewport is off, the scene is not
        /// the editor, or no editor driver exists; otherwise the result comes from
        /// EnterOrthographic.
        /// </summary>
        public bool AlignCameraAxis(Vector3 direction)
        {
            if (!Enabled || leavingEditor || HighLogic.LoadedScene != GameScenes.EDITOR || EditorDriver.fetch == null) return false;
            return EnterOrthographic(direction);
        }

        /// <summary>
        /// Resets the active facility's camera controller, then sets distance to the controller's
        /// startDistance (keeping the current distance when that field is missing) and zeroes
        /// endPos. Both branches do the same thing for the two controller types.
        /// </summary>
        private void ResetDefaultCamera()
        {
            if (EditorDriver.fetch == null || HighLogic.LoadedScene != GameScenes.EDITOR || leavingEditor) return;
            if (EditorDriver.editorFacility == EditorFacility.SPH)
            {
                SPHCamera controller = EditorDriver.fetch.sphCamera;
                if (controller == null) return;
                controller.ResetCamera();
                SetCameraValue(controller, "distance", CameraValue(controller, "startDistance", CameraValue(controller, "distance")));
                FieldInfo target = CameraField(controller, "endPos");
                if (target != null) target.SetValue(controller, Vector3.zero);
            }
            else
            {
                VABCamera controller = EditorDriver.fetch.vabCamera;
                if (controller == null) return;
                controller.ResetCamera();
                SetCameraValue(controller, "distance", CameraValue(controller, "startDistance", CameraValue(controller, "distance")));
                FieldInfo target = CameraField(controller, "endPos");
                if (target != null) target.SetValue(controller, Vector3.zero);
            }
        }

        /// <summary>
        /// Clears the leaving flag so the mode can be enabled again after a re-enable, and hooks
        /// the pre-cull and post-render callbacks that Unity raises for every camera; EditorCamera
        /// filters them down to the editor view.
        /// </summary>
        private void OnEnable()
        {
            leavingEditor = false;
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            GameEvents.onEditorLoad.Add(SurfaceCraftLoaded);
            GameEvents.onGameSceneLoadRequested.Add(SceneChanging);
        }

        /// <summary>
        /// Unhooks every callback before restoring, so no camera callback runs against state that
        /// is being torn down.
        /// </summary>
        private void OnDisable()
        {
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            GameEvents.onGameSceneLoadRequested.Remove(SceneChanging);
            GameEvents.onEditorLoad.Remove(SurfaceCraftLoaded);
            LeaveEditor();
        }

        /// <summary>
        /// Removing handlers that were never added has no effect, so this is harmless after
        /// OnDisable. The grid and blueprint objects were made with HideAndDontSave, which scene
        /// unloading does not free, so they are destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            GameEvents.onGameSceneLoadRequested.Remove(SceneChanging);
            LeaveEditor();
            GameEvents.onEditorLoad.Remove(SurfaceCraftLoaded);
            if (gridMaterial != null) Destroy(gridMaterial);
            if (blueprintMaterial != null) Destroy(blueprintMaterial);
            if (blueprintMesh != null) Destroy(blueprintMesh);
        }

        /// <summary>
        /// Called when a scene load is requested, before the editor objects go away, so the
        /// restores can still reach live cameras, renderers and controllers.
        /// </summary>
        private void SceneChanging(GameScenes next)
        {
            leavingEditor = true;
            LeaveEditor();
        }

        /// <summary>
        /// Sets Enabled directly instead of calling SetEnabled, which skips ResetDefaultCamera and
        /// the audio refresh while leaving. Preferences are saved again with false as the last
        /// argument only when the viewport preference was on, and a save failure is only logged so
        /// teardown goes on.
        /// </summary>
        private void LeaveEditor()
        {
            leavingEditor = true;
            Enabled = false;
            ExitOrthographic(false);
            RestoreVisualEnvironment();
            RestoreCameraLimits(false);
            RestoreAudio();
            if (EditorPreferences.ViewportEnabled)
            {
                try { EditorPreferences.Save(EditorPreferences.ActiveImperial, EditorPreferences.ActiveScale, false); }
                catch (Exception exception) { Debug.LogWarning("[CraftHelper] Viewport preference reset: " + exception.Message); }
            }
        }

        /// <summary>
        /// Per-frame upkeep. Material swaps still pending are undone first, which covers a camera
        /// whose post-render never ran. The orthographic view is dropped when its root part,
        /// controller or camera no longer match, and the environment gets a full scan every half
        /// second.
        /// </summary>
        private void LateUpdate()
        {
            RestoreViewportSurfaces();
            UpdateAudioState();
            if (!Enabled) return;
            if (orthographicOwner == this && !OrthographicContextCurrent()) ExitOrthographic(false);
            RefreshEnvironment(Time.unscaledTime >= nextScan);
        }

        /// <summary>
        /// Accepts the editor logic's camera or Camera.main, and only in the editor scene. Every
        /// camera callback and CaptureCamera go through this test.
        /// </summary>
        private static bool EditorCamera(Camera camera)
        {
            return HighLogic.LoadedScene == GameScenes.EDITOR
                && camera != null
                && EditorLogic.fetch != null
                && (camera == EditorLogic.fetch.editorCamera || camera == Camera.main);
        }

        /// <summary>
        /// Runs before each camera culls. Doing the material swap here means culling and drawing
        /// see the unlit copies, and AfterCamera puts the originals back once that camera is done.
        /// </summary>
        private void BeforeCamera(Camera camera)
        {
            if (!EditorCamera(camera)) return;
            UpdateAudioState();
            if (!Enabled) return;
            // Without a forced scan this re-applies the hidden state, camera colours and clip
            // ranges, which catches changes made by game code since LateUpdate.
            RefreshEnvironment(false);
            if (orthographicOwner == this && camera == orthographicCamera) RefreshOrthographicBackground(camera);
            if (EditorPreferences.ViewportShadowRemoval) RenderViewportSurfaces(camera);
        }

        /// <summary>
        /// Central pass that keeps the viewport look in force. It relaxes the camera limits,
        /// notices a new scenery root, and on a scan collects scenery renderers, VAB background
        /// flags, orthographic props and shadow state. It then re-disables every recorded renderer,
        /// re-captures the cameras, and measures the floor when the root part changes.
        /// </summary>
        private void RefreshEnvironment(bool scan)
        {
            if (EditorLogic.fetch == null) return;
            RelaxCameraLimits();

            Transform scenery = EditorDriver.fetch == null || SceneryField == null
                ? null
                : SceneryField.GetValue(EditorDriver.fetch) as Transform;
            // A different scenery root means the recorded renderers and shadow plane belong to the
            // old facility, so they are restored before their records are dropped.
            if (scenery != this.scenery)
            {
                RestoreViewportShadows();
                RestoreRenderers();
                this.scenery = scenery;
                floorRoot = null;
                scan = true;
            }
            if (scan)
            {
                // Scans repeat because the facility can create or re-enable scenery objects after
                // the first scan.
                nextScan = Time.unscaledTime + 0.5f;
                if (scenery != null)
                {
                    Renderer[] renderers = scenery.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        RememberSceneryRenderer(renderers[i]);
                    }
                }
                // VAB background flags are looked up by type and recorded alongside the scenery,
                // since they are not found under the scenery root.
                if (EditorDriver.editorFacility == EditorFacility.VAB)
                {
                    EditorBackgroundFlag[] flags = FindObjectsOfType<EditorBackgroundFlag>();
                    for (int i = 0; i < flags.Length; i++)
                    {
                        RememberSceneryRenderer(flags[i].flagMeshRenderer);
                        RememberSceneryRenderer(flags[i].skinnedMeshRender);
                    }
                }
                if (orthographicOwner == this) HideOrthographicScenery();
                RefreshViewportShadows();
            }
            // Every recorded renderer is switched off on every call, not only when first found, so
            // code that turns one back on is overridden on the next pass.
            foreach (KeyValuePair<Renderer, bool> item in originalRenderers)
            {
                if (item.Key != null) item.Key.enabled = false;
            }
            // Camera.main is captured separately only when it is a different object from the
            // editor camera.
            CaptureCamera(EditorLogic.fetch.editorCamera);
            if (Camera.main != EditorLogic.fetch.editorCamera) CaptureCamera(Camera.main);

            Part root = EditorLogic.RootPart;
            // Floor detection raycasts, so it runs only when the root part object changes, not
            // every frame.
            if (root != floorRoot)
            {
                floorRoot = root;
                FindFloor(root);
            }
        }

        /// <summary>
        /// Records only renderers not yet known, so the enabled state kept is the one from before
        /// any hiding. The facility shadow plane is left to the shadow-removal preference, and
        /// SceneryRenderer rules out craft, UI and gizmo renderers.
        /// </summary>
        private void RememberSceneryRenderer(Renderer renderer)
        {
            if (renderer != null && !originalRenderers.ContainsKey(renderer) && !IsFacilityShadowPlane(renderer) && SceneryRenderer(renderer))
                originalRenderers.Add(renderer, renderer.enabled);
        }

        /// <summary>
        /// A renderer counts as the facility shadow plane when its object is named ShadowPlane and
        /// its parent also has a child crew object whose name matches the current facility.
        /// </summary>
        private static bool IsFacilityShadowPlane(Renderer renderer)
        {
            Transform transform = renderer.transform;
            if (transform.name != "ShadowPlane" || transform.parent == null) return false;
            string crewName = EditorDriver.editorFacility == EditorFacility.SPH ? "SPHCrew" : "VABCrew";
            return transform.parent.Find(crewName) != null;
        }

        /// <summary>
        /// Rules out renderers under a Part or a RectTransform, then walks from the renderer up to
        /// the hierarchy root, rejecting it if any behaviour on the way has a type name in the
        /// editor gizmo or game UI namespaces. Destroyed behaviours show up as null entries and are
        /// skipped.
        /// </summary>
        private static bool SceneryRenderer(Renderer renderer)
        {
            if (renderer == null || renderer.GetComponentInParent<Part>() != null || renderer.GetComponentInParent<RectTransform>() != null) return false;
            for (Transform current = renderer.transform; current != null; current = current.parent)
            {
                MonoBehaviour[] behaviours = current.GetComponents<MonoBehaviour>();
                for (int i = 0; i < behaviours.Length; i++)
                {
                    if (behaviours[i] == null) continue;
                    string typeName = behaviours[i].GetType().FullName;
                    if (typeName != null && (typeName.StartsWith("EditorGizmos.", StringComparison.Ordinal) || typeName.StartsWith("KSP.UI.", StringComparison.Ordinal)))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Records a camera's clear flags and background once, then forces a solid colour on every
        /// call: the orthographic background preference while this instance owns the axis view, a
        /// neutral grey otherwise. The original clip planes are recorded once and then widened from
        /// that baseline each time.
        /// </summary>
        private void CaptureCamera(Camera camera)
        {
            if (!EditorCamera(camera)) return;
            if (!originalCameras.ContainsKey(camera))
            {
                originalCameras.Add(camera, new CameraState
                {
                    clear = camera.clearFlags,
                    background = camera.backgroundColor,
                });
            }
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = orthographicOwner == this
                ? OrthographicColor(EditorPreferences.OrthoBackground)
                : new Color(0.32f, 0.32f, 0.32f, 1f);
            if (!originalClipRanges.ContainsKey(camera))
            {
                originalClipRanges.Add(camera, new Vector2(camera.nearClipPlane, camera.farClipPlane));
            }
            ApplyClipRange(camera, originalClipRanges[camera]);
        }

        /// <summary>
        /// Widens the range [minimum, maximum] just enough to contain current. For example (1, 50,
        /// 80) gives (1, 80), and (1, 50, 20) gives (1, 50). A NaN or infinite current returns the
        /// range unchanged, while a non-finite or inverted range throws.
        /// </summary>
        public static Vector2 CameraLimitEnvelope(float minimum, float maximum, float current)
        {
            if (float.IsNaN(minimum) || float.IsInfinity(minimum) || float.IsNaN(maximum) || float.IsInfinity(maximum) || minimum > maximum)
                throw new ArgumentException("Invalid camera range.");
            if (float.IsNaN(current) || float.IsInfinity(current)) return new Vector2(minimum, maximum);
            return new Vector2(Mathf.Min(minimum, current), Mathf.Max(maximum, current));
        }

        /// <summary>
        /// Field lookup on the controller's runtime type. It returns null when that controller type
        /// has no such field, and every caller checks for that.
        /// </summary>
        private static FieldInfo CameraField(MonoBehaviour controller, string name)
        {
            return controller.GetType().GetField(name, InstanceFlags);
        }

        /// <summary>
        /// Returns fallback when the field is missing. The field must hold a float, since the
        /// unboxing cast throws for any other type.
        /// </summary>
        private static float CameraValue(MonoBehaviour controller, string name, float fallback = 0f)
        {
            FieldInfo field = CameraField(controller, name);
            return field == null ? fallback : (float)field.GetValue(controller);
        }

        private static void SetCameraValue(MonoBehaviour controller, string name, float value)
        {
            FieldInfo field = CameraField(controller, name);
            if (field != null) field.SetValue(controller, value);
        }

        /// <summary>
        /// Reads the controller's endPos vector, falling back to the controller's own transform
        /// position when that field is missing.
        /// </summary>
        private static Vector3 CameraTarget(MonoBehaviour controller)
        {
            FieldInfo target = CameraField(controller, "endPos");
            if (target != null) return (Vector3)target.GetValue(controller);
            return controller.transform.position;
        }

        /// <summary>
        /// Position of the controller's pivot GameObject when one is set; otherwise the same result
        /// as CameraTarget.
        /// </summary>
        private static Vector3 CameraPivot(MonoBehaviour controller)
        {
            FieldInfo pivotField = CameraField(controller, "pivot");
            GameObject pivot = pivotField == null ? null : pivotField.GetValue(controller) as GameObject;
            return pivot == null ? CameraTarget(controller) : pivot.transform.position;
        }

        /// <summary>
        /// Records the controller's original limits once, then on every call opens them to the
        /// viewport envelope: unbounded downward height, pitch of plus or minus ninety degrees,
        /// distance from MinCameraDistance to MaxCameraRange. EditorBounds gets the same distance
        /// range and a large offset box.
        /// </summary>
        private void RelaxCameraLimits()
        {
            if (EditorDriver.fetch == null) return;
            MonoBehaviour controller = EditorDriver.editorFacility == EditorFacility.SPH
                ? EditorDriver.fetch.sphCamera
                : (MonoBehaviour)EditorDriver.fetch.vabCamera;
            if (controller != null)
            {
                ControllerLimits original;
                if (!controllerLimits.TryGetValue(controller, out original))
                {
                    // Only fields that exist on this controller are recorded, so the restore later
                    // writes back exactly what was there.
                    original = new ControllerLimits { controller = controller };
                    string[] names = { "minHeight", "maxHeight", "minPitch", "maxPitch", "minDistance", "maxDistance", "maxDisplaceX", "maxDisplaceZ", "offsetSensitivityAtMaxDist" };
                    foreach (string name in names)
                    {
                        if (CameraField(controller, name) != null) original.values.Add(name, CameraValue(controller, name));
                    }
                    controllerLimits.Add(controller, original);
                }
                SetCameraValue(controller, "minHeight", float.MinValue);
                SetCameraValue(controller, "maxHeight", MaxCameraRange);
                SetCameraValue(controller, "minPitch", -Mathf.PI * 0.5f);
                SetCameraValue(controller, "maxPitch", Mathf.PI * 0.5f);
                SetCameraValue(controller, "minDistance", MinCameraDistance);
                SetCameraValue(controller, "maxDistance", MaxCameraRange);
                SetCameraValue(controller, "maxDisplaceX", MaxCameraRange);
                SetCameraValue(controller, "maxDisplaceZ", MaxCameraRange);
                // Stretches the pan sensitivity along with the new distance range so panning near
                // the old distances feels unchanged.
                PreservePanSensitivity(original, MinCameraDistance, MaxCameraRange);
            }

            EditorBounds bounds = EditorBounds.Instance;
            if (bounds != null)
            {
                // Only the first sight of an EditorBounds instance is recorded, so repeated calls
                // keep the true originals.
                if (!editorLimits.ContainsKey(bounds)) editorLimits.Add(bounds, new BoundsLimits { min = bounds.cameraMinDistance, max = bounds.cameraMaxDistance, offset = bounds.cameraOffsetBounds });
                bounds.cameraMinDistance = MinCameraDistance;
                bounds.cameraMaxDistance = MaxCameraRange;
                // The box size of 200000 gives extents of 100000 on each axis, the same as
                // MaxCameraRange.
                bounds.cameraOffsetBounds = new Bounds(Vector3.zero, Vector3.one * 200000f);
            }
        }

        /// <summary>
        /// Keeps the slope of pan sensitivity per unit distance when the distance range changes.
        /// With an original range of 1 to 51 and sensitivity 0.1 at the minimum and 1.1 at the
        /// maximum, the slope is 0.02; over a new span of about 100000 the value at maximum becomes
        /// about 2000.1. It does nothing when the span is under 0.00001 or sensitivity falls with
        /// distance, and it writes nothing when the result is not finite or exceeds float range.
        /// </summary>
        private static void PreservePanSensitivity(ControllerLimits original, float minimum, float maximum)
        {
            float sensitivity;
            if (!original.values.TryGetValue("offsetSensitivityAtMaxDist", out sensitivity)) return;
            float minimumSensitivity = CameraValue(original.controller, "offsetSensitivityAtMinDist");
            float span = original.values["maxDistance"] - original.values["minDistance"];
            if (span > 0.00001f && sensitivity >= minimumSensitivity)
            {
                double value = minimumSensitivity + ((double)sensitivity - minimumSensitivity) * (maximum - minimum) / span;
                if (!double.IsNaN(value) && !double.IsInfinity(value) && value <= float.MaxValue)
                    SetCameraValue(original.controller, "offsetSensitivityAtMaxDist", (float)value);
            }
        }

        /// <summary>
        /// Near plane is the smaller of its original value and one percent of the nearer of the
        /// camera-to-root and controller distances, but never below 0.0001. Far plane is the larger
        /// of its original value and twice the camera-to-root distance plus 1000, capped at 400000.
        /// For example, with an original 0.3 to 1000 and both distances at 5, the result is near
        /// 0.05 and far 1010.
        /// </summary>
        private void ApplyClipRange(Camera camera, Vector2 original)
        {
            // Without a root part, or with a non-finite distance, a nominal 100 is used so the
            // planes stay usable.
            float cameraDistance = EditorLogic.RootPart == null ? 100f : Vector3.Distance(camera.transform.position, EditorLogic.RootPart.transform.position);
            if (float.IsNaN(cameraDistance) || float.IsInfinity(cameraDistance)) cameraDistance = 100f;
            float targetDistance = cameraDistance;
            if (EditorDriver.fetch != null)
            {
                MonoBehaviour controller = EditorDriver.editorFacility == EditorFacility.SPH
                    ? EditorDriver.fetch.sphCamera
                    : (MonoBehaviour)EditorDriver.fetch.vabCamera;
                if (controller != null)
                {
                    // The controller distance is used only when it is finite and positive, and
                    // then only if it is smaller, so the near plane tracks whichever distance is
                    // tighter.
                    float controllerDistance = CameraValue(controller, "distance", targetDistance);
                    if (!float.IsNaN(controllerDistance) && !float.IsInfinity(controllerDistance) && controllerDistance > 0f)
                        targetDistance = Mathf.Min(targetDistance, controllerDistance);
                }
            }

            camera.nearClipPlane = Mathf.Min(original.x, Mathf.Max(0.0001f, targetDistance * 0.01f));
            camera.farClipPlane = Mathf.Max(original.y, Mathf.Min(400000f, cameraDistance * 2f + 1000f));
        }

        /// <summary>
        /// Writes the recorded limits back to each controller, EditorBounds and camera. With
        /// preserveView true the limits are then widened just enough to contain the camera's
        /// present distance, heights and offsets, and the records are kept; with false the records
        /// are cleared so the next relax records fresh originals.
        /// </summary>
        private void RestoreCameraLimits(bool preserveView)
        {
            foreach (KeyValuePair<MonoBehaviour, ControllerLimits> item in controllerLimits)
            {
                MonoBehaviour controller = item.Key;
                if (controller == null) continue;
                ControllerLimits original = item.Value;
                foreach (KeyValuePair<string, float> value in original.values) SetCameraValue(controller, value.Key, value.Value);
                if (preserveView)
                {
                    float distance = CameraValue(controller, "distance");
                    // The allowed distance range is grown to include the present distance, never
                    // letting the minimum reach zero.
                    Vector2 envelope = CameraLimitEnvelope(original.values["minDistance"], original.values["maxDistance"], distance);
                    SetCameraValue(controller, "minDistance", Mathf.Max(0.00001f, envelope.x));
                    SetCameraValue(controller, "maxDistance", envelope.y);
                    Vector3 pivot = CameraPivot(controller);
                    Vector3 target = CameraTarget(controller);
                    float scrollHeight = CameraValue(controller, "scrollHeight");
                    float clampedHeight = CameraValue(controller, "clampedScrollHeight", scrollHeight);
                    double pitch = CameraValue(controller, "camPitch");
                    // Eye height is scrollHeight plus distance times tan(pitch). With scrollHeight
                    // 10, distance 20 and pitch -0.5 rad it is about -0.93, so the minimum height
                    // drops to about -0.94, just below it.
                    double eyeHeight = scrollHeight + distance * Math.Tan(pitch);
                    float minimumHeight = Mathf.Min(scrollHeight, Mathf.Min(clampedHeight, Mathf.Min(pivot.y, target.y)));
                    if (!double.IsNaN(eyeHeight) && !double.IsInfinity(eyeHeight) && eyeHeight >= float.MinValue && eyeHeight <= float.MaxValue)
                        minimumHeight = Mathf.Min(minimumHeight, (float)eyeHeight - 0.01f);
                    // The minimum height is taken from the original minimum and the lowest of the
                    // scroll height, clamped height, pivot, target and eye heights; the maximum
                    // from the highest of these.
                    SetCameraValue(controller, "minHeight", Mathf.Min(original.values["minHeight"], minimumHeight));
                    SetCameraValue(controller, "maxHeight", Mathf.Max(original.values["maxHeight"], Mathf.Max(scrollHeight, Mathf.Max(clampedHeight, Mathf.Max(pivot.y, target.y)))));
                    // Horizontal displacement limits grow to the larger absolute pivot or target
                    // coordinate, but only where the controller had such a field.
                    if (original.values.ContainsKey("maxDisplaceX"))
                        SetCameraValue(controller, "maxDisplaceX", Mathf.Max(original.values["maxDisplaceX"], Mathf.Max(Mathf.Abs(pivot.x), Mathf.Abs(target.x))));
                    if (original.values.ContainsKey("maxDisplaceZ"))
                        SetCameraValue(controller, "maxDisplaceZ", Mathf.Max(original.values["maxDisplaceZ"], Mathf.Max(Mathf.Abs(pivot.z), Mathf.Abs(target.z))));
                    PreservePanSensitivity(original, Mathf.Max(0.00001f, envelope.x), envelope.y);
                }
            }
            foreach (KeyValuePair<EditorBounds, BoundsLimits> item in editorLimits)
            {
                EditorBounds bounds = item.Key;
                if (bounds == null) continue;
                BoundsLimits original = item.Value;
                bounds.cameraMinDistance = original.min;
                bounds.cameraMaxDistance = original.max;
                bounds.cameraOffsetBounds = original.offset;
                // The offset box is grown to enclose the pivot, the target and the scroll height
                // of each active recorded controller, and the distance bounds are widened to each
                // controller's present distance.
                if (preserveView)
                {
                    Vector3 low = original.offset.min;
                    Vector3 high = original.offset.max;
                    foreach (MonoBehaviour controller in controllerLimits.Keys)
                    {
                        if (controller == null || !controller.gameObject.activeInHierarchy) continue;
                        Vector3 pivot = CameraPivot(controller);
                        Vector3 target = CameraTarget(controller);
                        Vector3 height = new Vector3(0f, CameraValue(controller, "scrollHeight"), 0f);
                        low = Vector3.Min(low, Vector3.Min(pivot, Vector3.Min(target, height)));
                        high = Vector3.Max(high, Vector3.Max(pivot, Vector3.Max(target, height)));
                        Vector2 envelope = CameraLimitEnvelope(bounds.cameraMinDistance, bounds.cameraMaxDistance, CameraValue(controller, "distance"));
                        bounds.cameraMinDistance = Mathf.Max(0.00001f, envelope.x);
                        bounds.cameraMaxDistance = envelope.y;
                    }
                    // The box keeps the original centre in x and z and becomes symmetric about it,
                    // with half-widths set to the largest absolute coordinate seen; in y it spans
                    // low to high.
                    float halfX = Mathf.Max(Mathf.Abs(low.x), Mathf.Abs(high.x));
                    float halfZ = Mathf.Max(Mathf.Abs(low.z), Mathf.Abs(high.z));
                    bounds.cameraOffsetBounds = new Bounds(
                        new Vector3(original.offset.center.x, (low.y + high.y) * 0.5f, original.offset.center.z),
                        new Vector3(halfX * 2f, high.y - low.y, halfZ * 2f));
                }
            }
            foreach (KeyValuePair<Camera, Vector2> item in originalClipRanges)
            {
                if (item.Key != null)
                {
                    if (preserveView)
                    {
                        // Keeping the view re-applies the widened clip planes instead of resetting
                        // them.
                        ApplyClipRange(item.Key, item.Value);
                    }
                    else
                    {
                        item.Key.nearClipPlane = item.Value.x;
                        item.Key.farClipPlane = item.Value.y;
                    }
                }
            }
            if (!preserveView)
            {
                controllerLimits.Clear();
                editorLimits.Clear();
                originalClipRanges.Clear();
            }
        }

        /// <summary>
        /// Casts a ray down from two metres above the root part for up to 1000 m and takes the
        /// nearest hit that faces upward (normal y of at least 0.5), belongs to the scenery and not
        /// to a part. Its height becomes the grid plane; with no root part, no scenery or no hit,
        /// floorHeight stays 0.
        /// </summary>
        private void FindFloor(Part root)
        {
            floorHeight = 0f;
            if (root == null || scenery == null) return;
            float nearest = float.PositiveInfinity;
            RaycastHit[] hits = Physics.RaycastAll(new Ray(root.transform.position + Vector3.up * 2f, Vector3.down), 1000f);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.normal.y < 0.5f) continue;
                if (hit.collider.GetComponentInParent<Part>() != null) continue;
                if (!hit.collider.transform.IsChildOf(scenery)) continue;
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    floorHeight = hit.point.y;
                }
            }
        }

        /// <summary>
        /// Writes back each renderer's recorded enabled state and forgets them; renderers destroyed
        /// in the meantime are skipped.
        /// </summary>
        private void RestoreRenderers()
        {
            foreach (KeyValuePair<Renderer, bool> item in originalRenderers)
            {
                if (item.Key != null) item.Key.enabled = item.Value;
            }
            originalRenderers.Clear();
        }

        /// <summary>
        /// Applies a change to the shadow-removal preference: with it off, the unlit copies and
        /// fill light are torn down, then shadows are either removed or restored to match.
        /// </summary>
        internal void ApplyViewportLightingPreference()
        {
            if (!EditorPreferences.ViewportShadowRemoval) ReleaseViewportSurfaces();
            RefreshViewportShadows();
        }

        /// <summary>
        /// With the viewport on and shadow removal preferred, every loaded light casting shadows
        /// has its type recorded and set to none, and the facility shadow plane is hidden. In any
        /// other state, everything is restored instead.
        /// </summary>
        private void RefreshViewportShadows()
        {
            if (!Enabled || !EditorPreferences.ViewportShadowRemoval)
            {
                RestoreViewportShadows();
                return;
            }

            Light[] lights = FindObjectsOfType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light != null && light.shadows != LightShadows.None)
                {
                    // Lights already at none are skipped, so a recorded type is never overwritten
                    // by none; a light whose shadows were switched back on elsewhere is recorded
                    // again with its new type.
                    originalShadows[light] = light.shadows;
                    light.shadows = LightShadows.None;
                }
            }
            // Once found, the plane is simply kept hidden; the name search below runs only until a
            // matching plane has been found.
            if (viewportShadowPlane != null)
            {
                viewportShadowPlane.enabled = false;
                return;
            }

            GameObject plane = GameObject.Find("ShadowPlane");
            if (plane == null) return;
            Renderer renderer = plane.GetComponent<Renderer>();
            if (!SceneryRenderer(renderer) || !IsFacilityShadowPlane(renderer)) return;
            viewportShadowPlane = renderer;
            viewportShadowPlaneEnabled = renderer.enabled;
            renderer.enabled = false;
        }

        /// <summary>
        /// Restores a light only if its shadows are still none, so a type set by other code in the
        /// meantime is left as it is.
        /// </summary>
        private void RestoreViewportShadows()
        {
            foreach (KeyValuePair<Light, LightShadows> item in originalShadows)
            {
                if (item.Key != null && item.Key.shadows == LightShadows.None)
                    item.Key.shadows = item.Value;
            }
            originalShadows.Clear();
            if (viewportShadowPlane != null) viewportShadowPlane.enabled = viewportShadowPlaneEnabled;
            viewportShadowPlane = null;
        }

        /// <summary>
        /// Undoes every visual change outside the orthographic view. Clearing scenery and floorRoot
        /// makes the next enable rescan and measure the floor again.
        /// </summary>
        private void RestoreVisualEnvironment()
        {
            ReleaseViewportSurfaces();
            RestoreViewportShadows();
            RestoreRenderers();
            scenery = null;
            floorRoot = null;
            foreach (KeyValuePair<Camera, CameraState> item in originalCameras)
            {
                if (item.Key == null) continue;
                item.Key.clearFlags = item.Value.clear;
                item.Key.backgroundColor = item.Value.background;
            }
            originalCameras.Clear();
        }

        /// <summary>
        /// Gives up the audio ownership and writes back each tracked source's mute state; sources
        /// destroyed in the meantime are skipped.
        /// </summary>
        private void RestoreAudio()
        {
            audioActive = false;
            if (active == this) active = null;
            foreach (KeyValuePair<AudioSource, bool> item in originalAudio)
                if (item.Key != null) item.Key.mute = item.Value;
            originalAudio.Clear();
        }

        /// <summary>
        /// Silence is wanted in the editor scene while not leaving, when the viewport is on or when
        /// the SPH noise-reduction option applies. For example, editor true, SPH true, viewport
        /// false, noise true and leaving false gives true; the same with SPH false gives false.
        /// </summary>
        public static bool ShouldSilence(bool isEditor, bool sph, bool viewport, bool noise, bool leaving)
        {
            return isEditor && !leaving && (viewport || (sph && noise));
        }

        /// <summary>
        /// A disabled or inactive component counts as leaving, so its audio changes are dropped.
        /// </summary>
        private bool WantsAudioSilence()
        {
            return ShouldSilence(HighLogic.LoadedScene == GameScenes.EDITOR, EditorDriver.editorFacility == EditorFacility.SPH,
                Enabled, EditorPreferences.SphNoiseReduction, leavingEditor || !isActiveAndEnabled);
        }

        /// <summary>
        /// Runs each LateUpdate and before each editor camera. When silence is not wanted, muting
        /// is undone and the failure flag is cleared so a later attempt may retry. Otherwise the
        /// patches are installed once, this instance becomes the active filter, and every loaded
        /// source is tracked again so new sources are muted too.
        /// </summary>
        private void UpdateAudioState()
        {
            if (!WantsAudioSilence())
            {
                audioFailureReported = false;
                if (audioActive || originalAudio.Count > 0) RestoreAudio();
                return;
            }
            if (audioFailureReported) return;
            // A failed install restores audio and shows a message to the user once, instead of
            // throwing from the frame loop.
            try { InstallAudioFilter(); }
            catch (Exception)
            {
                audioFailureReported = true;
                RestoreAudio();
                Ui.Message("뷰포트 소리 필터를 준비하지 못했습니다.");
                return;
            }
            audioActive = true;
            active = this;
            RefreshAudio();
        }

        /// <summary>
        /// True for exactly the eight editor clip field names that AllowedSelection compares with;
        /// any other name, including null, gives false.
        /// </summary>
        public static bool IsPartSelectionRole(string fieldName)
        {
            return fieldName == "partGrabClip" || fieldName == "partReleaseClip" || fieldName == "attachClip"
                || fieldName == "deletePartClip" || fieldName == "cannotPlaceClip" || fieldName == "tweakGrabClip"
                || fieldName == "tweakReleaseClip" || fieldName == "reRootClip";
        }

        /// <summary>
        /// Sound from a source inside a part is always allowed. The editor's own source may play
        /// only its eight part-handling clips, and any other source, or a null source or clip, is
        /// refused.
        /// </summary>
        private static bool AllowedSelection(AudioSource source, AudioClip clip)
        {
            EditorLogic logic = EditorLogic.fetch;
            if (source == null || clip == null) return false;
            if (source.GetComponentInParent<Part>() != null) return true;
            if (logic == null || EditorAudioField == null) return false;
            AudioSource editor = EditorAudioField.GetValue(logic) as AudioSource;
            return source == editor && (clip == logic.partGrabClip || clip == logic.partReleaseClip
                || clip == logic.attachClip || clip == logic.deletePartClip || clip == logic.cannotPlaceClip
                || clip == logic.tweakGrabClip || clip == logic.tweakReleaseClip || clip == logic.reRootClip);
        }

        /// <summary>
        /// Records a source's mute state the first time it is seen. Sources on parts and the
        /// editor's own source keep that recorded state; every other source is muted.
        /// </summary>
        private void TrackAudio(AudioSource source)
        {
            if (source == null) return;
            bool baseline;
            if (!originalAudio.TryGetValue(source, out baseline))
            {
                baseline = source.mute;
                originalAudio.Add(source, baseline);
            }
            EditorLogic logic = EditorLogic.fetch;
            bool shipSource = source.GetComponentInParent<Part>() != null
                || (logic != null && EditorAudioField != null && source == EditorAudioField.GetValue(logic) as AudioSource);
            source.mute = shipSource ? baseline : true;
        }

        /// <summary>
        /// FindObjectsOfType returns only active objects, so sources that become active later are
        /// caught by the next call.
        /// </summary>
        private void RefreshAudio()
        {
            AudioSource[] sources = FindObjectsOfType<AudioSource>();
            for (int i = 0; i < sources.Length; i++)
            {
                TrackAudio(sources[i]);
            }
        }

        /// <summary>
        /// Harmony prefix for PlayOneShot; Harmony supplies the instance and the first argument,
        /// the clip. Returning false skips the original call, so while silencing only clips passing
        /// AllowedSelection play, and the source is tracked first so its mute state is recorded.
        /// </summary>
        private static bool BeforeOneShot(AudioSource __instance, AudioClip __0)
        {
            if (active == null || !active.audioActive || !active.WantsAudioSilence()) return true;
            active.TrackAudio(__instance);
            return AllowedSelection(__instance, __0);
        }

        /// <summary>
        /// Prefix for the Play, PlayDelayed and PlayScheduled overloads. Only the editor's own
        /// source is filtered by its current clip; other sources play on and are kept muted or
        /// unmuted through TrackAudio.
        /// </summary>
        private static bool BeforePlay(AudioSource __instance)
        {
            if (active == null || !active.audioActive || !active.WantsAudioSilence()) return true;
            active.TrackAudio(__instance);
            EditorLogic logic = EditorLogic.fetch;
            bool editor = logic != null && EditorAudioField != null && __instance == EditorAudioField.GetValue(logic) as AudioSource;
            return !editor || AllowedSelection(__instance, __instance.clip);
        }

        /// <summary>
        /// Patches PlayOneShot(AudioClip, float) and every public Play, PlayDelayed and
        /// PlayScheduled overload. The ready flag is set only after all of them succeed; otherwise
        /// the cause is logged and an InvalidOperationException is thrown for the caller to handle.
        /// </summary>
        private static void InstallAudioFilter()
        {
            if (audioFilterReady) return;
            try
            {
                if (EditorAudioField == null) throw new MissingFieldException(typeof(EditorLogic).FullName, "audioSource");
                Harmony harmony = new Harmony(AudioPatchId);
                MethodInfo oneShot = typeof(AudioSource).GetMethod("PlayOneShot", new[] { typeof(AudioClip), typeof(float) });
                if (oneShot == null) throw new MissingMethodException(typeof(AudioSource).FullName, "PlayOneShot");
                PatchAudio(harmony, oneShot, "BeforeOneShot");
                MethodInfo[] methods = typeof(AudioSource).GetMethods(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name == "Play" || methods[i].Name == "PlayDelayed" || methods[i].Name == "PlayScheduled") PatchAudio(harmony, methods[i], "BeforePlay");
                }
                audioFilterReady = true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CraftHelper] Viewport audio filter: " + exception);
                throw new InvalidOperationException("뷰포트 소리 필터를 준비하지 못했습니다.", exception);
            }
        }

        /// <summary>
        /// Skips a method that already has a prefix under the audio ID, so a repeated install
        /// attempt does not add the prefix twice.
        /// </summary>
        private static void PatchAudio(Harmony harmony, MethodInfo method, string prefix)
        {
            Patches patches = Harmony.GetPatchInfo(method);
            if (patches != null && System.Linq.Enumerable.Any(patches.Prefixes, p => p.owner == AudioPatchId)) return;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(EditorViewport), prefix));
        }

        /// <summary>
        /// Besides bounding zoom, this small value lifts the axis lines just above the grid lines
        /// in AfterCamera.
        /// </summary>
        public const float MinCameraDistance = 0.001f;
        public const float MaxCameraRange = 100000f;
        /// <summary>
        /// Grid spacing for a view distance: one fortieth of the distance, at least 0.1, rounded up
        /// to 1, 2 or 5 times a power of ten. Distance 100 gives 2.5, rounded to 5; distance 3
        /// gives 0.075, raised to 0.1. A non-finite distance gives 1.
        /// </summary>
        public static float GridSpacing(float distance)
        {
            if (float.IsNaN(distance) || float.IsInfinity(distance)) return 1f;
            return RoundGridSpacing(Math.Max(0.1, Math.Abs(distance) / 40.0));
        }

        /// <summary>
        /// Rounds a positive value up to the next step of 1, 2 or 5 times a power of ten. For 0.37,
        /// the power is 0.1 and the normalized value 3.7, so the result is 0.5. Callers always pass
        /// at least 0.00001, which keeps Log10 finite.
        /// </summary>
        private static float RoundGridSpacing(double target)
        {
            double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(target)));
            double normalized = target / magnitude;
            double multiplier = normalized <= 1.0 ? 1.0 : normalized <= 2.0 ? 2.0 : normalized <= 5.0 ? 5.0 : 10.0;
            return (float)(magnitude * multiplier);
        }

        /// <summary>
        /// Restores swapped materials for the camera that swapped them, even when the viewport is
        /// off. The floor grid is drawn only for an active editor camera outside the orthographic
        /// view, centred on the controller pivot, or else the root part, or else the origin at
        /// floor height.
        /// </summary>
        private void AfterCamera(Camera camera)
        {
            if (surfaceCamera == camera) RestoreViewportSurfaces();
            if (!Enabled || orthographicOwner == this || !EditorCamera(camera) || !camera.gameObject.activeInHierarchy) return;

            if (gridMaterial == null)
            {
                // The material is built once, with alpha blending, no culling, no depth writes and
                // a less-or-equal depth test, so the craft hides grid lines behind it.
                Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
                if (shader == null) return;
                gridMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                gridMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                gridMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                gridMaterial.SetInt("_Cull", (int)CullMode.Off);
                gridMaterial.SetInt("_ZWrite", 0);
                gridMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            }

            MonoBehaviour controller = EditorDriver.fetch == null
                ? null
                : EditorDriver.editorFacility == EditorFacility.SPH
                    ? (MonoBehaviour)EditorDriver.fetch.sphCamera
                    : EditorDriver.fetch.vabCamera;
            Vector3 center = controller == null
                ? EditorLogic.RootPart == null ? new Vector3(0f, floorHeight, 0f) : EditorLogic.RootPart.transform.position
                : CameraPivot(controller);
            float spacing;
            float next;
            float blend;
            // ViewportGridMath supplies the spacing, the next spacing and a blend between them
            // from the camera-to-centre distance; the grid reaches 100 times the blended spacing
            // around the camera.
            ViewportGridMath.SpacingBlend(Vector3.Distance(camera.transform.position, center), out spacing, out next, out blend);
            Vector3 fadeCenter = camera.transform.position;
            float range = 100f * Mathf.Lerp(spacing, next, blend);
            // The grid plane sits slightly above the floor height so the lines pass the depth test
            // against the floor itself.
            float y = floorHeight + 0.015f;
            // Push and pop are paired in try/finally, so the GL matrix stack stays balanced even
            // when SetPass fails and the method returns early.
            GL.PushMatrix();
            try
            {
                if (!gridMaterial.SetPass(0)) return;
                GL.LoadProjectionMatrix(camera.projectionMatrix);
                GL.modelview = camera.worldToCameraMatrix;
                GL.Begin(GL.LINES);
                DrawGridSpacing(spacing, blend, range, y, fadeCenter);
                float fadeEnd = range * 0.98f;
                float fadeStart = fadeEnd * 0.3f;
                // The x axis line (red, along z = 0) and the z axis line (blue, along x = 0) span
                // the full range around the camera and fade from 30 to 98 percent of it.
                DrawFadedGridLine(new Vector3(fadeCenter.x - range, y + MinCameraDistance, 0f), new Vector3(fadeCenter.x + range, y + MinCameraDistance, 0f),
                    new Color(0.85f, 0.25f, 0.25f, 0.85f), fadeCenter, fadeStart, fadeEnd);
                DrawFadedGridLine(new Vector3(0f, y + MinCameraDistance, fadeCenter.z - range), new Vector3(0f, y + MinCameraDistance, fadeCenter.z + range),
                    new Color(0.25f, 0.45f, 0.9f, 0.85f), fadeCenter, fadeStart, fadeEnd);
                GL.End();
            }
            finally { GL.PopMatrix(); }
        }

        /// <summary>
        /// Draws lines at whole multiples of spacing on both axes around the camera, reaching at
        /// least 100 spacings. With spacing 1 and range 250, count is 250, giving 501 candidate
        /// indices in each direction.
        /// </summary>
        private static void DrawGridSpacing(float spacing, float blend, float range, float y, Vector3 fadeCenter)
        {
            int originX = Mathf.FloorToInt(fadeCenter.x / spacing);
            int originZ = Mathf.FloorToInt(fadeCenter.z / spacing);
            float extent = Mathf.Max(range, spacing * 100f);
            float minX = fadeCenter.x - extent;
            float maxX = fadeCenter.x + extent;
            float minZ = fadeCenter.z - extent;
            float maxZ = fadeCenter.z + extent;
            float fadeEnd = extent * 0.98f;
            float fadeStart = fadeEnd * 0.3f;
            // Odd-index detail lines fade out within 98 spacings of the camera, shorter than the
            // main extent.
            float detailEnd = 98f * spacing;
            Color major = new Color(0.7f, 0.7f, 0.7f, 0.5f);
            Color minor = new Color(0.57f, 0.57f, 0.57f, 0.3f);
            int count = Mathf.CeilToInt(extent / spacing);
            for (int i = -count; i <= count; i++)
            {
                DrawGridLine(originX + i, true, spacing, blend, y, fadeCenter, minZ, maxZ, fadeStart, fadeEnd, detailEnd, major, minor);
                DrawGridLine(originZ + i, false, spacing, blend, y, fadeCenter, minX, maxX, fadeStart, fadeEnd, detailEnd, major, minor);
            }
        }

        /// <summary>
        /// Index 0 lies on a world axis and is left to the coloured axis lines. Odd indices are
        /// detail lines faded by 1 - blend: at blend 0.5 a minor line's alpha drops from 0.3 to
        /// 0.15. Even indices blend from major every tenth index toward major every twentieth, so
        /// index 10 goes from major to minor colour as blend rises while index 20 stays major.
        /// </summary>
        private static void DrawGridLine(int index, bool vertical, float spacing, float blend, float y, Vector3 center, float start, float end,
            float fadeStart, float fadeEnd, float detailEnd, Color major, Color minor)
        {
            if (index == 0) return;
            bool detail = index % 2 != 0;
            Color color = index % 10 == 0 ? major : minor;
            if (detail)
            {
                color.a *= 1f - blend;
                fadeEnd = detailEnd;
                fadeStart = fadeEnd * 0.3f;
                float across = vertical ? center.z : center.x;
                // A detail line's length is also cut to the detail range around the camera's
                // position along the line.
                start = across - detailEnd;
                end = across + detailEnd;
            }
            else
            {
                color = Color.Lerp(color, index % 20 == 0 ? major : minor, blend);
            }
            float position = index * spacing;
            // Lines that are fully transparent, or farther from the camera than the fade end
            // across the line, are skipped without emitting vertices.
            if (color.a <= 0f || Mathf.Abs(position - (vertical ? center.x : center.z)) >= fadeEnd) return;
            DrawFadedGridLine(
                vertical ? new Vector3(position, y, start) : new Vector3(start, y, position),
                vertical ? new Vector3(position, y, end) : new Vector3(end, y, position),
                color, center, fadeStart, fadeEnd);
        }

        /// <summary>
        /// Splits the line into 24 segments with their own alpha values, so the radial fade around
        /// the camera is approximated along straight lines. Segments with both ends at zero alpha
        /// are left out. It must be called between GL.Begin(GL.LINES) and GL.End, since it emits
        /// vertex pairs.
        /// </summary>
        private static void DrawFadedGridLine(Vector3 start, Vector3 end, Color color, Vector3 center, float fadeStart, float fadeEnd)
        {
            Vector3 previous = start;
            float previousAlpha = GridAlpha(previous, center, fadeStart, fadeEnd);
            for (int i = 1; i <= 24; i++)
            {
                Vector3 point = Vector3.Lerp(start, end, i / 24f);
                float alpha = GridAlpha(point, center, fadeStart, fadeEnd);
                if (previousAlpha > 0f || alpha > 0f)
                {
                    GL.Color(new Color(color.r, color.g, color.b, color.a * previousAlpha));
                    GL.Vertex(previous);
                    GL.Color(new Color(color.r, color.g, color.b, color.a * alpha));
                    GL.Vertex(point);
                }
                previous = point;
                previousAlpha = alpha;
            }
        }

        /// <summary>
        /// Horizontal distance from the fade centre, worked out in double precision, converted to
        /// opacity by ViewportGridMath between fadeStart and fadeEnd.
        /// </summary>
        private static float GridAlpha(Vector3 point, Vector3 center, float fadeStart, float fadeEnd)
        {
            double dx = (double)point.x - center.x;
            double dz = (double)point.z - center.z;
            return ViewportGridMath.Opacity((float)Math.Sqrt(dx * dx + dz * dz), fadeStart, fadeEnd);
        }

        /// <summary>
        /// Camera controller for the active facility: SPH for the spaceplane hangar, VAB otherwise;
        /// null without an editor driver.
        /// </summary>
        private static MonoBehaviour CurrentCameraController()
        {
            if (EditorDriver.fetch == null) return null;
            return EditorDriver.editorFacility == EditorFacility.SPH
                ? EditorDriver.fetch.sphCamera
                : (MonoBehaviour)EditorDriver.fetch.vabCamera;
        }

        /// <summary>
        /// Prefers the editor logic's camera and falls back to Camera.main.
        /// </summary>
        private static Camera CurrentEditorCamera()
        {
            EditorLogic logic = EditorLogic.fetch;
            return logic != null && logic.editorCamera != null ? logic.editorCamera : Camera.main;
        }

        /// <summary>
        /// Places the editor camera on an orthographic view along direction. On a first entry it
        /// records the camera's projection state and takes ownership; a second call in the same
        /// context only changes the direction and keeps the zoom. Any exception exits the view and
        /// returns false.
        /// </summary>
        private bool EnterOrthographic(Vector3 direction)
        {
            MonoBehaviour controller = CurrentCameraController();
            Camera camera = CurrentEditorCamera();
            if (controller == null || camera == null) return false;
            FieldInfo pivotField = CameraField(controller, "pivot");
            GameObject pivot = pivotField == null ? null : pivotField.GetValue(controller) as GameObject;
            if (pivot == null) return false;
            try
            {
                Vector2 angles = EditorAxisMath.OrbitAngles(direction);
                // The heading from OrbitAngles turns about world up and the pitch about world
                // right, both converted from radians.
                Quaternion rotation = Quaternion.AngleAxis(angles.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(angles.x * Mathf.Rad2Deg, Vector3.right);
                Part root = EditorLogic.RootPart;
                Vector3 center = root == null ? pivot.transform.position : root.transform.position;
                bool current = orthographicOwner == this && OrthographicContextCurrent();
                float distance = Mathf.Max(MinCameraDistance, CameraValue(controller, "distance", 10f));
                // Entering from perspective keeps the framed height: half-height is distance times
                // tan(fov / 2), so distance 10 and a 60° field of view give about 5.77.
                float size = current
                    ? orthographicSize
                    : camera.orthographic ? camera.orthographicSize : distance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float depth = ViewDepth(root, center, rotation * Vector3.forward, distance);
                // The native camera Update patch must be in place before ownership is taken, or
                // the native controller would keep driving the camera.
                InstallCameraInput();
                if (!current)
                {
                    // Another instance that owns the view restores its own camera first.
                    if (orthographicOwner != null) orthographicOwner.ExitOrthographic(false);
                    orthographicCamera = camera;
                    originalOrthographic = camera.orthographic;
                    originalOrthographicSize = camera.orthographicSize;
                    cameraOffset = camera.GetComponent<CameraOffCenter>();
                    originalOffsetEnabled = cameraOffset != null && cameraOffset.enabled;
                    // Records whether the camera had an explicit projection matrix, so
                    // ExitOrthographic knows whether to write the saved matrix back or reset it.
                    originalProjectionExplicit = ProjectionMode == null
                        ? originalOffsetEnabled
                        : Convert.ToInt32(ProjectionMode.GetValue(camera, null)) == 0;
                    if (originalProjectionExplicit) originalProjection = camera.projectionMatrix;
                    orthographicOwner = this;
                    // The off-centre component is disabled while the view is orthographic; its
                    // original enabled state is written back on exit.
                    if (originalOffsetEnabled) cameraOffset.enabled = false;
                }
                orthographicCamera = camera;
                orthographicController = controller;
                orthographicPivot = pivot.transform;
                orthographicRoot = root;
                orthographicAngles = angles;
                orthographicRotation = rotation;
                orthographicCenter = blueprintOrigin = center;
                orthographicDistance = depth;
                orthographicSize = Mathf.Clamp(size, MinCameraDistance, MaxCameraRange);
                draggingCamera = false;
                PositionOrthographicCamera();
                // Clears any explicit matrix so Unity builds the projection from the orthographic
                // size just set.
                camera.ResetProjectionMatrix();
                // A forced scan hides crew and props and applies the orthographic background
                // colour at once.
                RefreshEnvironment(true);
                return true;
            }
            catch (Exception exception)
            {
                ExitOrthographic(false);
                Debug.LogWarning("[CraftHelper] Orthographic view: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns how far back from center the camera must sit along forward to stay in front of
        /// every enabled renderer of the craft, plus 2 m, and never less than distance. For forward
        /// (0, 0, 1), center at the origin and one box centred at z = -3 with z extent 1, the depth
        /// is 3 + 1 = 4, so the result is at least 6.
        /// </summary>
        private static float ViewDepth(Part root, Vector3 center, Vector3 forward, float distance)
        {
            if (root == null) return distance;
            Vector3 absolute = new Vector3(Mathf.Abs(forward.x), Mathf.Abs(forward.y), Mathf.Abs(forward.z));
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled) continue;
                Bounds bounds = renderer.bounds;
                // Centre offset along the view axis plus the box extents projected on that axis
                // gives the farthest point of the box behind center.
                float depth = Vector3.Dot(center - bounds.center, forward) + Vector3.Dot(bounds.extents, absolute);
                if (!float.IsNaN(depth) && !float.IsInfinity(depth)) distance = Mathf.Max(distance, depth + 2f);
            }
            return distance;
        }

        /// <summary>
        /// The axis view stays valid only while the viewport is on in the editor and the same root
        /// part, controller, camera and pivot are still current; any change ends it.
        /// </summary>
        private bool OrthographicContextCurrent()
        {
            return Enabled
                && !leavingEditor
                && HighLogic.LoadedSceneIsEditor
                && orthographicRoot == EditorLogic.RootPart
                && orthographicController != null
                && orthographicController == CurrentCameraController()
                && orthographicCamera != null
                && orthographicCamera == CurrentEditorCamera()
                && orthographicPivot != null;
        }

        private void PositionOrthographicCamera()
        {
            // The pivot is moved with the camera so the native controller's pivot stays on the
            // view centre.
            orthographicPivot.SetPositionAndRotation(orthographicCenter, orthographicRotation);
            orthographicCamera.transform.SetPositionAndRotation(orthographicCenter - orthographicRotation * Vector3.forward * orthographicDistance, orthographicRotation);
            orthographicCamera.orthographic = true;
            orthographicCamera.orthographicSize = orthographicSize;
        }

        /// <summary>
        /// Returns direction negated when it points, within a dot product of 0.9999, from the view
        /// centre toward the orthographic camera; otherwise it is returned unchanged.
        /// </summary>
        internal Vector3 GizmoAxisDirection(Vector3 direction)
        {
            if (orthographicOwner == this && Vector3.Dot(orthographicRotation * Vector3.back, direction) > 0.9999f) return -direction;
            return direction;
        }

        /// <summary>
        /// Undoes the axis view in reverse: removes the blueprint buffer, unhides props and lights,
        /// and restores the projection state and off-centre component. If resumeOrbit is true, the
        /// native controller is then placed to continue from the same view. Only the owning
        /// instance acts.
        /// </summary>
        private void ExitOrthographic(bool resumeOrbit)
        {
            if (orthographicOwner != this) return;
            orthographicOwner = null;
            draggingCamera = false;
            RemoveBlueprintCommands();
            foreach (KeyValuePair<Renderer, bool> item in orthographicScenery)
            {
                if (item.Key != null) item.Key.forceRenderingOff = item.Value;
            }
            orthographicScenery.Clear();
            foreach (KeyValuePair<Light, int> item in orthographicVehicleLights)
            {
                if (item.Key != null) item.Key.cullingMask = item.Value;
            }
            orthographicVehicleLights.Clear();
            orthographicCrew.Clear();
            if (orthographicCamera != null)
            {
                orthographicCamera.orthographic = originalOrthographic;
                orthographicCamera.orthographicSize = originalOrthographicSize;
                // With an explicit matrix saved on entry it is written back; otherwise Unity
                // rebuilds the projection from the restored settings.
                if (originalProjectionExplicit) orthographicCamera.projectionMatrix = originalProjection;
                else orthographicCamera.ResetProjectionMatrix();
            }
            if (cameraOffset != null) cameraOffset.enabled = originalOffsetEnabled;
            cameraOffset = null;
            // Resuming orbit needs the controller, camera and pivot references, so it runs before
            // they are cleared below.
            if (resumeOrbit && orthographicController != null && orthographicCamera != null && orthographicPivot != null) ResumeNativeOrbit();
            orthographicCamera = null;
            orthographicController = null;
            orthographicPivot = null;
            orthographicRoot = null;
        }

        /// <summary>
        /// Copies the axis view into the native controller's fields. The distance is chosen so the
        /// perspective frustum frames the same height: size 5.77 with a 60° field of view gives
        /// about 10, clamped to the camera range. Pitch, heading, scroll height, target rotation
        /// and position are set, the offset is zeroed, and the camera is placed at that distance.
        /// </summary>
        private void ResumeNativeOrbit()
        {
            MonoBehaviour controller = orthographicController;
            float tangent = Mathf.Tan(orthographicCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float distance = Mathf.Clamp(orthographicSize / Mathf.Max(MinCameraDistance, tangent), MinCameraDistance, MaxCameraRange);
            SetCameraValue(controller, "distance", distance);
            SetCameraValue(controller, "camPitch", orthographicAngles.x);
            SetCameraValue(controller, "camHdg", orthographicAngles.y);
            SetCameraValue(controller, "scrollHeight", orthographicCenter.y);
            SetCameraValue(controller, "clampedScrollHeight", orthographicCenter.y);
            FieldInfo rotationField = CameraField(controller, "endRot");
            if (rotationField != null) rotationField.SetValue(controller, orthographicRotation);
            FieldInfo targetField = CameraField(controller, "endPos");
            if (targetField != null) targetField.SetValue(controller, orthographicCenter);
            FieldInfo offsetField = CameraField(controller, "offset");
            if (offsetField != null) offsetField.SetValue(controller, Vector3.zero);
            orthographicCamera.transform.position = orthographicCenter - orthographicRotation * Vector3.forward * distance;
        }

        /// <summary>
        /// Patches both camera controllers' Update with the ownership prefix and the pointer
        /// transpiler. The installed flag is set only after both succeed; on any failure every
        /// patch under the camera ID is removed and the exception is rethrown.
        /// </summary>
        internal static void InstallCameraInput()
        {
            if (cameraInputInstalled) return;
            Harmony harmony = new Harmony(CameraPatchId);
            try
            {
                HarmonyMethod prefix = new HarmonyMethod(typeof(EditorViewport), "BeforeNativeCameraUpdate");
                HarmonyMethod transpiler = new HarmonyMethod(typeof(EditorViewport), "RouteNativeCameraPointer");
                Type[] types = { typeof(SPHCamera), typeof(VABCamera) };
                foreach (Type type in types)
                {
                    MethodInfo update = type.GetMethod("Update", InstanceFlags);
                    if (update == null) throw new MissingMethodException(type.FullName, "Update");
                    harmony.Patch(update, prefix: prefix, transpiler: transpiler);
                }
                cameraInputInstalled = true;
            }
            catch
            {
                harmony.UnpatchAll(CameraPatchId);
                throw;
            }
        }

        /// <summary>
        /// Replaces the controllers' own pointer-over-UI test. While the editor UI is hidden, the
        /// pointer never counts as over UI; a null event system also gives false.
        /// </summary>
        private static bool CameraPointerOverUi(EventSystem events)
        {
            return !EditorUiVisibility.Hidden && events != null && events.IsPointerOverGameObject();
        }

        /// <summary>
        /// Harmony prefix on the native camera Update; returning false skips it. Only the
        /// controller owned by the orthographic view is intercepted, and a stale context ends the
        /// view and lets the native Update run.
        /// </summary>
        private static bool BeforeNativeCameraUpdate(MonoBehaviour __instance)
        {
            EditorViewport owner = orthographicOwner;
            if (owner == null || owner.orthographicController != __instance) return true;
            if (!owner.OrthographicContextCurrent())
            {
                owner.ExitOrthographic(false);
                return true;
            }
            return owner.UpdateOrthographicInput();
        }

        /// <summary>
        /// Reads mouse input for the axis view. Right-drag with Shift pans, right-drag without it
        /// past 2 pixels hands back to native orbit, and the wheel zooms. It returns false so the
        /// native Update is skipped, or true after handing back so the native controller runs this
        /// same frame.
        /// </summary>
        private bool UpdateOrthographicInput()
        {
            bool pointerFree = Application.isFocused
                && InputLockManager.IsUnlocked(CameraInputLock)
                && !EditorUiInput.PointerOverUi
                && !CameraPointerOverUi(EventSystem.current);
            Vector2 pointer = Input.mousePosition;
            if (!Application.isFocused || !Input.GetMouseButton(1))
            {
                draggingCamera = false;
            }
            else if (Input.GetMouseButtonDown(1))
            {
                // A drag starts only when the right button goes down over free space, so a press
                // over UI never moves the camera.
                draggingCamera = pointerFree;
                previousPointer = pointer;
                dragDistance = 0f;
            }
            if (draggingCamera)
            {
                Vector2 delta = pointer - previousPointer;
                previousPointer = pointer;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    Vector3 pan = EditorAxisMath.OrthographicPan(orthographicRotation * Vector3.right, orthographicRotation * Vector3.up, delta, orthographicSize, orthographicCamera.pixelHeight);
                    // The pan is applied around blueprintOrigin and its offset limited to
                    // MaxCameraRange.
                    orthographicCenter = blueprintOrigin + Vector3.ClampMagnitude(orthographicCenter + pan - blueprintOrigin, MaxCameraRange);
                    // Panning resets the drag count, so releasing Shift mid-drag does not at once
                    // count the earlier movement toward leaving.
                    dragDistance = 0f;
                }
                else
                {
                    dragDistance += delta.magnitude;
                    if (dragDistance > 2f)
                    {
                        ExitOrthographic(true);
                        return true;
                    }
                }
            }
            if (pointerFree)
            {
                float scroll = Input.mouseScrollDelta.y;
                // Each wheel notch scales the size by 0.85: size 10 becomes 8.5 for +1 and about
                // 11.76 for -1, clamped to the camera range.
                if (scroll != 0f) orthographicSize = Mathf.Clamp(orthographicSize * Mathf.Pow(0.85f, scroll), MinCameraDistance, MaxCameraRange);
            }
            PositionOrthographicCamera();
            return false;
        }

        /// <summary>
        /// Dark and White map to black and white; every other value, including Blueprint, gets the
        /// fixed blue.
        /// </summary>
        private static Color OrthographicColor(OrthographicBackground background)
        {
            if (background == OrthographicBackground.Dark) return Color.black;
            if (background == OrthographicBackground.White) return Color.white;
            return new Color32(100, 134, 238, 255);
        }

        /// <summary>
        /// Hides crew figures that are not inside parts, each once per session, along with the
        /// props and, in the VAB, the truck found under the facility's interior object by name. It
        /// runs on every scan while this instance owns the view.
        /// </summary>
        private void HideOrthographicScenery()
        {
            SpaceCenterCrew[] crew = FindObjectsOfType<SpaceCenterCrew>();
            for (int i = 0; i < crew.Length; i++)
            {
                SpaceCenterCrew member = crew[i];
                if (member.GetComponentInParent<Part>() != null || !orthographicCrew.Add(member)) continue;
                Renderer[] renderers = member.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; j++) HideOrthographicRenderer(renderers[j]);
            }
            bool sph = EditorDriver.editorFacility == EditorFacility.SPH;
            GameObject interior = GameObject.Find(sph ? "SPH_Interior_Geometry" : "VAB_Interior_Geometry");
            if (interior == null) return;
            HideOrthographicVehicles(interior.transform.Find("model_props"));
            if (!sph) HideOrthographicVehicles(interior.transform.Find("model_vab_prop_truck_01"));
        }

        /// <summary>
        /// Hides every renderer under the given prop group and sets each light's culling mask to
        /// zero, so it lights no layer; the masks are recorded once for restoring.
        /// </summary>
        private void HideOrthographicVehicles(Transform vehicles)
        {
            if (vehicles == null || vehicles.GetComponentInParent<Part>() != null) return;
            Renderer[] renderers = vehicles.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) HideOrthographicRenderer(renderers[i]);
            Light[] lights = vehicles.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (orthographicVehicleLights.ContainsKey(light)) continue;
                orthographicVehicleLights.Add(light, light.cullingMask);
                light.cullingMask = 0;
            }
        }

        /// <summary>
        /// Uses forceRenderingOff rather than enabled, which RefreshEnvironment already saves and
        /// restores for scenery, so the two sets of records never overwrite each other. Part, UI
        /// and already recorded renderers are skipped.
        /// </summary>
        private void HideOrthographicRenderer(Renderer renderer)
        {
            if (renderer == null || renderer.GetComponentInParent<Part>() != null || renderer.GetComponentInParent<RectTransform>() != null || orthographicScenery.ContainsKey(renderer)) return;
            orthographicScenery.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }

        /// <summary>
        /// Detaches the buffer from the camera it was added to and releases it; the null check
        /// makes repeated calls harmless.
        /// </summary>
        private void RemoveBlueprintCommands()
        {
            if (blueprintCommands == null) return;
            if (orthographicCamera != null) orthographicCamera.RemoveCommandBuffer(BlueprintEvent, blueprintCommands);
            blueprintCommands.Release();
            blueprintCommands = null;
        }

        /// <summary>
        /// Keeps a line grid behind the craft while the blueprint background is chosen, and removes
        /// it for other backgrounds. The mesh, material and command buffer are created once, and
        /// the mesh is rebuilt only when the view size, position, rotation or depth changes.
        /// </summary>
        private void RefreshOrthographicBackground(Camera camera)
        {
            if (EditorPreferences.OrthoBackground != OrthographicBackground.Blueprint)
            {
                RemoveBlueprintCommands();
                return;
            }
            if (blueprintMaterial == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) return;
                blueprintMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                blueprintMaterial.SetInt("_ZWrite", 0);
                blueprintMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
                blueprintMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                blueprintMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                blueprintMesh = new Mesh { name = "CraftHelper.BlueprintGrid", hideFlags = HideFlags.HideAndDontSave };
                blueprintMesh.MarkDynamic();
            }
            // The half-extents of the orthographic view: size 5 with aspect 1.6 gives (8, 5).
            Vector2 halfSize = new Vector2(camera.orthographicSize * camera.aspect, camera.orthographicSize);
            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            // The grid sits at 99.5 percent of the way to the far plane, behind anything the
            // camera sees, so the depth test lets the craft cover it.
            float depth = Mathf.Lerp(camera.nearClipPlane, camera.farClipPlane, 0.995f);
            if (blueprintCommands != null && blueprintHalfSize == halfSize && blueprintPosition == position && blueprintRotation == rotation && blueprintDepth == depth) return;
            BuildBlueprintGrid(halfSize, position, rotation);
            if (blueprintCommands == null)
            {
                blueprintCommands = new CommandBuffer { name = "CraftHelper Blueprint Grid" };
                // The buffer is attached to the camera only once; later rebuilds just clear and
                // re-record it.
                camera.AddCommandBuffer(BlueprintEvent, blueprintCommands);
            }
            blueprintHalfSize = halfSize;
            blueprintPosition = position;
            blueprintRotation = rotation;
            blueprintDepth = depth;
            blueprintCommands.Clear();
            // The mesh lies in the camera's own plane, so its local x and y are screen right and
            // up at the chosen depth.
            Matrix4x4 matrix = Matrix4x4.TRS(position + rotation * Vector3.forward * depth, rotation, Vector3.one);
            blueprintCommands.DrawMesh(blueprintMesh, matrix, blueprintMaterial, 0, 0);
        }

        /// <summary>
        /// Chooses a spacing from the larger half-extent divided by 32, rounded with
        /// RoundGridSpacing: half-size (8, 5) gives 0.25, rounded to 0.5. The camera's offset from
        /// blueprintOrigin is taken into view space so the lines keep their world positions while
        /// panning.
        /// </summary>
        private void BuildBlueprintGrid(Vector2 halfSize, Vector3 position, Quaternion rotation)
        {
            blueprintVertices.Clear();
            blueprintColors.Clear();
            blueprintIndices.Clear();
            float spacing = RoundGridSpacing(Math.Max(0.00001, Mathf.Max(halfSize.x, halfSize.y) / 32.0));
            Vector3 local = Quaternion.Inverse(rotation) * (position - blueprintOrigin);
            AddBlueprintGridLines(local.x, halfSize.x, halfSize.y, spacing, true);
            AddBlueprintGridLines(local.y, halfSize.y, halfSize.x, spacing, false);
            blueprintMesh.Clear();
            blueprintMesh.SetVertices(blueprintVertices);
            blueprintMesh.SetColors(blueprintColors);
            // The final true recalculates the mesh bounds for the new vertices.
            blueprintMesh.SetIndices(blueprintIndices, MeshTopology.Lines, 0, true, 0);
        }

        /// <summary>
        /// Adds one line per multiple of spacing across [-width, width] in view space. Wrapping the
        /// centre by five spacings keeps the numbers small without shifting the every-fifth
        /// brighter lines. With spacing 0.5, centre 3.7 and width 8, the centre wraps to 1.2, and
        /// indices -13 to 18 give offsets -7.7 to 7.8.
        /// </summary>
        private void AddBlueprintGridLines(float center, float width, float height, float spacing, bool vertical)
        {
            center = (float)(center % (spacing * 5.0));
            int first = Mathf.CeilToInt((center - width) / spacing);
            int last = Mathf.FloorToInt((center + width) / spacing);
            for (int i = first; i <= last; i++)
            {
                float offset = i * spacing - center;
                // Multiples of five, negative ones included since C#'s remainder is then 0, get
                // the brighter alpha.
                Color32 color = new Color32(255, 255, 255, i % 5 == 0 ? (byte)160 : (byte)84);
                blueprintIndices.Add(blueprintVertices.Count);
                blueprintIndices.Add(blueprintVertices.Count + 1);
                blueprintVertices.Add(vertical ? new Vector3(offset, -height, 0f) : new Vector3(-height, offset, 0f));
                blueprintVertices.Add(vertical ? new Vector3(offset, height, 0f) : new Vector3(height, offset, 0f));
                blueprintColors.Add(color);
                blueprintColors.Add(color);
            }
        }

        /// <summary>
        /// Patches the highlighter's renderer grab and its nested renderer-cache constructor so
        /// both read original materials during a swap. The transpiler throws unless it replaces
        /// exactly one material read in each; on failure both patches are removed and the exception
        /// is rethrown for RenderViewportSurfaces to catch.
        /// </summary>
        private static void InstallSurfacePatch()
        {
            if (surfacePatchInstalled) return;
            Harmony harmony = new Harmony(SurfacePatchId);
            try
            {
                Type highlighter = typeof(Highlighting.Highlighter);
                MethodInfo grabRenderers = highlighter.GetMethod("GrabRenderers", InstanceFlags);
                Type cacheType = highlighter.GetNestedType("RendererCache", BindingFlags.Public | BindingFlags.NonPublic);
                ConstructorInfo cacheConstructor = cacheType == null
                    ? null
                    : cacheType.GetConstructor(InstanceFlags, null, new[] { typeof(Renderer), typeof(Material), typeof(float), typeof(float) }, null);
                if (grabRenderers == null || cacheConstructor == null) throw new MissingMethodException("KSP highlight renderer cache");
                HarmonyMethod transpiler = new HarmonyMethod(typeof(EditorViewport), "ReadOriginalHighlightMaterials");
                harmony.Patch(grabRenderers, transpiler: transpiler);
                harmony.Patch(cacheConstructor, transpiler: transpiler);
                surfacePatchInstalled = true;
            }
            catch
            {
                harmony.UnpatchAll(SurfacePatchId);
                throw;
            }
        }

        /// <summary>
        /// Called in place of Renderer.material by the patched highlighter. During a swap it
        /// returns the original first-slot material instead of letting Renderer.material clone the
        /// unlit copy.
        /// </summary>
        private static Material OriginalHighlightMaterial(Renderer renderer)
        {
            SurfaceSwap swap;
            if (drawingSurfaces != null && drawingSurfaces.activeSurfaceSwaps.TryGetValue(renderer, out swap)) return swap.Original[0];
            return renderer.material;
        }

        /// <summary>
        /// Returns a copy of the original slots, so the caller cannot change the swap record
        /// through the array.
        /// </summary>
        private static Material[] OriginalHighlightMaterials(Renderer renderer)
        {
            SurfaceSwap swap;
            if (drawingSurfaces != null && drawingSurfaces.activeSurfaceSwaps.TryGetValue(renderer, out swap)) return (Material[])swap.Original.Clone();
            return renderer.sharedMaterials;
        }

        /// <summary>
        /// A newly loaded craft makes every cached copy and renderer list stale, so they are all
        /// dropped.
        /// </summary>
        private void SurfaceCraftLoaded(ShipConstruct ship, KSP.UI.Screens.CraftBrowserDialog.LoadType type)
        {
            ReleaseViewportSurfaces();
        }

        /// <summary>
        /// Runs once per camera render: a non-null surfaceCamera means a swap for some camera is
        /// still pending. The renderer list is refreshed when the root or held part changes, or
        /// every half second. Visible mesh and skinned renderers that are not shadow-only get unlit
        /// copies. Any exception restores the materials and turns the feature off.
        /// </summary>
        private void RenderViewportSurfaces(Camera camera)
        {
            if (surfaceFailure || surfaceCamera != null) return;
            try
            {
                InstallSurfacePatch();
                Part root = EditorLogic.RootPart;
                Part held = EditorLogic.SelectedPart;
                if (root != surfaceRoot || held != heldSurfaceRoot || Time.unscaledTime >= nextSurfaceScan) RefreshViewportSurfaces(root, held);
                surfaceCamera = camera;
                // Set before any swap so the highlighter lookups find the swaps recorded below.
                drawingSurfaces = this;
                LightFairingSurfaces(camera);
                foreach (Renderer renderer in surfaceRenderers)
                {
                    if (renderer == null || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy
                        || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) SwapSurfaceMaterials(renderer);
                }
            }
            catch (Exception exception)
            {
                RestoreViewportSurfaces();
                surfaceFailure = true;
                Debug.LogWarning("[CraftHelper] Viewport surface colors: " + exception);
            }
        }

        /// <summary>
        /// Collects the renderers of the craft, plus the held part when it is not attached under
        /// the root, and drops the ones that keep native materials. Cached copies whose source was
        /// destroyed or that have not been used for 120 frames are freed at the same time.
        /// </summary>
        private void RefreshViewportSurfaces(Part root, Part held)
        {
            surfaceRoot = root;
            heldSurfaceRoot = held;
            nextSurfaceScan = Time.unscaledTime + 0.5f;
            surfaceRenderers.Clear();
            heldSurfaceRenderers.Clear();
            shroudTransforms.Clear();
            if (root != null)
            {
                root.GetComponentsInChildren<Renderer>(true, surfaceRenderers);
                CollectShroudTransforms(root);
            }
            if (held != null && (root == null || !held.transform.IsChildOf(root.transform)))
            {
                held.GetComponentsInChildren<Renderer>(true, heldSurfaceRenderers);
                surfaceRenderers.AddRange(heldSurfaceRenderers);
                CollectShroudTransforms(held);
            }
            // Cleared before RemoveAll because the predicate fills this list with fairing
            // renderers as a side effect.
            fairingSurfaceRenderers.Clear();
            surfaceRenderers.RemoveAll(UsesNativeSurfaceRendering);
            foreach (KeyValuePair<Material, SurfaceMaterial> item in surfaceMaterials)
            {
                if (item.Key == null || Time.frameCount - item.Value.LastFrame > 120) unusedSurfaceMaterials.Add(item.Key);
            }
            foreach (Material material in unusedSurfaceMaterials)
            {
                Destroy(surfaceMaterials[material].Display);
                surfaceMaterials.Remove(material);
            }
            unusedSurfaceMaterials.Clear();
        }

        /// <summary>
        /// Adds each jettison module's transform and every model transform named in its
        /// comma-separated jettisonName list to the shroud set; blank names are skipped.
        /// </summary>
        private void CollectShroudTransforms(Part root)
        {
            shroudModules.Clear();
            root.GetComponentsInChildren<ModuleJettison>(true, shroudModules);
            foreach (ModuleJettison module in shroudModules)
            {
                if (module == null || module.part == null) continue;
                if (module.jettisonTransform != null) shroudTransforms.Add(module.jettisonTransform);
                if (string.IsNullOrEmpty(module.jettisonName)) continue;
                foreach (string entry in module.jettisonName.Split(','))
                {
                    string modelName = entry.Trim();
                    if (modelName.Length == 0) continue;
                    foreach (Transform shroud in module.part.FindModelTransforms(modelName))
                    {
                        if (shroud != null) shroudTransforms.Add(shroud);
                    }
                }
            }
            shroudModules.Clear();
        }

        /// <summary>
        /// Keeps native materials on procedural fairing parts, which are recorded for the fill
        /// light, and on renderers under a shroud transform, found by walking up to the owning
        /// part. Renderers outside any part are swapped.
        /// </summary>
        private bool UsesNativeSurfaceRendering(Renderer renderer)
        {
            Part part = renderer == null ? null : renderer.GetComponentInParent<Part>();
            if (part == null) return false;
            if (part.FindModuleImplementing<ModuleProceduralFairing>() != null)
            {
                fairingSurfaceRenderers.Add(renderer);
                return true;
            }
            if (shroudTransforms.Count != 0)
            {
                for (Transform current = renderer.transform; current != null && current != part.transform; current = current.parent)
                {
                    if (shroudTransforms.Contains(current)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lights the fairings with an unshadowed directional fill that points along the camera's
        /// view, limited to the layers of visible fairing renderers that the camera also renders.
        /// Layers 0 and 2 give mask 5, and if the camera skips layer 2 the light affects layer 0
        /// only. RestoreViewportSurfaces switches the light off again.
        /// </summary>
        private void LightFairingSurfaces(Camera camera)
        {
            int layers = 0;
            foreach (Renderer renderer in fairingSurfaceRenderers)
            {
                if (renderer != null && renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy)
                    layers |= 1 << renderer.gameObject.layer;
            }
            layers &= camera.cullingMask;
            if (layers == 0) return;
            if (fairingFill == null)
            {
                GameObject fill = new GameObject("CraftHelper.ViewportFairingFill") { hideFlags = HideFlags.HideAndDontSave };
                fill.transform.SetParent(transform, false);
                fairingFill = fill.AddComponent<Light>();
                fairingFill.type = LightType.Directional;
                fairingFill.color = Color.white;
                fairingFill.intensity = 0.75f;
                fairingFill.shadows = LightShadows.None;
                fairingFill.renderMode = LightRenderMode.ForcePixel;
            }
            fairingFill.transform.rotation = camera.transform.rotation;
            fairingFill.cullingMask = layers;
            fairingFill.enabled = true;
        }

        /// <summary>
        /// Replaces each material slot of the renderer with its unlit copy, through a pooled swap
        /// record that keeps the original and display arrays. The arrays are reallocated only when
        /// the slot count changes. A renderer whose slots would all stay the same does not use up a
        /// pool entry and is left untouched.
        /// </summary>
        private void SwapSurfaceMaterials(Renderer renderer)
        {
            renderer.GetSharedMaterials(surfaceSlots);
            if (surfaceSlots.Count == 0) return;
            if (surfaceSwapCount == surfaceSwaps.Count) surfaceSwaps.Add(new SurfaceSwap());
            SurfaceSwap swap = surfaceSwaps[surfaceSwapCount];
            if (swap.Original == null || swap.Original.Length != surfaceSlots.Count)
            {
                swap.Original = new Material[surfaceSlots.Count];
                swap.Display = new Material[surfaceSlots.Count];
            }
            bool changed = false;
            for (int i = 0; i < surfaceSlots.Count; i++)
            {
                Material original = surfaceSlots[i];
                Material display = UnlitSurfaceMaterial(original);
                swap.Original[i] = original;
                swap.Display[i] = display;
                changed |= display != original;
            }
            if (!changed) return;
            swap.Renderer = renderer;
            surfaceSwapCount++;
            // Recorded per renderer so the highlighter lookups can return the originals while the
            // swap is on screen.
            activeSurfaceSwaps[renderer] = swap;
            renderer.sharedMaterials = swap.Display;
        }

        /// <summary>
        /// Returns the cached unlit copy of a material, or the source itself when no copy applies.
        /// The first use in a frame copies the source's current properties again; later uses in the
        /// same frame reuse them. A new shader or render queue on the source rebuilds the copy.
        /// </summary>
        private Material UnlitSurfaceMaterial(Material source)
        {
            if (source == null) return source;
            SurfaceMaterial entry;
            surfaceMaterials.TryGetValue(source, out entry);
            int frame = Time.frameCount;
            if (entry != null && entry.LastFrame == frame) return entry.Display != null ? entry.Display : source;
            Shader shader = source.shader;
            if (shader == null) return source;
            int queue = source.renderQueue;
            if (entry == null || entry.SourceShader != shader || entry.RenderQueue != queue)
            {
                if (entry != null) Destroy(entry.Display);
                Shader unlit = SurfaceShader(source, shader.name, queue);
                // A null copy is cached too, so materials that keep their own shader are not
                // checked again each frame.
                Material created = unlit == null || unlit == shader ? null : new Material(unlit) { hideFlags = HideFlags.HideAndDontSave };
                if (created != null) created.name = SurfaceMaterialPrefix + created.GetInstanceID();
                // LastFrame starts at -1, so the properties are copied on the first use.
                entry = new SurfaceMaterial { SourceShader = shader, Display = created, RenderQueue = queue, LastFrame = -1 };
                surfaceMaterials[source] = entry;
            }
            Material display = entry.Display;
            if (display != null)
            {
                display.CopyPropertiesFromMaterial(source);
                display.renderQueue = queue;
                // Colour and cutoff are carried over under the property names the replacement
                // shaders use when the source uses different ones.
                if (!source.HasProperty("_Color") && source.HasProperty("_MainColor")) display.SetColor("_Color", source.GetColor("_MainColor"));
                if (display.HasProperty("_CutOff") && source.HasProperty("_Cutoff")) display.SetFloat("_CutOff", source.GetFloat("_Cutoff"));
            }
            entry.LastFrame = frame;
            return display != null ? display : source;
        }

        /// <summary>
        /// Picks the unlit shader for a material, or null to keep it. Null is returned for
        /// materials without a main texture, with back, specular, cutoff-map or decal textures,
        /// with a queue over 3000, already unlit, outside the game, Legacy and Standard shader
        /// families, or with FX, particle, mask or decal names. Queue 2450 or a cutout tag gives
        /// the cutout shader, queue 3000 or a transparent tag the transparent one, and the rest the
        /// opaque one.
        /// </summary>
        private Shader SurfaceShader(Material source, string name, int queue)
        {
            if (!source.HasProperty("_MainTex") || source.HasProperty("_BackTex") || source.HasProperty("_SpecMap") || source.HasProperty("_CutoffMap")
                || source.HasProperty("_DecalTex") || queue > 3000 || name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            if (!name.StartsWith("KSP/", StringComparison.Ordinal) && !name.StartsWith("Legacy Shaders/", StringComparison.Ordinal)
                && name != "Standard" && name != "Standard (Specular setup)") return null;
            if (name.StartsWith("KSP/FX/", StringComparison.Ordinal) || name.StartsWith("KSP/Particles/", StringComparison.Ordinal)
                || name.IndexOf("Mask", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            string renderType = source.GetTag("RenderType", false);
            if (renderType == "TransparentCutout" || (queue >= 2450 && queue < 2500))
                return cutoutSurface != null ? cutoutSurface : (cutoutSurface = Shader.Find(CutoutSurfaceShader));
            if (renderType == "Transparent" || queue >= 3000)
                return transparentSurface != null ? transparentSurface : (transparentSurface = Shader.Find(TransparentSurfaceShader));
            return opaqueSurface != null ? opaqueSurface : (opaqueSurface = Shader.Find(OpaqueSurfaceShader));
        }

        /// <summary>
        /// Puts back the original materials of every swap in use and clears the drawing markers. A
        /// slot is restored only if it still holds the unlit copy, or a Renderer.material clone of
        /// it; slots that other code has changed meanwhile are kept. With three slots and slot 1
        /// replaced elsewhere, slots 0 and 2 are restored and slot 1 is left as it is.
        /// </summary>
        private void RestoreViewportSurfaces()
        {
            if (fairingFill != null) fairingFill.enabled = false;
            surfaceCamera = null;
            if (drawingSurfaces == this) drawingSurfaces = null;
            for (int i = 0; i < surfaceSwapCount; i++)
            {
                SurfaceSwap swap = surfaceSwaps[i];
                Renderer renderer = swap.Renderer;
                swap.Renderer = null;
                if (renderer == null) continue;
                renderer.GetSharedMaterials(surfaceSlots);
                bool untouched = surfaceSlots.Count == swap.Display.Length;
                bool restored = false;
                for (int slot = 0; slot < Math.Min(surfaceSlots.Count, swap.Display.Length); slot++)
                {
                    Material current = surfaceSlots[slot];
                    if (current != swap.Display[slot])
                    {
                        untouched = false;
                        if (!IsViewportMaterialCopy(current, swap.Display[slot])) continue;
                    }
                    if (swap.Display[slot] == swap.Original[slot]) continue;
                    surfaceSlots[slot] = swap.Original[slot];
                    restored = true;
                }
                // When every slot still matched, the stored original array is assigned as is;
                // otherwise the patched list is copied out.
                if (restored) renderer.sharedMaterials = untouched ? swap.Original : surfaceSlots.ToArray();
            }
            surfaceSwapCount = 0;
            activeSurfaceSwaps.Clear();
        }

        /// <summary>
        /// Recognises either the copy itself or the clone that Renderer.material makes of it, which
        /// Unity names with " (Instance)" added. The shader must match and the name must carry the
        /// viewport prefix.
        /// </summary>
        private static bool IsViewportMaterialCopy(Material current, Material display)
        {
            if (current == null || display == null || current.shader != display.shader) return false;
            string displayName = display.name;
            return displayName.StartsWith(SurfaceMaterialPrefix, StringComparison.Ordinal)
                && (current.name == displayName || current.name == displayName + " (Instance)");
        }

        /// <summary>
        /// Full teardown of the surface feature: restores materials, destroys the fill light and
        /// every cached copy, and clears all lists. Resetting the scan time and the failure flag
        /// lets the next render rebuild from scratch and retry after an earlier failure.
        /// </summary>
        private void ReleaseViewportSurfaces()
        {
            RestoreViewportSurfaces();
            if (fairingFill != null) Destroy(fairingFill.gameObject);
            fairingFill = null;
            foreach (SurfaceMaterial entry in surfaceMaterials.Values) Destroy(entry.Display);
            surfaceMaterials.Clear();
            surfaceSwaps.Clear();
            surfaceRenderers.Clear();
            heldSurfaceRenderers.Clear();
            fairingSurfaceRenderers.Clear();
            shroudModules.Clear();
            shroudTransforms.Clear();
            surfaceSlots.Clear();
            surfaceRoot = null;
            heldSurfaceRoot = null;
            nextSurfaceScan = 0f;
            surfaceFailure = false;
        }

        /// <summary>
        /// Transpiler for the native camera Update. Each virtual call to
        /// EventSystem.IsPointerOverGameObject() becomes a static call to CameraPointerOverUi,
        /// which takes the same event system from the stack as its argument, so the stack shape
        /// does not change.
        /// </summary>
        private static IEnumerable<CodeInstruction> RouteNativeCameraPointer(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo pointerOverObject = typeof(EventSystem).GetMethod("IsPointerOverGameObject", Type.EmptyTypes);
            MethodInfo pointerOverUi = typeof(EditorViewport).GetMethod("CameraPointerOverUi", BindingFlags.Static | BindingFlags.NonPublic);
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Callvirt && object.Equals(instruction.operand, pointerOverObject))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = pointerOverUi;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Transpiler that turns Renderer.material and Renderer.sharedMaterials getter calls into
        /// the static original-material lookups, with the renderer on the stack passed as their
        /// argument. The check after the loop throws unless exactly one read was replaced in the
        /// method being patched, so Harmony rejects the patch when the method body differs.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReadOriginalHighlightMaterials(IEnumerable<CodeInstruction> instructions)
        {
            Type rendererType = typeof(Renderer);
            MethodInfo materialGetter = rendererType.GetProperty("material").GetGetMethod();
            MethodInfo sharedMaterialsGetter = rendererType.GetProperty("sharedMaterials").GetGetMethod();
            Type viewportType = typeof(EditorViewport);
            MethodInfo originalMaterial = viewportType.GetMethod("OriginalHighlightMaterial", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo originalMaterials = viewportType.GetMethod("OriginalHighlightMaterials", BindingFlags.Static | BindingFlags.NonPublic);
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Callvirt)
                {
                    MethodInfo replacement = object.Equals(instruction.operand, materialGetter)
                        ? originalMaterial
                        : object.Equals(instruction.operand, sharedMaterialsGetter) ? originalMaterials : null;
                    if (replacement != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                        replaced++;
                    }
                }
                yield return instruction;
            }
            if (replaced != 1) throw new InvalidOperationException("Expected one native highlight material read, found " + replaced);
        }

        /// <summary>
        /// Clear flags and background colour of a camera as recorded by CaptureCamera.
        /// </summary>
        private sealed class CameraState
        {
            public CameraClearFlags clear;
            public Color background;
        }

        /// <summary>
        /// Original limit values of one camera controller, holding only the field names that
        /// existed on it.
        /// </summary>
        private sealed class ControllerLimits
        {
            public MonoBehaviour controller;
            public readonly Dictionary<string, float> values = new Dictionary<string, float>();
        }

        /// <summary>
        /// Original distance range and offset box of an EditorBounds instance.
        /// </summary>
        private sealed class BoundsLimits
        {
            public float min;
            public float max;
            public Bounds offset;
        }

        /// <summary>
        /// A cached unlit copy together with the source shader and render queue it was built for,
        /// and the frame of its last property copy; Display is null when the source keeps its own
        /// shader.
        /// </summary>
        private sealed class SurfaceMaterial
        {
            public Shader SourceShader;
            public Material Display;
            public int RenderQueue;
            public int LastFrame;
        }

        /// <summary>
        /// Pooled record of one renderer's swap: the renderer, and the original and display
        /// materials slot by slot. Renderer is cleared when the swap is undone.
        /// </summary>
        private sealed class SurfaceSwap
        {
            public Renderer Renderer;
            public Material[] Original;
            public Material[] Display;
        }
    }
}
