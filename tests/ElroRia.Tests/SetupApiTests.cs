/*
 * Tests the add-in's calls to its configuration API, most features in two runs: one under
 * ApiStandIn, whose received data some tests read back from its JSON files, and one under
 * UnreachableApi, which points ELRORIA_API_BASE at a local port with no listener. Covered are
 * per-database table configuration, access control with its members, roles, history and the
 * permission flags it writes into AppState, connection logging, the contact form, the version
 * banner and the licence check. The failure runs pin how each service reacts when the API is down:
 * a throw with a fixed message, a false or empty result, or flags left cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ElroRia.Backend;
using ElroRia.Models;
using ElroRia.Services;
using Newtonsoft.Json;
using Xunit;

namespace ElroRia.Tests
{
    /// <summary>ELRORIA_API_BASE pointing at a local port where nothing listens.</summary>
    internal sealed class UnreachableApi : IDisposable
    {
        /// <summary>
        /// FindFreePort supplies a local port with nothing bound to it, so requests fail to
        /// connect.
        /// </summary>
        public UnreachableApi() =>
            Environment.SetEnvironmentVariable("ELRORIA_API_BASE", "http://127.0.0.1:" + BackendServer.FindFreePort());

        /// <summary>
        /// Setting null deletes the variable from the process environment, which every test in the
        /// process shares.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("ELRORIA_API_BASE", null);
    }

    internal static class StandInData
    {
        /// <summary>What the stand-in received, as it persisted it in one of its JSON files.</summary>
        public static List<T> Read<T>(ApiStandIn api, string file) =>
            JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(Path.Combine(api.DataDir, file)));
    }

    public class ConfigureTableSetupApiTests
    {
        private const string Server = "db.example.test:5432";

        /// <summary>
        /// Both databases get the same schema and table name with only DisplayName differing, so a
        /// load returning the other database's entry would show. The nested Columns initializer
        /// adds to the dictionary the new TableConfiguration already holds, and the non-default
        /// AllowDelete and IsEditable check that settings survive the round trip.
        /// </summary>
        private static TableConfiguration Orders(string displayName) => new TableConfiguration
        {
            Schema = "public",
            TableName = "orders",
            DisplayName = displayName,
            AllowDelete = false,
            Columns = { ["note"] = new ColumnConfiguration { IsEditable = false, DisplayOrder = 2 } }
        };

        [Fact]
        public async Task Saved_table_configuration_loads_back_for_its_own_database()
        {
            using (new ApiStandIn())
            using (var excel = new ExcelSession())
            {
                // Awaits the add-in's start-up checks so they have finished before the
                // configuration calls below.
                await excel.AddIn.BackgroundChecks;
                var config = ThisAddIn.Config;
                // Each database's configuration is loaded before a table configuration is saved
                // into it.
                await config.EnsureLoadedAsync(Server, "sales");
                await config.SetTableConfigAsync(Server, "sales", Orders("Sales orders"));
                await config.EnsureLoadedAsync(Server, "hr");
                await config.SetTableConfigAsync(Server, "hr", Orders("HR orders"));

                // The assertions read values after a reload from the API through
                // LoadAllFromAzureAsync.
                await config.LoadAllFromAzureAsync(Server, "sales");
                var sales = config.GetTableConfig(Server, "sales", "public", "orders");
                Assert.Equal("Sales orders", sales.DisplayName);
                Assert.False(sales.AllowDelete);
                Assert.False(sales.Columns["note"].IsEditable);
                // The save records its author: LastModifiedBy is the current plugin identity.
                Assert.Equal(PluginIdentityService.GetCurrentIdentity(), config.GetCurrentConfigMetadata().LastModifiedBy);

                await config.LoadAllFromAzureAsync(Server, "hr");
                Assert.Equal("HR orders", config.GetTableConfig(Server, "hr", "public", "orders").DisplayName);
            }
        }

        [Fact]
        public async Task Unreachable_api_fails_the_load_and_then_refuses_the_save()
        {
            using (new UnreachableApi())
            {
                var config = new ConfigService();
                // A fresh ConfigService without Excel; the load surfaces a fixed user-facing
                // message rather than the network exception.
                var load = await Assert.ThrowsAsync<InvalidOperationException>(() => config.LoadAllFromAzureAsync(Server, "sales"));
                Assert.Equal("Could not reach the configuration server. Please check your internet connection and try again.", load.Message);

                // After the failed load the save is refused as well, its message ending with the
                // load's reason.
                var save = await Assert.ThrowsAsync<InvalidOperationException>(() => config.SetTableConfigAsync(Server, "sales", Orders("x")));
                Assert.EndsWith("The last load failed: " + load.Message, save.Message);
            }
        }
    }

    public class ManageAccessSetupApiTests
    {
        private const string Server = "db.example.test:5432";
        private const string Db = "sales";
        private const string FirstMember = "The first database member must be a Configurator.";
        private const string LastConfigurator = "Cannot remove or demote the last remaining configurator.";

        /// <summary>
        /// The current plugin identity, read once for all tests in the class.
        /// </summary>
        private static readonly string Me = PluginIdentityService.GetCurrentIdentity();

        [Fact]
        public async Task Lock_add_remove_and_history_as_the_access_window_calls_them()
        {
            using (new ApiStandIn())
            using (var excel = new ExcelSession())
            {
                await excel.AddIn.BackgroundChecks;
                // Behind the gate: the ribbon's Manage Access (BtnManageAccess_Click) shows the Pro
                // offer instead of the window on the Free tier that the stand-in's refused licence
                // leaves. Past it, AccessManagementWindow calls ThisAddIn.Access as below.
                var state = ThisAddIn.State;
                var access = ThisAddIn.Access;

                // Before any member exists the database is in setup mode: its state is known, it
                // is not access-controlled, and the current user may manage it.
                await access.RefreshCurrentDatabaseAccessAsync(Server, Db);
                Assert.True(state.IsDatabaseAccessStateKnown);
                Assert.False(state.IsDatabaseAccessControlled);
                Assert.True(state.CanManageDatabaseAccess);

                // Adding the first member as Configurator locks the database and records the
                // caller's role in the shared state.
                await access.UpsertMemberAsync(Server, Db, Me, "Configurator");   // "Lock Access"
                Assert.True(state.IsDatabaseAccessControlled);
                Assert.Equal("Configurator", state.CurrentDatabaseRole);

                await access.UpsertMemberAsync(Server, Db, "alice@corp", "User");
                var members = await access.GetMembersAsync(Server, Db);
                // Members are compared as identity-plus-role strings in ordinal order, so the
                // check doesn't depend on the order the API returns them.
                Assert.Equal(new[] { "alice@corp User", Me + " Configurator" },
                    members.Select(m => m.PluginIdentity + " " + m.Role).OrderBy(s => s, StringComparer.Ordinal));

                await access.RemoveMemberAsync(Server, Db, "alice@corp");
                Assert.Equal(new[] { Me }, (await access.GetMembersAsync(Server, Db)).Select(m => m.PluginIdentity));

                // History holds one entry per change (lock, add, remove), each naming the current
                // identity as actor.
                var history = await access.GetHistoryAsync(Server, Db);
                Assert.Equal(new[] { "AccessLocked " + Me, "MemberAdded alice@corp", "MemberRemoved alice@corp" },
                    history.Select(h => h.ActionType + " " + h.TargetIdentity).OrderBy(s => s, StringComparer.Ordinal));
                Assert.All(history, h => Assert.Equal(Me, h.ActorIdentity));
            }
        }

        [Fact]
        public async Task Conflicts_show_the_first_member_and_last_configurator_messages()
        {
            using (new ApiStandIn())
            {
                // Uses its own AppState, apart from ThisAddIn, with no Excel session.
                var access = new AccessControlService(new AppState());
                // With no members yet, a first member with role User is refused.
                var first = await Assert.ThrowsAsync<InvalidOperationException>(() => access.UpsertMemberAsync(Server, Db, Me, "User"));
                Assert.Equal(FirstMember, first.Message);

                await access.UpsertMemberAsync(Server, Db, Me, "Configurator");
                // With a single configurator, both removing it and demoting it to User are refused
                // with the same message.
                var remove = await Assert.ThrowsAsync<InvalidOperationException>(() => access.RemoveMemberAsync(Server, Db, Me));
                Assert.Equal(LastConfigurator, remove.Message);
                var demote = await Assert.ThrowsAsync<InvalidOperationException>(() => access.UpsertMemberAsync(Server, Db, Me, "User"));
                Assert.Equal(LastConfigurator, demote.Message);
            }
        }

        [Fact]
        public async Task Non_configurator_of_a_locked_database_is_refused_access_changes_and_configuration_saves()
        {
            using (new ApiStandIn())
            {
                var state = new AppState();
                var access = new AccessControlService(state);
                var config = new ConfigService();
                await config.LoadAllFromAzureAsync(Server, Db);
                // In setup mode anyone may lock access by naming the first Configurator: here Bob,
                // which leaves this user outside.
                await access.UpsertMemberAsync(Server, Db, "bob@corp", "Configurator");
                // After the lock by another identity the state is controlled and both permission
                // flags are false for this user.
                Assert.True(state.IsDatabaseAccessControlled);
                Assert.False(state.CanManageDatabaseAccess);
                Assert.False(state.CanConfigureSharedConfiguration);

                var upsert = await Assert.ThrowsAsync<InvalidOperationException>(() => access.UpsertMemberAsync(Server, Db, Me, "Configurator"));
                Assert.Equal("Configurator required: once Setup mode is locked, only configurators can manage database access.", upsert.Message);

                var table = new TableConfiguration { Schema = "public", TableName = "orders" };
                // The save uses a bare table configuration; its refusal has its own message,
                // distinct from the access one.
                var save = await Assert.ThrowsAsync<InvalidOperationException>(() => config.SetTableConfigAsync(Server, Db, table));
                Assert.Equal("Configurator required: once Setup mode is locked, only configurators can save shared configuration for this database.", save.Message);
            }
        }

        [Fact]
        public async Task Unreachable_api_leaves_the_access_state_unknown_with_nothing_allowed()
        {
            using (new UnreachableApi())
            {
                // Both permission flags start true; the failed refresh must clear them rather than
                // keep earlier grants.
                var state = new AppState { CanManageDatabaseAccess = true, CanConfigureSharedConfiguration = true };
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => new AccessControlService(state).RefreshCurrentDatabaseAccessAsync(Server, Db));
                Assert.StartsWith("Could not verify database access state.", ex.Message);
                // The same text is also kept in DatabaseAccessStateError.
                Assert.Equal(ex.Message, state.DatabaseAccessStateError);
                Assert.False(state.IsDatabaseAccessStateKnown);
                Assert.False(state.CanManageDatabaseAccess);
                Assert.False(state.CanConfigureSharedConfiguration);
            }
        }
    }

    public class ConnectLogSetupApiTests
    {
        [Fact]
        public async Task Logged_connections_are_delivered_and_come_back_as_the_users_recent_ones()
        {
            using (var api = new ApiStandIn())
            {
                string me = PluginIdentityService.GetCurrentIdentity();
                string version = LicenseService.GetCurrentAppVersion();
                // Returns true once delivered; the second call passes only user, server and
                // database.
                Assert.True(await RemoteConfigService.LogDatabaseConnectionAsync(me, "pg1:5432", "sales", "PostgreSQL", "16", "PASSWORD", version));
                Assert.True(await RemoteConfigService.LogDatabaseConnectionAsync(me, "pg2:5432", "hr"));

                // The first entry in connections.json carries all seven fields as sent.
                var logged = StandInData.Read<ConnectionLogEntry>(api, "connections.json")[0];
                Assert.Equal(new[] { me, "pg1:5432", "sales", "PostgreSQL", "16", "PASSWORD", version },
                    new[] { logged.Username, logged.DatabaseServer, logged.DatabaseName, logged.DatabaseType, logged.EngineEdition, logged.AuthMethod, logged.AppVersion });

                // Both logged server and database pairs come back as this user's recent
                // connections, compared in ordinal order.
                var recent = await RemoteConfigService.GetRecentConnectionsForUserAsync(me);
                Assert.Equal(new[] { "pg1:5432/sales", "pg2:5432/hr" },
                    recent.Select(c => c.DatabaseServer + "/" + c.DatabaseName).OrderBy(s => s, StringComparer.Ordinal));
            }
        }

        [Fact]
        public async Task Unreachable_api_logs_nothing_and_lists_no_recent_connections()
        {
            using (new UnreachableApi())
            {
                // With the API down, logging returns false and the recent list is empty; neither
                // call throws.
                Assert.False(await RemoteConfigService.LogDatabaseConnectionAsync("me@corp", "pg1:5432", "sales"));
                Assert.Empty(await RemoteConfigService.GetRecentConnectionsForUserAsync("me@corp"));
            }
        }
    }

    public class ContactSetupApiTests
    {
        [Fact]
        public async Task Submit_delivers_the_forms_fields()
        {
            using (var api = new ApiStandIn())
            {
                // The form's five fields are passed as given; the delivered record also carries
                // the Windows account.
                await ContactService.SubmitAsync("Ann Lee", "Acme", "ann@acme.test", "Share an Idea", "Dark mode, please.");

                var sent = Assert.Single(StandInData.Read<ContactRecord>(api, "contacts.json"));
                // WindowsUser is the process's user name, an at sign, then the domain name;
                // Assert.Single requires exactly one stored record.
                Assert.Equal(new[] { "Ann Lee", "Acme", "ann@acme.test", "Share an Idea", "Dark mode, please.", Environment.UserName + "@" + Environment.UserDomainName },
                    new[] { sent.Name, sent.Company, sent.Email, sent.Reason, sent.Message, sent.WindowsUser });
            }
        }

        [Fact]
        public async Task Unreachable_api_throws_so_the_form_stays_open_with_the_error()
        {
            using (new UnreachableApi())
            {
                // ContactUsWindow shows the exception's own text under the form.
                await Assert.ThrowsAsync<HttpRequestException>(() => ContactService.SubmitAsync("Ann", "", "ann@acme.test", "", "Hello"));
            }
        }
    }

    public class UpdateBannerSetupApiTests
    {
        [Fact]
        public async Task A_version_below_the_minimum_makes_the_update_required()
        {
            // Both the latest and the minimum version are above the running one, so an update is
            // both available and required.
            using (new ApiStandIn(latestVersion: "99.0.0", minimumVersion: "98.0.0"))
            {
                var state = new AppState();
                int changes = 0;
                // The callback counts change notifications: one after a successful check.
                await VersionCheckService.RefreshAsync(state, () => changes++);
                Assert.True(state.UpdateRequired);
                Assert.True(state.UpdateAvailable);
                Assert.Equal("99.0.0", state.LatestVersion);
                Assert.Equal(1, changes);
            }
        }

        [Fact]
        public async Task Unreachable_api_leaves_the_banner_hidden()
        {
            using (new UnreachableApi())
            {
                var state = new AppState();
                int changes = 0;
                // A failed check changes no flag and raises no notification.
                await VersionCheckService.RefreshAsync(state, () => changes++);
                Assert.False(state.UpdateAvailable);
                Assert.False(state.UpdateRequired);
                Assert.Equal(0, changes);
            }
        }
    }

    public class LicenceCheckSetupApiTests
    {
        [Fact]
        public async Task Refused_licence_is_invalid_with_the_connection_limit_message_and_no_entitlements()
        {
            using (new ApiStandIn())
            {
                // ApiStandIn refuses the licence: the result is invalid, has no entitlements,
                // shows the connection-limit message and keeps the server's reason, Forbidden
                // being the reason phrase of HTTP 403.
                var result = await LicenseService.ValidateAndLogConnectionAsync();
                Assert.False(result.IsValid);
                Assert.Null(result.Entitlements);
                Assert.Equal(ModuleLoaderMessages.ConnectionLimitReached, result.Message);
                Assert.Equal("Validation failed: Forbidden", result.LicenseMessage);
            }
        }

        [Fact]
        public async Task Unreachable_api_is_invalid_with_the_unable_to_validate_message()
        {
            using (new UnreachableApi())
            {
                var result = await LicenseService.ValidateAndLogConnectionAsync();
                Assert.False(result.IsValid);
                Assert.Null(result.Entitlements);
                // The message is the unable-to-validate text, a colon and a space, then the
                // failure's own detail.
                Assert.StartsWith(UiConstants.UnableToValidateLicense + ": ", result.Message);
            }
        }
    }
}
