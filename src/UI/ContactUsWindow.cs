/*
 * A modal contact form. The static Show overloads create the window, can preselect a reason and
 * fill in a message, and then run it through WpfDialogHost. The Submit button is enabled only
 * while name, email and message are all non-blank, and that check is repeated on every text change
 * and after any prefill. Submitting trims the fields and awaits ContactService.SubmitAsync. On
 * success it shows a thank-you notice and then closes with DialogResult true; on failure it shows
 * the exception message in the form and makes Submit available again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WinFormsIWin32Window = System.Windows.Forms.IWin32Window;
using ElroRia.Services;

namespace ElroRia.UI
{
    internal partial class ContactUsWindow : Window
    {
        public ContactUsWindow()
        {
            InitializeComponent();
            // Starting on the first reason means a reason is selected even when no prefill is
            // applied or no prefill matches.
            ReasonComboBox.SelectedIndex = 0;
        }

        public static void Show(WinFormsIWin32Window owner)
        {
            var window = new ContactUsWindow();
            WpfDialogHost.ShowDialog(window, owner);
        }

        /// <summary>
        /// Opens the window with a pre-selected reason and/or pre-filled message.
        /// </summary>
        public static void Show(WinFormsIWin32Window owner, string prefillReason, string prefillMessage)
        {
            var window = new ContactUsWindow();
            window.ApplyPrefill(prefillReason, prefillMessage);
            WpfDialogHost.ShowDialog(window, owner);
        }

        /// <summary>Opens the window titled "Share an Idea" with Feature Request pre-selected.</summary>
        public static void ShowIdea(WinFormsIWin32Window owner)
        {
            var window = new ContactUsWindow
            {
                Title = "Share an Idea"
            };
            window.ApplyPrefill("Feature Request", null);
            WpfDialogHost.ShowDialog(window, owner);
        }

        private void ApplyPrefill(string reason, string message)
        {
            if (!string.IsNullOrWhiteSpace(reason))
            {
                foreach (object item in ReasonComboBox.Items)
                {
                    // Only ComboBoxItem entries are compared, by their content text and ignoring
                    // case; when nothing matches, the existing selection stays.
                    if (item is ComboBoxItem comboItem && string.Equals(comboItem.Content?.ToString(), reason, StringComparison.OrdinalIgnoreCase))
                    {
                        ReasonComboBox.SelectedItem = comboItem;
                        break;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                MessageTextBox.Text = message;
            }

            // Runs after the message may have been set, so the button state reflects prefilled
            // text.
            UpdateSubmitEnabled();
        }

        private void InputTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateSubmitEnabled();
        }

        private void UpdateSubmitEnabled()
        {
            // Returns early while the button is not yet connected, since text-change handlers can
            // run before every named control exists; the null-conditional reads below guard
            // against the same case.
            if (SubmitButton == null)
            {
                return;
            }

            // Company is not checked, so it is the only optional field.
            SubmitButton.IsEnabled =
                !string.IsNullOrWhiteSpace(NameTextBox?.Text) &&
                !string.IsNullOrWhiteSpace(EmailTextBox?.Text) &&
                !string.IsNullOrWhiteSpace(MessageTextBox?.Text);
        }

        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            string name = NameTextBox.Text.Trim();
            string company = CompanyTextBox.Text.Trim();
            string email = EmailTextBox.Text.Trim();
            // Falls back to an empty string when the selected item is not a ComboBoxItem or has no
            // content.
            string reason = (ReasonComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty;
            string message = MessageTextBox.Text.Trim();

            ErrorTextBlock.Visibility = Visibility.Collapsed;
            // Disabled for the duration of the await so a second click cannot send the same
            // message twice.
            SubmitButton.IsEnabled = false;
            try
            {
                await ContactService.SubmitAsync(name, company, email, reason, message);
                // The notice is owned by this form, and DialogResult is set only after the user
                // dismisses it, which then closes the form.
                ConfirmationDialogWindow.ShowMessage(WpfDialogHost.AsWin32Owner(this), "Thank You", "Your message has been sent. We'll be in touch soon!");
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorTextBlock.Text = ex.Message;
                ErrorTextBlock.Visibility = Visibility.Visible;
                // Re-applies the blank-field rule instead of simply enabling the button, so an
                // edited form that now has an empty field stays blocked.
                UpdateSubmitEnabled();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
