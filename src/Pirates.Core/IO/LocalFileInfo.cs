using System;
using System.IO;

namespace MHLab.Patch.Core.IO
{
    /// <summary>
    /// What a scan of the disk knows of one file.
    /// </summary>
    public sealed class LocalFileInfo
    {
        /// <summary>
        /// In bytes; FileInfo.Length for LocalFileSystem.
        /// </summary>
        public long Size { get; set; }
        /// <summary>Last write time, UTC.</summary>
        public DateTime LastWriting { get; set; }
        public FileAttributes Attributes { get; set; }
    }
}
