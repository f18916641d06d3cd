/*
 * Compares a snapshot DataTable of rows as they were loaded with the current, edited DataTable,
 * and turns the differences into insert, update and delete change records. Each record carries a
 * JSON payload, key values and a row version. Rows are paired through a row key, taken from a
 * "__RowKey" column when the table has one and otherwise built from the primary key definition.
 * Compute first indexes both tables, then walks current rows for inserts, one selected current row
 * per loaded key for updates, and delete-marked rows for deletes. Where several current rows share
 * a loaded key, only one counts as the edited original and the others become inserts;
 * FindAmbiguousCopies and FindRowsKeepingLoadedKey expose the same matching. Large doubles that
 * Excel may already have rounded are recorded per change so FindRoundedNumberWrites and
 * ThrowIfWritingRoundedNumbers can report or refuse them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ElroRia.Models;

namespace ElroRia.Services
{
    /// <summary>
    /// Stateless: every method works only on its arguments, so calls need no set-up and no
    /// particular order.
    /// </summary>
    public static class DiffEngine
    {
        // Constants
        private const string DeleteCol = "__Delete";
        /// <summary>
        /// MayBeRoundedByExcel compares Math.Abs of a double or float cell against this limit. For
        /// example 999999999999999 stays below it and is not flagged, while 1e15 and anything
        /// larger is flagged.
        /// </summary>
        public const double ExcelExactNumberLimit = 1e15;
        /// <summary>
        /// ThrowIfWritingRoundedNumbers appends this text after the per-cell messages.
        /// </summary>
        public const string RoundedNumberAdvice =
            "Type the full number with a leading apostrophe (for example '1234567890123456789) so every digit is kept.";

        /// <summary>
        /// One change produced by Compute. Operation is "I" for insert, "U" for update or "D" for
        /// delete, and the other members are filled according to that operation.
        /// </summary>
        public class ChangeRow
        {
            public string Operation { get; set; }
            /// <summary>
            /// Set only on inserts, numbered 1, 2, 3 and so on in current-table row order; updates
            /// and deletes leave it null.
            /// </summary>
            public int? TempKey { get; set; }
            /// <summary>
            /// Empty for inserts that are extra copies of a loaded row, so the insert cannot be
            /// mistaken for the loaded row whose key it shares.
            /// </summary>
            public string RowKey { get; set; }
            /// <summary>
            /// Built by BuildKeyDisplay, for example "Id=5, Region=(null)", or else the business
            /// key, or else "(no key)".
            /// </summary>
            public string KeyDisplay { get; set; }
            /// <summary>
            /// Reads and writes the same value as KeyDisplay.
            /// </summary>
            public string Id { get { return KeyDisplay; } set { KeyDisplay = value; } } // backward compat
            /// <summary>
            /// Value of the entity's business key column, or null when the entity names none or the
            /// cell is empty.
            /// </summary>
            public string Code { get; set; }
            /// <summary>
            /// Decoded from the "RowVersion" cell of the current row on updates and deletes; null
            /// when that column is absent, blank or not valid base64.
            /// </summary>
            public byte[] RowVersion { get; set; }
            /// <summary>
            /// Serialised dictionary keyed by database column names. Hidden FK id columns appear
            /// under their target column name.
            /// </summary>
            public string Json { get; set; }
            /// <summary>
            /// Filled from the snapshot row for updates and deletes; inserts keep the empty
            /// dictionary.
            /// </summary>
            public Dictionary<string, object> OriginalPrimaryKeyValues { get; set; } =
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, object> CurrentPrimaryKeyValues { get; set; } =
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Database column names whose written value may have been rounded by Excel; read by
            /// FindRoundedNumberWrites.
            /// </summary>
            public HashSet<string> RoundedNumberColumns { get; set; } =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Set only on updates, holding database column names; null on inserts and deletes.
            /// </summary>
            public HashSet<string> ChangedColumns { get; set; }
        }

        /// <summary>
        /// Results come in three passes: all inserts first, then updates, then deletes. current and
        /// cols must not be null because both are used without a null check below.
        /// </summary>
        public static List<ChangeRow> Compute(DataTable snapshot, DataTable current, List<EntityColumn> cols, List<LookupMap> fkMaps, EntityInfo entity)
        {
            // entity may be null, in which case Parse receives null.
            var primaryKey = PrimaryKeyDefinition.Parse(entity?.PrimaryKeyColumn);
            // Name of the column whose base64 text becomes ChangeRow.RowVersion for updates and
            // deletes.
            var sourceOfTruthCol = "RowVersion";

            // Build set of FK display columns
            var fkDisplayCols = new HashSet<string>(
                (fkMaps ?? Enumerable.Empty<LookupMap>()).Select(m => m.ColumnName),
                StringComparer.OrdinalIgnoreCase);
            // Resolved once and passed to every key read, so snapshot and current rows are keyed
            // in exactly the same way.
            var rowKeyValueSources = PrimaryKeyValueSource.Resolve(primaryKey, fkMaps);

            // Identify which editable columns to track (mapped to their SQL columns)
            var editableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Columns whose help text starts with "Lookup from " are left out. An editable column
            // that is an FK display column is tracked through its "_FkId" companion instead of its
            // shown text, so "Customer" becomes "Customer_FkId".
            foreach (var c in cols.Where(c => c.IsEditable && (c.HelpText == null || !c.HelpText.StartsWith("Lookup from ", StringComparison.OrdinalIgnoreCase))))
            {
                if (fkDisplayCols.Contains(c.ColumnName))
                    editableColumns.Add(c.ColumnName + "_FkId");
                else
                    editableColumns.Add(c.ColumnName);
            }
            // Include FK hidden ID columns
            foreach (var fkMap in fkMaps ?? Enumerable.Empty<LookupMap>())
            {
                // The map's hidden id column is also tracked whenever its display column is
                // editable.
                var metaCol = cols.FirstOrDefault(c => c.ColumnName.Equals(fkMap.ColumnName, StringComparison.OrdinalIgnoreCase));
                if (metaCol != null && metaCol.IsEditable)
                    editableColumns.Add(fkMap.HiddenIdColumnName);
            }

            // Hidden FK ID columns that store text keys (string lookup targets) rather than integers
            var hiddenToDb = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fkMap in fkMaps ?? Enumerable.Empty<LookupMap>())
            {
                // Maps a hidden id column to the database column that receives its value. If two
                // maps share a hidden column name, the later map wins.
                hiddenToDb[fkMap.HiddenIdColumnName] = fkMap.ColumnName;
            }
            // Column names in cols must be unique ignoring case, or ToDictionary throws.
            var metaByColumn = (cols ?? new List<EntityColumn>()).ToDictionary(x => x.ColumnName, x => x, StringComparer.OrdinalIgnoreCase);
            var textFkHiddenColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in hiddenToDb)
            {
                EntityColumn targetColumn;
                // Hidden columns whose target column holds text keys; GetChangedEditableColumns
                // compares these in text mode.
                if (metaByColumn.TryGetValue(pair.Value, out targetColumn) && LookupKeyNormalizer.IsTextKeyColumn(targetColumn))
                    textFkHiddenColumns.Add(pair.Key);
            }

            // One snapshot row per key; if keys repeat, the first row wins.
            var snapByRowKey = IndexByRowKey(snapshot, primaryKey, rowKeyValueSources);
            // One selected current row per key. copiedRows receives the other current rows that
            // share a loaded key.
            var currentByRowKey = IndexCurrentByRowKey(current, snapByRowKey, primaryKey, rowKeyValueSources, out var copiedRows);
            var result = new List<ChangeRow>();

            // Deleting is only possible when the current table has the delete marker column.
            bool hasDeleteCol = current.Columns.Contains(DeleteCol);

            // Detect added rows in current
            int tempKey = 1;
            // Insert pass over every current row in table order.
            foreach (DataRow curRow in current.Rows)
            {
                string rowKey = GetRowKey(curRow, primaryKey, rowKeyValueSources);
                // A copy of a loaded row is inserted even though its key exists in the snapshot.
                bool copiedFromSnapshot = copiedRows.Contains(curRow);

                // ADD: row key is new or not in snapshot
                if (copiedFromSnapshot || string.IsNullOrWhiteSpace(rowKey) || !snapByRowKey.ContainsKey(rowKey))
                {
                    // A row that is both new and marked for deletion yields no change at all.
                    if (hasDeleteCol && IsDeleteMarked(curRow)) continue; // deleted while new
                    // For inserts, key values come from the current row only; the original-key
                    // dictionary stays empty.
                    var keyValues = ExtractKeyValues(curRow, primaryKey, rowKeyValueSources);
                    var loadedMarkerColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Rows with a blank key or a key absent from the snapshot also land here.
                    result.Add(new ChangeRow
                    {
                        Operation = "I",
                        TempKey = tempKey++,
                        RowKey = copiedFromSnapshot ? string.Empty : rowKey,
                        CurrentPrimaryKeyValues = keyValues,
                        KeyDisplay = BuildKeyDisplay(metaByColumn, primaryKey, keyValues, GetBusinessKeyValue(curRow, entity)),
                        Code = GetBusinessKeyValue(curRow, entity),
                        Json = BuildJson(curRow, editableColumns, hiddenToDb, metaByColumn, loadedMarkerColumns),
                        RoundedNumberColumns = loadedMarkerColumns,
                    });
                }
            }

            // Detect updated rows: one selected current row per loaded key
            foreach (var entry in currentByRowKey)
            {
                // Update pass: only the row chosen by IndexCurrentByRowKey is compared, never its
                // copies.
                string rowKey = entry.Key;
                DataRow snapRow;
                // Keys that exist only in the current table were already emitted as inserts.
                if (!snapByRowKey.TryGetValue(rowKey, out snapRow)) continue; // not loaded, handled as insert
                DataRow curRow = entry.Value;
                // A delete-marked loaded row becomes a delete in the last pass, never an update.
                if (hasDeleteCol && IsDeleteMarked(curRow)) continue;         // delete handled below

                // Only editable columns present in both tables are compared; an empty result means
                // the row is unchanged and is skipped.
                var changedCols = GetChangedEditableColumns(snapRow, curRow, editableColumns, textFkHiddenColumns);
                if (changedCols.Count == 0) continue;

                // Reconstruct JSON using ONLY the changed columns; change tracking owns diff semantics.
                var originalKeyValues = ExtractKeyValues(snapRow, primaryKey, rowKeyValueSources);
                var currentKeyValues = ExtractKeyValues(curRow, primaryKey, rowKeyValueSources);
                // When the key values themselves were edited (same row key, but snapshot Id=5 and
                // current Id=6), the payload switches from the changed columns to every editable
                // column.
                var columnsForJson = PrimaryKeyValuesMatch(originalKeyValues, currentKeyValues, primaryKey)
                    ? changedCols
                    : new HashSet<string>(editableColumns, StringComparer.OrdinalIgnoreCase);
                // A reference comparison is enough: it tells which branch above produced the set.
                if (columnsForJson != changedCols)
                {
                    // In the key-edit case, non-editable columns in the current table are written
                    // as well, alongside the editable ones.
                    foreach (var col in cols)
                    {
                        if (!col.IsEditable && curRow.Table.Columns.Contains(col.ColumnName))
                            columnsForJson.Add(col.ColumnName);
                    }
                }
                // Each change gets its own set, so rounded-number flags stay attached to the row
                // that produced them.
                var roundedNumberColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // ChangedColumns below still lists only the columns that really differ, even when
                // the payload is wider.
                var json = BuildJson(curRow, columnsForJson, hiddenToDb, metaByColumn, roundedNumberColumns);
                // The business key comes from the current row, falling back to the snapshot row
                // when the current value is null. Hidden FK names in ChangedColumns are mapped to
                // database names, so "Customer_FkId" is reported under its map's ColumnName.
                result.Add(new ChangeRow
                {
                    Operation = "U",
                    RowKey = rowKey,
                    OriginalPrimaryKeyValues = originalKeyValues,
                    CurrentPrimaryKeyValues = currentKeyValues,
                    KeyDisplay = BuildKeyDisplay(metaByColumn, primaryKey, currentKeyValues, GetBusinessKeyValue(curRow, entity) ?? GetBusinessKeyValue(snapRow, entity)),
                    Code = GetBusinessKeyValue(curRow, entity) ?? GetBusinessKeyValue(snapRow, entity),
                    RowVersion = Base64ToBytes(SafeStr(GetOptional(curRow, sourceOfTruthCol))),
                    Json = json,
                    ChangedColumns = new HashSet<string>(changedCols.Select(c => hiddenToDb.TryGetValue(c, out var db) ? db : c), StringComparer.OrdinalIgnoreCase),
                    RoundedNumberColumns = roundedNumberColumns,
                });
            }

            // DELETE: rows marked with "x" in __Delete column
            if (current.Columns.Contains(DeleteCol))
            {
                // Delete pass, again over every current row in table order.
                foreach (DataRow curRow in current.Rows)
                {
                    string rowKey = GetRowKey(curRow, primaryKey, rowKeyValueSources);
                    // A delete mark on a copied row never deletes the loaded row it was copied
                    // from.
                    if (string.IsNullOrWhiteSpace(rowKey) || copiedRows.Contains(curRow)) continue;
                    DataRow snapRow;
                    // Only keys present in the snapshot can be deleted; marked rows with new keys
                    // were already dropped in the insert pass.
                    if (!snapByRowKey.TryGetValue(rowKey, out snapRow)) continue;

                    // Accepts "x" or "1" ignoring case, the same test IsDeleteMarked applies.
                    string delVal = SafeStr(curRow[DeleteCol]);
                    if (!string.Equals(delVal, "x", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(delVal, "1", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The delete targets the key as it was loaded, while the current key values
                    // are kept alongside it.
                    var originalDeleteKeyValues = ExtractKeyValues(snapRow, primaryKey, rowKeyValueSources);
                    result.Add(new ChangeRow
                    {
                        Operation = "D",
                        RowKey = rowKey,
                        OriginalPrimaryKeyValues = originalDeleteKeyValues,
                        CurrentPrimaryKeyValues = ExtractKeyValues(curRow, primaryKey, rowKeyValueSources),
                        KeyDisplay = BuildKeyDisplay(metaByColumn, primaryKey, originalDeleteKeyValues, GetBusinessKeyValue(snapRow, entity) ?? GetBusinessKeyValue(curRow, entity)),
                        Code = GetBusinessKeyValue(snapRow, entity) ?? GetBusinessKeyValue(curRow, entity),
                        RowVersion = Base64ToBytes(SafeStr(GetOptional(curRow, sourceOfTruthCol))),
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Callers check that DeleteCol exists first, because the DataRow indexer throws for a
        /// missing column.
        /// </summary>
        private static bool IsDeleteMarked(DataRow row)
        {
            string val = SafeStr(row[DeleteCol]);
            return string.Equals(val, "x", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(val, "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Groups current rows by key, using ordinal comparison, and keeps the order in which each
        /// key first appears. Rows with a blank key are not indexed at all, so they only ever reach
        /// the insert pass.
        /// </summary>
        private static Dictionary<string, DataRow> IndexCurrentByRowKey(
            DataTable current,
            Dictionary<string, DataRow> snapshotByRowKey,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, string> keySources,
            out HashSet<DataRow> copiedRows)
        {
            // Assigned before the null check so callers always receive a usable set.
            copiedRows = new HashSet<DataRow>();
            var result = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            if (current == null) return result;

            var rowsByKey = new Dictionary<string, List<DataRow>>(StringComparer.Ordinal);
            var keysInOrder = new List<string>();
            foreach (DataRow row in current.Rows)
            {
                var rowKey = GetRowKey(row, primaryKey, keySources);
                if (string.IsNullOrWhiteSpace(rowKey)) continue;
                List<DataRow> candidates;
                if (!rowsByKey.TryGetValue(rowKey, out candidates))
                {
                    candidates = new List<DataRow>();
                    rowsByKey[rowKey] = candidates;
                    // keysInOrder preserves first-appearance order, which the dictionary alone
                    // does not promise.
                    keysInOrder.Add(rowKey);
                }
                candidates.Add(row);
            }

            foreach (var rowKey in keysInOrder)
            {
                var candidates = rowsByKey[rowKey];
                // With one candidate, or a key that was never loaded, the first row is used.
                var selected = candidates[0];
                DataRow loadedRow;
                // Suppose the snapshot has key "k1" with Id=5, and the current table has row A
                // (Id=7) and row B (Id=5), both with "k1". B matches the loaded key values and is
                // selected; A is not selected. With no match, the first row is used.
                if (candidates.Count > 1 && snapshotByRowKey.TryGetValue(rowKey, out loadedRow))
                {
                    var loadedKey = ExtractKeyValues(loadedRow, primaryKey, keySources);
                    selected = candidates.FirstOrDefault(row => PrimaryKeyValuesMatch(loadedKey, ExtractKeyValues(row, primaryKey, keySources), primaryKey))
                        ?? candidates[0];
                }
                result[rowKey] = selected;
                // Copies are recorded only for loaded keys; for new keys every row is an insert
                // anyway.
                if (snapshotByRowKey.ContainsKey(rowKey))
                {
                    foreach (var row in candidates)
                    {
                        if (!ReferenceEquals(row, selected)) copiedRows.Add(row);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rows that share one primary key and cannot be proven different intended rows.
        /// Each list contains workbook row indexes in current.Rows order.
        /// </summary>
        public static List<List<int>> FindAmbiguousCopies(DataTable snapshot, DataTable current, EntityInfo entity, List<LookupMap> fkMaps)
        {
            var result = new List<List<int>>();
            // Without a "__RowKey" column there is nothing to compare, so an empty list is
            // returned.
            if (snapshot == null || current == null || !current.Columns.Contains("__RowKey")) return result;
            var primaryKey = PrimaryKeyDefinition.Parse(entity?.PrimaryKeyColumn);
            var keySources = PrimaryKeyValueSource.Resolve(primaryKey, fkMaps);
            var snapshotByRowKey = IndexByRowKey(snapshot, primaryKey, keySources);
            var byRowKey = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < current.Rows.Count; i++)
            {
                DataRow row = current.Rows[i];
                // Delete-marked rows are left out and never count as copies.
                if (current.Columns.Contains(DeleteCol) && IsDeleteMarked(row)) continue;
                string rowKey = GetRowKey(row, primaryKey, keySources);
                // Only keys that exist in the snapshot can have copies.
                if (string.IsNullOrWhiteSpace(rowKey) || !snapshotByRowKey.ContainsKey(rowKey)) continue;
                List<int> indexes;
                // Indexes are zero-based positions in current.Rows.
                if (!byRowKey.TryGetValue(rowKey, out indexes)) byRowKey[rowKey] = indexes = new List<int>();
                indexes.Add(i);
            }
            foreach (var group in byRowKey.Where(e => e.Value.Count > 1))
            {
                var loadedKey = ExtractKeyValues(snapshotByRowKey[group.Key], primaryKey, keySources);
                // A group is reported when no row, or two or more rows, still carry the loaded key
                // values. Rows with Id=5 and Id=5 are ambiguous; rows with Id=5 and Id=7 are not,
                // since exactly one matches.
                if (group.Value.Count(i => PrimaryKeyValuesMatch(loadedKey, ExtractKeyValues(current.Rows[i], primaryKey, keySources), primaryKey)) != 1)
                    result.Add(group.Value);
            }
            return result;
        }

        /// <summary>
        /// Identifies current rows that share the same primary key as the snapshot (i.e. pre-existing rows being edited or deleted)
        /// and pairs their workbook row index with their row key text.
        /// </summary>
        public static Dictionary<int, string> FindRowsKeepingLoadedKey(DataTable snapshot, DataTable current, EntityInfo entity, List<LookupMap> fkMaps)
        {
            var result = new Dictionary<int, string>();
            // Needs both a "__RowKey" column and a defined primary key, or the result is empty.
            if (snapshot == null || current == null || !current.Columns.Contains("__RowKey")) return result;
            var primaryKey = PrimaryKeyDefinition.Parse(entity?.PrimaryKeyColumn);
            if (primaryKey == null || !primaryKey.IsDefined) return result;
            var keySources = PrimaryKeyValueSource.Resolve(primaryKey, fkMaps);
            var snapByRowKey = IndexByRowKey(snapshot, primaryKey, keySources);
            // Several indexes can map to the same key text when duplicate rows all kept the loaded
            // key values.
            for (int i = 0; i < current.Rows.Count; i++)
            {
                DataRow row = current.Rows[i];
                var rowKey = GetRowKey(row, primaryKey, keySources);
                DataRow snapRow;
                if (!string.IsNullOrWhiteSpace(rowKey) && snapByRowKey.TryGetValue(rowKey, out snapRow) &&
                    PrimaryKeyValuesMatch(ExtractKeyValues(snapRow, primaryKey, keySources), ExtractKeyValues(row, primaryKey, keySources), primaryKey))
                    result[i] = rowKey;
            }
            return result;
        }

        /// <summary>
        /// Returns one message per flagged cell, in change order and then column name order,
        /// ignoring case.
        /// </summary>
        public static List<string> FindRoundedNumberWrites(IEnumerable<ChangeRow> rows)
        {
            var result = new List<string>();
            foreach (var change in rows ?? Enumerable.Empty<ChangeRow>())
            {
                if (change?.RoundedNumberColumns == null || change.RoundedNumberColumns.Count == 0) continue;
                // Deletes carry no payload, so only inserts and updates are checked.
                if (change.Operation != "I" && change.Operation != "U") continue;

                Dictionary<string, object> values = null;
                foreach (var columnName in change.RoundedNumberColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
                {
                    // For updates, a flagged column is reported only if it actually changed;
                    // ChangedColumns and RoundedNumberColumns both hold database names, so they
                    // compare directly.
                    if (change.Operation == "U" && change.ChangedColumns != null && !change.ChangedColumns.Contains(columnName)) continue;
                    // The JSON is parsed at most once per change, and only when a message is
                    // needed.
                    values = values ?? ReadJsonValues(change.Json);
                    object value;
                    values.TryGetValue(columnName, out value);
                    // Labels read "New row", "New row <key>" or "Row <key>".
                    var row = change.Operation == "I"
                        ? string.IsNullOrWhiteSpace(change.KeyDisplay) ? "New row" : "New row " + change.KeyDisplay
                        : "Row " + change.KeyDisplay;
                    // The value shown is the formatted text from the payload, or empty when the
                    // column is missing from it.
                    result.Add(row + ", column " + columnName + ": " + Convert.ToString(value, CultureInfo.InvariantCulture) +
                        " has more digits than Excel keeps (15 significant digits), so it may already be rounded.");
                }
            }
            return result;
        }

        public static void ThrowIfWritingRoundedNumbers(IEnumerable<ChangeRow> rows)
        {
            var messages = FindRoundedNumberWrites(rows);
            if (messages.Count == 0) return;
            // All messages are joined one per line, followed by the advice text.
            throw new InvalidOperationException(string.Join(Environment.NewLine, messages) + Environment.NewLine + RoundedNumberAdvice);
        }

        /// <summary>
        /// A null argument is read as "{}". JSON text "null" and invalid JSON both give an empty
        /// dictionary, so lookups never throw. The copy makes key lookups case-insensitive.
        /// </summary>
        private static Dictionary<string, object> ReadJsonValues(string json)
        {
            try
            {
                var values = JsonConvert.DeserializeObject<Dictionary<string, object>>(json ?? "{}");
                return values == null ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
            }
            catch (JsonException)
            {
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Keys compare ordinally, so "ab" and "AB" are different keys. For a repeated key only the
        /// first row is indexed, and rows with a blank key are skipped.
        /// </summary>
        private static Dictionary<string, DataRow> IndexByRowKey(
            DataTable table,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, string> keySources)
        {
            var result = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            if (table == null) return result;
            foreach (DataRow row in table.Rows)
            {
                var rowKey = GetRowKey(row, primaryKey, keySources);
                if (!string.IsNullOrWhiteSpace(rowKey) && !result.ContainsKey(rowKey))
                    result[rowKey] = row;
            }
            return result;
        }

        /// <summary>
        /// A "__RowKey" column, when the table has one, takes priority even if the cell is blank.
        /// Without it and without a defined primary key, every row gets an empty key and is treated
        /// as unmatched.
        /// </summary>
        private static string GetRowKey(
            DataRow row,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, string> keySources)
        {
            if (row?.Table?.Columns.Contains("__RowKey") == true)
                return SafeStr(GetOptional(row, "__RowKey"));
            if (primaryKey == null || !primaryKey.IsDefined)
                return string.Empty;
            return primaryKey.CreateRowKey(
                columnName => PrimaryKeyValueSource.Read(row, columnName, keySources));
        }

        /// <summary>
        /// One entry per primary key column, read through the same sources as GetRowKey; empty when
        /// row or key definition is null.
        /// </summary>
        private static Dictionary<string, object> ExtractKeyValues(
            DataRow row,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, string> keySources)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (row == null || primaryKey == null) return result;
            foreach (var column in primaryKey.Columns)
                result[column] = PrimaryKeyValueSource.Read(row, column, keySources);
            return result;
        }

        private static string GetBusinessKeyValue(DataRow row, EntityInfo entity)
        {
            // A missing column or an empty cell also gives null, because GetOptional returns
            // DBNull and SafeStr turns that into null.
            if (row == null || string.IsNullOrWhiteSpace(entity?.BusinessKeyColumn)) return null;
            return SafeStr(GetOptional(row, entity.BusinessKeyColumn));
        }

        /// <summary>
        /// Prefers "Col=value" pairs for each key column found in keyValues. A null value shows as
        /// "(null)". An empty keyValues dictionary falls through to the business key, then to "(no
        /// key)".
        /// </summary>
        private static string BuildKeyDisplay(
            IReadOnlyDictionary<string, EntityColumn> meta,
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, object> keyValues,
            string businessKeyValue)
        {
            if (primaryKey != null && primaryKey.IsDefined && keyValues != null)
            {
                var parts = new List<string>();
                foreach (var column in primaryKey.Columns)
                {
                    object value;
                    if (keyValues.TryGetValue(column, out value))
                        parts.Add(column + "=" + (FormatKeyDisplayValue(meta, column, value) ?? "(null)"));
                }
                if (parts.Count > 0) return string.Join(", ", parts);
            }
            if (!string.IsNullOrWhiteSpace(businessKeyValue)) return businessKeyValue;
            return "(no key)";
        }

        private static string FormatKeyDisplayValue(IReadOnlyDictionary<string, EntityColumn> meta, string column, object value)
        {
            EntityColumn col;
            DateTime dt;
            // Only for date-like columns whose value TryCoerceToDateTime can read; any other value
            // is shown as plain text.
            if (meta != null && meta.TryGetValue(column, out col) && SqlTypeClassifier.IsDateLike(col.DataType) && TryCoerceToDateTime(value, out dt))
            {
                if (SqlTypeClassifier.IsPureDate(col.SqlDataType ?? col.DataType))
                    return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Milliseconds are shown only when non-zero, so key text stays short for
                // whole-second values.
                return dt.ToString(dt.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            return SafeStr(value);
        }

        /// <summary>
        /// Returns the names of the columns whose values differ. Columns missing from either table
        /// are ignored.
        /// </summary>
        private static HashSet<string> GetChangedEditableColumns(
            DataRow previousRow,
            DataRow currentRow,
            HashSet<string> editableColumns,
            HashSet<string> textFkHiddenColumns = null)
        {
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in editableColumns)
            {
                if (!previousRow.Table.Columns.Contains(column) || !currentRow.Table.Columns.Contains(column))
                    continue;
                // Null, DBNull and whitespace-only text all become null, so clearing a cell to
                // spaces counts as no change from an empty one.
                object previous = BlankToNull(previousRow[column]);
                object current = BlankToNull(currentRow[column]);
                // FK id columns go through LookupKeyNormalizer first, in text mode for text-key
                // targets, so different cell forms of one key can compare equal.
                if (column.EndsWith("_FkId", StringComparison.OrdinalIgnoreCase))
                {
                    bool legacyText = textFkHiddenColumns != null && textFkHiddenColumns.Contains(column);
                    previous = LookupKeyNormalizer.Normalize(previous, legacyText);
                    current = LookupKeyNormalizer.Normalize(current, legacyText);
                }
                // object.Equals is used, so values of different runtime types are not equal unless
                // normalised above.
                if (!Equals(previous, current)) changed.Add(column);
            }
            return changed;
        }

        // Build the JSON payload by serialising a dictionary of the included columns only.
        private static string BuildJson(DataRow row, HashSet<string> includedColumns,
            Dictionary<string, string> hiddenToDb, IReadOnlyDictionary<string, EntityColumn> meta,
            HashSet<string> roundedNumberColumns)
        {
            // Keyed by database column name and case-insensitive, so a later included column that
            // maps to the same name ignoring case overwrites an earlier one.
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // If any column throws, the catch below keeps whatever columns were already added and
            // the payload is serialised without the rest.
            try
            {
                foreach (string wcol in includedColumns)
                {
                    // Included columns absent from the row's table are simply left out of the
                    // payload.
                    if (!row.Table.Columns.Contains(wcol)) continue;

                    object valueToWrite;
                    string dbTarget = wcol;
                    bool isHidden = false;
                    string actualTarget;
                    if (hiddenToDb.TryGetValue(wcol, out actualTarget))
                    {
                        dbTarget = actualTarget;
                        isHidden = true;
                    }

                    if (isHidden)
                    {
                        // FK key column: written as a text key or an integer key depending on the target column.
                        EntityColumn fkTargetColumn = null;
                        if (meta != null)
                            meta.TryGetValue(dbTarget, out fkTargetColumn);
                        // Text-key targets get trimmed text; other targets get a long when the key
                        // parses as an integer, otherwise trimmed text.
                        valueToWrite = BuildFkValue(row[wcol], fkTargetColumn);
                        bool textKeyFk = LookupKeyNormalizer.IsTextKeyColumn(fkTargetColumn);
                        // Text keys are never checked for rounding, since their digits are kept as
                        // text.
                        if (!textKeyFk && MayBeRoundedByExcel(row[wcol], fkTargetColumn)) roundedNumberColumns?.Add(dbTarget);
                    }
                    else
                    {
                        object v = row[wcol];
                        // Empty cells become JSON null.
                        if (v == null || v == DBNull.Value)
                        {
                            valueToWrite = null;
                        }
                        else
                        {
                            EntityColumn col;
                            // Metadata is looked up by database name. Without it, the value is
                            // classified only by how its text looks.
                            if (meta != null && meta.TryGetValue(dbTarget, out col))
                            {
                                if (IsDateTimeOffsetColumn(col))
                                {
                                    // Preserve the wall-clock + UTC-offset text exactly; do not reinterpret as a local DateTime
                                    string dtoText = v as string;
                                    // Text is kept as typed, offset included; any other value goes
                                    // through FormatAsIsoDate.
                                    valueToWrite = dtoText != null ? dtoText.Trim() : FormatAsIsoDate(v, false);
                                }
                                else if (IsTimeColumn(col))
                                {
                                    // SQL TIME has no calendar date; parsing as DateTime would invent a bogus date
                                    valueToWrite = FormatAsTime(v);
                                }
                                else if (SqlTypeClassifier.IsDateLike(col.DataType))
                                {
                                    // Pure date columns drop the time part.
                                    bool pureDate = SqlTypeClassifier.IsPureDate(col.SqlDataType ?? col.DataType);
                                    valueToWrite = FormatAsIsoDate(v, pureDate);
                                }
                                else if (SqlTypeClassifier.IsNumeric(col.DataType))
                                {
                                    valueToWrite = FormatNumericForSql(v, col.DataType);
                                    // The flag is recorded in addition to writing the value, so
                                    // callers decide whether to stop.
                                    if (MayBeRoundedByExcel(v, col)) roundedNumberColumns?.Add(dbTarget);
                                }
                                else if (SqlTypeClassifier.IsBinary(col.DataType))
                                {
                                    byte[] bytes = v as byte[];
                                    // A byte array becomes "0x..." hex; an empty array becomes
                                    // null. Any other value is written as its text.
                                    valueToWrite = bytes != null
                                                 ? ByteArrayToHexString(bytes)
                                                 : SafeStr(v);
                                }
                                else
                                {
                                    valueToWrite = SqlValueFormatter.ToText(v);
                                }
                            }
                            else
                            {
                                string s = SafeStr(v);
                                // Text such as "1 234,5" is sent through FormatNumericForSql;
                                // anything else, including "1,234.5" with two separators, stays as
                                // text.
                                if (!string.IsNullOrWhiteSpace(s) && LooksLikeNumber(s))
                                    valueToWrite = FormatNumericForSql(v, null);
                                else
                                    valueToWrite = s;
                            }
                        }
                    }

                    dict[dbTarget] = valueToWrite;
                }
            }
            catch (Exception)
            {
                // Swallow and serialise whatever was collected
            }
            // Column order in the JSON follows includedColumns enumeration.
            return JsonConvert.SerializeObject(dict);
        }

        private static bool PrimaryKeyValuesMatch(
            Dictionary<string, object> left,
            Dictionary<string, object> right,
            PrimaryKeyDefinition primaryKey)
        {
            // With no defined key, any two rows count as a match.
            if (primaryKey == null || !primaryKey.IsDefined) return true;
            foreach (var column in primaryKey.Columns)
            {
                object leftValue;
                // Values compare as invariant text ignoring case; a missing column and a null
                // value both become "". So int 5, double 5.0 and the string "5" all match.
                var leftText = left != null && left.TryGetValue(column, out leftValue)
                    ? Convert.ToString(leftValue, CultureInfo.InvariantCulture) ?? ""
                    : "";
                object rightValue;
                var rightText = right != null && right.TryGetValue(column, out rightValue)
                    ? Convert.ToString(rightValue, CultureInfo.InvariantCulture) ?? ""
                    : "";
                if (!string.Equals(leftText, rightText, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts digits, at most one ',' or '.', spaces, and a minus sign when the text begins
        /// with one. "-12,5" passes, while "1e5" and "1.2.3" fail. At least one digit is required.
        /// </summary>
        private static bool LooksLikeNumber(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (s.Length == 0) return false;
            bool hasDigit = false;
            int separatorCount = 0;
            foreach (char c in s)
            {
                if (char.IsDigit(c)) hasDigit = true;
                else if (c == ',' || c == '.') separatorCount++;
                else if (c == '-' && s.IndexOf(c) == 0) { /* leading sign */ }
                else if (char.IsWhiteSpace(c)) { /* inner whitespace */ }
                else return false;
            }
            return hasDigit && separatorCount <= 1;
        }

        /// <summary>
        /// Produces a SQL-safe decimal string for WriteSql.
        /// Never emits scientific notation; CurrentCulture display must not break SQL cast.
        /// </summary>
        private static string FormatNumericForSql(object cell, string dataType)
        {
            if (cell == null || cell == DBNull.Value) return null;

            // Typed numbers are formatted directly in invariant culture; only other values reach
            // the text parsing below.
            if (cell is decimal)
            {
                var dec = (decimal)cell;
                return dec.ToString(CultureInfo.InvariantCulture);
            }
            if (cell is float)
            {
                var flt = (float)cell;
                // The float is widened to double before formatting.
                return PlainNumber(flt);
            }
            if (cell is double)
            {
                var dbl = (double)cell;
                return PlainNumber(dbl);
            }
            if (cell is int) { var iv = (int)cell; return iv.ToString(CultureInfo.InvariantCulture); }
            if (cell is long) { var lv = (long)cell; return lv.ToString(CultureInfo.InvariantCulture); }
            if (cell is short) { var sv = (short)cell; return sv.ToString(CultureInfo.InvariantCulture); }
            if (cell is byte) { var bv = (byte)cell; return bv.ToString(CultureInfo.InvariantCulture); }

            // String fallback: parse text with either decimal separator
            string s = SafeStr(cell)?.Trim();
            // Blank text gives null, which becomes JSON null.
            if (string.IsNullOrEmpty(s)) return null;

            decimal parsed;
            // Pass 1: CurrentCulture for this user's locale
            if (decimal.TryParse(s,
                                 NumberStyles.Float,
                                 CultureInfo.CurrentCulture,
                                 out parsed))
                return parsed.ToString(CultureInfo.InvariantCulture);

            // Pass 2: InvariantCulture as belt-and-suspenders
            if (decimal.TryParse(s,
                                 NumberStyles.Float,
                                 CultureInfo.InvariantCulture,
                                 out var inv2))
                return inv2.ToString(CultureInfo.InvariantCulture);

            // Unexpected - return as-is to trigger SQL error on UPDATE and give the user useful feedback
            return s;
        }

        /// <summary>
        /// Flags only double or float cells at or above ExcelExactNumberLimit. With no metadata or
        /// type, the cell is flagged. Otherwise it is flagged only when the type is exact numeric:
        /// 1234567890123456789.0 on an exact type is flagged, on a non-exact type it is not.
        /// </summary>
        private static bool MayBeRoundedByExcel(object cell, EntityColumn column)
        {
            double number;
            if (cell is double) number = (double)cell;
            else if (cell is float) number = (float)cell;
            else return false;

            if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) < ExcelExactNumberLimit)
                return false;
            // DataType is preferred; SqlDataType is used only when DataType is null.
            var type = column?.DataType ?? column?.SqlDataType;
            return type == null || SqlTypeClassifier.IsExactNumeric(type);
        }

        /// <summary>
        /// Whole numbers below 1e21 use "F0", so 1e20 becomes "100000000000000000000". Others take
        /// the round-trip text and re-read it as decimal to drop exponents: 1.5E-05 becomes
        /// "0.000015" and 1e25 becomes "10000000000000000000000000".
        /// </summary>
        private static string PlainNumber(double number)
        {
            if (double.IsNaN(number) || double.IsInfinity(number)) return number.ToString(CultureInfo.InvariantCulture);
            if (number == Math.Floor(number) && Math.Abs(number) < 1e21)
                return number.ToString("F0", CultureInfo.InvariantCulture);
            var roundTrip = number.ToString("R", CultureInfo.InvariantCulture);
            decimal exact;
            // If the round-trip text does not fit a decimal, it is returned unchanged.
            if (!decimal.TryParse(roundTrip, NumberStyles.Float, CultureInfo.InvariantCulture, out exact)) return roundTrip;
            return exact.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatAsIsoDate(object cell, bool pureDate)
        {
            // Dates are written as "yyyy-MM-dd" for pure dates, otherwise with seconds, and
            // milliseconds only when non-zero.
            if (cell == null || cell == DBNull.Value) return null;

            DateTime dt;
            if (TryCoerceToDateTime(cell, out dt))
            {
                if (pureDate)
                    return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return dt.ToString(dt.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff",
                                   CultureInfo.InvariantCulture);
            }

            // Text that cannot be read as a date is passed through, so the database reports the
            // bad value rather than it being lost.
            string text = SafeStr(cell);
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return null;
        }

        /// <summary>
        /// Formats a SQL TIME cell into hh:mm:ss[.fff] text.
        /// A fractional-day double from Excel is rounded to the millisecond; values
        /// outside the valid 0 to 24 hour range are returned unchanged so SQL flags them.
        /// </summary>
        private static string FormatAsTime(object cell)
        {
            if (cell == null || cell == DBNull.Value) return null;

            // A day fraction is turned into milliseconds: 0.5 gives 43200000 ms, written
            // "12:00:00".
            if (cell is double fraction)
            {
                // Negative values and values of a whole day or more are returned as round-trip
                // text.
                if (fraction < 0d || fraction >= 1d)
                    return fraction.ToString("R", CultureInfo.InvariantCulture);
                var time = TimeSpan.FromMilliseconds(Math.Round(fraction * TimeSpan.FromDays(1).TotalMilliseconds));
                // Rounding can reach exactly one day, for example 0.9999999999; that result is
                // clamped to 23:59:59.999 so "hh" does not wrap to 00.
                if (time >= TimeSpan.FromDays(1))
                    time = TimeSpan.FromDays(1) - TimeSpan.FromMilliseconds(1);
                return time.ToString(time.Milliseconds == 0 ? @"hh\:mm\:ss" : @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
            }

            if (cell is TimeSpan)
                return ((TimeSpan)cell).ToString("c", CultureInfo.InvariantCulture);

            // A value already held as text, for example from CSV or pasted cells
            string text = SafeStr(cell)?.Trim();
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return null;
        }

        private static bool IsDateTimeOffsetColumn(EntityColumn column)
        {
            // Matches either the .NET type name or the SQL type name, ignoring case.
            return string.Equals(column?.DataType, "DateTimeOffset", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals((column?.SqlDataType ?? string.Empty).Trim(), "datetimeoffset", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTimeColumn(EntityColumn column)
        {
            // Matches either the .NET type name or the SQL type name, ignoring case.
            return string.Equals(column?.DataType, "TimeSpan", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals((column?.SqlDataType ?? string.Empty).Trim(), "time", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Public and also used by key display and payload formatting. Tries, in order: a DateTime
        /// value, numeric cells as Excel serials, then text as a serial, then fixed formats, the
        /// current culture and the invariant culture.
        /// </summary>
        public static bool TryCoerceToDateTime(object cell, out DateTime dt)
        {
            // 1) Native DateTime
            if (cell is DateTime dtn) { dt = dtn; return true; }

            // 2) Numeric serial (float, double, decimal, long)
            try
            {
                // If FromSerial throws, the catch below lets the value continue to the text forms.
                if (cell is double d) { dt = ExcelSerialDate.FromSerial(d); return true; }
                if (cell is float f) { dt = ExcelSerialDate.FromSerial(f); return true; }
                if (cell is decimal m) { dt = ExcelSerialDate.FromSerial((double)m); return true; }
                if (cell is long l) { dt = ExcelSerialDate.FromSerial(l); return true; }
            }
            catch { }

            // Integer cells are not treated as date serials
            if (cell is int)
            {
                dt = default(DateTime);
                return false;
            }

            string s = SafeStr(cell)?.Trim();
            if (!string.IsNullOrEmpty(s))
            {
                // 3) Text forms: a numeric serial first
                double serial;
                // Numeric text is read as a serial before any date pattern, so "45000" is a serial
                // rather than a date string.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) ||
                    double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out serial))
                {
                    try { dt = ExcelSerialDate.FromSerial(serial); return true; }
                    catch { /* fall through to string forms */ }
                }

                // Exact ISO patterns first, then current culture, then culture invariant.
                string[] exactFormats = {
                    "yyyy-MM-dd",
                    "yyyy-MM-dd HH:mm:ss",
                    "yyyy-MM-ddTHH:mm:ss",
                    "yyyy-MM-ddTHH:mm:ss.fff",
                    "dd/MM/yyyy",
                    "dd/MM/yyyy HH:mm:ss"
                };
                DateTime parsed;
                // AssumeLocal marks parsed values as local time when the text carries no zone.
                if (DateTime.TryParseExact(s, exactFormats, CultureInfo.InvariantCulture,
                                         DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out parsed) ||
                    DateTime.TryParse(s, CultureInfo.CurrentCulture,
                                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out parsed) ||
                    DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out parsed))
                {
                    dt = parsed;
                    return true;
                }
            }

            dt = default(DateTime);
            return false;
        }

        /// <summary>
        /// Returns DBNull for a missing row, table or column, so optional columns such as
        /// "RowVersion" may be absent.
        /// </summary>
        private static object GetOptional(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || string.IsNullOrEmpty(columnName)) return DBNull.Value;
            if (!row.Table.Columns.Contains(columnName)) return DBNull.Value;
            return row[columnName];
        }

        /// <summary>
        /// Whitespace-only text counts as empty; other values pass through unchanged.
        /// </summary>
        private static object BlankToNull(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            var text = value as string;
            if (text != null && string.IsNullOrWhiteSpace(text)) return null;
            return value;
        }

        /// <summary>
        /// DBNull gives null, while a null reference gives "" through Convert.ToString. Formatting
        /// uses the current culture.
        /// </summary>
        private static string SafeStr(object value) => value == DBNull.Value ? null : Convert.ToString(value);

        private static object BuildFkValue(object cell, EntityColumn targetColumn)
        {
            // Blank cells give null, which is written as JSON null.
            if (cell == null || cell == DBNull.Value) return null;
            var text = SqlValueFormatter.ToText(cell)?.Trim();
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (LookupKeyNormalizer.IsTextKeyColumn(targetColumn)) return text;
            // When the key does not parse as a long, the trimmed text is written instead.
            return SafeInt64(cell) ?? (object)text;
        }

        private static long? SafeInt64(object value)
        {
            if (value == DBNull.Value || value == null) return null;
            // Normalised in integer mode first, so only text that parses as a plain invariant
            // integer gives a value.
            var normalized = LookupKeyNormalizer.Normalize(value, false);
            if (string.IsNullOrWhiteSpace(normalized)) return null;
            long result;
            if (long.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return result;
            return null;
        }

        /// <summary>
        /// Blank or malformed base64 gives null instead of throwing.
        /// </summary>
        private static byte[] Base64ToBytes(string b64)
        {
            if (string.IsNullOrWhiteSpace(b64)) return null;
            try { return Convert.FromBase64String(b64); }
            catch { return null; }
        }

        // Formats raw bytes as a hex literal (0x...).
        private static string ByteArrayToHexString(byte[] bytes)
        {
            // An empty array gives null, so an empty binary value is written as JSON null.
            if (bytes == null || bytes.Length == 0) return null;
            // Capacity is two hex digits per byte plus the "0x" prefix.
            var sb = new System.Text.StringBuilder("0x", bytes.Length * 2 + 2);
            // Uppercase, two digits per byte: {0x0A, 0xFF} becomes "0x0AFF".
            foreach (byte b in bytes) sb.AppendFormat("{0:X2}", b);
            return sb.ToString();
        }

        /// <summary>
        /// Works out the display status for a single live row from information already in memory.
        /// Empty when no sent column differs from the snapshot row; otherwise U with up to three
        /// changed column names and a count of any further ones.
        /// </summary>
        public static string ComputeLiveRowStatus(
            DataRow snapshotRow,
            IReadOnlyDictionary<string, object> currentValues,
            List<EntityColumn> cols,
            List<LookupMap> fkMaps)
        {
            // Without both a snapshot row and current values there is nothing to compare, so the
            // status is empty.
            if (snapshotRow == null || currentValues == null)
                return string.Empty;

            // Holds the FK map display column names, used to swap an editable display column for
            // its "_FkId" companion.
            var fkHidden = new HashSet<string>(
                (fkMaps ?? Enumerable.Empty<LookupMap>()).Select(m => m.ColumnName),
                StringComparer.OrdinalIgnoreCase);

            // Same editable set the diff engine writes, so status tracks real payload columns
            var editable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in (cols ?? new List<EntityColumn>())
                .Where(c => c.IsEditable && (c.HelpText == null || !c.HelpText.StartsWith("Lookup from ", StringComparison.OrdinalIgnoreCase))))
            {
                // Same selection rule as Compute, including the "Lookup from " exclusion.
                editable.Add(fkHidden.Contains(c.ColumnName) ? c.ColumnName + "_FkId" : c.ColumnName);
            }
            foreach (var fkMap in fkMaps ?? Enumerable.Empty<LookupMap>())
            {
                var metaCol = (cols ?? new List<EntityColumn>())
                    .FirstOrDefault(c => c.ColumnName.Equals(fkMap.ColumnName, StringComparison.OrdinalIgnoreCase));
                if (metaCol != null && metaCol.IsEditable)
                    editable.Add(fkMap.HiddenIdColumnName);
            }

            // Hidden visible-name column to User-facing label so changed-column preview reads naturally
            var hiddenToDb = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Labels here use the map's DisplayColumnName, whereas Compute maps to ColumnName.
            foreach (var fkMap in fkMaps ?? Enumerable.Empty<LookupMap>())
                hiddenToDb[fkMap.HiddenIdColumnName] = fkMap.DisplayColumnName;

            var matchingChangedColumns = new List<string>();
            foreach (var col in editable)
            {
                if (col.Equals("__Status", StringComparison.OrdinalIgnoreCase)) continue; // derived, never payload
                // Only columns present in the snapshot table are compared. A column missing from
                // currentValues reads as null.
                if (!snapshotRow.Table.Columns.Contains(col)) continue;

                object sv = BlankToNull(snapshotRow[col]);
                object cv;
                currentValues.TryGetValue(col, out cv);
                cv = BlankToNull(cv);

                // FK hidden columns may hold integer keys or text keys (user_id). Normalise
                // through LookupKeyNormalizer so numeric text compares equal to integer cells
                // and text keys are never numerically coerced (preserving leading zeros and minus signs).
                if (col.EndsWith("_FkId", StringComparison.OrdinalIgnoreCase))
                {
                    var fk = (fkMaps ?? Enumerable.Empty<LookupMap>()).FirstOrDefault(m => col.Equals(m.HiddenIdColumnName, StringComparison.OrdinalIgnoreCase));
                    // Text mode comes from the map's TargetKeyIsText flag, not from column
                    // metadata as in Compute.
                    bool legacyText = fk != null && fk.TargetKeyIsText;
                    sv = LookupKeyNormalizer.Normalize(sv, legacyText);
                    cv = LookupKeyNormalizer.Normalize(cv, legacyText);
                }

                if (!Equals(sv, cv))
                {
                    string name;
                    // Hidden id columns are shown by their display label; others by their own
                    // name.
                    string label = hiddenToDb.TryGetValue(col, out name) ? name : col;
                    matchingChangedColumns.Add(label);
                }
            }

            if (matchingChangedColumns.Count == 0) return string.Empty;
            if (matchingChangedColumns.Count <= 3) return "U · " + string.Join(", ", matchingChangedColumns);

            int more = matchingChangedColumns.Count - 3;
            // With five changed columns A to E, the result is "U · A, B, C (+2 more)".
            return "U · " + string.Join(", ", matchingChangedColumns.Take(3)) + $" (+{more} more)";
        }

    }
}
