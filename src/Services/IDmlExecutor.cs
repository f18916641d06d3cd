/*
 * Declares batched insert, update and delete execution over DiffEngine change rows; each call
 * shares a DmlContext and returns DmlBatchStats.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElroRia.Services
{
    using static DiffEngine;

  internal interface IDmlExecutor
  {
    /// <summary>
    /// Each operation takes its own list of rows, so callers must split changes by kind before
    /// calling.
    /// </summary>
    Task<DmlBatchStats> InsertRowsBatchedAsync(
            DmlContext context,
            List<ChangeRow> insertRows,
            CancellationToken ct);

    Task<DmlBatchStats> UpdateRowsBatchedAsync(
            DmlContext context,
            List<ChangeRow> updateRows,
            CancellationToken ct);

    Task<DmlBatchStats> DeleteRowsBatchedAsync(
        DmlContext context,
        List<ChangeRow> deleteRows,
        CancellationToken ct);
  }
}
