using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NORNEZO.Storage;

/// <summary>
/// Fills a new user data folder from what earlier versions left: their user.config (kept by the default
/// settings provider) and the data at the relative default paths of Settings, which they resolved against
/// the program folder or the working folder.
/// </summary>
internal static class UserDataMigration
{
    private static readonly string[] LegacyDataNames = { "retain.json", "save", "log", "recorderLog" };

    /// <summary>
    /// Does anything only when the user data folder does not exist yet. Because the folder is
    /// created first, a second call returns at once, even if some copies failed. The returned
    /// notices list overwritten files and failed copies.
    /// </summary>
    internal static IReadOnlyList<UserDataMigrationNotice> Initialize(UserDataStore store, string baseDirectory,
        string currentDirectory, IEnumerable<string> legacySettingsFiles)
    {
        var notices = new List<UserDataMigrationNotice>();
        if (Directory.Exists(store.DirectoryPath))
            return notices;

        Directory.CreateDirectory(store.DirectoryPath);
        // The sort is ascending by write time, so LastOrDefault takes the newest legacy
        // user.config, or null when there is none.
        string settingsFile = legacySettingsFiles.Where(File.Exists).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
        if (settingsFile is not null)
            Copy(settingsFile, store.ResolvePath(UserDataSettingsProvider.FileName), notices);

        // The working folder comes last: the earlier versions read their relative paths from there.
        foreach (string directory in new[] { baseDirectory, currentDirectory }.Select(Path.GetFullPath)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        foreach (string name in LegacyDataNames)
        {
            // A legacy name can be a file or a folder. A folder is copied recursively, keeping
            // each file's path relative to it.
            string source = Path.Combine(directory, name);
            if (File.Exists(source))
                Copy(source, store.ResolvePath(name), notices);
            else if (Directory.Exists(source))
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    Copy(file, Path.Combine(store.ResolvePath(name), Path.GetRelativePath(source, file)), notices);
        }

        return notices;
    }

    /// <summary>The user.config files of earlier versions: %LOCALAPPDATA%\company\CYRITO…_evidence_hash\version\user.config.</summary>
    internal static IReadOnlyList<string> FindLegacySettingsFiles()
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!Directory.Exists(root))
            return Array.Empty<string>();

        // Folders the user cannot read are skipped instead of throwing.
        var options = new EnumerationOptions { IgnoreInaccessible = true };
        return Directory.EnumerateDirectories(root, "*", options)
            .SelectMany(company => Directory.EnumerateDirectories(company, "CYRITO*_*", options))
            .SelectMany(application => Directory.EnumerateDirectories(application, "*", options))
            .Select(version => Path.Combine(version, UserDataSettingsProvider.FileName))
            .Where(File.Exists)
            .ToList();
    }

    // A differing file already there is overwritten and reported; a failed copy is reported with its error.
    private static void Copy(string source, string destination, List<UserDataMigrationNotice> notices)
    {
        try
        {
            bool conflict = File.Exists(destination);
            // When the content is the same, nothing is copied and nothing is reported.
            if (conflict && File.ReadAllBytes(source).AsSpan().SequenceEqual(File.ReadAllBytes(destination)))
                return;
            // Needed for files nested inside copied folders, whose parent folder does not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, true);
            if (conflict)
                notices.Add(new UserDataMigrationNotice(source, destination));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            notices.Add(new UserDataMigrationNotice(source, destination, error));
        }
    }
}
