/*
 * Builds and caches a dark IMGUI look on top of the game's own skin. Ensure clones the host
 * GUISkin once, paints rounded textures in code, and fills the static styles and the icon
 * dictionary; nearly every public member calls it first, directly or through another accessor. The
 * three window wrappers swap in this skin with white tints and run the caller's draw delegate
 * between IconTooltipUi.BeginWindow and EndWindow. They then pass the window rect to EditorUiInput
 * and restore the previous GUI state. Button helpers take input through GUI.Button or GUI.Toggle
 * and tint an icon over it only on Repaint. All textures come from a per-pixel rasterizer that
 * uses signed distances to rounded boxes, line segments and circles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CraftSettings
{
    public static class DarkTheme
    {
        /// <summary>
        /// Shared cloned skin. The first read of this property or any other Ensure-backed member
        /// pays for building every style and icon texture at once.
        /// </summary>
        public static GUISkin Skin
        {
            get
            {
                // The skin field stays null until Ensure builds it, so returning it without this
                // call could hand out null.
                Ensure();
                return skin;
            }
        }

        /// <summary>
        /// A fixed 20×20 button whose three states are red circles with a dark X. Its text colour
        /// is fully transparent, so any label passed with it stays invisible.
        /// </summary>
        public static GUIStyle CloseStyle
        {
            get
            {
                Ensure();
                return close;
            }
        }

        /// <summary>
        /// Blue rounded button cloned from skin.button. Its pressed state reuses the shared
        /// buttonActive texture, so pressing it looks like pressing any ordinary button.
        /// </summary>
        public static GUIStyle ConfirmStyle
        {
            get
            {
                Ensure();
                return confirm;
            }
        }

        /// <summary>
        /// Built on first read rather than inside Ensure. After that the same instance is returned
        /// every time.
        /// </summary>
        public static GUIStyle NoticeStyle
        {
            get
            {
                Ensure();
                if (notice == null)
                {
                    // A radius-6 rounded fill with a 1px border, with alpha 0.94 for the fill and
                    // 0.95 for the border.
                    Texture2D noticeFill = Rounded(new Color(0.085f, 0.095f, 0.115f, 0.94f), new Color(0.22f, 0.24f, 0.28f, 0.95f), 6f);
                    // The same texture for normal, hover and active keeps the notice from reacting
                    // to the mouse. Style also resets the font size to 13 and the nine-slice
                    // border to 7.
                    notice = Style(skin.box, noticeFill, noticeFill, noticeFill, Text);
                    notice.alignment = TextAnchor.MiddleCenter;
                    notice.wordWrap = true;
                    notice.padding = new RectOffset(12, 12, 8, 8);
                    // Zero margin lets layout place the notice flush against its neighbours.
                    notice.margin = new RectOffset();
                }
                return notice;
            }
        }

        /// <summary>
        /// Flat ListFill panel with 8px padding and upper-left text, for scroll-list backgrounds.
        /// </summary>
        public static GUIStyle ListStyle
        {
            get
            {
                Ensure();
                return list;
            }
        }

        /// <summary>
        /// Rounded button in the list colour that still uses the standard hover and pressed
        /// textures.
        /// </summary>
        internal static GUIStyle ListButtonStyle
        {
            get
            {
                Ensure();
                return listButton;
            }
        }

        /// <summary>
        /// No Ensure call is needed here because reading NoticeStyle runs it first. The copy keeps
        /// the notice's centring, word wrap and 12/8 padding, because Style does not touch padding,
        /// alignment or wrapping.
        /// </summary>
        public static GUIStyle CenteredNoticeStyle
        {
            get
            {
                if (centeredNotice == null)
                {
                    // Same shape as the notice fill, but the fill alpha drops from 0.94 to 0.73,
                    // so more of the scene shows through.
                    Texture2D fill = Rounded(new Color(0.085f, 0.095f, 0.115f, 0.73f), new Color(0.22f, 0.24f, 0.28f, 0.75f), 6f);
                    centeredNotice = Style(NoticeStyle, fill, fill, fill, Text);
                }
                return centeredNotice;
            }
        }

        public static GUIStyle ContentTitleStyle
        {
            get
            {
                Ensure();
                return contentTitle;
            }
        }

        public static GUIStyle TooltipStyle
        {
            get
            {
                Ensure();
                return dockTooltip;
            }
        }

        /// <summary>
        /// A 32×48 mouse glyph with the left button filled in Accent. It needs nothing from Ensure,
        /// so it is built on its own on first use.
        /// </summary>
        internal static Texture2D LeftMouseIcon
        {
            get
            {
                if (leftMouseIcon == null)
                {
                    leftMouseIcon = Texture(32, 48, delegate(float x, float y)
                    {
                        // Outer outline of the mouse body, centred at (16,24) with half extents
                        // 15×23 and corner radius 13. The inner shape is 2.5 units smaller on
                        // every side, which leaves a ring that becomes the Text-coloured outline.
                        float distance = RoundedDistance(x - 16f, y - 24f, 15f, 23f, 13f);
                        float innerDistance = RoundedDistance(x - 16f, y - 24f, 12.5f, 20.5f, 10.5f);
                        // Texture rows count up from the bottom, so y > 25 with x < 15 is the
                        // upper-left quarter, the left button. The rest of the body gets a dark
                        // blue-grey.
                        Color buttonColour = y > 25f && x < 15f ? Accent : new Color(0.13f, 0.16f, 0.2f, 1f);
                        // A band about 2 units thick across y≈25, plus a vertical band at x≈16 in
                        // the upper half only, draws the seams between the buttons and the body.
                        if (Mathf.Abs(y - 25f) < 1f || y > 25f && Mathf.Abs(x - 16f) < 1f)
                        {
                            buttonColour = Text;
                        }
                        // Deep inside the inner shape the pixel gets the button colour. Within
                        // about half a pixel of its edge it blends into the Text outline, which
                        // gives a 1px anti-aliased seam.
                        Color result = Color.Lerp(Text, buttonColour, Mathf.Clamp01(0.5f - innerDistance));
                        // Alpha depends only on the outer distance: fully opaque from 0.5 units
                        // inside the edge, transparent from 0.5 units outside.
                        result.a = Mathf.Clamp01(0.5f - distance);
                        return result;
                    });
                }
                return leftMouseIcon;
            }
        }

        /// <summary>
        /// HeaderLogo tries the embedded image at most once and afterwards returns the cached
        /// result, so this can be null for the whole session if that first load failed.
        /// </summary>
        public static Texture2D LogoTexture
        {
            get
            {
                return HeaderLogo();
            }
        }

        /// <summary>
        /// With no title only the rounded dock background is painted. With a title the 36px header
        /// is drawn, and opaqueDialog also paints the solid body under it first. The window is
        /// created with an empty caption and skin.window, whose textures are all transparent, so
        /// these drawn pieces are the only visible chrome.
        /// </summary>
        public static Rect DockWindow(int id, Rect rect, GUI.WindowFunction draw, string title = null, bool opaqueDialog = false)
        {
            // All four global GUI values are captured so the finally block can restore them for
            // whatever draws after this window, even if GUI.Window throws.
            GUISkin previousSkin = GUI.skin;
            Color previousColor = GUI.color;
            Color previousBackgroundColor = GUI.backgroundColor;
            Color previousContentColor = GUI.contentColor;
            try
            {
                GUI.skin = Skin;
                // Unity can carry GUI tint state between KSP windows. The custom dock must
                // not inherit a transparent/dark KSP tint, or it becomes invisible.
                GUI.contentColor = Color.white;
                GUI.backgroundColor = Color.white;
                GUI.color = Color.white;
                // The delegate captures rect. Inside a window, coordinates are local, so every
                // background and input rect starts at (0,0) and uses only rect's width and height.
                return GUI.Window(id, rect, delegate(int windowId)
                {
                    // The tooltip frame is opened before anything is drawn so that tooltips
                    // registered by the caller's draw delegate land in this window's scope.
                    IconTooltipUi.BeginWindow(windowId, rect.width, rect.height);
                    if (title == null)
                    {
                        DrawDockBackground(rect.width, rect.height);
                    }
                    else
                    {
                        if (opaqueDialog)
                        {
                            DrawWindowBody(rect.width, rect.height, true);
                        }
                        DrawHeader(rect.width, title, opaqueDialog);
                    }
                    // Caller content is drawn after the background and header so it stays on top
                    // of them.
                    draw(windowId);
                    IconTooltipUi.EndWindow(windowId);
                    // Runs after all content, covering the whole window area, so the controls
                    // inside have already had their chance to handle the event.
                    EditorUiInput.ConsumeWindowPointerEvent(new Rect(0f, 0f, rect.width, rect.height));
                }, "", GUI.skin.window);
            }
            finally
            {
                // Restoring in finally keeps the dark skin and the forced white tints from leaking
                // into other windows drawn later in the same OnGUI pass.
                GUI.skin = previousSkin;
                GUI.color = previousColor;
                GUI.backgroundColor = previousBackgroundColor;
                GUI.contentColor = previousContentColor;
            }
        }

        /// <summary>
        /// Flat variant. It fills the window with one tinted colour, can place the logo at the left
        /// edge, and uses GUIStyle.none so the window itself draws nothing.
        /// </summary>
        public static Rect FlatDockWindow(int id, Rect rect, GUI.WindowFunction draw, bool lighter, bool brand, bool opaque = false)
        {
            GUISkin previousSkin = GUI.skin;
            Color previousColor = GUI.color;
            Color previousBackgroundColor = GUI.backgroundColor;
            Color previousContentColor = GUI.contentColor;
            try
            {
                GUI.skin = Skin;
                GUI.contentColor = Color.white;
                GUI.backgroundColor = Color.white;
                GUI.color = Color.white;
                return GUI.Window(id, rect, delegate(int windowId)
                {
                    IconTooltipUi.BeginWindow(windowId, rect.width, rect.height);
                    Color previous = GUI.color;
                    // GUI.color multiplies Texture2D.whiteTexture, so the rectangle comes out
                    // exactly in the FlatDockColor shade. The previous colour is put back straight
                    // away so the caller's content is not tinted.
                    GUI.color = FlatDockColor(lighter, opaque);
                    GUI.DrawTexture(new Rect(0f, 0f, rect.width, rect.height), Texture2D.whiteTexture);
                    GUI.color = previous;
                    // The logo is at most 26px and shrinks to leave 3px above and below. For
                    // example, height 20 gives 14 and height 40 gives 26; the outer Max keeps it
                    // from going negative.
                    float logoSize = Mathf.Min(26f, Mathf.Max(0f, rect.height - 6f));
                    if (brand && LogoTexture != null)
                    {
                        // The logo sits 10px from the left edge and is centred vertically.
                        // ScaleAndCrop fills the square without stretching the image.
                        GUI.DrawTexture(new Rect(10f, (rect.height - logoSize) * .5f, logoSize, logoSize), LogoTexture, ScaleMode.ScaleAndCrop, true);
                    }
                    draw(windowId);
                    IconTooltipUi.EndWindow(windowId);
                    EditorUiInput.ConsumeWindowPointerEvent(new Rect(0f, 0f, rect.width, rect.height));
                }, "", GUIStyle.none);
            }
            finally
            {
                GUI.skin = previousSkin;
                GUI.color = previousColor;
                GUI.backgroundColor = previousBackgroundColor;
                GUI.contentColor = previousContentColor;
            }
        }

        /// <summary>
        /// Dark or slightly lighter blue-grey. Opaque forces alpha to 1; otherwise the dock is 70%
        /// opaque, the same as the other translucent panels.
        /// </summary>
        public static Color FlatDockColor(bool lighter, bool opaque)
        {
            if (!lighter)
            {
                return new Color(0.105f, 0.116f, 0.136f, opaque ? 1f : 0.70f);
            }
            return new Color(0.16f, 0.175f, 0.195f, opaque ? 1f : 0.70f);
        }

        /// <summary>
        /// Translucent window that is square at the top and rounded at the bottom. Its style is
        /// created once on the first call and kept in secondaryDock.
        /// </summary>
        public static Rect SecondaryDockWindow(int id, Rect rect, GUI.WindowFunction draw)
        {
            GUISkin previousSkin = GUI.skin;
            Color previousColor = GUI.color;
            Color previousBackgroundColor = GUI.backgroundColor;
            Color previousContentColor = GUI.contentColor;
            try
            {
                GUI.skin = Skin;
                GUI.contentColor = Color.white;
                GUI.backgroundColor = Color.white;
                GUI.color = Color.white;
                if (secondaryDock == null)
                {
                    Texture2D fill = Texture(32, 32, delegate(float x, float y)
                    {
                        // Only the bottom half of the texture (y < 16, since rows start at the
                        // bottom) gets rounded corners. Elsewhere the distance is set to -1, which
                        // Clamp01(0.5 - d) turns into full coverage.
                        float distance = y < 16f ? RoundedDistance(x - 16f, y - 16f, 16f, 16f, 8f) : -1f;
                        return new Color(0.16f, 0.175f, 0.195f, Mathf.Clamp01(0.5f - distance) * 0.70f);
                    });
                    secondaryDock = new GUIStyle(GUIStyle.none);
                    secondaryDock.normal.background = fill;
                    // The top slice is 0 because the top edge is square. The 8px left, right and
                    // bottom slices keep the rounded bottom corners from stretching.
                    secondaryDock.border = new RectOffset(8, 8, 0, 8);
                }
                return GUI.Window(id, rect, delegate(int windowId)
                {
                    IconTooltipUi.BeginWindow(windowId, rect.width, rect.height);
                    // Style.Draw is only meaningful during Repaint; on layout and input events it
                    // would do nothing useful.
                    if (Event.current.type == EventType.Repaint)
                    {
                        secondaryDock.Draw(new Rect(0f, 0f, rect.width, rect.height), GUIContent.none, false, false, false, false);
                    }
                    draw(windowId);
                    IconTooltipUi.EndWindow(windowId);
                    EditorUiInput.ConsumeWindowPointerEvent(new Rect(0f, 0f, rect.width, rect.height));
                }, "", GUIStyle.none);
            }
            finally
            {
                GUI.skin = previousSkin;
                GUI.color = previousColor;
                GUI.backgroundColor = previousBackgroundColor;
                GUI.contentColor = previousContentColor;
            }
        }

        /// <summary>
        /// Thin wrapper over IconToggle. Its icon comes from the embedded resource if present;
        /// otherwise Icon draws its default three-slider glyph, because this key has no vector
        /// branch of its own.
        /// </summary>
        public static bool MoveLimitButton(Rect rect, bool enabled)
        {
            return IconToggle(rect, enabled, "shift_move_limit", L10n.Text("거리제한 해제"), 1f);
        }

        /// <summary>
        /// Builds the five styles used by the reference sliders, once. referenceSizeTrack acts as
        /// the marker, so all five are always created together. Ensure runs first because the
        /// copies start from skin.horizontalSlider and its thumb.
        /// </summary>
        private static void EnsureReferenceSliders()
        {
            Ensure();
            if (referenceSizeTrack != null) return;
            // The nine-slice border is removed so the 1×1 solid track fill stretches evenly to the
            // fixed 7px height.
            referenceSizeTrack = new GUIStyle(skin.horizontalSlider) { border = new RectOffset(), fixedHeight = 7f };
            Texture2D trackFill = Solid(new Color(0.055f, 0.063f, 0.077f, 1f));
            referenceSizeTrack.normal.background = referenceSizeTrack.hover.background = referenceSizeTrack.active.background = referenceSizeTrack.focused.background = trackFill;
    
            referenceOpacityTrack = new GUIStyle(referenceSizeTrack) { fixedHeight = 8f };
            // A 256×8 track preview. The left end is solid light grey (0.88), and 4px checker
            // cells of 0.24 and 0.38 show through more toward the right. For example, at x≈128 a
            // 0.24 cell comes out as 0.24·0.5 + 0.88·0.5 = 0.56.
            Texture2D checker = Texture(256, 8, delegate(float x, float y)
            {
                float alternate = ((int)(x / 4f) + (int)(y / 4f)) % 2 == 0 ? .24f : .38f;
                float opacity = 1f - x / 256f;
                float value = alternate * (1f - opacity) + .88f * opacity;
                return new Color(value, value, value, 1f);
            });
            referenceOpacityTrack.normal.background = referenceOpacityTrack.hover.background = referenceOpacityTrack.active.background = referenceOpacityTrack.focused.background = checker;
            referenceOpacityThumb = new GUIStyle(skin.horizontalSliderThumb) { border = new RectOffset(), fixedWidth = 14f, fixedHeight = 14f };
            // A 28×28 round thumb drawn at 14×14, so it is rendered at twice the resolution.
            // Pixels beyond radius 12 are transparent, 9–12 is the light ring, and inside that is
            // the dark centre.
            Texture2D thumb = Texture(28, 28, delegate(float x, float y)
            {
                float r = Mathf.Sqrt((x - 14f) * (x - 14f) + (y - 14f) * (y - 14f));
                if (r > 12f) return Color.clear; if (r > 9f) return new Color(.88f, .90f, .93f, 1f);
                return new Color(.12f, .135f, .155f, 1f);
            });
            referenceOpacityThumb.normal.background = referenceOpacityThumb.hover.background = referenceOpacityThumb.active.background = referenceOpacityThumb.focused.background = thumb;
    
            // These two styles have no backgrounds. GUI.HorizontalSlider uses them only for
            // hit-testing and dragging, while ReferenceOpacitySlider paints the visible track and
            // thumb itself. The thumb's 14×14 size matches the painted thumb, so drag positions
            // line up.
            referenceOpacityInputTrack = new GUIStyle {
                fixedHeight = 14f,
                padding = new RectOffset(),
                margin = new RectOffset(),
                border = new RectOffset()
            };
            referenceOpacityInputThumb = new GUIStyle {
                fixedWidth = 14f,
                fixedHeight = 14f,
                padding = new RectOffset(),
                margin = new RectOffset(),
                border = new RectOffset()
            };
        }

        /// <summary>
        /// A plain skinned slider over the fixed range -1..1. SliderVisualMath.Track decides the
        /// track rectangle inside rect.
        /// </summary>
        public static float ReferenceSizeSlider(Rect rect, float value)
        {
            EnsureReferenceSliders();
            return GUI.HorizontalSlider(SliderVisualMath.Track(rect), value, -1f, 1f, referenceSizeTrack, skin.horizontalSliderThumb);
        }

        public static float ReferenceOpacitySlider(Rect rect, float value, float minimum = 0f)
        {
            EnsureReferenceSliders();
            // The caller's value range [minimum, 1] is mapped onto 0..1 for the hidden slider and
            // mapped back on return. For example, with minimum 0.2 and value 0.6 the slider gets
            // 0.5, and an untouched slider returns Lerp(0.2,1,0.5) = 0.6. Values below minimum
            // clamp to 0, so the result is never below minimum.
            float normalized = Mathf.InverseLerp(minimum, 1f, value);
            // The input control is processed first so the painted thumb below can use this frame's
            // new sliderValue and follow a drag without a one-frame lag.
            float sliderValue = GUI.HorizontalSlider(ReferenceSliderLayout.Control(rect), normalized, 0f, 1f, referenceOpacityInputTrack, referenceOpacityInputThumb);
            // GUI.DrawTexture only renders during Repaint, so these two calls cost nothing on
            // other events.
            GUI.DrawTexture(ReferenceSliderLayout.Track(rect), referenceOpacityTrack.normal.background);
            GUI.DrawTexture(ReferenceSliderLayout.Thumb(rect, sliderValue), referenceOpacityThumb.normal.background);
            return Mathf.Lerp(minimum, 1f, sliderValue);
        }

        /// <summary>
        /// Icon-only button with a skinned box underneath and an 18px icon tinted Accent while
        /// hovered.
        /// </summary>
        public static bool ReferenceIconButton(Rect rect, string key, string tooltip)
        {
            Ensure();
            // The box paints the resting look. The button above uses sidebarButton, whose normal
            // background is clear, so its hover and pressed textures show only on interaction, and
            // the tooltip rides on its content.
            GUI.Box(rect, GUIContent.none, skin.button);
            bool clicked = GUI.Button(rect, new GUIContent("", tooltip), sidebarButton);
            if (Event.current.type == EventType.Repaint)
            {
                // Unknown keys fall back to the "part" icon, which Ensure always registers, so the
                // indexer here cannot miss.
                Texture2D icon; if (!icons.TryGetValue(key, out icon)) icon = icons["part"];
                Color previous = GUI.color;
                Color tint = rect.Contains(Event.current.mousePosition) ? Accent : Muted;
                // The tint is multiplied into the caller's current GUI.color rather than replacing
                // it. While GUI.enabled is false the alpha drops to 45%, making the icon look
                // disabled.
                GUI.color = new Color(previous.r * tint.r, previous.g * tint.g, previous.b * tint.b, previous.a * (GUI.enabled ? 1f : .45f));
                // The icon is at most 18px and keeps 3px of space on each side of narrower
                // buttons. For example, width 20 gives 14, and it never goes below 1.
                float iconSize = Mathf.Min(18f, Mathf.Max(1f, rect.width - 6f));
                GUI.DrawTexture(new Rect(rect.x + (rect.width - iconSize) * .5f, rect.y + (rect.height - iconSize) * .5f, iconSize, iconSize), icon);
                GUI.color = previous;
            }
            return clicked;
        }

        // Ordinary, non-exclusive tool-mode button. The caller owns its state.
        public static bool IconToggle(Rect rect, bool enabled, string iconKey, string localizedTooltip, float iconScale = 1f)
        {
            Ensure();
            // Returns the new toggle state without storing it. The active sidebar style is chosen
            // from the value passed in, so the highlighted look reflects the state at the start of
            // the frame.
            bool value = GUI.Toggle(rect, enabled, new GUIContent("", localizedTooltip), enabled ? sidebarActive : sidebarButton);
            if (Event.current.type == EventType.Repaint)
            {
                Texture2D icon;
                if (!icons.TryGetValue(iconKey, out icon)) icon = icons["part"];
                Color previous = GUI.color;
                // A toggle that is on stays Accent-tinted even without hover; when it is off, only
                // the mouse position decides.
                Color tint = enabled || rect.Contains(Event.current.mousePosition) ? Accent : Muted;
                GUI.color = new Color(previous.r * tint.r, previous.g * tint.g, previous.b * tint.b, previous.a * (GUI.enabled ? 1f : .45f));
                // The base size leaves 4px on each side of the shorter rect side, with a cap of
                // 22, and iconScale is clamped to 0.1..1. For example, a 30×26 rect with scale 0.8
                // gives min(22, 18)·0.8 = 14.4px.
                float iconSize = Mathf.Min(22f, Mathf.Max(1f, Mathf.Min(rect.width, rect.height) - 8f)) * Mathf.Clamp(iconScale, .1f, 1f);
                GUI.DrawTexture(new Rect(rect.x + (rect.width - iconSize) * .5f, rect.y + (rect.height - iconSize) * .5f, iconSize, iconSize), icon);
                GUI.color = previous;
            }
            return value;
        }

        /// <summary>
        /// Paints the rounded, 70%-opaque dock panel across the whole window. It draws nothing
        /// outside Repaint.
        /// </summary>
        public static void DrawDockBackground(float width, float height)
        {
            Ensure();
            if (Event.current.type != EventType.Repaint) return;
            dock.Draw(new Rect(0f, 0f, width, height), GUIContent.none, false, false, false, false);
        }

        /// <summary>
        /// Only registers the label with IconTooltipUi; the tooltip itself is drawn by that class
        /// later.
        /// </summary>
        public static void DrawDockTooltip(Rect button, string localizedLabel)
        {
            IconTooltipUi.RegisterLocal(button, localizedLabel);
        }

        /// <summary>
        /// Paints the part of the window below the 36px header. Nothing is drawn when there is no
        /// space left under the header, that is, when height is 36 or less.
        /// </summary>
        public static void DrawWindowBody(float width, float height, bool opaqueDialog = false)
        {
            Ensure();
            if (Event.current.type != EventType.Repaint || width <= 0f || height <= 36f) return;
            (opaqueDialog ? dialogBody : body).Draw(new Rect(0f, 36f, width, height - 36f), GUIContent.none, false, false, false, false);
        }

        /// <summary>
        /// Splits the area under the header into a sidebar column and a content column, each with
        /// its own bottom corner rounded. Callers decide sidebarWidth; negative sizes are clamped
        /// to zero.
        /// </summary>
        public static void DrawShell(float width, float height, float sidebarWidth, bool opaqueContent = false)
        {
            Ensure();
            if (Event.current.type != EventType.Repaint) return;
            shellSidebar.Draw(new Rect(0f, 36f, sidebarWidth, Mathf.Max(0f, height - 36f)), GUIContent.none, false, false, false, false);
            (opaqueContent ? shellContentOpaque : shellContent).Draw(new Rect(sidebarWidth, 36f, Mathf.Max(0f, width - sidebarWidth), Mathf.Max(0f, height - 36f)), GUIContent.none, false, false, false, false);
            // The 1px divider sits on the sidebar's last column and stops 10px above the bottom,
            // where the rounded corners begin. For example, with height 300 it spans y 36 to 290.
            GUI.DrawTexture(new Rect(sidebarWidth - 1f, 36f, 1f, Mathf.Max(0f, height - 46f)), separator);
        }

        public static bool HeaderButton(Rect rect, string localizedLabel)
        {
            Ensure();
            // FitHeaderText may return a smaller-font copy so that long localized labels still fit
            // the fixed button width.
            return GUI.Button(rect, localizedLabel, FitHeaderText(rect, localizedLabel));
        }

        public static bool MenuButton(Rect rect, string localizedLabel)
        {
            Ensure();
            GUIStyle fitted = FitHeaderText(rect, localizedLabel);
            // A new style is allocated every call, because both the fitted font size and the left
            // alignment with 10/6 padding have to sit on one copy.
            GUIStyle style = new GUIStyle(fitted) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 6, 0, 0) };
            return GUI.Button(rect, localizedLabel, style);
        }

        public static bool HeaderToggle(Rect rect, bool value, string localizedLabel)
        {
            Ensure();
            return GUI.Toggle(rect, value, localizedLabel, FitHeaderText(rect, localizedLabel));
        }

        /// <summary>
        /// Pill-shaped on/off switch. Its four textures and style are created on the first call and
        /// reused afterwards.
        /// </summary>
        public static bool ToggleSwitch(Rect rect, bool value, string tooltip)
        {
            Ensure();
            if (toggleSwitch == null)
            {
                Texture2D off = SwitchTexture(false, false);
                Texture2D offHover = SwitchTexture(false, true);
                Texture2D on = SwitchTexture(true, false);
                Texture2D onHover = SwitchTexture(true, true);
                // Style fills every "on" state with its active argument, here the off-hover
                // texture. The SetState calls that follow replace them with the real on textures.
                toggleSwitch = Style(new GUIStyle(), off, offHover, offHover, Text);
                SetState(toggleSwitch.onNormal, on, Text);
                SetState(toggleSwitch.onHover, onHover, Text);
                SetState(toggleSwitch.onActive, onHover, Text);
                SetState(toggleSwitch.onFocused, onHover, Text);
            }
            return GUI.Toggle(rect, value, new GUIContent("", tooltip), toggleSwitch);
        }

        // Keeps localized strings inside fixed header buttons without changing the
        // menu's reference row geometry.
        private static GUIStyle FitHeaderText(Rect rect, string label)
        {
            // Measures the label's text width alone by subtracting the padding that CalcSize
            // includes. The shrink ratio below then compares text against the usable width inside
            // the same padding.
            float textWidth = headerButton.CalcSize(new GUIContent(label)).x - headerButton.padding.horizontal;
            float available = Mathf.Max(1f, rect.width - headerButton.padding.horizontal);
            // Labels that already fit, and empty labels whose width is zero or less, keep the
            // shared style. The second check also prevents a division by zero below.
            if (textWidth <= available || textWidth <= 0f) return headerButton;
            // The font shrinks in proportion to the overflow, with a floor of 8. For example, with
            // 100px of text in 80px of space, 12 becomes floor(12·0.8) = 9.
            return new GUIStyle(headerButton) { fontSize = Mathf.Max(8, Mathf.FloorToInt(headerButton.fontSize * available / textWidth)) };
        }

        /// <summary>
        /// Manifest resource name that HeaderLogo reads the logo image from.
        /// </summary>
        public const string LogoResourceName = "CraftHelper.Logo";
        private static Texture2D logo;
        /// <summary>
        /// Set before the load is tried, so a missing or broken resource is logged once and never
        /// retried; logo then stays null.
        /// </summary>
        private static bool logoAttempted;

        private static Texture2D HeaderLogo()
        {
            if (logoAttempted) return logo;
            logoAttempted = true;
            try {
                // GetManifestResourceStream returns null for an unknown name. The throw sends that
                // case into the same logging catch as a decode failure.
                using (System.IO.Stream s = typeof(DarkTheme).Assembly.GetManifestResourceStream(LogoResourceName))
                {
                    if (s == null) throw new InvalidOperationException("Embedded CraftHelper logo is missing.");
                    byte[] data; using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); data = m.ToArray(); }
                    // LoadImage resizes this 2×2 placeholder to the decoded image's real size.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // A decode failure destroys the placeholder, so no unused native texture is
                    // left behind.
                    if (!ImageConversion.LoadImage(t, data)) { UnityEngine.Object.Destroy(t); throw new InvalidOperationException("Embedded CraftHelper logo is invalid."); }
                    // HideAndDontSave keeps the texture out of scene saves and out of unused-asset
                    // cleanup, and clamp wrapping stops edge pixels from bleeding in when it is
                    // scaled.
                    t.name = "CraftHelper Logo"; t.hideFlags = HideFlags.HideAndDontSave; t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
                    logo = t;
                }
            } catch (Exception exception) { Debug.LogWarning("[CraftHelper] Header logo: " + exception.Message); }
            return logo;
        }

        /// <summary>
        /// Sidebar tab button with a fixed 20px centred icon. A selected tab uses sidebarActive and
        /// stays Accent-tinted.
        /// </summary>
        public static bool SidebarButton(Rect rect, string iconKey, string localizedTooltip, bool selected)
        {
            Ensure();
            bool clicked = GUI.Button(rect, new GUIContent("", localizedTooltip), selected ? sidebarActive : sidebarButton);
            if (Event.current.type == EventType.Repaint)
            {
                // A null key is turned into "", which is never registered, so it falls back to
                // "home" instead of throwing.
                Texture2D icon; if (!icons.TryGetValue(iconKey ?? "", out icon)) icon = icons["home"];
                Color previous = GUI.color; Color tint = selected || rect.Contains(Event.current.mousePosition) ? Accent : Muted;
                GUI.color = new Color(previous.r * tint.r, previous.g * tint.g, previous.b * tint.b, previous.a * (GUI.enabled ? 1f : .45f));
                GUI.DrawTexture(new Rect(rect.x + (rect.width - 20f) * .5f, rect.y + (rect.height - 20f) * .5f, 20f, 20f), icon);
                GUI.color = previous;
            }
            return clicked;
        }

        /// <summary>
        /// Paints the 36px header strip at the top of a window during Repaint only. The GUI tints
        /// are forced to white while drawing and restored at the end.
        /// </summary>
        public static void DrawHeader(float width, string localizedTitle, bool opaqueDialog = false)
        {
            Ensure();
            if (Event.current.type != EventType.Repaint) return;
            Color previous = GUI.color; Color previousText = GUI.contentColor;
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            (opaqueDialog ? dialogHeader : header).Draw(new Rect(0f, 0f, width, 36f), GUIContent.none, false, false, false, false);
            // Only a title equal to the main name, or that name followed by a space, gets the
            // logo; all other titles are drawn as text.
            bool main = localizedTitle == "CraftHelper" || localizedTitle.StartsWith("CraftHelper ", StringComparison.Ordinal);
            // Dialog titles do not start with the logo or a separate mark.
            float separatorInset = main ? 46f : 1f;
            // Opaque dialogs use a separate header colour and get no separator line.
            if (!opaqueDialog) GUI.DrawTexture(new Rect(separatorInset, 35f, Mathf.Max(0f, width - separatorInset - 1f), 1f), separator);
            if (main)
            {
                Texture2D logoTexture = HeaderLogo();
                if (logoTexture != null) GUI.DrawTexture(new Rect(10f, 5f, 26f, 26f), logoTexture, ScaleMode.ScaleAndCrop, true);
            }
            else
            {
                // The label starts 14px in and stops 60px short of the right edge; clipping comes
                // from the title style.
                GUI.Label(new Rect(14f, 7f, Mathf.Max(0f, width - 60f), 23f), localizedTitle, title);
            }
            GUI.contentColor = previousText; GUI.color = previous;
        }

        /// <summary>
        /// Layout-based icon button. It reserves exactly 28×26, matching iconButton's fixed size.
        /// </summary>
        public static bool IconButton(string iconKey, string localizedTooltip)
        {
            Ensure();
            GUIContent content = new GUIContent("", localizedTooltip);
            Rect rect = GUILayoutUtility.GetRect(content, iconButton, GUILayout.Width(28f), GUILayout.Height(26f));
            bool clicked = GUI.Button(rect, content, iconButton);
            if (Event.current.type == EventType.Repaint)
            {
                Texture2D icon;
                if (!icons.TryGetValue(iconKey ?? "", out icon)) icon = icons["part"];
                Color previous = GUI.color;
                Color tint = rect.Contains(Event.current.mousePosition) ? Accent : Muted;
                GUI.color = new Color(previous.r * tint.r, previous.g * tint.g, previous.b * tint.b, previous.a * (GUI.enabled ? 1f : .45f));
                // Offsets of 5 and 4 centre the 18px icon in the 28×26 button: (28-18)/2 = 5 and
                // (26-18)/2 = 4.
                GUI.DrawTexture(new Rect(rect.x + 5f, rect.y + 4f, 18f, 18f), icon);
                GUI.color = previous;
            }
            return clicked;
        }

        public static bool PlaybackButton(bool playing, string localizedTooltip, params GUILayoutOption[] options)
        {
            Ensure();
            // The default 36×28 size comes first, and any options from the caller are added after
            // it.
            List<GUILayoutOption> layoutOptions = new List<GUILayoutOption> { GUILayout.Width(36f), GUILayout.Height(28f) };
            if (options != null) layoutOptions.AddRange(options);
            GUIContent content = new GUIContent("", localizedTooltip);
            Rect rect = GUILayoutUtility.GetRect(content, playbackButton, layoutOptions.ToArray());
            bool clicked = GUI.Button(rect, content, playbackButton);
            if (Event.current.type == EventType.Repaint)
            {
                Color previous = GUI.color;
                GUI.color = new Color(previous.r * Text.r, previous.g * Text.g, previous.b * Text.b, previous.a * (GUI.enabled ? 1f : .45f));
                // Both "play" and "pause" are registered by Ensure, so direct indexing is used
                // here instead of TryGetValue.
                GUI.DrawTexture(new Rect(rect.x + (rect.width - 18f) * .5f, rect.y + (rect.height - 18f) * .5f, 18f, 18f), icons[playing ? "pause" : "play"]);
                GUI.color = previous;
            }
            return clicked;
        }

        /// <summary>
        /// Layout navigation row. The label is pushed right by navigation's 30px left padding,
        /// leaving room for a 16px icon at x+9.
        /// </summary>
        public static bool Navigation(string localizedLabel, string iconKey, params GUILayoutOption[] options)
        {
            Ensure();
            Rect rect = GUILayoutUtility.GetRect(new GUIContent(localizedLabel), navigation, options);
            bool clicked = GUI.Button(rect, localizedLabel, navigation);
            if (Event.current.type == EventType.Repaint)
            {
                Texture2D icon;
                if (!icons.TryGetValue(iconKey ?? "", out icon)) icon = icons["part"];
                Color previous = GUI.color;
                Color tint = rect.Contains(Event.current.mousePosition) ? Accent : Muted;
                GUI.color = new Color(previous.r * tint.r, previous.g * tint.g, previous.b * tint.b, previous.a * (GUI.enabled ? 1f : .45f));
                GUI.DrawTexture(new Rect(rect.x + 9f, rect.y + (rect.height - 16f) * .5f, 16f, 16f), icon);
                GUI.color = previous;
            }
            return clicked;
        }

        /// <summary>
        /// Builds the whole theme once. Because skin is assigned before any Style call, and Style
        /// reads skin.font, that assignment must stay ahead of every Style or Empty call below.
        /// Once skin is set, later calls return immediately even if a step after it threw.
        /// </summary>
        private static void Ensure()
        {
            if (skin != null) return;
            // Starts from the game's HighLogic.Skin when it exists and otherwise from whatever
            // skin is current, so the theme inherits that skin's fonts and any style fields it
            // does not override.
            GUISkin ksp = HighLogic.Skin != null ? HighLogic.Skin : GUI.skin;
            // The clone is modified instead of the shared game skin, so other windows keep their
            // look.
            skin = UnityEngine.Object.Instantiate(ksp);
            // If the skin has no font of its own, the label font and then the button font are
            // used; every style later copies this font through Style.
            skin.name = "CraftHelper Dark"; skin.hideFlags = HideFlags.HideAndDontSave; skin.font = ksp.font ?? ksp.label.font ?? ksp.button.font;
            Texture2D clear = Solid(Clear);
            // Every pixel is transparent, so the window frame itself never draws. The visible
            // chrome comes from the dock, header and body styles.
            Texture2D shadow = Texture(32, 32, delegate(float x, float y)
            {
                return Clear;
            });
            Texture2D panel = Rounded(new Color(.145f, .157f, .180f, .70f), new Color(.205f, .225f, .255f, .70f), 7f);
            Texture2D button = Rounded(new Color(.19f, .208f, .24f), new Color(.28f, .30f, .345f), 6f);
            Texture2D buttonHover = Rounded(new Color(.245f, .270f, .31f), new Color(.36f, .40f, .46f), 6f);
            Texture2D buttonActive = Rounded(new Color(.23f, .32f, .43f), new Color(.38f, .51f, .66f), 6f);
            Texture2D textFill = Rounded(new Color(.092f, .103f, .122f), new Color(.27f, .300f, .35f), 5f);
            Texture2D textFocused = Rounded(new Color(.12f, .135f, .16f), new Color(.36f, .42f, .50f), 5f);
            // The only rounded texture with a 2px border, which makes focused text fields stand
            // out.
            Texture2D selectedText = Rounded(new Color(.105f, .19f, .29f), new Color(.42f, .72f, 1f), 5f, 2f);

            skin.window = Style(ksp.window, shadow, shadow, shadow, Clear);
            skin.window.alignment = TextAnchor.UpperLeft;
            skin.window.fontSize = 15;
            // Top padding of 36 matches the header height painted by DrawHeader, so layout content
            // starts below it.
            skin.window.padding = new RectOffset(14, 14, 36, 14);
            skin.window.contentOffset = Vector2.zero;
            skin.window.margin = new RectOffset();
            skin.window.border = new RectOffset(10, 10, 10, 10);
            skin.window.clipping = TextClipping.Clip;

            skin.label = Style(ksp.label, clear, clear, clear, Text);
            skin.label.alignment = TextAnchor.MiddleLeft; skin.label.padding = new RectOffset(0, 0, 3, 3); skin.label.margin = new RectOffset(2, 2, 2, 2); skin.label.border = new RectOffset(); skin.label.wordWrap = true;

            // Square at the bottom and rounded at the top. Rows with y < 16 are the lower half and
            // get distance -1, which means fully covered.
            Texture2D headerFill = Texture(32, 32, delegate(float x, float y)
            {
                float distance = y < 16f ? -1f : RoundedDistance(x - 16f, y - 16f, 16f, 16f, 10f);
                return new Color(.105f, .116f, .136f, Mathf.Clamp01(0.5f - distance) * 0.70f);
            });
            header = Style(skin.label, headerFill, headerFill, headerFill, Clear);
            // The bottom slice is 0 because the header's lower edge is square and meets the body
            // below it.
            header.border = new RectOffset(10, 10, 10, 0);
            header.padding = new RectOffset();
            header.margin = new RectOffset();
            separator = Solid(new Color(.245f, .270f, .315f, 0.70f));

            // The mirror of the header: rounded at the bottom and square at the top, so header and
            // body join into one panel.
            Texture2D bodyFill = Texture(32, 32, delegate(float x, float y)
            {
                float distance = y < 16f ? RoundedDistance(x - 16f, y - 16f, 16f, 16f, 10f) : -1f;
                return new Color(.125f, .137f, .157f, Mathf.Clamp01(0.5f - distance) * 0.70f);
            });
            body = Style(skin.label, bodyFill, bodyFill, bodyFill, Clear);
            body.border = new RectOffset(10, 10, 0, 10);
            body.padding = new RectOffset();
            body.margin = new RectOffset();

            // Solid, fully opaque versions of the header and body shapes. DialogSection replaces
            // only the normal background.
            dialogHeader = DialogSection(header, new Color32(27, 30, 35, 255), true);
            dialogBody = DialogSection(body, new Color32(39, 42, 46, 255), false);

            title = new GUIStyle(skin.label);
            title.fontSize = 15;
            title.padding = new RectOffset();
            title.margin = new RectOffset();
            title.wordWrap = false;
            title.clipping = TextClipping.Clip;
            contentTitle = new GUIStyle(title);
            contentTitle.fontSize = 20;

            // Only the bottom-left quadrant is rounded for the sidebar column; the content column
            // below rounds only its bottom-right quadrant.
            Texture2D leftShellFill = Texture(32, 32, delegate(float x, float y) {
                float distance = x < 16f && y < 16f ? RoundedDistance(x - 16f, y - 16f, 16f, 16f, 10f) : -1f;
                return new Color(.105f, .116f, .136f, Mathf.Clamp01(0.5f - distance) * 0.70f);
            });
            Texture2D rightShellFill = Texture(32, 32, delegate(float x, float y) {
                float distance = x > 16f && y < 16f ? RoundedDistance(x - 16f, y - 16f, 16f, 16f, 10f) : -1f;
                return new Color(.075f, .084f, .100f, Mathf.Clamp01(0.5f - distance) * 0.70f);
            });
            shellSidebar = Style(skin.label, leftShellFill, leftShellFill, leftShellFill, Clear);
            shellSidebar.border = new RectOffset(10, 0, 0, 10);
            shellContent = Style(skin.label, rightShellFill, rightShellFill, rightShellFill, Clear);
            shellContent.border = new RectOffset(0, 10, 0, 10);
            // The same shape as rightShellFill with full alpha, used when DrawShell is asked for
            // opaque content.
            Texture2D opaqueRightFill = Texture(32, 32, delegate(float x, float y) {
                float distance = x > 16f && y < 16f ? RoundedDistance(x - 16f, y - 16f, 16f, 16f, 10f) : -1f;
                return new Color(.075f, .084f, .100f, Mathf.Clamp01(0.5f - distance));
            });
            shellContentOpaque = Style(skin.label, opaqueRightFill, opaqueRightFill, opaqueRightFill, Clear);
            shellContentOpaque.border = new RectOffset(0, 10, 0, 10);

            Texture2D listFill = Solid(ListFill);
            list = Style(skin.label, listFill, listFill, listFill, Text);
            list.padding = new RectOffset(8, 8, 8, 8); list.margin = new RectOffset(); list.border = new RectOffset(); list.alignment = TextAnchor.UpperLeft;

            skin.box = Style(ksp.box, panel, panel, panel, Muted);
            skin.box.padding = new RectOffset(10, 10, 10, 10); skin.box.margin = new RectOffset(0, 0, 3, 3); skin.box.alignment = TextAnchor.UpperLeft;

            // Style puts buttonActive into every "on" state, so a button used as a toggle looks
            // pressed while it is on. The next lines set the same textures explicitly.
            skin.button = Style(ksp.button, button, buttonHover, buttonActive, Text);
            skin.button.padding = new RectOffset(10, 10, 4, 4); skin.button.margin = new RectOffset(2, 2, 3, 3); skin.button.alignment = TextAnchor.MiddleCenter; skin.button.wordWrap = true;
            skin.button.onNormal.background = buttonActive; skin.button.onHover.background = buttonActive; skin.button.onActive.background = buttonActive; skin.button.onFocused.background = buttonActive;
            listButton = Style(skin.button, Rounded(ListFill, new Color(.28f, .300f, .345f, 1f), 6f), buttonHover, buttonActive, Text);
            confirm = Style(skin.button, Rounded(new Color(.16f, .38f, .65f), new Color(.26f, .48f, .76f), 6f), Rounded(new Color(.2f, .45f, .75f), new Color(.35f, .58f, .87f), 6f), buttonActive, Text);

            // Normal, hover and pressed use the plain, lighter and 2px-border fills. Both focused
            // states are then switched to the 2px texture with near-white text.
            skin.textField = Style(ksp.textField, textFill, textFocused, selectedText, Text);
            SetState(skin.textField.focused, selectedText, new Color(.95f, .97f, 1f)); SetState(skin.textField.onFocused, selectedText, new Color(.95f, .97f, 1f));
            skin.textField.padding = new RectOffset(9, 9, 6, 6); skin.textField.margin = new RectOffset(2, 2, 3, 3); skin.textField.alignment = TextAnchor.MiddleLeft;
            skin.textField.wordWrap = false; skin.textField.clipping = TextClipping.Clip;
            // A text area is a text field that wraps and anchors its text at the top.
            skin.textArea = new GUIStyle(skin.textField); skin.textArea.wordWrap = true; skin.textArea.alignment = TextAnchor.UpperLeft;

            // The 64×32 toggle texture has its 16px box in the left part. A 28px left slice keeps
            // the box unstretched, and 32px left padding places the label to the right of it.
            skin.toggle = Style(ksp.toggle, ToggleTexture(false, false), ToggleTexture(false, true), ToggleTexture(false, true), Text);
            skin.toggle.onNormal.background = ToggleTexture(true, false); skin.toggle.onHover.background = ToggleTexture(true, true); skin.toggle.onActive.background = skin.toggle.onHover.background; skin.toggle.onFocused.background = skin.toggle.onHover.background;
            skin.toggle.padding = new RectOffset(32, 6, 7, 7); skin.toggle.border = new RectOffset(28, 7, 7, 7); skin.toggle.margin = new RectOffset(2, 2, 3, 3); skin.toggle.alignment = TextAnchor.MiddleLeft;
            skin.toggle.wordWrap = true;

            Texture2D sliderTrack = Rounded(new Color(.075f, .086f, .105f), new Color(.22f, .25f, .29f), 6f);
            Texture2D sliderThumb = Texture(32, 32, delegate(float x, float y) {
                return SliderVisualMath.ThumbPixel(x, y, false);
            });
            Texture2D sliderThumbHover = Texture(32, 32, delegate(float x, float y) {
                return SliderVisualMath.ThumbPixel(x, y, true);
            });
            skin.horizontalSlider = Style(ksp.horizontalSlider, sliderTrack, sliderTrack, sliderTrack, Muted);
            skin.horizontalSlider.fixedHeight = 6f; skin.horizontalSlider.margin = new RectOffset(5, 5, 11, 11); skin.horizontalSlider.padding = new RectOffset(0, 0, 0, 0);
            skin.horizontalSliderThumb = Style(ksp.horizontalSliderThumb, sliderThumb, sliderThumbHover, sliderThumbHover, Text);
            // A vertical margin of -5 centres the 16px thumb on the 6px track: (16-6)/2 = 5.
            skin.horizontalSliderThumb.fixedWidth = 16f; skin.horizontalSliderThumb.fixedHeight = 16f; skin.horizontalSliderThumb.border = new RectOffset(); skin.horizontalSliderThumb.overflow = new RectOffset(); skin.horizontalSliderThumb.margin = new RectOffset(0, 0, -5, -5);
            
            skin.verticalSlider = Style(ksp.verticalSlider, sliderTrack, sliderTrack, sliderTrack, Muted);
            skin.verticalSlider.fixedWidth = 6f; skin.verticalSlider.margin = new RectOffset(11, 11, 5, 5); skin.verticalSlider.padding = new RectOffset();
            skin.verticalSliderThumb = Style(ksp.verticalSliderThumb, sliderThumb, sliderThumbHover, sliderThumbHover, Text);
            // Same centring as the horizontal thumb, with the margin on the left and right
            // instead.
            skin.verticalSliderThumb.fixedWidth = 16f; skin.verticalSliderThumb.fixedHeight = 16f; skin.verticalSliderThumb.border = new RectOffset(); skin.verticalSliderThumb.overflow = new RectOffset(); skin.verticalSliderThumb.margin = new RectOffset(-5, -5, 0, 0);

            Texture2D scrollFill = Rounded(new Color(.100f, .112f, .130f), new Color(.100f, .112f, .130f), 6f);
            Texture2D scrollThumb = Rounded(new Color(.30f, .330f, .38f), new Color(.30f, .330f, .38f), 6f);
            // Scrollbars are 12px wide with thumbs the same size. Their arrow buttons are replaced
            // by empty styles below, so no arrows appear and they take no space.
            skin.horizontalScrollbar = Style(ksp.horizontalScrollbar, scrollFill, scrollFill, scrollFill, Muted);
            skin.horizontalScrollbar.fixedHeight = 12f; skin.horizontalScrollbar.padding = new RectOffset(0, 0, 0, 0); skin.horizontalScrollbar.margin = new RectOffset(0, 0, 3, 1);
            skin.horizontalScrollbarThumb = Style(ksp.horizontalScrollbarThumb, scrollThumb, buttonHover, buttonHover, Muted);
            skin.horizontalScrollbarThumb.fixedHeight = 12f; skin.horizontalScrollbarThumb.padding = new RectOffset();
            skin.verticalScrollbar = Style(ksp.verticalScrollbar, scrollFill, scrollFill, scrollFill, Muted);
            skin.verticalScrollbar.fixedWidth = 12f; skin.verticalScrollbar.padding = new RectOffset(0, 0, 0, 0); skin.verticalScrollbar.margin = new RectOffset(3, 1, 0, 0);
            skin.verticalScrollbarThumb = Style(ksp.verticalScrollbarThumb, scrollThumb, buttonHover, buttonHover, Muted);
            skin.verticalScrollbarThumb.fixedWidth = 12f; skin.verticalScrollbarThumb.padding = new RectOffset();
            skin.horizontalScrollbarLeftButton = Empty(ksp.horizontalScrollbarLeftButton, clear); skin.horizontalScrollbarRightButton = Empty(ksp.horizontalScrollbarRightButton, clear);
            skin.verticalScrollbarUpButton = Empty(ksp.verticalScrollbarUpButton, clear); skin.verticalScrollbarDownButton = Empty(ksp.verticalScrollbarDownButton, clear);
            skin.scrollView = Style(ksp.scrollView, clear, clear, clear, Text); skin.scrollView.padding = new RectOffset(); skin.scrollView.margin = new RectOffset(); skin.scrollView.border = new RectOffset();
            // Clears any custom styles inherited from the source skin, so lookups by name find
            // none in this skin.
            skin.customStyles = new GUIStyle[0];
            skin.settings.cursorColor = Text; skin.settings.cursorFlashSpeed = 1.1f; skin.settings.selectionColor = new Color(.28f, .430f, .62f, 1f);

            // Navigation rows have no resting background and show a rounded fill only on hover or
            // press.
            navigation = Style(skin.button, clear, Rounded(new Color(.20f, .225f, .26f), new Color(.20f, .225f, .26f), 7f), buttonActive, Text);
            navigation.padding = new RectOffset(30, 8, 5, 5); navigation.margin = new RectOffset(0, 0, 2, 2); navigation.alignment = TextAnchor.MiddleLeft; navigation.fontSize = 12; navigation.wordWrap = true;
            // The fixed 28×26 size with no stretching matches the rect that IconButton reserves.
            iconButton = new GUIStyle(skin.button); iconButton.padding = new RectOffset(); iconButton.margin = new RectOffset(2, 2, 2, 2); iconButton.fixedWidth = 28f; iconButton.fixedHeight = 26f; iconButton.stretchWidth = false; iconButton.stretchHeight = false;
            playbackButton = new GUIStyle(skin.button); playbackButton.padding = new RectOffset(); playbackButton.wordWrap = false;
            Texture2D sideNormal = Rounded(new Color(.18f, .205f, .245f), new Color(.18f, .205f, .245f), 7f);
            Texture2D sideActive = Rounded(new Color(.20f, .285f, .385f), new Color(.20f, .285f, .385f), 7f);
            // A clear normal background makes unselected sidebar buttons invisible until hovered.
            sidebarButton = Style(skin.button, clear, sideNormal, sideActive, Text);
            sidebarButton.padding = new RectOffset(); sidebarButton.margin = new RectOffset();
            // Selected sidebar buttons use the active fill in every state, so they stay
            // highlighted whether hovered or not.
            sidebarActive = Style(sidebarButton, sideActive, sideActive, sideActive, Text);
            // Header buttons use the sidebar hover and press fills but Muted text, and they do not
            // wrap or overflow.
            headerButton = Style(skin.button, clear, sideNormal, sideActive, Muted);
            headerButton.padding = new RectOffset(4, 4, 0, 0); headerButton.margin = new RectOffset(); headerButton.fontSize = 12; headerButton.wordWrap = false; headerButton.clipping = TextClipping.Clip;
            // Only the normal state has a panel texture; the dock is drawn with Style.Draw and no
            // hover or active flags.
            dock = Style(skin.box, Rounded(new Color(.105f, .116f, .136f, 0.70f), new Color(.20f, .22f, .25f, 0.70f), 7f), clear, clear, Clear);
            dock.padding = new RectOffset(); dock.margin = new RectOffset();
            Texture2D tooltipFill = Rounded(new Color(.080f, .090f, .105f), new Color(.20f, .22f, .25f), 5f);
            dockTooltip = Style(skin.label, tooltipFill, tooltipFill, tooltipFill, Text);
            dockTooltip.padding = new RectOffset(9, 9, 5, 5); dockTooltip.margin = new RectOffset(); dockTooltip.wordWrap = false; dockTooltip.fontSize = 12;
            // Three shades of red give normal, hover and pressed; text is Clear, so only the drawn
            // X shows.
            close = Style(skin.button, CloseTexture(new Color(.94f, .36f, .35f)), CloseTexture(new Color(1f, .46f, .43f)), CloseTexture(new Color(.77f, .23f, .23f)), Clear);
            close.padding = new RectOffset(); close.margin = new RectOffset(); close.border = new RectOffset(); close.fixedWidth = 20f; close.fixedHeight = 20f; close.alignment = TextAnchor.MiddleCenter;

            // Keys drawn from vector geometry by Icon. Each key must be unique, because
            // Dictionary.Add throws on a repeat and would leave Ensure half finished.
            foreach (string iconKey in new[] { "vessel", "part", "measure", "media", "kal", "settings", "gear", "refresh", "folder", "save", "select_part", "symmetry", "home", "note", "history", "play", "pause", "apply_key", "remove_key", "add_key", "delay_key", "scissors", "undo", "redo", "join_model", "texture_toggle", "size_up", "size_down", "distribute_keys", "flip_horizontal", "flip_vertical", "copy_waveform", "paste_waveform" })
                icons.Add(iconKey, Icon(iconKey));
            icons.Add("eye", Icon("eye"));
            // These keys prefer an embedded image. If EmbeddedIcon returns null, Icon supplies a
            // vector shape, or its default slider glyph for keys it has no branch for.
            foreach (string resourceOnlyIcon in new[] { "measure_length", "measure_angle", "measure_circle", "remove_all_pins", "restore_pins", "shift_move_limit", "tool_auto_measure", "properties" })
                icons.Add(resourceOnlyIcon, EmbeddedIcon(resourceOnlyIcon) ?? Icon(resourceOnlyIcon));
        }

        /// <summary>
        /// Loads an icon image named with the fixed prefix plus the key. It returns null if the
        /// resource is missing, the data cannot be decoded, or any exception occurs; only
        /// exceptions are logged.
        /// </summary>
        private static Texture2D EmbeddedIcon(string key)
        {
            const string prefix = "CraftHelper.Icon.";
            try
            {
                using (Stream stream = typeof(DarkTheme).Assembly.GetManifestResourceStream(prefix + key))
                {
                    if (stream == null) return null;
                    byte[] data; using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); data = memory.ToArray(); }
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, data)) { UnityEngine.Object.Destroy(texture); return null; }
                    texture.name = "CraftHelper Icon " + key; texture.hideFlags = HideFlags.HideAndDontSave; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
                    return texture;
                }
            }
            catch (Exception exception) { Debug.LogWarning("[CraftHelper] Icon " + key + ": " + exception.Message); return null; }
        }

        /// <summary>
        /// Copies source and then applies the theme's common typography and sizing: font 13, no
        /// rich text, no fixed size, full-width stretch. A 7px nine-slice border suits the rounded
        /// textures. Padding, margin, alignment and wrapping come from source unchanged.
        /// </summary>
        private static GUIStyle Style(GUIStyle source, Texture2D normal, Texture2D hover, Texture2D active, Color text)
        {
            GUIStyle style = new GUIStyle(source);
            style.font = skin.font ?? source.font; style.fontStyle = FontStyle.Normal; style.fontSize = 13; style.richText = false; style.contentOffset = Vector2.zero; style.fixedWidth = 0f; style.fixedHeight = 0f; style.stretchWidth = true; style.stretchHeight = false; style.overflow = new RectOffset();
            style.border = new RectOffset(7, 7, 7, 7);
            // Focused reuses the hover texture, and every "on" state uses active, so callers only
            // override the states that should differ.
            SetState(style.normal, normal, text); SetState(style.hover, hover, text); SetState(style.active, active, text); SetState(style.focused, hover, text);
            SetState(style.onNormal, active, text); SetState(style.onHover, active, text); SetState(style.onActive, active, text); SetState(style.onFocused, active, text);
            return style;
        }

        private static void SetState(GUIStyleState state, Texture2D texture, Color text)
        {
            state.background = texture; state.textColor = text;
        }

        /// <summary>
        /// A style that takes no space and draws nothing, used here for the scrollbar arrow
        /// buttons.
        /// </summary>
        private static GUIStyle Empty(GUIStyle source, Texture2D transparent)
        {
            GUIStyle style = Style(source, transparent, transparent, transparent, Clear);
            style.fixedWidth = 0f; style.fixedHeight = 0f; style.padding = new RectOffset(); style.margin = new RectOffset(); style.border = new RectOffset(); style.stretchWidth = false; return style;
        }

        /// <summary>
        /// A 1×1 texture that stretches to a flat colour under any border-free style.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            return Texture(1, 1, delegate { return color; });
        }

        /// <summary>
        /// Opaque header or body piece. With top true the upper half (y ≥ 16) is rounded, and with
        /// top false the lower half is.
        /// </summary>
        private static GUIStyle DialogSection(GUIStyle source, Color fill, bool top)
        {
            Texture2D texture = Texture(32, 32, delegate(float x, float y)
            {
                bool inside = top ? y >= 16f : y < 16f;
                float distance = inside ? RoundedDistance(x - 16f, y - 16f, 16f, 16f, 10f) : -1f;
                return new Color(fill.r, fill.g, fill.b, Mathf.Clamp01(0.5f - distance));
            });
            // Only the normal background is replaced; the other states keep the source style's
            // textures.
            return new GUIStyle(source) { normal = { background = texture } };
        }

        /// <summary>
        /// The shape's half extents of 16 exactly fill the 32×32 texture. The inner shape shrinks
        /// by borderWidth to leave the border band, and its radius shrinks too but never below 0.
        /// </summary>
        private static Texture2D Rounded(Color fill, Color border, float radius, float borderWidth = 1f)
        {
            return Texture(32, 32, delegate(float x, float y)
            {
                float distance = RoundedDistance(x - 16f, y - 16f, 16f, 16f, radius);
                float innerDistance = RoundedDistance(x - 16f, y - 16f, 16f - borderWidth, 16f - borderWidth, Mathf.Max(0f, radius - borderWidth));
                // Fill is used where the pixel is well inside the inner shape, and it blends into
                // the border colour across the inner edge.
                Color color = Color.Lerp(border, fill, Mathf.Clamp01(0.5f - innerDistance));
                // Alpha is multiplied rather than assigned, so translucent fill or border colours
                // stay translucent while the outer edge fades.
                color.a *= Mathf.Clamp01(0.5f - distance);
                return color;
            });
        }

        /// <summary>
        /// Signed distance from (x,y) to a rounded rectangle centred at the origin: negative
        /// inside, positive outside. For example, with halfWidth 16 and radius 6, the point (16,0)
        /// gives qx = 6 and qy = -10, so 6 + 0 - 6 = 0, which is on the edge. The origin gives -10
        /// - 6 = -16.
        /// </summary>
        private static float RoundedDistance(float x, float y, float halfWidth, float halfHeight, float radius)
        {
            float qx = Mathf.Abs(x) - halfWidth + radius, qy = Mathf.Abs(y) - halfHeight + radius;
            return Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f)) + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
        }

        /// <summary>
        /// 64×32 checkbox texture. The 16×16 box is centred at (16,16) with radius 4, and a
        /// checkmark made of two segments is added when selected.
        /// </summary>
        private static Texture2D ToggleTexture(bool selected, bool hover)
        {
            return Texture(64, 32, delegate(float x, float y)
            {
                float outer = RoundedDistance(x - 16f, y - 16f, 8f, 8f, 4f), inner = RoundedDistance(x - 16f, y - 16f, 7f, 7f, 3f);
                Color fill = selected ? new Color(.36f, .51f, .70f, 1f) : new Color(.120f, .140f, .170f, 1f), border = selected ? Accent : new Color(hover ? .55f : .40f, hover ? .60f : .44f, hover ? .67f : .50f, 1f);
                Color color = Color.Lerp(border, fill, Mathf.Clamp01(0.5f - inner)); color.a = Mathf.Clamp01(0.5f - outer);
                if (selected)
                {
                    float distance = Mathf.Min(LineDistance(x, y, 11.5f, 16f, 15f, 12.5f), LineDistance(x, y, 15f, 12.5f, 21f, 20f));
                    // Pixels within about 1.35 units of either segment take the near-white mark
                    // colour, fading out over the next unit.
                    float mark = Mathf.Clamp01(1.35f - distance);
                    if (mark > 0f) color = Color.Lerp(color, new Color(.92f, .95f, .99f, 1f), mark);
                }
                return color;
            });
        }

        /// <summary>
        /// 34×18 pill-shaped switch. The knob has radius 6 and sits at x 9 when off and x 25 when
        /// on.
        /// </summary>
        private static Texture2D SwitchTexture(bool selected, bool hover)
        {
            // Hover moves the track a quarter of the way toward Accent.
            Color track = selected ? new Color(.28f, .47f, .70f) : new Color(.23f, .25f, .30f); if (hover) track = Color.Lerp(track, Accent, .25f);
            return Texture(34, 18, delegate(float x, float y)
            {
                float pill = RoundedDistance(x - 17f, y - 9f, 16f, 8f, 8f);
                // The knob value is positive inside the circle, so 0.5 + knob gives Text inside
                // and the track colour outside, with a half-pixel blend.
                float knob = 6f - Mathf.Sqrt((x - (selected ? 25f : 9f)) * (x - (selected ? 25f : 9f)) + (y - 9f) * (y - 9f));
                Color result = Color.Lerp(track, Text, Mathf.Clamp01(0.5f + knob)); result.a = Mathf.Clamp01(0.5f - pill); return result;
            });
        }

        /// <summary>
        /// 24×24 round button with an X. The circle fades out past radius 10.5, and the two
        /// diagonals between 8.5 and 15.5 are darkened to a deep red.
        /// </summary>
        private static Texture2D CloseTexture(Color fill)
        {
            return Texture(24, 24, delegate(float x, float y)
            {
                float radius = Mathf.Sqrt((x - 12f) * (x - 12f) + (y - 12f) * (y - 12f));
                float distance = Mathf.Min(LineDistance(x, y, 8.5f, 8.5f, 15.5f, 15.5f), LineDistance(x, y, 8.5f, 15.5f, 15.5f, 8.5f));
                Color result = Color.Lerp(fill, new Color(.30f, .08f, .085f), Mathf.Clamp01(1.05f - distance)); result.a *= Mathf.Clamp01(10.5f - radius); return result;
            });
        }

        /// <summary>
        /// Icon geometry is defined on a 20×20 grid with y pointing down. Segments are stored as
        /// (x1,y1,x2,y2) and circle outlines as (cx,cy,r). Keys without a branch get three slider
        /// lines with knobs, while play and pause have no geometry and are drawn analytically in
        /// the pixel callback.
        /// </summary>
        private static Texture2D Icon(string key)
        {
            List<Vector4> lines = new List<Vector4>(); List<Vector3> circles = new List<Vector3>();
            if (key == "eye") { AddPath(lines, 2f, 10f, 5f, 7f, 8f, 5.5f, 12f, 5.5f, 15f, 7f, 18f, 10f, 15f, 13f, 12f, 14.5f, 8f, 14.5f, 5f, 13f, 2f, 10f); circles.Add(new Vector3(10f, 10f, 2.5f)); }
            else if (key == "distribute_keys") { AddPath(lines, 2f, 4f, 2f, 16f); AddPath(lines, 18f, 4f, 18f, 16f); AddPath(lines, 2f, 10f, 18f, 10f); foreach (float x in new[] { 6f, 10f, 14f }) { AddPath(lines, x, 6f, x + 2f, 10f, x, 14f, x - 2f, 10f, x, 6f); } }
            else if (key == "flip_horizontal") { AddPath(lines, 10f, 2f, 10f, 18f); AddPath(lines, 2f, 15f, 7f, 5f, 7f, 15f, 2f, 15f); AddPath(lines, 18f, 15f, 13f, 5f, 13f, 15f, 18f, 15f); }
            else if (key == "flip_vertical") { AddPath(lines, 2f, 10f, 18f, 10f); AddPath(lines, 5f, 2f, 15f, 7f, 5f, 7f, 5f, 2f); AddPath(lines, 5f, 18f, 15f, 13f, 5f, 13f, 5f, 18f); }
            else if (key == "copy_waveform") { AddPath(lines, 4f, 13f, 2.5f, 13f, 2.5f, 2.5f, 13f, 2.5f, 13f, 4f); AddPath(lines, 6f, 6f, 17.5f, 6f, 17.5f, 17.5f, 6f, 17.5f, 6f, 6f); }
            else if (key == "paste_waveform") { AddPath(lines, 6f, 4f, 3.5f, 4f, 3.5f, 18f, 16.5f, 18f, 16.5f, 4f, 14f, 4f); AddPath(lines, 7f, 2f, 13f, 2f, 13f, 6f, 7f, 6f, 7f, 2f); AddPath(lines, 6.5f, 10f, 13.5f, 10f); AddPath(lines, 6.5f, 14f, 13.5f, 14f); }
            else if (key == "scissors") { circles.Add(new Vector3(5f, 5f, 2.8f)); circles.Add(new Vector3(5f, 15f, 2.8f)); AddPath(lines, 7f, 7f, 17f, 17f); AddPath(lines, 7f, 13f, 17f, 3f); }
            else if (key == "texture_toggle") { AddPath(lines, 3f, 3f, 17f, 3f, 17f, 17f, 3f, 17f, 3f, 3f); AddPath(lines, 3f, 10f, 17f, 10f); AddPath(lines, 10f, 3f, 10f, 17f); for (float line = 4f; line <= 9f; line += 0.8f) { AddPath(lines, 4f, line, 9f, line); AddPath(lines, 11f, line + 7f, 16f, line + 7f); } }
            else if (key == "size_up" || key == "size_down") { AddPath(lines, 4f, 10f, 16f, 10f); if (key == "size_up") AddPath(lines, 10f, 4f, 10f, 16f); }
            else if (key == "join_model") { AddPath(lines, 2.5f, 4f, 7.5f, 4f, 7.5f, 16f, 2.5f, 16f, 2.5f, 4f); AddPath(lines, 12.5f, 4f, 17.5f, 4f, 17.5f, 16f, 12.5f, 16f, 12.5f, 4f); AddPath(lines, 7.5f, 7f, 12.5f, 7f); AddPath(lines, 7.5f, 13f, 12.5f, 13f); }
            else if (key == "undo" || key == "redo") { bool redo = key == "redo"; float[] arrow = new[] { 3f, 7f, 11f, 7f, 14f, 7.7f, 16f, 9.5f, 17f, 12f, 16f, 15f, 13.5f, 17f, 7f, 17f }; if (redo) for (int i = 0; i < arrow.Length; i += 2) arrow[i] = 20f - arrow[i]; AddPath(lines, arrow); AddPath(lines, redo ? 13f : 7f, 3f, redo ? 17f : 3f, 7f, redo ? 13f : 7f, 11f); }
            else if (key == "delay_key") { circles.Add(new Vector3(10f, 10f, 7.4f)); AddPath(lines, 10f, 5f, 10f, 10f, 14f, 12.5f); }
            else if (key == "apply_key") AddPath(lines, 3.5f, 10f, 8f, 14.5f, 17f, 5.5f);
            else if (key == "add_key") { AddPath(lines, 3.5f, 10f, 16.5f, 10f); AddPath(lines, 10f, 3.5f, 10f, 16.5f); }
            else if (key == "remove_key") { AddPath(lines, 3.5f, 5f, 16.5f, 5f); AddPath(lines, 7f, 5f, 7f, 2.5f, 13f, 2.5f, 13f, 5f); AddPath(lines, 5f, 5f, 6f, 17f, 14f, 17f, 15f, 5f); AddPath(lines, 8f, 8f, 8.5f, 14f); AddPath(lines, 12f, 8f, 11.5f, 14f); }
            else if (key == "measure_length") { AddPath(lines, 3f, 10f, 17f, 10f); AddPath(lines, 7f, 6f, 3f, 10f, 7f, 14f); AddPath(lines, 13f, 6f, 17f, 10f, 13f, 14f); }
            else if (key == "measure_angle") { AddPath(lines, 3f, 16f, 17f, 16f); AddPath(lines, 3f, 16f, 10.5f, 3f); for (int i = 0; i < 12; i++) { double a = -Math.PI / 3 + i * Math.PI / 36, b = -Math.PI / 3 + (i + 1) * Math.PI / 36; lines.Add(new Vector4(3f + 6f * (float)Math.Cos(a), 16f + 6f * (float)Math.Sin(a), 3f + 6f * (float)Math.Cos(b), 16f + 6f * (float)Math.Sin(b))); } }
            else if (key == "measure_circle") { AddPath(lines, 2.5f, 10f, 17.5f, 10f); AddPath(lines, 10f, 2.5f, 10f, 17.5f); AddPath(lines, 5.5f, 7f, 2.5f, 10f, 5.5f, 13f); AddPath(lines, 14.5f, 7f, 17.5f, 10f, 14.5f, 13f); AddPath(lines, 7f, 5.5f, 10f, 2.5f, 13f, 5.5f); AddPath(lines, 7f, 14.5f, 10f, 17.5f, 13f, 14.5f); }
            else if (key == "remove_all_pins") { AddPath(lines, 5f, 5f, 15f, 15f); AddPath(lines, 15f, 5f, 5f, 15f); }
            else if (key == "restore_pins") { AddPath(lines, 3f, 7f, 11f, 7f, 14f, 7.7f, 16f, 9.5f, 17f, 12f, 16f, 15f, 13.5f, 17f, 9f, 17f, 7f, 17f); AddPath(lines, 7f, 3f, 3f, 7f, 7f, 11f); }
            else if (key == "vessel") AddPath(lines, 10f, 2f, 11.5f, 8f, 18f, 12f, 18f, 14f, 11.5f, 12f, 11f, 16f, 14f, 18f, 14f, 19f, 10f, 18f, 6f, 19f, 6f, 18f, 9f, 16f, 8.5f, 12f, 2f, 14f, 2f, 12f, 8.5f, 8f, 10f, 2f);
            else if (key == "part") { AddPath(lines, 10f, 2f, 18f, 6f, 18f, 15f, 10f, 19f, 2f, 15f, 2f, 6f, 10f, 2f); AddPath(lines, 2f, 6f, 10f, 10f, 18f, 6f); AddPath(lines, 10f, 10f, 10f, 19f); AddPath(lines, 6f, 4f, 14f, 8f); }
            else if (key == "measure") { AddPath(lines, 3f, 5f, 17f, 5f, 17f, 15f, 3f, 15f, 3f, 5f); AddPath(lines, 6f, 5f, 6f, 9f); AddPath(lines, 10f, 5f, 10f, 11f); AddPath(lines, 14f, 5f, 14f, 9f); }
            else if (key == "media") { AddPath(lines, 3f, 3f, 17f, 3f, 17f, 17f, 3f, 17f, 3f, 3f); AddPath(lines, 3f, 14f, 8f, 9f, 12f, 13f, 14f, 11f, 17f, 14f); circles.Add(new Vector3(13.5f, 6.5f, 1.2f)); }
            else if (key == "kal") { AddPath(lines, 3f, 3f, 3f, 17f, 18f, 17f); AddPath(lines, 5f, 13f, 9f, 9f, 13f, 12f, 17f, 5f); circles.Add(new Vector3(5f, 13f, 1.15f)); circles.Add(new Vector3(9f, 9f, 1.15f)); circles.Add(new Vector3(13f, 12f, 1.15f)); circles.Add(new Vector3(17f, 5f, 1.15f)); }
            else if (key == "refresh") { AddPath(lines, 16.5f, 8f, 15.5f, 5f, 12.5f, 3f, 8.5f, 3f, 5f, 5.5f, 3.5f, 9f, 4f, 12.5f, 6.5f, 16f, 10f, 17f, 13.5f, 16f, 16f, 13.5f); AddPath(lines, 12.5f, 8f, 17f, 8f, 17f, 3.5f); }
            else if (key == "symmetry") { AddPath(lines, 10f, 2f, 10f, 18f); AddPath(lines, 3f, 6f, 7f, 6f, 7f, 14f, 3f, 14f, 3f, 6f); AddPath(lines, 17f, 6f, 13f, 6f, 13f, 14f, 17f, 14f, 17f, 6f); }
            else if (key == "select_part") { AddPath(lines, 3f, 8f, 3f, 3f, 8f, 3f); AddPath(lines, 12f, 3f, 17f, 3f, 17f, 8f); AddPath(lines, 3f, 12f, 3f, 17f, 8f, 17f); AddPath(lines, 12f, 17f, 17f, 17f, 17f, 12f); AddPath(lines, 10f, 6f, 10f, 14f); AddPath(lines, 6f, 10f, 14f, 10f); }
            else if (key == "save") { AddPath(lines, 3f, 2f, 14f, 2f, 18f, 6f, 18f, 18f, 3f, 18f, 3f, 2f); AddPath(lines, 6f, 2f, 6f, 8f, 14f, 8f, 14f, 2f); AddPath(lines, 6f, 18f, 6f, 12f, 15f, 12f, 15f, 18f); AddPath(lines, 11.5f, 3.5f, 11.5f, 6.5f); }
            else if (key == "folder") { AddPath(lines, 2f, 7f, 2f, 4f, 8f, 4f, 10f, 6f, 17f, 6f, 17f, 9f); AddPath(lines, 2f, 7f, 5f, 7f, 6f, 9f, 19f, 9f, 16.5f, 17f, 3f, 17f, 2f, 7f); }
            else if (key == "home") { AddPath(lines, 2f, 9f, 10f, 2f, 18f, 9f); AddPath(lines, 4f, 8f, 4f, 18f, 8f, 18f, 8f, 12f, 12f, 12f, 12f, 18f, 16f, 18f, 16f, 8f); }
            else if (key == "note") { AddPath(lines, 4f, 2f, 13f, 2f, 17f, 6f, 17f, 18f, 4f, 18f, 4f, 2f); AddPath(lines, 13f, 2f, 13f, 6f, 17f, 6f); AddPath(lines, 7f, 10f, 14f, 10f); AddPath(lines, 7f, 13f, 14f, 13f); }
            else if (key == "history") { AddPath(lines, 3f, 8f, 3f, 4f, 7f, 4f); AddPath(lines, 3f, 4f, 6f, 2f, 10f, 1.5f, 14f, 2.5f, 17f, 5.5f, 18f, 10f, 16.5f, 14.5f, 13f, 17.5f, 8.5f, 18f, 4.5f, 16f, 2.5f, 12f); AddPath(lines, 10f, 5f, 10f, 10f, 13f, 12f); }
            else if (key == "gear") { circles.Add(new Vector3(10f, 10f, 3f)); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; float[] radius = { 6.2f, 6.2f, 8.5f, 8.5f, 6.2f }; float[] offset = { -.39f, -.24f, -.19f, .19f, .24f };
            // Each of the 8 gear teeth is outlined by five points: two on the root radius 6.2, two
            // on the tip radius 8.5, then back to 6.2, at the given angle offsets. Consecutive
            // points are joined here.
            for (int j = 0; j < 4; j++) { double p = a + offset[j], q = a + offset[j + 1]; lines.Add(new Vector4(10f + (float)Math.Cos(p) * radius[j], 10f + (float)Math.Sin(p) * radius[j], 10f + (float)Math.Cos(q) * radius[j + 1], 10f + (float)Math.Sin(q) * radius[j + 1])); }
                    // Joins the last point of this tooth to the first point of the next tooth, so
                    // the outline closes all the way around.
                    double last = a + offset[4], next = a + Math.PI / 4 + offset[0]; lines.Add(new Vector4(10f + (float)Math.Cos(last) * radius[4], 10f + (float)Math.Sin(last) * radius[4], 10f + (float)Math.Cos(next) * radius[0], 10f + (float)Math.Sin(next) * radius[0])); } }
            else if (key != "play" && key != "pause") { AddPath(lines, 3f, 5f, 17f, 5f); AddPath(lines, 3f, 10f, 17f, 10f); AddPath(lines, 3f, 15f, 17f, 15f); circles.Add(new Vector3(7f, 5f, 1.75f)); circles.Add(new Vector3(13f, 10f, 1.75f)); circles.Add(new Vector3(8f, 15f, 1.75f)); }

            return Texture(40, 40, delegate(float px, float py)
            {
                // The 40px texture samples the 20-unit grid at half steps, so it renders at twice
                // the resolution, and the vertical axis is flipped so grid y runs downward.
                float x = px * .5f, y = 20f - py * .5f;
                // The triangle is the minimum of three half-plane distances. The slanted edges are
                // divided by sqrt(7²+11²) ≈ 13.0384 so that they are in grid units, and
                // multiplying by 2 turns units into texture pixels for the anti-aliased edge.
                if (key == "play") { float arrow = Mathf.Min(x - 6f, Mathf.Min((229f - 7f * x - 11f * y) / 13.038405f, (11f * y - 7f * x + 9f) / 13.038405f)); return new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f + arrow * 2f)); }
                // Two 3×12 rounded bars at x 7 and x 13 make the pause sign.
                if (key == "pause") { float bars = Mathf.Min(RoundedDistance(x - 7f, y - 10f, 1.5f, 6f, .7f), RoundedDistance(x - 13f, y - 10f, 1.5f, 6f, .7f)); return new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - bars * 2f)); }
                // Starting at 100, far beyond the grid, leaves any pixel with no nearby geometry
                // fully transparent.
                float distance = 100f;
                foreach (Vector4 line in lines) distance = Mathf.Min(distance, LineDistance(x, y, line.x, line.y, line.z, line.w));
                // Taking the absolute difference from the radius makes circles into outlines
                // rather than filled discs.
                foreach (Vector3 circle in circles) distance = Mathf.Min(distance, Mathf.Abs(Mathf.Sqrt((x - circle.x) * (x - circle.x) + (y - circle.y) * (y - circle.y)) - circle.z));
                // Strokes have a half-width of 0.85 units, which is about 1.7 pixels, and the ×2
                // spreads the anti-aliased edge over one texture pixel.
                return new Color(1f, 1f, 1f, Mathf.Clamp01((.85f - distance) * 2f));
            });
        }

        /// <summary>
        /// Reads coordinates as a polyline of (x,y) pairs and adds one segment per consecutive
        /// pair. Fewer than four numbers add nothing, and an odd trailing value is ignored.
        /// </summary>
        private static void AddPath(List<Vector4> lines, params float[] coordinates)
        {
            for (int i = 0; i + 3 < coordinates.Length; i += 2) lines.Add(new Vector4(coordinates[i], coordinates[i + 1], coordinates[i + 2], coordinates[i + 3]));
        }

        /// <summary>
        /// Distance from (x,y) to the closest point on segment A→B. The projection is clamped to
        /// 0..1, so points beyond either end measure to that endpoint.
        /// </summary>
        private static float LineDistance(float x, float y, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            // The tiny lower bound avoids dividing by zero for a zero-length segment; the
            // projection then becomes 0 and the distance is to A.
            float amount = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / Mathf.Max(.0001f, dx * dx + dy * dy));
            dx = x - ax - amount * dx; dy = y - ay - amount * dy;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Samples the callback at pixel centres (px+0.5, py+0.5). Rows start at the bottom of the
        /// texture, which is why the shape callbacks treat small y as the lower edge.
        /// </summary>
        private static Texture2D Texture(int width, int height, Func<float, float, Color> pixel)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = "CraftHelper UI"; texture.hideFlags = HideFlags.HideAndDontSave; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            Color[] colors = new Color[width * height];
            for (int py = 0; py < height; py++) for (int px = 0; px < width; px++) colors[py * width + px] = pixel(px + .5f, py + .5f);
            // No mipmaps are built, and the CPU copy of the pixels is dropped after upload because
            // these textures are never read back.
            texture.SetPixels(colors); texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Null until Ensure runs. Ensure uses it as the marker that the whole theme has been
        /// built.
        /// </summary>
        private static GUISkin skin;
        private static GUIStyle navigation, close, confirm;
        /// <summary>
        /// Created together by EnsureReferenceSliders, with referenceSizeTrack as the marker.
        /// </summary>
        private static GUIStyle referenceSizeTrack, referenceOpacityTrack, referenceOpacityThumb, referenceOpacityInputTrack, referenceOpacityInputThumb;
        /// <summary>
        /// notice and centeredNotice are made by their own accessors; the rest here are made in
        /// Ensure.
        /// </summary>
        private static GUIStyle notice, centeredNotice, header, body, dialogHeader, dialogBody, title, list, listButton;
        private static GUIStyle iconButton, playbackButton, sidebarButton, sidebarActive, headerButton, toggleSwitch;
        private static GUIStyle dock, secondaryDock, dockTooltip, shellSidebar, shellContent, shellContentOpaque, contentTitle;
        private static Texture2D separator;
        private static Texture2D leftMouseIcon;

        /// <summary>
        /// Shared palette: Text for labels and active icons, Muted for resting icons, Accent for
        /// hover and selection tints.
        /// </summary>
        private static readonly Color Text = new Color(.85f, .86f, .89f), Muted = new Color(.69f, .72f, .77f), Accent = new Color(.6f, .74f, .91f);
        private static readonly Color Clear = new Color(0, 0, 0, 0), ListFill = new Color(0.080f, 0.090f, 0.105f, 0.70f);
        /// <summary>
        /// Icon textures by key, filled only by Ensure. Lookups fall back to "part" or "home" for
        /// unknown keys.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    }
}
