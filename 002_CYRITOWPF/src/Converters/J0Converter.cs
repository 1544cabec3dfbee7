using System;
using System.Globalization;
using System.Windows.Data;

namespace NORNEZO.Converters;

// Конвертер для преобразования числового значения регистра J0 в текст
public class J0Converter : IValueConverter
{
    // Метод преобразует значение так, как оно отображается в интерфейсе и записывается в файл
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only an exact decimal 0 to 4 gets a name. A fractional value such as 2.5 matches no arm
        // and shows "(2.5)UNKNOWN".
        return value switch
        {
            decimal val =>
                val switch
                {
                    0 => "(0)NONE",
                    1 => "(1)NORMAL",
                    2 => "(2)DEFROST",
                    3 => "(3)OIL_RECOVERY",
                    4 => "(4)STOP",
                    _ => $"({val})UNKNOWN"
                },
            _ => $"({value})UNKNOWN"
        };
    }

    // Метод преобразует значения, выбранные в интерфейсе, в числовые значения регистров
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This is the inverse of Convert for the five labels. Any other input, including null or
        // an UNKNOWN label, writes 0, the NONE code.
        return (value as string) switch
        {
            "(0)NONE" => (decimal)0,
            "(1)NORMAL" => (decimal)1,
            "(2)DEFROST" => (decimal)2,
            "(3)OIL_RECOVERY" => (decimal)3,
            "(4)STOP" => (decimal)4,
            _ => (decimal)0
        };
    }
}
