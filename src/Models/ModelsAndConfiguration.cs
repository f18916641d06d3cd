/*
 * Plain data classes that carry table metadata, per-column settings, lookup mappings, pending row
 * changes, the saved configuration tree, licence entitlements and saved connection entries. A
 * MasterConfiguration holds TableConfiguration objects keyed by name, and each of those holds its
 * own column, lookup and validation-rule collections. Collection properties start as empty
 * instances, so a newly built object can be filled without null checks. Entitlements is built
 * either as a default free instance or from a tier string plus a feature map. ConnectionMruEntry
 * is shaped for JSON through explicit Newtonsoft property names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElroRia.Models
{
    /// <summary>
    /// Describes one table by schema and name, with its display text, default ordering, row filter
    /// and the names of its key and row-version columns.
    /// </summary>
    public class EntityInfo
    {
        public int EntityId { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string DisplayName { get; set; }
        public string DefaultOrderBy { get; set; }
        public string FilterPredicate { get; set; }

        public string PrimaryKeyColumn { get; set; }
        public string BusinessKeyColumn { get; set; }
        public string RowVersionColumn { get; set; }

        /// <summary>
        /// Only a null DisplayName falls back, so an empty DisplayName is returned as is; with
        /// DisplayName null, SchemaName "dbo" and TableName "Orders" this gives "dbo.Orders".
        /// </summary>
        public override string ToString() => DisplayName ?? $"{SchemaName}.{TableName}";
    }

    /// <summary>
    /// Metadata for one column, linked to its table through EntityId, with the database type
    /// details first and the display and edit settings after them.
    /// </summary>
    public class EntityColumn
    {
        public int EntityId { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string SqlDataType { get; set; }
        public int? NumericPrecision { get; set; }
        public int? NumericScale { get; set; }
        public int? MaxLength { get; set; }
        public int OrdinalPosition { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsComputed { get; set; }
        public bool HasServerDefault { get; set; }
        public string ServerDefaultExpression { get; set; }
        public bool IsCaseSensitive { get; set; }
        public string EditabilityReason { get; set; }

        /// <summary>
        /// Display and edit settings, separate from the database facts above.
        /// </summary>
        public bool IsVisible { get; set; }
        public bool IsEditable { get; set; }
        public bool IsRequired { get; set; }
        public int? DisplayOrder { get; set; }

        // Column help metadata
        public string HelpText { get; set; }
        /// <summary>
        /// Starts true, so a column counts as server-editable unless a caller clears the flag.
        /// </summary>
        public bool ServerEditable { get; set; } = true;
    }

    /// <summary>
    /// Links one source column to a target table, giving the key column used to match rows and the
    /// columns used to show text for them.
    /// </summary>
    public class LookupMap
    {
        /// <summary>
        /// Also the base of HiddenIdColumnName: "StateId" gives "StateId_FkId", and a null name
        /// gives "_FkId" because string concatenation treats null as empty.
        /// </summary>
        public string ColumnName { get; set; }
        public string TargetSchema { get; set; }
        public string TargetTable { get; set; }
        public string DisplayExpression { get; set; }
        public string FilterPredicate { get; set; }

        /// <summary>Name of the key column on the target table.</summary>
        public string TargetKeyColumnName { get; set; }
        /// <summary>SQL type of the target key column (e.g. 'int', 'nvarchar').</summary>
        public string TargetKeyColumnType { get; set; }
        /// <summary>Column of the target table containing the visible display text.</summary>
        public string DisplayColumnName { get; set; }
        /// <summary>True when TargetKeyColumnName is a string type (e.g. a technical 'Code' key).</summary>
        public bool TargetKeyIsText { get; set; }

        /// <summary>Name of the hidden column that holds the lookup key for this lookup column.</summary>
        public string HiddenIdColumnName => ColumnName + "_FkId";

        /// <summary>Additional display columns of the target table.</summary>
        public List<ForeignTableColumn> AdditionalColumns { get; set; } = new List<ForeignTableColumn>();
    }

    /// <summary>
    /// One pending row change; which of the optional fields are filled depends on Operation, as the
    /// inline notes state.
    /// </summary>
    public class ChangeRow
    {
        public char Operation { get; set; } // 'I', 'U', or 'D'
        public int? TempKey { get; set; }   // For inserts
        public int? Id { get; set; }        // For updates/deletes
        public string Code { get; set; }     // For updates/deletes (when the target table's
                                             // key is a 'Code' string rather than an int 'Id')
        public byte[] RowVersion { get; set; } // For updates/deletes
        public string Json { get; set; }      // For inserts/updates
    }

    /// <summary>
    /// Saved settings for one table: key and audit column names, insert and delete switches, and
    /// the column, lookup and rule collections.
    /// </summary>
    public class TableConfiguration
    {
        public string Schema { get; set; }
        public string TableName { get; set; }
        public string DisplayName { get; set; }
        public bool InitialReviewCompleted { get; set; }

        public string PrimaryKeyColumn { get; set; }
        public string BusinessKeyColumn { get; set; }
        public string RowVersionColumn { get; set; }
        public string CreatedAtColumn { get; set; }
        public string UpdatedAtColumn { get; set; }
        public string CreatedByColumn { get; set; }
        public string UpdatedByColumn { get; set; }

        /// <summary>
        /// These start true when the object is built through its default constructor, so a table
        /// stays enabled and open to inserts and deletes until a setting turns them off.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public bool AllowInsert { get; set; } = true;
        public bool AllowDelete { get; set; } = true;
        public string DefaultOrderBy { get; set; }
        public string FilterPredicate { get; set; }

        /// <summary>
        /// Uses the default string comparer, which is case-sensitive, so "Name" and "name" would be
        /// two separate entries.
        /// </summary>
        public Dictionary<string, ColumnConfiguration> Columns { get; set; } = new Dictionary<string, ColumnConfiguration>();
        
        /// <summary>Keyed by source column name (logical case), e.g. lookups["StateId"].</summary>
        public Dictionary<string, LookupConfiguration> Lookups { get; set; } = new Dictionary<string, LookupConfiguration>();
        public List<ValidationRule> ValidationRules { get; set; } = new List<ValidationRule>();
    }

    /// <summary>
    /// Saved form of one lookup: the target table, its key column, and up to two display columns
    /// joined by Separator.
    /// </summary>
    public class LookupConfiguration
    {
        public string SourceColumn { get; set; }
        public string TargetSchema { get; set; }
        public string TargetTable { get; set; }
        public string TargetKeyColumn { get; set; }
        public string DisplayColumn { get; set; }
        public string Separator { get; set; }
        public string SecondDisplayColumn { get; set; }
        public string FilterPredicate { get; set; }
    }

    public class ConfigurationSettings
    {
        public bool UsersSeeOnlyEnabledTables { get; set; }
    }

    /// <summary>
    /// Root of the configuration tree, holding the global settings and every table's settings keyed
    /// by name.
    /// </summary>
    public class MasterConfiguration
    {
        public string Version { get; set; } = "1.0";
        /// <summary>
        /// Set to the current UTC time when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.UtcNow;
        public ConfigurationSettings Settings { get; set; } = new ConfigurationSettings();
        public Dictionary<string, TableConfiguration> Tables { get; set; } = new Dictionary<string, TableConfiguration>();
    }

    /// <summary>
    /// Licence tier and the feature flags it enables.
    /// </summary>
    public class Entitlements
    {
        public string Tier { get; set; } = "free";
        public string ExpiresAt { get; set; } // UTC ISO-8601 string, e.g. "2027-01-15T00:00:00Z"
        public bool AccessControl { get; set; }
        public bool ValidationRules { get; set; }
        public bool CustomBranding { get; set; }

        /// <summary>
        /// True as soon as any one of the three feature flags is set.
        /// </summary>
        public bool HasProFeatures => AccessControl || ValidationRules || CustomBranding;

        /// <summary>
        /// Tier "free", ExpiresAt null and every feature flag false.
        /// </summary>
        public static Entitlements Free() => new Entitlements();

        /// <summary>
        /// The tier is trimmed and lower-cased, so "  Pro " becomes "pro", and a null or blank tier
        /// becomes "free". ExpiresAt is stored as given without parsing. A null map leaves every
        /// flag false; a missing key leaves its flag false; keys other than the three shown are
        /// ignored. Key matching follows the comparer of the map that is passed in.
        /// </summary>
        public static Entitlements FromFeatureMap(string tier, string expiresAt,
            System.Collections.Generic.IDictionary<string, bool> features)
        {
            var ent = new Entitlements
            {
                Tier = string.IsNullOrWhiteSpace(tier) ? "free" : tier.Trim().ToLowerInvariant(),
                ExpiresAt = expiresAt,
            };
            if (features != null)
            {
                // One out variable is reused for all three lookups; it is read only after a lookup
                // succeeds.
                bool v;
                if (features.TryGetValue("accessControl", out v)) ent.AccessControl = v;
                if (features.TryGetValue("validationRules", out v)) ent.ValidationRules = v;
                if (features.TryGetValue("customBranding", out v)) ent.CustomBranding = v;
            }
            return ent;
        }
    }

    /// <summary>
    /// One persisted recently used connection.
    /// </summary>
    public class ConnectionMruEntry
    {
        /// <summary>
        /// Explicit JSON names keep the saved keys camelCase whatever the C# property names are.
        /// </summary>
        [JsonProperty("server")] public string Server { get; set; }
        [JsonProperty("database")] public string Database { get; set; }
        /// <summary>
        /// Server type and HTTP path are left out of the JSON when null, so saved entries without
        /// them carry no such keys.
        /// </summary>
        [JsonProperty("serverType", NullValueHandling = NullValueHandling.Ignore)] public string ServerType { get; set; }
        [JsonProperty("httpPath", NullValueHandling = NullValueHandling.Ignore)] public string HttpPath { get; set; }
        [JsonProperty("authMode")] public string AuthMode { get; set; }
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("encryptMode")] public string EncryptMode { get; set; }
        [JsonProperty("trustServerCertificate")] public bool TrustServerCertificate { get; set; }
        [JsonProperty("lastUsedUtc")] public DateTime LastUsedUtc { get; set; }

        /// <summary>Protected form of the password; omitted from JSON when null.</summary>
        [JsonProperty("protectedPassword", NullValueHandling = NullValueHandling.Ignore)] public string ProtectedPassword { get; set; }
    }
}
