/*
 * Keeps a JSON record under the game root that maps each normalized relative path to the hash,
 * size, attributes and last-write time the launcher last accepted for that file. The static
 * writers each load the file, change the case-insensitive Files dictionary and save it again, and
 * all of them swallow I/O and parse errors. MatchesBuild compares stored rows with the manifest by
 * hash and size only. VerifyDiskAgainstManifestAndRefreshMap needs a scan dictionary filled
 * beforehand, keyed in the shape GetExistingFilesMapKey produces. It also needs a map row for
 * every manifest path, so a writer must have run before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MHLab.Patch.Core.IO;
using MHLab.Patch.Core.Serializing;
using MHLab.Patch.Core.Utilities;

namespace MHLab.Patch.Core.Client
{
    /// <summary>
    /// <para><see cref="GameFileHashMap"/> is a small JSON manifest of files the launcher trusts for <b>integrity checks</b>.
    /// It is <b>not</b> “everything that exists on disk”: rows are added via <see cref="RecordFileEntry"/> and
    /// <see cref="WriteFromBuildDefinition"/>. <see cref="MatchesBuild"/> is true iff the map is
    /// non-empty and every manifest row is already satisfied (hash + size; timestamp is ignored).</para>
    /// <para>It lives under the game root as <see cref="FileName"/>.</para>
    /// <para>
    /// Start-time verification (see <see cref="VerifyDiskAgainstManifestAndRefreshMap"/>): for every row in the build definition,
    /// resolve disk via the in-memory <c>ExistingFilesMap</c> from the last scan and compare size + timestamp; if that does not match,
    /// read the file and require its hash to equal the manifest hash. On success the map row is updated from disk.
    /// </para>
    /// </summary>
    public sealed class GameFileHashMap : IJsonSerializable {
        public const string FileName = "launcher_file_hashes.json";

        /// <summary>
        /// On-disk path: <c>launcher_file_hashes.json</c> directly under the game root.
        /// </summary>
        public static string GetPath(string gameRoot) {
            // An empty root yields the bare file name, which the File APIs resolve against the
            // process's current directory.
            if (string.IsNullOrEmpty(gameRoot)) {
                return FileName;
            }
            return Path.Combine(gameRoot, FileName);
        }

        public static GameFileHashMap TryLoad(string path) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                return null;
            }
            // Any read or parse failure returns null, the same as a missing file, so
            // RecordFileEntry and WriteFromBuildDefinition then start from an empty map and
            // overwrite a corrupt file.
            try {
                var text = File.ReadAllText(path, Encoding.UTF8);
                var m = new GameFileHashMap();
                JsonUtility.Parse(m, text);
                return m;
            } catch { }
            return null;
        }

        /// <summary>
        /// Failures such as a locked file are swallowed, so the caller cannot tell whether the file
        /// was actually removed.
        /// </summary>
        public static void TryDelete(string gameRoot) {
            try {
                var p = GetPath(gameRoot);
                if (File.Exists(p)) {
                    File.Delete(p);
                }
            }
            catch { }
        }

        /// <summary>
        /// Record a full manifest row.
        /// </summary>
        public static void RecordFileEntry(string gameRoot, BuildDefinitionEntry entry) {
            // Rows without a relative path are ignored because the normalized path is the
            // dictionary key.
            if (string.IsNullOrEmpty(gameRoot) || entry == null || string.IsNullOrEmpty(entry.RelativePath)) {
                return;
            }
            try {
                var path = GetPath(gameRoot);
                // Each call reads and rewrites the whole file for one row;
                // WriteFromBuildDefinition does the same work with one load and at most one save
                // for a whole list.
                var map = TryLoad(path) ?? new GameFileHashMap();
                var key = NormalizePath(entry.RelativePath);
                // The clone has a normalized path and a non-null hash, and it is a separate object
                // from the caller's entry.
                var newRow = CloneEntry(entry);
                BuildDefinitionEntry existing;
                // If the stored row already matches in path, hash, size, attributes and last-write
                // minute, the file is left untouched.
                if (map.Files.TryGetValue(key, out existing) && ManifestRowsEquivalent(existing, newRow)) {
                    return;
                }
                map.Files[key] = newRow;
                map.Save(path);
            } catch { }
        }

        /// <summary>
        /// Remove a single row from <c>launcher_file_hashes.json</c> for <paramref name="relativePath"/> (manifest-relative, same key as <see cref="RecordFileEntry"/>).
        /// </summary>
        public static void RemoveFileHash(string gameRoot, string relativePath) {
            if (string.IsNullOrEmpty(gameRoot) || string.IsNullOrEmpty(relativePath)) {
                return;
            }
            try {
                var path = GetPath(gameRoot);
                var map = TryLoad(path);
                // With no readable map there is nothing to remove, and no file is created.
                if (map == null) {
                    return;
                }
                // Removing an absent key is harmless, but the map is still saved, so the file is
                // rewritten even when nothing changed.
                map.Files.Remove(NormalizePath(relativePath));
                map.Save(path);
            } catch { }
        }

        /// <summary>
        /// Add or update rows from a full manifest list.
        /// </summary>
        public static void WriteFromBuildDefinition(string gameRoot, BuildDefinitionEntry[] entries) {
            // Rows already in the map that are absent from entries are kept; this only adds or
            // overwrites rows.
            if (string.IsNullOrEmpty(gameRoot) || entries == null) {
                return;
            }
            try {
                var path = GetPath(gameRoot);
                var map = TryLoad(path) ?? new GameFileHashMap();
                // When no file exists, dirty starts true, so even a list with no usable rows
                // writes an empty map. An existing but unreadable file is rewritten only if some
                // row changes.
                var dirty = !File.Exists(path);
                foreach (var e in entries) {
                    if (e == null || string.IsNullOrEmpty(e.RelativePath)) {
                        continue;
                    }
                    var key = NormalizePath(e.RelativePath);
                    var newRow = CloneEntry(e);
                    BuildDefinitionEntry existing;
                    // Example: a stored row with the same hash and size but a last-write time one
                    // minute later is not equivalent, so it is replaced and the file is saved.
                    if (!map.Files.TryGetValue(key, out existing) || !ManifestRowsEquivalent(existing, newRow)) {
                        map.Files[key] = newRow;
                        dirty = true;
                    }
                }
                if (dirty) {
                    map.Save(path);
                }
            } catch { }
        }

        /// <summary>
        /// True if every manifest row is already verified by the map (hash + size, no full-file hashing) — timestamp is not
        /// compared — i.e. full per-file launch integrity may be skipped.
        /// False when there are no manifest rows or any path is not yet recorded.
        /// </summary>
        public bool MatchesBuild(BuildDefinitionEntry[] entries) {
            // An empty manifest returns false, so a blank build definition can never let launch
            // skip verification.
            if (entries == null || entries.Length == 0) {
                return false;
            }
            foreach (var entry in entries) {
                // Null or pathless rows are skipped; a manifest made only of such rows therefore
                // returns true.
                if (entry == null || string.IsNullOrEmpty(entry.RelativePath)) {
                    continue;
                }
                var key = NormalizePath(entry.RelativePath);
                BuildDefinitionEntry saved;
                if (!Files.TryGetValue(key, out saved) || saved == null) {
                    return false;
                }
                // Only hash and size count here, so a row that verification refreshed with the
                // disk timestamp and attributes still matches the manifest row.
                if (!ManifestRowsHashAndSizeMatch(saved, entry)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether <paramref name="saved"/> and <paramref name="remote"/> describe the same on-disk content:
        /// normalized relative path, equal hash string, equal size. Last-write time is <b>not</b> compared.
        /// </summary>
        public static bool ManifestRowsHashAndSizeMatch(BuildDefinitionEntry saved, BuildDefinitionEntry remote) {
            if (saved == null || remote == null) {
                return false;
            }
            // Both paths are normalized, so "a\b.dll" and "a/b.dll" match. This comparison is
            // ordinal and case-sensitive, unlike lookups in the Files dictionary.
            if (NormalizePath(saved.RelativePath) != NormalizePath(remote.RelativePath)) {
                return false;
            }
            // A null hash and an empty hash are treated as equal.
            if ((saved.Hash ?? string.Empty) != (remote.Hash ?? string.Empty)) {
                return false;
            }
            if (saved.Size != remote.Size) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Full row compare: path, hash, size, attributes, and last-write time (minute bucket on UTC).
        /// </summary>
        public static bool ManifestRowsEquivalent(BuildDefinitionEntry a, BuildDefinitionEntry b) {
            if (a == null || b == null) {
                return false;
            }
            if (NormalizePath(a.RelativePath) != NormalizePath(b.RelativePath)) {
                return false;
            }
            if ((a.Hash ?? string.Empty) != (b.Hash ?? string.Empty)) {
                return false;
            }
            if (a.Size != b.Size) {
                return false;
            }
            if (a.Attributes != b.Attributes) {
                return false;
            }
            // Example: 10:15:00 and 10:15:59 UTC are equivalent, while 10:15:59 and 10:16:00 fall
            // in different minute buckets and are not.
            return LastWritingMatchesManifest(a.LastWriting, b.LastWriting);
        }

        /// <summary>
        /// Key shape used by the existing-files map: the game path of <paramref name="relativePath"/> relative to the root path.
        /// </summary>
        public static string GetExistingFilesMapKey(ILauncherSettings settings, IFileSystem fileSystem, string relativePath) {
            if (settings == null || fileSystem == null || string.IsNullOrEmpty(relativePath)) {
                return string.Empty;
            }

            // Builds the sanitized absolute path of the file under the game path, then strips the
            // sanitized root path from that text to get a root-relative key.
            var filePath = fileSystem.SanitizePath(fileSystem.CombinePaths(settings.GetGamePath(), relativePath));
            var relFile = filePath.FullPath;
            // String.Replace removes every occurrence of the root text. VerifyDisk looks this
            // result up in the scan dictionary exactly as returned, so it must match how the scan
            // built its keys.
            relFile = relFile.Replace(fileSystem.SanitizePath((FilePath)settings.RootPath).FullPath, string.Empty);
            // Example: root "C:/Game" and file "C:/Game/bin/x.dll" give "/bin/x.dll", then
            // "bin/x.dll". Only a leading forward slash is trimmed.
            if (relFile.StartsWith("/", StringComparison.Ordinal)) {
                relFile = relFile.Substring(1);
            }

            return relFile;
        }

        /// <summary>
        /// Start-of-launch integrity: every build definition row must have a map row. Each row is resolved on disk
        /// via the in-memory scan dictionary (<paramref name="existingFilesMap"/>), then size+UTC minute match,
        /// then hash. Returns true when repair is needed.
        /// </summary>
        public static bool VerifyDiskAgainstManifestAndRefreshMap(
            string gameRoot,
            string versionLabel,
            GameFileHashMap map,
            BuildDefinitionEntry[] manifest,
            ILauncherSettings settings,
            IFileSystem fileSystem,
            Dictionary<string, LocalFileInfo> existingFilesMap,
            Action<int, int, string> onProgress = null,
            Action<string> log = null) {
            // Captured by the ReportThrottled closure and set only after the argument checks, so
            // throttling uses the manifest length.
            var total = 0;
            Action<string> WriteLog = delegate(string m) {
                if (log != null) {
                    log(m);
                }
            };
            Action<int, string> ReportThrottled = delegate(int done, string displayPath) {
                if (onProgress == null) {
                    return;
                }

                // Example with 300 rows: progress is reported at rows 1, 128, 256 and 300, plus
                // the explicit start and end calls.
                if (done == total || done == 1 || (done % 128) == 0) {
                    onProgress(done, total, displayPath ?? string.Empty);
                }
            };

            // Bad arguments report repair needed rather than success, so a missing input can never
            // pass verification.
            if (string.IsNullOrEmpty(gameRoot)
                || map == null
                || manifest == null
                || settings == null
                || fileSystem == null
                || existingFilesMap == null) {
                WriteLog("VerifyDisk: abort bad args (gameRoot/map/manifest/settings/fileSystem/existingFilesMap null)");
                return true;
            }

            total = manifest.Length;
            // An empty manifest reports no repair needed, whereas MatchesBuild returns false for
            // the same input.
            if (total == 0) {
                WriteLog("VerifyDisk: manifest empty — return OK (no rows)");
                return false;
            }

            var mapPath = GetPath(gameRoot);
            var dirty = false;
            var gameBase = settings.GetGamePath();
            WriteLog(
                "VerifyDisk: start entries=" + total
                + " gameRoot=" + gameRoot
                + " mapFile=" + mapPath
                + " map.Rows=" + map.Files.Count
                + " versionLabel=" + versionLabel
                + " gameBase=" + gameBase
                + " ExistingFilesMap.Count=" + existingFilesMap.Count);

            onProgress?.Invoke(0, total, string.Empty);

            int fastSkipped = 0;
            int hashed = 0;
            int skippedNullPath = 0;
            int scanDriftLog = 0;

            // The loop returns true at the first failing row. Rows refreshed in memory before that
            // point are not saved, because the save happens only after the loop completes.
            for (var i = 0; i < manifest.Length; i++) {
                var file = manifest[i];
                // Null or pathless rows are counted and skipped rather than treated as failures.
                if (file == null || string.IsNullOrEmpty(file.RelativePath)) {
                    skippedNullPath++;
                    ReportThrottled(i + 1, string.Empty);
                    continue;
                }

                var relPath = file.RelativePath;
                var key = NormalizePath(relPath);

                // A missing map row fails the whole check even if the file on disk is correct,
                // because only the writer methods add rows.
                if (!map.Files.ContainsKey(key)) {
                    WriteLog("VerifyDisk: FAIL no map row for manifest key=" + key + " idx=" + i);
                    return true;
                }

                var scanKey = GetExistingFilesMapKey(settings, fileSystem, relPath);
                LocalFileInfo scanInfo;
                // The fast path trusts the earlier scan, not a fresh disk query; a file absent
                // from the scan means repair is needed.
                if (string.IsNullOrEmpty(scanKey)
                    || !existingFilesMap.TryGetValue(scanKey, out scanInfo)
                    || scanInfo == null) {
                    WriteLog(
                        "VerifyDisk: FAIL ExistingFilesMap miss idx=" + i + " rel=" + relPath
                        + " scanKey=" + (scanKey ?? "(null)")
                        + " emptyScanKey=" + string.IsNullOrEmpty(scanKey));
                    return true;
                }

                // A matching size and last-write minute are accepted without hashing, and the map
                // row is not refreshed on this path.
                var okSize = scanInfo.Size == file.Size;
                var okTime = LastWritingMatchesManifest(scanInfo.LastWriting, file.LastWriting);
                if (okSize && okTime) {
                    fastSkipped++;
                    ReportThrottled(i + 1, relPath);
                    continue;
                }

                // At most eight drift lines are logged per run, to keep the log short when many
                // files differ.
                if (scanDriftLog < 8) {
                    WriteLog(
                        "VerifyDisk: drift idx=" + i + " rel=" + relPath + " sizeOk=" + okSize + " lwOk=" + okTime
                        + " diskSize=" + scanInfo.Size + " manifestSize=" + file.Size
                        + " scanLw=" + scanInfo.LastWriting.ToString("O") + " manifestLw=" + file.LastWriting.ToString("O"));
                    scanDriftLog++;
                }

                // Because the scan disagreed with the manifest, the file is now checked directly
                // on disk.
                var path = fileSystem.CombinePaths(gameBase, relPath);
                if (!fileSystem.FileExists(path)) {
                    WriteLog("VerifyDisk: FAIL file missing after drift idx=" + i + " rel=" + relPath + " path=" + path.FullPath);
                    return true;
                }

                LocalFileInfo actual;
                try {
                    // The disk metadata read here becomes the refreshed map row if the hash check
                    // passes.
                    actual = fileSystem.GetFileInfo(path);
                } catch (Exception ex) {
                    WriteLog("VerifyDisk: FAIL GetFileInfo idx=" + i + " rel=" + relPath + " " + ex.GetType().Name + ": " + ex.Message);
                    return true;
                }

                string actualHash;
                try {
                    // A null hash becomes empty, so it can only match a manifest row whose hash is
                    // null or empty.
                    actualHash = Hashing.GetFileHash(path.FullPath, fileSystem) ?? string.Empty;
                } catch (Exception ex) {
                    WriteLog("VerifyDisk: FAIL GetFileHash idx=" + i + " rel=" + relPath + " " + ex.GetType().Name + ": " + ex.Message);
                    return true;
                }

                hashed++;
                var expected = file.Hash ?? string.Empty;
                // The comparison is ordinal, so hash strings that differ only in letter case count
                // as a mismatch.
                if (!string.Equals(actualHash, expected, StringComparison.Ordinal)) {
                    WriteLog(
                        "VerifyDisk: FAIL hash mismatch idx=" + i + " rel=" + relPath + " expectedPrefix="
                        + (file.Hash != null && file.Hash.Length > 12 ? file.Hash.Substring(0, 12) : file.Hash)
                        + "… actualPrefix=" + (actualHash.Length > 12 ? actualHash.Substring(0, 12) : actualHash) + "…");
                    return true;
                }

                // The new row keeps the manifest hash, which was just confirmed, but takes its
                // size, timestamp and attributes from disk.
                var fresh = new BuildDefinitionEntry {
                    RelativePath = key,
                    Size = actual.Size,
                    LastWriting = actual.LastWriting,
                    Attributes = actual.Attributes,
                    Hash = file.Hash ?? string.Empty,
                };
                BuildDefinitionEntry cur;
                // The row is replaced and marked dirty only when it differs, so unchanged files
                // cause no save.
                if (!map.Files.TryGetValue(key, out cur) || !ManifestRowsEquivalent(cur, fresh)) {
                    map.Files[key] = fresh;
                    dirty = true;
                }

                ReportThrottled(i + 1, relPath);
            }

            onProgress?.Invoke(total, total, string.Empty);

            // The map is written once, after all rows have passed.
            if (dirty) {
                map.Save(mapPath);
                WriteLog("VerifyDisk: saved map (dirty) path=" + mapPath);
            }

            WriteLog(
                "VerifyDisk: OK fastSkip=" + fastSkipped + " hashed=" + hashed + " skippedNullPath=" + skippedNullPath
                + " dirtySaved=" + dirty + " repairNeeded=false");
            return false;
        }

        /// <summary>
        /// Compares instants truncated to whole UTC minutes, so differences in seconds are ignored.
        /// </summary>
        private static bool LastWritingMatchesManifest(DateTime a, DateTime b) {
            return UtcMinuteBucket(a) == UtcMinuteBucket(b);
        }

        /// <summary>
        /// Minute bucket of the UTC instant; unspecified kinds are treated as UTC.
        /// </summary>
        private static long UtcMinuteBucket(DateTime dt) {
            // Local times are converted to UTC, but unspecified times are relabelled as UTC
            // without shifting their clock value.
            DateTime instant = dt.Kind == DateTimeKind.Utc
                ? dt
                : dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            // With 600,000,000 ticks per minute, integer division drops seconds and fractions, so
            // 10:15:42 falls in the same bucket as 10:15:00.
            return instant.Ticks / TimeSpan.TicksPerMinute;
        }

        /// <summary>
        /// The copy has a normalized path and an empty string instead of a null hash; all other
        /// fields are copied as they are.
        /// </summary>
        public static BuildDefinitionEntry CloneEntry(BuildDefinitionEntry e) {
            if (e == null) {
                return null;
            }
            return new BuildDefinitionEntry {
                RelativePath = NormalizePath(e.RelativePath),
                Size = e.Size,
                LastWriting = e.LastWriting,
                Hash = e.Hash ?? string.Empty,
                Attributes = e.Attributes,
            };
        }

        /// <summary>
        /// Only backslashes are replaced. Case and any leading slash are kept, and null becomes an
        /// empty string.
        /// </summary>
        public static string NormalizePath(string relativePath) {
            return (relativePath ?? string.Empty).Replace('\\', '/');
        }

        /// <summary>Optional marker read from the JSON. Not used for verification.</summary>
        public string Version { get; set; } = string.Empty;
        /// <summary>Normalized manifest paths (forward slashes) → same metadata as <see cref="BuildDefinitionEntry"/> rows.</summary>
        public Dictionary<string, BuildDefinitionEntry> Files { get; } = new Dictionary<string, BuildDefinitionEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing parent directory is created first. All errors are swallowed, so a failed write
        /// leaves the caller unaware and the previous file in place.
        /// </summary>
        public void Save(string path) {
            try {
                var d = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(d)) {
                    Directory.CreateDirectory(d);
                }
                var sb = new StringBuilder();
                ToJsonNode().WriteToStringBuilder(sb, 0, 2, JsonTextMode.Indent);
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            } catch { }
        }

        public string ToJson() {
            var sb = new StringBuilder();
            ToJsonNode().WriteToStringBuilder(sb, 0, 2, JsonTextMode.Indent);
            return sb.ToString();
        }

        public JsonNode ToJsonNode() {
            var root = new JsonObject();
            var list = new JsonArray();
            // Rows are written sorted case-insensitively by key, so repeated saves of the same
            // data produce the same text. Null rows are dropped, and each row is cloned so its
            // path is written normalized.
            foreach (var kv in Files.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) {
                if (kv.Value == null) {
                    continue;
                }
                list.Add(CloneEntry(kv.Value).ToJsonNode());
            }

            // The root object written here contains only the "files" array.
            root.Add("files", list);
            return root;
        }

        public void FromJson(JsonNode n) {
            Version = n.HasKey("v") ? n["v"].Value : string.Empty;
            Files.Clear();
            // A missing or non-array "files" value leaves the map empty after Clear.
            if (!n.HasKey("files") || !n["files"].IsArray) {
                return;
            }
            var arr = n["files"].AsArray;
            for (var i = 0; i < arr.Count; i++) {
                var it = arr[i];
                if (!it.IsObject) {
                    continue;
                }
                // Two row shapes are accepted. Full rows are read by
                // BuildDefinitionEntry.FromJson. Compact "p"/"h" rows carry only a path and hash,
                // and their other fields keep BuildDefinitionEntry defaults.
                if (it.HasKey("RelativePath")) {
                    var e = new BuildDefinitionEntry();
                    e.FromJson(it);
                    if (!string.IsNullOrEmpty(e.RelativePath)) {
                        // A later row whose key matches an earlier one, ignoring case, replaces
                        // it.
                        Files[NormalizePath(e.RelativePath)] = e;
                    }
                } else if (it.HasKey("p")) {
                    var path = it["p"].Value;
                    var hash = it.HasKey("h") ? it["h"].Value : string.Empty;
                    if (!string.IsNullOrEmpty(path)) {
                        Files[NormalizePath(path)] = new BuildDefinitionEntry {
                            RelativePath = NormalizePath(path),
                            Hash = hash ?? string.Empty,
                        };
                    }
                }
            }
        }
    }
}
