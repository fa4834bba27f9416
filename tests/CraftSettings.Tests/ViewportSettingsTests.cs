/*
 * Tests how editor preferences and shortcut bindings are validated, stored and read back, along
 * with the pure layout and math helpers for the docks, dialogs, grid, slider and viewport.
 * EditorPreferences keeps process-wide active values, which SaveTo both writes to disk and makes
 * active, so every preference test runs inside WithPreferences, which snapshots those values and
 * restores them afterwards. The gesture classes are fed one Sample per frame and then asked about
 * a given frame number.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CraftSettings;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class ViewportSettingsTests
{
    /// <summary>
    /// The restore goes through SaveTo because saving also makes the values active. Writing
    /// restore.cfg into the temporary folder also makes sure that folder exists before the
    /// recursive delete. The body's path sits in a PluginData subfolder that is not created here,
    /// so SaveTo has to create missing directories; tests that write the file by hand create it
    /// themselves.
    /// </summary>
    static void WithPreferences(Action<string> body)
    {
        bool imperial = EditorPreferences.ActiveImperial, viewport = EditorPreferences.ViewportEnabled, auto = EditorPreferences.ToolAutoMeasure;
        bool noise = EditorPreferences.SphNoiseReduction, shadows = EditorPreferences.ViewportShadowRemoval;
        int scale = EditorPreferences.ActiveScale;
        OrthographicBackground background = EditorPreferences.OrthoBackground;
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try { body(Path.Combine(folder, "PluginData", "editor.cfg")); }
        finally
        {
            EditorPreferences.SaveTo(Path.Combine(folder, "restore.cfg"), imperial, scale, viewport, auto, noise, background, shadows);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void OnlyQuarterStepsFrom100To200AreValidScales()
    {
        foreach (int scale in new[] { 100, 125, 150, 175, 200 }) Assert.True(EditorPreferences.IsValidScale(scale));
        foreach (int scale in new[] { 75, 99, 110, 225, 0 }) Assert.False(EditorPreferences.IsValidScale(scale));
    }

    /// <summary>
    /// Loading a missing file first resets everything to defaults, so the assertions show that the
    /// later LoadFrom restored each value, not that the values were left over from SaveTo.
    /// </summary>
    [Fact]
    public void SavedPreferencesLoadBackExactly()
    {
        WithPreferences(path =>
        {
            EditorPreferences.SaveTo(path, true, 175, true, false, true, OrthographicBackground.White, true);
            EditorPreferences.LoadFrom(Path.Combine(Path.GetDirectoryName(path), "missing.cfg"));
            EditorPreferences.LoadFrom(path);
            Assert.True(EditorPreferences.ActiveImperial);
            Assert.Equal(175, EditorPreferences.ActiveScale);
            Assert.True(EditorPreferences.ViewportEnabled);
            Assert.False(EditorPreferences.ToolAutoMeasure);
            Assert.True(EditorPreferences.SphNoiseReduction);
            Assert.Equal(OrthographicBackground.White, EditorPreferences.OrthoBackground);
            Assert.True(EditorPreferences.ViewportShadowRemoval);
        });
    }

    /// <summary>
    /// The defaults are metric units, scale 100, viewport off, auto-measure on, noise reduction
    /// off, the Blueprint background and shadow removal off.
    /// </summary>
    [Fact]
    public void MissingFileResetsEveryPreferenceToItsDefault()
    {
        WithPreferences(path =>
        {
            EditorPreferences.SaveTo(path, true, 200, true, false, true, OrthographicBackground.Dark, true);
            EditorPreferences.LoadFrom(path + ".missing");
            Assert.False(EditorPreferences.ActiveImperial);
            Assert.Equal(100, EditorPreferences.ActiveScale);
            Assert.False(EditorPreferences.ViewportEnabled);
            Assert.True(EditorPreferences.ToolAutoMeasure);
            Assert.False(EditorPreferences.SphNoiseReduction);
            Assert.Equal(OrthographicBackground.Blueprint, EditorPreferences.OrthoBackground);
            Assert.False(EditorPreferences.ViewportShadowRemoval);
        });
    }

    /// <summary>
    /// Each key falls back on its own. imperial = true is kept. 110 is not a valid scale, so 100 is
    /// used. 7 is not a background, so Blueprint is used. "yes" is not read as true, and the absent
    /// auto-measure key takes its default of true.
    /// </summary>
    [Fact]
    public void BadStoredValuesFallBackOneByOne()
    {
        WithPreferences(path =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "imperial = true\nmeasurementScale = 110\northoBackground = 7\nsphNoiseReduction = yes\n");
            EditorPreferences.LoadFrom(path);
            Assert.True(EditorPreferences.ActiveImperial);
            Assert.Equal(100, EditorPreferences.ActiveScale);
            Assert.Equal(OrthographicBackground.Blueprint, EditorPreferences.OrthoBackground);
            Assert.True(EditorPreferences.ToolAutoMeasure);
            Assert.False(EditorPreferences.SphNoiseReduction);
        });
    }

    /// <summary>
    /// SaveTo validates before it touches the file. A scale of 110 or a background value of 3
    /// throws ArgumentOutOfRangeException, and both the file text and the active metric/125 values
    /// stay as they were.
    /// </summary>
    [Fact]
    public void InvalidSaveWritesNothingAndKeepsTheActiveValues()
    {
        WithPreferences(path =>
        {
            EditorPreferences.SaveTo(path, false, 125, false, true, false, OrthographicBackground.Dark, false);
            string before = File.ReadAllText(path);
            Assert.Throws<ArgumentOutOfRangeException>(() => EditorPreferences.SaveTo(path, true, 110, true, true, true, OrthographicBackground.Dark, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => EditorPreferences.SaveTo(path, true, 150, true, true, true, (OrthographicBackground)3, true));
            Assert.Equal(before, File.ReadAllText(path));
            Assert.False(EditorPreferences.ActiveImperial);
            Assert.Equal(125, EditorPreferences.ActiveScale);
        });
    }

    /// <summary>
    /// The four-argument SaveTo changes units, scale and viewport only. The other four values from
    /// the first save are written again from the active values.
    /// </summary>
    [Fact]
    public void ShorterSaveOverloadsKeepTheNewerActiveValues()
    {
        WithPreferences(path =>
        {
            EditorPreferences.SaveTo(path, false, 100, false, false, true, OrthographicBackground.White, true);
            EditorPreferences.SaveTo(path, true, 150, true);
            EditorPreferences.LoadFrom(path);
            Assert.True(EditorPreferences.ActiveImperial);
            Assert.Equal(150, EditorPreferences.ActiveScale);
            Assert.False(EditorPreferences.ToolAutoMeasure);
            Assert.True(EditorPreferences.SphNoiseReduction);
            Assert.Equal(OrthographicBackground.White, EditorPreferences.OrthoBackground);
            Assert.True(EditorPreferences.ViewportShadowRemoval);
        });
    }

    /// <summary>
    /// The invariant culture fixes the decimal point. Metric prints three decimals in metres, and
    /// ToMetres returns its input unchanged. Imperial uses 0.3048 m per foot, so 3.048 m prints as
    /// 10.000 ft and 10 ft converts back to 3.048 m.
    /// </summary>
    [Fact]
    public void MeasuredLengthsFollowTheChosenUnit()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        WithPreferences(path =>
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                EditorPreferences.SaveTo(path, false, 100, false);
                Assert.Equal("1.500 m", EditorPreferences.MeasurementLength(1.5));
                Assert.Equal(10, EditorPreferences.ToMetres(10));
                EditorPreferences.SaveTo(path, true, 100, false);
                Assert.Equal("10.000 ft", EditorPreferences.MeasurementLength(3.048));
                Assert.Equal(3.048, EditorPreferences.ToMetres(10), 12);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        });
    }

    [Fact]
    public void ShortcutsMayUseOnlyLettersTheStockEditorLeavesFree()
    {
        foreach (KeyCode key in new[] { KeyCode.G, KeyCode.T, KeyCode.V, KeyCode.Y, KeyCode.B, KeyCode.Z })
            Assert.True(EditorShortcutBindings.Supported(key), key.ToString());
        foreach (KeyCode key in new[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Q, KeyCode.E, KeyCode.R, KeyCode.F, KeyCode.X, KeyCode.C, KeyCode.None, KeyCode.Alpha1, KeyCode.Space })
            Assert.False(EditorShortcutBindings.Supported(key), key.ToString());
    }

    /// <summary>
    /// A set needs exactly four slots. Unbound None slots may repeat, but a refused key or one key
    /// in two slots fails, and those two failures give different error texts.
    /// </summary>
    [Fact]
    public void BindingSetsWithATakenOrReservedKeyAreRefused()
    {
        Assert.True(EditorShortcutBindings.Validate(EditorShortcutBindings.Defaults(), out string error));
        Assert.True(EditorShortcutBindings.Validate(new[] { KeyCode.None, KeyCode.None, KeyCode.V, KeyCode.None }, out error));
        Assert.False(EditorShortcutBindings.Validate(new[] { KeyCode.W, KeyCode.T, KeyCode.V, KeyCode.Y }, out string reserved));
        Assert.False(EditorShortcutBindings.Validate(new[] { KeyCode.G, KeyCode.G, KeyCode.V, KeyCode.Y }, out string taken));
        Assert.NotEqual(reserved, taken);
        Assert.False(EditorShortcutBindings.Validate(null, out error));
        Assert.False(EditorShortcutBindings.Validate(new[] { KeyCode.G, KeyCode.T, KeyCode.V }, out error));
    }

    /// <summary>
    /// A missing file reads as the defaults. A second WriteTo replaces the first and leaves no
    /// other file beside it, and a rejected set throws ArgumentException without changing the file.
    /// The hand-written text shows the format: one "name = key" line each for move, rotate, place
    /// and root, lowercase letters accepted, and an empty value meaning unbound.
    /// </summary>
    [Fact]
    public void WrittenBindingsReadBackWithUnboundSlots()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string path = Path.Combine(folder, "PluginData", "shortcuts.cfg");
        try
        {
            Assert.Equal(EditorShortcutBindings.Defaults(), EditorShortcutBindings.ReadFrom(path));
            EditorShortcutBindings.WriteTo(path, new[] { KeyCode.H, KeyCode.None, KeyCode.V, KeyCode.Y });
            EditorShortcutBindings.WriteTo(path, new[] { KeyCode.B, KeyCode.None, KeyCode.N, KeyCode.M });
            Assert.Equal(new[] { KeyCode.B, KeyCode.None, KeyCode.N, KeyCode.M }, EditorShortcutBindings.ReadFrom(path));
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
            Assert.Throws<ArgumentException>(() => EditorShortcutBindings.WriteTo(path, new[] { KeyCode.B, KeyCode.B, KeyCode.N, KeyCode.M }));
            Assert.Equal(new[] { KeyCode.B, KeyCode.None, KeyCode.N, KeyCode.M }, EditorShortcutBindings.ReadFrom(path));

            File.WriteAllText(path, "move = h\nrotate = \nplace = v\nroot = y\n");
            Assert.Equal(new[] { KeyCode.H, KeyCode.None, KeyCode.V, KeyCode.Y }, EditorShortcutBindings.ReadFrom(path));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Unlike preferences, one bad line discards the whole file. A missing root line, the
    /// unreadable "Tee", the refused W and a repeated H each give the full default set.
    /// </summary>
    [Fact]
    public void ABrokenBindingsFileFallsBackToAllDefaults()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string path = Path.Combine(folder, "shortcuts.cfg");
        try
        {
            Directory.CreateDirectory(folder);
            foreach (string text in new[] { "move = H\nrotate = T\nplace = V\n", "move = H\nrotate = Tee\nplace = V\nroot = Y\n", "move = W\nrotate = T\nplace = V\nroot = Y\n", "move = H\nrotate = H\nplace = V\nroot = Y\n" })
            {
                File.WriteAllText(path, text);
                Assert.Equal(EditorShortcutBindings.Defaults(), EditorShortcutBindings.ReadFrom(path));
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Match returns the slot index of the pressed key, or -1 for None, an unbound key or a null
    /// set. ModeFor maps slots 0 to 3 to Move, Rotate, Place and Root, and throws for 4.
    /// </summary>
    [Fact]
    public void PressedKeySelectsTheToolOfItsSlot()
    {
        KeyCode[] keys = { KeyCode.G, KeyCode.None, KeyCode.V, KeyCode.Y };
        Assert.Equal(2, EditorShortcutBindings.Match(keys, KeyCode.V));
        Assert.Equal(-1, EditorShortcutBindings.Match(keys, KeyCode.None));
        Assert.Equal(-1, EditorShortcutBindings.Match(keys, KeyCode.T));
        Assert.Equal(-1, EditorShortcutBindings.Match(null, KeyCode.G));
        Assert.Equal(new[] { ConstructionMode.Move, ConstructionMode.Rotate, ConstructionMode.Place, ConstructionMode.Root },
            new[] { 0, 1, 2, 3 }.Select(EditorShortcutBindings.ModeFor).ToArray());
        Assert.Throws<ArgumentOutOfRangeException>(() => EditorShortcutBindings.ModeFor(4));
    }

    /// <summary>
    /// A shortcut fires only when the first flag is true and all five others are false; setting any
    /// one of the others blocks it.
    /// </summary>
    [Fact]
    public void ShortcutFiresOnlyInTheEditorWithNothingElseClaimingTheKey()
    {
        Assert.True(EditorShortcutBindings.CanActivate(true, false, false, false, false, false));
        Assert.False(EditorShortcutBindings.CanActivate(false, false, false, false, false, false));
        Assert.False(EditorShortcutBindings.CanActivate(true, true, false, false, false, false));
        Assert.False(EditorShortcutBindings.CanActivate(true, false, true, false, false, false));
        Assert.False(EditorShortcutBindings.CanActivate(true, false, false, true, false, false));
        Assert.False(EditorShortcutBindings.CanActivate(true, false, false, false, true, false));
        Assert.False(EditorShortcutBindings.CanActivate(true, false, false, false, false, true));
    }

    /// <summary>
    /// Reserves 17% of the width for the part list, capped at 300. 1920 gives 300 (17% would be
    /// 326.4), 1280 gives 217.6 and 1024 gives 174.08.
    /// </summary>
    static EditorDockRects Docks(float width, float height)
    {
        return EditorDockLayout.Calculate(width, height, Mathf.Min(300f, width * 0.17f), 28f, 0f, 360f, 28f, width, 0f, 28f);
    }

    /// <summary>
    /// On each screen the sidebar fits three buttons: a 6-pixel pad, plus two row pitches, plus one
    /// button. Its bottom stays on screen.
    /// </summary>
    [Fact]
    public void SidebarHoldsItsThreeButtonsOnScreen()
    {
        foreach (Vector2 screen in new[] { new Vector2(1920, 1080), new Vector2(1280, 720), new Vector2(1024, 600) })
        {
            EditorDockRects docks = Docks(screen.x, screen.y);
            Assert.True(docks.Sidebar.height >= 6f + 2f * EditorDockLayout.RowPitch + EditorDockLayout.ButtonSize, screen + " " + docks.Sidebar);
            Assert.True(docks.Sidebar.yMax <= screen.y, screen + " " + docks.Sidebar);
            Assert.Equal(Mathf.Min(300f, screen.x * 0.17f), docks.Sidebar.x);
            Assert.Equal(EditorDockLayout.BarWidth, docks.Sidebar.width);
        }
    }

    /// <summary>
    /// Host.Frame measures the live EditorPartList, here 320 wide. Destroying the list changes
    /// nothing until the next frame, so the width is taken once per frame. After that the 17%
    /// fallback applies: capped at 300 on the starting screen, and 1280 × 0.17 = 217.6 after the
    /// resize.
    /// </summary>
    [Fact]
    public void PlacementMeasuresThePartListOncePerFrameAndElseReserves17Percent()
    {
        try
        {
            Host.Reset();
            var list = new GameObject("parts");
            RectTransform grid = list.AddComponent<RectTransform>();
            grid.pivot = Vector2.zero;
            grid.sizeDelta = new Vector2(320f, 900f);
            list.AddComponent<EditorPartList>();
            Host.Frame();
            Assert.Equal(320f, EditorDockPlacement.Current(360f).Sidebar.x);
            UnityEngine.Object.DestroyImmediate(list);
            Assert.Equal(320f, EditorDockPlacement.Current(360f).Sidebar.x);
            Host.Frame();
            Assert.Equal(300f, EditorDockPlacement.Current(360f).Sidebar.x);
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed, 0);
            Host.Frame();
            Assert.Equal(217.6f, EditorDockPlacement.Current(360f).Sidebar.x, 3);
        }
        finally { Host.Reset(); }
    }

    /// <summary>
    /// Each non-finite argument is replaced by the value the second call passes explicitly (0, 28,
    /// 0 and 360), so both layouts come out the same.
    /// </summary>
    [Fact]
    public void NonFiniteMeasurementsFallBackToDefaults()
    {
        EditorDockRects fallback = EditorDockLayout.Calculate(1920, 1080, float.NaN, float.PositiveInfinity, float.NaN, float.NaN);
        EditorDockRects defaults = EditorDockLayout.Calculate(1920, 1080, 0f, 28f, 0f, 360f);
        Assert.Equal(defaults.Header, fallback.Header);
        Assert.Equal(defaults.Sidebar, fallback.Sidebar);
        Assert.Equal(defaults.Secondary, fallback.Secondary);
        Assert.Equal(new Rect(0f, 88f, 46f, 172f), defaults.Measurements);
    }

    /// <summary>
    /// When the tools edge at 500 lies past the sidebar, the header starts there and runs to the
    /// name field at 1500, a width of 1000. The secondary row sits directly below it at 4 + 30 =
    /// 34. With the tools edge at 100, the header starts at the sidebar's right side, 300 + 46 =
    /// 346, and runs to the screen edge: 1920 − 346 = 1574.
    /// </summary>
    [Fact]
    public void HeaderRunsFromTheSidebarOrToolsToTheNameFieldWithTheSecondaryRowBelow()
    {
        EditorDockRects past = EditorDockLayout.Calculate(1920, 1080, 300f, 40f, 500f, 360f, 40f, 1500f, 4f, 30f);
        Assert.Equal(new Rect(500f, 4f, 1000f, 30f), past.Header);
        Assert.Equal(new Rect(500f, 34f, 1000f, EditorDockLayout.HeaderHeight), past.Secondary);
        EditorDockRects beside = EditorDockLayout.Calculate(1920, 1080, 300f, 40f, 100f, 360f);
        Assert.Equal(new Rect(346f, 0f, 1574f, 40f), beside.Header);
    }

    /// <summary>
    /// Below 310 pixels the docks scale with screen height. At 155, half of 310, the measurements
    /// dock is 86, half of its 172, and the sidebar is 65.
    /// </summary>
    [Fact]
    public void DocksShrinkOnScreensShorterThan310Pixels()
    {
        EditorDockRects docks = EditorDockLayout.Calculate(800, 155, 0f, 28f, 0f, 360f);
        Assert.Equal(86f, docks.Measurements.height);
        Assert.Equal(65f, docks.Sidebar.height);
        Assert.Equal(172f, EditorDockLayout.Calculate(800, 310, 0f, 28f, 0f, 360f).Measurements.height);
    }

    /// <summary>
    /// Negative counts are treated as none and leave the bare 10, so three rows and one separator
    /// add 101.
    /// </summary>
    [Fact]
    public void MenuHeightCountsRowsAndSeparators()
    {
        Assert.Equal(111f, EditorDockLayout.MenuHeight(3, 1));
        Assert.Equal(10f, EditorDockLayout.MenuHeight(-2, -1));
    }

    /// <summary>
    /// At 620 the right-hand controls are packed leftward from the edge with gaps of 5, then 6, and
    /// Redo follows Undo after 4. At 155 the edge gap halves to 2.5, Undo becomes 15 by 30, and
    /// Redo still ends before HideUi starts.
    /// </summary>
    [Fact]
    public void SecondaryControlsNarrowBelow310PixelsFromBothEdges()
    {
        EditorSecondaryRects full = EditorDockLayout.SecondaryControls(620);
        Assert.Equal(new Rect(7f, 6f, 42f, 24f), full.Viewport);
        Assert.Equal(620f - 5f, full.MoveLimit.xMax);
        Assert.Equal(full.MoveLimit.x - 6f, full.AutoMeasure.xMax);
        Assert.Equal(full.AutoMeasure.x - 6f, full.HideUi.xMax);
        Assert.Equal(full.Undo.xMax + 4f, full.Redo.x);
        EditorSecondaryRects half = EditorDockLayout.SecondaryControls(155);
        Assert.Equal(15f, half.Undo.width);
        Assert.Equal(30f, half.Undo.height);
        Assert.Equal(155f - 2.5f, half.MoveLimit.xMax);
        Assert.True(half.Redo.xMax <= half.HideUi.x);
    }

    /// <summary>
    /// The sidebar column spans x 300 to 346. A toolbar starting at x 320 crosses it and reaches
    /// down to 40 + 50 = 90, so the top moves to 90. A toolbar starting at 346 only touches the
    /// column, and one ending at 20 lies above the top of 28, so both leave 28.
    /// </summary>
    [Fact]
    public void SidebarMovesBelowANativeToolbarOnlyWhenItOverlapsTheColumn()
    {
        Assert.Equal(90f, EditorDockLayout.AvoidNativeToolbar(300f, 46f, 28f, new Rect(320f, 40f, 100f, 50f)));
        Assert.Equal(28f, EditorDockLayout.AvoidNativeToolbar(300f, 46f, 28f, new Rect(346f, 40f, 100f, 50f)));
        Assert.Equal(28f, EditorDockLayout.AvoidNativeToolbar(300f, 46f, 28f, new Rect(320f, 0f, 100f, 20f)));
    }

    /// <summary>
    /// The tooltip starts 7 pixels right of the button and 7 below its top: 6 + 34 + 7 = 47 and 100
    /// + 7 = 107. Near the corner it is clamped two pixels inside: 1920 − 2 − 80 = 1838 and 1080 −
    /// 2 − 20 = 1058.
    /// </summary>
    [Fact]
    public void DockTooltipSitsRightOfItsButtonInsideTheScreen()
    {
        Assert.Equal(new Rect(47f, 107f, 80f, 20f), EditorDockLayout.Tooltip(new Rect(6f, 100f, 34f, 34f), 80f, 20f, 1920f, 1080f));
        Assert.Equal(new Rect(1838f, 1058f, 80f, 20f), EditorDockLayout.Tooltip(new Rect(1900f, 1070f, 34f, 34f), 80f, 20f, 1920f, 1080f));
    }

    /// <summary>
    /// The box adds 28 to the text width and is centred: (1920 − 228) / 2 = 846. Very wide text is
    /// capped 12 pixels from each edge, giving 1896, and 2-pixel text still gets a width of 64.
    /// </summary>
    [Fact]
    public void NoticeBoxIsCentredAndFitsItsText()
    {
        Assert.Equal(new Rect(846f, 80f, 228f, 30f), EditorNoticeLayout.Bounds(1920f, 80f, 200f, 10f));
        Assert.Equal(new Rect(12f, 80f, 1896f, 56f), EditorNoticeLayout.Bounds(1920f, 80f, 5000f, 40f));
        Assert.Equal(64f, EditorNoticeLayout.Bounds(1920f, 80f, 2f, 10f).width);
    }

    /// <summary>
    /// A NaN distance gives spacings of 1 and no coarse fade. Otherwise the fine spacing is 0.1
    /// times a power of two: 1.6 = 0.1 × 16 at distance 100, and 0.1 itself at 0.01. The coarse
    /// spacing is the next doubling.
    /// </summary>
    [Fact]
    public void GridSpacingDoublesWithDistanceAndFadesTheCoarseGrid()
    {
        ViewportGridMath.SpacingBlend(float.NaN, out float fine, out float coarse, out float opacity);
        Assert.Equal((1f, 1f, 0f), (fine, coarse, opacity));
        ViewportGridMath.SpacingBlend(100f, out fine, out coarse, out opacity);
        Assert.Equal(1.6f, fine, 5);
        Assert.Equal(3.2f, coarse, 5);
        Assert.InRange(opacity, 0.2f, 0.3f);
        ViewportGridMath.SpacingBlend(0.01f, out fine, out coarse, out opacity);
        Assert.Equal(0.1f, fine, 6);
        Assert.Equal(0.2f, coarse, 6);
    }

    /// <summary>
    /// Halfway between start 10 and end 20, the smoothstep 3t² − 2t³ at t = 0.5 gives 0.5. The
    /// opacity is 1 before start and 0 at end. NaN, negative values and a start past the end all
    /// give 0.
    /// </summary>
    [Fact]
    public void GridOpacityIsASmoothstepFromStartToEnd()
    {
        Assert.Equal(1f, ViewportGridMath.Opacity(5f, 10f, 20f));
        Assert.Equal(0.5f, ViewportGridMath.Opacity(15f, 10f, 20f), 6);
        Assert.Equal(0f, ViewportGridMath.Opacity(20f, 10f, 20f));
        Assert.Equal(0f, ViewportGridMath.Opacity(float.NaN, 10f, 20f));
        Assert.Equal(0f, ViewportGridMath.Opacity(-1f, 10f, 20f));
        Assert.Equal(0f, ViewportGridMath.Opacity(5f, 20f, 10f));
    }

    /// <summary>
    /// The limits widen just enough to take in the current value, and a NaN current value leaves
    /// them unchanged. Reversed or NaN limits throw ArgumentException.
    /// </summary>
    [Fact]
    public void CameraLimitsWidenToTakeInTheCurrentValue()
    {
        Assert.Equal(new Vector2(5f, 80f), EditorViewport.CameraLimitEnvelope(5f, 50f, 80f));
        Assert.Equal(new Vector2(2f, 50f), EditorViewport.CameraLimitEnvelope(5f, 50f, 2f));
        Assert.Equal(new Vector2(5f, 50f), EditorViewport.CameraLimitEnvelope(5f, 50f, float.NaN));
        Assert.Throws<ArgumentException>(() => EditorViewport.CameraLimitEnvelope(50f, 5f, 10f));
        Assert.Throws<ArgumentException>(() => EditorViewport.CameraLimitEnvelope(float.NaN, 5f, 10f));
    }

    /// <summary>
    /// These cases show the first flag must be set and the fifth clear. Then the third flag alone
    /// silences, as do the second and fourth together.
    /// </summary>
    [Fact]
    public void EditorAudioIsSilencedInTheViewportOrTheQuietHangar()
    {
        Assert.True(EditorViewport.ShouldSilence(true, false, true, false, false));
        Assert.True(EditorViewport.ShouldSilence(true, true, false, true, false));
        Assert.False(EditorViewport.ShouldSilence(true, false, false, true, false));
        Assert.False(EditorViewport.ShouldSilence(true, true, true, true, true));
        Assert.False(EditorViewport.ShouldSilence(false, true, true, true, false));
    }

    /// <summary>
    /// A press that starts inside a window on frame 1 blocks the world while held and on its
    /// release frame 3, and stops blocking on frame 4. Reset drops a press that is still in
    /// progress.
    /// </summary>
    [Fact]
    public void PressInsideAWindowBlocksTheWorldUntilItsReleaseFrame()
    {
        var gesture = new EditorUiPointerGesture();
        gesture.Sample(true, true, true, false, false, 1);
        gesture.Sample(false, false, true, false, false, 2);
        Assert.True(gesture.Blocked(2));
        gesture.Sample(false, false, false, false, false, 3);
        Assert.True(gesture.Blocked(3));
        Assert.False(gesture.Blocked(4));
        gesture.Sample(false, true, true, true, true, 5);
        Assert.False(gesture.Blocked(5));
        gesture.Sample(true, false, false, true, true, 6);
        gesture.Reset();
        Assert.False(gesture.Blocked(6));
    }

    /// <summary>
    /// A click counts only on its release frame, and only if it was quick and still. Released at
    /// 0.2 s after drifting (3, 4), a distance of 5, it counts on frame 3 but not on frame 4. A 0.3
    /// s hold does not count, nor does a press that strayed 7 pixels before coming back, and Reset
    /// drops a pending click.
    /// </summary>
    [Fact]
    public void ShortRightClickIsQuickAndStillOnlyOnItsReleaseFrame()
    {
        var click = new EditorShortRightClick();
        click.Sample(true, true, false, 0f, 10f, 10f, 1);
        click.Sample(false, true, false, 0.1f, 13f, 14f, 2);
        click.Sample(false, false, true, 0.2f, 13f, 14f, 3);
        Assert.True(click.Clicked(3));
        Assert.False(click.Clicked(4));

        click.Sample(true, true, false, 1f, 10f, 10f, 5);
        click.Sample(false, false, true, 1.3f, 10f, 10f, 6);
        Assert.False(click.Clicked(6));

        click.Sample(true, true, false, 2f, 10f, 10f, 7);
        click.Sample(false, true, false, 2.05f, 17f, 10f, 8);
        click.Sample(false, false, true, 2.1f, 10f, 10f, 9);
        Assert.False(click.Clicked(9));

        click.Sample(true, true, false, 3f, 10f, 10f, 10);
        click.Sample(false, false, true, 3.1f, 10f, 10f, 11);
        click.Reset();
        Assert.False(click.Clicked(11));
    }

    /// <summary>
    /// The third flag at the first sample of a press decides ownership. The press on frame 5 stays
    /// owned even though a second sample that frame clears the flag, and it is owned through
    /// release frame 7 only. A press unowned at frame 9 stays unowned when the flag rises on frame
    /// 10.
    /// </summary>
    [Fact]
    public void RightClickOwnershipIsDecidedWhenPressed()
    {
        var gesture = new EditorContextPointerGesture();
        gesture.Sample(true, true, true, 5);
        gesture.Sample(true, true, false, 5);
        gesture.Sample(false, true, false, 6);
        Assert.True(gesture.Owns(6));
        gesture.Sample(false, false, false, 7);
        Assert.True(gesture.Owns(7));
        Assert.False(gesture.Owns(8));
        gesture.Sample(true, true, false, 9);
        gesture.Sample(false, true, true, 10);
        Assert.False(gesture.Owns(10));
    }

    /// <summary>
    /// The 6-pixel track is centred vertically: 20 + (20 − 6) / 2 = 27. The disc is opaque at 16,
    /// lighter at 30, half transparent at 31 and clear at 31.5, and the third argument changes the
    /// colour.
    /// </summary>
    [Fact]
    public void SliderTrackIsCentredAndTheThumbIsAnEdgeSoftenedDisc()
    {
        Assert.Equal(new Rect(10f, 27f, 100f, 6f), SliderVisualMath.Track(new Rect(10f, 20f, 100f, 20f)));
        Color centre = SliderVisualMath.ThumbPixel(16f, 16f, false);
        Assert.Equal(1f, centre.a);
        Assert.Equal(new Color(0.49f, 0.55f, 0.64f, 1f), centre);
        Assert.Equal(new Color(0.64f, 0.70f, 0.78f, 1f), SliderVisualMath.ThumbPixel(16f, 30f, false));
        Assert.Equal(0.5f, SliderVisualMath.ThumbPixel(16f, 31f, false).a, 5);
        Assert.Equal(0f, SliderVisualMath.ThumbPixel(16f, 31.5f, false).a);
        Assert.NotEqual(centre, SliderVisualMath.ThumbPixel(16f, 16f, true));
    }

    /// <summary>
    /// The buttons keep a 14-pixel margin: No ends at 430 − 14, and its top is 122 − 14 − 28 = 80.
    /// Yes sits 8 pixels to the left of No, at 320 − 8 − 96 = 216.
    /// </summary>
    [Fact]
    public void ExitDialogPutsNoInTheCornerAndYesBesideIt()
    {
        Assert.Equal(122f, ExitDialogLayout.Height(10f));
        Assert.Equal(152f, ExitDialogLayout.Height(50f));
        Assert.Equal(new Rect(320f, 80f, 96f, 28f), ExitDialogLayout.No(430f, 122f));
        Assert.Equal(new Rect(216f, 80f, 96f, 28f), ExitDialogLayout.Yes(430f, 122f));
        Assert.NotEqual(ExitDialogLayout.Message(true), ExitDialogLayout.Message(false));
    }

    [Fact]
    public void LanguageListShowsNativeNamesAndEnglishForUnknownCodes()
    {
        Assert.Equal("한국어", SettingsWindow.LanguageName("ko"));
        Assert.Equal("Deutsch", SettingsWindow.LanguageName("de"));
        Assert.Equal("English", SettingsWindow.LanguageName("xx"));
        Assert.Equal("English", SettingsWindow.LanguageName(null));
    }

    /// <summary>
    /// Borderless FullScreenWindow is requested as Windowed, exclusive full screen passes through
    /// unchanged, and MaximizedWindow is refused.
    /// </summary>
    [Fact]
    public void BorderlessAndWindowedBothAskTheEngineForAWindow()
    {
        Assert.Equal(FullScreenMode.ExclusiveFullScreen, EditorSettingsWindow.DisplayRequestMode(FullScreenMode.ExclusiveFullScreen));
        Assert.Equal(FullScreenMode.Windowed, EditorSettingsWindow.DisplayRequestMode(FullScreenMode.FullScreenWindow));
        Assert.Equal(FullScreenMode.Windowed, EditorSettingsWindow.DisplayRequestMode(FullScreenMode.Windowed));
        Assert.Throws<ArgumentOutOfRangeException>(() => EditorSettingsWindow.DisplayRequestMode(FullScreenMode.MaximizedWindow));
    }
}
