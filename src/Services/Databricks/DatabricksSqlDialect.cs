using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Stateless helpers for building Databricks SQL text. Everything here produces
    /// SQL strings only; nothing here talks to a connection.
    /// </summary>
    public static class DatabricksSqlDialect
    {
        /// <summary>
        /// Wraps a catalog, schema, table, or column name in backticks, doubling
        /// any backtick the name already contains so the returned text can always
        /// be embedded safely in a Databricks SQL statement.
        /// </summary>
        public static string QuoteIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                throw new ArgumentException("A SQL identifier is required.", nameof(identifier));

            // Doubling backticks keeps a name containing one inside the quotes. For example, a`b
            // becomes `a``b`.
            return "`" + identifier.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Quotes and joins multi-part names to form a qualified object reference,
        /// such as catalog.schema.table.
        /// </summary>
        public static string QuoteQualified(params string[] identifiers)
        {
            if (identifiers == null || identifiers.Length == 0)
                throw new ArgumentException("At least one SQL identifier is required.", nameof(identifiers));

            // Each part is quoted on its own, so a dot inside a name stays part of that name
            // rather than splitting it. A null or blank part throws.
            return string.Join(".", identifiers.Select(QuoteIdentifier));
        }

        /// <summary>
        /// Quotes a catalog.schema.table reference in Databricks Unity Catalog form.
        /// </summary>
        public static string QuoteQualifiedTable(string catalog, string schema, string table)
        {
            return QuoteQualified(catalog, schema, table);
        }

        /// <summary>
        /// Formats a string value as a single-quoted Databricks string literal,
        /// escaping backslashes, quotes, and the usual control characters.
        /// </summary>
        public static string QuoteStringLiteral(string value)
        {
            // A null value produces the keyword NULL, not a quoted string.
            if (value == null)
                return "NULL";

            var builder = new StringBuilder(value.Length + 2);
            builder.Append('\'');

            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\'':
                        builder.Append("\\'");
                        break;
                    case '\0':
                        builder.Append("\\0");
                        break;
                    case '\b':
                        builder.Append("\\b");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    // Character 0x1A is written as \Z, in the same style as the escapes above.
                    case '\x1A':
                        builder.Append("\\Z");
                        break;
                    default:
                        // Any other control character is rejected rather than passed through, so
                        // every character that reaches the literal is either printable or one of
                        // the escapes above.
                        if (char.IsControl(character))
                            throw new ArgumentException("The string contains an unsupported control character.", nameof(value));

                        builder.Append(character);
                        break;
                }
            }

            builder.Append('\'');
            return builder.ToString();
        }

        /// <summary>
        /// Formats a CLR value as an inline Databricks SQL literal, choosing quoting,
        /// date/time, and numeric formats by type and escaping text values. Unsupported
        /// types throw <see cref="ArgumentException"/>.
        /// </summary>
        public static string FormatLiteral(object value)
        {
            if (value == null || value == DBNull.Value)
                return "NULL";

            if (value is string text)
                return QuoteStringLiteral(text);

            if (value is char character)
                return QuoteStringLiteral(character.ToString());

            if (value is bool boolean)
                return boolean ? "TRUE" : "FALSE";

            // DateTime.Kind is ignored, and the wall-clock value is written with seven fractional
            // digits. For example, 2:05 pm becomes TIMESTAMP '... 14:05:00.0000000'.
            if (value is DateTime dateTime)
                return "TIMESTAMP " + QuoteStringLiteral(dateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));

            // The offset is converted to UTC first, so 10:00 at +02:00 is written as 08:00.
            if (value is DateTimeOffset dateTimeOffset)
                return "TIMESTAMP " + QuoteStringLiteral(dateTimeOffset.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));

            if (value is Guid guid)
                return QuoteStringLiteral(guid.ToString("D"));

            if (value is byte[] bytes)
            {
                var builder = new StringBuilder(bytes.Length * 2);

                for (var index = 0; index < bytes.Length; index++)
                {
                    builder.Append(bytes[index].ToString("X2", CultureInfo.InvariantCulture));
                }

                // Each byte becomes two uppercase hex digits; for example, the bytes 0x0A and 0xFF
                // give unhex('0AFF'). An empty array gives unhex('').
                return $"unhex({QuoteStringLiteral(builder.ToString())})";
            }

            if (value is double number)
            {
                // NaN and the infinities have no numeric literal form, so they are cast from
                // strings instead.
                if (double.IsNaN(number))
                    return "CAST('NaN' AS DOUBLE)";
                if (double.IsPositiveInfinity(number))
                    return "CAST('Infinity' AS DOUBLE)";
                if (double.IsNegativeInfinity(number))
                    return "CAST('-Infinity' AS DOUBLE)";

                // The "R" format round-trips the value, so the literal parses back to the same
                // double, and the invariant culture keeps '.' as the decimal separator.
                return number.ToString("R", CultureInfo.InvariantCulture);
            }

            if (value is float floatNumber)
            {
                if (float.IsNaN(floatNumber))
                    return "CAST('NaN' AS FLOAT)";
                if (float.IsPositiveInfinity(floatNumber))
                    return "CAST('Infinity' AS FLOAT)";
                if (float.IsNegativeInfinity(floatNumber))
                    return "CAST('-Infinity' AS FLOAT)";

                return floatNumber.ToString("R", CultureInfo.InvariantCulture);
            }

            if (value is byte || value is sbyte || value is short || value is ushort || value is int ||
                value is uint || value is long || value is ulong || value is decimal)
            {
                // Integers and decimals are written in invariant form. For example, 1234.5m gives
                // 1234.5 with no grouping separators.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            // Any type not listed above throws, including enums, so callers must convert such
            // values before formatting.
            throw new ArgumentException($"No Databricks SQL literal formatter is defined for {value.GetType().FullName}.", nameof(value));
        }

        /// <summary>
        /// Converts a numeric value to its invariant-culture string representation:
        /// whole numbers render without a decimal point, other decimals render in
        /// their natural form, and fractional floating-point values use the default
        /// invariant-culture format. Throws for non-numeric input.
        /// </summary>
        public static string NormalizeNumericToString(object value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            switch (value)
            {
                case byte byteValue:
                    return byteValue.ToString(CultureInfo.InvariantCulture);
                case short shortValue:
                    return shortValue.ToString(CultureInfo.InvariantCulture);
                case int intValue:
                    return intValue.ToString(CultureInfo.InvariantCulture);
                case long longValue:
                    return longValue.ToString(CultureInfo.InvariantCulture);
                case decimal decimalValue:
                    // A whole decimal is written with no fraction digits. For example, 5.00m gives
                    // "5", while 5.50m keeps its scale and gives "5.50".
                    return decimal.Truncate(decimalValue) == decimalValue
                        ? decimalValue.ToString("0", CultureInfo.InvariantCulture)
                        : decimalValue.ToString(CultureInfo.InvariantCulture);
                case double doubleValue:
                    // A double whose fractional part is below 1e-7 in absolute value is rounded to
                    // the nearest long. For example, 3.0 gives "3", while 3.25 gives "3.25".
                    return Math.Abs(doubleValue % 1d) < 0.0000001d
                        ? Convert.ToInt64(doubleValue).ToString(CultureInfo.InvariantCulture)
                        : doubleValue.ToString(CultureInfo.InvariantCulture);
                case float floatValue:
                    return Math.Abs(floatValue % 1f) < 0.0000001d
                        ? Convert.ToInt64(floatValue).ToString(CultureInfo.InvariantCulture)
                        : floatValue.ToString(CultureInfo.InvariantCulture);
                // Types not listed above, such as sbyte, ushort, uint and ulong, also throw here,
                // even though FormatLiteral accepts them.
                default:
                    throw new ArgumentException($"NormalizeNumericToString only accepts numeric CLR types, got {value.GetType().FullName}.", nameof(value));
            }
        }

        /// <summary>
        /// Returns a SQL LIMIT clause for the given positive row count, for
        /// embedding into a Databricks SQL statement.
        /// </summary>
        public static string LimitClause(int limit)
        {
            // Zero and negative limits throw rather than producing an empty or invalid clause.
            if (limit <= 0)
                throw new ArgumentOutOfRangeException(nameof(limit), "LIMIT must be greater than zero.");

            return "LIMIT " + limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Appends a LIMIT clause to the end of a SQL statement, removing any
        /// trailing semicolon or whitespace first.
        /// </summary>
        public static string ApplyLimit(string sql, int limit)
        {
            if (string.IsNullOrWhiteSpace(sql))
                throw new ArgumentException("A SQL statement is required.", nameof(sql));

            var trimmedSql = sql.TrimEnd();
            // Only one trailing semicolon is removed, so the LIMIT is appended after the statement
            // body rather than after its terminator. For example, "SELECT 1 ;  " becomes "SELECT 1
            // LIMIT 10".
            if (trimmedSql.EndsWith(";", StringComparison.Ordinal))
            {
                trimmedSql = trimmedSql.Substring(0, trimmedSql.Length - 1).TrimEnd();
            }

            return trimmedSql + " " + LimitClause(limit);
        }

        /// <summary>
        /// Builds a COUNT(DISTINCT) statement that reports how many distinct
        /// composite key values exist in a table, with one parameterized key
        /// predicate per row, joined by OR.
        /// </summary>
        public static string BuildKeyExistenceCountSql(
            string qualifiedTable,
            IReadOnlyList<string> keyColumns,
            int rowCount)
        {
            if (string.IsNullOrWhiteSpace(qualifiedTable))
                throw new ArgumentException("A qualified table name is required.", nameof(qualifiedTable));

            if (keyColumns == null || keyColumns.Count == 0)
                throw new ArgumentException("At least one key column is required.", nameof(keyColumns));

            if (rowCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(rowCount), "At least one row is required.");

            var quotedKeyColumns = keyColumns.Select(QuoteIdentifier).ToList();
            // Each row contributes one parenthesised predicate with a "?" placeholder per key
            // column. Two keys and three rows give 3 × 2 = 6 placeholders, which must be bound row
            // by row in keyColumns order.
            var keyPredicate = string.Format(
                CultureInfo.InvariantCulture,
                "({0})",
                string.Join(" AND ", quotedKeyColumns.Select(column => $"{column} = ?")));
            var repeatedKeyPredicates = Enumerable.Repeat(keyPredicate, rowCount);
            var predicate = string.Join(" OR ", repeatedKeyPredicates);

            // count(DISTINCT ...) counts each key only once, even when the same key is listed in
            // several rows. A key that has NULL in any column is not counted.
            return string.Format(
                CultureInfo.InvariantCulture,
                "SELECT count(DISTINCT {0}) FROM {1} WHERE {2}",
                string.Join(", ", quotedKeyColumns),
                qualifiedTable,
                predicate);
        }

        /// <summary>
        /// Builds a literal rows source of UNION ALL SELECT statements, one per
        /// row, each projecting the row's expressions AS the given aliases.
        /// </summary>
        public static string BuildLiteralRowsSource(
            IReadOnlyList<string> aliasColumns,
            IReadOnlyList<IReadOnlyList<string>> rowExpressions,
            string sourceAlias)
        {
            if (aliasColumns == null || aliasColumns.Count == 0)
                throw new ArgumentException("At least one alias column is required.", nameof(aliasColumns));

            if (rowExpressions == null || rowExpressions.Count == 0)
                throw new ArgumentException("At least one row is required.", nameof(rowExpressions));

            if (string.IsNullOrWhiteSpace(sourceAlias))
                throw new ArgumentException("A source alias is required.", nameof(sourceAlias));

            foreach (var row in rowExpressions)
            {
                if (row == null || row.Count != aliasColumns.Count)
                    throw new ArgumentException("Every row must supply exactly one expression per alias column.", nameof(rowExpressions));
            }

            var quotedColumns = aliasColumns.Select(QuoteIdentifier).ToList();
            // Zip pairs each expression with the alias at the same position. The width check above
            // makes sure no expression is dropped.
            var selects = rowExpressions.Select(row =>
                "SELECT " + string.Join(
                    ", ",
                    row.Zip(quotedColumns, (expression, column) => $"{expression} AS {column}")));

            return $"({string.Join(" UNION ALL ", selects)}) AS {QuoteIdentifier(sourceAlias)}";
        }

        /// <summary>
        /// Builds a single multi-row INSERT INTO ... VALUES statement from
        /// already-formatted literal expressions, one parenthesized value list
        /// per row. The column list and each row's value list must be the same
        /// length.
        /// </summary>
        public static string BuildMultiRowInsertSql(
            string qualifiedTable,
            IReadOnlyList<string> columnNames,
            IReadOnlyList<IReadOnlyList<string>> rowValueExpressions)
        {
            if (string.IsNullOrWhiteSpace(qualifiedTable))
                throw new ArgumentException("A qualified table name is required.", nameof(qualifiedTable));

            if (columnNames == null || columnNames.Count == 0)
                throw new ArgumentException("At least one column is required.", nameof(columnNames));

            if (rowValueExpressions == null || rowValueExpressions.Count == 0)
                throw new ArgumentException("At least one row is required.", nameof(rowValueExpressions));

            foreach (var row in rowValueExpressions)
            {
                if (row == null || row.Count != columnNames.Count)
                    throw new ArgumentException("Every row must supply exactly one value per column.", nameof(rowValueExpressions));
            }

            // The row expressions are inserted as they are. They must already be formatted SQL
            // literals, for example values produced by FormatLiteral.
            var rows = rowValueExpressions.Select(row => $"({string.Join(", ", row)})");

            return $"INSERT INTO {qualifiedTable} ({string.Join(", ", columnNames.Select(QuoteIdentifier))}) VALUES {string.Join(", ", rows)}";
        }

        /// <summary>
        /// Flag aliases are built from the raw column name, and QuoteIdentifier quotes them when
        /// they are used.
        /// </summary>
        private static string SetFlagAlias(string columnName)
        {
            return $"__set_{columnName}";
        }

        /// <summary>
        /// A key column that is also updated needs a second alias, because S.`id` must keep the
        /// original key value for the join while the new value travels as S.`__upd_id`. The key
        /// match ignores case, so "ID" and "id" are treated as the same column.
        /// </summary>
        private static string UpdateValueAlias(string columnName, IReadOnlyList<string> keyColumns)
        {
            return keyColumns.Contains(columnName, StringComparer.OrdinalIgnoreCase)
                ? $"__upd_{columnName}"
                : columnName;
        }

        /// <summary>
        /// Builds a MERGE statement that updates matched rows covered by a
        /// values-rows source: key columns, then (value, boolean flag) pairs for
        /// each column to update. A flag that is true updates that column to its
        /// accompanying value; a flag that is false leaves the column untouched.
        /// An update column that is also a key column gets its value aliased
        /// separately, so it does not clash with the key column of the same name
        /// used in the join condition. Any fixed SET expressions are appended as
        /// given.
        /// </summary>
        public static string BuildMergeUpdateSql(
            string qualifiedTable,
            IReadOnlyList<string> keyColumns,
            IReadOnlyList<string> updateColumns,
            IReadOnlyList<string> fixedSetExpressions,
            IReadOnlyList<IReadOnlyList<string>> sourceRowExpressions)
        {
            if (string.IsNullOrWhiteSpace(qualifiedTable))
                throw new ArgumentException("A qualified table name is required.", nameof(qualifiedTable));

            if (keyColumns == null || keyColumns.Count == 0)
                throw new ArgumentException("At least one key column is required.", nameof(keyColumns));

            if (updateColumns == null || updateColumns.Count == 0)
                throw new ArgumentException("At least one update column is required.", nameof(updateColumns));

            if (sourceRowExpressions == null || sourceRowExpressions.Count == 0)
                throw new ArgumentException("At least one row is required.", nameof(sourceRowExpressions));

            // A null fixedSetExpressions is treated the same as an empty list, so callers may omit
            // it.
            fixedSetExpressions = fixedSetExpressions ?? Array.Empty<string>();

            // The alias list mirrors the row layout. For keys (id, region) and update columns
            // (qty, id), the aliases are id, region, qty, __set_qty, __upd_id, __set_id, and each
            // row must hold 2 + 2 * 2 = 6 expressions.
            var aliasColumns = new List<string>(keyColumns);
            foreach (var updateColumn in updateColumns)
            {
                aliasColumns.Add(UpdateValueAlias(updateColumn, keyColumns));
                aliasColumns.Add(SetFlagAlias(updateColumn));
            }

            var expectedWidth = keyColumns.Count + updateColumns.Count * 2;
            foreach (var row in sourceRowExpressions)
            {
                if (row == null || row.Count != expectedWidth)
                    throw new ArgumentException(
                        "Every row must supply one expression per key column plus a (value, flag) pair per update column.",
                        nameof(sourceRowExpressions));
            }

            // BuildValuesRowsSource names the VALUES columns col1, col2, ... by position, so
            // aliasColumns must stay in the same order as each row's expressions: keys first, then
            // a value and flag per update column.
            var rowsSource = BuildValuesRowsSource(aliasColumns, sourceRowExpressions, "S");
            var joinCondition = string.Join(
                " AND ",
                keyColumns.Select(col => $"T.{QuoteIdentifier(col)} = S.{QuoteIdentifier(col)}"));
            // When the flag is false the column is set to its own current value, so one statement
            // can update different column subsets on different rows. Fixed SET expressions come
            // after the generated ones and are applied to every matched row.
            var setClauses = updateColumns
                .Select(col =>
                    $"{QuoteIdentifier(col)} = CASE WHEN S.{QuoteIdentifier(SetFlagAlias(col))} " +
                    $"THEN S.{QuoteIdentifier(UpdateValueAlias(col, keyColumns))} ELSE T.{QuoteIdentifier(col)} END")
                .Concat(fixedSetExpressions);

            return string.Format(
                CultureInfo.InvariantCulture,
                "MERGE INTO {0} AS T USING {1} ON {2} WHEN MATCHED THEN UPDATE SET {3}",
                qualifiedTable,
                rowsSource,
                joinCondition,
                string.Join(", ", setClauses));
        }

        /// <summary>
        /// Builds a values-based relation for use as a merge source: a SELECT
        /// over a multi-row VALUES list that projects its default columns
        /// col1, col2, ... under the requested aliases.
        /// </summary>
        public static string BuildValuesRowsSource(
            IReadOnlyList<string> aliasColumns,
            IReadOnlyList<IReadOnlyList<string>> rowExpressions,
            string sourceAlias)
        {
            if (aliasColumns == null || aliasColumns.Count == 0)
                throw new ArgumentException("At least one alias column is required.", nameof(aliasColumns));

            if (rowExpressions == null || rowExpressions.Count == 0)
                throw new ArgumentException("At least one row is required.", nameof(rowExpressions));

            if (string.IsNullOrWhiteSpace(sourceAlias))
                throw new ArgumentException("A source alias is required.", nameof(sourceAlias));

            foreach (var row in rowExpressions)
            {
                if (row == null || row.Count != aliasColumns.Count)
                    throw new ArgumentException("Every row must supply exactly one expression per alias column.", nameof(rowExpressions));
            }

            var projections = aliasColumns.Select((col, i) => $"col{(i + 1).ToString(CultureInfo.InvariantCulture)} AS {QuoteIdentifier(col)}");
            var rows = rowExpressions.Select(row => $"({string.Join(", ", row)})");

            return $"(SELECT {string.Join(", ", projections)} FROM VALUES {string.Join(", ", rows)}) AS {QuoteIdentifier(sourceAlias)}";
        }

        /// <summary>
        /// Builds a multi-row DELETE expressed as a MERGE ... WHEN MATCHED THEN
        /// DELETE statement, matching target rows on the key columns against a
        /// literal rows source.
        /// </summary>
        public static string BuildMergeDeleteSql(
            string qualifiedTable,
            IReadOnlyList<string> keyColumns,
            IReadOnlyList<IReadOnlyList<string>> sourceRowExpressions)
        {
            if (string.IsNullOrWhiteSpace(qualifiedTable))
                throw new ArgumentException("A qualified table name is required.", nameof(qualifiedTable));

            if (keyColumns == null || keyColumns.Count == 0)
                throw new ArgumentException("At least one key column is required.", nameof(keyColumns));

            if (sourceRowExpressions == null || sourceRowExpressions.Count == 0)
                throw new ArgumentException("At least one row is required.", nameof(sourceRowExpressions));

            foreach (var row in sourceRowExpressions)
            {
                if (row == null || row.Count != keyColumns.Count)
                    throw new ArgumentException("Every row must supply exactly one expression per key column.", nameof(sourceRowExpressions));
            }

            // Delete uses the UNION ALL SELECT source, whereas update uses the VALUES source. Both
            // expose the key columns under their own names, so the join condition is the same in
            // each.
            var rowsSource = BuildLiteralRowsSource(keyColumns, sourceRowExpressions, "S");
            var joinCondition = string.Join(
                " AND ",
                keyColumns.Select(col => $"T.{QuoteIdentifier(col)} = S.{QuoteIdentifier(col)}"));

            return $"MERGE INTO {qualifiedTable} AS T USING {rowsSource} ON {joinCondition} WHEN MATCHED THEN DELETE";
        }

        /// <summary>
        /// Builds a statement returning the index of every source row whose key
        /// values do not exist in the target table. The key values are inlined
        /// as a VALUES relation carrying each row's index, and a LEFT ANTI JOIN
        /// against the target table keeps only the rows without a match.
        /// </summary>
        public static string BuildMissingKeyIndexesSql(
            string qualifiedTable,
            IReadOnlyList<string> keyColumns,
            IReadOnlyList<IReadOnlyList<object>> keyValueRows)
        {
            if (string.IsNullOrWhiteSpace(qualifiedTable))
                throw new ArgumentException("A qualified table name is required.", nameof(qualifiedTable));

            if (keyColumns == null || keyColumns.Count == 0)
                throw new ArgumentException("At least one key column is required.", nameof(keyColumns));

            if (keyValueRows == null || keyValueRows.Count == 0)
                throw new ArgumentException("At least one row is required.", nameof(keyValueRows));

            var quotedKeys = keyColumns.Select(QuoteIdentifier).ToList();
            var rowIndexColumn = QuoteIdentifier("__row_index");

            // The row index is its position in keyValueRows, counting from zero. It is the only
            // column returned, so callers can map missing keys back to their input rows. This
            // Select runs lazily, so the width check below throws only when string.Join enumerates
            // the rows.
            var valueRows = keyValueRows.Select((row, rowIndex) =>
            {
                if (row == null || row.Count != keyColumns.Count)
                    throw new ArgumentException("Every row must supply exactly one value per key column.", nameof(keyValueRows));

                var formattedValues = row.Select(FormatLiteral);
                return $"({rowIndex.ToString(CultureInfo.InvariantCulture)}, {string.Join(", ", formattedValues)})";
            });

            // The VALUES relation has no column names of its own. The column list after the alias
            // names them, with the index first and then the keys in keyColumns order, matching the
            // layout of each value tuple.
            var keysSource = $"(VALUES {string.Join(", ", valueRows)}) AS {QuoteIdentifier("S")} ({string.Join(", ", new[] { rowIndexColumn }.Concat(quotedKeys))})";
            var joinCondition = string.Join(" AND ", quotedKeys.Select(col => $"S.{col} = T.{col}"));

            // LEFT ANTI JOIN returns only source rows with no matching target row. A NULL key
            // value never equals anything, so a row containing one is always reported as missing.
            return $"SELECT S.{rowIndexColumn} FROM {keysSource} LEFT ANTI JOIN {qualifiedTable} AS T ON {joinCondition}";
        }

        /// <summary>
        /// Builds an ORDER BY clause for a single column, ascending or descending.
        /// </summary>
        public static string BuildOrderBy(string identifier, bool descending)
        {
            return BuildOrderBy(new[] { new DatabricksOrderByTerm(identifier, descending) });
        }

        /// <summary>
        /// Builds an ORDER BY clause covering multiple ordered terms, or null
        /// when there are no terms to apply.
        /// </summary>
        public static string BuildOrderBy(IEnumerable<DatabricksOrderByTerm> terms)
        {
            // A null or empty sequence returns null rather than an empty string, so callers must
            // check for null before adding the clause.
            var orderByTerms = (terms ?? Enumerable.Empty<DatabricksOrderByTerm>()).ToList();
            if (orderByTerms.Count == 0)
                return null;

            if (orderByTerms.Any(term => term == null))
                throw new ArgumentException("ORDER BY terms cannot contain null entries.", nameof(terms));

            // Every term states its direction explicitly, as ASC or DESC, and terms keep the order
            // in which they were given.
            return "ORDER BY " + string.Join(", ", orderByTerms.Select(term =>
                QuoteIdentifier(term.Identifier) + (term.Descending ? " DESC" : " ASC")));
        }

        /// <summary>
        /// Builds the display expression for a lookup column: the first column
        /// quoted alone, or the two quoted columns concatenated, with the
        /// separator as a string literal between them when one is given.
        /// </summary>
        public static string BuildDisplayExpression(string firstColumn, string secondColumn, string separator)
        {
            var first = QuoteIdentifier(firstColumn);
            // A blank second column gives just the first column. The separator is then ignored,
            // even when one is given.
            if (string.IsNullOrWhiteSpace(secondColumn))
                return first;

            var parts = new List<string> { first };
            // A null separator is left out entirely, but an empty string is still added as a
            // literal.
            if (separator != null)
                parts.Add(QuoteStringLiteral(separator));
            parts.Add(QuoteIdentifier(secondColumn));
            return ConcatExpressions(parts.ToArray());
        }

        /// <summary>
        /// Combines SQL expressions into one, as a single bare expression for one
        /// argument or a concat() call for several, throwing when there are none
        /// to combine.
        /// </summary>
        public static string ConcatExpressions(params string[] sqlExpressions)
        {
            if (sqlExpressions == null || sqlExpressions.Length == 0 || sqlExpressions.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("At least one non-blank SQL expression is required.", nameof(sqlExpressions));

            // A single expression is returned bare, without a concat() call around it.
            return sqlExpressions.Length == 1
                ? sqlExpressions[0]
                : "concat(" + string.Join(", ", sqlExpressions) + ")";
        }

        /// <summary>
        /// Escapes the LIKE wildcards % and _ with a backslash. The backslash is escaped first, so
        /// the backslashes added for % and _ are not doubled again. For example, a_b% becomes
        /// a\_b\%. A null input returns null.
        /// </summary>
        public static string EscapeLikePattern(string value)
        {
            if (value == null)
                return null;

            return value
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
        }
    }
}
