/*
 * Validates and normalizes a Lakebase Autoscaling compute host that a user typed or pasted,
 * accepting either a bare host or a connection URL. TryNormalizeHost strips the scheme, user info,
 * path, query and port. It rejects Provisioned instance hosts with their own message and rebuilds
 * the host from the regex groups. ComputeUid reuses the same regex to pull out the ep- identifier.
 */
using System;
using System.Text.RegularExpressions;

namespace ElroRia.Services.Lakebase
{
    public static class LakebaseEndpointValidator
    {
        /// <summary>
        /// The lazy uid group stops before an optional -pooler suffix, so the pooler host and the
        /// direct host of one compute share the same uid.
        /// </summary>
        private static readonly Regex AutoscalingHost = new Regex(
            @"^(?<uid>ep-[a-z0-9-]+?)(?<pooler>-pooler)?\.database\.(?<region>[a-z0-9-]+)\.(?<suffix>azuredatabricks\.net|cloud\.databricks\.com|databricks\.com)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ProvisionedHost = new Regex(
            @"^instance-[a-z0-9-]+\.database\.", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool TryNormalizeHost(string input, out string host, out string error)
        {
            host = null; error = null;
            string trimmed = (input ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                error = "Enter the Lakebase compute host (shown in the Lakebase app's Connect dialog, e.g. ep-xxxx.database.westeurope.azuredatabricks.net).";
                return false;
            }
            int scheme = trimmed.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                trimmed = trimmed.Substring(scheme + 3);
                int at = trimmed.LastIndexOf('@');
                if (at >= 0) trimmed = trimmed.Substring(at + 1);
                int delimiter = trimmed.IndexOfAny(new[] { '/', '?' });
                if (delimiter >= 0) trimmed = trimmed.Substring(0, delimiter);
            }
            int port = trimmed.IndexOf(':');
            if (port >= 0) trimmed = trimmed.Substring(0, port);
            trimmed = trimmed.Trim().ToLowerInvariant();
            if (ProvisionedHost.IsMatch(trimmed))
            {
                error = "This is a Lakebase Provisioned instance. ElroRia supports Lakebase Autoscaling only (a project with branches and computes that scale to zero). Create an Autoscaling project in the Lakebase app and use its compute host instead.";
                return false;
            }
            Match match = AutoscalingHost.Match(trimmed);
            if (!match.Success)
            {
                error = "The Lakebase compute host should look like ep-xxxx.database.<region>.azuredatabricks.net (copy it from the Connect dialog of the branch's compute in the Lakebase app).";
                return false;
            }
            // The host is rebuilt without the pooler group, so the example above normalizes to
            // 'ep-abc.database.westeurope.azuredatabricks.net'.
            host = match.Groups["uid"].Value + ".database." + match.Groups["region"].Value + "." + match.Groups["suffix"].Value;
            return true;
        }

        public static bool LooksLikeAutoscalingHost(string input)
        {
            string host, error;
            return TryNormalizeHost(input, out host, out error);
        }

        /// <summary>Returns the 'ep-xxxx' compute UID from a compute host, or null.</summary>
        public static string ComputeUid(string host)
        {
            // Input is lowercased before matching, so case differences do not change the result.
            Match match = AutoscalingHost.Match((host ?? string.Empty).Trim().ToLowerInvariant());
            return match.Success ? match.Groups["uid"].Value : null;
        }
    }
}
