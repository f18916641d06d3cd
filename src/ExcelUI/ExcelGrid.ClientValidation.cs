/*
 * Runs client-side checks on a worksheet's table before saving, reports the problems to the log
 * and returns how many it found. ClientValidateAsync first checks the column structure. It then
 * takes the rows from the caller or reads them from the list object, and compares each row with
 * the sheet's snapshot, pairing rows by their __RowKey. Problems are gathered as lines of text,
 * and the first bad cell found through TryGetListCell is selected at the end. Changed read-only
 * values are written back both to the sheet, with Excel events off, and to the DataTable.
 * ExcelErrorText and IsExcelBusyRefreshException are helpers for reading Excel error values and
 * COM failures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ElroRia.Models;

using ElroRia.Services;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        /// <summary>
        /// Returns an already completed task, because all the work runs synchronously. Its value is
        /// 1 when the column structure check fails, 0 when the table has no data rows, and
        /// otherwise the number of findings. The sheet's own context (snapshot, lookup maps,
        /// entity) is preferred, and the grid-wide fields are the fallback.
        /// </summary>
        private Task<int> ClientValidateAsync(string sheetName, List<EntityColumn> cols, DataTable current)
        {
            var lo = EnsureSheet(sheetName).ListObjects["wbcList"];
            // The return value is ignored. When no context exists, sheetContext is null and the ??
            // fallbacks below use the grid-wide state.
            _ = TryGetSheetContext(sheetName, out var sheetContext);
            var ctxSnap = sheetContext?.Snapshot ?? _snapshot;
            if (!TryValidateWorksheetStructure(sheetName, lo, ctxSnap, out var structureResult))
            {
                Ribbon.Current?.SetIdle();
                _log.Status("Column structure validation failed.");
                _log.Error("Invalid Column Structure", structureResult.Details);
                return Task.FromResult(1);
            }
            // A table with no data rows passes without any further check.
            if (lo.DataBodyRange == null) return Task.FromResult(0);
            var fkL = sheetContext?.FkMaps ?? _fkMaps;
            var entityCtx = sheetContext?.Entity ?? _state?.CurrentEntity;
            // A DataTable supplied by the caller is used as it is. Otherwise the rows are read
            // from the list object, with the lookup maps passed for the foreign-key columns.
            var data = current ?? ExtractFromListObject(lo, entityCtx, fkL, null);
            int issues = 0;
            // Only visible columns are checked, and the date and numeric checks also need the
            // column to be editable. Names are matched case-insensitively, like the list column
            // index built below.
            var requiredCols = new HashSet<string>(cols.Where(c => c.IsVisible && c.IsRequired).Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
            var dateCols = new HashSet<string>(cols.Where(c => c.IsVisible && c.IsEditable && SqlTypeClassifier.IsDateLike(c.DataType)).Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
            var numericCols = cols.Where(c => c.IsVisible && c.IsEditable && SqlTypeClassifier.IsNumeric(c.DataType)).ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);
            // Lookup columns are removed from the numeric set, so a foreign-key column is not
            // checked as a plain number even when its data type is numeric.
            var fkNumCols = new HashSet<string>((fkL ?? Enumerable.Empty<LookupMap>()).Select(m => m.ColumnName), StringComparer.OrdinalIgnoreCase);
            foreach (var fkNumCol in fkNumCols) numericCols.Remove(fkNumCol);
            var msgs = new System.Text.StringBuilder();
            Microsoft.Office.Interop.Excel.Range firstBad = null;
            // Maps each header name to its 1-based list column index, so TryGetListCell can find a
            // cell from a row number and a column name.
            var listColumnIndexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Microsoft.Office.Interop.Excel.ListColumn listColumn in lo.ListColumns)
                listColumnIndexByName[listColumn.Name] = listColumn.Index;

            // These findings are recorded by cell key so that the required check in the row loop
            // skips those cells and does not report them twice. Their RowIndex is used as a
            // 1-based row, the same numbering as i + 1 below.
            var validationErrors = ValidationEngine.ValidateVisibleReadOnlyRequiredNewRows(data, cols);
            var erroredCells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var error in validationErrors)
            {
                issues++;
                msgs.AppendLine($"Row {error.RowIndex}, {error.ColumnName}: {error.ErrorMessage}");
                erroredCells.Add(CreateValidationCellKey(error.RowIndex, error.ColumnName));
                firstBad ??= TryGetListCell(lo, listColumnIndexByName, error.RowIndex, error.ColumnName);
            }
            // Ordinals are resolved once so each row is read by index. Names missing from the
            // DataTable are dropped and never checked.
            var requiredPairs = requiredCols.Where(data.Columns.Contains).Select(columnName => new KeyValuePair<string, int>(columnName, data.Columns[columnName].Ordinal)).ToList();
            var dateColumnPairs = dateCols.Where(data.Columns.Contains).Select(columnName => new KeyValuePair<string, int>(columnName, data.Columns[columnName].Ordinal)).ToList();
            var numericColumnPairs = numericCols.Values.Where(column => data.Columns.Contains(column.ColumnName)).Select(column => new KeyValuePair<EntityColumn, int>(column, data.Columns[column.ColumnName].Ordinal)).ToList();
            var editableColumnPairs = cols.Where(c => c.IsVisible && c.IsEditable && data.Columns.Contains(c.ColumnName))
                .Select(c => new KeyValuePair<EntityColumn, int>(c, data.Columns[c.ColumnName].Ordinal)).ToList();
            // Boolean columns that are also lookup columns are left out of the yes/no check.
            var bitColumnPairs = editableColumnPairs.Where(target => SqlTypeClassifier.IsBoolean(target.Key.DataType) && !fkNumCols.Contains(target.Key.ColumnName)).ToList();
            var snapshotByRowKey = IndexByRowKey(ctxSnap);
            // A column counts as text when either its DataType or its SqlDataType classifies as a
            // string.
            var textColumnPairs = editableColumnPairs.Where(target =>
                SqlTypeClassifier.IsString(target.Key.DataType) || SqlTypeClassifier.IsString(target.Key.SqlDataType)).ToList();
            // A lookup is kept only when its display column is in the data and its ID column is
            // editable. ambResolvers is used below to turn a typed label back into an ID.
            var ambLookups = (fkL ?? new List<LookupMap>())
                .Where(m => m != null && data.Columns.Contains(m.DisplayColumnName)
                    && cols.Any(c => c.IsEditable && string.Equals(c.ColumnName, m.ColumnName, StringComparison.OrdinalIgnoreCase))).ToList();
            var ambResolvers = ambLookups.Count > 0
                ? BuildLookupResolvers(ambLookups)
                : new Dictionary<string, LookupLabelResolver>(StringComparer.OrdinalIgnoreCase);
            // Row numbers in the messages are i + 1, which is the 1-based ListRows index that
            // TryGetListCell expects.
            for (int i = 0; i < data.Rows.Count; i++)
            {
                var r = data.Rows[i];
                if (IsMarkedForDelete(r)) continue;
                // A row with a blank key, or a key not in the snapshot, leaves snapIssue null. For
                // such a row the long-text and lookup checks, which compare against the original,
                // are skipped.
                var rkIssue = data.Columns.Contains("__RowKey") ? Convert.ToString(r["__RowKey"] ?? string.Empty) : string.Empty;
                DataRow snapIssue = null;
                if (!string.IsNullOrWhiteSpace(rkIssue)) snapshotByRowKey.TryGetValue(rkIssue, out snapIssue);
                // Error cells: surface clearly
                foreach (var target in editableColumnPairs)
                {
                    var cell = r[target.Value];
                    // An int in an editable cell is treated as an Excel error value. For example,
                    // -2146826281 is reported as #DIV/0! through ExcelErrorText.
                    if (cell is int)
                    {
                        int err = (int)cell;
                        issues++;
                        firstBad ??= TryGetListCell(lo, listColumnIndexByName, i + 1, target.Key.ColumnName);
                        msgs.AppendLine($"Row {i + 1}, {target.Key.ColumnName}: the cell shows the Excel error {ExcelErrorText(err)}; enter a value or clear the cell");
                    }
                }
                foreach (var check in requiredPairs)
                {
                    var c = check.Key;
                    var cellKey = CreateValidationCellKey(i + 1, c);
                    if (erroredCells.Contains(cellKey))
                        continue;
                    // A blank required cell is reported only when the snapshot value was not
                    // already blank, so rows loaded with an empty required value are not blocked.
                    // A row with no snapshot match is always reported.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(r[check.Value] ?? string.Empty)))
                    {
                        bool wasBlank = snapIssue != null && snapIssue.Table.Columns.Contains(c) &&
                            string.IsNullOrWhiteSpace(Convert.ToString(snapIssue[c] ?? string.Empty));
                        if (!wasBlank)
                        {
                            issues++;
                            firstBad ??= TryGetListCell(lo, listColumnIndexByName, i + 1, c);
                            msgs.AppendLine($"Row {i + 1}, {c}: required");
                        }
                    }
                }
                if (snapIssue != null)
                {
                    foreach (var target in textColumnPairs)
                    {
                        if (!snapIssue.Table.Columns.Contains(target.Key.ColumnName))
                            continue;
                        var orig = Convert.ToString(snapIssue[target.Key.ColumnName] ?? string.Empty);
                        // Only originals at least MaxCellTextLength long are guarded. Any
                        // difference from such a value is reported, including an edit that only
                        // shortens it.
                        if (orig.Length < SheetRenderer.MaxCellTextLength)
                            continue;
                        var cur = Convert.ToString(r[target.Value] ?? string.Empty);
                        if (string.Equals(orig, cur, StringComparison.Ordinal))
                            continue;
                        issues++;
                        firstBad ??= TryGetListCell(lo, listColumnIndexByName, i + 1, target.Key.ColumnName);
                        msgs.AppendLine($"Row {i + 1}, {target.Key.ColumnName}: the database value is longer than an Excel cell holds ({SheetRenderer.MaxCellTextLength:N0} characters) and cannot be edited from Excel; undo the change or refresh");
                    }
                }
                if (snapIssue != null)
                {
                    foreach (var map in ambLookups)
                    {
                        // Empty labels and unchanged labels are skipped, so a label loaded from
                        // the database passes even if the resolver cannot find it. When the
                        // display column is missing from the snapshot, orig is null and the label
                        // is always resolved.
                        var displayAmb = Convert.ToString(r[map.DisplayColumnName] ?? string.Empty).Trim();
                        if (string.IsNullOrEmpty(displayAmb))
                            continue;
                        var orig = snapIssue.Table.Columns.Contains(map.DisplayColumnName) ? Convert.ToString(snapIssue[map.DisplayColumnName] ?? string.Empty).Trim() : null;
                        if (string.Equals(displayAmb, orig, StringComparison.Ordinal))
                            continue;
                        // Reported when no resolver exists for this display column or the label
                        // resolves to a blank ID.
                        if (!ambResolvers.TryGetValue(map.DisplayColumnName, out var res) || string.IsNullOrWhiteSpace(res.ResolveIdString(displayAmb)))
                        {
                            issues++;
                            firstBad ??= TryGetListCell(lo, listColumnIndexByName, i + 1, map.DisplayColumnName);
                            msgs.AppendLine($"Row {i + 1}, {map.DisplayColumnName}: '{displayAmb}' is not in the list; pick a value from the dropdown");
                        }
                    }
                }
                foreach (var target in bitColumnPairs)
                {
                    // Only string values are parsed; values of any other type pass this check.
                    var raw = r[target.Value] as string;
                    if (raw != null && !string.IsNullOrWhiteSpace(raw) && !SqlDataService.TryParseBit(raw, out _))
                    {
                        issues++;
                        firstBad ??= TryGetListCell(lo, listColumnIndexByName, i + 1, target.Key.ColumnName);
                        msgs.AppendLine($"Row {i + 1}, {target.Key.ColumnName}: '{raw}' is not a yes/no value (use TRUE/FALSE, 1/0 or yes/no)");
                    }
                }
                // Date-like columns must hold a parseable date (or be empty).
                foreach (var check in dateColumnPairs)
                {
                    var dc = check.Key;
                    var dcell = r[check.Value];
                    var dstr = Convert.ToString(dcell);
                    // Int values are error cells already reported by the loop above, so they are
                    // not reported again as invalid dates.
                    if (!string.IsNullOrWhiteSpace(dstr) && !(dcell is int) && !DiffEngine.TryCoerceToDateTime(dcell, out _))
                    {
                        issues++;
                        firstBad ??= TryGetListCell(lo, listColumnIndexByName, i + 1, dc);
                        msgs.AppendLine($"Row {i + 1}, {dc}: invalid date '{dstr}'");
                    }
                }
                foreach (var check in numericColumnPairs)
                {
                    var nc = check.Key;
                    var ncell = r[check.Value];
                    var nstr = Convert.ToString(ncell);
                    // Error cells were already reported above with the Excel code; only validate
                    // real text/number values here.
                    if (!string.IsNullOrWhiteSpace(nstr) && !(ncell is int) && !TryValidateNumericCell(ncell, nc, out var numErr))
                    {
                        issues++;
                        firstBad ??= TryGetListCell(lo, listColumnIndexByName, i + 1, nc.ColumnName);
                        msgs.AppendLine($"Row {i + 1}, {nc.ColumnName}: {numErr ?? ("invalid number '" + nstr + "'")}");
                    }
                }
            }
            // Changed values in visible read-only columns are reverted rather than only reported.
            // Each one is written back to the cell and to the DataTable.
            var readOnlyCols = cols.Where(c => c.IsVisible && !c.IsEditable).Select(c => c.ColumnName).ToList();
            if (ctxSnap != null && entityCtx != null && readOnlyCols.Count > 0)
            {
                const string rk = "__RowKey";
                bool hasRk = readOnlyCols.Contains(rk);
                var snapshotRows = new List<DataRow>();
                foreach (DataRow sr in ctxSnap.Rows)
                    snapshotRows.Add(sr);
                // Keys that are blank or "0" are not indexed, and the first snapshot row wins for
                // a duplicate key. Unlike IndexByRowKey, this index ignores case.
                var snapByKey = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
                if (ctxSnap.Columns.Contains(rk))
                {
                    foreach (DataRow sr in ctxSnap.Rows)
                    {
                        var key = Convert.ToString(sr[rk]);
                        if (string.IsNullOrWhiteSpace(key) || key == "0")
                            continue;
                        if (!snapByKey.ContainsKey(key))
                            snapByKey[key] = sr;
                    }
                }
                var roFix = new System.Text.StringBuilder();
                if (data.Columns.Contains(rk))
                {
                    // Holds the keys of all current rows, including those marked for delete, so an
                    // original key still present on any row blocks the positional restore below.
                    var currentKeys = new HashSet<string>(data.Rows.Cast<DataRow>().Select(x => Convert.ToString(x[rk] ?? string.Empty)), StringComparer.Ordinal);
                    for (int ri = 0; ri < data.Rows.Count; ri++)
                    {
                        var row = data.Rows[ri];
                        if (IsMarkedForDelete(row))
                            continue;
                        var rowKeyStr = Convert.ToString(row[rk] ?? string.Empty);
                        // The row key column is itself read-only. This compares by position,
                        // because a changed key cannot be used to find its own original row. Row
                        // ri is matched to snapshot row ri, and is only restored when its current
                        // key is not a snapshot key and the original key is no longer on any row,
                        // so inserted, removed or reordered rows are left alone.
                        if (hasRk && ctxSnap.Columns.Contains(rk) && ri < snapshotRows.Count)
                        {
                            var orig = Convert.ToString(snapshotRows[ri][rk] ?? string.Empty);
                            if (!string.IsNullOrWhiteSpace(orig) && orig != "0" && !string.Equals(rowKeyStr, orig, StringComparison.Ordinal)
                                && !currentKeys.Contains(orig) && !snapByKey.ContainsKey(rowKeyStr))
                            {
                                var tgt = TryGetListCell(lo, listColumnIndexByName, ri + 1, rk);
                                if (tgt != null)
                                {
                                    // Events are off while writing, so the write does not raise
                                    // workbook change events. The finally block turns them back on
                                    // even if the write throws.
                                    try { _app.EnableEvents = false; tgt.Value2 = snapshotRows[ri][rk] == DBNull.Value ? null : SheetRenderer.ToCellValue(snapshotRows[ri][rk]); }
                                    finally { _app.EnableEvents = true; }
                                }
                                row[rk] = snapshotRows[ri][rk];
                                roFix.AppendLine($"Row {(ri + 1)}, {rk}: read-only - value restored to original");
                                // After a restore, the row is looked up by the original key, so
                                // its other read-only columns are compared with the matching
                                // snapshot row.
                                rowKeyStr = orig;
                            }
                        }
                        // Rows with a blank or "0" key, or a key not in the snapshot, have no
                        // original to compare and are left unchanged.
                        if (string.IsNullOrWhiteSpace(rowKeyStr) || rowKeyStr == "0")
                            continue;
                        if (!snapByKey.TryGetValue(rowKeyStr, out var orig2))
                            continue;
                        foreach (var readOnlyCol in readOnlyCols)
                        {
                            // The key column itself is handled by the positional restore above.
                            if (string.Equals(readOnlyCol, rk, StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!ctxSnap.Columns.Contains(readOnlyCol) || !data.Columns.Contains(readOnlyCol))
                                continue;
                            var cur = Convert.ToString(row[readOnlyCol] ?? string.Empty);
                            var o = Convert.ToString(orig2[readOnlyCol] ?? string.Empty);
                            if (string.Equals(cur, o, StringComparison.Ordinal))
                                continue;
                            var tgt = TryGetListCell(lo, listColumnIndexByName, ri + 1, readOnlyCol);
                            if (tgt != null)
                            {
                                try
                                {
                                    _app.EnableEvents = false;
                                    tgt.Value2 = orig2[readOnlyCol] == DBNull.Value ? null : SheetRenderer.ToCellValue(orig2[readOnlyCol]);
                                }
                                finally { _app.EnableEvents = true; }
                            }
                            row[readOnlyCol] = orig2[readOnlyCol];
                            roFix.AppendLine($"Row {(ri + 1)}, {readOnlyCol}: read-only - value restored to original");
                        }
                    }
                    // All reverted cells together count as one issue, so validation still fails
                    // and the user sees what was restored. This happens only when the data has a
                    // __RowKey column.
                    if (roFix.Length > 0) { issues++; msgs.Append(roFix); _log.Status("Read-only column(s) reverted."); }
                }
            }
            // Detect duplicate/copied rows that would save as updates to the original rather than new rows.
            foreach (var dupSet in ElroRia.Services.DiffEngine.FindAmbiguousCopies(ctxSnap, data, entityCtx, fkL))
            {
                issues++;
                // Each set holds 0-based row indexes, and the first row's __RowKey cell is
                // selected. For example, the set {2, 5} prints "Rows 3, 6 are copies…".
                firstBad ??= TryGetListCell(lo, listColumnIndexByName, dupSet[0] + 1, "__RowKey");
                msgs.AppendLine("Rows " + string.Join(", ", dupSet.Select(i => (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture))) + " are copies of the same database row. Keep the original row's ID unchanged and give each copy a new ID (or delete the copies).");
            }
            if (entityCtx != null)
            {
                // Table-specific rules come from the add-in config for the current server,
                // database, schema and table. Their RowIndex is again used as a 1-based row.
                var tblCfg = ThisAddIn.Config.GetTableConfig(_state.SqlServer, _state.Database, entityCtx.SchemaName, entityCtx.TableName);
                if (tblCfg != null && tblCfg.ValidationRules != null && tblCfg.ValidationRules.Count > 0)
                {
                    foreach (var ve in ValidationEngine.ValidateData(data, tblCfg.ValidationRules))
                    {
                        issues++;
                        msgs.AppendLine($"Row {ve.RowIndex}, {ve.ColumnName}: {ve.ErrorMessage}");
                        firstBad ??= TryGetListCell(lo, listColumnIndexByName, ve.RowIndex, ve.ColumnName);
                    }
                }
            }
            if (issues > 0)
            {
                Ribbon.Current?.SetIdle();
                _log.Status($"Client validation found {issues} issue(s).");
                var detail = msgs.ToString();
                if (!string.IsNullOrWhiteSpace(detail)) _log.Error("Please fix the following:", detail);
                // Any failure while selecting the cell is ignored, so the issue count is still
                // returned.
                try { firstBad?.Select(); } catch { }
            }
            return Task.FromResult(issues);
        }
        /// <summary>
        /// Maps each non-blank __RowKey to the first snapshot row that holds it, comparing keys
        /// case-sensitively. A null snapshot, or one without the column, gives an empty map.
        /// </summary>
        private static Dictionary<string, DataRow> IndexByRowKey(DataTable snapshot)
        {
            var dict = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            if (snapshot == null || !snapshot.Columns.Contains("__RowKey")) return dict;
            foreach (DataRow row in snapshot.Rows)
            {
                var key = Convert.ToString(row["__RowKey"] ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(key) && !dict.ContainsKey(key)) dict[key] = row;
            }
            return dict;
        }

        /// <summary>
        /// Turns the int Excel holds for an error cell into the text it shows. An unknown code
        /// gives "#ERROR (code)"; for example, 5 gives "#ERROR (5)".
        /// </summary>
        internal static string ExcelErrorText(int code)
        {
            switch (code)
            {
                case -2146826288: return "#NULL!";
                case -2146826281: return "#DIV/0!";
                case -2146826273: return "#VALUE!";
                case -2146826265: return "#REF!";
                case -2146826259: return "#NAME?";
                case -2146826252: return "#NUM!";
                case -2146826246: return "#N/A";
                case -2146826245: return "#GETTING_DATA";
                case -2146826238: return "#SPILL!";
                case -2146826236: return "#BLOCKED!";
                case -2146826233: return "#CALC!";
                default: return "#ERROR (" + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>
        /// Returns the cell at a 1-based table row and a column name. It returns null when the
        /// table has no data rows, the column is unknown, the row is out of range, or reading the
        /// cell throws. Range[1, columnIndex] is relative to the list row, so row 1 is that row
        /// itself.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range TryGetListCell(
            Microsoft.Office.Interop.Excel.ListObject lo,
            IReadOnlyDictionary<string, int> listColumnIndexByName,
            int oneBasedRowIndex,
            string columnName)
        {
            if (lo?.DataBodyRange == null || listColumnIndexByName == null || string.IsNullOrWhiteSpace(columnName))
                return null;
            if (!listColumnIndexByName.TryGetValue(columnName, out var columnIndex))
                return null;
            if (oneBasedRowIndex < 1 || oneBasedRowIndex > lo.ListRows.Count)
                return null;
            try
            {
                return lo.ListRows[oneBasedRowIndex].Range[1, columnIndex];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds "row|column"; for example, row 3 of Amount gives "3|Amount". The set in
        /// ClientValidateAsync compares these keys ignoring case, and a null column name gives
        /// "3|".
        /// </summary>
        private static string CreateValidationCellKey(int oneBasedRowIndex, string columnName)
        {
            return oneBasedRowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (columnName ?? string.Empty);
        }

        /// <summary>
        /// Walks the exception and its chain of inner exceptions. It returns true at the first one
        /// that is a COMException with either of two HRESULTs, or whose message contains one of
        /// three busy-or-editing texts.
        /// </summary>
        private static bool IsExcelBusyRefreshException(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException)
            {
                if (ex is COMException com)
                {
                    unchecked
                    {
                        // The unchecked block lets a negative HResult be cast to uint, so it can
                        // be compared with the hex constants without an overflow exception.
                        var hr = (uint)com.HResult;
                        if (hr == 0x800AC472 || hr == 0x800A03EC)
                        {
                            return true;
                        }
                    }
                }

                var message = ex.Message ?? string.Empty;
                if (message.IndexOf("Excel is busy or a cell is being edited", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("Cannot refresh while Excel is busy", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("Press Escape or Enter to finish editing", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
