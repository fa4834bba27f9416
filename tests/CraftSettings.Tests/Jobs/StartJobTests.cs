using Xunit;

public class StartJobTests
{
    [Fact]
    public void TheEditorShowsTheHeaderAndTheLauncherHidesIt()
    {
        using (var game = new GameRun())
        {
            string output = game.Run("Sample", "screen", "launcher", "screen", "craft");
            string[] screens = output.Split(new[] { "> screen" }, System.StringSplitOptions.None);
            foreach (string word in new[] { "\"File\"", "\"Add\"", "\"Edit\"", "\"Settings\"", "\"Help\"", "tip=\"Undo\"", "tip=\"Work history\"" })
                Assert.Contains(word, screens[1]);
            Assert.DoesNotContain("\"File\"", screens[2]);
            Assert.Contains("part = controller1000", screens[2]);
        }
    }
}
