/*
 * Shows AKVmini sensor readings through nastawyComponentService, using a read-only MST AKVmini
 * control that is configured to hide its edit buttons and feedback panels. Readings come from a
 * manual button or from a one-second DispatcherTimer that reads only while IsAutoRefreshEnabled is
 * true. A SemaphoreSlim of size one serializes both paths. The timer skips a tick if a read is
 * still running, while the manual button waits for it. Any failure inside ReadSensors turns auto
 * refresh off and shows an error box.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NORNEZO.Class;
using NORNEZO.Communication;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.View;
using NORNEZO.View.NastawyControls;

namespace NORNEZO.Form
{
    public partial class SensorsReadingsAKVminiForm : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Set to false by ReadSensors after any failed read. This keeps later timer ticks from
        /// retrying automatically.
        /// </summary>
        private bool _isAutoRefreshEnabled;
        public bool IsAutoRefreshEnabled
        {
            get => _isAutoRefreshEnabled;
            set
            {
                if (_isAutoRefreshEnabled != value)
                {
                    _isAutoRefreshEnabled = value;
                    OnPropertyChanged(nameof(IsAutoRefreshEnabled));
                }
            }
        }
        private DispatcherTimer? _autoRefreshTimer;
        private NastawyControl_MST_AKVmini_ReadOnly NastawyControl_ReadOnly { get; set; }
        public SerialPortInterface? _serialPortInterface { get; set; }
        /// <summary>
        /// Count 1 allows only one read at a time, whether it comes from the timer or from the
        /// button.
        /// </summary>
        private SemaphoreSlim _updateLock { get; set; } = new(1, 1);
        public SensorsReadingsAKVminiForm(SerialPortInterface spi)
        {
            _serialPortInterface = spi;
            NastawyControl_ReadOnly = new NastawyControl_MST_AKVmini_ReadOnly(_serialPortInterface);
            InitializeComponent();
            SetupNastawyComponent();
            DataContext = this;

            this.PropertyChanged += SensorsReadingsAKVmini_PropertyChanged;
            // The timer runs from Loaded until Closed whether or not auto refresh is on. Each tick
            // checks the flag before reading.
            _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _autoRefreshTimer.Tick += async (s, e) => {
                // WaitAsync(0) returns false at once if a read holds the lock, so that tick is
                // dropped rather than queued. For example, a read lasting 2.5 s causes the ticks
                // at 1 s and 2 s to be skipped.
                if (!await _updateLock.WaitAsync(0))
                    return;
                try
                {
                    if (IsAutoRefreshEnabled)
                        await ReadSensors();
                }
                finally
                {
                    // Released in finally so a throwing read cannot leave the lock held and block
                    // every later tick and click.
                    _updateLock.Release();
                }
            };
            this.Loaded += (s, e) => _autoRefreshTimer.Start();
            this.Closed += (s, e) => _autoRefreshTimer?.Stop();
        }
        private void SetupNastawyComponent()
        {
            nastawyComponentService.SPInterface = _serialPortInterface;
            nastawyComponentService.nastawyControl1 = NastawyControl_ReadOnly;
            nastawyComponentService.SwitchToView<NastawyControl_MST_AKVmini_ReadOnly>(NastawyControl_ReadOnly);
            nastawyComponentService.ShouldShowManageNastawForm = false;
            nastawyComponentService.ShouldUpdateMainNastawControl = true;
            CustomizeUIElements();
        }
        private void CustomizeUIElements()
        {
            nastawyComponentService.download_btn.Visibility = Visibility.Collapsed;
            nastawyComponentService.upload_btn.Visibility = Visibility.Collapsed;
            nastawyComponentService.TableOptionsPanel.Visibility = Visibility.Collapsed;
            nastawyComponentService.ParameterActionsRow.Height = GridLength.Auto;
            // The response control and progress bar are switched off here because readings may
            // repeat every second.
            nastawyComponentService.ShouldShowResponseControl = false;
            nastawyComponentService.ShouldShowProgressBar = false;
            nastawyComponentService.boardTypeHeader_txtBlock.Visibility = Visibility.Collapsed;
            nastawyComponentService.nameNastaw_lbl.Visibility = Visibility.Collapsed;
            nastawyComponentService.header_text.Text = LocalizationService.GetString("Main_ReadAkvMiniSensors");
            nastawyComponentService.params_gb.Margin = new Thickness(0, 0, 0, 10);
            nastawyComponentService.Conf.deviceType = EDeviceType.MST;
        }

        private async void secondDownload_btn_Click(object sender, EventArgs e)
        {
            await DownloadButtonFuncAsync();
        }

        private async Task DownloadButtonFuncAsync()
        {
            // Unlike the timer, the manual path waits for a running read to finish instead of
            // giving up.
            await _updateLock.WaitAsync();
            try
            {
                await ReadSensors();
            }
            catch (Exception ex)
            {
                // ReadSensors already catches its own exceptions, so this box covers only errors
                // raised outside that try, such as the null-port check path.
                Static.ShowErrorBox(ex.Message ?? "");
            }
            finally
            {
                _updateLock.Release();
            }
        }

        private async Task ReadSensors()
        {
            // A missing port warns and returns before SleepUI, so there is no UI state to restore.
            if (_serialPortInterface == null)
            {
                Static.ShowWarningBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Error_ReadTitle"));
                return;
            }

            nastawyComponentService.SleepUI();
            try
            {
                var connectionStatus = await ConnectionTester.CheckConnection(_serialPortInterface);
                // A failed connection check is turned into an exception so it takes the same
                // recovery path as a failed download.
                if (!connectionStatus.Success)
                {
                    throw new Exception(LocalizationService.GetString("Message_CommunicationFailed"));
                }

                nastawyComponentService.responseControl.Visibility = Visibility.Hidden;
                await nastawyComponentService.DownloadFunctionality(nastawyComponentService.nastawyControl1);
            }
            catch (Exception ex)
            {
                // The form's AwakeUI is used instead of the component's, so download_btn stays
                // disabled while auto refresh is on. IsAutoRefreshEnabled is cleared only after
                // this call.
                AwakeUI();
                nastawyComponentService.HidePB();
                IsAutoRefreshEnabled = false;
                Static.ShowErrorBox(ex.Message, LocalizationService.GetString("Error_ReadTitle"));
            }
        }

        /// <summary>
        /// Wraps the component's AwakeUI, then disables download_btn again while auto refresh is
        /// enabled.
        /// </summary>
        private void AwakeUI()
        {
            nastawyComponentService.AwakeUI();
            if (IsAutoRefreshEnabled)
            {
                nastawyComponentService.download_btn.IsEnabled = false;
            }
        }

        private void SensorsReadingsAKVmini_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsAutoRefreshEnabled))
            {
            }
        }
    }
}
