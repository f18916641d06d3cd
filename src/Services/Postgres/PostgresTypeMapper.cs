/*
 * Turns information_schema column metadata into a PostgresColumnType carrying the SQL type text, a
 * CLR type name, an optional Npgsql parameter type and a read-only flag with its reason. Map
 * decides on udt_name first and falls back on data_type for user-defined, range and unknown types.
 * DbTypeFor works backwards from the SqlDataType text Map emits, stripping lengths and precisions
 * with BaseType; for each writable name Map's switch emits, it returns the same parameter type Map
 * chose.
 */
using System;
using System.Data;
using System.Globalization;
using NpgsqlTypes;

namespace ElroRia.Services.Postgres
{
    // Maps normalized pg_catalog type names (from information_schema / pg_type) into the existing
    // save/validate type vocabulary. Postgres round-trips nearly every scalar, so writes are allowed
    // everywhere a registry type exists; types with no lossless Excel representation are read-only.
    public sealed class PostgresColumnType
    {
        /// <summary>
        /// SQL type text as Map emits it, with any length or precision, such as varchar(50) or
        /// numeric(10,2).
        /// </summary>
        public string SqlDataType { get; set; }
        /// <summary>
        /// CLR type given by name as a string, e.g. Int32 or Byte[].
        /// </summary>
        public string ClrType { get; set; }
        /// <summary>
        /// Null means the value is bound as text and cast by the server.
        /// </summary>
        public NpgsqlDbType? DbType { get; set; }
        /// <summary>
        /// Set only by ReadOnlyType, together with the reason text.
        /// </summary>
        public bool ReadOnly { get; set; }
        public string ReadOnlyReason { get; set; }
    }

    public static class PostgresTypeMapper
    {
        // dataType/udtName come from information_schema.columns (data_type / udt_name); maxLength,
        // precision and scale from character_maximum_length / numeric_precision / numeric_scale.
        public static PostgresColumnType Map(string dataType, string udtName, int? maxLength, int? precision, int? scale)
        {
            // Both names are trimmed and lower-cased, and null becomes empty, so the comparisons
            // below need no null checks.
            string dt = (dataType ?? string.Empty).Trim().ToLowerInvariant();
            string udt = (udtName ?? string.Empty).Trim().ToLowerInvariant();

            // Postgres names array types with a leading underscore, such as _int4 for int4[]; any
            // array is read-only as String whatever its element type.
            if (dt == "array" || udt.StartsWith("_", StringComparison.Ordinal))
            {
                return ReadOnlyType("array", "String", "Array values are displayed read-only in this version.");
            }

            switch (udt)
            {
                case "int2": return Type("smallint", "Int16", NpgsqlDbType.Smallint);
                case "int4": return Type("int", "Int32", NpgsqlDbType.Integer);
                case "int8": return Type("bigint", "Int64", NpgsqlDbType.Bigint);
                case "numeric": return Type(ComposeNumeric(precision, scale), "Decimal", NpgsqlDbType.Numeric);
                case "money": return Type("money", "Decimal", NpgsqlDbType.Money);
                case "float4": return Type("real", "Single", NpgsqlDbType.Real);
                // float8 becomes "float", which DbTypeFor maps back to Double.
                case "float8": return Type("float", "Double", NpgsqlDbType.Double);
                case "bool": return Type("boolean", "Boolean", NpgsqlDbType.Boolean);
                // A length is appended only when known: bpchar with 10 gives char(10), varchar
                // without a limit gives varchar.
                case "bpchar": return Type(maxLength.HasValue ? "char(" + maxLength.Value.ToString(CultureInfo.InvariantCulture) + ")" : "char", "String", NpgsqlDbType.Char);
                case "varchar": return Type(maxLength.HasValue ? "varchar(" + maxLength.Value.ToString(CultureInfo.InvariantCulture) + ")" : "varchar", "String", NpgsqlDbType.Varchar);
                case "text": return Type("text", "String", NpgsqlDbType.Text);
                case "citext": return Type("citext", "String", NpgsqlDbType.Citext);
                case "name": return Type("name", "String", NpgsqlDbType.Name);
                case "date": return Type("date", "DateTime", NpgsqlDbType.Date);
                // Spelled out in full because DbTypeFor matches on these exact strings.
                case "timestamp": return Type("timestamp without time zone", "DateTime", NpgsqlDbType.Timestamp);
                case "timestamptz": return Type("timestamp with time zone", "DateTime", NpgsqlDbType.TimestampTz);
                case "time": return Type("time", "TimeSpan", NpgsqlDbType.Time);
                case "timetz": return ReadOnlyType("time with time zone", "String", "Time-with-zone values are displayed read-only in this version.");
                case "uuid": return Type("uuid", "Guid", NpgsqlDbType.Uuid);
                case "json": return Type("json", "String", NpgsqlDbType.Json);
                case "jsonb": return Type("jsonb", "String", NpgsqlDbType.Jsonb);
                case "xml": return Type("xml", "String", NpgsqlDbType.Xml);
                case "bytea": return ReadOnlyType("bytea", "Byte[]", "Binary values are displayed read-only in this version.");
                // oid is an unsigned 32-bit value, so it is carried as Int64 to hold its full
                // range.
                case "oid": return Type("oid", "Int64", NpgsqlDbType.Oid);
                case "interval": return ReadOnlyType("interval", "String", "Interval values are displayed read-only in this version.");
                // Network address types are writable but get no typed parameter; they bind as text
                // and the server casts them to the column type.
                case "inet": return Type("inet", "String", null);
                case "cidr": return Type("cidr", "String", null);
                case "macaddr": return Type("macaddr", "String", null);
            }

            // Reached only when udt_name matched no case above.
            if (dt == "user-defined")
            {
                // Enums and domains: readable and writable, bound as text.
                return Type(udt, "String", null);
            }

            // Catches names such as int4range or tstzmultirange; they keep udt_name as
            // SqlDataType.
            if (dt.EndsWith("range", StringComparison.Ordinal) || udt.EndsWith("range", StringComparison.Ordinal) || udt.EndsWith("multirange", StringComparison.Ordinal))
            {
                return ReadOnlyType(udt, "String", "Range values are displayed read-only in this version.");
            }

            // Any other type is read-only as String, named by udt_name or by data_type when
            // udt_name is empty.
            return ReadOnlyType(udt.Length > 0 ? udt : dt, "String", "Values of type '" + (udt.Length > 0 ? udt : dt) + "' are displayed read-only in this version.");
        }

        private static string ComposeNumeric(int? precision, int? scale)
        {
            // A missing or non-positive precision gives bare numeric; a missing scale counts as 0,
            // so (10, null) gives numeric(10,0) and (10, 2) gives numeric(10,2).
            if (precision.HasValue && precision.Value > 0)
            {
                return "numeric(" + precision.Value.ToString(CultureInfo.InvariantCulture) + "," + (scale ?? 0).ToString(CultureInfo.InvariantCulture) + ")";
            }
            return "numeric";
        }

        private static PostgresColumnType Type(string sqlType, string clrType, NpgsqlDbType? dbType)
        {
            return new PostgresColumnType { SqlDataType = sqlType, ClrType = clrType, DbType = dbType };
        }

        private static PostgresColumnType ReadOnlyType(string sqlType, string clrType, string reason)
        {
            // DbType is always null here, so read-only columns never get a typed parameter.
            return new PostgresColumnType { SqlDataType = sqlType, ClrType = clrType, DbType = null, ReadOnly = true, ReadOnlyReason = reason };
        }

        // Maps a column's SQL type to its Npgsql parameter type, or null to bind the value as
        // text with a server-side cast (enums, network types, ...).
        public static NpgsqlDbType? DbTypeFor(string sqlDataType)
        {
            // Length and precision are cut off first, so varchar(50) and numeric(10,2) match
            // varchar and numeric.
            string t = BaseType(sqlDataType);
            switch (t)
            {
                case "smallint": return NpgsqlDbType.Smallint;
                case "int": return NpgsqlDbType.Integer;
                case "bigint": return NpgsqlDbType.Bigint;
                case "numeric": return NpgsqlDbType.Numeric;
                case "money": return NpgsqlDbType.Money;
                case "real": return NpgsqlDbType.Real;
                case "float": return NpgsqlDbType.Double;
                case "boolean": return NpgsqlDbType.Boolean;
                case "char": return NpgsqlDbType.Char;
                case "varchar": return NpgsqlDbType.Varchar;
                case "text": return NpgsqlDbType.Text;
                case "citext": return NpgsqlDbType.Citext;
                case "name": return NpgsqlDbType.Name;
                case "date": return NpgsqlDbType.Date;
                case "timestamp without time zone": return NpgsqlDbType.Timestamp;
                case "timestamp with time zone": return NpgsqlDbType.TimestampTz;
                case "time": return NpgsqlDbType.Time;
                case "uuid": return NpgsqlDbType.Uuid;
                case "json": return NpgsqlDbType.Json;
                case "jsonb": return NpgsqlDbType.Jsonb;
                case "xml": return NpgsqlDbType.Xml;
                case "oid": return NpgsqlDbType.Oid;
                // Unknown names, read-only types such as interval, and enums, domains and network
                // types all come back null.
                default: return null;
            }
        }

        // true when DbTypeFor is null, so binding uses text with a server-side cast.
        public static bool ReadAsText(string sqlDataType)
        {
            // Also true for blank or unrecognized names, since those map to null too.
            return DbTypeFor(sqlDataType) == null;
        }

        public static string BaseType(string sqlType)
        {
            // Null or blank gives an empty string, which matches no DbTypeFor case.
            if (string.IsNullOrWhiteSpace(sqlType)) return string.Empty;
            string t = sqlType.Trim().ToLowerInvariant();
            int paren = t.IndexOf('(');
            // Cuts at the first '(' after trimming and lower-casing: " NUMERIC(10,2) " gives
            // numeric.
            if (paren >= 0) return t.Substring(0, paren);
            return t;
        }
    }
}
