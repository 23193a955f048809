/*
 * Builds absolute paths inside the game's folder under the user's Documents directory: one for the
 * cached remote launcher configuration and one for the log directory. Both return null when the
 * Documents path is empty or building the path throws, so callers must check for null. Neither
 * method creates any directory.
 */
using System;
using System.IO;

namespace MHLab.Patch.Core.Client
{
    /// <summary>
    /// Paths under <see cref="Environment.SpecialFolder.Personal"/> (Documents + <c>Pirates of the Burning Sea</c>).
    /// </summary>
    public static class PotbsDocumentsLogPaths
    {
        /// <summary>
        /// Shared by both methods as the folder under Documents.
        /// </summary>
        public const string LogSubFolder = "Pirates of the Burning Sea";
        public const string LogDirName = "log";

        /// <summary>Path of the cached remote launcher configuration (<c>launcher_config.cache.ini</c>).</summary>
        public static string GetLauncherRemoteConfigCachePath() {
            try {
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // An empty result from GetFolderPath would otherwise produce a path relative to
                // the current directory, so null is returned instead.
                if (string.IsNullOrEmpty(documents)) {
                    return null;
                }

                var baseDir = Path.Combine(documents, LogSubFolder);
                // GetFullPath can throw on invalid path text; the catch turns that into null.
                return Path.GetFullPath(Path.Combine(baseDir, "launcher_config.cache.ini"));
            } catch {
                return null;
            }
        }

        /// <summary>
        /// <c>My Documents/Pirates of the Burning Sea/log</c>.
        /// </summary>
        public static string GetLogDirectoryPath() {
            try {
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrEmpty(documents)) {
                    return null;
                }

                var baseDir = Path.Combine(documents, LogSubFolder);
                // Only the path is returned; the directory may not exist yet.
                return Path.GetFullPath(Path.Combine(baseDir, LogDirName));
            } catch {
                return null;
            }
        }
    }
}
