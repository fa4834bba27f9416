/*
 * Runs as a Unity MonoBehaviour in the KSP editor. On Start it adds a set of sibling editor
 * components and a launcher button, then draws a docked IMGUI shell each GUI pass: a header menu
 * bar, a secondary toolbar and a sidebar, plus floating history, notes, help, exit and
 * part-connection windows. Most clicks inside OnGUI only store a delegate in pendingAction, which
 * Update runs once, outside the GUI pass. The connection code snapshots every part into PartState,
 * rewires parent links, attach nodes and autostrut modes, then restores and verifies world poses.
 * RequireFlattenContext checks after each step that the editor, ship, root and part set are
 * unchanged; otherwise the snapshot is rolled back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using KSP.UI.Screens;

namespace CraftSettings {
/// <summary>
/// KSP creates this component whenever a VAB or SPH editor scene starts, because the once flag is
/// false, and destroys it with that scene, which is when OnDestroy runs.
/// </summary>
[KSPAddon(KSPAddon.Startup.EditorAny, false)]
public sealed class CraftSettingsAddon : MonoBehaviour {
    /// <summary>
    /// Name of the InputLockManager control lock that OnGUI sets while the pointer is over one of
    /// these windows. Hiding, Close and OnDestroy remove it under the same name, so setting and
    /// removing stay paired.
    /// </summary>
    const string LockId = "CraftSettings.Window";
    /// <summary>
    /// Null until AddButton succeeds. AddButton checks it, so a second launcher-ready event cannot
    /// add a duplicate button.
    /// </summary>
    ApplicationLauncherButton button;
    Texture2D icon;
    /// <summary>
    /// Starts true, so the shell shows as soon as the editor opens. The launcher's on callback sets
    /// it and Close clears it; MainUiVisible also requires the UI not to be hidden and the Parts
    /// screen.
    /// </summary>
    bool visible = true;
    bool historyVisible;
    bool notesVisible;
    bool helpVisible;
    /// <summary>
    /// Recomputed each OnGUI from the header label widths. The 360 only applies to SidebarBounds or
    /// PointerOverWindow calls made before the first GUI pass.
    /// </summary>
    float preferredHeaderWidth = 360f;
    /// <summary>
    /// Layout cached by OnGUI before any window is drawn. DrawHeader, DrawSecondary, DrawSidebar
    /// and SidebarButtonRect read it, so they are only correct when called from within that pass.
    /// </summary>
    EditorDockRects docks;
    /// <summary>
    /// Which header dropdown is open. It is cleared by Escape, by a click outside, by choosing an
    /// item, by the help button, by Close, and whenever the header has zero width.
    /// </summary>
    HeaderMenu headerMenu = HeaderMenu.None;
    /// <summary>
    /// menuRect is placed by ToggleMenu. The other rects keep the user's drag position between
    /// frames; OnGUI re-clamps history and help to the screen but not notes.
    /// </summary>
    Rect menuRect, historyWindow = new Rect(310f, 100f, 360f, 470f), notesWindow = new Rect(310f, 100f, 360f, 300f), helpWindow = new Rect(420f, 150f, 700f, 460f);
    /// <summary>
    /// Kept parallel with sidebarLabels. Index 0 opens the controller window, index 1 toggles
    /// history and index 2 the notes.
    /// </summary>
    readonly string[] sidebarIcons = { "kal", "history", "note" };
    /// <summary>
    /// Shown through L10n.Text both as the sidebar button label and as its dock tooltip in OnGUI.
    /// </summary>
    readonly string[] sidebarLabels = { "KAL 컨트롤러 설정", "작업 내역", "메모" };
    bool exitVisible;
    /// <summary>
    /// Only x and y carry over between frames; OnGUI recomputes size and centres the dialog before
    /// each draw.
    /// </summary>
    Rect exitRect = new Rect(0, 0, 430, 120);
    /// <summary>
    /// A single-slot action queue drained by Update. Most buttons overwrite it, so only the last
    /// click in a frame runs; ConfirmPartConnection appends with += instead.
    /// </summary>
    Action pendingAction;
    /// <summary>
    /// Feedback text under the connection control, written by every apply, restore and refusal path
    /// and drawn by DrawFlattenControl.
    /// </summary>
    string status = "";
    /// <summary>
    /// Snapshot of every part taken before the last legacy-toggle or selective flatten. While it is
    /// non-null, the next press of the same control restores it instead of applying again.
    /// </summary>
    List<PartState> flattenBackup;
    /// <summary>
    /// flattenShip and flattenRoot record which ship and root the snapshot belongs to.
    /// ValidateFlattenBackup drops all three fields together once either no longer matches the
    /// editor.
    /// </summary>
    ShipConstruct flattenShip;
    Part flattenRoot;
    /// <summary>
    /// True when the backup came from FlattenSelected and false for a full flatten. Each path
    /// refuses to undo the other's backup and tells the user to restore first.
    /// </summary>
    bool selectiveMode;
    /// <summary>
    /// Set for the duration of any apply or restore and cleared in finally. While set, the apply
    /// and restore methods return at once, and an exception cannot leave it stuck.
    /// </summary>
    bool flattenBusy;
    int helpCategory;
    /// <summary>
    /// -1 means no pending change. A category click is only applied on the next Layout event, so
    /// the Layout and Repaint passes of GUILayout see the same content.
    /// </summary>
    int pendingHelpCategory = -1;
    Vector2 helpCategoryScroll, helpContentScroll;
    /// <summary>
    /// menuVisible is the dropdown and confirmVisible the dialog. applying stays true from
    /// confirmation until the queued action finishes, and keeps the control disabled in the
    /// meantime.
    /// </summary>
    bool connectionMenuVisible, connectionConfirmVisible, connectionApplying;
    /// <summary>
    /// Index into connectionNames. 0 is the "none" entry; 1 to 3 are passed straight to
    /// ExecutePartConnection as the mode.
    /// </summary>
    int connectionChoice;
    /// <summary>
    /// Captured in screen coordinates by DrawPartConnectionControl, which may run inside another
    /// window. DrawPartConnectionWindows, drawn at top level, can then anchor the dropdown under
    /// the button.
    /// </summary>
    float connectionControlWidth;
    Rect connectionControlRect, connectionMenuRect, connectionConfirmRect;
    /// <summary>
    /// State captured when an option is picked. The queued action compares it with the live ship
    /// and cancels if anything moved in between.
    /// </summary>
    ConnectionRequest connectionRequest;
    /// <summary>
    /// Order matters: the index is the mode. 1 reparents every part to the root, 2 reparents only
    /// parts with no robotic ancestor, and 3 keeps the hierarchy and only sets autostrut to Root.
    /// </summary>
    static readonly string[] connectionNames = new [] { "없음", "모든 부품을 중심부품에 연결", "고정 부품만 중심부품에 연결", "모든 부품 중심 오토스트럿" };

    /// <summary>
    /// File, Add and Edit open dropdowns; the settings and help header buttons act directly and
    /// have no entry here.
    /// </summary>
    enum HeaderMenu { None, File, Add, Edit }

    /// <summary>
    /// Parts and Parents are parallel arrays: Parents[i] is the parent that Parts[i] had when the
    /// option was picked.
    /// </summary>
    sealed class ConnectionRequest {
        public EditorLogic Editor;
        public ShipConstruct Ship;
        public Part Root;
        public Part[] Parts;
        public Part[] Parents;
    }

    /// <summary>
    /// Snapshot of one part's world pose, hierarchy links, attach-node links, scale and autostrut
    /// mode. Children and nodes are copied into new lists, so later edits to the part's own lists
    /// do not change it. The AttachNode objects themselves are shared, and only their attachedPart
    /// and id are captured. The surface node is appended to nodes so that the same index loop
    /// restores its link.
    /// </summary>
    sealed class PartState {
        public readonly Part Part;
        public readonly Vector3 Position;
        readonly Quaternion rotation, attRotation, attRotation0;
        readonly Vector3 attPos0, localScale;
        readonly Part parent, potentialParent;
        readonly Transform transformParent;
        readonly List<Part> children;
        readonly AttachModes mode;
        readonly Part.AutoStrutMode autoStrut;
        readonly AttachNode surface;
        readonly List<AttachNode> nodes;
        readonly List<Part> targets;
        readonly List<uint> targetIds;
        public PartState(Part p) {
            Part = p; Position = p.transform.position; rotation = p.transform.rotation;
            parent = p.parent; transformParent = p.transform.parent; localScale = p.transform.localScale;
            potentialParent = p.potentialParent; children = p.children.ToList(); mode = p.attachMode;
            autoStrut = p.autoStrutMode; attPos0 = p.attPos0; attRotation = p.attRotation; attRotation0 = p.attRotation0;
            surface = p.srfAttachNode; nodes = p.attachNodes.ToList(); if (surface != null) nodes.Add(surface);
            // targets and targetIds are index-aligned with nodes, which RestoreStructure relies
            // on.
            targets = nodes.Select(n => n.attachedPart).ToList();
            targetIds = nodes.Select(n => n.attachedPartId).ToList();
        }
        /// <summary>
        /// Sets the world pose only. Callers order parts by PartDepth, parents first, because
        /// moving a parent transform afterwards would shift children that were already placed.
        /// </summary>
        public void RestorePose() { Part.transform.SetPositionAndRotation(Position, rotation); }
        /// <summary>
        /// The tolerances are 0.0001 units of position and 0.01 degrees of rotation. The throw
        /// sends the caller into its catch, which rolls back.
        /// </summary>
        public void VerifyPose() {
            if (Vector3.Distance(Part.transform.position, Position) > 0.0001f ||
                Quaternion.Angle(Part.transform.rotation, rotation) > 0.01f)
                throw new InvalidOperationException("위치 또는 회전 검증 실패");
        }
        /// <summary>
        /// Restores links but not the pose. SetParent keeps world space, so callers follow with
        /// RestorePose. Reassigning srfAttachNode to the captured object, or null, also undoes a
        /// surface node that flattening created.
        /// </summary>
        public void RestoreStructure() {
            Part.parent = parent; Part.children.Clear(); Part.children.AddRange(children);
            Part.potentialParent = potentialParent; Part.transform.SetParent(transformParent, true);
            Part.attachMode = mode; Part.transform.localScale = localScale; Part.autoStrutMode = autoStrut;
            Part.attPos0 = attPos0; Part.attRotation = attRotation; Part.attRotation0 = attRotation0;
            Part.srfAttachNode = surface;
            for (int i = 0; i < nodes.Count; i++) { nodes[i].attachedPart = targets[i]; nodes[i].attachedPartId = targetIds[i]; }
        }
    }

    public bool MainUiVisible {
        // False when there is no editor screen other than Parts; a null EditorLogic counts as
        // visible, so only the launcher flag and the hidden state apply.
        get { EditorLogic e = EditorLogic.fetch; return visible && !EditorUiVisibility.Hidden && (e == null || e.editorScreen == EditorScreen.Parts); }
    }
    public bool HistoryUiVisible { get { return MainUiVisible && historyVisible; } }
    public Rect SidebarBounds { get { return EditorDockPlacement.Current(preferredHeaderWidth).Sidebar; } }

    /// <summary>
    /// Folder creation and settings loading are wrapped so that a failure is only logged and every
    /// component is still added. Settings load after the first five components and before the rest.
    /// </summary>
    void Start() {
        try { CraftBackup.EnsureFolders(); } catch (Exception e) { Debug.LogWarning("[CraftHelper] SaveFile: " + e.Message); }
        StockCraftSaveFilter.Install();
        gameObject.AddComponent<EditorUiInput>();
        gameObject.AddComponent<EditorNoticeOverlay>();
        gameObject.AddComponent<EditorUiVisibility>();
        gameObject.AddComponent<IconTooltipOverlay>();
        gameObject.AddComponent<EditorToolShortcuts>();
        try { EditorPreferences.Load(); } catch (Exception e) { Debug.LogWarning("[CraftHelper] Settings: " + e.Message); }
        gameObject.AddComponent<RulerController>();
        gameObject.AddComponent<ReferenceImageController>();
        gameObject.AddComponent<ReferenceSliceController>();
        gameObject.AddComponent<PartPropertyEditor>();
        gameObject.AddComponent<KerbalPropertiesWindow>();
        gameObject.AddComponent<MeasurementWindow>();
        gameObject.AddComponent<MeasurementPropertiesWindow>();
        gameObject.AddComponent<SettingsWindow>();
        gameObject.AddComponent<EditorViewport>();
        gameObject.AddComponent<EditorAxisGizmo>();
        gameObject.AddComponent<EditorSettingsWindow>();
        gameObject.AddComponent<ToolAutoMeasure>();
        gameObject.AddComponent<VesselPropertiesWindow>();
        gameObject.AddComponent<PartRemovalController>();
        gameObject.AddComponent<KalControllerWindow>();
        gameObject.AddComponent<CraftNotes>();
        gameObject.AddComponent<CraftHistory>();
        EditorMoveLimit.Install();
        // Registers for later launcher readiness and also tries now, in case the launcher is
        // already ready; AddButton's guards make the double call harmless.
        GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
        AddButton();
    }
    void AddButton() {
        // Does nothing while a button exists or the launcher is not ready, so it is safe to call
        // from both Start and the event.
        if (button != null || !ApplicationLauncher.Ready) return;
        // The plain white texture is a fallback for when the themed logo is null.
        icon = DarkTheme.LogoTexture; if (icon == null) icon = Texture2D.whiteTexture;
        button = ApplicationLauncher.Instance.AddModApplication(
            () => { visible = true; }, Close, () => IconTooltipUi.SetExternalHover(true, "CraftHelper"),
            () => IconTooltipUi.SetExternalHover(false, "CraftHelper"), null, null, ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.VAB, icon);
        // Syncs the button to visible without invoking the on or off callbacks.
        if (visible) button.SetTrue(false); else button.SetFalse(false);
    }
    /// <summary>
    /// Hides the shell, cancels any connection dialog, turns the slicer off, closes menus and the
    /// exit dialog, and releases the input lock. The history, notes and help flags are left as they
    /// were, so those windows come back on reopen.
    /// </summary>
    void Close() {
        visible = false; CancelPartConnection();
        ReferenceSliceController slicer = GetComponent<ReferenceSliceController>();
        if (slicer != null) slicer.SetActive(false);
        headerMenu = HeaderMenu.None; exitVisible = false; InputLockManager.RemoveControlLock(LockId);
    }
    /// <summary>
    /// Pumps the save-as flow every frame, then runs at most one queued action outside the GUI
    /// pass. The slot is cleared before the call, so a throwing action does not repeat; the error
    /// is logged and shown for 5 seconds.
    /// </summary>
    void Update() {
        EditorFileActions.PumpSaveAs();
        Action action = pendingAction; pendingAction = null;
        if (action == null) return;
        try { action(); }
        catch (Exception e) { Debug.LogException(e); Ui.Message(e.Message, 5f); }
    }
    void OnGUI() {
        // When the UI is hidden, the lock must be dropped here, because PointerOverWindow is never
        // reached.
        if (!MainUiVisible) { InputLockManager.RemoveControlLock(LockId); return; }
        // The 46 px left inset, five label widths and a 24 px margin. With every label at the 40
        // px minimum this gives 46 + 200 + 24 = 270.
        preferredHeaderWidth = 46f +
            HeaderTextWidth(L10n.Text("파일")) + HeaderTextWidth(L10n.Text("추가")) +
            HeaderTextWidth(L10n.Text("편집")) + HeaderTextWidth(L10n.Text("설정")) +
            HeaderTextWidth(L10n.Text("도움말")) + 24f;
        docks = EditorDockPlacement.Current(preferredHeaderWidth);
        // Escape only closes the dropdown or the exit dialog and consumes the key. The connection
        // windows handle their own Escape later in DrawPartConnectionWindows.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape && (headerMenu != HeaderMenu.None || exitVisible)) {
            headerMenu = HeaderMenu.None; exitVisible = false; Event.current.Use();
        }
        // A click outside the dropdown, header and toolbar closes the dropdown. It passes the
        // gesture to EditorUiInput and marks the event used, so later controls in this pass do not
        // act on the same click.
        if (headerMenu != HeaderMenu.None && Event.current.type == EventType.MouseDown &&
            !menuRect.Contains(Event.current.mousePosition) &&
            !docks.Header.Contains(Event.current.mousePosition) &&
            !docks.Secondary.Contains(Event.current.mousePosition)) {
            headerMenu = HeaderMenu.None;
            EditorUiInput.CaptureCurrentPointerGesture();
            Event.current.Use();
        }
        // The dropdown is anchored to the header, so it is forced closed when the header has no
        // width.
        if (docks.Header.width > 0f) {
            DarkTheme.FlatDockWindow(GetInstanceID(), docks.Header, DrawHeader, false, true, true);
            // Each window XORs a different constant into the instance id to get its own IMGUI
            // window id.
            DarkTheme.SecondaryDockWindow(GetInstanceID() ^ 0x3C550003,
                docks.Secondary, DrawSecondary);
        } else headerMenu = HeaderMenu.None;
        DarkTheme.DockWindow(GetInstanceID() ^ 0x3C550001, docks.Sidebar, DrawSidebar, null, false);
        if (headerMenu != HeaderMenu.None)
            DarkTheme.FlatDockWindow(GetInstanceID() ^ 0x3C550004, menuRect, DrawMenu, false, false,
                headerMenu == HeaderMenu.File || headerMenu == HeaderMenu.Add || headerMenu == HeaderMenu.Edit);
        // Width is at most 430 and 16 px narrower than the screen; height follows the wrapped
        // message. For example, a 400 px screen gives width 384 and x = 8.
        if (exitVisible) {
            exitRect.width = Mathf.Min(430f, Screen.width - 16f);
            float messageHeight = DarkTheme.Skin.label.CalcHeight(
                new GUIContent(L10n.Text(ExitDialogLayout.Message(HasExitCraft()))), exitRect.width - 28f);
            exitRect.height = ExitDialogLayout.Height(messageHeight);
            exitRect.x = (Screen.width - exitRect.width) * 0.5f;
            exitRect.y = (Screen.height - exitRect.height) * 0.5f;
            exitRect = DarkTheme.DockWindow(GetInstanceID() ^ 0x3C550005, exitRect, DrawExit, L10n.Text("종료하기"), true);
        }
        if (historyVisible) {
            // Width tracks the screen minus 24, between 180 and 360. A 300 px screen gives 276,
            // and x is then clamped so the window stays fully on screen.
            historyWindow.width = Mathf.Min(360f, Mathf.Max(180f, Screen.width - 24f));
            historyWindow.height = Mathf.Min(470f, Mathf.Max(180f, Screen.height - 40f));
            historyWindow.x = Mathf.Clamp(historyWindow.x, 0f, Mathf.Max(0f, Screen.width - historyWindow.width));
            historyWindow.y = Mathf.Clamp(historyWindow.y, 0f, Mathf.Max(0f, Screen.height - historyWindow.height));
            historyWindow = Ui.FixedWindow(GetInstanceID() ^ 0x3C550002, historyWindow, DrawHistory, "작업 내역");
        }
        // Unlike history and help, the notes window keeps its fixed size and is not clamped to the
        // screen.
        if (notesVisible) notesWindow = Ui.FixedWindow(GetInstanceID() ^ 0x3C55000A, notesWindow, DrawNotes, "메모");
        if (helpVisible) {
            helpWindow.width = Mathf.Min(700f, Mathf.Max(180f, Screen.width - 24f));
            helpWindow.height = Mathf.Min(460f, Mathf.Max(140f, Screen.height - 40f));
            helpWindow.x = Mathf.Clamp(helpWindow.x, 0f, Mathf.Max(0f, Screen.width - helpWindow.width));
            helpWindow.y = Mathf.Clamp(helpWindow.y, 0f, Mathf.Max(0f, Screen.height - helpWindow.height));
            helpWindow = Ui.FixedWindow(GetInstanceID() ^ 0x3C550006, helpWindow, DrawHelp, "도움말");
        }
        // Drawn after the other windows; it also cancels any open connection dialog once the craft
        // has fewer than two countable parts.
        DrawPartConnectionWindows();
        // Tooltips use screen-space button rects, because they are drawn outside the sidebar
        // window.
        for (int i = 0; i < sidebarIcons.Length; i++)
            DarkTheme.DrawDockTooltip(SidebarButtonRect(i, true), L10n.Text(sidebarLabels[i]));
        // The lock is re-evaluated every GUI event, so it is released as soon as the pointer
        // leaves every window and no menu or dialog is open.
        if (PointerOverWindow()) InputLockManager.SetControlLock((ControlTypes)57040923788288UL, LockId);
        else InputLockManager.RemoveControlLock(LockId);
    }
    void DrawHeader(int id) {
        string file = L10n.Text("파일"), add = L10n.Text("추가"), edit = L10n.Text("편집"),
            settings = L10n.Text("설정"), help = L10n.Text("도움말");
        float fileWidth = HeaderTextWidth(file), addWidth = HeaderTextWidth(add), editWidth = HeaderTextWidth(edit),
            settingsWidth = HeaderTextWidth(settings), helpWidth = HeaderTextWidth(help);
        // When labels do not fit, every button shrinks by the same factor. For example, a 300 px
        // header with five 60 px labels gives strip 242 and scale 242 / 316 ≈ 0.77, so each button
        // is about 46 px wide.
        float stripWidth = Mathf.Max(1f, docks.Header.width - 58f);
        float scale = Mathf.Min(1f, stripWidth /
            (fileWidth + addWidth + editWidth + settingsWidth + helpWidth + 16f));
        float x = 46f;
        // Buttons are at most 23 px tall, centred vertically, start at x = 46 and are spaced 4 px
        // apart.
        float height = Mathf.Min(23f, Mathf.Max(1f, docks.Header.height - 4f));
        float y = Mathf.Max(0f, (docks.Header.height - height) * 0.5f);
        Rect fileButton = new Rect(x, y, fileWidth * scale, height); x = fileButton.xMax + 4f;
        if (DarkTheme.HeaderButton(fileButton, file)) ToggleMenu(HeaderMenu.File, fileButton, docks.Header);
        Rect addButton = new Rect(x, y, addWidth * scale, height); x = addButton.xMax + 4f;
        if (DarkTheme.HeaderButton(addButton, add)) ToggleMenu(HeaderMenu.Add, addButton, docks.Header);
        Rect editButton = new Rect(x, y, editWidth * scale, height); x = editButton.xMax + 4f;
        if (DarkTheme.HeaderButton(editButton, edit)) ToggleMenu(HeaderMenu.Edit, editButton, docks.Header);
        Rect settingsButton = new Rect(x, y, settingsWidth * scale, height); x = settingsButton.xMax + 4f;
        // Opens the settings window immediately rather than through pendingAction, and leaves any
        // open dropdown as it is.
        if (DarkTheme.HeaderButton(settingsButton, settings)) GetComponent<EditorSettingsWindow>().Open();
        Rect helpButton = new Rect(x, y, helpWidth * scale, height);
        if (DarkTheme.HeaderButton(helpButton, help)) { headerMenu = HeaderMenu.None; helpVisible = true; }
    }
    /// <summary>
    /// Each toggle acts only when its returned value differs from the current state, so drawing
    /// alone never writes preferences or toggles the viewport.
    /// </summary>
    void DrawSecondary(int id) {
        EditorViewport viewport = GetComponent<EditorViewport>();
        bool viewportEnabled = viewport != null && viewport.Enabled;
        EditorSecondaryRects secondary = EditorDockLayout.SecondaryControls(docks.Secondary.width);
        bool viewportValue = DarkTheme.HeaderToggle(secondary.Viewport, viewportEnabled, "3D");
        if (viewportValue != viewportEnabled) SetHeaderViewport(viewportValue);
        ReferenceSliceController slicer = GetComponent<ReferenceSliceController>();
        bool sliceActive = slicer != null && slicer.Active;
        bool sliceValue = DarkTheme.IconToggle(
            secondary.Slice, sliceActive, "scissors", L10n.Text("3D 자르기"), 0.82f);
        if (sliceValue != sliceActive && slicer != null) slicer.SetActive(sliceValue);
        // GUI.enabled greys out undo or redo when unavailable. finally restores the caller's value
        // even if a draw call throws.
        bool oldEnabled = GUI.enabled;
        try {
            GUI.enabled = oldEnabled && EditorUndoRedo.CanUndo;
            if (DarkTheme.SidebarButton(secondary.Undo, "undo", L10n.Text("이전"), false))
            { GUI.FocusControl(null); pendingAction = () => EditorUndoRedo.TryUndo(); }
            GUI.enabled = oldEnabled && EditorUndoRedo.CanRedo;
            if (DarkTheme.SidebarButton(secondary.Redo, "redo", L10n.Text("이후"), false))
            { GUI.FocusControl(null); pendingAction = () => EditorUndoRedo.TryRedo(); }
        } finally { GUI.enabled = oldEnabled; }
        // Written back every pass; MoveLimitButton returns the current value when it is not
        // clicked.
        EditorMoveLimit.Enabled = DarkTheme.MoveLimitButton(secondary.MoveLimit, EditorMoveLimit.Enabled);
        bool autoMeasureValue = DarkTheme.IconToggle(
            secondary.AutoMeasure, EditorPreferences.ToolAutoMeasure, "tool_auto_measure", L10n.Text("도구 자동 측정"), 1f);
        if (autoMeasureValue != EditorPreferences.ToolAutoMeasure) SetHeaderAutoMeasure(autoMeasureValue);
        if (DarkTheme.SidebarButton(secondary.HideUi, "eye", L10n.Text("UI 제거"), false))
            pendingAction = HideEditorUi;
    }
    /// <summary>
    /// Returns without action if the visibility component is missing or the UI is already hidden. A
    /// failure to install camera input is only logged, and the UI is still hidden.
    /// </summary>
    void HideEditorUi() {
        EditorUiVisibility visibility = GetComponent<EditorUiVisibility>();
        if (visibility == null || EditorUiVisibility.Hidden) return;
        try { EditorViewport.InstallCameraInput(); }
        catch (Exception exception) { Debug.LogWarning("[CraftHelper] Hidden UI camera input: " + exception); }
        visibility.Hide();
    }
    /// <summary>
    /// Clicking the open menu's own button closes it. Otherwise the menu is sized per type and
    /// placed under the button in screen coordinates, clamped inside the screen.
    /// </summary>
    void ToggleMenu(HeaderMenu target, Rect buttonRect, Rect dock) {
        if (headerMenu == target) { headerMenu = HeaderMenu.None; return; }
        headerMenu = target;
        float width = Mathf.Min(target == HeaderMenu.File ? 250f : 190f, Screen.width);
        // The row counts match DrawMenu: 9 File items with 2 separators, 3 Edit items and 2 Add
        // items.
        int rows = target == HeaderMenu.File ? 9 : target == HeaderMenu.Edit ? 3 : 2;
        float height = EditorDockLayout.MenuHeight(rows, target == HeaderMenu.File ? 2 : 0);
        // x is the button's screen x, clamped so the menu fits horizontally. y is the header's
        // bottom edge, raised if the menu would run past the bottom of the screen.
        menuRect = new Rect(Mathf.Clamp(dock.x + buttonRect.x, 0f, Mathf.Max(0f, Screen.width - width)),
            Mathf.Min(dock.yMax, Mathf.Max(0f, Screen.height - height)), width, height);
    }
    /// <summary>
    /// Each item advances y by 29 and each separator by 14, the same heights that MenuHeight is
    /// given in ToggleMenu.
    /// </summary>
    void DrawMenu(int id) {
        float y = 5f;
        if (headerMenu == HeaderMenu.File) {
            MenuItem(ref y, "저장", () => EditorFileActions.SaveNative(null));
            MenuItem(ref y, "다른 이름으로 저장…", EditorFileActions.SaveAs);
            MenuSeparator(ref y);
            MenuItem(ref y, "게임 폴더 열기", () => EditorFileActions.OpenFolder(EditorFolder.Game));
            MenuItem(ref y, "SPH 폴더 열기", () => EditorFileActions.OpenFolder(EditorFolder.SPH));
            MenuItem(ref y, "VAB 폴더 열기", () => EditorFileActions.OpenFolder(EditorFolder.VAB));
            MenuItem(ref y, "모드 폴더 열기", () => EditorFileActions.OpenFolder(EditorFolder.GameData));
            MenuItem(ref y, "깃발 폴더 열기", () => EditorFileActions.OpenFolder(EditorFolder.Flags));
            MenuItem(ref y, "백업 폴더 열기", EditorFileActions.OpenSaveFolder);
            MenuSeparator(ref y);
            // Opens the exit dialog through the queue, so it appears on the next GUI pass after
            // Update runs.
            MenuItem(ref y, "종료하기", () => exitVisible = true);
        } else if (headerMenu == HeaderMenu.Add) {
            MenuItem(ref y, "이미지", () => GetComponent<ReferenceImageController>().OpenCategory(0));
            MenuItem(ref y, "3D (OBJ/GLB)", () => GetComponent<ReferenceImageController>().OpenCategory(1));
        } else if (headerMenu == HeaderMenu.Edit) {
            MenuItem(ref y, "기체 속성", () => GetComponent<VesselPropertiesWindow>().Open());
            MenuItem(ref y, "부품 속성", () => GetComponent<PartPropertyEditor>().OpenStandalone());
            MenuItem(ref y, "커벌 속성", () => GetComponent<KerbalPropertiesWindow>().Open());
        }
    }
    /// <summary>
    /// Item rects span the menu width less 5 px on each side. A click closes the menu and queues
    /// the action instead of running it inside the GUI pass.
    /// </summary>
    void MenuItem(ref float y, string label, Action action) {
        if (DarkTheme.MenuButton(new Rect(5f, y, menuRect.width - 10f, 27f), L10n.Text(label))) { headerMenu = HeaderMenu.None; pendingAction = action; }
        y += 29f;
    }
    void MenuSeparator(ref float y) {
        Color old = GUI.color;
        GUI.color = new Color(0.34f, 0.37f, 0.41f, 0.7f);
        GUI.DrawTexture(new Rect(10f, y + 5f, menuRect.width - 20f, 1f), Texture2D.whiteTexture);
        GUI.color = old;
        y += 14f;
    }
    /// <summary>
    /// hasCraft is read at draw time for the message. The Yes action checks again when it runs: it
    /// saves before quitting if a craft is still present, and quits directly otherwise.
    /// </summary>
    void DrawExit(int id) {
        if (Ui.CloseButton(exitRect.width)) exitVisible = false;
        bool hasCraft = HasExitCraft();
        GUI.Label(new Rect(14, 46, exitRect.width - 28f, exitRect.height - 96f),
            L10n.Text(ExitDialogLayout.Message(hasCraft)), new GUIStyle(GUI.skin.label) { wordWrap = true });
        if (GUI.Button(ExitDialogLayout.Yes(exitRect.width, exitRect.height), L10n.Text("예"), DarkTheme.ConfirmStyle)) {
            exitVisible = false;
            pendingAction = () => {
                if (HasExitCraft()) EditorFileActions.SaveNative(() => Application.Quit());
                else Application.Quit();
            };
        }
        if (GUI.Button(ExitDialogLayout.No(exitRect.width, exitRect.height), L10n.Text("아니요"))) {
            exitVisible = false;
            // "No" quits without saving when there is a craft; with no craft the message has
            // nothing to decline, so it only closes the dialog.
            if (hasCraft) pendingAction = () => Application.Quit();
        }
    }
    /// <summary>
    /// Counts as a craft only when the editor, ship and root exist and the root is one of the
    /// ship's parts.
    /// </summary>
    static bool HasExitCraft() {
        return EditorLogic.fetch != null && EditorLogic.fetch.ship != null && EditorLogic.RootPart != null &&
            EditorLogic.fetch.ship.parts.Contains(EditorLogic.RootPart);
    }
    /// <summary>
    /// Measured label width plus 18 px padding, never less than 40 px.
    /// </summary>
    static float HeaderTextWidth(string text) {
        return Mathf.Max(40f, DarkTheme.Skin.label.CalcSize(new GUIContent(text)).x + 18f);
    }
    /// <summary>
    /// With screenSpace false the rect is relative to the sidebar window; with true it is offset by
    /// the sidebar's screen position for tooltips.
    /// </summary>
    Rect SidebarButtonRect(int index, bool screenSpace) {
        return new Rect((screenSpace ? docks.Sidebar.x : 0f) + 6f,
            (screenSpace ? docks.Sidebar.y : 0f) + 6f + index * EditorDockLayout.RowPitch, EditorDockLayout.ButtonSize, EditorDockLayout.ButtonSize);
    }
    void DrawSidebar(int id) {
        for (int i = 0; i < sidebarIcons.Length; i++) {
            // Only the history and notes buttons have an on state.
            bool active = i == 1 && historyVisible || i == 2 && notesVisible;
            if (DarkTheme.SidebarButton(SidebarButtonRect(i, false), sidebarIcons[i],
                L10n.Text(sidebarLabels[i]), active)) {
                // Index 0 only opens the controller window and has no on state; index 1 falls into
                // the final else branch.
                if (i == 0) GetComponent<KalControllerWindow>().Open();
                else if (i == 2) notesVisible = !notesVisible;
                else {
                    historyVisible = !historyVisible;
                    // Reopening history snaps it just right of the sidebar, aligned with the
                    // sidebar's top.
                    if (historyVisible) {
                        historyWindow.x = docks.Sidebar.xMax + 8f;
                        historyWindow.y = docks.Sidebar.y;
                    }
                }
            }
        }
    }
    void DrawHistory(int id) {
        DarkTheme.DrawWindowBody(historyWindow.width, historyWindow.height, false);
        if (Ui.CloseButton(historyWindow.width)) historyVisible = false;
        // Content is inset 12 px on each side, 44 px from the top and 12 px from the bottom. Only
        // the top 32 px strip, short of the right 42 px, drags the window.
        GUILayout.BeginArea(new Rect(12, 44, historyWindow.width - 24, historyWindow.height - 56));
        GetComponent<CraftHistory>().DrawHistory(historyWindow.width - 24f, historyWindow.height - 56f);
        GUILayout.EndArea();
        GUI.DragWindow(new Rect(0, 0, historyWindow.width - 42, 32));
    }
    void DrawNotes(int id) {
        DarkTheme.DrawWindowBody(notesWindow.width, notesWindow.height, false);
        if (Ui.CloseButton(notesWindow.width)) notesVisible = false;
        GUILayout.BeginArea(new Rect(12, 44, notesWindow.width - 24, notesWindow.height - 56));
        GetComponent<CraftNotes>().DrawNotes(notesWindow.width - 24f, notesWindow.height - 56f);
        GUILayout.EndArea();
        GUI.DragWindow(new Rect(0, 0, notesWindow.width - 42, 32));
    }
    /// <summary>
    /// Thin wrapper kept as the window callback passed to Ui.FixedWindow.
    /// </summary>
    void DrawHelp(int id) {
        DrawHelpContents(id);
    }
    /// <summary>
    /// Preferences are saved as a whole, so every other current value is passed back unchanged with
    /// only the auto-measure flag replaced. Failures are logged and shown for 5 seconds.
    /// </summary>
    void SetHeaderAutoMeasure(bool enabled) {
        try {
            EditorPreferences.Save(EditorPreferences.ActiveImperial, EditorPreferences.ActiveScale,
                EditorPreferences.ViewportEnabled, enabled, EditorPreferences.SphNoiseReduction);
        } catch (Exception exception) { Debug.LogWarning("[CraftHelper] Automatic measurement: " + exception); Ui.Message(exception.Message, 5f); }
    }
    /// <summary>
    /// Saves viewport.Enabled as read after SetEnabled, so the stored flag is the state the
    /// viewport actually reached.
    /// </summary>
    void SetHeaderViewport(bool enabled) {
        try {
            EditorViewport viewport = GetComponent<EditorViewport>();
            if (viewport == null) throw new InvalidOperationException(L10n.Text("뷰포트를 준비하지 못했습니다."));
            viewport.SetEnabled(enabled);
            EditorPreferences.Save(EditorPreferences.ActiveImperial, EditorPreferences.ActiveScale,
                viewport.Enabled, EditorPreferences.ToolAutoMeasure, EditorPreferences.SphNoiseReduction);
        } catch (Exception exception) {
            Debug.LogWarning("[CraftHelper] Header viewport: " + exception);
            Ui.Message(L10n.Text("뷰포트를 전환하지 못했습니다: ") + exception.Message, 5f);
        }
    }
    /// <summary>
    /// Public so that another window can embed the connection row and its status text in its own
    /// layout.
    /// </summary>
    public void DrawFlattenControl() {
        DrawPartConnectionControl();
        Ui.Label(status, new GUIStyle(GUI.skin.label) { wordWrap = true });
    }
    /// <summary>
    /// Full flatten in mode 2 with toggle semantics: a second call restores the snapshot instead of
    /// flattening again.
    /// </summary>
    void Flatten() { ExecutePartConnection(2, true); }
    /// <summary>
    /// Applies mode 1 to 3 to the whole ship. With legacyToggle an existing full backup is restored
    /// instead; without it the hierarchy must first pass ConnectionPartsValid. A craft file backup
    /// and an editor undo point come first. Then the changed parts are reparented onto surface
    /// nodes, poses are restored parent-first, struts applied, and everything verified before
    /// events fire. Any failure after the first mutation rolls back from the snapshot.
    /// </summary>
    void ExecutePartConnection(int mode, bool legacyToggle) {
        if (flattenBusy) return;
        if (mode < 1 || mode > 3) return;
        EditorLogic editor = EditorLogic.fetch;
        if (editor == null || editor.ship == null || editor.ship.parts.Count == 0) { status = "먼저 기체를 불러오세요."; return; }
        // Refuses while a part is held, and sets a status asking the user to drop it first.
        if (EditorLogic.SelectedPart != null) { status = "들고 있는 파츠를 내려놓은 뒤 실행하세요."; return; }
        ValidateFlattenBackup();
        if (legacyToggle && flattenBackup != null) {
            // A backup from the selective path must be undone first, so the user is told to
            // restore before running the full layout.
            if (selectiveMode) { status = "선택 배치 이전 상태로 되돌린 뒤 전체 배치를 실행하세요."; return; }
            RestoreFlatten(); return;
        }
        Part root = EditorLogic.RootPart;
        List<Part> parts = editor.ship.parts.ToList(); ShipConstruct ship = editor.ship;
        HashSet<Part> members = new HashSet<Part>(parts);
        if (root == null || !parts.Contains(root)) { status = "중심파츠를 확인할 수 없습니다."; return; }
        // Only the dropdown path validates here; the legacy path proceeds on the current hierarchy
        // as it is.
        if (!legacyToggle && !ConnectionPartsValid(parts, root)) { status = "연결 구조 검증 실패"; return; }
        // Snapshots are taken before any change. They serve both for rollback on failure and, on
        // the legacy path, as the toggle backup.
        List<PartState> states = parts.Select(p => new PartState(p)).ToList();
        bool structureChanged = false;
        flattenBusy = true;
        try {
            // Each entry maps a non-root part to its new parent. Mode 3 keeps the parent and mode
            // 1 uses the root. In mode 2, a part with a robotic ancestor keeps its parent and any
            // other part goes to the root: a wheel under a servo stays put while a tank elsewhere
            // moves to the root.
            HashSet<Part> robotic = new HashSet<Part>(parts.Where(IsRobotic));
            Dictionary<Part, Part> targets = parts.Where(p => p != root)
                .ToDictionary(p => p, p => mode == 3 ? p.parent : mode == 1 ? root :
                    NearestRoboticParent(p, robotic) != null ? p.parent : root);
            // Only parts whose parent actually changes are rewired and later announced with
            // onEditorPartPlaced.
            List<Part> changed = targets.Keys.Where(p => p.parent != targets[p]).ToList();
            // Modes 1 and 3 set Root for every part. In mode 2 a robotic part gets Off. A part
            // below a robotic part gets Off when its parent or grandparent is robotic, and
            // Grandparent otherwise. Every other part gets Root.
            Dictionary<Part, Part.AutoStrutMode> strutSettings = parts.ToDictionary(p => p,
                p => mode != 2 ? Part.AutoStrutMode.Root :
                    robotic.Contains(p) ? Part.AutoStrutMode.Off :
                    NearestRoboticParent(p, robotic) != null ?
                        (GrandparentCrossesRobotics(p, robotic) ? Part.AutoStrutMode.Off : Part.AutoStrutMode.Grandparent) :
                        Part.AutoStrutMode.Root);
            // Saves a craft file whose label names the mode; its returned path is only used in the
            // final log line.
            string backup = CraftBackup.Save(ship, mode == 1 ? "BeforeAllRootAttachment" :
                mode == 3 ? "BeforeAllRootAutoStrut" : "BeforeRootAttachment");
            RequireFlattenContext(editor, ship, root, members);
            // Records an editor undo point of the unmodified craft. The context check on each side
            // catches a ship swap during the save or backup.
            editor.SetBackup();
            RequireFlattenContext(editor, ship, root, members);
            // Set just before the first mutation, so failures before this point skip the rollback.
            structureChanged = true;
            foreach (Part p in changed) {
                Part newParent = targets[p], oldParent = p.parent;
                // Unlinks both directions on the attach nodes and removes the part from its old
                // parent's children; parts without a parent skip this.
                if (oldParent != null) {
                    ClearConnection(oldParent, p); ClearConnection(p, oldParent); oldParent.children.Remove(p);
                }
                p.parent = newParent; p.potentialParent = newParent;
                if (!newParent.children.Contains(p)) newParent.children.Add(p);
                // SetParent keeps world pose, so the part does not move when its transform parent
                // changes.
                p.transform.SetParent(newParent.transform, true);
                RequireFlattenContext(editor, ship, root, members);
                // Every rewired part becomes surface-attached to its new parent. A surface node is
                // created when the part has none.
                if (p.srfAttachNode == null) p.srfAttachNode = new AttachNode { id = "srfAttach",
                    owner = p, nodeType = AttachNode.NodeType.Surface };
                p.srfAttachNode.attachedPart = newParent; p.srfAttachNode.attachedPartId = newParent.craftID;
                p.attachMode = AttachModes.SRF_ATTACH;
                // The attach offset and rotation are expressed in the new parent's local frame, so
                // the editor keeps the part where it currently is.
                p.attPos0 = newParent.transform.InverseTransformPoint(p.transform.position);
                p.attRotation0 = Quaternion.Inverse(newParent.transform.rotation) * p.transform.rotation;
                p.attRotation = p.attRotation0;
            }
            // Parents first, by ancestor count, so a child's pose is set after its parent's final
            // move.
            foreach (PartState state in states.OrderBy(s => PartDepth(s.Part))) {
                state.RestorePose(); RequireFlattenContext(editor, ship, root, members);
            }
            // Struts are applied after poses are restored, one part at a time, with a context
            // check after each.
            foreach (Part p in parts) {
                p.autoStrutMode = strutSettings[p]; p.UpdateAutoStrut();
                RequireFlattenContext(editor, ship, root, members);
            }
            // Verification runs over all parts, and then checks that every target parent stuck,
            // before any event is fired.
            foreach (PartState state in states) state.VerifyPose();
            if (targets.Any(pair => pair.Key.parent != pair.Value)) throw new InvalidOperationException("연결 구조 검증 실패");
            foreach (Part p in changed) { GameEvents.onEditorPartPlaced.Fire(p); RequireFlattenContext(editor, ship, root, members); }
            GameEvents.onEditorShipModified.Fire(ship); RequireFlattenContext(editor, ship, root, members);
            // A second undo point records the finished state.
            editor.SetBackup(); RequireFlattenContext(editor, ship, root, members);
            // Only the legacy toggle keeps a restorable snapshot; the dropdown path clears any
            // backup and relies on the craft file and undo points.
            flattenBackup = legacyToggle ? states : null; flattenShip = legacyToggle ? ship : null;
            flattenRoot = legacyToggle ? root : null; selectiveMode = false;
            status = legacyToggle ? changed.Count + "개 연결을 정리했습니다. 로보틱스 하위 연결을 보존하고 오토스트럿을 적용했습니다. 다시 누르면 복구됩니다." : "부품 연결 설정을 적용했습니다.";
            Debug.Log("[CraftSettings] Flattened " + changed.Count + " parts. Backup: " + backup);
        } catch (Exception e) {
            if (structureChanged)
                TryRestoreFlattenStates(states, editor, ship, root, members, true);
            status = "변경을 취소했습니다: " + e.Message; Debug.LogException(e);
        } finally { flattenBusy = false; }
    }

    /// <summary>
    /// Returns false unless the part list has no nulls or duplicates and the root has no parent.
    /// Every other part's parent must be a member and list it as a child. Each child list must be
    /// distinct, non-null and point back. Each ancestor chain must stay inside the set without a
    /// cycle. No attach node may link to a non-member.
    /// </summary>
    static bool ConnectionPartsValid(List<Part> parts, Part root) {
        HashSet<Part> members = new HashSet<Part>(parts);
        if (parts.Count != members.Count || members.Contains(null) || root.parent != null)
            return false;
        foreach (Part part in parts) {
            if (part != root && (part.parent == null || !members.Contains(part.parent) ||
                !part.parent.children.Contains(part)))
                return false;
            if (part.children.Count != part.children.Distinct().Count() ||
                part.children.Any(child => child == null || !members.Contains(child) || child.parent != part))
                return false;
            // The walk starts at the part itself, so a chain that returns to any visited part is
            // rejected as a cycle.
            HashSet<Part> ancestors = new HashSet<Part>();
            for (Part ancestor = part; ancestor != null; ancestor = ancestor.parent)
                if (!members.Contains(ancestor) || !ancestors.Add(ancestor))
                    return false;
            if (part.attachNodes.Any(node => node != null && node.attachedPart != null &&
                    !members.Contains(node.attachedPart)) ||
                part.srfAttachNode != null && part.srfAttachNode.attachedPart != null &&
                    !members.Contains(part.srfAttachNode.attachedPart))
                return false;
        }
        return true;
    }
    /// <summary>
    /// Toggle that moves one selected, attached, non-robotic part directly onto the root, keeping
    /// its subtree and existing autostruts. A second press restores the snapshot; a full-flatten
    /// backup must be undone first.
    /// </summary>
    void FlattenSelected() {
        if (flattenBusy) return;
        ValidateFlattenBackup();
        EditorLogic editor = EditorLogic.fetch;
        if (editor == null || editor.ship == null || EditorLogic.RootPart == null) { status = "먼저 기체를 불러오세요."; return; }
        if (flattenBackup != null) {
            if (!selectiveMode) { status = "전체 배치를 먼저 되돌린 뒤 비교용 선택 배치를 실행하세요."; return; }
            RestoreFlatten(); return;
        }
        Part selected = EditorLogic.SelectedPart, root = EditorLogic.RootPart;
        // A held part has no parent, so this check leaves only parts already attached to the ship.
        if (selected == null || selected.parent == null || !editor.ship.parts.Contains(selected)) { status = "Move(2) 도구로 부착된 파츠 하나를 선택한 뒤 누르세요. 들고 있는 파츠는 적용하지 않습니다."; return; }
        if (selected == root || selected.parent == root) { status = "이미 루트에 직접 연결된 파츠입니다."; return; }
        HashSet<Part> robotic = new HashSet<Part>(editor.ship.parts.Where(IsRobotic));
        // Robotic parts and anything below one are left alone.
        if (IsRobotic(selected) || NearestRoboticParent(selected, robotic) != null) { status = "로보틱스 관절과 그 하위 파츠는 기존 연결을 유지합니다."; return; }
        List<PartState> states = editor.ship.parts.Select(p => new PartState(p)).ToList();
        ShipConstruct ship = editor.ship; HashSet<Part> members = new HashSet<Part>(ship.parts);
        bool structureChanged = false;
        flattenBusy = true;
        try {
            // Unlike the full path, no struts change here, so rollback passes false for struts.
            CraftBackup.Save(ship, "BeforeSelectedRootAttachment");
            RequireFlattenContext(editor, ship, root, members);
            editor.SetBackup(); RequireFlattenContext(editor, ship, root, members);
            structureChanged = true;
            Part oldParent = selected.parent; ClearConnection(oldParent, selected); ClearConnection(selected, oldParent);
            oldParent.children.Remove(selected); selected.parent = root; selected.potentialParent = root;
            if (!root.children.Contains(selected)) root.children.Add(selected);
            selected.transform.SetParent(root.transform, true);
            RequireFlattenContext(editor, ship, root, members);
            if (selected.srfAttachNode == null) selected.srfAttachNode = new AttachNode { id = "srfAttach",
                owner = selected, nodeType = AttachNode.NodeType.Surface };
            selected.srfAttachNode.attachedPart = root; selected.srfAttachNode.attachedPartId = root.craftID;
            selected.attachMode = AttachModes.SRF_ATTACH;
            selected.attPos0 = root.transform.InverseTransformPoint(selected.transform.position);
            selected.attRotation0 = Quaternion.Inverse(root.transform.rotation) * selected.transform.rotation;
            selected.attRotation = selected.attRotation0;
            foreach (PartState state in states.OrderBy(s => PartDepth(s.Part))) {
                state.RestorePose(); RequireFlattenContext(editor, ship, root, members);
            }
            foreach (PartState state in states) state.VerifyPose();
            GameEvents.onEditorPartPlaced.Fire(selected); RequireFlattenContext(editor, ship, root, members);
            GameEvents.onEditorShipModified.Fire(ship); RequireFlattenContext(editor, ship, root, members);
            editor.SetBackup(); RequireFlattenContext(editor, ship, root, members);
            // The snapshot is kept with selectiveMode true, so only this path may restore it.
            flattenBackup = states; flattenShip = ship; flattenRoot = root; selectiveMode = true;
            status = "선택한 파츠 1개만 루트에 연결했습니다. 하위 트리와 기존 오토스트럿은 유지합니다. 다시 누르면 복구됩니다.";
        } catch (Exception e) {
            if (structureChanged)
                TryRestoreFlattenStates(states, editor, ship, root, members, false);
            status = "선택 배치를 취소했습니다: " + e.Message; Debug.LogException(e);
        } finally { flattenBusy = false; }
    }
    /// <summary>
    /// Matches by type name across each module's base types, so subclasses of the servo modules
    /// also count. A part with no modules is not robotic.
    /// </summary>
    static bool IsRobotic(Part p) {
        foreach (PartModule m in p.Modules) {
            for (Type t = m.GetType(); t != null; t = t.BaseType) {
                if (t.Name.StartsWith("ModuleRoboticServo", StringComparison.Ordinal) ||
                    t.Name == "ModuleRoboticRotationServo") return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Starts from the parent, so a robotic part is not its own nearest robotic parent. The seen
    /// set turns a looping parent chain into an exception instead of an endless walk.
    /// </summary>
    static Part NearestRoboticParent(Part p, HashSet<Part> robotic) {
        HashSet<Part> seen = new HashSet<Part>();
        for (Part parent = p.parent; parent != null; parent = parent.parent) {
            if (!seen.Add(parent)) throw new InvalidOperationException("순환 연결을 발견했습니다.");
            if (robotic.Contains(parent)) return parent;
        }
        return null;
    }
    /// <summary>
    /// True when the parent or the grandparent is robotic; in mode 2 this switches a Grandparent
    /// strut to Off.
    /// </summary>
    static bool GrandparentCrossesRobotics(Part p, HashSet<Part> robotic) {
        Part parent = p.parent;
        return parent != null && (robotic.Contains(parent) ||
            parent.parent != null && robotic.Contains(parent.parent));
    }
    /// <summary>
    /// Number of ancestors: root 0, its child 1. A looping chain stops counting at the first
    /// repeated part.
    /// </summary>
    static int PartDepth(Part p) {
        int depth = 0; HashSet<Part> seen = new HashSet<Part>();
        for (Part q = p.parent; q != null && seen.Add(q); q = q.parent) depth++;
        return depth;
    }
    /// <summary>
    /// Discards the snapshot once the editor is gone, the ship object was replaced, the root
    /// changed, or the root is no longer part of the ship.
    /// </summary>
    void ValidateFlattenBackup() {
        if (flattenBackup == null) return;
        EditorLogic editor = EditorLogic.fetch;
        if (editor == null || editor.ship != flattenShip || EditorLogic.RootPart != flattenRoot ||
            !editor.ship.parts.Contains(flattenRoot)) { flattenBackup = null; flattenShip = null; flattenRoot = null; }
    }
    /// <summary>
    /// Rolls back to flattenBackup when the same parts are still present. currentStates captures
    /// the pre-restore state, so a failed restore can return to it. All structure is restored
    /// first, then poses parent-first, then poses are verified and struts refreshed. After that
    /// every non-root part is announced and a new undo point recorded.
    /// </summary>
    void RestoreFlatten() {
        if (flattenBusy) return;
        ValidateFlattenBackup();
        if (flattenBackup == null) return;
        EditorLogic editor = EditorLogic.fetch;
        List<Part> parts = editor.ship.parts;
        // Adding or deleting parts since the flatten blocks the restore. The status points the
        // user to the saved craft backup instead.
        if (parts.Count != flattenBackup.Count || flattenBackup.Any(s => s.Part == null || !parts.Contains(s.Part))) {
            status = "적용 후 파츠가 추가·삭제되어 바로 복구할 수 없습니다. 추가한 파츠를 제거하거나 SaveFile/Backup_Craft의 적용 전 백업을 불러오세요.";
            return;
        }
        List<PartState> currentStates = parts.Select(p => new PartState(p)).ToList();
        ShipConstruct restoreShip = editor.ship;
        Part restoreRoot = EditorLogic.RootPart;
        HashSet<Part> restoreMembers = new HashSet<Part>(parts);
        List<PartState> restoreStates = flattenBackup;
        bool structureChanged = false;
        flattenBusy = true;
        try {
            editor.SetBackup(); RequireFlattenContext(editor, restoreShip, restoreRoot, restoreMembers);
            structureChanged = true;
            foreach (PartState state in restoreStates)
            { state.RestoreStructure(); RequireFlattenContext(editor, restoreShip, restoreRoot, restoreMembers); }
            foreach (PartState state in restoreStates.OrderBy(s => PartDepth(s.Part))) {
                state.RestorePose(); RequireFlattenContext(editor, restoreShip, restoreRoot, restoreMembers);
            }
            foreach (PartState state in restoreStates) {
                state.VerifyPose(); state.Part.UpdateAutoStrut(); RequireFlattenContext(editor, restoreShip, restoreRoot, restoreMembers);
            }
            foreach (Part p in parts.Where(p => p.parent != null).ToArray()) {
                GameEvents.onEditorPartPlaced.Fire(p); RequireFlattenContext(editor, restoreShip, restoreRoot, restoreMembers);
            }
            GameEvents.onEditorShipModified.Fire(restoreShip); RequireFlattenContext(editor, restoreShip, restoreRoot, restoreMembers);
            editor.SetBackup(); RequireFlattenContext(editor, restoreShip, restoreRoot, restoreMembers);
            flattenBackup = null; flattenShip = null; flattenRoot = null; status = "적용 전 연결·위치·각도·오토스트럿 설정으로 복구했습니다.";
        } catch (Exception e) {
            if (structureChanged)
                TryRestoreFlattenStates(currentStates, editor, restoreShip, restoreRoot, restoreMembers, false);
            // The backup is kept after a failed restore so that it can be retried, unless the ship
            // context itself no longer matches.
            if (!FlattenContextCurrent(editor, restoreShip, restoreRoot, restoreMembers)) {
                flattenBackup = null; flattenShip = null; flattenRoot = null;
            }
            status = "복구에 실패해 적용 상태를 유지했습니다: " + e.Message;
            Debug.LogException(e);
        }
        finally { flattenBusy = false; }
    }
    /// <summary>
    /// Editor and ship are compared by reference. The part check is set equality with equal counts,
    /// so order does not matter but any added, removed or replaced part fails.
    /// </summary>
    static bool FlattenContextCurrent(EditorLogic editor, ShipConstruct ship, Part root, HashSet<Part> members) {
        return editor != null && ship != null && root != null &&
            object.ReferenceEquals(editor, EditorLogic.fetch) && object.ReferenceEquals(ship, editor.ship) &&
            EditorLogic.RootPart == root && ship.parts.Count == members.Count &&
            ship.parts.All(p => p != null && members.Contains(p));
    }
    /// <summary>
    /// Used after every mutation step; the throw lands in the caller's catch, which decides on
    /// rollback.
    /// </summary>
    static void RequireFlattenContext(EditorLogic editor, ShipConstruct ship, Part root, HashSet<Part> members) {
        if (!FlattenContextCurrent(editor, ship, root, members))
            throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");
    }
    /// <summary>
    /// Does nothing and returns false when the context is already stale. Otherwise it restores
    /// structure, then poses parent-first, then struts only when asked; any exception is logged and
    /// false is returned.
    /// </summary>
    static bool TryRestoreFlattenStates(List<PartState> states, EditorLogic editor, ShipConstruct ship, Part root, HashSet<Part> members, bool struts) {
        if (!FlattenContextCurrent(editor, ship, root, members)) return false;
        try {
            foreach (PartState state in states) {
                state.RestoreStructure(); RequireFlattenContext(editor, ship, root, members);
            }
            foreach (PartState state in states.OrderBy(s => PartDepth(s.Part))) {
                state.RestorePose(); RequireFlattenContext(editor, ship, root, members);
            }
            if (struts) foreach (PartState state in states) {
                state.Part.UpdateAutoStrut(); RequireFlattenContext(editor, ship, root, members);
            }
            return true;
        } catch (Exception exception) {
            Debug.LogException(exception);
            return false;
        }
    }
    /// <summary>
    /// Clears only the owner's nodes that point at other. Callers run it in both directions to cut
    /// the link on each side.
    /// </summary>
    static void ClearConnection(Part owner, Part other) {
        foreach (AttachNode n in owner.attachNodes) if (n.attachedPart == other) { n.attachedPart = null; n.attachedPartId = 0; }
        if (owner.srfAttachNode != null && owner.srfAttachNode.attachedPart == other) { owner.srfAttachNode.attachedPart = null; owner.srfAttachNode.attachedPartId = 0; }
    }
    /// <summary>
    /// Tears down what Start and AddButton set up: the save-as flow, the hover tooltip, the move
    /// limit, the launcher event, the input lock, the connection dialogs and the launcher button.
    /// </summary>
    void OnDestroy() {
        EditorFileActions.CancelSaveAs();
        IconTooltipUi.SetExternalHover(false, "CraftHelper");
        EditorMoveLimit.Enabled = false;
        GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
        InputLockManager.RemoveControlLock(LockId);
        CancelPartConnection();
        if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
    }
    /// <summary>
    /// Any open dropdown or dialog counts as over, wherever the pointer is. Input.mousePosition has
    /// a bottom-left origin and GUI rects a top-left one, so y is flipped: at screen height 1080, a
    /// mouse y of 1000 becomes 80.
    /// </summary>
    public bool PointerOverWindow() {
        if (!MainUiVisible) return false;
        EditorDockRects dock = EditorDockPlacement.Current(preferredHeaderWidth);
        Vector2 p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        return connectionMenuVisible || connectionConfirmVisible ||
            headerMenu != HeaderMenu.None || exitVisible || dock.Header.Contains(p) ||
            dock.Secondary.Contains(p) || dock.Sidebar.Contains(p) ||
            historyVisible && historyWindow.Contains(p) || notesVisible && notesWindow.Contains(p) || helpVisible && helpWindow.Contains(p);
    }
    void DrawHelpContents(int id) {
        // The category switch and scroll reset happen only on Layout, so Layout and Repaint of
        // this frame draw the same paragraphs.
        if (Event.current.type == EventType.Layout && pendingHelpCategory >= 0) {
            helpCategory = pendingHelpCategory;
            pendingHelpCategory = -1;
            helpContentScroll = Vector2.zero;
        }
        const float topPadding = 48f, bottomPadding = 34f;
        // The nav column is 28% of the width, capped at 170. At 700 px it is 170 (28% would be
        // 196), and the panel height is 460 − 48 − 34 − 8 = 370.
        float navWidth = Mathf.Min(170f, helpWindow.width * 0.28f);
        float panelHeight = Mathf.Max(1f, helpWindow.height - topPadding - bottomPadding - 8f);
        DarkTheme.DrawShell(helpWindow.width, helpWindow.height, navWidth, false);
        if (Ui.CloseButton(helpWindow.width)) { helpVisible = false; return; }
        helpCategory = Mathf.Clamp(helpCategory, 0, HelpCatalog.Titles.Length - 1);
        GUIStyle listButton = new GUIStyle(GUIStyle.none) {
            alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
            padding = new RectOffset(12, 8, 0, 0), font = GUI.skin.label.font,
            fontSize = GUI.skin.label.fontSize
        };
        listButton.normal.textColor = listButton.hover.textColor = listButton.active.textColor =
            listButton.focused.textColor = GUI.skin.label.normal.textColor;
        float listHeight = HelpCatalog.Titles.Length * 35f;
        float listWidth = navWidth - 1;
        // Rows are 35 px. When they exceed the panel height, the list narrows by the scrollbar
        // width so text is not drawn under it.
        if (listHeight > panelHeight) listWidth -= GUI.skin.verticalScrollbar.fixedWidth + GUI.skin.verticalScrollbar.margin.horizontal;
        listWidth = Mathf.Max(1f, listWidth);
        helpCategoryScroll = GUI.BeginScrollView(new Rect(0f, topPadding, navWidth - 1f, panelHeight),
            helpCategoryScroll, new Rect(0f, 0f, listWidth, listHeight));
        for (int i = 0; i < HelpCatalog.Titles.Length; i++) {
            Rect item = new Rect(0f, i * 35f, listWidth, 35f);
            bool highlighted = item.Contains(Event.current.mousePosition);
            // Highlights are painted only on Repaint: the selected row in blue, a hovered row in
            // grey.
            if (Event.current.type == EventType.Repaint && (highlighted || i == helpCategory)) {
                Color oldColor = GUI.color;
                GUI.color = i == helpCategory
                    ? new Color(0.22f, 0.31f, 0.42f, 1f)
                    : new Color(0.22f, 0.25f, 0.29f, 1f);
                GUI.DrawTexture(item, Texture2D.whiteTexture);
                GUI.color = oldColor;
            }
            string category = L10n.Text(HelpCatalog.Titles[i]);
            // Clicking only records the choice; it is applied on the next Layout event at the top
            // of this method.
            if (GUI.Button(item, new GUIContent(category, category), listButton))
            { pendingHelpCategory = i; GUI.FocusControl(null); }
        }
        GUI.EndScrollView();

        // The content column starts 16 px right of the nav column, keeps a 16 px right margin and
        // is never narrower than 1.
        float contentLeft = navWidth + 16f, contentWidth = Mathf.Max(1f, helpWindow.width - contentLeft - 16f);
        GUIStyle title = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true,
            padding = new RectOffset(), margin = new RectOffset() };
        GUIStyle paragraph = new GUIStyle(GUI.skin.label) { wordWrap = true,
            padding = new RectOffset(), margin = new RectOffset(), fontSize = 13 };
        paragraph.normal.textColor = new Color(0.84f, 0.86f, 0.89f, 1f);
        GUILayout.BeginArea(new Rect(contentLeft, topPadding, contentWidth, panelHeight));
        helpContentScroll = GUILayout.BeginScrollView(helpContentScroll);
        GUILayout.Label(L10n.Text(HelpCatalog.Titles[helpCategory]), title);
        GUILayout.Space(16f);
        foreach (string paragraphText in HelpCatalog.Paragraphs[helpCategory]) {
            GUILayout.Label(L10n.Text(paragraphText), paragraph);
            GUILayout.Space(14f);
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        // A thin divider and a small unwrapped one-line footer sit in the bottom padding under the
        // content column.
        GUIStyle credit = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = false,
            clipping = TextClipping.Clip, padding = new RectOffset() };
        credit.normal.textColor = new Color(0.67f, 0.7f, 0.75f, 1f);
        Color oldDividerColor = GUI.color;
        try {
            GUI.color = new Color(0.27f, 0.3f, 0.35f, 0.75f);
            GUI.DrawTexture(new Rect(contentLeft, helpWindow.height - bottomPadding,
                contentWidth, 1f), Texture2D.whiteTexture);
        } finally { GUI.color = oldDividerColor; }
        GUI.Label(new Rect(contentLeft, helpWindow.height - 27f, contentWidth, 20f), L10n.Text("제작자: Lanrelio"), credit);
        GUI.DragWindow(new Rect(0, 0, helpWindow.width - 42f, 32f));
    }
    /// <summary>
    /// Needs the root to be in the ship and at least two parts that PartOriginRules does not mark
    /// as its own; nulls are not counted.
    /// </summary>
    bool ConnectionHasParts() {
        EditorLogic editor = EditorLogic.fetch;
        if (editor != null && editor.ship != null && EditorLogic.RootPart != null && editor.ship.parts.Contains(EditorLogic.RootPart))
            return editor.ship.parts.Count(p => p != null && !PartOriginRules.IsCraftHelperPart(p)) >= 2;
        return false;
    }
    /// <summary>
    /// Lays out a 32 px row with the label at most 82 px wide and the dropdown button
    /// right-aligned. The button shows the pending choice only while the confirm dialog is open,
    /// and otherwise the "none" entry.
    /// </summary>
    void DrawPartConnectionControl() {
        Rect row = GUILayoutUtility.GetRect(1, 32, GUILayout.Height(32), GUILayout.ExpandWidth(true));
        float labelWidth = Mathf.Min(82f, row.width * 0.3f);
        GUI.Label(new Rect(row.x, row.y, labelWidth, row.height), L10n.Text("부품 연결"), new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft });
        float controlWidth = Mathf.Min(ConnectionMenuWidth(), Mathf.Max(1f, row.width - labelWidth - 8f));
        Rect rect = new Rect(row.xMax - controlWidth, row.y, controlWidth, row.height);
        bool oldEnabled = GUI.enabled;
        // Disabled while an apply is queued or there are too few parts; disabling also closes the
        // dropdown.
        GUI.enabled = oldEnabled && !connectionApplying && ConnectionHasParts();
        if (!GUI.enabled) connectionMenuVisible = false;
        bool menu = GUI.Button(rect, L10n.Text(connectionNames[connectionConfirmVisible ? connectionChoice : 0]) + " ▾");
        if (menu) connectionMenuVisible = !connectionMenuVisible;
        // Screen rects are captured on Repaint or on the click itself, when the GUI matrix of the
        // enclosing window is in effect. The menu height is 10 + 4 × 29 = 126.
        if (Event.current.type == EventType.Repaint || menu) {
            Vector2 topLeft = GUIUtility.GUIToScreenPoint(new Vector2(rect.x, rect.y));
            connectionControlRect = new Rect(topLeft.x, topLeft.y, rect.width, rect.height);
            connectionControlWidth = controlWidth;
            Vector2 bottomRight = GUIUtility.GUIToScreenPoint(new Vector2(rect.xMax, rect.yMax + 4f));
            connectionMenuRect = new Rect(
                bottomRight.x - connectionControlWidth, bottomRight.y,
                connectionControlWidth, 10 + connectionNames.Length * 29f);
        }
        GUI.enabled = oldEnabled;
    }
    /// <summary>
    /// Resets the dropdown, dialog, choice and request, but not connectionApplying, which belongs
    /// to the queued action.
    /// </summary>
    void CancelPartConnection() {
        connectionMenuVisible = connectionConfirmVisible = false; connectionChoice = 0; connectionRequest = null;
    }
    /// <summary>
    /// Ignores choices outside 1 to 3 and craft with too few parts. Otherwise it snapshots the
    /// editor, ship, root, part order and parents, then opens the confirm dialog.
    /// </summary>
    void RequestPartConnection(int choice) {
        connectionMenuVisible = false;
        EditorLogic editor = EditorLogic.fetch;
        Part root = EditorLogic.RootPart;
        if (choice < 1 || choice > 3 || !ConnectionHasParts()) return;
        connectionRequest = new ConnectionRequest {
            Editor = editor, Ship = editor.ship, Root = root,
            Parts = editor.ship.parts.ToArray(),
            Parents = editor.ship.parts.Select(p => p == null ? null : p.parent).ToArray()
        };
        connectionChoice = choice; connectionConfirmVisible = true;
    }
    /// <summary>
    /// Current only if it is the same editor and ship, the same root, and the same parts in the
    /// same order, each with the same parent as when requested.
    /// </summary>
    static bool ConnectionRequestCurrent(ConnectionRequest request) {
        return request != null && object.ReferenceEquals(EditorLogic.fetch, request.Editor) &&
            object.ReferenceEquals(request.Editor.ship, request.Ship) &&
            EditorLogic.RootPart == request.Root && request.Ship.parts.Count == request.Parts.Length &&
            request.Ship.parts.SequenceEqual(request.Parts) &&
            !request.Parts.Where((part, index) => part == null || part.parent != request.Parents[index]).Any();
    }
    void ConfirmPartConnection() {
        if (connectionApplying || !connectionConfirmVisible) return;
        // The request and choice are copied before CancelPartConnection clears the fields the
        // lambda would otherwise read.
        ConnectionRequest request = connectionRequest; int choice = connectionChoice; CancelPartConnection();
        connectionApplying = true;
        // Appended with += so that an action already queued this frame is not dropped. finally
        // re-enables the control even when the request is stale or the apply throws.
        pendingAction += () => { try {
            if (!ConnectionRequestCurrent(request)) { status = "기체가 변경되어 작업을 취소했습니다."; return; }
            ExecutePartConnection(choice, false);
        } finally { connectionApplying = false; } };
    }
    void DrawPartConnectionWindows() {
        // Closes both connection windows as soon as the craft no longer qualifies, even in the
        // middle of a dialog.
        if (!ConnectionHasParts()) { CancelPartConnection(); return; }
        if (!connectionMenuVisible && !connectionConfirmVisible) return;
        Event current = Event.current;
        if (current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape) { CancelPartConnection(); current.Use(); return; }
        if (connectionMenuVisible) {
            // Falls back to the computed width when the control has not yet recorded its own, then
            // clamps the menu inside the screen.
            connectionMenuRect.width = connectionControlWidth > 0f ?
                connectionControlWidth : ConnectionMenuWidth();
            connectionMenuRect.height = 10 + connectionNames.Length * 29f;
            connectionMenuRect.x = Mathf.Clamp(connectionMenuRect.x, 0f,
                Mathf.Max(0f, Screen.width - connectionMenuRect.width));
            connectionMenuRect.y = Mathf.Clamp(connectionMenuRect.y, 0f,
                Mathf.Max(0f, Screen.height - connectionMenuRect.height));
            // A click outside both the menu and its button closes the menu and consumes the event,
            // just as OnGUI does for the header menu.
            if (current.type == EventType.MouseDown && !connectionMenuRect.Contains(current.mousePosition)
                && !connectionControlRect.Contains(current.mousePosition)) {
                connectionMenuVisible = false;
                EditorUiInput.CaptureCurrentPointerGesture();
                current.Use();
                return;
            }
            DarkTheme.FlatDockWindow(GetInstanceID() ^ 0x3C550008, connectionMenuRect,
                DrawPartConnectionMenu, false, false, true);
            GUI.BringWindowToFront(GetInstanceID() ^ 0x3C550008);
        }
        if (connectionConfirmVisible) {
            string name = L10n.Text(connectionNames[connectionChoice]);
            // At least 460 px or the title width plus 70, capped at the screen minus 24. The
            // dialog is re-centred each frame.
            float width = Mathf.Min(Mathf.Max(1f, Screen.width - 24f), Mathf.Max(460f, DarkTheme.Skin.label.CalcSize(new GUIContent(name)).x + 70f));
            // Choices 1 and 2 prepend a warning that the layout is less stable on large craft;
            // choice 3 only asks for confirmation.
            string message = (connectionChoice == 3 ? "" : string.Format(L10n.Text("{0}은 대형 기체에 안정성이 떨어집니다."), name) + "\n") + L10n.Text("적용하시겠습니까?");
            float messageHeight = new GUIStyle(DarkTheme.Skin.label) { wordWrap = true }
                .CalcHeight(new GUIContent(message), width - 32f);
            float height = ExitDialogLayout.Height(messageHeight);
            connectionConfirmRect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            // Clicks outside the dialog are consumed but do not close it; only the close, apply or
            // cancel buttons or Escape do.
            if (current.type == EventType.MouseDown && !connectionConfirmRect.Contains(current.mousePosition))
            { EditorUiInput.CaptureCurrentPointerGesture(); current.Use(); }
            connectionConfirmRect = DarkTheme.DockWindow(GetInstanceID() ^ 0x3C550009, connectionConfirmRect, DrawPartConnectionConfirm, name, true);
            GUI.BringWindowToFront(GetInstanceID() ^ 0x3C550009);
        }
    }
    /// <summary>
    /// Rows use the same 27 px height and 29 px pitch as the header menus. Entry 0 cancels; the
    /// loop breaks after a click because the request or cancel changes the menu state.
    /// </summary>
    void DrawPartConnectionMenu(int id) {
        float y = 5f;
        for (int i = 0; i < connectionNames.Length; i++) {
            if (DarkTheme.MenuButton(new Rect(5, y, connectionMenuRect.width - 10, 27), L10n.Text(connectionNames[i])))
            { if (i == 0) CancelPartConnection(); else RequestPartConnection(i); break; }
            y += 29f;
        }
    }
    /// <summary>
    /// The widest localised label plus 32, clamped to 220–340 and capped at the screen minus 24.
    /// For example, a 250 px label gives 282.
    /// </summary>
    float ConnectionMenuWidth() {
        float width = connectionNames.Max(name => DarkTheme.Skin.label.CalcSize(new GUIContent(L10n.Text(name))).x) + 32f;
        return Mathf.Min(Mathf.Max(1f, Screen.width - 24f), Mathf.Clamp(width, 220f, 340f));
    }
    /// <summary>
    /// Rebuilds the same message as DrawPartConnectionWindows so that the label matches the
    /// measured height. Apply hands off to ConfirmPartConnection; close and cancel discard the
    /// request.
    /// </summary>
    void DrawPartConnectionConfirm(int id) {
        if (Ui.CloseButton(connectionConfirmRect.width)) { CancelPartConnection(); return; }
        string name = L10n.Text(connectionNames[connectionChoice]);
        string message = (connectionChoice == 3 ? "" : string.Format(L10n.Text("{0}은 대형 기체에 안정성이 떨어집니다."), name) + "\n") + L10n.Text("적용하시겠습니까?");
        GUI.Label(new Rect(16, 46, connectionConfirmRect.width - 32f, connectionConfirmRect.height - 96f), message, new GUIStyle(GUI.skin.label) { wordWrap = true });
        if (GUI.Button(ExitDialogLayout.Yes(connectionConfirmRect.width, connectionConfirmRect.height), L10n.Text("적용"), DarkTheme.ConfirmStyle)) ConfirmPartConnection();
        if (GUI.Button(ExitDialogLayout.No(connectionConfirmRect.width, connectionConfirmRect.height), L10n.Text("취소"))) CancelPartConnection();
    }
}
}
