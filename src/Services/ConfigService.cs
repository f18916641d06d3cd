/*
 * Keeps one server and database's shared configuration and its metadata in memory, filling it
 * through an injected load delegate and writing changes through an injected save delegate. Every
 * cached field is read and written under a single lock, while the remote load and save calls run
 * outside it. A load records either the new data or a failure message against the requested server
 * and database, and edits are saved only when the cache is loaded for exactly that pair with no
 * recorded failure. This prevents an empty or stale cache from overwriting the stored
 * configuration, so a load must succeed before SetTableConfigAsync or SetSettingsAsync can work.
 * Read methods return defaults when nothing is cached.
 */
using System;
using System.Threading.Tasks;
using ElroRia.Models;

namespace ElroRia.Services
{
    public class ConfigService
    {
        /// <summary>
        /// The live configuration object, which getters hand out directly and edits change in
        /// place.
        /// </summary>
        private MasterConfiguration _cache;
        /// <summary>
        /// Together with _cachedDatabase, this names the pair that _cache and _loadFailure belong
        /// to; a null value means no pair is recorded.
        /// </summary>
        private string _cachedServer;
        private string _cachedDatabase;
        private RemoteConfigService.DatabaseConfigMetadata _cachedMetadata;
        /// <summary>
        /// The message from the last failed load of the cached pair; while it is set, saves are
        /// refused even if _cache still holds older data.
        /// </summary>
        private string _loadFailure;
        private readonly object _lock = new object();
        private readonly LoadConfigSnapshot _loadSnapshot;
        private readonly SaveConfig _saveConfig;

        public ConfigService() : this(RemoteConfigService.GetDatabaseConfigSnapshotAsync, RemoteConfigService.SaveDatabaseConfigAsync)
        {
        }

        /// <summary>
        /// Lets code in this assembly supply its own load and save functions in place of the remote
        /// ones.
        /// </summary>
        internal ConfigService(LoadConfigSnapshot loadSnapshot, SaveConfig saveConfig)
        {
            if (loadSnapshot == null)
            {
                throw new ArgumentNullException("loadSnapshot");
            }

            if (saveConfig == null)
            {
                throw new ArgumentNullException("saveConfig");
            }

            _loadSnapshot = loadSnapshot;
            _saveConfig = saveConfig;
        }

        private static string GetCurrentPluginIdentity()
        {
            return PluginIdentityService.GetCurrentIdentity();
        }

        public async Task LoadAllFromAzureAsync(string serverName, string databaseName)
        {
            RemoteConfigService.DatabaseConfigSnapshot snapshot;
            try
            {
                // The remote call runs outside the lock so that readers are not blocked while it
                // waits.
                snapshot = await _loadSnapshot(serverName, databaseName);
                if (snapshot == null)
                {
                    throw new InvalidOperationException("Could not load the shared configuration from Azure.");
                }
            }
            catch (Exception ex)
            {
                // If a different pair was cached, its data is dropped and the failure is recorded
                // against the requested pair. For example, with A cached a failed load of B clears
                // the cache and records B, while a failed reload of A keeps A's data but blocks
                // saves.
                lock (_lock)
                {
                    if (!IsCachedDatabase(serverName, databaseName))
                    {
                        _cache = null;
                        _cachedMetadata = null;
                        _cachedServer = serverName;
                        _cachedDatabase = databaseName;
                    }

                    _loadFailure = ex.Message;
                }

                throw;
            }

            lock (_lock)
            {
                // A missing configuration becomes an empty one, and the metadata is cloned so that
                // changes to the snapshot object do not reach the cache.
                var config = snapshot.Configuration ?? new MasterConfiguration();
                _cache = config;
                _cachedServer = serverName;
                _cachedDatabase = databaseName;
                _cachedMetadata = CloneMetadata(snapshot.Metadata) ?? new RemoteConfigService.DatabaseConfigMetadata();
                // Clearing the failure is what allows saves again.
                _loadFailure = null;
            }
        }

        public async Task RefreshFromAzureAsync(string serverName, string databaseName)
        {
            // Unlike EnsureLoadedAsync, this always reloads, even when the cache is already valid.
            await LoadAllFromAzureAsync(serverName, databaseName);
        }

        public async Task EnsureLoadedAsync(string serverName, string databaseName)
        {
            bool hasEarlierLoad;
            lock (_lock)
            {
                // A clean cache for the same pair needs no remote call.
                if (IsLoadedFor(serverName, databaseName))
                {
                    return;
                }

                // This is true only when the same pair has cached data but its last load failed,
                // so a failed retry is swallowed and the old data stays readable while saves
                // remain blocked.
                hasEarlierLoad = _cache != null && IsCachedDatabase(serverName, databaseName);
            }

            try
            {
                await LoadAllFromAzureAsync(serverName, databaseName);
            }
            catch (Exception) when (hasEarlierLoad)
            {
                // Keep the last known configuration: the failed load did not touch it.
            }
        }

        /// <summary>
        /// The key is schema and table name, as in "dbo.Orders". A cached entry is returned as the
        /// live object; otherwise a new enabled default is returned without being added to the
        /// cache.
        /// </summary>
        public TableConfiguration GetTableConfig(string serverName, string databaseName, string schema, string tableName)
        {
            var key = MakeKey(schema, tableName);
            lock (_lock)
            {
                if (_cache != null && _cache.Tables.TryGetValue(key, out var config))
                {
                    return config;
                }
            }
            return new TableConfiguration
            {
                Schema = schema,
                TableName = tableName,
                DisplayName = tableName,
                Enabled = true
            };
        }

        public bool HasTableConfig(string serverName, string databaseName, string schema, string tableName)
        {
            var key = MakeKey(schema, tableName);
            lock (_lock)
            {
                return _cache != null && _cache.Tables.ContainsKey(key);
            }
        }

        /// <summary>
        /// Returns a fresh object that copies only UsersSeeOnlyEnabledTables, which is false when
        /// nothing is cached.
        /// </summary>
        public ConfigurationSettings GetSettings()
        {
            lock (_lock)
            {
                var cached = _cache?.Settings;
                return new ConfigurationSettings
                {
                    UsersSeeOnlyEnabledTables = cached?.UsersSeeOnlyEnabledTables ?? false
                };
            }
        }

        public async Task SetSettingsAsync(string serverName, string databaseName, ConfigurationSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            MasterConfiguration snapshot;
            lock (_lock)
            {
                // This runs inside the lock, so the check and the change that follows it cannot be
                // separated by another load.
                ThrowIfCannotSave(serverName, databaseName);   // never overwrite Azure from an unloaded or stale cache

                _cache.Settings = settings;
                _cache.LastModified = DateTime.UtcNow;
                snapshot = _cache;
            }

            var currentUser = GetCurrentPluginIdentity();
            // The same cached object is saved outside the lock, and a null result is reported as a
            // failed save.
            var saveResult = await _saveConfig(serverName, databaseName, currentUser, snapshot);
            if (saveResult == null)
            {
                throw new InvalidOperationException("Could not save configuration to Azure. Please check your internet connection and try again.");
            }

            lock (_lock)
            {
                // The metadata is rebuilt from the save result so that it reflects this write.
                _cachedMetadata = new RemoteConfigService.DatabaseConfigMetadata
                {
                    HasConfiguration = true,
                    LastModifiedBy = saveResult.LastModifiedBy,
                    LastModifiedDate = saveResult.Timestamp
                };
            }
        }

        public RemoteConfigService.DatabaseConfigMetadata GetCurrentConfigMetadata()
        {
            lock (_lock)
            {
                // The value is cloned so that callers cannot change the cached metadata.
                return CloneMetadata(_cachedMetadata) ?? new RemoteConfigService.DatabaseConfigMetadata();
            }
        }

        public async Task<RemoteConfigService.DatabaseConfigMetadata> GetLatestConfigMetadataAsync(string serverName, string databaseName)
        {
            // This asks the remote service each time and does not update the cache.
            var metadata = await RemoteConfigService.GetDatabaseConfigMetadataAsync(serverName, databaseName);
            return CloneMetadata(metadata) ?? new RemoteConfigService.DatabaseConfigMetadata();
        }

        public async Task SetTableConfigAsync(string serverName, string databaseName, TableConfiguration config)
        {
            var key = MakeKey(config.Schema, config.TableName);
            MasterConfiguration snapshot;
            lock (_lock)
            {
                ThrowIfCannotSave(serverName, databaseName);   // never overwrite Azure from an unloaded or stale cache

                // Replaces any existing entry with the same schema and table key.
                _cache.Tables[key] = config;
                _cache.LastModified = DateTime.UtcNow;
                snapshot = _cache;
            }

            // Get current user
            var currentUser = GetCurrentPluginIdentity();

            // Save to Azure.
            var saveResult = await _saveConfig(serverName, databaseName, currentUser, snapshot);
            if (saveResult == null)
            {
                throw new InvalidOperationException("Could not save configuration to Azure. Please check your internet connection and try again.");
            }

            lock (_lock)
            {
                _cachedMetadata = new RemoteConfigService.DatabaseConfigMetadata
                {
                    HasConfiguration = true,
                    LastModifiedBy = saveResult.LastModifiedBy,
                    LastModifiedDate = saveResult.Timestamp
                };
            }
        }

        public MasterConfiguration GetAllConfigurations()
        {
            lock (_lock)
            {
                // The empty fallback object is not stored, so changes to it are lost.
                return _cache ?? new MasterConfiguration();
            }
        }

        /// <summary>
        /// After this, nothing matches any pair, so saves are refused until the next successful
        /// load.
        /// </summary>
        public void ClearCache()
        {
            lock (_lock)
            {
                _cache = null;
                _cachedServer = null;
                _cachedDatabase = null;
                _cachedMetadata = null;
                _loadFailure = null;
            }
        }

        private void ThrowIfCannotSave(string serverName, string databaseName)
        {
            if (IsLoadedFor(serverName, databaseName))
            {
                return;
            }

            // The failure text is added only when it was recorded for this same pair.
            var failure = IsCachedDatabase(serverName, databaseName) ? _loadFailure : null;
            throw new InvalidOperationException(
                failure == null
                    ? "The shared configuration for this database is not loaded, so this change was not saved: saving now would overwrite the configuration stored in Azure. Pick Table or reconnect to load it again."
                    : "The shared configuration for this database is not loaded, so this change was not saved: saving now would overwrite the configuration stored in Azure. Pick Table or reconnect to load it again.\n\nThe last load failed: " + failure);
        }

        private bool IsLoadedFor(string serverName, string databaseName)
        {
            return _cache != null && _loadFailure == null && IsCachedDatabase(serverName, databaseName);
        }

        private bool IsCachedDatabase(string serverName, string databaseName)
        {
            // The comparison is ordinal and case-sensitive, and a null database name matches an
            // empty one. For example, a cached "srv" with a null database matches a request for
            // "srv" with "".
            return _cachedServer != null
                && string.Equals(_cachedServer, serverName ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(_cachedDatabase ?? string.Empty, databaseName ?? string.Empty, StringComparison.Ordinal);
        }

        private static RemoteConfigService.DatabaseConfigMetadata CloneMetadata(RemoteConfigService.DatabaseConfigMetadata metadata)
        {
            if (metadata == null)
            {
                return null;
            }

            return new RemoteConfigService.DatabaseConfigMetadata
            {
                HasConfiguration = metadata.HasConfiguration,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedDate = metadata.LastModifiedDate
            };
        }

        /// <summary>
        /// For example, "dbo" and "Orders" give "dbo.Orders", and a null schema gives ".Orders".
        /// </summary>
        private static string MakeKey(string schema, string tableName)
        {
            return $"{schema}.{tableName}";
        }

        internal delegate Task<RemoteConfigService.DatabaseConfigSnapshot> LoadConfigSnapshot(string serverName, string databaseName);
        internal delegate Task<RemoteConfigService.DatabaseConfigSaveResult> SaveConfig(string serverName, string databaseName, string username, MasterConfiguration configuration);
    }
}
