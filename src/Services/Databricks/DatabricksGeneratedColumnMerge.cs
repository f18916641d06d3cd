using System.Collections.Generic;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Pure enrichment seam (M1 / CR-24): copies GENERATED-column and IDENTITY
    /// markers from a SHOW CREATE TABLE classification onto matching columns of a
    /// DESCRIBE TABLE snapshot. Only identity and generated-expression markers
    /// are copied; default expressions are never merged, so default and generated
    /// metadata stay distinct even on the enrichment path. Informational COMMENT
    /// text still comes from DESCRIBE only.
    /// </summary>
    public static class DatabricksGeneratedColumnMerge
    {
        /// <summary>
        /// Merges the classification into the describe snapshot in place.
        /// Columns absent from the classification, and auxiliary enrichment
        /// columns that DESCRIBE did not itself report, are never added. Returns
        /// how many DESCRIBE columns received at least one marker change.
        /// </summary>
        public static int Apply(
            DatabricksDescribeTableMetadata describe,
            IReadOnlyDictionary<string, DatabricksShowCreateColumnClassification> classifications)
        {
            // A null snapshot or an empty classification set changes nothing and reports zero.
            if (describe == null || describe.Columns == null
                || classifications == null || classifications.Count == 0)
            {
                return 0;
            }

            var enriched = 0;
            foreach (var column in describe.Columns)
            {
                if (column == null || string.IsNullOrWhiteSpace(column.Name))
                {
                    continue;
                }
                DatabricksShowCreateColumnClassification found;
                // Lookup uses the dictionary's own comparer; the parse result builds it
                // case-insensitive.
                if (!classifications.TryGetValue(column.Name, out found) || found == null)
                {
                    continue;
                }

                if (found.IsIdentity)
                {
                    // Only incomplete identity data is overwritten; an identity column that
                    // already has a mode is left alone.
                    if (!column.IsIdentity || string.IsNullOrWhiteSpace(column.IdentityGeneration))
                    {
                        column.IsIdentity = true;
                        column.IdentityGeneration = found.IdentityGeneration;
                        // Identity outranks generated; keep the axes disjoint.
                        column.IsGenerated = false;
                        column.GenerationExpression = null;
                        enriched++;
                    }
                }
                else if (found.IsGeneratedExpression && !column.IsIdentity)
                {
                    if (!column.IsGenerated || string.IsNullOrWhiteSpace(column.GenerationExpression))
                    {
                        column.IsGenerated = true;
                        column.GenerationExpression = found.GenerationExpression;
                        enriched++;
                    }
                }
            }
            return enriched;
        }
    }
}
