/*
 * Builds two shared solid brushes once, when the class is first used; each is frozen, so it is
 * read-only and usable from any thread.
 */
using System.Windows.Media;

namespace NORNEZO.CustomWPFControls;

/// <summary>Brushes of the small tool windows (read through x:Static).</summary>
public static class AppThemeColors
{
    public static readonly Brush CalculatorRoot = Frozen(0xF5, 0xF5, 0xF5);

    public static readonly Brush CalculatorDisplay = Frozen(0xDD, 0xE6, 0xEE);

    private static Brush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
