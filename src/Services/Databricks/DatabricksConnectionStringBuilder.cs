/*
 * Turns connection options into a semicolon-separated ODBC connection string for a Databricks
 * driver, and masks secret values in such strings. Build checks and normalizes each input first,
 * then builds an ordered list of key/value pairs, picks the authentication attributes, encodes the
 * values and enforces a length cap. BuildPat is a shorthand that calls Build. Redact parses a
 * string with a brace-aware reader and swaps the values of keys that IsSensitiveKey recognizes.
 * The only shared state is the read-only key set.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Builds and redacts the flat ODBC connection string used by the Databricks
    /// integration. It contains no SQL, cell values, file paths, or query results.
    /// </summary>
    public static class DatabricksConnectionStringBuilder
    {
        public const string RedactedValue = "<redacted>";
        /// <summary>
        /// Build compares this to the final encoded string, so braces and doubled '}' characters
        /// added by EncodeValue count toward the limit.
        /// </summary>
        public const int MaxConnectionStringLength = 1024;

        /// <summary>
        /// Exact names matched without regard to case. IsSensitiveKey looks keys up here only after
        /// removing spaces and turning hyphens into underscores.
        /// </summary>
        private static readonly HashSet<string> SensitiveKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PWD", "PASSWORD", "AUTH_ACCESSTOKEN", "ACCESS_TOKEN", "ACCESSTOKEN", "TOKEN",
            "REFRESH_TOKEN", "OAUTH2REFRESHTOKEN", "CLIENT_SECRET", "CLIENTSECRET", "AUTH_CLIENT_SECRET"
        };

        /// <summary>
        /// Every field is validated before any pair is created, so a bad input throws before any
        /// output exists. Build throws ArgumentNullException for null options and ArgumentException
        /// for invalid or missing fields, an unknown auth mode, or an oversized result.
        /// </summary>
        public static string Build(DatabricksConnectionOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            string host = DatabricksEndpointValidator.NormalizeHost(options.Host);
            string path = DatabricksEndpointValidator.NormalizeHttpPath(options.HttpPath);
            string driver = NormalizeDriverName(options.Driver);
            // Upper-casing lets "pat", "Pat" and "PAT" all reach the same switch case.
            string authMode = RequireValue(options.AuthMode, nameof(options.AuthMode)).ToUpperInvariant();
            // Unlike the other fields, the secret is not trimmed, so any leading or trailing
            // spaces reach the driver unchanged.
            string secret = RequireSecret(options.Secret);

            // Order matters. Catalog is inserted by position, and the auth pairs are appended
            // after these.
            var attributes = new List<KeyValuePair<string, string>>
            {
                Pair("Driver", driver),
                Pair("Host", host),
                Pair("Port", "443"),
                Pair("HTTPPath", path),
                Pair("SSL", "1"),
                Pair("ThriftTransport", "2"),
                Pair("UseNativeQuery", "1"),
                Pair("EnableNativeParameterizedQuery", "1")
            };
            // A blank or whitespace-only catalog is left out rather than rejected.
            if (!string.IsNullOrWhiteSpace(options.Catalog))
            {
                // Index 6 places Catalog between ThriftTransport and UseNativeQuery. Adding or
                // removing an earlier pair shifts where it lands.
                attributes.Insert(6, Pair("Catalog", RequireValue(options.Catalog, nameof(options.Catalog))));
            }


            switch (authMode)
            {
                case "PAT":
                    attributes.Add(Pair("AuthMech", "3"));
                    // If User is blank, the literal "token" is used. Otherwise the trimmed user
                    // name is used.
                    attributes.Add(Pair("UID", string.IsNullOrWhiteSpace(options.User) ? "token" : RequireValue(options.User, nameof(options.User))));
                    attributes.Add(Pair("PWD", secret));
                    break;
                // All five modes produce the same four attributes, with the secret in PWD.
                case "DATABRICKSOAUTH":
                case "OAUTH":
                case "MFA":
                case "ENTRA":
                case "ENTRAMFA":
                    attributes.Add(Pair("AuthMech", "11"));
                    attributes.Add(Pair("Auth_Flow", "2"));
                    attributes.Add(Pair("PWD", secret));
                    attributes.Add(Pair("EnableTokenCache", "1"));
                    break;
                default:
                    throw new ArgumentException("Unsupported Databricks authentication mode.", nameof(options));
            }

            // For example, a 1,000-character result passes. If a long secret makes it 1,030
            // characters, this throws, even though the message only names host, path and catalog.
            string connectionString = BuildAttributes(attributes);
            if (connectionString.Length > MaxConnectionStringLength)
            {
                throw new ArgumentException(
                    "The Databricks connection string is " + connectionString.Length +
                    " characters, which exceeds the " + MaxConnectionStringLength +
                    "-character ODBC limit. Shorten the workspace host, HTTP path, or catalog name.",
                    nameof(options));
            }

            return connectionString;
        }

        /// <summary>
        /// Sets User to "token" explicitly, which matches the default Build would apply anyway.
        /// </summary>
        public static string BuildPat(string host, string httpPath, string catalog, string pat, string driver)
        {
            return Build(new DatabricksConnectionOptions
            {
                Host = host,
                HttpPath = httpPath,
                Catalog = catalog,
                AuthMode = "PAT",
                User = "token",
                Secret = pat,
                Driver = driver
            });
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Input that cannot be parsed yields a fixed
        /// placeholder, so none of its text is echoed back. Values are written exactly as parsed:
        /// braced values keep their braces and are not re-encoded, and blank segments between pairs
        /// are dropped. For example, "Driver={X}; ;PWD=abc" becomes
        /// "Driver={X};PWD=&lt;redacted&gt;".
        /// </summary>
        public static string Redact(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }

            List<KeyValuePair<string, string>> attributes;
            if (!TryReadRawAttributes(connectionString, out attributes))
            {
                return "<invalid connection string; values redacted>";
            }

            var redacted = new StringBuilder(connectionString.Length);
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                if (redacted.Length > 0)
                {
                    redacted.Append(';');
                }

                // Preserve the attribute names and non-sensitive values while replacing
                // sensitive values with an explicit marker.
                redacted.Append(attribute.Key);
                redacted.Append('=');
                redacted.Append(IsSensitiveKey(attribute.Key) ? RedactedValue : attribute.Value);
            }

            return redacted.ToString();
        }

        /// <summary>
        /// First tries an exact lookup after normalizing the key, then falls back to suffix checks
        /// with underscores removed. For example, "Client-Secret" becomes "Client_Secret" and
        /// matches the set. "Auth Password" becomes "AuthPassword" and matches the PASSWORD suffix.
        /// "MyToken" matches neither check, because TOKEN is only an exact name and not a suffix
        /// rule.
        /// </summary>
        public static bool IsSensitiveKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string normalized = key.Trim().Replace(" ", string.Empty).Replace("-", "_");
            if (SensitiveKeys.Contains(normalized))
            {
                return true;
            }

            string compact = normalized.Replace("_", string.Empty);
            return compact.EndsWith("PASSWORD", StringComparison.OrdinalIgnoreCase) ||
                   compact.EndsWith("SECRET", StringComparison.OrdinalIgnoreCase) ||
                   compact.EndsWith("ACCESSTOKEN", StringComparison.OrdinalIgnoreCase) ||
                   compact.EndsWith("REFRESHTOKEN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Driver value is always braced, whatever it contains. Other values are braced only
        /// when EncodeValue requires it.
        /// </summary>
        private static string BuildAttributes(IEnumerable<KeyValuePair<string, string>> attributes)
        {
            var builder = new StringBuilder();
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }

                builder.Append(attribute.Key);
                builder.Append('=');
                builder.Append(EncodeValue(attribute.Value, string.Equals(attribute.Key, "Driver", StringComparison.OrdinalIgnoreCase)));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Braces a value if it is forced to, contains ';', starts with '{', or starts or ends with
        /// whitespace. Inside braces every '}' is doubled. For example, "a;b}" becomes "{a;b}}}".
        /// Null is encoded as an empty, unbraced value.
        /// </summary>
        private static string EncodeValue(string value, bool alwaysBrace)
        {
            value = value ?? string.Empty;
            bool mustBrace = alwaysBrace || value.IndexOf(';') >= 0 ||
                             (value.Length > 0 && value[0] == '{') ||
                             (value.Length > 0 && char.IsWhiteSpace(value[0])) ||
                             (value.Length > 0 && char.IsWhiteSpace(value[value.Length - 1]));
            if (!mustBrace)
            {
                return value;
            }

            return "{" + value.Replace("}", "}}") + "}";
        }

        /// <summary>
        /// Strips one outer brace pair and undoes '}}' escaping before checking the name with the
        /// detector. Any accepted name other than "Databricks ODBC Driver", compared without regard
        /// to case, is emitted as "Simba Spark ODBC Driver".
        /// </summary>
        private static string NormalizeDriverName(string value)
        {
            string normalized = RequireValue(value, "Driver");
            if (normalized.Length >= 2 && normalized[0] == '{' && normalized[normalized.Length - 1] == '}')
            {
                normalized = normalized.Substring(1, normalized.Length - 2).Replace("}}", "}");
            }

            if (!DatabricksOdbcDriverDetector.IsDatabricksDriverName(normalized))
            {
                throw new ArgumentException("Select a registered Databricks ODBC driver.", nameof(value));
            }

            return string.Equals(normalized, "Databricks ODBC Driver", StringComparison.OrdinalIgnoreCase)
                ? "Databricks ODBC Driver"
                : "Simba Spark ODBC Driver";
        }

        /// <summary>
        /// Returns the trimmed value. It rejects null, blank, or any control character remaining
        /// after the trim.
        /// </summary>
        private static string RequireValue(string value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(fieldName + " is required.", nameof(value));
            }

            string normalized = value.Trim();
            for (int index = 0; index < normalized.Length; index++)
            {
                if (char.IsControl(normalized[index]))
                {
                    throw new ArgumentException(fieldName + " contains invalid characters.", nameof(value));
                }
            }
            return normalized;
        }

        /// <summary>
        /// Rejects blank secrets and any control character, including tabs and newlines anywhere in
        /// the value. Otherwise it returns the value exactly as given.
        /// </summary>
        private static string RequireSecret(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Secret is required.", nameof(value));
            }

            // Preserve caller-provided spacing only if the token itself is otherwise valid.
            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsControl(value[index]))
                {
                    throw new ArgumentException("Secret contains invalid characters.", nameof(value));
                }
            }

            return value;
        }

        private static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }

        /// <summary>
        /// A hand-written parser that keeps the raw value text, including braces. Keys run up to
        /// '='. A ';' or the end of the string before '=' fails, as does an empty key. A braced
        /// value ends at the first '}' that is not followed by another '}', and only whitespace may
        /// follow it before ';' or the end. For example, "A = {x;}}y} ; B=2" yields ("A",
        /// "{x;}}y}") and ("B", "2").
        /// </summary>
        private static bool TryReadRawAttributes(string connectionString, out List<KeyValuePair<string, string>> attributes)
        {
            attributes = new List<KeyValuePair<string, string>>();
            int index = 0;

            while (index < connectionString.Length)
            {
                // Skips empty segments and whitespace, so repeated or trailing semicolons are
                // tolerated.
                while (index < connectionString.Length && (connectionString[index] == ';' || char.IsWhiteSpace(connectionString[index])))
                {
                    index++;
                }
                if (index >= connectionString.Length)
                {
                    break;
                }

                int keyStart = index;
                while (index < connectionString.Length && connectionString[index] != '=' && connectionString[index] != ';')
                {
                    index++;
                }
                if (index >= connectionString.Length || connectionString[index] != '=')
                {
                    return false;
                }
                string key = connectionString.Substring(keyStart, index - keyStart).Trim();
                if (key.Length == 0)
                {
                    return false;
                }

                index++; // Skip '='
                int valueStart = index;
                while (valueStart < connectionString.Length && char.IsWhiteSpace(connectionString[valueStart]))
                {
                    valueStart++;
                }

                if (valueStart < connectionString.Length && connectionString[valueStart] == '{')
                {
                    index = valueStart + 1;
                    bool closed = false;
                    while (index < connectionString.Length)
                    {
                        if (connectionString[index] != '}')
                        {
                            index++;
                            continue;
                        }
                        // A '}}' pair is an escaped brace inside the value, so scanning continues
                        // past both characters.
                        if (index + 1 < connectionString.Length && connectionString[index + 1] == '}')
                        {
                            index += 2;
                            continue;
                        }
                        index++;
                        closed = true;
                        break;
                    }
                    if (!closed)
                    {
                        return false;
                    }
                    while (index < connectionString.Length && char.IsWhiteSpace(connectionString[index]))
                    {
                        index++;
                    }
                    if (index < connectionString.Length && connectionString[index] != ';')
                    {
                        return false;
                    }
                }
                else
                {
                    index = valueStart;
                    while (index < connectionString.Length && connectionString[index] != ';')
                    {
                        index++;
                    }
                }

                // The substring starts at valueStart, so a braced value keeps both braces.
                // Trailing whitespace is trimmed.
                string value = connectionString.Substring(valueStart, index - valueStart).TrimEnd();
                attributes.Add(Pair(key, value));
                if (index < connectionString.Length && connectionString[index] == ';')
                {
                    index++;
                }
            }

            // A string made only of semicolons and whitespace counts as unparseable, so Redact
            // returns its placeholder for it.
            return attributes.Count > 0;
        }
    }
}
