/*
 * Holds editor preferences that apply across all crafts, stored as a ConfigNode in
 * PluginData/editor.cfg under the mod folder. Every Save and SaveTo overload ends in the
 * eight-argument SaveTo. The shorter overloads fill the settings they lack from the current active
 * values, so a call that omits a setting keeps it. The active properties change only after a write
 * succeeds, and LoadFrom replaces all of them at once, falling back to defaults for anything
 * missing or invalid. CraftHelperDisplayStartup loads the file when the main menu opens and then
 * restores the saved display.
 */
using System;
using System.Globalization;
using System.IO;

namespace CraftSettings
{
    /// <summary>Persisted editor choices independent of any individual craft.</summary>
    public static class EditorPreferences
    {
        /// <summary>
        /// Also selects feet over metres in LengthUnit and ToMetres.
        /// </summary>
        public static bool ActiveImperial { get; private set; }
        /// <summary>Activated display-scale percentage, 100 through 200.</summary>
        public static int ActiveScale { get; private set; } = 100;
        public static bool ViewportEnabled { get; private set; }
        public static bool ToolAutoMeasure { get; private set; } = true;
        public static bool SphNoiseReduction { get; private set; }
        public static bool ViewportShadowRemoval { get; private set; }
        public static OrthographicBackground OrthoBackground { get; private set; }
        public static string LengthUnit
        {
            get { return ActiveImperial ? "ft" : "m"; }
        }
        /// <summary>
        /// Accepts only 100, 125, 150, 175 and 200; 130 fails because 30 is not a multiple of 25.
        /// </summary>
        public static bool IsValidScale(int percent)
        {
            return percent >= 100 &&
                percent <= 200 &&
                (percent - 100) % 25 == 0;
        }
        private static string PathName
        {
            get { return Path.Combine(ModPaths.Folder, "PluginData/editor.cfg"); }
        }
        public static void Load() { LoadFrom(PathName); }
        public static void Save(bool imperial, int scale, bool viewport)
        {
            SaveTo(PathName, imperial, scale, viewport);
        }

        public static void Save(bool imperial, int scale, bool viewport, bool autoMeasure)
        {
            SaveTo(PathName, imperial, scale, viewport, autoMeasure);
        }

        public static void Save(bool imperial, int scale, bool viewport, bool autoMeasure,
            bool sphNoise)
        {
            SaveTo(PathName, imperial, scale, viewport, autoMeasure, sphNoise);
        }

        public static void Save(bool imperial, int scale, bool viewport, bool autoMeasure,
            bool sphNoise, OrthographicBackground orthoBackground)
        {
            SaveTo(PathName, imperial, scale, viewport, autoMeasure, sphNoise, orthoBackground);
        }

        public static void Save(bool imperial, int scale, bool viewport, bool autoMeasure,
            bool sphNoise, OrthographicBackground orthoBackground, bool removeShadows)
        {
            SaveTo(PathName, imperial, scale, viewport, autoMeasure, sphNoise,
                orthoBackground, removeShadows);
        }

        /// <summary>
        /// Each shorter overload forwards the current active value of the next setting, so that
        /// setting stays unchanged.
        /// </summary>
        public static void SaveTo(string path, bool imperial, int scale, bool viewport)
        {
            SaveTo(path, imperial, scale, viewport, ToolAutoMeasure);
        }

        public static void SaveTo(string path, bool imperial, int scale, bool viewport, bool autoMeasure)
        {
            SaveTo(path, imperial, scale, viewport, autoMeasure, SphNoiseReduction);
        }

        public static void SaveTo(string path, bool imperial, int scale, bool viewport,
            bool autoMeasure, bool sphNoise)
        {
            SaveTo(path, imperial, scale, viewport, autoMeasure, sphNoise, OrthoBackground);
        }

        public static void SaveTo(string path, bool imperial, int scale, bool viewport,
            bool autoMeasure, bool sphNoise, OrthographicBackground orthoBackground)
        {
            SaveTo(path, imperial, scale, viewport, autoMeasure, sphNoise,
                orthoBackground, ViewportShadowRemoval);
        }

        public static void SaveTo(string path, bool imperial, int scale, bool viewport,
            bool autoMeasure, bool sphNoise, OrthographicBackground orthoBackground,
            bool removeShadows)
        {
            // Validation runs before anything is written, so bad input leaves both the file and
            // the active values untouched.
            if (!IsValidScale(scale))
                throw new ArgumentOutOfRangeException("scale");
            if (!IsValidBackground((int)orthoBackground))
                throw new ArgumentOutOfRangeException("orthoBackground");
            ConfigNode node = new ConfigNode();
            node.AddValue("imperial", imperial);
            node.AddValue("measurementScale", scale);
            node.AddValue("viewport", viewport);
            node.AddValue("toolAutoMeasure", autoMeasure);
            node.AddValue("sphNoiseReduction", sphNoise);
            node.AddValue("orthoBackground", (int)orthoBackground);
            node.AddValue("viewportShadowRemoval", removeShadows);
            // A bare file name has no directory part, so directory creation is skipped.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The active values are assigned only after this succeeds; a failed save throws and
            // keeps the previous state.
            if (!node.Save(path)) throw new IOException("설정 저장 실패");
            ActiveImperial = imperial;
            ActiveScale = scale;
            ViewportEnabled = viewport;
            ToolAutoMeasure = autoMeasure;
            SphNoiseReduction = sphNoise;
            OrthoBackground = orthoBackground;
            ViewportShadowRemoval = removeShadows;
        }

        public static void LoadFrom(string path)
        {
            // Starting defaults. A missing file or an unreadable node keeps them, which also
            // resets any values loaded earlier.
            bool imperial = false, viewport = false;
            bool autoMeasure = true, sphNoise = false, removeShadows = false;
            int scale = 100;
            OrthographicBackground orthoBackground = OrthographicBackground.Blueprint;
            if (File.Exists(path))
            {
                ConfigNode node = ConfigNode.Load(path);
                if (node != null)
                {
                    // bool.TryParse writes false on failure, so a missing or unparsable key here
                    // becomes false.
                    bool.TryParse(node.GetValue("imperial"), out imperial);
                    bool.TryParse(node.GetValue("viewport"), out viewport);
                    int savedScale;
                    if (int.TryParse(node.GetValue("measurementScale"), out savedScale) &&
                        IsValidScale(savedScale)) scale = savedScale;
                    // A separate out variable protects the true default, which a failed TryParse
                    // would otherwise overwrite with false.
                    bool savedAutoMeasure;
                    if (bool.TryParse(node.GetValue("toolAutoMeasure"), out savedAutoMeasure))
                        autoMeasure = savedAutoMeasure;
                    bool.TryParse(node.GetValue("sphNoiseReduction"), out sphNoise);
                    bool.TryParse(node.GetValue("viewportShadowRemoval"), out removeShadows);
                    // savedScale is reused as scratch space for the background; values outside 0
                    // through 2 keep Blueprint.
                    if (int.TryParse(node.GetValue("orthoBackground"), out savedScale) &&
                        IsValidBackground(savedScale))
                        orthoBackground = (OrthographicBackground)savedScale;
                }
            }
            ActiveImperial = imperial;
            ActiveScale = scale;
            ViewportEnabled = viewport;
            ToolAutoMeasure = autoMeasure;
            SphNoiseReduction = sphNoise;
            OrthoBackground = orthoBackground;
            ViewportShadowRemoval = removeShadows;
        }

        /// <summary>
        /// Stored OrthographicBackground values are the integers 0 through 2.
        /// </summary>
        private static bool IsValidBackground(int value)
        {
            return value >= 0 && value <= 2;
        }

        public static double DisplayLength(double metres)
        {
            return VesselUnits.Length(metres, ActiveImperial);
        }

        /// <summary>
        /// Turns a typed length back into metres; with imperial on, 10 becomes 3.048.
        /// </summary>
        public static double ToMetres(double length)
        {
            return ActiveImperial ? length * 0.3048 : length;
        }

        public static string MeasurementLength(double metres)
        {
            // Three decimals in the user's current culture, followed by the active unit.
            return DisplayLength(metres).ToString("F3", CultureInfo.CurrentCulture)
                + " " + LengthUnit;
        }
    }

    /// <summary>Loads editor preferences and restores the saved display.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, once: true)]
    public sealed class CraftHelperDisplayStartup : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// KSPAddon with once set creates this object only the first time the main menu loads.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            // Kept alive across scene loads so the restore coroutine can finish; the object
            // destroys itself afterwards.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            // A failed load is only logged, and the display restore still runs with whatever
            // values are active.
            try { EditorPreferences.Load(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning(
                "[CraftHelper] Editor preferences: " + ex.Message); }
            yield return EditorSettingsWindow.RestoreSavedDisplay();
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
