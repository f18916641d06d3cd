/*
 * Turns a set of per-column filter rows into one WHERE clause and will only hand that clause back
 * once a row count for exactly that clause has come back within the threshold. The constructor
 * builds one row per visible column. Each row reports edits through its Changed event and converts
 * its inputs into a FilterBuilder.Condition. Check Count sends the built clause to the supplied
 * counting callback and records both the clause and its count. Any later edit that alters the
 * clause wipes that record. The caller reads the outcome from DialogResult, FilterWhereClause and
 * LoadAnyway after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ElroRia.Models;
using ElroRia.Services;

namespace ElroRia.UI
{
    /// <summary>
    /// Let a user cut a large table down before it is loaded.
    ///
    /// This dialog names the table and what it holds, lists every visible column,
    /// and lets the user build a WHERE clause out of conditions on those columns
    /// before checking the matching row count and, only once that check passes,
    /// loading just those rows. Loading everything past the limit is offered as a
    /// separate, confirmed way out.
    /// </summary>
    internal partial class LargeDatasetFilterDialog : Window
    {
        /// <summary>
        /// Chooses the brush SetStatus applies to the status text; Warning uses the primary text
        /// brush rather than a colour of its own.
        /// </summary>
        private enum StatusKind
        {
            Neutral,
            Success,
            Warning,
            Error
        }

        /// <summary>
        /// Schema-qualified name used only inside user-facing messages.
        /// </summary>
        private readonly string _qualifiedTable;
        /// <summary>
        /// Count supplied by the caller. It is kept unchanged for the "load all" label and the
        /// explanation, and restored by ClearButton_Click; null is shown as "an unknown number of".
        /// </summary>
        private readonly long? _initialRowCount;
        /// <summary>
        /// Compared with a strict greater-than everywhere, so a count equal to the threshold counts
        /// as within the limit.
        /// </summary>
        private readonly int _threshold;
        private readonly SqlDialect _dialect;
        private readonly List<EntityColumn> _meta;
        /// <summary>
        /// Receives the clause from BuildWhereClause and is always called with
        /// CancellationToken.None, so a count in progress cannot be cancelled from here.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<long>> _getRowCount;

        /// <summary>
        /// Holds the rows in on-screen order, which is also the order their conditions reach
        /// FilterBuilder.
        /// </summary>
        private readonly List<FilterRow> _rows = new List<FilterRow>();

        /// <summary>
        /// Starts at the initial count, then holds the result of the last successful count; set to
        /// null when an edit or a failed count makes it stale.
        /// </summary>
        private long? _currentRowCount;
        /// <summary>
        /// The clause that _currentRowCount belongs to. Null means no confirmed count exists; it is
        /// never blank, because CheckCountButton_Click refuses blank clauses.
        /// </summary>
        private string _countedClause;

        /// <summary>
        /// The WHERE clause to load with, or null if no filter was applied.
        /// </summary>
        public string FilterWhereClause { get; private set; }

        /// <summary>
        /// True when the user chose to load past the limit instead of filtering.
        /// </summary>
        public bool LoadAnyway { get; private set; }

        /// <summary>
        /// Copies the column list with ToList, so later changes to the caller's list do not affect
        /// the rows; a null list yields a dialog with no rows, and a null callback throws at once.
        /// </summary>
        public LargeDatasetFilterDialog(
            List<EntityColumn> cols,
            string schemaName,
            string tableName,
            long? initialRowCount,
            int threshold,
            SqlDialect dialect,
            Func<string, CancellationToken, Task<long>> getRowCount)
        {
            // For example, schema "dbo" and table "Orders" give "dbo.Orders", while a blank schema
            // gives just "Orders".
            _qualifiedTable = string.IsNullOrWhiteSpace(schemaName) ? tableName : $"{schemaName}.{tableName}";
            _initialRowCount = initialRowCount;
            _currentRowCount = initialRowCount;
            _threshold = threshold;
            _dialect = dialect;
            _meta = (cols ?? new List<EntityColumn>()).ToList();
            _getRowCount = getRowCount ?? throw new ArgumentNullException(nameof(getRowCount));

            // Must run before anything below, because those calls touch named XAML elements and
            // window resources.
            InitializeComponent();

            ExplanationText.Text = BuildExplanation();
            StatusText.Text = "Add one or more conditions, then choose Check Count to see how many rows they return.";
            // No clause has been counted yet at this point, so the bypass button starts visible
            // and offers to load all rows.
            UpdateBypassLabel();

            BuildRows();

            // Focus is deferred to Loaded because the search box cannot take focus before the
            // window is shown.
            Loaded += (_, __) => SearchBox.Focus();
        }

        /// <summary>
        /// With 1250000 rows and a threshold of 100000 in en-US this reads "dbo.Orders contains
        /// 1,250,000 rows, more than the 100,000-row limit…"; the interpolation formats with the
        /// current culture.
        /// </summary>
        private string BuildExplanation()
        {
            var count = DescribeCount(_initialRowCount);
            return $"{_qualifiedTable} contains {count} rows, more than the {_threshold:N0}-row " +
                   "limit for a comfortable load. Narrow it down below, or load it all anyway if you really do need every row.";
        }

        private static string DescribeCount(long? count)
        {
            // N0 gives grouped digits with no decimals, for example 1234567 becomes "1,234,567" in
            // en-US.
            return count.HasValue ? count.Value.ToString("N0", CultureInfo.CurrentCulture) : "an unknown number of";
        }

        private void BuildRows()
        {
            // Drops null and hidden columns. Date-like columns come first, because
            // OrderByDescending on a bool puts true first. Then comes DisplayOrder with missing
            // values last, and then the name regardless of case.
            var ordered = _meta
                .Where(c => c != null && c.IsVisible)
                .OrderByDescending(c => SqlTypeClassifier.IsDateLike(c.DataType))
                .ThenBy(c => c.DisplayOrder ?? int.MaxValue)
                .ThenBy(c => c.ColumnName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var column in ordered)
            {
                FilterRow row;
                // The same classifier check as the sort picks the row type, so every date-picker
                // row sits above every text row.
                if (SqlTypeClassifier.IsDateLike(column.DataType))
                    row = new DateFilterRow(column, this);
                else
                    row = new ValueFilterRow(column, this);

                // Every row reports to the same handler, so an edit anywhere can invalidate the
                // confirmed count.
                row.Changed += OnFilterRowChanged;
                _rows.Add(row);
                // Panel children are added in the same order as _rows.
                RowsPanel.Children.Add(row.Container);
            }
        }

        // -- shared row chrome ---------------------------------------------

        private abstract class FilterRow
        {
            /// <summary>
            /// Base for both row kinds; subclasses must assign OperatorCombo and Container in their
            /// constructors.
            /// </summary>
            protected FilterRow(EntityColumn column) { Column = column; }

            public EntityColumn Column { get; }
            /// <summary>
            /// A null column name becomes empty, so the search and condition code never read null.
            /// </summary>
            public string ColumnName => Column.ColumnName ?? string.Empty;
            public Grid Container { get; protected set; }
            /// <summary>
            /// Assigned by each subclass constructor before its first ApplyOperatorLayout call,
            /// which reads SelectedOperator through it.
            /// </summary>
            protected ComboBox OperatorCombo;

            /// <summary>
            /// Raised after every operator change and every input edit; BuildRows connects it to
            /// OnFilterRowChanged.
            /// </summary>
            public event Action Changed;
            protected void RaiseChanged() { Changed?.Invoke(); }

            /// <summary>
            /// No selection or a non-string item gives an empty operator.
            /// </summary>
            protected string SelectedOperator => OperatorCombo.SelectedItem as string ?? string.Empty;
            /// <summary>
            /// True for operators the catalog marks as valueless; such rows count as filled with no
            /// input at all.
            /// </summary>
            protected bool IsNullOperator => FilterOperatorCatalog.IsValuelessOperator(SelectedOperator);

            /// <summary>True once the user has typed or picked something usable.</summary>
            public abstract bool HasValue { get; }

            /// <summary>Reset to untouched, ready to take no part in a filter.</summary>
            public abstract void Clear();

            /// <summary>The entered value as a <see cref="FilterBuilder.Condition"/>, or null if the row is blank/incomplete.</summary>
            public abstract FilterBuilder.Condition ToCondition();
        }

        // -- value filter rows (text / numeric) -----------------------------

        private sealed class ValueFilterRow : FilterRow
        {
            /// <summary>
            /// The single value, the lower bound of a range, or the raw text of a list.
            /// </summary>
            private readonly TextBox _first;
            /// <summary>
            /// Upper bound, shown only for range operators.
            /// </summary>
            private readonly TextBox _second;
            private readonly TextBlock _andLabel;

            /// <summary>
            /// The value area splits into two equal star columns around an auto-sized "and", so
            /// both range boxes get the same width.
            /// </summary>
            public ValueFilterRow(EntityColumn column, LargeDatasetFilterDialog owner) : base(column)
            {
                var grid = BuildRowGrid();

                var label = owner.BuildLabel(column, emphasise: false);
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                // The first operator the catalog lists for this column becomes the default, and
                // Clear returns to it.
                OperatorCombo = owner.BuildOperatorCombo(FilterOperatorCatalog.ForColumn(column));
                Grid.SetColumn(OperatorCombo, 1);
                grid.Children.Add(OperatorCombo);

                var valueGrid = new Grid();
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                _first = new TextBox { Style = (Style)owner.FindResource("RowInputStyle") };
                Grid.SetColumn(_first, 0);
                valueGrid.Children.Add(_first);

                _andLabel = new TextBlock
                {
                    Text = "and",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0),
                    Foreground = (System.Windows.Media.Brush)owner.FindResource("TextMutedBrush")
                };
                Grid.SetColumn(_andLabel, 1);
                valueGrid.Children.Add(_andLabel);

                _second = new TextBox { Style = (Style)owner.FindResource("RowInputStyle") };
                Grid.SetColumn(_second, 2);
                valueGrid.Children.Add(_second);

                Grid.SetColumn(valueGrid, 2);
                grid.Children.Add(valueGrid);

                // Layout is updated before Changed is raised, so HasValue and the search already
                // see the new visibility of the second box.
                OperatorCombo.SelectionChanged += (_, __) => { ApplyOperatorLayout(); RaiseChanged(); };
                _first.TextChanged += (_, __) => RaiseChanged();
                _second.TextChanged += (_, __) => RaiseChanged();

                // Sets visibility for the default operator; SelectionChanged did not fire for the
                // initial selection made in BuildOperatorCombo.
                ApplyOperatorLayout();
                Container = grid;
            }

            /// <summary>
            /// A valueless operator makes the first box Hidden rather than Collapsed, so it keeps
            /// its space and the "and" and second box do not shift sideways.
            /// </summary>
            private void ApplyOperatorLayout()
            {
                var isRange = FilterOperatorCatalog.IsRangeOperator(SelectedOperator);
                _andLabel.Visibility = isRange ? Visibility.Visible : Visibility.Collapsed;
                _second.Visibility = isRange ? Visibility.Visible : Visibility.Collapsed;

                var isList = FilterOperatorCatalog.IsListOperator(SelectedOperator);
                var isNull = IsNullOperator;
                _first.Visibility = isNull ? Visibility.Hidden : Visibility.Visible;
                _first.ToolTip = isList ? "Separate multiple values with commas or new lines." : null;
            }

            /// <summary>
            /// Text in a hidden second box is ignored. A range with only its second box filled
            /// reports true here even though ToCondition returns null for it.
            /// </summary>
            public override bool HasValue
            {
                get
                {
                    if (IsNullOperator)
                        return true;
                    if (!string.IsNullOrWhiteSpace(_first.Text))
                        return true;
                    return _second.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(_second.Text);
                }
            }

            /// <summary>
            /// Clearing the boxes and resetting the operator raise Changed. Layout is applied
            /// explicitly because SelectionChanged does not fire when index 0 was already selected.
            /// </summary>
            public override void Clear()
            {
                _first.Clear();
                _second.Clear();
                OperatorCombo.SelectedIndex = 0;
                ApplyOperatorLayout();
            }

            /// <summary>
            /// Values are passed on as trimmed text with no type check here. A blank single value,
            /// or a range missing either end, yields null, so the row takes no part in the clause.
            /// </summary>
            public override FilterBuilder.Condition ToCondition()
            {
                if (IsNullOperator)
                    return new FilterBuilder.Condition { Column = ColumnName, Operator = SelectedOperator };

                var first = (_first.Text ?? string.Empty).Trim();
                if (first.Length == 0)
                    return null;

                if (FilterOperatorCatalog.IsRangeOperator(SelectedOperator))
                {
                    var second = (_second.Text ?? string.Empty).Trim();
                    if (second.Length == 0)
                        return null;
                    return new FilterBuilder.Condition { Column = ColumnName, Operator = SelectedOperator, Value1 = first, Value2 = second };
                }

                if (FilterOperatorCatalog.IsListOperator(SelectedOperator))
                {
                    // Commas and new lines are both separators. For example "A, B\r\n,C" splits
                    // into "A", " B\r" and "C", which are trimmed and rejoined as "A\nB\nC".
                    first = string.Join("\n", first
                        .Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(part => part.Trim('\r', ' '))
                        .Where(part => part.Length > 0));
                    // Input made only of separators and spaces, such as ", ,", leaves nothing and
                    // so counts as blank.
                    if (first.Length == 0)
                        return null;
                }

                return new FilterBuilder.Condition { Column = ColumnName, Operator = SelectedOperator, Value1 = first };
            }
        }

        // -- date filter rows -------------------------------------------------

        private sealed class DateFilterRow : FilterRow
        {
            /// <summary>
            /// The single date or the start of a range.
            /// </summary>
            private readonly DatePicker _start;
            /// <summary>
            /// End of a range, shown only for range operators.
            /// </summary>
            private readonly DatePicker _end;
            private readonly TextBlock _andLabel;

            /// <summary>
            /// Date rows get an emphasised label, which sets them apart from the text rows listed
            /// below them.
            /// </summary>
            public DateFilterRow(EntityColumn column, LargeDatasetFilterDialog owner) : base(column)
            {
                var grid = BuildRowGrid();

                var label = owner.BuildLabel(column, emphasise: true);
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                OperatorCombo = owner.BuildOperatorCombo(FilterOperatorCatalog.ForColumn(column));
                Grid.SetColumn(OperatorCombo, 1);
                grid.Children.Add(OperatorCombo);

                var valueGrid = new Grid();
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                _start = new DatePicker { Style = (Style)owner.FindResource("RowDateStyle") };
                Grid.SetColumn(_start, 0);
                valueGrid.Children.Add(_start);

                _andLabel = new TextBlock
                {
                    Text = "and",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0),
                    Foreground = (System.Windows.Media.Brush)owner.FindResource("TextMutedBrush")
                };
                Grid.SetColumn(_andLabel, 1);
                valueGrid.Children.Add(_andLabel);

                _end = new DatePicker { Style = (Style)owner.FindResource("RowDateStyle") };
                Grid.SetColumn(_end, 2);
                valueGrid.Children.Add(_end);

                Grid.SetColumn(valueGrid, 2);
                grid.Children.Add(valueGrid);

                OperatorCombo.SelectionChanged += (_, __) => { ApplyOperatorLayout(); RaiseChanged(); };
                // Changed is raised only when a date is picked or cleared.
                _start.SelectedDateChanged += (_, __) => RaiseChanged();
                _end.SelectedDateChanged += (_, __) => RaiseChanged();

                ApplyOperatorLayout();
                Container = grid;
            }

            /// <summary>
            /// Matches the text-row layout, except that no tooltip is set.
            /// </summary>
            private void ApplyOperatorLayout()
            {
                var isRange = FilterOperatorCatalog.IsRangeOperator(SelectedOperator);
                _andLabel.Visibility = isRange ? Visibility.Visible : Visibility.Collapsed;
                _end.Visibility = isRange ? Visibility.Visible : Visibility.Collapsed;
                _start.Visibility = IsNullOperator ? Visibility.Hidden : Visibility.Visible;
            }

            /// <summary>
            /// A date left in a hidden end picker does not count, mirroring the text rows.
            /// </summary>
            public override bool HasValue
            {
                get
                {
                    if (IsNullOperator)
                        return true;
                    if (_start.SelectedDate.HasValue)
                        return true;
                    return _end.Visibility == Visibility.Visible && _end.SelectedDate.HasValue;
                }
            }

            /// <summary>
            /// The same reset as the text rows, with layout applied explicitly for the same reason.
            /// </summary>
            public override void Clear()
            {
                _start.SelectedDate = null;
                _end.SelectedDate = null;
                OperatorCombo.SelectedIndex = 0;
                ApplyOperatorLayout();
            }

            /// <summary>
            /// Times are dropped with Date and written as invariant yyyy-MM-dd, so the clause text
            /// does not depend on the user's culture.
            /// </summary>
            public override FilterBuilder.Condition ToCondition()
            {
                string Format(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                if (IsNullOperator)
                    return new FilterBuilder.Condition { Column = ColumnName, Operator = SelectedOperator };

                if (!_start.SelectedDate.HasValue)
                    return null;

                if (FilterOperatorCatalog.IsRangeOperator(SelectedOperator))
                {
                    if (!_end.SelectedDate.HasValue)
                        return null;

                    var start = _start.SelectedDate.Value.Date;
                    var end = _end.SelectedDate.Value.Date;
                    // Reversed bounds are swapped: picking the 10th as start and the 1st of the
                    // same month as end gives Value1 the 1st and Value2 the 10th.
                    if (end < start)
                    {
                        var swap = start;
                        start = end;
                        end = swap;
                    }

                    return new FilterBuilder.Condition
                    {
                        Column = ColumnName,
                        Operator = SelectedOperator,
                        Value1 = Format(start),
                        Value2 = Format(end)
                    };
                }

                // For non-range operators only the start picker is read, even if an end date is
                // still set from an earlier range choice.
                return new FilterBuilder.Condition
                {
                    Column = ColumnName,
                    Operator = SelectedOperator,
                    Value1 = Format(_start.SelectedDate.Value.Date)
                };
            }
        }

        /// <summary>
        /// Fixed 200 and 140 pixel columns keep labels and operator boxes aligned from row to row.
        /// </summary>
        private static Grid BuildRowGrid()
        {
            return new Grid
            {
                Margin = new Thickness(0, 3, 0, 3),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(200) },
                    new ColumnDefinition { Width = new GridLength(140) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
        }

        /// <summary>
        /// The tooltip shows the SQL type when present and otherwise DataType. Long names are cut
        /// with an ellipsis, so the tooltip is the only place they appear in full.
        /// </summary>
        private TextBlock BuildLabel(EntityColumn col, bool emphasise)
        {
            var label = new TextBlock
            {
                Text = col.ColumnName,
                ToolTip = $"{col.ColumnName}  ({col.SqlDataType ?? col.DataType})",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)this.FindResource("TextLabelBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };
            if (emphasise)
                label.FontWeight = FontWeights.SemiBold;

            return label;
        }

        /// <summary>
        /// Selecting index 0 here sets the default operator before any event handlers are attached,
        /// so building a row raises no Changed event.
        /// </summary>
        private ComboBox BuildOperatorCombo(IEnumerable<string> operators)
        {
            var combo = new ComboBox { Style = (Style)FindResource("RowOperatorStyle") };
            foreach (var op in operators)
                combo.Items.Add(op);
            combo.SelectedIndex = 0;
            return combo;
        }

        // -- search / placeholder ----------------------------------------------

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Matching is a case-insensitive substring test on the column name, so "date" keeps
            // "OrderDate". The event arguments are never read, which lets ClearButton_Click call
            // this with null.
            var query = (SearchBox.Text ?? string.Empty).Trim();
            SearchPlaceholder.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            var anyVisible = false;
            foreach (var row in _rows)
            {
                // Rows with a value already entered stay visible regardless of the
                // filter - hiding a condition the user can't see would be far more
                // confusing than showing an extra row.
                var keep = query.Length == 0
                           || row.ColumnName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                           || row.HasValue;
                row.Container.Visibility = keep ? Visibility.Visible : Visibility.Collapsed;
                anyVisible |= keep;
            }

            // Shown only when the query hides every row.
            NoMatchText.Visibility = anyVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        // -- filter state ---------------------------------------------------

        /// <summary>
        /// Called whenever any row is edited. An edit that changes the clause from the
        /// one last counted invalidates that count and disables loading until it is
        /// checked again, so only a clause that has actually been confirmed under the
        /// threshold can ever load.
        /// </summary>
        private void OnFilterRowChanged()
        {
            // Nothing is confirmed, so there is nothing to invalidate.
            if (_countedClause == null)
                return;

            // A null clause becomes empty, so removing every condition always counts as a change.
            // Edits that leave the clause text the same, such as adding trailing spaces, keep the
            // confirmed count.
            if (string.Equals(_countedClause, BuildWhereClause() ?? string.Empty, StringComparison.Ordinal))
                return;

            _countedClause = null;
            _currentRowCount = null;
            LoadDataButton.IsEnabled = false;
            UpdateBypassLabel();
            SetStatus("Conditions changed — choose Check Count again.", StatusKind.Neutral);
        }

        /// <summary>
        /// Once a counted filter has come back over the limit, the bypass button offers
        /// to load that many rows. When a counted filter is within the limit it is
        /// hidden. Otherwise it offers to skip filtering altogether, and says exactly
        /// how many rows that is.
        /// </summary>
        private void UpdateBypassLabel()
        {
            // Both values are needed, since a failed count clears them together.
            var filterCounted = _countedClause != null && _currentRowCount.HasValue;

            // With a threshold of 100000, a counted result of 250000 relabels the button "Load
            // 250,000 rows anyway".
            if (filterCounted && _currentRowCount.Value > _threshold)
            {
                LoadAnywayButton.Content = $"Load {_currentRowCount.Value:N0} rows anyway";
                LoadAnywayButton.Visibility = Visibility.Visible;
                return;
            }

            // A counted result from 1 up to the threshold hides the button. A count of 0 falls
            // through and shows the load-all label again.
            var waitingSmaller = filterCounted
                && _currentRowCount.Value > 0
                && _currentRowCount.Value <= _threshold;

            LoadAnywayButton.Visibility = waitingSmaller ? Visibility.Collapsed : Visibility.Visible;
            LoadAnywayButton.Content = $"Load all {DescribeCount(_initialRowCount)} rows without filtering";
        }

        /// <summary>
        /// Rows stay editable while the count runs. The result is stored against the clause built
        /// before the await, and LoadDataButton_Click compares the current clause with it again.
        /// </summary>
        private async void CheckCountButton_Click(object sender, RoutedEventArgs e)
        {
            var clause = BuildWhereClause();
            if (string.IsNullOrWhiteSpace(clause))
            {
                SetStatus("Enter at least one filter value before checking the count.", StatusKind.Warning);
                return;
            }

            // Disabling the button prevents a second count from starting while this one is in
            // flight.
            CheckCountButton.IsEnabled = false;
            var previousContent = CheckCountButton.Content;
            CheckCountButton.Content = "Checking…";
            SetStatus("Counting matching rows…", StatusKind.Neutral);

            try
            {
                // Awaited from the UI thread, so the lines that follow run back on it and can
                // touch controls.
                var count = await _getRowCount(clause, CancellationToken.None);
                _currentRowCount = count;
                _countedClause = clause;

                var overLimit = count > _threshold;
                LoadDataButton.IsEnabled = !overLimit;

                // A zero count disables loading even though it is within the limit; the count is
                // still recorded, so the bypass label reverts to load-all.
                if (count == 0)
                {
                    SetStatus("That filter matches no rows. Loosen it before loading.", StatusKind.Warning);
                    LoadDataButton.IsEnabled = false;
                }
                else if (overLimit)
                {
                    SetStatus($"{count:N0} rows match, still over the {_threshold:N0}-row limit. Add another condition.", StatusKind.Warning);
                }
                else
                {
                    SetStatus($"{count:N0} rows match — within the {_threshold:N0}-row limit. Ready to load.", StatusKind.Success);
                }

                UpdateBypassLabel();
            }
            catch (Exception ex)
            {
                // Any failure discards the confirmed state, so loading stays blocked until a count
                // succeeds.
                _currentRowCount = null;
                _countedClause = null;
                LoadDataButton.IsEnabled = false;
                UpdateBypassLabel();
                SetStatus($"Could not count rows: {ex.Message}", StatusKind.Error);
            }
            finally
            {
                // Runs on success and failure alike, so the button never stays stuck on
                // "Checking…".
                CheckCountButton.IsEnabled = true;
                CheckCountButton.Content = previousContent;
            }
        }

        private void LoadDataButton_Click(object sender, RoutedEventArgs e)
        {
            // The clause is rebuilt rather than trusted from the enabled button. Loading needs a
            // recorded count within the threshold that belongs to this exact clause.
            var clause = BuildWhereClause();
            if (string.IsNullOrWhiteSpace(clause))
            {
                SetStatus("Enter at least one filter value before loading.", StatusKind.Warning);
                return;
            }

            if (!_currentRowCount.HasValue ||
                _currentRowCount.Value > _threshold ||
                !string.Equals(_countedClause, clause, StringComparison.Ordinal))
            {
                SetStatus("Choose Check Count first, so the filter can be confirmed as within the limit.", StatusKind.Warning);
                LoadDataButton.IsEnabled = false;
                return;
            }

            FilterWhereClause = clause;
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = true;
        }

        private void LoadAnywayButton_Click(object sender, RoutedEventArgs e)
        {
            var filterCounted = _countedClause != null && _currentRowCount.HasValue;
            // Quotes the filtered count when one is confirmed, and the initial count otherwise.
            var count = filterCounted ? DescribeCount(_currentRowCount) : DescribeCount(_initialRowCount);
            var subject = filterCounted
                ? $"Your filter matches {count} rows in {_qualifiedTable}, over the {_threshold:N0}-row limit."
                : $"{_qualifiedTable} has {count} rows, and no filter is applied.";

            var confirmed = ConfirmationDialogWindow.Show(
                this,
                "Load past the row limit",
                subject +
                "\n\nLoading them can take several minutes and may leave Excel unresponsive while the sheet renders." +
                "\n\nLoad them anyway?",
                "Load anyway",
                "Go back");
            // Declining leaves all state untouched and keeps the dialog open.
            if (!confirmed)
                return;

            // Whatever clause the rows currently build is passed on. It may be null when no row
            // has a value, or a clause that was never counted.
            FilterWhereClause = BuildWhereClause();
            LoadAnyway = true;
            DialogResult = true;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Each row's Clear raises Changed, which OnFilterRowChanged handles before the state
            // reset below.
            foreach (var row in _rows)
                row.Clear();

            // Restoring the initial count, with no counted clause, makes UpdateBypassLabel offer
            // load-all again.
            _currentRowCount = _initialRowCount;
            _countedClause = null;
            LoadDataButton.IsEnabled = false;
            UpdateBypassLabel();
            SetStatus("Conditions cleared.", StatusKind.Neutral);
            // The search is reapplied because rows kept visible only for having a value may now be
            // hidden by the query.
            SearchBox_TextChanged(SearchBox, null);
        }

        /// <summary>
        /// The rows that actually carry a value, turned into one WHERE clause by the
        /// shared <see cref="FilterBuilder"/>.
        /// </summary>
        private string BuildWhereClause()
        {
            // Rows whose ToCondition returns null are skipped. The full column metadata, hidden
            // columns included, goes to FilterBuilder together with the dialect.
            var conditions = _rows
                .Select(row => row.ToCondition())
                .Where(condition => condition != null)
                .ToList();

            // Null rather than empty, which is why callers test with IsNullOrWhiteSpace and
            // OnFilterRowChanged substitutes an empty string.
            if (conditions.Count == 0)
                return null;

            return FilterBuilder.BuildWhere(conditions, _meta, _dialect);
        }

        private void SetStatus(string message, StatusKind kind)
        {
            StatusText.Text = message;
            // Neutral, and any other value, fall to the secondary text brush.
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(kind switch
            {
                StatusKind.Success => "BrandAccentDarkBrush",
                StatusKind.Warning => "TextPrimaryBrush",
                StatusKind.Error => "ErrorTextBrush",
                _ => "TextSecondaryBrush"
            });
        }
    }
}
