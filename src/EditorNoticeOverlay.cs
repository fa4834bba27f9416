/*
 * Draws editor notices from one MonoBehaviour instance that is registered in Awake and cleared in
 * OnDestroy. Show stores a message and an unscaled-time expiry, and OnGUI paints it near the top
 * at GUI depth -500 until it expires. While EditorUiVisibility.Hidden is set, OnGUI shows only a
 * centred ESC notice until EditorUiVisibility.NoticeUntil. The static helpers can be called from
 * other OnGUI code: DrawHint and DrawCentered reuse Draw, which measures text and sizes its box
 * through EditorNoticeLayout.
 */
using UnityEngine;

namespace CraftSettings
{
    /// <summary>Notice that stays out of KSP's keyboard-focused IMGUI pass.</summary>
    public sealed class EditorNoticeOverlay : MonoBehaviour
    {
        private static EditorNoticeOverlay instance;
        private string message;
        private float until;

        private void Awake() { instance = this; }

        /// <summary>
        /// Returns false outside the editor or before an instance exists, and then nothing is
        /// shown. Durations below 0.2 s are raised to 0.2 s, and unscaled time keeps the countdown
        /// running while the game is paused.
        /// </summary>
        public static bool Show(string text, float duration)
        {
            if (!HighLogic.LoadedSceneIsEditor || instance == null) return false;
            instance.message = text;
            instance.until = Time.unscaledTime + Mathf.Max(0.2f, duration);
            return true;
        }

        public static void DrawHint(string text, float y = 80f)
        {
            // A hint and a timed message both default to y = 80, so the hint gives way while a
            // message is active.
            if (instance != null && Time.unscaledTime < instance.until) return;
            Draw(text, y);
        }

        internal static void DrawCentered(string text)
        {
            // -500 draws the box above other GUI, and the caller's depth is restored afterwards.
            int previous = GUI.depth;
            GUI.depth = -500;
            Draw(text, 0f, true);
            GUI.depth = previous;
        }

        internal static void DrawPartSelection()
        {
            // GUIStyle.Draw only paints during Repaint, so other events return before any
            // measuring.
            if (Event.current.type != EventType.Repaint) return;
            GUIStyle style = DarkTheme.CenteredNoticeStyle;
            // The text styles drop padding and background, so only the one box behind them is
            // painted. Text uses the enlarged centred size: e.g. fontSize 0 becomes 14 and then
            // 21, and the hint scales that by 0.78 × 0.80, giving round(13.1) = 13.
            GUIStyle normal = new GUIStyle(style) {
                padding = new RectOffset(), wordWrap = false };
            normal.normal.background = null;
            normal.fontSize = CenteredFontSize(style);
            GUIStyle hint = new GUIStyle(normal) {
                fontSize = Mathf.RoundToInt(normal.fontSize * 0.78f * 0.80f) };
            hint.normal.textColor = new Color32(174, 178, 187, 255);
            GUIContent mouse = new GUIContent(L10n.Text("선택"));
            GUIContent escape = new GUIContent(L10n.Text("ESC: 취소"));
            Vector2 mouseSize = normal.CalcSize(mouse);
            Vector2 escapeSize = hint.CalcSize(escape);
            Texture2D icon = DarkTheme.LeftMouseIcon;
            // Icon height follows the font size, and its width keeps the texture's aspect ratio.
            float iconHeight = normal.fontSize * 1.2f;
            float iconWidth = iconHeight * icon.width / icon.height;
            float mouseHeight = Mathf.Max(iconHeight, mouseSize.y);
            float width = iconWidth + 6f + mouseSize.x;
            float height = mouseHeight + 3f + escapeSize.y;
            // The box fits the wider of the icon row and the ESC row. It is then centred
            // vertically by hand, because Bounds only centres horizontally.
            Rect bounds = EditorNoticeLayout.Bounds(Screen.width, 0f,
                Mathf.Max(width, escapeSize.x), height);
            bounds.y = (Screen.height - bounds.height) * 0.5f;
            float left = bounds.x + (bounds.width - width) * 0.5f;
            float y = bounds.y + (bounds.height - height) * 0.5f;
            Color color = GUI.color;
            int depth = GUI.depth;
            GUI.color = Color.white;
            GUI.depth = -500;
            style.Draw(bounds, GUIContent.none, false, false, false, false);
            GUI.DrawTexture(new Rect(left, y + (mouseHeight - iconHeight) * 0.5f,
                iconWidth, iconHeight), icon);
            normal.Draw(new Rect(left + iconWidth + 6f, y, mouseSize.x, mouseHeight), mouse,
                false, false, false, false);
            hint.Draw(new Rect(bounds.x, y + mouseHeight + 3f, bounds.width,
                escapeSize.y), escape, false, false, false, false);
            GUI.depth = depth;
            GUI.color = color;
        }

        private static int CenteredFontSize(GUIStyle style)
        {
            // A style fontSize of 0 means the default font, which is treated here as 14.
            int size = style.fontSize > 0 ? style.fontSize : 14;
            return Mathf.RoundToInt(size * 1.5f);
        }

        private static void Draw(string text, float y, bool centered = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            GUIStyle style = centered ? DarkTheme.CenteredNoticeStyle : DarkTheme.NoticeStyle;
            // Text width is the single-line width minus padding, kept between 1 and the screen
            // width less 52. Wrapped height is then measured at that width plus 24.
            float maximumText = Mathf.Max(1f, Screen.width - 52f);
            if (centered)
                style = new GUIStyle(style) { fontSize = CenteredFontSize(style) };
            float textWidth = Mathf.Min(maximumText, Mathf.Max(1f,
                style.CalcSize(new GUIContent(text)).x - style.padding.horizontal));
            float textHeight = style.CalcHeight(new GUIContent(text),
                textWidth + 24f) - style.padding.vertical;
            // Measure the wrapped text, then fit the window around it.
            Rect rect = EditorNoticeLayout.Bounds(Screen.width, y,
                textWidth, textHeight);
            if (centered)
            {
                // Centred notices get at least 42 px of height and sit mid-screen.
                rect.height = Mathf.Max(42f, rect.height);
                rect.y = (Screen.height - rect.height) * 0.5f;
            }
            // A white GUI.color keeps any tint left by earlier GUI code off the box.
            Color color = GUI.color; GUI.color = Color.white;
            GUI.Box(rect, text, style); GUI.color = color;
        }

        private void OnGUI()
        {
            if (!HighLogic.LoadedSceneIsEditor) return;
            // While the editor UI is hidden, only the ESC notice may appear, and the timed message
            // is held back.
            if (EditorUiVisibility.Hidden)
            {
                if (Time.unscaledTime < EditorUiVisibility.NoticeUntil)
                    DrawCentered(L10n.Text("ESC: 취소"));
                return;
            }
            if (Time.unscaledTime >= until) return;
            int depth = GUI.depth;
            GUI.depth = -500;
            Draw(message, 80f);
            GUI.depth = depth;
        }

        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
