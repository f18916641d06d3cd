/*
 * Shows the rows of a lookup table as checkable items, filtered live by a search box, and returns
 * the checked ones as newline-separated text. Every item is built once into _allItems, and each
 * search only swaps ValuesListBox.ItemsSource to a subset of those same objects. So a check mark
 * survives filtering, and both the count and OK read the full list, including items the current
 * search hides.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElroRia.UI
{
    internal partial class LookupMultiSelectWindow : Window
    {
        /// <summary>
        /// Set only by a successful OK, so it stays null after Cancel.
        /// </summary>
        public string SelectedValues { get; private set; }

        /// <summary>
        /// Raises PropertyChanged only on a real change, so listeners also see changes made in code
        /// by Select all and Clear all.
        /// </summary>
        private sealed class LookupSelectionItem : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _isSelected;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public string DisplayText { get; set; }
            public string IdValue { get; set; }
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        private readonly List<LookupSelectionItem> _allItems;
        private readonly bool _useDisplayValue;

        public LookupMultiSelectWindow(DataTable lookupData, bool useDisplayValue)
        {
            // Must run before RefreshList, which reads SearchTextBox and fills ValuesListBox.
            InitializeComponent();
            _useDisplayValue = useDisplayValue;
            _allItems = BuildItems(lookupData);
            RefreshList();
            Loaded += (_, __) => SearchTextBox.Focus();
        }

        private static List<LookupSelectionItem> BuildItems(DataTable lookupData)
        {
            var items = new List<LookupSelectionItem>();
            if (lookupData == null) return items;
            foreach (DataRow row in lookupData.Rows)
            {
                // Column 0 is the id and column 1, when present, is the display text; row
                // ("7","Oslo") gives id "7" and text "Oslo", while a one-column row ("7") gives
                // "7" for both.
                var display = row.ItemArray.Length > 1 ? row[1]?.ToString() : row[0]?.ToString();
                var id = row[0]?.ToString();
                items.Add(new LookupSelectionItem
                {
                    DisplayText = display ?? string.Empty,
                    IdValue = id ?? string.Empty
                });
            }
            return items;
        }

        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshList();
        }

        private void RefreshList()
        {
            var search = (SearchTextBox.Text ?? string.Empty).Trim();
            // An empty or whitespace search keeps every item; otherwise it is a case-insensitive
            // substring match on DisplayText only, so "SLO" keeps "Oslo".
            var filtered = _allItems.Where(item =>
                string.IsNullOrWhiteSpace(search) ||
                (item.DisplayText ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            ValuesListBox.ItemsSource = filtered;
            UpdateCount();
        }

        private void SelectionCheckChanged(object sender, RoutedEventArgs e)
        {
            UpdateCount();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Touches only the items the current search shows; hidden items keep their state.
            foreach (var item in ValuesListBox.Items.OfType<LookupSelectionItem>())
                item.IsSelected = true;
            UpdateCount();
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in ValuesListBox.Items.OfType<LookupSelectionItem>())
                item.IsSelected = false;
            UpdateCount();
        }

        private void UpdateCount()
        {
            var selectedCount = _allItems.Count(item => item.IsSelected);
            CountTextBlock.Text = $"{selectedCount} selected";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = _allItems.Where(item => item.IsSelected).ToList();
            // With nothing checked, the window stays open and SelectedValues is left unchanged.
            if (selected.Count == 0)
            {
                ConfirmationDialogWindow.ShowMessage(this, "IN Values", "Please select at least one value.", "OK");
                return;
            }

            // Order follows the table's rows, not the order of checking: checked ("7","Oslo") and
            // ("9","Rome") give "7\n9", or "Oslo\nRome" when the display value is used.
            SelectedValues = string.Join("\n", selected.Select(item => _useDisplayValue ? item.DisplayText : item.IdValue));
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
