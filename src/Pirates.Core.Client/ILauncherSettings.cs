namespace MHLab.Patch.Core.Client
{
    /// <summary>
    /// Where the launcher and the game live.
    /// </summary>
    public interface ILauncherSettings
    {
        /// <summary>The launcher's root folder.</summary>
        string RootPath { get; }

        /// <summary>The game's folder under <see cref="RootPath"/>.</summary>
        string GetGamePath();
    }
}
