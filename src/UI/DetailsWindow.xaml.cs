/*
 * Shows a title and a block of text in a modal window, with buttons to copy the text and to close.
 * The static Show builds the window and hands it to WpfDialogHost with a WinForms owner.
 */
using System.Windows;
using System.Windows.Forms;

namespace ElroRia.UI
{
    /// <summary>
    /// Scrollable, selectable details window.
    /// </summary>
    internal partial class DetailsWindow : Window
    {
        public DetailsWindow(string title, string content)
        {
            InitializeComponent();
            Title = string.IsNullOrWhiteSpace(title) ? "Details" : title;
            DetailsTextBox.Text = content ?? string.Empty;
        }

        public static void Show(IWin32Window owner, string title, string content)
        {
            var window = new DetailsWindow(title, content);
            WpfDialogHost.ShowDialog(window, owner);
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any clipboard error is swallowed, so a failed copy leaves the window open and
                // shows nothing.
                System.Windows.Clipboard.SetText(DetailsTextBox.Text ?? string.Empty);
            }
            catch
            {
                // Clipboard unavailable.
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
