// Stand-in for the game's assembly (Assembly-CSharp): the game shell (HighLogic, KSPUtil, GameSettings, screen messages, assets, localization, expansions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public class HighLogic : MonoBehaviour {
    private static GUISkin skin;

    // The host sets the scene, the save folder and the game as the game's loader would.
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static string SaveFolder = "default";
    public static Game CurrentGame { get; set; }

    // The game's own skin; until one is set, the engine's current skin stands in for it.
    public static GUISkin Skin {
        get { return skin != null ? skin : GUI.skin; }
        set { skin = value; }
    }

    // Announces the scene change to listeners, then records the new scene; building the scene is the host's part.
    public static void LoadScene(GameScenes scene) {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        LoadedScene = scene;
    }
}

public static class KSPUtil {
    private static string root;

    // The game folder, always ending with a separator.
    public static string ApplicationRootPath {
        get { return root ?? (root = WithSeparator(AppDomain.CurrentDomain.BaseDirectory)); }
        set { root = WithSeparator(value); }
    }

    private static string WithSeparator(string path) {
        path = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        return path.EndsWith("/") || path.EndsWith("\\") ? path : path + "/";
    }

    // Every character that cannot stand in a file name becomes replaceChar; an empty result becomes replaceChar itself when replaceEmpty.
    public static string SanitizeString(string value, char replaceChar, bool replaceEmpty) {
        string text = value ?? "";
        foreach (char invalid in Path.GetInvalidFileNameChars()) text = text.Replace(invalid, replaceChar);
        foreach (char invalid in new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) text = text.Replace(invalid, replaceChar);
        if (replaceEmpty && text.Trim().Length == 0) text = replaceChar.ToString();
        return text;
    }
}

public static class GameSettings {
    public static float VAB_FINE_OFFSET_THRESHOLD = 0.2f;
    public static int SCREEN_RESOLUTION_WIDTH = 1280;
    public static int SCREEN_RESOLUTION_HEIGHT = 720;
    public static bool FULLSCREEN;
    public static bool ADVANCED_TWEAKABLES;
    public static float MASTER_VOLUME = 1f;
    public static float MUSIC_VOLUME = 1f;

    // Writes the settings into <game>/settings.cfg, keeping every other value the file already holds.
    public static void SaveGameSettingsOnly() {
        string path = KSPUtil.ApplicationRootPath + "settings.cfg";
        ConfigNode node = File.Exists(path) ? ConfigNode.Load(path) : null;
        if (node == null) node = new ConfigNode();
        node.SetValue("VAB_FINE_OFFSET_THRESHOLD", VAB_FINE_OFFSET_THRESHOLD.ToString("R", CultureInfo.InvariantCulture), true);
        node.SetValue("SCREEN_RESOLUTION_WIDTH", SCREEN_RESOLUTION_WIDTH.ToString(CultureInfo.InvariantCulture), true);
        node.SetValue("SCREEN_RESOLUTION_HEIGHT", SCREEN_RESOLUTION_HEIGHT.ToString(CultureInfo.InvariantCulture), true);
        node.SetValue("FULLSCREEN", FULLSCREEN.ToString(), true);
        node.SetValue("ADVANCED_TWEAKABLES", ADVANCED_TWEAKABLES.ToString(), true);
        node.SetValue("MASTER_VOLUME", MASTER_VOLUME.ToString("R", CultureInfo.InvariantCulture), true);
        node.SetValue("MUSIC_VOLUME", MUSIC_VOLUME.ToString("R", CultureInfo.InvariantCulture), true);
        node.Save(path);
    }

    // Host hook, the game's start: reads back what <game>/settings.cfg holds of these settings.
    public static void LoadGameSettingsOnly() {
        string path = KSPUtil.ApplicationRootPath + "settings.cfg";
        ConfigNode node = File.Exists(path) ? ConfigNode.Load(path) : null;
        if (node == null) return;
        node.TryGetValue("VAB_FINE_OFFSET_THRESHOLD", ref VAB_FINE_OFFSET_THRESHOLD);
        node.TryGetValue("SCREEN_RESOLUTION_WIDTH", ref SCREEN_RESOLUTION_WIDTH);
        node.TryGetValue("SCREEN_RESOLUTION_HEIGHT", ref SCREEN_RESOLUTION_HEIGHT);
        node.TryGetValue("FULLSCREEN", ref FULLSCREEN);
        node.TryGetValue("ADVANCED_TWEAKABLES", ref ADVANCED_TWEAKABLES);
        node.TryGetValue("MASTER_VOLUME", ref MASTER_VOLUME);
        node.TryGetValue("MUSIC_VOLUME", ref MUSIC_VOLUME);
    }
}

public enum ScreenMessageStyle {
    UPPER_LEFT,
    UPPER_CENTER,
    UPPER_RIGHT,
    LOWER_CENTER
}

public class ScreenMessage {
    public string message;
    public float duration;
    public ScreenMessageStyle style;
    public float startTime;

    public ScreenMessage(string message, float duration, ScreenMessageStyle style) {
        this.message = message; this.duration = duration; this.style = style; startTime = Time.unscaledTime;
    }
}

public class ScreenMessages : MonoBehaviour {
    // Every message posted, in order; the host shows those whose time has not run out.
    public static readonly List<ScreenMessage> Messages = new List<ScreenMessage>();

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style) {
        ScreenMessage posted = new ScreenMessage(message, duration, style);
        Messages.Add(posted);
        return posted;
    }
}

public static class AssetBase {
    // The game's built-in UI textures are assets this stand-in does not carry.
    public static Texture2D GetTexture(string textureName) { return null; }
}

namespace KSP.Localization {
    public static class Localizer {
        // Fills <<1>>, <<2>> ... with the arguments; tags without a dictionary entry stay as written.
        public static string Format(string template, params object[] list) {
            if (template == null) return "";
            return Regex.Replace(template, "<<([0-9]+)>>", match => {
                int index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - 1;
                return list != null && index >= 0 && index < list.Length ? Convert.ToString(list[index], CultureInfo.InvariantCulture) : match.Value;
            });
        }
    }
}

namespace Expansions {
    public static class ExpansionsLoader {
        // An expansion is installed when its folder is under GameData/SquadExpansion.
        public static bool IsExpansionInstalled(string expansionName) {
            return !string.IsNullOrEmpty(expansionName) &&
                Directory.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/SquadExpansion/" + expansionName));
        }
    }
}

namespace Expansions.Missions {
    public static class MissionsUtils {
        // The Making History textures are assets this stand-in does not carry.
        public static Texture2D METexture(string textureName) { return null; }
    }
}

// The plug-in imports this namespace (KalControllerWindow.Popups.cs) without naming a type from it; this holder makes it exist.
namespace Expansions.Missions.Flags {
    internal static class NamespaceHolder { }
}
