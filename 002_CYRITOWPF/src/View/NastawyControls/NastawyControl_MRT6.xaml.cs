/*
 * Builds the same kind of settings panel for the MRT_6 device type. The constructor sets the type,
 * registers 24 numeric inputs and 7 sensor borders, applies defaults, and then passes FC_numeric's
 * value to UpdateNumOfSensors. FC_numeric_ValueChanged repeats that step on each edit.
 */
using NORNEZO.Class;
using System.Windows.Controls;

namespace NORNEZO.View.NastawyControls
{
    /// <summary>
    /// Interaction logic for NastawyControl_MRT6.xaml
    /// </summary>
    public partial class NastawyControl_MRT6 : NastawyControl
    {
        public NastawyControl_MRT6()
        {
            InitializeComponent();

            DeviceType = EDeviceType.MRT_6;
            AddNumerics();
            SetDefaultValues();

            // This covers the starting FC_numeric value, which ValueChanged would not report until
            // the user changes it.
            HandleNumOfSensorChange();
        }

        private void AddNumerics()
        {
            // Clearing first keeps a second call from adding every control twice.
            DecNumericList.Clear();
            AddNumericControl(AF_numeric);
            AddNumericControl(AH_numeric);
            AddNumericControl(HI_numeric);
            AddNumericControl(FA_numeric);
            AddNumericControl(FI_numeric);
            AddNumericControl(FC_numeric);
            AddNumericControl(FE_numeric);
            AddNumericControl(EC_numeric);
            AddNumericControl(EF_numeric);
            AddNumericControl(EH_numeric);
            AddNumericControl(EI_numeric);
            AddNumericControl(HA_numeric);
            AddNumericControl(HF_numeric);
            AddNumericControl(HE_numeric);
            AddNumericControl(HH_numeric);
            AddNumericControl(EE_numeric);
            AddNumericControl(CE_numeric);
            AddNumericControl(CA_numeric);
            AddNumericControl(C1_numeric);
            AddNumericControl(AB_numeric);
            AddNumericControl(AC_numeric);
            AddNumericControl(AO_numeric);
            AddNumericControl(CC_numeric);
            AddNumericControl(CB_numeric);

            // The border order here (CA, C1, AB, AC, AO, CC, CB) differs from the MRT_12 panel, so
            // a position in SensorEnabledList does not name the same border across device types.
            SensorEnabledList.Clear();
            SensorEnabledList.Add(CA_border);
            SensorEnabledList.Add(C1_border);
            SensorEnabledList.Add(AB_border);
            SensorEnabledList.Add(AC_border);
            SensorEnabledList.Add(AO_border);
            SensorEnabledList.Add(CC_border);
            SensorEnabledList.Add(CB_border);
        }

        private void FC_numeric_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            HandleNumOfSensorChange();
        }

        private void HandleNumOfSensorChange()
        {
            // This guards against a null FC_numeric while InitializeComponent is still running,
            // and against an empty Value, which leaves the sensor count unchanged.
            if(FC_numeric != null && FC_numeric.Value.HasValue)
            {
                UpdateNumOfSensors(FC_numeric.Value.Value);
            }
        }
    }
}
