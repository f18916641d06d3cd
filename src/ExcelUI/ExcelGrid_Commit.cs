/*
 * Commits edited Excel table data back to the database for every ElroRia sheet in the active
 * workbook, in two phases. The first phase reads each sheet's table and checks its structure,
 * foreign keys, client rules, primary keys, number precision and the table's operation policy. It
 * then diffs the rows against the sheet's snapshot without writing anything. The second phase runs
 * only if no sheet failed: the user confirms once, then sheets are applied one at a time, reloaded
 * from the database, and dependent lookup columns are refreshed last. Excel's Interactive flag
 * stays off during the work and is restored in a finally block. Pending-change detection for the
 * active sheet and per-table insert/delete policy checks share the same extract-and-diff helpers.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElroRia;
using ElroRia.Models;
using ElroRia.Services;
using DataTable = System.Data.DataTable;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        // -------------------------------------------------------------------------
        // SUBMIT ALL SHEETS - Commit changes from all ElroRia sheets
        // -------------------------------------------------------------------------

        public async Task<string> SubmitAllSheetsAsync(CancellationToken ct = default)
        {
            // Covers the whole call and is handed to BuildCommitAllFailure. The separate watch
            // further down is the one given to TryPrepareExcelForExtraction.
            Stopwatch submitAllWatch = Stopwatch.StartNew();

            // A null _state is treated the same as a disconnected one, and the method returns
            // before any sheet is touched.
            if (_state?.IsConnected != true)
            {
                _log.Status("Not connected. Click Connect.");
                return "Not connected. Click Connect on the ribbon.";
            }

            // Each entry pairs a sheet name (Key) with its SheetContext (Value), which holds the
            // snapshot, columns, FK maps and entity used by every check below.
            var wbcSheets  = ActiveWorkbookSheetContexts();
            if (wbcSheets.Count == 0)
            {
                _log.Status("No ElroRia sheets to commit.");
                return "No ElroRia sheets to commit.";
            }

            // In phase 1, totalErrors counts failing sheets. In phase 2 it also adds one per
            // server-rejected row. sheetsProcessed counts only sheets whose apply call returned.
            int  totalCommitted  = 0;
            int  totalErrors     = 0;
            int  sheetsProcessed = 0;
            var  errorMessages   = new System.Text.StringBuilder();
            // The case-insensitive set drops repeated summaries. Once it holds any entry, the
            // final message shows only these reasons instead of the raw errorMessages text.
            var  friendlyReasons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var  committedEntities = new List<EntityInfo>();
            var  pendingCommits = new List<PendingSheetCommit>();
            var  skippedSheets = new List<SkippedSheet>();
            var watch = Stopwatch.StartNew();

            // On failure this returns before Interactive is switched off, so the finally block
            // further down is never entered.
            if (!TryPrepareExcelForExtraction("SubmitAllSheetsAsync", watch, out string prepareError))
            {
                _log.Status(prepareError);
                return prepareError;
            }
            // Set before the try so that every later exit, including early returns and exceptions,
            // passes through the finally block that turns it back on.
            _app.Interactive = false;

            try {

            // ============================================================
            // PHASE 1: Preflight every sheet. Nothing should be committed yet.
            // ============================================================

            foreach (var sheetInfo in wbcSheets)
            {
                string sheetName    = sheetInfo.Key;
                SheetContext context = sheetInfo.Value;

                try
                {
                    // Sheets bound to another connection are not errors. They are only collected
                    // and listed in the closing summary.
                    if (TryGetSheetConnectionMismatch(sheetName, context, out _, out _))
                    {
                        skippedSheets.Add(new SkippedSheet { SheetName = sheetName });
                        continue;
                    }

                    // The worksheet cached in the context is preferred, and lookup by name is the
                    // fallback.
                    var worksheet = context.Sheet ?? FindWorksheet(sheetName);
                    if (worksheet == null)
                    {
                        _log.Status($"Sheet '{sheetName}' not found, skipping.");
                        continue;
                    }

                    ListObject? lo;
                    // The indexer throws when no table with this name exists, so the catch is the
                    // "not a ElroRia sheet" path.
                    try { lo = worksheet.ListObjects["wbcList"]; }
                    catch { _log.Status($"No ElroRia table found on sheet '{sheetName}', skipping."); continue; }

                    // Only a structure failure adds a friendly reason. Its short summary goes to
                    // friendlyReasons and the full details go to errorMessages.
                    if (!TryValidateWorksheetStructure(sheetName, lo, context.Snapshot, out var structureValidation))
                    {
                        friendlyReasons.Add($"Sheet '{sheetName}': {structureValidation.Summary}");
                        errorMessages.AppendLine(structureValidation.Details);
                        errorMessages.AppendLine();
                        totalErrors++;
                        continue;
                    }

                    // Awaited before extraction, so this sheet's lookup cache for its FK maps is
                    // filled before rows are read and checked.
                    await PreloadLookupResolverCacheAsync(context.FkMaps, sheetName);

                    var current = ExtractFromListObject(lo, context.Entity, context.FkMaps, context.Snapshot);
                    // A true result means invalid rows were found. changedFkCount and
                    // changedFkMessage then describe them, and the sheet fails.
                    if (TryValidateNewRowForeignKeys(current, context.FkMaps, out int changedFkCount, out string changedFkMessage))
                    {
                        _log.Error("Foreign Key Validation Failed", $"Sheet '{sheetName}':\n{changedFkMessage}");
                        errorMessages.AppendLine($"Sheet '{sheetName}': {changedFkCount} row(s) have invalid foreign key values.");
                        totalErrors++;
                        continue;
                    }

                    // Returns a count of validation errors. Any count above zero fails the sheet.
                    int clientErrors = await ClientValidateAsync(sheetName, context.Columns, current);
                    if (clientErrors > 0)
                    {
                        errorMessages.AppendLine($"Sheet '{sheetName}': {clientErrors} validation error(s)");
                        totalErrors++;
                        continue;
                    }

                    // Returns false when the final primary key values are not unique. pkError
                    // carries the detail shown in the error log.
                    if (!ValidateFinalPrimaryKeys(current, context.Snapshot, context.Entity, context.Columns, context.FkMaps, out var pkError))
                    {
                        _log.Error("Invalid Primary Key Values", $"Sheet '{sheetName}':\n{pkError}");
                        errorMessages.AppendLine($"Sheet '{sheetName}': primary key values are not unique.");
                        totalErrors++;
                        continue;
                    }

                    // The diff is computed only after all row checks pass, and it compares the
                    // current rows with the snapshot taken when the sheet was loaded.
                    var cellDiff = DiffEngine.Compute(context.Snapshot, current, context.Columns, context.FkMaps, context.Entity);
                    // Excel keeps numbers as doubles with 15 significant digits, so a longer
                    // number typed as a number may already be rounded. Such writes block the
                    // sheet, and the hint tells the user to enter them as text with an apostrophe.
                    List<string> precisionRisk = DiffEngine.FindRoundedNumberWrites(cellDiff);
                    if (precisionRisk.Count > 0)
                    {
                        _log.Error(
                            "Numbers Excel may have rounded",
                            $"Sheet '{sheetName}':\n{string.Join("\n", precisionRisk)}\n" +
                            "Type the full number with a leading apostrophe (for example '1234567890123456789) " +
                            "so every digit is kept.");
                        errorMessages.AppendLine(
                            $"Sheet '{sheetName}': {precisionRisk.Count} number(s) longer than Excel's 15 significant digits.");
                        totalErrors++;
                        continue;
                    }

                    // A non-null result is a message describing an operation the table's
                    // configuration forbids.
                    var policyViolation = CheckOperationPolicy(context.Entity, cellDiff);
                    if (policyViolation != null)
                    {
                        errorMessages.AppendLine($"Sheet '{sheetName}': {policyViolation}");
                        totalErrors++;
                        continue;
                    }
                    // With no diff, the only local effect can be new rows that were also marked
                    // for delete. These are counted, and if any exist the sheet is reloaded so
                    // they disappear. Neither case is an error, and neither queues a commit.
                    if (cellDiff.Count == 0)
                    {
                        int discardedNewRows = 0;
                        bool hasNewRowKeyColumn =
                            current.Columns.Contains("__Delete") && current.Columns.Contains("__RowKey");

                        if (hasNewRowKeyColumn)
                        {
                            foreach (DataRow row in current.Rows)
                            {
                                // A blank __RowKey marks a row that does not exist in the database
                                // yet. Rows that already have a key are skipped here.
                                if (!string.IsNullOrWhiteSpace(Convert.ToString(row["__RowKey"] ?? string.Empty)))
                                    continue;

                                if (IsMarkedForDelete(row))
                                    discardedNewRows++;
                            }
                        }

                        if (discardedNewRows > 0)
                        {
                            _log.Status(
                                $"Sheet '{sheetName}': {discardedNewRows} new row(s) marked for deletion discarded.");

                            _lookups.Clear();
                            await RefreshSheetAsync(sheetName, context.Entity, ct);
                        }
                        else
                        {
                            _log.Status($"Sheet '{sheetName}': Nothing to submit.");
                        }

                        continue;
                    }
                    // Only sheets that passed every check and have at least one change are queued.
                    // Nothing has been written at this point.
                    pendingCommits.Add(
                        new PendingSheetCommit
                        {
                            SheetName = sheetName,
                            Context = context,
                            Diff = cellDiff
                        });
                }
                catch (Exception ex)
                {
                    // An exception counts as one error for this sheet, and the loop goes on so
                    // that every sheet is still checked.
                    errorMessages.AppendLine($"Sheet '{sheetName}': {ex.Message}");
                    totalErrors++;
                }
            }

            // If any sheet failed preflight, nothing is committed at all. totalCommitted and
            // sheetsProcessed are still 0 here.
            if (totalErrors > 0)
            {
                return BuildCommitAllFailure(
                    totalCommitted,
                    totalErrors,
                    sheetsProcessed,
                    friendlyReasons,
                    errorMessages,
                    skippedSheets,
                    submitAllWatch);
            }

            // ============================================================
            // PHASE 2: Confirm once, then commit each sheet in sequence.
            // ============================================================

            if (pendingCommits.Count > 0)
            {
                // Built from every queued diff, so the user sees totals for all sheets before any
                // write.
                string confirmMsg = BuildCommitAllConfirmationMessage(pendingCommits);
                bool answer = false;
                // When a ribbon exists, it is set idle and the dialog is shown through its
                // UI-thread invoker. Otherwise the dialog is shown directly on the current thread.
                Ribbon? ribbonForConfirmation = Ribbon.Current;

                if (ribbonForConfirmation != null)
                {
                    await ribbonForConfirmation.InvokeOnUiThreadAsync(() =>
                    {
                        ribbonForConfirmation.SetIdle();
                        IWin32Window owner = ExcelWindow.GetOwner(_app);
                        answer = ElroRia.UI.ConfirmationDialogWindow.Show(
                            owner,
                            "Commit All Sheets",
                            confirmMsg,
                            "OK",
                            "Cancel");
                        return;
                    });
                }
                else
                {
                    IWin32Window owner = ExcelWindow.GetOwner(_app);
                    answer = ElroRia.UI.ConfirmationDialogWindow.Show(
                        owner,
                        "Commit All Sheets",
                        confirmMsg,
                        "OK",
                        "Cancel");
                }

                // Cancelling returns before any write. The finally block still restores
                // Interactive.
                if (!answer)
                {
                    _log.Status("Commit all cancelled before any sheet was committed.");
                    return "Commit all cancelled. No sheets were committed.";
                }
            }

            // Sets the busy state once before the loop. The `?? Task.CompletedTask` keeps the
            // await valid when there is no ribbon.
            if (pendingCommits.Count > 0)
            {
                await (Ribbon.Current?.InvokeOnUiThreadAsync(() =>
                {
                    Ribbon.Current?.SetBusy($"Committing sheet 1/{pendingCommits.Count}...");
                    _app.Interactive = false;
                }) ?? Task.CompletedTask);
            }

            // Sheets are committed in queue order, and a failure on one sheet does not stop the
            // later ones. Earlier commits stay in place, as the confirmation text warns.
            for (int pendingIndex = 0; pendingIndex < pendingCommits.Count; pendingIndex++)
            {
                PendingSheetCommit pending = pendingCommits[pendingIndex];
                int sheetPosition = pendingIndex + 1;
                string sheetName = pending.SheetName;
                SheetContext context = pending.Context;
                // A null diff is treated as an empty change list.
                List<DiffEngine.ChangeRow> diff = pending.Diff ?? new List<DiffEngine.ChangeRow>();

                try
                {
                    await (Ribbon.Current?.InvokeOnUiThreadAsync(() =>
                    {
                        Ribbon.Current?.SetBusyMessage(
                            $"Committing sheet {sheetPosition}/{pendingCommits.Count}: {sheetName}");
                        _app.Interactive = false;
                    }) ?? Task.CompletedTask);

                    // sheetsProcessed is incremented only when ApplyChangesAsync returns without
                    // throwing.
                    SubmitResult sr = await _svc.ApplyChangesAsync(context.Entity, diff, _state.VerboseLogging, ct);
                    sheetsProcessed++;

                    // Each rejected row adds one error, so a sheet with 3 rejected rows adds 3.
                    // Applied rows are still counted. Without a partial commit the sheet is left
                    // as it is, so the user's edits remain for correction.
                    if (sr.Errors.Rows.Count > 0)
                    {
                        totalErrors += sr.Errors.Rows.Count;
                        foreach (DataRow ef in sr.Errors.Rows)
                        {
                            string detail = ef["Message"]?.ToString() ?? "";
                            // Each error line names the sheet, the operation and a row key, and
                            // the message also feeds the deduplicated friendly summary.
                            errorMessages.AppendLine($"Sheet '{sheetName}': {ef["Operation"]} [{ef["KeyDisplay"] ?? ef["Code"] ?? ef["Id"]}]: {detail}");
                            friendlyReasons.Add(FriendlyErrorSummary(detail));
                        }
                        totalCommitted += sr.Applied.Rows.Count;

                        // In this case some rows reached the database, so the sheet is reloaded
                        // instead of being kept as edited.
                        if (sr.IsPartiallyCommitted)
                        {
                            // The write did land on some of this sheet's rows. Reload from
                            // the database so Excel never keeps stale cached values that look editable.
                            _app.Interactive = true;

                            _lookups.Clear();
                            // The sheet's context is invalidated and the lookup cache cleared
                            // before the reload.
                            InvalidateSheetContextAfterPartialCommit(sheetName);

                            await (Ribbon.Current?.InvokeOnUiThreadAsync(() =>
                            {
                                Ribbon.Current?.SetBusyMessage(
                                    $"Reloading partially committed sheet {sheetPosition}/{pendingCommits.Count}: {sheetName}");
                                _app.Interactive = true;
                            }) ?? Task.CompletedTask);

                            try
                            {
                                await RefreshSheetAsync(sheetName, context.Entity, ct);
                                errorMessages.AppendLine(
                                    $"Sheet '{sheetName}' was partially committed and reloaded from server truth.");

                                // The entity is queued for the lookup-column refresh only when the
                                // reload succeeded.
                                committedEntities.Add(context.Entity);
                            }
                            catch (Exception refreshEx)
                            {
                                // This message tells the user not to resubmit, because part of the
                                // sheet is already in the database.
                                errorMessages.AppendLine(
                                    $"Sheet '{sheetName}' was partially committed, and automatic reload failed: {refreshEx.Message}. " +
                                    "Do not resubmit it; reconnect if needed, then Refresh or pick the table again.");
                            }
                        }
                    }
                    else
                    {
                        // Full success: applied rows are counted, then the lookup cache is
                        // cleared, the sheet is reloaded and the entity is queued for the lookup
                        // refresh. Interactive is switched back on for the reload, both here and
                        // on the UI thread.
                        totalCommitted += sr.Applied.Rows.Count;

                        _app.Interactive = true;

                        _lookups.Clear();

                        await (Ribbon.Current?.InvokeOnUiThreadAsync(() =>
                        {
                            Ribbon.Current?.SetBusyMessage(
                                $"Refreshing sheet {sheetPosition}/{pendingCommits.Count}: {sheetName}");
                            _app.Interactive = true;
                        }) ?? Task.CompletedTask);

                        await RefreshSheetAsync(sheetName, context.Entity, ct);
                        committedEntities.Add(context.Entity);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from either the apply or the reload counts as one error. The
                    // loop then moves on to the next sheet.
                    errorMessages.AppendLine($"Sheet '{sheetName}': {ex.Message}");
                    totalErrors++;
                }
            }

            // Refresh dependent FK worksheets only after every sheet has been attempted.
            foreach (EntityInfo? committedEntity in committedEntities)
            {
                try
                {
                    // Runs once per committed entity after all sheets were attempted. Failures are
                    // swallowed so they cannot turn completed commits into a reported failure.
                    await RefreshLookupColumnsAfterCommitAsync(committedEntity);
                }
                catch (Exception)
                {
                    // Ignore refresh errors – the commits were successful.
                }
            }

            }
            finally
            {
                // Reached from every exit after Interactive was switched off, including preflight
                // failure, cancel and exceptions.
                _app.Interactive = true;
            }

            // Uses the same text format as BuildCommitAllFailure. It reports the error count and
            // processed sheets, not the rows that did commit.
            if (totalErrors > 0)
            {
                string friendly = friendlyReasons.Count > 0
                    ? string.Join("\n", friendlyReasons)
                    : errorMessages.ToString().Trim();
                string result =
                    $"Commit failed ({totalErrors} error(s)) across {sheetsProcessed} sheet(s):\n{friendly}{BuildCommitAllSkippedSummary(skippedSheets)}\n\n{PendingEditsKeptHint}";
                // Newlines are flattened for the single-line status output, while the multi-line
                // text is returned to the caller.
                _log.Status(result.Replace("\n", " "));
                return result;
            }

            string successMsg = $"Successfully committed {totalCommitted} rows from {sheetsProcessed} sheet(s).{BuildCommitAllSkippedSummary(skippedSheets)}";
            _log.Status(successMsg.Replace("\n", " "));
            return successMsg;
        }

        /// <summary>
        /// Builds the same failure text as the end of SubmitAllSheetsAsync, logs it flattened and
        /// returns it. For example, with two errors and one friendly reason it yields "Commit
        /// failed (2 error(s)) across 0 sheet(s):" followed by that reason and the pending-edits
        /// hint.
        /// </summary>
        private string BuildCommitAllFailure(
            int totalCommitted,
            int totalErrors,
            int sheetsProcessed,
            HashSet<string> friendlyReasons,
            System.Text.StringBuilder errorMessages,
            IReadOnlyCollection<SkippedSheet> skippedSheets,
            Stopwatch submitAllWatch)
        {
            string friendlyFailure = friendlyReasons.Count > 0
                ? string.Join("\n", friendlyReasons)
                : errorMessages.ToString().Trim();
            string result =
                $"Commit failed ({totalErrors} error(s)) across {sheetsProcessed} sheet(s):\n{friendlyFailure}{BuildCommitAllSkippedSummary(skippedSheets)}\n\n{PendingEditsKeptHint}";
            _log.Status(result.Replace("\n", " "));
            return result;
        }

        /// <summary>
        /// Returns an empty string for null or empty input, so callers can always append the
        /// result.
        /// </summary>
        private static string BuildCommitAllSkippedSummary(IReadOnlyCollection<SkippedSheet> skippedSheets)
        {
            if (skippedSheets == null || skippedSheets.Count == 0)
                return string.Empty;

            // Lists at most five names. For example, seven skipped sheets give five quoted names
            // followed by " and 2 more".
            List<string> names = skippedSheets.Take(5).Select(s => $"'{s.SheetName}'").ToList();
            string extra = skippedSheets.Count > names.Count ? $" and {skippedSheets.Count - names.Count} more" : string.Empty;
            return $"\nSkipped {skippedSheets.Count} sheet(s) from another connection: {string.Join(", ", names)}{extra}.";
        }

        /// <summary>
        /// Totals all queued diffs, then writes one line per sheet with a breakdown by operation
        /// code. For example, a sheet with two inserts and one delete reads "  * Sheet1: 3
        /// change(s) (2 insert, 1 delete)".
        /// </summary>
        private static string BuildCommitAllConfirmationMessage(IReadOnlyCollection<PendingSheetCommit> pendingCommits)
        {
            System.Text.StringBuilder message = new System.Text.StringBuilder();
            int totalChanges = pendingCommits?.Sum(p => p.Diff?.Count ?? 0) ?? 0;
            message.AppendLine($"Commit All Sheets is about to commit {totalChanges} change(s) across {pendingCommits?.Count ?? 0} sheet(s):");

            foreach (PendingSheetCommit pending in pendingCommits ?? Array.Empty<PendingSheetCommit>())
            {
                List<DiffEngine.ChangeRow> diff = pending.Diff ?? new List<DiffEngine.ChangeRow>();
                // Only the codes "I", "U" and "D" are broken out, and a sheet with none of them
                // shows no parenthesised part.
                int inserts = diff.Count(d => d.Operation == "I");
                int updates = diff.Count(d => d.Operation == "U");
                int deletes = diff.Count(d => d.Operation == "D");

                message.Append($"  * {pending.SheetName}: {diff.Count} change(s)");

                List<string> details = new List<string>();
                if (inserts > 0)
                    details.Add($"{inserts} insert");
                if (updates > 0)
                    details.Add($"{updates} update");
                if (deletes > 0)
                    details.Add($"{deletes} delete");

                if (details.Count > 0)
                    message.Append(" (" + string.Join(", ", details) + ")");

                message.AppendLine();
            }

            message.AppendLine();
            message.AppendLine("All sheet changes were checked before this prompt. If you cancel now, nothing will be committed.");
            message.AppendLine("If you continue, sheets are committed one after another. Fabric/SQL cannot roll this whole multi-sheet action back automatically, so if a later sheet fails, earlier successful sheets remain committed.");
            message.AppendLine();
            message.Append("Do you want to continue?");
            return message.ToString();
        }

        // -------------------------------------------------------------------------
        // HasPendingChanges
        // -------------------------------------------------------------------------

        public bool HasPendingChanges()
        {
            // A failure while reading ActiveSheet returns false. An active sheet that is not a
            // Worksheet becomes null and also returns false.
            try { return HasPendingChanges(_app.ActiveSheet as Worksheet); }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when the table's structure no longer matches the snapshot. It returns false
        /// when there is no context, no table, no data rows, or when any exception occurs.
        /// Otherwise it reports whether the extract-and-diff finds any change.
        /// </summary>
        public bool HasPendingChanges(Worksheet? activeSheet)
        {
            try
            {
                if (activeSheet == null) return false;

                string sheetName = activeSheet.Name;
                if (!TryGetSheetContext(activeSheet, out var ctx))
                    return false;

                ListObject? lo = null;
                try { lo = activeSheet.ListObjects["wbcList"]; }
                catch { return false; }

                if (lo == null)
                    return false;

                if (!TryValidateWorksheetStructure(sheetName, lo, ctx.Snapshot, out _))
                    return true;

                // A table with no data body reports false without running the diff.
                if (lo.DataBodyRange == null)
                    return false;

                // Unlike the commit path, which preloads the lookup cache, this fills the table's
                // hidden FK columns using ctx.FkMaps before extraction.
                PopulateHiddenFkColumns(lo, ctx.FkMaps);
                var current = ExtractFromListObject(lo, ctx.Entity, ctx.FkMaps, ctx.Snapshot);
                var diff    = DiffEngine.Compute(ctx.Snapshot, current, ctx.Columns, ctx.FkMaps, ctx.Entity);
                return diff.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null, meaning no violation, for a missing entity or an empty diff. Otherwise
        /// OperationPolicy decides from the diff.
        /// </summary>
        private string? CheckOperationPolicy(EntityInfo entity, List<DiffEngine.ChangeRow> diff)
        {
            if (entity == null || diff == null || diff.Count == 0)
                return null;

            // Table settings are looked up by server, database, schema and table. A missing add-in
            // config passes null on to Evaluate.
            var tableConfig = ThisAddIn.Config?.GetTableConfig(
                _state.SqlServer,
                _state.Database,
                entity.SchemaName,
                entity.TableName);

            return OperationPolicy.Evaluate(diff, tableConfig, OperationPolicy.DescribeEntity(entity));
        }

        /// <summary>
        /// Works from the extracted rows instead of a diff: rows with a blank key count as inserts,
        /// and keyed rows marked for delete count as deletes. For example, three new rows (one
        /// marked for delete) plus two keyed rows marked for delete give 2 inserts and 2 deletes.
        /// </summary>
        private string? CheckOperationPolicyOnSheet(EntityInfo entity, DataTable? current)
        {
            if (entity == null || current == null) return null;

            var cfg = ThisAddIn.Config?.GetTableConfig(
                _state.SqlServer, _state.Database, entity.SchemaName, entity.TableName);
            // No policy check is needed without a config, or when both inserts and deletes are
            // allowed. Without a __RowKey column, new rows cannot be told from existing ones.
            if (cfg == null || (cfg.AllowInsert && cfg.AllowDelete)) return null;
            if (!current.Columns.Contains("__RowKey")) return null;

            int inserts = 0, deletes = 0;
            foreach (DataRow r in current.Rows)
            {
                // A new row that is also marked for delete cancels out and is counted in neither
                // total.
                bool brandNew = string.IsNullOrWhiteSpace(Convert.ToString(r["__RowKey"] ?? string.Empty));
                bool del = IsMarkedForDelete(r);
                if (brandNew && del) continue; // net nothing
                if (brandNew) inserts++;
                else if (del)  deletes++;
            }

            return OperationPolicy.EvaluateCounts(
                inserts, deletes, cfg, OperationPolicy.DescribeEntity(entity));
        }

        /// <summary>
        /// Defaults to allowing deletes when the entity, the add-in config or the table config is
        /// missing.
        /// </summary>
        private bool TableAllowsDelete(EntityInfo entity)
        {
            if (entity == null) return true;
            var cfg = ThisAddIn.Config?.GetTableConfig(
                _state.SqlServer, _state.Database, entity.SchemaName, entity.TableName);
            return cfg?.AllowDelete ?? true;
        }
    }
}
