/*
 * Client for a remote shared-setup and database access service, reached by HTTP POST with JSON
 * bodies. Most payloads name the database by server and name (a null name is sent as an empty
 * string), and most add a company key from PluginIdentityService. Every request goes through one
 * shared HttpClient, and the JSON reply is read into private response types whose fields are
 * copied into public result types. Configuration calls turn transport failures and non-success
 * statuses into InvalidOperationException with user-facing text. The connection-logging and
 * recent-connection calls swallow failures, and the member-management calls route errors through
 * BuildAccessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ElroRia.Models;

namespace ElroRia.Services
{
    /// <summary>Shared setup (MasterConfig) API client for ElroRia database configuration.</summary>
    public static class RemoteConfigService
    {
        private static void LogRequestPayload(string operation, string url, string json)
        {
            // Request payload logging removed for security - not exposed in remote logs
        }

        private static void LogResponsePayload(string operation, string body)
        {
            // Response payload logging removed for security - not exposed in remote logs
        }

        /// <summary>
        /// Returns the company identifier.
        /// </summary>
        private static string GetCompanyId()
        {
            // Recomputed on every request, so each call re-runs the identity lookups. The value is
            // the lowercase email domain or the Windows domain.
            return PluginIdentityService.TryGetCompany();
        }

        /// <summary>
        /// HasConfiguration is true only when the server returned a non-empty configJson. The date
        /// and modifier are the server's strings passed through unchanged.
        /// </summary>
        public sealed class DatabaseConfigMetadata
        {
            public bool HasConfiguration { get; set; }
            public string LastModifiedDate { get; set; }
            public string LastModifiedBy { get; set; }
        }

        /// <summary>
        /// Configuration is null when nothing is stored for the database. Metadata starts as an
        /// empty instance, so it can be read without a null check unless a caller overwrites it.
        /// </summary>
        public sealed class DatabaseConfigSnapshot
        {
            public MasterConfiguration Configuration { get; set; }
            public DatabaseConfigMetadata Metadata { get; set; } = new DatabaseConfigMetadata();
        }

        /// <summary>
        /// LastModifiedBy echoes the username the caller sent, not a value returned by the server.
        /// </summary>
        public sealed class DatabaseConfigSaveResult
        {
            public string Timestamp { get; set; }
            public string LastModifiedBy { get; set; }
        }

        public sealed class RecentDatabaseConnection
        {
            [JsonProperty("databaseServer")]
            public string DatabaseServer { get; set; }

            [JsonProperty("databaseName")]
            public string DatabaseName { get; set; }

            [JsonProperty("timestamp")]
            public string Timestamp { get; set; }
        }

        /// <summary>
        /// Shape of the config-get reply. The configuration arrives as a JSON string inside
        /// configJson and needs a second deserialization.
        /// </summary>
        private class ConfigGetResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("configJson")]
            public string ConfigJson { get; set; }

            [JsonProperty("lastModifiedBy")]
            public string LastModifiedBy { get; set; }

            [JsonProperty("lastModifiedDate")]
            public string LastModifiedDate { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        private class RecentConnectionsResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("connections")]
            public List<RecentDatabaseConnection> Connections { get; set; }
        }

        private class ConfigSaveResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("timestamp")]
            public string Timestamp { get; set; }
        }

        /// <summary>
        /// Used only to pull the "error" field out of failure bodies for messages.
        /// </summary>
        private sealed class ErrorResponse
        {
            /// <summary>Human-readable message returned by the shared-setup API on failure.</summary>
            [JsonProperty("error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// Public copy of the access-summary reply, without the success flag.
        /// </summary>
        public sealed class DatabaseAccessSummary
        {
            [JsonProperty("pluginIdentity")]
            public string PluginIdentity { get; set; }

            [JsonProperty("isAccessControlled")]
            public bool IsAccessControlled { get; set; }

            [JsonProperty("role")]
            public string Role { get; set; }

            [JsonProperty("canConfigure")]
            public bool CanConfigure { get; set; }

            [JsonProperty("canManageAccess")]
            public bool CanManageAccess { get; set; }
        }

        public sealed class AccessMember
        {
            [JsonProperty("pluginIdentity")]
            public string PluginIdentity { get; set; }

            [JsonProperty("role")]
            public string Role { get; set; }

            [JsonProperty("createdDate")]
            public string CreatedDate { get; set; }

            [JsonProperty("lastModifiedDate")]
            public string LastModifiedDate { get; set; }

            [JsonProperty("lastModifiedBy")]
            public string LastModifiedBy { get; set; }
        }

        public sealed class AccessHistoryItem
        {
            [JsonProperty("rowKey")]
            public string RowKey { get; set; }

            [JsonProperty("actionType")]
            public string ActionType { get; set; }

            [JsonProperty("actorIdentity")]
            public string ActorIdentity { get; set; }

            [JsonProperty("targetIdentity")]
            public string TargetIdentity { get; set; }

            [JsonProperty("role")]
            public string Role { get; set; }

            [JsonProperty("details")]
            public string Details { get; set; }

            [JsonProperty("timestamp")]
            public string Timestamp { get; set; }
        }

        private sealed class AccessSummaryResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("pluginIdentity")]
            public string PluginIdentity { get; set; }

            [JsonProperty("isAccessControlled")]
            public bool IsAccessControlled { get; set; }

            [JsonProperty("role")]
            public string Role { get; set; }

            [JsonProperty("canConfigure")]
            public bool CanConfigure { get; set; }

            [JsonProperty("canManageAccess")]
            public bool CanManageAccess { get; set; }
        }

        private sealed class AccessMembersResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("members")]
            public List<AccessMember> Members { get; set; }
        }

        private sealed class AccessHistoryResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("history")]
            public List<AccessHistoryItem> History { get; set; }
        }

        /// <summary>
        /// One client is reused by every call. Its 30-second timeout surfaces as
        /// TaskCanceledException, which the configuration methods turn into "did not respond in
        /// time" messages.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        public static async Task<MasterConfiguration> GetDatabaseConfigAsync(
            string databaseServer,
            string databaseName)
        {
            // Drops the metadata, so a null return means no shared setup is stored.
            return (await GetDatabaseConfigSnapshotAsync(databaseServer, databaseName))
                .Configuration;
        }

        /// <summary>Shared setup load including last-modified metadata.</summary>
        public static Task<DatabaseConfigSnapshot> GetDatabaseConfigSnapshotAsync(
            string databaseServer,
            string databaseName)
        {
            return FetchDatabaseConfigSnapshotAsync(UiConstants.ConfigGetUrl, databaseServer, databaseName);
        }

        /// <summary>
        /// The endpoint is a parameter; GetDatabaseConfigSnapshotAsync passes the config-get URL.
        /// </summary>
        internal static async Task<DatabaseConfigSnapshot> FetchDatabaseConfigSnapshotAsync(
            string url,
            string databaseServer,
            string databaseName)
        {
            // Sent as a POST even though it is logged as "GET". The database is identified by
            // server, name and company.
            var payload = new
            {
                databaseServer = databaseServer,
                databaseName = databaseName ?? string.Empty,
                company = GetCompanyId()
            };

            string json = JsonConvert.SerializeObject(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            LogRequestPayload("GET", url, json);

            HttpResponseMessage response;
            string body;
            // Only sending and reading the body are guarded here. Network failure and timeout
            // become friendly messages that keep the original exception as the inner exception.
            try
            {
                response = await _httpClient.PostAsync(url, content);
                body = await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException(
                    "Could not reach the configuration server. Please check your internet connection and try again.",
                    ex);
            }
            catch (TaskCanceledException ex)
            {
                throw new InvalidOperationException(
                    "The configuration server did not respond in time. Please try again.",
                    ex);
            }

            // A non-success status carries the server's error text when present. For example, 404
            // with body {"error":"not found"} gives "...(HTTP 404): not found".
            if (!response.IsSuccessStatusCode)
            {
                throw CreateLoadFailure(response.StatusCode, body);
            }

            LogResponsePayload("GET", body);

            ConfigGetResponse parsed;
            // Unreadable JSON is set to null so that it takes the same path as success false, and
            // both end in one "could not be read" message.
            try
            {
                parsed = JsonConvert.DeserializeObject<ConfigGetResponse>(body);
            }
            catch (JsonException)
            {
                parsed = null;
            }

            // Fails on a null parse, on success false, or on a reply with no success field.
            if (parsed?.Success != true)
            {
                throw new InvalidOperationException(
                    "Could not load the shared configuration from Azure: the configuration server sent an answer that could not be read.");
            }

            var metadata = new DatabaseConfigMetadata
            {
                HasConfiguration = !string.IsNullOrEmpty(parsed.ConfigJson),
                LastModifiedBy = parsed.LastModifiedBy,
                LastModifiedDate = parsed.LastModifiedDate
            };

            // An empty configJson is a valid answer meaning nothing is stored yet. It is returned
            // as a snapshot with a null Configuration rather than as an error.
            if (string.IsNullOrEmpty(parsed.ConfigJson))
            {
                return new DatabaseConfigSnapshot { Configuration = null, Metadata = metadata };
            }

            MasterConfiguration config;
            try
            {
                // Second deserialization, of the nested string. A literal "null" string gives a
                // null config, which the next check turns into an error.
                config = JsonConvert.DeserializeObject<MasterConfiguration>(parsed.ConfigJson);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(
                    "The shared configuration stored for this database could not be read: " + ex.Message,
                    ex);
            }

            if (config == null)
            {
                throw new InvalidOperationException(
                    "The shared configuration stored for this database could not be read.");
            }

            return new DatabaseConfigSnapshot { Configuration = config, Metadata = metadata };
        }

        /// <summary>
        /// Builds the load-failure message and appends the server's reason when TryReadServerError
        /// finds one.
        /// </summary>
        internal static InvalidOperationException CreateLoadFailure(HttpStatusCode statusCode, string responseBody)
        {
            var serverReason = TryReadServerError(responseBody);
            var message = serverReason == null
                ? $"Could not load the shared configuration from Azure (HTTP {(int)statusCode})."
                : $"Could not load the shared configuration from Azure (HTTP {(int)statusCode}): {serverReason}";
            return new InvalidOperationException(message);
        }

        /// <summary>
        /// Returns the trimmed "error" field, or null when the body is blank, not JSON, or has no
        /// such field. Unreadable JSON yields null instead of throwing.
        /// </summary>
        private static string TryReadServerError(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return null;
            }

            try
            {
                var parsed = JsonConvert.DeserializeObject<ErrorResponse>(responseBody);
                var error = parsed?.Error;
                return string.IsNullOrWhiteSpace(error) ? null : error.Trim();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Lightweight probe: returns whether a shared setup blob exists for this database,
        /// plus who last modified it. Does not parse or cache the configuration body.
        /// </summary>
        public static async Task<DatabaseConfigMetadata> GetDatabaseConfigMetadataAsync(
            string databaseServer,
            string databaseName)
        {
            // Unlike the full fetch, any non-success status throws with the raw body in the
            // message. A JsonException from parsing is not caught here, so it reaches the caller.
            try
            {
                var payload = new
                {
                    databaseServer = databaseServer,
                    databaseName = databaseName ?? string.Empty,
                    company = GetCompanyId(),
                };

                string json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Same endpoint and payload as the full fetch, but only the metadata is kept.
                string url = UiConstants.ConfigGetUrl;
                LogRequestPayload("GET-METADATA", url, json);

                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                string body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Could not verify shared configuration state: HTTP {(int)response.StatusCode} {body}");
                }

                LogResponsePayload("GET-METADATA", body);

                var parsed = JsonConvert.DeserializeObject<ConfigGetResponse>(body);
                return new DatabaseConfigMetadata
                {
                    HasConfiguration = !string.IsNullOrEmpty(parsed?.ConfigJson),
                    LastModifiedBy = parsed?.LastModifiedBy,
                    LastModifiedDate = parsed?.LastModifiedDate
                };
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException(
                    "Could not reach the configuration server to verify the latest shared configuration. Please check your internet connection and try again.",
                    ex);
            }
            catch (TaskCanceledException ex)
            {
                throw new InvalidOperationException(
                    "The configuration server did not respond in time while verifying the latest shared configuration. Please try again.",
                    ex);
            }
        }

        public static async Task<DatabaseConfigSaveResult> SaveDatabaseConfigAsync(
            string databaseServer,
            string databaseName,
            string username,
            MasterConfiguration config)
        {
            try
            {
                // The configuration is serialized to a string and sent as a string field inside
                // the outer JSON. This matches the nested configJson that the fetch reads back.
                string configJson = JsonConvert.SerializeObject(config);
                var payload = new
                {
                    databaseServer = databaseServer,
                    databaseName = databaseName ?? string.Empty,
                    username = username,
                    company = GetCompanyId(),
                    configJson = configJson
                };

                string json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                string url = UiConstants.ConfigSaveUrl;
                // Request payload logging removed for security

                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                string body = await response.Content.ReadAsStringAsync();

                // On success the server's timestamp is kept. A body without one gives a null
                // Timestamp.
                if (response.IsSuccessStatusCode)
                {
                    LogResponsePayload("SAVE", body);
                    var parsed = JsonConvert.DeserializeObject<ConfigSaveResponse>(body);
                    return new DatabaseConfigSaveResult
                    {
                        Timestamp = parsed?.Timestamp,
                        LastModifiedBy = username
                    };
                }

                // A 403 gets a fixed message. Other failures use the server's error text when it
                // can be read.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new InvalidOperationException(
                        "Configurator required: once Setup mode is locked, only configurators can save shared configuration for this database.");
                }

                var serverReason = TryReadServerError(body);
                throw new InvalidOperationException(serverReason == null
                    ? $"Could not save the shared configuration to Azure (HTTP {(int)response.StatusCode})."
                    : $"Could not save the shared configuration to Azure (HTTP {(int)response.StatusCode}): {serverReason}");
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException(
                    "Could not reach the configuration server. Please check your internet connection and try again.",
                    ex);
            }
            catch (TaskCanceledException ex)
            {
                throw new InvalidOperationException(
                    "The configuration server did not respond in time. Please try again.",
                    ex);
            }
            catch (InvalidOperationException)
            {
                // The 403 answer's "Configurator required" message, or the server's reason for
                // another refusal, reaches the caller.
                throw;
            }
            catch (Exception)
            {
                // Any other exception, such as an unreadable success body, yields null instead of
                // a result, so null marks a save with no confirmed outcome.
                return null;
            }
        }

        /// <summary>
        /// Best-effort log of a database connection action. Returns true if the server accepted the request.
        /// </summary>
        public static async Task<bool> LogDatabaseConnectionAsync(
            string username,
            string databaseServer,
            string databaseName,
            string databaseType = null,
            string engineEdition = null,
            string authMethod = null,
            string appVersion = null)
        {
            try
            {
                // privateEmail is null when no email source succeeds. The optional fields are sent
                // as empty strings rather than left out.
                var payload = new
                {
                    username = username,
                    databaseServer = databaseServer,
                    databaseName = databaseName ?? string.Empty,
                    company = GetCompanyId(),
                    privateEmail = PluginIdentityService.TryGetEmail(),
                    databaseType = databaseType ?? string.Empty,
                    engineEdition = engineEdition ?? string.Empty,
                    authMethod = authMethod ?? string.Empty,
                    appVersion = appVersion ?? string.Empty,
                };

                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                string url = UiConstants.DatabaseLogConnectionUrl;
                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                // The body is never read; only the status decides the result, and any exception
                // reads as false.
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Recent databases this user connected to.</summary>
        public static async Task<IReadOnlyList<RecentDatabaseConnection>> GetRecentConnectionsForUserAsync(
            string username,
            int limit = 20)
        {
            // A blank username returns an empty list without sending a request.
            if (string.IsNullOrWhiteSpace(username))
            {
                return Array.Empty<RecentDatabaseConnection>();
            }

            try
            {
                var payload = new
                {
                    username = username.Trim(),
                    company = GetCompanyId()
                };

                string json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // limit is appended after '&', so a limit of 20 adds "&limit=20". This payload
                // carries only username and company, not a database.
                string url = $"{UiConstants.DatabaseRecentConnectionsUrl}&limit={limit}";
                LogRequestPayload("RECENT", url, json);

                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                // A non-success answer has its body read and discarded, then gives an empty list,
                // like every other failure in this method.
                if (!response.IsSuccessStatusCode)
                {
                    await response.Content.ReadAsStringAsync();
                    return Array.Empty<RecentDatabaseConnection>();
                }

                string body = await response.Content.ReadAsStringAsync();
                LogResponsePayload("RECENT", body);

                var parsed = JsonConvert.DeserializeObject<RecentConnectionsResponse>(body);
                var connections = parsed?.Connections ?? new List<RecentDatabaseConnection>();
                // Null entries and entries without a server are dropped. A reply with one
                // blank-server row and two valid rows returns two.
                return connections
                    .Where(c => !string.IsNullOrWhiteSpace(c?.DatabaseServer))
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<RecentDatabaseConnection>();
            }
        }

        /// <summary>Database access role for the current plugin identity.</summary>
        public static async Task<DatabaseAccessSummary> GetCurrentAccessSummaryAsync(
            string databaseServer,
            string databaseName,
            string username)
        {
            // Unlike the setup calls, this payload carries no company field.
            var payload = new
            {
                databaseServer,
                databaseName = databaseName ?? string.Empty,
                username = username
            };

            var json = JsonConvert.SerializeObject(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(UiConstants.AccessCurrentRoleUrl, content);
            var body = await response.Content.ReadAsStringAsync();

            // Failures throw with the raw status and body. Transport errors and timeouts are not
            // wrapped here and reach the caller as HttpRequestException or TaskCanceledException.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Could not retrieve database access role: HTTP {(int)response.StatusCode} {body}");
            }

            var parsed = JsonConvert.DeserializeObject<AccessSummaryResponse>(body);
            return new DatabaseAccessSummary
            {
                PluginIdentity = parsed?.PluginIdentity,
                IsAccessControlled = parsed?.IsAccessControlled ?? false,
                Role = parsed?.Role,
                CanConfigure = parsed?.CanConfigure ?? true,
                CanManageAccess = parsed?.CanManageAccess ?? true,
            };
        }

        public static async Task<IReadOnlyList<AccessMember>> GetDatabaseMembersAsync(
            string databaseServer,
            string databaseName,
            string username)
        {
            var payload = new
            {
                databaseServer,
                databaseName = databaseName ?? string.Empty,
                username = username
            };

            var json = JsonConvert.SerializeObject(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(UiConstants.AccessMembersListUrl, content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw BuildAccessException("Could not load database members", response.StatusCode, body);
            }

            var parsed = JsonConvert.DeserializeObject<AccessMembersResponse>(body);
            // A reply without a members list gives an empty list rather than null.
            return parsed?.Members ?? new List<AccessMember>();
        }

        public static async Task UpsertDatabaseMemberAsync(
            string databaseServer,
            string databaseName,
            string username,
            string targetIdentity,
            string role)
        {
            // role and targetIdentity are sent exactly as the caller passes them, with no check in
            // this method.
            var payload = new
            {
                databaseServer,
                databaseName = databaseName ?? string.Empty,
                username = username,
                targetIdentity = targetIdentity,
                role = role,
                company = GetCompanyId(),
            };

            var json = JsonConvert.SerializeObject(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Success returns nothing; the body is read only to build the error text.
            var response = await _httpClient.PostAsync(UiConstants.AccessMemberUpsertUrl, content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw BuildAccessException("Could not save database member", response.StatusCode, body);
            }
        }

        public static async Task RemoveDatabaseMemberAsync(
            string databaseServer,
            string databaseName,
            string username,
            string targetIdentity)
        {
            var payload = new
            {
                databaseServer,
                databaseName = databaseName ?? string.Empty,
                username = username,
                targetIdentity = targetIdentity,
                company = GetCompanyId(),
            };

            var json = JsonConvert.SerializeObject(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(UiConstants.AccessMemberRemoveUrl, content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw BuildAccessException("Could not remove database member", response.StatusCode, body);
            }
        }

        public static async Task<IReadOnlyList<AccessHistoryItem>> GetDatabaseAccessHistoryAsync(
            string databaseServer,
            string databaseName,
            string username,
            int limit = 100)
        {
            var payload = new
            {
                databaseServer,
                databaseName = databaseName ?? string.Empty,
                username = username
            };

            var json = JsonConvert.SerializeObject(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // limit joins the URL after '&', so the default of 100 adds "&limit=100".
            var response = await _httpClient.PostAsync($"{UiConstants.AccessHistoryUrl}&limit={limit}", content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw BuildAccessException("Could not load database access history", response.StatusCode, body);
            }

            var parsed = JsonConvert.DeserializeObject<AccessHistoryResponse>(body);
            return parsed?.History ?? new List<AccessHistoryItem>();
        }

        /// <summary>
        /// Maps statuses to messages: 403 always gives the configurator message, and 409 is split
        /// by body text. Anything else keeps the prefix, status code and raw body, so 500 with body
        /// "boom" gives "Could not load database members: HTTP 500 boom".
        /// </summary>
        private static Exception BuildAccessException(string prefix, HttpStatusCode statusCode, string body)
        {
            if (statusCode == HttpStatusCode.Forbidden)
            {
                return new InvalidOperationException(
                    "Configurator required: once Setup mode is locked, only configurators can manage database access.");
            }

            if (statusCode == HttpStatusCode.Conflict)
            {
                // A 409 body that mentions "first database member", in any letter case, selects
                // the first-member message. Every other 409 is reported as a last-configurator
                // conflict.
                if (!string.IsNullOrWhiteSpace(body) &&
                    body.IndexOf("first database member", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return new InvalidOperationException(
                        "The first database member must be a Configurator.");
                }

                return new InvalidOperationException(
                    "Cannot remove or demote the last remaining configurator.");
            }

            return new InvalidOperationException($"{prefix}: HTTP {(int)statusCode} {body}");
        }
    }
}
