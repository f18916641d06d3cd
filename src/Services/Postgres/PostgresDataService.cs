/*
 * Reads PostgreSQL table metadata and rows into DataTables, and writes pending row changes back
 * inside one transaction. Each operation opens its own connection through the injected factory and
 * disposes it before returning. InspectTableAsync combines information_schema column and
 * primary-key queries with saved configuration and the setup detector. The resulting columns,
 * detection and key drive the read, lookup, validation and submit paths. A submit sorts rows into
 * key-changing updates, inserts, plain updates and deletes, and orders them so that keys being
 * vacated are freed before they are reused. The first failing row rolls the whole submit back, and
 * that row is reported to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using ElroRia.Models;

namespace ElroRia.Services.Postgres
{
    using static DiffEngine;

    /// <summary>
    /// PostgreSQL implementation of the add-in's storage contract. It is ADO.NET-only: no Microsoft
    /// SQL Server provider participates. Values cross the boundary as CLR objects, preserving larger
    /// integer types, decimal and date/time values; all changes still commit as one first-error
    /// rollback submit.
    /// </summary>
    public sealed class PostgresDataService : IDataService, IDisposable
    {
        /// <summary>
        /// ExecuteRowsAsync raises this whenever a statement reports zero affected rows. For UPDATE
        /// and DELETE that means the WHERE clause built from the row's original key values matched
        /// nothing.
        /// </summary>
        internal const string ConcurrencyConflictMessage = "No row matched the original primary key. Another user may have changed or deleted it; refresh and try again.";

        // Inserts are sent in multi-row batches. A failing batch is rolled back to a savepoint and
        // replayed one row at a time to identify the failing row.
        internal const int InsertBatchRows = 500;

        // PostgreSQL allows at most 65,535 bind parameters per statement, so wide rows are inserted
        // in smaller batches. This changes only the batch size, not correctness or ordering.
        internal const int MaxParametersPerStatement = 65535;

        /// <summary>
        /// Returns the number of rows per multi-row INSERT. It is the smaller of the 500-row batch
        /// limit and the number of whole rows that fit under the parameter limit, and never less
        /// than one.
        /// </summary>
        internal static int InsertRowsPerBatch(int columnsPerRow)
        {
            // Worked numbers: 10 columns gives 65535 / 10 = 6553, capped to 500. 200 columns gives
            // 327. Zero columns is treated as one, so the result is 500. More than 65,535 columns
            // gives 0, which is raised to 1.
            return Math.Max(1, Math.Min(InsertBatchRows, MaxParametersPerStatement / Math.Max(1, columnsPerRow)));
        }

        /// <summary>
        /// Number of candidate rows sent in each existence probe by ValidatePendingChangesAsync.
        /// Each row adds one bind parameter per key column, so a three-column key uses 1,500
        /// parameters per probe.
        /// </summary>
        private const int KeyProbeRows = 500;

        /// <summary>
        /// Supplies saved table configuration, visibility flags, the user's UPN for audit columns
        /// and the secret that SafeMessage redacts from error text.
        /// </summary>
        private readonly PostgresSessionContext _session;
        /// <summary>
        /// Must return an already-open connection. OpenConnectionAsync rejects a null or closed
        /// result, and each caller disposes the connection it receives.
        /// </summary>
        private readonly Func<Task<NpgsqlConnection>> _openConnection;
        /// <summary>
        /// One detector instance is reused for every inspection done by this service.
        /// </summary>
        private readonly TableSetupDetector _tableSetupDetector = new TableSetupDetector();
        private readonly ILog _log;

        /// <summary>
        /// All three dependencies are required; a null argument throws immediately, so no method
        /// has to re-check them.
        /// </summary>
        public PostgresDataService(PostgresSessionContext session, Func<Task<NpgsqlConnection>> openConnection, ILog log)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _openConnection = openConnection ?? throw new ArgumentNullException(nameof(openConnection));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public void Dispose()
        {
            // Connections are pooled by Npgsql and disposed by each short operation.
        }

        /// <summary>
        /// Entity IDs are handed out from 1 in schema/table order, and only to tables that pass the
        /// visibility check. An ID therefore stays valid only while the set of visible tables is
        /// unchanged. GetLookupsAsync re-runs this method to turn an ID back into a table.
        /// </summary>
        public async Task<List<EntityInfo>> GetEntitiesAsync(CancellationToken ct = default(CancellationToken))
        {
            var result = new List<EntityInfo>();
            // The visibility mode is worked out once per call from the two session flags, then
            // applied to every table the query returns.
            bool restrictToEnabledTables = EntityVisibility.ShouldRestrictToEnabledTables(
                _session.UsersSeeOnlyEnabledTables(),
                _session.CanConfigureSharedConfiguration());

            using (NpgsqlConnection connection = await OpenConnectionAsync())
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                // Only base tables of the current database are listed, so views are left out, and
                // the system and TOAST schemas are excluded. PostgreSQL's information_schema also
                // lists only tables the connected role has some privilege on.
                command.CommandText =
                    "SELECT table_schema, table_name " +
                    "FROM information_schema.tables " +
                    "WHERE table_catalog = current_database() AND table_type = 'BASE TABLE' " +
                    "AND table_schema NOT IN ('pg_catalog', 'information_schema') " +
                    "AND table_schema NOT LIKE 'pg_toast%' " +
                    "ORDER BY table_schema, table_name";

                using (NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct))
                {
                    int entityId = 1;
                    while (await reader.ReadAsync(ct))
                    {
                        string schema = reader.GetString(0);
                        string table = reader.GetString(1);
                        // When no configuration is saved, GetTableConfig builds a default one
                        // whose display name is the table name.
                        TableConfiguration config = GetTableConfig(schema, table);
                        if (EntityVisibility.IsVisibleToUser(restrictToEnabledTables, _session.HasTableConfig(schema, table), config.Enabled))
                        {
                            // entityId advances only for tables that pass the visibility check, so
                            // the IDs of visible tables stay contiguous.
                            result.Add(new EntityInfo
                            {
                                EntityId = entityId++,
                                SchemaName = schema,
                                TableName = table,
                                DisplayName = config.DisplayName ?? table,
                                DefaultOrderBy = config.DefaultOrderBy,
                                FilterPredicate = config.FilterPredicate,
                                PrimaryKeyColumn = config.PrimaryKeyColumn,
                                BusinessKeyColumn = config.BusinessKeyColumn,
                                // Row versions are not used; a saved RowVersionColumn is ignored.
                                RowVersionColumn = null
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Inspection writes the detected primary key and business key back onto the passed entity
        /// and clears its row-version column. Callers, SearchLookupAsync included, read those
        /// fields after this call.
        /// </summary>
        public async Task<List<EntityColumn>> GetEntityColumnsAsync(EntityInfo entity, CancellationToken ct = default(CancellationToken))
        {
            TableInspection inspection = await InspectTableAsync(entity, ct);
            ApplyDetectionToEntity(entity, inspection.Detection);
            return inspection.Columns;
        }

        /// <summary>
        /// The same side effect as GetEntityColumnsAsync applies: the entity's key fields are
        /// replaced by the detection result before the result is returned.
        /// </summary>
        public async Task<TableSetupDetectionResult> DetectTableSetupAsync(EntityInfo entity, CancellationToken ct = default(CancellationToken))
        {
            TableInspection inspection = await InspectTableAsync(entity, ct);
            ApplyDetectionToEntity(entity, inspection.Detection);
            return inspection.Detection;
        }

        /// <summary>
        /// Runs three checks in order and returns the first failure: every selected column exists
        /// (matched case-insensitively), no row has a NULL in any selected column, and no key tuple
        /// repeats. Each database check stops at the first offending row.
        /// </summary>
        public async Task<CandidateKeyValidationResult> ValidatePrimaryKeyCandidateAsync(EntityInfo entity, IEnumerable<string> selectedColumns, CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            PrimaryKeyDefinition candidate = PrimaryKeyDefinition.FromColumns(selectedColumns);
            if (!candidate.IsDefined)
            {
                return CandidateKeyValidationResult.Invalid("Please select at least one primary key column.");
            }

            // This call also overwrites entity.PrimaryKeyColumn with the detected key as a side
            // effect of inspection.
            var columns = await GetEntityColumnsAsync(entity, ct);
            var known = new HashSet<string>(columns.Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
            string missing = candidate.Columns.FirstOrDefault(column => !known.Contains(column));
            if (missing != null)
            {
                return CandidateKeyValidationResult.Invalid("The selected primary key column '" + missing + "' does not exist.");
            }

            using (NpgsqlConnection connection = await OpenConnectionAsync())
            {
                // Composite keys must not contain partially-empty values either.
                using (NpgsqlCommand command = connection.CreateCommand())
                {
                    // The column tests are joined with OR, so one NULL in any part of a composite
                    // key rejects the candidate. For columns a and b the query is SELECT 1 ...
                    // WHERE "a" IS NULL OR "b" IS NULL LIMIT 1. ExecuteScalarAsync returns null
                    // when no row matches.
                    command.CommandText = "SELECT 1 FROM " + QualifiedTable(entity) +
                        " WHERE " + string.Join(" OR ", candidate.Columns.Select(c => Q(c) + " IS NULL")) + " LIMIT 1";
                    object emptyMarker = await command.ExecuteScalarAsync(ct);
                    if (emptyMarker != null)
                    {
                        return CandidateKeyValidationResult.Invalid("The selected primary key columns contain empty values in at least one row. Please choose column(s) that are filled in for every row.");
                    }
                }

                using (NpgsqlCommand command = connection.CreateCommand())
                {
                    string columnList = string.Join(", ", candidate.Columns.Select(Q));
                    // GROUP BY over the candidate columns with HAVING COUNT(*) > 1 returns a row
                    // only when some key tuple appears twice. LIMIT 1 stops at the first duplicate
                    // found.
                    command.CommandText = "SELECT 1 FROM " + QualifiedTable(entity) +
                        " GROUP BY " + columnList + " HAVING COUNT(*) > 1 LIMIT 1";
                    object duplicateMarker = await command.ExecuteScalarAsync(ct);
                    if (duplicateMarker != null)
                    {
                        return CandidateKeyValidationResult.Invalid("The selected primary key columns do not uniquely identify each row. Please choose different column(s).");
                    }
                }
            }

            return CandidateKeyValidationResult.Valid();
        }

        /// <summary>
        /// The ID is resolved by listing entities again, so an ID that is unknown or no longer
        /// visible yields an empty list rather than an error.
        /// </summary>
        public async Task<List<LookupMap>> GetLookupsAsync(int entityId, CancellationToken ct = default(CancellationToken))
        {
            EntityInfo entity = (await GetEntitiesAsync(ct)).FirstOrDefault(item => item.EntityId == entityId);
            if (entity == null) return new List<LookupMap>();
            TableConfiguration config = GetTableConfig(entity.SchemaName, entity.TableName);
            var result = new List<LookupMap>();
            foreach (LookupConfiguration lookup in (config.Lookups ?? new Dictionary<string, LookupConfiguration>()).Values)
            {
                // A lookup with any required part missing is skipped silently instead of failing
                // the whole list.
                if (lookup == null || string.IsNullOrWhiteSpace(lookup.SourceColumn) || string.IsNullOrWhiteSpace(lookup.TargetSchema) ||
                    string.IsNullOrWhiteSpace(lookup.TargetTable) || string.IsNullOrWhiteSpace(lookup.TargetKeyColumn) ||
                    string.IsNullOrWhiteSpace(lookup.DisplayColumn)) continue;
                result.Add(new LookupMap
                {
                    ColumnName = lookup.SourceColumn,
                    TargetSchema = lookup.TargetSchema,
                    TargetTable = lookup.TargetTable,
                    TargetKeyColumnName = lookup.TargetKeyColumn,
                    DisplayExpression = SqlReadGuard.BuildDisplayExpression(lookup.DisplayColumn, lookup.SecondDisplayColumn, lookup.Separator, SqlDialect.PostgreSql),
                    DisplayColumnName = lookup.SourceColumn,
                    FilterPredicate = lookup.FilterPredicate
                });
            }

            return result;
        }

        /// <summary>
        /// Counts rows using the same WHERE clause that LoadEntityAsync applies, so the count
        /// matches what a load would return. A NULL or missing scalar is reported as 0.
        /// </summary>
        public async Task<long> GetRowCountAsync(EntityInfo entity, string extraFilter = null, CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            var sql = new StringBuilder(256);
            sql.Append("SELECT count(*) FROM ").Append(QualifiedTable(entity));

            AppendWhere(sql, entity, extraFilter);
            using (NpgsqlConnection connection = await OpenConnectionAsync())
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                command.CommandText = sql.ToString();
                object value = await command.ExecuteScalarAsync(ct);
                return value == null || value == DBNull.Value ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Selects the visible columns and always includes the key columns, so loaded rows can be
        /// addressed by key. If no columns are visible, every column is selected. Rows are ordered
        /// by the validated default order, or else by the first selected column.
        /// </summary>
        public async Task<DataTable> LoadEntityAsync(EntityInfo entity, List<EntityColumn> columns, string extraFilter = null, CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            columns = columns ?? await GetEntityColumnsAsync(entity, ct);
            var names = columns.Where(column => column.IsVisible).Select(column => column.ColumnName).ToList();
            var primaryKey = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
            // Walking the key in reverse while inserting at index 0 keeps key order. For key "a,b"
            // with neither visible, b is inserted first and then a goes in front of it, giving [a,
            // b, ...].
            foreach (string keyColumn in primaryKey.Columns.Reverse())
            {
                if (!names.Contains(keyColumn, StringComparer.OrdinalIgnoreCase)) names.Insert(0, keyColumn);
            }
            // This fallback runs only when there is no key and no visible column. The second check
            // throws only when the table itself has no columns.
            if (names.Count == 0) names.AddRange(columns.Select(column => column.ColumnName));
            if (names.Count == 0) throw new InvalidOperationException("The selected PostgreSQL table has no columns.");
            var sql = new StringBuilder(384);
            // SelectExpression casts some column types to text but keeps the column alias, so
            // DataTable column names always match the real column names.
            sql.Append("SELECT ").Append(string.Join(", ", names.Select(name => SelectExpression(name, columns))))
               .Append(" FROM ").Append(QualifiedTable(entity));
            AppendWhere(sql, entity, extraFilter);
            string orderBy = SqlReadGuard.BuildValidatedOrderBy(entity.DefaultOrderBy, columns, SqlDialect.PostgreSql);
            // If the saved default order is empty or fails validation, the first selected column
            // is used. That is the first key column whenever key columns had to be prepended.
            sql.Append(" ORDER BY ").Append(string.IsNullOrWhiteSpace(orderBy) ? Q(names[0]) : orderBy);

            using (NpgsqlConnection connection = await OpenConnectionAsync())
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                command.CommandText = sql.ToString();
                DataTable table = await ReadDataTableAsync(command, ct);
                // A table whose configured key repeats cannot be edited by key, so the load fails
                // instead of returning ambiguous rows.
                ThrowIfDuplicatePrimaryKeys(entity, table, primaryKey);
                return table;
            }
        }

        public async Task<DataTable> SearchLookupAsync(string targetSchema, string targetTable, string q, int top = 50,
            string orderBy = "Code ASC", string displayExpr = null, string targetKeyColumn = null, string filterPredicate = null,
            CancellationToken ct = default(CancellationToken))
        {
            // top must be positive and is capped at 1000. For example, 5000 becomes 1000 and 0
            // throws.
            if (top <= 0) throw new ArgumentOutOfRangeException(nameof(top));
            top = Math.Min(top, 1000);

            var selector = new EntityInfo { SchemaName = targetSchema, TableName = targetTable };
            // Inspecting a fresh EntityInfo fills selector.PrimaryKeyColumn and BusinessKeyColumn,
            // which the key and label choices below read.
            var columns = await GetEntityColumnsAsync(selector, ct);

            string idColumn;
            if (!string.IsNullOrWhiteSpace(targetKeyColumn))
            {
                idColumn = targetKeyColumn;
            }
            else
            {
                var primaryKey = PrimaryKeyDefinition.Parse(selector.PrimaryKeyColumn);
                // Without an explicit key column, a lookup needs a single-column key. An undefined
                // or composite key returns an empty Id/Label table instead of an error.
                if (!primaryKey.IsDefined || primaryKey.IsComposite)
                {
                    return CreateLookupTable();
                }
                idColumn = primaryKey.SingleColumnOrDefault;
            }

            if (string.IsNullOrWhiteSpace(displayExpr))
            {
                // When no display expression is given, the label column is chosen in this order:
                // the business key column, the first column whose mapped type is String, the first
                // column, and finally the ID column if the table had no columns. The choice is
                // then cast to text.
                var labelColumn = columns.FirstOrDefault(column => string.Equals(column.ColumnName, selector.BusinessKeyColumn, StringComparison.OrdinalIgnoreCase)) ??
                                  columns.FirstOrDefault(column => string.Equals(column.DataType, "String", StringComparison.OrdinalIgnoreCase)) ??
                                  columns.FirstOrDefault();
                displayExpr = Q(labelColumn == null ? idColumn : labelColumn.ColumnName) + "::text";
            }

            // Lookup expressions and predicates come from metadata, so the read guard is applied on
            // every call.
            SqlReadGuard.ValidatePredicate(displayExpr);
            SqlReadGuard.ValidatePredicate(filterPredicate);

            var sql = new StringBuilder(256);
            sql.Append("SELECT ").Append(Q(idColumn)).Append(" AS \"Id\", ").Append(displayExpr)
               .Append(" AS \"Label\" FROM ").Append(QualifiedTable(selector));
            bool hasSearch = !string.IsNullOrWhiteSpace(q);
            var conditions = new List<string>();
            // ILIKE makes the search case-insensitive. The CAST lets expressions that are not text
            // match as well.
            if (hasSearch) conditions.Add("CAST(" + displayExpr + " AS text) ILIKE @search ESCAPE '\\'");
            if (!string.IsNullOrWhiteSpace(filterPredicate)) conditions.Add("(" + filterPredicate + ")");
            if (conditions.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", conditions));
            // Metadata ordering is untrusted: use displayExpr, never interpolate entity.DefaultOrderBy or a
            // user-supplied orderBy into lookup SQL.
            sql.Append(" ORDER BY ").Append(displayExpr).Append(PostgresSqlDialect.LimitClause(top));

            using (NpgsqlConnection connection = await OpenConnectionAsync())
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                command.CommandText = sql.ToString();
                // The term is wrapped in % on both sides after escaping, so it matches anywhere in
                // the label. It is bound as a Text parameter and never inlined.
                if (hasSearch) command.Parameters.AddWithValue("search", NpgsqlDbType.Text, "%" + PostgresSqlDialect.EscapeLikePattern(q) + "%");
                return await ReadDataTableAsync(command, ct);
            }
        }

        /// <summary>
        /// Checks, before submitting, that no pending insert or key-changing update will collide
        /// with a key. It looks for two pending rows aiming at the same key, and for an existing
        /// table row holding a key that the batch does not vacate. It throws on the first conflict
        /// and otherwise returns without changing anything.
        /// </summary>
        public async Task ValidatePendingChangesAsync(EntityInfo entity, IList<ChangeRow> rows, CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (rows == null || rows.Count == 0) return;
            // This guard runs before any connection is opened, so a rejected batch does no
            // database work.
            DiffEngine.ThrowIfWritingRoundedNumbers(rows);
            var columns = await GetEntityColumnsAsync(entity, ct);
            var metadata = columns.ToDictionary(column => column.ColumnName, StringComparer.OrdinalIgnoreCase);
            var key = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
            if (!key.IsDefined) throw new InvalidOperationException("Configure one or more ID columns before submitting changes.");
            // If any key column is identity, computed or has a default, every insert is left out
            // of the checks, even an insert that carries key values.
            bool serverFillsKey = HasServerGeneratedKey(key, metadata);
            var candidates = new List<ChangeRow>();
            // Inserts with an incomplete key are not checked here. Updates take part only when
            // their key changes, because an unchanged key cannot collide with anything new.
            candidates.AddRange(rows.Where(row => row.Operation == "I" && !serverFillsKey && HasAllKeyValues(key, row.CurrentPrimaryKeyValues)));
            candidates.AddRange(rows.Where(row => row.Operation == "U" && !KeyValuesEqual(key, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues, metadata)));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ChangeRow row in candidates)
            {
                // Signatures are normalised, so on a numeric key "1.0" and "1" produce the same
                // signature and count as the same target key.
                string signature = BuildKeySignature(key, row.CurrentPrimaryKeyValues, requireValues: true, metadata);
                if (!seen.Add(signature))
                {
                    throw new InvalidOperationException("Two pending rows target the same primary key (" + row.KeyDisplay + ").");
                }
            }
            if (candidates.Count == 0) return;

            // Build the set of primary keys that pending DELETEs or key-changing UPDATEs will vacate
            // before looking for conflicts to report. A row being deleted, or a row moving to a new
            // key, must not be reported as a conflict.
            var vacated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A key vacated by a delete, or by an update moving away from it, may be reused by
            // another row in the same batch, because ApplyChangesAsync runs those statements
            // first.
            foreach (ChangeRow row in rows)
            {
                if (row.Operation == "D" || (row.Operation == "U" && !KeyValuesEqual(key, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues, metadata)))
                {
                    try { vacated.Add(BuildKeySignature(key, OriginalKeyValues(row), requireValues: true, metadata)); }
                    catch (InvalidOperationException) { /* a row with an incomplete original key is rejected later */ }
                }
            }
            // Example: the batch deletes key 5 and inserts a new row with key 5. The insert's
            // signature is in vacated, so it is not probed against the table.
            candidates = candidates.Where(candidate => !vacated.Contains(BuildKeySignature(key, candidate.CurrentPrimaryKeyValues, requireValues: true, metadata))).ToList();
            if (candidates.Count == 0) return;

            using (NpgsqlConnection connection = await OpenConnectionAsync())
            {
                // One connection serves every probe, and the first chunk that finds an existing
                // key stops validation.
                foreach (List<ChangeRow> chunk in Chunk(candidates, KeyProbeRows))
                {
                    HashSet<string> existing = await FindExistingKeysAsync(connection, entity, chunk, key, metadata, ct);
                    if (existing.Count == 0) continue;
                    // The error names the first row of the chunk whose normalised key came back
                    // from the table.
                    ChangeRow conflict = chunk.First(candidate => existing.Contains(BuildKeySignature(key, candidate.CurrentPrimaryKeyValues, requireValues: true, metadata)));
                    throw new InvalidOperationException("A row already exists with the target primary key (" + conflict.KeyDisplay + "). Refresh and try again.");
                }
            }
        }

        /// <summary>
        /// Submits every row in one transaction and returns what was applied, or a per-row error
        /// list if the submit was rolled back. Messages hold the outcome summary and, in debug
        /// mode, the first SQL statement.
        /// </summary>
        public async Task<SubmitResult> ApplyChangesAsync(EntityInfo entity, IList<ChangeRow> rows, bool debug, CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            rows = rows ?? new List<ChangeRow>();
            SubmitResult result = CreateSubmitResult();
            if (rows.Count == 0) return result;
            DiffEngine.ThrowIfWritingRoundedNumbers(rows);
            Stopwatch.StartNew();
            // The table is inspected afresh on every submit, so editability, server defaults and
            // audit columns reflect the live schema.
            var inspection = await InspectTableAsync(entity, ct);
            var columns = inspection.Columns;
            var detection = inspection.Detection;
            var metadata = columns.ToDictionary(column => column.ColumnName, StringComparer.OrdinalIgnoreCase);
            var key = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
            if (!key.IsDefined) throw new InvalidOperationException("Configure one or more ID columns before submitting changes.");

            // A "U" row whose keys cannot both be read is treated as key-changing, because
            // KeyValuesEqual returns false on any failure. Rows with other operation codes fall
            // into none of the four lists and are not executed.
            var keyUpdates = rows.Where(row => row.Operation == "U" && !KeyValuesEqual(key, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues, metadata)).ToList();
            var inserts = rows.Where(row => row.Operation == "I").ToList();
            var updates = rows.Where(row => row.Operation == "U" && KeyValuesEqual(key, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues, metadata)).ToList();
            var deletes = rows.Where(row => row.Operation == "D").ToList();

            // Deletes of keys that a key-changing update or an insert will reuse run first, so the
            // old row is gone before the key is claimed again.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects the target keys of key-changing updates and inserts. A delete of one of
            // these keys must run before the row that claims it.
            foreach (ChangeRow row in keyUpdates.Concat(inserts))
            {
                try { claimed.Add(BuildKeySignature(key, row.CurrentPrimaryKeyValues, requireValues: true, metadata)); }
                catch (InvalidOperationException) { /* an incomplete target key is rejected below */ }
            }
            // A delete whose original key is incomplete makes BuildKeySignature throw here, before
            // any connection is opened.
            var blockingDeletes = deletes.Where(row => claimed.Contains(BuildKeySignature(key, OriginalKeyValues(row), requireValues: true, metadata))).ToList();
            var remainingDeletes = deletes.Except(blockingDeletes).ToList();

            // All five phases share one connection and one transaction, so a failure in any phase
            // undoes every earlier phase.
            using (NpgsqlConnection connection = await OpenConnectionAsync())
            using (NpgsqlTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    // Phase order: deletes that free reused keys, then key-changing updates,
                    // inserts, plain updates, and the remaining deletes. Example: if row 7 moves
                    // to key 8 and an insert claims key 7, the update runs first and frees 7
                    // before the insert.
                    await ExecuteRowsAsync(connection, transaction, blockingDeletes, "DELETE", (command, row) => BuildDeleteCommand(command, entity, row, metadata, key), result, debug, ct);
                    await ExecuteRowsAsync(connection, transaction, keyUpdates, "UPDATE", (command, row) => BuildUpdateCommand(command, entity, row, columns, metadata, key, detection), result, debug, ct);
                    await ExecuteInsertsAsync(connection, transaction, entity, inserts, columns, detection, result, debug, ct);
                    await ExecuteRowsAsync(connection, transaction, updates, "UPDATE", (command, row) => BuildUpdateCommand(command, entity, row, columns, metadata, key, detection), result, debug, ct);
                    await ExecuteRowsAsync(connection, transaction, remainingDeletes, "DELETE", (command, row) => BuildDeleteCommand(command, entity, row, metadata, key), result, debug, ct);
                    transaction.Commit();
                    // The counts are the requested rows per kind. The deleted count covers both
                    // delete phases.
                    if (inserts.Count > 0) result.Messages.Add("Inserted " + inserts.Count + " row(s)");
                    if (keyUpdates.Count + updates.Count > 0) result.Messages.Add("Updated " + (keyUpdates.Count + updates.Count) + " row(s)");
                    if (deletes.Count > 0) result.Messages.Add("Deleted " + deletes.Count + " row(s)");
                    result.Messages.Add("Changes committed successfully");
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    try { transaction.Rollback(); result.Messages.Add("Transaction rolled back"); }
                    catch (Exception rollbackException) { result.Messages.Add("Rollback failed: " + SafeMessage(rollbackException)); }
                    var failure = ex as RowFailureException;
                    string message = SafeMessage(failure?.InnerException ?? ex);
                    // Nothing was committed, so the applied rows are cleared before errors are
                    // reported for every row.
                    result.Applied.Rows.Clear(); result.IsPartiallyCommitted = false;
                    result.FailedPhase = failure?.Operation ?? "UNKNOWN";
                    foreach (ChangeRow row in rows)
                    {
                        string operation = OperationLabel(row.Operation);
                        // Only the failing row gets the real database message; every other row is
                        // told it was rolled back because of that row. If the failure did not come
                        // from a specific row, every row gets the same message.
                        string rowMessage = failure != null && !ReferenceEquals(failure.Row, row)
                            ? "Not applied: the submit was rolled back because another row failed (" + failure.Row.KeyDisplay + ")."
                            : message;
                        // The Id and KeyDisplay columns both receive the row's KeyDisplay text.
                        result.Errors.Rows.Add(new object[] { operation, row.KeyDisplay, row.KeyDisplay, row.Code, rowMessage });
                    }
                    result.Messages.Add("PostgreSQL " + (failure?.Operation ?? "submit").ToLowerInvariant() + " failed: " + message);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs one statement per row inside the transaction and records each row only after its
        /// statement succeeds. Any failure is wrapped in a RowFailureException that carries the
        /// operation and row, so ApplyChangesAsync can say which row failed. An existing
        /// RowFailureException passes through unwrapped.
        /// </summary>
        private async Task ExecuteRowsAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, IList<ChangeRow> rows,
            string operation, Func<NpgsqlCommand, ChangeRow, string> buildCommand, SubmitResult result, bool debug, CancellationToken ct)
        {
            foreach (ChangeRow row in rows)
            {
                try
                {
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = buildCommand(command, row);
                        // Debug mode records only the first statement of the submit, taken while
                        // Messages is still empty, and only its SQL text without parameter values.
                        if (debug && result.Messages.Count == 0) result.Messages.Add(command.CommandText);
                        int affected = await command.ExecuteNonQueryAsync(ct);

                        // UPDATE and DELETE are guarded by the row's original primary key, so zero
                        // affected rows means the targeted row is gone or its key has changed. Fail
                        // fast instead of silently reporting success.
                        if (affected == 0) throw new InvalidOperationException(ConcurrencyConflictMessage);
                    }

                    result.Applied.Rows.Add(new object[] { operation, row.KeyDisplay, row.KeyDisplay, row.Code });
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is RowFailureException))
                {
                    throw new RowFailureException(operation, row, ex);
                }
            }
        }

        /// <summary>
        /// Inserts rows in multi-row batches. Rows are grouped by their exact ordered column list,
        /// because one VALUES list needs one shared column list. Each group is cut into chunks
        /// sized by InsertRowsPerBatch. A failing multi-row chunk is undone to a savepoint and
        /// replayed row by row so the failing row can be named.
        /// </summary>
        private async Task ExecuteInsertsAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, EntityInfo entity,
            IList<ChangeRow> rows, IList<EntityColumn> columns, TableSetupDetectionResult detection, SubmitResult result,
            bool debug, CancellationToken ct)
        {
            if (rows.Count == 0) return;
            var bucketed = rows
                .Select(row => new { Row = row, Assignments = BuildInsertAssignments(row, columns, detection) })
                .ToList();
            // The group key is the assigned column names joined by newlines and compared
            // ordinally. For example, a row assigning {name, qty} and another assigning only
            // {name} end up in separate groups.
            var groups = bucketed.GroupBy(item => string.Join("\n", item.Assignments.Select(a => a.Column.ColumnName)), StringComparer.Ordinal);
            foreach (var group in groups)
            {
                List<SqlAssignment> prototype = group.First().Assignments;
                string columnList = string.Join(", ", prototype.Select(a => Q(a.Column.ColumnName)));
                // For example, 1,200 rows of three columns give chunks of 500, 500 and 200.
                foreach (var chunk in Chunk(group.ToList(), InsertRowsPerBatch(prototype.Count)))
                {
                    // A single-row chunk needs no savepoint, because ExecuteRowsAsync already
                    // names the failing row.
                    if (chunk.Count == 1)
                    {
                        await ExecuteRowsAsync(connection, transaction, new[] { chunk[0].Row }, "INSERT", (cmd, row) => BuildInsertCommand(cmd, entity, chunk[0].Assignments, columnList), result, debug, ct);
                        continue;
                    }

                    // Multi-row savepoint replay is accepted only for bulk INSERT.
                    using (NpgsqlCommand savepoint = connection.CreateCommand())
                    {
                        savepoint.Transaction = transaction;
                        // A new savepoint with the same name is set for each chunk. ROLLBACK TO in
                        // PostgreSQL goes to the most recent savepoint of that name, which is this
                        // chunk's.
                        savepoint.CommandText = "SAVEPOINT wbc_insert_batch";
                        await savepoint.ExecuteNonQueryAsync(ct);
                    }

                    try
                    {
                        using (NpgsqlCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            var valueLists = new List<string>();
                            foreach (var assignment in chunk)
                            {
                                // Parameter numbering continues across the whole command. Two rows
                                // of three columns bind @p0 to @p5, and each row's values follow
                                // the shared column order.
                                valueLists.Add("(" + string.Join(", ", assignment.Assignments.Select(a => BindAssignment(command, a))) + ")");
                            }
                            command.CommandText = "INSERT INTO " + QualifiedTable(entity) + " (" + columnList + ") VALUES " + string.Join(", ", valueLists);
                            if (debug && result.Messages.Count == 0) result.Messages.Add(command.CommandText);
                            await command.ExecuteNonQueryAsync(ct);
                        }
                        // Rows are recorded as applied only after the whole chunk succeeded, so a
                        // failed chunk adds nothing before its replay.
                        foreach (var item in chunk) result.Applied.Rows.Add(new object[] { "INSERT", item.Row.KeyDisplay, item.Row.KeyDisplay, item.Row.Code });
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // After an error, PostgreSQL rejects further commands in the transaction
                        // until it rolls back to a savepoint. This step lets the row-by-row replay
                        // run.
                        using (NpgsqlCommand savepoint = connection.CreateCommand())
                        {
                            savepoint.Transaction = transaction;
                            savepoint.CommandText = "ROLLBACK TO SAVEPOINT wbc_insert_batch";
                            await savepoint.ExecuteNonQueryAsync(ct);
                        }
                        // The first replayed row that fails throws its own RowFailureException,
                        // which names that row and skips the throw below.
                        foreach (var item in chunk)
                        {
                            await ExecuteRowsAsync(connection, transaction, new[] { item.Row }, "INSERT", (cmd, row) => BuildInsertCommand(cmd, entity, item.Assignments, columnList), result, debug, ct);
                        }
                        // Every replayed row succeeded on its own; surface the original batch failure
                        // instead of silently swallowing it.
                        throw new RowFailureException("INSERT", chunk[0].Row, ex);
                    }
                }
            }
        }

        /// <summary>
        /// columnList must follow the same order as assignments. It does, because every row in a
        /// group has the same ordered column names.
        /// </summary>
        private string BuildInsertCommand(NpgsqlCommand command, EntityInfo entity, IList<SqlAssignment> assignments, string columnList)
        {
            var values = assignments.Select(assignment => BindAssignment(command, assignment)).ToList();
            return "INSERT INTO " + QualifiedTable(entity) + " (" + columnList + ") VALUES (" + string.Join(", ", values) + ")";
        }

        /// <summary>
        /// Columns are visited in ordinal order, so two rows that set the same columns produce
        /// identical lists and land in the same group. Columns that are not editable, or absent
        /// from the payload, are skipped. A blank value for a column with a server default is left
        /// out so the default applies; for example, {"id":"", "name":"x"} with id defaulted assigns
        /// only name.
        /// </summary>
        private List<SqlAssignment> BuildInsertAssignments(ChangeRow row, IList<EntityColumn> columns, TableSetupDetectionResult detection)
        {
            var payload = ReadPayload(row);
            var result = new List<SqlAssignment>();
            foreach (EntityColumn column in columns.OrderBy(item => item.OrdinalPosition))
            {
                if (!column.IsEditable || !payload.TryGetValue(column.ColumnName, out object value)) continue;
                if (column.HasServerDefault && IsBlank(value)) continue;
                result.Add(new SqlAssignment { Column = column, Value = value });
            }

            // Audit columns are appended after the payload values, so their positions in the
            // column list come after all payload columns.
            AddAuditAssignments(result, columns, detection, isInsert: true);
            if (result.Count == 0) throw new InvalidOperationException("The inserted row does not contain any writable values.");
            return result;
        }

        /// <summary>
        /// SET uses only the changed payload columns plus any audit columns. WHERE matches the
        /// row's original key values, so a key-changing update finds the old row and writes the new
        /// key values.
        /// </summary>
        private string BuildUpdateCommand(NpgsqlCommand command, EntityInfo entity, ChangeRow row, IList<EntityColumn> columns,
            IDictionary<string, EntityColumn> metadata, PrimaryKeyDefinition key, TableSetupDetectionResult detection)
        {
            // ReadUpdatePayload limits the payload to the changed columns and adds key columns
            // whose value has actually moved.
            var payload = ReadUpdatePayload(row, key, metadata);
            var assignments = new List<SqlAssignment>();
            foreach (EntityColumn column in columns.OrderBy(item => item.OrdinalPosition))
            {
                if (!column.IsEditable || !payload.TryGetValue(column.ColumnName, out object value)) continue;
                assignments.Add(new SqlAssignment { Column = column, Value = value });
            }
            AddAuditAssignments(assignments, columns, detection, isInsert: false);
            if (assignments.Count == 0) throw new InvalidOperationException("The updated row does not contain any writable values.");
            var setClause = assignments.Select(assignment => Q(assignment.Column.ColumnName) + " = " + BindAssignment(command, assignment)).ToList();
            return "UPDATE " + QualifiedTable(entity) + " SET " + string.Join(", ", setClause) +
                   " WHERE " + BuildKeyPredicate(command, key, OriginalKeyValues(row), metadata);
        }

        private string BuildDeleteCommand(NpgsqlCommand command, EntityInfo entity, ChangeRow row, IDictionary<string, EntityColumn> metadata, PrimaryKeyDefinition key)
        {
            return "DELETE FROM " + QualifiedTable(entity) + " WHERE " + BuildKeyPredicate(command, key, OriginalKeyValues(row), metadata);
        }

        private string BindAssignment(NpgsqlCommand command, SqlAssignment assignment)
        {
            // A null Expression is the common parameterised bind; a non-null Expression is a fixed,
            // constant SQL fragment (now(), current_user) emitted for the configured audit columns.
            return assignment.Expression ?? AddParameter(command, assignment.Value, assignment.Column);
        }

        /// <summary>
        /// Adds an audit value for each detected audit column that exists, is not identity or
        /// computed, and was not already assigned from the payload, so a payload value always takes
        /// precedence. Created-at and created-by are filled only on insert; updated-at and
        /// updated-by are filled on both insert and update.
        /// </summary>
        private void AddAuditAssignments(IList<SqlAssignment> assignments, IEnumerable<EntityColumn> columns, TableSetupDetectionResult detection, bool isInsert)
        {
            var existing = new HashSet<string>(assignments.Select(item => item.Column.ColumnName), StringComparer.OrdinalIgnoreCase);
            string upn = _session.Upn();
            Action<string, string> setIfColumnExists = (columnName, expression) =>
            {
                if (string.IsNullOrWhiteSpace(columnName) || existing.Contains(columnName)) return;
                EntityColumn column = columns.FirstOrDefault(item => string.Equals(item.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
                if (column == null || column.IsIdentity || column.IsComputed) return;
                assignments.Add(new SqlAssignment { Column = column, Expression = expression });
                existing.Add(columnName);
            };
            // The user's UPN is inlined as a quoted string literal rather than a parameter. If no
            // UPN is available, the database's current_user is used.
            string userExpression = string.IsNullOrWhiteSpace(upn) ? "current_user::text" : PostgresSqlDialect.QuoteStringLiteral(upn);

            if (isInsert)
            {
                setIfColumnExists(detection.CreatedAtColumn, "now()");
                setIfColumnExists(detection.CreatedByColumn, userExpression);
            }
            setIfColumnExists(detection.UpdatedAtColumn, "now()");
            setIfColumnExists(detection.UpdatedByColumn, userExpression);
        }

        /// <summary>
        /// Reads columns and the database key over one connection, runs the detector on the
        /// configuration with its row-version column removed, and drops row-version mappings and
        /// warnings. It then works out each column's editability, visibility, required flag and
        /// display order from the server flags, the detection and the user's saved column settings.
        /// </summary>
        private async Task<TableInspection> InspectTableAsync(EntityInfo entity, CancellationToken ct)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            var config = ConfigWithoutRowVersion(GetTableConfig(entity.SchemaName, entity.TableName));

            List<EntityColumn> columns;
            PrimaryKeyDefinition databasePrimaryKey;
            using (NpgsqlConnection connection = await OpenConnectionAsync())
            {
                columns = await ReadColumnsAsync(connection, entity, ct);
                databasePrimaryKey = await GetDatabasePrimaryKeyAsync(connection, entity, ct);
            }

            // PostgreSQL's information_schema.columns lists only columns the role has privileges
            // on, so zero columns covers both a missing table and a table the role cannot see.
            if (columns.Count == 0)
            {
                throw new InvalidOperationException("Table \"" + entity.SchemaName + "\".\"" + entity.TableName +
                    "\" was not found, or the connected role has no privileges on any of its columns.");
            }

            var suggested = _tableSetupDetector.Detect(columns, databasePrimaryKey, config);
            var detection = new TableSetupDetectionResult(
                suggested.PrimaryKey,
                suggested.Mappings.Where(mapping => mapping.Role != TableColumnRole.RowVersion),
                suggested.Warnings.Where(warning => warning.IndexOf("rowversion", StringComparison.OrdinalIgnoreCase) < 0));
            PrimaryKeyDefinition effectiveKey = detection.PrimaryKey;

            int ordinal = 0;
            foreach (EntityColumn column in columns)
            {
                ColumnConfiguration user = null;
                config.Columns?.TryGetValue(column.ColumnName, out user);
                bool databaseGenerated = column.IsIdentity || column.IsComputed;
                // A column is editable on the server side only if the database allows the write,
                // it is not generated, and the detection does not treat it as system-managed, such
                // as an audit column.
                bool serverEditable = column.ServerEditable && !databaseGenerated && !detection.IsSystemManagedColumn(column.ColumnName);
                bool userAllowsEditing = user?.IsEditable ?? true;
                bool primaryKeyColumn = effectiveKey.Contains(column.ColumnName);

                // A forced read-only column stays read-only whatever the saved settings say.
                // Otherwise both the server and the user's setting must allow editing, and editing
                // is allowed when there is no saved setting.
                column.IsEditable = detection.ShouldForceReadOnly(column.ColumnName) ? false : (serverEditable && userAllowsEditing);
                // && binds tighter than ||. So an editable key column is always visible, even one
                // the user hid. Any other column is visible unless detection forces it hidden or
                // the saved setting hides it.
                column.IsVisible = primaryKeyColumn && serverEditable && userAllowsEditing || (!detection.ShouldForceHidden(column.ColumnName) && (user?.IsVisible ?? true));
                column.IsRequired = column.IsRequired && !databaseGenerated;
                // The running ordinal advances only for columns without a saved order. For
                // example, columns a (saved 5), b and c get orders 5, 0 and 1.
                column.DisplayOrder = user?.DisplayOrder ?? ordinal++;
                column.HelpText = user?.HelpText;
            }

            return new TableInspection { Columns = columns, Detection = detection };
        }

        /// <summary>
        /// Reads column metadata in ordinal order. It also checks the UPDATE privilege on each
        /// column, using a regclass built from the quoted schema and table names.
        /// </summary>
        private static async Task<List<EntityColumn>> ReadColumnsAsync(NpgsqlConnection connection, EntityInfo entity, CancellationToken ct)
        {
            const string sql =
                "SELECT c.column_name, c.data_type, c.udt_name, c.numeric_precision, c.numeric_scale, " +
                "c.character_maximum_length, c.is_nullable, c.ordinal_position, " +
                "c.column_default IS NOT NULL AS has_default, c.is_identity, c.is_generated, " +
                "pg_catalog.has_column_privilege(" +
                "  (quote_ident(c.table_schema) || '.' || quote_ident(c.table_name))::regclass, " +
                "  c.column_name::text, 'UPDATE') AS can_update " +
                "FROM information_schema.columns c " +
                "WHERE c.table_catalog = current_database() AND c.table_schema = @schema AND c.table_name = @table " +
                "ORDER BY c.ordinal_position";

            var result = new List<EntityColumn>();
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("schema", NpgsqlDbType.Text, entity.SchemaName ?? string.Empty);
                command.Parameters.AddWithValue("table", NpgsqlDbType.Text, entity.TableName ?? string.Empty);
                using (NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct))
                    {
                        string name = reader.GetString(0);
                        string dataType = reader.GetString(1);
                        string udtName = reader.IsDBNull(2) ? null : reader.GetString(2);
                        int? precision = reader.IsDBNull(3) ? (int?)null : Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture);
                        int? scale = reader.IsDBNull(4) ? (int?)null : Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture);
                        int? maxLength = reader.IsDBNull(5) ? (int?)null : Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture);
                        // information_schema reports flags as text: is_nullable and is_identity
                        // are "YES" or "NO", and is_generated is "ALWAYS" for generated columns.
                        bool isNullable = string.Equals(reader.GetString(6), "YES", StringComparison.OrdinalIgnoreCase);
                        int ordinal = Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture);
                        bool hasDefault = !reader.IsDBNull(8) && reader.GetBoolean(8);
                        bool isIdentity = !reader.IsDBNull(9) && string.Equals(reader.GetString(9), "YES", StringComparison.OrdinalIgnoreCase);
                        bool isComputed = !reader.IsDBNull(10) && string.Equals(reader.GetString(10), "ALWAYS", StringComparison.OrdinalIgnoreCase);
                        // If the privilege check returns NULL, the column is treated as updatable.
                        bool canUpdate = reader.IsDBNull(11) || reader.GetBoolean(11);
                        PostgresColumnType mapped = PostgresTypeMapper.Map(dataType, udtName, maxLength, precision, scale);
                        string reason = null;
                        bool serverEditable = true;
                        // Only the first reason that applies is kept, in this order: identity,
                        // generated, read-only mapped type, missing UPDATE privilege.
                        if (isIdentity) { serverEditable = false; reason = "Identity columns are generated by PostgreSQL and cannot be edited."; }
                        else if (isComputed) { serverEditable = false; reason = "Generated columns are computed by PostgreSQL and cannot be edited."; }
                        else if (mapped.ReadOnly) { serverEditable = false; reason = mapped.ReadOnlyReason; }
                        else if (!canUpdate) { serverEditable = false; reason = "The connected role has no UPDATE privilege on this column."; }
                        result.Add(new EntityColumn
                        {
                            EntityId = entity.EntityId,
                            ColumnName = name,
                            DataType = mapped.ClrType,
                            SqlDataType = mapped.SqlDataType,
                            NumericPrecision = precision,
                            NumericScale = scale,
                            MaxLength = maxLength,
                            OrdinalPosition = ordinal,
                            IsIdentity = isIdentity,
                            IsComputed = isComputed,
                            HasServerDefault = hasDefault,
                            ServerEditable = serverEditable,
                            EditabilityReason = reason,
                            IsRequired = !isNullable && !hasDefault && !isIdentity && !isComputed
                        });
                    }
                }
            }
            return result;
        }

        private async Task<PrimaryKeyDefinition> GetDatabasePrimaryKeyAsync(NpgsqlConnection connection, EntityInfo entity, CancellationToken ct)
        {
            // If the key metadata cannot be read, the saved configuration or column heuristics decide
            // the key.
            const string sql =
                "SELECT k.column_name FROM information_schema.table_constraints tc " +
                "JOIN information_schema.key_column_usage k " +
                "  ON tc.constraint_catalog = k.constraint_catalog " +
                " AND tc.constraint_schema = k.constraint_schema " +
                " AND tc.constraint_name = k.constraint_name " +
                "WHERE tc.table_catalog = current_database() AND tc.table_schema = @schema AND tc.table_name = @table " +
                "AND tc.constraint_type = 'PRIMARY KEY' ORDER BY k.ordinal_position";
            // Ordering by ordinal_position keeps composite key columns in their declared order. A
            // table without a PRIMARY KEY constraint yields an empty definition.
            try
            {
                using (NpgsqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("schema", NpgsqlDbType.Text, entity.SchemaName ?? string.Empty);
                    command.Parameters.AddWithValue("table", NpgsqlDbType.Text, entity.TableName ?? string.Empty);
                    var keyColumns = new List<string>();
                    using (NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct))
                    {
                        while (await reader.ReadAsync(ct)) keyColumns.Add(reader.GetString(0));
                    }
                    return PrimaryKeyDefinition.FromColumns(keyColumns);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _log.Status("PostgreSQL primary-key metadata was unavailable; using saved configuration or column heuristics: " + SafeMessage(ex));
                return PrimaryKeyDefinition.Empty;
            }
        }

        private async Task<HashSet<string>> FindExistingKeysAsync(NpgsqlConnection connection, EntityInfo entity,
            IList<ChangeRow> rows, PrimaryKeyDefinition key, IDictionary<string, EntityColumn> metadata, CancellationToken ct)
        {
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                var keyTuples = new List<string>();
                foreach (ChangeRow row in rows)
                {
                    var parameters = new List<string>();
                    foreach (string column in key.Columns)
                    {
                        // AddKeyParameter throws on a missing key part. The candidates passed in
                        // from ValidatePendingChangesAsync already have complete keys.
                        parameters.Add(AddKeyParameter(command, column, row.CurrentPrimaryKeyValues, metadata));
                    }
                    keyTuples.Add("(" + string.Join(", ", parameters) + ")");
                }
                string columnList = "(" + string.Join(", ", key.Columns.Select(Q)) + ")";
                command.CommandText = "SELECT " + string.Join(", ", key.Columns.Select(Q)) + " FROM " + QualifiedTable(entity) +
                    " WHERE " + columnList + " IN (" + string.Join(", ", keyTuples) + ")";
                using (NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct))
                    {
                        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int index = 0; index < key.Columns.Count; index++) values[key.Columns[index]] = reader.IsDBNull(index) ? null : reader.GetValue(index);
                        existing.Add(BuildKeySignature(key, values, requireValues: false, metadata));
                    }
                }
            }
            return existing;
        }

        private static string BuildKeyPredicate(NpgsqlCommand command, PrimaryKeyDefinition key, IReadOnlyDictionary<string, object> values, IDictionary<string, EntityColumn> metadata)
        {
            var predicates = new List<string>();
            foreach (string column in key.Columns)
            {
                predicates.Add(Q(column) + " = " + AddKeyParameter(command, column, values, metadata));
            }
            return string.Join(" AND ", predicates);
        }

        /// <summary>
        /// A blank key value is rejected instead of being bound as NULL, because "= NULL" never
        /// matches a row. Without metadata the value is bound untyped.
        /// </summary>
        private static string AddKeyParameter(NpgsqlCommand command, string keyColumn, IReadOnlyDictionary<string, object> values, IDictionary<string, EntityColumn> metadata)
        {
            if (values == null || !values.TryGetValue(keyColumn, out object value) || IsBlank(value)) throw new InvalidOperationException("Primary key value for '" + keyColumn + "' is missing.");
            metadata.TryGetValue(keyColumn, out EntityColumn column);
            return AddParameter(command, value, column);
        }

        /// <summary>
        /// The parameter name comes from the current parameter count (p0, p1, ...), so names stay
        /// unique within a command. Placeholders must therefore be built in the same order as their
        /// positions in the SQL. The type comes from the column's SQL type where the mapper knows
        /// it.
        /// </summary>
        private static string AddParameter(NpgsqlCommand command, object rawValue, EntityColumn column)
        {
            string name = "p" + command.Parameters.Count.ToString(CultureInfo.InvariantCulture);
            object value = ConvertParameterValue(rawValue, column);
            NpgsqlDbType? dbType = PostgresTypeMapper.DbTypeFor(column?.SqlDataType);
            NpgsqlParameter parameter;
            if (value == DBNull.Value)
            {
                // A NULL with no known type is sent as Unknown so PostgreSQL infers the type from
                // the statement.
                parameter = dbType.HasValue ? new NpgsqlParameter(name, dbType.Value) { Value = DBNull.Value } : new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = DBNull.Value };
            }
            else if (dbType.HasValue)
            {
                parameter = new NpgsqlParameter(name, dbType.Value) { Value = value };
            }
            else
            {
                // Unknown and domain types are sent as text.
                parameter = new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = Convert.ToString(value, CultureInfo.InvariantCulture) };
            }
            command.Parameters.Add(parameter);
            return "@" + name;
        }

        /// <summary>
        /// Converts an edited value to the CLR type expected by the column's base SQL type. JSON
        /// tokens are unwrapped first; null and empty strings become DBNull, whatever the column
        /// type, so "" in a text column writes NULL. Without column metadata the value passes
        /// through unchanged. Format, overflow and cast failures become an
        /// InvalidOperationException naming the value, column and type.
        /// </summary>
        internal static object ConvertParameterValue(object rawValue, EntityColumn column)
        {
            object value = UnwrapJson(rawValue);
            if (value == null || value == DBNull.Value) return DBNull.Value;
            if (column == null) return value;
            string baseType = PostgresTypeMapper.BaseType(column.SqlDataType);
            string text = value as string;
            if (text != null && text.Length == 0) return DBNull.Value;
            try
            {
                switch (baseType)
                {
                    case "smallint": return text != null ? short.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToInt16(value, CultureInfo.InvariantCulture);
                    case "int": return text != null ? int.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    case "oid":
                    case "bigint": return text != null ? long.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    case "numeric":
                    case "money": return text != null ? decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    case "real": return text != null ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    case "float": return text != null ? double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case "boolean": return ParseBoolean(value, text);
                    // date keeps only the date part, so any time of day in the value is dropped.
                    case "date": { DateTime parsed = ParseDateTime(value, text); return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Unspecified); }
                    // timestamp without time zone keeps the wall-clock value and marks it
                    // Unspecified.
                    case "timestamp without time zone": return DateTime.SpecifyKind(ParseDateTime(value, text), DateTimeKind.Unspecified);
                    // timestamp with time zone reads the value as local time and converts it to
                    // UTC before binding.
                    case "timestamp with time zone": { DateTime parsed = DateTime.SpecifyKind(ParseDateTime(value, text), DateTimeKind.Local); return parsed.ToUniversalTime(); }
                    case "time": return ParseTime(value, text);
                    case "uuid": return value is Guid ? value : Guid.Parse(text ?? Convert.ToString(value, CultureInfo.InvariantCulture));
                    // bytea accepts only byte arrays; any other value is sent as NULL.
                    case "bytea": return value is byte[] ? value : DBNull.Value;
                    // Other types are sent as text: a string as given, anything else through
                    // SqlValueFormatter.
                    default: return text ?? SqlValueFormatter.ToText(value);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                throw new InvalidOperationException("The value '" + (text ?? Convert.ToString(value, CultureInfo.InvariantCulture)) + "' is not valid for column '" + column.ColumnName + "' (" + column.SqlDataType + ").", ex);
            }
        }

        /// <summary>
        /// Tries each form in turn: a real bool, a non-string number (true when not zero), "true"
        /// or "false", numeric text (so "0" is false and "2.5" is true), then yes/on/t/y and
        /// no/off/f/n after trimming and lower-casing. Anything else throws FormatException, which
        /// ConvertParameterValue reports against the column.
        /// </summary>
        private static bool ParseBoolean(object value, string text)
        {
            if (value is bool) return (bool)value;
            if (text == null) return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0d;
            bool parsed;
            if (bool.TryParse(text, out parsed)) return parsed;
            double numeric;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out numeric)) return numeric != 0d;
            switch (text.Trim().ToLowerInvariant())
            {
                case "yes":
                case "on":
                case "t":
                case "y": return true;
                case "off":
                case "no":
                case "f":
                case "n": return false;
                default: throw new FormatException("'" + text + "' is not a boolean.");
            }
        }

        /// <summary>
        /// A non-string, non-DateTime value is read as an OLE Automation date serial, whose
        /// fraction is the time of day, so .5 is noon.
        /// </summary>
        private static DateTime ParseDateTime(object value, string text)
        {
            if (value is DateTime) return (DateTime)value;
            if (text == null) return DateTime.FromOADate(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            DateTime result;
            // The current culture is tried first so locale formats such as day-first dates keep
            // their meaning (ISO text reads the same in either culture), then the invariant
            // culture, and a number last is read as a serial.
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out result) ||
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result)) return result;
            double numeric;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out numeric)) return DateTime.FromOADate(numeric);
            throw new FormatException("'" + text + "' is not a date.");
        }

        /// <summary>
        /// Numbers are read as fractions of a day: a double 0.25 gives 06:00. Text is tried as a
        /// TimeSpan, then as a day fraction, then as a date/time whose time of day is used.
        /// </summary>
        private static TimeSpan ParseTime(object value, string text)
        {
            if (value is TimeSpan) return (TimeSpan)value;
            if (value is DateTime) return ((DateTime)value).TimeOfDay;
            if (text == null) return TimeSpan.FromDays(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            TimeSpan parsed;
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out parsed)) return parsed;
            double numeric;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out numeric)) return TimeSpan.FromDays(numeric);
            DateTime culture;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out culture)) return culture.TimeOfDay;
            throw new FormatException("'" + text + "' is not a time.");
        }

        /// <summary>
        /// Every column is typed object and keeps the reader's column name, so values stay in their
        /// normalised CLR form.
        /// </summary>
        private static async Task<DataTable> ReadDataTableAsync(NpgsqlCommand command, CancellationToken ct)
        {
            var table = new DataTable();
            using (NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct))
            {
                for (int index = 0; index < reader.FieldCount; index++) table.Columns.Add(reader.GetName(index), typeof(object));
                while (await reader.ReadAsync(ct))
                {
                    DataRow row = table.NewRow();
                    for (int index = 0; index < reader.FieldCount; index++)
                    {
                        if (reader.IsDBNull(index)) { row[index] = DBNull.Value; continue; }
                        object value;
                        // Values that have no matching CLR type, or overflow it, fall back to the
                        // provider-specific value's text or the raw text.
                        try { value = reader.GetValue(index); }
                        catch (InvalidCastException)
                        {
                            value = reader.GetProviderSpecificValue(index)?.ToString();
                        }
                        catch (OverflowException)
                        {
                            value = reader.GetString(index);
                        }
                        row[index] = NormalizeReadValue(value);
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }

        /// <summary>
        /// UTC DateTime and DateTimeOffset values are turned into local DateTime. Common scalar
        /// types pass through unchanged. Arrays become brace-wrapped invariant text, for example an
        /// int[] of 1 and 2 gives "{1,2}". Anything else becomes invariant text.
        /// </summary>
        private static object NormalizeReadValue(object value)
        {
            if (value is DateTime)
            {
                DateTime parsed = (DateTime)value;
                return parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
            }
            if (value is DateTimeOffset) return ((DateTimeOffset)value).LocalDateTime;
            if (value is string || value is bool || value is byte[] || value is Guid || value is TimeSpan ||
                value is short || value is int || value is long || value is decimal || value is float || value is double) return value;
            Array array = value as Array;
            if (array != null)
            {
                IEnumerable<string> parts = array.Cast<object>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture));
                return "{" + string.Join(",", parts) + "}";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Types the mapper marks as read-as-text are cast to text and aliased back to the column
        /// name. A name not found in the metadata is selected as is.
        /// </summary>
        private static string SelectExpression(string columnName, IList<EntityColumn> columns)
        {
            EntityColumn column = columns.FirstOrDefault(item => string.Equals(item.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
            return column != null && PostgresTypeMapper.ReadAsText(column.SqlDataType) ? Q(columnName) + "::text AS " + Q(columnName) : Q(columnName);
        }

        /// <summary>
        /// Each predicate is validated and wrapped in parentheses before the two are ANDed. An OR
        /// inside one cannot widen the other: "a = 1 OR b = 2" and "c = 3" give WHERE (a = 1 OR b =
        /// 2) AND (c = 3).
        /// </summary>
        private void AppendWhere(StringBuilder sql, EntityInfo entity, string extraFilter)
        {
            var criteria = new List<string>();
            if (!string.IsNullOrWhiteSpace(entity.FilterPredicate))
            {
                SqlReadGuard.ValidatePredicate(entity.FilterPredicate);
                criteria.Add("(" + entity.FilterPredicate + ")");
            }
            if (!string.IsNullOrWhiteSpace(extraFilter))
            {
                SqlReadGuard.ValidatePredicate(extraFilter);
                criteria.Add("(" + extraFilter + ")");
            }
            if (criteria.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", criteria));
        }

        /// <summary>
        /// Has the same Id and Label columns as a search result, so callers can treat an empty
        /// lookup like any other.
        /// </summary>
        private static DataTable CreateLookupTable()
        {
            return new DataTable { Columns = { { "Id", typeof(object) }, { "Label", typeof(object) } } };
        }

        /// <summary>
        /// Applied rows use Operation, Id, KeyDisplay and Code; error rows add Message. Every
        /// object[] added elsewhere must follow this column order.
        /// </summary>
        private static SubmitResult CreateSubmitResult()
        {
            var applied = new DataTable();
            applied.Columns.Add("Operation", typeof(string));
            applied.Columns.Add("Id", typeof(object));
            applied.Columns.Add("KeyDisplay", typeof(string));
            applied.Columns.Add("Code", typeof(string));

            var errors = new DataTable();
            errors.Columns.Add("Operation", typeof(string));
            errors.Columns.Add("Id", typeof(object));
            errors.Columns.Add("KeyDisplay", typeof(string));
            errors.Columns.Add("Code", typeof(string));
            errors.Columns.Add("Message", typeof(string));

            return new SubmitResult { Applied = applied, Errors = errors, Messages = new List<string>() };
        }

        /// <summary>
        /// Maps the single-letter change codes to SQL verbs for results and errors. An unknown code
        /// is shown as is, and null becomes "UNKNOWN".
        /// </summary>
        private static string OperationLabel(string operation)
        {
            switch (operation)
            {
                case "I": return "INSERT";
                case "U": return "UPDATE";
                case "D": return "DELETE";
                default: return operation ?? "UNKNOWN";
            }
        }

        /// <summary>
        /// Compares key text ordinally, so "A" and "a" count as different keys here. Rows whose key
        /// text is blank are skipped, and key columns missing from the table read as null.
        /// </summary>
        private static void ThrowIfDuplicatePrimaryKeys(EntityInfo entity, DataTable table, PrimaryKeyDefinition key)
        {
            if (key == null || !key.IsDefined) return;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow row in table.Rows)
            {
                string value = key.CreateRowKey(column => table.Columns.Contains(column) ? row[column] : null);
                if (string.IsNullOrWhiteSpace(value)) continue;
                if (!seen.Add(value))
                {
                    throw new InvalidOperationException("The table \"" + entity.SchemaName + "\".\"" + entity.TableName +
                        "\" contains duplicate values for the configured ID column(s). Choose columns that uniquely identify each row in Configure Table.");
                }
            }
        }

        /// <summary>
        /// True if any key column is filled by the server. For example, a key (id, tenant) where id
        /// is an identity column counts as server-generated.
        /// </summary>
        private static bool HasServerGeneratedKey(PrimaryKeyDefinition key, IDictionary<string, EntityColumn> metadata)
        {
            return key.Columns.Any(column => metadata.TryGetValue(column, out EntityColumn value) && (value.IsIdentity || value.IsComputed || value.HasServerDefault));
        }

        private static bool HasAllKeyValues(PrimaryKeyDefinition key, IReadOnlyDictionary<string, object> values)
        {
            return key.Columns.All(column => values != null && values.TryGetValue(column, out object value) && !IsBlank(value));
        }

        /// <summary>
        /// Equal only when both keys are complete and their normalised signatures match. Any
        /// failure, such as a missing part, returns false, so such an update is handled as
        /// key-changing.
        /// </summary>
        private static bool KeyValuesEqual(PrimaryKeyDefinition key, IReadOnlyDictionary<string, object> left, IReadOnlyDictionary<string, object> right, IDictionary<string, EntityColumn> metadata)
        {
            try { return string.Equals(BuildKeySignature(key, left, true, metadata), BuildKeySignature(key, right, true, metadata), StringComparison.Ordinal); }
            catch { return false; }
        }

        /// <summary>
        /// The signature is the JSON of (column, normalised text) pairs in key order. A key id with
        /// value 42 gives [{"Key":"id","Value":"42"}]. With requireValues on, a missing or blank
        /// part throws; with it off, the part becomes an empty string.
        /// </summary>
        private static string BuildKeySignature(PrimaryKeyDefinition key, IReadOnlyDictionary<string, object> values, bool requireValues, IDictionary<string, EntityColumn> metadata)
        {
            var parts = new List<KeyValuePair<string, string>>();
            foreach (string column in key.Columns)
            {
                object raw;
                if (values == null || !values.TryGetValue(column, out raw))
                {
                    if (requireValues) throw new InvalidOperationException("Primary key value for '" + column + "' is missing.");
                    raw = null;
                }
                EntityColumn metadataColumn = null;
                if (metadata != null) metadata.TryGetValue(column, out metadataColumn);
                string text = NormalizeKeyText(UnwrapJson(raw), metadataColumn);
                if (requireValues && string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Primary key value for '" + column + "' is missing.");
                parts.Add(new KeyValuePair<string, string>(column, text ?? string.Empty));
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(parts);
        }

        /// <summary>
        /// Produces a comparable form of a key value. Whitespace is trimmed. Numeric columns drop
        /// trailing zeros and leading zeros, so "1.50" becomes "1.5" and "007" becomes "7". GUID
        /// values and uuid text take the lower-case hyphenated form.
        /// </summary>
        private static string NormalizeKeyText(object value, EntityColumn column)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is Guid) return ((Guid)value).ToString("D");
            string text = value is string ? (string)value : SqlValueFormatter.ToText(value);
            if (text == null) return null;
            text = text.Trim();
            decimal decimalValue;
            if (column != null && SqlTypeClassifier.IsNumeric(column.SqlDataType) && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimalValue))
                return decimalValue.ToString("0.############################", CultureInfo.InvariantCulture);
            Guid guid;
            if (column != null && string.Equals(column.SqlDataType, "uuid", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(text, out guid))
                return guid.ToString("D");
            return text;
        }

        /// <summary>
        /// Falls back to the current key values when no original values were recorded, for example
        /// on rows that never had a stored key.
        /// </summary>
        private static IReadOnlyDictionary<string, object> OriginalKeyValues(ChangeRow row)
        {
            return row.OriginalPrimaryKeyValues != null && row.OriginalPrimaryKeyValues.Count > 0 ? row.OriginalPrimaryKeyValues : row.CurrentPrimaryKeyValues;
        }

        /// <summary>
        /// With no changed-column list, the whole payload is used. Otherwise only the changed
        /// columns are kept, plus any key column whose normalised value moved. For example, with
        /// ChangedColumns {qty} and id moved from 5 to 6, id is added back.
        /// </summary>
        private static Dictionary<string, object> ReadUpdatePayload(ChangeRow row, PrimaryKeyDefinition key, IDictionary<string, EntityColumn> metadata)
        {
            Dictionary<string, object> payload = ReadPayload(row);
            if (row.ChangedColumns == null || row.ChangedColumns.Count == 0) return payload;
            var filtered = payload.Where(pair => row.ChangedColumns.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            foreach (string keyColumn in key.Columns)
                if (!filtered.ContainsKey(keyColumn) && payload.TryGetValue(keyColumn, out object value))
                {
                    object original = null; object current = null;
                    row.OriginalPrimaryKeyValues?.TryGetValue(keyColumn, out original);
                    row.CurrentPrimaryKeyValues?.TryGetValue(keyColumn, out current);
                    EntityColumn column = null; if (metadata != null) metadata.TryGetValue(keyColumn, out column);
                    if (!string.Equals(NormalizeKeyText(UnwrapJson(original), column), NormalizeKeyText(UnwrapJson(current), column), StringComparison.Ordinal)) filtered[keyColumn] = value;
                }
            return filtered;
        }

        private static Dictionary<string, object> ReadPayload(ChangeRow row)
        {
            // Json.NET returns primitives for scalar values and tokens for nested values, and
            // UnwrapJson handles both later. Missing or "null" JSON gives an empty payload. Keys
            // are matched case-insensitively.
            try { return new Dictionary<string, object>(Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(row.Json ?? "{}") ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase); }
            catch (Newtonsoft.Json.JsonException ex) { throw new InvalidOperationException("The pending row contains invalid change data: " + ex.Message); }
        }

        /// <summary>
        /// A JValue yields its underlying value. Objects and arrays become compact JSON text.
        /// Anything that is not a JSON token is returned unchanged.
        /// </summary>
        private static object UnwrapJson(object value)
        {
            var token = value as Newtonsoft.Json.Linq.JValue;
            if (token != null) return token.Value;
            var jToken = value as Newtonsoft.Json.Linq.JToken;
            return jToken != null ? jToken.ToString(Newtonsoft.Json.Formatting.None) : value;
        }

        /// <summary>
        /// Blank means null, DBNull or a whitespace-only string after unwrapping. Values such as 0
        /// or false are not blank.
        /// </summary>
        private static bool IsBlank(object value)
        { object raw = UnwrapJson(value); string text = raw as string; return raw == null || raw == DBNull.Value || (text != null && text.Trim().Length == 0); }

        /// <summary>
        /// Yields consecutive slices: 1,200 items with size 500 give 500, 500 and 200.
        /// </summary>
        private static IEnumerable<List<T>> Chunk<T>(IList<T> items, int size)
        {
            for (int offset = 0; offset < items.Count; offset += size) yield return items.Skip(offset).Take(size).ToList();
        }

        /// <summary>
        /// Without saved configuration, a default is returned that carries only the schema, table
        /// and a display name equal to the table name.
        /// </summary>
        private TableConfiguration GetTableConfig(string schema, string table)
            => _session.GetTableConfig(schema, table) ?? new TableConfiguration { Schema = schema, TableName = table, DisplayName = table };

        /// <summary>
        /// Copy of the configuration with the RowVersion mapping removed. Used on every inspection
        /// path so a saved <c>RowVersionColumn</c> is never honoured for optimistic concurrency.
        /// </summary>
        private static TableConfiguration ConfigWithoutRowVersion(TableConfiguration source)
        {
            // A null source yields an empty configuration. Columns and Lookups are assigned by
            // reference, so the copy shares those dictionaries with the session's configuration.
            source = source ?? new TableConfiguration();
            return new TableConfiguration
            {
                Schema = source.Schema, TableName = source.TableName, DisplayName = source.DisplayName,
                Enabled = source.Enabled, InitialReviewCompleted = source.InitialReviewCompleted,
                PrimaryKeyColumn = source.PrimaryKeyColumn, BusinessKeyColumn = source.BusinessKeyColumn,
                RowVersionColumn = null, CreatedAtColumn = source.CreatedAtColumn,
                UpdatedAtColumn = source.UpdatedAtColumn, CreatedByColumn = source.CreatedByColumn,
                UpdatedByColumn = source.UpdatedByColumn, DefaultOrderBy = source.DefaultOrderBy, FilterPredicate = source.FilterPredicate,
                Columns = source.Columns ?? new Dictionary<string, ColumnConfiguration>(StringComparer.OrdinalIgnoreCase),
                Lookups = source.Lookups ?? new Dictionary<string, LookupConfiguration>(StringComparer.OrdinalIgnoreCase),
                ValidationRules = source.ValidationRules ?? new List<ValidationRule>()
            };
        }

        /// <summary>
        /// Overwrites the entity's key fields with the detection result. This is how inspection
        /// calls update the caller's EntityInfo.
        /// </summary>
        private static void ApplyDetectionToEntity(EntityInfo entity, TableSetupDetectionResult detection)
        {
            if (entity == null || detection == null) return;
            entity.PrimaryKeyColumn = detection.PrimaryKey.ToConfigString();
            entity.BusinessKeyColumn = detection.BusinessKeyColumn;
            entity.RowVersionColumn = null;
        }

        /// <summary>
        /// A connection that is not open is disposed before the exception is thrown, so it is not
        /// left unreleased.
        /// </summary>
        private async Task<NpgsqlConnection> OpenConnectionAsync()
        {
            NpgsqlConnection connection = await _openConnection();
            if (connection == null) throw new InvalidOperationException("The PostgreSQL connection factory returned no connection.");
            if (connection.State != ConnectionState.Open)
            {
                connection.Dispose();
                throw new InvalidOperationException("The PostgreSQL connection factory returned a closed connection.");
            }
            return connection;
        }

        /// <summary>
        /// Both the schema and table names are quoted through the dialect, so they are never
        /// inlined raw into SQL.
        /// </summary>
        private static string QualifiedTable(EntityInfo entity) => PostgresSqlDialect.QuoteQualifiedTable(entity.SchemaName, entity.TableName);
        private static string Q(string identifier) => PostgresSqlDialect.QuoteIdentifier(identifier);

        /// <summary>
        /// For PostgreSQL errors, the message text and detail are joined, and the constraint name
        /// is appended when the text does not already contain it. Every result is passed through
        /// Redact with the session secret before it reaches logs or users.
        /// </summary>
        internal string SafeMessage(Exception exception)
        {
            string text;
            var postgres = exception as PostgresException;
            if (postgres != null)
            {
                text = postgres.MessageText +
                    (string.IsNullOrWhiteSpace(postgres.Detail) ? string.Empty : " " + postgres.Detail);
                // Name the constraint when the message does not already mention it.
                if (!string.IsNullOrWhiteSpace(postgres.ConstraintName) && text.IndexOf(postgres.ConstraintName, StringComparison.Ordinal) < 0)
                    text += " (constraint " + postgres.ConstraintName + ")";
            }
            else
            {
                text = exception?.Message ?? "Unknown PostgreSQL error.";
            }
            return PostgresSqlDialect.Redact(text, _session.Secret());
        }

        /// <summary>
        /// Carries the inspected columns and detection together, so both come from the same read.
        /// </summary>
        private sealed class TableInspection
        {
            public List<EntityColumn> Columns { get; set; }
            public TableSetupDetectionResult Detection { get; set; }
        }

        /// <summary>
        /// Holds either a value to bind or a fixed SQL expression for an audit column;
        /// BindAssignment prefers the expression when it is set.
        /// </summary>
        private sealed class SqlAssignment
        {
            public EntityColumn Column { get; set; }
            public object Value { get; set; }
            /// <summary>When non-null, a fixed SQL expression is inlined instead of a bound parameter.</summary>
            public string Expression { get; set; }
        }

        /// <summary>Carries which row failed so the submit log gives a precise, user-actionable error.</summary>
        private sealed class RowFailureException : Exception
        {
            /// <summary>
            /// The message is copied from the inner exception. ApplyChangesAsync uses
            /// InnerException to get the database text for the failing row.
            /// </summary>
            public RowFailureException(string operation, ChangeRow row, Exception inner) : base(inner.Message, inner)
            {
                Operation = operation;
                Row = row;
            }

            public string Operation { get; }

            public ChangeRow Row { get; }
        }
    }
}
