/*
 * Checks that the editor opens with the plugin's header bar, that hovering the launcher shows its
 * tip, and that clicking the launcher hides the bar.
 */
using Xunit;

public class StartJobTests
{
    [Fact]
    public void TheEditorShowsTheHeaderTheLauncherButtonShowsItsTipAndHidesIt()
    {
        using (var game = new GameRun())
        {
            string output = game.Run("Sample", "launcher hover", "screen", "launcher out", "launcher", "screen", "craft");
            // Splitting on the bare screen marker keeps later output in each piece. So screens[2]
            // also holds the craft print, where controller1000 shows the craft is still loaded.
            string[] screens = output.Split(new[] { "> screen" }, System.StringSplitOptions.None);
            foreach (string word in new[] { "\"File\"", "\"Add\"", "\"Edit\"", "\"Settings\"", "\"Help\"", "tip=\"Undo\"", "tip=\"Work history\"", "Label \"CraftHelper\"" })
                Assert.Contains(word, screens[1]);
            Assert.DoesNotContain("\"CraftHelper\"", screens[2]);
            Assert.DoesNotContain("\"File\"", screens[2]);
            Assert.Contains("part = controller1000", screens[2]);
        }
    }
}
