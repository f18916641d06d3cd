using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ElroRia.Models;
using ElroRia.Services.Postgres;

namespace ElroRia.Services
{
    // Persists the ten most recently used connections at
    // %APPDATA%\ElroRia\recent-connections.json, independent of
    // whichever workbook is open.
    public class ConnectionMruStore
    {
        /// <summary>
        /// Load and Upsert both cut the list to this many entries, so a store holding more is
        /// trimmed on its next save.
        /// </summary>
        public const int MaxEntries = 10;

        private readonly string _storePath;

        public ConnectionMruStore()
            : this(null)
        {
        }

        // Test seam: an explicit store path. Null resolves to the well-known
        // %APPDATA%\ElroRia\recent-connections.json location.
        public ConnectionMruStore(string storePath)
        {
            _storePath = storePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ElroRia",
                "recent-connections.json");
        }

        // Reads the stored catalogue, scrubbing any credentials left in server
        // values. A missing or corrupt file degrades to an empty list - the
        // dropdown should never block anything.
        public IReadOnlyList<ConnectionMruEntry> Load()
        {
            try
            {
                // A store that was never written is the normal first-run case, not an error.
                if (!File.Exists(_storePath))
                {
                    return new List<ConnectionMruEntry>();
                }

                var document = JsonConvert.DeserializeObject<StoreDocument>(File.ReadAllText(_storePath));
                if (document == null || document.Entries == null)
                {
                    return new List<ConnectionMruEntry>();
                }

                // Null rows and rows without a server are dropped before scrubbing, so
                // ScrubServerCredentials never sees a null entry.
                var entries = document.Entries.Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Server)).ToList();
                var cleaned = false;
                foreach (var entry in entries)
                {
                    // Every entry is scrubbed even after one has changed; the flag only decides
                    // whether the file is rewritten.
                    cleaned |= ScrubServerCredentials(entry);
                }

                if (cleaned)
                {
                    // A scrub can clear a server it cannot parse, so those rows are dropped again
                    // before saving.
                    entries = entries.Where(entry => !string.IsNullOrWhiteSpace(entry.Server)).ToList();
                    // The scrubbed list is written back at once, so credentials found in the file
                    // do not stay on disk past this load.
                    Save(entries.Take(MaxEntries).ToList());
                }

                return entries.Select(NormalizeEntry).Take(MaxEntries).ToList();
            }
            catch (JsonException)
            {
                // The catalogue holds convenience data only, never workbook
                // data, so quarantining a corrupt file is safe and unblocks the
                // next load.
                MoveCorruptStoreAside();
                return new List<ConnectionMruEntry>();
            }
            catch
            {
                return new List<ConnectionMruEntry>();
            }
        }

        // Moves an unparseable catalogue aside under a timestamped name so the
        // next load starts clean.
        private void MoveCorruptStoreAside()
        {
            try
            {
                // GetDirectoryName can return null for a root or bare path, and Path.Combine
                // rejects a null part.
                var directory = Path.GetDirectoryName(_storePath) ?? string.Empty;
                var stem = Path.GetFileNameWithoutExtension(_storePath);
                // Second resolution keeps repeated quarantines apart, for example
                // recent-connections.corrupt-20240101093000.json; a second move within the same
                // second fails and is swallowed below.
                var backup = Path.Combine(directory, stem + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json");
                File.Move(_storePath, backup);
            }
            catch (Exception)
            {
                // Best effort: a store that cannot be moved stays in place.
            }
        }

        public ConnectionMruEntry FindForLogin(string serverType, string server, string authMode, string username)
        {
            // Both sides go through NormalizeServerType and KeyPart, so aliases, case and padding
            // all compare equal.
            var normalizedType = KeyPart(NormalizeServerType(serverType));
            return Load().FirstOrDefault(entry =>
                KeyPart(NormalizeServerType(entry.ServerType)) == normalizedType &&
                KeyPart(entry.Server) == KeyPart(server) &&
                KeyPart(entry.AuthMode) == KeyPart(authMode) &&
                KeyPart(entry.Username) == KeyPart(username));
        }

        public ConnectionMruEntry GetMostRecent()
        {
            // Entries are stored newest first because Upsert inserts at index 0, so the first row
            // is the most recent.
            return Load().FirstOrDefault();
        }

        public ConnectionMruEntry GetMostRecentForServerType(string serverType)
        {
            var normalized = NormalizeServerType(serverType);
            // Unlike the other finders this compares the raw normalized type without KeyPart,
            // which relies on NormalizeEntry having normalized every loaded entry.
            return Load().FirstOrDefault(entry => string.Equals(entry.ServerType, normalized, StringComparison.OrdinalIgnoreCase));
        }

        public ConnectionMruEntry FindForServer(string server)
        {
            return Load().FirstOrDefault(entry => KeyPart(entry.Server) == KeyPart(server));
        }

        // Kept for callers that select on the server/database pair alone.
        public ConnectionMruEntry Find(string server, string database)
        {
            return Load().FirstOrDefault(entry => KeyPart(entry.Server) == KeyPart(server) &&
                   KeyPart(entry.Database) == KeyPart(database));
        }

        // The identity is server + database + server type + HTTP path + auth
        // mode + user, so a changed user or auth mode is a new row, while an
        // older entry with the same identity is replaced by the new one at the
        // top of the list.
        public void Upsert(ConnectionMruEntry entry, string plainPassword, bool rememberPassword)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Server))
            {
                return;
            }

            // The type is normalized before scrubbing because the scrub only acts when the type
            // resolves to "PostgreSql".
            entry.ServerType = NormalizeServerType(entry.ServerType);
            ScrubServerCredentials(entry);
            // The scrub may have cleared a server it could not parse, and such an entry is not
            // stored.
            if (string.IsNullOrWhiteSpace(entry.Server))
            {
                return;
            }

            entry.Server = entry.Server.Trim();
            entry.Database = (entry.Database ?? string.Empty).Trim();
            entry.HttpPath = (entry.HttpPath ?? string.Empty).Trim();
            entry.Username = (entry.Username ?? string.Empty).Trim();
            entry.LastUsedUtc = DateTime.UtcNow;
            // Without rememberPassword, or with an empty password, any protected password on the
            // entry is cleared. If protection throws, ProtectPassword returns null, so the row is
            // saved without a password.
            entry.ProtectedPassword = rememberPassword && !string.IsNullOrEmpty(plainPassword)
                ? ProtectPassword(plainPassword)
                : null;

            // An older row with the same identity is dropped here and the new one is placed first,
            // so a reused connection moves to the top rather than appearing twice.
            var entries = Load().Where(existing => DedupeKey(existing) != DedupeKey(entry)).ToList();
            entries.Insert(0, entry);
            // With 10 entries already stored and a new identity, the 11th, oldest row falls off.
            Save(entries.Take(MaxEntries).ToList());
        }

        public string TryUnprotectPassword(ConnectionMruEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.ProtectedPassword))
            {
                return null;
            }

            // A bad Base64 value, or data protected under another Windows user or machine, returns
            // null rather than throwing, so the caller simply asks for the password again.
            try
            {
                var protectedBytes = Convert.FromBase64String(entry.ProtectedPassword);
                var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedBytes,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return null;
            }
        }

        private static string ProtectPassword(string plainPassword)
        {
            try
            {
                var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainPassword);
                // CurrentUser scope ties the ciphertext to this Windows account, so a copied store
                // file cannot be opened by another user.
                var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    plainBytes,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Writes to a temp file then swaps it in, so a crash mid-write cannot
        // leave a truncated catalogue behind.
        private void Save(List<ConnectionMruEntry> entries)
        {
            try
            {
                // The %APPDATA%\ElroRia folder may not exist on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(_storePath));
                var document = new StoreDocument { Version = 1, Entries = entries };
                var contents = JsonConvert.SerializeObject(document, Formatting.Indented);
                var tempPath = _storePath + ".tmp";
                File.WriteAllText(tempPath, contents);
                if (File.Exists(_storePath))
                {
                    // File.Replace needs the target to exist, hence the Move branch for a first
                    // save.
                    File.Replace(tempPath, _storePath, null);
                }
                else
                {
                    File.Move(tempPath, _storePath);
                }
            }
            catch (Exception)
            {
                // The catalogue is a convenience record; failing to save it must
                // not interrupt a successful connection.
            }
        }

        private static string DedupeKey(ConnectionMruEntry entry)
        {
            // KeyPart removes case and whitespace differences, so "db1 " and "DB1" are one
            // identity.
            return string.Join("|",
                KeyPart(entry.Server),
                KeyPart(entry.Database),
                KeyPart(NormalizeServerType(entry.ServerType)),
                KeyPart(entry.HttpPath),
                KeyPart(entry.AuthMode),
                KeyPart(entry.Username));
        }

        // Credentials never belong in a catalogue row. A DSN pasted into the
        // server entry is split into the server/user/database trio the login
        // form understands, and the entry's server is cleared when it cannot
        // be parsed.
        //
        // Only PostgreSQL entries are checked, and only when the value holds
        // an "@" (a userinfo separator) or a "://" URL.
        private static bool ScrubServerCredentials(ConnectionMruEntry entry)
        {
            var raw = entry.Server ?? string.Empty;
            // Values without "@" or "://" cannot carry userinfo, so they are left as typed.
            if (!string.Equals(NormalizeServerType(entry.ServerType), "PostgreSql", StringComparison.OrdinalIgnoreCase) ||
                (raw.IndexOf('@') < 0 && raw.IndexOf("://", StringComparison.Ordinal) < 0))
            {
                return false;
            }

            PostgresServerAddress address;
            if (!PostgresSqlDialect.TryParseServer(raw, out address))
            {
                entry.Server = null;
                return true;
            }

            entry.Server = address.Server;
            // Values the user entered in the form win over those parsed from the address.
            if (address.User != null && string.IsNullOrWhiteSpace(entry.Username))
            {
                entry.Username = address.User;
            }

            if (address.Database != null && string.IsNullOrWhiteSpace(entry.Database))
            {
                entry.Database = address.Database;
            }

            return true;
        }

        private static ConnectionMruEntry NormalizeEntry(ConnectionMruEntry entry)
        {
            entry.ServerType = NormalizeServerType(entry.ServerType);
            entry.HttpPath = (entry.HttpPath ?? string.Empty).Trim();
            return entry;
        }

        private static string NormalizeServerType(string serverType)
        {
            return ServerTypes.Normalize(serverType);
        }

        private static string KeyPart(string value)
        {
            // Null, empty and whitespace all map to "", so a missing field matches an empty one.
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        private class StoreDocument
        {
            [JsonProperty("version")]
            public int Version { get; set; }

            [JsonProperty("entries")]
            public List<ConnectionMruEntry> Entries { get; set; }
        }
    }
}
