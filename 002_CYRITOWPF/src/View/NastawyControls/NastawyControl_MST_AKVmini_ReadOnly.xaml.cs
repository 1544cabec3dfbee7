/*
 * Shows the MST_AKVmini settings as read-only numeric fields. The constructor stores the serial
 * port interface, builds the XAML and sets the device type. It then puts the r0–r8 and J0–J5
 * controls into the shared DecNumericList with editing and spinner buttons turned off, and applies
 * default values after the list is filled.
 */
using Newtonsoft.Json;
using System.IO.Ports;

namespace NORNEZO.View.NastawyControls
{
    /// <summary>
    /// Logika interakcji dla klasy NastawyControl_MST_AKVmini_ReadOnly.xaml
    /// </summary>
    public partial class NastawyControl_MST_AKVmini_ReadOnly : NastawyControl
    {
        private Interface.SerialPortInterface _serialPortInterface { get; set; }

        public NastawyControl_MST_AKVmini_ReadOnly(Interface.SerialPortInterface spi)
        {
            _serialPortInterface = spi;
            InitializeComponent();
            DeviceType = Class.EDeviceType.MST_AKVmini;
            AddNumerics();
            SetDefaultValues();
        }

        /// <summary>
        /// Makes the control display-only, with no typing and no spinner, then appends it to
        /// DecNumericList, so the call order fixes its position in the list.
        /// </summary>
        private void AddNumericControlReadOnly(Xceed.Wpf.Toolkit.DecimalUpDown control)
        {
            control.IsReadOnly = true;
            control.ShowButtonSpinner = false;
            DecNumericList.Add(control);
        }


        private void AddNumerics()
        {
            // Clearing first means the list holds exactly these 15 controls, in this order, even
            // if this runs more than once.
            DecNumericList.Clear();
            AddNumericControlReadOnly(this.r0_numeric);
            AddNumericControlReadOnly(this.r1_numeric);
            AddNumericControlReadOnly(this.r2_numeric);
            AddNumericControlReadOnly(this.r3_numeric);
            AddNumericControlReadOnly(this.r4_numeric);
            AddNumericControlReadOnly(this.r5_numeric);
            AddNumericControlReadOnly(this.r6_numeric);
            AddNumericControlReadOnly(this.r7_numeric);
            AddNumericControlReadOnly(this.r8_numeric);
            AddNumericControlReadOnly(this.J0_numeric);
            AddNumericControlReadOnly(this.J1_numeric);
            AddNumericControlReadOnly(this.J2_numeric);
            AddNumericControlReadOnly(this.J3_numeric);
            AddNumericControlReadOnly(this.J4_numeric);
            AddNumericControlReadOnly(this.J5_numeric);
            // This view has no sensor-enable controls, so that list is left empty.
            SensorEnabledList.Clear();
        }
    }
}
