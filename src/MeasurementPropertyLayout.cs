/*
 * Lays out a measurement property panel as one column, stacking rows from y = 0, including
 * optional palette, shape, size and message rows. It returns the rects with the body height and
 * window height.
 */
using UnityEngine;

namespace CraftSettings
{
    public static class MeasurementPropertyLayout
    {
        public static MeasurementPropertyRects Calculate(float windowWidth, bool circleTool, bool circle,
            bool palette, float paletteHeight, bool height, float messageHeight, bool scrollbar)
        {
            // Removes 24 px of padding, plus 16 px when a scrollbar is present. For example, a
            // window width of 300 with a scrollbar gives 260, which puts Add at x 228.
            float width = Mathf.Max(1f, windowWidth - 24f - (scrollbar ? 16f : 0f));
            var r = new MeasurementPropertyRects { Width = width };
            float y = 0f;
            r.AddLabel = new Rect(0f, y, Mathf.Max(1f, width - 40f), 28f);
            r.Add = new Rect(Mathf.Max(0f, width - 32f), y, 32f, 28f);
            // Rows are 28 px tall on a 34 px pitch, leaving 6 px gaps.
            y += 34f;
            r.ColorLabel = new Rect(0f, y, Mathf.Max(1f, width - 76f), 28f);
            r.Color = new Rect(Mathf.Max(0f, width - 68f), y + 2f, 68f, 24f);
            y += 34f;
            if (palette)
            {
                r.Palette = new Rect(0f, y, width, Mathf.Max(1f, paletteHeight));
                y += Mathf.Max(1f, paletteHeight) + 10f;
            }
            if (circleTool)
            {
                r.Size = new Rect(0f, y, width, 22f);
                y += 26f;
                r.Shape = new Rect(0f, y, width, 28f);
                y += 34f;
                r.MajorLabel = new Rect(0f, y, 70f, 28f);
                r.Major = new Rect(78f, y, Mathf.Max(1f, width - 108f), 28f);
                r.MajorUnit = new Rect(Mathf.Max(0f, width - 24f), y, 24f, 28f);
                y += 34f;
                // When circle is true the minor row is skipped and its rects are left unset.
                if (!circle)
                {
                    r.MinorLabel = new Rect(0f, y, 70f, 28f);
                    r.Minor = new Rect(78f, y, Mathf.Max(1f, width - 108f), 28f);
                    r.MinorUnit = new Rect(Mathf.Max(0f, width - 24f), y, 24f, 28f);
                    y += 34f;
                }
                r.CircumferenceLabel = new Rect(0f, y, 70f, 28f);
                r.Circumference = new Rect(78f, y, Mathf.Max(1f, width - 78f), 28f);
                y += 34f;
                if (height)
                {
                    r.HeightLabel = new Rect(0f, y, 70f, 28f);
                    r.HeightValue = new Rect(78f, y, Mathf.Max(1f, width - 78f), 28f);
                    y += 34f;
                }
            }
            if (messageHeight > 0f)
            {
                r.Message = new Rect(0f, y, width, messageHeight);
                y += messageHeight + 6f;
            }
            r.BodyHeight = y;
            // Adds 56 px to the body. With only the first two rows, BodyHeight is 68 and
            // WindowHeight 124.
            r.WindowHeight = y + 56f;
            return r;
        }
    }
}
