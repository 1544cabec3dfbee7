/*
 * A dialog for choosing a device type and a serial port. It suggests a port through
 * SerialPortSelectionPolicy. When a serial port provider is supplied, it also reads the device
 * name from the selected adapter in the background, then suggests that device type or applies it.
 * Changes to the port list, the port selection, the device type or a port's metadata all rerun the
 * port suggestion and request identification. Only one identification runs at a time: a version
 * counter makes stale results be ignored, and a pending flag starts a fresh request once the
 * running one ends. Confirming waits for identification to settle, then stores DeviceType and
 * closes with DialogResult true.
 */
using NORNEZO.Class;
using NORNEZO.Communication;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using NORNEZO.Localization;
using NORNEZO.Interface;
using Result = NORNEZO.Communication.Results.Result;

namespace NORNEZO.Form
{
    public partial class SelectDeviceTypeForm : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// When null, background identification is off and RequestDeviceIdentification returns at
        /// once.
        /// </summary>
        private readonly Func<SerialPortInterface>? _serialPortProvider;
        /// <summary>
        /// Called inside the port's BeginOperation scope; the public constructor leaves it at
        /// DeviceNameReader.GetDeviceName.
        /// </summary>
        private readonly Func<SerialPortInterface, Task<Result>> _readDeviceName;
        /// <summary>
        /// Ports whose PropertyChanged is currently hooked. The list is rebuilt on every suggestion
        /// update, so no port is subscribed twice, and it is emptied on close.
        /// </summary>
        private readonly List<COMPortScanner.PortDescription> _observedPorts = new();
        /// <summary>
        /// Non-null only while the suggested port differs from the selected one, so
        /// UseSuggestedPort_Click changes the selection only when there is a real change to make.
        /// </summary>
        private COMPortScanner.PortDescription? _suggestedPort;
        /// <summary>
        /// The port object and name of the identification now running; while this is non-null, new
        /// requests are deferred through _identificationPending.
        /// </summary>
        private SerialPortInterface? _activeIdentificationPort;
        /// <summary>
        /// The last port and name for which identification was started, used to skip repeat
        /// requests; cleared on invalidation and deferral so the next request is not skipped.
        /// </summary>
        private SerialPortInterface? _lastRequestedIdentificationPort;
        private string? _activeIdentificationPortName;
        private string? _lastRequestedIdentificationPortName;
        private EDeviceType? _suggestedDeviceType;
        /// <summary>
        /// Bumped on every start, deferral, invalidation and close. A running identification keeps
        /// the version it started with and drops its result on a mismatch: it starts as 3, the user
        /// picks a non-adapter port, the value becomes 4, and the result for 3 is ignored.
        /// </summary>
        private int _identificationVersion;
        /// <summary>
        /// Set when a request arrives while one is active; the finally block of IdentifyDeviceAsync
        /// clears it and requests again.
        /// </summary>
        private bool _identificationPending;
        /// <summary>
        /// True while code sets the device-type combo box, so that change is not recorded as a
        /// manual choice.
        /// </summary>
        private bool _isApplyingSuggestedDevice;
        /// <summary>
        /// Once true, detected device types are only offered through the button and are no longer
        /// written into the combo box.
        /// </summary>
        private bool _deviceTypeSelectedManually;
        /// <summary>
        /// The most recently started identification; Button_Click awaits it before confirming.
        /// </summary>
        private Task _identificationTask = Task.CompletedTask;
        private bool _isConfirming;
        private bool _isClosed;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public enum LoadMode
        {
            NewWindow,
            MainWindow
        }

        private LoadMode _selectedMode = LoadMode.MainWindow;
        public LoadMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                _selectedMode = value;
                OnPropertyChanged(nameof(SelectedMode));
            }
        }
        /// <summary>
        /// Written only on confirmation, from the combo box selection.
        /// </summary>
        public EDeviceType DeviceType { get; set; }
        /// <summary>
        /// The name reported by the last successful identification; cleared when detection restarts
        /// or the suggestion is hidden.
        /// </summary>
        internal string? DetectedDeviceName { get; private set; }

        /// <summary>
        /// Passes no provider, which disables background identification.
        /// </summary>
        public SelectDeviceTypeForm(Selector portSelector)
            : this(portSelector, null, null) { }

        internal SelectDeviceTypeForm(
            Selector portSelector,
            Func<SerialPortInterface>? serialPortProvider,
            Func<SerialPortInterface, Task<Result>>? readDeviceName = null)
        {
            ArgumentNullException.ThrowIfNull(portSelector);
            _serialPortProvider = serialPortProvider;
            _readDeviceName = readDeviceName ?? DeviceNameReader.GetDeviceName;
            DataContext = this;
            InitializeComponent();

            // The port combo box mirrors the supplied selector's items. The selection binding is
            // TwoWay, so choosing a port here also changes portSelector.SelectedItem.
            SerialPortComboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(portSelector.ItemsSource)) { Source = portSelector });
            SerialPortComboBox.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(portSelector.SelectedItem)) { Source = portSelector, Mode = BindingMode.TwoWay });
            // MST is set before the SelectionChanged handlers are attached, so this default is
            // neither recorded as manual nor does it start identification.
            SelectedDeviceTypeComboBox.SelectedItem = EDeviceType.MST;
            ((System.Collections.Specialized.INotifyCollectionChanged)SerialPortComboBox.Items).CollectionChanged += Ports_CollectionChanged;
            SerialPortComboBox.SelectionChanged += PortSelection_Changed;
            SelectedDeviceTypeComboBox.SelectionChanged += DeviceType_SelectionChanged;
            Loaded += Window_Loaded;
            Closed += Window_Closed;
            // Computes the first suggestion and hooks port metadata events now; identification
            // waits until Loaded.
            UpdatePortSuggestion();
            UpdateSensorOffsetHint();
        }

        private void UpdateSensorOffsetHint()
        {
            // The hint is shown only when an EDeviceType is selected and SensorOffsetResolution
            // supports it.
            SensorOffsetModesPanel.Visibility = SelectedDeviceTypeComboBox.SelectedItem is EDeviceType model
                && Parameter.SensorOffsetResolution.SupportsModel(model)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RequestDeviceIdentification();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Marking the window closed and bumping the version makes any running identification
            // discard its result and skip its follow-up request.
            _isClosed = true;
            _identificationPending = false;
            _identificationVersion++;
            ((System.Collections.Specialized.INotifyCollectionChanged)SerialPortComboBox.Items).CollectionChanged -= Ports_CollectionChanged;
            SerialPortComboBox.SelectionChanged -= PortSelection_Changed;
            SelectedDeviceTypeComboBox.SelectionChanged -= DeviceType_SelectionChanged;
            Loaded -= Window_Loaded;
            Closed -= Window_Closed;

            foreach (var port in _observedPorts)
            {
                port.PropertyChanged -= Port_MetadataChanged;
            }
            _observedPorts.Clear();
        }

        private void Ports_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdatePortSuggestion();
            RequestDeviceIdentification();
        }

        private void PortSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdatePortSuggestion();
            // Identification is queued on the dispatcher instead of running inside the selection
            // event, so it reads the selection after the current event handling completes.
            Dispatcher.BeginInvoke(() => RequestDeviceIdentification());
        }

        private void DeviceType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSensorOffsetHint();
            // A change counts as manual only after the window has loaded and only when code is not
            // applying a suggestion.
            if (!_isApplyingSuggestedDevice && IsLoaded)
            {
                _deviceTypeSelectedManually = true;
            }
            UpdatePortSuggestion();
            UpdateSuggestedDeviceButton();
            RequestDeviceIdentification();
        }

        private void Port_MetadataChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdatePortSuggestion();
            // Forced, so identification restarts even for the same port object and name when
            // adapter metadata changes.
            RequestDeviceIdentification(true);
        }

        private void UpdatePortSuggestion()
        {
            // Unhook everything first, then hook the current items, so ports removed from the list
            // stop raising Port_MetadataChanged.
            foreach (var port in _observedPorts)
            {
                port.PropertyChanged -= Port_MetadataChanged;
            }

            _observedPorts.Clear();
            _observedPorts.AddRange(SerialPortComboBox.Items.OfType<COMPortScanner.PortDescription>());
            foreach (var port in _observedPorts)
            {
                port.PropertyChanged += Port_MetadataChanged;
            }

            var selectedPort = SerialPortComboBox.SelectedItem as COMPortScanner.PortDescription;
            var selectedDeviceType = SelectedDeviceTypeComboBox.SelectedItem;
            // NFC gets no port suggestion. Otherwise the policy decides from a snapshot of the
            // observed ports and the current port name, with the selection treated as automatic
            // rather than manual.
            _suggestedPort = selectedDeviceType is EDeviceType.NFC
                ? null
                : SerialPortSelectionPolicy.Decide(
                    new PortDiscoverySnapshot(_observedPorts, true),
                    selectedPort?.PortName,
                    selectedManually: false,
                    automaticSelection: true,
                    isCurrentDiscoveryRequest: false).Port;

            if (_suggestedPort is null)
            {
                PortSuggestionPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Case-insensitive, so "com3" and "COM3" count as the same port.
            bool alreadySelected = string.Equals(
                _suggestedPort.PortName,
                selectedPort?.PortName,
                StringComparison.OrdinalIgnoreCase);

            // The three texts are: the suggested port is already selected, nothing is selected, or
            // a different port is selected.
            PortSuggestionText.Text = alreadySelected
                ? LocalizationService.Format("Ports_DetectedFormat", _suggestedPort.PortName)
                : selectedPort is null
                    ? LocalizationService.Format("Ports_ReadSuggestionWithoutSelectionFormat", _suggestedPort.PortName)
                    : LocalizationService.Format("Ports_ReadSuggestionFormat", selectedPort.PortName, _suggestedPort.PortName);
            UseSuggestedPortButton.Content = LocalizationService.Format(
                "Ports_UseSuggestedPortFormat",
                _suggestedPort.PortName);
            UseSuggestedPortButton.Visibility = alreadySelected ? Visibility.Collapsed : Visibility.Visible;
            if (alreadySelected)
            {
                _suggestedPort = null;
            }
            PortSuggestionPanel.Visibility = Visibility.Visible;
        }

        private void UseSuggestedPort_Click(object sender, RoutedEventArgs e)
        {
            // Recomputed first so the click acts on the current port list, not on a suggestion
            // that may be stale.
            UpdatePortSuggestion();
            if (_suggestedPort is not null)
            {
                SerialPortComboBox.SelectedItem = _suggestedPort;
            }
        }

        private void RequestDeviceIdentification(bool force = false)
        {
            if (_isClosed || _serialPortProvider is null)
            {
                return;
            }

            var selectedPort = SerialPortComboBox.SelectedItem as COMPortScanner.PortDescription;
            var serialPort = _serialPortProvider();
            // Background reading needs four things: the selection is a known USB adapter, the
            // provider returns a port whose PortName matches it (case-insensitively), and the
            // device type is not NFC. Any other case cancels detection and hides the suggestion.
            bool canIdentifyInBackground = selectedPort?.IsKnownUsbAdapter == true
                && serialPort is not null
                && string.Equals(
                    serialPort.PortName,
                    selectedPort.PortName,
                    StringComparison.OrdinalIgnoreCase)
                && SelectedDeviceTypeComboBox.SelectedItem is not EDeviceType.NFC;
            if (!canIdentifyInBackground)
            {
                InvalidateDeviceIdentification();
                return;
            }

            // Repeat requests for the same port object and name are ignored unless forced. This
            // also stops the reentrant call that comes from auto-applying a detected type.
            if (!force &&
                ReferenceEquals(_lastRequestedIdentificationPort, serialPort) &&
                string.Equals(_lastRequestedIdentificationPortName, selectedPort.PortName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (_activeIdentificationPort is not null)
            {
                // Only one read runs at a time. The bump makes the running read's result stale,
                // the cleared "last requested" values let the deferred request through, and the
                // pending flag makes the running read's finally block request again.
                _identificationVersion++;
                _lastRequestedIdentificationPort = null;
                _lastRequestedIdentificationPortName = null;
                _identificationPending = true;
                ShowDeviceDetectionInProgress(selectedPort.PortName);
                return;
            }

            _identificationPending = false;
            _lastRequestedIdentificationPort = serialPort;
            _lastRequestedIdentificationPortName = selectedPort.PortName;
            _activeIdentificationPort = serialPort;
            _activeIdentificationPortName = selectedPort.PortName;
            int version = ++_identificationVersion;
            ShowDeviceDetectionInProgress(selectedPort.PortName);
            // The version captured here is what IsCurrentIdentification compares against later.
            _identificationTask = IdentifyDeviceAsync(serialPort, selectedPort.PortName, version);
        }

        private async Task IdentifyDeviceAsync(SerialPortInterface serialPort, string portName, int version)
        {
            try
            {
                Result name;
                // The operation scope is disposed once the read completes and before the result is
                // applied to the UI.
                using (serialPort.BeginOperation())
                {
                    name = await _readDeviceName(serialPort);
                }
                // The result is discarded if the window closed, the version moved on, the
                // provider's port changed, or the selection changed or is no longer a known
                // adapter.
                if (!IsCurrentIdentification(serialPort, portName, version))
                {
                    return;
                }

                // A failed read, or a name that DeviceSelectionVerifier cannot map to a type,
                // hides the suggestion.
                if (name?.Success != true ||
                    !DeviceSelectionVerifier.TryGetDeviceType(name.Message, out var detectedDeviceType))
                {
                    HideDeviceSuggestion();
                    return;
                }

                _suggestedDeviceType = detectedDeviceType;
                DetectedDeviceName = name.Message;
                // Auto-apply only while the user has not picked a type. The flag keeps
                // DeviceType_SelectionChanged from treating this as manual.
                if (!_deviceTypeSelectedManually)
                {
                    _isApplyingSuggestedDevice = true;
                    try
                    {
                        SelectedDeviceTypeComboBox.SelectedItem = detectedDeviceType;
                    }
                    finally
                    {
                        _isApplyingSuggestedDevice = false;
                    }
                }
                DeviceSuggestionText.Text = LocalizationService.Format(
                    "DeviceSelection_DetectedFormat",
                    portName,
                    name.Message,
                    Util.GetBoardTypeName(detectedDeviceType));
                DeviceSuggestionPanel.Visibility = Visibility.Visible;
                DeviceSuggestionPanel.BorderBrush = Brushes.Green;
                DeviceSuggestionText.Foreground = Brushes.Green;
                UpdateSuggestedDeviceButton();
            }
            catch
            {
                // Any exception from the read hides the suggestion, but only if this read is still
                // current.
                if (IsCurrentIdentification(serialPort, portName, version))
                {
                    HideDeviceSuggestion();
                }
            }
            finally
            {
                // Releases the active slot. A deferred request then starts from here, and
                // Button_Click picks up its new task through _identificationTask.
                if (ReferenceEquals(_activeIdentificationPort, serialPort) &&
                    string.Equals(_activeIdentificationPortName, portName, StringComparison.OrdinalIgnoreCase))
                {
                    _activeIdentificationPort = null;
                    _activeIdentificationPortName = null;
                }

                if (_identificationPending && !_isClosed)
                {
                    _identificationPending = false;
                    RequestDeviceIdentification();
                }
            }
        }

        private bool IsCurrentIdentification(SerialPortInterface serialPort, string portName, int version)
        {
            var selectedPort = SerialPortComboBox.SelectedItem as COMPortScanner.PortDescription;
            // All five checks must hold for a result to be applied.
            return !_isClosed
                && version == _identificationVersion
                && ReferenceEquals(serialPort, _serialPortProvider?.Invoke())
                && string.Equals(selectedPort?.PortName, portName, StringComparison.OrdinalIgnoreCase)
                && selectedPort?.IsKnownUsbAdapter == true;
        }

        private void InvalidateDeviceIdentification()
        {
            _identificationVersion++;
            // If a read is still running, pending is set so that a fresh request re-evaluates the
            // selection once the read ends.
            _identificationPending = _activeIdentificationPort is not null;
            _lastRequestedIdentificationPort = null;
            _lastRequestedIdentificationPortName = null;
            HideDeviceSuggestion();
        }

        private void ShowDeviceDetectionInProgress(string portName)
        {
            DetectedDeviceName = null;
            // Resource references switch the panel back to neutral theme colours, replacing the
            // green set on success.
            DeviceSuggestionPanel.SetResourceReference(Border.BorderBrushProperty, "MaterialDesignDivider");
            DeviceSuggestionText.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
            _suggestedDeviceType = null;
            DeviceSuggestionText.Text = LocalizationService.Format(
                "DeviceSelection_DetectingFormat",
                portName);
            UseSuggestedDeviceButton.Visibility = Visibility.Collapsed;
            DeviceSuggestionPanel.Visibility = Visibility.Visible;
        }

        private void HideDeviceSuggestion()
        {
            DetectedDeviceName = null;
            _suggestedDeviceType = null;
            UseSuggestedDeviceButton.Visibility = Visibility.Collapsed;
            DeviceSuggestionPanel.Visibility = Visibility.Collapsed;
        }

        private void UpdateSuggestedDeviceButton()
        {
            // The button appears only when a detected type exists and differs from the selected
            // one.
            if (_suggestedDeviceType is not { } suggested ||
                SelectedDeviceTypeComboBox.SelectedItem is not EDeviceType selected ||
                selected == suggested)
            {
                UseSuggestedDeviceButton.Visibility = Visibility.Collapsed;
                return;
            }

            string deviceTypeName = Util.GetBoardTypeName(suggested);
            UseSuggestedDeviceButton.Content = LocalizationService.Format(
                "DeviceSelection_UseSuggestedTypeFormat",
                deviceTypeName);
            UseSuggestedDeviceButton.Visibility = Visibility.Visible;
        }

        private void UseSuggestedDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_suggestedDeviceType is not { } suggested)
            {
                return;
            }

            _isApplyingSuggestedDevice = true;
            try
            {
                SelectedDeviceTypeComboBox.SelectedItem = suggested;
            }
            finally
            {
                _isApplyingSuggestedDevice = false;
            }
            // Accepting the suggestion counts as a manual choice, so later detections will not
            // override it.
            _deviceTypeSelectedManually = true;
            UpdateSuggestedDeviceButton();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a double click while the confirmation below is still awaiting.
            if (_isConfirming)
            {
                return;
            }

            _isConfirming = true;
            ConfirmButton.IsEnabled = false;
            SerialPortComboBox.IsEnabled = false;
            SelectedDeviceTypeComboBox.IsEnabled = false;
            UseSuggestedPortButton.IsEnabled = false;
            UseSuggestedDeviceButton.IsEnabled = false;

            try
            {
                // Waits until identification settles. If the awaited task's finally block started
                // another read, _identificationTask now points to a new task and the loop awaits
                // that one. The loop exits only when the task is unchanged and no request is
                // pending.
                while (true)
                {
                    var pending = _identificationTask;
                    await pending;
                    if (!ReferenceEquals(pending, _identificationTask))
                    {
                        continue;
                    }
                    if (!_identificationPending)
                    {
                        break;
                    }
                }

                // The window may have closed during the await; if so, no result is set.
                if (!_isClosed)
                {
                    DeviceType = (EDeviceType)SelectedDeviceTypeComboBox.SelectedItem;
                    DialogResult = true;
                    Close();
                }
            }
            finally
            {
                if (!_isClosed)
                {
                    _isConfirming = false;
                    // ClearValue, rather than assigning true, lets IsEnabled fall back to its
                    // bound or styled value.
                    ConfirmButton.ClearValue(IsEnabledProperty);
                    SerialPortComboBox.IsEnabled = true;
                    SelectedDeviceTypeComboBox.IsEnabled = true;
                    UseSuggestedPortButton.IsEnabled = true;
                    UseSuggestedDeviceButton.IsEnabled = true;
                }
            }
        }
    }
}
