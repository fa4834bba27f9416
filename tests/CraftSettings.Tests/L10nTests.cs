/*
 * Checks that translated text follows the language set in L10n's shared static state, that an
 * unknown code falls back to English, and that a saved preference reads back. Each test sets
 * English again in finally so later tests start from it.
 */
using System.IO;
using CraftSettings;
using Xunit;

public class L10nTests
{
    [Fact]
    public void ExactRowsAndKnownFragmentsFollowTheChosenLanguage()
    {
        try
        {
            L10n.SetLanguage("en");
            Assert.Equal("File", L10n.Text("파일"));
            // Text with no exact row is matched by known fragments, so a translated prefix and a
            // translated message are joined.
            Assert.Equal("Apply failed: The craft changed, so the operation was cancelled.",
                L10n.Text("적용 실패: " + "기체가 변경되어 작업을 취소했습니다."));
            L10n.SetLanguage("de");
            Assert.Equal("Datei", L10n.Text("파일"));
            L10n.SetLanguage("xx");
            Assert.Equal("en", L10n.Language);
        }
        finally { L10n.SetLanguage("en"); }
    }

    [Fact]
    public void SavedPreferenceIsReadBackAndUnknownCodesAreRefused()
    {
        // The random folder does not exist yet, so SavePreference has to create it, and finally
        // removes the whole folder.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.cfg");
        try
        {
            L10n.SavePreference(path, "ja");
            L10n.SetLanguage("en");
            L10n.LoadPreference(path);
            Assert.Equal("ja", L10n.Language);
            Assert.Throws<System.ArgumentException>(() => L10n.SavePreference(path, "xx"));
        }
        finally { L10n.SetLanguage("en"); Directory.Delete(Path.GetDirectoryName(path), true); }
    }
}
