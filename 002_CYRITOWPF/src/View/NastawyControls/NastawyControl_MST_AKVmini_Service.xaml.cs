/*
 * Provides service actions for the MST_AKVmini, where each of two buttons writes the value 1 to
 * its own q1 or q3 field and uploads that field alone. A click goes through
 * SendServiceCommandWrapper, which waits for any earlier command, disables both buttons and runs
 * SendServiceCommand. It then holds for a delay before re-enabling. SendServiceCommand swaps
 * DecNumericList for a one-element list so the upload sees only that control, then puts the full
 * list back.
 */
using MaterialDesignThemes.Wpf;
using NORNEZO.Class;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace NORNEZO.View.NastawyControls
{
    /// <summary>
    /// Logika interakcji dla klasy NastawyControl_MST_AKVmini_Service.xaml
    /// </summary>
    public partial class NastawyControl_MST_AKVmini_Service : NastawyControl
    {
        private Interface.SerialPortInterface _serialPortInterface { get; set; }
        /// <summary>
        /// Set while a service command and its trailing delay run; a later click polls it every 50
        /// ms until it clears.
        /// </summary>
        private bool _isBusy { get; set; } = false;

        public NastawyControl_MST_AKVmini_Service(Interface.SerialPortInterface spi)
        {
            _serialPortInterface = spi;
            InitializeComponent();
            DeviceType = Class.EDeviceType.MST_AKVmini;
            AddNumerics();
            SetDefaultValues();
        }


        private void AddNumerics()
        {
            DecNumericList.Clear();
            AddNumericControl(this.q1_numeric, false);
            AddNumericControl(this.q3_numeric, false);
            AddNumericControl(this.r9_numeric);
            SensorEnabledList.Clear();
        }

        public override void SleepUI()
        {
            // BeginInvoke queues the change on the control's UI thread without waiting for it to
            // run.
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                q1_upload_btn.IsEnabled = false;
                q3_upload_btn.IsEnabled = false;
            }));
        }

        public override void AwakeUI()
        {
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                q1_upload_btn.IsEnabled = true;
                q3_upload_btn.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Serialises service commands: only one runs at a time, and the buttons stay disabled
        /// until its delay has passed.
        /// </summary>
        private async Task SendServiceCommandWrapper(Xceed.Wpf.Toolkit.DecimalUpDown numericControl, decimal value, int sleepTimeMs, object sender, EventArgs e)
        {
            // Wait until no other command is running
            while (_isBusy)
                await Task.Delay(50);

            _isBusy = true;
            try
            {
                SleepUI();
                await SendServiceCommand(numericControl, value, sender, e);

                // Keeps the buttons disabled and _isBusy set for sleepTimeMs after the upload;
                // both buttons pass 1000 ms.
                await Task.Delay(sleepTimeMs);
            }
            finally
            {
                // Because this is in finally, an exception from the upload still clears the flag
                // and re-enables the buttons.
                _isBusy = false;
                AwakeUI();
            }
        }

        private async Task SendServiceCommand(Xceed.Wpf.Toolkit.DecimalUpDown numericControl, decimal value, object sender, EventArgs e)
        {
            NastawyComponentRef.SleepUI();
            // Holds the full list so it can be put back after the single-control upload.
            var tempList = DecNumericList;

            DecNumericList = new List<Xceed.Wpf.Toolkit.DecimalUpDown>();
            AddNumericControl(numericControl, false);
            var numericControl2 = DecNumericList.First();

            // The value is written into the control so the upload reads 1 from it.
            numericControl2.Value = value;
            // Restore the list only after the write has finished: the upload reads it after awaiting the port.
            await NastawyComponentRef.RunDataExchangeAsync(NastawyComponentRef.UploadButtonFunctionAsync, System.Threading.CancellationToken.None);
            DecNumericList = tempList;
        }

        private async void q1_upload_btn_Click(object sender, RoutedEventArgs e)
        {
            // Sends the value 1 through the q1 field, then keeps the buttons locked for 1000 ms.
            await SendServiceCommandWrapper(this.q1_numeric, 1, 1000, sender, e);
        }


        private async void q3_upload_btn_Click(object sender, RoutedEventArgs e)
        {
            
            await SendServiceCommandWrapper(this.q3_numeric, 1, 1000, sender, e);
        }
    }
}
