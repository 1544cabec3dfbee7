using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORNEZO.Class;
using static NORNEZO.Class.Static.Palette;

namespace NORNEZO.View
{
    /// <summary>
    /// Normalized outcome of a parameter read operation.
    /// Severity drives banner color; Message is the
    /// user-facing summary.
    /// </summary>
    internal sealed record ParameterReadOutcome(
        ReadStatusSeverity Severity,
        string Message);

    /// <summary>
    /// Reusable status line shown above a device's
    /// nastawy after a parameter read: green for Success,
    /// orange for Warning, red for everything else.
    /// </summary>
    public partial class ReadStatusBanner : UserControl
    {
        internal ParameterReadOutcome Outcome { get; private set; }

        public ReadStatusBanner()
        {
            InitializeComponent();
        }

        internal void Show(ParameterReadOutcome outcome)
        {
            Outcome = outcome;

            // Any severity other than Success or Warning falls to the red pair. Each tuple is
            // (background, foreground and border).
            var (bg, fg) = outcome.Severity switch
            {
                ReadStatusSeverity.Success =>
                    ("#E8F5E9", "#1B5E20"),
                ReadStatusSeverity.Warning =>
                    ("#FFF3E0", "#B45309"),
                _ =>
                    ("#FFEBEE", "#B71C1C"),
            };

            StatusBorder.Background = (Brush)(new BrushConverter().ConvertFromString(bg))!;
            StatusBorder.BorderBrush = (Brush)(new BrushConverter().ConvertFromString(fg))!;
            // The message and dismiss button reuse the border brush, so text and outline always
            // share the severity's dark shade.
            StatusMessage.Foreground = StatusBorder.BorderBrush;
            DismissButton.Foreground = StatusBorder.BorderBrush;

            StatusMessage.Text = outcome.Message;
            Visibility = Visibility.Visible;
        }

        internal void Dismiss()
        {
            // Outcome becomes null here despite its non-nullable type, so code reading it after a
            // dismiss gets null.
            Outcome = default!;
            Visibility = Visibility.Collapsed;
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e) => Dismiss();
    }
}
