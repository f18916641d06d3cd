/*
 * Reads Excel table (ListObject) contents into DataTables and keeps each table's hidden
 * foreign-key id columns consistent with the display labels users see and edit.
 * ExtractFromListObject bulk-reads the table through ReadRangeValues, builds per-column resolvers
 * from the `_lookups` cache with BuildLookupResolvers and CreateLookupLabelResolver, then fills
 * each hidden id cell in a set order: resolver match, the id already in the cell, the id from a
 * prior snapshot row, or empty. PopulateHiddenFkColumns applies the same label-to-id resolution
 * directly to the worksheet and writes repaired id columns back. Other helpers locate or create
 * worksheets by truncated name, sync `_state.CurrentEntity` with the focused sheet, check new rows
 * for missing ids, and detach Change handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;
using System.Diagnostics;
using ElroRia.Services;
using ElroRia.Models;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        /// <summary>
        /// Reconciles AppState for the sheet that actually has focus.
        /// </summary>
        public bool SyncStateToActiveSheet()
        {
            // Every assignment to CurrentEntity comes after the calls that can throw, so an
            // exception returns false and leaves the previous entity in place.
            try
            {
                // A chart sheet or other non-worksheet gives null here, so the method returns
                // false without clearing the current entity.
                var sheet = _app.ActiveSheet as Excel.Worksheet;
                if (sheet == null) return false;

                if (!TryGetSheetContext(sheet, out var ctx))
                {
                    _state.CurrentEntity = null;
                    return false;
                }

                // A sheet whose stored connection differs from the current one is treated like an
                // unmanaged sheet, so edits can't target the wrong database.
                if (TryGetSheetConnectionMismatch(sheet.Name, ctx, out _, out _))
                {
                    _state.CurrentEntity = null;
                    return false;
                }

                _state.CurrentEntity = ctx.Entity;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first sheet whose context matches schema and table by IsSameTable, or null
        /// when none matches.
        /// </summary>
        public Excel.Worksheet FindLoadedSheet(string schema, string table)
        {
            // A throwaway EntityInfo carrying only the two names, built so IsSameTable can compare
            // it with each stored entity.
            var entity = new EntityInfo { SchemaName = schema, TableName = table };

            foreach (var kvp in ActiveWorkbookSheetContexts())
            {
                // A context without a live Sheet reference falls back to a lookup by the context's
                // key, which FindWorksheet treats as a sheet name.
                if (IsSameTable(kvp.Value.Entity, entity))
                    return kvp.Value.Sheet ?? FindWorksheet(kvp.Key);
            }

            return null;
        }

        private Excel.Worksheet FindWorksheet(string name)
        {
            // Blank names return null at once instead of matching anything.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Names are truncated the same way EnsureSheet truncates them, so a long entity name
            // still finds the sheet created for it.
            var truncated = TruncateSheetName(name);

            try
            {
                foreach (Excel.Worksheet ws in _app.Worksheets)
                {
                    // Each sheet has its own try, so a sheet whose Name read throws is skipped and
                    // the search goes on; any other failure gives null.
                    try
                    {
                        if (ws.Name.Equals(truncated, StringComparison.OrdinalIgnoreCase))
                            return ws;
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Unlike FindWorksheet, this has no error handling, so COM failures while listing, adding
        /// or renaming sheets reach the caller.
        /// </summary>
        private Excel.Worksheet EnsureSheet(string name)
        {
            var truncated = TruncateSheetName(name);

            foreach (Excel.Worksheet ws in _app.Worksheets)
            {
                if (ws.Name.Equals(truncated, StringComparison.OrdinalIgnoreCase))
                    return ws;
            }

            // With every argument missing, Excel adds the new sheet before the active sheet of the
            // active workbook.
            var ws2 = (Excel.Worksheet)_app.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            ws2.Name = truncated;
            return ws2;
        }

        private string TruncateSheetName(string name) => SheetRenderer.TruncateSheetName(name);

        /// <summary>
        /// Matches column headers case-insensitively and returns null when none matches; callers
        /// skip the lookup map in that case.
        /// </summary>
        private static Excel.ListColumn FindListColumn(Excel.ListObject lo, string name)
        {
            foreach (Excel.ListColumn col in lo.ListColumns)
            {
                if (col.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return col;
            }
            return null;
        }

        private DataTable ExtractFromListObject(Excel.ListObject lo, EntityInfo entity, List<LookupMap> fkMaps, DataTable snapshotForFkFallback = null)
        {
            // Every column is typed object, so raw cell values such as doubles from Value2 keep
            // their type. Only empty cells become string.Empty.
            var dt = new DataTable();
            int visibleColCount = lo.ListColumns.Count;
            var visibleColNames = new string[visibleColCount];

            for (int i = 0; i < visibleColCount; i++)
            {
                visibleColNames[i] = lo.ListColumns[i + 1].Name;
                dt.Columns.Add(visibleColNames[i], typeof(object));
            }

            // A table with no data rows has a null DataBodyRange, so the result has headers and no
            // rows.
            if (lo.DataBodyRange == null) return dt;

            var pk = GetPrimaryKey(entity);
            int totalRows = lo.ListRows.Count;

            // Workbook loads are the dominant first-load cost.  Read the visible and hidden
            // ListColumn data bodies once, then project display text back into DataTable rows;
            // per-cell Range.Value2 reads are too chatty for larger sheets.
            var sourceValues = ReadRangeValues(lo.DataBodyRange, totalRows, visibleColCount);
            // BeginLoadData turns off notifications and constraint checks during the bulk add. The
            // finally turns them back on even if adding a row throws.
            dt.BeginLoadData();
            try
            {
                for (int r = 0; r < totalRows; r++)
                {
                    var row = dt.NewRow();
                    for (int c = 0; c < visibleColCount; c++)
                        row[c] = sourceValues[r, c] ?? string.Empty;
                    dt.Rows.Add(row);
                }
            }
            finally
            {
                dt.EndLoadData();
            }

            // One resolver per display column, built from the cached lookups so each label lookup
            // below is a dictionary hit.
            var resolvers = BuildLookupResolvers(fkMaps);
            int recoveredFromHidden = 0;
            int recoveredFromSnapshot = 0;

            // Hidden FK columns are restored by resolving the user-visible display label
            // against the cached lookup keyed by the same display expression used to load
            // the sheet.  This stays sheet-local and does not execute SQL while typing.
            var keySources = PrimaryKeyValueSource.Resolve(pk, fkMaps);
            var snapshotFallbacks = BuildSnapshotFallbackByRowKey(snapshotForFkFallback, pk, keySources);
            foreach (var map in fkMaps ?? Enumerable.Empty<LookupMap>())
            {
                // Maps whose display or hidden column is not in this table are skipped, so a
                // partial map list can't throw here.
                if (!dt.Columns.Contains(map.DisplayColumnName) || !dt.Columns.Contains(map.HiddenIdColumnName))
                    continue;

                resolvers.TryGetValue(map.DisplayColumnName, out var resolver);

                foreach (DataRow r in dt.Rows)
                {
                    var display = Convert.ToString(r[map.DisplayColumnName]);

                    // A blank display value always clears the id, even if the hidden cell held
                    // one, because the user emptied the lookup.
                    if (string.IsNullOrWhiteSpace(display))
                    {
                        r[map.HiddenIdColumnName] = string.Empty;
                        continue;
                    }

                    var resolved = resolver?.ResolveIdString(display) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(resolved))
                    {
                        r[map.HiddenIdColumnName] = NormalizeLookupIdString(resolved, map.TargetKeyIsText);
                        continue;
                    }

                    // The label did not resolve, but the cell already carries an id. For example,
                    // display "Acme" missing from the cache with hidden "42" keeps "42".
                    var existingHidden = NormalizeLookupIdString(r[map.HiddenIdColumnName], map.TargetKeyIsText);
                    if (!string.IsNullOrWhiteSpace(existingHidden))
                    {
                        r[map.HiddenIdColumnName] = existingHidden;
                        recoveredFromHidden++;
                        continue;
                    }

                    // Fall back to the id held by the last committed snapshot for this row.
                    var rowKey = GetRowKey(r, pk, keySources);
                    if (!string.IsNullOrWhiteSpace(rowKey)
                        && snapshotFallbacks.TryGetValue(rowKey, out var snapshotRow)
                        && snapshotRow.Table.Columns.Contains(map.HiddenIdColumnName))
                    {
                        var snapshotId = NormalizeLookupIdString(snapshotRow[map.HiddenIdColumnName], map.TargetKeyIsText);
                        if (!string.IsNullOrWhiteSpace(snapshotId))
                        {
                            r[map.HiddenIdColumnName] = snapshotId;
                            recoveredFromSnapshot++;
                            continue;
                        }
                    }

                    // Nothing resolved and no fallback id was found, so the id is cleared rather
                    // than left stale.
                    r[map.HiddenIdColumnName] = string.Empty;
                }
            }

            return dt;
        }

        /// <summary>
        /// Index the last committed workbook snapshot by stable row key so read-only FK hydration
        /// can reuse ids when the current visible sheet still carries display labels.
        /// </summary>
        private static Dictionary<string, DataRow> BuildSnapshotFallbackByRowKey(DataTable snapshot, PrimaryKeyDefinition primaryKey, IReadOnlyDictionary<string, string> keySources)
        {
            // Keys compare case-insensitively, matching how row keys are looked up during
            // extraction.
            var map = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            if (snapshot == null)
                return map;

            foreach (DataRow r in snapshot.Rows)
            {
                var key = GetRowKey(r, primaryKey, keySources);
                // Rows with a blank key can't be matched and are skipped. For a duplicate key, the
                // first snapshot row stays and later ones are ignored.
                if (string.IsNullOrWhiteSpace(key) || map.ContainsKey(key))
                    continue;

                map[key] = r;
            }

            return map;
        }

        /// <summary>
        /// Live cache lookup by workbook display label. Used when a cell shows lookup text
        /// instead of the backing id column.
        /// </summary>
        private string LookupIdByLabel(LookupMap map, string label)
        {
            if (map == null || string.IsNullOrWhiteSpace(label))
                return string.Empty;

            // Blocks until the cache for this map is available; an absent or empty cache, or one
            // without Label and Id columns, yields an empty id.
            var cache = _lookups.GetBlocking(map);
            if (cache == null || cache.Rows.Count == 0)
                return string.Empty;

            if (!cache.Columns.Contains("Label") || !cache.Columns.Contains("Id"))
                return string.Empty;

            // Only the input is trimmed in this first pass, so a cached label with stray spaces
            // matches only in the case-insensitive second pass.
            var trimmed = label.Trim();
            foreach (DataRow row in cache.Rows)
            {
                var cachedLabel = Convert.ToString(row["Label"]) ?? string.Empty;
                if (string.Equals(cachedLabel, trimmed, StringComparison.Ordinal))
                    return NormalizeLookupIdString(row["Id"], map.TargetKeyIsText);
            }

            // The second pass trims the cached labels too and ignores case. For example, cached "
            // acme " and input "ACME" match only here.
            foreach (DataRow row in cache.Rows)
            {
                var cachedLabel = (Convert.ToString(row["Label"]) ?? string.Empty).Trim();
                if (string.Equals(cachedLabel, trimmed, StringComparison.OrdinalIgnoreCase))
                    return NormalizeLookupIdString(row["Id"], map.TargetKeyIsText);
            }

            return string.Empty;
        }

        private static object[,] ReadRangeValues(Excel.Range range, int rowCount, int columnCount)
        {
            // The array has at least one row and one column, so callers can index [0, 0] even when
            // the range is empty or missing.
            var values = new object[Math.Max(1, rowCount), Math.Max(1, columnCount)];
            if (range == null || rowCount <= 0 || columnCount <= 0)
                return values;

            // A one-cell range returns a scalar from Value2 rather than an array, which is why the
            // else branch stores it at [0, 0].
            var raw = range.Value2;
            if (raw is object[,] matrix)
            {
                // Value2 arrays are normally 1-based. Offsetting by the actual lower bounds copies
                // them into this 0-based array without assuming that.
                var rowLower = matrix.GetLowerBound(0);
                var columnLower = matrix.GetLowerBound(1);
                for (int r = 0; r < rowCount; r++)
                {
                    for (int c = 0; c < columnCount; c++)
                        values[r, c] = matrix[rowLower + r, columnLower + c];
                }
            }
            else
            {
                values[0, 0] = raw;
            }

            return values;
        }

        private Dictionary<string, LookupLabelResolver> BuildLookupResolvers(IEnumerable<LookupMap> fkMaps)
        {
            // Keyed by display column name ignoring case. A later map with the same display column
            // replaces the earlier resolver.
            var resolvers = new Dictionary<string, LookupLabelResolver>(StringComparer.OrdinalIgnoreCase);
            foreach (var map in fkMaps ?? Enumerable.Empty<LookupMap>())
            {
                if (map == null || string.IsNullOrWhiteSpace(map.DisplayColumnName)) continue;
                resolvers[map.DisplayColumnName] = CreateLookupLabelResolver(map);
            }
            return resolvers;
        }

        /// <summary>
        /// Warm the lookup cache once per unique lookup target so the later GetBlocking calls
        /// in BuildLookupResolvers hit the cache.
        /// </summary>
        private async Task PreloadLookupResolverCacheAsync(IEnumerable<LookupMap> fkMaps, string sheetName)
        {
            // Maps that share target schema, table and display expression share one cache entry,
            // so the combined key loads each target once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var map in fkMaps ?? Enumerable.Empty<LookupMap>())
            {
                if (map == null) continue;

                var cacheKey = map.TargetSchema + "." + map.TargetTable + "|" + map.DisplayExpression;
                if (!seen.Add(cacheKey)) continue;

                // Awaited one at a time, so cache loads run in sequence, not in parallel.
                await _lookups.GetAsync(map);
            }
        }

        private LookupLabelResolver CreateLookupLabelResolver(LookupMap map)
        {
            var resolver = new LookupLabelResolver();

            if (map == null) return resolver;

            var lookupCache = _lookups.GetBlocking(map);
            if (lookupCache == null || lookupCache.Rows.Count == 0)
                return resolver;

            if (!lookupCache.Columns.Contains("Label") || !lookupCache.Columns.Contains("Id"))
                return resolver;

            foreach (DataRow row in lookupCache.Rows)
            {
                // Labels are trimmed before indexing. Blank labels are skipped because the FK
                // passes never resolve blank display text.
                var label = Convert.ToString(row["Label"] ?? string.Empty)?.Trim();
                if (string.IsNullOrWhiteSpace(label)) continue;

                // Ids are stored as invariant-culture text, so numeric keys read the same under
                // any locale. DBNull becomes empty.
                var id = row["Id"] == DBNull.Value ? string.Empty : (Convert.ToString(row["Id"], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);

                // For a duplicate label, the later row's id overwrites the earlier one here.
                resolver.ExactLabelToId[label] = id;

                // The normalized map keeps the first id seen for a label, so duplicate labels
                // resolve differently in the two dictionaries.
                if (!resolver.NormalizedLabelToId.ContainsKey(label))
                    resolver.NormalizedLabelToId[label] = id;
            }


            return resolver;
        }

        private static bool TryValidateNewRowForeignKeys(DataTable current, List<LookupMap> fkMaps, out int newRowsWithMissingFks, out string missingFkDetails)
        {
            newRowsWithMissingFks = 0;
            var issues = new System.Text.StringBuilder();

            // Without FK maps or a __RowKey column, new rows can't be told apart, so nothing is
            // reported.
            if (current == null || fkMaps == null || fkMaps.Count == 0 || !current.Columns.Contains("__RowKey"))
            {
                missingFkDetails = string.Empty;
                return false;
            }

            for (int i = 0; i < current.Rows.Count; i++)
            {
                var row = current.Rows[i];
                var rowKey = Convert.ToString(row["__RowKey"] ?? string.Empty);
                // A blank __RowKey marks a row not yet saved. Saved rows and rows marked for
                // delete are not checked.
                var isNewRow = string.IsNullOrWhiteSpace(rowKey);

                if (!isNewRow || IsMarkedForDelete(row))
                    continue;

                foreach (var map in fkMaps)
                {
                    if (!current.Columns.Contains(map.DisplayColumnName) || !current.Columns.Contains(map.HiddenIdColumnName))
                        continue;

                    var displayValue = Convert.ToString(row[map.DisplayColumnName] ?? string.Empty);
                    var idValue = Convert.ToString(row[map.HiddenIdColumnName] ?? string.Empty);

                    // Counts one issue per row and map pair, so a new row missing two ids adds 2.
                    // Row numbers are 1-based, so index 2 is reported as "Row 3".
                    if (!string.IsNullOrWhiteSpace(displayValue) && string.IsNullOrWhiteSpace(idValue))
                    {
                        newRowsWithMissingFks++;
                        issues.AppendLine($"Row {i + 1}: FK '{map.DisplayColumnName}' has display value '{displayValue}' but no ID in '{map.HiddenIdColumnName}'");
                    }
                }
            }

            missingFkDetails = issues.ToString().TrimEnd();
            return newRowsWithMissingFks > 0;
        }

        private void PopulateHiddenFkColumns(Excel.ListObject lo, List<LookupMap> fkMaps)
        {
            var sw = Stopwatch.StartNew();
            // No data rows or no FK maps means there is nothing to reconcile.
            if (lo?.DataBodyRange == null)
                return;

            if (fkMaps == null || fkMaps.Count == 0)
                return;

            try
            {
                int scanned = 0, repaired = 0, unresolvedWithVisibleValue = 0;
                int totalRows = lo.ListRows.Count;
                // Resolvers are built once for all maps, since each build reads the blocking
                // lookup cache.
                var resolvers = BuildLookupResolvers(fkMaps);

                foreach (var map in fkMaps)
                {
                    var displayCol = FindListColumn(lo, map.DisplayColumnName);
                    var hiddenCol = FindListColumn(lo, map.HiddenIdColumnName);

                    // A map is skipped when either column is missing from the table or has no data
                    // body.
                    if (displayCol == null || hiddenCol == null || displayCol.DataBodyRange == null || hiddenCol.DataBodyRange == null)
                        continue;

                    resolvers.TryGetValue(map.DisplayColumnName, out var resolver);

                    // Bulk-read both columns once. ReadRangeValues always returns an
                    // object[rows, 1] array, so the indexing below is safe.
                    var displayValues = ReadRangeValues(displayCol.DataBodyRange, totalRows, 1);
                    var hiddenValues = ReadRangeValues(hiddenCol.DataBodyRange, totalRows, 1);

                    // Only push the column back when at least one cell actually
                    // changed — a no-op write still bumps the workbook's used range
                    // and dirties it on the next save.
                    bool anyChanged = false;
                    for (int r = 0; r < totalRows; r++)
                    {
                        scanned++;
                        var displayValue = Convert.ToString(displayValues[r, 0] ?? string.Empty);
                        // Both sides are normalized before the compare below, so format-only
                        // differences between the stored id and the resolved id don't count as
                        // changes.
                        var existingHidden = NormalizeLookupIdString(hiddenValues[r, 0], map.TargetKeyIsText);

                        // Phase 1: Try to resolve id from cached lookups (best path)
                        var resolved = string.IsNullOrWhiteSpace(displayValue)
                            ? string.Empty
                            : NormalizeLookupIdString(resolver?.ResolveIdString(displayValue) ?? string.Empty, map.TargetKeyIsText);

                        // Phase 2: Track scenarios where display value exists but id cannot be resolved
                        if (!string.IsNullOrWhiteSpace(displayValue) && string.IsNullOrWhiteSpace(resolved) && !string.IsNullOrWhiteSpace(existingHidden))
                        {
                            unresolvedWithVisibleValue++;
                            // Preserve the existing hidden id rather than clearing it or overwriting it with garbage
                            continue;
                        }

                        // When the display is blank, resolved is empty, so a leftover id is
                        // cleared. When the display is unresolved and the id is already empty,
                        // both are empty and nothing is written. Display "Acme" resolving to "7"
                        // over hidden "" counts as a repair.
                        if (!string.Equals(existingHidden, resolved, StringComparison.Ordinal))
                        {
                            hiddenValues[r, 0] = resolved;
                            repaired++;
                            anyChanged = true;
                        }
                    }

                    if (anyChanged)
                    {
                        // The whole column is written in one assignment, the same shape that was
                        // read, instead of cell by cell.
                        hiddenCol.DataBodyRange.Value2 = hiddenValues;
                    }
                }

              }
            catch (Exception)
            {
              }
        }

        // ------------------------------------------------------------
        // Event registry
        // ------------------------------------------------------------

        /// <summary>
        /// Detaches a previously hooked Change handler from its worksheet.
        /// Silent on failure.
        /// </summary>
        private static void UnhookPrevious(SheetChangeHookRegistry.Hook hook)
        {
            if (hook == null) return;

            try
            {
                // Sheet and handler are stored untyped in the hook, so anything that is not a
                // Worksheet with a Change handler is ignored.
                var ws = hook.Sheet as Excel.Worksheet;
                var handler = hook.Handler as Excel.DocEvents_ChangeEventHandler;
                if (ws == null || handler == null) return;

                // ComAwareEventInfo detaches the delegate from the COM Change event source of that
                // worksheet.
                new ComAwareEventInfo(typeof(Excel.DocEvents_Event), "Change")
                    .RemoveEventHandler(ws, handler);
            }
            catch { }
        }
    }
}
