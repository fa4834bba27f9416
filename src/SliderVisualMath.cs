using UnityEngine;

namespace CraftSettings
{
    /// <summary>Pure layout and pixel model for CraftHelper's custom slider background.</summary>
    public static class SliderVisualMath
    {
        /// <summary>
        /// Example: an area 20 high puts the 6-pixel track at y + 7.
        /// </summary>
        public static Rect Track(Rect area) { return new Rect(area.x, area.y + (area.height - 6f) * 0.5f, area.width, 6f); }

        public static Color ThumbPixel(float x, float y, bool hover)
        {
            // The disc is centred in the 32 px texture; its colour blends to the rim colour
            // between radius 13 and 14.
            float r = Mathf.Sqrt((x - 16f) * (x - 16f) + (y - 16f) * (y - 16f));
            Color from = hover ? new Color(0.64f, 0.74f, 0.87f) : new Color(0.49f, 0.55f, 0.64f);
            Color to = hover ? new Color(0.76f, 0.83f, 0.93f) : new Color(0.64f, 0.70f, 0.78f);
            var color = Color.Lerp(from, to, Mathf.Clamp01(r - 13f));
            color.a = Mathf.Clamp01(15.5f - r); // stay 0.5 px inside the 32 px field
            return color;
        }
    }
}
