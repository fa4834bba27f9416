/*
 * Runs an editor window for one chosen part with three tabs: module fields and built-in resources,
 * resources added beyond the part's prefab, and a line-numbered text editor over that part's node
 * in a craft snapshot. Typed values live as string drafts keyed per field and marked dirty, and
 * writes are queued as delegates: pendingLayout runs on the next Layout event and pendingOperation
 * runs in Update. Each queued delegate rechecks the part, ship, editor and root it captured before
 * writing. Property writes run inside Change, which saves a craft backup first and restores a
 * snapshot on failure. Text edits reload the whole craft and roll back to the prior craft and undo
 * history when checks fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
namespace CraftSettings
{
    /// <summary>
    /// A negative execution order makes Unity run this behaviour's Update before scripts left at
    /// the default order 0. Queued operations and pointer checks for this window are therefore
    /// handled early in each frame.
    /// </summary>
    [DefaultExecutionOrder(-1200)]
    public sealed class PartPropertyEditor : MonoBehaviour
    {
        /// <summary>
        /// Serves as both the sidebar label of the third tab and the title of the text-edit dialog,
        /// each passed through L10n.Text.
        /// </summary>
        private const string CraftTextTitle = "부품편집";
        /// <summary>
        /// True while a validated edit waits for confirmation (checkedPart set) or an error is on
        /// screen. OnGUI disables the main window while it holds, and a click on the mass label is
        /// ignored.
        /// </summary>
        private bool CraftTextDialogVisible { get { return checkedPart != null || craftTextError; } }
        /// <summary>
        /// Only ApplyCraftText passes a backup path to ShowCraftTextError, and only when restoring
        /// the previous craft also failed. Update keeps the window open in that state even after
        /// the part is gone.
        /// </summary>
        private bool CraftTextRecoveryVisible { get { return !String.IsNullOrEmpty(craftTextRecoveryBackup); } }
        /// <summary>
        /// Each handler added here is removed again in OnDisable, so a disabled component gets no
        /// further ship or variant events. OnDisable also calls Close to drop drafts, input locks
        /// and text state.
        /// </summary>
        private void OnEnable() { GameEvents.onEditorShipModified.Add(RequestCraftTextCheck); GameEvents.onEditorVariantApplied.Add(RequestCraftVariantCheck); }
        private void OnDisable() { GameEvents.onEditorShipModified.Remove(RequestCraftTextCheck); GameEvents.onEditorVariantApplied.Remove(RequestCraftVariantCheck); Close(); }
        /// <summary>
        /// Returns every text-tab field to its empty state. Focus is released before the references
        /// are nulled, so the keyboard control lock taken by SetCraftTextFocus is removed rather
        /// than left behind. Called when the target part or ship changes and from Close.
        /// </summary>
        private void ResetCraftTextEditor()
        {
            ClearCraftTextDialog();
            SetCraftTextFocus(false);
            craftTextShip = null; craftTextRoot = null; craftTextEditor = null;
            craftTextNameInput = craftTextDescriptionInput = null;
            craftTextSnapshot = null; partTextId = craftText = originalCraftText = measuredCraftText = null;
            craftTextPoses.Clear();
            craftTextHistory.Reset(); craftTextStale = craftTextCheckRequested = false;
            // A caret index of -1 never matches a real index, so the next caret draw restarts its
            // blink timer. Clearing the line starts forces the next draw to measure the text
            // again.
            craftDragControl = 0; craftCaretIndex = -1; revealCraftCaret = false; craftTextLineStarts.Clear();
        }
        /// <summary>
        /// Only sets a flag. The costly snapshot comparison is left to UpdateCraftTextStatus, and
        /// events for any ship other than the captured one are ignored.
        /// </summary>
        private void RequestCraftTextCheck(ShipConstruct ship)
        {
            if (craftTextShip != null && ReferenceEquals(ship, craftTextShip)) craftTextCheckRequested = true;
        }
        /// <summary>
        /// A variant change carries the part, so it is forwarded through that part's ship; a null
        /// part is dropped.
        /// </summary>
        private void RequestCraftVariantCheck(Part part, PartVariant variant)
        {
            if (part != null) RequestCraftTextCheck(part.ship);
        }
        /// <summary>
        /// Snapshots the craft, finds the node for the target id and loads its text into the
        /// editor, recording the baseline that staleness checks compare against. With refresh false
        /// an existing capture is kept, so returning to the tab preserves unapplied text. Any
        /// failure, including a part that no longer exists, goes to the error dialog.
        /// </summary>
        private void OpenCraftText(bool refresh = false)
        {
            EditorLogic editor = EditorLogic.fetch;
            if (!CanRefreshCraftText(editor)) return;
            // Without refresh an existing capture wins, so switching tabs never discards typed
            // text.
            if (!refresh && craftTextShip != null) return;
            try
            {
                ConfigNode snapshot = EditorFileActions.SnapshotCraft(editor);
                // When the chosen part is no longer current, the id stored earlier is used. This
                // lets a refresh find the same part on a reloaded ship.
                string id = CurrentPart ? PartTextId(chosen) : partTextId;
                ConfigNode part = id == null ? null : PartTextPatch.Find(snapshot, id);
                if (part == null) throw new InvalidOperationException("The selected part no longer exists.");
                partTextId = id;
                // Both strings start equal, which keeps the Apply button disabled until the user
                // changes something.
                originalCraftText = craftText = PartTextSource(part);
                CaptureCraftTextState(editor, snapshot);
                craftTextHistory.Reset();
                craftTextScroll = Vector2.zero;
                // Asks the next DrawPropertyShell to drop keyboard focus held by this window, so
                // the text area does not open focused on stale content.
                clearFocus = true;
            }
            catch (Exception error) { ShowCraftTextError(error); }
        }
        /// <summary>
        /// Text can only be captured when the editor has a ship with a root and no part is held on
        /// the cursor. The draw method samples this same check to enable the refresh button.
        /// </summary>
        private static bool CanRefreshCraftText(EditorLogic editor)
        {
            return editor != null && editor.ship != null && EditorLogic.RootPart != null && EditorLogic.SelectedPart == null;
        }
        /// <summary>
        /// Builds the key that ties a live part to its node, e.g. a part named fuelTank with
        /// craftID 4012 gives "fuelTank_4012". Invariant culture keeps the number free of grouping
        /// marks. LoadIntoEditor compares this key with each saved node's "part" value.
        /// </summary>
        private static string PartTextId(Part part)
        {
            return part.partInfo.name + "_" + part.craftID.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// True when the editor now holds a different ship object than the one captured but that
        /// ship still has a part with the stored id. Update uses it to keep the text tab open
        /// across a craft reload.
        /// </summary>
        private bool CanRetainCraftTextTarget()
        {
            EditorLogic editor = EditorLogic.fetch;
            return editor != null && editor.ship != null && !ReferenceEquals(editor.ship, ownerShip) && partTextId != null && editor.ship.parts.Any(part => part != null && part.partInfo != null && PartTextId(part) == partTextId);
        }
        /// <summary>
        /// Trailing whitespace is trimmed and CRLF turned into LF, so line starts, caret math and
        /// the comparison with edited text all see single '\n' separators.
        /// </summary>
        private static string PartTextSource(ConfigNode part)
        {
            return part.ToString().TrimEnd().Replace("\r\n", "\n");
        }
        /// <summary>
        /// Records the baseline that UpdateCraftTextStatus and RequireCurrentTextCraft later
        /// compare against: ship, root, snapshot, name, description and the pose of every part.
        /// When the chosen part is missing from the ship, as after a reload, the part is rebound by
        /// id and the other tabs' drafts are thrown away.
        /// </summary>
        private void CaptureCraftTextState(EditorLogic editor, ConfigNode snapshot)
        {
            craftTextShip = ownerShip = editor.ship;
            craftTextRoot = EditorLogic.RootPart;
            craftTextSnapshot = snapshot;
            if (chosen == null || !ownerShip.parts.Contains(chosen))
            {
                // Stays null when no part on the ship carries the stored id.
                chosen = ownerShip.parts.FirstOrDefault(part => part != null && part.partInfo != null && PartTextId(part) == partTextId);
                ResetPropertyCards();
                propertyTab = 2;
                drafts.Clear(); dirty.Clear(); bindings.Clear(); queued.Clear();
            }
            // A missing name or description is stored as an empty string so the comparison with
            // the live input text stays a plain string compare.
            craftTextName = snapshot.GetValue("ship") ?? "";
            craftTextDescription = snapshot.GetValue("description") ?? "";
            // The input fields are looked up again only when a different editor instance appears.
            if (craftTextEditor != editor)
            {
                craftTextEditor = editor;
                // Cache the fields at craft creation/reload, not every GUI frame.
                craftTextNameInput = EditorFileActions.InputField(editor, "shipNameField");
                craftTextDescriptionInput = EditorFileActions.InputField(editor, "shipDescriptionField");
            }
            // Poses are stored in the same order as ship.parts. CraftTextPoseChanged compares
            // entry i with part i, so a reorder counts as a change.
            craftTextPoses.Clear();
            foreach (Part part in craftTextShip.parts)
            {
                Transform transform = part.transform;
                craftTextPoses.Add(new CraftPartPose { Part = part, Parent = part.parent, Transform = transform, Position = transform.position, Rotation = transform.rotation });
            }
            // Setting the next check time to now lets the first throttled check run on the next
            // frame.
            nextCraftTextCheck = Time.unscaledTime;
            craftTextStale = craftTextCheckRequested = false;
        }
        /// <summary>
        /// Disables editing once the craft no longer matches the captured text. Focus and its input
        /// lock are dropped, and a pending confirmation is cleared so a result validated against
        /// the old craft cannot be applied. An error dialog is left on screen.
        /// </summary>
        private void MarkCraftTextStale()
        {
            craftTextStale = true;
            clearFocus = true;
            SetCraftTextFocus(false);
            if (checkedPart != null) ClearCraftTextDialog();
        }
        /// <summary>
        /// Called from Update while the text tab is shown. Ship identity, root and part count are
        /// checked every frame. Poses, name and description are checked every 0.12 s. A full
        /// snapshot comparison runs only after an editor event asked for one and the mouse button
        /// is up.
        /// </summary>
        private void UpdateCraftTextStatus()
        {
            // A left click outside the window releases text focus and closes the current undo
            // group, so later typing starts a new undo step.
            if (craftTextFocused && Input.GetMouseButtonDown(0) && !ContainsMouse())
            {
                clearFocus = true;
                SetCraftTextFocus(false);
                craftTextHistory.EndGroup();
            }
            // Without a capture, or once stale, nothing more is checked until the user refreshes.
            if (craftTextShip == null || craftTextStale) return;
            EditorLogic editor = EditorLogic.fetch;
            // These cheap checks run every frame, before the throttle below.
            if (editor == null || !ReferenceEquals(editor.ship, craftTextShip) || EditorLogic.RootPart != craftTextRoot || craftTextShip.parts.Count != craftTextPoses.Count)
            {
                MarkCraftTextStale();
                return;
            }
            if (Time.unscaledTime < nextCraftTextCheck) return;
            // Throttle example: a check at t = 5.00 s schedules the next one for no earlier than
            // 5.12 s.
            nextCraftTextCheck = Time.unscaledTime + 0.12f;
            // Name and description are read from the editor's input fields, falling back to the
            // ship's stored values. An edit there is treated like a craft change.
            if (CraftTextPoseChanged() ||
                EditorFileActions.ReadInputText(craftTextNameInput, craftTextShip.shipName) != craftTextName ||
                EditorFileActions.ReadInputText(craftTextDescriptionInput, craftTextShip.shipDescription) != craftTextDescription)
            {
                MarkCraftTextStale();
                return;
            }
            // The requested flag is left set when the mouse is held or capture is impossible, so
            // the comparison is retried on a later frame instead of being dropped.
            if (!craftTextCheckRequested || Input.GetMouseButton(0) || !CanRefreshCraftText(editor)) return;
            craftTextCheckRequested = false;
            try
            {
                // A failure to snapshot is logged and also treated as stale, since the baseline
                // can no longer be confirmed.
                if (!PartTextPatch.SameData(EditorFileActions.SnapshotCraft(editor), craftTextSnapshot)) MarkCraftTextStale();
            }
            catch (Exception error) { Debug.LogException(error); MarkCraftTextStale(); }
        }
        /// <summary>
        /// Reports whether the craft moved since capture. Any of these counts: a different part
        /// count or root, a part at a different list index, a new parent, a shift beyond 1e-5 units
        /// (squared distance 1e-10), or a turn beyond 0.05 degrees.
        /// </summary>
        private bool CraftTextPoseChanged()
        {
            if (craftTextShip.parts.Count != craftTextPoses.Count || EditorLogic.RootPart != craftTextRoot) return true;
            for (int i = 0; i < craftTextPoses.Count; i++)
            {
                CraftPartPose pose = craftTextPoses[i];
                if (pose.Part == null || craftTextShip.parts[i] != pose.Part || pose.Part.parent != pose.Parent) return true;
                if ((pose.Transform.position - pose.Position).sqrMagnitude > 1e-10f || Quaternion.Angle(pose.Transform.rotation, pose.Rotation) > 0.05f) return true;
            }
            return false;
        }
        /// <summary>
        /// Draws a line-number gutter, a scrollable text area and the action row. Styles are
        /// rebuilt when the skin changes, and line starts are rebuilt when craftText is a new
        /// string. The caret, drag selection and undo keys are handled here because the built-in
        /// text area lacks them.
        /// </summary>
        private void DrawCraftTextEditor()
        {
            // Styles depend on the active skin, so a new skin forces new styles and a fresh
            // measurement.
            if (craftInputStyle == null || craftTextSkin != GUI.skin)
            {
                craftTextSkin = GUI.skin;
                // Word wrap is off so each '\n' is exactly one visual line. The gutter numbers,
                // caret placement and drag mapping all assume line index times lineHeight.
                craftInputStyle = new GUIStyle(GUI.skin.textArea) { wordWrap = false, stretchHeight = false, richText = false };
                craftLineNumberStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, font = craftInputStyle.font, fontSize = craftInputStyle.fontSize, padding = new RectOffset(0, 6, 0, 0), wordWrap = false };
                craftLineNumberStyle.normal.textColor = new Color(0.62f, 0.67f, 0.74f, 1f);
                measuredCraftText = null;
            }
            // The editor takes the window height minus the header and button row, but never less
            // than 48, e.g. a 460-high window gives 358.
            float height = Mathf.Max(48f, window.height - 102f);
            GUIStyle input = craftInputStyle;
            Rect box = GUILayoutUtility.GetRect(PropertyBodyWidth, height);
            // Reference comparison is enough because craftText is only reassigned on a real
            // change, a history step or a reopen.
            if (craftTextLineStarts.Count == 0 || !ReferenceEquals(measuredCraftText, craftText))
            {
                measuredCraftText = craftText; craftTextSize = input.CalcSize(new GUIContent(craftText ?? ""));
                craftTextLineStarts.Clear(); craftTextLineStarts.Add(0);
                // Line starts example: "a\nbc\n" gives [0, 2, 5], three lines, the last empty.
                if (craftText != null) for (int i = 0; i < craftText.Length; i++) if (craftText[i] == '\n') craftTextLineStarts.Add(i + 1);
            }
            float lineHeight = Mathf.Max(1f, input.lineHeight); int lineCount = craftTextLineStarts.Count;
            // The gutter fits the widest line number plus 8 px but is never narrower than 32 px;
            // with 1000 lines it is sized to "1000".
            float gutter = Mathf.Max(32f, craftLineNumberStyle.CalcSize(new GUIContent(lineCount.ToString(CultureInfo.InvariantCulture))).x + 8f);
            Rect editorArea = new Rect(box.x + gutter, box.y, Mathf.Max(1f, box.width - gutter), box.height);
            // The content rect is at least the viewport minus 17 px for scrollbars, and otherwise
            // the measured text plus a 14 px margin. Its height also covers lineCount times
            // lineHeight plus padding, so the last line can always be scrolled into view.
            Rect content = new Rect(0f, 0f, Mathf.Max(editorArea.width - 17f, craftTextSize.x + 14f), Mathf.Max(editorArea.height - 17f, Mathf.Max(craftTextSize.y, lineCount * lineHeight + input.padding.vertical) + 14f));
            bool enabled = GUI.enabled;
            bool active = !craftTextStale && craftTextShip != null;
            Event current = Event.current;
            // The text area's name is compared directly because keyboard focus decides whether
            // shortcuts and caret reveal apply.
            bool editorFocused = GUI.GetNameOfFocusedControl() == CraftTextFocus;
            // Any key press asks the next caret draw to scroll the caret into view.
            if (enabled && editorFocused && active && current.type == EventType.KeyDown) revealCraftCaret = true;
            // Ctrl+Z/Y only inside Craft Text; global shortcuts and text history must not cross.
            if (enabled && editorFocused && active && current.type == EventType.KeyDown && (current.control || current.command) &&
                (current.keyCode == KeyCode.Z || current.keyCode == KeyCode.Y))
            {
                // Ctrl+Z steps back; Ctrl+Y or Ctrl+Shift+Z steps forward. Using the event keeps
                // the text area from applying its own edit for the same keys.
                StepCraftTextHistory(current.keyCode == KeyCode.Z && !current.shift);
                current.Use();
            }
            // A click or caret-moving key closes the current history group, so typing after it is
            // undone separately.
            if (current.rawType == EventType.MouseDown || (current.type == EventType.KeyDown && (current.keyCode == KeyCode.LeftArrow || current.keyCode == KeyCode.RightArrow ||
                current.keyCode == KeyCode.UpArrow || current.keyCode == KeyCode.DownArrow || current.keyCode == KeyCode.Home || current.keyCode == KeyCode.End)))
                craftTextHistory.EndGroup();
            craftTextScroll = GUI.BeginScrollView(editorArea, craftTextScroll, content);
            GUI.SetNextControlName(CraftTextFocus);
            GUI.enabled = enabled && active;
            // Marks plain typing without modifiers; the flag is passed to the history recorder
            // with the change.
            bool nativeTyping = current.type == EventType.KeyDown && !current.control && !current.command && !current.alt;
            // A new left press forgets the previous drag, so the next drag captures a fresh
            // anchor.
            if (current.type == EventType.MouseDown && current.button == 0) craftDragControl = 0;
            // Drag mapping runs before the text area so it can consume the drag event first.
            if (GUI.enabled) DragCraftTextSelection(content, lineHeight);
            string text = GUI.TextArea(content, craftText ?? "", input);
            // Changes are recorded only while editing is enabled and the capture is live, keeping
            // history in step with craftText.
            if (enabled && active && text != craftText)
            {
                craftTextHistory.Record(craftText, text, Time.unscaledTime, nativeTyping);
                craftText = text;
            }
            GUI.enabled = enabled;
            // Focus state is settled on Repaint only, once the text area has drawn and focus is
            // final for the frame.
            if (current.type == EventType.Repaint)
            {
                // The keyboard lock is held only while the text area is focused and no dialog
                // covers it.
                SetCraftTextFocus(enabled && active && GUI.GetNameOfFocusedControl() == CraftTextFocus && !CraftTextDialogVisible);
                if (craftTextFocused) DrawCraftTextCaret(content, lineHeight, editorArea.size);
            }
            // rawType is used so a release is seen even when the text area already used the event.
            if (current.rawType == EventType.MouseUp && current.button == 0) craftDragControl = 0;
            GUI.EndScrollView();
            // The gutter is drawn in its own group to the left of the scroll view and follows the
            // vertical scroll by hand.
            Rect gutterArea = new Rect(box.x, box.y, gutter, box.height);
            GUI.BeginGroup(gutterArea);
            if (current.type == EventType.Repaint)
            {
                Color old = GUI.color; GUI.color = DarkTheme.FlatDockColor(false, true);
                GUI.DrawTexture(new Rect(0f, 0f, gutterArea.width, gutterArea.height), Texture2D.whiteTexture);
                GUI.color = old;
                // Only visible numbers are drawn. Example: padding.top 3, scroll 100, lineHeight
                // 16 gives firstY -97; first is floor(97/16) = 6 and last is ceil((358 + 97)/16) =
                // 29, capped at lineCount.
                float firstY = input.padding.top - craftTextScroll.y;
                int first = Mathf.Max(0, Mathf.FloorToInt(-firstY / lineHeight));
                int last = Mathf.Min(lineCount, Mathf.CeilToInt((box.height - firstY) / lineHeight));
                for (int i = first; i < last; i++) GUI.Label(new Rect(0f, firstY + i * lineHeight, gutter, lineHeight), (i + 1).ToString(CultureInfo.InvariantCulture), craftLineNumberStyle);
            }
            GUI.EndGroup();
            // The stale overlay is drawn after the text and gutter so it covers both.
            if (current.type == EventType.Repaint && craftTextStale) DrawStaleCraftText(box);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // Undo and redo buttons follow the history's own flags and stay off while stale.
            GUI.enabled = enabled && active && craftTextHistory.CanUndo;
            if (DarkTheme.IconButton("undo", L10n.Text("이전"))) StepCraftTextHistory(true);
            GUI.enabled = enabled && active && craftTextHistory.CanRedo;
            if (DarkTheme.IconButton("redo", L10n.Text("이후"))) StepCraftTextHistory(false);
            GUILayout.FlexibleSpace();
            GUI.enabled = enabled && active;
            DrawPropertySymmetry();
            // Sample the gate at draw time so a same-frame recovery/edit cannot enable a stale refresh.
            GUI.enabled = enabled && CanRefreshCraftText(EditorLogic.fetch);
            // Refresh is queued for Update rather than run inside OnGUI, matching how the other
            // editor-changing actions are deferred.
            if (DarkTheme.IconButton("refresh", L10n.Text("새로고침"))) { pendingOperation += () => OpenCraftText(true); }
            // Apply is offered only when the text differs from what was loaded.
            GUI.enabled = enabled && active && craftText != originalCraftText;
            if (DarkTheme.IconButton("apply_key", L10n.Text("적용"))) pendingOperation += ValidateCraftText;
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }
        private string CraftTextLine(int line)
        {
            if (String.IsNullOrEmpty(craftText)) return "";
            // The end of a line is the next line start minus one, or the text length for the last
            // line.
            int start = craftTextLineStarts[line], end = line + 1 < craftTextLineStarts.Count ? craftTextLineStarts[line + 1] - 1 : craftText.Length;
            if (end > start && craftText[end - 1] == '\r') end--;
            return craftText.Substring(start, end - start);
        }
        // TextEditor owns its content-relative selection/caret rectangles. The
        // TextArea gets viewport-relative coordinates, so drag mapping asks
        // GUIStyle for a local caret position inside the measured content.
        private void DragCraftTextSelection(Rect view, float lineHeight)
        {
            // Only left-button drags while this text area holds focus are remapped.
            Event current = Event.current;
            if (current.type != EventType.MouseDrag || current.button != 0 || GUI.GetNameOfFocusedControl() != CraftTextFocus) return;
            int id = GUIUtility.keyboardControl;
            // The text area must hold the mouse capture, and the line starts must belong to the
            // current text, or the computed index would be wrong.
            if (id == 0 || GUIUtility.hotControl != id || !ReferenceEquals(measuredCraftText, craftText)) return;
            TextEditor editor = GUIUtility.GetStateObject(typeof(TextEditor), id) as TextEditor;
            if (editor == null) return;
            // The anchor is the selection start seen on the first drag event for this control and
            // stays fixed for the rest of the drag.
            if (craftDragControl != id) { craftDragControl = id; craftDragAnchor = editor.selectIndex; }
            // The text editor's scroll offset is added to turn the mouse point into content
            // coordinates.
            Vector2 point = current.mousePosition + editor.scrollOffset;
            int line = Mathf.Clamp(Mathf.FloorToInt((point.y - view.y - craftInputStyle.padding.top) / lineHeight), 0, craftTextLineStarts.Count - 1);
            string text = CraftTextLine(line);
            // The point is moved to the middle of a single line so the column lookup on that line
            // alone depends only on x.
            point.y = view.y + craftInputStyle.padding.top + lineHeight * .5f;
            int column = craftInputStyle.GetCursorStringIndex(view, new GUIContent(text), point);
            // Cursor = line start + clamped column, with the selection anchored where the drag
            // began. Using the event keeps the text area from doing its own drag selection.
            editor.cursorIndex = craftTextLineStarts[line] + Mathf.Clamp(column, 0, text.Length);
            editor.selectIndex = craftDragAnchor;
            current.Use();
        }
        /// <summary>
        /// Draws a caret bar for the text area and, on request, scrolls it into view. The blink
        /// cycle is 1.1 s with the caret shown for the first 0.65 s and restarted whenever the
        /// index moves. Nothing is drawn while the application is unfocused or the text is
        /// unmeasured.
        /// </summary>
        private void DrawCraftTextCaret(Rect view, float lineHeight, Vector2 viewport)
        {
            // The caret comes from the text editor state of the control holding keyboard focus.
            if (!Application.isFocused || !ReferenceEquals(measuredCraftText, craftText) || GUIUtility.keyboardControl == 0) return;
            TextEditor editor = GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) as TextEditor;
            if (editor == null) return;
            int index = Mathf.Clamp(editor.cursorIndex, 0, (craftText ?? "").Length); float now = Time.unscaledTime;
            // Moving the caret restarts the blink so it is visible right after each move.
            if (index != craftCaretIndex) { craftCaretIndex = index; craftCaretSince = now; }
            // Blink example: 0.7 s after a move 0.7 % 1.1 > 0.65 hides it, and at 1.2 s the
            // remainder 0.1 shows it. A pending reveal skips the blink and selection test so
            // scrolling still happens.
            if (!revealCraftCaret && (editor.hasSelection || (now - craftCaretSince) % 1.1f > .65f)) return;
            int line = craftTextLineStarts.BinarySearch(index); if (line < 0) line = ~line - 1;
            string text = CraftTextLine(line);
            // The column is taken relative to its line, and the editor's scroll offset is removed
            // to get view coordinates.
            Vector2 position = craftInputStyle.GetCursorPixelPosition(view, new GUIContent(text), Mathf.Clamp(index - craftTextLineStarts[line], 0, text.Length)) - editor.scrollOffset;
            float top = view.y + craftInputStyle.padding.top + line * lineHeight - editor.scrollOffset.y;
            if (revealCraftCaret)
            {
                revealCraftCaret = false;
                // Reveal clamps the scroll so the caret sits inside the viewport minus 18 px.
                // Example: viewport width 400 gives 382; a caret at x 500 with scroll.x 0 is
                // clamped into [118, 497], so the scroll moves to 118.
                float width = Mathf.Max(1f, viewport.x - 18f), height = Mathf.Max(1f, viewport.y - 18f);
                craftTextScroll.x = Mathf.Clamp(craftTextScroll.x, Mathf.Max(0f, position.x - width), Mathf.Max(0f, position.x - 3f));
                craftTextScroll.y = Mathf.Clamp(craftTextScroll.y, Mathf.Max(0f, top + lineHeight - height), Mathf.Max(0f, top));
            }
            // With a selection only the scroll is adjusted and no bar is drawn.
            if (editor.hasSelection) return;
            Color old = GUI.color; GUI.color = new Color(.96f, .97f, 1f, 1f);
            GUI.DrawTexture(new Rect(position.x, top + 1f, 1.4f, Mathf.Max(1f, lineHeight - 2f)), Texture2D.whiteTexture);
            GUI.color = old;
        }
        /// <summary>
        /// The history returns the text to show for one step; backward is undo.
        /// </summary>
        private void StepCraftTextHistory(bool backward)
        {
            craftText = craftTextHistory.Step(craftText, backward);
        }
        /// <summary>
        /// Covers the editor with a dark panel and a centered two-line notice asking for a refresh.
        /// </summary>
        private static void DrawStaleCraftText(Rect area)
        {
            Color old = GUI.color; GUI.color = new Color(.085f, .095f, .115f, .88f);
            GUI.DrawTexture(area, Texture2D.whiteTexture); GUI.color = old;
            GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            GUI.Label(area, L10n.Text("기체 변경이 되었습니다.") + "\n" + L10n.Text("새로고침 하십시오."), style);
        }
        /// <summary>
        /// Keeps the keyboard lock in step with focus. Because it returns when nothing changes, the
        /// lock is set or removed only once per transition.
        /// </summary>
        private void SetCraftTextFocus(bool focused)
        {
            if (focused == craftTextFocused) return;
            craftTextFocused = focused;
            if (focused) InputLockManager.SetControlLock(CraftTextLockTypes, CraftTextLock);
            else InputLockManager.RemoveControlLock(CraftTextLock);
        }
        /// <summary>
        /// Hides both the confirmation and the error dialog and forgets the validated node, targets
        /// and recovery path.
        /// </summary>
        private void ClearCraftTextDialog()
        {
            checkedPart = null; checkedTargets = null; craftTextError = false; craftTextRecoveryBackup = null;
        }
        /// <summary>
        /// First half of applying text. The craft must still match the capture, the reflected
        /// editor members must exist, and the text must parse and merge into a valid craft. Nothing
        /// is loaded here; on success the parsed node and target ids are kept for the confirmation
        /// dialog.
        /// </summary>
        private void ValidateCraftText()
        {
            try
            {
                ClearCraftTextDialog(); ConfigNode snapshot = RequireCurrentTextCraft();
                // Reflection lookups yield null when a member is not found, so loading is refused
                // before any of them is used.
                if (LoadCraftConfig == null || UndoLevel == null || UndoLimit == null || LastSavedUndoIndex == null || SavedShipName == null || SavedShipFileName == null)
                    throw new InvalidOperationException(L10n.Text("KSP 기체 불러오기를 사용할 수 없습니다."));
                // Parse failures throw and land in the error dialog through the catch below.
                ConfigNode edited = PartTextPatch.Parse(craftText);
                string[] targets = PartTextTargets();
                // The merged craft is built only to run its checks here. ApplyCraftText rebuilds
                // it from a fresh snapshot.
                BuildEditedCraft(snapshot, edited, targets);
                // Setting checkedPart opens the confirmation dialog through
                // CraftTextDialogVisible.
                checkedPart = edited; checkedTargets = targets; clearFocus = true; SetCraftTextFocus(false);
            }
            catch (Exception error) { ShowCraftTextError(error); }
        }
        /// <summary>
        /// Ids of the chosen part and, when symmetry is on and counterparts exist, its counterparts
        /// on the owning ship, without duplicates. ApplyCraftText compares this list in order to
        /// detect a changed symmetry group.
        /// </summary>
        private string[] PartTextTargets()
        {
            return PropertyOverrides.EditTargets(chosen, applySymmetry && HasPropertySymmetry())
                .Where(part => ownerShip.parts.Contains(part)).Select(PartTextId)
                .Distinct(StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Maps every live part to its id so the merge can ask each part's module field types.
        /// Merge also checks resource names against the game's resource library, and the validator
        /// rejects unknown part names.
        /// </summary>
        private ConfigNode BuildEditedCraft(ConfigNode snapshot, ConfigNode edited, string[] targets)
        {
            Dictionary<string, Part> parts = ownerShip.parts.Where(part => part != null && part.partInfo != null)
                .ToDictionary(PartTextId, StringComparer.Ordinal);
            // ToDictionary throws on duplicate ids, which ends the attempt with an error dialog.
            ConfigNode merged = PartTextPatch.Merge(snapshot, partTextId, edited, targets,
                name => PartResourceLibrary.Instance != null && PartResourceLibrary.Instance.GetDefinition(name) != null,
                (id, module, index, key) => PartTextFieldType(parts[id], module, index, key));
            // Validation runs on the merged craft, so a bad edit is caught before anything is
            // loaded.
            CraftTextValidator.Validate(merged, name => PartLoader.getPartInfoByName(name) != null);
            return merged;
        }
        /// <summary>
        /// Finds the module by name and by its position among modules of that name, then returns
        /// the field's declared type. Null means the field is missing, not persistent, or has no
        /// backing field.
        /// </summary>
        private static Type PartTextFieldType(Part part, string name, int index, string key)
        {
            // Skip(index) picks the nth module of that name, e.g. index 1 is the second engine
            // module on the part.
            PartModule module = part.Modules.Cast<PartModule>().Where(item => item.moduleName == name).Skip(index).FirstOrDefault();
            BaseField field = module == null ? null : module.Fields[key];
            if (field == null || !field.isPersistant || field.FieldInfo == null) return null;
            return field.FieldInfo.FieldType;
        }
        /// <summary>
        /// Refuses when the text is stale, the part or ship changed, a part is held, there is no
        /// root, or a save-as is pending. It then compares a fresh snapshot and the poses with the
        /// baseline and marks stale on any difference. The fresh snapshot is returned for the
        /// caller to edit.
        /// </summary>
        private ConfigNode RequireCurrentTextCraft()
        {
            EditorLogic editor = EditorLogic.fetch;
            if (craftTextStale || !CurrentPart || !ReferenceEquals(craftTextShip, ownerShip) || EditorLogic.SelectedPart != null || EditorLogic.RootPart == null || EditorFileActions.SaveAsPending) throw new InvalidOperationException(L10n.Text("기체가 변경되어 작업을 취소했습니다."));
            ConfigNode current = EditorFileActions.SnapshotCraft(editor);
            if (CraftTextPoseChanged() || !PartTextPatch.SameData(current, craftTextSnapshot))
            {
                MarkCraftTextStale();
                throw new InvalidOperationException(L10n.Text("기체가 변경되어 작업을 취소했습니다."));
            }
            return current;
        }
        /// <summary>
        /// Shows the error dialog, optionally with the backup path that triggers the recovery
        /// layout. Failures raised through reflection arrive wrapped, so the inner exception is
        /// logged instead.
        /// </summary>
        private void ShowCraftTextError(Exception error, string recoveryBackup = null)
        {
            ClearCraftTextDialog();
            craftTextError = true;
            craftTextRecoveryBackup = recoveryBackup;
            Debug.LogWarning("[CraftHelper] Part text edit: " + ((error is TargetInvocationException && error.InnerException != null) ? error.InnerException : error));
            SetCraftTextFocus(false); clearFocus = true;
        }
        /// <summary>
        /// One dialog window with three layouts: confirmation after validation, a plain error, and
        /// recovery with the backup path and a folder button. It is centered on screen and drawn at
        /// depth -180, which is reset in finally.
        /// </summary>
        private void DrawCraftTextDialog()
        {
            if (!CraftTextDialogVisible) return;
            // Recovery has a path/codebox and action row; the invalid-text
            // prompt needs only its message and Close button.
            bool failed = CraftTextRecoveryVisible; float width = Mathf.Min(failed ? 600f : 440f, Screen.width - 16f), height = failed ? 180f : craftTextError ? 125f : 137f;
            // Sizes: recovery 600 by 180, error 440 by 125, confirmation 440 by 137, each no wider
            // than the screen minus 16. A 500 px screen gives a recovery width of 484.
            Rect rect = new Rect((Screen.width - width) * .5f, (Screen.height - height) * .5f, width, height);
            int depth = GUI.depth;
            GUI.depth = -180;
            try
            {
                // The instance id combined with a constant gives the dialog its own window id,
                // separate from the main window and the resource picker.
                DarkTheme.DockWindow(GetInstanceID() ^ 0x35A214, rect, id =>
                {
                    // Raised on every repaint so it stays above the main property window.
                    if (Event.current.type == EventType.Repaint) GUI.BringWindowToFront(GetInstanceID() ^ 0x35A214);
                    GUIStyle text = new GUIStyle(GUI.skin.label) { wordWrap = true };
                    if (!craftTextError)
                    {
                        GUI.Label(new Rect(14f, 44f, rect.width - 28f, 45f), L10n.Text("오류 없이 정상적으로 통과했습니다.") + "\n" + L10n.Text("적용하시겠습니까?"), text);
                        // Yes queues ApplyCraftText for Update; No only closes the dialog.
                        if (GUI.Button(ExitDialogLayout.Yes(rect.width, rect.height), L10n.Text("예"), DarkTheme.ConfirmStyle)) pendingOperation += ApplyCraftText;
                        if (GUI.Button(ExitDialogLayout.No(rect.width, rect.height), L10n.Text("아니요"))) pendingOperation += ClearCraftTextDialog;
                        return;
                    }
                    string message = L10n.Text(failed ? "자동으로 복구하지 못했습니다. 적용 전 백업을 사용하세요." : "오류가 발생하여 적용하지 않았습니다.");
                    GUI.Label(new Rect(14f, 44f, rect.width - 28f, failed ? 55f : 30f), message, text);
                    if (failed)
                    {
                        // The path is shown in a text field so it can be selected and copied.
                        GUI.TextField(new Rect(14f, 102f, rect.width - 28f, 25f), craftTextRecoveryBackup);
                        if (DarkTheme.SidebarButton(new Rect(14f, rect.height - 42f, 28f, 28f), "folder", L10n.Text("백업 폴더 열기"), false))
                        {
                            // The path is copied to a local so the queued call uses the value seen
                            // at click time.
                            string backup = craftTextRecoveryBackup; pendingOperation += () => EditorFileActions.OpenFolder(Path.GetDirectoryName(backup));
                        }
                    }
                    // After a failed recovery, Close shuts the whole window; after a plain error
                    // only the dialog is dismissed.
                    if (GUI.Button(ExitDialogLayout.No(rect.width, rect.height), L10n.Text("닫기"))) { if (failed) pendingOperation += Close; else pendingOperation += ClearCraftTextDialog; }
                }, L10n.Text(CraftTextTitle), true);
            }
            finally { GUI.depth = depth; }
        }
        /// <summary>
        /// Reloads the craft with the validated edit. The steps are: recheck the craft, rebuild the
        /// merge, save a backup, capture the undo history, load, verify, rewrite history as one
        /// step, rebind the part and reset the text. If anything fails after loading, the previous
        /// craft is reloaded and verified, and the history restored. When that also fails, the
        /// backup path is shown.
        /// </summary>
        private void ApplyCraftText()
        {
            // The dialog is cleared first so a second confirmation cannot apply the same node
            // twice.
            ConfigNode edited = checkedPart; string[] targets = checkedTargets; ClearCraftTextDialog();
            // Null means the dialog was cleared in between, e.g. by a stale mark.
            if (edited == null) return;
            EditorLogic editor = null; ConfigNode previousCraft = null, craft = null; VesselCrewManifest previousCrew = null;
            string backup = null, restoreBackup = null; PartTextUndoHistory previousUndo = null; int oldIndex = -1;
            bool changed = false;
            try
            {
                // RequireCurrentTextCraft throws when anything moved since validation, so a
                // confirmation cannot apply against a changed craft.
                ConfigNode current = previousCraft = RequireCurrentTextCraft(); editor = EditorLogic.fetch;
                // The part's list index is kept because reloading creates new part objects; the
                // same index finds the new part afterwards.
                oldIndex = editor.ship.parts.IndexOf(chosen);
                // A changed symmetry group means the validated targets no longer match, so the
                // attempt stops.
                if (!targets.SequenceEqual(PartTextTargets(), StringComparer.Ordinal)) throw new InvalidOperationException("The symmetry group has changed.");
                craft = BuildEditedCraft(current, edited, targets);
                // An edit that changes no data loads nothing.
                if (PartTextPatch.SameData(current, craft)) return;
                // Crew assignments are cloned before loading so they can be rebound to the
                // reloaded parts.
                if (ShipConstruction.ShipManifest != null) previousCrew = VesselCrewManifest.CloneOf(ShipConstruction.ShipManifest, true);
                // The backup path saved here is what the recovery dialog shows if rollback fails.
                backup = CraftBackup.Save(editor.ship, "BeforeCraftTextEdit");
                // changed is set before loading, so any failure from here on takes the rollback
                // path.
                previousUndo = new PartTextUndoHistory(editor); changed = true; LoadIntoEditor(editor, craft, previousCrew);
                ConfigNode reloaded = EditorFileActions.SnapshotCraft(editor);
                // The history rewrite makes the edit one undo step from the current craft to the
                // reloaded one.
                PartTextPatch.VerifyReload(craft, reloaded, current); previousUndo.Commit(current, reloaded); RetargetCraftText(editor, oldIndex);
                // Text is re-read from the reloaded craft so it matches what the game now holds.
                originalCraftText = craftText = PartTextSource(PartTextPatch.Find(reloaded, partTextId));
                CaptureCraftTextState(editor, reloaded); craftTextHistory.Reset(); craftTextScroll = Vector2.zero; clearFocus = true;
            }
            catch (Exception error)
            {
                // Before the load nothing changed, so only the error is shown.
                if (changed)
                {
                    // Cleared again only when the rollback below completes, so the recovery layout
                    // appears only when rollback failed.
                    restoreBackup = backup;
                    try
                    {
                        // Rollback is attempted only in the same editor instance and scene.
                        if (EditorLogic.fetch != editor || !HighLogic.LoadedSceneIsEditor) throw new InvalidOperationException("The editor changed during the edit.");
                        LoadIntoEditor(editor, previousCraft, previousCrew);
                        ConfigNode restored = EditorFileActions.SnapshotCraft(editor);
                        PartTextPatch.VerifyReload(previousCraft, restored, craft);
                        // Restores the undo list, cursor and saved markers captured before the
                        // load.
                        previousUndo.Restore(); RetargetCraftText(editor, oldIndex);
                        ConfigNode part = PartTextPatch.Find(restored, partTextId);
                        if (part == null) throw new InvalidOperationException("The restored part could not be found.");
                        originalCraftText = PartTextSource(part);
                        CaptureCraftTextState(editor, restored);
                        restoreBackup = null;
                    }
                    catch (Exception recovery)
                    {
                        Debug.LogException(recovery);
                        // When rollback failed but the editor is the same, the undo history is
                        // still put back. A failure there is logged but not raised.
                        if (EditorLogic.fetch == editor && HighLogic.LoadedSceneIsEditor) { try { previousUndo.Restore(); } catch (Exception restore) { Debug.LogException(restore); } }
                        MarkCraftTextStale();
                        // The final message carries the backup path and the original error text.
                        error = new InvalidOperationException(L10n.Text("자동으로 복구하지 못했습니다. 적용 전 백업을 사용하세요.") + "\n" + backup + "\n" + error.Message);
                    }
                }
                // A null recovery path here means rollback succeeded and a plain error is shown.
                ShowCraftTextError(error, restoreBackup);
            }
        }
        /// <summary>
        /// Loads a craft node into the editor through the reflected load method and checks the
        /// result. The new ship must be a different object with a root and the same parts in the
        /// same order and ids. Each part's resources are trimmed to those in its saved node and
        /// simulation capacities are synced. When crew data was given, assignments are rebound to
        /// the new parts.
        /// </summary>
        private static void LoadIntoEditor(EditorLogic editor, ConfigNode config, VesselCrewManifest crew)
        {
            ShipConstruct previousShip = editor.ship;
            // A copy is passed, so config stays unchanged for the checks that read it later.
            LoadCraftConfig.Invoke(editor, new object[] { config.CreateCopy(), default(KSP.UI.Screens.CraftBrowserDialog.LoadType) });
            ShipConstruct loaded = editor.ship; Part root = EditorLogic.RootPart; ConfigNode[] saved = config.GetNodes("PART");
            // Seeing the same ship object after loading means no load took place.
            if (loaded == null || ReferenceEquals(previousShip, loaded) || root == null || loaded.parts.Count != saved.Length || !loaded.parts.Contains(root)) throw new InvalidOperationException(L10n.Text("KSP가 기체를 불러오지 못했습니다."));
            for (int i = 0; i < saved.Length; i++)
            {
                // Part i of the loaded ship must carry the id stored in saved node i.
                string id = saved[i].GetValue("part");
                Part part = loaded.parts[i];
                if (part == null || part.partInfo == null || PartTextId(part) != id) throw new InvalidOperationException(L10n.Text("KSP가 기체를 불러오지 못했습니다."));
                // Resources the part has but its saved node lacks are removed.
                HashSet<string> resourceNames = new HashSet<string>(saved[i].GetNodes("RESOURCE").Select(node => node.GetValue("name")), StringComparer.Ordinal);
                foreach (PartResource resource in part.Resources.Where(resource => !resourceNames.Contains(resource.resourceName)).ToArray()) PropertyOverrides.RemoveResource(part, resource.resourceName);
                // After resetting the simulation, each simulation resource gets the part
                // resource's maximum; a missing one aborts the load.
                part.ResetSimulation();
                foreach (PartResource resource in part.Resources)
                {
                    PartResource live = part.SimulationResources.Get(resource.resourceName);
                    if (live == null) throw new InvalidOperationException("KSP did not load the simulation resource " + resource.resourceName + ".");
                    live.maxAmount = resource.maxAmount;
                }
            }
            // Delta-v results are marked dirty so they are computed again for the reloaded parts.
            if (loaded.vesselDeltaV != null) loaded.vesselDeltaV.SetCalcsDirty(true, true);
            if (crew != null && KSP.UI.CrewAssignmentDialog.Instance != null)
            {
                Dictionary<uint, AvailablePart> crewable = new Dictionary<uint, AvailablePart>();
                // Parts keyed by craftID; only parts with crew capacity can keep assignments.
                foreach (Part part in loaded.parts) if (part.CrewCapacity > 0) crewable[part.craftID] = part.partInfo;
                // An assignment is kept when a crewable part with its craftID exists and holds the
                // same part info object, e.g. crew recorded for craftID 4012 survives only if part
                // 4012 is still crewable and unchanged.
                Func<PartCrewManifest, bool> kept = manifest => crewable.TryGetValue(manifest.PartID, out AvailablePart info) && ReferenceEquals(info, manifest.PartInfo);
                VesselCrewManifest rebound = VesselCrewManifest.CloneOf(crew, true);
                // The rebound manifest replaces the ship's manifest, and the crew dialog and
                // listeners are told.
                ShipConstruction.ShipManifest = rebound.UpdateCrewForVessel(config, kept);
                KSP.UI.CrewAssignmentDialog.Instance.RefreshCrewLists(ShipConstruction.ShipManifest, true, false, null);
                GameEvents.onEditorShipCrewModified.Fire(ShipConstruction.ShipManifest);
            }
        }
        /// <summary>
        /// Re-aims the window at the part that now sits at the old index, or the root when the
        /// index is out of range. LoadPropertyTarget may clear the text state, so the current text
        /// is kept and put back, and the id recomputed for the new part object.
        /// </summary>
        private void RetargetCraftText(EditorLogic editor, int index)
        {
            Part part = index >= 0 && index < editor.ship.parts.Count ? editor.ship.parts[index] : EditorLogic.RootPart;
            string text = craftText;
            LoadPropertyTarget(part); partTextId = PartTextId(part); craftText = text; propertyTab = 2;
            popup.Open(Time.frameCount);
        }
        /// <summary>
        /// Increments the generation so any BasicCommit queued earlier fails BasicCommitCurrent and
        /// is ignored.
        /// </summary>
        private void ResetBasicAutoCommit()
        {
            basicGeneration++;
            basicCommit = null; focusedBasicInput = null; basicKeyboardControl = 0; basicToggleChanged = false;
        }
        /// <summary>
        /// Remembers the focused field of the first tab, its keyboard control id and its screen
        /// rect. The rect lets a later click outside it count as confirmation.
        /// </summary>
        private void RememberBasicInput(string name, Rect rect)
        {
            // Only Repaint has final layout rects, so other events are skipped.
            if (Event.current.type != EventType.Repaint || GUI.GetNameOfFocusedControl() != name) return;
            focusedBasicInput = name; basicKeyboardControl = GUIUtility.keyboardControl;
            // GUI coordinates are converted to screen space to match the mouse position tests
            // elsewhere.
            Vector2 min = GUIUtility.GUIToScreenPoint(new Vector2(rect.x, rect.y)), max = GUIUtility.GUIToScreenPoint(new Vector2(rect.xMax, rect.yMax));
            focusedBasicRect = new Rect(min.x, min.y, Mathf.Max(0f, max.x - min.x), Mathf.Max(0f, max.y - min.y));
        }
        /// <summary>
        /// True for Return or keypad Enter on the first tab while a remembered field has focus.
        /// When no control name is reported, the keyboard control id stands in.
        /// </summary>
        private bool BasicEnterRequested()
        {
            Event current = Event.current;
            if (propertyTab != 0 || focusedBasicInput == null || current == null || current.rawType != EventType.KeyDown ||
                (current.keyCode != KeyCode.Return && current.keyCode != KeyCode.KeypadEnter)) return false;
            string focused = GUI.GetNameOfFocusedControl();
            return string.IsNullOrEmpty(focused) ? basicKeyboardControl != 0 && GUIUtility.keyboardControl == basicKeyboardControl : focused == focusedBasicInput;
        }
        /// <summary>
        /// Converts the mouse position, whose origin is bottom-left, to top-left screen
        /// coordinates, e.g. y 100 on a 1080 screen gives 980. It then checks that the click fell
        /// outside the remembered field.
        /// </summary>
        private bool BasicPointerConfirmRequested(bool clicked)
        {
            return clicked && focusedBasicInput != null && !focusedBasicRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
        }
        /// <summary>
        /// A queued auto-commit is valid only while its generation, part, ship, editor, root and
        /// symmetry setting all still match. The part must still be on the ship as well.
        /// </summary>
        private bool BasicCommitCurrent(BasicCommit request)
        {
            return request != null && HighLogic.LoadedSceneIsEditor && request.generation == basicGeneration && ReferenceEquals(chosen, request.target) && ReferenceEquals(ownerShip, request.ship) && ReferenceEquals(EditorLogic.fetch, request.editor) && request.editor != null && ReferenceEquals(request.editor.ship, request.ship) && EditorLogic.RootPart == request.root && applySymmetry == request.symmetry && CurrentPart && request.ship.parts.Contains(request.target);
        }
        /// <summary>
        /// Lists the draft keys owned by one dirty key, e.g. "resource:Ore" gives itself and
        /// "resourceCapacity:Ore", and "added:Ore" gives "capacity:Ore" and "amount:Ore".
        /// </summary>
        private static string[] BasicDraftKeys(string key)
        {
            if (key.StartsWith("resource:", StringComparison.Ordinal)) return new[] { key, "resourceCapacity:" + key.Substring(9) };
            if (key.StartsWith("added:", StringComparison.Ordinal)) return new[] { "capacity:" + key.Substring(6), "amount:" + key.Substring(6) };
            return new[] { key };
        }
        /// <summary>
        /// Coalesces auto-commits into one pending request. Each call refreshes the request's
        /// copies of drafts, dirty keys, bindings and queued operations, and ORs in dismiss. Only
        /// the call that creates the request queues the delegate.
        /// </summary>
        private void QueueBasicAutoCommit(bool dismiss)
        {
            // With nothing dirty or queued, only a dismiss request is worth queuing.
            if (!CurrentPart || (!dismiss && dirty.Count == 0 && queued.Count == 0)) return;
            // A request made for an older target is dropped so a fresh one is created.
            if (basicCommit != null && !BasicCommitCurrent(basicCommit)) basicCommit = null;
            BasicCommit request = basicCommit; bool create = request == null;
            if (create) request = basicCommit = new BasicCommit { target = chosen, ship = ownerShip, editor = EditorLogic.fetch, root = EditorLogic.RootPart, generation = basicGeneration, symmetry = applySymmetry };
            request.drafts = new Dictionary<string, string>(drafts); request.dirty = new HashSet<string>(dirty);
            request.bindings = new Dictionary<string, Tuple<PartModule, BaseField>>(bindings);
            request.queued = new Dictionary<string, Action<Part>>(queued);
            // Dismiss, once asked for, stays set for the request.
            request.dismiss |= dismiss;
            // The delegate keeps the request it was created with, and ApplyBasicAutoCommit ignores
            // it once basicCommit points elsewhere.
            if (create) pendingOperation += () => ApplyBasicAutoCommit(request);
        }
        /// <summary>
        /// Applies the drafts captured in the request, then merges them with edits made since. A
        /// dirty key stays dirty unless every draft it owns still equals the applied value, and a
        /// queued operation stays unless it is the same delegate. Example: "50" is queued, then
        /// "60" is typed before the apply; "50" is written and the field stays dirty.
        /// </summary>
        private void ApplyBasicAutoCommit(BasicCommit request)
        {
            // Only the latest request for the current target runs.
            if (!ReferenceEquals(request, basicCommit)) return;
            // The current collections are copied below before the request's copies replace them.
            basicCommit = null; if (!BasicCommitCurrent(request)) return;
            Dictionary<string, string> latestDrafts = new Dictionary<string, string>(drafts);
            HashSet<string> latestDirty = new HashSet<string>(dirty);
            Dictionary<string, Tuple<PartModule, BaseField>> latestBindings = new Dictionary<string, Tuple<PartModule, BaseField>>(bindings);
            Dictionary<string, Action<Part>> latestQueued = new Dictionary<string, Action<Part>>(queued);
            // ApplyAll works on the live collections, so the request's copies are swapped in
            // first.
            CopyBasicDraftState(request.drafts, request.dirty, request.bindings, request.queued);
            bool applied = ApplyAll();
            // A target change during the apply ends the merge early.
            if (!BasicCommitCurrent(request)) return;
            if (applied)
            {
                foreach (string key in request.dirty)
                {
                    // A key counts as applied only when each of its draft keys is absent in both
                    // or equal in both.
                    string[] keys = BasicDraftKeys(key); bool same = keys.All(name => latestDrafts.ContainsKey(name) == request.drafts.ContainsKey(name) && (!latestDrafts.ContainsKey(name) || latestDrafts[name] == request.drafts[name]));
                    if (same)
                    {
                        latestDirty.Remove(key); latestBindings.Remove(key);
                        foreach (string name in keys) latestDrafts.Remove(name);
                    }
                }
                // Operations are compared by reference, so one re-queued under the same key
                // survives.
                foreach (KeyValuePair<string, Action<Part>> operation in request.queued)
                    if (latestQueued.TryGetValue(operation.Key, out Action<Part> latest) && ReferenceEquals(latest, operation.Value)) latestQueued.Remove(operation.Key);
                // Drafts not owned by a remaining dirty key are dropped so they are read from the
                // part again on the next draw.
                HashSet<string> retained = new HashSet<string>(latestDirty.SelectMany(BasicDraftKeys));
                foreach (string name in latestDrafts.Keys.Where(name => !retained.Contains(name)).ToArray()) latestDrafts.Remove(name);
            }
            CopyBasicDraftState(latestDrafts, latestDirty, latestBindings, latestQueued);
            // Dismissal is honoured only outside standalone mode. The window closes when the popup
            // stopped being visible.
            if (applied) { popup.Applied(true, request.dismiss && !standalone); if (!visible) Close(); }
        }
        /// <summary>
        /// Replaces the four live collections in place; they are readonly, so their contents are
        /// swapped rather than the references.
        /// </summary>
        private void CopyBasicDraftState(Dictionary<string, string> values, HashSet<string> changes, Dictionary<string, Tuple<PartModule, BaseField>> fields, Dictionary<string, Action<Part>> operations)
        {
            drafts.Clear(); foreach (KeyValuePair<string, string> row in values) drafts.Add(row.Key, row.Value);
            dirty.Clear(); foreach (string key in changes) dirty.Add(key);
            bindings.Clear(); foreach (KeyValuePair<string, Tuple<PartModule, BaseField>> row in fields) bindings.Add(row.Key, row.Value);
            queued.Clear(); foreach (KeyValuePair<string, Action<Part>> row in operations) queued.Add(row.Key, row.Value);
        }
        /// <summary>
        /// Sidebar width, e.g. a 585 window gives min(112, 169.65) = 112.
        /// </summary>
        private float PropertySidebarWidth { get { return Mathf.Min(112f, window.width * .29f); } }
        /// <summary>
        /// Body width, e.g. 585 - 112 - 24 = 449, never below 100.
        /// </summary>
        private float PropertyBodyWidth { get { return Mathf.Max(100f, window.width - PropertySidebarWidth - 24f); } }
        /// <summary>
        /// Label width, e.g. 449 × 0.43 = 193.07, kept within 75 to 205.
        /// </summary>
        private float PropertyLabelWidth { get { return Mathf.Clamp(PropertyBodyWidth * .43f, 75f, 205f); } }
        /// <summary>
        /// Value width, e.g. 449 - 193.07 - 42 = 213.93, clamped to 200.
        /// </summary>
        private float PropertyValueWidth { get { return Mathf.Clamp(PropertyBodyWidth - PropertyLabelWidth - 42f, 65f, 200f); } }
        /// <summary>
        /// Resets the two property tabs: added-resource edits, the pending auto-commit, the picker,
        /// the selected cards, focus and any pending tab change.
        /// </summary>
        private void ResetPropertyCards()
        {
            ResetAddedResourceEdits(); ResetBasicAutoCommit(); propertyTab = 0; resourcePickerVisible = false; resourcePickerPart = null; resourcePickerShip = null; resourcePickerNames = new string[0];
            selectedResourceCards.Clear(); focusedAddedResource = null; pendingPropertyTab = -1;
        }
        /// <summary>
        /// The picker belongs to one part on one ship and is shown only while both still match.
        /// </summary>
        private bool PickerCurrent()
        {
            return resourcePickerVisible && CurrentPart && ReferenceEquals(chosen, resourcePickerPart) && ReferenceEquals(ownerShip, resourcePickerShip);
        }
        private bool ResourcePickerContainsMouse()
        {
            return PickerCurrent() && resourcePickerWindow.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
        }
        /// <summary>
        /// Lists every resource definition not already on the part or chosen as a card, sorted by
        /// display name in the current culture. A missing library or an empty list sets a message
        /// instead.
        /// </summary>
        private void OpenResourcePicker()
        {
            if (!CurrentPart) return;
            PartResourceLibrary library = PartResourceLibrary.Instance;
            if (library == null) { message = "자원 목록을 불러오지 못했습니다."; return; }
            // Names are compared ordinally, so case differences count as different resources.
            HashSet<string> existing = new HashSet<string>(chosen.Resources.Cast<PartResource>().Select(r => r.resourceName), StringComparer.Ordinal);
            existing.UnionWith(selectedResourceCards);
            // Distinct guards against a name appearing twice in the library.
            resourcePickerNames = library.resourceDefinitions.Cast<PartResourceDefinition>().Where(d => d != null && !String.IsNullOrEmpty(d.name) && !existing.Contains(d.name)).Select(d => d.name).Distinct().OrderBy(name => L10n.Text(Korean(name)), StringComparer.CurrentCulture).ToArray();
            if (resourcePickerNames.Length == 0) { message = "추가할 자원이 없습니다."; return; }
            resourcePickerPart = chosen; resourcePickerShip = ownerShip; resourcePickerScroll = Vector2.zero;
            resourcePickerVisible = true; focusedAddedResource = null; clearFocus = true;
        }
        /// <summary>
        /// Hides the picker once its part or ship is gone. Its rect is set during Repaint of the
        /// menu button, so a height of 8 or less means no position yet.
        /// </summary>
        private void DrawResourcePickerWindow()
        {
            if (!PickerCurrent()) { resourcePickerVisible = false; return; }
            if (resourcePickerWindow.height <= 8f) return;
            DarkTheme.FlatDockWindow(GetInstanceID() ^ 0x35A213, resourcePickerWindow, DrawResourcePicker, false, false, true);
        }
        /// <summary>
        /// Rows are 28 px. A scrollbar appears when they overflow the inner height, and 16 px more
        /// is then reserved. Example: 10 names give 280 px, more than 252 - 8 = 244, so rows are
        /// narrowed by 24 instead of 8.
        /// </summary>
        private void DrawResourcePicker(int id)
        {
            float contentHeight = resourcePickerNames.Length * 28f;
            bool scrolls = contentHeight > resourcePickerWindow.height - 8f;
            float rowWidth = resourcePickerWindow.width - (scrolls ? 24f : 8f);
            resourcePickerScroll = GUI.BeginScrollView(new Rect(4f, 4f, resourcePickerWindow.width - 8f, resourcePickerWindow.height - 8f), resourcePickerScroll, new Rect(0f, 0f, rowWidth, contentHeight));
            for (int i = 0; i < resourcePickerNames.Length; i++)
            {
                string name = resourcePickerNames[i];
                if (DarkTheme.MenuButton(new Rect(0f, i * 28f, rowWidth, 27f), L10n.Text(Korean(name))))
                {
                    // The addition is deferred to the next Layout event so the card list changes
                    // between frames and not in the middle of one.
                    Part target = chosen; ShipConstruct ship = ownerShip; pendingLayout += () =>
                    {
                        // A picker click is dropped when the part or ship changed before the
                        // Layout event ran.
                        if (!CurrentPart || !ReferenceEquals(chosen, target) || !ReferenceEquals(ownerShip, ship)) return;
                        selectedResourceCards.Add(name); QueueAddedResourceAdd(name); resourcePickerVisible = false;
                    };
                }
            }
            GUI.EndScrollView();
        }
        /// <summary>
        /// Window body for all three tabs. On Layout it runs pendingLayout and any pending tab
        /// switch. It then clears focus if asked, works out Enter or outside-click confirmation,
        /// draws the sidebar and the active tab, and finally dispatches confirmation to the tab's
        /// save path.
        /// </summary>
        private void DrawPropertyShell(int id)
        {
            if (Event.current.type == EventType.Layout)
            {
                // The action is detached before running, so anything it queues waits for the next
                // Layout.
                if (pendingLayout != null) { Action action = pendingLayout; pendingLayout = null; action(); }
                if (pendingPropertyTab >= 0)
                {
                    // A tab switch resets scroll, focus, the picker and the message.
                    propertyTab = pendingPropertyTab; pendingPropertyTab = -1; scroll = Vector2.zero; clearFocus = true;
                    resourcePickerVisible = false; message = "";
                    // Entering the text tab opens text through Update; leaving it releases the
                    // keyboard lock.
                    if (propertyTab == 2) pendingOperation += () => OpenCraftText();
                    else SetCraftTextFocus(false);
                }
            }
            if (clearFocus)
            {
                // Focus is cleared only if it belongs to this window's controls, so other windows
                // keep theirs.
                if (ContextPopupState.OwnsFocus(GUI.GetNameOfFocusedControl(), FocusPrefix)) GUI.FocusControl(null);
                clearFocus = false;
            }
            // The text tab never confirms, because Enter must insert a new line there.
            bool confirm = propertyTab == 2 ? false : BasicEnterRequested() || ContextPopupUi.ConfirmRequested(FocusPrefix, ContainsMouse()) ||
                (Event.current.rawType == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && ContextPopupState.OwnsFocus(GUI.GetNameOfFocusedControl(), FocusPrefix));
            // The Enter event is used so it does not also reach other controls.
            if (confirm && Event.current.type != EventType.Used) Event.current.Use();
            Event basicEvent = Event.current;
            // rawType catches a left press even if a control already used it.
            bool leftMouseDown = basicEvent.rawType == EventType.MouseDown && basicEvent.button == 0;
            bool basicPointerConfirm = propertyTab == 0 && BasicPointerConfirmRequested(leftMouseDown);
            basicToggleChanged = false;
            string addedFocus = focusedAddedResource;
            // A left click outside the focused added-resource field saves that card.
            bool addedOutsideConfirm = leftMouseDown && addedFocus != null && !focusedAddedResourceRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
            float sidebarWidth = PropertySidebarWidth;
            DarkTheme.DrawShell(window.width, window.height, sidebarWidth, false);
            // Standalone mode shows a close button; the context popup shows a pin toggle instead.
            if (standalone) { if (Ui.CloseButton(window.width)) { Close(); return; } }
            else if (ContextPopupUi.PinButton(window.width, popup.Pinned)) popup.TogglePinned();
            GUIStyle tab = new GUIStyle(GUIStyle.none) { alignment = TextAnchor.MiddleCenter, wordWrap = true, font = GUI.skin.label.font, fontSize = GUI.skin.label.fontSize };
            tab.normal.textColor = tab.hover.textColor = tab.active.textColor = tab.focused.textColor = GUI.skin.label.normal.textColor;
            string[] tabs = { "기본속성", "자원추가", CraftTextTitle };
            for (int i = 0; i < tabs.Length; i++)
            {
                Rect row = new Rect(0f, 42f + i * 34f, sidebarWidth, 34f);
                if (basicEvent.type == EventType.Repaint && (propertyTab == i || row.Contains(basicEvent.mousePosition)))
                {
                    Color old = GUI.color; GUI.color = propertyTab == i ? new Color(.23f, .34f, .47f, .85f) : new Color(.24f, .29f, .36f, .7f);
                    GUI.DrawTexture(row, Texture2D.whiteTexture); GUI.color = old;
                }
                // A tab click takes effect on the next Layout through pendingPropertyTab.
                if (GUI.Button(row, L10n.Text(tabs[i]), tab) && i != propertyTab) pendingPropertyTab = i;
            }
            // The body area sits to the right of the sidebar, below the 44 px title strip.
            GUILayout.BeginArea(new Rect(sidebarWidth + 12f, 44f, PropertyBodyWidth, Mathf.Max(1f, window.height - 56f)));
            // The text tab is drawn even without a current part, so a stale or recovery view stays
            // visible.
            if (propertyTab == 2) DrawCraftTextEditor();
            else if (CurrentPart)
            {
                DrawPropertyTargetHeader();
                if (propertyTab == 1) DrawResourceMenuButton();
                GUILayout.Space(6f);
                // A message takes up to 64 px, and the scroll area shrinks by the same amount.
                float messageHeight = String.IsNullOrEmpty(message) ? 0f : Mathf.Min(64f, GUI.skin.label.CalcHeight(new GUIContent(L10n.Text(message)), Mathf.Max(1f, PropertyBodyWidth)));
                float scrollHeight = Mathf.Max(48f, window.height - 166f - messageHeight);
                scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(scrollHeight));
                if (propertyTab == 0)
                {
                    DrawResources();
                    if (chosen.Modules.Cast<PartModule>().Any(PropertyOverrides.Supported)) { GrayHeading("속성"); DrawModuleCards(); }
                }
                else DrawAddedProperties();
                GUILayout.EndScrollView();
                if (!String.IsNullOrEmpty(message)) Ui.Label(message, new GUIStyle(GUI.skin.label) { wordWrap = true });
                if (propertyTab == 0)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    if (DarkTheme.IconButton("refresh", L10n.Text("속성 초기화"))) QueueResetPropertyCards();
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndArea();
            // Added-resource tab: Enter saves all dirty cards and an outside click saves the
            // focused one unless the picker is open. Basic tab: Enter, an outside click or a
            // toggle change queues an auto-commit.
            if (propertyTab == 1)
            {
                if (confirm) QueueAddedResourceConfirmation(false);
                else if (addedOutsideConfirm && !resourcePickerVisible) QueueAddedResourceSave(addedFocus);
            }
            else if (propertyTab == 0 && (confirm || basicPointerConfirm || basicToggleChanged)) QueueBasicAutoCommit(false);
            // The window drags by its top 32 px, leaving 42 px at the right for the close or pin
            // button.
            GUI.DragWindow(new Rect(0f, 0f, window.width - 42f, 32f));
        }
        /// <summary>
        /// Header row with the part title at 1.25 times the label font size (14 rounds 17.5 to 18)
        /// and a button to pick another part. The symmetry toggle goes on its own row below.
        /// </summary>
        private void DrawPropertyTargetHeader()
        {
            GUIStyle name = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.MiddleLeft, margin = new RectOffset() };
            GUIStyle action = new GUIStyle(DarkTheme.ListButtonStyle) { margin = new RectOffset() };
            int nameSize = name.fontSize > 0 ? name.fontSize : GUI.skin.font != null && GUI.skin.font.fontSize > 0 ? GUI.skin.font.fontSize : 14;
            // With no font size set, the skin font's size is used, and 14 when that is also unset.
            name.fontSize = Mathf.RoundToInt(nameSize * 1.25f);
            string part = chosen.partInfo != null ? chosen.partInfo.title : chosen.name;
            string change = L10n.Text("변경");
            GUIContent partLabel = new GUIContent(part);
            float buttonWidth = Mathf.Max(50f, action.CalcSize(new GUIContent(change)).x + 12f);
            // The title width is capped so the change button and the 12 px gap still fit.
            float nameWidth = Mathf.Clamp(Mathf.Ceil(name.CalcSize(partLabel).x), 20f, Mathf.Max(20f, PropertyBodyWidth - buttonWidth - 12f));
            float headerHeight = Mathf.Max(28f, Mathf.Ceil(name.CalcHeight(partLabel, nameWidth)));
            GUILayout.BeginHorizontal();
            GUILayout.Label(partLabel, name, GUILayout.Width(nameWidth), GUILayout.Height(headerHeight));
            GUILayout.Space(12f); if (GUILayout.Button(change, action, GUILayout.Width(buttonWidth), GUILayout.Height(headerHeight))) pendingOperation += BeginStandalonePicking;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); DrawPropertySymmetry(); GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        }
        /// <summary>
        /// True when the current part has a symmetry counterpart other than itself that is still on
        /// the owning ship.
        /// </summary>
        private bool HasPropertySymmetry()
        {
            return CurrentPart && chosen.symmetryCounterparts.Any(part => part != null && part != chosen && ownerShip.parts.Contains(part));
        }
        /// <summary>
        /// Symmetry toggle, disabled when no counterpart exists. applySymmetry is written only when
        /// one exists, so the user's choice survives visits to parts without counterparts.
        /// </summary>
        private void DrawPropertySymmetry()
        {
            bool enabled = GUI.enabled, symmetry = HasPropertySymmetry();
            GUI.enabled = enabled && symmetry;
            Rect rect = GUILayoutUtility.GetRect(28f, 27f, GUILayout.Width(28f), GUILayout.Height(27f));
            bool shown = DarkTheme.IconToggle(rect, symmetry && applySymmetry, "symmetry", L10n.Text("대칭모드"), 1f);
            if (symmetry) applySymmetry = shown;
            GUI.enabled = enabled;
            DarkTheme.DrawDockTooltip(rect, L10n.Text("대칭모드"));
        }
        /// <summary>
        /// Button that opens or closes the resource picker. On Repaint it places the picker just
        /// below itself in screen coordinates, at least 205 px wide or the body width, whichever is
        /// smaller.
        /// </summary>
        private void DrawResourceMenuButton()
        {
            GUILayout.BeginHorizontal();
            string label = L10n.Text("자원 추가") + " ▾";
            float width = Mathf.Clamp(GUI.skin.label.CalcSize(new GUIContent(label)).x + 16f, 88f, PropertyBodyWidth);
            Rect button = GUILayoutUtility.GetRect(width, 25f, GUILayout.Width(width), GUILayout.Height(25f));
            if (resourcePickerVisible && Event.current.type == EventType.Repaint)
            {
                Vector2 below = GUIUtility.GUIToScreenPoint(new Vector2(button.x, button.yMax));
                // Picker height is 28 px per row plus 8, capped at 252.
                float height = Mathf.Min(252f, resourcePickerNames.Length * 28f + 8f);
                resourcePickerWindow = new Rect(below.x, below.y, Mathf.Max(width, Mathf.Min(PropertyBodyWidth, 205f)), height);
                // When there is no room below, the picker opens above the button, e.g. below.y 900
                // and height 252 on a 1080 screen gives max(0, 900 - 25 - 252) = 623.
                resourcePickerWindow.y = below.y + height <= Screen.height ? below.y : Mathf.Max(0f, below.y - button.height - height);
            }
            // A second click closes the picker; opening waits for the next Layout.
            if (DarkTheme.HeaderButton(button, label)) { if (resourcePickerVisible) resourcePickerVisible = false; else pendingLayout += OpenResourcePicker; }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Assigns pendingOperation rather than appending, so this reset replaces anything queued
        /// before it. On success all drafts are dropped and the popup is told about the apply.
        /// </summary>
        private void QueueResetPropertyCards()
        {
            pendingOperation = () => { if (Change(() => { foreach (Part part in PropertyOverrides.EditTargets(chosen, applySymmetry)) PropertyOverrides.ResetPartProperties(part); })) { drafts.Clear(); dirty.Clear(); queued.Clear(); bindings.Clear(); ResetPropertyCards(); message = ""; popup.Applied(true, !standalone); if (!visible) Close(); } };
        }
        /// <summary>
        /// Saves every dirty added-resource card. With dismiss, and only when every card was valid,
        /// it also queues a check that closes the popup once no card is dirty. That check is
        /// appended after the saves, so it runs after them.
        /// </summary>
        private void QueueAddedResourceConfirmation(bool dismiss)
        {
            bool saved = true;
            // The names are copied into an array first because saving can change rows while the
            // loop runs.
            foreach (string name in addedResourceDrafts.Where(pair => pair.Value.dirty).Select(pair => pair.Key).ToArray()) if (!QueueAddedResourceSave(name)) saved = false;
            if (!dismiss || !saved) return;
            Part target = chosen; ShipConstruct ship = ownerShip;
            // The close check is skipped if the target changed or a save left a card dirty.
            pendingOperation += () => { if (CurrentPart && ReferenceEquals(chosen, target) && ReferenceEquals(ownerShip, ship) && !addedResourceDrafts.Any(pair => pair.Value.dirty)) { popup.Applied(true, !standalone); if (!visible) Close(); } };
        }
        /// <summary>
        /// Handles clicks outside the window per state. While the picker is open, an outside click
        /// or short right click closes it. On the basic tab in standalone mode an outside click
        /// commits. On the added-resource tab an outside click saves, and also dismisses when not
        /// standalone.
        /// </summary>
        private void UpdatePropertyCardPointer()
        {
            if (resourcePickerVisible)
            {
                if (!PickerCurrent()) { resourcePickerVisible = false; return; }
                // The pointer gesture is captured so the closing click does not also act in the
                // editor.
                if (Input.GetMouseButtonDown(0) && !ContainsMouse()) { EditorUiInput.CaptureCurrentPointerGesture(); resourcePickerVisible = false; return; }
                if (EditorUiInput.ShortRightClick) resourcePickerVisible = false;
                return;
            }
            if (propertyTab == 0)
            {
                // Only standalone mode commits on an outside click here; the context popup commits
                // through PointerRequest in Update.
                if (standalone && (dirty.Count > 0 || queued.Count > 0) && Input.GetMouseButtonDown(0) && !ContainsMouse()) { EditorUiInput.CaptureCurrentPointerGesture(); QueueBasicAutoCommit(false); }
                return;
            }
            // Outside the standalone window this also asks for the popup to close after saving.
            if (propertyTab == 1 && Input.GetMouseButtonDown(0) && !ContainsMouse()) { EditorUiInput.CaptureCurrentPointerGesture(); QueueAddedResourceConfirmation(!standalone); }
        }
        /// <summary>
        /// One card per resource the part has beyond its prefab, plus cards chosen in the picker
        /// that are not added yet. Each card shows capacity and amount fields and a remove button.
        /// </summary>
        private void DrawAddedResourceCards()
        {
            // With no prefab, every resource on the part is treated as added.
            HashSet<string> originals = chosen.partInfo == null || chosen.partInfo.partPrefab == null ? new HashSet<string>() : new HashSet<string>(chosen.partInfo.partPrefab.Resources.Cast<PartResource>().Select(r => r.resourceName));
            // Distinct merges a picked card that the part already carries.
            string[] names = chosen.Resources.Cast<PartResource>().Where(r => !originals.Contains(r.resourceName)).Select(r => r.resourceName).Concat(selectedResourceCards).Distinct().ToArray();
            foreach (string name in names)
            {
                PartResource live = chosen.Resources.Cast<PartResource>().FirstOrDefault(resource => resource.resourceName == name);
                AddedResourceDraft row = GetAddedResourceDraft(name, live);
                GUILayout.BeginVertical(DarkTheme.ListStyle);
                GUILayout.BeginHorizontal();
                string cardTitle = "+" + L10n.Text(Korean(name));
                GUIStyle cardName = new GUIStyle(GUI.skin.label);
                cardName.wordWrap = true;
                GUILayout.Label(cardTitle, cardName, GUILayout.MinWidth(80f), GUILayout.ExpandWidth(true));
                if (DarkTheme.IconButton("remove_key", L10n.Text("제거")))
                {
                    Part target = chosen; ShipConstruct ship = ownerShip; QueueAddedResourceRemove(name);
                    // Queued after the removal delegate, so it runs afterwards. It clears the card
                    // and its drafts only if the resource is actually gone.
                    pendingOperation += () => { if (CurrentPart && ReferenceEquals(chosen, target) && ReferenceEquals(ownerShip, ship) && !chosen.Resources.Cast<PartResource>().Any(r => r.resourceName == name)) { selectedResourceCards.Remove(name); drafts.Remove("resource:" + name); drafts.Remove("resourceCapacity:" + name); dirty.Remove("resource:" + name); focusedAddedResource = null; clearFocus = true; } };
                }
                GUILayout.EndHorizontal(); DrawAddedResourceInput(name, row, false); DrawAddedResourceInput(name, row, true);
                GUILayout.EndVertical(); GUILayout.Space(8f);
            }
        }
        /// <summary>
        /// One text field of an added-resource card, named with the card name and ".amount" or
        /// ".capacity". Any change marks the row dirty. On Repaint the focused field's screen rect
        /// is stored for the outside-click test.
        /// </summary>
        private void DrawAddedResourceInput(string name, AddedResourceDraft row, bool amount)
        {
            GUILayout.BeginHorizontal(); Ui.Label(amount ? "현재량" : "최대 용량", GUILayout.Width(72f));
            string control = AddedFocusPrefix + name + (amount ? ".amount" : ".capacity");
            GUI.SetNextControlName(control);
            string raw = amount ? row.amount : row.capacity;
            string value = GUILayout.TextField(raw, GUILayout.MinWidth(42f), GUILayout.ExpandWidth(true));
            if (value != raw) { if (amount) row.amount = value; else row.capacity = value; row.dirty = true; }
            // Screen coordinates are used so Input.mousePosition can be compared directly.
            if (Event.current.type == EventType.Repaint && GUI.GetNameOfFocusedControl() == control) { focusedAddedResource = name; Rect last = GUILayoutUtility.GetLastRect(); Vector2 min = GUIUtility.GUIToScreenPoint(new Vector2(last.x, last.y)), max = GUIUtility.GUIToScreenPoint(new Vector2(last.xMax, last.yMax)); focusedAddedResourceRect = new Rect(min.x, min.y, Mathf.Max(0f, max.x - min.x), Mathf.Max(0f, max.y - min.y)); }
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Draws one card per supported module. Decouplers show only ejection force. Parachutes and
        /// reaction wheels get enable toggles stored as "True"/"False" drafts keyed by instance id,
        /// and the first engine module gets the engine toggle. Other fields are shown only for
        /// simple types, when visible in the editor or listed in extraFields, and when they have an
        /// entry in the name table.
        /// </summary>
        private void DrawModuleCards()
        {
            ModuleEngines primaryEngine = chosen.Modules.OfType<ModuleEngines>().FirstOrDefault();
            foreach (PartModule module in chosen.Modules)
            {
                if (!PropertyOverrides.Supported(module)) continue;
                GUILayout.BeginVertical(DarkTheme.ListStyle);
                try
                {
                    // The continue leaves the try block, and finally still closes the card's
                    // vertical group.
                    if (module is ModuleDecouple || module is ModuleAnchoredDecoupler)
                    {
                        GrayHeading("디커플러");
                        BaseField ejectionForce = module.Fields["ejectionForcePercent"];
                        if (ejectionForce != null) DrawField(module, ejectionForce, ejectionForce.GetValue(module));
                        continue;
                    }
                    ModuleParachute parachute = module as ModuleParachute;
                    if (parachute != null)
                    {
                        GrayHeading("낙하산"); string key = "parachute:" + parachute.GetInstanceID();
                        // The draft holds bool.ToString(), "True" or "False", which bool.Parse
                        // reads back.
                        if (!drafts.ContainsKey(key)) drafts[key] = (parachute.isEnabled && parachute.stagingEnabled).ToString();
                        bool old = bool.Parse(drafts[key]), shown = Ui.Toggle(old, "낙하산 활성화");
                        if (shown != old) { drafts[key] = shown.ToString(); dirty.Add(key); basicToggleChanged = true; }
                        continue;
                    }
                    ModuleReactionWheel wheel = module as ModuleReactionWheel;
                    if (wheel != null)
                    {
                        GrayHeading("리액션휠"); DrawField(wheel, wheel.Fields["authorityLimiter"], wheel.authorityLimiter); string key = "wheel:" + wheel.GetInstanceID();
                        if (!drafts.ContainsKey(key)) drafts[key] = (wheel.State == ModuleReactionWheel.WheelState.Active).ToString();
                        bool old = bool.Parse(drafts[key]), shown = Ui.Toggle(old, "리액션휠 활성화");
                        if (shown != old) { drafts[key] = shown.ToString(); dirty.Add(key); basicToggleChanged = true; }
                        continue;
                    }
                    GrayHeading(Korean(module.moduleName));
                    if (module == primaryEngine)
                    {
                        // Only the first engine module gets the toggle, so a part with two engine
                        // modules shows it once.
                        if (!drafts.ContainsKey("engine:enabled")) drafts["engine:enabled"] = PropertyOverrides.IsEngineEnabled(chosen).ToString();
                        bool old = bool.Parse(drafts["engine:enabled"]), shown = Ui.Toggle(old, "엔진 활성화");
                        if (shown != old) { drafts["engine:enabled"] = shown.ToString(); dirty.Add("engine:enabled"); basicToggleChanged = true; }
                    }
                    foreach (BaseField field in module.Fields)
                    {
                        // A field whose read throws is skipped.
                        object value; try { value = field.GetValue(module); } catch { continue; }
                        if (value == null) continue;
                        Type type = value.GetType();
                        // Strings are allowed only for editor-visible fields of the firework
                        // module.
                        if (!(type == typeof(bool) || type == typeof(float) || type == typeof(double) || type == typeof(int) || type == typeof(Vector2) ||
                            (module.GetType().Name == "ModulePartFirework" && type == typeof(string) && field.guiActiveEditor))) continue;
                        // Fields hidden in the editor appear only when extraFields lists them.
                        if (!field.guiActiveEditor && !extraFields.Contains(field.name)) continue;
                        // The name table doubles as a whitelist: a field without a display name is
                        // not shown.
                        if (!korean.ContainsKey(field.name)) continue;
                        DrawField(module, field, value);
                    }
                }
                finally { GUILayout.EndVertical(); GUILayout.Space(8f); }
            }
        }
        private bool visible { get { return popup.Visible; } }
        /// <summary>
        /// True while the chosen part belongs to the editor's current ship object. The part must be
        /// in its parts list, or be, or sit under, the part held on the cursor, so a picked-up part
        /// still counts.
        /// </summary>
        private bool CurrentPart
        {
            get
            {
                // Any change of ship object, such as a reload, ends the binding.
                if (chosen == null || EditorLogic.fetch == null || EditorLogic.fetch.ship == null || EditorLogic.fetch.ship != ownerShip) return false;
                Part selected = EditorLogic.SelectedPart;
                return ownerShip.parts.Contains(chosen) || (selected != null && (selected == chosen || chosen.transform.IsChildOf(selected.transform)));
            }
        }
        /// <summary>
        /// Display name: table entry first, then prefix fallbacks for robotic and wheel modules,
        /// else the name unchanged.
        /// </summary>
        private static string Korean(string name)
        {
            string value; if (korean.TryGetValue(name, out value)) return value;
            if (name.StartsWith("ModuleRobotic", StringComparison.Ordinal)) return "로보틱스";
            if (name.StartsWith("ModuleWheel", StringComparison.Ordinal)) return "바퀴 설정";
            return name;
        }
        internal static string DisplayPropertyName(string name) { return L10n.Text(Korean(name ?? "")); }
        /// <summary>
        /// Installs the editing hooks, then reopens the popup only when a part is already chosen.
        /// </summary>
        public void Open()
        {
            PropertyOverrides.Install(); ResourceEditorSafety.Install();
            if (chosen != null) popup.Open(Time.frameCount);
        }
        public void OpenForPart(Part part) { OpenForPart(part, false); }
        /// <summary>
        /// Opens the window for a part on the current ship. From the mass label it forces
        /// standalone mode, and a repeat click on the shown part only switches to the first tab.
        /// Otherwise a standalone window just retargets, and the context popup opens left of the
        /// cursor when it may retarget.
        /// </summary>
        internal void OpenForPart(Part part, bool fromMassLabel)
        {
            if (part == null || EditorLogic.fetch == null || EditorLogic.fetch.ship == null || !EditorLogic.fetch.ship.parts.Contains(part)) return;
            if (fromMassLabel)
            {
                if (CraftTextDialogVisible) return;
                // Repeat clicks on the same part do not reload it, so unsaved drafts survive.
                if (standalone && visible && chosen == part) { if (propertyTab != 0) pendingPropertyTab = 0; return; }
                if (picking) CancelSelection();
                standalone = true;
                PropertyOverrides.Install(); ResourceEditorSafety.Install();
                LoadPropertyTarget(part); StopPicking(); popup.Open(Time.frameCount);
                return;
            }
            // An open standalone window only switches parts and does not move.
            if (standalone && visible) { LoadPropertyTarget(part); StopPicking(); return; }
            // The popup decides whether it may move to another part, e.g. while pinned.
            if (!popup.CanRetarget) return;
            PropertyOverrides.Install(); ResourceEditorSafety.Install();
            LoadPropertyTarget(part); StopPicking(); popup.Open(Time.frameCount);
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Placed left of the cursor and kept on screen, e.g. mouse x 800 and width 585 gives x
            // 195.
            window.x = Mathf.Clamp(mouse.x - window.width - 20f, 8f, Mathf.Max(8f, Screen.width - window.width - 8f));
            window.y = Mathf.Clamp(mouse.y, 8f, Mathf.Max(8f, Screen.height - window.height - 8f));
        }
        public void DismissUnpinned() { if (!popup.Pinned) Close(); }
        /// <summary>
        /// Clears every kind of state: cards, popup, standalone flag, queued delegates, target,
        /// drafts, text editor, picking and the window lock.
        /// </summary>
        private void Close()
        {
            ResetPropertyCards(); popup.Close(); standalone = false;
            // Dropping the queued delegates means no deferred write runs after closing.
            pendingLayout = pendingOperation = null; clearFocus = true;
            chosen = null; ownerShip = null;
            drafts.Clear(); dirty.Clear(); bindings.Clear(); queued.Clear();
            ResetCraftTextEditor(); StopPicking();
            InputLockManager.RemoveControlLock(WindowLock);
        }
        /// <summary>
        /// With the UI hidden the window lock is released and nothing is drawn. Otherwise the
        /// window is sized and kept on screen, drawn disabled while a dialog shows, and followed by
        /// the picker and the dialog. The window lock is held while the mouse is over it or a
        /// dialog is open.
        /// </summary>
        private void OnGUI()
        {
            if (EditorUiVisibility.Hidden)
            {
                InputLockManager.RemoveControlLock(WindowLock);
                return;
            }
            if (picking) EditorNoticeOverlay.DrawPartSelection();
            if (!visible) return;
            GUI.skin = HighLogic.Skin;
            // Width and height shrink to the screen minus 24, e.g. a 500 px wide screen gives 476,
            // but never below 250 by 160.
            window.width = Mathf.Min(PropertyWidth, Mathf.Max(250f, Screen.width - 24f));
            window.height = Mathf.Min(PropertyHeight, Mathf.Max(160f, Screen.height - 24f));
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
            bool enabled = GUI.enabled;
            // The main window is disabled under a dialog; finally restores the caller's
            // GUI.enabled.
            GUI.enabled = enabled && !CraftTextDialogVisible;
            try
            {
                window = Ui.FixedWindow(GetInstanceID(), window, Draw, "부품 속성");
            }
            finally { GUI.enabled = enabled; }
            DrawResourcePickerWindow();
            DrawCraftTextDialog();
            // The lock keeps editor input from acting through the window.
            if (visible && (ContainsMouse() || CraftTextDialogVisible)) InputLockManager.SetControlLock(WindowLockTypes, WindowLock);
            else InputLockManager.RemoveControlLock(WindowLock);
        }
        private void Draw(int id) { DrawPropertyShell(id); }
        /// <summary>
        /// Draws one module field as a toggle or text box. The key is the module's instance id plus
        /// the field name, and the binding is refreshed every draw for ApplyAll. The draft is read
        /// from the live value only when absent, so typed text is kept across frames.
        /// </summary>
        private void DrawField(PartModule module, BaseField field, object value)
        {
            string label = field.name == "ejectionForcePercent" ? L10n.Text("디커플러 강도")
                : module is ModuleReactionWheel && field.name == "authorityLimiter" ? L10n.Text("리액션휠 강도 [%]")
                : Korean(field.name);
            // Example key: a module with instance id -1234 and field thrustPercentage gives
            // "-1234:thrustPercentage".
            string key = module.GetInstanceID() + ":" + field.name;
            bindings[key] = Tuple.Create(module, field);
            // PropertyOverrides.Format turns the live value into the draft's text.
            if (!drafts.ContainsKey(key)) drafts[key] = PropertyOverrides.Format(value);
            GUILayout.BeginHorizontal(); Ui.Label(label, GUILayout.Width(PropertyLabelWidth));
            string current = drafts[key];
            if (value is bool)
            {
                bool old = bool.Parse(current); drafts[key] = Ui.Toggle(old, old ? "켜짐" : "꺼짐").ToString();
            }
            else drafts[key] = TextField(key, current, GUILayout.Width(PropertyValueWidth));
            // Any change marks the key dirty; a bool change also counts as a toggle for
            // auto-commit.
            if (drafts[key] != current)
            {
                dirty.Add(key);
                if (value is bool) basicToggleChanged = true;
            }
            GUILayout.EndHorizontal();
        }
        private void DrawAddedProperties()
        {
            DrawAddedResourceCards();
        }
        private void GrayHeading(string label)
        {
            GUIStyle style = new GUIStyle(GUI.skin.label); style.normal.textColor = new Color(.78f, .78f, .78f, 1f);
            GUILayout.Label(L10n.Text(label), style);
        }
        /// <summary>
        /// Shows amount and capacity for resources the prefab defines; added resources go to the
        /// second tab. Both drafts are refreshed from the part until the "resource:" key is dirty,
        /// since that one key stands for both values.
        /// </summary>
        private void DrawResources()
        {
            PartResource[] resources = chosen.Resources.Cast<PartResource>().ToArray();
            HashSet<string> original = chosen.partInfo == null || chosen.partInfo.partPrefab == null
                ? new HashSet<string>() : new HashSet<string>(chosen.partInfo.partPrefab.Resources.Cast<PartResource>().Select(r => r.resourceName));
            // Nothing, not even the heading, is drawn when the part has no prefab resources.
            if (!resources.Any(resource => original.Contains(resource.resourceName))) return;
            GrayHeading("연료 / 자원"); GUILayout.Space(6f);
            foreach (PartResource resource in resources)
            {
                if (!original.Contains(resource.resourceName)) continue;
                string draftKey = "resource:" + resource.resourceName, capacityKey = "resourceCapacity:" + resource.resourceName;
                // Typed values survive only once the resource is dirty; otherwise live values
                // overwrite the drafts every draw.
                if (!drafts.ContainsKey(draftKey) || !dirty.Contains(draftKey)) drafts[draftKey] = PropertyOverrides.Format(resource.amount);
                // The capacity draft follows the "resource:" dirty key too, not a key of its own.
                if (!drafts.ContainsKey(capacityKey) || !dirty.Contains(draftKey)) drafts[capacityKey] = PropertyOverrides.Format(resource.maxAmount);
                GUILayout.BeginVertical(DarkTheme.ListStyle); Ui.Label(Korean(resource.resourceName));
                DrawResourceValue("최대 용량", capacityKey, draftKey);
                DrawResourceValue("현재량", draftKey, draftKey);
                GUILayout.EndVertical(); GUILayout.Space(8f);
            }
        }
        /// <summary>
        /// The draft key and dirty key can differ, so editing capacity marks the "resource:" key.
        /// </summary>
        private void DrawResourceValue(string label, string draftKey, string dirtyKey)
        {
            GUILayout.BeginHorizontal(); Ui.Label(label, GUILayout.Width(PropertyLabelWidth));
            string current = drafts[draftKey];
            drafts[draftKey] = TextField(draftKey, current);
            if (drafts[draftKey] != current) dirty.Add(dirtyKey);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Names the control with the window's prefix so focus clearing and Enter handling can find
        /// it, then remembers it if focused.
        /// </summary>
        private string TextField(string key, string value, params GUILayoutOption[] options)
        {
            string name = FocusPrefix + key; GUI.SetNextControlName(name);
            string result = GUILayout.TextField(value, options);
            // The rect is recorded only when this field holds focus on Repaint.
            RememberBasicInput(name, GUILayoutUtility.GetLastRect());
            return result;
        }

        private void QueueApply(bool dismiss = true) { QueueBasicAutoCommit(dismiss); }
        /// <summary>
        /// Closes the context popup when the same part is clicked again. Returns false in the same
        /// frame the popup opened, so the opening click does not close it again.
        /// </summary>
        public bool DismissSameTarget(Part part)
        {
            // Standalone, hidden or pinned windows and other parts are left alone.
            if (standalone || !visible || popup.Pinned || chosen != part || Time.frameCount <= popup.OpenedFrame) return false;
            EditorUiInput.RememberContextDismissal(part);
            Close(); return true;
        }
        /// <summary>
        /// Writes every dirty draft and queued operation to the chosen part and, with symmetry, its
        /// counterparts. All values are parsed and all modules resolved into a list of edits before
        /// any edit runs, so bad input aborts with nothing written. The list then runs inside
        /// Change, and on success all drafts are cleared.
        /// </summary>
        private bool ApplyAll()
        {
            if (!CurrentPart) { message = "먼저 부품을 선택하세요."; return false; }
            if (!ownerShip.parts.Contains(chosen)) { message = "들고 있는 파츠를 내려놓은 뒤 실행하세요."; return false; }
            // With nothing to write, the result counts as success and the message is cleared.
            if (dirty.Count == 0 && queued.Count == 0) { message = ""; return true; }
            try
            {
                List<Action> edits = new List<Action>();
                foreach (Part target in PropertyOverrides.EditTargets(chosen, applySymmetry))
                {
                    // gimbalRange is ordered first; its value is copied to the axis fields, and
                    // separately edited axis values then overwrite that copy.
                    foreach (string key in dirty.OrderBy(k => bindings.ContainsKey(k) && bindings[k].Item2.name == "gimbalRange" ? 0 : 1))
                    {
                        // The engine toggle is handled after the loop; the other key is skipped
                        // here.
                        if (key == "engine:enabled" || key == "fuel:disabled") continue;
                        if (key.StartsWith("parachute:", StringComparison.Ordinal))
                        {
                            // The module is found on the chosen part by instance id, then mapped
                            // to the same module on the target.
                            ModuleParachute parachute = chosen.Modules.OfType<ModuleParachute>().First(p => "parachute:" + p.GetInstanceID() == key);
                            ModuleParachute actual = (ModuleParachute)CorrespondingModule(target, parachute); bool active = bool.Parse(drafts[key]);
                            edits.Add(() => PropertyOverrides.SetParachuteEnabled(actual, active)); continue;
                        }
                        if (key.StartsWith("wheel:", StringComparison.Ordinal))
                        {
                            ModuleReactionWheel wheel = chosen.Modules.OfType<ModuleReactionWheel>().First(w => "wheel:" + w.GetInstanceID() == key);
                            ModuleReactionWheel actual = (ModuleReactionWheel)CorrespondingModule(target, wheel); bool active = bool.Parse(drafts[key]);
                            edits.Add(() => actual.State = active ? ModuleReactionWheel.WheelState.Active : ModuleReactionWheel.WheelState.Disabled); continue;
                        }
                        if (key.StartsWith("added:", StringComparison.Ordinal))
                        {
                            string name = key.Substring(6); double capacity, amount;
                            // Checks capacity and amount together with the validity rule before
                            // queuing the write.
                            if (!PropertyOverrides.TryNumber(drafts["capacity:" + name], out capacity) || !PropertyOverrides.TryNumber(drafts["amount:" + name], out amount) || !PropertyOverrides.ValidResourceAmounts(capacity, amount)) throw new FormatException("최대 용량과 현재량은 유한한 숫자로, 현재량은 최대 용량 이하로 입력하세요.");
                            edits.Add(() => PropertyOverrides.SetResourceAmounts(target, name, capacity, amount)); continue;
                        }
                        if (key.StartsWith("resource:", StringComparison.Ordinal))
                        {
                            string name = key.Substring("resource:".Length); double amount, capacity;
                            if (!PropertyOverrides.TryNumber(drafts[key], out amount) || !PropertyOverrides.TryNumber(drafts["resourceCapacity:" + name], out capacity) || !PropertyOverrides.ValidResourceAmount(capacity, amount)) throw new FormatException("최대 용량과 현재량은 유한한 숫자로, 현재량은 최대 용량 이하로 입력하세요.");
                            edits.Add(() => PropertyOverrides.SetResourceAmounts(target, name, capacity, amount)); continue;
                        }
                        // Module field keys use the stored binding, looked up again on the target
                        // by module and field name.
                        Tuple<PartModule, BaseField> binding = bindings[key]; PartModule module = CorrespondingModule(target, binding.Item1);
                        BaseField field = module.Fields[binding.Item2.name];
                        // The draft is parsed to the type of the field's current value on the
                        // target.
                        object value = PropertyOverrides.ParseValue(drafts[key], field.GetValue(module).GetType());
                        // Ejection force below zero is rejected before anything is written.
                        if (field.name == "ejectionForcePercent" && Convert.ToDouble(value) < 0d)
                            throw new FormatException(L10n.Text("디커플러 강도는 0 이상으로 입력하세요."));
                        edits.Add(() => { PropertyOverrides.SetField(module, field, value);
                            // Only the axis fields that exist on the module receive the copied
                            // value.
                            if (field.name == "gimbalRange") foreach (string axis in new[] { "gimbalRangeXP", "gimbalRangeXN", "gimbalRangeYP", "gimbalRangeYN" }) if (module.Fields[axis] != null) PropertyOverrides.SetField(module, module.Fields[axis], value); });
                    }
                    // Each queued operation is wrapped to run on this target.
                    foreach (Action<Part> operation in queued.Values) { Action<Part> execute = operation; edits.Add(() => execute(target)); }
                    // The engine toggle goes to the target's first engine module.
                    if (dirty.Contains("engine:enabled")) { bool enabled = bool.Parse(drafts["engine:enabled"]); ModuleEngines engine = target.Modules.OfType<ModuleEngines>().First(); edits.Add(() => PropertyOverrides.SetEngineEnabled(engine, enabled)); }
                }
                // Drafts are cleared only when Change reports success.
                if (Change(() => { foreach (Action edit in edits) edit(); })) { dirty.Clear(); queued.Clear(); drafts.Clear(); bindings.Clear(); message = ""; return true; }
            }
            catch (Exception error) { message = "적용 전 입력값을 확인하세요: " + error.Message; }
            return false;
        }
        /// <summary>
        /// Maps a module on the chosen part to the module at the same position among same-named
        /// modules on the target. Example: with modules [engine, gimbal, engine] and the second
        /// engine selected, the ordinal is 1, so the target's second engine is used.
        /// </summary>
        private PartModule CorrespondingModule(Part target, PartModule selected)
        {
            if (target == chosen) return selected;
            // Counts same-named modules that come before the selected one.
            int ordinal = chosen.Modules.Cast<PartModule>().TakeWhile(item => !ReferenceEquals(item, selected)).Count(item => item.moduleName == selected.moduleName);
            PartModule module = target.Modules.Cast<PartModule>().Where(item => item.moduleName == selected.moduleName).Skip(ordinal).FirstOrDefault();
            if (module == null) throw new InvalidOperationException("대칭 부품에 같은 모듈이 없습니다.");
            return module;
        }
        /// <summary>
        /// Runs one property edit with rollback. It checks readiness, captures a snapshot of the
        /// targets, saves a backup file and calls the editor's SetBackup. It then applies the edit,
        /// rebuilds resource windows, fires ship-modified and calls SetBackup again. Snapshot
        /// currency is checked between steps, and a failure after the edit started tries to restore
        /// the snapshot.
        /// </summary>
        private bool Change(Action apply)
        {
            // A held part cannot be edited; it must be placed first.
            if (!CurrentPart || !ownerShip.parts.Contains(chosen)) { message = "들고 있는 파츠를 내려놓은 뒤 실행하세요."; return false; }
            // Both editing hooks installed by Open must report ready.
            if (!PropertyOverrides.Ready || !ResourceEditorSafety.Ready) { message = "속성 저장 기능이 준비되지 않았습니다."; return false; }
            PropertyOverrides.EditSnapshot snapshot = null; bool started = false;
            try
            {
                EditorLogic editor = EditorLogic.fetch; ShipConstruct ship = ownerShip; Part[] targets = PropertyOverrides.EditTargets(chosen, applySymmetry);
                // The snapshot covers the same targets the edit will touch.
                snapshot = PropertyOverrides.CaptureEdit(ship, targets, false);
                // The backup file exists before any change, so its path can be shown if restore
                // fails.
                CraftBackup.Save(ship, "BeforePartPropertyEdit");
                editor.SetBackup();
                // Each IsCurrent check stops the edit when its targets no longer match the
                // snapshot.
                if (!snapshot.IsCurrent) throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");
                started = true; apply();
                if (!snapshot.IsCurrent) throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");
                // Resource windows are rebuilt for every target so they show the new values.
                foreach (Part target in targets) PropertyOverrides.RebuildResourceWindow(target);
                GameEvents.onEditorShipModified.Fire(ship);
                if (!snapshot.IsCurrent) throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");
                editor.SetBackup();
                PropertyOverrides.RefreshEngineStage(chosen);
                if (!snapshot.IsCurrent) throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");
                message = "전체 변경을 적용했습니다. 기체를 저장하면 변경 사항이 유지됩니다."; return true;
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                // A failure before apply began changed nothing, so only a message is set.
                if (!started || snapshot == null) { message = "적용 실패: " + error.Message; return false; }
                // On a successful restore the editor backup is refreshed if the snapshot is still
                // current. Otherwise the message carries the backup path.
                if (snapshot.TryRestore(out string backup))
                {
                    try { if (snapshot.IsCurrent) EditorLogic.fetch.SetBackup(); }
                    catch (Exception restoreError) { Debug.LogException(restoreError); }
                    message = "적용 실패로 변경 사항을 복구했습니다: " + error.Message;
                }
                else message = "일부 변경을 복구하지 못했습니다. SaveFile/Backup_Craft의 적용 전 백업을 사용하세요: " + backup + " / " + error.Message;
                return false;
            }
        }
        private void OnDestroy()
        {
            Close();
        }

        /// <summary>
        /// Returns the draft row for an added resource, creating it from live values, or 100 and
        /// 100 when the resource is absent. The observed fields remember the last live values seen.
        /// A clean row whose live values changed, for example in the game's resource window, takes
        /// the new values, while a dirty row keeps its typed text.
        /// </summary>
        private PartPropertyEditor.AddedResourceDraft GetAddedResourceDraft(string name, PartResource live)
        {
            AddedResourceDraft row;
            if (!addedResourceDrafts.TryGetValue(name, out row))
            {
                // Recalculate defaults only for a fresh row. After the user is
                // editing (and especially while Apply is queued), the Attributes
                // tab must keep its typed text and Repaint must not consume the
                // only chance to detect an external Resource-window change.
                row = new AddedResourceDraft { capacity = PropertyOverrides.Format(live == null ? 100d : live.maxAmount), amount = PropertyOverrides.Format(live == null ? 100d : live.amount) };
                addedResourceDrafts.Add(name, row);
            }
            // A row is refreshed only once a live value has been observed at least once.
            if (live != null)
            {
                // Floating values are compared exactly, so any change at all refreshes a clean
                // row.
                if (!row.dirty && row.observed && (row.observedCapacity != live.maxAmount || row.observedAmount != live.amount))
                {
                    row.capacity = PropertyOverrides.Format(live.maxAmount); row.amount = PropertyOverrides.Format(live.amount);
                }
                // The live values are recorded on every call, dirty or not.
                row.observedCapacity = live.maxAmount; row.observedAmount = live.amount; row.observed = true;
            }
            return row;
        }

        /// <summary>
        /// Increments the generation so queued added-resource delegates from before fail
        /// AddedResourceTargetCurrent.
        /// </summary>
        private void ResetAddedResourceEdits()
        {
            addedResourceGeneration++;
            addedResourceDrafts.Clear(); addedResourceCommits.Clear(); addedResourceRemovals.Clear();
        }

        /// <summary>
        /// Valid only in the editor scene with the same generation, part, ship, editor, root and
        /// symmetry setting, and with the part still on the ship and current.
        /// </summary>
        private bool AddedResourceTargetCurrent(Part target, ShipConstruct ship, EditorLogic editor, Part root, int generation, bool symmetry)
        {
            return HighLogic.LoadedSceneIsEditor && generation == addedResourceGeneration && ReferenceEquals(chosen, target) && ReferenceEquals(ownerShip, ship) && ReferenceEquals(EditorLogic.fetch, editor) && editor != null && ReferenceEquals(editor.ship, ship) && EditorLogic.RootPart == root && ship != null && ship.parts.Contains(target) && CurrentPart && applySymmetry == symmetry;
        }

        /// <summary>
        /// First resource of that name on the part, or null.
        /// </summary>
        private PartResource AddedLiveResource(Part target, string name)
        {
            return target.Resources.Cast<PartResource>().FirstOrDefault(resource => resource.resourceName == name);
        }
        /// <summary>
        /// Throws inside Change so a target change halfway through a multi-part edit ends in a
        /// restore.
        /// </summary>
        private void RequireAddedResourceTarget(Part target, ShipConstruct ship, EditorLogic editor, Part root, int generation, bool symmetry)
        {
            if (!AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry)) throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");
        }

        /// <summary>
        /// Queues a save of one dirty added-resource card. Returns false only for input that is not
        /// finite or has amount over capacity. A save already pending for the name just takes the
        /// new strings. The delegate writes only when still the latest commit and the target is
        /// current, and skips Change when the part already holds the values.
        /// </summary>
        private bool QueueAddedResourceSave(string name)
        {
            AddedResourceDraft row;
            AddedResourceCommit commit;
            // A pending removal makes the save pointless, so it counts as done.
            if (addedResourceRemovals.ContainsKey(name)) return true;
            // A missing or clean row has nothing to save.
            if (!addedResourceDrafts.TryGetValue(name, out row) || !row.dirty) return true;
            double capacity, amount;
            if (!PropertyOverrides.TryNumber(row.capacity, out capacity) || !PropertyOverrides.TryNumber(row.amount, out amount) || !PropertyOverrides.ValidResourceAmounts(capacity, amount)) { message = "최대 용량과 현재량은 유한한 숫자로, 현재량은 최대 용량 이하로 입력하세요."; return false; }
            // Updating the pending commit means the later text is the one written.
            if (addedResourceCommits.TryGetValue(name, out commit)) { commit.capacity = row.capacity; commit.amount = row.amount; return true; }
            commit = new AddedResourceCommit { row = row, capacity = row.capacity, amount = row.amount };
            addedResourceCommits.Add(name, commit);
            // The target context is captured now and compared when the delegate runs.
            Part target = chosen; ShipConstruct ship = ownerShip; EditorLogic editor = EditorLogic.fetch; Part root = EditorLogic.RootPart; int generation = addedResourceGeneration; bool symmetry = applySymmetry;
            pendingOperation += () =>
            {
                // A newer commit or a removal replaced this one, so it does nothing.
                AddedResourceCommit latest; if (!addedResourceCommits.TryGetValue(name, out latest) || !ReferenceEquals(latest, commit)) return;
                addedResourceCommits.Remove(name);
                // The commit is already removed, so a target change drops it silently.
                if (!AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry)) return;
                double newCapacity, newAmount;
                if (!PropertyOverrides.TryNumber(commit.capacity, out newCapacity) || !PropertyOverrides.TryNumber(commit.amount, out newAmount) || !PropertyOverrides.ValidResourceAmounts(newCapacity, newAmount)) { message = "최대 용량과 현재량은 유한한 숫자로, 현재량은 최대 용량 이하로 입력하세요."; return; }
                Part[] targets = PropertyOverrides.EditTargets(target, symmetry);
                // True when every target already holds exactly these values, which avoids a backup
                // and an undo step.
                bool alreadyCurrent = targets.All(part => { PartResource live = AddedLiveResource(part, name); return live != null && live.maxAmount == newCapacity && live.amount == newAmount; });
                // The target is rechecked around each write, so a change mid-loop throws and
                // Change restores.
                bool saved = alreadyCurrent || Change(() => { foreach (Part part in targets) { RequireAddedResourceTarget(target, ship, editor, root, generation, symmetry); PropertyOverrides.SetResourceAmounts(part, name, newCapacity, newAmount); RequireAddedResourceTarget(target, ship, editor, root, generation, symmetry); } });
                if (!saved || !AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry)) return;
                // The row turns clean only if its text was not edited after queuing, e.g. a commit
                // of "200" while the field now reads "250" stays dirty.
                if (row.capacity == commit.capacity && row.amount == commit.amount) row.dirty = false;
                row.observed = true; row.observedCapacity = newCapacity; row.observedAmount = newAmount;
                // The message is cleared only when nothing had to be written, since Change sets
                // its own message.
                if (alreadyCurrent) message = "";
            };
            return true;
        }

        /// <summary>
        /// Creates the draft row for a picked resource at once. If the part lacks the resource, it
        /// queues an add of 100 and 100 to every target. On failure the row is marked dirty so a
        /// later confirm retries it; on success the row is re-read from the live resource.
        /// </summary>
        private void QueueAddedResourceAdd(string name)
        {
            if (String.IsNullOrEmpty(name) || !CurrentPart || addedResourceRemovals.ContainsKey(name)) return;
            // The draft row is created before the early return, so a card already on the part
            // still gets one.
            PartResource originalLive = AddedLiveResource(chosen, name); GetAddedResourceDraft(name, originalLive);
            // A resource already on the part needs no add.
            if (originalLive != null) return;
            Part target = chosen; ShipConstruct ship = ownerShip; EditorLogic editor = EditorLogic.fetch; Part root = EditorLogic.RootPart; int generation = addedResourceGeneration; bool symmetry = applySymmetry;
            pendingOperation += () =>
            {
                if (!AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry) || AddedLiveResource(target, name) != null) return;
                Part[] targets = PropertyOverrides.EditTargets(target, symmetry);
                // Each target gets the resource only if it lacks it, so counterparts that already
                // have it keep their values.
                if (!Change(() => { foreach (Part part in targets) { RequireAddedResourceTarget(target, ship, editor, root, generation, symmetry); if (AddedLiveResource(part, name) == null) PropertyOverrides.SetResourceAmounts(part, name, 100d, 100d); RequireAddedResourceTarget(target, ship, editor, root, generation, symmetry); } }))
                { AddedResourceDraft row; if (AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry) && addedResourceDrafts.TryGetValue(name, out row)) row.dirty = true; return; }
                // Re-reading records the new live values as observed.
                if (AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry)) GetAddedResourceDraft(name, AddedLiveResource(target, name));
            };
        }

        /// <summary>
        /// Queues removal of an added resource from every target. Each request gets its own token
        /// object, and only the delegate holding the current token runs. Finally removes the token
        /// so a later removal can be queued.
        /// </summary>
        private void QueueAddedResourceRemove(string name)
        {
            if (String.IsNullOrEmpty(name) || !CurrentPart || addedResourceRemovals.ContainsKey(name)) return;
            // A pending save for the name is dropped so it cannot restore the resource.
            object deletion = new object(); addedResourceRemovals.Add(name, deletion); addedResourceCommits.Remove(name);
            Part target = chosen; ShipConstruct ship = ownerShip; EditorLogic editor = EditorLogic.fetch; Part root = EditorLogic.RootPart; int generation = addedResourceGeneration; bool symmetry = applySymmetry;
            pendingOperation += () =>
            {
                // A removal queued later under the same name replaces this one.
                object latest; if (!addedResourceRemovals.TryGetValue(name, out latest) || !ReferenceEquals(latest, deletion)) return;
                try
                {
                    if (!AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry)) return;
                    Part[] targets = PropertyOverrides.EditTargets(target, symmetry);
                    // When no target has the resource, nothing is written.
                    bool removed = targets.All(part => AddedLiveResource(part, name) == null);
                    bool saved = removed || Change(() => { foreach (Part part in targets) { RequireAddedResourceTarget(target, ship, editor, root, generation, symmetry); PropertyOverrides.RemoveResource(part, name); RequireAddedResourceTarget(target, ship, editor, root, generation, symmetry); } });
                    if (saved && AddedResourceTargetCurrent(target, ship, editor, root, generation, symmetry)) addedResourceDrafts.Remove(name);
                }
                finally { if (addedResourceRemovals.TryGetValue(name, out latest) && ReferenceEquals(latest, deletion)) addedResourceRemovals.Remove(name); }
            };
        }

        /// <summary>
        /// Also true after a pick while the button is still held and the pick lock waits for
        /// release.
        /// </summary>
        public bool SelectionActive { get { return picking || releasePickLock; } }
        /// <summary>
        /// Starts part picking in the editor scene after installing the editing hooks.
        /// </summary>
        public void OpenStandalone()
        {
            if (!HighLogic.LoadedSceneIsEditor) return;
            PropertyOverrides.Install(); ResourceEditorSafety.Install(); BeginStandalonePicking();
        }
        /// <summary>
        /// Binds the window to a part on the editor's current ship. Text state survives only for
        /// the same part on the same ship, otherwise it is reset. Card state, drafts and both
        /// delegate queues are always cleared.
        /// </summary>
        private void LoadPropertyTarget(Part part)
        {
            // For the same part on the same ship only focus is dropped, so unapplied text stays.
            if (chosen != part || !ReferenceEquals(ownerShip, (EditorLogic.fetch == null ? null : EditorLogic.fetch.ship))) ResetCraftTextEditor();
            else SetCraftTextFocus(false);
            ResetPropertyCards(); chosen = part; ownerShip = EditorLogic.fetch == null ? null : EditorLogic.fetch.ship;
            // Queued delegates for the previous target are discarded.
            pendingLayout = pendingOperation = null;
            drafts.Clear(); dirty.Clear(); bindings.Clear(); queued.Clear();
            scroll = Vector2.zero; message = ""; clearFocus = true;
        }
        /// <summary>
        /// Starts choosing a part by clicking in the scene. It refuses while a part is held or the
        /// ship is empty, and stops when the ruler cannot cancel its placement. Other tools'
        /// selection modes are cancelled. Whether the window was visible is remembered so a cancel
        /// can reopen it.
        /// </summary>
        private void BeginStandalonePicking()
        {
            if (EditorLogic.SelectedPart != null) { message = "들고 있는 파츠를 내려놓은 뒤 실행하세요."; return; }
            EditorLogic editor = EditorLogic.fetch;
            if (editor == null || editor.ship == null || editor.ship.parts.Count == 0) return;
            RulerController ruler = GetComponent<RulerController>();
            // The ruler returning false stops picking from starting.
            if (ruler != null && !ruler.CancelIncompletePlacement()) return;
            ReferenceSliceController slice = GetComponent<ReferenceSliceController>();
            if (slice != null) slice.SetActive(false);
            ReferenceImageController images = GetComponent<ReferenceImageController>();
            if (images != null) images.CancelSelection();
            KalControllerWindow kalWindow = GetComponent<KalControllerWindow>();
            if (kalWindow != null) kalWindow.CancelSelection();
            // Remembered for CancelSelection.
            restoreAfterPicking = visible;
            standalone = true; popup.Close(); SetCraftTextFocus(false);
            InputLockManager.RemoveControlLock(WindowLock); picking = true; message = ""; clearFocus = true;
            // The pick lock keeps editor input from acting on the picking click.
            LockPartPicking();
        }
        /// <summary>
        /// Sets the control lock used while picking; StopPicking removes it.
        /// </summary>
        private void LockPartPicking()
        {
            InputLockManager.SetControlLock(PickLockTypes, PickLock);
        }
        /// <summary>
        /// Ends picking. The window reopens when it was open before and the part is still current;
        /// otherwise it closes.
        /// </summary>
        public void CancelSelection()
        {
            if (!picking) return;
            StopPicking();
            // Reopening keeps the previous drafts, since nothing was reset.
            if (restoreAfterPicking && CurrentPart) { popup.Open(Time.frameCount); return; }
            Close();
        }
        /// <summary>
        /// While picking, Escape cancels and a left click outside any UI picks. Every hit along the
        /// camera ray is checked nearest first, and the first one belonging to a part on the ship,
        /// other than the helper's own parts, becomes the target.
        /// </summary>
        private void UpdateStandalonePicking()
        {
            if (!picking) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelSelection(); return; }
            if (!Input.GetMouseButtonDown(0) || EditorUiInput.PointerOverUi) return;
            EventSystem eventSystem = EventSystem.current;
            // The event system check catches clicks over Unity UI not covered by the earlier test.
            if (eventSystem != null && eventSystem.IsPointerOverGameObject()) return;
            EditorLogic editor = EditorLogic.fetch;
            if (editor == null || editor.ship == null) return;
            Camera camera = editor.editorCamera != null ? editor.editorCamera : Camera.main;
            if (camera == null) return;
            // RaycastAll is sorted by distance so the nearest suitable part wins over one behind
            // it.
            foreach (RaycastHit hit in Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition), camera.farClipPlane).OrderBy(item => item.distance))
            {
                Part part = hit.collider == null ? null : hit.collider.GetComponentInParent<Part>();
                // Colliders on child objects resolve to the owning part through
                // GetComponentInParent.
                if (part == null || !editor.ship.parts.Contains(part) || PartOriginRules.IsCraftHelperPart(part)) continue;
                // StopPicking(true) keeps the lock until the button is released, so the same click
                // does not reach the editor.
                LoadPropertyTarget(part); StopPicking(true); popup.Open(Time.frameCount);
                EditorUiInput.CaptureCurrentPointerGesture();
                return;
            }
        }
        /// <summary>
        /// Per-frame logic in this order: scene check, pick-lock release, hidden UI, picking,
        /// closing when the target is gone, text status, one queued operation, pointer handling,
        /// then context-popup dismiss or commit.
        /// </summary>
        private void Update()
        {
            // Leaving the editor scene closes and clears everything.
            if (!HighLogic.LoadedSceneIsEditor) { Close(); return; }
            // The pick lock set by a pick is released on the first frame the button is up.
            if (releasePickLock && !Input.GetMouseButton(0)) { releasePickLock = false; InputLockManager.RemoveControlLock(PickLock); }
            // Hidden UI cancels picking and releases text focus.
            if (EditorUiVisibility.Hidden) { CancelSelection(); SetCraftTextFocus(false); return; }
            if (picking) { UpdateStandalonePicking(); return; }
            if (!visible) return;
            if (propertyTab == 2)
            {
                // The text tab stays open when its part survives on a reloaded ship or a recovery
                // path is shown.
                if (!CurrentPart && !CanRetainCraftTextTarget() && !CraftTextRecoveryVisible) { Close(); return; }
                UpdateCraftTextStatus();
            }
            else if (!CurrentPart && !CraftTextDialogVisible) { Close(); return; }
            // Operations wait while a Layout action is pending, so changes made in Layout, such as
            // a tab switch or picker add, land first. The delegate is detached before running so
            // it can queue more.
            if (pendingOperation != null && pendingLayout == null)
            {
                Action operation = pendingOperation; pendingOperation = null; operation(); if (!visible) return;
            }
            bool pickerOpen = resourcePickerVisible;
            UpdatePropertyCardPointer();
            // Standalone mode, an open picker or a dialog skips the context popup rules below.
            if (standalone || pickerOpen || CraftTextDialogVisible) return;
            // On the text tab a short right click outside closes an unpinned popup.
            if (propertyTab == 2) { if (EditorUiInput.ShortRightClick && !ContainsMouse() && !popup.Pinned) Close(); return; }
            if (propertyTab == 1) { if (EditorUiInput.ShortRightClick && !popup.Pinned) Close(); return; }
            // The popup turns pointer input into a dismiss, a commit or nothing.
            ContextPopupRequest request = popup.PointerRequest(Time.frameCount, ContainsMouse(), Input.GetMouseButtonDown(0), EditorUiInput.ShortRightClick);
            if (request == ContextPopupRequest.Dismiss) { EditorUiInput.RememberContextDismissal(chosen); Close(); return; }
            if (request == ContextPopupRequest.Commit)
            {
                // A pinned popup with nothing to apply ignores a commit request.
                if (popup.Pinned && dirty.Count == 0 && queued.Count == 0 && pendingLayout == null) return;
                EditorUiInput.CaptureCurrentPointerGesture(); QueueApply();
            }
        }
        /// <summary>
        /// Reports whether the pointer is over this window or a dialog covers the screen.
        /// </summary>
        public bool PointerOverWindow()
        {
            return CraftTextDialogVisible || (visible && ContainsMouse());
        }
        /// <summary>
        /// Mouse position turned to top-left coordinates and tested against the window and the
        /// picker.
        /// </summary>
        private bool ContainsMouse()
        {
            return window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)) || ResourcePickerContainsMouse();
        }
        /// <summary>
        /// With waitForRelease the pick lock stays until Update sees the button released.
        /// </summary>
        private void StopPicking(bool waitForRelease = false)
        {
            picking = false;
            releasePickLock = waitForRelease;
            if (!waitForRelease) InputLockManager.RemoveControlLock(PickLock);
        }
        /// <summary>
        /// CraftTextFocus and AddedFocusPrefix both begin with FocusPrefix, so all of this window's
        /// controls share that prefix.
        /// </summary>
        private const string CraftTextFocus = "CraftHelper.PartProperty.CraftText";
        private const string CraftTextLock = "CraftHelper.CraftTextKeyboard";
        private const string AddedFocusPrefix = "CraftHelper.PartProperty.Added.";
        /// <summary>
        /// Lock ids for picking and for the window; each is set and removed under the same id.
        /// </summary>
        private const string PickLock = "CraftSettings.PropertyPick";
        private const string WindowLock = "CraftSettings.Properties";
        private const string FocusPrefix = "CraftHelper.PartProperty.";
        /// <summary>
        /// Default size, also the upper bound OnGUI clamps the window to.
        /// </summary>
        private const float PropertyWidth = 585f;
        private const float PropertyHeight = 460f;
        /// <summary>
        /// Control-lock masks passed to InputLockManager for text focus, window hover and picking.
        /// </summary>
        private const ControlTypes CraftTextLockTypes = (ControlTypes)319882983748136957UL;
        private const ControlTypes WindowLockTypes = (ControlTypes)57040923788288UL;
        private const ControlTypes PickLockTypes = (ControlTypes)962072674304UL;
        /// <summary>
        /// Members of the game editor reached by reflection: its load method and the undo and
        /// last-save fields. Each is null when not found, and ValidateCraftText refuses to proceed
        /// until all are present.
        /// </summary>
        private static readonly MethodInfo LoadCraftConfig = typeof(EditorLogic).GetMethod("ShipToLoadSelected", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ConfigNode), typeof(KSP.UI.Screens.CraftBrowserDialog.LoadType) }, null);
        private static readonly FieldInfo LastSavedUndoIndex = typeof(EditorLogic).GetField("undoIndexAtLastSave", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo UndoLevel = typeof(EditorLogic).GetField("undoLevel", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo UndoLimit = typeof(EditorLogic).GetField("undoLimit", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SavedShipName = typeof(EditorLogic).GetField("vesselNameAtLastSave", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SavedShipFileName = typeof(EditorLogic).GetField("vesselNameAtLastSave_Sanitized", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Captures the editor's undo list and cursor fields when built. Commit rewrites the list
        /// so the text edit is one undo step, and Restore puts the captured state back.
        /// </summary>
        private sealed class PartTextUndoHistory
        {
            /// <summary>
            /// Everything is read once at construction; later calls write from these copies.
            /// </summary>
            private readonly EditorLogic editor; private readonly ConfigNode[] snapshots; private readonly int level, lastSaved, limit; private readonly object savedName, savedFileName;
            public PartTextUndoHistory(EditorLogic editor)
            {
                // The limit is at least 2, so a committed history can hold both before and after.
                this.editor = editor; snapshots = ShipConstruction.backups.ToArray(); level = (int)UndoLevel.GetValue(editor);
                lastSaved = (int)LastSavedUndoIndex.GetValue(editor); limit = Math.Max(2, (int)UndoLimit.GetValue(editor));
                savedName = SavedShipName.GetValue(editor); savedFileName = SavedShipFileName.GetValue(editor);
            }
            /// <summary>
            /// Keeps entries up to the cursor, replaces the last with before and appends after,
            /// then trims to the limit. Example: level 3 over [s1, s2, s3, s4] with limit 50 gives
            /// [s1, s2, before, after] and cursor 4. With limit 3, first is 1 and the cursor 3.
            /// </summary>
            public void Commit(ConfigNode before, ConfigNode after)
            {
                // Entries after the cursor, the redo states, are dropped.
                List<ConfigNode> history = snapshots.Take(level).ToList();
                if (history.Count == 0) history.Add(before); else history[history.Count - 1] = before;
                history.Add(after); int first = Math.Max(0, history.Count - limit);
                // The saved marker survives when it is still inside the kept range. When it
                // pointed at the replaced entry, that entry must equal before. Example: lastSaved
                // 2 at level 3 stays; lastSaved 3 stays only if s3 equals before. Otherwise -1
                // marks no saved state.
                bool retainedSave = lastSaved > first && lastSaved <= level && (lastSaved != level || PartTextPatch.SameData(snapshots[lastSaved - 1], before));
                Replace(history.Skip(first), history.Count - first, retainedSave ? lastSaved - first : -1);
            }
            /// <summary>
            /// Puts back the exact list, cursor and markers captured at construction.
            /// </summary>
            public void Restore() { Replace(snapshots, level, lastSaved); }
            /// <summary>
            /// Writes the undo list, cursor, saved marker and saved names in one place.
            /// </summary>
            private void Replace(IEnumerable<ConfigNode> history, int cursor, int savedCursor)
            {
                ShipConstruction.backups.Clear(); ShipConstruction.backups.AddRange(history);
                UndoLevel.SetValue(editor, cursor); LastSavedUndoIndex.SetValue(editor, savedCursor);
                SavedShipName.SetValue(editor, savedName); SavedShipFileName.SetValue(editor, savedFileName);
            }
        }
        /// <summary>
        /// Pose of one part at capture: part, parent, transform and world position and rotation.
        /// </summary>
        private struct CraftPartPose { public Part Part; public Part Parent; public Transform Transform; public Vector3 Position; public Quaternion Rotation; }
        /// <summary>
        /// Auto-commit request: the target context it was made for plus its own copies of the four
        /// draft collections.
        /// </summary>
        private sealed class BasicCommit { public Part target, root; public ShipConstruct ship; public EditorLogic editor; public int generation; public bool symmetry, dismiss; public Dictionary<string, string> drafts; public HashSet<string> dirty; public Dictionary<string, Tuple<PartModule, BaseField>> bindings; public Dictionary<string, Action<Part>> queued; }
        /// <summary>
        /// Text typed into an added-resource card, whether it is unsaved, and the last live values
        /// observed.
        /// </summary>
        private sealed class AddedResourceDraft { public string capacity, amount; public bool dirty; internal double observedCapacity, observedAmount; internal bool observed; }
        /// <summary>
        /// Pending save of a card: the strings to write and the row to mark clean afterwards.
        /// </summary>
        private sealed class AddedResourceCommit { public AddedResourceDraft row; public string capacity, amount; }
        /// <summary>
        /// standalone is the mass-label or picked window rather than the context popup; picking is
        /// part selection in progress.
        /// </summary>
        private bool standalone, picking, restoreAfterPicking;
        private readonly List<int> craftTextLineStarts = new List<int>();
        private int craftCaretIndex = -1;
        /// <summary>
        /// Undo and redo history of the text tab, separate from the editor's own history.
        /// </summary>
        private readonly CraftTextHistory craftTextHistory = new CraftTextHistory();
        private ShipConstruct craftTextShip;
        /// <summary>
        /// craftText is the editor content, originalCraftText what was last loaded, and partTextId
        /// the node being edited.
        /// </summary>
        private string craftText, originalCraftText, partTextId;
        /// <summary>
        /// checkedPart and checkedTargets hold a validated edit awaiting confirmation;
        /// craftTextSnapshot is the captured craft.
        /// </summary>
        private ConfigNode checkedPart, craftTextSnapshot; private string[] checkedTargets;
        /// <summary>
        /// Set while an error dialog is shown.
        /// </summary>
        private bool craftTextError;
        private string craftTextRecoveryBackup;
        private Vector2 craftTextScroll;
        /// <summary>
        /// The text whose line starts and size were last measured.
        /// </summary>
        private string measuredCraftText;
        private Vector2 craftTextSize;
        private GUISkin craftTextSkin;
        private GUIStyle craftInputStyle;
        private GUIStyle craftLineNumberStyle;
        /// <summary>
        /// craftDragControl is the control a drag was started on, 0 for none; craftCaretSince is
        /// when the caret last moved.
        /// </summary>
        private int craftDragControl, craftDragAnchor; private float craftCaretSince;
        private string craftTextName, craftTextDescription; private EditorLogic craftTextEditor;
        /// <summary>
        /// Editor name and description input fields, kept as plain objects for EditorFileActions to
        /// read.
        /// </summary>
        private object craftTextNameInput, craftTextDescriptionInput;
        private Part craftTextRoot;
        private float nextCraftTextCheck;
        /// <summary>
        /// craftTextStale disables editing; craftTextCheckRequested asks for a snapshot comparison.
        /// </summary>
        private bool craftTextFocused, craftTextStale, craftTextCheckRequested;
        private bool revealCraftCaret;
        private readonly List<CraftPartPose> craftTextPoses = new List<CraftPartPose>();
        /// <summary>
        /// basicGeneration invalidates old auto-commits; basicKeyboardControl is the remembered
        /// field's control id.
        /// </summary>
        private int basicGeneration, basicKeyboardControl;
        private string focusedBasicInput;
        private Rect focusedBasicRect;
        /// <summary>
        /// Set during a draw when a bool toggle changed, and read afterwards to trigger an
        /// auto-commit.
        /// </summary>
        private bool basicToggleChanged;
        private BasicCommit basicCommit;
        /// <summary>
        /// pendingPropertyTab is -1 when no switch is pending; tabs are 0 basic, 1 added resources,
        /// 2 text.
        /// </summary>
        private int pendingPropertyTab = -1, propertyTab;
        private string[] resourcePickerNames = new string[0];
        private bool resourcePickerVisible, releasePickLock;
        private Rect resourcePickerWindow;
        private Vector2 resourcePickerScroll;
        private Part resourcePickerPart;
        private ShipConstruct resourcePickerShip;
        /// <summary>
        /// Resources picked for cards, compared ordinally like the other name collections.
        /// </summary>
        private readonly HashSet<string> selectedResourceCards = new HashSet<string>(StringComparer.Ordinal);
        private string focusedAddedResource;
        private Rect focusedAddedResourceRect;
        /// <summary>
        /// Symmetry is on by default for parts that have counterparts.
        /// </summary>
        private bool applySymmetry = true;
        /// <summary>
        /// Asks the next DrawPropertyShell to drop this window's keyboard focus.
        /// </summary>
        private bool clearFocus;
        /// <summary>
        /// pendingLayout runs on the next Layout event; pendingOperation runs in Update once no
        /// Layout action is waiting.
        /// </summary>
        private Action pendingLayout, pendingOperation;
        /// <summary>
        /// The part the window edits; null when closed.
        /// </summary>
        private Part chosen;
        // Exact ownership prevents the click that selects/removes one part
        // from binding edits to a different vessel or a re-instantiated part.
        private ShipConstruct ownerShip;
        /// <summary>
        /// Visibility, pinning and open frame of the context popup.
        /// </summary>
        private readonly ContextPopupState popup = new ContextPopupState();
        private Rect window = new Rect(570f, 100f, PropertyWidth, PropertyHeight);
        private string message = "";
        private Vector2 scroll;
        /// <summary>
        /// Draft text by key: "id:field", "resource:", "resourceCapacity:", "parachute:", "wheel:"
        /// or "engine:enabled".
        /// </summary>
        private readonly Dictionary<string, string> drafts = new Dictionary<string, string>();
        /// <summary>
        /// Keys with unsaved edits; a "resource:" key covers both amount and capacity drafts.
        /// </summary>
        private readonly HashSet<string> dirty = new HashSet<string>();
        /// <summary>
        /// Module and field for each "id:field" key, refreshed on every draw.
        /// </summary>
        private readonly Dictionary<string, Tuple<PartModule, BaseField>> bindings = new Dictionary<string, Tuple<PartModule, BaseField>>();
        /// <summary>
        /// Extra per-part operations run by ApplyAll on every target.
        /// </summary>
        private readonly Dictionary<string, Action<Part>> queued = new Dictionary<string, Action<Part>>();
        /// <summary>
        /// Incremented by ResetAddedResourceEdits to invalidate queued added-resource delegates.
        /// </summary>
        private int addedResourceGeneration;
        /// <summary>
        /// Draft rows per added resource name.
        /// </summary>
        private readonly Dictionary<string, AddedResourceDraft> addedResourceDrafts = new Dictionary<string, AddedResourceDraft>(StringComparer.Ordinal);
        /// <summary>
        /// Pending saves per name, so only the latest runs.
        /// </summary>
        private readonly Dictionary<string, AddedResourceCommit> addedResourceCommits = new Dictionary<string, AddedResourceCommit>(StringComparer.Ordinal);
        /// <summary>
        /// Token of the pending removal per name.
        /// </summary>
        private readonly Dictionary<string, object> addedResourceRemovals = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Field names shown even when the field is not marked visible in the editor.
        /// </summary>
        private static readonly HashSet<string> extraFields = new HashSet<string> { "thrustPercentage", "independentThrottlePercentage", "gimbalLock", "gimbalLimiter", "gimbalRange", "gimbalRangeXP", "gimbalRangeXN", "gimbalRangeYP", "gimbalRangeYN", "enableYaw", "enablePitch", "enableRoll", "autoFriction", "frictionMultiplier", "brakeTweakable", "autoTorque", "motorEnabled", "motorInverted", "driveLimiter", "tractionControlScale", "autoSteeringAdjust", "steeringEnabled", "steeringInvert", "springTweakable", "damperTweakable", "autoSpringDamper", "targetAngle", "targetExtension", "targetRPM", "traverseVelocity", "servoMotorLimit", "servoMotorSize", "servoIsLocked", "servoIsMotorized", "servoMotorIsEngaged", "brakePercentage", "softMinMaxAngles", "softMinMaxExtension", "rotateCounterClockwise", "allowFullRotation", "inverted", "lockPartOnPowerLoss", "maxShots", "shellMass", "shellDrag", "burstSpread", "burstDuration", "burstFlareSize", "shellVelocity", "shellDuration", "fireworkShots", "variationOnShellDirection", "variationOnShellDirMultiplier" };
        /// <summary>
        /// Display names for modules, resources and fields. It is also the whitelist of module
        /// fields DrawModuleCards shows.
        /// </summary>
        private static readonly Dictionary<string, string> korean = new Dictionary<string, string> {
            {"ModuleEngines", "엔진"}, {"ModuleEnginesFX", "엔진"}, {"ModuleGimbal", "짐벌"}, {"ModulePartFirework", "폭죽"}, {"ModuleWheelBase", "바퀴"}, {"ModuleWheelMotor", "바퀴 모터"}, {"ModuleWheelSteering", "바퀴 조향"}, {"ModuleWheelBrakes", "바퀴 브레이크"}, {"ModuleWheelSuspension", "바퀴 서스펜션"}, {"ModuleWheelDeployment", "바퀴 전개"}, {"ModuleWheelDamage", "바퀴 손상"},
            {"LiquidFuel", "액체 연료"}, {"Oxidizer", "산화제"}, {"MonoPropellant", "단일추진제"}, {"SolidFuel", "고체 연료"}, {"XenonGas", "제논 가스"}, {"ElectricCharge", "전기"}, {"Ore", "광석"}, {"IntakeAir", "흡입 공기"}, {"Ablator", "삭마재"}, {"Oxygen", "산소"},
            {"independentThrottlePercentage", "독립 추력 %"}, {"gimbalRangeXP", "짐벌 X 양의 범위"}, {"gimbalRangeXN", "짐벌 X 음의 범위"}, {"gimbalRangeYP", "짐벌 Y 양의 범위"}, {"gimbalRangeYN", "짐벌 Y 음의 범위"}, {"enableYaw", "좌우 회전 허용"}, {"enablePitch", "상하 회전 허용"}, {"enableRoll", "기울기 회전 허용"},
            {"motorInverted", "모터 방향 반전"}, {"autoSteeringAdjust", "자동 조향 보정"}, {"steeringEnabled", "조향 활성화"}, {"steeringInvert", "조향 반전"}, {"autoSpringDamper", "자동 스프링·댐퍼"},
            {"targetExtension", "목표 확장 길이"}, {"targetRPM", "목표 회전수"}, {"servoMotorSize", "모터 크기"}, {"servoIsMotorized", "모터 사용"}, {"servoMotorIsEngaged", "모터 작동"}, {"brakePercentage", "브레이크 %"},
            {"softMinMaxAngles", "최소·최대 각도"}, {"softMinMaxExtension", "최소·최대 확장 길이"}, {"rotateCounterClockwise", "반시계 방향 회전"}, {"allowFullRotation", "전체 회전 허용"}, {"inverted", "방향 반전"}, {"lockPartOnPowerLoss", "전력 부족 시 잠금"},
            {"maxShots", "폭죽 최대 수량"}, {"shellMass", "폭죽 질량"}, {"shellDrag", "폭죽 항력"}, {"burstSpread", "폭죽 힘"}, {"burstDuration", "폭발 지속 시간"}, {"burstFlareSize", "폭발 불꽃 크기"}, {"shellVelocity", "발사 속도"}, {"shellDuration", "폭죽 폭발 시간"}, {"fireworkShots", "폭죽 수량"}, {"variationOnShellDirection", "폭죽 분산"}, {"variationOnShellDirMultiplier", "폭죽 분산 배수"},
            {"thrustPercentage", "추력 %"}, {"gimbalLock", "짐벌 잠금"}, {"gimbalLimiter", "짐벌 제한 %"}, {"gimbalRange", "짐벌 범위"},
            {"brakeTweakable", "브레이크 힘 %"}, {"tractionControlScale", "트랙션 컨트롤"}, {"frictionMultiplier", "마찰 배수"},
            {"autoFriction", "자동 마찰"}, {"autoTorque", "자동 토크"}, {"motorEnabled", "바퀴 모터 활성화"},
            {"driveLimiter", "구동 출력 제한 %"},
            {"springTweakable", "서스펜션 스프링"}, {"damperTweakable", "서스펜션 댐퍼"},
            {"targetAngle", "목표 각도"}, {"traverseVelocity", "이동 속도"}, {"servoMotorLimit", "모터 출력 제한"}, {"servoIsLocked", "로보틱스 잠금"},
            {"independentThrottle", "독립 추력"}, {"useThrottle", "스로틀 사용"}, {"rpmLimit", "회전수 제한"}, {"torqueLimit", "토크 제한"}, {"motorOutput", "모터 출력"}, {"steeringLimiter", "조향 제한"}, {"steeringResponse", "조향 응답"}, {"steeringCurve", "조향 곡선"},
            {"deployAngle", "전개 각도"}, {"deployInvert", "전개 반전"}};
    }
}
