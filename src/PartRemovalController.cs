/*
 * Hides the parts of the editor's current craft that are classified as mod or DLC parts and can
 * bring them back. A snapshot list of Saved records keeps each part's parent, world pose, attach
 * offsets, origin, symmetry and node links. Rebuild turns that snapshot and the two flags mods and
 * dlc into a relinked ship whose removed parts are deactivated and left out of the part list.
 * Buttons only queue a request, and Update runs it on the next frame if the editor, ship, root,
 * snapshot and part set are unchanged. Toggle backs up, rebuilds and, on failure, rebuilds with
 * the old flags or releases the snapshot. Validate drops a stale snapshot through Release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CraftSettings {
public sealed class PartRemovalController : MonoBehaviour {
    /// <summary>
    /// The most recently awakened instance, read by IsTemporarilyHidden; OnDestroy clears it only
    /// if it still points to the instance being destroyed.
    /// </summary>
    static PartRemovalController active;
    /// <summary>
    /// Reflection handle on EditorLogic's rootPart field, public or not; Rebuild writes the new
    /// root through it, and Toggle refuses to run when it could not be found.
    /// </summary>
    static readonly FieldInfo rootField = typeof(EditorLogic).GetField("rootPart", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Snapshot of one part, so that links Rebuild clears to hide parts can be written back on a
    /// later rebuild.
    /// </summary>
    sealed class Saved {
        public Part part;
        public Part parent;
        public Transform transformParent;
        public Vector3 position;
        public Vector3 attPos;
        public Quaternion rotation, attRotation, attRotation0;
        public AttachModes mode;
        public PartOrigin origin;
        private readonly AttachNode surface;
        private readonly List<AttachNode> nodes;
        private readonly List<Part> targets;
        public List<Part> symmetry;
        private readonly List<uint> ids;
        static Part TargetOf(AttachNode n) => n.attachedPart;
        static uint IdOf(AttachNode n) => n.attachedPartId;
        /// <summary>
        /// nodes comes from Nodes(p), so the surface node, if any, is last; targets and ids are
        /// parallel lists with the same index as nodes.
        /// </summary>
        public Saved(Part p) {
            part = p;
            parent = p.parent;
            transformParent = p.transform.parent;
            position = p.transform.position;
            rotation = p.transform.rotation;
            attPos = p.attPos0;
            attRotation = p.attRotation;
            attRotation0 = p.attRotation0;
            mode = p.attachMode;
            origin = PartRemovalController.Origin(p);
            symmetry = p.symmetryCounterparts.ToList();
            surface = p.srfAttachNode;
            nodes = PartRemovalController.Nodes(p).ToList();
            targets = Enumerable.ToList<Part>(Enumerable.Select<AttachNode, Part>(nodes, TargetOf));
            ids = Enumerable.ToList<uint>(Enumerable.Select<AttachNode, uint>(nodes, IdOf));
        }
        /// <summary>
        /// Copies the lists so that changing the copy's offsets or links leaves the older record
        /// untouched; the AttachNode objects themselves are shared.
        /// </summary>
        public Saved(Saved other) {
            part = other.part;
            parent = other.parent;
            transformParent = other.transformParent;
            position = other.position;
            rotation = other.rotation;
            attPos = other.attPos;
            attRotation = other.attRotation;
            attRotation0 = other.attRotation0;
            mode = other.mode;
            origin = other.origin;
            symmetry = Enumerable.ToList<Part>(other.symmetry);
            surface = other.surface;
            nodes = Enumerable.ToList<AttachNode>(other.nodes);
            targets = Enumerable.ToList<Part>(other.targets);
            ids = Enumerable.ToList<uint>(other.ids);
        }
        /// <summary>
        /// A fresh snapshot taken while parts are hidden sees their links already cleared, so this
        /// copies back, from the prior record, only symmetry entries and node links that point to
        /// concealed parts. Nodes are matched by reference, and a slot is filled only when it is
        /// empty now; for example, if node N is at index 2 with no target and was at index 1 linked
        /// to hidden part H, targets[2] becomes H and ids[2] takes H's old id.
        /// </summary>
        public void RestoreHiddenLinks(Saved prior, HashSet<Part> concealed) {
            foreach (Part p in prior.symmetry)
                if (p != null && concealed.Contains(p) && !symmetry.Contains(p))
                    symmetry.Add(p);

            for (int i = 0; i < nodes.Count; i++) {
                int j = prior.nodes.IndexOf(nodes[i]);
                if (targets[i] == null && j >= 0 && prior.targets[j] != null && concealed.Contains(prior.targets[j])) {
                    targets[i] = prior.targets[j];
                    ids[i] = prior.ids[j];
                }
            }
        }
        /// <summary>
        /// True when any node target, symmetry counterpart or compound target exists outside the
        /// given set; null entries are ignored.
        /// </summary>
        public bool HasExternalLinks(HashSet<Part> all) =>
            Enumerable.Any<Part>(targets, (Part p) => p != null && !all.Contains(p)) ||
            Enumerable.Any(symmetry, p => p != null && !all.Contains(p)) || (part is CompoundPart cp && cp.target != null && !all.Contains(cp.target));
        /// <summary>
        /// Writes the saved surface node and every node's target and id back, so each rebuild
        /// starts from the snapshot's links rather than from the previous rebuild's cleared ones.
        /// </summary>
        public void RestoreNodes() {
            part.srfAttachNode = surface;
            for (int i = 0; i < nodes.Count; i++) {
                nodes[i].attachedPart = targets[i];
                nodes[i].attachedPartId = ids[i];
            }
        }
    }

    /// <summary>
    /// Parts deactivated by the last Rebuild; cleared and refilled on each rebuild.
    /// </summary>
    readonly HashSet<Part> hidden = new HashSet<Part>();
    /// <summary>
    /// Null while nothing is hidden. Captured in parent-depth order, and Rebuild makes the first
    /// surviving entry the root.
    /// </summary>
    List<Saved> saved;
    /// <summary>
    /// The ship, editor and root the snapshot belongs to; Validate releases everything when the
    /// live editor no longer matches them.
    /// </summary>
    ShipConstruct owner;
    EditorLogic ownerEditor;
    Part currentRoot;
    /// <summary>
    /// busy blocks re-entry during Toggle and FinishAttachedSelection; rebuildChanged turns true
    /// once Rebuild starts changing parts, and rebuildRollbackSafe records whether the context
    /// still matched when Rebuild ended.
    /// </summary>
    bool busy, rebuildChanged, rebuildRollbackSafe, mods, dlc;
    /// <summary>
    /// At most one deferred request; Update runs it and clears the field.
    /// </summary>
    System.Action pendingCategory;
    string result;

    void Awake() { active = this; }
    public static bool IsTemporarilyHidden(Part part) => active != null && part != null && active.hidden.Contains(part);
    /// <summary>
    /// Also true with no root part while a snapshot exists, since then everything may be hidden and
    /// can still be restored.
    /// </summary>
    public bool HasCraftOrRestore { get { Validate(); return EditorLogic.fetch != null && EditorLogic.fetch.ship != null && (EditorLogic.RootPart != null || saved != null); } }
    /// <summary>
    /// The local active shadows the static field. The button is disabled while busy, while a
    /// request is pending or when there is nothing to act on, and GUI.enabled is restored even if
    /// drawing throws.
    /// </summary>
    public void DrawCategoryIcon(bool modCategory) {
        Validate();
        bool active = modCategory ? mods : dlc;
        bool wasEnabled = GUI.enabled;
        GUI.enabled = wasEnabled && !busy && pendingCategory == null && HasCraftOrRestore;
        try {
            if (DarkTheme.IconButton(active ? "undo" : "remove_key", L10n.Text(modCategory ? active ? "모드 부품 제거 취소" : "모드 부품 제거" : active ? "DLC 부품 제거 취소" : "DLC 부품 제거")))
                QueueCategory(modCategory);
        }
        finally { GUI.enabled = wasEnabled; }
    }
    public void DrawResult() { if (result != null) Ui.Label(result, new GUIStyle(GUI.skin.label) { wordWrap = true }); }
    /// <summary>
    /// Captures the editor, ship, root, snapshot, part set and flags now; the deferred action calls
    /// Toggle only if all of them still match when Update runs, otherwise the click is dropped
    /// without a message.
    /// </summary>
    void QueueCategory(bool modCategory) {
        if (busy || pendingCategory != null || !HasCraftOrRestore) return;
        var editor = EditorLogic.fetch; var ship = editor.ship; var root = EditorLogic.RootPart; var snapshot = saved;
        var members = new HashSet<Part>(ship.parts);
        bool oldMods = mods, oldDlc = dlc;
        pendingCategory = () => {
            if (!HighLogic.LoadedSceneIsEditor || !ReferenceEquals(editor, EditorLogic.fetch) || !ReferenceEquals(ship, editor.ship) ||
                EditorLogic.RootPart != root || !ReferenceEquals(snapshot, saved) || mods != oldMods || dlc != oldDlc || !SameMembers(ship, members)) return;
            Toggle(modCategory);
        };
    }
    /// <summary>
    /// The field is cleared before invoking, so a throwing request is not run again on the next
    /// frame.
    /// </summary>
    void Update() { var target = pendingCategory; pendingCategory = null; target?.Invoke(); }
    public void DrawButtons() {
        Validate();
        if (EditorLogic.fetch == null || (EditorLogic.RootPart == null && saved == null)) return;
        GUILayout.BeginHorizontal();
        if (Ui.Button(mods ? "모드 부품 제거 취소" : "모드 부품 제거", GUILayout.Height(40f))) QueueCategory(true);
        if (Ui.Button(dlc ? "DLC 부품 제거 취소" : "DLC 부품 제거", GUILayout.Height(40f))) QueueCategory(false);
        GUILayout.EndHorizontal(); DrawResult();
    }
    /// <summary>
    /// Releases the snapshot when the editor instance, ship or root differs from the recorded ones,
    /// when a hidden part has been destroyed (Unity reports destroyed objects as null), or when a
    /// hidden part shows up in the ship list again.
    /// </summary>
    void Validate() {
        if (saved == null) return;
        if (EditorLogic.fetch == null || (ownerEditor != null && !ReferenceEquals(EditorLogic.fetch, ownerEditor)) || EditorLogic.fetch.ship != owner || EditorLogic.RootPart != currentRoot ||
            hidden.Any(static p => p == null) || owner.parts.Any(hidden.Contains)) Release();
    }
    void Toggle(bool modCategory) {
        if (busy) return;
        Validate();
        EditorLogic editor = EditorLogic.fetch;
        if (editor == null || editor.ship == null) return;
        // A part held on the offset or rotate gizmo must be placed first, since its links would
        // otherwise be captured mid-edit.
        if (!FinishAttachedSelection(editor)) { Ui.Message("들고 있는 파츠를 내려놓으세요.", 4f); return; }
        if (rootField == null) { Ui.Message("중심파츠를 확인할 수 없습니다.", 5f); return; }
        bool oldMods = mods, oldDlc = dlc;
        ShipConstruct expectedShip = editor.ship; Part expectedRoot = EditorLogic.RootPart;
        HashSet<Part> expectedMembers = new(expectedShip.parts);
        List<Saved> expectedSaved = null;
        bool mutated = false, rebuildComplete = false;
        busy = true;
        try {
            // Parts may have been added or moved since the last rebuild, so the snapshot is
            // refreshed before any flag changes.
            if (saved != null) RefreshSnapshotForCurrentParts();
            // Only the chosen category's flag flips; the other is kept.
            bool nextMods = modCategory ? !mods : mods;
            bool nextDlc = modCategory ? dlc : !dlc;
            if (saved == null) {
                var candidates = Enumerable.ToList<Part>(Enumerable.Where<Part>(editor.ship.parts, p => p != null));
                // On a first removal with no part of the chosen category, nothing is captured and
                // zero is reported.
                if (!candidates.Any(p => Origin(p) == (modCategory ? PartOrigin.Mod : PartOrigin.Dlc))) { result = "0개가 제거되었습니다."; return; }
                // Ordering by Depth puts parents before their children, so the shallowest part,
                // normally the root, comes first.
                saved = Enumerable.ToList<Saved>(Enumerable.Select<Part, Saved>(Enumerable.OrderBy<Part, int>(candidates, Depth), p => new Saved(p)));
                owner = expectedShip; ownerEditor = editor; currentRoot = expectedRoot;
            }
            expectedSaved = saved;
            if (ownerEditor == null) ownerEditor = editor;
            // Backups may raise editor events, so the context is checked again after each one.
            RequireRemovalContext(editor, expectedShip, expectedRoot, expectedSaved, expectedMembers);
            if (owner.parts.Count > 0) {
                CraftBackup.Save(expectedShip, modCategory ? mods ? "BeforeModRestore" : "BeforeModRemoval" : dlc ? "BeforeDLCRestore" : "BeforeDLCRemoval");
                RequireRemovalContext(editor, expectedShip, expectedRoot, expectedSaved, expectedMembers);
                editor.SetBackup();
                RequireRemovalContext(editor, expectedShip, expectedRoot, expectedSaved, expectedMembers);
            }
            // removing holds the flag before the toggle, so true here means this call restores
            // parts. With 30 parts and 8 mod parts hidden, 30 becomes 22 and count is 8; restoring
            // gives 30 minus 22, again 8.
            int oldCount = owner.parts.Count; bool removing = modCategory ? mods : dlc;
            mutated = true;
            Rebuild(nextMods, nextDlc);
            rebuildComplete = true;
            mods = nextMods; dlc = nextDlc;
            // Rebuild changes the root and the part list, so the expected values are reset before
            // the remaining checks.
            expectedRoot = currentRoot;
            expectedMembers = new HashSet<Part>(expectedShip.parts);
            RequireRemovalContext(editor, expectedShip, expectedRoot, expectedSaved, expectedMembers);
            int count = removing ? owner.parts.Count - oldCount : oldCount - owner.parts.Count;
            result = Math.Max(0, count) + (removing ? "개가 복구되었습니다." : "개가 제거되었습니다.");
            GameEvents.onEditorShipModified.Fire(expectedShip);
            RequireRemovalContext(editor, expectedShip, expectedRoot, expectedSaved, expectedMembers);
            if (expectedShip.parts.Count > 0) editor.SetBackup();
            RequireRemovalContext(editor, expectedShip, expectedRoot, expectedSaved, expectedMembers);
            // With both flags off nothing is hidden any more, so the snapshot is dropped.
            if (!mods && !dlc) { saved = null; owner = null; ownerEditor = null; hidden.Clear(); }
        }
        catch (Exception e) {
            try {
                // currentRoot is used because Rebuild may already have changed the root. If
                // Rebuild failed partway, rollback is allowed only when it changed nothing and the
                // part set matches, or when it reported the context still current at its end.
                bool revalidated = expectedSaved != null && RemovalContextCurrent(editor, expectedShip, currentRoot, expectedSaved, null) &&
                    (mutated && !rebuildComplete ? !rebuildChanged ? SameMembers(expectedShip, expectedMembers) : rebuildRollbackSafe : SameMembers(expectedShip, expectedMembers));
                if (revalidated) {
                    // Rebuilding with the old flags recreates the previous arrangement from the
                    // same snapshot.
                    if (mutated && (rebuildComplete || rebuildChanged)) Rebuild(oldMods, oldDlc);
                    mods = oldMods; dlc = oldDlc;
                    if (!mods && !dlc) { saved = null; owner = null; ownerEditor = null; hidden.Clear(); }
                }
                else if (expectedSaved != null && ReferenceEquals(saved, expectedSaved)) Release();
            }
            catch (Exception rb) { Debug.LogException(rb); }
            Debug.LogException(e); Ui.Message(e.Message, 6f);
        }
        finally { busy = false; }
    }
    static PartOrigin Origin(Part part) => PartOriginRules.ClassifyPart(part);

    /// <summary>
    /// Returns true when nothing is selected. A selected part is handled only if it belongs to the
    /// ship, the tools exist, the editor is in the offset or rotate tweak state and, unless it is
    /// the root, its parent is also in the ship.
    /// </summary>
    bool FinishAttachedSelection(EditorLogic editor) {
        Part selected = EditorLogic.SelectedPart;
        if (selected == null) return true;
        ShipConstruct ship = editor.ship;
        Part root = EditorLogic.RootPart;
        var snapshot = saved;
        if (ship == null || !ship.parts.Contains(selected) || editor.toolsUI == null || (editor.currentStateName != "st_offset_tweak" && editor.currentStateName != "st_rotate_tweak")) return false;
        if (selected != root) {
            if (selected.parent == null || !ship.parts.Contains(selected.parent)) return false;
        }
        var members = new HashSet<Part>(ship.parts);
        busy = true;
        try {
            // Switching the tools to Place is expected to drop the held part; success also
            // requires that nothing else changed and that the selection is empty afterwards.
            editor.toolsUI.SetMode(ConstructionMode.Place, true);
            return ReferenceEquals(editor, EditorLogic.fetch) && ReferenceEquals(ship, editor.ship) && EditorLogic.RootPart == root &&
                ReferenceEquals(snapshot, saved) && SameMembers(ship, members) && EditorLogic.SelectedPart == null;
        }
        catch (Exception e) { Debug.LogException(e); return false; }
        finally { busy = false; }
    }

    /// <summary>
    /// Rebuilds the snapshot from the live ship, refusing null entries, duplicates and parents
    /// outside the list. Visible parts get fresh records with links to hidden parts copied back,
    /// hidden parts keep their old records, and parts new to the ship are appended at the end.
    /// </summary>
    void RefreshSnapshotForCurrentParts() {
        var current = owner.parts.Where(p => p != null).ToList();
        var present = new HashSet<Part>(current);
        if (current.Count != owner.parts.Count || current.Count != present.Count || current.Any(p => p.parent != null && !present.Contains(p.parent)))
            throw new InvalidOperationException("부품 목록이 변경되었습니다. 추가한 부품을 정리한 뒤 복구하세요.");
        var oldByPart = saved.ToDictionary(static s => s.part, static s => s);
        var currentByPart = current.ToDictionary(static p => p, static p => new Saved(p));
        foreach (var item in currentByPart)
            if (oldByPart.TryGetValue(item.Key, out Saved old)) item.Value.RestoreHiddenLinks(old, hidden);

        var next = new List<Saved>();
        foreach (Saved old in saved) {
            Saved replacement;
            if (hidden.Contains(old.part)) {
                replacement = new Saved(old);
                if (replacement.parent != null && oldByPart.TryGetValue(replacement.parent, out Saved oldParent) &&
                    currentByPart.TryGetValue(replacement.parent, out Saved parentNow) &&
                    (!oldParent.position.Equals(parentNow.position) || !oldParent.rotation.Equals(parentNow.rotation))) {
                    // The hidden part's saved world pose stays fixed, so when its parent moved or
                    // turned its offsets are recomputed against the parent's current transform.
                    replacement.attPos = replacement.parent.transform.InverseTransformPoint(replacement.position);
                    replacement.attRotation0 = Quaternion.Inverse(replacement.parent.transform.rotation) * replacement.rotation;
                    replacement.attRotation = replacement.attRotation0;
                }
            } else if (!currentByPart.TryGetValue(old.part, out replacement)) {
                // A visible part that has left the ship is dropped from the snapshot.
                continue;
            }
            // Removing the entry means the next loop appends only parts the old snapshot did not
            // know.
            next.Add(replacement); currentByPart.Remove(old.part);
        }
        foreach (Part p in current) if (currentByPart.TryGetValue(p, out Saved s)) next.Add(s);
        var all = new HashSet<Part>(next.Select(static s => s.part));
        // Every record's parent and links must now lie inside the snapshot, otherwise restoring
        // could attach to unknown parts.
        if (next.Any(s => (s.parent != null && !all.Contains(s.parent)) || s.HasExternalLinks(all)))
            throw new InvalidOperationException("부품 목록이 변경되었습니다. 추가한 부품을 정리한 뒤 복구하세요.");
        saved = next;
    }

    /// <summary>
    /// Applies the removal flags to the whole snapshot. Before changing anything it rejects
    /// parents, links, children or nested Part components outside the snapshot.
    /// </summary>
    void Rebuild(bool removeMods, bool removeDlc) {
        EditorLogic editor = ownerEditor ?? EditorLogic.fetch; ShipConstruct ship = owner; List<Saved> snapshot = saved; Part expectedRoot = currentRoot;
        var expectedMembers = ship == null ? new HashSet<Part>() : new HashSet<Part>(ship.parts);
        rebuildChanged = false;
        rebuildRollbackSafe = false;
        if (ownerEditor == null) ownerEditor = editor;
        RequireRemovalContext(editor, ship, expectedRoot, snapshot, expectedMembers);
        var map = saved.Select((s, i) => new { s.part, i }).ToDictionary(static v => v.part, static v => v.i);
        var known = new HashSet<Part>(map.Keys);
        if (saved.Any(s => (s.parent != null && !known.Contains(s.parent)) || s.HasExternalLinks(known) || s.part.children.Any(p => p != null && !known.Contains(p)) || s.part.GetComponentsInChildren<Part>(true).Any(p => p != null && !known.Contains(p))))
            throw new InvalidOperationException("일반 부품이 연결되어 있어 제거할 수 없습니다. 먼저 일반 부품을 기체에 연결하세요.");
        // Each entry's parent as a snapshot index, or -1 for none or unknown.
        var parents = saved.Select(s => s.parent != null && map.ContainsKey(s.parent) ? map[s.parent] : -1).ToArray();
        var removed = saved.Select(s => removeMods && s.origin == PartOrigin.Mod || removeDlc && s.origin == PartOrigin.Dlc).ToArray();
        // The removal mask is passed through PartOriginRules.ExpandRemoval, and the resulting
        // effectiveParents give each surviving part's new parent index, -1 meaning none.
        removed = PartOriginRules.ExpandRemoval(parents, removed);
        var effectiveParents = PartOriginRules.Parents(parents, removed);
        // A kept compound part whose target would be removed blocks the operation; this is checked
        // before any mutation.
        for (int i = 0; i < saved.Count; i++) {
            var compound = saved[i].part as CompoundPart;
            if (!removed[i] && compound != null && compound.target != null && map.TryGetValue(compound.target, out int targetIndex) && removed[targetIndex])
                throw new InvalidOperationException("일반 부품이 연결되어 있어 제거할 수 없습니다. 먼저 일반 부품을 기체에 연결하세요.");
        }
        try {
            // From here changes are partial, and Toggle reads this flag to decide how to roll
            // back.
            rebuildChanged = true;
            Part[] visible = saved.Where((_, i) => !removed[i]).Select(static s => s.part).ToArray();
            // All children lists are cleared and all saved links restored first, so relinking
            // starts from the snapshot on every part.
            foreach (var s in saved) s.part.children.Clear();
            foreach (var s in saved) s.RestoreNodes();
            hidden.Clear();
            for (int i = 0; i < saved.Count; i++) {
                var s = saved[i]; var part = s.part;
                part.symmetryCounterparts.Clear();
                part.symmetryCounterparts.AddRange(Enumerable.Where<Part>(s.symmetry, (Part p) => p != null && map.ContainsKey(p) && !removed[map[p]]));
                if (removed[i]) { hidden.Add(part); part.parent = null; part.potentialParent = null; }
                else {
                    Part np = effectiveParents[i] < 0 ? null : saved[effectiveParents[i]].part;
                    part.parent = np; part.potentialParent = np;
                    foreach (AttachNode n in Nodes(part))
                        if (n.attachedPart != null && map.ContainsKey(n.attachedPart) && removed[map[n.attachedPart]]) { n.attachedPart = null; n.attachedPartId = 0; }
                    if (np != null) np.children.Add(part);
                    part.attachMode = s.mode; part.attPos0 = s.attPos; part.attRotation = s.attRotation; part.attRotation0 = s.attRotation0;
                    // A part whose effective parent differs from its saved parent is
                    // surface-attached to the new parent, creating a surface node if it has none,
                    // with offsets computed to keep its saved world pose.
                    if (np != s.parent && np != null) {
                        part.srfAttachNode ??= new AttachNode { id = "srfAttach", owner = part, nodeType = AttachNode.NodeType.Surface };
                        part.srfAttachNode.attachedPart = np;
                        part.srfAttachNode.attachedPartId = np.craftID;
                        part.attachMode = AttachModes.SRF_ATTACH; part.attPos0 = np.transform.InverseTransformPoint(s.position); part.attRotation0 = Quaternion.Inverse(np.transform.rotation) * s.rotation; part.attRotation = part.attRotation0;
                    }
                }
            }
            RequireRemovalContext(editor, ship, expectedRoot, snapshot, expectedMembers);
            // The ship list becomes the kept parts in snapshot order, and the first of them
            // becomes the root, or null if none remain.
            ship.parts.Clear(); ship.parts.AddRange(visible);
            expectedMembers = new HashSet<Part>(visible);
            currentRoot = visible.FirstOrDefault();
            rootField.SetValue(editor, currentRoot);
            expectedRoot = currentRoot;
            // Every transform is detached first, keeping its world pose, so none stays nested
            // under an old parent while the new hierarchy is built.
            foreach (var s in saved) {
                s.part.transform.SetParent(null, true);
                RequireRemovalContext(editor, ship, expectedRoot, snapshot, expectedMembers);
            }
            for (int i = 0; i < saved.Count; i++) {
                var s = saved[i]; var part = s.part;
                if (!removed[i] && part.parent != null)
                {
                    // The original transform parent is reused when the logical parent did not
                    // change.
                    part.transform.SetParent(part.parent == s.parent && s.transformParent != null ? s.transformParent : part.parent.transform, true);
                    RequireRemovalContext(editor, ship, expectedRoot, snapshot, expectedMembers);
                }
                // Every part, hidden ones included, is put back at its saved world pose.
                part.transform.SetPositionAndRotation(s.position, s.rotation);
                RequireRemovalContext(editor, ship, expectedRoot, snapshot, expectedMembers);
            }
            for (int i = 0; i < saved.Count; i++) {
                saved[i].part.gameObject.SetActive(!removed[i]);
                RequireRemovalContext(editor, ship, expectedRoot, snapshot, expectedMembers);
            }
            rebuildRollbackSafe = true;
        } catch {
            // Records whether the context still matches, which Toggle uses to decide whether
            // rolling back is allowed.
            rebuildRollbackSafe = RemovalContextCurrent(editor, ship, expectedRoot, snapshot, expectedMembers);
            throw;
        }
    }
    /// <summary>
    /// Requires the same count and every live part present in the expected set.
    /// </summary>
    static bool SameMembers(ShipConstruct ship, HashSet<Part> expected) => ship != null && expected != null && ship.parts.Count == expected.Count && ship.parts.All(p => p != null && expected.Contains(p));
    /// <summary>
    /// A null members skips the membership check, as the rollback test in Toggle uses.
    /// </summary>
    bool RemovalContextCurrent(EditorLogic editor, ShipConstruct ship, Part root, List<Saved> snapshot, HashSet<Part> members) =>
        editor != null && ship != null && snapshot != null && ReferenceEquals(editor, EditorLogic.fetch) && ReferenceEquals(editor, ownerEditor) && ReferenceEquals(ship, editor.ship) && ReferenceEquals(ship, owner) && ReferenceEquals(snapshot, saved) && EditorLogic.RootPart == root &&
        snapshot.All(s => s.part != null) && (members == null || SameMembers(ship, members));
    void RequireRemovalContext(EditorLogic editor, ShipConstruct ship, Part root, List<Saved> snapshot, HashSet<Part> members) {
        if (!RemovalContextCurrent(editor, ship, root, snapshot, members)) throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");
    }
    /// <summary>
    /// Non-null attach nodes followed by the surface node; a null attachNodes list counts as empty.
    /// </summary>
    static IEnumerable<AttachNode> Nodes(Part part) => ((IEnumerable<AttachNode>)part.attachNodes ?? new AttachNode[0]).Where(n => n != null).Concat(part.srfAttachNode == null ? new AttachNode[0] : new[] { part.srfAttachNode });
    /// <summary>
    /// Counts the part and its ancestors, so a root part gives 1; the seen set stops the loop on a
    /// parent cycle.
    /// </summary>
    static int Depth(Part part) { int d = 0; var seen = new HashSet<Part>(); while (part != null && seen.Add(part)) { d++; part = part.parent; } return d; }
    /// <summary>
    /// Destroys only hidden parts that pass CanReleaseHidden, then resets all state, flags and any
    /// pending request; parts that fail the check are simply no longer tracked.
    /// </summary>
    void Release() {
        foreach (Part p in hidden.ToArray()) if (CanReleaseHidden(p)) Destroy(p.gameObject);
        hidden.Clear(); saved = null; owner = null; ownerEditor = null; currentRoot = null; mods = false; dlc = false; result = null; pendingCategory = null;
    }
    /// <summary>
    /// Refuses the root, the selected part, a part with non-hidden children by link or transform,
    /// and a part any ship part still references by parent, child, transform nesting, node link or
    /// compound target.
    /// </summary>
    bool CanReleaseHidden(Part part) {
        if (part == null || part == EditorLogic.RootPart || part == EditorLogic.SelectedPart) return false;
        if (part.children.Any(p => p != null && !hidden.Contains(p)) || part.GetComponentsInChildren<Part>(true).Any(p => p != part && !hidden.Contains(p))) return false;
        EditorLogic editor = EditorLogic.fetch;
        Part[] parts = editor == null || editor.ship == null ? new Part[0] : editor.ship.parts.ToArray();
        return !parts.Any(p => p != null && (p == part || p.parent == part || part.parent == p || p.children.Contains(part) || p.transform.IsChildOf(part.transform) || part.transform.IsChildOf(p.transform) ||
            Nodes(p).Any(n => n.attachedPart == part) || (p is CompoundPart cp && cp.target == part)));
    }
    /// <summary>
    /// Releasing here destroys what may be destroyed when the controller goes away.
    /// </summary>
    void OnDestroy() { Release(); if (active == this) active = null; }
}
}
