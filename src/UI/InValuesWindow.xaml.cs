/*
 * Modal WPF dialog that collects one non-blank, trimmed text entry into Values; OK closes it with
 * a true result only after that check passes, and Cancel closes it with false.
 */
using System.Windows;

namespace ElroRia.UI
{
    internal partial class InValuesWindow : Window
    {
        public string Values { get; private set; }

        public InValuesWindow()
        {
            InitializeComponent();
            Loaded += (_, __) =>
            {
                ValuesTextBox.Focus();
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Values is set before the check, so a rejected entry leaves it empty.
            Values = ValuesTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Values))
            {
                ConfirmationDialogWindow.ShowMessage(this, "IN Values", "Please enter at least one value.", "OK");
                return;
            }

            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
