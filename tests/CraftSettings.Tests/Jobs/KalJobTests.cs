/*
 * Drives the KAL-1000 controller through scripted game commands and checks what the screen and the
 * "craft" dump print afterwards. Each Run builds a fresh GameRun on the sample craft and disposes
 * it, so no state carries from one test to the next. Transport and Editor are the opening clicks
 * that every script starts with, and With appends the test's own commands. After cuts the combined
 * output down to what one command printed, so the assertions can target the first, second or third
 * craft dump in turn.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The KAL-1000 controller window on the sample craft (one hinge axis with keys 0, 0.5 = 45, 1 over 5 s; one engine
/// action at 0.5), driven from the start. Coordinates are those the start lays out at 1920x1080.
/// </summary>
public class KalJobTests
{
    /// <summary>
    /// Opens the controller window at its transport bar.
    /// </summary>
    static readonly string[] Transport = { "click KAL controller settings" };
    /// <summary>
    /// Also opens the key editor for tests that edit keys or tracks.
    /// </summary>
    static readonly string[] Editor = { "click KAL controller settings", "click Open editor" };

    static string[] With(string[] start, params string[] more)
    {
        // Concatenates without changing either input array.
        var all = new string[start.Length + more.Length];
        start.CopyTo(all, 0);
        more.CopyTo(all, start.Length);
        return all;
    }

    static string Run(params string[] commands)
    {
        using (var game = new GameRun()) return game.Run("Sample", commands);
    }

    // What the n-th (1-based) run of a command printed, up to the next command.
    static string After(string output, string command, int n = 1)
    {
        // Splitting on the echoed command line with both line endings makes parts[n] begin right
        // after the n-th run; a longer command that only starts with the same text is not matched.
        string[] parts = output.Split(new[] { "> " + command + "\n", "> " + command + "\r\n" }, StringSplitOptions.None);
        // parts[0] is everything before the first run, so the n-th run exists only when there are
        // more than n pieces.
        Assert.True(parts.Length > n, "no output of " + command + " #" + n);
        // The next "\n> " is the echo of the following command; if there is none, the rest of the
        // output belongs to this run.
        int end = parts[n].IndexOf("\n> ", StringComparison.Ordinal);
        return end < 0 ? parts[n] : parts[n].Substring(0, end);
    }

    [Fact]
    public void TheTransportPicksTheControllerAndSetsItsStateAndOrder()
    {
        string output = Run(With(Transport, "click #1  Hinge sequence ▴", "click #1  Hinge sequence", "click Enable controller",
            "click Priority 1 ▴", "click 3", "click Loop · Ping-pong ▴", "click Restart", "click Forward ▴", "click Reverse", "craft"));
        string craft = After(output, "craft");
        foreach (string line in new[] { "controllerEnabled = False", "priority = 3", "sequenceLoop = Restart", "sequenceDirection = Reverse" })
            Assert.Contains(line, craft);
    }

    [Fact]
    public void PlaybackRunsAtTheSetSpeedStopsAndTheRulerScrubs()
    {
        // Dragging the speed control 32 px left sets the speed to 49; the second "frames 30" after
        // Stop checks that the position stays put.
        string output = Run(With(Transport, "drag @1018,1000 @986,1000", "click Play", "frames 30", "click Stop", "craft", "frames 30", "craft",
            "click @670,1030", "craft"));
        Assert.Contains("sequencePlaySpeed = 49", After(output, "craft"));
        string stopped = Regex.Match(After(output, "craft"), @"sequencePosition = (\S+)").Groups[1].Value;
        // Parsed with the invariant culture so the decimal point is read the same under any system
        // locale.
        Assert.True(float.Parse(stopped, System.Globalization.CultureInfo.InvariantCulture) > 0.2f, stopped);
        Assert.Contains("sequencePosition = " + stopped, After(output, "craft", 2));
        // Clicking the ruler at x 670 puts the playhead at 2 s; stripping "\r" lets the trailing
        // "\n" pin the value to exactly 2.
        Assert.Contains("sequencePosition = 2\n", After(output, "craft", 3).Replace("\r", ""));
    }

    [Fact]
    public void TheSequenceLengthensKeepingKeySecondsAndRefusesShortening()
    {
        // The field at 1240,1031 holds the length; it goes 5 to 8, then a 3 is tried.
        string output = Run(With(Transport, "click @1240,1031", "key ctrl+a", "type 8", "key enter", "craft",
            "click @1240,1031", "key ctrl+a", "type 3", "key enter", "screen", "craft"));
        string craft = After(output, "craft");
        // Keys are stored as fractions of the length, so their seconds stay fixed: 2.5 s of 8 is
        // 0.3125 and 5 s is 0.625, a key at 1 with value 0 closes the new end, and the engine
        // action at 2.5 s also becomes 0.3125.
        foreach (string line in new[] { "sequenceLength = 8", "key = 0.3125 45", "key = 0.625 0", "key = 1 0", "time = 0.3125" })
            Assert.Contains(line, craft);
        Assert.Contains("To keep the existing keys, enter at least the current length.", After(output, "screen"));
        // The refused 3 leaves the second dump at length 8.
        Assert.Contains("sequenceLength = 8", After(output, "craft", 2));
    }

    [Fact]
    public void TheKeyEditorRenamesTheController()
    {
        string output = Run(With(Editor, "click Hinge sequence", "key ctrl+a", "type Arm swing", "key enter", "screen", "craft"));
        // The name edited in the key editor also shows in the transport's controller picker.
        Assert.Contains("\"#1  Arm swing ▴\"", After(output, "screen"));
        Assert.Contains("displayName = Arm swing", After(output, "craft"));
    }

    [Fact]
    public void AddKeyPutsAKeyAtThePlayheadOnTheCurve()
    {
        // The playhead at 2 s of 5 lies on the line from 0 to 45 at 2.5 s.
        string output = Run(With(Transport, "click @670,1030", "click Open editor", "click Add key", "craft"));
        // 2/5 = 0.4 and 45 × 2 / 2.5 = 36; the trailing space requires the value to be exactly 36.
        Assert.Contains("key = 0.4 36 ", After(output, "craft"));
    }

    [Fact]
    public void AKeyRowEditsTheKeysTimeAndValue()
    {
        string output = Run(With(Editor, "click 2.5", "key ctrl+a", "type 1.5", "click 45", "key ctrl+a", "type 20", "key enter", "craft"));
        string craft = After(output, "craft");
        // 1.5 s of 5 is 0.3, and the old key at 0.5 is moved rather than copied.
        Assert.Contains("key = 0.3 20 ", craft);
        Assert.DoesNotContain("key = 0.5 ", craft);
    }

    [Fact]
    public void ATimeDelayHoldsTheKeyAndItsLinksComeBackAfterSaveAndReload()
    {
        // 0.5 s on a 5 s sequence is 0.1 either side of the key at 0.5.
        string output = Run(With(Editor, "click @1162,628.8", "type 0.5", "key enter", "frames 20", "click File", "click Save",
            "load Sample", "click Open editor", "frames 10", "screen", "craft"));
        Assert.Contains("saves/default/Ships/VAB/Sample.craft", After(output, "load Sample").Replace('\\', '/'));
        string craft = After(output, "craft");
        foreach (string line in new[] { "key = 0.4 45 ", "key = 0.5 45 ", "key = 0.6 45 ", "CRAFTSETTINGS_DELAY_LINK", "origin = 0.5", "delay = 0.1", "child = 0.4", "child = 0.6" })
            Assert.Contains(line, craft);
        // Both child keys show a "Delay key" label in the reloaded editor.
        Assert.Equal(2, Regex.Matches(After(output, "screen"), "\"Delay key\"").Count);
    }

    [Fact]
    public void TheGraphDragsAKeyAndADoubleClickInsertsOne()
    {
        // The plot spans 0..5 s over x 699.3..1240 and -90..90 over y 460.8..304; the key at 2.5 s = 45 goes to about
        // 3 s = 60, then a double click on the curve at 4 s inserts a key there.
        string output = Run(With(Editor, "drag @969.6,343.2 @1023.7,330.1", "frames 20", "dclick @1131.9,356.3", "frames 20", "craft"));
        string craft = After(output, "craft");
        // The regexes allow trailing digits from pixel rounding.
        Assert.Matches(@"key = 0\.600\d* 60\.0\d* ", craft);
        Assert.Matches(@"key = 0\.800\d* 30\.0\d* ", craft);
        Assert.DoesNotContain("key = 0.5 ", craft);
    }

    [Fact]
    public void RemoveTakesOutAnAxisKeyAndAnActionKey()
    {
        string output = Run(With(Editor, "click Remove", "frames 20", "click Activate Engine", "frames 10", "click Remove", "frames 20", "craft"));
        string craft = After(output, "craft").Replace("\r", "");
        // After the middle key is removed, the axis keeps only its end keys; matching the tab
        // indentation and closing brace ensures nothing follows them.
        Assert.Contains("key = 0 0 0 0\n\t\t\t\t\tkey = 1 0 0 0\n\t\t\t\t}", craft);
        // The engine track's TIMES block is left empty.
        Assert.Contains("TIMES\n\t\t\t\t{\n\t\t\t\t}", craft);
    }

    [Fact]
    public void TheWaveformToolsFlipCopyPasteAndDistribute()
    {
        // Key 2 moved to 1 s makes the curve lopsided: 0, 0.2 = 45, 1.
        string output = Run(With(Editor, "click 2.5", "key ctrl+a", "type 1", "key enter", "frames 20",
            "click Flip horizontally", "frames 20", "craft", "click Copy", "click Flip vertically", "frames 20", "craft",
            "click Paste", "frames 20", "craft",
            "click Activate Engine", "frames 10", "click Remove", "frames 20", "click Distribute evenly", "key ctrl+a", "type 3", "key enter", "frames 20", "craft"));
        // Flipping horizontally maps time t to 1 − t, so 0.2 goes to 0.8 with 45 unchanged.
        Assert.Contains("key = 0.8 45 ", After(output, "craft"));
        // The vertical flip negates the values; Paste then brings back the copied 45.
        Assert.Contains("key = 0.8 -45 ", After(output, "craft", 2));
        Assert.Contains("key = 0.8 45 ", After(output, "craft", 3));
        string events = After(output, "craft", 4).Replace("\r", "");
        // Distributing three keys across the emptied action track places them at 0, 0.5 and 1.
        Assert.Contains("time = 0\n\t\t\t\t\ttime = 0.5\n\t\t\t\t\ttime = 1\n", events);
    }

    [Fact]
    public void AddActionGroupComesBackWithTheNewTrackSelected()
    {
        // The Actions screen is left by switching back to the parts panel, which returns to the
        // key editor.
        string output = Run(With(Editor, "click Add action group", "actions", "actions hinge.01_8 targetAngle", "panel parts", "frames 5", "screen", "craft"));
        Assert.Contains("screen Actions; controller \"Hinge sequence\"", After(output, "actions"));
        Assert.Contains("added axis targetAngle of hinge.01_8", After(output, "actions hinge.01_8 targetAngle"));
        string screen = After(output, "screen");
        Assert.Contains("\"KAL controller key editor\"", screen);
        // The new axis holds the hinge's angle 0 from 0 to 5 s: two keys, where the sample's axis has three.
        Assert.Equal(2, Regex.Matches(screen, "Button tip=\"G-11 Hinge\\\\nTarget angle\"").Count);
        Assert.Contains("\"Key 2\"", screen);
        Assert.DoesNotContain("\"Key 3\"", screen);
        // The new track is selected, so its Key 2 row shows and the sample axis's key field at 2.5
        // does not.
        Assert.DoesNotContain("TextField \"2.5\"", screen);
        // The added track is written to the craft with persistentId 108.
        Assert.Contains("persistentId = 108", After(output, "craft"));
    }
}
