/*
 * Creates the CSV file dialogs and the shell command for the recorder. PrepareDirectoryAsync
 * resolves a full path and creates the folder off the calling thread, so the folder can then serve
 * as a dialog's initial directory. SavedFileFolder builds the start info that opens a saved file's
 * folder in the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using NORNEZO.Localization;

namespace NORNEZO.Recorder;

internal static class RecorderFileDialogs
{
    internal static async Task<string> PrepareDirectoryAsync(string directory)
    {
        string fullDirectory = Path.GetFullPath(directory);
        // CreateDirectory succeeds without error when the folder already exists.
        await Task.Run(() => Directory.CreateDirectory(fullDirectory));
        return fullDirectory;
    }

    internal static OpenFileDialog Open(string directory) => new()
    {
        Filter = "CSV (*.csv)|*.csv",
        CheckFileExists = true,
        InitialDirectory = directory
    };

    internal static SaveFileDialog Save(string directory, string sourceName) => new()
    {
        Filter = "CSV (*.csv)|*.csv",
        DefaultExt = ".csv",
        AddExtension = true,
        InitialDirectory = directory,
        FileName = sourceName ?? "Rejestrator.csv",
        OverwritePrompt = true
    };

    internal static ProcessStartInfo SavedFileFolder(string filePath)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
        // A missing folder throws with a localized message instead of returning a start info.
        return !Directory.Exists(folder)
            ? throw new DirectoryNotFoundException(LocalizationService.GetString("Recorder_FolderUnavailable"))
            : new(folder) { UseShellExecute = true, Verb = "open" };
    }
}
