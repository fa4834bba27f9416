/*
 * Drives the property editors end to end. Each test starts a GameRun and feeds it a script of
 * clicks, keys and typed text on the Sample craft, then checks the text output it returns. After
 * cuts out what one printing command (screen, craft, roster) wrote. Part narrows a craft print to
 * one part's block, and Files lists the backups or exports in the mod's SaveFile folders. Most
 * edit tests end with a save and reload or a craft print, so values are checked as written into
 * the craft, not as shown in a window.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The property windows run from the start on the sample craft: Edit ▸ Part properties picks a part with a left click,
// Edit ▸ Craft properties shows the craft and adjusts its mass, Edit ▸ Kerbal properties revives a kerbal.
public class PropertyJobTests
{
    /// <summary>
    /// Opens the part properties window and picks the fuel tank. Tests put it in front of their own
    /// steps with Concat, so every later command acts on the tank's window.
    /// </summary>
    static readonly string[] PickTank = { "click Edit", "click Part properties", "lclick fuelTank" };

    // The text a command printed (the n-th time that command ran).
    static string After(string output, string command, int n = 1)
    {
        // Every run of a command is echoed as a prompt line. Splitting on that line leaves the
        // text before the first run at index 0 and the text after the n-th run at index n. With n
        // = 2 at least three pieces are needed, and the assert reports a shortfall with a readable
        // message instead of an index exception.
        string[] parts = output.Split(new[] { "\n> " + command + "\n" }, StringSplitOptions.None);
        Assert.True(parts.Length > n, command + " ran fewer than " + n + " times");
        // Cutting at the next prompt drops the output of later commands, so the result holds only
        // this command's output.
        return parts[n].Split(new[] { "\n> " }, StringSplitOptions.None)[0];
    }

    // One part's block of a printed craft.
    static string Part(string craft, string id)
    {
        // The trailing newline makes the id match as a whole, so fuelTank_5 cannot match a longer
        // id that starts with the same text. The ordinal search ignores culture rules.
        int start = craft.IndexOf("\tpart = " + id + "\n", StringComparison.Ordinal);
        Assert.True(start >= 0, id + " not in the craft");
        // Searching from start + 1 skips the part's own header and finds the next part. When no
        // part follows, the block runs to the end of the print.
        int end = craft.IndexOf("\tpart = ", start + 1, StringComparison.Ordinal);
        return end < 0 ? craft.Substring(start) : craft.Substring(start, end - start);
    }

    static string[] Files(GameRun game, string folder)
    {
        string path = Path.Combine(game.Root, "GameData", "CraftHelper", "SaveFile", folder);
        // A missing folder gives an empty list, so the backup asserts fail as ordinary assertions
        // rather than with a directory exception.
        return Directory.Exists(path) ? Directory.GetFiles(path) : new string[0];
    }

    [Fact]
    public void BasicPropertiesChangeWithAndWithoutSymmetryRefuseANegativeForceAndComeBackAfterSaving()
    {
        using (var game = new GameRun())
        {
            // The script sets the fuel to 90, switches the engine off, and sets the decoupler
            // force to 50 and then to -5. It sets the hinge angle to 30, clicks Symmetry mode,
            // then sets the hinge speed to 45. Finally it closes the window, saves, and loads the
            // craft again before the last print.
            string output = game.Run("Sample", PickTank.Concat(new[] {
                "click @1016,325", "key ctrl+a", "type 90", "key enter",
                "click Change", "lclick liquidEngine2", "click Engine enabled",
                "click Change", "lclick Decoupler.1", "click 100", "key ctrl+a", "type 50", "key enter", "key ctrl+a", "type -5", "key enter", "screen",
                "click Change", "lclick hinge.01", "click @999,284", "key ctrl+a", "type 30", "key enter",
                "click Symmetry mode", "click @999,354", "key ctrl+a", "type 45", "key enter",
                "click ×", "click File", "click Save", "load Sample", "craft" }).ToArray());
            // The -5 entry is rejected with this message, and the saved value below stays at the
            // earlier 50.
            Assert.Contains("Enter an ejection force of 0 or more.", After(output, "screen"));
            string craft = After(output, "craft");
            Assert.Contains("name = LiquidFuel\n\t\tamount = 90\n\t\tmaxAmount = 180", Part(craft, "fuelTank_5"));
            Assert.Contains("name = ModuleEnginesFX\n\t\tisEnabled = False", Part(craft, "liquidEngine2_6"));
            Assert.Contains("engineEnabled = False", Part(craft, "liquidEngine2_6"));
            Assert.Contains("ejectionForcePercent = 50\n", Part(craft, "Decoupler.1_4"));
            // The angle set before the Symmetry mode click reached both hinges. The speed set
            // after it changed only the picked hinge _7, which leaves _8 at 90.
            Assert.Contains("targetAngle = 30\n", Part(craft, "hinge.01_7"));
            Assert.Contains("targetAngle = 30\n", Part(craft, "hinge.01_8"));
            Assert.Contains("traverseVelocity = 45\n", Part(craft, "hinge.01_7"));
            Assert.Contains("traverseVelocity = 90\n", Part(craft, "hinge.01_8"));
            // A copy of the craft whose name starts with this prefix must exist in Backup_Craft.
            Assert.Contains(Files(game, "Backup_Craft"), f => Path.GetFileName(f).StartsWith("Sample_BeforePartPropertyEdit_", StringComparison.Ordinal));
        }
    }

    [Fact]
    public void PickingPassesOverAClickOnAStockPartWindow()
    {
        using (var game = new GameRun())
        {
            // The left hinge's window covers the right half of the tank.
            string output = game.Run("Sample", "rclick hinge.01#2", "click Edit", "click Part properties", "click @968,600", "screen", "click @950,600", "screen");
            // Opening the hinge's own window before picking puts that window over part of the
            // tank. The first click lands on the window and picks nothing; the second lands on the
            // uncovered half of the tank and opens its properties.
            Assert.DoesNotContain("FL-T400 Fuel Tank", After(output, "screen"));
            Assert.Contains("Label \"FL-T400 Fuel Tank\"", After(output, "screen", 2));
        }
    }

    [Fact]
    public void ResetPutsThePartsOwnValuesBackOnItAndItsCounterparts()
    {
        using (var game = new GameRun())
        {
            // Three edits are each followed by Reset properties: the fuel amount, the hinge angle
            // (printed before and after its reset) and a value at @999,477 on the engine.
            string output = game.Run("Sample", PickTank.Concat(new[] {
                "click @1016,325", "key ctrl+a", "type 90", "key enter", "click Reset properties",
                "click Change", "lclick hinge.01", "click @999,284", "key ctrl+a", "type 30", "key enter", "craft", "click Reset properties", "craft",
                "click Change", "lclick liquidEngine2", "click @999,477", "key ctrl+a", "type 7", "key enter", "click Reset properties", "craft" }).ToArray());
            // Before the reset the counterpart _8 carries the new angle too, so the reset has a
            // change to undo on both hinges.
            Assert.Contains("targetAngle = 30\n", Part(After(output, "craft"), "hinge.01_8"));
            string craft = After(output, "craft", 2);
            // The tank is back at its full 180 from the 90 typed before the reset.
            Assert.Contains("name = LiquidFuel\n\t\tamount = 180\n", Part(craft, "fuelTank_5"));
            Assert.Contains("targetAngle = 0\n", Part(craft, "hinge.01_7"));
            Assert.Contains("targetAngle = 0\n", Part(craft, "hinge.01_8"));
            // All five gimbal ranges must be back at 3 after the engine reset, whichever of them
            // the typed 7 changed.
            foreach (string range in new[] { "gimbalRange", "gimbalRangeXP", "gimbalRangeXN", "gimbalRangeYP", "gimbalRangeYN" })
                Assert.Contains("name = " + range + "\n\t\t\t\tvalue = 3\n", Part(After(output, "craft", 3), "liquidEngine2_6"));
        }
    }

    [Fact]
    public void AnAddedResourceIsAddedEditedAndRemoved()
    {
        using (var game = new GameRun())
        {
            // The resource is added with its default amounts. The field at @955,285 then gets 200
            // and the field at @955,320 gets 150, with the click on the second field committing
            // the first. Remove then drops the resource.
            string output = game.Run("Sample", PickTank.Concat(new[] {
                "click Add resources", "click Add resource ▾", "click Monopropellant", "craft",
                "click @955,285", "key ctrl+a", "type 200", "click @955,320", "key ctrl+a", "type 150", "key enter", "craft",
                "click Remove", "craft" }).ToArray());
            Assert.Contains("name = MonoPropellant\n\t\tamount = 100\n\t\tmaxAmount = 100", Part(After(output, "craft"), "fuelTank_5"));
            // The 200 went to the maximum and the 150 to the amount.
            Assert.Contains("name = MonoPropellant\n\t\tamount = 150\n\t\tmaxAmount = 200", Part(After(output, "craft", 2), "fuelTank_5"));
            Assert.DoesNotContain("MonoPropellant", Part(After(output, "craft", 3), "fuelTank_5"));
        }
    }

    [Fact]
    public void CraftTextIsAppliedWithUndoAndRedoAndAProtectedFieldIsRefused()
    {
        using (var game = new GameRun())
        {
            // Clicks into the text at @800,396, goes to the end of the line and deletes five
            // characters, the length of False, before typing True.
            string[] rigid = { "click @800,396", "key end", "key backspace", "key backspace", "key backspace", "key backspace", "key backspace", "type True" };
            // Appending a 9 to the line at @800,226 and applying must fail as a whole. Close and
            // Refresh then load fresh text before the rigidAttachment edit. That edit is applied,
            // confirmed with Yes, and then undone and redone from the main bar.
            string output = game.Run("Sample", PickTank.Concat(new[] { "click Edit part", "click @800,226", "key end", "type 9", "click Apply", "screen", "click Close", "click Refresh" })
                .Concat(rigid).Concat(new[] { "click @710,525", "screen", "click @740,525", "screen", "click Apply", "click Yes", "craft",
                "click ×", "click Undo", "craft", "click Redo", "craft" }).ToArray());
            // The first screen shows the whole apply refused, and the log names persistentId as
            // the field that stopped it.
            Assert.Contains("\"An error occurred, so nothing was applied.\"", After(output, "screen"));
            Assert.Contains("Protected part field: persistentId", output);
            // Screen dumps show the text escaped, so tabs and newlines appear as backslash
            // sequences. These two screens show the line before and after the typed change.
            Assert.Contains("\\trigidAttachment = False\\n", After(output, "screen", 2));
            Assert.Contains("\\trigidAttachment = True\\n", After(output, "screen", 3));
            Assert.Contains("\trigidAttachment = True\n", Part(After(output, "craft"), "fuelTank_5"));
            // persistentId keeps its value, so nothing from the refused apply stuck.
            Assert.Contains("\tpersistentId = 105\n", Part(After(output, "craft"), "fuelTank_5"));
            Assert.Contains("\trigidAttachment = False\n", Part(After(output, "craft", 2), "fuelTank_5"));
            Assert.Contains("\trigidAttachment = True\n", Part(After(output, "craft", 3), "fuelTank_5"));
            Assert.Contains(Files(game, "Backup_Craft"), f => Path.GetFileName(f).StartsWith("Sample_BeforeCraftTextEdit_", StringComparison.Ordinal));
        }
    }

    [Fact]
    public void CraftPropertiesShowTheCraftAndExportThreePngs()
    {
        using (var game = new GameRun())
        {
            string output = game.Run("Sample", "click Edit", "click Craft properties", "frames 60", "screen", "click Export PNG", "click Open backup folder");
            string screen = After(output, "screen");
            // Each label text is checked on its own. The masses agree: 2.870 t dry plus 2.040 t of
            // resources is the 4.910 t total.
            foreach (string row in new[] { "Height: ", "5.781 m", "Width: ", "1.930 m", "Length: ", "1.538 m", "Total mass:", "4.910 t", "Dry mass:", "2.870 t", "Resource mass:", "2.040 t", "Parts: ", "9" })
                Assert.Contains("Label \"" + row + "\"", screen);
            string[] pngs = Files(game, "Image");
            // Only the text after the last underscore of each file name is compared, sorted, so
            // the name prefix and the order in which the files were written don't matter.
            Assert.Equal(new[] { "Front", "Side", "Top" }, pngs.Select(f => Path.GetFileNameWithoutExtension(f).Split('_').Last()).OrderBy(s => s));
            foreach (string png in pngs)
            {
                byte[] head = File.ReadAllBytes(png).Take(16).ToArray();
                // Each export must start with this fixed 16-byte sequence, checked byte by byte.
                Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }, head);
            }
            // The folder opened is Backup_Craft, not the Image folder the exports went to.
            Assert.Contains("desktop: opened folder " + Path.Combine(game.Root, "GameData", "CraftHelper", "SaveFile", "Backup_Craft"), output);
        }
    }

    [Fact]
    public void TargetMassIsReachedWithXenonGasAndResetAndARemovalLeavesNoPartBelowNone()
    {
        using (var game = new GameRun())
        {
            // Opens craft properties, focuses the field at @846,681 and selects its text, so the
            // next typed value replaces it. The same steps are reused for the second opening.
            string[] open = { "click Edit", "click Craft properties", "frames 60", "click @846,681", "key ctrl+a" };
            // The craft is raised to 6 t and then reset. One XenonGas resource is added to the
            // tank by hand, and the target is set to 4.91 t, the sample's own total, so xenon must
            // be taken off again.
            string output = game.Run("Sample", open.Concat(new[] { "type 6", "click Apply", "screen", "craft", "click Reset", "screen", "craft", "click ×" })
                .Concat(PickTank).Concat(new[] { "click Add resources", "click Add resource ▾", "click Xenon Gas", "click ×" })
                .Concat(open).Concat(new[] { "type 4.91", "click Apply", "craft" }).ToArray());
            Assert.Contains("Label \"6.000 t\"", After(output, "screen"));
            Assert.Contains("XenonGas adjusted: 6.000 t. Save the craft.", After(output, "screen"));
            // The added 1.090 t (6 - 4.910) comes as one XenonGas entry per part: 9 entries for
            // the 9 parts.
            Assert.Equal(9, After(output, "craft").Split('\n').Count(l => l == "\t\tname = XenonGas"));
            // After the reset the total is back at 4.910 t, and the craft print below holds none
            // of the added entries.
            Assert.Contains("Label \"4.910 t\"", After(output, "screen", 2));
            Assert.DoesNotContain("XenonGas", After(output, "craft", 2));
            string removed = After(output, "craft", 3);
            // After reaching 4.91 t only one XenonGas entry is left and no amount went below zero.
            Assert.Equal(1, removed.Split('\n').Count(l => l == "\t\tname = XenonGas"));
            Assert.DoesNotContain("amount = -", removed);
            // Each Apply writes its own backup first, which gives two, and the reset writes one
            // more.
            Assert.Equal(2, Files(game, "Backup_Craft").Count(f => Path.GetFileName(f).StartsWith("Sample_BeforeMassChange_", StringComparison.Ordinal)));
            Assert.Single(Files(game, "Backup_Craft"), f => Path.GetFileName(f).StartsWith("Sample_BeforeMassReset_", StringComparison.Ordinal));
        }
    }

    [Fact]
    public void AKilledKerbalIsRevivedAfterABackupOnTheDesktop()
    {
        using (var game = new GameRun())
        {
            string home = Path.Combine(game.Root, "home"), desktop = Path.Combine(home, "Desktop");
            // HOME and the desktop variable point inside the test folder, so the desktop backup
            // checked below is written there.
            game.Environment["HOME"] = home;
            game.Environment["XDG_DESKTOP_DIR"] = desktop;
            // A run with no craft comes before the save file is read and edited.
            game.Run(null);
            string save = Path.Combine(game.Root, "saves", "default", "persistent.sfs");
            string text = File.ReadAllText(save);
            int bill = text.IndexOf("name = Bill Kerman", StringComparison.Ordinal);
            // Searching from Bill's name finds the first Available state after it, and the splice
            // below turns that state into Dead.
            int state = text.IndexOf("state = Available", bill, StringComparison.Ordinal);
            File.WriteAllText(save, text.Substring(0, state) + "state = Dead" + text.Substring(state + "state = Available".Length));

            // The roster is printed before and after the revive, and the screens show the Kerbal
            // window before and after it.
            string output = game.Run("Sample", "roster", "click Edit", "click Kerbal properties", "screen", "click Revive", "screen", "roster");
            Assert.Contains("Bill Kerman: Dead (Crew)", After(output, "roster"));
            Assert.Contains("Label \"Bill Kerman\"", After(output, "screen"));
            Assert.Contains("Label \"No Kerbals are KIA.\"", After(output, "screen", 2));
            Assert.Contains("Label \"The Kerbal has been revived.\"", After(output, "screen", 2));
            Assert.Contains("Bill Kerman: Available (Crew)", After(output, "roster", 2));
            // Single asserts that the revive wrote exactly one file into BackUpKSP on the desktop.
            string backup = Directory.GetFiles(Path.Combine(desktop, "BackUpKSP")).Single();
            Assert.StartsWith("BeforeKerbalRevive_", Path.GetFileName(backup));
            // Carriage returns are dropped so the match does not depend on line endings. The
            // backup must still hold Bill's Dead state from before the revive.
            Assert.Contains("name = Bill Kerman\n\t\t\ttype = Crew\n\t\t\ttrait = Engineer\n\t\t\tsuit = Default\n\t\t\tstate = Dead", File.ReadAllText(backup).Replace("\r", ""));
        }
    }
}
