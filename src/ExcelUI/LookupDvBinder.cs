/*
 * Builds Excel list-validation dropdowns for foreign-key columns of the table named "wbcList" on a
 * worksheet, and removes them again. TrySetValidationForLookupAsync finds the LookupMap for a
 * column and fetches its rows through LookupCache. It writes them in one block to a very hidden
 * sheet named by LookupSheetName, adds a workbook name over the label cells, and points the
 * column's validation at that name. RemoveValidationForLookup reads the validation formula back to
 * find that name, deletes it, and drops the sheet once no name refers to it. Both paths also run
 * RemoveLegacyLookup, and both swallow exceptions, so a failure leaves the column without a
 * dropdown instead of raising.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElroRia.Models;
using ElroRia.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.ExcelUI
{
    public class LookupDvBinder
    {
        // Friendly-label dropdowns for FK columns, fed by a query against the
        // parent table. The candidate list is written in bulk to a very hidden
        // lookup sheet, and the column's list validation refers to it through
        // a defined name.
        private const string LookupSheetPrefix = "_WBCLK_";
        /// <summary>
        /// Start of every defined name this class creates. RemoveValidationForLookup uses it to
        /// recognise validations it may follow back to a lookup sheet.
        /// </summary>
        private const string LookupNamePrefix = "WBCLK_";

        private readonly Excel.Application _app;
        private readonly LookupCache _lookups;
        private readonly List<LookupMap> _fkMaps;

        public LookupDvBinder(Excel.Application app, LookupCache lookups,
                              List<LookupMap> fkMaps)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _lookups = lookups ?? throw new ArgumentNullException(nameof(lookups));
            // A null map list becomes empty, so later searches find no map instead of throwing.
            _fkMaps = fkMaps ?? new List<LookupMap>();
        }

        /// <summary>
        /// Characters outside letters, digits and underscore become underscores, and the table part
        /// is cut to 14 characters. The 8-hex-digit identity hash is then added, so the name stays
        /// within Excel's 31-character sheet limit: 7 + 14 + 1 + 8 = 30. Maps with the same
        /// identity share one sheet.
        /// </summary>
        internal static string LookupSheetName(LookupMap map)
        {
            string table = Regex.Replace(map?.TargetTable ?? "lookup", "[^A-Za-z0-9_]", "_");
            if (table.Length > 14) table = table.Substring(0, 14);
            return LookupSheetPrefix + table + "_" + IdentityHash(map);
        }

        /// <summary>
        /// Joins schema, table, key, display expression and filter with the unit separator and
        /// upper-cases the result, so case does not change the hash. It keeps the first 4 bytes of
        /// SHA-256 as 8 hex digits, with BitConverter's dashes removed.
        /// </summary>
        private static string IdentityHash(LookupMap map)
        {
            string identity = string.Join("\x1F",
                map?.TargetSchema ?? "",
                map?.TargetTable ?? "",
                map?.TargetKeyColumnName ?? "",
                map?.DisplayExpression ?? "",
                map?.FilterPredicate ?? "").ToUpperInvariant();
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
                return BitConverter.ToString(bytes, 0, 4).Replace("-", "");
            }
        }

        public async Task TrySetValidationForLookupAsync(Excel.Worksheet ws, string fkCol)
        {
            try
            {
                // The match is case-insensitive and the first map wins. A column with no map gets
                // no validation.
                var map = _fkMaps.FirstOrDefault(m =>
                    m.DisplayColumnName.Equals(fkCol, StringComparison.OrdinalIgnoreCase));
                if (map == null) return;

                var table = await _lookups.GetAsync(map);

                var workbook = (Excel.Workbook)ws.Parent;
                // Clears any sheet and name from RemoveLegacyLookup's per-column naming before the
                // shared sheet is set up.
                RemoveLegacyLookup(_app, workbook, map.TargetSchema, map.TargetTable, fkCol);
                var lookupSheet = EnsureHiddenLookupSheet(LookupSheetName(map), ws);
                // The sheet can be reused, so it is cleared to keep values from an earlier fill
                // from lingering around the new block.
                lookupSheet.Cells.Clear();

                // At least one column wide, so the array and target range are never empty. With
                // zero rows the array holds only the header row.
                int columnCount = Math.Max(1, table.Columns.Count);
                int rowCount = table.Rows.Count;
                // These are 0-based DataTable ordinals; adding 1 gives sheet columns. A value of
                // -1 means the column is absent.
                int labelOrdinal = table.Columns.Contains("Label") ? table.Columns["Label"].Ordinal : -1;
                int idOrdinal = table.Columns.Contains("Id") ? table.Columns["Id"].Ordinal : -1;
                try
                {
                    // Labels (and text keys) are stored as text so Excel does
                    // not coerce them into numbers or dates.
                    if (labelOrdinal >= 0)
                    {
                        ((Excel.Range)lookupSheet.Columns[labelOrdinal + 1]).NumberFormat = "@";
                    }
                    // The key column is formatted as text only when the target key is textual, so
                    // numeric keys keep their type.
                    if (idOrdinal >= 0 && map.TargetKeyIsText)
                    {
                        ((Excel.Range)lookupSheet.Columns[idOrdinal + 1]).NumberFormat = "@";
                    }
                }
                catch { }

                // Array row 0 holds the column names, and table row r goes to array row r+1, which
                // is sheet row r+2. For example, 3 rows by 2 columns gives a 4 by 2 array written
                // to A1:B4.
                var data = new object[rowCount + 1, columnCount];
                for (int c = 0; c < table.Columns.Count; c++)
                    data[0, c] = table.Columns[c].ColumnName;
                for (int r = 0; r < rowCount; r++)
                {
                    var row = table.Rows[r];
                    for (int c = 0; c < table.Columns.Count; c++)
                    {
                        object v = row[c];
                        // Null and DBNull values leave the array slot null, so the cell stays
                        // empty.
                        if (v == null || v == DBNull.Value)
                            continue;
                        // Labels and text keys become invariant strings passed through
                        // SheetRenderer.ToCellValue. Guid, TimeSpan and DateTimeOffset values in
                        // other columns become invariant strings, and all other values are written
                        // unchanged.
                        if (c == labelOrdinal || (c == idOrdinal && map.TargetKeyIsText))
                            data[r + 1, c] = SheetRenderer.ToCellValue(
                                Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        else
                            data[r + 1, c] = (v is Guid || v is TimeSpan || v is DateTimeOffset)
                                ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : v;
                    }
                }

                var topLeft = (Excel.Range)lookupSheet.Cells[1, 1];
                var range = (Excel.Range)lookupSheet.Range[topLeft,
                    lookupSheet.Cells[rowCount + 1, columnCount]];
                // A single Value2 assignment writes the whole block in one COM call.
                range.Value2 = data;

                // Never below 2, so the named range covers at least one cell. With 0 rows it spans
                // row 2 to row 2.
                int lastRow = Math.Max(2, rowCount + 1);
                if (labelOrdinal >= 0)
                {
                    int lc = labelOrdinal + 1;
                    var lastCell = (Excel.Range)lookupSheet.Range[
                        lookupSheet.Cells[2, lc], lookupSheet.Cells[lastRow, lc]];

                    // The dropdown refers to the label column through a defined name.
                    var name = MakeSafeName(LookupNamePrefix + IdentityHash(map) + "_" + ws.Name + "_" + fkCol);
                    // The name joins the identity hash, worksheet name and column, so each bound
                    // column gets its own name even when columns share a sheet. Any name already
                    // spelled that way is deleted first.
                    DeleteName(workbook, name);
                    workbook.Names.Add(Name: name, RefersTo: lastCell);
                    lookupSheet.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;

                    // This indexer throws when the sheet has no table of that name, and the outer
                    // catch then ends the call.
                    var listObject = ws.ListObjects["wbcList"];
                    Excel.ListColumn column = null;
                    foreach (Excel.ListColumn candidate in listObject.ListColumns)
                    {
                        if (candidate.Name.Equals(map.DisplayColumnName, StringComparison.OrdinalIgnoreCase))
                        {
                            column = candidate;
                            break;
                        }
                    }
                    // With no matching column, no validation is added, but the sheet and name
                    // created above remain.
                    if (column == null) return;
                    // An empty table has no DataBodyRange, so the first cell below the header gets
                    // the validation instead.
                    var target = column.DataBodyRange ?? column.Range.Offset[1, 0].Resize[1, 1];
                    var validation = target.Validation;
                    // The old validation is deleted first because Validation.Add fails on a range
                    // that already has one.
                    validation.Delete();
                    // The formula is "=" followed by the defined name. RemoveValidationForLookup
                    // reads it back and strips the "=" to recover that name.
                    validation.Add(Excel.XlDVType.xlValidateList,
                        Excel.XlDVAlertStyle.xlValidAlertStop,
                        Excel.XlFormatConditionOperator.xlBetween,
                        "=" + name);
                    validation.IgnoreBlank = true;
                    validation.InCellDropdown = true;
                }
            }
            catch (COMException ex) when (ex.HResult == unchecked((int)0x800AC472)) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Reuses a sheet whose name matches case-insensitively, as Excel compares sheet names, or
        /// else adds one to the workbook owning returnTo. Either way the sheet ends very hidden,
        /// which keeps it out of Excel's Unhide list.
        /// </summary>
        private Excel.Worksheet EnsureHiddenLookupSheet(string name, Excel.Worksheet returnTo)
        {
            Excel.Worksheet sheet = null;
            var workbook = (Excel.Workbook)returnTo.Parent;
            foreach (Excel.Worksheet candidate in workbook.Worksheets)
            {
                if (candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    sheet = candidate;
                    break;
                }
            }
            if (sheet == null)
            {
                sheet = (Excel.Worksheet)workbook.Worksheets.Add();
                sheet.Name = name;
            }
            sheet.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
            return sheet;
        }

        // ---------- lifecycle of a binding's FK validation ----------

        /// <summary>Remove the FK dropdown validation and its hidden lookup
        /// sheet + name.</summary>
        public static void RemoveValidationForLookup(Excel.Application app, Excel.Worksheet ws, string fkCol,
                                                     string targetSchema, string targetTable)
        {
            try
            {
                var workbook = (Excel.Workbook)ws.Parent;

                // 1) validation on the binding's column.
                string formula1 = null;
                // Finds the column as the setter does, but by fkCol directly. Errors here are
                // swallowed so the name cleanup and RemoveLegacyLookup still run.
                try
                {
                    var listObject = ws.ListObjects["wbcList"];
                    if (listObject != null)
                    {
                        Excel.ListColumn column = null;
                        foreach (Excel.ListColumn candidate in listObject.ListColumns)
                        {
                            if (candidate.Name.Equals(fkCol, StringComparison.OrdinalIgnoreCase))
                            {
                                column = candidate;
                                break;
                            }
                        }
                        Excel.Range target = column != null
                            ? column.DataBodyRange ?? column.Range.Offset[1, 0].Resize[1, 1]
                            : null;
                        if (target != null)
                        {
                            // Formula1 must be read before Delete, which discards it. If reading
                            // it throws, formula1 stays null and step 2 is skipped.
                            try { formula1 = Convert.ToString(target.Validation.Formula1)?.TrimStart('='); }
                            catch { }
                            target.Validation.Delete();
                        }
                    }
                }
                catch (Exception) { }

                // 2) the defined name and lookup sheet the validation referred to.
                if (!string.IsNullOrWhiteSpace(formula1) &&
                    formula1.StartsWith(LookupNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The sheet is resolved through the name before the name is deleted, because
                    // afterwards nothing links the formula to its sheet.
                    var lookupSheet = SheetOfName(workbook, formula1);
                    DeleteName(workbook, formula1);
                    // Other columns may share this sheet, so it is deleted only when no remaining
                    // name refers to it.
                    DeleteLookupSheetIfUnused(app, workbook, lookupSheet);
                }

                // 3) hidden sheet/name created before identity hashing was added.
                RemoveLegacyLookup(app, workbook, targetSchema, targetTable, fkCol);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For each of two prefixes, builds a per-column name from schema, table and column. It
        /// deletes that name and, if nothing else refers to it, the sheet it pointed to.
        /// </summary>
        private static void RemoveLegacyLookup(Excel.Application app, Excel.Workbook wb, string targetSchema,
                                               string targetTable, string fkCol)
        {
            try
            {
                // New lookup sheets are shared by display/filter identity; a
                // legacy sheet was tied to this exact binding column.
                foreach (string prefix in new[] { "WBCLK", "MDLK" })
                {
                    string name = MakeSafeName(prefix + "_" + targetSchema + "_" + targetTable + "_" + fkCol);
                    Excel.Worksheet sheet = SheetOfName(wb, name);
                    DeleteName(wb, name);
                    DeleteLookupSheetIfUnused(app, wb, sheet);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the worksheet of the first case-insensitively matching name. Returns null when
        /// nothing matches or when RefersToRange cannot be read, which is caught.
        /// </summary>
        private static Excel.Worksheet SheetOfName(Excel.Workbook wb, string name)
        {
            try
            {
                foreach (Excel.Name n in wb.Names)
                    if (n.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return n.RefersToRange?.Worksheet;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Deletes at most one name, the first case-insensitive match. Unlike the other helpers it
        /// lets COM errors reach its caller.
        /// </summary>
        private static void DeleteName(Excel.Workbook wb, string name)
        {
            foreach (Excel.Name n in wb.Names)
                if (n.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    n.Delete();
                    return;
                }
        }

        /// <summary>
        /// Only sheets starting with _WBCLK_ or _MDLK_ are ever deleted, and only when no workbook
        /// name refers to a range on them. A name whose reference cannot be read is skipped, not
        /// counted as a use.
        /// </summary>
        private static void DeleteLookupSheetIfUnused(Excel.Application app, Excel.Workbook wb, Excel.Worksheet sheet)
        {
            if (sheet == null) return;
            try
            {
                string sheetName = sheet.Name;
                if (!sheetName.StartsWith(LookupSheetPrefix, StringComparison.OrdinalIgnoreCase) &&
                    !sheetName.StartsWith("_MDLK_", StringComparison.OrdinalIgnoreCase))
                    return;
                foreach (Excel.Name n in wb.Names)
                {
                    try
                    {
                        var referenced = n.RefersToRange?.Worksheet;
                        if (referenced != null && referenced.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                            return; // another bound FK column still uses this lookup
                    }
                    catch { }
                }
                // Alerts are turned off so Excel's delete confirmation does not appear, and the
                // previous DisplayAlerts value is restored even if Delete throws.
                sheet.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                bool prevAlerts = app.DisplayAlerts;
                try { app.DisplayAlerts = false; sheet.Delete(); }
                finally { app.DisplayAlerts = prevAlerts; }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Any character other than a letter, digit, underscore or dot becomes an underscore. A
        /// leading digit gets an underscore in front, and the result is cut to 255 characters,
        /// Excel's limit for names. For example, "WBCLK_dbo_Order Lines_Cust" gives
        /// "WBCLK_dbo_Order_Lines_Cust", and blank input gives "_WBCLK".
        /// </summary>
        private static string MakeSafeName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "_WBCLK";
            s = Regex.Replace(s, @"[^A-Za-z0-9_\.]", "_");
            if (char.IsDigit(s[0])) s = "_" + s;
            if (s.Length > 255) s = s.Substring(0, 255);
            return s;
        }
    }
}
