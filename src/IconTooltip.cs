/*
 * Collects tooltip candidates and draws the chosen one in a screen-space overlay, so coarse
 * tooltips are not clipped by dialog or editor scroll areas. Candidates come from GUI.tooltip
 * inside a window bracketed by BeginWindow and EndWindow with the same id, from rectangles
 * registered through RegisterLocal, and from the hover flag set by SetExternalHover. Each
 * candidate is offered to one shared state object with a screen-space anchor, the mouse position
 * and a numeric tag. Offers are made only during Repaint events. In Draw, the overlay asks that
 * state whether a tooltip is visible, sizes the label and fits it on screen.
 */
using UnityEngine;

namespace CraftSettings
{
	/// <summary>
	/// Screen-space overlay so coarse tooltips cannot be clipped by dialog/editor scroll areas.
	/// </summary>
	[DefaultExecutionOrder(32760)]
	public sealed class IconTooltipOverlay : MonoBehaviour
	{
		/// <summary>
		/// The depth is set before Draw so that, in Unity's immediate-mode GUI, the overlay layers
		/// above windows with a higher depth value.
		/// </summary>
		void OnGUI() { if (!EditorUiVisibility.Hidden) { GUI.depth = IconTooltipUi.OverlayDepth; IconTooltipUi.Draw(); } }
		/// <summary>
		/// The tooltip fields are static and outlive this behaviour, so destroying it resets them.
		/// </summary>
		void OnDestroy() { IconTooltipUi.Clear(); }
	}

	public static class IconTooltipUi
	{
		public const int OverlayDepth = -10000;
		static readonly IconTooltipState state = new IconTooltipState();
		/// <summary>
		/// -1 means no window is open; EndWindow ignores any id that does not match.
		/// </summary>
		static int currentWindow = -1;
		/// <summary>
		/// Starts at 0,0 so it can be tested against mouse positions in the window's own GUI space.
		/// </summary>
		static Rect bounds;
		static bool external;
		static string externalLabel;
		static GUIStyle labelStyle;

		public static void BeginWindow(int id, float width, float height)
		{
			currentWindow = id;
			bounds = new Rect(0f, 0f, Mathf.Max(0f, width), Mathf.Max(0f, height));
			// Cleared here so a tooltip set by earlier GUI code is not offered for this window.
			GUI.tooltip = "";
		}

		public static void EndWindow(int id)
		{
			if (currentWindow != id) return;
			Event ev = Event.current;
			// The anchor sits 14 px right of and below the cursor, converted to screen space.
			if (ev != null && ev.type == EventType.Repaint && bounds.Contains(ev.mousePosition) && !string.IsNullOrEmpty(GUI.tooltip))
				state.Offer(Time.frameCount, GUI.tooltip, GUIUtility.GUIToScreenPoint(ev.mousePosition + new Vector2(14f, 14f)), GUIUtility.GUIToScreenPoint(ev.mousePosition), 0);
			currentWindow = -1;
		}

		public static void RegisterLocal(Rect target, string label)
		{
			Event ev = Event.current;
			if (ev == null || ev.type != EventType.Repaint || !target.Contains(ev.mousePosition) || string.IsNullOrEmpty(label)) return;
			// The anchor is 7 px right of the target's right edge, level with its top. For
			// example, target (10,20,30,16) gives a local anchor of (47,20).
			state.Offer(Time.frameCount, label, GUIUtility.GUIToScreenPoint(new Vector2(target.xMax + 7f, target.y)), GUIUtility.GUIToScreenPoint(ev.mousePosition), 10);
		}

		public static void SetExternalHover(bool hovered, string label)
		{
			external = hovered; externalLabel = label;
			// Tag 5 is the same tag that Draw uses for external offers.
			if (!hovered) state.ClearSource(5);
		}

		public static void Clear() { state.Clear(); currentWindow = -1; external = false; externalLabel = null; }

		/// <summary>Keeps a tooltip within GUI coordinates without shifting its local anchor.</summary>
		public static Rect Fit(Vector2 point, float width, float height, float screenWidth, float screenHeight)
		{
			// Size is limited to the screen less 4 px, then the position is clamped to keep a 2 px
			// margin. For example, point (900,100), width 200 and a 1000 px screen give x = 798.
			width = Mathf.Min(Mathf.Max(1f, width), Mathf.Max(1f, screenWidth - 4f));
			height = Mathf.Min(Mathf.Max(1f, height), Mathf.Max(1f, screenHeight - 4f));
			return new Rect(Mathf.Clamp(point.x, 2f, Mathf.Max(2f, screenWidth - width - 2f)),
				Mathf.Clamp(point.y, 2f, Mathf.Max(2f, screenHeight - height - 2f)), width, height);
		}

		public static void Draw()
		{
			if (!HighLogic.LoadedSceneIsEditor || Event.current == null || Event.current.type != EventType.Repaint) return;
			Vector2 m = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
			if (external)
				state.Offer(Time.frameCount, externalLabel, GUIUtility.GUIToScreenPoint(new Vector2(Input.mousePosition.x + 14f, Screen.height - Input.mousePosition.y - 24f)), m, 5);
			if (!state.Visible(Time.frameCount, m)) return;
			// The style is built once and cached.
			if (labelStyle == null) labelStyle = new GUIStyle(DarkTheme.TooltipStyle) { wordWrap = true, clipping = TextClipping.Clip };
			GUIContent label = new GUIContent(state.Label);
			// Width is computed first/clamped; the height is then measured for that width, so wrapped
			// text cannot exceed the screen while the bottom edge remains clampable.
			float estimatedWidth = Mathf.Min(labelStyle.CalcSize(label).x, Mathf.Max(1f, Screen.width - 4f));
			float estimatedHeight = labelStyle.CalcHeight(label, estimatedWidth);
			// The stored anchor is in screen space and is converted back to GUI coordinates before
			// fitting.
			Rect r = Fit(GUIUtility.ScreenToGUIPoint(state.ScreenPoint), estimatedWidth, estimatedHeight, Screen.width, Screen.height);
			// GUI globals are saved here and restored in finally, so later OnGUI code keeps its
			// skin, colours and depth even if drawing throws.
			GUISkin oldSkin = GUI.skin; Color oldColor = GUI.color; Color oldContent = GUI.contentColor; Color oldBackground = GUI.backgroundColor; int oldDepth = GUI.depth;
			try {
				GUI.skin = DarkTheme.Skin; GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white; GUI.depth = OverlayDepth;
				GUI.Label(r, label, labelStyle);
			} finally { GUI.skin = oldSkin; GUI.color = oldColor; GUI.contentColor = oldContent; GUI.backgroundColor = oldBackground; GUI.depth = oldDepth; }
		}
	}
}
