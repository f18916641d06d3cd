/*
 * A modal upgrade offer. The constructor fills in the headline and subhead and builds one
 * check-marked row for each entry in ProUpgradeContent.Benefits. Show runs the window through
 * WpfDialogHost and returns the choice recorded by whichever button handler ran. Closing the
 * window without pressing a button leaves that choice at its default enum value.
 */
using System.Windows;
using System.Windows.Controls;
using WinFormsIWin32Window = System.Windows.Forms.IWin32Window;

namespace ElroRia.UI
{
    internal partial class ProUpgradeWindow : Window
    {
        /// <summary>
        /// Read by Show after the dialog closes; it keeps its default value unless a button handler
        /// sets it.
        /// </summary>
        private ProUpgradeChoice _choice;

        public ProUpgradeWindow(string headline, string subhead)
        {
            InitializeComponent();
            HeadlineText.Text = headline;
            SubheadText.Text = subhead;
            PopulateBenefits();
        }

        /// <summary>Shows the upgrade offer and returns which action the user took.</summary>
        public static ProUpgradeChoice Show(WinFormsIWin32Window owner, string headline, string subhead)
        {
            var window = new ProUpgradeWindow(headline, subhead);
            WpfDialogHost.ShowDialog(window, owner);
            // The result comes from this field rather than from the dialog result, so the two
            // true-closing actions can be told apart.
            return window._choice;
        }

        private void PopulateBenefits()
        {
            // Each brush is looked up once and shared by every row; FindResource throws when a key
            // cannot be found.
            System.Windows.Media.Brush checkBrush = (System.Windows.Media.Brush)FindResource("BrandAccentBrush");
            System.Windows.Media.Brush textBrush = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

            foreach (string benefit in ProUpgradeContent.Benefits)
            {
                // The 7-unit bottom margin spaces the rows apart, and the check glyph's 8-unit
                // right margin separates it from the text.
                StackPanel row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 7)
                };
                row.Children.Add(new TextBlock
                {
                    Text = "✓",
                    FontWeight = FontWeights.Bold,
                    Foreground = checkBrush,
                    Margin = new Thickness(0, 0, 8, 0)
                });
                row.Children.Add(new TextBlock
                {
                    Text = benefit,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = textBrush
                });
                BenefitsPanel.Children.Add(row);
            }
        }

        private void TalkToUs_Click(object sender, RoutedEventArgs e)
        {
            _choice = ProUpgradeChoice.TalkToUs;
            DialogResult = true;
        }

        private void SendToAdmin_Click(object sender, RoutedEventArgs e)
        {
            _choice = ProUpgradeChoice.SendToAdmin;
            DialogResult = true;
        }

        private void MaybeLater_Click(object sender, RoutedEventArgs e)
        {
            _choice = ProUpgradeChoice.Dismiss;
            // This DialogResult is false, but callers only see the Dismiss choice returned by
            // Show.
            DialogResult = false;
        }
    }
}
