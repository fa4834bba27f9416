// Stand-in for the game's loader and scenes (KSP's AssemblyLoader, AddonLoader, PartLoader pass and scene changes):
// loads the plug-ins from GameData, starts [KSPAddon] classes at their scenes and runs the engine's frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GameStart {
    public sealed class GameHost {
        sealed class Addon {
            public Type Type;
            public KSPAddon.Startup Startup;
            public bool Once;
            public bool Started;
        }

        public sealed class LogLine {
            public int Seq;
            public string Kind;
            public string Text;
        }

        readonly List<Assembly> plugins = new List<Assembly>();
        readonly List<Addon> addons = new List<Addon>();
        readonly List<LogLine> log = new List<LogLine>();
        readonly TextWriter output;

        public GameFolder Folder { get; private set; }
        public bool QuitRequested { get; private set; }
        // Debug lines counted from the start; LogFrom(mark) gives the ones logged since LogTotal was mark.
        public int LogTotal { get; private set; }
        public IEnumerable<LogLine> LogFrom(int mark) { return log.Where(l => l.Seq >= mark); }

        GameHost(TextWriter output) { this.output = output; }

        // The game's start up to the editor: layout, plug-ins, Instantly addons, parts, main menu, the editor scene.
        public static GameHost Start(string root, TextWriter output, EditorFacility facility = EditorFacility.VAB) {
            var host = new GameHost(output);
            Host.Logged += host.OnLogged;
            Host.Quit += () => host.QuitRequested = true;
            AppDomain.CurrentDomain.AssemblyResolve += host.Resolve;

            host.Folder = GameFolder.Lay(root, output);
            output.WriteLine("root: " + host.Folder.Root);
            GameSettings.LoadGameSettingsOnly();
            HighLogic.LoadedScene = GameScenes.LOADING;
            host.LoadPlugins();
            Desktop.Install(output);
            host.StartAddons(GameScenes.LOADING);
            host.Frames(1);
            PartLoader.LoadParts(host.Folder.GameData);
            output.WriteLine("parts: " + string.Join(" ", PartLoader.LoadedPartsList.Select(p => p.name)));
            GameObject events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<StandaloneInputModule>();
            UnityEngine.Object.DontDestroyOnLoad(events);
            host.Frames(1);

            host.ChangeScene(GameScenes.MAINMENU);
            host.StartAddons(GameScenes.MAINMENU);
            host.Frames(10);

            HighLogic.CurrentGame = host.Folder.LoadGame();
            host.EnterEditor(facility);
            return host;
        }

        void ChangeScene(GameScenes scene) {
            HighLogic.LoadScene(scene);
            Host.DestroyScene();
        }

        // The editor scene: the game's scene load (EditorLogic, camera, launcher, part action controller ...), then the
        // editor's addons, then the launcher's ready event once they have started.
        public void EnterEditor(EditorFacility facility) {
            Host.DestroyScene();
            EditorDriver.StartEditor(facility);
            StartAddons(GameScenes.EDITOR);
            Frames(1);
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Frames(2);
        }

        // The flight scene after a launch: the scene change (the editor and its addons go), the vessel built from the
        // launched craft file, the flight's addons, then frames in which the parts start.
        public Vessel EnterFlight(string craftPath) {
            ChangeScene(GameScenes.FLIGHT);
            Vessel vessel = Vessel.Launch(craftPath);
            StartAddons(GameScenes.FLIGHT);
            Frames(3);
            return vessel;
        }

        void LoadPlugins() {
            foreach (string mod in Directory.GetDirectories(Folder.GameData).OrderBy(d => d, StringComparer.OrdinalIgnoreCase)) {
                string folder = Path.Combine(mod, "Plugins");
                if (!Directory.Exists(folder)) continue;
                foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(d => d, StringComparer.OrdinalIgnoreCase)) {
                    try {
                        Assembly assembly = Assembly.LoadFrom(dll);
                        plugins.Add(assembly);
                        output.WriteLine("plugin: " + assembly.GetName().Name);
                    } catch (Exception e) {
                        Debug.LogError("[AssemblyLoader] Cannot load " + dll + ": " + e.Message);
                    }
                }
            }
            foreach (Assembly assembly in plugins) {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) {
                    types = e.Types.Where(t => t != null).ToArray();
                    foreach (Exception inner in e.LoaderExceptions.Take(5)) Debug.LogError("[AssemblyLoader] " + assembly.GetName().Name + ": " + inner.Message);
                }
                foreach (Type type in types) {
                    if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsAbstract) continue;
                    foreach (KSPAddon attribute in type.GetCustomAttributes(typeof(KSPAddon), false))
                        addons.Add(new Addon { Type = type, Startup = attribute.startup, Once = attribute.once });
                }
            }
        }

        // A plug-in's reference to an assembly already loaded, or to a DLL beside the plug-ins.
        Assembly Resolve(object sender, ResolveEventArgs args) {
            string name = new AssemblyName(args.Name).Name;
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.GetName().Name == name) return loaded;
            if (Folder == null || !Directory.Exists(Folder.GameData)) return null;
            foreach (string mod in Directory.GetDirectories(Folder.GameData)) {
                string dll = Path.Combine(mod, "Plugins", name + ".dll");
                if (File.Exists(dll)) return Assembly.LoadFrom(dll);
            }
            return null;
        }

        static bool RunsIn(KSPAddon.Startup startup, GameScenes scene) {
            switch ((int)startup) {
                case (int)KSPAddon.Startup.Instantly: return scene == GameScenes.LOADING;
                case (int)KSPAddon.Startup.EveryScene:
                case (int)KSPAddon.Startup.AllGameScenes: return true;
                case (int)KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
                case (int)KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
                case (int)KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                case (int)KSPAddon.Startup.FlightAndEditor:
                case (int)KSPAddon.Startup.FlightEditorAndKSC: return scene == GameScenes.EDITOR || scene == GameScenes.FLIGHT;
                default: return false;
            }
        }

        // As the game's AddonLoader: a new GameObject holding the addon; a once addon starts only the first time and stays.
        void StartAddons(GameScenes scene) {
            foreach (Addon addon in addons) {
                if (!RunsIn(addon.Startup, scene) || addon.Once && addon.Started) continue;
                addon.Started = true;
                GameObject go = new GameObject(addon.Type.Name);
                if (addon.Once) UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(addon.Type);
                output.WriteLine("addon: " + addon.Type.Name + " (" + scene + ")");
            }
        }

        public void Frames(int count) {
            for (int i = 0; i < count && !QuitRequested; i++) Host.Frame();
        }

        void OnLogged(string kind, string text) {
            log.Add(new LogLine { Seq = LogTotal++, Kind = kind, Text = text });
            if (log.Count > 2000) log.RemoveRange(0, 1000);
        }

        // Leaves the game as Unity does on quit: every object is destroyed (OnDisable, OnDestroy).
        public void Shutdown() {
            Host.Reset();
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            if (Folder == null || !Folder.Temporary) return;
            try { Directory.Delete(Folder.Root, true); } catch (Exception) { }
        }
    }
}
