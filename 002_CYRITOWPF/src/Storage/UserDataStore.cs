using System;
using System.IO;

namespace NORNEZO.Storage;

/// <summary>The per-user folder that holds the settings file and the data whose paths the settings give relative.</summary>
internal sealed class UserDataStore
{
    internal UserDataStore(string directoryPath)
    {
        // Made absolute once, so that ResolvePath of a relative name always lands inside this
        // folder.
        DirectoryPath = Path.GetFullPath(directoryPath);
    }

    /// <summary>
    /// Read on every settings load and save and by the migration, so replacing it redirects all of
    /// them.
    /// </summary>
    public static UserDataStore Current { get; internal set; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORNEZO", "CYRITO"));

    public string DirectoryPath { get; }

    /// <summary>A relative path is taken inside the user data folder; an absolute one stays as it is.</summary>
    public string ResolvePath(string path) => Path.GetFullPath(Path.Combine(DirectoryPath, path));
}
