/*
 * Turns a list of user filter conditions into one SQL WHERE fragment for SQL Server, Databricks or
 * PostgreSQL. BuildWhere looks up each condition's column in the metadata list to get its data
 * type and quotes the identifier through SqlReadGuard. It then picks a predicate form by type
 * class: date-like, numeric or boolean, or anything else as text. Values go through Q, LikeEscape,
 * FormatDate or FormatNumber, which hand quoting to the dialect helpers for Databricks and
 * PostgreSQL and do SQL Server quoting inline. Each non-empty predicate is parenthesised and the
 * parts are joined with AND.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElroRia.Models;
using ElroRia.Services.Databricks;
using ElroRia.Services.Postgres;

namespace ElroRia.Services
{
    public static class FilterBuilder
    {
        /// <summary>
        /// One filter row. Value1 holds the single value, or for In a newline-separated list.
        /// Value2 is read only as the upper bound of Between.
        /// </summary>
        public class Condition
        {
            public string Column { get; set; }
            public string Operator { get; set; }
            public string Value1 { get; set; }
            public string Value2 { get; set; }
        }

        /// <summary>
        /// A null value becomes the bare keyword NULL, not a quoted string. For SQL Server, inner
        /// single quotes are doubled inside an N'' literal, so it's becomes N'it''s'.
        /// </summary>
        static string Q(string s, SqlDialect dialect)
        {
            if (s == null) return "NULL";
            if (dialect == SqlDialect.Databricks)
                return DatabricksSqlDialect.QuoteStringLiteral(s);
            if (dialect == SqlDialect.PostgreSql)
                return PostgresSqlDialect.QuoteStringLiteral(s);
            return "N'" + s.Replace("'", "''") + "'";
        }

        /// <summary>
        /// A null value yields an empty pattern, so Contains with no value becomes %% and matches
        /// any non-null value.
        /// </summary>
        static string LikeEscape(string s, SqlDialect dialect)
        {
            if (s == null) return string.Empty;
            if (dialect == SqlDialect.Databricks)
                return DatabricksSqlDialect.EscapeLikePattern(s);
            if (dialect == SqlDialect.PostgreSql)
                return PostgresSqlDialect.EscapeLikePattern(s);
            // For SQL Server, single quotes are doubled here because BuildLike pastes the pattern
            // into N'...' without calling Q. '[' is replaced first so the brackets added around %
            // and _ are not escaped again; 50%_x becomes 50[%][_]x.
            return s.Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }

        /// <summary>
        /// Parses with the current culture first, then the invariant culture. The pure flag picks a
        /// date-only or a date-and-time rendering. If neither parse succeeds, the raw text is
        /// quoted by Q and left for the database to read or reject.
        /// </summary>
        static string FormatDate(string s, bool pure, SqlDialect dialect)
        {
            if (string.IsNullOrWhiteSpace(s)) return "NULL";
            DateTime dt;
            // AssumeLocal treats text without an offset as local time; the whitespace flags
            // tolerate stray spaces around and inside the value.
            var styles = DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, styles, out dt)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, styles, out dt))
            {
                var fmt = pure ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss";
                var raw = dt.ToString(fmt, CultureInfo.InvariantCulture);
                switch (dialect)
                {
                    case SqlDialect.Databricks:
                        return (pure ? "DATE " : "TIMESTAMP ") + DatabricksSqlDialect.QuoteStringLiteral(raw);
                    case SqlDialect.PostgreSql:
                        return PostgresSqlDialect.DateLiteral(raw, pure);
                    default:
                        // SQL Server gets an unseparated yyyyMMdd or an ISO form with a literal T,
                        // both of which it reads the same under any date-format setting.
                        var ss = dt.ToString(pure ? "yyyyMMdd" : "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                        return "'" + ss + "'";
                }
            }
            return Q(s, dialect);
        }

        /// <summary>
        /// Outside SQL Server, text that bool.TryParse accepts, such as true or FALSE, becomes the
        /// TRUE/FALSE keyword. On SQL Server that text fails decimal parsing and becomes NULL.
        /// </summary>
        static string FormatNumber(string s, SqlDialect dialect)
        {
            if (string.IsNullOrWhiteSpace(s)) return "NULL";
            if (dialect != SqlDialect.SqlServer)
            {
                bool booleanValue;
                if (bool.TryParse(s, out booleanValue))
                    return booleanValue ? "TRUE" : "FALSE";
            }
            decimal d;
            // Output is always invariant, so under a culture with a comma decimal separator the
            // input 1,5 becomes 1.5. Text that neither culture parses becomes NULL rather than
            // raising.
            if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d)
                || decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d.ToString(CultureInfo.InvariantCulture);
            return "NULL";
        }

        /// <summary>Поддерживает старый вызов useDatabricksDialect; предпочтительно dialect=SqlDialect.Databricks.</summary>
        public static string BuildWhere(IEnumerable<Condition> conditions, List<EntityColumn> meta, bool useDatabricksDialect = false)
        {
            // Maps true to Databricks and false to SQL Server; PostgreSQL is reachable only
            // through the SqlDialect overload.
            return BuildWhere(conditions, meta,
                useDatabricksDialect ? SqlDialect.Databricks : SqlDialect.SqlServer);
        }

        public static string BuildWhere(IEnumerable<Condition> conditions, List<EntityColumn> meta, SqlDialect dialect)
        {
            // A null condition list is treated as empty.
            var conds = (conditions ?? Enumerable.Empty<Condition>()).ToList();
            var sqlParts = new List<string>();
            foreach (var cond in conds)
            {
                var name = (cond.Column ?? "").Trim();
                if (string.IsNullOrEmpty(name)) continue;
                // Column lookup ignores case. With no metadata or no match, the type is empty and
                // the classifier decides which branch applies.
                var mc = meta?.FirstOrDefault(x => x.ColumnName.Equals(name, StringComparison.OrdinalIgnoreCase));
                var type = mc?.DataType ?? "";
                string predicate = null;
                // When metadata matches, its spelling of the column name is quoted, not the user's
                // text.
                var metadataName = (mc?.ColumnName ?? name);
                var col = SqlReadGuard.QuoteIdentifier(metadataName, dialect);
                // The null checks come before the type branches, so they work for every column
                // type.
                if (string.Equals(cond.Operator, "Is Null", StringComparison.OrdinalIgnoreCase))
                    predicate = col + " IS NULL";
                else if (string.Equals(cond.Operator, "Is Not Null", StringComparison.OrdinalIgnoreCase))
                    predicate = col + " IS NOT NULL";
                else if (SqlTypeClassifier.IsDateLike(type))
                {
                    var pure = SqlTypeClassifier.IsPureDate(type);
                    if (string.Equals(cond.Operator, "Between", StringComparison.OrdinalIgnoreCase))
                        predicate = col + " BETWEEN " + FormatDate(cond.Value1, pure, dialect) + " AND " + FormatDate(cond.Value2, pure ? true : false, dialect);
                    else if (string.Equals(cond.Operator, "On", StringComparison.OrdinalIgnoreCase))
                    {
                        var dt = FormatDate(cond.Value1, pure, dialect);
                        // For a timestamp column, On becomes a half-open window from the given
                        // moment to one day later. If the input carried a time, the window starts
                        // at that time rather than at midnight.
                        if (pure)
                            predicate = col + " = " + dt;
                        else
                            predicate = col + " >= " + dt + " AND " + col + " < " + NextDayExpression(dt, dialect);
                    }
                    else if (string.Equals(cond.Operator, "On (DATE)", StringComparison.OrdinalIgnoreCase))
                    {
                        // Явная «только дата»: для DATE-колонки предыдущая семантика («целый день»)
                        // сохраняется; для TIMESTAMP-колонки сравниваем только дату через кастинг.
                        var dt = FormatDate(cond.Value1, true, dialect);
                        if (pure)
                            predicate = col + " = " + dt;
                        else
                            predicate = "CAST(" + col + " AS DATE) = " + dt;
                    }
                    else if (string.Equals(cond.Operator, "On (TIME)", StringComparison.OrdinalIgnoreCase))
                        predicate = col + " = " + FormatDate(cond.Value1, false, dialect);
                    else
                    {
                        // Operators not listed for the type leave predicate null, so the condition
                        // is silently dropped.
                        if (string.Equals(cond.Operator, "Before", StringComparison.OrdinalIgnoreCase))
                            predicate = col + " < " + FormatDate(cond.Value1, pure, dialect);
                        else if (string.Equals(cond.Operator, "After", StringComparison.OrdinalIgnoreCase))
                            predicate = col + " > " + FormatDate(cond.Value1, pure, dialect);
                    }
                }
                else if (SqlTypeClassifier.IsNumeric(type) || SqlTypeClassifier.IsBoolean(type))
                {
                    if (string.Equals(cond.Operator, "Between", StringComparison.OrdinalIgnoreCase))
                        predicate = col + " BETWEEN " + FormatNumber(cond.Value1, dialect) + " AND " + FormatNumber(cond.Value2, dialect);
                    else if (string.Equals(cond.Operator, "=", StringComparison.Ordinal))
                        predicate = col + " = " + FormatNumber(cond.Value1, dialect);
                    else if (string.Equals(cond.Operator, "!=", StringComparison.Ordinal))
                        predicate = col + " <> " + FormatNumber(cond.Value1, dialect);
                    else if (string.Equals(cond.Operator, ">", StringComparison.Ordinal) || string.Equals(cond.Operator, ">=", StringComparison.Ordinal)
                        || string.Equals(cond.Operator, "<", StringComparison.Ordinal) || string.Equals(cond.Operator, "<=", StringComparison.Ordinal))
                        predicate = col + " " + cond.Operator + " " + FormatNumber(cond.Value1, dialect);
                    else if (string.Equals(cond.Operator, "In", StringComparison.OrdinalIgnoreCase))
                    {
                        // Splits on \n and trims \r so CRLF input works. Blank lines and values
                        // that format as NULL are dropped, so 1\r\n2\r\nabc becomes IN (1,2). If
                        // nothing is left, no predicate is added.
                        var nums = (cond.Value1 ?? "").Split('\n').Select(s => s.Trim('\r')).Where(s => s.Length > 0).Select(s => FormatNumber(s, dialect)).Where(s => s != "NULL").ToList();
                        if (nums.Count > 0)
                            predicate = col + " IN (" + string.Join(",", nums) + ")";
                    }
                }
                else
                {
                    if (string.Equals(cond.Operator, "Contains", StringComparison.OrdinalIgnoreCase))
                        predicate = BuildLike(col, "%" + LikeEscape(cond.Value1, dialect) + "%", dialect);
                    else if (string.Equals(cond.Operator, "Starts With", StringComparison.OrdinalIgnoreCase))
                        predicate = BuildLike(col, LikeEscape(cond.Value1 ?? "", dialect) + "%", dialect);
                    else if (string.Equals(cond.Operator, "Ends With", StringComparison.OrdinalIgnoreCase))
                        predicate = BuildLike(col, "%" + LikeEscape(cond.Value1 ?? "", dialect), dialect);
                    else if (string.Equals(cond.Operator, "In", StringComparison.OrdinalIgnoreCase))
                    {
                        // Unlike the numeric list, every non-blank line is kept and quoted as it
                        // stands; spaces are not trimmed.
                        var strs = (cond.Value1 ?? "").Split('\n').Select(s => s.Trim('\r')).Where(s => s.Length > 0)
                            .Select(s => Q(s, dialect)).ToList();
                        if (strs.Count > 0)
                            predicate = col + " IN (" + string.Join(",", strs) + ")";
                    }
                    else if (string.Equals(cond.Operator, "=", StringComparison.Ordinal))
                        predicate = col + " = " + Q(cond.Value1, dialect);
                    else if (string.Equals(cond.Operator, "!=", StringComparison.Ordinal))
                        predicate = col + " <> " + Q(cond.Value1, dialect);
                }
                // The parentheses keep a two-part predicate, such as the On window, grouped when
                // parts are joined with AND.
                if (!string.IsNullOrWhiteSpace(predicate))
                    sqlParts.Add("(" + predicate + ")");
            }
            // Returns null rather than an empty string when no condition produced SQL.
            if (sqlParts.Count == 0) return null;
            return string.Join(" AND ", sqlParts);
        }

        /// <summary>
        /// Databricks and PostgreSQL use case-insensitive ILIKE with backslash declared as the
        /// escape character. SQL Server uses plain LIKE, whose case sensitivity follows the column
        /// collation, with the pattern inserted between N' and ' as already escaped by LikeEscape.
        /// </summary>
        static string BuildLike(string columnSql, string pattern, SqlDialect dialect)
        {
            switch (dialect)
            {
                case SqlDialect.Databricks:
                    return columnSql + " ILIKE " + DatabricksSqlDialect.QuoteStringLiteral(pattern)
                        + " ESCAPE " + DatabricksSqlDialect.QuoteStringLiteral("\\");
                case SqlDialect.PostgreSql:
                    return columnSql + " ILIKE " + PostgresSqlDialect.QuoteStringLiteral(pattern)
                        + " ESCAPE '\\'";
                default:
                    return columnSql + " LIKE N'" + pattern + "'";
            }
        }

        /// <summary>
        /// Adds one day to an already formatted literal in each dialect's syntax; only the On
        /// operator on timestamp columns uses it.
        /// </summary>
        static string NextDayExpression(string dateLiteral, SqlDialect dialect)
        {
            switch (dialect)
            {
                case SqlDialect.Databricks:
                    return "dateadd(DAY, 1, " + dateLiteral + ")";
                case SqlDialect.PostgreSql:
                    return "(" + dateLiteral + " + INTERVAL '1 day')";
                default:
                    return "DATEADD(day,1," + dateLiteral + ")";
            }
        }

        /// <summary>
        /// Free-text filter SQL is checked by SqlReadGuard.ValidatePredicate; any rejection comes
        /// from there.
        /// </summary>
        public static void ValidateAdditionalFilter(string sql)
        {
            SqlReadGuard.ValidatePredicate(sql);
        }
    }
}
