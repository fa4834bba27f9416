// Stand-in for Unity's engine (UnityEngine): GUI, the immediate-mode controls. Nothing is painted: each control records
// what it would show for the Repaint pass and reacts to Event.current as Unity does.
namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get { return GUIState.Color; } set { GUIState.Color = value; } }
        public static Color backgroundColor { get { return GUIState.BackgroundColor; } set { GUIState.BackgroundColor = value; } }
        public static Color contentColor { get { return GUIState.ContentColor; } set { GUIState.ContentColor = value; } }
        public static bool enabled { get { return GUIState.Enabled; } set { GUIState.Enabled = value; } }
        public static int depth { get { return GUIState.Depth; } set { GUIState.Depth = value; } }
        public static Matrix4x4 matrix { get { return GUIState.Matrix; } set { GUIState.Matrix = value; } }
        public static GUISkin skin { get { return GUIState.Skin; } set { GUIState.Skin = value; } }
        public static string tooltip { get { return GUIState.Tooltip; } set { GUIState.Tooltip = value ?? ""; } }

        public static void Label(Rect position, string text) { Label(position, new GUIContent(text), skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, new GUIContent(text), style); }
        public static void Label(Rect position, GUIContent content) { Label(position, content, skin.label); }
        /// <summary>
        /// The style argument is ignored here, while Unity sizes and draws the label with it; Box
        /// below drops its style in the same way.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) { GUIState.DoLabel("Label", position, content); }

        public static void Box(Rect position, string text) { Box(position, new GUIContent(text), skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Box(position, new GUIContent(text), style); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { GUIState.DoLabel("Box", position, content); }

        public static bool Button(Rect position, string text) { return Button(position, new GUIContent(text), skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) {
            return GUIState.DoButton(position, content, style, GUIState.ButtonHint, "Button", false);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return Toggle(position, value, new GUIContent(text), style); }
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) {
            return GUIState.DoButton(position, content, style, GUIState.ToggleHint, "Toggle", value) ? !value : value;
        }

        public static string TextField(Rect position, string text) { return TextField(position, text, skin.textField); }
        public static string TextField(Rect position, string text, GUIStyle style) { return GUIState.DoTextField(position, text, style, false); }
        public static string TextArea(Rect position, string text, GUIStyle style) { return GUIState.DoTextField(position, text, style, true); }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) {
            return HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) {
            // The slider style is ignored and only the thumb style reaches GUIState, whereas Unity
            // draws the track with the slider style.
            return GUIState.DoSlider(position, value, leftValue, rightValue, thumb);
        }

        public static void DrawTexture(Rect position, Texture image) { GUIState.DoTexture(position, image); }
        /// <summary>
        /// scaleMode and alphaBlend are ignored here, while Unity uses them to fit the image into
        /// the rect and to blend it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { GUIState.DoTexture(position, image); }
        /// <summary>
        /// texCoords is ignored here, while Unity draws only that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { GUIState.DoTexture(position, image); }

        public static void BeginGroup(Rect position) { GUIState.BeginGroup(position); }
        public static void EndGroup() { GUIState.EndGroup(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) {
            return GUIState.BeginScrollView(position, scrollPosition, viewRect, false, false);
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) {
            return GUIState.BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical);
        }
        public static void EndScrollView() { GUIState.EndScrollView(true); }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) {
            return GUIState.DoWindow(id, clientRect, func, new GUIContent(text), style, false, null);
        }
        public static void DragWindow(Rect position) { GUIState.DragWindow(position); }
        public static void BringWindowToFront(int windowID) { GUIState.BringToFront(windowID); }

        public static void SetNextControlName(string name) { GUIState.SetNextControlName(name); }
        public static string GetNameOfFocusedControl() { return GUIState.NameOfFocused(); }
        public static void FocusControl(string name) { GUIState.FocusControl(name); }
    }
}
