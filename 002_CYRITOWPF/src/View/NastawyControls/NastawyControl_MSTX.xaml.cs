/*
 * Builds the MSTX settings panel: the constructor fills two combo rows with numeric choices,
 * registers the parameter rows, lays them out across seven containers, then applies defaults and
 * the sensor-count handler. DecNumericList is shared state: AddNumerics fills it and
 * ValidateForUpload looks up schedule entries in it by variable code. Upload validation runs the
 * base checks first, then requires the E1–E6 and i1–i6 schedules not to decrease.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MaterialDesignThemes.Wpf;
using NORNEZO.Class;
using NORNEZO.Class.Extension;
using NORNEZO.Localization;
using NORNEZO.Parameter;

namespace NORNEZO.View.NastawyControls;

/// <summary>
/// Control do wyświetlania nastaw MSTX
/// </summary>
public partial class NastawyControl_MSTX
{
    /// <summary>
    /// Inicjalizuje nową instancję klasy <see cref="NastawyControl_MSTX"/>.
    /// </summary>
    public NastawyControl_MSTX()
    {
        this.InitializeComponent();

        DeviceType = EDeviceType.MSTX;

        // Adds 95 options, 5 through 99, each with the integer as Tag and its text as Content.
        for (int i = 5; i <= 99; i++)
        {
            x0A_ROW.ComboBoxItems.Add(new ParameterOption
            {
                Tag = i,
                Content = i.ToString()
            });
        }

        // Adds 98 options, 2 through 99, shown as REV2 to REV99 while Tag keeps the plain integer.
        for (int i = 2; i <= 99; i++)
        {
            x0b_ROW.ComboBoxItems.Add(new ParameterOption
            {
                Tag = i, Content = $"REV{i}"
            });
        }

        AddNumerics();
        ConfigureDynamicParameterLayout(
            (Grid)Nastawy1_lp.Child,
            (Grid)Nastawy2_lp.Child,
            (Grid)Nastawy3_lp.Child,
            Nastawy4_lp,
            Nastawy5_lp,
            Nastawy6_lp,
            Nastawy7_lp);

        SetDefaultValues();
        HandleNumOfSensorChange();
    }

    /// <summary>
    /// Konfiguruje pola numeryczne dla nastaw MSTX
    /// </summary>
    private void AddNumerics()
    {
        // Clearing first means the list holds only the rows registered in this call.
        DecNumericList.Clear();
        
        AddParameterRow(LC_ROW);
        AddParameterRow(AF_ROW);
        AddParameterRow(AH_ROW);
        AddParameterRow(Hi_ROW);
        AddParameterRow(HE_ROW);
        AddParameterRow(FA_ROW);
        AddParameterRow(Fi_ROW);
        AddParameterRow(CE_ROW);
        AddParameterRow(FC_ROW);
        AddParameterRow(CA_ROW);
        AddParameterRow(Ei_ROW);
        AddParameterRow(FE_ROW);
        AddParameterRow(EC_ROW);
        AddParameterRow(EF_ROW);
        AddParameterRow(EH_ROW);
        AddParameterRow(HH_ROW);
        AddParameterRow(EE_ROW);
        AddParameterRow(HA_ROW);
        AddParameterRow(CC_ROW);
        AddParameterRow(HF_ROW);
        AddParameterRow(CB_ROW);
        AddParameterRow(A8_ROW);
        AddParameterRow(CI_ROW);
        AddParameterRow(AC_ROW);
        AddParameterRow(A0_ROW);
        AddParameterRow(x8A_ROW);
        AddParameterRow(x88_ROW);
        AddParameterRow(x8C_ROW);
        AddParameterRow(x80_ROW);
        AddParameterRow(x8E_ROW);
        AddParameterRow(x8F_ROW);
        AddParameterRow(tc_ROW);
        AddParameterRow(tn_ROW);
        AddParameterRow(F0_ROW);
        AddParameterRow(A1_ROW);
        AddParameterRow(A2_ROW);
        AddParameterRow(A3_ROW);
        AddParameterRow(o1_ROW);
        AddParameterRow(o2_ROW);
        AddParameterRow(o3_ROW);
        AddParameterRow(n1_ROW);
        AddParameterRow(n2_ROW);
        AddParameterRow(n3_ROW);
        AddParameterRow(n4_ROW);
        AddParameterRow(x5t_ROW);
        AddParameterRow(Ad_ROW);
        AddParameterRow(bC_ROW);
        AddParameterRow(br_ROW);
        AddParameterRow(ti_ROW);
        AddParameterRow(x8L_ROW);
        AddParameterRow(E1_ROW);
        AddParameterRow(E2_ROW);
        AddParameterRow(E3_ROW);
        AddParameterRow(E4_ROW);
        AddParameterRow(E5_ROW);
        AddParameterRow(E6_ROW);
        AddParameterRow(H1_ROW);
        AddParameterRow(H2_ROW);
        AddParameterRow(i1_ROW);
        AddParameterRow(i2_ROW);
        AddParameterRow(i3_ROW);
        AddParameterRow(i4_ROW);
        AddParameterRow(i5_ROW);
        AddParameterRow(i6_ROW);
        AddParameterRow(x8n_ROW);
        AddParameterRow(x8i_ROW);
        AddParameterRow(P0_ROW);
        AddParameterRow(P1_ROW);
        AddParameterRow(P2_ROW);
        AddParameterRow(P3_ROW);
        AddParameterRow(P4_ROW);
        AddParameterRow(P5_ROW);
        AddParameterRow(P6_ROW);
        AddParameterRow(P7_ROW);
        AddParameterRow(P8_ROW);
        AddParameterRow(P9_ROW);
        AddParameterRow(x8r_ROW);
        // rE and the two combo rows filled in the constructor, x0A and x0b, are the only rows
        // registered with the second argument set to true.
        AddParameterRow(rE_ROW, true);  
        AddParameterRow(x0A_ROW, true);
        AddParameterRow(x0b_ROW, true);
        AddParameterRow(x8t_ROW);
        AddParameterRow(x8u_ROW);
        AddParameterRow(x8b_ROW);
        AddParameterRow(x8y_ROW);
        AddParameterRow(rt_ROW);
        AddParameterRow(Et_ROW);
        AddParameterRow(Ed_ROW);
        
        AddParameterRow(nt_ROW);
        // nt starts unchecked and is marked as a service parameter.
        nt_ROW.PARAM_DecimalUpDown.SetCurrentValue(DecNumericExtension.IsCheckedProperty, false);
        nt_ROW.PARAM_DecimalUpDown.SetServiceParameter(true);
        
        // Leaves no sensor-dependent fields, matching the empty HandleNumOfSensorChange.
        SensorEnabledList.Clear();
    }

    /// <summary>
    /// Obsługuje zmianę liczby czujników
    /// </summary>
    private void HandleNumOfSensorChange()
    {
        // No special handling needed for MSTX currently
    }

    /// <summary>
    /// Sprawdza, czy nastawy są poprawne i mogą zostać wysłane do urządzenia
    /// Sprawdzamy też, czy kolejne wartości harmonogramów E i i nie maleją.
    /// </summary>
    public override void ValidateForUpload()
    {
        // Base checks run first, so their exceptions surface before the schedule check.
        base.ValidateForUpload();

        string[] prefixes = { "E", "i" };

        foreach (var prefix in prefixes)
        {
            // A group is checked only when some checked code is the prefix plus one digit, such as
            // E3 or i1; Et, Ed, EE or EC do not count.
            var anySelected = DecNumericList.Any(c =>
                c.GetVariableCode().StartsWith(prefix, StringComparison.Ordinal) &&
                c.GetVariableCode().Length == 2 &&
                char.IsDigit(c.GetVariableCode()[1]) &&
                c.IsChecked());

            if (!anySelected)
                continue;

            // The -1 start acts as the lowest bound for the first set value in the group.
            decimal prevValue = -1;
            string prevVariable = null;

            for (int i = 1; i <= 6; i++)
            {
                var variable = prefix + i.ToString();
                // Single requires exactly one entry per code, E1 to E6 and i1 to i6, and throws if
                // one is missing or repeated.
                var currVal = DecNumericList.Single(c => c.GetVariableCode() == variable).Value;

                // Unset entries (null or -1) are skipped without resetting the previous value. For
                // example, with E1=10, E2=-1 and E3=5, E3 is compared with E1 and the check throws
                // naming E3 and E1.
                if (currVal == null || currVal == -1)
                    continue;

                // Only a strict decrease fails, so equal consecutive values are accepted.
                if (currVal < prevValue)
                {
                    throw new InvalidOperationException(
                        LocalizationService.Format("MSTX_ScheduleOrderFormat", variable, prevVariable));
                }

                // currVal cannot be null here because null was skipped above, so the cast always
                // has a value.
                prevValue = (decimal)currVal;
                prevVariable = variable;
            }
        }
    }
}
