using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Runs the start (stubs/Game) as its own process with a script of commands, the way a user drives the plug-in,
/// in a game folder that the test keeps (Root) so a second run can find what the first left.
/// </summary>
public sealed class GameRun : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "CraftSettingsJob-" + Guid.NewGuid().ToString("N"));

    /// <summary>Environment variables the start runs with, e.g. HOME for a desktop folder of the test's own.</summary>
    public readonly System.Collections.Generic.Dictionary<string, string> Environment = new System.Collections.Generic.Dictionary<string, string>();

    static string Repo()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "CraftSettings.slnx"))) return dir.FullName;
        throw new InvalidOperationException("CraftSettings.slnx not found");
    }

    /// <summary>Starts the game with the sample craft (or none), runs the commands and returns what it printed.</summary>
    public string Run(string craft, params string[] commands)
    {
        string repo = Repo();
        string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        string exe = Path.Combine(repo, "stubs", "Game", "bin", configuration, "net48", "Game.exe");
        string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(script, commands.Concat(new[] { "quit" }));
        try
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" --root \"" + Root + "\" --script \"" + script + "\"" + (craft == null ? "" : " --craft " + craft))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var variable in Environment) info.EnvironmentVariables[variable.Key] = variable.Value;
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(output); }
                return output + error.Result;
            }
        }
        finally { File.Delete(script); }
    }

    public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
}
