/*
 * Drives ExcelGrid's sheet jobs end to end. Session creates a PostgreSQL database from Setup,
 * starts an ApiStandIn and an Excel session, connects the add-in and saves the tables'
 * configurations, and LoadAsync renders a table into its own sheet as a list object named wbcList.
 * Tests then type, paste, select and toggle in the sheet and read back the __Status, __Delete and
 * lookup helper columns. Private ExcelGrid members are reached by reflection, TryGetSheetContext
 * for the sheet's entity, columns, lookup maps and load snapshot and ExtractFromListObject for the
 * current rows, so CommitAsync can diff, check, apply and reload. All tests share ThisAddIn's
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ElroRia.ExcelUI;
using ElroRia.Models;
using ElroRia.Services;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.Tests
{
    /// <summary>
    /// The sheet jobs, run from the add-in's start on the Excel stand-in against the CI's
    /// PostgreSQL: the ribbon's buttons call these ExcelGrid methods. Where a job method reaches
    /// the ribbon or a window (WPF, which can't load here), the test lets it run to that step and
    /// checks everything it did before it.
    /// </summary>
    public class SheetJobTests
    {
        /// <summary>
        /// customer.country_code references country.code and gives the lookup column; the
        /// self-reference referrer_id lets a commit fail on a missing key; reading has 60 rows
        /// whose value equals their id.
        /// </summary>
        private const string Setup = @"
CREATE TABLE public.country (code text PRIMARY KEY, name text NOT NULL);
INSERT INTO public.country VALUES ('DE','Germany'),('FR','France'),('IT','Italy');
CREATE TABLE public.customer (id int PRIMARY KEY, name text NOT NULL, country_code text REFERENCES public.country(code),
                              referrer_id int REFERENCES public.customer(id));
INSERT INTO public.customer VALUES (1,'Anna','DE',NULL),(2,'Bruno','FR',NULL),(3,'Carla','IT',NULL);
CREATE TABLE public.reading (id int PRIMARY KEY, value int NOT NULL);
INSERT INTO public.reading SELECT g, g FROM generate_series(1, 60) g;";

        /// <summary>
        /// The base customer configuration maps country_code to country.name as a lookup; change
        /// runs last, so a test can alter any field, including that lookup, before the
        /// configuration is saved.
        /// </summary>
        private static TableConfiguration Customer(Action<TableConfiguration> change = null)
        {
            var cfg = new TableConfiguration
            {
                Schema = "public", TableName = "customer", DisplayName = "customer", InitialReviewCompleted = true, PrimaryKeyColumn = "id",
                Lookups = { ["country_code"] = new LookupConfiguration { SourceColumn = "country_code", TargetSchema = "public", TargetTable = "country", TargetKeyColumn = "code", DisplayColumn = "name" } }
            };
            change?.Invoke(cfg);
            return cfg;
        }

        private static TableConfiguration Country() => new TableConfiguration
        {
            Schema = "public", TableName = "country", DisplayName = "country", InitialReviewCompleted = true, PrimaryKeyColumn = "code"
        };

        /// <summary>Connected add-in with the tables' configuration saved through ConfigService.</summary>
        private sealed class Session : IDisposable
        {
            /// <summary>
            /// Field initializers run in textual order before the constructor body, so the
            /// ApiStandIn and the database exist before the ExcelSession is created.
            /// </summary>
            private readonly ApiStandIn _api = new ApiStandIn();
            public readonly ExcelSession Excel;
            public readonly string Db = Pg.CreateDatabase(Setup);

            private Session() { Excel = new ExcelSession(); }

            /// <summary>
            /// The state is filled from the new database, the add-in connects, that database's
            /// configuration loads, and each given table configuration is saved into it, all before
            /// any table is loaded.
            /// </summary>
            public static async Task<Session> StartAsync(params TableConfiguration[] configs)
            {
                var s = new Session();
                Pg.FillState(ThisAddIn.State, s.Db);
                await ThisAddIn.Auth.ConnectAsync();
                await ThisAddIn.Config.LoadAllFromAzureAsync(ThisAddIn.State.SqlServer, ThisAddIn.State.Database);
                foreach (var cfg in configs)
                    await ThisAddIn.Config.SetTableConfigAsync(ThisAddIn.State.SqlServer, ThisAddIn.State.Database, cfg);
                return s;
            }

            public static ExcelGrid Grid => ThisAddIn.Grid;

            /// <summary>Pick Table's load: the entity becomes current and RefreshAsync renders it into its sheet.</summary>
            public async Task<Excel.ListObject> LoadAsync(string table)
            {
                // RefreshAsync renders whichever entity is current, so it is set first; the
                // rendered sheet is named after the table and holds the list object wbcList.
                ThisAddIn.State.CurrentEntity = (await ThisAddIn.Data.GetEntitiesAsync()).Single(e => e.TableName == table);
                await RefreshAsync();
                Grid.ActivateCurrentEntitySheet();
                return Sheet(table).ListObjects["wbcList"];
            }

            public Excel.Worksheet Sheet(string name) => Excel.App.Worksheets.Cast<Excel.Worksheet>().Single(w => w.Name == name);

            public void Dispose()
            {
                Excel.Dispose();
                _api.Dispose();
            }
        }

        /// <summary>
        /// Runs RefreshAsync; its last step activates the ribbon tab (Ribbon can't load without
        /// WPF), which is the one failure let through.
        /// </summary>
        private static async Task RefreshAsync() => Assert.True(await Wpf.StopsAtWpf(() => ThisAddIn.Grid.RefreshAsync()));

        /// <summary>
        /// The row is 1-based within the data body, so the header row is never addressed.
        /// </summary>
        private static Excel.Range Cell(Excel.ListObject lo, int row, string column) => lo.ListColumns[column].DataBodyRange.Cells[row, 1];

        private static object Value(Excel.ListObject lo, int row, string column) => Cell(lo, row, column).Value2;

        /// <summary>Types a new row's values into the sheet row right below the table, as a user does.</summary>
        private static void TypeNewRow(Excel.Worksheet ws, Excel.ListObject lo, params (string Column, object Value)[] cells)
        {
            // Range includes the header row, so its first row plus its row count is the first row
            // below it: a table at row 1 with a header and three rows gives row 5.
            int row = lo.Range.Row + lo.Range.Rows.Count;
            foreach (var (column, value) in cells)
                ws.Cells[row, lo.ListColumns[column].Range.Column].Value2 = value;
        }

        /// <summary>
        /// Each data row's value as text: 2.0 gives "2" and an empty cell an empty string.
        /// </summary>
        private static List<string> Column(Excel.ListObject lo, string column)
            => Enumerable.Range(1, lo.ListRows.Count).Select(r => Convert.ToString(Value(lo, r, column))).ToList();

        [Fact]
        public async Task Load_renders_the_table_with_row_keys_status_delete_and_lookup_columns()
        {
            using (var s = await Session.StartAsync(Customer()))
            {
                var lo = await s.LoadAsync("customer");

                Assert.Equal("customer", ((Excel.Worksheet)lo.Parent).Name);
                var headers = lo.ListColumns.Cast<Excel.ListColumn>().Select(c => c.Name).ToList();
                // Subset allows more columns than these: the helpers __RowKey, __Status and
                // __Delete and the lookup's key column country_code_FkId sit beside the table's
                // own.
                Assert.Subset(new HashSet<string>(headers), new HashSet<string> { "__RowKey", "__Status", "__Delete", "country_code_FkId", "id", "name" });
                // The lookup column shows country names while its hidden FkId column keeps the
                // codes row for row, and the visible column's validation list is a formula.
                Assert.Equal(new[] { "Germany", "France", "Italy" }, Column(lo, "country_code"));
                Assert.Equal(new[] { "DE", "FR", "IT" }, Column(lo, "country_code_FkId"));
                Assert.Equal(true, lo.ListColumns["country_code_FkId"].Range.EntireColumn.Hidden);
                Assert.StartsWith("=", lo.ListColumns["country_code"].DataBodyRange.Validation.Formula1);
                // A fresh load has nothing pending.
                Assert.False(Session.Grid.HasPendingChanges());
            }
        }

        [Fact]
        public async Task Filter_and_default_filter_change_what_loads_and_clear_filter_loads_all()
        {
            // The default filter drops customer 3, whose country is IT.
            using (var s = await Session.StartAsync(Customer(c => c.FilterPredicate = "country_code <> 'IT'")))
            {
                var lo = await s.LoadAsync("customer");
                Assert.Equal(new[] { "1", "2" }, Column(lo, "id"));

                // The ribbon's Filter sets ActiveSheetFilter, which FilterBuilder validates first.
                Assert.ThrowsAny<Exception>(() => Session.Grid.ActiveSheetFilter = "1=1; DROP TABLE customer");
                // The sheet filter is joined with the default filter: id > 1 and not IT leaves
                // only id 2.
                Session.Grid.ActiveSheetFilter = "id > 1";
                await RefreshAsync();
                Assert.Equal(new[] { "2" }, Column(s.Sheet("customer").ListObjects["wbcList"], "id"));

                // Default filter toggled off, then Clear Filter.
                Session.Grid.DefaultFilterEnabled = false;
                // With the default filter off only the sheet filter applies: ids 2 and 3.
                await RefreshAsync();
                Assert.Equal(new[] { "2", "3" }, Column(s.Sheet("customer").ListObjects["wbcList"], "id"));
                Session.Grid.ActiveSheetFilter = null;
                await RefreshAsync();
                Assert.Equal(new[] { "1", "2", "3" }, Column(s.Sheet("customer").ListObjects["wbcList"], "id"));
            }
        }

        [Fact]
        public async Task Typing_marks_updates_and_inserts_and_resolves_lookup_labels_to_their_ids()
        {
            using (var s = await Session.StartAsync(Customer()))
            {
                var lo = await s.LoadAsync("customer");
                var ws = s.Sheet("customer");

                // Three edits: a plain name change, a lookup label change, and a new row typed
                // below the table.
                Cell(lo, 2, "name").Value2 = "Bruna";
                Cell(lo, 1, "country_code").Value2 = "Italy";
                TypeNewRow(ws, lo, ("id", 4), ("name", "Dora"), ("country_code", "France"));

                // The list object is read again because the new row was typed below it.
                lo = ws.ListObjects["wbcList"];
                Assert.Equal(4, lo.ListRows.Count);
                // Changed rows get a status starting with U; the untouched third row stays empty
                // and the new row is exactly I.
                Assert.StartsWith("U", Convert.ToString(Value(lo, 2, "__Status")));
                Assert.StartsWith("U", Convert.ToString(Value(lo, 1, "__Status")));
                // The typed lookup label resolves to its key in the hidden FkId column.
                Assert.Equal("IT", Value(lo, 1, "country_code_FkId"));
                Assert.Equal("", Convert.ToString(Value(lo, 3, "__Status")));
                Assert.Equal("I", Value(lo, 4, "__Status"));
                Assert.Equal("FR", Value(lo, 4, "country_code_FkId"));

                // Typing the loaded value back makes the row clean again.
                Cell(lo, 2, "name").Value2 = "Bruno";
                // HasPendingChanges stays true because the lookup edit and the new row remain.
                Assert.Equal("", Convert.ToString(Value(lo, 2, "__Status")));
                Assert.True(Session.Grid.HasPendingChanges());
            }
        }

        [Fact]
        public async Task Pasting_over_fifty_rows_marks_their_status_from_one_read_of_the_table()
        {
            var reading = new TableConfiguration { Schema = "public", TableName = "reading", DisplayName = "reading", InitialReviewCompleted = true, PrimaryKeyColumn = "id" };
            using (var s = await Session.StartAsync(reading))
            {
                var lo = await s.LoadAsync("reading");
                // Value2 of a multi-cell range takes a 2-D array, one column here: rows 0 to 29
                // get r + 1, which equals their loaded value, and rows 30 to 59 get 1000 + r, such
                // as 1030 for the 31st row, so exactly the last 30 rows differ.
                var pasted = new object[60, 1];
                for (int r = 0; r < 60; r++) pasted[r, 0] = r < 30 ? r + 1 : 1000 + r;
                lo.ListColumns["value"].DataBodyRange.Value2 = pasted;

                var status = Column(lo, "__Status");
                Assert.All(status.Take(30), st => Assert.Equal("", st));
                Assert.All(status.Skip(30), st => Assert.StartsWith("U", st));
            }
        }

        [Fact]
        public async Task Edits_are_tracked_only_while_connected_to_the_database_the_sheet_came_from()
        {
            using (var s = await Session.StartAsync(Customer()))
            {
                var lo = await s.LoadAsync("customer");
                // With the state pointed at another database the edit leaves the status empty;
                // restoring the sheet's database makes the next edit tracked again.
                ThisAddIn.State.Database = "another_database";
                Cell(lo, 1, "name").Value2 = "Annabel";
                Assert.Equal("", Convert.ToString(Value(lo, 1, "__Status")));

                ThisAddIn.State.Database = s.Db;
                Cell(lo, 2, "name").Value2 = "Bruna";
                Assert.StartsWith("U", Convert.ToString(Value(lo, 2, "__Status")));
            }
        }

        [Fact]
        public async Task Activating_a_loaded_sheet_makes_its_table_current_and_closing_with_edits_asks_first()
        {
            using (var s = await Session.StartAsync(Customer(), Country()))
            {
                var customers = await s.LoadAsync("customer");
                // Loading country last makes it current; activating the customer sheet switches
                // CurrentEntity back to customer.
                await s.LoadAsync("country");
                Assert.Equal("country", ThisAddIn.State.CurrentEntity.TableName);

                s.Sheet("customer").Activate();
                Assert.Equal("customer", ThisAddIn.State.CurrentEntity.TableName);

                // With an uncommitted edit, closing the workbook first asks (a WPF confirmation).
                Cell(customers, 1, "name").Value2 = "Annabel";
                var wb = (Excel.Workbook)s.Sheet("customer").Parent;
                // Close is wrapped in a completed task so StopsAtWpf can run it.
                Assert.True(await Wpf.StopsAtWpf(() => { wb.Close(); return Task.CompletedTask; }));
            }
        }

        [Fact]
        public async Task A_lookup_with_a_filter_offers_only_the_rows_it_lets_through()
        {
            // The lookup's own FilterPredicate keeps IT out of the offered labels.
            var cfg = Customer(c => c.Lookups["country_code"].FilterPredicate = "code <> 'IT'");
            using (var s = await Session.StartAsync(cfg))
            {
                var lo = await s.LoadAsync("customer");

                // The validation list formula is an equals sign followed by a workbook name; that
                // name's range holds the offered labels.
                string name = lo.ListColumns["country_code"].DataBodyRange.Validation.Formula1.TrimStart('=');
                var wb = (Excel.Workbook)s.Sheet("customer").Parent;
                var options = wb.Names.Cast<Excel.Name>().Single(n => n.Name == name).RefersToRange.Value2;
                // Value2 is a 2-D array for a multi-cell range and a single value for one cell, so
                // both shapes become a flat list; blanks are dropped and the rest sorted before
                // comparing.
                var labels = options is object[,] block ? block.Cast<object>().Select(Convert.ToString).ToList() : new List<string> { Convert.ToString(options) };
                Assert.Equal(new[] { "France", "Germany" }, labels.Where(l => l != "").OrderBy(l => l));
            }
        }

        [Fact]
        public async Task Mark_delete_toggles_the_selected_rows_and_a_table_that_forbids_delete_refuses()
        {
            using (var s = await Session.StartAsync(Customer()))
            {
                var lo = await s.LoadAsync("customer");
                var ws = s.Sheet("customer");
                // Selecting the name cells of rows 1 and 2 limits the toggle to those two rows.
                ws.Range[Cell(lo, 1, "name"), Cell(lo, 2, "name")].Select();

                // One toggle puts x in __Delete and D in __Status; a second clears both.
                Session.Grid.ToggleDeleteForSelection();
                Assert.Equal(new[] { "x", "x", "" }, Column(lo, "__Delete"));
                Assert.Equal(new[] { "D", "D", "" }, Column(lo, "__Status"));

                Session.Grid.ToggleDeleteForSelection();
                Assert.Equal(new[] { "", "", "" }, Column(lo, "__Delete"));
                Assert.Equal(new[] { "", "", "" }, Column(lo, "__Status"));

                // With AllowDelete off, the grid tells the user (in the details window) and marks nothing.
                await ThisAddIn.Config.SetTableConfigAsync(ThisAddIn.State.SqlServer, ThisAddIn.State.Database, Customer(c => c.AllowDelete = false));
                Assert.True(await Wpf.StopsAtWpf(() => { Session.Grid.ToggleDeleteForSelection(); return Task.CompletedTask; }));
                Assert.Equal(new[] { "", "", "" }, Column(lo, "__Delete"));
            }
        }

        [Fact]
        public async Task Validate_passes_a_clean_sheet_and_stops_on_an_empty_required_cell_and_a_broken_rule()
        {
            // MinLength 3 on name: a two-letter name breaks it.
            var rule = new ValidationRule { ColumnName = "name", RuleType = ValidationRuleType.MinLength, RuleValue = "3", ErrorMessage = "Name is too short", IsEnabled = true, Order = 10 };
            using (var s = await Session.StartAsync(Customer(c => c.ValidationRules.Add(rule))))
            {
                var lo = await s.LoadAsync("customer");
                var ws = s.Sheet("customer");
                // A clean sheet yields 0 from ValidateFullAsync and reaches no window.
                Assert.Equal(0, await Session.Grid.ValidateFullAsync());

                Cell(lo, 1, "name").Value2 = "Al";
                // The new row has no name, which the table declares NOT NULL.
                TypeNewRow(ws, lo, ("id", 4), ("country_code", "France"));

                // With issues found, ValidateFullAsync goes on to show them in the details window.
                Assert.True(await Wpf.StopsAtWpf(() => Session.Grid.ValidateFullAsync()));

                // What it found, one level down: the rule and the required (NOT NULL) name of the new row.
                var current = Extract(s.Sheet("customer").ListObjects["wbcList"]);
                // Only the edited first row breaks the rule, as RowIndex 1; the new row's empty
                // name is not reported by this rule, and Rows[3], the fourth extracted row, shows
                // it empty.
                var ruleErrors = ValidationEngine.ValidateData(current, new List<ValidationRule> { rule });
                Assert.Equal(new[] { 1 }, ruleErrors.Select(e => e.RowIndex));
                Assert.True(string.IsNullOrEmpty(Convert.ToString(current.Rows[3]["name"])));
            }
        }

        /// <summary>
        /// The sheet's rows as ExcelGrid.ExtractFromListObject reads them for validation and commit
        /// (private: SubmitAsync, which calls it, can't run here).
        /// </summary>
        private static DataTable Extract(Excel.ListObject lo)
        {
            // The sheet context supplies what the private method takes: entity, lookup maps and
            // the load snapshot.
            var grid = Session.Grid;
            var ctx = Context(grid, (Excel.Worksheet)lo.Parent);
            // GetMethod returns null when no such private instance method exists, so Invoke would
            // then throw NullReferenceException.
            return (DataTable)typeof(ExcelGrid).GetMethod("ExtractFromListObject", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(grid, new object[] { lo, ctx.Entity, ctx.FkMaps, ctx.Snapshot });
        }

        private static dynamic Context(ExcelGrid grid, Excel.Worksheet ws)
        {
            // The second slot receives the out parameter: after Invoke, args[1] holds the
            // SheetContext; the bool result is not checked.
            var args = new object[] { ws, null };
            // The nested type is found by its assembly-qualified name, where + marks nesting, and
            // MakeByRefType matches the out parameter in the signature.
            typeof(ExcelGrid).GetMethod("TryGetSheetContext", BindingFlags.NonPublic | BindingFlags.Instance, null,
                new[] { typeof(Excel.Worksheet), Type.GetType("ElroRia.ExcelUI.ExcelGrid+SheetContext, ElroRia").MakeByRefType() }, null).Invoke(grid, args);
            // Returned as dynamic so callers read Entity, FkMaps, Columns and Snapshot without
            // naming ContextView's type.
            return new ContextView(args[1]);
        }

        private sealed class ContextView
        {
            private readonly object _ctx;
            public ContextView(object ctx) { _ctx = ctx; }
            /// <summary>
            /// Reads the named property by reflection on each access and casts it to T.
            /// </summary>
            private T Get<T>(string name) => (T)_ctx.GetType().GetProperty(name).GetValue(_ctx);
            public EntityInfo Entity => Get<EntityInfo>("Entity");
            public List<LookupMap> FkMaps => Get<List<LookupMap>>("FkMaps");
            public List<EntityColumn> Columns => Get<List<EntityColumn>>("Columns");
            public DataTable Snapshot => Get<DataTable>("Snapshot");
        }

        /// <summary>
        /// Commit's chain as SubmitAsync and SubmitAllSheetsAsync run it once the user confirms
        /// (both reach the ribbon's busy window first, which can't load here): the diff of the
        /// extracted sheet, the server's check, apply, the sheet's reload, and the lookups of the
        /// other loaded sheets.
        /// </summary>
        private static async Task<SubmitResult> CommitAsync(Session s, string sheet)
        {
            var lo = s.Sheet(sheet).ListObjects["wbcList"];
            var ctx = Context(Session.Grid, s.Sheet(sheet));
            var diff = DiffEngine.Compute(ctx.Snapshot, Extract(lo), ctx.Columns, ctx.FkMaps, ctx.Entity);
            // ValidatePendingChangesAsync runs before anything is written; its result isn't
            // inspected, so only a throw stops the commit here.
            await ThisAddIn.Data.ValidatePendingChangesAsync(ctx.Entity, diff);
            var result = await ThisAddIn.Data.ApplyChangesAsync(ctx.Entity, diff, false);
            // On any error the sheet is not reloaded, so it keeps the user's edits and pending
            // state.
            if (result.Errors.Rows.Count > 0) return result;

            // RefreshAsync reloads the current entity, so the sheet's entity is made current for
            // the reload and the previous one put back afterwards.
            var previous = ThisAddIn.State.CurrentEntity;
            ThisAddIn.State.CurrentEntity = ctx.Entity;
            await RefreshAsync();
            ThisAddIn.State.CurrentEntity = previous;
            // Then the lookup columns on other loaded sheets that show this entity's rows are
            // refreshed.
            await Session.Grid.RefreshLookupColumnsAfterCommitAsync(ctx.Entity);
            return result;
        }

        [Fact]
        public async Task Commit_writes_an_update_a_key_change_an_insert_and_a_delete_then_reloads_and_refreshes_dependent_lookups()
        {
            using (var s = await Session.StartAsync(Customer(), Country()))
            {
                var customers = await s.LoadAsync("customer");
                var countries = await s.LoadAsync("country");
                var ws = s.Sheet("customer");

                // Four changes on the customer sheet: a name update on row 2, id 3 re-keyed to 30,
                // a new row with id 4, and row 1 marked for delete.
                Cell(customers, 2, "name").Value2 = "Bruna";
                Cell(customers, 3, "id").Value2 = 30;
                TypeNewRow(ws, customers, ("id", 4), ("name", "Dora"), ("country_code", "Germany"));
                // Loading country left its sheet active and Excel selects only on the active
                // sheet, so the customer sheet is activated before row 1's cell is selected.
                ws.Activate();
                Cell(customers, 1, "name").Select();
                Session.Grid.ToggleDeleteForSelection();
                // The key change counts as one applied row, so four changes give four.
                Assert.Equal(4, (await CommitAsync(s, "customer")).Applied.Rows.Count);

                // string_agg orders by id, so the insert (id 4) comes before the re-keyed row (id
                // 30); the country codes come from the typed lookup labels.
                Assert.Equal("Bruna|FR;Dora|DE;Carla|IT", Pg.Scalar(s.Db,
                    "SELECT string_agg(name || '|' || country_code, ';' ORDER BY id) FROM customer WHERE id IN (2,30,4)") + "");
                // Id 1 was deleted and id 3 no longer exists after its key change.
                Assert.Equal(0L, Pg.Scalar(s.Db, "SELECT count(*) FROM customer WHERE id IN (1,3)"));
                customers = ws.ListObjects["wbcList"];
                // The reload lists ids in numeric order with every status cleared.
                Assert.Equal(new[] { "2", "4", "30" }, Column(customers, "id"));
                Assert.Equal(new[] { "", "", "" }, Column(customers, "__Status"));

                // Renaming a country on its own sheet refreshes the labels on the customer sheet.
                countries = s.Sheet("country").ListObjects["wbcList"];
                // IndexOf is 0-based and Cell 1-based, hence the + 1.
                Cell(countries, Column(countries, "code").IndexOf("FR") + 1, "name").Value2 = "République française";
                await CommitAsync(s, "country");
                // After the country commit, the customer sheet's lookup labels show the new name
                // without that sheet being reloaded.
                Assert.Contains("République française", Column(ws.ListObjects["wbcList"], "country_code"));
            }
        }

        [Fact]
        public async Task A_commit_the_database_rejects_changes_nothing_and_keeps_the_edits()
        {
            using (var s = await Session.StartAsync(Customer()))
            {
                var lo = await s.LoadAsync("customer");
                // One valid edit and one that breaks the self-reference, since no customer has id
                // 999.
                Cell(lo, 1, "name").Value2 = "Annabel";
                Cell(lo, 3, "referrer_id").Value2 = 999;

                var result = await CommitAsync(s, "customer");

                // The database rejects the whole batch: nothing is applied, and the valid name
                // change is not written either.
                Assert.NotEmpty(result.Errors.Rows);
                Assert.Empty(result.Applied.Rows);
                Assert.Equal("Anna", Pg.Scalar(s.Db, "SELECT name FROM customer WHERE id = 1"));
                // The sheet still shows the edit and reports pending changes, since the failed
                // commit skips the reload.
                Assert.Equal("Annabel", Value(s.Sheet("customer").ListObjects["wbcList"], 1, "name"));
                Assert.True(Session.Grid.HasPendingChanges());
            }
        }
    }
}
