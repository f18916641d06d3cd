/*
 * Asks the version-check endpoint for the policy that applies to the running version and maps its
 * status onto three AppState fields: update available, update required and latest version. A
 * failed request, a timeout or an empty reply leaves the state untouched, and the callback runs
 * only when a field actually changed.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ElroRia.Services
{
    // Background update probe, independent of the workbook connection. The
    // banner it drives tells the user about a newer release - it is not a
    // gate on the workbook module.
    public static class VersionCheckService
    {
        // Status values that drive the banner. Matches VersionPolicyResponse.Status.
        private const string StatusUpgradeRecommended = "upgradeRecommended";
        private const string StatusUpgradeRequired = "upgradeRequired";

        /// <summary>
        /// A timeout throws here and is swallowed below, so at most 5 seconds are spent.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Does nothing for a null state. Because of ConfigureAwait(false), onChanged may run on a
        /// thread-pool thread rather than on the caller's context.
        /// </summary>
        public static async Task RefreshAsync(AppState state, Action onChanged = null)
        {
            if (state == null)
            {
                return;
            }

            try
            {
                var url = UiConstants.BuildVersionCheckUrl(LicenseService.GetCurrentAppVersion());
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }

                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var policy = JsonConvert.DeserializeObject<VersionPolicyResponse>(body);
                if (policy == null)
                {
                    return;
                }

                // The callback fires only when Apply reports a change, so an unchanged policy
                // causes no refresh.
                if (Apply(state, policy.Status, policy.LatestVersion))
                {
                    onChanged?.Invoke();
                }
            }
            catch (Exception)
            {
                // Offline or timeout - banner just stays hidden.
            }
        }

        // Returns true if any state value changed.
        public static bool Apply(AppState state, string status, string latestVersion)
        {
            if (state == null)
            {
                return false;
            }

            // A required upgrade also counts as available. For example, "upgradeRequired" sets
            // both flags and keeps latestVersion, while "current" clears both flags and sets
            // LatestVersion to null.
            var updateRequired = string.Equals(status, StatusUpgradeRequired, StringComparison.OrdinalIgnoreCase);
            var updateAvailable = updateRequired || string.Equals(status, StatusUpgradeRecommended, StringComparison.OrdinalIgnoreCase);
            var normalizedLatest = updateAvailable ? latestVersion : null;

            // The version text is compared ordinally, so a change in case alone still counts as a
            // change.
            var changed = state.UpdateAvailable != updateAvailable
                       || state.UpdateRequired != updateRequired
                       || !string.Equals(state.LatestVersion, normalizedLatest, StringComparison.Ordinal);

            state.UpdateAvailable = updateAvailable;
            state.UpdateRequired = updateRequired;
            state.LatestVersion = normalizedLatest;
            return changed;
        }
    }
}
