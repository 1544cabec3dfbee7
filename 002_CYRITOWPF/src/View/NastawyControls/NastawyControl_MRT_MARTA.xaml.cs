/*
 * Settings panel for the MRT_MARTA device type. The constructor loads the XAML and sets the device
 * type. It then registers the numeric inputs and two borders with inherited lists, applies
 * defaults, and passes the FC_numeric value to UpdateNumOfSensors. The same call repeats whenever
 * FC_numeric changes.
 */
namespace NORNEZO.View.NastawyControls
{
    public partial class NastawyControl_MRT_MARTA : NastawyControl
    {
        public NastawyControl_MRT_MARTA()
        {
            InitializeComponent();
            DeviceType = Class.EDeviceType.MRT_MARTA;

            AddNumerics();
            SetDefaultValues();

            // Pushes the current FC value once at construction, after defaults are set, instead of
            // waiting for a change event.
            HandleNumOfSensorChange();
        }

        private void AddNumerics()
        {
            // Clearing first means a repeated call leaves exactly these entries, with no
            // duplicates.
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
            AddNumericControl(CI_numeric);

            // Only the CA and CI borders go here, matching the CA_numeric and CI_numeric entries
            // above.
            SensorEnabledList.Clear();
            SensorEnabledList.Add(CA_border);
            SensorEnabledList.Add(CI_border);
        }

        private void FC_numeric_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            HandleNumOfSensorChange();
        }

        private void HandleNumOfSensorChange()
        {
            // FC_numeric may still be null if the event fires while InitializeComponent builds the
            // tree, and an empty value is skipped.
            if (FC_numeric != null && FC_numeric.Value.HasValue) { UpdateNumOfSensors(FC_numeric.Value!.Value); }
        }
    }
}
