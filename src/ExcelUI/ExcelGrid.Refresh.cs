/*
 * Loads the picked database table into an Excel worksheet and ties the rendered sheet to the data
 * it came from. RefreshAsync runs one refresh at a time under _refreshLock: it runs the first-time
 * primary key review, loads column metadata and lookup maps, asks for a filter above 50,000 rows,
 * loads the data, drops lookups that fail validation, renders, and stores a SheetContext holding a
 * snapshot taken back from Excel. Other helpers compare the Excel table's headers with that
 * snapshot and write a report of renamed, missing, extra or moved columns. Sheet activation and
 * connection changes reset the shared _state.CurrentEntity, and dialogs go through the ribbon's
 * UI-thread helper, or run inline when there is no ribbon.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ElroRia.Models;
using ElroRia.Services;
using System.Windows;
using ElroRia.UI;
using System.Threading.Tasks;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        /// <summary>
        /// Builds a key signature for a row when any key column that is blank now was also blank in
        /// the loaded row key. Columns are walked in primaryKey.Columns order. A current value that
        /// is not blank is used as it is and is not compared with the loaded key. A blank one is
        /// accepted only if the parsed key has that column with a blank value. Example: columns A,B
        /// with row A="5" and B blank, loaded key A=5,B="": the signature is the JSON list
        /// [{"Key":"A","Value":"5"},{"Key":"B","Value":""}] and the display is "A=5, B=". Returns
        /// false with both outputs null when the key cannot be parsed or a blank column was not
        /// blank when loaded.
        /// </summary>
        private static bool TryBuildLoadedBlankKeySignature(
            DataRow row,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, string> keySources,
            string rowKey,
            out string signature,
            out string display)
        {
            signature = null;
            display = null;

            var keyParts = primaryKey.ParseRowKey(rowKey);
            if (keyParts == null)
                return false;

            var ordered = new List<KeyValuePair<string, string>>();
            var parts = new List<string>();
            foreach (var column in primaryKey.Columns)
            {
                var sourceColumn = PrimaryKeyValueSource.ColumnFor(row.Table, column, keySources);
                // A key column whose source column is absent from the table reads as null, so it
                // takes the blank-value path below.
                var currentValue = row.Table.Columns.Contains(sourceColumn)
                    ? NormalizePrimaryKeyValue(row[sourceColumn])
                    : null;
                if (string.IsNullOrWhiteSpace(currentValue))
                {
                    if (!keyParts.TryGetValue(column, out var loadedValue) || !string.IsNullOrWhiteSpace(loadedValue))
                        return false;
                    currentValue = loadedValue;
                }

                ordered.Add(new KeyValuePair<string, string>(column, currentValue));
                parts.Add(column + "=" + currentValue);
            }

            signature = Newtonsoft.Json.JsonConvert.SerializeObject(ordered);
            display = string.Join(", ", parts);
            return true;
        }

        /// <summary>
        /// Returns true with validation left null when there is nothing to compare or when the
        /// headers match the snapshot's columns by name and position, ignoring case. Otherwise it
        /// returns false with a short Summary and a Details message listing suspected renames,
        /// missing columns, unexpected columns and moved columns.
        /// </summary>
        private bool TryValidateWorksheetStructure(
            string sheetName,
            Excel.ListObject lo,
            DataTable snapshot,
            out WorksheetStructureValidationResult validation)
        {
            validation = null;
            if (lo == null || snapshot == null || snapshot.Columns.Count == 0)
                return true;

            var expectedHeaders = snapshot.Columns
                .Cast<DataColumn>()
                .Select(column => column.ColumnName)
                .ToList();

            var actualHeaders = new List<string>();
            foreach (Excel.ListColumn listColumn in lo.ListColumns)
                actualHeaders.Add(listColumn.Name);

            var expectedSet = new HashSet<string>(expectedHeaders, StringComparer.OrdinalIgnoreCase);
            var actualSet = new HashSet<string>(actualHeaders, StringComparer.OrdinalIgnoreCase);
            // Distinct with the same case-insensitive comparer lists a header once even if it
            // repeats.
            var missingHeaders = expectedHeaders
                .Where(header => !actualSet.Contains(header))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var unexpectedHeaders = actualHeaders
                .Where(header => !expectedSet.Contains(header))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var outOfPositionHeaders = new List<KeyValuePair<string, string>>();
            // Positions are compared only when both sides hold the same names. That way an
            // inserted or dropped column is reported as unexpected or missing, and every later
            // column is not also listed as moved. Example: expected [Id, Name, Qty] and actual
            // [Id, Qty, Name] give the pairs (Name, Qty) and (Qty, Name).
            if (missingHeaders.Count == 0 && unexpectedHeaders.Count == 0)
            {
                // Comparison stops at the shorter list, so headers beyond the other list's length
                // are not checked here.
                var compareCount = Math.Min(expectedHeaders.Count, actualHeaders.Count);
                for (var i = 0; i < compareCount; i++)
                {
                    if (!string.Equals(expectedHeaders[i], actualHeaders[i], StringComparison.OrdinalIgnoreCase))
                        outOfPositionHeaders.Add(new KeyValuePair<string, string>(expectedHeaders[i], actualHeaders[i]));
                }
            }

            if (missingHeaders.Count == 0 && unexpectedHeaders.Count == 0 && outOfPositionHeaders.Count == 0)
                return true;

            // Mutable copies, because DetectSuspectedRenamedColumns removes each pair it matches.
            // The missing and unexpected sections then list only the names that were left
            // unpaired.
            var missingHeaderSet = new HashSet<string>(missingHeaders, StringComparer.OrdinalIgnoreCase);
            var unexpectedHeaderSet = new HashSet<string>(unexpectedHeaders, StringComparer.OrdinalIgnoreCase);
            var suspectedRenames = DetectSuspectedRenamedColumns(
                expectedHeaders,
                actualHeaders,
                missingHeaderSet,
                unexpectedHeaderSet);

            var builder = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(sheetName))
                builder.AppendLine($"ElroRia detected manual column structure changes on sheet '{sheetName}'.");
            else
                builder.AppendLine("ElroRia detected manual column structure changes on this sheet.");
            builder.AppendLine("Changing, adding, removing, renaming, or moving columns directly in Excel is not supported.");
            builder.AppendLine("Change the table structure in SQL and then refresh the sheet.");
            builder.AppendLine();

            // Sections are written in a fixed order: renames, missing, unexpected, moved. Empty
            // sections are left out.
            AppendRenameSection(builder, suspectedRenames);
            AppendColumnSection(builder, "Missing expected columns:", missingHeaderSet);
            AppendColumnSection(builder, "Unexpected columns in the Excel table:", unexpectedHeaderSet);
            AppendOutOfPositionSection(builder, outOfPositionHeaders);
            builder.AppendLine("Refresh the sheet to restore the original layout.");

            validation = new WorksheetStructureValidationResult
            {
                Summary = "Column structure changed. Refresh the sheet to restore the original layout.",
                Details = builder.ToString().TrimEnd()
            };

            return false;
        }

        /// <summary>
        /// Treats the expected and actual headers at the same index as a rename only when the
        /// expected name is missing and the actual name is unexpected. Example: expected [Id, Name,
        /// Qty] and actual [Id, FullName, Qty] give Name -&gt; FullName, and both names leave the
        /// sets. For expected [Id, Name] and actual [Id, Extra, Name], Name is not missing, so no
        /// rename is reported and Extra stays unexpected. Both sets passed in are changed by this
        /// method.
        /// </summary>
        private static List<KeyValuePair<string, string>> DetectSuspectedRenamedColumns(
            IReadOnlyList<string> expectedHeaders,
            IReadOnlyList<string> actualHeaders,
            HashSet<string> missingHeaders,
            HashSet<string> unexpectedHeaders)
        {
            var renamed = new List<KeyValuePair<string, string>>();
            var compareCount = Math.Min(expectedHeaders.Count, actualHeaders.Count);

            for (var i = 0; i < compareCount; i++)
            {
                var expected = expectedHeaders[i];
                var actual = actualHeaders[i];
                if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!missingHeaders.Contains(expected) || !unexpectedHeaders.Contains(actual))
                    continue;

                renamed.Add(new KeyValuePair<string, string>(expected, actual));
                missingHeaders.Remove(expected);
                unexpectedHeaders.Remove(actual);
            }

            return renamed;
        }

        /// <summary>
        /// Writes a titled "old -&gt; new" list followed by a blank line, or nothing when there are
        /// no renames or the input is null.
        /// </summary>
        private static void AppendRenameSection(StringBuilder builder, IEnumerable<KeyValuePair<string, string>> suspectedRenames)
        {
            var renameList = (suspectedRenames ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            if (renameList.Count == 0)
                return;

            builder.AppendLine("Suspected renamed columns:");
            foreach (var rename in renameList)
                builder.AppendLine($" - {rename.Key} -> {rename.Value}");
            builder.AppendLine();
        }

        /// <summary>
        /// Writes a titled list of the column names after dropping blank names and case-insensitive
        /// duplicates. An empty result writes nothing.
        /// </summary>
        private static void AppendColumnSection(StringBuilder builder, string title, IEnumerable<string> columns)
        {
            var distinct = (columns ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (distinct.Count == 0)
                return;

            builder.AppendLine(title);
            foreach (var column in distinct)
                builder.AppendLine($" - {column}");
            builder.AppendLine();
        }

        /// <summary>
        /// Writes one "expected X, found Y" line for each index that does not match, or nothing
        /// when there are none.
        /// </summary>
        private static void AppendOutOfPositionSection(StringBuilder builder, IEnumerable<KeyValuePair<string, string>> outOfPositionHeaders)
        {
            var mismatches = (outOfPositionHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            if (mismatches.Count == 0)
                return;

            builder.AppendLine("Columns are in different positions than expected:");
            foreach (var mismatch in mismatches)
                builder.AppendLine($" - expected {mismatch.Key}, found {mismatch.Value}");
            builder.AppendLine();
        }

        /// <summary>
        /// Returns true at once when there is no entity, or when the row count under the current
        /// sheet filter is 50,000 or less. Otherwise it shows the large-dataset dialog. It returns
        /// false when the dialog is declined or cannot be shown. When the dialog is accepted, the
        /// chosen filter is combined into ActiveSheetFilter. Cancellation is rethrown. A failed
        /// count is logged and leads to the dialog with no starting count.
        /// </summary>
        private async Task<bool> EnsureDatasetSizeAcceptableAsync(CancellationToken ct)
        {
            var entity = EntityForLoad(_state?.CurrentEntity);
            if (entity == null)
                return true;

            var existingFilter = ActiveSheetFilter;
            long? rowCount = null;
            var countStopwatch = Stopwatch.StartNew();

            try
            {
                _log.Status("Checking dataset size...");
                rowCount = await _svc.GetRowCountAsync(entity, existingFilter, ct).ConfigureAwait(false);
                _log.Status($"Dataset contains {rowCount:N0} rows");

                // A null count compares false here, so it also falls through to the dialog.
                if (rowCount <= 50000)
                    return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Status($"Could not determine dataset size ({ex.Message}). Asking for a filter before loading.");
            }

            // Pre-computed here because the dialog's filter-testing delegate runs off the UI thread
            // and must not touch ThisAddIn state.
            var dialect = ServerTypes.DialectFor(_state.ServerType);
            var columns = _cols;
            var schemaName = entity.SchemaName;
            var tableName = entity.TableName;
            long? initialCount = rowCount;

            string chosenFilter = null;
            var proceed = false;

            // proceed and chosenFilter are set inside the UI-thread callback and read after the
            // await. With no ribbon the expression becomes a completed task, proceed stays false,
            // and the load is refused.
            await (Ribbon.Current?.InvokeOnUiThreadAsync(() =>
            {
                var dialog = new LargeDatasetFilterDialog(
                    columns,
                    schemaName,
                    tableName,
                    initialCount,
                    50000,
                    dialect,
                    async (whereClause, filterCt) =>
                    {
                        // Each filter the user tests is counted together with the sheet's existing
                        // filter, so the number shown matches what would load.
                        var predicate = string.IsNullOrWhiteSpace(existingFilter)
                            ? whereClause
                            : "(" + existingFilter + ") AND (" + whereClause + ")";
                        return await _svc.GetRowCountAsync(entity, predicate, filterCt).ConfigureAwait(false);
                    });

                var dialogResult = WpfDialogHost.ShowDialog(dialog, ExcelWindow.GetOwner(_app));
                if (dialogResult == true)
                {
                    proceed = true;
                    chosenFilter = dialog.FilterWhereClause;
                    if (dialog.LoadAnyway)
                        _log.Status("User chose to load the table without meeting the row limit.");
                }
            }) ?? Task.CompletedTask).ConfigureAwait(false);

            if (!proceed)
                return false;

            // Example: existing "Region='N'" and chosen "Qty > 10" store "(Region='N') AND (Qty >
            // 10)". An accepted dialog with a blank filter leaves ActiveSheetFilter as it was.
            if (!string.IsNullOrWhiteSpace(chosenFilter))
            {
                ActiveSheetFilter = string.IsNullOrWhiteSpace(existingFilter)
                    ? chosenFilter
                    : "(" + existingFilter + ") AND (" + chosenFilter + ")";
                _log.Status("Applied large-dataset filter before loading.");
            }

            return true;
        }
        /// <summary>
        /// Full reload of the current entity into its sheet. The steps depend on their order. The
        /// review may set the entity's key columns before metadata is read. Lookups are checked
        /// against the loaded data before rendering. Hidden FK ID columns are filled after
        /// rendering. The snapshot is then read back from the Excel table, so it reflects those
        /// columns. Throws when no entity is picked, and rethrows any failure after logging it.
        /// </summary>
        public async Task RefreshAsync(CancellationToken ct = default)
        {
            EnsureEntityPicked();
            var refreshStopwatch = Stopwatch.StartNew();
            // Acquired after EnsureEntityPicked and outside the try, so a failed pick or a
            // cancelled wait never reaches the Release in finally.
            await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var skippedLookupCount = 0;
                var truncatedLookups = new List<string>();

                // Must come before the review, which reads the stored table configuration for this
                // server and database.
                await ThisAddIn.Config.EnsureLoadedAsync(_state.SqlServer, _state.Database).ConfigureAwait(false);

                if (!await EnsureInitialTableReviewAsync(ct).ConfigureAwait(false))
                {
                    _log.Status("Table load cancelled before first-time review was completed.");
                    return;
                }

                _log.Status("Loading entity metadata...");
                _cols = await _svc.GetEntityColumnsAsync(_state.CurrentEntity, ct);

                _log.Status("Loading lookup configurations...");
                _fkMaps = await _svc.GetLookupsAsync(_state.CurrentEntity.EntityId, ct);
                LookupKeyNormalizer.ApplyKeyKinds(_fkMaps, _cols);
                // Emptied before this refresh's GetAsync calls below, which fill it again for each
                // lookup.
                _lookups.Clear();

                _log.Status($"Found {_fkMaps?.Count ?? 0} lookup configuration(s)");
                if (_fkMaps != null && _fkMaps.Any())
                {
                    foreach (var fk in _fkMaps)
                        _log.Status($"Lookup: {fk.ColumnName} → {fk.TargetTable}.{fk.DisplayExpression}");
                }

                // Comes after the metadata load because the filter dialog is given _cols.
                if (!await EnsureDatasetSizeAcceptableAsync(ct).ConfigureAwait(false))
                {
                    _log.Status("Table load cancelled at the large-dataset filter prompt.");
                    return;
                }

                _log.Status("Loading entity data...");
                var data = await _svc.LoadEntityAsync(EntityForLoad(_state.CurrentEntity), _cols, ActiveSheetFilter, ct);

                // Lookups that fail validation are removed from _fkMaps, so the builder, binder,
                // renderer and hidden-column step never see them. Truncation is recorded before
                // validation, so a lookup can be reported as truncated and also counted as
                // skipped.
                if (_fkMaps != null && _fkMaps.Count > 0)
                {
                    _log.Status($"Pre-loading {_fkMaps.Count} lookup table(s)...");
                    var validFkMaps = new List<LookupMap>();
                    var skippedLookupMessages = new List<string>();

                    foreach (var fk in _fkMaps)
                    {
                        var lookupData = await _lookups.GetAsync(fk);
                        if (LookupCache.IsTruncated(lookupData))
                            truncatedLookups.Add(fk.ColumnName);

                        var validation = LookupMapValidator.Validate(fk, _cols, data, lookupData);
                        if (validation.IsValid)
                        {
                            validFkMaps.Add(fk);
                            continue;
                        }

                        skippedLookupMessages.Add(BuildInvalidLookupMessage(fk, validation));
                    }

                    _fkMaps = validFkMaps;
                    skippedLookupCount = skippedLookupMessages.Count;
                    ReportSkippedLookups(skippedLookupMessages);
                }

                _log.Status($"Building view model from {data.Rows.Count} rows...");
                var vm = new GridViewModelBuilder(_state.CurrentEntity, _cols, _fkMaps, _lookups).Build(data);

                _log.Status($"Rendering {vm.Rows.Count} rows to Excel...");
                var binder = new LookupDvBinder(_app, _lookups, _fkMaps);
                var renderer = new SheetRenderer(_app, binder, _cols, _fkMaps);
                renderer.Render(SheetName, vm);

                _log.Status("Populating hidden FK ID columns...");
                var ws2 = EnsureSheet(SheetName);

                Excel.ListObject lo = null;
                // Up to three attempts, each followed on failure by a 200 ms sleep, so about 600
                // ms in all before giving up. Reading ListColumns.Count makes the COM call that
                // shows whether the table can be used yet.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        lo = (Excel.ListObject)ws2.ListObjects["wbcList"];
                        _ = lo.ListColumns.Count;
                        break;
                    }
                    catch (COMException)
                    {
                        lo = null;
                        Thread.Sleep(200);
                    }
                }

                if (lo == null)
                    throw new InvalidOperationException("Could not access the Excel table after rendering. Please try refreshing again.");

                PopulateHiddenFkColumns(lo, _fkMaps);

                _log.Status("Taking snapshot from Excel...");
                // Taken from the rendered Excel table, not from data, so it matches the cells
                // exactly as the user sees them after rendering.
                _snapshot = ExtractFromListObject(lo, _state.CurrentEntity, _fkMaps, null);

                var sheetName = ws2.Name;
                // SnapshotIndex is built from the same snapshot, and the two must stay in step
                // whenever the context is replaced.
                SetSheetContext(ws2, new SheetContext
                {
                    Entity         = _state.CurrentEntity,
                    Snapshot       = _snapshot,
                    SnapshotIndex  = IndexByRowKey(_snapshot),
                    Columns        = _cols,
                    FkMaps         = _fkMaps,
                    // Record exactly which database this data was read from, so later
                    // writes can detect a connection change and refuse to misfire.
                    SourceServer     = _state?.SqlServer,
                    SourceDatabase   = _state?.Database,
                    SourceServerType = _state?.ServerType
                });

                // Wired after the context is stored, so the handler can find the context from its
                // first event.
                WireUpChangeHandler(ws2, sheetName);

                // Events are turned back on so the change handler can fire. Any failure here is
                // ignored and the refresh still succeeds.
                try
                {
                    if (!_app.EnableEvents)
                    {
                        _app.EnableEvents = true;
                    }
                }
                catch
                {
                    // Best-effort only. Some Excel host states can reject this.
                }

                Ribbon.ActivateElroRiaTabIfAvailable();

                // Only after every step above has succeeded, so the row count
                // stays unset when a refresh fails before any data is rendered.
                LastRowCount = vm.Rows.Count;

                // The counts come from this refresh: rendered rows, lookups skipped by validation,
                // and lookups whose data was truncated.
                _log.Status(BuildRefreshSuccessMessage(LastRowCount, skippedLookupCount, truncatedLookups));
            }
            catch (Exception ex)
            {
                _log.Status($"RefreshAsync failed: {ex.Message}");
                throw;
            }
            finally
            {
                _refreshLock.Release();
            }
        }
        /// <summary>
        /// Makes sure the entity has a confirmed primary key before its first load. When a saved
        /// configuration exists, is marked reviewed and has a key, its key, business key, row
        /// version, order and filter are copied onto the entity and true is returned. Otherwise the
        /// user is asked to review the table, then picks key columns until the server accepts them.
        /// The merged configuration is saved and copied back. Returns false when there is no entity
        /// or the user cancels any prompt.
        /// </summary>
        private async Task<bool> EnsureInitialTableReviewAsync(CancellationToken ct)
        {
            var entity = _state?.CurrentEntity;
            if (entity == null)
                return false;

            var configService = ThisAddIn.Config;
            var hasConfig = configService.HasTableConfig(_state.SqlServer, _state.Database, entity.SchemaName, entity.TableName);
            // A missing configuration is replaced by a default one, so the merge below can read it
            // without null checks.
            var existingConfig = configService.GetTableConfig(_state.SqlServer, _state.Database, entity.SchemaName, entity.TableName);
            if (existingConfig == null)
            {
                existingConfig = new TableConfiguration
                {
                    Schema = entity.SchemaName,
                    TableName = entity.TableName,
                    DisplayName = entity.DisplayName ?? entity.TableName
                };
            }

            if (hasConfig &&
                existingConfig.InitialReviewCompleted &&
                !string.IsNullOrWhiteSpace(existingConfig.PrimaryKeyColumn))
            {
                entity.PrimaryKeyColumn = existingConfig.PrimaryKeyColumn ?? entity.PrimaryKeyColumn;
                entity.BusinessKeyColumn = existingConfig.BusinessKeyColumn;
                entity.RowVersionColumn = existingConfig.RowVersionColumn;
                // The entity was listed before any Configure Table save; the load must use the
                // default filter and order saved since.
                entity.DefaultOrderBy = existingConfig.DefaultOrderBy;
                entity.FilterPredicate = existingConfig.FilterPredicate;
                return true;
            }

            var shouldReview = await InvokeOnUiThreadAsync(() =>
                ConfirmationDialogWindow.Show(
                    ExcelWindow.GetOwner(_app),
                    "Review Primary Key Columns",
                    $"'{entity.SchemaName}.{entity.TableName}' has not been reviewed for ElroRia yet.\n\nDetected values are only suggestions.\n\nPlease confirm the primary key column(s) before first use.",
                    "Review Now",
                    "Cancel"));

            if (!shouldReview)
                return false;

            var detection = await _svc.DetectTableSetupAsync(entity, ct);
            var columns = await _svc.GetEntityColumnsAsync(entity, ct);
            var allColumns = columns.Select(c => c.ColumnName).ToList();

            // Prefer the admin's saved primary key as the dialog's starting selection over a
            // fresh detection result.
            var currentPrimaryKeys = string.IsNullOrWhiteSpace(existingConfig.PrimaryKeyColumn)
                ? detection.PrimaryKey.ToConfigString()
                : existingConfig.PrimaryKeyColumn;

            // Repeats until the server accepts a selection or the user cancels. After a rejection
            // the dialog opens again with the rejected columns preselected and shows the server's
            // message.
            while (true)
            {
                List<string> selectedColumns = null;
                // selectedColumns is an out argument filled inside the UI-thread callback and read
                // once the await finishes.
                var selectionResult = await InvokeOnUiThreadAsync(() =>
                    PrimaryKeySelectionWindow.Show(
                        ExcelWindow.GetOwner(_app),
                        allColumns,
                        currentPrimaryKeys,
                        out selectedColumns));

                if (!selectionResult)
                    return false;

                var selectedPrimaryKey = PrimaryKeyDefinition.FromColumns(selectedColumns).ToConfigString();
                var validation = await _svc.ValidatePrimaryKeyCandidateAsync(entity, selectedColumns, ct);
                if (validation.IsValid)
                {
                    // The accepted key is set on the entity at once. It is set again below from
                    // the saved configuration, which holds the same value.
                    entity.PrimaryKeyColumn = selectedPrimaryKey;
                    break;
                }

                currentPrimaryKeys = selectedPrimaryKey;
                await InvokeOnUiThreadAsync(() =>
                    ConfirmationDialogWindow.ShowMessage(
                        ExcelWindow.GetOwner(_app),
                        "Invalid Primary Key Columns",
                        validation.Message,
                        "OK"));
            }

            // Saved values win over fresh detection in each ?? pair. Enabled and
            // InitialReviewCompleted are forced true, so the next refresh takes the fast path.
            // Null collections become empty ones.
            var workingConfig = new TableConfiguration
            {
                Schema = entity.SchemaName,
                TableName = entity.TableName,
                DisplayName = existingConfig.DisplayName ?? entity.DisplayName ?? entity.TableName,
                Enabled = true,
                InitialReviewCompleted = true,
                PrimaryKeyColumn = entity.PrimaryKeyColumn,
                BusinessKeyColumn = existingConfig.BusinessKeyColumn ?? detection.BusinessKeyColumn,
                RowVersionColumn = existingConfig.RowVersionColumn ?? detection.RowVersionColumn,
                CreatedAtColumn = existingConfig.CreatedAtColumn ?? detection.CreatedAtColumn,
                UpdatedAtColumn = existingConfig.UpdatedAtColumn ?? detection.UpdatedAtColumn,
                CreatedByColumn = existingConfig.CreatedByColumn ?? detection.CreatedByColumn,
                UpdatedByColumn = existingConfig.UpdatedByColumn ?? detection.UpdatedByColumn,
                DefaultOrderBy = existingConfig.DefaultOrderBy,
                FilterPredicate = existingConfig.FilterPredicate,
                Columns = existingConfig.Columns ?? new Dictionary<string, ColumnConfiguration>(),
                Lookups = existingConfig.Lookups ?? new Dictionary<string, LookupConfiguration>(),
                ValidationRules = existingConfig.ValidationRules ?? new List<ValidationRule>()
            };

            // Saved before the remaining entity fields are copied. If saving throws, the entity
            // keeps the new key but its business key and row version stay unchanged.
            await configService.SetTableConfigAsync(_state.SqlServer, _state.Database, workingConfig);

            entity.PrimaryKeyColumn = workingConfig.PrimaryKeyColumn;
            entity.BusinessKeyColumn = workingConfig.BusinessKeyColumn;
            entity.RowVersionColumn = workingConfig.RowVersionColumn;
            return true;
        }

        /// <summary>
        /// Runs the action on the UI thread through the ribbon, or runs it at once when there is no
        /// ribbon.
        /// </summary>
        private static Task InvokeOnUiThreadAsync(Action action)
        {
            return Ribbon.Current?.InvokeOnUiThreadAsync(action) ?? InvokeInlineAsync(action);
        }

        private static Task<T> InvokeOnUiThreadAsync<T>(Func<T> func)
        {
            return Ribbon.Current?.InvokeOnUiThreadAsync<T>(func) ?? InvokeInlineAsync(func);
        }

        /// <summary>
        /// Wraps the call's outcome in a task, so a thrown exception surfaces when the task is
        /// awaited, just as on the ribbon path.
        /// </summary>
        private static Task InvokeInlineAsync(Action action)
        {
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        private static Task<T> InvokeInlineAsync<T>(Func<T> func)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        /// <summary>
        /// Example: a map for CustomerId pointing at sales.Customer with no target key column gives
        /// "Skipping lookup 'CustomerId' -&gt; 'sales.Customer.Id': " followed by the validator's
        /// reason, or by a default reason when none is given.
        /// </summary>
        private static string BuildInvalidLookupMessage(LookupMap map, LookupMapValidator.ValidationResult validation)
        {
            var targetKeyColumn = !string.IsNullOrWhiteSpace(map?.TargetKeyColumnName)
                ? map.TargetKeyColumnName
                : "Id";
            var reason = validation?.Reason ?? "The lookup configuration is invalid.";

            return $"Skipping lookup '{map?.ColumnName}' -> '{map?.TargetSchema}.{map?.TargetTable}.{targetKeyColumn}': {reason}";
        }

        private void ReportSkippedLookups(IEnumerable<string> messages)
        {
            var skipped = (messages ?? Enumerable.Empty<string>())
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .ToList();

            if (skipped.Count == 0)
                return;
        }

        /// <summary>
        /// Example: 120 rows, 1 skipped lookup and a truncated Customer dropdown give "Successfully
        /// loaded Orders (120 rows). 1 lookup was skipped; open Configure Table to fix or remove
        /// it. The dropdown for Customer holds only the first {MaxRows} values; add a lookup filter
        /// in Configure Table." The closing period is added only when a clause was appended,
        /// because the base text has none.
        /// </summary>
        private string BuildRefreshSuccessMessage(int rowCount, int skippedLookupCount, IReadOnlyCollection<string> truncatedLookups = null)
        {
            var message = $"Successfully loaded {_state.CurrentEntity.DisplayName} ({rowCount} rows)";
            if (skippedLookupCount > 0)
            {
                var lookupWord = skippedLookupCount == 1 ? "lookup was" : "lookups were";
                message += $". {skippedLookupCount} {lookupWord} skipped; open Configure Table to fix or remove {(skippedLookupCount == 1 ? "it" : "them")}";
            }

            // A truncated dropdown means a user who picks a value below the cutoff will have it
            // rejected, so this warning is as important as a skipped lookup.
            if (truncatedLookups != null && truncatedLookups.Count > 0)
            {
                // The row cap is formatted with the invariant culture so the separator does not
                // change with locale.
                message += $". The dropdown for {string.Join(", ", truncatedLookups)} holds only the first {LookupCache.MaxRows.ToString("N0", CultureInfo.InvariantCulture)} values; add a lookup filter in Configure Table";
            }

            return message + (skippedLookupCount > 0 || (truncatedLookups != null && truncatedLookups.Count > 0) ? "." : "");
        }
        /// <summary>
        /// Replaces each lookup column's stored IDs in the table with display text and keeps the
        /// raw ID in the lookup's hidden column. Lookups are handled one by one. A missing column,
        /// empty lookup data or an exception is logged, and that lookup is skipped without stopping
        /// the others. IDs with no display match keep their raw value and are logged.
        /// </summary>
        private async Task ApplyLookupConversionsAsync(DataTable vm, List<LookupMap> fkMaps, CancellationToken ct = default)
        {
            if (fkMaps == null || fkMaps.Count == 0)
            {
                _log?.Status("No lookups configured for this table.");
                return;
            }

            _log?.Status($"Applying lookups: {fkMaps.Count} lookups found");

            foreach (var fkMap in fkMaps)
            {
                try
                {
                    _log?.Status($"Applying lookup for column: {fkMap.ColumnName} (display: {fkMap.DisplayExpression})");

                    if (!vm.Columns.Contains(fkMap.ColumnName))
                    {
                        _log?.Status($"  Warning: Column {fkMap.ColumnName} not found in view model");
                        continue;
                    }

                    // Add hidden ID column
                    var hiddenColName = fkMap.HiddenIdColumnName;
                    // The hidden column is added before the lookup data is checked, so it exists
                    // even when the data is empty. In that case its values are left unset.
                    if (!vm.Columns.Contains(hiddenColName))
                    {
                        vm.Columns.Add(hiddenColName, typeof(string));
                    }

                    // Get lookup data
                    var lookupData = await _lookups.GetAsync(fkMap);
                    if (lookupData == null || lookupData.Rows.Count == 0)
                    {
                        _log?.Status($"  Warning: No lookup data found for {fkMap.TargetSchema}.{fkMap.TargetTable}");
                        continue;
                    }

                    _log?.Status($"  Found {lookupData.Rows.Count} lookup values");

                    // Build id-to-display mapping
                    var idToDisplay = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataRow lookupRow in lookupData.Rows)
                    {
                        var id = Convert.ToString(lookupRow["Id"]);
                        var display = Convert.ToString(lookupRow["DisplayValue"]);
                        if (!string.IsNullOrEmpty(id))
                        {
                            idToDisplay[id] = display ?? id;
                        }
                    }

                    // Convert values in the view model
                    int convertedCount = 0;
                    foreach (DataRow viewRow in vm.Rows)
                    {
                        // DBNull converts to an empty string here, so null cells take the blank
                        // path and get an empty hidden ID.
                        var currentVal = Convert.ToString(viewRow[fkMap.ColumnName] ?? "");
                        if (string.IsNullOrEmpty(currentVal))
                        {
                            viewRow[hiddenColName] = "";
                            continue;
                        }

                        // Store the ID in hidden column
                        viewRow[hiddenColName] = currentVal;

                        // Convert to display value
                        if (idToDisplay.TryGetValue(currentVal, out var displayValue))
                        {
                            viewRow[fkMap.ColumnName] = displayValue ?? currentVal;
                            convertedCount++;
                        }
                        else
                        {
                            _log?.Status($"  Warning: No display value found for FK value: {currentVal}");
                        }
                    }

                    _log?.Status($"  Converted {convertedCount} / {vm.Rows.Count} rows");
                }
                catch (Exception ex)
                {
                    _log?.Status($"  Error applying lookup for {fkMap.ColumnName}: {ex.Message}");
                }
            }
        }

        private void EnsureEntityPicked()
        {
            // Guard used by the public entry points in this file, which all need a selected
            // entity.
            if (_state.CurrentEntity == null) throw new InvalidOperationException("Pick a table first.");
        }

        public void ActivateCurrentEntitySheet()
        {
            EnsureEntityPicked();
            EnsureSheet(SheetName).Activate();
        }

        /// <summary>
        /// Keeps _state.CurrentEntity in step with the sheet the user is viewing. It is taken from
        /// that sheet's stored context, if there is one.
        /// </summary>
        public void OnSheetActivated(Excel.Worksheet ws)
        {
            if (TryGetSheetContext(ws, out var ctx))
            {
                _state.CurrentEntity = ctx.Entity;
            }
            else
            {
                // When there's no context for this sheet, clear the current entity
                // to prevent leakage between sheets
                _state.CurrentEntity = null;
            }
        }

        /// <summary>
        /// Clears the current entity, the per-entity filters and _lookups. Sheet contexts are left
        /// in place here.
        /// </summary>
        public void OnConnectionChanged()
        {
            _state.CurrentEntity = null;
            _entityFilters.Clear();
            _lookups.Clear();
        }

        /// <summary>
        /// Drops the stored context for the named sheet and clears the current entity. A blank name
        /// skips only the removal; the entity is cleared either way.
        /// </summary>
        private void InvalidateSheetContextAfterPartialCommit(string sheetName)
        {
            if (!string.IsNullOrWhiteSpace(sheetName))
                RemoveSheetContext(sheetName);

            _state.CurrentEntity = null;
        }
    }
}
