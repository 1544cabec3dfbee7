/*
 * A window that runs one device-log download at a time over a serial port and can pass the saved
 * CSV on for analysis. read_btn_Click owns each run: it creates the token source held in
 * _operation and awaits ReadAsync for the connection check, name lookup, file choice and download.
 * It then completes the diagnostics, re-enables the button and shows the message. Both the cancel
 * button and window closing cancel _operation while it exists, and a close asked for during a run
 * happens once the run ends.
 */
using NORNEZO.Class;
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.Recorder;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NORNEZO.Form
{
    /// <summary>
    /// Reads the device log into a CSV in the recorder folder: connection check, device name,
    /// choice of the file, download with progress (cancellable); then offers the analysis of the saved CSV.
    /// </summary>
    public partial class LogSavingForm : Window
    {
        /// <summary>
        /// Called at each read and at each port display, so the port chosen at that moment is used;
        /// it may return null.
        /// </summary>
        private readonly Func<SerialPortInterface> _portAccessor;
        /// <summary>
        /// Only its Text is read, to show the port name.
        /// </summary>
        private readonly ComboBox _portSelector;
        /// <summary>
        /// Spans the window's lifetime, apart from the per-read operations begun in read_btn_Click.
        /// </summary>
        private readonly RecorderDiagnosticOperation _windowDiagnostics;
        /// <summary>
        /// Non-null exactly while a read runs. It blocks a second start and tells Cancel and
        /// Closing whether to cancel or close.
        /// </summary>
        private CancellationTokenSource? _operation;
        /// <summary>
        /// Set when closing was refused during a read, so read_btn_Click closes the window after
        /// the read ends.
        /// </summary>
        private bool _closeRequested;

        public LogSavingForm(Func<SerialPortInterface> portAccessor, ComboBox portSelector)
        {
            _portAccessor = portAccessor;
            _portSelector = portSelector;
            InitializeComponent();
            _windowDiagnostics = RecorderDiagnosticLog.Shared.Begin("READ_WINDOW");
            ShowPort();
            Closing += LogSavingForm_Closing;
            // The returned task is discarded, so closing does not wait for the window diagnostics
            // to finish.
            Closed += (_, _) => _ = _windowDiagnostics.CompleteAsync("CLOSED");
        }

        /// <summary>Set when the user asked to analyse the saved CSV.</summary>
        internal RecorderReadFile? AnalysisRequest { get; private set; }

        private async void read_btn_Click(object sender, RoutedEventArgs e)
        {
            // A click while a read runs is ignored.
            if (_operation is not null)
                return;
            SerialPortInterface spi = _portAccessor();
            ShowPort();
            // Nothing starts when the accessor gives no port, and _operation stays null.
            if (spi is null)
            {
                status_tb.Text = LocalizationService.GetString("Communication_PortDoesNotExist");
                return;
            }

            _operation = new CancellationTokenSource();
            CancellationToken token = _operation.Token;
            read_btn.IsEnabled = false;
            progress_pb.Visibility = Visibility.Collapsed;
            string port = spi.PortName;
            var diagnostics = RecorderDiagnosticLog.Shared.Begin("DEVICE_READ", null, ("port", port));
            DeviceLogReadResult result;
            string outcome;
            try
            {
                (result, outcome) = await ReadAsync(spi, diagnostics, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                diagnostics.Warning("READ_CANCELLED", "Anulowano pobieranie danych.");
                result = new DeviceLogReadResult(false, LocalizationService.GetString("DataLogger_OperationCancelled"), false);
                outcome = "CANCELLED";
            }
            catch (Exception ex)
            {
                diagnostics.Error("READ_FAILED", "Odczyt rejestratora nie powiódł się.", ("exception", ex.GetType().Name), ("reason", ex.Message));
                result = new DeviceLogReadResult(false, LocalizationService.Format("Recorder_FailedFormat", ex.Message), false);
                outcome = "FAILED";
            }
            // Completing the per-read diagnostics yields the log file path and any warning that
            // the message below appends.
            RecorderDiagnosticStatus diagnosticStatus = await diagnostics.CompleteAsync(outcome);
            // A new read can start only after this; until then Cancel and Closing keep cancelling
            // this run.
            _operation.Dispose();
            _operation = null;
            read_btn.IsEnabled = true;

            string message = result.Message ?? "";
            // The is-pattern binds first, so the log path is added for FAILED or PARTIAL only, and
            // only when a log file was written.
            if (outcome is "FAILED" or "PARTIAL" && diagnosticStatus.FilePath is not null)
                message += Environment.NewLine + LocalizationService.Format("LogSaving_DiagnosticLogFormat", diagnosticStatus.FilePath);
            if (diagnosticStatus.Warning.Length > 0)
                message += Environment.NewLine + diagnosticStatus.Warning;
            status_tb.Text = message;

            // A close refused during the read happens now. _operation is null, so Closing lets it
            // through, and the analysis offer is skipped.
            if (_closeRequested)
            {
                Close();
                return;
            }
            // Any result with a saved file gets the offer, including a partial one, which is shown
            // with the warning caption and icon.
            if (result.SavedFilePath is null)
                return;
            MessageBoxResult answer = MessageBox.Show(this,
                LocalizationService.Format("LogSaving_OpenAnalysisFormat", message),
                LocalizationService.GetString(result.Success ? "Common_Success" : "Common_Warning"),
                MessageBoxButton.YesNo,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
                return;
            // The per-read diagnostics, port and warning are handed on together with the file
            // path.
            AnalysisRequest = new RecorderReadFile(result.SavedFilePath, diagnostics, port, diagnosticStatus.Warning);
            Close();
        }

        private async Task<(DeviceLogReadResult Result, string Outcome)> ReadAsync(SerialPortInterface spi, RecorderDiagnosticOperation diagnostics, CancellationToken token)
        {
            status_tb.Text = LocalizationService.GetString("LogSaving_Connecting");
            // Each awaited step is followed by a token check, so a cancel during a step ends in
            // the OperationCanceledException handled by read_btn_Click.
            var connection = await ConnectionTester.CheckConnection(spi, token, diagnostics);
            token.ThrowIfCancellationRequested();
            if (!connection.Success)
            {
                diagnostics.Error("PREFLIGHT_FAILED", "Brak połączenia ze sterownikiem.", ("request", "REQ_HELLO"), ("reason", connection.Message));
                return (new DeviceLogReadResult(false, LocalizationService.GetString("Communication_NoConnection"), false), "FAILED");
            }

            var name = await DeviceNameReader.GetDeviceName(spi, token, diagnostics);
            token.ThrowIfCancellationRequested();
            if (!name.Success)
            {
                diagnostics.Error("PREFLIGHT_FAILED", "Nie odczytano nazwy sterownika.", ("request", "REQ_GET_DEV_NAME"), ("reason", name.Message));
                return (new DeviceLogReadResult(false, LocalizationService.GetString("Communication_DeviceNameReadFailed"), false), "FAILED");
            }
            string deviceName = name.Message ?? "";
            // An unrecognised name stops the run before any file dialog opens.
            if (!DeviceSelectionVerifier.TryGetDeviceType(deviceName, out EDeviceType deviceType))
            {
                diagnostics.Error("DEVICE_UNKNOWN", "Nierozpoznany sterownik.", ("device", deviceName));
                return (new DeviceLogReadResult(false, LocalizationService.Format("LogSaving_UnknownDeviceFormat", deviceName), false), "FAILED");
            }
            diagnostics.Info("DEVICE_IDENTIFIED", "Rozpoznano sterownik.", ("device", deviceName), ("type", deviceType.ToString()));

            string directory = await RecorderFileDialogs.PrepareDirectoryAsync(PropertiesInterface.GetRecorderLogFolder());
            var dialog = RecorderFileDialogs.Save(directory, DefaultFileName(deviceName));
            // A cancel that arrived while the dialog was open also ends the run, even when a file
            // was chosen.
            if (dialog.ShowDialog(this) != true || token.IsCancellationRequested)
            {
                diagnostics.Warning("READ_CANCELLED", "Nie wybrano pliku CSV.");
                return (new DeviceLogReadResult(false, LocalizationService.GetString("DataLogger_OperationCancelled"), false), "CANCELLED");
            }

            status_tb.Text = LocalizationService.Format("LogSaving_ReadingFormat", deviceName, spi.PortName);
            DeviceLogReadResult result = await DeviceLogReader.SaveLogsAsync(spi, dialog.FileName, deviceType, token, progress_pb, diagnostics);
            // The order matters. A partial download stays PARTIAL even when a cancel ended it, and
            // the token is checked only for a failure that is neither partial nor empty.
            string outcome = result.Success ? "SUCCESS"
                : result.IsPartial ? "PARTIAL"
                : result.IsEmpty ? "EMPTY"
                : token.IsCancellationRequested ? "CANCELLED"
                : "FAILED";
            return (result, outcome);
        }

        private static string DefaultFileName(string deviceName)
        {
            string name = $"Rejestrator_{deviceName}_{DateTime.Now:yyyy-MM-dd_HH-mm}.csv";
            // Spaces and characters not allowed in file names become underscores: device name AB 1
            // gives Rejestrator_AB_1_ followed by the date and time.
            return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
        }

        private void ShowPort()
        {
            // Prefers the selector's text, then the accessor's port, then a dash when neither
            // gives one.
            string port = !string.IsNullOrEmpty(_portSelector.Text)
                ? _portSelector.Text
                : _portAccessor()?.PortName ?? "-";
            port_tb.Text = LocalizationService.Format("LogSaving_PortFormat", port);
        }

        private void cancel_btn_Click(object sender, RoutedEventArgs e)
        {
            // During a read this only cancels, and the window stays open so the outcome can be
            // shown.
            if (_operation is not null)
                _operation.Cancel();
            else
                Close();
        }

        private void LogSavingForm_Closing(object? sender, CancelEventArgs e)
        {
            if (_operation is null)
                return;
            _closeRequested = true;
            _operation.Cancel();
            // The window stays open until the cancelled read has finished and its diagnostics are
            // completed.
            e.Cancel = true;
        }
    }
}
