/*
 * Holds the controller window's track state and runs its waveform tools: uniform key placement,
 * horizontal and vertical flip, copy and paste. A toolbar button does not edit anything at once.
 * QueueWaveformTool records an operation code, the owning controller, the track, its graph
 * signature and a captured snapshot. TickWaveformTools later consumes that request once, checks
 * the track has not changed since, then backs up, assigns the new waveform, notifies and resyncs
 * the tracks. Uniform placement first goes through a popup that validates the key count and then
 * queues operation 5. If a failure follows the assignment, the old waveform is put back only while
 * the track still holds the new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Expansions.Serenity;
using KSP.UI.Screens;
using UnityEngine;

namespace CraftSettings
{
    public sealed partial class KalControllerWindow : MonoBehaviour
    {
        Rect window = new Rect(410f, 140f, 850f, 680f);
        float requestedEditorWidth = 850f;
        string warning = "";
        readonly List<TrackView> tracks = new List<TrackView>();
        readonly List<ModuleRoboticController> controllers = new List<ModuleRoboticController>();
        /// <summary>
        /// GetMethod returns null when no public or non-public instance overload taking a single
        /// ModuleRoboticController exists.
        /// </summary>
        static readonly MethodInfo SelectNativeController = typeof(EditorActionGroups).GetMethod(
            "SelectController", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            new[] { typeof(ModuleRoboticController) }, null);
        /// <summary>
        /// Uses the reference comparer below, so two distinct objects that compare equal by value
        /// are still kept as separate entries.
        /// </summary>
        readonly HashSet<object> actionGroupOriginalItems = new HashSet<object>(new NativeItemIdentity());
        int graphEditIndex = -1;
        readonly CraftPartThumbnails keyEditorThumbnails = new CraftPartThumbnails();
        readonly List<EditorPartGroup> keyEditorGroups = new List<EditorPartGroup>();
        readonly List<TrackView> keyEditorGroupTracks = new List<TrackView>();
        KalCurveViewport keyEditorCurveView = KalCurveViewport.Full;
        string delayPopupError = "";
        Rect delayPopupRect = new Rect(0f, 0f, 270f, 138f);
        int keySidebarHoverFrame = -2;
        /// <summary>
        /// Returns 0.5 whatever the argument is.
        /// </summary>
        static float NativeClampedSlope(float at) => 0.5f;
        static float NativeKeyTime(KalPoint point) => point.time;
        string uniformCount = "1";
        string uniformError = "";
        Rect uniformPopupRect = new Rect(0f, 0f, 300f, 200f);
        /// <summary>
        /// Holds the editable text for one key row; delay starts as "0".
        /// </summary>
        sealed class KeyView
        {
            public string time;
            public string value;
            public bool showDelay;
            public string delay = "0";
        }
        /// <summary>
        /// Stands for one controlled axis or one controlled action. The waveform code treats a null
        /// axis as an action (event) track and then reads action.times.
        /// </summary>
        sealed class TrackView
        {
            public ControlledAxis axis;
            public ControlledAction action;
            public string signature;
            public float sequenceSeconds;
            public KalPoint[] points;
            public List<KeyView> rows;
            public List<KalDelayLink> rowDelayLinks;
        }
        /// <summary>
        /// Compares by instance and uses the runtime identity hash, so overridden Equals or
        /// GetHashCode on an item are ignored.
        /// </summary>
        sealed class NativeItemIdentity : IEqualityComparer<object>
        {
            public bool Equals(object left, object right) => ReferenceEquals(left, right);
            public int GetHashCode(object item) => RuntimeHelpers.GetHashCode(item);
        }
        sealed class EventRemovalRequest
        {
            public TrackView Track;
            public ModuleRoboticController Controller;
            public EditorLogic Editor;
            public ShipConstruct Ship;
            public Part Root;
            public Part[] Parts;
            public Part[] Parents;
            public float[] Original;
            public float[] Next;
            public string Signature;
            public float Seconds;
        }
        /// <summary>
        /// Yields lazily, axes first and then actions, skipping null entries in both lists.
        /// </summary>
        IEnumerable<object> ControllerItems(ModuleRoboticController value)
        {
            foreach (var a in value.ControlledAxes)
                if (a != null) yield return a;
            foreach (var a in value.ControlledActions)
                if (a != null) yield return a;
        }

        /// <summary>
        /// Enter counts only while the popup owns the keyboard, but Escape counts from any
        /// key-down. Both can also come from pending flags, which are cleared on every draw so that
        /// each one fires once. Escape or cancel is handled before Enter or apply.
        /// </summary>
        void DrawUniformPlacementContents(int id)
        {
            DarkTheme.DrawWindowBody(uniformPopupRect.width, uniformPopupRect.height, false);
            if (Ui.CloseButton(uniformPopupRect.width)) { ResetUniformPlacementPopup(); return; }
            Event e = Event.current;
            bool ownsKeyboard = UniformPlacementOwnsKeyboard();
            bool enter = uniformEnterPending || (ownsKeyboard && e.rawType == EventType.KeyDown &&
                                                 (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter));
            bool escape = uniformEscapePending || (e.rawType == EventType.KeyDown && e.keyCode == KeyCode.Escape);
            uniformEnterPending = false; uniformEscapePending = false;
            GUI.Label(new Rect(16f, 45f, uniformPopupRect.width - 32f, 24f), L10n.Text("키 개수"));
            // The count field and the apply button are disabled while a request is pending.
            // GUI.enabled is restored before the cancel button, so cancel stays usable.
            bool enabled = GUI.enabled; GUI.enabled = enabled && !uniformPending;
            uniformCount = KalNumericInputUi.Field(UniformCountControl, new Rect(16f, 73f, uniformPopupRect.width - 32f, 27f), uniformCount);
            // Focus is moved only during the Repaint event, and the flag is cleared so focus is
            // not forced again on later frames.
            if (uniformFocus && e.type == EventType.Repaint) { GUI.FocusControl(UniformCountControl); uniformFocus = false; }
            uniformInputFocused = GUI.GetNameOfFocusedControl() == UniformCountControl;
            uniformKeyboardControl = uniformInputFocused ? GUIUtility.keyboardControl : 0;
            // Buttons sit 46 px above the bottom edge, and the error label fills the gap above
            // them, never less than 1 px. At height 200, actionTop is 154 and the label is 43 px
            // tall.
            float actionTop = uniformPopupRect.height - 46f;
            if (!string.IsNullOrEmpty(uniformError))
                GUI.Label(new Rect(16f, 107f, uniformPopupRect.width - 32f, Mathf.Max(1f, actionTop - 111f)),
                          L10n.Text(uniformError), new GUIStyle(GUI.skin.label) { wordWrap = true });
            // Each button is half of width minus 40. At width 300 that is 130 px, and cancel
            // starts at 24 + 130 = 154, leaving an 8 px gap.
            bool apply = GUI.Button(new Rect(16f, actionTop, (uniformPopupRect.width - 40f) * 0.5f, 30f), L10n.Text("적용"));
            GUI.enabled = enabled;
            bool cancel = GUI.Button(new Rect(24f + (uniformPopupRect.width - 40f) * 0.5f, actionTop, (uniformPopupRect.width - 40f) * 0.5f, 30f), L10n.Text("취소"));
            if (escape || cancel) { ResetUniformPlacementPopup(); e.Use(); }
            else if (enter || apply) { CommitUniformPlacementPopup(); e.Use(); }
            // The drag area covers the 32 px title strip and stops 42 px from the right so it does
            // not overlap the close button.
            GUI.DragWindow(new Rect(0f, 0f, uniformPopupRect.width - 42f, 32f));
        }
        void CommitUniformPlacementPopup()
        {
            // Ignores repeated commits while an earlier one is still waiting in the queue.
            if (uniformPending) return;
            if (!UniformPlacementTargetCurrent()) { ResetUniformPlacementPopup(); return; }
            int parsed;
            // NumberStyles.None rejects signs, whitespace and separators, so "12" parses but
            // "+12", " 12" and "1,000" fail.
            if (!int.TryParse(uniformCount, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 1 || parsed > KalUniformPlacement.MaximumCount)
            {
                uniformError = "키 개수는 1부터 10000 사이의 정수로 입력하세요."; uniformFocus = true; return;
            }
            try
            {
                // Construct-validate synchronously: popup validation now fails before the controller-critical
                // waveform command changes anything, matching native argument exceptions without stale applies.
                KalUniformPlacement.Build(uniformSnapshot, parsed, uniformSeconds);
                uniformRequestCount = parsed;
                QueueWaveformTool(5);
                // QueueWaveformTool can return without queueing, so pending is set only if request
                // 5 was actually recorded.
                uniformPending = waveformRequest == 5;
            }
            catch (Exception ex) { UniformPlacementFailed(ex.Message); }
        }
        void UniformPlacementFailed(string message)
        {
            // Closes the popup when its target is gone; otherwise it keeps the popup open, shows
            // the message and refocuses the field.
            uniformPending = false; if (!UniformPlacementTargetCurrent()) { ResetUniformPlacementPopup(); return; }
            uniformError = message; uniformFocus = true;
        }
        void DrawWaveformTools(Rect bounds)
        {
            string[] assets = { "distribute_keys", "flip_horizontal", "flip_vertical", "copy_waveform", "paste_waveform" };
            string[] tips = { "균등 배치", "좌우 반전", "상하 반전", "복사", "붙여넣기" };
            // The icons are right-aligned and at most 28 px. With a bounds height of 40: size 28,
            // spacing 32, and the strip is 32*5-4 = 156 px wide. It never starts left of bounds.x.
            float size = Mathf.Min(28f, Mathf.Max(1f, bounds.height)), spacing = size + 4f;
            float right = bounds.x + bounds.width;
            float firstX = Mathf.Max(bounds.x, right - (spacing * assets.Length - 4f));
            bool enabled = GUI.enabled;
            try
            {
                for (int i = 0; i < assets.Length; i++)
                {
                    var track = selectedEditorTrack;
                    // Every tool needs a current controller and a selected track with points. Only
                    // uniform placement on an action track may start from an empty list.
                    bool available = CurrentEditorController(controller) && track != null && track.points != null &&
                        (track.points.Length > 0 || (i == 0 && track.axis == null));
                    // Vertical flip needs the axis range, so it is only enabled for axis tracks.
                    if (i == 2) available = available && track.axis != null;
                    // Paste requires a clipboard of the same kind, events or curve, as the
                    // selected track.
                    if (i == 4) available = available && waveformClipboard != null && waveformClipboard.Events == (track.axis == null);
                    GUI.enabled = enabled && available;
                    Rect button = new Rect(firstX + i * spacing, bounds.y, size, size);
                    if (DarkTheme.SidebarButton(button, assets[i], L10n.Text(tips[i]), false))
                    {
                        if (i == 0) OpenUniformPlacementPopup(); else QueueWaveformTool(i);
                    }
                    IconTooltipUi.RegisterLocal(button, L10n.Text(tips[i]));
                }
            }
            finally { GUI.enabled = enabled; }
        }
        void QueueWaveformTool(int operation)
        {
            // Closes any other gesture, popup and text focus. The uniform popup stays open for
            // operation 5 because it waits for that result.
            if (operation != 5) ResetUniformPlacementPopup();
            ResetKeyEditorGraphGesture();
            ResetDelayPopup();
            GUI.FocusControl(null);
            if (!CurrentEditorController(controller) || selectedEditorTrack == null || !tracks.Contains(selectedEditorTrack)) return;
            try
            {
                // If the capture throws, the message becomes the warning and no request is
                // recorded.
                waveformRequestSnapshot = CaptureWaveform(selectedEditorTrack);
            }
            catch (Exception ex) { warning = ex.Message; return; }
            waveformRequest = operation; waveformRequestTrack = selectedEditorTrack; waveformRequestOwner = controller;
            // The signature and the snapshot let the tick detect any edit made between queueing
            // and applying.
            waveformRequestSignature = GraphSignature(selectedEditorTrack);
            EditorUiInput.CaptureCurrentPointerGesture();
        }
        KalWaveformData CaptureWaveform(KalControllerWindow.TrackView track)
        {
            // Axis tracks take the curve's keys. Action times are sorted and become keys with
            // value 1, so both kinds share one data shape.
            Keyframe[] keys = track.axis != null ? track.axis.timeValue.Curve.keys
                : track.action.times.OrderBy(time => time).Select(time => new Keyframe(time, 1f)).ToArray();
            var snapshot = new KalWaveformData {
                Events = track.axis == null, Keys = keys,
                Links = track.axis == null ? new List<KalDelayLink>() : KalDelayLinks.Get(track.axis)
            };
            // An empty event waveform is returned as built, without going through
            // KalWaveformMath.Copy.
            if (snapshot.Events && keys.Length == 0)
                return snapshot;
            return KalWaveformMath.Copy(snapshot);
        }
        static void AssignWaveform(TrackView track, KalWaveformData data)
        {
            if (track.axis != null)
            {
                // Clones the array so the curve does not share the key array held by the data
                // object.
                track.axis.timeValue.Curve.keys = (Keyframe[])data.Keys.Clone();
                // The delay plan reuses each key's tangents as slopes and gets copied links, so
                // the caller's links are not shared.
                KalDelayLinks.Commit(track.axis, new KalDelayPlan {
                    points = data.Keys.Select(key => new KalPoint(key.time, key.value) {
                        inSlope = key.inTangent, outSlope = key.outTangent }).ToArray(),
                    links = data.Links.Select(link => link.Copy()).ToList() });
            }
            else
            {
                track.action.times.Clear();
                // For action tracks only the key times are kept; the values are dropped.
                track.action.times.AddRange(data.Keys.Select(key => key.time));
            }
        }
        bool WaveformRequestCurrent(ModuleRoboticController owner, KalControllerWindow.TrackView track, string signature, KalWaveformData snapshot)
        {
            // A request is stale if the editor is hidden, the controller changed, a different
            // track is selected, the track left the list or its signature changed.
            if (!editorVisible || !CurrentEditorController(owner) || !ReferenceEquals(track, selectedEditorTrack) || !tracks.Contains(track) ||
                GraphSignature(track) != signature)
                return false;
            // A capture that throws counts as stale rather than as an error.
            try { return KalWaveformMath.Equivalent(CaptureWaveform(track), snapshot); }
            catch { return false; }
        }
        void TickWaveformTools()
        {
            TickUniformPlacementPopup();
            if (waveformRequest == 0) return;
            int operation = waveformRequest; var track = waveformRequestTrack; var owner = waveformRequestOwner;
            string signature = waveformRequestSignature; KalWaveformData baseline = waveformRequestSnapshot;
            // The request is cleared before any check, so it runs at most once even when a later
            // step returns early or throws.
            waveformRequest = 0; waveformRequestTrack = null; waveformRequestOwner = null; waveformRequestSignature = null; waveformRequestSnapshot = null;
            var addon = GetComponent<CraftSettingsAddon>();
            if (addon != null && !addon.MainUiVisible)
            {
                if (operation == 5) ResetUniformPlacementPopup();
                return;
            }
            if (!WaveformRequestCurrent(owner, track, signature, baseline) ||
                (operation == 5 && !UniformPlacementContextCurrent()))
            {
                if (operation == 5) ResetUniformPlacementPopup();
                return;
            }
            KalWaveformData old = null, next = null; bool mutated = false;
            try
            {
                old = CaptureWaveform(track);
                // Copy leaves the track unchanged, so it skips the backup and the notify step.
                if (operation == 3) { waveformClipboard = KalWaveformMath.Copy(old); warning = ""; return; }
                if (operation == 1) next = KalWaveformMath.Horizontal(old);
                else if (operation == 2) next = KalWaveformMath.Vertical(old, track.axis.axisMin, track.axis.axisMax);
                else if (operation == 4)
                {
                    if (waveformClipboard == null || waveformClipboard.Events != old.Events) return;
                    next = KalWaveformMath.Copy(waveformClipboard);
                }
                else if (operation == 5) next = KalUniformPlacement.Build(old, uniformRequestCount, owner.SequenceLength);
                else return;
                // When the result equals the current waveform, no backup is made and nothing is
                // notified.
                if (KalWaveformMath.Equivalent(old, next)) { warning = ""; if (operation == 5) ResetUniformPlacementPopup(); return; }
                Backup();
                // The request is checked again after Backup, and mutated is set only just before
                // the assignment, so the catch block restores only what this call changed.
                if (!WaveformRequestCurrent(owner, track, signature, baseline) ||
                    (operation == 5 && !UniformPlacementContextCurrent()))
                {
                    if (operation == 5) ResetUniformPlacementPopup();
                    return;
                }
                mutated = true;
                AssignWaveform(track, next);
                Notify();
                // For uniform placement, the assigned keys must still be in place after Notify;
                // otherwise the throw triggers the restore below.
                if (operation == 5 && (!UniformPlacementContextCurrent() || !WaveformMatches(track, next)))
                    throw new InvalidOperationException("키 목록이 변경되었습니다. 다시 선택하세요.");
                SyncTracks(); ClearGraphEditSelection(); warning = "";
                if (operation == 5) ResetUniformPlacementPopup();
            }
            catch (Exception ex)
            {
                // Restores the old waveform only if this call changed the track and the track
                // still holds exactly next, so later edits are never overwritten.
                if (mutated && old != null && CurrentEditorController(owner) && tracks.Contains(track) &&
                    WaveformMatches(track, next) && (operation != 5 || UniformPlacementContextCurrent()))
                    try { AssignWaveform(track, old); SyncTracks(); }
                    catch (Exception restore) { Debug.LogWarning("[CraftHelper] Waveform restore: " + restore); }
                warning = ex.Message; Debug.LogWarning("[CraftHelper] Waveform tool: " + ex);
                if (operation == 5) UniformPlacementFailed(ex.Message);
            }
        }
        bool WaveformMatches(TrackView track, KalWaveformData expected)
        {
            // A null expected value or a failed capture yields false.
            try { return expected != null && KalWaveformMath.Equivalent(CaptureWaveform(track), expected); }
            catch { return false; }
        }
        /// <summary>
        /// Groups a part with the tracks that belong to it.
        /// </summary>
        sealed class EditorPartGroup
        {
            public Part part;
            public readonly List<TrackView> tracks = new List<TrackView>();
        }
    }
    public sealed class KalDelayLink
    {
        public float origin, delay;
        public List<float> children = new List<float>();
        /// <summary>
        /// Builds a new children list, so the copy and the original can be edited independently.
        /// </summary>
        public KalDelayLink Copy() => new KalDelayLink { origin = origin, delay = delay, children = children.ToList() };
    }
    public sealed class KalDelayPlan
    {
        /// <summary>
        /// Passed to KalDelayLinks.Commit together with the links.
        /// </summary>
        public KalPoint[] points;
        public List<KalDelayLink> links;
    }
}
