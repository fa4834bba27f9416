/*
 * Drives in-editor measuring pins: tape-measure distances, angles and elliptical or stacked
 * circles, each built from marker parts that share a measurement id and a colour index. A Begin
 * method checks the editor state, forces symmetry off and starts a coroutine that spawns a pin
 * into the player's hand. RefreshAfterEditor notices when that pin has been attached and then
 * either spawns the next endpoint or finishes the measurement, building the extra circle handles
 * itself. The same refresh keeps pin groups whole when one pin disappears, snaps Shift-dragged
 * pins, resizes circles from dragged handles, and redraws line renderers and labels only when
 * cached marker state differs. TogglePins moves every pin into a hidden stash and back, with
 * snapshots that stop the work if the craft changes midway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>
    /// Runs ahead of scripts left at the default execution order, so Update and its symmetry
    /// override happen before theirs each frame.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class RulerController : MonoBehaviour
    {
        /// <summary>
        /// Part name looked up in PartLoader for every pin; Spawn also checks it to confirm that
        /// the part now in hand is a pin.
        /// </summary>
        private const string PartName = "CraftSettingsRulerMarker";
        /// <summary>
        /// Reflection handles to non-public editor state: the move gizmo, the gizmo's host
        /// transform, the held part and the symmetry mode saved before node attachment. GetField
        /// returns null when a member is not found, and CurrentMovePart, SnapMoveTool,
        /// CancelIncompletePlacement and ForceSingle check for null before use.
        /// </summary>
        private static readonly FieldInfo OffsetField = typeof(EditorLogic).GetField("gizmoOffset",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo HostField = typeof(EditorGizmos.GizmoOffset).GetField("host",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo SelectedField = typeof(EditorLogic).GetField("selectedPart",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo SymmetryBeforeField = typeof(EditorLogic).GetField("symmetryModeBeforeNodeAttachment",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Used by CompleteAngle, which reads this method's second parameter type at runtime and
        /// builds that attachment object by reflection.
        /// </summary>
        private static readonly MethodInfo AttachPartMethod = typeof(EditorLogic).GetMethod("attachPart",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Set in Start and cleared in OnDestroy; ReserveColorIndex uses it to advance the shared
        /// colour counter.
        /// </summary>
        public static RulerController Active;

        /// <summary>
        /// One LineRenderer per segment key, made of the measurement id plus a suffix;
        /// DrawMeasurements destroys the entries whose key was not drawn in its latest pass.
        /// </summary>
        private readonly Dictionary<string, LineRenderer> lines = new Dictionary<string, LineRenderer>();
        /// <summary>
        /// Screen labels, rebuilt by DrawMeasurements and drawn in OnGUI.
        /// </summary>
        private readonly List<Label> labels = new List<Label>();
        /// <summary>
        /// Pins spawned by the current placement, removed together if the placement is cancelled.
        /// </summary>
        private readonly List<Part> incompletePins = new List<Part>();
        /// <summary>
        /// Colour index mapped to the pin parts of that group seen at the last CheckMissingPins
        /// pass; a group that later loses one of these pins is deleted whole.
        /// </summary>
        private readonly Dictionary<int, HashSet<Part>> trackedColors = new Dictionary<int, HashSet<Part>>();
        /// <summary>
        /// Colour groups in which MarkerDestroyed saw a tracked pin destroyed; emptied after each
        /// check.
        /// </summary>
        private readonly HashSet<int> destroyedColors = new HashSet<int>();
        /// <summary>
        /// Ship part list from the last membership check, kept both in order and as a set, for
        /// CheckMissingPinsIfChanged and IsLiveMeasurementPart.
        /// </summary>
        private readonly List<Part> membershipParts = new List<Part>();
        private readonly HashSet<Part> membershipPresent = new HashSet<Part>();
        /// <summary>
        /// Per-marker snapshots that let the two refresh paths skip work: membership ones for
        /// missing-pin checks, display ones for redraws.
        /// </summary>
        private readonly List<MembershipState> membershipMarkers = new List<MembershipState>();
        private readonly List<DisplayState> displayMarkers = new List<DisplayState>();

        /// <summary>
        /// Circle drag state: the pin being dragged, the section radii when the drag began, where
        /// the pin was last laid out, and whether the drag changed anything. Release uses these to
        /// snap the pin back and commit one ship change.
        /// </summary>
        private bool circleMode;
        private Part circleMoving;
        private Vector2 circleDragRadii;
        private Vector3 circleLastPosition;
        private bool circleMoveChanged;
        /// <summary>
        /// True from the first real colour change until a committing call, so a run of preview
        /// calls records a single backup.
        /// </summary>
        private bool colorEditing;
        private string colorEditingGroup;
        /// <summary>
        /// Measurement id of the circle whose bounding box is drawn; empty means none.
        /// </summary>
        private string selectedCircle = "";
        private Material lineMaterial;
        /// <summary>
        /// Placement state: the pin in hand, the previously placed pin, the measurement id and the
        /// endpoint index the next pin will receive.
        /// </summary>
        private Part pending;
        private Part first;
        private string group;
        private int endpoint;
        /// <summary>
        /// Editor symmetry values saved by ForceSingle and put back by RestoreSymmetry.
        /// </summary>
        private int oldSymmetry;
        private int oldSymmetryTmp;
        private int oldSymmetryBefore;
        /// <summary>
        /// Colour index given to every pin of the measurement being placed.
        /// </summary>
        private int pairColor;
        /// <summary>
        /// Next colour index to hand out; ReserveColorIndex keeps it above every index already on
        /// the ship.
        /// </summary>
        private int nextColorIndex;
        /// <summary>
        /// True while the saved symmetry values are valid, so ForceSingle saves them only once per
        /// override.
        /// </summary>
        private bool singleOverride;
        private bool angleMode;
        /// <summary>
        /// Set while this class removes pins itself, so OnMarkerDeleted, MarkerDestroyed and the
        /// missing-pin checks do not react to those removals.
        /// </summary>
        private bool deletingGroup;
        /// <summary>
        /// Angle placement frame: plane 0..2 chosen with A/D and quarter turn 0..3 with W/S;
        /// AngleFrame turns them into a rotation.
        /// </summary>
        private int anglePlane = 2;
        private int angleQuarter;
        /// <summary>
        /// First endpoint of a branch added to an existing angle measurement (3 or above), or -1
        /// for a fresh measurement.
        /// </summary>
        private int angleBranchStart = -1;
        private ModuleCraftRulerMarker angleReference;
        /// <summary>
        /// placing covers the whole placement; spawning covers only the coroutine's wait before a
        /// pin appears in hand.
        /// </summary>
        private bool placing;
        private bool spawning;
        /// <summary>
        /// Shift-aligned position computed while an endpoint pin is held, reapplied when the pin is
        /// dropped with Shift still down.
        /// </summary>
        private bool constrained;
        /// <summary>
        /// Bumped to invalidate any Spawn coroutine that is still waiting; see Spawn and
        /// StopPlacement.
        /// </summary>
        private int spawnVersion;
        private Vector3 constrainedPosition;
        /// <summary>
        /// Move-gizmo state: the Shift-snapped pin and its target, the last pin dragged (committed
        /// on release), and the dragged pin kept in the marker list while the editor has it out of
        /// ship.parts.
        /// </summary>
        private Part snappedMovePart;
        private Vector3 snappedMovePosition;
        private Part movedPart;
        private Part protectedMovingPart;
        /// <summary>
        /// Ship and root part seen last; SyncCraftContext resets all craft-bound state when either
        /// changes.
        /// </summary>
        private Part trackedRoot;
        private ShipConstruct trackedShip;
        /// <summary>
        /// Existing pin that a branch measurement starts from.
        /// </summary>
        private ModuleCraftRulerMarker branchAnchor;
        /// <summary>
        /// Pins removed by TogglePins, with the ship and root they were taken from; the stash is
        /// discarded once either differs.
        /// </summary>
        private List<HiddenPin> hiddenPins;
        private ShipConstruct hiddenShip;
        private Part hiddenRoot;
        /// <summary>
        /// Cache flags plus the non-marker inputs recorded at the last membership check and the
        /// last redraw.
        /// </summary>
        private bool membershipReady;
        private bool displayReady;
        private bool displayPlacing;
        private bool displayShift;
        private bool displayImperial;
        private int membershipGroups;
        private int displayPlane;
        private int displayQuarter;
        private Part membershipHeld;
        private Part membershipMoving;
        private Part membershipPending;
        private Part displayMoving;
        private string displayLanguage;
        private string displayCircle;
        private string displayGroup;
        private Quaternion displayBasis;

        /// <summary>
        /// Status text for the UI; OnGUI shows it as a hint while placing.
        /// </summary>
        public string Message { get; private set; }
        /// <summary>
        /// True from a successful Begin until placement stops, including the wait before the first
        /// pin spawns.
        /// </summary>
        public bool IsPlacing { get { return placing || spawning; } }
        private bool Shift { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }

        /// <summary>
        /// Registers this instance, installs the pin deletion hooks and listens for editor part
        /// deletions so that deleting one pin takes the rest of its measurement with it.
        /// </summary>
        private void Start()
        {
            Active = this;
            PinDeletionHooks.Install();
            GameEvents.onEditorPartDeleted.Add(OnMarkerDeleted);
            gameObject.AddComponent<RulerLateRefresh>().Controller = this;
        }

        public bool Begin() { return BeginTool(false); }
        public bool BeginAngle() { return BeginTool(true); }
        /// <summary>
        /// BeginTool clears circleMode and starts Spawn, but Spawn only configures the pin after
        /// its first yield, so setting the flag here still makes the pin a circle center.
        /// </summary>
        public bool BeginCircle()
        {
            if (!BeginTool(false)) return false;
            circleMode = true;
            Message = "원 중심 핀을 부품 표면이나 스택 부착 노드에 배치하세요.";
            return true;
        }

        /// <summary>
        /// Turns the placed center pin into a circle with unit radii and attaches eight handle pins
        /// around it to the same parent. On any failure the created handles and the center are
        /// removed and colour tracking is cleared, so the group check does not act on the
        /// half-built circle.
        /// </summary>
        private void CompleteCircle(Part center)
        {
            var created = new List<Part>();
            try
            {
                // A center that is still in hand or free-floating has no parent to attach the
                // handles to.
                if (center == null || center.parent == null)
                    throw new InvalidOperationException("중심 핀을 부품에 붙이세요.");
                var centerMarker = center.FindModuleImplementing<ModuleCraftRulerMarker>();
                if (centerMarker == null)
                    throw new InvalidOperationException("중심 핀을 찾을 수 없습니다.");
                // tool 3 with endpoint 0 marks a circle center; section 0 is the base ring at
                // height 0.
                centerMarker.tool = 3;
                centerMarker.endpoint = 0;
                centerMarker.circleSection = 0;
                centerMarker.circleHeight = 0f;
                centerMarker.circleRadiusX = centerMarker.circleRadiusY = 1f;
                // The plane is stored relative to the root part, with the center's up axis as its
                // normal.
                StorePlane(centerMarker, center.transform.position, center.transform.up, center.transform.right);
                centerMarker.RefreshAppearance();
                Vector3 right, up, normal;
                CircleFrame(center, out right, out up, out normal);
                var parent = center.parent;
                var availablePart = PartLoader.getPartInfoByName(PartName);
                // Endpoints 1..8 are the handles; together with the center they form the nine pins
                // per section that the update and draw code require.
                for (int index = 1; index <= 8; index++)
                {
                    // Built by hand instead of through the editor's spawn, so ids, parent links,
                    // attach nodes and ship membership are all set here.
                    var p = Instantiate(availablePart.partPrefab);
                    created.Add(p);
                    p.gameObject.SetActive(true);
                    p.name = availablePart.name;
                    p.partInfo = availablePart;
                    // craftID comes from the instance id and persistentId from random GUID bytes,
                    // giving each handle fresh ids.
                    p.craftID = (uint)p.GetInstanceID();
                    p.persistentId = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
                    p.InitializeModules();
                    // Every transform of the handle takes the center's layer.
                    foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                        t.gameObject.layer = center.gameObject.layer;
                    p.parent = parent;
                    p.potentialParent = parent;
                    p.transform.SetParent(parent.transform, true);
                    // Contains checks keep the parent's child list and the ship free of
                    // duplicates.
                    if (!parent.children.Contains(p)) parent.children.Add(p);
                    p.symmetryCounterparts.Clear();
                    // Handles attach by surface only; among circle pins only a section center may
                    // stack, see CreateCircleSectionPin.
                    p.attachRules.stack = false;
                    p.attachMode = AttachModes.SRF_ATTACH;
                    foreach (var node in p.attachNodes)
                        if (node != null) node.owner = p;
                    if (p.srfAttachNode != null)
                    {
                        p.srfAttachNode.owner = p;
                        p.srfAttachNode.attachedPart = parent;
                        p.srfAttachNode.attachedPartId = parent.craftID;
                    }
                    if (!EditorLogic.fetch.ship.parts.Contains(p)) EditorLogic.fetch.ship.Add(p);
                    var handle = CircleMath.Handle(index);
                    // Offset from the center along the circle frame's right and up axes by the
                    // handle vector for this index.
                    SetPosition(p, center.transform.position + right * handle.x + up * handle.y);
                    SetRotation(p, center.transform.rotation);
                    p.initRotation = center.transform.rotation;
                    var marker = p.FindModuleImplementing<ModuleCraftRulerMarker>();
                    if (marker == null)
                        throw new InvalidOperationException("원 측정 핀을 찾을 수 없습니다.");
                    // Each handle copies the center's id, colour, radii, custom colour and plane
                    // but gets its own markerId.
                    marker.measurement = centerMarker.measurement;
                    marker.endpoint = index;
                    marker.colorIndex = centerMarker.colorIndex;
                    marker.tool = 3;
                    marker.circleSection = 0;
                    marker.circleHeight = 0f;
                    marker.circleRadiusX = centerMarker.circleRadiusX;
                    marker.circleRadiusY = centerMarker.circleRadiusY;
                    marker.customColorEnabled = centerMarker.customColorEnabled;
                    marker.customColor = centerMarker.customColor;
                    marker.markerId = Guid.NewGuid().ToString("N");
                    CopyPlane(centerMarker, marker);
                    marker.RefreshAppearance();
                }
                // The new circle becomes the selected one, so its bounding box is drawn.
                selectedCircle = centerMarker.measurement;
                // Placed events fire only after all eight handles exist, so listeners never see a
                // partial circle.
                foreach (var p in created) GameEvents.onEditorPartPlaced.Fire(p);
                StopPlacement();
                EditorLogic.fetch.SetBackup();
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                Message = "원 측정 완료. 중심 핀은 전체 이동, 나머지 핀은 크기 조절입니다.";
            }
            catch (Exception exception)
            {
                // deletingGroup keeps OnMarkerDeleted from cascading while the partial set is
                // removed.
                deletingGroup = true;
                try
                {
                    DiscardCreatedCirclePins(created);
                    if (center != null) DeletePin(center);
                }
                finally { deletingGroup = false; }
                // Tracking is cleared so CheckMissingPins does not read the removed pins as
                // missing from a live group.
                trackedColors.Clear();
                destroyedColors.Clear();
                StopPlacement();
                Message = "원 측정 핀 생성에 실패했습니다: " + exception.Message;
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Frame from the part's axes: normal is its up, right its right, and up completes them as
        /// Cross(normal, right). Example: up (0,1,0) and right (1,0,0) give up = (0,0,-1).
        /// </summary>
        private static void CircleFrame(Part center, out Vector3 right, out Vector3 up, out Vector3 normal)
        {
            normal = center.transform.up.normalized;
            right = center.transform.right.normalized;
            up = Vector3.Cross(normal, right).normalized;
        }

        /// <summary>
        /// The part the move gizmo is dragging; else a held part that is not the pin being placed
        /// and is detached or off the ship, which is how a picked-up pin shows; otherwise null.
        /// </summary>
        private Part CurrentCircleMove()
        {
            var moving = CurrentMovePart();
            if (moving != null) return moving;
            moving = EditorLogic.SelectedPart;
            if (moving != null && moving != pending &&
                (moving.parent == null || !EditorLogic.fetch.ship.parts.Contains(moving)))
                return moving;
            return null;
        }

        private void UpdateCircles(List<ModuleCraftRulerMarker> markers, bool renderOnly = false)
        {
            UpdateCircleSections(markers, renderOnly);
        }

        private void DrawCircle(List<ModuleCraftRulerMarker> circle, HashSet<string> active)
        {
            DrawCircleSections(circle, active);
        }

        public void DrawCircleList()
        {
        }

        /// <summary>
        /// Every marker module on the ship plus a dragged pin that is outside ship.parts; an empty
        /// list when no craft is loaded.
        /// </summary>
        private List<ModuleCraftRulerMarker> CurrentMeasurementMarkers()
        {
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return new List<ModuleCraftRulerMarker>();
            var markers = EditorLogic.fetch.ship.parts.Where(p => p != null)
                .Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                .Where(m => m != null).ToList();
            IncludeMovingPin(markers);
            return markers;
        }

        /// <summary>
        /// Finds the center (endpoint 0) of the same circle section as the given marker among the
        /// current markers; null for non-circle markers or pins not on the current craft.
        /// </summary>
        public ModuleCraftRulerMarker CircleCenter(ModuleCraftRulerMarker marker)
        {
            if (marker == null || marker.tool != 3 || marker.part == null || string.IsNullOrEmpty(marker.measurement) ||
                !IsCurrentPin(marker.part))
                return null;
            return CurrentMeasurementMarkers().FirstOrDefault(m => m.tool == 3 && m.measurement == marker.measurement &&
                m.circleSection == marker.circleSection && m.endpoint == 0);
        }

        /// <summary>
        /// Center of section 0 of the marker's circle; its position and frame anchor every other
        /// section.
        /// </summary>
        private ModuleCraftRulerMarker BaseCircle(ModuleCraftRulerMarker marker, IEnumerable<ModuleCraftRulerMarker> markers)
        {
            if (marker == null) return null;
            return markers.FirstOrDefault(m => m.tool == 3 && m.measurement == marker.measurement &&
                m.circleSection == 0 && m.endpoint == 0);
        }

        /// <summary>
        /// Applies a new size to one section: turns the requested lengths into radii, validates the
        /// whole section with them before touching anything, then writes the radii and lays out the
        /// pins. If the write fails, every pin is put back from its CircleEditState.
        /// </summary>
        public bool SetCircleDimensions(ModuleCraftRulerMarker marker, float majorOrDiameterMetres, float minorMetres,
            bool circle, out string error)
        {
            error = "";
            var markers = CurrentMeasurementMarkers();
            var center = CircleCenter(marker);
            var root = BaseCircle(center, markers);
            if (root == null || center == null)
            {
                error = Message = "원 측정 핀을 찾을 수 없습니다.";
                return false;
            }
            // Only the pins of the section being edited; other sections keep their radii.
            var section = markers.Where(m => m.tool == 3 && m.measurement == root.measurement &&
                m.circleSection == center.circleSection).ToList();
            Vector2 radii;
            try
            {
                // An ArgumentException from either call is reported as a length error with nothing
                // changed.
                radii = CircleMath.FromDimensions(new Vector2(center.circleRadiusX, center.circleRadiusY),
                    majorOrDiameterMetres, minorMetres, circle);
                ValidateCircleGeometry(section, root, radii);
            }
            catch (ArgumentException)
            {
                error = Message = "길이를 확인하세요. 최소 0.002 m이며 장축은 단축 이상이어야 합니다.";
                return false;
            }
            // States are captured before the first write so the catch can restore positions,
            // attach offsets and circle fields.
            var states = section.Select(m => new CircleEditState(m)).ToArray();
            try
            {
                EditorLogic.fetch.SetBackup();
                foreach (var m in section)
                {
                    m.circleRadiusX = radii.x;
                    m.circleRadiusY = radii.y;
                }
                // Clearing the drag state stops UpdateCircleSections from treating this change as
                // a drag release and snapping a handle back.
                circleMoving = null;
                circleMoveChanged = false;
                UpdateCircleGeometry(section, root);
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                EditorLogic.fetch.SetBackup();
                Message = "";
                return true;
            }
            catch (Exception exception)
            {
                foreach (var state in states) state.Restore();
                error = Message = "원 속성을 적용하지 못했습니다: " + exception.Message;
                Debug.LogException(exception);
                return false;
            }
        }

        /// <summary>
        /// Perimeter from the section center's radii; 0 when the marker does not resolve to a
        /// circle center on the craft.
        /// </summary>
        public float CircleCircumference(ModuleCraftRulerMarker marker)
        {
            var center = CircleCenter(marker);
            return center == null ? 0f : CircleMath.Circumference(center.circleRadiusX, center.circleRadiusY);
        }

        /// <summary>
        /// Span of the circle's section heights, with section 0 counted at height 0 whatever it
        /// stores; a circle with only one center has no height and returns 0.
        /// </summary>
        public float CircleHeight(ModuleCraftRulerMarker marker)
        {
            if (marker == null || marker.tool != 3) return 0f;
            var centers = CurrentMeasurementMarkers().Where(m => m.tool == 3 && m.measurement == marker.measurement &&
                m.endpoint == 0).ToArray();
            return centers.Length >= 2
                ? CircleMath.SectionSpan(centers.Select(m => m.circleSection == 0 ? 0f : m.circleHeight))
                : 0f;
        }

        /// <summary>
        /// True when the circle has more than one center, meaning at least one section was added.
        /// </summary>
        public bool HasCircleSections(ModuleCraftRulerMarker marker)
        {
            return marker != null && marker.tool == 3 && CurrentMeasurementMarkers().Count(m => m.tool == 3 &&
                m.measurement == marker.measurement && m.endpoint == 0) > 1;
        }

        public void SelectCircle(ModuleCraftRulerMarker marker)
        {
            // Only markers that resolve to a live circle center change the selection.
            if (CircleCenter(marker) != null) selectedCircle = marker.measurement;
        }

        public bool SetMeasurementColor(ModuleCraftRulerMarker marker, Color color)
        {
            return SetMeasurementColor(marker, color, true);
        }

        /// <summary>
        /// Sets a custom RGB on every pin sharing the marker's measurement id. With commit false
        /// this is a live preview: the first call that changes anything records a backup and opens
        /// an editing session, later calls only recolour, and a commit call closes the session,
        /// fires the ship-modified event and backs up again. NaN or infinite channels are rejected
        /// and the rest clamped to 0..1, so (1.4, -0.2, 0.5) becomes (1, 0, 0.5).
        /// </summary>
        public bool SetMeasurementColor(ModuleCraftRulerMarker marker, Color color, bool commit)
        {
            if (marker == null || marker.part == null || string.IsNullOrEmpty(marker.measurement) || !IsCurrentPin(marker.part))
                return false;
            if (float.IsNaN(color.r) || float.IsInfinity(color.r) || float.IsNaN(color.g) || float.IsInfinity(color.g) ||
                float.IsNaN(color.b) || float.IsInfinity(color.b))
                return false;
            var peers = CurrentMeasurementMarkers().Where(m => m.measurement == marker.measurement).ToList();
            if (peers.Count == 0) return false;
            var rgb = new Vector3(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b));
            // false when every peer already has this exact custom colour enabled.
            bool changed = peers.Any(peer => !peer.customColorEnabled || !peer.customColor.Equals(rgb));
            bool editing = colorEditing && colorEditingGroup == marker.measurement;
            // No change and no open session: nothing to record.
            if (!changed && !editing) return true;
            if (changed && !editing)
            {
                EditorLogic.fetch.SetBackup();
                colorEditing = true;
                colorEditingGroup = marker.measurement;
            }
            if (changed)
            {
                foreach (var peer in peers)
                {
                    peer.customColor = rgb;
                    peer.customColorEnabled = true;
                    // Recolours through PinVisual when the pin has one, else falls back to a full
                    // appearance refresh.
                    var visual = peer.part.GetComponent<PinVisual>();
                    if (visual != null) visual.SetColor(new Color(rgb.x, rgb.y, rgb.z, 1f));
                    else peer.RefreshAppearance();
                }
            }
            if (commit)
            {
                colorEditing = false;
                colorEditingGroup = null;
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                EditorLogic.fetch.SetBackup();
            }
            return true;
        }

        /// <summary>
        /// Builds one pin of an added section the same way CompleteCircle builds handles, but with
        /// the endpoint, section, height and world position supplied by the caller. The pin goes
        /// into created before any step that can throw, so the caller can discard it on failure.
        /// </summary>
        private Part CreateCircleSectionPin(ModuleCraftRulerMarker center, int endpoint, int section, float height,
            Vector3 position, List<Part> created)
        {
            var availablePart = PartLoader.getPartInfoByName(PartName);
            if (availablePart == null)
                throw new InvalidOperationException("원 측정 핀을 찾을 수 없습니다.");
            var p = Instantiate(availablePart.partPrefab);
            created.Add(p);
            p.gameObject.SetActive(true);
            p.name = availablePart.name;
            p.partInfo = availablePart;
            p.craftID = (uint)p.GetInstanceID();
            p.persistentId = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
            p.InitializeModules();
            foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = center.part.gameObject.layer;
            var parent = center.part.parent;
            p.parent = parent;
            p.potentialParent = parent;
            p.transform.SetParent(parent.transform, true);
            if (!parent.children.Contains(p)) parent.children.Add(p);
            p.symmetryCounterparts.Clear();
            // Only the section center keeps stack attachment enabled.
            p.attachRules.stack = endpoint == 0;
            p.attachMode = AttachModes.SRF_ATTACH;
            foreach (var node in p.attachNodes)
                if (node != null) node.owner = p;
            if (p.srfAttachNode != null)
            {
                p.srfAttachNode.owner = p;
                p.srfAttachNode.attachedPart = parent;
                p.srfAttachNode.attachedPartId = parent.craftID;
            }
            if (!EditorLogic.fetch.ship.parts.Contains(p)) EditorLogic.fetch.ship.Add(p);
            SetPosition(p, position);
            SetRotation(p, center.part.transform.rotation);
            p.initRotation = center.part.transform.rotation;
            var marker = p.FindModuleImplementing<ModuleCraftRulerMarker>();
            if (marker == null)
                throw new InvalidOperationException("원 측정 핀을 찾을 수 없습니다.");
            marker.measurement = center.measurement;
            marker.endpoint = endpoint;
            marker.colorIndex = center.colorIndex;
            marker.tool = 3;
            marker.circleSection = section;
            marker.circleHeight = height;
            marker.circleRadiusX = center.circleRadiusX;
            marker.circleRadiusY = center.circleRadiusY;
            marker.customColorEnabled = center.customColorEnabled;
            marker.customColor = center.customColor;
            marker.markerId = Guid.NewGuid().ToString("N");
            CopyPlane(center, marker);
            marker.RefreshAppearance();
            return p;
        }

        /// <summary>
        /// Removes parts made during a failed circle build. Marker pins go through DeletePin; any
        /// other part is destroyed only if it is not the root and no part outside the created set
        /// is its child, sits under it in the hierarchy, targets it as a compound part or has it as
        /// an ancestor.
        /// </summary>
        private void DiscardCreatedCirclePins(List<Part> created)
        {
            var owned = new HashSet<Part>(created.Where(p => p != null));
            var ship = EditorLogic.fetch == null ? null : EditorLogic.fetch.ship;
            // PinDepth counts ancestors, so descending order removes children before their
            // parents.
            foreach (var part in owned.OrderByDescending(PinDepth))
            {
                if (part.FindModuleImplementing<ModuleCraftRulerMarker>() != null)
                {
                    DeletePin(part);
                    continue;
                }
                if (part == EditorLogic.RootPart) continue;
                if (part.children.Any(p => p != null && !owned.Contains(p))) continue;
                if (part.GetComponentsInChildren<Part>(true).Any(p => p != null && !owned.Contains(p))) continue;
                bool attached = false;
                if (ship != null)
                {
                    foreach (var other in ship.parts.Where(p => p != null && !owned.Contains(p)))
                    {
                        var compound = other as CompoundPart;
                        if (compound != null && compound.target == part)
                        {
                            attached = true;
                            break;
                        }
                        var seen = new HashSet<Part>();
                        // The seen set ends the walk if the parent chain loops.
                        for (var ancestor = other.parent; ancestor != null && seen.Add(ancestor); ancestor = ancestor.parent)
                        {
                            if (ancestor == part)
                            {
                                attached = true;
                                break;
                            }
                        }
                        if (attached) break;
                    }
                }
                if (attached) continue;
                if (part.parent != null) part.parent.children.Remove(part);
                if (ship != null)
                {
                    ship.Remove(part);
                    // Every remaining part drops its child, symmetry and node links to the removed
                    // part so nothing points at the destroyed object.
                    foreach (var other in ship.parts.Where(p => p != null))
                    {
                        other.children.Remove(part);
                        other.symmetryCounterparts.RemoveAll(p => p == part);
                        foreach (var node in other.attachNodes)
                        {
                            if (node != null && node.attachedPart == part)
                            {
                                node.attachedPart = null;
                                node.attachedPartId = 0;
                            }
                        }
                        if (other.srfAttachNode != null && other.srfAttachNode.attachedPart == part)
                        {
                            other.srfAttachNode.attachedPart = null;
                            other.srfAttachNode.attachedPartId = 0;
                        }
                    }
                }
                part.parent = null;
                part.potentialParent = null;
                part.transform.SetParent(null, true);
                // Deactivated first because Destroy only takes effect at the end of the frame.
                part.gameObject.SetActive(false);
                Destroy(part.gameObject);
            }
        }

        /// <summary>
        /// Adds a nine-pin ring as a new section of a circle. An unfinished placement is cancelled
        /// first and a held part blocks the call. The next height, the resulting span and the radii
        /// are validated through CircleMath before any backup, so a rejected section changes
        /// nothing. The ring copies the selected section's radii and sits at that height along the
        /// base ring's normal.
        /// </summary>
        public bool AddCircleSection(ModuleCraftRulerMarker marker)
        {
            if (IsPlacing && !CancelIncompletePlacement()) return false;
            var center = CircleCenter(marker);
            var markers = CurrentMeasurementMarkers();
            var root = BaseCircle(center, markers);
            if (root == null || center == null || root.part.parent == null)
            {
                Message = "원 측정 핀을 찾을 수 없습니다.";
                return false;
            }
            if (EditorLogic.SelectedPart != null)
            {
                Message = "들고 있는 파츠를 내려놓은 뒤 실행하세요.";
                return false;
            }
            var circle = markers.Where(m => m.tool == 3 && m.measurement == root.measurement).ToList();
            // The new section number is one past the highest; at int.MaxValue there is none left
            // to give.
            int lastSection = circle.Max(m => m.circleSection);
            if (lastSection == int.MaxValue) return false;
            float height;
            try
            {
                // Section 0 counts as height 0 whatever value it stores.
                var heights = circle.Where(m => m.endpoint == 0)
                    .Select(m => m.circleSection == 0 ? 0f : m.circleHeight).ToArray();
                height = CircleMath.NextSectionHeight(heights);
                // Results are discarded: these calls run so that an impossible span or radius
                // raises ArgumentException before any pin is made.
                CircleMath.SectionSpan(heights.Concat(new[] { height }));
                CircleMath.Circumference(center.circleRadiusX, center.circleRadiusY);
            }
            catch (ArgumentException exception)
            {
                Message = exception.Message;
                return false;
            }
            var created = new List<Part>();
            EditorLogic.fetch.SetBackup();
            try
            {
                Vector3 right, up, normal;
                CircleFrame(root.part, out right, out up, out normal);
                var sectionCenter = CircleMath.SectionCenter(root.part.transform.position, normal, height);
                // Dry run of every handle position, so a failure throws before the first part is
                // created.
                for (int index = 0; index <= 8; index++)
                    CircleMath.HandlePoint(sectionCenter, right, up, center.circleRadiusX, center.circleRadiusY, index);
                // Endpoint 0 becomes the section center and 1..8 its handles.
                for (int index = 0; index <= 8; index++)
                    CreateCircleSectionPin(center, index, lastSection + 1, height,
                        CircleMath.HandlePoint(sectionCenter, right, up, center.circleRadiusX, center.circleRadiusY, index),
                        created);
                foreach (var p in created) GameEvents.onEditorPartPlaced.Fire(p);
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                EditorLogic.fetch.SetBackup();
                Message = "";
                return true;
            }
            catch (Exception exception)
            {
                deletingGroup = true;
                try { DiscardCreatedCirclePins(created); }
                finally { deletingGroup = false; }
                trackedColors.Clear();
                destroyedColors.Clear();
                Message = "원 측정 핀 생성에 실패했습니다: " + exception.Message;
                Debug.LogException(exception);
                return false;
            }
        }

        /// <summary>
        /// Lays pins out again from stored circle data. For each section it clamps the radii to
        /// absolute values of at least 0.001 m, moves a non-base center to its height along the
        /// base normal, copies radii and height to every pin and puts each handle at its
        /// HandlePoint. The base center stays where it is with height 0, so moving it moves the
        /// whole circle. Example: radius -0.5 becomes 0.5 and 0.0002 becomes 0.001.
        /// </summary>
        private void UpdateCircleGeometry(List<ModuleCraftRulerMarker> circle, ModuleCraftRulerMarker root)
        {
            Vector3 right, up, normal;
            CircleFrame(root.part, out right, out up, out normal);
            foreach (var section in circle.GroupBy(m => m.circleSection))
            {
                var center = section.FirstOrDefault(m => m.endpoint == 0);
                // A section without a center cannot be laid out and is skipped.
                if (center == null) continue;
                float radiusX = Mathf.Max(0.001f, Mathf.Abs(center.circleRadiusX));
                float radiusY = Mathf.Max(0.001f, Mathf.Abs(center.circleRadiusY));
                if (center.circleSection == 0) center.circleHeight = 0f;
                else
                {
                    SetPosition(center.part, CircleMath.SectionCenter(root.part.transform.position, normal, center.circleHeight));
                    SetRotation(center.part, root.part.transform.rotation);
                }
                foreach (var marker in section)
                {
                    marker.circleRadiusX = radiusX;
                    marker.circleRadiusY = radiusY;
                    marker.circleHeight = center.circleHeight;
                    if (marker.endpoint != 0)
                    {
                        SetPosition(marker.part, CircleMath.HandlePoint(center.part.transform.position, right, up,
                            radiusX, radiusY, marker.endpoint));
                        SetRotation(marker.part, root.part.transform.rotation);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the CircleMath calls that layout depends on, with the proposed radii, only for the
        /// ArgumentException they can raise; nothing is changed.
        /// </summary>
        private void ValidateCircleGeometry(IEnumerable<ModuleCraftRulerMarker> circle, ModuleCraftRulerMarker root, Vector2 radii)
        {
            CircleMath.Circumference(radii.x, radii.y);
            CircleMath.SectionSpan(circle.Where(m => m.endpoint == 0).Select(m => m.circleSection == 0 ? 0f : m.circleHeight));
            Vector3 right, up, normal;
            CircleFrame(root.part, out right, out up, out normal);
            foreach (var section in circle.GroupBy(m => m.circleSection))
            {
                var center = section.FirstOrDefault(m => m.endpoint == 0);
                if (center == null) throw new ArgumentException("The circle section has no center.");
                var sectionCenter = CircleMath.SectionCenter(root.part.transform.position, normal,
                    center.circleSection == 0 ? 0f : center.circleHeight);
                foreach (var marker in section)
                    CircleMath.HandlePoint(sectionCenter, right, up, radii.x, radii.y, marker.endpoint);
            }
        }

        /// <summary>
        /// Applies circle edits made with the move gizmo. Dragging a handle resizes its section
        /// from the radii captured when the drag began, dragging an added section's center sets
        /// that section's height, and dragging the base center moves the whole circle. On release a
        /// handle or section center snaps back to its last laid-out position, and one ship-modified
        /// event and backup follow if anything changed. Every complete circle is then laid out
        /// again.
        /// </summary>
        private void UpdateCircleSections(List<ModuleCraftRulerMarker> markers, bool renderOnly)
        {
            if (EditorLogic.fetch == null || EditorLogic.RootPart == null) return;
            var moving = CurrentCircleMove();
            var movingMarker = moving == null ? null : moving.FindModuleImplementing<ModuleCraftRulerMarker>();
            // Only circle pins count as a circle drag.
            if (movingMarker == null || movingMarker.tool != 3) moving = null;
            // A dragged pin that is neither on the ship, in hand nor tracked in a colour group is
            // not treated as part of this craft.
            if (moving != null && !EditorLogic.fetch.ship.parts.Contains(moving) && moving != EditorLogic.SelectedPart &&
                !trackedColors.Values.Any(pins => pins.Contains(moving)))
                moving = null;
            // Makes the dragged pin take part in layout even while it is outside ship.parts.
            if (moving != null && !markers.Contains(movingMarker)) markers.Add(movingMarker);
            // Drag state for a pin that has left the markers is dropped without committing.
            if (circleMoving != null && moving != circleMoving && !markers.Any(m => m != null && m.part == circleMoving))
            {
                circleMoving = null;
                circleMoveChanged = false;
            }
            // Release handling: render-only passes never commit, so only the editor refresh
            // finishes a drag.
            if (moving == null && circleMoving != null && !renderOnly)
            {
                var released = circleMoving.FindModuleImplementing<ModuleCraftRulerMarker>();
                // Handles and added-section centers return to their last laid-out spot, since the
                // drag changed the data they follow; the base center keeps its new place.
                if (circleMoveChanged && released != null && (released.endpoint > 0 || released.circleSection > 0))
                    SetPosition(circleMoving, circleLastPosition);
                circleMoving = null;
                if (circleMoveChanged)
                {
                    GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                    EditorLogic.fetch.SetBackup();
                }
                circleMoveChanged = false;
            }
            foreach (var measurement in markers.Where(m => m != null && m.part != null && m.tool == 3).GroupBy(m => m.measurement))
            {
                var circle = measurement.ToList();
                var root = BaseCircle(circle[0], circle);
                // Circles whose base ring lacks any of its nine pins are skipped.
                if (root == null || circle.Count(m => m.circleSection == 0) < 9) continue;
                Vector3 right, up, normal;
                CircleFrame(root.part, out right, out up, out normal);
                bool movingHere = moving != null && movingMarker.measurement == root.measurement;
                if (movingHere)
                {
                    var sectionCenter = circle.FirstOrDefault(m => m.endpoint == 0 && m.circleSection == movingMarker.circleSection);
                    // First frame of this drag: capture the radii the resize works from and select
                    // this circle.
                    if (circleMoving != moving)
                    {
                        circleMoving = moving;
                        circleDragRadii = sectionCenter == null ? new Vector2(root.circleRadiusX, root.circleRadiusY) :
                            new Vector2(sectionCenter.circleRadiusX, sectionCenter.circleRadiusY);
                        circleMoveChanged = false;
                        selectedCircle = root.measurement;
                    }
                    if (sectionCenter != null && movingMarker.endpoint != 0)
                    {
                        // The handle's position projected onto the section plane goes to Resize
                        // together with the starting radii and whether Shift is held.
                        var projected = CircleMath.Project(sectionCenter.part.transform.position, right, up, moving.transform.position);
                        var radii = CircleMath.Resize(circleDragRadii, movingMarker.endpoint, projected, Shift);
                        // Differences under 1e-7 are ignored so a still drag does not produce a
                        // commit.
                        if (Mathf.Abs(sectionCenter.circleRadiusX - radii.x) > 1e-07f ||
                            Mathf.Abs(sectionCenter.circleRadiusY - radii.y) > 1e-07f)
                            circleMoveChanged = true;
                        sectionCenter.circleRadiusX = radii.x;
                        sectionCenter.circleRadiusY = radii.y;
                    }
                    else if (sectionCenter != null && movingMarker.circleSection > 0)
                    {
                        // Added-section center: its height is the signed height of the dragged pin
                        // over the base center along the normal.
                        float height = CircleMath.SignedHeight(root.part.transform.position, normal, moving.transform.position);
                        if (Mathf.Abs(sectionCenter.circleHeight - height) > 1e-07f) circleMoveChanged = true;
                        sectionCenter.circleHeight = height;
                    }
                    else if ((moving.transform.position - circleLastPosition).sqrMagnitude > 1e-10f)
                        circleMoveChanged = true;
                }
                UpdateCircleGeometry(circle, root);
                // Records where the dragged pin was laid out, the position a release snaps back
                // to.
                if (circleMoving != null && movingHere) circleLastPosition = moving.transform.position;
            }
        }

        /// <summary>
        /// Draws each complete section as a 96-segment ellipse with its two axes, lifted 0.2 m
        /// along the normal, plus a faint bounding box when the circle is selected and labels for
        /// the axes. With two or more sections, eight lines join each adjacent pair of rings at
        /// every 45 degrees and a height label is added.
        /// </summary>
        private void DrawCircleSections(List<ModuleCraftRulerMarker> circle, HashSet<string> active)
        {
            var root = BaseCircle(circle.FirstOrDefault(), circle);
            // Needs at least the nine base pins.
            if (root == null || circle.Count < 9) return;
            Vector3 right, up, normal;
            CircleFrame(root.part, out right, out up, out normal);
            bool selected = selectedCircle == root.measurement;
            var color = root.MarkerColor;
            // Sorted by height so neighbouring entries are adjacent rings; section 0 sorts as
            // height 0.
            var centers = circle.Where(m => m.endpoint == 0).OrderBy(m => m.circleSection == 0 ? 0f : m.circleHeight).ToArray();
            foreach (var center in centers)
            {
                if (circle.Count(m => m.circleSection == center.circleSection) < 9) continue;
                float radiusX = Mathf.Max(0.001f, Mathf.Abs(center.circleRadiusX));
                float radiusY = Mathf.Max(0.001f, Mathf.Abs(center.circleRadiusY));
                var middle = center.part.transform.position + normal * 0.2f;
                string key = root.measurement + ".circle." + center.circleSection;
                var start = CircleMath.Point(middle, right, up, radiusX, radiusY, 0f);
                // A zero-length call creates or marks the ring's renderer; its points are then
                // replaced by the full loop below.
                DrawSegment(key, start, start, color, active);
                LineRenderer ring;
                if (lines.TryGetValue(key, out ring) && ring != null)
                {
                    // 97 points for 96 segments, with the last point at angle 2π closing the loop.
                    ring.positionCount = 97;
                    for (int i = 0; i <= 96; i++)
                        ring.SetPosition(i, CircleMath.Point(middle, right, up, radiusX, radiusY, i * Mathf.PI * 2f / 96f));
                }
                // Axes use the measurement colour at 45% alpha.
                var axisColor = color * new Color(1f, 1f, 1f, 0.45f);
                DrawSegment(key + ".x", middle - right * radiusX, middle + right * radiusX, axisColor, active);
                DrawSegment(key + ".y", middle - up * radiusY, middle + up * radiusY, axisColor, active);
                if (selected)
                {
                    var corners = new[]
                    {
                        middle - right * radiusX + up * radiusY, middle + right * radiusX + up * radiusY,
                        middle + right * radiusX - up * radiusY, middle - right * radiusX - up * radiusY
                    };
                    var boundsColor = new Color(color.r, color.g, color.b, 0.22f);
                    for (int i = 0; i < 4; i++)
                        DrawSegment(key + ".bounds." + i, corners[i], corners[(i + 1) % 4], boundsColor, active);
                }
                // Matching radii give a single diameter label; otherwise each axis is labelled
                // major or minor by comparing radii. Example: radii 2 and 1 label a major axis of
                // 4 at the top and a minor axis of 2 at the side.
                bool round = CircleMath.IsCircle(radiusX, radiusY);
                labels.Add(new Label { Position = middle + up * radiusY,
                    Text = L10n.Text(round ? "지름" : radiusX >= radiusY ? "장축" : "단축") + " " +
                        EditorPreferences.MeasurementLength(radiusX * 2f) });
                if (!round)
                    labels.Add(new Label { Position = middle + right * radiusX,
                        Text = L10n.Text(radiusY >= radiusX ? "장축" : "단축") + " " +
                            EditorPreferences.MeasurementLength(radiusY * 2f) });
            }
            if (centers.Length > 1)
            {
                var bottom = centers[0].part.transform.position + normal * 0.2f;
                var top = centers[centers.Length - 1].part.transform.position + normal * 0.2f;
                for (int index = 0; index < centers.Length - 1; index++)
                {
                    var lower = centers[index];
                    var upper = centers[index + 1];
                    var lowerPoint = lower.part.transform.position + normal * 0.2f;
                    var upperPoint = upper.part.transform.position + normal * 0.2f;
                    for (int spoke = 0; spoke < 8; spoke++)
                        DrawSegment(root.measurement + ".cylinder." + lower.circleSection + "." + upper.circleSection + "." + spoke,
                            CircleMath.Point(lowerPoint, right, up, lower.circleRadiusX, lower.circleRadiusY, spoke * Mathf.PI / 4f),
                            CircleMath.Point(upperPoint, right, up, upper.circleRadiusX, upper.circleRadiusY, spoke * Mathf.PI / 4f),
                            color, active);
                }
                // Largest x radius, so the height label sits outside the rings.
                float widest = centers.Max(m => Mathf.Max(0.001f, Mathf.Abs(m.circleRadiusX)));
                labels.Add(new Label { Position = (bottom + top) * 0.5f + right * widest,
                    Text = L10n.Text("높이") + " " + EditorPreferences.MeasurementLength(
                        CircleMath.SectionSpan(centers.Select(m => m.circleSection == 0 ? 0f : m.circleHeight))) });
            }
        }

        /// <summary>
        /// Starts a branch from an existing pin. Angle pins go to BeginAngleFrom; a placed tape pin
        /// sets up a placement that reuses its id and colour, with the next endpoint one past the
        /// highest in the group. Example: endpoints 0 and 1 give endpoint 2, and a later branch
        /// from the same group gets 3.
        /// </summary>
        public bool BeginFrom(ModuleCraftRulerMarker anchor)
        {
            if (anchor != null && (anchor.tool == 1 || anchor.tool == 2))
                return BeginAngleFrom(anchor);
            if (anchor == null || anchor.tool != 0 || anchor.part.parent == null ||
                string.IsNullOrEmpty(anchor.measurement))
            {
                Message = "배치된 줄자 핀에서만 추가할 수 있습니다.";
                return false;
            }
            // A pin that belongs to an unfinished placement cannot anchor a branch.
            if (incompletePins.Contains(anchor.part))
            {
                Message = "배치된 줄자 핀에서만 추가할 수 있습니다.";
                return false;
            }
            if (!BeginTool(false)) return false;
            anchor.RefreshAppearance();
            // Set after BeginTool, which clears branch state; Spawn reads these only after its
            // first yield, so they reach the new pin.
            branchAnchor = anchor;
            first = anchor.part;
            group = anchor.measurement;
            pairColor = anchor.colorIndex;
            endpoint = EditorLogic.fetch.ship.parts.Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                .Where(m => m != null && m.measurement == group).Select(m => m.endpoint).DefaultIfEmpty(1).Max() + 1;
            return true;
        }

        /// <summary>
        /// Branch from an angle pin: the chosen pin is the vertex and a reference pin is looked up
        /// for the other arm, then placement starts at endpoint 3 or above. Example: endpoints 0, 1
        /// and 2 give endpoint 3; after that branch, the next one gets 4.
        /// </summary>
        private bool BeginAngleFrom(ModuleCraftRulerMarker anchor)
        {
            if (anchor.part == null || anchor.part.parent == null || string.IsNullOrEmpty(anchor.measurement) ||
                !IsCurrentPin(anchor.part) || incompletePins.Contains(anchor.part))
            {
                Message = "배치된 각도 핀에서만 추가할 수 있습니다.";
                return false;
            }
            var peers = CurrentMeasurementMarkers().Where(m => m.measurement == anchor.measurement &&
                (m.tool == 1 || m.tool == 2)).ToList();
            var reference = AngleReference(anchor, peers);
            if (reference == null)
            {
                Message = "배치된 각도 핀에서만 추가할 수 있습니다.";
                return false;
            }
            if (!BeginTool(true)) return false;
            anchor.RefreshAppearance();
            reference.RefreshAppearance();
            angleReference = reference;
            branchAnchor = anchor;
            first = anchor.part;
            group = anchor.measurement;
            pairColor = anchor.colorIndex;
            endpoint = Math.Max(3, EditorLogic.fetch.ship.parts.Where(p => p != null)
                .Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                .Where(m => m != null && m.measurement == group).Select(m => m.endpoint)
                .DefaultIfEmpty(2).Max() + 1);
            angleBranchStart = endpoint;
            return true;
        }

        /// <summary>
        /// Picks the pin forming the angle's other arm with the anchor: the pin it was branched
        /// from if still present; else for tool 1 the other of endpoints 0 and 1, for tool 2
        /// endpoint 0 when the anchor is endpoint 1 and endpoint 1 otherwise; failing that the
        /// lowest-endpoint peer.
        /// </summary>
        private static ModuleCraftRulerMarker AngleReference(ModuleCraftRulerMarker anchor,
            List<ModuleCraftRulerMarker> peers)
        {
            if (anchor == null) return null;
            if (!string.IsNullOrEmpty(anchor.fromMarkerId))
            {
                var source = peers.FirstOrDefault(m => m != anchor && m.markerId == anchor.fromMarkerId);
                if (source != null) return source;
            }
            int reference = anchor.tool == 1 ? (anchor.endpoint == 0 ? 1 : 0) :
                (anchor.endpoint == 1 ? 0 : 1);
            var result = peers.FirstOrDefault(m => m != anchor && m.endpoint == reference);
            return result ?? peers.Where(m => m != anchor).OrderBy(m => m.endpoint).FirstOrDefault();
        }

        /// <summary>
        /// Common start for every placement. It syncs the craft context, cancels an unfinished
        /// placement (refusing if those pins cannot be removed), requires a loaded craft, an empty
        /// hand and the pin part definition, then resets to a new measurement id at endpoint 0,
        /// reserves a colour, forces symmetry off and starts Spawn.
        /// </summary>
        private bool BeginTool(bool angle)
        {
            SyncCraftContext();
            if (placing && !CancelIncompletePlacement())
                return false;
            if (EditorLogic.fetch == null || EditorLogic.RootPart == null)
            {
                Message = "먼저 기체를 불러오세요.";
                return false;
            }
            if (EditorLogic.SelectedPart != null)
            {
                Message = "들고 있는 파츠를 내려놓은 뒤 실행하세요.";
                return false;
            }
            if (PartLoader.getPartInfoByName(PartName) == null)
            {
                Message = "측정용 임시 부품을 불러오지 못했습니다. CraftHelper 전체를 설치하고 재시작하세요. 계속되면 KSP.log를 확인하세요.";
                // The log line records whether the part config file exists under the install
                // folder.
                Debug.LogWarning("[CraftHelper] Missing PartLoader entry " + PartName + "; config exists=" +
                    File.Exists(Path.Combine(ModPaths.Folder, "Parts/RulerMarker.cfg")) + "; install=" + ModPaths.Folder);
                return false;
            }
            group = Guid.NewGuid().ToString("N");
            endpoint = 0;
            first = null;
            angleBranchStart = -1;
            angleReference = null;
            circleMode = false;
            branchAnchor = null;
            Message = angle ? "각도기를 배치합니다." : "줄자 핀을 배치합니다.";
            angleMode = angle;
            pairColor = ReserveColorIndex();
            ForceSingle();
            placing = true;
            StartCoroutine(Spawn());
            return true;
        }

        /// <summary>
        /// Returns a colour index above every index on the ship and above any handed out before,
        /// then advances the counter. Example: pins with indices 0 and 3 and a counter of 2 give 4
        /// and leave the counter at 5; with no pins the ship value is 0. Without an active
        /// controller only the ship value is returned.
        /// </summary>
        public static int ReserveColorIndex()
        {
            int maximum = EditorLogic.fetch == null || EditorLogic.fetch.ship == null ? 0 :
                EditorLogic.fetch.ship.parts.Where(p => p != null)
                    .Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                    .Where(m => m != null).Select(m => m.colorIndex).DefaultIfEmpty(-1).Max() + 1;
            if (Active == null) return maximum;
            int value = Math.Max(Active.nextColorIndex, maximum);
            Active.nextColorIndex = value + 1;
            return value;
        }

        /// <summary>
        /// Waits one frame and then until the left mouse button is up, so the spawn happens only
        /// after the button is released. It exits if a newer Spawn or StopPlacement has bumped the
        /// version, or if placement ended or the craft changed; otherwise it spawns a pin into the
        /// editor's hand and configures it as the next endpoint.
        /// </summary>
        private System.Collections.IEnumerator Spawn()
        {
            int version = ++spawnVersion;
            var spawnShip = EditorLogic.fetch == null ? null : EditorLogic.fetch.ship;
            var spawnRoot = EditorLogic.RootPart;
            spawning = true;
            yield return null;
            while (Input.GetMouseButton(0)) yield return null;
            // A newer coroutine owns the placement; this one exits without touching any flag.
            if (version != spawnVersion) yield break;
            if (!placing || EditorLogic.fetch == null || EditorLogic.fetch.ship != spawnShip ||
                EditorLogic.RootPart != spawnRoot)
            {
                spawning = false;
                yield break;
            }
            EditorLogic.fetch.SpawnPart(PartLoader.getPartInfoByName(PartName));
            pending = EditorLogic.SelectedPart;
            // Anything other than a pin in hand ends the placement.
            if (pending == null || pending.partInfo == null || pending.partInfo.name != PartName)
            {
                StopPlacement();
                spawning = false;
                yield break;
            }
            var marker = pending.FindModuleImplementing<ModuleCraftRulerMarker>();
            if (marker == null)
            {
                StopPlacement();
                spawning = false;
                yield break;
            }
            // Tracked so a cancel removes it.
            incompletePins.Add(pending);
            ConfigurePlacementMarker(marker);
            // Only a circle center may attach to stack nodes.
            pending.attachRules.stack = circleMode;
            Message = endpoint == 0 ? "첫 마커를 파츠 표면에 좌클릭하세요. Esc: 취소" :
                "끝 마커를 좌클릭하세요. Shift: 첫 마커 기준 기체 축 정렬 / Esc: 취소";
            if (angleMode) Message = angleBranchStart >= 3 ? "새 끝 핀을 배치하세요. 선택한 핀이 꼭짓점입니다." :
                endpoint == 0 ? "1번 핀을 배치하세요." :
                endpoint == 1 ? "2번 핀을 배치하세요. 각도의 꼭짓점입니다." : "3번 핀을 배치하세요.";
            else if (circleMode) Message = "원 중심을 스택 노드나 부품 표면에 배치하세요. Esc: 취소";
            else if (branchAnchor != null) Message = "선택한 핀 기준으로 끝 핀을 좌클릭하세요. Shift: 축 정렬 / Esc: 취소";
            spawning = false;
        }

        /// <summary>
        /// Stamps the held pin with the placement's id, endpoint, colour and a fresh markerId; tool
        /// is 3 for circles, 2 for angles and 0 otherwise. Branch pins record the anchor's id, and
        /// angle branches the reference's id; a custom colour is inherited from the anchor, else
        /// from the first pin.
        /// </summary>
        private void ConfigurePlacementMarker(ModuleCraftRulerMarker marker)
        {
            marker.measurement = group;
            marker.endpoint = endpoint;
            marker.colorIndex = pairColor;
            marker.markerId = Guid.NewGuid().ToString("N");
            marker.tool = circleMode ? 3 : angleMode ? 2 : 0;
            marker.fromMarkerId = branchAnchor == null ? "" : branchAnchor.markerId;
            marker.angleReferenceId = angleReference == null ? "" : angleReference.markerId;
            if (branchAnchor != null)
            {
                marker.customColorEnabled = branchAnchor.customColorEnabled;
                marker.customColor = branchAnchor.customColor;
            }
            else if (first != null)
            {
                var firstMarker = first.FindModuleImplementing<ModuleCraftRulerMarker>();
                if (firstMarker != null)
                {
                    marker.customColorEnabled = firstMarker.customColorEnabled;
                    marker.customColor = firstMarker.customColor;
                }
            }
            marker.RefreshAppearance();
        }

        /// <summary>
        /// Ends placement without deleting anything: invalidates a waiting Spawn, clears placement
        /// and branch state and restores symmetry; group and first are left as they are.
        /// </summary>
        private void StopPlacement()
        {
            ++spawnVersion;
            spawning = false;
            placing = false;
            pending = null;
            constrained = false;
            circleMode = false;
            angleBranchStart = -1;
            angleReference = null;
            branchAnchor = null;
            incompletePins.Clear();
            RestoreSymmetry();
        }

        /// <summary>
        /// Removes every pin of an unfinished placement, including the one in hand. Returns false
        /// and changes nothing if the set cannot be removed, such as when a regular part has been
        /// attached beneath a pin. Removal runs with deletingGroup set so the deletion callbacks do
        /// not cascade.
        /// </summary>
        public bool CancelIncompletePlacement()
        {
            if (!placing) return true;
            var editor = EditorLogic.fetch;
            var pins = incompletePins.Where(p => p != null).Distinct().ToList();
            if (pending != null && !pins.Contains(pending)) pins.Add(pending);
            if (!CanRemovePinSet(pins, editor == null ? null : editor.ship, EditorLogic.RootPart))
            {
                Message = "핀을 루트로 사용하거나 핀 아래 일반 파츠가 연결되어 있어 제거할 수 없습니다.";
                return false;
            }
            deletingGroup = true;
            try
            {
                ++spawnVersion;
                spawning = false;
                // The held pin is destroyed through the editor; if that throws, the private
                // selection field is cleared by reflection instead.
                if (editor != null && EditorLogic.SelectedPart != null && pins.Contains(EditorLogic.SelectedPart))
                {
                    try { editor.DestroySelectedPart(); }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                        if (SelectedField != null) SelectedField.SetValue(editor, null);
                    }
                }
                // Deepest first, so children go before their parents.
                foreach (var p in pins.OrderByDescending(PinDepth)) DeletePin(p);
                StopPlacement();
                // Tracking and caches are reset because the removed pins would otherwise count as
                // missing from their group.
                trackedColors.Clear();
                destroyedColors.Clear();
                labels.Clear();
                ResetRulerRefreshCaches();
                if (editor != null && editor.ship != null)
                {
                    GameEvents.onEditorShipModified.Fire(editor.ship);
                    editor.SetBackup();
                }
                return true;
            }
            finally { deletingGroup = false; }
        }

        /// <summary>
        /// While an angle is being placed, A and D step the plane backwards and forwards through
        /// 0..2 and W and S the quarter through 0..3; plane 0 with A gives (0 + 2) % 3 = 2.
        /// Symmetry stays forced to single while placing or while a pin or reference image is held,
        /// and is restored otherwise.
        /// </summary>
        private void Update()
        {
            // Nothing runs while the editor UI is hidden or no editor exists.
            if (EditorUiVisibility.Hidden || EditorLogic.fetch == null) return;
            SyncCraftContext();
            var selected = EditorLogic.SelectedPart;
            if (placing && angleMode)
            {
                if (Input.GetKeyDown(KeyCode.A)) anglePlane = (anglePlane + 2) % 3;
                if (Input.GetKeyDown(KeyCode.D)) anglePlane = (anglePlane + 1) % 3;
                if (Input.GetKeyDown(KeyCode.W)) angleQuarter = (angleQuarter + 1) % 4;
                if (Input.GetKeyDown(KeyCode.S)) angleQuarter = (angleQuarter + 3) % 4;
            }
            if (placing || (selected != null && (selected.FindModuleImplementing<ModuleCraftRulerMarker>() != null
                || selected.FindModuleImplementing<ModuleCraftReferenceImage>() != null)))
                ForceSingle();
            else RestoreSymmetry();
        }

        /// <summary>
        /// Saves the editor's symmetry values once per override, then sets all three to 0 on each
        /// call.
        /// </summary>
        private void ForceSingle()
        {
            var editor = EditorLogic.fetch;
            if (!singleOverride)
            {
                oldSymmetry = editor.symmetryMode;
                oldSymmetryTmp = editor.symmetryModeTmp;
                oldSymmetryBefore = SymmetryBeforeField == null ? 0 : (int)SymmetryBeforeField.GetValue(editor);
                singleOverride = true;
            }
            editor.symmetryMode = 0;
            editor.symmetryModeTmp = 0;
            if (SymmetryBeforeField != null) SymmetryBeforeField.SetValue(editor, 0);
        }

        private void RestoreSymmetry()
        {
            // Nothing to restore unless an override is active.
            if (!singleOverride || EditorLogic.fetch == null) return;
            EditorLogic.fetch.symmetryMode = oldSymmetry;
            EditorLogic.fetch.symmetryModeTmp = oldSymmetryTmp;
            if (SymmetryBeforeField != null) SymmetryBeforeField.SetValue(EditorLogic.fetch, oldSymmetryBefore);
            singleOverride = false;
        }

        /// <summary>
        /// Main refresh: handles Escape, advances placement once the held pin is attached, keeps
        /// the Shift-aligned position while an endpoint is held, and cancels when the pin was
        /// dropped loose. It then gathers markers, runs the missing-pin check, snaps the move tool
        /// and redraws when needed.
        /// </summary>
        public void RefreshAfterEditor()
        {
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return;
            SyncCraftContext();
            if (placing) ForceSingle();
            if (placing && Input.GetKeyDown(KeyCode.Escape) && CancelIncompletePlacement())
                Message = "배치를 취소했습니다.";
            if (placing && !spawning)
            {
                // The pending pin is gone, so the placement is abandoned.
                if (pending == null) CancelIncompletePlacement();
                else if (pending.parent != null && EditorLogic.SelectedPart != pending)
                {
                    if (circleMode) CompleteCircle(pending);
                    else if (angleMode) CompleteAnglePoint();
                    else
                    {
                        // Shift held at the drop keeps the aligned position instead of the
                        // editor's.
                        if (endpoint > 0 && constrained && Shift) SetPosition(pending, constrainedPosition);
                        constrained = false;
                        // First tape pin: remember it and spawn the second endpoint.
                        if (endpoint == 0)
                        {
                            first = pending;
                            endpoint = 1;
                            pending = null;
                            StartCoroutine(Spawn());
                        }
                        else
                        {
                            StopPlacement();
                            Message = "측정 완료. Tool: Move(2)로 마커를 옮기면 거리가 갱신됩니다.";
                            EditorLogic.fetch.SetBackup();
                            GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                        }
                    }
                }
                else if (endpoint > 0 && first != null && EditorLogic.SelectedPart == pending)
                {
                    constrained = Shift;
                    if (constrained)
                    {
                        constrainedPosition = RulerMath.Constrain(first.transform.position,
                            pending.transform.position, Basis());
                        pending.transform.position = constrainedPosition;
                    }
                }
                else if (pending.parent == null && EditorLogic.SelectedPart != pending)
                    CancelIncompletePlacement();
            }
            // Only markers with a measurement id take part in drawing and checks.
            var markers = EditorLogic.fetch.ship.parts.Where(p => p != null).Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                .Where(m => m != null && !string.IsNullOrEmpty(m.measurement)).ToList();
            IncludeMovingPin(markers);
            if (placing && pending != null)
            {
                var self = pending.FindModuleImplementing<ModuleCraftRulerMarker>();
                if (self != null && !markers.Contains(self)) markers.Add(self);
            }
            // Runs before the filter below because it refreshes the remembered part list that
            // IsLiveMeasurementPart reads.
            CheckMissingPinsIfChanged(markers);
            // Drops markers whose part was not in the remembered ship list, unless it is the
            // pending, held or dragged pin.
            markers.RemoveAll(m => m == null || m.part == null || (!IsLiveMeasurementPart(m.part) && m.part != pending &&
                m.part != EditorLogic.SelectedPart && m.part != protectedMovingPart));
            SnapMoveTool(markers); RefreshMeasurementsIfChanged(markers);
        }

        /// <summary>
        /// For a fresh angle, endpoints 0 and 1 each spawn the next pin and endpoint 2 finishes; a
        /// branch, with a start of 3 or above, finishes after its single pin.
        /// </summary>
        private void CompleteAnglePoint()
        {
            if (endpoint > 0 && constrained && Shift) SetPosition(pending, constrainedPosition);
            constrained = false;
            if (angleBranchStart < 3 && endpoint < 2)
            {
                if (angleBranchStart < 3) first = pending;
                endpoint++;
                pending = null;
                StartCoroutine(Spawn());
            }
            else
            {
                bool reuse = angleBranchStart >= 3;
                StopPlacement();
                Message = reuse ? "각도 측정 완료. 선택한 핀이 꼭짓점입니다." : "각도 측정 완료. 2번 핀이 꼭짓점입니다.";
                EditorLogic.fetch.SetBackup();
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            }
        }

        /// <summary>
        /// Angle plane in vessel space: plane 0 is spanned by forward and up, 1 by right and
        /// forward, 2 by right and up. The frame's forward is their cross product, the plane
        /// normal, and the frame is then turned by quarter × 90 degrees about that normal.
        /// </summary>
        private Quaternion AngleFrame()
        {
            var a = anglePlane == 0 ? Vector3.forward : Vector3.right;
            var b = anglePlane == 1 ? Vector3.forward : Vector3.up;
            return Basis() * Quaternion.LookRotation(Vector3.Cross(a, b), b) *
                Quaternion.AngleAxis(angleQuarter * 90f, Vector3.forward);
        }

        /// <summary>
        /// Rotation that takes a pin's up axis to the frame normal, standing pins perpendicular to
        /// the angle plane.
        /// </summary>
        private static Quaternion PinRotation(Quaternion frame)
        {
            return Quaternion.FromToRotation(Vector3.up, frame * Vector3.forward);
        }

        /// <summary>
        /// Sets the world rotation only when it differs and keeps the stored attach rotations,
        /// relative to the parent, in step.
        /// </summary>
        private static void SetRotation(Part p, Quaternion rotation)
        {
            if (!p.transform.rotation.Equals(rotation)) p.transform.rotation = rotation;
            if (p.parent != null)
            {
                p.attRotation0 = Quaternion.Inverse(p.parent.transform.rotation) * rotation;
                p.attRotation = p.attRotation0;
            }
        }

        /// <summary>
        /// Builds a two-arm protractor around a placed vertex: orients the vertex to the angle
        /// frame, stores its plane, then creates pins 1 and 2 one unit along the frame's right and
        /// up and attaches each through the editor's private attachPart. On failure every created
        /// pin and the vertex are removed.
        /// </summary>
        private void CompleteAngle(Part vertex)
        {
            var created = new List<Part>();
            try
            {
                var frame = AngleFrame();
                var pinRotation = PinRotation(frame);
                SetRotation(vertex, pinRotation);
                var vertexMarker = vertex.FindModuleImplementing<ModuleCraftRulerMarker>();
                StorePlane(vertexMarker, vertex.transform.position, frame * Vector3.forward, frame * Vector3.right);
                for (int index = 1; index <= 2; index++)
                {
                    var availablePart = PartLoader.getPartInfoByName(PartName);
                    var p = Instantiate(availablePart.partPrefab);
                    created.Add(p);
                    p.gameObject.SetActive(true);
                    p.name = availablePart.name;
                    p.partInfo = availablePart;
                    p.craftID = (uint)p.GetInstanceID();
                    p.persistentId = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
                    p.InitializeModules();
                    var position = vertex.transform.position + frame * (index == 1 ? Vector3.right : Vector3.up);
                    p.transform.SetPositionAndRotation(position, pinRotation);
                    p.initRotation = pinRotation;
                    foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                        t.gameObject.layer = vertex.gameObject.layer;
                    p.attachMode = AttachModes.SRF_ATTACH;
                    p.srfAttachNode.owner = p;
                    // The attachment type is not public, so it is created and filled by field
                    // name.
                    var attachType = AttachPartMethod.GetParameters()[1].ParameterType;
                    var attachment = Activator.CreateInstance(attachType, true);
                    SetAttachment(attachType, attachment, "possible", true);
                    SetAttachment(attachType, attachment, "mode", AttachModes.SRF_ATTACH);
                    SetAttachment(attachType, attachment, "potentialParent", vertex.parent);
                    SetAttachment(attachType, attachment, "caller", p);
                    SetAttachment(attachType, attachment, "callerPartNode", p.srfAttachNode);
                    SetAttachment(attachType, attachment, "position", position);
                    SetAttachment(attachType, attachment, "rotation", pinRotation);
                    AttachPartMethod.Invoke(EditorLogic.fetch, new[] { p, attachment });
                    SetPosition(p, position);
                    SetRotation(p, pinRotation);
                    var marker = p.FindModuleImplementing<ModuleCraftRulerMarker>();
                    marker.measurement = group;
                    marker.endpoint = index;
                    marker.colorIndex = pairColor;
                    marker.tool = 1;
                    CopyPlane(vertexMarker, marker);
                    marker.RefreshAppearance();
                }
                Message = "각도기 배치 완료. Move(2)로 2번 끝 핀을 움직여 각도를 측정하세요.";
            }
            catch (Exception exception)
            {
                deletingGroup = true;
                foreach (var pin in created.Where(p => p != null).OrderByDescending(PinDepth))
                    DeletePin(pin);
                if (vertex != null) DeletePin(vertex);
                deletingGroup = false;
                Message = "각도기 배치를 취소했습니다: " + exception.Message;
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// When the editor deletes a pin of the current craft, the rest of its measurement and
        /// colour group goes too, unless that set cannot be removed. If the pin belongs to the
        /// measurement being placed, placement stops and a held pending pin is destroyed.
        /// </summary>
        private void OnMarkerDeleted(Part deleted)
        {
            if (deletingGroup || deleted == null || EditorLogic.fetch == null || EditorLogic.fetch.ship == null ||
                !IsCurrentPin(deleted))
                return;
            var marker = deleted.FindModuleImplementing<ModuleCraftRulerMarker>();
            if (marker == null || string.IsNullOrEmpty(marker.measurement)) return;
            var removing = MeasurementPins(deleted);
            if (!CanRemovePinSet(removing, EditorLogic.fetch.ship, EditorLogic.RootPart))
            {
                Message = "핀을 루트로 사용하거나 핀 아래 일반 파츠가 연결되어 있어 제거할 수 없습니다.";
                return;
            }
            deletingGroup = true;
            try
            {
                var name = marker.measurement;
                // The deleted pin itself is left to the editor.
                foreach (var p in removing.Where(p => p != deleted).OrderByDescending(PinDepth))
                    DeletePin(p);
                if (placing && group == name)
                {
                    if (pending != null && pending != deleted && EditorLogic.SelectedPart == pending)
                        EditorLogic.fetch.DestroySelectedPart();
                    StopPlacement();
                }
            }
            finally { deletingGroup = false; }
        }

        /// <summary>
        /// Detects a new craft or root part and drops everything tied to the old one: placement,
        /// caches, colour tracking, drag state, selection, labels and every line object. The hidden
        /// stash is cleared only when it belongs to another ship or root.
        /// </summary>
        private void SyncCraftContext()
        {
            var ship = EditorLogic.fetch == null ? null : EditorLogic.fetch.ship;
            var root = EditorLogic.RootPart;
            if (trackedShip == ship && trackedRoot == root) return;
            if (placing) StopPlacement();
            trackedShip = ship;
            trackedRoot = root;
            ResetRulerRefreshCaches();
            trackedColors.Clear();
            destroyedColors.Clear();
            protectedMovingPart = null;
            movedPart = null;
            snappedMovePart = null;
            circleMoving = null;
            circleMoveChanged = false;
            colorEditing = false;
            colorEditingGroup = null;
            selectedCircle = "";
            labels.Clear();
            foreach (var pair in lines)
                if (pair.Value != null) Destroy(pair.Value.gameObject);
            lines.Clear();
            if (hiddenPins != null && (hiddenShip != ship || hiddenRoot != root)) ClearHiddenPins();
        }

        /// <summary>
        /// Keeps measurement groups whole. For each colour group tracked last time: if its pins on
        /// the ship are all different objects now, the old set is simply forgotten; if a tracked
        /// pin is null, inactive or off the ship without being held, dragged or temporarily hidden,
        /// or was reported destroyed, the remaining pins are deleted when possible. Tracking is
        /// then rebuilt from the current markers.
        /// </summary>
        private void CheckMissingPins(List<ModuleCraftRulerMarker> markers)
        {
            // Skipped while a pin removal snapshot is in progress.
            if (HelperRemovalSnapshot.Busy) return;
            if (trackedShip != EditorLogic.fetch.ship || trackedRoot != EditorLogic.RootPart)
            {
                trackedColors.Clear();
                destroyedColors.Clear();
                trackedShip = EditorLogic.fetch.ship;
                trackedRoot = EditorLogic.RootPart;
            }
            // No deletions while this class is itself creating or removing pins; tracking is left
            // for a later pass.
            if (placing || spawning || deletingGroup) return;

            var ship = EditorLogic.fetch.ship;
            var previousGroups = trackedColors.ToArray();
            foreach (var previous in previousGroups)
            {
                var stillPresent = markers.Where(m => m != null && m.part != null && m.colorIndex == previous.Key &&
                    ship.parts.Contains(m.part)).Select(m => m.part).ToList();
                // Pins of this colour exist but none is a tracked object: the group was replaced,
                // not damaged.
                if (stillPresent.Count > 0 && !stillPresent.Any(previous.Value.Contains))
                {
                    if (protectedMovingPart != null && previous.Value.Contains(protectedMovingPart))
                        protectedMovingPart = null;
                    if (movedPart != null && previous.Value.Contains(movedPart)) movedPart = null;
                    if (snappedMovePart != null && previous.Value.Contains(snappedMovePart)) snappedMovePart = null;
                    // Tracked pins that left the ship are dropped from this pass's markers, except
                    // the pending or held one.
                    markers.RemoveAll(m => m != null && m.part != null && previous.Value.Contains(m.part) &&
                        !ship.parts.Contains(m.part) && m.part != pending && m.part != EditorLogic.SelectedPart);
                    continue;
                }
                // found requires at least one tracked pin to remain, so a group that vanished
                // entirely is not acted on.
                bool found = previous.Value.Any(p => p != null && (ship.parts.Contains(p) || p == protectedMovingPart ||
                    p == EditorLogic.SelectedPart));
                bool missing = found && (destroyedColors.Contains(previous.Key) || previous.Value.Any(p =>
                    p == null || (!PartRemovalController.IsTemporarilyHidden(p) && p != protectedMovingPart &&
                    (!p.gameObject.activeInHierarchy || (!ship.parts.Contains(p) && p != EditorLogic.SelectedPart)))));
                if (missing)
                {
                    var group = markers.Where(m => m != null && m.part != null && m.colorIndex == previous.Key &&
                        ship.parts.Contains(m.part)).Select(m => m.part).ToList();
                    // A group that cannot be removed is kept as it is.
                    if (!CanRemovePinSet(group, ship, EditorLogic.RootPart)) continue;
                    deletingGroup = true;
                    try
                    {
                        foreach (var p in group.Where(p => p != null).OrderByDescending(PinDepth))
                            DeletePin(p);
                    }
                    finally { deletingGroup = false; }
                }
            }

            trackedColors.Clear();
            destroyedColors.Clear();
            // Only pins with a colour index of 0 or above that are on the ship are tracked; the
            // held or dragged pin of the same colour joins its set.
            foreach (var group in markers.Where(m => m != null && m.part != null && m.colorIndex >= 0 &&
                ship.parts.Contains(m.part)).GroupBy(m => m.colorIndex))
            {
                var pins = new HashSet<Part>(group.Select(m => m.part));
                var candidate = protectedMovingPart != null ? protectedMovingPart : EditorLogic.SelectedPart;
                var moving = candidate == null ? null : candidate.FindModuleImplementing<ModuleCraftRulerMarker>();
                if (moving != null && moving.colorIndex == group.Key) pins.Add(candidate);
                trackedColors[group.Key] = pins;
            }
        }

        /// <summary>
        /// Flags the colour group of a destroyed pin so the next check deletes the rest. Ignored
        /// during own removals or after a craft change. ReferenceEquals is needed because a
        /// destroyed Unity object compares equal to null with ==.
        /// </summary>
        public void MarkerDestroyed(Part pin)
        {
            if (deletingGroup || EditorLogic.fetch == null || trackedShip != EditorLogic.fetch.ship ||
                trackedRoot != EditorLogic.RootPart || ReferenceEquals(pin, null))
                return;
            foreach (var pair in trackedColors)
            {
                if (pair.Value.Contains(pin))
                {
                    destroyedColors.Add(pair.Key);
                    break;
                }
            }
        }

        /// <summary>
        /// Non-pin parts, and any call without a craft, are allowed; a pin is allowed only when its
        /// whole measurement set can be removed.
        /// </summary>
        public bool CanDeletePin(Part p)
        {
            if (p == null || EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return true;
            var marker = p.FindModuleImplementing<ModuleCraftRulerMarker>();
            return marker == null || CanRemovePinSet(MeasurementPins(p), EditorLogic.fetch.ship, EditorLogic.RootPart);
        }

        /// <summary>
        /// Gate for native deletions: passes during own removals and for parts not on this craft,
        /// refuses with an on-screen message when the pin set is blocked, and otherwise removes the
        /// other pins of the set before letting the editor delete this one.
        /// </summary>
        public bool BeforeNativeDelete(Part p)
        {
            if (deletingGroup) return true;
            if (p != null && !IsCurrentPin(p)) return true;
            if (!CanDeletePin(p))
            {
                Message = "핀을 루트로 사용하거나 핀 아래 일반 파츠가 연결되어 있어 제거할 수 없습니다.";
                Ui.Message(Message, 5f, ScreenMessageStyle.UPPER_LEFT);
                return false;
            }
            OnMarkerDeleted(p);
            return true;
        }

        /// <summary>
        /// True for a part on the ship, in hand, being placed, being dragged, or tracked in a
        /// colour group of the current craft.
        /// </summary>
        private bool IsCurrentPin(Part part)
        {
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return false;
            return EditorLogic.fetch.ship.parts.Contains(part) || part == EditorLogic.SelectedPart || part == pending ||
                part == protectedMovingPart || (trackedShip == EditorLogic.fetch.ship && trackedRoot == EditorLogic.RootPart &&
                trackedColors.Values.Any(pins => pins.Contains(part)));
        }

        /// <summary>
        /// Every pin on the ship sharing the source's measurement id or, when the source's colour
        /// index is 0 or above, its colour; the source is always included.
        /// </summary>
        private List<Part> MeasurementPins(Part source)
        {
            var marker = source.FindModuleImplementing<ModuleCraftRulerMarker>();
            var pins = EditorLogic.fetch.ship.parts.Where(p => p != null).Where(p =>
            {
                var other = p.FindModuleImplementing<ModuleCraftRulerMarker>();
                if (other == null) return false;
                if (p == source) return true;
                if (!string.IsNullOrEmpty(marker.measurement) && other.measurement == marker.measurement) return true;
                return marker.colorIndex >= 0 && other.colorIndex == marker.colorIndex;
            }).ToList();
            if (!pins.Contains(source)) pins.Add(source);
            return pins;
        }

        /// <summary>
        /// A set is removable when it excludes the root, every member is a pin, nothing but pins
        /// sits beneath a member in the part tree or transform hierarchy, and no other ship part
        /// targets a member as a compound part or has one as an ancestor. A null ship skips the
        /// ship-wide scan.
        /// </summary>
        private static bool CanRemovePinSet(IEnumerable<Part> parts, ShipConstruct ship, Part root)
        {
            var pins = new HashSet<Part>(parts.Where(p => p != null));
            if (pins.Contains(root)) return false;
            foreach (var pin in pins)
            {
                if (pin.FindModuleImplementing<ModuleCraftRulerMarker>() == null) return false;
                if (pin.children.Any(child => child != null && !pins.Contains(child))) return false;
                if (pin.GetComponentsInChildren<Part>(true).Any(child => child != null && !pins.Contains(child))) return false;
            }
            if (ship != null)
            {
                foreach (var other in ship.parts.Where(p => p != null && !pins.Contains(p)))
                {
                    var compound = other as CompoundPart;
                    if (compound != null && pins.Contains(compound.target)) return false;
                    var seen = new HashSet<Part>();
                    for (var ancestor = other.parent; ancestor != null && seen.Add(ancestor); ancestor = ancestor.parent)
                        if (pins.Contains(ancestor)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Breadth-first closure under MeasurementPins: pins linked by id or colour to any
        /// collected pin are added until no new one appears.
        /// </summary>
        internal Part[] ExpandRemovalPins(IEnumerable<Part> seeds)
        {
            var pins = new HashSet<Part>(seeds);
            var queue = new Queue<Part>(pins);
            while (queue.Count > 0)
                foreach (var pin in MeasurementPins(queue.Dequeue()))
                    if (pins.Add(pin)) queue.Enqueue(pin);
            return pins.ToArray();
        }

        /// <summary>
        /// Drops tracking for every colour group containing a removed pin, so CheckMissingPins does
        /// not then delete the rest of those groups.
        /// </summary>
        internal void ForgetRemovedPins(IEnumerable<Part> pins)
        {
            var removed = new HashSet<Part>(pins);
            foreach (var color in trackedColors.Where(pair => pair.Value.Any(removed.Contains)).Select(pair => pair.Key).ToArray())
            {
                trackedColors.Remove(color);
                destroyedColors.Remove(color);
            }
        }

        /// <summary>
        /// Number of parts from this one to the top of its parent chain, itself included, so a root
        /// has depth 1; the seen set stops on a loop.
        /// </summary>
        private static int PinDepth(Part part)
        {
            int depth = 0;
            for (var seen = new HashSet<Part>(); part != null && seen.Add(part); part = part.parent)
                depth++;
            return depth;
        }

        /// <summary>
        /// Removes one pin: refuses if the pin alone is not removable, clears node links to it on
        /// its parent and on every ship part, drops it from child and symmetry lists and from the
        /// ship, detaches its transform and destroys its object.
        /// </summary>
        private void DeletePin(Part p)
        {
            if (p == null) return;
            var ship = EditorLogic.fetch == null ? null : EditorLogic.fetch.ship;
            // Per-pin guard: a pin with a non-pin child or part beneath it is left alone.
            if (!CanRemovePinSet(new[] { p }, ship, EditorLogic.RootPart)) return;
            var parent = p.parent;
            var pinObject = p.gameObject;
            if (parent != null)
            {
                foreach (var node in parent.attachNodes)
                {
                    if (node != null && node.attachedPart == p)
                    {
                        node.attachedPart = null;
                        node.attachedPartId = 0;
                    }
                }
                if (parent.srfAttachNode != null && parent.srfAttachNode.attachedPart == p)
                {
                    parent.srfAttachNode.attachedPart = null;
                    parent.srfAttachNode.attachedPartId = 0;
                }
            }
            if (ship != null)
            {
                foreach (var other in ship.parts.Where(part => part != null && part != p).ToArray())
                {
                    other.children.Remove(p);
                    other.symmetryCounterparts.RemoveAll(counterpart => counterpart == p);
                    foreach (var node in other.attachNodes)
                    {
                        if (node != null && node.attachedPart == p)
                        {
                            node.attachedPart = null;
                            node.attachedPartId = 0;
                        }
                    }
                    if (other.srfAttachNode != null && other.srfAttachNode.attachedPart == p)
                    {
                        other.srfAttachNode.attachedPart = null;
                        other.srfAttachNode.attachedPartId = 0;
                    }
                }
            }
            if (p != null)
            {
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship.parts.Contains(p))
                    EditorLogic.fetch.ship.Remove(p);
                if (parent != null) parent.children.Remove(p);
                p.parent = null;
                p.potentialParent = null;
                p.transform.SetParent(null, true);
            }
            if (pinObject != null)
            {
                pinObject.SetActive(false);
                Destroy(pinObject);
            }
        }

        /// <summary>
        /// Sets a field by name on a reflected object, non-public ones included.
        /// </summary>
        private static void SetAttachment(Type type, object instance, string field, object value)
        {
            type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(instance, value);
        }

        /// <summary>
        /// Vessel rotation, the frame for Shift alignment and angle planes.
        /// </summary>
        private static Quaternion Basis() { return EditorLogic.VesselRotation; }

        /// <summary>
        /// Moves the part in world space only when needed and stores the position in the parent's
        /// local space as attPos0, so the attachment keeps the new place.
        /// </summary>
        private static void SetPosition(Part p, Vector3 world)
        {
            if (!p.transform.position.Equals(world)) p.transform.position = world;
            if (p.parent != null)
                p.attPos0 = p.parent.transform.InverseTransformPoint(world);
        }

        /// <summary>
        /// Saves a plane relative to the root part so it follows the craft: origin as a local
        /// point, normal and right as normalized local directions.
        /// </summary>
        private static void StorePlane(ModuleCraftRulerMarker marker, Vector3 origin, Vector3 normal, Vector3 right)
        {
            var root = EditorLogic.RootPart.transform;
            marker.planeOrigin = root.InverseTransformPoint(origin);
            marker.planeNormal = root.InverseTransformDirection(normal).normalized;
            marker.planeRight = root.InverseTransformDirection(right).normalized;
            marker.planeValid = true;
        }

        /// <summary>
        /// Copies the plane and marks the target's plane valid.
        /// </summary>
        private static void CopyPlane(ModuleCraftRulerMarker from, ModuleCraftRulerMarker to)
        {
            to.planeOrigin = from.planeOrigin;
            to.planeNormal = from.planeNormal;
            to.planeRight = from.planeRight;
            to.planeValid = true;
        }

        /// <summary>
        /// Keeps angle pins in one plane. For each angle measurement with an attached vertex
        /// (endpoint 0 for tool 1, endpoint 1 for tool 2, and three attached pins for tool 2), a
        /// plane is stored on first use through the vertex, with the normal from the three points
        /// or the vertex's up, and right toward the reference pin. Every pin is then projected onto
        /// the plane and moved only if more than 1e-5 m off.
        /// </summary>
        private static void ConstrainAnglePlanes(List<ModuleCraftRulerMarker> markers)
        {
            if (EditorLogic.RootPart == null) return;
            var root = EditorLogic.RootPart.transform;
            foreach (var group in markers.Where(m => m.tool == 1 || m.tool == 2).GroupBy(m => m.measurement))
            {
                var first = group.First();
                bool threePoint = first.tool == 2;
                if (threePoint)
                {
                    if (group.Count() < 3 || group.Any(m => m.part.parent == null)) continue;
                }
                var vertex = group.FirstOrDefault(m => m.endpoint == (threePoint ? 1 : 0));
                if (vertex == null || vertex.part.parent == null) continue;
                if (!vertex.planeValid)
                {
                    var reference = group.FirstOrDefault(m => m.endpoint == (threePoint ? 0 : 1));
                    Vector3 normal = vertex.part.transform.up;
                    if (threePoint)
                    {
                        var third = group.First(m => m.endpoint == 2);
                        Vector3 cross = Vector3.Cross(reference.part.transform.position - vertex.part.transform.position,
                            third.part.transform.position - vertex.part.transform.position);
                        normal = cross.normalized;
                        // Collinear points give no usable cross product, so the vertex's up axis
                        // is used.
                        if (normal.sqrMagnitude < 1e-6f) normal = vertex.part.transform.up;
                    }
                    var direction = reference == null ? vertex.part.transform.right :
                        reference.part.transform.position - vertex.part.transform.position;
                    // Projects the arm direction onto a plane through the origin so right lies in
                    // the angle plane.
                    var projected = RulerMath.ProjectPlane(Vector3.zero, direction, normal);
                    direction = projected.normalized;
                    if (direction.sqrMagnitude < 1e-6f) direction = vertex.part.transform.right;
                    StorePlane(vertex, vertex.part.transform.position, normal, direction);
                }
                var origin = root.TransformPoint(vertex.planeOrigin);
                var normalized = root.TransformDirection(vertex.planeNormal).normalized;
                foreach (var other in group)
                {
                    if (!other.planeValid) CopyPlane(vertex, other);
                    var position = other.part.transform.position;
                    var constrained = RulerMath.ProjectPlane(origin, position, normalized);
                    if ((position - constrained).sqrMagnitude > 1e-10f) SetPosition(other.part, constrained);
                }
            }
        }

        /// <summary>
        /// The part under the move gizmo: the part above the gizmo's host, else the held part from
        /// the property or the private field, else the last moved pin; null when nothing is being
        /// dragged or a reflection lookup failed.
        /// </summary>
        private Part CurrentMovePart()
        {
            if (EditorLogic.fetch == null || OffsetField == null || HostField == null) return null;
            var gizmo = OffsetField.GetValue(EditorLogic.fetch) as EditorGizmos.GizmoOffset;
            if (gizmo == null || !gizmo.IsDragging) return null;
            var host = HostField.GetValue(gizmo) as Transform;
            Part part = host == null ? null : host.GetComponentInParent<Part>();
            if (part == null) part = EditorLogic.SelectedPart;
            if (part == null && SelectedField != null) part = SelectedField.GetValue(EditorLogic.fetch) as Part;
            return part ?? movedPart;
        }

        /// <summary>
        /// Keeps a dragged pin in the marker list. While a pin of this craft is dragged it becomes
        /// protectedMovingPart; protection ends only once no pin is dragged and that pin is back on
        /// the ship, and until then it is added even if the editor took it out of ship.parts.
        /// </summary>
        private void IncludeMovingPin(List<ModuleCraftRulerMarker> markers)
        {
            var moving = CurrentMovePart();
            bool measurementPin = moving != null && moving.FindModuleImplementing<ModuleCraftRulerMarker>() != null;
            if (measurementPin && (EditorLogic.fetch.ship.parts.Contains(moving) || moving == EditorLogic.SelectedPart ||
                trackedColors.Values.Any(pins => pins.Contains(moving))))
                protectedMovingPart = moving;
            else if (protectedMovingPart != null && EditorLogic.fetch.ship.parts.Contains(protectedMovingPart))
                protectedMovingPart = null;

            if (protectedMovingPart == null) return;
            var marker = protectedMovingPart.FindModuleImplementing<ModuleCraftRulerMarker>();
            if (marker != null && !markers.Contains(marker)) markers.Add(marker);
        }

        /// <summary>
        /// Render-only pass for the main camera: collects markers and redraws when changed, but
        /// never commits drags or backups.
        /// </summary>
        public void RefreshForCamera(Camera camera)
        {
            if (camera != Camera.main || EditorLogic.fetch == null || EditorLogic.RootPart == null) return;
            SyncCraftContext();
            var markers = EditorLogic.fetch.ship.parts.Where(p => p != null)
                .Select(p => p.FindModuleImplementing<ModuleCraftRulerMarker>())
                .Where(m => m != null && !string.IsNullOrEmpty(m.measurement)).ToList();
            IncludeMovingPin(markers);
            if (pending != null)
            {
                var self = pending.FindModuleImplementing<ModuleCraftRulerMarker>();
                if (self != null && !markers.Contains(self)) markers.Add(self);
            }
            SnapMoveTool(markers, true);
            RefreshMeasurementsIfChanged(markers, true);
        }

        /// <summary>
        /// During a move-gizmo drag of a tape or angle pin with Shift held, aligns it to its
        /// partner along the vessel axes and remembers the spot. On release a snapped pin is put
        /// back to that spot if Shift is still down, and a drag is committed once with an event and
        /// a backup. Circle pins are left to UpdateCircleSections.
        /// </summary>
        private void SnapMoveTool(List<ModuleCraftRulerMarker> markers, bool renderOnly = false)
        {
            if (placing || OffsetField == null || HostField == null) return;
            var gizmo = OffsetField.GetValue(EditorLogic.fetch) as EditorGizmos.GizmoOffset;
            if (gizmo == null || !gizmo.IsDragging)
            {
                if (renderOnly) return;
                if (snappedMovePart != null && Shift) SetPosition(snappedMovePart, snappedMovePosition);
                if (movedPart != null)
                {
                    GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                    EditorLogic.fetch.SetBackup();
                }
                movedPart = null; snappedMovePart = null; return;
            }

            var host = HostField.GetValue(gizmo) as Transform;
            var marker = host == null ? null : markers.FirstOrDefault(m => host == m.part.transform || host.IsChildOf(m.part.transform));
            var selected = EditorLogic.SelectedPart;
            if (selected == null && SelectedField != null) selected = SelectedField.GetValue(EditorLogic.fetch) as Part;
            if (marker == null && selected != null) marker = markers.FirstOrDefault(m => m.part == selected);
            if (marker == null) return;
            movedPart = marker.part;
            if (marker.tool == 3) { snappedMovePart = null; return; }
            if (!Shift) { snappedMovePart = null; return; }
            // Partner: an angle branch end snaps to the pin it came from; a tape pin to the other
            // of endpoints 0 and 1, or to its anchor when branched; a three-point angle pin to
            // endpoint 1, the vertex itself to 0; a protractor pin to endpoint 0.
            var constraint = markers.FirstOrDefault(m => m != marker && m.measurement == marker.measurement &&
                (marker.tool == 2 && marker.endpoint >= 3 ? m.markerId == marker.fromMarkerId :
                    (marker.tool <= 0 ?
                        (string.IsNullOrEmpty(marker.fromMarkerId) ? m.endpoint == 1 - marker.endpoint :
                            m.markerId == marker.fromMarkerId)
                        : m.endpoint == (marker.tool == 2 ? (marker.endpoint == 1 ? 0 : 1) : 0))));
            if (constraint == null) return;
            snappedMovePart = marker.part;
            snappedMovePosition = RulerMath.Constrain(constraint.part.transform.position,
                marker.part.transform.position, Basis());
            SetPosition(snappedMovePart, snappedMovePosition);
        }

        /// <summary>
        /// Rebuilds labels and segments for each measurement, by the tool of its endpoint-0 pin:
        /// circles draw their sections, three-point angles draw two arms with the angle at pin 2,
        /// protractors draw arms from the vertex with placeholders for missing arms while being
        /// placed, and tape pins draw the distance plus one line per branch to its anchor.
        /// Renderers whose key went unused this pass are destroyed.
        /// </summary>
        private void DrawMeasurements(List<ModuleCraftRulerMarker> markers)
        {
            labels.Clear();
            var active = new HashSet<string>();
            foreach (var group in markers.GroupBy(m => m.measurement))
            {
                var start = group.FirstOrDefault(m => m.endpoint == 0);
                var end = group.FirstOrDefault(m => m.endpoint == 1);
                if (start == null) continue;
                if (start.tool == 3) DrawCircle(group.ToList(), active);
                        else
                {
                    if (start.tool == 1 || start.tool == 2)
                    {
                        foreach (var branch in group.Where(m => m.tool == 2 && m.endpoint >= 3))
                            labels.Add(new Label { Position = LinePoint(branch), Text = ((branch.endpoint + (start.tool == 1 ? 0 : 1)).ToString()), Compact = true });
                        DrawAngleBranches(group.ToList(), active);
                    }
                    if (start.tool == 2)
                    {
                        var reference = group.FirstOrDefault(m => m.endpoint == 2);
                        var first = LinePoint(start); labels.Add(new Label { Position = first, Text = "1", Compact = true });
                        if (end == null) continue;
                        var vertex = LinePoint(end);
                        DrawSegment(group.Key + ".1", first, vertex, start.MarkerColor, active);
                        if (reference == null) { labels.Add(new Label { Position = vertex, Text = "2", Compact = true }); continue; }
                        var last = LinePoint(reference);
                        DrawSegment(group.Key + ".2", vertex, last, start.MarkerColor, active);
                        // Pin 2 is passed first as the vertex, with pins 1 and 3 as the arms.
                        float angle = RulerMath.Angle(end.part.transform.position, start.part.transform.position,
                            reference.part.transform.position);
                        labels.Add(new Label { Position = vertex, Text = AngleLabel(angle), LeftAligned = true });
                        labels.Add(new Label { Position = last, Text = "3", Compact = true });
                        continue;
                    }
                    if (start.tool == 1)
                    {
                        var reference = group.FirstOrDefault(m => m.endpoint == 2);
                        var center = start.part.transform.position;
                        // Placeholder arms are drawn only for the protractor currently being
                        // placed.
                        bool drawingNew = placing && angleMode && group.Key == this.group;
                        if ((end == null || reference == null) && !drawingNew) continue;
                        var frame = AngleFrame();
                        var endPosition = end != null ? end.part.transform.position : center + frame * Vector3.right;
                        var referencePosition = reference != null ? reference.part.transform.position : center + frame * Vector3.up;
                        var vertex = LinePoint(start);
                        var firstEnd = end != null ? LinePoint(end) : endPosition + start.part.transform.up * 0.2f;
                        var lastEnd = reference != null ? LinePoint(reference) : referencePosition + start.part.transform.up * 0.2f;
                        DrawSegment(group.Key + ".1", vertex, firstEnd, start.MarkerColor, active);
                        DrawSegment(group.Key + ".2", vertex, lastEnd, start.MarkerColor, active);
                        float angle = RulerMath.Angle(center, endPosition, referencePosition);
                        labels.Add(new Label { Position = vertex, Text = AngleLabel(angle), LeftAligned = true });
                        labels.Add(new Label { Position = firstEnd, Text = "1", Compact = true });
                        labels.Add(new Label { Position = lastEnd, Text = "2", Compact = true });
                        continue;
                    }
                    if (end == null) continue;
                    var p0 = LinePoint(start); var p1 = LinePoint(end);
                    DrawSegment(group.Key, p0, p1, start.MarkerColor, active);
                    labels.Add(new Label { Position = (p0 + p1) * 0.5f,
                        Text = EditorPreferences.MeasurementLength(Vector3.Distance(start.part.transform.position, end.part.transform.position)) });
                    foreach (var branch in group.Where(m => !string.IsNullOrEmpty(m.fromMarkerId)))
                    {
                        var anchor = group.FirstOrDefault(m => m.markerId == branch.fromMarkerId);
                        if (anchor == null) continue;
                        var a = LinePoint(anchor); var b = LinePoint(branch);
                        DrawSegment(group.Key + ".branch." + branch.markerId, a, b, branch.MarkerColor, active);
                        labels.Add(new Label { Position = (a + b) * 0.5f, Text = EditorPreferences.MeasurementLength(Vector3.Distance(anchor.part.transform.position, branch.part.transform.position)) });
                    }
                }
            }
            foreach (var stale in lines.Keys.Where(k => !active.Contains(k)).ToArray())
            {
                Destroy(lines[stale].gameObject);
                lines.Remove(stale);
            }
        }

        /// <summary>
        /// Draws angles made by branch pins. An end that records a reference pin forms an angle at
        /// the pin it branched from, between that reference and the end. Ends without a reference
        /// are paired by endpoint, 3 with 4, 5 with 6 and so on, and drawn from their shared
        /// origin, with an angle only when both ends came from it.
        /// </summary>
        private void DrawAngleBranches(List<ModuleCraftRulerMarker> markers, HashSet<string> active)
        {
            foreach (var end in markers.Where(m => m.tool == 2 && m.endpoint >= 3 && !string.IsNullOrEmpty(m.angleReferenceId)))
            {
                var start = markers.FirstOrDefault(m => m.markerId == end.fromMarkerId);
                var middle = markers.FirstOrDefault(m => m.markerId == end.angleReferenceId);
                if (start == null || middle == null || start == end || middle == end || middle == start) continue;
                string prefix = end.measurement + ".angleSingle." + end.markerId;
                var a = LinePoint(start); var b = LinePoint(middle); var c = LinePoint(end);
                DrawSegment(prefix + ".1", b, a, end.MarkerColor, active);
                DrawSegment(prefix + ".2", a, c, end.MarkerColor, active);
                float angle = RulerMath.Angle(start.part.transform.position,
                    middle.part.transform.position, end.part.transform.position);
                labels.Add(new Label { Position = (a + b + c) / 3f, Text = AngleLabel(angle),
                    LeftAligned = true });
            }
            foreach (var group in markers.Where(m => m.tool == 2 && m.endpoint >= 3 &&
                string.IsNullOrEmpty(m.angleReferenceId)).GroupBy(m => (m.endpoint - 3) / 2))
            {
                var end1 = group.FirstOrDefault(m => m.endpoint % 2 == 1);
                var end2 = group.FirstOrDefault(m => m.endpoint % 2 == 0);
                if (end1 == null || string.IsNullOrEmpty(end1.fromMarkerId)) continue;
                var shared = markers.FirstOrDefault(m => m.markerId == end1.fromMarkerId);
                if (shared == null) continue;
                string prefix = end1.measurement + ".angleBranch." + end1.endpoint;
                var a = LinePoint(shared);
                DrawSegment(prefix + ".1", a, LinePoint(end1), end1.MarkerColor, active);
                if (end2 != null && end2.fromMarkerId == shared.markerId)
                {
                    DrawSegment(prefix + ".2", a, LinePoint(end2), end1.MarkerColor, active);
                    float angle = RulerMath.Angle(shared.part.transform.position,
                        end1.part.transform.position, end2.part.transform.position);
                    labels.Add(new Label { Position = (a + LinePoint(end1) + LinePoint(end2)) / 3f,
                        Text = AngleLabel(angle), LeftAligned = true });
                }
            }
        }

        /// <summary>
        /// Formats exterior and interior angles with two decimals, showing a dash for NaN.
        /// </summary>
        private static string AngleLabel(float interior)
        {
            string internalAngle = float.IsNaN(interior) ? "—" : interior.ToString("F2") + "°";
            string external = float.IsNaN(interior) ? "—" : RulerMath.Exterior(interior).ToString("F2") + "°";
            return L10n.Text("외각 ").TrimEnd() + ": " + external + "\n" +
                L10n.Text("내각 ").TrimEnd() + ": " + internalAngle;
        }

        /// <summary>
        /// Pin position lifted 0.2 m along its up axis, where lines and labels attach.
        /// </summary>
        private static Vector3 LinePoint(ModuleCraftRulerMarker marker)
        {
            return marker.part.transform.position + marker.part.transform.up * 0.2f;
        }

        /// <summary>
        /// Marks the key as drawn this pass, creates its renderer on first use with a shared
        /// material and 0.012 width, then sets colour and both ends. If neither shader is found the
        /// key is marked but nothing is drawn.
        /// </summary>
        private void DrawSegment(string key, Vector3 start, Vector3 end, Color color, HashSet<string> active)
        {
            active.Add(key);
            LineRenderer line;
            if (!lines.TryGetValue(key, out line))
            {
                if (lineMaterial == null)
                {
                    var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                    if (shader == null) return;
                    lineMaterial = new Material(shader);
                }
                var go = new GameObject("CraftSettings.RulerLine");
                line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = lineMaterial;
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.startWidth = line.endWidth = 0.012f;
                lines.Add(key, line);
            }
            line.startColor = line.endColor = color;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
        }

        /// <summary>
        /// Copies a style, centres it and scales its font by the active UI scale percent; without a
        /// size it falls back to the skin font size, then 14. Example: 14 px at scale 125 gives
        /// 17.5, which rounds to 18.
        /// </summary>
        internal static GUIStyle MeasurementStyle(GUIStyle source)
        {
            var style = new GUIStyle(source);
            style.alignment = TextAnchor.MiddleCenter;
            style.padding = new RectOffset(10, 10, 5, 5);
            int basePixels = style.fontSize > 0 ? style.fontSize :
                GUI.skin.font != null && GUI.skin.font.fontSize > 0 ? GUI.skin.font.fontSize : 14;
            style.fontSize = Mathf.RoundToInt(basePixels * EditorPreferences.ActiveScale / 100f);
            return style;
        }

        /// <summary>
        /// Draws a label box above a screen point, skipping points behind the camera (z ≤ 0). Width
        /// is at least 150, or 24 when compact, and at most the screen width minus 20; x is clamped
        /// to a 10-pixel margin, and y is flipped because GUI coordinates grow downward.
        /// </summary>
        internal static void DrawMeasurementLabel(Vector3 point, string text, GUIStyle style,
            bool compact = false, float lift = 2f)
        {
            if (point.z <= 0f || Screen.width <= 20) return;
            var size = style.CalcSize(new GUIContent(text));
            float width = Mathf.Min(Screen.width - 20, Mathf.Max(compact ? 24 : 150, size.x + (compact ? 0 : 20)));
            float height = Mathf.Max(compact ? 22 : 26, size.y + (compact ? 0 : 8));
            GUI.Box(new Rect(Mathf.Clamp(point.x - width * 0.5f, 10f, Mathf.Max(10f, Screen.width - width - 10f)),
                Screen.height - point.y - height - lift, width, height), text, style);
        }

        /// <summary>
        /// Draws labels through the main camera and, while placing, the translated status hint.
        /// </summary>
        private void OnGUI()
        {
            if (EditorUiVisibility.Hidden) return;
            var style = MeasurementStyle(DarkTheme.Skin.box);
            var leftStyle = new GUIStyle(style) { alignment = TextAnchor.MiddleLeft };
            var compactStyle = new GUIStyle(style) { padding = new RectOffset(6, 6, 3, 3) };
            var camera = Camera.main;
            if (camera != null)
            {
                foreach (var label in labels)
                {
                    var point = camera.WorldToScreenPoint(label.Position);
                    var itemStyle = label.Compact ? compactStyle : label.LeftAligned ? leftStyle : style;
                    DrawMeasurementLabel(point, L10n.Text(label.Text), itemStyle, label.Compact, 2f);
                }
            }
            if (placing) EditorNoticeOverlay.DrawHint(L10n.Text(Message), 80f);
        }

        /// <summary>
        /// Undoes what this instance set up: the active reference, hidden stash, event listener,
        /// placement, symmetry override, line objects and material.
        /// </summary>
        private void OnDestroy()
        {
            if (Active == this) Active = null;
            ClearHiddenPins();
            GameEvents.onEditorPartDeleted.Remove(OnMarkerDeleted);
            if (placing) StopPlacement();
            RestoreSymmetry();
            foreach (var line in lines.Values) if (line != null) Destroy(line.gameObject);
            if (lineMaterial != null) Destroy(lineMaterial);
        }

        /// <summary>
        /// The getter discards a stash whose ship or root is no longer current before answering.
        /// </summary>
        public bool HasHiddenPins
        {
            get
            {
                if (hiddenPins != null && (EditorLogic.fetch == null || EditorLogic.fetch.ship != hiddenShip ||
                    EditorLogic.RootPart != hiddenRoot))
                    ClearHiddenPins();
                return hiddenPins != null;
            }
        }

        /// <summary>
        /// Moves all pins into a hidden stash, or restores the stash. Both paths mark removal busy,
        /// save a craft backup, take a snapshot and recheck it after each step that can run other
        /// code, then either reattach the stash shallowest first or detach every pin. Once changes
        /// have begun, a failure tries to roll back through the snapshot and reports when that
        /// could not be done.
        /// </summary>
        public void TogglePins()
        {
            if (HelperRemovalSnapshot.Busy) return;
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null)
            {
                Message = "먼저 기체를 불러오세요.";
                return;
            }
            if (placing || EditorLogic.SelectedPart != null)
            {
                Message = "핀 배치를 마치거나 들고 있는 파츠를 내려놓으세요.";
                return;
            }

            var editor = EditorLogic.fetch;
            HelperRemovalSnapshot attempt = null;
            bool committed = false;
            var previousHiddenPins = hiddenPins;
            var previousHiddenShip = hiddenShip;
            var previousHiddenRoot = hiddenRoot;
            HelperRemovalSnapshot.Busy = true;
            try
            {
                // Read after HasHiddenPins may have discarded a stale stash; the rollback values
                // are taken again for the same reason.
                bool hasHidden = HasHiddenPins;
                previousHiddenPins = hiddenPins;
                previousHiddenShip = hiddenShip;
                previousHiddenRoot = hiddenRoot;
                var ship = editor.ship;
                var root = EditorLogic.RootPart;

                if (hasHidden)
                {
                    var stash = hiddenPins.ToArray();
                    attempt = new HelperRemovalSnapshot(editor, stash.Select(s => s.Part));
                    CraftBackup.Save(ship, "BeforePinRestore");
                    attempt.RequireCurrent();
                    editor.SetBackup();
                    attempt.RequireCurrent();
                    // The stash was replaced during the backup steps, so the restore is abandoned
                    // before any change.
                    if (!ReferenceEquals(hiddenPins, previousHiddenPins))
                        throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");
                    committed = true;
                    // Shallowest first so parents are back before their children.
                    foreach (var saved in stash.OrderBy(s => s.Depth))
                    {
                        attempt.RequireOwner();
                        // Each transform and activation step runs inside a fresh snapshot check
                        // that allows a visual change only for this pin.
                        saved.Restore(ship, root, visual =>
                        {
                            var visualAttempt = new HelperRemovalSnapshot(editor, stash.Select(s => s.Part));
                            visual();
                            visualAttempt.RequireCurrentExceptVisual(saved.Part);
                        });
                        attempt.RequireOwner();
                    }
                    var restored = new HelperRemovalSnapshot(editor, null);
                    foreach (var pin in stash)
                    {
                        GameEvents.onEditorPartPlaced.Fire(pin.Part);
                        restored.RequireCurrent();
                    }
                    GameEvents.onEditorShipModified.Fire(ship);
                    restored.RequireCurrent();
                    editor.SetBackup();
                    restored.RequireCurrent();
                    hiddenPins = null;
                    hiddenShip = null;
                    hiddenRoot = null;
                    trackedColors.Clear();
                    destroyedColors.Clear();
                    Message = stash.Length + "개 핀과 측정선을 복구했습니다.";
                }
                else
                {
            var pins = ship.parts.Where(p => p != null && p.FindModuleImplementing<ModuleCraftRulerMarker>() != null).ToList();
            if (pins.Count == 0) { Message = "제거할 핀이 없습니다."; return; }
            // A blocked set leaves the craft untouched.
            if (!CanRemovePinSet(pins, ship, root))
            {
                Message = "핀을 루트로 사용하거나 핀 아래 일반 파츠가 연결되어 있어 제거할 수 없습니다.";
                return;
            }
            attempt = new HelperRemovalSnapshot(editor, null);
            CraftBackup.Save(ship, "BeforePinRemoval");
            attempt.RequireCurrent();
            editor.SetBackup();
            attempt.RequireCurrent();
            // Checked again after the backup calls, which could have changed the craft.
            if (!CanRemovePinSet(pins, ship, root))
                throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");
            // Records are taken before detaching, while parent links and transforms are still
            // intact.
            var hidden = pins.Select(p => new HiddenPin(p)).ToList();
            committed = true;
            var removedGroup = attempt.Detach(pins, true);
            GameEvents.onEditorShipModified.Fire(ship);
            removedGroup.RequireCurrent();
            editor.SetBackup();
            removedGroup.RequireCurrent();
            hiddenPins = hidden;
            hiddenShip = ship;
            hiddenRoot = root;
            trackedColors.Clear();
            destroyedColors.Clear();
            Message = pins.Count + "개 핀을 제거했습니다. 핀 되돌리기로 복구할 수 있습니다.";
                }
            }
            catch (Exception exception)
            {
                var message = exception.Message;
                if (committed && attempt != null)
                {
                    bool restored = false;
                    try { restored = attempt.TryRestore(); }
                    catch (Exception restoreException) { Debug.LogException(restoreException); }
                    // The failure note and the stash rollback apply only while this attempt still
                    // owns the context.
                    if (!restored && attempt.OwnsContext)
                    {
                        message = "일부 변경을 복구하지 못했습니다. SaveFile/Backup_Craft의 적용 전 백업을 사용하세요: " + message;
                    }
                    if (attempt.OwnsContext)
                    {
                        hiddenPins = previousHiddenPins;
                        hiddenShip = previousHiddenShip;
                        hiddenRoot = previousHiddenRoot;
                    }
                }
                Debug.LogException(exception);
                Message = message;
            }
            finally { HelperRemovalSnapshot.Busy = false; }
        }

        /// <summary>
        /// Destroys stashed pins deepest first when they still form a removable set, and forgets
        /// the stash in every case.
        /// </summary>
        private void ClearHiddenPins()
        {
            if (hiddenPins != null && CanRemovePinSet(hiddenPins.Select(p => p.Part), null, null))
            {
                foreach (var pin in hiddenPins.OrderByDescending(p => p.Depth))
                {
                    if (pin.Part != null)
                    {
                        pin.Part.transform.SetParent(null, true);
                        Destroy(pin.Part.gameObject);
                    }
                }
            }
            hiddenPins = null;
            hiddenShip = null;
            hiddenRoot = null;
        }

        /// <summary>
        /// Invalidates both change caches so the next refresh checks and redraws.
        /// </summary>
        private void ResetRulerRefreshCaches()
        {
            membershipReady = displayReady = false;
            membershipParts.Clear();
            membershipPresent.Clear();
            membershipMarkers.Clear();
            displayMarkers.Clear();
            membershipHeld = membershipMoving = membershipPending = displayMoving = null;
        }

        /// <summary>
        /// Stores the ship part list in order and as a set.
        /// </summary>
        private void RememberMeasurementParts(List<Part> parts)
        {
            membershipParts.Clear();
            membershipParts.AddRange(parts);
            membershipPresent.Clear();
            foreach (var part in parts) if (part != null) membershipPresent.Add(part);
        }

        /// <summary>
        /// True when the part was in the last remembered ship list.
        /// </summary>
        private bool IsLiveMeasurementPart(Part part)
        {
            return part != null && membershipPresent.Contains(part);
        }

        /// <summary>
        /// Runs CheckMissingPins only when one of its inputs changed: destroyed colours, tracked
        /// group count, the held, dragged or pending pin, the ship part list in order, or any
        /// marker's part, colour or active state. During placement or own removals it only records
        /// the part list and invalidates the cache.
        /// </summary>
        private void CheckMissingPinsIfChanged(List<ModuleCraftRulerMarker> markers)
        {
            var parts = EditorLogic.fetch.ship.parts;
            var held = EditorLogic.SelectedPart;
            if (placing || spawning || deletingGroup)
            {
                RememberMeasurementParts(parts);
                membershipReady = false;
                return;
            }
            bool unchanged = membershipReady && destroyedColors.Count == 0 && membershipGroups == trackedColors.Count &&
                ReferenceEquals(held, membershipHeld) && ReferenceEquals(protectedMovingPart, membershipMoving) &&
                ReferenceEquals(pending, membershipPending) && membershipParts.Count == parts.Count &&
                membershipMarkers.Count == markers.Count;
            if (unchanged)
                for (int i = 0; i < parts.Count; i++)
                    if (!ReferenceEquals(parts[i], membershipParts[i])) { unchanged = false; break; }
            if (unchanged)
                for (int i = 0; i < markers.Count; i++)
                    if (!membershipMarkers[i].Same(markers[i])) { unchanged = false; break; }
            if (unchanged) return;
            CheckMissingPins(markers);
            RememberMeasurementParts(parts);
            membershipMarkers.Clear();
            foreach (var marker in markers) membershipMarkers.Add(new MembershipState(marker));
            membershipHeld = held; membershipMoving = protectedMovingPart;
            membershipPending = pending; membershipGroups = trackedColors.Count; membershipReady = true;
        }

        /// <summary>
        /// Redraws only when marker data, placement, Shift, units, language, selected circle,
        /// current group, angle frame, vessel rotation or the dragged circle pin changed. A circle
        /// drag that has just ended always gets a non-render pass so the release is committed.
        /// </summary>
        private void RefreshMeasurementsIfChanged(List<ModuleCraftRulerMarker> markers, bool renderOnly = false)
        {
            var moving = CurrentCircleMove();
            var basis = Basis();
            bool unchanged = displayReady && displayMarkers.Count == markers.Count &&
                displayPlacing == placing && displayShift == Shift &&
                displayImperial == EditorPreferences.ActiveImperial && displayLanguage == L10n.Language &&
                displayCircle == selectedCircle && displayGroup == group && displayPlane == anglePlane && displayQuarter == angleQuarter &&
                displayBasis.Equals(basis) && ReferenceEquals(displayMoving, moving);
            if (unchanged)
                for (int i = 0; i < markers.Count; i++)
                    if (!displayMarkers[i].Same(markers[i])) { unchanged = false; break; }
            if (unchanged && (renderOnly || circleMoving == null || moving != null)) return;
            UpdateCircles(markers, renderOnly);
            DrawMeasurements(markers);
            displayMarkers.Clear();
            foreach (var marker in markers) displayMarkers.Add(new DisplayState(marker));
            displayPlacing = placing; displayShift = Shift;
            displayImperial = EditorPreferences.ActiveImperial;
            displayLanguage = L10n.Language; displayCircle = selectedCircle; displayGroup = group;
            displayPlane = anglePlane; displayQuarter = angleQuarter;
            displayBasis = basis; displayMoving = moving; displayReady = true;
        }

        /// <summary>
        /// Snapshot of one circle pin's pose, attach offsets and circle fields, put back by Restore
        /// when applying new dimensions fails.
        /// </summary>
        private sealed class CircleEditState
        {
            private readonly ModuleCraftRulerMarker marker;
            private readonly Vector3 position;
            private readonly Vector3 attPos;
            private readonly Quaternion rotation;
            private readonly Quaternion attRotation;
            private readonly Quaternion attRotation0;
            private readonly float x;
            private readonly float y;
            private readonly float height;

            public CircleEditState(ModuleCraftRulerMarker value)
            {
                marker = value;
                position = value.part.transform.position;
                rotation = value.part.transform.rotation;
                attPos = value.part.attPos0;
                attRotation = value.part.attRotation;
                attRotation0 = value.part.attRotation0;
                x = value.circleRadiusX;
                y = value.circleRadiusY;
                height = value.circleHeight;
            }

            public void Restore()
            {
                if (marker == null || marker.part == null) return;
                marker.circleRadiusX = x;
                marker.circleRadiusY = y;
                marker.circleHeight = height;
                marker.part.transform.SetPositionAndRotation(position, rotation);
                marker.part.attPos0 = attPos;
                marker.part.attRotation = attRotation;
                marker.part.attRotation0 = attRotation0;
            }
        }

        /// <summary>
        /// World position and text of one label; Compact and LeftAligned pick its style in OnGUI.
        /// </summary>
        private sealed class Label { public Vector3 Position; public string Text; public bool Compact, LeftAligned; }

        /// <summary>
        /// Everything needed to reattach a removed pin: parent, transform parent, world and local
        /// pose, the parent's nodes that pointed at it, and its symmetry counterparts.
        /// </summary>
        private sealed class HiddenPin
        {
            public readonly Part Part;
            public readonly int Depth;
            private readonly Part parent;
            private readonly Transform transformParent;
            private readonly Vector3 position;
            private readonly Vector3 localPosition;
            private readonly Quaternion rotation;
            private readonly Quaternion localRotation;
            private readonly List<AttachNode> nodes;
            private readonly Part[] symmetry;

            public HiddenPin(Part p)
            {
                Part = p;
                Depth = PinDepth(p);
                parent = p.parent;
                transformParent = p.transform.parent;
                position = p.transform.position;
                rotation = p.transform.rotation;
                localPosition = p.transform.localPosition;
                localRotation = p.transform.localRotation;
                nodes = parent == null ? new List<AttachNode>() :
                    parent.attachNodes.Where(n => n != null && n.attachedPart == p).ToList();
                symmetry = p.symmetryCounterparts.ToArray();
                // The parent's surface node counts too when it points at this pin.
                if (parent != null && parent.srfAttachNode != null && parent.srfAttachNode.attachedPart == p)
                    nodes.Add(parent.srfAttachNode);
            }

            /// <summary>
            /// Unlinks the pin from its parent, nodes and ship, detaches its transform and
            /// deactivates it.
            /// </summary>
            public void Hide(ShipConstruct ship)
            {
                if (parent != null) parent.children.Remove(Part);
                foreach (var node in nodes)
                {
                    node.attachedPart = null;
                    node.attachedPartId = 0;
                }
                ship.Remove(Part);
                Part.parent = null;
                Part.potentialParent = null;
                Part.transform.SetParent(null, true);
                Part.gameObject.SetActive(false);
            }

            public void Restore(ShipConstruct ship, Part root)
            {
                Restore(ship, root, null);
            }

            /// <summary>
            /// Reattaches to the original parent if it is still on the ship, else to the root. Node
            /// links come back only on the same parent and when none of those nodes now holds
            /// another part; otherwise the pin is surface-attached and stale node links are
            /// cleared. The local pose is reused on the same parent, else the world pose under the
            /// new one; transform and activation steps may be wrapped by visualChange.
            /// </summary>
            public void Restore(ShipConstruct ship, Part root, Action<Action> visualChange)
            {
                if (Part == null) return;
                var target = parent != null && ship.parts.Contains(parent) ? parent : root;
                if (target == null) return;
                Part.parent = target;
                Part.potentialParent = target;
                if (!target.children.Contains(Part)) target.children.Add(Part);
                // Example: a recorded parent node that now holds another part makes surfaceAttach
                // true.
                bool surfaceAttach = target != parent || nodes.Any(BlocksParent);
                foreach (var node in nodes)
                    if (!surfaceAttach && node.attachedPart == null)
                    {
                        node.attachedPart = Part;
                        node.attachedPartId = Part.craftID;
                    }
                if (surfaceAttach)
                {
                    Part.attachMode = AttachModes.SRF_ATTACH;
                    foreach (var node in Part.attachNodes)
                        if (node != null && node.attachedPart != null && !Part.children.Contains(node.attachedPart))
                        {
                            node.attachedPart = null;
                            node.attachedPartId = 0;
                        }
                }
                if (Part.srfAttachNode != null)
                {
                    Part.srfAttachNode.attachedPart = target;
                    Part.srfAttachNode.attachedPartId = target.craftID;
                }
                Action restoreTransform = target == parent && transformParent != null ? (Action)(() =>
                {
                    Part.transform.SetParent(transformParent, false);
                    Part.transform.localPosition = localPosition;
                    Part.transform.localRotation = localRotation;
                }) : () =>
                {
                    Part.transform.SetParent(target.transform, true);
                    Part.transform.SetPositionAndRotation(position, rotation);
                };
                if (visualChange == null) restoreTransform();
                else visualChange(restoreTransform);
                if (!ship.parts.Contains(Part)) ship.Add(Part);
                // Symmetry links are rebuilt both ways, and only with counterparts still on the
                // ship.
                foreach (var counterpart in symmetry.Where(p => p != null && ship.parts.Contains(p)))
                {
                    if (!Part.symmetryCounterparts.Contains(counterpart)) Part.symmetryCounterparts.Add(counterpart);
                    if (!counterpart.symmetryCounterparts.Contains(Part)) counterpart.symmetryCounterparts.Add(Part);
                }
                Action activate = () => Part.gameObject.SetActive(true);
                if (visualChange == null) activate();
                else visualChange(activate);
                // Recomputes attach offsets from the restored pose.
                SetPosition(Part, Part.transform.position);
                SetRotation(Part, Part.transform.rotation);
            }

            /// <summary>
            /// A node that now holds some other part.
            /// </summary>
            private bool BlocksParent(AttachNode n)
            {
                return n.attachedPart != null && n.attachedPart != Part;
            }
        }

        /// <summary>
        /// Marker, part, colour and active flag from the last membership check; Same compares them
        /// with a marker now.
        /// </summary>
        private struct MembershipState
        {
            public ModuleCraftRulerMarker marker; public Part part; public int color; public bool active;
            public MembershipState(ModuleCraftRulerMarker value)
            { marker = value; part = value == null ? null : value.part; color = value == null ? -1 : value.colorIndex;
              active = part != null && part.gameObject.activeInHierarchy; }
            public bool Same(ModuleCraftRulerMarker value)
            { return ReferenceEquals(marker, value) && ReferenceEquals(part, value == null ? null : value.part) &&
                color == (value == null ? -1 : value.colorIndex) &&
                active == (part != null && part.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Every marker value the drawing reads, world pose included; Same fails if any differs or
        /// the part is gone.
        /// </summary>
        private struct DisplayState
        {
            private readonly ModuleCraftRulerMarker marker;
            private readonly Part part;
            private readonly Vector3 position, color;
            private readonly Quaternion rotation;
            private readonly string group, id, from, reference;
            private readonly int tool, endpoint, section, index;
            private readonly float x, y, height;
            private readonly bool custom;
            public DisplayState(ModuleCraftRulerMarker value)
            {
                marker = value; part = value == null ? null : value.part;
                position = part == null ? Vector3.zero : part.transform.position;
                rotation = part == null ? Quaternion.identity : part.transform.rotation;
                group = value == null ? null : value.measurement; id = value == null ? null : value.markerId;
                from = value == null ? null : value.fromMarkerId; reference = value == null ? null : value.angleReferenceId;
                tool = value == null ? 0 : value.tool; endpoint = value == null ? 0 : value.endpoint;
                index = value == null ? 0 : value.colorIndex;
                section = value == null ? 0 : value.circleSection;
                x = value == null ? 0f : value.circleRadiusX; y = value == null ? 0f : value.circleRadiusY;
                height = value == null ? 0f : value.circleHeight;
                custom = value != null && value.customColorEnabled; color = value == null ? Vector3.zero : value.customColor;
            }
            public bool Same(ModuleCraftRulerMarker value)
            {
                return ReferenceEquals(marker, value) && value != null && ReferenceEquals(part, value.part) && part != null &&
                    position.Equals(part.transform.position) && rotation.Equals(part.transform.rotation) &&
                    group == value.measurement && id == value.markerId && from == value.fromMarkerId &&
                    reference == value.angleReferenceId && tool == value.tool && endpoint == value.endpoint &&
                    section == value.circleSection && index == value.colorIndex && x.Equals(value.circleRadiusX) && y.Equals(value.circleRadiusY) && height.Equals(value.circleHeight) && custom == value.customColorEnabled &&
                    color.Equals(value.customColor);
            }
        }
    }
}
