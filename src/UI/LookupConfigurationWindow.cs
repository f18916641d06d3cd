/*
 * Presents a modal dialog where the user picks a lookup table and its key and display columns for
 * one source column, then builds a LookupConfiguration from the choices. The constructor disables
 * the controls and defers loading to the Loaded event. That handler fetches the tables from the
 * data service, preselects the table of an existing configuration and then loads that table's
 * columns. Changing the table reloads its columns. OK either returns a configuration or returns
 * null when "No Lookup" is chosen. Show wraps the dialog for a WinForms owner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ElroRia.Models;
using ElroRia.Services;

namespace ElroRia.UI
{
    internal partial class LookupConfigurationWindow : Window
    {
        private const string NoLookupItem = "-- No Lookup --";
        private const string NoneItem = "(none)";

        private readonly ILog? _log;
        private readonly IDataService _service;
        private readonly string _sourceColumn;
        private readonly LookupConfiguration? _existingConfig;
        /// <summary>
        /// Maps each "schema.table" combo item back to its entity. Keys are compared
        /// case-sensitively, and the first entity with a given name is kept.
        /// </summary>
        private readonly Dictionary<string, EntityInfo> _entitiesByQualifiedName = new Dictionary<string, EntityInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Set while the table list is assigned in code, so SelectionChanged does not start a
        /// second column load alongside the explicit one.
        /// </summary>
        private bool _suppressTargetSelectionChanged;

        /// <summary>
        /// Stays null after Cancel and after choosing "No Lookup". Only the dialog result tells
        /// these two cases apart.
        /// </summary>
        public LookupConfiguration? Result { get; private set; }

        public LookupConfigurationWindow(ILog? log, string sourceColumn, LookupConfiguration? existingConfig)
        {
            InitializeComponent();
            _log = log;
            _service = ThisAddIn.Data ?? throw new InvalidOperationException("The data service is not initialized.");
            _sourceColumn = sourceColumn;
            _existingConfig = existingConfig;

            Title = $"Configure Lookup for {_sourceColumn}";
            HeaderTextBlock.Text = $"Configure lookup values for '{_sourceColumn}'";
            TargetTableComboBox.IsEnabled = false;
            SetLookupFieldsEnabled(false);
            OkButton.IsEnabled = false;

            // The tables are loaded only after the window is shown.
            Loaded += OnLoadedAsync;
        }

        public static bool Show(System.Windows.Forms.IWin32Window? owner, ILog? log, string sourceColumn, LookupConfiguration? existingConfig, out LookupConfiguration? result)
        {
            var window = new LookupConfigurationWindow(log, sourceColumn, existingConfig);
            // Returns true only when the dialog ended with DialogResult true. In that case, a null
            // result means "No Lookup" was chosen.
            var ok = WpfDialogHost.ShowDialog(window, owner) == true;
            result = window.Result;
            return ok;
        }

        private void SetLookupFieldsEnabled(bool enabled)
        {
            TargetKeyColumnComboBox.IsEnabled = enabled;
            DisplayColumnComboBox.IsEnabled = enabled;
            SeparatorTextBox.IsEnabled = enabled;
            SecondDisplayColumnComboBox.IsEnabled = enabled;
            FilterPredicateTextBox.IsEnabled = enabled;

            // Disabling also clears the lists and text, so columns from a previously selected
            // table cannot remain visible or selectable.
            if (!enabled)
            {
                TargetKeyColumnComboBox.ItemsSource = null;
                DisplayColumnComboBox.ItemsSource = null;
                SecondDisplayColumnComboBox.ItemsSource = null;
                SeparatorTextBox.Text = string.Empty;
                FilterPredicateTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Errors are caught inside LoadTargetTablesAsync, so this async void handler does not let
        /// them escape.
        /// </summary>
        private async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            await LoadTargetTablesAsync();
        }

        private async Task LoadTargetTablesAsync()
        {
            try
            {
                // The sentinel always comes first, so the list is never empty even when the
                // service returns no tables.
                var tables = new List<string> { NoLookupItem };
                var entities = await _service.GetEntitiesAsync(CancellationToken.None) ?? new List<EntityInfo>();
                _entitiesByQualifiedName.Clear();
                // Entities without a schema or table name are dropped. The rest are sorted
                // case-insensitively by schema, then by table.
                foreach (var entity in entities
                    .Where(item => !string.IsNullOrWhiteSpace(item.SchemaName) && !string.IsNullOrWhiteSpace(item.TableName))
                    .OrderBy(item => item.SchemaName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.TableName, StringComparer.OrdinalIgnoreCase))
                {
                    var qualifiedName = GetQualifiedName(entity);
                    // A duplicate qualified name is skipped, so each name appears once in the
                    // combo.
                    if (_entitiesByQualifiedName.ContainsKey(qualifiedName))
                    {
                        continue;
                    }

                    _entitiesByQualifiedName.Add(qualifiedName, entity);
                    tables.Add(qualifiedName);
                }

                _suppressTargetSelectionChanged = true;
                try
                {
                    TargetTableComboBox.ItemsSource = tables;

                    // A count above 1 means at least one real table exists. The existing table is
                    // matched case-insensitively, so "dbo"/"Customers" selects "DBO.Customers". If
                    // there is no match, the selection falls back to the sentinel.
                    if (_existingConfig != null && tables.Count > 1)
                    {
                        var targetTableName = _existingConfig.TargetSchema + "." + _existingConfig.TargetTable;
                        TargetTableComboBox.SelectedItem = tables.FirstOrDefault(table => string.Equals(table, targetTableName, StringComparison.OrdinalIgnoreCase)) ?? (object)NoLookupItem;
                    }
                    else
                    {
                        TargetTableComboBox.SelectedItem = NoLookupItem;
                    }
                }
                finally
                {
                    _suppressTargetSelectionChanged = false;
                }

                // Called directly because the SelectionChanged event was suppressed during setup.
                await LoadSelectedTargetAsync();
            }
            catch (Exception ex)
            {
                // On failure, the table combo stays disabled from the constructor and OK stays
                // off, so the user can only cancel.
                _log?.Status("Error loading tables: " + ex.Message);
                ConfirmationDialogWindow.ShowMessage(this, "Database Error", $"Error loading target tables: {ex.Message}", "OK");
            }
        }

        private async void TargetTableComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressTargetSelectionChanged)
            {
                return;
            }

            await LoadSelectedTargetAsync();
        }

        private async Task LoadSelectedTargetAsync()
        {
            if (TargetTableComboBox.SelectedItem == null)
            {
                return;
            }

            // Locks the table combo while columns load, so a second selection cannot start an
            // overlapping load. The finally block re-enables it on every path.
            TargetTableComboBox.IsEnabled = false;
            try
            {
                if (TargetTableComboBox.SelectedItem.ToString() == NoLookupItem)
                {
                    SetLookupFieldsEnabled(false);
                    // "No Lookup" needs no columns, so OK becomes available at once.
                    OkButton.IsEnabled = true;
                    return;
                }

                if (!_entitiesByQualifiedName.TryGetValue(TargetTableComboBox.SelectedItem.ToString(), out var entity))
                {
                    // An item not in the map leaves the fields and OK as they were.
                    return;
                }

                // Clears and locks the fields before the fetch, so OK cannot submit old columns.
                // If the fetch fails, everything stays locked until another table is chosen.
                SetLookupFieldsEnabled(false);
                OkButton.IsEnabled = false;
                await LoadTableColumnsAsync(entity);
            }
            finally
            {
                TargetTableComboBox.IsEnabled = true;
            }
        }

        private async Task LoadTableColumnsAsync(EntityInfo entity)
        {
            try
            {
                var detection = await _service.DetectTableSetupAsync(entity, CancellationToken.None);
                // Columns are ordered by ordinal position, with name as the tiebreaker, and blank
                // names are removed.
                var columns = (await _service.GetEntityColumnsAsync(entity, CancellationToken.None) ?? new List<EntityColumn>())
                    .OrderBy(column => column.OrdinalPosition)
                    .ThenBy(column => column.ColumnName, StringComparer.OrdinalIgnoreCase)
                    .Select(column => column.ColumnName)
                    .Where(column => !string.IsNullOrWhiteSpace(column))
                    .ToList();
                // The table setup detection is used only to suggest a default key: the first
                // primary-key column, if any.
                var defaultKeyColumn = detection?.PrimaryKey?.Columns.FirstOrDefault();

                SetLookupFieldsEnabled(true);
                TargetKeyColumnComboBox.ItemsSource = columns;
                DisplayColumnComboBox.ItemsSource = columns;
                // "(none)" heads the optional second-display list so it can be left unset.
                SecondDisplayColumnComboBox.ItemsSource = new[] { NoneItem }.Concat(columns).ToList();

                // Key preference is the existing config's key, then the primary key's first
                // column, then the first column. Display preference is the existing config's
                // display, then the second column, then the first. For example, with columns [Id,
                // Name, Code], no config and primary key Id, the key is Id and the display is
                // Name.
                SelectCombo(TargetKeyColumnComboBox, _existingConfig?.TargetKeyColumn, defaultKeyColumn, columns.FirstOrDefault());
                SelectCombo(DisplayColumnComboBox, _existingConfig?.DisplayColumn, columns.Skip(1).FirstOrDefault(), columns.FirstOrDefault());
                // A saved second display column is kept only if it still exists in this table;
                // otherwise "(none)" is selected.
                SecondDisplayColumnComboBox.SelectedItem = !string.IsNullOrEmpty(_existingConfig?.SecondDisplayColumn) && columns.Contains(_existingConfig!.SecondDisplayColumn!)
                    ? _existingConfig.SecondDisplayColumn
                    : NoneItem;
                SeparatorTextBox.Text = _existingConfig?.Separator ?? string.Empty;
                FilterPredicateTextBox.Text = _existingConfig?.FilterPredicate ?? string.Empty;
                OkButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                _log?.Status("Error loading columns: " + ex.Message);
                ConfirmationDialogWindow.ShowMessage(this, "Database Error", $"Error loading columns: {ex.Message}", "OK");
            }
        }

        private static string GetQualifiedName(EntityInfo entity)
        {
            return entity.SchemaName + "." + entity.TableName;
        }

        private static void SelectCombo(System.Windows.Controls.ComboBox comboBox, params string[] candidates)
        {
            // Items are compared by their string form using exact, case-sensitive matching.
            var items = comboBox.Items.Cast<object>().Select(item => item?.ToString() ?? string.Empty).ToList();
            foreach (var candidate in candidates)
            {
                // The first non-blank candidate present in the list wins. If none match, the
                // current selection is left unchanged, which after a new ItemsSource means no
                // selection.
                if (!string.IsNullOrWhiteSpace(candidate) && items.Contains(candidate))
                {
                    comboBox.SelectedItem = candidate;
                    return;
                }
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Choosing "No Lookup" closes with success and a null result, without checking the
            // other fields.
            if (TargetTableComboBox.SelectedItem?.ToString() == NoLookupItem)
            {
                Result = null;
                DialogResult = true;
                return;
            }

            if (TargetTableComboBox.SelectedItem == null || TargetKeyColumnComboBox.SelectedItem == null || DisplayColumnComboBox.SelectedItem == null)
            {
                ConfirmationDialogWindow.ShowMessage(this, "Configuration", "Please select all required fields", "OK");
                return;
            }

            // Guards against a selection that has no entity behind it, such as one left over after
            // a failed load.
            if (!_entitiesByQualifiedName.TryGetValue(TargetTableComboBox.SelectedItem.ToString(), out var entity))
            {
                ConfirmationDialogWindow.ShowMessage(this, "Configuration", "Please select a valid target table", "OK");
                return;
            }

            // The "(none)" entry maps to null.
            var secondDisplayColumn = SecondDisplayColumnComboBox.SelectedItem != null && SecondDisplayColumnComboBox.SelectedItem.ToString() != NoneItem
                ? SecondDisplayColumnComboBox.SelectedItem.ToString()
                : null;

            // A non-empty separator is kept exactly, including spaces such as " - ". A
            // whitespace-only filter predicate becomes null.
            Result = new LookupConfiguration
            {
                SourceColumn = _sourceColumn,
                TargetSchema = entity.SchemaName,
                TargetTable = entity.TableName,
                TargetKeyColumn = TargetKeyColumnComboBox.SelectedItem.ToString(),
                DisplayColumn = DisplayColumnComboBox.SelectedItem.ToString(),
                Separator = SeparatorTextBox.Text.Length > 0 ? SeparatorTextBox.Text : null,
                SecondDisplayColumn = secondDisplayColumn,
                FilterPredicate = string.IsNullOrWhiteSpace(FilterPredicateTextBox.Text) ? null : FilterPredicateTextBox.Text
            };

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with Result still unset, so Show returns false and a null result.
            DialogResult = false;
        }
    }
}
