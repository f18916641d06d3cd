using System;
using System.IO;
using System.Threading.Tasks;
using ElroRia.Backend;
using Npgsql;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElroRia.Tests
{
    /// <summary>The CI's PostgreSQL (ELRORIA_TEST_PG), with a fresh database per test.</summary>
    internal static class Pg
    {
        public static NpgsqlConnectionStringBuilder Server =>
            new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ELRORIA_TEST_PG")
                ?? throw new InvalidOperationException("Set ELRORIA_TEST_PG to a PostgreSQL connection string (.ci/run does)."));

        /// <summary>Creates an empty database, runs the setup SQL in it, and returns its name.</summary>
        public static string CreateDatabase(string setupSql = null)
        {
            string name = "elroria_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute(Server.ConnectionString, $"CREATE DATABASE {name}");
            if (setupSql != null) Execute(ConnectionString(name), setupSql);
            return name;
        }

        public static string ConnectionString(string database)
        {
            var csb = Server;
            csb.Database = database;
            return csb.ConnectionString;
        }

        public static void Execute(string connectionString, string sql)
        {
            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn)) cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string database, string sql)
        {
            using (var conn = new NpgsqlConnection(ConnectionString(database)))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn)) return cmd.ExecuteScalar();
            }
        }

        /// <summary>Fills State as the connect dialog does for a password login to this server.</summary>
        public static void FillState(AppState state, string database, string password = null)
        {
            var csb = Server;
            state.ServerType = "PostgreSql";
            state.SqlServer = csb.Host + ":" + csb.Port;
            state.Database = database;
            state.AuthMode = "PASSWORD";
            state.SqlUser = csb.Username;
            state.SqlPassword = password ?? csb.Password;
            state.EncryptMode = "Optional";
        }
    }

    /// <summary>The vendor API stand-in of stubs/Backend on a free local port, which UiConstants' endpoints then reach.</summary>
    internal sealed class ApiStandIn : IDisposable
    {
        private readonly BackendServer _server;

        public ApiStandIn(string latestVersion = "2.0.0", string minimumVersion = "1.0.0")
        {
            DataDir = Path.Combine(Path.GetTempPath(), "elroria-api-" + Guid.NewGuid().ToString("N"));
            _server = new BackendServer(BackendServer.FindFreePort(), DataDir, latestVersion, minimumVersion);
            _server.Start();
            Environment.SetEnvironmentVariable("ELRORIA_API_BASE", _server.BaseUrl);
        }

        public string DataDir { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ELRORIA_API_BASE", null);
            _server.Dispose();
        }
    }

    internal static class Wpf
    {
        /// <summary>
        /// Runs a job of the add-in; true when it ran until it reached the ribbon or a window, whose
        /// WPF types can't load under Mono (that failure is the one let through).
        /// </summary>
        public static async Task<bool> StopsAtWpf(Func<Task> job)
        {
            try { await job(); return false; }
            catch (Exception ex) when (ex.ToString().Contains("PresentationFramework")) { return true; }
        }
    }

    /// <summary>Excel's part: an application with a workbook, and the add-in started in it.</summary>
    internal sealed class ExcelSession : IDisposable
    {
        public ExcelSession()
        {
            App = new Excel.Application();
            App.Workbooks.Add();
            AddIn = new ThisAddIn { Application = App };
            AddIn.OnStartup();
        }

        public Excel.Application App { get; }
        public ThisAddIn AddIn { get; }
        public Excel.Worksheet ActiveSheet => (Excel.Worksheet)App.ActiveSheet;

        public void Dispose() => AddIn.OnShutdown();
    }
}
