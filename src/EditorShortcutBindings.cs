/*
 * Stores four editor tool shortcut keys, for move, rotate, place and root modes, in a config file,
 * and turns a matching keypress into an editor construction-mode change. EditorShortcutBindings
 * loads the keys once into a shared static array. It falls back to the G, T, V, Y defaults
 * whenever the file is absent, unreadable or fails validation, and Save writes the file before
 * updating that array. EditorToolShortcuts checks KeyDown events in OnGUI and maps the key to a
 * mode only when it passes the editor, text-focus, capture, modifier, pointer and input-lock
 * checks.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CraftSettings
{
    public static class EditorShortcutBindings
    {
        /// <summary>
        /// The array position is the action index: it is shared by the config value names, the
        /// order in Defaults and the ModeFor switch, so all three must be reordered together.
        /// </summary>
        static readonly string[] Names = { "move", "rotate", "place", "root" };
        /// <summary>
        /// Starts as the defaults so bindings are usable before Load runs; Load and Save replace
        /// the whole array rather than editing it.
        /// </summary>
        static KeyCode[] active = Defaults();
        /// <summary>
        /// Set before the read is attempted, so a failed read is not retried until Save sets new
        /// keys.
        /// </summary>
        static bool loaded;
        static string ConfigPath { get { return Path.Combine(ModPaths.Folder, "PluginData/shortcuts.cfg"); } }
        public static KeyCode[] Defaults() { return new[] { KeyCode.G, KeyCode.T, KeyCode.V, KeyCode.Y }; }
        /// <summary>
        /// Returns a copy so callers cannot change the shared array; after the first call, Load is
        /// only a flag check.
        /// </summary>
        public static KeyCode[] Current { get { Load(); return (KeyCode[])active.Clone(); } }
        /// <summary>
        /// Accepts only letter key codes A to Z whose letter is not in the reserved set, so G
        /// passes while W or Q is rejected.
        /// </summary>
        public static bool Supported(KeyCode key) { return key >= KeyCode.A && key <= KeyCode.Z && "wasdqerfxc".IndexOf(char.ToLowerInvariant((char)key)) < 0; }
        public static bool Validate(KeyCode[] keys, out string error)
        {
            error = "";
            // Exactly four entries are required, and KeyCode.None is allowed and means the action
            // is unbound; the reason for failure comes back through the out message.
            if (keys == null || keys.Length != 4 || keys.Any(k => k != KeyCode.None && !Supported(k))) { error = "기본 제작 기능과 겹치지 않는 영문 키를 지정하세요."; return false; }
            var used = keys.Where(k => k != KeyCode.None).ToArray();
            // Only bound keys are checked for duplicates, so {G, None, None, Y} is valid but {G,
            // G, V, Y} is not.
            if (used.Distinct().Count() != used.Length) { error = "다른 도구와 같은 단축키를 사용할 수 없습니다."; return false; }
            return true;
        }
        /// <summary>
        /// ReadFrom already falls back for missing or bad data; the catch covers exceptions such as
        /// a failed file read, again leaving the defaults.
        /// </summary>
        public static void Load() { if (loaded) return; loaded = true; try { active = ReadFrom(ConfigPath); } catch (Exception ex) { active = Defaults(); Debug.LogWarning("[CraftHelper] Tool shortcuts: " + ex.Message); } }
        public static KeyCode[] ReadFrom(string path)
        {
            if (!File.Exists(path)) return Defaults();
            var node = ConfigNode.Load(path); var result = new KeyCode[4]; if (node == null) return Defaults();
            string error;
            for (var i = 0; i < result.Length; i++)
            {
                var value = node.GetValue(Names[i]);
                // A missing name discards the whole file rather than keeping the entries that did
                // parse.
                if (value == null) return Defaults();
                // A blank value unbinds that action, and parsing ignores case, so "g" reads as
                // KeyCode.G.
                if (string.IsNullOrWhiteSpace(value)) result[i] = KeyCode.None;
                else if (!Enum.TryParse(value, true, out result[i])) return Defaults();
            }
            // Validation runs on the full set, so one unsupported or duplicate key reverts all
            // four actions to the defaults.
            return Validate(result, out error) ? result : Defaults();
        }
        /// <summary>
        /// The file is written first, so if WriteTo throws, the active keys and the loaded flag
        /// stay as they were; the clone stops later edits to the caller's array from leaking in.
        /// </summary>
        public static void Save(KeyCode[] keys) { WriteTo(ConfigPath, keys); active = (KeyCode[])keys.Clone(); loaded = true; }
        public static void WriteTo(string path, KeyCode[] keys)
        {
            string error;
            // Unlike reading, invalid input throws ArgumentException here instead of quietly using
            // the defaults.
            if (!Validate(keys, out error)) throw new ArgumentException(error);
            var node = new ConfigNode();
            for (var i = 0; i < keys.Length; i++) node.AddValue(Names[i], keys[i].ToString());
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The data goes to a uniquely named temporary file beside the target, and the target
            // is replaced only after that save succeeds.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                if (!node.Save(temp)) throw new IOException(L10n.Text("단축키 설정을 저장하지 못했습니다."));
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally
            {
                // Removes the temporary file when saving or swapping failed; after a successful
                // swap it no longer exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        /// <summary>
        /// Returns the action index 0 to 3, or -1 for KeyCode.None, a null array or an unbound key.
        /// </summary>
        public static int Match(KeyCode[] keys, KeyCode key) { return key != KeyCode.None && keys != null ? Array.IndexOf(keys, key) : -1; }
        public static ConstructionMode ModeFor(int action) { switch (action) { case 0: return ConstructionMode.Move; case 1: return ConstructionMode.Rotate; case 2: return ConstructionMode.Place; case 3: return ConstructionMode.Root; default: throw new ArgumentOutOfRangeException("action"); } }
        /// <summary>
        /// All six conditions must hold together: the editor is open, and there is no typing, UI
        /// pointer, modifier, input lock or shortcut capture.
        /// </summary>
        public static bool CanActivate(bool editor, bool typing, bool uiPointer, bool modifier, bool locked, bool capturing) { return editor && !typing && !uiPointer && !modifier && !locked && !capturing; }
    }
    [DefaultExecutionOrder(32000)]
    public sealed class EditorToolShortcuts : MonoBehaviour
    {
        void Start() { EditorShortcutBindings.Load(); }

        void OnGUI()
        {
            var input = Event.current;
            // Only key presses are handled; repaint, layout and mouse events return at once.
            if (input == null || input.type != EventType.KeyDown) return;
            var editor = HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.toolsUI != null && (EditorDriver.editorFacility == EditorFacility.VAB || EditorDriver.editorFacility == EditorFacility.SPH);
            if (!editor) return;
            var settings = GetComponent<EditorSettingsWindow>();
            var capturing = settings != null && settings.CapturingShortcut;
            // Text entry counts as IMGUI keyboard or hot control, a named focused control, a
            // pending IME composition string, or a focused uGUI or TextMeshPro input field.
            var typing = GUIUtility.keyboardControl != 0 || GUIUtility.hotControl != 0 || !string.IsNullOrEmpty(GUI.GetNameOfFocusedControl()) || !string.IsNullOrEmpty(Input.compositionString) || NativeTextInputFocused();
            var modifier = input.alt || input.control || input.shift || input.command;
            // Holding either mouse button, or the shared world-pointer block, also suppresses
            // shortcuts.
            var pointer = EditorUiInput.BlockWorldPointer || Input.GetMouseButton(0) || Input.GetMouseButton(1);
            var eventSystem = UnityEngine.EventSystems.EventSystem.current;
            if (eventSystem != null && eventSystem.IsPointerOverGameObject()) pointer = true;
            // The lock mask is passed as a raw ControlTypes value.
            if (!EditorShortcutBindings.CanActivate(editor, typing, pointer, modifier, InputLockManager.IsLocked((ControlTypes)57040923788288UL), capturing)) return;
            var action = EditorShortcutBindings.Match(EditorShortcutBindings.Current, input.keyCode);
            if (action < 0) return;
            EditorLogic.fetch.toolsUI.SetMode(EditorShortcutBindings.ModeFor(action), true);
            // Marks the event used so later OnGUI handlers in the frame see it as consumed.
            input.Use();
        }

        static bool NativeTextInputFocused()
        {
            var eventSystem = UnityEngine.EventSystems.EventSystem.current;
            var target = eventSystem == null ? null : eventSystem.currentSelectedGameObject;
            if (target == null) return false;
            var native = target.GetComponentInParent<UnityEngine.UI.InputField>();
            if (native != null && native.isFocused) return true;
            // Each component on the selected object or its parents is checked by walking its base
            // types for the TextMeshPro input field's full name, so subclasses count too;
            // isFocused is then read by reflection from the actual type.
            foreach (var component in target.GetComponentsInParent<Component>(true))
            {
                if (component == null) continue;
                var type = component.GetType();
                var walker = type;
                while (walker != null && walker.FullName != "TMPro.TMP_InputField") walker = walker.BaseType;
                if (walker == null) continue;
                var property = type.GetProperty("isFocused", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (property != null && (bool)property.GetValue(component, null)) return true;
            }
            return false;
        }
    }
}
