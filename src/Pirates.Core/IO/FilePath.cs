namespace MHLab.Patch.Core.IO
{
    /// <summary>
    /// A path on the file system, as <see cref="IFileSystem"/> takes and returns it.
    /// </summary>
    public sealed class FilePath
    {
        public string FullPath { get; }

        public FilePath(string fullPath) {
            // Null becomes empty, so FullPath is never null.
            FullPath = fullPath ?? string.Empty;
        }

        public static explicit operator FilePath(string path) {
            return new FilePath(path);
        }
    }
}
