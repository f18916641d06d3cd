using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ElroRia.Models;
using ElroRia.Services.Databricks;
using ElroRia.Services.Postgres;

namespace ElroRia.Services
{
    /// <summary>
    /// Helpers that enforce the SQL text restrictions for entity read
    /// configuration: the filter expression is inserted as a predicate (so a broad
    /// set of query text is rejected), and the ORDER BY text is validated down to
    /// known columns and fixed sort directions.
    /// </summary>
    public static class SqlReadGuard
    {
        // Multi-statement, subquery and out-of-band capabilities that must never
        // appear in a filter expression. Evaluated in order; the first match wins.
        private static readonly (Regex Pattern, string Name)[] BannedPredicatePatterns =
        {
            (new Regex(@"\bUNION\b", RegexOptions.IgnoreCase), "UNION"),
            (new Regex(@"\bEXCEPT\b", RegexOptions.IgnoreCase), "EXCEPT"),
            (new Regex(@"\bINTERSECT\b", RegexOptions.IgnoreCase), "INTERSECT"),
            (new Regex(@"\bSELECT\b", RegexOptions.IgnoreCase), "SELECT"),
            (new Regex(@"\bEXEC\b", RegexOptions.IgnoreCase), "EXEC"),
            (new Regex(@"\bEXECUTE\b", RegexOptions.IgnoreCase), "EXECUTE"),
            (new Regex(@"\bOPENROWSET\b", RegexOptions.IgnoreCase), "OPENROWSET"),
            (new Regex(@"\bOPENQUERY\b", RegexOptions.IgnoreCase), "OPENQUERY"),
            (new Regex(@"\bOPENDATASOURCE\b", RegexOptions.IgnoreCase), "OPENDATASOURCE"),
            (new Regex(@"\bWAITFOR\b", RegexOptions.IgnoreCase), "WAITFOR"),
        };

        /// <summary>
        /// Rejects predicate text that could introduce additional statements, comments,
        /// subqueries, or access out-of-band capabilities.
        /// </summary>
        public static void ValidatePredicate(string sql)
        {
            // A null or empty filter means no filter, so it passes without checks.
            if (string.IsNullOrEmpty(sql))
            {
                return;
            }

            // Raw substring checks run before the keyword patterns, so these characters are
            // rejected even inside string literals.
            if (sql.IndexOf(';') >= 0)
            {
                throw new ArgumentException("The filter SQL contains ';', which is not permitted in filter expressions.");
            }

            if (sql.IndexOf("--", StringComparison.Ordinal) >= 0)
            {
                throw new ArgumentException("The filter SQL contains '--', which is not permitted in filter expressions.");
            }

            if (sql.IndexOf("/*", StringComparison.Ordinal) >= 0)
            {
                throw new ArgumentException("The filter SQL contains '/*', which is not permitted in filter expressions.");
            }

            // Word-boundary matching rejects the keyword as a whole word in any case, including
            // inside quoted literals, but lets through names that merely contain it, such as
            // "SELECTED".
            foreach (var (pattern, name) in BannedPredicatePatterns)
            {
                if (pattern.IsMatch(sql))
                {
                    throw new ArgumentException($"The filter SQL contains '{name}', which is not permitted in filter expressions.");
                }
            }
        }

        /// <summary>
        /// Validates a raw ORDER BY string against the known column list and normalises
        /// it to comma-separated columns with a fixed ASC/DESC direction. Returns null
        /// when no ordering is configured.
        /// </summary>
        public static string BuildValidatedOrderBy(string raw, IEnumerable<EntityColumn> columns, bool useDatabricksDialect = false)
        {
            return BuildValidatedOrderBy(raw, columns, useDatabricksDialect ? SqlDialect.Databricks : SqlDialect.SqlServer);
        }

        public static string BuildValidatedOrderBy(string raw, IEnumerable<EntityColumn> columns, SqlDialect dialect)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Null column lists and unnamed columns are dropped, so an empty list makes every
            // configured term fail as unknown.
            var known = (columns ?? Enumerable.Empty<EntityColumn>())
                .Where(c => c != null && !string.IsNullOrEmpty(c.ColumnName))
                .ToList();

            var terms = new List<string>();
            // A trailing or doubled comma yields an empty term and is rejected rather than
            // skipped.
            foreach (var rawTerm in raw.Split(','))
            {
                var trimmed = rawTerm.Trim();
                if (trimmed.Length == 0)
                {
                    throw new ArgumentException("The ORDER BY configuration contains an empty term.");
                }

                // Only a single fixed direction keyword may follow the column name; any
                // other capability (subquery, function call, second column) is rejected
                // by requiring the whole term to match a known column name.
                string direction = null;
                var columnText = trimmed;
                // The leading space is required, so a column named "CLASSASC" is not split; "Name
                // desc" becomes column "Name" with direction DESC.
                if (trimmed.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
                {
                    direction = "ASC";
                    // Removes the four characters of " ASC" and any extra whitespace before it.
                    columnText = trimmed.Substring(0, trimmed.Length - 4).Trim();
                }
                else if (trimmed.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
                {
                    direction = "DESC";
                    columnText = trimmed.Substring(0, trimmed.Length - 5).Trim();
                }

                // Matching is case-insensitive, but the output uses the column's stored spelling,
                // so "name desc" becomes the quoted stored name followed by DESC.
                var match = known.FirstOrDefault(c => c.ColumnName.Equals(columnText, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    throw new ArgumentException($"The ORDER BY configuration references '{columnText}', which is not a known column.");
                }

                // The stored name is quoted for the dialect, so the user's text is never emitted
                // as-is.
                var quoted = QuoteIdentifier(match.ColumnName, dialect);
                terms.Add(direction == null ? quoted : $"{quoted} {direction}");
            }

            // Split always yields at least one term and every empty term throws, so this null
            // branch is not reached for non-blank input.
            return terms.Count == 0 ? null : string.Join(", ", terms);
        }

        public static string BuildDisplayExpression(string displayColumn, string secondColumn, string separator, bool useDatabricksDialect = false)
        {
            return BuildDisplayExpression(displayColumn, secondColumn, separator, useDatabricksDialect ? SqlDialect.Databricks : SqlDialect.SqlServer);
        }

        public static string QuoteIdentifier(string identifier, SqlDialect dialect)
        {
            // Any dialect other than Databricks and PostgreSQL falls back to SQL Server bracket
            // escaping.
            return dialect switch
            {
                SqlDialect.Databricks => DatabricksSqlDialect.QuoteIdentifier(identifier),
                SqlDialect.PostgreSql => PostgresSqlDialect.QuoteIdentifier(identifier),
                _ => SqlBatchHelpers.EscapeSqlIdentifier(identifier),
            };
        }

        public static string BuildDisplayExpression(string displayColumn, string secondColumn, string separator, SqlDialect dialect)
        {
            if (dialect == SqlDialect.Databricks)
            {
                return DatabricksSqlDialect.BuildDisplayExpression(displayColumn, secondColumn, separator);
            }
            if (dialect == SqlDialect.PostgreSql)
            {
                return PostgresSqlDialect.BuildDisplayExpression(displayColumn, secondColumn, separator);
            }

            var firstColumn = SqlBatchHelpers.EscapeSqlIdentifier(displayColumn);
            // Without a second column the expression is just the first column, and the separator
            // is ignored.
            if (string.IsNullOrEmpty(secondColumn))
            {
                return firstColumn;
            }

            var secondColumnEscaped = SqlBatchHelpers.EscapeSqlIdentifier(secondColumn);
            if (string.IsNullOrEmpty(separator))
            {
                // CONCAT treats NULL arguments as empty strings, so one null column does not null
                // out the whole display text.
                return $"CONCAT({firstColumn}, {secondColumnEscaped})";
            }

            // The separator becomes an N-prefixed Unicode literal with quotes doubled; for example
            // a'b becomes N'a''b'.
            var sep = $"N'{separator.Replace("'", "''")}'";
            return $"CONCAT({firstColumn}, {sep}, {secondColumnEscaped})";
        }
    }
}
