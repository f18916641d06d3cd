/*
 * Builds a case- and whitespace-insensitive key that names one table on one server and database,
 * and decides when a filter picked in a wizard applies to a given entity.
 */
using System;
using ElroRia.Models;

namespace ElroRia.Services
{
    public static class EntityFilterKey
    {
        public static string For(string serverType, string server, string database, EntityInfo entity)
        {
            if (entity == null) return null;

            // For example, For(null, " srv ", "db", dbo.Orders) gives
            // "SQLSERVER|SRV|DB|DBO|ORDERS", since a blank server type becomes SqlServer and each
            // part is trimmed and upper-cased.
            return string.Join("|", new[]
            {
                Normalize(string.IsNullOrWhiteSpace(serverType) ? "SqlServer" : serverType),
                Normalize(server),
                Normalize(database),
                Normalize(entity.SchemaName),
                Normalize(entity.TableName)
            });
        }

        public static bool SameTable(EntityInfo a, EntityInfo b)
        {
            if (a == null || b == null) return false;

            return string.Equals(Normalize(a.SchemaName), Normalize(b.SchemaName), StringComparison.Ordinal)
                && string.Equals(Normalize(a.TableName), Normalize(b.TableName), StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false when schema or table differ, leaving filter null; server and database are
        /// not compared. On a match, a blank wizard query yields a null filter.
        /// </summary>
        public static bool TryResolvePickedFilter(EntityInfo pickedEntity, EntityInfo wizardEntity, string wizardSql, out string filter)
        {
            filter = null;

            if (!SameTable(pickedEntity, wizardEntity))
            {
                return false;
            }

            filter = string.IsNullOrWhiteSpace(wizardSql) ? null : wizardSql;
            return true;
        }

        static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
