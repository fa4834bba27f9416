using UnityEngine;

namespace CraftSettings {
    /// <summary>
    /// IMGUI parts shared by the context popups. Both are called inside the popup's window function.
    /// </summary>
    public static class ContextPopupUi {
        /// <summary>
        /// Drawn where Ui.CloseButton sits. A filled dot on the accent style means pinned, a ring
        /// means not pinned. Returns true on a click.
        /// </summary>
        public static bool PinButton(float windowWidth, bool pinned) {
            var style = new GUIStyle(pinned ? DarkTheme.ConfirmStyle : DarkTheme.Skin.button) {
                alignment = TextAnchor.MiddleCenter, padding = new RectOffset(), margin = new RectOffset(), fontSize = 11
            };
            return GUI.Button(new Rect(windowWidth - 32f, 10f, 20f, 20f),
                new GUIContent(pinned ? "●" : "○", L10n.Text(pinned ? "고정 해제" : "고정")), style);
        }

        /// <summary>
        /// True for Enter (Return or keypad Enter) aimed at the popup: a field whose name starts with
        /// prefix has focus, or the focused name reads empty while a control holds the keyboard and
        /// the pointer is over the popup. Any other event gives false. rawType is read so an event
        /// another control already used still counts.
        /// </summary>
        public static bool ConfirmRequested(string prefix, bool pointerInside) {
            Event current = Event.current;
            if (current == null || current.rawType != EventType.KeyDown
                || (current.keyCode != KeyCode.Return && current.keyCode != KeyCode.KeypadEnter)) return false;
            string focused = GUI.GetNameOfFocusedControl();
            if (ContextPopupState.OwnsFocus(focused, prefix)) return true;
            return string.IsNullOrEmpty(focused) && pointerInside && GUIUtility.keyboardControl != 0;
        }
    }
}
