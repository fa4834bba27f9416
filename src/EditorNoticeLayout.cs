/*
 * Sizes a notice box around measured text and centres it horizontally.
 */
using UnityEngine;

namespace CraftSettings
{
    public static class EditorNoticeLayout
    {
        public static Rect Bounds(float screenWidth, float y,
            float textWidth, float textHeight)
        {
            // The width is the text plus 28, at least 64, and at most the screen less 24; e.g. a
            // 1920 screen with 100 of text gives width 128 and x 896.
            float width = Mathf.Min(Mathf.Max(1f, screenWidth - 24f),
                Mathf.Max(64f, textWidth + 28f));
            return new Rect((screenWidth - width) * 0.5f, y, width,
                Mathf.Max(30f, textHeight + 16f));
        }
    }
}
