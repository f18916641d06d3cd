/*
 * Turns user-entered PostgreSQL connection settings into an Npgsql connection string. Build
 * validates the host, auth mode and user and clamps the timeouts. It takes the SSL mode from
 * ResolveSslMode and tightens it when the server certificate is not trusted.
 */
using System;
using Npgsql;

namespace ElroRia.Services.Postgres
{
    public sealed class PostgresConnectionOptions
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string AuthMode { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string EncryptMode { get; set; }
        public bool TrustServerCertificate { get; set; }
        public int ConnectTimeoutSeconds { get; set; } = 30;
        public int CommandTimeoutSeconds { get; set; } = 300;
    }

    public static class PostgresConnectionStringBuilder
    {
        public const string ApplicationName = "ElroRia";

        public static string Build(PostgresConnectionOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            string host; int port;
            if (!PostgresSqlDialect.TryParseHostAndPort(options.Server, out host, out port))
                throw new InvalidOperationException("Enter the PostgreSQL host, optionally followed by :port (for example localhost:5432).");
            // A null auth mode counts as PASSWORD; any other value is rejected.
            string authMode = (options.AuthMode ?? "PASSWORD").Trim().ToUpperInvariant();
            if (authMode != "PASSWORD") throw new InvalidOperationException("Unsupported PostgreSQL authentication mode: " + options.AuthMode);
            if (string.IsNullOrWhiteSpace(options.User)) throw new InvalidOperationException("Enter the PostgreSQL user name.");

            // Timeouts below 1 are raised to 1, so 0 or -5 become one second.
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = host, Port = port,
                Username = options.User.Trim(),
                Password = options.Password ?? string.Empty,
                ApplicationName = ApplicationName,
                Timeout = Math.Max(1, options.ConnectTimeoutSeconds),
                CommandTimeout = Math.Max(1, options.CommandTimeoutSeconds),
                SslMode = ResolveSslMode(options.EncryptMode),
                Pooling = true,
                KeepAlive = 30,
                MaxPoolSize = 8,
                IncludeErrorDetail = true
            };
            // Without TrustServerCertificate, plain Require becomes VerifyFull. Prefer, from an
            // optional mode, stays as it is, and with the flag set Require stays Require.
            if (!options.TrustServerCertificate && builder.SslMode == SslMode.Require)
                builder.SslMode = SslMode.VerifyFull;
            // The database is set only when one is given, so a blank value leaves it out of the
            // string.
            if (!string.IsNullOrWhiteSpace(options.Database)) builder.Database = options.Database.Trim();
            return builder.ConnectionString;
        }

        /// <summary>
        /// Matching ignores case. Null means Mandatory; 'optional', 'false' or 'no' give Prefer;
        /// 'strict' gives VerifyFull; every other value, including 'Mandatory', gives Require.
        /// </summary>
        public static SslMode ResolveSslMode(string encryptMode)
        {
            switch ((encryptMode ?? "Mandatory").Trim().ToUpperInvariant())
            {
                case "OPTIONAL": case "FALSE": case "NO": return SslMode.Prefer;
                case "STRICT": return SslMode.VerifyFull;
                default: return SslMode.Require;
            }
        }
    }
}
