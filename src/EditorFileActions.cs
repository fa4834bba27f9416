/*
 * Groups the editor's file commands: finding craft folders, opening folders in the system shell,
 * saving through the editor's own save with a check afterwards, and Save As through an external
 * dialog process. SaveAs takes a snapshot of the craft, starts the dialog, and locks editor input
 * under SaveAsLock. PumpSaveAs is then polled until the helper process exits, and it writes the
 * snapshot to the chosen path through SaveDialogProtocol.AtomicSave. CancelSaveAs clears the
 * shared pending state and removes the lock; it runs on completion, on error and when the editor
 * scene is left. NativeCraftSaveDialog owns a temporary folder holding an extracted helper
 * program, its request file and its result file, and deletes them when disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CraftSettings
{
    public static class EditorFileActions
    {
        private const string SaveAsLock = "CraftHelper.SaveAs";
        /// <summary>
        /// Reflected handle to the editor's private saveShip(Callback); SaveNative refuses to run
        /// when it is not found.
        /// </summary>
        private static readonly MethodInfo NativeSave = typeof(EditorLogic).GetMethod(
            "saveShip", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null, new Type[] { typeof(Callback) }, null);
        private static NativeCraftSaveDialog pendingDialog;

        public static bool SaveAsPending { get { return pendingDialog != null; } }

        public static string FolderPath(EditorFolder kind)
        {
            return ResolveFolder(KSPUtil.ApplicationRootPath, HighLogic.SaveFolder, kind);
        }

        /// <summary>
        /// Game, GameData and Flags depend only on the root. Craft folders also require a save name
        /// that is not empty, has no invalid file name characters (this includes separators) and is
        /// not "." or "..". For example, root /games/ksp with save "default" and kind SPH gives
        /// /games/ksp/saves/default/Ships/SPH.
        /// </summary>
        public static string ResolveFolder(string gameRoot, string save, EditorFolder kind)
        {
            string root = Path.GetFullPath(gameRoot);
            if (kind == EditorFolder.Game) return root;
            if (kind == EditorFolder.GameData) return Path.Combine(root, "GameData");
            if (kind == EditorFolder.Flags) return Path.GetFullPath(Path.Combine(root, "GameData/Squad/Flags"));
            if (string.IsNullOrEmpty(save) || save.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || save == "." || save == "..")
                throw new IOException(L10n.Text("현재 세이브 폴더를 확인할 수 없습니다."));
            return Path.GetFullPath(Path.Combine(root, Path.Combine("saves",
                Path.Combine(save, kind == EditorFolder.SPH ? "Ships/SPH" : "Ships/VAB"))));
        }

        public static void OpenFolder(EditorFolder kind) { OpenFolder(FolderPath(kind)); }

        public static void OpenSaveFolder()
        {
            string path = CraftBackup.SaveFolder;
            // Creates the folder first, because OpenFolder throws for a folder that does not
            // exist.
            Directory.CreateDirectory(path);
            OpenFolder(path);
        }

        internal static void OpenFolder(string path)
        {
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
            // Shell-executing a directory path opens it in the system file browser.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }

        /// <summary>
        /// Checks that a craft with at least one part is loaded, that no detached part is being
        /// held, and that the editor's AllowSave property, when it exists, is true. Otherwise it
        /// throws a localized InvalidOperationException.
        /// </summary>
        private static EditorLogic ReadyEditor()
        {
            EditorLogic editor = EditorLogic.fetch;
            if (editor == null || editor.ship == null || editor.ship.parts == null || editor.ship.parts.Count == 0)
                throw new InvalidOperationException(L10n.Text("먼저 기체를 불러오세요."));
            if (EditorLogic.SelectedPart != null && !editor.ship.parts.Contains(EditorLogic.SelectedPart))
                throw new InvalidOperationException(L10n.Text("들고 있는 파츠를 내려놓은 뒤 실행하세요."));
            PropertyInfo allow = typeof(EditorLogic).GetProperty("AllowSave", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (allow != null && !(bool)allow.GetValue(editor, null)) throw new InvalidOperationException(L10n.Text("현재 기체를 저장할 수 없습니다."));
            return editor;
        }

        public static void SaveNative(System.Action afterSaved)
        {
            EditorLogic editor = ReadyEditor();
            if (NativeSave == null) throw new MissingMethodException("EditorLogic.saveShip(Callback)");
            DateTime started = DateTime.UtcNow;
            // Runs when the native save calls back. It only checks the save when there is a
            // follow-up action to guard, so afterSaved runs only once the save has been confirmed.
            Callback callback = delegate {
                if (afterSaved == null) return;
                try
                {
                    string saved = ShipConstruction.GetSavePath(KSPUtil.SanitizeString(editor.ship.shipName, '_', false));
                    // The file must exist and must have been written no more than 10 ms before
                    // this call started; otherwise an older file is taken as a failed save.
                    if (!File.Exists(saved) || File.GetLastWriteTimeUtc(saved) < started.AddMilliseconds(-10))
                        throw new IOException(L10n.Text("저장을 확인하지 못해 종료하지 않았습니다."));
                    ConfigNode reloaded = ConfigNode.Load(saved);
                    // Reloading the file and matching its PART node count against the live part
                    // count catches a file that is truncated or incomplete.
                    if (reloaded == null || reloaded.GetNodes("PART").Length != editor.ship.parts.Count)
                        throw new IOException(L10n.Text("저장을 확인하지 못해 종료하지 않았습니다."));
                    afterSaved();
                }
                catch (Exception error) { UnityEngine.Debug.LogException(error); Ui.Message(error.Message, 6f); }
            };
            NativeSave.Invoke(editor, new object[] { callback });
        }

        public static void SaveAs()
        {
            // Only one Save As can be open at a time; further calls are ignored.
            if (pendingDialog != null) return;
            EditorLogic editor = ReadyEditor();
            string name = ReadInputText(editor, "shipNameField", editor.ship.shipName);
            // Replaces each invalid file name character with '_', so "My/Ship" becomes "My_Ship";
            // an empty or blank result becomes "Untitled Space Craft".
            foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
            if (string.IsNullOrWhiteSpace(name)) name = "Untitled Space Craft";
            string folder = FolderPath(EditorDriver.editorFacility == EditorFacility.VAB ? EditorFolder.VAB : EditorFolder.SPH);
            Directory.CreateDirectory(folder);
            // The craft is captured before the dialog opens, and editor input stays locked until
            // the dialog ends.
            ConfigNode snapshot = SnapshotCraft(editor);
            NativeCraftSaveDialog dialog = NativeCraftSaveDialog.Start(folder, name, L10n.Text("다른 이름으로 저장…"));
            // Pending state is set only after Start succeeds, so a failed start leaves no lock and
            // no dialog behind.
            pendingConfig = snapshot;
            pendingDialog = dialog;
            InputLockManager.SetControlLock(ControlTypes.EDITOR_ALL, SaveAsLock);
        }

        public static void PumpSaveAs()
        {
            NativeCraftSaveDialog dialog = pendingDialog;
            if (dialog == null) return;
            // Leaving the editor scene abandons the dialog and releases the lock.
            if (!HighLogic.LoadedSceneIsEditor) { CancelSaveAs(); return; }
            try
            {
                string path;
                // False while the helper is still running. A true result with a null path means no
                // file was chosen.
                if (!dialog.TryReadResult(out path)) return;
                if (path != null)
                {
                    ConfigNode config = pendingConfig;
                    // AtomicSave hands over a temporary path; a missing snapshot or a failed
                    // ConfigNode.Save turns into an IOException.
                    SaveDialogProtocol.AtomicSave(path, temporary =>
                    {
                        if (config == null || !config.Save(temporary))
                            throw new IOException(L10n.Text("저장 실패"));
                    });
                }
            }
            catch (Exception error)
            {
                CancelSaveAs();
                UnityEngine.Debug.LogException(error);
                Ui.Message(L10n.Text("저장 실패") + ": " + error.Message, 6f);
            }
            finally { if (dialog.Finished) CancelSaveAs(); }
        }

        public static void CancelSaveAs()
        {
            NativeCraftSaveDialog dialog = pendingDialog;
            // The fields are cleared before Dispose, so a second call finds nothing to dispose,
            // and the finally block removes the lock even if Dispose throws.
            pendingDialog = null;
            pendingConfig = null;
            try { if (dialog != null) dialog.Dispose(); }
            finally { InputLockManager.RemoveControlLock(SaveAsLock); }
        }

        private static ConfigNode pendingConfig;

        /// <summary>
        /// Uses the text currently shown in the name and description input fields, falling back to
        /// the ship's stored values.
        /// </summary>
        internal static ConfigNode SnapshotCraft(EditorLogic editor)
        {
            ShipConstruct ship = editor.ship;
            ConfigNode node = ship.SaveShip();
            node.SetValue("ship", ReadInputText(editor, "shipNameField", ship.shipName), true);
            node.SetValue("description", ReadInputText(editor, "shipDescriptionField", ship.shipDescription), true);
            return node;
        }

        private static string ReadInputText(EditorLogic editor, string fieldName, string fallback)
        {
            return ReadInputText(InputField(editor, fieldName), fallback);
        }

        internal static object InputField(EditorLogic editor, string fieldName)
        {
            FieldInfo field = typeof(EditorLogic).GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(editor);
        }

        internal static string ReadInputText(object input, string fallback)
        {
            // Reads a public "text" property by reflection, so any input type that has one works;
            // a missing object, a missing property or a null value gives the fallback.
            PropertyInfo text = input == null ? null : input.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
            return text == null ? fallback : (text.GetValue(input, null) as string) ?? fallback;
        }
    }

    /// <summary>
    /// Runs the save dialog as a separate process and talks to it through files in a private
    /// temporary folder; Finished becomes true once the process has exited or the dialog is
    /// disposed.
    /// </summary>
    internal sealed class NativeCraftSaveDialog : IDisposable
    {
        private string directory;
        private string request;
        private string result;
        private string executable;
        private Process process;
        public bool Finished { get; private set; }

        private NativeCraftSaveDialog() {}

        internal static NativeCraftSaveDialog Start(string initialDirectory, string name, string title)
        {
            var dialog = new NativeCraftSaveDialog();
            try
            {
                // The GUID in "N" format (32 hex digits) gives each dialog its own folder, so
                // dialogs never share request or result files.
                dialog.directory = Path.Combine(Path.GetTempPath(), "CraftHelperSaveDialog_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dialog.directory);
                dialog.request = Path.Combine(dialog.directory, "request.bin");
                dialog.result = Path.Combine(dialog.directory, "result.bin");
                dialog.executable = Path.Combine(dialog.directory, "CraftHelper.SaveDialog.exe");
                ExtractHelper(dialog.executable);
                SaveDialogProtocol.WriteRequest(dialog.request, new SaveDialogProtocol.Request
                {
                    Directory = initialDirectory, Name = name, Title = title
                });
                var info = new ProcessStartInfo
                {
                    FileName = dialog.executable,
                    Arguments = "\"" + dialog.request + "\" \"" + dialog.result + "\"",
                    WorkingDirectory = dialog.directory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                dialog.process = Process.Start(info);
                if (dialog.process == null) throw new IOException("The save dialog could not start.");
                return dialog;
            }
            catch { dialog.Dispose(); throw; }
        }

        private static void ExtractHelper(string path)
        {
            using (Stream input = typeof(NativeCraftSaveDialog).Assembly.GetManifestResourceStream("CraftHelper.SaveDialogHelper.exe"))
            {
                if (input == null) throw new IOException("CraftHelper save dialog helper is missing. Reinstall the updated mod.");
                using (var buffer = new MemoryStream()) {
                    input.CopyTo(buffer);
                    byte[] bytes = buffer.ToArray();
                    File.WriteAllBytes(path, bytes);
                    // Hashes the bytes again after reading them back from disk, so an incomplete
                    // or changed write stops the launch.
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (FileStream written = File.OpenRead(path)) {
                        byte[] expected = sha.ComputeHash(bytes), actual = sha.ComputeHash(written);
                        if (expected.Length != actual.Length) throw new IOException("Save dialog helper verification failed.");
                        for (int i = 0; i < expected.Length; i++) if (expected[i] != actual[i]) throw new IOException("Save dialog helper verification failed.");
                    }
                }
            }
        }

        internal bool TryReadResult(out string path)
        {
            path = null;
            if (process == null) throw new ObjectDisposedException("Save dialog");
            // Finished is set as soon as the process exits, before any check below can throw, so
            // PumpSaveAs still cleans up on errors.
            if (!process.HasExited) return false; Finished = true;
            if (!File.Exists(result)) throw new IOException("The Windows save dialog closed unexpectedly (" + process.ExitCode + "). The craft was not changed.");
            SaveDialogProtocol.Result read = SaveDialogProtocol.ReadResult(result);
            // An error message reported by the helper (Kind 2) is checked before the exit code, so
            // its own text is what gets shown.
            if (read.Kind == 2) throw new IOException(read.Text);
            if (process.ExitCode != 0) throw new IOException("Windows save dialog failed (" + process.ExitCode + ").");
            // Kind 1 carries a chosen path, which is adjusted for the selected filter; any other
            // kind returns true with a null path.
            if (read.Kind == 1) path = FinalizePath(read.Text, read.FilterIndex);
            return true;
        }

        public void Dispose()
        {
            Finished = true;
            if (process != null)
            {
                // A helper that is still running is killed and given up to 1.5 s to exit; a
                // failure here is only logged as a warning.
                try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1500); } }
                catch (Exception error) { UnityEngine.Debug.LogWarning("[CraftHelper] Save dialog cleanup: " + error.Message); }
                process.Dispose(); process = null;
            }
            // Deletes the known files, including a leftover result.new, one at a time and ignores
            // any errors.
            foreach (string path in new[] { request, result, result == null ? null : result + ".new", executable })
                if (path != null) { try { if (File.Exists(path)) File.Delete(path); } catch {} }
            // The non-recursive delete fails silently if other files are still in the folder.
            if (directory != null) { try { if (Directory.Exists(directory)) Directory.Delete(directory, false); } catch {} }
        }

        internal static string FinalizePath(string path, int filterIndex)
        {
            return SaveDialogProtocol.FinalizePath(path, filterIndex);
        }
    }
}
