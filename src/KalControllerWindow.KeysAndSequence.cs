/*
 * Edits a KAL controller's key data inside the editor: it removes, adds and changes keys on axis
 * curves and on event time lists, changes the sequence length, and commits a drafted controller
 * name. Direct key edits rebuild a point list from the live data and compare its formatted
 * signature with the one stored on the track, so a stale selection is rejected. They compute the
 * result, call Backup, write keyframes or times, and finish with Notify, which refreshes the
 * native window, the part action window and the editor undo state. Axis edits pass their delay
 * links through KalDelayMath and store them with KalDelayLinks.Commit. Lifecycle handlers clear
 * drafts, pending gestures and input locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Expansions.Serenity;
using KSP.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CraftSettings
{
    public sealed partial class KalControllerWindow : MonoBehaviour
    {
        /// <summary>
        /// Does nothing outside the editor or without a controller. Otherwise it refreshes every
        /// view of the controller, fires the ship-modified event and records an editor undo backup,
        /// so each successful edit should end with this call.
        /// </summary>
        private void Notify()
        {
            if (controller == null || EditorLogic.fetch == null) return;
            var native = NativeWindow;
            if (native != null)
            {
                // Both methods are found by reflection, including non-public ones. A name that
                // does not resolve is skipped through the null-conditional call. Axes are rebuilt
                // before the UI is read back from the controller.
                foreach (var name in new[] { "RebuildAxesControls", "UpdateUIFromController" })
                    native.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(native, null);
            }
            if (controller.part.PartActionWindow != null) controller.part.PartActionWindow.displayDirty = true;
            GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            EditorLogic.fetch.SetBackup();
        }

        /// <summary>
        /// Copies only time and value from each curve keyframe, in curve order, and drops the
        /// tangents.
        /// </summary>
        private static KalPoint[] Points(ControlledAxis axis) => axis.timeValue.Curve.keys
            .Select(k => new KalPoint(k.time, k.value)).ToArray();

        /// <summary>
        /// Returns the curve's points, synchronized with the axis delay links when any exist. The
        /// curve is rewritten only when a value or tangent actually differs, so an unchanged axis
        /// is not touched.
        /// </summary>
        private static KalPoint[] Follow(ControlledAxis axis)
        {
            var points = Points(axis);
            var links = KalDelayLinks.Get(axis);
            if (links.Count == 0) return points;
            var synced = KalDelayMath.Synchronize(points, links);
            var keys = axis.timeValue.Curve.keys;
            // Indexing synced[i] assumes Synchronize returns one point per existing key, in the
            // same order.
            if (keys.Where((k, i) => k.value != synced[i].value ||
                k.inTangent != synced[i].inSlope || k.outTangent != synced[i].outSlope).Any())
                axis.timeValue.Curve.keys = synced.Select(p => new Keyframe(p.time, p.value, p.inSlope, p.outSlope)
                    { weightedMode = WeightedMode.None }).ToArray();
            return synced;
        }

        private void RemoveKey(TrackView track, int index)
        {
            // && binds tighter than ||, so this throws for a null track or for a track that has
            // neither an axis nor an action.
            if (track == null || track.axis == null && track.action == null)
                throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            // Event times become points with value 1, sorted by time, so indices match the order
            // the rows show.
            var items = track.axis != null
                ? Points(track.axis)
                : track.action.times.Select(t => new KalPoint(t, 1f)).OrderBy(p => p.time).ToArray();
            if (index < 0 || index >= items.Length)
                throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            // The first argument tells CanRemove whether this is an event track, so the end-key
            // rule can differ between event and axis tracks.
            if (!KalKeyRemovalRules.CanRemove(track.axis == null, index, items.Length))
                throw new InvalidOperationException(L10n.Text("처음 키와 마지막 키는 제거할 수 없습니다."));
            // Event keys are not removed here; they are queued, and the signature check below does
            // not run for them.
            if (track.axis == null)
            {
                QueueEventKeyRemoval(track, index);
                return;
            }
            // The signature is the length, then time:value pairs, e.g. "5|0:0;1:1" for a 5 s
            // sequence with two keys. A mismatch means the keys changed since the row was
            // selected, and the index may point at another key.
            string snapshot = PropertyOverrides.Format(SequenceSeconds) + "|" + string.Join(";",
                items.Select(p => PropertyOverrides.Format(p.time) + ":" + PropertyOverrides.Format(p.value)).ToArray());
            if (snapshot != track.signature)
                throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
            // The plan is computed before Backup, so a throw here leaves the curve, the links and
            // the undo history unchanged.
            var plan = KalDelayMath.Remove(items, index, KalDelayLinks.Get(track.axis));
            Backup();
            track.axis.timeValue.Curve.keys = plan.points
                .Select(p => new Keyframe(p.time, p.value, p.inSlope, p.outSlope) { weightedMode = WeightedMode.None })
                .ToArray();
            // Links are committed after the new keys are written, so they are stored alongside the
            // curve they were planned for.
            KalDelayLinks.Commit(track.axis, plan);
            Notify();
        }

        private void AddKey(TrackView track)
        {
            // Event tracks queue the add instead of inserting at once.
            if (track != null && track.axis == null && track.action != null)
            {
                QueueEventKeyAdd(track);
                return;
            }
            var items = track.axis != null
                ? Points(track.axis)
                : track.action.times.Select(t => new KalPoint(t, 1f)).OrderBy(p => p.time).ToArray();
            string signature = PropertyOverrides.Format(SequenceSeconds) + "|" + string.Join(";",
                items.Select(p => PropertyOverrides.Format(p.time) + ":" + PropertyOverrides.Format(p.value)).ToArray());
            if (signature != track.signature)
                throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
            // The third argument is 0.01 s converted to normalized time, e.g. 0.002 for a 5 s
            // sequence. New points get value 1.
            var after = KalKeyMath.AddBetween(items, 1f, 0.01f / SequenceSeconds);
            Backup();
            if (track.axis != null)
                track.axis.timeValue.Curve.keys = after.Select(p => new Keyframe(p.time, p.value, p.inSlope, p.outSlope) { weightedMode = WeightedMode.None }).ToArray();
            else
            {
                track.action.times.Clear(); track.action.times.AddRange(after.Select(p => p.time));
            }
            Notify();
        }
        private void ApplyKey(TrackView track, int index, KeyView row)
        {
            var current = track.axis != null
                ? Points(track.axis)
                : track.action.times.Select(t => new KalPoint(t, 1f)).OrderBy(p => p.time).ToArray();
            string snapshot = PropertyOverrides.Format(SequenceSeconds) + "|" + string.Join(";",
                current.Select(p => PropertyOverrides.Format(p.time) + ":" + PropertyOverrides.Format(p.value)).ToArray());
            if (snapshot != track.signature)
                throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
            // On axes the first and last keys keep their time, so only their value or delay
            // changes. Other keys take the row's seconds divided by the length, e.g. 2.5 s in a 10
            // s sequence gives 0.25.
            float time = track.axis != null && (index == 0 || index == current.Length - 1)
                ? current[index].time
                : Number(row.time) / SequenceSeconds;
            KalDelayPlan smooth;
            KalPoint[] clamped;
            try
            {
                // Only axes get a delay plan. The delay is converted to normalized time only when
                // the row shows a delay field; otherwise null is passed.
                smooth = track.axis != null ? KalDelayMath.Prepare(current, index, time, Number(row.value),
                    row.showDelay ? (float?)(Number(row.delay) / SequenceSeconds) : null, 1f,
                    KalDelayLinks.Get(track.axis)) : null;
            }
            catch (KalOverlapException ex)
            {
                // The overlap error is turned into an ArgumentException whose message says which
                // neighbour overlaps and gives its time in seconds.
                throw new ArgumentException((ex.before
                    ? L10n.Text("앞쪽 키와 지연시간이 겹칩니다.")
                    : L10n.Text("뒤쪽 키와 지연시간이 겹칩니다.")) + " " + L10n.Text("시간 (s)") + ": "
                    + PropertyOverrides.Format(ex.neighborTime * SequenceSeconds));
            }
            // Event edits are re-timed by KalEventKeyMath.Edit and wrapped back into points with
            // value 1.
            clamped = smooth != null ? smooth.points
                : KalEventKeyMath.Edit(current.Select(point => point.time), index, time).Select(t => new KalPoint(t, 1f)).ToArray();
            // Backup comes after every computation that can throw, so a rejected edit records no
            // undo step.
            Backup();
            if (track.axis != null)
            {
                track.axis.timeValue.Curve.keys = clamped.Select(p => new Keyframe(p.time, p.value, p.inSlope, p.outSlope) { weightedMode = WeightedMode.None }).ToArray();
                KalDelayLinks.Commit(track.axis, smooth);
            }
            else { track.action.times.Clear(); track.action.times.AddRange(clamped.Select(p => p.time)); }
            Notify();
        }
        /// <summary>
        /// Clears every transient draft, popup, drag and scrub state and releases both input locks,
        /// so hiding the window does not leave editor input blocked.
        /// </summary>
        private void OnDisable()
        {
            menu = 0;
            ClearKeySidebarHover();
            CancelEventKeyAdd();
            CancelEventKeyRemoval();
            ResetKeyInputSubmit();
            ResetControllerNameDraft();
            ResetKeyEditorGraphGesture();
            ResetDelayPopup();
            ResetUniformPlacementPopup();
            ResetSequenceLengthDraft();
            ReleaseScrub();
            ReleaseSpeedSlider();
            InputLockManager.RemoveControlLock(PickLock);
            InputLockManager.RemoveControlLock(WindowLock);
        }
        /// <summary>
        /// Losing focus cancels pending key additions, removals, submits and graph gestures; the
        /// name and length drafts are kept.
        /// </summary>
        private void OnApplicationFocus(bool focused) { if (!focused) { CancelEventKeyAdd(); CancelEventKeyRemoval(); ResetKeyInputSubmit(); ResetKeyEditorGraphGesture(); } }
        private void OnApplicationPause(bool paused) { if (paused) { CancelEventKeyAdd(); CancelEventKeyRemoval(); ResetKeyInputSubmit(); ResetKeyEditorGraphGesture(); } }
        /// <summary>
        /// Runs the full OnDisable cleanup first, then releases the thumbnails, the row selection
        /// and the icon objects; null icons are skipped.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
            DisposeKeyEditorThumbnails();
            DisposeKeyRowSelection();
            foreach (var icon in new[] { firstIcon, lastIcon, playIcon, pauseIcon, powerIcon })
                if (icon != null) UnityEngine.Object.Destroy(icon);
        }

        private void ResetSequenceLengthDraft()
        {
            lengthController = null;
            lengthText = null;
            lengthObserved = 0f;
            lengthDirty = lengthFocused = false;
        }

        /// <summary>
        /// Shows the length as a text draft. The draft follows the controller until the user types,
        /// and it is applied on Enter or on an outside click.
        /// </summary>
        private void DrawSequenceLength()
        {
            if (controller == null)
            {
                ResetSequenceLengthDraft();
                GUI.TextField(transport.Length, "—");
                return;
            }

            float observed = controller.SequenceLength;
            // A newly selected controller discards the old draft and seeds the text from its own
            // length.
            if (lengthController != controller)
            {
                ResetSequenceLengthDraft();
                lengthController = controller;
                lengthObserved = observed;
                lengthText = PropertyOverrides.Format(observed);
            }
            else if (!lengthDirty && observed != lengthObserved)
            {
                // An outside length change refreshes the text only while the draft is clean, so
                // typed input is not overwritten.
                lengthObserved = observed;
                lengthText = PropertyOverrides.Format(observed);
            }

            Event e = Event.current;
            // lengthFocused comes from the previous draw, so Enter still counts when focus has
            // already moved during this event.
            bool submitted = (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
                && (lengthFocused || GUI.GetNameOfFocusedControl() == LengthControl);
            if (GUI.enabled && lengthDirty && submitted) CommitSequenceLength();
            if (submitted)
            {
                // Enter with no change just drops focus. After a failed commit the draft stays
                // dirty and focused so the value can be corrected. The event is used so no other
                // control reacts to the same Enter.
                if (!lengthDirty) GUI.FocusControl(null);
                e.Use();
            }
            string edited = KalNumericInputUi.Field(LengthControl, transport.Length,
                lengthText ?? PropertyOverrides.Format(observed));
            // Any change marks the draft dirty until a commit succeeds.
            if (edited != lengthText)
            {
                lengthText = edited;
                lengthDirty = true;
            }
            lengthFocused = GUI.GetNameOfFocusedControl() == LengthControl;
            DarkTheme.DrawDockTooltip(transport.Length, L10n.Text("컨트롤러 길이 (s)"));
        }

        /// <summary>
        /// A left click outside the bounds commits a focused, dirty draft that belongs to the
        /// current controller. rawType still reports the click after another control has used the
        /// event. Focus is dropped only when the commit clears the dirty flag.
        /// </summary>
        private void CommitSequenceLengthOnOutsideClick(Rect bounds)
        {
            if (!GUI.enabled || !lengthDirty || !lengthFocused || lengthController != controller) return;
            Event e = Event.current;
            if (e.rawType != EventType.MouseDown || e.button != 0 || bounds.Contains(e.mousePosition)) return;
            CommitSequenceLength();
            if (!lengthDirty)
            {
                lengthFocused = false;
                GUI.FocusControl(null);
            }
        }

        private void CommitSequenceLength()
        {
            bool applied = false;
            // applied is set only after ApplySequenceLength returns, so a throw leaves the draft
            // text and its dirty flag as they were.
            Try(() =>
            {
                ApplySequenceLength(Number(lengthText));
                applied = true;
            });
            if (!applied) return;

            // The text is reloaded from the controller instead of the requested number, so it
            // shows the length that was actually stored.
            lengthObserved = controller.SequenceLength;
            lengthText = PropertyOverrides.Format(lengthObserved);
            lengthDirty = false;
        }

        private void ApplySequenceLength(float requested)
        {
            if (controller == null) throw new InvalidOperationException("먼저 KAL 컨트롤러를 선택하세요.");
            float oldLength = controller.SequenceLength;
            // Validate rejects an invalid request before anything is read or changed. An equal
            // length returns without a backup.
            KalDurationMath.Validate(oldLength, requested);
            if (requested == oldLength) return;

            // Axes without a time curve and null actions are left out, both from the rescaling and
            // from the rollback.
            var axes = controller.ControlledAxes.Where(axis => axis != null && axis.timeValue != null).ToArray();
            var actions = controller.ControlledActions.Where(action => action != null).ToArray();
            var oldKeys = axes.Select(axis => axis.timeValue.Curve.keys).ToArray();
            var oldEvents = actions.Select(action => action.times.ToArray()).ToArray();
            // Copies of the old links are kept so the catch block can restore them.
            var oldLinks = axes.Select(axis => KalDelayLinks.Get(axis).Select(link => link.Copy()).ToList()).ToArray();
            // Every new key, event and link list is computed before Backup, so an error in the
            // math changes nothing.
            var newKeys = oldKeys.Select(keys => KalDurationMath.ExtendCurve(keys, oldLength, requested)).ToArray();
            var newEvents = oldEvents.Select(times => KalDurationMath.ExtendEvents(times, oldLength, requested)).ToArray();
            var newLinks = oldLinks.Select(items => KalDurationMath.ExtendLinks(items, oldLength, requested)).ToArray();
            float oldPosition = controller.SequencePosition;

            Backup();
            ResetDelayPopup();
            try
            {
                controller.SetLength(requested, false);
                for (int i = 0; i < axes.Length; i++)
                {
                    axes[i].timeValue.Curve.keys = newKeys[i];
                    KalDelayLinks.Commit(axes[i], new KalDelayPlan { links = newLinks[i] });
                }
                for (int i = 0; i < actions.Length; i++)
                {
                    actions[i].times.Clear();
                    actions[i].times.AddRange(newEvents[i]);
                }
                // The old position is clamped into the new length, e.g. position 8 with a
                // requested 5 s becomes 5.
                controller.SetSequencePosition(Mathf.Clamp(oldPosition, 0f, requested));
                SyncTracks();
                Notify();
            }
            catch
            {
                // Any failure restores the old length, keys, links, events and position, then
                // rethrows so the caller reports it and keeps the draft.
                controller.SetLength(oldLength, false);
                for (int i = 0; i < axes.Length; i++)
                {
                    axes[i].timeValue.Curve.keys = oldKeys[i];
                    KalDelayLinks.Commit(axes[i], new KalDelayPlan { links = oldLinks[i] });
                }
                for (int i = 0; i < actions.Length; i++)
                {
                    actions[i].times.Clear();
                    actions[i].times.AddRange(oldEvents[i]);
                }
                controller.SetSequencePosition(oldPosition);
                SyncTracks();
                throw;
            }
        }

        private bool CurrentEditorController(ModuleRoboticController value)
        {
            // True only in the editor with no Save As pending, for the selected controller whose
            // part is still in the edited ship. Name commits use it so a controller that has been
            // deselected or removed is not renamed.
            return HighLogic.LoadedSceneIsEditor && !EditorFileActions.SaveAsPending && value != null &&
                ReferenceEquals(value, controller) && EditorLogic.fetch != null &&
                EditorLogic.fetch.ship != null && EditorLogic.fetch.ship.parts != null &&
                value.part != null && EditorLogic.fetch.ship.parts.Contains(value.part);
        }

        private bool EditorActionsVisible()
        {
            // Without the addon component, editor actions count as visible.
            var addon = GetComponent<CraftSettingsAddon>();
            return addon == null || addon.MainUiVisible;
        }

        private string CurrentControllerName(ModuleRoboticController value)
        {
            return value == null ? "" : KalCaption.OneLine(value.displayName ?? "");
        }

        /// <summary>
        /// Records Enter or Escape as pending flags when the name field held focus on the last draw
        /// and no delay popup is open. rawType catches the key even if another control has already
        /// used the event. DrawControllerNameInput consumes the flags.
        /// </summary>
        private void HandleControllerNameKeyboard()
        {
            Event e = Event.current;
            if (e == null || !editorVisible || delayPopupTrack != null ||
                !nameWasFocused || !ReferenceEquals(nameDraftOwner, controller) ||
                e.rawType != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                nameEnterPending = true;
            else if (e.keyCode == KeyCode.Escape)
                nameEscapePending = true;
        }

        private void ClearControllerNameDraft()
        {
            nameDraftOwner = nameCommitOwner = null;
            controllerNameDraft = controllerNameBaseline = nameCommitValue = nameCommitBaseline = null;
            nameWasFocused = nameDirty = nameEnterPending = nameEscapePending = false;
        }

        private void ClearActionGroupBridge()
        {
            actionGroupRequest = actionGroupOwner = null;
            actionGroupOriginalItems.Clear();
            actionGroupObserved = false;
        }
        private void ResetControllerNameDraft()
        {
            ClearControllerNameDraft();
            ClearActionGroupBridge();
        }

        private void DrawControllerNameInput(Rect rect)
        {
            if (!CurrentEditorController(controller))
            {
                ClearControllerNameDraft();
                GUI.Label(rect, L10n.Text("없음"));
                return;
            }

            string observed = CurrentControllerName(controller);
            // A different controller resets the draft and takes its current name as both draft and
            // baseline.
            if (!ReferenceEquals(nameDraftOwner, controller))
            {
                ClearControllerNameDraft();
                nameDraftOwner = controller;
                controllerNameDraft = controllerNameBaseline = observed;
            }
            else if (!nameWasFocused && !nameDirty && nameCommitOwner == null)
                controllerNameDraft = controllerNameBaseline = observed;

            Event e = Event.current;
            bool owned = GUI.GetNameOfFocusedControl() == ControllerNameInput;
            // Keys are ignored while a delay popup is open, and they count only if the field owns
            // focus now or owned it on the last draw.
            bool enter = delayPopupTrack == null && (nameEnterPending || ((owned || nameWasFocused) && e.rawType == EventType.KeyDown
                && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)));
            bool escape = delayPopupTrack == null && (nameEscapePending || ((owned || nameWasFocused) && e.rawType == EventType.KeyDown
                && e.keyCode == KeyCode.Escape));
            bool clicked = e.rawType == EventType.MouseDown && e.button == 0 && !rect.Contains(e.mousePosition);
            // Pending flags last one draw, so a key is never applied twice.
            nameEnterPending = nameEscapePending = false;
            GUI.SetNextControlName(ControllerNameInput);
            controllerNameDraft = GUI.TextField(rect, controllerNameDraft ?? "");
            nameDirty = controllerNameDraft != controllerNameBaseline;
            bool focused = GUI.GetNameOfFocusedControl() == ControllerNameInput;

            // Escape restores the baseline and drops focus without queueing a commit.
            if (escape)
            {
                controllerNameDraft = controllerNameBaseline;
                nameDirty = nameWasFocused = false;
                GUI.FocusControl(null);
                if (e.type != EventType.Used) e.Use();
                return;
            }
            // Enter queues the draft, which does nothing if it is not dirty, and then releases
            // focus.
            if (enter)
            {
                QueueControllerNameCommit();
                nameWasFocused = false;
                GUI.FocusControl(null);
                if (e.type != EventType.Used) e.Use();
                return;
            }
            if (clicked && (owned || nameWasFocused))
            {
                QueueControllerNameCommit();
                nameWasFocused = false;
                if (owned) GUI.FocusControl(null);
                return;
            }
            // Focus lost in any other way also queues the draft.
            if (nameWasFocused && !focused) QueueControllerNameCommit();
            nameWasFocused = focused;
        }

        private void QueueControllerNameCommit()
        {
            // Only dirty drafts for the current editor controller are queued. The rename itself
            // waits for CommitControllerName.
            if (!nameDirty || !CurrentEditorController(nameDraftOwner)) return;
            nameCommitOwner = nameDraftOwner;
            nameCommitValue = KalCaption.OneLine(controllerNameDraft ?? "").Trim();
            nameCommitBaseline = controllerNameBaseline;
        }

        private void CommitControllerName()
        {
            var owner = nameCommitOwner;
            string value = nameCommitValue;
            string baseline = nameCommitBaseline;
            // Pending fields are cleared before any check, so each queued name is applied at most
            // once.
            nameCommitOwner = null;
            nameCommitValue = nameCommitBaseline = null;
            if (owner == null) return;
            // The rename is dropped if the controller is no longer current, its name changed after
            // the draft began, or the value is blank or equal to the baseline.
            if (!CurrentEditorController(owner) || CurrentControllerName(owner) != baseline
                || string.IsNullOrWhiteSpace(value) || value == baseline)
            {
                ClearControllerNameDraft();
                return;
            }
            string original = owner.displayName;
            // Backup comes first. If setting the name or notifying fails, the original name is
            // restored, a restore failure is only logged, and the first error is rethrown to Try.
            Try(() => { Backup(); try { owner.SetDisplayName(value); Notify(); } catch { try { owner.SetDisplayName(original); } catch (Exception exception) { Debug.LogWarning("[CraftHelper] Controller name restore: " + exception); } throw; } });
            ClearControllerNameDraft();
        }

        private void DrawEditorActionGroupButton(Rect rect)
        {
            // The caller's GUI.enabled is saved and restored in finally, so the button's own
            // disabling does not spread to later controls.
            bool enabled = GUI.enabled;
            try
            {
                GUI.enabled = enabled && CurrentEditorController(controller);
                if (GUI.Button(rect, L10n.Text("액션그룹 추가")))
                {
                    // A pending name is queued first and all focus, gesture and popup state is
                    // cleared before the action group request is recorded for the current
                    // controller.
                    QueueControllerNameCommit();
                    GUI.FocusControl(null);
                    nameWasFocused = false;
                    ResetKeyEditorGraphGesture();
                    ResetDelayPopup();
                    actionGroupRequest = controller;
                    EditorUiInput.CaptureCurrentPointerGesture();
                }
            }
            finally { GUI.enabled = enabled; }
        }

        private bool NewActionGroupItem(object item)
        {
            // An item counts as new only if it is not null and was not in the snapshot of the
            // original items.
            return item != null && !actionGroupOriginalItems.Contains(item);
        }
    }
}
