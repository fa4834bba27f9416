/*
 * Runs the editor-side editing of a robotic controller's sequence. It hands off to the stock
 * action-group panel and returns when an item appears there. It also adds and removes event keys
 * on action tracks and finishes mouse drags on the key graph. Key edits are queued with a snapshot
 * (graph signature, sequence length and, for removals, the craft's parts and parents) and run on a
 * later tick. They are checked again before and after the times list changes, and rolled back if
 * an exception follows. The queue fields, the graph gesture fields, the graph selection fields,
 * `warning` and `editorVisible` are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Expansions.Serenity;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace CraftSettings {
    public sealed partial class KalControllerWindow : MonoBehaviour {
        /// <summary>
        /// Called each tick. Outside the editor, or when neither the editor's action view nor an
        /// open action-group bridge is active, it only resets the controller name draft. Otherwise
        /// it opens a requested bridge once, then watches the open bridge until an item is added,
        /// the Actions screen is left, or three seconds pass without it ever appearing.
        /// </summary>
        private void TickKalEditorActions() {
            if (!HighLogic.LoadedSceneIsEditor || (!EditorActionsVisible() && actionGroupOwner == null)) {
                ResetControllerNameDraft();
                return;
            }
            CommitControllerName();
            if (actionGroupRequest != null) {
                // The request is cleared before anything can throw, so a failing request is
                // attempted once rather than on every tick.
                var target = actionGroupRequest;
                actionGroupRequest = null;
                if (!CurrentEditorController(target)) return;
                try {
                    if (SelectNativeController == null) {
                        // `SelectNativeController` is invoked by reflection below; without it the
                        // bridge cannot choose the controller in the stock panel.
                        throw new MissingMethodException(typeof(EditorActionGroups).FullName, "SelectController");
                    }
                    // Items the controller already has are recorded before the panel opens, so the
                    // later `NewActionGroupItem` check runs against the state from before the
                    // user's edits.
                    actionGroupOriginalItems.Clear();
                    foreach (var existing in ControllerItems(target)) actionGroupOriginalItems.Add(existing);
                    EditorLogic.fetch.SelectPanelActions();
                    var actionPanel = EditorActionGroups.Instance;
                    if (actionPanel == null) {
                        throw new InvalidOperationException(L10n.Text("액션그룹 화면을 열 수 없습니다."));
                    }
                    // A reflective call wraps any exception in `TargetInvocationException`, which
                    // the catch below unwraps so `warning` shows the real message.
                    SelectNativeController.Invoke(actionPanel, new object[] { target });
                    actionGroupOwner = target;
                    // If the Actions screen is already showing, the bridge counts as observed at
                    // once and the start-up timeout no longer applies.
                    actionGroupObserved = EditorLogic.fetch.editorScreen == EditorScreen.Actions;
                    // Unscaled time keeps the three-second timeout independent of the game's time
                    // scale.
                    actionGroupStarted = Time.unscaledTime;
                    editorVisible = false;
                    visible = true;
                    menu = 0;
                    ClearControllerNameDraft();
                    // The window's control lock is removed so the stock action panel can take
                    // input while the key editor is hidden.
                    InputLockManager.RemoveControlLock(WindowLock);
                } catch (Exception error) {
                    // On failure the bridge is torn down and the key editor is shown again with
                    // the unwrapped error as the warning.
                    ClearActionGroupBridge();
                    editorVisible = true;
                    var actual = error is TargetInvocationException && error.InnerException != null
                        ? error.InnerException
                        : error;
                    warning = actual.Message;
                    Debug.LogWarning("[CraftHelper] KAL action group: " + actual);
                }
            }
            if (actionGroupOwner == null) return;
            if (!CurrentEditorController(actionGroupOwner)) {
                ClearActionGroupBridge();
                return;
            }
            // `editorVisible` becoming true by any other path ends the bridge without syncing or
            // selecting anything.
            if (editorVisible) {
                ClearActionGroupBridge();
                return;
            }
            var actionsActive = EditorLogic.fetch.editorScreen == EditorScreen.Actions;
            actionGroupObserved |= actionsActive;
            var added = ControllerItems(actionGroupOwner).FirstOrDefault(NewActionGroupItem);
            // Example: opened at unscaled time 10.0 with the Actions screen never seen; at 13.1
            // the elapsed 3.1 s exceeds 3, so the editor returns with a warning.
            var timedOut = !actionGroupObserved && Time.unscaledTime - actionGroupStarted > 3f;
            // Stay in the bridge while nothing was added and either the Actions screen has not
            // appeared yet (within 3 s) or it is still showing; leaving the screen after seeing it
            // ends the bridge.
            if (added == null && (!actionGroupObserved || actionsActive) && !timedOut) return;
            editorVisible = true;
            SyncTracks();
            if (added != null) {
                // Tracks are matched by reference against the axis if present, else the action, so
                // the added item's track becomes the pending selection.
                pendingEditorTrack = tracks.FirstOrDefault(track =>
                    ReferenceEquals(track.axis ?? track.action as object, added));
            }
            SyncKeyEditorSelection(true);
            if (timedOut) warning = L10n.Text("액션그룹 화면을 열 수 없습니다.");
            ClearActionGroupBridge();
        }
        private void CancelEventKeyAdd() {
            eventAddTrack = null;
            eventAddController = null;
            eventAddSignature = null;
            eventAddPlan = null;
            eventAddSeconds = 0f;
        }
        /// <summary>
        /// True only for an event track (an action with no axis) that still passes
        /// `GraphInsertCurrent` and whose action is still in the owner's controlled actions. Both
        /// the add and the removal paths use this guard.
        /// </summary>
        private bool EventKeyAddCurrent(TrackView track, ModuleRoboticController owner) {
            return track != null && track.axis == null && track.action != null &&
                   GraphInsertCurrent(track, owner) &&
                   owner.ControlledActions.Contains(track.action);
        }
        /// <summary>
        /// Validates the track against the current controller and its last shown signature,
        /// computes the add plan now, and stores it with the sequence length. `TickEventKeyAdd`
        /// performs the change on a later tick.
        /// </summary>
        private void QueueEventKeyAdd(TrackView track) {
            var owner = controller;
            if (!EventKeyAddCurrent(track, owner)) {
                throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            var signature = GraphSignature(track);
            if (signature != track.signature) {
                throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            // The plan supplies the full new times list (`Times`) and the inserted key
            // (`AddedTime`), both taken from the current times and sequence length.
            var plan = KalEventKeyMath.AddNext(
                track.action.times, SequenceSeconds);
            // Any graph drag, delay popup or focused text field is dropped so none of them acts on
            // the list while the add is pending.
            ResetKeyEditorGraphGesture();
            ResetDelayPopup();
            GUI.FocusControl(null);
            eventAddTrack = track;
            eventAddController = owner;
            eventAddSignature = signature;
            eventAddSeconds = SequenceSeconds;
            eventAddPlan = plan;
        }
        /// <summary>
        /// Takes the queued add once. A track that is no longer a valid event track drops the add
        /// silently. A changed signature or sequence length reports the shared warning instead of
        /// committing.
        /// </summary>
        private void TickEventKeyAdd() {
            if (eventAddTrack == null) return;
            var track = eventAddTrack;
            var owner = eventAddController;
            var plan = eventAddPlan;
            var signature = eventAddSignature;
            var seconds = eventAddSeconds;
            CancelEventKeyAdd();
            if (!EventKeyAddCurrent(track, owner)) return;
            try {
                if (GraphSignature(track) != signature ||
                    SequenceSeconds != seconds) {
                    throw new InvalidOperationException(
                        "키 목록이 변경되었습니다. 다시 선택하세요.");
                }
                CommitEventKeyAdd(track, owner, plan, signature, seconds);
                warning = "";
            } catch (Exception error) {
                warning = error.Message;
                Debug.LogWarning("[CraftHelper] KAL event key add: " + error);
            }
        }
        /// <summary>
        /// Replaces the action's times with the planned list and selects the new key. Any exception
        /// is rethrown to `TickEventKeyAdd` after a possible rollback.
        /// </summary>
        private void CommitEventKeyAdd(
            TrackView track, ModuleRoboticController owner,
            KalEventKeyPlan plan, string signature, float seconds) {
            var originalTimes = track.action.times.ToArray();
            // Row drafts are keyed by key time, so after `SyncTracks` each surviving time gets
            // back its previous `KeyView`. For duplicate times the last row wins.
            var drafts = new Dictionary<float, KeyView>();
            if (track.points != null && track.rows != null) {
                for (var i = 0; i < track.points.Length &&
                     i < track.rows.Count; i++) {
                    drafts[track.points[i].time] = track.rows[i];
                }
            }
            var editor = EditorLogic.fetch;
            var ship = editor.ship;
            var selectedTrack = graphSelectedTrack;
            var selectedTime = graphSelectedTime;
            var selectedPlayhead = graphSelectedPlayhead;
            var mutated = false;
            try {
                Backup();
                // The staleness check runs again after `Backup`, right before the list is
                // overwritten.
                if (!EventKeyAddCurrent(track, owner) ||
                    GraphSignature(track) != signature ||
                    SequenceSeconds != seconds) {
                    throw new InvalidOperationException(
                        "키 목록이 변경되었습니다. 다시 선택하세요.");
                }
                track.action.times.Clear();
                track.action.times.AddRange(plan.Times);
                mutated = true;
                Notify();
                // The track is re-synced and the new key selected and revealed only if it is still
                // a valid event track after `Notify`.
                if (EventKeyAddCurrent(track, owner)) {
                    SyncTracks();
                    RestoreEventKeyDrafts(track, drafts);
                    graphSelectedTrack = track;
                    graphSelectedPlayhead = false;
                    graphSelectedTime = plan.AddedTime;
                    RequestGraphKeyRowReveal(track, plan.AddedTime);
                }
            } catch {
                // Rollback happens only if the list was changed, the controller, editor, ship and
                // part are unchanged, and the times still equal the plan. This way a rollback
                // never overwrites a list that something else changed meanwhile.
                if (mutated && ReferenceEquals(controller, owner) &&
                    ReferenceEquals(EditorLogic.fetch, editor) &&
                    editor.ship == ship && ship.parts.Contains(owner.part) &&
                    track.action.times.SequenceEqual(plan.Times)) {
                    track.action.times.Clear();
                    track.action.times.AddRange(originalTimes);
                    SyncTracks();
                    RestoreEventKeyDrafts(track, drafts);
                    graphSelectedTrack = selectedTrack;
                    graphSelectedTime = selectedTime;
                    graphSelectedPlayhead = selectedPlayhead;
                }
                throw;
            }
        }
        /// <summary>
        /// Puts saved row drafts back on rows whose key time still exists. Example: drafts at 0.2
        /// and 0.5; after adding 0.8 those two rows get their old views back, while 0.8 keeps the
        /// row built by `SyncTracks`.
        /// </summary>
        private void RestoreEventKeyDrafts(TrackView track, Dictionary<float, KeyView> drafts) {
            if (track.points == null || track.rows == null) return;
            for (var i = 0; i < track.points.Length && i < track.rows.Count; i++) {
                if (drafts.TryGetValue(track.points[i].time, out var draft)) {
                    track.rows[i] = draft;
                }
            }
        }
        private void CancelEventKeyRemoval() {
            eventRemoval = null;
        }
        /// <summary>
        /// A removal stays valid only while the event track passes `EventKeyAddCurrent` and the
        /// editor, ship, root part, sequence length and ordered part list are the same ones
        /// captured. Each part must also still have the same parent.
        /// </summary>
        private bool EventRemovalContextCurrent(EventRemovalRequest request) {
            if (request == null || !EventKeyAddCurrent(
                    request.Track, request.Controller) ||
                !ReferenceEquals(EditorLogic.fetch, request.Editor) ||
                !ReferenceEquals(request.Editor.ship, request.Ship) ||
                EditorLogic.RootPart != request.Root ||
                request.Controller.SequenceLength != request.Seconds ||
                !request.Ship.parts.SequenceEqual(request.Parts)) {
                return false;
            }
            for (var i = 0; i < request.Parts.Length; i++) {
                if (request.Parts[i] == null ||
                    request.Parts[i].parent != request.Parents[i]) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Queues removal of the key at `index` in the time-sorted list. Nothing is queued while
        /// another removal is pending. Example: times [0.6, 0.1, 0.3] with index 1 sort to [0.1,
        /// 0.3, 0.6] and give `Next` [0.1, 0.6].
        /// </summary>
        private void QueueEventKeyRemoval(TrackView track, int index) {
            if (eventRemoval != null) return;
            var owner = controller;
            if (!EventKeyAddCurrent(track, owner)) {
                throw new InvalidOperationException(
                    "키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            var sorted = track.action.times.OrderBy(time => time)
                                  .ToArray();
            // The times must be finite, within 0..1 and free of duplicates, so the sorted index
            // names exactly one key.
            if (!KalKeyRemovalRules.CanRemove(true, index,
                    sorted.Length) ||
                sorted.Any(time => float.IsNaN(time) ||
                                     float.IsInfinity(time) ||
                                     time < 0f || time > 1f) ||
                sorted.Distinct().Count() != sorted.Length) {
                throw new ArgumentException(
                    "키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            var signature = GraphSignature(track);
            if (signature != track.signature) {
                throw new InvalidOperationException(
                    "키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            var editor = EditorLogic.fetch;
            var ship = editor.ship;
            var request = new EventRemovalRequest {
                Track = track,
                Controller = owner,
                Editor = editor,
                Ship = ship,
                Root = EditorLogic.RootPart,
                Parts = ship.parts.ToArray(),
                Parents = ship.parts.Select(part =>
                    part == null ? null : part.parent).ToArray(),
                Original = track.action.times.ToArray(),
                Next = sorted.Where((_, at) => at != index).ToArray(),
                Signature = signature,
                Seconds = owner.SequenceLength
            };
            ResetKeyEditorGraphGesture();
            ResetDelayPopup();
            GUI.FocusControl(null);
            // A pending add is cancelled so the two queued edits cannot both run against the same
            // list.
            CancelEventKeyAdd();
            eventRemoval = request;
        }
        /// <summary>
        /// Takes the queued removal once. A changed craft or controller context drops it silently.
        /// A changed signature or times list reports the shared warning.
        /// </summary>
        private void TickEventKeyRemoval() {
            var request = eventRemoval;
            CancelEventKeyRemoval();
            if (!EventRemovalContextCurrent(request)) return;
            var track = request.Track;
            if (GraphSignature(track) != request.Signature ||
                !track.action.times.SequenceEqual(request.Original)) {
                warning = "키 목록이 변경되었습니다. 다시 선택하세요.";
                return;
            }
            var drafts = new Dictionary<float, KeyView>();
            if (track.points != null && track.rows != null) {
                for (var i = 0; i < track.points.Length &&
                     i < track.rows.Count; i++) {
                    drafts[track.points[i].time] = track.rows[i];
                }
            }
            var selectedTrack = graphSelectedTrack;
            var selectedTime = graphSelectedTime;
            var selectedPlayhead = graphSelectedPlayhead;
            var mutated = false;
            try {
                // The context and list are checked again after `Backup`, right before the change.
                Backup();
                if (!EventRemovalContextCurrent(request) ||
                    GraphSignature(track) != request.Signature ||
                    !track.action.times.SequenceEqual(request.Original)) {
                    throw new InvalidOperationException(
                        "키 목록이 변경되었습니다. 다시 선택하세요.");
                }
                track.action.times.Clear();
                track.action.times.AddRange(request.Next);
                mutated = true;
                Notify();
                // After `Notify` the context and new list must still match; otherwise the catch
                // below rolls back.
                if (!EventRemovalContextCurrent(request) ||
                    !track.action.times.SequenceEqual(request.Next)) {
                    throw new InvalidOperationException(
                        "키 목록이 변경되었습니다. 다시 선택하세요.");
                }
                SyncTracks();
                RestoreEventKeyDrafts(track, drafts);
                // Selection is adjusted only if a key on this track, not the playhead, was
                // selected. With no keys left it is cleared. If the selected time was removed, the
                // nearest remaining time is chosen.
                if (ReferenceEquals(graphSelectedTrack, track) &&
                    !graphSelectedPlayhead) {
                    if (request.Next.Length == 0) {
                        ClearGraphEditSelection();
                    } else if (!request.Next.Contains(graphSelectedTime)) {
                        // Example: 0.3 was selected and removed, `Next` is [0.1, 0.6]; the
                        // distances are 0.2 and 0.3, so 0.1 is chosen. On a tie the stable sort
                        // keeps the earlier, smaller time.
                        graphSelectedTime = request.Next.OrderBy(time =>
                            Math.Abs(time - selectedTime)).First();
                        RequestGraphKeyRowReveal(track, graphSelectedTime);
                    }
                }
                warning = "";
            } catch (Exception error) {
                // Rollback uses the same rules as for adds. A failure while restoring is only
                // logged, so the warning still shows the first error.
                if (mutated && EventRemovalContextCurrent(request) &&
                    track.action.times.SequenceEqual(request.Next)) {
                    try {
                        track.action.times.Clear();
                        track.action.times.AddRange(request.Original);
                        SyncTracks();
                        RestoreEventKeyDrafts(track, drafts);
                        graphSelectedTrack = selectedTrack;
                        graphSelectedTime = selectedTime;
                        graphSelectedPlayhead = selectedPlayhead;
                    } catch (Exception restore) {
                        Debug.LogWarning(
                            "[CraftHelper] KAL event removal restore: " +
                            restore);
                    }
                }
                warning = error.Message;
                Debug.LogWarning("[CraftHelper] KAL event key removal: " + error);
            }
        }
        /// <summary>
        /// Event tracks and axes without a field use a 0..1 scale; otherwise the axis's own min and
        /// max are used.
        /// </summary>
        private static KalCurveScale PropertyGraphScale(TrackView track) {
            return track == null || track.axis == null || track.axis.AxisField == null
                ? KalCurveScale.FromPropertyRange(0f, 1f)
                : KalCurveScale.FromPropertyRange(track.axis.axisMin, track.axis.axisMax);
        }
        /// <summary>
        /// Builds a string from the sequence length and every key as time:value in time order.
        /// Event keys count with value 1. Queued edits and gestures compare it to detect any change
        /// to the keys.
        /// </summary>
        private string GraphSignature(TrackView track) {
            var points = track.axis != null
                ? Points(track.axis)
                : track.action.times.Select(t => new KalPoint(t, 1f)).OrderBy(p => p.time).ToArray();
            return PropertyOverrides.Format(SequenceSeconds) + "|" + string.Join(";", points.Select(p =>
                PropertyOverrides.Format(p.time) + ":" + PropertyOverrides.Format(p.value)).ToArray());
        }
        /// <summary>
        /// A drag stays valid only while it exists and the main UI is visible (when that addon is
        /// present). It also needs the editor visible, the same controller and selected track, the
        /// track still listed and the part still on the ship. The sequence length, signature and
        /// scale must match their values at the start.
        /// </summary>
        private bool GraphEditCurrent() {
            if (graphEditKind == 0) return false;
            var addon = GetComponent<CraftSettingsAddon>();
            if (addon != null && !addon.MainUiVisible) return false;
            if (!editorVisible || controller == null || controller != graphEditController ||
                !ReferenceEquals(selectedEditorTrack, graphEditTrack) || !tracks.Contains(graphEditTrack) ||
                EditorLogic.fetch == null || EditorLogic.fetch.ship == null ||
                !EditorLogic.fetch.ship.parts.Contains(controller.part) ||
                controller.SequenceLength != graphEditLength) {
                return false;
            }
            var scale = PropertyGraphScale(graphEditTrack);
            return GraphSignature(graphEditTrack) == graphEditSignature &&
                   scale.Minimum == graphStartScale.Minimum &&
                   scale.Maximum == graphStartScale.Maximum;
        }
        private void ClearGraphEditSelection() {
            graphSelectedTrack = null;
            graphSelectedPlayhead = false;
        }
        private void CancelGraphEditGesture() {
            CancelGraphInsertion();
            EndGraphEditGesture(false);
        }
        /// <summary>
        /// Called each tick. Losing application focus or going stale reverts the drag. An exception
        /// while dragging reverts it and shows the message. Releasing the left button commits it.
        /// </summary>
        private void TickGraphEditGesture() {
            TickGraphInsertion();
            if (graphEditKind == 0) return;
            if (!Application.isFocused || !GraphEditCurrent()) {
                EndGraphEditGesture(false);
                return;
            }
            try {
                UpdateGraphPhysicalDrag();
            } catch (Exception error) {
                warning = error.Message;
                EndGraphEditGesture(false);
                return;
            }
            if (!Input.GetMouseButton(0)) EndGraphEditGesture(true);
        }
        /// <summary>
        /// Ends the gesture. Kind 1 edits a key through `ApplyKey`, and kind 2 changes the sequence
        /// position. Commit applies the change; otherwise, or on any exception, the saved originals
        /// are restored.
        /// </summary>
        private void EndGraphEditGesture(bool commit) {
            if (graphEditKind == 0) return;
            var kind = graphEditKind;
            // Validity is read before `graphEditKind` is reset, because `GraphEditCurrent` returns
            // false once the kind is 0.
            var current = GraphEditCurrent();
            var target = graphEditController;
            var track = graphEditTrack;
            var row = graphEditRow;
            var selected = graphSelectedTime;
            if (graphEditControl != 0) graphReleasedControl = graphEditControl;
            graphEditControl = 0;
            graphEditKind = 0;
            try {
                if (commit && current) {
                    if (kind == 1 && graphChanged) {
                        ApplyKey(track, graphEditIndex, row);
                        SyncTracks();
                        if (track.points != null && track.points.Length > 0) {
                            // After `ApplyKey` and `SyncTracks` the selection moves to the key
                            // time closest to the one selected during the drag.
                            graphSelectedTime = track.points.OrderBy(p => Math.Abs(p.time - selected))
                                                       .First().time;
                        }
                    } else if (kind == 2 && graphPlaybackChanged) {
                        // Playback paused by the gesture resumes only if it was playing before.
                        if (graphPlaybackPaused && graphPlaybackWasPlaying) target.SequencePlay();
                        Notify();
                    }
                } else {
                    // Without a commit the sequence position is restored only if the target's part
                    // is still on the ship. The row fields and selected time go back to their
                    // values from the start of the drag.
                    if (kind == 2 && graphPlaybackChanged && target != null &&
                        EditorLogic.fetch != null && EditorLogic.fetch.ship != null &&
                        EditorLogic.fetch.ship.parts.Contains(target.part)) {
                        target.SetSequencePosition(graphInitialPosition);
                        if (graphPlaybackPaused && graphPlaybackWasPlaying) target.SequencePlay();
                    }
                    if (row != null) { row.time = graphRowTime; row.value = graphRowValue; }
                    if (kind == 1 && graphOriginalPoints != null && graphEditIndex >= 0 &&
                        graphEditIndex < graphOriginalPoints.Length) {
                        graphSelectedTime = graphOriginalPoints[graphEditIndex].time;
                    }
                }
            } catch (Exception error) {
                // On an exception, kind 1 restores the original curve keys and delay links for an
                // axis, or the original times for an event track, then re-syncs if the target is
                // still the shown controller.
                try {
                    if (target != null && EditorLogic.fetch != null && EditorLogic.fetch.ship != null &&
                        EditorLogic.fetch.ship.parts.Contains(target.part)) {
                        if (kind == 1) {
                            if (track.axis != null) {
                                track.axis.timeValue.Curve.keys = graphOriginalKeys;
                                KalDelayLinks.Commit(track.axis, new KalDelayPlan {
                                    points = graphOriginalPoints,
                                    links = graphOriginalLinks
                                });
                            } else {
                                track.action.times.Clear();
                                track.action.times.AddRange(graphOriginalPoints.Select(p => p.time));
                            }
                        } else if (kind == 2 && graphPlaybackChanged) {
                            target.SetSequencePosition(graphInitialPosition);
                            if (graphPlaybackPaused && graphPlaybackWasPlaying) target.SequencePlay();
                        }
                    }
                    if (controller == target && target != null) SyncTracks();
                } catch (Exception restore) {
                    Debug.LogWarning("[CraftHelper] KAL graph restore: " + restore);
                }
                if (row != null) { row.time = graphRowTime; row.value = graphRowValue; }
                if (kind == 1 && graphOriginalPoints != null && graphEditIndex >= 0 &&
                    graphEditIndex < graphOriginalPoints.Length) {
                    graphSelectedTime = graphOriginalPoints[graphEditIndex].time;
                    // The row at the edited index is reset as well, since it may be a different
                    // row object than `row`.
                    if (track.rows != null && graphEditIndex < track.rows.Count) {
                        track.rows[graphEditIndex].time = graphRowTime;
                        track.rows[graphEditIndex].value = graphRowValue;
                    }
                }
                warning = error.Message;
                Debug.LogWarning("[CraftHelper] KAL graph: " + error);
            } finally {
                // Every exit clears the gesture's saved state, so a new gesture always starts from
                // an index of -1 and cleared change flags.
                graphEditTrack = null; graphEditController = null; graphEditRow = null;
                graphOriginalPoints = graphPreviewPoints = null; graphOriginalKeys = null;
                graphOriginalLinks = null; graphEditSignature = null; graphEditIndex = -1;
                graphChanged = graphPlaybackChanged = graphPlaybackPaused = false;
            }
        }
    }
}
