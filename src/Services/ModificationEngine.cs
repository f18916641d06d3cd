/*
 * Holds two data carriers: DmlBatchStats records a batch count, the slowest batch time and a mode
 * string, while DmlContext bundles a connection and transaction with entity metadata, columns, a
 * detection result and caller identity. DmlContext builds its column lookup and primary key once,
 * when it is constructed, so callers read them without recomputing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using ElroRia.Models;

namespace ElroRia.Services
{
    /// <summary>
    /// Telemetry for a multi-row INSERT batching attempt.
    /// </summary>
    internal sealed class DmlBatchStats
    {
        public int BatchCount { get; set; }
        public long MaxBatchMilliseconds { get; set; }

        public string Mode { get; set; }
    }

    internal sealed class DmlContext
    {
        public SqlConnection Connection { get; }
        public SqlTransaction Transaction { get; }
        public EntityInfo Entity { get; }
        public List<EntityColumn> Columns { get; }
        public TableSetupDetectionResult RuntimeDetection { get; }

        /// <summary>Dictionary lookup by column name.</summary>
        public IReadOnlyDictionary<string, EntityColumn> ColumnMeta { get; }
        public PrimaryKeyDefinition PrimaryKey { get; }
        public string ServerName { get; }
        public string UserPrincipalName { get; }

        public DmlContext(SqlConnection connection, SqlTransaction transaction, EntityInfo entity,
            List<EntityColumn> columns, TableSetupDetectionResult runtimeDetection,
            string serverName, string userPrincipalName)
        {
            Connection = connection;
            Transaction = transaction;
            Entity = entity;
            Columns = columns;
            RuntimeDetection = runtimeDetection;
            // Keys compare case-insensitively, so 'Id' and 'ID' find the same column. Two columns
            // whose names differ only by case make ToDictionary throw, and so does a null column
            // list.
            ColumnMeta = columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);
            // A null entity passes null to Parse rather than failing here.
            PrimaryKey = PrimaryKeyDefinition.Parse(entity?.PrimaryKeyColumn);
            ServerName = serverName;
            UserPrincipalName = userPrincipalName;
        }
    }
}
