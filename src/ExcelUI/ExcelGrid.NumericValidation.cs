/*
 * Checks a raw Excel cell value against a column's numeric type and turns raw database error text
 * into short user-facing messages. TryValidateNumericCell reads the value as a double through
 * TryGetNumericDouble and rejects non-finite results. It then picks a check from the column's type
 * string, normalised by NormalizeSqlTypeBase: a whole-number range for integer types, or precision
 * and scale for decimal and numeric types, reading the value again as a decimal.
 * FriendlyErrorSummary tests the message against an ordered chain of case-insensitive substring
 * patterns and returns on the first match, using ExtractBetween, FirstSentence and TrimForDisplay
 * to pull fragments into the text. Every member is static and they share no state.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using Newtonsoft.Json;
using ElroRia.Models;
using ElroRia.Services;
using ElroRia.Services.Databricks;

using Excel = Microsoft.Office.Interop.Excel;
using Forms = System.Windows.Forms;
using VSTO = Microsoft.Office.Tools.Excel;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        /// <summary>
        /// Returns true with validationError left null when the value fits the column. Any text
        /// that parses goes through the parse and finiteness checks. A type string that matches no
        /// case, such as float or varchar, then passes with no further check. A null cell becomes
        /// empty text, which fails to parse, so it is rejected as an invalid number.
        /// </summary>
        private static bool TryValidateNumericCell(object raw, EntityColumn column, out string validationError)
        {
            validationError = null;

            // The text form is only used to build the error message when parsing fails.
            string text = Convert.ToString(raw);
            double numericValue;
            if (!TryGetNumericDouble(raw, out numericValue))
            {
                validationError = $"invalid number '{text}'";
                return false;
            }

            // double.TryParse accepts words such as NaN and Infinity, and a boxed double can
            // already hold them, so this check sits outside the type switch.
            if (double.IsNaN(numericValue) || double.IsInfinity(numericValue))
            {
                validationError = "number is not finite";
                return false;
            }

            // SByte is matched on DataType before the switch because the switch prefers
            // SqlDataType. This gives such a column the signed range -128..127 whatever its SQL
            // type says.
            if (string.Equals(column?.DataType, "SByte", StringComparison.OrdinalIgnoreCase))
            {
                return ValidateWholeNumberRange(numericValue, sbyte.MinValue, sbyte.MaxValue, out validationError);
            }

            // DataType is used only when SqlDataType is null. An empty SqlDataType normalises to
            // an empty string, matches no case and passes.
            switch (NormalizeSqlTypeBase(column?.SqlDataType ?? column?.DataType))
            {
                // tinyint and byte are unsigned here: 0..255, so -1 is rejected as out of range.
                case "tinyint":
                case "byte":
                    return ValidateWholeNumberRange(numericValue, byte.MinValue, byte.MaxValue, out validationError);
                case "smallint":
                case "int16":
                    return ValidateWholeNumberRange(numericValue, short.MinValue, short.MaxValue, out validationError);
                case "int32":
                case "int":
                    return ValidateWholeNumberRange(numericValue, int.MinValue, int.MaxValue, out validationError);
                // Both bounds are compared as doubles, so near ±2^63 neighbouring integers cannot
                // be told apart by this check.
                case "int64":
                case "bigint":
                    return ValidateWholeNumberRange(numericValue, long.MinValue, long.MaxValue, out validationError);
                case "decimal":
                case "numeric":
                    // Without a known precision, a decimal or numeric column accepts any finite
                    // number.
                    if (TryGetNumericPrecisionScale(column, out var precision, out var scale))
                    {
                        // The value is read again from raw rather than from the double, so the
                        // digit counts are not affected by binary rounding. Failure here means the
                        // value lies outside the decimal range, hence the "too large" message.
                        if (!TryGetNumericDecimal(raw, out var preciseValue))
                        {
                            validationError = "number is too large for the target numeric column";
                            return false;
                        }

                        if (!ValidateDecimalPrecisionAndScale(preciseValue, precision, scale, out validationError))
                        {
                            return false;
                        }
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// The fractional part is tested before the range. For a tinyint column, 300.5 reports
        /// "whole number required" rather than a range error. The 1e-10 tolerance lets
        /// 3.00000000001 count as whole. Math.Abs covers negatives, where -3.5 % 1 is -0.5.
        /// </summary>
        private static bool ValidateWholeNumberRange(double numericValue, double minValue, double maxValue, out string validationError)
        {
            validationError = null;

            if (Math.Abs(numericValue % 1d) > 1e-10)
            {
                validationError = "whole number required";
                return false;
            }

            if (numericValue < minValue || numericValue > maxValue)
            {
                validationError = "number is outside the allowed range";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts digits from the invariant text of the absolute value, which for decimal never
        /// uses exponent form. For precision 5 and scale 2, 123.45 gives 3 integer and 2 decimal
        /// digits and passes, while 1234.5 gives 4 integer digits, over the limit of 3, and fails.
        /// </summary>
        private static bool ValidateDecimalPrecisionAndScale(decimal value, int precision, int scale, out string validationError)
        {
            validationError = null;

            var absolute = Math.Abs(value);
            var formatted = absolute.ToString(CultureInfo.InvariantCulture);
            var parts = formatted.Split('.');

            // Leading zeros are dropped, so 0.5 gives an empty string here; the next line counts
            // it as one integer digit.
            var integerDigits = parts[0].TrimStart('0').Length;
            if (integerDigits == 0) integerDigits = 1;

            // Trailing zeros kept by a decimal's scale are ignored: 1.500 counts as one decimal
            // place.
            var decimalDigits = parts.Length > 1 ? parts[1].TrimEnd('0').Length : 0;

            // At least one integer digit is always allowed. With precision 2 and scale 2 the limit
            // is 1, so both 0.12 and 5.12 pass this test.
            var maxIntegerDigits = Math.Max(1, precision - scale);
            if (integerDigits > maxIntegerDigits)
            {
                validationError = "number is too large for the target numeric column";
                return false;
            }

            if (decimalDigits > scale)
            {
                validationError = $"too many decimal places (max {scale})";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Boxed numeric types are widened directly. Anything else, including strings and null, is
        /// turned into text and parsed, first with the current culture so the user's own number
        /// format wins, then with the invariant culture when the current one rejects the text.
        /// </summary>
        private static bool TryGetNumericDouble(object raw, out double numericValue)
        {
            switch (raw)
            {
                case sbyte value:
                    numericValue = value;
                    return true;
                case byte value:
                    numericValue = value;
                    return true;
                case short value:
                    numericValue = value;
                    return true;
                case ushort value:
                    numericValue = value;
                    return true;
                case int value:
                    numericValue = value;
                    return true;
                case uint value:
                    numericValue = value;
                    return true;
                case long value:
                    numericValue = value;
                    return true;
                case ulong value:
                    numericValue = value;
                    return true;
                case float value:
                    numericValue = value;
                    return true;
                case double value:
                    numericValue = value;
                    return true;
                case decimal value:
                    // decimal to double may round. That is acceptable for range checks, because
                    // exact digit checks read the value through TryGetNumericDecimal.
                    numericValue = (double)value;
                    return true;
            }

            var text = Convert.ToString(raw);
            return double.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint,
                       CultureInfo.CurrentCulture,
                       out numericValue)
                || double.TryParse(
                    text,
                    NumberStyles.Float | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out numericValue);
        }

        /// <summary>
        /// Covers fewer boxed types than TryGetNumericDouble. sbyte, ushort, uint and ulong fall
        /// through to parsing their text. For float and double, Convert.ToDecimal throws when the
        /// value is NaN, infinite or beyond decimal's range.
        /// </summary>
        private static bool TryGetNumericDecimal(object raw, out decimal numericValue)
        {
            switch (raw)
            {
                case decimal value:
                    numericValue = value;
                    return true;
                case byte value:
                    numericValue = value;
                    return true;
                case short value:
                    numericValue = value;
                    return true;
                case int value:
                    numericValue = value;
                    return true;
                case long value:
                    numericValue = value;
                    return true;
                case float value:
                    try
                    {
                        numericValue = Convert.ToDecimal(value);
                        return true;
                    }
                    catch
                    {
                        // Leaves the switch for the text fallback, which then also fails for such
                        // values, for example "1E+30" overflows decimal.TryParse.
                        break;
                    }
                case double value:
                    try
                    {
                        numericValue = Convert.ToDecimal(value);
                        return true;
                    }
                    catch
                    {
                        break;
                    }
            }

            var text = Convert.ToString(raw);
            return decimal.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint,
                       CultureInfo.CurrentCulture,
                       out numericValue)
                || decimal.TryParse(
                    text,
                    NumberStyles.Float | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out numericValue);
        }

        /// <summary>
        /// Keeps only the type name before any parenthesis, lower-cased: " DECIMAL(18,2)" becomes
        /// "decimal". Null or blank input becomes an empty string, which matches no validation
        /// case.
        /// </summary>
        private static string NormalizeSqlTypeBase(string sqlType)
        {
            if (string.IsNullOrWhiteSpace(sqlType))
            {
                return string.Empty;
            }

            var trimmed = sqlType.Trim();
            var parenIndex = trimmed.IndexOf('(');
            if (parenIndex >= 0)
            {
                trimmed = trimmed.Substring(0, parenIndex);
            }

            return trimmed.ToLowerInvariant();
        }

        /// <summary>
        /// An explicit NumericPrecision above zero wins, paired with NumericScale or 0. Otherwise
        /// both values are parsed from a form like "decimal(10, 3)", giving 10 and 3.
        /// NumberStyles.Integer allows the space after the comma. A single value such as
        /// "decimal(10)" returns false, so no digit check is made.
        /// </summary>
        private static bool TryGetNumericPrecisionScale(EntityColumn column, out int precision, out int scale)
        {
            precision = column?.NumericPrecision ?? 0;
            scale = column?.NumericScale ?? 0;

            if (precision > 0)
            {
                return true;
            }

            var sqlType = column?.SqlDataType ?? string.Empty;
            var openParen = sqlType.IndexOf('(');
            var closeParen = sqlType.IndexOf(')');
            // Requires a closing parenthesis after the opening one; a type without parentheses
            // yields no precision.
            if (openParen < 0 || closeParen <= openParen)
            {
                return false;
            }

            var values = sqlType.Substring(openParen + 1, closeParen - openParen - 1).Split(',');
            if (values.Length != 2)
            {
                return false;
            }

            return int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out precision)
                && int.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out scale);
        }

        /// <summary>
        /// Maps a raw error message to one user-facing sentence. Branch order matters because
        /// several patterns overlap and the first match returns. A blank message gets a generic
        /// text. Matching is case-insensitive throughout.
        /// </summary>
        private static string FriendlyErrorSummary(string rawMessage)
        {
            if (string.IsNullOrWhiteSpace(rawMessage))
            {
                return "An unknown error occurred.";
            }

            var lower = rawMessage.Trim();

            // Databricks errors are checked first so they take priority over the
            // generic SQL conflict heuristics below.
            if (DatabricksErrorMessage.TryDescribe(lower, out var databricksFriendly))
            {
                return databricksFriendly;
            }

            // "matched 0" separates a row that has vanished from a key that matches several rows.
            if (ContainsIgnoreCase(lower, "expected to match exactly one physical row"))
            {
                // The detail appended is the message's first sentence, capped at 180 characters.
                var detail = TrimForDisplay(FirstSentence(lower), 180);
                if (ContainsIgnoreCase(lower, "matched 0"))
                {
                    return "Commit failed because at least one row no longer exists in the database. Your pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them. " + detail;
                }

                return "Commit failed because the configured key matches more than one database row. Fix duplicate rows or the key configuration, then try again. " + detail;
            }

            if (ContainsIgnoreCase(lower, "No row matched the original primary key"))
            {
                return "Commit failed because at least one row no longer exists in the database. No changes were committed. Your pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them.";
            }

            if (ContainsIgnoreCase(lower, "Duplicate primary key value:"))
            {
                // If the end token is absent, ExtractBetween returns the rest of the message, so
                // the key text may run to the end.
                var duplicateKey = ExtractBetween(lower, "Duplicate primary key value:", "already exists in the database");
                if (!string.IsNullOrWhiteSpace(duplicateKey))
                {
                    return "Duplicate key error: " + duplicateKey.Trim() + " already exists in the database. Resolve the key conflict and try again.";
                }

                return "Duplicate key error: a row with the same key already exists in the database. Resolve the key conflict and try again.";
            }

            if (ContainsIgnoreCase(lower, "Batched update expected to affect") || ContainsIgnoreCase(lower, "expected to affect exactly one row"))
            {
                return "Commit failed because the database updated a different number of rows than expected. Your pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them. " + TrimForDisplay(FirstSentence(lower), 180);
            }

            if (ContainsIgnoreCase(lower, "Batched delete expected to affect"))
            {
                return "Commit failed because the database deleted a different number of rows than expected. Your pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them. " + TrimForDisplay(FirstSentence(lower), 180);
            }

            if (ContainsIgnoreCase(lower, "Batched insert expected to affect"))
            {
                return "Commit failed because the database inserted a different number of rows than expected. No changes were committed. Your pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them. " + TrimForDisplay(FirstSentence(lower), 180);
            }

            if (ContainsIgnoreCase(lower, "Arithmetic overflow error converting numeric") || ContainsIgnoreCase(lower, "Arithmetic overflow"))
            {
                return "Invalid number: one value is too large for the target numeric column. No changes were committed.";
            }

            // Only int-family targets are handled here. Other varchar conversion failures fall to
            // the broader numeric check below or later branches.
            if (ContainsIgnoreCase(lower, "Converting the nvarchar value") || ContainsIgnoreCase(lower, "Converting the varchar value"))
            {
                if (ContainsIgnoreCase(lower, "to data type int") || ContainsIgnoreCase(lower, "to data type bigint") || ContainsIgnoreCase(lower, "to data type smallint") || ContainsIgnoreCase(lower, "to data type tinyint"))
                {
                    return "Invalid number: one value is too large or not valid for a whole-number column. No changes were committed.";
                }
            }

            // The last condition is broad: any message containing both "converting data type" and
            // "numeric" lands here.
            if (ContainsIgnoreCase(lower, "Error converting data type nvarchar to numeric") || ContainsIgnoreCase(lower, "Error converting data type varchar to numeric") || (ContainsIgnoreCase(lower, "converting data type") && ContainsIgnoreCase(lower, "numeric")))
            {
                return "Invalid number: one value is not valid for a numeric column. No changes were committed.";
            }

            if (ContainsIgnoreCase(lower, "String or binary data would be truncated") || ContainsIgnoreCase(lower, "would be truncated"))
            {
                return "Text too long: one value is longer than the database column allows. No changes were committed.";
            }

            // The column name is quoted when it can be extracted; otherwise a generic prompt is
            // returned.
            if (ContainsIgnoreCase(lower, "Cannot insert the value NULL") || ContainsIgnoreCase(lower, "does not allow nulls"))
            {
                var columnName = ExtractSqlNullColumnName(lower);
                if (!string.IsNullOrWhiteSpace(columnName))
                {
                    return "Required value missing: column '" + columnName + "' does not allow blank values. If it is read-only in Excel, make it editable or have the database populate it automatically.";
                }

                return "Required value missing: one database column does not allow blank values. Please fill it in and try again.";
            }

            // For a message containing Key (id)=(5) is still referenced from table "orders", the
            // key text becomes "(id)=(5)" and the table "orders", giving "Cannot delete or re-key
            // this row (id)=(5): it is still referenced from table 'orders'." Extraction reads
            // rawMessage, which keeps the original case.
            if (ContainsIgnoreCase(lower, "is still referenced from table") || ContainsIgnoreCase(lower, "REFERENCE constraint"))
            {
                var referencingTable = ExtractBetween(rawMessage, "is still referenced from table \"", "\"")
                                       ?? ExtractBetween(rawMessage, "table \"", "\"");
                var referencingKey = ContainsIgnoreCase(lower, "is still referenced from table")
                   ? ExtractBetween(rawMessage, "Key (", " is still referenced")
                    : null;
                if (referencingKey != null)
                {
                    // ExtractBetween drops the start token, so the opening parenthesis is put
                    // back.
                    referencingKey = "(" + referencingKey;
                }

                var tableText = string.IsNullOrWhiteSpace(referencingTable)
                    ? "another table"
                    : "table '" + referencingTable.Trim() + "'";
                var keyText = string.IsNullOrWhiteSpace(referencingKey)
                    ? string.Empty
                    : " " + referencingKey.Trim();

                return "Cannot delete or re-key this row" + keyText + ": it is still referenced from "
                     + tableText + ". Remove or repoint the referencing rows first. No changes were committed.";
            }

            // Scans for the first table "..." and column '...' fragments; 7 and 8 are the lengths
            // of those prefixes. In text such as table "dbo.Region", column 'RegionId' both names
            // are found, and the message names the column and the table.
            if (rawMessage.IndexOf("FOREIGN KEY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string foreignKeyTable = null;
                string foreignKeyColumn = null;

                var tableIdx = rawMessage.IndexOf("table \"", StringComparison.OrdinalIgnoreCase);
                if (tableIdx >= 0)
                {
                    var start = tableIdx + 7;
                    var end = rawMessage.IndexOf('"', start);
                    if (end > start)
                    {
                        foreignKeyTable = rawMessage.Substring(start, end - start);
                    }
                }

                var colIdx = rawMessage.IndexOf("column '", StringComparison.OrdinalIgnoreCase);
                if (colIdx >= 0)
                {
                    var start = colIdx + 8;
                    var end = rawMessage.IndexOf('\'', start);
                    if (end > start)
                    {
                        foreignKeyColumn = rawMessage.Substring(start, end - start);
                    }
                }

                if (foreignKeyTable != null && foreignKeyColumn != null)
                {
                    return "Foreign key error: the value for '" + foreignKeyColumn + "' does not exist in the referenced table '" + foreignKeyTable + "'. Please choose a valid value.";
                }

                if (foreignKeyTable != null)
                {
                    return "Foreign key error: the value does not exist in the referenced table '" + foreignKeyTable + "'. Please choose a valid value.";
                }

                return "Foreign key error: the value you entered does not exist in the referenced lookup table. Please choose a valid value.";
            }

            if (rawMessage.IndexOf("expected to affect exactly one row", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return rawMessage.Length <= 300 ? rawMessage : rawMessage.Substring(0, 300) + "...";
            }

            // Reached only after the more specific checks above, so any remaining message
            // mentioning PRIMARY KEY or UNIQUE anywhere is reported as a duplicate.
            if (rawMessage.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) >= 0
                || rawMessage.IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Duplicate key error: a row with the same key already exists. Please use a unique value.";
            }

            if (rawMessage.IndexOf("CHECK constraint", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Validation error: the value violates a CHECK constraint on the database. Please correct the value.";
            }

            // The fallback shows the message itself, cut to 300 characters followed by an ellipsis
            // character.
            return rawMessage.Length <= 300 ? rawMessage : rawMessage.Substring(0, 300) + "…";
        }

        /// <summary>
        /// A null value makes the lifted comparison false, so null never contains anything.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string search)
        {
            return value?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Cuts at the first period anywhere, including one inside a dotted name such as a
        /// schema-qualified table, and keeps that period.
        /// </summary>
        private static string FirstSentence(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var index = value.IndexOf('.');
            return index < 0 ? value : value.Substring(0, index + 1);
        }

        /// <summary>
        /// Case-insensitive. Returns null only when the start token is missing or the input is
        /// blank. If the end token is missing or directly follows the start token, the whole
        /// remainder is returned. For example, start "Key (" and end " is still referenced" on "Key
        /// (id)=(5) is still referenced" gives "id)=(5)".
        /// </summary>
        private static string ExtractBetween(string value, string startToken, string endToken)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var start = value.IndexOf(startToken, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }

            start += startToken.Length;
            var end = value.IndexOf(endToken, start, StringComparison.OrdinalIgnoreCase);
            return end > start
                ? value.Substring(start, end - start)
                : value.Substring(start);
        }

        /// <summary>
        /// Tries the narrower "into column '" first, then any "column '". "Cannot insert the value
        /// NULL into column 'Name', table ..." yields "Name".
        /// </summary>
        private static string ExtractSqlNullColumnName(string value)
        {
            var bracketed = ExtractBetween(value, "into column '", "'");
            if (!string.IsNullOrWhiteSpace(bracketed))
            {
                return bracketed.Trim();
            }

            bracketed = ExtractBetween(value, "column '", "'");
            if (!string.IsNullOrWhiteSpace(bracketed))
            {
                return bracketed.Trim();
            }

            return null;
        }

        /// <summary>
        /// Keeps the result within maxLength including the marker: with 180, a longer text becomes
        /// 177 characters plus "...". Math.Max keeps the cut length non-negative when maxLength is
        /// below 3.
        /// </summary>
        private static string TrimForDisplay(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var trimmed = value.Trim();
            return trimmed.Length <= maxLength
                ? trimmed
                : trimmed.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }
    }
}
