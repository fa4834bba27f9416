/*
 * Exchanges save-dialog requests and results as small binary files, then helps write the chosen
 * craft file. A request carries directory, name and title; a result carries a kind byte, text and
 * a filter index. Each message starts with a fixed magic number and length-prefixed UTF-8 strings.
 * Readers reject missing, oversized or trailing-byte files, a wrong magic number or out-of-range
 * fields. FinalizePath turns a chosen path into an absolute .craft or .txt path, and AtomicSave
 * writes to a temporary file in the target folder before moving it over the destination.
 */
using System;
using System.IO;
using System.Text;

namespace CraftSettings
{
    internal static class SaveDialogProtocol
    {
        private const int Magic = 0x43534832;
        /// <summary>
        /// One MiB cap, checked by ValidateFile before any parsing starts.
        /// </summary>
        private const int MaximumMessageBytes = 1024 * 1024;

        internal sealed class Request
        {
            public string Directory;
            public string Name;
            public string Title;
        }

        internal sealed class Result
        {
            public byte Kind;
            public string Text;
            public int FilterIndex;
        }

        internal static void WriteRequest(string path, Request value)
        {
            // CreateNew throws if the file already exists, so an old request is never overwritten.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                // Null fields are written as empty strings; an empty Directory then fails the
                // rooted-path check in ReadRequest.
                writer.Write(value.Directory ?? "");
                writer.Write(value.Name ?? "");
                writer.Write(value.Title ?? "");
            }
        }

        internal static Request ReadRequest(string path)
        {
            ValidateFile(path);
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                if (reader.ReadInt32() != Magic) throw new IOException("Invalid save dialog request.");
                var value = new Request { Directory = reader.ReadString(), Name = reader.ReadString(), Title = reader.ReadString() };
                // The whole file must be consumed, Directory must be absolute and Name may not
                // contain NUL.
                if (reader.BaseStream.Position != reader.BaseStream.Length || !Path.IsPathRooted(value.Directory)
                    || value.Name.IndexOf('\0') >= 0) throw new IOException("Invalid save dialog request.");
                return value;
            }
        }

        internal static void WriteResult(string path, Result value)
        {
            // The result is written under a ".new" name and then moved into place, so a reader
            // never opens a half-written result; both the create and the move throw if their
            // target already exists.
            string staged = path + ".new";
            using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(value.Kind);
                writer.Write(value.Text ?? "");
                writer.Write(value.FilterIndex);
            }
            File.Move(staged, path);
        }

        internal static Result ReadResult(string path)
        {
            ValidateFile(path);
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                if (reader.ReadInt32() != Magic) throw new IOException("Invalid save dialog result.");
                var value = new Result { Kind = reader.ReadByte(), Text = reader.ReadString(), FilterIndex = reader.ReadInt32() };
                // Only kinds 0 to 2 are accepted; the byte is unsigned, so no lower bound check is
                // needed.
                if (value.Kind > 2 || reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new IOException("Invalid save dialog result.");
                return value;
            }
        }

        private static void ValidateFile(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaximumMessageBytes)
                throw new IOException("Missing or invalid save dialog message.");
        }

        internal static string FinalizePath(string path, int filterIndex)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOf('\0') >= 0 || !Path.IsPathRooted(path))
                throw new IOException("Invalid save file path.");
            // An extension is added only when there is none: filter 2 gives ".txt", any other
            // index gives ".craft", so "Rocket" with filter 2 becomes "Rocket.txt".
            if (string.IsNullOrEmpty(Path.GetExtension(path)))
                path += filterIndex == 2 ? ".txt" : ".craft";
            // Full-path resolution runs before the extension check, and a name with another
            // extension such as "a.png" is rejected rather than extended.
            string fullPath = Path.GetFullPath(path);
            string extension = Path.GetExtension(fullPath);
            if (!extension.Equals(".craft", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Choose a craft or txt file.");
            return fullPath;
        }

        internal static void AtomicSave(string path, Action<string> write)
        {
            path = FinalizePath(path, 1);
            // The temporary file sits in the destination folder so Replace or Move stays on one
            // volume; the GUID keeps concurrent saves apart.
            string temporaryPath = Path.Combine(Path.GetDirectoryName(path), ".CraftHelper-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                write(temporaryPath);
                if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
                    throw new IOException("Craft save was empty.");
                // Replace is given a null backup name, so no copy of the old file is kept.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                // On failure the temporary file is removed; on success Replace or Move has already
                // consumed it.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }
}
