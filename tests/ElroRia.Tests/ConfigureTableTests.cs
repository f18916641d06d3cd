/*
 * Exercises table configuration end to end against a PostgreSQL database built by
 * Pg.CreateDatabase, then tests the helpers behind it directly. Those helpers are setup detection,
 * ORDER BY and predicate guarding, lookup-map type checks, validation rules, primary-key parsing
 * and the ordering of key-changing updates. In the first class, ApiStandIn and ExcelSession sit in
 * using blocks, and every call goes through the static ThisAddIn State, Data and Config members.
 * WindowJob repeats the calls the configuration window makes, in the same order. The other classes
 * build their columns, tables and change rows by hand, so they need no database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ElroRia.Models;
using ElroRia.Services;
using Xunit;

namespace ElroRia.Tests
{
    /// <summary>
    /// Each test here builds its own database, and every call goes through the shared ThisAddIn
    /// services, so State must be filled before Data or Config are used.
    /// </summary>
    public class ConfigureTableJobTests
    {
        // ConfigureTableWindow (WPF) followed by hand: W1 loads the detection and columns, W7 checks
        // the default filter and order as TryValidateTableSettings does and saves a new
        // configuration, after which the ribbon reloads the sheet. Validation-rule authoring (W4/W5)
        // sits behind State.Entitlements.ValidationRules, which the stand-in's refused licence
        // never grants: this test begins behind that gate, with rules as the designer returns them.
        [Fact]
        public async Task Detected_setup_and_saved_settings_and_rules_reach_the_reload_and_the_validation()
        {
            // Only A1 and B2 are priced under 10, which the saved filter relies on; createdat has
            // a default and modified_by is plain text, giving detection something to find.
            string db = Pg.CreateDatabase(@"
CREATE TABLE public.items (id serial PRIMARY KEY, code text, name text NOT NULL, createdat timestamp DEFAULT now(), modified_by text, price numeric(10,2));
INSERT INTO public.items (code, name, price) VALUES ('A1','Apple',1.5),('B2','Banana',0.5),('C3','Cherry',12);");
            // The using blocks unwind in reverse, so the ExcelSession is disposed before the
            // ApiStandIn.
            using (new ApiStandIn())
            using (var excel = new ExcelSession())
            {
                // st is read after OpenAsync; its SqlServer, Database, ServerType and
                // CurrentEntity key every later call in this test.
                var st = ThisAddIn.State;
                var entity = await WindowJob.OpenAsync(db, "items");   // as the first-use review leaves it

                var detection = await ThisAddIn.Data.DetectTableSetupAsync(entity);
                Assert.Equal("id", detection.PrimaryKey.ToConfigString());
                Assert.Equal("createdat", detection.CreatedAtColumn);
                Assert.False(detection.IsRuntimeMapping(TableColumnRole.UpdatedBy));   // "modified_by" is only a suggestion
                var cols = await ThisAddIn.Data.GetEntityColumnsAsync(entity);
                // Once detected as the created-at column, createdat reaches the column list as not
                // editable.
                Assert.False(cols.Single(c => c.ColumnName == "createdat").IsEditable);

                // BuildValidatedOrderBy throws ArgumentException on terms it refuses (see
                // SqlReadGuardTests), so reaching the save means the window's checks passed; its
                // rebuilt result is discarded because the saved configuration keeps the raw text.
                SqlReadGuard.ValidatePredicate("price < 10");
                SqlReadGuard.BuildValidatedOrderBy("NAME desc", cols, ServerTypes.DialectFor(st.ServerType));
                // Order, not list position, decides run order: code's StartsWith (10) runs before
                // name's MaxLength (20). The disabled Required on modified_by adds nothing.
                var rules = new List<ValidationRule>
                {
                    new ValidationRule { ColumnName = "name", RuleType = ValidationRuleType.MaxLength, RuleValue = "5", Order = 20 },
                    new ValidationRule { ColumnName = "code", RuleType = ValidationRuleType.StartsWith, RuleValue = "A", Order = 10 },
                    new ValidationRule { ColumnName = "modified_by", RuleType = ValidationRuleType.Required, IsEnabled = false, Order = 30 },
                };
                await ThisAddIn.Config.SetTableConfigAsync(st.SqlServer, st.Database, new TableConfiguration
                {
                    Schema = "public", TableName = "items", InitialReviewCompleted = true,
                    PrimaryKeyColumn = "id", DefaultOrderBy = "NAME desc", FilterPredicate = "price < 10", ValidationRules = rules,
                });
                // The filter price < 10 keeps Apple (1.5) and Banana (0.5) and drops Cherry (12),
                // and NAME desc puts Banana first.
                Assert.Equal(new[] { "Banana", "Apple" }, await WindowJob.RefreshAsync(excel, "name"));

                // The rules are read back through GetTableConfig after the refresh, so the check
                // runs on what the store returns rather than on the local list.
                await ThisAddIn.Config.RefreshFromAzureAsync(st.SqlServer, st.Database);
                var saved = ThisAddIn.Config.GetTableConfig(st.SqlServer, st.Database, "public", "items").ValidationRules;
                var errors = ValidationEngine.ValidateData(await ThisAddIn.Data.LoadEntityAsync(st.CurrentEntity, cols), saved);
                // Only Banana breaks a rule: B2 does not start with A, and Banana has 6 characters
                // against MaxLength 5. Under the saved filter and order Banana is the first row,
                // so RowIndex is 1 (indexes are 1-based). The code error comes first because its
                // rule has the lower Order.
                Assert.Equal(new[] { "1 code StartsWith", "1 name MaxLength" }, errors.Select(e => e.RowIndex + " " + e.ColumnName + " " + e.RuleType));
            }
        }

        /// <summary>
        /// Lazy builds the database on first use, and every case of the theory shares it. Here id
        /// is unique, code repeats A, ref has one NULL, and code with name is unique.
        /// </summary>
        private static readonly Lazy<string> ProbeDb = new Lazy<string>(() => Pg.CreateDatabase(@"
CREATE TABLE public.people (id int, code text, ref text, name text);
INSERT INTO public.people VALUES (1,'A','r1','x'),(2,'A','r2','y'),(3,'B',NULL,'z');"));

        // W2: PrimaryKeySelectionWindow's choice is probed for NULLs and duplicates on the database.
        [Theory]
        [InlineData("id", null)]
        [InlineData("code,name", null)]
        [InlineData("code", "do not uniquely identify")]
        [InlineData("ref,id", "contain empty values")]
        [InlineData("nope", "'nope' does not exist")]
        [InlineData(" ", "at least one")]
        public async Task Primary_key_candidate_is_probed_for_nulls_and_duplicates(string columns, string message)
        {
            using (new ApiStandIn())
            using (new ExcelSession())
            {
                // Points the shared state at the probe database; ConnectAsync then uses the
                // settings FillState wrote.
                Pg.FillState(ThisAddIn.State, ProbeDb.Value);
                await ThisAddIn.Auth.ConnectAsync();
                var entity = new EntityInfo { SchemaName = "public", TableName = "people", PrimaryKeyColumn = columns };
                // A blank entry splits into one blank name, which is refused as giving no column.
                // ref,id is unique through id yet is still refused for the NULL ref, and code
                // alone fails because A appears twice.
                var result = await ThisAddIn.Data.ValidatePrimaryKeyCandidateAsync(entity, columns.Split(','));
                Assert.Equal(message == null, result.IsValid);
                if (message != null) Assert.Contains(message, result.Message);
            }
        }
    }

    public class TableSetupDetectorTests
    {
        /// <summary>
        /// Each spec entry is name:sqlType with an optional third part. That part is either
        /// identity, which sets IsIdentity, or a CLR type name, which goes to DataType. For
        /// example, rowno:int:identity gives IsIdentity true and DataType null, and ordinals count
        /// from 1 in spec order.
        /// </summary>
        private static List<EntityColumn> Cols(string spec) => spec.Split(',').Select((c, i) =>
        {
            var p = c.Split(':');
            return new EntityColumn { ColumnName = p[0], SqlDataType = p[1], DataType = p.Length > 2 && p[2] != "identity" ? p[2] : null, IsIdentity = p.Length > 2 && p[2] == "identity", OrdinalPosition = i + 1 };
        }).ToList();

        [Theory]
        [InlineData("code:text,rowno:int:identity,Id:int", "rowno")]
        [InlineData("customerid:int,ID:int", "ID")]
        [InlineData("name:text,customerid:int", "customerid")]
        [InlineData("name:text,qty:bigint", "qty")]
        [InlineData("name:text", null)]
        public void Without_a_saved_or_database_key_the_fallback_picks_identity_then_id_then_integer(string spec, string expected)
        {
            // With no database key, the fallback order is: an identity column, then a column named
            // id in any case (ID wins over customerid), then the first integer column, bigint
            // included. A table of text columns only gets no key, and ToConfigString returns null.
            var result = new TableSetupDetector().Detect(Cols(spec), PrimaryKeyDefinition.Empty);
            Assert.Equal(expected, result.PrimaryKey.ToConfigString());
        }

        [Fact]
        public void Saved_key_beats_the_database_key_unless_a_column_is_gone()
        {
            var cols = Cols("id:int,a:text,b:text");
            var detector = new TableSetupDetector();
            var dbKey = PrimaryKeyDefinition.Parse("id");
            // A saved key whose columns all exist wins over the database key.
            Assert.Equal("a,b", detector.Detect(cols, dbKey, new TableConfiguration { PrimaryKeyColumn = "a,b" }).PrimaryKey.ToConfigString());

            // Column gone is missing, so the saved key gives way to the database key id. The stale
            // key and the stale created-at name old account for the two warnings.
            var stale = detector.Detect(cols, dbKey, new TableConfiguration { PrimaryKeyColumn = "a,gone", CreatedAtColumn = "old" });
            Assert.Equal("id", stale.PrimaryKey.ToConfigString());
            Assert.Equal(2, stale.Warnings.Count);
        }

        [Fact]
        public void Only_typed_or_exactly_named_system_columns_are_enforced()
        {
            // rv is typed rowversion, so it is both hidden and read-only. CreatedAt and UpdatedBy
            // match by exact name and are read-only but stay visible. modified_on is only
            // recognised as the updated-at column and is not forced read-only.
            var result = new TableSetupDetector().Detect(
                Cols("id:int,rv:rowversion:Byte[],Version:varbinary:Byte[],CreatedAt:datetime2:DateTime,UpdatedBy:nvarchar:String,modified_on:datetime2:DateTime"),
                PrimaryKeyDefinition.Parse("id"));
            Assert.True(result.ShouldForceHidden("rv") && result.ShouldForceReadOnly("rv"));
            Assert.True(result.ShouldForceReadOnly("CreatedAt") && result.ShouldForceReadOnly("UpdatedBy"));
            Assert.False(result.ShouldForceHidden("CreatedAt"));
            Assert.Equal("modified_on", result.UpdatedAtColumn);
            Assert.False(result.ShouldForceReadOnly("modified_on"));

            // Without the rowversion type, a varbinary column named Version is still reported as
            // the row-version column but is not forced hidden.
            var nameOnly = new TableSetupDetector().Detect(Cols("id:int,Version:varbinary:Byte[]"), PrimaryKeyDefinition.Parse("id"));
            Assert.Equal("Version", nameOnly.RowVersionColumn);
            Assert.False(nameOnly.ShouldForceHidden("Version"));
        }
    }

    public class SqlReadGuardTests
    {
        private static readonly List<EntityColumn> Cols = new List<EntityColumn> { new EntityColumn { ColumnName = "Name" }, new EntityColumn { ColumnName = "id" } };

        [Fact]
        public void Order_by_is_rebuilt_from_known_columns_and_fixed_directions()
        {
            // Each term is trimmed and matched to a column ignoring case. The stored name is
            // emitted in double quotes, desc becomes DESC, and a term with no direction gets none.
            Assert.Equal("\"Name\" DESC, \"id\"", SqlReadGuard.BuildValidatedOrderBy(" name  desc ,ID", Cols, SqlDialect.PostgreSql));
            // Blank input means no ordering and returns null rather than throwing.
            Assert.Null(SqlReadGuard.BuildValidatedOrderBy(" ", Cols, SqlDialect.PostgreSql));
        }

        [Theory]
        [InlineData("lower(name)")]
        [InlineData("name,")]
        public void Order_by_rejects_expressions_and_empty_terms(string raw)
        {
            // A function call matches no column, and a trailing comma leaves an empty term; both
            // throw instead of being dropped.
            Assert.Throws<ArgumentException>(() => SqlReadGuard.BuildValidatedOrderBy(raw, Cols, SqlDialect.PostgreSql));
        }
    }

    public class LookupMapValidatorTests
    {
        /// <summary>
        /// An Id column gets a Label column beside it, giving the key-plus-display shape of a
        /// lookup table; every label is the same text.
        /// </summary>
        private static DataTable Table(Type type, string column, IEnumerable<object> values)
        {
            var t = new DataTable();
            t.Columns.Add(column, type);
            if (column == "Id") t.Columns.Add("Label", typeof(string));
            foreach (var v in values) t.Rows.Add(column == "Id" ? new[] { v, "label" } : new[] { v });
            return t;
        }

        /// <summary>
        /// The source DataTable column is typed object, so the declared type reaches the validator
        /// only as the CLR name in EntityColumn.DataType. The lookup Id column carries the real
        /// type.
        /// </summary>
        private static LookupMapValidator.ValidationResult Validate(string sourceClr, IEnumerable<object> source, Type idType, IEnumerable<object> ids)
            => LookupMapValidator.Validate(new LookupMap { ColumnName = "fk" },
                new[] { new EntityColumn { ColumnName = "fk", DataType = sourceClr } },
                Table(typeof(object), "fk", source), Table(idType, "Id", ids));

        /// <summary>
        /// A Decimal source fits an Int32 key while its values are whole (1.0 and 2 pass), but 1.5
        /// fails. A String source passes against a Guid key, while Guid against Int32 and DateTime
        /// against String are refused.
        /// </summary>
        [Theory]
        [InlineData("Decimal", "1.0|2", "Int32", "1|2|3", true)]
        [InlineData("Guid", "6f9619ff-8b86-d011-b42d-00cf4fc964ff", "Int32", "1", false)]
        [InlineData("Decimal", "1.5|2", "Int32", "1|2", false)]
        [InlineData("DateTime", "2024-01-01", "String", "A", false)]
        [InlineData("String", "6f9619ff-8b86-d011-b42d-00cf4fc964ff", "Guid", "6f9619ff-8b86-d011-b42d-00cf4fc964ff", true)]
        public void Source_and_lookup_key_types_must_be_compatible(string sourceClr, string source, string idType, string ids, bool valid)
        {
            // Guid ids are parsed separately because Convert.ChangeType cannot turn a string into
            // a Guid.
            Type t = Type.GetType("System." + idType);
            var result = Validate(sourceClr, source.Split('|'), t, ids.Split('|').Select(i => t == typeof(Guid) ? Guid.Parse(i) : Convert.ChangeType(i, t)));
            Assert.Equal(valid, result.IsValid);
        }

        [Fact]
        public void Unmatched_values_fail_only_from_25_sampled_values_and_structure_is_checked_first()
        {
            // The values 100 to 124 match no id. Twenty-five unmatched sampled values make the map
            // invalid, but twenty-four do not.
            Assert.False(Validate("Int32", Enumerable.Range(100, 25).Cast<object>(), typeof(int), new object[] { 1 }).IsValid);
            Assert.True(Validate("Int32", Enumerable.Range(100, 24).Cast<object>(), typeof(int), new object[] { 1 }).IsValid);
            // An empty lookup table does not on its own make the map invalid.
            Assert.True(Validate("Int32", new object[] { 5 }, typeof(int), new object[0]).IsValid);
            // The map names column other, which the source table (column fk) lacks, so it fails
            // even with a null column list and matching values.
            Assert.False(LookupMapValidator.Validate(new LookupMap { ColumnName = "other" }, null, Table(typeof(int), "fk", new object[] { 1 }), Table(typeof(int), "Id", new object[] { 1 })).IsValid);
        }
    }

    public class ValidationEngineTests
    {
        private static DataTable Column(string values)
        {
            // As the sheet hands them over (Range.Value2): numbers and date serials are doubles; a
            // leading ' keeps the value as text, as in Excel.
            var t = new DataTable();
            // The column is typed object so doubles and strings can sit in it side by side, as
            // they do in a sheet range.
            t.Columns.Add("v", typeof(object));
            // For example, '7.5 becomes the string 7.5 and 45292 becomes the double 45292.
            foreach (var v in values.Split('|')) t.Rows.Add(v.StartsWith("'") ? v.Substring(1) : double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (object)d : v);
            return t;
        }

        /// <summary>
        /// Returns the 1-based row indexes of all errors joined by commas. The theory names column
        /// V while the table holds v, so column lookup ignores case.
        /// </summary>
        private static string Run(DataTable data, params ValidationRule[] rules)
            => string.Join(",", ValidationEngine.ValidateData(data, rules.ToList()).Select(e => e.RowIndex));

        /// <summary>
        /// Text rules ignore case (Abc starts with ab, xYZ ends with yz, ABC contains b), and
        /// StartsWith leaves the empty cell alone. Unique trims and ignores case, so ' X ' repeats
        /// x; only later repeats are flagged, never the first. A pattern that does not compile
        /// flags the row.
        /// </summary>
        [Theory]
        [InlineData(ValidationRuleType.Required, null, "a| |b", "2")]
        [InlineData(ValidationRuleType.Unique, null, "x| X |y|x", "2,4")]
        [InlineData(ValidationRuleType.StartsWith, "ab", "Abc|xab|", "2")]
        [InlineData(ValidationRuleType.EndsWith, "yz", "xYZ|yzx", "2")]
        [InlineData(ValidationRuleType.Contains, "b", "abc|ABC", "2")]
        [InlineData(ValidationRuleType.RegexMatch, "^[A-Z]{2}\\d$", "AB1|ab1", "2")]
        [InlineData(ValidationRuleType.RegexMatch, "(", "x", "1")]
        [InlineData(ValidationRuleType.MinLength, "3", "abc|ab", "2")]
        [InlineData(ValidationRuleType.MaxLength, "3", "abc|abcd", "2")]
        [InlineData(ValidationRuleType.MinValue, "10", "10|9.5|abc", "2")]
        [InlineData(ValidationRuleType.MinValue, "2024-01-01", "45292|45291|2023-12-31", "2,3")]
        [InlineData(ValidationRuleType.MaxValue, "10", "10|10.5", "2")]
        [InlineData(ValidationRuleType.MaxValue, "10", "'7.5|'10.5", "2")]
        [InlineData(ValidationRuleType.InList, "Active, Pending", "active| Pending |Closed", "3")]
        [InlineData(ValidationRuleType.NotInList, "x,y", "X|z", "1")]
        public void Each_rule_type_flags_the_rows_that_break_it(ValidationRuleType type, string ruleValue, string values, string badRows)
        {
            // MinValue skips the non-number abc. Against a date, 45292 passes while 45291 and the
            // text 2023-12-31 fail. Numeric text such as '10.5 is still compared as a number.
            // InList trims and ignores case, so only Closed fails, and NotInList flags X against
            // x.
            Assert.Equal(badRows, Run(Column(values), new ValidationRule { ColumnName = "V", RuleType = type, RuleValue = ruleValue }));
        }

        [Fact]
        public void Disabled_rules_deleted_rows_and_unknown_columns_are_skipped_and_rules_run_in_order()
        {
            var data = Column("ab|zz|");
            data.Columns.Add("__Delete", typeof(string));
            data.Rows[1]["__Delete"] = "X";
            var errors = ValidationEngine.ValidateData(data, new List<ValidationRule>
            {
                new ValidationRule { ColumnName = "v", RuleType = ValidationRuleType.StartsWith, RuleValue = "q", Order = 20, ErrorMessage = "needs q" },
                new ValidationRule { ColumnName = "v", RuleType = ValidationRuleType.MaxLength, RuleValue = "1", Order = 10 },
                new ValidationRule { ColumnName = "v", RuleType = ValidationRuleType.Required, IsEnabled = false },
                new ValidationRule { ColumnName = "gone", RuleType = ValidationRuleType.Required },
            });
            // Row 1 (ab) breaks MaxLength 1 (Order 10) and then StartsWith q (Order 20), whose
            // ErrorMessage replaces the default text. Row 2 is marked for deletion and skipped.
            // The empty row 3 would fail only the disabled Required, and the rule on gone adds
            // nothing.
            Assert.Equal(new[] { "1 v must be at most 1 characters", "1 needs q" }, errors.Select(e => e.RowIndex + " " + e.ErrorMessage));
        }
    }

    public class PrimaryKeyTests
    {
        [Fact]
        public void Key_text_is_cleaned_and_row_keys_round_trip()
        {
            // Parse trims each name, drops empty entries and drops repeats compared ignoring case,
            // keeping the first spelling: ' No ,,Branch, no' becomes No,Branch.
            var key = PrimaryKeyDefinition.Parse(" No ,,Branch, no");
            Assert.Equal("No,Branch", key.ToConfigString());
            // Names that are all blank or null leave the key undefined.
            Assert.False(PrimaryKeyDefinition.FromColumns(new[] { " ", null }).IsDefined);

            var values = new Dictionary<string, object> { ["No"] = 7.1, ["Branch"] = "a,\"b\"" };
            string rowKey = key.CreateRowKey(c => values[c]);
            // The double 7.1 is written at round-trip precision as 7.0999999999999996, and the
            // comma and quotes inside Branch survive the round trip.
            Assert.Equal(new Dictionary<string, string> { ["No"] = "7.0999999999999996", ["Branch"] = "a,\"b\"" }, key.ParseRowKey(rowKey));
            // A key with different columns cannot read this row key and returns null rather than a
            // partial map.
            Assert.Null(PrimaryKeyDefinition.Parse("No").ParseRowKey(rowKey));
            Assert.Null(key.ParseRowKey("not json"));
            // A DBNull or whitespace value in any key column gives the empty row key; with
            // keepEmptyText, whitespace text is kept and a key is produced.
            Assert.Equal("", key.CreateRowKey(c => c == "No" ? (object)1 : DBNull.Value));
            Assert.Equal("", key.CreateRowKey(c => c == "No" ? (object)1 : " "));
            Assert.NotEqual("", key.CreateRowKey(c => c == "No" ? (object)1 : " ", keepEmptyText: true));
        }

        /// <summary>
        /// Builds an update moving id from one value to another. json names the columns the update
        /// sets, which the unique-key planner reads.
        /// </summary>
        private static DiffEngine.ChangeRow Move(object from, object to, string json = "{}") => new DiffEngine.ChangeRow
        {
            Operation = "U", Json = json,
            OriginalPrimaryKeyValues = new Dictionary<string, object> { ["id"] = from },
            CurrentPrimaryKeyValues = new Dictionary<string, object> { ["id"] = to },
        };

        [Fact]
        public void Key_changes_run_chain_ends_first_and_swaps_together()
        {
            var key = PrimaryKeyDefinition.Parse("id");
            // a takes 2 while b moves off it, so b runs alone first and a runs next. c and d swap
            // 5 and 6, which no order of single updates allows, so they share one group.
            var a = Move(1, 2); var b = Move(2, 3); var c = Move(5, 6); var d = Move(6, 5);
            var groups = KeyChangeUpdatePlanner.PlanKeyChangeGroups(key, new[] { a, b, c, d });
            Assert.Equal(new[] { new[] { b }, new[] { a }, new[] { c, d } }, groups.Select(g => g.ToArray()));

            var blank = Move(null, 1);
            // A change whose original key is null is not linked to a and lands in its own group
            // after it.
            Assert.Equal(new[] { new[] { a }, new[] { blank } }, KeyChangeUpdatePlanner.PlanKeyChangeGroups(key, new[] { a, blank }).Select(g => g.ToArray()));
            // Key columns compare ignoring case, but their order matters.
            Assert.True(KeyChangeUpdatePlanner.PrimaryKeysMatch(PrimaryKeyDefinition.Parse("A,b"), PrimaryKeyDefinition.Parse("a,B")));
            Assert.False(KeyChangeUpdatePlanner.PrimaryKeysMatch(PrimaryKeyDefinition.Parse("a,b"), PrimaryKeyDefinition.Parse("b,a")));
        }

        [Fact]
        public void Updates_touching_a_unique_key_go_before_inserts()
        {
            // Code matches unique key code ignoring case, and b, one column of key a,b, is enough
            // to match that key. name touches no unique key, so that update stays with the
            // remaining updates.
            var code = Move(1, 1, "{\"Code\":\"X\"}"); var name = Move(2, 2, "{\"name\":\"n\"}"); var part = Move(3, 3, "{\"b\":1}");
            var plan = UniqueConstraintUpdatePlanner.SplitPreInsertUniqueUpdates(
                new[] { PrimaryKeyDefinition.Parse("code"), PrimaryKeyDefinition.Parse("a,b"), PrimaryKeyDefinition.Parse("CODE") },
                new[] { code, name, part });
            Assert.Equal(new[] { code, part }, plan.PreInsertUpdates);
            Assert.Equal(new[] { name }, plan.RemainingUpdates);
            // CODE repeats code ignoring case, so matched keys are listed once each in input order
            // with their first spelling.
            Assert.Equal(new[] { "code", "a,b" }, plan.MatchedUniqueKeys.Select(k => k.ToConfigString()));
        }
    }
}
