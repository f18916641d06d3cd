/*
 * Keeps the shared AppState's record of the current plugin identity and its access to one database
 * in line with what RemoteConfigService reports. Every public call re-reads the identity and
 * stores it in the state before using it. RefreshCurrentDatabaseAccessAsync writes either a known
 * access summary or, once its retries fail, an unknown state that withholds configuration and
 * access management. Member changes are sent first and then followed by the same refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElroRia.Models;

namespace ElroRia.Services
{
    internal sealed class AccessControlService
    {
        /// <summary>
        /// This counts every try, including the first. With 2, a single failure waits
        /// RefreshRetryDelay once, and a second failure gives up.
        /// </summary>
        private const int RefreshAccessAttempts = 2;
        private static readonly TimeSpan RefreshRetryDelay = TimeSpan.FromMilliseconds(300);
        private const string AccessStateUnavailableMessage =
            "Could not verify database access state. Shared configuration and access management are temporarily unavailable. Please try again.";

        private readonly AppState _state;

        public AccessControlService(AppState state)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            // The identity is stored at construction, so the state holds it before any refresh
            // runs.
            _state.PluginIdentity = PluginIdentityService.GetCurrentIdentity();
        }

        public string GetCurrentPluginIdentity()
        {
            var identity = PluginIdentityService.GetCurrentIdentity();
            _state.PluginIdentity = identity;
            return identity;
        }

        /// <summary>
        /// This resets to the neutral no-database state. Unlike ApplyUnknownAccessState, it leaves
        /// no error message and does not touch the identity.
        /// </summary>
        public void ClearCurrentDatabaseAccess()
        {
            _state.CurrentDatabaseRole = null;
            _state.IsDatabaseAccessControlled = false;
            _state.IsDatabaseAccessStateKnown = false;
            _state.DatabaseAccessStateError = null;
            _state.CanConfigureSharedConfiguration = false;
            _state.CanManageDatabaseAccess = false;
        }

        private void ApplyKnownAccessState(string identity, RemoteConfigService.DatabaseAccessSummary summary)
        {
            // An identity supplied by the summary takes precedence over the one read locally.
            _state.PluginIdentity = summary?.PluginIdentity ?? identity;
            _state.CurrentDatabaseRole = summary?.Role;
            _state.IsDatabaseAccessControlled = summary?.IsAccessControlled ?? false;
            _state.IsDatabaseAccessStateKnown = true;
            _state.DatabaseAccessStateError = null;
            _state.CanConfigureSharedConfiguration = summary?.CanConfigure ?? true;
            _state.CanManageDatabaseAccess = summary?.CanManageAccess ?? true;
        }

        /// <summary>
        /// This runs only after every refresh attempt has failed. Both permission flags are forced
        /// off, and DatabaseAccessStateError holds the reason.
        /// </summary>
        private void ApplyUnknownAccessState(string identity, string errorMessage)
        {
            _state.PluginIdentity = identity;
            _state.CurrentDatabaseRole = null;
            _state.IsDatabaseAccessControlled = false;
            _state.IsDatabaseAccessStateKnown = false;
            _state.DatabaseAccessStateError = errorMessage;
            _state.CanConfigureSharedConfiguration = false;
            _state.CanManageDatabaseAccess = false;
        }

        public async Task RefreshCurrentDatabaseAccessAsync(string serverName, string databaseName)
        {
            var identity = GetCurrentPluginIdentity();
            // A blank server means no database is selected, so the state is cleared and the method
            // returns without contacting the server or throwing.
            if (string.IsNullOrWhiteSpace(serverName))
            {
                ClearCurrentDatabaseAccess();
                return;
            }

            Exception lastException = null;
            for (var attempt = 1; attempt <= RefreshAccessAttempts; attempt++)
            {
                try
                {
                    var summary = await RemoteConfigService.GetCurrentAccessSummaryAsync(serverName, databaseName, identity);
                    ApplyKnownAccessState(identity, summary);
                    return;
                }
                catch (Exception ex)
                {
                    // Only the latest failure is kept, and it becomes the inner exception if every
                    // attempt fails.
                    lastException = ex;
                    if (attempt < RefreshAccessAttempts)
                    {
                        await Task.Delay(RefreshRetryDelay);
                    }
                }
            }

            // The state is set before throwing, so callers that catch the exception still see
            // IsDatabaseAccessStateKnown as false and both permissions denied.
            ApplyUnknownAccessState(identity, AccessStateUnavailableMessage);
            throw new InvalidOperationException(AccessStateUnavailableMessage, lastException);
        }

        public Task<IReadOnlyList<RemoteConfigService.AccessMember>> GetMembersAsync(string serverName, string databaseName)
        {
            return RemoteConfigService.GetDatabaseMembersAsync(serverName, databaseName, GetCurrentPluginIdentity());
        }

        public Task<IReadOnlyList<RemoteConfigService.AccessHistoryItem>> GetHistoryAsync(string serverName, string databaseName, int limit = 100)
        {
            return RemoteConfigService.GetDatabaseAccessHistoryAsync(serverName, databaseName, GetCurrentPluginIdentity(), limit);
        }

        public async Task UpsertMemberAsync(string serverName, string databaseName, string targetIdentity, string role)
        {
            await RemoteConfigService.UpsertDatabaseMemberAsync(serverName, databaseName, GetCurrentPluginIdentity(), targetIdentity, role);
            // The refresh picks up the caller's own role in case the change affected it. If the
            // refresh throws, the member change has already been sent.
            await RefreshCurrentDatabaseAccessAsync(serverName, databaseName);
        }

        public async Task RemoveMemberAsync(string serverName, string databaseName, string targetIdentity)
        {
            await RemoteConfigService.RemoveDatabaseMemberAsync(serverName, databaseName, GetCurrentPluginIdentity(), targetIdentity);
            await RefreshCurrentDatabaseAccessAsync(serverName, databaseName);
        }
    }
}
