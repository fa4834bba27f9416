/*
 * Wrappers over Unity IMGUI that pass text through L10n.Text and draw windows in the dark theme.
 * DrawThemedWindow swaps in the theme skin and white colors, and wraps the caller's draw function
 * with header, body and tooltip handling. It restores the previous GUI state afterwards. It also
 * remembers each window id's last drawn size, so auto-sized windows can paint a background before
 * their own size is known.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftSettings
{
    internal static class Ui
    {
        /// <summary>
        /// Last positive size returned per window id. The map is cleared wholesale beyond 128 ids.
        /// </summary>
        private static readonly Dictionary<int, Vector2> resolvedWindowSizes = new Dictionary<int, Vector2>();

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUILayout.Label(L10n.Text(text), options);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayout.Label(L10n.Text(text), style, options);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            // A new word-wrapping style per call lets long translations wrap instead of being cut
            // off.
            return GUILayout.Button(L10n.Text(text), new GUIStyle(GUI.skin.button) { wordWrap = true }, options);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUILayout.Toggle(value, L10n.Text(text), options);
        }

        public static Rect Window(int id, Rect rect, GUI.WindowFunction draw, string title, params GUILayoutOption[] options)
        {
            return DrawThemedWindow(id, rect, draw, title, false, options);
        }

        public static Rect FixedWindow(int id, Rect rect, GUI.WindowFunction draw, string title)
        {
            return DrawThemedWindow(id, rect, draw, title, true, new GUILayoutOption[0]);
        }

        private static Rect DrawThemedWindow(int id, Rect rect, GUI.WindowFunction draw, string title, bool fixedSize, GUILayoutOption[] options)
        {
            var skin = GUI.skin;
            var color = GUI.color;
            var background = GUI.backgroundColor;
            var content = GUI.contentColor;
            // The finally block restores the caller's skin and colors even when a draw function
            // throws.
            try
            {
                GUI.skin = DarkTheme.Skin;
                var white = Color.white;
                GUI.contentColor = white;
                GUI.backgroundColor = white;
                GUI.color = white;
                Vector2 resolved;
                var known = resolvedWindowSizes.TryGetValue(id, out resolved);
                // Non-positive sizes fall back to the size remembered for this id, or to 1 wide
                // and 0 high on the first draw. Fixed windows always use rect.height.
                float drawWidth = rect.width > 0f ? rect.width : known ? resolved.x : 1f;
                float drawHeight = fixedSize || rect.height > 0f ? rect.height : known ? resolved.y : 0f;
                GUI.WindowFunction themed = windowId =>
                {
                    IconTooltipUi.BeginWindow(windowId, drawWidth, drawHeight);
                    // A body height of 36 or less, as on a first draw, is replaced by the screen
                    // height so the background still covers the content.
                    if (!fixedSize)
                        DarkTheme.DrawWindowBody(drawWidth, drawHeight > 36f ? drawHeight : Screen.height, false);
                    DarkTheme.DrawHeader(drawWidth, L10n.Text(title), false);
                    draw(windowId);
                    IconTooltipUi.EndWindow(windowId);
                    EditorUiInput.ConsumeWindowPointerEvent(new Rect(0f, 0f, drawWidth, Mathf.Max(0f, drawHeight)));
                };
                var result = fixedSize
                    ? GUI.Window(id, rect, themed, "", GUI.skin.window)
                    : GUILayout.Window(id, rect, themed, "", options);
                if (result.width > 0f && result.height > 0f)
                {
                    if (resolvedWindowSizes.Count > 128)
                        resolvedWindowSizes.Clear();
                    resolvedWindowSizes[id] = new Vector2(result.width, result.height);
                }
                return result;
            }
            finally
            {
                GUI.skin = skin;
                GUI.color = color;
                GUI.backgroundColor = background;
                GUI.contentColor = content;
            }
        }

        public static bool CloseButton(float width)
        {
            // A 20×20 button placed 32 px in from the right edge and 10 px down.
            return GUI.Button(new Rect(width - 32f, 10f, 20f, 20f), new GUIContent("×", L10n.Text("닫기")), DarkTheme.CloseStyle);
        }

        public static bool Navigation(string text, string icon, params GUILayoutOption[] options)
        {
            return DarkTheme.Navigation(L10n.Text(text), icon, options);
        }

        public static int Toolbar(int value, string[] names, params GUILayoutOption[] options)
        {
            return GUILayout.Toolbar(value, names.Select(L10n.Text).ToArray(), options);
        }

        public static void Message(string text, float duration = 5f, ScreenMessageStyle style = ScreenMessageStyle.UPPER_LEFT)
        {
            var localized = L10n.Text(text);
            // ScreenMessages is used only when the overlay reports that it did not show the text.
            if (!EditorNoticeOverlay.Show(localized, duration))
                ScreenMessages.PostScreenMessage(localized, duration, style);
        }
    }
}
