using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// One column retained from Databricks' JSON DESCRIBE TABLE result.
    /// The type may be a simple name or a rendered complex SQL type; callers
    /// are responsible for restricting the retained value to a safe DDL path.
    /// </summary>
    public sealed class DatabricksDescribeColumnMetadata
    {
        /// <summary>
        /// Discovery name of the column. Quote-wrapping happens only after
        /// Databricks' own metadata has produced a supported DDL type.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type Databricks would return from CREATE TABLE for this column. Simple
        /// types use upper-case canonical names; DECIMAL/VARCHAR/CHAR and complex
        /// types retain Databricks' entity-specific parameters and nested types.
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// The unrendered type name from DESCRIBE for diagnostics. It is never
        /// inserted into SQL without the accompanying safe simple-type check.
        /// </summary>
        public string RawTypeName { get; set; }

        /// <summary>
        /// True when DESCRIBE omitted nullable or reported a nullable column as
        /// true. This metadata call does not distinguish explicit null defaults.
        /// </summary>
        public bool IsNullable { get; set; }

        /// <summary>
        /// Optional column comment. It is diagnostics-only and is never emitted in
        /// the replacement CREATE TABLE.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Rendered DEFAULT expression when present. Reserved metadata keys are
        /// not interpreted as defaults, so malformed identity metadata cannot turn
        /// into an accidental DEFAULT clause.
        /// </summary>
        public string DefaultExpression { get; set; }

        /// <summary>True when Databricks returned DEFAULT metadata (including CURRENT_DEFAULT).</summary>
        public bool HasDefault => !string.IsNullOrWhiteSpace(DefaultExpression);

        /// <summary>True for IDENTITY or IDENTITY(seed, step) columns in direct or delta.identity.* metadata.</summary>
        public bool IsIdentity { get; set; }

        /// <summary>ALWAYS or BY DEFAULT when <see cref="IsIdentity"/> is true and Databricks exposes the ownership mode.</summary>
        public string IdentityGeneration { get; set; }

        /// <summary>True for non-identity GENERATED ALWAYS AS metadata, including legacy generated=true flags.</summary>
        public bool IsGenerated { get; set; }

        /// <summary>Rendered GENERATED ALWAYS AS expression when Databricks exposes one independently from its identity metadata.</summary>
        public string GenerationExpression { get; set; }
    }

    /// <summary>
    /// Table-level DESCRIBE TABLE metadata needed by the append bulk path.
    /// The parser deliberately ignores the constraint and partitioning arrays,
    /// because replicating Databricks' table-shape DDL is outside this path.
    /// </summary>
    public sealed class DatabricksDescribeTableMetadata
    {
        public string CatalogName { get; set; }

        public string SchemaName { get; set; }

        public string TableName { get; set; }

        public string TableType { get; set; }

        public string Provider { get; set; }

        public string Comment { get; set; }

        public string Location { get; set; }

        /// <summary>
        /// Columns in the order DESCRIBE TABLE reported them; do not reorder.
        /// </summary>
        public IReadOnlyList<DatabricksDescribeColumnMetadata> Columns { get; set; }

        public DatabricksDescribeTableMetadata()
        {
            Columns = new List<DatabricksDescribeColumnMetadata>().AsReadOnly();
        }
    }

    /// <summary>
    /// Strict, entity-correct parser for one DESCRIBE TABLE JSON value.
    /// It accepts a JSON string or already-parsed object, validates the
    /// metadata needed by Lakeflow Connect and does not broaden the DDL
    /// type allow-list. ElroRia retains the shared depth limits
    /// through its safe SQL renderer for any complex value it later emits.
    /// </summary>
    public static class DatabricksDescribeTableJsonParser
    {
        private static readonly string[] GenerationExpressionNames =
        {
            "generation_expression",
            "generationExpression",
            "generated_expression",
            "generatedExpression",
            "delta.generationExpression"
        };

        private static readonly string[] DefaultExpressionNames =
        {
            "default",
            "column_default",
            "columnDefault",
            "current_default",
            "CURRENT_DEFAULT"
        };

        /// <summary>
        /// Parses Databricks' JSON result and returns an immutable snapshot.
        /// </summary>
        public static DatabricksDescribeTableMetadata Parse(string json)
        {
            // Null, empty and whitespace input are all rejected here, before any JSON parsing.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("DESCRIBE TABLE JSON is required.", "json");
            }

            JToken root;
            try
            {
                root = JToken.Parse(json);
                // JDBC and ODBC surface the VARIANT-like JSON value as nested text.
                if (root.Type == JTokenType.String)
                {
                    // A string root is parsed a second time, so a JSON value wrapped as text and a
                    // plain object give the same result.
                    root = JToken.Parse((string)root);
                }
            }
            catch (JsonException ex)
            {
                // JSON errors are rethrown as FormatException, which TryParse turns into a false
                // result with the message.
                throw new FormatException("The DESCRIBE TABLE result is not valid JSON.", ex);
            }

            var table = root as JObject;
            if (table == null)
            {
                throw new FormatException("The DESCRIBE TABLE JSON root must be an object.");
            }

            // JDBC and ODBC SQL DESCRIBE TABLE returns a columns array. Keep that
            // vendor shape strict so the app-owned bridge never trusts entry order.
            var columns = GetToken(table, "columns") as JArray;
            // A columns value that is present but not an array is rejected the same way as a
            // missing one.
            if (columns == null)
            {
                throw new FormatException("The DESCRIBE TABLE JSON does not contain a columns array.");
            }

            var parsedColumns = new List<DatabricksDescribeColumnMetadata>();
            // Columns keep the array order, and one bad entry fails the whole table rather than
            // being skipped.
            for (var index = 0; index < columns.Count; index++)
            {
                var column = columns[index] as JObject;
                if (column == null)
                {
                    throw new FormatException("Column metadata entry " + index + " must be an object.");
                }
                parsedColumns.Add(ParseColumn(column, index));
            }

            return new DatabricksDescribeTableMetadata
            {
                CatalogName = GetText(table, "catalog_name", "catalogName"),
                SchemaName = GetText(table, "schema_name", "schemaName"),
                TableName = GetText(table, "table_name", "tableName"),
                TableType = GetText(table, "type", "table_type", "tableType"),
                Provider = GetText(table, "provider"),
                Comment = GetText(table, "comment"),
                Location = GetText(table, "location"),
                Columns = parsedColumns.AsReadOnly(),
            };
        }

        /// <summary>
        /// Parses with the same metadata validation as <see cref="Parse"/>,
        /// returning false instead of throwing for malformed/unsafe metadata.
        /// </summary>
        public static bool TryParse(string json, out DatabricksDescribeTableMetadata metadata, out string error)
        {
            metadata = null;
            error = null;
            try
            {
                metadata = Parse(json);
                return true;
            }
            catch (Exception ex) when (
                ex is ArgumentException
                || ex is FormatException
                || ex is JsonException)
            {
                error = ex.Message;
                return false;
            }
        }

        private static DatabricksDescribeColumnMetadata ParseColumn(JObject column, int index)
        {
            var name = GetText(column, "name", "column_name", "columnName");
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new FormatException("Column metadata entry " + index + " has no name.");
            }

            // The first present key wins, even when its value is not usable; a JSON null type is
            // rejected.
            var typeToken = GetToken(column, "type", "data_type", "dataType", "full_data_type");
            if (typeToken == null || typeToken.Type == JTokenType.Null)
            {
                throw new FormatException("Column " + name + " has no type.");
            }

            var nested = ReadMetadataObject(column);
            // Top-level keys are searched before the nested metadata object, so a column-level
            // value overrides metadata.
            var defaultExpression = FirstText(column, nested, DefaultExpressionNames);
            var generationExpression = FirstText(column, nested, GenerationExpressionNames);

            var identityToken = GetToken(column, "identity", "identity_info", "identityInfo");
            var identityObject = identityToken as JObject;
            // Any one of a boolean flag, a truthy identity token or a delta.identity.* metadata
            // key marks the column as identity.
            var isIdentity = GetBoolean(column, defaultValue: false, "is_identity", "isIdentity")
                || IsTruthyIdentityToken(identityToken)
                || HasMetadataPrefix(nested, "delta.identity.");
            var identityGeneration = GetText(column,
                "identity_generation", "identityGeneration",
                "identity_generation_type", "identityGenerationType");
            if (identityObject != null)
            {
                identityGeneration = identityGeneration ?? GetText(identityObject,
                    "generation", "generation_type", "generationType");
            }
            // Inferred from allowExplicitInsert only when no explicit generation mode was found:
            // true maps to BY DEFAULT and false to ALWAYS.
            if (string.IsNullOrWhiteSpace(identityGeneration) && nested != null)
            {
                var generated = GetNullableBoolean(nested,
                    "delta.identity.allowExplicitInsert",
                    "identity.allowExplicitInsert",
                    "allowExplicitInsert");
                if (generated.HasValue)
                {
                    identityGeneration = generated.Value ? "BY DEFAULT" : "ALWAYS";
                }
            }

            // Some complex DESCRIBE entries have only textual identity
            // metadata, e.g. IDENTITY(1, 1). Detect that clause without
            // treating an unrelated column with the word IDENTITY as one.
            var identitySignal = string.Join(" ", new[]
            {
                defaultExpression,
                generationExpression,
                TokenText(identityToken),
            }.Where(item => !string.IsNullOrWhiteSpace(item)));
            // The joined text is checked for an identity clause; a match turns identity on even if
            // no flag said so.
            if (ContainsIdentityClause(identitySignal))
            {
                isIdentity = true;
                if (string.IsNullOrWhiteSpace(identityGeneration))
                {
                    identityGeneration = identitySignal.IndexOf(
                            "BY DEFAULT",
                            StringComparison.OrdinalIgnoreCase) >= 0
                        ? "BY DEFAULT"
                        : "ALWAYS";
                }
            }
            // Identity with no known mode falls back to ALWAYS, so IdentityGeneration is never
            // blank for identity columns.
            if (isIdentity && string.IsNullOrWhiteSpace(identityGeneration))
            {
                identityGeneration = "ALWAYS";
            }

            var generatedToken = GetToken(column, "generated", "is_generated", "isGenerated");
            // A non-boolean string in the generated flag is taken as the expression itself; "true"
            // and "false" are not.
            if (string.IsNullOrWhiteSpace(generationExpression)
                && generatedToken != null
                && generatedToken.Type == JTokenType.String
                && !IsBooleanText((string)generatedToken))
            {
                generationExpression = (string)generatedToken;
            }
            // Identity takes priority, so a column is never both identity and generated.
            var isGenerated = !isIdentity
                && (!string.IsNullOrWhiteSpace(generationExpression)
                    || GetBoolean(column, false, "generated", "is_generated", "isGenerated")
                    || generatedToken != null
                        && generatedToken.Type == JTokenType.Boolean
                        && (bool)generatedToken);

            return new DatabricksDescribeColumnMetadata
            {
                Name = name,
                DataType = RenderType(typeToken),
                RawTypeName = ReadRawTypeName(typeToken),
                IsNullable = GetBoolean(column, defaultValue: true,
                    "nullable", "is_nullable", "isNullable"),
                Comment = GetText(column, "comment"),
                DefaultExpression = defaultExpression,
                IsIdentity = isIdentity,
                IdentityGeneration = identityGeneration,
                IsGenerated = isGenerated,
                GenerationExpression = isIdentity ? null : generationExpression,
            };
        }

        private static JObject ReadMetadataObject(JObject column)
        {
            var metadata = GetToken(column, "metadata", "column_metadata", "columnMetadata");
            var metadataObject = metadata as JObject;
            if (metadataObject != null)
            {
                return metadataObject;
            }

            // Metadata given as JSON text is parsed only when it starts with a brace; bad JSON
            // yields null instead of an error.
            if (metadata != null && metadata.Type == JTokenType.String)
            {
                var text = ((string)metadata ?? string.Empty).Trim();
                if (text.StartsWith("{", StringComparison.Ordinal))
                {
                    try
                    {
                        return JObject.Parse(text);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Every name is tried on the primary object before the secondary one, so name order
        /// matters only within each object.
        /// </summary>
        private static string FirstText(JObject primary, JObject secondary, IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                var value = GetText(primary, name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            if (secondary != null)
            {
                foreach (var name in names)
                {
                    var value = GetText(secondary, name);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        private static string RenderType(JToken token)
        {
            if (token.Type == JTokenType.String)
            {
                return NormalizeSimpleType((string)token);
            }

            var value = token as JObject;
            if (value == null)
            {
                throw new FormatException("A column type must be a string or object.");
            }

            var typeName = GetText(value, "name", "type");
            if (string.IsNullOrWhiteSpace(typeName))
            {
                throw new FormatException("A column type object has no name.");
            }

            // Only these complex kinds keep their parameters; any other object name falls through
            // to the simple normalisation.
            switch (typeName.Trim().ToLowerInvariant())
            {
                case "decimal":
                    return "DECIMAL("
                        + RequiredInteger(value, "precision") + ","
                        + RequiredInteger(value, "scale") + ")";
                case "varchar":
                    return "VARCHAR(" + RequiredInteger(value, "length") + ")";
                case "char":
                    return "CHAR(" + RequiredInteger(value, "length") + ")";
                case "array":
                    return "ARRAY<" + RenderRequiredType(value, "element_type", "elementType") + ">";
                case "map":
                    return "MAP<"
                        + RenderRequiredType(value, "key_type", "keyType")
                        + ","
                        + RenderRequiredType(value, "value_type", "valueType")
                        + ">";
                case "struct":
                    // Databricks' metadata spells every element in a STRUCT as fields
                    // (including nested ARRAY/MAP/STRUCT elements as JSON objects).
                    var fields = GetToken(value, "fields") as JArray;
                    if (fields == null)
                    {
                        throw new FormatException("A STRUCT type has no fields array.");
                    }
                    var parts = new List<string>();
                    foreach (var rawField in fields)
                    {
                        var field = rawField as JObject;
                        if (field == null)
                        {
                            throw new FormatException("A STRUCT field must be an object.");
                        }
                        var fieldName = GetText(field, "name");
                        var fieldType = GetToken(field, "type");
                        if (string.IsNullOrWhiteSpace(fieldName) || fieldType == null)
                        {
                            throw new FormatException("A STRUCT field must have a name and type.");
                        }
                        // Field names are quoted and field types are rendered recursively, so
                        // nested ARRAY, MAP and STRUCT types rebuild fully.
                        parts.Add(DatabricksSqlDialect.QuoteIdentifier(fieldName) + ":" + RenderType(fieldType));
                    }
                    return "STRUCT<" + string.Join(",", parts) + ">";
                case "interval":
                    var startUnit = GetText(value, "start_unit", "startUnit");
                    var endUnit = GetText(value, "end_unit", "endUnit");
                    // Without both units the bare INTERVAL keyword is returned rather than a
                    // partial range.
                    if (string.IsNullOrWhiteSpace(startUnit) || string.IsNullOrWhiteSpace(endUnit))
                    {
                        return "INTERVAL";
                    }
                    return "INTERVAL " + startUnit.ToUpperInvariant() + " TO " + endUnit.ToUpperInvariant();
            }

            return NormalizeSimpleType(typeName);
        }

        private static string RenderRequiredType(JObject parent, params string[] names)
        {
            var value = GetToken(parent, names);
            if (value == null)
            {
                throw new FormatException("A complex column type is missing a nested type.");
            }
            return RenderType(value);
        }

        private static string NormalizeSimpleType(string value)
        {
            // Unknown names are only trimmed and upper-cased; for example "integer" becomes INT
            // and "string" becomes STRING.
            var text = (value ?? string.Empty).Trim();
            switch (text.ToLowerInvariant())
            {
                case "integer":
                    return "INT";
                case "long":
                    return "BIGINT";
                case "short":
                    return "SMALLINT";
                case "byte":
                    return "TINYINT";
                case "timestamp_ltz":
                    return "TIMESTAMP";
                default:
                    return text.ToUpperInvariant();
            }
        }

        private static string ReadRawTypeName(JToken token)
        {
            if (token.Type == JTokenType.String)
            {
                return (string)token;
            }

            var value = token as JObject;
            return value == null ? null : GetText(value, "name", "type");
        }

        private static int RequiredInteger(JObject value, string name)
        {
            var token = GetToken(value, name);
            int parsed;
            // Integers given as strings or numbers are both accepted, read with the invariant
            // culture; "10" and 10 both parse.
            if (token == null
                || !int.TryParse(TokenText(token), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                throw new FormatException("Column type " + name + " must be an integer.");
            }
            return parsed;
        }

        private static bool ContainsIdentityClause(string value)
        {
            // Requires " AS IDENTITY", "IDENTITY(" or exactly IDENTITY, so a name merely
            // containing the word does not match.
            return !string.IsNullOrWhiteSpace(value)
                && (value.IndexOf(" AS IDENTITY", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("IDENTITY(", StringComparison.OrdinalIgnoreCase) >= 0
                    || string.Equals(value.Trim(), "IDENTITY", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsTruthyIdentityToken(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }
            if (token.Type == JTokenType.Object)
            {
                return true;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return (bool)token;
            }
            // Any non-boolean text, such as an expression, counts as identity; boolean text counts
            // only when it is true.
            var text = TokenText(token);
            return !string.IsNullOrWhiteSpace(text)
                && (!IsBooleanText(text)
                    || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase));
        }

        private static bool HasMetadataPrefix(JObject metadata, string prefix)
        {
            return metadata != null
                && metadata.Properties().Any(property =>
                    property.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsBooleanText(string value)
        {
            bool ignored;
            return bool.TryParse(value, out ignored);
        }

        private static bool GetBoolean(JObject value, bool defaultValue, params string[] names)
        {
            var parsed = GetNullableBoolean(value, names);
            return parsed ?? defaultValue;
        }

        private static bool? GetNullableBoolean(JObject value, params string[] names)
        {
            var token = GetToken(value, names);
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return (bool)token;
            }
            if (token.Type == JTokenType.Integer)
            {
                // Numeric flags are read as booleans, with any non-zero value meaning true.
                return (long)token != 0;
            }
            bool parsed;
            return bool.TryParse(TokenText(token), out parsed) ? parsed : (bool?)null;
        }

        private static string GetText(JObject value, params string[] names)
        {
            return TokenText(GetToken(value, names));
        }

        private static JToken GetToken(JObject value, params string[] names)
        {
            if (value == null || names == null)
            {
                return null;
            }
            foreach (var name in names)
            {
                // Keys are matched case-insensitively, and the first name in the list that is
                // present wins.
                var token = value.GetValue(name, StringComparison.OrdinalIgnoreCase);
                if (token != null)
                {
                    return token;
                }
            }
            return null;
        }

        private static string TokenText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return null;
            }
            if (token.Type == JTokenType.String)
            {
                return (string)token;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return ((bool)token).ToString(CultureInfo.InvariantCulture);
            }
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            }
            // Complex values are returned as compact JSON text rather than null.
            return token.ToString(Formatting.None);
        }
    }
}
