using System;
using System.Linq;
using System.Threading.Tasks;
using ElroRia.Common;
using ElroRia.ExcelUI;
using ElroRia.Models;
using ElroRia.Services;
using ElroRia.Services.Databricks;
using ElroRia.Services.Postgres;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia
{
    /// <summary>
    /// The add-in's start: creates the session's services when Excel fires Startup, joins them to
    /// Excel's events, and runs the licence and version checks in the background.
    /// </summary>
    /// <remarks>
    /// This class's own methods name no WPF type (Ribbon holds one): the ribbon and the dialogs
    /// are reached through lambdas and small helpers, so the start also runs where WPF can't.
    /// </remarks>
    public partial class ThisAddIn
    {
        public static AppState State { get; private set; }
        public static AuthService Auth { get; private set; }
        internal static AccessControlService Access { get; private set; }
        public static ConfigService Config { get; private set; }
        public static IDataService Data { get; private set; }
        public static ExcelGrid Grid { get; private set; }
        public static ILog Log { get; private set; }

        /// <summary>The background licence and version checks started by Startup.</summary>
        public Task BackgroundChecks { get; private set; } = Task.CompletedTask;

        private void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            State = new AppState();
            Auth = new AuthService(State);
            Access = new AccessControlService(State);
            Config = new ConfigService();
            Log = new ExcelStatusLogger(Application, State.VerboseLogging);
            Data = new RoutingDataService(
                State,
                new SqlDataService(State, Auth, Log, Config),
                () => new DatabricksDataService(State, Auth.CreateDatabricksConnectionAsync, Log, Config),
                () => new PostgresDataService(CreatePostgresSession(), Auth.CreatePostgresConnectionAsync, Log));
            Grid = new ExcelGrid(State, Data, Application);

            try { OleMessageFilter.Ensure(); }
            catch (DllNotFoundException) { /* no COM off Windows */ }

            Application.SheetActivate += OnSheetActivate;
            Application.WorkbookBeforeClose += OnWorkbookBeforeClose;

            BackgroundChecks = Task.WhenAll(CheckLicenceAsync(), VersionCheckService.RefreshAsync(State, InvalidateUpdateState));
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Application.SheetActivate -= OnSheetActivate;
            Application.WorkbookBeforeClose -= OnWorkbookBeforeClose;
            try { OleMessageFilter.Revoke(); }
            catch (DllNotFoundException) { }
            Data?.Dispose();
        }

        protected override object CreateRibbonExtensibilityObject() => CreateRibbon();

        private static object CreateRibbon() => new Ribbon();

        /// <summary>The PostgreSQL service's view of the session; a table with no saved configuration has none.</summary>
        private static PostgresSessionContext CreatePostgresSession() => new PostgresSessionContext
        {
            Server = () => State.SqlServer,
            Database = () => State.Database,
            Upn = () => State.Upn,
            Secret = () => State.SqlPassword,
            CanConfigureSharedConfiguration = () => State.CanConfigureSharedConfiguration,
            UsersSeeOnlyEnabledTables = () => Config.GetSettings().UsersSeeOnlyEnabledTables,
            GetTableConfig = (schema, table) => Config.HasTableConfig(State.SqlServer, State.Database, schema, table)
                ? Config.GetTableConfig(State.SqlServer, State.Database, schema, table)
                : null
        };

        /// <summary>
        /// The licence check: only a valid answer with verified entitlements lifts the session off
        /// the Free tier; a refused, failed or unverified one leaves it there.
        /// </summary>
        private static async Task CheckLicenceAsync()
        {
            LicenseValidationResult result = await LicenseService.ValidateAndLogConnectionAsync().ConfigureAwait(false);
            State.Entitlements = result.IsValid && result.EntitlementsVerified && result.Entitlements != null
                ? result.Entitlements
                : Entitlements.Free();
            State.LicenseMessage = result.Message;
            var dismissed = BroadcastMessageStore.LoadDismissedIds();
            State.BroadcastMessages = (result.Messages ?? new System.Collections.Generic.List<BroadcastMessage>())
                .Where(m => m?.Id == null || !dismissed.Contains(m.Id))
                .ToList();
            // A result without a version policy (a refused or failed call) leaves the version
            // check's own answer in place.
            if (result.VersionStatus != null && VersionCheckService.Apply(State, result.VersionStatus, result.LatestVersion))
                InvalidateUpdateState();
        }

        private static void InvalidateUpdateState() => Ribbon.Current?.InvalidateUpdateState();

        private void OnSheetActivate(object sheet)
        {
            if (sheet is Excel.Worksheet ws)
                Grid.OnSheetActivated(ws);
        }

        /// <summary>Closing a workbook whose loaded sheets hold uncommitted edits asks first.</summary>
        private void OnWorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            var pending = Grid.SheetsWithPendingChanges(wb);
            if (pending.Count == 0) return;
            cancel = !ConfirmDiscard(
                "These sheets have uncommitted changes: " + string.Join(", ", pending) + ".\r\n\r\n" +
                "Close the workbook and discard them?");
        }

        private static bool ConfirmDiscard(string message)
            => Ribbon.ShowWorkbookConfirm("ElroRia - Unsaved Changes", message, "Discard Changes", "Cancel");
    }
}
