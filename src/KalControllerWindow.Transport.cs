/*
 * Draws and drives the transport strip of the robotic controller editor window: a floating panel
 * with a timeline ruler that scrubs the sequence position, a play-speed slider, popup menus for
 * priority, loop mode, direction and controller choice, and icon buttons whose textures are built
 * pixel by pixel. Edits to the controller go through Change or SliderChange, and both run inside
 * Try so an exception becomes the warning text instead of escaping the GUI pass. Change backs the
 * craft up and notifies at once, while SliderChange backs up only on the first change of a gesture
 * and leaves notification to FinishSliders once the left mouse button is up. Drag state lives in
 * scrubbing, scrubControl and speedSliderControl, which remember the IMGUI hot control so
 * ReleaseScrub and ReleaseSpeedSlider clear it only while it is still theirs. The menu field picks
 * the popup: 1 priority, 2 loop, 4 controller list, any other nonzero value direction, and 0
 * closed.
 */
namespace CraftSettings {
    using System;
    using System.Globalization;
    using System.Reflection;
    using Expansions.Serenity;
    using KSP;
    using UnityEngine;
    using UnityEngine.UI;
    using UFS = System.Func<string, float>;

    public sealed partial class KalControllerWindow : MonoBehaviour {
        /// <summary>
        /// Saves the skin and the three GUI colours and restores them in the finally block, so the
        /// dark theme and white tint are undone after the call even when drawing throws.
        /// </summary>
        void DrawTransportWindow()
        {
            GUISkin oldSkin = GUI.skin;
            Color oldColor = GUI.color;
            Color oldContent = GUI.contentColor;
            Color oldBackground = GUI.backgroundColor;
            try {
                GUI.skin = DarkTheme.Skin;
                Color white = Color.white;
                GUI.backgroundColor = white; GUI.contentColor = white; GUI.color = white;
                // The window ID is derived from this component's instance ID, so each instance
                // gets its own ID.
                int id = GetInstanceID() ^ 0x3910;
                Rect bounds = transport.Panel;
                // The callback reads transport.Panel when it runs, not the captured bounds, and
                // draws in window-local coordinates where (0,0) is the panel's top-left corner.
                GUI.WindowFunction draw = delegate(int windowId) {
                    IconTooltipUi.BeginWindow(windowId, transport.Panel.width, transport.Panel.height);
                    Color previousColor = GUI.color;
                    // Two translucent bands split at four pixels above the ruler, with a one-pixel
                    // separator just above the split; for Ruler.y = 40 the top band covers 0 to
                    // 36, the dark band starts at 36 and the line sits at 35.
                    GUI.color = new Color(0.19f, 0.205f, 0.23f, 0.7f);
                    GUI.DrawTexture(new Rect(0, 0, transport.Panel.width, transport.Ruler.y - 4), Texture2D.whiteTexture);
                    GUI.color = new Color(0.075f, 0.082f, 0.095f, 0.7f);
                    GUI.DrawTexture(new Rect(0, transport.Ruler.y - 4, transport.Panel.width,
                                             transport.Panel.height - transport.Ruler.y + 4), Texture2D.whiteTexture);
                    GUI.color = new Color(0.36f, 0.39f, 0.44f, 0.8f);
                    GUI.DrawTexture(new Rect(0, transport.Ruler.y - 5, transport.Panel.width, 1), Texture2D.whiteTexture);
                    GUI.color = previousColor;
                    DrawTransport(windowId);
                    IconTooltipUi.EndWindow(windowId);
                    // Called last, after the transport controls have had the event, with the whole
                    // panel rect.
                    EditorUiInput.ConsumeWindowPointerEvent(new Rect(0, 0, transport.Panel.width, transport.Panel.height));
                };
                GUI.Window(id, bounds, draw, "", GUIStyle.none);
            } finally {
                GUI.skin = oldSkin; GUI.color = oldColor; GUI.contentColor = oldContent; GUI.backgroundColor = oldBackground;
            }
        }
        /// <summary>
        /// Builds a new style on each call from the current skin's label, so it follows whatever
        /// skin is active at that moment.
        /// </summary>
        static GUIStyle ControllerNameStyle()
        {
            return new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                wordWrap = false, padding = new RectOffset(), margin = new RectOffset()
            };
        }
        void DrawSpeedSlider()
        {
            // With no controller the label and slider show 100.
            float value = controller == null ? 100 : controller.SequencePlaySpeed;
            GUIStyle sliderValueStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleLeft, wordWrap = false, fontSize = 10, padding = new RectOffset()
            };
            GUI.Label(transport.SpeedValue,
                      new GUIContent(value.ToString("0.##", CultureInfo.CurrentCulture) + " %", L10n.Text("재생 속도 (%)")),
                      sliderValueStyle);
            Rect sliderTrack = new Rect(transport.Speed.x,
                                        transport.Speed.y + (transport.Speed.height - 6) * 0.5f,
                                        transport.Speed.width, 6);
            Event current = Event.current;
            EventType eventType = current.type;
            // The hot control is read before the slider is drawn so that a left MouseDown which
            // turns hotControl from 0 into an ID proves the slider itself just took the mouse.
            int hotControl = GUIUtility.hotControl;
            int buttonIndex = current.button;
            bool hotSpeedSlider = speedSliderControl != 0 && hotControl == speedSliderControl;
            // Keyboard input counts only while focus is on the control named just below; the name
            // has to be set before the slider is drawn for the focus check to match it.
            bool keyboardSpeed = eventType == EventType.KeyDown && GUI.GetNameOfFocusedControl() == SpeedControl;
            GUI.SetNextControlName(SpeedControl);
            // The slider works on the visual scale from KalSpeedSlider.VisualValue, and its result
            // is snapped before it is compared with the current speed.
            float moved = GUI.HorizontalSlider(sliderTrack, KalSpeedSlider.VisualValue(value), 0.0f, 100.0f);
            bool pressed = eventType == EventType.MouseDown && buttonIndex == 0 && hotControl == 0 && GUIUtility.hotControl != 0;
            if (pressed)
                speedSliderControl = GUIUtility.hotControl;
            // Only a press, a left drag while this slider is hot, or a key press on the focused
            // slider count as committed; Layout and Repaint passes do not.
            bool committed = pressed || (hotSpeedSlider && eventType == EventType.MouseDrag && buttonIndex == 0) || keyboardSpeed;
            float snapped = KalSpeedSlider.SnapValue(moved);
            // The change goes through SliderChange, so only the first applied step of a drag saves
            // a backup.
            if (GUI.enabled && controller != null && KalSpeedSlider.ShouldApply(value, snapped, committed))
                SliderChange(delegate { controller.SetPlaySpeed(snapped); });
            // Any left mouse-up forgets the remembered slider ID, wherever the pointer is.
            if (eventType == EventType.MouseUp && buttonIndex == 0)
                speedSliderControl = 0;
        }
        string LoopName()
        {
            // A null controller and any unmatched loop value both give the same label as None.
            if (controller == null)
                return "없음";
            switch ((int)controller.SequenceLoop) {
            case (int)ModuleRoboticController.SequenceLoopOptions.Restart: return "재시작";
            case (int)ModuleRoboticController.SequenceLoopOptions.PingPong: return "왕복";
            case (int)ModuleRoboticController.SequenceLoopOptions.Rewind: return "재생 시 되감기";
            default: return "없음";
            }
        }
        /// <summary>
        /// Choosing the menu that is already open closes it; otherwise the popup opens directly
        /// above the anchor rect in screen coordinates.
        /// </summary>
        void ToggleMenu(int value, Rect local, int rows)
        {
            if (menu == value) {
                menu = 0; return;
            }
            menu = value;
            // The menu is at least 130 wide and rows * 28 + 8 tall, so 4 rows give 120; x is
            // clamped to stay on screen, e.g. with Screen.width 1920 an anchor at 1850 moves to
            // 1790, and y is floored at 0.
            float width = Mathf.Max(130, local.width);
            float height = rows * 28 + 8;
            menuRect = new Rect(
                Mathf.Clamp(transport.Panel.x + local.x, 0, Mathf.Max(0, Screen.width - width)),
                Mathf.Max(0, transport.Panel.y + local.y - height),
                width, height);
        }
        void ToggleControllerMenu()
        {
            if (menu == 4) {
                menu = 0; return;
            }
            // The roster is refreshed before opening; if it is empty the method returns and menu
            // keeps whatever value it had.
            SyncControllerRoster(true);
            if (controllers.Count == 0)
                return;
            menu = 4;
            // Each opening starts the list scrolled to the top.
            controllerMenuScroll = Vector2.zero;
            menuRect = KalControllerPickerGeometry.Menu(transport.Panel,
                                                        transport.Name, controllers.Count,
                                                        Screen.width, Screen.height);
        }
        void DrawControllerMenu()
        {
            // Content is 26 narrower than the menu and RowHeight per controller tall; the viewport
            // is inset 4 on each side, and every size is floored at 1 so no rect goes empty or
            // negative.
            float contentWidth = Mathf.Max(1, menuRect.width - 26);
            float contentHeight = Mathf.Max(1, controllers.Count * KalControllerPickerGeometry.RowHeight);
            Rect view = new Rect(4, 4,
                                 Mathf.Max(1, menuRect.width - 8),
                                 Mathf.Max(1, menuRect.height - 8));
            controllerMenuScroll = GUI.BeginScrollView(view, controllerMenuScroll,
                                                       new Rect(0, 0, contentWidth, contentHeight),
                                                       false, false);
            try {
                for (int i = 0; i < controllers.Count; i++) {
                    ModuleRoboticController candidate = controllers[i];
                    string raw = ControllerCaption(candidate, true);
                    Rect row = new Rect(0, i * KalControllerPickerGeometry.RowHeight, contentWidth, 28);
                    GUIStyle style = new GUIStyle(GUI.skin.button) {
                        alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip
                    };
                    // The current controller's row uses the on-state background so it stands out.
                    if (ReferenceEquals(candidate, controller))
                        style.normal.background = style.onNormal.background;
                    float maxWidth = Mathf.Max(1, contentWidth - 18);
                    UFS measure = (string value) => style.CalcSize(new GUIContent(value)).x;
                    // The caption is shortened to fit the row width minus 18, measured with this
                    // row's own style; the full caption stays available as the tooltip.
                    string shown = KalCaption.Fit(raw, maxWidth, measure);
                    if (GUI.Button(row, new GUIContent(shown, raw), style)) {
                        // Selecting a controller closes the menu and clears keyboard focus.
                        SelectController(candidate);
                        menu = 0;
                        GUI.FocusControl(null);
                    }
                }
            } finally {
                // EndScrollView sits in finally so Begin and End stay paired even when a row
                // throws.
                GUI.EndScrollView();
            }
        }
        void DrawTransportMenu(int id)
        {
            if (menu == 4) {
                DrawControllerMenu(); return;
            }
            // Option menus need a controller, so without one the menu simply closes.
            if (controller == null) {
                menu = 0; return;
            }
            // Priority has 5 rows labelled 1 to 5, loop has 4, direction has 2.
            int count = menu == 1 ? 5 : menu == 2 ? 4 : 2;
            string[] loops = new[] { "없음", "재시작", "왕복", "재생 시 되감기" };
            for (int i = 0; i < count; i++) {
                // A per-row copy of the index is captured so the delegate gets this row's value,
                // not the shared loop variable.
                int selected = i;
                string label = menu == 1 ? (i + 1).ToString() : L10n.Text(menu == 2 ? loops[i] : i == 0 ? "순방향" : "역방향");
                if (DarkTheme.HeaderButton(new Rect(4, 4 + i * 28, menuRect.width - 8, 26), label)) {
                    if (menu == 1)
                        Change(delegate {
                            // Priority is written by reflection into two fields, one as a float
                            // and one as an int, both set to the row index plus one; row 2 writes
                            // 3.0f and 3.
                            typeof(ModuleRoboticController).GetField("priorityField", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, (float)(selected + 1));
                            typeof(ModuleRoboticController).GetField("priority", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, selected + 1);
                        });
                    else if (menu == 2)
                        Change(delegate {
                            // This array must keep the same order as the loops label array, since
                            // the row index picks from both.
                            ModuleRoboticController.SequenceLoopOptions[] values = {
                                ModuleRoboticController.SequenceLoopOptions.None, ModuleRoboticController.SequenceLoopOptions.Restart,
                                ModuleRoboticController.SequenceLoopOptions.PingPong, ModuleRoboticController.SequenceLoopOptions.Rewind
                            };
                            controller.SetLoopMode(values[selected]);
                        });
                    else
                        Change(delegate { controller.SetDirection(selected == 0 ? ModuleRoboticController.SequenceDirectionOptions.Forward : ModuleRoboticController.SequenceDirectionOptions.Reverse); });
                    // The menu closes after any choice, also when the change threw, because Try
                    // catches the exception inside Change.
                    menu = 0;
                }
            }
        }
        void DrawRuler()
        {
            Rect ruler = transport.Ruler;
            // The length is floored at 0.0001 to avoid dividing by zero, but Mathf.Max lets NaN
            // through, so the finiteness check below is still needed; with no controller the ruler
            // spans 1 second.
            float length = controller == null ? 1 : Mathf.Max(0.0001f, controller.SequenceLength);
            float tickStep = KalTimelineLayout.TickStep(length, ruler.width);
            float minorStep = KalTimelineLayout.MinorTickStep(length, ruler.width);
            if (!KalTimelineLayout.IsUsableRuler(ruler) || float.IsNaN(length) || float.IsInfinity(length))
                return;
            Event e = Event.current;
            // The control ID is requested on every event before the Repaint-only return, keeping
            // IMGUI's ID sequence the same across Layout, input and Repaint passes.
            int control = GUIUtility.GetControlID(0x44A116, FocusType.Passive);
            // A left press inside the ruler starts a scrub: it takes the hot control, captures the
            // gesture and moves the sequence at once to the snapped time under the pointer.
            if (GUI.enabled && e.type == EventType.MouseDown && e.button == 0 && ruler.Contains(e.mousePosition)) {
                scrubbing = true; scrubControl = control; GUIUtility.hotControl = control;
                EditorUiInput.CaptureCurrentPointerGesture();
                float value = KalTimelineLayout.MagneticTimeAt(e.mousePosition.x, ruler, length);
                SliderChange(() => controller.SetSequencePosition(value)); e.Use();
            } else if (scrubbing && GUIUtility.hotControl == control && e.type == EventType.MouseDrag && e.button == 0) {
                float value = KalTimelineLayout.MagneticTimeAt(e.mousePosition.x, ruler, length);
                SliderChange(() => controller.SetSequencePosition(value)); e.Use();
            } else if (scrubbing && e.type == EventType.MouseUp && e.button == 0) {
                ReleaseScrub(); e.Use();
            }
            // Everything below only draws, so it runs only on Repaint.
            if (e.type != EventType.Repaint)
                return;
            var oldColor = GUI.color;
            GUI.color = new Color(0.075f, 0.082f, 0.095f, 0.85f); GUI.DrawTexture(ruler, Texture2D.whiteTexture);
            int minorCount = KalTimelineLayout.MinorTickCount(length, ruler.width);
            var tick = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.UpperLeft };
            var badgeLabel = new GUIStyle(tick) {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0)
            };
            badgeLabel.normal.textColor = new Color(0.96f, 0.98f, 1, 1);
            // Mathf.Clamp passes NaN through unchanged, hence the separate reset to 0; for ruler x
            // 10, width 400, length 8 and position 2, the playhead lands at x = 110.
            float position = controller == null ? 0 : Mathf.Clamp(controller.SequencePosition, 0, length);
            if (float.IsNaN(position) || float.IsInfinity(position))
                position = 0;
            float playhead = ruler.x + ruler.width * (position / length);
            string badgeText = position.ToString("0.###", CultureInfo.CurrentCulture) + " s";
            Vector2 badgeMeasured = badgeLabel.CalcSize(new GUIContent(badgeText));
            KalPlayheadRects playheadRects = KalTimelineLayout.PlayheadBadge(ruler, playhead,
                                                                             badgeMeasured.x, badgeMeasured.y);
            // The badge text is fitted again to the text rect the layout gives it, measured with
            // the badge style.
            badgeText = KalCaption.Fit(badgeText, playheadRects.Text.width, (string value) =>
                badgeLabel.CalcSize(new GUIContent(value)).x);
            // Minor ticks run from 0 through minorCount inclusive; every tenth is major, starting
            // higher (top at 21 instead of 27, capped at height - 1), and x is clamped so the line
            // stays inside the ruler.
            for (int i = 0; i <= minorCount; i++) {
                float value = i * minorStep;
                float x = ruler.x + ruler.width * (value / length);
                bool major = i % 10 == 0;
                float lineWidth = Mathf.Min(1, ruler.width);
                float tickTop = Mathf.Min(major ? 21 : 27, Mathf.Max(0, ruler.height - 1));
                GUI.color = major ? new Color(0.34f, 0.36f, 0.40f, 0.6f)
                                  : new Color(0.24f, 0.26f, 0.30f, 0.45f);
                GUI.DrawTexture(new Rect(Mathf.Clamp(x, ruler.x, ruler.xMax - lineWidth),
                                         ruler.y + tickTop, lineWidth, ruler.height - tickTop),
                                Texture2D.whiteTexture);
                GUI.color = oldColor;
                // With a controller, a major tick at or within a thousandth of a tick step of the
                // sequence end gets no number; labels sit 3 right of the tick but never start past
                // xMax - 44.
                if (major && (controller == null || value < length - tickStep * 0.001f)) {
                    var label = new Rect(Mathf.Min(x + 3, ruler.xMax - 44), ruler.y + 2, 52, 18);
                    // A label overlapping the playhead badge, with a 2-pixel horizontal margin, is
                    // hidden.
                    bool collides = controller != null &&
                                    label.x < playheadRects.Badge.xMax + 2 &&
                                    label.xMax > playheadRects.Badge.x - 2 &&
                                    label.y < playheadRects.Badge.yMax &&
                                    label.yMax > playheadRects.Badge.y;
                    if (!collides)
                        GUI.Label(label, value.ToString("0.###", CultureInfo.CurrentCulture), tick);
                }
            }
            // When the ticks stop short of the sequence length, a major-style line closes the
            // ruler at its right edge.
            if (minorCount * minorStep < length) {
                float lineWidth = Mathf.Min(1, ruler.width);
                float tickTop = Mathf.Min(21, Mathf.Max(0, ruler.height - 1));
                GUI.color = new Color(0.34f, 0.36f, 0.40f, 0.6f);
                GUI.DrawTexture(new Rect(ruler.xMax - lineWidth, ruler.y + tickTop,
                                         lineWidth, ruler.height - tickTop),
                                Texture2D.whiteTexture);
            }
            if (controller != null) {
                foreach (var axis in controller.ControlledAxes)
                    if (axis != null && axis.timeValue != null)
                        foreach (var key in axis.timeValue.Curve.keys) {
                            // Key times are clamped to 0..1 and scaled by the ruler width, not
                            // divided by the length, so they are placed as fractions of the ruler;
                            // axis keys sit at y + 25 and action times at y + 34.
                            float x = ruler.x + ruler.width * Mathf.Clamp01(key.time);
                            GUI.color = new Color(0.67f, 0.70f, 0.76f, 0.55f);
                            GUI.DrawTexture(new Rect(x - 1, ruler.y + 25, 3, 5), Texture2D.whiteTexture);
                        }
                foreach (var action in controller.ControlledActions)
                    if (action != null)
                        foreach (float rawTime in action.times) {
                            float x = ruler.x + ruler.width * Mathf.Clamp01(rawTime);
                            GUI.color = new Color(0.84f, 0.69f, 0.43f, 0.7f);
                            GUI.DrawTexture(new Rect(x - 1, ruler.y + 34, 3, 5), Texture2D.whiteTexture);
                        }
                GUI.color = new Color(0.20f, 0.46f, 0.77f, 1);
                if (playheadRects.Stem.height > 0)
                    GUI.DrawTexture(playheadRects.Stem, Texture2D.whiteTexture);
                // The corner radius is at most 4 and at most half the badge's smaller side.
                float radius = Mathf.Min(4, Mathf.Min(playheadRects.Badge.width,
                                                       playheadRects.Badge.height) * 0.5f);
                // The badge is filled one row at a time; rows within the radius of the top or
                // bottom are inset by r - sqrt(r² - d²), e.g. r = 4 and row 0 with centre 0.5
                // gives d = 3.5 and an inset of about 2.06 on each side.
                for (int row = 0; row < Math.Ceiling(playheadRects.Badge.height); row++) {
                    float height = Mathf.Min(1, playheadRects.Badge.height - row);
                    float center = row + height * 0.5f;
                    float distanceFromEdge = center < radius ? radius - center
                                            : center > playheadRects.Badge.height - radius ? center - (playheadRects.Badge.height - radius)
                                            : 0;
                    float inset = distanceFromEdge > 0
                        ? radius - (float)Math.Sqrt(Math.Max(0, radius * radius - distanceFromEdge * distanceFromEdge))
                        : 0;
                    GUI.DrawTexture(new Rect(playheadRects.Badge.x + inset, playheadRects.Badge.y + row,
                                             playheadRects.Badge.width - inset * 2, height),
                                    Texture2D.whiteTexture);
                }
                // The pointer triangle is filled row by row, narrowing from the full width of the
                // pointer rect at its top toward TipX at its bottom according to each row centre's
                // fraction t.
                for (int row = 0; row < Math.Ceiling(playheadRects.Pointer.height); row++) {
                    float height = Mathf.Min(1, playheadRects.Pointer.height - row);
                    float t = (row + height * 0.5f) / playheadRects.Pointer.height;
                    float left = playheadRects.Pointer.x + (playheadRects.TipX - playheadRects.Pointer.x) * t;
                    float right = playheadRects.Pointer.xMax + (playheadRects.TipX - playheadRects.Pointer.xMax) * t;
                    GUI.DrawTexture(new Rect(left, playheadRects.Pointer.y + row,
                                             Mathf.Max(0, right - left), height),
                                    Texture2D.whiteTexture);
                }
                GUI.color = new Color(1, 1, 1, 1);
                // The badge text is drawn only when the layout left it a non-empty rect.
                if (playheadRects.Text.width > 0 && playheadRects.Text.height > 0)
                    GUI.Label(playheadRects.Text, badgeText, badgeLabel);
            }
            GUI.color = oldColor;
        }
        /// <summary>
        /// Shape 0 is first, 1 last, 2 play and any other value pause; the button has empty text,
        /// and a 16×16 icon is centred over it, drawn at 40% alpha while the GUI is disabled.
        /// </summary>
        bool TransportIcon(Rect rect, int shape, string tooltip)
        { EnsureTransportIcons(); bool clicked = GUI.Button(rect, new GUIContent("", tooltip), GUI.skin.button); Color old = GUI.color; GUI.color = new Color(0.84f, 0.86f, 0.90f, GUI.enabled ? 1 : 0.4f); Rect icon = new Rect(rect.x + (rect.width - 16) * 0.5f, rect.y + (rect.height - 16) * 0.5f, 16, 16); GUI.DrawTexture(icon, shape == 0 ? firstIcon : shape == 1 ? lastIcon : shape == 2 ? playIcon : pauseIcon); GUI.color = old; return clicked; }
        /// <summary>
        /// The button background is blue when enabled and grey otherwise; the icon is at most 16
        /// and at least 4 narrower than the button.
        /// </summary>
        bool PowerButton(Rect rect, bool enabled)
        { EnsureTransportIcons(); Color background = GUI.backgroundColor; GUI.backgroundColor = enabled ? new Color(0.34f, 0.58f, 0.84f, 1) : new Color(0.48f, 0.50f, 0.54f, 1);
                       bool clicked = GUI.Button(rect, new GUIContent("", L10n.Text("컨트롤러 활성화")), GUI.skin.button); GUI.backgroundColor = background; Color old = GUI.color; GUI.color = enabled ? new Color(0.71f, 0.87f, 1, 1) : new Color(0.68f, 0.7f, 0.74f, GUI.enabled ? 1 : 0.4f); float size = Mathf.Min(16, rect.width - 4); GUI.DrawTexture(new Rect(rect.x + (rect.width - size) * 0.5f, rect.y + (rect.height - size) * 0.5f, size, size), powerIcon); GUI.color = old; return clicked; }
        /// <summary>
        /// All five icons are built together, so checking the first one is enough to know they
        /// exist.
        /// </summary>
        void EnsureTransportIcons() { if (firstIcon != null) return; firstIcon = TransportTexture(0); lastIcon = TransportTexture(1); playIcon = TransportTexture(2); pauseIcon = TransportTexture(3); powerIcon = TransportTexture(4); }
        /// <summary>
        /// Each pixel is tested at its centre in unit coordinates; SetPixels fills rows from the
        /// bottom, so v grows upward. The triangles taper linearly, e.g. play is widest at u = 0.24
        /// (half-height about 0.34) and ends in a point at u = 0.82.
        /// </summary>
        static Texture2D TransportTexture(int shape)
        {
            Color[] pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++) {
                    float u = (x + 0.5f) / 32, v = (y + 0.5f) / 32; bool on;
                    if (shape == 0) on = (u > .12f && u < .22f && v > .18f && v < .82f) || (u > .30f && u < .82f && Mathf.Abs(v - .5f) < (u - .30f) * .6f);
                    else if (shape == 1) on = (u > .78f && u < .88f && v > .18f && v < .82f) || (u > .18f && u < .70f && Mathf.Abs(v - .5f) < (.70f - u) * .6f);
                    else if (shape == 2) on = u > .24f && u < .82f && Mathf.Abs(v - .5f) < (.82f - u) * .58f;
                    else if (shape == 3) on = (u > .20f && u < .40f && v > .18f && v < .82f) || (u > .60f && u < .80f && v > .18f && v < .82f);
                    // Standard power glyph: a partial circular ring broken at its top
                    // plus an upward line through that gap (not one continuous arc).
                    else on = (Math.Abs(Math.Sqrt((u - .5f) * (u - .5f) + (v - .47f) * (v - .47f)) - .29) < .047 &&
                               (v <= .61f || Math.Abs(u - .5f) >= .14f)) ||
                              (Math.Abs(u - .5f) < .045f && v > .47f && v < .87f);
                    pixels[y * 32 + x] = on ? Color.white : Color.clear;
                }
            // Built without mipmaps and kept out of scene saving and the hierarchy.
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels(pixels); texture.Apply(); return texture;
        }
        /// <summary>
        /// Clears the hot control only if the scrub still owns it, then forgets the ID.
        /// </summary>
        void ReleaseScrub() { scrubbing = false; if (scrubControl != 0 && GUIUtility.hotControl == scrubControl) GUIUtility.hotControl = 0; scrubControl = 0; }
        void ReleaseSpeedSlider()
        { if (speedSliderControl != 0 && GUIUtility.hotControl == speedSliderControl) GUIUtility.hotControl = 0; speedSliderControl = 0; }
        /// <summary>
        /// The label takes 200 pixels and the track starts at 205 with the rest of the row minus
        /// 210, floored at 1; track height comes from the skin's fixed height or defaults to 6.
        /// </summary>
        float SliderRow(string label, float value, float minimum, float maximum, float height)
        { Rect row = GUILayoutUtility.GetRect(0, height, GUILayout.ExpandWidth(true), GUILayout.Height(height)); GUIStyle left = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft }; GUI.Label(new Rect(row.x, row.y, 200, row.height), L10n.Text(label), left); float trackHeight = GUI.skin.horizontalSlider.fixedHeight > 0 ? GUI.skin.horizontalSlider.fixedHeight : 6; Rect track = new Rect(row.x + 205, row.y + (row.height - trackHeight) * .5f, Mathf.Max(1, row.width - 210), trackHeight); return GUI.HorizontalSlider(track, value, minimum, maximum, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb); }
        /// <summary>
        /// A bullet marks the loop mode already active; a controller must be set.
        /// </summary>
        void Loop(string label, ModuleRoboticController.SequenceLoopOptions loop)
        { if (Ui.Button((controller.SequenceLoop == loop ? "● " : "") + L10n.Text(label))) Change(delegate { controller.SetLoopMode(loop); }); }
        /// <summary>
        /// Rejects text that fails to parse and values outside float range, such as 1e39, which
        /// parses as a double but exceeds float.MaxValue; the thrown message becomes the warning
        /// when called under Try.
        /// </summary>
        static float Number(string text)
        { double value; if (!PropertyOverrides.TryNumber(text, out value) || value > float.MaxValue || value < -float.MaxValue) throw new ArgumentException("유한한 숫자를 입력하세요."); return (float)value; }
        /// <summary>
        /// Saves a craft backup under a fixed name, then calls SetBackup on the editor.
        /// </summary>
        void Backup() { CraftBackup.Save(EditorLogic.fetch.ship, "BeforeKalEdit"); EditorLogic.fetch.SetBackup(); }
        /// <summary>
        /// Success clears the warning; on failure a TargetInvocationException from reflection is
        /// unwrapped so the inner message is shown and logged.
        /// </summary>
        void Try(Action action) { try { action(); warning = ""; } catch (Exception e) { warning = (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message; Debug.LogWarning("[CraftSettings] KAL: " + warning); } }
        /// <summary>
        /// Runs backup, action, then Notify; if the action throws, the backup has already been
        /// saved but Notify is skipped.
        /// </summary>
        void Change(Action action) { Try(delegate { Backup(); action(); Notify(); }); }
        /// <summary>
        /// sliderChanged is set before the action runs, so a failing step still counts as the
        /// gesture's start and later steps do not back up again.
        /// </summary>
        void SliderChange(Action action) { Try(delegate { if (!sliderChanged) Backup(); sliderChanged = true; action(); }); }
        /// <summary>
        /// Nothing is notified for slider or scrub edits until this runs with the left mouse button
        /// up, and then only once.
        /// </summary>
        void FinishSliders() { if (sliderChanged && !Input.GetMouseButton(0)) { sliderChanged = false; Notify(); } }
        /// <summary>
        /// The comparison uses Unity's overloaded equality, so a destroyed component is returned as
        /// a real null.
        /// </summary>
        object NativeWindow { get { var value = typeof(ModuleRoboticController).GetField("window", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller) as Component; return value == null ? null : value; } }
        /// <summary>
        /// Keeps the window's aspect ratio: the live RectTransform size wins when both sides are
        /// positive, then the stored WindowSize, then 0.5; width 400 with a 300×200 rect gives
        /// height about 266.7.
        /// </summary>
        void Resize(float width)
        {
            Vector2 aspect = controller.WindowSize;
            var nativeComponent = NativeWindow as Component;
            RectTransform rectTransform = nativeComponent == null ? null : nativeComponent.GetComponent<RectTransform>();
            if (rectTransform != null && rectTransform.rect.width > 0 && rectTransform.rect.height > 0)
                aspect = new Vector2(rectTransform.rect.width, rectTransform.rect.height);
            float height = width * (aspect.x > 0 && aspect.y > 0 ? aspect.y / aspect.x : 0.5f);
            // The new size and HasWindowDimensions are written by reflection, then the live rect,
            // if any, is resized to match.
            typeof(ModuleRoboticController).GetField("windowSize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, new Vector2(width, height));
            typeof(ModuleRoboticController).GetProperty("HasWindowDimensions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, true, null);
            var native = NativeWindow as Component;
            if (native != null) {
                RectTransform rect = native.GetComponent<RectTransform>();
                if (rect != null) { rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width); rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height); }
            }
        }
    }
}
