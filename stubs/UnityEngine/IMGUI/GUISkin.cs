// Stand-in for Unity's engine (UnityEngine): GUISkin, GUISettings and Font (named holders for the IMGUI styles).
namespace UnityEngine
{
    /// <summary>
    /// Only fontSize of Unity's Font is imitated here; Unity's Font also has members such as
    /// material and GetCharacterInfo, which this stub lacks.
    /// </summary>
    public sealed class Font : Object
    {
        public int fontSize { get; internal set; }
    }

    /// <summary>
    /// Unity's GUISettings also has doubleClickSelectsWord and tripleClickSelectsLine, which this
    /// stub leaves out.
    /// </summary>
    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public float cursorFlashSpeed { get; set; } = -1f;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f, 1f);
    }

    /// <summary>
    /// Unlike Unity's GUISkin, this stub has no GetStyle or FindStyle, so the styles in
    /// customStyles cannot be looked up by name.
    /// </summary>
    public sealed class GUISkin : Object
    {
        public GUISkin() {
            box = Make(4, 4, 4, 4, 4, 4, 4, 4, TextAnchor.UpperCenter, true);
            button = Make(6, 6, 3, 3, 4, 4, 2, 2, TextAnchor.MiddleCenter, false);
            toggle = Make(15, 0, 3, 0, 4, 4, 2, 2, TextAnchor.UpperLeft, false);
            label = Make(2, 2, 1, 2, 4, 4, 2, 2, TextAnchor.UpperLeft, true);
            textField = Make(3, 3, 3, 3, 4, 4, 2, 2, TextAnchor.UpperLeft, false);
            textField.clipping = TextClipping.Clip;
            textArea = Make(3, 3, 3, 3, 4, 4, 2, 2, TextAnchor.UpperLeft, true);
            textArea.clipping = TextClipping.Clip;
            window = Make(8, 8, 20, 8, 0, 0, 0, 0, TextAnchor.UpperCenter, false);
            window.border = new RectOffset(8, 8, 18, 8);
            horizontalSlider = Make(0, 0, 0, 0, 4, 4, 4, 4, TextAnchor.UpperLeft, false); horizontalSlider.fixedHeight = 12f;
            horizontalSliderThumb = Make(7, 7, 0, 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false); horizontalSliderThumb.fixedWidth = 12f; horizontalSliderThumb.fixedHeight = 12f;
            verticalSlider = Make(0, 0, 0, 0, 4, 4, 4, 4, TextAnchor.UpperLeft, false); verticalSlider.fixedWidth = 12f; verticalSlider.stretchWidth = false; verticalSlider.stretchHeight = true;
            verticalSliderThumb = Make(0, 0, 7, 7, 0, 0, 0, 0, TextAnchor.UpperLeft, false); verticalSliderThumb.fixedWidth = 12f; verticalSliderThumb.fixedHeight = 12f;
            horizontalScrollbar = Make(0, 0, 0, 0, 4, 4, 1, 4, TextAnchor.UpperLeft, false); horizontalScrollbar.fixedHeight = 15f;
            horizontalScrollbarThumb = Make(6, 6, 0, 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false); horizontalScrollbarThumb.fixedHeight = 13f;
            horizontalScrollbarLeftButton = Make(0, 0, 0, 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            horizontalScrollbarRightButton = Make(0, 0, 0, 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            verticalScrollbar = Make(0, 0, 0, 0, 1, 4, 0, 0, TextAnchor.UpperLeft, false); verticalScrollbar.fixedWidth = 15f; verticalScrollbar.stretchWidth = false; verticalScrollbar.stretchHeight = true;
            verticalScrollbarThumb = Make(0, 0, 6, 6, 0, 0, 0, 0, TextAnchor.UpperLeft, false); verticalScrollbarThumb.fixedWidth = 13f;
            verticalScrollbarUpButton = Make(0, 0, 0, 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            verticalScrollbarDownButton = Make(0, 0, 0, 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            scrollView = Make(0, 0, 0, 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            customStyles = new GUIStyle[0];
            settings = new GUISettings();
        }

        static GUIStyle Make(int pl, int pr, int pt, int pb, int ml, int mr, int mt, int mb, TextAnchor anchor, bool wrap) {
            return new GUIStyle { padding = new RectOffset(pl, pr, pt, pb), margin = new RectOffset(ml, mr, mt, mb), alignment = anchor, wordWrap = wrap };
        }

        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalSlider { get; set; }
        public GUIStyle verticalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle horizontalScrollbarThumb { get; set; }
        public GUIStyle horizontalScrollbarLeftButton { get; set; }
        public GUIStyle horizontalScrollbarRightButton { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbarUpButton { get; set; }
        public GUIStyle verticalScrollbarDownButton { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle[] customStyles { get; set; }
        public GUISettings settings { get; private set; }
    }
}
