/*
 * Renders a DataTable into a named Excel table on a worksheet through COM interop and keeps as
 * much of the user's sheet state as it can across refreshes. Render is the entry point. It checks
 * that Excel is not busy, turns off screen updating and events, and finds or creates the sheet. It
 * then snapshots column formats, widths, window state and, when the layout matches, filters and
 * sort, and clears the sheet in place or recreates it. Headers and one bulk data array are wrapped
 * in a ListObject named TableName, typed formats, validation, hiding and styling are applied, and
 * the snapshots are replayed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using ElroRia.Models;
using ElroRia.Services;
using ElroRia.Common;
using DataTable = System.Data.DataTable;

namespace ElroRia.ExcelUI
{
    /// <summary>
    /// One instance is bound to one application, one column list and one set of lookup maps, and
    /// every type decision in the file reads those shared fields rather than the DataTable's own
    /// column types.
    /// </summary>
    public class SheetRenderer
    {
        /// <summary>
        /// Every sheet lookup, add, delete and application-state toggle goes through this object,
        /// so Worksheets and ActiveSheet here always mean the workbook that is active in this
        /// application.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _app;
        /// <summary>
        /// Used only by ApplyLookupValidation, which asks it to attach list validation to each
        /// lookup display column that is present in the table.
        /// </summary>
        private readonly LookupDvBinder _dvBinder;
        /// <summary>
        /// Column metadata, matched to DataTable columns by name without regard to case. It decides
        /// date, time, text and numeric handling, visibility and editability. A DataTable column
        /// with no matching entry gets only the generic value conversion and no type-driven format
        /// or validation.
        /// </summary>
        private readonly List<EntityColumn> _cols;
        /// <summary>
        /// Never null after construction. Each map's HiddenIdColumnName is hidden and excluded from
        /// preserved formats, and its DisplayColumnName gets text format and lookup validation.
        /// When TargetKeyIsText is set, the hidden id column is also kept as text.
        /// </summary>
        private readonly List<LookupMap> _fkMaps;
        /// <summary>
        /// Status-line logger. Most COM failures in this class are reported here as warnings
        /// instead of being thrown, so a render can finish with parts of the formatting missing.
        /// </summary>
        private readonly ILog _log;

        // Plain-text number format for cells holding text loaded from SQL text keys.
        private const string TextNumberFormat = "@";

        // Excel silently truncates cell text beyond 32,767 characters.
        public const int MaxCellTextLength = 32767;

        /// <summary>
        /// The single table name that every ListObjects lookup in this class uses. CreateListObject
        /// assigns it, the capture methods read the previous table by it, and MigrateOldTableName
        /// renames an older table to it.
        /// </summary>
        private const string TableName = "wbcList";

        /// <summary>
        /// Name under which the custom table style is registered in the workbook and then assigned
        /// to the table.
        /// </summary>
        private const string ElroRiaTableStyleName = "ElroRiaBrandStyle";

        /// <summary>
        /// app, dvBinder and cols are required and throw ArgumentNullException when null. A null
        /// fkMaps becomes an empty list, so later code can enumerate the maps without a null check.
        /// </summary>
        public SheetRenderer(Microsoft.Office.Interop.Excel.Application app, LookupDvBinder dvBinder, List<EntityColumn> cols, List<LookupMap> fkMaps)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _dvBinder = dvBinder ?? throw new ArgumentNullException(nameof(dvBinder));
            _cols = cols ?? throw new ArgumentNullException(nameof(cols));
            _fkMaps = fkMaps ?? new List<LookupMap>();
            _log = new ExcelStatusLogger(app, false);
        }

        /// <summary>
        /// Returns the sheet whose name matches the cleaned name without regard to case, or adds a
        /// new sheet with that name. Because the lookup uses the cleaned name, a request for
        /// "Q1/Q2" finds an existing "Q1Q2". Failures are wrapped into InvalidOperationException
        /// with the requested name.
        /// </summary>
        public Worksheet? EnsureSheet(string name)
        {
            try
            {
                string sheetName = TruncateSheetName(name);

                // Check for existing sheet first
                foreach (Worksheet sh in _app.Worksheets)
                {
                    try
                    {
                        // A sheet whose Name cannot be read is skipped rather than ending the
                        // search.
                        if (sh.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                            return sh;
                    }
                    catch { /* Continue checking other sheets */ }
                }

                // Add new sheet
                ThrowIfWorkbookStructureProtected(sheetName);
                var ws = (Worksheet)_app.Worksheets.Add();

                // Assigning the name can still throw, for example on a name already used by a
                // chart sheet that this Worksheet loop does not visit. The catch below wraps that
                // failure.
                ws.Name = sheetName;
                return ws;
            }
            catch (InvalidOperationException)
            {
                // Rethrown unchanged so that the protection message from
                // ThrowIfWorkbookStructureProtected reaches the caller without an extra prefix.
                throw;
            }
            catch (Exception ex)
            {
                _log.Status($"Failed to create sheet '{name}': {ex.Message}");
                throw new InvalidOperationException($"Cannot create or access worksheet '{name}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Makes a string usable as a sheet name. A blank input becomes "Data", the seven
        /// characters in invalidChars are removed, the result is trimmed, and anything over 31
        /// characters is cut. For example, " Sales: Q1/Q2 " becomes "Sales Q1Q2".
        /// </summary>
        internal static string TruncateSheetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Data";

            // Remove invalid characters for Excel sheet names
            var invalidChars = new[] { ':', '\\', '/', '?', '*', '[', ']' };
            // Characters are dropped, not replaced, so "a:b" becomes "ab". The trim happens after
            // removal, so spaces that a removed character exposes at either end are trimmed as
            // well.
            string cleanName = new string(name.Where(c => !invalidChars.Contains(c)).ToArray()).Trim();

            // Excel sheet names cannot exceed 31 characters.
            // Example: a 40-character name becomes 28 characters plus "...", 31 in all.
            if (cleanName.Length > 31)
                cleanName = cleanName.Substring(0, 28) + "...";

            // Stripping can leave nothing, as with "[]" or "??", so the default is applied a
            // second time here.
            if (string.IsNullOrWhiteSpace(cleanName))
                cleanName = "Data";

            return cleanName;
        }

        /// <summary>
        /// Returns true only when the sheet already holds a table named TableName with the same
        /// number of columns and the same names in the same order, compared without regard to case.
        /// For example, existing columns Id, Name against requested Name, Id return false. Any COM
        /// failure also returns false. Render uses the result to decide whether filters and sort
        /// are worth capturing.
        /// </summary>
        private bool CanPreserveExistingSheetState(Worksheet? ws, DataTable dt)
        {
            if (ws == null || dt == null)
                return false;

            try
            {
                ListObject? lo = null;
                try
                {
                    // The ListObjects indexer throws when no table has that name, so the empty
                    // catch turns a missing table into null.
                    lo = ws.ListObjects[TableName];
                }
                catch { /* Table does not exist on this sheet */ }

                if (lo == null)
                    return false;

                if (lo.ListColumns.Count != dt.Columns.Count)
                    return false;

                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    // ListColumns is 1-based and DataTable.Columns is 0-based, which is why c + 1
                    // pairs with c.
                    string existingName = lo.ListColumns[c + 1].Name;
                    string requestedName = dt.Columns[c].ColumnName;
                    if (!string.Equals(existingName, requestedName, StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tells whether any worksheet already uses the name, compared without regard to case. A
        /// blank name and a failure to enumerate the sheets both report false, so a caller then
        /// treats the name as free.
        /// </summary>
        private bool WorksheetNameExists(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            try
            {
                foreach (Worksheet sh in _app.Worksheets)
                {
                    try
                    {
                        if (sh.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { /* Continue checking other sheets */ }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }
        /// <summary>
        /// Returns the cleaned name if it is free; otherwise it tries "_1" up to "_999" appended to
        /// it. The base is cut so that base plus suffix stays within 31 characters: for attempt 12
        /// the suffix "_12" has 3 characters and the base is cut to 28. After 999 taken names it
        /// falls back to "Sheet_" plus a GUID, which is not checked again.
        /// </summary>
        private string MakeUniqueWorksheetName(string preferredName)
        {
            string baseName = TruncateSheetName(preferredName);
            if (!WorksheetNameExists(baseName))
                return baseName;

            for (int attempt = 1; attempt < 1000; attempt++)
            {
                string suffix = "_" + attempt.ToString(CultureInfo.InvariantCulture);
                // The suffix is at most 4 characters ("_999"), so maxBaseLength never drops below
                // 27 and Math.Max(1, ...) only guards the arithmetic.
                int maxBaseLength = Math.Max(1, 31 - suffix.Length);
                string truncatedBase = baseName.Length > maxBaseLength
                    ? baseName.Substring(0, maxBaseLength)
                    : baseName;
                string candidate = truncatedBase + suffix;
                if (!WorksheetNameExists(candidate))
                    return candidate;
            }

            // Never be vulnerable to an endless loop.
            return TruncateSheetName("Sheet_" + Guid.NewGuid().ToString("N"));
        }
        /// <summary>
        /// Returns the first worksheet whose name equals the argument without regard to case, or
        /// null. Unlike EnsureSheet, it does not clean the name, so callers pass names that are
        /// already cleaned. RecreateSheet uses it to find a sheet that blocks a rename and to find
        /// its backup sheet.
        /// </summary>
        private Worksheet? FindWorksheetByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            try
            {
                foreach (Worksheet sh in _app.Worksheets)
                {
                    try
                    {
                        if (sh.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            return sh;
                    }
                    catch { /* Continue checking other sheets */ }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }
        /// <summary>
        /// Requires a non-null table and a non-blank sheet name. Every failure leaves as
        /// InvalidOperationException. A busy-Excel COM error gets the edit-mode message, and
        /// anything else gets a prefix from errorType with the original kept as the inner
        /// exception. Screen updating and events are restored in the inner finally whether or not
        /// rendering succeeds.
        /// </summary>
        public void Render(string sheetName, System.Data.DataTable dt)
        {
            if (dt == null)
                throw new ArgumentNullException(nameof(dt));

            if (string.IsNullOrWhiteSpace(sheetName))
                throw new ArgumentException("Sheet name cannot be empty", nameof(sheetName));

            var sw = Stopwatch.StartNew();
            _log.Status($"Starting render of {dt.Rows.Count} rows to sheet '{sheetName}'...");

            Worksheet? ws = null;
            // These start empty, so if capture is never reached the later restore steps have
            // nothing to replay.
            Dictionary<string, string> preservedColumnFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double> preservedColumnWidths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            PreservedTableFilters? preservedFilters = new PreservedTableFilters();
            PreservedTableSort? preservedSort = new PreservedTableSort();
            PreservedWindowState? preservedWindowState = new PreservedWindowState();
            try
            {
                // If Excel is in a busy state (e.g., a cell is being edited), stop with a clear message.
                bool previousInteractive = true;
                bool excelBusy = false;
                try
                {
                    // Writing Interactive and then writing back the value just read is a probe:
                    // while a cell is being edited the COM call throws. The exception filter sends
                    // only the HRESULTs that IsExcelBusyException recognises to the busy flag, and
                    // other failures are ignored. When the probe succeeds, the setting ends where
                    // it started.
                    previousInteractive = _app.Interactive;
                    _app.Interactive = false;
                    _app.Interactive = previousInteractive;
                }
                catch (COMException busyEx) when (IsExcelBusyException(busyEx))
                {
                    excelBusy = true;
                }
                catch
                {
                    // If we can't query the app state, continue with best-effort rendering.
                }

                // This exception is thrown inside the outer try, so the catch at the bottom wraps
                // it again under the "Excel COM operation failed" prefix, with this message after
                // the colon.
                if (excelBusy)
                {
                    _log.Status("Refresh skipped: please finish editing the current cell first.");
                    throw new InvalidOperationException("Cannot refresh while Excel is busy or a cell is being edited. Press Escape or Enter to finish editing, then try again.");
                }

                // Read before it is changed so that the finally block can put back the user's own
                // setting. The read itself is not guarded and would go straight to the outer
                // catch.
                bool previousScreenUpdating = _app.ScreenUpdating;
                try
                {
                    _app.ScreenUpdating = false;
                }
                catch (COMException ex) when (ex.HResult == unchecked((int)0x800AC472))
                {
                    // Excel may be busy during refresh (for example while resolving lookups).
                    // Continue rendering; screen updating restore is guarded in finally below.
                    _log.Status("Warning: Could not disable screen updating, continuing anyway...");
                }

                try
                {
                    // Prevent table auto-expansion and selection change events while we re-render.
                    // This avoids COM RPC failures when Excel is busy with edit-mode events.
                    try { _app.EnableEvents = false; } catch { /* ignore */ }

                    // 1) Ensure sheet exists
                    ws = EnsureSheet(sheetName);
                    if (ws == null)
                    {
                        throw new InvalidOperationException($"Failed to create or access worksheet '{sheetName}'");
                    }

                    // Runs before the protection check and the captures, so a table still carrying
                    // the older name is found by the TableName lookups that follow.
                    MigrateOldTableName(ws);
                    // Checked before anything is captured or cleared, so a protected sheet is left
                    // exactly as it was and the user gets the unprotect message.
                    ThrowIfSheetProtected(ws);

                    // 2) Clean up existing content safely
                    Dictionary<string, string> preservedColumnFormatSnapshot = CaptureColumnNumberFormats(ws);
                    preservedColumnFormats = preservedColumnFormatSnapshot;
                    Dictionary<string, double> preservedColumnWidthSnapshot = CaptureColumnWidths(ws);
                    preservedColumnWidths = preservedColumnWidthSnapshot;
                    PreservedWindowState? preservedWindowStateSnapshot = CaptureWindowState(ws);
                    preservedWindowState = preservedWindowStateSnapshot ?? new PreservedWindowState();

                    // Only preserve filters and sorts when this is a refresh of an
                    // existing ElroRia table with a matching column layout.
                    if (CanPreserveExistingSheetState(ws, dt))
                    {
                        PreservedTableFilters? preservedFilterSnapshot = CaptureTableFilters(ws);
                        preservedFilters = preservedFilterSnapshot ?? new PreservedTableFilters();

                        PreservedTableSort? preservedSortSnapshot = CaptureTableSort(ws);
                        preservedSort = preservedSortSnapshot ?? new PreservedTableSort();
                    }
                    else
                    {
                        _log.Status("Existing sheet layout differs from the expected ElroRia layout. Rebuilding while preserving matching column formats and widths only.");
                    }

                    _log.Status("Preparing worksheet...");
                    // PrepareWorksheet can delete and recreate the sheet, so ws is reassigned and
                    // every later step works on the sheet it returns. The captured window state is
                    // matched back by sheet name, not by object.
                    ws = PrepareWorksheet(ws, sheetName, dt);

                    // 3) Write headers
                    _log.Status("Writing headers...");
                    WriteHeaders(ws, dt);

                    // 4) Write data
                    if (dt.Rows.Count > 0 && dt.Columns.Count > 0)
                    {
                        _log.Status($"Writing {dt.Rows.Count} rows of data...");
                        WriteData(ws, dt);
                    }

                    // 5) Create list object / table
                    _log.Status("Creating Excel table...");
                    var lo = CreateListObject(ws, dt);

                    // 6) Apply formatting
                    if (lo != null)
                    {
                        _log.Status("Applying formatting and validation...");
                        // Type-driven formats come first, then hiding, lookup lists and auto-fit.
                        // The user's saved formats and widths come after those, so they win over
                        // both the defaults and the 60-character auto-fit cap.
                        ApplyFormattingAndValidation(ws, lo);
                        HideTechnicalColumns(ws);
                        ApplyLookupValidation(ws);
                        AutoFitColumns(lo);

                        RestoreColumnNumberFormats(ws, lo, preservedColumnFormatSnapshot);
                        RestoreColumnWidths(lo, preservedColumnWidthSnapshot);
                        // Filters are restored before the sort, so the sort is applied to the
                        // filtered table.
                        RestoreTableFilters(lo, preservedFilters);
                        RestoreTableSort(lo, preservedSort);
                        // Styling runs before the read-only colouring so the grey fill on
                        // non-editable columns is laid over the table style. Window state is
                        // restored last so that the selection and scroll position apply to the
                        // finished layout.
                        ApplyElroRiaTableStyle(lo);
                        ApplyReadOnlyColumnFormatting(lo);
                        RestoreWindowState(ws, preservedWindowState);
                    }
                }
                finally
                {
                    // Ensure Excel state is restored
                    try { _app.EnableEvents = true; } catch { /* ignore */ }

                    try
                    {
                        // Restored even when rendering failed part way, so the user is not left
                        // with a frozen screen.
                        _app.ScreenUpdating = previousScreenUpdating;
                    }
                    catch (COMException ex) when (ex.HResult == unchecked((int)0x800AC472))
                    {
                        _log.Status("Warning: Could not restore screen updating");
                    }
                }

                _log.Status($"Successfully rendered {dt.Rows.Count} rows to '{sheetName}'");
            }
            catch (Exception ex)
            {
                _log.Status($"Error rendering sheet: {ex.Message}");

                // Catches a busy COMException that escaped without being wrapped, for example from
                // EnsureSheet's Add. Methods that already wrap COM errors into
                // InvalidOperationException do not reach this branch.
                if (ex is COMException comEx && IsExcelBusyException(comEx))
                {
                    throw new InvalidOperationException(
                        "Cannot refresh while Excel is busy or a cell is being edited. Press Escape or Enter to finish editing, then try again.",
                        ex);
                }

                // Every InvalidOperationException, including the ones this class throws with its
                // own message, is labelled "Excel COM operation failed"; any other type is
                // labelled "General rendering error".
                string errorType = ex is InvalidOperationException ? "Excel COM operation failed" : "General rendering error";
                throw new InvalidOperationException($"{errorType} while rendering '{sheetName}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads the number format of each preserved column in the existing table, keyed by column
        /// name without regard to case. It uses the body range, or the whole column when the table
        /// has no body rows. Technical columns and hidden lookup id columns are skipped through
        /// ShouldPreserveUserFormat. For example, a user's "#,##0.00" on Amount becomes {"Amount":
        /// "#,##0.00"}.
        /// </summary>
        private Dictionary<string, string> CaptureColumnNumberFormats(Worksheet? ws)
        {
            var formats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (ws == null)
                return formats;

            try
            {
                ListObject? lo = null;
                try
                {
                    lo = ws.ListObjects[TableName];
                }
                catch { /* Table does not exist yet */ }

                if (lo == null)
                    return formats;

                foreach (ListColumn lc in lo.ListColumns)
                {
                    try
                    {
                        if (!ShouldPreserveUserFormat(lc.Name))
                            continue;

                        var range = lc.DataBodyRange ?? lc.Range;
                        // Any NumberFormat value that is not a non-blank string is left out, so
                        // only a single readable format per column is saved.
                        string? format = range?.NumberFormat as string;
                        if (string.IsNullOrWhiteSpace(format))
                            continue;

                        formats[lc.Name] = format;
                    }
                    catch
                    {
                        // Skip columns whose format cannot be read.
                    }
                }
            }
            catch
            {
                // If backup fails, continue without restoring user formats.
            }

            return formats;
        }

        /// <summary>
        /// Reads the width of the sheet column under each preserved list column, keyed by name, so
        /// a width can follow a column that moved. Columns whose width cannot be read are left out.
        /// </summary>
        private Dictionary<string, double> CaptureColumnWidths(Worksheet? ws)
        {
            var widths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (ws == null)
                return widths;

            try
            {
                ListObject? lo = null;
                try
                {
                    lo = ws.ListObjects[TableName];
                }
                catch { /* Table does not exist yet */ }

                if (lo == null)
                    return widths;

                foreach (ListColumn lc in lo.ListColumns)
                {
                    try
                    {
                        if (!ShouldPreserveUserFormat(lc.Name))
                            continue;

                        widths[lc.Name] = Convert.ToDouble(lc.Range.EntireColumn.ColumnWidth, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // Skip columns whose width cannot be read.
                    }
                }
            }
            catch
            {
                // If backup fails, continue without restoring user widths.
            }

            return widths;
        }

        /// <summary>
        /// Saves every active AutoFilter on the table as column name, criteria and operator. It
        /// returns null when the table is missing or no filter is on, and Render replaces that null
        /// with an empty set.
        /// </summary>
        private PreservedTableFilters? CaptureTableFilters(Worksheet? ws)
        {
            if (ws == null)
                return null;

            try
            {
                ListObject? lo = null;
                try
                {
                    lo = ws.ListObjects[TableName];
                }
                catch { /* Table does not exist yet */ }

                if (lo == null)
                    return null;

                var autoFilter = lo.AutoFilter;
                if (autoFilter?.Filters == null || autoFilter.Filters.Count == 0)
                    return null;

                var preserved = new PreservedTableFilters();
                // Bounded by both counts so that the column name lookup at ListColumns[i] stays in
                // range.
                for (int i = 1; i <= autoFilter.Filters.Count && i <= lo.ListColumns.Count; i++)
                {
                    try
                    {
                        var filter = autoFilter.Filters[i];
                        // Only filters that are switched on are saved. A column with no active
                        // filter is left with no filter after the restore.
                        if (filter == null || !filter.On)
                            continue;

                        preserved.Fields.Add(new PreservedFilterField
                        {
                            ColumnName = lo.ListColumns[i].Name,
                            Criteria1 = CloneFilterCriterion(TryGetFilterCriteria(() => filter.Criteria1)),
                            Criteria2 = CloneFilterCriterion(TryGetFilterCriteria(() => filter.Criteria2)),
                            Operator = TryGetFilterOperator(filter)
                        });
                    }
                    catch
                    {
                        // Skip filters that cannot be read.
                    }
                }

                return preserved.Fields.Count == 0 ? null : preserved;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the table's sort fields by column name, together with the match-case, orientation
        /// and method options. Options that cannot be read keep PreservedTableSort's defaults. A
        /// sort field whose key does not fall on a table column is dropped, and null is returned
        /// when no field is left.
        /// </summary>
        private PreservedTableSort? CaptureTableSort(Worksheet? ws)
        {
            if (ws == null)
                return null;

            try
            {
                ListObject? lo = null;
                try
                {
                    lo = ws.ListObjects[TableName];
                }
                catch { /* Table does not exist yet */ }

                if (lo == null)
                    return null;

                var sort = lo.Sort;
                if (sort?.SortFields == null || sort.SortFields.Count == 0)
                    return null;

                var preserved = new PreservedTableSort();

                try { preserved.MatchCase = sort.MatchCase; } catch { /* Keep default false */ }
                try { preserved.Orientation = sort.Orientation; } catch { /* Keep default */ }
                try { preserved.SortMethod = sort.SortMethod; } catch { /* Keep default */ }

                for (int i = 1; i <= sort.SortFields.Count; i++)
                {
                    try
                    {
                        var sortField = sort.SortFields[i];
                        var keyRange = sortField.Key;
                        string? columnName = ResolveSortColumnName(lo, keyRange);
                        if (string.IsNullOrWhiteSpace(columnName))
                            continue;

                        preserved.Fields.Add(new PreservedSortField
                        {
                            ColumnName = columnName,
                            Order = sortField.Order,
                            SortOn = sortField.SortOn,
                            DataOption = sortField.DataOption
                        });
                    }
                    catch
                    {
                        // Skip sort fields that cannot be read.
                    }
                }

                return preserved.Fields.Count == 0 ? null : preserved;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Records the active cell, scroll position and frozen-pane split, but only when this sheet
        /// is the active one. Otherwise it returns defaults with WasActiveSheet false, which makes
        /// RestoreWindowState do nothing. Each value is read separately, so a failed read keeps
        /// that field's default.
        /// </summary>
        private PreservedWindowState? CaptureWindowState(Worksheet? ws)
        {
            var preserved = new PreservedWindowState();

            if (ws == null)
                return preserved;

            try
            {
                Worksheet? activeSheet = _app.ActiveSheet as Worksheet;
                if (activeSheet == null || !activeSheet.Name.Equals(ws.Name, StringComparison.OrdinalIgnoreCase))
                    return preserved;

                preserved.WasActiveSheet = true;

                Range? activeCell = _app.ActiveCell;
                if (activeCell != null)
                {
                    try { preserved.ActiveRow = Convert.ToInt32(activeCell.Row, CultureInfo.InvariantCulture); } catch { }
                    try { preserved.ActiveColumn = Convert.ToInt32(activeCell.Column, CultureInfo.InvariantCulture); } catch { }
                }

                Window? activeWindow = _app.ActiveWindow;
                if (activeWindow != null)
                {
                    // Scroll positions are clamped to at least 1 and split positions to at least
                    // 0, matching the values the restore step uses.
                    try { preserved.ScrollRow = Math.Max(1, Convert.ToInt32(activeWindow.ScrollRow, CultureInfo.InvariantCulture)); } catch { }
                    try { preserved.ScrollColumn = Math.Max(1, Convert.ToInt32(activeWindow.ScrollColumn, CultureInfo.InvariantCulture)); } catch { }
                    try { preserved.FreezePanes = activeWindow.FreezePanes; } catch { }

                    // Split positions are read only when panes are frozen; otherwise they stay 0.
                    if (preserved.FreezePanes)
                    {
                        try { preserved.SplitRow = Math.Max(0, Convert.ToInt32(activeWindow.SplitRow, CultureInfo.InvariantCulture)); } catch { }
                        try { preserved.SplitColumn = Math.Max(0, Convert.ToInt32(activeWindow.SplitColumn, CultureInfo.InvariantCulture)); } catch { }
                    }
                }
            }
            catch
            {
                // Window state restoration is best-effort.
            }

            return preserved;
        }

        /// <summary>
        /// Re-applies each saved number format to the column of the same name in the new table.
        /// Columns that no longer exist are skipped. String columns are skipped too, so they keep
        /// the text format and values such as "8006" stay text. Each column fails on its own with a
        /// logged warning.
        /// </summary>
        private void RestoreColumnNumberFormats(Worksheet? ws, ListObject? lo, IReadOnlyDictionary<string, string> preservedColumnFormats)
        {
            if (ws == null || lo == null || preservedColumnFormats == null || preservedColumnFormats.Count == 0)
                return;

            foreach (KeyValuePair<string, string> kvp in preservedColumnFormats)
            {
                try
                {
                    ListColumn? column = FindListColumn(lo, kvp.Key);
                    if (column == null)
                        continue;

                    // Keep text columns forced to plain-text even if user formatted them numerically.
                    if (IsStringColumn(_cols.FirstOrDefault(c => c.ColumnName.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase))))
                        continue;

                    // Sets the format on the header and body cells and on the whole sheet column.
                    ApplyColumnNumberFormat(column, ws, kvp.Value);
                }
                catch (Exception ex)
                {
                    _log.Status("Warning: Could not restore number format for column " + kvp.Key + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Puts back each saved width on the sheet column under the list column of the same name.
        /// It runs after AutoFitColumns, so a saved width replaces both the auto-fit width and the
        /// 60-character cap.
        /// </summary>
        private void RestoreColumnWidths(ListObject? lo, IReadOnlyDictionary<string, double> preservedColumnWidths)
        {
            if (lo == null || preservedColumnWidths == null || preservedColumnWidths.Count == 0)
                return;

            foreach (KeyValuePair<string, double> kvp in preservedColumnWidths)
            {
                try
                {
                    ListColumn? column = FindListColumn(lo, kvp.Key);
                    if (column == null)
                        continue;

                    column.Range.EntireColumn.ColumnWidth = kvp.Value;
                }
                catch (Exception ex)
                {
                    _log.Status("Warning: Could not restore width for column " + kvp.Key + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Re-applies each saved filter through Range.AutoFilter, using the column's index in the
        /// new table. A column that moved keeps its filter, and one that is gone is skipped. With a
        /// saved operator, both criteria and the operator are passed. Without one, only Criteria1
        /// is passed with xlAnd. A null criterion becomes Type.Missing.
        /// </summary>
        private void RestoreTableFilters(ListObject? lo, PreservedTableFilters? preservedFilters)
        {
            if (lo == null || preservedFilters == null || preservedFilters.Fields.Count == 0)
                return;

            foreach (PreservedFilterField filterField in preservedFilters.Fields)
            {
                try
                {
                    ListColumn? column = FindListColumn(lo, filterField.ColumnName);
                    if (column == null)
                        continue;
                    if (filterField.Operator.HasValue)
                    {
                        lo.Range.AutoFilter(
                            column.Index,
                            filterField.Criteria1 ?? Type.Missing,
                            filterField.Operator.Value,
                            filterField.Criteria2 ?? Type.Missing,
                            Type.Missing);
                    }
                    else
                    {
                        lo.Range.AutoFilter(
                            column.Index,
                            filterField.Criteria1 ?? Type.Missing,
                            XlAutoFilterOperator.xlAnd);
                    }
                }
                catch (Exception ex)
                {
                    _log.Status("Warning: Could not restore filter for column " + filterField.ColumnName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilds the sort. It clears the table's sort fields, adds one per saved column that
        /// still exists using its body range, sets the options, points the range at the whole table
        /// and calls Apply. If no saved column matches, it returns after clearing and before Apply,
        /// so the new table ends with no sort fields.
        /// </summary>
        private void RestoreTableSort(ListObject? lo, PreservedTableSort? preservedSort)
        {
            if (lo == null || preservedSort == null || preservedSort.Fields.Count == 0)
                return;

            try
            {
                var sort = lo.Sort;
                if (sort == null)
                    return;

                sort.SortFields.Clear();

                foreach (PreservedSortField sortField in preservedSort.Fields)
                {
                    ListColumn? column = FindListColumn(lo, sortField.ColumnName);
                    if (column == null)
                        continue;

                    Range columnRange = column.DataBodyRange ?? column.Range;
                    // Arguments are key, SortOn, Order, CustomOrder and DataOption; CustomOrder is
                    // passed as Type.Missing.
                    sort.SortFields.Add(
                        columnRange,
                        sortField.SortOn,
                        sortField.Order,
                        Type.Missing,
                        sortField.DataOption);
                }

                if (sort.SortFields.Count == 0)
                    return;

                // The header flag is yes because SetRange below uses lo.Range, whose first row is
                // the header row.
                try { sort.Header = XlYesNoGuess.xlYes; } catch { }
                try { sort.MatchCase = preservedSort.MatchCase; } catch { }
                try { sort.Orientation = preservedSort.Orientation; } catch { }
                try { sort.SortMethod = preservedSort.SortMethod; } catch { }
                try { sort.SetRange(lo.Range); } catch { }

                sort.Apply();
            }
            catch (Exception ex)
            {
                _log.Status("Warning: Could not restore table sort: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores frozen panes, the active cell and the scroll position, but only when the sheet
        /// was active at capture time and is still active. Freezing works by selecting the cell
        /// just below and right of the split. For example, SplitRow 1 and SplitColumn 0 select A2
        /// and freeze the header row. Without saved frozen panes, any freeze and split on the
        /// window is removed.
        /// </summary>
        private void RestoreWindowState(Worksheet? ws, PreservedWindowState? preservedWindowState)
        {
            if (ws == null || preservedWindowState == null || !preservedWindowState.WasActiveSheet)
                return;

            try
            {
                Worksheet? activeSheet = _app.ActiveSheet as Worksheet;
                if (activeSheet == null || !activeSheet.Name.Equals(ws.Name, StringComparison.OrdinalIgnoreCase))
                    return;

                Window? window = _app.ActiveWindow;
                if (window == null)
                    return;

                if (preservedWindowState.FreezePanes)
                {
                    try
                    {
                        window.FreezePanes = false;

                        Range splitCell = ws.Cells[
                            Math.Max(1, preservedWindowState.SplitRow + 1),
                            Math.Max(1, preservedWindowState.SplitColumn + 1)];

                        splitCell.Select();
                        window.SplitRow = preservedWindowState.SplitRow;
                        window.SplitColumn = preservedWindowState.SplitColumn;
                        window.FreezePanes = true;
                    }
                    catch
                    {
                        // Freeze panes restoration is best-effort.
                    }
                }
                else
                {
                    try { window.FreezePanes = false; } catch { /* ignore */ }
                    try { window.SplitRow = 0; } catch { /* ignore */ }
                    try { window.SplitColumn = 0; } catch { /* ignore */ }
                }

                try
                {
                    // The saved column is clamped to at least 1 because it may have kept its
                    // default.
                    int preservedActiveColumn = Math.Max(1, preservedWindowState.ActiveColumn);

                    // Hidden technical columns (__RowKey, __Delete, …) can leave the active
                    // cell on a hidden column, where no active-cell box is shown. In that
                    // case move the selection to the first visible column instead.
                    int restoreColumn = preservedActiveColumn;
                    try
                    {
                        object? preservedActiveHidden = ws.Cells[1, preservedActiveColumn].EntireColumn.Hidden;
                        if (preservedActiveHidden is bool aWasHidden && aWasHidden)
                        {
                            // The scan runs from column 1 to UsedRange.Column plus its column
                            // count. For a used range of B1:F10 that is 2 + 5 = 7, one past F. It
                            // takes the first column whose Hidden value is false or null.
                            for (int c = 1; c <= ws.UsedRange.Columns.Count + ws.UsedRange.Column; c++)
                            {
                                Range headerCell = ws.Cells[1, c];
                                object? hidden = headerCell.EntireColumn.Hidden;
                                // COM may return null for Hidden; treat that as visible.
                                bool isVisible = hidden is bool h && !h;
                                if (isVisible || hidden == null)
                                {
                                    restoreColumn = c;
                                    break;
                                }
                            }
                        }
                    }
                    catch { /* keep restoreColumn = preservedActiveColumn */ }
                    // The row is clamped to at least 1 so a default or bad value still selects a
                    // real cell.
                    ws.Cells[Math.Max(1, preservedWindowState.ActiveRow), restoreColumn].Select();
                }
                catch
                {
                    // Active cell restoration is best-effort.
                }

                // Scrolling is set after the selection, so the saved scroll position is the one
                // left on screen.
                try { window.ScrollRow = Math.Max(1, preservedWindowState.ScrollRow); } catch { /* ignore */ }
                try { window.ScrollColumn = Math.Max(1, preservedWindowState.ScrollColumn); } catch { /* ignore */ }
            }
            catch (Exception ex)
            {
                _log.Status("Warning: Could not restore window state: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false for a blank name, for the four fixed technical column names and for any
        /// lookup map's hidden id column; those columns always get the formatting this class gives
        /// them. All other columns return true, so their formats and widths are captured and put
        /// back.
        /// </summary>
        private bool ShouldPreserveUserFormat(string? columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return false;

            // Keep technical columns untouched.
            if (columnName.Equals("__RowKey", StringComparison.OrdinalIgnoreCase) ||
                columnName.Equals("RowVersion", StringComparison.OrdinalIgnoreCase) ||
                columnName.Equals("__Delete", StringComparison.OrdinalIgnoreCase) ||
                columnName.Equals("__Status", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var maps = _fkMaps;
            if ((maps ?? Enumerable.Empty<LookupMap>()).Any(m => m.HiddenIdColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                return false;

            return true;
        }

        /// <summary>
        /// Maps a sort key back to a table column name by comparing sheet column numbers. Only the
        /// first column of the key range counts. A key outside the table, or any COM failure, gives
        /// null, and the caller then drops that sort field.
        /// </summary>
        private static string? ResolveSortColumnName(ListObject? lo, Range? keyRange)
        {
            if (lo == null || keyRange == null)
                return null;

            try
            {
                int column = keyRange.Column;
                foreach (ListColumn lc in lo.ListColumns)
                {
                    try
                    {
                        if (lc.Range.Column == column)
                            return lc.Name;
                    }
                    catch { /* Continue with other columns. */ }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Tests for the two HRESULT values this class treats as "Excel is busy". Render uses it
        /// both for its Interactive probe and to pick the edit-mode message in its outer catch.
        /// </summary>
        private static bool IsExcelBusyException(COMException? ex)
        {
            if (ex == null)
                return false;

            return ex.HResult == unchecked((int)0x800AC472) ||
                   ex.HResult == unchecked((int)0x800A03EC);
        }

        /// <summary>
        /// null and DBNull both become null, which RestoreTableFilters then passes as Type.Missing.
        /// An array criterion, as a multi-value filter gives, is copied into a new object[], so the
        /// saved value no longer depends on the array read from the filter. Any other value is kept
        /// as it is.
        /// </summary>
        private static object? CloneFilterCriterion(object? criterion)
        {
            if (criterion == null || criterion == DBNull.Value)
                return null;

            if (criterion is Array arr)
            {
                var clone = new object[arr.Length];
                Array.Copy(arr, clone, arr.Length);
                return clone;
            }

            return criterion;
        }

        /// <summary>
        /// The read happens inside the delegate, so a property getter that throws is caught here
        /// and yields null.
        /// </summary>
        private static object? TryGetFilterCriteria(Func<object?> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A stored operator of 0 becomes null, which sends RestoreTableFilters down its
        /// single-criterion path. Any other integer is cast to the enum without a range check.
        /// </summary>
        private static XlAutoFilterOperator? TryGetFilterOperator(Filter? filter)
        {
            if (filter == null)
                return null;

            try
            {
                int op = Convert.ToInt32(filter.Operator, CultureInfo.InvariantCulture);
                return op == 0 ? null : (XlAutoFilterOperator?)op;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// First tries to clear the sheet in place. It turns off the sheet AutoFilter, removes
        /// validation and every table, and clears and unhides an area sized to the larger of the
        /// old tables and the new data. It then checks that A1 is empty and shows the sheet. Any
        /// exception switches to RecreateSheet. For example, an old table A1:H501 and a new 300 ×
        /// 10 table give newRows 302 and newCols 10, so A1:J501 is cleared.
        /// </summary>
        private Worksheet? PrepareWorksheet(Worksheet? ws, string sheetName, DataTable dt)
        {
            // Try in-place cleanup first - preserves user column formatting, widths, and column order.
            bool inPlaceOk = false;
            try
            {
                // Drop any stale AutoFilter state before clearing.
                try
                {
                    if (ws!.AutoFilterMode)
                        ws.AutoFilterMode = false;
                }
                catch { /* Ignore */ }

                // Measure the table itself rather than UsedRange (which can be scattered, huge, and
                // left over from an unrelated sheet layout).
                SheetExtent oldExtent = TableExtent(ws);
                // One row for the header plus one trailing row beyond the last data row; a null
                // table counts as 0 rows and at least 1 column.
                int newRows = (dt?.Rows.Count ?? 0) + 2; // header row + trailing buffer row
                int newCols = Math.Max(1, dt?.Columns.Count ?? 1);
                int maxRows = Math.Max(oldExtent.Rows, newRows);
                int maxCols = Math.Max(oldExtent.Columns, newCols);
                WarnIfTableGrowsOverContent(ws, oldExtent, newRows, newCols);

                Range rangeAll = ws!.Range[ws.Cells[1, 1], ws.Cells[maxRows, maxCols]];

                // Validation is deleted both before and after the tables are removed, and each
                // attempt ignores its own failure.
                try { rangeAll.Validation.Delete(); } catch { /* Ignore */ }

                // Detach ListObjects first so cell clears no longer auto-expand them into neighbours.
                while (ws.ListObjects.Count > 0)
                {
                    // Delete is tried first and Unlist second. If both fail, the loop breaks,
                    // because otherwise the count would never fall and the loop would not end.
                    try { ws.ListObjects[1].Delete(); }
                    catch
                    {
                        try { ws.ListObjects[1].Unlist(); } catch { break; }
                    }
                }

                try { rangeAll.Validation.Delete(); } catch { /* Ignore */ }

                // Clear removes values and formats together, which is why the formats were
                // captured before this point. Column widths are not part of Clear; they are
                // changed later by auto-fit.
                rangeAll.Clear();
                // Columns hidden by the last render are shown again here, and the hiding steps
                // after the table is created decide again what to hide.
                rangeAll.EntireColumn.Hidden = false;

                // Verify the sheet is empty
                var v = ws.Range["A1"].Value2;
                // Only A1 is checked, because the header row starts there. If it still holds a
                // value after the used range is cleared, the thrown COMException sends this method
                // down the recreate path.
                if (v != null)
                {
                    // Not fully clean — clear the used range and check again
                    try { ws.UsedRange.Clear(); } catch { /* Ignore */ }
                    v = ws.Range["A1"].Value2;
                    if (v != null)
                        throw new COMException("Sheet not clean after Clear + UsedRange.Clear");
                }

                // Clean up should allow rendering to the visible sheet
                ws.Visible = XlSheetVisibility.xlSheetVisible;
                inPlaceOk = true;
            }
            catch (Exception ex)
            {
                // In-place cleanup failed, recreate sheet
                _log.Status($"Warning: in-place cleanup failed ({ex.Message}), recreating sheet...");
            }

            if (!inPlaceOk)
            {
                // Only reached when the in-place path threw. The returned sheet replaces the one
                // passed in.
                ws = RecreateSheet(ws, sheetName);
            }

            return ws;
        }

        /// <summary>
        /// Throws the unprotect message when the sheet's contents are protected. If ProtectContents
        /// cannot be read, the method returns without throwing and leaves the failure to later
        /// steps.
        /// </summary>
        private static void ThrowIfSheetProtected(Worksheet? ws)
        {
            bool protectedSheet;
            try
            {
                protectedSheet = ws!.ProtectContents;
            }
            catch
            {
                // If it cannot be read the sheet is gone or unreadable; other code paths handle that.
                return;
            }

            if (protectedSheet)
            {
                throw new InvalidOperationException(
                    $"The sheet '{ws!.Name}' is protected. Unprotect it (Review > Unprotect Sheet), then load or refresh again.");
            }
        }

        /// <summary>
        /// Checks the active workbook, which is the one whose Worksheets collection EnsureSheet
        /// adds to. No active workbook, or a failed read, counts as unprotected.
        /// </summary>
        private void ThrowIfWorkbookStructureProtected(string sheetName)
        {
            bool protectedWorkbook;
            try
            {
                protectedWorkbook = _app.ActiveWorkbook?.ProtectStructure ?? false;
            }
            catch
            {
                return;
            }

            if (protectedWorkbook)
            {
                throw new InvalidOperationException(
                    $"The workbook structure is protected, so the sheet '{sheetName}' cannot be added. " +
                    "Unprotect the workbook (Review > Protect Workbook), then try again.");
            }
        }

        /// <summary>Combined bounds of every ListObject on the sheet.</summary>
        private struct SheetExtent
        {
            public int Rows;
            public int Columns;
        }

        /// <summary>
        /// Gives the last row and last column that any table on the sheet reaches, counted from A1.
        /// A table at C5:E20 gives Rows 20 and Columns 5. With no tables it gives 0 and 0, and a
        /// read failure part way keeps what was measured up to that point.
        /// </summary>
        private static SheetExtent TableExtent(Worksheet? ws)
        {
            SheetExtent extent = new SheetExtent { Rows = 0, Columns = 0 };
            try
            {
                foreach (object item in ws!.ListObjects)
                {
                    ListObject lo = (ListObject)item;
                    Range bounds = lo.Range;
                    extent.Rows = Math.Max(extent.Rows, bounds.Row + bounds.Rows.Count - 1);
                    extent.Columns = Math.Max(extent.Columns, bounds.Column + bounds.Columns.Count - 1);
                }
            }
            catch
            {
                // No readable ListObjects; report what was measured so far.
            }

            return extent;
        }

        /// <summary>
        /// Counts non-empty cells in the area the new data will take beyond the old table. There is
        /// one strip below the old last row, across all new columns, and one strip to the right,
        /// down to the smaller of the new rows and the old last row. Old 100 × 5 and new 150 × 7
        /// give rows 101–150 across columns 1–7, plus rows 1–100 across columns 6–7, with no
        /// overlap. It only warns and stops nothing.
        /// </summary>
        private void WarnIfTableGrowsOverContent(Worksheet? ws, SheetExtent oldExtent, int newRows, int newCols)
        {
            // In-place refresh clears the old bounds and writes the new data from A1, so when the
            // new data outgrows the old table, cells outside the old bounds that held content
            // get overwritten.
            try
            {
                double overwritten = 0;
                // Skipped when the sheet had no table (extent 0), since then there is no old
                // boundary to compare against.
                if (newRows > oldExtent.Rows && oldExtent.Rows > 0)
                {
                    overwritten += _app.WorksheetFunction.CountA(ws!.Range[
                        ws.Cells[oldExtent.Rows + 1, 1],
                        ws.Cells[newRows, newCols]]);
                }

                if (newCols > oldExtent.Columns && oldExtent.Columns > 0)
                {
                    overwritten += _app.WorksheetFunction.CountA(ws!.Range[
                        ws.Cells[1, oldExtent.Columns + 1],
                        ws.Cells[Math.Min(newRows, Math.Max(1, oldExtent.Rows)), newCols]]);
                }

                if (overwritten > 0)
                {
                    _log.Status(
                        $"Warning: the table on '{ws!.Name}' grew over {overwritten:N0} cell(s) that held content; they were overwritten.");
                }
            }
            catch
            {
                // Warning is best-effort.
            }
        }

        /// <summary>
        /// Replaces the sheet with a fresh one of the same cleaned name. The old sheet is first
        /// renamed to a unique "__old_" name and then deleted without prompts. If the new sheet
        /// cannot take the name because another sheet holds it, that sheet is renamed aside and the
        /// name is tried again. The backup sheet is then deleted by name, and the new sheet is
        /// returned.
        /// </summary>
        private Worksheet? RecreateSheet(Worksheet? ws, string sheetName)
        {
            string targetSheetName = TruncateSheetName(sheetName);

            // Rename the old sheet out of the way first so the new sheet can use the
            // target name.
            string? renamedBackupName = null;
            if (ws != null)
            {
                try
                {
                    // Renaming first frees the target name even when the delete that follows
                    // fails.
                    renamedBackupName = MakeUniqueWorksheetName("__old_" + targetSheetName);
                    ws.Name = renamedBackupName;
                }
                catch (Exception)
                {
                    // If the rename fails (e.g. workbook is read-only or has been
                    // protected), fall through and still try to create the replacement.
                    renamedBackupName = null;
                }

                // Best-effort silent delete.
                bool oldDisplayAlerts = _app.DisplayAlerts;
                try
                {
                    // Turning off DisplayAlerts stops Excel from asking the user to confirm the
                    // delete.
                    _app.DisplayAlerts = false;
                    ws.Delete();
                    // After a successful delete nothing carries the backup name any more, so the
                    // cleanup lookup below finds nothing.
                    ws = null;
                }
                catch (Exception)
                {
                    // Deletion failure leaves the renamed sheet in place.
                }
                finally
                {
                    try { _app.DisplayAlerts = oldDisplayAlerts; } catch { /* ignore */ }
                }
            }

            // Add new sheet
            var newWs = (Worksheet)_app.Worksheets.Add();

            try
            {
                newWs!.Name = targetSheetName;
            }
            catch (Exception)
            {
                // Reached when the old sheet could not be renamed or some other sheet holds the
                // target name.
                var existingWithSameName = FindWorksheetByName(targetSheetName);
                if (existingWithSameName != null && !ReferenceEquals(existingWithSameName, newWs))
                {
                    try
                    {
                        // The backup name now points at this blocking sheet, so the cleanup below
                        // deletes this one.
                        renamedBackupName = MakeUniqueWorksheetName("__old_" + targetSheetName);
                        existingWithSameName.Name = renamedBackupName;
                        newWs!.Name = targetSheetName;
                    }
                    catch (Exception)
                    {
                        // If we still cannot name the sheet, surface the original Excel
                        // error rather than silently continuing with a half-created tab.
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }

            // Try to silently remove the renamed backup sheet.
            if (!string.IsNullOrWhiteSpace(renamedBackupName))
            {
                try
                {
                    Worksheet? backup = FindWorksheetByName(renamedBackupName);
                    if (backup != null)
                    {
                        bool prevAlerts = _app.DisplayAlerts;
                        try
                        {
                            _app.DisplayAlerts = false;
                            backup.Delete();
                        }
                        finally
                        {
                            try { _app.DisplayAlerts = prevAlerts; } catch { /* ignore */ }
                        }
                    }
                }
                catch (Exception)
                {
                    // Best effort; a leftover backup sheet stays in the workbook.
                }
            }

            return newWs;
        }

        /// <summary>
        /// Formats row 1 as text across the DataTable's columns and then writes each column name
        /// into its own cell. A failed cell is logged and skipped, and any other failure is
        /// wrapped. With zero columns nothing is written.
        /// </summary>
        private void WriteHeaders(Worksheet? ws, DataTable dt)
        {
            try
            {
                // Force header row to plain text so long all-numeric names (e.g.
                // database schema identifiers) are not auto-converted by Excel
                // into scientific notation.
                try
                {
                    if (dt.Columns.Count > 0)
                    {
                        // The format is set before the values, because Excel converts a value as
                        // it is written and would already have turned a numeric-looking name into
                        // a number.
                        ws!.Range[ws.Cells[1, 1], ws.Cells[1, dt.Columns.Count]].NumberFormat = TextNumberFormat;
                    }
                }
                catch
                {
                    // Best-effort: if we can't pre-format, the header may still
                    // be mangled but the cell value will at least match.
                }

                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    try
                    {
                        ws!.Cells[1, c + 1].Value2 = dt.Columns[c].ColumnName;
                    }
                    catch (Exception ex)
                    {
                        _log.Status($"Warning: Could not write header for column {c}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to write headers: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Converts every value into one rows × columns object array and writes it with a single
        /// Value2 assignment starting at row 2. Each value is checked in order: null or DBNull,
        /// then DateTimeOffset, then TimeSpan, then a pure-date column, then a date-like column,
        /// then byte[], Guid, an overlong string, and finally anything else through ToCellValue.
        /// </summary>
        private void WriteData(Worksheet? ws, DataTable dt)
        {
            try
            {
                // Prepare the data array
                object[,] data = new object[dt.Rows.Count, dt.Columns.Count];
                int truncatedCells = 0;

                // Pre-resolve column metadata once so the inner loop avoids LINQ per cell.
                var colMeta = new EntityColumn?[dt.Columns.Count];
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    string name = dt.Columns[c].ColumnName;
                    colMeta[c] = _cols.FirstOrDefault(x => x.ColumnName.Equals(name, StringComparison.OrdinalIgnoreCase));
                }

                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        try
                        {
                            var val = dt.Rows[r][c];
                            var colMetaItem = colMeta[c];
                            if (val == null || val == DBNull.Value)
                            {
                                data[r, c] = null;
                            }
                            else if (val is DateTimeOffset || (colMetaItem != null && IsDateTimeOffsetColumn(colMetaItem)))
                            {
                                // The source schema advertises a timezone. Preserve that
                                // offset; rendering only the instant would make round-trips
                                // lossy.
                                data[r, c] = FormatDateTimeOffsetCell(val);
                            }
                            else if (val is TimeSpan ts)
                            {
                                // Render SQL TIME as an Excel time serial (fraction of a day).
                                data[r, c] = ts.TotalDays;
                            }
                            else
                            {
                                // The pure-date test prefers SqlDataType and falls back to
                                // DataType, while the date-like test below reads DataType only.
                                if (colMetaItem != null && SqlTypeClassifier.IsPureDate(colMetaItem.SqlDataType ?? colMetaItem.DataType))
                                {
                                    // SQL DATE: render with the native Excel serial so real date
                                    // math and the yyyy-mm-dd number format both work.
                                    data[r, c] = ToExcelDateCell(CoerceToDateOnly(val), true);
                                }
                                else if (colMetaItem != null && SqlTypeClassifier.IsDateLike(colMetaItem.DataType))
                                {
                                    // SQL DATETIME/DATETIME2/SMALLDATETIME: write a real Excel date.
                                    data[r, c] = ToExcelDateCell(CoerceToDateTime(val), false);
                                }
                                else
                                {
                                    // For byte array data, convert to hex string
                                    if (val is byte[] bytes)
                                    {
                                        data[r, c] = ByteArrayToHexString(bytes);
                                    }
                                    else if (val is Guid guid)
                                    {
                                        data[r, c] = guid.ToString();
                                    }
                                    else if (val is string s && s.Length > MaxCellTextLength)
                                    {
                                        // Excel would silently cut this off at 32,767
                                        // characters; cut it deliberately and flag the
                                        // loss in the status line instead.
                                        data[r, c] = ToCellValue(s.Substring(0, MaxCellTextLength));
                                        truncatedCells++;
                                    }
                                    else
                                    {
                                        data[r, c] = ToCellValue(val);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Status($"Warning: Could not process data at row {r}, column {c}: {ex.Message}");
                            // If converting the value throws, the raw DataTable value is put in
                            // the array instead.
                            data[r, c] = dt.Rows[r][c];
                        }
                    }
                }
                if (truncatedCells > 0)
                {
                    _log.Status(
                        $"Warning: {truncatedCells} value(s) are longer than Excel's {MaxCellTextLength:N0} characters and are shown cut short; they cannot be edited from Excel.");
                }

                // Pre-format text columns (numeric-like DB text keys) as plain text BEFORE the bulk write,
                // otherwise Excel converts e.g. "8006" into 8006 on Value2 assignment.
                ApplyTextFormatToStringColumns(ws, dt, colMeta);

                // Write data with retry logic for COM calls
                try
                {
                    // The data range runs from row 2 to row Rows + 1, directly below the header
                    // row written by WriteHeaders.
                    var rng = ws!.Range[ws.Cells[2, 1], ws.Cells[dt.Rows.Count + 1, dt.Columns.Count]];

                    // Clear existing validation
                    try { rng.Validation.Delete(); } catch { /* Ignore */ }

                    // Write with retry logic
                    // Excel Value2 assignment can fail with COMException (RPC_E_SERVERCALL_RETRYLATER) under load.
                    ComRetry.Run(() => rng.Value2 = data, 10, 150);
                }
                catch (Exception ex)
                {
                    // Extract COM error details if possible
                    string errorDetails = ex.Message;
                    if (ex is COMException comEx)
                    {
                        // X8 prints the HRESULT as eight hex digits, so the user sees the exact
                        // code Excel returned.
                        errorDetails = $"Excel rejected the data (HRESULT: 0x{comEx.HResult:X8}). Try saving and reopening the workbook.";
                    }

                    throw new InvalidOperationException($"Failed to write data to Excel range: {errorDetails}", ex);
                }
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                throw new InvalidOperationException($"Failed to prepare data for writing: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Applies the text format to the body rows of every column that IsTextRenderedColumn
        /// selects, before the data is written. With no rows there is nothing to format. The loop
        /// stops at the shorter of the DataTable columns and the metadata array.
        /// </summary>
        private void ApplyTextFormatToStringColumns(Worksheet? ws, DataTable dt, EntityColumn?[] colMeta)
        {
            if (ws == null || dt == null || colMeta == null || dt.Rows.Count == 0)
                return;

            for (int c = 0; c < dt.Columns.Count && c < colMeta.Length; c++)
            {
                if (!IsTextRenderedColumn(colMeta[c], dt.Columns[c].ColumnName))
                    continue;

                try
                {
                    Range colRange = (Range)ws.Range[
                        ws.Cells[2, c + 1],
                        ws.Cells[dt.Rows.Count + 1, c + 1]];
                    colRange.NumberFormat = TextNumberFormat;
                }
                catch (Exception ex)
                {
                    _log.Status("Warning: Could not apply text format to column " + dt.Columns[c].ColumnName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A column is written as text when it is a string type, a text-key lookup id, or a lookup
        /// display column, or, when metadata exists, a Guid or DateTimeOffset. &amp;&amp; binds
        /// tighter than ||, so the Guid and DateTimeOffset tests are reached only when column is
        /// not null.
        /// </summary>
        private bool IsTextRenderedColumn(EntityColumn? column, string columnName)
        {
            return IsStringColumn(column) || IsTextKeyFkColumn(columnName) || IsLookupDisplayColumn(columnName) ||
                   column != null && (
                       string.Equals(column.DataType, "Guid", StringComparison.OrdinalIgnoreCase) ||
                       IsDateTimeOffsetColumn(column));
        }

        /// <summary>
        /// True when the name is the display column of any lookup map; those columns hold names
        /// chosen from a list, so they are kept as text.
        /// </summary>
        private bool IsLookupDisplayColumn(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return false;

            var maps = _fkMaps;
            return (maps ?? Enumerable.Empty<LookupMap>()).Any(m => m != null && columnName.Equals(m.DisplayColumnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches either the CLR type name "DateTimeOffset" or the trimmed SQL type
        /// "datetimeoffset", without regard to case.
        /// </summary>
        private static bool IsDateTimeOffsetColumn(EntityColumn? column)
        {
            return string.Equals(column?.DataType, "DateTimeOffset", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals((column?.SqlDataType ?? string.Empty).Trim(), "datetimeoffset", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same two-way match as IsDateTimeOffsetColumn, for "TimeSpan" or SQL "time"; the
        /// formatting pass uses it to give such columns a time format.
        /// </summary>
        private static bool IsTimeColumn(EntityColumn? column)
        {
            return string.Equals(column?.DataType, "TimeSpan", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals((column?.SqlDataType ?? string.Empty).Trim(), "time", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A DateTimeOffset becomes invariant text with its offset. "FFFFFFF" drops trailing zero
        /// digits of the fraction, so half a second shows as ".5" and a whole second shows no
        /// fraction at all. Any other value, such as a string from a column typed as
        /// DateTimeOffset, is converted with the invariant culture and passed through ToCellValue.
        /// </summary>
        private static object? FormatDateTimeOffsetCell(object? value)
        {
            if (value is DateTimeOffset dto)
                return dto.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture);

            return ToCellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A DateTime that Excel can represent becomes a serial number, with the time dropped for
        /// pure dates. Any other DateTime becomes invariant ISO text, and the time is left out when
        /// the column is a pure date or the time is midnight. A value that is not a DateTime, such
        /// as a string the coercion could not parse, is returned unchanged.
        /// </summary>
        private static object? ToExcelDateCell(object? value, bool pureDate)
        {
            if (!(value is DateTime dt))
                return value;

            if (ExcelSerialDate.CanRepresent(dt))
                return ExcelSerialDate.ToSerial(pureDate ? dt.Date : dt);

            // Outside the representable range: keep a culture-free ISO-8601 rendering
            // rather than trusting a (locale-dependent) date format.
            return dt.ToString(pureDate || dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // A value that starts with an apostrophe gets a second one, because Excel
        // swallows a leading apostrophe as its text prefix.
        public static object? ToCellValue(object? value)
        {
            // "'abc" becomes "''abc", so after Excel removes the prefix the cell still shows
            // "'abc". Empty strings and non-string values pass through unchanged.
            if (value is string s && s.Length > 0 && s[0] == '\'')
                return "'" + s;
            return value;
        }

        /// <summary>
        /// True when either the CLR type name or the SQL type name counts as a string type; a null
        /// column is never a string column.
        /// </summary>
        private static bool IsStringColumn(EntityColumn? column)
        {
            return column != null &&
                   (SqlTypeClassifier.IsString(column.DataType) || SqlTypeClassifier.IsString(column.SqlDataType));
        }

        /// <summary>
        /// True only for a hidden lookup id column whose target key is text. Such ids can look like
        /// numbers, so they must keep the text format.
        /// </summary>
        private bool IsTextKeyFkColumn(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return false;

            var maps = _fkMaps;
            return (maps ?? Enumerable.Empty<LookupMap>()).Any(m => m != null && m.TargetKeyIsText && columnName.Equals(m.HiddenIdColumnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Renames a table named "mdList" on this sheet to TableName, so that refresh logic looking
        /// up TableName finds it. The name check skips the rename if TableName were itself
        /// "mdList". Any failure is ignored.
        /// </summary>
        private static void MigrateOldTableName(Worksheet? ws)
        {
            if (ws == null)
                return;

            try
            {
                ListObject? legacy = null;
                try
                {
                    legacy = ws.ListObjects["mdList"];
                }
                catch { /* Legacy table not present */ }

                if (legacy != null && !string.Equals(TableName, "mdList", StringComparison.OrdinalIgnoreCase))
                {
                    legacy.Name = TableName;
                }
            }
            catch
            {
                // Migration is best-effort.
            }
        }

        /// <summary>
        /// Turns the range from A1 to row Rows + 1 and column Count into a table with a header row
        /// and names it TableName. For 500 rows and 12 columns that is A1:L501. Sizes beyond the
        /// sheet grid of 1,048,576 rows and 16,384 columns are clamped and a warning is logged. On
        /// failure it logs and returns null, and Render then skips every later step.
        /// </summary>
        private ListObject? CreateListObject(Worksheet? ws, DataTable dt)
        {
            try
            {
                // Out-of-grid dimensions are a hard Excel error ("out of range") that surfaces
                // as an unreadable COMException, so clamp defensively here.
                int lastRow = Math.Max(1, dt.Rows.Count + 1);
                int lastCol = Math.Max(1, dt.Columns.Count);

                if (lastRow > 1048576 || lastCol > 16384) // Excel limits
                {
                    _log.Status($"Warning: Data exceeds Excel limits (rows: {lastRow}, cols: {lastCol})");
                    lastRow = Math.Min(lastRow, 1048576);
                    lastCol = Math.Min(lastCol, 16384);
                }

                Range range = (Range)ws!.Range[ws.Cells[1, 1], ws.Cells[lastRow, lastCol]];

                // Create list object
                dynamic listObjects = ws.ListObjects;
                // The Add call goes through dynamic, and its result is cast back at the return; if
                // it is not a ListObject, the method returns null.
                dynamic lo = listObjects.Add(XlListObjectSourceType.xlSrcRange, range, Type.Missing,
                    XlYesNoGuess.xlYes);
                lo.Name = TableName;

                return lo as ListObject;
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not create ListObject: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Makes four passes over the visible metadata columns, each matched to the table by name.
        /// Date-like columns, except DateTimeOffset, get a date format and date validation. Time
        /// columns get a time format. Text-rendered columns get the text format on their body.
        /// Numeric columns get number validation. Each column fails on its own with a logged
        /// warning.
        /// </summary>
        private void ApplyFormattingAndValidation(Worksheet? ws, ListObject? lo)
        {
            if (lo == null)
                return;

            try
            {
                // 1) Date columns (SQL DATE / DATETIME / DATETIME2 / SMALLDATETIME only — identifier
                //    fields with `date` / `created` / `time` in their name must NOT appear here).
                foreach (var col in _cols.Where(x => x.IsVisible && SqlTypeClassifier.IsDateLike(x.DataType) && !IsDateTimeOffsetColumn(x)))
                {
                    try
                    {
                        var lc = FindListColumn(lo, col.ColumnName);
                        if (lc == null) continue;

                        // Pick a culture-free display format from the actual SQL type so a
                        // pure DATE does not show a "00:00:00" time component and a
                        // DATETIME keeps its seconds.
                        string fmt = SqlTypeClassifier.IsPureDate(col.SqlDataType ?? col.DataType)
                            ? "yyyy-mm-dd"
                            : "yyyy-mm-dd hh:mm:ss";

                        ApplyDateFormatting(lc, ws, fmt);
                        ApplyDateValidation(lc);
                    }
                    catch (Exception ex)
                    {
                        _log.Status($"Warning: Could not format date column {col.ColumnName}: {ex.Message}");
                    }
                }

                // 1b) Time-of-day columns (SQL TIME): display as HH:mm:ss.
                foreach (var col in _cols.Where(x => x.IsVisible && IsTimeColumn(x)))
                {
                    try
                    {
                        var lc = FindListColumn(lo, col.ColumnName);
                        if (lc == null) continue;

                        ApplyColumnNumberFormat(lc, ws, "hh:mm:ss");
                    }
                    catch (Exception ex)
                    {
                        _log.Status($"Warning: Could not format time column {col.ColumnName}: {ex.Message}");
                    }
                }

                // 2) Text-rendered columns (strings, FK text keys, lookup display names): force plain
                // text so Excel never converts e.g. "8006" to 8006.
                foreach (var col in _cols.Where(x => x.IsVisible && IsTextRenderedColumn(x, x.ColumnName)))
                {
                    try
                    {
                        var lc = FindListColumn(lo, col.ColumnName);
                        if (lc == null) continue;

                        // When the table has no body rows, the whole list column, header included,
                        // gets the text format.
                        var range = lc.DataBodyRange ?? lc.Range;
                        if (range != null)
                            range.NumberFormat = TextNumberFormat;
                    }
                    catch (Exception ex)
                    {
                        _log.Status($"Warning: Could not format text column {col.ColumnName}: {ex.Message}");
                    }
                }

                // 3) Numeric columns: add number validation. Columns whose SQL type can exceed
                //    Excel's 15-significant-digit precision get a warning alert instead of a stop alert.
                foreach (var col in _cols.Where(x => x.IsVisible && SqlTypeClassifier.IsNumeric(x.DataType)))
                {
                    try
                    {
                        var lc = FindListColumn(lo, col.ColumnName);
                        if (lc == null) continue;

                        ApplyNumericValidation(lc, col);
                    }
                    catch (Exception ex)
                    {
                        _log.Status($"Warning: Could not format numeric column {col.ColumnName}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not apply formatting and validation: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the shared brand style via a registered (non-built-in) TableStyle, plus explicit
        /// formatting as a fallback in case the style object cannot be created.
        /// </summary>
        private void ApplyElroRiaTableStyle(ListObject? lo)
        {
            if (lo == null)
                return;

            try
            {
                // The parent chain goes from table to worksheet to workbook, because table styles
                // are registered per workbook.
                var ws = (Worksheet)lo.Parent;
                var wb = (Workbook)ws.Parent;
                EnsureElroRiaTableStyle(wb);

                try
                {
                    // If the custom style cannot be assigned, the built-in "TableStyleLight1" is
                    // used instead; the explicit header colours and borders below apply in both
                    // cases.
                    lo.TableStyle = ElroRiaTableStyleName;
                }
                catch
                {
                    // Registering the named style can fail on locked-down workbooks; the
                    // explicit header/borders below still keep the table branded.
                    lo.TableStyle = "TableStyleLight1";
                }

                try { lo.ShowTableStyleRowStripes = true; } catch { /* Ignore */ }
                try { lo.ShowTableStyleColumnStripes = false; } catch { /* Ignore */ }

                if (lo.HeaderRowRange != null)
                {
                    // The header colours are also set directly on the cells, so the header looks
                    // the same even when only the built-in style could be applied.
                    lo.HeaderRowRange.Interior.Color = UiConstants.BrandAccentColor;
                    lo.HeaderRowRange.Font.Color = UiConstants.WhiteColor;
                    lo.HeaderRowRange.Font.Bold = true;
                }

                Borders borders = lo.Range.Borders;
                borders.LineStyle = XlLineStyle.xlContinuous;
                borders.Color = UiConstants.BrandAccentLineColor;
                borders.Weight = XlBorderWeight.xlThin;
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not apply ElroRia table styling: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers the custom table style in the workbook once. The TableStyles indexer throws
        /// for a missing name, which the empty catch turns into null. A style that already exists
        /// is returned untouched, so it keeps whatever colours it was given earlier. When it is
        /// new, the two row stripes and the header row get their colours.
        /// </summary>
        private static void EnsureElroRiaTableStyle(Workbook wb)
        {
            if (wb == null)
                return;

            TableStyle? style = null;
            try
            {
                style = wb.TableStyles[ElroRiaTableStyleName] as TableStyle;
            }
            catch { /* Style not registered yet */ }

            if (style != null)
                return;

            try
            {
                style = wb.TableStyles.Add(ElroRiaTableStyleName) as TableStyle;
                if (style == null)
                    return;

                // Zebra striping with the brand accent behind white text on the header row.
                style.TableStyleElements[XlTableStyleElementType.xlRowStripe1].Interior.Color = UiConstants.WhiteColor;
                style.TableStyleElements[XlTableStyleElementType.xlRowStripe2].Interior.Color = UiConstants.BrandAccentSoftColor;

                TableStyleElement header = style.TableStyleElements[XlTableStyleElementType.xlHeaderRow];
                header.Interior.Color = UiConstants.BrandAccentColor;
                header.Font.Color = UiConstants.WhiteColor;
                header.Font.Bold = true;
            }
            catch
            {
                // The explicit formatting in ApplyElroRiaTableStyle still applies.
            }
        }

        /// <summary>
        /// Greys the body of every visible column marked not editable and gives the __Status column
        /// the same look with a fixed width of 12. __Status is handled by name, whether or not it
        /// appears in _cols. It runs after the table style, so the grey fill overrides the stripes
        /// on those columns.
        /// </summary>
        private void ApplyReadOnlyColumnFormatting(ListObject? lo)
        {
            if (lo == null)
                return;

            foreach (var col in _cols.Where(c => c.IsVisible && !c.IsEditable))
            {
                try
                {
                    var lc = FindListColumn(lo, col.ColumnName);
                    if (lc?.DataBodyRange != null)
                    {
                        lc.DataBodyRange.Interior.Color = UiConstants.ReadOnlyColumnColor;
                        lc.DataBodyRange.Font.Color = UiConstants.ReadOnlyTextColor;
                    }
                }
                catch (Exception ex)
                {
                    _log.Status($"Warning: Could not grey non-editable column {col.ColumnName}: {ex.Message}");
                }
            }

            // The __Status helper column gets the muted read-only look and a fixed short width.
            try
            {
                var statusCol = FindListColumn(lo, "__Status");
                if (statusCol?.DataBodyRange != null)
                {
                    statusCol.DataBodyRange.Interior.Color = UiConstants.ReadOnlyColumnColor;
                    statusCol.DataBodyRange.Font.Color = UiConstants.ReadOnlyTextColor;
                    statusCol.Range.EntireColumn.ColumnWidth = 12;
                }
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not style __Status column: {ex.Message}");
            }
        }

        /// <summary>
        /// Wraps ApplyColumnNumberFormat, which throws on COM failure, so that one bad date column
        /// is logged instead of ending the date pass.
        /// </summary>
        private void ApplyDateFormatting(ListColumn lc, Worksheet? ws, string fmt)
        {
            try
            {
                ApplyColumnNumberFormat(lc, ws, fmt);
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not apply date formatting to column {lc.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the format on the list column (header plus body), on its body, and on the whole
        /// sheet column, so cells below the table in that column get the same format. A null
        /// column, null sheet or blank format does nothing. COM failures are not caught here, so
        /// every caller wraps this call.
        /// </summary>
        private static void ApplyColumnNumberFormat(ListColumn? lc, Worksheet? ws, string fmt)
        {
            if (lc == null || ws == null || string.IsNullOrWhiteSpace(fmt))
                return;

            lc.Range.NumberFormat = fmt;
            if (lc.DataBodyRange != null)
                lc.DataBodyRange.NumberFormat = fmt;

            ((Range)ws.Columns[lc.Range.Column]).NumberFormat = fmt;
        }

        private void ApplyDateValidation(ListColumn lc)
        {
            try
            {
                var range = lc.DataBodyRange ?? lc.Range;
                if (range != null)
                {
                    Validation validation = range.Validation;
                    // The existing rule is cleared first so that Add starts from a range with no
                    // validation.
                    try { validation.Delete(); } catch { /* Ignore */ }

                    // A stop alert blocks any entry that is not a date between the two bounds in
                    // the formulas. Blank cells are allowed through IgnoreBlank.
                    validation.Add(XlDVType.xlValidateDate,
                        XlDVAlertStyle.xlValidAlertStop,
                        XlFormatConditionOperator.xlBetween,
                        "=DATE(1900,1,1)",
                        "=DATE(9999,12,31)");
                    validation.IgnoreBlank = true;
                    validation.ErrorTitle = "Invalid date";
                    validation.ErrorMessage = "Please enter a valid date (e.g., yyyy-mm-dd).";
                    validation.ShowError = true;
                }
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not apply date validation to column {lc.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds decimal validation with bounds of plus and minus 1e307, so in practice only
        /// non-numbers are rejected. Columns whose type can exceed the precision get a warning
        /// alert, where the user can choose Yes to keep the entry; other columns get a stop alert.
        /// The type check prefers DataType and falls back to SqlDataType.
        /// </summary>
        private void ApplyNumericValidation(ListColumn lc, EntityColumn? col)
        {
            try
            {
                var range = lc.DataBodyRange ?? lc.Range;
                if (range != null)
                {
                    // High-precision columns can hold more digits than an entered number keeps
                    // (15 significant digits). The typed apostrophe path preserves such values,
                    // so their validation is downgraded from a hard stop to a warning alert.
                    bool highPrecision = col != null && SqlTypeClassifier.CanExceedExcelPrecision(col.DataType ?? col.SqlDataType);

                    Validation validation = range.Validation;
                    try { validation.Delete(); } catch { /* Ignore */ }

                    // Wide bounds, so only non-numbers trigger the alert.
                    validation.Add(XlDVType.xlValidateDecimal,
                        highPrecision ? XlDVAlertStyle.xlValidAlertWarning : XlDVAlertStyle.xlValidAlertStop,
                        XlFormatConditionOperator.xlBetween,
                        -1e307,
                        1e307);
                    validation.IgnoreBlank = true;
                    validation.ErrorTitle = "Invalid number";
                    validation.ErrorMessage = highPrecision
                        ? "This is not a number. A number of more than 15 digits is kept exactly when typed with a leading apostrophe (for example '1234567890123456789); choose Yes to keep such an entry."
                        : "Please enter a valid number.";
                    validation.ShowError = true;
                }
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not apply numeric validation to column {lc.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Hides __RowKey, RowVersion and __Delete, every lookup map's hidden id column, and every
        /// metadata column marked not visible. __Status is not in this list and stays visible.
        /// HideColumn ignores names that are not in the table.
        /// </summary>
        private void HideTechnicalColumns(Worksheet? ws)
        {
            try
            {
                HideColumn(ws, "__RowKey");
                HideColumn(ws, "RowVersion");
                HideColumn(ws, "__Delete");

                var maps = _fkMaps;
                foreach (var map in maps ?? Enumerable.Empty<LookupMap>())
                {
                    HideColumn(ws, map.HiddenIdColumnName);
                }

                foreach (var he in _cols.Where(c => !c.IsVisible))
                {
                    HideColumn(ws, he.ColumnName);
                }
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not hide technical columns: {ex.Message}");
            }
        }

        /// <summary>
        /// Auto-fits the visible cells of the table, falling back to the whole table. It caps every
        /// column at a width of 60, turns off wrapping and fits row heights, then hides the
        /// technical columns again. If both auto-fit calls fail, it returns early and skips the cap
        /// and the re-hide.
        /// </summary>
        private void AutoFitColumns(ListObject? lo)
        {
            if (lo == null)
                return;

            try
            {
                try
                {
                    // SpecialCells throws when there are no visible cells, which sends control to
                    // the plain auto-fit below.
                    lo.Range.SpecialCells(XlCellType.xlCellTypeVisible).Columns.AutoFit();
                }
                catch
                {
                    try
                    {
                        lo.Range.Columns.AutoFit();
                    }
                    catch (Exception ex)
                    {
                        _log.Status($"Warning: Could not auto-fit columns: {ex.Message}");
                        return;
                    }
                }

                foreach (ListColumn lc in lo.ListColumns)
                {
                    try
                    {
                        var col = lc.Range.EntireColumn;
                        // A column that auto-fits to 85 is set to 60, and one that fits to 40 is
                        // left alone.
                        if (Convert.ToDouble(col.ColumnWidth, CultureInfo.InvariantCulture) > 60)
                            col.ColumnWidth = 60;
                    }
                    catch { /* Ignore individual column sizing issues */ }
                }

                try
                {
                    lo.Range.WrapText = false;
                    // With wrapping off, each row is fitted to a single line of text.
                    lo.Range.Rows.AutoFit();
                }
                catch (Exception ex)
                {
                    _log.Status($"Warning: Could not adjust row heights: {ex.Message}");
                }

                // Hide technical columns after auto-fit
                try
                {
                    // The hide list is repeated here so that the technical columns end up hidden
                    // whichever auto-fit path ran.
                    var ws = (Worksheet)lo.Parent;
                    HideColumn(ws, "__RowKey");
                    HideColumn(ws, "RowVersion");
                    HideColumn(ws, "__Delete");

                    var maps = _fkMaps;
                    foreach (var map in maps ?? Enumerable.Empty<LookupMap>())
                    {
                        HideColumn(ws, map.HiddenIdColumnName);
                    }

                    foreach (var he in _cols.Where(c => !c.IsVisible))
                    {
                        HideColumn(ws, he.ColumnName);
                    }
                }
                catch (Exception ex)
                {
                    _log.Status($"Warning: Could not re-hide columns after auto-fit: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not auto-fit columns: {ex.Message}");
            }
        }

        /// <summary>
        /// For each lookup map whose display column is in the table, asks the binder to attach list
        /// validation and blocks for up to 5 seconds. The bool that Wait returns is ignored, so a
        /// binder still running after 5 seconds does not stop the render. A faulted task surfaces
        /// as an exception here, which is logged per column.
        /// </summary>
        private void ApplyLookupValidation(Worksheet? ws)
        {
            try
            {
                var maps = _fkMaps;
                foreach (var m in maps ?? Enumerable.Empty<LookupMap>())
                {
                    string lookupName = m.DisplayColumnName;
                    // Only attempt when the visible lookup column is actually present
                    if (HasListColumn(ws, TableName, lookupName))
                    {
                        try
                        {
                            _dvBinder.TrySetValidationForLookupAsync(ws!, lookupName).Wait(TimeSpan.FromSeconds(5));
                        }
                        catch (Exception ex)
                        {
                            _log.Status($"Warning: Could not apply lookup validation for {lookupName}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Status($"Warning: Could not apply lookup validation: {ex.Message}");
            }
        }

        // Helpers

        private static ListColumn? FindListColumn(ListObject? lo, string name)
        {
            try
            {
                foreach (ListColumn lc in lo!.ListColumns)
                {
                    try
                    {
                        if (lc.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            return lc;
                    }
                    catch { /* Continue checking other columns */ }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same matching as FindListColumn, but it looks the table up by name on the sheet. A
        /// missing table or any failure gives false.
        /// </summary>
        private static bool HasListColumn(Worksheet? ws, string listName, string colName)
        {
            try
            {
                var lo = ws!.ListObjects[listName];
                foreach (ListColumn lc in lo.ListColumns)
                {
                    try
                    {
                        if (lc.Name.Equals(colName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { /* Continue checking other columns */ }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a value into a date with the time part removed, or returns it unchanged when it
        /// cannot. DateTime keeps its date, and the numeric types are read as OLE Automation dates.
        /// Strings try the three ISO formats, then the current culture's parser, then a number read
        /// as an OLE Automation date. A string such as "45000.5" therefore loses its ".5" day
        /// fraction.
        /// </summary>
        private static object? CoerceToDateOnly(object? v)
        {
            if (v == null || v == DBNull.Value) return null;
            try
            {
                if (v is DateTime dt) return dt.Date;
                if (v is double d) return DateTime.FromOADate(d).Date;
                if (v is float f) return DateTime.FromOADate((double)f).Date;
                if (v is decimal m) return DateTime.FromOADate((double)m).Date;
                if (v is long lng) return DateTime.FromOADate((double)lng).Date;
                if (v is int i) return DateTime.FromOADate((double)i).Date;

                var s = Convert.ToString(v)?.Trim();
                if (!string.IsNullOrEmpty(s))
                {
                    var formats = new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" };
                    if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture,
                            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                            DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out var dp))
                        return dp.Date;

                    if (DateTime.TryParse(s, CultureInfo.CurrentCulture,
                            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                            DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out var dp2))
                        return dp2.Date;

                    // Try numeric OADate
                    if (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var oa) ||
                        double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out oa))
                    {
                        // FromOADate throws for numbers outside its range; that is swallowed, and
                        // the original value is returned below.
                        try { return DateTime.FromOADate(oa).Date; } catch { }
                    }
                }
            }
            catch { }
            return v;
        }

        /// <summary>
        /// Same order as CoerceToDateOnly, but it keeps the time of day. The exact formats also
        /// accept day-first "dd/MM/yyyy" with or without a time, before the current-culture parser
        /// is tried.
        /// </summary>
        private static object? CoerceToDateTime(object? v)
        {
            if (v == null || v == DBNull.Value) return null;
            try
            {
                if (v is DateTime dt) return dt;
                if (v is double d) return DateTime.FromOADate(d);
                if (v is float f) return DateTime.FromOADate((double)f);
                if (v is decimal m) return DateTime.FromOADate((double)m);
                if (v is long lng) return DateTime.FromOADate((double)lng);
                if (v is int i) return DateTime.FromOADate((double)i);

                var s = Convert.ToString(v)?.Trim();
                if (!string.IsNullOrEmpty(s))
                {
                    var formats = new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
                    if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture,
                            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                            DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out var dp))
                        return dp;

                    if (DateTime.TryParse(s, CultureInfo.CurrentCulture,
                            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                            DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out var dp2))
                        return dp2;

                    // Try numeric OADate
                    if (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var oa) ||
                        double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out oa))
                    {
                        try { return DateTime.FromOADate(oa); } catch { }
                    }
                }
            }
            catch { }
            return v;
        }

        /// <summary>
        /// Hides the whole sheet column under the first list column with that name in the TableName
        /// table. A missing table or column leaves the sheet unchanged.
        /// </summary>
        private static void HideColumn(Worksheet? ws, string columnName)
        {
            try
            {
                foreach (ListColumn lc in ws!.ListObjects[TableName].ListColumns)
                {
                    try
                    {
                        if (lc.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Prefer ListColumn.Range (header + body) to avoid ActiveCell/selection interference
                            lc.Range.EntireColumn.Hidden = true;
                            return;
                        }
                    }
                    catch { /* Continue checking other columns */ }
                }
            }
            catch { /* Ignore hiding failures */ }
        }

        /// <summary>
        /// Null or empty input gives "", with no "0x" prefix. Otherwise the result is "0x" followed
        /// by two uppercase hex digits per byte, and the capacity of 2n + 2 fits that length
        /// exactly.
        /// </summary>
        private static string ByteArrayToHexString(byte[]? bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return "";

            var sb = new System.Text.StringBuilder("0x", bytes.Length * 2 + 2);
            foreach (byte b in bytes)
            {
                sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The property defaults are what a restore uses when the corresponding option could not be
        /// read from the old table.
        /// </summary>
        private sealed class PreservedTableSort
        {
            public bool MatchCase { get; set; }
            public XlSortOrientation Orientation { get; set; } = XlSortOrientation.xlSortRows;
            public XlSortMethod SortMethod { get; set; } = XlSortMethod.xlPinYin;
            public List<PreservedSortField> Fields { get; } = new List<PreservedSortField>();
        }

        private sealed class PreservedSortField
        {
            public string ColumnName { get; set; } = string.Empty;
            public XlSortOrder Order { get; set; }
            public XlSortOn SortOn { get; set; }
            public XlSortDataOption DataOption { get; set; }
        }

        private sealed class PreservedTableFilters
        {
            public List<PreservedFilterField> Fields { get; } = new List<PreservedFilterField>();
        }

        private sealed class PreservedFilterField
        {
            public string ColumnName { get; set; } = string.Empty;
            public object? Criteria1 { get; set; }
            public object? Criteria2 { get; set; }
            /// <summary>
            /// Null means no operator was recorded, which makes RestoreTableFilters use its
            /// single-criterion call.
            /// </summary>
            public XlAutoFilterOperator? Operator { get; set; }
        }

        /// <summary>
        /// The defaults stand for cell A1 with no scroll and no frozen panes. WasActiveSheet stays
        /// false unless the sheet was active at capture time, and while it is false
        /// RestoreWindowState changes nothing.
        /// </summary>
        private sealed class PreservedWindowState
        {
            public bool WasActiveSheet { get; set; }
            public int ActiveRow { get; set; } = 1;
            public int ActiveColumn { get; set; } = 1;
            public int ScrollRow { get; set; } = 1;
            public int ScrollColumn { get; set; } = 1;
            public bool FreezePanes { get; set; }
            public int SplitRow { get; set; }
            public int SplitColumn { get; set; }
        }
    }
}
