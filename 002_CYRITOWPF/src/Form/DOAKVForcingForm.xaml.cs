/*
 * Shows a window that reads the device parameters q4, y6 and r6 over a SerialPortInterface, lets
 * the user edit q4 and y6, writes them back, and keeps r6 updated with a one-second timer.
 * RefreshAsync, ConfirmAsync and each timer tick follow one pattern. Each checks the availability
 * flags, marks the window busy, runs its reads or writes under the window's lifetime token, then
 * lets FinishOperation clear busy and restart the timer only while values are loaded. Closing the
 * window cancels that token so pending operations end quietly.
 */
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NORNEZO.Form
{
    public partial class DOAKVForcingForm : Window, INotifyPropertyChanged
    {
        private readonly SerialPortInterface _serialPortInterface;
        /// <summary>
        /// Cancelled and disposed when the window closes; each operation captures its token at the
        /// start, so a late result can be recognised as belonging to a closed window.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        /// <summary>
        /// Polls only r6. It runs only while _hasInputValues is true; each operation stops it and
        /// leaves FinishOperation to decide whether it restarts.
        /// </summary>
        private readonly DispatcherTimer _timer;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _errorMessage = "";
        public string ErrorMessage
        {
            get => _errorMessage;
            private set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }

        private int? _parameter_r6;
        public int? Parameter_r6
        {
            get => _parameter_r6;
            private set { _parameter_r6 = value; OnPropertyChanged(nameof(Parameter_r6)); }
        }

        private int? _parameter_q4;
        public int? Parameter_q4
        {
            get => _parameter_q4;
            set
            {
                _parameter_q4 = value;
                OnPropertyChanged(nameof(Parameter_q4));
                // Confirm availability depends on this value's range, so every edit must re-raise
                // CanConfirm.
                OnPropertyChanged(nameof(CanConfirm));
            }
        }

        private int? _parameter_y6;
        public int? Parameter_y6
        {
            get => _parameter_y6;
            set
            {
                _parameter_y6 = value;
                OnPropertyChanged(nameof(Parameter_y6));
                OnPropertyChanged(nameof(CanConfirm));
            }
        }

        private bool _isClosed;

        /// <summary>
        /// True only after a full read or a successful write. It gates editing, confirmation and
        /// the timer, and is cleared at the start of each refresh or confirm so the fields lock
        /// while the device is being talked to.
        /// </summary>
        private bool _hasInputValues;

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                // A busy change affects every derived flag, so one call republishes all of them.
                NotifyAvailability();
            }
        }

        public bool CanRefresh => !_isClosed && !IsBusy;

        public bool CanEdit => !_isClosed && _hasInputValues;

        /// <summary>
        /// True only for q4 of 0 or 1 and y6 from 0 to 100; for example q4 = 2, y6 = 101 or an
        /// empty field (null) keeps it false.
        /// </summary>
        public bool CanConfirm => CanEdit
            && !IsBusy
            && Parameter_q4 is int mode && mode is >= 0 and <= 1
            && Parameter_y6 is int opening && opening is >= 0 and <= 100;

        public DOAKVForcingForm(SerialPortInterface spi)
        {
            _serialPortInterface = spi;

            InitializeComponent();
            DataContext = this;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += AutoRefreshTimer_Tick;
            Loaded += Window_Loaded;
            Closed += Window_Closed;
        }

        private void NotifyAvailability()
        {
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(CanRefresh));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanConfirm));
        }

        public async Task<bool> RefreshAsync()
        {
            if (!CanRefresh)
            {
                return false;
            }

            CancellationToken cancellationToken = _lifetime.Token;
            // Clearing this before setting IsBusy means the notification raised by IsBusy already
            // reports CanEdit as false.
            _hasInputValues = false;
            IsBusy = true;
            _timer.Stop();
            try
            {
                // Each value is validated right after it is read, so an out-of-range q4 stops the
                // sequence before y6 and r6 are requested.
                int mode = await ReadParameterAsync("q4", cancellationToken);
                ValidateInput("q4", mode, 1);
                int opening = await ReadParameterAsync("y6", cancellationToken);
                ValidateInput("y6", opening, 100);
                int actual = await ReadParameterAsync("r6", cancellationToken);
                // The properties are assigned only after all three reads succeed, so a failure
                // part way leaves the previously shown values untouched.
                Parameter_q4 = mode;
                Parameter_y6 = opening;
                Parameter_r6 = actual;
                _hasInputValues = true;
                ErrorMessage = "";
                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation caused by the window closing is swallowed; any other
                // OperationCanceledException falls through to ReportError.
                return false;
            }
            catch (Exception ex)
            {
                ReportError(ex);
                return false;
            }
            finally
            {
                FinishOperation();
            }
        }

        internal async Task<bool> ConfirmAsync()
        {
            if (!CanConfirm)
            {
                return false;
            }

            CancellationToken cancellationToken = _lifetime.Token;
            // Values are captured before any await, so later edits in the bound fields cannot
            // change what is sent.
            int mode = Parameter_q4!.Value;
            int opening = Parameter_y6!.Value;
            _hasInputValues = false;
            IsBusy = true;
            _timer.Stop();
            try
            {
                // q4 is written before y6, and if the first write fails the second is not
                // attempted; r6 is read back afterwards to show the device's response.
                await WriteParameterAsync("q4", mode, cancellationToken);
                await WriteParameterAsync("y6", opening, cancellationToken);
                Parameter_r6 = await ReadParameterAsync("r6", cancellationToken);
                // After a failed write this flag stays false, so editing and confirming stay
                // disabled until a successful refresh.
                _hasInputValues = true;
                ErrorMessage = "";
                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                ReportError(ex);
                return false;
            }
            finally
            {
                FinishOperation();
            }
        }

        private async Task<int> ReadParameterAsync(string code, CancellationToken cancellationToken)
        {
            // The token is checked both before and after the device call, so a reply that arrives
            // after closing is discarded instead of applied.
            cancellationToken.ThrowIfCancellationRequested();

            ParameterResult parameterResult = await ParameterReader.GetParameter(
                _serialPortInterface,
                code,
                debugMode: false,
                cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // A reply with Success false or no value becomes an InvalidOperationException with a
            // localized message holding the code and the device's message; callers turn it into
            // ErrorMessage.
            if (!parameterResult.Success || parameterResult.Value is null)
            {
                throw new InvalidOperationException(
                    LocalizationService.Format("Output_AkvReadFailedFormat", code, parameterResult.Message));
            }

            return parameterResult.Value.Value;
        }

        private async Task WriteParameterAsync(string code, int value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Result writeResult = await ParameterSetter.SetParameter(
                _serialPortInterface,
                code,
                value,
                cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            if (!writeResult.Success)
            {
                throw new InvalidOperationException(
                    LocalizationService.Format("Output_AkvWriteFailedFormat", code, writeResult.Message));
            }
        }

        private static void ValidateInput(string code, int value, int maximum)
        {
            // Bounds are inclusive: with maximum 1, the values 0 and 1 pass while 2 or -1 throw.
            if (value < 0 || value > maximum)
            {
                throw new InvalidOperationException(
                    LocalizationService.Format("Output_AkvInvalidValueFormat", code, value));
            }
        }

        private void ReportError(Exception error)
        {
            // Errors after closing are dropped because the timer and bindings are already torn
            // down.
            if (_isClosed)
            {
                return;
            }

            _hasInputValues = false;
            // Clearing r6 and stopping the timer keeps polling off until a manual refresh reloads
            // all values.
            Parameter_r6 = null;
            _timer.Stop();
            ErrorMessage = error.Message;
        }

        private void FinishOperation()
        {
            IsBusy = false;
            // IsLoaded keeps the timer from starting when RefreshAsync runs before the window is
            // shown; Window_Loaded starts it later.
            if (!_isClosed && _hasInputValues && IsLoaded)
            {
                _timer.Start();
            }
        }

        private async void AutoRefreshTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick while another operation runs, so reads never overlap with each other
            // or with a refresh or confirm; the timer itself keeps running during this read.
            if (_isClosed || IsBusy || !_hasInputValues)
            {
                return;
            }

            CancellationToken cancellationToken = _lifetime.Token;
            IsBusy = true;
            try
            {
                Parameter_r6 = await ReadParameterAsync("r6", cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // This form is closing; do not surface an artificial error.
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
            finally
            {
                FinishOperation();
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Values loaded before the window was shown only need the timer started.
            if (_hasInputValues)
            {
                FinishOperation();
                return;
            }

            await RefreshAsync();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // _isClosed is set first so any operation still awaiting sees it in ReportError and
            // FinishOperation. The token is cancelled before it is disposed, and the final
            // notification disables every button.
            _isClosed = true;
            _hasInputValues = false;
            _timer.Stop();
            _timer.Tick -= AutoRefreshTimer_Tick;
            Loaded -= Window_Loaded;
            _lifetime.Cancel();
            _lifetime.Dispose();
            NotifyAvailability();
        }

        private async void refresh_btn_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async void confirm_btn_Click(object sender, RoutedEventArgs e)
        {
            await ConfirmAsync();
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that does not parse as an integer, such as a letter or a lone
            // minus sign.
            if (!int.TryParse(e.Text, out _)) e.Handled = true;
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        private void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first click on an unfocused box only gives it focus and is marked handled, so
            // the click does not place the caret and undo the select-all from GotKeyboardFocus.
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
                e.Handled = true;
            }
        }
    }
}
