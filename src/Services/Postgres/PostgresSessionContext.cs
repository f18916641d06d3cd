/*
 * Holds session values and settings as delegates, so each read calls whatever was assigned rather
 * than a stored copy; unassigned ones return empty strings, null, false or no table configuration.
 */
using System;
using ElroRia.Models;

namespace ElroRia.Services.Postgres
{
    public sealed class PostgresSessionContext
    {
        public Func<string> Server { get; set; } = () => string.Empty;
        public Func<string> Database { get; set; } = () => string.Empty;
        public Func<string> Upn { get; set; } = () => string.Empty;
        public Func<string> Secret { get; set; } = () => null;
        public Func<bool> CanConfigureSharedConfiguration { get; set; } = () => false;
        public Func<bool> UsersSeeOnlyEnabledTables { get; set; } = () => false;
        public Func<string, string, TableConfiguration> GetTableConfig { get; set; } = (schema, table) => null;

        /// <summary>
        /// True only when GetTableConfig returns a non-null configuration for that schema and
        /// table.
        /// </summary>
        public bool HasTableConfig(string schema, string table)
        {
            return GetTableConfig(schema, table) != null;
        }
    }
}
