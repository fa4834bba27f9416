/*
 * Checks the file exchange between a save-dialog caller and its helper. Requests and results are
 * written to and read back from binary files, a chosen path is completed with an extension, and a
 * save replaces its target only after a complete write. Each test gets a fresh temp folder that is
 * deleted recursively on dispose. The small helpers append stray bytes or invert one byte so that
 * the readers see malformed files, and every refusal is expected as an IOException.
 */
using System;
using System.IO;
using CraftSettings;
using Xunit;

public class SaveDialogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the GUID suffix gives each test an empty
    /// folder of its own, and names like result.bin can repeat across tests.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "CraftSettingsSaveDialog-" + Guid.NewGuid().ToString("N"));

    public SaveDialogTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    string FilePath(string name) { return Path.Combine(folder, name); }

    /// <summary>
    /// FileMode.Append creates the file if needed and writes after its current end, so a valid file
    /// gains bytes past its last field that a reader must refuse.
    /// </summary>
    static void Append(string path, params byte[] bytes)
    {
        using (var stream = new FileStream(path, FileMode.Append)) stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// XOR with 0xFF always changes the byte; at offset 0 it spoils the file's first byte, which
    /// must be enough to fail the header check.
    /// </summary>
    static void Flip(string path, int offset)
    {
        byte[] bytes = File.ReadAllBytes(path);
        bytes[offset] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Every request has the title Save and, unless a name is passed, the name Rocket; the helper
    /// test later checks that the dialog saw exactly these.
    /// </summary>
    string Request(string name, string directory, string file = null)
    {
        string path = FilePath(name);
        SaveDialogProtocol.WriteRequest(path, new SaveDialogProtocol.Request { Directory = directory, Name = file ?? "Rocket", Title = "Save" });
        return path;
    }

    [Fact]
    public void RequestRoundTripsAndNeverOverwritesAnEarlierRequest()
    {
        string path = Request("request.bin", folder, "Kerbal X");
        SaveDialogProtocol.Request read = SaveDialogProtocol.ReadRequest(path);
        Assert.Equal(folder, read.Directory);
        Assert.Equal("Kerbal X", read.Name);
        Assert.Equal("Save", read.Title);
        // Writing to an existing request path must fail instead of replacing the file, and the
        // next line confirms the first request still reads back intact.
        Assert.Throws<IOException>(() => Request("request.bin", folder, "Other"));
        Assert.Equal("Kerbal X", SaveDialogProtocol.ReadRequest(path).Name);
    }

    [Fact]
    public void MalformedRequestsAreRefused()
    {
        string badMagic = Request("magic.bin", folder);
        Flip(badMagic, 0);
        string trailing = Request("trailing.bin", folder);
        Append(trailing, 0);
        // WriteRequest accepts a relative directory and a name holding NUL, so these files test
        // the checks in ReadRequest alone.
        string relative = Request("relative.bin", "Ships/VAB");
        string nul = Request("nul.bin", folder, "Roc\0ket");
        string oversized = FilePath("oversized.bin");
        SaveDialogProtocol.WriteRequest(oversized, new SaveDialogProtocol.Request { Directory = folder, Name = "Rocket", Title = new string('x', 1024 * 1024) });

        foreach (string path in new[] { badMagic, trailing, relative, nul, oversized, FilePath("missing.bin") })
            Assert.Throws<IOException>(() => SaveDialogProtocol.ReadRequest(path));
    }

    [Fact]
    public void ResultRoundTripsThroughAStagingFileAndBadResultsAreRefused()
    {
        string path = FilePath("result.bin");
        SaveDialogProtocol.WriteResult(path, new SaveDialogProtocol.Result { Kind = 1, Text = "/ships/Rocket", FilterIndex = 2 });
        // The result is staged under the path plus .new, and that staging file must be gone once
        // WriteResult returns.
        Assert.False(File.Exists(path + ".new"));
        SaveDialogProtocol.Result read = SaveDialogProtocol.ReadResult(path);
        Assert.Equal(1, read.Kind);
        Assert.Equal("/ships/Rocket", read.Text);
        Assert.Equal(2, read.FilterIndex);

        string kind = FilePath("kind.bin");
        // Kinds 0, 1 and 2 mean cancel, choice and failure in the helper test below; kind 3 lies
        // outside them and must be refused.
        SaveDialogProtocol.WriteResult(kind, new SaveDialogProtocol.Result { Kind = 3, Text = "" });
        string trailing = FilePath("trailing.bin");
        SaveDialogProtocol.WriteResult(trailing, new SaveDialogProtocol.Result { Kind = 0, Text = "" });
        Append(trailing, 0);
        string badMagic = FilePath("magic.bin");
        SaveDialogProtocol.WriteResult(badMagic, new SaveDialogProtocol.Result { Kind = 0, Text = "" });
        Flip(badMagic, 0);
        string oversized = FilePath("oversized.bin");
        SaveDialogProtocol.WriteResult(oversized, new SaveDialogProtocol.Result { Kind = 2, Text = new string('x', 1024 * 1024) });

        foreach (string bad in new[] { kind, trailing, badMagic, oversized, FilePath("missing.bin") })
            Assert.Throws<IOException>(() => SaveDialogProtocol.ReadResult(bad));
    }

    [Fact]
    public void FinalizePathAddsTheFilterExtensionAndRefusesOtherPaths()
    {
        string rocket = FilePath("Rocket");
        // A path without an extension gets .txt for filter 2 and .craft for filters 1 and 0.
        Assert.Equal(rocket + ".txt", SaveDialogProtocol.FinalizePath(rocket, 2));
        Assert.Equal(rocket + ".craft", SaveDialogProtocol.FinalizePath(rocket, 1));
        Assert.Equal(rocket + ".craft", SaveDialogProtocol.FinalizePath(rocket, 0));
        // A known extension that is already there is kept as written, in any letter case, even
        // when the filter asks for the other one; sub/.. is collapsed to the plain full path.
        Assert.Equal(rocket + ".CRAFT", SaveDialogProtocol.FinalizePath(rocket + ".CRAFT", 2));
        Assert.Equal(rocket + ".txt", SaveDialogProtocol.FinalizePath(Path.Combine(folder, "sub", "..", "Rocket.txt"), 1));

        foreach (string bad in new[] { "", "   ", null, rocket + "\0.craft", "Rocket.craft", rocket + ".png" })
            Assert.Throws<IOException>(() => SaveDialogProtocol.FinalizePath(bad, 1));
    }

    [Fact]
    public void AtomicSaveReplacesOnlyWithACompleteWrite()
    {
        string target = FilePath("Rocket.craft");
        // A target without an extension is saved as Rocket.craft, so AtomicSave adds .craft on its
        // own.
        SaveDialogProtocol.AtomicSave(FilePath("Rocket"), temporary => File.WriteAllText(temporary, "first"));
        Assert.Equal("first", File.ReadAllText(target));
        SaveDialogProtocol.AtomicSave(target, temporary => File.WriteAllText(temporary, "second"));
        Assert.Equal("second", File.ReadAllText(target));

        // An empty file and a writer that writes nothing both count as failed saves; an exception
        // thrown by the writer comes out unchanged.
        Assert.Throws<IOException>(() => SaveDialogProtocol.AtomicSave(target, temporary => File.WriteAllText(temporary, "")));
        Assert.Throws<IOException>(() => SaveDialogProtocol.AtomicSave(target, temporary => { }));
        Assert.Throws<InvalidOperationException>(() => SaveDialogProtocol.AtomicSave(target, temporary =>
        {
            File.WriteAllText(temporary, "partial");
            throw new InvalidOperationException("disk full");
        }));
        // After the three failures the target keeps its last good content, and the folder holds
        // nothing else, so no temporary file outlives a failed save.
        Assert.Equal("second", File.ReadAllText(target));
        Assert.Equal(new[] { target }, Directory.GetFiles(folder));
    }

    [Fact]
    public void HelperAnswersCancelChoiceAndFailureWithTheirResultKinds()
    {
        string result;
        SaveDialogProgram.ShowDialog cancel = (string directory, string name, string title, out int filter) => { filter = 0; return null; };
        // result is assigned inside the argument array so that the next line reads the same path;
        // Run returns 0 whenever it wrote a result.
        Assert.Equal(0, SaveDialogProgram.Run(new[] { Request("cancel.bin", folder), result = FilePath("cancel.out") }, cancel));
        Assert.Equal(0, SaveDialogProtocol.ReadResult(result).Kind);

        string shown = null;
        SaveDialogProgram.ShowDialog choose = (string directory, string name, string title, out int filter) =>
        {
            shown = directory + "|" + name + "|" + title;
            filter = 2;
            return Path.Combine(directory, name);
        };
        Assert.Equal(0, SaveDialogProgram.Run(new[] { Request("choose.bin", folder), result = FilePath("choose.out") }, choose));
        SaveDialogProtocol.Result chosen = SaveDialogProtocol.ReadResult(result);
        Assert.Equal(folder + "|Rocket|Save", shown);
        Assert.Equal(1, chosen.Kind);
        Assert.Equal(Path.Combine(folder, "Rocket"), chosen.Text);
        Assert.Equal(2, chosen.FilterIndex);
        Assert.Equal(Path.Combine(folder, "Rocket.txt"), SaveDialogProtocol.FinalizePath(chosen.Text, chosen.FilterIndex));

        shown = null;
        // A relative directory fails before the dialog is shown, so shown stays null and the
        // result holds kind 2 with a fixed message.
        Assert.Equal(0, SaveDialogProgram.Run(new[] { Request("relative.bin", "Ships"), result = FilePath("relative.out") }, choose));
        SaveDialogProtocol.Result failed = SaveDialogProtocol.ReadResult(result);
        Assert.Null(shown);
        Assert.Equal(2, failed.Kind);
        Assert.Equal("Invalid save dialog request.", failed.Text);

        SaveDialogProgram.ShowDialog broken = (string directory, string name, string title, out int filter) => throw new InvalidOperationException("no desktop");
        Assert.Equal(0, SaveDialogProgram.Run(new[] { Request("broken.bin", folder), result = FilePath("broken.out") }, broken));
        Assert.Equal("no desktop", SaveDialogProtocol.ReadResult(result).Text);

        // Without a result path nothing can be written, and Run returns 2.
        Assert.Equal(2, SaveDialogProgram.Run(new[] { Request("one.bin", folder) }, choose));
    }
}
