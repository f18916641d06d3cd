/*
 * Keeps the per-sheet state behind an Excel front end that loads database entities into worksheet
 * tables: extra filters and default-filter switches per entity, and one context per loaded sheet.
 * Contexts and their change hooks share a key made of workbook name and sheet name, and each
 * lookup checks that key against the live sheet's current names, re-keying renamed sheets and
 * dropping ones that can no longer be read. The sheet name for an entity is derived from its table
 * name, moving to a schema-qualified name when another table already owns the base sheet. Reload
 * warnings and pending-change listings are answered from these contexts. Before a commit, primary
 * keys on the sheet are checked for presence and uniqueness using per-row signatures and a
 * comparer chosen from server type and column case sensitivity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElroRia.Models;
using ElroRia.Services;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        private readonly AppState _state;
        private readonly IDataService _svc;
        private readonly Excel.Application _app;
        public int LastRowCount { get; private set; }

        // One context per loaded sheet so several entities can live side by side and be
        // refreshed independently.
        private readonly System.Collections.Generic.Dictionary<string, SheetContext> _sheetContexts =
            new System.Collections.Generic.Dictionary<string, SheetContext>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Extra SQL filter text per entity, keyed by EntityFilterKey so the same table on another
        /// server or database keeps its own filter; SetEntityFilter validates the text before it is
        /// stored.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _entityFilters =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Hooks are stored under the same workbook/sheet key as _sheetContexts, and
        /// ReconcileSheetContexts moves them together with their context when a sheet is renamed.
        /// </summary>
        private readonly SheetChangeHookRegistry _changeHooks = new SheetChangeHookRegistry();

        /// <summary>
        /// Initial and maximum count of 1, so at most one caller can hold this lock at a time.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _refreshLock = new System.Threading.SemaphoreSlim(1, 1);
        private readonly LookupCache _lookups;
        private readonly ILog _log;
        private Excel.AppEvents_SheetChangeEventHandler _appChangeHandler;
        private string _lastHandledChangeToken;

        // For manual refresh — compare what's on the sheet now vs what we loaded
        private System.Data.DataTable _snapshot;
        private System.Collections.Generic.List<EntityColumn> _cols;
        private System.Collections.Generic.List<LookupMap> _fkMaps;
        /// <summary>
        /// Stored inversely: holds the filter keys whose default FilterPredicate is switched off,
        /// so an entity with no entry counts as enabled; unlike the context dictionary, keys
        /// compare case-sensitively.
        /// </summary>
        private System.Collections.Generic.HashSet<string> _defaultFilterDisabled
            = new System.Collections.Generic.HashSet<string>(
                StringComparer.Ordinal);

        public ExcelGrid(AppState state, IDataService svc, Excel.Application app)
        {
            _state = state;
            _svc = svc;
            _app = app;
            _lookups = new LookupCache(_svc);
            // Verbose logging is off when no state is supplied.
            _log = new ExcelStatusLogger(app, state?.VerboseLogging ?? false);
            WireUpApplicationChangeFallback();
        }

        /// <summary>
        /// Works on the state's current entity; with no current entity the getter returns null and
        /// the setter does nothing.
        /// </summary>
        public string ActiveSheetFilter
        {
            get { return GetEntityFilter(_state?.CurrentEntity); }
            set { SetEntityFilter(_state?.CurrentEntity, value); }
        }

        public string GetEntityFilter(EntityInfo entity)
        {
            var key = GetEntityFilterKey(entity);
            string value;
            // Null when no key can be formed (null entity or null state) or no filter has been
            // stored.
            return key != null && _entityFilters.TryGetValue(key, out value) ? value : null;
        }

        public void SetEntityFilter(EntityInfo entity, string filterSql)
        {
            var key = GetEntityFilterKey(entity);
            if (key == null) return;
            // Blank or whitespace text clears the filter instead of storing it.
            if (string.IsNullOrWhiteSpace(filterSql)) _entityFilters.Remove(key);
            else
            {
                FilterBuilder.ValidateAdditionalFilter(filterSql);
                _entityFilters[key] = filterSql;
            }
        }

        public bool DefaultFilterEnabled
        {
            // With no current entity there is no key, so the default filter is reported as
            // enabled.
            get
            {
                var key = GetCurrentEntityFilterKey();
                return key == null || !_defaultFilterDisabled.Contains(key);
            }
            set
            {
                var key = GetCurrentEntityFilterKey();
                // Without a current entity the setting is dropped; adding a key twice has no
                // effect because the set ignores duplicates.
                if (key == null) return;
                if (value) _defaultFilterDisabled.Remove(key);
                else _defaultFilterDisabled.Add(key);
            }
        }

        /// <summary>
        /// True only when the current entity defines a nonblank FilterPredicate, whether or not
        /// that filter is switched on.
        /// </summary>
        public bool CurrentEntityHasDefaultFilter
            => !string.IsNullOrWhiteSpace(_state?.CurrentEntity?.FilterPredicate);

        /// <summary>
        /// Returns the entity unchanged unless it has a predicate and the state's current entity
        /// key is in the disabled set; the disabled check uses the current entity's key, not one
        /// built from the argument.
        /// </summary>
        private EntityInfo EntityForLoad(EntityInfo entity)
        {
            if (entity == null || string.IsNullOrWhiteSpace(entity.FilterPredicate))
                return entity;
            var key = GetCurrentEntityFilterKey();
            if (key == null || !_defaultFilterDisabled.Contains(key))
                return entity;
            // A copy is returned so the shared entity keeps its predicate; only FilterPredicate
            // differs from the source.
            return new EntityInfo
            {
                EntityId = entity.EntityId,
                SchemaName = entity.SchemaName,
                TableName = entity.TableName,
                DisplayName = entity.DisplayName,
                DefaultOrderBy = entity.DefaultOrderBy,
                FilterPredicate = null,
                PrimaryKeyColumn = entity.PrimaryKeyColumn,
                BusinessKeyColumn = entity.BusinessKeyColumn,
                RowVersionColumn = entity.RowVersionColumn
            };
        }

        private string GetCurrentEntityFilterKey()
            => GetEntityFilterKey(_state?.CurrentEntity);

        private string GetEntityFilterKey(EntityInfo entity)
        {
            if (entity == null || _state == null) return null;
            // The key includes server type, server and database, so switching connection gives
            // each entity a fresh filter and default-filter setting.
            return EntityFilterKey.For(_state.ServerType, _state.SqlServer, _state.Database, entity);
        }

        private string SheetName => SheetNameForEntity(_state?.CurrentEntity);

        private string SheetNameForEntity(EntityInfo entity)
        {
            // Table name wins over display name; entities without a schema always get this base
            // name.
            var baseName = UiConstants.SheetNameFor(entity?.TableName ?? entity?.DisplayName);
            if (entity == null || string.IsNullOrWhiteSpace(entity.SchemaName)) return baseName;

            // Ordinary entities retain their previous deterministic sheet name. Only when the
            // base sheet already holds a different database table do we add schema and make the
            // choice stable for the remainder of this workbook session.
            try
            {
                // A sheet already bound to the same schema and table (case-insensitive) in the
                // active workbook is reused, which keeps a schema-qualified name stable once
                // chosen.
                foreach (var kvp in ActiveWorkbookSheetContexts())
                    if (IsSameTable(kvp.Value.Entity, entity)) return kvp.Key;

                SheetContext existing;
                // Example: loading sales.Orders while the Orders sheet holds dbo.Orders yields the
                // name built from "sales_Orders"; if that sheet holds sales.Orders itself, the
                // loop above has already returned it.
                if (TryGetSheetContext(TruncateSheetName(baseName), out existing) &&
                    existing.Entity != null && !IsSameTable(existing.Entity, entity))
                    return UiConstants.SheetNameFor(entity.SchemaName + "_" + entity.TableName);
            }
            catch { }

            return baseName;
        }

        /// <summary>
        /// A null on either side never counts as the same table.
        /// </summary>
        private static bool IsSameTable(EntityInfo left, EntityInfo right)
            => left != null && right != null &&
               string.Equals(left.SchemaName, right.SchemaName, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.TableName, right.TableName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns null when reloading is safe or cannot be judged (including on any exception);
        /// otherwise returns warning text naming the sheet and entity.
        /// </summary>
        public string DescribeReloadRisk(EntityInfo entity)
        {
            if (entity == null) return null;
            try
            {
                var ws = FindWorksheet(TruncateSheetName(SheetNameForEntity(entity)));
                if (ws == null) return null;

                Excel.ListObject lo0 = null;
                // Only sheets with a table named "wbcList" that has a data body are considered;
                // anything else returns null.
                try { lo0 = ws.ListObjects["wbcList"]; } catch {}
                if (lo0?.DataBodyRange == null) return null;

                // A sheet may have been loaded by an earlier Excel session. Those edits still
                // exist in the sheet, but no ExcelGrid/ChangeRouter context can see them now.
                // Treat any ElroRia table as unsafe unless this same session still owns
                // its context.
                SheetContext existingContext;
                // A context for this exact workbook and sheet means the sheet was loaded by this
                // ExcelGrid instance.
                if (TryGetSheetContext(ws, out existingContext))
                {
                    bool ownLoadedSheet = false;
                    try
                    {
                        // The active sheet counts as owned, matched by reference or, failing that,
                        // by sheet name alone without comparing workbooks.
                        ownLoadedSheet = ReferenceEquals(_app.ActiveSheet, ws) ||
                            string.Equals((_app.ActiveSheet as Excel.Worksheet)?.Name, ws.Name,
                                          StringComparison.OrdinalIgnoreCase);
                    }
                    catch {}

                    // A sheet owned by this session warns only when HasPendingChanges reports
                    // edits.
                    return ownLoadedSheet || !HasPendingChanges(ws)
                        ? null
                        : "Sheet '" + ws.Name + "' has changes that are not committed to the database.\r\n" +
                          "Loading " + entity.DisplayName + " replaces the sheet and discards them.";
                }

                // With no context, any table of this kind warns, because pending edits on it
                // cannot be checked.
                return "Sheet '" + ws.Name + "' already holds a ElroRia table that was " +
                       "not loaded in this Excel session (for example before Excel was closed). " +
                       "Edits on it that were never committed cannot be detected, and loading " +
                       entity.DisplayName + " replaces the sheet.";
            }
            catch { return null; }
        }

        /// <summary>
        /// Sheets in the given workbook that still hold uncommitted edits — loaded in this
        /// session only (see DescribeReloadRisk).
        /// </summary>
        public System.Collections.Generic.List<string> SheetsWithPendingChanges(Excel.Workbook workbook)
        {
            var names = new System.Collections.Generic.List<string>();
            string workbookName;
            // A null workbook, an unreadable name or a blank name all yield an empty list.
            try { workbookName = workbook != null ? workbook.Name : null; }
            catch { return names; }
            if (string.IsNullOrWhiteSpace(workbookName)) return names;

            // Reconciling first means renamed sheets are reported under their current names and
            // unreadable ones are gone.
            ReconcileSheetContexts();
            // The prefix is the workbook name plus the separator, so a key "Book1␟Orders" yields
            // "Orders" after the prefix is cut off.
            var prefix = ContextKey(workbookName, string.Empty);
            // Iterates a copied list of entries rather than the dictionary itself.
            foreach (var kvp in System.Linq.Enumerable.ToList(_sheetContexts))
            {
                if (!kvp.Key.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (kvp.Value.Sheet != null && HasPendingChanges(kvp.Value.Sheet))
                    names.Add(kvp.Key.Substring(prefix.Length));
            }
            return names;
        }

        // ── Helpers ────────────────────────────────────────────────

        private static string ContextKey(string workbookName, string sheetName)
            => (workbookName ?? string.Empty) + "\u001F" + (sheetName ?? string.Empty);

        private string ActiveWorkbookName()
        {
            // COM failures give null, which ContextKey turns into an empty workbook part.
            try { return _app.ActiveWorkbook?.Name; }
            catch { return null; }
        }

        /// <summary>
        /// Returns false when the sheet is null, either name is null, or reading a name throws.
        /// </summary>
        private static bool TryReadSheetIdentity(Excel.Worksheet ws, out string workbookName,
                                                 out string sheetName)
        {
            workbookName = null;
            sheetName = null;
            if (ws == null) return false;
            try
            {
                sheetName = ws.Name;
                workbookName = (ws.Parent as Excel.Workbook)?.Name;
                return sheetName != null && workbookName != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks a copied list because entries are removed and re-added during the loop; contexts
        /// without a sheet are left as they are.
        /// </summary>
        private void ReconcileSheetContexts()
        {
            foreach (var kvp in System.Linq.Enumerable.ToList(_sheetContexts))
            {
                if (kvp.Value.Sheet == null) continue;
                string workbookName, sheetName;
                // A sheet whose names can no longer be read loses both its context and its change
                // hook.
                if (!TryReadSheetIdentity(kvp.Value.Sheet, out workbookName, out sheetName))
                {
                    _sheetContexts.Remove(kvp.Key);
                    UnhookPrevious(_changeHooks.Remove(kvp.Key));
                    continue;
                }

                var current = ContextKey(workbookName, sheetName);
                // Example: renaming Orders to Orders2 moves the context and hook from
                // "Book1␟Orders" to "Book1␟Orders2"; a rename that only changes letter case leaves
                // the key alone because the comparison ignores case.
                if (!string.Equals(current, kvp.Key, System.StringComparison.OrdinalIgnoreCase))
                {
                    _sheetContexts.Remove(kvp.Key);
                    _sheetContexts[current] = kvp.Value;

                    SheetChangeHookRegistry.Hook hook;
                    if (_changeHooks.TryGet(kvp.Key, out hook))
                    {
                        _changeHooks.Remove(kvp.Key);
                        _changeHooks.Register(current, hook.Sheet, hook.Handler);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the active workbook, so a sheet of the same name in another workbook is not
        /// matched.
        /// </summary>
        private bool TryGetSheetContext(string sheetName, out SheetContext context)
            => TryGetSheetContext(ActiveWorkbookName(), sheetName, out context);

        private bool TryGetSheetContext(Excel.Worksheet ws, out SheetContext context)
        {
            context = null;
            string workbook, sheet;
            return TryReadSheetIdentity(ws, out workbook, out sheet)
                && TryGetSheetContext(workbook, sheet, out context);
        }

        /// <summary>
        /// Fast path when the stored context has no sheet or its sheet still carries the same
        /// names; otherwise reconciles and retries, which can find a context that a rename has just
        /// moved under this key.
        /// </summary>
        private bool TryGetSheetContext(string workbookName, string sheetName, out SheetContext context)
        {
            var key = ContextKey(workbookName, sheetName);
            if (_sheetContexts.TryGetValue(key, out context))
            {
                string currentWorkbook, currentSheet;
                if (context.Sheet == null || (TryReadSheetIdentity(context.Sheet,
                    out currentWorkbook, out currentSheet) &&
                    string.Equals(ContextKey(currentWorkbook, currentSheet), key,
                    System.StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            ReconcileSheetContexts();
            return _sheetContexts.TryGetValue(key, out context);
        }

        private void SetSheetContext(Excel.Worksheet ws, SheetContext context)
        {
            context.Sheet = ws;
            string workbook, sheet;
            TryReadSheetIdentity(ws, out workbook, out sheet);
            // If names cannot be read, falls back to the active workbook and the sheet's own name;
            // any context already at that key is replaced.
            _sheetContexts[ContextKey(workbook ?? ActiveWorkbookName(), sheet ?? ws?.Name)] = context;
        }

        private void RemoveSheetContext(string sheetName)
        {
            // Key is built from the active workbook, and the hook removed under the same key is
            // handed to UnhookPrevious.
            var key = ContextKey(ActiveWorkbookName(), sheetName);
            _sheetContexts.Remove(key);
            UnhookPrevious(_changeHooks.Remove(key));
        }

        /// <summary>
        /// Entries for the active workbook with keys cut down to the sheet name; with no active
        /// workbook the prefix is only the separator, which matches keys with an empty workbook
        /// part.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, SheetContext>>
            ActiveWorkbookSheetContexts()
        {
            ReconcileSheetContexts();
            var prefix = ContextKey(ActiveWorkbookName(), string.Empty);
            return System.Linq.Enumerable.Where(_sheetContexts, entry =>
                entry.Key.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                .Select(entry => new System.Collections.Generic.KeyValuePair<string, SheetContext>(
                    entry.Key.Substring(prefix.Length), entry.Value)).ToList();
        }

        private static string BuildChangeToken(string sheetName, Excel.Range target)
        {
            try
            {
                // Relative A1 address, giving tokens such as "Orders|A2:C5"; null when the range
                // cannot be read.
                return sheetName + "|" + target.Address[false, false,
                                                        Excel.XlReferenceStyle.xlA1];
            }
            catch { return null; }
        }

        private static PrimaryKeyDefinition GetPrimaryKey(EntityInfo entity)
            => PrimaryKeyDefinition.Parse(entity?.PrimaryKeyColumn);

        /// <summary>
        /// Prefers a nonblank __RowKey value; otherwise builds the key from the primary key columns
        /// through their value sources, and returns null when there is no key definition.
        /// </summary>
        private static string GetRowKey(
            DataRow row,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, string> keySources)
        {
            if (row == null) return null;
            if (row.Table.Columns.Contains("__RowKey"))
            {
                var rowKey = Convert.ToString(row["__RowKey"] ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(rowKey)) return rowKey;
            }
            return primaryKey?.CreateRowKey(columnName =>
                PrimaryKeyValueSource.Read(
                    row, columnName, keySources));
        }

        private static string NormalizeLookupIdString(object value, bool textKey)
            => LookupKeyNormalizer.Normalize(value, textKey);

        /// <summary>
        /// Null when the table has no __RowKey column, empty string when the cell is empty; the
        /// list column index is the column's position inside the table, matching the row range.
        /// </summary>
        private static string GetExcelRowKey(Excel.ListObject lo, Excel.ListRow row)
        {
            var rowKeyCol = FindListColumn(lo, "__RowKey");
            if (rowKeyCol == null) return null;
            return Convert.ToString(row.Range.Cells[1, rowKeyCol.Index].Value2) ?? string.Empty;
        }

        /// <summary>
        /// Rows are treated as new both when the __RowKey column is absent and when its cell is
        /// blank.
        /// </summary>
        private static bool IsNewExcelRow(Excel.ListObject lo, Excel.ListRow row)
            => string.IsNullOrWhiteSpace(GetExcelRowKey(lo, row));

        /// <summary>
        /// Only "x" or "X" and "1" mark a row for deletion; a missing __Delete column means no row
        /// is marked.
        /// </summary>
        private static bool IsMarkedForDelete(DataRow row)
        {
            if (row?.Table == null || !row.Table.Columns.Contains("__Delete")) return false;
            var v = Convert.ToString(row["__Delete"] ?? string.Empty);
            return String.Equals(v, "x", StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(v, "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Invariant culture keeps numbers and dates rendering the same text on any locale; null
        /// and DBNull both become null.
        /// </summary>
        private static string NormalizePrimaryKeyValue(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// Stops at the first key column whose source column is missing or whose value is blank,
        /// reporting that column in missingColumn.
        /// </summary>
        private static bool TryBuildPrimaryKeySignature(
            DataRow row,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, string> keySources,
            out string signature,
            out string display,
            out string missingColumn)
        {
            signature = null;
            display = null;
            missingColumn = null;
            if (row == null || primaryKey == null || !primaryKey.IsDefined) return false;

            var parts = new List<KeyValuePair<string, string>>();
            var displayParts = new List<string>();
            foreach (var columnName in primaryKey.Columns)
            {
                var sourceColumn = PrimaryKeyValueSource.ColumnFor(
                    row.Table, columnName, keySources);
                if (!row.Table.Columns.Contains(sourceColumn))
                {
                    missingColumn = columnName;
                    return false;
                }
                var normalized = NormalizePrimaryKeyValue(row[sourceColumn]);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    missingColumn = columnName;
                    return false;
                }
                parts.Add(new KeyValuePair<string, string>(columnName, normalized));
                displayParts.Add(columnName + "=" + normalized);
            }

            // A JSON array of column/value pairs keeps composite parts apart; for key columns Id
            // and Region holding 7 and EU, display becomes "Id=7, Region=EU".
            signature = Newtonsoft.Json.JsonConvert.SerializeObject(parts);
            display = string.Join(", ", displayParts);
            return true;
        }

        private bool ValidateFinalPrimaryKeys(
            DataTable current,
            DataTable snapshot,
            EntityInfo entity,
            List<EntityColumn> cols,
            List<LookupMap> fkMaps,
            out string details)
        {
            details = null;
            var primaryKey = GetPrimaryKey(entity);
            // No rows, or no defined primary key, means nothing to check.
            if (current == null || current.Rows.Count == 0 || primaryKey == null ||
                !primaryKey.IsDefined) return true;

            // Maps row indexes of the current table to loaded keys; used below to let a duplicate
            // pass when both rows map to different loaded keys.
            var rowMapping =
                DiffEngine.FindRowsKeepingLoadedKey(
                    snapshot, current, entity, fkMaps);
            var keySources = PrimaryKeyValueSource.Resolve(primaryKey, fkMaps);
            var columnMeta = (cols ?? new List<EntityColumn>()).ToDictionary(
                c => c.ColumnName,
                c => c,
                StringComparer.OrdinalIgnoreCase);
            // Delta tables permit a blank identity or new server default only
            // for a genuinely new row. A loaded row must retain its RowKey.
            var deltaNewRowIdentity = primaryKey.Columns.Any(columnName =>
            {
                EntityColumn meta;
                return columnMeta.TryGetValue(columnName, out meta) &&
                    (meta.IsIdentity || meta.IsComputed || !meta.ServerEditable);
            });
            // Key columns the server can default; a new row may leave exactly such a column blank.
            var serverDefaultIdentity = new HashSet<string>(
                primaryKey.Columns.Where(columnName =>
                {
                    EntityColumn meta;
                    return columnMeta.TryGetValue(columnName, out meta) &&
                           meta.HasServerDefault;
                }),
                StringComparer.OrdinalIgnoreCase);
            var comparer = KeyComparerFor(primaryKey, columnMeta);
            // Signatures compare with the key comparer, so under a case-insensitive comparer "A1"
            // and "a1" collide.
            var seen = new Dictionary<string, int>(comparer);
            var issues = new StringBuilder();
            int issueCount = 0;

            for (int index = 0; index < current.Rows.Count; index++)
            {
                DataRow row = current.Rows[index];
                if (IsMarkedForDelete(row)) continue;

                var rowKey = current.Columns.Contains("__RowKey")
                    ? Convert.ToString(row["__RowKey"] ?? string.Empty)
                    : string.Empty;
                // New rows of a server-keyed table are not checked at all, for blank or duplicate
                // values.
                if (deltaNewRowIdentity && string.IsNullOrWhiteSpace(rowKey))
                    continue;

                string signature, display, missingColumn;
                if (!TryBuildPrimaryKeySignature(
                    row, primaryKey, keySources,
                    out signature, out display, out missingColumn))
                {
                    // A new row whose first blank key column has a server default is accepted
                    // without a duplicate check.
                    if (string.IsNullOrWhiteSpace(rowKey) && missingColumn != null &&
                        serverDefaultIdentity.Contains(missingColumn))
                        continue;
                    // A loaded row with a blank key still gets a signature from its RowKey through
                    // TryBuildLoadedBlankKeySignature; if that fails, or the row is new, the
                    // missing key is reported with its 1-based row number.
                    if (string.IsNullOrWhiteSpace(rowKey) ||
                        !TryBuildLoadedBlankKeySignature(
                            row, primaryKey, keySources, rowKey,
                            out signature, out display))
                    {
                        issueCount++;
                        issues.AppendLine(string.Format(
                            "Row {0}, {1}: primary key value is required.",
                            index + 1,
                            missingColumn ?? "primary key"));
                        continue;
                    }
                }

                int previous;
                if (seen.TryGetValue(signature, out previous))
                {
                    string previousKey;
                    string currentKey;
                    // A reordered or deleted row can legitimately keep its
                    // original identity even though its index changed. A
                    // duplicate-entry edit of a loaded row leaves that row's
                    // RowKey unchanged; generated new rows require RowKey.
                    var existingMapping = rowMapping.TryGetValue(index, out currentKey) &&
                        rowMapping.TryGetValue(previous, out previousKey) &&
                        !string.Equals(currentKey, previousKey, System.StringComparison.Ordinal);

                    if (!existingMapping)
                    {
                        issueCount++;
                        issues.AppendLine(string.Format(
                            "Rows {0} and {1}: duplicate primary key ({2}).",
                            previous + 1,
                            index + 1,
                            display));
                        continue;
                    }
                }
                else
                {
                    seen[signature] = index;
                }
            }

            if (issueCount == 0) return true;
            // Lists every issue found, not just the first, after a fixed heading line.
            details =
                "Primary key columns must be filled in and unique before commit.\n\n" +
                issues;
            return false;
        }


        private StringComparer KeyComparerFor(
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, EntityColumn> columnMeta)
        {
            // npgsql identifier matching and Unity Catalog IDs are exact values,
            // independent of SQL Server column collation metadata.
            if (ServerTypes.IsPostgresFamily(_state?.ServerType) ||
                string.Equals(_state?.ServerType, "Databricks",
                              StringComparison.OrdinalIgnoreCase))
                return StringComparer.Ordinal;
            // Otherwise one case-sensitive key column makes the whole signature compare exactly;
            // for example, a Code key on a case-insensitive column treats "A1" and "a1" as
            // duplicates.
            bool caseSensitive = primaryKey.Columns.Any(columnName =>
            {
                EntityColumn meta;
                return columnMeta.TryGetValue(columnName, out meta) && meta.IsCaseSensitive;
            });
            return caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        }
        private const string PendingEditsKeptHint =
            "Your pending edits were kept on the sheet. Fix the issue and try again, or refresh manually to discard them.";
    }
}
