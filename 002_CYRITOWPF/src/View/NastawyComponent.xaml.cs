/*
 * Shows a device parameter set in a per-model editor and moves it between that editor and a
 * device, by serial port, NFC or an older one-call send. Serial reads and writes build a queue of
 * request frames in FrameLL_MST and send one frame at a time; each reply comes back to a callback
 * that retries, checks or stores the value, or ends the exchange, and then sends the next frame.
 * Exchanges end in FinishDataExchange, which releases the port lock, clears the queue, resets the
 * progress bar and banners, re-enables the UI, completes any exchange awaited through
 * RunDataExchangeAsync and starts an operation-log write. Callers put the UI to sleep before
 * device I/O and set the Should* flags before a read, because those flags decide where the read
 * values go. In main-panel mode the panel stays empty until a set is applied or a read succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using NORNEZO.Class;
using NORNEZO.Class.Extension;
using static NORNEZO.Class.JSONConverter;
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Request;
using NORNEZO.Class.Ver5x.Response;
using NORNEZO.Authorization;
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.NFC;
using NORNEZO.NFC.Model;
using NORNEZO.NFC.Parameters;
using NORNEZO.NFC.Schemas;
using NORNEZO.Form;
using NORNEZO.Parameter;
using NORNEZO.View.NastawyControls;

using Xceed.Wpf.Toolkit;

namespace NORNEZO.View
{
    public partial class NastawyComponent : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Bindable brush for the response area; like the other bindable properties here, the
        /// setter raises PropertyChanged only when the value actually changes.
        /// </summary>
        private Brush _responseBackground = Brushes.Transparent;
        public Brush ResponseBackground 
        {
            get => _responseBackground;
            set
            {
                if (_responseBackground != value)
                {
                    _responseBackground = value;
                    OnPropertyChanged(nameof(ResponseBackground));
                }
            }
        }

        /// <summary>
        /// Starts Hidden. ResponseControl_IsVisibleChanged copies the response control's visibility
        /// here, and the exchange methods also set it directly so that bindings follow the response
        /// control.
        /// </summary>
        private Visibility _responseVisibility = Visibility.Hidden;
        public Visibility ResponseVisibility 
        { 
            get => _responseVisibility;
            set
            {
                if (_responseVisibility != value)
                {
                    _responseVisibility = value;
                    OnPropertyChanged(nameof(ResponseVisibility));
                }
            }
        }

        /// <summary>
        /// Set once in the constructor to the named responseControl element. The rest of this class
        /// uses that element field directly rather than this property.
        /// </summary>
        public ResponseControl ResponseControl { get; set; }

        private bool _editionEnabled;
        /// <summary>
        /// AwakeUI, SwitchToView and OnShowCheckBoxesChanged pass this value to
        /// ApplyParameterAccess. Changing it on its own only notifies bindings; the editor picks up
        /// the new value at the next of those calls.
        /// </summary>
        public bool EditionEnabled // Guard réaliser manipulations sur page (pour désactiver sur cours de l'opération de download ou upload)
        {
            get => _editionEnabled;
            set
            {
                if (_editionEnabled != value)
                {
                    _editionEnabled = value;
                    OnPropertyChanged(nameof(EditionEnabled));
                }
            }
        }


        private bool _showTableOptions=false;
        /// <summary>
        /// Bindable flag whose setter notifies only on a real change.
        /// </summary>
        public bool ShowTableOptions
        {
            get => _showTableOptions;
            set
            {
                if (_showTableOptions != value)
                {
                    _showTableOptions = value;
                    OnPropertyChanged(nameof(ShowTableOptions));
                }
            }
        }
        /* Confs initiales transferées entre UI et COM pour dataset du device à transférer 
         */
        public NastawConf Conf = new NastawConf();
        /* Confs lues du device
         */
        public NastawConf DlConf = new NastawConf();
        /* Dataset obtenue au download du device
         */
        public Dictionary<string, decimal> DlDataNastaw = new Dictionary<string, decimal>();

        /// <summary>
        /// COM Interface
        /// </summary>
        public SerialPortInterface? SPInterface { get; set; }
        /// <summary>
        /// Task of the last operation-log write.
        /// </summary>
        internal Task PendingLogWrite { get; private set; } = Task.CompletedTask;
        /// <summary>
        /// Whether a read or write with the device is running.
        /// </summary>
        internal bool IsDataExchangeInProgress { get; private set; }

        /// <summary>
        /// The stack used for code/decode and transmission to MST/MRT
        /// </summary>
        private LinkedList<REQ> FrameLL_MST { get; set; } = new LinkedList<REQ>();
        /// <summary>
        /// Used to show the ResponseControl on Upload/Download
        /// </summary>
        public bool ShouldShowResponseControl { get; set; } = true;

        /// <summary>
        /// NastawyControl Instance for MRT-6
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_MRT6 NastawyMRT6 = new View.NastawyControls.NastawyControl_MRT6();
        /// <summary>
        /// NastawyControl Instance for MRT-12
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_MRT12 NastawyMRT12 = new View.NastawyControls.NastawyControl_MRT12();
        /// <summary>
        /// NastawyControl Instance for MRT-MARTA
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_MRT_MARTA NastawyMRTMarta = new View.NastawyControls.NastawyControl_MRT_MARTA();
        /// <summary>
        /// NastawyControl Instance for MST
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_MST NastawyMST = new View.NastawyControls.NastawyControl_MST();
        /// <summary>
        /// NastawyControl instance for MST-5.6.
        /// </summary>
        private readonly NastawyControl_MST NastawyMST_5_6 = new(EDeviceType.MST_5_6);
        /// <summary>
        /// NastawyControl Instance for MST-MARTA
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_MST_MARTA NastawyMST_MARTA = new View.NastawyControls.NastawyControl_MST_MARTA();
        /// <summary>
        /// NastawyControl Instance for MST-AKVmini
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_MST_AKVmini NastawyMSTAKVmini = new View.NastawyControls.NastawyControl_MST_AKVmini();
        /// <summary>
        /// NastawyControl Instance for AKVmini
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_AKVmini NastawyAKVmini = new View.NastawyControls.NastawyControl_AKVmini();
        /// <summary>
        /// NastawyControl instance for MST-X.
        /// </summary>
        private readonly NastawyControl_MSTX NastawyMSTX = new NastawyControl_MSTX();
        /// <summary>
        /// NastawyControl instance for MST-X-MARTA.
        /// </summary>
        private readonly NastawyControl_MSTX_MARTA NastawyMSTX_MARTA = new NastawyControl_MSTX_MARTA();
        /// <summary>
        /// NastawyControl Instance for NFC
        /// </summary>
        private readonly View.NastawyControls.NastawyControl_NFC NastawyNFC = new View.NastawyControls.NastawyControl_NFC();


        /// <summary>
        /// Used to show Progress Bar on Upload/Download
        /// </summary>
        public bool ShouldShowProgressBar=true;
        /// <summary>
        /// Used to show EditNastawForm after download and present DLed dataset
        /// </summary>
        public bool ShouldShowManageNastawForm { get; set; } = true;
        /// <summary>
        /// Whether an uploaded parameter set should be applied to the controls.
        /// </summary>
        public bool ShouldUpdateMainNastawControl { get; set; }
        /// <summary>
        /// Whether a downloaded parameter set should be applied to the controls.
        /// </summary>
        public bool ShouldPopulateNumerics { get; set; }
        /// <summary>
        /// Main-window panel that starts empty until the technician
        /// applies a stored set or reads a device. Other editors keep a loaded
        /// dataset available immediately.
        /// </summary>
        private bool _mainParameterPanel;
        /// <summary>
        /// Control of a running read on the main panel, shown once the read completes.
        /// </summary>
        private NastawyControl? _pendingReadView;
        /// <summary>
        /// Set for the duration of VerifySelectedDeviceAsync. Both button entry points return at
        /// once while it is set, so a second verification round trip cannot start on the same port.
        /// </summary>
        private bool _isVerifyingDeviceSelection;

        /// <summary>
        /// Whether the current panel has a valid parameter dataset. Other
        /// editors (greeting page, edit form) always hold one, so this stays true.
        /// </summary>
        public bool HasParameterData { get; private set; } = true;

        /// <summary>
        /// Created by RunDataExchangeAsync and completed by FinishDataExchange with the success
        /// flag. It is cancelled by the caller's token or by ReleaseFormReferences. While it is
        /// non-null, RunDataExchangeAsync refuses to start a second awaited exchange.
        /// </summary>
        private TaskCompletionSource<bool>? _dataExchangeCompletion;
        /// <summary>
        /// Incremented by SleepUI and ReleaseFormReferences. FinishDataExchange hands the current
        /// value to the log write, and a log warning is shown only if the value has not changed
        /// since. A warning from an earlier operation is therefore dropped once a new operation
        /// starts or the control is released.
        /// </summary>
        private long _logNoticeVersion;
        /// <summary>Whether an administrator is logged in.</summary>
        public bool IsAdmin => Static.IsLoggedAdmin;
        /// <summary>
        /// 16-byte password presented with an NFC write. All-<c>0x00</c> is no password.
        /// </summary>
        public byte[] NFCPassword { get; set; } = new byte[16];

        /// <summary>
        /// Optional write-operation log sink. A null delegate uses the default service.
        /// </summary>
        private readonly Func<NORNEZO.Class.Logger.Data, Task<LogWriteResult>> _writeOperationLog;

        /// <summary>
        /// Shows a warning when the port or loaded set changes during device identification. It is
        /// either supplied to the constructor or a default warning box.
        /// </summary>
        private readonly Action<string> _showDeviceSelectionWarning;
        /// <summary>
        /// Asks the user whether to continue despite a model mismatch. It returns true to go on,
        /// and defaults to ConfirmDeviceSelectionMismatch.
        /// </summary>
        private readonly Func<string, bool> _confirmDeviceSelectionMismatch;

        /// <summary>
        /// Device model from an answer to ReadParameters. Null when the active
        /// operation is not ReadParameters.
        /// </summary>
        private EDeviceType? _parameterReadModel;
        /// <summary>
        /// Serial port captured when a ReadParameters operation begins.
        /// </summary>
        private string? _readPortName;
        /// <summary>
        /// Device name in the ReadParameters answer. Null for other operations.
        /// </summary>
        private string? _readDetectedName;
        /// <summary>
        /// Device name detected by the device selection form, used for the next read.
        /// </summary>
        private string? _pendingDetectedDeviceName;
        /// <summary>
        /// Kept so that ReleaseFormReferences can remove exactly this delegate. Setting it to null
        /// there keeps a second release from unsubscribing again.
        /// </summary>
        private DependencyPropertyChangedEventHandler? _responseVisibilityHandler;
        /// <summary>
        /// Parameterless constructor used by XAML. Passing nulls selects the default warning box,
        /// the DeviceModelMismatchForm confirmation and Logger.LogDataAsync.
        /// </summary>
        public NastawyComponent(): this(null, null, null)
        {
        }

        /// <summary>
        /// The warning, the mismatch confirmation and the log write can be supplied here. Each null
        /// argument falls back to its default.
        /// </summary>
        internal NastawyComponent(
            Action<string>? showDeviceSelectionWarning,
            Func<string, bool>? confirmDeviceSelectionMismatch = null,
            Func<NORNEZO.Class.Logger.Data, Task<LogWriteResult>>? writeOperationLog = null)
        {
            _writeOperationLog = writeOperationLog ?? Logger.LogDataAsync;
            _showDeviceSelectionWarning = showDeviceSelectionWarning
                ?? (message => Static.ShowWarningBox(message, LocalizationService.GetString("Communication_DeviceSelectionTitle")));
            _confirmDeviceSelectionMismatch = confirmDeviceSelectionMismatch
                ?? ConfirmDeviceSelectionMismatch;

            // InitializeComponent has to run first, because InitDefault and InitProgressBar use
            // the named XAML elements. At this point _mainParameterPanel is still false, so
            // InitDefault loads MST defaults and an MST editor rather than an empty panel.
            this.InitializeComponent();
            this.InitDefault();
            this.InitProgressBar();
            // Bindings in the XAML resolve against this component's own properties.
            this.DataContext = this;

            this.ResponseControl = responseControl;

            // JSONConverter and Static are static, so these subscriptions keep this component
            // reachable until ReleaseFormReferences removes them. That release is wired to
            // Unloaded below.
            JSONConverter.NastawListChanged += JSONConverterOnNastawListChanged;
            _responseVisibilityHandler = ResponseControl_IsVisibleChanged;
            responseControl.IsVisibleChanged += _responseVisibilityHandler;
            Static.StaticPropertyChanged += IsLoggedAdminChanged;
            Unloaded += NastawyComponent_Unloaded;
        }

        /// <summary>
        /// Unloading releases the on-demand work. Afterwards nastawyControl1 is null, which the
        /// serial callbacks and the log code treat as the disposed state and return early.
        /// </summary>
        private void NastawyComponent_Unloaded(object? sender, RoutedEventArgs e)
        {
            ReleaseFormReferences();
        }

        /// <summary>
        /// Releases only the parameter work created on demand. Shared views and
        /// COM interfaces owned by MainWindow must not be disposed here.
        /// </summary>
        public void ReleaseFormReferences()
        {
            // Bumping the version suppresses pending log warnings. Clearing the queue stops
            // further frames from being sent, and the cancel wakes any RunDataExchangeAsync
            // awaiter; TrySetCanceled does nothing if the exchange is already complete.
            _logNoticeVersion++;
            FrameLL_MST.Clear();
            _dataExchangeCompletion?.TrySetCanceled();
            // A read editor still waiting to be shown is cleaned up here because it will never be
            // swapped in.
            _pendingReadView?.Cleanup();
            _pendingReadView = null;
            _parameterReadModel = null;
            IsDataExchangeInProgress = false;

            // Each detach sits in its own try block, so one failure does not skip the remaining
            // steps.
            try { JSONConverter.NastawListChanged -= JSONConverterOnNastawListChanged; }
            catch { }

            try
            {
                if (_responseVisibilityHandler != null)
                {
                    responseControl.IsVisibleChanged -= _responseVisibilityHandler;
                    _responseVisibilityHandler = null;
                }
            }
            catch { }

            try { Static.StaticPropertyChanged -= IsLoggedAdminChanged; }
            catch { }

            try
            {
                download_btn.Click -= download_btn_Click;
                upload_btn.Click -= upload_btn_Click;
            }
            catch { }

            // Removing the editor from the group box ends its visual attachment to this component.
            try { params_gb.Content = null; }
            catch { }

            // Dropping the editor and port references turns later serial callbacks and log writes
            // into no-ops. The port object itself is not disposed here.
            nastawyControl1 = null;
            SPInterface = null;
        }

        /// <summary>
        /// Raise the PropertyChanged event
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// IsAdmin is computed from Static, so a change to Static.IsLoggedAdmin has to be re-raised
        /// under this component's property name for bindings to refresh.
        /// </summary>
        private void IsLoggedAdminChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsLoggedAdmin")
            {
                // Notify UI that IsAdmin changed
                PropertyChanged?.Invoke(
                    this, new PropertyChangedEventArgs("IsAdmin"));
            }

            // Rebuild the visible parameter controls after an access change.
            if (e.PropertyName == nameof(Static.CurrentAccessMode))
            {
                // A new access mode changes which parameters are visible and whether the read and
                // write buttons are allowed, and AwakeUI re-applies both.
                AwakeUI();
            }
        }

        /// <summary>
        /// Init nastawy con MST configs con todos sus stuffs
        /// </summary>
        private void InitDefault()
        {
            // In main-panel mode a reset, such as a removed set, leaves the panel empty instead of
            // loading MST defaults.
            if (_mainParameterPanel)
            {
                StartWithEmptyPanel();
                return;
            }

            // MST defaults are wrapped in a set with no feature, named with the localized "empty"
            // string. InitWithNastaw then shows it in the MST editor.
            NastawyMST.SetDefaultValues();
            NastawConf nConf = new NastawConf(LocalizationService.GetString("ParameterSet_Empty"), NastawyMST.DecNumericList, EDeviceType.MST, NastawConf.DeviceFeature.NONE);
            this.InitWithNastaw(nConf);
        }

        /// <summary>
        /// Sets the progress bar foreground color brush
        /// (GREEN_SUCCESS hue at 70)
        /// </summary>
        private void InitProgressBar()
        {
            // Gives the progress bar the success-green brush at level 70.
            upload_pb.Foreground = Static.Palette.PaintBrush.Create(70, Static.Palette.Hue.GREEN_SUCCESS);
        }

        /// <summary>
        /// Refreshes existing parameter controls when a set changes. An empty main
        /// panel stays empty until the technician explicitly reads or applies a set.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="nastaw"></param>
        private void JSONConverterOnNastawListChanged(JSONConverter.NASTAW_ITEM code, NastawConf nastaw)
        {
            // An empty main panel ignores changes to the stored list, so editing stored sets
            // cannot fill it.
            if (_mainParameterPanel && !HasParameterData) return;

            // Only changes to a set similar to the current Conf matter. UPDATED reloads that set
            // into the editor, REMOVED falls back to InitDefault (MST defaults, or an empty main
            // panel), and other codes are ignored.
            if (nastaw.SimilarTo(Conf)) 
            {
                switch (code)
                {
                    case JSONConverter.NASTAW_ITEM.UPDATED: 
                        {
                            this.PopulateComponent(nastaw); 
                            break;
                        }
                    case JSONConverter.NASTAW_ITEM.REMOVED: 
                        {
                            this.InitDefault();
                            break;
                        }
                    default: break;
                }
                return;
            }    
        }

        /// <summary>
        /// Keeps ResponseVisibility in step with the response control's own visibility.
        /// </summary>
        private void ResponseControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ResponseVisibility = responseControl.Visibility;
        }

        /// <summary>
        /// Upload 
        /// </summary>
        public async void upload_btn_Click(object? sender, EventArgs e) => await UploadButtonFunctionAsync();
        /// <summary>
        /// Public access point for the upload of the current parameter set. Awaited
        /// by the main window's password-protected upload flow.
        /// </summary>
        public async Task UploadButtonFunctionAsync()
        {
            // The guards run in this order: no data, then an identification already running, then
            // the write capability. Each one returns before the UI is put to sleep.
            if (!HasParameterData) return;
            if (_isVerifyingDeviceSelection) return;
            if (!Static.Authenticate.EnsureCapability(AppCapability.WriteConfiguration))
                return;

            // Clearing the read model makes FinishDataExchange treat this as a write, so the
            // result goes to the response control and no read banner is shown.
            _parameterReadModel = null;
            // Without a port the user gets a warning and nothing else changes.
            if (!(this.SPInterface is SerialPortInterface port))
            {
                Static.ShowWarningBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Error_WriteTitle"));
                return;
            }

            // The UI is disabled before identification, because identification already talks to
            // the device.
            this.SleepUI();
            try
            {
                // If identification fails or the user declines, the progress bar and UI are
                // restored without any write. AwakeUI runs only when an editor exists, because it
                // dereferences nastawyControl1.
                if (!await VerifySelectedDeviceAsync(Conf.deviceType))
                {
                    HidePB();
                    if (nastawyControl1 != null)
                        AwakeUI();
                    return;
                }

                // Any earlier response is hidden and the progress bar restarts at 0.
                responseControl.Visibility = Visibility.Hidden;
                upload_pb.Visibility = Visibility.Visible;
                upload_pb.Value = 0;

                // The path is chosen by the model of the loaded set (Conf), not by any device
                // detected: NFC, the frame-based MST family, or the older one-call send.
                if (Conf.deviceType == EDeviceType.NFC)
                {
                    await Upload_NFC();
                }
                else if (Conf.deviceType == EDeviceType.MST || 
                         Conf.deviceType == EDeviceType.MST_5_6 ||
                         Conf.deviceType == EDeviceType.AKVmini || 
                         Conf.deviceType == EDeviceType.MST_AKVmini ||
                    Conf.deviceType == EDeviceType.MST_MARTA ||
                    Conf.deviceType == EDeviceType.MSTX ||
                    Conf.deviceType == EDeviceType.MSTX_MARTA)
                {
                    // The editor is marked as uploading before frames are built. Upload_MST sets
                    // it back to IDLE when a value fails validation.
                    nastawyControl1.OperationDataFlow = OperationDataFlow.UPLOAD;
                    await Upload_MST();
                }
                else
                {
                    // After the older send call the bar is set to 85. The result arrives later in
                    // SerialPortResponse_old.
                    Upload(); // Old HID procedure
                    upload_pb.Value = 85;
                }
            }
            catch (Exception ex)
            {
                // Validation and frame-building errors from the upload paths end up here.
                // TryUnlock releases the port lock that Upload_MST may already hold before the
                // message is shown.
                HidePB();
                AwakeUI();
                PortSynchronization.TryUnlock();
                Static.ShowWarningBox(LocalizationService.Format("Message_GenericErrorFormat", ex.Message), LocalizationService.GetString("Error_WriteTitle"));
            }
        }


        /// <summary>
        /// Old procedure with HID
        /// </summary>
        protected void Upload()
        {

            // Every numeric in list order is converted and sent, whether checked or not. Each
            // value adds 3 to the bar, so 20 numerics reach 60 before the caller sets 85.
            List<decimal> uploadList = new List<decimal>();
            foreach (var numeric in this.nastawyControl1.DecNumericList)
            {
                decimal value = numeric.GetValueConverted_old();
                uploadList.Add(value);
                upload_pb.Value += 3;
            }
            SPInterface?.SendData(uploadList.ToArray(), Conf, SerialPortResponse_old);

        }
        /// <summary>
        /// Send a prepared NFC parameter write through the shared write flow.
        /// </summary>
        protected async Task Upload_NFC()
        {
            // Builds NFC values only from checked, editable numerics. An empty or out-of-range
            // value aborts the write with a message naming the parameter.
            try
            {
                this.nastawyControl1.OperationDataFlow = OperationDataFlow.UPLOAD;
                var layout = new ParamREV1();
                var values = new List<NFCParameterValue>();
                for (int i = 0; i < nastawyControl1.DecNumericList.Count; i++)
                {
                    var numeric = nastawyControl1.DecNumericList[i];
                    string parameterName = numeric.GetVariableCode();
                    if (numeric.IsChecked() && !numeric.IsReadOnly)
                    {
                        if (numeric.Value == null)
                        {
                            this.nastawyControl1.OperationDataFlow = OperationDataFlow.IDLE;
                            throw new Exception(LocalizationService.Format("Message_ParameterEmptyFormat", parameterName));
                        }
                        if (numeric.IsValueOutOfRange())
                        {
                            this.nastawyControl1.OperationDataFlow = OperationDataFlow.IDLE;
                            throw new Exception(LocalizationService.Format("Message_ParameterOutOfRangeFormat", parameterName));
                        }

                        // The layout definition is found by parameter code first, and by the
                        // numeric's position as a fallback. A numeric whose code is missing and
                        // whose index lies past the end of the layout is skipped without an error.
                        var definition = layout.Parameters.FirstOrDefault(p => p.Code == parameterName);
                        if (definition == null && i < layout.Parameters.Count)
                            definition = layout.Parameters[i];

                        if (definition != null)
                        {
                            // The raw value is value divided by increment, rounded with
                            // decimal.Round's default to-even rule. For example, 2.5 with
                            // increment 0.5 gives 5, and 1.25 with increment 0.5 gives 2.5, which
                            // rounds to 2. A null increment counts as 1, and an increment of 0
                            // sends the rounded value itself, so no division by zero occurs.
                            decimal value = numeric.Value!.Value;
                            decimal increment = numeric.Increment ?? 1m;
                            long raw = (long)decimal.Round(increment == 0 ? value : value / increment);
                            values.Add(new NFCParameterValue(definition, raw));
                        }
                    }
                }

                // Progress bar maximum: number of parameters to write
                upload_pb.Maximum = values.Count;

                // With nothing to write, the exchange ends as a failure with a "no parameters
                // written" message.
                if (values.Count == 0)
                {
                    FinishDataExchange(false, LocalizationService.GetString("Message_NoParametersWritten"), Conf);
                    PortSynchronization.TryUnlock();
                    return;
                }

                // The same 16-byte password serves for both read and write authentication.
                byte[] readPassword = NFCPassword;
                byte[] writePassword = NFCPassword;
                var service = new NFCParameterService(new NFCService());
                // All values are written in one service call. A failure anywhere is reported by
                // the catch below, and the finally block always returns the editor to IDLE.
                await service.WriteParametersAsync(layout, values, readPassword, writePassword);
                FinishDataExchange(true, LocalizationService.Format("Message_WriteParametersCountFormat", values.Count), Conf);
            }
            catch (Exception ex)
            {
                FinishDataExchange(false, LocalizationService.Format("Message_WriteFailedFormat", ex.Message), Conf);
            }
            finally
            {
                this.nastawyControl1.OperationDataFlow = OperationDataFlow.IDLE;
            }
        }

        /// <summary>
        /// Reads parameter values over NFC and fills <see cref="DlConf"/> for the
        /// download flow. Authenticates with the 16-byte password; all-<c>0x00</c> is
        /// the no-password case. 
        /// </summary>
        /// <param name="nc"></param>
        /// <returns></returns>
        public async Task DownloadFunctionality_NFC(NastawyControl nc)
        {
            // When this is called directly rather than through Download, the read is begun here so
            // that FinishDataExchange can build a read outcome banner.
            if (_parameterReadModel == null)
                BeginParameterRead(EDeviceType.NFC);
            try
            {
                byte[] password = NFCPassword;
                var layout = new ParamREV1();
                var service = new NFCParameterService(new NFCService());
                // Device values are raw steps; the display value is raw times increment. For
                // example, raw 5 with increment 0.5 gives 2.5, the inverse of the division done on
                // upload.
                var values = await service.ReadParametersAsync(layout, password);

                // The dictionary is refilled keyed by parameter code. A code read twice keeps its
                // last value.
                DlDataNastaw.Clear();
                for (int i = 0; i < values.Count; i++)
                {
                    var pv = values[i];
                    decimal increment = pv.Parameter.Increment;
                    decimal displayValue = pv.Value * increment;
                    DlDataNastaw[pv.Parameter.Code] = displayValue;
                }

                // DlConf shares the same dictionary instance and is named with the localized
                // "Read" label.
                DlConf.dataNastaw = DlDataNastaw;
                DlConf.nameNastaw = LocalizationService.GetString("Common_Read");

                // For a main-panel target, check boxes are shown and the editor is swapped in on
                // the UI thread before the read values are applied to it.
                if (ShouldUpdateMainNastawControl)
                {
                    ShowCheckBoxes = true;
                    this.Dispatcher.Invoke(() => { this.SwitchToView(nc); });
                    nastawyControl1.PopulateNumerics(DlConf, false);
                }
                // Either the edit form shows the result, and itself ends the exchange, or the
                // values go into this component and FinishDataExchange reports success.
                if (ShouldShowManageNastawForm)
                {
                    ShowManageNastawForm(LocalizationService.GetString("Message_ReadCompleted"));
                }
                else
                {
                    if (ShouldPopulateNumerics)
                    {
                        // PopulateComponent runs InitWithNastaw while the read model is still set,
                        // so the read banner is not dismissed. FinishDataExchange then marks data
                        // as available.
                        PopulateComponent(DlConf);
                        FinishDataExchange(true, LocalizationService.GetString("Message_ReadCompleted"), DlConf);
                    }
                    else
                        FinishDataExchange(true, LocalizationService.GetString("Message_ReadCompleted"), DlConf);
                }
            }
            catch (Exception ex)
            {
                FinishDataExchange(false, ex.Message, Conf);
            }
            finally
            {
                // The port lock is released in every outcome of the NFC read.
                PortSynchronization.TryUnlock();
            }
        }

        /// <summary>
        /// Only the MST-X models use the _NEW request and response frame classes.
        /// </summary>
        private bool ShouldUseNewParamRequests(EDeviceType deviceType)
        {
            return deviceType == EDeviceType.MSTX || deviceType == EDeviceType.MSTX_MARTA;
        }

        /// <summary>
        /// Identifies the selected named-protocol model before device I/O.
        /// Returns <c>false</c> if the connection changes during identification.
        /// </summary>
        private async Task<bool> VerifySelectedDeviceAsync(EDeviceType selected)
        {
            // The editor is captured so that ConnectionStillMatches can tell whether it was
            // replaced during the await. Without an editor the check fails.
            var view = nastawyControl1;
            if (view == null)
                return false;

            // Registered capabilities and models without the named protocol need no identification.
            if (view.ParameterCapability.HasValue ||
                !DeviceSelectionVerifier.UsesNamedSerialProtocol(selected))
            {
                return true;
            }

            // A second call while identification is running fails rather than overlapping the
            // first.
            if (_isVerifyingDeviceSelection)
                return false;

            // A missing port throws. The upload and download entry points catch this and show the
            // message.
            var port = SPInterface ??
                throw new InvalidOperationException(
                    LocalizationService.GetString("Message_InvalidPort"));
            // Port, port name, Conf instance and model are captured so that the state after the
            // await can be compared with the state before it.
            string portName = port.PortName;
            var configuration = Conf;
            var configurationModel = Conf.deviceType;

            _isVerifyingDeviceSelection = true;
            try
            {
                var verification = await DeviceSelectionVerifier.VerifyAsync(
                    port,
                    selected);

                if (!ConnectionStillMatches())
                    return false;

                // During a read only note what the device reported
                if (_parameterReadModel != null &&
                    (verification.Status == DeviceSelectionStatus.Match ||
                    verification.Status == DeviceSelectionStatus.Mismatch))
                {
                    _readDetectedName = verification.DeviceName;
                }

                // No confirmation needed means go ahead. Otherwise the user is asked, and the
                // connection is checked again after the modal dialog, because the selection can
                // change while it is open. A refusal short-circuits and returns false without that
                // recheck.
                bool confirmed = !verification.RequiresConfirmation ||
                    (_confirmDeviceSelectionMismatch(verification.Message) &&
                    ConnectionStillMatches());

                return confirmed;
            }
            finally
            {
                // Clearing the flag in finally means a thrown identification error does not leave
                // both buttons blocked.
                _isVerifyingDeviceSelection = false;
            }

            // A replaced editor fails silently. A changed port, port name, set instance or model
            // also shows the "selection changed" warning.
            bool ConnectionStillMatches()
            {
                if (nastawyControl1 != view)
                    return false;
                if (SPInterface != port ||
                    port.PortName != portName ||
                    Conf != configuration ||
                    Conf.deviceType != configurationModel)
                {
                    _showDeviceSelectionWarning(
                        LocalizationService.GetString("Communication_SelectionChanged"));
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The dialog is owned by this control's window when that window is visible, and centred on
        /// screen otherwise. Closing it without a result counts as a refusal.
        /// </summary>
        private bool ConfirmDeviceSelectionMismatch(string message)
        {
            var dialog = new DeviceModelMismatchForm(message);
            var owner = Window.GetWindow(this);
            if (owner?.IsVisible == true)
                dialog.Owner = owner;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            return dialog.ShowDialog().GetValueOrDefault();
        }


        /// <summary>
        /// The firmware revision is read before the port lock is taken, because that read opens its
        /// own port operation. Applying it with preserveValues true keeps the user's entered
        /// values, and ValidateForUpload may throw to the caller before any frame is queued.
        /// </summary>
        protected async Task Upload_MST()
        {
            var firmware = await ReadSensorOffsetFirmwareAsync(nastawyControl1);
            if (firmware is uint revision)
                nastawyControl1.ApplySensorOffsetFirmwareRevision(revision, preserveValues: true);
            
            nastawyControl1.ValidateForUpload();
            // Wait for the port to be free.
            await PortSynchronization.LockAsync();

            // For each included, checked and editable numeric the queue gets a set frame followed
            // by a get frame. The get frame expects the value just written, so the device's
            // read-back confirms the write. Three such parameters give six frames.
            FrameLL_MST.Clear();
            foreach (var numeric in this.nastawyControl1.DecNumericList)
            {
                string codeName = numeric.GetVariableCode();
                // Parameters hidden by the current access mode are left out before any validation,
                // so their values are never checked.
                if (!IsParameterIncludedInCurrentMode(codeName))
                    continue;
                if (numeric.IsChecked() && !numeric.IsReadOnly)
                {
                    if(numeric.Value == null)
                    {
                        this.nastawyControl1.OperationDataFlow = OperationDataFlow.IDLE;
                        throw new Exception(LocalizationService.Format("Message_ParameterEmptyFormat", codeName));
                    }
                    // When a firmware revision is known, sensor-offset codes are encoded by
                    // SensorOffsetResolution for that revision and skip the editor's range check.
                    // All other values use the MST conversion.
                    bool uses10msOffset = firmware.HasValue &&
                        SensorOffsetResolution.Codes.Contains(codeName);
                    if (!uses10msOffset && numeric.IsValueOutOfRange())
                    {
                        this.nastawyControl1.OperationDataFlow = OperationDataFlow.IDLE;
                        throw new Exception(LocalizationService.Format("Message_ParameterOutOfRangeFormat", codeName));
                    }

                    int setValue = uses10msOffset
                        ? SensorOffsetResolution.Encode(
                            codeName,
                            numeric.Value.Value,
                            firmware!.Value)
                        : numeric.GetValueConverted_MST();

                    // A zero nt on MST-X is not sent.
                    if (Conf.deviceType == EDeviceType.MSTX &&
                        codeName == "nt" && setValue == 0)
                    {
                        continue;
                    }

                    REQ setParameterFrame;
                    REQ getParameterFrame;
                    RE_REQ setExpectedResponse;
                    RE_REQ getExpectedResponse;

                    if (ShouldUseNewParamRequests(Conf.deviceType))
                    {
                        setParameterFrame = new REQ_SET_PARAM_CFG_NEW(codeName, setValue);
                        getParameterFrame = new REQ_GET_PARAM_CFG_NEW(codeName);
                        setExpectedResponse = new RE_REQ_SET_PARAM_CFG_NEW();
                        getExpectedResponse = new RE_REQ_GET_PARAM_CFG_NEW(setValue);
                    }
                    else
                    {
                        setParameterFrame = new REQ_SET_PARAM_CFG(codeName, setValue);
                        getParameterFrame = new REQ_GET_PARAM_CFG(codeName);
                        setExpectedResponse = new RE_REQ_SET_PARAM_CFG();
                        getExpectedResponse = new RE_REQ_GET_PARAM_CFG(setValue);
                    }

                    // A service parameter's set frame expects no answer and gets no read-back
                    // frame. Other set frames must answer with the set-confirmation response.
                    if (numeric.IsServiceParameter())
                    {
                        setParameterFrame.SetDoesNotRequireResponse();
                    }
                    else
                    {
                        setParameterFrame.SetExpectedData(setExpectedResponse);
                    }
                    FrameLL_MST.AddLast(setParameterFrame);

                    if (!numeric.IsServiceParameter())
                    {
                        getParameterFrame.SetExpectedData(getExpectedResponse);
                        FrameLL_MST.AddLast(getParameterFrame);
                    }
                }
            }

            // The bar maximum equals the number of queued frames. Each frame adds 1 only on its
            // first send, so retries do not push the bar past the maximum.
            this.Dispatcher.Invoke(() =>
            {
                upload_pb.Maximum = FrameLL_MST.Count;
            });

            // Only the first frame is sent here; SerialPortResponse_MST sends each later one. An
            // empty queue ends the exchange as a failure and releases the lock.
            bool firstFrameSent = PopFrameStackToSend();
            if (!firstFrameSent)
            {
                FinishDataExchange(false, LocalizationService.GetString("Message_NoParametersWritten"), Conf);
                PortSynchronization.TryUnlock();
            }
        }

        /// <summary>
        /// With a registered capability, all parameters are included or none, depending on whether
        /// the mode allows that capability. Otherwise Full mode and models without an access
        /// profile include everything, and other cases decide per parameter code.
        /// </summary>
        private bool IsParameterIncludedInCurrentMode(string parameterCode)
        {
            AppCapability capability;
            if (nastawyControl1.ParameterCapability is AppCapability registeredCapability)
            {
                capability = registeredCapability;
            }
            else
            {
                if (Static.CurrentAccessMode == AccessMode.Full)
                    return true;

                // Without a device access profile every checked parameter is sent.
                if (!AccessPolicy.HasParameterAccessProfile(Conf.deviceType))
                    return true;

                return AccessPolicy.IsParameterVisible(
                    Static.CurrentAccessMode,
                    Conf.deviceType,
                    parameterCode);
            }

            return AccessPolicy.Allows(Static.CurrentAccessMode, capability);
        }

        /// <summary>
        /// Pops STACK of request frames and sends to MST/MRT in round robin fashion, invokes SerialPortResponse on answer recieved or after timeout.
        /// </summary>
        /// <returns><I>bool</I> True if there is items left to be sent to MST/MRT (== pop performed), False if Stack empty (!= pop performed)</returns>
        private bool PopFrameStackToSend()
        {
            // The next frame is removed from the queue and sent with a 500 ms timeout, and the
            // reply comes to SerialPortResponse_MST. A return of false means the queue was empty
            // and nothing was sent.
            if (FrameLL_MST.TryDequeue(out REQ? requestFrame))
            {
                if(requestFrame.RetryCount == 0)
                    this.upload_pb?.Dispatcher.Invoke(() => { upload_pb.Value += 1; });

                SPInterface?.SendData_MST(requestFrame, SerialPortResponse_MST, timeout: 500);
                return true; 
            } 
            else return false;
        }

        /// <summary>
        /// The frame's retry count is raised and the frame goes back to the front of the queue. The
        /// callback's next send therefore repeats it straight away, without moving the progress
        /// bar.
        /// </summary>
        private void RetrySend(REQ requestFrame)
        {
            requestFrame.IncrementRetryCount();
            // re-add to the front of the queue
            FrameLL_MST.AddFirst(requestFrame);
        }

        /// <summary>
        /// Extracts the display name of the parameter from a REQ for progress bar
        /// </summary>
        private static string GetParamNameFromRequest(REQ requestFrame)
        {
            // The name returned here labels error messages and serves as the key for read values.
            // A firmware-revision request is reported as rE.
            if (requestFrame.ReqType == RequestType.REQ_GET_FW_REV)
                return "rE";

            byte[] data = requestFrame.Data;

            if (requestFrame.ReqType == RequestType.REQ_SET_PARAM_CFG_NEW ||
                requestFrame.ReqType == RequestType.REQ_GET_PARAM_CFG_NEW)
            {
                // New-format codes take three bytes, and a 0x00 in the third byte marks a
                // two-letter code. Data of n, i, 0x00 yields ni, while three non-zero bytes yield
                // all three characters.
                if (data.Length >= 3)
                {
                    // Two-letter codes (ni, nE) are padded with 0x00 as DATA[2]
                    return data[2] == 0x00 ? Encoding.ASCII.GetString(data, 0, 2) : Encoding.ASCII.GetString(data, 0, 3);
                }
                if (data.Length >= 2) return Encoding.ASCII.GetString(data, 0, 2);
            }
            else if (data.Length >= 2) return Encoding.ASCII.GetString(data, 0, 2);

            // fallback: try to extract ASCII param name from start of data
            if (data.Length == 0) return "??";
            // Empty data gives "??", and a single byte gives a one-character name.
            return Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 3));
        }

        /// <summary>
        /// Handles SerialPortInterface events for setting new device config
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="code"></param>
        public void SerialPortResponse_MST(object? sender, SerialPortInterface.RECEIVER_CODE code, REQ? requestFrame, RE_REQ? responseFrame)
        {
            // A released component ignores late callbacks. A missing request ends the exchange
            // with an incomplete-frame failure.
            if (nastawyControl1 == null || SPInterface == null) return; // disposed
            if (requestFrame == null)
            {
                FinishDataExchange(false, LocalizationService.GetString("Communication_IncompleteFrame"), Conf);
                return;
            }

            // The reset command has its own acceptance rules and always ends the exchange.
            if (requestFrame.IsResetCommand())
            {
                FinishResetCommand(code, requestFrame, responseFrame);
                return;
            }

            if (code == SerialPortInterface.RECEIVER_CODE.SUCCESS)
            {
                if (requestFrame == null || responseFrame == null)
                {
                    this.nastawyControl1.OperationDataFlow = OperationDataFlow.IDLE;
                    throw new Exception(LocalizationService.GetString("Communication_IncompleteFrame"));
                }
                    
                // A successful frame that needs no answer finishes the whole exchange at once as a
                // success. FinishDataExchange clears any frames still queued.
                if (requestFrame.DoesNotRequireResponse())
                {
                    string sentOnlyMessage = LocalizationService.Format("Message_CommandSentParameterFormat", GetParamNameFromRequest(requestFrame));
                    FinishDataExchange(true, sentOnlyMessage, Conf);
                    return;
                }
                else if (responseFrame.ResType == ResponseType.ERROR_FRAME)
                {
                    if (!requestFrame.ExceededMaxRetryCount())
                        RetrySend(requestFrame);
                    else
                    {
                        var errFrame = new ERROR_FRAME(responseFrame.Data);
                        string errMessage = LocalizationService.Format("Message_ParameterContextFormat", LocalizationService.Format("Communication_DeviceResponseFormat", errFrame.GetMessage()), GetParamNameFromRequest(requestFrame));
                        FinishDataExchange(false, errMessage, Conf);
                        return;
                    }
                        
                }
                else if (requestFrame.AwaitsSpecificResponse())
                {
                    (string message, bool success) = requestFrame.ExpectedRes.Compare(responseFrame);
                    if (!success)
                    {
                        message = LocalizationService.Format("Message_ParameterContextFormat", message, GetParamNameFromRequest(requestFrame));
                        FinishDataExchange(success, message, Conf);
                        return;
                    }
                }
                else if (requestFrame.AwaitsValueResponse())
                {
                    string code_name = GetParamNameFromRequest(requestFrame);
                    decimal param_val = responseFrame.Data[0] | (responseFrame.Data[1] << 8) | (responseFrame.Data[2] << 16) | (responseFrame.Data[3] << 24); // convert to int on size 4

                    if (DlConf.dataNastaw.ContainsKey(code_name))
                    {
                        DlConf.dataNastaw[code_name] = param_val;
                    }
                    else
                    {
                        DlConf.dataNastaw.Add(code_name, param_val);
                    }
                }
            }
            else if(code == SerialPortInterface.RECEIVER_CODE.NO_RESPONSE && !requestFrame.DoesNotRequireResponse())
            {
                string message = SerialPortInterface.ReceiverCodeToMessage(code);
                if (!requestFrame.ExceededMaxRetryCount())
                    RetrySend(requestFrame);
                else
                {
                    message = LocalizationService.Format("Message_ParameterContextFormat", message, GetParamNameFromRequest(requestFrame));
                    FinishDataExchange(false, message, Conf);
                    return;
                }

            }
            else // NO_RESPONSE || SYSTEM_EXCEPTION
            {
                if (code == SerialPortInterface.RECEIVER_CODE.NO_RESPONSE && requestFrame.DoesNotRequireResponse())
                {
                    string sentOnlyMessage = LocalizationService.Format("Message_CommandSentNoResponseFormat", GetParamNameFromRequest(requestFrame));
                    FinishDataExchange(false, sentOnlyMessage, Conf);
                }
                else 
                { 
                    string message = SerialPortInterface.ReceiverCodeToMessage(code);
                    message = LocalizationService.Format("Message_ParameterContextFormat", message, GetParamNameFromRequest(requestFrame));
                    FinishDataExchange(false, message, Conf);
                }
                return;
            }

            // After a handled reply the next frame goes out. When the queue is empty, the last
            // frame's flags are cleared, the write is reported as successful and a positive test
            // is counted.
            if (!PopFrameStackToSend())
            {
                string message = SerialPortInterface.ReceiverCodeToMessage(code);
                requestFrame.ReqFlags = (REQ.RequestFlags)0;
                FinishDataExchange(true, message, Conf);
                OnTestPositive();
            }
        }

        /// <summary>
        /// The reset command rb succeeds in two cases: it was sent without needing a response and
        /// the port reports exactly that, or a SUCCESS reply has the set-confirmation type for its
        /// request format and carries no data bytes.
        /// </summary>
        private void FinishResetCommand(
            SerialPortInterface.RECEIVER_CODE code,
            REQ request,
            RE_REQ? response)
        {
            bool success = false;
            string message;
            // A new-format request must be confirmed by the new-format set response, and the old
            // format by the old one.
            ResponseType expectedResponse =
                request.ReqType == RequestType.REQ_SET_PARAM_CFG_NEW
                    ? ResponseType.RE_REQ_SET_PARAM_CFG_NEW
                    : ResponseType.RE_REQ_SET_PARAM_CFG;
            if (code == SerialPortInterface.RECEIVER_CODE.SENT_WITHOUT_RESPONSE &&
                request.DoesNotRequireResponse())
            {
                success = true;
                message = LocalizationService.Format(
                    "Message_CommandSentNoResponseFormat",
                    "rb");
            }
            else if (code != SerialPortInterface.RECEIVER_CODE.SUCCESS)
            {
                message = code == SerialPortInterface.RECEIVER_CODE.SENT_WITHOUT_RESPONSE
                    ? LocalizationService.GetString("Communication_UnexpectedResponse")
                    : SerialPortInterface.ReceiverCodeToMessage(code);
            }
            else if (response == null)
            {
                message = LocalizationService.GetString("Communication_IncompleteFrame");
            }
            else if (response.ResType == ResponseType.ERROR_FRAME)
            {
                // An error frame is decoded only when it has exactly 2 data bytes; any other
                // length is reported as an unexpected byte count of 2.
                message = response.Data.Length == 2
                    ? LocalizationService.Format(
                        "Communication_DeviceResponseFormat",
                        new ERROR_FRAME(response.Data).GetMessage())
                    : LocalizationService.Format(
                        "Communication_UnexpectedByteCountFormat",
                        2);
            }
            else if (response.ResType != expectedResponse)
            {
                message = LocalizationService.GetString(
                    "Communication_ResponseTypeMismatch");
            }
            else if (response.Data.Length != 0)
            {
                message = LocalizationService.Format(
                    "Communication_UnexpectedByteCountFormat",
                    0);
            }
            else
            {
                success = true;
                message = LocalizationService.Format(
                    "Message_CommandSentParameterFormat",
                    "rb");
            }

            // Every failure message is prefixed with the rb context before the exchange ends.
            if (!success)
            {
                message = LocalizationService.Format(
                    "Message_ParameterContextFormat",
                    message,
                    "rb");
            }

            FinishDataExchange(success, message, Conf);
        }

        /// <summary>
        /// The older send path has no frames. Only a SUCCESS code counts as success, and it also
        /// records a positive test.
        /// </summary>
        private void SerialPortResponse_old(object? sender, SerialPortInterface.RECEIVER_CODE code)
        {

            bool success = false;
            string message =SerialPortInterface.ReceiverCodeToMessage(code);
            if (code == SerialPortInterface.RECEIVER_CODE.SUCCESS) 
            { 
                success = true; 
                OnTestPositive(); 
            }
            FinishDataExchange(success, message, Conf);
        }

        /// <summary>
        /// Runs <paramref name="start"/> and awaits the completion of the serial-port
        /// exchange it begins. Cancelled by the caller's token or on release.
        /// </summary>
        internal async Task<bool> RunDataExchangeAsync(
            Func<Task> start,
            CancellationToken cancellationToken)
        {
            // A second awaited exchange, or a call without an editor, returns false immediately.
            // With asynchronous continuations, FinishDataExchange setting the result does not run
            // the awaiting code inline.
            if (_dataExchangeCompletion != null || nastawyControl1 == null)
                return false;

            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _dataExchangeCompletion = completion;
            // Cancelling the token cancels the completion, so the await below throws
            // TaskCanceledException to the caller.
            using var cancellationRegistration = cancellationToken.Register(() =>
                completion.TrySetCanceled(cancellationToken));

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await start();

                // If start did not begin an exchange, there is nothing to wait for.
                if (!completion.Task.IsCompleted && !IsDataExchangeInProgress)
                    return false;

                return await completion.Task;
            }
            finally
            {
                // Only the owner of this completion cleans up. Clearing the queue and releasing
                // the lock even on cancellation stops later frames and frees the port for the next
                // exchange.
                if (ReferenceEquals(_dataExchangeCompletion, completion))
                {
                    FrameLL_MST.Clear();
                    PortSynchronization.TryUnlock();
                    _dataExchangeCompletion = null;
                }
            }
        }

        /// <summary>
        ///  Invoked after a DataExchange is concluded to reset UI and write log of conf used
        /// </summary>
        /// <param name="success">Whether or not the DataExchange was successful</param>
        /// <param name="message">Appropriate message to be shown to user for artefacts produced</param>
        /// <param name="conf">Conf used during the dataExchange. Sent to Logger</param>
        private void FinishDataExchange(bool success, string message, NastawConf conf,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // Lock and queue are released first, so nothing more is sent while the UI is updated.
            try
            {
                PortSynchronization.TryUnlock();
                FrameLL_MST.Clear();

                // A read reports through the read banner. A successful read into the main editor
                // marks data as available, and clearing the read model here makes later steps
                // treat the component as idle.
                bool isParameterRead = _parameterReadModel != null;
                if (isParameterRead)
                {
                    var outcome = CreateReadOutcome(success, message);
                    if (success && ShouldUpdateMainNastawControl)
                        SetParameterDataAvailable(true);
                    _parameterReadModel = null;

                    Dispatcher.Invoke(() =>
                    {
                        readStatusBanner.Show(outcome);
                    });
                }

                // A read editor that was never swapped in, for example after a failed read, is
                // discarded.
                _pendingReadView?.Cleanup();
                _pendingReadView = null;
                // The progress bar is hidden and reset on the UI thread, because callbacks may
                // arrive on another thread.
                this.upload_pb?.Dispatcher.Invoke(() =>
                {
                    upload_pb.Value = 100;
                    upload_pb.Visibility = Visibility.Hidden;
                    upload_pb.Value = 0;
                });

                // Writes report through the response control. ShowManageNastawForm turns
                // ShouldShowResponseControl off for its own call, so its result is not shown here.
                if (ShouldShowResponseControl && !isParameterRead)
                {
                    Dispatcher.Invoke(() =>
                    {
                        responseControl.Show(success, message);
                        ResponseVisibility = Visibility.Visible;
                    });
                }
            }
            finally
            {
                // AwakeUI runs only while an editor exists and the dispatcher is alive, since it
                // uses both; otherwise only the in-progress flag is cleared. TrySetResult does
                // nothing if the awaiter was already cancelled.
                if (nastawyControl1 != null && !Dispatcher.HasShutdownStarted)
                {
                    AwakeUI();
                }
                else
                {
                    IsDataExchangeInProgress = false;
                }
                _dataExchangeCompletion?.TrySetResult(success);
            }

            // The log write is started but not awaited. It carries the current version so that its
            // warning can be dropped if a newer operation starts first.
            PendingLogWrite = WriteOperationLogAsync(success, message, conf, _logNoticeVersion);
        }

        private async Task WriteOperationLogAsync(
            bool success,
            string message,
            NastawConf conf,
            long version)
        {
            // The warning text is fetched inside the try block so the catch can reuse it. If
            // fetching fails, ShowLogWarningAsync looks the text up again.
            string? warningMessage = null;
            try
            {
                warningMessage = LocalizationService.GetString("OperationLog_WriteWarning");
                // The log record is built on the UI thread because it reads the editor's numeric
                // list. A released component writes no log.
                var data = Dispatcher.Invoke(() =>
                    nastawyControl1 == null
                        ? null
                        : new Logger.Data(
                            success,
                            message,
                            nastawyControl1.DecNumericList,
                            conf));
                if (data == null)
                    return;

                // The await continues off the UI thread; ShowLogWarningAsync marshals back to the
                // dispatcher for the banner.
                var result = await _writeOperationLog(data).ConfigureAwait(false);
                if (!result.Saved)
                {
                    await ShowLogWarningAsync(version, warningMessage).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                await ShowLogWarningAsync(version, warningMessage).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The warning appears only while the dispatcher is alive, an editor exists and no newer
        /// operation has changed the version. Errors are swallowed because the device result has
        /// already been reported.
        /// </summary>
        private async Task ShowLogWarningAsync(long version, string? message)
        {
            try
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;

                await Dispatcher.InvokeAsync(() =>
                {
                    if (nastawyControl1 == null || version != _logNoticeVersion)
                        return;
                    logStatusBanner.Show(new ParameterReadOutcome(
                        ReadStatusSeverity.Warning,
                        message ?? LocalizationService.GetString("OperationLog_WriteWarning")));
                }).Task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The window may be closing; the device operation result stands.
            }
        }

        /// <summary>
        /// Marks the start of a parameter read and hides earlier results.
        /// </summary>
        private void BeginParameterRead(EDeviceType model, string? detectedName = null)
        {
            // Starting a read discards any pending read editor, records the expected model and the
            // port label ("NFC" for NFC, "?" without an interface) and hides earlier banners and
            // responses.
            _pendingReadView?.Cleanup();
            _pendingReadView = null;
            _parameterReadModel = model;
            _readPortName = model == EDeviceType.NFC ? "NFC" : SPInterface?.PortName ?? "?";
            _readDetectedName = detectedName;
            readStatusBanner.Dismiss();

            responseControl.Visibility = Visibility.Hidden;
            ResponseVisibility = Visibility.Hidden;
        }

        /// <summary>The main-window panel starts with no parameter controls.</summary>
        internal void StartWithEmptyPanel()
        {
            // Turns on main-panel mode, which nothing in this class turns off again. Marking the
            // data as absent disables the upload button through AwakeUI.
            _mainParameterPanel = true;
            SetParameterDataAvailable(false);
            readStatusBanner.Dismiss();
            AwakeUI();
        }

        /// <summary>Only the main panel distinguishes explicit data from a neutral screen.</summary>
        private void SetParameterDataAvailable(bool available)
        {
            // Notifies bindings, because the property has a private setter and no change
            // notification of its own.
            HasParameterData = available;
            OnPropertyChanged(nameof(HasParameterData));
        }

        /// <summary>
        /// Needs the read model to be set. A failure gives an Error outcome. A success whose
        /// reported device name maps to a different model gives a Warning, for example MST selected
        /// but MSTX reported. When the name cannot be mapped, the outcome is Success.
        /// </summary>
        private ParameterReadOutcome CreateReadOutcome(bool success, string message)
        {
            string expectedModel = Class.Util.GetBoardTypeName(_parameterReadModel!.Value);
            if (!success)
            {
                return new ParameterReadOutcome(
                    ReadStatusSeverity.Error,
                    LocalizationService.Format(
                        "ReadStatus_ErrorFormat",
                        _readPortName!,
                        expectedModel,
                        message));
            }

            if (DeviceSelectionVerifier.TryGetDeviceType(_readDetectedName, out var detected) &&
                detected != _parameterReadModel)
            {
                return new ParameterReadOutcome(
                    ReadStatusSeverity.Warning,
                    LocalizationService.Format(
                        "ReadStatus_MismatchFormat",
                        _readPortName!,
                        expectedModel,
                        _readDetectedName!));
            }

            return new ParameterReadOutcome(
                ReadStatusSeverity.Success,
                LocalizationService.Format(
                    "ReadStatus_SuccessFormat",
                    _readPortName!,
                    expectedModel));
        }




        /// <summary>
        /// Disable interactions WHILE an operation with SPInterface is in progress (DL | dlTestBTN | UL )
        /// </summary>
        public void SleepUI()
        {
            // Bumping the version hides pending log warnings from older operations. The editor
            // must exist, since its numerics and test button are disabled here.
            _logNoticeVersion++;
            IsDataExchangeInProgress = true;
            this.Dispatcher.Invoke(() =>
            {
                logStatusBanner.Dismiss();
                this.responseControl.Visibility = Visibility.Hidden;
                this.ResponseVisibility = Visibility.Hidden;

                this.nastawyControl1.EnableNumerics(false);
                this.upload_btn.IsEnabled = false;
                this.download_btn.IsEnabled = false;
                this.nastawyControl1.SleepUI(); // Disables TestPositive button
            });
        }

        /// <summary>
        /// Enables interactions after an operation with SPInterface is no longer in progress
        /// </summary>
        public void AwakeUI()
        {
            // Upload needs both data and the write capability, while download needs only the read
            // capability. The editor's fields are rebuilt for the current access mode.
            IsDataExchangeInProgress = false;
            this.Dispatcher.Invoke(() =>
            {
                this.nastawyControl1.ApplyParameterAccess(
                    Static.CurrentAccessMode,
                    EditionEnabled,
                    ShowCheckBoxes,
                    PropertiesInterface.GetShouldCategorizeParameters());
                this.upload_btn.IsEnabled = HasParameterData && Static.Authenticate.HasCapability(AppCapability.WriteConfiguration);
                this.download_btn.IsEnabled = Static.Authenticate.HasCapability(AppCapability.ReadParameters);
            });
        }

        /// <summary>
        /// Hide ProgressBar
        /// </summary>
        public void HidePB()
        {
            // Touches the bar directly, so it must be called on the UI thread.
            upload_pb.Visibility = Visibility.Hidden;
            upload_pb.Value = 0;
        }

        /// <summary>
        /// Response reserved test
        /// </summary>
        private static void OnTestPositive()
        {
            // Records one positively tested device in the stored properties.
            PropertiesInterface.AddPositiveTested();
        }

        /// <summary>
        /// Sequences SleepUI(), InitWithNastaw(), AwakeUI()
        /// </summary>
        /// <param name="nastaw">NastawConf</param>
        public void PopulateComponent(NastawConf nastaw)
        {
            // SleepUI also clears the log banner, so loading a set hides log warnings from an
            // earlier exchange.
            this.SleepUI();
            this.responseControl.Visibility = Visibility.Hidden;
            this.ResponseVisibility = Visibility.Hidden;
            this.InitWithNastaw(nastaw);
            this.AwakeUI();
        }

        /// <summary>
        /// Changes visualization based on NastawConf.deviceType and calls for un-init population of AddressableControl list of numeric controls
        /// </summary>
        /// <param name="nastaw">NastawConf to init NastawControl</param>
        public void InitWithNastaw(NastawConf nastaw)
        {
            // A set applied outside a read marks the main panel as filled and dismisses the old
            // read banner. During a read both are left alone, so FinishDataExchange can report the
            // outcome.
            if (_mainParameterPanel && _parameterReadModel == null)
                SetParameterDataAvailable(true);
            if (_parameterReadModel == null)
                readStatusBanner.Dismiss();

            // The header labels are updated before the editor swap.
            PreSwitchViewPrepare(nastaw);
            // The view is swapped when the model changes, or when the current content's exact type
            // is the base NastawyControl. A per-model subclass already showing the same model is
            // kept and simply refilled.
            bool shoudSwitchView = params_gb.Content.GetType() == typeof(NastawyControl);
            if (Conf.deviceType != nastaw.deviceType || shoudSwitchView)
            {
                switch (nastaw.deviceType)
                {
                    case EDeviceType.MRT_6:
                        this.SwitchToView(NastawyMRT6);
                        break;
                    case EDeviceType.MRT_12:
                        this.SwitchToView(NastawyMRT12);
                        break;
                    case EDeviceType.MRT_MARTA:
                        this.SwitchToView(NastawyMRTMarta);
                        break;
                    case EDeviceType.MST:
                        this.SwitchToView(NastawyMST);
                        break;
                    case EDeviceType.MST_5_6:
                        this.SwitchToView(NastawyMST_5_6);
                        break;
                    case EDeviceType.MST_MARTA:
                        this.SwitchToView(NastawyMST_MARTA);
                        break;
                    case EDeviceType.MST_AKVmini:
                        this.SwitchToView(NastawyMSTAKVmini);
                        break;
                    case EDeviceType.AKVmini:
                        this.SwitchToView(NastawyAKVmini);
                        break;
                    case EDeviceType.MSTX:
                        this.SwitchToView(NastawyMSTX);
                        break;
                    case EDeviceType.MSTX_MARTA:
                        this.SwitchToView(NastawyMSTX_MARTA);
                        break;
                    case EDeviceType.NFC:
                        this.SwitchToView(NastawyNFC);
                        break;

                    default: throw new Exception(LocalizationService.GetString("ParameterSet_InitializationError"));
                }
            }
            // Conf is assigned only after the swap, so the comparison above uses the previous
            // model. The per-model editors are single shared instances, reused each time their
            // model is shown.
            nastawyControl1.PopulateNumerics(nastaw, true);
            this.Conf = nastaw;
        }
        /// <summary>
        /// The header shows the board type name, with the feature name appended in parentheses when
        /// the set has a feature.
        /// </summary>
        private void PreSwitchViewPrepare(NastawConf nastaw)
        {
            nameNastaw_lbl.Content = nastaw.nameNastaw;
            string boardTypeName = Class.Util.GetBoardTypeName(nastaw.deviceType);
            if (nastaw.deviceFeature != NastawConf.DeviceFeature.NONE)
                boardTypeName += " (" + Class.Util.GetBoardFeatureName(nastaw.deviceFeature) + ")";
            boardTypeHeader_txtBlock.Text = boardTypeName;
        }

        /// <summary>
        /// Before the swap, the old editor is cleaned up and cut off from this component; each step
        /// is guarded so a failure there does not stop the swap. Access is applied at Loaded
        /// priority, and only if no other swap has replaced this view in the meantime.
        /// </summary>
        public void SwitchToView<V>(V view) where V : NastawyControl
        {
            view.SetAutomaticSensorOffsetResolution(true);
            try
            {
                if (params_gb.Content is NastawyControl oldView && oldView != view)
                {
                    // Release the previous control before swapping so that its
                    // handlers and bindings no longer reach this component.
                    try { oldView.Cleanup(); } catch { }
                    try { oldView.NastawyComponentRef = null; } catch { }
                    try { oldView.DataContext = null; } catch { }
                }
            }
            catch { }

            params_gb.Content = view;
            this.nastawyControl1 = view;
            nastawyControl1.NastawyComponentRef = this;
            _ = this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(nastawyControl1, view) ||
                    !ReferenceEquals(params_gb.Content, view))
                {
                    return;
                }

                view.ApplyParameterAccess(
                    Static.CurrentAccessMode,
                    EditionEnabled,
                    ShowCheckBoxes,
                    PropertiesInterface.GetShouldCategorizeParameters());
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Download
        /// </summary>
        public async void download_btn_Click(object? sender, EventArgs e) => await DownloadButtonFunctionalityAsync();
        /// <summary>
        /// Public access point for the device read. Awaited by the main window's
        /// password-protected read flow (which passes the shared serial port).
        /// </summary>
        public async Task DownloadButtonFunctionalityAsync()
        {
            // The same guard order as upload applies: no running identification, then the read
            // capability, then a main window to take the port from.
            if (_isVerifyingDeviceSelection)
                return;
            if (!Static.Authenticate.EnsureCapability(AppCapability.ReadParameters))
                return;

            var mainWindow = Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                Static.ShowWarningBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Error_ReadTitle"));
                return;
            }

            this.SleepUI();
            try
            {
                // The dialog receives the port combo box and a getter for the main window's
                // current interface, so the port can be chosen or changed from inside the dialog.
                var selectionForm = new SelectDeviceTypeForm(mainWindow.serialPort_cb, () => mainWindow.CurrentSerialPortInterface)
                {
                    Owner = Window.GetWindow(this) ?? mainWindow
                };
                var result = selectionForm.ShowDialog();
                if (result == true)
                {
                    // The port is taken only after the dialog closes, because the dialog may have
                    // changed it.
                    SPInterface = mainWindow.CurrentSerialPortInterface;
                    if (SPInterface == null)
                    {
                        HidePB();
                        AwakeUI();
                        Static.ShowWarningBox(LocalizationService.GetString("Message_InvalidPort"), LocalizationService.GetString("Error_ReadTitle"));
                        return;
                    }

                    // Loading into the main window fills the main editor with no form. Any other
                    // mode opens the edit form and leaves the main editor untouched.
                    if (selectionForm.SelectedMode == SelectDeviceTypeForm.LoadMode.MainWindow)
                    {
                        ShouldShowManageNastawForm = false;
                        ShouldUpdateMainNastawControl = true;
                        ShouldPopulateNumerics = true;
                    }
                    else
                    {
                        ShouldShowManageNastawForm = true;
                        ShouldUpdateMainNastawControl = false;
                        ShouldPopulateNumerics = false;
                    }

                    var model = selectionForm.DeviceType;
                    // The name detected by the dialog is handed to Download, which passes it to
                    // BeginParameterRead for the mismatch check.
                    _pendingDetectedDeviceName = selectionForm.DetectedDeviceName;
                    ResponseVisibility = Visibility.Hidden;
                    responseControl.Visibility = Visibility.Hidden;

                    if (ShouldShowProgressBar)
                        upload_pb.Visibility = Visibility.Visible;

                    await Download(model);
                }
                else
                {
                    HidePB();
                    AwakeUI();
                }
            }
            catch (Exception ex)
            {
                // An error after the read has begun goes to the read banner as an Error outcome.
                // Earlier errors are shown in a warning box.
                HidePB();
                AwakeUI();
                if (_parameterReadModel != null)
                {
                    readStatusBanner.Show(CreateReadOutcome(false, ex.Message));
                    _parameterReadModel = null;
                }
                else
                {
                    Static.ShowWarningBox(LocalizationService.Format("Message_GenericErrorFormat", ex.Message), LocalizationService.GetString("Error_ReadTitle"));
                }
            }
        }

        /// <summary>
        /// Sequences Download storage, control init and query send
        /// </summary>
        /// <param name="deviceType">Enum <see cref="EDeviceType">EDeviceType</see> representing the device type to create a Nastaw from</param>
        private async Task Download(EDeviceType deviceType)
        {
            // The read begins before identification, so identification can record the device name.
            // A failed identification clears the read model, so no outcome banner is shown.
            BeginParameterRead(deviceType, _pendingDetectedDeviceName);
            _pendingDetectedDeviceName = null;

            if (!await VerifySelectedDeviceAsync(deviceType))
            {
                _parameterReadModel = null;
                HidePB();
                if (nastawyControl1 != null)
                    AwakeUI();
                return;
            }

            // Fresh dictionary and set objects for each read mean an earlier DlConf, such as one
            // shown in an edit form, is not changed by this read.
            DlDataNastaw = new Dictionary<string, decimal>();
            DlConf = new NastawConf
            {
                deviceType = deviceType,
                dataNastaw = DlDataNastaw
            };

            FrameLL_MST.Clear();

            // Pick the control for the device the operator selected, not for the last
            // loaded parameter file.
            NastawyControl? nc = deviceType switch
            {
                EDeviceType.MRT_6 => new NastawyControl_MRT6(),
                EDeviceType.MRT_12 => new NastawyControl_MRT12(),
                EDeviceType.MRT_MARTA => new NastawyControl_MRT_MARTA(),
                EDeviceType.MST => new NastawyControl_MST(),
                EDeviceType.MST_5_6 => new NastawyControl_MST(EDeviceType.MST_5_6),
                EDeviceType.MST_MARTA => new NastawyControl_MST_MARTA(),
                EDeviceType.MST_AKVmini => new NastawyControl_MST_AKVmini(),
                EDeviceType.AKVmini => new NastawyControl_AKVmini(),
                EDeviceType.MSTX => new NastawyControl_MSTX(),
                EDeviceType.MSTX_MARTA => new NastawyControl_MSTX_MARTA(),
                EDeviceType.NFC => new NastawyControl_NFC(),
                _ => throw new Exception(LocalizationService.GetString("Message_UnknownDeviceType"))
            };

            if (nc == null)
            {
                Static.ShowErrorBox(LocalizationService.GetString("Message_UnsupportedDeviceType"), LocalizationService.GetString("Error_InitializationTitle"));
                return;
            }

            // NFC reads go through the NFC service; every other model uses serial frames.
            if (deviceType == EDeviceType.NFC)
                await DownloadFunctionality_NFC(nc);
            else
                await DownloadFunctionality(nc);
        }

        /// <summary>
        /// Pushes stack of frames PUSH_FRAME to MST/MRT after Enqueue-ing MST/MRT mem addresses.
        /// </summary>
        /// <param name="nc">The NewSeriesNastawyContainer to be used for working environment (SW CANVAS)</param>
        public async Task DownloadFunctionality(NastawyControl nc)
        {
            // A direct call begins the read itself, unless the editor has a registered capability;
            // in that case no read outcome is tracked.
            if (_parameterReadModel == null &&
                !nc.ParameterCapability.HasValue)
            {
                BeginParameterRead(nc.DeviceType);
            }

            uint? sensorOffsetFirmware;
            try
            {
                // The firmware revision is read first. Applying it with preserveValues false is
                // fine because every value will come from the device. A failure ends the read
                // before any frame is queued.
                sensorOffsetFirmware =
                    await ReadSensorOffsetFirmwareAsync(nc);
                if (sensorOffsetFirmware is uint revision)
                {
                    nc.ApplySensorOffsetFirmwareRevision(
                        revision,
                        preserveValues: false);
                }
            }
            catch (Exception ex)
            {
                FinishDataExchange(false, ex.Message, DlConf);
                return;
            }

            // The schema version and decimal modes are stored with the read set, so the offset
            // encoding travels with the values.
            DlConf.schemaVersion = SensorOffsetResolution.CurrentPresetSchemaVersion;
            DlConf.sensorOffsetDecimalModes = nc.GetSensorOffsetDecimalModes();

            if (ShouldUpdateMainNastawControl)
            {
                ShowCheckBoxes = true;
                // On the main panel the new editor is held back until the read completes, so a
                // failed read leaves the panel as it was. Elsewhere it is shown at once.
                if (_mainParameterPanel)
                {
                    // Keep the main panel empty until the read completes.
                    _pendingReadView = nc;
                }
                else
                {
                    this.Dispatcher.Invoke(() => { this.SwitchToView(nc); });
                }
            }

            // Every parameter of the editor is requested, with no access-mode filter, unlike the
            // upload path.
            foreach (var numeric in nc.DecNumericList)
            {
                string codeName = numeric.GetVariableCode();

                // The firmware revision already read is stored as rE.
                if (sensorOffsetFirmware is uint && nc.DeviceType == EDeviceType.MSTX && codeName == "rE")
                {
                    DlDataNastaw["rE"] = sensorOffsetFirmware.Value;
                    continue;
                }

                REQ downloadFrame;
                if (DlConf.deviceType == EDeviceType.MSTX && codeName == "rE")
                { 
                    downloadFrame = new REQ(RequestType.REQ_GET_FW_REV, Array.Empty<byte>()); 
                }
                else {
                    if (!ShouldUseNewParamRequests(DlConf.deviceType))
                        downloadFrame = new REQ_GET_PARAM_CFG(codeName);
                    else
                        downloadFrame = new REQ_GET_PARAM_CFG_NEW(codeName);
                }

                // F0 parameters are decoded as integers and F1 as floats. Any other format shows
                // an error box, but its frame is still queued with its default type.
                if (numeric.FormatString == "F0")
                    downloadFrame.SetIntType();
                else if (numeric.FormatString == "F1")
                    downloadFrame.SetFloatType();
                else System.Windows.MessageBox.Show(LocalizationService.Format("Message_UnknownParameterFormatFormat", codeName), LocalizationService.GetString("Error_FormatTitle"), MessageBoxButton.OK, MessageBoxImage.Error);

                FrameLL_MST.AddLast(downloadFrame);
            }

            this.Dispatcher.Invoke(() =>
            {
                upload_pb.Value = 0;
                upload_pb.Maximum = FrameLL_MST.Count;
            });

            // The lock is taken before the first send and released by FinishDataExchange, or by
            // RunDataExchangeAsync when the exchange is awaited.
            await PortSynchronization.LockAsync();
            PopFrameStackToSendDownload();
        }

        /// <summary>
        /// Returns null when the editor has a registered capability or its model has no
        /// sensor-offset resolution. Otherwise the revision is read within a port operation scope,
        /// and any error is rethrown with a localized message.
        /// </summary>
        private async Task<uint?> ReadSensorOffsetFirmwareAsync(NastawyControl target)
        {
            // Registered capabilities and models without sensor-offset resolution
            // need no firmware revision.
            if (target.ParameterCapability.HasValue ||
                !SensorOffsetResolution.SupportsModel(target.DeviceType))
            {
                return null;
            }

            var port = SPInterface ??
                throw new InvalidOperationException(
                    LocalizationService.GetString("Message_InvalidPort"));
            string portName = port.PortName;
            var view = nastawyControl1;
            var configuration = Conf;
            var configurationModel = Conf.deviceType;

            uint firmware;
            try
            {
                using (port.BeginOperation())
                {
                    firmware = await FirmwareRevisionReader.GetFirmwareRevision(port);
                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    LocalizationService.Format(
                        "SensorOffset_FirmwareReadFailedFormat",
                        exception.Message),
                    exception);
            }

            // The port, port name, current editor and Conf must be unchanged after the read;
            // otherwise the revision may belong to another selection, and a "selection changed"
            // error is thrown.
            if (!ReferenceEquals(SPInterface, port) ||
                port.PortName != portName ||
                !ReferenceEquals(nastawyControl1, view) ||
                !ReferenceEquals(Conf, configuration) ||
                Conf.deviceType != configurationModel)
            {
                throw new InvalidOperationException(
                    LocalizationService.GetString("Communication_SelectionChanged"));
            }

            return firmware;
        }

        /// <summary>
        /// Pops STACK of request frames and sends to MST/MRT in round robin fashion, invokes SerialPortResponse on answer recieved or after timeout.
        /// </summary>
        /// <returns><I>bool</I> True if there is items left to be sent to MST/MRT (== pop performed), False if Stack empty (!= pop performed)</returns>
        private bool PopFrameStackToSendDownload()
        {
            // Each download frame waits 500 ms for an answer. A frame that needs no response waits
            // 3000 ms instead.
            if (FrameLL_MST.TryDequeue(out REQ? requestFrame))
            {
                if(requestFrame.RetryCount == 0) 
                    this.upload_pb?.Dispatcher.Invoke(() => { upload_pb.Value += 1; });
                double timeout = 500; // Serial port response time default
                if(requestFrame.DoesNotRequireResponse())
                {
                    timeout = 3000;
                }
                SPInterface?.SendData_MST(requestFrame, SerialPortResponseDownload_MST, timeout: timeout);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Manages EditNastawForm.
        /// </summary>
        /// <param name="res">A message, naturally</param>
        private void ShowManageNastawForm(string res)
        {
            // FinishDataExchange runs before the form opens, with the response control suppressed,
            // so the UI is re-enabled and any awaiter is completed before the modal dialog blocks.
            // The read banner's outcome is copied onto the form.
            var editForm = new EditNastawForm
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            editForm.PopulateWithConf(DlConf);
            ShouldShowResponseControl = false;
            FinishDataExchange(true, res, DlConf);
            ShouldShowResponseControl = true;
            var outcome = readStatusBanner.Outcome;
            if (outcome != null)
                editForm.readStatusBanner.Show(outcome);
            editForm.ShowDialog();
        }

        /// <summary>
        /// Sequentially sends data for download in round robin fashion and populates device <see cref="NastawConf.dataNastaw">NastawConf.dataNastaw</see>
        /// </summary>
        /// <param name="sender"></param>
        ///  <param name="code"></param>
        ///  <param name="requestFrame"></param>
        ///  <param name="responseFrame"></param>
        public void SerialPortResponseDownload_MST(object? sender, SerialPortInterface.RECEIVER_CODE code, REQ? requestFrame, RE_REQ? responseFrame)
        {
            // Only a released component is checked here. Each reply is validated before its value
            // is stored, and invalid replies are retried.
            if (nastawyControl1 == null) return; // disposed

            if (code == SerialPortInterface.RECEIVER_CODE.SUCCESS)
            {

                if (requestFrame == null || responseFrame == null)
                {
                    this.nastawyControl1.OperationDataFlow = OperationDataFlow.IDLE;
                    FinishDataExchange(false, LocalizationService.GetString("Communication_IncompleteFrame"), Conf);
                    return;
                }

                // An error frame is retried up to the frame's retry limit and then ends the read
                // with the device's message.
                if (responseFrame.ResType == ResponseType.ERROR_FRAME)
                {
                    if (!requestFrame.ExceededMaxRetryCount())
                        RetrySend(requestFrame);
                    else
                    {
                        var errFrame = new ERROR_FRAME(responseFrame.Data);
                        string errMessage = LocalizationService.Format("Communication_DeviceResponseFormat", errFrame.GetMessage());
                        FinishDataExchange(false, errMessage, Conf);
                        return;
                    }
                }
                else if (ParameterReadResponseValidator.TryDecode(
                    requestFrame,
                    responseFrame,
                    out decimal value,
                    out string error))
                {
                    string code_name = GetParamNameFromRequest(requestFrame);
                    DlDataNastaw[code_name] = value;
                }
                else if (!requestFrame.ExceededMaxRetryCount())
                {
                    RetrySend(requestFrame);
                }
                else
                {
                    string message = LocalizationService.Format(
                        "Message_ParameterContextFormat",
                        error,
                        GetParamNameFromRequest(requestFrame));
                    FinishDataExchange(false, message, Conf);
                    return;
                }

            }
            else if (code == SerialPortInterface.RECEIVER_CODE.NO_RESPONSE)
            {
                string message = LocalizationService.GetString("Communication_NoDeviceResponse");
                if (!requestFrame.ExceededMaxRetryCount())
                    RetrySend(requestFrame);
                else
                {
                    message = LocalizationService.Format("Message_ParameterContextFormat", message, GetParamNameFromRequest(requestFrame));
                    FinishDataExchange(false, message, Conf);
                    return;
                }

            }
            else // SYSTEM_EXCEPTION
            {
                string message = SerialPortInterface.ReceiverCodeToMessage(code);
                message = LocalizationService.Format("Message_ParameterContextFormat", message, GetParamNameFromRequest(requestFrame));
                FinishDataExchange(false, message, Conf);
                return;
            }

            // An empty queue means every value has arrived. The set is named "Read", a held-back
            // main-panel editor is swapped in, the values are applied, and then either the edit
            // form opens or the component is filled and the read is reported.
            if (!PopFrameStackToSendDownload())
            {
                string message = LocalizationService.GetString("Message_ReadCompleted");
                DlConf.dataNastaw = this.DlDataNastaw;
                DlConf.nameNastaw = LocalizationService.GetString("Common_Read");

                if (ShouldUpdateMainNastawControl)
                {
                    if (_pendingReadView != null)
                    {
                        var candidate = _pendingReadView;
                        _pendingReadView = null;
                        SwitchToView(candidate);
                    }
                    nastawyControl1.PopulateNumerics(DlConf, false);
                }

                if (ShouldShowManageNastawForm)
                {
                    ShowManageNastawForm(message);
                }
                else
                {
                    if (ShouldPopulateNumerics)
                    {
                        PopulateComponent(DlConf);
                    }
                    FinishDataExchange(true, message, DlConf);
                }
            }

        }

        /// <summary>
        /// Select all or none checkboxes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Name picks select-all or clear-all over the current editor's numerics;
            // other buttons change nothing.
            var senderButton = sender as Button;
            if (senderButton == null) return;
            if (senderButton.Name == "SelectAllButton")
            {
                foreach (var numeric in nastawyControl1.DecNumericList)
                {
                    numeric.SetIsChecked(true);
                }
            }
            else if (senderButton.Name == "ClearAllButton")
            {
                foreach (var numeric in nastawyControl1.DecNumericList)
                {
                    numeric.SetIsChecked(false);
                }
            }

            return;
        }
        /// <summary>
        /// Dependency property, so it can be bound and styled. A change calls
        /// OnShowCheckBoxesChanged, which reapplies parameter access with the new value.
        /// </summary>
        public bool ShowCheckBoxes
        {
            get { return (bool)GetValue(ShowCheckBoxesProperty); }
            set { SetValue(ShowCheckBoxesProperty, value); }
        }
        public static readonly DependencyProperty ShowCheckBoxesProperty =
            DependencyProperty.Register(nameof(ShowCheckBoxes), typeof(bool), typeof(NastawyComponent),
                new PropertyMetadata(false, OnShowCheckBoxesChanged));

        /// <summary>
        /// The check-box visibility is reapplied through ApplyParameterAccess using the new value.
        /// Without an editor nothing happens.
        /// </summary>
        private static void OnShowCheckBoxesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Reapply parameter access with the new check box visibility
            if (d is NastawyComponent comp)
            {
                comp.nastawyControl1?.ApplyParameterAccess(
                    Static.CurrentAccessMode,
                    comp.EditionEnabled,
                    (bool)e.NewValue,
                    PropertiesInterface.GetShouldCategorizeParameters());
            }
        }
    }
}
