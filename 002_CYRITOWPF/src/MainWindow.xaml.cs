/*
 * Runs the main window of a WPF tool that works with a device over a serial port. It builds the
 * lite or full access UI, follows a background port scanner, keeps the port combo and the shared
 * SerialPortInterface in step, and opens the parameter, service, logger and diagnostic dialogs.
 * Scanner callbacks are queued onto the dispatcher by PostPortUpdate. ApplyPortSnapshot merges
 * each snapshot into PortsCollection, asks SerialPortSelectionPolicy which port to use, and
 * switches the interface through SelectPort. While the port is busy, snapshots and manual combo
 * choices are parked and replayed by a 250 ms timer through ProcessDeferredPortChanges. Each
 * dialog button first checks a capability and a non-null SPInterface.
 */
using NORNEZO.Recorder;
using NORNEZO.Class;
using NORNEZO.Class.Extension;
using static NORNEZO.Class.JSONConverter;
using static NORNEZO.Class.Static;
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Form;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.View;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media;
using Timer = System.Timers.Timer;


namespace NORNEZO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only when the window is built with initializeUserData, so it stays null
        /// otherwise and every scanner call below null-checks it.
        /// </summary>
        COMPortScanner ComPortScanner;
        /// <summary>
        /// The last snapshot that was applied, stored with its selection request cleared. It starts
        /// as an empty port list so that ProcessDeferredPortChanges has something to replay before
        /// the first scan arrives.
        /// </summary>
        PortDiscoverySnapshot _lastPortSnapshot = new PortDiscoverySnapshot(
            Array.Empty<COMPortScanner.PortDescription>(),
            true);
        /// <summary>
        /// Polls every 250 ms while a port change is pending. ApplyPortSnapshot and
        /// serialPort_cb_SelectionChanged start it, and it is stopped when the change is applied or
        /// the window closes.
        /// </summary>
        readonly DispatcherTimer _deferredPortTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        /// <summary>
        /// Set while InitializeLanguageSelector fills the combo, so the SelectionChanged handler
        /// does not save a preference during that setup.
        /// </summary>
        private bool _isInitializingLanguageSelector;
        /// <summary>
        /// True while the service or temperature dialogs are being opened. IsPortInUse counts it,
        /// so snapshots are deferred, and those two methods return early when it is set, so a
        /// second click cannot start another open.
        /// </summary>
        private bool _isOpeningDiagnostic;
        private bool _isClosed;
        /// <summary>
        /// Keeps InitHandlers from subscribing the static events twice if Loaded is raised more
        /// than once.
        /// </summary>
        private bool _handlersInitialized;
        /// <summary>
        /// Set while code changes PortsCollection or serialPort_cb, so
        /// serialPort_cb_SelectionChanged ignores those changes and treats only user picks as
        /// manual.
        /// </summary>
        private bool _updatingPorts;
        /// <summary>
        /// Remembers that the current port came from the user. It is passed to the policy as a
        /// manual selection, and ApplyPortSnapshot keeps it only when the decision reason is
        /// Manual.
        /// </summary>
        private bool _manuallySelectedPort;
        /// <summary>
        /// A port the user picked while a change was blocked. The next applied snapshot uses it as
        /// the selected port and then clears it, and a refresh discards it.
        /// </summary>
        private string _requestedManualPort;
        /// <summary>
        /// The newest snapshot that arrived while the port was in use, waiting for
        /// ProcessDeferredPortChanges.
        /// </summary>
        private PortDiscoverySnapshot _pendingPortSnapshot;
        /// <summary>
        /// Ties a refresh to the snapshot that answers it. A refresh increments the counter and
        /// passes it to RequestScan. A snapshot whose SuggestedSelectionRequest equals the counter
        /// is the current discovery, and the counter then advances so a replay cannot match again.
        /// For example, with the counter at 3, a refresh sends 4, the answer tagged 4 matches, and
        /// the counter becomes 5. A manual combo pick also bumps it, which makes an outstanding
        /// refresh stale.
        /// </summary>
        private long _portSelectionVersion;
        /// <summary>
        /// The automatic-selection override that was passed with the pending snapshot, replayed
        /// together with it.
        /// </summary>
        private bool? _pendingAutomaticSelection;
        /// <summary>
        /// Bound to the port combo through DataContext = this. Entries are updated in place across
        /// snapshots rather than replaced, so the combo keeps the same item objects.
        /// </summary>
        public ObservableCollection<COMPortScanner.PortDescription> PortsCollection { get; set; }
        = new ObservableCollection<COMPortScanner.PortDescription>();

        /// <summary>
        /// The open serial interface, null when no port is selected. SelectPort hands the same
        /// instance to nastawyComponent2.
        /// </summary>
        private SerialPortInterface SPInterface { get; set; }
        internal SerialPortInterface CurrentSerialPortInterface => SPInterface;

        public ProgressBar UploadProgressBar
        {
            // Reads the progress bar through Dispatcher.Invoke so callers on other threads can get
            // it. The result is null when the component is null.
            get => nastawyComponent2?.Dispatcher.Invoke(() => nastawyComponent2.upload_pb);
        }

        public MainWindow() : this(true)
        {
        }

        /// <summary>
        /// With initializeUserData false, directory setup, the scanner, component population and
        /// entering lite mode are skipped. ComPortScanner then stays null, so scanning requests do
        /// nothing.
        /// </summary>
        internal MainWindow(bool initializeUserData)
        {
            InitializeComponent();
            if (initializeUserData)
                Util.InitDirectories();
            ShowVersion();
            InitControls();
            // The panel is started empty before LoadUserUI, which sleeps and wakes it while it
            // sets editing off.
            nastawyComponent2.StartWithEmptyPanel();
            if (initializeUserData)
            {
                InitComPortListener();
                PopulateNastawyComponent();
                Authenticate.EnterLiteMode();
            }
            LoadUserUI();
            // Each tick tries to apply whatever port change was deferred, and it does nothing
            // while the port is still in use.
            _deferredPortTimer.Tick += (_, _) => ProcessDeferredPortChanges();
            // _isClosed is set first, so queued dispatcher actions and later ticks drop out. The
            // static events are then unsubscribed so they stop calling into this closed window.
            Closed += (_, _) =>
            {
                _isClosed = true;
                _deferredPortTimer.Stop();
                ComPortScanner?.Dispose();
                PropertiesInterface.AutoScanCOMUpdated -= BeginComPortScanning;
                Authenticate.UTypeChanged -= OnAuthTypeChanged;
                SPInterface?.ClosePort();
            };
        }

        /// <summary>
        /// Handlers are attached on Loaded, so the first scan starts with a shown window. The size
        /// is set before UpdateMinimumWindowHeight measures the layout.
        /// </summary>
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            InitHandlers();
            Width = 1300;
            Height = 850;
            UpdateMinimumWindowHeight();
        }

        private void SidebarLayout_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMinimumWindowHeight();
        }

        private void MainWindow_DisplayChanged(object sender, EventArgs e)
        {
            UpdateMinimumWindowHeight();
        }

        private void MainWindow_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            UpdateMinimumWindowHeight();
        }

        /// <summary>
        /// Sets MinHeight so the fixed sidebar parts always fit. Chrome is the window height minus
        /// the sidebar height, and the sidebar menu, port panel and scroll-viewer margins are added
        /// to it. The result is raised to at least 770 and capped by the screen's working area in
        /// device-independent units. Example: window 850 and sidebar 800 give chrome 50; panels 500
        /// + 200 + margins 10 give 760, so required is 810. A 1040-pixel working area at scale 1.25
        /// gives 832, so MinHeight becomes min(max(770, 810), 832) = 810.
        /// </summary>
        private void UpdateMinimumWindowHeight()
        {
            // Before loading, actual sizes are zero, and after closing the handle is gone, so
            // nothing is measured then.
            if (!IsLoaded || _isClosed)
                return;

            double chrome = ActualHeight - SidebarLayout.ActualHeight;
            double staticSidebarContent =
                SidebarMenuPanel.DesiredSize.Height +
                SidebarPortPanel.DesiredSize.Height +
                SidebarMenuScrollViewer.Margin.Top +
                SidebarMenuScrollViewer.Margin.Bottom;
            double requiredHeight = Math.Ceiling(Math.Max(0, chrome) + staticSidebarContent);
            var currentScreen = System.Windows.Forms.Screen.FromHandle(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            double dpiScaleY = VisualTreeHelper.GetDpi(this).DpiScaleY;
            // WorkingArea is in device pixels, and dividing by DpiScaleY converts it to WPF units
            // so it can be compared with MinHeight.
            double maximumVisibleHeight = currentScreen.WorkingArea.Height / dpiScaleY;

            double targetMinimumHeight = Math.Min(Math.Max(770, requiredHeight), maximumVisibleHeight);
            // The 0.1 tolerance avoids re-setting MinHeight on rounding noise, since each set can
            // trigger another layout pass and size change.
            if (Math.Abs(MinHeight - targetMinimumHeight) > 0.1)
                MinHeight = targetMinimumHeight;
        }
        void ShowVersion()
        {
            // Builds the version label from the first three parts of the assembly version plus a
            // build number taken from embedded build-time ticks.
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string appVersion = assembly.GetName().Version.ToString(3);
            // Single throws when the UiBuildTimeTicks metadata is missing or present more than
            // once. The value is parsed with the invariant culture.
            long buildTicks = long.Parse(assembly
                .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                .Single(attribute => attribute.Key == "UiBuildTimeTicks")
                .Value, CultureInfo.InvariantCulture);
            // The ticks are rounded down to a whole two-second step. Only the day count since the
            // fixed reference day in the code is used, so a build ten days after it shows as
            // "1.10".
            DateTime buildDateTime = new DateTime(buildTicks - (buildTicks % (2 * TimeSpan.TicksPerSecond)));
            int daysSince2000 = (buildDateTime.Date - new DateTime(2000, 1, 1)).Days;
            version_lbl.Content = LocalizationService.Format("Main_VersionFormat", appVersion, "1." + daysSince2000.ToString(CultureInfo.InvariantCulture));
        }

        void InitHandlers()
        {
            if (_handlersInitialized)
                return;
            _handlersInitialized = true;
            // Both events are static sources, which is why the Closed handler removes them again.
            Authenticate.UTypeChanged += OnAuthTypeChanged;
            PropertiesInterface.AutoScanCOMUpdated += BeginComPortScanning;
            // Starts an immediate scan with the current auto-scan setting rather than waiting for
            // a settings change.
            BeginComPortScanning();
        }
        void InitControls()
        {
            DataContext = this;
            InitializeLanguageSelector();
            SetPortStatus(LocalizationService.GetString("Ports_Searching"));
        }

        private void InitializeLanguageSelector()
        {
            _isInitializingLanguageSelector = true;
            mainLanguage_cb.ItemsSource = SupportedLanguages.All;
            // Selecting the value raises SelectionChanged, which the flag around this line makes
            // the handler ignore.
            mainLanguage_cb.SelectedValue = LocalizationService.PreferredLanguageCode;
            _isInitializingLanguageSelector = false;
        }

        /// <summary>
        /// Saves a newly chosen language and asks for a restart only when it differs from the
        /// running language. Example: running English with German saved as preferred, the user
        /// picks English; it is saved, and no message is shown because English is already running.
        /// </summary>
        private void mainLanguage_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializingLanguageSelector ||
                mainLanguage_cb.SelectedItem is not SupportedLanguage selectedLanguage)
            {
                return;
            }

            if (string.Equals(selectedLanguage.Code, LocalizationService.PreferredLanguageCode,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            LocalizationService.SavePreferredLanguage(selectedLanguage.Code);

            bool requiresRestart = !string.Equals(
                selectedLanguage.Code,
                LocalizationService.CurrentLanguage.Code,
                StringComparison.OrdinalIgnoreCase);

            if (requiresRestart)
            {
                MessageBox.Show(
                    LocalizationService.GetString("Settings_LanguageRestartMessage"),
                    LocalizationService.GetString("Settings_LanguageRestartTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        void InitComPortListener()
        {
            // Scanner callbacks are posted through PostPortUpdate, so snapshot handling and
            // progress-bar changes run on the UI thread.
            ComPortScanner = new COMPortScanner
            {
                SnapshotReceived = snapshot => PostPortUpdate(
                    () => ApplyPortSnapshot(snapshot)),
                onCyritoScanningStarted = () => PostPortUpdate(() =>
                    cyritoScanning_pbar.Visibility = Visibility.Visible),
                onCyritoScanningFinished = () => PostPortUpdate(() =>
                    cyritoScanning_pbar.Visibility = Visibility.Hidden)
            };
        }

        /// <summary>
        /// Checks for closing both before queuing and again when the action runs, because the
        /// window can close in between.
        /// </summary>
        void PostPortUpdate(Action action)
        {
            if (_isClosed || Dispatcher.HasShutdownStarted)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_isClosed)
                    action();
            }));
        }

        /// <summary>
        /// Handles AutoScanCOMUpdated as well as the first start: it pushes the current auto-scan
        /// setting to the scanner and then asks for a scan.
        /// </summary>
        void BeginComPortScanning()
        {
            if (_isClosed || ComPortScanner == null)
                return;

            ComPortScanner.SetAutomaticScanning(PropertiesInterface.GetShouldAutoScanCOM());
            ComPortScanner.RequestScan();
        }
        /// <summary>
        /// Switches to lite mode. Editing is turned off inside a SleepUI/AwakeUI bracket, the lock
        /// image and numerics follow, the login button shows the log-in icon and text, and the
        /// service expander is disabled, collapsed and hidden.
        /// </summary>
        void LoadUserUI()
        {
            var src = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("/Res/log-in.png", UriKind.Relative));

            string logInText = LocalizationService.GetString("Access_UnlockFullMode");
            nastawyComponent2.SleepUI();
            nastawyComponent2.EditionEnabled = false;
            SwitchLockBtn_img();
            nastawyComponent2.nastawyControl1.EnableNumerics(nastawyComponent2.EditionEnabled);
            nastawyComponent2.ShowCheckBoxes = true;
            nastawyComponent2.AwakeUI();
            logInAdmin_img.Source = src;
            logInAdmin_lbl.Content = logInText;
            loggedUser_lbl.Content = LocalizationService.GetString("Access_LiteMode");
            serviceExpander.IsEnabled = false;
            serviceExpander.IsExpanded = false;
            serviceExpander.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Switches to full mode by changing the login button to log-out, showing the service
        /// expander and keeping the checkboxes visible. The EditionEnabled state is left as it was.
        /// </summary>
        void LoadAdminUI()
        {
            var src = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("/Res/log-out.png", UriKind.Relative));

            string returnText = LocalizationService.GetString("Access_ReturnToLiteMode");
            logInAdmin_img.Source = src;
            logInAdmin_lbl.Content = returnText;
            loggedUser_lbl.Content = LocalizationService.GetString("Access_FullMode");
            serviceExpander.IsEnabled = true;
            serviceExpander.Visibility = Visibility.Visible;
            nastawyComponent2.ShowCheckBoxes = true;

        }

        private void refreshDevices_btn_Click(object sender, EventArgs e)
        {
            RefreshAvailableDevices();
        }

        /// <summary>
        /// Drops any parked manual choice and tags the scan with a new version, so the answering
        /// snapshot counts as the current discovery request.
        /// </summary>
        private void RefreshAvailableDevices()
        {
            _requestedManualPort = null;
            ComPortScanner?.RequestScan(++_portSelectionVersion);
        }

        void PopulateNastawyComponent()
        {
            nastawyComponent2.ShowTableOptions = true;
            SwitchLockBtn_img();
            nastawyComponent2.InvalidateVisual();
        }

        /// <summary>
        /// Counts as busy when the interface is in use, a data exchange runs, a diagnostic is
        /// opening or the overlay is visible. While busy, snapshots are deferred rather than
        /// applied.
        /// </summary>
        private bool IsPortInUse =>
            (SPInterface?.IsInUse ?? false) ||
            nastawyComponent2.IsDataExchangeInProgress ||
            _isOpeningDiagnostic ||
            Overlay.Visibility == Visibility.Visible;

        /// <summary>
        /// The same as IsPortInUse, except that a data exchange does not block a manual change
        /// while an owned SelectDeviceTypeForm is visible.
        /// </summary>
        private bool IsManualPortChangeBlocked =>
            (SPInterface?.IsInUse ?? false) ||
            _isOpeningDiagnostic ||
            Overlay.Visibility == Visibility.Visible ||
            (nastawyComponent2.IsDataExchangeInProgress &&
             !OwnedWindows.OfType<SelectDeviceTypeForm>().Any(window => window.IsVisible));

        internal void ApplyPortSnapshot(
            PortDiscoverySnapshot snapshot,
            bool? automaticSelection = null)
        {
            if (_isClosed)
                return;

            // Keeps a refresh tag from a deferred snapshot when a newer untagged snapshot replaces
            // it, so the answer to a refresh is not lost while the port is busy.
            snapshot = snapshot with
            {
                SuggestedSelectionRequest = snapshot.SuggestedSelectionRequest ??
                    _pendingPortSnapshot?.SuggestedSelectionRequest
            };

            // While the port is busy, only the latest snapshot is kept and the timer retries it
            // later.
            if (IsPortInUse)
            {
                _pendingPortSnapshot = snapshot;
                _pendingAutomaticSelection = automaticSelection;
                _deferredPortTimer.Start();
                return;
            }

            _pendingPortSnapshot = null;
            _pendingAutomaticSelection = null;
            _deferredPortTimer.Stop();
            // Stored without its tag, so replaying it from ProcessDeferredPortChanges never counts
            // as answering a refresh.
            _lastPortSnapshot = snapshot with { SuggestedSelectionRequest = null };

            bool isCurrentDiscoveryRequest =
                snapshot.SuggestedSelectionRequest == _portSelectionVersion;
            if (isCurrentDiscoveryRequest)
                _portSelectionVersion++;

            // A parked manual choice takes priority over the currently open port when the policy
            // decides.
            string selectedPort = _requestedManualPort ?? SPInterface?.PortName;
            var decision = SerialPortSelectionPolicy.Decide(
                snapshot,
                selectedPort,
                _requestedManualPort is not null || _manuallySelectedPort,
                automaticSelection ?? PropertiesInterface.GetShouldAutoScanCOM(),
                isCurrentDiscoveryRequest);

            // Suppresses serialPort_cb_SelectionChanged while the collection and selection are
            // rewritten, so these changes are not taken as user picks.
            _updatingPorts = true;
            try
            {
                // Removes entries whose port names, compared case-insensitively, are no longer in
                // the snapshot. ToArray takes a copy first, so removing items does not disturb the
                // query.
                foreach (var removedPort in PortsCollection
                    .Where(p => !snapshot.Ports.Any(n => string.Equals(
                        n.PortName, p.PortName, StringComparison.OrdinalIgnoreCase)))
                    .ToArray())
                {
                    PortsCollection.Remove(removedPort);
                }

                // Makes the collection follow snapshot order, reusing existing objects. Because
                // removals came first, positions before i are already filled, so Insert and Move
                // at i are valid. Example: the collection holds COM3, COM1 and the snapshot has
                // COM1, COM3, COM5. COM1 moves to 0, COM3 already sits at 1, and COM5 is inserted
                // at 2.
                for (int i = 0; i < snapshot.Ports.Count; i++)
                {
                    var discoveredPort = snapshot.Ports[i];
                    var consumerPort = GetPortObjectFromCB(discoveredPort.PortName);
                    if (consumerPort is null)
                    {
                        consumerPort = discoveredPort;
                        PortsCollection.Insert(i, consumerPort);
                    }
                    else
                    {
                        consumerPort.UpdateMetadata(discoveredPort);
                        int index = PortsCollection.IndexOf(consumerPort);
                        if (index != i)
                            PortsCollection.Move(index, i);
                    }
                }

                // Looks the port up in the collection rather than using decision.Port, so the
                // combo receives one of its own item instances.
                var selected = decision.Port is null ? null :
                    GetPortObjectFromCB(decision.Port.PortName);
                SelectPort(selected);
                serialPort_cb.SelectedItem = selected;
                _manuallySelectedPort =
                    selected is not null && decision.Reason == PortSelectionReason.Manual;
                _requestedManualPort = null;
                // The status turns green only for an automatic pick, and the tooltip shows the
                // selected port's description or nothing.
                SetPortStatus(
                    PortSelectionMessage(decision, snapshot),
                    decision.Reason == PortSelectionReason.Automatic);
                PortStatusText.ToolTip = selected?.Description;
            }
            finally
            {
                _updatingPorts = false;
            }
        }

        /// <summary>
        /// Keeps one interface when possible. A null port closes and drops it, the first selection
        /// creates one, and a different name retargets the existing interface through ChangePort.
        /// The result is then handed to nastawyComponent2.
        /// </summary>
        void SelectPort(COMPortScanner.PortDescription selected)
        {
            if (selected is null)
            {
                SPInterface?.ClosePort();
                SPInterface = null;
                nastawyComponent2.SPInterface = null;
            }
            else if (SPInterface == null)
            {
                SPInterface = new SerialPortInterface(selected.PortName);
            }
            else if (!string.Equals(
                SPInterface.PortName,
                selected.PortName,
                StringComparison.OrdinalIgnoreCase))
            {
                SPInterface.ChangePort(selected.PortName);
            }

            nastawyComponent2.SPInterface = SPInterface;
        }

        /// <summary>
        /// Runs from the timer. While the port is busy it leaves everything queued. When there is
        /// no pending snapshot but a manual choice is parked, it replays the last snapshot so the
        /// policy can apply that choice.
        /// </summary>
        internal void ProcessDeferredPortChanges()
        {
            if (_isClosed || IsPortInUse)
                return;
            var snapshot = _pendingPortSnapshot;
            bool? automaticSelection = _pendingAutomaticSelection;
            _pendingPortSnapshot = null;
            _pendingAutomaticSelection = null;
            _deferredPortTimer.Stop();
            if (snapshot is not null)
                ApplyPortSnapshot(snapshot, automaticSelection);
            else if (_requestedManualPort is not null)
                ApplyPortSnapshot(_lastPortSnapshot);
        }

        /// <summary>
        /// A detected port is shown in green. Otherwise the theme resource is bound by reference,
        /// so the text follows later theme changes.
        /// </summary>
        void SetPortStatus(string message, bool detected = false)
        {
            PortStatusText.Text = message;
            if (detected)
                PortStatusText.Foreground = Brushes.Green;
            else
                PortStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    "MaterialDesignBody");
        }

        /// <summary>
        /// Turns a policy decision into status text. For multiple matches, every snapshot port
        /// flagged as a known USB adapter is listed, separated by commas.
        /// </summary>
        static string PortSelectionMessage(
            PortSelectionDecision decision,
            PortDiscoverySnapshot snapshot)
        {
            return decision.Reason switch
            {
                PortSelectionReason.Automatic =>
                    LocalizationService.Format("Ports_AutomaticallySelectedFormat", decision.Port.PortName),
                PortSelectionReason.Manual =>
                    LocalizationService.Format("Ports_ManuallySelectedFormat", decision.Port.PortName),
                PortSelectionReason.MultipleMatches =>
                    LocalizationService.Format(
                        "Ports_MultipleMatchesFormat",
                        string.Join(", ", snapshot.Ports.Where(p => p.IsKnownUsbAdapter)
                            .Select(p => p.PortName))),
                PortSelectionReason.MetadataUnavailable =>
                    LocalizationService.GetString("Ports_MetadataUnavailable"),
                PortSelectionReason.ManualRequired =>
                    LocalizationService.GetString("Ports_SelectManually"),
                _ => LocalizationService.GetString("Ports_NoMatchingAdapter")
            };
        }
        /// <summary>
        /// Finds a port entry by name with a case-insensitive linear search. It returns null when
        /// the name is null or not listed.
        /// </summary>
        COMPortScanner.PortDescription GetPortObjectFromCB(string portName)
        {
            foreach (var p in PortsCollection)
                if (string.Equals(p.PortName, portName, StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }
        /// <summary>
        /// The event argument is not read; the UI follows Authenticate.CurrentMode instead.
        /// </summary>
        void OnAuthTypeChanged(Authenticate.AUTH_TYPE auth)
        {
            if (Authenticate.CurrentMode == Authorization.AccessMode.Full)
            {
                LoadAdminUI();
            }
            else
            {
                LoadUserUI();
            }
        }
        /// <summary>
        /// Clears the positive test count only after the user confirms with Yes.
        /// </summary>
        private void okCount_btn_Click(object sender, EventArgs e)
        {

            if (MessageBox.Show(
            LocalizationService.GetString("Message_ClearTestCountPrompt"),
            LocalizationService.GetString("Message_ConfigurationTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                PropertiesInterface.ClearPositiveTested();
            }
        }
        /// <summary>
        /// Toggles parameter editing. Nothing happens while the shared interface reports
        /// PROCESSING, so the panel is not switched during an exchange.
        /// </summary>
        private void quick_edit_btn_Click(object sender, EventArgs e)
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.EditParameters))
                return;

            if (nastawyComponent2.SPInterface?.State ==
                SerialPortInterface.INTERFACE_STATE.PROCESSING)
            {
                return;
            }

            nastawyComponent2.SleepUI();

            nastawyComponent2.EditionEnabled = !nastawyComponent2.EditionEnabled;
            SwitchLockBtn_img();
            nastawyComponent2.nastawyControl1.EnableNumerics(nastawyComponent2.EditionEnabled);
            nastawyComponent2.AwakeUI();
            // Checkboxes are shown again on every numeric after the toggle.
            foreach (var numeric in nastawyComponent2.nastawyControl1.DecNumericList)
                numeric.SetIsCheckBoxVisible(true);
        }

        /// <summary>
        /// Shows the unlock image when editing is on and the padlock image when it is off, so
        /// callers invoke it after every change to EditionEnabled.
        /// </summary>
        public void SwitchLockBtn_img()
        {
            if (nastawyComponent2.EditionEnabled)
                quick_edit_btn_img.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("/Res/unlock.png", UriKind.Relative));
            else
                quick_edit_btn_img.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("/Res/padlock.png", UriKind.Relative));
        }

        /// <summary>
        /// Opens the parameter-set manager and loads the chosen set into the panel only when the
        /// dialog returns true.
        /// </summary>
        private void menu_btn_Click(object sender, EventArgs e)
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.OpenParameterSets))
                return;

            var nastawWindow = new ManageNastawForm
            {
                Owner = this
            };
            if (nastawWindow.ShowDialog() == true)
            {
                // The button stays enabled if it was enabled before, or if no exchange is running.
                // This value is restored after PopulateComponent, whatever that call sets.
                var uploadButtonWasEnabled = nastawyComponent2.upload_btn.IsEnabled || !nastawyComponent2.IsDataExchangeInProgress;
                nastawyComponent2.PopulateComponent(nastawWindow.Nastaw);
                nastawyComponent2.upload_btn.IsEnabled = uploadButtonWasEnabled;
                SwitchLockBtn_img();
            }
        }
        private async void serviceAccess_btn_Click(object sender, EventArgs e)
        {
            await ServiceAccessButtonFunctionAsync();
        }

        /// <summary>
        /// Opens the service dialog after a successful connection check. While it runs,
        /// _isOpeningDiagnostic makes the port count as in use and the button is disabled. The
        /// finally block resets both and restores the cursor on every path.
        /// </summary>
        private async Task ServiceAccessButtonFunctionAsync()
        {
            if (_isOpeningDiagnostic)
                return;

            if (!Authenticate.EnsureCapability(Authorization.AppCapability.AccessServiceParameters))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            _isOpeningDiagnostic = true;
            serviceAccess_btn.IsEnabled = false;
            try
            {
                // The capability is checked again here, and a denial in this branch shows the
                // admin-required warning.
                if (Authenticate.HasCapability(
                    Authorization.AppCapability.AccessServiceParameters))
                {
                    ShowOverlay();
                    // The interface is tested before the dialog is built, so a failed link shows
                    // the communication error instead of an empty form.
                    var result = await ConnectionTester.CheckConnection(SPInterface);
                    HideOverlay();

                    if (result.Success)
                    {
                        var servWindow = new ServiceAccessForm(SPInterface)
                        {
                            Owner = this
                        };
                        servWindow.ShowDialog();
                    }
                    else
                        ShowCommunicationError();
                }
                else
                {
                    MessageBox.Show(
                        LocalizationService.GetString("Message_AdminRequired"),
                        LocalizationService.GetString("Error_AccessDeniedTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                HideOverlay();
                ShowException(ex, MessageBoxImage.Error);
            }
            finally
            {
                _isOpeningDiagnostic = false;
                serviceAccess_btn.IsEnabled = true;
                HideOverlay();
            }

        }

        /// <summary>
        /// Opens the settings dialog. Afterwards the language combo is synced again to the saved
        /// preferred language, and the panel is woken only when the dialog returns true.
        /// </summary>
        private void settings_btn_Click(object sender, EventArgs e)
        {
            var sWindow = new SettingsForm()
            {
                Owner = this
            };
            bool? res = sWindow.ShowDialog();
            InitializeLanguageSelector();
            if (res == true)
            {
                nastawyComponent2.AwakeUI();
            }
        }

        /// <summary>
        /// The tooltip is set on mouse move, so it always describes the action the next click will
        /// take.
        /// </summary>
        private void quick_edit_btn_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            quick_edit_btn.ToolTip = LocalizationService.GetString(
                nastawyComponent2.EditionEnabled ? "Main_DisableEditing" : "Main_EnableEditing");
        }

        /// <summary>
        /// Handles a user pick. Bumping the version makes any outstanding refresh stale. If a
        /// change is blocked, the pick is parked, the combo is put back to the open port with the
        /// handler suppressed, and the timer applies the pick later. Otherwise the port switches at
        /// once and is marked manual.
        /// </summary>
        private void serialPort_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingPorts || serialPort_cb.SelectedItem is not COMPortScanner.PortDescription selected)
                return;

            _portSelectionVersion++;
            if (IsManualPortChangeBlocked)
            {
                _requestedManualPort = selected.PortName;
                _updatingPorts = true;
                try
                {
                    serialPort_cb.SelectedItem = GetPortObjectFromCB(SPInterface?.PortName);
                }
                finally
                {
                    _updatingPorts = false;
                }
                SetPortStatus(LocalizationService.GetString("Ports_ChangeDeferred"));
                _deferredPortTimer.Start();
                return;
            }

            SelectPort(selected);
            _manuallySelectedPort = true;
            SetPortStatus(LocalizationService.Format("Ports_ManuallySelectedFormat", selected.PortName));
            PortStatusText.ToolTip = selected.Description;
        }

        private void logInAdmin_btn_Click(object sender, RoutedEventArgs e)
        {
            if (Authenticate.CurrentMode == Authorization.AccessMode.Lite)
            {
                Authenticate.LoginScreen();
            }
            else
            {
                Authenticate.EnterLiteMode();
            }
        }

        /// <summary>
        /// Space confirms the response control when it is visible. Otherwise it clicks upload if
        /// that button is enabled, and the key is marked handled so the focused control does not
        /// act on it too.
        /// </summary>
        private void _previewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Space)
            {
                var respControl = nastawyComponent2.responseControl;
                if (respControl.Visibility == Visibility.Visible)
                    respControl.ok_btn.RaiseEvent(new RoutedEventArgs((ButtonBase.ClickEvent)));
                else
                {
                    if(nastawyComponent2.upload_btn.IsEnabled==true)
                    nastawyComponent2.upload_btn.RaiseEvent(new RoutedEventArgs((ButtonBase.ClickEvent)));
                }
                e.Handled = true;
            }
        }

       

        /// <summary>
        /// Makes each numeric's checkbox visible once the panel has loaded.
        /// </summary>
        private void nastawyComponent2_Loaded(object sender, RoutedEventArgs e)
        {
            nastawyComponent2.ShowCheckBoxes = true;
            foreach (var numeric in nastawyComponent2.nastawyControl1.DecNumericList)
                numeric.SetIsCheckBoxVisible(true);
        }
        /// <summary>
        /// Opens the logger dialog. It receives a function rather than the interface itself, so it
        /// always sees the interface current at the time of use. A device read the dialog returns
        /// is opened for analysis, and failures are shown as a warning naming the file.
        /// </summary>
        public async void saveLogs_btn_Click(object sender, RoutedEventArgs e)
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.ReadDataLogger))
                return;

            var sLogWindow = new LogSavingForm(() => SPInterface, serialPort_cb)
            {
                Owner = this
            };
            sLogWindow.ShowDialog();
            // Nothing further happens if the window closed during the dialog or the dialog did not
            // return a read file.
            if (_isClosed || sLogWindow.AnalysisRequest is not RecorderReadFile read)
                return;
            try
            {
                await OpenRecorderAnalysisAsync(read);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    LocalizationService.Format("Recorder_DeviceReadAnalysisFailedFormat", read.FilePath, ex.Message),
                    LocalizationService.GetString("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The recorder window is shown before loading, so progress is visible. If loading throws,
        /// the window is closed and the exception is rethrown to the caller.
        /// </summary>
        internal async Task<RecorderWindow> OpenRecorderAnalysisAsync(RecorderReadFile read)
        {
            var window = new RecorderWindow(read.ReadDiagnostics)
            {
                Owner = this
            };
            try
            {
                window.Show();
                await window.ViewModel.LoadDeviceReadAsync(read);
                return window;
            }
            catch
            {
                window.Close();
                throw;
            }
        }
        /// <summary>
        /// Opens an empty recorder window that is not modal and is owned by this window.
        /// </summary>
        private void recorder_btn_Click(object sender, RoutedEventArgs e)
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.ReadDataLogger))
                return;

            var recWindow = new RecorderWindow()
            {
                Owner = this
            };
            recWindow.Show();
        }

        public async void forceDO_btn_Click(object sender, RoutedEventArgs e)
        {
            await ForceDOButtonFunctionAsync();
        }

        /// <summary>
        /// Reads the output states before showing the dialog and closes the form if the read fails.
        /// Each output's displayed state is set to its last forced state before the dialog opens.
        /// </summary>
        public async Task ForceDOButtonFunctionAsync()
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.OverrideOutputs))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            try
            {
                ShowOverlay();
                var forceDOWindow = new DOForcingForm(SPInterface)
                {
                    Owner = this
                };
                var res = await forceDOWindow.ReadStates();
                HideOverlay();
                if (res)
                {
                    foreach (var output in forceDOWindow.ViewModel.DOs)
                        output.DO_State = output.LastForcedState;
                    forceDOWindow.ShowDialog();
                }
                else
                    forceDOWindow.Close();
            }
            catch (Exception ex)
            {
                HideOverlay();
                ShowException(ex, MessageBoxImage.Information);
            }
            finally
            {
                HideOverlay();
            }
        }

        public async void counters_btn_Click(object sender, RoutedEventArgs e)
        {
            await CountersButtonFunctionAsync();
        }

        /// <summary>
        /// Builds the counters dialog. Any device name containing MSTX turns on the D6/D7 counters.
        /// The dialog is shown only when the first counter read succeeds.
        /// </summary>
        public async Task CountersButtonFunctionAsync()
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.ReadCounters))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            try
            {
                ShowOverlay();


                // Attempt to detect MS-TX devices to determine if D6/D7 counters should be shown
                bool showD6D7 = false;
                var nameResult = await DeviceNameReader.GetDeviceName(SPInterface);
                if (nameResult.Success)
                {
                    if (nameResult.Message.Contains("MSTX") ||
                        nameResult.Message.Contains("MSTX_BASIC") ||
                        nameResult.Message.Contains("MSTX_LITE") ||
                        nameResult.Message.Contains("MSTX_PRO") ||
                        nameResult.Message.Contains("MSTX_MARTA"))
                    {
                        showD6D7 = true;
                    }
                }

                var counterWindow = new CountersForm(SPInterface, showD6D7)
                {
                    Owner = this
                };
                var res = await counterWindow.UpdateCounters();
                HideOverlay();
                if (res)
                {

                    counterWindow.ShowDialog();
                }
                else
                    counterWindow.Close();

            }
            catch (Exception ex)
            {
                HideOverlay();
                ShowException(ex, MessageBoxImage.Error);
            }
            finally
            {
                HideOverlay();
            }
        }

        public async void temps_btn_Click(object sender, RoutedEventArgs e)
        {
            await TempsButtonFunctionAsync();
        }

        /// <summary>
        /// Opens the temperature dialog after a successful sensor read. Like the service dialog, it
        /// marks a diagnostic as opening and disables its button until the finally block.
        /// </summary>
        public async Task TempsButtonFunctionAsync()
        {
            if (_isOpeningDiagnostic)
                return;

            if (!Authenticate.EnsureCapability(Authorization.AppCapability.ReadStatusAndSensors))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            _isOpeningDiagnostic = true;
            temps_btn.IsEnabled = false;
            try
            {
                ShowOverlay();
                var tempWindow = new TemperatureForm(SPInterface)
                {
                    Owner = this
                };
                var res = await tempWindow.UpdateSensors();
                HideOverlay();
                if (res)
                    tempWindow.ShowDialog();
                else
                    tempWindow.Close();
            }
            catch (Exception ex)
            {
                HideOverlay();
                ShowException(ex, MessageBoxImage.Error);
            }
            finally
            {
                _isOpeningDiagnostic = false;
                temps_btn.IsEnabled = true;
                HideOverlay();
            }
        }

        /// <summary>
        /// Only switches to the wait cursor; the arguments are not read.
        /// </summary>
        void ShowOverlay(string text = "", Color c = default)
        {
            CursorHelper.ShowWaitCursor();
        }
        static void HideOverlay()
        {
            CursorHelper.ResetCursor();
        }

        /// <summary>
        /// Opens the date and time dialog directly, with no connection check first.
        /// </summary>
        private void dateTime_btn_Click(object sender, RoutedEventArgs e)
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.SetDateAndTime))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            try
            {
                var setTimeWindow = new DateTimeForm(SPInterface)
                {
                    Owner = this
                };
                setTimeWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowException(ex, MessageBoxImage.Error);
            }
        }

        private async void AKVReadOnly_btn_Click(object sender, RoutedEventArgs e)
        {
            await AKVReadOnlyButtonFunctionAsync();
        }

        private async void AKVService_btn_Click(object sender, RoutedEventArgs e)
        {
            await AKVServiceButtonFunctionAsync();
        }

        /// <summary>
        /// Runs a connection check before opening the read-only sensors dialog, and shows the
        /// communication error when the check fails.
        /// </summary>
        private async Task AKVReadOnlyButtonFunctionAsync()
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.ReadAkvSensors))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            try
            {
                ShowOverlay();
                var result = await ConnectionTester.CheckConnection(SPInterface);
                HideOverlay();
                if (result.Success)
                {

                var akvReadWindow = new SensorsReadingsAKVminiForm(SPInterface)
                {
                        Owner = this
                    };
                    akvReadWindow.ShowDialog();
                }
                else
                    ShowCommunicationError();
            }
            catch (Exception ex)
            {
                HideOverlay();
                ShowException(ex, MessageBoxImage.Error);
            }
            finally
            {
                HideOverlay();
            }
        }
        /// <summary>
        /// Follows the same check-then-open steps for the service dialog, under its own capability.
        /// </summary>
        private async Task AKVServiceButtonFunctionAsync()
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.AccessAkvServiceParameters))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            try
            {
                ShowOverlay();
                var result = await ConnectionTester.CheckConnection(SPInterface);
                HideOverlay();
                if (result.Success)
                {

                var akvServWindow = new AKVminiServiceForm(SPInterface)
                {
                        Owner = this
                    };
                    akvServWindow.ShowDialog();
                }
                else ShowCommunicationError();
            }
            catch (Exception ex)
            {
                HideOverlay();
                ShowException(ex, MessageBoxImage.Error);
            }
            finally
            {
                HideOverlay();
            }
        }


        private async void AKVDO_btn_Click(object sender, RoutedEventArgs e)
        {
            await DOAKVButtonFunctionAsync();
        }

        /// <summary>
        /// Opens the output-forcing dialog after a connection check. Exceptions are shown with an
        /// information icon rather than an error icon.
        /// </summary>
        public async Task DOAKVButtonFunctionAsync()
        {
            if (!Authenticate.EnsureCapability(Authorization.AppCapability.OverrideAkvOutputs))
                return;

            if (SPInterface == null)
            {
                ShowInvalidPortError();
                return;
            }

            try
            {
                ShowOverlay();
                var deviceNameResult = await ConnectionTester.CheckConnection(SPInterface);
                HideOverlay();
                if (deviceNameResult.Success)
                {
                    var akvForceDOWindow = new DOAKVForcingForm(SPInterface)
                    {
                        Owner = this
                    };

                    akvForceDOWindow.ShowDialog();
                }
                else
                    ShowCommunicationError();
            }
            catch (Exception ex)
            {
                HideOverlay();
                ShowException(ex, MessageBoxImage.Information);
            }
            finally
            {
                HideOverlay();
            }
        }

        /// <summary>
        /// Shown by every dialog button when no port is selected.
        /// </summary>
        static void ShowInvalidPortError()
        {
            MessageBox.Show(
                LocalizationService.GetString("Message_InvalidPort"),
                LocalizationService.GetString("Error_InvalidPortTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        static void ShowCommunicationError()
        {
            MessageBox.Show(
                LocalizationService.GetString("Message_CommunicationFailed"),
                LocalizationService.GetString("Error_CommunicationTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Shows only the exception message under the common error title, with the icon the caller
        /// chooses.
        /// </summary>
        static void ShowException(Exception exception, MessageBoxImage image)
        {
            MessageBox.Show(
                exception.Message,
                LocalizationService.GetString("Common_Error"),
                MessageBoxButton.OK,
                image);
        }
    }
}
