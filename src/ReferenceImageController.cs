/*
 * Lets the player pick image or OBJ files from two folders and place them in the vessel editor as
 * reference parts, then edit a placed reference's size, opacity and model slice history through a
 * popup. OnGUI draws both windows. A row click starts the SpawnImage coroutine, which waits for
 * the mouse to be released, spawns the reference part into the editor's hand and tags it with the
 * file. A version counter lets any newer request or teardown make a suspended spawn give up. Popup
 * edits made during OnGUI go into one queued delegate that Update runs on the next frame.
 * BeginPropertyChange and FinishPropertyChange bracket each edit so the editor backup and the
 * ship-modified event come once per edit. RemoveAllReferences and CanDeleteReference collect
 * reference and ruler pin parts through ReferenceRemovalSafety and refuse to remove them when
 * ordinary parts would be left hanging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CraftSettings {
    /// <summary>
    /// A negative execution order makes Unity run this component's Update before components that
    /// keep the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-1250)]
    public sealed class ReferenceImageController : MonoBehaviour {
        /// <summary>
        /// Control lock that is set while the pointer is over the picker or the popup, so editor
        /// tools and part picking ignore clicks aimed at these windows.
        /// </summary>
        private const string LockId = "CraftSettings.Images";
        /// <summary>
        /// This class only ever removes this lock: in CancelSelection, when the picker closes,
        /// after RemoveAllReferences and in OnDestroy.
        /// </summary>
        const string PickLock = "CraftSettings.ReferencePick";
        const float WindowWidth = 288f;
        const float MediaInset = 4f;
        const float MediaGap = 4f;
        const float MediaDateWidth = 70f;
        const float MediaTypeWidth = 58f;
        const float MediaRowHeight = 32f;
        /// <summary>
        /// Height of the list viewport. Four rows take 128 px and fit; five rows take 160 px, which
        /// is more than 145, so a scrollbar appears from the fifth file on.
        /// </summary>
        const float MediaListHeight = 145f;
        /// <summary>
        /// Prefix for the popup's control names. Focus checks use it to tell whether the focused
        /// text field belongs to this popup.
        /// </summary>
        const string PropertyFocus = "CraftHelper.ReferenceProperty.";
        bool visible;
        bool spawning;
        /// <summary>
        /// Bumped by each new spawn and by each cancel. A suspended SpawnImage keeps working only
        /// while its own number still matches.
        /// </summary>
        int referenceSpawnVersion;
        Rect window = new Rect(730f, 160f, WindowWidth, 324f);
        MediaFile[] files = new MediaFile[0];
        MediaFile[] models = new MediaFile[0];
        Vector2 scroll;
        string message = "image 폴더에서 JPG/PNG 이미지를 선택하세요.";
        GUIStyle mediaHeader;
        GUIStyle mediaName;
        GUIStyle mediaDate;
        GUIStyle mediaType;
        GUIStyle mediaRow;
        GUIStyle mediaTooltipStyle;
        string mediaTooltip;
        /// <summary>
        /// 0 shows image files and 1 shows OBJ models. OpenCategory turns any nonzero value into 1.
        /// </summary>
        int category;
        bool refreshPending;
        /// <summary>
        /// Value of the size slider. A magnitude below 0.03 is ignored, and it resets to 0 when the
        /// mouse button is released or a discrete step runs.
        /// </summary>
        float dial;
        /// <summary>
        /// Which text field was typed in last: 0 is width or length, 1 is depth and 2 is height.
        /// TryEditedWidth scales from that field.
        /// </summary>
        int editedDimension;
        string widthMeters = "2";
        string depthMeters = "";
        string heightMeters = "";
        string opacityPercent = "100";
        readonly ContextPopupState propertiesPopup = new ContextPopupState();
        Rect propertyWindow = new Rect(680f, 200f, 310f, 260f);
        ModuleCraftReferenceImage selected;
        ShipConstruct selectedShip;
        string propertyMessage = "";
        /// <summary>
        /// One-slot queue. A later QueueWidthStep, QueueModelSliceAction or QueuePropertyCommit
        /// within the same frame replaces an earlier one that has not yet run.
        /// </summary>
        Action propertyOperation;
        bool propertyClearFocus;
        /// <summary>
        /// widthDirty means a dimension field holds text that has not been applied yet.
        /// propertyChanged means a backup was taken and the closing event is still owed.
        /// </summary>
        bool widthDirty, opacityDirty, propertyChanged;
        ReferencePropertyRects propertyRects;

        /// <summary>
        /// Reopens the picker on the category used last time.
        /// </summary>
        public void Open() { OpenCategory(category); }
        public void OpenCategory(int value) {
            category = value == 0 ? 0 : 1;
            visible = true;
            // The folder scan waits for the next Layout event in OnGUI instead of running here.
            refreshPending = true;
            scroll = Vector2.zero;
        }
        public void OpenProperties(ModuleCraftReferenceImage item) {
            // Ignores parts outside the current editor ship, and requests the popup state refuses,
            // such as a retarget it does not allow.
            if (item == null || item.part == null || !propertiesPopup.CanRetarget || EditorLogic.fetch == null
                || EditorLogic.fetch.ship == null || !EditorLogic.fetch.ship.parts.Contains(item.part)) return;
            // Closes out any edit still open on the previous target first, so its event and backup
            // go to that target's ship before the selection switches.
            FinishPropertyChange();
            selected = item; selectedShip = EditorLogic.fetch.ship;
            propertiesPopup.Open(Time.frameCount);
            FillDimensionFields(); editedDimension = 0;
            // The stored opacity goes through DisplayOpacity and becomes a percentage string, so
            // 0.5 turns into the text for 50.
            opacityPercent = PropertyOverrides.Format(ReferenceOpacityMath.DisplayOpacity(item.opacity) * 100f);
            dial = 0f; widthDirty = opacityDirty = false; propertyMessage = "";
            propertyOperation = null;
            // Input.mousePosition counts y from the bottom and GUI counts it from the top. With a
            // 1080 px screen, a mouse y of 100 becomes GUI y 980.
            Vector2 cursor = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Places the popup 18 px right of the cursor and keeps it 8 px inside the screen. On a
            // 1920 px screen with a 310 px popup, x is at most 1602.
            propertyWindow.x = Mathf.Clamp(cursor.x + 18f, 8f, Mathf.Max(8f, Screen.width - propertyWindow.width - 8f));
            propertyWindow.y = Mathf.Clamp(cursor.y, 8f, Mathf.Max(8f, Screen.height - propertyWindow.height - 8f));
        }
        /// <summary>
        /// Returns true and closes the popup when a later click lands on the part it is showing.
        /// The frame check stops the very click that opened it from closing it again, and a pinned
        /// popup stays open.
        /// </summary>
        public bool DismissSameTarget(Part part) {
            if (!propertiesPopup.Visible || propertiesPopup.Pinned || selected == null
                || selected.part != part || Time.frameCount <= propertiesPopup.OpenedFrame) return false;
            EditorUiInput.RememberContextDismissal(part);
            CloseProperties();
            return true;
        }
        /// <summary>
        /// Cancels any suspended spawn and drops the pick lock. It leaves the picker window open.
        /// </summary>
        public void CancelSelection() {
            CancelPendingReferenceSpawn();
            InputLockManager.RemoveControlLock(PickLock);
        }
        public bool SelectionActive { get { return spawning; } }

        /// <summary>
        /// Images come from the top of their folder only, while models are searched in all
        /// subfolders. Both lists are sorted by key, ignoring case. On any IO error the lists keep
        /// their old contents and the error text becomes the status line.
        /// </summary>
        void RefreshFiles() {
            try {
                Directory.CreateDirectory(ImageFiles.Folder); Directory.CreateDirectory(ObjReference.Folder);
                files = Directory.GetFiles(ImageFiles.Folder).Where(ImageFiles.Supported)
                    .Select(p => new MediaFile(p, Path.GetFileName(p)))
                    .OrderBy(n => n.file, StringComparer.CurrentCultureIgnoreCase).ToArray();
                models = Directory.GetFiles(ObjReference.Folder, "*", SearchOption.AllDirectories)
                    .Where(ObjReference.Supported)
                    .Select(p => new MediaFile(p, p.Substring(ObjReference.Folder.TrimEnd(Path.DirectorySeparatorChar).Length + 1)))
                    .OrderBy(n => n.file, StringComparer.CurrentCultureIgnoreCase).ToArray();
                message = "이미지는 image 폴더, OBJ는 model 폴더에 넣으세요. OBJ는 형상만 표시합니다.";
            } catch (Exception ex) { message = ex.Message; }
        }

        void Update() {
            if (EditorUiVisibility.Hidden) return;
            // Runs before the visibility checks below, so a selection that has become stale is
            // dropped and the popup is then closed on the null check.
            ValidateSelection();
            if (!HighLogic.LoadedSceneIsEditor) { CloseProperties(); return; }
            if (!propertiesPopup.Visible) return;
            if (selected == null) { CloseProperties(); return; }
            // The delegate is taken out of the slot before it runs. An operation that queues a
            // follow-up therefore keeps it for the next frame instead of having it wiped.
            if (propertyOperation != null) {
                Action operation = propertyOperation;
                propertyOperation = null;
                operation();
                // A commit can close the popup. In that case there is no pointer handling this
                // frame.
                if (!propertiesPopup.Visible) return;
            }
            // PointerRequest decides from the click state and whether the pointer is over the
            // popup. It returns dismiss, commit or neither.
            ContextPopupRequest request = propertiesPopup.PointerRequest(Time.frameCount, PointerOverProperties(),
                Input.GetMouseButtonDown(0), EditorUiInput.ShortRightClick);
            if (request == ContextPopupRequest.Dismiss) {
                EditorUiInput.RememberContextDismissal(selected.part); CloseProperties(); return;
            }
            if (request == ContextPopupRequest.Commit) {
                // A pinned popup with nothing pending ignores the commit request, so it stays open
                // without taking a backup.
                if (propertiesPopup.Pinned && !widthDirty && !opacityDirty && !propertyChanged) return;
                EditorUiInput.CaptureCurrentPointerGesture();
                QueuePropertyCommit(true);
            }
            // Releasing the button ends a slider drag. The drag's single event and backup are
            // issued here.
            if (!Input.GetMouseButton(0)) { dial = 0f; FinishPropertyChange(); }
            if (Mathf.Abs(dial) < 0.03f) return;
            BeginPropertyChange();
            // NextWidth is given unscaledDeltaTime, so the width changes at a rate per real second
            // rather than per frame.
            selected.width = ReferenceImageMath.NextWidth(selected.width, dial, Time.unscaledDeltaTime);
            selected.ApplySize();
            // Refreshes the text fields from the new width only while the user has no typed value
            // pending, so typed text is not overwritten.
            if (!widthDirty) FillDimensionFields();
        }
        bool PointerOverProperties() {
            return propertiesPopup.Visible && propertyWindow.Contains(new Vector2(Input.mousePosition.x,
                Screen.height - Input.mousePosition.y));
        }
        public bool PointerOverWindow() {
            return PointerOverProperties() || (visible && window.Contains(new Vector2(Input.mousePosition.x,
                Screen.height - Input.mousePosition.y)));
        }
        /// <summary>
        /// Drops the selection when the editor or ship has changed, when the part is gone, or when
        /// it is neither on the ship nor held in hand. A held part still counts as valid.
        /// </summary>
        void ValidateSelection() {
            EditorLogic editor = EditorLogic.fetch; ShipConstruct current = editor == null ? null : editor.ship;
            if (selected == null || current == null || selected.part == null
                || selectedShip != null && !ReferenceEquals(selectedShip, current)
                || !current.parts.Contains(selected.part) && EditorLogic.SelectedPart != selected.part) {
                selected = null; selectedShip = null; dial = 0f; return;
            }
            // Records the live ship, so later checks compare against the ship this selection was
            // validated on.
            selectedShip = current;
        }
        void OnGUI() {
            // While the UI is hidden, only the hover lock is released, so a lock set earlier does
            // not stay stuck.
            if (EditorUiVisibility.Hidden) { InputLockManager.RemoveControlLock(LockId); return; }
            ValidateSelection();
            // Focus is cleared here because GUI.FocusControl only works inside OnGUI. Only a
            // focused control of this popup is cleared, so focus in other windows stays.
            if (propertyClearFocus) {
                if (ContextPopupState.OwnsFocus(GUI.GetNameOfFocusedControl(), PropertyFocus)) GUI.FocusControl(null);
                propertyClearFocus = false;
            }
            if (visible) {
                // The scan runs on Layout only. GUILayout needs the same controls in Layout and
                // Repaint, so the list must not change between them within one frame.
                if (Event.current.type == EventType.Layout && refreshPending) { refreshPending = false; RefreshFiles(); }
                window = ReferenceWindowLayout.Fit(window, WindowWidth, 324f, Screen.width, Screen.height);
                window = Ui.FixedWindow(GetInstanceID(), window, DrawWindow, category == 0 ? "이미지 추가" : "3D 추가");
            }
            if (propertiesPopup.Visible && selected != null) {
                // Keeps the popup between 180 and 310 px wide. On a 300 px screen it becomes 276
                // px.
                propertyWindow.width = Mathf.Min(310f, Mathf.Max(180f, Screen.width - 24f));
                var label = new GUIStyle(DarkTheme.Skin.label) { wordWrap = true };
                // 28 px is the 14 px inset on each side, so the name and message heights match the
                // width they wrap to.
                float nameHeight = label.CalcHeight(new GUIContent(selected.fileName), propertyWindow.width - 28f);
                float messageHeight = string.IsNullOrEmpty(propertyMessage) ? 0f : label.CalcHeight(
                    new GUIContent(L10n.Text(propertyMessage)), propertyWindow.width - 28f);
                // The row layout is rebuilt every frame from the wrapped name height, the model
                // flag and the message height. Its total height sizes the window.
                propertyRects = ReferenceWindowLayout.Properties(propertyWindow.width, nameHeight, selected.IsModel, messageHeight);
                propertyWindow = ReferenceWindowLayout.Fit(propertyWindow, propertyWindow.width, propertyRects.Height, Screen.width, Screen.height);
                // XOR with a constant gives the popup a window id different from the picker, which
                // uses the plain instance id.
                propertyWindow = Ui.FixedWindow(GetInstanceID() ^ 0x3C1A04,
                    propertyWindow, DrawProperties, selected.IsModel ? "3D 속성" : "이미지 속성");
            }
            // Locks editor tools and icon picking while the pointer is over either window, and
            // releases the lock as soon as it leaves.
            if (PointerOverWindow()) InputLockManager.SetControlLock(ControlTypes.MISC_TOOLS | ControlTypes.EDITOR_ICON_HOVER | ControlTypes.EDITOR_ICON_PICK, LockId);
            else InputLockManager.RemoveControlLock(LockId);
        }
        void DrawWindow(int id) {
            DarkTheme.DrawWindowBody(window.width, window.height, false);
            // The tooltip is rebuilt on every pass. A row sets it during Repaint only while
            // hovered.
            mediaTooltip = null;
            // Closing resets the slider and drops both locks, because OnGUI stops checking the
            // picker window once it is hidden.
            if (Ui.CloseButton(window.width)) { visible = false; dial = 0f; InputLockManager.RemoveControlLock(PickLock); InputLockManager.RemoveControlLock(LockId); }
            GUILayout.BeginArea(new Rect(14f, 44f, window.width - 28f, window.height - 56f));
            GUILayout.BeginVertical(DarkTheme.ListStyle, GUILayout.Width(window.width - 28f));
            MediaFile[] displayed = category == 0 ? files : models;
            bool scrolls = displayed.Length * MediaRowHeight > MediaListHeight;
            float listWidth = window.width - 28f - DarkTheme.ListStyle.padding.horizontal;
            // The space taken by the vertical scrollbar is subtracted from the row width when the
            // list scrolls, so the type column is not hidden under it.
            float scrollbar = GUI.skin.verticalScrollbar.fixedWidth + GUI.skin.verticalScrollbar.margin.left;
            float displayWidth = listWidth - (scrolls ? scrollbar : 0f);
            DrawMediaHeader(displayWidth);
            scroll = GUILayout.BeginScrollView(scroll, false, scrolls, GUILayout.Width(listWidth), GUILayout.Height(MediaListHeight));
            // Each click starts a coroutine. SpawnImage stops at once when a spawn is already
            // running, so repeated clicks do not stack.
            foreach (MediaFile item in displayed)
                if (DrawMediaRow(item, displayWidth)) StartCoroutine(SpawnImage(item.file));
            GUILayout.EndScrollView();
            // After Repaint, GetLastRect is the scroll view's rect. The tooltip is cleared when
            // the pointer is outside it, so rows scrolled out of sight show no tooltip.
            if (Event.current.type == EventType.Repaint && !GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition)) mediaTooltip = null;
            GUILayout.EndVertical();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (DarkTheme.IconButton("refresh", L10n.Text("목록 새로고침"))) refreshPending = true;
            if (DarkTheme.IconButton("folder", L10n.Text("탐색기에서 열기"))) {
                try {
                    // The folder is created first so the shell has something to open. Failures are
                    // only logged.
                    string folder = Path.GetFullPath(category == 0 ? ImageFiles.Folder : ObjReference.Folder);
                    Directory.CreateDirectory(folder);
                    Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                } catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            if (Ui.Button("전체 제거")) RemoveAllReferences();
            GUILayout.EndArea();
            // The drag strip stops 42 px short of the right edge, which leaves the close button
            // clickable.
            GUI.DragWindow(new Rect(0f, 0f, window.width - 42f, MediaRowHeight));
            // Drawn last so the tooltip sits on top of the rows, and only during Repaint.
            DrawMediaTooltip();
        }
        void DrawProperties(int id) {
            DarkTheme.DrawWindowBody(propertyWindow.width, propertyWindow.height, false);
            // While nothing is typed, the fields show the live dimensions every frame, for example
            // after a slider drag or a slice.
            if (!widthDirty) FillDimensionFields();
            Rect edited = editedDimension == 1 ? propertyRects.LengthValue : editedDimension == 2 ? propertyRects.HeightValue : propertyRects.Width;
            // A left click outside the field being edited commits the typed value. keepFocus is
            // passed when the click lands on another dimension field, so the user can move
            // straight on to typing there.
            bool outside = widthDirty && Event.current.type == EventType.MouseDown && Event.current.button == 0
                && !edited.Contains(Event.current.mousePosition);
            if (outside) QueuePropertyCommit(false, propertyRects.Width.Contains(Event.current.mousePosition)
                || selected.IsModel && propertyRects.LengthValue.Contains(Event.current.mousePosition) || propertyRects.HeightValue.Contains(Event.current.mousePosition));
            // Confirm (as decided by ContextPopupUi) is read before any control draws. The event
            // is used up so later controls in this pass do not react to it, and the commit is
            // queued at the end of the method.
            bool confirm = ContextPopupUi.ConfirmRequested(PropertyFocus, PointerOverProperties());
            if (confirm) Event.current.Use();
            if (ContextPopupUi.PinButton(propertyWindow.width, propertiesPopup.Pinned)) propertiesPopup.TogglePinned();
            GUI.Label(propertyRects.File, selected.fileName, new GUIStyle(GUI.skin.label) { wordWrap = true });
            if (selected.IsModel) DrawModelSliceTools();
            GUI.Box(propertyRects.SizeCard, GUIContent.none, DarkTheme.ListStyle);
            GUI.Label(propertyRects.DialLabel, L10n.Text("크기 조절"));
            // Steps of ±0.5 are queued, not applied, so they run in Update next to the other
            // edits.
            if (DarkTheme.ReferenceIconButton(propertyRects.Shrink, "size_down", L10n.Text("축소"))) QueueWidthStep(-0.5f);
            GUI.SetNextControlName(PropertyFocus + "dial"); dial = DarkTheme.ReferenceSizeSlider(propertyRects.Dial, dial);
            if (DarkTheme.ReferenceIconButton(propertyRects.Grow, "size_up", L10n.Text("확대"))) QueueWidthStep(0.5f);
            GUI.Label(propertyRects.WidthLabel, L10n.Text(selected.IsModel ? "길이" : "너비"));
            GUI.SetNextControlName(PropertyFocus + "width");
            string typed = GUI.TextField(propertyRects.Width, widthMeters, new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleRight });
            // Each field marks the edit dirty and records itself as the edited dimension, so the
            // field typed in last decides the scale.
            if (typed != widthMeters) { widthMeters = typed; widthDirty = true; editedDimension = 0; }
            var unitRight = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight };
            var textRight = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleRight };
            GUI.Label(propertyRects.WidthUnit, "m", unitRight);
            if (selected.IsModel) {
                GUI.Label(propertyRects.LengthLabel, L10n.Text("너비"));
                GUI.SetNextControlName(PropertyFocus + "depth");
                typed = GUI.TextField(propertyRects.LengthValue, depthMeters, textRight);
                if (typed != depthMeters) { depthMeters = typed; widthDirty = true; editedDimension = 1; }
                GUI.Label(propertyRects.LengthUnit, "m", unitRight);
            }
            GUI.Label(propertyRects.HeightLabel, L10n.Text("높이"));
            GUI.SetNextControlName(PropertyFocus + "height");
            typed = GUI.TextField(propertyRects.HeightValue, heightMeters, textRight);
            if (typed != heightMeters) { heightMeters = typed; widthDirty = true; editedDimension = 2; }
            GUI.Label(propertyRects.HeightUnit, "m", unitRight);
            GUI.Box(propertyRects.OpacityCard, GUIContent.none, DarkTheme.ListStyle);
            GUI.Label(propertyRects.OpacityLabel, L10n.Text("투명도"));
            GUI.SetNextControlName(PropertyFocus + "opacity");
            // The slider value goes through DisplayOpacity before it is compared, so the stored
            // value is always what the slider displays.
            float nextOpacity = ReferenceOpacityMath.DisplayOpacity(DarkTheme.ReferenceOpacitySlider(propertyRects.Opacity, selected.opacity, 0.1f));
            // The small tolerance keeps repaints with an unchanged slider from starting a change
            // and taking a backup.
            if (Mathf.Abs(nextOpacity - selected.opacity) > 0.0001f) {
                BeginPropertyChange(); selected.opacity = nextOpacity; selected.ApplyOpacity();
                opacityPercent = PropertyOverrides.Format(selected.opacity * 100f);
                opacityDirty = false;
            }
            if (!string.IsNullOrEmpty(propertyMessage))
                GUI.Label(propertyRects.Message, L10n.Text(propertyMessage), new GUIStyle(GUI.skin.label) { wordWrap = true });
            // The commit is queued after all fields are drawn, so text typed during this same
            // event is already in the strings it reads.
            if (confirm) QueuePropertyCommit(false);
            GUI.DragWindow(new Rect(0f, 0f, propertyWindow.width - 42f, MediaRowHeight));
        }
        /// <summary>
        /// Captures the target and ship now. The delegate does nothing if the selection, the editor
        /// or the ship has changed by the time Update runs it.
        /// </summary>
        void QueueWidthStep(float delta) {
            ModuleCraftReferenceImage target = selected; ShipConstruct ship = selectedShip;
            propertyOperation = delegate {
                if (target == null || selected != target || EditorLogic.fetch == null
                    || EditorLogic.fetch.ship != ship || !ship.parts.Contains(target.part)) return;
                double baseWidth;
                // The step starts from the typed value when one is pending, which TryEditedWidth
                // turns into a width. If that text is invalid, the message is shown and nothing
                // changes.
                if (!TryEditedWidth(out baseWidth)) return;
                dial = 0f; BeginPropertyChange();
                target.width = ReferenceImageMath.StepWidth((float)baseWidth, delta);
                target.ApplySize(); widthDirty = false; FillDimensionFields();
                propertyClearFocus = true; propertyMessage = "";
                // Begin and finish run within one operation, so each step gives exactly one backup
                // and one ship-modified event.
                FinishPropertyChange();
            };
        }
        /// <summary>
        /// GUI.enabled is saved and restored in finally, so a throwing button cannot leave the rest
        /// of the popup disabled.
        /// </summary>
        void DrawModelSliceTools() {
            bool controlled = GUI.enabled;
            try {
                GUI.enabled = controlled && selected.CanUndoSlice;
                if (DarkTheme.SidebarButton(propertyRects.SliceUndo, "undo", L10n.Text("이전"), false)) QueueModelSliceAction(0);
                GUI.enabled = controlled && selected.CanRedoSlice;
                if (DarkTheme.SidebarButton(propertyRects.SliceRedo, "redo", L10n.Text("이후"), false)) QueueModelSliceAction(1);
                GUI.enabled = controlled && selected.CanRestoreUncut;
                if (DarkTheme.SidebarButton(propertyRects.SliceRestore, "join_model", L10n.Text("붙이기"), false)) QueueModelSliceAction(2);
                GUI.enabled = controlled;
                // The texture toggle is applied at once rather than queued, and is bracketed as
                // its own change.
                bool texture = DarkTheme.IconToggle(propertyRects.Texture, selected.textureEnabled, "texture_toggle",
                    L10n.Text("텍스처 적용"), 1f);
                if (texture != selected.textureEnabled) {
                    BeginPropertyChange(); selected.textureEnabled = texture; selected.ApplyOpacity();
                    FinishPropertyChange();
                }
            } finally { GUI.enabled = controlled; }
        }
        /// <summary>
        /// Operation 0 undoes a slice, 1 redoes one, and any other value restores the uncut model.
        /// </summary>
        void QueueModelSliceAction(int operation) {
            ModuleCraftReferenceImage target = selected; ShipConstruct ship = selectedShip;
            propertyOperation = delegate {
                if (!propertiesPopup.Visible || target == null || !target.IsModel || selected != target
                    || !ReferenceEquals(selectedShip, ship) || EditorLogic.fetch == null
                    || !ReferenceEquals(EditorLogic.fetch.ship, ship) || ship == null
                    || target.part == null || !ship.parts.Contains(target.part)) return;
                try {
                    // A discrete history command must not inherit a width drag still in progress.
                    dial = 0f; FinishPropertyChange();
                    // The checks run again because FinishPropertyChange fires the ship-modified
                    // event, and its handlers may have changed the selection or the ship.
                    if (selected != target || !ReferenceEquals(selectedShip, ship) || EditorLogic.fetch == null
                        || !ReferenceEquals(EditorLogic.fetch.ship, ship) || !ship.parts.Contains(target.part)) return;
                    bool available = operation == 0 ? target.CanUndoSlice : operation == 1
                        ? target.CanRedoSlice : target.CanRestoreUncut;
                    // The undo, redo and restore flags are read again here. Buttons drawn enabled
                    // last frame may no longer apply.
                    if (!available) return;
                    // Discard a pending cut before applying a history step.
                    var slicer = GetComponent<ReferenceSliceController>();
                    if (slicer != null) slicer.CancelPendingForHistory();
                    if (operation == 0) target.UndoSlice(); else if (operation == 1) target.RedoSlice(); else target.RestoreUncut();
                    if (!widthDirty) FillDimensionFields();
                    propertyClearFocus = true; propertyMessage = "";
                } catch (Exception ex) {
                    propertyMessage = ex.Message; UnityEngine.Debug.LogWarning("[CraftHelper] Model history: " + ex);
                }
            };
        }
        /// <summary>
        /// dismiss is true when a pointer commit should close a popup that is not pinned. Applied
        /// decides that, and a popup it hides is fully closed here.
        /// </summary>
        void QueuePropertyCommit(bool dismiss, bool keepFocus = false) {
            propertyOperation = delegate {
                // When validation fails, the popup stays open with the error message and the typed
                // text stays dirty.
                if (!CommitPropertyWidth()) return;
                propertyClearFocus = !keepFocus; propertiesPopup.Applied(true, dismiss);
                if (!propertiesPopup.Visible) CloseProperties();
            };
        }
        bool CommitPropertyWidth() {
            if (selected == null) return false;
            double percent = 0;
            // Percent is parsed only when opacity text is dirty. Values outside 0 to 100, or text
            // that does not parse, are rejected before any change is made.
            if (opacityDirty && (!PropertyOverrides.TryNumber(opacityPercent, out percent) || percent < 0.0 || percent > 100.0)) {
                propertyMessage = "투명도는 0~100%로 입력하세요."; return false;
            }
            if (widthDirty) {
                double width;
                if (!TryEditedWidth(out width)) return false;
                // The validated width becomes the stored width and the part is resized.
                // FillDimensionFields then shows the depth and height that resulted.
                BeginPropertyChange(); selected.width = (float)width; selected.ApplySize();
                widthDirty = false; FillDimensionFields();
            }
            if (opacityDirty) {
                BeginPropertyChange(); selected.opacity = (float)(percent / 100.0); selected.ApplyOpacity();
                opacityDirty = false; opacityPercent = PropertyOverrides.Format(selected.opacity * 100f);
            }
            // Always finishes the change, so a backup begun earlier by a drag or slider is closed
            // out even when nothing was typed.
            FinishPropertyChange(); propertyMessage = ""; return true;
        }
        /// <summary>
        /// Width uses PropertyOverrides.Format, while depth and height use two decimals in
        /// invariant culture, so a depth of 1.5 shows as "1.50" whatever the locale.
        /// </summary>
        void FillDimensionFields() {
            if (selected == null) return;
            widthMeters = PropertyOverrides.Format(selected.width);
            depthMeters = selected.Depth.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            heightMeters = selected.Height.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Uniform scale from the edited dimension.
        bool TryEditedWidth(out double width) {
            // Not dirty means the current width is used as it is. Otherwise the new width is typed
            // × width ÷ current value of that axis. With width 2, height 1 and a typed height of
            // 3, the width becomes 6.
            width = selected.width;
            if (!widthDirty) return true;
            string text = editedDimension == 1 ? depthMeters : editedDimension == 2 ? heightMeters : widthMeters;
            double value;
            // The typed value must parse and lie between 0.01 and 10000 m. The message names the
            // field, and the first field is called length for a model and width for an image.
            if (!PropertyOverrides.TryNumber(text, out value) || value < 0.01 || value > 10000.0) {
                propertyMessage = editedDimension == 2 ? "높이는 0.01~10,000m로 입력하세요."
                    : editedDimension == 1 || !selected.IsModel ? "너비는 0.01~10,000m로 입력하세요."
                    : "길이는 0.01~10,000m로 입력하세요.";
                return false;
            }
            double current = editedDimension == 1 ? selected.Depth : editedDimension == 2
                ? selected.Height : selected.width;
            // A zero, NaN or infinite axis would make the ratio meaningless, so scaling from that
            // axis is refused.
            if (current <= 0.0 || double.IsNaN(current) || double.IsInfinity(current)) {
                propertyMessage = "현재 크기가 0인 축은 조절할 수 없습니다."; return false;
            }
            width = value * selected.width / current;
            // The derived width must itself stay between 0.01 and 10000. Typing height 5000 on a
            // part whose height is one tenth of its width would give 50000, which is refused.
            if (double.IsNaN(width) || double.IsInfinity(width) || width < 0.01 || width > 10000.0) {
                propertyMessage = "전체 크기 조절 범위를 초과했습니다."; return false;
            }
            return true;
        }
        /// <summary>
        /// The editor backup is taken before the first change, so the editor's undo state holds the
        /// values from before the edit. The flag makes later frames of the same drag skip further
        /// backups.
        /// </summary>
        void BeginPropertyChange() {
            if (propertyChanged) return;
            if (EditorLogic.fetch != null) EditorLogic.fetch.SetBackup();
            propertyChanged = true;
        }
        /// <summary>
        /// The event and the second backup are given only when the editor still holds the ship the
        /// change was made on. The flag is cleared either way, so a change is never finished twice.
        /// </summary>
        void FinishPropertyChange() {
            if (!propertyChanged) return;
            propertyChanged = false;
            if (EditorLogic.fetch != null && EditorLogic.fetch.ship == selectedShip) {
                GameEvents.onEditorShipModified.Fire(selectedShip);
                EditorLogic.fetch.SetBackup();
            }
        }
        /// <summary>
        /// Finishes any open change before hiding, drops queued work, and asks OnGUI to clear focus
        /// that this popup may still hold.
        /// </summary>
        void CloseProperties() {
            FinishPropertyChange(); propertiesPopup.Close(); propertyOperation = null;
            propertyClearFocus = true; dial = 0f;
        }

        /// <summary>
        /// Styles are made lazily on the first header draw, because GUI.skin is only available
        /// during OnGUI.
        /// </summary>
        void EnsureMediaStyles() {
            if (mediaHeader != null) return;
            mediaHeader = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), margin = new RectOffset() };
            mediaHeader.normal.textColor = new Color(0.69f, 0.72f, 0.77f, 1f);
            mediaName = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset() };
            mediaDate = new GUIStyle(mediaName) { fontSize = 11 };
            mediaDate.normal.textColor = new Color(0.69f, 0.72f, 0.77f, 1f);
            mediaType = new GUIStyle(mediaDate) { alignment = TextAnchor.MiddleCenter };
            mediaRow = new GUIStyle(GUI.skin.button) { padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset() };
            // Removing the normal background makes the row button invisible at rest, so only the
            // labels and divider show.
            mediaRow.normal.background = null;
            mediaTooltipStyle = new GUIStyle(GUI.skin.box) { fontSize = 11, wordWrap = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 6, 6) };
        }

        /// <summary>
        /// The name column takes what the fixed columns leave. For a 280 px row the name is
        /// 280-4-4-4-4-70-58 = 136 px at x 4, the date is at 144 and the type at 218, ending 4 px
        /// before the edge.
        /// </summary>
        static Rect MediaColumn(Rect row, int column) {
            float nameWidth = Mathf.Max(1f, row.width - MediaInset - MediaInset - MediaGap - MediaGap - MediaDateWidth - MediaTypeWidth);
            float x = row.x + MediaInset;
            if (column > 0) x += nameWidth + MediaGap;
            if (column > 1) x += MediaDateWidth + MediaGap;
            float width = column == 0 ? nameWidth : column == 1 ? MediaDateWidth : MediaTypeWidth;
            return new Rect(x, row.y, width, row.height);
        }

        void DrawMediaHeader(float width) {
            EnsureMediaStyles();
            Rect row = GUILayoutUtility.GetRect(0f, 30f, GUILayout.Width(width), GUILayout.Height(30f));
            GUI.Label(MediaColumn(row, 0), L10n.Text("이름"), mediaHeader);
            GUI.Label(MediaColumn(row, 1), L10n.Text("날짜"), mediaHeader);
            var centered = new GUIStyle(mediaHeader) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
            GUI.Label(MediaColumn(row, 2), L10n.Text("파일형식"), centered);
            DrawMediaDivider(row);
        }

        /// <summary>
        /// An invisible full-row button takes the click under the labels. Each label carries the
        /// key as a tooltip, and the custom tooltip is set on Repaint while the pointer is over the
        /// row.
        /// </summary>
        bool DrawMediaRow(MediaFile file, float width) {
            Rect row = GUILayoutUtility.GetRect(0f, MediaRowHeight, GUILayout.Width(width), GUILayout.Height(MediaRowHeight));
            if (Event.current.type == EventType.Repaint && row.Contains(Event.current.mousePosition)) mediaTooltip = file.file;
            bool clicked = GUI.Button(row, new GUIContent("", file.file), mediaRow);
            Rect nameRow = MediaColumn(row, 0);
            string visibleName = ElideMediaName(file.name, nameRow.width);
            GUI.Label(nameRow, new GUIContent(visibleName, file.file), mediaName);
            GUI.Label(MediaColumn(row, 1), new GUIContent(file.date, file.file), mediaDate);
            GUI.Label(MediaColumn(row, 2), new GUIContent(file.type, file.file), mediaType);
            DrawMediaDivider(row);
            return clicked;
        }
        /// <summary>
        /// Binary search for the longest prefix that still fits with an ellipsis. mid rounds up, so
        /// low always moves forward or high moves back, and the loop ends.
        /// </summary>
        string ElideMediaName(string value, float width) {
            if (mediaName.CalcSize(new GUIContent(value)).x <= width) return value;
            int low = 0, high = value.Length;
            while (low < high) {
                int mid = (low + high + 1) / 2;
                if (mediaName.CalcSize(new GUIContent(value.Substring(0, mid) + "…")).x <= width) low = mid;
                else high = mid - 1;
            }
            // Steps back one character when the cut would split a surrogate pair, so the ellipsis
            // never follows half a character.
            if (low > 0 && char.IsHighSurrogate(value[low - 1])) low--;
            return value.Substring(0, low) + "…";
        }
        /// <summary>
        /// Drawn only during Repaint. GUI.color is restored afterwards so later controls keep their
        /// tint.
        /// </summary>
        static void DrawMediaDivider(Rect row) {
            if (Event.current.type != EventType.Repaint) return;
            Color saved = GUI.color;
            GUI.color = new Color(0.19f, 0.21f, 0.25f, 1f);
            GUI.DrawTexture(new Rect(row.x + MediaInset, row.yMax - 1f, row.width - MediaInset - MediaInset, 1f),
                Texture2D.whiteTexture);
            GUI.color = saved;
        }

        /// <summary>
        /// The tooltip is 100 to 264 px wide, sits just below and right of the pointer, and is
        /// clamped 8 px inside the picker window.
        /// </summary>
        void DrawMediaTooltip() {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(mediaTooltip)) return;
            float width = Mathf.Min(264f, Mathf.Max(100f, mediaTooltipStyle.CalcSize(new GUIContent(mediaTooltip)).x));
            float height = mediaTooltipStyle.CalcHeight(new GUIContent(mediaTooltip), width);
            Vector2 mouse = Event.current.mousePosition;
            float x = Mathf.Clamp(mouse.x + 12f, 8f, Mathf.Max(8f, window.width - width - 8f));
            float y = Mathf.Clamp(mouse.y + 18f, 8f, Mathf.Max(8f, window.height - height - 8f));
            GUI.Box(new Rect(x, y, width, height), mediaTooltip, mediaTooltipStyle);
        }

        /// <summary>
        /// Removes every reference part and the ruler pins tied to them in one step. It refuses,
        /// with a message, whenever ordinary parts or the root would be affected.
        /// </summary>
        void RemoveAllReferences() {
            // Busy blocks a second removal from starting while one is in progress.
            if (HelperRemovalSnapshot.Busy) return;
            EditorLogic editor = EditorLogic.fetch;
            if (editor == null || editor.ship == null) return;
            // A part held in hand or a pending spawn would fall outside the snapshot, so both must
            // be cleared first.
            if (spawning || EditorLogic.SelectedPart != null) {
                Ui.Message("들고 있는 파츠를 내려놓으세요.", 4f); return;
            }
            Part[] snapshot = editor.ship.parts.Where(p => p != null).ToArray();
            HashSet<Part> removal;
            // The seeds are parts with a reference module. Parts with a reference or ruler marker
            // module may join the result. Neighbours are the parts below, plus nested Part
            // components, and the part above. A false result leads to refusal below.
            bool traversable = ReferenceRemovalSafety.TryCollect(snapshot, p => p.FindModuleImplementing<ModuleCraftReferenceImage>() != null,
                p => p.FindModuleImplementing<ModuleCraftReferenceImage>() != null || p.FindModuleImplementing<ModuleCraftRulerMarker>() != null,
                p => p.children.Concat(p.GetComponentsInChildren<Part>(true).Where(c => c != p)), p => p.parent, out removal);
            // With no reference parts on the ship there is nothing to do, and no message is shown.
            if (removal.Count == 0) return;
            if (!traversable) {
                Ui.Message("일반 부품이 연결되어 있어 제거할 수 없습니다. 먼저 일반 부품을 기체에 연결하세요.", 6f); return;
            }
            // A compound part that stays on the ship must not have its target among the removed
            // parts.
            if (snapshot.OfType<CompoundPart>().Any(p => !removal.Contains(p) && p.target != null && removal.Contains(p.target))) {
                Ui.Message("일반 부품이 연결되어 있어 제거할 수 없습니다. 먼저 일반 부품을 기체에 연결하세요.", 6f); return;
            }
            // The root cannot be removed, so the user is asked to make a stock part the root
            // first.
            if (removal.Contains(EditorLogic.RootPart)) {
                Ui.Message("스톡 파츠를 중심파츠로 지정한 뒤 저장하세요.", 5f); return;
            }
            Part[] pins = removal.Where(p => p.FindModuleImplementing<ModuleCraftRulerMarker>() != null).ToArray();
            RulerController ruler = RulerController.Active;
            // Every pin needs an active ruler that allows its deletion. Otherwise nothing is
            // removed.
            if (pins.Any(p => ruler == null || !ruler.CanDeletePin(p))) {
                Ui.Message("일반 부품이 연결되어 있어 제거할 수 없습니다. 먼저 일반 부품을 기체에 연결하세요.", 6f); return;
            }
            // A selected continuation may be shared by several references. Delete
            // the transitive downstream closure so none remains attached.
            if (pins.Length > 0) removal.UnionWith(ruler.ExpandRemovalPins(pins));
            HashSet<Part> recheck;
            // After the pins are widened, the set is collected again, with the whole set as seeds.
            // It must still be closed and equal to itself, must not hold the root, and no
            // remaining compound part may target it.
            if (!ReferenceRemovalSafety.TryCollect(snapshot, p => removal.Contains(p),
                p => p.FindModuleImplementing<ModuleCraftReferenceImage>() != null
                    || p.FindModuleImplementing<ModuleCraftRulerMarker>() != null,
                p => p.children.Concat(p.GetComponentsInChildren<Part>(true).Where(c => c != p)), p => p.parent, out recheck)
                || !recheck.SetEquals(removal) || removal.Contains(EditorLogic.RootPart)
                || snapshot.OfType<CompoundPart>().Any(p => !removal.Contains(p)
                    && p.target != null && removal.Contains(p.target))) {
                Ui.Message("일반 부품이 연결되어 있어 제거할 수 없습니다. 먼저 일반 부품을 기체에 연결하세요.", 6f); return;
            }
            HelperRemovalSnapshot helperSnapshot = null;
            bool mutationStarted = false;
            // Busy is set before the try block, and finally always clears it, even on failure.
            HelperRemovalSnapshot.Busy = true;
            try {
                ShipConstruct ship = editor.ship;
                // The snapshot records the editor state for a possible restore. RequireCurrent
                // between the steps checks that state still holds before each further change.
                helperSnapshot = new HelperRemovalSnapshot(editor, null);
                // A craft file backup is written before any change, and the failure message below
                // points the user to it.
                CraftBackup.Save(ship, "BeforeReferenceRemoval");
                helperSnapshot.RequireCurrent();
                editor.SetBackup();
                helperSnapshot.RequireCurrent();
                // From here on a failure must try to restore, since parts are about to be
                // detached.
                mutationStarted = true;
                HelperRemovalSnapshot detached = helperSnapshot.Detach(removal, false);
                GameEvents.onEditorShipModified.Fire(ship);
                detached.RequireCurrent();
                editor.SetBackup();
                detached.RequireCurrent();
                // The selection and slider are dropped before the parts are destroyed, so no later
                // frame touches a destroyed module.
                selected = null; dial = 0f;
                InputLockManager.RemoveControlLock(PickLock);
                if (ruler != null) ruler.ForgetRemovedPins(removal);
                // Parts are destroyed only after detaching, firing the event and taking the
                // backup, so the editor's saved state already excludes them.
                foreach (Part part in removal) if (part != null) Destroy(part.gameObject);
            } catch (Exception ex) {
                string failure = ex.Message;
                // A restore is tried only once detaching may have begun. The longer message is
                // given only when the restore fails and the snapshot owns the context.
                if (mutationStarted && helperSnapshot != null) {
                    bool restored = false;
                    try { restored = helperSnapshot.TryRestore(); }
                    catch (Exception restoreEx) { UnityEngine.Debug.LogException(restoreEx); }
                    if (!restored && helperSnapshot.OwnsContext)
                        failure = "일부 변경을 복구하지 못했습니다. SaveFile/Backup_Craft의 적용 전 백업을 사용하세요: " + failure;
                }
                UnityEngine.Debug.LogException(ex);
                Ui.Message(failure, 5f);
            } finally { HelperRemovalSnapshot.Busy = false; }
        }

        /// <summary>
        /// Counts the part and all of its ancestors. With root→a→b, b gives 3. The visited set ends
        /// the walk if the parent chain loops.
        /// </summary>
        static int ReferenceDepth(Part part) {
            int result = 0;
            for (HashSet<Part> visited = new HashSet<Part>(); part != null && visited.Add(part); part = part.parent) result++;
            return result;
        }
        /// <summary>
        /// Lists the attach nodes that are not null, followed by the surface attach node when there
        /// is one.
        /// </summary>
        static IEnumerable<AttachNode> ReferenceNodes(Part part) {
            return (part.attachNodes ?? new List<AttachNode>()).Where(n => n != null)
                .Concat(part.srfAttachNode == null ? new AttachNode[0] : new[] { part.srfAttachNode });
        }

        /// <summary>
        /// Returns true for anything that is not a reference part on the editor ship or in hand.
        /// For a reference part it runs the same checks as bulk removal, shows the reason and
        /// returns false when deletion would affect ordinary parts.
        /// </summary>
        public static bool CanDeleteReference(Part part) {
            if (part == null || part.FindModuleImplementing<ModuleCraftReferenceImage>() == null) return true;
            EditorLogic editor = EditorLogic.fetch;
            if (editor == null || editor.ship == null || (!editor.ship.parts.Contains(part)
                && EditorLogic.SelectedPart != part)) return true;
            // The held part is added to the scan, because it is not yet in ship.parts.
            IEnumerable<Part> scan = editor.ship.parts.Concat(new[] { part, EditorLogic.SelectedPart });
            Part[] snapshot = scan.Where(p => p != null).Distinct().ToArray(); HashSet<Part> removal;
            bool traversable = ReferenceRemovalSafety.TryCollect(snapshot, p => p == part,
                p => p.FindModuleImplementing<ModuleCraftReferenceImage>() != null
                    || p.FindModuleImplementing<ModuleCraftRulerMarker>() != null,
                p => p.children.Concat(p.GetComponentsInChildren<Part>(true).Where(c => c != p)), p => p.parent, out removal);
            if (removal.Contains(EditorLogic.RootPart)) {
                Ui.Message("스톡 파츠를 중심파츠로 지정한 뒤 저장하세요.", 5f); return false;
            }
            RulerController ruler = RulerController.Active;
            if (!traversable || snapshot.OfType<CompoundPart>().Any(p => !removal.Contains(p)
                && p.target != null && removal.Contains(p.target)) || removal.Any(p =>
                    p.FindModuleImplementing<ModuleCraftRulerMarker>() != null && (ruler == null || !ruler.CanDeletePin(p)))) {
                Ui.Message("일반 부품이 연결되어 있어 제거할 수 없습니다. 먼저 일반 부품을 기체에 연결하세요.", 6f); return false;
            }
            return true;
        }

        /// <summary>
        /// A spawn is still valid only while its version is the newest, the editor scene, editor,
        /// ship and root are the same ones as at its start, and no save-as is pending.
        /// </summary>
        bool ReferenceSpawnCurrent(EditorLogic owner, ShipConstruct ship, Part root, int version) {
            return version == referenceSpawnVersion && HighLogic.LoadedSceneIsEditor
                && !EditorFileActions.SaveAsPending && owner != null && ReferenceEquals(owner, EditorLogic.fetch)
                && ReferenceEquals(ship, owner.ship) && root != null && EditorLogic.RootPart == root;
        }
        // One suspended spawn may still resume after disable/destroy/new workflow.
        void CancelPendingReferenceSpawn() { referenceSpawnVersion++; spawning = false; }
        /// <summary>
        /// Shows the reason in three places: the picker's status line, a screen message and the
        /// log.
        /// </summary>
        void SpawnFailure(string reason) {
            message = reason; Ui.Message(reason, 7f); UnityEngine.Debug.LogWarning("[CraftHelper] Reference placement: " + reason);
        }

        /// <summary>
        /// Disabling bumps the version, so a suspended coroutine stops the next time it checks.
        /// </summary>
        void OnDisable() { CancelPendingReferenceSpawn(); }
        void OnDestroy() {
            CancelPendingReferenceSpawn();
            CloseProperties();
            InputLockManager.RemoveControlLock(PickLock);
            InputLockManager.RemoveControlLock(LockId);
        }

        /// <summary>
        /// file is the key passed to SetImage: the file name for images and the relative path for
        /// models. type is the upper-case extension, so "photo.png" gives "PNG".
        /// </summary>
        sealed class MediaFile {
            public readonly string file, name, date, type;
            public MediaFile(string path, string relative) {
                file = relative; name = Path.GetFileName(path);
                date = new FileInfo(path).LastWriteTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                type = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            }
        }
        /// <summary>
        /// Called from a row click. It checks the editor, waits for the mouse to be released,
        /// spawns the reference part into the hand and assigns the file. Each wait point checks the
        /// version again.
        /// </summary>
        IEnumerator SpawnImage(string file) {
            if (spawning) yield break;
            var editor = EditorLogic.fetch; var ship = editor == null ? null : editor.ship; var root = EditorLogic.RootPart;
            if (!HighLogic.LoadedSceneIsEditor || editor == null || ship == null || root == null || EditorFileActions.SaveAsPending) {
                SpawnFailure("먼저 기체를 불러오세요."); yield break;
            }
            if (EditorLogic.SelectedPart != null) { SpawnFailure("들고 있는 파츠를 내려놓으세요."); yield break; }
            // The reference is a normal part entry. If it is missing, the log records whether its
            // config file exists, to show whether the install is incomplete.
            var info = PartLoader.getPartInfoByName("CraftSettingsReferenceImage");
            if (info == null) {
                SpawnFailure("이미지용 임시 부품을 불러오지 못했습니다. CraftHelper 전체를 설치하고 재시작하세요. 계속되면 KSP.log를 확인하세요.");
                UnityEngine.Debug.LogWarning("[CraftHelper] Missing PartLoader entry CraftSettingsReferenceImage; config exists=" + File.Exists(Path.Combine(ModPaths.Folder, "Parts/ReferenceImage.cfg")) + "; install=" + ModPaths.Folder);
                yield break;
            }
            spawning = true;
            // The new version marks this attempt as the newest. Any cancel or newer spawn after
            // this makes it out of date.
            int version = ++referenceSpawnVersion;
            // Wait until the mouse button is released.
            yield return null;
            // Waits while the button is held, so the click on the list row is not taken as the
            // click that places the part.
            while (Input.GetMouseButton(0)) {
                if (!ReferenceSpawnCurrent(editor, ship, root, version)) {
                    // A newer request/teardown owns the flag at this point.
                    if (version == referenceSpawnVersion) spawning = false;
                    yield break;
                }
                yield return null;
            }
            if (!ReferenceSpawnCurrent(editor, ship, root, version) || EditorLogic.SelectedPart != null) {
                if (version == referenceSpawnVersion) spawning = false;
                yield break;
            }
            Part spawned = null;
            try {
                // After SpawnPart the code expects the new part as EditorLogic.SelectedPart, not
                // yet in ship.parts, and with the same part name.
                editor.SpawnPart(info);
                if (!ReferenceSpawnCurrent(editor, ship, root, version)) throw new OperationCanceledException();
                Part inner = EditorLogic.SelectedPart;
                var reference = inner == null ? null : inner.FindModuleImplementing<ModuleCraftReferenceImage>();
                if (reference == null || inner.partInfo == null || inner.partInfo.name != info.name || ship.parts.Contains(inner)) {
                    throw new InvalidOperationException("이미지 파츠 선택에 실패했습니다.");
                }
                spawned = inner;
                reference.SetImage(file);
                // SetImage can take time or change state, so the attempt must still be the newest
                // and the part still held afterwards.
                if (!ReferenceSpawnCurrent(editor, ship, root, version) || EditorLogic.SelectedPart != spawned) {
                    throw new OperationCanceledException();
                }
                message = "기체 표면을 좌클릭해 배치하세요. Move(2)로 기체 옆까지 옮길 수 있습니다.";
            } catch (Exception ex) {
                // Cleanup and messages happen only while this attempt is the newest. A newer
                // attempt or a teardown owns the editor state otherwise.
                if (ReferenceSpawnCurrent(editor, ship, root, version)) {
                    // The part is destroyed only if it is still held, not attached, and passes
                    // CanDeleteReference.
                    if (spawned != null && EditorLogic.SelectedPart == spawned
                        && !ship.parts.Contains(spawned) && CanDeleteReference(spawned)) editor.DestroySelectedPart();
                    message = "이미지 추가 실패: " + ex.Message; Ui.Message(message, 5f); UnityEngine.Debug.LogException(ex);
                }
            } finally {
                // Clear only our own attempt; never let an old cancelled cleanup
                // disable a newer pending spawn.
                if (version == referenceSpawnVersion) spawning = false;
            }
        }
    }
}
