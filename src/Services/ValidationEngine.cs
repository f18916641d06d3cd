/*
 * Checks DataTable cells against user-defined rules and returns one ValidationError per failing
 * rule and cell. ValidateData keeps the enabled rules sorted by Order. PrepareRules parses each
 * rule value once (regex, length, numeric or date bound, value list) and groups the rules by
 * column ordinal. ValidateValue then tests each cell of every row not marked for deletion. Unique
 * rules share one set of seen values per column for the duration of a call, so the first
 * occurrence passes and later repeats fail. A separate entry point reports new rows whose visible
 * required columns cannot be edited.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElroRia.Models;

namespace ElroRia.Services
{
    /// <summary>
    /// Engine for validating data against defined rules
    /// </summary>
    public class ValidationEngine
    {
        /// <summary>
        /// Validates a data table against a set of validation rules
        /// </summary>
        /// <param name="data">Data table to validate</param>
        /// <param name="rules">Validation rules to apply</param>
        /// <returns>List of validation errors found</returns>
        public static List<ValidationError> ValidateData(DataTable data, List<ValidationRule> rules)
        {
            var errors = new List<ValidationError>();

            // Missing or empty input yields an empty list rather than an exception.
            if (data == null || data.Rows.Count == 0 || rules == null || rules.Count == 0)
            {
                return errors;
            }

            // OrderBy is stable, so rules with equal Order keep their input order; within a column
            // this is the order in which their errors appear.
            var enabledRules = rules
                .Where(r => r.IsEnabled)
                .OrderBy(r => r.Order)
                .ToList();

            if (enabledRules.Count == 0)
            {
                return errors;
            }

            // Created here and filled by PrepareRules, so the seen-value sets live for this call
            // only and duplicates are detected within this table alone.
            var uniqueValueSets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var preparedRulesByColumn = PrepareRules(data, enabledRules, uniqueValueSets);

            // Reached when every enabled rule names a blank or absent column.
            if (preparedRulesByColumn.Count == 0)
            {
                return errors;
            }

            for (int rowIndex = 0; rowIndex < data.Rows.Count; rowIndex++)
            {
                var row = data.Rows[rowIndex];

                // Deleted rows are skipped entirely, so their values also never enter the Unique
                // sets.
                if (IsMarkedForDelete(row))
                {
                    continue;
                }

                foreach (var column in preparedRulesByColumn)
                {
                    var columnOrdinal = column.Key;
                    var rulesForColumn = column.Value;

                    var rawValue = row[columnOrdinal];
                    // Null and DBNull both convert to an empty string, which every rule except
                    // Required treats as nothing to check.
                    var valueStr = Convert.ToString(rawValue);

                    foreach (var prepared in rulesForColumn)
                    {
                        // The +1 gives 1-based row numbers, so the first data row is reported as
                        // row 1. Each rule on the column is tested, so one cell can produce
                        // several errors.
                        var error = ValidateValue(rowIndex + 1, valueStr, rawValue, prepared, uniqueValueSets);
                        if (error != null)
                        {
                            errors.Add(error);
                        }
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Validates new rows for visible required columns that are configured as read-only in Excel.
        /// These columns are not in ModifiedColumns, so Save cannot persist them unless the DB provides defaults.
        /// </summary>
        public static List<ValidationError> ValidateVisibleReadOnlyRequiredNewRows(DataTable data, IEnumerable<EntityColumn> columns)
        {
            var errors = new List<ValidationError>();
            // Without a __RowKey column no row can be recognized as new, so nothing is reported.
            if (data == null || data.Rows.Count == 0 || columns == null || !data.Columns.Contains("__RowKey"))
            {
                return errors;
            }

            var readOnlyRequiredVisibleColumns = columns
                .Where(c => c != null
                            && c.IsVisible
                            && c.IsRequired
                            && !c.IsEditable
                            && data.Columns.Contains(c.ColumnName))
                .ToList();

            if (readOnlyRequiredVisibleColumns.Count == 0)
            {
                return errors;
            }

            for (int rowIndex = 0; rowIndex < data.Rows.Count; rowIndex++)
            {
                var row = data.Rows[rowIndex];
                if (IsMarkedForDelete(row) || !IsNewRow(row))
                {
                    continue;
                }

                // An error is added for each such column on each new row whatever the cell holds,
                // because the value cannot be saved either way.
                foreach (var col in readOnlyRequiredVisibleColumns)
                {
                    var value = Convert.ToString(row[col.ColumnName] ?? string.Empty);
                    errors.Add(new ValidationError
                    {
                        RowIndex = rowIndex + 1,
                        ColumnName = col.ColumnName,
                        Value = value,
                        ErrorMessage = $"{col.ColumnName} is required for new rows but is configured non-editable in Excel. Inserts are not possible unless the database populates it automatically or you mark the column editable.",
                        RuleType = ValidationRuleType.Required
                    });
                }
            }

            return errors;
        }

        /// <summary>
        /// Returns null when the value passes. Blank or whitespace values fail only Required; all
        /// other rule types let them through.
        /// </summary>
        private static ValidationError ValidateValue(
            int rowIndex,
            string valueStr,
            object valueObj,
            PreparedRule preparedRule,
            Dictionary<string, HashSet<string>> uniqueValueSets)
        {
            var rule = preparedRule.Rule;
            var columnName = preparedRule.ColumnName;

            var isEmptyValue = string.IsNullOrWhiteSpace(valueStr);

            switch (rule.RuleType)
            {
                case ValidationRuleType.Required:
                    if (isEmptyValue)
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} is required");
                    break;

                case ValidationRuleType.Unique:
                    if (!isEmptyValue)
                    {
                        // Trimmed and upper-cased before the set lookup, so " abc" and "ABC "
                        // count as the same value.
                        var normalizedValue = valueStr.Trim().ToUpperInvariant();
                        if (uniqueValueSets.TryGetValue(columnName, out var seenValues))
                        {
                            // HashSet.Add returns false for a value already seen in an earlier
                            // row, which makes that later row the reported duplicate.
                            if (!seenValues.Add(normalizedValue))
                            {
                                return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be unique. Duplicate value: '{valueStr}'");
                            }
                        }
                    }
                    break;

                case ValidationRuleType.StartsWith:
                    // StartsWith and EndsWith ignore case here, while Contains below uses the
                    // default ordinal, case-sensitive comparison.
                    if (!isEmptyValue && !valueStr.StartsWith(rule.RuleValue, StringComparison.OrdinalIgnoreCase))
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must start with '{rule.RuleValue}'");
                    break;

                case ValidationRuleType.EndsWith:
                    if (!isEmptyValue && !valueStr.EndsWith(rule.RuleValue, StringComparison.OrdinalIgnoreCase))
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must end with '{rule.RuleValue}'");
                    break;

                case ValidationRuleType.Contains:
                    if (!isEmptyValue && !valueStr.Contains(rule.RuleValue))
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must contain '{rule.RuleValue}'");
                    break;

                case ValidationRuleType.RegexMatch:
                    if (!isEmptyValue)
                    {
                        // A pattern that failed to compile is reported on every non-empty cell of
                        // its column, using the exception's message.
                        if (!string.IsNullOrWhiteSpace(preparedRule.RegexErrorMessage))
                            return CreateError(rowIndex, columnName, valueStr, rule, $"Invalid regex pattern: {preparedRule.RegexErrorMessage}");
                        // IsMatch succeeds on a match anywhere in the text unless the pattern is
                        // anchored; for example, the pattern \d accepts "a1".
                        if (preparedRule.CompiledRegex != null && !preparedRule.CompiledRegex.IsMatch(valueStr))
                            return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} does not match required pattern");
                    }
                    break;

                case ValidationRuleType.MinLength:
                    // Length counts characters of the untrimmed text. When the rule value was not
                    // an integer, LengthRuleValue is null and the rule never fires.
                    if (!isEmptyValue && preparedRule.LengthRuleValue.HasValue && valueStr.Length < preparedRule.LengthRuleValue.Value)
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be at least {preparedRule.LengthRuleValue.Value} characters");
                    break;

                case ValidationRuleType.MaxLength:
                    if (!isEmptyValue && preparedRule.LengthRuleValue.HasValue && valueStr.Length > preparedRule.LengthRuleValue.Value)
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be at most {preparedRule.LengthRuleValue.Value} characters");
                    break;

                case ValidationRuleType.MinValue:
                    // Example: with a bound of "10" and a cell of "7.5", the cell parses as 7.5,
                    // takes the numeric branch, and 7.5 < 10 produces "must be at least 10". A
                    // cell that parses as neither a number nor a date passes.
                    if (!isEmptyValue && TryParseNumericOrDate(valueStr, valueObj, out var minNum, out var minDate, out var minIsDate))
                    {
                        if (minIsDate || IsSerialDateForDateRule(preparedRule, minNum, out minDate))
                        {
                            // A date value compared against a rule that only parsed as a number is
                            // not checked; a number against a date-only rule is a serial date.
                            if (preparedRule.DateRuleValue.HasValue && minDate < preparedRule.DateRuleValue.Value)
                                return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be on or after {preparedRule.DateRuleValue.Value:yyyy-MM-dd}");
                        }
                        else
                        {
                            // When the bound parsed only as a date and the cell is an ordinary
                            // number outside the serial range, neither bound applies and nothing
                            // is checked.
                            if (preparedRule.NumericRuleValue.HasValue && minNum < preparedRule.NumericRuleValue.Value)
                                return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be at least {preparedRule.NumericRuleValue.Value}");
                        }
                    }
                    break;

                case ValidationRuleType.MaxValue:
                    if (!isEmptyValue && TryParseNumericOrDate(valueStr, valueObj, out var maxNum, out var maxDate, out var maxIsDate))
                    {
                        // Mirrors MinValue, with the comparisons reversed.
                        if (maxIsDate || IsSerialDateForDateRule(preparedRule, maxNum, out maxDate))
                        {
                            if (preparedRule.DateRuleValue.HasValue && maxDate > preparedRule.DateRuleValue.Value)
                                return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be on or before {preparedRule.DateRuleValue.Value:yyyy-MM-dd}");
                        }
                        else
                        {
                            if (preparedRule.NumericRuleValue.HasValue && maxNum > preparedRule.NumericRuleValue.Value)
                                return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be at most {preparedRule.NumericRuleValue.Value}");
                        }
                    }
                    break;

                case ValidationRuleType.InList:
                    // The trimmed cell is matched ignoring case. An empty list makes InList reject
                    // every non-empty value and makes NotInList reject none.
                    if (!isEmptyValue && preparedRule.ValueSet != null && !preparedRule.ValueSet.Contains(valueStr.Trim()))
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} must be one of: {string.Join(", ", preparedRule.ValueList ?? new List<string>())}");
                    break;

                case ValidationRuleType.NotInList:
                    if (!isEmptyValue && preparedRule.ValueSet != null && preparedRule.ValueSet.Contains(valueStr.Trim()))
                        return CreateError(rowIndex, columnName, valueStr, rule, $"{columnName} cannot be: {string.Join(", ", preparedRule.ValueList ?? new List<string>())}");
                    break;

                // Custom rules have no effect in this engine.
                case ValidationRuleType.Custom:
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Rules that are null, have a blank column name, or name an absent column are dropped
        /// silently, with no error reported.
        /// </summary>
        private static Dictionary<int, List<PreparedRule>> PrepareRules(DataTable data, IEnumerable<ValidationRule> rules, Dictionary<string, HashSet<string>> uniqueValueSets)
        {
            var prepared = new Dictionary<int, List<PreparedRule>>();

            foreach (var rule in rules)
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.ColumnName) || !data.Columns.Contains(rule.ColumnName))
                {
                    continue;
                }

                var preparedRule = new PreparedRule
                {
                    Rule = rule,
                    ColumnName = rule.ColumnName,
                    ColumnOrdinal = data.Columns[rule.ColumnName].Ordinal
                };

                switch (rule.RuleType)
                {
                    case ValidationRuleType.RegexMatch:
                        try
                        {
                            // Each rule's regex is compiled once rather than for each cell. A null
                            // pattern becomes empty, and an empty pattern matches every value.
                            preparedRule.CompiledRegex = new Regex(rule.RuleValue ?? string.Empty, RegexOptions.Compiled);
                        }
                        catch (Exception ex)
                        {
                            // The message is kept so that ValidateValue can report the bad pattern
                            // against the data instead of throwing.
                            preparedRule.RegexErrorMessage = ex.Message;
                        }
                        break;

                    case ValidationRuleType.MinLength:
                    case ValidationRuleType.MaxLength:
                        if (int.TryParse(rule.RuleValue, out int lengthValue))
                        {
                            preparedRule.LengthRuleValue = lengthValue;
                        }
                        break;

                    case ValidationRuleType.MinValue:
                    case ValidationRuleType.MaxValue:
                        // A rule value may parse as a number, a date, both or neither;
                        // ValidateValue chooses the bound by how the cell parses.
                        preparedRule.NumericRuleValue = TryParseNumericRuleValue(rule.RuleValue);
                        preparedRule.DateRuleValue = TryParseDateRuleValue(rule.RuleValue);
                        break;

                    case ValidationRuleType.InList:
                    case ValidationRuleType.NotInList:
                        preparedRule.ValueList = SplitRuleValues(rule.RuleValue);
                        preparedRule.ValueSet = new HashSet<string>(preparedRule.ValueList, StringComparer.OrdinalIgnoreCase);
                        break;

                    case ValidationRuleType.Unique:
                        // One set per column is shared by all Unique rules on that column.
                        if (!uniqueValueSets.ContainsKey(rule.ColumnName))
                        {
                            uniqueValueSets[rule.ColumnName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        }
                        break;
                }

                // Insertion follows the Order sort, so each column's list keeps that order.
                if (!prepared.TryGetValue(preparedRule.ColumnOrdinal, out var rulesForColumn))
                {
                    rulesForColumn = new List<PreparedRule>();
                    prepared[preparedRule.ColumnOrdinal] = rulesForColumn;
                }

                rulesForColumn.Add(preparedRule);
            }

            return prepared;
        }

        private static ValidationError CreateError(int rowIndex, string columnName, string value, ValidationRule rule, string defaultMessage)
        {
            return new ValidationError
            {
                RowIndex = rowIndex,
                ColumnName = columnName,
                Value = value,
                ErrorMessage = string.IsNullOrWhiteSpace(rule.ErrorMessage) ? defaultMessage : rule.ErrorMessage,
                RuleType = rule.RuleType
            };
        }

        private static List<string> SplitRuleValues(string ruleValue)
        {
            // Example: "A, B,,C " becomes ["A", "B", "C"]; an item cannot itself contain a comma.
            return (ruleValue ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToList();
        }

        private static double? TryParseNumericRuleValue(string ruleValue)
        {
            // The current culture is tried first, so its result wins whenever both cultures accept
            // the text.
            if (double.TryParse(ruleValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsedCurrentCulture) ||
                double.TryParse(ruleValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsedCurrentCulture))
            {
                return parsedCurrentCulture;
            }

            return null;
        }

        private static DateTime? TryParseDateRuleValue(string ruleValue)
        {
            // Uses the current culture's date formats.
            if (DateTime.TryParse(ruleValue, out var parsedDate))
            {
                return parsedDate;
            }

            return null;
        }

        private static bool TryParseNumericOrDate(string valueStr, object valueObj, out double numVal, out DateTime dateVal, out bool isDate)
        {
            numVal = 0;
            dateVal = DateTime.MinValue;
            isDate = false;

            // Boxed numeric values of these types skip text parsing, so a typed cell is never read
            // as a date.
            if (valueObj is double || valueObj is int || valueObj is decimal || valueObj is float || valueObj is long)
            {
                numVal = Convert.ToDouble(valueObj);
                return true;
            }

            // Dates are tried before numbers, except that plain decimal text such as "7.5", which
            // also parses as a date, is a number.
            if (!double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && DateTime.TryParse(valueStr, out dateVal))
            {
                isDate = true;
                return true;
            }

            // Reached for text that failed the date attempt or looked like a plain decimal; the
            // current culture wins again over invariant.
            if (double.TryParse(valueStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out numVal) ||
                double.TryParse(valueStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out numVal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Date cells reach the engine as Excel serial numbers (Range.Value2), so a rule whose bound
        /// is only a date reads a number as the date it stands for.
        /// </summary>
        private static bool IsSerialDateForDateRule(PreparedRule preparedRule, double number, out DateTime date)
        {
            date = DateTime.MinValue;
            // Only a rule with a date bound and no numeric bound reads the number as a date, and
            // only when it lies between 1 and 2958465; anything else stays a plain number.
            if (preparedRule.NumericRuleValue.HasValue || !preparedRule.DateRuleValue.HasValue || number < 1 || number > 2958465)
                return false;
            // The serial-to-date conversion is delegated to ExcelSerialDate.
            date = ExcelSerialDate.FromSerial(number);
            return true;
        }

        private static bool IsNewRow(DataRow row)
        {
            if (row?.Table == null || !row.Table.Columns.Contains("__RowKey"))
            {
                return false;
            }

            var rowKey = Convert.ToString(row["__RowKey"] ?? string.Empty);
            // A blank key or "0" marks a row that has no stored key yet.
            return string.IsNullOrWhiteSpace(rowKey) ||
                   string.Equals(rowKey, "0", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMarkedForDelete(DataRow row)
        {
            if (row?.Table == null || !row.Table.Columns.Contains("__Delete"))
            {
                return false;
            }

            var deleteMarker = Convert.ToString(row["__Delete"] ?? string.Empty);
            // Only "x" or "1", ignoring case, mark a deletion; any other text leaves the row
            // active.
            return string.Equals(deleteMarker, "x", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(deleteMarker, "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds a rule with its value pre-parsed; only the fields used by that rule's type are
        /// set, and the rest stay null.
        /// </summary>
        private sealed class PreparedRule
        {
            public ValidationRule Rule { get; set; }
            public string ColumnName { get; set; }
            public int ColumnOrdinal { get; set; }
            public Regex CompiledRegex { get; set; }
            public string RegexErrorMessage { get; set; }
            public int? LengthRuleValue { get; set; }
            public double? NumericRuleValue { get; set; }
            public DateTime? DateRuleValue { get; set; }
            public HashSet<string> ValueSet { get; set; }
            public List<string> ValueList { get; set; }
        }
    }
}
