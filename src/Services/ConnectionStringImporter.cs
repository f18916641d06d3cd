/*
 * Turns a pasted connection string into the connect dialog's fields. TryParse picks the server
 * type from the shape of the text, in this order: a postgres URI, then a Databricks string (it has
 * an HTTPPath key), then a PostgreSQL key/value string (it has a Host key), and otherwise SQL
 * Server. Each branch fills one ConnectionStringImportResult, and any result without a server is
 * rejected at the end. ToEncryptOption works the other way round and turns the dialog's encryption
 * mode into a SqlClient option.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using ElroRia.Services.Postgres;

namespace ElroRia.Services
{
    /// <summary>The connect dialog's fields as read from a pasted connection string.</summary>
    public sealed class ConnectionStringImportResult
    {
        public string ServerType { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string AuthMode { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string EncryptMode { get; set; }
        public bool TrustServerCertificate { get; set; }
        public string HttpPath { get; set; }
    }

    /// <summary>
    /// Reads SQL Server, PostgreSQL (key/value or postgresql:// URI) and Databricks ODBC connection
    /// strings into the connect dialog's fields, and maps the dialog's encryption modes.
    /// </summary>
    public static class ConnectionStringImporter
    {
        /// <summary>Optional, False and No allow an unencrypted connection; Strict is TDS 8; anything else is Mandatory.</summary>
        public static SqlConnectionEncryptOption ToEncryptOption(string encryptMode)
        {
            // Null counts as Mandatory, and the text is trimmed and upper-cased first, so "
            // optional " gives Optional and "yes" gives Mandatory.
            switch ((encryptMode ?? "Mandatory").Trim().ToUpperInvariant())
            {
                case "OPTIONAL": case "FALSE": case "NO": return SqlConnectionEncryptOption.Optional;
                case "STRICT": return SqlConnectionEncryptOption.Strict;
                default: return SqlConnectionEncryptOption.Mandatory;
            }
        }

        /// <summary>
        /// On true, result is filled and error stays null. On false, result is null and error holds
        /// a message for the user.
        /// </summary>
        public static bool TryParse(string text, out ConnectionStringImportResult result, out string error)
        {
            result = null;
            error = null;
            string raw = (text ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                error = "Paste a connection string first.";
                return false;
            }

            // Any "://" after the first character routes the text to URI handling, before any
            // key/value parsing is tried.
            if (raw.IndexOf("://", StringComparison.Ordinal) > 0)
            {
                if (!raw.StartsWith("postgres", StringComparison.OrdinalIgnoreCase) ||
                    !PostgresSqlDialect.TryParseServer(raw, out PostgresServerAddress address))
                {
                    error = "Only postgresql:// addresses can be read as a URI.";
                    return false;
                }
                result = new ConnectionStringImportResult
                {
                    ServerType = ServerTypes.PostgreSql, Server = address.Server, Database = address.Database,
                    AuthMode = "PASSWORD", Username = address.User, EncryptMode = "Mandatory"
                };
                return true;
            }

            // DbConnectionStringBuilder reads key=value pairs separated by semicolons and matches
            // keys ignoring case. Malformed text throws an ArgumentException, which is reported
            // through error.
            var csb = new DbConnectionStringBuilder();
            try { csb.ConnectionString = raw; }
            catch (ArgumentException ex)
            {
                error = "The connection string could not be read: " + ex.Message;
                return false;
            }

            // Returns the trimmed value of the first listed key that has a non-blank value, else
            // null. For example, "Server= ;Data Source=db1" gives "db1".
            string Get(params string[] keys)
            {
                foreach (var key in keys)
                    if (csb.TryGetValue(key, out object value) && !string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)))
                        return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                return null;
            }
            // True only for "true" or "yes" in any case, or for "1". Null and anything else are
            // false.
            bool IsTrue(string value) => value != null &&
                (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value == "1");

            string httpPath = Get("HTTPPath", "HTTP Path");
            string host = Get("Host");
            // HTTPPath is tested before Host because a Databricks ODBC string carries a Host key
            // too. Without this order it would be read as PostgreSQL.
            if (httpPath != null)
            {
                string token = Get("PWD", "Password");
                // An AuthMech of exactly "3" gives PAT; any other value, or none, gives OAUTH. The
                // token comes from PWD or Password, and Catalog becomes the database.
                result = new ConnectionStringImportResult
                {
                    ServerType = ServerTypes.Databricks, Server = host, HttpPath = httpPath, Database = Get("Catalog"),
                    AuthMode = Get("AuthMech") == "3" ? "PAT" : "OAUTH", Password = token
                };
            }
            else if (host != null)
            {
                string port = Get("Port");
                // The SSL mode is matched upper-cased, so "verify-full" and "VerifyFull" both give
                // Strict. Disable, Allow and Prefer give Optional, and anything else, Require or
                // missing included, gives Mandatory.
                string sslMode = (Get("SSL Mode", "SslMode", "sslmode") ?? string.Empty).ToUpperInvariant();
                // The port is added through FormatServer only when it parses as an integer. For
                // example, Host=db;Port=5433 gives FormatServer("db", 5433), while Port=abc leaves
                // just "db".
                result = new ConnectionStringImportResult
                {
                    ServerType = ServerTypes.PostgreSql,
                    Server = port == null || !int.TryParse(port, out int p) ? host : PostgresSqlDialect.FormatServer(host, p),
                    Database = Get("Database", "DB"),
                    AuthMode = "PASSWORD",
                    Username = Get("Username", "User ID", "User Name", "User", "UserID"),
                    Password = Get("Password", "PWD"),
                    EncryptMode = sslMode == "DISABLE" || sslMode == "ALLOW" || sslMode == "PREFER" ? "Optional"
                        : sslMode == "VERIFYFULL" || sslMode == "VERIFY-FULL" ? "Strict" : "Mandatory",
                    TrustServerCertificate = IsTrue(Get("Trust Server Certificate", "TrustServerCertificate"))
                };
            }
            else
            {
                string server = Get("Server", "Data Source", "Address", "Addr", "Network Address");
                if (server == null)
                {
                    error = "No server was found in the connection string (Server, Data Source or Host).";
                    return false;
                }
                // A "tcp:" prefix is dropped, so "tcp:sql1,1433" becomes "sql1,1433".
                if (server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) server = server.Substring(4);

                string user = Get("User ID", "UID", "User", "UserID");
                string auth = (Get("Authentication") ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
                // The Authentication keyword wins, with its spaces removed, so "Active Directory
                // Default" gives DEFAULT. Without one, Integrated Security or Trusted_Connection
                // set to true, yes, 1 or SSPI gives WINDOWS. After that, a user ID gives SQL, and
                // with none of these the mode is MFA.
                string mode =
                    auth == "SQLPASSWORD" ? "SQL" :
                    auth == "ACTIVEDIRECTORYPASSWORD" ? "PASSWORD" :
                    auth == "ACTIVEDIRECTORYSERVICEPRINCIPAL" ? "SPN" :
                    auth == "ACTIVEDIRECTORYMANAGEDIDENTITY" || auth == "ACTIVEDIRECTORYMSI" ? "MSI" :
                    auth == "ACTIVEDIRECTORYDEFAULT" ? "DEFAULT" :
                    auth == "ACTIVEDIRECTORYINTERACTIVE" ? "MFA" :
                    IsTrue(Get("Integrated Security", "Trusted_Connection")) || string.Equals(Get("Integrated Security"), "SSPI", StringComparison.OrdinalIgnoreCase) ? "WINDOWS" :
                    user != null ? "SQL" : "MFA";
                // A missing Encrypt gives Mandatory. "strict" gives Strict, and true, yes, 1 or
                // mandatory give Mandatory. Any other value, such as "false" or "optional", gives
                // Optional.
                string encrypt = Get("Encrypt");
                result = new ConnectionStringImportResult
                {
                    ServerType = ServerTypes.SqlServer,
                    Server = server,
                    Database = Get("Initial Catalog", "Database"),
                    AuthMode = mode,
                    Username = user,
                    Password = Get("Password", "PWD"),
                    EncryptMode = encrypt == null ? "Mandatory"
                        : encrypt.Equals("strict", StringComparison.OrdinalIgnoreCase) ? "Strict"
                        : IsTrue(encrypt) || encrypt.Equals("mandatory", StringComparison.OrdinalIgnoreCase) ? "Mandatory" : "Optional",
                    TrustServerCertificate = IsTrue(Get("TrustServerCertificate", "Trust Server Certificate"))
                };
            }

            // The Databricks and PostgreSQL branches do not check the host themselves, e.g. an
            // HTTPPath without a Host, so a blank server is caught here and the result discarded.
            if (string.IsNullOrWhiteSpace(result.Server))
            {
                result = null;
                error = "No server was found in the connection string.";
                return false;
            }
            return true;
        }
    }
}
