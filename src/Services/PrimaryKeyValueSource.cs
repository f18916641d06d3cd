/*
 * Maps primary key columns to the columns their values are read from. Resolve builds the map once
 * from the lookup maps, and Read and ColumnFor consult it for each row or table, falling back to
 * the key column itself.
 */
using System.Collections.Generic;
using System.Data;
using ElroRia.Models;

namespace ElroRia.Services
{
    /// <summary>
    /// Resolves which column supplies each primary key value.  For key columns
    /// that are foreign keys, the paired hidden ID column is used when present.
    /// </summary>
    public static class PrimaryKeyValueSource
    {
        public static Dictionary<string, string> Resolve(
            PrimaryKeyDefinition primaryKey,
            IEnumerable<LookupMap> fkMaps)
        {
            // Keys match case-insensitively. An undefined key or missing maps gives an empty map,
            // so every lookup falls back to the key column.
            var sources = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (primaryKey == null || !primaryKey.IsDefined || fkMaps == null)
                return sources;

            foreach (var map in fkMaps)
            {
                if (map == null || string.IsNullOrWhiteSpace(map.ColumnName))
                    continue;
                if (primaryKey.Contains(map.ColumnName))
                    sources[map.ColumnName] = map.HiddenIdColumnName;
            }
            return sources;
        }

        public static object Read(DataRow row, string keyColumn, IReadOnlyDictionary<string, string> sources)
        {
            if (row == null || string.IsNullOrWhiteSpace(keyColumn))
                return null;

            string source;
            if (sources != null
                && sources.TryGetValue(keyColumn, out source)
                && row.Table.Columns.Contains(source))
            {
                // The mapped column is used only when the row's table actually contains it.
                return row[source];
            }

            return row.Table.Columns.Contains(keyColumn) ? row[keyColumn] : null;
        }

        public static string ColumnFor(DataTable table, string keyColumn, IReadOnlyDictionary<string, string> sources)
        {
            string source;
            if (table != null && sources != null
                && sources.TryGetValue(keyColumn, out source)
                && table.Columns.Contains(source))
            {
                return source;
            }
            // Unlike Read, this returns the key column name even when the table lacks that column.
            return keyColumn;
        }
    }
}
