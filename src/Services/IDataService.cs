/*
 * Defines the database operations needed for each engine: discovering entities and their columns,
 * detecting table setup, loading and counting rows, validating and applying change rows, and
 * searching lookups. Every method is asynchronous and takes an optional cancellation token, and
 * implementations are disposable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using ElroRia.Models;

namespace ElroRia.Services
{
  public interface IDataService : IDisposable
  {
    Task<List<EntityInfo>> GetEntitiesAsync(CancellationToken ct = default);
    Task<List<EntityColumn>> GetEntityColumnsAsync(EntityInfo entity, CancellationToken ct = default);
    Task<TableSetupDetectionResult> DetectTableSetupAsync(EntityInfo entity, CancellationToken ct = default);
    /// <summary>
    /// Checks whether the selected columns could serve as the entity's primary key.
    /// </summary>
    Task<CandidateKeyValidationResult> ValidatePrimaryKeyCandidateAsync(EntityInfo entity, IEnumerable<string> selectedColumns, CancellationToken ct = default);
    Task<List<LookupMap>> GetLookupsAsync(int entityId, CancellationToken ct = default);

    // Data operations
    Task<DataTable> LoadEntityAsync(EntityInfo entity, List<EntityColumn> columns, string extraFilter = null, CancellationToken ct = default);
    Task<long> GetRowCountAsync(EntityInfo entity, string extraFilter = null, CancellationToken ct = default);
    /// <summary>
    /// Applies DiffEngine change rows to the entity; the debug flag is passed through to the
    /// implementation.
    /// </summary>
    Task<SubmitResult> ApplyChangesAsync(EntityInfo entity, System.Collections.Generic.IList<DiffEngine.ChangeRow> rows, bool debug, CancellationToken ct = default);
    /// <summary>
    /// Takes the same entity and change rows as ApplyChangesAsync but returns no result.
    /// </summary>
    Task ValidatePendingChangesAsync(
        EntityInfo entity,
        IList<DiffEngine.ChangeRow> rows,
        CancellationToken ct = default);

    // Lookup search (shared across engines)
    Task<DataTable> SearchLookupAsync(
        string targetSchema,
        string targetTable,
        string q,
        int top = 50,
        string orderBy = "Code ASC",
        string displayExpr = null,
        string targetKeyColumn = null,
        string filterPredicate = null,
        CancellationToken ct = default
    );
  }
}
