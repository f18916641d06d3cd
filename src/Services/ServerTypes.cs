/*
 * Maps free-form server-type text to one of four canonical names and derives per-type facts from
 * it. Normalize is the only place the text is interpreted. Every other member calls it, either
 * directly or through IsPostgreSql and IsLakebase, so a new spelling needs a case only there.
 */
using System;

namespace ElroRia.Services
{
    /// <summary>
    /// The server-type vocabulary: "SqlServer" (also Azure SQL and Fabric), "PostgreSql",
    /// "Lakebase" and "Databricks". Anything blank or unknown counts as SQL Server.
    /// </summary>
    public static class ServerTypes
    {
        public const string SqlServer = "SqlServer";
        public const string PostgreSql = "PostgreSql";
        public const string Lakebase = "Lakebase";
        public const string Databricks = "Databricks";

        public static string Normalize(string serverType)
        {
            // Spaces are removed and the text upper-cased, so "Postgre SQL" and "pg" give
            // PostgreSql and "Databricks SQL Warehouse" gives Databricks. Null, "MySQL" and any
            // other unknown text give SqlServer.
            switch ((serverType ?? string.Empty).Trim().Replace(" ", string.Empty).ToUpperInvariant())
            {
                case "POSTGRESQL":
                case "POSTGRES":
                case "PG":
                    return PostgreSql;
                case "LAKEBASE":
                    return Lakebase;
                case "DATABRICKS":
                case "DATABRICKSSQLWAREHOUSE":
                    return Databricks;
                default:
                    return SqlServer;
            }
        }

        public static bool IsPostgreSql(string serverType) => Normalize(serverType) == PostgreSql;

        public static bool IsLakebase(string serverType) => Normalize(serverType) == Lakebase;

        /// <summary>PostgreSQL and Lakebase, which both speak the PostgreSQL protocol.</summary>
        public static bool IsPostgresFamily(string serverType) => IsPostgreSql(serverType) || IsLakebase(serverType);

        public static SqlDialect DialectFor(string serverType)
        {
            // Lakebase gets the PostgreSQL dialect because it is in the Postgres family.
            if (IsPostgresFamily(serverType)) return SqlDialect.PostgreSql;
            return Normalize(serverType) == Databricks ? SqlDialect.Databricks : SqlDialect.SqlServer;
        }

        /// <summary>Only SQL Server has a rowversion column type.</summary>
        public static bool SupportsRowVersion(string serverType) => Normalize(serverType) == SqlServer;

        public static string DisplayName(string serverType)
        {
            // Normalizes first, so "pg" displays as "PostgreSQL" and a blank type as "SQL Server".
            switch (Normalize(serverType))
            {
                case PostgreSql: return "PostgreSQL";
                case Lakebase: return "Lakebase";
                case Databricks: return "Databricks";
                default: return "SQL Server";
            }
        }
    }
}
