/*
 * Shows and edits application settings in a WPF dialog: three folder paths, a JSON configuration
 * file, two flags and the interface language. The constructor loads each value from
 * PropertiesInterface and LocalizationService into the controls. The paths group is enabled only
 * when the user has the ConfigureApplication capability. Each browse button opens a WinForms
 * dialog owned by this window, stores the pick at once through PropertiesInterface and reads the
 * stored value back into its text box. Save writes the current control values and closes with a
 * true result; any exception goes to the injected error handler and leaves the window open.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using static NORNEZO.Class.Static;
using NORNEZO.Authorization;
using NORNEZO.Localization;
using NORNEZO.Interface;

namespace NORNEZO.Form
{
	public partial class SettingsForm : Window, IWin32Window
	{
		/// <summary>
		/// Error sink shared by the browse handlers and Save. The public constructor supplies
		/// ShowSaveError, while the internal one lets a caller pass another handler.
		/// </summary>
		private readonly Action<Exception> _showSaveError;

		/// <summary>
		/// Explicit IWin32Window implementation so WinForms dialogs can take this WPF window as
		/// owner through ShowDialog(this); the handle is fetched through WindowInteropHelper on
		/// each read.
		/// </summary>
		IntPtr IWin32Window.Handle => new System.Windows.Interop.WindowInteropHelper(this).Handle;

		public SettingsForm()
			: this(ShowSaveError)
		{
		}

		internal SettingsForm(Action<Exception> showSaveError)
		{
			_showSaveError = showSaveError;
			InitializeComponent();

			// Only the group is disabled here; Save checks the same capability again before
			// writing the path settings.
			pathsSettings_gb.IsEnabled = Authenticate.HasCapability(AppCapability.ConfigureApplication);

			backupFolder_tbx.Text = PropertiesInterface.GetBackupFolder();
			logFolder_tbx.Text = PropertiesInterface.GetLogFolder();
			nastawConfFile_tbx.Text = PropertiesInterface.GetNastawConfFile();
			recorderLogFolder_tbx.Text = PropertiesInterface.GetRecorderLogFolder();

			ShouldAutoScan_chbox.IsChecked = PropertiesInterface.GetShouldAutoScanCOM();
			CategorizeParameters_chbox.IsChecked = PropertiesInterface.GetShouldCategorizeParameters();

			language_cb.ItemsSource = SupportedLanguages.All;
			// Selection uses the saved preferred language code, while Save compares against the
			// language currently active.
			language_cb.SelectedValue = LocalizationService.PreferredLanguageCode;
		}

		private void logFolder_btn_Click(object sender, RoutedEventArgs e)
		{
			using var folderBrowserDialog = new FolderBrowserDialog();

			// The browser starts at the stored log folder, not at the text box, so an unsaved edit
			// in the box is ignored.
			folderBrowserDialog.SelectedPath = PropertiesInterface.GetLogFolder();
			DialogResult result = folderBrowserDialog.ShowDialog(this);

			// Cancel or a blank path changes nothing; otherwise the folder is stored immediately
			// rather than on Save.
			if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
			{
				try
				{
					PropertiesInterface.UpdateLogFolder(folderBrowserDialog.SelectedPath);
					// Reads the value back from storage so the box shows what was actually kept.
					logFolder_tbx.Text = PropertiesInterface.GetLogFolder();
				}
				catch (Exception ex)
				{
					_showSaveError(ex);
				}
			}
		}

		private void nastawConfFile_btn_Click(object sender, RoutedEventArgs e)
		{
			using var openFileDialog = new OpenFileDialog
			{
				Filter = LocalizationService.GetString("FileDialog_JsonFilter")
			};

			// Unlike the folder browsers, this dialog is given no starting location from the
			// stored setting.
			DialogResult result = openFileDialog.ShowDialog(this);

			if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
			{
				try
				{
					PropertiesInterface.UpdateNastawConfFile(openFileDialog.FileName);
					nastawConfFile_tbx.Text = PropertiesInterface.GetNastawConfFile();
				}
				catch (Exception ex)
				{
					_showSaveError(ex);
				}
			}
		}

		private void backupFolder_btn_Click(object sender, RoutedEventArgs e)
		{
			using var folderBrowserDialog = new FolderBrowserDialog();
			// Roots the browser at the desktop before pointing it at the stored backup folder.
			folderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
			folderBrowserDialog.SelectedPath = PropertiesInterface.GetBackupFolder();
			DialogResult result = folderBrowserDialog.ShowDialog(this);

			if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
			{
				try
				{
					PropertiesInterface.UpdateBackupFolder(folderBrowserDialog.SelectedPath);
					backupFolder_tbx.Text = PropertiesInterface.GetBackupFolder();
				}
				catch (Exception ex)
				{
					_showSaveError(ex);
				}
			}
		}

		private void recorderLogFolder_btn_Click(object sender, RoutedEventArgs e)
		{
			using var folderBrowserDialog = new FolderBrowserDialog();

			folderBrowserDialog.SelectedPath = PropertiesInterface.GetRecorderLogFolder();
			DialogResult result = folderBrowserDialog.ShowDialog(this);

			if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
			{
				try
				{
					PropertiesInterface.UpdateRecorderLogFolder(folderBrowserDialog.SelectedPath);
					recorderLogFolder_tbx.Text = PropertiesInterface.GetRecorderLogFolder();
				}
				catch (Exception ex)
				{
					_showSaveError(ex);
				}
			}
		}

		private void exit_btn_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes a window shown with ShowDialog and reports cancel, but
			// folders and files already picked through the browse buttons stay stored.
			DialogResult = false;
		}

		private void save_btn_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Text boxes are read even when the paths group is disabled; the capability check
				// below decides whether they are written.
				string backupFolder = backupFolder_tbx.Text;
				string logFolder = logFolder_tbx.Text;
				string recorderLogFolder = recorderLogFolder_tbx.Text;
				string nastawConfFile = nastawConfFile_tbx.Text;
				// An indeterminate (null) check state counts as false, the same result
				// GetValueOrDefault gives on the next line.
				bool shouldAutoScan = ShouldAutoScan_chbox.IsChecked.HasValue && ShouldAutoScan_chbox.IsChecked.Value;
				bool shouldCategorizeParameters = CategorizeParameters_chbox.IsChecked.GetValueOrDefault();
				// A missing or non-SupportedLanguage selection falls back to
				// SupportedLanguages.Default.
				SupportedLanguage selectedLanguage = language_cb.SelectedItem as SupportedLanguage ?? SupportedLanguages.Default;
				// Codes that differ only in letter case count as the same language, so no restart
				// message is shown for them.
				bool languageChanged = !string.Equals(selectedLanguage.Code, LocalizationService.CurrentLanguage.Code, StringComparison.OrdinalIgnoreCase);

				// Without the capability, the three folders, the config file and the auto-scan
				// flag keep their stored values.
				if (Authenticate.HasCapability(AppCapability.ConfigureApplication))
				{
					PropertiesInterface.UpdateBackupFolder(backupFolder);
					PropertiesInterface.UpdateLogFolder(logFolder);
					PropertiesInterface.UpdateRecorderLogFolder(recorderLogFolder);
					PropertiesInterface.UpdateNastawConfFile(nastawConfFile);
					PropertiesInterface.UpdateShouldAutoScanCOM(shouldAutoScan);
				}
				// Categorization and language are saved for every user.
				PropertiesInterface.UpdateShouldCategorizeParameters(shouldCategorizeParameters);
				LocalizationService.SavePreferredLanguage(selectedLanguage.Code);

				if (languageChanged)
				{
					System.Windows.MessageBox.Show(
						LocalizationService.GetString("Settings_LanguageRestartMessage"),
						LocalizationService.GetString("Settings_LanguageRestartTitle"),
						MessageBoxButton.OK,
						MessageBoxImage.Information);
				}

				// Reached only when every write succeeded; a throw skips it and the window stays
				// open.
				DialogResult = true;
			}
			catch (Exception ex)
			{
				_showSaveError(ex);
			}
		}

		/// <summary>
		/// Default handler shows the exception text in a warning box with a localized title.
		/// </summary>
		private static void ShowSaveError(Exception exception)
		{
			System.Windows.MessageBox.Show(exception.Message, LocalizationService.GetString("Error_SaveTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}
}
