using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace NORNEZO.Converters;

// Конвертер для вставки мягких переносов (Zero-Width Space) в текст для
// отображения в пользовательском интерфейсе    
public class SoftHyphenConverter : IValueConverter
{
    private const char ZeroWidthSpace = '\u200B';   // Невидимый символ, позволяет переносить строку
    private const int DEFAULT_LENGTH = 12;          // Длина блока без переноса

    // Метод преобразует значение так, как оно отображается в интерфейсе
    // Неразрывная последовательность длиннее DEFAULT_LENGTH переносится
    // после каждой серии из DEFAULT_LENGTH символов без разрыва
    // Строки короче блока без переноса отображаются без изменений
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null)
        {
            return null;
        }

        var input = value.ToString()!;
        var maxLength = DEFAULT_LENGTH;

        // ConverterParameter overrides the block length. A missing or non-numeric parameter keeps
        // 12, and zero or a negative number turns wrapping off below.
        if (parameter != null && int.TryParse(parameter.ToString(), out int parsedLength))
        {
            maxLength = parsedLength;
        }

        // Если длина меньше или равна 0, возвращаем строку без изменений
        if (maxLength <= 0)
        {
            return input;
        }

        // The pattern matches runs of at least maxLength non-whitespace characters. With 12 it is
        // \S{12,}, so text that already has spaces is only split inside its long words.
        var pattern = $@"\S{{{maxLength},}}";

        // Функция замены заменяет совпадения с паттерном, разбивая длинные последовательности символов
        // на части длиной maxLength, с добавлением невидимого символа для использования в качестве точки разрыва
        return Regex.Replace(input, pattern, delegate (Match m)
        {
            var matchedText = m.Value;
            var result = new StringBuilder();
            for (var i = 0; i < matchedText.Length; i += maxLength)
            {
                // No break is added after the last block. A run of exactly 12 stays unchanged, 24
                // becomes 12 + break + 12, and 30 becomes 12, 12 and 6.
                if (i + maxLength < matchedText.Length)
                {
                    result.Append(matchedText.Substring(i, maxLength))
                        .Append(ZeroWidthSpace);
                }
                else
                {
                    result.Append(matchedText[i..]);
                }
            }

            return result.ToString();
        });
    }

    // Метод не требуется, так как данный конвертер не используется для перевода
    // значений из графического интерфейса в файлы
    [SuppressMessage("ReSharper", "TailRecursiveCall")]
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
