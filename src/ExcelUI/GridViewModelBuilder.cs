/*
 * Turns a raw SELECT result into the grid's DataTable. System columns come first: a row key, a
 * base64 row version, one hidden id column per FK map, then delete and status markers. The display
 * columns follow in the order of a sorted plan. Each raw row is copied into these columns: FK ids
 * become labels through id-to-label maps built once per Build call, and other values are copied
 * with nulls replaced by an empty value that suits the column's type. The primary key is parsed
 * once in the constructor, and Build reads only fields, so it can be called again for another
 * result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElroRia.Models;
using ElroRia.Services;

namespace ElroRia.ExcelUI
{
    /// <summary>
    /// Builds the in-memory DataTable that drives the Excel grid from a raw SELECT
    /// result and the entity's metadata. Kept free of Excel-COM types.
    /// </summary>
    /// <remarks>
    /// Sheet columns are collected from the primary key columns, the foreign-key
    /// display columns and every remaining visible column, then sorted by
    /// <see cref="EntityColumn.DisplayOrder"/> (falling back to the ordinal
    /// position) with the header name as the tie-breaker.
    /// </remarks>
    public class GridViewModelBuilder
    {
        private readonly EntityInfo _entity;
        private readonly List<EntityColumn> _cols;
        private readonly List<LookupMap> _fkMaps;
        private readonly LookupCache _lookups;
        private readonly PrimaryKeyDefinition _primaryKey;

        public GridViewModelBuilder(
            EntityInfo entity,
            List<EntityColumn> cols,
            List<LookupMap> fkMaps,
            LookupCache lookups)
        {
            _entity = entity ?? throw new ArgumentNullException(nameof(entity));
            _cols = cols ?? throw new ArgumentNullException(nameof(cols));
            // A null FK map list becomes empty, so every FK loop in Build runs zero times. Entity,
            // columns and lookups must not be null.
            _fkMaps = fkMaps ?? new List<LookupMap>();
            _lookups = lookups ?? throw new ArgumentNullException(nameof(lookups));
            // The parsed key drives three things: the PK entries of the display plan, which
            // metadata columns are skipped, and how each row's __RowKey is built.
            _primaryKey = PrimaryKeyDefinition.Parse(_entity.PrimaryKeyColumn);
        }

        public DataTable Build(DataTable raw)
        {
            if (raw == null)
            {
                throw new ArgumentNullException(nameof(raw));
            }

            // The display-name dictionary below needs display names that are unique ignoring case.
            // A duplicate makes ToDictionary throw ArgumentException before any column is added.
            var vm = new DataTable();

            // Lookup: display header -> FK map.
            var displayColumns = _fkMaps
                .Where(map => map != null && !string.IsNullOrWhiteSpace(map.DisplayColumnName))
                .ToDictionary(
                    map => map.DisplayColumnName,
                    map => map,
                    StringComparer.OrdinalIgnoreCase);

            // Built once here and reused for every row. Building it blocks on the lookup cache for
            // each FK map.
            var lookupLabelMaps = BuildLookupLabelMaps();

            // System columns.
            vm.Columns.Add("__RowKey", typeof(string));
            vm.Columns.Add("RowVersion", typeof(string));

            foreach (var fkMap in _fkMaps)
            {
                // Typed object so the raw key keeps whatever type the query returned. A name that
                // clashes with an existing column makes Columns.Add throw DuplicateNameException.
                vm.Columns.Add(fkMap.HiddenIdColumnName, typeof(object));
            }

            vm.Columns.Add("__Delete", typeof(string));
            vm.Columns.Add("__Status", typeof(string));

            // Collect primary key columns, FK display columns, then the rest.
            // The order value is DisplayOrder, falling back to the ordinal position.
            var displayPlan = new List<(string HeaderName, string ColumnName, int Order)>();

            foreach (var pkColumnName in _primaryKey.Columns)
            {
                var pkColumn = _cols.FirstOrDefault(c => c.ColumnName.Equals(pkColumnName, StringComparison.OrdinalIgnoreCase));
                if (pkColumn != null)
                {
                    // A primary key name that is absent from the column metadata is left out of
                    // the plan without error. PK columns are planned even when they are not
                    // visible.
                    displayPlan.Add((pkColumn.ColumnName, pkColumn.ColumnName, pkColumn.DisplayOrder ?? pkColumn.OrdinalPosition));
                }
            }

            foreach (var fkMap in _fkMaps)
            {
                var fkColumn = _cols.FirstOrDefault(c => c.ColumnName.Equals(fkMap.ColumnName, StringComparison.OrdinalIgnoreCase));
                // An FK column missing from the metadata gets order 1000, so it sorts after
                // columns whose order is below 1000.
                int order = fkColumn?.DisplayOrder ?? fkColumn?.OrdinalPosition ?? 1000;
                displayPlan.Add((fkMap.DisplayColumnName, fkMap.ColumnName, order));
            }

            foreach (var c in _cols)
            {
                // Skipped here are PK columns (already planned), the row version column under both
                // the fixed name and the entity's configured name, FK source columns (shown
                // through their display header) and hidden columns.
                if (_primaryKey.Contains(c.ColumnName)) continue;
                if (c.ColumnName.Equals("RowVersion", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(_entity.RowVersionColumn) &&
                    c.ColumnName.Equals(_entity.RowVersionColumn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (_fkMaps.Any(m => m.ColumnName.Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))) continue;
                if (!c.IsVisible) continue;
                displayPlan.Add((c.ColumnName, c.ColumnName, c.DisplayOrder ?? c.OrdinalPosition));
            }

            // Keep the first entry for each header, then sort by order and header name.
            displayPlan = displayPlan
                .GroupBy(x => x.HeaderName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Order)
                .ThenBy(x => x.HeaderName)
                .ToList();

            // Grouping keeps the first entry in insertion order, so a PK entry beats an FK display
            // or plain column with the same header. Sorting is by Order, then by the default
            // string comparer on the header; for example B(order 1) comes before A(order 2).
            foreach (var column in displayPlan)
            {
                vm.Columns.Add(column.HeaderName, ResolveViewModelColumnType(column));
            }

            foreach (DataRow r in raw.Rows)
            {
                var row = vm.NewRow();
                // A PK column missing from the raw result contributes null to the key.
                row["__RowKey"] = _primaryKey.CreateRowKey(columnName => raw.Columns.Contains(columnName) ? r[columnName] : null, true);

                if (!string.IsNullOrEmpty(_entity.RowVersionColumn) && raw.Columns.Contains(_entity.RowVersionColumn))
                {
                    // The raw row version must be a byte array, or the cast throws
                    // InvalidCastException. For example, 8 bytes encode to a 12-character base64
                    // string.
                    row["RowVersion"] = (r[_entity.RowVersionColumn] == DBNull.Value) ? "" : Convert.ToBase64String((byte[])r[_entity.RowVersionColumn]);
                }
                else
                {
                    row["RowVersion"] = "";
                }

                foreach (var fkMap in _fkMaps)
                {
                    if (raw.Columns.Contains(fkMap.ColumnName))
                    {
                        // If the raw result lacks the FK column, the hidden id is not set and
                        // keeps the new row's default.
                        row[fkMap.HiddenIdColumnName] = r[fkMap.ColumnName] == DBNull.Value ? DBNull.Value : r[fkMap.ColumnName];
                    }
                }

                row["__Delete"] = "";
                row["__Status"] = "";

                foreach (var column in displayPlan)
                {
                    // FK display headers never copy the raw id. A missing source column shows
                    // <COL_NOT_FOUND>, a null id shows an empty string, and an id with no label,
                    // or with no map at all, shows <LOOKUP_FAILED>.
                    if (displayColumns.TryGetValue(column.HeaderName, out var mapping))
                    {
                        if (!raw.Columns.Contains(mapping.ColumnName))
                        {
                            row[column.HeaderName] = "<COL_NOT_FOUND>";
                            continue;
                        }

                        var cv = r[mapping.ColumnName];
                        if (cv == null || cv == DBNull.Value)
                        {
                            row[column.HeaderName] = "";
                            continue;
                        }

                        // idToLabel stays null when no map was built for this column, such as for
                        // a map skipped for its blank column name.
                        lookupLabelMaps.TryGetValue(mapping.ColumnName, out var idToLabel);
                        // Normalizing the id puts it in the same key form used when the
                        // id-to-label map was built.
                        var key = LookupMapValidator.NormalizeKey(cv);
                        string label = null;
                        if (idToLabel != null)
                        {
                            idToLabel.TryGetValue(key, out label);
                        }
                        row[column.HeaderName] = label ?? "<LOOKUP_FAILED>";
                        continue;
                    }

                    // Plain columns copy the raw value with null replaced by the empty value. A
                    // planned column absent from the raw result also gets the empty value.
                    if (raw.Columns.Contains(column.ColumnName))
                    {
                        row[column.HeaderName] = NormalizeViewModelValue(vm.Columns[column.HeaderName], r[column.ColumnName]);
                        continue;
                    }

                    row[column.HeaderName] = GetEmptyValue(vm.Columns[column.HeaderName]);
                }

                vm.Rows.Add(row);
            }

            return vm;
        }

        /// <summary>
        /// Only FK display headers are typed string; every other planned column is object. This
        /// decides whether an empty cell is an empty string or DBNull.
        /// </summary>
        private Type ResolveViewModelColumnType((string HeaderName, string ColumnName, int Order) column)
        {
            if (_fkMaps?.Any(m => m.DisplayColumnName.Equals(column.HeaderName, StringComparison.OrdinalIgnoreCase)) == true)
            {
                return typeof(string);
            }

            return typeof(object);
        }

        private static object NormalizeViewModelValue(DataColumn viewModelColumn, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return GetEmptyValue(viewModelColumn);
            }

            return value;
        }

        /// <summary>
        /// For example, a null in an object column stays DBNull, while an FK label column gets an
        /// empty string.
        /// </summary>
        private static object GetEmptyValue(DataColumn viewModelColumn)
        {
            return viewModelColumn.DataType == typeof(string)
                ? string.Empty
                : (object)DBNull.Value;
        }

        /// <summary>
        /// Builds, per FK column name, an id-&gt;label map from the cached lookup
        /// data. A failed load yields an empty map, so its values render as a
        /// lookup failure marker.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> BuildLookupLabelMaps()
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var map in _fkMaps ?? Enumerable.Empty<LookupMap>())
            {
                // Null maps and blank column names get no entry, so display values for them fall
                // through to the lookup failure marker.
                if (map == null || string.IsNullOrWhiteSpace(map.ColumnName))
                {
                    continue;
                }

                try
                {
                    var lookupData = _lookups.GetBlocking(map);
                    result[map.ColumnName] = LookupMapValidator.BuildIdToLabelMap(lookupData);
                }
                catch (Exception)
                {
                    result[map.ColumnName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
            }

            return result;
        }
    }
}
