using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using ElroRia.Models;
using ElroRia.Services;
using WinFormsIWin32Window = System.Windows.Forms.IWin32Window;

namespace ElroRia.UI
{
    /// <summary>
    /// The connect dialog: edits the connection fields of AppState, tests them, lists databases
    /// and connects through AuthService. Opened from the ribbon's Connect button.
    /// </summary>
    internal partial class SettingsWindow : Window
    {
        private static readonly string[] EncryptModes = { "Mandatory", "Optional", "Strict" };

        private readonly AppState _state;
        private readonly AuthService _auth;
        private readonly ConnectionMruStore _mru = new ConnectionMruStore();
        private bool _connected;
        private bool _busy;

        public SettingsWindow(AppState state, AuthService auth)
        {
            InitializeComponent();
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));

            ServerTypeComboBox.ItemsSource = new[] { ServerTypes.SqlServer, ServerTypes.PostgreSql, ServerTypes.Databricks, ServerTypes.Lakebase }
                .Select(type => new Option(type, ServerTypes.DisplayName(type)))
                .ToList();
            EncryptComboBox.ItemsSource = EncryptModes;

            Fill(state.ServerType, state.SqlServer, state.Database, state.AuthMode, state.SqlUser, state.SqlPassword,
                state.EncryptMode, state.TrustServerCertificate, state.DatabricksHttpPath);
            // A password remembered for this login stays remembered when the prefilled fields are
            // connected again.
            RememberPasswordCheckBox.IsChecked =
                _mru.FindForLogin(state.ServerType, state.SqlServer, state.AuthMode, state.SqlUser)?.ProtectedPassword != null;

            foreach (ConnectionMruEntry entry in _mru.Load())
                RecentComboBox.Items.Add(new RecentItem(entry));

            // A running connect or test cannot be abandoned half way, so closing waits for it.
            Closing += (_, e) => e.Cancel = _busy;
            Loaded += OnLoadedAsync;
        }

        /// <summary>Shows the dialog and returns true when it connected.</summary>
        public static bool Show(WinFormsIWin32Window owner, AppState state, AuthService auth)
        {
            var window = new SettingsWindow(state, auth);
            return WpfDialogHost.ShowDialog(window, owner) == true && window._connected;
        }

        // The account's online history is added after the local list, skipping connections the
        // local list already holds.
        private async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                var remote = await RemoteConfigService.GetRecentConnectionsForUserAsync(PluginIdentityService.GetCurrentIdentity());
                foreach (var connection in remote)
                {
                    bool known = RecentComboBox.Items.OfType<RecentItem>().Any(item =>
                        item.Local != null &&
                        SameText(item.Local.Server, connection.DatabaseServer) &&
                        SameText(item.Local.Database, connection.DatabaseName));
                    if (!known)
                        RecentComboBox.Items.Add(new RecentItem(connection));
                }
            }
            catch (Exception)
            {
                // The online history is a convenience; the local list still works without it.
            }
        }

        private string SelectedServerType => (ServerTypeComboBox.SelectedItem as Option)?.Value ?? ServerTypes.SqlServer;

        private string SelectedAuthMode => (AuthModeComboBox.SelectedItem as Option)?.Value ?? string.Empty;

        private string SelectedEncryptMode => EncryptComboBox.SelectedItem as string ?? "Mandatory";

        // User and password are sent only by the modes that use them, so a stale secret left in
        // the box (e.g. a PAT when switching to OAuth) is never passed on.
        private string EnteredUser => NeedsCredentials(SelectedAuthMode) ? (UserTextBox.Text ?? string.Empty).Trim() : string.Empty;

        private string EnteredPassword => NeedsCredentials(SelectedAuthMode) ? SqlPasswordBox.Password : string.Empty;

        private string EnteredHttpPath => UsesHttpPath(SelectedServerType) ? (HttpPathTextBox.Text ?? string.Empty).Trim() : string.Empty;

        private string EnteredDatabase => (DatabaseComboBox.Text ?? string.Empty).Trim();

        private void Fill(string serverType, string server, string database, string authMode, string user,
            string password, string encryptMode, bool trustServerCertificate, string httpPath)
        {
            // The server type goes first: its handler reloads the authentication modes the
            // engine accepts, and the mode is chosen from that list.
            string type = ServerTypes.Normalize(serverType);
            ServerTypeComboBox.SelectedItem = ServerTypeComboBox.Items.OfType<Option>().First(option => option.Value == type);
            SelectAuthMode(authMode);
            ServerTextBox.Text = server ?? string.Empty;
            DatabaseComboBox.Text = database ?? string.Empty;
            UserTextBox.Text = user ?? string.Empty;
            SqlPasswordBox.Password = password ?? string.Empty;
            HttpPathTextBox.Text = httpPath ?? string.Empty;
            TrustServerCertificateCheckBox.IsChecked = trustServerCertificate;

            // ToEncryptOption is the mapping AuthService uses, so aliases such as "False" or a
            // blank mode land on the same choice here.
            SqlConnectionEncryptOption option = ConnectionStringImporter.ToEncryptOption(encryptMode);
            EncryptComboBox.SelectedItem = option.Equals(SqlConnectionEncryptOption.Strict) ? "Strict"
                : option.Equals(SqlConnectionEncryptOption.Optional) ? "Optional" : "Mandatory";
        }

        private void SelectAuthMode(string authMode)
        {
            var modes = (Option[])AuthModeComboBox.ItemsSource;
            // An unknown or blank mode falls back to the engine's first (default) mode.
            AuthModeComboBox.SelectedItem =
                modes.FirstOrDefault(mode => SameText(mode.Value, authMode)) ?? modes[0];
        }

        // The modes AuthService accepts for each engine (ApplyAuthMode, the PostgreSQL and
        // Databricks builders, and the Lakebase Entra sign-in).
        private static Option[] AuthModesFor(string serverType)
        {
            switch (ServerTypes.Normalize(serverType))
            {
                case ServerTypes.PostgreSql:
                    return new[] { new Option("PASSWORD", "Password") };
                case ServerTypes.Databricks:
                    return new[] { new Option("PAT", "Personal access token"), new Option("OAUTH", "OAuth (browser sign-in)") };
                case ServerTypes.Lakebase:
                    return new[] { new Option("MFA", "Microsoft Entra (browser sign-in)") };
                default:
                    return new[]
                    {
                        new Option("MFA", "Microsoft Entra MFA (interactive)"),
                        new Option("SQL", "SQL Server authentication"),
                        new Option("WINDOWS", "Windows authentication"),
                        new Option("PASSWORD", "Microsoft Entra password"),
                        new Option("SPN", "Service principal (client ID / secret)"),
                        new Option("MSI", "Managed identity"),
                        new Option("DEFAULT", "Microsoft Entra default credentials")
                    };
            }
        }

        private static bool NeedsCredentials(string authMode)
        {
            string mode = (authMode ?? string.Empty).ToUpperInvariant();
            return mode == "SQL" || mode == "PASSWORD" || mode == "SPN" || mode == "PAT";
        }

        private static bool UsesHttpPath(string serverType) =>
            serverType == ServerTypes.Databricks || serverType == ServerTypes.Lakebase;

        private void ServerTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string type = SelectedServerType;
            string previousMode = SelectedAuthMode;
            AuthModeComboBox.ItemsSource = AuthModesFor(type);
            SelectAuthMode(previousMode);

            // Databricks needs the warehouse HTTP path; Lakebase the workspace host that owns
            // the compute. Encryption settings apply to SQL Server and PostgreSQL only.
            Visibility pathVisibility = UsesHttpPath(type) ? Visibility.Visible : Visibility.Collapsed;
            HttpPathLabel.Visibility = pathVisibility;
            HttpPathTextBox.Visibility = pathVisibility;
            HttpPathLabel.Text = type == ServerTypes.Lakebase ? "Workspace:" : "HTTP path:";
            bool encrypts = type == ServerTypes.SqlServer || type == ServerTypes.PostgreSql;
            EncryptComboBox.IsEnabled = encrypts;
            TrustServerCertificateCheckBox.IsEnabled = encrypts;
        }

        private void AuthModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool credentials = NeedsCredentials(SelectedAuthMode);
            UserTextBox.IsEnabled = credentials;
            SqlPasswordBox.IsEnabled = credentials;
            RememberPasswordCheckBox.IsEnabled = credentials;
        }

        private void RecentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(RecentComboBox.SelectedItem is RecentItem item))
                return;

            SetStatus(null, null);
            if (item.Local != null)
            {
                ConnectionMruEntry entry = item.Local;
                // Null when no password was remembered or it cannot be read on this account.
                string password = _mru.TryUnprotectPassword(entry);
                Fill(entry.ServerType, entry.Server, entry.Database, entry.AuthMode, entry.Username, password,
                    entry.EncryptMode, entry.TrustServerCertificate, entry.HttpPath);
                RememberPasswordCheckBox.IsChecked = password != null;
            }
            else
            {
                // The online history only knows the server and database.
                ServerTextBox.Text = item.Remote.DatabaseServer ?? string.Empty;
                DatabaseComboBox.Text = item.Remote.DatabaseName ?? string.Empty;
            }
        }

        private void LoadConnectionStringButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new LoadConnectionStringWindow { Owner = this };
            if (window.ShowDialog() != true || window.Result == null)
                return;

            ConnectionStringImportResult result = window.Result;
            Fill(result.ServerType, result.Server, result.Database, result.AuthMode, result.Username, result.Password,
                result.EncryptMode, result.TrustServerCertificate, result.HttpPath);
            SetStatus("Connection string loaded.", WpfTheme.TextMutedBrush);
        }

        private async void ListDatabasesButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckServerEntered()) return;
            try
            {
                SetBusy(true, "Loading databases...");
                // No initial catalog, so the whole server's list is returned rather than only the
                // database already typed.
                var names = await _auth.GetDatabasesAsync(
                    ServerTextBox.Text.Trim(), SelectedAuthMode, EnteredUser, EnteredPassword, null,
                    SelectedEncryptMode, TrustServerCertificateCheckBox.IsChecked == true, SelectedServerType, EnteredHttpPath);
                string typed = DatabaseComboBox.Text;
                DatabaseComboBox.ItemsSource = names;
                DatabaseComboBox.Text = typed;
                SetStatus(names.Count + " database(s) found.", WpfTheme.SuccessBrush);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, WpfTheme.ErrorBrush);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckServerEntered()) return;
            try
            {
                SetBusy(true, "Testing connection...");
                string database = EnteredDatabase;
                string user = await _auth.TestServerConnectionAsync(
                    ServerTextBox.Text.Trim(), SelectedAuthMode, EnteredUser, EnteredPassword,
                    SelectedEncryptMode, TrustServerCertificateCheckBox.IsChecked == true, SelectedServerType, EnteredHttpPath,
                    database.Length == 0 ? null : database);
                SetStatus(string.IsNullOrWhiteSpace(user) ? "Connection succeeded." : "Connection succeeded as " + user + ".",
                    WpfTheme.SuccessBrush);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, WpfTheme.ErrorBrush);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckServerEntered()) return;

            // AuthService reads the connection from State, so the fields are written there first.
            // On failure ConnectAsync leaves IsConnected false.
            string password = EnteredPassword;
            _state.ServerType = SelectedServerType;
            _state.SqlServer = ServerTextBox.Text.Trim();
            _state.Database = EnteredDatabase;
            _state.AuthMode = SelectedAuthMode;
            _state.SqlUser = EnteredUser;
            _state.SqlPassword = password;
            _state.EncryptMode = SelectedEncryptMode;
            _state.TrustServerCertificate = TrustServerCertificateCheckBox.IsChecked == true;
            _state.DatabricksHttpPath = EnteredHttpPath;

            try
            {
                SetBusy(true, "Connecting...");
                await _auth.ConnectAsync();
            }
            catch (Exception ex)
            {
                SetBusy(false);
                SetStatus(ex.Message, WpfTheme.ErrorBrush);
                return;
            }

            try
            {
                _mru.Upsert(new ConnectionMruEntry
                {
                    ServerType = _state.ServerType,
                    Server = _state.SqlServer,
                    Database = _state.Database,
                    HttpPath = _state.DatabricksHttpPath,
                    AuthMode = _state.AuthMode,
                    Username = _state.SqlUser,
                    EncryptMode = _state.EncryptMode,
                    TrustServerCertificate = _state.TrustServerCertificate
                }, password, RememberPasswordCheckBox.IsChecked == true);
            }
            catch (Exception)
            {
                // The recent list is a convenience; failing to record it must not undo a
                // successful connection.
            }

            _connected = true;
            SetBusy(false);
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private bool CheckServerEntered()
        {
            if (!string.IsNullOrWhiteSpace(ServerTextBox.Text)) return true;
            SetStatus("Enter a server.", WpfTheme.ErrorBrush);
            ServerTextBox.Focus();
            return false;
        }

        private void SetBusy(bool busy, string statusText = null)
        {
            _busy = busy;
            // Disabling the root grid disables every input and button at once; each control's
            // own IsEnabled is kept for when the grid is enabled again.
            ((UIElement)Content).IsEnabled = !busy;
            Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
            if (statusText != null)
                SetStatus(statusText, WpfTheme.AccentDarkBrush);
        }

        private void SetStatus(string text, Brush brush)
        {
            StatusTextBlock.Text = text ?? string.Empty;
            StatusTextBlock.Foreground = brush ?? WpfTheme.TextMutedBrush;
            StatusTextBlock.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static bool SameText(string a, string b) =>
            string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>A combo value with its display label.</summary>
        private sealed class Option
        {
            public Option(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; }
            public string Label { get; }

            public override string ToString() => Label;
        }

        /// <summary>One row of the recent list: a local entry or an online-history connection.</summary>
        private sealed class RecentItem
        {
            public RecentItem(ConnectionMruEntry local)
            {
                Local = local;
                Label = ServerTypes.DisplayName(local.ServerType) + " - " + Describe(local.Server, local.Database) +
                        (string.IsNullOrWhiteSpace(local.Username) ? string.Empty : " (" + local.Username + ")");
            }

            public RecentItem(RemoteConfigService.RecentDatabaseConnection remote)
            {
                Remote = remote;
                Label = Describe(remote.DatabaseServer, remote.DatabaseName) + " (online history)";
            }

            public ConnectionMruEntry Local { get; }
            public RemoteConfigService.RecentDatabaseConnection Remote { get; }
            public string Label { get; }

            public override string ToString() => Label;

            private static string Describe(string server, string database) =>
                string.IsNullOrWhiteSpace(database) ? server : server + " / " + database;
        }
    }
}
