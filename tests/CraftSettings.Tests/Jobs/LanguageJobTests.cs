/*
 * Checks that the interface starts in English, switches to French from Settings and stays French
 * on the next run in the same GameRun. Header finds the window drawn at [482,4 398x28] and joins
 * the quoted captions of the five lines after it, here the File, Add, Edit, Settings and Help
 * labels, so one string compares the whole strip.
 */
using System;
using System.Linq;
using Xunit;

public class LanguageJobTests
{
    static string Header(string screen)
    {
        string[] lines = screen.Split('\n');
        int start = Array.FindIndex(lines, l => l.StartsWith("window ", StringComparison.Ordinal) && l.EndsWith(" [482,4 398x28]", StringComparison.Ordinal));
        // Each caption is the first quoted text on its line.
        return string.Join(" ", lines.Skip(start + 1).Take(5).Select(l => l.Split('"')[1]));
    }

    [Fact]
    public void EnglishByDefaultAndAChosenLanguageIsShownAndRemembered()
    {
        using (var game = new GameRun())
        {
            string output = game.Run("Sample", "screen", "click Settings", "click English  ▼", "click Français", "click Apply", "screen");
            // screens[0] is output before the first screen; screens[1] and [2] come before and
            // after Apply.
            string[] screens = output.Split(new[] { "> screen" }, StringSplitOptions.None);
            Assert.Equal("File Add Edit Settings Help", Header(screens[1]));
            Assert.Equal("Fichier Ajouter Édition Réglages Aide", Header(screens[2]));
            Assert.Contains("Label \"Langue\"", screens[2]);
            // A new run in the same GameRun reads back the saved choice.
            output = game.Run("Sample", "screen");
            Assert.Equal("Fichier Ajouter Édition Réglages Aide", Header(output.Split(new[] { "> screen" }, StringSplitOptions.None)[1]));
        }
    }
}
