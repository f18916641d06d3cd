/*
 * Builds PostgreSQL text fragments such as quoted identifiers and literals, escaped LIKE patterns,
 * display expressions, LIMIT clauses and date literals, and masks secrets in messages. Server
 * strings go from TryParseHostAndPort to TryParseServer, which drops any scheme, passes path and
 * query to ParseUriPathAndQuery, strips user info up to the last '@', and leaves host and port to
 * TryParseHostPort. FormatServer goes the other way and backs PostgresServerAddress.Server. Every
 * member is static and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ElroRia.Services.Postgres
{
    // Emits PostgreSQL syntax, with identifiers double-quoted.
    public static class PostgresSqlDialect
    {
        // " ESCAPE '\'" for a LIKE predicate whose pattern went through EscapeLikePattern.
        public const string LikeEscapeClause = " ESCAPE '\\'";
        public const string RedactedValue = "***";
        public const int DefaultPort = 5432;

        public static string QuoteIdentifier(string identifier)
        {
            // Embedded double quotes are doubled, so my"col becomes "my""col"; null, empty or
            // whitespace names throw.
            if (string.IsNullOrWhiteSpace(identifier)) throw new ArgumentException("A SQL identifier is required.", "identifier");
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        public static string QuoteQualified(params string[] identifiers)
        {
            if (identifiers == null || identifiers.Length == 0) throw new ArgumentException("At least one SQL identifier is required.", "identifiers");
            // Each part is quoted separately, so ("a.b", "t") gives "a.b"."t"; a blank part
            // throws.
            return string.Join(".", identifiers.Select(QuoteIdentifier));
        }

        public static string QuoteQualifiedTable(string schema, string table)
        {
            return QuoteQualified(schema, table);
        }

        public static string QuoteStringLiteral(string value)
        {
            // Null becomes the bare NULL keyword, not a quoted string; otherwise single quotes are
            // doubled, so O'Brien becomes 'O''Brien'.
            if (value == null) return "NULL";
            return "'" + value.Replace("'", "''") + "'";
        }

        public static string EscapeLikePattern(string value)
        {
            if (value == null) return null;
            // Backslashes are doubled first, or the ones just added before % and _ would be
            // doubled again: 5%_a\b becomes 5\%\_a\\b. Null passes through.
            return value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        public static string BuildDisplayExpression(string firstColumn, string secondColumn, string separator)
        {
            string first = "coalesce(" + QuoteIdentifier(firstColumn) + "::text, '')";
            // A blank first column throws either way; with no second column the first is just cast
            // to text, so NULL stays NULL.
            if (string.IsNullOrWhiteSpace(secondColumn)) return QuoteIdentifier(firstColumn) + "::text";
            // Both parts are coalesced because || gives NULL if any operand is NULL: ("first",
            // "last", " ") yields (coalesce("first"::text, '') || ' ' || coalesce("last"::text,
            // '')). A null separator is left out.
            var parts = new List<string> { first };
            if (separator != null) parts.Add(QuoteStringLiteral(separator));
            parts.Add("coalesce(" + QuoteIdentifier(secondColumn) + "::text, '')");
            return "(" + string.Join(" || ", parts) + ")";
        }

        public static string LimitClause(int limit)
        {
            // Zero or negative throws; the leading space lets callers append the clause directly.
            if (limit <= 0) throw new ArgumentOutOfRangeException("limit");
            return " LIMIT " + limit.ToString(CultureInfo.InvariantCulture);
        }

        public static string DateLiteral(string isoText, bool pureDate)
        {
            // pureDate picks a DATE or TIMESTAMP typed literal; the text itself is not checked
            // here.
            return (pureDate ? "DATE " : "TIMESTAMP ") + QuoteStringLiteral(isoText);
        }

        public static string Redact(string message, string secret)
        {
            if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(secret)) return message;
            return message.Replace(secret, RedactedValue);
        }

        // Accepts postgresql://user:pw@host:5433/db URIs, host:port, host,port and bare hosts,
        // with bracketed IPv6 literals. Only the host and port are returned.
        public static bool TryParseHostAndPort(string server, out string host, out int port)
        {
            PostgresServerAddress address;
            if (!TryParseServer(server, out address))
            {
                host = null;
                port = PostgresSqlDialect.DefaultPort;
                return false;
            }

            host = address.Host;
            port = address.Port;
            return true;
        }

        // Full server decomposition: host and port, plus the user and database carried in a URI
        // and whether a password was present in it.
        public static bool TryParseServer(string server, out PostgresServerAddress address)
        {
            address = null;
            string rest = (server ?? string.Empty).Trim();
            if (rest.Length == 0) return false;

            string user = null;
            string database = null;
            bool hadPassword = false;

            int schemeIndex = rest.IndexOf("://", StringComparison.Ordinal);
            // Any text before "://" is dropped without checking the scheme; the first '/', '?' or
            // '#' after it starts the path and query. Without a scheme nothing is split off here.
            if (schemeIndex >= 0)
            {
                rest = rest.Substring(schemeIndex + 3);
                int pathIndex = rest.IndexOfAny(new[] { '/', '?', '#' });
                if (pathIndex >= 0)
                {
                    ParseUriPathAndQuery(rest.Substring(pathIndex), out user, out database, out hadPassword);
                    rest = rest.Substring(0, pathIndex);
                }
            }

            // The last '@' ends the user info, so an unescaped '@' in a password still leaves the
            // host after it: u:p@h:5433 gives user u, a password flag and rest h:5433.
            int atIndex = rest.LastIndexOf('@');
            if (atIndex >= 0)
            {
                string userInfo = rest.Substring(0, atIndex);
                rest = rest.Substring(atIndex + 1);
                int userInfoColon = userInfo.IndexOf(':');
                if (userInfoColon >= 0)
                {
                    // u:@h counts as no password; the flag is only ever set, so a password= query
                    // value still counts.
                    if (userInfoColon < userInfo.Length - 1) hadPassword = true;
                    userInfo = userInfo.Substring(0, userInfoColon);
                }

                string parsedUser = UnescapeUriPart(userInfo);
                if (parsedUser.Length > 0) user = parsedUser;
            }

            string host;
            int port;
            if (!TryParseHostPort(rest.Trim(), out host, out port))
            {
                return false;
            }

            address = new PostgresServerAddress
            {
                Host = host,
                Port = port,
                User = user,
                Database = database,
                HadPassword = hadPassword
            };
            return true;
        }

        // Brackets IPv6 literals so the port separator stays unambiguous.
        public static string FormatServer(string host, int port)
        {
            IPAddress literal;
            string formattedHost = IPAddress.TryParse(host, out literal) && literal.AddressFamily == AddressFamily.InterNetworkV6
                ? "[" + host + "]"
                : host;
            // Hostnames and IPv4 stay bare: ("::1", 5433) gives [::1]:5433, while ("db", 5432)
            // gives just db.
            return port == PostgresSqlDialect.DefaultPort ? formattedHost : formattedHost + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Receives text starting at '/', '?' or '#'. The fragment is dropped, the path without
        /// slashes is the database, and query pairs split on '&amp;'; keys and values are
        /// percent-decoded, so /my%20db gives "my db".
        /// </summary>
        private static void ParseUriPathAndQuery(string rest, out string user, out string database, out bool hadPassword)
        {
            user = null;
            database = null;
            hadPassword = false;

            int fragment = rest.IndexOf('#');
            if (fragment >= 0) rest = rest.Substring(0, fragment);
            int queryStart = rest.IndexOf('?');
            string path = queryStart >= 0 ? rest.Substring(0, queryStart) : rest;
            string query = queryStart >= 0 ? rest.Substring(queryStart + 1) : string.Empty;

            string pathDatabase = UnescapeUriPart(path.Trim('/'));
            if (pathDatabase.Length > 0) database = pathDatabase;

            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = UnescapeUriPart(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? string.Empty : UnescapeUriPart(pair.Substring(equals + 1));
                if (string.Equals(key, "password", StringComparison.OrdinalIgnoreCase))
                {
                    // Only presence is recorded and the value is discarded; |= keeps a later empty
                    // password= from clearing it.
                    hadPassword |= value.Length > 0;
                }
                else if (string.Equals(key, "user", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                {
                    user = value;
                }
                else if (string.Equals(key, "dbname", StringComparison.OrdinalIgnoreCase) && value.Length > 0 && database == null)
                {
                    // dbname applies only when the path named no database and no earlier dbname
                    // did, so the path wins, then the first dbname.
                    database = value;
                }
            }
        }

        private static string UnescapeUriPart(string value)
        {
            try
            {
                return Uri.UnescapeDataString(value ?? string.Empty).Trim();
            }
            catch (UriFormatException)
            {
                return (value ?? string.Empty).Trim();
            }
        }

        private static bool TryParseHostPort(string value, out string host, out int port)
        {
            host = value;
            port = PostgresSqlDialect.DefaultPort;
            if (host.Length == 0) return false;

            if (host.StartsWith("[", StringComparison.Ordinal))
            {
                // Only empty text or ':' or ',' plus a port 1 to 65535 may follow ']':
                // "[::1]:5433" gives ::1 and 5433, while "[::1]x" and "[]" fail.
                int close = host.IndexOf(']');
                if (close < 0) return false;
                string remainder = host.Substring(close + 1).Trim();
                host = host.Substring(1, close - 1);
                if (host.Length == 0 || host.IndexOfAny(new[] { ' ', ';', '=', '\'', '"', '?', '#' }) >= 0) return false;
                if (remainder.Length == 0) return true;
                if (remainder[0] != ':' && remainder[0] != ',') return false;
                int bracketedPort;
                if (!int.TryParse(remainder.Substring(1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out bracketedPort) || bracketedPort <= 0 || bracketedPort > 65535)
                {
                    return false;
                }
                port = bracketedPort;
                return true;
            }

            // Unbracketed, the separator is the last ':' or ',', and one at index 0 does not
            // count. db:5433 and db,5433 give db and 5433; fe80::1 stays whole, and fe80::1,5433
            // splits at the comma.
            int separator = host.LastIndexOfAny(new[] { ':', ',' });
            if (separator > 0 && host.IndexOf(':') == separator)
            {
                // A single colon is host:port; several unbracketed colons are an IPv6 literal.
                int parsed;
                if (int.TryParse(host.Substring(separator + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0 && parsed <= 65535)
                {
                    port = parsed;
                    host = host.Substring(0, separator).Trim();
                }
                else
                {
                    return false;
                }
            }
            else if (separator > 0 && host[separator] == ',')
            {
                int parsed;
                if (!int.TryParse(host.Substring(separator + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) || parsed <= 0 || parsed > 65535)
                {
                    return false;
                }
                port = parsed;
                host = host.Substring(0, separator).Trim();
            }

            // The final host must be non-empty and free of spaces, ';', '=', quotes, '?' and '#'.
            return host.Length > 0 && host.IndexOfAny(new[] { ' ', ';', '=', '\'', '"', '?', '#' }) < 0;
        }
    }
}
