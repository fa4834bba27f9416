/*
 * Loads the saved language preference at start and relabels the two custom parts in the part
 * catalogue. Choosing a language saves the code, relabels the parts again and renames the "AddPin"
 * event on marker modules of the ship open in the editor. LanguageName maps a code to a display
 * name by its position in L10n.Codes, so Languages must list names in that same order.
 */
using System;
using System.IO;
using UnityEngine;

namespace CraftSettings
{
    public sealed class SettingsWindow : MonoBehaviour
    {
        private static readonly string[] Languages = { "한국어", "English", "日本語", "Français", "Español", "Deutsch" };

        private static string PreferencesPath { get { return Path.Combine(ModPaths.Folder, "PluginData/settings.cfg"); } }

        internal static string LanguageName(string code)
        {
            int index = Array.IndexOf(L10n.Codes, code);
            // An unknown code gives index -1 and falls back to entry 1, "English".
            return Languages[index < 0 ? 1 : index];
        }

        private void Start()
        {
            try
            {
                // Any failure is only logged as a warning; the component keeps running with the
                // current language.
                L10n.LoadPreference(PreferencesPath);
                RefreshPartNames();
            }
            catch (Exception exception) { Debug.LogWarning("[CraftHelper] " + L10n.Text("언어 설정을 읽지 못했습니다: ") + exception); }
        }

        private static void RefreshPartNames()
        {
            var marker = PartLoader.getPartInfoByName("CraftSettingsRulerMarker");
            if (marker != null) { marker.title = L10n.Text("줄자 마커"); marker.description = L10n.Text("측정 핀입니다. 기체와 함께 저장됩니다."); }
            var reference = PartLoader.getPartInfoByName("CraftSettingsReferenceImage");
            if (reference != null) { reference.title = L10n.Text("참조 이미지/3D"); reference.description = L10n.Text("이미지 또는 3D 참고 모델입니다. 기체와 함께 저장됩니다."); }
        }

        internal static void SelectLanguageCode(string code)
        {
            L10n.SavePreference(PreferencesPath, code);
            RefreshPartNames();
            // Outside the editor there is no ship, so only the preference and part labels change.
            var ship = EditorLogic.fetch == null ? null : EditorLogic.fetch.ship;
            if (ship == null) return;
            foreach (var part in ship.parts)
            {
                var module = part == null ? null : part.FindModuleImplementing<ModuleCraftRulerMarker>();
                // Each lookup is null-checked before the event label is replaced.
                if (module != null && module.Events != null && module.Events["AddPin"] != null)
                    module.Events["AddPin"].guiName = L10n.Text("핀 추가");
            }
        }
    }
}
