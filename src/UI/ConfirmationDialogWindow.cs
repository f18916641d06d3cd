using System.Windows;
using System.Windows.Controls;
using WinFormsIWin32Window = System.Windows.Forms.IWin32Window;

namespace ElroRia.UI
{
    /// <summary>
    /// Themed yes/no dialog (or a single-button notice) showing a bordered message box.
    /// Opened via WpfDialogHost so owner handling matches the rest of the app.
    /// </summary>
    internal partial class ConfirmationDialogWindow : Window
    {
        /// <summary>
        /// Set only by the button handlers; stays false when the dialog is closed from the title
        /// bar, so that path counts as a refusal.
        /// </summary>
        private bool _confirmed;

        public ConfirmationDialogWindow(string title, string message, string confirmText, string cancelText)
        {
            InitializeComponent();
            Title = string.IsNullOrWhiteSpace(title) ? "Confirm" : title;
            MessageTextBlock.Text = message ?? string.Empty;
            ConfirmButton.Content = string.IsNullOrWhiteSpace(confirmText) ? "Continue" : confirmText;

            // Null means a single-button notice, while an empty or blank cancelText still shows
            // the button, labelled "Cancel".
            if (cancelText == null)
            {
                // Single-button notice.
                CancelButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                CancelButton.Content = string.IsNullOrWhiteSpace(cancelText) ? "Cancel" : cancelText;
            }
        }

        /// <summary>Shows the dialog and returns true when the user confirms.</summary>
        public static bool Show(WinFormsIWin32Window owner, string title, string message, string confirmText, string cancelText)
        {
            ConfirmationDialogWindow window = new ConfirmationDialogWindow(title, message, confirmText, cancelText);
            // Both checks must pass: a true dialog result alone is not taken as confirmation
            // unless the confirm handler also ran.
            return WpfDialogHost.ShowDialog(window, owner) == true && window._confirmed;
        }

        /// <summary>WPF-owner convenience overload.</summary>
        public static bool Show(Window owner, string title, string message, string confirmText, string cancelText)
        {
            return Show(WpfDialogHost.AsWin32Owner(owner), title, message, confirmText, cancelText);
        }

        /// <summary>Shows a single-button notice and waits for the user to dismiss it.</summary>
        public static void ShowMessage(WinFormsIWin32Window owner, string title, string message, string buttonText = "OK")
        {
            // Passing null for cancelText is what hides the second button.
            ConfirmationDialogWindow window = new ConfirmationDialogWindow(title, message, buttonText, null);
            // The result is ignored; a notice only waits to be dismissed.
            WpfDialogHost.ShowDialog(window, owner);
        }

        /// <summary>WPF-owner convenience overload.</summary>
        public static void ShowMessage(Window owner, string title, string message, string buttonText = "OK")
        {
            ShowMessage(WpfDialogHost.AsWin32Owner(owner), title, message, buttonText);
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            _confirmed = true;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _confirmed = false;
            DialogResult = false;
        }
    }
}
