/*
 * Sends a licence check to the connect endpoint and turns the JSON reply into a
 * LicenseValidationResult that carries the licence outcome, the version policy, the entitlements
 * and any broadcasts. Every failure, whether an HTTP error status, an empty reply or an exception,
 * becomes an invalid result rather than an exception thrown to the caller. Only transient HTTP
 * statuses are retried, and only once. The same class also derives the running add-in's version
 * from its assembly metadata, which the version check uses to build its URL. A lock-guarded record
 * of the last entitlements seen is handed out only while the licence identity still matches.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ElroRia.Models;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;

namespace ElroRia.Services
{
    // Result of a licence validation, returned to the loader.
    public class LicenseValidationResult
    {
        /// <summary>
        /// Mirrors the server's "success" flag on a 2xx reply, and is false on every failure path.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue unless the check succeeded and licenseExpiry parsed;
        /// RoundtripKind keeps a trailing "Z" as a UTC time.
        /// </summary>
        public DateTime ExpiryDate { get; set; }
        public string Username { get; set; }
        public bool IsNewUser { get; set; }
        public string AppVersion { get; set; }

        /// <summary>
        /// Defaults to true, and an absent "verified" key also gives true, so only an explicit
        /// false from the server clears it.
        /// </summary>
        public bool EntitlementsVerified { get; set; } = true;
        public string LatestVersion { get; set; }
        public string MinimumSupportedVersion { get; set; }
        public string VersionStatus { get; set; }
        public bool RequiresUpgrade { get; set; }
        public bool ShouldBlock { get; set; }
        public string DownloadUrl { get; set; }
        public string LicenseMessage { get; set; }
        public string VersionMessage { get; set; }

        // Combined LicenseMessage and VersionMessage, for callers that only
        // want one line.
        public string Message { get; set; }

        // Broadcasts the server sends alongside the licence result.
        public List<BroadcastMessage> Messages { get; set; }

        /// <summary>
        /// Null whenever the reply has no "verified" key, even if tier or features were sent.
        /// </summary>
        public Entitlements Entitlements { get; set; }
    }

    /// <summary>
    /// Wire shape of the connect reply; deserialized with DefaultValueHandling.Populate, so missing
    /// keys take default values.
    /// </summary>
    internal class AzureFunctionResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("isNewUser")]
        public bool IsNewUser { get; set; }

        /// <summary>
        /// Kept as text here; a value that does not parse leaves ExpiryDate at DateTime.MinValue.
        /// </summary>
        [JsonProperty("licenseExpiry")]
        public string LicenseExpiry { get; set; }

        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        // A body with no entitlements leaves the field null.
        [JsonProperty("entitlements")]
        public EntitlementsResponse Entitlements { get; set; }

        [JsonProperty("versionPolicy")]
        public VersionPolicyResponse VersionPolicy { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("messages")]
        public List<BroadcastMessage> Messages { get; set; }
    }

    // verified is nullable on purpose: an absent key stays null, so "not
    // verified" can be told apart from "verified and refused".
    internal class EntitlementsResponse
    {
        [JsonProperty("tier")]
        public string Tier { get; set; }

        [JsonProperty("expiresAt")]
        public string ExpiresAt { get; set; }

        [JsonProperty("features")]
        public System.Collections.Generic.Dictionary<string, bool> Features { get; set; }

        [JsonProperty("verified")]
        public bool? Verified { get; set; }
    }

    /// <summary>
    /// Used both as the nested versionPolicy of the connect reply and as the whole body of the
    /// version-check reply.
    /// </summary>
    internal class VersionPolicyResponse
    {
        [JsonProperty("clientVersion")]
        public string ClientVersion { get; set; }

        [JsonProperty("versionKnown")]
        public bool VersionKnown { get; set; }

        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("minimumSupportedVersion")]
        public string MinimumSupportedVersion { get; set; }

        /// <summary>
        /// VersionCheckService matches this case-insensitively against upgradeRequired and
        /// upgradeRecommended; any other value means no update.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("requiresUpgrade")]
        public bool RequiresUpgrade { get; set; }

        [JsonProperty("shouldBlock")]
        public bool ShouldBlock { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }
    }

    public class LicenseService
    {
        /// <summary>
        /// Shared by every call; the 10 second timeout applies to each attempt on its own, and a
        /// timeout surfaces as an exception rather than a status.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        // One retry, after a 1.5 second pause, for transient connect failures.
        private const int ConnectAttempts = 2;
        private static readonly TimeSpan ConnectRetryDelay = TimeSpan.FromSeconds(1.5);
        /// <summary>
        /// Both last-known fields are read under this lock, so the entitlements and the identity
        /// they belong to are seen as a pair.
        /// </summary>
        private static readonly object LastKnownGate = new object();
        private static Entitlements _lastKnownEntitlements;
        private static string _lastKnownIdentity;

        // Returns the last entitlements seen, but only for the current licence
        // holder.
        public static bool TryGetLastKnownEntitlements(out Entitlements entitlements)
        {
            lock (LastKnownGate)
            {
                entitlements = null;
                if (_lastKnownEntitlements == null ||
                    !string.Equals(_lastKnownIdentity, CurrentLicenceIdentity(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                entitlements = _lastKnownEntitlements;
                return true;
            }
        }

        // Holder of the current licence, for keying the last-known record.
        private static string CurrentLicenceIdentity()
        {
            // Produces "email|company"; a missing part becomes empty, so with neither available
            // the identity is just "|".
            return (PluginIdentityService.TryGetEmail() ?? string.Empty) + "|" +
                   (PluginIdentityService.TryGetCompany() ?? string.Empty);
        }

        private static bool IsTransientStatus(HttpStatusCode status)
        {
            // Treats 5xx, 429 and 408 as transient; for example, a 503 is retried but a 404 or 401
            // is returned at once.
            return (int)status >= 500 || status == (HttpStatusCode)429 ||
                   status == HttpStatusCode.RequestTimeout;
        }

        private static void LogRequestPayload(string url, string json)
        {
        }

        private static void LogResponsePayload(string body)
        {
        }

        /// <summary>
        /// Tries the informational version first, then the file version, then the assembly version,
        /// returning the first that normalizes; the result is null only if all three fail.
        /// </summary>
        public static string GetCurrentAppVersion()
        {
            var assembly = typeof(LicenseService).Assembly;
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                return NormalizeVersion(informationalVersion);
            }

            var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location)?.FileVersion;
            if (!string.IsNullOrWhiteSpace(fileVersion))
            {
                return NormalizeVersion(fileVersion);
            }

            return NormalizeVersion(assembly.GetName().Version?.ToString());
        }

        /// <summary>
        /// Reads up to four dot-separated parts and keeps each part's leading digits; missing parts
        /// count as 0. For example, "1.2.3-beta+abc" gives "1.2.3", "5" gives "5.0.0", and "v1.2"
        /// gives null because "v1" has no leading digit.
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var parts = value.Split('.');
            var numericParts = new int[4];
            var count = 0;

            foreach (var part in parts)
            {
                if (count >= numericParts.Length)
                {
                    break;
                }

                var numeric = ExtractLeadingDigits(part);
                if (numeric.Length == 0)
                {
                    return null;
                }

                numericParts[count++] = int.Parse(numeric);
            }

            if (count == 0)
            {
                return null;
            }

            return numericParts[3] == 0
                ? $"{numericParts[0]}.{numericParts[1]}.{numericParts[2]}"
                : $"{numericParts[0]}.{numericParts[1]}.{numericParts[2]}.{numericParts[3]}";
        }

        /// <summary>
        /// Returns the run of digits at the start of the token, e.g. "3-beta" gives "3", while
        /// "beta" or a blank token gives an empty string.
        /// </summary>
        private static string ExtractLeadingDigits(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return string.Empty;
            }

            var index = 0;
            while (index < token.Length && char.IsDigit(token[index]))
            {
                index++;
            }

            return index > 0 ? token.Substring(0, index) : string.Empty;
        }

        /// <summary>
        /// Never throws: HTTP errors, unreadable replies and exceptions all come back as a result
        /// with IsValid false.
        /// </summary>
        public static async Task<LicenseValidationResult> ValidateAndLogConnectionAsync()
        {
            var url = UiConstants.ConnectEndpoint;

            try
            {
                // Retried on transient failures so a brief outage or a slow
                // first request does not present as a licence expiry.
                HttpResponseMessage response = null;
                for (var attempt = 1; attempt <= ConnectAttempts; attempt++)
                {
                    // Posts with no request body. A network failure or timeout throws out of the
                    // loop into the catch below, so exceptions are never retried.
                    response = await _httpClient.PostAsync(url, null).ConfigureAwait(false);
                    // Stops on success, on a non-transient status, or after the last attempt. For
                    // example, 503 then 503 waits 1.5 seconds once and then goes on to the failure
                    // branch with the second reply.
                    if (response.IsSuccessStatusCode || !IsTransientStatus(response.StatusCode) ||
                        attempt == ConnectAttempts)
                    {
                        break;
                    }

                    await Task.Delay(ConnectRetryDelay).ConfigureAwait(false);
                }

                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LogResponsePayload(body);

                // Any non-2xx status lands here. LicenseMessage names the status code, e.g.
                // "Validation failed: ServiceUnavailable", while Message is always the
                // connection-limit text.
                if (!response.IsSuccessStatusCode)
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        LicenseMessage = $"Validation failed: {response.StatusCode}",
                        VersionMessage = null,
                        Message = ModuleLoaderMessages.ConnectionLimitReached,
                        RequiresUpgrade = false,
                        ShouldBlock = false,
                        DownloadUrl = null
                    };
                }

                // A body of "null" yields a null result, handled next; malformed JSON throws a
                // JsonException that the outer catch turns into an invalid result.
                var result = JsonConvert.DeserializeObject<AzureFunctionResponse>(body,
                    new JsonSerializerSettings
                    {
                        DefaultValueHandling = DefaultValueHandling.Populate
                    });

                if (result == null)
                {
                    return new LicenseValidationResult
                    {
                        Message = UiConstants.ResponseProcessingError,
                        LicenseMessage = BackgroundCheckMessages.LoginFailed,
                        VersionMessage = null,
                        IsValid = false,
                        RequiresUpgrade = false,
                        ShouldBlock = false,
                        DownloadUrl = null
                    };
                }

                var licenseValid = result.Success;
                var expiry = DateTime.MinValue;
                // A non-blank server message wins; otherwise fixed login success or failure text
                // is chosen from the success flag.
                var licenseMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? (licenseValid ? BackgroundCheckMessages.LoginSuccess : BackgroundCheckMessages.LoginFailed)
                    : result.Message;
                var versionStatus = result.VersionPolicy?.Status;
                var versionMessage = result.VersionPolicy?.Message;
                var latestVersion = result.VersionPolicy?.LatestVersion;
                var minimumSupportedVersion = result.VersionPolicy?.MinimumSupportedVersion;
                // "== true" turns a missing policy into false rather than null.
                var requiresUpgrade = result.VersionPolicy?.RequiresUpgrade == true;
                var shouldBlock = result.VersionPolicy?.ShouldBlock == true;
                var downloadUrl = result.VersionPolicy?.DownloadUrl;

                // The expiry is parsed only for a successful check, so a failed check with an
                // expiry still reports DateTime.MinValue.
                if (result.Success && !string.IsNullOrWhiteSpace(result.LicenseExpiry))
                {
                    if (DateTime.TryParse(result.LicenseExpiry, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedExpiry))
                    {
                        expiry = parsedExpiry;
                    }
                }

                // Entitlements are built only when "verified" is present; for example,
                // verified:false gives EntitlementsVerified false with Entitlements still built
                // from the feature map. Messages is never null.
                return new LicenseValidationResult
                {
                    IsValid = licenseValid,
                    ExpiryDate = expiry,
                    Username = result.Username,
                    IsNewUser = result.IsNewUser,
                    AppVersion = result.AppVersion,
                    LatestVersion = latestVersion,
                    MinimumSupportedVersion = minimumSupportedVersion,
                    VersionStatus = versionStatus,
                    RequiresUpgrade = requiresUpgrade,
                    ShouldBlock = shouldBlock,
                    DownloadUrl = downloadUrl,
                    LicenseMessage = licenseMessage,
                    VersionMessage = versionMessage,
                    Message = CombineMessages(licenseMessage, versionMessage),
                    EntitlementsVerified = result.Entitlements?.Verified ?? true,
                    Entitlements = result.Entitlements?.Verified == null
                        ? null
                        : Entitlements.FromFeatureMap(result.Entitlements.Tier, result.Entitlements.ExpiresAt, result.Entitlements.Features),
                    Messages = result.Messages ?? new List<BroadcastMessage>()
                };
            }
            catch (Exception ex)
            {
                // The exception text is appended to both messages, e.g. after a timeout or a DNS
                // failure.
                return new LicenseValidationResult
                {
                    Message = $"{UiConstants.UnableToValidateLicense}: {ex.Message}",
                    LicenseMessage = $"{UiConstants.UnableToValidateLicense}: {ex.Message}",
                    VersionMessage = null,
                    IsValid = false,
                    RequiresUpgrade = false,
                    ShouldBlock = false,
                    DownloadUrl = null
                };
            }
        }

        /// <summary>
        /// Skips blank messages, trims the rest, drops exact repeats (the comparison is
        /// case-sensitive) and joins them with a space. For example, ("Licence ok. ", "Licence
        /// ok.") gives "Licence ok.", and all-blank input gives "".
        /// </summary>
        private static string CombineMessages(params string[] messages)
        {
            if (messages == null || messages.Length == 0)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            foreach (var message in messages)
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    continue;
                }

                var normalized = message.Trim();
                if (!parts.Contains(normalized))
                {
                    parts.Add(normalized);
                }
            }

            return string.Join(" ", parts);
        }
    }
}
