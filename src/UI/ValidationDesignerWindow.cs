using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElroRia.Models;
using ValidationRule = ElroRia.Models.ValidationRule;

namespace ElroRia.UI
{
    /// <summary>
    /// Window for managing column validation rules.
    /// </summary>
    internal partial class ValidationDesignerWindow : Window
    {
        private readonly List<string> _availableColumns;
        private bool _isDirty = false;

        /// <summary>
        /// Gets the validation rules.
        /// </summary>
        public List<ValidationRule> ValidationRules { get; private set; }

        /// <summary>
        /// Gets whether validation rules have been changed.
        /// </summary>
        public bool IsDirty => _isDirty;

        /// <summary>
        /// Initializes a new instance of the ValidationDesignerWindow class.
        /// </summary>
        /// <param name="existingRules">The existing validation rules.</param>
        /// <param name="availableColumns">The available columns for validation.</param>
        public ValidationDesignerWindow(List<ValidationRule> existingRules, List<string> availableColumns)
        {
            InitializeComponent();
            // Rules are cloned so that edits, reordering and deletions made here never touch the
            // caller's list. The caller sees changes only through ValidationRules.
            ValidationRules = existingRules?.Select(CloneRule).ToList() ?? new List<ValidationRule>();
            _availableColumns = availableColumns ?? new List<string>();

            LoadRulesToGrid();
            UpdateButtonStates();
        }

        /// <summary>
        /// Shows the validation designer window and returns the result.
        /// </summary>
        /// <param name="existingRules">Existing validation rules.</param>
        /// <param name="availableColumns">Available columns for validation.</param>
        /// <param name="validationRules">Output validation rules if OK was clicked.</param>
        /// <returns>True if OK was clicked, false if Cancel.</returns>
        public static bool Show(
            System.Windows.Forms.IWin32Window owner,
            List<ValidationRule> existingRules,
            List<string> availableColumns,
            out List<ValidationRule> validationRules)
        {
            var window = new ValidationDesignerWindow(existingRules, availableColumns);
            bool? result = WpfDialogHost.ShowDialog(window, owner);
            validationRules = window.ValidationRules;
            return result == true;
        }

        /// <summary>
        /// Loads rules to the grid.
        /// </summary>
        private void LoadRulesToGrid()
        {
            // Setting ItemsSource to null first forces the grid to rebuild from the plain List,
            // which does not raise change notifications. Without it, adds, removes and
            // replacements would not show up.
            RulesGrid.ItemsSource = null;
            RulesGrid.ItemsSource = ValidationRules;
            // Reloading the grid can clear the selection, so button states are refreshed here as
            // well as on SelectionChanged.
            UpdateButtonStates();
        }

        /// <summary>
        /// Updates button states based on grid selection and count.
        /// </summary>
        private void UpdateButtonStates()
        {
            int selectedIndex = RulesGrid.SelectedIndex;
            bool hasSelection = RulesGrid.SelectedItem is ValidationRule;
            EditButton.IsEnabled = hasSelection;
            DeleteButton.IsEnabled = hasSelection;
            // Move Up is disabled on the first row and Move Down on the last. MoveSelectedRule
            // also guards against out-of-range moves on its own.
            MoveUpButton.IsEnabled = hasSelection && selectedIndex > 0;
            MoveDownButton.IsEnabled = hasSelection && selectedIndex < ValidationRules.Count - 1;
        }

        /// <summary>
        /// Event handler for grid selection changed.
        /// </summary>
        private void RulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtonStates();
        }

        /// <summary>
        /// Event handler for grid double-click.
        /// </summary>
        private void RulesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RulesGrid.SelectedItem is ValidationRule)
            {
                EditSelectedRule();
            }
        }

        /// <summary>
        /// Event handler for Add button click.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var newRule = new ValidationRule
            {
                ColumnName = _availableColumns.FirstOrDefault() ?? string.Empty,
                RuleType = ValidationRuleType.Required,
                RuleValue = string.Empty,
                ErrorMessage = string.Empty,
                IsEnabled = true,
                Order = ValidationRules.Count > 0 ? ValidationRules.Max(r => r.Order) + 10 : 10
            };

            var editWindow = new ValidationRuleEditWindow(newRule, _availableColumns);
            editWindow.Owner = this;
            if (editWindow.ShowDialog() == true)
            {
                // The rule returned by the edit window is added, not necessarily newRule. Nothing
                // is added if the edit is cancelled.
                ValidationRules.Add(editWindow.Rule);
                LoadRulesToGrid();
                RulesGrid.SelectedItem = editWindow.Rule;
                _isDirty = true;
            }
        }

        /// <summary>
        /// Event handler for Edit button click.
        /// </summary>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            EditSelectedRule();
        }

        private void EditSelectedRule()
        {
            if (!(RulesGrid.SelectedItem is ValidationRule selectedRule)) return;

            // The edit works on a copy, so cancelling the edit window leaves the stored rule
            // unchanged.
            var editCopy = CloneRule(selectedRule);
            var editWindow = new ValidationRuleEditWindow(editCopy, _availableColumns)
            {
                Owner = this
            };

            if (editWindow.ShowDialog() == true)
            {
                var rules = ValidationRules;
                // The rule is located by reference, since it was captured before the dialog
                // opened. If it is no longer in the list, the edit result is discarded.
                int index = rules.IndexOf(selectedRule);
                if (index >= 0)
                {
                    rules[index] = editWindow.Rule;
                    LoadRulesToGrid();
                    // The selection is restored by index because the list slot now holds a
                    // different object.
                    RulesGrid.SelectedIndex = index;
                    _isDirty = true;
                }
            }
        }

        /// <summary>
        /// Event handler for Delete button click.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(RulesGrid.SelectedItem is ValidationRule selectedRule)) return;

            if (ConfirmationDialogWindow.Show(
                this,
                "Confirm Delete",
                $"Delete validation rule for '{selectedRule.ColumnName}'?",
                "Delete",
                "Cancel"))
            {
                ValidationRules.Remove(selectedRule);
                LoadRulesToGrid();
                _isDirty = true;
            }
        }

        /// <summary>
        /// Event handler for Move Up button click.
        /// </summary>
        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedRule(-1);
        }

        /// <summary>
        /// Event handler for Move Down button click.
        /// </summary>
        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedRule(1);
        }

        private void MoveSelectedRule(int offset)
        {
            int selectedIndex = RulesGrid.SelectedIndex;
            int targetIndex = selectedIndex + offset;
            if (selectedIndex < 0 || targetIndex < 0 || targetIndex >= ValidationRules.Count)
            {
                return;
            }

            var selectedRule = ValidationRules[selectedIndex];
            // Removing and then inserting at the target index swaps the rule with its neighbour,
            // because the offset is always -1 or 1.
            ValidationRules.RemoveAt(selectedIndex);
            ValidationRules.Insert(targetIndex, selectedRule);

            // After any move, every Order is renumbered to match the list position in steps of 10.
            // For example, three rules become 10, 20 and 30. This overwrites any custom spacing.
            for (int i = 0; i < ValidationRules.Count; i++)
            {
                ValidationRules[i].Order = (i + 1) * 10;
            }

            LoadRulesToGrid();
            RulesGrid.SelectedIndex = targetIndex;
            _isDirty = true;
        }

        /// <summary>
        /// Event handler for OK button click.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Only OK sets DialogResult to true. ValidationRules is still handed back on cancel,
            // so callers must check the return value.
            DialogResult = true;
        }

        /// <summary>
        /// Event handler for Cancel button click.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// This is a shallow field copy. The copy shares no object with the source other than the
        /// strings.
        /// </summary>
        private static ValidationRule CloneRule(ValidationRule source)
        {
            return new ValidationRule
            {
                ColumnName = source.ColumnName,
                RuleType = source.RuleType,
                RuleValue = source.RuleValue,
                ErrorMessage = source.ErrorMessage,
                IsEnabled = source.IsEnabled,
                Order = source.Order
            };
        }
    }
}
