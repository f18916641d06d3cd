/*
 * Lets the user choose a table's primary key columns from checkboxes, one per available column,
 * pre-checked from a comma-separated list of current keys. OK collects the checked columns in the
 * order of availableColumns and refuses to close when none is checked. Show wraps the dialog and
 * reports success only when at least one column came back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElroRia.UI
{
    internal partial class PrimaryKeySelectionWindow : Window
    {
        /// <summary>
        /// Filled only by a successful OK, so it stays empty after Cancel.
        /// </summary>
        public List<string> SelectedColumns { get; } = new List<string>();

        public PrimaryKeySelectionWindow(List<string> availableColumns, string currentPrimaryKeys)
        {
            InitializeComponent();

            // Parse current primary keys
            var currentKeys = string.IsNullOrWhiteSpace(currentPrimaryKeys)
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(currentPrimaryKeys.Split(',').Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);

            // Create checkboxes for each column
            foreach (var column in availableColumns ?? new List<string>())
            {
                // Names in currentPrimaryKeys are split on commas and trimmed, and matching
                // ignores case, so "id, Name" checks the columns "ID" and "Name". Tag keeps the
                // column name for OK to read back.
                var checkbox = new CheckBox
                {
                    Content = column,
                    IsChecked = currentKeys.Contains(column),
                    Margin = new Thickness(2, 4, 2, 4),
                    Padding = new Thickness(4, 0, 0, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = column
                };
                ColumnsPanel.Children.Add(checkbox);
            }
        }

        public static bool Show(System.Windows.Forms.IWin32Window owner, List<string> availableColumns, string currentPrimaryKeys, out List<string> selectedColumns)
        {
            var dialog = new PrimaryKeySelectionWindow(availableColumns, currentPrimaryKeys);
            var result = WpfDialogHost.ShowDialog(dialog, owner);
            selectedColumns = dialog.SelectedColumns;
            // True needs both a confirmed dialog and a non-empty list; selectedColumns is handed
            // out even when the result is false.
            return result == true && selectedColumns.Count > 0;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Collect selected columns
            SelectedColumns.Clear();
            // The list was cleared first, so a second OK after a rejected attempt does not
            // duplicate names. Panel order is availableColumns order, not the order in
            // currentPrimaryKeys.
            foreach (var child in ColumnsPanel.Children.OfType<CheckBox>())
            {
                if (child.IsChecked == true && child.Tag is string columnName)
                {
                    SelectedColumns.Add(columnName);
                }
            }

            // Validate at least one column is selected
            if (SelectedColumns.Count == 0)
            {
                // The dialog stays open so the user can check a column.
                ConfirmationDialogWindow.ShowMessage(this, "No Primary Key Selected", "Please select at least one column as the primary key.", "OK");
                return;
            }

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
