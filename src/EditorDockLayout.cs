/*
 * Computes screen rectangles for the editor's docked UI from the edges of the native toolbar and
 * part panel. These cover a vertical bar beside the part panel, a header strip with a secondary
 * row beneath it, button slots inside that row, popup menu heights and tooltip placement.
 * Non-finite inputs fall back to defaults and results are clamped to the screen, so callers can
 * pass raw measurements that may be missing.
 */
using UnityEngine;

namespace CraftSettings {
public static class EditorDockLayout {
public const float BarWidth = 46f;
public const float HeaderHeight = 36f;
public const float ButtonSize = 34f;
public const float RowPitch = 42f;
public const float SidebarHeight = 172f;
public const float SidebarOffset = 60f;
public static EditorDockRects Calculate(float width, float height, float partPanelRight, float nativeTop, float toolRight, float preferredHeaderWidth, float sidebarTop = float.NaN, float headerRight = float.NaN, float headerTop = 0f, float nativeHeaderHeight = float.NaN) {
width = Mathf.Max(1f, width); height = Mathf.Max(1f, height);
if (!Finite(partPanelRight)) partPanelRight = 0f;
if (!Finite(nativeTop)) nativeTop = 28f;
if (!Finite(toolRight)) toolRight = 0f;
if (!Finite(preferredHeaderWidth)) preferredHeaderWidth = 360f;
float barWidth = Mathf.Min(BarWidth, width);
// The bar starts at the part panel's right edge but is clamped so its whole width stays on screen.
float barX = Mathf.Clamp(partPanelRight, 0f, Mathf.Max(0f, width - barWidth));
float top = Mathf.Clamp(nativeTop, 0f, Mathf.Max(0f, height - 1f));
float rail = Finite(sidebarTop) ? Mathf.Max(top, sidebarTop) : top;
// Scales the docks down on screens shorter than 310 px, e.g. height 155 gives 0.5 and a sidebar 86
// px tall.
float nativeScale = Mathf.Min(310f, height) / 310f;
// The sidebar sits 60 px below the rail, but no lower than leaves 310 px, or the whole screen when
// shorter, beneath it. On an 800 px screen with a rail at 28, it lands at 88.
float sidebarY = Mathf.Clamp(rail + SidebarOffset, 0f, Mathf.Max(0f, height - Mathf.Min(310f, height)));
float sidebarHeight = SidebarHeight * nativeScale;
Rect sidebar = new Rect(barX, sidebarY, barWidth, sidebarHeight);
float measurementsWindowTop = sidebar.yMax + 8f * nativeScale;
Rect measurements = new Rect(barX, measurementsWindowTop, barWidth, 130f * nativeScale);
// The header starts after whichever is further right, the bar or the tool area.
float left = Mathf.Clamp(Mathf.Max(sidebar.xMax, toolRight), 0f, width);
float usedRight = Finite(headerRight) ? Mathf.Clamp(headerRight, 0f, width) : width;
float headerWidth = Mathf.Max(0f, usedRight - left);
float headerY = Mathf.Clamp(Finite(headerTop) ? headerTop : 0f, 0f, Mathf.Max(0f, height - 1f));
// Without an explicit height, the header fills the space down to the native top, and it is never
// less than 1 px.
float usedHeaderHeight = Finite(nativeHeaderHeight) ? nativeHeaderHeight : Mathf.Max(1f, nativeTop - headerY);
float headerHeight = Mathf.Min(Mathf.Max(1f, usedHeaderHeight), Mathf.Max(1f, height - headerY));
float secondaryY = Mathf.Min(headerY + headerHeight, Mathf.Max(0f, height - 1f));
Rect secondary = new Rect(left, secondaryY, headerWidth, Mathf.Min(HeaderHeight, Mathf.Max(1f, height - secondaryY)));
return new EditorDockRects { Header = new Rect(left, headerY, headerWidth, headerHeight), Sidebar = measurements, Secondary = secondary, Measurements = sidebar };
}
/// <summary>
/// For example, 3 rows and 1 separator give 10 + 87 + 14 = 111 px.
/// </summary>
public static float MenuHeight(int rows, int separators) { return 10f + Mathf.Max(0, rows) * 29f + Mathf.Max(0, separators) * 14f; }
public static EditorSecondaryRects SecondaryControls(float width) {
width = Finite(width) ? Mathf.Max(1f, width) : 1f;
// Slots shrink in proportion below 310 px of width. For example, at width 155 the scale is 0.5, so
// buttons are 15 px and the viewport slot starts at x 3.5.
float scale = Mathf.Min(1f, width / 310f);
float button = 30f * scale;
EditorSecondaryRects rects = new EditorSecondaryRects();
rects.Viewport = new Rect(7f * scale, 6f, RowPitch * scale, 24f);
rects.Slice = new Rect(rects.Viewport.xMax + 5f * scale, 3f, button, 30f);
rects.Undo = new Rect(rects.Slice.xMax + 4f * scale, 3f, button, 30f);
rects.Redo = new Rect(rects.Undo.xMax + 4f * scale, 3f, button, 30f);
// The right-hand group is laid out from the right edge leftward, so HideUi ends up leftmost of the
// three.
rects.MoveLimit = new Rect(width - 5f * scale - button, 3f, button, 30f);
rects.AutoMeasure = new Rect(rects.MoveLimit.x - 6f * scale - button, 3f, button, 30f);
rects.HideUi = new Rect(rects.AutoMeasure.x - 6f * scale - button, 3f, button, 30f);
return rects;
}
public static bool IsTopFrame(Rect candidate, Rect content, float screenWidth) {
float margin = Mathf.Max(24f, content.height * 2f);
// A frame must be a plausible top tool and must span the content horizontally within half a pixel.
// It may be at most max(24, twice the content height) wider and at most max(12, the content
// height) taller.
return IsTopTool(candidate,screenWidth)&&candidate.x<=content.x+.5f&&candidate.xMax>=content.xMax-.5f&&candidate.width<=content.width+margin&&candidate.height<=content.height+Mathf.Max(12f,content.height);
}
public static float AvoidNativeToolbar(float sideX, float sideWidth, float currentTop, Rect native) {
// Pushes the top down to the native rect's bottom only when it overlaps the side column
// horizontally and reaches below the current top.
return native.x < sideX + sideWidth && native.xMax > sideX && native.yMax > currentTop ? native.yMax : currentTop;
}
/// <summary>
/// Accepts only finite rects that are partly on screen horizontally, start within 48 px of the top,
/// are 8 to 80 px tall, and are at least 8 px but no more than 60% of the screen wide.
/// </summary>
public static bool IsTopTool(Rect rect, float screenWidth) { return Finite(rect.x)&&Finite(rect.y)&&Finite(rect.width)&&Finite(rect.height)&&rect.xMax>0f&&rect.x<screenWidth&&rect.yMax>0f&&rect.y<=48f&&rect.height>=8f&&rect.height<=80f&&rect.width>=8f&&rect.width<=screenWidth*.6f; }
public static Rect Tooltip(Rect button, float labelWidth, float labelHeight, float screenWidth, float screenHeight) {
float w=Mathf.Min(Mathf.Max(1f,labelWidth),Mathf.Max(1f,screenWidth-4f)), h=Mathf.Min(Mathf.Max(1f,labelHeight),Mathf.Max(1f,screenHeight-4f));
// The tooltip goes 7 px right of the button and is centered on it vertically. It is clamped to a 2
// px screen margin, with its size capped at the screen size minus 4.
return new Rect(Mathf.Clamp(button.xMax+7f,2f,Mathf.Max(2f,screenWidth-w-2f)),Mathf.Clamp(button.y+(button.height-h)*.5f,2f,Mathf.Max(2f,screenHeight-h-2f)),w,h);
}
static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
}
