/*
 * Calls the Databricks workspace REST API to find Lakebase computes and to mint database
 * credentials for them. Every request goes through SendAsync, which asks the bearer-token delegate
 * for a token, sends JSON to the normalized https workspace URL, and turns failures into
 * InvalidOperationException with a status-specific message. ListComputesAsync walks projects, then
 * each project's branches, then each branch's endpoints, following page tokens at every level.
 * ParseCompute flattens each endpoint into a LakebaseComputeInfo. ResolveComputeByHostAsync uses
 * that full walk to map a user-entered compute host to its endpoint resource name, which
 * GenerateCredentialAsync needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ElroRia.Services.Lakebase
{
    public sealed class LakebaseApiClient : IDisposable
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Called once per request with that request's cancellation token, so the token source can
        /// refresh between calls.
        /// </summary>
        private readonly Func<CancellationToken, Task<string>> _bearerToken;
        /// <summary>
        /// True only when the constructor created the HttpClient itself. Dispose checks it, so a
        /// caller-supplied client is left for the caller to dispose.
        /// </summary>
        private readonly bool _ownsHttp;

        public LakebaseApiClient(string workspaceHost, Func<CancellationToken, Task<string>> bearerToken, HttpClient http = null)
        {
            if (string.IsNullOrWhiteSpace(workspaceHost))
                throw new ArgumentException("A Databricks workspace host is required.", "workspaceHost");
            _bearerToken = bearerToken ?? throw new ArgumentNullException("bearerToken");
            _ownsHttp = http == null;
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            WorkspaceUrl = NormalizeWorkspaceUrl(workspaceHost);
        }

        public string WorkspaceUrl { get; }

        public static string NormalizeWorkspaceUrl(string workspaceHost)
        {
            string raw = (workspaceHost ?? string.Empty).Trim();
            if (raw.IndexOf("://", StringComparison.Ordinal) < 0)
                raw = "https://" + raw;
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri) || string.IsNullOrWhiteSpace(uri.Host))
                throw new InvalidOperationException(
                    "Enter the Databricks workspace host that owns the Lakebase project (e.g. adb-1234567890123456.7.azuredatabricks.net).");
            return "https://" + uri.Host;
        }

        public async Task<string> GetCurrentUserNameAsync(CancellationToken ct = default(CancellationToken))
        {
            JObject me = await GetAsync("/api/2.0/preview/scim/v2/Me", ct);
            string userName = (string)me["userName"];
            if (string.IsNullOrWhiteSpace(userName))
                throw new InvalidOperationException("The Databricks workspace did not return the signed-in user's name.");
            return userName;
        }

        public async Task<List<LakebaseComputeInfo>> ListComputesAsync(CancellationToken ct = default(CancellationToken))
        {
            var result = new List<LakebaseComputeInfo>();
            // Lists in three levels: each project's name and each branch's name become the path
            // prefix for the next level, so the number of requests grows with projects and
            // branches. Entries without a name are skipped.
            List<JToken> projects = await ListPagedAsync("/api/2.0/postgres/projects", "projects", ct);
            foreach (JToken project in projects)
            {
                string projectName = (string)project["name"];
                if (string.IsNullOrWhiteSpace(projectName)) continue;
                List<JToken> branches = await ListPagedAsync("/api/2.0/postgres/" + projectName + "/branches", "branches", ct);
                foreach (JToken branch in branches)
                {
                    string branchName = (string)branch["name"];
                    if (string.IsNullOrWhiteSpace(branchName)) continue;
                    List<JToken> endpoints = await ListPagedAsync("/api/2.0/postgres/" + branchName + "/endpoints", "endpoints", ct);
                    foreach (JToken endpoint in endpoints)
                        result.Add(ParseCompute(endpoint));
                }
            }
            return result;
        }

        public async Task<LakebaseComputeInfo> GetComputeAsync(string resourceName, CancellationToken ct = default(CancellationToken))
        {
            // Whitespace and slashes are trimmed from the resource name, so '/a/b/' and 'a/b'
            // reach the same URL.
            JObject endpoint = await GetAsync("/api/2.0/postgres/" + resourceName.Trim().Trim('/'), ct);
            return ParseCompute(endpoint);
        }

        /// <summary>
        /// Matches first on the exact normalized host, then on the ep- UID. A pooler host such as
        /// ep-abc-pooler.database... therefore still finds the compute whose host is
        /// ep-abc.database.... A compute whose host is null or not an Autoscaling host has a null
        /// UID and never passes the UID test. Every call lists all computes in the workspace, and
        /// it throws if none matches.
        /// </summary>
        public async Task<LakebaseComputeInfo> ResolveComputeByHostAsync(string host, CancellationToken ct = default(CancellationToken))
        {
            string normalized, computeError;
            if (!LakebaseEndpointValidator.TryNormalizeHost(host, out normalized, out computeError))
                throw new InvalidOperationException(computeError);
            string uid = LakebaseEndpointValidator.ComputeUid(normalized);
            List<LakebaseComputeInfo> computes = await ListComputesAsync(ct);
            foreach (LakebaseComputeInfo compute in computes)
            {
                if (string.Equals(compute.Host, normalized, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(LakebaseEndpointValidator.ComputeUid(compute.Host), uid, StringComparison.OrdinalIgnoreCase))
                {
                    return compute;
                }
            }
            throw new InvalidOperationException(
                "No Lakebase Autoscaling compute with host '" + normalized + "' exists in workspace " + WorkspaceUrl +
                " (or you have no access to its project). Check the workspace host and copy the compute host from the Lakebase app's Connect dialog.");
        }

        public async Task<LakebaseDatabaseCredential> GenerateCredentialAsync(
            string endpointResourceName, CancellationToken ct = default(CancellationToken))
        {
            var body = new JObject { ["endpoint"] = endpointResourceName };
            JObject credential = await PostAsync("/api/2.0/postgres/credentials", body, ct);
            string token = (string)credential["token"];
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("The Databricks workspace returned no Lakebase database credential.");
            DateTimeOffset expiry;
            // AssumeUniversal treats an expire_time without an offset as UTC. If the value is
            // missing or unparsable, the credential gets 55 minutes; with LakebaseSession's
            // 5-minute margin it is then reused for about 50 minutes before being regenerated.
            if (!DateTimeOffset.TryParse((string)credential["expire_time"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiry))
                expiry = DateTimeOffset.UtcNow.AddMinutes(55);
            return new LakebaseDatabaseCredential { Token = token, ExpiresAt = expiry };
        }

        /// <summary>
        /// Splits the resource name on '/' and takes segments 1, 3 and 5 as the project, branch and
        /// endpoint ids, so 'a/P/b/B/c/E' gives P, B and E; a shorter name leaves the later ids
        /// null. A missing status object counts as empty, so every status-derived field becomes
        /// null or false.
        /// </summary>
        private static LakebaseComputeInfo ParseCompute(JToken endpoint)
        {
            JObject status = endpoint["status"] as JObject ?? new JObject();
            string name = (string)endpoint["name"] ?? string.Empty;
            string[] parts = name.Split('/');
            TimeSpan? suspend = null;
            string suspendText = (string)status["suspend_timeout_duration"];
            double seconds;
            // Accepts only a positive number with a trailing 's': '300s' gives five minutes, while
            // '0s', 'abc' or a missing value leave SuspendTimeout null.
            if (!string.IsNullOrWhiteSpace(suspendText) &&
                suspendText.EndsWith("s", StringComparison.Ordinal) &&
                double.TryParse(suspendText.TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds > 0)
            {
                suspend = TimeSpan.FromSeconds(seconds);
            }
            return new LakebaseComputeInfo
            {
                ResourceName = name,
                Host = (string)status["hosts"]?["host"],
                ProjectId = parts.Length > 1 ? parts[1] : null,
                BranchId = parts.Length > 3 ? parts[3] : null,
                EndpointId = parts.Length > 5 ? parts[5] : null,
                State = (string)status["current_state"],
                Disabled = ((bool?)status["disabled"]).GetValueOrDefault(),
                ReadOnly = string.Equals((string)status["endpoint_type"], "ENDPOINT_TYPE_READ_ONLY", StringComparison.OrdinalIgnoreCase),
                SuspendTimeout = suspend
            };
        }

        /// <summary>
        /// Follows next_page_token until it is absent or empty, and stops after 100 pages in any
        /// case. The token is URL-escaped into page_token. A page without the named array adds
        /// nothing, but paging still continues.
        /// </summary>
        private async Task<List<JToken>> ListPagedAsync(string path, string arrayName, CancellationToken ct)
        {
            var items = new List<JToken>();
            string pageToken = null;
            for (int page = 0; page < 100; page++)
            {
                string url = pageToken == null ? path : path + "?page_token=" + Uri.EscapeDataString(pageToken);
                JObject response = await GetAsync(url, ct);
                var array = response[arrayName] as JArray;
                if (array != null) items.AddRange(array);
                pageToken = (string)response["next_page_token"];
                if (string.IsNullOrEmpty(pageToken)) break;
            }
            return items;
        }

        private Task<JObject> GetAsync(string path, CancellationToken ct)
        {
            return SendAsync(HttpMethod.Get, path, null, ct);
        }

        private Task<JObject> PostAsync(string path, JObject body, CancellationToken ct)
        {
            return SendAsync(HttpMethod.Post, path, body, ct);
        }

        private async Task<JObject> SendAsync(HttpMethod method, string path, JObject body, CancellationToken ct)
        {
            // The token is fetched before the request is built, so each call, including every page
            // of a listing, carries a current token.
            string token = await _bearerToken(ct);
            using (var request = new HttpRequestMessage(method, WorkspaceUrl + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null)
                    request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await _http.SendAsync(request, ct))
                {
                    // The body is read before the status check so DescribeFailure can use the
                    // error text.
                    string text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException(DescribeFailure(response, text));
                    // An empty successful body yields an empty JObject, so callers see missing
                    // fields as null instead of a parse error.
                    if (string.IsNullOrWhiteSpace(text)) return new JObject();
                    try { return JObject.Parse(text); }
                    catch (Exception exception)
                    {
                        throw new InvalidOperationException("The Databricks workspace returned an unreadable response for " + path + ": " + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the JSON 'message' field, then 'error'; a body that is not a JSON object falls
        /// through the empty catch. Without either field it uses the reason phrase for an empty
        /// body, or else the first 300 characters of the raw text. Codes 401, 403 and 404 get
        /// guidance on sign-in, access and API availability; every other code gets a generic
        /// prefix.
        /// </summary>
        private string DescribeFailure(HttpResponseMessage response, string text)
        {
            string message = null;
            try { JObject error = JObject.Parse(text); message = (string)error["message"] ?? (string)error["error"]; }
            catch { }
            if (string.IsNullOrWhiteSpace(message))
                message = string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : (text.Length > 300 ? text.Substring(0, 300) : text);
            switch ((int)response.StatusCode)
            {
                case 401:
                    return "The Databricks workspace " + WorkspaceUrl + " rejected the sign-in (401). Reset the MFA session and sign in again. " + message;
                case 403:
                    return "Your Databricks identity has no access to this Lakebase resource in " + WorkspaceUrl + " (403). " + message;
                case 404:
                    return "The Databricks workspace " + WorkspaceUrl + " has no Lakebase Autoscaling API (404). Check the workspace host; Lakebase Autoscaling must be available in its region. " + message;
                default:
                    return "Databricks workspace call failed (" + ((int)response.StatusCode) + "): " + message;
            }
        }

        public void Dispose()
        {
            if (_ownsHttp) _http.Dispose();
        }
    }
}
