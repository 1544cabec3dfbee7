using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace NORNEZO.Converters;

/// <summary>
/// Конвертер для преобразования флагового числового значения регистра r8 (или `buf_adapt_alarm` для MSTX) в текст
/// </summary>
public class r8Converter : IValueConverter
{
    private const int OFF_Code = 0;

    // Метод преобразует значение так, как оно отображается в интерфейсе
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The (int) cast truncates the decimal. Zero and any non-decimal value, including null,
        // show the None text.
        return value switch
        {
            decimal val =>
                (int)val switch
                {
                    OFF_Code => Localization.LocalizationService.GetString("Common_None"),

                    var code =>
                        DecodeFlags(code)
                },
            _ => Localization.LocalizationService.GetString("Common_None")
        };
    }

    // Метод не требуется, так как значения этого регистра только для чтения
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    /// <summary>
    /// Only the low five bits are decoded, bit 0 as AL1 up to bit 4 as AL5; for example, 5 gives
    /// "AL1 AL3". Higher bits are ignored, so a value like 32 yields an empty string. Trim drops
    /// the trailing space.
    /// </summary>
    private static string DecodeFlags(int flags)
    {
        var result = new StringBuilder();
        if ((flags & 1) != 0) result.Append("AL1 ");
        if ((flags & 2) != 0) result.Append("AL2 ");
        if ((flags & 4) != 0) result.Append("AL3 ");
        if ((flags & 8) != 0) result.Append("AL4 ");
        if ((flags & 16) != 0) result.Append("AL5 ");
        return result.ToString().Trim();
    }
}
