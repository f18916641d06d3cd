// Stands in for the vendor's setup API, for running the add-in off Windows: what each route does.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElroRia.Backend
{
    public sealed partial class BackendServer
    {
        // ---- request bodies, named as the add-in's RemoteConfigService and ContactService send them

        private sealed class ConfigRequest
        {
            [JsonProperty("databaseServer")] public string DatabaseServer { get; set; }
            [JsonProperty("databaseName")] public string DatabaseName { get; set; }
            [JsonProperty("company")] public string Company { get; set; }
            [JsonProperty("username")] public string Username { get; set; }
            [JsonProperty("configJson")] public string ConfigJson { get; set; }
        }

        private sealed class ConnectionRequest
        {
            [JsonProperty("username")] public string Username { get; set; }
            [JsonProperty("databaseServer")] public string DatabaseServer { get; set; }
            [JsonProperty("databaseName")] public string DatabaseName { get; set; }
            [JsonProperty("company")] public string Company { get; set; }
            [JsonProperty("privateEmail")] public string PrivateEmail { get; set; }
            [JsonProperty("databaseType")] public string DatabaseType { get; set; }
            [JsonProperty("engineEdition")] public string EngineEdition { get; set; }
            [JsonProperty("authMethod")] public string AuthMethod { get; set; }
            [JsonProperty("appVersion")] public string AppVersion { get; set; }
        }

        private sealed class AccessRequest
        {
            [JsonProperty("databaseServer")] public string DatabaseServer { get; set; }
            [JsonProperty("databaseName")] public string DatabaseName { get; set; }
            [JsonProperty("username")] public string Username { get; set; }
            [JsonProperty("targetIdentity")] public string TargetIdentity { get; set; }
            [JsonProperty("role")] public string Role { get; set; }
            [JsonProperty("company")] public string Company { get; set; }
        }

        private sealed class ContactRequest
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("company")] public string Company { get; set; }
            [JsonProperty("email")] public string Email { get; set; }
            [JsonProperty("reason")] public string Reason { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("windowsUser")] public string WindowsUser { get; set; }
        }

        // The add-in recognises a 409 for the first member by the words "first database member".
        private const string FirstMemberMessage = "The first database member must be a Configurator.";
        private const string LastConfiguratorMessage = "Cannot remove or demote the last remaining configurator.";
        private const string ConfiguratorRequiredMessage =
            "Configurator required: this database is access-controlled and only its Configurators may do this.";

        // ---- configuration -------------------------------------------------------------------

        private Reply ConfigGet(ConfigRequest request)
        {
            var server = Require(request.DatabaseServer, "databaseServer");
            var record = _store.FindConfig(server, request.DatabaseName, request.Company);
            if (record == null)
            {
                // The add-in reads success with an empty configJson as "nothing stored yet".
                return Reply.Ok(new
                {
                    success = true,
                    configJson = (string)null,
                    lastModifiedBy = (string)null,
                    lastModifiedDate = (string)null,
                    message = "No shared configuration is stored for this database yet."
                });
            }

            return Reply.Ok(new
            {
                success = true,
                configJson = record.ConfigJson,
                lastModifiedBy = record.LastModifiedBy,
                lastModifiedDate = record.LastModifiedDate,
                message = (string)null
            });
        }

        private Reply ConfigSave(ConfigRequest request)
        {
            var server = Require(request.DatabaseServer, "databaseServer");
            var username = Require(request.Username, "username");
            var configJson = Require(request.ConfigJson, "configJson");
            try
            {
                if (!(JToken.Parse(configJson) is JObject))
                {
                    throw new BadRequestException("configJson must hold a JSON object.");
                }
            }
            catch (JsonException ex)
            {
                throw new BadRequestException("configJson is not valid JSON: " + ex.Message);
            }

            lock (_store.Gate)
            {
                var access = _store.FindAccess(server, request.DatabaseName);
                if (IsControlled(access) && !IsConfigurator(access, username))
                {
                    return Reply.Error(403, ConfiguratorRequiredMessage);
                }

                var saved = _store.SaveConfig(server, request.DatabaseName, request.Company, configJson, username);
                return Reply.Ok(new { success = true, timestamp = saved.LastModifiedDate });
            }
        }

        // ---- connection log ------------------------------------------------------------------

        private Reply LogConnection(ConnectionRequest request)
        {
            _store.LogConnection(new ConnectionLogEntry
            {
                Username = Require(request.Username, "username"),
                DatabaseServer = Require(request.DatabaseServer, "databaseServer"),
                DatabaseName = request.DatabaseName ?? string.Empty,
                Company = request.Company,
                PrivateEmail = request.PrivateEmail,
                DatabaseType = request.DatabaseType,
                EngineEdition = request.EngineEdition,
                AuthMethod = request.AuthMethod,
                AppVersion = request.AppVersion
            });
            return Reply.Ok(new { success = true });
        }

        private Reply RecentConnections(ConnectionRequest request, int limit)
        {
            var username = Require(request.Username, "username");
            var connections = _store.RecentConnections(username, request.Company, limit)
                .Select(c => new { databaseServer = c.DatabaseServer, databaseName = c.DatabaseName, timestamp = c.Timestamp })
                .ToList();
            return Reply.Ok(new { success = true, connections });
        }

        // ---- access --------------------------------------------------------------------------
        // Keyed by databaseServer + databaseName; the company that upsert and remove also send is
        // not part of the key, because current-role, list and history do not send it.

        private static bool IsControlled(AccessRecord access) => access != null && access.Members.Count > 0;

        private static MemberRecord FindMember(AccessRecord access, string identity) =>
            access?.Members.FirstOrDefault(m => BackendStore.SameKey(m.PluginIdentity, identity));

        private static bool IsConfigurator(AccessRecord access, string identity) =>
            string.Equals(FindMember(access, identity)?.Role, RoleConfigurator, StringComparison.Ordinal);

        private static int ConfiguratorCount(AccessRecord access) =>
            access.Members.Count(m => string.Equals(m.Role, RoleConfigurator, StringComparison.Ordinal));

        private static string NormalizeRole(string role)
        {
            role = Require(role, "role");
            if (string.Equals(role, RoleConfigurator, StringComparison.OrdinalIgnoreCase)) return RoleConfigurator;
            if (string.Equals(role, RoleUser, StringComparison.OrdinalIgnoreCase)) return RoleUser;
            throw new BadRequestException("Unknown role '" + role + "'. Use Configurator or User.");
        }

        private Reply CurrentRole(AccessRequest request)
        {
            var server = Require(request.DatabaseServer, "databaseServer");
            var identity = (request.Username ?? string.Empty).Trim();
            lock (_store.Gate)
            {
                var access = _store.FindAccess(server, request.DatabaseName);
                var controlled = IsControlled(access);
                var role = FindMember(access, identity)?.Role;
                var canConfigure = !controlled || role == RoleConfigurator;
                return Reply.Ok(new
                {
                    success = true,
                    pluginIdentity = identity,
                    isAccessControlled = controlled,
                    role,
                    canConfigure,
                    canManageAccess = canConfigure
                });
            }
        }

        private Reply MembersList(AccessRequest request)
        {
            var server = Require(request.DatabaseServer, "databaseServer");
            lock (_store.Gate)
            {
                var members = (_store.FindAccess(server, request.DatabaseName)?.Members.ToList() ?? new System.Collections.Generic.List<MemberRecord>())
                    .OrderBy(m => m.PluginIdentity, StringComparer.OrdinalIgnoreCase)
                    .Select(m => new
                    {
                        pluginIdentity = m.PluginIdentity,
                        role = m.Role,
                        createdDate = m.CreatedDate,
                        lastModifiedDate = m.LastModifiedDate,
                        lastModifiedBy = m.LastModifiedBy
                    })
                    .ToList();
                return Reply.Ok(new { success = true, members });
            }
        }

        private Reply MemberUpsert(AccessRequest request)
        {
            var server = Require(request.DatabaseServer, "databaseServer");
            var actor = Require(request.Username, "username");
            var target = Require(request.TargetIdentity, "targetIdentity");
            var role = NormalizeRole(request.Role);

            lock (_store.Gate)
            {
                var existingAccess = _store.FindAccess(server, request.DatabaseName);
                string actionType;
                string details;
                if (!IsControlled(existingAccess))
                {
                    // Setup mode: anyone may lock access, but only by naming a Configurator first.
                    if (role != RoleConfigurator)
                    {
                        return Reply.Error(409, FirstMemberMessage);
                    }

                    actionType = "AccessLocked";
                    details = "Access locked with " + target + " as the first Configurator.";
                }
                else
                {
                    if (!IsConfigurator(existingAccess, actor))
                    {
                        return Reply.Error(403, ConfiguratorRequiredMessage);
                    }

                    var current = FindMember(existingAccess, target);
                    if (current == null)
                    {
                        actionType = "MemberAdded";
                        details = "Added " + target + " as " + role + ".";
                    }
                    else if (current.Role == role)
                    {
                        actionType = "MemberUpdated";
                        details = target + " kept the role " + role + ".";
                    }
                    else
                    {
                        if (current.Role == RoleConfigurator && ConfiguratorCount(existingAccess) == 1)
                        {
                            return Reply.Error(409, LastConfiguratorMessage);
                        }

                        actionType = "RoleChanged";
                        details = "Changed " + target + " from " + current.Role + " to " + role + ".";
                    }
                }

                var access = _store.GetOrAddAccess(server, request.DatabaseName);
                var now = BackendStore.Now();
                var member = FindMember(access, target);
                if (member == null)
                {
                    member = new MemberRecord { PluginIdentity = target, CreatedDate = now };
                    access.Members.Add(member);
                }

                member.Role = role;
                member.LastModifiedDate = now;
                member.LastModifiedBy = actor;
                AddHistory(access, actionType, actor, target, role, details, now);
                _store.SaveAccess();
                return Reply.Ok(new { success = true });
            }
        }

        private Reply MemberRemove(AccessRequest request)
        {
            var server = Require(request.DatabaseServer, "databaseServer");
            var actor = Require(request.Username, "username");
            var target = Require(request.TargetIdentity, "targetIdentity");

            lock (_store.Gate)
            {
                var access = _store.FindAccess(server, request.DatabaseName);
                if (IsControlled(access) && !IsConfigurator(access, actor))
                {
                    return Reply.Error(403, ConfiguratorRequiredMessage);
                }

                var member = FindMember(access, target);
                if (member == null)
                {
                    return Reply.Error(404, target + " is not a member of this database.");
                }

                if (member.Role == RoleConfigurator && ConfiguratorCount(access) == 1)
                {
                    return Reply.Error(409, LastConfiguratorMessage);
                }

                access.Members.Remove(member);
                AddHistory(access, "MemberRemoved", actor, member.PluginIdentity, member.Role,
                    "Removed " + member.PluginIdentity + " (" + member.Role + ").", BackendStore.Now());
                _store.SaveAccess();
                return Reply.Ok(new { success = true });
            }
        }

        private static void AddHistory(AccessRecord access, string actionType, string actor, string target, string role, string details, string now)
        {
            // The add-in sorts by timestamp and falls back to a yyyyMMddHHmmssffffff UTC stamp at
            // the start of rowKey.
            var stamp = DateTime.Parse(now, null, System.Globalization.DateTimeStyles.RoundtripKind)
                .ToUniversalTime().ToString("yyyyMMddHHmmssffffff");
            access.History.Add(new HistoryRecord
            {
                RowKey = stamp + "_" + Guid.NewGuid().ToString("N"),
                ActionType = actionType,
                ActorIdentity = actor,
                TargetIdentity = target,
                Role = role,
                Details = details,
                Timestamp = now
            });
        }

        private Reply History(AccessRequest request, int limit)
        {
            var server = Require(request.DatabaseServer, "databaseServer");
            lock (_store.Gate)
            {
                var history = (_store.FindAccess(server, request.DatabaseName)?.History ?? new System.Collections.Generic.List<HistoryRecord>())
                    .AsEnumerable()
                    .Reverse()
                    .Take(limit)
                    .Select(h => new
                    {
                        rowKey = h.RowKey,
                        actionType = h.ActionType,
                        actorIdentity = h.ActorIdentity,
                        targetIdentity = h.TargetIdentity,
                        role = h.Role,
                        details = h.Details,
                        timestamp = h.Timestamp
                    })
                    .ToList();
                return Reply.Ok(new { success = true, history });
            }
        }

        // ---- licence ---------------------------------------------------------------------------

        /// <summary>This stand-in never grants a licence: every call is refused.</summary>
        private static Reply Connect()
        {
            const string refusal = "Licence refused: this stand-in server does not grant licences.";
            return Reply.Of(403, new { success = false, message = refusal, error = refusal });
        }

        // ---- version ---------------------------------------------------------------------------

        private Reply VersionCheck(string clientVersion)
        {
            var parsed = ParseVersion(clientVersion);
            string status;
            string message;
            if (parsed == null)
            {
                status = "unknown";
                message = "The version '" + clientVersion + "' could not be read.";
            }
            else if (parsed < _minimum)
            {
                status = "upgradeRequired";
                message = "Version " + clientVersion.Trim() + " is no longer supported. Please upgrade to " + LatestVersion + ".";
            }
            else if (parsed < _latest)
            {
                status = "upgradeRecommended";
                message = "Version " + LatestVersion + " is available.";
            }
            else
            {
                status = "upToDate";
                message = "You are running the latest version.";
            }

            var required = status == "upgradeRequired";
            return Reply.Ok(new
            {
                clientVersion = clientVersion?.Trim(),
                versionKnown = parsed != null,
                latestVersion = LatestVersion,
                minimumSupportedVersion = MinimumSupportedVersion,
                status,
                requiresUpgrade = required,
                shouldBlock = required,
                message,
                downloadUrl = DownloadUrl
            });
        }

        // ---- contact ---------------------------------------------------------------------------

        private Reply ContactSubmit(ContactRequest request)
        {
            _store.AddContact(new ContactRecord
            {
                Name = request.Name,
                Company = request.Company,
                Email = request.Email,
                Reason = request.Reason,
                Message = Require(request.Message, "message"),
                WindowsUser = request.WindowsUser
            });
            return Reply.Ok(new { success = true });
        }
    }
}
