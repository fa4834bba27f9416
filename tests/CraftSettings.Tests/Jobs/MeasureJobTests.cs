/*
 * Checks the measuring tools end to end: distances, angles, circles, colours, pin removal and
 * restore, deletion, saving, and refusal messages. Length is the shared opening that places a
 * two-pin length measurement between fuelTank and liquidEngine2. Screens pulls out each "screen"
 * dump in order, Count counts literal occurrences, and Run flattens several step arrays into one
 * script. Most tests compare the printed labels with the numbers written to the craft dump.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The measuring tools run from the start on the sample craft: the measuring dock starts a tool, the pins are dropped
// on parts, a right-click on a pin opens its properties popup, and the labels, messages and craft show the results.
public class MeasureJobTests
{
    static readonly string[] Length = { "click Measure length", "drop fuelTank", "drop liquidEngine2" };

    // What each `screen` printed, in order.
    static string[] Screens(string output)
    {
        // Skip(1) drops the text before the first screen, and each piece is cut at the next
        // command echo.
        return output.Split(new[] { "> screen" }, StringSplitOptions.None).Skip(1).Select(s => s.Split(new[] { "\n> " }, StringSplitOptions.None)[0]).ToArray();
    }

    /// <summary>
    /// Regex.Escape makes the word match literally, so "." and "\n" in it are not treated as
    /// patterns.
    /// </summary>
    static int Count(string text, string word) { return Regex.Matches(text, Regex.Escape(word)).Count; }

    static string Run(GameRun game, string craft, params string[][] steps) { return game.Run(craft, steps.SelectMany(s => s).ToArray()); }

    [Fact]
    public void LengthShowsTheDistanceBetweenTwoPinsInMetresAndFeet()
    {
        using (var game = new GameRun())
        {
            string output = Run(game, "Sample", Length, new[] { "screen", "click Settings", "click m/t  ▼", "click ft/lb", "click Apply", "click Close", "screen", "craft" });
            string[] screens = Screens(output);
            Assert.Contains("Box \"1.660 m\"", screens[0]);
            // 1.660 m is 5.447 ft after switching the units to ft/lb.
            Assert.Contains("Box \"5.447 ft\"", screens[1]);
            Assert.Contains("part = CraftSettingsRulerMarker_10", output);
            // The pins are written as parts, here marker _10, surface-attached to liquidEngine2_6.
            Assert.Contains("srfN = srfAttach,liquidEngine2_6", output);
        }
    }

    [Fact]
    public void ShiftHeldWhilePlacingPutsTheEndPinOnAnAxisFromTheFirst()
    {
        using (var game = new GameRun())
        {
            // Dragging with shift held keeps the end pin on an axis from the first pin.
            string output = game.Run("Sample", "click Measure length", "drop fuelTank", "drag shift @960,637 @960,660", "screen", "craft");
            Assert.Contains("Box \"1.854 m\"", Screens(output)[0]);
            // The saved pin position has x exactly 0, on the axis.
            Assert.Contains("pos = 0,11.4086838,-0.638439834", output);
        }
    }

    [Fact]
    public void PinsHoldTheSymmetryAtOneWhilePlacedOrHeldAndGiveItBack()
    {
        using (var game = new GameRun())
        {
            string output = Run(game, "Sample", new[] { "key x", "key x", "editor", "click Measure length", "editor" }, Length, new[] { "editor", "lclick CraftSettingsRulerMarker_11", "editor" });
            // Two x presses set symmetry 3; starting a tool drops it to 1, it comes back to 3 once
            // placing ends, and holding a pin drops it to 1 again.
            Assert.Equal(new[] { "3", "1", "3", "1" }, Regex.Matches(output, @"symmetry (\d)").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Contains("over CraftSettingsRulerMarker_11", output);
        }
    }

    [Fact]
    public void AngleShowsTheExteriorAndInteriorAngleAtTheSecondPin()
    {
        using (var game = new GameRun())
        {
            string output = game.Run("Sample", "click Measure angle", "drop hinge.01#1", "drop liquidEngine2", "drop mk1pod.v2", "screen");
            // The two angles add up to 180°: 156.77 + 23.23.
            Assert.Contains("Box \"Exterior: 156.77°\\nInterior: 23.23°\"", Screens(output)[0]);
        }
    }

    [Fact]
    public void CircleTakesADiameterAnEllipseAndASection()
    {
        using (var game = new GameRun())
        {
            // The 2 field is the diameter; 1150,805 is the minor-axis field after choosing
            // Ellipse.
            string output = game.Run("Sample", "click Measure circle", "drop fuelTank", "rclick CraftSettingsRulerMarker_10", "screen",
                "click 2", "key ctrl+a", "type 3", "key enter", "click Ellipse", "click @1150,805", "key ctrl+a", "type 1.5", "key enter",
                "click Add section", "screen", "craft");
            string[] screens = Screens(output);
            Assert.Contains("Label \"Circle properties\"", screens[0]);
            // A diameter of 2 gives 2π × 1 = 6.283 m.
            Assert.Contains("Label \"6.283 m\"", screens[0]);
            // With semi-axes 1.5 and 0.75, Ramanujan's approximation π(3(a+b) − √((3a+b)(a+3b))) =
            // π(6.75 − 4.437) gives 7.266 m.
            foreach (string word in new[] { "TextField \"3\"", "TextField \"1.5\"", "Label \"7.266 m\"", "Label \"Height\"", "Label \"1.000 m\"", "Box \"Major axis 3.000 m\"", "Box \"Minor axis 1.500 m\"", "Box \"Height 1.000 m\"" })
                Assert.Contains(word, screens[1]);
            Assert.Equal(18, Count(output, "tool = 3"));
            // A minor axis of 1.5 is stored as radius 0.75.
            Assert.Equal(18, Count(output, "circleRadiusY = 0.75"));
            // The trailing "\n" pins the height to exactly 1.
            Assert.Equal(9, Count(output, "circleHeight = 1\n"));
        }
    }

    [Fact]
    public void AddPinContinuesTheLengthFromAPlacedPin()
    {
        using (var game = new GameRun())
        {
            string output = Run(game, "Sample", Length, new[] { "rclick CraftSettingsRulerMarker_11", "click Add pin", "drop mk1pod.v2", "screen", "craft" });
            string screen = Screens(output)[0];
            Assert.Contains("Box \"1.660 m\"", screen);
            // The added pin starts a second length, 3.402 m, while the first 1.660 m stays.
            Assert.Contains("Box \"3.402 m\"", screen);
            // The lazy match takes the first markerId after marker _11's part entry.
            string from = Regex.Match(output, @"part = CraftSettingsRulerMarker_11[\s\S]*?markerId = (\w+)").Groups[1].Value;
            // The new pin is an endpoint-2 length pin whose fromMarkerId is that id.
            Assert.Matches(@"endpoint = 2\s+tool = 0[\s\S]*?fromMarkerId = " + from, output);
        }
    }

    [Fact]
    public void RecolourSetsTheColourOfTheWholeMeasurement()
    {
        using (var game = new GameRun())
        {
            // The first click picks a point in the colour popup, the second confirms it.
            string output = Run(game, "Sample", Length, new[] { "rclick CraftSettingsRulerMarker_11", "click @1232,723", "click @1040,755", "screen", "craft" });
            Assert.Contains("Label \"210\"", Screens(output)[0]);
            Assert.Equal(2, Count(output, "customColorEnabled = True"));
            // Both pins of the measurement carry the same colour.
            Assert.Equal(2, Count(output, "customColor = 0.220000029,1,0.8220011"));
        }
    }

    [Fact]
    public void RemoveAllPinsAndRestoreThem()
    {
        using (var game = new GameRun())
        {
            string output = Run(game, "Sample", Length, new[] { "click Remove all pins", "screen", "craft", "click Restore pins", "screen", "craft" });
            // crafts[1] and crafts[2] are the dumps before and after the restore.
            string[] screens = Screens(output), crafts = output.Split(new[] { "> craft" }, StringSplitOptions.None);
            Assert.Contains("Box \"2 pins removed. Restore pins brings them back.\"", screens[0]);
            Assert.Contains("tip=\"Restore pins\"", screens[0]);
            // After removal, no pin part is left in the craft.
            Assert.DoesNotContain("CraftSettingsRulerMarker", crafts[1]);
            Assert.Contains("Box \"1.660 m\"", screens[1]);
            Assert.Equal(2, Count(crafts[2], "part = CraftSettingsRulerMarker_"));
        }
    }

    [Fact]
    public void DeletingOnePinDeletesItsMeasurementOnly()
    {
        using (var game = new GameRun())
        {
            string output = Run(game, "Sample", Length, new[] { "click Measure angle", "drop hinge.01#1", "drop liquidEngine2", "drop mk1pod.v2",
                "select CraftSettingsRulerMarker_11", "delete held", "screen", "craft" });
            // Deleting marker _11 drops its length measurement, and its partner _10 leaves the
            // craft with it.
            Assert.Contains("deleted CraftSettingsRulerMarker_11 \"Ruler marker\"; 12 parts", output);
            Assert.DoesNotContain("1.660 m", Screens(output)[0]);
            // The angle measurement on the other pins survives.
            Assert.Contains("Interior: 23.23°", Screens(output)[0]);
            Assert.DoesNotContain("part = CraftSettingsRulerMarker_10", output);
        }
    }

    [Fact]
    public void SavedPinsComeBackWithTheCraft()
    {
        using (var game = new GameRun())
        {
            Run(game, "Sample", Length, new[] { "click File", "click Save" });
            string output = game.Run("Sample", "screen", "craft");
            // The saved craft reloads from the run's root with 11 parts, the two pins included.
            Assert.Contains("(11 parts) from " + game.Root, output);
            Assert.Contains("Box \"1.660 m\"", Screens(output)[0]);
            Assert.Equal(2, Count(output, "name = ModuleCraftRulerMarker"));
        }
    }

    [Fact]
    public void ToolsRefuseWithoutACraftOrWithAPartHeld()
    {
        using (var game = new GameRun())
        {
            // A null craft starts with nothing loaded.
            Assert.Contains("Box \"Load a craft first.\"", Screens(game.Run(null, "click Measure length", "screen"))[0]);
            string held = game.Run("Sample", "pick fuelTank", "click Measure circle", "screen", "click Remove all pins", "screen");
            Assert.Contains("Box \"Put down the part you are holding first.\"", Screens(held)[0]);
            // Remove all pins gives its own refusal while the part is held.
            Assert.Contains("Box \"Finish placing pins or put down the part you are holding.\"", Screens(held)[1]);
        }
    }
}
