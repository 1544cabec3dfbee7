/*
 * Shows a window with a live local clock and a nastawyComponentService panel bound to a
 * NastawyControl_DateTime. Through that panel, date and time values are read from or written to
 * the device over a SerialPortInterface. The panel's own download and upload handlers are replaced
 * by the window's, so both directions and the set-current-time button go through
 * RunOperationAsync. RunOperationAsync allows one transfer at a time, opens a port operation and
 * reports errors through an injectable callback. Closing the window stops the clock, cancels the
 * lifetime token and unhooks the panel.
 */
using NORNEZO.Class;
using static NORNEZO.Class.JSONConverter;
using NORNEZO.Communication;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.View;
using NORNEZO.View.NastawyControls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;

namespace NORNEZO.Form
{
    /// <summary>
    /// Interaction logic for DateTimeForm.xaml
    /// </summary>
    public partial class DateTimeForm : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Passed to RunDataExchangeAsync; cancelled and disposed in the Closed handler.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Receives a message and a title; errors reach the user only through this callback.
        /// </summary>
        private readonly Action<string, string> _showError;
        private bool _isClosed;
        private bool _isBusy;
        private string _time;
        private string _dateWithDay;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanStartOperation));
            }
        }

        public bool CanStartOperation => !_isClosed && !IsBusy;

        public string Time
        {
            get => _time;
            private set
            {
                // Equal values raise no notification, so the once-a-second clock signals only when
                // the shown minute changes.
                if (_time == value)
                {
                    return;
                }

                _time = value;
                OnPropertyChanged(nameof(Time));
            }
        }

        public string DateWithDay
        {
            get => _dateWithDay;
            private set
            {
                if (_dateWithDay == value)
                {
                    return;
                }

                _dateWithDay = value;
                OnPropertyChanged(nameof(DateWithDay));
            }
        }

        NastawyControl_DateTime NastawyControlDateTime { get; set; }

        private SerialPortInterface _serialPortInterface { get; set; }

        /// <summary>
        /// The default error display is a warning MessageBox with an OK button.
        /// </summary>
        public DateTimeForm(SerialPortInterface spi)
            : this(spi, (message, title) => System.Windows.MessageBox.Show(
                message, title, MessageBoxButton.OK, MessageBoxImage.Warning))
        {
        }

        /// <summary>
        /// Lets a caller supply its own error display instead of the message box.
        /// </summary>
        internal DateTimeForm(SerialPortInterface spi, Action<string, string> showError)
        {
            _serialPortInterface = spi;
            _showError = showError;
            // The control exists before InitializeComponent. SetupNastawyComponent runs after it
            // because it configures nastawyComponentService.
            NastawyControlDateTime = new NastawyControl_DateTime(_serialPortInterface);

            InitializeComponent();
            SetupNastawyComponent();
            DataContext = this;

            // Filled once immediately so the labels are not empty during the first second.
            UpdateTime();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => UpdateTime();
            _timer.Start();

            // _isClosed is set first so a transfer still running skips its error message and UI
            // restore. Handlers are detached and ReleaseFormReferences is called before the token
            // source is disposed.
            Closed += (s, e) =>
            {
                _isClosed = true;
                _timer.Stop();
                _lifetime.Cancel();
                nastawyComponentService.download_btn.Click -= download_btn_Click;
                nastawyComponentService.upload_btn.Click -= upload_btn_Click;
                nastawyComponentService.ReleaseFormReferences();
                _lifetime.Dispose();
                OnPropertyChanged(nameof(CanStartOperation));
            };
        }

        private void UpdateTime()
        {
            DateTime now = DateTime.Now;
            Time = now.ToString("HH:mm");
            // Weekday name in the current UI culture, followed by the date as day.month.four-digit
            // year.
            DateWithDay = $"{now.ToString("dddd", System.Globalization.CultureInfo.CurrentUICulture)}, {now:dd.MM.yyyy}";
        }

        private void SetupNastawyComponent()
        {
            // The control is installed and reset to defaults before InitWithNastaw, which receives
            // that control's DecNumericList.
            nastawyComponentService.nastawyControl1 = NastawyControlDateTime;
            nastawyComponentService.nastawyControl1.SetDefaultValues();

            NastawConf nastawConf = new NastawConf(
                LocalizationService.GetString("ParameterSet_Service"),
                NastawyControlDateTime.DecNumericList,
                EDeviceType.MST,
                NastawConf.DeviceFeature.NONE);
            nastawyComponentService.InitWithNastaw(nastawConf);
            nastawyComponentService.SwitchToView<NastawyControl_DateTime>(NastawyControlDateTime);

            // Editing, the port and the two flags are set only after the view has been switched to
            // this control.
            nastawyComponentService.EditionEnabled = true;
            nastawyComponentService.nastawyControl1.EnableNumerics(true);
            nastawyComponentService.SPInterface = _serialPortInterface;
            nastawyComponentService.ShouldShowManageNastawForm = false;
            nastawyComponentService.ShouldUpdateMainNastawControl = true;

            CustomizeUIElements();
        }

        private void CustomizeUIElements()
        {
            nastawyComponentService.boardTypeHeader_txtBlock.Visibility = Visibility.Hidden;
            nastawyComponentService.nameNastaw_lbl.Visibility = Visibility.Hidden;
            nastawyComponentService.download_btn.Visibility = Visibility.Visible;
            nastawyComponentService.upload_btn.Visibility = Visibility.Visible;
            nastawyComponentService.params_gb.Margin = new Thickness(0, 0, 0, 10);
            nastawyComponentService.header_text.Text = LocalizationService.GetString("DateTime_Title");

            // Custom device-specific settings
            nastawyComponentService.Conf.deviceType = EDeviceType.MST;

            // Re-wire event handlers with custom logic
            nastawyComponentService.download_btn.Click -= nastawyComponentService.download_btn_Click;
            // The panel's own click handlers are removed so each click runs only the window's
            // version, which adds the busy guard and error reporting of RunOperationAsync.
            nastawyComponentService.download_btn.Click += download_btn_Click;

            nastawyComponentService.upload_btn.Click -= nastawyComponentService.upload_btn_Click;
            nastawyComponentService.upload_btn.Click += upload_btn_Click;

            // Layout adjustments for compact dialog
            nastawyComponentService.upload_pb.Visibility = Visibility.Hidden;
            nastawyComponentService.upload_btn.Margin = new Thickness(0, 0, 10, 0);
            nastawyComponentService.download_btn.Margin = new Thickness(0, 0, 10, 0);
            nastawyComponentService.upload_btn.Width = 100;
            nastawyComponentService.upload_btn.Height = 40;
            nastawyComponentService.download_btn.Width = 100;
            nastawyComponentService.download_btn.Height = 40;
        }

        public async void download_btn_Click(object sender, EventArgs e)
        {
            await DownloadButtonFunctionAsync();
        }

        public Task DownloadButtonFunctionAsync()
        {
            return RunOperationAsync(isWrite: false);
        }

        /// <summary>
        /// With useCurrentTime, the numeric fields are first overwritten with the local time and
        /// then everything is uploaded.
        /// </summary>
        internal Task<bool> WriteDateTimeAsync(bool useCurrentTime = false)
        {
            return RunOperationAsync(isWrite: true, useCurrentTime);
        }

        private async Task<bool> RunOperationAsync(bool isWrite, bool useCurrentTime = false)
        {
            // Only one transfer runs at a time; a second click while busy, or any call after
            // closing, returns false at once.
            if (_isClosed || IsBusy)
            {
                return false;
            }

            IsBusy = true;
            string errorTitle = LocalizationService.GetString(
                isWrite ? "Error_WriteTitle" : "Error_ReadTitle");

            try
            {
                // A missing port is reported and the transfer skipped; finally still restores the
                // UI and clears IsBusy.
                if (_serialPortInterface is null)
                {
                    _showError(
                        LocalizationService.GetString("Message_InvalidPort"),
                        errorTitle);
                    return false;
                }

                // The operation scope opened on the port stays open until the awaited exchange
                // finishes, and the bool from RunDataExchangeAsync is the result.
                using (_serialPortInterface.BeginOperation())
                {
                    return await nastawyComponentService.RunDataExchangeAsync(
                        async () =>
                        {
                            if (isWrite)
                            {
                                if (useCurrentTime)
                                {
                                    SetCurrentDate();
                                }

                                await nastawyComponentService.UploadButtonFunctionAsync();
                                return;
                            }

                            // Read path: the UI is put to sleep and a fresh DlDataNastaw
                            // dictionary is created before downloading into the date-time control,
                            // with the progress bar shown.
                            nastawyComponentService.SleepUI();
                            nastawyComponentService.DlDataNastaw = new Dictionary<string, decimal>();
                            nastawyComponentService.upload_pb.Visibility = Visibility.Visible;
                            await nastawyComponentService.DownloadFunctionality(NastawyControlDateTime);
                        },
                        _lifetime.Token);
                }
            }
            catch (OperationCanceledException) when (_isClosed)
            {
                // Cancellation is silent only when the window is closed; otherwise it is reported
                // like any other error.
                return false;
            }
            catch (Exception ex)
            {
                if (!_isClosed)
                {
                    _showError(
                        LocalizationService.Format("Message_GenericErrorFormat", ex.Message),
                        errorTitle);
                }

                return false;
            }
            finally
            {
                // HidePB and AwakeUI are skipped after closing because the panel's references have
                // been released; IsBusy is cleared in every case.
                if (!_isClosed)
                {
                    nastawyComponentService.HidePB();
                    nastawyComponentService.AwakeUI();
                }

                IsBusy = false;
            }
        }

        private async void upload_btn_Click(object sender, EventArgs e)
        {
            await WriteDateTimeAsync();
        }

        private async void setCurrentDate_btn_Click(object sender, EventArgs e)
        {
            await WriteDateTimeAsync(useCurrentTime: true);
        }

        /// <summary>
        /// Fills the six numerics in the order hour, minute, day, month, year, weekday. The cast
        /// relies on nastawyControl1 being the NastawyControl_DateTime assigned in
        /// SetupNastawyComponent.
        /// </summary>
        private void SetCurrentDate()
        {
            GetCurrentDateTime(out int hh, out int mm, out int dd, out int month, out int year, out int dayOfWeek);

            NastawyControl_DateTime dtc = (NastawyControl_DateTime)nastawyComponentService.nastawyControl1;
            dtc.b1_numeric.Value = hh;
            dtc.b2_numeric.Value = mm;
            dtc.b3_numeric.Value = dd;
            dtc.b4_numeric.Value = month;
            dtc.b5_numeric.Value = year;
            dtc.b6_numeric.Value = dayOfWeek;
        }

        public static void GetCurrentDateTime(out int hour, out int minute, out int day, out int month, out int year, out int dayOfWeek)
        {
            DateTime now = DateTime.Now;
            // The year is stored as an offset from 2000 and never below 22: a year of 2000+31
            // gives 31, while 2000+15 is raised to 22.
            year = Math.Max(now.Year - 2000, 22);
            month = now.Month;
            day = now.Day;
            hour = now.Hour;
            minute = now.Minute;
            // DayOfWeek numbers Sunday as 0, so adding 6 and taking the remainder by 7 makes
            // Monday 0 and Sunday 6: Sunday gives (0+6)%7 = 6, Monday gives (1+6)%7 = 0.
            dayOfWeek = ((int)now.DayOfWeek + 6) % 7;
        }
    }
}
