/*
 * Mutable pair of a token string and its expiry time.
 */
using System;

namespace ElroRia.Services.Lakebase
{
    public sealed class LakebaseDatabaseCredential
    {
        public string Token { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }
}
