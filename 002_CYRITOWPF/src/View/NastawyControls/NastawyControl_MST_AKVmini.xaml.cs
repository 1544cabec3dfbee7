/*
 * Sets up the settings panel for the MST_AKVmini device type on top of the shared NastawyControl
 * base. The constructor builds the XAML controls, tags the panel with its device type and
 * registers each named parameter row with the base class. It then runs the base default-value
 * setup, followed by the sensor-count handler. The row fields only exist once InitializeComponent
 * has run, so the registration in AddNumerics depends on that call coming first.
 */
using NORNEZO.Class;

namespace NORNEZO.View.NastawyControls;
public partial class NastawyControl_MST_AKVmini : NastawyControl
{
    public NastawyControl_MST_AKVmini() : base()
    {
        // InitializeComponent assigns the named row fields from the XAML, so it must run before
        // AddNumerics, which would otherwise receive null rows.
        InitializeComponent();
        // DeviceType is set before AddNumerics and SetDefaultValues, so any base logic those calls
        // run already sees this device type.
        DeviceType = EDeviceType.MST_AKVmini;
        AddNumerics();
        // SetDefaultValues runs only after every parameter row has been registered.
        SetDefaultValues();

        HandleNumOfSensorChange();
    }
    private void AddNumerics()
    {

        // Starting from an empty DecNumericList means each call to AddNumerics builds the
        // registration from scratch rather than on top of earlier entries.
        DecNumericList.Clear();

        // Every row passes the same false argument, and rows are registered in the order written,
        // so this top-to-bottom sequence is the order the base class receives them in.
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
        AddParameterRow(CC_ROW, false);
        AddParameterRow(HF_ROW, false);
        AddParameterRow(CB_ROW, false);
        AddParameterRow(A8_ROW, false);
        AddParameterRow(CI_ROW, false);
        AddParameterRow(AC_ROW, false);
        AddParameterRow(A0_ROW, false);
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
        AddParameterRow(Ad_ROW, false);
        AddParameterRow(bC_ROW, false);
        AddParameterRow(br_ROW, false);
        AddParameterRow(ti_ROW, false);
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

        // The q, t, u and y rows follow the same pattern and are registered after all of the rows
        // above.
        AddParameterRow(q0_ROW, false);
        AddParameterRow(q2_ROW, false);
        AddParameterRow(t0_ROW, false);
        AddParameterRow(t1_ROW, false);
        AddParameterRow(t2_ROW, false);
        AddParameterRow(t3_ROW, false);
        AddParameterRow(t4_ROW, false);
        AddParameterRow(t5_ROW, false);
        AddParameterRow(t6_ROW, false);
        AddParameterRow(t7_ROW, false);
        AddParameterRow(t8_ROW, false);
        AddParameterRow(t9_ROW, false);
        AddParameterRow(u0_ROW, false);
        AddParameterRow(u1_ROW, false);
        AddParameterRow(u2_ROW, false);
        AddParameterRow(u3_ROW, false);
        AddParameterRow(u4_ROW, false);
        AddParameterRow(u5_ROW, false);
        AddParameterRow(u6_ROW, false);
        AddParameterRow(u7_ROW, false);
        AddParameterRow(u8_ROW, false);
        AddParameterRow(u9_ROW, false);
        AddParameterRow(y0_ROW, false);
        AddParameterRow(y1_ROW, false);
        AddParameterRow(y2_ROW, false);
        AddParameterRow(y3_ROW, false);
        AddParameterRow(y4_ROW, false);
        AddParameterRow(y5_ROW, false);


        // Nothing is added back to SensorEnabledList here, so it is empty once AddNumerics
        // returns.
        SensorEnabledList.Clear();
    }
    private void HandleNumOfSensorChange()
    {
    }
}
