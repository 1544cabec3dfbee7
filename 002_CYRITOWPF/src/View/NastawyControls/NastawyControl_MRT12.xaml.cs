/*
 * Builds the settings panel for the MRT_12 device type. On construction it tags itself with that
 * type, registers 34 numeric inputs and 7 sensor borders with the NastawyControl base, applies
 * SetDefaultValues, and then passes the current FC_numeric value to UpdateNumOfSensors. After
 * that, each change to FC_numeric repeats that last step, so the sensor count stays tied to that
 * one input.
 */
using NORNEZO.Class;
using System.Windows.Controls;

namespace NORNEZO.View.NastawyControls
{
    /// <summary>
    /// Interaction logic for NastawyControl_MRT12.xaml
    /// </summary>
    public partial class NastawyControl_MRT12 : NastawyControl
    {
        public NastawyControl_MRT12()
        {
            InitializeComponent();

            DeviceType = EDeviceType.MRT_12;
            AddNumerics();
            SetDefaultValues();

            // This runs once here because ValueChanged only reports later edits; without this call
            // the initial FC_numeric value would never reach UpdateNumOfSensors.
            HandleNumOfSensorChange();
        }

        private void AddNumerics()
        {
            // Both lists are cleared before filling, so calling AddNumerics again rebuilds them
            // instead of appending duplicates.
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
            AddNumericControl(A8_numeric);
            AddNumericControl(AC_numeric);
            AddNumericControl(A0_numeric);
            AddNumericControl(CC_numeric);
            AddNumericControl(CB_numeric);
            AddNumericControl(LC_numeric);
            AddNumericControl(LA_numeric);
            AddNumericControl(LB_numeric);
            AddNumericControl(LO_numeric);
            AddNumericControl(x8A_numeric);
            AddNumericControl(x88_numeric);
            AddNumericControl(x8C_numeric);
            AddNumericControl(x80_numeric);
            AddNumericControl(x8E_numeric);
            AddNumericControl(x8F_numeric);

            // The borders are added in their own order (CA, CC, CB, A8, C1, AC, A0), which differs
            // from the order of the numerics above.
            SensorEnabledList.Clear();
            SensorEnabledList.Add(CA_border);
            SensorEnabledList.Add(CC_border);
            SensorEnabledList.Add(CB_border);
            SensorEnabledList.Add(A8_border);
            SensorEnabledList.Add(C1_border);
            SensorEnabledList.Add(AC_border);
            SensorEnabledList.Add(A0_border);
        }

        private void FC_numeric_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            HandleNumOfSensorChange();
        }

        private void HandleNumOfSensorChange()
        {
            // The null check covers ValueChanged firing inside InitializeComponent before
            // FC_numeric is assigned; an empty Value is skipped, so the previous sensor count
            // stays in place.
            if (FC_numeric != null && FC_numeric.Value.HasValue)
            {
                UpdateNumOfSensors(FC_numeric.Value.Value);
            }
        }
    }
}
