using System;
using System.Globalization;
using System.Windows.Data;

namespace NORNEZO.Converters;

/// <summary>
/// Shows the AKV opening read back from the controller (r6) in the DO AKV form; nothing while no value is read.
/// </summary>
public class DoAkvStateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is int opening
            ? Localization.LocalizationService.Format("Output_DOAKVStateFormat", opening)
            : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
