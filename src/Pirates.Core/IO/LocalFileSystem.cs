/*
 * Implements the patcher's file operations directly on the disk. Each FilePath is unwrapped to
 * FullPath for the File or FileInfo call. GetFileInfo returns the size, UTC write time and
 * attributes that build rows compare. SanitizePath only turns backslashes into forward slashes.
 */
using System.IO;

namespace MHLab.Patch.Core.IO
{
    /// <summary>
    /// <see cref="IFileSystem"/> on the real disk.
    /// </summary>
    public sealed class LocalFileSystem : IFileSystem
    {
        public FilePath CombinePaths(string basePath, string relativePath) {
            return new FilePath(Path.Combine(basePath, relativePath));
        }

        public FilePath SanitizePath(FilePath path) {
            return new FilePath(path.FullPath.Replace('\\', '/'));
        }

        public bool FileExists(FilePath path) {
            return File.Exists(path.FullPath);
        }

        public LocalFileInfo GetFileInfo(FilePath path) {
            var info = new FileInfo(path.FullPath);
            return new LocalFileInfo {
                Size = info.Length,
                LastWriting = info.LastWriteTimeUtc,
                Attributes = info.Attributes,
            };
        }

        public Stream OpenRead(FilePath path) {
            return File.OpenRead(path.FullPath);
        }
    }
}
