/*
 * Applies batches of inserted, updated and deleted change rows to one SQL Server table, using the
 * caller's connection and transaction, as parameterized multi-row INSERT and MERGE statements
 * sized by parameter and row limits. Each public entry point parses the rows' JSON, groups rows
 * that can share one statement, and splits each group into chunks. Each chunk runs through
 * ExecuteDmlAsync, and by default the call throws when the reported count differs from the chunk
 * size. Updates and deletes join a derived batch table on the rows' original primary key values,
 * with an optional rowversion match; updates that change key values are planned into groups, and
 * each group is applied whole in one statement. Audit timestamp and user columns recognized by the
 * context's runtime detection are filled in without appearing in the row JSON, and updates and
 * deletes on tables without a defined primary key run one statement per row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ElroRia.Models;
using static ElroRia.Services.SqlBatchHelpers;

namespace ElroRia.Services
{
    using static DiffEngine;

    /// <summary>
    /// Implements IDmlExecutor with virtual limits and statement builders, so derived executors can
    /// change batch sizes, row counting, chunk execution and row-count validation while reusing the
    /// SQL text generation.
    /// </summary>
    internal class TdsDefaultDmlExecutor : IDmlExecutor
    {
        /// <summary>
        /// Converter that takes two strings and returns a parameter value. It is handed to every
        /// helper that turns key or column values into parameters, so all statements convert values
        /// the same way.
        /// </summary>
        private readonly Func<string, string, object> _convertToSqlValue;

        /// <summary>
        /// Upper bound on parameters per statement, fed to ComputeBatchSize together with
        /// MaxBatchRows; overriding either changes how many rows each generated statement carries.
        /// </summary>
        protected virtual int MaxBatchParameters => SqlBatchHelpers.MaxBatchParameters;

        protected virtual int MaxBatchRows => SqlBatchHelpers.MaxBatchRows;

        protected virtual bool CountRowsWithRowCount => true;

        public TdsDefaultDmlExecutor(Func<string, string, object> convertToSqlValue)
        {
            // A null converter is rejected here, so later parameter building never has to check
            // it.
            _convertToSqlValue = convertToSqlValue ?? throw new ArgumentNullException(nameof(convertToSqlValue));
        }

        /// <summary>
        /// Inserts rows in chunks and checks that each chunk inserts exactly its own row count.
        /// Returns the batch count, the slowest chunk time, and a mode label that becomes "mixed"
        /// when chunks ran in different modes.
        /// </summary>
        public virtual async Task<DmlBatchStats> InsertRowsBatchedAsync(DmlContext ctx, List<ChangeRow> insertRows, CancellationToken ct)
        {
            var stats = new DmlBatchStats();
            if (insertRows == null || insertRows.Count == 0) return stats;

            // Parsing and pruning happen once per row before grouping, so the grouping key
            // reflects the columns left after blank defaulted values are dropped.
            var preparedRows = insertRows
                .Select(row =>
                {
                    var jsonData = SqlBatchHelpers.DeserializeChangeJson(row.Json);
                    OmitBlankDefaultedColumns(ctx, jsonData);
                    return new PreparedChangeRow { Row = row, JsonData = jsonData };
                })
                .ToList();

            // Rows are grouped by the signature of their JSON keys, compared case-insensitively,
            // because one INSERT statement needs one column list. For example, two rows with keys
            // Name and Qty share a statement, while a row with only Name gets its own.
            foreach (var group in preparedRows
                .GroupBy(row => SqlBatchHelpers.BuildColumnSignature(row.JsonData.Keys), StringComparer.OrdinalIgnoreCase))
            {
                var rows = group.ToList();
                // Every row in the group has the same keys, so the first row's keys stand for the
                // whole group.
                var jsonColumns = new HashSet<string>(rows[0].JsonData.Keys, StringComparer.OrdinalIgnoreCase);
                // Columns come in ctx.Columns order and only editable ones are kept, so JSON keys
                // naming read-only or unknown columns are not inserted.
                var insertColumns = ctx.Columns
                    .Where(c => c.IsEditable && jsonColumns.Contains(c.ColumnName))
                    .ToList();
                // A group whose keys match no editable column still needs a positive per-row count
                // for ComputeBatchSize, hence the floor of 1.
                int columnCount = Math.Max(1, insertColumns.Count);
                int batchSize = ComputeBatchSize(columnCount);

                foreach (var chunk in SqlBatchHelpers.ChunkRows(rows, batchSize))
                {
                    var batchWatch = Stopwatch.StartNew();
                    var result = await ExecuteInsertBatchAsync(ctx, insertColumns, chunk, ct);
                    batchWatch.Stop();
                    // A null mode from an override is reported as "sql-values".
                    string bulk = result.Mode ?? "sql-values";
                    stats.BatchCount++;
                    stats.MaxBatchMilliseconds = Math.Max(stats.MaxBatchMilliseconds, batchWatch.ElapsedMilliseconds);
                    // The first chunk sets the mode, and a later chunk with a different label
                    // turns it into "mixed". For example, "sql-values" followed by
                    // "defaults-per-row" gives "mixed", and it stays "mixed" for later chunks.
                    stats.Mode = string.IsNullOrWhiteSpace(stats.Mode) || string.Equals(stats.Mode, bulk, StringComparison.OrdinalIgnoreCase)
                        ? bulk
                        : "mixed";
                    // A shortfall or excess aborts the remaining chunks; chunks already executed
                    // are left to the caller's transaction.
                    if (result.RowsAffected != chunk.Count)
                    {
                        throw new InvalidOperationException(
                            $"Batched insert expected to affect {chunk.Count} row(s) but affected {result.RowsAffected}. " +
                            "The insert may have been rejected or partially applied.");
                    }
                }
            }

            return stats;
        }

        /// <summary>
        /// Drops JSON values for columns that have a server default when the value is null, empty
        /// or whitespace text. The INSERT then leaves those columns out and the server default
        /// applies instead of NULL or an empty string. Columns without a server default keep their
        /// blank values.
        /// </summary>
        private static void OmitBlankDefaultedColumns(DmlContext ctx, Dictionary<string, object> jsonData)
        {
            foreach (var meta in ctx.Columns.Where(c => c.HasServerDefault))
            {
                if (!jsonData.TryGetValue(meta.ColumnName, out var value))
                    continue;
                if (value is string text && string.IsNullOrWhiteSpace(text))
                {
                    jsonData.Remove(meta.ColumnName);
                    continue;
                }
                if (value == null)
                    jsonData.Remove(meta.ColumnName);
            }
        }

        /// <summary>
        /// Always false in this class; overrides receive the chunk's column and row counts to
        /// decide.
        /// </summary>
        protected virtual bool ShouldAttemptBulkInsert(int columnCount, int rowCount)
        {
            return false;
        }

        /// <summary>
        /// Default insert path: every chunk goes through the multi-row VALUES builder, labelled
        /// "defaults-per-row" when the group had no insertable columns.
        /// </summary>
        protected virtual async Task<InsertBatchResult> ExecuteInsertBatchAsync(
            DmlContext ctx,
            List<EntityColumn> insertColumns,
            List<PreparedChangeRow> rows,
            CancellationToken ct)
        {
            int rowsAffected = await ExecuteInsertBatchWithSqlValuesAsync(ctx, insertColumns, rows, ct);
            return new InsertBatchResult
            {
                RowsAffected = rowsAffected,
                Mode = insertColumns == null || insertColumns.Count == 0 ? "defaults-per-row" : "sql-values"
            };
        }

        /// <summary>
        /// Builds one multi-row INSERT for the chunk with one parameter per row and column, or
        /// falls back to DEFAULT VALUES inserts when no column at all is to be written. Returns the
        /// affected row count.
        /// </summary>
        protected async Task<int> ExecuteInsertBatchWithSqlValuesAsync(
            DmlContext ctx,
            List<EntityColumn> insertColumns,
            List<PreparedChangeRow> rows,
            CancellationToken ct)
        {
            if (rows.Count == 0) return 0;

            using (var cmd = CreateCommand(ctx))
            {
                var allColumnNames = insertColumns.Select(c => c.ColumnName).ToList();
                // One builder per target column; each is invoked per row and returns the SQL
                // expression for that cell, adding any parameter it needs to cmd as a side effect.
                var valueExpressionBuilders = new List<Func<int, PreparedChangeRow, string>>();

                for (int columnIndex = 0; columnIndex < insertColumns.Count; columnIndex++)
                {
                    // The loop index is copied so each lambda keeps its own column position
                    // instead of the final loop value.
                    int capturedIndex = columnIndex;
                    var column = insertColumns[columnIndex];
                    valueExpressionBuilders.Add((rowIndex, row) =>
                    {
                        // Names are unique per row and column (row 2, column 1 becomes @I2_C1),
                        // which is why a chunk's size is bounded by the parameter limit.
                        string paramName = $"@I{rowIndex}_C{capturedIndex}";
                        row.JsonData.TryGetValue(column.ColumnName, out var value);
                        // A required String column with no JSON value is sent as an empty string
                        // rather than NULL; other missing values go through the normal conversion.
                        object parameterValue = value == null
                            && column.IsRequired
                            && string.Equals(column.DataType, "String", StringComparison.OrdinalIgnoreCase)
                            ? string.Empty
                            : ConvertToParameterValue(value, column);
                        SqlBatchHelpers.AddTypedParameter(cmd, paramName, parameterValue, column);
                        return paramName;
                    });
                }

                // Audit columns are appended after the editable ones, to both the name list and
                // the builder list, so each builder stays at the same position as its column name.
                AddAuditColumnInsertExpressions(ctx, cmd, allColumnNames, valueExpressionBuilders);

                // With no editable and no audit columns there is no column list to write. Each row
                // then becomes its own DEFAULT VALUES insert and the counts are summed; for
                // example, three rows run three statements.
                if (allColumnNames.Count == 0)
                {
                    int defaultRowsAffected = 0;
                    foreach (var _ in rows)
                        defaultRowsAffected += await ExecuteDefaultValuesInsertAsync(ctx, ct);
                    return defaultRowsAffected;
                }

                var valueRows = new List<List<string>>();
                // Invoking the builders row by row here is what adds the parameters to cmd, so
                // this must run before the command executes.
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    var valueRow = valueExpressionBuilders
                        .Select(builder => builder(rowIndex, rows[rowIndex]))
                        .ToList();
                    valueRows.Add(valueRow);
                }

                var sql = new StringBuilder();
                sql.AppendLine("INSERT INTO " + TableName(ctx));
                sql.AppendLine("(" + string.Join(", ", allColumnNames.Select(SqlNames.EscapeSqlIdentifier)) + ")");
                sql.AppendLine(SqlBatchHelpers.BuildUnionAllSelect(valueRows) + ";");
                cmd.CommandText = sql.ToString();
                return await ExecuteDmlAsync(cmd, ct);
            }
        }

        /// <summary>
        /// Inserts one row using only column defaults, on its own command within the same
        /// transaction.
        /// </summary>
        private async Task<int> ExecuteDefaultValuesInsertAsync(DmlContext ctx, CancellationToken ct)
        {
            using (var cmd = CreateCommand(ctx))
            {
                cmd.CommandText = $"INSERT INTO {TableName(ctx)} DEFAULT VALUES;";
                return await ExecuteDmlAsync(cmd, ct);
            }
        }

        /// <summary>
        /// Adds created and updated timestamp and user columns that the runtime detection
        /// recognizes and that the data does not already supply. Timestamps become a server
        /// function expression. User columns share one parameter holding the context's user
        /// principal name, or DBNull when that is null.
        /// </summary>
        protected void AddAuditColumnInsertExpressions(
            DmlContext ctx,
            SqlCommand cmd,
            List<string> allColumnNames,
            List<Func<int, PreparedChangeRow, string>> valueExpressionBuilders)
        {
            foreach (var column in ctx.Columns)
            {
                // A column already supplied by the row data is never overridden by an audit value.
                if (allColumnNames.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                    continue;

                if (ctx.RuntimeDetection.IsRuntimeCreatedTimestampColumn(column.ColumnName) ||
                    ctx.RuntimeDetection.IsRuntimeUpdatedTimestampColumn(column.ColumnName))
                {
                    allColumnNames.Add(column.ColumnName);
                    string expression = AuditTimestampSql(column);
                    // The same expression serves every row, so no parameter is involved.
                    valueExpressionBuilders.Add((rowIndex, row) => expression);
                    continue;
                }

                if (ctx.RuntimeDetection.IsRuntimeCreatedUserColumn(column.ColumnName) ||
                    ctx.RuntimeDetection.IsRuntimeUpdatedUserColumn(column.ColumnName))
                {
                    string paramName = "@_audit_" + SqlNames.SanitizeParameterName(column.ColumnName);
                    allColumnNames.Add(column.ColumnName);
                    valueExpressionBuilders.Add((rowIndex, row) =>
                    {
                        // The builder runs once per row, but the parameter is added only on the
                        // first call, so every row reuses it.
                        if (!cmd.Parameters.Contains(paramName))
                            cmd.Parameters.AddWithValue(paramName, (object)ctx.UserPrincipalName ?? DBNull.Value);
                        return paramName;
                    });
                }
            }
        }

        /// <summary>
        /// Picks the server function used to stamp audit timestamps: SYSDATETIMEOFFSET() for
        /// datetimeoffset columns, otherwise local or UTC time depending on the column's default
        /// expression.
        /// </summary>
        protected static string AuditTimestampSql(EntityColumn column)
        {
            var baseType = BaseSqlType(column?.SqlDataType);
            if (string.Equals(baseType, "datetimeoffset", StringComparison.OrdinalIgnoreCase))
                return "SYSDATETIMEOFFSET()";

            // Matching is on the lower-cased default text. For example, "(getdate())" or
            // "(sysdatetime())" yields GETDATE(), while "(getutcdate())" contains none of the
            // three and yields GETUTCDATE(); a column without a default also yields GETUTCDATE().
            var expression = (column?.ServerDefaultExpression ?? string.Empty).ToLowerInvariant();
            bool useLocal = expression.Contains("getdate()")
                || expression.Contains("sysdatetime()")
                || expression.Contains("current_timestamp");
            return useLocal ? "GETDATE()" : "GETUTCDATE()";
        }

        /// <summary>
        /// Applies updates by splitting rows whose primary key values change from rows that only
        /// change data, and requires every affected count to match.
        /// </summary>
        public virtual async Task<DmlBatchStats> UpdateRowsBatchedAsync(DmlContext ctx, List<ChangeRow> updateRows, CancellationToken ct)
        {
            var stats = new DmlBatchStats();
            if (updateRows == null || updateRows.Count == 0) return stats;

            // Without a usable primary key no batch table can be joined, so each row runs as a
            // separate UPDATE that must hit exactly one row. A row with nothing to set returns 0
            // and therefore throws.
            if (ctx.PrimaryKey == null || !ctx.PrimaryKey.IsDefined)
            {
                foreach (var row in updateRows)
                {
                    var batchWatch = Stopwatch.StartNew();
                    int rows = await ExecuteSingleUpdateAsync(ctx, row, ct);
                    batchWatch.Stop();
                    stats.BatchCount++;
                    stats.MaxBatchMilliseconds = Math.Max(stats.MaxBatchMilliseconds, batchWatch.ElapsedMilliseconds);
                    if (rows != 1)
                    {
                        throw new InvalidOperationException(
                            $"Update for primary key {row.KeyDisplay} expected to affect exactly one row but affected {rows}.");
                    }
                }
                return stats;
            }

            var keyChangeRows = new List<ChangeRow>();
            var dataOnlyRows = new List<ChangeRow>();
            foreach (var row in updateRows)
            {
                // Rows whose original and current key values compare equal only change data; all
                // others rename their key.
                if (PrimaryKeyValuesEqual(ctx.PrimaryKey, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues))
                    dataOnlyRows.Add(row);
                else
                    keyChangeRows.Add(row);
            }

            // Key-change rows run before data-only rows, and the key-change stats object becomes
            // the result, so its "key-change-in-place" mode is kept.
            if (keyChangeRows.Count > 0)
            {
                var keyChangeStats = await UpdateKeyChangeRowsInPlaceAsync(ctx, keyChangeRows, ct);
                stats = keyChangeStats;
            }

            if (dataOnlyRows.Count > 0)
            {
                var dataStats = await UpdateDataOnlyRowsBatchedAsync(ctx, dataOnlyRows, ct);
                // Data-only stats are merged in; their mode is used only when no key-change pass
                // set one.
                stats.BatchCount += dataStats.BatchCount;
                stats.MaxBatchMilliseconds = Math.Max(stats.MaxBatchMilliseconds, dataStats.MaxBatchMilliseconds);
                if (string.IsNullOrWhiteSpace(stats.Mode))
                    stats.Mode = dataStats.Mode;
            }

            return stats;
        }

        /// <summary>
        /// Updates rows whose key is unchanged, batching them by rowversion presence and by column
        /// affinity into MERGE statements that use each row's full JSON.
        /// </summary>
        protected virtual async Task<DmlBatchStats> UpdateDataOnlyRowsBatchedAsync(DmlContext ctx, List<ChangeRow> updateRows, CancellationToken ct)
        {
            var stats = new DmlBatchStats();
            var preparedRows = updateRows
                .Select(row => new PreparedChangeRow
                {
                    Row = row,
                    JsonData = SqlBatchHelpers.DeserializeChangeJson(row.Json)
                })
                .ToList();

            // Rows with and without a rowversion value need different MERGE match conditions, so
            // they never share a statement.
            foreach (var group in preparedRows.GroupBy(row => SqlBatchHelpers.HasRowVersion(ctx.Entity, row.Row)))
            {
                var rows = group.ToList();
                bool hasRowVersion = group.Key;
                // Parameters every row needs regardless of its columns: one per key column plus
                // one for the rowversion. The count is passed to the chunker so it can size chunks
                // alongside the value and mask parameters.
                int fixedOverhead = ctx.PrimaryKey.Count + (hasRowVersion ? 1 : 0);

                foreach (var affinityChunk in SqlBatchHelpers.ChunkUpdateRowsByColumnAffinity(
                    rows,
                    r => r.JsonData.Keys,
                    fixedOverhead))
                {
                    // Each chunk comes with the union of its rows' JSON keys; rows lacking a
                    // column in the union are handled by the per-row mask, not by separate
                    // statements.
                    var chunk = affinityChunk.Item1;
                    var columnUnion = affinityChunk.Item2;
                    var updateColumns = ctx.Columns
                        .Where(c => c.IsEditable && columnUnion.Contains(c.ColumnName))
                        .ToList();

                    var batchWatch = Stopwatch.StartNew();
                    int rowsAffected = await ExecuteUpdateBatchAsync(ctx, updateColumns, chunk, hasRowVersion, ct);
                    batchWatch.Stop();

                    stats.BatchCount++;
                    stats.MaxBatchMilliseconds = Math.Max(stats.MaxBatchMilliseconds, batchWatch.ElapsedMilliseconds);
                    ValidateUpdateRowsAffected(rowsAffected, chunk.Count, ctx);
                }
            }

            return stats;
        }

        /// <summary>
        /// Updates rows that change their own key values, keeping rows planned into one group in
        /// the same statement so that exchanges, such as two rows swapping keys, happen together.
        /// </summary>
        protected virtual async Task<DmlBatchStats> UpdateKeyChangeRowsInPlaceAsync(
            DmlContext ctx,
            List<ChangeRow> keyChangeRows,
            CancellationToken ct)
        {
            var stats = new DmlBatchStats { Mode = "key-change-in-place" };
            // Only changed columns, plus changed key columns, are written, so a renamed row does
            // not overwrite other columns with values it did not edit.
            var preparedByRow = keyChangeRows.ToDictionary(
                row => row,
                row => new PreparedChangeRow
                {
                    Row = row,
                    JsonData = ChangedColumnsOnly(ctx, row)
                });

            // The rowversion condition is applied to the whole pass only when every key-change row
            // carries one; otherwise none of them is checked.
            bool hasRowVersion = keyChangeRows.All(row => SqlBatchHelpers.HasRowVersion(ctx.Entity, row));
            var columnUnion = new HashSet<string>(
                preparedByRow.Values.SelectMany(row => row.JsonData.Keys),
                StringComparer.OrdinalIgnoreCase);
            var updateColumns = ctx.Columns
                .Where(c => c.IsEditable && columnUnion.Contains(c.ColumnName))
                .ToList();

            int originalKeyParameters = ctx.PrimaryKey.Count;
            // Per-row parameters are the key values, one value per update column, the mask
            // parameters and the optional rowversion. For example: one key, three columns,
            // MaskParameterCount(3) masks and a rowversion.
            int perRowParameterCount = originalKeyParameters
                + updateColumns.Count
                + SqlBatchHelpers.MaskParameterCount(updateColumns.Count)
                + (hasRowVersion ? 1 : 0);
            int batchSize = ComputeBatchSize(perRowParameterCount);
            var pending = new List<PreparedChangeRow>();

            foreach (var group in KeyChangeUpdatePlanner.PlanKeyChangeGroups(ctx.PrimaryKey, keyChangeRows))
            {
                // Splitting a group across statements would need an intermediate state where two
                // rows hold the same key value, so an oversized group is refused instead.
                if (group.Count > batchSize)
                {
                    throw new InvalidOperationException(
                        $"{group.Count} rows exchange key values with each other (for example two rows swapping codes). " +
                        $"Such a set is applied in one statement, which holds at most {batchSize} rows for this table. " +
                        "Commit the key changes in smaller parts.");
                }

                // Whole groups are packed into chunks. With a batch size of 100, 80 pending rows
                // and a group of 30, the 80 are flushed first and the group starts the next chunk.
                if (pending.Count + group.Count > batchSize)
                {
                    await ExecuteKeyChangeChunkAsync(ctx, updateColumns, pending, hasRowVersion, stats, ct);
                    pending = new List<PreparedChangeRow>();
                }

                pending.AddRange(group.Select(row => preparedByRow[row]));
            }

            if (pending.Count > 0)
                await ExecuteKeyChangeChunkAsync(ctx, updateColumns, pending, hasRowVersion, stats, ct);

            return stats;
        }

        /// <summary>
        /// Runs one key-change chunk and records its time and count into the shared stats object,
        /// throwing through ValidateUpdateRowsAffected on a count mismatch.
        /// </summary>
        private async Task ExecuteKeyChangeChunkAsync(
            DmlContext ctx,
            List<EntityColumn> updateColumns,
            List<PreparedChangeRow> chunk,
            bool hasRowVersion,
            DmlBatchStats stats,
            CancellationToken ct)
        {
            var batchWatch = Stopwatch.StartNew();
            // Every chunk is built from whole key-change groups, so the set-based
            // update below still renames all of a chunk's rows together.
            int rowsAffected = await ExecuteUpdateBatchAsync(ctx, updateColumns, chunk, hasRowVersion, ct);
            batchWatch.Stop();
            stats.BatchCount++;
            stats.MaxBatchMilliseconds = Math.Max(stats.MaxBatchMilliseconds, batchWatch.ElapsedMilliseconds);
            ValidateUpdateRowsAffected(rowsAffected, chunk.Count, ctx);
        }

        /// <summary>
        /// Reduces a row's JSON to the columns listed as changed, adding any key column whose
        /// original and current values differ even when it is not listed. With no change list, the
        /// full JSON is kept.
        /// </summary>
        private static Dictionary<string, object> ChangedColumnsOnly(DmlContext ctx, ChangeRow row)
        {
            var full = SqlBatchHelpers.DeserializeChangeJson(row.Json);
            if (row.ChangedColumns == null || row.ChangedColumns.Count == 0)
                return full;

            var subset = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in full)
            {
                if (row.ChangedColumns.Contains(pair.Key))
                    subset[pair.Key] = pair.Value;
            }

            foreach (string keyColumn in ctx.PrimaryKey.Columns)
            {
                // A key column is added only when the JSON has a value for it and it is not
                // already in the subset.
                if (subset.ContainsKey(keyColumn) || !full.TryGetValue(keyColumn, out var keyValue))
                    continue;
                row.OriginalPrimaryKeyValues.TryGetValue(keyColumn, out var originalKey);
                row.CurrentPrimaryKeyValues.TryGetValue(keyColumn, out var currentKey);
                // Values are compared after normalization and ordinally. For example, original
                // Code "A" and current Code "B" differ, so Code is written from the JSON even if
                // the change list omitted it.
                if (!string.Equals(
                    SqlBatchHelpers.NormalizePrimaryKeyValue(originalKey),
                    SqlBatchHelpers.NormalizePrimaryKeyValue(currentKey),
                    StringComparison.Ordinal))
                {
                    subset[keyColumn] = keyValue;
                }
            }

            return subset;
        }

        /// <summary>
        /// Virtual, so derived executors can change how a count mismatch for an update chunk is
        /// handled.
        /// </summary>
        protected virtual void ValidateUpdateRowsAffected(int rowsAffected, int expectedRows, DmlContext ctx)
        {
            if (rowsAffected != expectedRows)
            {
                throw new InvalidOperationException(
                    $"Batched update expected to affect {expectedRows} row(s) but affected {rowsAffected}. " +
                    "The configured primary key may be missing, stale, not unique, or a rowversion value changed.");
            }
        }

        /// <summary>
        /// Builds and runs one MERGE that joins the chunk's batch table to the target on original
        /// key values and sets each column only for rows whose mask marks it present.
        /// </summary>
        protected virtual async Task<int> ExecuteUpdateBatchAsync(
            DmlContext ctx,
            List<EntityColumn> updateColumns,
            List<PreparedChangeRow> rows,
            bool hasRowVersion,
            CancellationToken ct)
        {
            using (var cmd = CreateCommand(ctx))
            {
                // The batch table is built first because it adds the per-row parameters the MERGE
                // reads.
                string batchTable = BuildUpdateBatchTable(cmd, ctx, updateColumns, rows, hasRowVersion);
                var setStatements = BuildUpdateSetStatements(ctx, cmd, updateColumns);
                // With no column and no audit column to set, nothing runs and 0 is returned, which
                // the row-count check then reports as a mismatch for a non-empty chunk.
                if (setStatements.Count == 0)
                    return 0;

                var sql = new StringBuilder();
                sql.AppendLine("MERGE INTO " + TableName(ctx) + " AS T");
                sql.AppendLine("USING " + batchTable);
                sql.AppendLine("  ON " + SqlBatchHelpers.BuildBatchPrimaryKeyJoin(ctx.PrimaryKey, "T", "B"));
                sql.Append("WHEN MATCHED");
                // A row whose stored rowversion differs is not matched, so it is skipped and the
                // count falls short of the chunk size.
                if (hasRowVersion)
                    sql.Append(" AND T." + SqlNames.EscapeSqlIdentifier(ctx.Entity.RowVersionColumn) + " = B." + SqlNames.EscapeSqlIdentifier("__RowVersion"));
                sql.AppendLine();
                sql.AppendLine("  THEN UPDATE SET " + string.Join(", ", setStatements) + ";");
                cmd.CommandText = sql.ToString();

                return await ExecuteDmlAsync(cmd, ct);
            }
        }

        /// <summary>
        /// Returns the SET clauses. Each update column gets a CASE that picks the batch value where
        /// the row's mask bit is set and keeps the current value otherwise. Updated-timestamp and
        /// updated-user audit columns not already among the update columns follow.
        /// </summary>
        protected List<string> BuildUpdateSetStatements(DmlContext ctx, SqlCommand cmd, List<EntityColumn> updateColumns)
        {
            var statements = new List<string>();
            for (int columnIndex = 0; columnIndex < updateColumns.Count; columnIndex++)
            {
                string column = SqlNames.EscapeSqlIdentifier(updateColumns[columnIndex].ColumnName);
                // Column index i reads batch alias BatchValueAlias(i), which must match the
                // position used in BuildUpdateBatchTable.
                string batchValue = SqlNames.EscapeSqlIdentifier(SqlBatchHelpers.BatchValueAlias(columnIndex));
                statements.Add(
                    $"{column} = CASE WHEN {SqlBatchHelpers.BuildMaskTest("B", columnIndex)} THEN B.{batchValue} ELSE T.{column} END");
            }

            foreach (var col in ctx.ColumnMeta.Values)
            {
                if (updateColumns.Any(c => string.Equals(c.ColumnName, col.ColumnName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Only updated-audit columns are stamped here; created columns keep their values
                // on update.
                if (ctx.RuntimeDetection.IsRuntimeUpdatedTimestampColumn(col.ColumnName))
                {
                    statements.Add($"{SqlNames.EscapeSqlIdentifier(col.ColumnName)} = {AuditTimestampSql(col)}");
                    continue;
                }

                if (!ctx.RuntimeDetection.IsRuntimeUpdatedUserColumn(col.ColumnName))
                    continue;

                string paramName = "@_audit_" + SqlNames.SanitizeParameterName(col.ColumnName);
                statements.Add($"{SqlNames.EscapeSqlIdentifier(col.ColumnName)} = {paramName}");
                // The user parameter may already exist on the command, so it is added only once.
                if (!cmd.Parameters.Contains(paramName))
                    cmd.Parameters.AddWithValue(paramName, (object)ctx.UserPrincipalName ?? DBNull.Value);
            }

            return statements;
        }

        /// <summary>
        /// Updates one row with a plain UPDATE filtered by its original key values and, when
        /// available, its rowversion. Returns the affected count, or 0 without running anything
        /// when there is no column to set.
        /// </summary>
        protected async Task<int> ExecuteSingleUpdateAsync(DmlContext ctx, ChangeRow row, CancellationToken ct)
        {
            using (var cmd = CreateCommand(ctx))
            {
                var jsonData = SqlBatchHelpers.DeserializeChangeJson(row.Json);
                var setClauses = new List<string>();
                int paramIdx = 0;

                foreach (var col in ctx.Columns.Where(c => c.IsEditable && jsonData.ContainsKey(c.ColumnName)))
                {
                    // Parameters are numbered @V0, @V1 and so on, in ctx.Columns order.
                    string pName = "@V" + paramIdx++.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    setClauses.Add($"{SqlNames.EscapeSqlIdentifier(col.ColumnName)} = {pName}");
                    SqlBatchHelpers.AddTypedParameter(cmd, pName, ConvertToParameterValue(jsonData[col.ColumnName], col), col);
                }

                foreach (var col in ctx.Columns)
                {
                    // Columns already set from the data are skipped, so an audit column supplied
                    // by the row is not set twice.
                    if (jsonData.ContainsKey(col.ColumnName) && col.IsEditable)
                        continue;

                    if (ctx.RuntimeDetection.IsRuntimeUpdatedTimestampColumn(col.ColumnName))
                    {
                        setClauses.Add($"{SqlNames.EscapeSqlIdentifier(col.ColumnName)} = {AuditTimestampSql(col)}");
                        continue;
                    }

                    if (!ctx.RuntimeDetection.IsRuntimeUpdatedUserColumn(col.ColumnName))
                        continue;

                    string pName = "@_audit_" + SqlNames.SanitizeParameterName(col.ColumnName);
                    setClauses.Add($"{SqlNames.EscapeSqlIdentifier(col.ColumnName)} = {pName}");
                    if (!cmd.Parameters.Contains(pName))
                        cmd.Parameters.AddWithValue(pName, (object)ctx.UserPrincipalName ?? DBNull.Value);
                }

                if (setClauses.Count == 0) return 0;

                var whereSql = new StringBuilder();
                whereSql.AppendLine("UPDATE " + TableName(ctx));
                whereSql.AppendLine("SET " + string.Join(", ", setClauses));
                SqlBatchHelpers.AddPrimaryKeyWhereClause(
                    cmd,
                    whereSql,
                    ctx.PrimaryKey,
                    SqlBatchHelpers.ResolveOriginalKeyValues(row, ctx.PrimaryKey),
                    ctx.ColumnMeta,
                    "@Pk_",
                    _convertToSqlValue);
                // The rowversion filter is added only when the entity has a rowversion column and
                // the row carries a value.
                if (!string.IsNullOrEmpty(ctx.Entity.RowVersionColumn) && row.RowVersion != null)
                {
                    whereSql.AppendLine("  AND " + SqlNames.EscapeSqlIdentifier(ctx.Entity.RowVersionColumn) + " = @RowVersion");
                    cmd.Parameters.AddWithValue("@RowVersion", row.RowVersion);
                }
                whereSql.Append(";");
                cmd.CommandText = whereSql.ToString();

                return await ExecuteDmlAsync(cmd, ct);
            }
        }

        /// <summary>
        /// Deletes rows in MERGE chunks grouped by rowversion presence, or one DELETE per row when
        /// no primary key is defined, and requires every count to match.
        /// </summary>
        public virtual async Task<DmlBatchStats> DeleteRowsBatchedAsync(DmlContext ctx, List<ChangeRow> deleteRows, CancellationToken ct)
        {
            var stats = new DmlBatchStats();
            if (deleteRows == null || deleteRows.Count == 0) return stats;

            if (ctx.PrimaryKey == null || !ctx.PrimaryKey.IsDefined)
            {
                foreach (var row in deleteRows)
                {
                    var batchWatch = Stopwatch.StartNew();
                    int rows = await ExecuteSingleDeleteAsync(ctx, row, ct);
                    batchWatch.Stop();
                    stats.BatchCount++;
                    stats.MaxBatchMilliseconds = Math.Max(stats.MaxBatchMilliseconds, batchWatch.ElapsedMilliseconds);
                    if (rows != 1)
                    {
                        throw new InvalidOperationException(
                            $"Delete for primary key {row.KeyDisplay} expected to affect exactly one row but affected {rows}.");
                    }
                }
                return stats;
            }

            foreach (var group in deleteRows.GroupBy(row => SqlBatchHelpers.HasRowVersion(ctx.Entity, row)))
            {
                bool hasRowVersion = group.Key;
                // Each row costs one parameter per key column plus one for the rowversion; for
                // example, a two-column key with a rowversion costs 3.
                int perRowParameterCount = ctx.PrimaryKey.Count + (hasRowVersion ? 1 : 0);
                int batchSize = ComputeBatchSize(perRowParameterCount);

                foreach (var chunk in SqlBatchHelpers.ChunkRows(group.ToList(), batchSize))
                {
                    var batchWatch = Stopwatch.StartNew();
                    int rows = await ExecuteDeleteBatchAsync(ctx, chunk, hasRowVersion, ct);
                    batchWatch.Stop();

                    stats.BatchCount++;
                    stats.MaxBatchMilliseconds = Math.Max(stats.MaxBatchMilliseconds, batchWatch.ElapsedMilliseconds);
                    if (rows != chunk.Count)
                    {
                        throw new InvalidOperationException(
                            $"Batched delete expected to affect {chunk.Count} row(s) but affected {rows}. " +
                            "The configured primary key may be missing, stale, not unique, or a rowversion value changed.");
                    }
                }
            }

            return stats;
        }

        /// <summary>
        /// Builds and runs one MERGE that deletes target rows matching the chunk's original keys
        /// and, when required, their rowversions.
        /// </summary>
        protected virtual async Task<int> ExecuteDeleteBatchAsync(
            DmlContext ctx,
            List<ChangeRow> rows,
            bool hasRowVersion,
            CancellationToken ct)
        {
            using (var cmd = CreateCommand(ctx))
            {
                string batchTable = BuildDeleteBatchTable(cmd, ctx, rows, hasRowVersion);

                var sql = new StringBuilder();
                sql.AppendLine("MERGE INTO " + TableName(ctx) + " AS T");
                sql.AppendLine("USING " + batchTable);
                sql.AppendLine("  ON " + SqlBatchHelpers.BuildBatchPrimaryKeyJoin(ctx.PrimaryKey, "T", "B"));
                sql.Append("WHEN MATCHED");
                if (hasRowVersion)
                    sql.Append(" AND T." + SqlNames.EscapeSqlIdentifier(ctx.Entity.RowVersionColumn) + " = B." + SqlNames.EscapeSqlIdentifier("__RowVersion"));
                sql.AppendLine();
                sql.AppendLine("  THEN DELETE;");
                cmd.CommandText = sql.ToString();

                return await ExecuteDmlAsync(cmd, ct);
            }
        }

        /// <summary>
        /// Deletes one row by its original key values and optional rowversion.
        /// </summary>
        protected async Task<int> ExecuteSingleDeleteAsync(DmlContext ctx, ChangeRow row, CancellationToken ct)
        {
            using (var cmd = CreateCommand(ctx))
            {
                var sql = new StringBuilder();
                sql.AppendLine("DELETE FROM " + TableName(ctx));
                SqlBatchHelpers.AddPrimaryKeyWhereClause(
                    cmd,
                    sql,
                    ctx.PrimaryKey,
                    SqlBatchHelpers.ResolveOriginalKeyValues(row, ctx.PrimaryKey),
                    ctx.ColumnMeta,
                    "@Pk_",
                    _convertToSqlValue);
                if (!string.IsNullOrEmpty(ctx.Entity.RowVersionColumn) && row.RowVersion != null)
                {
                    sql.AppendLine("  AND " + SqlNames.EscapeSqlIdentifier(ctx.Entity.RowVersionColumn) + " = @RowVersion");
                    cmd.Parameters.AddWithValue("@RowVersion", row.RowVersion);
                }
                sql.Append(";");
                cmd.CommandText = sql.ToString();

                return await ExecuteDmlAsync(cmd, ct);
            }
        }

        protected string BuildUpdateBatchTable(
            SqlCommand cmd,
            DmlContext ctx,
            List<EntityColumn> updateColumns,
            List<PreparedChangeRow> rows,
            bool hasRowVersion)
        {
            int maskParameterCount = SqlBatchHelpers.MaskParameterCount(updateColumns.Count);
            var selectRows = new List<List<string>>();
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var prepared = rows[rowIndex];
                var selectRow = new List<string> { rowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                SqlBatchHelpers.AddOriginalPrimaryKeyParameters(
                    cmd,
                    selectRow,
                    ctx.PrimaryKey,
                    ctx.ColumnMeta,
                    prepared.Row,
                    $"@U{rowIndex}_",
                    _convertToSqlValue);

                // A set bit marks a column as present in the row's JSON, which lets the CASE in
                // BuildUpdateSetStatements tell a NULL value from an absent one.
                long[] masks = new long[maskParameterCount];
                for (int columnIndex = 0; columnIndex < updateColumns.Count; columnIndex++)
                {
                    var column = updateColumns[columnIndex];
                    string columnParam = $"@U{rowIndex}_C{columnIndex}";
                    bool hasValue = prepared.JsonData.ContainsKey(column.ColumnName);
                    object value = hasValue && prepared.JsonData.TryGetValue(column.ColumnName, out var jsonValue)
                        ? jsonValue
                        : null;

                    if (hasValue)
                        masks[SqlBatchHelpers.MaskIndexForColumn(columnIndex)] |= SqlBatchHelpers.MaskBitForColumn(columnIndex);

                    // A value parameter is added for every column, present or not, so each select
                    // row has the same width as the alias list.
                    selectRow.Add(columnParam);
                    SqlBatchHelpers.AddTypedParameter(
                        cmd,
                        columnParam,
                        ConvertToParameterValue(value, column),
                        column);
                }

                for (int maskIndex = 0; maskIndex < maskParameterCount; maskIndex++)
                {
                    string maskParam = $"@U{rowIndex}_M{maskIndex}";
                    selectRow.Add(maskParam);
                    cmd.Parameters.Add(new SqlParameter(maskParam, SqlDbType.BigInt) { Value = masks[maskIndex] });
                }

                if (hasRowVersion)
                {
                    string rowVersionParam = $"@U{rowIndex}_RV";
                    selectRow.Add(rowVersionParam);
                    cmd.Parameters.AddWithValue(rowVersionParam, prepared.Row.RowVersion);
                }

                selectRows.Add(selectRow);
            }

            // Aliases are listed in the same order as each select row's entries; changing one
            // order without the other misaligns the columns.
            var aliases = new List<string> { "__BatchOrdinal" };
            aliases.AddRange(Enumerable.Range(0, ctx.PrimaryKey.Count).Select(SqlBatchHelpers.BatchPrimaryKeyAlias));
            aliases.AddRange(Enumerable.Range(0, updateColumns.Count).Select(SqlBatchHelpers.BatchValueAlias));
            aliases.AddRange(Enumerable.Range(0, maskParameterCount).Select(SqlBatchHelpers.BatchMaskAlias));
            if (hasRowVersion)
                aliases.Add("__RowVersion");

            return SqlBatchHelpers.BuildUnionAllBatchTable(selectRows, aliases);
        }

        /// <summary>
        /// Adds key and optional rowversion parameters for a delete chunk and returns the derived
        /// table, using the same ordinal, key, rowversion layout as its alias list.
        /// </summary>
        protected string BuildDeleteBatchTable(
            SqlCommand cmd,
            DmlContext ctx,
            List<ChangeRow> rows,
            bool hasRowVersion)
        {
            var selectRows = new List<List<string>>();
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                var selectRow = new List<string> { rowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                SqlBatchHelpers.AddOriginalPrimaryKeyParameters(
                    cmd,
                    selectRow,
                    ctx.PrimaryKey,
                    ctx.ColumnMeta,
                    row,
                    $"@D{rowIndex}_",
                    _convertToSqlValue);

                if (hasRowVersion)
                {
                    string rowVersionParam = $"@D{rowIndex}_RV";
                    selectRow.Add(rowVersionParam);
                    cmd.Parameters.AddWithValue(rowVersionParam, row.RowVersion);
                }

                selectRows.Add(selectRow);
            }

            var aliases = new List<string> { "__BatchOrdinal" };
            aliases.AddRange(Enumerable.Range(0, ctx.PrimaryKey.Count).Select(SqlBatchHelpers.BatchPrimaryKeyAlias));
            if (hasRowVersion)
                aliases.Add("__RowVersion");

            return SqlBatchHelpers.BuildUnionAllBatchTable(selectRows, aliases);
        }

        /// <summary>
        /// Derives rows per statement from the per-row parameter count and the two virtual limits.
        /// </summary>
        protected int ComputeBatchSize(int perRowParameterCount)
        {
            return SqlBatchHelpers.ComputeBatchSize(perRowParameterCount, MaxBatchParameters, MaxBatchRows);
        }

        protected object ConvertToParameterValue(object value, EntityColumn column)
        {
            return SqlBatchHelpers.ConvertToParameterValue(value, column, _convertToSqlValue);
        }

        /// <summary>
        /// Every command joins the context's transaction and allows 300 seconds.
        /// </summary>
        protected static SqlCommand CreateCommand(DmlContext ctx)
        {
            var cmd = ctx.Connection.CreateCommand();
            cmd.Transaction = ctx.Transaction;
            cmd.CommandTimeout = 300;
            return cmd;
        }

        protected static string TableName(DmlContext ctx)
        {
            return SqlNames.EscapeSqlIdentifier(ctx.Entity.SchemaName) + "." + SqlNames.EscapeSqlIdentifier(ctx.Entity.TableName);
        }

        protected async Task<int> ExecuteDmlAsync(SqlCommand cmd, CancellationToken ct)
        {
            if (!CountRowsWithRowCount)
                return await cmd.ExecuteNonQueryAsync(ct);

            var rowCount = cmd.Parameters.Add("@__RowCount", SqlDbType.Int);
            rowCount.Direction = ParameterDirection.Output;
            cmd.CommandText = cmd.CommandText.TrimEnd() + Environment.NewLine + "SET @__RowCount = @@ROWCOUNT;";
            await cmd.ExecuteNonQueryAsync(ct);
            // A missing output value is read as 0 rows.
            return rowCount.Value == null || rowCount.Value == DBNull.Value
                ? 0
                : Convert.ToInt32(rowCount.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Thin forwarders to the helper's identifier escaping and parameter-name sanitizing.
        /// </summary>
        protected static class SqlNames
        {
            public static string EscapeSqlIdentifier(string id)
            {
                return SqlBatchHelpers.EscapeSqlIdentifier(id);
            }

            public static string SanitizeParameterName(string name)
            {
                return SqlBatchHelpers.SanitizeParameterName(name);
            }
        }

        /// <summary>
        /// Pairs a change row with its parsed JSON, which may have been pruned: blank defaulted
        /// values on insert, unchanged columns on key change.
        /// </summary>
        internal sealed class PreparedChangeRow
        {
            public ChangeRow Row { get; set; }
            public Dictionary<string, object> JsonData { get; set; }
        }

        /// <summary>
        /// Affected row count and mode label for one insert chunk.
        /// </summary>
        protected sealed class InsertBatchResult
        {
            public int RowsAffected { get; set; }
            public string Mode { get; set; }
        }
    }
}
