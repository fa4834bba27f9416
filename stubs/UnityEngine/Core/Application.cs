// Stand-in for Unity's engine (UnityEngine): Application (focus, platform, Quit handed to the host) and
// Debug (the log, written to standard error).
using System;
using System.IO;

namespace UnityEngine {
    public enum RuntimePlatform {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application {
        public static bool isFocused { get; internal set; } = true;

        public static RuntimePlatform platform {
            get {
                // This stub never reports an editor platform, which Unity does when running in its
                // editor.
                switch (Environment.OSVersion.Platform) {
                    case PlatformID.Win32NT:
                    case PlatformID.Win32Windows: return RuntimePlatform.WindowsPlayer;
                    case PlatformID.MacOSX: return RuntimePlatform.OSXPlayer;
                    default: return Directory.Exists("/System/Library/CoreServices") ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
                }
            }
        }

        /// <summary>
        /// Unity's Quit closes the player itself; this stub only hands the request to Host.
        /// </summary>
        public static void Quit() { Host.RequestQuit(); }
    }

    public static class Debug {
        public static void Log(object message) { Write("Log", message == null ? "Null" : message.ToString()); }
        public static void LogWarning(object message) { Write("Warning", message == null ? "Null" : message.ToString()); }
        public static void LogError(object message) { Write("Error", message == null ? "Null" : message.ToString()); }
        public static void LogException(Exception exception) { Write("Exception", exception == null ? "Null" : exception.ToString()); }

        static void Write(string kind, string text) {
            Console.Error.WriteLine("[" + kind + "] " + text);
            Host.OnLogged(kind, text);
        }
    }
}
