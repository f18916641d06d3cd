/*
 * Fixed user-facing texts for the licence check's outcome and for a refused licence-server
 * connection, kept as constants so callers share the wording.
 */
namespace ElroRia.Services
{
    /// <summary>Texts of the licence check's outcome (LicenseService).</summary>
    public static class BackgroundCheckMessages
    {
        public const string LoginSuccess = "Licence validated.";
        public const string LoginFailed = "Licence validation failed.";
    }

    public static class ModuleLoaderMessages
    {
        public const string ConnectionLimitReached = "The licence server refused the connection: no licence is available for this user, or its connection limit is reached.";
    }
}
