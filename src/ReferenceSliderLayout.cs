/*
 * Computes rectangles for a custom horizontal slider inside a row: a square 14-pixel thumb and an
 * 8-pixel track, both centred vertically in the row.
 */
using HarmonyLib;
using UnityEngine;

namespace CraftSettings
{
    public static class ReferenceSliderLayout
    {
        public const float ThumbSize = 14f;
        public const float TrackHeight = 8f;

        public static Rect Control(Rect row)
        {
            return new Rect(row.x, row.y + (row.height - ThumbSize) * 0.5f, row.width, ThumbSize);
        }

        public static Rect Track(Rect row)
        {
            // The track starts 7 in (half the thumb) and is one thumb narrower, so it runs between
            // the thumb's centre positions at both ends; its width never drops below 1.
            return new Rect(row.x + 7f, row.y + (row.height - TrackHeight) * 0.5f,
                            Mathf.Max(1f, row.width - ThumbSize), TrackHeight);
        }

        public static Rect Thumb(Rect row, float value)
        {
            // Value is clamped to 0..1; for example, width 114 and value 0.5 put the thumb's left
            // edge at 50.
            return new Rect(row.x + Mathf.Max(0f, row.width - ThumbSize)
                               * Mathf.Clamp01(value),
                            row.y + (row.height - ThumbSize) * 0.5f,
                            ThumbSize, ThumbSize);
        }
    }
}
