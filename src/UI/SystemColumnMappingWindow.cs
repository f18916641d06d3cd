/*
 * Presents a modal dialog in which the user maps table columns to system roles: business key,
 * RowVersion, created/updated timestamps and created/updated by. The constructor builds one shared
 * choice list that starts with a "(None)" entry. It seeds each combo box from the existing
 * configuration, falling back to the detection result, and hides the RowVersion controls when the
 * server type does not support them. Apply runs duplicate checks, then RowVersion confirmations,
 * then data-type confirmations, and closes the dialog only if every step passes. The static Show
 * reads the combo selections after the dialog closes, whatever the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElroRia.Models;
using ElroRia.Services;

namespace ElroRia.UI
{
    /// <summary>
    /// Configuration window for setup-managed system column mappings.
    /// </summary>
    internal partial class SystemColumnMappingWindow : Window
    {
        /// <summary>
        /// Shared as ItemsSource by all six combo boxes. Index 0 is the "(None)" entry with a null
        /// ColumnName, and the real columns follow sorted by name, so index 0 is the fallback
        /// selection.
        /// </summary>
        private readonly List<ColumnChoice> _choices;
        /// <summary>
        /// May be null. It supplies fallback selections for unconfigured roles and chooses the
        /// apply hint text.
        /// </summary>
        private readonly TableSetupDetectionResult _detection;
        /// <summary>
        /// When false, RowVersionColumn returns null, the RowVersion combo starts at "(None)" and
        /// is hidden, and Apply skips every RowVersion check.
        /// </summary>
        private readonly bool _supportsRowVersion;

        /// <summary>
        /// Selected business key column name, or null when none is selected.
        /// </summary>
        public string BusinessKeyColumn => GetSelectedColumn(BusinessKeyComboBox);

        /// <summary>
        /// Selected RowVersion column name, or null when none is selected.
        /// </summary>
        public string RowVersionColumn => _supportsRowVersion ? GetSelectedColumn(RowVersionComboBox) : null;

        /// <summary>
        /// Selected created-at column name, or null when none is selected.
        /// </summary>
        public string CreatedAtColumn => GetSelectedColumn(CreatedAtComboBox);

        /// <summary>
        /// Selected updated-at column name, or null when none is selected.
        /// </summary>
        public string UpdatedAtColumn => GetSelectedColumn(UpdatedAtComboBox);

        /// <summary>
        /// Selected created-by column name, or null when none is selected.
        /// </summary>
        public string CreatedByColumn => GetSelectedColumn(CreatedByComboBox);

        /// <summary>
        /// Selected updated-by column name, or null when none is selected.
        /// </summary>
        public string UpdatedByColumn => GetSelectedColumn(UpdatedByComboBox);

        /// <summary>
        /// Initializes the dialog.
        /// </summary>
        public SystemColumnMappingWindow(
            List<EntityColumn> availableColumns,
            TableConfiguration existingConfig,
            TableSetupDetectionResult detection = null,
            bool supportsRowVersion = true)
        {
            // Runs before anything touches the combo boxes and text blocks, because those fields
            // are assigned from the markup here.
            InitializeComponent();

            if (availableColumns == null) throw new ArgumentNullException(nameof(availableColumns));

            _detection = detection;
            _supportsRowVersion = supportsRowVersion;
            // The null-named entry lets a role be left unmapped and matches a null selection in
            // PopulateCombo.
            _choices = new List<ColumnChoice>
            {
                new ColumnChoice { ColumnName = null, DataType = string.Empty }
            };
            // A missing data type becomes "Unknown", which never passes the Byte[], DateTime or
            // String checks on Apply, so such a column always triggers a warning when mapped.
            _choices.AddRange(availableColumns
                .OrderBy(c => c.ColumnName)
                .Select(c => new ColumnChoice
                {
                    ColumnName = c.ColumnName,
                    DataType = c.DataType ?? "Unknown"
                }));

            // For each role, a non-blank configured column wins, otherwise the detected column for
            // that role is used. A name not found among the choices falls back to "(None)".
            PopulateCombo(BusinessKeyComboBox, ResolveInitialSelection(existingConfig?.BusinessKeyColumn, TableColumnRole.BusinessKey));
            // Passing null when RowVersion is unsupported selects the "(None)" entry.
            PopulateCombo(RowVersionComboBox, _supportsRowVersion ? ResolveInitialSelection(existingConfig?.RowVersionColumn, TableColumnRole.RowVersion) : null);
            PopulateCombo(CreatedAtComboBox, ResolveInitialSelection(existingConfig?.CreatedAtColumn, TableColumnRole.CreatedAt));
            PopulateCombo(UpdatedAtComboBox, ResolveInitialSelection(existingConfig?.UpdatedAtColumn, TableColumnRole.UpdatedAt));
            PopulateCombo(CreatedByComboBox, ResolveInitialSelection(existingConfig?.CreatedByColumn, TableColumnRole.CreatedBy));
            PopulateCombo(UpdatedByComboBox, ResolveInitialSelection(existingConfig?.UpdatedByColumn, TableColumnRole.UpdatedBy));

            // Collapses the RowVersion label and combo box and replaces the guidance text with a
            // message naming the current server type.
            if (!_supportsRowVersion)
            {
                RowVersionLabel.Visibility = Visibility.Collapsed;
                RowVersionComboBox.IsEnabled = false;
                RowVersionComboBox.Visibility = Visibility.Collapsed;
                RowVersionGuidanceTextBlock.Text =
                    ServerTypes.DisplayName(ThisAddIn.State?.ServerType) +
                    " does not use SQL Server RowVersion columns. ElroRia uses the configured primary key when matching rows.";
            }

            // The hint depends on whether detection produced advisory mappings, so it is set once
            // the choices are in place.
            ApplyHintTextBlock.Text = BuildApplyHint();
        }

        /// <summary>
        /// Shows the dialog and returns true if the user applied the selection.
        /// </summary>
        public static bool Show(
            System.Windows.Forms.IWin32Window owner,
            List<EntityColumn> availableColumns,
            TableConfiguration existingConfig,
            TableSetupDetectionResult detection,
            out SystemColumnMappingSelection selection,
            bool supportsRowVersion = true)
        {
            var window = new SystemColumnMappingWindow(availableColumns, existingConfig, detection, supportsRowVersion);
            // Blocks until the dialog closes. A null result, for example when the window is closed
            // without Apply or Cancel, counts as not applied.
            bool? result = WpfDialogHost.ShowDialog(window, owner);

            // Filled from the combo state even when the user cancelled, so callers must check the
            // return value before using it.
            selection = new SystemColumnMappingSelection
            {
                BusinessKeyColumn = window.BusinessKeyColumn,
                RowVersionColumn = window.RowVersionColumn,
                CreatedAtColumn = window.CreatedAtColumn,
                UpdatedAtColumn = window.UpdatedAtColumn,
                CreatedByColumn = window.CreatedByColumn,
                UpdatedByColumn = window.UpdatedByColumn
            };

            return result == true;
        }

        /// <summary>
        /// Matching is case-insensitive, so a configured "rowver" selects the column "RowVer". A
        /// null name matches the "(None)" entry, because string.Equals treats two nulls as equal.
        /// </summary>
        private void PopulateCombo(ComboBox comboBox, string selectedColumn)
        {
            comboBox.ItemsSource = _choices;
            var selected = _choices.FirstOrDefault(c =>
                string.Equals(c.ColumnName, selectedColumn, StringComparison.OrdinalIgnoreCase));
            comboBox.SelectedItem = selected ?? _choices[0];
        }

        /// <summary>
        /// A blank or whitespace-only configured name counts as unset, and only then is the
        /// detection result consulted.
        /// </summary>
        private string ResolveInitialSelection(string configuredColumn, TableColumnRole role)
        {
            if (string.IsNullOrWhiteSpace(configuredColumn))
            {
                return _detection?.GetColumn(role);
            }

            return configuredColumn;
        }

        private string BuildApplyHint()
        {
            var mappings = _detection?.Mappings;
            // A mapping is advisory when it does not apply at runtime. A single advisory mapping
            // switches the hint to the confirmation message.
            var advisoryMappings = (mappings ?? Enumerable.Empty<DetectedColumnMapping>())
                .Where(m => !m.AppliesAtRuntime)
                .ToList();

            if (advisoryMappings.Count != 0)
            {
                return "Suggested mappings come from shared setup detection. Advisory matches still need user confirmation before saving.";
            }

            return "Click Apply here, then Save Configuration on the main screen to persist these mappings.";
        }

        /// <summary>
        /// Returns null both for the "(None)" entry and when nothing is selected.
        /// </summary>
        private static string GetSelectedColumn(ComboBox comboBox)
        {
            var choice = comboBox.SelectedItem as ColumnChoice;
            return choice?.ColumnName;
        }

        /// <summary>
        /// The steps run in a fixed order: duplicate checks, then the missing-RowVersion prompt,
        /// then the RowVersion type prompt, then the timestamp and user type prompts. Any failed
        /// check or "Go Back" returns early, leaves the dialog open and keeps the selections. The
        /// business key is not part of the duplicate checks.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Maps each claimed column to the first role label that claimed it, ignoring case. For
            // example, Created timestamp "Stamp" followed by Updated timestamp "stamp" fails, and
            // the message names "Created timestamp" as the existing role.
            var existingSelections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (_supportsRowVersion && !ValidateUnique("RowVersion", RowVersionColumn, existingSelections)) return;
            if (!ValidateUnique("Created timestamp", CreatedAtColumn, existingSelections)) return;
            if (!ValidateUnique("Updated timestamp", UpdatedAtColumn, existingSelections)) return;
            if (!ValidateUnique("Created by", CreatedByColumn, existingSelections)) return;
            if (!ValidateUnique("Updated by", UpdatedByColumn, existingSelections)) return;

            var owner = WpfDialogHost.AsWin32Owner(this);

            // An empty RowVersion is allowed only after the user confirms continuing without it.
            if (_supportsRowVersion && string.IsNullOrWhiteSpace(RowVersionColumn))
            {
                var proceedWithoutRowVersion = ConfirmationDialogWindow.Show(
                    owner,
                    "RowVersion Missing",
                    "No RowVersion column is selected.\n\nElroRia can continue, but optimistic concurrency protection will be disabled for this table.\n\nDo you want to continue without RowVersion?",
                    "Continue",
                    "Go Back");

                if (!proceedWithoutRowVersion)
                {
                    return;
                }
            }

            // The type check compares the stored data type string with "Byte[]". "Unknown" or any
            // other type prompts the user to keep or go back.
            var selectedRowVersion = _supportsRowVersion ? FindChoice(RowVersionColumn) : null;
            if (_supportsRowVersion && selectedRowVersion != null &&
                !string.IsNullOrWhiteSpace(selectedRowVersion.ColumnName) &&
                !string.Equals(selectedRowVersion.DataType, "Byte[]", StringComparison.OrdinalIgnoreCase))
            {
                var keepSelection = ConfirmationDialogWindow.Show(
                    owner,
                    "RowVersion Warning",
                    "The selected RowVersion column is not a binary/rowversion type. ElroRia expects RowVersion to come from a SQL rowversion/timestamp-style column.\n\nDo you want to keep this selection anyway?",
                    "Keep Selection",
                    "Go Back");

                if (!keepSelection)
                {
                    return;
                }
            }

            // These four checks never block on their own; each one only asks the user to confirm
            // when the type looks unexpected.
            if (!ValidateExpectedType("Created timestamp", CreatedAtColumn, IsTimestampType, "DateTime/DateTimeOffset-style")) return;
            if (!ValidateExpectedType("Updated timestamp", UpdatedAtColumn, IsTimestampType, "DateTime/DateTimeOffset-style")) return;
            if (!ValidateExpectedType("Created by", CreatedByColumn, IsStringType, "string")) return;
            if (!ValidateExpectedType("Updated by", UpdatedByColumn, IsStringType, "string")) return;

            // Setting DialogResult closes the modal dialog and makes Show return true.
            DialogResult = true;
        }

        /// <summary>
        /// A blank selection passes without being recorded, so several roles may all be "(None)". A
        /// non-blank column is recorded only when it is not already claimed.
        /// </summary>
        private bool ValidateUnique(string role, string selectedColumn, IDictionary<string, string> existingSelections)
        {
            if (string.IsNullOrWhiteSpace(selectedColumn))
            {
                return true;
            }

            if (existingSelections.TryGetValue(selectedColumn, out var existingRole))
            {
                ConfirmationDialogWindow.ShowMessage(
                    this,
                    "Duplicate Mapping",
                    $"Column '{selectedColumn}' is selected for both '{existingRole}' and '{role}'.\n\nPlease choose different columns for system-managed mappings.",
                    "OK");
                return false;
            }

            existingSelections[selectedColumn] = role;
            return true;
        }

        /// <summary>
        /// Returns true when nothing is selected, when the name is not among the choices, or when
        /// the validator accepts the type. Otherwise it returns the user's answer to the
        /// keep-selection prompt.
        /// </summary>
        private bool ValidateExpectedType(string role, string selectedColumn, Func<ColumnChoice, bool> validator, string expectedTypeDescription)
        {
            if (string.IsNullOrWhiteSpace(selectedColumn))
            {
                return true;
            }

            var choice = FindChoice(selectedColumn);
            if (choice == null || validator(choice))
            {
                return true;
            }

            return ConfirmationDialogWindow.Show(
                WpfDialogHost.AsWin32Owner(this),
                $"{role} Warning",
                $"The selected column for '{role}' is '{choice.ColumnName}' with data type '{choice.DataType}'.\n\nElroRia normally expects a {expectedTypeDescription} column for this mapping.\n\nDo you want to keep this selection anyway?",
                "Keep Selection",
                "Go Back");
        }

        private ColumnChoice FindChoice(string columnName)
        {
            return _choices.FirstOrDefault(c =>
                string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only the exact type names DateTime and DateTimeOffset pass, ignoring case. "Date" or
        /// "Unknown" would prompt.
        /// </summary>
        private static bool IsTimestampType(ColumnChoice choice)
        {
            return choice != null &&
                   (string.Equals(choice.DataType, "DateTime", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(choice.DataType, "DateTimeOffset", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsStringType(ColumnChoice choice)
        {
            return choice != null &&
                   string.Equals(choice.DataType, "String", StringComparison.OrdinalIgnoreCase);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Pairs a column name with its data type string. ToString yields "(None)" for a blank
        /// name, or for example "UpdatedAt (DateTime)".
        /// </summary>
        private sealed class ColumnChoice
        {
            public string ColumnName { get; set; }
            public string DataType { get; set; }

            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(ColumnName)
                    ? "(None)"
                    : $"{ColumnName} ({DataType})";
            }
        }
    }

    /// <summary>
    /// Selected system-managed columns from the mapping dialog.
    /// </summary>
    internal sealed class SystemColumnMappingSelection
    {
        /// <summary>
        /// Selected business key column name.
        /// </summary>
        public string BusinessKeyColumn { get; set; }

        /// <summary>
        /// Selected RowVersion column name.
        /// </summary>
        public string RowVersionColumn { get; set; }

        /// <summary>
        /// Selected created-at column name.
        /// </summary>
        public string CreatedAtColumn { get; set; }

        /// <summary>
        /// Selected updated-at column name.
        /// </summary>
        public string UpdatedAtColumn { get; set; }

        /// <summary>
        /// Selected created-by column name.
        /// </summary>
        public string CreatedByColumn { get; set; }

        /// <summary>
        /// Selected updated-by column name.
        /// </summary>
        public string UpdatedByColumn { get; set; }
    }
}
