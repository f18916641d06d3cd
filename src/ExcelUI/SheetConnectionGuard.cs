/*
 * Decides, from plain strings only, whether a sheet's recorded source connection differs from the
 * current one, and builds the short and long texts shown when it does. It reads nothing from Excel
 * or the session itself, so callers pass in both connections and the sheet's table.
 */
using System;
using ElroRia.Models;
using ElroRia.Services;

namespace ElroRia.ExcelUI
{
    /// <summary>
    /// Tells whether a sheet loaded from one server, database and server type is being used under
    /// another connection. A sheet with no recorded source is not treated as a mismatch.
    /// </summary>
    internal static class SheetConnectionGuard
    {
        public static bool TryBuildMismatchMessage(
            string currentServerType, string currentServer, string currentDatabase,
            string sourceServerType, string sourceServer, string sourceDatabase,
            string sheetName, EntityInfo entity, out string summary, out string details)
        {
            summary = null;
            details = null;
            // A sheet with neither a source server nor a source database returns false, and both
            // outputs stay null.
            if (string.IsNullOrWhiteSpace(sourceServer) && string.IsNullOrWhiteSpace(sourceDatabase))
                return false;

            bool Same(string a, string b) => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            // Server types are compared after Normalize, so "Postgres" matches "PostgreSql" and a
            // blank type matches "SqlServer". Server and database are trimmed and compared
            // ignoring case, with null treated as empty.
            if (ServerTypes.Normalize(currentServerType) == ServerTypes.Normalize(sourceServerType) &&
                Same(currentServer, sourceServer) && Same(currentDatabase, sourceDatabase))
                return false;

            // Without an entity the message says "this table"; otherwise it uses schema.table,
            // e.g. "dbo.Orders".
            string table = entity == null ? "this table" : $"{entity.SchemaName}.{entity.TableName}";
            summary = $"Sheet '{sheetName}' was loaded from another connection.";
            details =
                $"Sheet '{sheetName}' holds {table} loaded from {ServerTypes.DisplayName(sourceServerType)} '{sourceServer}', database '{sourceDatabase}'.\r\n" +
                $"You are now connected to {ServerTypes.DisplayName(currentServerType)} '{currentServer}', database '{currentDatabase}'.\r\n\r\n" +
                "Reconnect to the sheet's source to work with it, or load the table again under this connection.";
            return true;
        }
    }
}
