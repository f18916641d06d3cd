using System;
using System.Collections.Generic;

namespace ElroRia.ExcelUI
{
    /// <summary>Row helpers for the batched __Status refresh, which works on in-memory Value2 blocks.</summary>
    internal static class StatusColHelpers
    {
        /// <summary>
        /// The array twin of ExcelGrid.ReadRowAsDictionary: one body row of a 1-based Value2 block
        /// as column name → value, keyed case-insensitively.
        /// </summary>
        public static Dictionary<string, object> ExtractRowFromDataArray(object[,] bodyData, int bodyRow1, Dictionary<string, int> colNameToIdx)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in colNameToIdx)
                row[kv.Key] = bodyData[bodyRow1, kv.Value];
            return row;
        }
    }
}
