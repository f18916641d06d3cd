/*
 * Checks and refreshes the grid's active worksheet against the current connection and entity.
 * ValidateFullAsync runs a fixed chain on the active sheet: connection and sheet context, the
 * wbcList table, column structure, extraction into a DataTable, sheet-level operation policy,
 * new-row foreign keys, client validation, primary key uniqueness, a diff against the snapshot,
 * policy on the changes, and finally the service's pending-change validation. Each step can stop
 * the chain, either by throwing or by returning a nonzero code. RefreshSheetAsync temporarily
 * swaps the shared state's current entity so RefreshAsync works on the given entity, retrying
 * while Excel reports it is busy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MsExcel = Microsoft.Office.Interop.Excel;
using ElroRia.Models;
using ElroRia.Services;

namespace ElroRia.ExcelUI
{
    /// <summary>
    /// Bridges a DataTable ↔ a named worksheet's ListObject.
    /// Works with whatever sheet the user currently has active.
    /// </summary>
    public partial class ExcelGrid
    {
        /// <summary>
        /// Hands the live connection (server type, server, database) and the sheet's recorded
        /// source to SheetConnectionGuard; a missing state or context becomes null arguments rather
        /// than an exception.
        /// </summary>
        private bool TryGetSheetConnectionMismatch(string sheetName, ExcelGrid.SheetContext context, out string summary, out string details)
        {
            return SheetConnectionGuard.TryBuildMismatchMessage(
                _state?.ServerType,
                _state?.SqlServer,
                _state?.Database,
                context?.SourceServerType,
                context?.SourceServer,
                context?.SourceDatabase,
                sheetName,
                context?.Entity,
                out summary,
                out details);
        }

        private string BuildEditModeBlockedMessage()
        {
            return "Finish editing the current cell, then try again.";
        }

        private bool TryPrepareExcelForExtraction(string traceScope, System.Diagnostics.Stopwatch totalWatch, out string message)
        {
            message = null;

            try
            {
                // Toggling Interactive and restoring it at once acts as a probe: if the assignment
                // fails, the COMException is handled below. A failure while restoring is
                // swallowed.
                bool was = _app.Interactive;
                _app.Interactive = false;
                try { _app.Interactive = was; } catch { }

                // Probe edit mode.
                _ = (_app.ActiveSheet as MsExcel.Worksheet)?.Name;

                return true;
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // These four HResult values are the ones mapped to the edit-mode message; any
                // other COM error propagates unchanged.
                if (comEx.HResult == -2146827284 ||
                    comEx.HResult == -2146777998 ||
                    comEx.HResult == -2147418111 ||
                    comEx.HResult == -2147417846)
                {
                    message = BuildEditModeBlockedMessage();
                    return false;
                }

                throw;
            }
        }

        private async Task RefreshSheetAsync(string sheetName, EntityInfo entity, CancellationToken ct = default)
        {
            // previous is restored in the finally after each attempt, so the shared CurrentEntity
            // points at entity only during a single RefreshAsync call, whether that call succeeds,
            // retries or throws.
            var previous = _state.CurrentEntity;
            int delayMs = 400;
            Exception lastError = null;

            // A busy error on attempt 5 fails the filter on the first catch and is rethrown by the
            // second.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    _state.CurrentEntity = entity;
                    await RefreshAsync(ct);
                    return;
                }
                catch (Exception ex) when (IsExcelBusyRefreshException(ex) && attempt < 5)
                {
                    lastError = ex;
                    _log.Status($"Excel is still busy after commit; retrying refresh ({attempt}/5)...");
                    await Task.Delay(delayMs, ct);
                    // The wait doubles and is capped at 2000 ms, so the pauses before attempts 2
                    // to 5 are 400, 800, 1600 and 2000 ms.
                    delayMs = Math.Min(delayMs * 2, 2000);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    throw;
                }
                finally
                {
                    _state.CurrentEntity = previous;
                }
            }

            throw lastError ?? new InvalidOperationException("Refresh failed after retry attempts.");
        }

        /// <summary>
        /// Client-side validation for the grid's sheet.
        /// </summary>
        public async Task<int> ClientValidateAsync()
            => await ClientValidateAsync(SheetName, _cols);

        /// <summary>
        /// Returns 0 when there are no changes or the service accepted them, 1 when an operation
        /// policy rejects the sheet or the changes, or the positive code from client validation;
        /// structure, foreign key and primary key failures throw instead.
        /// </summary>
        public async Task<int> ValidateFullAsync(CancellationToken ct = default)
        {
            if (!(_state?.IsConnected == true))
                throw new InvalidOperationException("Not connected. Click Connect on the ribbon.");

            var ws = _app.ActiveSheet as MsExcel.Worksheet;
            if (ws == null)
                throw new InvalidOperationException("No active sheet.");

            string activeSheetName = ws.Name;

            if (!TryGetSheetContext(ws, out SheetContext context))
                throw new InvalidOperationException("Active sheet is not a ElroRia table.");

            var entity = context.Entity;
            var snapshot = context.Snapshot;
            var cols = context.Columns;
            var fkMaps = context.FkMaps;

            MsExcel.ListObject lo;
            try
            {
                // Only a list object named wbcList counts; any failure in the lookup is reported
                // as no table found.
                lo = ws.ListObjects["wbcList"];
            }
            catch
            {
                throw new InvalidOperationException("No ElroRia table found on active sheet.");
            }

            // Structure is checked before extraction; a mismatch is logged and also thrown with
            // the same details.
            if (!TryValidateWorksheetStructure(activeSheetName, lo, snapshot, out WorksheetStructureValidationResult structureValidation))
            {
                _log.Error("Invalid Column Structure", structureValidation.Details);
                throw new InvalidOperationException("Column structure has changed: " + structureValidation.Details);
            }

            DataTable current = ExtractFromListObject(lo, entity, fkMaps, snapshot);

            // This policy check looks at the extracted sheet itself; a second check later runs on
            // the computed changes.
            var policyError = CheckOperationPolicyOnSheet(entity, current);
            if (policyError != null)
            {
                _log.Error("Operation not allowed", policyError);
                return 1;
            }

            // A true result means invalid foreign keys were found; the count and details go into
            // the exception.
            if (TryValidateNewRowForeignKeys(current, fkMaps, out int fkErrorCount, out string fkErrorDetails))
                throw new InvalidOperationException(
                    $"Foreign key validation failed: {fkErrorCount} row(s) have invalid foreign key values.\n\n{fkErrorDetails}");

            int clientValidationRc = await ClientValidateAsync(activeSheetName, cols, current);
            if (clientValidationRc > 0)
                return clientValidationRc;

            if (!ValidateFinalPrimaryKeys(current, snapshot, entity, cols, fkMaps, out string primaryKeyError))
                throw new InvalidOperationException(
                    $"Primary key validation failed: primary key values are not unique on sheet '{activeSheetName}'.\n\n{primaryKeyError}");

            var changes = DiffEngine.Compute(snapshot, current, cols, fkMaps, entity);
            // An empty change set returns 0 without contacting the service.
            if (changes.Count == 0) return 0;

            var opError = CheckOperationPolicy(entity, changes);
            if (opError != null)
            {
                _log.Error("Operation not allowed", opError);
                return 1;
            }

            // Server-side validation runs only after every local check has passed; here it can
            // only succeed or throw.
            await _svc.ValidatePendingChangesAsync(entity, changes, ct);
            return 0;
        }

        /// <summary>
        /// Delegates with a null DataTable, whereas ValidateFullAsync passes the table it already
        /// extracted.
        /// </summary>
        private Task<int> ClientValidateAsync(string sheetName, List<EntityColumn> cols)
            => ClientValidateAsync(sheetName, cols, default(DataTable));
    }
}
