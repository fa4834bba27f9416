/*
 * Turns three rendered preview textures into PNG files on disk. Export reads each RenderTexture
 * back into a CPU texture, encodes it, restores the previously active render target, and then
 * passes the byte arrays to WriteFiles. WriteFiles checks each array's header, writes all three
 * under one unique prefix as .tmp files and then renames them. If a write or rename fails, the
 * files already written are deleted before the exception continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CraftSettings {
    public static class VesselPreviewPng {
        /// <summary>
        /// Frame i gets Directions[i] as its file-name suffix, so the order of the incoming views
        /// decides which file is called Front, Side or Top.
        /// </summary>
        static readonly string[] Directions = new[] { "Front", "Side", "Top" };

        public static string[] Export(RenderTexture[] views, string craftName) {
            if (views == null || views.Length != 3) throw new InvalidOperationException("미리보기 준비 중");
            byte[][] frames = new byte[3][];
            RenderTexture previous = RenderTexture.active;
            try {
                for (int i = 0; i < views.Length; i++) {
                    RenderTexture view = views[i];
                    if (view == null || !view.IsCreated()) throw new InvalidOperationException("미리보기 준비 중");
                    Texture2D image = null;
                    try {
                        // ReadPixels copies from whatever render target is active, so each view is
                        // made active first; the outer finally restores the caller's active target
                        // even if a view throws.
                        RenderTexture.active = view;
                        image = new Texture2D(view.width, view.height, TextureFormat.RGB24, false);
                        image.ReadPixels(new Rect(0, 0, view.width, view.height), 0, 0);
                        image.Apply(false, false);
                        frames[i] = image.EncodeToPNG();
                    } finally {
                        // The temporary Texture2D is destroyed even when encoding fails, so a
                        // failed export leaves no CPU textures behind.
                        if (image != null) UnityEngine.Object.Destroy(image);
                    }
                }
            } finally {
                RenderTexture.active = previous;
            }
            CraftBackup.EnsureFolders();
            return WriteFiles(CraftBackup.ImageFolder, craftName, frames);
        }

        public static string[] WriteFiles(string directory, string craftName, byte[][] frames) {
            if (frames == null || frames.Length != 3) throw new InvalidDataException("PNG export requires three views.");
            foreach (byte[] frame in frames) ValidatePng(frame);
            Directory.CreateDirectory(directory);
            // The prefix combines the cleaned craft name, a millisecond timestamp and eight hex
            // characters of a new GUID, so two exports in the same millisecond still get different
            // names, and FileMode.CreateNew refuses to overwrite an existing file.
            string prefix = CraftBackup.SafeComponent(craftName, "Untitled") + "_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var temporary = new List<string>();
            var final = new List<string>();
            try {
                for (int i = 0; i < frames.Length; i++) {
                    var path = Path.Combine(directory, prefix + "_" + Directions[i] + ".png.tmp");
                    using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        // The path is recorded only once the stream has opened, so cleanup touches
                        // only files this call created.
                        temporary.Add(path);
                        f.Write(frames[i], 0, frames[i].Length);
                        f.Flush();
                    }
                }
                for (int i = 0; i < temporary.Count; i++) {
                    // Dropping the last four characters removes ".tmp" and leaves the final ".png"
                    // name.
                    var destination = temporary[i].Substring(0, temporary[i].Length - 4);
                    File.Move(temporary[i], destination);
                    final.Add(destination);
                }
                return final.ToArray();
            } catch {
                foreach (var path in final) TryDelete(path);
                throw;
            } finally {
                // After every rename succeeds, no .tmp file remains, so File.Exists makes this
                // loop a no-op; it only acts when a write or rename failed.
                foreach (var path in temporary) TryDelete(path);
            }
        }

        static void ValidatePng(byte[] bytes) {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // 33 bytes is the smallest PNG prefix holding the 8-byte signature, the first chunk's
            // 4-byte length and 4-byte type, 13 bytes of header data and a 4-byte CRC.
            if (bytes == null || bytes.Length < 33) throw new InvalidDataException("Invalid PNG export.");
            for (int i = 0; i < signature.Length; i++) if (bytes[i] != signature[i]) throw new InvalidDataException("Invalid PNG export.");
            // Offsets 12 to 15 hold the first chunk's type, which must be the image header chunk.
            if (bytes[12] != 0x49 || bytes[13] != 0x48 || bytes[14] != 0x44 || bytes[15] != 0x52) throw new InvalidDataException("Invalid PNG header.");
        }

        static void TryDelete(string path) {
            try {
                // Cleanup errors are only logged, so they never replace the exception being
                // rethrown.
                if (File.Exists(path)) File.Delete(path);
            } catch (Exception e) { Debug.LogWarning("[CraftHelper] PNG cleanup: " + e.Message); }
        }
    }
}
