/*
 * Keeps a free-text notes file for the mod. The text is loaded once, edited in an IMGUI text area
 * drawn into a rectangle the caller supplies, and saved one second after the last edit from
 * Update. It is also flushed on disable and destroy. Storage writes a temporary file in the target
 * folder and then replaces or moves it into place. Failures are logged once until a save succeeds,
 * and a failed load turns saving off.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace CraftSettings
{
    public static class CraftNotesStorage
    {
        /// <summary>
        /// No byte order mark is written, and invalid bytes throw on read instead of being
        /// replaced; that error reaches the catch in LoadNotes.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        public static string Load(string path)
        {
            if (!File.Exists(path)) return "";
            return File.ReadAllText(path, Utf8);
        }

        public static void Save(string path, string text)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Notes path is required.", "path");
            string full = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(full);
            Directory.CreateDirectory(directory);

            // The temporary file sits in the same folder as the target so Replace or Move works
            // within one volume; CreateNew fails rather than reusing an existing name.
            string temp = Path.Combine(directory, ".notes-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Utf8.GetBytes(text ?? "");
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) asks for the bytes to reach the disk before the file is swapped
                    // in.
                    stream.Flush(true);
                }
                if (File.Exists(full)) File.Replace(temp, full, null);
                else File.Move(temp, full);
            }
            finally
            {
                // Removes the temporary file if Replace or Move did not consume it; errors here
                // are ignored so any earlier exception still propagates.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
    }

    public sealed class CraftNotes : MonoBehaviour
    {
        string text = "";
        Vector2 scroll;
        bool loaded, dirty, reportedFailure, loadFailed;
        /// <summary>
        /// Measured in unscaled time, so pausing or changing the time scale does not delay saving.
        /// </summary>
        float saveAt;

        private string NotesPath
        {
            get { return Path.Combine(ModPaths.Folder, "PluginData/notes.txt"); }
        }

        void Start()
        {
            LoadNotes();
        }

        void LoadNotes()
        {
            // Only one load is attempted, even after a failure; DrawNotes also calls this in case
            // it runs before Start.
            if (loaded) return;
            loaded = true;
            try
            {
                text = CraftNotesStorage.Load(NotesPath);
            }
            catch (Exception ex)
            {
                // Saving stays off so the unread file is not overwritten.
                loadFailed = true;
                ReportFailure("load", ex);
            }
        }

        // The caller owns placement and the window scope; this drawer only
        // consumes the rectangle it is handed.
        public void DrawNotes(float availableWidth, float availableHeight)
        {
            LoadNotes();
            if (availableWidth <= 0f || availableHeight <= 0f) return;

            var style = new GUIStyle(GUI.skin.textArea) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            // Falls back to 16 pixels when the skin gives the scrollbar no fixed width; 8 more
            // pixels are left as padding.
            float scrollbarWidth = GUI.skin.verticalScrollbar.fixedWidth;
            if (scrollbarWidth <= 0f) scrollbarWidth = 16f;
            float editorWidth = Mathf.Max(1f, availableWidth - scrollbarWidth - 8f);
            // The editor fills the visible height and grows to fit the text; the extra newline
            // keeps room for a caret on a trailing empty line.
            float editorHeight = Mathf.Max(availableHeight - style.margin.vertical,
                style.CalcHeight(new GUIContent(text + "\n"), editorWidth));
            scroll = GUILayout.BeginScrollView(scroll, false, true,
                GUILayout.Width(availableWidth), GUILayout.Height(availableHeight));
            GUI.SetNextControlName("CraftHelper.Notes");
            string updated = GUILayout.TextArea(text, style,
                GUILayout.Width(editorWidth), GUILayout.Height(editorHeight));
            GUILayout.EndScrollView();
            if (updated != text)
            {
                text = updated;
                dirty = true;
                // Each edit pushes the save one second later, so typing is saved once after a
                // pause.
                saveAt = Time.unscaledTime + 1f;
            }
        }

        void Update()
        {
            if (dirty && Time.unscaledTime >= saveAt) Flush();
        }

        private void Flush()
        {
            if (!dirty || loadFailed) return;
            try
            {
                CraftNotesStorage.Save(NotesPath, text);
                dirty = false;
                // Clearing this lets a later failure be logged again.
                reportedFailure = false;
            }
            catch (Exception ex)
            {
                // After a failed save, the next attempt waits five seconds.
                saveAt = Time.unscaledTime + 5f;
                ReportFailure("save", ex);
            }
        }

        private void ReportFailure(string operation, Exception ex)
        {
            if (reportedFailure) return;
            reportedFailure = true;
            Debug.LogError("[CraftHelper] Could not " + operation + " notes: " + ex);
        }

        void OnDisable() { Flush(); }
        /// <summary>
        /// If the flush in OnDisable succeeded, this one finds nothing dirty and returns.
        /// </summary>
        void OnDestroy() { Flush(); }
    }
}
