using System.IO;

namespace MHLab.Patch.Core.IO
{
    /// <summary>
    /// The file operations the patcher goes through, so that callers choose the disk they run on.
    /// </summary>
    public interface IFileSystem
    {
        FilePath CombinePaths(string basePath, string relativePath);

        /// <summary>The same path with forward slashes only.</summary>
        FilePath SanitizePath(FilePath path);

        bool FileExists(FilePath path);

        LocalFileInfo GetFileInfo(FilePath path);

        /// <summary>
        /// The caller owns the returned stream and must dispose it, as Hashing does.
        /// </summary>
        Stream OpenRead(FilePath path);
    }
}
