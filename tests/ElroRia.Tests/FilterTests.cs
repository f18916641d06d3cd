/*
 * Runs FilterBuilder's SQL text through the add-in at each level. WindowJob opens a table in the
 * shared ThisAddIn state against a database built by Pg. FilterJobTests feeds wizard conditions
 * through BuildWhere, ValidateAdditionalFilter, a direct load and a sheet refresh, and
 * LargeTableTests shows the row limit holding back a load until a filter brings the count down.
 * FilterBuilderTests then pins the exact predicate per dialect and column type, how conditions are
 * joined, which extra filters are rejected and how SqlTypeClassifier sorts type names. Opening
 * must come before any refresh, since RefreshAsync works on whatever State.CurrentEntity holds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElroRia.Models;
using ElroRia.Services;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.Tests
{
    /// <summary>Connects the started add-in to a test database and makes a table current, as Pick Table leaves it.</summary>
    internal static class WindowJob
    {
        /// <summary>
        /// The steps run in a fixed order: FillState points the shared state at the database,
        /// ConnectAsync opens it, EnsureLoadedAsync loads that server's and database's
        /// configuration so SetTableConfigAsync can save into it, and only then is the entity
        /// looked up and made current.
        /// </summary>
        public static async Task<EntityInfo> OpenAsync(string db, string table, TableConfiguration config = null)
        {
            var st = ThisAddIn.State;
            Pg.FillState(st, db);
            await ThisAddIn.Auth.ConnectAsync();
            await ThisAddIn.Config.EnsureLoadedAsync(st.SqlServer, st.Database);
            // A reviewed configuration, so the load asks no first-use key question (a WPF prompt).
            config = config ?? new TableConfiguration { PrimaryKeyColumn = "id" };
            // A passed configuration is changed in place, so callers only set the key and any
            // default filter; schema, table name and the review flag are always overwritten here.
            config.Schema = "public";
            config.TableName = table;
            config.InitialReviewCompleted = true;
            await ThisAddIn.Config.SetTableConfigAsync(st.SqlServer, st.Database, config);
            // Single throws when no entity, or more than one, has this table name.
            st.CurrentEntity = (await ThisAddIn.Data.GetEntitiesAsync()).Single(e => e.TableName == table);
            return st.CurrentEntity;
        }

        /// <summary>
        /// Runs RefreshAsync until it reaches the ribbon (its tab activation, or the large-table
        /// dialog), which can't load without WPF; returns the loaded list's values of a column, or
        /// null when nothing was loaded.
        /// </summary>
        public static async Task<List<string>> RefreshAsync(ExcelSession excel, string column)
        {
            // The result of StopsAtWpf is not used; what loaded is read back from the workbook
            // instead.
            await Wpf.StopsAtWpf(() => ThisAddIn.Grid.RefreshAsync());
            // SingleOrDefault over every list object on every worksheet gives null when nothing
            // was rendered and throws if more than one exists, so callers keep at most one loaded
            // table per workbook.
            var lo = excel.App.Worksheets.Cast<Excel.Worksheet>().SelectMany(w => w.ListObjects.Cast<Excel.ListObject>()).SingleOrDefault();
            // Data body rows are 1-based; Convert.ToString turns a numeric Value2 such as 2.0 into
            // "2" and an empty cell's null into an empty string.
            return lo == null ? null : Enumerable.Range(1, lo.ListRows.Count)
                .Select(r => System.Convert.ToString(lo.ListColumns[column].DataBodyRange.Cells[r, 1].Value2)).ToList();
        }

        /// <summary>
        /// Value2 carries the second bound for Between and is null for the one-value operators.
        /// </summary>
        public static FilterBuilder.Condition Cond(string column, string op, string v1 = null, string v2 = null)
            => new FilterBuilder.Condition { Column = column, Operator = op, Value1 = v1, Value2 = v2 };
    }

    public class FilterJobTests
    {
        // FilterWizardWindow (WPF) is followed by hand: its conditions go through BuildWhere in the
        // connection's dialect, Preview counts the rows LoadEntityAsync returns, Apply validates,
        // and the ribbon stores ActiveSheetFilter and reloads.
        [Fact]
        public async Task Wizard_conditions_filter_the_preview_and_the_reload()
        {
            // Tracing the conditions below: Contains on customer matches ids 1, 2 and 4
            // case-insensitively, In 20 and 40 keeps ids 2, 3 and 4, and the date keeps ids 2 and
            // 3; joined with AND, only id 2 is left.
            string db = Pg.CreateDatabase(@"
CREATE TABLE public.orders (id int PRIMARY KEY, customer text NOT NULL, amount numeric(10,2), placed date);
INSERT INTO public.orders VALUES (1,'Anna',5,'2024-03-01'),(2,'Hannah',20,'2024-03-05'),(3,'Bruno',20,'2024-03-05'),(4,'Joanna',40,'2024-04-01');");
            using (new ApiStandIn())
            using (var excel = new ExcelSession())
            {
                var entity = await WindowJob.OpenAsync(db, "orders");
                var cols = await ThisAddIn.Data.GetEntityColumnsAsync(entity);
                var conditions = new[]
                {
                    WindowJob.Cond("customer", "Contains", "ANNA"),
                    WindowJob.Cond("amount", "In", "20\r\n40\r\n"),          // InValuesWindow's text
                    WindowJob.Cond("placed", "On (DATE)", "2024-03-05"),
                };
                // The dialect comes from the connected server's type, so here the conditions come
                // out with PostgreSQL quoting.
                string sql = FilterBuilder.BuildWhere(conditions, cols, ServerTypes.DialectFor(ThisAddIn.State.ServerType));
                // Throws ArgumentException on text it rejects; the test fails here if the wizard's
                // own output is refused.
                FilterBuilder.ValidateAdditionalFilter(sql);
                // The clause filters on the server, so the load returns only the traced row.
                Assert.Equal(1, (await ThisAddIn.Data.LoadEntityAsync(ThisAddIn.State.CurrentEntity, cols, sql)).Rows.Count);

                // Setting ActiveSheetFilter and refreshing renders that same single row into the
                // sheet's list object.
                ThisAddIn.Grid.ActiveSheetFilter = sql;
                Assert.Equal(new[] { "Hannah" }, await WindowJob.RefreshAsync(excel, "customer"));
            }
        }
    }

    public class LargeTableTests
    {
        // Over 50,000 rows (default filter included) RefreshAsync opens LargeDatasetFilterDialog,
        // which stops it here before anything loads; its Check Count and Load Data take a
        // FilterBuilder clause, and a clause within the limit (50,000 included) loads.
        [Fact]
        public async Task A_table_over_the_limit_loads_only_once_a_filter_brings_it_to_the_limit()
        {
            // 50,002 rows with only id 1 of the rare kind. With the default filter id <> 2 the
            // table still has 50,001 rows, one over the limit, so the first refresh renders
            // nothing.
            string db = Pg.CreateDatabase(@"
CREATE TABLE public.events (id int PRIMARY KEY, kind text NOT NULL);
INSERT INTO public.events SELECT g, CASE WHEN g = 1 THEN 'rare' ELSE 'common' END FROM generate_series(1, 50002) g;");
            using (new ApiStandIn())
            using (var excel = new ExcelSession())
            {
                // FilterPredicate is the table's default filter; it is applied to the count and
                // the loads below together with any sheet filter.
                var entity = await WindowJob.OpenAsync(db, "events", new TableConfiguration { PrimaryKeyColumn = "id", FilterPredicate = "id <> 2" });
                // Null means the workbook holds no list object after the refresh.
                Assert.Null(await WindowJob.RefreshAsync(excel, "id"));

                var cols = await ThisAddIn.Data.GetEntityColumnsAsync(entity);
                string clause = FilterBuilder.BuildWhere(new[] { WindowJob.Cond("kind", "=", "common") }, cols, SqlDialect.PostgreSql);
                // The count combines default filter and clause: 50,002 minus id 1 (rare) minus id
                // 2 (default filter) is 50,000, returned as a long.
                Assert.Equal(50000L, await ThisAddIn.Data.GetRowCountAsync(entity, clause));
                ThisAddIn.Grid.ActiveSheetFilter = clause;
                Assert.Equal(50000, (await WindowJob.RefreshAsync(excel, "id")).Count);
            }
        }
    }

    public class FilterBuilderTests
    {
        /// <summary>
        /// Each row gives the dialect, the metadata type, the operator, one or two typed values and
        /// the expected clause, or null when no predicate is built. Across rows: PostgreSQL escapes
        /// LIKE wildcards with a backslash and doubles quotes, SQL Server wraps wildcards in
        /// brackets and prefixes N to text, Databricks escapes the quote with a backslash; On over
        /// a timestamp becomes a one-day half-open range but over a date an equality; a numeric In
        /// drops entries that don't parse, a number that doesn't parse compares with NULL, and a
        /// date that doesn't parse stays a quoted string.
        /// </summary>
        [Theory]
        [InlineData(SqlDialect.PostgreSql, "String", "Is Null", null, null, "(\"Col\" IS NULL)")]
        [InlineData(SqlDialect.SqlServer, "Int32", "Is Not Null", null, null, "([Col] IS NOT NULL)")]
        [InlineData(SqlDialect.PostgreSql, "String", "Contains", "50%_a'b", null, "(\"Col\" ILIKE '%50\\%\\_a''b%' ESCAPE '\\')")]
        [InlineData(SqlDialect.SqlServer, "String", "Contains", "50%_[a'b", null, "([Col] LIKE N'%50[%][_][[]a''b%')")]
        [InlineData(SqlDialect.Databricks, "String", "Contains", "it's", null, "(`Col` ILIKE '%it\\'s%' ESCAPE '\\\\')")]
        [InlineData(SqlDialect.PostgreSql, "String", "Starts With", "ab", null, "(\"Col\" ILIKE 'ab%' ESCAPE '\\')")]
        [InlineData(SqlDialect.PostgreSql, "String", "Ends With", "ab", null, "(\"Col\" ILIKE '%ab' ESCAPE '\\')")]
        [InlineData(SqlDialect.SqlServer, "String", "=", "O'Hara", null, "([Col] = N'O''Hara')")]
        [InlineData(SqlDialect.PostgreSql, "String", "!=", "x", null, "(\"Col\" <> 'x')")]
        [InlineData(SqlDialect.PostgreSql, "String", "In", "a\r\n b\r\n\r\n", null, "(\"Col\" IN ('a',' b'))")]
        [InlineData(SqlDialect.PostgreSql, "Int32", "In", "1\n x\n2.5", null, "(\"Col\" IN (1,2.5))")]
        [InlineData(SqlDialect.PostgreSql, "Int32", "In", "x", null, null)]
        [InlineData(SqlDialect.PostgreSql, "Decimal", ">=", "1.5", null, "(\"Col\" >= 1.5)")]
        [InlineData(SqlDialect.PostgreSql, "Int32", "Between", "1", "9", "(\"Col\" BETWEEN 1 AND 9)")]
        [InlineData(SqlDialect.PostgreSql, "Int32", "=", "abc", null, "(\"Col\" = NULL)")]
        [InlineData(SqlDialect.PostgreSql, "Boolean", "!=", "true", null, "(\"Col\" <> TRUE)")]
        [InlineData(SqlDialect.PostgreSql, "DateTime", "On", "2024-03-05", null, "(\"Col\" >= TIMESTAMP '2024-03-05 00:00:00' AND \"Col\" < (TIMESTAMP '2024-03-05 00:00:00' + INTERVAL '1 day'))")]
        [InlineData(SqlDialect.SqlServer, "DateTime", "On", "2024-03-05", null, "([Col] >= '2024-03-05T00:00:00' AND [Col] < DATEADD(day,1,'2024-03-05T00:00:00'))")]
        [InlineData(SqlDialect.Databricks, "DateTime", "On", "2024-03-05", null, "(`Col` >= TIMESTAMP '2024-03-05 00:00:00' AND `Col` < dateadd(DAY, 1, TIMESTAMP '2024-03-05 00:00:00'))")]
        [InlineData(SqlDialect.PostgreSql, "date", "On", "2024-03-05", null, "(\"Col\" = DATE '2024-03-05')")]
        [InlineData(SqlDialect.PostgreSql, "DateTime", "On (DATE)", "2024-03-05 10:00", null, "(CAST(\"Col\" AS DATE) = DATE '2024-03-05')")]
        [InlineData(SqlDialect.PostgreSql, "DateTime", "On (TIME)", "2024-03-05 10:00", null, "(\"Col\" = TIMESTAMP '2024-03-05 10:00:00')")]
        [InlineData(SqlDialect.PostgreSql, "DateTime", "Before", "2024-03-05", null, "(\"Col\" < TIMESTAMP '2024-03-05 00:00:00')")]
        [InlineData(SqlDialect.SqlServer, "date", "After", "2024-03-05", null, "([Col] > '20240305')")]
        [InlineData(SqlDialect.PostgreSql, "DateTime", "Between", "2024-03-01", "2024-03-31", "(\"Col\" BETWEEN TIMESTAMP '2024-03-01 00:00:00' AND TIMESTAMP '2024-03-31 00:00:00')")]
        [InlineData(SqlDialect.PostgreSql, "DateTime", "Before", "not a date", null, "(\"Col\" < 'not a date')")]
        [InlineData(SqlDialect.PostgreSql, "DateTime", "Contains", "x", null, null)]
        public void Each_operator_builds_its_predicate_in_the_dialect(SqlDialect dialect, string type, string op, string v1, string v2, string expected)
        {
            // The metadata spells the column Col while the condition says col, and the expected
            // text quotes Col, so the match ignores case and the metadata's spelling wins.
            var meta = new List<EntityColumn> { new EntityColumn { ColumnName = "Col", DataType = type } };
            Assert.Equal(expected, FilterBuilder.BuildWhere(new[] { WindowJob.Cond("col", op, v1, v2) }, meta, dialect));
        }

        [Fact]
        public void Conditions_are_bracketed_and_joined_with_and_skipping_blank_columns()
        {
            // The first value stays data, not SQL: with no column metadata it becomes a quoted
            // text literal. The condition on a blank-only column name is skipped, and the rest are
            // each bracketed and joined with AND.
            var conditions = new[] { WindowJob.Cond("a", "=", "1 OR 1=1"), WindowJob.Cond(" ", "=", "x"), WindowJob.Cond("b", "Is Null") };
            Assert.Equal("(\"a\" = '1 OR 1=1') AND (\"b\" IS NULL)", FilterBuilder.BuildWhere(conditions, null, SqlDialect.PostgreSql));
            // When every condition is skipped the result is null rather than an empty string.
            Assert.Null(FilterBuilder.BuildWhere(new[] { WindowJob.Cond("", "=", "x") }, null, SqlDialect.PostgreSql));
        }

        /// <summary>
        /// Each input holds one rejected form: a statement separator, a line comment, a block
        /// comment, or a subquery with select in lower case.
        /// </summary>
        [Theory]
        [InlineData("a = 1; DROP TABLE t")]
        [InlineData("a = 1 -- rest")]
        [InlineData("a /* x */ = 1")]
        [InlineData("a IN (select id FROM t)")]
        public void ValidateAdditionalFilter_rejects_statement_comment_and_subquery_text(string sql)
        {
            Assert.Throws<System.ArgumentException>(() => FilterBuilder.ValidateAdditionalFilter(sql));
        }

        [Fact]
        public void ValidateAdditionalFilter_accepts_names_that_only_contain_a_keyword()
        {
            // Keywords that only appear inside quoted names such as selected_on or unionized pass,
            // and a null filter is accepted without throwing.
            FilterBuilder.ValidateAdditionalFilter("\"selected_on\" IS NULL AND \"unionized\" = TRUE");
            FilterBuilder.ValidateAdditionalFilter(null);
        }

        /// <summary>
        /// Each row gives a provider-style or CLR-style type name and the four expected answers:
        /// date-like, pure date, numeric, text; date counts as both date-like and pure date, while
        /// a timestamp with a time-zone clause is date-like only.
        /// </summary>
        [Theory]
        [InlineData("decimal(10,2)", false, false, true, false)]
        [InlineData("timestamp without time zone", true, false, false, false)]
        [InlineData("date", true, true, false, false)]
        [InlineData("DateTime", true, false, false, false)]
        [InlineData("character varying(20)", false, false, false, true)]
        [InlineData("timestamp", false, false, false, false)]
        public void SqlTypeClassifier_sorts_provider_and_clr_type_names(string type, bool dateLike, bool pureDate, bool numeric, bool text)
        {
            Assert.Equal(dateLike, SqlTypeClassifier.IsDateLike(type));
            Assert.Equal(pureDate, SqlTypeClassifier.IsPureDate(type));
            Assert.Equal(numeric, SqlTypeClassifier.IsNumeric(type));
            Assert.Equal(text, SqlTypeClassifier.IsString(type));
        }
    }
}
