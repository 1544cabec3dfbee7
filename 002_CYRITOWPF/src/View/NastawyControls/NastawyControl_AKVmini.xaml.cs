/*
 * Sets up the nastawy panel for the AKVmini device. The constructor tags the control with
 * EDeviceType.AKVmini and registers its parameter rows, the q, t, u and y groups, in a fixed order
 * through AddParameterRow. SensorEnabledList is emptied and nothing is added to it, so this panel
 * has no sensor-enabled entries.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NORNEZO.Class;
using NORNEZO.Interface;
using NORNEZO.Parameter;

namespace NORNEZO.View.NastawyControls
{
    /// <summary>
    /// Interaction logic for NastawyControl_AKVmini.xaml
    /// </summary>
    public partial class NastawyControl_AKVmini : NastawyControl
    {
        public NastawyControl_AKVmini()
        {
            // The *_ROW fields are created when the XAML loads, so this has to run before
            // AddNumerics uses them.
            InitializeComponent();
            this.DeviceType = EDeviceType.AKVmini;
            AddNumerics();
            SetDefaultValues();
            HandleNumOfSensorChange();
        }

        private void AddNumerics()
        {
            // Starts DecNumericList empty before the 28 rows below are registered, with q0 first
            // and y5 last.
            DecNumericList.Clear();
            AddParameterRow(this.q0_ROW);
            AddParameterRow(this.q2_ROW);
            AddParameterRow(this.t0_ROW);
            AddParameterRow(this.t1_ROW);
            AddParameterRow(this.t2_ROW);
            AddParameterRow(this.t3_ROW);
            AddParameterRow(this.t4_ROW);
            AddParameterRow(this.t5_ROW);
            AddParameterRow(this.t6_ROW);
            AddParameterRow(this.t7_ROW);
            AddParameterRow(this.t8_ROW);
            AddParameterRow(this.t9_ROW);
            AddParameterRow(this.u0_ROW);
            AddParameterRow(this.u1_ROW);
            AddParameterRow(this.u2_ROW);
            AddParameterRow(this.u3_ROW);
            AddParameterRow(this.u4_ROW);
            AddParameterRow(this.u5_ROW);
            AddParameterRow(this.u6_ROW);
            AddParameterRow(this.u7_ROW);
            AddParameterRow(this.u8_ROW);
            AddParameterRow(this.u9_ROW);
            AddParameterRow(this.y0_ROW);
            AddParameterRow(this.y1_ROW);
            AddParameterRow(this.y2_ROW);
            AddParameterRow(this.y3_ROW);
            AddParameterRow(this.y4_ROW);
            AddParameterRow(this.y5_ROW);

            // Nothing is added back after this, so the sensor list stays empty for this device.
            SensorEnabledList.Clear();
        }

        private void HandleNumOfSensorChange()
        {

        }
    }
   
}
