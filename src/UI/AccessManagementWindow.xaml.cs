/*
 * Shows and edits who may manage shared configuration for one server and database, together with
 * recent access history and one shared visibility setting. Loading the window runs ReloadAsync. It
 * first refreshes the add-in's access state, then fetches members and history at the same time,
 * fills both grids, and sets the lifecycle banner and the status line. The add, remove, import and
 * settings handlers call a service and then reload, or report failure in the status line. Which
 * controls are enabled is recomputed from ThisAddIn.State by SetBusy and ConfigureLifecycleState,
 * and two suppress flags stop handlers from reacting to values the code sets itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElroRia.Services;

namespace ElroRia.UI
{
    internal partial class AccessManagementWindow : Window
    {
        /// <summary>
        /// Passed to every access, config and export call; the constructor turns null into an empty
        /// string.
        /// </summary>
        private readonly string _serverName;
        private readonly string _databaseName;
        /// <summary>
        /// Set while code replaces or clears the members grid, so the selection handler does not
        /// copy a row into the edit fields or change the Remove button during that update.
        /// </summary>
        private bool _suppressMemberSelectionChanged;
        /// <summary>
        /// Set while code writes the checkbox, so its Changed handler does not save that value back
        /// to the server.
        /// </summary>
        private bool _suppressSettingsChanged;
        /// <summary>
        /// Created once per window from the add-in's config and access services, and shared by
        /// export and import.
        /// </summary>
        private readonly ConfigExportImportService _configExportImport;

        /// <summary>
        /// Set only when an import reports success, so a later failed import in the same window
        /// leaves it true.
        /// </summary>
        public bool ConfigImported { get; private set; }

        public AccessManagementWindow(string serverName, string databaseName)
        {
            InitializeComponent();
            _serverName = serverName ?? string.Empty;
            _databaseName = databaseName ?? string.Empty;
            _configExportImport = new ConfigExportImportService(ThisAddIn.Config, ThisAddIn.Access);
            // A blank database name is shown as "(default)"; for example "srv" and "" display "srv
            // / (default)".
            DatabaseTextBlock.Text = _serverName + " / " + (string.IsNullOrWhiteSpace(_databaseName) ? "(default)" : _databaseName);
            // These strings are matched case-insensitively against stored member roles by the
            // selection handler.
            RoleComboBox.ItemsSource = new[] { "Configurator", "User" };
            RoleComboBox.SelectedItem = "Configurator";
            // Loading waits for Loaded so the grids and text blocks exist before ReloadAsync
            // writes to them.
            Loaded += OnLoadedAsync;
        }

        /// <summary>
        /// Blocks until the dialog closes, then tells the caller whether an import succeeded during
        /// it.
        /// </summary>
        public static bool Show(System.Windows.Forms.IWin32Window owner, string serverName, string databaseName)
        {
            var window = new AccessManagementWindow(serverName, databaseName);
            WpfDialogHost.ShowDialog(window, owner);
            return window.ConfigImported;
        }

        private async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
            // Queued at ContextIdle so it runs after layout has sized the columns to the loaded
            // rows; earlier, ActualWidth would not yet reflect the content.
            Dispatcher.BeginInvoke((Action)AllowManageAccessColumnsToShrink,
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        /// <summary>
        /// Turns the auto-sized widths into fixed pixel widths, then lets the user shrink each
        /// column down to 32 pixels.
        /// </summary>
        private void AllowManageAccessColumnsToShrink()
        {
            PreserveMeasuredColumnWidths(MembersGrid);
            PreserveMeasuredColumnWidths(HistoryGrid);

            SetColumnMinimums(MembersGrid, 32, 32, 32);
            SetColumnMinimums(HistoryGrid, 32, 32, 32, 32);
        }

        /// <summary>
        /// UpdateLayout forces a measure so ActualWidth is current; columns still at zero width
        /// keep their existing Width setting.
        /// </summary>
        private static void PreserveMeasuredColumnWidths(DataGrid grid)
        {
            grid.UpdateLayout();
            foreach (DataGridColumn column in grid.Columns)
            {
                if (column.ActualWidth > 0)
                    column.Width = new DataGridLength(column.ActualWidth, DataGridLengthUnitType.Pixel);
            }
        }

        /// <summary>
        /// Minimums are paired with columns by index, and any extras on either side are ignored;
        /// for example, three minimums on a four-column grid leave the fourth column unchanged.
        /// </summary>
        private static void SetColumnMinimums(DataGrid grid, params double[] minimumWidths)
        {
            for (int i = 0; i < grid.Columns.Count && i < minimumWidths.Length; i++)
                grid.Columns[i].MinWidth = minimumWidths[i];
        }

        private async void AddOrUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            string identity = (IdentityTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(identity))
            {
                // With no identity, the message depends on whether the database is already locked
                // or still in setup mode.
                string message = ThisAddIn.State?.IsDatabaseAccessControlled == true
                    ? "Enter a plugin identity first."
                    : "Enter the first configurator identity to lock access.";
                ConfirmationDialogWindow.ShowMessage(this, "Manage Access", message, "OK");
                return;
            }

            try
            {
                // Captured before the upsert, because the upsert and reload change the state this
                // reads; a missing State also counts as setup mode.
                bool isSetupMode = ThisAddIn.State?.IsDatabaseAccessControlled != true;
                SetBusy(true, isSetupMode ? "Locking access..." : "Saving member...");
                // In setup mode the role box is disabled and has been reset to "Configurator", so
                // the first member saved is a Configurator; "User" is used only when nothing is
                // selected.
                await ThisAddIn.Access.UpsertMemberAsync(
                    _serverName, _databaseName, identity,
                    RoleComboBox.SelectedItem?.ToString() ?? "User");
                string successMessage = isSetupMode
                    ? "Access locked. " + identity + " is now a Configurator."
                    : "Saved access for " + identity + ".";
                // The success text replaces the counts summary that ReloadAsync would otherwise
                // show.
                await ReloadAsync(successMessage, WpfTheme.SuccessBrush);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, WpfTheme.ErrorBrush);
                ConfirmationDialogWindow.ShowMessage(this, "Manage Access", ex.Message, "OK");
            }
            finally
            {
                // Runs after any failure too, so the buttons are re-enabled according to whatever
                // state is current.
                SetBusy(false);
            }
        }

        private async void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(MembersGrid.SelectedItem is MemberRow selectedMember))
            {
                ConfirmationDialogWindow.ShowMessage(this, "Manage Access", "Select a member first.", "OK");
                return;
            }

            string identity = selectedMember.PluginIdentity;
            // A selected row with a blank identity is ignored without a message.
            if (string.IsNullOrWhiteSpace(identity))
                return;

            if (!ConfirmationDialogWindow.Show(this, "Manage Access", "Remove access for " + identity + "?", "Remove", "Cancel"))
                return;

            try
            {
                SetBusy(true, "Removing member...");
                await ThisAddIn.Access.RemoveMemberAsync(_serverName, _databaseName, identity);
                await ReloadAsync("Removed access for " + identity + ".", WpfTheme.SuccessBrush);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, WpfTheme.ErrorBrush);
                ConfirmationDialogWindow.ShowMessage(this, "Manage Access", ex.Message, "OK");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Refreshes the access state first, because the role text, the banner and SetBusy's
        /// enabling rules all read ThisAddIn.State. History is capped at 100 items. On any failure
        /// both grids are emptied and the banner shows the unknown-state error. The finally block's
        /// SetBusy(false) then applies the enabling rules to the new state.
        /// </summary>
        private async Task ReloadAsync(string completionStatusText = null, Brush completionStatusBrush = null)
        {
            try
            {
                SetBusy(true, "Loading access data...");
                await ThisAddIn.Access.RefreshCurrentDatabaseAccessAsync(_serverName, _databaseName);
                bool isAccessControlled = ThisAddIn.State?.IsDatabaseAccessControlled == true;
                // An unknown state takes priority over any role; a known state with no role reads
                // "(Setup mode)".
                string currentRole = ThisAddIn.State?.IsDatabaseAccessStateKnown != true
                    ? "(Access unknown)"
                    : (ThisAddIn.State?.CurrentDatabaseRole ?? "(Setup mode)");
                CurrentUserTextBlock.Text = "Current plugin user: " + (ThisAddIn.State?.PluginIdentity ?? string.Empty) + " | Role: " + currentRole;

                var membersTask = ThisAddIn.Access.GetMembersAsync(_serverName, _databaseName);
                var historyTask = ThisAddIn.Access.GetHistoryAsync(_serverName, _databaseName, 100);
                // If either request fails, the exception goes to the catch block, which clears
                // both grids, so they are never left half-updated from this load.
                await Task.WhenAll(membersTask, historyTask);

                // Both tasks have already finished here, so Result returns at once without
                // blocking.
                var members = membersTask.Result;
                _suppressMemberSelectionChanged = true;
                MembersGrid.ItemsSource = members.Select(member => new MemberRow
                {
                    PluginIdentity = member.PluginIdentity,
                    Role = member.Role,
                    LastModifiedBy = member.LastModifiedBy
                }).ToList();
                // Clearing the selection means the Remove button stays disabled until the user
                // picks a row again.
                MembersGrid.SelectedItem = null;
                _suppressMemberSelectionChanged = false;

                var history = historyTask.Result;
                // Newest first by parsed time. Ties break on the display string, so rows that
                // could not be parsed, which all sort as MinValue, fall to the end in descending
                // raw-text order. Target shows Details when there is no target identity.
                HistoryGrid.ItemsSource = history
                    .OrderByDescending(GetSortTimestamp)
                    .ThenByDescending(GetDisplayTimestamp)
                    .Select(item => new HistoryRow
                    {
                        Timestamp = GetDisplayTimestamp(item),
                        Action = item.ActionType ?? string.Empty,
                        Actor = item.ActorIdentity ?? string.Empty,
                        Target = !string.IsNullOrWhiteSpace(item.TargetIdentity) ? item.TargetIdentity : (item.Details ?? string.Empty)
                    }).ToList();

                ConfigureLifecycleState(isAccessControlled, ThisAddIn.State?.IsDatabaseAccessStateKnown == true);

                // In setup mode an empty box is prefilled with the current plugin identity as the
                // suggested first Configurator; text the user typed is kept.
                if (!isAccessControlled && string.IsNullOrWhiteSpace(IdentityTextBox.Text))
                    IdentityTextBox.Text = ThisAddIn.State?.PluginIdentity ?? string.Empty;

                SetStatus(
                    string.IsNullOrWhiteSpace(completionStatusText)
                        ? "Ready. Loaded " + members.Count + " member(s) and " + history.Count + " history item(s)."
                        : completionStatusText,
                    completionStatusBrush ?? WpfTheme.TextMutedBrush);
                // Asks the ribbon to re-read the access state, since the refresh may have changed
                // it.
                Ribbon.Current?.InvalidateAccessState();
            }
            catch (Exception ex)
            {
                _suppressMemberSelectionChanged = true;
                MembersGrid.ItemsSource = new List<MemberRow>();
                MembersGrid.SelectedItem = null;
                _suppressMemberSelectionChanged = false;
                HistoryGrid.ItemsSource = new List<HistoryRow>();
                CurrentUserTextBlock.Text = "Current plugin user: " + (ThisAddIn.State?.PluginIdentity ?? string.Empty) + " | Role: (Access unknown)";
                // Passing false for "known" makes the banner show the error state, whatever the
                // access flag says.
                ConfigureLifecycleState(ThisAddIn.State?.IsDatabaseAccessControlled == true, false);
                SetStatus(ex.Message, WpfTheme.ErrorBrush);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void MembersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressMemberSelectionChanged)
                return;

            MemberRow selectedMember = MembersGrid.SelectedItem as MemberRow;
            // Remove needs a known state, a locked database and a selected row.
            RemoveSelectedButton.IsEnabled = ThisAddIn.State?.IsDatabaseAccessStateKnown == true &&
                                             ThisAddIn.State?.IsDatabaseAccessControlled == true &&
                                             selectedMember != null;
            if (selectedMember == null)
                return;

            IdentityTextBox.Text = selectedMember.PluginIdentity ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(selectedMember.Role))
            {
                // Case-insensitive match, so a stored "configurator" selects "Configurator"; a
                // role not in the list keeps the current selection.
                RoleComboBox.SelectedItem = RoleComboBox.Items.Cast<object>()
                    .FirstOrDefault(item => string.Equals(item?.ToString(), selectedMember.Role, StringComparison.OrdinalIgnoreCase))
                    ?? RoleComboBox.SelectedItem;
            }
        }

        // Timestamps may arrive in differing text formats, so never sort on the
        // raw string. When Timestamp can't be parsed, fall back to the UTC stamp
        // (yyyyMMddHHmmssffffff) at the start of RowKey.
        private static DateTime GetSortTimestamp(RemoteConfigService.AccessHistoryItem item)
        {
            string timestampText = item?.Timestamp;
            if (!string.IsNullOrWhiteSpace(timestampText) &&
                DateTime.TryParse(
                    timestampText,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime parsed))
            {
                // RoundtripKind sets Kind from the text: a trailing Z gives Utc, and no zone gives
                // Unspecified, which ToLocalTime in GetDisplayTimestamp treats as UTC.
                return parsed;
            }

            string rowKey = item?.RowKey;
            if (!string.IsNullOrWhiteSpace(rowKey))
            {
                // Takes the text before the first underscore, or the whole key if there is none.
                // Only its first 20 characters are parsed, and anything after them is ignored.
                string stampPart = rowKey.Split(new[] { '_' }, 2)[0];
                if (stampPart.Length >= 20 && DateTime.TryParseExact(
                        stampPart.Substring(0, 20),
                        "yyyyMMddHHmmssffffff",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime fromRowKey))
                {
                    // Marked as UTC so that ToLocalTime converts it when the row is displayed.
                    return DateTime.SpecifyKind(fromRowKey, DateTimeKind.Utc);
                }
            }

            // MinValue marks a row with no parseable time, which puts it last in the descending
            // sort and makes GetDisplayTimestamp show the raw text.
            return DateTime.MinValue;
        }

        // Shown in the PC's local time; the raw text is used only when no
        // timestamp could be parsed.
        private static string GetDisplayTimestamp(RemoteConfigService.AccessHistoryItem item)
        {
            DateTime sortTimestamp = GetSortTimestamp(item);
            return sortTimestamp != DateTime.MinValue
                ? sortTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                : item?.Timestamp ?? string.Empty;
        }

        private void SetBusy(bool busy, string statusText = null)
        {
            // Access can be managed only when the state is known and the database is either still
            // in setup mode or the current user may manage access.
            bool canManageAccess =
                ThisAddIn.State?.IsDatabaseAccessStateKnown == true &&
                (ThisAddIn.State?.IsDatabaseAccessControlled != true ||
                 ThisAddIn.State?.CanManageDatabaseAccess == true);
            bool isAccessControlled = ThisAddIn.State?.IsDatabaseAccessStateKnown == true &&
                                      ThisAddIn.State?.IsDatabaseAccessControlled == true;
            bool canConfigureShared = ThisAddIn.State?.CanManageDatabaseAccess == true;
            // While busy everything except the status text is disabled, and Refresh depends only
            // on busy.
            Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
            AddOrUpdateButton.IsEnabled = !busy && canManageAccess;
            RemoveSelectedButton.IsEnabled = !busy && ThisAddIn.State?.IsDatabaseAccessStateKnown == true && isAccessControlled && MembersGrid.SelectedItem != null;
            RefreshButton.IsEnabled = !busy;
            IdentityTextBox.IsEnabled = !busy && canManageAccess;
            // The role box is enabled only when the database is locked, so locking in setup mode
            // always uses the role set to "Configurator".
            RoleComboBox.IsEnabled = !busy && ThisAddIn.State?.IsDatabaseAccessStateKnown == true && isAccessControlled;
            ExportConfigButton.IsEnabled = !busy && canConfigureShared;
            ImportConfigButton.IsEnabled = !busy && canConfigureShared;
            // The status line changes only when text is given, so SetBusy(false) keeps the most
            // recent message.
            if (!string.IsNullOrWhiteSpace(statusText))
                SetStatus(statusText, WpfTheme.TextMutedBrush);
        }

        /// <summary>
        /// Sets the banner, the main button label and the role reset for three cases: unknown
        /// state, setup mode and locked. The unknown case returns early and leaves the checkbox as
        /// it was. In the locked case the banner's colours are still set, even though it is
        /// collapsed.
        /// </summary>
        private void ConfigureLifecycleState(bool isAccessControlled, bool isAccessStateKnown)
        {
            if (!isAccessStateKnown)
            {
                LifecycleBorder.Visibility = Visibility.Visible;
                LifecycleBorder.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 236, 234));
                LifecycleBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 184, 181));
                LifecycleTextBlock.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 40, 27));
                // The error text from State is preferred; a generic message is used only when it
                // is null.
                LifecycleTextBlock.Text = ThisAddIn.State?.DatabaseAccessStateError
                    ?? "Could not verify database access state. Shared configuration and access management are temporarily unavailable. Please try again.";
                AddOrUpdateButton.Content = "Unavailable";
                RoleComboBox.SelectedItem = "Configurator";
                RemoveSelectedButton.IsEnabled = false;
                return;
            }

            LifecycleBorder.Visibility = isAccessControlled ? Visibility.Collapsed : Visibility.Visible;
            LifecycleBorder.Background = isAccessControlled
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 245, 233))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 248, 225));
            LifecycleBorder.BorderBrush = isAccessControlled
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(183, 224, 188))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 213, 138));
            LifecycleTextBlock.Foreground = isAccessControlled
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 94, 32))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 80, 0));
            LifecycleTextBlock.Text = isAccessControlled
                ? "Access is locked for this database. Configurators manage membership and shared configuration. Unlisted users remain use-only."
                : "Setup mode is active. Anyone who can access this database can configure shared setup until you lock access. Lock access by choosing the first Configurator.";
            AddOrUpdateButton.Content = isAccessControlled ? "Add / Update" : "Lock Access";
            // The role is reset on every reload, so a Configurator choice left from a selected row
            // does not carry over.
            RoleComboBox.SelectedItem = "Configurator";
            RemoveSelectedButton.IsEnabled = isAccessControlled && MembersGrid.SelectedItem != null;

            // Suppressed so that loading the saved value does not fire a save.
            _suppressSettingsChanged = true;
            try
            {
                UsersSeeOnlyEnabledTablesCheckBox.IsChecked =
                    ThisAddIn.Config?.GetSettings().UsersSeeOnlyEnabledTables ?? false;
                UsersSeeOnlyEnabledTablesCheckBox.IsEnabled =
                    ThisAddIn.State?.CanConfigureSharedConfiguration ?? false;
            }
            finally
            {
                _suppressSettingsChanged = false;
            }
        }

        /// <summary>
        /// Saves the shared setting as soon as the box is toggled. The box is disabled during the
        /// save so toggles do not overlap. On failure the box is set back under suppression, so the
        /// revert is not saved again. The finally block re-enables the box only if the user may
        /// configure shared settings.
        /// </summary>
        private async void UsersSeeOnlyEnabledTablesCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressSettingsChanged)
                return;

            bool enabled = UsersSeeOnlyEnabledTablesCheckBox.IsChecked == true;
            try
            {
                UsersSeeOnlyEnabledTablesCheckBox.IsEnabled = false;
                // The settings object sent here sets only UsersSeeOnlyEnabledTables.
                await ThisAddIn.Config.SetSettingsAsync(
                    _serverName,
                    _databaseName,
                    new ElroRia.Models.ConfigurationSettings
                    {
                        UsersSeeOnlyEnabledTables = enabled
                    });
                SetStatus(
                    enabled
                        ? "Users now see only the tables marked visible in Configure Table."
                        : "Users now see every table they can read.",
                    WpfTheme.SuccessBrush);
            }
            catch (Exception ex)
            {
                SetStatus("Could not save the setting: " + ex.Message, WpfTheme.ErrorBrush);
                _suppressSettingsChanged = true;
                try
                {
                    UsersSeeOnlyEnabledTablesCheckBox.IsChecked = !enabled;
                }
                finally
                {
                    _suppressSettingsChanged = false;
                }
            }
            finally
            {
                UsersSeeOnlyEnabledTablesCheckBox.IsEnabled =
                    ThisAddIn.State?.CanConfigureSharedConfiguration ?? false;
            }
        }

        private async void ExportConfigButton_Click(object sender, RoutedEventArgs e)
        {
            string ownIdentity = ThisAddIn.State?.PluginIdentity ?? string.Empty;
            // The plugin identity is passed to the export service along with the server and
            // database.
            await _configExportImport.ExportAsync(WpfDialogHost.AsWin32Owner(this), _serverName, _databaseName, ownIdentity);
        }

        private async void ImportConfigButton_Click(object sender, RoutedEventArgs e)
        {
            string ownIdentity = ThisAddIn.State?.PluginIdentity ?? string.Empty;
            // Only a successful import sets ConfigImported, so a cancelled or failed import never
            // clears it.
            bool imported = await _configExportImport.ImportAsync(WpfDialogHost.AsWin32Owner(this), _serverName, _databaseName, ownIdentity);
            if (imported)
                ConfigImported = true;
            // Reloads in every case, so the grids and banner show whatever the import changed.
            await ReloadAsync();
        }

        /// <summary>
        /// A null text becomes empty and a null brush falls back to the muted text colour.
        /// </summary>
        private void SetStatus(string text, Brush brush)
        {
            StatusTextBlock.Text = text ?? string.Empty;
            StatusTextBlock.Foreground = brush ?? WpfTheme.TextMutedBrush;
        }

        /// <summary>
        /// The members grid binds to these properties; rows are rebuilt on every reload.
        /// </summary>
        private sealed class MemberRow
        {
            public string PluginIdentity { get; set; }
            public string Role { get; set; }
            public string LastModifiedBy { get; set; }
        }

        /// <summary>
        /// Timestamp holds the text from GetDisplayTimestamp, not a DateTime, so the grid shows it
        /// as given.
        /// </summary>
        private sealed class HistoryRow
        {
            public string Timestamp { get; set; }
            public string Action { get; set; }
            public string Actor { get; set; }
            public string Target { get; set; }
        }
    }
}
