using Expansions.Serenity;
using KSP.UI.Screens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftSettings {
    public sealed partial class KalControllerWindow : MonoBehaviour {
        /// <summary>
        /// Returns true when graph editing consumed the event. While a gesture is captured it
        /// routes release, cancel and drag events; otherwise it may start a new key or playhead
        /// gesture.
        /// </summary>
        private bool HandleGraphEditInput(Rect bounds, Rect plot) {
            // Frees any hot control handed back by an earlier gesture before this event is judged.
            ReleaseGraphGuiCapture();
            var ev = Event.current;
            var track = selectedEditorTrack;
            // The control ID is requested on every event, not only on a press, so IMGUI hands out
            // the same ID across the layout and input passes.
            int graphControl = GUIUtility.GetControlID(GraphEditHint, FocusType.Passive, plot);
            // If a gesture is active and nothing holds hot control while the left button is still
            // physically down, capture is reclaimed instead of the gesture being dropped.
            if (graphEditKind != 0 && GUIUtility.hotControl == 0 && Input.GetMouseButton(0)) GUIUtility.hotControl = graphEditControl;
            bool graphCaptured = graphEditKind != 0 && graphEditControl != 0 && GUIUtility.hotControl == graphEditControl;
            // Another control took hot control mid-gesture, so the gesture is ended without
            // committing and the event is left to that control.
            if (graphEditKind != 0 && !graphCaptured) { EndGraphEditGesture(false); ReleaseGraphGuiCapture(); return false; }
            if (graphCaptured) {
                // When GraphEditCurrent reports false, the gesture is ended without committing,
                // but the event is still reported as handled.
                if (!GraphEditCurrent()) { EndGraphEditGesture(false); ReleaseGraphGuiCapture(); return true; }
                // rawType is checked so the filtered Ignore state is seen; an Ignore event or
                // Escape ends the gesture with false.
                if (ev.rawType == EventType.Ignore || ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) {
                    EndGraphEditGesture(false);
                    ReleaseGraphGuiCapture();
                    if (ev.type != EventType.Used) ev.Use();
                    return true;
                }
                // Releasing the left button ends the gesture with true. rawType lets a release
                // outside this window still finish the gesture.
                if (ev.rawType == EventType.MouseUp && ev.button == 0) {
                    EndGraphEditGesture(true);
                    ReleaseGraphGuiCapture();
                    if (ev.type != EventType.Used) ev.Use();
                    return true;
                }
                // Kind 1 drags a key and any other kind moves the playhead. An exception shows its
                // message as the warning and cancels the gesture, and the event is still consumed.
                if (ev.type == EventType.MouseDrag && ev.button == 0) {
                    try {
                        if (graphEditKind == 1) PreviewGraphKey(ev.mousePosition, plot);
                        else PreviewGraphPlayhead(ev.mousePosition, plot);
                        // Recording the screen pointer lets UpdateGraphPhysicalDrag skip a frame
                        // where the mouse has not moved since this event.
                        graphLastScreenPointer = GUIUtility.GUIToScreenPoint(ev.mousePosition);
                    } catch (Exception e) { warning = e.Message; EndGraphEditGesture(false); ReleaseGraphGuiCapture(); }
                    ev.Use();
                    return true;
                }
                // Scroll events are swallowed so no other handler scrolls while a drag is held.
                if (ev.type == EventType.ScrollWheel) {
                    ev.Use();
                    return true;
                }
                // Any other event is claimed without Use() while the gesture holds capture.
                return true;
            }
            // The hit area reaches 9 pixels past each plot edge, the same radius as the key pick
            // below, so keys drawn on the border can still be grabbed.
            var hitBounds = new Rect(plot.x - 9, plot.y - 9, plot.width + 18, plot.height + 18);
            // A gesture can only start on a fresh left press with the GUI enabled, no hot control,
            // the pointer inside both rectangles, and a selected track with points on a live
            // controller.
            if (ev.type != EventType.MouseDown || ev.button != 0 || !GUI.enabled || GUIUtility.hotControl != 0 || !bounds.Contains(ev.mousePosition) || !hitBounds.Contains(ev.mousePosition) || track == null || track.points == null || controller == null) return false;
            // A stale signature means the track view no longer matches the controller, so tracks
            // are rebuilt before keys are hit-tested.
            if (GraphSignature(track) != track.signature) SyncTracks();
            var scale = PropertyGraphScale(track);
            // Event tracks (no axis) only have a time axis, so they use a time-only view.
            var view = track.axis == null ? keyEditorCurveView.TimeOnly() : keyEditorCurveView;
            var index = -1;
            // 81 is a squared distance, so the pick radius is 9 pixels. Because the comparison is
            // <=, a tie goes to the later key.
            var best = 81.0;
            for (var i = 0; i < track.points.Length; i++) {
                var point = track.points[i];
                // Event keys have no value and are drawn at half height.
                double raw = track.axis == null ? .5 : scale.RawUnit(point.value);
                if (!view.Contains(point.time, raw)) continue;
                // Screen y grows downward, so the value unit is flipped. Example: ValueUnit 0.75
                // on a plot at y 100 with height 200 gives y = 100 + 200 × 0.25 = 150.
                double x = plot.x + plot.width * view.TimeUnit(point.time), y = plot.y + plot.height * (1 - view.ValueUnit(raw));
                double dx = ev.mousePosition.x - x, dy = ev.mousePosition.y - y, distance = dx * dx + dy * dy;
                if (distance <= best) { best = distance; index = i; }
            }
            // A double-click is only tried on empty plot space, so a double-click on an existing
            // key still starts a drag.
            if (index < 0 && HandleGraphDoubleClick(track, plot, scale, view)) return true;
            // Example: position 3 of a 12 second sequence gives fraction 0.25, which is compared
            // with the view's time range.
            double fraction = (double)controller.SequencePosition / SequenceSeconds;
            // The playhead is hit only while it is inside the visible time range and within 6
            // pixels horizontally of the pointer.
            bool playheadHit = fraction >= view.TimeMinimum && fraction <= view.TimeMaximum && Math.Abs(ev.mousePosition.x - (plot.x + plot.width * view.TimeUnit(fraction))) <= 6;
            // A press on empty plot space drops the graph selection and leaves the event to other
            // controls.
            if (index < 0 && !playheadHit) { ClearGraphEditSelection(); return false; }
            ResetKeyEditorGraphGesture();
            ResetDelayPopup();
            GUI.FocusControl(null);
            graphSelectedTrack = track;
            // The playhead is selected only when no key was hit, so a key under the playhead takes
            // priority.
            graphSelectedPlayhead = index < 0;
            if (index >= 0) {
                graphSelectedTime = track.points[index].time;
                RequestGraphKeyRowReveal(track, graphSelectedTime);
                // A key that is a child of a delay link is selected and revealed but not dragged.
                // The press is consumed without taking hot control.
                if (track.axis != null && KalDelayLinks.Get(track.axis).Any(link => link.children.Contains(graphSelectedTime))) { EditorUiInput.CaptureCurrentPointerGesture(); ev.Use(); return true; }
            }
            // Holding hot control sends the following drag and release events back into the
            // captured branch above.
            graphEditControl = graphControl; GUIUtility.hotControl = graphControl;
            EditorUiInput.CaptureCurrentPointerGesture();
            // Kind 1 is a key drag and kind 2 a playhead drag; the previews and display helpers
            // branch on these values.
            graphEditKind = index >= 0 ? 1 : 2;
            graphEditTrack = track;
            graphEditController = controller;
            // The fields below are captured once at the press, so each preview is computed from
            // the press state instead of adding up per-event deltas.
            graphEditSignature = GraphSignature(track);
            graphEditLength = controller.SequenceLength;
            graphEditIndex = index;
            graphStartPointer = ev.mousePosition;
            graphStartView = view;
            graphStartScale = scale;
            graphInitialPosition = controller.SequencePosition;
            graphPlaybackWasPlaying = controller.SequenceIsPlaying;
            graphCapturedPlot = plot;
            // The plot's screen corners let UpdateGraphPhysicalDrag map the raw mouse position
            // back into the captured plot's GUI coordinates.
            graphScreenTopLeft = GUIUtility.GUIToScreenPoint(new Vector2(plot.x, plot.y));
            graphScreenBottomRight = GUIUtility.GUIToScreenPoint(new Vector2(plot.x + plot.width, plot.y + plot.height));
            graphLastScreenPointer = GUIUtility.GUIToScreenPoint(ev.mousePosition);
            // The array is cloned so previews never change the live track points.
            graphOriginalPoints = (KalPoint[])track.points.Clone();
            graphOriginalKeys = track.axis == null ? null : track.axis.timeValue.Curve.keys;
            // Link copies are passed into every preview so drag math never touches the live delay
            // links.
            graphOriginalLinks = track.axis == null ? new List<KalDelayLink>() : KalDelayLinks.Get(track.axis).Select(link => link.Copy()).ToList();
            // The key's row is edited live during the drag; its original time and value text are
            // kept alongside.
            if (index >= 0 && track.rows != null && index < track.rows.Count) { graphEditRow = track.rows[index]; graphRowTime = graphEditRow.time; graphRowValue = graphEditRow.value; }
            // Both flags start false: graphChanged is set by key previews and graphPlaybackChanged
            // by the first playhead move.
            graphChanged = graphPlaybackChanged = false;
            ev.Use();
            return true;
        }

        /// <summary>
        /// Hot control is cleared only when the released ID still holds it, so a capture taken
        /// since then by another control is left alone.
        /// </summary>
        private void ReleaseGraphGuiCapture() {
            if (graphReleasedControl == 0) return;
            if (GUIUtility.hotControl == graphReleasedControl) GUIUtility.hotControl = 0;
            graphReleasedControl = 0;
        }

        /// <summary>
        /// Polls the raw mouse every time it is called, so the preview can follow the pointer
        /// between IMGUI drag events. Input y starts at the bottom and is flipped to GUI
        /// orientation.
        /// </summary>
        private void UpdateGraphPhysicalDrag() {
            var screen = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // An unchanged pointer leaves the preview as it is.
            if (screen.x == graphLastScreenPointer.x && screen.y == graphLastScreenPointer.y) return;
            float width = graphScreenBottomRight.x - graphScreenTopLeft.x, height = graphScreenBottomRight.y - graphScreenTopLeft.y;
            // A plot that is near zero-sized on screen would divide by zero, so nothing is mapped.
            if (Mathf.Abs(width) < .0001f || Mathf.Abs(height) < .0001f) return;
            // Linear map from screen to plot. Example: screen left 100, screen width 400, plot x
            // 10 and width 200; screen x 300 maps to 10 + 200/400 × 200 = 110.
            Vector2 mouse = new Vector2(graphCapturedPlot.x + (screen.x - graphScreenTopLeft.x) / width * graphCapturedPlot.width, graphCapturedPlot.y + (screen.y - graphScreenTopLeft.y) / height * graphCapturedPlot.height);
            if (graphEditKind == 1) PreviewGraphKey(mouse, graphCapturedPlot);
            else PreviewGraphPlayhead(mouse, graphCapturedPlot);
            graphLastScreenPointer = screen;
        }

        /// <summary>
        /// Pointer movement since the press is scaled by the start view span. Example: a 400 pixel
        /// wide plot showing time 0 to 0.5, dragged 80 pixels right, gives deltaTime 80/400 × 0.5 =
        /// 0.1.
        /// </summary>
        private void PreviewGraphKey(Vector2 pointer, Rect plot) {
            double deltaTime = (pointer.x - graphStartPointer.x) / plot.width * (graphStartView.TimeMaximum - graphStartView.TimeMinimum);
            // The value delta is negated because screen y grows downward, then multiplied by the
            // scale range to turn view units back into property units.
            double deltaValue = -(pointer.y - graphStartPointer.y) / plot.height * (graphStartView.ValueMaximum - graphStartView.ValueMinimum) * (graphStartScale.Maximum - graphStartScale.Minimum);
            var edited = KalGraphEditMath.Drag(graphOriginalPoints, graphEditIndex, deltaTime, deltaValue, graphEditTrack.axis == null, graphStartScale.Minimum, graphStartScale.Maximum, graphOriginalLinks);
            // Event tracks rebuild their times through KalEventKeyMath.Edit with every value 1.
            // Axis tracks go through KalDelayMath.Prepare with the copied links.
            graphPreviewPoints = graphEditTrack.axis == null ? KalEventKeyMath.Edit(graphOriginalPoints.Select(key => key.time), graphEditIndex, edited.time).Select(time => new KalPoint(time, 1)).ToArray() : KalDelayMath.Prepare(graphOriginalPoints, graphEditIndex, edited.time, edited.value, null, 1, graphOriginalLinks).points;
            // Dragging a key back to where it started leaves graphChanged false.
            graphChanged = edited.time != graphOriginalPoints[graphEditIndex].time || edited.value != graphOriginalPoints[graphEditIndex].value;
            // The selection follows the key's new time so SelectedGraphKey keeps matching during
            // the drag.
            graphSelectedTime = edited.time;
            if (graphEditRow != null) {
                // Row time is shown in seconds while key time is a sequence fraction. Example:
                // 0.25 × 12 seconds is written as "3". "R" with the invariant culture keeps the
                // text exact and culture-neutral.
                graphEditRow.time = (edited.time * SequenceSeconds).ToString("R", CultureInfo.InvariantCulture);
                graphEditRow.value = edited.value.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The playhead position comes from the current viewport, not the start view. The first
        /// real move makes a backup and stops playback, and graphPlaybackPaused records that
        /// playback was stopped.
        /// </summary>
        private void PreviewGraphPlayhead(Vector2 pointer, Rect plot) {
            float position = (float)(KalGraphEditMath.PointerTime(pointer.x, plot.x, plot.width, keyEditorCurveView) * SequenceSeconds);
            // A move that lands on the current position does nothing, so a click without motion
            // takes no backup.
            if (position == controller.SequencePosition) return;
            if (!graphPlaybackChanged) {
                Backup();
                graphPlaybackChanged = true;
                if (controller.SequenceIsPlaying) { controller.SequenceStop(); graphPlaybackPaused = true; }
            }
            controller.SetSequencePosition(position);
        }

        /// <summary>
        /// While a key drag is in progress, the dragged track shows its preview points and every
        /// other track shows its live points.
        /// </summary>
        private KalPoint[] DisplayGraphPoints(TrackView track) {
            return graphEditKind == 1 && ReferenceEquals(track, graphEditTrack) && graphPreviewPoints != null ? graphPreviewPoints : track.points;
        }

        /// <summary>
        /// The live branch reads the axis curve, so callers must pass axis tracks when no preview
        /// applies.
        /// </summary>
        private float EvaluateGraph(TrackView track, float time) {
            return graphEditKind == 1 && ReferenceEquals(track, graphEditTrack) && graphPreviewPoints != null ? KalGraphEditMath.Evaluate(graphPreviewPoints, time) : track.axis.timeValue.Curve.Evaluate(time);
        }

        /// <summary>
        /// The exact float comparison works because graphSelectedTime is always copied from a point
        /// time or a drag result.
        /// </summary>
        private bool SelectedGraphKey(TrackView track, float time) { return !graphSelectedPlayhead && ReferenceEquals(track, graphSelectedTrack) && time == graphSelectedTime; }
        private bool SelectedGraphPlayhead(TrackView track) { return graphSelectedPlayhead && ReferenceEquals(track, graphSelectedTrack); }

        /// <summary>
        /// Clearing graphInsertTrack cancels the queued insertion that TickGraphInsertion checks
        /// for.
        /// </summary>
        private void CancelGraphInsertion() {
            graphInsertTrack = null;
            graphInsertOwner = null;
            graphInsertSignature = null;
        }

        /// <summary>
        /// Applies a queued double-click insertion once. The queue is cleared before anything is
        /// checked, so a failed insertion is never retried.
        /// </summary>
        private void TickGraphInsertion() {
            if (graphInsertTrack == null) return;
            var track = graphInsertTrack;
            var owner = graphInsertOwner;
            string signature = graphInsertSignature;
            float time = graphInsertTime;
            float value = graphInsertValue;
            CancelGraphInsertion();
            if (!GraphInsertCurrent(track, owner)) return;
            try {
                // The key list changed between the double-click and this tick, so the insertion is
                // refused and the message is shown as the warning.
                if (GraphSignature(track) != signature) throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
                InsertGraphPoint(track, owner, time, value);
                warning = "";
            } catch (Exception e) {
                warning = e.Message;
                Debug.LogWarning("[CraftHelper] KAL graph insert: " + e);
            }
        }

        /// <summary>
        /// True only while the editor scene is loaded and focused, no save-as is pending, the
        /// window and main UI are visible, owner is the current controller, track is the selected
        /// track with a curve or action, and the owner's part is still on the ship.
        /// </summary>
        private bool GraphInsertCurrent(TrackView track, ModuleRoboticController owner) {
            var addon = GetComponent<CraftSettingsAddon>();
            return HighLogic.LoadedSceneIsEditor && Application.isFocused && !EditorFileActions.SaveAsPending && editorVisible &&
                   (addon == null || addon.MainUiVisible) && owner != null && ReferenceEquals(owner, controller) &&
                   ReferenceEquals(track, selectedEditorTrack) && tracks.Contains(track) &&
                   (track.axis != null && track.axis.timeValue != null || track.action != null) &&
                   EditorLogic.fetch != null && EditorLogic.fetch.ship != null && EditorLogic.fetch.ship.parts.Contains(owner.part);
        }

        /// <summary>
        /// A double-click is recognised only when both type and rawType are MouseDown with
        /// clickCount 2. It returns true once the curve is hit, even if the trial insert then
        /// fails, so the press does not start a drag.
        /// </summary>
        private bool HandleGraphDoubleClick(TrackView track, Rect plot, KalCurveScale scale, KalCurveViewport view) {
            var ev = Event.current;
            if (ev.type != EventType.MouseDown || ev.rawType != EventType.MouseDown || ev.button != 0 || ev.clickCount != 2) return false;
            var owner = controller;
            if (!GraphInsertCurrent(track, owner)) return false;
            float time, value;
            // Event tracks are treated as a flat line at 0.5, matching where their keys are drawn.
            Func<float, float> raw = track.axis == null ? (Func<float, float>)(at => .5f) : track.axis.timeValue.Curve.Evaluate;
            // TryHitCurve decides whether the pointer is on the curve and gives the time and value
            // for the new key.
            if (!KalGraphInsertMath.TryHitCurve(ev.mousePosition, plot, view, scale, track.points.Select(point => point.time), raw, out time, out value)) return false;
            ResetKeyEditorGraphGesture();
            ResetDelayPopup();
            GUI.FocusControl(null);
            EditorUiInput.CaptureCurrentPointerGesture();
            ev.Use();
            try {
                // The result is thrown away; this dry run only checks that the insert would not
                // throw before it is queued.
                if (track.axis != null) KalGraphInsertMath.Insert(Points(track.axis), time, value, KalDelayLinks.Get(track.axis));
                else KalGraphInsertMath.InsertEvent(track.action.times, time);
                // The signature is taken now so TickGraphInsertion can refuse the insertion if the
                // keys change before it runs.
                graphInsertTrack = track;
                graphInsertOwner = owner;
                graphInsertSignature = GraphSignature(track);
                graphInsertTime = time;
                graphInsertValue = value;
                warning = "";
            } catch (Exception e) { warning = e.Message; Debug.LogWarning("[CraftHelper] KAL graph insert: " + e); }
            return true;
        }

        /// <summary>
        /// The new keys or event times are computed from copies before Backup, then written. If
        /// writing fails, the copied original keys, points, links and times are restored and the
        /// exception is rethrown.
        /// </summary>
        private void InsertGraphPoint(TrackView track, ModuleRoboticController owner, float time, float value) {
            if (!GraphInsertCurrent(track, owner)) throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
            string signature = GraphSignature(track);
            var originalKeys = track.axis == null ? null : track.axis.timeValue.Curve.keys;
            var originalEvents = track.axis == null ? track.action.times.ToArray() : null;
            var originalPoints = track.axis == null ? null : Points(track.axis);
            var originalLinks = track.axis == null ? null : KalDelayLinks.Get(track.axis).Select(link => link.Copy()).ToList();
            var plan = track.axis == null ? null : KalGraphInsertMath.Insert(originalPoints, time, value, originalLinks);
            // Plan points become keyframes with their slopes kept and weighting turned off.
            var keys = plan == null ? null : plan.points.Select(point => new Keyframe(point.time, point.value, point.inSlope, point.outSlope) { weightedMode = WeightedMode.None }).ToArray();
            var events = track.axis == null ? KalGraphInsertMath.InsertEvent(originalEvents, time) : null;
            bool applied = false;
            try {
                Backup();
                // Context and signature are checked again after Backup and before anything is
                // written.
                if (!GraphInsertCurrent(track, owner) || GraphSignature(track) != signature) throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
                // applied is set before the first write, so a failure in the writes, Notify or the
                // follow-up sync triggers the restore.
                applied = true;
                if (track.axis != null) { track.axis.timeValue.Curve.keys = keys; KalDelayLinks.Commit(track.axis, plan); }
                else { track.action.times.Clear(); track.action.times.AddRange(events); }
                Notify();
                if (GraphInsertCurrent(track, owner)) {
                    SyncTracks();
                    graphSelectedTrack = track;
                    graphSelectedPlayhead = false;
                    graphSelectedTime = time;
                    RequestGraphKeyRowReveal(track, time);
                }
            } catch {
                // The restore only runs when something was written and the owner's part is still
                // on the ship.
                if (applied && owner != null && EditorLogic.fetch != null && EditorLogic.fetch.ship != null && EditorLogic.fetch.ship.parts.Contains(owner.part)) {
                    if (track.axis != null) { track.axis.timeValue.Curve.keys = originalKeys; KalDelayLinks.Commit(track.axis, new KalDelayPlan { points = originalPoints, links = originalLinks }); } else { track.action.times.Clear(); track.action.times.AddRange(originalEvents); }
                    // Tracks are rebuilt only when the owner is still the controller shown in the
                    // window.
                    if (ReferenceEquals(controller, owner)) SyncTracks();
                }
                // Rethrowing lets TickGraphInsertion show the message as the warning.
                throw;
            }
        }

        /// <summary>
        /// Width of the key row body: the key area width minus 18 pixels, never less than 1.
        /// </summary>
        private float KeyEditorBodyWidth { get { return Mathf.Max(1, keyEditorRects.Keys.width - 18); } }
        private void TickKeyEditorThumbnails() { if (editorVisible) keyEditorThumbnails.Tick(); }
        private void DisposeKeyEditorThumbnails() { keyEditorThumbnails.Dispose(); }
        /// <summary>
        /// Cancels the graph gesture and marks the key editor's graph control for release, so its
        /// hot control can be freed later.
        /// </summary>
        private void ResetKeyEditorGraphGesture() { CancelGraphEditGesture(); if (keyEditorGraphControl != 0) keyEditorGraphReleasedControl = keyEditorGraphControl; keyEditorGraphControl = 0; }
        private void TickKeyEditorGraphGesture() {
            TickGraphEditGesture();
            // A held key editor graph control is dropped when the window is hidden, the app loses
            // focus, the controller changes, no track is selected, or the left button is up.
            if (keyEditorGraphControl != 0 && (!editorVisible || !Application.isFocused || controller == null || !ReferenceEquals(controller, keyEditorController) || selectedEditorTrack == null || !Input.GetMouseButton(0))) ResetKeyEditorGraphGesture();
        }
        /// <summary>
        /// Returns the key editor to an empty state: no selection, no groups, no hover, scroll at
        /// the top, and the full curve view.
        /// </summary>
        private void ResetKeyEditorSelection() {
            ResetKeyInputSubmit();
            ResetKeyEditorGraphGesture();
            ClearGraphEditSelection();
            selectedEditorTrack = pendingEditorTrack = null;
            keyEditorController = null;
            keyEditorGroups.Clear();
            ClearKeySidebarHover();
            keySidebarScroll = keyRowsScroll = Vector2.zero;
            keyEditorCurveView = KalCurveViewport.Full;
            ResetDelayPopup();
        }
        private bool IsKeyEditorTrackSelected(TrackView track) { return editorVisible && track != null && ReferenceEquals(track, selectedEditorTrack) && tracks.Contains(track) && controller == keyEditorController; }
        /// <summary>
        /// A track with an axis is identified by the axis; otherwise by its action.
        /// </summary>
        private static ControlledBase TrackItem(TrackView track) { return track == null ? null : (ControlledBase)track.axis ?? track.action; }
        private static Part TrackPart(TrackView track) { var item = TrackItem(track); return item == null ? null : item.Part; }
        private static string TrackName(TrackView track) {
            var item = TrackItem(track);
            if (item == null) return "";
            // BaseName is read through reflection, public or non-public. If it is missing or null,
            // the type name is used.
            var property = item.GetType().GetProperty("BaseName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            object value = property == null ? null : property.GetValue(item, null);
            return KalCaption.OneLine(value == null ? item.GetType().Name : value.ToString());
        }
        private static string EditorPartName(Part part) { return LocalizedEditorPartName(part); }
        /// <summary>
        /// Keeps the selection and part groups in step with the current controller. A change of
        /// controller resets everything first; a selection change resets input, gesture, scroll and
        /// view.
        /// </summary>
        private void SyncKeyEditorSelection(bool tracksCurrent = false) {
            if (!ReferenceEquals(controller, keyEditorController)) {
                ResetKeyEditorSelection();
                keyEditorController = controller;
            }
            if (controller == null) { if (keyEditorGroups.Count > 0 || selectedEditorTrack != null) ResetKeyEditorSelection(); return; }
            if (!tracksCurrent && TrackRefreshNeeded()) SyncTracks();
            // Resolve picks the track to select from the current and pending choices, with part
            // and name as lookups; the pending choice is used once and then cleared.
            var resolved = KalEditorSelection.Resolve(tracks, selectedEditorTrack, pendingEditorTrack, TrackPart, TrackName);
            pendingEditorTrack = null;
            if (!ReferenceEquals(resolved, selectedEditorTrack)) {
                ResetKeyInputSubmit();
                ResetKeyEditorGraphGesture();
                selectedEditorTrack = resolved;
                keyRowsScroll = Vector2.zero;
                keyEditorCurveView = KalCurveViewport.Full;
                GUI.FocusControl(null);
                ResetDelayPopup();
            }
            // Groups are rebuilt only when the track list differs in count or in any reference at
            // the same position.
            if (keyEditorGroupTracks.Count == tracks.Count && !keyEditorGroupTracks.Where((track, index) => !ReferenceEquals(track, tracks[index])).Any()) return;
            keyEditorGroupTracks.Clear();
            keyEditorGroupTracks.AddRange(tracks);
            ClearKeySidebarHover();
            keyEditorGroups.Clear();
            // Groups follow the order in which each part first appears. All tracks with no part
            // share a single group.
            var groups = new Dictionary<Part, EditorPartGroup>(); EditorPartGroup missing = null;
            foreach (var track in tracks) {
                var part = TrackPart(track);
                EditorPartGroup group;
                if (part == null) group = missing; else groups.TryGetValue(part, out group);
                if (group == null) {
                    group = new EditorPartGroup { part = part };
                    keyEditorGroups.Add(group);
                    if (part == null) missing = group; else groups.Add(part, group);
                }
                group.tracks.Add(track);
            }
        }

        /// <summary>
        /// Draws the editor window: the controller name, the sidebar, the action group button, then
        /// either a placeholder message or the selected track's header, tools, graph and key rows,
        /// and the warning.
        /// </summary>
        private void DrawEditor(int id) {
            // Selection is synced only during Layout, so the controls drawn stay the same between
            // the layout and repaint passes.
            if (Event.current.type == EventType.Layout) SyncKeyEditorSelection();
            ReleaseKeyEditorGuiCaptures();
            if (Ui.CloseButton(window.width)) {
                editorVisible = false;
                ResetKeyEditorGraphGesture();
                ResetDelayPopup();
                InputLockManager.RemoveControlLock(WindowLock);
            }
            var wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            // The warning's wrapped height is measured first so the geometry can reserve room for
            // it.
            float warningHeight = string.IsNullOrEmpty(warning) ? 0 : wrap.CalcHeight(new GUIContent(L10n.Text(warning)), Mathf.Max(1, window.width - 24));
            keyEditorRects = KalKeyEditorGeometry.Calculate(window.width, window.height, warningHeight);
            DarkTheme.DrawShell(window.width, window.height, keyEditorRects.Sidebar.width, false);
            DrawControllerNameInput(keyEditorRects.Controller);
            // The sidebar gives up 46 pixels at the bottom for the 30 pixel action group button
            // drawn at height − 44.
            var sidebar = keyEditorRects.Sidebar; sidebar.height = Mathf.Max(1, sidebar.height - 46);
            DrawKeyEditorSidebar(sidebar);
            DrawEditorActionGroupButton(new Rect(8, window.height - 44, Mathf.Max(1, keyEditorRects.Sidebar.width - 16), 30));
            // With no controller or no selected track, a message is shown in the content area
            // instead of the graph.
            if (controller == null || selectedEditorTrack == null) GUI.Label(keyEditorRects.Content, L10n.Text(controller == null ? "없음" : "KAL 편집기에서 제어할 속성을 추가하세요."), wrap);
            else {
                var partStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset() };
                partStyle.normal.textColor = new Color(.69f, .72f, .77f, 1);
                string partName = EditorPartName(TrackPart(selectedEditorTrack));
                GUI.Label(new Rect(keyEditorRects.Content.x, keyEditorRects.Content.y, keyEditorRects.Content.width, 18), new GUIContent(partName, partName), partStyle);
                var titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset() };
                string title = TrackDisplayName(selectedEditorTrack);
                GUI.Label(new Rect(keyEditorRects.Content.x, keyEditorRects.Content.y + 18, keyEditorRects.Content.width, 25), new GUIContent(title, title), titleStyle);
                DrawWaveformTools(keyEditorRects.Tools);
                DrawKeyEditorCurve(keyEditorRects.Graph, selectedEditorTrack);
                GUILayout.BeginArea(keyEditorRects.Keys);
                // Key rows scroll inside the key area at its full width, so KeyEditorBodyWidth
                // keeps the body narrower than the view.
                keyRowsScroll = GUILayout.BeginScrollView(keyRowsScroll, GUILayout.Width(keyEditorRects.Keys.width), GUILayout.Height(keyEditorRects.Keys.height));
                GUILayout.BeginVertical(GUILayout.Width(KeyEditorBodyWidth));
                DrawTrack(selectedEditorTrack);
                GUILayout.EndVertical(); GUILayout.EndScrollView(); GUILayout.EndArea();
            }
            if (keyEditorRects.Warning.height > 0) GUI.Label(keyEditorRects.Warning, new GUIContent(L10n.Text(warning), L10n.Text(warning)), wrap);
            // Only the top 32 pixels can drag the window, and the rightmost 42 pixels are
            // excluded.
            GUI.DragWindow(new Rect(0, 0, window.width - 42, 32));
        }
    }
}
