using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CraftSettings {
    /// <summary>
    /// Craft backups written before a change, and the SaveFile folders under the install folder.
    /// </summary>
    public static class CraftBackup {
        static readonly char[] Invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").Distinct().ToArray();

        public static string SaveFolder { get { return Path.Combine(ModPaths.Folder, "SaveFile"); } }
        public static string BackupFolder { get { return Path.Combine(SaveFolder, "Backup_Craft"); } }
        public static string ImageFolder { get { return Path.Combine(SaveFolder, "Image"); } }

        /// <summary>
        /// Throws when a folder cannot be created; callers catch.
        /// </summary>
        public static void EnsureFolders() {
            Directory.CreateDirectory(BackupFolder);
            Directory.CreateDirectory(ImageFolder);
        }

        /// <summary>
        /// Writes the ship as the game saves a craft, to a new file, and returns its full path. The
        /// millisecond timestamp plus eight GUID hex digits keep two saves apart. Any failure
        /// throws, so the caller stops before changing the craft.
        /// </summary>
        public static string Save(ShipConstruct ship, string reason) {
            if (ship == null) throw new InvalidOperationException(L10n.Text("먼저 기체를 불러오세요."));
            ConfigNode node = ship.SaveShip();
            if (node == null) throw new InvalidOperationException(L10n.Text("기체 백업을 저장하지 못했습니다."));
            Directory.CreateDirectory(BackupFolder);
            string path = Path.GetFullPath(Path.Combine(BackupFolder, SafeComponent(ship.shipName, "Untitled") + "_" +
                SafeComponent(reason, "Backup") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" +
                Guid.NewGuid().ToString("N").Substring(0, 8) + ".craft"));
            if (File.Exists(path) || !node.Save(path) || !File.Exists(path))
                throw new IOException(L10n.Text("기체 백업을 저장하지 못했습니다.") + " " + path);
            return path;
        }

        /// <summary>
        /// One file-name component: characters invalid on any system become '_', and trailing dots
        /// and spaces are dropped. An empty result, "." or ".." gives fallback.
        /// </summary>
        public static string SafeComponent(string name, string fallback) {
            if (string.IsNullOrEmpty(name)) return fallback;
            var text = new StringBuilder(name.Length);
            foreach (char c in name.Trim()) text.Append(c < 32 || Invalid.Contains(c) ? '_' : c);
            string value = text.ToString().TrimEnd('.', ' ');
            if (value.Length > 64) value = value.Substring(0, 64).TrimEnd('.', ' ');
            return value.Length == 0 || value == "." || value == ".." ? fallback : value;
        }
    }
}
