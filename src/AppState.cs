using ElroRia.Models;

namespace ElroRia
{
    /// <summary>
    /// The session's connection settings and what the connect, access and licence checks found.
    /// One instance lives for the add-in's lifetime (ThisAddIn.State).
    /// </summary>
    public class AppState
    {
        // Connection settings, as the connect dialog fills them.
        public string ServerType { get; set; }
        public string SqlServer { get; set; }
        public string Database { get; set; }
        public string AuthMode { get; set; }
        public string SqlUser { get; set; }
        public string SqlPassword { get; set; }
        public string EncryptMode { get; set; }
        public bool TrustServerCertificate { get; set; }
        public string DatabricksHttpPath { get; set; }
        public bool VerboseLogging { get; set; }

        // Set by AuthService.ConnectAsync.
        public bool IsConnected { get; set; }
        public string Upn { get; set; }
        public string EngineEdition { get; set; }
        public bool HasInteractiveMfaSession { get; set; }
        public string InteractiveMfaAccount { get; set; }

        public EntityInfo CurrentEntity { get; set; }

        // Set by AccessControlService from the setup API.
        public string PluginIdentity { get; set; }
        public string CurrentDatabaseRole { get; set; }
        public bool IsDatabaseAccessStateKnown { get; set; }
        public bool IsDatabaseAccessControlled { get; set; }
        public string DatabaseAccessStateError { get; set; }
        public bool CanConfigureSharedConfiguration { get; set; }
        public bool CanManageDatabaseAccess { get; set; }

        // Licence and version checks.
        public Entitlements Entitlements { get; set; } = Entitlements.Free();
        public bool UpdateAvailable { get; set; }
        public bool UpdateRequired { get; set; }
        public string LatestVersion { get; set; }
        public string LicenseMessage { get; set; }
        public System.Collections.Generic.List<BroadcastMessage> BroadcastMessages { get; set; } = new System.Collections.Generic.List<BroadcastMessage>();
    }
}
