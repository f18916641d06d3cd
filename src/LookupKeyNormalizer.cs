using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElroRia.Models;

namespace ElroRia
{
    /// <summary>
    /// Joins query columns to the rows that carry their lookup maps.
    /// </summary>
    /// <remarks>
    /// SQL Server reports <c>String</c> for a text column, while PostgreSQL reports names
    /// such as <c>character varying</c>, <c>text</c>, <c>uuid</c> or <c>jsonb</c>. Whether a
    /// map is keyed by text is therefore decided from the target column's type names.
    /// </remarks>
    public static class LookupKeyNormalizer
    {
        /// <summary>True when rows in the column are identified by text rather than by number.</summary>
        public static bool IsTextKeyColumn(EntityColumn column)
        {
            // Either type name being text-like is enough, which covers .NET aliases as well as
            // provider names.
            return column != null &&
                   (SqlTypeClassifier.IsString(column.DataType) ||
                    SqlTypeClassifier.IsString(column.SqlDataType));
        }

        /// <summary>Stamps each map with how its rows are keyed, from the columns that own them.</summary>
        public static void ApplyKeyKinds(
            IEnumerable<LookupMap> maps,
            IEnumerable<EntityColumn> columns)
        {
            if (maps == null)
                return;

            var byName = new Dictionary<string, EntityColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in columns ?? Enumerable.Empty<EntityColumn>())
            {
                if (column != null && !string.IsNullOrWhiteSpace(column.ColumnName))
                    byName[column.ColumnName] = column;
            }

            foreach (var map in maps)
            {
                if (map == null || string.IsNullOrWhiteSpace(map.ColumnName))
                    continue;

                // Maps whose column is not found are set to numeric keys, not left unchanged.
                map.TargetKeyIsText = byName.TryGetValue(map.ColumnName, out var column) && IsTextKeyColumn(column!);
            }
        }

        /// <summary>
        /// Brings any database or spreadsheet value to one canonical string for joining.
        /// Both sides are folded by the same rules, so numbers that Excel and .NET spell
        /// differently still meet on one key.
        /// </summary>
        public static string Normalize(object? value, bool textKey)
        {
            // A null or DBNull value yields the empty key.
            if (value == null || value == DBNull.Value)
                return string.Empty;

            if (textKey)
                return SqlValueFormatter.ToText(value)?.Trim() ?? string.Empty;

            string result;
            switch (value)
            {
                case byte b:    return b.ToString(CultureInfo.InvariantCulture);
                case short s:   return s.ToString(CultureInfo.InvariantCulture);
                case int i:     return i.ToString(CultureInfo.InvariantCulture);
                case long l:    return l.ToString(CultureInfo.InvariantCulture);
                // A whole decimal loses its scale, e.g. 5.00m becomes "5", matching the int 5.
                case decimal m: return m == decimal.Truncate(m)
                    ? m.ToString("0", CultureInfo.InvariantCulture)
                    : m.ToString(CultureInfo.InvariantCulture);
                // Values whose fractional part is below 1e-7 fold to their integer text.
                case double dbl when Math.Abs(dbl % 1) < 1e-7:
                    return Convert.ToInt64(dbl).ToString(CultureInfo.InvariantCulture);
                case float flt when Math.Abs(flt % 1) < 1e-7:
                    return Convert.ToInt64(flt).ToString(CultureInfo.InvariantCulture);
                case double dbl:      return dbl.ToString(CultureInfo.InvariantCulture);
                case float flt:       return flt.ToString(CultureInfo.InvariantCulture);
                default:
                    result = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(result))
                        return string.Empty;

                    // Invariant parsing is tried first so "1.0" folds to "1" regardless of
                    // culture; current culture is used only as a fallback, for example a "1,0"
                    // text.
                    if (decimal.TryParse(
                            result,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var invariantValue) &&
                        decimal.Truncate(invariantValue) == invariantValue)
                    {
                        return invariantValue.ToString("0", CultureInfo.InvariantCulture);
                    }

                    if (decimal.TryParse(
                            result,
                            NumberStyles.Float,
                            CultureInfo.CurrentCulture,
                            out var cultureValue) &&
                        decimal.Truncate(cultureValue) == cultureValue)
                    {
                        return cultureValue.ToString("0", CultureInfo.InvariantCulture);
                    }

                    // Non-numeric or fractional text is returned trimmed but not otherwise
                    // changed.
                    return result;
            }
        }
    }
}
