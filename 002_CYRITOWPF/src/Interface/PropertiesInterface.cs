/*
 * Reads and writes persisted application settings: the backup, log and recorder-log folders, the
 * parameter-set JSON file, recently used names, a tested counter, the COM auto-scan flag and the
 * parameter categorization flag. Every setter writes the new value and calls Save at once, so a
 * failed check earlier in a setter leaves the stored settings unchanged. Path setters first demand
 * the ConfigureApplication capability and pass the input through UserDataStore.Current.ResolvePath
 * before validating it, and the path getters resolve stored values the same way. Changes to the
 * counter and the auto-scan flag are announced only after saving, so handlers read the new value.
 */
using NORNEZO.Authorization;
using NORNEZO.Class;
using static NORNEZO.Class.Static;
using NORNEZO.Localization;
using NORNEZO.Properties;
using NORNEZO.Storage;
using System;

namespace NORNEZO.Interface
{
    static class PropertiesInterface
    {
        /// <summary>
        /// Raised with a null sender and empty args, only after AddPositiveTested or
        /// ClearPositiveTested has saved the new count.
        /// </summary>
        public static event EventHandler? TestedCountUpdated;
        /// <summary>
        /// A public delegate field rather than an event, so assigning it with = replaces any
        /// earlier handler; UpdateShouldAutoScanCOM invokes it after saving.
        /// </summary>
        public static Action? AutoScanCOMUpdated;

        public static void UpdateBackupFolder(string backupFolder)
        {
            Authenticate.DemandCapability(AppCapability.ConfigureApplication);
            // The path is resolved before the existence check, so the folder that is checked is
            // the same one that gets stored.
            backupFolder = UserDataStore.Current.ResolvePath(backupFolder);
            if (!System.IO.Directory.Exists(backupFolder))
            {
                throw new Exception(LocalizationService.GetString("Validation_BackupFolderMissing"));
            }
            // Runs after the existence check; if it throws, the setting is not written.
            Util.CheckForFolderPermissions(backupFolder);
            Settings.Default.BackupFolder = backupFolder;
            // Assigning the property changes only the in-memory value; Save makes it persistent.
            Settings.Default.Save();
        }

        public static void UpdateLogFolder(string logFolder)
        {
            Authenticate.DemandCapability(AppCapability.ConfigureApplication);
            logFolder = UserDataStore.Current.ResolvePath(logFolder);
            // Compares against the raw stored value, case-sensitively: re-entering the same path
            // returns without checks or saving, while "C:\Logs" against a stored "c:\logs" goes on
            // through full validation.
            if (string.Equals(logFolder, Settings.Default.LogFolder, StringComparison.Ordinal))
            {
                return;
            }

            if (!System.IO.Directory.Exists(logFolder))
            {
                throw new Exception(LocalizationService.GetString("Validation_LogFolderMissing"));
            }

            Util.CheckForFolderPermissions(logFolder);
            Settings.Default.LogFolder = logFolder;
            Settings.Default.Save();
        }

        public static void UpdateRecorderLogFolder(string recorderLogFolder)
        {
            Authenticate.DemandCapability(AppCapability.ConfigureApplication);
            recorderLogFolder = UserDataStore.Current.ResolvePath(recorderLogFolder);
            if (!System.IO.Directory.Exists(recorderLogFolder))
            {
                throw new Exception(LocalizationService.GetString("Validation_DataLoggerFolderMissing"));
            }

            Util.CheckForFolderPermissions(recorderLogFolder);
            Settings.Default.RecorderLogFolder = recorderLogFolder;
            Settings.Default.Save();
        }

        public static void UpdateNastawConfFile(string nastawConfFile)
        {
            Authenticate.DemandCapability(AppCapability.ConfigureApplication);
            nastawConfFile = UserDataStore.Current.ResolvePath(nastawConfFile);
            // The extension check is case-sensitive, so "sets.JSON" is rejected.
            if (System.IO.Path.GetExtension(nastawConfFile) != ".json")
            {
                throw new Exception(LocalizationService.GetString("Validation_JsonExtensionRequired"));
            }

            // The file is read through PresetLibraryStore together with the current backup folder;
            // a null Content counts as a file with no usable parameter sets.
            var presetLibrary = new PresetLibraryStore(nastawConfFile, GetBackupFolder()).Read();
            if (presetLibrary.Content is null)
            {
                // Empty content is accepted only when the path equals the configured file
                // (case-insensitive); in that case permissions are checked on its folder instead
                // of on the file.
                if (!string.Equals(nastawConfFile, GetNastawConfFile(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(LocalizationService.GetString("Validation_ParameterSetFileMissing"));
                }

                Util.CheckForFolderPermissions(System.IO.Path.GetDirectoryName(nastawConfFile));
            }
            else
            {
                // A readable file needs file-level permissions before it becomes the configured
                // one.
                Util.CheckForFilePermissions(nastawConfFile);
            }

            Settings.Default.NastawConfFile = nastawConfFile;
            Settings.Default.Save();
        }

        public static string GetRecorderLogFolder() => UserDataStore.Current.ResolvePath(Settings.Default.RecorderLogFolder);

        public static string GetBackupFolder() => UserDataStore.Current.ResolvePath(Settings.Default.BackupFolder);

        public static string GetLogFolder() => UserDataStore.Current.ResolvePath(Settings.Default.LogFolder);

        public static string GetNastawConfFile() => UserDataStore.Current.ResolvePath(Settings.Default.NastawConfFile);

        /// <summary>
        /// Unlike the path setters, the recently-used setters demand no capability and do not
        /// validate the name.
        /// </summary>
        public static void UpdateRecentlyOpened(string name)
        {
            Settings.Default.RecentlyOpened = name;
            Settings.Default.Save();
        }

        public static void UpdateRecentlyEdited(string name)
        {
            Settings.Default.RecentlyEdited = name;
            Settings.Default.Save();
        }

        public static void UpdateRecentlyAdded(string name)
        {
            Settings.Default.RecentlyAdded = name;
            Settings.Default.Save();
        }

        /// <summary>
        /// Returns null when no name is stored or JSONConverter reports no set by that name, so
        /// callers get either a loaded set or null.
        /// </summary>
        public static JSONConverter.NastawConf? GetRecentlyOpened()
        {
            string? description = Settings.Default.RecentlyOpened;
            if (description is null || !JSONConverter.NastawExists(description))
            {
                return null;
            }

            return JSONConverter.GetNastaw(description);
        }

        /// <summary>
        /// Read, add one, save, notify: a stored 4 becomes 5 before TestedCountUpdated fires.
        /// </summary>
        public static void AddPositiveTested()
        {
            var positiveTested = GetPostiveTested();
            positiveTested++;

            Settings.Default.TestedCount = positiveTested;
            Settings.Default.Save();

            TestedCountUpdated?.Invoke(null, EventArgs.Empty);
        }

        public static void UpdateShouldAutoScanCOM(bool shouldAutoScan)
        {
            Authenticate.DemandCapability(AppCapability.ConfigureApplication);
            Settings.Default.ShouldAutoScanCOM = shouldAutoScan;
            Settings.Default.Save();

            AutoScanCOMUpdated?.Invoke();
        }

        /// <summary>
        /// Resets the count to 0 and raises the same event as AddPositiveTested, so one handler
        /// covers both changes.
        /// </summary>
        public static void ClearPositiveTested()
        {
            Settings.Default.TestedCount = 0;
            Settings.Default.Save();

            TestedCountUpdated?.Invoke(null, EventArgs.Empty);
        }

        public static int GetPostiveTested() => Settings.Default.TestedCount;

        public static bool GetShouldAutoScanCOM() => Settings.Default.ShouldAutoScanCOM;

        /// <summary>
        /// Stored in the separate ParameterDisplaySettings and saved on its own, without a
        /// capability check.
        /// </summary>
        public static void UpdateShouldCategorizeParameters(bool shouldCategorizeParameters)
        {
            ParameterDisplaySettings.Default.CategorizeParameters = shouldCategorizeParameters;
            ParameterDisplaySettings.Default.Save();
        }

        public static bool GetShouldCategorizeParameters() => ParameterDisplaySettings.Default.CategorizeParameters;
    }
}
