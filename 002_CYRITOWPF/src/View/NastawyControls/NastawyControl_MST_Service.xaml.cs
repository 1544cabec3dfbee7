/*
 * Service tab for an MST-type device, driven through a serial port interface. On load it reads the
 * recorder, power and defrost states, then the device name, and after that it polls the three
 * states every two seconds. Combo box selections and upload buttons send single commands, each
 * followed by a read-back of the device. A single `_isBusy` flag keeps port traffic to one
 * exchange at a time: timer ticks skip when it is set, while command paths wait for it in 50 ms
 * steps. A name starting with "MSTX" switches the device type and reads the model and revision
 * parameters; `Cleanup` detaches the timer and the load handlers.
 */
using CYRITO.Recorder;
using NORNEZO.Authorization;
using NORNEZO.Class;
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Cryptography;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Xceed.Wpf.Toolkit;

namespace NORNEZO.View.NastawyControls
{
    public partial class NastawyControl_MST_Service : NastawyControl, INotifyPropertyChanged
    {
        protected override AppCapability? RequiredParameterCapability => AppCapability.AccessServiceParameters;

        /// <summary>
        /// Shows "?" until `ReadDeviceNameAsync` succeeds, which then replaces it with the text the
        /// device returned.
        /// </summary>
        private string _deviceName = "?";
        /// <summary>
        /// Each bindable property raises `PropertyChanged` only when the value really changes, so
        /// repeated polls that return the same state cause no binding updates.
        /// </summary>
        public string DeviceName
        {
            get => _deviceName;
            set
            {
                if (_deviceName == value) return;
                _deviceName = value;
                OnPropertyChanged(nameof(DeviceName));
            }
        }

        /// <summary>
        /// "BRAK" stays for non-MSTX devices, because only the MSTX branch of `ReadDeviceNameAsync`
        /// assigns the model and the revision.
        /// </summary>
        private string _deviceModel = "BRAK";
        public string DeviceModel
        {
            get => _deviceModel;
            set
            {
                if (_deviceModel == value) return;
                _deviceModel = value;
                OnPropertyChanged(nameof(DeviceModel));
            }
        }

        /// <summary>
        /// After an MSTX read this holds "UNKNOWN" for a revision of 0, "REV" plus the number
        /// otherwise (5 gives "REV5"), or "?" when the read failed.
        /// </summary>
        private string _parameterRevision = "BRAK";
        public string ParameterRevision
        {
            get => _parameterRevision;
            set
            {
                if (_parameterRevision == value) return;
                _parameterRevision = value;
                OnPropertyChanged(nameof(ParameterRevision));
            }
        }

        /// <summary>
        /// Set by polling; the combo handlers compare the selection against this value so that
        /// choosing the state already read sends nothing.
        /// </summary>
        private RecorderState _recorderState;
        public RecorderState RecorderState
        {
            get => _recorderState;
            set
            {
                if (_recorderState != value)
                {
                    _recorderState = value;
                    OnPropertyChanged(nameof(RecorderState));
                }
            }
        }

        private DevicePowerState _powerState;
        public DevicePowerState PowerState
        {
            get => _powerState;
            set
            {
                if (_powerState != value)
                {
                    _powerState = value;
                    OnPropertyChanged(nameof(PowerState));
                }
            }
        }

        /// <summary>
        /// Last defrost state read from the device, compared by
        /// `DefrostForceComboBox_SelectionChanged` in the same way as the recorder and power
        /// states.
        /// </summary>
        private DEFROST_FORCE _defrostForce;
        public DEFROST_FORCE DefrostForce
        {
            get => _defrostForce;
            set
            {
                if (_defrostForce != value)
                {
                    _defrostForce = value;
                    OnPropertyChanged(nameof(DefrostForce));
                }
            }
        }

        // Used to track value for popup error message. Should be shown only once.
        private bool _showRecorderError = true;
        /// <summary>
        /// The port used for every read and write in this control; the Set and Update methods show
        /// an "invalid port" error box instead of sending when it is null.
        /// </summary>
        private SerialPortInterface _serialPortInterface;

        // Auto-refresh timer (Service tab only)
        private DispatcherTimer? _autoRefreshTimer;
        /// <summary>
        /// The lambdas are kept in fields so that `Cleanup` can unsubscribe the same delegate
        /// instances; a freshly written lambda would not match and would stay attached.
        /// </summary>
        private EventHandler? _autoRefreshTickHandler;
        private RoutedEventHandler? _loadedHandler;
        private RoutedEventHandler? _unloadedHandler;
        /// <summary>
        /// Shared guard for port access. It is read and set without a lock, which holds because the
        /// timer ticks, the Loaded handler and the UI event handlers all run on the dispatcher
        /// thread and interleave only at awaits.
        /// </summary>
        private bool _isBusy = false;

        /// <summary>
        /// Hides the base event; because the class lists `INotifyPropertyChanged` itself, bindings
        /// on this control subscribe to this event, which `OnPropertyChanged` raises.
        /// </summary>
        public new event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// With `initializeOnLoad` false the Loaded handler does nothing, and the owner has to call
        /// `InitializeReadingsAsync` itself to start the reads and the polling.
        /// </summary>
        public NastawyControl_MST_Service(SerialPortInterface spi, bool initializeOnLoad = true)
        {
            _serialPortInterface = spi;
            InitializeComponent();
            DataContext = this;
            RecorderComboBox.ItemsSource = Enum.GetValues(typeof(RecorderState));
            PowerStateComboBox.ItemsSource = Enum.GetValues(typeof(DevicePowerState));
            DefrostForceComboBox.ItemsSource = Enum.GetValues(typeof(DEFROST_FORCE));
            // Starts as MST; `ReadDeviceNameAsync` may later switch it to MSTX.
            DeviceType = Class.EDeviceType.MST;
            AddNumerics();
            SetDefaultValues();

            _autoRefreshTimer = new DispatcherTimer();
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(2);
            // A tick arriving during any other exchange is dropped rather than queued. The first
            // failed update stops the timer, and only a later successful `InitializeReadingsAsync`
            // starts it again.
            _autoRefreshTickHandler = async (s, e) =>
            {
                // Avoid overlapping queries
                if (_isBusy)
                    return;

                _isBusy = true;
                try
                {
                    bool ok = await UpdateStates();
                    if (!ok)
                        _autoRefreshTimer?.Stop();
                }
                catch (Exception ex)
                {
                    _autoRefreshTimer?.Stop();
                    // The error box is shown only while the tab is on screen, so an exchange that
                    // fails after unloading stays silent.
                    if (IsLoaded)
                        Class.Static.ShowErrorBox(ex.Message);
                }
                finally
                {
                    _isBusy = false;
                }
            };
            _autoRefreshTimer.Tick += _autoRefreshTickHandler;

            _loadedHandler = async (s, e) =>
            {
                if (!initializeOnLoad)
                    return;
                try
                {
                    // Any exception from the initial reads stops polling, just as a failed tick
                    // does.
                    await InitializeReadingsAsync();
                }
                catch (Exception ex)
                {
                    _autoRefreshTimer?.Stop();
                    if (IsLoaded)
                        Class.Static.ShowErrorBox(ex.Message);
                }
            };

            // Unloading only stops the timer; a later Loaded event runs the full initialization
            // again, which restarts it.
            _unloadedHandler = (s, e) =>
            {
                try { _autoRefreshTimer?.Stop(); } catch { }
            };

            Loaded += _loadedHandler;
            Unloaded += _unloadedHandler;
        }

        /// <summary>
        /// Each step has its own try block so that one failure does not skip the rest. Afterwards
        /// Loaded no longer triggers reads and no timer exists, so the control cannot resume
        /// polling.
        /// </summary>
        public override void Cleanup()
        {
            // Stop timer and unsubscribe handlers to make control GC-friendly.
            try
            {
                if (_autoRefreshTimer != null)
                {
                    try { _autoRefreshTimer.Stop(); } catch { }
                    try { _autoRefreshTimer.Tick -= _autoRefreshTickHandler; } catch { }
                    _autoRefreshTickHandler = null;
                    _autoRefreshTimer = null;
                }
            }
            catch { }

            try
            {
                if (_loadedHandler != null)
                {
                    try { this.Loaded -= _loadedHandler; } catch { }
                    _loadedHandler = null;
                }
            }
            catch { }

            try
            {
                if (_unloadedHandler != null)
                {
                    try { this.Unloaded -= _unloadedHandler; } catch { }
                    _unloadedHandler = null;
                }
            }
            catch { }

            // Clear DataContext to drop reference to this control
            try { this.DataContext = null; } catch { }
        }

        /// <summary>
        /// Returns false without touching the device when the control is not loaded or another
        /// exchange holds `_isBusy`. It then holds the flag for the whole sequence, so no tick can
        /// interleave with it.
        /// </summary>
        internal async Task<bool> InitializeReadingsAsync()
        {
            if (!IsLoaded || _isBusy)
                return false;

            _isBusy = true;
            try
            {
                // The recorder and power grids stay hidden on any failure, so their combo boxes
                // are never shown with values that were not read.
                HideCBGrids();

                if (!await UpdateStates()) return false;
                if (!await ReadDeviceNameAsync()) return false;
                if (!IsLoaded) return false; // bail out if control unloaded
                ShowCBGrids();

                // Polling starts only after every read succeeded and the control is still loaded.
                _autoRefreshTimer?.Start();

                return true;
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// `SendServiceCommand` relies on `AddNumericControl` appending to `DecNumericList`, which
        /// these calls fill with the four numeric boxes.
        /// </summary>
        private void AddNumerics()
        {
            AddNumericControl(rE_numeric, true);
            AddNumericControl(dF_numeric, false);
            AddNumericControl(rb_numeric, false);
            AddNumericControl(rL_numeric, false);
        }

        /// <summary>
        /// `BeginInvoke` queues the change on the dispatcher and returns at once, so the grids
        /// change state only after the current dispatcher work finishes.
        /// </summary>
        private void HideCBGrids()
        {
            Dispatcher.BeginInvoke(() =>
            {
                RecorderStateGrid.Visibility = System.Windows.Visibility.Hidden;
                PowerStateGrid.Visibility = System.Windows.Visibility.Hidden;
            });
        }

        private void ShowCBGrids()
        {
            Dispatcher.BeginInvoke(() =>
            {
                RecorderStateGrid.Visibility = System.Windows.Visibility.Visible;
                PowerStateGrid.Visibility = System.Windows.Visibility.Visible;
            });
        }

        /// <summary>
        /// Disables the upload buttons and the recorder and power combo boxes while a command runs;
        /// `AwakeUI` enables the same six controls again. Both queue their change through the
        /// dispatcher.
        /// </summary>
        public override void SleepUI()
        {
            Dispatcher.BeginInvoke(() =>
            {
                dF_upload_btn.IsEnabled = false;
                rb_upload_btn.IsEnabled = false;
                rL_upload_btn.IsEnabled = false;
                defrost_upload_btn.IsEnabled = false;
                RecorderComboBox.IsEnabled = false;
                PowerStateComboBox.IsEnabled = false;
            });
        }

        public override void AwakeUI()
        {
            Dispatcher.BeginInvoke(() =>
            {
                dF_upload_btn.IsEnabled = true;
                rb_upload_btn.IsEnabled = true;
                rL_upload_btn.IsEnabled = true;
                defrost_upload_btn.IsEnabled = true;
                RecorderComboBox.IsEnabled = true;
                PowerStateComboBox.IsEnabled = true;
            });
        }

        /// <summary>
        /// Returns false when the control unloads during any read or the name read fails, the
        /// latter with an error box. A failed model or revision read only shows "?" and still
        /// returns true.
        /// </summary>
        private async Task<bool> ReadDeviceNameAsync()
        {
            int mstcnt = 1;

            Result res = await DeviceNameReader.GetDeviceName(_serialPortInterface);
            if (!IsLoaded) return false;
            if (!res.Success)
            {
                Static.ShowErrorBox(LocalizationService.Format("Service_DeviceNameReadFailedFormat", res.Message));
                return false;
            }

            DeviceName = res.Message;

            // For MSTX the three service numerics are capped at `mstcnt` (1), and the device type
            // is copied into both configuration objects of the parent component.
            if (DeviceName.StartsWith("MSTX", StringComparison.OrdinalIgnoreCase))
            {
                DeviceType = Class.EDeviceType.MSTX;

                dF_numeric.Maximum = rb_numeric.Maximum = rL_numeric.Maximum = mstcnt;
                NastawyComponentRef.Conf.deviceType = Class.EDeviceType.MSTX;
                NastawyComponentRef.DlConf.deviceType = Class.EDeviceType.MSTX;

                ParameterResult modelRes = await ParameterReader.GetParameter(_serialPortInterface, "0A");
                if (!IsLoaded) return false;
                // `Value!.Value` unwraps the parameter read, which is taken to hold a value on
                // success; a model code of 3 gives "MSTX_v10_PRO".
                DeviceModel = modelRes.Success
                    ? FormatMstxModel(modelRes.Value!.Value)
                    : "?";

                ParameterResult revRes = await ParameterReader.GetParameter(_serialPortInterface, "0b");
                if (!IsLoaded) return false;
                ParameterRevision = revRes.Success
                    ? (revRes.Value == 0 ? "UNKNOWN" : $"REV{revRes.Value}")
                    : "?";
            }

            return true;
        }

        /// <summary>
        /// Model codes 0 to 4 map to names; any other code is shown as its number, so 9 gives "9".
        /// </summary>
        private static string FormatMstxModel(int model)
        {
            return model switch
            {
                0 => "MSTX_v10",
                1 => "MSTX_v10_BASIC",
                2 => "MSTX_v10_LITE",
                3 => "MSTX_v10_PRO",
                4 => "MSTX_v10_MARTA",
                _ => model.ToString()
            };
        }

        /// <summary>
        /// Swaps `DecNumericList` for a one-element list holding only the target control set to
        /// `value`, so the shared upload routine writes just that one parameter. The original list
        /// is put back once the upload returns.
        /// </summary>
        private async Task SendServiceCommand(DecimalUpDown numericControl, decimal value, object sender, EventArgs e)
        {
            // Store old, replace with new. Without changing content of internals e.g. conversion class
            List<DecimalUpDown> oldList = DecNumericList;
            DecNumericList = new List<DecimalUpDown>();
            AddNumericControl(numericControl);
            DecNumericList.First().Value = value;
            // Restore the list only after the write has finished: the upload reads it after awaiting the port.
            await NastawyComponentRef.RunDataExchangeAsync(NastawyComponentRef.UploadButtonFunctionAsync, CancellationToken.None);
            DecNumericList = oldList;
        }

        /// <summary>
        /// Waits in 50 ms steps for any running exchange, then holds `_isBusy` across the write and
        /// the extra delay. Example: `rL` passes 5000, so the controls stay disabled and polling
        /// skips ticks for about five seconds after the write.
        /// </summary>
        private async Task SendServiceCommandWrapper(DecimalUpDown numericControl, decimal value, int sleepTimeMs, object sender, EventArgs e)
        {
            // Wait until _isBusy becomes false
            while (_isBusy)
            {
                await Task.Delay(50);
            }

            _isBusy = true;
            try
            {
                SleepUI();
                await SendServiceCommand(numericControl, value, sender, e);
                await Task.Delay(sleepTimeMs);
            }
            finally
            {
                _isBusy = false;
                AwakeUI();
            }
        }

        private async void dF_upload_btn_Click(object sender, EventArgs e)
        {
            // Sends 1 to an MSTX device, whose numeric maximum was set to 1 when the name was
            // read, and 11 to other devices.
            await SendServiceCommandWrapper(dF_numeric, DeviceType == Class.EDeviceType.MSTX ? 1 : 11, 3000, sender, e);
        }

        private async void rb_upload_btn_Click(object sender, EventArgs e)
        {
            await SendServiceCommandWrapper(rb_numeric, 1, 3000, sender, e);
        }

        private async void rL_upload_btn_Click(object sender, EventArgs e)
        {
            await SendServiceCommandWrapper(rL_numeric, 1, 5000, sender, e);
        }

        /// <summary>
        /// Waits for the port like the other command paths. On success it reads the state back so
        /// that `RecorderState` shows what the device reports.
        /// </summary>
        private async Task SetRecorderState(RecorderState deviceState)
        {
            if (_serialPortInterface is null)
            {
                Static.ShowErrorBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Common_Error"));
                return;
            }
            while (_isBusy)
            {
                await Task.Delay(50);
            }
            _isBusy = true;
            try
            {
                Result result = await RecorderHandler.SetRecorderState(_serialPortInterface, deviceState);

                if (result.Success)
                {
                    await UpdateRecorderStateInUI();
                }
                else
                {
                    // Only the first failure of this control shows an error box; later failures
                    // stay silent because the flag is never set back.
                    if (_showRecorderError)
                    {
                        Static.ShowErrorBox(LocalizationService.Format("Service_DataLoggerStateChangeFailedFormat", result.Message));
                        _showRecorderError = false;
                    }
                }
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Returns false silently when unloaded, and with an error box when the port is null or the
        /// read fails; `UpdateStates` stops at such a false.
        /// </summary>
        private async Task<bool> UpdateRecorderStateInUI()
        {
            if (!IsLoaded) return false;
            if (_serialPortInterface is null)
            {
                Static.ShowErrorBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Common_Error"));
                return false;
            }
            RecorderResult result = await RecorderHandler.GetRecorderState(_serialPortInterface);

            if (!IsLoaded) return false;
            if (result.Success)
            {
                this.RecorderState = result.DeviceState;
                return true;
            }
            else
            {
                Static.ShowErrorBox(result.Message);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as `SetRecorderState`, except that every power failure shows an error box.
        /// </summary>
        private async Task SetPowerState(DevicePowerState powerState)
        {
            if (_serialPortInterface is null)
            {
                Static.ShowErrorBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Common_Error"));
                return;
            }
            while (_isBusy)
            {
                await Task.Delay(50);
            }
            _isBusy = true;
            try
            {
                Result powerResult = await PowerSetter.SetPowerState(_serialPortInterface, powerState);

                if (powerResult.Success)
                {
                    await UpdatePowerStateInUI();
                }
                else
                {
                    Static.ShowErrorBox(LocalizationService.Format("Service_DeviceStateChangeFailedFormat", powerResult.Message));
                }
            }
            finally
            {
                _isBusy = false;
            }
        }

        private async Task<bool> UpdatePowerStateInUI()
        {
            if (!IsLoaded) return false;
            if (_serialPortInterface is null)
            {
                Static.ShowErrorBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Common_Error"));
                return false;
            }
            PowerResult result = await PowerGetter.GetPower(_serialPortInterface);

            if (!IsLoaded) return false;
            if (result.Success)
            {
                this.PowerState = result.PowerState;
                return true;
            }
            else
            {
                Static.ShowErrorBox(result.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the write succeeded; the value read back afterwards does not
        /// affect the result.
        /// </summary>
        private async Task<bool> SetDefrostForceState(DEFROST_FORCE defrostState)
        {
            if (_serialPortInterface == null)
            {
                Static.ShowErrorBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Common_Error"));
                return false;
            }

            // Wait until _isBusy becomes false
            while (_isBusy)
            {
                await Task.Delay(50);
            }

            _isBusy = true;
            try
            {
                Result defrostResult = await DefrostForceSetter.SetDefrostForceState(_serialPortInterface, defrostState);

                if (defrostResult.Success)
                {
                    await UpdateDefrostForceInUI();
                    return true;
                }
                else
                {
                    Static.ShowErrorBox(LocalizationService.Format("Service_DefrostStateChangeFailedFormat", defrostResult.Message));
                    return false;
                }
            }
            finally
            {
                _isBusy = false;
            }
        }

        private async Task<bool> UpdateDefrostForceInUI()
        {
            if (!IsLoaded) return false;
            if (_serialPortInterface is null)
            {
                Static.ShowErrorBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Common_Error"));
                return false;
            }
            DefrostResult result = await DefrostForceGetter.GetDefrostForce(_serialPortInterface);

            if (!IsLoaded) return false;
            if (result.Success)
            {
                this.DefrostForce = result.DefrostForceState;
                return true;
            }
            else
            {
                Static.ShowErrorBox(result.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the states in a fixed order and stops at the first failure, so a failed recorder
        /// read leaves the power and defrost values unread.
        /// </summary>
        private async Task<bool> UpdateStates()
        {
            if (!await UpdateRecorderStateInUI())
                return false;
            if (!await UpdatePowerStateInUI())
                return false;
            if (!await UpdateDefrostForceInUI())
                return false;
            return true;
        }

        /// <summary>
        /// `SleepUI` runs before `SetPowerState` waits for the port, so the controls are disabled
        /// even while a poll finishes.
        /// </summary>
        private async void SetPowerStateComboBox_SelectionChanged(object sender, EventArgs e)
        {
            if (!IsLoaded) return;
            if (sender is not ComboBox cb) return;

            if (cb.SelectedItem is DevicePowerState state && state != PowerState)
            {
                SleepUI();
                await SetPowerState(state);
                AwakeUI();
            }
        }

        private async void SetRecorderStateComboBox_SelectionChanged(object sender, EventArgs e)
        {
            if (!IsLoaded) return;
            if (sender is not ComboBox cb) return;

            // Choosing the state already read sends nothing, so the combo box showing the polled
            // value does not trigger a write.
            if (cb.SelectedItem is RecorderState state && state != RecorderState)
            {
                SleepUI();
                await SetRecorderState(state);
                AwakeUI();
            }
        }

        private async void DefrostForceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            if (sender is not ComboBox cb) return;

            if (cb.SelectedItem is DEFROST_FORCE state && state != DefrostForce)
            {
                SleepUI();
                await SetDefrostForceState(state);
                AwakeUI();
            }
        }

        /// <summary>
        /// Always requests `ActiveOrder`, whatever the defrost combo box currently shows.
        /// </summary>
        private async void defrost_upload_btn_Click(object sender, RoutedEventArgs e)
        {
            SleepUI();
            await SetDefrostForceState(DEFROST_FORCE.ActiveOrder);
            AwakeUI();
        }
    }
}
