/*
 * Turns device status values into display text for a WPF binding. Convert switches on the runtime
 * type of the bound value: plain enums map case by case to localized or fixed strings, and flag
 * enums go to ConvertFlagsEnum, which lists every set flag as a comma-separated string. Any other
 * type, including null, ends up as "N/A". ConvertBack returns Binding.DoNothing, so the binding
 * only ever flows from source to screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using static NORNEZO.Communication.Results.DEV_STATUS;

namespace NORNEZO.Converters;

/// <summary>
/// Конвертер для отображения статуса устройства в человекочитаемом виде.
/// Обрабатывает как обычные enum, так и флаговые enum'ы.
/// </summary>
public class DeviceStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The switch has no default branch, so this value is what comes back for null or for any
        // type not matched below.
        string result = "N/A"; // Значение по умолчанию

        switch (value)
        {
            // --- Обычные Enum ---
            case WorkingMode mode:
                // A member not listed here falls back to ToString, so an undefined numeric value
                // shows as its digits rather than "N/A".
                result = mode switch
                {
                    WorkingMode.NONE    => Localization.LocalizationService.GetString("Status_NoneCode"),
                    WorkingMode.COOLING => Localization.LocalizationService.GetString("Status_CoolingCode"),
                    WorkingMode.HEATING => Localization.LocalizationService.GetString("Status_HeatingCode"),
                    WorkingMode.STOP    => Localization.LocalizationService.GetString("Status_StopCode"),
                    _                   => mode.ToString()
                };
                break;

            case CoolingPhase phase:
                result = phase switch
                {
                    CoolingPhase.COOLING  => Localization.LocalizationService.GetString("Status_CoolingPhaseCode"),
                    CoolingPhase.DEFROST  => Localization.LocalizationService.GetString("Status_DefrostCode"),
                    CoolingPhase.DRIPPING => Localization.LocalizationService.GetString("Status_DripCode"),
                    _                     => phase.ToString()
                };
                break;

            // --- Флаговые Enum'ы ---
            // NONE = 0 - всегда выводится только слово None
            // остальные значения выводятся списком только те, которые есть в байте статуса
            case AlarmReg alarms:
                // The AKV label is a literal string, not a localization key, so it does not change
                // with the UI language.
                result = ConvertFlagsEnum(alarms, AlarmReg.None, f => f switch
                {
                    AlarmReg.A1  => Localization.LocalizationService.GetString("Status_SensorA1"),
                    AlarmReg.A3  => Localization.LocalizationService.GetString("Status_SensorA3"),
                    AlarmReg.AKV => "Modbus_AKV(C4)",
                    _            => f.ToString()
                });
                break;

            case DO_Reg doRegs:
                result = ConvertFlagsEnum(doRegs, DO_Reg.None, f => f switch
                {
                    DO_Reg.DO1  => "DO1",
                    DO_Reg.DO2  => "DO2",
                    DO_Reg.DO3  => "DO3",
                    DO_Reg.DO4  => "DO4",
                    DO_Reg.DO5  => "DO5",
                    DO_Reg.DO6  => "DO6",
                    DO_Reg.DO7  => "DO7",
                    _ => f.ToString()
                });
                break;

            case DI_Reg diRegs:
                // Only DI1 gets an explicit label; any other set flag falls back to its enum
                // member name.
                result = ConvertFlagsEnum(diRegs, DI_Reg.None, f => f == DI_Reg.DI1 ? "DI1" : f.ToString());
                break;

            case TemperatureSensorFault faults:
                result = ConvertFlagsEnum(faults, TemperatureSensorFault.None, f => f switch
                {
                    TemperatureSensorFault.C1 => "C1",
                    TemperatureSensorFault.C2 => "C2",
                    TemperatureSensorFault.C3 => "C3",
                    _ => f.ToString()
                });
                break;

            // --- Остальные Enum'ы ---
            
            case DeviceResetCause cause:
                // Each label puts the numeric code in parentheses before the name, so the raw
                // value stays visible next to its meaning.
                result = cause switch
                {
                    DeviceResetCause.UNKNOWN                  => "(0)UNKNOWN",
                    DeviceResetCause.LOW_POWER_RESET          => "(1)LOW_POWER_RESET",
                    DeviceResetCause.WINDOW_WATCHDOG_RESET    => "(2)WINDOW_WATCHDOG_RESET",
                    DeviceResetCause.INDEPENDENT_WATCHDOG_RESET => "(3)INDEPENDENT_WATCHDOG_RESET",
                    DeviceResetCause.SOFTWARE_RESET           => "(4)SOFTWARE_RESET",
                    DeviceResetCause.POWER_ON_POWER_DOWN_RESET => "(5)POWER_ON_POWER_DOWN_RESET",
                    DeviceResetCause.EXTERNAL_RESET_PIN_RESET => "(6)EXTERNAL_RESET_PIN_RESET",
                    _ => cause.ToString()
                };
                break;
        }

        return result;
    }

    /// <summary>
    /// Универсальный вспомогательный метод для превращения флагового enum'а в строку.
    /// </summary>
    /// <param name="value">Значение enum'а (например, байт статуса).</param>
    /// <param name="noneValue">Значение для NONE (обычно 0).</param>
    /// <param name="nameSelector">Функция, которая возвращает строковое имя для каждого флага.</param>
    /// <returns>Строка, содержащая все активные флаги.</returns>
    private static string ConvertFlagsEnum<T>(T value, T noneValue, Func<T, string> nameSelector) where T : Enum
    {
        // This check has to come before the flag scan, because HasFlag with a zero value is true
        // for every input, and the result here is the localized word rather than a list.
        if (EqualityComparer<T>.Default.Equals(value, noneValue))
        {
            return Localization.LocalizationService.GetString("Common_None");
        }

        // Every declared member other than noneValue is kept when all of its bits are set in
        // value. For example, a value with the DO1 and DO3 bits set gives "DO1, DO3". A member
        // made of several bits is also listed once all its bits are present. Bits with no declared
        // member are dropped, so a value with only such bits gives an empty string.
        var activeFlags = Enum.GetValues(typeof(T))
            .Cast<T>()
            .Where(f => !EqualityComparer<T>.Default.Equals(f, noneValue) && value.HasFlag(f))
            .Select(nameSelector);

        return string.Join(", ", activeFlags);
    }


    /// <summary>
    /// Status text is display-only, so nothing is written back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Обратное преобразование не требуется для текстовых полей
        return Binding.DoNothing;
    }
}
