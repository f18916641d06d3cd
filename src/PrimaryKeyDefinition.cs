using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace ElroRia
{
    /// <summary>
    /// Represents one or more database column used to uniquely identify an entity row.
    /// Composite keys are stored as a comma-separated column list, single-column keys as the column name.
    /// </summary>
    public sealed class PrimaryKeyDefinition
    {
        /// <summary>
        /// Shared instance with no columns; Parse and FromColumns return it whenever no usable name
        /// remains, so callers can test IsDefined instead of null.
        /// </summary>
        public static PrimaryKeyDefinition Empty { get; } = new PrimaryKeyDefinition(Array.Empty<string>());

        private readonly List<string> _columns;

        private PrimaryKeyDefinition(IEnumerable<string> columns)
        {
            // The list is copied, so the caller's sequence can change later without altering this
            // definition.
            _columns = new List<string>(columns ?? Enumerable.Empty<string>());
        }

        public IReadOnlyList<string> Columns => _columns;
        public int Count => _columns.Count;
        public bool IsDefined => _columns.Count > 0;
        public bool IsComposite => _columns.Count > 1;
        public string? SingleColumnOrDefault => _columns.Count == 1 ? _columns[0] : null;

        public static PrimaryKeyDefinition Parse(string? rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return Empty;

            // Duplicates are detected case-insensitively, but the first spelling seen is the one
            // kept, so "Id,ID" becomes a single column "Id".
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();

            // Column order follows the text and is significant, because CreateRowKey emits parts
            // in this order and the JSON key changes with it.
            foreach (var part in rawValue.Split(','))
            {
                var name = (part ?? string.Empty).Trim();
                // Blank parts from doubled or trailing commas are skipped, so "A,,B," parses as A
                // and B.
                if (string.IsNullOrWhiteSpace(name) || !columns.Add(name))
                    continue;

                ordered.Add(name);
            }

            return ordered.Count == 0 ? Empty : new PrimaryKeyDefinition(ordered);
        }

        /// <summary>
        /// Same cleanup rules as Parse, for an existing list of names; null entries count as blank.
        /// </summary>
        public static PrimaryKeyDefinition FromColumns(IEnumerable<string>? columns)
        {
            if (columns == null)
                return Empty;

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();

            foreach (var raw in columns)
            {
                var name = (raw ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name) || !set.Add(name))
                    continue;

                ordered.Add(name);
            }

            return ordered.Count == 0 ? Empty : new PrimaryKeyDefinition(ordered);
        }

        public bool Contains(string? columnName)
        {
            // A blank name is never part of the key, even if the definition is empty.
            return !string.IsNullOrWhiteSpace(columnName) &&
                   _columns.Any(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Returns the stored representation, e.g. "CustomerNo,Branch".</summary>
        public string? ToConfigString()
        {
            if (!IsDefined)
                return null;

            // No spaces are added after commas, so Parse of this string gives back the same
            // columns in the same order.
            return string.Join(",", _columns);
        }

        /// <summary>
        /// Builds a deterministic row key from the values of every key column.
        /// Returns <see cref="string.Empty"/> if any key value is missing.
        /// </summary>
        public string CreateRowKey(Func<string, object?> valueAccessor)
            => CreateRowKey(valueAccessor, keepEmptyText: false);

        /// <summary>
        /// As <see cref="CreateRowKey(Func{string, object})"/>, but when
        /// <paramref name="keepEmptyText"/> is true a key column holding an empty or
        /// whitespace string yields that text as its part instead of discarding the key.
        /// </summary>
        public string CreateRowKey(Func<string, object?> valueAccessor, bool keepEmptyText)
        {
            if (!IsDefined || valueAccessor == null)
                return string.Empty;

            var parts = new List<KeyValuePair<string, string>>();

            // Any missing column value aborts the whole key, so a partly filled row never matches
            // a complete one.
            foreach (var column in _columns)
            {
                object? raw = valueAccessor(column);
                if (raw == null || raw == DBNull.Value)
                    return string.Empty;

                var text = FormatKeyPart(raw);
                // Whitespace text discards the key unless keepEmptyText is set and the raw value
                // itself is a string; a non-string that formats to blank is still rejected.
                if (string.IsNullOrWhiteSpace(text) && !(keepEmptyText && raw is string))
                    return string.Empty;

                parts.Add(new KeyValuePair<string, string>(column, text));
            }

            // A JSON array of Key/Value pairs keeps column order and escapes commas or quotes in
            // values, e.g. [{"Key":"No","Value":"7"}].
            return JsonConvert.SerializeObject(parts);
        }

        /// <summary>
        /// Reverses <see cref="CreateRowKey(System.Func{string, object})"/> back into a
        /// column-name keyed lookup dictionary. Returns null if the key is empty, malformed,
        /// or does not contain exactly this definition's columns.
        /// </summary>
        public Dictionary<string, string>? ParseRowKey(string? rowKey)
        {
            if (!IsDefined || string.IsNullOrWhiteSpace(rowKey))
                return null;

            try
            {
                var parts = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(rowKey!);
                // The pair count must equal the column count, so a key built for a different
                // definition is rejected.
                if (parts == null || parts.Count != _columns.Count)
                    return null;

                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var part in parts)
                {
                    // Each name must belong to this definition and occur once; together with the
                    // count check this means every column is present.
                    if (string.IsNullOrEmpty(part.Key) || !Contains(part.Key) || dict.ContainsKey(part.Key))
                        return null;

                    dict[part.Key] = part.Value;
                }

                return dict;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Canonical invariant text for one key component. Dates, floating-point values,
        /// time spans and byte arrays get fixed, round-trippable formats; everything else
        /// uses its invariant string form.
        /// </summary>
        private static string FormatKeyPart(object rawValue)
        {
            switch (rawValue)
            {
                case DateTime dt:
                    // Seven fractional digits keep the full tick precision, so two DateTimes that
                    // differ only in sub-millisecond ticks stay distinct.
                    return dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                case DateTimeOffset dto:
                    return dto.ToString("o", CultureInfo.InvariantCulture);
                case double d:
                    // G17 and G9 give enough digits to round-trip any double or float, so nearby
                    // values never collapse onto one key.
                    return d.ToString("G17", CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString("G9", CultureInfo.InvariantCulture);
                case TimeSpan ts:
                    return ts.ToString("c", CultureInfo.InvariantCulture);
                case byte[] bytes:
                    // BitConverter emits "0A-FF"; removing the dashes gives "0x0AFF".
                    return "0x" + BitConverter.ToString(bytes).Replace("-", string.Empty);
                default:
                    return Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        public override string ToString() => ToConfigString() ?? string.Empty;
    }
}
