using System;

namespace ElroRia.Services
{
    /// <summary>SQL Server and Azure SQL: the TDS batches with their default limits.</summary>
    internal sealed class SqlServerDmlExecutor : TdsDefaultDmlExecutor
    {
        public SqlServerDmlExecutor(Func<string, string, object> convertToSqlValue) : base(convertToSqlValue) { }
    }

    /// <summary>
    /// Fabric Warehouse: its own batch caps, rows counted from the statement's own total, and a
    /// MERGE update that reports each row twice accepted.
    /// </summary>
    internal sealed class FabricWarehouseDmlExecutor : TdsDefaultDmlExecutor
    {
        public FabricWarehouseDmlExecutor(Func<string, string, object> convertToSqlValue) : base(convertToSqlValue) { }

        protected override int MaxBatchParameters => SqlBatchHelpers.FabricMaxBatchParameters;

        protected override int MaxBatchRows => SqlBatchHelpers.FabricMaxBatchRows;

        protected override bool CountRowsWithRowCount => false;

        protected override void ValidateUpdateRowsAffected(int rowsAffected, int expectedRows, DmlContext ctx)
        {
            if (!SqlBatchHelpers.BatchUpdateRowsAffectedMatches(rowsAffected, expectedRows, allowFabricMergeUpdateDoubleCount: true))
                base.ValidateUpdateRowsAffected(rowsAffected, expectedRows, ctx);
        }
    }
}
