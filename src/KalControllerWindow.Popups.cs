/*
 * Runs two small popups for the key editor: one edits a single key row's delay, the other does
 * uniform placement. It also handles key-row selection highlighting, part highlighting while
 * hovering the key sidebar, and rebuilding the per-axis and per-action track views from the
 * controller. Each popup stores a snapshot of what it was opened on, and every draw, keyboard and
 * tick path checks that snapshot first, closing the popup once it no longer matches. Key handling
 * has two phases: a Handle method marks Enter or Escape as pending and uses the event, and the
 * delay popup's contents act on those flags. SyncTracks reuses existing views per axis or action,
 * and Sync rewrites a view only when its points, sequence length or delay links changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Expansions.Missions.Flags;
using Expansions.Serenity;
using Expansions.Serenity.DeployableRamps.Runtime.Ramps;
using KSP.UI.Screens;
using UnityEngine;

namespace CraftSettings
{
    public sealed partial class KalControllerWindow : MonoBehaviour
    {
        /// <summary>
        /// True only while the saved target still names the same key. That means the same
        /// controller instance, a track still listed, holding an axis and selected in the key
        /// editor, an unchanged signature, an index inside both points and rows, and the same key
        /// time at that index. Action tracks have no axis, so they never pass. Because Sync
        /// rebuilds the signature on any change, editing the track closes the popup.
        /// </summary>
        private bool DelayPopupTargetCurrent()
        {
            // Read once into a local so every check below tests the same track.
            TrackView track = delayPopupTrack;
            return editorVisible && controller != null && object.ReferenceEquals(controller, delayPopupController) &&
                track != null && track.axis != null && tracks.Contains(track) && IsKeyEditorTrackSelected(track) &&
                track.signature == delayPopupSignature && track.points != null && track.rows != null &&
                delayPopupIndex >= 0 && delayPopupIndex < track.points.Length && delayPopupIndex < track.rows.Count &&
                track.points[delayPopupIndex].time == delayPopupKeyTime;
        }
        /// <summary>
        /// A stale popup reports false. Input.mousePosition has a bottom-left origin, so y is
        /// flipped to the top-left origin used by the rect before testing.
        /// </summary>
        private bool PointerOverDelayPopup()
        {
            if (delayPopupTrack == null || !DelayPopupTargetCurrent())
            {
                return false;
            }
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return delayPopupRect.Contains(mouse);
        }
        /// <summary>
        /// Clearing the track is what closes the popup, since every delay-popup method checks it
        /// first. The other fields are cleared so a later open starts with no draft, error, focus
        /// or pending keys. Index, key time and rect are left as they are; they are only read while
        /// a track is set.
        /// </summary>
        private void ResetDelayPopup()
        {
            delayPopupTrack = null;
            delayPopupController = null;
            delayPopupDraft = null;
            delayPopupSignature = null;
            delayPopupError = "";
            delayPopupFocus = delayPopupPosition = false;
            delayPopupEnterPending = delayPopupEscapePending = delayPopupInputFocused = false;
            delayPopupKeyboardControl = 0;
        }
        /// <summary>
        /// The name check covers the normal case. Otherwise it falls back to the keyboard-control
        /// id recorded during the last contents draw, accepted only while the field was focused and
        /// that id is non-zero.
        /// </summary>
        private bool DelayPopupOwnsKeyboard()
        {
            return GUI.GetNameOfFocusedControl() == DelayInputControl ||
                (delayPopupInputFocused && delayPopupKeyboardControl != 0 && GUIUtility.keyboardControl == delayPopupKeyboardControl);
        }
        /// <summary>
        /// Only records Enter or Escape as pending and uses the event; DrawDelayPopupContents acts
        /// on the flags. A stale target closes the popup here as well.
        /// </summary>
        private void HandleDelayPopupKeyboard()
        {
            if (delayPopupTrack == null)
            {
                return;
            }
            if (!DelayPopupTargetCurrent())
            {
                ResetDelayPopup();
                return;
            }
            Event current = Event.current;
            // rawType is checked because it still reads KeyDown after another control has used the
            // event.
            if (current != null && current.rawType == EventType.KeyDown && DelayPopupOwnsKeyboard())
            {
                if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
                {
                    delayPopupEnterPending = true;
                    current.Use();
                }
                else if (current.keyCode == KeyCode.Escape)
                {
                    delayPopupEscapePending = true;
                    current.Use();
                }
            }
        }
        private void DrawDelayPopup()
        {
            if (delayPopupTrack == null)
            {
                return;
            }
            if (!DelayPopupTargetCurrent())
            {
                ResetDelayPopup();
                return;
            }
            // One-shot positioning: the screen anchor is converted to the current GUI space once,
            // after which the rect keeps its own, possibly dragged, position.
            if (delayPopupPosition)
            {
                Vector2 local = GUIUtility.ScreenToGUIPoint(delayPopupAnchor);
                delayPopupRect.x = local.x;
                delayPopupRect.y = local.y;
                delayPopupPosition = false;
            }
            // Width is 270 capped at the screen width minus 16, and never below 1; on a 250 px
            // wide screen that gives 234. Height grows from 138 to 202 while an error is shown.
            delayPopupRect.width = Mathf.Min(270f, Mathf.Max(1f, Screen.width - 16f));
            delayPopupRect.height = Mathf.Min(string.IsNullOrEmpty(delayPopupError) ? 138f : 202f, Mathf.Max(1f, Screen.height - 16f));
            // Keeps the popup fully on screen. With width 270 on a 1920 px screen, x stays within
            // 0 to 1650. Max(0, …) stops the upper bound from going negative when the popup is
            // larger than the screen.
            delayPopupRect.x = Mathf.Clamp(delayPopupRect.x, 0f, Mathf.Max(0f, Screen.width - delayPopupRect.width));
            delayPopupRect.y = Mathf.Clamp(delayPopupRect.y, 0f, Mathf.Max(0f, Screen.height - delayPopupRect.height));
            Event current = Event.current;
            // A click outside the popup closes it, and the event is used so controls handled later
            // don't also receive that click.
            if (current.rawType == EventType.MouseDown && !delayPopupRect.Contains(current.mousePosition))
            {
                ResetDelayPopup();
                EditorUiInput.CaptureCurrentPointerGesture();
                current.Use();
                return;
            }
            // The window id XORs the instance id with a constant different from the uniform
            // popup's, so the two windows never share an id. The returned rect carries any drag.
            delayPopupRect = Ui.FixedWindow(GetInstanceID() ^ 0x39D31, delayPopupRect, DrawDelayPopupContents, "시간지연");
        }
        private void DrawDelayPopupContents(int id)
        {
            DarkTheme.DrawWindowBody(delayPopupRect.width, delayPopupRect.height, false);
            if (Ui.CloseButton(delayPopupRect.width))
            {
                ResetDelayPopup();
                return;
            }
            Event current = Event.current;
            bool ownsKeyboard = DelayPopupOwnsKeyboard();
            // A key can arrive either as a pending flag from HandleDelayPopupKeyboard or as the
            // live key event while the field is focused. Both flags are cleared at once so one
            // press acts only once.
            bool commit = delayPopupEnterPending || (ownsKeyboard && current.rawType == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter));
            bool cancel = delayPopupEscapePending || (ownsKeyboard && current.rawType == EventType.KeyDown && current.keyCode == KeyCode.Escape);
            delayPopupEnterPending = delayPopupEscapePending = false;
            // The label depends on the row's place: index 0, the last row, and any row between
            // them each get their own text. A track with a single row takes the first label.
            string title = delayPopupIndex == 0 ? "+ 시간 (s)"
                : delayPopupIndex == delayPopupTrack.rows.Count - 1 ? "− 시간 (s)"
                : "± 시간 (s)";
            GUI.Label(new Rect(16f, 43f, delayPopupRect.width - 32f, 22f), L10n.Text(title));
            // The draft row is edited in place and written back on every pass, so the typed text
            // is already in the draft before a commit reads it.
            delayPopupDraft.delay = KalNumericInputUi.Field(DelayInputControl, new Rect(16f, 73f, delayPopupRect.width - 32f, 27f), delayPopupDraft.delay);
            // The focus request is applied during Repaint and then cleared, so it fires once.
            // CommitDelayPopup sets it after a failure so the user can retype straight away.
            if (delayPopupFocus && Event.current.type == EventType.Repaint)
            {
                GUI.FocusControl(DelayInputControl);
                delayPopupFocus = false;
            }
            // These are stored for the keyboard-id fallback in DelayPopupOwnsKeyboard.
            delayPopupInputFocused = GUI.GetNameOfFocusedControl() == DelayInputControl;
            delayPopupKeyboardControl = delayPopupInputFocused ? GUIUtility.keyboardControl : 0;
            if (!string.IsNullOrEmpty(delayPopupError))
            {
                GUI.Label(new Rect(16f, 111f, delayPopupRect.width - 32f, 75f), L10n.Text(delayPopupError), new GUIStyle(GUI.skin.label) { wordWrap = true });
            }
            // Commit and cancel run after the field is drawn, so ApplyKey sees this pass's input.
            if (commit)
            {
                CommitDelayPopup();
                current.Use();
            }
            else if (cancel)
            {
                ResetDelayPopup();
                current.Use();
            }
            // The drag strip is the top 32 px, leaving the right 42 px out of the drag area.
            GUI.DragWindow(new Rect(0f, 0f, delayPopupRect.width - 42f, 32f));
        }
        /// <summary>
        /// The target is checked again because the key may have changed since the popup opened. On
        /// success the warning is cleared, the popup closes and keyboard focus is dropped. On
        /// failure the popup stays open: a TargetInvocationException is unwrapped to its inner
        /// message, the error raises the popup height to 202, and the field is refocused.
        /// </summary>
        private void CommitDelayPopup()
        {
            if (!DelayPopupTargetCurrent())
            {
                ResetDelayPopup();
                return;
            }
            try
            {
                ApplyKey(delayPopupTrack, delayPopupIndex, delayPopupDraft);
                warning = "";
                ResetDelayPopup();
                GUI.FocusControl(null);
            }
            catch (Exception failure)
            {
                Exception actual = failure is TargetInvocationException && failure.InnerException != null ? failure.InnerException : failure;
                delayPopupError = actual.Message;
                delayPopupFocus = true;
                Debug.LogWarning("[CraftHelper] KAL delay: " + actual.Message);
            }
        }
        /// <summary>
        /// Queues a one-shot scroll. DrawGraphKeyRowIndicator brings the matching row into view and
        /// then clears the request.
        /// </summary>
        private void RequestGraphKeyRowReveal(TrackView track, float time)
        {
            revealGraphTrack = track; revealGraphTime = time; revealGraphRow = true;
        }
        /// <summary>
        /// An out-of-range index is never selected. While a kind-1 graph edit is active on this
        /// track, selection follows the edited index; otherwise it is decided by key time through
        /// SelectedGraphKey.
        /// </summary>
        private bool IsGraphRowSelected(TrackView track, int index)
        {
            if (track == null || track.points == null || index < 0 || index >= track.points.Length) return false;
            if (graphEditKind == 1 && object.ReferenceEquals(graphEditTrack, track)) return index == graphEditIndex;
            return SelectedGraphKey(track, track.points[index].time);
        }
        /// <summary>
        /// Stores the key's time rather than its index, and drops both the playhead selection and
        /// any pending reveal.
        /// </summary>
        private void SelectKeyInputRow(TrackView track, int index)
        {
            if (track == null || track.points == null || index < 0 || index >= track.points.Length) return;
            graphSelectedTrack = track; graphSelectedTime = track.points[index].time; graphSelectedPlayhead = false;
            revealGraphTrack = null; revealGraphRow = false;
        }
        /// <summary>
        /// The highlighted style is built on first use and then reused. Its 1×1 texture is hidden
        /// and not saved, and Apply with true releases the CPU copy. DisposeKeyRowSelection
        /// destroys it.
        /// </summary>
        private GUIStyle GraphKeyRowStyle(TrackView track, int index)
        {
            if (!IsGraphRowSelected(track, index)) return DarkTheme.ListStyle;
            if (selectedKeyRowStyle == null)
            {
                selectedKeyRowTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                selectedKeyRowTexture.SetPixel(0, 0, new Color(0.25f, 0.18f, 0.11f, 0.95f));
                selectedKeyRowTexture.Apply(false, true);
                selectedKeyRowStyle = new GUIStyle(DarkTheme.ListStyle) { normal = { background = selectedKeyRowTexture } };
            }
            return selectedKeyRowStyle;
        }
        /// <summary>
        /// Draws only during Repaint. Selected rows get a 3 px orange bar on the left, and
        /// GUI.color is restored in finally even if drawing throws.
        /// </summary>
        private void DrawGraphKeyRowIndicator(TrackView track, int index, Rect row)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (IsGraphRowSelected(track, index))
            {
                Color previous = GUI.color; GUI.color = new Color(1.0f, 0.52f, 0.16f, 1.0f);
                try { GUI.DrawTexture(new Rect(row.x, row.y, 3f, row.height), Texture2D.whiteTexture); }
                finally { GUI.color = previous; }
            }
            // The reveal applies only to the requested track and key time, and only once that row
            // shows as selected.
            if (!revealGraphRow || !object.ReferenceEquals(revealGraphTrack, track) || track.points[index].time != revealGraphTime || !IsGraphRowSelected(track, index)) return;
            // Scrolls the least needed to show the row, with 5 px padding. With a view of 250,
            // scroll 100 and a row spanning 360 to 400, the bottom 400 is past 350, so scroll
            // becomes 400 − 250 + 5 = 155. A row starting at 40 instead would set scroll to 35.
            float view = Mathf.Max(1f, keyEditorRects.Keys.height - 10f);
            if (row.y < keyRowsScroll.y) keyRowsScroll.y = Mathf.Max(0f, row.y - 5f);
            else if (row.yMax > keyRowsScroll.y + view) keyRowsScroll.y = Mathf.Max(0f, row.yMax - view + 5f);
            revealGraphRow = false; revealGraphTrack = null;
        }
        /// <summary>
        /// Nulling the style makes the next GraphKeyRowStyle call build a fresh texture.
        /// </summary>
        private void DisposeKeyRowSelection()
        {
            if (selectedKeyRowTexture != null) Destroy(selectedKeyRowTexture);
            selectedKeyRowTexture = null; selectedKeyRowStyle = null; revealGraphTrack = null; revealGraphRow = false;
        }
        /// <summary>
        /// Both corners are converted and the rect is rebuilt from their min and max, so its size
        /// stays positive even if the conversion flips an axis.
        /// </summary>
        private static Rect KeySidebarScreenRect(Rect rect)
        {
            Vector2 min = GUIUtility.GUIToScreenPoint(new Vector2(rect.x, rect.y));
            Vector2 max = GUIUtility.GUIToScreenPoint(new Vector2(rect.xMax, rect.yMax));
            return new Rect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y));
        }
        /// <summary>
        /// Frame −2 always fails the freshness test in TickKeySidebarHover, which needs a frame no
        /// older than the previous one.
        /// </summary>
        private void ClearKeySidebarHover()
        {
            keySidebarHoverPart = keySidebarStablePart = null;
            keySidebarHoverShip = null; keySidebarHoverFrame = -2;
            keySidebarMembership = false; keySidebarNextMembership = 0f;
        }
        /// <summary>
        /// Each sidebar Repaint clears the hovered part and stamps the frame, ship and screen
        /// viewport. RecordKeySidebarHover then fills in the part, so hover only lasts while the
        /// sidebar keeps being repainted.
        /// </summary>
        private void BeginKeySidebarHover(Rect viewport)
        {
            if (Event.current.type != EventType.Repaint) return;
            keySidebarHoverPart = null;
            keySidebarHoverFrame = Time.frameCount;
            keySidebarHoverShip = EditorLogic.fetch == null ? null : EditorLogic.fetch.ship;
            keySidebarHoverViewport = KeySidebarScreenRect(viewport);
        }
        /// <summary>
        /// The mouse must lie inside both the card and the visible viewport in screen space, so
        /// cards scrolled out of view don't match. The last matching card drawn wins.
        /// </summary>
        private void RecordKeySidebarHover(Part part, Rect card)
        {
            if (Event.current.type != EventType.Repaint || part == null || !card.Contains(Event.current.mousePosition)) return;
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Rect screenCard = KeySidebarScreenRect(card);
            if (!keySidebarHoverViewport.Contains(mouse) || !screenCard.Contains(mouse)) return;
            keySidebarHoverPart = part;
            keySidebarHoverCard = screenCard;
        }
        /// <summary>
        /// Every condition is checked again on each tick: editor scene, focused app, visible UI,
        /// the same ship as when recorded, the part still active, a hover stamp from this frame or
        /// the one before, and the mouse still over card and viewport. If any fails, the stable
        /// part is dropped.
        /// </summary>
        private void TickKeySidebarHover()
        {
            EditorLogic editor = EditorLogic.fetch; Part part = keySidebarHoverPart;
            CraftSettingsAddon addon = GetComponent<CraftSettingsAddon>();
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool current = HighLogic.LoadedSceneIsEditor && Application.isFocused && editorVisible
                && (addon == null || addon.MainUiVisible)
                && editor != null && editor.ship != null && part != null && part.gameObject.activeInHierarchy
                && object.ReferenceEquals(editor.ship, keySidebarHoverShip) && keySidebarHoverFrame >= Time.frameCount - 1
                && keySidebarHoverViewport.Contains(mouse) && keySidebarHoverCard.Contains(mouse);
            if (!current)
            {
                keySidebarStablePart = null; keySidebarMembership = false; return;
            }
            // A different part restarts the timer and forces a fresh membership check.
            if (!object.ReferenceEquals(part, keySidebarStablePart))
            {
                keySidebarStablePart = part; keySidebarStableSince = Time.unscaledTime;
                keySidebarNextMembership = 0f; keySidebarMembership = false;
            }
            // The hover must rest on one part for 0.08 s before highlighting. The ship's part list
            // is checked at most every 0.15 s; hovering from 10.00 s checks at 10.08 s and again
            // from 10.23 s. The highlighter is switched on every tick while membership holds.
            if (Time.unscaledTime - keySidebarStableSince < 0.08f) return;
            if (Time.unscaledTime >= keySidebarNextMembership)
            {
                keySidebarNextMembership = Time.unscaledTime + 0.15f;
                keySidebarMembership = editor.ship.parts != null && editor.ship.parts.Contains(part);
            }
            if (keySidebarMembership && part.highlighter != null) part.highlighter.On();
        }
        /// <summary>
        /// Action tracks use the action's guiName. Otherwise the module field whose name equals the
        /// raw track name supplies its guiName. If that lookup throws, the raw name is kept and a
        /// warning is logged, and KalDisplayLabels.Action forms the final label from both names.
        /// </summary>
        private static string TrackDisplayName(TrackView track)
        {
            string raw = TrackName(track);
            string editorName = raw;
            try
            {
                if (track != null && track.action != null && track.action.Action != null)
                {
                    editorName = track.action.Action.guiName;
                }
                else
                {
                    ControlledBase item = TrackItem(track);
                    if (item != null && item.Module != null)
                    {
                        foreach (BaseField field in item.Module.Fields)
                        {
                            if (field.name == raw) { editorName = field.guiName; break; }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CraftHelper] KAL display name: " + exception.Message);
            }
            return KalDisplayLabels.Action(raw, editorName);
        }
        /// <summary>
        /// Uses part.name when partInfo is missing, and flattens the caption to one line before
        /// labelling.
        /// </summary>
        private static string LocalizedEditorPartName(Part part)
        {
            return part == null ? L10n.Text("알 수 없는 부품") : KalDisplayLabels.PartTitle(KalCaption.OneLine(part.partInfo == null ? part.name : part.partInfo.title));
        }
        /// <summary>
        /// True when the controller is gone but tracks remain, when the 0.15 s refresh time has
        /// passed, or when the order of axes that have timeValue, followed by non-null actions, no
        /// longer matches the tracks one for one. This is the same filter and order SyncTracks
        /// uses, and leftover tracks also count as a change.
        /// </summary>
        private bool TrackRefreshNeeded()
        {
            if (controller == null) return tracks.Count > 0;
            if (Time.unscaledTime >= nextTrackRefresh) return true;
            int index = 0;
            foreach (ControlledAxis axis in controller.ControlledAxes)
            {
                if (axis == null || axis.timeValue == null) continue;
                if (index >= tracks.Count || !object.ReferenceEquals(tracks[index++].axis, axis)) return true;
            }
            foreach (ControlledAction action in controller.ControlledActions)
            {
                if (action == null) continue;
                if (index >= tracks.Count || !object.ReferenceEquals(tracks[index++].action, action)) return true;
            }
            return index != tracks.Count;
        }
        /// <summary>
        /// Existing views are looked up by their axis or action so they are reused rather than
        /// replaced. Sync then decides whether each one needs its points and rows rebuilt.
        /// </summary>
        private void SyncTracks()
        {
            nextTrackRefresh = Time.unscaledTime + 0.15f;
            Dictionary<ControlledAxis, TrackView> axisViews = new Dictionary<ControlledAxis, TrackView>();
            Dictionary<ControlledAction, TrackView> actionViews = new Dictionary<ControlledAction, TrackView>();
            foreach (TrackView track in tracks)
            {
                if (track.axis != null) axisViews[track.axis] = track;
                else if (track.action != null) actionViews[track.action] = track;
            }
            List<TrackView> next = new List<TrackView>();
            if (controller != null)
            {
                foreach (ControlledAxis axis in controller.ControlledAxes)
                {
                    if (axis == null || axis.timeValue == null) continue;
                    TrackView view; if (!axisViews.TryGetValue(axis, out view)) view = new TrackView { axis = axis };
                    next.Add(Sync(view, Follow(axis)));
                }
                foreach (ControlledAction action in controller.ControlledActions)
                {
                    if (action == null) continue;
                    TrackView view; if (!actionViews.TryGetValue(action, out view)) view = new TrackView { action = action };
                    // Each action time becomes a point with value 1, sorted by time.
                    next.Add(Sync(view, action.times.Select(delegate(float t) { return new KalPoint(t, 1f); }).OrderBy(delegate(KalPoint p) { return p.time; }).ToArray()));
                }
            }
            tracks.Clear(); tracks.AddRange(next);
        }
        /// <summary>
        /// An unchanged view is returned as it is, keeping its rows and anything typed into them.
        /// It counts as unchanged only with the same sequence length, point count, delay links and
        /// exact point times and values.
        /// </summary>
        private TrackView Sync(TrackView track, KalPoint[] points)
        {
            float seconds = SequenceSeconds;
            List<KalDelayLink> links = track.axis == null ? null : KalDelayLinks.Get(track.axis);
            bool same = track.points != null && track.sequenceSeconds == seconds && track.points.Length == points.Length && SameRowDelayLinks(track.rowDelayLinks, links);
            if (same)
            {
                for (int i = 0; i < points.Length; i++)
                    if (track.points[i].time != points[i].time || track.points[i].value != points[i].value) { same = false; break; }
            }
            if (same) return track;
            // A change rebuilds the signature, which DelayPopupTargetCurrent compares, so an open
            // delay popup on this track closes. Links are copied so later comparisons are made
            // against their state at this sync.
            track.sequenceSeconds = seconds;
            track.signature = PropertyOverrides.Format(seconds) + "|" + string.Join(";", points.Select(delegate(KalPoint p) { return PropertyOverrides.Format(p.time) + ":" + PropertyOverrides.Format(p.value); }).ToArray());
            track.points = points;
            track.rowDelayLinks = links == null || links.Count == 0 ? null : links.Select(delegate(KalDelayLink link) { return link.Copy(); }).ToList();
            // Rows show times scaled by the sequence length: point time 0.25 with 8 s gives 2 s. A
            // row shows a delay only when a link's origin equals the point time exactly, and that
            // delay is scaled the same way.
            track.rows = points.Select(delegate(KalPoint p)
            {
                KalDelayLink delayed = links == null ? null : links.FirstOrDefault(delegate(KalDelayLink link) { return link.origin == p.time; });
                return new KeyView { time = PropertyOverrides.Format(p.time * seconds), value = PropertyOverrides.Format(p.value), delay = delayed == null ? "0" : PropertyOverrides.Format(delayed.delay * seconds), showDelay = delayed != null };
            }).ToList();
            return track;
        }
        /// <summary>
        /// Null and empty lists count as equal. Links are compared in order by origin, delay and
        /// each child value.
        /// </summary>
        private static bool SameRowDelayLinks(IList<KalDelayLink> previous, IList<KalDelayLink> current)
        {
            int count = previous == null ? 0 : previous.Count;
            if (count != (current == null ? 0 : current.Count)) return false;
            for (int i = 0; i < count; i++)
            {
                KalDelayLink left = previous[i], right = current[i];
                if (left.origin != right.origin || left.delay != right.delay || left.children.Count != right.children.Count) return false;
                for (int child = 0; child < left.children.Count; child++)
                {
                    if (left.children[child] != right.children[child]) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Other popups, the graph gesture and all focus are cleared first. The popup opens only
        /// for the current editor controller with a selected, listed, native-current track. It then
        /// snapshots editor, ship, root part, part list, each part's parent, sequence length, graph
        /// signature and waveform; any later change to these closes it. It is centred on the main
        /// window and clamped on screen, and a failure resets it and shows the message as the
        /// warning.
        /// </summary>
        private void OpenUniformPlacementPopup()
        {
            ResetUniformPlacementPopup();
            ResetKeyEditorGraphGesture();
            ResetDelayPopup();
            GUI.FocusControl(null);
            ResetKeyInputFocus();
            nameWasFocused = nameEnterPending = nameEscapePending = false;
            if (!CurrentEditorController(controller) || selectedEditorTrack == null ||
                !tracks.Contains(selectedEditorTrack) || !KeyInputNativeTrackCurrent(selectedEditorTrack))
            {
                return;
            }
            try
            {
                uniformPopupTrack = selectedEditorTrack;
                uniformPopupOwner = controller;
                uniformEditor = EditorLogic.fetch;
                uniformShip = uniformEditor.ship;
                uniformRoot = EditorLogic.RootPart;
                uniformParts = uniformShip.parts.ToArray();
                uniformParents = uniformParts.Select(delegate(Part part) { return part == null ? null : part.parent; }).ToArray();
                uniformSeconds = controller.SequenceLength;
                uniformSignature = GraphSignature(uniformPopupTrack);
                uniformSnapshot = CaptureWaveform(uniformPopupTrack);
                uniformCount = "1";
                uniformError = "";
                uniformFocus = true;
                uniformPopupRect.x = Mathf.Clamp(window.x + window.width * 0.5f - uniformPopupRect.width * 0.5f, 0f, Mathf.Max(0f, Screen.width - uniformPopupRect.width));
                uniformPopupRect.y = Mathf.Clamp(window.y + window.height * 0.5f - uniformPopupRect.height * 0.5f, 0f, Mathf.Max(0f, Screen.height - uniformPopupRect.height));
                EditorUiInput.CaptureCurrentPointerGesture();
            }
            catch (Exception failure)
            {
                ResetUniformPlacementPopup();
                warning = failure.Message;
            }
        }
        /// <summary>
        /// Besides the track and controller checks, the ship must hold the same parts in the same
        /// order, each with the same parent as when the popup opened.
        /// </summary>
        private bool UniformPlacementContextCurrent()
        {
            if (!editorVisible || uniformPopupTrack == null || uniformPopupOwner == null ||
                !CurrentEditorController(uniformPopupOwner) || !object.ReferenceEquals(uniformPopupTrack, selectedEditorTrack) ||
                !tracks.Contains(uniformPopupTrack) || !KeyInputNativeTrackCurrent(uniformPopupTrack) ||
                !object.ReferenceEquals(uniformEditor, EditorLogic.fetch) || uniformEditor == null ||
                !object.ReferenceEquals(uniformEditor.ship, uniformShip) || EditorLogic.RootPart != uniformRoot ||
                uniformShip == null || uniformShip.parts == null || uniformParts == null || uniformParents == null ||
                uniformPopupOwner.SequenceLength != uniformSeconds ||
                !uniformShip.parts.SequenceEqual(uniformParts))
            {
                return false;
            }
            for (int index = 0; index < uniformParts.Length; index++)
            {
                if (uniformParts[index] == null || uniformParts[index].parent != uniformParents[index]) return false;
            }
            return true;
        }
        /// <summary>
        /// Also requires the waveform request state to match the stored owner, track, signature and
        /// snapshot.
        /// </summary>
        private bool UniformPlacementTargetCurrent()
        {
            return UniformPlacementContextCurrent() && WaveformRequestCurrent(uniformPopupOwner, uniformPopupTrack, uniformSignature, uniformSnapshot);
        }
        /// <summary>
        /// The shared waveform request is cleared only when it holds the value tested here, so
        /// other requests are left alone.
        /// </summary>
        private void ResetUniformPlacementPopup()
        {
            if (waveformRequest == 0x05) { waveformRequest = 0; waveformRequestTrack = null; waveformRequestOwner = null; waveformRequestSignature = null; waveformRequestSnapshot = null; }
            uniformPopupTrack = null; uniformPopupOwner = null; uniformEditor = null; uniformShip = null; uniformRoot = null;
            uniformParts = uniformParents = null; uniformSnapshot = null; uniformSignature = null; uniformError = "";
            uniformFocus = uniformInputFocused = uniformEnterPending = uniformEscapePending = uniformPending = false;
            uniformKeyboardControl = uniformRequestCount = 0;
        }
        /// <summary>
        /// Closes when the addon reports its main UI hidden or the target is stale. A missing addon
        /// does not close it.
        /// </summary>
        private void TickUniformPlacementPopup()
        {
            if (uniformPopupTrack == null) return;
            CraftSettingsAddon addon = GetComponent<CraftSettingsAddon>();
            if ((addon != null && !addon.MainUiVisible) || !UniformPlacementTargetCurrent()) ResetUniformPlacementPopup();
        }
        private bool PointerOverUniformPlacementPopup()
        {
            return uniformPopupTrack != null && UniformPlacementTargetCurrent();
        }
        /// <summary>
        /// When a control name is focused, it must be the count field; when none is, ownership
        /// falls back to the stored keyboard id.
        /// </summary>
        private bool UniformPlacementOwnsKeyboard()
        {
            string focused = GUI.GetNameOfFocusedControl();
            return string.IsNullOrEmpty(focused) ? uniformInputFocused && uniformKeyboardControl != 0 && GUIUtility.keyboardControl == uniformKeyboardControl : focused == UniformCountControl;
        }
        /// <summary>
        /// A click outside the popup closes it. Escape is flagged whatever has focus, but Enter
        /// only when the count field owns the keyboard. Other keys pass through without being used.
        /// </summary>
        private void HandleUniformPlacementKeyboard()
        {
            if (uniformPopupTrack == null) return;
            if (!UniformPlacementTargetCurrent()) { ResetUniformPlacementPopup(); return; }
            Event current = Event.current;
            if (current == null) return;
            if (current.rawType == EventType.MouseDown && !uniformPopupRect.Contains(current.mousePosition))
            {
                ResetUniformPlacementPopup(); EditorUiInput.CaptureCurrentPointerGesture(); current.Use(); return;
            }
            if (current.rawType != EventType.KeyDown) return;
            if (current.keyCode == KeyCode.Escape) uniformEscapePending = true;
            else if (UniformPlacementOwnsKeyboard() && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)) uniformEnterPending = true;
            else return;
            current.Use();
        }
        /// <summary>
        /// Height is 176 plus, when an error is shown, its wrapped height at width minus 32 plus
        /// 12, capped at the screen height minus 16. The window is brought to the front on each
        /// draw so it stays above the main window.
        /// </summary>
        private void DrawUniformPlacementPopup()
        {
            if (uniformPopupTrack == null) return;
            if (!UniformPlacementTargetCurrent()) { ResetUniformPlacementPopup(); return; }
            uniformPopupRect.width = Mathf.Min(330f, Mathf.Max(1f, Screen.width - 16f));
            GUIStyle wrapped = new GUIStyle(DarkTheme.Skin.label) { wordWrap = true };
            float errorHeight = string.IsNullOrEmpty(uniformError) ? 0f : wrapped.CalcHeight(new GUIContent(L10n.Text(uniformError)), Mathf.Max(1f, uniformPopupRect.width - 32f)) + 12f;
            uniformPopupRect.height = Mathf.Min(176f + errorHeight, Mathf.Max(1f, Screen.height - 16f));
            uniformPopupRect.x = Mathf.Clamp(uniformPopupRect.x, 0f, Mathf.Max(0f, Screen.width - uniformPopupRect.width));
            uniformPopupRect.y = Mathf.Clamp(uniformPopupRect.y, 0f, Mathf.Max(0f, Screen.height - uniformPopupRect.height));
            uniformPopupRect = Ui.FixedWindow(GetInstanceID() ^ 0x39D32, uniformPopupRect, DrawUniformPlacementContents, "균등 배치");
            GUI.BringWindowToFront(GetInstanceID() ^ 0x39D32);
        }
    }
}
