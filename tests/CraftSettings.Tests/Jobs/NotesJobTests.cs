using System.IO;
using System.Text;
using Xunit;

public class NotesJobTests
{
    [Fact]
    public void NotesTypedInTheSidebarWindowAreBackAfterARestart()
    {
        using (var game = new GameRun())
        {
            // The text area fills the notes window (310,100 360x300).
            game.Run("Sample", "click Notes", "click @490,260", "type First line é", "key enter", "type 두 번째 줄", "frames 120");
            byte[] saved = File.ReadAllBytes(Path.Combine(game.Root, "GameData", "CraftHelper", "PluginData", "notes.txt"));
            Assert.Equal(Encoding.UTF8.GetBytes("First line é\n두 번째 줄"), saved);
            string output = game.Run("Sample", "click Notes", "screen");
            Assert.Contains("TextArea \"First line é\\n두 번째 줄\"", output);

            // A notes file that cannot be read stays as it is while the player types.
            byte[] unreadable = { 0x4E, 0xFF, 0xFE, 0x6F };
            string path = Path.Combine(game.Root, "GameData", "CraftHelper", "PluginData", "notes.txt");
            File.WriteAllBytes(path, unreadable);
            game.Run("Sample", "click Notes", "click @490,260", "type x", "frames 120");
            Assert.Equal(unreadable, File.ReadAllBytes(path));
        }
    }
}
