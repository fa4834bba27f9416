/*
 * Gives the exit dialog's message, picked by the craft flag, and its layout: No sits Margin in
 * from the bottom-right corner and Yes sits Gap to its left on the same row.
 */
using UnityEngine;

namespace CraftSettings
{
    public static class ExitDialogLayout
    {
        public const float ButtonWidth = 96f;
        public const float ButtonHeight = 28f;
        public const float Gap = 8f;
        public const float Margin = 14f;

        public static string Message(bool craft) { return craft ? "현재 크래프트를 저장하고 종료하시겠습니까?" : "종료하시겠습니까?"; }
        /// <summary>
        /// A 10-unit message is raised to 20, so the height is 46 + 20 + 14 + 28 + 14 = 122.
        /// </summary>
        public static float Height(float messageHeight) { return 46f + Mathf.Max(20f, messageHeight) + Margin + ButtonHeight + Margin; }
        public static Rect No(float width, float height) { return new Rect(width - Margin - ButtonWidth, height - Margin - ButtonHeight, ButtonWidth, ButtonHeight); }
        public static Rect Yes(float width, float height) { Rect no = No(width, height); return new Rect(no.x - Gap - ButtonWidth, no.y, ButtonWidth, ButtonHeight); }
    }
}
