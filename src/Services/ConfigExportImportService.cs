/*
 * Exports one server and database's loaded configuration and access members to a JSON file the
 * user picks, and imports such a file back over the stored configuration and access roles. Export
 * makes sure the shared configuration is loaded, copies each member's identity and role into a
 * private file model, serializes it, and only then asks where to save. Import reads and checks the
 * file, asks for confirmation, saves the configuration, upserts each access entry, and then
 * reloads both the configuration cache and the current database access. Errors are shown in
 * message windows and never rethrown, so callers only see whether the import returned true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ElroRia.Models;
using ElroRia.UI;

namespace ElroRia.Services
{
    internal sealed class ConfigExportImportService
    {
        private readonly ConfigService _configService;
        private readonly AccessControlService _accessControlService;

        /// <summary>
        /// Both services are required, and a null argument fails at construction rather than on
        /// first use.
        /// </summary>
        public ConfigExportImportService(ConfigService configService, AccessControlService accessControlService)
        {
            _configService = configService ?? throw new ArgumentNullException("configService");
            _accessControlService = accessControlService ?? throw new ArgumentNullException("accessControlService");
        }

        /// <summary>
        /// Every exception, including a failed first load, ends up in the "Export failed" message,
        /// while a cancelled dialog returns without any message.
        /// </summary>
        public async Task ExportAsync(IWin32Window owner, string server, string database, string username)
        {
            try
            {
                // If a reload fails but an earlier load of the same database exists, this call
                // returns normally and the export uses the older cached data.
                await _configService.EnsureLoadedAsync(server, database);

                // After a successful load this is the cached configuration object itself, not a
                // copy, and it is only read here for serialization.
                var config = _configService.GetAllConfigurations();
                var accessMembers = await _accessControlService.GetMembersAsync(server, database);

                // Only identity and role go into the file, so other member data is not exported.
                var exportAccess = new List<ExportAccessEntry>();
                foreach (var m in accessMembers)
                {
                    exportAccess.Add(new ExportAccessEntry
                    {
                        PluginIdentity = m.PluginIdentity,
                        Role = m.Role
                    });
                }

                // The "o" format gives a round-trip ISO 8601 UTC timestamp, and null arguments are
                // stored as empty strings.
                var exportData = new DatabaseConfigExport
                {
                    ExportDate = DateTime.UtcNow.ToString("o"),
                    ExportedBy = username ?? string.Empty,
                    SourceServer = server ?? string.Empty,
                    SourceDatabase = database ?? string.Empty,
                    Configuration = config,
                    AccessControl = exportAccess
                };

                // Serializing before the dialog opens means a serialization error is reported
                // before the user picks any file.
                var json = JsonConvert.SerializeObject(exportData, Formatting.Indented);
                // For example, database "Sales" suggests "Sales_config.wbcconfig", and a blank
                // name suggests "database_config.wbcconfig".
                var suggestedName = (string.IsNullOrWhiteSpace(database) ? "database" : database) + "_config.wbcconfig";

                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "ElroRia Config (*.wbcconfig)|*.wbcconfig";
                    dialog.DefaultExt = "wbcconfig";
                    dialog.FileName = suggestedName;
                    dialog.Title = "Export Configuration";

                    if (dialog.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.FileName))
                    {
                        return;
                    }

                    // This replaces an existing file, and Encoding.UTF8 writes a byte order mark
                    // at the start.
                    File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
                    ConfirmationDialogWindow.ShowMessage(owner, "Export Configuration", "Configuration exported successfully.", "OK");
                }
            }
            catch (Exception ex)
            {
                ConfirmationDialogWindow.ShowMessage(owner, "Export Configuration", "Export failed: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Returns true only when saving, every upsert and the configuration reload all succeed;
        /// cancelling, failed validation and errors return false.
        /// </summary>
        public async Task<bool> ImportAsync(IWin32Window owner, string server, string database, string username)
        {
            try
            {
                DatabaseConfigExport importData;
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Filter = "ElroRia Config (*.wbcconfig)|*.wbcconfig";
                    dialog.DefaultExt = "wbcconfig";
                    dialog.Title = "Import Configuration";

                    if (dialog.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.FileName))
                    {
                        return false;
                    }

                    var json = File.ReadAllText(dialog.FileName, Encoding.UTF8);
                    try
                    {
                        // Parse errors are rethrown with a readable message, and an empty file or
                        // a literal null deserializes to null, which is handled below.
                        importData = JsonConvert.DeserializeObject<DatabaseConfigExport>(json);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("The selected file is not a valid ElroRia configuration file: " + ex.Message, ex);
                    }
                }

                if (importData == null)
                {
                    throw new InvalidOperationException("The selected file is empty or could not be read.");
                }
                // Both sections must be present, but an empty accessControl list is accepted and
                // restores no roles.
                if (importData.Configuration == null)
                {
                    throw new InvalidOperationException("The configuration file is missing the 'configuration' section.");
                }
                if (importData.AccessControl == null)
                {
                    throw new InvalidOperationException("The configuration file is missing the 'accessControl' section.");
                }

                // The counts are taken before anything is written so that the final message can
                // report them; a missing Tables map counts as 0.
                var tableCount = importData.Configuration.Tables?.Count ?? 0;
                var roleCount = importData.AccessControl.Count;

                // Nothing is written until the user confirms, so choosing Cancel leaves the stored
                // data unchanged.
                if (!ConfirmationDialogWindow.Show(owner, "Import Configuration",
                    "This will overwrite all table configurations and access roles for '" + database + "'. This cannot be undone. Continue?",
                    "Import", "Cancel"))
                {
                    return false;
                }

                // The configuration is written directly through the remote service rather than
                // through the cache's save checks, so import works even when no configuration is
                // loaded, and if this throws, no roles are touched.
                await RemoteConfigService.SaveDatabaseConfigAsync(server, database, username, importData.Configuration);

                // Entries are upserted in file order. Blank identities are skipped, a null role
                // becomes "User", and a failure partway through keeps the upserts already done.
                foreach (var entry in importData.AccessControl)
                {
                    if (string.IsNullOrWhiteSpace(entry.PluginIdentity))
                    {
                        continue;
                    }
                    await _accessControlService.UpsertMemberAsync(server, database, entry.PluginIdentity, entry.Role ?? "User");
                }

                try
                {
                    // Reloading clears any recorded load failure so that later edits can be saved;
                    // if it fails, the access refresh below is skipped and the import reports
                    // false.
                    await _configService.RefreshFromAzureAsync(server, database);
                }
                catch (Exception ex)
                {
                    ConfirmationDialogWindow.ShowMessage(owner, "Import Configuration",
                        "The configuration was imported, but loading it back failed, so it is not in use yet. Use Pick Table to load it.\n\n" + ex.Message, "OK");
                    return false;
                }
                await _accessControlService.RefreshCurrentDatabaseAccessAsync(server, database);

                ConfirmationDialogWindow.ShowMessage(owner, "Import Configuration",
                    string.Format("Configuration imported successfully. {0} table(s) and {1} access role(s) restored.", tableCount, roleCount),
                    "OK");
                return true;
            }
            catch (Exception ex)
            {
                ConfirmationDialogWindow.ShowMessage(owner, "Import Configuration", "Import failed: " + ex.Message, "OK");
                return false;
            }
        }

        /// <summary>
        /// The file model uses fixed camelCase JSON keys, and a missing key leaves its property
        /// null for the checks above.
        /// </summary>
        private sealed class DatabaseConfigExport
        {
            [JsonProperty("exportDate")]
            public string ExportDate { get; set; }

            [JsonProperty("exportedBy")]
            public string ExportedBy { get; set; }

            [JsonProperty("sourceServer")]
            public string SourceServer { get; set; }

            [JsonProperty("sourceDatabase")]
            public string SourceDatabase { get; set; }

            [JsonProperty("configuration")]
            public MasterConfiguration Configuration { get; set; }

            [JsonProperty("accessControl")]
            public List<ExportAccessEntry> AccessControl { get; set; }
        }

        /// <summary>
        /// One access row in the file, holding only the member's identity and role.
        /// </summary>
        private sealed class ExportAccessEntry
        {
            [JsonProperty("pluginIdentity")]
            public string PluginIdentity { get; set; }

            [JsonProperty("role")]
            public string Role { get; set; }
        }
    }
}
