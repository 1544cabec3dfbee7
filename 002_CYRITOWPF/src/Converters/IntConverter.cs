using System;
using System.Globalization;
using System.Windows.Data;

namespace NORNEZO.Converters;

/// <summary>
/// Конвертер для отображения целых чисел. Он не выводит значения null.
/// </summary>
public class IntConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Если пришло null, всегда возвращаем null.
        // TargetNullValue в XAML обработает отображение.
        if (value == null)
        {
            return null;
        }
        return value.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var stringValue = value as string;

        // Если цель привязки - int?, то позволяем вводить null
        if (targetType == typeof(int?))
        {
            // For int?, an empty or unparsable entry becomes null. Parsing here uses the binding
            // culture.
            return int.TryParse(stringValue, NumberStyles.Integer, culture, out int result) ? result : (int?)null;
        }

        // Для обычного int, если поле пустое, возвращаем 0
        if (string.IsNullOrWhiteSpace(stringValue))
        {
            return 0;
        }
        // Plain int parsing uses the current culture, not the binding one. Bad or overflowing
        // input becomes 0 rather than a binding error.
        return int.TryParse(stringValue, out int intResult) ? intResult : 0;
    }
}
