/*
 * Orders the update rows of a diff around key and unique-column changes. KeyChangeUpdatePlanner
 * groups rows that change primary-key values so that a row whose target key is still held by
 * another pending row waits, and rows that swap keys in a loop end up in one group.
 * UniqueConstraintUpdatePlanner separates data-only rows that touch any column of a defined unique
 * key from the rest. It also reports which keys those rows touched. UniqueKeyUpdatePlan carries
 * that split.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElroRia.Services
{
    internal sealed class UniqueKeyUpdatePlan
    {
        public UniqueKeyUpdatePlan(
            IReadOnlyList<DiffEngine.ChangeRow> preInsertUpdates,
            IReadOnlyList<DiffEngine.ChangeRow> remainingUpdates,
            IReadOnlyList<PrimaryKeyDefinition> matchedUniqueKeys)
        {
            // Null lists become empty ones, so callers can enumerate without checks.
            PreInsertUpdates = preInsertUpdates ?? new List<DiffEngine.ChangeRow>();
            RemainingUpdates = remainingUpdates ?? new List<DiffEngine.ChangeRow>();
            MatchedUniqueKeys = matchedUniqueKeys ?? new List<PrimaryKeyDefinition>();
        }

        public IReadOnlyList<DiffEngine.ChangeRow> PreInsertUpdates { get; }
        public IReadOnlyList<DiffEngine.ChangeRow> RemainingUpdates { get; }
        public IReadOnlyList<PrimaryKeyDefinition> MatchedUniqueKeys { get; }
    }

    internal static class KeyChangeUpdatePlanner
    {
        /// <summary>
        /// True only when both keys are defined and list the same columns in the same order,
        /// ignoring case. (Id, Code) against (code, id) is false.
        /// </summary>
        public static bool PrimaryKeysMatch(
            PrimaryKeyDefinition configuredPrimaryKey,
            PrimaryKeyDefinition databasePrimaryKey)
        {
            if (configuredPrimaryKey == null || databasePrimaryKey == null)
                return false;
            if (!configuredPrimaryKey.IsDefined || !databasePrimaryKey.IsDefined)
                return false;
            if (configuredPrimaryKey.Columns.Count != databasePrimaryKey.Columns.Count)
                return false;

            for (int index = 0; index < configuredPrimaryKey.Columns.Count; index++)
            {
                if (!string.Equals(
                    configuredPrimaryKey.Columns[index],
                    databasePrimaryKey.Columns[index],
                    StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns groups in execution order. With A: 1→2 and B: 2→1, no row is free, so A and B
        /// form one group.
        /// </summary>
        public static List<List<DiffEngine.ChangeRow>> PlanKeyChangeGroups(
            PrimaryKeyDefinition primaryKey,
            IEnumerable<DiffEngine.ChangeRow> keyChangeRows)
        {
            var rows = (keyChangeRows ?? Enumerable.Empty<DiffEngine.ChangeRow>()).ToList();
            var groups = new List<List<DiffEngine.ChangeRow>>();
            if (rows.Count == 0)
                return groups;

            var planned = new List<PlannedKeyChangeRow>();
            var bySource = new Dictionary<string, PlannedKeyChangeRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                string source;
                string target;
                // If any row lacks a full original or current key, or two rows share an original
                // key, every row gets its own group.
                if (!TryBuildKeySignature(primaryKey, row.OriginalPrimaryKeyValues, out source)
                    || !TryBuildKeySignature(primaryKey, row.CurrentPrimaryKeyValues, out target)
                    || bySource.ContainsKey(source))
                {
                    // Для неполного или повторного исходного ключа
                    // сохраняем старое поведение «каждая строка отдельно», не пытаясь склеивать цепочки.
                    return rows.Select(r => new List<DiffEngine.ChangeRow> { r }).ToList();
                }

                var item = new PlannedKeyChangeRow(row, source, target);
                planned.Add(item);
                bySource[source] = item;
            }

            var remaining = new Dictionary<string, PlannedKeyChangeRow>(bySource, StringComparer.OrdinalIgnoreCase);
            // A head's target key is not the source of any remaining row, so it can move now. With
            // A: 1→2 and B: 2→3, B goes first, which frees 2 for A in the next round.
            while (remaining.Count > 0)
            {
                // Head нового состояния не является текущим исходным ключом ни одной строки.
                // После выбора groups + remaining не пересекаются, затем удаляются.
                var heads = planned
                    .Where(row => remaining.ContainsKey(row.OriginalSignature)
                        && !remaining.ContainsKey(row.CurrentSignature))
                    .ToList();

                if (heads.Count > 0)
                {
                    foreach (var head in heads)
                    {
                        groups.Add(new List<DiffEngine.ChangeRow> { head.Row });
                        remaining.Remove(head.OriginalSignature);
                    }
                    continue;
                }

                var cycle = new List<PlannedKeyChangeRow>();
                var cycleSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // When no head exists, every remaining row's target is some remaining row's
                // source. The walk follows targets until it revisits a row, so the group can
                // include a tail feeding into the loop; a row whose key maps to itself forms a
                // group of one.
                PlannedKeyChangeRow current = planned.First(row => remaining.ContainsKey(row.OriginalSignature));
                while (current != null && cycleSignatures.Add(current.OriginalSignature))
                {
                    cycle.Add(current);
                    remaining.TryGetValue(current.CurrentSignature, out current);
                }

                groups.Add(cycle.Select(row => row.Row).ToList());
                foreach (var row in cycle)
                    remaining.Remove(row.OriginalSignature);
            }

            return groups;
        }

        private static bool TryBuildKeySignature(
            PrimaryKeyDefinition primaryKey,
            IReadOnlyDictionary<string, object> values,
            out string signature)
        {
            signature = null;
            if (primaryKey == null || !primaryKey.IsDefined || values == null)
                return false;

            // Missing columns are looked up as null. A blank signature counts as failure.
            signature = primaryKey.CreateRowKey(columnName =>
            {
                object value;
                return values.TryGetValue(columnName, out value) ? value : null;
            });
            return !string.IsNullOrWhiteSpace(signature);
        }

        private sealed class PlannedKeyChangeRow
        {
            public PlannedKeyChangeRow(DiffEngine.ChangeRow row, string originalSignature, string currentSignature)
            {
                Row = row;
                OriginalSignature = originalSignature;
                CurrentSignature = currentSignature;
            }

            public DiffEngine.ChangeRow Row { get; }
            public string OriginalSignature { get; }
            public string CurrentSignature { get; }
        }
    }

    internal static class UniqueConstraintUpdatePlanner
    {
        /// <summary>
        /// Rows with no rows, or no defined keys, come back whole in RemainingUpdates.
        /// </summary>
        public static UniqueKeyUpdatePlan SplitPreInsertUniqueUpdates(
            IEnumerable<PrimaryKeyDefinition> uniqueKeys,
            IEnumerable<DiffEngine.ChangeRow> dataOnlyRows)
        {
            var rows = (dataOnlyRows ?? Enumerable.Empty<DiffEngine.ChangeRow>()).ToList();
            var keys = DistinctDefinedKeys(uniqueKeys).ToList();
            if (rows.Count == 0 || keys.Count == 0)
                return new UniqueKeyUpdatePlan(new List<DiffEngine.ChangeRow>(), rows, new List<PrimaryKeyDefinition>());

            var changedColumns = new HashSet<string>(
                keys.SelectMany(key => key.Columns),
                StringComparer.OrdinalIgnoreCase);
            var matchedKeySignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var preInsert = new List<DiffEngine.ChangeRow>();
            var remaining = new List<DiffEngine.ChangeRow>();
            foreach (var row in rows)
            {
                // The keys of the deserialised change JSON are taken as the names of the changed
                // columns.
                var rowChangedColumns = SqlBatchHelpers.DeserializeChangeJson(row.Json).Keys.ToList();
                // A row touching no column of any unique key stays in the remaining list.
                if (!rowChangedColumns.Any(changedColumns.Contains))
                {
                    remaining.Add(row);
                    continue;
                }

                bool isRetargetableUpdate = false;
                foreach (var key in keys)
                {
                    if (key.Columns.Any(column => rowChangedColumns.Contains(column, StringComparer.OrdinalIgnoreCase)))
                    {
                        isRetargetableUpdate = true;
                        matchedKeySignatures.Add(key.ToConfigString());
                    }
                }

                if (isRetargetableUpdate)
                    preInsert.Add(row);
                else
                    remaining.Add(row);
            }

            // Keeps the keys in their original order, limited to those some row touched.
            var matchedKeys = keys
                .Where(key => matchedKeySignatures.Contains(key.ToConfigString()))
                .ToList();
            return new UniqueKeyUpdatePlan(preInsert, remaining, matchedKeys);
        }

        /// <summary>
        /// Lazily skips null and undefined keys and drops repeats by configuration string, ignoring
        /// case and keeping the first.
        /// </summary>
        private static IEnumerable<PrimaryKeyDefinition> DistinctDefinedKeys(IEnumerable<PrimaryKeyDefinition> uniqueKeys)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in uniqueKeys ?? Enumerable.Empty<PrimaryKeyDefinition>())
            {
                if (key == null || !key.IsDefined)
                    continue;
                var signature = key.ToConfigString();
                if (seen.Add(signature))
                    yield return key;
            }
        }
    }
}
