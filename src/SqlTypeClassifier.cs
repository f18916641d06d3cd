/*
 * Sorts type names reported by a database provider or the .NET layer into behaviour groups: date,
 * numeric, string, boolean and binary. Every public predicate first reduces the name through
 * BaseType, which trims it, drops anything from the first parenthesis on and lowercases it, then
 * tests that base name against one case-insensitive set. A null, empty or whitespace name is false
 * for every group. Because the sets ignore case, entries such as "String" and "string" match the
 * same lowercased base name.
 */
using System;
using System.Collections.Generic;

namespace ElroRia
{
    /// <summary>
    /// Classifies database type names into behavioural groups so the rest of the add-in does
    /// not need an exhaustive, provider-specific switch. SQL Server reports names such as
    /// <c>nvarchar</c>, PostgreSQL reports <c>character varying</c>, and the .NET layer adds
    /// canonical aliases such as <c>String</c>. The classifier normalizes all three families.
    /// </summary>
    public static class SqlTypeClassifier
    {
        private static readonly HashSet<string> PureDate = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "date"
        };

        /// <summary>
        /// Multi-word timestamp names from several providers and the .NET names are listed here;
        /// IsDateLike accepts these together with PureDate, while IsPureDate accepts only "date".
        /// </summary>
        private static readonly HashSet<string> DateTimeLike = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "datetime", "datetime2", "smalldatetime", "datetimeoffset",
            "timestamp_ltz", "timestamp_ntz", "timestamp without time zone", "timestamp with time zone",
            "DateTime", "DateTimeOffset"
        };

        private static readonly HashSet<string> NumericTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "money", "smallmoney",
            "float", "real", "integer", "double precision", "oid",
            "Byte", "SByte", "Int16", "Int32", "Int64", "Decimal", "Single", "Double"
        };

        /// <summary>
        /// Besides character types, JSON, XML and "uuid" also count as text, so
        /// LookupKeyNormalizer.IsTextKeyColumn treats a column of any of these types as keyed by
        /// text.
        /// </summary>
        private static readonly HashSet<string> StringTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "char", "nchar", "varchar", "nvarchar", "text", "ntext",
            "string", "character varying", "character", "citext", "name", "json", "jsonb", "xml", "uuid",
            "String"
        };

        private static readonly HashSet<string> BooleanTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bit", "boolean", "Boolean"
        };

        /// <summary>
        /// A plain "timestamp" name lands here rather than in a date set, because DateTimeLike
        /// lists only the longer timestamp names.
        /// </summary>
        private static readonly HashSet<string> BinaryTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "binary", "varbinary", "image", "timestamp", "rowversion", "bytea", "Byte[]"
        };

        /// <summary>Strips a trailing length/precision specifier such as "(50)" or "(10,2)".</summary>
        private static string BaseType(string? sqlType)
        {
            // A null, empty or whitespace name yields null, and every predicate turns that into
            // false.
            if (string.IsNullOrWhiteSpace(sqlType))
                return null;

            var stripped = sqlType.Trim();
            // Only the text before the first '(' is kept, so "decimal(10,2)" becomes "decimal" and
            // "character varying(50)" becomes "character varying".
            var paren = stripped.IndexOf('(');
            if (paren >= 0)
                stripped = stripped.Substring(0, paren);

            return stripped.ToLowerInvariant();
        }

        /// <summary>True only for a pure calendar date.</summary>
        public static bool IsPureDate(string? sqlType)
        {
            var baseType = BaseType(sqlType);
            return baseType != null && PureDate.Contains(baseType);
        }

        public static bool IsDateLike(string? sqlType)
        {
            var baseType = BaseType(sqlType);
            return baseType != null && (PureDate.Contains(baseType) || DateTimeLike.Contains(baseType));
        }

        public static bool IsNumeric(string? sqlType)
        {
            var baseType = BaseType(sqlType);
            return baseType != null && NumericTypes.Contains(baseType);
        }

        /// <summary>
        /// IsExactNumeric removes these names, but it also requires membership in NumericTypes, so
        /// a name missing from that set is never exact.
        /// </summary>
        private static readonly HashSet<string> ApproximateNumericTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "float", "real", "double precision", "double", "Single", "Double"
        };

        public static bool IsExactNumeric(string? sqlType)
        {
            var baseType = BaseType(sqlType);
            // For example, "numeric(18,4)" reduces to "numeric", which is numeric and not
            // approximate, so the result is true; "real" is numeric but approximate, so it gives
            // false.
            return baseType != null && NumericTypes.Contains(baseType) && !ApproximateNumericTypes.Contains(baseType);
        }

        private static readonly HashSet<string> WideExactNumericTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bigint", "decimal", "numeric", "money", "Int64", "UInt64", "Decimal"
        };

        /// <summary>
        /// True for exact numeric types whose values can exceed 15 significant digits and
        /// therefore lose identity once forced into Excel's double-precision numeric cells.
        /// </summary>
        public static bool CanExceedExcelPrecision(string? sqlType)
        {
            // Only membership in the wide set is checked: "bigint" gives true, while "int" gives
            // false because 32-bit values always fit in a double exactly.
            var baseType = BaseType(sqlType);
            return baseType != null && WideExactNumericTypes.Contains(baseType);
        }

        public static bool IsString(string? sqlType)
        {
            var baseType = BaseType(sqlType);
            return baseType != null && StringTypes.Contains(baseType);
        }

        public static bool IsBoolean(string? sqlType)
        {
            var baseType = BaseType(sqlType);
            return baseType != null && BooleanTypes.Contains(baseType);
        }

        public static bool IsBinary(string? sqlType)
        {
            var baseType = BaseType(sqlType);
            return baseType != null && BinaryTypes.Contains(baseType);
        }
    }
}
