// The launcher's start-time check on a folder: <root folder>/Game holds the game files.
// The build definition is made here from the files under the game path, standing in for the one the patch server sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MHLab.Patch.Core.Client;
using MHLab.Patch.Core.Client.IO;
using MHLab.Patch.Core.IO;
using MHLab.Patch.Core.Utilities;

var fileSystem = new LocalFileSystem();
// With exactly one argument the root becomes an absolute path; with none or several it stays
// empty, and the check below then ends in the usage message.
var settings = new LauncherSettings { RootPath = args.Length == 1 ? Path.GetFullPath(args[0]) : string.Empty };
var gameRoot = settings.GetGamePath();
// Gathers every file under the game folder and its subfolders for the build, leaving out any file
// named GameFileHashMap.FileName.
var files = args.Length == 1 && Directory.Exists(gameRoot)
    ? Directory.GetFiles(gameRoot, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != GameFileHashMap.FileName).ToArray()
    : new string[0];
// A missing argument, an absent Game folder and an empty one all end here with exit code 1.
if (files.Length == 0) {
    Console.Error.WriteLine("usage: dotnet run --project examples/LaunchCheck -- <root folder whose Game folder holds files>");
    return 1;
}

var build = new List<BuildDefinitionEntry>();
var existingFilesMap = new Dictionary<string, LocalFileInfo>();
foreach (var file in files) {
    var info = fileSystem.GetFileInfo((FilePath)file);
    var entry = new BuildDefinitionEntry {
        RelativePath = GameFileHashMap.NormalizePath(Path.GetRelativePath(gameRoot, file)),
        Hash = Hashing.GetFileHash(file, fileSystem),
        Size = info.Size,
        LastWriting = info.LastWriting,
        Attributes = info.Attributes,
    };
    build.Add(entry);
    // Keys the scan the same way the verifier looks rows up; the tests expect row "dir/a.bin" to
    // get the key "Game/dir/a.bin".
    existingFilesMap[GameFileHashMap.GetExistingFilesMapKey(settings, fileSystem, entry.RelativePath)] = info;
}

var manifest = build.ToArray();
var mapPath = GameFileHashMap.GetPath(gameRoot);
var map = GameFileHashMap.TryLoad(mapPath);
// MatchesBuild compares only hash and size, and is false for a null or empty build, as the tests
// show.
Console.WriteLine("map satisfies build: " + (map != null && map.MatchesBuild(manifest)));

// With no map on disk an empty map is passed, which the tests show needs repair as soon as the
// build has a row.
var repairNeeded = GameFileHashMap.VerifyDiskAgainstManifestAndRefreshMap(
    gameRoot,
    "local",
    map ?? new GameFileHashMap(),
    manifest,
    settings,
    fileSystem,
    existingFilesMap,
    (done, total, path) => Console.WriteLine("progress " + done + "/" + total + " " + path),
    Console.WriteLine);
Console.WriteLine("repair needed: " + repairNeeded);
if (repairNeeded) {
    // Nothing is downloaded here: the map is rewritten from the build just read off disk, so a
    // later run over unchanged files can match it.
    GameFileHashMap.WriteFromBuildDefinition(gameRoot, manifest);
    Console.WriteLine("recorded " + manifest.Length + " rows in " + mapPath);
}

// The tests expect twice the processor count clamped to 4..48, so 8 cores give 16 workers.
Console.WriteLine("download workers: " + DownloadWorkerCount.Recommended());
Console.WriteLine("log folder: " + (PotbsDocumentsLogPaths.GetLogDirectoryPath() ?? "(no Documents folder)"));
Console.WriteLine("remote config cache: " + (PotbsDocumentsLogPaths.GetLauncherRemoteConfigCachePath() ?? "(no Documents folder)"));
return 0;
