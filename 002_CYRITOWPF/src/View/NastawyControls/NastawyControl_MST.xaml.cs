/*
 * Builds the settings panel for the MST and MST_5_6 device variants and rejects any other device
 * type. The constructor loads the XAML, records the device type, changes one default for MST_5_6,
 * then registers the parameter rows, lays them out across six grids, applies default values and
 * runs the sensor-count handler. The MST_5_6 default change must come before SetDefaultValues so
 * that it takes effect.
 */
using System;
using System.Windows.Controls;
using NORNEZO.Class;
using NORNEZO.Parameter;

namespace NORNEZO.View.NastawyControls
{
    /// <summary>
    /// NastawyControl_MST
    /// </summary>
    public partial class NastawyControl_MST : NastawyControl
    {
        public NastawyControl_MST() : this(EDeviceType.MST)
        {
        }

        internal NastawyControl_MST(EDeviceType deviceType)
        {
            // Any other EDeviceType throws here, before InitializeComponent, so no controls are
            // created.
            if (deviceType != EDeviceType.MST && deviceType != EDeviceType.MST_5_6)
            {
                throw new ArgumentOutOfRangeException(nameof(deviceType));
            }

            InitializeComponent();
            DeviceType = deviceType;

            if (deviceType == EDeviceType.MST_5_6)
            {
                // This is set before the defaults are applied below, so an MST_5_6 panel starts
                // this row at 1.
                x8n_ROW.DefaultValue = 1m;
            }

            AddNumerics();
            // The first three grids come from the Child of each named element, so a child that is
            // not a Grid throws InvalidCastException.
            ConfigureDynamicParameterLayout(new Grid[]
            {
                (Grid)Nastawy1_lp.Child,
                (Grid)Nastawy2_lp.Child,
                (Grid)Nastawy3_lp.Child,
                Nastawy4_lp,
                Nastawy5_lp,
                Nastawy6_lp
            });
            SetDefaultValues();
            HandleNumOfSensorChange();
        }

        private void AddNumerics()
        {
            // The list is cleared first, so calling this again does not register the rows twice.
            DecNumericList.Clear();

            ParameterRowControl[] rows =
            {
                LC_ROW, AF_ROW, AH_ROW, Hi_ROW, HE_ROW, FA_ROW, Fi_ROW, CE_ROW, FC_ROW, CA_ROW, Ei_ROW, FE_ROW,
                EC_ROW, EF_ROW, EH_ROW, HH_ROW, EE_ROW, HA_ROW, CC_ROW, HF_ROW, CB_ROW, A8_ROW, CI_ROW, AC_ROW,
                A0_ROW, x8A_ROW, x88_ROW, x8C_ROW, x80_ROW, x8E_ROW, x8F_ROW, tc_ROW, tn_ROW, F0_ROW, A1_ROW, A2_ROW,
                A3_ROW, o1_ROW, o2_ROW, o3_ROW, n1_ROW, n2_ROW, n3_ROW, n4_ROW, x5t_ROW, Ad_ROW, bC_ROW, br_ROW,
                ti_ROW, x8L_ROW, E1_ROW, E2_ROW, E3_ROW, E4_ROW, E5_ROW, E6_ROW, H1_ROW, H2_ROW, i1_ROW, i2_ROW,
                i3_ROW, i4_ROW, i5_ROW, i6_ROW, x8n_ROW, x8t_ROW, x8i_ROW, rt_ROW, Ed_ROW
            };

            foreach (ParameterRowControl row in rows)
            {
                AddParameterRow(row, false);
            }

            SensorEnabledList.Clear();
        }

        private void HandleNumOfSensorChange()
        {
        }
    }
}
