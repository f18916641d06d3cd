// Stands in for the vendor's setup API, for running the add-in off Windows: the state it keeps, in memory and as JSON files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ElroRia.Backend
{
    public sealed class ConfigRecord
    {
        public string DatabaseServer { get; set; }
        public string DatabaseName { get; set; }
        public string Company { get; set; }
        public string ConfigJson { get; set; }
        public string LastModifiedBy { get; set; }
        public string LastModifiedDate { get; set; }
    }

    public sealed class ConnectionLogEntry
    {
        public string Username { get; set; }
        public string DatabaseServer { get; set; }
        public string DatabaseName { get; set; }
        public string Company { get; set; }
        public string PrivateEmail { get; set; }
        public string DatabaseType { get; set; }
        public string EngineEdition { get; set; }
        public string AuthMethod { get; set; }
        public string AppVersion { get; set; }
        public string Timestamp { get; set; }
    }

    public sealed class MemberRecord
    {
        public string PluginIdentity { get; set; }
        public string Role { get; set; }
        public string CreatedDate { get; set; }
        public string LastModifiedDate { get; set; }
        public string LastModifiedBy { get; set; }
    }

    public sealed class HistoryRecord
    {
        public string RowKey { get; set; }
        public string ActionType { get; set; }
        public string ActorIdentity { get; set; }
        public string TargetIdentity { get; set; }
        public string Role { get; set; }
        public string Details { get; set; }
        public string Timestamp { get; set; }
    }

    /// <summary>Members and access history of one database (server + database name).</summary>
    public sealed class AccessRecord
    {
        public string DatabaseServer { get; set; }
        public string DatabaseName { get; set; }
        public List<MemberRecord> Members { get; set; } = new List<MemberRecord>();
        public List<HistoryRecord> History { get; set; } = new List<HistoryRecord>();
    }

    public sealed class ContactRecord
    {
        public string Name { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public string Reason { get; set; }
        public string Message { get; set; }
        public string WindowsUser { get; set; }
        public string ReceivedAt { get; set; }
    }

    /// <summary>
    /// All state of the server. Every public member takes the lock; each change is written to its
    /// JSON file in the data directory before the call returns.
    /// </summary>
    internal sealed class BackendStore
    {
        private const string ConfigsFile = "configs.json";
        private const string ConnectionsFile = "connections.json";
        private const string AccessFile = "access.json";
        private const string ContactsFile = "contacts.json";

        private static readonly JsonSerializerSettings FileSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.Indented
        };

        private readonly object _gate = new object();
        private readonly string _dataDir;
        private readonly List<ConfigRecord> _configs;
        private readonly List<ConnectionLogEntry> _connections;
        private readonly List<AccessRecord> _access;
        private readonly List<ContactRecord> _contacts;

        public BackendStore(string dataDir)
        {
            if (string.IsNullOrWhiteSpace(dataDir))
            {
                throw new ArgumentException("A data directory is required.", nameof(dataDir));
            }

            _dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(_dataDir);
            _configs = Load<ConfigRecord>(ConfigsFile);
            _connections = Load<ConnectionLogEntry>(ConnectionsFile);
            _access = Load<AccessRecord>(AccessFile);
            _contacts = Load<ContactRecord>(ContactsFile);
        }

        public object Gate => _gate;

        public static string Now() => DateTime.UtcNow.ToString("o");

        public static bool SameKey(string a, string b) =>
            string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        // ---- configuration -------------------------------------------------------------------

        public ConfigRecord FindConfig(string server, string database, string company)
        {
            lock (_gate)
            {
                return _configs.FirstOrDefault(c =>
                    SameKey(c.DatabaseServer, server) && SameKey(c.DatabaseName, database) && SameKey(c.Company, company));
            }
        }

        public ConfigRecord SaveConfig(string server, string database, string company, string configJson, string username)
        {
            lock (_gate)
            {
                var record = FindConfig(server, database, company);
                if (record == null)
                {
                    record = new ConfigRecord
                    {
                        DatabaseServer = server.Trim(),
                        DatabaseName = (database ?? string.Empty).Trim(),
                        Company = (company ?? string.Empty).Trim()
                    };
                    _configs.Add(record);
                }

                record.ConfigJson = configJson;
                record.LastModifiedBy = username;
                record.LastModifiedDate = Now();
                Save(ConfigsFile, _configs);
                return record;
            }
        }

        // ---- connection log ------------------------------------------------------------------

        public void LogConnection(ConnectionLogEntry entry)
        {
            lock (_gate)
            {
                entry.Timestamp = Now();
                _connections.Add(entry);
                Save(ConnectionsFile, _connections);
            }
        }

        /// <summary>The user's distinct databases, newest connection first.</summary>
        public List<ConnectionLogEntry> RecentConnections(string username, string company, int limit)
        {
            lock (_gate)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var result = new List<ConnectionLogEntry>();
                for (var i = _connections.Count - 1; i >= 0 && result.Count < limit; i--)
                {
                    var entry = _connections[i];
                    if (!SameKey(entry.Username, username) ||
                        (!string.IsNullOrWhiteSpace(company) && !SameKey(entry.Company, company)) ||
                        string.IsNullOrWhiteSpace(entry.DatabaseServer))
                    {
                        continue;
                    }

                    var key = entry.DatabaseServer.Trim() + "\n" + (entry.DatabaseName ?? string.Empty).Trim();
                    if (seen.Add(key))
                    {
                        result.Add(entry);
                    }
                }

                return result;
            }
        }

        // ---- access --------------------------------------------------------------------------

        /// <summary>The access record of a database, or null when nothing was ever recorded.</summary>
        public AccessRecord FindAccess(string server, string database)
        {
            lock (_gate)
            {
                return _access.FirstOrDefault(a => SameKey(a.DatabaseServer, server) && SameKey(a.DatabaseName, database));
            }
        }

        public AccessRecord GetOrAddAccess(string server, string database)
        {
            lock (_gate)
            {
                var record = FindAccess(server, database);
                if (record == null)
                {
                    record = new AccessRecord { DatabaseServer = server.Trim(), DatabaseName = (database ?? string.Empty).Trim() };
                    _access.Add(record);
                }

                return record;
            }
        }

        public void SaveAccess()
        {
            lock (_gate)
            {
                Save(AccessFile, _access);
            }
        }

        // ---- contact -------------------------------------------------------------------------

        public void AddContact(ContactRecord contact)
        {
            lock (_gate)
            {
                contact.ReceivedAt = Now();
                _contacts.Add(contact);
                Save(ContactsFile, _contacts);
            }
        }

        public List<ContactRecord> Contacts()
        {
            lock (_gate)
            {
                return _contacts.ToList();
            }
        }

        // ---- files ---------------------------------------------------------------------------

        private List<T> Load<T>(string fileName)
        {
            var path = Path.Combine(_dataDir, fileName);
            if (!File.Exists(path))
            {
                return new List<T>();
            }

            try
            {
                return JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path), FileSettings) ?? new List<T>();
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Could not read " + path + ": " + ex.Message, ex);
            }
        }

        private void Save<T>(string fileName, List<T> items)
        {
            var path = Path.Combine(_dataDir, fileName);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(items, FileSettings));
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
