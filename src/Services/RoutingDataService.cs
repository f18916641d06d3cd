using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using ElroRia.Models;

namespace ElroRia.Services
{
    using static DiffEngine;

    /// <summary>
    /// Composite <see cref="IDataService"/> that dispatches every call to the
    /// concrete service for the currently active server type. The
    /// concrete services are constructed lazily, the first time we
    /// actually need to talk to them — so a workbook that only ever
    /// uses SQL Server doesn't pay the Databricks connect cost. Each
    /// switch reads <see cref="AppState.ServerType"/> at call time,
    /// which means switching the server type mid-session takes effect on the
    /// next refresh / submit with no service swap.
    ///
    /// CALLER CONTRACT: every method on this class re-resolves the
    /// inner service from <see cref="AppState.ServerType"/> at the
    /// moment the call is made. A result fetched from one server type
    /// and passed to <see cref="LoadEntityAsync"/> / <see cref="ApplyChangesAsync"/> /
    /// <see cref="GetLookupsAsync"/> after the server type changed will
    /// hit the new inner service. Callers should complete one fetch
    /// end-to-end before the server type can change.
    /// </summary>
    public sealed class RoutingDataService : IDataService
    {
        private readonly AppState _state;
        private readonly IDataService _sqlServer;
        private readonly Lazy<IDataService> _databricks;
        private readonly Lazy<IDataService> _postgres;

        public RoutingDataService(
            AppState state,
            IDataService sqlServer,
            Func<IDataService> databricksFactory,
            Func<IDataService> postgresFactory)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _sqlServer = sqlServer ?? throw new ArgumentNullException(nameof(sqlServer));
            if (databricksFactory == null) throw new ArgumentNullException(nameof(databricksFactory));
            if (postgresFactory == null) throw new ArgumentNullException(nameof(postgresFactory));
            // ExecutionAndPublication runs each factory at most once even when two calls race on
            // first use, so only one instance exists to dispose.
            _databricks = new Lazy<IDataService>(databricksFactory, LazyThreadSafetyMode.ExecutionAndPublication);
            _postgres = new Lazy<IDataService>(postgresFactory, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Resolved again on every access, never cached, so a server-type change takes effect on
        /// the very next call.
        /// </summary>
        private IDataService Current
        {
            get
            {
                // Anything Normalize does not map to Databricks, PostgreSql or Lakebase, including
                // null or unknown values, falls back to SQL Server.
                switch (ServerTypes.Normalize(_state.ServerType))
                {
                    case "Databricks":
                        return _databricks.Value;

                    case "PostgreSql":
                    // Lakebase shares the PostgreSQL service, so both server types use the same
                    // inner instance.
                    case "Lakebase":
                        return _postgres.Value;

                    default:
                        return _sqlServer;
                }
            }
        }

        public Task<List<EntityInfo>> GetEntitiesAsync(CancellationToken ct = default) =>
            Current.GetEntitiesAsync(ct);

        public Task<List<EntityColumn>> GetEntityColumnsAsync(EntityInfo entity, CancellationToken ct = default) =>
            Current.GetEntityColumnsAsync(entity, ct);

        public Task<TableSetupDetectionResult> DetectTableSetupAsync(EntityInfo entity, CancellationToken ct = default) =>
            Current.DetectTableSetupAsync(entity, ct);

        public Task<CandidateKeyValidationResult> ValidatePrimaryKeyCandidateAsync(
            EntityInfo entity, IEnumerable<string> selectedColumns, CancellationToken ct = default) =>
            Current.ValidatePrimaryKeyCandidateAsync(entity, selectedColumns, ct);

        public Task<List<LookupMap>> GetLookupsAsync(int entityId, CancellationToken ct = default) =>
            Current.GetLookupsAsync(entityId, ct);

        public Task<DataTable> LoadEntityAsync(
            EntityInfo entity, List<EntityColumn> columns, string extraFilter = null, CancellationToken ct = default) =>
            Current.LoadEntityAsync(entity, columns, extraFilter, ct);

        public Task<long> GetRowCountAsync(EntityInfo entity, string extraFilter = null, CancellationToken ct = default) =>
            Current.GetRowCountAsync(entity, extraFilter, ct);

        public Task<SubmitResult> ApplyChangesAsync(
            EntityInfo entity, IList<ChangeRow> rows, bool debug, CancellationToken ct = default) =>
            Current.ApplyChangesAsync(entity, rows, debug, ct);

        public Task ValidatePendingChangesAsync(EntityInfo entity, IList<ChangeRow> rows, CancellationToken ct = default) =>
            Current.ValidatePendingChangesAsync(entity, rows, ct);

        public Task<DataTable> SearchLookupAsync(
            string targetSchema, string targetTable, string q,
            int top = 50, string orderBy = "Code ASC",
            string displayExpr = null, string targetKeyColumn = null, string filterPredicate = null,
            CancellationToken ct = default) =>
            Current.SearchLookupAsync(targetSchema, targetTable, q, top, orderBy, displayExpr, targetKeyColumn, filterPredicate, ct);

        /// <summary>
        /// Each disposal is isolated so one failing service cannot stop the others from being
        /// released.
        /// </summary>
        public void Dispose()
        {
            try { _sqlServer.Dispose(); } catch { }
            // Checked first so that disposal never creates a lazy service just to dispose it.
            if (_databricks.IsValueCreated)
            {
                try { _databricks.Value.Dispose(); } catch { }
            }
            if (_postgres.IsValueCreated)
            {
                try { _postgres.Value.Dispose(); } catch { }
            }
        }
    }
}
