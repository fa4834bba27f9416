// Stand-in for Unity's engine (UnityEngine): GUIUtility (control IDs, hot/keyboard control, coordinate conversion,
// state objects) and TextEditor, the caret/selection state of a text field.
using System;

namespace UnityEngine
{
    public static class GUIUtility
    {
        public static int hotControl { get { return GUIState.HotControl; } set { GUIState.HotControl = value; } }
        public static int keyboardControl { get { return GUIState.KeyboardControl; } set { GUIState.KeyboardControl = value; } }

        /// <summary>
        /// Only the hint reaches GUIState.NextId; focus and rect are ignored in this stub, while in
        /// Unity a control whose FocusType is Passive cannot take keyboard focus.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus) { return GUIState.NextId(hint); }
        public static int GetControlID(int hint, FocusType focus, Rect rect) { return GUIState.NextId(hint); }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return GUIState.LocalToScreen(guiPoint); }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return GUIState.ScreenToLocal(screenPoint); }

        public static object GetStateObject(Type t, int controlID) { return GUIState.GetStateObject(t, controlID); }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { GUIState.RotateAroundPivot(angle, pivotPoint); }
    }

    public class TextEditor
    {
        public int cursorIndex;
        public int selectIndex;
        public Vector2 scrollOffset;

        public bool hasSelection { get { return cursorIndex != selectIndex; } }

        internal string text = "";
        internal bool multiline, hasFocus;

        internal void Clamp() {
            cursorIndex = Math.Max(0, Math.Min(cursorIndex, text.Length));
            selectIndex = Math.Max(0, Math.Min(selectIndex, text.Length));
        }

        // As Unity: a single-line field selects all when it gains focus other than by a click; a text area puts the caret first.
        internal void OnFocus() {
            hasFocus = true;
            if (multiline) cursorIndex = selectIndex = 0;
            else { selectIndex = 0; cursorIndex = text.Length; }
        }

        void ReplaceSelection(string s) {
            Clamp();
            int a = Math.Min(cursorIndex, selectIndex), b = Math.Max(cursorIndex, selectIndex);
            text = text.Substring(0, a) + s + text.Substring(b);
            cursorIndex = selectIndex = a + s.Length;
        }

        void Move(int to, bool extend) {
            cursorIndex = Math.Max(0, Math.Min(to, text.Length));
            if (!extend) selectIndex = cursorIndex;
        }

        int LineStart(int i) { int p = text.LastIndexOf('\n', Math.Max(0, i - 1)); return i == 0 || p < 0 ? 0 : p + 1; }
        int LineEnd(int i) { int p = text.IndexOf('\n', Math.Min(i, text.Length)); return p < 0 ? text.Length : p; }

        // Follows Unity's desktop text field: editing keys are handled and used, a character is inserted, a key without a
        // character is eaten, Tab and (in a single-line field) Return's '\n' pass through. Returns whether the text changed.
        internal bool HandleKey(Event e) {
            Clamp();
            bool mod = e.control || e.command;
            string key = e.keyCode.ToString();
            if (mod && e.keyCode == KeyCode.A) { selectIndex = 0; cursorIndex = text.Length; e.Use(); return false; }
            if (key == "Backspace") {
                if (hasSelection) ReplaceSelection("");
                else if (cursorIndex > 0) { selectIndex = cursorIndex - 1; ReplaceSelection(""); }
                e.Use(); return true;
            }
            if (key == "Delete") {
                if (hasSelection) ReplaceSelection("");
                else if (cursorIndex < text.Length) { selectIndex = cursorIndex + 1; ReplaceSelection(""); }
                e.Use(); return true;
            }
            if (e.keyCode == KeyCode.LeftArrow) { Move(!e.shift && hasSelection ? Math.Min(cursorIndex, selectIndex) : cursorIndex - 1, e.shift); e.Use(); return false; }
            if (e.keyCode == KeyCode.RightArrow) { Move(!e.shift && hasSelection ? Math.Max(cursorIndex, selectIndex) : cursorIndex + 1, e.shift); e.Use(); return false; }
            if (e.keyCode == KeyCode.Home) { Move(multiline ? LineStart(cursorIndex) : 0, e.shift); e.Use(); return false; }
            if (e.keyCode == KeyCode.End) { Move(multiline ? LineEnd(cursorIndex) : text.Length, e.shift); e.Use(); return false; }
            if (e.keyCode == KeyCode.UpArrow) {
                int s = LineStart(cursorIndex), col = cursorIndex - s;
                Move(s == 0 ? 0 : Math.Min(LineStart(s - 1) + col, s - 1), e.shift); e.Use(); return false;
            }
            if (e.keyCode == KeyCode.DownArrow) {
                int s = LineStart(cursorIndex), end = LineEnd(cursorIndex), col = cursorIndex - s;
                Move(end >= text.Length ? text.Length : Math.Min(end + 1 + col, LineEnd(end + 1)), e.shift); e.Use(); return false;
            }
            char c = e.character == '\r' ? '\n' : e.character;
            if (key == "Tab" || c == '\t') return false;
            if (c == '\n' && !multiline && !e.alt) return false;
            if (c != 0 && !mod && (c == '\n' || (c >= ' ' && c != (char)127))) { ReplaceSelection(c.ToString()); e.Use(); return true; }
            if (c == 0) e.Use();
            return false;
        }
    }
}
