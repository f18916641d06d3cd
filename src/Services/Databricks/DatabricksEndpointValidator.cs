/*
 * Checks and canonicalizes the two inputs needed to reach a SQL warehouse: the workspace host and
 * the warehouse HTTP path. Each input has a Try method that returns false with a user-facing
 * message, and a throwing wrapper that turns that message into an ArgumentException; the host also
 * has a plain yes/no check. Host validation parses the text as an absolute URI, rejects anything
 * other than an HTTPS host on port 443 within a known workspace domain, and returns the lowercased
 * host. Path validation adjusts the leading and trailing slashes and then requires the exact
 * warehouse path form.
 */
using System;
using System.Text.RegularExpressions;

namespace ElroRia.Services.Databricks
{
    public static class DatabricksEndpointValidator
    {
        /// <summary>
        /// Anchored at both ends and case-insensitive; the id is 1 to 128 letters, digits,
        /// underscores or hyphens, so "/SQL/1.0/Warehouses/abc-1" matches while
        /// "/sql/1.0/warehouses/abc/x" does not.
        /// </summary>
        private static readonly Regex WarehousePathPattern = new Regex(
            "^/sql/1\\.0/warehouses/(?<id>[A-Za-z0-9_-]{1,128})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matched against the end of the lowercased host, so a host that only contains one of
        /// these suffixes in the middle is rejected.
        /// </summary>
        private static readonly string[] WorkspaceHostSuffixes =
        {
            ".azuredatabricks.net",
            ".cloud.databricks.com",
            ".gcp.databricks.com",
            ".databricks.azure.us",
            ".databricks.azure.cn"
        };

        public static string NormalizeHost(string value)
        {
            string normalized;
            string error;
            if (!TryNormalizeHost(value, out normalized, out error))
            {
                throw new ArgumentException(error, "value");
            }
            return normalized;
        }

        public static bool TryNormalizeHost(string value, out string normalized, out string error)
        {
            normalized = null;
            error = null;
            string text = (value ?? string.Empty).Trim();

            if (text.Length == 0)
            {
                error = "Enter the Databricks workspace host.";
                return false;
            }

            if (ContainsControlCharacter(text) || text.IndexOf(';') >= 0)
            {
                error = "The Databricks workspace host contains invalid characters.";
                return false;
            }

            Uri uri;
            string authority = text.IndexOf("://", StringComparison.Ordinal) >= 0 ? text : "https://" + text;
            if (!Uri.TryCreate(authority, UriKind.Absolute, out uri))
            {
                error = "Enter a valid Databricks workspace host.";
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                error = "The Databricks workspace host must use HTTPS.";
                return false;
            }

            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
                (uri.AbsolutePath != "/" && uri.AbsolutePath.Length != 0))
            {
                error = "Enter only the Databricks workspace host, without credentials, a path, query, or fragment.";
                return false;
            }

            // IsDefaultPort covers an omitted port; an explicit ":443" also passes, while ":8443"
            // fails.
            if (!uri.IsDefaultPort && uri.Port != 443)
            {
                error = "Databricks SQL warehouse connections use port 443.";
                return false;
            }

            // IP literals fail here because CheckHostName reports them as IPv4 or IPv6 rather than
            // Dns.
            if (Uri.CheckHostName(uri.DnsSafeHost) != UriHostNameType.Dns)
            {
                error = "Enter a valid Databricks workspace DNS host.";
                return false;
            }

            // The trailing root dot is dropped and the case is folded, so the suffix check and the
            // returned value are in one canonical form.
            string host = uri.DnsSafeHost.TrimEnd('.').ToLowerInvariant();
            if (!HasWorkspaceHostSuffix(host))
            {
                error = "The host is not a recognized Databricks workspace domain.";
                return false;
            }

            normalized = host;
            return true;
        }

        public static bool IsDatabricksWorkspaceHost(string value)
        {
            string normalized;
            string error;
            // The message is discarded; only whether the host would normalize matters.
            return TryNormalizeHost(value, out normalized, out error);
        }

        public static string NormalizeHttpPath(string value)
        {
            string normalized;
            string error;
            if (!TryNormalizeHttpPath(value, out normalized, out error))
            {
                throw new ArgumentException(error, "value");
            }
            return normalized;
        }

        public static bool TryNormalizeHttpPath(string value, out string normalized, out string error)
        {
            normalized = null;
            error = null;
            string text = (value ?? string.Empty).Trim();

            if (text.Length == 0)
            {
                error = "Enter the Databricks SQL warehouse HTTP Path.";
                return false;
            }

            // Any of these characters, or a "://", means a full URL or query text was pasted
            // instead of the bare path.
            if (ContainsControlCharacter(text) || text.IndexOf(';') >= 0 || text.IndexOf('?') >= 0 ||
                text.IndexOf('#') >= 0 || text.IndexOf('\\') >= 0 || text.IndexOf("://", StringComparison.Ordinal) >= 0)
            {
                error = "Enter only the SQL warehouse HTTP Path from Connection Details.";
                return false;
            }

            // The leading slash is added and one trailing slash is removed, so
            // "sql/1.0/warehouses/abc/" becomes "/sql/1.0/warehouses/abc"; "abc//" keeps one slash
            // and still fails the pattern.
            if (text[0] != '/')
            {
                text = "/" + text;
            }

            if (text.Length > 1 && text[text.Length - 1] == '/')
            {
                text = text.Substring(0, text.Length - 1);
            }

            Match match = WarehousePathPattern.Match(text);
            if (!match.Success)
            {
                error = "The HTTP Path must have the form /sql/1.0/warehouses/<warehouse-id>.";
                return false;
            }

            // The prefix is rebuilt in lower case and the id is kept as typed, because the pattern
            // match ignored case.
            normalized = "/sql/1.0/warehouses/" + match.Groups["id"].Value;
            return true;
        }

        /// <summary>
        /// The comparison ignores case, although callers pass a host that is already lowercased.
        /// </summary>
        private static bool HasWorkspaceHostSuffix(string host)
        {
            for (int index = 0; index < WorkspaceHostSuffixes.Length; index++)
            {
                if (host.EndsWith(WorkspaceHostSuffixes[index], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ContainsControlCharacter(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsControl(value[index]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
