/*
 * Draws and drives the controller window's key editor: a scrollable sidebar of part tracks, a
 * curve graph that can be panned and zoomed, and per-key rows with time and value fields plus
 * apply, remove, delay and add buttons. Sidebar clicks only set pendingEditorTrack, while
 * selectedEditorTrack decides the highlight, graph input and drawn curve. An Enter press in a key
 * field is first recorded as a flag by HandleKeyInputKeyboard. DrawKeyInput then turns it into a
 * commit snapshot, and TickKeyInputCommit applies it after re-checking that the track, row, index,
 * controller and signature are still live. The graph and the fields share GUIUtility hot and
 * keyboard control state, which the reset methods clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Expansions.Serenity;
using KSP.Localization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CraftSettings
{
    public sealed partial class KalControllerWindow : MonoBehaviour
    {
        /// <summary>
        /// Rows sit at a fixed 70-pixel pitch (a 64-pixel button plus a 6-pixel gap), so the scroll
        /// content height can be computed up front rather than measured.
        /// </summary>
        private void DrawKeyEditorSidebar(Rect rect)
        {
            BeginKeySidebarHover(rect);
            GUIStyle muted = new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset() };
            muted.normal.textColor = new Color(0.75f, 0.77f, 0.81f, 1f);
            GUIStyle name = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = 12, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset() };
            GUIStyle row = new GUIStyle(GUI.skin.button) { padding = new RectOffset(), margin = new RectOffset() };
            float rowWidth = Mathf.Max(1f, rect.width - 18f);
            // 12 pixels of padding plus one 70-pixel slot per track, summed over every group; for
            // example, 3 tracks give 222.
            float contentHeight = 12f + keyEditorGroups.Sum(group => group.tracks.Count) * 70f;
            // Clamps a stale offset after tracks disappear or the rect grows. With 222 of content
            // and a 150-high rect the offset stays within 0..72; content shorter than the rect
            // pins it to 0.
            keySidebarScroll.y = Mathf.Clamp(keySidebarScroll.y, 0f, Mathf.Max(0f, contentHeight - rect.height));
            keySidebarScroll = GUI.BeginScrollView(rect, keySidebarScroll, new Rect(0f, 0f, rowWidth, Mathf.Max(1f, contentHeight)), false, false);
            float yPosition = 6f;
            foreach (EditorPartGroup group in keyEditorGroups)
            {
                foreach (TrackView track in group.tracks)
                {
                    string partName = EditorPartName(group.part);
                    string trackName = TrackDisplayName(track);
                    Rect itemRect = new Rect(4f, yPosition, Mathf.Max(1f, rowWidth - 8f), 64f);
                    // Selection is matched by reference, not by track contents.
                    bool selected = ReferenceEquals(track, selectedEditorTrack);
                    GUIStyle itemStyle = new GUIStyle(row);
                    if (selected) itemStyle.normal.background = itemStyle.onNormal.background;
                    // The button has no text, only a tooltip holding the part and track names; the
                    // labels are drawn over it afterwards. A click only queues the track in
                    // pendingEditorTrack; the selection itself is not changed here.
                    if (GUI.Button(itemRect, new GUIContent("", partName + "\n" + trackName), itemStyle)) pendingEditorTrack = track;
                    // Reports each row's rect with its part to the hover tracking begun at the top
                    // of the method.
                    RecordKeySidebarHover(group.part, itemRect);
                    if (selected)
                    {
                        Color previousSelectionColor = GUI.color;
                        GUI.color = new Color(0.36f, 0.61f, 0.88f, 1f);
                        // A 3-pixel accent bar on the left edge, inset 4 pixels at top and bottom,
                        // marks the selected row.
                        GUI.DrawTexture(new Rect(itemRect.x, itemRect.y + 4f, 3f, itemRect.height - 8f), Texture2D.whiteTexture);
                        GUI.color = previousSelectionColor;
                    }

                    // Thumbnails are fetched only for rows overlapping the visible scroll window;
                    // rows scrolled out of view skip the lookup, and a missing thumbnail shows an
                    // ellipsis.
                    if (itemRect.yMax > keySidebarScroll.y && itemRect.y < keySidebarScroll.y + rect.height)
                    {
                        Part part = group.part;
                        AvailablePart info = part == null ? null : part.partInfo;
                        // A null part or partInfo passes a null name and info through to the
                        // thumbnail cache.
                        Texture thumbnail = keyEditorThumbnails.Get(info == null ? null : info.name, info, part);
                        Rect thumbnailRect = new Rect(itemRect.x + 7f, itemRect.y + 12f, 40f, 40f);
                        if (thumbnail != null) GUI.DrawTexture(thumbnailRect, thumbnail, ScaleMode.ScaleToFit, true);
                        else GUI.Label(thumbnailRect, "…", new GUIStyle(muted) { alignment = TextAnchor.MiddleCenter });
                    }

                    // Text starts 53 pixels in, right of the 40-pixel thumbnail; subtracting 58
                    // leaves a 5-pixel right margin.
                    float textWidth = Mathf.Max(1f, itemRect.width - 58f);
                    Rect nameRect = new Rect(itemRect.x + 53f, itemRect.y + 10f, textWidth, 18f);
                    // KalCaption.Fit gets a width measurer built from the same style, so the
                    // shortened caption matches what is drawn; the full name stays as the tooltip.
                    GUI.Label(nameRect, new GUIContent(KalCaption.Fit(partName, textWidth, text => muted.CalcSize(new GUIContent(text)).x), partName), muted);
                    GUIStyle trackNameStyle = new GUIStyle(name);
                    if (selected) trackNameStyle.normal.textColor = new Color(0.60f, 0.74f, 0.91f, 1f);
                    GUI.Label(new Rect(itemRect.x + 53f, itemRect.y + 29f, textWidth, 24f), new GUIContent(KalCaption.Fit(trackName, textWidth, text => trackNameStyle.CalcSize(new GUIContent(text)).x), trackName), trackNameStyle);
                    yPosition += 70f;
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Pans and wheel-zooms the graph view. HandleGraphEditInput sees every event first, and
        /// when it consumes one, panning is skipped. A pan gesture is held in keyEditorGraphControl
        /// and tied to GUIUtility.hotControl. It ends when another control takes hot control, when
        /// the event turns to Ignore, or when a fresh left press arrives while already captured.
        /// </summary>
        private void HandleKeyEditorGraphInput(Rect bounds, Rect plot)
        {
            ReleaseKeyEditorGuiCaptures();
            // Action tracks (no axis, only an action) have no value axis, so the view is forced to
            // time-only before and after every change.
            bool actionTrack = selectedEditorTrack != null && selectedEditorTrack.axis == null && selectedEditorTrack.action != null;
            if (actionTrack) keyEditorCurveView = keyEditorCurveView.TimeOnly();
            if (HandleGraphEditInput(bounds, plot)) return;
            Event current = Event.current;
            int controlId = GUIUtility.GetControlID(4497687, FocusType.Passive, plot);
            // If hotControl was cleared while the left button is still held, the gesture reclaims
            // it so the drag can continue.
            if (keyEditorGraphControl != 0 && GUIUtility.hotControl == 0 && Input.GetMouseButton(0)) GUIUtility.hotControl = keyEditorGraphControl;
            if (keyEditorGraphControl != 0 && GUIUtility.hotControl != keyEditorGraphControl) ResetKeyEditorGraphGesture();
            bool captured = keyEditorGraphControl != 0 && GUIUtility.hotControl == keyEditorGraphControl;
            // A second left press while captured, or an Ignore event, cancels the gesture instead
            // of starting a new one; the press is consumed.
            if (captured && (current.rawType == EventType.Ignore || (current.rawType == EventType.MouseDown && current.button == 0)))
            {
                ResetKeyEditorGraphGesture();
                ReleaseKeyEditorGuiCaptures();
                if (current.type != EventType.Used && current.rawType == EventType.MouseDown) current.Use();
                return;
            }
            // Starting a pan needs the GUI enabled, no other hot control, the press inside the
            // plot and a view that KalCurveZoom allows to pan.
            if (GUI.enabled && current.type == EventType.MouseDown && current.button == 0 && GUIUtility.hotControl == 0 && plot.Contains(current.mousePosition) && KalCurveZoom.CanPan(keyEditorCurveView))
            {
                keyEditorGraphControl = controlId;
                GUIUtility.hotControl = controlId;
                EditorUiInput.CaptureCurrentPointerGesture();
                current.Use();
            }
            else if (captured && current.type == EventType.MouseDrag && current.button == 0)
            {
                // The mouse delta is passed as a fraction of the plot size; a 40-pixel drag on a
                // 400-wide plot passes 0.1.
                keyEditorCurveView = KalCurveZoom.Pan(keyEditorCurveView, current.delta.x / plot.width, current.delta.y / plot.height);
                current.Use();
                if (actionTrack) keyEditorCurveView = keyEditorCurveView.TimeOnly();
            }
            else if (current.type == EventType.ScrollWheel && bounds.Contains(current.mousePosition) && (GUIUtility.hotControl == 0 || captured))
            {
                // The cursor is converted to unit plot coordinates, with value flipped because GUI
                // y grows downward. A cursor a quarter of the way in from the top-left gives time
                // 0.25 and value 0.75. The wheel works anywhere in bounds, including the label
                // margins, where these values fall outside 0..1.
                double time = (current.mousePosition.x - plot.x) / plot.width;
                double value = 1.0 - (current.mousePosition.y - plot.y) / plot.height;
                keyEditorCurveView = KalCurveZoom.Apply(keyEditorCurveView, time, value, current.delta.y);
                current.Use();
                if (actionTrack) keyEditorCurveView = keyEditorCurveView.TimeOnly();
            }
        }

        /// <summary>
        /// Clears hotControl only if it still belongs to the remembered released graph control,
        /// then forgets that id, leaving any other control's hot state alone.
        /// </summary>
        private void ReleaseKeyEditorGuiCaptures()
        {
            ReleaseGraphGuiCapture();
            if (keyEditorGraphReleasedControl != 0)
            {
                if (GUIUtility.hotControl == keyEditorGraphReleasedControl) GUIUtility.hotControl = 0;
                keyEditorGraphReleasedControl = 0;
            }
        }

        /// <summary>
        /// Draws the graph for one track. Input is handled on every event, but drawing happens only
        /// in the Repaint pass; other passes just open and close the plot group.
        /// </summary>
        private void DrawKeyEditorCurve(Rect bounds, TrackView track)
        {
            const float LabelWidth = 46f, Right = 8f, Top = 10f, Bottom = 22f;
            // The plot is bounds minus a 46-pixel left strip for value labels, 8 on the right, 10
            // on top and 22 below for time labels, never smaller than 1 pixel.
            Rect plot = new Rect(bounds.x + LabelWidth, bounds.y + Top, Mathf.Max(1f, bounds.width - LabelWidth - Right), Mathf.Max(1f, bounds.height - Top - Bottom));
            HandleKeyEditorGraphInput(bounds, plot);
            if (Event.current.type != EventType.Repaint)
            {
                GUI.BeginGroup(plot);
                GUI.EndGroup();
                return;
            }

            Color previousColor = GUI.color;
            try
            {
                GUI.color = new Color(0.06f, 0.07f, 0.085f, 0.92f);
                GUI.DrawTexture(bounds, Texture2D.whiteTexture);
                // About one curve sample per 4 pixels; a 400-wide plot gives 100.
                int samples = Mathf.CeilToInt(plot.width / 4f);
                // Axis tracks with a field map values through axisMin..axisMax; every other track
                // uses a 0..1 scale.
                KalCurveScale scale = track.axis != null && track.axis.AxisField != null ? KalCurveScale.FromPropertyRange(track.axis.axisMin, track.axis.axisMax) : KalCurveScale.FromPropertyRange(0f, 1f);
                KalPoint[] points = DisplayGraphPoints(track);
                // Action tracks always draw with a time-only view, whatever the stored view is.
                KalCurveViewport view = track.axis == null ? keyEditorCurveView.TimeOnly() : keyEditorCurveView;
                Rect localPlot = new Rect(0f, 0f, plot.width, plot.height);
                GUI.BeginGroup(plot);
                try
                {
                    GUI.color = new Color(0.27f, 0.30f, 0.35f, 0.5f);
                    // Five vertical grid lines at 0, 1/4, 1/2, 3/4 and full width; horizontal
                    // lines only on axis tracks, which have a value axis.
                    for (int i = 0; i <= 4; i++)
                    {
                        float vertical = localPlot.width * i / 4f;
                        float horizontal = localPlot.height * i / 4f;
                        GUI.DrawTexture(new Rect(vertical, 0f, 1f, localPlot.height), Texture2D.whiteTexture);
                        if (track.axis != null) GUI.DrawTexture(new Rect(0f, horizontal, localPlot.width, 1f), Texture2D.whiteTexture);
                    }

                    Color curveColor = new Color(0.30f, 0.62f, 1f, 1f);
                    if (track.axis != null)
                    {
                        // Sample times span the visible time window and are given the key times as
                        // well. The curve is drawn as straight segments between consecutive
                        // samples, each clipped to the plot.
                        float[] visibleSamples = KalCurveScale.VisibleSampleTimes(points.Select(p => p.time), samples, view.TimeMinimum, view.TimeMaximum);
                        float previousTime = visibleSamples[0];
                        float previousValue = EvaluateGraph(track, previousTime);
                        for (int i = 1; i < visibleSamples.Length; i++)
                        {
                            float time = visibleSamples[i];
                            float value = EvaluateGraph(track, time);
                            DrawVisibleCurveSegment(previousTime, previousValue, time, value, scale, view, localPlot, curveColor);
                            previousTime = time;
                            previousValue = value;
                        }
                    }
                    else
                    {
                        // Action tracks have no values, so a flat line is drawn at mid-height
                        // across the full 0..1 time range.
                        DrawVisibleCurveSegment(0.0, 0.5, 1.0, 0.5, scale, view, localPlot, curveColor);
                    }

                    foreach (KalPoint point in points)
                    {
                        // Keys whose time or value is NaN or infinite are skipped rather than
                        // drawn.
                        if (float.IsNaN(point.time) || float.IsInfinity(point.time) || float.IsNaN(point.value) || float.IsInfinity(point.value)) continue;
                        // Action keys sit on the mid-height line; axis keys are mapped through the
                        // scale before the view test.
                        double visibleValue = track.axis == null ? 0.5 : scale.RawUnit(point.value);
                        if (!view.Contains(point.time, visibleValue)) continue;
                        float x = localPlot.width * (float)view.TimeUnit(point.time);
                        float y = localPlot.height * (float)(1.0 - view.ValueUnit(visibleValue));
                        bool selectedKey = SelectedGraphKey(track, point.time);
                        float radius = selectedKey ? 4.5f : 3.5f;
                        // Clamping keeps a marker wholly inside the plot even for keys exactly at
                        // an edge; a selected key at x=0 is drawn centred at 4.5.
                        x = Mathf.Clamp(x, radius, Mathf.Max(radius, localPlot.width - radius));
                        y = Mathf.Clamp(y, radius, Mathf.Max(radius, localPlot.height - radius));
                        GUI.color = new Color(0.035f, 0.045f, 0.06f, 1f);
                        // A dark square one pixel larger on each side forms the outline under the
                        // coloured marker.
                        GUI.DrawTexture(new Rect(x - radius - 1f, y - radius - 1f, radius * 2f + 2f, radius * 2f + 2f), Texture2D.whiteTexture);
                        GUI.color = selectedKey ? new Color(1f, 0.52f, 0.16f, 1f) : curveColor;
                        GUI.DrawTexture(new Rect(x - radius, y - radius, radius * 2f, radius * 2f), Texture2D.whiteTexture);
                    }

                    // The playhead is a 0..1 fraction of the sequence. It is drawn only inside the
                    // visible time window, and when selected it is widened to 3 pixels and
                    // coloured orange.
                    double position = (double)controller.SequencePosition / SequenceSeconds;
                    if (position >= view.TimeMinimum && position <= view.TimeMaximum)
                    {
                        float x = localPlot.width * (float)view.TimeUnit(position);
                        bool selectedPlayhead = SelectedGraphPlayhead(track);
                        GUI.color = selectedPlayhead ? new Color(1f, 0.52f, 0.16f, 1f) : new Color(0.72f, 0.82f, 0.96f, 0.7f);
                        GUI.DrawTexture(new Rect(x - (selectedPlayhead ? 1f : 0f), 0f, selectedPlayhead ? 3f : 1f, localPlot.height), Texture2D.whiteTexture);
                    }
                }
                finally
                {
                    GUI.EndGroup();
                }

                GUIStyle axisLabel = new GUIStyle(GUI.skin.label) { fontSize = 9, padding = new RectOffset(), clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
                GUI.color = Color.white;
                if (track.axis != null)
                {
                    // Value labels show the scale's values at the top and bottom of the visible
                    // value range.
                    GUI.Label(new Rect(bounds.x + 3f, plot.y - 4f, LabelWidth - 5f, 14f), CurveValueLabel(scale.ValueAt(view.ValueMaximum)), axisLabel);
                    GUI.Label(new Rect(bounds.x + 3f, plot.yMax - 9f, LabelWidth - 5f, 14f), CurveValueLabel(scale.ValueAt(view.ValueMinimum)), axisLabel);
                }
                // Time labels convert unit time back to seconds; with SequenceSeconds 8 and a view
                // of 0.25..0.5 they read 2 s and 4 s.
                GUI.Label(new Rect(plot.x, plot.yMax + 4f, plot.width * 0.5f, 14f), (view.TimeMinimum * SequenceSeconds).ToString("0.######") + " s", axisLabel);
                GUI.Label(new Rect(plot.x + plot.width * 0.5f, plot.yMax + 4f, plot.width * 0.5f, 14f), (view.TimeMaximum * SequenceSeconds).ToString("0.######") + " s", new GUIStyle(axisLabel) { alignment = TextAnchor.MiddleRight });
            }
            finally
            {
                // GUI.color is restored even if drawing throws, so later controls are not tinted.
                GUI.color = previousColor;
            }
        }

        /// <summary>
        /// Converts both ends to unit plot coordinates (y flipped) and lets ClipSegment trim them
        /// to the visible square. The segment is skipped entirely when ClipSegment reports nothing
        /// visible.
        /// </summary>
        private static void DrawVisibleCurveSegment(double startTime, double startValue, double endTime, double endValue, KalCurveScale scale, KalCurveViewport view, Rect plot, Color color)
        {
            double startX = view.TimeUnit(startTime), startY = 1.0 - view.ValueUnit(scale.RawUnit(startValue));
            double endX = view.TimeUnit(endTime), endY = 1.0 - view.ValueUnit(scale.RawUnit(endValue));
            if (!KalCurveZoom.ClipSegment(ref startX, ref startY, ref endX, ref endY)) return;
            DrawCurveLine(new Vector2((float)startX * plot.width, (float)startY * plot.height), new Vector2((float)endX * plot.width, (float)endY * plot.height), color, 1.8f);
        }

        private static string CurveValueLabel(double value)
        {
            // Switches to scientific notation for magnitudes of 100000 or more and for nonzero
            // magnitudes below 0.01. For example, 123456 gives 1.23456E+5, 0.005 gives 5E-3, and 0
            // stays 0.
            return value.ToString(System.Math.Abs(value) >= 100000.0 || (value != 0.0 && System.Math.Abs(value) < 0.01) ? "0.#####E+0" : "0.######");
        }

        /// <summary>
        /// Draws a line as a rotated thin rectangle. The GUI matrix is turned around the start
        /// point by the segment's angle, and a rect of the segment's length and the given thickness
        /// is centred on that axis. Segments under 0.001 pixels are skipped.
        /// </summary>
        private static void DrawCurveLine(Vector2 start, Vector2 end, Color color, float thickness)
        {
            Vector2 delta = end - start;
            float length = delta.magnitude;
            if (length < 0.001f) return;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            try
            {
                GUI.color = color;
                GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, start);
                GUI.DrawTexture(new Rect(start.x, start.y - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
            }
            finally
            {
                // Matrix and colour are restored in finally, so the rotation never carries into
                // later drawing.
                GUI.matrix = previousMatrix;
                GUI.color = previousColor;
            }
        }

        /// <summary>
        /// Forgets which key field holds keyboard focus and any waiting Enter; a queued commit is
        /// left in place.
        /// </summary>
        private void ResetKeyInputFocus()
        {
            keyInputTrack = null;
            keyInputRow = null;
            keyInputOwner = null;
            keyInputName = null;
            keyInputSignature = null;
            keyInputFocused = keyInputEnterPending = false;
            keyInputKeyboardControl = 0;
        }

        /// <summary>
        /// Clears both the focus state and any queued commit, so nothing is applied on the next
        /// tick.
        /// </summary>
        private void ResetKeyInputSubmit()
        {
            ResetKeyInputFocus();
            keyCommitTrack = null;
            keyCommitRow = null;
            keyCommitOwner = null;
            keyCommitSignature = null;
        }

        /// <summary>
        /// True only while the track's axis (for action tracks, its action) is still the same
        /// object in the controller's live lists.
        /// </summary>
        private bool KeyInputNativeTrackCurrent(TrackView track)
        {
            if (controller == null || track == null) return false;
            if (track.axis == null) return track.action != null && controller.ControlledActions.Any(action => ReferenceEquals(action, track.action));
            return controller.ControlledAxes.Any(axis => ReferenceEquals(axis, track.axis));
        }

        /// <summary>
        /// Every check must hold before a remembered key field is used. These are: the same
        /// controller, a focused application, the editor showing this controller's actions, a live
        /// and selected track with an unchanged signature, the row still at that index in both rows
        /// and points, and a key that is not a delay-link child. Any mismatch, such as a row
        /// shifted by a removed key, rejects it.
        /// </summary>
        private bool KeyInputTargetCurrent(TrackView track, int index, KeyView row, object owner, string signature)
        {
            return track != null && row != null && owner != null && ReferenceEquals(owner, controller) && Application.isFocused && CurrentEditorController(controller) && EditorActionsVisible() && KeyInputNativeTrackCurrent(track) && IsKeyEditorTrackSelected(track) && track.signature == signature &&
                   track.rows != null && track.points != null && index >= 0 && index < track.rows.Count && index < track.points.Length && ReferenceEquals(track.rows[index], row) &&
                   (track.axis == null || !KalDelayLinks.Get(track.axis).Any(link => link.children.Contains(track.points[index].time)));
        }

        private bool KeyInputOwnsKeyboard()
        {
            // Prefers the named focused control; when GUI reports no name, it falls back to
            // comparing the saved keyboard control id.
            if (!keyInputFocused || string.IsNullOrEmpty(keyInputName)) return false;
            string focusedName = GUI.GetNameOfFocusedControl();
            if (string.IsNullOrEmpty(focusedName)) return keyInputKeyboardControl != 0 && GUIUtility.keyboardControl == keyInputKeyboardControl;
            return focusedName == keyInputName;
        }

        private void HandleKeyInputKeyboard()
        {
            // A stale remembered target drops the focus state before anything else.
            if (!KeyInputTargetCurrent(keyInputTrack, keyInputIndex, keyInputRow, keyInputOwner, keyInputSignature)) { ResetKeyInputFocus(); return; }
            Event current = Event.current;
            // Only Enter or keypad Enter on KeyDown is taken, and only while this field owns the
            // keyboard and no delay popup is open. The event is consumed, and the flag is picked
            // up by DrawKeyInput for the same field.
            if (delayPopupTrack != null || current == null || current.rawType != EventType.KeyDown || !KeyInputOwnsKeyboard() || (current.keyCode != KeyCode.Return && current.keyCode != KeyCode.KeypadEnter)) return;
            keyInputEnterPending = true;
            current.Use();
        }

        private string DrawKeyInput(TrackView track, int index, KeyView row, bool valueField, params GUILayoutOption[] options)
        {
            // The name separates time fields from value fields and includes the track's hash and
            // row index, so focus can be matched back to one cell.
            string inputName = (valueField ? "CraftHelper.KalKeyValue." : "CraftHelper.KalKeyTime.") + track.GetHashCode() + "." + index;
            Event current = Event.current;
            bool focused = GUI.enabled && GUI.GetNameOfFocusedControl() == inputName;
            // An Enter recorded by HandleKeyInputKeyboard counts only for the same field name,
            // track and row.
            bool pendingEnter = keyInputEnterPending && keyInputName == inputName && ReferenceEquals(keyInputTrack, track) && ReferenceEquals(keyInputRow, row);
            // Enter is ignored while the GUI is disabled or while the delay popup is open.
            bool enterPressed = GUI.enabled && delayPopupTrack == null && (pendingEnter || (focused && current != null && current.rawType == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)));
            string value = KalNumericInputUi.Layout(inputName, valueField ? row.value : row.time, options);
            // Focus is checked again after the field is drawn, because a click handled while
            // drawing can move focus here.
            bool focusedAfterDraw = GUI.enabled && GUI.GetNameOfFocusedControl() == inputName;
            if (focusedAfterDraw)
            {
                // Moving focus into a different row also selects that row.
                if (!ReferenceEquals(keyInputTrack, track) || !ReferenceEquals(keyInputRow, row)) SelectKeyInputRow(track, index);
                // The remembered target is only trustworthy while this field owns
                // KSP's active text control. Do not retain stale focus while hidden.
                keyInputTrack = track;
                keyInputRow = row;
                keyInputOwner = controller;
                keyInputName = inputName;
                keyInputIndex = index;
                keyInputSignature = track.signature;
                keyInputFocused = true;
                keyInputKeyboardControl = GUIUtility.keyboardControl;
            }
            else if (keyInputName == inputName && !pendingEnter) ResetKeyInputFocus();
            if (enterPressed)
            {
                // A row may be removed by KSP's next OnGUI pass of the same
                // frame. Capture the exact row/index now, but wait until the
                // native GUI layout pass has completed before mutating.
                keyInputEnterPending = false;
                // The commit is queued only if the target passes the same checks that
                // TickKeyInputCommit repeats later.
                if (KeyInputTargetCurrent(track, index, row, controller, track.signature))
                {
                    keyCommitTrack = track;
                    keyCommitIndex = index;
                    keyCommitRow = row;
                    keyCommitOwner = controller;
                    keyCommitSignature = track.signature;
                    EditorUiInput.CaptureCurrentPointerGesture();
                    if (current != null && current.type != EventType.Used) current.Use();
                }
            }
            return value;
        }

        private void TickKeyInputCommit()
        {
            // Snapshots and clears the queued commit first, so it runs at most once even if
            // applying throws. It then checks again before applying the key and resyncing tracks.
            TrackView track = keyCommitTrack;
            KeyView row = keyCommitRow;
            object owner = keyCommitOwner;
            int index = keyCommitIndex;
            string signature = keyCommitSignature;
            keyCommitTrack = null;
            keyCommitRow = null;
            keyCommitOwner = null;
            keyCommitSignature = null;
            if (track == null || delayPopupTrack != null || !KeyInputTargetCurrent(track, index, row, owner, signature)) return;
            Try(() =>
            {
                ApplyKey(track, index, row);
                SyncTracks();
            });
        }

        /// <summary>
        /// Lays out one row per key, up to the shorter of rows and points, and then the add button.
        /// </summary>
        private void DrawTrack(TrackView track)
        {
            if (track == null || track.rows == null || track.points == null) return;
            // Field width is the body width minus 270, kept within 55..110; a 350-wide body gives
            // 80.
            float inputWidth = Mathf.Clamp(KeyEditorBodyWidth - 270f, 55f, 110f);
            int i = 0;
            // i is declared outside the loop, so this lambda and the apply and remove lambdas read
            // the row index current when they run, not when they were created.
            Func<KalDelayLink, bool> containsCurrentKey = link => link.children.Contains(track.points[i].time);
            for (; i < track.rows.Count && i < track.points.Length; i++)
            {
                Action apply = null, remove = null;
                KeyView row = track.rows[i];
                // A key that is a child of any delay link on this axis counts as delayed. Its
                // fields and apply button are disabled, and the row shows a label instead of the
                // delay button.
                bool delayed = track.axis != null && KalDelayLinks.Get(track.axis).Any(containsCurrentKey);
                // Action rows are shorter because they have no value field.
                GUILayout.BeginVertical(GraphKeyRowStyle(track, i), GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(false), GUILayout.Height(track.axis == null ? 52f : 86f));
                GUILayout.BeginHorizontal();
                Ui.Label(L10n.Text("키 ") + (i + 1), GUILayout.Width(40f));
                GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(false));
                bool oldEnabled = GUI.enabled;
                GUI.enabled = oldEnabled && !delayed;
                GUILayout.BeginHorizontal();
                Ui.Label("시간 (s)", GUILayout.Width(57f));
                // On axis tracks the first and last keys keep fixed times; with 4 keys, only
                // indexes 1 and 2 have editable times.
                GUI.enabled = oldEnabled && !delayed && (track.axis == null || (i > 0 && i < track.points.Length - 1));
                row.time = DrawKeyInput(track, i, row, false, GUILayout.Width(inputWidth), GUILayout.Height(28f));
                GUI.enabled = oldEnabled && !delayed;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                if (track.axis != null)
                {
                    GUILayout.BeginHorizontal();
                    Ui.Label("값", GUILayout.Width(57f));
                    row.value = DrawKeyInput(track, i, row, true, GUILayout.Width(inputWidth), GUILayout.Height(28f));
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                GUI.enabled = oldEnabled;
                GUILayout.EndVertical();
                GUILayout.BeginVertical(GUILayout.Width(94f), GUILayout.ExpandHeight(false));
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (delayed) Ui.Label("지연 키");
                else if (track.axis != null && DarkTheme.IconButton("delay_key", L10n.Text("시간지연"))) OpenDelayPopup(track, i, row);
                // Apply closes any delay popup first, then writes the row's text into the key.
                if (!delayed && DarkTheme.IconButton("apply_key", L10n.Text("적용"))) { ResetDelayPopup(); Action captured = apply ?? (apply = () => ApplyKey(track, i, row)); Try(captured); }
                // KalKeyRemovalRules decides from the track kind, index and key count whether this
                // key may be removed.
                if (KalKeyRemovalRules.CanRemove(track.axis == null, i, track.points.Length) && DarkTheme.IconButton("remove_key", L10n.Text("제거")))
                {
                    ResetDelayPopup();
                    // Removal drops delay links that start at this key and takes it out of the
                    // others, rebuilds the keys from the live curve (action keys on the next Update),
                    // and selects a surviving neighbour: the next key on axis tracks, the nearest in
                    // time on action tracks. For example, removing key 3 of 3 selects index 1.
                    Action captured = remove ?? (remove = () => { GUI.FocusControl(null); SelectKeyInputRow(track, i); RemoveKey(track, i); if (track.axis != null) { SyncTracks(); SelectKeyInputRow(track, i); } });
                    Try(captured);
                }
                GUILayout.EndHorizontal();
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                // The indicator is drawn over the rect of the whole row just closed.
                DrawGraphKeyRowIndicator(track, i, GUILayoutUtility.GetLastRect());
                GUILayout.Space(6f);
            }
            GUILayout.BeginHorizontal();
            // The new key is placed at the playhead, clamped to 0..1. Its value is sampled from
            // the current curve, so adding it does not change the curve's shape. The new key is
            // then selected; a playhead on a key, or at either end of an axis track, is refused.
            if (DarkTheme.IconButton("add_key", L10n.Text("키 추가"))) { ResetDelayPopup(); Action addKey = () => { float time = Mathf.Clamp01(controller.SequencePosition / SequenceSeconds); GUI.FocusControl(null); InsertGraphPoint(track, controller, time, track.axis == null ? 1f : track.axis.timeValue.Curve.Evaluate(time)); }; Try(addKey); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Opens the delay popup for one axis key. Any previous popup is closed first, and invalid
        /// input then leaves it closed.
        /// </summary>
        private void OpenDelayPopup(TrackView track, int index, KeyView row)
        {
            ResetDelayPopup();
            if (track == null || track.axis == null || index < 0 || track.points == null || index >= track.points.Length) return;
            delayPopupTrack = track;
            delayPopupController = controller;
            delayPopupIndex = index;
            // Controller, index, signature and key time are stored so the popup stays tied to this
            // exact key.
            delayPopupSignature = track.signature;
            delayPopupKeyTime = track.points[index].time;
            // The popup edits a separate KeyView, so changes to the draft do not touch the row
            // object.
            delayPopupDraft = new KeyView { time = row.time, value = row.value, delay = row.delay, showDelay = true };
            delayPopupFocus = delayPopupPosition = true;
            Event current = Event.current;
            // Anchored in screen coordinates 8 pixels right of and 10 below the mouse; with no
            // current event it sits at 8,10 from the screen origin.
            delayPopupAnchor = GUIUtility.GUIToScreenPoint(current == null ? Vector2.zero : current.mousePosition) + new Vector2(8f, 10f);
        }
    }
}
