/*
 * Supplies a per-user passphrase, the Base64 text of 32 random bytes, kept in memory and persisted
 * to a key file encrypted with Windows DPAPI in the current-user scope. Get serves the cached
 * value, or else reads and decrypts the file, or else generates a fresh key and tries to write it.
 * Rotate drops the cached value and deletes the file, so the next Get produces a new key. Both
 * public methods hold the same lock, so a Rotate cannot interleave with a read or a creation.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ElroRia.Services.Databricks
{
    public sealed class DatabricksTokenCacheKeyStore
    {
        /// <summary>
        /// 32 bytes encode to a 44-character Base64 passphrase.
        /// </summary>
        private const int KeyByteLength = 32;
        private readonly string _keyFilePath;
        private string _cachedPassphrase;
        private readonly object _gate = new object();

        public DatabricksTokenCacheKeyStore()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElroRia",
                "databricks-oauth",
                "token-cache.key"))
        {
        }

        public DatabricksTokenCacheKeyStore(string keyFilePath)
        {
            if (string.IsNullOrWhiteSpace(keyFilePath))
            {
                throw new ArgumentException("keyFilePath is required.", "keyFilePath");
            }
            _keyFilePath = keyFilePath;
        }

        public string Get()
        {
            lock (_gate)
            {
                if (_cachedPassphrase != null)
                {
                    return _cachedPassphrase;
                }
                // A missing, empty or undecryptable file (for example one protected under another
                // Windows user) makes TryRead return null, so a new key is generated and
                // overwrites that file.
                _cachedPassphrase = TryRead() ?? CreateAndTryPersist();
                return _cachedPassphrase;
            }
        }

        public void Rotate()
        {
            lock (_gate)
            {
                _cachedPassphrase = null;
                try
                {
                    if (File.Exists(_keyFilePath))
                    {
                        // Delete failures are swallowed, so if the file survives, the next Get
                        // decrypts it and reuses the old key.
                        File.Delete(_keyFilePath);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private string TryRead()
        {
            try
            {
                if (!File.Exists(_keyFilePath))
                {
                    return null;
                }
                var protectedBytes = File.ReadAllBytes(_keyFilePath);
                if (protectedBytes.Length == 0)
                {
                    return null;
                }
                var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(raw);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string CreateAndTryPersist()
        {
            var raw = new byte[KeyByteLength];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(raw);
            }

            try
            {
                var directory = Path.GetDirectoryName(_keyFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_keyFilePath, protectedBytes);
            }
            catch (Exception)
            {
                // Persistence failure is non-fatal: the in-memory value
                // still gives us a useful cache for the workbook session.
            }

            // The key is returned even when writing failed; it then lives only in this instance's
            // cache.
            return Convert.ToBase64String(raw);
        }
    }
}
