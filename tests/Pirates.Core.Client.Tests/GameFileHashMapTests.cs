/*
 * Tests the game file hash map against real files. Each test instance gets a fresh temporary root,
 * which Dispose deletes. WriteFile writes a file and builds its row from disk, and Scan builds the
 * existing-files map keyed the launcher's way. Verify runs the start-time check on the two.
 * Changed copies a row before altering it. Other tests cover loading old and damaged map files,
 * escaping, the worker count and the Documents paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MHLab.Patch.Core.Client.IO;
using MHLab.Patch.Core.IO;
using MHLab.Patch.Core.Utilities;
using Xunit;

namespace MHLab.Patch.Core.Client.Tests
{
    public sealed class GameFileHashMapTests : IDisposable
    {
        private readonly LauncherSettings settings = new LauncherSettings { RootPath = Directory.CreateTempSubdirectory().FullName };
        private readonly LocalFileSystem fileSystem = new LocalFileSystem();

        private string GameRoot => settings.GetGamePath();

        private string MapPath => GameFileHashMap.GetPath(GameRoot);

        public void Dispose() {
            Directory.Delete(settings.RootPath, true);
        }

        /// <summary>Writes a file under the game path and returns its build definition row, read from disk.</summary>
        private BuildDefinitionEntry WriteFile(string relativePath, string text) {
            var path = Path.Combine(GameRoot, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            var info = fileSystem.GetFileInfo((FilePath)path);
            return new BuildDefinitionEntry {
                RelativePath = relativePath,
                Hash = Hashing.GetFileHash(path, fileSystem),
                Size = info.Size,
                LastWriting = info.LastWriting,
                Attributes = info.Attributes,
            };
        }

        /// <summary>The launcher's scan of the rows' files, keyed as the existing-files map is.</summary>
        private Dictionary<string, LocalFileInfo> Scan(params BuildDefinitionEntry[] entries) {
            var scan = new Dictionary<string, LocalFileInfo>();
            foreach (var e in entries) {
                var key = GameFileHashMap.GetExistingFilesMapKey(settings, fileSystem, e.RelativePath);
                // Reads size and time at call time, so a scan taken before a file changes keeps
                // the old values.
                scan[key] = fileSystem.GetFileInfo(fileSystem.CombinePaths(GameRoot, e.RelativePath));
            }
            return scan;
        }

        private bool Verify(GameFileHashMap map, BuildDefinitionEntry[] build, Dictionary<string, LocalFileInfo> scan) {
            return GameFileHashMap.VerifyDiskAgainstManifestAndRefreshMap(GameRoot, "1", map, build, settings, fileSystem, scan);
        }

        private static BuildDefinitionEntry Changed(BuildDefinitionEntry entry, Action<BuildDefinitionEntry> change) {
            // Works on a clone so the caller's row, often still in a map or build, stays
            // unchanged.
            var copy = GameFileHashMap.CloneEntry(entry);
            change(copy);
            return copy;
        }

        [Fact]
        public void RecordedRowsLoadBackIncludingOlderRows() {
            var a = WriteFile("a.bin", "alpha");
            var b = WriteFile("dir/b.bin", "beta");
            // The test expects both rows afterwards, so writing b's build keeps the row recorded
            // earlier for a.
            GameFileHashMap.RecordFileEntry(GameRoot, a);
            GameFileHashMap.WriteFromBuildDefinition(GameRoot, new[] { b });

            var map = GameFileHashMap.TryLoad(MapPath);
            Assert.Equal(2, map.Files.Count);
            Assert.True(GameFileHashMap.ManifestRowsEquivalent(a, map.Files["a.bin"]));
            Assert.Equal(b.LastWriting, map.Files["dir/b.bin"].LastWriting);
            // The upper-case key finds the same row, so lookups ignore case.
            Assert.Equal(b.Hash, map.Files["DIR/B.BIN"].Hash);

            // An older layout uses short member names p, h and v and a backslash path; the row is
            // expected back under the forward-slash key "old/c.bin".
            File.WriteAllText(MapPath, "{\"v\": \"7\", \"files\": [{\"p\": \"old\\\\c.bin\", \"h\": \"abc\"}]}");
            map = GameFileHashMap.TryLoad(MapPath);
            Assert.Equal("7", map.Version);
            Assert.Equal("abc", map.Files["old/c.bin"].Hash);
        }

        [Fact]
        public void RemovesOneRowAndThenTheWholeFile() {
            GameFileHashMap.WriteFromBuildDefinition(GameRoot, new[] { WriteFile("a.bin", "alpha"), WriteFile("dir/b.bin", "beta") });

            // The backslash path still removes the row stored as "dir/b.bin".
            GameFileHashMap.RemoveFileHash(GameRoot, "dir\\b.bin");
            Assert.Equal(new[] { "a.bin" }, GameFileHashMap.TryLoad(MapPath).Files.Keys);

            GameFileHashMap.TryDelete(GameRoot);
            Assert.False(File.Exists(MapPath));
        }

        [Fact]
        public void RecordedBuildIsMatched() {
            var build = new[] { WriteFile("a.bin", "alpha"), WriteFile("dir/b.bin", "beta") };
            GameFileHashMap.WriteFromBuildDefinition(GameRoot, build);

            Assert.True(GameFileHashMap.TryLoad(MapPath).MatchesBuild(build));
        }

        [Fact]
        public void DriftedFileWithRightHashIsRefreshedAndSaved() {
            var a = WriteFile("a.bin", "alpha");
            var build = new[] { a };
            GameFileHashMap.WriteFromBuildDefinition(GameRoot, build);
            var map = GameFileHashMap.TryLoad(MapPath);
            var later = a.LastWriting.AddHours(1);
            // Only the write time moves, by one hour; the bytes and so the hash stay the same.
            File.SetLastWriteTimeUtc(Path.Combine(GameRoot, "a.bin"), later);

            // No repair is needed, and the saved map now carries the new write time.
            Assert.False(Verify(map, build, Scan(a)));
            Assert.Equal(later, GameFileHashMap.TryLoad(MapPath).Files["a.bin"].LastWriting);
        }

        [Fact]
        public void MatchesBuildComparesHashAndSizeOnly() {
            var a = WriteFile("a.bin", "alpha");
            var map = new GameFileHashMap();
            map.Files["a.bin"] = a;

            // A null or empty build never matches a non-empty map.
            Assert.False(map.MatchesBuild(null));
            Assert.False(map.MatchesBuild(new BuildDefinitionEntry[0]));
            // An extra build row with no map entry fails the match.
            Assert.False(map.MatchesBuild(new[] { a, new BuildDefinitionEntry { RelativePath = "b.bin" } }));
            Assert.False(map.MatchesBuild(new[] { Changed(a, e => e.Hash = "00") }));
            Assert.False(map.MatchesBuild(new[] { Changed(a, e => e.Size++) }));
            // Write time and attributes may differ; only hash and size count here.
            Assert.True(map.MatchesBuild(new[] { Changed(a, e => {
                e.LastWriting = e.LastWriting.AddDays(1);
                e.Attributes = FileAttributes.ReadOnly;
            }) }));
        }

        [Fact]
        public void RowsEquivalentByUtcMinuteAndAttributes() {
            var a = new BuildDefinitionEntry { RelativePath = "a.bin", Hash = "h", Size = 1, LastWriting = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            // A one-minute shift or an added attribute makes the rows differ.
            Assert.False(GameFileHashMap.ManifestRowsEquivalent(a, Changed(a, e => e.LastWriting = e.LastWriting.AddMinutes(1))));
            Assert.False(GameFileHashMap.ManifestRowsEquivalent(a, Changed(a, e => e.Attributes = FileAttributes.Hidden)));

            // A zone ahead of UTC makes ToLocalTime change the clock value; ClearCachedData makes
            // the new TZ take effect, and finally restores the old one.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try {
                // The same instant written as local time still compares equal, so times are
                // compared as UTC.
                Assert.True(GameFileHashMap.ManifestRowsEquivalent(a, Changed(a, e => e.LastWriting = e.LastWriting.ToLocalTime())));
            } finally {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void VerifyNeedsRepairOnEachFailure() {
            var a = WriteFile("a.bin", "alpha");
            var build = new[] { a };
            var map = new GameFileHashMap();
            map.Files["a.bin"] = a;

            // A null scan, a map without the row or a scan without the row needs repair; an empty
            // build does not.
            Assert.True(Verify(map, build, null));
            Assert.False(Verify(map, new BuildDefinitionEntry[0], Scan()));
            Assert.True(Verify(new GameFileHashMap(), build, Scan(a)));
            Assert.True(Verify(map, build, Scan()));

            // "tampered" is 8 bytes against 5 for "alpha", so the size check fails on this fresh
            // scan.
            File.WriteAllText(Path.Combine(GameRoot, "a.bin"), "tampered");
            var scan = Scan(a);
            Assert.True(Verify(map, build, scan));

            File.Delete(Path.Combine(GameRoot, "a.bin"));
            // The scan still lists the file, but the file itself is gone, and repair is needed.
            Assert.True(Verify(map, build, scan));
        }

        [Fact]
        public void UnchangedSizeAndTimePassUnhashed() {
            var a = WriteFile("a.bin", "alpha");
            // Same 5-byte length and the restored write time let the changed bytes pass unhashed.
            WriteFile("a.bin", "ALPHA");
            File.SetLastWriteTimeUtc(Path.Combine(GameRoot, "a.bin"), a.LastWriting);
            var map = new GameFileHashMap();
            map.Files["a.bin"] = a;

            Assert.False(Verify(map, new[] { a }, Scan(a)));
        }

        [Fact]
        public void ExistingFilesMapKeyIsGamePathUnderRoot() {
            // A null settings, a null file system or an empty path gives an empty key.
            Assert.Equal(string.Empty, GameFileHashMap.GetExistingFilesMapKey(null, fileSystem, "a.bin"));
            Assert.Equal(string.Empty, GameFileHashMap.GetExistingFilesMapKey(settings, null, "a.bin"));
            Assert.Equal(string.Empty, GameFileHashMap.GetExistingFilesMapKey(settings, fileSystem, string.Empty));
            Assert.Equal("Game/dir/a.bin", GameFileHashMap.GetExistingFilesMapKey(settings, fileSystem, "dir/a.bin"));
        }

        [Fact]
        public void TryLoadRejectsBadFilesAndSkipsBadRows() {
            Assert.Null(GameFileHashMap.TryLoad(MapPath));

            Directory.CreateDirectory(GameRoot);
            File.WriteAllText(MapPath, "{\"files\": [");
            Assert.Null(GameFileHashMap.TryLoad(MapPath));

            // Rows with an empty path and items that are not objects are skipped; only kept.bin
            // loads.
            File.WriteAllText(MapPath, "{\"files\": [{\"RelativePath\": \"\"}, {\"p\": \"\"}, 3, {\"p\": \"kept.bin\"}]}");
            Assert.Equal(new[] { "kept.bin" }, GameFileHashMap.TryLoad(MapPath).Files.Keys);

            // When files is not an array the map still loads, but empty rather than null.
            File.WriteAllText(MapPath, "{\"files\": {\"p\": \"a.bin\"}}");
            Assert.Empty(GameFileHashMap.TryLoad(MapPath).Files);
        }

        [Fact]
        public void EscapedTextSurvivesSaveAndLoad() {
            var row = new BuildDefinitionEntry { RelativePath = "dir/\"é\u0001.bin", Hash = "a\\b" };
            var map = new GameFileHashMap();
            map.Files[row.RelativePath] = row;
            map.Save(MapPath);

            var loaded = GameFileHashMap.TryLoad(MapPath).Files[row.RelativePath];
            Assert.Equal(row.RelativePath, loaded.RelativePath);
            Assert.Equal(row.Hash, loaded.Hash);
        }

        [Fact]
        public void RecommendedWorkersFollowCpuCount() {
            // For example 2 CPUs give 4 (the floor), 6 give 12 and 30 give 48 (the cap).
            Assert.Equal(Math.Clamp(Environment.ProcessorCount * 2, 4, 48), DownloadWorkerCount.Recommended());
        }

        [Fact]
        public void RecommendedWorkersAreClampedToCallerBounds() {
            // With caller bounds of 1000..2000, any machine with fewer than 500 CPUs lands on the
            // lower bound.
            Assert.Equal(1000, DownloadWorkerCount.Recommended(1000, 2000));
            Assert.Equal(1, DownloadWorkerCount.Recommended(1, 1));
        }

        [Fact]
        public void DocumentsPathsAreUnderTheGameFolder() {
            var home = Environment.GetEnvironmentVariable("HOME");
            // HOME points at the temporary root, both paths are expected under its Documents
            // folder, and finally restores HOME.
            var documents = Directory.CreateDirectory(Path.Combine(settings.RootPath, "Documents")).FullName;
            Environment.SetEnvironmentVariable("HOME", settings.RootPath);
            try {
                var game = Path.Combine(documents, "Pirates of the Burning Sea");
                Assert.Equal(Path.Combine(game, "log"), PotbsDocumentsLogPaths.GetLogDirectoryPath());
                Assert.Equal(Path.Combine(game, "launcher_config.cache.ini"), PotbsDocumentsLogPaths.GetLauncherRemoteConfigCachePath());
            } finally {
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }
    }
}
