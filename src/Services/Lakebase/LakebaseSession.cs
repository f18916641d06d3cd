/*
 * Holds one validated compute host and, through LakebaseApiClient, lazily resolves it to a
 * compute, the signed-in user name and a short-lived database credential. OpenConnectionAsync is
 * the usual entry point. It first gets the password, which resolves and checks the compute on
 * first use, then gets the user name, and opens an Npgsql connection with both. The credential is
 * cached, and it is regenerated under a one-at-a-time gate when it comes within RefreshMargin of
 * expiry or after Invalidate.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using ElroRia.Services.Postgres;

namespace ElroRia.Services.Lakebase
{
    /// <summary>
    /// One Lakebase Autoscaling compute + database-credential cache. The password is a
    /// short-lived Databricks token, so it is regenerated when close to expiry.
    /// </summary>
    public sealed class LakebaseSession
    {
        public const int ConnectTimeoutSeconds = 90;
        public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

        private readonly LakebaseApiClient _api;
        private LakebaseDatabaseCredential _credential;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public LakebaseSession(LakebaseApiClient api, string computeHost)
        {
            _api = api ?? throw new ArgumentNullException("api");
            string normalized, error;
            if (!LakebaseEndpointValidator.TryNormalizeHost(computeHost, out normalized, out error))
                throw new InvalidOperationException(error);
            ComputeHost = normalized;
        }

        public string ComputeHost { get; }
        public string WorkspaceUrl { get { return _api.WorkspaceUrl; } }
        public LakebaseComputeInfo Compute { get; private set; }
        public string UserName { get; private set; }
        public DateTimeOffset? TokenExpiresAt { get { return _credential == null ? (DateTimeOffset?)null : _credential.ExpiresAt; } }

        /// <summary>
        /// Example: a token that expires at 12:10 needs a refresh from 12:05 on, once five minutes
        /// or less remain. A null credential or an empty token always needs one.
        /// </summary>
        public static bool NeedsRefresh(LakebaseDatabaseCredential credential, DateTimeOffset now)
        {
            return credential == null || string.IsNullOrEmpty(credential.Token) ||
                   credential.ExpiresAt - now <= RefreshMargin;
        }

        /// <summary>
        /// The compute is cached only after it passes the disabled and read-replica checks, so a
        /// rejected compute is looked up again on the next call.
        /// </summary>
        public async Task<LakebaseComputeInfo> EnsureComputeAsync(CancellationToken ct = default(CancellationToken))
        {
            if (Compute != null) return Compute;
            LakebaseComputeInfo compute = await _api.ResolveComputeByHostAsync(ComputeHost, ct);
            if (compute.Disabled)
                throw new InvalidOperationException("The Lakebase compute " + compute.ResourceName +
                    " is disabled. A disabled compute cannot be woken by connecting; re-enable it in the Lakebase app or via the API first.");
            if (compute.ReadOnly)
                throw new InvalidOperationException("The Lakebase compute " + compute.ResourceName +
                    " is a read replica. Connect through the branch's primary (read-write) compute to edit data.");
            Compute = compute;
            return compute;
        }

        /// <summary>
        /// Checks once without the gate as a fast path, then again inside it. Callers that queued
        /// behind a refresh therefore reuse the new credential instead of generating another. The
        /// user name is fetched here too, so it is cached before OpenConnectionAsync asks for it.
        /// </summary>
        public async Task<string> GetPasswordAsync(CancellationToken ct = default(CancellationToken))
        {
            if (!NeedsRefresh(_credential, DateTimeOffset.UtcNow))
                return _credential.Token;
            await _gate.WaitAsync(ct);
            try
            {
                if (NeedsRefresh(_credential, DateTimeOffset.UtcNow))
                {
                    LakebaseComputeInfo compute = await EnsureComputeAsync(ct);
                    if (UserName == null) UserName = await _api.GetCurrentUserNameAsync(ct);
                    _credential = await _api.GenerateCredentialAsync(compute.ResourceName, ct);
                }
                return _credential.Token;
            }
            finally { _gate.Release(); }
        }

        public async Task<string> GetUserNameAsync(CancellationToken ct = default(CancellationToken))
        {
            if (UserName == null)
                UserName = await _api.GetCurrentUserNameAsync(ct);
            return UserName;
        }

        public async Task<NpgsqlConnection> OpenConnectionAsync(string database, CancellationToken ct = default(CancellationToken))
        {
            // The password comes first because GetPasswordAsync also resolves and validates the
            // compute before any connection is attempted.
            string password = await GetPasswordAsync(ct);
            string user = await GetUserNameAsync(ct);
            var connection = new NpgsqlConnection(BuildConnectionString(ComputeHost, database, user, password));
            try
            {
                await connection.OpenAsync(ct);
                return connection;
            }
            catch (Exception exception)
            {
                // The failed connection is disposed here because the caller never receives it. The
                // message goes through PostgresSqlDialect.Redact together with the password, and a
                // PostgresException is not kept as the inner exception.
                connection.Dispose();
                throw new InvalidOperationException(
                    "Lakebase connection to " + ComputeHost + " failed: " +
                    PostgresSqlDialect.Redact(exception.Message, password),
                    exception is PostgresException ? null : exception);
            }
        }

        /// <summary>
        /// A blank database falls back to 'databricks_postgres'. The Databricks token serves as the
        /// password, and the host is checked with full certificate verification.
        /// </summary>
        public static string BuildConnectionString(string computeHost, string database, string userName, string token)
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = computeHost,
                Port = PostgresSqlDialect.DefaultPort,
                Database = string.IsNullOrWhiteSpace(database) ? "databricks_postgres" : database.Trim(),
                Username = userName,
                Password = token,
                SslMode = SslMode.VerifyFull,
                ApplicationName = PostgresConnectionStringBuilder.ApplicationName,
                Timeout = ConnectTimeoutSeconds,
                CommandTimeout = 300,
                KeepAlive = 30,
                MaxPoolSize = 8,
                IncludeErrorDetail = true
            };
            return builder.ConnectionString;
        }

        /// <summary>Drop the cached credential.</summary>
        public void Invalidate()
        {
            _credential = null;
        }
    }
}
