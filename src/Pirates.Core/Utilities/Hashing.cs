using System;
using System.Security.Cryptography;
using MHLab.Patch.Core.IO;

namespace MHLab.Patch.Core.Utilities
{
    public static class Hashing
    {
        /// <summary>
        /// SHA-256 of the file's bytes, read through <paramref name="fileSystem"/>, as lowercase hex.
        /// </summary>
        public static string GetFileHash(string path, IFileSystem fileSystem) {
            using (var stream = fileSystem.OpenRead((FilePath)path)) {
                // The 32-byte digest gives a 64-character lowercase hex string.
                return Convert.ToHexStringLower(SHA256.HashData(stream));
            }
        }
    }
}
