/*
 * Decides whether a lookup mapping can resolve the loaded source data against its lookup table.
 * Validate first runs structural checks, then samples distinct source values in NormalizeKey form.
 * It infers a value family for the source column and for the lookup Id column and rejects
 * incompatible pairs. Finally it counts how many samples occur among the normalized lookup Ids.
 * NormalizeKey is the shared canonical form, so BuildIdToLabelMap keys match the values used in
 * sampling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Data;
using ElroRia.Models;

namespace ElroRia.Services
{
    internal static class LookupMapValidator
    {
        /// <summary>
        /// Caps how many distinct source values Validate compares, however large the source table
        /// is.
        /// </summary>
        private const int MaxDistinctSampleValues = 200;
        /// <summary>
        /// With fewer distinct samples than this, a result of zero matches is still reported as
        /// valid.
        /// </summary>
        private const int MinimumSampleValuesForMatchHeuristic = 25;

        /// <summary>
        /// Returns at the first failed check, in the order written. An empty lookup table, or a
        /// source column with no non-blank values, counts as valid with zero counts. Sampling fails
        /// only when at least 25 samples exist and none matches: 30 samples with 0 matches gives
        /// Invalid with counts 30 and 0, while 10 samples with 0 matches gives Valid with counts 10
        /// and 0.
        /// </summary>
        public static ValidationResult Validate(
            LookupMap? map,
            IEnumerable<EntityColumn>? sourceColumns,
            DataTable? sourceData,
            DataTable? lookupData)
        {
            if (map == null)
                return ValidationResult.Invalid("Lookup metadata is missing.");

            if (sourceData == null)
                return ValidationResult.Invalid("Source data is not available.");

            if (!sourceData.Columns.Contains(map.ColumnName))
                return ValidationResult.Invalid($"Source column '{map.ColumnName}' is not available in the loaded data.");

            if (lookupData == null)
                return ValidationResult.Invalid("Lookup data could not be loaded.");

            if (!lookupData.Columns.Contains("Id"))
                return ValidationResult.Invalid("Lookup data does not contain an 'Id' column.");

            if (!lookupData.Columns.Contains("Label") && !lookupData.Columns.Contains("Code"))
                return ValidationResult.Invalid("Lookup data does not contain a display column.");

            if (lookupData.Rows.Count == 0)
                return ValidationResult.Valid();

            var sampleValues = CollectDistinctSourceValues(sourceData, map.ColumnName, MaxDistinctSampleValues);
            if (sampleValues.Count == 0)
                return ValidationResult.Valid();

            // The metadata column is found by case-insensitive name and may be absent, in which
            // case the family comes from the DataTable type or from the samples.
            var sourceColumn = sourceColumns?.FirstOrDefault(c => c != null &&
                c.ColumnName.Equals(map.ColumnName, StringComparison.OrdinalIgnoreCase));
            var sourceFamily = InferSourceFamily(sourceColumn, sourceData.Columns[map.ColumnName], sampleValues);
            var lookupIdFamily = InferLookupIdFamily(lookupData.Columns["Id"], lookupData.Rows.Cast<DataRow>());
            var mismatchReason = GetFamilyMismatchReason(sourceFamily, lookupIdFamily, sampleValues);
            if (!string.IsNullOrWhiteSpace(mismatchReason))
                return ValidationResult.Invalid(mismatchReason, sampleValues.Count);

            // This set is empty when every Id is blank, and that case is treated as valid.
            var lookupIds = BuildNormalizedIdSet(lookupData);
            if (lookupIds.Count == 0)
                return ValidationResult.Valid();

            var matchedCount = sampleValues.Count(value => lookupIds.Contains(value));
            if (sampleValues.Count >= MinimumSampleValuesForMatchHeuristic && matchedCount == 0)
            {
                return ValidationResult.Invalid(
                    $"0 of {sampleValues.Count} sampled source values matched the lookup key column.",
                    sampleValues.Count,
                    matchedCount);
            }

            return ValidationResult.Valid(sampleValues.Count, matchedCount);
        }

        /// <summary>
        /// Keys are normalized Ids compared without case. The label text comes from Label, or from
        /// Code when Label is absent. Rows with blank Ids are skipped, and when two rows normalize
        /// to the same Id the later row's label wins.
        /// </summary>
        public static Dictionary<string, string> BuildIdToLabelMap(DataTable? lookupData)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (lookupData == null || !lookupData.Columns.Contains("Id"))
                return result;

            var labelColumn = lookupData.Columns.Contains("Label")
                ? "Label"
                : lookupData.Columns.Contains("Code")
                    ? "Code"
                    : null;
            if (string.IsNullOrWhiteSpace(labelColumn))
                return result;

            foreach (DataRow row in lookupData.Rows)
            {
                var key = NormalizeKey(row["Id"]);
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                result[key] = System.Convert.ToString(row[labelColumn], CultureInfo.InvariantCulture) ?? string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Gives values from differently typed columns one text form so they can be compared. Guids
        /// use hyphenated "D" form, byte arrays use Base64, and numbers become invariant decimals
        /// without trailing zeros, so 5, 5L and 5.00m all give "5" and 2.50m gives "2.5". Text is
        /// trimmed, then reparsed as a Guid or a number, so " 007 " gives "7" and "1,000" gives
        /// "1000"; anything else stays as trimmed text. Null, DBNull and blank give the empty
        /// string, which callers treat as no value.
        /// </summary>
        public static string NormalizeKey(object? value)
        {
            if (value == null || value == DBNull.Value)
                return string.Empty;

            if (value is Guid guid)
                return guid.ToString("D");

            if (value is byte[] bytes)
                return System.Convert.ToBase64String(bytes);

            if (TryConvertToDecimal(value, out var decimalValue))
                return decimalValue.ToString("0.#############################", CultureInfo.InvariantCulture);

            var text = System.Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            if (Guid.TryParse(text, out var parsedGuid))
                return parsedGuid.ToString("D");

            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimalValue))
                return decimalValue.ToString("0.#############################", CultureInfo.InvariantCulture);

            return text;
        }

        /// <summary>
        /// Walks the rows in table order and keeps the first maxCount distinct non-blank normalized
        /// values, deduplicated without case. It stops as soon as the cap is reached.
        /// </summary>
        private static List<string> CollectDistinctSourceValues(DataTable sourceData, string columnName, int maxCount)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow row in sourceData.Rows)
            {
                var normalized = NormalizeKey(row[columnName]);
                if (string.IsNullOrWhiteSpace(normalized) || !seen.Add(normalized))
                    continue;

                result.Add(normalized);
                if (result.Count >= maxCount)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Uses the same normalization as the samples, so the Contains test in Validate compares
        /// like forms.
        /// </summary>
        private static HashSet<string> BuildNormalizedIdSet(DataTable lookupData)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (lookupData == null || !lookupData.Columns.Contains("Id"))
                return result;

            foreach (DataRow row in lookupData.Rows)
            {
                var normalized = NormalizeKey(row["Id"]);
                if (!string.IsNullOrWhiteSpace(normalized))
                    result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// The declared metadata type wins, then the DataTable column type. The samples are
        /// inspected only when both say Unknown.
        /// </summary>
        private static ValueFamily InferSourceFamily(
            EntityColumn? sourceColumn,
            DataColumn? sourceDataColumn,
            IEnumerable<string>? sampleValues)
        {
            var byClr = InferFamilyFromClrTypeName(sourceColumn?.DataType);
            if (byClr != ValueFamily.Unknown)
                return byClr;

            var byDataTable = InferFamilyFromType(sourceDataColumn?.DataType);
            if (byDataTable != ValueFamily.Unknown)
                return byDataTable;

            return InferFamilyFromSamples(sampleValues);
        }

        /// <summary>
        /// Lookup rows have no metadata, so the column type is tried first, then the raw Id text of
        /// the rows, not its normalized form.
        /// </summary>
        private static ValueFamily InferLookupIdFamily(DataColumn? idColumn, IEnumerable<DataRow>? rows)
        {
            var byDataTable = InferFamilyFromType(idColumn?.DataType);
            if (byDataTable != ValueFamily.Unknown)
                return byDataTable;

            return InferFamilyFromSamples(rows?.Select(row => System.Convert.ToString(row["Id"], CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Matches exact, case-sensitive short names after trimming. A qualified name such as
        /// "System.Int32", or an unlisted one such as UInt32, yields Unknown.
        /// </summary>
        private static ValueFamily InferFamilyFromClrTypeName(string? clrTypeName)
        {
            if (string.IsNullOrWhiteSpace(clrTypeName))
                return ValueFamily.Unknown;

            switch (clrTypeName.Trim())
            {
                case "String":
                    return ValueFamily.String;
                case "Guid":
                    return ValueFamily.Guid;
                case "Boolean":
                    return ValueFamily.Boolean;
                case "Byte":
                case "SByte":
                case "Int16":
                case "Int32":
                case "Int64":
                    return ValueFamily.Integral;
                case "Double":
                case "Single":
                case "Decimal":
                    return ValueFamily.Decimal;
                case "DateTime":
                case "TimeSpan":
                case "DateTimeOffset":
                    return ValueFamily.DateTime;
                case "Byte[]":
                    return ValueFamily.Binary;
                default:
                    return ValueFamily.Unknown;
            }
        }

        /// <summary>
        /// Only the listed types are recognized. Others, such as sbyte or uint, yield Unknown and
        /// leave the decision to the samples.
        /// </summary>
        private static ValueFamily InferFamilyFromType(Type? type)
        {
            if (type == null)
                return ValueFamily.Unknown;

            if (type == typeof(string))
                return ValueFamily.String;

            if (type == typeof(Guid))
                return ValueFamily.Guid;

            if (type == typeof(bool))
                return ValueFamily.Boolean;

            if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long))
                return ValueFamily.Integral;

            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
                return ValueFamily.Decimal;

            if (type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan))
                return ValueFamily.DateTime;

            if (type == typeof(byte[]))
                return ValueFamily.Binary;

            return ValueFamily.Unknown;
        }

        /// <summary>
        /// Decides from the first non-blank value alone, testing Guid, then bool, then number, then
        /// date, and calling anything else String. For example, "12" and "12.0" give Integral,
        /// "12.5" Decimal, "true" Boolean and "abc" String. With no non-blank value the result is
        /// Unknown.
        /// </summary>
        private static ValueFamily InferFamilyFromSamples(IEnumerable<string>? values)
        {
            foreach (var raw in values ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                if (Guid.TryParse(raw, out _))
                    return ValueFamily.Guid;

                if (bool.TryParse(raw, out _))
                    return ValueFamily.Boolean;

                if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue))
                    return decimal.Truncate(decimalValue) == decimalValue ? ValueFamily.Integral : ValueFamily.Decimal;

                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out _))
                    return ValueFamily.DateTime;

                return ValueFamily.String;
            }

            return ValueFamily.Unknown;
        }

        /// <summary>
        /// Returns null when the pair is acceptable or either side is Unknown. Outside Binary, Guid
        /// and DateTime, only one case is rejected: a Decimal source with a fractional sample
        /// against an Integral key. String, Boolean and other numeric pairings pass.
        /// </summary>
        private static string? GetFamilyMismatchReason(
            ValueFamily sourceFamily,
            ValueFamily lookupIdFamily,
            IEnumerable<string> sampleValues)
        {
            if (sourceFamily == ValueFamily.Unknown || lookupIdFamily == ValueFamily.Unknown)
                return null;

            // Binary, Guid and DateTime each demand the same family on both sides, except that a
            // String side whose sampled values all read as Guids may pair with Guid; this is checked
            // in that order, so Binary against Guid reports the Binary message.
            if (sourceFamily == ValueFamily.Binary || lookupIdFamily == ValueFamily.Binary)
            {
                if (sourceFamily != lookupIdFamily)
                    return "The source column type is incompatible with the lookup key type.";
                return null;
            }

            if (sourceFamily == ValueFamily.Guid || lookupIdFamily == ValueFamily.Guid)
            {
                // Reads only the sampled source values, whichever side is the String one.
                // Normalized Guid samples always parse, so a Guid source against a String key
                // passes, while a String source with one non-Guid sample against a Guid key fails.
                var stringHoldsGuids = (sourceFamily == ValueFamily.String || lookupIdFamily == ValueFamily.String)
                    && (sampleValues ?? Enumerable.Empty<string>()).All(value => Guid.TryParse(value, out _));
                if (sourceFamily != lookupIdFamily && !stringHoldsGuids)
                    return "The source column is not compatible with the lookup key type.";
                return null;
            }

            if (sourceFamily == ValueFamily.DateTime || lookupIdFamily == ValueFamily.DateTime)
            {
                if (sourceFamily != lookupIdFamily)
                    return "Date/time columns cannot be matched to this lookup key type.";
                return null;
            }

            if ((sourceFamily == ValueFamily.Decimal && lookupIdFamily == ValueFamily.Integral)
                || (sourceFamily == ValueFamily.Integral && lookupIdFamily == ValueFamily.Decimal))
            {
                var hasFractional = (sampleValues ?? Enumerable.Empty<string>()).Any(value =>
                    decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue) &&
                    decimal.Truncate(decimalValue) != decimalValue);

                if (hasFractional && lookupIdFamily == ValueFamily.Integral)
                    return "The source column contains fractional values but the lookup key column is integral.";
            }

            return null;
        }

        /// <summary>
        /// Accepts only numeric primitive types; strings, booleans, chars and dates return false,
        /// so NormalizeKey falls back to its text handling. A conversion that throws, such as for a
        /// NaN or infinite double, also returns false.
        /// </summary>
        private static bool TryConvertToDecimal(object value, out decimal result)
        {
            result = default;
            if (value == null || value == DBNull.Value)
                return false;

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    try
                    {
                        result = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
            }

            return false;
        }

        /// <summary>
        /// Coarse value categories compared by GetFamilyMismatchReason; Unknown means no evidence
        /// and turns that comparison off.
        /// </summary>
        private enum ValueFamily
        {
            Unknown,
            String,
            Guid,
            Boolean,
            Integral,
            Decimal,
            DateTime,
            Binary
        }

        /// <summary>
        /// An immutable outcome built only through Valid and Invalid, with Reason null when valid.
        /// The counts are whatever the returning check supplied, zero by default; a family
        /// mismatch, for example, reports its sample count with a match count of 0.
        /// </summary>
        internal sealed class ValidationResult
        {
            private ValidationResult(bool isValid, string? reason, int sampleCount, int matchCount)
            {
                IsValid = isValid;
                Reason = reason;
                SampleCount = sampleCount;
                MatchCount = matchCount;
            }

            public bool IsValid { get; }
            public string? Reason { get; }
            public int SampleCount { get; }
            public int MatchCount { get; }

            public static ValidationResult Valid(int sampleCount = 0, int matchCount = 0) =>
                new ValidationResult(true, null, sampleCount, matchCount);

            public static ValidationResult Invalid(string reason, int sampleCount = 0, int matchCount = 0) =>
                new ValidationResult(false, reason, sampleCount, matchCount);
        }
    }
}
