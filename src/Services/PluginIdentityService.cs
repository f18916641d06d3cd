/*
 * Works out who is running the plugin: a user@domain identity from the environment, an email-like
 * principal name, and a lowercase company key. The email comes from up to three sources tried in
 * turn. Each source catches its own exceptions and returns null, so the ?? chains fall through to
 * the next source and finally to the environment's domain. The shared IsEmail check gates every
 * source, so a value counts only if it contains '@'.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace ElroRia.Services
{
    /// <summary>
    /// Plugin-level identity for shared setup (MasterConfig) and database access APIs.
    /// </summary>
    internal static class PluginIdentityService
    {
        /// <summary>
        /// Name format passed to GetUserNameEx to ask for the user principal name.
        /// </summary>
        private const int NameUserPrincipal = 8;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetUserNameEx(int nameFormat, System.Text.StringBuilder lpNameBuffer, ref uint lpnSize);

        public static string GetCurrentIdentity()
        {
            // Both values are trimmed and may be null. A blank user gives "unknown". A blank
            // domain gives the bare user, so user "user1" with domain "" gives "user1", while
            // domain "CORP" gives "user1@CORP".
            var user = Environment.UserName?.Trim();
            var domain = Environment.UserDomainName?.Trim();

            if (string.IsNullOrWhiteSpace(user))
            {
                return "unknown";
            }

            return string.IsNullOrWhiteSpace(domain)
                ? user
                : $"{user}@{domain}";
        }

        /// <summary>
        /// Returns an Entra/Azure AD UPN (email) when the user is signed into Office,
        /// otherwise null. Never returns the local Windows account name.
        /// </summary>
        public static string TryGetEmail()
        {
            // The first source that yields a string containing '@' wins, and later sources are not
            // queried.
            return TryGetEmailViaUpnApi()
                ?? TryGetEmailViaWindowsClaims()
                ?? TryGetEmailViaOfficeRegistry();
        }

        private static string TryGetEmailViaUpnApi()
        {
            try
            {
                // size is the buffer capacity going in and is updated by the call through ref. A
                // name longer than 256 characters makes the call report failure, and this source
                // returns null.
                var size = 256u;
                var buffer = new System.Text.StringBuilder((int)size);
                if (!GetUserNameEx(NameUserPrincipal, buffer, ref size))
                {
                    return null;
                }

                var upn = buffer.ToString().Trim();
                return IsEmail(upn) ? upn : null;
            }
            catch
            {
                return null;
            }
        }

        private static string TryGetEmailViaWindowsClaims()
        {
            try
            {
                // Takes the upn claim of the current Windows token. A missing claim gives null,
                // which IsEmail rejects.
                var upn = WindowsIdentity.GetCurrent()
                    .Claims
                    .FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn")
                    ?.Value;

                return IsEmail(upn) ? upn : null;
            }
            catch
            {
                return null;
            }
        }

        private static string TryGetEmailViaOfficeRegistry()
        {
            try
            {
                using var identities = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Office\16.0\Common\Identity\Identities");
                if (identities == null)
                {
                    return null;
                }

                // Subkeys are walked in the order the registry returns them, and the first one
                // holding a string EmailAddress containing '@' is returned. Non-string values fail
                // the pattern match and are skipped.
                foreach (var name in identities.GetSubKeyNames())
                {
                    using var key = identities.OpenSubKey(name);
                    if (key?.GetValue("EmailAddress") is string email && IsEmail(email))
                    {
                        return email;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public static string TryGetCompany()
        {
            var email = TryGetEmailViaUpnApi()
                ?? TryGetEmailViaWindowsClaims()
                ?? TryGetEmailViaOfficeRegistry();

            if (email != null)
            {
                var domain = email.Split('@').LastOrDefault()?.ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(domain))
                {
                    return domain;
                }
            }

            // Used when no email source succeeds or the domain part is empty. The result is
            // "unknown" only when UserDomainName is null.
            return Environment.UserDomainName?.ToLowerInvariant() ?? "unknown";
        }

        /// <summary>
        /// Only the presence of '@' is checked, so even "@" alone passes.
        /// </summary>
        private static bool IsEmail(string value) =>
            !string.IsNullOrWhiteSpace(value) && value.Contains("@");
    }
}
