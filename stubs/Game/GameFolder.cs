// Stand-in for the game's install (KSP's folder): lays out a game folder with GameData, the plug-in and a save.
using System;
using System.IO;

namespace GameStart {
    public sealed class GameFolder {
        public string Root { get; private set; }
        public string GameData { get { return Path.Combine(Root, "GameData"); } }
        public string Save { get { return Path.Combine(Root, "saves", HighLogic.SaveFolder); } }
        public string Repo { get; private set; }
        public string PluginDll { get; private set; }
        // A fresh temp root (no --root) is removed when the game ends.
        public bool Temporary { get; private set; }

        // The repository holding CraftSettings.slnx, searched upward from the program's own folder.
        public static string FindRepo(string from) {
            for (DirectoryInfo dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "CraftSettings.slnx"))) return dir.FullName;
            return null;
        }

        // The build configuration of this program (…/bin/<Configuration>/net48/Game.exe), Debug when unknown.
        static string Configuration(string exeFolder) {
            DirectoryInfo framework = new DirectoryInfo(exeFolder);
            DirectoryInfo config = framework.Parent;
            return config != null && config.Parent != null && config.Parent.Name == "bin" ? config.Name : "Debug";
        }

        // Copies the repository's data and the built plug-in into root (a fresh temp folder when null); files already
        // in root that the repository does not hold are kept, so settings survive a restart with the same root.
        public static GameFolder Lay(string root, TextWriter log) {
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            string repo = FindRepo(exeFolder);
            if (repo == null) throw new InvalidOperationException("CraftSettings.slnx not found above " + exeFolder);
            bool temporary = string.IsNullOrEmpty(root);
            if (temporary) root = Path.Combine(Path.GetTempPath(), "CraftSettingsGame-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var folder = new GameFolder { Root = Path.GetFullPath(root), Repo = repo, Temporary = temporary };
            Directory.CreateDirectory(folder.GameData);
            KSPUtil.ApplicationRootPath = folder.Root;
            HighLogic.SaveFolder = "default";

            CopyTree(Path.Combine(repo, "stubs", "GameData"), folder.GameData);
            string mod = Path.Combine(folder.GameData, "CraftHelper");
            CopyTree(Path.Combine(repo, "GameData", "CraftHelper"), mod);
            string plugins = Path.Combine(mod, "Plugins");
            Directory.CreateDirectory(plugins);
            string build = Path.Combine(repo, "src", "bin", Configuration(exeFolder), "net48");
            folder.PluginDll = Path.Combine(build, "CraftSettings.dll");
            if (File.Exists(folder.PluginDll)) {
                foreach (string name in new[] { "CraftSettings.dll", "CraftSettings.pdb", "0Harmony.dll" }) {
                    string source = Path.Combine(build, name);
                    if (File.Exists(source)) File.Copy(source, Path.Combine(plugins, name), true);
                }
            } else {
                log.WriteLine("warning: plug-in not built: " + folder.PluginDll);
            }

            foreach (string facility in new[] { "VAB", "SPH" }) Directory.CreateDirectory(Path.Combine(folder.Save, "Ships", facility));
            Directory.CreateDirectory(Path.Combine(folder.GameData, "Squad", "Flags"));
            return folder;
        }

        static void CopyTree(string source, string target) {
            if (!Directory.Exists(source)) return;
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(source)) {
                string name = Path.GetFileName(dir);
                if (name == "bin" || name == "obj") continue;
                CopyTree(dir, Path.Combine(target, name));
            }
        }

        // The crew and game of the save: saves/<save>/persistent.sfs, written with a small roster when missing.
        public Game LoadGame() {
            string path = Path.Combine(Save, "persistent.sfs");
            ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;
            if (root != null && root.GetNode("GAME") != null) return new Game(root);
            var game = new Game { Title = HighLogic.SaveFolder + " (SANDBOX)" };
            string[,] crew = { { "Jebediah Kerman", "Pilot" }, { "Bill Kerman", "Engineer" }, { "Bob Kerman", "Scientist" }, { "Valentina Kerman", "Pilot" } };
            for (int i = 0; i < crew.GetLength(0); i++)
                game.CrewRoster.AddCrewMember(new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, crew[i, 0]) { trait = crew[i, 1] });
            var save = new ConfigNode();
            game.Save(save);
            save.Save(path);
            return game;
        }
    }
}
