/*
 * Computes the main window's size and position on screen and the height left for its scroll area.
 */
using UnityEngine;

namespace CraftSettings
{
	/// <summary>Pure main-window geometry helpers; the MonoBehaviour remains the only Unity GUI host.</summary>
	public static class KalWindowLayout
	{
		public static Rect Fit(Rect current, int screenWidth, int screenHeight)
		{
			// Capped at 850 × 680 with a 24 px screen margin; the position is clamped to keep the
			// window on screen.
			float width = Mathf.Min(850f, Mathf.Max(1f, screenWidth - 24f));
			float height = Mathf.Min(680f, Mathf.Max(1f, screenHeight - 24f));
			return new Rect(Mathf.Clamp(current.x, 0f, Mathf.Max(0f, screenWidth - width)), Mathf.Clamp(current.y, 0f, Mathf.Max(0f, screenHeight - height)), width, height);
		}

		public static float ScrollHeight(float windowHeight, float selectedNameHeight, float warningHeight)
		{
			float fixedHeight = 98f + Mathf.Max(0f, selectedNameHeight) + (warningHeight > 0f ? warningHeight + 4f : 0f);
			// For example, window height 680, name height 20 and no warning give 562, which is
			// capped to 500.
			return Mathf.Min(500f, Mathf.Max(1f, windowHeight - fixedHeight));
		}
	}
}
