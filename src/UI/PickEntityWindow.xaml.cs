/*
 * Lets the user pick one table from a list of EntityInfo, narrowed by a search over schema, table
 * and display names, and optionally build a filter for a table through FilterWizardWindow. The
 * static Show runs the dialog and copies out the picked entity together with FilterEntity and
 * FilterSql. The filter belongs to FilterEntity, which can differ from the picked table when the
 * user builds a filter and then selects another row. Enter, double-click and OK all go through
 * ConfirmSelection, which closes the dialog only when a row is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ElroRia.Models;

namespace ElroRia.UI
{
    internal partial class PickEntityWindow : Window
    {
        private readonly List<EntityInfo> _allEntities;

        public EntityInfo Selected { get; private set; }

        public EntityInfo FilterEntity { get; private set; }

        public string FilterSql { get; private set; }

        public PickEntityWindow(List<EntityInfo> entities)
        {
            InitializeComponent();
            // A null list is treated as empty and leaves the grid empty.
            _allEntities = entities ?? new List<EntityInfo>();

            FilterGrid();
            Loaded += (_, __) =>
            {
                SearchBox.Focus();
                if (EntityGrid.Items.Count > 0) EntityGrid.SelectedIndex = 0;
            };
            SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
        }

        /// <summary>
        /// The out values are filled even when the dialog is cancelled. The result is true only for
        /// a confirmed dialog with a picked entity, while the filter outputs are returned either
        /// way.
        /// </summary>
        public static bool Show(System.Windows.Forms.IWin32Window owner, List<EntityInfo> entities, out EntityInfo selected, out EntityInfo filterEntity, out string filterSql)
        {
            var dialog = new PickEntityWindow(entities);
            var result = WpfDialogHost.ShowDialog(dialog, owner);
            selected = dialog.Selected;
            filterEntity = dialog.FilterEntity;
            filterSql = dialog.FilterSql;
            return result == true && selected != null;
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            FilterGrid();
        }

        private void SearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Down arrow hands keyboard focus from the search box to the first grid row, and
            // MoveFocus from that row's container puts focus into a cell. The container can be
            // null if the row is not generated yet, and then that step is skipped. Marking the key
            // handled keeps the text box from also processing it.
            if (e.Key == System.Windows.Input.Key.Down && EntityGrid.Items.Count > 0)
            {
                EntityGrid.Focus();
                EntityGrid.SelectedIndex = 0;
                (EntityGrid.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.DataGridRow)?.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        private void EntityGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the preview phase so Enter confirms the selection before the grid's own
            // Enter handling moves to the next row.
            if (e.Key == System.Windows.Input.Key.Return && EntityGrid.SelectedItem != null)
            {
                ConfirmSelection();
                e.Handled = true;
            }
        }

        private void FilterGrid()
        {
            var search = (SearchBox.Text ?? string.Empty).Trim();

            // Sorted by schema then table on every call; a row is kept when the trimmed search
            // occurs, ignoring case, in the table, schema or display name, so "sales" keeps every
            // table of a "Sales" schema.
            var filtered = _allEntities
                .OrderBy(e => e.SchemaName)
                .ThenBy(e => e.TableName)
                .Where(e =>
                    string.IsNullOrWhiteSpace(search) ||
                    (e.TableName ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (e.SchemaName ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (e.DisplayName ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(e => new EntityRow(e))
                .ToList();

            EntityGrid.ItemsSource = filtered;
            // Selecting the first match lets OK confirm straight after typing.
            if (filtered.Count > 0) EntityGrid.SelectedIndex = 0;
        }

        private void EntityGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ConfirmSelection();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ConfirmSelection()
        {
            // Without a selected row nothing happens, and the dialog stays open.
            Selected = (EntityGrid.SelectedItem as EntityRow)?.Entity;
            if (Selected == null)
                return;
            DialogResult = true;
        }

        private async void FilteringWizardButton_Click(object sender, RoutedEventArgs e)
        {
            var entity = (EntityGrid.SelectedItem as EntityRow)?.Entity;
            if (entity == null)
            {
                ConfirmationDialogWindow.ShowMessage(this, "Filter", "Pick a table first.", "OK");
                return;
            }

            await OpenFilterWizardAsync(entity);
        }

        private async System.Threading.Tasks.Task OpenFilterWizardAsync(EntityInfo entity)
        {
            // CurrentEntity is switched to the chosen table only while the wizard runs; the
            // finally block restores the previous value after success, cancel or error.
            var previousEntity = ThisAddIn.State.CurrentEntity;
            try
            {
                // Disabling the window blocks further clicks while columns and lookups load and
                // while the wizard is open.
                IsEnabled = false;
                ThisAddIn.State.CurrentEntity = entity;
                var cols = await ThisAddIn.Data.GetEntityColumnsAsync(entity);
                var maps = await ThisAddIn.Data.GetLookupsAsync(entity.EntityId);
                var cache = new Services.LookupCache(ThisAddIn.Data);
                // When SameTable matches FilterEntity and entity, the wizard starts from the
                // filter built earlier in this window. Otherwise it starts from the grid's filter
                // for that entity, or null when Grid is null.
                var gridFilter = Services.EntityFilterKey.SameTable(FilterEntity, entity) ? FilterSql : ThisAddIn.Grid?.GetEntityFilter(entity);
                var win = new FilterWizardWindow(cols, maps, cache, gridFilter) { Owner = this };
                if (win.ShowDialog() == true)
                {
                    FilterEntity = entity;
                    // An empty wizard result clears the filter to null; cancelling the wizard
                    // keeps the earlier FilterEntity and FilterSql.
                    FilterSql = string.IsNullOrWhiteSpace(win.ResultSql) ? null : win.ResultSql;
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading or inside the wizard is reported, and the picker stays
                // open.
                ConfirmationDialogWindow.ShowMessage(this, "Filter", "Filter failed:\r\n" + ex.Message, "OK");
            }
            finally
            {
                ThisAddIn.State.CurrentEntity = previousEntity;
                IsEnabled = true;
                // Brings the picker back to the front after the wizard closes.
                Activate();
            }
        }

        /// <summary>
        /// Grid row wrapper that keeps the source EntityInfo, so ConfirmSelection and the filter
        /// button can get it back from SelectedItem.
        /// </summary>
        private sealed class EntityRow
        {
            public EntityRow(EntityInfo entity)
            {
                Entity = entity;
                SchemaName = entity.SchemaName;
                TableName = entity.TableName;
                // only show when it differs from the table name
                DisplayName = string.Equals(entity.DisplayName, entity.TableName, StringComparison.Ordinal)
                    ? string.Empty
                    : entity.DisplayName ?? string.Empty;
            }

            public EntityInfo Entity { get; }
            public string SchemaName { get; }
            public string TableName { get; }
            public string DisplayName { get; }
        }
    }
}
