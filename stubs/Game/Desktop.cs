// Stand-in for the desktop's shell (Explorer, Finder, xdg-open): Process.Start with UseShellExecute on a folder opens it
// in the file browser and gives no process. Mono here cannot do that (it throws "Cannot find the specified file"), so the
// start puts the shell in its place with the Harmony the plug-ins load, and prints the folder it was asked to open.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GameStart {
    public static class Desktop {
        static TextWriter output;

        // Patches Process.Start() (the static Start(ProcessStartInfo) calls it) when a plug-in brought Harmony along.
        public static void Install(TextWriter writer) {
            output = writer;
            Assembly harmony = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "0Harmony");
            if (harmony == null) return;
            Type harmonyType = harmony.GetType("HarmonyLib.Harmony"), methodType = harmony.GetType("HarmonyLib.HarmonyMethod");
            object instance = Activator.CreateInstance(harmonyType, "GameStart.Desktop");
            object prefix = Activator.CreateInstance(methodType, typeof(Desktop).GetMethod("OpenFolder", BindingFlags.Static | BindingFlags.NonPublic));
            MethodInfo patch = harmonyType.GetMethods().First(m => m.Name == "Patch" && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            object[] arguments = new object[patch.GetParameters().Length];
            arguments[0] = typeof(Process).GetMethod("Start", Type.EmptyTypes);
            arguments[1] = prefix;
            patch.Invoke(instance, arguments);
        }

        // A folder shown in the file browser: no process, as the shell returns none.
        static bool OpenFolder(Process __instance, ref bool __result) {
            ProcessStartInfo info = __instance.StartInfo;
            if (info == null || !info.UseShellExecute || string.IsNullOrEmpty(info.FileName) || !Directory.Exists(info.FileName)) return true;
            if (output != null) output.WriteLine("desktop: opened folder " + Path.GetFullPath(info.FileName));
            __result = false;
            return false;
        }
    }
}
