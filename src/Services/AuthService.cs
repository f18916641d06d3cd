/*
 * Connects the add-in to SQL Server, PostgreSQL, Lakebase or a Databricks SQL warehouse and hands
 * out open connections for whichever kind is configured. ConnectAsync first clears everything
 * derived from the last connection. It then opens a probe connection, reads the signed-in user and
 * engine edition into the shared AppState, and sets IsConnected only after those steps succeed.
 * The Create*ConnectionAsync methods require IsConnected and a matching server type, then open a
 * fresh connection from the same AppState fields. TestServerConnectionAsync and GetDatabasesAsync
 * take their settings as parameters instead of reading AppState. ResetInteractiveAuthSession drops
 * token caches, connection pools, the cached Lakebase session and the connection flags.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Npgsql;
using ElroRia.Services.Databricks;
using ElroRia.Services.Lakebase;
using ElroRia.Services.Postgres;

namespace ElroRia.Services
{
    public partial class AuthService
    {
        /// <summary>
        /// Shared settings and connection results; this class reads the server, credential and mode
        /// fields from it and writes the user, engine and connection flags back.
        /// </summary>
        private readonly AppState _state;
        /// <summary>
        /// Kept as a field so the window callback registered in the constructor stays tied to this
        /// instance's provider.
        /// </summary>
        private readonly ActiveDirectoryAuthenticationProvider _interactiveAuthProvider;
        /// <summary>
        /// Supplies the value used as the Databricks secret for OAuth-type modes when no secret is
        /// entered; ResetInteractiveAuthSession rotates it.
        /// </summary>
        private readonly DatabricksTokenCacheKeyStore _databricksTokenCacheKey = new DatabricksTokenCacheKeyStore();
        /// <summary>
        /// Entra token source shared by every Lakebase session this class builds, and the source of
        /// LakebaseSignedInAccount.
        /// </summary>
        private readonly EntraDatabricksTokenProvider _entraDatabricks = new EntraDatabricksTokenProvider();
        /// <summary>
        /// Cached Lakebase session, reused by GetLakebaseSession while the workspace and compute
        /// host stay the same; cleared on ResetInteractiveAuthSession.
        /// </summary>
        private LakebaseSession _lakebaseSession;
        /// <summary>
        /// Set when sp_set_session_context is missing on the endpoint so later connections skip the
        /// call; ConnectAsync clears it before each SQL Server connect.
        /// </summary>
        private bool _sessionContextUnsupported;

        public AuthService(AppState state)
        {
            // A null state fails fast here instead of on the first property access in a connect
            // call.
            _state = state ?? throw new ArgumentNullException(nameof(state));

            // Ensure TLS 1.2 is used (required by Azure AD).
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            // Register the interactive-MFA auth provider. The provider holds a parent window
            // to anchor the MFA dialog so the dialog is centred on Excel.
            _interactiveAuthProvider = new ActiveDirectoryAuthenticationProvider();
            // Resolved lazily per token acquisition so the dialog is parented to the
            // *current* Excel window rather than one captured once at startup.
            _interactiveAuthProvider.SetIWin32WindowFunc(() =>
                ExcelWindow.GetOwner(Globals.ThisAddIn?.Application));
            // The registration is process-wide, so every SqlConnection in the process that uses
            // ActiveDirectoryInteractive goes through this provider and its window callback.
            SqlAuthenticationProvider.SetProvider(
                SqlAuthenticationMethod.ActiveDirectoryInteractive,
                _interactiveAuthProvider);
        }

        /// <summary>
        /// Configures the SqlConnectionStringBuilder for the caller's
        /// authentication mode. SQL, Windows integrated, Entra password, Entra MFA,
        /// Azure AD service-principal, Azure AD managed-identity, and Entra
        /// default-credential-chain modes are supported.
        /// </summary>
        private static void ApplyAuthMode(
            SqlConnectionStringBuilder csb,
            string authMode,
            string user,
            string password)
        {
            // A null mode counts as MFA, and case and surrounding spaces are ignored; " spn "
            // becomes "SPN" and selects service principal.
            string mode = (authMode ?? "MFA").Trim().ToUpperInvariant();
            if (mode == "SQL")
            {
                csb.UserID = user?.Trim();
                csb.Password = password;
                csb.Authentication = SqlAuthenticationMethod.SqlPassword;
            }
            else if (mode == "WINDOWS" || mode == "INTEGRATED")
            {
                // User and password are ignored here; the process's Windows identity is used.
                csb.IntegratedSecurity = true;
            }
            else if (mode == "PASSWORD" || mode == "ENTRAPASSWORD")
            {
                // The user ID is trimmed but the password is passed as typed, because spaces can
                // be part of a password.
                csb.UserID = user?.Trim();
                csb.Password = password;
                csb.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
            }
            else if (mode == "SERVICEPRINCIPAL" || mode == "SPN")
            {
                // Client ID lives in the Username field, Client Secret in Password.
                csb.UserID = user?.Trim();
                csb.Password = password;
                csb.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal;
            }
            else if (mode == "MANAGEDIDENTITY" || mode == "MSI")
            {
                // No user ID is set, so no client ID is given to the managed-identity login.
                csb.Authentication = SqlAuthenticationMethod.ActiveDirectoryManagedIdentity;
            }
            else if (mode == "DEFAULT" || mode == "ENTRADEFAULT")
            {
                csb.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
            }
            else
            {
                // Fallback for "MFA" and for any unrecognised text, so a mistyped mode ends up at
                // the interactive sign-in dialog rather than an error.
                csb.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
            }
        }

        /// <summary>
        /// Builds the SQL Server connection string from AppState and rejects missing settings with
        /// InvalidOperationException before any network call is made.
        /// </summary>
        private string BuildConnectionString()
        {
            if (string.IsNullOrWhiteSpace(_state.SqlServer))
                throw new InvalidOperationException("Please fill Settings (Server).");

            var csb = new SqlConnectionStringBuilder
            {
                // Honour the user-provided port (or instance) as-is.
                DataSource = _state.SqlServer.Trim(),
                Encrypt = ConnectionStringImporter.ToEncryptOption(_state.EncryptMode),
                TrustServerCertificate = _state.TrustServerCertificate,
                ApplicationName = "ElroRia",
                ConnectTimeout = 30
                // NOTE: No ApplicationIntent - defaults to ReadWrite.
            };

            // A blank database leaves InitialCatalog unset, so the server opens the login's
            // default database.
            if (!string.IsNullOrWhiteSpace(_state.Database))
                csb.InitialCatalog = _state.Database.Trim();

            // These credential checks repeat ApplyAuthMode's aliases and must stay aligned with
            // them; Windows, managed identity, default and MFA need no username or password.
            string mode = (_state.AuthMode ?? "MFA").Trim().ToUpperInvariant();
            if (mode == "SQL")
            {
                if (string.IsNullOrWhiteSpace(_state.SqlUser) || string.IsNullOrWhiteSpace(_state.SqlPassword))
                    throw new InvalidOperationException("SQL Authentication requires Username and Password.");
            }
            if (mode == "PASSWORD" || mode == "ENTRAPASSWORD")
            {
                if (string.IsNullOrWhiteSpace(_state.SqlUser) || string.IsNullOrWhiteSpace(_state.SqlPassword))
                    throw new InvalidOperationException("Azure AD Password Authentication requires Username and Password.");
            }
            if (mode == "SERVICEPRINCIPAL" || mode == "SPN")
            {
                if (string.IsNullOrWhiteSpace(_state.SqlUser) || string.IsNullOrWhiteSpace(_state.SqlPassword))
                    throw new InvalidOperationException("Service Principal Authentication requires Client ID (Username) and Client Secret (Password).");
            }

            // The raw mode is passed on because ApplyAuthMode does its own trimming, upper-casing
            // and null default.
            ApplyAuthMode(csb, _state.AuthMode, _state.SqlUser, _state.SqlPassword);
            return csb.ConnectionString;
        }

        /// <summary>
        /// The installed ODBC driver is detected on each call, and the detected driver name goes
        /// into the string that is built.
        /// </summary>
        private string BuildDatabricksConnectionString(string host, string httpPath, string catalog, string authMode, string user, string secret)
        {
            var detection = new DatabricksOdbcDriverDetector().Detect();
            if (!detection.IsSupported)
            {
                throw new InvalidOperationException(
                    detection.Message + " Install the current driver for your Excel bitness from https://www.databricks.com/spark/odbc-drivers-download");
            }

            // A blank catalog is sent as null rather than as an empty value.
            return DatabricksConnectionStringBuilder.Build(new DatabricksConnectionOptions
            {
                Host = host,
                HttpPath = httpPath,
                Catalog = string.IsNullOrWhiteSpace(catalog) ? null : catalog.Trim(),
                AuthMode = authMode,
                User = user,
                Secret = ResolveDatabricksSecret(authMode, secret),
                Driver = detection.DriverName
            });
        }

        /// <summary>
        /// An entered secret always wins. For example, "oauth" with an empty secret returns the
        /// cache-key value, while "PAT" with an empty secret returns the empty value unchanged.
        /// </summary>
        private string ResolveDatabricksSecret(string authMode, string secret)
        {
            if (!string.IsNullOrEmpty(secret))
                return secret;

            string mode = (authMode ?? string.Empty).Trim().ToUpperInvariant();
            if (mode == "MFA" || mode == "ENTRA" || mode == "ENTRAMFA" || mode == "DATABRICKSOAUTH" || mode == "OAUTH")
                return _databricksTokenCacheKey.Get();

            return secret;
        }

        /// <summary>
        /// Opens a Databricks ODBC connection that the caller owns and must dispose.
        /// </summary>
        private async Task<OdbcConnection> OpenDatabricksConnectionAsync(
            string host,
            string httpPath,
            string catalog,
            string authMode,
            string user,
            string secret)
        {
            // Resolved before building so the redaction below covers the cache-key value as well
            // as an entered secret.
            secret = ResolveDatabricksSecret(authMode, secret);

            string conn = BuildDatabricksConnectionString(host, httpPath, catalog, authMode, user, secret);
            OdbcConnection connection = new OdbcConnection(conn);
            try
            {
                await connection.OpenAsync();
                return connection;
            }
            catch (Exception ex)
            {
                // The half-opened connection is disposed here because the caller never receives
                // it.
                connection.Dispose();
                string message = ex.Message ?? "Unknown ODBC error.";
                if (!string.IsNullOrEmpty(secret))
                {
                    message = message.Replace(secret, "<redacted>");
                    // Also removes the form with each closing brace doubled, in case the driver
                    // message quotes the secret as escaped inside an ODBC braced value.
                    message = message.Replace(secret.Replace("}", "}}"), "<redacted>");
                }
                // Only the redacted text is carried over; the original exception is not attached
                // as the inner exception.
                throw new InvalidOperationException("Databricks connection failed: " + message);
            }
        }

        /// <summary>
        /// Connection steps follow a fixed order: reset derived state, pick the branch by server
        /// type, open a probe connection, read the user, record the MFA session, read the engine
        /// edition, and only then set IsConnected.
        /// </summary>
        public async Task ConnectAsync()
        {
            // Runs before any branch, so an attempt that throws leaves IsConnected false and the
            // identity fields empty.
            ResetConnectionDerivedStateForAttempt();

            // Lakebase is tested before PostgreSQL, so a Lakebase server type never reaches the
            // plain PostgreSQL branch.
            if (ServerTypes.IsLakebase(_state.ServerType))
            {
                using (NpgsqlConnection conn = await GetLakebaseSession(_state.DatabricksHttpPath, _state.SqlServer).OpenConnectionAsync(_state.Database))
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT current_user";
                    _state.Upn = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? string.Empty;
                }
                // Lakebase is recorded as an MFA session whatever AuthMode holds, since its tokens
                // come from the Entra provider.
                UpdateInteractiveSessionState("MFA", _state.Upn);
                _state.EngineEdition = "Lakebase";
                _state.IsConnected = true;
                return;
            }

            if (ServerTypes.IsPostgreSql(_state.ServerType))
            {
                using (NpgsqlConnection conn = await OpenPostgresConnectionAsync(
                    _state.SqlServer, _state.Database, _state.AuthMode, _state.SqlUser, _state.SqlPassword,
                    _state.EncryptMode, _state.TrustServerCertificate))
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT current_user";
                    _state.Upn = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? string.Empty;
                }
                // PASSWORD is the default for PostgreSQL, so a null mode there never marks an MFA
                // session.
                UpdateInteractiveSessionState((_state.AuthMode ?? "PASSWORD").Trim().ToUpperInvariant(), _state.Upn);
                _state.EngineEdition = "PostgreSql";
                _state.IsConnected = true;
                return;
            }

            if (string.Equals(_state.ServerType, "Databricks", StringComparison.OrdinalIgnoreCase))
            {
                using (OdbcConnection conn = await OpenDatabricksConnectionAsync(
                    _state.SqlServer,
                    _state.DatabricksHttpPath,
                    _state.Database,
                    _state.AuthMode,
                    _state.SqlUser,
                    _state.SqlPassword))
                using (OdbcCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT current_user()";
                    _state.Upn = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? string.Empty;
                }

                // PAT is the default for Databricks; only an explicit MFA mode updates the MFA
                // session fields.
                UpdateInteractiveSessionState((_state.AuthMode ?? "PAT").Trim().ToUpperInvariant(), _state.Upn);
                _state.EngineEdition = "DatabricksSqlWarehouse";
                _state.IsConnected = true;
                return;
            }

            // Cleared for each new SQL Server connect, so a server switch retries the
            // session-context call.
            _sessionContextUnsupported = false;
            using (var conn = new SqlConnection(BuildConnectionString()))
            {
                await OpenSqlConnectionAsync(conn);

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT SUSER_SNAME()";
                    _state.Upn = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
                }
                UpdateInteractiveSessionState((_state.AuthMode ?? "MFA").Trim().ToUpperInvariant(), _state.Upn);

                // Set SESSION_CONTEXT(N'app.user') to the signed-in login for audit triggers.
                await TrySetSessionContextAsync(conn);

                // A failure to read the engine edition leaves it empty and does not stop the
                // connect, whereas a failure in the earlier steps aborts it.
                try
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT SERVERPROPERTY('EngineEdition')";
                        _state.EngineEdition = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
                    }
                }
                catch (Exception)
                {
                    _state.EngineEdition = "";
                }
            }

            // Only mark as connected after all handshake operations succeed.
            _state.IsConnected = true;
        }

        /// <summary>
        /// Unlike ResetInteractiveAuthSession, this also resets EngineEdition and Entitlements, and
        /// it keeps the MFA session fields and token caches.
        /// </summary>
        private void ResetConnectionDerivedStateForAttempt()
        {
            // Keep reconnects from exposing the previous database's role or entitlements
            // while the new handshake is in progress.
            _state.IsConnected = false;
            _state.Upn = string.Empty;
            _state.EngineEdition = string.Empty;
            _state.CurrentDatabaseRole = null;
            _state.IsDatabaseAccessControlled = false;
            _state.IsDatabaseAccessStateKnown = false;
            _state.DatabaseAccessStateError = null;
            _state.CanConfigureSharedConfiguration = false;
            _state.CanManageDatabaseAccess = false;
            // Entitlements go back to Free() so a reconnect starts from that set until they are
            // worked out again.
            _state.Entitlements = Models.Entitlements.Free();
        }

        /// <summary>
        /// The connection string is rebuilt from AppState on each call, so settings edited after
        /// Connect apply here too. The caller owns the returned connection.
        /// </summary>
        public async Task<SqlConnection> CreateSqlConnectionAsync()
        {
            if (!_state.IsConnected)
                throw new InvalidOperationException("Not connected. Click Connect first.");

            // SQL Server is the fallback type, so this method and the other Create* methods reject
            // the other kinds explicitly.
            if (string.Equals(_state.ServerType, "Databricks", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The current connection is a Databricks SQL Warehouse, not a SQL Server endpoint.");
            if (ServerTypes.IsPostgresFamily(_state.ServerType))
                throw new InvalidOperationException("The current connection is a PostgreSQL server, not a SQL Server endpoint.");

            var conn = new SqlConnection(BuildConnectionString());
            try
            {
                await OpenSqlConnectionAsync(conn);
                await TrySetSessionContextAsync(conn);
            }
            catch
            {
                conn.Dispose();
                // A bare throw keeps the original SqlException and stack trace for the caller.
                throw;
            }

            return conn;
        }

        // Sets SESSION_CONTEXT(N'app.user') to the signed-in login so audit triggers can
        // attribute changes to the user. The values are passed as parameters.
        private async Task TrySetSessionContextAsync(SqlConnection conn)
        {
            // Any error other than 2812 propagates, which fails ConnectAsync or makes
            // CreateSqlConnectionAsync dispose the connection.
            if (_sessionContextUnsupported)
                return;

            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "EXEC sys.sp_set_session_context @k, @v";
                    cmd.Parameters.AddWithValue("@k", "app.user");
                    // A null user is sent as an empty string, so the key is still written on every
                    // call that runs.
                    cmd.Parameters.AddWithValue("@v", _state.Upn ?? string.Empty);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (SqlException sx) when (sx.Number == 2812)
            {
                // The procedure does not exist on this endpoint; stop trying until the next connect.
                _sessionContextUnsupported = true;
            }
        }

        /// <summary>
        /// SQL error numbers the open-retry provider treats as transient; errors not listed here
        /// are not retried by it.
        /// </summary>
        private static readonly int[] TransientOpenErrors = new int[]
        {
            40613, 40197, 40501, 40540, 40143, 49918, 49919, 49920,
            4221, 10928, 10929, 42108, 42109, 233, 64, 10053, 10054
        };

        /// <summary>
        /// Built once for the type: exponential back-off with up to six tries, a four-second base
        /// delay and at most twenty seconds between tries.
        /// </summary>
        private static readonly SqlRetryLogicBaseProvider OpenRetryProvider =
            SqlConfigurableRetryFactory.CreateExponentialRetryProvider(
                new SqlRetryLogicOption
                {
                    NumberOfTries = 6,
                    DeltaTime = TimeSpan.FromSeconds(4),
                    MaxTimeInterval = TimeSpan.FromSeconds(20),
                    TransientErrors = TransientOpenErrors
                });

        /// <summary>
        /// Opens a new ODBC connection for each call from the stored settings; the caller disposes
        /// it.
        /// </summary>
        public async Task<OdbcConnection> CreateDatabricksConnectionAsync()
        {
            if (!_state.IsConnected)
                throw new InvalidOperationException("Not connected. Click Connect first.");
            if (!string.Equals(_state.ServerType, "Databricks", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The current connection is not a Databricks SQL Warehouse.");

            return await OpenDatabricksConnectionAsync(
                _state.SqlServer,
                _state.DatabricksHttpPath,
                _state.Database,
                _state.AuthMode,
                _state.SqlUser,
                _state.SqlPassword);
        }

        /// <summary>
        /// Lakebase connections come from the cached session, and other PostgreSQL connections are
        /// opened directly; any other server type is rejected.
        /// </summary>
        public async Task<NpgsqlConnection> CreatePostgresConnectionAsync()
        {
            if (!_state.IsConnected)
                throw new InvalidOperationException("Not connected. Click Connect first.");

            if (ServerTypes.IsLakebase(_state.ServerType))
            {
                return await GetLakebaseSession(_state.DatabricksHttpPath, _state.SqlServer).OpenConnectionAsync(_state.Database);
            }

            if (!ServerTypes.IsPostgreSql(_state.ServerType))
                throw new InvalidOperationException("The current connection is not a PostgreSQL server.");

            return await OpenPostgresConnectionAsync(
                _state.SqlServer, _state.Database, _state.AuthMode, _state.SqlUser, _state.SqlPassword,
                _state.EncryptMode, _state.TrustServerCertificate);
        }

        // The Lakebase session is reused and rebuilt only when the workspace or compute host changes.
        private LakebaseSession GetLakebaseSession(string workspaceHost, string computeHost)
        {
            // Both hosts are normalized before comparing, so the same workspace or compute host
            // entered with different case or form still matches the cached session.
            string workspaceUrl = LakebaseApiClient.NormalizeWorkspaceUrl(workspaceHost);
            if (!LakebaseEndpointValidator.TryNormalizeHost(computeHost, out string computeHostName, out string message))
                throw new InvalidOperationException(message);

            LakebaseSession existing = _lakebaseSession;
            if (existing != null &&
                string.Equals(existing.WorkspaceUrl, workspaceUrl, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.ComputeHost, computeHostName, StringComparison.OrdinalIgnoreCase))
            {
                return existing;
            }
            // The token callback asks the shared Entra provider on each request, so a Reset of
            // that provider affects this session's later tokens.
            var api = new LakebaseApiClient(workspaceUrl, ct => _entraDatabricks.GetTokenAsync(ct), null);
            // The previous session, if there is one, is replaced by assignment here, not
            // invalidated.
            _lakebaseSession = new LakebaseSession(api, computeHostName);
            return _lakebaseSession;
        }

        /// <summary>
        /// Reads the account straight from the Entra provider, so it reflects whatever that
        /// provider last signed in.
        /// </summary>
        public string LakebaseSignedInAccount => _entraDatabricks.Account;

        /// <summary>
        /// Opens a PostgreSQL connection that the caller owns. On failure the connection is
        /// disposed and the error is rethrown with the password redacted.
        /// </summary>
        private static async Task<NpgsqlConnection> OpenPostgresConnectionAsync(
            string server,
            string database,
            string authMode,
            string user,
            string password,
            string encryptMode,
            bool trustServerCertificate)
        {
            string conn = PostgresConnectionStringBuilder.Build(new PostgresConnectionOptions
            {
                Server = server,
                Database = string.IsNullOrWhiteSpace(database) ? "postgres" : database.Trim(),
                AuthMode = authMode,
                User = user,
                Password = password,
                EncryptMode = encryptMode,
                TrustServerCertificate = trustServerCertificate
            });

            NpgsqlConnection connection = new NpgsqlConnection(conn);
            try
            {
                await connection.OpenAsync();
                return connection;
            }
            catch (Exception ex)
            {
                connection.Dispose();
                string message = PostgresSqlDialect.Redact(ex.Message ?? "Unknown PostgreSQL error.", password);
                throw new InvalidOperationException("PostgreSQL connection failed: " + message);
            }
        }

        /// <summary>
        /// Works from its parameters and leaves IsConnected and Upn untouched. It can still set the
        /// MFA session fields, and for Lakebase it can replace the cached session.
        /// </summary>
        public async Task<string> TestServerConnectionAsync(string server, string authMode, string user, string password, string encryptMode = null, bool trustServerCertificate = false, string serverType = "SqlServer", string databricksHttpPath = null, string initialCatalog = null)
        {
            // Credential-validation probe: connects to the catalog the fields imply (or the
            // default one when empty) and runs only a current-user query.
            if (ServerTypes.IsLakebase(serverType))
            {
                using (NpgsqlConnection conn = await GetLakebaseSession(databricksHttpPath, server).OpenConnectionAsync(initialCatalog))
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT current_user";
                    string upn = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? string.Empty;
                    // As in ConnectAsync, Lakebase always counts as an MFA sign-in.
                    UpdateInteractiveSessionState("MFA", upn);
                    return upn;
                }
            }

            if (ServerTypes.IsPostgreSql(serverType))
            {
                using (NpgsqlConnection conn = await OpenPostgresConnectionAsync(
                    server, initialCatalog, authMode, user, password, encryptMode, trustServerCertificate))
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT current_user";
                    string upn = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? string.Empty;
                    UpdateInteractiveSessionState((authMode ?? "PASSWORD").Trim().ToUpperInvariant(), upn);
                    return upn;
                }
            }

            if (string.Equals(serverType, "Databricks", StringComparison.OrdinalIgnoreCase))
            {
                using (OdbcConnection conn = await OpenDatabricksConnectionAsync(
                    server,
                    databricksHttpPath,
                    initialCatalog,
                    authMode,
                    user,
                    password))
                using (OdbcCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT current_user()";
                    string upn = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? string.Empty;
                    UpdateInteractiveSessionState((authMode ?? "PAT").Trim().ToUpperInvariant(), upn);
                    return upn;
                }
            }

            // Unlike BuildConnectionString, credentials are not checked first, so missing ones
            // surface as a provider or server error. InitialCatalog is not set, so the login's
            // default database is used.
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = server.Trim(),
                Encrypt = ConnectionStringImporter.ToEncryptOption(encryptMode),
                TrustServerCertificate = trustServerCertificate,
                ApplicationName = "ElroRia",
                ConnectTimeout = 30
            };
            // The raw mode goes through the same aliasing as ConnectAsync, so test results match a
            // real connect.
            ApplyAuthMode(csb, authMode, user, password);

            using (var conn = new SqlConnection(csb.ConnectionString))
            {
                await OpenSqlConnectionAsync(conn);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT SUSER_SNAME()";
                    string upn = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
                    UpdateInteractiveSessionState((authMode ?? "MFA").Trim().ToUpperInvariant(), upn);
                    return upn;
                }
            }
        }

        /// <summary>
        /// Returns the databases or catalogs to choose from. When initialCatalog is given, it
        /// returns only that name once a connection to it has succeeded.
        /// </summary>
        public async Task<List<string>> GetDatabasesAsync(string server, string authMode, string user, string password, string initialCatalog = null, string encryptMode = null, bool trustServerCertificate = false, string serverType = "SqlServer", string databricksHttpPath = null)
        {
            if (ServerTypes.IsPostgresFamily(serverType))
            {
                List<string> names = new List<string>();
                // Lakebase uses the cached session and plain PostgreSQL opens directly; both must
                // succeed before any name is returned.
                using (NpgsqlConnection conn = ServerTypes.IsLakebase(serverType)
                    ? await GetLakebaseSession(databricksHttpPath, server).OpenConnectionAsync(initialCatalog)
                    : await OpenPostgresConnectionAsync(server, initialCatalog, authMode, user, password, encryptMode, trustServerCertificate))
                {
                    // A config-locked user sees exactly one database; the connection above already
                    // succeeded against it, so skip the server-scoped list and report that one.
                    if (!string.IsNullOrWhiteSpace(initialCatalog))
                    {
                        names.Add(initialCatalog.Trim());
                        return names;
                    }
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        // Template databases and those that refuse connections are left out, and
                        // names are sorted.
                        cmd.CommandText = "SELECT datname FROM pg_catalog.pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname";
                        using (NpgsqlDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                                names.Add(reader.GetString(0));
                        }
                    }
                }
                return names;
            }

            if (string.Equals(serverType, "Databricks", StringComparison.OrdinalIgnoreCase))
            {
                List<string> names = new List<string>();
                // The probe connection is opened even when the catalog is already known, so a bad
                // catalog or credential still fails here.
                using (OdbcConnection conn = await OpenDatabricksConnectionAsync(
                    server,
                    databricksHttpPath,
                    initialCatalog,
                    authMode,
                    user,
                    password))
                {
                    if (!string.IsNullOrWhiteSpace(initialCatalog))
                    {
                        // A config-locked user sees only the configured catalog.
                        names.Add(initialCatalog.Trim());
                    }
                    else
                    {
                        using (OdbcCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SHOW CATALOGS";
                            using (var reader = await cmd.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                    names.Add(Convert.ToString(reader.GetValue(0)) ?? string.Empty);
                            }
                        }
                    }
                }

                return names;
            }

            var csb = new SqlConnectionStringBuilder
            {
                DataSource = server.Trim(),
                Encrypt = ConnectionStringImporter.ToEncryptOption(encryptMode),
                TrustServerCertificate = trustServerCertificate,
                ApplicationName = "ElroRia",
                ConnectTimeout = 30
            };
            // Setting InitialCatalog makes the open fail if the configured database can't be
            // reached, which validates the single name returned below.
            if (!string.IsNullOrWhiteSpace(initialCatalog))
                csb.InitialCatalog = initialCatalog.Trim();
            ApplyAuthMode(csb, authMode, user, password);

            List<string> databases = new List<string>();
            using (var conn = new SqlConnection(csb.ConnectionString))
            {
                await OpenSqlConnectionAsync(conn);

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT SUSER_SNAME()";
                    string upn = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
                    UpdateInteractiveSessionState((authMode ?? "MFA").Trim().ToUpperInvariant(), upn);
                }

                // A config-locked user lists only the database they can open; returning it does
                // not require the server-wide sys.databases view. The connection above already
                // succeeded against InitialCatalog, so the choice is valid.
                if (!string.IsNullOrWhiteSpace(initialCatalog))
                {
                    databases.Add(initialCatalog.Trim());
                }
                else
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // State 0 is the online state, so offline, restoring and similar databases
                        // are not offered.
                        cmd.CommandText = "SELECT name FROM sys.databases WHERE state = 0 ORDER BY name";
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                                databases.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return databases;
        }

        /// <summary>
        /// Each cleanup step has its own try block, so a failure in one does not skip the others,
        /// and the state flags below are always cleared.
        /// </summary>
        public void ResetInteractiveAuthSession()
        {
            // Drop the user-token cache so the next interactive sign-in forces a
            // fresh authentication prompt (supports switching to a different Azure AD
            // account) instead of silently reusing the cached session.
            try { ActiveDirectoryAuthenticationProvider.ClearUserTokenCache(); }
            catch (Exception) { /* Best-effort; logout must not fail when auth cache cleanup throws. */ }

            // Pooled SQL connections still carry the old identity; clearing them keeps the next
            // open from reusing that login.
            try { SqlConnection.ClearAllPools(); }
            catch (Exception) { /* Best-effort. */ }

            // Releases pooled ODBC handles for the same reason.
            try { OdbcConnection.ReleaseObjectPool(); }
            catch (Exception) { /* Best-effort. */ }

            // Rotates the key ResolveDatabricksSecret supplies for OAuth-type modes when no secret
            // is entered.
            try { _databricksTokenCacheKey.Rotate(); }
            catch (Exception) { /* Best-effort. */ }

            // Lakebase tokens and the cached session must not survive a workspace switch
            // or an auth-mode change.
            try
            {
                // These four steps share one try block, so an exception from an earlier one skips
                // the rest of this block.
                _entraDatabricks.Reset();
                _lakebaseSession?.Invalidate();
                _lakebaseSession = null;
                NpgsqlConnection.ClearAllPools();
            }
            catch (Exception) { /* Best-effort. */ }

            // Unlike ResetConnectionDerivedStateForAttempt, this clears the MFA session fields and
            // leaves EngineEdition and Entitlements as they were.
            _state.IsConnected = false;
            _state.Upn = string.Empty;
            _state.HasInteractiveMfaSession = false;
            _state.InteractiveMfaAccount = string.Empty;
            _state.CurrentDatabaseRole = null;
            _state.IsDatabaseAccessControlled = false;
            _state.IsDatabaseAccessStateKnown = false;
            _state.DatabaseAccessStateError = null;
            _state.CanConfigureSharedConfiguration = false;
            _state.CanManageDatabaseAccess = false;
        }

        /// <summary>
        /// Only sets the MFA fields and never clears them; a non-MFA mode leaves a previous MFA
        /// session recorded until ResetInteractiveAuthSession runs.
        /// </summary>
        private void UpdateInteractiveSessionState(string authMode, string upn)
        {
            if (!string.Equals(authMode, "MFA", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _state.HasInteractiveMfaSession = true;
            // A null user is stored as an empty string, so the session is still marked as active
            // without an account name.
            _state.InteractiveMfaAccount = upn ?? string.Empty;
        }
    }
}
