using System;
using System.Linq;

namespace ElroRia
{
    /// <summary>
    /// Shared constants: the Excel colours of ElroRia sheets, user messages, sheet naming, and the
    /// addresses of the vendor's setup API.
    /// </summary>
    public static class UiConstants
    {
        // Excel colours are BGR ints (red + green * 256 + blue * 65536); the brand ones follow the
        // palette of UI/WpfTheme.
        public const int WhiteColor = 0xFFFFFF;
        public const int BrandAccentColor = 0x6BA637;      // #37A66B
        public const int BrandAccentSoftColor = 0xF0F7EA;  // #EAF7F0
        public const int BrandAccentLineColor = 0x2D5314;  // #14532D
        public const int ReadOnlyColumnColor = 0xF2F2F2;   // #F2F2F2
        public const int ReadOnlyTextColor = 0x63554B;     // #4B5563
        public const int DeleteMarkColor = 0xE2E2FD;       // #FDE2E2

        public const string ResponseProcessingError = "The licence server's response could not be processed.";
        public const string UnableToValidateLicense = "Unable to validate licence";

        /// <summary>
        /// An Excel-legal sheet name for a table: without the characters Excel forbids, at most
        /// 31 characters (28 and "..." when longer), and "Data" when nothing is left: the rule
        /// SheetRenderer and ExcelGrid's sheet lookups use.
        /// </summary>
        public static string SheetNameFor(string name) => ExcelUI.SheetRenderer.TruncateSheetName(name);

        /// <summary>
        /// Base address of the setup API, from the environment variable ELRORIA_API_BASE
        /// (for example http://127.0.0.1:7071). Unset, every call fails as unreachable.
        /// </summary>
        public static string ApiBaseUrl => (Environment.GetEnvironmentVariable("ELRORIA_API_BASE") ?? string.Empty).TrimEnd('/');

        public static string ConfigGetUrl => ApiBaseUrl + "/api/config/get";
        public static string ConfigSaveUrl => ApiBaseUrl + "/api/config/save";
        public static string DatabaseLogConnectionUrl => ApiBaseUrl + "/api/database/log-connection";
        public static string DatabaseRecentConnectionsUrl => ApiBaseUrl + "/api/database/recent-connections?client=excel";
        public static string AccessCurrentRoleUrl => ApiBaseUrl + "/api/access/current-role";
        public static string AccessMembersListUrl => ApiBaseUrl + "/api/access/members/list";
        public static string AccessMemberUpsertUrl => ApiBaseUrl + "/api/access/members/upsert";
        public static string AccessMemberRemoveUrl => ApiBaseUrl + "/api/access/members/remove";
        public static string AccessHistoryUrl => ApiBaseUrl + "/api/access/history?client=excel";
        public static string ConnectEndpoint => ApiBaseUrl + "/api/connect";
        public static string ContactSubmitUrl => ApiBaseUrl + "/api/contact/submit";

        public static string BuildVersionCheckUrl(string appVersion)
            => ApiBaseUrl + "/api/version?clientVersion=" + Uri.EscapeDataString(appVersion ?? string.Empty);
    }
}
