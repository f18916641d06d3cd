/*
 * Commits the user's edits on the active Excel table back to the database in one async pass,
 * returning a message for the user. It first checks the connection, the sheet context and the
 * table structure, then reads the ListObject into a DataTable and runs local checks: operation
 * policy, new-row foreign keys, client validation and primary-key uniqueness. A diff against the
 * sheet's snapshot is validated by the service, confirmed by the user in a dialog, and then
 * applied. Full or partial success reloads the sheet from the database, while a plain failure
 * leaves the pending edits on the sheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElroRia.Services;
using ElroRia.Models;
using ElroRia.UI;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        /// <summary>
        /// Returns a status string, or null when the details were already shown through _log.Error.
        /// Exceptions from server validation, apply or refresh propagate to the caller.
        /// </summary>
        public async Task<string> SubmitAsync(CancellationToken ct = default)
        {
            // Turns Excel events back on if they are off. A failed read counts as enabled, so
            // nothing is written in that case.
            bool eventsEnabled;
            try { eventsEnabled = _app.EnableEvents; } catch { eventsEnabled = true; }
            if (!eventsEnabled)
            {
                try { _app.EnableEvents = true; } catch { }
            }

            // A null _state also counts as not connected, because null is not equal to true.
            if (_state?.IsConnected != true)
            {
                _log.Status("Not connected. Click Connect.");
                return "Not connected. Click Connect on the ribbon.";
            }

            var ws     = _app.ActiveSheet as Excel.Worksheet;
            if (ws == null) { _log.Status("No active sheet."); return "No active sheet."; }
            var sheetName = ws.Name;

            if (!TryGetSheetContext(ws, out var context))
            {
                _log.Status("Active sheet is not a ElroRia table. " +
                           "Please switch to a data sheet.");
                return "Active sheet is not a ElroRia table.";
            }

            var entity      = context.Entity;
            // The null-forgiving operator asserts that the snapshot is set whenever
            // TryGetSheetContext succeeds.
            var liveSnapshot = context.Snapshot!;
            var columns     = context.Columns;
            var fkMaps      = context.FkMaps;

            // This check runs before anything is read from the sheet, so the user's edits stay on
            // the sheet untouched.
            if (TryGetSheetConnectionMismatch(sheetName, context, out var sheetMismatchStatus, out var sheetMismatchMessage))
            {
                _log.Status(sheetMismatchStatus);
                _log.Error("Connection Changed", sheetMismatchMessage + "\r\n\r\nYour pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them.");
                return sheetMismatchStatus + "\n\nYour pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them.";
            }

            // Get ListObject
            Excel.ListObject? lo = null;
            // Any exception from the lookup, such as no table named "wbcList", ends the submit
            // with a status message.
            try { lo = ws.ListObjects["wbcList"]; }
            catch { _log.Status("No ElroRia table found on active sheet."); return "No ElroRia table found on active sheet."; }

            // Prepare Excel for array read.
            var lockWatch = Stopwatch.StartNew();
            if (!TryPrepareExcelForExtraction("SubmitAsync", lockWatch, out var excelLockWarning))
            {
                _log.Status(excelLockWarning);
                return excelLockWarning;
            }
            lockWatch.Restart();

            // Flush cell editing so Range.Value2 returns the edited text, not a stale one.
            try { bool wasInter2 = true; try { wasInter2 = _app.Interactive; } catch { } try { _app.Interactive = false; } catch { } try { _app.Interactive = wasInter2; } catch { } } catch { }

            // Each exit from here up to the confirmation dialog calls SetIdle first, so the ribbon
            // is not left showing busy.
            Ribbon.Current?.SetBusy("Calculating changes");

            // Validate that all columns still exist (fail fast before extraction)
            if (!TryValidateWorksheetStructure(sheetName, lo, liveSnapshot, out var columnState))
            {
                Ribbon.Current?.SetIdle();
                _log.Status("Commit blocked: column structure changed.");
                _log.Error("Invalid Column Structure", columnState.Details);
                // Returns null because the column details were already reported through
                // _log.Error.
                return null!;
            }

            // The extracted table is what the later checks and DiffEngine compare against the
            // snapshot taken at load time.
            var edited = ExtractFromListObject(lo, entity, fkMaps, liveSnapshot);
            // This first policy check runs on the raw sheet rows. The one after the diff checks
            // the computed changes.
            var operationPolicyError = CheckOperationPolicyOnSheet(entity, edited);
            if (operationPolicyError != null)
            {
                Ribbon.Current?.SetIdle();
                _log.Error("Operation not allowed", operationPolicyError);
                return operationPolicyError;
            }

            // Validate FK columns on new rows
            if (TryValidateNewRowForeignKeys(edited, fkMaps, out var fkNullRows, out var fkErrorMsg))
            {
                Ribbon.Current?.SetIdle();
                _log.Error("Foreign Key Validation Failed", $"Some foreign key columns are not populated correctly. " +
                   $"This usually means the dropdown value doesn't match any lookup value.\n\n" +
                   $"{fkErrorMsg}");
                return $"Validation failed: {fkNullRows} row(s) have invalid foreign key values.";
            }

            // ClientValidateAsync returns an error count, and any count above zero stops the
            // submit with null.
            int errors = await ClientValidateAsync(sheetName, columns, edited);
            if (errors > 0) { Ribbon.Current?.SetIdle(); return null!; }

            if (!ValidateFinalPrimaryKeys(edited, liveSnapshot, entity, columns, fkMaps, out var primaryKeyErrorMsg))
            {
                Ribbon.Current?.SetIdle();
                _log.Error("Invalid Primary Key Values", primaryKeyErrorMsg);
                return $"Validation failed: primary key values are not unique on sheet '{sheetName}'.";
            }
            // Each diff entry has an Operation code: "I" for insert, "U" for update or "D" for
            // delete.
            var diff = DiffEngine.Compute(liveSnapshot, edited, columns, fkMaps, entity);
            var policyError = CheckOperationPolicy(entity, diff);
            if (policyError != null)
            {
                Ribbon.Current?.SetIdle();
                return policyError;
            }

            // An empty diff can still hide new rows that were marked for delete, since rows never
            // saved produce no change. For example, two blank-key rows with the delete flag give
            // discarded = 2, and the sheet is refreshed to drop them.
            if (diff.Count == 0)
            {
                int discarded = 0;
                // The count is skipped unless both helper columns exist. In that case the plain
                // "Nothing to submit" path is taken.
                if (edited.Columns.Contains("__Delete") && edited.Columns.Contains("__RowKey"))
                {
                    foreach (DataRow row in edited.Rows)
                    {
                        // A row with a blank __RowKey is a new row that has never been stored.
                        // Convert.ToString turns DBNull into an empty string, so it counts as
                        // blank too.
                        if (string.IsNullOrWhiteSpace(Convert.ToString(row["__RowKey"] ?? string.Empty))
                            && IsMarkedForDelete(row))
                            discarded++;
                    }
                }
                if (discarded > 0)
                {
                    var msg = $"{discarded} new row(s) marked for deletion were discarded " +
                        "(never saved to the database).\n" +
                        "Refreshing sheet…";
                    _log.Status(msg.Replace("\n", " "));
                    await RefreshSheetAsync(sheetName, entity, ct);
                    Ribbon.Current?.SetIdle();
                    return msg;
                }

                Ribbon.Current?.SetIdle();
                _log.Status("Nothing to submit.");
                return "Nothing to submit (no changes detected).";
            }

            try
            {
                // Server-side validation runs before the dialog. A failure resets the ribbon and
                // rethrows, so the user never sees a confirmation.
                await _svc!.ValidatePendingChangesAsync(entity, diff, ct);
            }
            catch
            {
                Ribbon.Current?.SetIdle();
                throw;
            }

            // For example, 3 inserts and 1 delete give "4 change(s)" with an INSERT line and a
            // DELETE line. Codes other than I, U or D add to the total only.
            int ins = diff.Count(d => d.Operation == "I");
            int upd = diff.Count(d => d.Operation == "U");
            int del = diff.Count(d => d.Operation == "D");

            string confirmMsg = $"You are about to commit {diff.Count} change(s):\n";
            if (ins > 0) confirmMsg += $"  • {ins} row(s) to INSERT\n";
            if (upd > 0) confirmMsg += $"  • {upd} row(s) to UPDATE\n";
            if (del > 0) confirmMsg += $"  • {del} row(s) to DELETE\n";
            confirmMsg += $"\nDo you want to continue?";

            bool answer = false;
            var ribbonForConfirmation = Ribbon.Current;
            // When a ribbon exists, the dialog is shown through its UI-thread helper with
            // GetWin32Owner. Otherwise it is shown directly, owned by the Excel window.
            if (ribbonForConfirmation != null)
            {
                await ribbonForConfirmation.InvokeOnUiThreadAsync(() =>
                    answer = ConfirmationDialogWindow.Show(GetWin32Owner(), "Commit Changes", confirmMsg, confirmText: "OK", cancelText: "Cancel"));
            }
            else
            {
                var owner = ExcelWindow.GetOwner(_app);
                answer = ConfirmationDialogWindow.Show(owner, "Commit Changes", confirmMsg, confirmText: "OK", cancelText: "Cancel");
            }

            if (!answer)
            {
                Ribbon.Current?.SetIdle();
                _log.Status("Submit cancelled by user.");
                return "Submit cancelled.";
            }

            // Makes a round trip through the ribbon's UI thread with an empty action before
            // applying. Without a ribbon it completes at once.
            await (Ribbon.Current?.InvokeOnUiThreadAsync(() => { }) ?? Task.CompletedTask);

            try
            {
                // The service's debug messages are shown only when verbose logging is on and there
                // are any.
                var res = await _svc.ApplyChangesAsync(entity, diff, _state.VerboseLogging, ct);
                if (_state.VerboseLogging && res.Messages?.Count > 0)
                    _log.ShowMessages(res.Messages, "SQL / Debug Output");

                string finalMsg;
                if (res.Errors.Rows.Count > 0)
                {
                    // ── Build a deduplicated error summary ────────────────────────
                    // Rows failing for the same reason produce the same message —
                    // deduplicate so the user sees one line per unique cause.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The set ignores case, so five rows whose messages map to the same friendly
                    // summary produce a single line.
                    foreach (DataRow er in res.Errors.Rows)
                    {
                        var raw = er["Message"]?.ToString() ?? "";
                        seen.Add(FriendlyErrorSummary(raw));
                    }
                    string errorSummary = string.Join("\n", seen);

                    // Some rows were written, so the sheet no longer matches its snapshot. The
                    // lookups and the sheet context are dropped, and the sheet is reloaded from
                    // the database.
                    if (res.IsPartiallyCommitted)
                    {
                        _app.Interactive = true;
                        _lookups.Clear();
                        InvalidateSheetContextAfterPartialCommit(sheetName);
                        Ribbon.Current?.SetBusyMessage("Some changes committed. Reloading server truth...");

                        try
                        {
                            await RefreshSheetAsync(sheetName, entity, ct);
                        }
                        catch (Exception refreshEx)
                        {
                            // The early return still runs the finally block. The user is told not
                            // to resubmit, because the sheet still holds edits that were partly
                            // committed.
                            _log.Status("Commit partially succeeded, but the automatic reload failed. Do not resubmit this sheet until it is reloaded.");
                            finalMsg = $"Commit partially succeeded: {res.Applied.Rows.Count} change(s) committed before {res.FailedPhase ?? "a later operation"} failed.\n{errorSummary}\n\n" +
                                       $"The automatic reload also failed: {refreshEx.Message}\n" +
                                       "Do not resubmit this sheet. Reconnect if needed, then use Refresh or pick the table again to load server truth.";
                            return finalMsg;
                        }

                        _log.Status("Commit partially succeeded. Reloaded the sheet from the database.");
                        finalMsg = $"Commit partially succeeded: {res.Applied.Rows.Count} change(s) committed before {res.FailedPhase ?? "a later operation"} failed.\n{errorSummary}\n\n" +
                                   "The sheet was reloaded to show server truth.";
                    }
                    else
                    {
                        // Nothing was committed, so there is no refresh, and the edits stay on the
                        // sheet for a retry.
                        Ribbon.Current?.SetBusyMessage("Commit failed. Keeping your edits on the sheet...");
                        _log.Status("Commit failed. Keeping pending edits on the sheet.");
                        finalMsg = $"Commit failed ({res.Errors.Rows.Count} error(s)):\n{errorSummary}\n\n" +
                                   PendingEditsKeptHint;
                    }
                }
                else
                {
                    // On full success the lookup cache is cleared before the refresh, so the
                    // reloaded sheet and the dependent lookup columns use fresh data.
                    _app.Interactive = true;
                    _lookups.Clear();

                    Ribbon.Current?.SetBusyMessage("Refreshing sheet...");
                    await RefreshSheetAsync(sheetName, entity, ct);

                    Ribbon.Current?.SetBusyMessage("Refreshing dependent lookups...");
                    await RefreshLookupColumnsAfterCommitAsync(entity);

                    // Format applied result message
                    int inserted = 0, updated = 0, deleted = 0;
                    // The applied rows use the words INSERT, UPDATE and DELETE, not the
                    // single-letter diff codes. Any other value is counted by none of the three
                    // tallies.
                    foreach (DataRow r in res.Applied.Rows)
                    {
                        var op = r["Operation"]?.ToString() ?? "";
                        if (op == "INSERT") inserted++;
                        else if (op == "UPDATE") updated++;
                        else if (op == "DELETE") deleted++;
                    }

                    string appliedMsg = "Committed successfully:";
                    if (inserted > 0) appliedMsg += $"\n• {inserted} row(s) inserted";
                    if (updated > 0) appliedMsg += $"\n• {updated} row(s) updated";
                    if (deleted > 0) appliedMsg += $"\n• {deleted} row(s) deleted";
                    // The generic line is used only when none of the rows matched a known
                    // operation. For example, 2 rows with another op give "• 2 row(s) committed".
                    if (inserted == 0 && updated == 0 && deleted == 0 && res.Applied.Rows.Count > 0)
                    {
                        appliedMsg += $"\n• {res.Applied.Rows.Count} row(s) committed";
                    }
                    // Newlines are replaced by spaces, so the status log gets a single line.
                    _log.Status(appliedMsg.Replace("\n", " "));

                    finalMsg = appliedMsg;
                }

                return finalMsg;
            }
            finally
            {
                // Runs after success, after a failure, after the early return on a failed reload,
                // or after an exception from apply or refresh. Without a ribbon it does nothing.
                await (Ribbon.Current?.InvokeOnUiThreadAsync(() => RestoreExcelStateAfterSubmit()) ?? Task.CompletedTask);
            }
        }
    }
}
