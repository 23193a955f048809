using System.IO;

namespace MHLab.Patch.Core.Client
{
    /// <summary>
    /// <see cref="ILauncherSettings"/> with the game in <see cref="GameFolderName"/> under <see cref="RootPath"/>.
    /// </summary>
    public sealed class LauncherSettings : ILauncherSettings
    {
        public const string GameFolderName = "Game";

        public string RootPath { get; set; }

        /// <summary>
        /// An empty RootPath gives plain "Game", resolved against the working folder; a null one
        /// throws.
        /// </summary>
        public string GetGamePath() {
            return Path.Combine(RootPath, GameFolderName);
        }
    }
}
