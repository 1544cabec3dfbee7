/*
 * Shows the given message and asks the user to continue or cancel; ShowDialog returns true for
 * Continue and false for Cancel.
 */
using System.Windows;

namespace NORNEZO.Form
{
    public partial class DeviceModelMismatchForm : Window
    {
        public DeviceModelMismatchForm(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
            Loaded += (_, _) => CancelButton.Focus();
        }

        private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
