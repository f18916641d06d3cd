/*
 * Toggles a delete mark in the "__Delete" column for each visible data row of the "wbcList" table
 * that the current selection touches, then repaints those rows and recomputes their "__Status"
 * text. The entity comes from the per-sheet context or the grid state, and when that entity does
 * not permit deletes the method logs a status message and changes nothing. Excel events and screen
 * updating are turned off during the edits and restored afterwards, even if an edit fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using ElroRia.Models;
using ElroRia.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        public void ToggleDeleteForSelection()
        {
            var ws = _app.ActiveSheet as Excel.Worksheet;
            if (ws == null) return;

            Excel.ListObject? lo = null;
            // The indexer throws when the sheet has no table of that name, so the catch turns that
            // case into a silent no-op.
            try { lo = ws.ListObjects["wbcList"]; } catch { return; }
            if (lo.DataBodyRange == null) return;

            Excel.ListColumn? deleteCol = null;
            foreach (Excel.ListColumn c in lo.ListColumns)
                if (c.Name.Equals("__Delete", StringComparison.OrdinalIgnoreCase)) { deleteCol = c; break; }
            // Without a "__Delete" column that has body cells there is nothing to toggle.
            if (deleteCol?.DataBodyRange == null) return;

            var sel = _app.Selection as Excel.Range;
            if (sel == null) return;

            // Per-sheet context (falls back to _cols / CurrentEntity).
            TryGetSheetContext(ws, out var ctx);
            var entity = ctx?.Entity ?? _state?.CurrentEntity;

            // Refuse rather than silently ignore when the table doesn't allow deleting rows.
            if (!TableAllowsDelete(entity))
            {
                var why = "Deleting rows is not supported for " + OperationPolicy.DescribeEntity(entity) + ".";
                _log.Status(why);
                _log.Info("Delete not allowed", why);
                return;
            }

            // Either may be null, and the status refresh below runs only when both exist.
            var statusCol = FindListColumn(lo, "__Status");
            var keyCol    = FindListColumn(lo, "__RowKey");

            // These are sheet row numbers of the first and last body rows; a body starting at row
            // 5 with 10 list rows gives first 5 and last 14.
            int first = (int)lo.DataBodyRange.Row;
            int last  = first + lo.ListRows.Count - 1;

            // Data-row numbers touched by the selection.
            var rows = new SortedSet<int>();
            foreach (Excel.Range area in sel.Areas)
            {
                // Each area is clipped to the body, so header rows and rows below the table are
                // ignored; an area spanning rows 3–7 with first 5 adds rows 5, 6 and 7, and an
                // area wholly outside adds none. The SortedSet collapses overlapping areas so each
                // row toggles once.
                int top = Math.Max((int)area.Row, first), bot = Math.Min((int)(area.Row + area.Rows.Count - 1), last);
                for (int r = top; r <= bot; r++) rows.Add(r);
            }

            // These are the columns whose read-only shading must be repainted after a row's delete
            // fill is cleared: visible non-editable columns, plus "__Status".
            var lockColIdx = new List<int>();
            foreach (var c in (ctx?.Columns ?? _cols ?? new List<EntityColumn>()).Where(c => c.IsVisible && !c.IsEditable))
            {
                var lc = FindListColumn(lo, c.ColumnName);
                if (lc != null) lockColIdx.Add(lc.Index);
            }
            if (statusCol != null) lockColIdx.Add(statusCol.Index);

            var prevEvents = _app.EnableEvents; var prevUpd = _app.ScreenUpdating;
            try
            {
                // With events off, the cell writes below raise no Excel change events.
                _app.EnableEvents = false; _app.ScreenUpdating = false;

                foreach (var rowNum in rows)
                {
                    // This converts a sheet row to a 1-based list row index; row 7 with first 5
                    // gives 3.
                    int idx1 = rowNum - first + 1;
                    Excel.Range rr = lo.ListRows[idx1].Range;
                    bool hidden = rr.EntireRow.Hidden is bool b && b;
                    if (hidden) continue;

                    // Toggle Delete
                    object cur = deleteCol.DataBodyRange[idx1, 1].Value2;
                    // "x" or "X" clears to empty, and any other value, including null or empty,
                    // becomes "x".
                    string next = (Convert.ToString(cur) ?? "").Equals("x", StringComparison.OrdinalIgnoreCase) ? "" : "x";
                    deleteCol.DataBodyRange[idx1, 1].Value2 = next;

                    // Visuals on that row
                    if (string.Equals(next, "x", StringComparison.OrdinalIgnoreCase))
                    {
                        rr.Interior.Color = UiConstants.DeleteMarkColor;
                    }
                    else
                    {
                        // Clearing the pattern removes the fill of the whole row, including
                        // read-only shading, which the loop below paints back cell by cell.
                        rr.Interior.Pattern = XlPattern.xlPatternNone;
                        foreach (var li in lockColIdx)
                            try { rr.Cells[1, li].Interior.Color = UiConstants.ReadOnlyColumnColor; } catch { }
                    }

                    // Refresh __Status for this row only (using current snapshot + FK maps).
                    // New rows (no row key) show I, or I+D when marked for delete.
                    if (statusCol != null && keyCol != null)
                    {
                        try
                        {
                            var lr = lo.ListRows[idx1];
                            string rowKey = Convert.ToString(lr.Range[1, keyCol.Index].Value2);
                            string sDisp;
                            // An unkeyed row is new and shows "I" or "I+D". A keyed row marked for
                            // delete shows "D". Otherwise the status comes from diffing the live
                            // row against its snapshot row, and it is empty when no snapshot row
                            // is found.
                            if (string.IsNullOrEmpty(rowKey))
                                sDisp = string.IsNullOrEmpty(next) ? "I" : "I+D";
                            else if (!string.IsNullOrEmpty(next))
                                sDisp = "D";
                            else
                            {
                                var lastSnap = ctx?.Snapshot == null
                                    ? null
                                    : LookupByRowKey(ctx.Snapshot, rowKey, ctx.SnapshotIndex);
                                string live = lastSnap == null
                                    ? ""
                                    : ElroRia.Services.DiffEngine.ComputeLiveRowStatus(
                                        lastSnap, ReadRowAsDictionary(lo, idx1),
                                        ctx.Columns, ctx.FkMaps);
                                sDisp = live;
                            }

                            // The cell is written only when its text actually differs.
                            if (!string.Equals(Convert.ToString(lr.Range[1, statusCol.Index].Value2), sDisp, StringComparison.Ordinal))
                                lr.Range[1, statusCol.Index].Value2 = sDisp;
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                // Each setting is restored in its own try, so a failure on one still restores the
                // other.
                try { _app.ScreenUpdating = prevUpd; } catch { }
                try { _app.EnableEvents = prevEvents; } catch { }
            }
        }
    }
}
