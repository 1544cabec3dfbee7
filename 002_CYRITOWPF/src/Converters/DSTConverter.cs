using System;
using System.Globalization;
using System.Windows.Data;

namespace NORNEZO.Converters;

/// <summary>
/// Конвертер для преобразования кода режима летнего/зимнего времени в текст.
/// </summary>
public class DSTConverter : IValueConverter
{
    // Метод преобразует значение так, как оно отображается в интерфейсе и записывается в файл
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a decimal is mapped to a mode name. The (int) cast truncates, so 1.9 shows as
        // daylight time. Any other type is shown through ToString, and only null gets the error
        // text.
        return value switch
        {
            decimal val =>
                (int)val switch
                {
                    0 => Localization.LocalizationService.GetString("DateTime_StandardTime"),
                    1 => Localization.LocalizationService.GetString("DateTime_DaylightSavingTime"),
                    var unknown => Localization.LocalizationService.Format("DateTime_UnknownTimeModeFormat", unknown)
                },
            var other => other?.ToString() ?? Localization.LocalizationService.GetString("DateTime_TimeModeError")
        };
    }

    // Метод не нужен, т.к. даты в интерфейсе не редактируются
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
