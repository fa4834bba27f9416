/*
 * Runs a draggable IMGUI settings window for the editor that edits a draft copy of display, game,
 * tool and shortcut settings, then applies or discards it. Open captures the live state into
 * original and copies it to draft; each OnGUI pass lays out the cards, draws the open dropdown as
 * its own top-level window, and queues Apply or Cancel into pendingAction so Update runs them
 * outside the GUI pass. ApplySettings pushes game values, preferences, shortcuts and a small
 * display file. For the two non-exclusive screen modes, a coroutine polls the native window until
 * its size and border style stay matched, guarded by a shared revision counter so a newer request
 * cancels an older check. RestoreSavedDisplay replays the saved display file through the same
 * request and verification path, and NativeWindow holds the Win32 calls that read and reshape the
 * window on Windows.
 */
using System;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>
    /// Lifecycle methods are called by Unity; the component looks up EditorViewport with
    /// GetComponent, so the viewport toggling and shadow refresh only work when both components sit
    /// on the same GameObject.
    /// </summary>
    public sealed class EditorSettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// The one id under which the editor input lock is set and removed; hiding the UI, pressing
        /// close, losing the pointer and OnDestroy all remove it by this id, so they must stay in
        /// step.
        /// </summary>
        const string LockId = "CraftHelper.EditorSettings";

        const float Margin = 14f;
        const float BodyTop = 42f;
        const float FooterHeight = 46f;
        const float CardGap = 10f;
        const float CardPadding = 8f;
        const float CardHeader = 24f;
        const float RowHeight = 29f;
        /// <summary>
        /// Four settings rows plus the header and top and bottom padding: 24 + 4 × 29 + 2 × 8 = 156
        /// px.
        /// </summary>
        const float CardHeight = CardHeader + 4f * RowHeight + 2f * CardPadding;
        /// <summary>
        /// Same sum with five rows, 24 + 145 + 16 = 185 px; the game card needs five rows, and in
        /// two columns the shortcut card is stretched to this height to line up with it.
        /// </summary>
        const float GameCardHeight = CardHeader + 5f * RowHeight + 2f * CardPadding;
        const float OptionHeight = 27f;
        const float PopupPadding = 4f;
        /// <summary>
        /// The set of editor controls blocked while the pointer is over the window or a key is
        /// being captured; it is passed as one combined flag value.
        /// </summary>
        const ControlTypes EditorInputLock = (ControlTypes)0x33E0E0000000L;

        /// <summary>
        /// Percent choices for the measurement text size offered by ScaleOptions and written to
        /// draft.scale.
        /// </summary>
        static readonly int[] Scales = { 100, 125, 150, 175, 200 };
        /// <summary>
        /// ModeNames and Modes are parallel arrays: ModeOptions pairs them by index and
        /// DrawDisplayCard finds the label through Array.IndexOf(Modes, draft.mode), so reordering
        /// one without the other mislabels the modes.
        /// </summary>
        static readonly string[] ModeNames = { "전체화면", "창 없는 화면", "창 있는 화면" };
        static readonly FullScreenMode[] Modes =
        {
            FullScreenMode.ExclusiveFullScreen,
            FullScreenMode.FullScreenWindow,
            FullScreenMode.Windowed
        };
        /// <summary>
        /// Indexed by (int)OrthographicBackground in both DrawToolCard and BackgroundOptions, so
        /// the order must follow that enum's numeric values.
        /// </summary>
        static readonly string[] BackgroundNames = { "청사진 배경", "흑백 배경", "백색 배경" };
        /// <summary>
        /// One shortcut row per entry; DrawShortcuts reads draft.shortcuts[i] for each index here,
        /// so the bindings array must have at least this many slots.
        /// </summary>
        static readonly string[] ShortcutNames = { "이동", "회전", "배치", "중심재설정" };
        /// <summary>
        /// Shown under the refresh row whenever the draft mode is not exclusive full screen, and
        /// measured by DisplayCardHeight so the card grows when the note wraps.
        /// </summary>
        const string RefreshNote = "창 모드는 바탕화면 주사율을 사용합니다.";
        /// <summary>
        /// Named width:height pairs tried in order by ResolutionRatio; the first within 0.1% wins,
        /// and sizes that match none fall back to a reduced fraction.
        /// </summary>
        static readonly int[,] ResolutionRatios =
        {
            { 16, 9 }, { 16, 10 }, { 4, 3 }, { 5, 4 }, { 3, 2 }, { 21, 9 },
            { 32, 9 }, { 32, 10 }, { 1, 1 }, { 9, 16 }, { 10, 16 },
            { 3, 4 }, { 4, 5 }, { 2, 3 }
        };

        /// <summary>
        /// bodyViewport is in window coordinates, dropdownAnchor in scroll-content coordinates, and
        /// dropdownWindow in screen coordinates; DropdownAnchorOnScreen converts between the last
        /// two.
        /// </summary>
        Rect bodyViewport, dropdownAnchor, dropdownWindow;
        UnityEngine.Vector2 bodyScroll, dropdownScroll;
        float cardWidth;
        float topCardHeight;
        /// <summary>
        /// contentHeight is the full stacked card height before any scrolling; messageHeight is the
        /// band reserved under the body for message, zero when message is empty.
        /// </summary>
        float contentHeight, messageHeight;
        bool twoColumns;
        bool visible;
        /// <summary>
        /// The row label of the open dropdown doubles as its key, and null means no dropdown is
        /// open; two rows with the same label would share one open state.
        /// </summary>
        string openDropdown;
        /// <summary>
        /// Built once when a dropdown opens, so its rows stay fixed while it is open even if the
        /// draft changes underneath.
        /// </summary>
        DropdownOption[] dropdownOptions;

        // 창을 열 때의 스냅샷을 상태로 보관해 취소에 사용한다.
        sealed class Snapshot
        {
            /// <summary>
            /// Pixel size, refresh rate in Hz, and the text scale as a percent taken from Scales.
            /// </summary>
            public int width, height, refresh, scale;
            /// <summary>
            /// mode is the logical choice the user sees, while nativeMode is what Unity reported;
            /// they differ because both borderless and windowed are requested from Unity as
            /// Windowed.
            /// </summary>
            public FullScreenMode mode, nativeMode;
            public bool nativeFullscreen;
            public bool advanced, imperial, viewport, autoMeasure, sphNoise, removeShadows;
            public OrthographicBackground orthoBackground;
            public float master, music;
            public string language;
            /// <summary>
            /// Win32 window state captured on open; null off Windows or when no window handle
            /// belonging to this process was found.
            /// </summary>
            public NativeWindow.State nativeWindow;
            public KeyCode[] shortcuts;

            /// <summary>
            /// MemberwiseClone copies fields shallowly, so the shortcut array is cloned separately
            /// to keep edits to a draft's keys out of the original; the nativeWindow reference is
            /// shared between copies.
            /// </summary>
            public Snapshot Copy()
            {
                var copy = (Snapshot)MemberwiseClone();
                if (shortcuts != null) copy.shortcuts = (KeyCode[])shortcuts.Clone();
                return copy;
            }

            /// <summary>
            /// Only the four values that require a screen request; ApplySettings skips ApplyDisplay
            /// entirely when none of them differ.
            /// </summary>
            public bool DisplayDiffers(Snapshot other)
            {
                return width != other.width || height != other.height ||
                       refresh != other.refresh || mode != other.mode;
            }

            /// <summary>
            /// Decides whether Cancel and Apply are enabled and whether Apply is drawn green;
            /// viewport, autoMeasure and the native window fields are not compared, and volumes use
            /// Mathf.Approximately so tiny slider float drift does not count as a change.
            /// </summary>
            public bool Differs(Snapshot other)
            {
                return DisplayDiffers(other) || scale != other.scale || advanced != other.advanced ||
                       imperial != other.imperial || sphNoise != other.sphNoise || removeShadows != other.removeShadows ||
                       orthoBackground != other.orthoBackground || language != other.language ||
                       !Mathf.Approximately(master, other.master) ||
                       !Mathf.Approximately(music, other.music) ||
                       !shortcuts.SequenceEqual(other.shortcuts);
            }
        }

        /// <summary>
        /// One row of a dropdown popup: Select performs the change on draft when the row is
        /// clicked, and Detail, when set, is drawn right-aligned beside the label, as the aspect
        /// ratio is for resolution rows.
        /// </summary>
        sealed class DropdownOption
        {
            public readonly string Label;
            public readonly Action Select;
            public readonly string Detail;

            public DropdownOption(string label, Action select, string detail = null)
            {
                Label = label;
                Select = select;
                Detail = detail;
            }
        }

        /// <summary>
        /// original is the baseline the buttons compare against and Cancel restores; draft is what
        /// every control edits. Both stay null until Open, and OnGUI draws nothing while draft is
        /// null.
        /// </summary>
        Snapshot original, draft;
        /// <summary>
        /// Status or error text drawn under the body; empty means LayoutSettings reserves no space
        /// for it.
        /// </summary>
        string message = "";
        /// <summary>
        /// Starting position; the zero height and the width are overwritten by LayoutSettings on
        /// every OnGUI pass.
        /// </summary>
        Rect window = new Rect(160, 100, 800, 0);

        /// <summary>
        /// Written by SaveDisplay on every apply and read back by RestoreSavedDisplay.
        /// </summary>
        static string DisplayPath
        {
            get { return Path.Combine(ModPaths.Folder, "PluginData/display.cfg"); }
        }

        // ─────────────────────────── 수명 ───────────────────────────

        void Start()
        {
            // Loads preferences, switches the viewport component off, and if the stored preference
            // says the viewport was on, saves it as off while keeping the active units and scale,
            // so the stored state matches the disabled viewport.
            try
            {
                EditorPreferences.Load();

                var v = GetComponent<EditorViewport>();
                if (v != null) v.SetEnabled(false);

                if (EditorPreferences.ViewportEnabled)
                    EditorPreferences.Save(EditorPreferences.ActiveImperial, EditorPreferences.ActiveScale, false);
            }
            catch (Exception ex)
            {
                // Any failure while loading is shown in the window's message instead of breaking
                // component start-up.
                Report("설정을 읽지 못했습니다: ", ex);
            }
        }

        /// <summary>
        /// Builds a Snapshot from live engine, game and preference state, turning Unity's reported
        /// mode back into the logical mode the user chose; a reported mode not in Modes is treated
        /// as borderless full screen.
        /// </summary>
        Snapshot Current()
        {
            var engineNativeMode = Screen.fullScreenMode;
            var nativeWindow = NativeWindow.Capture();
            var logicalMode = Modes.Contains(engineNativeMode) ? engineNativeMode : FullScreenMode.FullScreenWindow;
            // Only Windowed is ambiguous, since DisplayRequestMode sends both borderless and
            // windowed to Unity as Windowed; for example a Windowed report with a native style
            // lacking caption and frame bits is read back as borderless.
            if (engineNativeMode == FullScreenMode.Windowed)
            {
                // 전환 중에는 제출했던 논리값을 쓰고, 그렇지 않으면 테두리 유무로 원래 모드를 판정한다.
                if (displayTransition != null && lastLogicalMode.HasValue)
                {
                    logicalMode = lastLogicalMode.Value;
                }
                else if (nativeWindow != null)
                {
                    logicalMode = NativeWindow.IsBorderless(nativeWindow)
                        ? FullScreenMode.FullScreenWindow
                        : FullScreenMode.Windowed;
                }
                else if (lastLogicalMode.HasValue)
                {
                    logicalMode = lastLogicalMode.Value;
                }
            }

            return new Snapshot
            {
                width = Screen.width,
                height = Screen.height,
                refresh = Math.Max(1, Screen.currentResolution.refreshRate),
                mode = logicalMode,
                nativeMode = engineNativeMode,
                nativeFullscreen = GameSettings.FULLSCREEN,
                advanced = GameSettings.ADVANCED_TWEAKABLES,
                master = GameSettings.MASTER_VOLUME,
                music = GameSettings.MUSIC_VOLUME,
                sphNoise = EditorPreferences.SphNoiseReduction,
                imperial = EditorPreferences.ActiveImperial,
                scale = EditorPreferences.ActiveScale,
                viewport = EditorPreferences.ViewportEnabled,
                autoMeasure = EditorPreferences.ToolAutoMeasure,
                orthoBackground = EditorPreferences.OrthoBackground,
                removeShadows = EditorPreferences.ViewportShadowRemoval,
                language = L10n.Language,
                nativeWindow = nativeWindow,
                shortcuts = EditorShortcutBindings.Current
            };
        }

        /// <summary>
        /// Resets the draft only when the window was hidden; calling it while already visible keeps
        /// edits in progress. The viewport flag is taken from the component itself rather than from
        /// the stored preference.
        /// </summary>
        public void Open()
        {
            if (!visible)
            {
                original = Current();
                var v = GetComponent<EditorViewport>();
                if (v != null)
                    original.viewport = v.Enabled;
                draft = original.Copy();
                CloseDropdown();
                bodyScroll = Vector2.zero;
                shortcutCapture = -1;
                message = "";
            }
            visible = true;
        }
        /// <summary>
        /// Index of the shortcut row waiting for a key, or -1 when no capture is active.
        /// </summary>
        int shortcutCapture = -1;

        // 마우스가 창 위에 있을 때 클릭/드래그/스크롤이
        // 게임으로 전달되지 않도록 막는 데 사용한다.
        public bool PointerOverWindow()
        {
            // Input.mousePosition counts y from the bottom while the GUI rect counts from the top,
            // hence Screen.height minus y; any open dropdown counts as covering the pointer so the
            // editor lock holds until the menu is dismissed.
            return visible && (openDropdown != null || window.Contains(
                new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)));
        }

        /// <summary>
        /// Runs at most one queued Apply or Cancel per frame outside the GUI pass; the slot is
        /// cleared before the call so an action runs once even if it fails.
        /// </summary>
        void Update()
        {
            if (pendingAction == null) return;
            Action queued = pendingAction;
            pendingAction = null;
            queued();
        }

        void OnGUI()
        {
            // With the editor UI hidden the lock is released and nothing is drawn, but visible is
            // left as it is so the window returns when the UI is shown again.
            if (EditorUiVisibility.Hidden)
            {
                InputLockManager.RemoveControlLock(LockId);
                return;
            }
            if (!visible || draft == null)
                return;
            // Runs before any control is drawn so a captured key press is used here and never
            // reaches the buttons or the editor.
            CaptureShortcut();

            float oldWidth = window.width;
            float oldHeight = window.height;
            // Sizes are recomputed each pass from the current screen and message; the clamp then
            // keeps the window on screen, with Mathf.Max(0, ...) avoiding an inverted range when
            // the window is larger than the screen.
            LayoutSettings();
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, Screen.height - window.height));
            // A size change moves every row, so the stored anchor for an open dropdown would be
            // stale and the menu is closed.
            if (window.width != oldWidth || window.height != oldHeight)
                CloseDropdown();

            Event e = Event.current;
            // Dismissal is handled before the main window draws so a click outside the menu and
            // its anchor closes it and is consumed, while a scroll outside closes it without being
            // consumed so the body can still scroll.
            if (openDropdown != null)
            {
                PositionDropdown();
                bool insidePopup = dropdownWindow.Contains(e.mousePosition);
                bool onAnchor = DropdownAnchorOnScreen().Contains(e.mousePosition);
                bool pressedOutside = e.type == EventType.MouseDown && !insidePopup && !onAnchor;
                if (pressedOutside)
                    EditorUiInput.CaptureCurrentPointerGesture();
                if (pressedOutside || (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape))
                {
                    CloseDropdown(); e.Use();
                }
                else if (e.type == EventType.ScrollWheel && !insidePopup)
                {
                    CloseDropdown();
                }
            }

            // The window function Draw runs inside this call; its return value carries any drag.
            window = Ui.FixedWindow(GetInstanceID(), window,
                Draw, "설정");

            // 주 창 종료 후 최상단에 둬서 본문 스크롤뷰나 다른 컨트롤이 메뉴를 가리지 않게 한다.
            if (visible && openDropdown != null)
            {
                PositionDropdown();
                // XOR with a fixed value gives the popup a window id distinct from the main
                // window's instance id.
                int menuId = GetInstanceID() ^ 0x3C550007;
                DarkTheme.FlatDockWindow(menuId, dropdownWindow, DrawDropdownOptions,
                    false, false, true);
                // Raised during Repaint, after the main window, so the menu draws over the body
                // scroll view.
                if (e.type == EventType.Repaint)
                    GUI.BringWindowToFront(menuId);
            }

            // The lock follows the pointer every pass, and it is also held during key capture so
            // the pressed key does not trigger editor controls.
            if (PointerOverWindow() || CapturingShortcut)
                InputLockManager.SetControlLock(EditorInputLock, LockId);
            else
                InputLockManager.RemoveControlLock(LockId);
        }

        /// <summary>
        /// Example on a 1920 × 1080 screen: width is clamped to 800, the body is 772, which is at
        /// least 660, so two columns of (772 − 10) / 2 = 381 px; with an exclusive-mode draft the
        /// content is 156 + 10 + 185 = 351, plus 88 of chrome gives a 439 px window, well under the
        /// 1048 px limit.
        /// </summary>
        void LayoutSettings()
        {
            var skin = DarkTheme.Skin;
            window.width = Mathf.Clamp(Screen.width - 24f, 300f, 800f);
            var bodyWidth = window.width - 2f * Margin;
            var screenLimit = Mathf.Max(140f, Screen.height - 32f);

            // The message band grows with the wrapped text but stops at 58 px.
            messageHeight = string.IsNullOrEmpty(message)
                ? 0f
                : Mathf.Min(58f, skin.label.CalcHeight(new GUIContent(message), bodyWidth) + 4f);
            float chrome = BodyTop + FooterHeight + messageHeight;

            twoColumns = bodyWidth >= 660f;
            cardWidth = twoColumns ? (bodyWidth - CardGap) * 0.5f : bodyWidth;
            MeasureSettingsCards();

            // When the content cannot fit, cards are narrowed to leave room for the vertical
            // scrollbar, half from each column in two-column mode, and measured again because the
            // refresh note may wrap onto more lines at the narrower width.
            if (chrome + contentHeight > screenLimit)
            {
                float reserve = skin.verticalScrollbar.fixedWidth +
                    skin.verticalScrollbar.margin.left + 2f;
                cardWidth = Mathf.Max(1f, cardWidth - (twoColumns ? reserve * 0.5f : reserve));
                MeasureSettingsCards();
            }

            window.height = Mathf.Min(chrome + contentHeight, screenLimit);
            // The viewport gets whatever height is left after the title, footer and message band.
            bodyViewport = new Rect(Margin, BodyTop, bodyWidth,
                window.height - chrome);
        }

        /// <summary>
        /// In two columns the right column reuses the left column's heights, so content height is
        /// the left stack alone; in one column the tool and shortcut cards are stacked below with
        /// CardHeight and a gap each.
        /// </summary>
        void MeasureSettingsCards()
        {
            topCardHeight = DisplayCardHeight(cardWidth);
            contentHeight = topCardHeight + CardGap + GameCardHeight;
            if (!twoColumns) contentHeight += 2f * (CardHeight + CardGap);
        }

        /// <summary>
        /// Exclusive mode hides the note, so the plain four-row height is used; otherwise the note
        /// takes the fourth row and any height beyond one row is added, for example a 40 px note
        /// adds 11 px.
        /// </summary>
        float DisplayCardHeight(float width)
        {
            if (draft.mode == FullScreenMode.ExclusiveFullScreen)
                return CardHeight;

            float noteWidth = width - 2f * CardPadding;
            float noteHeight = DarkTheme.Skin.label.CalcHeight(new GUIContent(L10n.Text(RefreshNote)), noteWidth);
            return CardHeight + Mathf.Max(0f, noteHeight - RowHeight);
        }

        void Draw(int id)
        {
            // Draw is the main window function; all rects in it are window-relative.
            DarkTheme.DrawWindowBody(window.width, window.height, false);

            // Closing hides the window, drops any open menu and capture, and releases the lock
            // right away instead of waiting for the next OnGUI pass.
            if (Ui.CloseButton(window.width))
            {
                visible = false; CloseDropdown(); shortcutCapture = -1;
                InputLockManager.RemoveControlLock(LockId);
                return;
            }

            Event e = Event.current;
            // The event position is window-relative, so the window position is added before
            // testing it against the screen-space popup; controls under the open menu are disabled
            // so a click meant for the menu does not also hit them.
            bool menuEvent = openDropdown != null && dropdownWindow.Contains(window.position + e.mousePosition);
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && !menuEvent;

            float viewWidth = twoColumns ? cardWidth * 2f + CardGap : cardWidth;
            // The same comparison picks both the begin and the matching end call, so they always
            // pair.
            if (contentHeight > bodyViewport.height)
            {
                bodyScroll = GUI.BeginScrollView(bodyViewport, bodyScroll,
                    new Rect(0, 0, viewWidth, contentHeight),
                    false, true);
            }
            else
            {
                bodyScroll = Vector2.zero;
                GUI.BeginGroup(bodyViewport);
            }
            DrawSettingsCards();

            if (contentHeight > bodyViewport.height)
                GUI.EndScrollView();
            else
                GUI.EndGroup();

            if (messageHeight > 0)
                GUI.Label(new Rect(Margin, bodyViewport.yMax + 2f, bodyViewport.width, messageHeight - 2f), message);

            float footerY = window.height - FooterHeight + 10f;
            float right = window.width - Margin;
            bool enabledBeforeFooter = GUI.enabled;
            // Buttons are enabled only when the draft differs from the baseline; the press is
            // queued for Update rather than run inside the GUI pass.
            bool changed = draft.Differs(original);
            GUI.enabled = enabledBeforeFooter && changed;
            if (GUI.Button(new Rect(right - 204f, footerY, 100f, 30f), L10n.Text("취소")))
                pendingAction = () => CancelSettings();
            // 초록색은 변경사항 있음을 뜻한다. 변경이 없으면 회색 기본 스타일로 되돌린다.
            if (GUI.Button(new Rect(right - 100f, footerY, 100f, 30f), L10n.Text("적용"),
                    changed ? DarkTheme.ConfirmStyle : GUI.skin.button))
                pendingAction = () => ApplySettings();
            // Restores the enabled state saved before the menu check, undoing both the menu and
            // footer overrides.
            GUI.enabled = previousEnabled;

            // The drag strip covers the title bar except its rightmost BodyTop pixels, so presses
            // there reach other controls instead of moving the window.
            GUI.DragWindow(new Rect(0, 0, window.width - BodyTop, 32));
        }

        /// <summary>
        /// Positions the four cards in content coordinates: display over game on the left, and
        /// tools over shortcuts either on the right with matching heights or stacked below in one
        /// column.
        /// </summary>
        void DrawSettingsCards()
        {
            var display = new Rect(0, 0, cardWidth, topCardHeight);
            var game = new Rect(0, display.yMax + CardGap, cardWidth, GameCardHeight);
            var tools = new Rect(
                twoColumns ? cardWidth + CardGap : 0,
                twoColumns ? 0 : game.yMax + CardGap,
                cardWidth,
                twoColumns ? topCardHeight : CardHeight);
            var shortcuts = new Rect(tools.x, tools.yMax + CardGap, cardWidth,
                twoColumns ? GameCardHeight : CardHeight);
            DrawDisplayCard(display);
            DrawGameCard(game);
            DrawToolCard(tools);
            DrawShortcuts(shortcuts);
        }

        /// <summary>
        /// Uses rows 0 to 2; in non-exclusive modes the note fills the space where row 3 would be.
        /// </summary>
        void DrawDisplayCard(Rect card)
        {
            DrawCard(card, "디스플레이 설정");
            DrawDropdown(card, 0, "해상도", draft.width + " × " + draft.height, ResolutionOptions, true);

            // A mode not found in Modes gives index −1, and the borderless label at index 1 is
            // shown instead.
            int modeIndex = Array.IndexOf(Modes, draft.mode);
            DrawDropdown(card, 1, "화면 모드",
                L10n.Text(ModeNames[modeIndex < 0 ? 1 : modeIndex]), ModeOptions, true);

            bool refreshAvailable = draft.mode == FullScreenMode.ExclusiveFullScreen;
            // Outside exclusive full screen the refresh dropdown is disabled and shows the current
            // desktop rate, since only exclusive mode sends a refresh rate.
            int refreshRate = refreshAvailable ? draft.refresh : Math.Max(1, Screen.currentResolution.refreshRate);
            DrawDropdown(card, 2, "주사율", refreshRate + " Hz", RefreshOptions, refreshAvailable);
            if (!refreshAvailable)
            {
                float noteTop = card.y + CardPadding + CardHeader + 3f * RowHeight;
                GUI.Label(new Rect(card.x + CardPadding, noteTop,
                    card.width - 2f * CardPadding, card.yMax - CardPadding - noteTop),
                    L10n.Text(RefreshNote));
            }
        }

        /// <summary>
        /// Each toggle and slider returns its new value on every event, and that value goes
        /// straight into draft; nothing is applied until Apply.
        /// </summary>
        void DrawGameCard(Rect card)
        {
            DrawCard(card, "게임 설정");
            draft.advanced = DrawToggle(card, 0, "고급 부품 조정", draft.advanced);
            draft.removeShadows = DrawToggle(card, 1, "3D 뷰포트 그림자 제거", draft.removeShadows);
            draft.sphNoise = DrawToggle(card, 2, "조립동 소음 제거", draft.sphNoise);
            draft.master = DrawVolume(card, 3, "전체 음량", draft.master);
            draft.music = DrawVolume(card, 4, "배경음악", draft.music);
        }

        void DrawToolCard(Rect card)
        {
            DrawCard(card, "도구 설정");
            DrawDropdown(card, 0, "측정 글자 크기", draft.scale + "%", ScaleOptions, true);
            DrawDropdown(card, 1, "단위", draft.imperial ? "ft/lb" : "m/t", UnitOptions, true);
            // The enum value indexes BackgroundNames directly, so an out-of-range value would
            // throw here.
            DrawDropdown(card, 2, "직교뷰 배경",
                L10n.Text(BackgroundNames[(int)draft.orthoBackground]),
                BackgroundOptions, true);
            DrawDropdown(card, 3, "언어", SettingsWindow.LanguageName(draft.language), LanguageOptions, true);
        }

        /// <summary>
        /// The background box is painted only on Repaint, while the title label is drawn on every
        /// event so IMGUI sees the same controls each pass.
        /// </summary>
        static void DrawCard(Rect card, string title)
        {
            if (Event.current.type == EventType.Repaint)
                DarkTheme.ListStyle.Draw(card, GUIContent.none, false, false, false, false);
            GUI.Label(new Rect(card.x + CardPadding, card.y + CardPadding, card.width - 2f * CardPadding, 20f), L10n.Text(title));
        }

        /// <summary>
        /// Example for a 381 px card at y = 0, row 2: top = 0 + 8 + 24 + 58 = 90, the control is
        /// min(190, 182.5) = 182.5 px wide and right-aligned, and the label takes the remaining
        /// width minus a 6 px gap.
        /// </summary>
        static Rect SettingRow(Rect card, int index, string label)
        {
            float top = card.y + CardPadding + CardHeader + index * RowHeight;
            float controlWidth = Mathf.Min(190f, (card.width - 2f * CardPadding) * 0.5f);
            Rect control = new Rect(card.xMax - CardPadding - controlWidth, top, controlWidth, OptionHeight);
            GUI.Label(new Rect(card.x + CardPadding, top, card.width - 2f * CardPadding - controlWidth - 6f,
                control.height), L10n.Text(label));
            return control;
        }

        /// <summary>
        /// The switch is a fixed 34 × 18 box at the right end of the control area, centered
        /// vertically on the row.
        /// </summary>
        static bool DrawToggle(Rect card, int row, string label, bool value)
        {
            Rect control = SettingRow(card, row, label);
            return DarkTheme.ToggleSwitch(new Rect(control.xMax - 34f, control.center.y - 9f, 34f, 18f),
                value, L10n.Text(label));
        }

        /// <summary>
        /// The slider uses the left part of the control, leaving 42 px for the percent text, for
        /// example 0.5 shows as 50%; the returned value is not clamped here, which ApplyGameValues
        /// does on apply.
        /// </summary>
        static float DrawVolume(Rect card, int row, string label, float value)
        {
            Rect control = SettingRow(card, row, label);
            float sliderHeight = GUI.skin.horizontalSlider.fixedHeight;
            Rect sliderRect = new Rect(control.x, control.center.y - sliderHeight * 0.5f,
                control.width - 42f, sliderHeight);
            value = GUI.HorizontalSlider(sliderRect, value, 0f, 1f);
            GUIStyle percentStyle = new GUIStyle(GUI.skin.label);
            percentStyle.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(control.xMax - 42f, control.y, 42f, control.height),
                (value * 100f).ToString("F0") + "%", percentStyle);
            return value;
        }

        /// <summary>
        /// Each row has a capture button showing the bound key and a small clear button beside it;
        /// the dark fill behind the capture button is painted only on Repaint.
        /// </summary>
        void DrawShortcuts(Rect card)
        {
            DrawCard(card, "단축키");
            for (int i = 0; i < ShortcutNames.Length; i++)
            {
                Rect row = SettingRow(card, i, ShortcutNames[i]);
                Rect remove = new Rect(row.xMax - OptionHeight, row.y, OptionHeight, row.height);
                Rect capture = new Rect(row.x, row.y, row.width - OptionHeight - 4f, row.height);
                if (Event.current.type == EventType.Repaint)
                {
                    Color previous = GUI.color;
                    GUI.color = new Color(0.09f, 0.105f, 0.125f, 1f);
                    GUI.DrawTexture(capture, Texture2D.whiteTexture);
                    GUI.color = previous;
                }
                // A waiting row shows the prompt text, and an unbound KeyCode.None shows as an
                // empty button.
                string shortcutLabel = shortcutCapture == i
                    ? L10n.Text("키 입력 대기")
                    : draft.shortcuts[i] == KeyCode.None ? "" : draft.shortcuts[i].ToString();
                if (DarkTheme.HeaderButton(capture, shortcutLabel))
                {
                    // Pressing the waiting row again cancels capture; focus is cleared so no text
                    // control keeps keyboard input during capture.
                    shortcutCapture = shortcutCapture == i ? -1 : i;
                    GUI.FocusControl(null);
                    message = "";
                }
                if (DarkTheme.HeaderButton(remove, "×"))
                    ClearShortcut(i);
                DarkTheme.DrawDockTooltip(remove, L10n.Text("단축키 해제"));
            }
        }

        /// <summary>
        /// Replaces the array instead of writing into it, so no other Snapshot holding the same
        /// array sees the change; out-of-range indexes and missing arrays are ignored.
        /// </summary>
        void ClearShortcut(int index)
        {
            if (draft == null || draft.shortcuts == null ||
                index < 0 || index >= draft.shortcuts.Length) return;
            var keys = (KeyCode[])draft.shortcuts.Clone();
            keys[index] = KeyCode.None;
            draft.shortcuts = keys;
            shortcutCapture = -1;
            GUI.FocusControl(null);
            message = "";
        }

        /// <summary>
        /// Handles only a KeyDown with a real key while a row is waiting. Escape cancels capture;
        /// otherwise the key goes into a copy of the bindings, and the copy replaces the draft only
        /// if it has no modifiers, the key is supported, and the whole set validates. On any
        /// rejection the row stays waiting and the reason appears in message.
        /// </summary>
        void CaptureShortcut()
        {
            Event e = Event.current;
            if (!CapturingShortcut || e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            if (e.keyCode == KeyCode.Escape)
            {
                shortcutCapture = -1; e.Use(); return;
            }
            var candidate = (KeyCode[])draft.shortcuts.Clone();
            candidate[shortcutCapture] = e.keyCode;
            if (e.alt || e.control || e.shift || e.command)
                message = L10n.Text("조합키 없이 영문 키 하나를 누르세요.");
            else if (!EditorShortcutBindings.Supported(e.keyCode))
                message = L10n.Text("기본 제작 기능과 겹치지 않는 영문 키를 지정하세요.");
            else
            {
                if (!EditorShortcutBindings.Validate(candidate, out string error))
                    message = L10n.Text(error);
                else
                {
                    draft.shortcuts = candidate; shortcutCapture = -1; message = "";
                }
            }
            // The key is consumed whether accepted or rejected, so it never reaches other GUI
            // controls during capture.
            e.Use();
        }

        /// <summary>
        /// The label identifies the dropdown, and options are built only when it opens; an empty
        /// list leaves it closed. While open, its anchor is refreshed on each draw so the popup
        /// follows the body as it scrolls.
        /// </summary>
        void DrawDropdown(Rect card, int row, string label, string value, Func<DropdownOption[]> options,
            bool enabled = true)
        {
            Rect anchor = SettingRow(card, row, label);
            bool isOpen = openDropdown == label;
            if (isOpen) dropdownAnchor = anchor;
            bool previous = GUI.enabled;
            GUI.enabled = previous && enabled;
            bool pressed = DarkTheme.HeaderButton(anchor, value + (isOpen ? "  ▲" : "  ▼"));
            GUI.enabled = previous;
            if (pressed)
            {
                // Opening or closing any dropdown also ends a pending key capture.
                shortcutCapture = -1;
                if (isOpen)
                {
                    CloseDropdown();
                }
                else
                {
                    dropdownOptions = options();
                    if (dropdownOptions.Length == 0)
                    {
                        CloseDropdown();
                        return;
                    }
                    openDropdown = label;
                    dropdownAnchor = anchor;
                    dropdownScroll = Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Clearing both fields is what DrawDropdownOptions and OnGUI check, so no popup is drawn
        /// on the next pass.
        /// </summary>
        void CloseDropdown()
        {
            openDropdown = null;
            dropdownOptions = null;
        }

        /// <summary>
        /// Converts the anchor from scroll-content to screen coordinates; example: anchor (190,
        /// 90), window at (160, 100), viewport offset (14, 42) and scroll (0, 30) give a screen
        /// position of (364, 202).
        /// </summary>
        Rect DropdownAnchorOnScreen()
        {
            Rect visibleAnchor = dropdownAnchor;
            visibleAnchor.position += window.position + bodyViewport.position - bodyScroll;
            return visibleAnchor;
        }

        /// <summary>
        /// Opens below the anchor when there is at least 35 px below or more room below than above;
        /// the height is the least of all rows plus padding, five rows plus padding, and the
        /// available space, so three options give 3 × 27 + 8 = 89 px.
        /// </summary>
        void PositionDropdown()
        {
            Rect anchor = DropdownAnchorOnScreen();
            float screenAbove = anchor.y - PopupPadding;
            float screenBelow = Screen.height - anchor.yMax - PopupPadding;
            bool placeBelow = screenBelow >= 35f || screenBelow >= screenAbove;
            float height = Mathf.Max(1f, Mathf.Min(
                OptionHeight * dropdownOptions.Length + 2f * PopupPadding,
                5f * OptionHeight + 2f * PopupPadding,
                placeBelow ? screenBelow : screenAbove));
            float popupTop = placeBelow ? anchor.yMax : anchor.y - height;
            dropdownWindow = new Rect(anchor.x, popupTop, anchor.width, height);
        }

        /// <summary>
        /// The click is only recorded inside the loop and acted on after the group or scroll view
        /// ends, so Begin and End stay paired; the menu is closed before Select runs.
        /// </summary>
        void DrawDropdownOptions(int id)
        {
            // Kept in a local because CloseDropdown sets the field to null.
            var options = dropdownOptions;
            float popupWidth = dropdownWindow.width - 2f * PopupPadding;
            float popupHeight = Mathf.Max(1f, dropdownWindow.height - 2f * PopupPadding);
            float contentHeight = options.Length * OptionHeight;
            // The scrollbar appears only when the rows are taller than the popup, and its width is
            // then taken out of each row.
            bool needsScrollbar = contentHeight > popupHeight;
            Rect popupArea = new Rect(PopupPadding, PopupPadding, popupWidth, popupHeight);
            if (needsScrollbar)
            {
                popupWidth -= GUI.skin.verticalScrollbar.fixedWidth +
                    GUI.skin.verticalScrollbar.margin.left + 2f;
                dropdownScroll = GUI.BeginScrollView(popupArea, dropdownScroll,
                    new Rect(0, 0, popupWidth, contentHeight),
                    false, true);
            }
            else
            {
                GUI.BeginGroup(popupArea);
            }

            DropdownOption selected = null;
            for (int i = 0; i < options.Length; i++)
            {
                var option = options[i];
                Rect row = new Rect(0, i * OptionHeight, popupWidth, OptionHeight);
                if (DrawOption(row, option))
                    selected = option;
            }

            if (needsScrollbar)
                GUI.EndScrollView();
            else
                GUI.EndGroup();

            if (selected != null)
            {
                CloseDropdown();
                selected.Select();
            }
        }

        /// <summary>
        /// Plain rows are a single menu button. Rows with Detail draw an empty button and then two
        /// labels over it: the label on the left and the detail right-aligned and dimmed, taking at
        /// most 40% of the row.
        /// </summary>
        static bool DrawOption(Rect row, DropdownOption option)
        {
            if (option.Detail == null)
                return DarkTheme.MenuButton(row, option.Label);

            // 공용 DarkTheme.ButtonStyle에 aspectText 전용 상태를 추가하지 않는다.
            bool pressed = DarkTheme.MenuButton(row, "");
            GUIStyle labelStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset()
            };
            float detailWidth = Mathf.Min(row.width * 0.40f,
                labelStyle.CalcSize(new GUIContent(option.Detail)).x + 4f);
            GUI.Label(new Rect(row.x + CardGap, row.y, row.width - detailWidth - 22f, row.height),
                option.Label, labelStyle);
            labelStyle.alignment = TextAnchor.MiddleRight;
            labelStyle.normal.textColor = new Color(0.73f, 0.76f, 0.80f);
            GUI.Label(new Rect(row.xMax - detailWidth - CardPadding, row.y, detailWidth, row.height),
                option.Detail, labelStyle);
            return pressed;
        }

        /// <summary>
        /// The draft's own size is added so it always appears; Distinct removes repeated sizes, and
        /// the list runs from widest to narrowest, then tallest first. Picking a size runs
        /// EnsureRefresh so the refresh rate stays one listed for that size.
        /// </summary>
        DropdownOption[] ResolutionOptions()
        {
            // Screen.resolutions는 중복을 포함할 수 있고 현재 화면은 목록 밖일 수 있다.
            return Screen.resolutions.Select(r => new Vector2Int(r.width, r.height))
                .Concat(new[] { new Vector2Int(draft.width, draft.height) })
                .Distinct()
                .OrderByDescending(r => r.x).ThenByDescending(r => r.y)
                .Select(size => new DropdownOption(size.x + " × " + size.y,
                    () =>
                    {
                        draft.width = size.x;
                        draft.height = size.y;
                        EnsureRefresh();
                    }, ResolutionRatio(size.x, size.y)))
                .ToArray();
        }

        /// <summary>
        /// Example: 1366 × 768 gives 1.7786, within 0.1% of 16:9, so it is labeled 16:9; 2560 ×
        /// 1080 gives 2.370, which matches no listed ratio, so the reduced fraction 64:27 is
        /// returned. Non-positive sizes return a dash.
        /// </summary>
        static string ResolutionRatio(int width, int height)
        {
            if (width <= 0 || height <= 0) return "—";
            double current = (double)width / height;
            for (int i = 0; i < ResolutionRatios.GetLength(0); i++)
            {
                double targetRatio = (double)ResolutionRatios[i, 0] / ResolutionRatios[i, 1];
                if (Math.Abs(current / targetRatio - 1.0) <= 0.001)
                    return ResolutionRatios[i, 0] + ":" + ResolutionRatios[i, 1];
            }

            // Euclid's algorithm finds the greatest common divisor, which is at least 1 because
            // both sides are positive here; for 2560 and 1080 it is 40.
            int a = width, b = height;
            while (b != 0) { int r = a % b; a = b; b = r; }
            return (width / a) + ":" + (height / a);
        }

        /// <summary>
        /// Changing mode also runs EnsureRefresh so a switch to exclusive mode starts with a valid
        /// rate.
        /// </summary>
        DropdownOption[] ModeOptions()
        {
            return Modes.Select((mode, index) => new DropdownOption(L10n.Text(ModeNames[index]),
                () =>
                {
                    draft.mode = mode;
                    EnsureRefresh();
                })).ToArray();
        }

        /// <summary>
        /// Collects the distinct positive rates Unity lists for exactly the draft size, lowest
        /// first; when none match, the current desktop rate is the only choice, so the result is
        /// never empty.
        /// </summary>
        int[] RefreshRates()
        {
            int[] rates = Screen.resolutions
                .Where(r => r.width == draft.width && r.height == draft.height && r.refreshRate > 0)
                .Select(r => r.refreshRate)
                .Distinct()
                .OrderBy(r => r)
                .ToArray();
            return rates.Length > 0 ? rates : new[] { Math.Max(1, Screen.currentResolution.refreshRate) };
        }

        /// <summary>
        /// Keeps a listed rate, otherwise takes the highest; with rates {60, 144} and a draft rate
        /// of 75, the draft becomes 144.
        /// </summary>
        void EnsureRefresh()
        {
            int[] rates = RefreshRates();
            if (!rates.Contains(draft.refresh))
                draft.refresh = rates[rates.Length - 1];
        }

        /// <summary>
        /// Each option captures its own rate in its closure and only writes the draft.
        /// </summary>
        DropdownOption[] RefreshOptions()
        {
            return RefreshRates()
                .Select(hz => new DropdownOption(hz + " Hz",
                    () => draft.refresh = hz)).ToArray();
        }

        DropdownOption[] ScaleOptions()
        {
            return Scales.Select(scale => new DropdownOption(scale + "%", () => draft.scale = scale)).ToArray();
        }

        DropdownOption[] UnitOptions()
        {
            return new[]
            {
                new DropdownOption("m/t", () => draft.imperial = false),
                new DropdownOption("ft/lb", () => draft.imperial = true)
            };
        }

        /// <summary>
        /// The option's position in BackgroundNames becomes the enum value.
        /// </summary>
        DropdownOption[] BackgroundOptions()
        {
            return BackgroundNames.Select((name, index) => new DropdownOption(L10n.Text(name),
                () => draft.orthoBackground = (OrthographicBackground)index)).ToArray();
        }

        /// <summary>
        /// One option per code in L10n.Codes; the language itself changes only on Apply.
        /// </summary>
        DropdownOption[] LanguageOptions()
        {
            return L10n.Codes.Select(code => new DropdownOption(SettingsWindow.LanguageName(code),
                () => draft.language = code)).ToArray();
        }

        /// <summary>
        /// Switches the viewport component, then stores whatever state it actually reports, keeping
        /// the active units and scale; a missing component throws so the failure appears in
        /// message.
        /// </summary>
        void SetViewport(bool enabled)
        {
            try
            {
                var viewport = GetComponent<EditorViewport>();
                if (viewport == null)
                    throw new InvalidOperationException("뷰포트를 준비하지 못했습니다.");
                viewport.SetEnabled(enabled);
                draft.viewport = viewport.Enabled;
                EditorPreferences.Save(EditorPreferences.ActiveImperial, EditorPreferences.ActiveScale,
                    draft.viewport);
                message = "";
            }
            catch (Exception ex) { Report("뷰포트를 전환하지 못했습니다: ", ex); }
        }

        /// <summary>
        /// Set by footer buttons inside the GUI pass and run by Update; only one action is held, so
        /// a later assignment replaces an earlier one.
        /// </summary>
        Action pendingAction;
        /// <summary>
        /// The running window-verification coroutine, if any; ApplyDisplay stops it before starting
        /// another and FinishWindowTransition clears it when done.
        /// </summary>
        UnityEngine.Coroutine displayTransition;
        /// <summary>
        /// The last logical mode sent by ApplyDisplay, which Current uses to read a Windowed report
        /// while a transition runs or when native state is unavailable.
        /// </summary>
        FullScreenMode? lastLogicalMode;
        /// <summary>
        /// Static so every instance and RestoreSavedDisplay share one counter; each request takes a
        /// new number and a verification loop quits as soon as its number is no longer the latest.
        /// </summary>
        static int displayRevision;

        /// <summary>
        /// True only while the window is shown and a row is waiting, which also keeps the input
        /// lock on in OnGUI.
        /// </summary>
        public bool CapturingShortcut => visible && shortcutCapture >= 0;

        /// <summary>
        /// Shortcuts are validated first so a bad set stops the apply before anything changes.
        /// After that the steps run in order, and a failure partway reports the error and leaves
        /// the steps already done in effect, with the baseline not updated.
        /// </summary>
        void ApplySettings()
        {
            try
            {
                if (!EditorShortcutBindings.Validate(draft.shortcuts, out string shortcutError))
                    throw new ArgumentException(L10n.Text(shortcutError));
                var viewport = GetComponent<EditorViewport>();
                // Viewport and auto-measure are taken from live state rather than the draft, since
                // this window does not edit them.
                draft.viewport = viewport != null ? viewport.Enabled : EditorPreferences.ViewportEnabled;
                draft.autoMeasure = EditorPreferences.ToolAutoMeasure;
                ApplyGameValues(draft);
                if (draft.DisplayDiffers(original))
                    ApplyDisplay(draft, false);
                // Read before Save, because afterwards the stored value would always equal the
                // draft.
                bool shadowPreferenceChanged = draft.removeShadows != EditorPreferences.ViewportShadowRemoval;
                EditorPreferences.Save(draft.imperial, draft.scale, draft.viewport,
                    draft.autoMeasure, draft.sphNoise, draft.orthoBackground, draft.removeShadows);
                if (shadowPreferenceChanged && viewport != null)
                    viewport.ApplyViewportLightingPreference();
                EditorShortcutBindings.Save(draft.shortcuts);
                shortcutCapture = -1;
                // The display file is written on every apply, even when the display itself did not
                // change.
                SaveDisplay(draft);
                GameSettings.SaveGameSettingsOnly();
                RefreshPartWindows();
                // The language switch runs last, after every other value has been saved.
                if (draft.language != L10n.Language)
                    SettingsWindow.SelectLanguageCode(draft.language);
                // The new baseline equals the draft, so Differs becomes false and both footer
                // buttons disable.
                original = draft.Copy(); CloseDropdown(); message = "";
            }
            catch (Exception ex) { Report("설정을 적용하지 못했습니다: ", ex); }
        }

        /// <summary>
        /// Only the draft is reset; draft edits never take effect before Apply, so nothing else
        /// needs undoing.
        /// </summary>
        void CancelSettings()
        {
            if (original == null) return;
            draft = original.Copy();
            shortcutCapture = -1;
            CloseDropdown();
            message = "";
        }

        /// <summary>
        /// Marks each part's open action window as needing a rebuild, so changed settings such as
        /// advanced tweakables or units show without reopening it; does nothing outside the editor
        /// ship.
        /// </summary>
        static void RefreshPartWindows()
        {
            if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
            {
                foreach (Part part in EditorLogic.fetch.ship.parts)
                    if (part != null && part.PartActionWindow != null)
                        part.PartActionWindow.displayDirty = true;
            }
        }

        /// <summary>
        /// Volumes are clamped to 0 to 1 before use. The master volume is pushed to the audio
        /// listener only when it changed, and the settings-applied event fires only if any of the
        /// three values differ from the current game settings.
        /// </summary>
        static void ApplyGameValues(Snapshot value)
        {
            float master = Mathf.Clamp01(value.master);
            float music = Mathf.Clamp01(value.music);
            bool masterChanged = GameSettings.MASTER_VOLUME != master;
            bool advancedChanged = GameSettings.ADVANCED_TWEAKABLES != value.advanced;
            bool changed = advancedChanged || masterChanged ||
                GameSettings.MUSIC_VOLUME != music;

            GameSettings.ADVANCED_TWEAKABLES = value.advanced;
            GameSettings.MASTER_VOLUME = master;
            GameSettings.MUSIC_VOLUME = music;
            if (masterChanged) AudioListener.volume = master;
            if (changed) GameEvents.OnGameSettingsApplied.Fire();
        }

        /// <summary>
        /// Both borderless and windowed are requested from Unity as Windowed, and the border style
        /// is set afterwards through NativeWindow; any other mode throws.
        /// </summary>
        public static FullScreenMode DisplayRequestMode(FullScreenMode logicalMode)
        {
            if (logicalMode == FullScreenMode.ExclusiveFullScreen)
                return FullScreenMode.ExclusiveFullScreen;
            if (logicalMode == FullScreenMode.FullScreenWindow || logicalMode == FullScreenMode.Windowed)
                return FullScreenMode.Windowed;
            throw new ArgumentOutOfRangeException("logicalMode");
        }

        /// <summary>
        /// A running verification is stopped first so two loops never fight over the window.
        /// Exclusive mode needs no follow-up, so only windowed requests start the verification
        /// coroutine, on a copy of the snapshot so later draft edits cannot change what it checks.
        /// </summary>
        void ApplyDisplay(Snapshot value, bool restoreWindow)
        {
            if (displayTransition != null)
            {
                StopCoroutine(displayTransition);
                displayTransition = null;
            }
            lastLogicalMode = value.mode;
            int revision = RequestDisplay(value, restoreWindow);
            FullScreenMode nativeRequestMode = restoreWindow ? value.nativeMode : DisplayRequestMode(value.mode);
            if (nativeRequestMode != FullScreenMode.ExclusiveFullScreen)
                displayTransition = StartCoroutine(FinishWindowTransition(value.Copy(), restoreWindow, revision));
        }

        /// <summary>
        /// The revision is bumped before anything else so older loops notice they are stale.
        /// Screen.SetResolution is called only when size or native mode differs, or when an
        /// exclusive request's refresh differs; the rate is passed only for exclusive mode. The
        /// game settings are updated either way, and FULLSCREEN is true only for exclusive.
        /// </summary>
        static int RequestDisplay(Snapshot value, bool restore)
        {
            int revision = ++displayRevision;
            FullScreenMode nativeRequestMode = restore ? value.nativeMode : DisplayRequestMode(value.mode);
            bool changed = Screen.width != value.width || Screen.height != value.height ||
                Screen.fullScreenMode != nativeRequestMode ||
                nativeRequestMode == FullScreenMode.ExclusiveFullScreen &&
                    Screen.currentResolution.refreshRate != value.refresh;
            if (changed)
                Screen.SetResolution(value.width, value.height, nativeRequestMode,
                    nativeRequestMode == FullScreenMode.ExclusiveFullScreen ? value.refresh : 0);

            GameSettings.SCREEN_RESOLUTION_WIDTH = value.width;
            GameSettings.SCREEN_RESOLUTION_HEIGHT = value.height;
            GameSettings.FULLSCREEN = restore ? value.nativeFullscreen
                                              : value.mode == FullScreenMode.ExclusiveFullScreen;
            return revision;
        }

        /// <summary>
        /// Wraps the shared check with an error reporter for this window and clears the handle once
        /// it finishes.
        /// </summary>
        System.Collections.IEnumerator FinishWindowTransition(Snapshot value, bool restore, int revision)
        {
            yield return CompleteWindowTransition(value, restore, revision, error =>
                Report("화면 모드를 전환하지 못했습니다: ", error));
            displayTransition = null;
        }

        /// <summary>
        /// Waits for the end of one frame and then one more frame before checking. Until 5 seconds
        /// pass it re-requests the resolution every 0.25 s while Unity's size or mode is still
        /// wrong, and once those match it compares the native window and re-applies the border
        /// style if needed. Only Windows is checked; elsewhere the coroutine ends after the waits.
        /// </summary>
        static System.Collections.IEnumerator CompleteWindowTransition(
            Snapshot value, bool restore, int revision, Action<Exception> failure)
        {
            yield return new WaitForEndOfFrame();
            yield return null;
            if (NativeWindow.Supported)
            {
                var nativeMode = restore ? value.nativeMode : DisplayRequestMode(value.mode);
                float startTime = Time.realtimeSinceStartup;
                float matchedSince = -1f;
                float nextApply = startTime + 0.25f;
                Exception lastError = null;
                while (Time.realtimeSinceStartup - startTime < 5f)
                {
                    // A newer request makes this loop end quietly, without reporting failure.
                    if (revision != displayRevision) yield break;
                    bool matched = false;
                    try
                    {
                        float now = Time.realtimeSinceStartup;
                        bool logical = Screen.width == value.width && Screen.height == value.height &&
                            Screen.fullScreenMode == nativeMode;
                        if (!logical && now >= nextApply)
                        {
                            Screen.SetResolution(value.width, value.height, nativeMode,
                                nativeMode == FullScreenMode.ExclusiveFullScreen ? value.refresh : 0);
                            nextApply = now + 0.25f;
                        }

                        if (logical)
                        {
                            var actual = NativeWindow.Capture();
                            // A restore with saved native state must match that state exactly;
                            // otherwise only the client size and whether the window is borderless
                            // are compared.
                            matched = restore && value.nativeWindow != null
                                ? NativeWindow.MatchesRestore(actual, value.nativeWindow)
                                : NativeWindow.Matches(actual, value.width, value.height,
                                    value.mode == FullScreenMode.FullScreenWindow);
                            if (!matched)
                            {
                                if (restore && value.nativeWindow != null)
                                    NativeWindow.Restore(value.nativeWindow);
                                else if (value.mode == FullScreenMode.FullScreenWindow)
                                    NativeWindow.Borderless(value.width, value.height);
                                else if (value.mode == FullScreenMode.Windowed)
                                    NativeWindow.Decorate(value.width, value.height);
                            }
                        }
                    }
                    catch (Exception ex) { lastError = ex; }

                    float observed = Time.realtimeSinceStartup;
                    if (matched)
                    {
                        // The match must hold for 0.75 s in a row and at least 1.25 s after start;
                        // if matching begins at 0.6 s the loop ends near 1.35 s, and any mismatch
                        // restarts the 0.75 s count.
                        if (matchedSince < 0f) matchedSince = observed;
                        if (observed - matchedSince >= 0.75f && observed - startTime >= 1.25f)
                            yield break;
                    }
                    else
                        matchedSince = -1f;
                    yield return null;
                }
                // A timeout is reported only if no newer request has replaced this one.
                if (revision == displayRevision)
                    failure(lastError ?? new InvalidOperationException("화면 모드 적용을 확인하지 못했습니다. 다시 적용하세요."));
            }
        }

        /// <summary>
        /// Each member returns early or returns null when no window handle is found, so these calls
        /// do nothing off Windows.
        /// </summary>
        static class NativeWindow
        {
            /// <summary>
            /// Indexes passed to the window-long calls to read or write the style and extended
            /// style.
            /// </summary>
            const int StyleIndex = -16;
            const int ExStyleIndex = -20;
            const long Overlapped = 0x00CF0000;
            const long Popup = unchecked((long)0x80000000);
            const long Caption = 0x00C00000;
            const long Frame = 0x00040000;

            /// <summary>
            /// Saved outer rectangle, client size and both style values, used to test for and
            /// restore an earlier window state.
            /// </summary>
            public sealed class State
            {
                internal long style, exStyle;
                internal RectNative rectangle;
                internal int clientWidth, clientHeight;
            }

            internal struct RectNative { public int left, top, right, bottom; }

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern IntPtr GetActiveWindow();
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
            static extern IntPtr GetLong64(IntPtr window, int index);
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
            static extern int GetLong32(IntPtr window, int index);
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
            static extern IntPtr SetLong64(IntPtr window, int index, IntPtr value);
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
            static extern int SetLong32(IntPtr window, int index, int value);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool GetWindowRect(IntPtr window, out RectNative rectangle);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool GetClientRect(IntPtr window, out RectNative rectangle);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool AdjustWindowRectEx(ref RectNative rectangle, uint style,
                bool menu, uint extendedStyle);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y,
                int width, int height, uint flags);

            static bool Windows { get { return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor; } }
            public static bool Supported { get { return Windows; } }

            /// <summary>
            /// Takes the process's main window, or the active window when that is zero, and accepts
            /// it only when its owning process is this one; otherwise it returns zero.
            /// </summary>
            static IntPtr Handle()
            {
                if (!Windows) return IntPtr.Zero;
                using (System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess())
                {
                    IntPtr candidate = self.MainWindowHandle;
                    if (candidate == IntPtr.Zero) candidate = GetActiveWindow();
                    uint owner;
                    GetWindowThreadProcessId(candidate, out owner);
                    return (int)owner == self.Id ? candidate : IntPtr.Zero;
                }
            }

            /// <summary>
            /// 64-bit processes call the pointer-sized function; on 32-bit the int result is
            /// widened with sign, which the 0xFFFFFFFF mask in Borderless removes.
            /// </summary>
            static long Get(IntPtr handle, int index)
            {
                return IntPtr.Size == 8 ? GetLong64(handle, index).ToInt64() : GetLong32(handle, index);
            }

            /// <summary>
            /// On 32-bit the value is cut to its low 32 bits.
            /// </summary>
            static void Set(IntPtr handle, int index, long value)
            {
                if (IntPtr.Size == 8) SetLong64(handle, index, new IntPtr(value));
                else SetLong32(handle, index, (int)value);
            }

            /// <summary>
            /// Returns null if there is no handle or either rectangle call fails; the client size
            /// comes from the client rectangle's extents.
            /// </summary>
            public static State Capture()
            {
                IntPtr handle = Handle();
                RectNative frame, client;
                if (handle == IntPtr.Zero || !GetWindowRect(handle, out frame) ||
                    !GetClientRect(handle, out client)) return null;
                return new State
                {
                    style = Get(handle, StyleIndex),
                    exStyle = Get(handle, ExStyleIndex),
                    rectangle = frame,
                    clientWidth = client.right - client.left,
                    clientHeight = client.bottom - client.top
                };
            }

            /// <summary>
            /// Counted as borderless when neither the caption nor the frame bit is set.
            /// </summary>
            public static bool IsBorderless(State state)
            {
                return (state.style & (Caption | Frame)) == 0;
            }

            public static bool Matches(State state, int width, int height, bool borderless)
            {
                return state != null && state.clientWidth == width && state.clientHeight == height &&
                    IsBorderless(state) == borderless;
            }

            /// <summary>
            /// Beyond Matches on the saved client size and border, the outer rectangle must be
            /// identical and one extended-style bit must agree.
            /// </summary>
            public static bool MatchesRestore(State state, State saved)
            {
                if (state == null || saved == null || !Matches(state, saved.clientWidth,
                    saved.clientHeight, IsBorderless(saved))) return false;
                var a = state.rectangle;
                var b = saved.rectangle;
                return a.left == b.left && a.top == b.top && a.right == b.right && a.bottom == b.bottom &&
                    ((state.exStyle ^ saved.exStyle) & 0x00000008) == 0;
            }

            /// <summary>
            /// Writes both saved styles back, then moves and sizes the window to the saved outer
            /// rectangle; the z-order argument is chosen from the same extended-style bit that
            /// MatchesRestore compares.
            /// </summary>
            public static void Restore(State state)
            {
                IntPtr handle = Handle();
                if (handle == IntPtr.Zero) return;
                Set(handle, StyleIndex, state.style);
                Set(handle, ExStyleIndex, state.exStyle);
                var r = state.rectangle;
                IntPtr after = new IntPtr((state.exStyle & 0x00000008) != 0 ? -1 : -2);
                SetWindowPos(handle, after, r.left, r.top, r.right - r.left, r.bottom - r.top,
                    0x0030 /* NOACTIVATE | FRAMECHANGED */);
            }

            /// <summary>
            /// Clears the top style bit and adds the overlapped style, then lets AdjustWindowRectEx
            /// grow a rectangle of the wanted client size to the outer size; a 1280 × 720 client
            /// becomes an outer size that includes the borders and caption. Position is kept.
            /// </summary>
            public static void Decorate(int width, int height)
            {
                IntPtr handle = Handle();
                if (handle == IntPtr.Zero) return;
                long style = (Get(handle, StyleIndex) & 0x7FFFFFFF) | Overlapped;
                long ex = Get(handle, ExStyleIndex);
                Set(handle, StyleIndex, style);
                RectNative rectangle = new RectNative { right = width, bottom = height };
                AdjustWindowRectEx(ref rectangle, (uint)style, false, (uint)ex);
                SetWindowPos(handle, new IntPtr(-2), 0, 0,
                    rectangle.right - rectangle.left, rectangle.bottom - rectangle.top,
                    0x0032 /* NOMOVE | NOACTIVATE | FRAMECHANGED */);
            }

            /// <summary>
            /// Removes the overlapped style and other bits, sets the popup style and clears some
            /// extended bits, so the outer size given equals the client size; position is kept.
            /// </summary>
            public static void Borderless(int width, int height)
            {
                IntPtr handle = Handle();
                if (handle == IntPtr.Zero) return;
                long style = (Get(handle, StyleIndex) & 0xFFFFFFFF &
                    ~Overlapped & ~0x21000000L) | Popup;
                long ex = Get(handle, ExStyleIndex) & ~0x00020301L;
                Set(handle, StyleIndex, style);
                Set(handle, ExStyleIndex, ex);
                SetWindowPos(handle, new IntPtr(-2), 0, 0, width, height,
                    0x0032 /* NOMOVE | NOACTIVATE | FRAMECHANGED */);
            }
        }

        /// <summary>
        /// Reads the saved display file and requests it. The read and request sit in a try block
        /// with a catch, where yield return is not allowed, so the wait that verifies windowed
        /// modes follows outside it. Failures are only logged.
        /// </summary>
        internal static System.Collections.IEnumerator RestoreSavedDisplay()
        {
            Snapshot settings = null;
            int revision = 0;
            try
            {
                settings = ReadDisplay(DisplayPath,
                    Math.Max(1, Screen.currentResolution.refreshRate));
                if (settings != null)
                    revision = RequestDisplay(settings, false);
            }
            catch (Exception ex)
            {
                settings = null;
                Debug.LogWarning("[CraftHelper] Saved display settings: " + ex);
            }

            // 전체화면은 요청만으로 끝나므로 창 모드만 이어서 검증한다.
            if (settings != null && settings.mode != FullScreenMode.ExclusiveFullScreen)
                yield return CompleteWindowTransition(settings, false, revision,
                    ex => Debug.LogWarning("[CraftHelper] Saved display settings: " + ex));
        }

        /// <summary>
        /// Returns null for a missing or unparsable file, a size under 320 × 240, or a mode that is
        /// not one of Modes; a missing or non-positive refresh falls back to the passed rate.
        /// </summary>
        static Snapshot ReadDisplay(string path, int fallbackRefresh)
        {
            if (!File.Exists(path)) return null;
            var node = ConfigNode.Load(path);
            if (node == null) return null;
            int width, height, refresh, mode;
            if (!int.TryParse(node.GetValue("width"), out width) ||
                !int.TryParse(node.GetValue("height"), out height) ||
                width < 320 || height < 240 ||
                !int.TryParse(node.GetValue("mode"), out mode) ||
                !Modes.Contains((FullScreenMode)mode))
                return null;
            if (!int.TryParse(node.GetValue("refreshRate"), out refresh) || refresh < 1)
                refresh = Math.Max(1, fallbackRefresh);
            // Only display fields are filled; nativeWindow stays null, so verification compares
            // size and border instead of an exact saved window.
            return new Snapshot { width = width, height = height,
                mode = (FullScreenMode)mode, refresh = refresh };
        }

        void SaveDisplay(Snapshot value) { WriteDisplay(DisplayPath, value); }

        /// <summary>
        /// The mode is stored as its numeric FullScreenMode value, which ReadDisplay checks against
        /// Modes; the folder is created first, and a failed save throws so ApplySettings reports
        /// it.
        /// </summary>
        static void WriteDisplay(string path, Snapshot value)
        {
            var node = new ConfigNode();
            node.AddValue("width", value.width);
            node.AddValue("height", value.height);
            node.AddValue("mode", (int)value.mode);
            node.AddValue("refreshRate", value.refresh);
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            if (!node.Save(path))
                throw new IOException("설정 저장 실패");
        }

        /// <summary>
        /// The user sees the localized prefix and the exception message, while the full exception
        /// goes to the log.
        /// </summary>
        void Report(string prefix, Exception ex)
        {
            message = L10n.Text(prefix) + ex.Message;
            Debug.LogWarning("[CraftHelper] Settings: " + ex);
        }

        void OnDestroy()
        {
            // Releases the lock when the component is destroyed so the editor input does not stay
            // blocked.
            InputLockManager.RemoveControlLock(LockId);
        }
    }
}
