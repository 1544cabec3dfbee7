/*
 * Prepares the user data store at startup, then releases resources at shutdown. OnStartup runs the
 * legacy data migration first, reloads the three settings objects, initializes localization and
 * copies its strings into the application resources, then creates the working directories. If any
 * migration conflict or copy failure was reported, the user sees one combined message after these
 * steps. If any of a fixed set of I/O, configuration, XML or argument errors occurs, startup shows
 * an error and exits with code 1. OnExit flushes the diagnostic log only when startup completed,
 * then disposes the named mutex.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;

using NORNEZO.Localization;
using NORNEZO.Properties;
using NORNEZO.Recorder;
using NORNEZO.Storage;

namespace NORNEZO
{
    public partial class App : Application
    {
        /// <summary>
        /// A named mutex created without taking ownership; OnExit disposes it.
        /// </summary>
        private readonly Mutex _installationMutex = new(false, InstallationMutexName);
        internal const string InstallationMutexName =
            @"CYRITO.Application.dbc74510-c204-4cfa-9248-406202bf2e96";
        private bool _userDataInitialized;

        protected override void OnStartup(StartupEventArgs e)
        {
            Authorization.AccessPolicy.ConfigureParameterAccessProfiles(Authorization.ApprovedParameterAccessProfiles.All);
            try
            {
                // Each returned notice has a Source and Destination. A null Error means a
                // conflicting file was copied; otherwise the copy failed with that error.
                var notices = UserDataMigration.Initialize(UserDataStore.Current, AppContext.BaseDirectory, Environment.CurrentDirectory,
                    UserDataMigration.FindLegacySettingsFiles());
                // The settings are reloaded after migration so they are read again from the store
                // that Initialize prepared.
                Settings.Default.Reload();
                LocalizationSettings.Default.Reload();
                ParameterDisplaySettings.Default.Reload();
                // Reading this value forces it to load now, so a configuration error surfaces
                // inside the try block and reaches the catch filter.
                _ = ParameterDisplaySettings.Default.CategorizeParameters;
                LocalizationService.Initialize();
                LocalizationService.CopyStringsTo(Resources);
                Class.Util.InitDirectories();
                // This is set only after every step above succeeds, and OnExit checks it before
                // flushing the recorder log.
                _userDataInitialized = true;
                if (notices.Count > 0)
                    MessageBox.Show(LocalizationService.Format("UserData_MigrationNoticeFormat",
                            string.Join(Environment.NewLine, notices.Select(notice => notice.Error is null
                                ? LocalizationService.Format("UserData_ConflictCopiedFormat",
                                    notice.Source, notice.Destination)
                                : LocalizationService.Format("UserData_CopyFailedFormat", notice.Source,
                                    notice.Destination, notice.Error.Message)))),
                        LocalizationService.GetString("UserData_Title"), MessageBoxButton.OK,
                        MessageBoxImage.Information);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                              or ConfigurationErrorsException or XmlException
                                              or ArgumentException)
            {
                // The message includes the store's directory path and the exception text.
                // Shutdown(1) then sets exit code 1, and the return skips base.OnStartup.
                MessageBox.Show(
                    LocalizationService.Format("UserData_StartupFailedFormat", UserDataStore.Current.DirectoryPath,
                        error.Message),
                    LocalizationService.GetString("UserData_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // OnExit is synchronous, so the flush is awaited by blocking. The finally block
                // still disposes the mutex and calls base.OnExit if the flush throws.
                if (_userDataInitialized) RecorderDiagnosticLog.Shared.FlushAsync().GetAwaiter().GetResult();
            }
            finally
            {
                _installationMutex.Dispose();
                base.OnExit(e);
            }
        }
    }
}
