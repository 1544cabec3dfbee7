/*
 * Shows up to seven device counters in a window whose DataContext is the window itself, so the UI
 * binds to Counters and ShowEnergyCounters. The refresh button disables itself and calls
 * UpdateCounters. UpdateCounters checks the connection, clears all slots, then reads the counters
 * one by one and stops at the first failure. Every failure, including a missing port or a lost
 * connection, ends in one error box and a false result.
 */
using NORNEZO.Class;
using NORNEZO.Communication;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NORNEZO.Form
{
    public partial class CountersForm : Window, INotifyPropertyChanged
    {
        private const int CounterCount = 7;
        /// <summary>
        /// With ShowEnergyCounters off, only counters 1–5 are read and the last two slots stay
        /// null.
        /// </summary>
        private const int EnergyCounterCount = 2;
        /// <summary>
        /// The collection is pre-filled with seven nulls and only ever indexed, never added to. It
        /// therefore keeps exactly CounterCount slots.
        /// </summary>
        public ObservableCollection<uint?> Counters { get; } =
            new ObservableCollection<uint?>(new uint?[CounterCount]);
        private readonly SerialPortInterface _serialPortInterface;
        private bool _showEnergyCounters;
        public bool ShowEnergyCounters
        {
            get => _showEnergyCounters;
            set
            {
                // The event is raised only on a real change, so setting the same value again does
                // not refresh bindings.
                if (_showEnergyCounters != value)
                {
                    _showEnergyCounters = value;
                    OnPropertyChanged(nameof(ShowEnergyCounters));
                }
            }
        }
        public CountersForm(SerialPortInterface spi, bool showEnergyCounters = true)
        {
            _serialPortInterface = spi;
            InitializeComponent();
            DataContext = this;

            ShowEnergyCounters = showEnergyCounters;
            this.ClearCounters();
        }
        private void ClearCounters()
        {
            for (int i = 0; i < Counters.Count; i++)
            {
                Counters[i] = null;
            }
        }
        public async Task<bool> UpdateCounters()
        {
            try
            {
                // Errors are thrown so they reach the single catch below, which shows the message
                // and returns false.
                if (_serialPortInterface == null)
                    throw new Exception(LocalizationService.GetString("Communication_PortDoesNotExist"));
                if (!(await ConnectionTester.CheckConnection(_serialPortInterface)).Success)
                    throw new Exception(LocalizationService.GetString("Communication_NoConnection"));

                // Clearing first means a failure partway through leaves earlier slots filled and
                // later ones null. For example, if counter 3 fails, slots 0–1 hold values and
                // slots 2–6 are null.
                ClearCounters();
                int countersToRead = ShowEnergyCounters ? CounterCount : CounterCount - EnergyCounterCount;
                // Device counter numbers are 1-based, while collection indices are 0-based, hence
                // i - 1.
                for (ushort i = 1; i <= countersToRead; i++)
                {
                    var result = await CounterReader.GetCounterValue(_serialPortInterface, i);
                    if (!result.Success)
                    {
                        throw new Exception(LocalizationService.Format("Counters_ReadCounterFailedFormat", i, result.Message));
                    }
                    Counters[i - 1] = result.CounterValue;
                }
                return true;
            }
            catch (Exception ex)
            {
                Static.ShowErrorBox(LocalizationService.Format("Counters_ReadErrorFormat", ex.Message));
                return false;
            }
        }
        private async void refresh_btn_Click(object sender, RoutedEventArgs e)
        {
            await RefreshButtonFunctionAsync();
        }
        private async Task RefreshButtonFunctionAsync()
        {
            this.Dispatcher.Invoke(() => refresh_btn.IsEnabled = false);
            try
            {
                await UpdateCounters();
            }
            finally
            {
                // The button is re-enabled in finally, so it comes back even if UpdateCounters
                // throws past its own catch.
                this.Dispatcher.Invoke(() => refresh_btn.IsEnabled = true);
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
