/*
 * Connects to a PostgreSQL server through AuthService and checks what lands in AppState and in a
 * ConnectionMruStore. Each test first gets a database name from Pg.CreateDatabase and has
 * Pg.FillState fill the connection fields. The first test goes through ThisAddIn inside the
 * ApiStandIn and ExcelSession scopes. The other two build their own AppState and AuthService.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ElroRia.Models;
using ElroRia.Services;
using Xunit;

namespace ElroRia.Tests
{
    /// <summary>
    /// Connect to Database against the CI's PostgreSQL, through AuthService and ConnectionMruStore
    /// as the connect dialog (SettingsWindow) calls them.
    /// </summary>
    public class ConnectTests
    {
        [Fact]
        public async Task Connect_to_postgres_fills_the_session_and_the_recent_list_keeps_the_password_protected()
        {
            string db = Pg.CreateDatabase();
            // ThisAddIn.State and ThisAddIn.Auth are used only inside these two using scopes,
            // which are disposed in reverse order when the block ends.
            using (new ApiStandIn())
            using (new ExcelSession())
            {
                AppState state = ThisAddIn.State;
                Pg.FillState(state, db);
                await ThisAddIn.Auth.ConnectAsync();

                Assert.True(state.IsConnected);
                Assert.Equal(Pg.Server.Username, state.Upn);
                Assert.Equal("PostgreSql", state.EngineEdition);

                // The dialog records the connection after a successful connect, with the password
                // when "Remember password" is ticked.
                string path = Path.Combine(Path.GetTempPath(), "elroria-mru-" + Guid.NewGuid().ToString("N"), "recent-connections.json");
                // The file sits in a folder named by a new GUID, so the store cannot pick up
                // another run's entries.
                var mru = new ConnectionMruStore(path);
                mru.Upsert(MruEntry(state), state.SqlPassword, rememberPassword: true);

                ConnectionMruEntry saved = mru.FindForLogin(state.ServerType, state.SqlServer, state.AuthMode, state.SqlUser);
                Assert.NotNull(saved.ProtectedPassword);
                // The raw file text must not contain the plain password; the next assert shows
                // that unprotecting the saved value still gives it back.
                Assert.DoesNotContain(state.SqlPassword, File.ReadAllText(path));
                Assert.Equal(state.SqlPassword, mru.TryUnprotectPassword(saved));

                // Connecting again without "Remember password" replaces the row and drops the password.
                mru.Upsert(MruEntry(state), state.SqlPassword, rememberPassword: false);
                // Both Upserts use the same server type, server, auth mode and user, so the second
                // replaces the first and exactly one entry remains.
                Assert.Single(mru.Load());
                Assert.Null(mru.GetMostRecent().ProtectedPassword);
            }
        }

        [Fact]
        public async Task A_wrong_password_ends_in_the_codes_error_and_clears_the_previous_connection()
        {
            string db = Pg.CreateDatabase();
            // A separate AppState and AuthService, used without the scopes of the first test.
            var state = new AppState();
            var auth = new AuthService(state);
            Pg.FillState(state, db);
            await auth.ConnectAsync();
            Assert.True(state.IsConnected);

            // Only the password changes, so this shows that a failed connect resets IsConnected,
            // Upn and EngineEdition even after an earlier success.
            Pg.FillState(state, db, password: "not-the-password");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.ConnectAsync());

            Assert.StartsWith("PostgreSQL connection failed: ", ex.Message);
            // The error text must not echo the password that was tried.
            Assert.DoesNotContain("not-the-password", ex.Message);
            Assert.False(state.IsConnected);
            Assert.Equal(string.Empty, state.Upn);
            Assert.Equal(string.Empty, state.EngineEdition);
        }

        [Fact]
        public async Task Test_and_list_databases_probe_the_server_without_connecting_the_session()
        {
            string db = Pg.CreateDatabase();
            var state = new AppState();
            var auth = new AuthService(state);
            Pg.FillState(state, db);

            // As the dialog's Test and List buttons call them: List passes no catalog so the
            // whole server is listed.
            string user = await auth.TestServerConnectionAsync(state.SqlServer, state.AuthMode, state.SqlUser, state.SqlPassword,
                state.EncryptMode, false, state.ServerType, string.Empty, db);
            // A null catalog lists the whole server, which must include the new database but not
            // template1.
            var names = await auth.GetDatabasesAsync(state.SqlServer, state.AuthMode, state.SqlUser, state.SqlPassword, null,
                state.EncryptMode, false, state.ServerType, string.Empty);

            Assert.Equal(Pg.Server.Username, user);
            Assert.Contains(db, names);
            Assert.DoesNotContain("template1", names);
            Assert.False(state.IsConnected);
        }

        /// <summary>
        /// The password is not part of the entry; Upsert receives it separately along with the
        /// remember flag.
        /// </summary>
        private static ConnectionMruEntry MruEntry(AppState state) => new ConnectionMruEntry
        {
            ServerType = state.ServerType,
            Server = state.SqlServer,
            Database = state.Database,
            HttpPath = state.DatabricksHttpPath,
            AuthMode = state.AuthMode,
            Username = state.SqlUser,
            EncryptMode = state.EncryptMode,
            TrustServerCertificate = state.TrustServerCertificate
        };
    }
}
