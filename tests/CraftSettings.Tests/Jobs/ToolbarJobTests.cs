/*
 * Drives the game through GameRun with scripted command lists and checks the printed output and
 * the files written, covering the toolbar's save, folder shortcuts, quit prompt, help topics, undo
 * and redo, hidden UI, history cards and part connection modes. Run takes the craft to load first
 * (null runs with none) and returns one string in which each command's text follows a "\n> "
 * separator. Outputs cuts that string into per-command chunks, After picks the n-th chunk that
 * begins with a command, and PartLines lifts one part's top-level lines out of a printed craft.
 * Runs inside one using block share game.Root, so a later run sees the files an earlier run wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ToolbarJobTests
{
    // The text each command printed, in order ("> verb" starts one).
    static string[] Outputs(string output) { return output.Split(new[] { "\n> " }, StringSplitOptions.None); }

    /// <summary>
    /// Splitting on "\n&gt; " leaves each chunk starting with its own command text, so a prefix
    /// match finds it. Being a prefix match, "screen" would also match a "screen all" chunk. nth
    /// counts from 1, and ElementAt throws when fewer chunks match, which fails the test.
    /// </summary>
    static string After(string output, string command, int nth = 1)
    {
        return Outputs(output).Where(o => o.StartsWith(command, StringComparison.Ordinal)).ElementAt(nth - 1);
    }

    // The part's own lines (one tab deep) in the craft a `craft` command printed.
    static string[] PartLines(string craft, string part)
    {
        // Carriage returns are dropped so that lines compare exactly whichever line ending the
        // craft text uses.
        string[] lines = craft.Replace("\r", "").Split('\n');
        // The header must equal the whole line, so asking for fuelTank_5 never lands on
        // fuelTank_50.
        int start = Array.IndexOf(lines, "\tpart = " + part);
        Assert.True(start >= 0, part + " not in the craft");
        // TakeWhile keeps the header (index 0) and every line up to the next part header. The
        // Where then keeps only lines with exactly one leading tab, which drops nested node
        // contents.
        return lines.Skip(start).TakeWhile((l, i) => i == 0 || !l.StartsWith("\tpart = ", StringComparison.Ordinal))
            .Where(l => l.StartsWith("\t", StringComparison.Ordinal) && !l.StartsWith("\t\t", StringComparison.Ordinal)).ToArray();
    }

    [Fact]
    public void SaveWritesTheCraftAndIsRefusedWithoutParts()
    {
        using (var game = new GameRun())
        {
            game.Run("Sample", "click File", "click Save");
            string saved = Path.Combine(game.Root, "saves", "default", "Ships", "VAB", "Sample.craft");
            // The saved craft must hold 9 PART nodes. That is the sample's part count, the same
            // baseline the undo test starts from.
            Assert.Equal(9, File.ReadAllLines(saved).Count(l => l == "PART"));
            // The file is deleted here so the check below proves that the partless save wrote
            // nothing.
            File.Delete(saved);
            // A null craft means nothing is loaded, so Save must refuse and the screen dump must
            // show the refusal box.
            string output = game.Run(null, "click File", "click Save", "screen");
            Assert.Contains("Box \"Load a craft first.\"", After(output, "screen"));
            Assert.False(File.Exists(saved));
        }
    }

    [Fact]
    public void EachFolderEntryOpensItsFolder()
    {
        using (var game = new GameRun())
        {
            // Each menu entry maps to its expected folder relative to the game root. The empty
            // string stands for the root itself.
            var entries = new Dictionary<string, string> {
                { "Open game folder", "" }, { "Open SPH folder", "saves/default/Ships/SPH" }, { "Open VAB folder", "saves/default/Ships/VAB" },
                { "Open mods folder", "GameData" }, { "Open flags folder", "GameData/Squad/Flags" }, { "Open backup folder", "GameData/CraftHelper/SaveFile" } };
            // The commands alternate File and entry clicks, so every entry is clicked from a
            // freshly opened File menu.
            string output = game.Run("Sample", entries.Keys.SelectMany(e => new[] { "click File", "click " + e }).ToArray());
            foreach (var entry in entries)
            {
                // Single also checks that the click opened exactly one folder.
                string opened = After(output, "click " + entry.Key).Split('\n').Single(l => l.StartsWith("desktop: opened folder ", StringComparison.Ordinal));
                // Substring(23) skips the 23 characters of "desktop: opened folder ". Trailing
                // slashes are trimmed on both sides so that the root entry compares equal with or
                // without a separator.
                Assert.Equal(Path.GetFullPath(Path.Combine(game.Root, entry.Value)).TrimEnd('/'), opened.Substring(23).Trim().TrimEnd('/'));
            }
            Assert.DoesNotContain("error", output);
        }
    }

    [Fact]
    public void QuitSavesOnYesQuitsOnNoAndEscCloses()
    {
        using (var game = new GameRun())
        {
            string saved = Path.Combine(game.Root, "saves", "default", "Ships", "VAB", "Sample.craft");
            // Quit shows a prompt, Esc closes it, then Quit again and No. The final screen command
            // comes after the game should have stopped.
            string output = game.Run("Sample", "click File", "click Quit", "screen", "key esc", "screen", "click File", "click Quit", "click No", "screen");
            Assert.Contains("\"Save the current craft and quit?\"", After(output, "screen"));
            // The second screen dump, taken after Esc, must no longer carry the prompt.
            Assert.DoesNotContain("Save the current craft", After(output, "screen", 2));
            Assert.Contains("quit (Application.Quit)", After(output, "click No"));
            // The script holds three screen commands. Only two printing shows that the run ended
            // at No, before the last one.
            Assert.Equal(2, Outputs(output).Count(o => o.StartsWith("screen", StringComparison.Ordinal)));
            // No must quit without writing the craft.
            Assert.False(File.Exists(saved));
            // A second run on the same root answers Yes, which must both quit and save the
            // nine-part craft.
            output = game.Run("Sample", "click File", "click Quit", "click Yes", "screen");
            Assert.Contains("quit (Application.Quit)", output);
            Assert.Equal(9, File.ReadAllLines(saved).Count(l => l == "PART"));
        }
    }

    [Fact]
    public void HelpShowsEachTopic()
    {
        // These are the topic labels as the help window lists them, in click order.
        string[] topics = { "Basics", "Measuring", "Images/3D", "3D cut", "Part properties", "KAL editor", "Save & share", "License" };
        using (var game = new GameRun())
        {
            // Help opens once, then each topic is clicked and followed by its own screen dump, so
            // dump i+1 belongs to topics[i].
            string output = game.Run("Sample", new[] { "click Help" }.Concat(topics.SelectMany(t => new[] { "click " + t, "screen" })).ToArray());
            for (int i = 0; i < topics.Length; i++)
            {
                // The help body starts at the first line beginning with "  ScrollView [606".
                // help[1] must be the topic's title label and help[2] any further label.
                string[] help = After(output, "screen", i + 1).Split('\n').SkipWhile(l => !l.StartsWith("  ScrollView [606", StringComparison.Ordinal)).ToArray();
                Assert.StartsWith("  Label \"" + topics[i] + "\"", help[1]);
                Assert.StartsWith("  Label \"", help[2]);
            }
        }
    }

    [Fact]
    public void UndoTwiceAndRedoOnceAfterTwoEdits()
    {
        using (var game = new GameRun())
        {
            // Two placements take the craft from 9 to 10 to 11 parts. Undo twice goes back to 10
            // and then 9, and Redo returns to 10.
            string output = game.Run("Sample", "pick fuelTank", "drop root", "pick parachuteSingle", "drop root", "craft",
                "click Undo", "craft", "click Undo", "craft", "click Redo", "craft");
            // This counts the part headers in each of the four craft dumps.
            int[] parts = Enumerable.Range(1, 4).Select(n => After(output, "craft", n).Split('\n').Count(l => l.StartsWith("\tpart = ", StringComparison.Ordinal))).ToArray();
            Assert.Equal(new[] { 11, 10, 9, 10 }, parts);
            // The redone part comes back under its earlier name, fuelTank_10.
            Assert.Contains("\tpart = fuelTank_10", After(output, "craft", 4));
        }
    }

    [Fact]
    public void TheEyeHidesTheUiAndEscBringsItBack()
    {
        using (var game = new GameRun())
        {
            string output = game.Run("Sample", "click Hide UI", "screen", "key esc", "screen");
            Assert.DoesNotContain("\"File\"", After(output, "screen"));
            // While the UI is hidden, only the ESC hint may remain on screen.
            Assert.Contains("\"ESC: cancel\"", After(output, "screen"));
            Assert.Contains("Button \"File\"", After(output, "screen", 2));
        }
    }

    [Fact]
    public void HistoryCardsFollowPlacedAndDeletedParts()
    {
        using (var game = new GameRun())
        {
            // Reverse order puts the newest card first.
            string output = game.Run("Sample", "click Work history", "frames 60", "click ↑", "pick fuelTank", "drop root", "frames 60", "screen",
                "delete fuelTank#2", "frames 60", "screen");
            // Placing a tank must add a "10" card named FL-T400 at [436,351. After the delete,
            // that card is gone and the KAL-1000 Controller card sits at the same spot.
            string placed = After(output, "screen"), deleted = After(output, "screen", 2);
            Assert.Contains("  Label \"10\"", placed);
            Assert.Contains("  Label \"FL-T400 Fuel Tank\" [436,351", placed);
            Assert.DoesNotContain("  Label \"10\"", deleted);
            Assert.Contains("  Label \"KAL-1000 Controller\" [436,351", deleted);
        }
    }

    [Fact]
    public void EachPartConnectionModeRewiresTheCraft()
    {
        // These are the three connection modes, in the order they are applied and checked, so m =
        // 1, 2, 3 below refers to them in turn.
        string[] modes = { "Attach all parts to the root part", "Attach only fixed parts to the root part", "Autostrut all parts to the root" };
        using (var game = new GameRun())
        {
            var commands = new List<string> { "click Edit", "click Craft properties" };
            // Each mode starts from a fresh load of Sample, so rewiring by the previous mode does
            // not carry into the next check.
            foreach (string mode in modes) commands.AddRange(new[] { "load Sample", "scroll Craft info 10", "click None ▾", "click " + mode, "click Apply", "screen", "craft" });
            string output = game.Run("Sample", commands.ToArray());
            for (int m = 1; m <= 3; m++)
            {
                Assert.Contains("\"Part attachment setting applied.\"", After(output, "screen", m));
                string craft = After(output, "craft", m);
                string[] root = PartLines(craft, "mk1pod.v2_1"), tank = PartLines(craft, "fuelTank_5"), hinge = PartLines(craft, "hinge.01_7");
                // The sample has 9 parts. In modes 1 and 2 the root links to all 8 others, while
                // autostrut mode leaves the root's 2 links alone.
                Assert.Equal(m == 3 ? 2 : 8, root.Count(l => l.StartsWith("\tlink = ", StringComparison.Ordinal)));
                // The hinge is reparented onto the root in both attach modes, but keeps fuelTank_5
                // as its parent under autostrut.
                Assert.Contains(m == 3 ? "\tsrfN = srfAttach,fuelTank_5" : "\tsrfN = srfAttach,mk1pod.v2_1", hinge);
                Assert.Contains(m == 3 ? "\tattm = 0" : "\tattm = 1", tank);
                // Rewiring must not move parts: the tank keeps its position in every mode.
                Assert.Contains("\tpos = 0,13.2625,0", tank);
                Assert.Contains("\tautostrutMode = Root", tank);
                // Only mode 2, which attaches fixed parts only, turns the hinge's autostrut Off.
                // The other two modes set it to Root.
                Assert.Contains(m == 2 ? "\tautostrutMode = Off" : "\tautostrutMode = Root", hinge);
            }
            // Each mode must leave exactly one backup, named Sample followed by that mode's label.
            string[] backups = Directory.GetFiles(Path.Combine(game.Root, "GameData", "CraftHelper", "SaveFile", "Backup_Craft")).Select(Path.GetFileName).ToArray();
            foreach (string label in new[] { "_BeforeAllRootAttachment_", "_BeforeRootAttachment_", "_BeforeAllRootAutoStrut_" })
                Assert.Single(backups, b => b.StartsWith("Sample" + label, StringComparison.Ordinal));
        }
    }
}
