// Stand-in for the game's assembly (Assembly-CSharp): the vehicle editor's logic (EditorLogic): the craft, the held and selected part, attach, delete, undo and save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using EditorGizmos;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.EventSystems;

public enum EditorScreen {
    Parts = 0,
    Actions = 1,
    Crew = 2,
    Cargo = 3
}

public enum ConstructionMode {
    Place = 0,
    Move = 1,
    Rotate = 2,
    Root = 3
}

// The editor's state machine, reduced to the name of the state it is in.
public class KerbalFSM {
    public string currentStateName { get; private set; }
    public void StartFSM(string initialState) { currentStateName = initialState; }
    internal void GoTo(string state) { currentStateName = state; }
}

public struct Attachment {
    public bool possible;
    public AttachModes mode;
    public Part potentialParent;
    public Part caller;
    public AttachNode callerPartNode;
    public AttachNode otherPartNode;
    public Vector3 position;
    public Quaternion rotation;
}

public class EditorLogicBase : MonoBehaviour {
    protected KerbalFSM fsm;
}

public class EditorLogic : EditorLogicBase {
    private const string StateIdle = "st_idle";
    private const string StatePlace = "st_place";
    private const string StateOffsetSelect = "st_offset_select";
    private const string StateOffsetTweak = "st_offset_tweak";
    private const string StateRotateSelect = "st_rotate_select";
    private const string StateRotateTweak = "st_rotate_tweak";
    private const string StateRootSelect = "st_root_select";

    public static EditorLogic fetch;

    public ShipConstruct ship;
    public EditorScreen editorScreen = EditorScreen.Parts;
    public Camera editorCamera;
    public EditorToolsUI toolsUI;
    public int symmetryMode;
    public int symmetryModeTmp;
    public AudioSource audioSource;
    public AudioClip partGrabClip, partReleaseClip, attachClip, deletePartClip, cannotPlaceClip, tweakGrabClip, tweakReleaseClip, reRootClip;
    public Component partPanelBtn, actionPanelBtn, crewPanelBtn, cargoPanelBtn, switchEditorBtn;
    public TMPro.TMP_InputField shipNameField;
    public TMPro.TMP_InputField shipDescriptionField;

    private Part rootPart;
    private Part selectedPart;
    private Quaternion vesselRotation = Quaternion.identity;
    private GizmoOffset gizmoOffset;
    private GizmoRotate gizmoRotate;
    private float threshold;
    private int symmetryModeBeforeNodeAttachment;
    private int undoLevel;
    private int undoLimit = 32;
    private int undoIndexAtLastSave;
    private string vesselNameAtLastSave = "";
    private string vesselNameAtLastSave_Sanitized = "";
    private Vector3 lastPickPoint;

    public static Part RootPart { get { return fetch != null ? fetch.rootPart : null; } }
    public static Part SelectedPart { get { return fetch != null ? fetch.selectedPart : null; } }
    public static Quaternion VesselRotation { get { return fetch != null ? fetch.vesselRotation : Quaternion.identity; } }
    public string currentStateName { get { return fsm != null ? fsm.currentStateName : null; } }

    // Saving needs parts, a ship name and no part hanging on the cursor.
    private bool AllowSave {
        get {
            return ship != null && ship.parts.Count > 0 && !string.IsNullOrWhiteSpace(NameText()) &&
                (selectedPart == null || ship.parts.Contains(selectedPart));
        }
    }

    private void Awake() {
        fetch = this;
        fsm = new KerbalFSM();
        vesselRotation = EditorDriver.editorFacility == EditorFacility.SPH ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
        ship = new ShipConstruct("Untitled Space Craft", "", EditorDriver.editorFacility) { rotation = vesselRotation };
    }

    private void Start() {
        fsm.StartFSM(StateIdle);
        ShipConstruction.ClearBackups();
        undoLevel = 0;
        undoIndexAtLastSave = 0;
        if (shipNameField != null) shipNameField.text = ship.shipName;
        if (shipDescriptionField != null) shipDescriptionField.text = ship.shipDescription;
    }

    private void OnDestroy() {
        if (fetch == this) fetch = null;
    }

    // The part under the pointer; Ctrl+Z and Ctrl+Y step through the undo states; X steps the symmetry count up and
    // Shift+X down (1 to 8 parts, round); a left click picks, drops or selects a part under the cursor.
    private void Update() {
        if (!HighLogic.LoadedSceneIsEditor) return;
        Mouse.HoveredPart = PartUnderPointer();
        bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (control && InputLockManager.IsUnlocked(ControlTypes.EDITOR_UNDO_REDO) && SelectedPartIsAttachedOrNone()) {
            if (Input.GetKeyDown(KeyCode.Z)) RestoreState(-1);
            else if (Input.GetKeyDown(KeyCode.Y)) RestoreState(1);
        }
        if (!control && Input.GetKeyDown(KeyCode.X) && InputLockManager.IsUnlocked(ControlTypes.EDITOR_SYM_SNAP_UI))
            symmetryMode = (symmetryMode + (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 7 : 1)) % 8;
        if (!SelectedPartIsAttachedOrNone() && !PointerOverUi()) FollowPointer();
        if (Input.GetMouseButtonDown(0) && editorScreen == EditorScreen.Parts && !PointerOverUi()) ClickWorld();
    }

    // A held part follows the pointer: onto the craft part under it, else along the pointer's ray at its distance.
    private void FollowPointer() {
        Camera camera = ViewCamera;
        if (camera == null) return;
        if (pickPart(-1, true, false) != null) { selectedPart.transform.position = lastPickPoint; return; }
        Ray ray = camera.ScreenPointToRay(Input.mousePosition);
        selectedPart.transform.position = ray.GetPoint(Vector3.Distance(ray.origin, selectedPart.transform.position));
    }

    // The camera the editor is seen through: its own, else the main one.
    private Camera ViewCamera { get { return editorCamera != null ? editorCamera : Camera.main; } }

    private bool SelectedPartIsAttachedOrNone() { return selectedPart == null || ship.parts.Contains(selectedPart); }

    private static bool PointerOverUi() {
        EventSystem events = EventSystem.current;
        return events != null && events.IsPointerOverGameObject();
    }

    private void ClickWorld() {
        if (InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE)) return;
        Part hit = pickPart(-1, true, false);
        string state = currentStateName;
        if (state == StatePlace) {
            if (hit != null) DropHeldPart(hit, lastPickPoint);
            else if (rootPart == null) DropHeldPart(null, selectedPart.transform.position);
            return;
        }
        if (hit == null) {
            if (state == StateOffsetTweak || state == StateRotateTweak) Deselect();
            return;
        }
        SelectPart(hit);
    }

    // The part whose collider a ray from the editor camera through the pointer hits first, or null.
    private Part PartUnderPointer() {
        Camera camera = ViewCamera;
        if (camera == null) return null;
        Part best = null;
        float nearest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition), 100000f)) {
            Part part = hit.collider == null ? null : hit.collider.GetComponentInParent<Part>();
            if (part != null && hit.distance < nearest) { nearest = hit.distance; best = part; }
        }
        return best;
    }

    // The part under the cursor (the nearest hit of a ray from the editor camera), or null. The held part is never picked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Part pickPart(int layerMask, bool pickRooted, bool pickRootIfFrozen) {
        Camera camera = ViewCamera;
        if (camera == null) return null;
        Ray ray = camera.ScreenPointToRay(Input.mousePosition);
        Part best = null;
        float nearest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(ray, 100000f)) {
            if (hit.collider == null || (layerMask & (1 << hit.collider.gameObject.layer)) == 0) continue;
            Part part = hit.collider.GetComponentInParent<Part>();
            if (part == null || hit.distance >= nearest) continue;
            if (selectedPart != null && !ship.parts.Contains(selectedPart) && IsInTree(part, selectedPart)) continue;
            if (!pickRooted && part == rootPart) continue;
            best = part;
            nearest = hit.distance;
            lastPickPoint = hit.point;
        }
        return best;
    }

    // ---- undo -----------------------------------------------------------------------------------------------------

    // Drops the redo states, appends the craft as it is now and moves undoLevel onto it.
    public void SetBackup() {
        if (ship == null) return;
        List<ConfigNode> backups = ShipConstruction.backups;
        if (undoLevel < backups.Count) backups.RemoveRange(undoLevel, backups.Count - undoLevel);
        if (undoIndexAtLastSave > backups.Count) undoIndexAtLastSave = -1;
        ShipConstruction.CreateBackup(ship);
        while (backups.Count > Math.Max(1, undoLimit)) {
            backups.RemoveAt(0);
            if (undoIndexAtLastSave >= 0) undoIndexAtLastSave--;
        }
        undoLevel = backups.Count;
    }

    // Loads backups[undoLevel + delta - 1] in place of the craft and moves undoLevel by delta.
    private void RestoreState(int delta) {
        int target = undoLevel + delta;
        if (delta == 0 || target < 1 || target > ShipConstruction.backups.Count) return;
        ConfigNode state = ShipConstruction.backups[target - 1];
        if (state == null || !ReplaceShip(state.CreateCopy())) return;
        undoLevel = target;
        if (delta < 0) GameEvents.onEditorUndo.Fire(ship);
        else GameEvents.onEditorRedo.Fire(ship);
    }

    // ---- loading and saving ---------------------------------------------------------------------------------------

    // A craft chosen in the craft browser: Normal replaces the craft and starts a fresh undo list, Merge puts the
    // loaded craft on the cursor as a held subassembly.
    private void ShipToLoadSelected(ConfigNode craft, CraftBrowserDialog.LoadType loadType) {
        if (craft == null) return;
        if (loadType == CraftBrowserDialog.LoadType.Merge) {
            ShipConstruct merged = ShipConstruction.LoadShip(craft);
            if (merged == null || merged.parts.Count == 0) return;
            DestroyHeldPart();
            Part mergedRoot = merged.parts.First(p => p.parent == null);
            uint next = ShipConstruction.NewCraftID(ship.parts);
            foreach (Part part in merged.parts) if (ship.parts.Any(p => p.craftID == part.craftID)) part.craftID = next++;
            Hold(mergedRoot);
            GameEvents.onEditorLoad.Fire(ship, loadType);
            return;
        }
        if (!ReplaceShip(craft)) {
            ScreenMessages.PostScreenMessage("The craft could not be loaded.", 5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }
        ShipConstruction.ShipConfig = craft;
        ShipConstruction.ClearBackups();
        undoLevel = 0;
        SetBackup();
        undoIndexAtLastSave = undoLevel;
        vesselNameAtLastSave = ship.shipName;
        vesselNameAtLastSave_Sanitized = KSPUtil.SanitizeString(ship.shipName, '_', true);
        GameEvents.onEditorLoad.Fire(ship, loadType);
    }

    // Builds a new ShipConstruct from the node and swaps it in for the current craft, whose parts are destroyed.
    private bool ReplaceShip(ConfigNode craft) {
        ShipConstruct loaded = ShipConstruction.LoadShip(craft);
        if (loaded == null) return false;
        Deselect();
        DestroyHeldPart();
        foreach (Part part in ship.parts) if (part != null) Destroy(part.gameObject);
        ship = loaded;
        ship.shipFacility = EditorDriver.editorFacility;
        rootPart = ship.parts.FirstOrDefault(p => p != null && p.parent == null);
        selectedPart = null;
        fsm.GoTo(ModeState());
        if (shipNameField != null) shipNameField.text = ship.shipName;
        if (shipDescriptionField != null) shipDescriptionField.text = ship.shipDescription;
        return true;
    }

    // Writes saves/<save>/Ships/<VAB|SPH>/<name>.craft with the name and description as typed, then calls onComplete.
    private void saveShip(Callback onComplete) {
        if (!AllowSave) return;
        ship.shipName = NameText();
        if (shipDescriptionField != null) ship.shipDescription = shipDescriptionField.text ?? "";
        string fileName = KSPUtil.SanitizeString(ship.shipName, '_', false);
        string path = ShipConstruction.GetSavePath(fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        ConfigNode craft = ship.SaveShip();
        if (!craft.Save(path)) {
            ScreenMessages.PostScreenMessage("Cannot save " + path, 5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }
        ShipConstruction.ShipConfig = craft;
        undoIndexAtLastSave = undoLevel;
        vesselNameAtLastSave = ship.shipName;
        vesselNameAtLastSave_Sanitized = fileName;
        if (onComplete != null) onComplete();
    }

    private string NameText() {
        string typed = shipNameField != null ? shipNameField.text : null;
        return string.IsNullOrEmpty(typed) ? ship.shipName : typed;
    }

    // ---- placing, picking, deleting -------------------------------------------------------------------------------

    // Makes a part of the given kind and holds it on the cursor (in front of the editor camera), replacing any part held.
    public void SpawnPart(AvailablePart partInfo) {
        if (partInfo == null || partInfo.partPrefab == null) return;
        Deselect();
        DestroyHeldPart();
        Part part = ShipConstruction.CreatePart(partInfo);
        part.craftID = ShipConstruction.NewCraftID(ship.parts);
        part.persistentId = NewPersistentId();
        Camera camera = ViewCamera;
        Vector3 position = camera != null ? camera.transform.position + camera.transform.rotation * Vector3.forward * 10f : Vector3.zero;
        part.transform.SetPositionAndRotation(position, vesselRotation);
        part.initRotation = vesselRotation;
        Hold(part);
        Play(partGrabClip);
    }

    private uint NewPersistentId() {
        uint highest = 0;
        foreach (Part part in ship.parts) if (part != null && part.persistentId > highest) highest = part.persistentId;
        return highest + 1u;
    }

    private void Hold(Part part) {
        selectedPart = part;
        fsm.GoTo(StatePlace);
    }

    // Attaches a part to a parent as the game does on a drop: parented, wired through the attach node, offsets
    // recorded relative to the parent, and the part with its subtree added to the craft. Fires no events.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void attachPart(Part part, Attachment attach) {
        Part parent = attach.potentialParent;
        if (part == null || parent == null) return;
        part.transform.SetPositionAndRotation(attach.position, attach.rotation);
        part.attachMode = attach.mode;
        part.parent = parent;
        part.potentialParent = parent;
        if (!parent.children.Contains(part)) parent.children.Add(part);
        part.transform.SetParent(parent.transform, true);
        AttachNode own = attach.callerPartNode ?? (attach.mode == AttachModes.SRF_ATTACH ? part.srfAttachNode : null);
        if (own != null) {
            own.owner = part;
            own.attachedPart = parent;
            own.attachedPartId = parent.craftID;
        }
        if (attach.otherPartNode != null) {
            attach.otherPartNode.attachedPart = part;
            attach.otherPartNode.attachedPartId = part.craftID;
        }
        part.attPos0 = parent.transform.InverseTransformPoint(attach.position);
        part.attPos = Vector3.zero;
        part.attRotation0 = Quaternion.Inverse(parent.transform.rotation) * attach.rotation;
        part.attRotation = part.attRotation0;
        foreach (Part member in Tree(part)) ship.Add(member);
    }

    // Drops the held part surface-attached to target at the point (target null: the held part becomes the root of an
    // empty craft). Fires onEditorPartPlaced and onEditorShipModified and records an undo state.
    private bool DropHeldPart(Part target, Vector3 point) {
        Part held = selectedPart;
        if (held == null || ship.parts.Contains(held)) return false;
        if (target == null) {
            if (rootPart != null) return false;
            held.transform.position = point;
            rootPart = held;
            foreach (Part member in Tree(held)) ship.Add(member);
            ship.parts.Remove(held);
            ship.parts.Insert(0, held);
        }
        else {
            if (!ship.parts.Contains(target) || IsInTree(target, held)) {
                Play(cannotPlaceClip);
                return false;
            }
            attachPart(held, new Attachment {
                possible = true, mode = AttachModes.SRF_ATTACH, potentialParent = target, caller = held,
                callerPartNode = held.srfAttachNode, position = point, rotation = held.transform.rotation
            });
        }
        selectedPart = null;
        fsm.GoTo(ModeState());
        Play(attachClip);
        GameEvents.onEditorPartPlaced.Fire(held);
        GameEvents.onEditorShipModified.Fire(ship);
        SetBackup();
        return true;
    }

    // Place mode: detaches a craft part with its subtree and holds it on the cursor. Move and Rotate: selects the part
    // for the offset or rotate gizmo.
    private bool SelectPart(Part part) {
        if (part == null || ship == null || !ship.parts.Contains(part)) return false;
        ConstructionMode mode = toolsUI != null ? toolsUI.constructionMode : ConstructionMode.Place;
        if (mode == ConstructionMode.Move || mode == ConstructionMode.Rotate) {
            Deselect();
            selectedPart = part;
            if (mode == ConstructionMode.Move) {
                gizmoOffset = GizmoOffset.Attach(part.transform, vesselRotation, onOffsetGizmoUpdate, onOffsetGizmoUpdated, editorCamera);
                fsm.GoTo(StateOffsetTweak);
            }
            else {
                gizmoRotate = GizmoRotate.Attach(part.transform, vesselRotation, onRotateGizmoUpdate, onRotateGizmoUpdated, editorCamera);
                fsm.GoTo(StateRotateTweak);
            }
            Play(tweakGrabClip);
            return true;
        }
        if (mode != ConstructionMode.Place || selectedPart != null || part == rootPart) return false;
        if (InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE)) return false;
        Detach(part);
        foreach (Part member in Tree(part)) ship.parts.Remove(member);
        Hold(part);
        Play(partGrabClip);
        GameEvents.onEditorShipModified.Fire(ship);
        return true;
    }

    private static void Detach(Part part) {
        Part parent = part.parent;
        if (parent != null) {
            parent.children.Remove(part);
            foreach (AttachNode node in parent.attachNodes) if (node != null && node.attachedPart == part) { node.attachedPart = null; node.attachedPartId = 0; }
            if (parent.srfAttachNode != null && parent.srfAttachNode.attachedPart == part) { parent.srfAttachNode.attachedPart = null; parent.srfAttachNode.attachedPartId = 0; }
        }
        foreach (AttachNode node in part.attachNodes) if (node != null && node.attachedPart == parent) { node.attachedPart = null; node.attachedPartId = 0; }
        if (part.srfAttachNode != null && part.srfAttachNode.attachedPart == parent) { part.srfAttachNode.attachedPart = null; part.srfAttachNode.attachedPartId = 0; }
        part.parent = null;
        part.transform.SetParent(null, true);
    }

    // Deletes a craft part (the root: the whole craft) with its subtree and fires onEditorPartDeleted.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeletePart(Part part) { Delete(part); }

    // Deletes the part held on the cursor or selected by a gizmo, with its subtree.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroySelectedPart() { Delete(selectedPart); }

    private void Delete(Part part) {
        if (part == null) return;
        bool attached = ship.parts.Contains(part);
        RemovePart(part);
        GameEvents.onEditorPartDeleted.Fire(part);
        if (!attached) return;
        GameEvents.onEditorShipModified.Fire(ship);
        SetBackup();
    }

    private void RemovePart(Part part) {
        if (part == selectedPart || IsInTree(selectedPart, part)) { Deselect(); selectedPart = null; fsm.GoTo(ModeState()); }
        List<Part> doomed = part == rootPart ? ship.parts.ToList() : Tree(part);
        if (!doomed.Contains(part)) doomed.Add(part);
        Detach(part);
        foreach (Part member in doomed) {
            ship.parts.Remove(member);
            foreach (Part other in ship.parts) other.symmetryCounterparts.Remove(member);
        }
        if (part == rootPart) rootPart = null;
        Play(deletePartClip);
        foreach (Part member in doomed) if (member != null) Destroy(member.gameObject);
    }

    private void DestroyHeldPart() {
        Part held = selectedPart;
        if (held == null || ship.parts.Contains(held)) return;
        selectedPart = null;
        fsm.GoTo(ModeState());
        foreach (Part member in Tree(held)) Destroy(member.gameObject);
    }

    // The part and everything attached below it, parents first.
    private static List<Part> Tree(Part part) {
        List<Part> result = new List<Part>();
        if (part == null) return result;
        Queue<Part> pending = new Queue<Part>();
        pending.Enqueue(part);
        while (pending.Count > 0) {
            Part next = pending.Dequeue();
            if (next == null || result.Contains(next)) continue;
            result.Add(next);
            foreach (Part child in next.children) pending.Enqueue(child);
        }
        return result;
    }

    private static bool IsInTree(Part part, Part top) {
        for (Part p = part; p != null && top != null; p = p.parent) if (p == top) return true;
        return false;
    }

    // ---- tools and gizmos -----------------------------------------------------------------------------------------

    internal void OnModeChanged(ConstructionMode mode) {
        Deselect();
        if (selectedPart == null) fsm.GoTo(ModeState());
    }

    private string ModeState() {
        ConstructionMode mode = toolsUI != null ? toolsUI.constructionMode : ConstructionMode.Place;
        switch (mode) {
            case ConstructionMode.Move: return StateOffsetSelect;
            case ConstructionMode.Rotate: return StateRotateSelect;
            case ConstructionMode.Root: return StateRootSelect;
            default: return StateIdle;
        }
    }

    // Lets go of a part selected by a gizmo; the part stays where it is on the craft.
    private void Deselect() {
        if (gizmoOffset != null) { gizmoOffset.Detach(); gizmoOffset = null; }
        if (gizmoRotate != null) { gizmoRotate.Detach(); gizmoRotate = null; }
        if (selectedPart != null && ship.parts.Contains(selectedPart)) {
            selectedPart = null;
            fsm.GoTo(ModeState());
            Play(tweakReleaseClip);
        }
    }

    // Offset gizmo drag: moves the selected part by dPos from where the drag started. A part on a parent stays within
    // threshold of its attach point; Shift (fine offset) uses the game setting as that threshold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void onOffsetGizmoUpdate(Vector3 dPos) {
        Part part = selectedPart;
        if (part == null || gizmoOffset == null) return;
        float limit;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) limit = GameSettings.VAB_FINE_OFFSET_THRESHOLD;
        else limit = OffsetLimit(part);
        threshold = limit;
        Vector3 target = gizmoOffset.StartPosition + dPos;
        if (part.parent == null) { part.transform.position = target; return; }
        Transform parent = part.parent.transform;
        Vector3 offset = parent.InverseTransformPoint(target) - part.attPos0;
        if (offset.magnitude > threshold) offset = offset.normalized * threshold;
        part.attPos = offset;
        part.transform.position = parent.TransformPoint(part.attPos0 + offset);
    }

    // How far a part may leave its attach point: the larger extent of the part and its parent.
    private static float OffsetLimit(Part part) {
        return Mathf.Max(Extent(part), part.parent != null ? Extent(part.parent) : 0f);
    }

    private static float Extent(Part part) {
        float extent = 0f;
        foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(false)) {
            if (renderer == null || renderer.GetComponentInParent<Part>() != part) continue;
            extent = Mathf.Max(extent, renderer.bounds.extents.magnitude);
        }
        return extent > 0f ? extent : 1f;
    }

    private void onOffsetGizmoUpdated(Vector3 dPos) {
        if (selectedPart == null) return;
        GameEvents.onEditorShipModified.Fire(ship);
        SetBackup();
    }

    private void onRotateGizmoUpdate(Quaternion rotation) {
        Part part = selectedPart;
        if (part == null) return;
        part.transform.rotation = rotation;
        if (part.parent != null) part.attRotation = Quaternion.Inverse(part.parent.transform.rotation) * rotation;
    }

    private void onRotateGizmoUpdated(Quaternion rotation) {
        if (selectedPart == null) return;
        GameEvents.onEditorShipModified.Fire(ship);
        SetBackup();
    }

    public void SelectPanelParts() { editorScreen = EditorScreen.Parts; }

    public void SelectPanelActions() {
        Deselect();
        editorScreen = EditorScreen.Actions;
    }

    private void Play(AudioClip clip) {
        if (audioSource != null && clip != null) audioSource.PlayOneShot(clip, 1f);
    }

    // ---- host hooks: what the player does with the mouse, for the start program -----------------------------------

    // Loads a .craft file as the craft browser would (replacing the craft). False if the file does not load.
    public bool HostLoadCraft(string path) {
        ConfigNode craft = File.Exists(path) ? ConfigNode.Load(path) : null;
        if (craft == null) return false;
        ShipConstruct before = ship;
        ShipToLoadSelected(craft, CraftBrowserDialog.LoadType.Normal);
        return !ReferenceEquals(before, ship);
    }

    // The launch button: the craft as it stands is written to saves/<save>/Ships/<VAB|SPH>/Auto-Saved Ship.craft, the
    // file the flight scene builds the vessel from; null when there is nothing to launch or the file cannot be written.
    public string HostLaunch() {
        if (rootPart == null || !SelectedPartIsAttachedOrNone()) return null;
        ship.shipName = NameText();
        string path = ShipConstruction.GetSavePath("Auto-Saved Ship");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        ShipConstruction.ShipConfig = ship.SaveShip();
        return ShipConstruction.ShipConfig.Save(path) ? path : null;
    }

    // Picks a part of the named kind from the part list onto the cursor; returns it (null for an unknown name).
    public Part HostSpawnPart(string partName) {
        SpawnPart(PartLoader.getPartInfoByName(partName));
        return selectedPart != null && !ship.parts.Contains(selectedPart) ? selectedPart : null;
    }

    // Drops the held part surface-attached to target, at the point of target nearest the camera (or at a given world
    // point); with no target and an empty craft the held part becomes the root.
    public bool HostDropOn(Part target) {
        if (selectedPart == null) return false;
        return DropHeldPart(target, target != null ? SurfacePoint(target) : selectedPart.transform.position);
    }

    public bool HostDropOn(Part target, Vector3 worldPoint) { return DropHeldPart(target, worldPoint); }

    // Clicks a craft part: in Place mode it is picked up with its subtree, in Move/Rotate mode it gets the gizmo.
    public bool HostSelect(Part part) { return SelectPart(part); }

    // Deletes a part as dropping it on the part list would (the Harmony-patched DeletePart).
    public bool HostDelete(Part part) {
        if (part == null) return false;
        bool present = ship.parts.Contains(part) || part == selectedPart;
        DeletePart(part);
        return present && !ship.parts.Contains(part);
    }

    private Vector3 SurfacePoint(Part target) {
        Camera camera = ViewCamera;
        Vector3 center = target.transform.position;
        Vector3 toCamera = camera != null ? camera.transform.position - center : -Vector3.forward;
        toCamera.y = 0f;
        if (toCamera.sqrMagnitude < 1e-6f) toCamera = -Vector3.forward;
        return center + toCamera.normalized * Extent(target) * 0.5f;
    }
}
