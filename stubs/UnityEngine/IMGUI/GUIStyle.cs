// Stand-in for Unity's engine (UnityEngine): GUIStyle and GUIStyleState, with a simple deterministic text metric
// (a narrow character is 7/13 of the font size wide, a wide CJK/Hangul character a full font size; a line is fontSize*1.3).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public sealed class GUIStyle
    {
        static readonly GUIStyle s_None = new GUIStyle();

        public GUIStyle() {
            normal = new GUIStyleState(); hover = new GUIStyleState(); active = new GUIStyleState(); focused = new GUIStyleState();
            onNormal = new GUIStyleState(); onHover = new GUIStyleState(); onActive = new GUIStyleState(); onFocused = new GUIStyleState();
            border = new RectOffset(); margin = new RectOffset(); padding = new RectOffset(); overflow = new RectOffset();
            stretchWidth = true;
        }

        public GUIStyle(GUIStyle other) : this() {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        static RectOffset Copy(RectOffset r) { return r == null ? new RectOffset() : new RectOffset(r.left, r.right, r.top, r.bottom); }

        public static GUIStyle none { get { return s_None; } }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState active { get; set; }
        public GUIStyleState focused { get; set; }
        public GUIStyleState onNormal { get; set; }
        public GUIStyleState onHover { get; set; }
        public GUIStyleState onActive { get; set; }
        public GUIStyleState onFocused { get; set; }
        public RectOffset border { get; set; }
        public RectOffset margin { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset overflow { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }

        public float lineHeight { get { return LineHeightFor(EffectiveFontSize); } }

        /// <summary>
        /// An image always adds its width and sets a minimum height, as if it sat beside the text;
        /// this stub has no imagePosition, which in Unity can stack the image above the text or
        /// show only the image or only the text.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) {
            float fs = EffectiveFontSize;
            List<string> lines = Lines(Text(content));
            float w = 0f;
            foreach (string line in lines) w = Math.Max(w, TextWidth(line, fs));
            float h = lines.Count * LineHeightFor(fs);
            AddImage(content, ref w, ref h);
            w += PadH; h += PadV;
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width) {
            if (fixedHeight > 0f) return fixedHeight;
            float fs = EffectiveFontSize;
            List<string> lines = wordWrap ? Wrap(Text(content), width - PadH, fs) : Lines(Text(content));
            float h = lines.Count * LineHeightFor(fs), w = 0f;
            AddImage(content, ref w, ref h);
            return h + PadV;
        }

        // Not painted: content is recorded like a label, so what a script draws itself shows in the frame's record.
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) {
            // The isHover, isActive, on and hasKeyboardFocus flags are ignored in this stub,
            // whereas Unity uses them to choose which style state, such as hover, active or
            // onNormal, supplies the background and text color.
            if (content == null || string.IsNullOrEmpty(content.text) && string.IsNullOrEmpty(content.tooltip)) GUIState.OfferTooltip(position, content);
            else GUIState.DoLabel("Draw", position, content);
        }

        /// <summary>
        /// Lines are split only at '\n' here, so when wordWrap is set the caret position ignores
        /// wrapped lines; Unity's text layout places the caret on the wrapped line.
        /// </summary>
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex) {
            string text = Text(content);
            float fs = EffectiveFontSize, lh = LineHeightFor(fs);
            List<string> lines = Lines(text);
            int index = Math.Max(0, Math.Min(cursorStringIndex, text.Length));
            int line = 0, start = 0;
            while (line < lines.Count - 1 && index > start + lines[line].Length) { start += lines[line].Length + 1; line++; }
            Vector2 origin = TextOrigin(position, lines, fs);
            float x = origin.x + LineOffset(position, lines[line], fs) + TextWidth(lines[line].Substring(0, Math.Min(lines[line].Length, index - start)), fs);
            return new Vector2(x, origin.y + line * lh);
        }

        /// <summary>
        /// As with GetCursorPixelPosition, wrapping is ignored here, so a point is mapped back to
        /// an index as if each '\n'-separated line were one row.
        /// </summary>
        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition) {
            string text = Text(content);
            float fs = EffectiveFontSize, lh = LineHeightFor(fs);
            List<string> lines = Lines(text);
            Vector2 origin = TextOrigin(position, lines, fs);
            int line = (int)Math.Floor((cursorPixelPosition.y - origin.y) / lh);
            line = Math.Max(0, Math.Min(lines.Count - 1, line));
            int start = 0;
            for (int i = 0; i < line; i++) start += lines[i].Length + 1;
            string s = lines[line];
            float x = origin.x + LineOffset(position, s, fs), target = cursorPixelPosition.x;
            for (int i = 0; i < s.Length; i++) {
                float cw = CharWidth(s[i], fs);
                if (target < x + cw * 0.5f) return start + i;
                x += cw;
            }
            return start + s.Length;
        }

        // ---- metric ----
        internal float EffectiveFontSize {
            get {
                if (fontSize > 0) return fontSize;
                if (font != null && font.fontSize > 0) return font.fontSize;
                return 13f;
            }
        }
        float PadH { get { return padding == null ? 0f : padding.left + padding.right; } }
        float PadV { get { return padding == null ? 0f : padding.top + padding.bottom; } }

        internal static float LineHeightFor(float fs) { return (float)Math.Ceiling(fs * 1.3f); }

        internal static bool IsWide(char c) {
            return (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) ||
                   (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6);
        }

        internal static float CharWidth(char c, float fs) { return IsWide(c) ? fs : fs * 7f / 13f; }

        internal static float TextWidth(string s, float fs) {
            float w = 0f;
            foreach (char c in s) w += CharWidth(c, fs);
            return w;
        }

        string Text(GUIContent content) {
            string t = content == null ? "" : content.text ?? "";
            t = t.Replace("\r\n", "\n");
            return richText ? StripTags(t) : t;
        }

        static string StripTags(string s) {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                if (s[i] == '<') {
                    int end = s.IndexOf('>', i);
                    if (end > i) {
                        string tag = s.Substring(i + 1, end - i - 1).TrimStart('/').ToLowerInvariant();
                        if (tag == "b" || tag == "i" || tag.StartsWith("color") || tag.StartsWith("size")) { i = end; continue; }
                    }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static List<string> Lines(string text) { return new List<string>(text.Split('\n')); }

        static List<string> Wrap(string text, float width, float fs) {
            var result = new List<string>();
            foreach (string paragraph in text.Split('\n')) {
                var line = new StringBuilder();
                float lineW = 0f;
                int i = 0;
                while (i < paragraph.Length) {
                    int j = i;
                    while (j < paragraph.Length && paragraph[j] != ' ') j++;
                    while (j < paragraph.Length && paragraph[j] == ' ') j++;
                    string word = paragraph.Substring(i, j - i);
                    float ww = TextWidth(word.TrimEnd(' '), fs);
                    if (line.Length > 0 && lineW + ww > width) { result.Add(line.ToString().TrimEnd(' ')); line.Length = 0; lineW = 0f; }
                    if (line.Length == 0 && ww > width) {
                        foreach (char c in word) {
                            float cw = CharWidth(c, fs);
                            if (line.Length > 0 && lineW + cw > width && c != ' ') { result.Add(line.ToString()); line.Length = 0; lineW = 0f; }
                            line.Append(c); lineW += cw;
                        }
                    } else {
                        line.Append(word); lineW += TextWidth(word, fs);
                    }
                    i = j;
                }
                result.Add(line.ToString().TrimEnd(' '));
            }
            return result;
        }

        void AddImage(GUIContent content, ref float w, ref float h) {
            Texture image = content == null ? null : content.image;
            if (image == null) return;
            w += image.width;
            h = Math.Max(h, image.height);
        }

        internal void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) {
            maxWidth = CalcSize(content).x;
            if (!wordWrap || fixedWidth > 0f) { minWidth = maxWidth; return; }
            float fs = EffectiveFontSize, longest = 0f;
            foreach (string word in Text(content).Split(' ', '\n')) longest = Math.Max(longest, TextWidth(word, fs));
            minWidth = Math.Min(maxWidth, longest + PadH);
        }

        Vector2 TextOrigin(Rect position, List<string> lines, float fs) {
            float textH = lines.Count * LineHeightFor(fs);
            float innerH = position.height - PadV, y = position.y + (padding == null ? 0 : padding.top);
            int a = (int)alignment;
            if (a >= 3 && a <= 5) y += (innerH - textH) * 0.5f;
            else if (a >= 6) y += innerH - textH;
            return new Vector2(position.x + (padding == null ? 0 : padding.left) + contentOffset.x, y + contentOffset.y);
        }

        float LineOffset(Rect position, string line, float fs) {
            float innerW = position.width - PadH, w = TextWidth(line, fs);
            int col = (int)alignment % 3;
            if (col == 1) return (innerW - w) * 0.5f;
            if (col == 2) return innerW - w;
            return 0f;
        }
    }
}
