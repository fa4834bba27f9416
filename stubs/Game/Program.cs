// Stand-in for the game's executable (KSP.exe): starts the game with the plug-in and reads commands, one a line,
// from standard input or a script file.
using System;
using System.IO;
using System.Text;

namespace GameStart {
    public static class Program {
        const string Usage = "usage: Game.exe [--root DIR] [--craft NAME] [--script FILE] [--sph]";

        /// <summary>
        /// The real KSP.exe, a Unity player, takes none of these options and reads no commands.
        /// This one starts a GameHost, may load a craft, and then runs one command per line until a
        /// quit or the end of input.
        /// </summary>
        public static int Main(string[] args) {
            string root = null, craft = null, script = null;
            EditorFacility facility = EditorFacility.VAB;
            for (int i = 0; i < args.Length; i++) {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                if (next == null && (args[i] == "--root" || args[i] == "--craft" || args[i] == "--script")) { Console.Error.WriteLine(Usage); return 2; }
                switch (args[i]) {
                    case "--root": root = next; i++; break;
                    case "--craft": craft = next; i++; break;
                    case "--script": script = next; i++; break;
                    case "--sph": facility = EditorFacility.SPH; break;
                    case "-h": case "--help": Console.WriteLine(Usage); Console.WriteLine(Commands.Help); return 0;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(output);
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });

            GameHost host = null;
            try {
                host = GameHost.Start(root, output, facility);
                var commands = new Commands(host, output);
                if (craft != null && !host.QuitRequested) commands.Load(craft);
                TextReader input = script != null ? new StreamReader(script, Encoding.UTF8) : Console.In;
                string line;
                while (!host.QuitRequested && (line = input.ReadLine()) != null)
                    if (!commands.Run(line)) break;
                if (host.QuitRequested) output.WriteLine("quit (Application.Quit)");
            } catch (IOException e) {
                // A file the start needs, or standard output gone (a closed pipe): the game ends.
                try { Console.Error.WriteLine("error: " + e.Message); } catch (IOException) { }
                return 1;
            } finally {
                if (host != null) host.Shutdown();
            }
            return 0;
        }
    }
}
