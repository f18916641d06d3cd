/*
 * Shared helpers for building and running batched SQL Server writes. They escape identifiers and
 * parameter names, size batches so that rows times per-row parameters stay under a parameter cap,
 * and split rows into chunks, grouping update rows by the columns they change. Update batches
 * carry per-column bigint bitmasks, addressed through the mask index and bit helpers, which the
 * generated SQL tests to decide which columns a row sets. Values are coerced toward each column's
 * .NET type before AddTypedParameter adds them and ApplyColumnType pins the SqlDbType. Other
 * helpers classify an endpoint from its server name and engine edition, build the user-table
 * catalog query, and compare or resolve primary key values for modify and delete statements.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ElroRia.Models;

namespace ElroRia.Services
{
    public static class SqlBatchHelpers
    {
        /// <summary>
        /// Maximum SQL Server parameters per command (hard limit is 2100).
        /// </summary>
        public const int MaxBatchParameters = 2080;

        /// <summary>
        /// Maximum rows per batch statement when column/parameter limits allow.
        /// </summary>
        public const int MaxBatchRows = 600;

        /// <summary>
        /// Minimum number of rows before INSERT rows are staged in bulk.
        /// </summary>
        public const int MinimumRowsForBulkInsertStaging = 50;

        /// <summary>
        /// Fabric batch caps.
        /// </summary>
        public const int FabricMaxBatchParameters = 2080;
        /// <summary>
        /// Fabric counterparts of the caps above, for passing to the three-argument
        /// ComputeBatchSize. With 2080 parameters and 1000 rows, rows of three or more parameters
        /// are limited by parameters, e.g. 2080/3 = 693 rows.
        /// </summary>
        public const int FabricMaxBatchRows = 1000;
        public const int FabricSimpleDmlThreshold = 10;

        public const int DataCommandTimeoutSeconds = 300;

        /// <summary>
        /// Number of columns each bigint mask parameter represents; the sign bit
        /// is never used.
        /// </summary>
        public const int MaskBitsPerParameter = 62;

        /// <summary>
        /// Escapes an identifier for SQL Server (brackets).
        /// </summary>
        public static string EscapeSqlIdentifier(string identifier)
        {
            // A null or empty name yields an empty bracketed identifier rather than throwing.
            if (string.IsNullOrEmpty(identifier))
                return "[]";

            // Doubling each closing bracket keeps it inside the quoted name, so a]b becomes
            // [a]]b].
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Sanitizes a column name for SQL parameter name.
        /// </summary>
        public static string SanitizeParameterName(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
                return "Param";

            var sb = new StringBuilder();
            foreach (char c in columnName)
            {
                // Letters, digits and underscores pass through, and space, hyphen, dot and
                // brackets become underscores. Every other character is dropped, so 'Order No.'
                // becomes Order_No_. Different names can map to the same result: 'a b' and 'a-b'
                // both give a_b.
                if (char.IsLetterOrDigit(c) || c == '_')
                    sb.Append(c);
                else if (c == ' ' || c == '-' || c == '.' || c == '[' || c == ']')
                    sb.Append('_');
            }

            string result = sb.ToString();
            // SQL parameter names cannot start with a digit
            if (result.Length > 0 && char.IsDigit(result[0]))
                result = "_" + result;

            // If every character was dropped, as with '#%', the result falls back to Param, the
            // same as for an empty name.
            return string.IsNullOrEmpty(result) ? "Param" : result;
        }

        /// <summary>
        /// Builds the catalog query used to populate the Tables Browser.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The query lists user tables only (<c>is_ms_shipped = 0</c>).
        /// </para>
        /// <para>
        /// When <paramref name="filterBySelectPermission"/> is <c>true</c>, the
        /// query restricts the result set to tables the current principal can
        /// actually SELECT from by calling <c>HAS_PERMS_BY_NAME</c> for each
        /// candidate.
        /// </para>
        /// <para>
        /// When <paramref name="filterBySelectPermission"/> is <c>false</c>, the
        /// permission filter is skipped. This is used for Fabric Warehouse
        /// endpoints, where <c>HAS_PERMS_BY_NAME</c> is not supported; the
        /// catalog query then lists every user table.
        /// </para>
        /// </remarks>
        public static string BuildUserTableListSql(bool filterBySelectPermission, bool excludeTemporalHistoryTables = false)
        {
            // ISNULL(..., 1) keeps a table listed when HAS_PERMS_BY_NAME returns NULL, so only an
            // explicit 0 removes it. Each fragment starts with a newline and AND so it can be
            // appended straight after the WHERE condition.
            string permissionFilter = filterBySelectPermission ? @"
                      AND ISNULL(HAS_PERMS_BY_NAME(
                              QUOTENAME(s.name) + '.' + QUOTENAME(t.name),
                              'OBJECT',
                              'SELECT'), 1) = 1" : string.Empty;

            // Temporal history tables are an implementation detail.
            string temporalFilter = excludeTemporalHistoryTables ? @"
                      AND ISNULL(OBJECTPROPERTY(t.object_id, 'TableTemporalType'), 0) <> 1" : string.Empty;

            // Either filter may be an empty string without breaking the SQL, because both are
            // concatenated between the is_ms_shipped condition and ORDER BY. In the temporal
            // filter a NULL property counts as 0 and keeps the table. Rows come back sorted by
            // schema name, then table name.
            return @"
                    SELECT
                        s.name AS SchemaName,
                        t.name AS TableName
                    FROM sys.tables t
                    INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
                    WHERE t.is_ms_shipped = 0" + permissionFilter + temporalFilter + @"
                    ORDER BY s.name, t.name";
        }

        /// <summary>
        /// Returns <c>true</c> when the endpoint supports the
        /// <c>HAS_PERMS_BY_NAME</c> SELECT permission filter, i.e. when it is
        /// not a Fabric Warehouse.
        /// </summary>
        public static bool SupportsSelectPermissionFilter(string serverName)
        {
            // Depends only on the server name, so an empty or unrecognized name counts as
            // supporting the filter.
            return !IsFabricWarehouseEndpoint(serverName);
        }

        /// <summary>
        /// Returns <c>true</c> when the supplied SQL endpoint URL points at a
        /// Fabric Warehouse rather than a Fabric SQL Database
        /// (<c>.database.fabric.microsoft.com</c>).
        /// </summary>
        public static bool IsFabricWarehouseEndpoint(string serverName)
        {
            // Case-insensitive substring checks: the name must contain .fabric.microsoft.com but
            // not .database.fabric.microsoft.com. A null or whitespace name gives false.
            return !string.IsNullOrWhiteSpace(serverName)
                   && serverName.IndexOf(".fabric.microsoft.com", StringComparison.OrdinalIgnoreCase) >= 0
                   && serverName.IndexOf(".database.fabric.microsoft.com", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: edition names, Databricks host
        /// suffixes, Fabric Warehouse, Fabric SQL Database, an Azure SQL host, then the numeric
        /// engine edition. The order matters because a Fabric SQL Database name reaches
        /// IsFabricWarehouseEndpoint first, which rejects it, before the database-suffix check
        /// claims it.
        /// </summary>
        public static string ClassifyDatabaseType(string serverName, string engineEdition)
        {
            // Edition names are compared trimmed and case-insensitively. A null edition becomes
            // empty and matches none of them.
            if (string.Equals((engineEdition ?? string.Empty).Trim(), "PostgreSql", StringComparison.OrdinalIgnoreCase))
                return "PostgreSql";

            if (string.Equals((engineEdition ?? string.Empty).Trim(), "Lakebase", StringComparison.OrdinalIgnoreCase))
                return "Lakebase";

            // Either the edition name or a Databricks host suffix in the server name is enough on
            // its own.
            if (string.Equals((engineEdition ?? string.Empty).Trim(), "DatabricksSqlWarehouse", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(serverName)
                    && (serverName.IndexOf(".azuredatabricks.net", StringComparison.OrdinalIgnoreCase) >= 0
                        || serverName.IndexOf(".cloud.databricks.com", StringComparison.OrdinalIgnoreCase) >= 0)))
                return "DatabricksSqlWarehouse";

            if (IsFabricWarehouseEndpoint(serverName))
                return "FabricWarehouse";

            if (!string.IsNullOrWhiteSpace(serverName)
                && serverName.IndexOf(".database.fabric.microsoft.com", StringComparison.OrdinalIgnoreCase) >= 0)
                return "FabricSqlDatabase";

            // A host-name match wins over the numeric edition, so a .database.windows.net server
            // is AzureSql whatever edition string was supplied.
            if (!string.IsNullOrWhiteSpace(serverName)
                && serverName.IndexOf(".database.windows.net", StringComparison.OrdinalIgnoreCase) >= 0)
                return "AzureSql";

            // Reached only when no name check matched. The numeric edition is trimmed but compared
            // exactly, and any unlisted value, including empty, gives Unknown.
            switch ((engineEdition ?? string.Empty).Trim())
            {
                case "5": // SQL DB (Basic/Standard/Premium/Serverless)
                case "8": // Azure SQL Managed Instance
                    return "AzureSql";
                case "1": // Desktop/Pro
                case "2": // Standard
                case "3": // Enterprise
                case "4": // Express
                case "9": // Azure SQL Edge
                    return "SqlServer";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Rows per batch are the parameter cap divided by parameters per row, capped at
        /// MaxBatchRows. For example, 7 per row gives 2080/7 = 297 rows, 2 per row gives 1040
        /// clamped to 600, and 3000 per row gives 0 raised to 1.
        /// </summary>
        public static int ComputeBatchSize(int perRowParameterCount)
        {
            // Zero or negative counts are treated as 1, so the division below never divides by
            // zero.
            int cols = Math.Max(1, perRowParameterCount);
            int rows = MaxBatchParameters / cols;
            return Math.Max(1, Math.Min(MaxBatchRows, rows));
        }

        /// <summary>
        /// Checks the row count reported for an update batch. Expecting 40 rows, a count of 40
        /// always passes, while 80 passes only when the double-count flag is set.
        /// </summary>
        public static bool BatchUpdateRowsAffectedMatches(int rowsAffected, int expectedRows, bool allowFabricMergeUpdateDoubleCount)
        {
            if (rowsAffected == expectedRows)
                return true;

            return allowFabricMergeUpdateDoubleCount && rowsAffected == expectedRows * 2;
        }

        /// <summary>
        /// Lazily yields consecutive slices in input order, so 10 rows with chunkSize 4 give chunks
        /// of 4, 4 and 2. Each chunk is a new List, so adding to or removing from a chunk leaves
        /// the source list alone.
        /// </summary>
        public static IEnumerable<List<T>> ChunkRows<T>(IList<T> rows, int chunkSize)
        {
            // Null or empty input yields no chunks at all, not one empty chunk.
            if (rows == null || rows.Count == 0)
                yield break;

            // A non-positive chunk size is treated as 1, giving one row per chunk.
            int safeChunkSize = Math.Max(1, chunkSize);
            for (int offset = 0; offset < rows.Count; offset += safeChunkSize)
            {
                int take = Math.Min(safeChunkSize, rows.Count - offset);
                var chunk = new List<T>(take);
                for (int i = 0; i < take; i++)
                    chunk.Add(rows[offset + i]);
                yield return chunk;
            }
        }

        /// <summary>
        /// Staging requires at least one column and at least MinimumRowsForBulkInsertStaging rows.
        /// An unknown (null) support flag still allows it, and only an explicit false blocks it.
        /// For example, 49 rows gives false, while 50 rows with null support gives true.
        /// </summary>
        public static bool ShouldUseBulkInsertStaging(int columnCount, int rowCount, bool? bulkInsertStagingSupported)
        {
            return columnCount > 0
                && rowCount >= MinimumRowsForBulkInsertStaging
                && bulkInsertStagingSupported != false;
        }

        /// <summary>
        /// Each yielded batch comes with the union of the columns its rows change, so the caller
        /// can build one statement per batch. Column names are compared case-insensitively
        /// throughout.
        /// </summary>
        public static IEnumerable<(List<T> Rows, HashSet<string> Columns)> ChunkUpdateRowsByColumnAffinity<T>(
            IList<T> rows,
            Func<T, IEnumerable<string>> getChangedColumns,
            int fixedParamsPerRow)
        {
            if (rows == null || rows.Count == 0)
                yield break;

            // Group rows that touch the same column set so a batch only has to
            // carry the columns its rows actually change.
            //
            // Within each group we still respect the parameter limit and the
            // existing per-batch row maximum, so chunks may be split further when a
            // group contains more columns than fit.
            var byColumnSet = rows
                .Select(r => new { Row = r, Cols = new HashSet<string>(getChangedColumns(r), StringComparer.OrdinalIgnoreCase) })
                .OrderBy(r => string.Join(",", r.Cols.OrderBy(c => c, StringComparer.OrdinalIgnoreCase)))
                .ToList();

            // The batch being filled and the union of its rows' changed columns.
            var current = new List<T>();
            var currentCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Greedy pass over the sorted rows: each row is tried against the batch, and the batch
            // size is recomputed from the widened column set.
            foreach (var entry in byColumnSet)
            {
                var row = entry.Row;
                var cols = entry.Cols;
                // Works on a copy, so a rejected row does not widen the columns of the batch that
                // is about to be emitted.
                var nextCols = new HashSet<string>(currentCols, StringComparer.OrdinalIgnoreCase);
                nextCols.UnionWith(cols);

                int maskCount = MaskParameterCount(nextCols.Count);
                // Per-row parameters are the fixed ones, plus one per column, plus the mask
                // parameters. For example, 2 fixed parameters and 70 columns need 2 masks, giving
                // 74 per row, and 2080/74 = 28 rows fit.
                int nextBatchSize = ComputeBatchSize(fixedParamsPerRow + nextCols.Count + maskCount);

                // The current.Count > 0 check always accepts a batch's first row, even if that row
                // alone exceeds the limit. Otherwise the full batch is emitted and the rejected
                // row starts a new one carrying only its own columns.
                if (current.Count > 0 && current.Count + 1 > nextBatchSize)
                {
                    yield return (current, currentCols);
                    current = new List<T> { row };
                    currentCols = new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    current.Add(row);
                    currentCols = nextCols;
                }
            }

            // Emits the final partial batch. Empty input never reaches here because of the early
            // exit.
            if (current.Count > 0)
                yield return (current, currentCols);
        }

        /// <summary>
        /// Same formula as the one-argument overload, but with caller-supplied caps such as the
        /// Fabric constants. For example, 5 parameters per row with 2080 and 1000 gives 416 rows.
        /// </summary>
        public static int ComputeBatchSize(int perRowParameterCount, int maxParams, int maxRows)
        {
            int cols = Math.Max(1, perRowParameterCount);
            return Math.Max(1, Math.Min(maxRows, maxParams / cols));
        }

        public static string BatchPrimaryKeyAlias(int columnIndex)
        {
            // Aliases are positional, so the Nth key column is __Pk_N whatever its name. Invariant
            // culture keeps the formatting independent of the current culture.
            return "__Pk_" + columnIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string BatchValueAlias(int columnIndex)
        {
            // Value aliases are positional in the same way as the key aliases, so __Val_N refers
            // to the Nth value column of a batch row.
            return "__Val_" + columnIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int MaskParameterCount(int columnCount)
        {
            // Ceiling of columnCount / 62, with a minimum of one even for zero columns. For
            // example, 62 columns need 1 mask, 63 need 2, and 0 need 1.
            return Math.Max(1, (Math.Max(0, columnCount) + MaskBitsPerParameter - 1) / MaskBitsPerParameter);
        }

        public static string BatchMaskAlias(int maskIndex)
        {
            return "__Mask_" + maskIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int MaskIndexForColumn(int columnIndex)
        {
            // Columns 0 to 61 use mask 0, columns 62 to 123 use mask 1, and so on.
            return columnIndex / MaskBitsPerParameter;
        }

        public static long MaskBitForColumn(int columnIndex)
        {
            // The bit position is the index modulo 62, so the highest bit used is 61, below the
            // sign bit. For example, column 65 maps to mask 1, bit 3, value 8.
            return 1L << (columnIndex % MaskBitsPerParameter);
        }

        public static string BuildMaskTest(string batchAlias, int columnIndex)
        {
            // The bit is written as a decimal literal cast to bigint. Column 65 under alias B
            // gives B.[__Mask_1] & CAST(8 AS bigint) <> 0.
            string maskLiteral = MaskBitForColumn(columnIndex).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return batchAlias + "." + EscapeSqlIdentifier(BatchMaskAlias(MaskIndexForColumn(columnIndex)))
                + " & CAST(" + maskLiteral + " AS bigint) <> 0";
        }

        public static string BuildBatchPrimaryKeyJoin(PrimaryKeyDefinition primaryKey, string targetAlias, string batchAlias)
        {
            // Pairs each target key column with the batch's positional alias, in key-column order,
            // joined by AND. Key (Id, Region) with aliases T and B gives T.[Id] = B.[__Pk_0] AND
            // T.[Region] = B.[__Pk_1]. An empty key list yields an empty string.
            var clauses = new List<string>();
            for (int i = 0; i < primaryKey.Columns.Count; i++)
            {
                clauses.Add(targetAlias + "." + EscapeSqlIdentifier(primaryKey.Columns[i])
                    + " = " + batchAlias + "." + EscapeSqlIdentifier(BatchPrimaryKeyAlias(i)));
            }
            return string.Join(" AND ", clauses);
        }

        public static bool HasRowVersion(EntityInfo entity, DiffEngine.ChangeRow row)
        {
            // True only when the entity names a row-version column and the row carries a non-empty
            // row-version value. A null entity or row gives false.
            return !string.IsNullOrEmpty(entity?.RowVersionColumn) && row?.RowVersion != null && row.RowVersion.Length > 0;
        }

        public static Dictionary<string, object> DeserializeChangeJson(string json)
        {
            // Null json is read as an empty object, and a JSON null literal also ends as an empty
            // dictionary. Keys are copied into a case-insensitive dictionary, so two keys that
            // differ only in case make the constructor throw.
            return new Dictionary<string, object>(
                JsonConvert.DeserializeObject<Dictionary<string, object>>(json ?? "{}") ?? new Dictionary<string, object>(),
                StringComparer.OrdinalIgnoreCase);
        }

        public static string BuildColumnSignature(IEnumerable<string> columns)
        {
            // Blank names are dropped and the rest sorted case-insensitively, so the same set in
            // any order gives the same signature. Duplicates are kept, names keep their case, so
            // Id and ID still differ, and a null sequence gives an empty string.
            return string.Join("\u001F", (columns ?? Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        }

        public static string BuildUnionAllBatchTable(List<List<string>> valueRows, List<string> aliases)
        {
            // Wraps the rows as a derived table named B. Rows [1,2] and [3,4] with aliases a and b
            // give (SELECT 1 AS [a], 2 AS [b] UNION ALL SELECT 3, 4) AS B, with line breaks
            // between rows.
            var rows = BuildUnionAllSelectRows(valueRows, aliases);
            return "(" + string.Join(Environment.NewLine, rows) + ") AS B";
        }

        public static string BuildUnionAllSelect(List<List<string>> valueRows)
        {
            // Without aliases, the columns take whatever names the value expressions themselves
            // give.
            var rows = BuildUnionAllSelectRows(valueRows, null);
            return string.Join(Environment.NewLine, rows);
        }

        /// <summary>
        /// Only the first SELECT names the columns, because later UNION ALL branches take their
        /// names from it. Values are written verbatim, so each must already be a valid SQL
        /// expression such as a parameter name. An aliases list shorter than the first row throws
        /// on indexing, and empty valueRows yields an empty list.
        /// </summary>
        public static List<string> BuildUnionAllSelectRows(List<List<string>> valueRows, List<string> aliases)
        {
            var rows = new List<string>();
            for (int i = 0; i < valueRows.Count; i++)
            {
                var values = valueRows[i];
                if (i == 0)
                {
                    var first = aliases == null
                        ? values
                        : values.Select((value, columnIndex) => value + " AS " + EscapeSqlIdentifier(aliases[columnIndex])).ToList();
                    rows.Add("SELECT " + string.Join(", ", first));
                }
                else
                {
                    rows.Add("UNION ALL SELECT " + string.Join(", ", values));
                }
            }
            return rows;
        }

        public static bool PrimaryKeyValuesEqual(PrimaryKeyDefinition primaryKey, IReadOnlyDictionary<string, object> left, IReadOnlyDictionary<string, object> right)
        {
            // An undefined key always gives false, even for identical rows.
            if (primaryKey == null || !primaryKey.IsDefined)
                return false;

            foreach (var key in primaryKey.Columns)
            {
                // Each key column's value is compared as normalized text, case-insensitively, so 5
                // as an int equals "5" as a string. A missing value or dictionary becomes null,
                // which matches only another missing value, not a database null.
                string leftValue = left != null && left.TryGetValue(key, out var lv) ? NormalizePrimaryKeyValue(lv) : null;
                string rightValue = right != null && right.TryGetValue(key, out var rv) ? NormalizePrimaryKeyValue(rv) : null;
                if (!string.Equals(leftValue, rightValue, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        public static string NormalizePrimaryKeyValue(object value)
        {
            // Null and DBNull both become an empty string, so they equal each other and an empty
            // string value.
            if (value == null || value == DBNull.Value)
                return string.Empty;

            // Invariant culture keeps numbers such as 1.5 from being formatted with a
            // culture-specific decimal separator.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string SummarizeForTrace(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return "(no-message)";

            // Line breaks become spaces, and text longer than 220 characters is cut there with an
            // ellipsis appended, keeping a multi-line message on one trace line.
            var normalized = message.Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= 220 ? normalized : normalized.Substring(0, 220) + "...";
        }

        public static Type GetBulkCopyClrType(EntityColumn column)
        {
            // SqlDataType is preferred, with DataType as the fallback. Any length or precision
            // suffix, as in varchar(50), is stripped, and both SQL names and .NET type names are
            // mapped. Anything unrecognized, including an empty type, maps to string.
            string type = (column?.SqlDataType ?? column?.DataType ?? string.Empty).Trim();
            int parenIndex = type.IndexOf('(');
            if (parenIndex >= 0)
                type = type.Substring(0, parenIndex);

            switch (type.ToLowerInvariant())
            {
                case "tinyint":
                case "byte":
                    return typeof(byte);
                case "smallint":
                case "int16":
                    return typeof(short);
                case "int":
                case "int32":
                    return typeof(int);
                case "bigint":
                case "int64":
                    return typeof(long);
                case "bit":
                case "boolean":
                    return typeof(bool);
                case "decimal":
                case "money":
                case "numeric":
                case "smallmoney":
                    return typeof(decimal);
                case "float":
                case "double":
                    return typeof(double);
                case "real":
                case "single":
                    return typeof(float);
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    return typeof(DateTime);
                case "datetimeoffset":
                    return typeof(DateTimeOffset);
                case "time":
                    return typeof(TimeSpan);
                case "uniqueidentifier":
                    return typeof(Guid);
                case "binary":
                case "varbinary":
                case "image":
                case "timestamp":
                case "rowversion":
                    return typeof(byte[]);
                default:
                    return typeof(string);
            }
        }

        public static object ConvertToParameterValue(object value, EntityColumn column, Func<string, string, object> convertToSqlValue)
        {
            // The checks run in order: null and DBNull become DBNull, any string goes through the
            // supplied converter, non-strings for character columns become text, and everything
            // else goes to ConvertExcelNumber.
            if (value == null || value == DBNull.Value)
                return DBNull.Value;

            // DataType is consulted before SqlDataType here, the reverse of GetBulkCopyClrType.
            string dataType = column?.DataType ?? column?.SqlDataType;

            // A CLR string still goes through the text parser, so workbook text
            // is coerced to the column's type before it reaches the provider.
            if (value is string text)
                return convertToSqlValue(text, dataType);

            // Non-string values headed for character columns are written as text.
            if (SqlTypeClassifier.IsString(dataType))
                return SqlValueFormatter.ToText(value);

            // Non-numeric values such as DateTime or bool come back unchanged from
            // ConvertExcelNumber.
            return ConvertExcelNumber(value, column);
        }

        /// <summary>
        /// A native Excel number headed for a date, time, or numeric column is converted from
        /// its serial representation to the column's .NET type. Values that do not convert,
        /// or whose conversion is not exact, are returned unchanged.
        /// </summary>
        public static object ConvertExcelNumber(object value, EntityColumn column)
        {
            // A null column or a non-numeric CLR value returns the input untouched.
            if (column == null || !IsNumericClrValue(value))
                return value;

            double number;
            try
            {
                // A failed conversion leaves the value as it was rather than throwing.
                number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return value;
            }

            // NaN and infinity are passed through unconverted.
            if (double.IsNaN(number) || double.IsInfinity(number))
                return value;

            if (IsTimeColumn(column))
            {
                // A fraction of a day; a whole-day serial is a date, not a time.
                if (number < 0 || number >= 1)
                    return value;

                // For example, 0.5 is half a day and becomes 12:00:00. The tick count is rounded
                // to the nearest tick.
                return TimeSpan.FromTicks((long)Math.Round(number * TimeSpan.TicksPerDay));
            }

            // Dates are checked after time and before the numeric types, and either type field can
            // mark the column as date-like.
            if (SqlTypeClassifier.IsDateLike(column.DataType) || SqlTypeClassifier.IsDateLike(column.SqlDataType))
            {
                try
                {
                    DateTime converted = ExcelSerialDate.FromSerial(number);
                    // For pure date columns, .Date drops the time of day.
                    return SqlTypeClassifier.IsPureDate(column.SqlDataType) ? converted.Date : converted;
                }
                catch (ArgumentException)
                {
                    // Only an ArgumentException from FromSerial is absorbed here; other exception
                    // types propagate.
                    return value;
                }
            }

            // A decimal not bound for a time or date column is returned as is, skipping the
            // double-based narrowing below, which could lose digits.
            if (value is decimal)
                return value;

            // Whole-number test: 42.0 leaves remainder 0 and counts as integral, while 42.5 does
            // not.
            bool integral = Math.Abs(number % 1) < double.Epsilon;

            // SqlDataType decides first, and DataType is used only when SqlDataType is blank. Each
            // integer case casts only a whole number inside the target range, so 300 bound for a
            // tinyint column stays as the original value.
            switch (BaseSqlType(column.SqlDataType) ?? BaseSqlType(column.DataType))
            {
                case "tinyint":
                case "byte":
                    return integral && number >= byte.MinValue && number <= byte.MaxValue ? (object)(byte)number : value;
                case "smallint":
                case "int16":
                    return integral && number >= short.MinValue && number <= short.MaxValue ? (object)(short)number : value;
                case "int":
                case "int32":
                    return integral && number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : value;
                case "bigint":
                case "int64":
                    // The bounds sit just inside the long range, so the cast cannot overflow.
                    // Values beyond them are left unconverted.
                    return integral && number >= -9.2e18 && number <= 9.2e18 ? (object)(long)number : value;
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    // The round-trip parse turns the double's shortest exact text into the
                    // decimal, so 0.1 becomes 0.1m rather than a long binary expansion.
                    return TryParseDecimalRoundTrip(number, out decimal exact) ? (object)exact : value;
                default:
                    return value;
            }
        }

        private static bool IsNumericClrValue(object value)
        {
            // Only these seven CLR types count as numbers. Others, such as uint or ulong, are
            // returned unconverted by ConvertExcelNumber.
            return value is double || value is float || value is decimal
                || value is int || value is long || value is short || value is byte;
        }

        private static bool IsTimeColumn(EntityColumn column)
        {
            // A column counts as time when its .NET type name is TimeSpan or its SQL base type is
            // time, compared case-insensitively.
            return string.Equals(column?.DataType, "TimeSpan", StringComparison.OrdinalIgnoreCase)
                || string.Equals(BaseSqlType(column?.SqlDataType), "time", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses a double into a decimal only when the value round-trips exactly, so an Excel
        /// number is never rounded onto a decimal column.
        /// </summary>
        public static bool TryParseDecimalRoundTrip(double number, out decimal value)
        {
            // The R format produces text that parses back to the same double. Decimal parsing
            // fails for values outside decimal's range, so the caller leaves such numbers as they
            // were.
            return decimal.TryParse(number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        public static string BaseSqlType(string sqlType)
        {
            // Null or blank input gives null, which lets callers chain calls with ??.
            if (string.IsNullOrWhiteSpace(sqlType))
                return null;

            string type = sqlType.Trim();
            int parenIndex = type.IndexOf('(');
            if (parenIndex >= 0)
                type = type.Substring(0, parenIndex);

            // ' NVARCHAR(50) ' is trimmed, cut at the parenthesis and lowercased to nvarchar.
            return type.Trim().ToLowerInvariant();
        }

        public static SqlParameter AddTypedParameter(SqlCommand cmd, string name, object value, EntityColumn column)
        {
            // AddWithValue infers the type from the value, with null sent as DBNull.
            // ApplyColumnType then overrides that inferred type where the column's SQL type calls
            // for it.
            var parameter = cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            ApplyColumnType(parameter, column);
            return parameter;
        }

        public static void ApplyColumnType(SqlParameter parameter, EntityColumn column)
        {
            // The type changes only when the value already has the matching CLR type, so a value
            // left unconverted keeps its inferred type. Binary types also accept null, so a NULL
            // sent to a binary column is typed as binary rather than as the type inferred from
            // DBNull.
            if (parameter == null)
                return;

            object actual = parameter.Value;
            bool isNull = actual == null || actual == DBNull.Value;

            // Only SqlDataType is consulted. A column with only DataType, or no column at all,
            // leaves the inferred type unchanged.
            switch (BaseSqlType(column?.SqlDataType))
            {
                case "binary":
                case "varbinary":
                    if (isNull || actual is byte[])
                        parameter.SqlDbType = SqlDbType.VarBinary;
                    break;
                case "image":
                    if (isNull || actual is byte[])
                        parameter.SqlDbType = SqlDbType.Image;
                    break;
                case "datetime2":
                    if (actual is DateTime)
                        parameter.SqlDbType = SqlDbType.DateTime2;
                    break;
                case "date":
                    if (actual is DateTime)
                        parameter.SqlDbType = SqlDbType.Date;
                    break;
                case "time":
                    if (actual is TimeSpan)
                        parameter.SqlDbType = SqlDbType.Time;
                    break;
                case "datetimeoffset":
                    if (actual is DateTimeOffset)
                        parameter.SqlDbType = SqlDbType.DateTimeOffset;
                    break;
            }
        }

        /// <summary>
        /// Original primary key for modify/delete statements, parsed from the row key when
        /// available; otherwise the row's original primary key values.
        /// </summary>
        public static IReadOnlyDictionary<string, object> ResolveOriginalKeyValues(DiffEngine.ChangeRow row, PrimaryKeyDefinition primaryKey)
        {
            // A null row gives null, which AddOriginalPrimaryKeyParameters reports as a missing
            // value for the first key column.
            if (row == null)
                return null;

            if (!string.Equals(row.Operation, "I", StringComparison.OrdinalIgnoreCase)
                && primaryKey != null)
            {
                var parsed = primaryKey.ParseRowKey(row.RowKey);
                if (parsed != null)
                {
                    // Copying into a case-insensitive dictionary lets later lookups by key column
                    // name ignore case, whatever comparer the parsed result used.
                    var fromKey = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in parsed)
                        fromKey[kv.Key] = kv.Value;
                    return fromKey;
                }
            }

            return row.OriginalPrimaryKeyValues;
        }

        private static object KeyParameterValue(object rawValue, EntityColumn column, Func<string, string, object> convertToSqlValue)
        {
            // String key values bound for string columns are used as given, without the converter.
            // Every other value takes the normal ConvertToParameterValue path.
            if (rawValue is string text)
            {
                string dataType = column?.DataType ?? column?.SqlDataType;
                if (SqlTypeClassifier.IsString(dataType))
                    return text;
            }

            return ConvertToParameterValue(rawValue, column, convertToSqlValue);
        }

        public static void AddOriginalPrimaryKeyParameters(
            SqlCommand cmd,
            List<string> values,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, EntityColumn> meta,
            DiffEngine.ChangeRow row,
            string parameterPrefix,
            Func<string, string, object> convertToSqlValue)
        {
            // Parameters are named prefix + K + index and their names are appended to values in
            // key order, so the caller can place them positionally. For example, prefix @p3_ with
            // two key columns gives @p3_K0 and @p3_K1.
            var originalKeys = ResolveOriginalKeyValues(row, primaryKey);
            for (int i = 0; i < primaryKey.Columns.Count; i++)
            {
                var keyColumn = primaryKey.Columns[i];
                // A missing key value throws InvalidOperationException naming the column.
                // Parameters added for earlier columns stay on the command.
                if (originalKeys == null || !originalKeys.TryGetValue(keyColumn, out var rawValue))
                    throw new InvalidOperationException($"Primary key value for '{keyColumn}' is missing.");

                string parameterName = $"{parameterPrefix}K{i}";
                // columnInfo stays null when the column is absent from meta, and ApplyColumnType
                // then keeps the type inferred by AddWithValue.
                meta.TryGetValue(keyColumn, out var columnInfo);
                object value = KeyParameterValue(rawValue, columnInfo, convertToSqlValue);
                values.Add(parameterName);
                AddTypedParameter(cmd, parameterName, value, columnInfo);
            }
        }

        public static void AddPrimaryKeyWhereClause(
            SqlCommand cmd,
            StringBuilder sql,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, object> keyValues,
            IReadOnlyDictionary<string, EntityColumn> meta,
            string parameterPrefix,
            Func<string, string, object> convertToSqlValue)
        {
            // An undefined key or null key values throws before anything is added to the command
            // or the SQL text.
            if (primaryKey == null || !primaryKey.IsDefined || keyValues == null)
                throw new InvalidOperationException("Primary key is not defined or key values are missing.");

            for (int i = 0; i < primaryKey.Columns.Count; i++)
            {
                var keyCol = primaryKey.Columns[i];
                if (!keyValues.TryGetValue(keyCol, out var raw))
                    throw new InvalidOperationException($"Primary key value for '{keyCol}' is missing.");

                meta.TryGetValue(keyCol, out var colMeta);
                // Parameters are named after the sanitized column, so prefix @k with column Order
                // Id gives @kOrder_Id, unlike the positional K-index names used by
                // AddOriginalPrimaryKeyParameters.
                string paramName = parameterPrefix + SanitizeParameterName(keyCol);
                object pkValue = KeyParameterValue(raw, colMeta, convertToSqlValue);
                AddTypedParameter(cmd, paramName, pkValue, colMeta);
                // The first key column opens the WHERE clause, and each later one appends an AND
                // line. Key (Id, Region) with prefix @k gives WHERE [Id] = @kId followed by AND
                // [Region] = @kRegion.
                string connector = i == 0 ? "WHERE" : "  AND";
                sql.AppendLine(connector + " " + EscapeSqlIdentifier(keyCol) + " = " + paramName);
            }
        }
    }
}
