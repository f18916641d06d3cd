/*
 * Gets Entra ID access tokens for the scope built from AzureDatabricksResourceId, signing in
 * through an interactive browser credential. A persisted authentication record lets later runs
 * reuse the cached account without a new prompt. GetTokenAsync serializes callers on a semaphore,
 * builds the credential lazily from any record on disk, and runs the browser sign-in once when no
 * record exists, saving the result. Reset clears both the in-memory state and the file, so the
 * next token request starts a fresh sign-in.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;

namespace ElroRia.Services.Lakebase
{
    public sealed class EntraDatabricksTokenProvider
    {
        public const string AzureDatabricksResourceId = "2ff814a6-3304-4ab8-85cb-cd0e6f879c1d";
        /// <summary>
        /// The ".default" suffix requests the resource's statically configured permissions rather
        /// than individual scopes.
        /// </summary>
        private static readonly string[] Scopes = new[] { AzureDatabricksResourceId + "/.default" };

        private const string CacheName = "ElroRia.Lakebase";
        private readonly string _recordPath;
        /// <summary>
        /// Single-slot gate, so concurrent callers never launch two browser sign-ins or race on
        /// _record and _credential.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        private InteractiveBrowserCredential _credential;
        private AuthenticationRecord _record;

        public EntraDatabricksTokenProvider()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElroRia", "lakebase-oauth", "auth-record.json"))
        {
        }

        public EntraDatabricksTokenProvider(string recordPath)
        {
            _recordPath = recordPath ?? throw new ArgumentNullException(nameof(recordPath));
        }

        /// <summary>
        /// UPN of the signed-in account, or null when no sign-in is cached.
        /// </summary>
        public string Account => _record?.Username ?? TryLoadRecord()?.Username;

        /// <summary>
        /// When no record is held in memory, this reads the file on every access without caching
        /// the result.
        /// </summary>
        public bool HasCachedSignIn => _record != null || TryLoadRecord() != null;

        public async Task<string> GetTokenAsync(CancellationToken ct = default)
        {
            // Waits outside the try, so a cancelled wait never reaches the finally and never
            // releases a slot it did not take.
            await _gate.WaitAsync(ct);
            try
            {
                var credential = GetOrCreateCredential();

                // Happens only when neither memory nor disk holds a record; AuthenticateAsync
                // opens the browser prompt.
                if (_record == null)
                {
                    _record = await credential
                        .AuthenticateAsync(new TokenRequestContext(Scopes), ct);
                    TrySaveRecord(_record);
                }

                // After sign-in, token requests are served from the credential's own cache when
                // they can be.
                var token = await credential
                    .GetTokenAsync(new TokenRequestContext(Scopes), ct);
                return token.Token;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Forgets the record and cached credential so the next call triggers a
        /// fresh browser sign-in.
        /// </summary>
        public void Reset()
        {
            _record = null;
            _credential = null;
            try
            {
                if (File.Exists(_recordPath))
                {
                    // Deleting the file matters because GetOrCreateCredential would otherwise
                    // reload the record and keep the old account.
                    File.Delete(_recordPath);
                }
            }
            catch (Exception)
            {
                // Non-fatal: a leftover record simply pins the next sign-in to the same account.
            }
        }

        private InteractiveBrowserCredential GetOrCreateCredential()
        {
            if (_credential != null)
            {
                return _credential;
            }

            // The record is read only here, when the credential is first built; later changes to
            // the file are not picked up until Reset.
            _record = _record ?? TryLoadRecord();

            var options = new InteractiveBrowserCredentialOptions
            {
                TenantId = "organizations",
                TokenCachePersistenceOptions = new TokenCachePersistenceOptions { Name = CacheName },
                AuthenticationRecord = _record,
                AdditionallyAllowedTenants = { "*" }
            };

            _credential = new InteractiveBrowserCredential(options);
            return _credential;
        }

        private AuthenticationRecord TryLoadRecord()
        {
            try
            {
                if (!File.Exists(_recordPath))
                {
                    return null;
                }

                using (var stream = File.OpenRead(_recordPath))
                {
                    return AuthenticationRecord.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                // An unreadable or corrupt file counts the same as a missing one, so the caller
                // simply prompts again.
                return null;
            }
        }

        private void TrySaveRecord(AuthenticationRecord record)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_recordPath));
                // File.Create truncates any existing record, so the file always holds the latest
                // sign-in.
                using (var stream = File.Create(_recordPath))
                {
                    record.Serialize(stream);
                }
            }
            catch (Exception)
            {
                // Non-fatal: the next sign-in simply starts from scratch.
            }
        }
    }
}
