/*
 * Lets the user build a SQL filter for the current entity from column, operator and value
 * conditions, or type the SQL directly. Choosing a column loads that column's lookup values
 * through LookupCache and picks operators from its data type. Choosing an operator decides which
 * value inputs are shown. Add checks the inputs, appends a ConditionRow and rewrites the SQL box
 * from the starting filter plus FilterBuilder.BuildWhere output. Apply prefers the SQL box text,
 * validates it and exposes it as ResultSql, and Show returns true only after that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using ElroRia.Models;
using ElroRia.Services;

namespace ElroRia.UI
{
    internal partial class FilterWizardWindow : Window
    {
        /// <summary>
        /// Visible columns feed the column list, their DataType picks operators, and the full list
        /// goes to BuildWhere and to the preview load.
        /// </summary>
        private readonly List<EntityColumn> _cols;
        /// <summary>
        /// Matched to a column by ColumnName, ignoring case; the first match wins.
        /// </summary>
        private readonly List<LookupMap> _fkMaps;
        /// <summary>
        /// May be null, in which case no lookup picker is offered and "In" falls back to typed
        /// values.
        /// </summary>
        private readonly LookupCache _lookups;
        /// <summary>
        /// True only when the selected column's lookup returned at least one row; it decides
        /// whether the lookup combo replaces ValueTextBox.
        /// </summary>
        private bool _lookupInputAvailable;
        /// <summary>
        /// Trimmed filter the window opened with; it stays in front of newly generated conditions
        /// until Clear empties it.
        /// </summary>
        private string _priorSql;

        /// <summary>
        /// Set only by a successful Apply, so it stays null when the dialog is cancelled.
        /// </summary>
        public string ResultSql { get; private set; }

        public FilterWizardWindow(
            List<EntityColumn> cols,
            List<LookupMap> fkMaps,
            LookupCache lookups,
            string existingSql)
        {
            InitializeComponent();
            _cols = cols ?? new List<EntityColumn>();
            _fkMaps = fkMaps ?? new List<LookupMap>();
            _lookups = lookups;
            _priorSql = (existingSql ?? string.Empty).Trim();

            ColumnComboBox.ItemsSource = BuildColumnItems();
            // An empty type matches none of the type checks and gets the four-operator fallback
            // list.
            OperatorComboBox.ItemsSource = GetOperatorsForType(string.Empty);
            SqlTextBox.Text = _priorSql;

            // Visibility is applied once the window is loaded so the value inputs match the empty
            // operator selection from the start.
            Loaded += (_, __) =>
            {
                ColumnComboBox.Focus();
                ApplyOperatorVisibility();
            };
        }

        public static bool Show(
            IWin32Window owner,
            List<EntityColumn> cols,
            List<LookupMap> fkMaps,
            LookupCache lookups,
            string existingSql,
            out string resultSql)
        {
            var window = new FilterWizardWindow(cols, fkMaps, lookups, existingSql);
            bool? result = WpfDialogHost.ShowDialog(window, owner);
            // Read even on cancel, in which case it is null.
            resultSql = window.ResultSql;
            return result == true;
        }

        /// <summary>
        /// Builds one entry per visible column, ordered by DisplayOrder with missing orders sorted
        /// as 1000, then by name; for example orders 2, none and 5 list as 2, 5, then the unordered
        /// column.
        /// </summary>
        private List<ColumnFilterItem> BuildColumnItems()
        {
            var items = new List<ColumnFilterItem>();

            foreach (EntityColumn c in _cols.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder ?? 1000).ThenBy(c => c.ColumnName))
            {
                items.Add(new ColumnFilterItem
                {
                    DisplayText = c.ColumnName,
                    ActualColumnName = c.ColumnName,
                    IsLookupDisplay = false
                });
            }

            return items;
        }

        /// <summary>
        /// Checks run in order (date-like, numeric or boolean, string, fallback), so a type that
        /// passes more than one check gets the first list. Pure dates leave out "On (TIME)".
        /// </summary>
        private static string[] GetOperatorsForType(string dataType)
        {
            if (SqlTypeClassifier.IsDateLike(dataType))
            {
                return SqlTypeClassifier.IsPureDate(dataType)
                    ? new[] { "On (DATE)", "Before", "After", "Between", "Is Null", "Is Not Null" }
                    : new[] { "On (DATE)", "On (TIME)", "Before", "After", "Between", "Is Null", "Is Not Null" };
            }

            if (SqlTypeClassifier.IsNumeric(dataType) || SqlTypeClassifier.IsBoolean(dataType))
                return new[] { "=", "!=", ">", ">=", "<", "<=", "Between", "In", "Is Null", "Is Not Null" };

            if (SqlTypeClassifier.IsString(dataType))
                return new[] { "Contains", "Starts With", "Ends With", "=", "!=", "In", "Is Null", "Is Not Null" };

            return new[] { "=", "!=", "Is Null", "Is Not Null" };
        }

        private void UpdateOperatorList()
        {
            // With no column selected, the fallback operators are shown.
            if (!(ColumnComboBox.SelectedItem is ColumnFilterItem item))
            {
                OperatorComboBox.ItemsSource = GetOperatorsForType(string.Empty);
                OperatorComboBox.SelectedIndex = -1;
                return;
            }

            // The column is found again by name to read its DataType; an unknown name falls back
            // to the short list.
            EntityColumn col = _cols.FirstOrDefault(c =>
                c.ColumnName.Equals(item.ActualColumnName, StringComparison.OrdinalIgnoreCase));

            OperatorComboBox.ItemsSource = GetOperatorsForType(col?.DataType ?? string.Empty);
            // Selection is cleared because the previous operator may not exist in the new list.
            OperatorComboBox.SelectedIndex = -1;
        }

        private async void ColumnComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Lookup loading runs first so _lookupInputAvailable is current before
            // ApplyOperatorVisibility decides between the combo and the text box.
            await LoadLookupInputForSelectedColumnAsync();
            UpdateOperatorList();
            ApplyOperatorVisibility();
        }

        private void OperatorComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ApplyOperatorVisibility();
        }

        private async Task LoadLookupInputForSelectedColumnAsync()
        {
            // Reset first, so a column with no map, no cache or a failed load falls back to the
            // plain value box.
            _lookupInputAvailable = false;
            LookupValueComboBox.ItemsSource = null;

            if (!(ColumnComboBox.SelectedItem is ColumnFilterItem item) || _lookups == null)
                return;

            // Lookup-display items carry their own map; plain columns take the first foreign-key
            // map with the same name.
            LookupMap map = item.IsLookupDisplay
                ? item.LookupMap
                : _fkMaps.FirstOrDefault(m =>
                    m.ColumnName.Equals(item.ActualColumnName, StringComparison.OrdinalIgnoreCase));

            if (map == null)
                return;

            try
            {
                DataTable lookupData = await _lookups.GetAsync(map);
                List<LookupValueItem> items = ToLookupItems(lookupData);
                LookupValueComboBox.ItemsSource = items;
                _lookupInputAvailable = items.Count > 0;
            }
            catch (Exception)
            {
                _lookupInputAvailable = false;
                LookupValueComboBox.ItemsSource = null;
            }
        }

        /// <summary>
        /// Column 0 is the id and column 1, when present, the shown text; a one-column table shows
        /// the id itself. For example, a row (7, "Red") gives display "Red" and id "7". Null cells
        /// become empty strings.
        /// </summary>
        private static List<LookupValueItem> ToLookupItems(DataTable lookupData)
        {
            var list = new List<LookupValueItem>();

            if (lookupData == null)
                return list;

            foreach (DataRow row in lookupData.Rows)
            {
                string display = row.ItemArray.Length > 1 ? row[1]?.ToString() : row[0]?.ToString();
                string id = row[0]?.ToString();
                list.Add(new LookupValueItem { DisplayText = display ?? string.Empty, IdValue = id ?? string.Empty });
            }

            return list;
        }

        /// <summary>
        /// With no operator selected, op is empty, so needsValue is true and a value input shows.
        /// "In" hides both single-value inputs because its values come from a picker window, but it
        /// keeps the label and hint. "Between" adds the second box, and the lookup combo replaces
        /// the first box whenever lookup values exist.
        /// </summary>
        private void ApplyOperatorVisibility()
        {
            string op = Convert.ToString(OperatorComboBox.SelectedItem);

            bool isBetween = string.Equals(op, "Between", StringComparison.OrdinalIgnoreCase);
            bool isIn = string.Equals(op, "In", StringComparison.OrdinalIgnoreCase);
            bool needsValue = !string.Equals(op, "Is Null", StringComparison.OrdinalIgnoreCase)
                              && !string.Equals(op, "Is Not Null", StringComparison.OrdinalIgnoreCase)
                              && !isIn;

            ValueLabel.Visibility = needsValue || isIn ? Visibility.Visible : Visibility.Collapsed;
            InHintText.Visibility = isIn ? Visibility.Visible : Visibility.Collapsed;

            ValueTextBox.Visibility = needsValue && !_lookupInputAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;

            LookupValueComboBox.Visibility = needsValue && _lookupInputAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;

            AndLabel.Visibility = isBetween ? Visibility.Visible : Visibility.Collapsed;
            Value2TextBox.Visibility = isBetween ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Errors from the async work surface through this async void handler.
            await AddConditionAsync();
        }

        /// <summary>
        /// Requires a column and an operator, gathers one or two values according to the operator,
        /// checks date values for date-type operators, then stores the condition as raw strings for
        /// FilterBuilder.
        /// </summary>
        private async Task AddConditionAsync()
        {
            if (!(ColumnComboBox.SelectedItem is ColumnFilterItem item))
            {
                ConfirmationDialogWindow.ShowMessage(this, "Filter Builder", "Please select a column.", "OK");
                return;
            }

            string op = Convert.ToString(OperatorComboBox.SelectedItem);
            if (string.IsNullOrWhiteSpace(op))
            {
                ConfirmationDialogWindow.ShowMessage(this, "Filter Builder", "Please select an operator.", "OK");
                return;
            }

            string value1;
            string value2;

            if (string.Equals(op, "In", StringComparison.OrdinalIgnoreCase))
            {
                LookupMap map = item.IsLookupDisplay
                    ? item.LookupMap
                    : _fkMaps.FirstOrDefault(m =>
                        m.ColumnName.Equals(item.ActualColumnName, StringComparison.OrdinalIgnoreCase));

                // With a lookup map and cache, values are picked from the lookup data as ids
                // rather than display text; otherwise they are typed into InValuesWindow.
                if (map != null && _lookups != null)
                {
                    try
                    {
                        DataTable lookupData = await _lookups.GetAsync(map);
                        var picker = new LookupMultiSelectWindow(lookupData, useDisplayValue: false)
                        {
                            Owner = this
                        };
                        // Cancelling either picker adds nothing and keeps the current inputs.
                        if (picker.ShowDialog() != true)
                            return;

                        value1 = picker.SelectedValues;
                        value2 = string.Empty;
                    }
                    catch (Exception ex)
                    {
                        ConfirmationDialogWindow.ShowMessage(
                            this,
                            "Filter Builder",
                            "Failed to load lookup data:\r\n" + ex.Message,
                            "OK");
                        return;
                    }
                }
                else
                {
                    var inWindow = new InValuesWindow { Owner = this };
                    if (inWindow.ShowDialog() != true)
                        return;

                    value1 = inWindow.Values;
                    value2 = string.Empty;
                }
            }
            else
            {
                // The lookup selection is used only when the combo is shown and an item is chosen;
                // its id is stored, while the second value always comes from Value2TextBox.
                if (LookupValueComboBox.Visibility == Visibility.Visible
                    && LookupValueComboBox.SelectedItem is LookupValueItem lookupItem)
                {
                    value1 = lookupItem.IdValue;
                    value2 = Value2TextBox.Text ?? string.Empty;
                }
                else
                {
                    value1 = ValueTextBox.Text ?? string.Empty;
                    value2 = Value2TextBox.Text ?? string.Empty;
                }
            }

            // Blank values skip parsing, so an empty value is passed on as it is.
            if (IsDateFilterOperator(op))
            {
                if (!string.IsNullOrWhiteSpace(value1) && !TryParseFilterDate(value1))
                {
                    ConfirmationDialogWindow.ShowMessage(
                        this,
                        "Filter Builder",
                        "'" + value1 + "' is not a valid date or date-time value.\n\n"
                        + "Expected format: yyyy-MM-dd or yyyy-MM-dd HH:mm:ss",
                        "OK");
                    return;
                }

                if (string.Equals(op, "Between", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(value2)
                    && !TryParseFilterDate(value2))
                {
                    ConfirmationDialogWindow.ShowMessage(
                        this,
                        "Filter Builder",
                        "'" + value2 + "' is not a valid date or date-time value.\n\n"
                        + "Expected format: yyyy-MM-dd or yyyy-MM-dd HH:mm:ss",
                        "OK");
                    return;
                }
            }

            var condition = new FilterBuilder.Condition
            {
                Column = item.ActualColumnName,
                Operator = op,
                Value1 = value1,
                Value2 = value2
            };

            // The row keeps the condition for BuildWhere, and the SQL box is regenerated from all
            // rows after the inputs are reset.
            ConditionsListBox.Items.Add(new ConditionRow(condition));
            ResetInputs();
            UpdateSqlPreview();
        }

        /// <summary>
        /// Clears every input and the lookup state so the next condition starts from a blank column
        /// and operator.
        /// </summary>
        private void ResetInputs()
        {
            ValueTextBox.Text = string.Empty;
            Value2TextBox.Text = string.Empty;
            LookupValueComboBox.SelectedIndex = -1;
            ColumnComboBox.SelectedIndex = -1;
            OperatorComboBox.SelectedIndex = -1;
            _lookupInputAvailable = false;
            LookupValueComboBox.ItemsSource = null;
            ApplyOperatorVisibility();
        }

        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            // Started without awaiting; the async method catches its own errors and reports them
            // in a message.
            PreviewCurrentFilterAsync();
        }

        /// <summary>
        /// Builds the same SQL that Apply would use, loads the current entity's rows with it
        /// through the data service, and reports only the row count. Any failure, including a
        /// missing data service, is shown as "Preview failed".
        /// </summary>
        private async void PreviewCurrentFilterAsync()
        {
            try
            {
                string filterSql = BuildSql();
                var dataService = ThisAddIn.Data
                    ?? throw new InvalidOperationException("The data service is not initialized.");
                DataTable data = await dataService.LoadEntityAsync(
                    ThisAddIn.State.CurrentEntity,
                    _cols,
                    filterSql);

                ConfirmationDialogWindow.ShowMessage(
                    this,
                    "Preview",
                    string.Format("Filter matches {0} rows", data.Rows.Count),
                    "OK");
            }
            catch (Exception ex)
            {
                ConfirmationDialogWindow.ShowMessage(this, "Preview", "Preview failed:\r\n" + ex.Message, "OK");
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ConditionsListBox.Items.Clear();
            SqlTextBox.Text = string.Empty;
            // Dropping _priorSql stops later Adds from bringing the starting filter back.
            _priorSql = string.Empty;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            string result = BuildSql();

            try
            {
                // An ArgumentException is shown as a warning and the window stays open without
                // setting ResultSql.
                FilterBuilder.ValidateAdditionalFilter(result);
            }
            catch (ArgumentException ex)
            {
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "Invalid filter",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            ResultSql = result;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Non-blank SQL box text wins, so manual edits and the combined preview are what get
        /// applied. The generated clause is used only when the box is blank, and then without
        /// _priorSql. The dialect comes from the current state's server type.
        /// </summary>
        private string BuildSql()
        {
            var conditions = ConditionsListBox.Items.Cast<ConditionRow>().Select(row => row.Condition).ToList();
            string generated = FilterBuilder.BuildWhere(conditions, _cols, ServerTypes.DialectFor(ThisAddIn.State?.ServerType));
            string manual = (SqlTextBox.Text ?? string.Empty).Trim();

            return string.IsNullOrWhiteSpace(manual) ? generated : manual;
        }

        private void UpdateSqlPreview()
        {
            var conditions = ConditionsListBox.Items.Cast<ConditionRow>().Select(row => row.Condition).ToList();
            // Null output is treated like having no conditions.
            string generated = FilterBuilder.BuildWhere(conditions, _cols, ServerTypes.DialectFor(ThisAddIn.State?.ServerType)) ?? string.Empty;

            // Earlier filter text is kept, bracketed so an OR in it stays local, and joined with
            // AND, e.g. "A=1 OR A=2" plus "(B=2)" gives "(A=1 OR A=2) AND (B=2)".
            if (!string.IsNullOrWhiteSpace(_priorSql) && !string.IsNullOrWhiteSpace(generated))
                SqlTextBox.Text = "(" + _priorSql + ") AND " + generated;
            else if (!string.IsNullOrWhiteSpace(generated))
                SqlTextBox.Text = generated;
            else
                SqlTextBox.Text = _priorSql;
        }

        /// <summary>
        /// "Between" is in this set for every column type, so its values are parsed as dates
        /// whatever the column is.
        /// </summary>
        private static bool IsDateFilterOperator(string op)
        {
            return string.Equals(op, "On (DATE)", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(op, "On (TIME)", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(op, "Before", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(op, "After", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(op, "Between", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the current culture and then the invariant culture, allowing surrounding and inner
        /// whitespace, so "yyyy-MM-dd" input parses in any culture. The parsed value is discarded,
        /// and the raw text is what gets stored.
        /// </summary>
        private static bool TryParseFilterDate(string s)
        {
            DateTime parsed;
            return DateTime.TryParse(s,
                       CultureInfo.CurrentCulture,
                       DateTimeStyles.AssumeLocal | DateTimeStyles.AllowInnerWhite |
                       DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite,
                       out parsed)
                   || DateTime.TryParse(s,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeLocal | DateTimeStyles.AllowInnerWhite |
                       DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite,
                       out parsed);
        }

        /// <summary>
        /// DisplayText is shown in the combo; ActualColumnName is the name used for matching
        /// columns and maps and for the stored condition.
        /// </summary>
        private sealed class ColumnFilterItem
        {
            public string DisplayText { get; set; }
            public string ActualColumnName { get; set; }
            public bool IsLookupDisplay { get; set; }
            public LookupMap LookupMap { get; set; }
        }

        /// <summary>
        /// IdValue is what a condition stores; DisplayText is only shown.
        /// </summary>
        private sealed class LookupValueItem
        {
            public string DisplayText { get; set; }
            public string IdValue { get; set; }
        }

        /// <summary>
        /// Keeps the condition for SQL generation and fixes its list text once, when the row is
        /// created.
        /// </summary>
        private sealed class ConditionRow
        {
            public ConditionRow(FilterBuilder.Condition condition)
            {
                Condition = condition;
                DisplayText = Format(condition);
            }

            public FilterBuilder.Condition Condition { get; }
            public string DisplayText { get; }

            /// <summary>
            /// "In" shows a count of non-blank lines instead of the values; for example
            /// "a\r\nb\r\n\r\n" splits into "a\r", "b\r", "\r" and "", which counts as 2 values.
            /// </summary>
            private static string Format(FilterBuilder.Condition condition)
            {
                if (condition == null)
                    return string.Empty;

                if (string.Equals(condition.Operator, "Is Null", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(condition.Operator, "Is Not Null", StringComparison.OrdinalIgnoreCase))
                {
                    return condition.Column + " " + condition.Operator;
                }

                if (string.Equals(condition.Operator, "Between", StringComparison.OrdinalIgnoreCase))
                    return condition.Column + " " + condition.Operator + " " + condition.Value1 + " and " + condition.Value2;

                if (string.Equals(condition.Operator, "In", StringComparison.OrdinalIgnoreCase))
                {
                    int count = (condition.Value1 ?? string.Empty).Split('\n')
                        .Count(s => s.Trim('\r').Length > 0);
                    return condition.Column + " " + condition.Operator + " (" + count + " values)";
                }

                return condition.Column + " " + condition.Operator + " " + condition.Value1;
            }
        }
    }
}
