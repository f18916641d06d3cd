/*
 * Keeps lookup tables fetched through IDataService in memory, one entry per combination of schema,
 * table, key column, display expression and filter. GetAsync and GetBlocking read the shared
 * dictionary under _gate and fetch from the service on a miss. A fetched table is capped at
 * MaxRows and flagged when cut, then its clashing labels are rewritten before it is stored.
 * MakeLabelsUnique and IsTruncated are static, so they also work on tables obtained elsewhere.
 * Clear and Invalidate drop stored entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ElroRia.Models;

namespace ElroRia.Services
{
    public class LookupCache
    {
        /// <summary>
        /// One extra row beyond this is requested, so a complete result can be told apart from a
        /// cut one.
        /// </summary>
        public const int MaxRows = 100000;
        public const string TruncatedProperty = "WbcLookupTruncated";

        private readonly IDataService _svc;
        /// <summary>
        /// A hit hands back the stored table instance itself, so every caller with the same key
        /// shares one object.
        /// </summary>
        private readonly Dictionary<string, DataTable> _cache = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new();

        public LookupCache(IDataService svc) { _svc = svc; }

        private static string Key(string schema, string table) => Key(schema, table, string.Empty, string.Empty, string.Empty);
        /// <summary>
        /// Joins the parts as schema.table|key|expression|filter with nulls turned into empty text,
        /// so null and "" share an entry; e.g. ("dbo", "Color", null, "ColorId", null) gives
        /// "dbo.Color|ColorId||". Invalidate relies on the schema.table| prefix.
        /// </summary>
        private static string Key(string schema, string table, string displayExpression, string targetKeyColumn, string filterPredicate)
        {
            var expression = displayExpression ?? string.Empty;
            return $"{schema}.{table}|{targetKeyColumn ?? string.Empty}|{expression}|{filterPredicate ?? string.Empty}";
        }

        public Task<DataTable> GetAsync(LookupMap map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            return GetAsync(map.TargetSchema, map.TargetTable, map.DisplayExpression, map.TargetKeyColumnName, map.FilterPredicate);
        }
        public Task<DataTable> GetAsync(string schema, string table) => GetAsync(schema, table, null);
        /// <summary>
        /// The lock is released before the service call, so two callers missing at once both query
        /// the service, and the later store replaces the earlier entry.
        /// </summary>
        public async Task<DataTable> GetAsync(string schema, string table, string? displayExpression, string? targetKeyColumn = null, string? filterPredicate = null)
        {
            var k = Key(schema, table, displayExpression, targetKeyColumn, filterPredicate);
            lock (_gate) if (_cache.TryGetValue(k, out var t)) return t;
             // Empty search text and MaxRows + 1 rows ordered by Code; the surplus row only
             // signals that more exist.
             var tb = await _svc.SearchLookupAsync(schema, table, "", MaxRows + 1, "Code ASC", displayExpression, targetKeyColumn, filterPredicate).ConfigureAwait(false);   
             // E.g. 100001 rows come back: the last is removed, leaving 100000, and the table is
             // flagged.
             if (tb != null && tb.Rows.Count > MaxRows) 
             { 
                tb.Rows.RemoveAt(tb.Rows.Count - 1); 
                tb.ExtendedProperties[TruncatedProperty] = true;
             } 
             MakeLabelsUnique(tb);
        
            lock (_gate) _cache[k] = tb;
            return tb;
        }


        /// <summary>
        /// A hit returns without leaving the calling thread. A miss runs GetAsync on the thread
        /// pool and blocks, so the wait does not need the caller's synchronization context.
        /// </summary>
        public DataTable GetBlocking(LookupMap map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            var key = Key(map.TargetSchema, map.TargetTable, map.DisplayExpression, map.TargetKeyColumnName, map.FilterPredicate);
            lock (_gate)
            {
                if (_cache.TryGetValue(key, out var cached))
                    return cached;
            }

            return Task.Run(() => GetAsync(map)).GetAwaiter().GetResult();
        }

        public static bool IsTruncated(DataTable? lookup) => lookup != null && lookup.ExtendedProperties.ContainsKey(TruncatedProperty);

        /// <summary>
        /// Tables lacking Label or Id are left alone. Non-blank labels are grouped after trimming,
        /// ignoring case. A group is rewritten only when it holds more than one distinct Id, and
        /// then every row in it becomes "label [id]": "Red" with Id 1 and "red " with Id 2 become
        /// "Red [1]" and "red [2]", while two "Red" rows sharing Id 1 stay unchanged.
        /// </summary>
        public static void MakeLabelsUnique(DataTable? lookup)
        {
            if (lookup == null || !lookup.Columns.Contains("Label") || !lookup.Columns.Contains("Id"))
                return;

            var duplicateGroups = lookup.Rows
                .Cast<DataRow>()
                .Where(row => row["Label"] != DBNull.Value && !string.IsNullOrWhiteSpace(System.Convert.ToString(row["Label"], System.Globalization.CultureInfo.InvariantCulture)))
                .GroupBy(row => System.Convert.ToString(row["Label"], System.Globalization.CultureInfo.InvariantCulture)!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Select(row => System.Convert.ToString(row["Id"], System.Globalization.CultureInfo.InvariantCulture)).Distinct(StringComparer.Ordinal).Count() > 1)
                .Select(group => group.ToList())
                .ToList();

            if (duplicateGroups.Count == 0)
                return;

            if (lookup.Columns["Label"].DataType != typeof(string))
            {
                ConvertLabelColumnToText(lookup);
            }

            lookup.Columns["Label"].ReadOnly = false;

            foreach (var group in duplicateGroups)
            {
                foreach (var row in group)
                {
                    var originalLabel = System.Convert.ToString(row["Label"], System.Globalization.CultureInfo.InvariantCulture)!.Trim();
                    var id = System.Convert.ToString(row["Id"], System.Globalization.CultureInfo.InvariantCulture)!;
                    row["Label"] = $"{originalLabel} [{id}]";
                }
            }
        }

        /// <summary>
        /// The values are copied as invariant text into a temporary column and the original is
        /// dropped. The copy is then renamed and moved back to the original position, because two
        /// columns cannot both be named Label.
        /// </summary>
        private static void ConvertLabelColumnToText(DataTable lookup)
        {
            var originalColumn = lookup.Columns["Label"];
            var originalOrdinal = originalColumn.Ordinal;

            var textColumn = new DataColumn("Label_text", typeof(string));
            lookup.Columns.Add(textColumn);

            foreach (DataRow row in lookup.Rows)
            {
                row[textColumn] = row[originalColumn] == DBNull.Value
                    ? DBNull.Value
                    : System.Convert.ToString(row[originalColumn], System.Globalization.CultureInfo.InvariantCulture)!;
            }

            lookup.Columns.Remove(originalColumn);
            textColumn.ColumnName = "Label";
            textColumn.SetOrdinal(originalOrdinal);
        }

        public void Clear() { lock (_gate) _cache.Clear(); }
        /// <summary>
        /// The trailing "|" makes every key variant of exactly this table match, while a table such
        /// as Colors survives an Invalidate of Color. Keys are collected first because removing
        /// entries while enumerating the dictionary throws.
        /// </summary>
        public void Invalidate(string schema, string table)
        {
            var p = $"{schema}.{table}|";
            lock (_gate)
            {
                var toRemove = new List<string>();
                foreach (var k in _cache.Keys)
                    if (k.StartsWith(p, StringComparison.OrdinalIgnoreCase)) toRemove.Add(k);
                foreach (var k in toRemove) _cache.Remove(k);
            }
        }

    }
}
