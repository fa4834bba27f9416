using System.IO;

namespace CraftSettings {
    public static class ModPaths {
        /// <summary>
        /// The install folder GameData/CraftHelper under the game's root. It is read on every use,
        /// so it follows KSPUtil.ApplicationRootPath once the game has set it.
        /// </summary>
        public static string Folder {
            get { return Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/CraftHelper")); }
        }
    }
}
