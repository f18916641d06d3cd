/*
 * Reacts to edits in the Excel table named "wbcList" on a worksheet that has a known sheet
 * context. It first turns off Excel events and then runs two stages in a fixed order. The first
 * stage resolves labels typed into foreign-key display columns into their hidden ID columns. The
 * second stage recomputes the __Status column for the edited rows by comparing them against the
 * sheet's snapshot. Each stage can read the whole table body into a 1-based 2D array and write
 * back one column in a single call, or fall back to reading and writing cell by cell. The prior
 * event setting is restored in a finally block, and any exception is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElroRia.Models;
using ElroRia.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        /// <summary>
        /// Handles a change to target on the named sheet. The method returns early when there is
        /// nothing to do, and it never lets an exception escape to Excel.
        /// </summary>
        private void OnWorksheetChange(string sheetName, Excel.Range target)
        {
            if (target == null) return;

            SheetContext ctx;
            // Sheets without a registered context are not managed grids, so their edits are
            // ignored.
            if (!TryGetSheetContext(target.Worksheet, out ctx)) return;

            string mDocId, mConn;
            // The sheet is left untouched when the check reports a mismatch between the sheet and
            // its context; the two out values are not used here.
            if (TryGetSheetConnectionMismatch(sheetName, ctx, out mDocId, out mConn))
                return;

            bool prev;
            // If reading EnableEvents throws, the method assumes true, so the later restore turns
            // events back on rather than leaving them off.
            try { prev = _app.EnableEvents; } catch { prev = true; }

            // The token is recorded before any processing, so it is set even when a later check
            // returns early.
            _lastHandledChangeToken = BuildChangeToken(sheetName, target);

            // The outer catch swallows every failure, so an exception part way through leaves any
            // cells already written in place.
            try
            {
                bool oldEvents = prev;
                // Events must be off while this handler writes hidden ID and status cells;
                // otherwise those writes would raise this same change handler again.
                _app.EnableEvents = false;
                try
                {
                    var ws = target.Worksheet;
                    if (ws == null) return;

                    Excel.ListObject lo = null;
                    // The indexer throws when no table has that name; returning here still passes
                    // through the finally that restores events.
                    try { lo = ws.ListObjects["wbcList"]; } catch { return; }
                    // A table with no data rows has a null DataBodyRange, so there is nothing to
                    // resolve or diff.
                    if (lo.DataBodyRange == null) return;

                    // ── 1. SQL-lookup column fill (visible FK JOIN columns) ──────────
                    // If the user types into a display label column (e.g. departmentName),
                    // resolve the matching ID into the hidden ID column.
                    // Fires regardless of status/change state.
                    if (ctx.FkMaps?.Count > 0)
                    {
                        // Keeps only the maps whose display column exists and overlaps the edited
                        // range. A map whose display column is not found is dropped here.
                        var affectedMaps = ctx.FkMaps
                            .Where(fkMap =>
                            {
                                var displayCol = FindListColumn(lo, fkMap.DisplayColumnName);
                                return displayCol?.DataBodyRange != null
                                    && _app.Intersect(target, displayCol.DataBodyRange) != null;
                            })
                            .ToList();

                        // The pattern match both tests for overlap with the body and binds the
                        // overlap, so later loops never see a null range.
                        if (affectedMaps.Count > 0 &&
                            _app.Intersect(target, lo.DataBodyRange) is Excel.Range changed)
                        {
                            // lo.Range includes the header row, so the sheet row minus loStartRow
                            // gives a 1-based body index. For example, with the header on row 5,
                            // an edit on row 8 maps to body row 3.
                            int totalLoRows = lo.ListRows.Count;
                            int loStartRow = lo.Range.Row;
                            // filled is shared across all maps and never reset, so once one map
                            // changes a row, later maps also write their whole column back.
                            int filled = 0;

                            // Batch-read entire body into a 2D array for O(1) cell access.
                            var loData = lo.DataBodyRange.Value2 as object[,];

                            // When Value2 does not come back as a 2D array, the per-cell path
                            // below is used instead.
                            if (loData != null)
                            {
                                // Column name → 1-based index dictionary from ListColumns ordering.
                                var colNameToIdx = new Dictionary<string, int>(
                                    StringComparer.OrdinalIgnoreCase);
                                // ListColumn.Index is the column's 1-based position in the table,
                                // which matches the second index of the Value2 array.
                                foreach (Excel.ListColumn lc in lo.ListColumns)
                                    colNameToIdx[lc.Name] = lc.Index;

                                foreach (var fkMap in affectedMaps)
                                {
                                    // A map whose display column name is not among the headers is
                                    // skipped.
                                    if (!colNameToIdx.TryGetValue(fkMap.DisplayColumnName, out int displayColIdx)) continue;
                                    var hiddenCol = FindListColumn(lo, fkMap.HiddenIdColumnName);
                                    if (hiddenCol == null) continue;

                                    // Batch-read the hidden ID column. Value2 collapses to a
                                    // scalar when the column holds a single cell, so wrap it
                                    // into a 1-based 1×1 array in that case.
                                    object rawHidden = hiddenCol.DataBodyRange.Value2;
                                    object[,] hiddenArr = rawHidden as object[,];
                                    if (hiddenArr == null && rawHidden != null)
                                    {
                                        var tmp = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                                        tmp[1, 1] = rawHidden;
                                        hiddenArr = tmp;
                                    }

                                    // Pre-allocate write buffer for hidden ID column.
                                    // Pre-populate with existing hidden IDs so rows whose display
                                    // value did not change keep their IDs intact.
                                    var hiddenOut = (object[,])Array.CreateInstance(typeof(object), new[] { totalLoRows, 1 }, new[] { 1, 1 });
                                    // When the hidden column is entirely empty, rawHidden is null
                                    // and the buffer starts with all nulls.
                                    if (hiddenArr != null)
                                    {
                                        for (int i = 1; i <= totalLoRows; i++)
                                            hiddenOut[i, 1] = hiddenArr[i, 1];
                                    }

                                    // Iterate changed cells once, reading typed values directly from
                                    // the in-memory 2D array — no second Excel COM round-trip.
                                    foreach (Excel.Range area in changed.Areas)
                                    {
                                        int pRelStart = area.Row - loStartRow; // first changed row, 1-based in loData
                                        int pRows = area.Rows.Count;

                                        // Every row of each changed area is looked up for every
                                        // affected map, even when the area also spans unrelated
                                        // columns.
                                        for (int ri = 0; ri < pRows; ri++)
                                        {
                                            int loRowIdx = pRelStart + ri;
                                            // Rows outside the body are skipped. An edit on the
                                            // header row gives 0, and a row below the table gives
                                            // more than totalLoRows.
                                            if (loRowIdx < 1 || loRowIdx > totalLoRows) continue;

                                            object cellRaw = loData[loRowIdx, displayColIdx];
                                            string label = Convert.ToString(cellRaw);
                                            string newId = LookupIdByLabel(fkMap, label);
                                            // The comparison runs against the buffer rather than
                                            // the sheet, so an ID set earlier in this loop for the
                                            // same row is what gets compared.
                                            string prevId = Convert.ToString(hiddenOut[loRowIdx, 1]);
                                            // When the resolved ID already matches, the row is
                                            // neither counted nor rewritten.
                                            if (string.Equals(prevId, newId, StringComparison.Ordinal)) continue;

                                            hiddenOut[loRowIdx, 1] = newId;
                                            filled++;
                                        }
                                    }

                                    // Single bulk write for hidden ID column — 1 Excel round-trip.
                                    if (filled > 0)
                                    {
                                        // The whole column is overwritten from the buffer, so rows
                                        // outside the edit are written back with their pre-read
                                        // values.
                                        hiddenCol.DataBodyRange.Value2 = hiddenOut;
                                    }
                                }
                            }
                            else
                            {
                                // Body did not come back as an array: fall back to per-cell access.
                                var dirtyRows = new HashSet<int>();
                                // Collecting rows into a set means a row edited in several columns
                                // is resolved only once per map.
                                foreach (Excel.Range cell in changed.Cells)
                                {
                                    int loRowIdx = cell.Row - lo.Range.Row;
                                    if (loRowIdx >= 1 && loRowIdx <= totalLoRows) dirtyRows.Add(loRowIdx);
                                }
                                foreach (int loRowIdx in dirtyRows)
                                {
                                    // ListRows is 1-based in the same way, so the body index
                                    // selects the matching row directly.
                                    var lo_row = lo.ListRows[loRowIdx];
                                    foreach (var fkMap in affectedMaps)
                                    {
                                        var displayCol = FindListColumn(lo, fkMap.DisplayColumnName);
                                        var hiddenCol = FindListColumn(lo, fkMap.HiddenIdColumnName);
                                        if (displayCol == null || hiddenCol == null) continue;

                                        // Cells[1, n] is relative to the row's range, so the table
                                        // column position addresses the cell in that row.
                                        string cellValue = Convert.ToString(
                                            lo_row.Range.Cells[1, displayCol.Index].Value2);
                                        string newId = LookupIdByLabel(fkMap, cellValue);
                                        object prevVal = lo_row.Range.Cells[1, hiddenCol.Index].Value2;
                                        if (!string.Equals(Convert.ToString(prevVal), newId, StringComparison.Ordinal))
                                        {
                                            lo_row.Range.Cells[1, hiddenCol.Index].Value2 = newId;
                                            filled++;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // ── 2. __Status diff column ───────────────────────────────────────
                    var statusCol = FindListColumn(lo, "__Status");
                    // The status stage runs after the foreign-key fill, so the diff sees the
                    // hidden IDs just written. It needs both a status column and a snapshot.
                    if (statusCol != null && statusCol.DataBodyRange != null && ctx.Snapshot != null)
                    {
                        // Only process rows the user actually changed.
                        var affectedRange = _app.Intersect(target, lo.DataBodyRange);
                        if (affectedRange != null)
                        {
                            // Pre-resolve helper control columns by header name.
                            var rowKeyCol = FindListColumn(lo, "__RowKey");
                            var deleteCol = FindListColumn(lo, "__Delete");
                            // Without a __RowKey column, rows cannot be matched to the snapshot,
                            // so no status is computed.
                            if (rowKeyCol != null)
                            {
                                int totalLoRows = lo.ListRows.Count;

                                // Pre-estimate the row count to decide whether a batch array read is beneficial
                                int estimatedCells = 0;
                                // The count is only an estimate: it sums rows per area, so a row
                                // that appears in two areas counts twice.
                                foreach (Excel.Range area in affectedRange.Areas)
                                    estimatedCells += area.Rows.Count;
                                // For small edits (<50 rows), skip the full body read and use
                                // per-cell access.
                                object[,] bodyData = estimatedCells >= 50
                                    ? lo.DataBodyRange.Value2 as object[,]
                                    : null;

                                // The body is null either because fewer than 50 rows were counted
                                // or because the read did not return an array.
                                if (bodyData == null)
                                {
                                    // Per-cell mode: small edits, or the body read did not return an array
                                    var dirtyRows = new HashSet<int>();
                                    foreach (Excel.Range cell in affectedRange.Cells)
                                    {
                                        int rowIdx1 = cell.Row - lo.Range.Row;
                                        // HashSet.Add returns false for a row already seen, so
                                        // each body row is processed once.
                                        if (rowIdx1 >= 1 && rowIdx1 <= totalLoRows && dirtyRows.Add(rowIdx1))
                                        {
                                            try
                                            {
                                                var listRow = lo.ListRows[rowIdx1];
                                                string rowKey = Convert.ToString(listRow.Range.Cells[1, rowKeyCol.Index].Value2);
                                                string deleteRaw = deleteCol != null
                                                    ? Convert.ToString(listRow.Range.Cells[1, deleteCol.Index].Value2)
                                                    : null;

                                                string status;
                                                // An empty row key marks a new row, "I", or "I+D"
                                                // when the delete cell is non-empty. A keyed row
                                                // with a delete flag is "D". Every other row is
                                                // diffed against its snapshot row.
                                                if (string.IsNullOrEmpty(rowKey))
                                                    status = string.IsNullOrEmpty(deleteRaw) ? "I" : "I+D";
                                                else if (!string.IsNullOrEmpty(deleteRaw))
                                                    status = "D";
                                                else
                                                {
                                                    // The lookup is given both the snapshot table and
                                                    // its key index.
                                                    var snapRow = LookupByRowKey(ctx.Snapshot, rowKey, ctx.SnapshotIndex);
                                                    if (snapRow == null)
                                                    {
                                                        // No matching snapshot row: leave the status untouched.
                                                        continue;
                                                    }
                                                    // Reads the row's current values for the diff engine
                                                    // to compare with the snapshot row and the column
                                                    // and foreign-key metadata.
                                                    var puRow = ReadRowAsDictionary(lo, rowIdx1);
                                                    status = DiffEngine.ComputeLiveRowStatus(snapRow, puRow, ctx.Columns, ctx.FkMaps);
                                                }

                                                var statusCell = listRow.Range.Cells[1, statusCol.Index];
                                                string prevStatus = Convert.ToString(statusCell.Value2);
                                                // The cell is written only when the status text
                                                // changes, which avoids a COM write for unchanged
                                                // rows.
                                                if (!string.Equals(prevStatus, status, StringComparison.Ordinal))
                                                {
                                                    statusCell.Value2 = status;
                                                }
                                            }
                                            catch { /* skip unreadable rows */ }
                                        }
                                    }
                                }
                                else
                                {
                                    // Batch mode: pre-read body data, process cells locally, write back once
                                    var colNameToIdx = new Dictionary<string, int>(
                                        StringComparer.OrdinalIgnoreCase);
                                    foreach (Excel.ListColumn lc in lo.ListColumns)
                                        colNameToIdx[lc.Name] = lc.Index;

                                    // The buffer is seeded with the current statuses, so rows
                                    // outside the edit keep their values when the full column is
                                    // written back.
                                    var rowStatuses = (object[,])Array.CreateInstance(typeof(object), new[] { totalLoRows, 1 }, new[] { 1, 1 });
                                    for (int i = 1; i <= totalLoRows; i++)
                                        rowStatuses[i, 1] = bodyData[i, statusCol.Index];

                                    int statusUpdatedBatch = 0;
                                    int bodyStartRow = lo.Range.Row;

                                    foreach (Excel.Range area in affectedRange.Areas)
                                    {
                                        int areaStartRel = area.Row - bodyStartRow;

                                        for (int areaRow = 1; areaRow <= area.Rows.Count; areaRow++)
                                        {
                                            // For example, with the header on row 5 and an area
                                            // starting on sheet row 12, areaStartRel is 7 and the
                                            // area's first row is body row 7.
                                            int bodyRow1 = areaStartRel + areaRow - 1;
                                            if (bodyRow1 < 1 || bodyRow1 > totalLoRows) continue;

                                            // Extract rowKey and deleteFlag directly from bodyData
                                            // (already in memory) instead of per-cell COM round-trips.
                                            string rowKey = Convert.ToString(bodyData[bodyRow1, rowKeyCol.Index]);
                                            string deleteFlag = deleteCol != null
                                                ? Convert.ToString(bodyData[bodyRow1, deleteCol.Index])
                                                : null;

                                            string status;
                                            if (string.IsNullOrEmpty(rowKey))
                                                status = string.IsNullOrEmpty(deleteFlag) ? "I" : "I+D";
                                            else if (!string.IsNullOrEmpty(deleteFlag))
                                                status = "D";
                                            else
                                            {
                                                DataRow snapRow;
                                                // In batch mode the index is used directly. When the
                                                // index is null, every keyed row without a delete
                                                // flag is skipped and keeps its old status.
                                                if (ctx.SnapshotIndex == null || !ctx.SnapshotIndex.TryGetValue(rowKey, out snapRow))
                                                {
                                                    // No matching snapshot row: leave the status untouched.
                                                    continue;
                                                }
                                                // Builds the row's current values from the in-memory
                                                // array by header name, with no COM calls.
                                                var puRow = StatusColHelpers.ExtractRowFromDataArray(bodyData, bodyRow1, colNameToIdx);
                                                status = DiffEngine.ComputeLiveRowStatus(snapRow, puRow, ctx.Columns, ctx.FkMaps);
                                            }

                                            string prevStatus = Convert.ToString(rowStatuses[bodyRow1, 1]);
                                            if (!string.Equals(prevStatus, status, StringComparison.Ordinal))
                                            {
                                                rowStatuses[bodyRow1, 1] = status;
                                                statusUpdatedBatch++;
                                            }
                                        }
                                    }

                                    // Nothing is written when no status changed, which avoids a
                                    // full-column write.
                                    if (statusUpdatedBatch > 0)
                                    {
                                        // Screen updating is paused during the bulk write and
                                        // restored in finally, even if the assignment throws.
                                        var origBatchSU = _app.ScreenUpdating;
                                        try { _app.ScreenUpdating = false; statusCol.DataBodyRange.Value2 = rowStatuses; }
                                        finally { _app.ScreenUpdating = origBatchSU; }
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Restores the event setting captured at entry. A failure here is ignored, so
                    // the handler still returns quietly.
                    try { _app.EnableEvents = oldEvents; } catch { }
                }
            }
            catch { }
        }
    }
}
