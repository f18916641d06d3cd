/*
 * Forwards worksheet change events to OnWorksheetChange, dropping events for sheets with no
 * context and events whose token matches the last handled change. It also provides helpers to find
 * snapshot rows by row key, to read a table row into a column-name dictionary, and to map lookup
 * labels back to id strings. Small holder types carry per-sheet context, pending commits and
 * validation results.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows.Controls;
using Excel = Microsoft.Office.Interop.Excel;
using ElroRia.Models;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        private void OnWorksheetChangedFallback(object sheet, Excel.Range target)
        {
            // Any exception raised while handling is swallowed, so a failure never reaches the
            // event source.
            try
            {
                if (!(sheet is Excel.Worksheet ws) || target == null) return;

                var sheetName = ws.Name;
                // The context is not used here; a sheet without one is simply ignored.
                if (!TryGetSheetContext(ws, out var context)) return;

                var token = BuildChangeToken(sheetName, target);
                // A null token never matches, so that change is always forwarded.
                if (token != null && string.Equals(token, _lastHandledChangeToken, StringComparison.Ordinal)) return;

                OnWorksheetChange(sheetName, target);
            }
            catch (Exception)
            {
            }
        }

        private static System.Data.DataRow LookupByRowKey(System.Data.DataTable snapshot, string rowKey,
                                                          System.Collections.Generic.Dictionary<string, System.Data.DataRow> index = null)
        {
            // A supplied index is the only source consulted, even when the key is missing from it
            // but present in the snapshot.
            if (index != null)
            {
                return index.TryGetValue(rowKey, out var found) ? found : null;
            }
            if (snapshot == null || !snapshot.Columns.Contains("__RowKey")) return null;
            // Linear scan where the first row whose __RowKey text equals rowKey case-sensitively
            // wins.
            foreach (System.Data.DataRow r in snapshot.Rows)
            {
                if (string.Equals(Convert.ToString(r["__RowKey"]), rowKey, StringComparison.Ordinal))
                    return r;
            }
            return null;
        }

        private static System.Collections.Generic.Dictionary<string, object> ReadRowAsDictionary(Excel.ListObject lo, int rowIndex)
        {
            // Keys compare case-insensitively, so column names differing only in case share one
            // entry and the later column wins.
            var d = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // rowIndex counts the table's data rows, not worksheet rows.
            var rowRange = lo.ListRows[rowIndex].Range;
            foreach (Excel.ListColumn lc in lo.ListColumns)
            {
                // A cell that throws is left out, not stored as null, so callers must expect
                // missing keys.
                try { d[lc.Name] = rowRange.Cells[1, lc.Index].Value2; }
                catch { /* skip inaccessible cells */ }
            }
            return d;
        }

        private class SheetContext
        {
            public Excel.Worksheet Sheet { get; set; }
            public EntityInfo Entity { get; set; }
            public System.Data.DataTable Snapshot { get; set; }
            public Dictionary<string, System.Data.DataRow> SnapshotIndex { get; set; }
            public List<EntityColumn> Columns { get; set; }
            public List<LookupMap> FkMaps { get; set; }
            public string SourceServer { get; set; }
            public string SourceDatabase { get; set; }
            public string SourceServerType { get; set; }
        }

        private sealed class PendingSheetCommit
        {
            public string SheetName { get; set; }
            public SheetContext Context { get; set; }
            public List<ElroRia.Services.DiffEngine.ChangeRow> Diff { get; set; }
        }

        private sealed class SkippedSheet
        {
            public string SheetName { get; set; }
        }

        private sealed class WorksheetStructureValidationResult
        {
            public string Summary { get; set; }
            public string Details { get; set; }
        }

        private sealed class LookupLabelResolver
        {
            public Dictionary<string, string> ExactLabelToId { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> NormalizedLabelToId { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Trims the label, then tries the case-sensitive map before the case-insensitive one.
            /// For example, "RED " becomes "RED", misses an exact "Red" key, and hits "red" in the
            /// normalized map. Blank, unknown or null-mapped labels give an empty string.
            /// </summary>
            public string ResolveIdString(string label)
            {
                if (string.IsNullOrWhiteSpace(label)) return string.Empty;
                var trimmed = label.Trim();
                if (ExactLabelToId.TryGetValue(trimmed, out var exactId)) return exactId ?? string.Empty;
                if (NormalizedLabelToId.TryGetValue(trimmed, out var normalizedId)) return normalizedId ?? string.Empty;
                return string.Empty;
            }
        }
    }
}
