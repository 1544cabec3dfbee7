/*
 * A WPF window that reads and forces a device's digital outputs through a serial-port interface.
 * Once the window has loaded, a DispatcherTimer ticks every second and, while auto refresh is on,
 * calls ReadStates. ReadStates checks the connection and fills the view model's seven
 * DigitalOutput entries through DOForcingHandler.GetDOs. The confirm and set-all-auto buttons send
 * the same collection back through DOForcingHandler.SetDOs. A single-slot semaphore keeps reads
 * and writes from overlapping: a timer tick is dropped if the slot is busy, while a write waits
 * for it.
 */
using NORNEZO.Class;
using NORNEZO.Communication;
using NORNEZO.Interface;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Runtime.CompilerServices;
using System.ComponentModel;

using System.Threading.Tasks;
using System.Threading;
using NORNEZO.Localization;
using System.Windows.Threading;

namespace NORNEZO.Form
{
    public partial class DOForcingForm : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Started on Loaded and stopped on Closed, so polling runs only while the window is open.
        /// </summary>
        private DispatcherTimer _autoRefreshTimer;
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts true so polling begins right after loading. ReadStates sets it to false on any
        /// failure, and nothing in this class sets it back. The setter raises PropertyChanged only
        /// on a real change, so a binding can follow and toggle it.
        /// </summary>
        private bool _isAutoRefreshEnabled = true;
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
        SerialPortInterface _serialPortInterface {
            get; set; }
        public MainViewModel ViewModel { 
            get; 
            set; 
        }

        // SemaphoreSlim, чтобы не работать одновременно - либо обновление, либо отправка команды
        SemaphoreSlim sem {
            // Initial and maximum count of 1: at most one holder at a time, and each WaitAsync
            // that succeeds is paired with exactly one Release in a finally block.
            get; set;
        } = new SemaphoreSlim(1,1);
        public DOForcingForm(SerialPortInterface spi)
        {
            InitializeComponent();
            
            ViewModel = new MainViewModel();
            DataContext = ViewModel;

            _serialPortInterface = spi;

            _autoRefreshTimer = new DispatcherTimer();
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(1);
            // WaitAsync(0) returns false at once when a read or write holds the semaphore, so the
            // tick is skipped rather than queued. For example, a read taking 3 s causes the ticks
            // during it to be dropped instead of piling up. ReadStates catches its own exceptions,
            // so Release in finally always follows.
            _autoRefreshTimer.Tick += async (s, e) =>
            {
                if (IsAutoRefreshEnabled)
                {
                    if (await sem.WaitAsync(0))
                    {
                        try
                        {
                            await ReadStates();
                        }
                        finally
                        {
                            sem.Release();
                        }
                    }
                }
            };

            this.Loaded += (s, e) => _autoRefreshTimer.Start();
            this.Closed += (s, e) => _autoRefreshTimer.Stop();
        }
        /// <summary>
        /// The handler is async void, so setAllAuto_btn_Click can call it without waiting for the
        /// write to finish.
        /// </summary>
        private async void confirm_btn_Click(object sender, RoutedEventArgs e)
        {
            await ConfirmButtonFunctionAsync();
        }

        /// <summary>
        /// Both buttons are disabled before waiting, so repeated clicks cannot queue extra writes.
        /// WaitAsync without a timeout waits for a running timer read to finish. The finally block
        /// releases the semaphore and re-enables the buttons even when SetDOs throws.
        /// </summary>
        private async Task ConfirmButtonFunctionAsync()
        {
            confirm_btn.IsEnabled = false;
            setAllAuto_btn.IsEnabled = false;

            await sem.WaitAsync();
            try
            {
                if (await DOForcingHandler.SetDOs(_serialPortInterface, ViewModel.DOs))
                {
                    MessageBox.Show(LocalizationService.GetString("Output_SetSuccess"), LocalizationService.GetString("Common_Success"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(LocalizationService.GetString("Output_SetFailure"), LocalizationService.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
            finally
            {
                sem.Release();
                confirm_btn.IsEnabled = true;
                setAllAuto_btn.IsEnabled = true;
            }
        }
        /// <summary>
        /// Returns true only when the interface exists, the connection check succeeds and GetDOs
        /// succeeds. Each failure becomes an exception that is caught here, so callers only ever
        /// see false. It does not take the semaphore itself; the timer tick acquires it before
        /// calling.
        /// </summary>
        public async Task<bool> ReadStates()
        {
            bool success = false;
            try
            {
                if (_serialPortInterface == null) throw new Exception(LocalizationService.GetString("Communication_PortDoesNotExist"));

                if (!((await ConnectionTester.CheckConnection(_serialPortInterface)).Success))
                {
                    throw new Exception(LocalizationService.GetString("Communication_NoConnection"));
                }
                success = await DOForcingHandler.GetDOs(_serialPortInterface, ViewModel.DOs);
                if (!success) throw new Exception(LocalizationService.GetString("Output_ReadFailure"));

            }
            catch (Exception e)
            {
                // The timer tick still holds the semaphore while this modal box is open, so no
                // other read starts. After the box closes, auto refresh is off and the failure is
                // not reported again every second.
                IsAutoRefreshEnabled = false;
                MessageBox.Show(
                    LocalizationService.Format("Output_ReadErrorFormat", e.Message),
                    LocalizationService.GetString("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
            finally
            {
            }
            return success;
        }

        /// <summary>
        /// Sets every output to Auto in the view model, then reuses the confirm path to write the
        /// whole collection.
        /// </summary>
        private void setAllAuto_btn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in ViewModel.DOs)
            {
                item.DO_State = DO_State.Auto;
            }
            confirm_btn_Click(sender, e);
        }
    }
    /// <summary>
    /// Holds a fixed list of outputs DO1 to DO7, each with cooling and heating descriptions from
    /// localization; DO1, DO3, DO6 and DO7 have an empty heating description. The same collection
    /// instance is passed to GetDOs and SetDOs, so read results and user edits share it.
    /// </summary>
    public class MainViewModel
    {
        public ObservableCollection<DigitalOutput> DOs { get; set; }
        public MainViewModel()
        {
            // Инициализация коллекции
            DOs = new ObservableCollection<DigitalOutput>
            {
                new DigitalOutput 
                { 
                    Name = "DO1",
                    DO_Number = DO_Number.DO1,
                    DescriptionCooling = LocalizationService.GetString("Output_RelayEvaporatorFan"),
                    DescriptionHeating = ""
                },
                new DigitalOutput 
                {
                    Name = "DO2",
                    DO_Number = DO_Number.DO2,
                    DescriptionCooling = LocalizationService.GetString("Output_RelayAlarm"),
                    DescriptionHeating = LocalizationService.GetString("Output_RelayAlarm")
                },
                new DigitalOutput 
                {
                    Name = "DO3",
                    DO_Number = DO_Number.DO3,
                    DescriptionCooling = LocalizationService.GetString("Output_RelayCondenserFanNoModbus"),
                    DescriptionHeating = ""
                },
                new DigitalOutput 
                {
                    Name = "DO4",
                    DO_Number = DO_Number.DO4,
                    DescriptionCooling = LocalizationService.GetString("Output_RelayEvaporatorHeater"),
                    DescriptionHeating = LocalizationService.GetString("Output_HeatingCircuit2Relay")
                },
                new DigitalOutput 
                {
                    Name = "DO5",
                    DO_Number = DO_Number.DO5,
                    DescriptionCooling = LocalizationService.GetString("Output_CompressorRelay"),
                    DescriptionHeating = LocalizationService.GetString("Output_HeatingCircuit1Relay")
                },
                new DigitalOutput 
                {
                    Name = "DO6",
                    DO_Number = DO_Number.DO6,
                    DescriptionCooling = LocalizationService.GetString("Output_LightingNoModbus"),
                    DescriptionHeating = ""
                },
                new DigitalOutput 
                {
                    Name = "DO7" ,
                    DO_Number = DO_Number.DO7,
                    DescriptionCooling = LocalizationService.GetString("Output_NoFunction"),
                    DescriptionHeating = ""
                }
            };
        }
    }
}
