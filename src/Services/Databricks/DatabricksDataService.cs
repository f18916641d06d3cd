/*
 * Lists, inspects, reads and writes Databricks Unity Catalog tables over ODBC, naming every table
 * as catalog.schema.table from the catalog held in the shared app state. Inspection combines
 * DESCRIBE TABLE JSON, SHOW CREATE TABLE flags and informational key constraints with saved table
 * configuration and setup detection, then writes the detected key onto the EntityInfo that later
 * calls read. Submitting pending change rows first checks target keys and confirms that updated or
 * deleted rows still exist. It then runs key changes, inserts, in-place updates and deletes in
 * that order, each phase trying multi-row literal statements before falling back to parameterized
 * per-row commands. Each operation opens and disposes its own connection from the injected
 * factory, while the generated-column cache persists across calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElroRia.Models;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Databricks SQL adapter for Unity Catalog tables.  Objects are always
    /// fully qualified with the selected catalog.
    /// </summary>
    public sealed class DatabricksDataService : IDataService, IDisposable
    {
        /// <summary>
        /// Shared application state. It supplies the selected catalog (Database), the server name
        /// used in config lookups and cache keys, and the password that SafeMessage removes from
        /// error text. It is read on every call, so a catalog change takes effect on the next
        /// operation.
        /// </summary>
        private readonly AppState _state;
        /// <summary>
        /// Factory for one connection per operation. OpenConnectionAsync rejects a null or not-open
        /// result, and the caller that receives the connection disposes it.
        /// </summary>
        private readonly Func<Task<OdbcConnection>> _openConnection;
        private readonly ILog _log;
        private readonly ConfigService _configService;
        /// <summary>
        /// Turns columns, the inferred key and saved configuration into a key choice, role mappings
        /// and warnings; one instance serves every inspection.
        /// </summary>
        private readonly TableSetupDetector _tableSetupDetector = new TableSetupDetector();
        /// <summary>
        /// Guards only the dictionary reads and writes. The SHOW CREATE TABLE query runs outside
        /// the lock, so two concurrent inspections of one table may both query, and the later write
        /// wins.
        /// </summary>
        private readonly object _generatedColumnCacheLock = new object();
        /// <summary>
        /// Keyed by the newline-joined string from BuildGeneratedColumnCacheKey, compared
        /// ordinally. A stored value may be null, meaning the DDL was fetched but could not be
        /// parsed. That outcome stays cached for the life of this service.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyDictionary<string, DatabricksShowCreateColumnClassification>> _generatedColumnCache =
            new Dictionary<string, IReadOnlyDictionary<string, DatabricksShowCreateColumnClassification>>(StringComparer.Ordinal);

        // Upper bound on parameter markers in a single key-existence probe.
        private const int MaxKeyProbeParameters = 200;

        // Row caps for a single batched INSERT or MERGE statement.
        private const int DefaultMaxInsertBatchRows = 10000;
        private const int DefaultMaxMergeBatchRows = 2000;

        // A batched statement whose SQL text is longer than this is not sent;
        // its rows go through the per-row path instead.
        private const int DefaultMaxBatchSqlTextLength = 4_000_000;

        // Number of rows checked by one anti-join existence probe; larger sets
        // are split into several probes.
        private const int AntiJoinKeyProbeRows = 10_000;

        // How many rows may fail as part of a batch but succeed on their own
        // before batching is given up for the rest of the phase.
        private const int MaxShapeFailuresBeforeFloorOnly = 2;

        /// <summary>
        /// Reported both when a per-row UPDATE or DELETE affects zero rows and when the pre-submit
        /// existence check finds an original key gone.
        /// </summary>
        internal const string ConcurrencyConflictMessage =
            "No row matched the original primary key. Another user may have changed or deleted it; refresh and try again.";
        /// <summary>
        /// Starts every conversion error this class raises for a rejected cell value, followed by
        /// the column name and the offending text.
        /// </summary>
        internal const string InvalidValuePrefix = "Invalid value: ";

        /// <summary>
        /// All four dependencies are required and checked here, so a missing one fails at
        /// construction rather than at the first query.
        /// </summary>
        public DatabricksDataService(
            AppState state,
            Func<Task<OdbcConnection>> openConnection,
            ILog log,
            ConfigService configService)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _openConnection = openConnection ?? throw new ArgumentNullException(nameof(openConnection));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }

        /// <summary>
        /// Lists the catalog's MANAGED and EXTERNAL tables in schema, then table, order, leaving
        /// out views and information_schema. EntityId is a running number given only to tables that
        /// pass the visibility check. Ids therefore stay stable only while the table list and the
        /// visibility settings are unchanged. GetLookupsAsync repeats this listing to resolve an
        /// id.
        /// </summary>
        public async Task<List<EntityInfo>> GetEntitiesAsync(CancellationToken ct = default(CancellationToken))
        {
            EnsureUnityCatalog();
            var result = new List<EntityInfo>();
            // The restriction decision combines the shared setting with whether the current user
            // may configure shared settings; EntityVisibility makes the final call.
            bool restrictToEnabledTables = EntityVisibility.ShouldRestrictToEnabledTables(
                _configService.GetSettings().UsersSeeOnlyEnabledTables,
                _state?.CanConfigureSharedConfiguration ?? false);

            using (var connection = await OpenConnectionAsync())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT table_schema, table_name FROM " + InformationSchemaTable("tables") +
                                      " WHERE table_catalog = ? AND table_schema <> 'information_schema'" +
                                      " AND table_type IN ('MANAGED', 'EXTERNAL') ORDER BY table_schema, table_name";
                // The single ? marker binds the selected catalog, so only that catalog's tables
                // are returned.
                AddParameter(command, _state.Database, null);
                using (var reader = await command.ExecuteReaderAsync(ct))
                {
                    int entityId = 1;
                    while (await reader.ReadAsync(ct))
                    {
                        var schema = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
                        var table = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
                        // GetTableConfig falls back to a fresh configuration when none is saved,
                        // so config is never null here. HasTableConfig is passed separately so the
                        // visibility rule can tell a saved table from a defaulted one.
                        var config = GetTableConfig(schema, table);
                        if (!EntityVisibility.IsVisibleToUser(
                            restrictToEnabledTables,
                            _configService.HasTableConfig(_state.SqlServer, _state.Database, schema, table),
                            config.Enabled))
                        {
                            continue;
                        }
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
                            RowVersionColumn = null
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Inspects the table and, as a side effect, writes the detected primary key and business
        /// key onto the passed entity and clears its row-version column. Key validation, lookup
        /// search and pending-change validation all read entity.PrimaryKeyColumn after calling
        /// this.
        /// </summary>
        public async Task<List<EntityColumn>> GetEntityColumnsAsync(
            EntityInfo entity,
            CancellationToken ct = default(CancellationToken))
        {
            var inspection = await InspectTableAsync(entity, ct);
            ApplyDetectionToEntity(entity, inspection.Detection);
            return inspection.Columns;
        }

        /// <summary>
        /// Runs the same inspection and entity update as GetEntityColumnsAsync, but returns the
        /// detection result, with row-version mappings and warnings already removed.
        /// </summary>
        public async Task<TableSetupDetectionResult> DetectTableSetupAsync(
            EntityInfo entity,
            CancellationToken ct = default(CancellationToken))
        {
            var inspection = await InspectTableAsync(entity, ct);
            ApplyDetectionToEntity(entity, inspection.Detection);
            return inspection.Detection;
        }

        /// <summary>
        /// Checks a user-chosen key in three steps. Every column must exist in the inspected
        /// metadata (case-insensitive), no row may hold NULL in any chosen column, and no value
        /// combination may repeat. Each database probe uses LIMIT 1, so any non-null scalar means
        /// failure. Example: key (A,B) first runs SELECT 1 … WHERE quoted A IS NULL OR quoted B IS
        /// NULL LIMIT 1, then GROUP BY A, B HAVING COUNT(*) &gt; 1 LIMIT 1.
        /// </summary>
        public async Task<CandidateKeyValidationResult> ValidatePrimaryKeyCandidateAsync(
            EntityInfo entity,
            IEnumerable<string> selectedColumns,
            CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            var key = PrimaryKeyDefinition.FromColumns(selectedColumns);
            if (!key.IsDefined)
                return CandidateKeyValidationResult.Invalid("Please select at least one primary key column.");

            // This inspection also replaces entity.PrimaryKeyColumn with the detected key; the
            // checks below use only the selected columns.
            var columns = await GetEntityColumnsAsync(entity, ct);
            var known = new HashSet<string>(columns.Select(column => column.ColumnName), StringComparer.OrdinalIgnoreCase);
            var unknownColumn = key.Columns.FirstOrDefault(column => !known.Contains(column));
            if (unknownColumn != null)
                return CandidateKeyValidationResult.Invalid("The selected primary key column '" + unknownColumn + "' does not exist.");

            using (var connection = await OpenConnectionAsync())
            {
                using (var nullCommand = connection.CreateCommand())
                {
                    nullCommand.CommandText = "SELECT 1 FROM " + QualifiedTable(entity) + " WHERE " +
                        string.Join(" OR ", key.Columns.Select(column => Q(column) + " IS NULL")) + " LIMIT 1";
                    if (await nullCommand.ExecuteScalarAsync(ct) != null)
                        return CandidateKeyValidationResult.Invalid("The selected primary key columns contain empty values in at least one row. Please choose column(s) that are filled in for every row.");
                }

                using (var duplicateCommand = connection.CreateCommand())
                {
                    var groupBy = string.Join(", ", key.Columns.Select(Q));
                    duplicateCommand.CommandText = "SELECT 1 FROM " + QualifiedTable(entity) + " GROUP BY " + groupBy + " HAVING COUNT(*) > 1 LIMIT 1";
                    if (await duplicateCommand.ExecuteScalarAsync(ct) != null)
                        return CandidateKeyValidationResult.Invalid("The selected primary key columns do not uniquely identify each row. Please choose different column(s).");
                }
            }
            return CandidateKeyValidationResult.Valid();
        }

        /// <summary>
        /// Reads column metadata, generated-column flags and the informational primary key of a
        /// Unity Catalog table, then applies the saved configuration and setup detection.
        /// </summary>
        private async Task<TableInspection> InspectTableAsync(EntityInfo entity, CancellationToken ct)
        {
            // All metadata queries share one connection, which is released before configuration
            // merging and detection; those steps need no database access.
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            EnsureUnityCatalog();

            DatabricksDescribeTableMetadata describe;
            PrimaryKeyDefinition inferredKey;
            TableConfiguration config;
            List<EntityColumn> columns;
            TableSetupDetectionResult detection;

            using (var connection = await OpenConnectionAsync())
            {
                describe = await DescribeTableAsync(connection, entity, ct);
                // DESCRIBE output lacks identity and generated markers, so flags parsed from SHOW
                // CREATE TABLE are merged into the described columns before columns are built. The
                // flag map is null when that query failed or its output could not be parsed.
                DatabricksGeneratedColumnMerge.Apply(
                    describe,
                    await GetGeneratedColumnFlagsAsync(connection, entity, describe, ct));
                // The informational key constraint is only a suggestion passed to detection. A
                // failure yields an empty key, not an exception.
                inferredKey = await GetDatabasePrimaryKeyAsync(connection, entity, ct);
            }

            // Row-version handling is removed from the saved configuration here. It is removed
            // from the detection again below by dropping RowVersion mappings and any warning
            // mentioning rowversion, so no row-version column reaches callers.
            config = ConfigWithoutRowVersion(GetTableConfig(entity.SchemaName, entity.TableName));
            columns = BuildColumns(entity, describe, config);
            detection = _tableSetupDetector.Detect(columns, inferredKey, config);
            var visibleDetection = new TableSetupDetectionResult(
                detection.PrimaryKey,
                detection.Mappings.Where(mapping => mapping.Role != TableColumnRole.RowVersion),
                detection.Warnings.Where(warning => warning.IndexOf("rowversion", StringComparison.OrdinalIgnoreCase) < 0));

            // A column is platform-managed when the server cannot edit it (identity, generated,
            // complex or binary), when it is identity or computed, or when detection marks it
            // system-managed. Only columns that are not platform-managed honour the saved
            // IsEditable, which defaults to editable. Server-managed columns are never required.
            // DisplayOrder falls back to the zero-based ordinal, so the third described column
            // gets 2.
            foreach (var column in columns)
            {
                ColumnConfiguration columnConfig = null;
                config.Columns?.TryGetValue(column.ColumnName, out columnConfig);
                bool serverManaged = column.IsIdentity || column.IsComputed;
                bool platformManaged = !column.ServerEditable || serverManaged || visibleDetection.IsSystemManagedColumn(column.ColumnName);
                column.IsEditable = !platformManaged && (columnConfig?.IsEditable ?? true);
                column.IsVisible = columnConfig?.IsVisible ?? true;
                column.IsRequired = column.IsRequired && !serverManaged;
                column.DisplayOrder = columnConfig?.DisplayOrder ?? column.OrdinalPosition - 1;
                column.HelpText = columnConfig?.HelpText;
            }

            return new TableInspection { Columns = columns, Detection = visibleDetection };
        }

        /// <summary>
        /// Runs DESCRIBE TABLE EXTENDED … AS JSON, which returns the whole metadata document as one
        /// scalar. An empty result and any parser exception both become InvalidOperationException,
        /// with the parser's message appended to the warehouse hint.
        /// </summary>
        private async Task<DatabricksDescribeTableMetadata> DescribeTableAsync(
            OdbcConnection connection,
            EntityInfo entity,
            CancellationToken ct)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DESCRIBE TABLE EXTENDED " + QualifiedTable(entity) + " AS JSON";
                var jsonMetadata = Convert.ToString(
                    await command.ExecuteScalarAsync(ct),
                    CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(jsonMetadata))
                    throw new InvalidOperationException("Databricks returned no DESCRIBE TABLE JSON metadata.");

                try
                {
                    return DatabricksDescribeTableJsonParser.Parse(jsonMetadata);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        "Could not read Databricks table metadata. The SQL warehouse must support DESCRIBE TABLE ... AS JSON (DBSQL 16.2 or newer): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Databricks exposes IDENTITY and GENERATED ALWAYS AS in SHOW CREATE TABLE, but not in
        /// DESCRIBE output.  Cache by table identity and column signature so an unchanged table
        /// is inspected once per add-in session, while a schema change creates a new cache key.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, DatabricksShowCreateColumnClassification>> GetGeneratedColumnFlagsAsync(
            OdbcConnection connection,
            EntityInfo entity,
            DatabricksDescribeTableMetadata describe,
            CancellationToken ct)
        {
            // The key includes the described column names. Adding, dropping or renaming a column
            // therefore creates a fresh entry, while earlier entries stay in the dictionary.
            var cacheKey = BuildGeneratedColumnCacheKey(entity, describe);
            lock (_generatedColumnCacheLock)
            {
                IReadOnlyDictionary<string, DatabricksShowCreateColumnClassification> cached;
                if (_generatedColumnCache.TryGetValue(cacheKey, out cached))
                    return cached;
            }

            string ddl;
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SHOW CREATE TABLE " + QualifiedTable(entity);
                    ddl = Convert.ToString(
                        await command.ExecuteScalarAsync(ct),
                        CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                // A failed SHOW CREATE TABLE is logged and returns null without caching, so the
                // next inspection queries again.
                _log.Status(
                    "Databricks identity and generated column metadata was unavailable for '" +
                    entity.SchemaName + "." + entity.TableName + "'; those columns may appear editable: " +
                    SafeMessage(ex));
                return null;
            }

            var parsed = DatabricksShowCreateTableParser.Parse(ddl);
            // Output that cannot be parsed is logged, but unlike a query failure it is still
            // cached below as null.
            if (!parsed.IsSuccess)
            {
                _log.Status(
                    "Databricks SHOW CREATE TABLE output for '" + entity.SchemaName + "." + entity.TableName +
                    "' could not be read; identity and generated columns may appear editable: " + parsed.Message);
            }

            var result = parsed.IsSuccess ? parsed.Columns : null;
            lock (_generatedColumnCacheLock)
            {
                _generatedColumnCache[cacheKey] = result;
            }
            return result;
        }

        /// <summary>
        /// Joins server, catalog, schema, table and the described column names, in order, with
        /// newlines, using empty strings for nulls. Example: columns id and name in sales.orders
        /// give the server, the catalog, sales, orders, id and name on separate lines. Column types
        /// are not part of the key, so a type change alone reuses the cached flags.
        /// </summary>
        private string BuildGeneratedColumnCacheKey(EntityInfo entity, DatabricksDescribeTableMetadata describe)
        {
            var signature = describe?.Columns == null
                ? string.Empty
                : string.Join("\n", describe.Columns.Select(column => column?.Name ?? string.Empty));
            return string.Join("\n", _state.SqlServer ?? string.Empty,
                _state.Database ?? string.Empty,
                entity.SchemaName ?? string.Empty,
                entity.TableName ?? string.Empty,
                signature);
        }

        /// <summary>
        /// Databricks can expose informational primary-key metadata, but it is not enforced.
        /// Treat it as a suggestion.
        /// </summary>
        private async Task<PrimaryKeyDefinition> GetDatabasePrimaryKeyAsync(
            OdbcConnection connection,
            EntityInfo entity,
            CancellationToken ct)
        {
            // Joins table_constraints to key_column_usage on catalog, schema and name of the
            // constraint, and orders by ordinal_position, so a composite key comes back in
            // declared order. Three markers bind catalog, schema and table, in that order. Any
            // failure is logged and yields PrimaryKeyDefinition.Empty.
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT k.column_name FROM " + InformationSchemaTable("table_constraints") + " tc" +
                                          " JOIN " + InformationSchemaTable("key_column_usage") + " k" +
                                          " ON tc.constraint_catalog = k.constraint_catalog AND tc.constraint_schema = k.constraint_schema AND tc.constraint_name = k.constraint_name" +
                                          " WHERE tc.table_catalog = ? AND tc.table_schema = ? AND tc.table_name = ? AND tc.constraint_type = 'PRIMARY KEY' ORDER BY k.ordinal_position";
                    AddParameter(command, _state.Database, null);
                    AddParameter(command, entity.SchemaName, null);
                    AddParameter(command, entity.TableName, null);
                    var keyColumns = new List<string>();
                    using (var reader = await command.ExecuteReaderAsync(ct))
                    {
                        while (await reader.ReadAsync(ct))
                            keyColumns.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
                    }
                    return PrimaryKeyDefinition.FromColumns(keyColumns);
                }
            }
            catch (Exception ex)
            {
                _log.Status("Databricks primary-key metadata was unavailable; using saved configuration or column heuristics: " + SafeMessage(ex));
                return PrimaryKeyDefinition.Empty;
            }
        }

        /// <summary>
        /// Builds one EntityColumn per described column, in described order, with OrdinalPosition
        /// counting from 1. The editability reason follows a fixed precedence: identity, then
        /// generated, then complex, then binary, so an identity column of a complex type reports
        /// the identity reason. A column is required only when it is non-nullable, has no default,
        /// and is neither identity nor generated.
        /// </summary>
        private static List<EntityColumn> BuildColumns(EntityInfo entity, DatabricksDescribeTableMetadata describe, TableConfiguration config)
        {
            var columns = new List<EntityColumn>();
            int ordinal = 1;
            foreach (var source in describe.Columns)
            {
                var type = PreserveDatabricksType(source);
                bool complex = IsComplexType(type);
                bool binary = string.Equals(BaseType(type), "binary", StringComparison.OrdinalIgnoreCase);
                bool serverEditable = !source.IsIdentity && !source.IsGenerated && !complex && !binary;
                string reason = source.IsIdentity
                    ? "Identity columns are generated by Databricks and cannot be edited."
                    : source.IsGenerated
                        ? "Generated columns are computed by Databricks and cannot be edited."
                        : complex
                            ? "Complex Databricks values are displayed read-only in this version."
                            : binary
                                ? "Binary Databricks values are displayed read-only in this version."
                                : null;
                int? precision = null;
                int? scale = null;
                // Precision and scale come only from the exact form decimal(p,s) with no spaces.
                // decimal(18,6) gives 18 and 6, while plain decimal leaves both null.
                var decimalMatch = System.Text.RegularExpressions.Regex.Match(type ?? string.Empty, @"^decimal\((\d+),(\d+)\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (decimalMatch.Success)
                {
                    precision = int.Parse(decimalMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    scale = int.Parse(decimalMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                int? maxLength = null;
                // char(n) and varchar(n) give a maximum length; string and every other type leave
                // it null.
                var stringMatch = System.Text.RegularExpressions.Regex.Match(type ?? string.Empty, @"^(?:var)?char\((\d+)\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (stringMatch.Success)
                    maxLength = int.Parse(stringMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                columns.Add(new EntityColumn
                {
                    EntityId = entity.EntityId,
                    ColumnName = source.Name,
                    DataType = MapClrType(type),
                    SqlDataType = type,
                    NumericPrecision = precision,
                    NumericScale = scale,
                    MaxLength = maxLength,
                    OrdinalPosition = ordinal++,
                    IsIdentity = source.IsIdentity,
                    IsComputed = source.IsGenerated,
                    HasServerDefault = source.HasDefault,
                    ServerEditable = serverEditable,
                    EditabilityReason = reason,
                    IsRequired = !source.IsNullable && !source.HasDefault && !source.IsIdentity && !source.IsGenerated
                });
            }
            return columns;
        }

        /// <summary>
        /// Preserves Databricks distinctions that DESCRIBE/type parsing cannot show.
        /// JSON returns the older `timestamp` name for TIMESTAMP_LTZ, so the raw
        /// declaration is the source of truth.  This also keeps DECIMAL precision;
        /// do not collapse DECIMAL(18,6) to DECIMAL.
        /// </summary>
        private static string PreserveDatabricksType(DatabricksDescribeColumnMetadata source)
        {
            // Example: a raw declaration of timestamp becomes timestamp_ltz even when the parsed
            // DataType says timestamp, so the type switches that know only timestamp_ltz and
            // timestamp_ntz still treat it as a date. Other types use the parsed DataType when
            // present, otherwise the raw name, trimmed and lowercased.
            var raw = (source.RawTypeName ?? string.Empty).Trim().ToLowerInvariant();
            if (raw == "timestamp" || raw == "timestamp_ltz")
                return "timestamp_ltz";
            if (raw == "timestamp_ntz")
                return "timestamp_ntz";
            return (source.DataType ?? raw).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Maps the base type, stripped of parameters by BaseType, to a CLR type name;
        /// decimal(18,6) maps to Decimal. Every unlisted type, including string, array, map, struct
        /// and interval, maps to String, which SearchLookupAsync uses to pick a label column.
        /// </summary>
        private static string MapClrType(string sqlType)
        {
            var type = BaseType(sqlType);
            switch (type)
            {
                case "tinyint": return "SByte";
                case "smallint": return "Int16";
                case "integer": case "int": return "Int32";
                case "bigint": case "long": return "Int64";
                case "decimal": case "numeric": return "Decimal";
                case "float": return "Single";
                case "double": return "Double";
                case "boolean": case "bool": return "Boolean";
                case "date": case "timestamp_ltz": case "timestamp_ntz": return "DateTime";
                case "binary": return "Byte[]";
                default: return "String";
            }
        }

        /// <summary>
        /// Resolves the entity id by listing entities again; an id that no longer matches gives an
        /// empty list. Lookups missing a source column, target schema, target table, key column or
        /// display column are skipped without notice. DisplayColumnName reuses the source column
        /// name, and SqlReadGuard builds the display expression from the one or two display columns
        /// and the separator.
        /// </summary>
        public async Task<List<LookupMap>> GetLookupsAsync(int entityId, CancellationToken ct = default(CancellationToken))
        {
            var entity = (await GetEntitiesAsync(ct)).FirstOrDefault(item => item.EntityId == entityId);
            if (entity == null) return new List<LookupMap>();
            var config = GetTableConfig(entity.SchemaName, entity.TableName);
            var result = new List<LookupMap>();
            foreach (var lookup in (config.Lookups ?? new Dictionary<string, LookupConfiguration>()).Values)
            {
                if (lookup == null || string.IsNullOrWhiteSpace(lookup.SourceColumn) || string.IsNullOrWhiteSpace(lookup.TargetSchema) ||
                    string.IsNullOrWhiteSpace(lookup.TargetTable) || string.IsNullOrWhiteSpace(lookup.TargetKeyColumn) || string.IsNullOrWhiteSpace(lookup.DisplayColumn))
                    continue;
                result.Add(new LookupMap
                {
                    ColumnName = lookup.SourceColumn,
                    TargetSchema = lookup.TargetSchema,
                    TargetTable = lookup.TargetTable,
                    TargetKeyColumnName = lookup.TargetKeyColumn,
                    DisplayExpression = SqlReadGuard.BuildDisplayExpression(lookup.DisplayColumn, lookup.SecondDisplayColumn, lookup.Separator, true),
                    DisplayColumnName = lookup.SourceColumn,
                    FilterPredicate = lookup.FilterPredicate
                });
            }
            return result;
        }

        /// <summary>
        /// Counts rows under the entity's saved filter and an optional extra filter. Each filter is
        /// checked by SqlReadGuard, wrapped in parentheses and joined with AND, so an OR inside one
        /// filter cannot widen the other. A null or DBNull scalar counts as 0.
        /// </summary>
        public async Task<long> GetRowCountAsync(
            EntityInfo entity,
            string extraFilter = null,
            CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            var sql = new StringBuilder();
            sql.Append("SELECT count(*) FROM ").Append(QualifiedTable(entity));
            var predicates = new List<string>();
            if (!string.IsNullOrWhiteSpace(entity.FilterPredicate))
            {
                SqlReadGuard.ValidatePredicate(entity.FilterPredicate);
                predicates.Add("(" + entity.FilterPredicate + ")");
            }
            if (!string.IsNullOrWhiteSpace(extraFilter))
            {
                SqlReadGuard.ValidatePredicate(extraFilter);
                predicates.Add("(" + extraFilter + ")");
            }
            if (predicates.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", predicates));
            using (var connection = await OpenConnectionAsync())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql.ToString();
                object value = await command.ExecuteScalarAsync(ct);
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Selects the visible columns plus every key column, applies the filters as
        /// GetRowCountAsync does, and orders by the validated default order. The whole result is
        /// read into an all-object DataTable.
        /// </summary>
        public async Task<DataTable> LoadEntityAsync(
            EntityInfo entity,
            List<EntityColumn> columns,
            string extraFilter = null,
            CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            columns = columns ?? await GetEntityColumnsAsync(entity, ct);
            var selected = columns.Where(column => column.IsVisible).Select(column => column.ColumnName).ToList();
            var primaryKey = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
            // Key columns are inserted at the front in reverse, so they end up in key order.
            // Example: key (A,B) with visible [C,B]: B is already present, A is inserted, giving
            // [A,C,B]. Key columns are loaded even when hidden, because the duplicate check below
            // reads them.
            foreach (var keyColumn in primaryKey.Columns.Reverse())
            {
                if (!selected.Contains(keyColumn, StringComparer.OrdinalIgnoreCase))
                    selected.Insert(0, keyColumn);
            }
            // With no visible columns and no key, every column is selected; a table with no
            // columns at all is an error.
            if (selected.Count == 0) selected.AddRange(columns.Select(column => column.ColumnName));
            if (selected.Count == 0) throw new InvalidOperationException("The selected Databricks table has no columns.");
            var sql = new StringBuilder();
            sql.Append("SELECT ").Append(string.Join(", ", selected.Select(Q))).Append(" FROM ").Append(QualifiedTable(entity));
            var predicates = new List<string>();
            if (!string.IsNullOrWhiteSpace(entity.FilterPredicate))
            {
                SqlReadGuard.ValidatePredicate(entity.FilterPredicate);
                predicates.Add("(" + entity.FilterPredicate + ")");
            }
            if (!string.IsNullOrWhiteSpace(extraFilter))
            {
                SqlReadGuard.ValidatePredicate(extraFilter);
                predicates.Add("(" + extraFilter + ")");
            }
            if (predicates.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", predicates));

            // BuildValidatedOrderBy checks the saved order against the known columns. An empty
            // result falls back to the first selected column, which is the first key column
            // whenever a key is defined.
            string orderBy = SqlReadGuard.BuildValidatedOrderBy(entity.DefaultOrderBy, columns, true);
            if (!string.IsNullOrWhiteSpace(orderBy))
                sql.Append(" ORDER BY ").Append(orderBy);
            else
                sql.Append(" ORDER BY ").Append(Q(selected[0]));

            using (var connection = await OpenConnectionAsync())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql.ToString();
                var table = await ReadDataTableAsync(command, ct);
                // Databricks keys are unenforced, so the loaded rows are checked for repeated key
                // values before the table is handed back.
                ThrowIfDuplicatePrimaryKeys(entity, table, primaryKey);
                return table;
            }
        }

        /// <summary>
        /// Returns one Id/Label row per target row. top must be positive and is capped at 1000.
        /// Without an explicit key column, the target's detected key is used; a missing or
        /// composite key returns an empty two-column table without querying. Without a display
        /// expression, the label is the business key column, else the first String column, else the
        /// first column, else the key itself.
        /// </summary>
        public async Task<DataTable> SearchLookupAsync(
            string targetSchema,
            string targetTable,
            string q,
            int top = 50,
            string orderBy = "Code ASC",
            string displayExpr = null,
            string targetKeyColumn = null,
            string filterPredicate = null,
            CancellationToken ct = default(CancellationToken))
        {
            if (top <= 0) throw new ArgumentOutOfRangeException(nameof(top));
            top = Math.Min(top, 1000);
            // A temporary entity with no id. GetEntityColumnsAsync fills its PrimaryKeyColumn and
            // BusinessKeyColumn from detection, and the branches below read those.
            var entity = new EntityInfo { SchemaName = targetSchema, TableName = targetTable };
            var columns = await GetEntityColumnsAsync(entity, ct);
            string keyColumn;
            if (!string.IsNullOrWhiteSpace(targetKeyColumn))
                keyColumn = targetKeyColumn;
            else
            {
                var key = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
                if (!key.IsDefined || key.IsComposite) return CreateLookupTable();
                keyColumn = key.SingleColumnOrDefault;
            }

            if (string.IsNullOrWhiteSpace(displayExpr))
            {
                var column = columns.FirstOrDefault(item => string.Equals(item.ColumnName, entity.BusinessKeyColumn, StringComparison.OrdinalIgnoreCase)) ??
                             columns.FirstOrDefault(item => string.Equals(item.DataType, "String", StringComparison.OrdinalIgnoreCase)) ??
                             columns.FirstOrDefault();
                displayExpr = Q(column?.ColumnName ?? keyColumn);
            }

            // The label expression, whether chosen here or supplied, passes the same predicate
            // check as filters before it is spliced into SELECT, WHERE and ORDER BY.
            SqlReadGuard.ValidatePredicate(displayExpr);
            SqlReadGuard.ValidatePredicate(filterPredicate);

            var sql = new StringBuilder();
            sql.Append("SELECT ").Append(Q(keyColumn)).Append(" AS Id, ").Append(displayExpr)
               .Append(" AS Label FROM ").Append(QualifiedTable(entity));
            bool hasSearch = !string.IsNullOrWhiteSpace(q);
            var predicates = new List<string>();
            // The label is cast to STRING and matched case-insensitively with ILIKE. The C#
            // literal writes two backslashes inside the SQL string for the escape character. The
            // search text goes through EscapeLikePattern and is wrapped in %, so "ab" becomes
            // "%ab%" and matches anywhere in the label.
            if (hasSearch)
                predicates.Add("CAST(" + displayExpr + " AS STRING) ILIKE ? ESCAPE '\\\\'");
            if (!string.IsNullOrWhiteSpace(filterPredicate))
                predicates.Add("(" + filterPredicate + ")");
            if (predicates.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", predicates));
            sql.Append(" ORDER BY ").Append(displayExpr)
               .Append(" LIMIT ").Append(top.ToString(CultureInfo.InvariantCulture));

            using (var connection = await OpenConnectionAsync())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql.ToString();
                if (hasSearch) AddParameter(command, "%" + DatabricksSqlDialect.EscapeLikePattern(q) + "%", null);
                return await ReadDataTableAsync(command, ct);
            }
        }

        /// <summary>
        /// Public entry point that validates without preloaded columns, so table metadata is read
        /// only if the checks below need it.
        /// </summary>
        public Task ValidatePendingChangesAsync(
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            CancellationToken ct = default(CancellationToken))
        {
            return ValidatePendingChangesAsync(entity, rows, null, ct);
        }

        private async Task ValidatePendingChangesAsync(
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            List<EntityColumn> columns,
            CancellationToken ct)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (rows == null || rows.Count == 0) return;
            DiffEngine.ThrowIfWritingRoundedNumbers(rows);

            // First pass, cheap: with a defined key and no inserts or key-changing updates, there
            // is nothing to check, and metadata is never read. When no key is configured yet,
            // metadata is read anyway, because that inspection may detect a key and store it on
            // the entity. The key is parsed again below for that reason.
            var preliminaryKey = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
            bool hasInsertOrKeyChange = preliminaryKey.IsDefined && rows.Any(row =>
                row.Operation == "I" || (row.Operation == "U" && !KeyValuesEqual(preliminaryKey, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues)));
            if (preliminaryKey.IsDefined && !hasInsertOrKeyChange) return;

            columns = columns ?? await GetEntityColumnsAsync(entity, ct);
            var metadata = columns.ToDictionary(column => column.ColumnName, StringComparer.OrdinalIgnoreCase);
            var key = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
            if (!key.IsDefined) throw new InvalidOperationException("Configure one or more ID columns before submitting changes.");

            var candidates = new List<DiffEngine.ChangeRow>();
            // Candidates are inserts whose key the client supplies (no identity or generated key
            // column) and updates whose key changes. Each must land on a key that no other pending
            // row and no existing row uses.
            candidates.AddRange(rows.Where(row => row.Operation == "I" && !HasServerGeneratedKey(key, metadata)));
            candidates.AddRange(rows.Where(row => row.Operation == "U" && !KeyValuesEqual(key, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues)));

            // Signatures compare case-insensitively, so keys differing only in letter case count
            // as the same target. A blank or missing key value throws here.
            var seenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                var signature = BuildKeySignature(key, candidate.CurrentPrimaryKeyValues, requireValues: true);
                if (!seenTargets.Add(signature))
                    throw new InvalidOperationException("Two pending rows target the same primary key (" + candidate.KeyDisplay + ")." );
            }

            if (candidates.Count == 0) return;
            // Keeps each probe within MaxKeyProbeParameters markers. A three-column key gives 200
            // / 3 = 66 rows (198 markers) per probe; a single-column key gives 200 rows.
            int tier1ChunkSize = Math.Max(1, MaxKeyProbeParameters / Math.Max(1, key.Columns.Count));
            using (var connection = await OpenConnectionAsync())
            {
                // An empty table cannot contain any target key, so all probes are skipped.
                using (var emptyCheckCommand = connection.CreateCommand())
                {
                    emptyCheckCommand.CommandText =
                        "SELECT 1 FROM " + QualifiedTable(entity) + " LIMIT 1";
                    if (await emptyCheckCommand.ExecuteScalarAsync(ct) == null)
                        return;
                }
                foreach (var chunk in DatabricksBatchPlanner.ChunkByCount(candidates, tier1ChunkSize))
                {
                    bool anyConflict;
                    try
                    {
                        // useCurrentKeyValues switches the probe to the target keys built by
                        // TargetKeyValues instead of the original keys.
                        anyConflict = await CountExistingKeysAsync(
                            connection, entity, chunk, key, metadata, ct, useCurrentKeyValues: true
                        ) != 0;
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        _log.Status("Databricks batched duplicate-key check was rejected; falling back to per-row checks: " + SafeMessage(ex));
                        anyConflict = true;
                    }

                    if (!anyConflict)
                        continue;

                    // Per-row path; only entered on a hit (or an unknown
                    // result) so the batched path above stays one round-trip
                    // per chunk.
                    foreach (var candidate in chunk)
                    {
                        using (var own = connection.CreateCommand())
                        {
                            own.CommandText = "SELECT 1 FROM " + QualifiedTable(entity) + " WHERE " +
                                BuildKeyPredicate(own, key, TargetKeyValues(candidate, key), metadata) + " LIMIT 1";
                            if (await own.ExecuteScalarAsync(ct) != null)
                                throw new InvalidOperationException("A row already exists with the target primary key (" + candidate.KeyDisplay + "). Refresh and try again.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inspects the table again on every submit, so editability and audit detection reflect the
        /// live schema. It then validates, splits rows by operation and runs the phases on one
        /// connection. An update whose original and current keys compare unequal, or cannot be
        /// compared because a value is missing, counts as a key change. A phase returning false
        /// ends the submit; earlier phases stay committed and the result describes the failure.
        /// </summary>
        public async Task<SubmitResult> ApplyChangesAsync(
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            bool debug,
            CancellationToken ct = default(CancellationToken))
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            rows = rows ?? new List<DiffEngine.ChangeRow>();
            var result = CreateSubmitResult();
            // An empty submit returns an empty result without connecting or inspecting.
            if (rows.Count == 0) return result;

            var inspection = await InspectTableAsync(entity, ct);
            ApplyDetectionToEntity(entity, inspection.Detection);
            var columns = inspection.Columns;
            await ValidatePendingChangesAsync(entity, rows, columns, ct);
            var metadata = columns.ToDictionary(column => column.ColumnName, StringComparer.OrdinalIgnoreCase);
            var key = PrimaryKeyDefinition.Parse(entity.PrimaryKeyColumn);
            if (!key.IsDefined) throw new InvalidOperationException("Configure one or more ID columns before submitting changes.");
            var detection = inspection.Detection;

            var keyUpdates = rows.Where(row => row.Operation == "U" && !KeyValuesEqual(key, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues)).ToList();
            var inserts = rows.Where(row => row.Operation == "I").ToList();
            var updates = rows.Where(row => row.Operation == "U" && KeyValuesEqual(key, row.OriginalPrimaryKeyValues, row.CurrentPrimaryKeyValues)).ToList();
            var deletes = rows.Where(row => row.Operation == "D").ToList();

            using (var connection = await OpenConnectionAsync())
            {
                // Key changes, in-place updates and deletes all need their original row. If any is
                // gone, the submit stops here, before any statement writes.
                var existingRows = keyUpdates.Concat(updates).Concat(deletes).ToList();
                if (!await EnsureTargetRowsExistAsync(connection, entity, existingRows, key, metadata, result, ct))
                    return result;

                // Phases run in a fixed order: key changes, inserts, in-place
                // updates, then deletes. If a batch is too large or the
                // warehouse rejects it, its rows fall back to the per-row
                // command builders.
                if (!await ExecuteBatchedPhaseAsync(
                        connection, entity, keyUpdates, "key-change update", "UPDATE", DefaultMaxMergeBatchRows,
                        chunk => BuildUpdateMergeBatch(entity, chunk, columns, key, metadata, detection),
                        (cmd, row) => BuildUpdateCommand(cmd, entity, row, columns, metadata, key, detection),
                        result, debug, ct))
                    return result;

                if (!await ExecuteBatchedPhaseAsync(
                        connection, entity, inserts, "insert", "INSERT", DefaultMaxInsertBatchRows,
                        chunk => BuildInsertBatch(entity, chunk, columns, detection),
                        (cmd, row) => BuildInsertCommand(cmd, entity, row, columns, metadata, detection),
                        result, debug, ct))
                    return result;

                if (!await ExecuteBatchedPhaseAsync(
                        connection, entity, updates, "update", "UPDATE", DefaultMaxMergeBatchRows,
                        chunk => BuildUpdateMergeBatch(entity, chunk, columns, key, metadata, detection),
                        (cmd, row) => BuildUpdateCommand(cmd, entity, row, columns, metadata, key, detection),
                        result, debug, ct))
                    return result;

                // The delete phase's outcome is already recorded in result, which is returned
                // either way.
                await ExecuteBatchedPhaseAsync(
                    connection, entity, deletes, "delete", "DELETE", DefaultMaxMergeBatchRows,
                    chunk => BuildDeleteMergeBatch(entity, chunk, key, metadata),
                    (cmd, row) => BuildDeleteCommand(cmd, entity, row, metadata, key),
                    result, debug, ct);
            }
            return result;
        }

        /// <summary>
        /// Probes original keys in three tiers. First an anti-join over up to AntiJoinKeyProbeRows
        /// rows; then parameterized counts of up to 200 markers; then single-row probes, only for
        /// chunks whose count falls short. Example: 25,000 rows give anti-join chunks of 10,000,
        /// 10,000 and 5,000. A probe error other than cancellation drops to the next tier. Any
        /// error that escapes, cancellation included, fails the check with a CHECK error row.
        /// </summary>
        private async Task<bool> EnsureTargetRowsExistAsync(
            OdbcConnection connection,
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            PrimaryKeyDefinition key,
            IDictionary<string, EntityColumn> metadata,
            SubmitResult result,
            CancellationToken ct)
        {
            if (rows == null || rows.Count == 0) return true;
            var missing = new List<DiffEngine.ChangeRow>();
            int chunkSize = Math.Max(1, MaxKeyProbeParameters / Math.Max(1, key.Columns.Count));

            try
            {
                foreach (var wideChunk in DatabricksBatchPlanner.ChunkByCount(rows, AntiJoinKeyProbeRows))
                {
                    List<DiffEngine.ChangeRow> wideMissing = null;
                    try
                    {
                        wideMissing = await FindMissingKeysViaAntiJoinAsync(connection, entity, wideChunk, key, metadata, ct);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        _log.Status("Databricks anti-join existence check was rejected; falling back to the proven parameterized check: " + SafeMessage(ex));
                        wideMissing = null;
                    }

                    // When the anti-join reports every row of a multi-row
                    // chunk as missing, the result is not trusted and the
                    // parameterized count is used instead.
                    if (wideMissing != null && wideChunk.Count > 1 && wideMissing.Count == wideChunk.Count)
                    {
                        wideMissing = null;
                    }

                    if (wideMissing != null)
                    {
                        missing.AddRange(wideMissing);
                        continue;
                    }

                    // Parameterized tier: chunks of 200 divided by the key-column count, e.g. 100
                    // rows for a two-column key.
                    for (int offset = 0; offset < wideChunk.Count; offset += chunkSize)
                    {
                        var chunk = wideChunk.Skip(offset).Take(chunkSize).ToList();
                        int existingCount;
                        try
                        {
                            existingCount = await CountExistingKeysAsync(connection, entity, chunk, key, metadata, ct);
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            _log.Status("Databricks batched key check was rejected; falling back to per-row checks: " + SafeMessage(ex));
                            existingCount = -1;
                        }

                        // Every key in the chunk exists, so no per-row probe is needed. The -1
                        // from a rejected count never matches and forces per-row probes.
                        if (existingCount == chunk.Count)
                            continue;

                        foreach (var row in chunk)
                        {
                            if (!await KeyExistsAsync(connection, entity, row, key, metadata, ct))
                                missing.Add(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = SafeMessage(ex);
                result.FailedPhase = "concurrency check";
                result.Messages.Add("Databricks concurrency check failed: " + message);
                result.Errors.Rows.Add("CHECK", string.Empty, string.Empty, string.Empty, message);
                return false;
            }

            if (missing.Count == 0) return true;
            foreach (var row in missing)
            {
                // Key-changing updates are reported as UPDATE, since they also start from an
                // existing row.
                var operation = row.Operation == "D" ? "DELETE" : "UPDATE";
                result.Errors.Rows.Add(operation, row.KeyDisplay, row.KeyDisplay, row.Code, ConcurrencyConflictMessage);
            }
            result.FailedPhase = "concurrency check";
            result.Messages.Add("Databricks concurrency check failed: " + missing.Count + " row(s) no longer exist. No changes were committed.");
            return false;
        }

        /// <summary>
        /// Finds, in one statement, which rows' original keys are not present
        /// in the table and returns those rows.
        /// </summary>
        private async Task<List<DiffEngine.ChangeRow>> FindMissingKeysViaAntiJoinAsync(
            OdbcConnection connection,
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            PrimaryKeyDefinition key,
            IDictionary<string, EntityColumn> metadata,
            CancellationToken ct)
        {
            using (var command = connection.CreateCommand())
            {
                // Each row's original key values are converted to typed values in key-column
                // order. A missing or blank value throws, and the caller treats that like a
                // rejected anti-join.
                var labelResolvedRows = rows.Select(row =>
                {
                    var values = OriginalKeyValues(row);
                    return (IReadOnlyList<object>)key.Columns.Select(col =>
                    {
                        if (values == null || !values.TryGetValue(col, out var raw) || raw == null || raw == DBNull.Value ||
                            string.IsNullOrWhiteSpace(Convert.ToString(UnwrapJson(raw), CultureInfo.InvariantCulture)))
                            throw new InvalidOperationException("Primary key value for '" + col + "' is missing.");
                        metadata.TryGetValue(col, out var column);
                        return ConvertParameterValue(raw, column);
                    }).ToList();
                }).ToList();

                command.CommandText = DatabricksSqlDialect.BuildMissingKeyIndexesSql(
                    QualifiedTable(entity), key.Columns, labelResolvedRows);
                var missing = new List<DiffEngine.ChangeRow>();
                using (var reader = await command.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct))
                    {
                        // Each result row is the zero-based position of a row whose key was not
                        // found, and it indexes back into rows.
                        int index = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                        missing.Add(rows[index]);
                    }
                }
                return missing;
            }
        }

        /// <summary>
        /// Batched existence count: one SELECT per chunk instead of one
        /// probe per row. The caller falls back to the per-row loop when the
        /// count does not match.
        /// </summary>
        private async Task<int> CountExistingKeysAsync(
            OdbcConnection connection,
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            PrimaryKeyDefinition key,
            IDictionary<string, EntityColumn> metadata,
            CancellationToken ct,
            // Checks that a changed row still exists use the original key;
            // duplicate checks for inserts and key changes use the target key.
            bool useCurrentKeyValues = false)
        {
            using (var command = connection.CreateCommand())
            {
                // The SQL is built for rows.Count key tuples. Parameters are appended row by row,
                // and within a row key column by key column, and this must match the marker order
                // the dialect emits. A null scalar counts as 0.
                command.CommandText = DatabricksSqlDialect.BuildKeyExistenceCountSql(QualifiedTable(entity), key.Columns, rows.Count);
                foreach (var row in rows) AddKeyParameters(command, key, useCurrentKeyValues ? TargetKeyValues(row, key) : OriginalKeyValues(row), metadata);
                var value = await command.ExecuteScalarAsync(ct);
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Existence check for one row using the row's ORIGINAL primary key. A
        /// planned UPDATE must find the live row it will change; using the original
        /// key (not the current, possibly edited, key) is what lets a single probe
        /// accept an in-place update and reject a row that no longer exists.
        /// </summary>
        private async Task<bool> KeyExistsAsync(
            OdbcConnection connection,
            EntityInfo entity,
            DiffEngine.ChangeRow row,
            PrimaryKeyDefinition key,
            IDictionary<string, EntityColumn> metadata,
            CancellationToken ct)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT 1 FROM " + QualifiedTable(entity) + " WHERE " + BuildKeyPredicate(command, key, OriginalKeyValues(row), metadata) + " LIMIT 1";
                return await command.ExecuteScalarAsync(ct) != null;
            }
        }

        /// <summary>
        /// Runs rows one statement at a time and stops at the first failure. The builder fills the
        /// parameters and returns the SQL text. For UPDATE and DELETE, zero affected rows raises
        /// the concurrency message; INSERT counts are not checked. On failure it records the error
        /// row, the phase and a message. IsPartiallyCommitted is set when any row in this result
        /// was applied, including rows from earlier phases or batches.
        /// </summary>
        private async Task<bool> ExecutePhaseAsync(
            OdbcConnection connection,
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            string phase,
            string operation,
            Func<OdbcCommand, DiffEngine.ChangeRow, string> buildCommand,
            SubmitResult result,
            bool debug,
            CancellationToken ct)
        {
            foreach (var row in rows)
            {
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = buildCommand(command, row);
                        // In debug mode only the first statement of the whole submit is captured,
                        // because later calls see a non-empty message list.
                        if (debug && result.Messages.Count == 0) result.Messages.Add(command.CommandText);
                        int affected = await command.ExecuteNonQueryAsync(ct);
                        if ((operation == "UPDATE" || operation == "DELETE") && affected == 0)
                            throw new InvalidOperationException(ConcurrencyConflictMessage);
                    }
                    result.Applied.Rows.Add(operation, row.KeyDisplay, row.KeyDisplay, row.Code);
                }
                catch (Exception ex)
                {
                    var failure = SafeMessage(ex);
                    result.Errors.Rows.Add(operation, row.KeyDisplay, row.KeyDisplay, row.Code, failure);
                    result.FailedPhase = phase;
                    result.IsPartiallyCommitted = result.Applied.Rows.Count > 0;
                    result.Messages.Add("Databricks " + phase + " failed: " + failure);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies a pending-change phase in multi-row statements, one
        /// round-trip per batch chunk instead of one per row. A rejected
        /// batch is bisected; a part that cannot run as a batch falls back to
        /// per-row execution.
        /// </summary>
        /// <remarks>
        /// Once a few rows have failed as part of a batch but succeeded on
        /// their own, the rest of the phase skips batching and runs one row
        /// at a time.
        /// </remarks>
        private async Task<bool> ExecuteBatchedPhaseAsync(
            OdbcConnection connection,
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            string phase,
            string operation,
            int maxRows,
            Func<IList<DiffEngine.ChangeRow>, string> buildBatchCommandText,
            Func<OdbcCommand, DiffEngine.ChangeRow, string> buildSingleRowCommandText,
            SubmitResult result,
            bool debug,
            CancellationToken ct)
        {
            if (rows == null || rows.Count == 0) return true;
            // shapeFailures is shared by every chunk of the phase and captured by both delegates.
            // Once two single rows have succeeded alone after a batch failure, each later batch
            // attempt returns false without running, and the per-row delegate handles the rows.
            int shapeFailures = 0;
            bool circuitBreakerLogged = false;

            foreach (var naturalChunk in DatabricksBatchPlanner.ChunkByCount(rows, maxRows))
            {
                if (!await DatabricksBatchPlanner.ExecuteWithBisectionAsync(
                        naturalChunk,
                        async candidate =>
                        {
                            if (shapeFailures >= MaxShapeFailuresBeforeFloorOnly)
                                return false;

                            return await TryExecuteBatchAsync(
                                connection, candidate, phase, operation,
                                buildBatchCommandText, result, debug, ct);
                        },
                        async candidate =>
                        {
                            var floorSucceeded = await ExecutePhaseAsync(
                                connection, entity, candidate, phase, operation,
                                buildSingleRowCommandText, result, debug, ct);

                            // A single row that failed as part of a batch but
                            // succeeds on its own counts toward the circuit
                            // breaker.
                            if (floorSucceeded && candidate.Count == 1)
                            {
                                shapeFailures++;
                                if (shapeFailures >= MaxShapeFailuresBeforeFloorOnly && !circuitBreakerLogged)
                                {
                                    circuitBreakerLogged = true;
                                    var breakerMessage =
                                        "Databricks " + phase + " batching gave up after " +
                                        shapeFailures + " row(s) failed as a batch but succeeded individually" +
                                        "; falling back to one row at a time for the rest of this phase. " +
                                        "See the CircuitBreaker.BatchFailed lines above in this log for the actual error(s).";
                                    _log.Status(breakerMessage);
                                }
                            }

                            return floorSucceeded;
                        },
                        ct))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Attempts to execute a batch as a single SQL round-trip instead of
        /// one parameterized statement per row.  This is an optimization only;
        /// every caller can fall back to the per-row command builders.
        /// </summary>
        private async Task<bool> TryExecuteBatchAsync(
            OdbcConnection connection,
            IList<DiffEngine.ChangeRow> chunk,
            string phase,
            string operation,
            Func<IList<DiffEngine.ChangeRow>, string> buildBatchCommandText,
            SubmitResult result,
            bool debug,
            CancellationToken ct)
        {
            // A builder exception, such as a row with no writable values or a missing key, returns
            // false. Those rows then reach the per-row builders, which raise the same problem as
            // an error tied to one row.
            string sql;
            try { sql = buildBatchCommandText(chunk); }
            catch (Exception)
            {
                return false;
            }
            if (string.IsNullOrEmpty(sql)) return false;
            // Example: a 2,000-row MERGE whose text exceeds 4,000,000 characters is never sent;
            // returning false hands the rows back to the planner's fallback.
            if (sql.Length > DefaultMaxBatchSqlTextLength) return false;

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    if (debug && result.Messages.Count == 0)
                        result.Messages.Add("[Databricks batch] " + operation + " rows=" + chunk.Count.ToString(CultureInfo.InvariantCulture) + " sqlLength=" + sql.Length.ToString(CultureInfo.InvariantCulture));
                    // Execution errors are discarded here without logging; the rows are retried
                    // through the fallback, which records any error that persists.
                    await command.ExecuteNonQueryAsync(ct);
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Rows are recorded as applied only after the statement returns. The affected count is
            // not read here; EnsureTargetRowsExistAsync checked existence before the phases began.
            foreach (var row in chunk)
                result.Applied.Rows.Add(operation, row.KeyDisplay, row.KeyDisplay, row.Code);
            return true;
        }

        /// <summary>
        /// Builds a parameterized single-row INSERT from the row's JSON payload, in column ordinal
        /// order. It takes only editable columns the payload mentions, then adds detected audit
        /// columns set to current_timestamp() or current_user(). A blank value in a column with a
        /// server default becomes DEFAULT and adds no parameter, so markers and parameters stay
        /// aligned. Example: payload Name "x", Notes "" with Notes defaulted gives VALUES (?,
        /// DEFAULT, …).
        /// </summary>
        private string BuildInsertCommand(
            OdbcCommand command,
            EntityInfo entity,
            DiffEngine.ChangeRow row,
            IList<EntityColumn> columns,
            IDictionary<string, EntityColumn> metadata,
            TableSetupDetectionResult detection)
        {
            var payload = ReadPayload(row);
            var assignments = new List<SqlAssignment>();
            foreach (var column in columns.OrderBy(item => item.OrdinalPosition))
            {
                if (!column.IsEditable) continue;
                object value;
                if (payload.TryGetValue(column.ColumnName, out value))
                    assignments.Add(new SqlAssignment { Column = column, Value = value });
            }
            AddAuditAssignments(assignments, columns, detection, isInsert: true);
            if (assignments.Count == 0) throw new InvalidOperationException("The inserted row does not contain any writable values.");
            var valueExpressions = new List<string>();
            foreach (var assignment in assignments)
            {
                if (assignment.Expression != null)
                {
                    valueExpressions.Add(assignment.Expression);
                    continue;
                }
                bool useDefault = UsesColumnDefault(assignment.Column, assignment.Value);
                if (useDefault) valueExpressions.Add("DEFAULT");
                else
                {
                    valueExpressions.Add("?");
                    AddParameter(command, assignment.Value, assignment.Column);
                }
            }
            return "INSERT INTO " + QualifiedTable(entity) + " (" + string.Join(", ", assignments.Select(item => Q(item.Column.ColumnName))) + ") VALUES (" + string.Join(", ", valueExpressions) + ")";
        }

        /// <summary>
        /// Builds a parameterized single-row UPDATE. It sets only the columns listed as changed (or
        /// the whole payload when none are listed) plus the updated-at and updated-by audit
        /// columns, and matches the row by its original key. SET parameters are added before the
        /// key parameters, matching the order of ? markers in the text. Blank values are bound as
        /// NULL; unlike inserts, they never become DEFAULT.
        /// </summary>
        private string BuildUpdateCommand(
            OdbcCommand command,
            EntityInfo entity,
            DiffEngine.ChangeRow row,
            IList<EntityColumn> columns,
            IDictionary<string, EntityColumn> metadata,
            PrimaryKeyDefinition key,
            TableSetupDetectionResult detection)
        {
            var payload = ReadUpdatePayload(row);
            var assignments = new List<SqlAssignment>();
            foreach (var column in columns.OrderBy(item => item.OrdinalPosition))
            {
                if (!column.IsEditable) continue;
                object value;
                if (payload.TryGetValue(column.ColumnName, out value))
                    assignments.Add(new SqlAssignment { Column = column, Value = value });
            }
            AddAuditAssignments(assignments, columns, detection, isInsert: false);
            if (assignments.Count == 0) throw new InvalidOperationException("The updated row does not contain any writable values.");
            var assignmentsSql = new List<string>();
            foreach (var assignment in assignments)
            {
                if (assignment.Expression != null)
                {
                    assignmentsSql.Add(Q(assignment.Column.ColumnName) + " = " + assignment.Expression);
                    continue;
                }
                assignmentsSql.Add(Q(assignment.Column.ColumnName) + " = ?");
                AddParameter(command, assignment.Value, assignment.Column);
            }
            return "UPDATE " + QualifiedTable(entity) + " SET " + string.Join(", ", assignmentsSql) + " WHERE " + BuildKeyPredicate(command, key, OriginalKeyValues(row), metadata);
        }

        /// <summary>
        /// Deletes by original key only. BuildKeyPredicate binds the key markers as it writes them.
        /// </summary>
        private string BuildDeleteCommand(
            OdbcCommand command,
            EntityInfo entity,
            DiffEngine.ChangeRow row,
            IDictionary<string, EntityColumn> metadata,
            PrimaryKeyDefinition key)
        {
            return "DELETE FROM " + QualifiedTable(entity) + " WHERE " + BuildKeyPredicate(command, key, OriginalKeyValues(row), metadata);
        }

        /// <summary>
        /// Builds a single multi-row INSERT statement for a chunk of inserts,
        /// using the editable-column layout of the first row. Values are
        /// in-lined as literals (escaped through <see cref="DatabricksSqlDialect.FormatLiteral"/>)
        /// instead of parametrised.
        /// </summary>
        private string BuildInsertBatch(
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            IList<EntityColumn> columns,
            TableSetupDetectionResult detection)
        {
            // Only columns present in the first row's payload are written, so every row shares one
            // column list. A later row lacking one of them gets DEFAULT where the column has a
            // server default, and otherwise the literal FormatLiteral produces for DBNull. Columns
            // that only later rows carry are left out of the statement.
            var firstPayload = ReadPayload(rows[0]);
            var assignments = new List<SqlAssignment>();
            foreach (var column in columns.OrderBy(item => item.OrdinalPosition))
            {
                if (!column.IsEditable) continue;
                object value;
                if (firstPayload.TryGetValue(column.ColumnName, out value))
                    assignments.Add(new SqlAssignment { Column = column });
            }
            // Audit expressions are the same for every row, so they are added once to the shared
            // layout.
            AddAuditAssignments(assignments, columns, detection, isInsert: true);
            if (assignments.Count == 0) throw new InvalidOperationException("The inserted row does not contain any writable values.");

            var columnNames = assignments.Select(item => item.Column.ColumnName).ToList();

            // Every cell is a literal; a blank value in a column with a server
            // default becomes the keyword DEFAULT so the table default applies.
            var valuesByRow = new List<IReadOnlyList<string>>(rows.Count);
            foreach (var row in rows)
            {
                var values = ReadPayload(row);
                var rowValues = new List<string>(assignments.Count);
                foreach (var assignment in assignments)
                {
                    if (assignment.Expression != null)
                    {
                        rowValues.Add(assignment.Expression);
                        continue;
                    }

                    object value;
                    values.TryGetValue(assignment.Column.ColumnName, out value);
                    rowValues.Add(UsesColumnDefault(assignment.Column, value)
                        ? "DEFAULT"
                        : DatabricksSqlDialect.FormatLiteral(
                            ConvertParameterValue(value, assignment.Column)));
                }
                valuesByRow.Add(rowValues);
            }

            return DatabricksSqlDialect.BuildMultiRowInsertSql(QualifiedTable(entity), columnNames, valuesByRow);
        }

        /// <summary>
        /// Builds one MERGE for a chunk of updates. Each source row carries the
        /// original key, then a value and a presence flag for every column that
        /// any row in the chunk changes, so a column is only set where that row
        /// changed it.
        /// </summary>
        private string BuildUpdateMergeBatch(
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            IList<EntityColumn> columns,
            PrimaryKeyDefinition key,
            IDictionary<string, EntityColumn> metadata,
            TableSetupDetectionResult detection)
        {
            // Collects, per row, the editable columns it changes, and builds their union across
            // the chunk in first-seen order.
            var valuesTemplatesByRow = new List<List<SqlAssignment>>(rows.Count);
            var unionColumns = new List<EntityColumn>();
            var seenColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                var payload = ReadUpdatePayload(row);
                var assignments = new List<SqlAssignment>();
                foreach (var column in columns.OrderBy(item => item.OrdinalPosition))
                {
                    if (!column.IsEditable) continue;
                    object value;
                    if (!payload.TryGetValue(column.ColumnName, out value)) continue;
                    assignments.Add(new SqlAssignment { Column = column, Value = value });
                    if (seenColumns.Add(column.ColumnName)) unionColumns.Add(column);
                }
                // One row with nothing writable fails the build of the whole chunk.
                // TryExecuteBatchAsync then returns false, and the per-row path reports that row.
                if (assignments.Count == 0) throw new InvalidOperationException("The updated row does not contain any writable values.");
                valuesTemplatesByRow.Add(assignments);
            }

            // Audit columns become SET expressions shared by every matched row.
            // AddAuditAssignments skips audit columns that are already in the union, and only
            // entries carrying an expression go into setSql.
            var unionAssignments = unionColumns.Select(c => new SqlAssignment { Column = c }).ToList();
            AddAuditAssignments(unionAssignments, columns, detection, isInsert: false);
            var setSql = unionAssignments
                .Where(a => a.Expression != null)
                .Select(a => Q(a.Column.ColumnName) + " = " + a.Expression)
                .ToList();
            var columnNames = unionColumns.Select(c => c.ColumnName).ToList();

            var valuesByRow = new List<IReadOnlyList<string>>(rows.Count);
            // Each source row holds the key literals in key order, then a value and a TRUE/FALSE
            // presence flag per union column. Example: row 1 changes A, row 2 changes B, so the
            // union is [A,B]. Row 1 gives key, A value, TRUE, NULL, FALSE; row 2 gives key, NULL,
            // FALSE, B value, TRUE.
            for (int i = 0; i < rows.Count; i++)
            {
                var original = OriginalKeyValues(rows[i]);
                var payloadByName = valuesTemplatesByRow[i].ToDictionary(a => a.Column.ColumnName, StringComparer.OrdinalIgnoreCase);
                var expressions = new List<string>();

                foreach (var keyCol in key.Columns)
                {
                    expressions.Add(FormatKeyLiteral(keyCol, original, metadata));
                }

                foreach (var column in unionColumns)
                {
                    SqlAssignment value;
                    bool present = payloadByName.TryGetValue(column.ColumnName, out value);
                    expressions.Add(present
                        ? DatabricksSqlDialect.FormatLiteral(ConvertParameterValue(value.Value, column))
                        : "NULL");
                    expressions.Add(present ? "TRUE" : "FALSE");
                }
                valuesByRow.Add(expressions);
            }

            return DatabricksSqlDialect.BuildMergeUpdateSql(
                QualifiedTable(entity), key.Columns, columnNames, setSql, valuesByRow);
        }

        /// <summary>
        /// Builds one MERGE that deletes a chunk of rows by their original keys.
        /// </summary>
        private string BuildDeleteMergeBatch(
            EntityInfo entity,
            IList<DiffEngine.ChangeRow> rows,
            PrimaryKeyDefinition key,
            IDictionary<string, EntityColumn> metadata)
        {
            // Each source row holds only the original key literals in key-column order; a missing
            // key value throws through FormatKeyLiteral.
            var valuesByRow = new List<IReadOnlyList<string>>(rows.Count);
            foreach (var row in rows)
            {
                var original = OriginalKeyValues(row);
                var expressions = new List<string>();
                foreach (var keyCol in key.Columns)
                {
                    expressions.Add(FormatKeyLiteral(keyCol, original, metadata));
                }
                valuesByRow.Add(expressions);
            }

            return DatabricksSqlDialect.BuildMergeDeleteSql(QualifiedTable(entity), key.Columns, valuesByRow);
        }

        /// <summary>
        /// A blank value for a column with a server default is written as
        /// DEFAULT so Databricks applies the table default.
        /// </summary>
        private static bool UsesColumnDefault(EntityColumn column, object rawValue)
        {
            // Example: "" or null for a column with a default converts to DBNull and gives true,
            // while "0" gives false. Columns without a default always give false, so a blank there
            // is written as NULL.
            return column != null && column.HasServerDefault && ConvertParameterValue(rawValue, column) == DBNull.Value;
        }

        /// <summary>
        /// Appends SQL-expression assignments for detected audit columns: created-at and created-by
        /// on inserts only, updated-at and updated-by every time, using current_timestamp() and
        /// current_user(). A column is skipped when unnamed, already assigned from the payload,
        /// unknown to the metadata, or identity or computed. Each added name joins the existing
        /// set, so a column detected for two roles is assigned once, by the first role.
        /// </summary>
        private static void AddAuditAssignments(
            IList<SqlAssignment> assignments,
            IEnumerable<EntityColumn> columns,
            TableSetupDetectionResult detection,
            bool isInsert)
        {
            var existing = new HashSet<string>(assignments.Select(item => item.Column.ColumnName), StringComparer.OrdinalIgnoreCase);
            Action<string, string> addAudit = (columnName, expression) =>
            {
                if (string.IsNullOrWhiteSpace(columnName) || existing.Contains(columnName)) return;
                var column = columns.FirstOrDefault(item => string.Equals(item.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
                if (column == null || column.IsIdentity || column.IsComputed) return;
                assignments.Add(new SqlAssignment { Column = column, Expression = expression });
                existing.Add(columnName);
            };

            if (isInsert)
            {
                addAudit(detection.CreatedAtColumn, "current_timestamp()");
                addAudit(detection.CreatedByColumn, "current_user()");
            }
            addAudit(detection.UpdatedAtColumn, "current_timestamp()");
            addAudit(detection.UpdatedByColumn, "current_user()");
        }

        /// <summary>
        /// Narrows the payload to ChangedColumns. With no list, or an empty one, the whole payload
        /// is written.
        /// </summary>
        private static Dictionary<string, object> ReadUpdatePayload(DiffEngine.ChangeRow row)
        {
            var payload = ReadPayload(row);
            if (row.ChangedColumns == null || row.ChangedColumns.Count == 0) return payload;
            return payload
                .Where(pair => row.ChangedColumns.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses the row's JSON into a case-insensitive dictionary. Null JSON becomes an empty
        /// object, and nested objects or arrays stay as JSON tokens for UnwrapJson to flatten. A
        /// parse error becomes InvalidOperationException carrying the parser message.
        /// </summary>
        private static Dictionary<string, object> ReadPayload(DiffEngine.ChangeRow row)
        {
            try
            {
                return new Dictionary<string, object>(
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(row.Json ?? "{}") ?? new Dictionary<string, object>(),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("The pending row contains invalid change data: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one parameter per key column while writing col = ? clauses joined by AND. It must
        /// therefore be called at the point in the text where its markers appear; every caller here
        /// places it last. A missing or blank key value throws.
        /// </summary>
        private static string BuildKeyPredicate(
            OdbcCommand command,
            PrimaryKeyDefinition key,
            IReadOnlyDictionary<string, object> values,
            IDictionary<string, EntityColumn> metadata)
        {
            var predicates = new List<string>();
            foreach (var keyColumn in key.Columns)
            {
                AddKeyParameter(command, keyColumn, values, metadata);
                predicates.Add(Q(keyColumn) + " = ?");
            }
            return string.Join(" AND ", predicates);
        }

        private static void AddKeyParameters(
            OdbcCommand command,
            PrimaryKeyDefinition key,
            IReadOnlyDictionary<string, object> values,
            IDictionary<string, EntityColumn> metadata)
        {
            foreach (var keyColumn in key.Columns)
                AddKeyParameter(command, keyColumn, values, metadata);
        }

        /// <summary>
        /// A key value must be present and non-blank after unwrapping; whitespace counts as blank.
        /// The column's metadata, when found, types the parameter. An unknown key column is passed
        /// through unconverted as NVarChar.
        /// </summary>
        private static void AddKeyParameter(
            OdbcCommand command,
            string keyColumn,
            IReadOnlyDictionary<string, object> values,
            IDictionary<string, EntityColumn> metadata)
        {
            object value;
            if (values == null || !values.TryGetValue(keyColumn, out value) ||
                value == null || value == DBNull.Value ||
                string.IsNullOrWhiteSpace(Convert.ToString(UnwrapJson(value), CultureInfo.InvariantCulture)))
                throw new InvalidOperationException("Primary key value for '" + keyColumn + "' is missing.");
            EntityColumn column;
            metadata.TryGetValue(keyColumn, out column);
            AddParameter(command, value, column);
        }

        /// <summary>
        /// Formats an original (or target, depending on the caller) key value
        /// as a SQL literal for a batched single statement. Key columns are
        /// NULL-guarded the same way <see cref="AddKeyParameters" /> guards
        /// them.
        /// </summary>
        private static string FormatKeyLiteral(
            string keyColumn,
            IReadOnlyDictionary<string, object> values,
            IDictionary<string, EntityColumn> metadata)
        {
            object value;
            if (values == null || !values.TryGetValue(keyColumn, out value) ||
                value == null || value == DBNull.Value ||
                string.IsNullOrWhiteSpace(Convert.ToString(UnwrapJson(value), CultureInfo.InvariantCulture)))
                throw new InvalidOperationException("Primary key value for '" + keyColumn + "' is missing.");
            metadata.TryGetValue(keyColumn, out var column);
            // Converted by the same rules as parameters, then written as a literal by
            // FormatLiteral.
            return DatabricksSqlDialect.FormatLiteral(ConvertParameterValue(value, column));
        }

        /// <summary>
        /// Prefers the key parsed from the JSON RowKey, then the original key values, then the
        /// current values when no originals are recorded, as for inserts. Values taken from RowKey
        /// are strings.
        /// </summary>
        private static IReadOnlyDictionary<string, object> OriginalKeyValues(DiffEngine.ChangeRow row)
        {
            var jsonKeys = KeyValuesFromRowKey(row);
            if (jsonKeys != null) return jsonKeys;
            return row.OriginalPrimaryKeyValues != null && row.OriginalPrimaryKeyValues.Count > 0 ? row.OriginalPrimaryKeyValues : row.CurrentPrimaryKeyValues;
        }

        /// <summary>
        /// Builds the key the row will have after the write. Example: an update with ChangedColumns
        /// [Code] and key (Region, Code) takes Code from the payload, and Region from RowKey or
        /// else from the current values. A null payload value is ignored and the next source is
        /// tried. A key column with no value anywhere is left out, and later key checks report it
        /// as missing.
        /// </summary>
        private static IReadOnlyDictionary<string, object> TargetKeyValues(DiffEngine.ChangeRow row, PrimaryKeyDefinition key)
        {
            var payload = ReadPayload(row);
            var jsonKeys = row.Operation == "U" ? KeyValuesFromRowKey(row) : null;
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Use the payload value for inserts and for changed key columns of
            // updates; otherwise the key from the JSON row identifier, then the
            // current key values.
            foreach (var keyColumn in key.Columns)
            {
                object value;
                if ((row.Operation != "U" || row.ChangedColumns == null || row.ChangedColumns.Contains(keyColumn)) &&
                    payload.TryGetValue(keyColumn, out value) && value != null)
                {
                    result[keyColumn] = value;
                }
                else if (jsonKeys != null && jsonKeys.TryGetValue(keyColumn, out value))
                {
                    result[keyColumn] = value;
                }
                else if (row.CurrentPrimaryKeyValues != null && row.CurrentPrimaryKeyValues.TryGetValue(keyColumn, out value))
                {
                    result[keyColumn] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads RowKey as a JSON list of Key/Value pairs. It is used only for non-inserts with
        /// recorded original values, only when the pair count matches those values, and only when
        /// every pair names one of them. Any mismatch or parse error returns null, and callers fall
        /// back to the key dictionaries.
        /// </summary>
        private static IReadOnlyDictionary<string, object> KeyValuesFromRowKey(DiffEngine.ChangeRow row)
        {
            if (row == null || row.Operation == "I" || string.IsNullOrWhiteSpace(row.RowKey) ||
                row.OriginalPrimaryKeyValues == null || row.OriginalPrimaryKeyValues.Count == 0)
                return null;
            try
            {
                var parsed = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(row.RowKey);
                if (parsed == null || parsed.Count != row.OriginalPrimaryKeyValues.Count) return null;
                var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in parsed)
                {
                    if (string.IsNullOrEmpty(pair.Key) || !row.OriginalPrimaryKeyValues.ContainsKey(pair.Key)) return null;
                    result[pair.Key] = pair.Value;
                }
                return result;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the raw value, turns dates into text, and adds a parameter named p0, p1, … from
        /// the current count; ODBC binds ? markers by position, so add order is what matters.
        /// Precision and scale are copied from metadata only when they fit in a byte.
        /// </summary>
        private static void AddParameter(OdbcCommand command, object rawValue, EntityColumn column)
        {
            object converted = ParameterValue(ConvertParameterValue(rawValue, column), column);
            var odbcType = GetOdbcType(column);
            var parameter = command.Parameters.Add("p" + command.Parameters.Count.ToString(CultureInfo.InvariantCulture), odbcType);
            if (column != null && column.NumericPrecision.HasValue && column.NumericPrecision.Value <= byte.MaxValue)
                parameter.Precision = (byte)column.NumericPrecision.Value;
            if (column != null && column.NumericScale.HasValue && column.NumericScale.Value <= byte.MaxValue)
                parameter.Scale = (byte)column.NumericScale.Value;
            parameter.Value = converted ?? (object)DBNull.Value;
        }

        private static object ParameterValue(object value, EntityColumn column)
        {
            // DateTimeOffset values are converted to UTC first. Example: a time of
            // 12:00:00.1234567 is sent as 12:00:00.123456, dropping the seventh digit; a DATE
            // column gets only yyyy-MM-dd.
            DateTime? dt = value is DateTime ? (DateTime)value : (value is DateTimeOffset ? ((DateTimeOffset)value).UtcDateTime : (DateTime?)null);
            if (!dt.HasValue) return value;
            // Date and time values are sent as text: the date only for DATE
            // columns, microsecond precision otherwise.
            string sqlType = BaseType(column?.SqlDataType);
            return sqlType == "date"
                ? dt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : dt.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shared conversion for parameters and literals. It unwraps JSON tokens, maps null, DBNull
        /// and empty text to DBNull, and passes the value through unchanged when there is no
        /// metadata. Non-text numbers become normalized strings for text-like columns and are read
        /// as OLE Automation date serials for date columns. Text is parsed by base type; unlisted
        /// types keep the text.
        /// </summary>
        private static object ConvertParameterValue(object rawValue, EntityColumn column)
        {
            object value = UnwrapJson(rawValue);
            if (value == null || value == DBNull.Value) return DBNull.Value;
            if (column == null) return value;
            string type = BaseType(column.SqlDataType);

            if (!(value is string text))
            {
                if (!IsNonStringSqlType(type) && IsNumericClrValue(value))
                    return DatabricksSqlDialect.NormalizeNumericToString(value);

                // Excel can send dates as OLE Automation serial numbers.
                return (type == "date" || type == "timestamp_ltz" || type == "timestamp_ntz") && (value is double || value is float || value is decimal || value is long || value is int)
                    ? DateTime.FromOADate(Convert.ToDouble(value, CultureInfo.InvariantCulture))
                    : value;
            }
            if (text.Length == 0) return DBNull.Value;
            switch (type)
            {
                // tinyint is range-checked against sbyte (-128 to 127) and returned as short,
                // which matches the SmallInt parameter type from GetOdbcType; "200" fails with the
                // range message.
                case "tinyint": return checked((short)ParseWholeNumber(text, sbyte.MinValue, sbyte.MaxValue, column));
                case "smallint": return checked((short)ParseWholeNumber(text, short.MinValue, short.MaxValue, column));
                case "integer":
                case "int": return checked((int)ParseWholeNumber(text, int.MinValue, int.MaxValue, column));
                case "bigint":
                case "long": return ParseWholeNumber(text, long.MinValue, long.MaxValue, column);
                case "decimal":
                case "numeric": return ParseExactDecimal(text, column);
                // float and double parse with the invariant culture, so "1,5" is rejected. A bad
                // value throws the framework's FormatException, without InvalidValuePrefix.
                case "float": return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "double": return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "boolean":
                case "bool":
                    // bool.TryParse accepts true or false in any letter case. The fallback also
                    // accepts 1, yes and y, or 0, no and n, after trimming.
                    if (bool.TryParse(text, out bool boolValue)) return boolValue;
                    switch (text.Trim().ToLowerInvariant())
                    {
                        case "1":
                        case "yes": case "y": return true;
                        case "0":
                        case "no": case "n": return false;
                        default: throw new FormatException(InvalidValuePrefix + "column " + column.ColumnName + " needs TRUE or FALSE (1/0 and yes/no also work); got '" + text + "'.");
                    }
                case "date":
                case "timestamp_ltz":
                case "timestamp_ntz":
                    // The user's culture is tried first so locally typed dates such as day-first
                    // formats keep their meaning; ISO text parses the same in either culture.
                    if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var dateValue) ||
                        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateValue))
                        return dateValue; // Databricks literals accept zero to six fractional digits; .NET supports seven.
                    // Databricks treats malformed SQL literals as NULL instead of
                    // failing the statement. Keep the typed value so the statement
                    // fails and the row is reported as an error instead of being
                    // committed with a changed date/timestamp.
                    return text;
                case "binary":
                    // Text that is valid base64 becomes bytes; anything else stays as text.
                    try { return Convert.FromBase64String(text); }
                    catch (FormatException) { return text; }
                default: return text;
            }
        }

        /// <summary>
        /// Parses through decimal, so "12.0" and "1.2E3" are accepted as 12 and 1200, while "12.5"
        /// fails as not whole. The range check uses the caller's bounds; for int those are
        /// -2147483648 to 2147483647.
        /// </summary>
        private static long ParseWholeNumber(string text, long min, long max, EntityColumn column)
        {
            decimal parsed = ParseExactDecimal(text, column);
            if (parsed != decimal.Truncate(parsed)) throw new FormatException(InvalidValuePrefix + "column " + column.ColumnName + " needs a whole number; got " + text + ".");
            if (parsed < min || parsed > max) throw new OverflowException(InvalidValuePrefix + "column " + column.ColumnName + " (" + column.SqlDataType + ") accepts " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + "; got " + text + ".");
            return (long)parsed;
        }

        /// <summary>
        /// Parses with the invariant culture and exponent support; text too large for decimal
        /// becomes an overflow error with a readable message.
        /// </summary>
        private static decimal ParseExactDecimal(string text, EntityColumn column)
        {
            decimal parsed;
            try
            {
                parsed = decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                throw new OverflowException(InvalidValuePrefix + "column " + column.ColumnName + " got " + text + ", which has more digits than ElroRia can write (about 28). Edit this value in Databricks.");
            }

            // Excel rounds numbers to 15 significant digits and shows large
            // ones in scientific notation; reject those so the rounded value
            // is not written.
            if (Math.Abs(parsed) >= 1000000000000000M && text.IndexOfAny(new[] { 'E', 'e' }) >= 0)
            {
                throw new FormatException(
                    InvalidValuePrefix + "column " + column.ColumnName + " got " + text + ", which Excel has rounded to 15 significant digits. " +
                    "Type the full number with a leading apostrophe (for example '1234567890123456789) so every digit is kept.");
            }

            return parsed;
        }

        /// <summary>
        /// Base types whose numeric input stays numeric. For any other base type, such as string or
        /// varchar, ConvertParameterValue first turns a numeric value into a string.
        /// </summary>
        private static bool IsNonStringSqlType(string type)
        {
            switch (type)
            {
                case "tinyint":
                case "integer": case "decimal": case "numeric":
                case "boolean":
                case "smallint":
                case "int":
                case "bigint":
                case "double":
                case "binary":
                case "long":
                case "bool":
                case "date":
                case "float":
                case "timestamp_ltz":
                case "timestamp_ntz":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsNumericClrValue(object value)
        {
            return value is byte || value is short || value is int || value is long ||
                   value is decimal || value is double || value is float;
        }

        /// <summary>Unwraps Newtonsoft.Json.Linq JSON tokens embedded in pending payloads.</summary>
        private static object UnwrapJson(object value)
        {
            // A JValue yields its primitive value: string, number, boolean or null. Any other
            // token, such as an object or array, is flattened to compact JSON text.
            if (value is JValue jv) return jv.Value;
            if (value is JToken jt) return jt.ToString(Formatting.None);
            return value;
        }

        private static OdbcType GetOdbcType(EntityColumn column)
        {
            // Parameter types follow the base type. Date and timestamp parameters are NVarChar
            // because ParameterValue sends them as text, and a missing or unknown type is also
            // NVarChar.
            switch (BaseType(column?.SqlDataType))
            {
                case "tinyint": return OdbcType.SmallInt;
                case "smallint": return OdbcType.SmallInt;
                case "integer":
                case "int": return OdbcType.Int;
                case "bigint":
                case "long": return OdbcType.BigInt;
                case "decimal":
                case "numeric": return OdbcType.Decimal;
                case "float": return OdbcType.Real;
                case "double": return OdbcType.Double;
                case "boolean":
                case "bool": return OdbcType.Bit;
                case "date":
                case "timestamp_ltz":
                case "timestamp_ntz": return OdbcType.NVarChar; // Databricks receives local wall-clock strings
                case "binary": return OdbcType.VarBinary;
                default: return OdbcType.NVarChar;
            }
        }

        /// <summary>
        /// Loads every result column as object so any returned value fits. A value whose conversion
        /// overflows in GetValue is read again as text.
        /// </summary>
        private static async Task<DataTable> ReadDataTableAsync(OdbcCommand command, CancellationToken ct)
        {
            var table = new DataTable();
            using (var reader = await command.ExecuteReaderAsync(ct))
            {
                for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                    table.Columns.Add(reader.GetName(ordinal), typeof(object));
                while (await reader.ReadAsync(ct))
                {
                    var row = table.NewRow();
                    for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                    {
                        try { row[ordinal] = reader.IsDBNull(ordinal) ? (object)DBNull.Value : reader.GetValue(ordinal); }
                        catch (OverflowException) { row[ordinal] = reader.GetString(ordinal); }
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }

        private static DataTable CreateLookupTable()
        {
            return new DataTable { Columns = { { "Id", typeof(object) }, { "Label", typeof(object) } } };
        }

        /// <summary>
        /// Applied rows hold Operation, Id, KeyDisplay and Code; error rows add Message. Every
        /// caller here fills Id and KeyDisplay with the same KeyDisplay text.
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
        /// Counts rows per key string from CreateRowKey, ignoring rows whose key text is blank, and
        /// throws when any key occurs more than once. Example: two rows with id 7 give a count of
        /// 2, and the load fails.
        /// </summary>
        private static void ThrowIfDuplicatePrimaryKeys(EntityInfo entity, DataTable table, PrimaryKeyDefinition key)
        {
            if (key == null || !key.IsDefined) return;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (DataRow row in table.Rows)
            {
                string rowKey = key.CreateRowKey(column => table.Columns.Contains(column) ? row[column] : null);
                if (string.IsNullOrWhiteSpace(rowKey)) continue;
                int existing;
                counts.TryGetValue(rowKey, out existing);
                counts[rowKey] = existing + 1;
            }

            var duplicates = counts.Where(item => item.Value > 1).Take(5).ToList();
            if (duplicates.Count > 0)
                throw new InvalidOperationException("The Unity Catalog table '" + entity.SchemaName + "." + entity.TableName +
                    "' contains duplicate configured ID values. Databricks primary keys are informational and unenforced. " +
                    "Choose unique ID columns or deduplicate the table before editing it.");
        }

        /// <summary>
        /// True when any key column is identity or generated. Inserts into such tables get their
        /// key from the server and are left out of duplicate-key checks.
        /// </summary>
        private static bool HasServerGeneratedKey(PrimaryKeyDefinition key, IDictionary<string, EntityColumn> metadata)
        {
            return key.Columns.Any(column => metadata.TryGetValue(column, out var metadataColumn) && (metadataColumn.IsIdentity || metadataColumn.IsComputed));
        }

        /// <summary>
        /// Compares JSON signatures case-insensitively. A missing or blank value on either side
        /// throws inside and gives false, so such an update is classed as a key change.
        /// </summary>
        private static bool KeyValuesEqual(PrimaryKeyDefinition key, IReadOnlyDictionary<string, object> left, IReadOnlyDictionary<string, object> right)
        {
            try { return string.Equals(BuildKeySignature(key, left, true), BuildKeySignature(key, right, true), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Serializes column/text pairs in key order to JSON, so a composite key compares as one
        /// string. Example: key (Region, Code) with EU and 7 gives a JSON list of the pairs
        /// Region/EU and Code/7. With requireValues, a missing or whitespace-only value throws.
        /// </summary>
        private static string BuildKeySignature(PrimaryKeyDefinition key, IReadOnlyDictionary<string, object> values, bool requireValues)
        {
            var parts = new List<KeyValuePair<string, string>>();
            foreach (var column in key.Columns)
            {
                object value;
                if (values == null || !values.TryGetValue(column, out value))
                {
                    if (requireValues)
                        throw new InvalidOperationException("Primary key value for '" + column + "' is missing.");
                    value = null;
                }
                string text = Convert.ToString(UnwrapJson(value), CultureInfo.InvariantCulture);
                if (requireValues && string.IsNullOrWhiteSpace(text))
                    throw new InvalidOperationException("Primary key value for '" + column + "' is missing.");
                parts.Add(new KeyValuePair<string, string>(column, text ?? string.Empty));
            }
            return JsonConvert.SerializeObject(parts);
        }

        /// <summary>
        /// Looks up saved configuration by server, catalog, schema and table. When none exists, a
        /// minimal one names the table and uses the table name for display.
        /// </summary>
        private TableConfiguration GetTableConfig(string schema, string table)
        {
            var config = _configService.GetTableConfig(_state.SqlServer, _state.Database, schema, table);
            if (config != null) return config;
            return new TableConfiguration { Schema = schema, TableName = table, DisplayName = table };
        }

        /// <summary>
        /// Copies the configuration field by field with RowVersionColumn cleared and empty
        /// collections in place of null ones, leaving the source unchanged. A TableConfiguration
        /// property not listed here is not carried over.
        /// </summary>
        private static TableConfiguration ConfigWithoutRowVersion(TableConfiguration source)
        {
            source = source ?? new TableConfiguration();
            return new TableConfiguration
            {
                Schema = source.Schema,
                TableName = source.TableName,
                DisplayName = source.DisplayName,
                Enabled = source.Enabled,
                InitialReviewCompleted = source.InitialReviewCompleted,
                PrimaryKeyColumn = source.PrimaryKeyColumn,
                BusinessKeyColumn = source.BusinessKeyColumn,
                RowVersionColumn = null,
                CreatedAtColumn = source.CreatedAtColumn,
                UpdatedAtColumn = source.UpdatedAtColumn,
                CreatedByColumn = source.CreatedByColumn,
                UpdatedByColumn = source.UpdatedByColumn,
                DefaultOrderBy = source.DefaultOrderBy,
                FilterPredicate = source.FilterPredicate,
                Columns = source.Columns ?? new Dictionary<string, ColumnConfiguration>(),
                Lookups = source.Lookups ?? new Dictionary<string, LookupConfiguration>(),
                ValidationRules = source.ValidationRules ?? new List<ValidationRule>()
            };
        }

        /// <summary>
        /// Overwrites the entity's key and business key with the detection's choice and clears its
        /// row-version column. A null entity or detection leaves the entity unchanged.
        /// </summary>
        private static void ApplyDetectionToEntity(EntityInfo entity, TableSetupDetectionResult detection)
        {
            if (entity == null || detection == null) return;
            entity.PrimaryKeyColumn = detection.PrimaryKey.ToConfigString();
            entity.BusinessKeyColumn = detection.BusinessKeyColumn;
            entity.RowVersionColumn = null;
        }

        /// <summary>
        /// Rejects an unsupported catalog before connecting. The factory must return an open
        /// connection; a closed one is disposed before the exception is thrown. The caller owns the
        /// returned connection.
        /// </summary>
        private async Task<OdbcConnection> OpenConnectionAsync()
        {
            EnsureUnityCatalog();
            var connection = await _openConnection();
            if (connection == null) throw new InvalidOperationException("The Databricks connection factory returned no connection.");
            if (connection.State != ConnectionState.Open)
            {
                connection.Dispose();
                throw new InvalidOperationException("The Databricks connection factory returned a closed connection.");
            }
            return connection;
        }

        /// <summary>
        /// Requires a selected catalog and refuses hive_metastore in any letter case or with
        /// surrounding spaces. Every table name built here starts with that catalog.
        /// </summary>
        private void EnsureUnityCatalog()
        {
            if (string.IsNullOrWhiteSpace(_state.Database)) throw new InvalidOperationException("Select a Unity Catalog catalog first.");
            if (string.Equals(_state.Database.Trim(), "hive_metastore", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("hive_metastore is not supported. Select a Unity Catalog catalog.");
        }

        /// <summary>
        /// Quoted catalog.information_schema.name for the selected catalog.
        /// </summary>
        private string InformationSchemaTable(string table)
        {
            return DatabricksSqlDialect.QuoteQualified(_state.Database, "information_schema", table);
        }

        /// <summary>
        /// Quoted catalog.schema.table, taking the catalog from state and only schema and table
        /// from the entity.
        /// </summary>
        private string QualifiedTable(EntityInfo entity)
        {
            return DatabricksSqlDialect.QuoteQualifiedTable(_state.Database, entity.SchemaName, entity.TableName);
        }

        private static string Q(string identifier)
        {
            return DatabricksSqlDialect.QuoteIdentifier(identifier);
        }

        /// <summary>
        /// Lowercases and trims, then cuts at the first '(' or '&lt;'. Example: "DECIMAL(18,6)"
        /// gives decimal, "array&lt;int&gt;" gives array, and "map&lt;string,decimal(10,2)&gt;"
        /// cuts at '&lt;' before the later '(' and gives map. Blank input gives an empty string.
        /// </summary>
        private static string BaseType(string sqlType)
        {
            if (string.IsNullOrWhiteSpace(sqlType)) return string.Empty;
            var type = sqlType.Trim().ToLowerInvariant();
            int length = type.IndexOf('(');
            int generic = type.IndexOf('<');
            int split = length < 0 ? generic : generic < 0 ? length : Math.Min(length, generic);
            return split >= 0 ? type.Substring(0, split) : type;
        }

        /// <summary>
        /// Base types that BuildColumns marks read-only as complex values.
        /// </summary>
        private static bool IsComplexType(string sqlType)
        {
            string type = BaseType(sqlType);
            return type == "array" || type == "map" || type == "struct" || type == "variant" ||
                   type == "object" || type == "interval";
        }

        /// <summary>
        /// Removes the configured password, both as typed and with each } doubled as ODBC
        /// connection strings escape it inside braces, then passes the text to
        /// DatabricksErrorMessage.Clean. A null exception gives a generic message.
        /// </summary>
        private string SafeMessage(Exception exception)
        {
            var message = exception?.Message ?? "Unknown Databricks error.";
            var password = _state.SqlPassword;
            if (!string.IsNullOrEmpty(password))
            {
                message = message.Replace(password, "<redacted>");
                message = message.Replace(password.Replace("}", "}}"), "<redacted>");
            }
            return DatabricksErrorMessage.Clean(message);
        }

        public void Dispose()
        {
            // Connections are opened and disposed per operation.
        }

        /// <summary>
        /// Pairs the built columns with the row-version-free detection from one inspection.
        /// </summary>
        private sealed class TableInspection
        {
            public List<EntityColumn> Columns { get; set; }
            public TableSetupDetectionResult Detection { get; set; }
        }

        /// <summary>
        /// One column write. When Expression is set it is written verbatim as SQL and Value is
        /// ignored; otherwise Value is converted and then bound as a parameter or formatted as a
        /// literal.
        /// </summary>
        private sealed class SqlAssignment
        {
            public EntityColumn Column { get; set; }
            public object Value { get; set; }
            public string Expression { get; set; }
        }
    }
}
