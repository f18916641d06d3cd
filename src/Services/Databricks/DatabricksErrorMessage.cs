/*
 * Turns raw Databricks error text into shorter messages for users. Clean reduces a recognised
 * error to its core: it cuts the stack trace, keeps the text after the query-error marker, removes
 * qualified exception names and a repeated error-class tag, and collapses whitespace.
 * GetErrorClass reads the first bracketed upper-case tag from that cleaned text. TryDescribe maps
 * the family of that tag to a fixed explanation and uses the three private helpers to pull column
 * names, rule text or a shortened message from the cleaned text.
 */
using System;
using System.Text.RegularExpressions;

namespace ElroRia.Services.Databricks
{
    public static class DatabricksErrorMessage
    {
        /// <summary>
        /// TryDescribe passes through any text that starts with this prefix, and its data-type
        /// branch produces text that starts with it, so describing that output a second time
        /// returns it unchanged.
        /// </summary>
        public const string InvalidValuePrefix = "Invalid value: ";

        /// <summary>
        /// Matches dotted names such as "pkg.sub.QueryException: ", where every package segment is
        /// lower case and the class name ends in Exception or Error.
        /// </summary>
        private static readonly Regex JavaExceptionName = new Regex(
            "\\b(?:[a-z_][a-z0-9_]*\\.)+[A-Z][A-Za-z0-9_$]*(?:Exception|Error)\\s*:\\s*",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Captures tags such as "[DELTA_VIOLATE_CONSTRAINT_WITH_VALUES]" or "[A_B.SUB_CASE]",
        /// allowing at most one dotted subclass.
        /// </summary>
        private static readonly Regex ErrorClass = new Regex(
            "\\[([A-Z][A-Z0-9_]+(?:\\.[A-Z0-9_]+)?)\\]",
            RegexOptions.CultureInvariant);

        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.CultureInvariant);

        public static string Clean(string raw)
        {
            // Text that has neither marker is returned untouched, so other errors keep their
            // original wording.
            if (string.IsNullOrWhiteSpace(raw) || (raw.IndexOf("[Databricks]", StringComparison.OrdinalIgnoreCase) < 0 &&
                raw.IndexOf("HiveSQLException", StringComparison.Ordinal) < 0))
            {
                return raw;
            }

            string message = raw;

            // The trace begins at the first line break followed by "at name."; everything from
            // that point on is dropped.
            Match stack = Regex.Match(message, @"\r?\n\s*at [a-zA-Z_$][\w$]*\.");
            if (stack.Success)
            {
                message = message.Substring(0, stack.Index);
            }

            // The second marker is tried only when the first one is absent.
            int marker = message.IndexOf("Error running query:", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                message = message.Substring(marker + "Error running query:".Length);
            }
            else
            {
                int legacyMarker = message.IndexOf("error message:", StringComparison.OrdinalIgnoreCase);
                if (legacyMarker >= 0)
                {
                    message = message.Substring(legacyMarker + "error message:".Length);
                }
            }

            message = JavaExceptionName.Replace(message, string.Empty);
            MatchCollection classes = ErrorClass.Matches(message);
            // Only the first two tags are compared, so "[X] [X] text" becomes "[X]  text", and the
            // whitespace step then tidies the double space.
            if (classes.Count >= 2 && classes[0].Value == classes[1].Value)
            {
                message = message.Remove(classes[1].Index, classes[1].Length);
            }

            message = Whitespace.Replace(message, " ").Trim().Trim('\'', '"').Trim();
            // If cleaning leaves nothing, the trimmed raw text is returned, so non-blank input
            // never produces an empty result.
            return message.Length == 0 ? raw.Trim() : message;
        }

        public static string GetErrorClass(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // For recognised text the tag is searched after the prefix and the exception names
            // have been stripped; for other text Clean returns it unchanged and the raw text is
            // searched.
            Match match = ErrorClass.Match(Clean(raw));
            return match.Success ? match.Groups[1].Value : null;
        }

        public static bool TryDescribe(string raw, out string friendly)
        {
            friendly = null;
            if (raw != null && raw.TrimStart().StartsWith(InvalidValuePrefix, StringComparison.Ordinal))
            {
                friendly = raw.Trim();
                return true;
            }

            string errorClass = GetErrorClass(raw);
            if (errorClass == null)
            {
                return false;
            }

            // The family is the part before the first dot, so "DELTA_VIOLATE_CONSTRAINT.SOME_CASE"
            // matches the DELTA_VIOLATE_CONSTRAINT case; a tag with no dot is used whole.
            int dot = errorClass.IndexOf('.');
            string family = dot > 0 ? errorClass.Substring(0, dot) : errorClass;
            string clean = Clean(raw);

            switch (family)
            {
                case "DELTA_NOT_NULL_CONSTRAINT_VIOLATED":
                    string column = After(clean, "for column:");
                    friendly = column == null
                        ? "Required value missing: a column that does not allow blank values was left empty."
                        : "Required value missing: column '" + column + "' does not allow blank values. Please fill it in and try again.";
                    return true;

                case "DELTA_VIOLATE_CONSTRAINT_WITH_VALUES":
                case "DELTA_VIOLATE_CONSTRAINT":
                    // Both parts are optional: a missing marker yields null and that part of the
                    // sentence is left out, and leading dashes and spaces are cut from the values.
                    string rule = Between(clean, "CHECK constraint", "violated");
                    string values = After(clean, "with values:");
                    friendly = "Validation error: the value breaks a rule on the Databricks table" + (rule == null ? string.Empty : " (" + rule + ")") +
                        (values == null ? string.Empty : "; offending value " + values.TrimStart('-', ' ')) + ". Please correct it and try again.";
                    return true;

                case "DELTA_EXCEED_CHAR_VARCHAR_LIMIT":
                    friendly = "Text too long: one value is longer than the column allows. " + FirstSentence(clean);
                    return true;

                case "CAST_INVALID_INPUT":
                case "DATATYPE_MISMATCH":
                case "DELTA_FAILED_TO_MERGE_FIELDS":
                    friendly = "Invalid value: one value does not fit the column's data type. " + FirstSentence(clean);
                    return true;

                case "NUMERIC_VALUE_OUT_OF_RANGE":
                case "CAST_OVERFLOW":
                case "CAST_OVERFLOW_IN_TABLE_INSERT":
                case "ARITHMETIC_OVERFLOW":
                    friendly = "Invalid number: one value is too large for the target numeric column. " + FirstSentence(clean);
                    return true;

                case "INSUFFICIENT_PERMISSIONS":
                case "PERMISSION_DENIED":
                case "UNAUTHORIZED_ACCESS":
                    friendly = "Databricks refused this for lack of permission on the table (reading needs SELECT, changing needs MODIFY; ask the table owner). " + FirstSentence(clean);
                    return true;

                default:
                    // Any family that begins with DELTA_CONCURRENT counts as a concurrent-write
                    // conflict; every other unknown family returns false and leaves friendly null.
                    if (family.StartsWith("DELTA_CONCURRENT", StringComparison.Ordinal))
                    {
                        friendly = "Another process changed this table at the same moment. Your edits are still on the sheet; commit again.";
                        return true;
                    }
                    return false;
            }
        }

        /// <summary>
        /// Returns the text after the first case-insensitive match of the marker, trimmed and
        /// without trailing periods, or null when the marker is missing or nothing follows it.
        /// </summary>
        private static string After(string text, string marker)
        {
            int index = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }
            string value = text.Substring(index + marker.Length).Trim().TrimEnd('.').Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Returns the trimmed text between the first start marker and the next end marker after
        /// it, or null when either marker is missing or the text between them is blank.
        /// </summary>
        private static string Between(string text, string start, string end)
        {
            int left = text.IndexOf(start, StringComparison.OrdinalIgnoreCase);
            if (left < 0)
            {
                return null;
            }
            left += start.Length;
            int right = text.IndexOf(end, left, StringComparison.OrdinalIgnoreCase);
            if (right < 0)
            {
                return null;
            }
            string value = text.Substring(left, right - left).Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Removes every error-class tag and caps what remains at 240 characters plus an ellipsis;
        /// it does not cut at the end of a sentence.
        /// </summary>
        private static string FirstSentence(string text)
        {
            string sentence = ErrorClass.Replace(text ?? string.Empty, string.Empty).Trim();
            return sentence.Length > 240 ? sentence.Substring(0, 240) + "…" : sentence;
        }
    }
}
