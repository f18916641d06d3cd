/*
 * Turns the inserts and deletes that a table's configuration forbids into user-facing messages.
 * Evaluate counts them from change rows, while EvaluateCounts takes the counts directly. Both pass
 * only the forbidden counts to Describe, and a null result means nothing is blocked.
 */
using System;
using System.Collections.Generic;
using ElroRia.Models;

namespace ElroRia.Services
{
    using static DiffEngine;

    public static class OperationPolicy
    {
        public static string DescribeEntity(EntityInfo entity)
        {
            // The fallback order is DisplayName, then schema.table or the bare table name, then
            // the generic phrase.
            if (entity == null) return "this table";
            if (!string.IsNullOrWhiteSpace(entity.DisplayName)) return entity.DisplayName;
            if (!string.IsNullOrWhiteSpace(entity.TableName))
                return string.IsNullOrWhiteSpace(entity.SchemaName)
                    ? entity.TableName
                    : entity.SchemaName + "." + entity.TableName;
            return "this table";
        }

        public static string Evaluate(
            IEnumerable<ChangeRow> changes,
            TableConfiguration config,
            string entityLabel)
        {
            if (changes == null || config == null) return null;
            // With both operations allowed no row can be blocked, so the scan is skipped.
            if (config.AllowInsert && config.AllowDelete) return null;

            int inserts = 0;
            int deletes = 0;
            foreach (var row in changes)
            {
                if (row == null || string.IsNullOrEmpty(row.Operation)) continue;
                if (!config.AllowInsert && row.Operation.Equals("I", StringComparison.OrdinalIgnoreCase)) inserts++;
                else if (!config.AllowDelete && row.Operation.Equals("D", StringComparison.OrdinalIgnoreCase)) deletes++;
            }
            return Describe(inserts, deletes, entityLabel);
        }

        public static string EvaluateCounts(
            int newRowCount,
            int deleteMarkedCount,
            TableConfiguration config,
            string entityLabel)
        {
            if (config == null) return null;
            // Negative counts are clamped to zero, so they never produce a message.
            int inserts = config.AllowInsert ? 0 : Math.Max(0, newRowCount);
            int deletes = config.AllowDelete ? 0 : Math.Max(0, deleteMarkedCount);
            return Describe(inserts, deletes, entityLabel);
        }

        /// <summary>
        /// For example, 2 inserts and 1 delete for dbo.Orders yield the plural add message and the
        /// singular delete message, joined by CRLF.
        /// </summary>
        static string Describe(int inserts, int deletes, string entityLabel)
        {
            if (inserts == 0 && deletes == 0) return null;
            string label = string.IsNullOrWhiteSpace(entityLabel) ? "this table" : entityLabel;
            var parts = new List<string>();
            if (inserts > 0)
                parts.Add(inserts == 1
                    ? "Adding rows is not supported for " + label + ". Remove the new row and try again."
                    : string.Format("Adding rows is not supported for {0}. Remove the {1} new rows and try again.", label, inserts));
            if (deletes > 0)
                parts.Add(deletes == 1
                    ? "Deleting rows is not supported for " + label + ". Clear the delete mark on 1 row and try again."
                    : string.Format("Deleting rows is not supported for {0}. Clear the delete mark on {1} rows and try again.", label, deletes));
            return string.Join("\r\n", parts);
        }
    }
}
