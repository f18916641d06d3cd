/*
 * Decides which table columns play the primary key, business key, row-version and audit roles, and
 * packages those picks together with any warnings. Detect resolves each role in order of
 * precedence: first a saved configuration naming a column that exists in the table, then (for the
 * primary key only) the database constraint, then name and type heuristics. A configured column
 * that is absent from the table adds a warning and drops to the next source. Each pick becomes a
 * DetectedColumnMapping tagged with source, confidence and AppliesAtRuntime.
 * TableSetupDetectionResult indexes these by role, and its query methods treat a column as
 * system-managed only when its mapping applies at runtime, so low-confidence guesses stay
 * advisory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElroRia.Models;

namespace ElroRia.Services
{
    /// <summary>
    /// One column chosen for one role, plus where the choice came from. The detector stamps Role
    /// only after choosing between the configured and detected candidates, so builders leave it
    /// unset.
    /// </summary>
    public sealed class DetectedColumnMapping
    {
        public TableColumnRole Role { get; set; }
        public string ColumnName { get; set; }
        public string Source { get; set; }
        public string Confidence { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// When false, the mapping is advisory: every IsRuntime* check on the result returns false
        /// for it, so the column is neither hidden nor forced read-only.
        /// </summary>
        public bool AppliesAtRuntime { get; set; }
    }

    /// <summary>
    /// Role-keyed lookup over the detector's picks, used to ask whether a given grid column is
    /// system-managed, hidden or read-only.
    /// </summary>
    public sealed class TableSetupDetectionResult
    {
        private readonly Dictionary<TableColumnRole, DetectedColumnMapping> _mappings;

        public TableSetupDetectionResult(
            PrimaryKeyDefinition primaryKey,
            IEnumerable<DetectedColumnMapping> mappings,
            IEnumerable<string> warnings = null)
        {
            // A null key becomes PrimaryKeyDefinition.Empty, so callers can test IsDefined without
            // a null check.
            PrimaryKey = primaryKey ?? PrimaryKeyDefinition.Empty;
            // For a repeated role, only the first mapping in input order is kept and later ones
            // are dropped silently, instead of making ToDictionary throw on a duplicate key. A
            // null sequence yields an empty map.
            _mappings = (mappings ?? Enumerable.Empty<DetectedColumnMapping>())
                .GroupBy(m => m.Role)
                .ToDictionary(g => g.Key, g => g.First());
            // Copies the incoming warnings into a list owned by this result.
            Warnings = new List<string>(warnings ?? Enumerable.Empty<string>());
        }

        public PrimaryKeyDefinition PrimaryKey { get; }
        /// <summary>
        /// Builds a fresh list on every read, so edits to the returned collection never reach the
        /// map. No role order is promised.
        /// </summary>
        public IReadOnlyCollection<DetectedColumnMapping> Mappings { get { return _mappings.Values.ToList(); } }
        public List<string> Warnings { get; }

        public string BusinessKeyColumn { get { return GetColumn(TableColumnRole.BusinessKey); } }
        public string RowVersionColumn { get { return GetColumn(TableColumnRole.RowVersion); } }
        public string CreatedAtColumn { get { return GetColumn(TableColumnRole.CreatedAt); } }
        public string UpdatedAtColumn { get { return GetColumn(TableColumnRole.UpdatedAt); } }
        public string CreatedByColumn { get { return GetColumn(TableColumnRole.CreatedBy); } }
        public string UpdatedByColumn { get { return GetColumn(TableColumnRole.UpdatedBy); } }

        /// <summary>
        /// Returns null for an unmapped role; TryGetValue leaves the out variable null on a miss.
        /// </summary>
        public DetectedColumnMapping GetMapping(TableColumnRole role)
        {
            DetectedColumnMapping mapping;
            _mappings.TryGetValue(role, out mapping);
            return mapping;
        }

        public string GetColumn(TableColumnRole role)
        {
            return GetMapping(role)?.ColumnName;
        }

        /// <summary>
        /// Compares names case-insensitively, so a mapping of "RowVersion" matches "rowversion".
        /// Returns false when the role is unmapped or the name is null or blank.
        /// </summary>
        public bool MatchesRole(TableColumnRole role, string columnName)
        {
            var mapping = GetMapping(role);
            return mapping != null
                && !string.IsNullOrWhiteSpace(columnName)
                && string.Equals(mapping.ColumnName, columnName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An unmapped role counts as not applying at runtime.
        /// </summary>
        public bool IsRuntimeMapping(TableColumnRole role)
        {
            return GetMapping(role)?.AppliesAtRuntime ?? false;
        }

        /// <summary>
        /// Needs both conditions: the name must be the mapped row-version column, and that mapping
        /// must be runtime. A binary column found only by name, such as "RecordVersion", is mapped
        /// with AppliesAtRuntime false, so this returns false for it.
        /// </summary>
        public bool IsRuntimeRowVersionColumn(string columnName)
        {
            return MatchesRole(TableColumnRole.RowVersion, columnName)
                && IsRuntimeMapping(TableColumnRole.RowVersion);
        }

        public bool IsRuntimeCreatedTimestampColumn(string columnName)
        {
            return MatchesRole(TableColumnRole.CreatedAt, columnName)
                && IsRuntimeMapping(TableColumnRole.CreatedAt);
        }

        public bool IsRuntimeUpdatedTimestampColumn(string columnName)
        {
            return MatchesRole(TableColumnRole.UpdatedAt, columnName)
                && IsRuntimeMapping(TableColumnRole.UpdatedAt);
        }

        public bool IsRuntimeCreatedUserColumn(string columnName)
        {
            return MatchesRole(TableColumnRole.CreatedBy, columnName)
                && IsRuntimeMapping(TableColumnRole.CreatedBy);
        }

        public bool IsRuntimeUpdatedUserColumn(string columnName)
        {
            return MatchesRole(TableColumnRole.UpdatedBy, columnName)
                && IsRuntimeMapping(TableColumnRole.UpdatedBy);
        }

        /// <summary>
        /// Covers only the four audit roles; the primary key and business key are never reported
        /// here, whatever their flags.
        /// </summary>
        public bool IsRuntimeAuditColumn(string columnName)
        {
            return IsRuntimeCreatedTimestampColumn(columnName)
                || IsRuntimeUpdatedTimestampColumn(columnName)
                || IsRuntimeCreatedUserColumn(columnName)
                || IsRuntimeUpdatedUserColumn(columnName);
        }

        /// <summary>
        /// Union of the runtime row-version check and the four runtime audit checks; advisory
        /// mappings contribute nothing.
        /// </summary>
        public bool IsSystemManagedColumn(string columnName)
        {
            return IsRuntimeRowVersionColumn(columnName)
                || IsRuntimeAuditColumn(columnName);
        }

        public bool ShouldForceHidden(string columnName)
        {
            // Runtime row-version columns are implementation details, so
            // they are hidden from the grid.
            return IsRuntimeRowVersionColumn(columnName);
        }

        public bool ShouldForceReadOnly(string columnName)
        {
            // Row-version and audit columns (CreatedAt/UpdatedAt/CreatedBy/
            // UpdatedBy) are server-managed, so they are forced read-only.
            return IsSystemManagedColumn(columnName);
        }
    }

    /// <summary>
    /// Holds no state: every helper is static and the candidate name lists are fixed, so one
    /// instance can serve any number of tables.
    /// </summary>
    public sealed class TableSetupDetector
    {
        /// <summary>
        /// Each array is ordered by priority. FindExact tries names in array order, so a "Code"
        /// column beats a "Name" column regardless of where they sit in the table.
        /// </summary>
        private static readonly string[] BusinessKeyCandidates = { "Code", "BusinessKey", "Key", "Number", "Name" };
        private static readonly string[] RowVersionCandidates = { "RowVersion", "Timestamp", "Version", "RecordVersion" };
        private static readonly string[] CreatedAtCandidates = { "CreatedAt", "CreatedDate", "CreateDate", "DateCreated" };
        private static readonly string[] UpdatedAtCandidates = { "UpdatedAt", "ModifiedAt", "ModifiedDate", "ModifyDate", "DateModified" };
        private static readonly string[] CreatedByCandidates = { "CreatedBy", "CreatedUser", "CreateUser", "UserCreated" };
        private static readonly string[] UpdatedByCandidates = { "UpdatedBy", "ModifiedBy", "ModifiedUser", "ModifyUser", "UserModified" };

        public TableSetupDetectionResult Detect(
            IEnumerable<EntityColumn> availableColumns,
            PrimaryKeyDefinition databasePrimaryKey,
            TableConfiguration tableConfig = null)
        {
            // Materialised once because every detector enumerates the columns again; a null input
            // gives an empty list, and then nothing is detected.
            var columns = (availableColumns ?? Enumerable.Empty<EntityColumn>()).ToList();
            var warnings = new List<string>();
            var mappings = new List<DetectedColumnMapping>();

            // The saved key is checked first. If it can't be parsed into a defined key, or names
            // absent columns, it comes back Empty so the precedence falls through.
            var configuredPk = ValidateConfiguredPrimaryKey(tableConfig?.PrimaryKeyColumn, columns, warnings);
            // Example: a saved "OrderId" that exists wins outright. A saved key naming a missing
            // column logs a warning, and then the database key is used if defined, else the
            // heuristic.
            var primaryKey = configuredPk.IsDefined
                ? configuredPk
                : (databasePrimaryKey?.IsDefined == true ? databasePrimaryKey : DetectFallbackPrimaryKey(columns));

            // When all three sources come up empty, no primary-key mapping is added and the
            // result's PrimaryKey is Empty.
            if (primaryKey.IsDefined)
            {
                // ColumnName holds the whole key via ToConfigString, so a composite key fills one
                // mapping. Source, confidence and reason repeat the same precedence test; only the
                // heuristic fallback gets Medium.
                mappings.Add(new DetectedColumnMapping
                {
                    Role = TableColumnRole.PrimaryKey,
                    ColumnName = primaryKey.ToConfigString(),
                    Source = configuredPk.IsDefined ? "SavedConfig" : (databasePrimaryKey?.IsDefined == true ? "DatabaseConstraint" : "Heuristic"),
                    Confidence = (configuredPk.IsDefined || databasePrimaryKey?.IsDefined == true) ? "High" : "Medium",
                    Reason = configuredPk.IsDefined ? "Saved primary key configuration." : (databasePrimaryKey?.IsDefined == true ? "Database primary key constraint." : "Fallback primary key heuristic."),
                    AppliesAtRuntime = true
                });
            }

            // Both arguments are evaluated before the choice, so heuristic detection runs even
            // when a valid saved column exists. Warnings are appended in role order: primary key
            // first, then BusinessKey through UpdatedBy.
            AddOptionalMapping(mappings, warnings, TableColumnRole.BusinessKey, ValidateConfiguredColumn(tableConfig?.BusinessKeyColumn, columns, warnings, "BusinessKey"), DetectBusinessKey(columns));
            AddOptionalMapping(mappings, warnings, TableColumnRole.RowVersion, ValidateConfiguredColumn(tableConfig?.RowVersionColumn, columns, warnings, "RowVersion"), DetectRowVersion(columns));
            AddOptionalMapping(mappings, warnings, TableColumnRole.CreatedAt, ValidateConfiguredColumn(tableConfig?.CreatedAtColumn, columns, warnings, "CreatedAt"), DetectCreatedAt(columns));
            AddOptionalMapping(mappings, warnings, TableColumnRole.UpdatedAt, ValidateConfiguredColumn(tableConfig?.UpdatedAtColumn, columns, warnings, "UpdatedAt"), DetectUpdatedAt(columns));
            AddOptionalMapping(mappings, warnings, TableColumnRole.CreatedBy, ValidateConfiguredColumn(tableConfig?.CreatedByColumn, columns, warnings, "CreatedBy"), DetectCreatedBy(columns));
            AddOptionalMapping(mappings, warnings, TableColumnRole.UpdatedBy, ValidateConfiguredColumn(tableConfig?.UpdatedByColumn, columns, warnings, "UpdatedBy"), DetectUpdatedBy(columns));

            return new TableSetupDetectionResult(primaryKey, mappings, warnings);
        }

        private static void AddOptionalMapping(
            ICollection<DetectedColumnMapping> mappings,
            ICollection<string> warnings,
            TableColumnRole role,
            DetectedColumnMapping configuredMapping,
            DetectedColumnMapping detectedMapping)
        {
            // A saved mapping always wins over a detected one. The role is stamped here because
            // neither ValidateConfiguredColumn nor the detectors set it.
            var chosen = configuredMapping ?? detectedMapping;
            if (chosen != null)
            {
                chosen.Role = role;
                mappings.Add(chosen);
                return;
            }

            if (configuredMapping != null && string.IsNullOrWhiteSpace(configuredMapping.ColumnName))
            {
                warnings.Add(string.Format("Configured {0} column is missing from the current table.", role));
            }
        }

        private static PrimaryKeyDefinition ValidateConfiguredPrimaryKey(
            string configuredValue,
            IList<EntityColumn> columns,
            ICollection<string> warnings)
        {
            // When the parsed key isn't defined, no saved key applies and no warning is added.
            var parsed = PrimaryKeyDefinition.Parse(configuredValue);
            if (!parsed.IsDefined)
            {
                return PrimaryKeyDefinition.Empty;
            }

            // Each saved column is matched case-insensitively, and all missing names go into one
            // warning. For a two-column key whose second column is absent, the whole key is
            // discarded rather than shrunk to the column that was found.
            var missing = parsed.Columns.Where(
                name => !columns.Any(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0)
            {
                warnings.Add("Configured primary key column(s) not found: " + string.Join(", ", missing) + ".");
                return PrimaryKeyDefinition.Empty;
            }

            return parsed;
        }

        private static DetectedColumnMapping ValidateConfiguredColumn(
            string configuredColumn,
            IList<EntityColumn> columns,
            ICollection<string> warnings,
            string roleName)
        {
            // A blank setting means "not configured": it returns null without a warning, so the
            // heuristic result is used.
            if (string.IsNullOrWhiteSpace(configuredColumn))
            {
                return null;
            }

            // The match is case-insensitive, but the mapping keeps the saved spelling, not the
            // table's casing; later MatchesRole checks are case-insensitive too.
            var exists = columns.Any(c => string.Equals(c.ColumnName, configuredColumn, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                warnings.Add("Configured " + roleName + " column '" + configuredColumn + "' was not found in the table.");
                return null;
            }

            // Saved mappings are trusted as runtime with High confidence, so a saved audit or
            // row-version column becomes read-only.
            return new DetectedColumnMapping
            {
                ColumnName = configuredColumn,
                Source = "SavedConfig",
                Confidence = "High",
                Reason = "Saved column mapping.",
                AppliesAtRuntime = true
            };
        }

        /// <summary>
        /// Yields at most one column, trying three tiers in order: the first identity column by
        /// position, then an Id-style name, then the first integer column.
        /// </summary>
        private static PrimaryKeyDefinition DetectFallbackPrimaryKey(IList<EntityColumn> columns)
        {
            var identity = columns
                .Where(c => c.IsIdentity)
                .OrderBy(c => c.OrdinalPosition)
                .Select(c => c.ColumnName)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(identity))
            {
                return PrimaryKeyDefinition.FromColumns(new[] { identity });
            }

            // An exact "Id" sorts ahead of other names ending in "Id", with ties broken by
            // position. So with CustomerId at position 1 and Id at position 4, Id is chosen.
            var idish = columns
                .Where(c => c.ColumnName.EndsWith("Id", StringComparison.OrdinalIgnoreCase)
                    || c.ColumnName.Equals("Id", StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.ColumnName.Equals("Id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(c => c.OrdinalPosition)
                .Select(c => c.ColumnName)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(idish))
            {
                return PrimaryKeyDefinition.FromColumns(new[] { idish });
            }

            // Last resort is the first column whose SQL type text is int or bigint, by ordinal
            // position.
            var integerCandidate = columns
                .Where(c => string.Equals(c.SqlDataType, "int", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.SqlDataType, "bigint", StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.OrdinalPosition)
                .Select(c => c.ColumnName)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(integerCandidate))
            {
                return PrimaryKeyDefinition.FromColumns(new[] { integerCandidate });
            }

            return PrimaryKeyDefinition.Empty;
        }

        private static DetectedColumnMapping DetectBusinessKey(IList<EntityColumn> columns)
        {
            // Exact names must also be string or Guid typed, so a numeric "Code" column is skipped
            // and the loose search runs.
            var match = FindExact(columns, BusinessKeyCandidates, IsLikelyBusinessKey);
            if (match != null)
            {
                return match;
            }

            // Takes the first string or Guid column in table order whose name contains any token;
            // "ProductName" would match on "name". The result is Low confidence and advisory only.
            var nameMatch = columns.Where(IsLikelyBusinessKey).FirstOrDefault(c =>
                c.ColumnName.IndexOf("code", StringComparison.OrdinalIgnoreCase) >= 0
                || c.ColumnName.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || c.ColumnName.IndexOf("number", StringComparison.OrdinalIgnoreCase) >= 0
                || c.ColumnName.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0);
            if (nameMatch != null)
            {
                return new DetectedColumnMapping
                {
                    ColumnName = nameMatch.ColumnName,
                    Source = "NameHeuristic",
                    Confidence = "Low",
                    Reason = "Optional business-key name/type heuristic.",
                    AppliesAtRuntime = false
                };
            }

            return null;
        }

        private static DetectedColumnMapping DetectRowVersion(IList<EntityColumn> columns)
        {
            // Only a true SQL rowversion or timestamp type yields a runtime mapping, which is the
            // one case where ShouldForceHidden returns true.
            var sqlTyped = columns.FirstOrDefault(c =>
                string.Equals(c.SqlDataType, "rowversion", StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.SqlDataType, "timestamp", StringComparison.OrdinalIgnoreCase));
            if (sqlTyped != null)
            {
                return new DetectedColumnMapping
                {
                    ColumnName = sqlTyped.ColumnName,
                    Source = "DatabaseType",
                    Confidence = "High",
                    Reason = "SQL rowversion/timestamp column.",
                    AppliesAtRuntime = true
                };
            }

            // A binary column named exactly like a candidate has FindExact's High confidence
            // downgraded to Medium and stays advisory.
            var exact = FindExact(columns, RowVersionCandidates, IsBinaryLike);
            if (exact != null)
            {
                exact.AppliesAtRuntime = false;
                exact.Confidence = "Medium";
                exact.Reason = "Binary version-style name heuristic.";
                return exact;
            }

            // Any binary column whose name merely contains "version" or "timestamp", found in
            // table order.
            var loose = columns.FirstOrDefault(c => IsBinaryLike(c)
                && (c.ColumnName.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0
                    || c.ColumnName.IndexOf("timestamp", StringComparison.OrdinalIgnoreCase) >= 0));
            if (loose != null)
            {
                return new DetectedColumnMapping
                {
                    ColumnName = loose.ColumnName,
                    Source = "NameHeuristic",
                    Confidence = "Low",
                    Reason = "Advisory binary version heuristic.",
                    AppliesAtRuntime = false
                };
            }

            return null;
        }

        private static DetectedColumnMapping DetectCreatedAt(IList<EntityColumn> columns)
        {
            return DetectAudit(columns, CreatedAtCandidates, IsTimestampLike, "created", "create");
        }

        private static DetectedColumnMapping DetectUpdatedAt(IList<EntityColumn> columns)
        {
            return DetectAudit(columns, UpdatedAtCandidates, IsTimestampLike, "updated", "modified", "modify");
        }

        private static DetectedColumnMapping DetectCreatedBy(IList<EntityColumn> columns)
        {
            return DetectAudit(columns, CreatedByCandidates, IsStringLike, "created", "create");
        }

        private static DetectedColumnMapping DetectUpdatedBy(IList<EntityColumn> columns)
        {
            return DetectAudit(columns, UpdatedByCandidates, IsStringLike, "updated", "modified", "modify");
        }

        /// <summary>
        /// Shared two-tier search for the four audit roles; expectedType restricts both tiers to
        /// columns of the right kind.
        /// </summary>
        private static DetectedColumnMapping DetectAudit(
            IList<EntityColumn> columns,
            IEnumerable<string> exactCandidates,
            Func<EntityColumn, bool> expectedType,
            params string[] containsTokens)
        {
            var exact = FindExact(columns, exactCandidates, expectedType);
            if (exact != null)
            {
                // Exact audit names are promoted to runtime. For example, a DateTime column
                // "ModifiedDate" becomes read-only through ShouldForceReadOnly.
                exact.AppliesAtRuntime = true;
                exact.Confidence = "High";
                exact.Reason = "Known audit column name.";
                return exact;
            }

            // Loose matches stay advisory. A DateTime "LastModifiedOn" matches the token
            // "modified" but keeps AppliesAtRuntime false. Columns are scanned in table order, and
            // the first column containing any token wins.
            var loose = columns.FirstOrDefault(c => expectedType(c)
                && containsTokens.Any(token => c.ColumnName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0));
            if (loose != null)
            {
                return new DetectedColumnMapping
                {
                    ColumnName = loose.ColumnName,
                    Source = "NameHeuristic",
                    Confidence = "Low",
                    Reason = "Advisory audit name/type heuristic.",
                    AppliesAtRuntime = false
                };
            }

            return null;
        }

        /// <summary>
        /// The outer loop runs over candidates, giving them priority over table order. A null
        /// predicate skips the type check, and null candidates yield null. The mapping carries the
        /// table's own casing, and callers overwrite its default confidence, reason and runtime
        /// flag.
        /// </summary>
        private static DetectedColumnMapping FindExact(
            IEnumerable<EntityColumn> columns,
            IEnumerable<string> candidates,
            Func<EntityColumn, bool> predicate)
        {
            foreach (var candidate in candidates ?? Enumerable.Empty<string>())
            {
                var column = columns.FirstOrDefault(c =>
                    string.Equals(c.ColumnName, candidate, StringComparison.OrdinalIgnoreCase)
                    && (predicate == null || predicate(c)));
                if (column != null)
                {
                    return new DetectedColumnMapping
                    {
                        ColumnName = column.ColumnName,
                        Source = "NameHeuristic",
                        Confidence = "High",
                        Reason = "Known column name heuristic.",
                        AppliesAtRuntime = false
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts the .NET type name "Byte[]", a binary SQL type as judged by SqlTypeClassifier,
        /// or a SQL rowversion or timestamp type.
        /// </summary>
        private static bool IsBinaryLike(EntityColumn column)
        {
            return column != null && (
                string.Equals(column.DataType, "Byte[]", StringComparison.OrdinalIgnoreCase)
                || SqlTypeClassifier.IsBinary(column.SqlDataType)
                || string.Equals(column.SqlDataType, "rowversion", StringComparison.OrdinalIgnoreCase)
                || string.Equals(column.SqlDataType, "timestamp", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts .NET DateTime or DateTimeOffset, or a SQL type that SqlTypeClassifier treats as
        /// date-like.
        /// </summary>
        private static bool IsTimestampLike(EntityColumn column)
        {
            return column != null && (
                string.Equals(column.DataType, "DateTime", StringComparison.OrdinalIgnoreCase)
                || string.Equals(column.DataType, "DateTimeOffset", StringComparison.OrdinalIgnoreCase)
                || SqlTypeClassifier.IsDateLike(column.SqlDataType));
        }

        /// <summary>
        /// Accepts the .NET String type, or a SQL type that SqlTypeClassifier treats as a string.
        /// </summary>
        private static bool IsStringLike(EntityColumn column)
        {
            return column != null && (
                string.Equals(column.DataType, "String", StringComparison.OrdinalIgnoreCase)
                || SqlTypeClassifier.IsString(column.SqlDataType));
        }

        /// <summary>
        /// Business keys may be text or Guid; numeric columns never qualify.
        /// </summary>
        private static bool IsLikelyBusinessKey(EntityColumn column)
        {
            return column != null && (IsStringLike(column)
                || string.Equals(column.DataType, "Guid", StringComparison.OrdinalIgnoreCase));
        }
    }
}
