/*
 * Sets up the settings control for the MST_MARTA device type from rows declared in its XAML. The
 * constructor loads the markup, sets the device type, registers each parameter row through the
 * inherited AddParameterRow, then applies default values and runs the sensor-count hook.
 * AddNumerics clears the inherited DecNumericList before registering and clears SensorEnabledList
 * afterwards. Every row is registered with the same false flag.
 */
using System.Windows;
using System.Windows.Controls;
using NORNEZO.Class;

namespace NORNEZO.View.NastawyControls {
    /// <summary>
    /// Interaction logic for NastawyControl_MST_MARTA.xaml
    /// </summary>
    public partial class NastawyControl_MST_MARTA : NastawyControl {
        /// <summary>
        /// AddNumerics runs before SetDefaultValues and HandleNumOfSensorChange, so those later
        /// calls see the freshly registered rows and not an empty list.
        /// </summary>
        public NastawyControl_MST_MARTA() {
            InitializeComponent();
            DeviceType = EDeviceType.MST_MARTA;
            AddNumerics();
            SetDefaultValues();
            HandleNumOfSensorChange();
        }

        private void AddNumerics() {
            // Starting from an empty list keeps a repeated call from registering the same rows
            // twice.
            DecNumericList.Clear();
            // Each argument is a named row element from the XAML, and the rows are registered in
            // the order listed here.
            AddParameterRow(LC_ROW, false);
            AddParameterRow(AF_ROW, false);
            AddParameterRow(AH_ROW, false);
            AddParameterRow(Hi_ROW, false);
            AddParameterRow(HE_ROW, false);
            AddParameterRow(FA_ROW, false);
            AddParameterRow(Fi_ROW, false);
            AddParameterRow(CE_ROW, false);
            AddParameterRow(FC_ROW, false);
            AddParameterRow(CA_ROW, false);
            AddParameterRow(Ei_ROW, false);
            AddParameterRow(FE_ROW, false);
            AddParameterRow(EC_ROW, false);
            AddParameterRow(EF_ROW, false);
            AddParameterRow(EH_ROW, false);
            AddParameterRow(HH_ROW, false);
            AddParameterRow(EE_ROW, false);
            AddParameterRow(HA_ROW, false);
            AddParameterRow(HF_ROW, false);
            AddParameterRow(CI_ROW, false);
            AddParameterRow(x8A_ROW, false);
            AddParameterRow(x88_ROW, false);
            AddParameterRow(x8C_ROW, false);
            AddParameterRow(x80_ROW, false);
            AddParameterRow(x8E_ROW, false);
            AddParameterRow(x8F_ROW, false);
            AddParameterRow(tc_ROW, false);
            AddParameterRow(tn_ROW, false);
            AddParameterRow(F0_ROW, false);
            AddParameterRow(A1_ROW, false);
            AddParameterRow(A2_ROW, false);
            AddParameterRow(A3_ROW, false);
            AddParameterRow(o1_ROW, false);
            AddParameterRow(o2_ROW, false);
            AddParameterRow(o3_ROW, false);
            AddParameterRow(n1_ROW, false);
            AddParameterRow(n2_ROW, false);
            AddParameterRow(n3_ROW, false);
            AddParameterRow(n4_ROW, false);
            AddParameterRow(x5t_ROW, false);
            AddParameterRow(bC_ROW, false);
            AddParameterRow(x8L_ROW, false);
            AddParameterRow(E1_ROW, false);
            AddParameterRow(E2_ROW, false);
            AddParameterRow(E3_ROW, false);
            AddParameterRow(E4_ROW, false);
            AddParameterRow(E5_ROW, false);
            AddParameterRow(E6_ROW, false);
            AddParameterRow(H1_ROW, false);
            AddParameterRow(H2_ROW, false);
            AddParameterRow(i1_ROW, false);
            AddParameterRow(i2_ROW, false);
            AddParameterRow(i3_ROW, false);
            AddParameterRow(i4_ROW, false);
            AddParameterRow(i5_ROW, false);
            AddParameterRow(i6_ROW, false);
            AddParameterRow(x8n_ROW, false);
            AddParameterRow(x8t_ROW, false);
            AddParameterRow(x8i_ROW, false);
            AddParameterRow(rt_ROW, false);
            AddParameterRow(Ed_ROW, false);
            // This control registers no per-sensor toggles, so the inherited list is left empty.
            SensorEnabledList.Clear();
        }

        /// <summary>
        /// The body is empty, so the constructor's call changes nothing for this device type.
        /// </summary>
        private void HandleNumOfSensorChange()
        { }
    }
}
