/*
 * Maps an EDeviceType value to a fixed display name for a WPF binding, and passes any other value
 * through unchanged. It is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using NORNEZO.Class;

namespace NORNEZO.Converters;

// Конвертер для отображения имени устройства из кода
public class DeviceTypeToNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is EDeviceType deviceType)
        {
            // Any member not listed here shows as "Unknown" rather than its enum name.
            return deviceType switch
            {
                EDeviceType.MRT_6         => "MRT-6",
                EDeviceType.MRT_12        => "MRT-12",
                EDeviceType.MRT_MARTA     => "MRT_MARTA",
                EDeviceType.MST           => "MST",
                EDeviceType.MST_5_6       => "MST_5_6",
                EDeviceType.MST_MARTA     => "MST_MARTA",
                EDeviceType.MST_AKVmini   => "MST_&_AKVmini",
                EDeviceType.AKVmini       => "AKVmini",
                EDeviceType.MSTX          => "MSTX",
                EDeviceType.MSTX_MARTA    => "MSTX_MARTA",
                EDeviceType.NFC           => "NFC",
                _                         => "Unknown"
            };
        }
        // A non-EDeviceType value, including null, is returned as is, so the binding shows its
        // default text for it.
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
