/*
 * A dialog that edits one validation rule in place. The constructor fills the column and rule-type
 * lists, copies the rule into the form, and sets the value hint for the chosen type; changing the
 * rule type refreshes that hint. OK checks the column, the rule type and the order, writes every
 * field back to the same rule object and closes with a true result. Cancel closes with false and
 * leaves the rule as it was. Callers read the edited object through Rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ElroRia.Models;

namespace ElroRia.UI
{
    /// <summary>
    /// Dialog window for editing a single validation rule.
    /// </summary>
    internal partial class ValidationRuleEditWindow : Window
    {
        /// <summary>
        /// The object passed in, or a new one when null; it is changed only when OK passes every
        /// check.
        /// </summary>
        private readonly ValidationRule _rule;
        private readonly List<string> _availableColumns;

        public ValidationRule Rule => _rule;

        public ValidationRuleEditWindow(ValidationRule rule, List<string> availableColumns)
        {
            InitializeComponent();
            
            // A null rule gives a new blank rule, and a null column list gives an empty list, so
            // the rest of the class needs no null checks.
            _rule = rule ?? new ValidationRule();
            _availableColumns = availableColumns ?? new List<string>();

            // Populate combo boxes
            ColumnComboBox.ItemsSource = _availableColumns;
            // Lists every ValidationRuleType value as a selectable item.
            RuleTypeComboBox.ItemsSource = Enum.GetValues(typeof(ValidationRuleType)).Cast<ValidationRuleType>().ToList();

            // Populate form with existing rule data
            PopulateForm();
            // Runs after PopulateForm so that the hint and the value box state match the rule type
            // that was just selected.
            UpdateRuleValueVisibility();
        }

        private void PopulateForm()
        {
            if (!string.IsNullOrWhiteSpace(_rule.ColumnName))
            {
                // If the stored name is not in the list, WPF selects nothing, and OK will then ask
                // for a column.
                ColumnComboBox.SelectedItem = _rule.ColumnName;
            }
            else if (_availableColumns.Count > 0)
            {
                // A rule with no column yet defaults to the first available column.
                ColumnComboBox.SelectedIndex = 0;
            }
            
            RuleTypeComboBox.SelectedItem = _rule.RuleType;
            RuleValueTextBox.Text = _rule.RuleValue ?? string.Empty;
            ErrorMessageTextBox.Text = _rule.ErrorMessage ?? string.Empty;
            EnabledCheckBox.IsChecked = _rule.IsEnabled;
            // Zero or a negative order becomes 10, and any other value is clamped to 1..9999: 0
            // gives 10, 12000 gives 9999, 5 stays 5.
            OrderTextBox.Text = Math.Max(1, Math.Min(9999, _rule.Order <= 0 ? 10 : _rule.Order)).ToString();
        }

        private void RuleTypeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateRuleValueVisibility();
        }

        private void UpdateRuleValueVisibility()
        {
            // The boxed enum item converts to the nullable type, so a missing selection gives null
            // and leaves the form as it is.
            var selectedType = RuleTypeComboBox.SelectedItem as ValidationRuleType?;
            if (selectedType == null)
            {
                return;
            }

            // Enabled again first, so switching away from Required or Unique does not leave the
            // box disabled.
            RuleValueTextBox.IsEnabled = true;

            switch (selectedType)
            {
                // The box is only disabled, not cleared, so any text already in it is still saved
                // by OK.
                case ValidationRuleType.Required:
                case ValidationRuleType.Unique:
                    RuleValueTextBox.IsEnabled = false;
                    RuleValueHintTextBlock.Text = "No value needed for this rule type.";
                    break;
                case ValidationRuleType.StartsWith:
                    RuleValueHintTextBlock.Text = "Enter the prefix text, for example 'P' for 'Product'.";
                    break;
                case ValidationRuleType.EndsWith:
                    RuleValueHintTextBlock.Text = "Enter the suffix text.";
                    break;
                case ValidationRuleType.Contains:
                    RuleValueHintTextBlock.Text = "Enter the text that must be present.";
                    break;
                case ValidationRuleType.RegexMatch:
                    RuleValueHintTextBlock.Text = "Enter a regular expression pattern, for example ^[A-Z]{3}-\\d{4}$.";
                    break;
                case ValidationRuleType.MinLength:
                    RuleValueHintTextBlock.Text = "Enter minimum character length, for example 5.";
                    break;
                case ValidationRuleType.MaxLength:
                    RuleValueHintTextBlock.Text = "Enter maximum character length, for example 50.";
                    break;
                case ValidationRuleType.MinValue:
                    RuleValueHintTextBlock.Text = "Enter minimum value, such as a number or date like 2020-01-01.";
                    break;
                case ValidationRuleType.MaxValue:
                    RuleValueHintTextBlock.Text = "Enter maximum value, such as a number or date like 2025-12-31.";
                    break;
                case ValidationRuleType.InList:
                    RuleValueHintTextBlock.Text = "Enter comma-separated allowed values, for example Active, Pending, Closed.";
                    break;
                case ValidationRuleType.NotInList:
                    RuleValueHintTextBlock.Text = "Enter comma-separated disallowed values.";
                    break;
                case ValidationRuleType.Custom:
                    RuleValueHintTextBlock.Text = "Custom validation is reserved for future enhancement.";
                    break;
            }
        }

        /// <summary>
        /// Checks run in order (column, rule type, order); the first failure shows a message,
        /// focuses its control and returns without closing the window or changing the rule.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (ColumnComboBox.SelectedItem == null)
            {
                ConfirmationDialogWindow.ShowMessage(this, "Validation", "Please select a column.", "OK");
                ColumnComboBox.Focus();
                return;
            }

            var selectedRuleType = RuleTypeComboBox.SelectedItem as ValidationRuleType?;
            if (selectedRuleType == null)
            {
                ConfirmationDialogWindow.ShowMessage(this, "Validation", "Please select a rule type.", "OK");
                RuleTypeComboBox.Focus();
                return;
            }

            // Text that is not a number, or a number outside 1..9999 such as 0 or 10000, is
            // rejected.
            if (!int.TryParse(OrderTextBox.Text, out var order) || order < 1 || order > 9999)
            {
                ConfirmationDialogWindow.ShowMessage(this, "Validation", "Execution order must be a number from 1 to 9999.", "OK");
                OrderTextBox.Focus();
                return;
            }

            // Writing happens only after every check passes, so the rule is never left half
            // updated.
            _rule.ColumnName = ColumnComboBox.SelectedItem.ToString();
            _rule.RuleType = selectedRuleType.Value;
            _rule.RuleValue = RuleValueTextBox.Text;
            _rule.ErrorMessage = ErrorMessageTextBox.Text;
            // An indeterminate checkbox state counts as disabled.
            _rule.IsEnabled = EnabledCheckBox.IsChecked ?? false;
            _rule.Order = order;

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything back, so the rule keeps its values from before the
            // dialog opened.
            DialogResult = false;
        }
    }
}
