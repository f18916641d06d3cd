/*
 * Takes a pasted connection string and parses it with ConnectionStringImporter. OK either shows
 * the parse error inline and keeps the window open, or stores the parsed result in Result and
 * closes with true.
 */
using System.Windows;
using ElroRia.Services;

namespace ElroRia.UI
{
    /// <summary>
    /// Pasted connection string input window.
    /// </summary>
    internal partial class LoadConnectionStringWindow : Window
    {
        /// <summary>Populated on OK; null otherwise.</summary>
        public ConnectionStringImportResult Result { get; private set; }

        public LoadConnectionStringWindow()
        {
            InitializeComponent();
            Loaded += (_, __) => ConnectionStringTextBox.Focus();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectionStringImportResult parsed;
            string error;

            // On failure the importer's message is shown under the input, and Result stays null so
            // the user can correct the text and retry.
            if (!ConnectionStringImporter.TryParse(ConnectionStringTextBox.Text, out parsed, out error))
            {
                ErrorTextBlock.Text = error;
                ErrorTextBlock.Visibility = Visibility.Visible;
                return;
            }

            Result = parsed;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
