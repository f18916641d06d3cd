/*
 * After rows of some table are committed, refreshes the lookup columns that point at that table on
 * every sheet context of the active workbook. For each sheet whose foreign-key maps target the
 * committed schema and table, the lookup cache for that table is invalidated. Then, for each
 * matching map, the dropdown validation is rebound and fresh id/label rows are fetched. Those rows
 * rewrite the display labels in the sheet's snapshot DataTable and in the "wbcList" table, keyed
 * by the hidden id column. Failures are caught per map and only logged, so the remaining maps and
 * sheets are still processed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using ElroRia.Models;
using ElroRia.Services;
using XlAutoFillType = Microsoft.Office.Interop.Excel.XlAutoFillType;
using XlBorderWeight = Microsoft.Office.Interop.Excel.XlBorderWeight;
using XlColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex;
using XlHAlign = Microsoft.Office.Interop.Excel.XlHAlign;
using XlLineStyle = Microsoft.Office.Interop.Excel.XlLineStyle;
using XlListObjectHasHeaders = Microsoft.Office.Interop.Excel.XlListObjectHasHeaders;
using XlListObjectSourceType = Microsoft.Office.Interop.Excel.XlListObjectSourceType;
using XlPageOrientation = Microsoft.Office.Interop.Excel.XlPageOrientation;
using XlPaperSize = Microsoft.Office.Interop.Excel.XlPaperSize;
using XlRowCol = Microsoft.Office.Interop.Excel.XlRowCol;

using XlTableStyleElementType = Microsoft.Office.Interop.Excel.XlTableStyleElementType;
using XlYesNoGuess = Microsoft.Office.Interop.Excel.XlYesNoGuess;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        public async Task RefreshLookupColumnsAfterCommitAsync(EntityInfo committedEntity)
        {
            // A null entity returns at once, and nothing is invalidated or rebound.
            if (committedEntity == null)
            {
                return;
            }

            foreach (KeyValuePair<string, SheetContext> kv in ActiveWorkbookSheetContexts())
            {
                var context = kv.Value;
                if (context.FkMaps == null || context.FkMaps.Count == 0)
                {
                    continue;
                }

                // Schema and table are compared case-insensitively, so a map targeting
                // "dbo"/"Customer" matches a committed entity of "DBO"/"customer".
                var affectedMaps = context.FkMaps
                    .Where(map => map != null &&
                                  string.Equals(map.TargetSchema, committedEntity.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(map.TargetTable, committedEntity.TableName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (affectedMaps.Count == 0)
                {
                    continue;
                }

                // Invalidation runs once per sheet with affected maps, before the binder and
                // GetAsync below read lookup rows for this table.
                _lookups.Invalidate(committedEntity.SchemaName, committedEntity.TableName);

                // Falls back to finding the worksheet by the context's key when the context holds
                // no sheet reference; sheets that cannot be found are skipped.
                Excel.Worksheet ws = context.Sheet ?? FindWorksheet(kv.Key);
                if (ws == null)
                {
                    continue;
                }

                // The binder receives all of the sheet's foreign-key maps, not only the affected
                // ones, while validation is set only for the affected display columns.
                var binder = new LookupDvBinder(_app, _lookups, context.FkMaps);
                foreach (var map in affectedMaps)
                {
                    try
                    {
                        await binder.TrySetValidationForLookupAsync(ws, map.DisplayColumnName);
                        _log.Status($"Refreshed lookup dropdown '{map.DisplayColumnName}' on sheet '{kv.Key}'.");

                        // Also update any VISIBLE lookup label cells so the display stays in sync
                        var rows = await _lookups.GetAsync(map);
                        // Stays null when the lookup returns no rows, which skips both label
                        // updates below, so existing labels are left as they are.
                        Dictionary<string, string> idToLabel = null;
                        if (rows != null && rows.Rows.Count > 0)
                        {
                            idToLabel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (DataRow r in rows.Rows)
                            {
                                // Null values become empty strings and rows with an empty id are
                                // dropped. Ids are matched case-insensitively, and a repeated id
                                // keeps the label of its last row.
                                string id = Convert.ToString(r["Id"] ?? "");
                                string label = Convert.ToString(r["Label"] ?? "");
                                if (!string.IsNullOrEmpty(id)) idToLabel[id] = label;
                            }
                        }

                        if (idToLabel != null &&
                            context.Snapshot != null &&
                            context.Snapshot.Columns.Contains(map.DisplayColumnName) &&
                            context.Snapshot.Columns.Contains(map.HiddenIdColumnName))
                        {
                            try
                            {
                                // Only rows whose hidden id has a label in the lookup are changed;
                                // rows with unknown or empty ids keep their current display text.
                                foreach (DataRow row in context.Snapshot.Rows)
                                {
                                    string id = Convert.ToString(row[map.HiddenIdColumnName] ?? "");
                                    if (!string.IsNullOrEmpty(id) && idToLabel.TryGetValue(id, out string lab))
                                    {
                                        row[map.DisplayColumnName] = lab;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Status($"Could not update snapshot labels for '{map.DisplayColumnName}' on '{kv.Key}': {ex.Message}");
                            }
                        }

                        if (idToLabel != null)
                        {
                            try
                            {
                                Excel.ListObject listObj = null;
                                // A missing "wbcList" table throws inside the indexer; the
                                // exception is swallowed so listObj stays null and the cell update
                                // is skipped.
                                try { listObj = ws.ListObjects["wbcList"]; } catch { }
                                var body = listObj?.DataBodyRange;
                                if (body != null)
                                {
                                    var displayCol = FindListColumn(listObj, map.DisplayColumnName);
                                    var hiddenCol = FindListColumn(listObj, map.HiddenIdColumnName);
                                    // Both the display column and the hidden id column must exist
                                    // in the table, otherwise no cells are touched.
                                    if (displayCol != null && hiddenCol != null)
                                    {
                                        bool oldEvents = _app.EnableEvents;
                                        // Events are off while cells are written so the writes do
                                        // not trigger the workbook's change handlers; the finally
                                        // block restores the previous setting even if a write
                                        // fails.
                                        _app.EnableEvents = false;
                                        try
                                        {
                                            // ListRows is 1-based, and each row's Range is a
                                            // single row, so [1, Index] addresses that row's cell
                                            // in the column at the table position given by Index.
                                            for (int r = 1; r <= listObj.ListRows.Count; r++)
                                            {
                                                var lr = listObj.ListRows[r];
                                                var idVal = Convert.ToString(lr.Range[1, hiddenCol.Index].Value2 ?? "");
                                                if (!string.IsNullOrEmpty(idVal) && idToLabel.TryGetValue(idVal, out string lab))
                                                {
                                                    var displayCell = lr.Range[1, displayCol.Index];
                                                    var current = Convert.ToString(displayCell.Value2 ?? "");
                                                    // Writes only when the text differs under an ordinal
                                                    // comparison, so unchanged cells are not rewritten.
                                                    if (!string.Equals(current, lab, StringComparison.Ordinal))
                                                    {
                                                        displayCell.Value2 = lab;
                                                    }
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            _app.EnableEvents = oldEvents;
                                        }
                                        _log.Status($"Updated display values for '{map.DisplayColumnName}' on sheet '{kv.Key}'.");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Status($"Could not update cell values for '{map.DisplayColumnName}' on '{kv.Key}': {ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from rebinding validation or fetching lookup rows for
                        // this map, logs them and moves on to the next map.
                        _log.Status($"Could not refresh lookup dropdown '{map.DisplayColumnName}' on '{kv.Key}': {ex.Message}");
                    }
                }
            }
        }
    }
}
