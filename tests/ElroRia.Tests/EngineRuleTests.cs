/*
 * Each test builds an AppState or an options object by hand and calls a connect method, builder,
 * parser or validator. It then asserts on the exact text or object returned, or on the exception
 * thrown; refused connects must also leave IsConnected false. Private members of SqlDataService,
 * its executors, DatabricksDataService and PostgresDataService are reached by reflection, and Call
 * rethrows the inner exception so asserts see the real type. The culture test sets en-GB on the
 * thread and restores the previous culture in finally. SilentLog and NamedService fill the ILog
 * and IDataService slots.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ElroRia.Models;
using ElroRia.Services;
using ElroRia.Services.Databricks;
using ElroRia.Services.Lakebase;
using ElroRia.Services.Postgres;
using Microsoft.Data.SqlClient;
using Npgsql;
using Xunit;

namespace ElroRia.Tests
{
    /// <summary>
    /// SQL Server / Azure SQL / Fabric, Databricks and Lakebase can't be reached from this machine:
    /// what their paths do without a server (connection strings, SQL, batch plans, parsers,
    /// validators, error texts, driver detection, routing).
    /// </summary>
    public class EngineRuleTests
    {
        // ---- Connection strings and the connect paths that stop before a server ----

        [Theory]
        [InlineData("SQL", "SQL Authentication requires Username and Password.")]
        [InlineData("PASSWORD", "Azure AD Password Authentication requires Username and Password.")]
        [InlineData("SPN", "Service Principal Authentication requires Client ID (Username) and Client Secret (Password).")]
        public async Task Sql_server_connect_refuses_a_credential_mode_without_its_password(string authMode, string message)
        {
            // A blank server type is SQL Server.
            var state = new AppState { ServerType = "", SqlServer = "sql.example.com", AuthMode = authMode, SqlUser = "bob", SqlPassword = " " };

            // A whitespace-only SqlPassword counts as missing. Each mode is refused with a message
            // naming that mode, before any server answer could produce a different error.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new AuthService(state).ConnectAsync());

            Assert.Equal(message, ex.Message);
            Assert.False(state.IsConnected);
        }

        [Theory]
        [InlineData("no", "Optional")]
        [InlineData("Strict", "Strict")]
        [InlineData(null, "Mandatory")]
        public void Sql_server_encryption_mode_maps_to_the_drivers_option(string encryptMode, string expected)
        {
            // 'no' maps to Optional, Strict passes through, and null falls back to Mandatory.
            Assert.Equal(SqlConnectionEncryptOption.Parse(expected), ConnectionStringImporter.ToEncryptOption(encryptMode));
        }

        [Theory]
        [InlineData("Optional", false, SslMode.Prefer)]
        [InlineData("Mandatory", false, SslMode.VerifyFull)]
        [InlineData("Mandatory", true, SslMode.Require)]
        public void Postgres_connection_string_verifies_the_certificate_unless_trusted(string encryptMode, bool trust, SslMode expected)
        {
            // The built string is parsed back through Npgsql's own builder, so the asserts read
            // real values. The bracketed IPv6 host splits into host ::1 and port 5433, and the
            // user name is trimmed.
            var csb = new NpgsqlConnectionStringBuilder(PostgresConnectionStringBuilder.Build(new PostgresConnectionOptions
            {
                Server = "[::1]:5433", Database = "sales", User = " bob ", Password = "pw", EncryptMode = encryptMode, TrustServerCertificate = trust
            }));

            // Mandatory alone gives VerifyFull, trusting the server certificate lowers that to
            // Require, and Optional gives Prefer.
            Assert.Equal(expected, csb.SslMode);
            Assert.Equal("::1", csb.Host);
            Assert.Equal(5433, csb.Port);
            Assert.Equal("bob", csb.Username);
        }

        /// <summary>
        /// In the PAT case, the host loses its scheme and is lower-cased, and the path gains a
        /// leading slash and loses its trailing one. The secret is braced with its } doubled, and
        /// UID=token goes with AuthMech=3. In the OAUTH case, AuthMech=11 and Auth_Flow=2 are used,
        /// the secret is left unbraced, a driver name already in braces is not braced again, and a
        /// null catalog leaves Catalog out.
        /// </summary>
        [Theory]
        [InlineData("https://ADB-1.7.AzureDatabricks.net", "sql/1.0/warehouses/abc123/", "main", "pat", "dapi;x}", "Databricks ODBC Driver",
            "Driver={Databricks ODBC Driver};Host=adb-1.7.azuredatabricks.net;Port=443;HTTPPath=/sql/1.0/warehouses/abc123;SSL=1;ThriftTransport=2;" +
            "Catalog=main;UseNativeQuery=1;EnableNativeParameterizedQuery=1;AuthMech=3;UID=token;PWD={dapi;x}}}")]
        [InlineData("adb-1.7.azuredatabricks.net", "/sql/1.0/warehouses/abc123", null, "OAUTH", "k3y=", "{Simba Spark ODBC Driver}",
            "Driver={Simba Spark ODBC Driver};Host=adb-1.7.azuredatabricks.net;Port=443;HTTPPath=/sql/1.0/warehouses/abc123;SSL=1;ThriftTransport=2;" +
            "UseNativeQuery=1;EnableNativeParameterizedQuery=1;AuthMech=11;Auth_Flow=2;PWD=k3y=;EnableTokenCache=1")]
        public void Databricks_connection_string_per_auth_mode(string host, string path, string catalog, string mode, string secret, string driver, string expected)
        {
            Assert.Equal(expected, DatabricksConnectionStringBuilder.Build(new DatabricksConnectionOptions
            {
                Host = host, HttpPath = path, Catalog = catalog, AuthMode = mode, Secret = secret, Driver = driver
            }));
        }

        [Fact]
        public async Task Databricks_connect_reports_the_driver_is_not_installed_here()
        {
            var state = new AppState
            {
                ServerType = "Databricks", SqlServer = "adb-1.7.azuredatabricks.net", DatabricksHttpPath = "/sql/1.0/warehouses/abc123",
                AuthMode = "PAT", SqlPassword = "dapi-secret"
            };

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new AuthService(state).ConnectAsync());

            // The message names the process bitness, so the expected text depends on whether the
            // tests run 64-bit or 32-bit.
            Assert.StartsWith("No Databricks ODBC driver is registered for the " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + " process. Install", ex.Message);
            Assert.False(state.IsConnected);
        }

        [Fact]
        public async Task Lakebase_connect_refuses_a_provisioned_instance_before_signing_in()
        {
            // The host has the instance-*.database.cloud.databricks.com shape, which the connect
            // path reads as a Provisioned instance.
            var state = new AppState
            {
                ServerType = "Lakebase", SqlServer = "instance-abc.database.cloud.databricks.com", DatabricksHttpPath = "adb-1.7.azuredatabricks.net"
            };

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new AuthService(state).ConnectAsync());

            Assert.StartsWith("This is a Lakebase Provisioned instance.", ex.Message);
            Assert.False(state.IsConnected);
        }

        /// <summary>
        /// In the first case, tcp: is dropped, the comma-separated port is kept, and Encrypt=False
        /// gives Optional. In the second, Host and Port join with a colon, and SSL Mode=Disable
        /// also gives Optional. The URI case carries no sslmode and gets Mandatory.
        /// </summary>
        [Theory]
        [InlineData("Server=tcp:sql.example.com,1433;Initial Catalog=sales;User ID=bob;Password=pw;Encrypt=False",
            "SqlServer", "sql.example.com,1433", "SQL", "pw", "Optional")]
        [InlineData("Host=db.example;Port=5433;Database=sales;Username=bob;Password=pw;SSL Mode=Disable",
            "PostgreSql", "db.example:5433", "PASSWORD", "pw", "Optional")]
        [InlineData("postgresql://bob:pw@db.example:5433/sales",
            "PostgreSql", "db.example:5433", "PASSWORD", null, "Mandatory")]
        public void Importer_reads_a_pasted_connection_string(string text, string serverType, string server, string authMode, string password, string encrypt)
        {
            // The error text is passed as the assert message, so a refused parse shows why it
            // failed.
            Assert.True(ConnectionStringImporter.TryParse(text, out ConnectionStringImportResult r, out string error), error);

            Assert.Equal(new[] { serverType, server, "sales", authMode, "bob", password, encrypt },
                new[] { r.ServerType, r.Server, r.Database, r.AuthMode, r.Username, r.Password, r.EncryptMode });
        }

        [Fact]
        public void Importer_refuses_a_uri_that_is_not_postgresql()
        {
            Assert.False(ConnectionStringImporter.TryParse("mysql://bob:pw@db.example/sales", out var result, out string error));
            // On refusal the out result is null, not a partly filled object.
            Assert.Null(result);
            Assert.Equal("Only postgresql:// addresses can be read as a URI.", error);
        }

        // ---- Endpoint validators ----

        [Theory]
        [InlineData("HTTPS://ADB-1.7.AzureDatabricks.net.", "adb-1.7.azuredatabricks.net", null)]
        [InlineData("http://adb-1.7.azuredatabricks.net", null, "must use HTTPS")]
        [InlineData("adb-1.7.azuredatabricks.net/sql/1.0", null, "without credentials, a path")]
        [InlineData("adb-1.7.azuredatabricks.net:8443", null, "use port 443")]
        [InlineData("adb-1.7.azuredatabricks.net;Driver=x", null, "invalid characters")]
        [InlineData("warehouse.example.com", null, "not a recognized Databricks workspace domain")]
        public void Databricks_workspace_host_is_normalized_or_refused(string input, string normalized, string errorPart)
        {
            // The first case drops the scheme, the case and the trailing dot. HTTP, a path, a port
            // other than 443, ; characters and a non-Databricks domain are each refused with a
            // message containing the shown text.
            bool ok = DatabricksEndpointValidator.TryNormalizeHost(input, out string host, out string error);

            Assert.Equal(normalized != null, ok);
            // Whenever the method returns false, host is null.
            Assert.Equal(normalized, host);
            if (errorPart != null) Assert.Contains(errorPart, error);
        }

        [Theory]
        [InlineData("sql/1.0/warehouses/AbC_1/", "/sql/1.0/warehouses/AbC_1", null)]
        [InlineData("https://adb-1.7.azuredatabricks.net/sql/1.0/warehouses/abc", null, "Enter only the SQL warehouse HTTP Path")]
        [InlineData("/sql/protocolv1/o/123/0123-456-abc", null, "/sql/1.0/warehouses/<warehouse-id>")]
        public void Databricks_http_path_is_normalized_or_refused(string input, string normalized, string errorPart)
        {
            // A leading slash is added and the trailing one dropped, keeping the warehouse id's
            // case. A full URL, or a path not under /sql/1.0/warehouses/, is refused.
            bool ok = DatabricksEndpointValidator.TryNormalizeHttpPath(input, out string path, out string error);

            Assert.Equal(normalized != null, ok);
            Assert.Equal(normalized, path);
            if (errorPart != null) Assert.Contains(errorPart, error);
        }

        [Theory]
        [InlineData("postgresql://me%40corp.com@ep-cool-1-pooler.database.westeurope.azuredatabricks.net:5432/db?sslmode=require",
            "ep-cool-1.database.westeurope.azuredatabricks.net", null)]
        [InlineData("db.example.com", null, "should look like ep-xxxx")]
        [InlineData(" ", null, "Enter the Lakebase compute host")]
        public void Lakebase_compute_host_is_reduced_to_the_direct_host_or_refused(string input, string normalized, string errorPart)
        {
            // The URI is cut to its host, and the -pooler suffix of the endpoint name is removed,
            // so ep-cool-1-pooler gives ep-cool-1. The user, port, database and query are dropped.
            bool ok = LakebaseEndpointValidator.TryNormalizeHost(input, out string host, out string error);

            Assert.Equal(normalized != null, ok);
            Assert.Equal(normalized, host);
            if (errorPart != null) Assert.Contains(errorPart, error);
        }

        // ---- SQL for a change set and the batch plans ----

        [Theory]
        [InlineData("wh1.datawarehouse.fabric.microsoft.com", typeof(FabricWarehouseDmlExecutor), 1000, true)]
        [InlineData("db1.database.fabric.microsoft.com", typeof(SqlServerDmlExecutor), 600, false)]
        public void Sql_data_service_picks_the_executor_and_its_batch_limits_by_host(string host, Type executorType, int rowsAtTwoParameters, bool acceptsDoubleMergeCount)
        {
            // Only the host tells the Fabric endpoints apart: datawarehouse.fabric gets the
            // warehouse executor, and database.fabric gets the SQL Server one.
            var state = new AppState { ServerType = "SqlServer", SqlServer = host };
            var service = new SqlDataService(state, new AuthService(state), new SilentLog(), new ConfigService());

            object executor = Call(service, "ResolveExecutor");

            Assert.IsType(executorType, executor);
            // At 2 parameters a row, the row caps (1000 and 600) bind before the parameter limit,
            // since 2080 / 2 = 1040. At 7 parameters, 2080 / 7 rounds down to 297.
            Assert.Equal(rowsAtTwoParameters, (int)Call(executor, "ComputeBatchSize", 2));
            Assert.Equal(297, (int)Call(executor, "ComputeBatchSize", 7)); // both stop at 2080 parameters
            bool accepted = true;
            // Called with 20 and 10, the Fabric executor accepts the doubled count while the SQL
            // Server executor throws InvalidOperationException.
            try { Call(executor, "ValidateUpdateRowsAffected", 20, 10, null); }
            catch (InvalidOperationException) { accepted = false; }
            Assert.Equal(acceptsDoubleMergeCount, accepted);
        }

        [Fact]
        public void Update_batches_are_sized_by_the_changed_columns_and_their_masks()
        {
            // 30 rows each changing the same 70 columns, one key column: 1 + 70 + 2 masks = 73
            // parameters a row, so 2080 / 73 = 28 rows fit in one statement.
            var columns = Enumerable.Range(0, 70).Select(i => "c" + i).ToList();
            var rows = Enumerable.Range(0, 30).Select(i => columns).ToList();

            // The selector hands back each row's changed-column list; fixedParamsPerRow counts the
            // one key column in every row's parameter total.
            var batches = SqlBatchHelpers.ChunkUpdateRowsByColumnAffinity(rows, r => r, fixedParamsPerRow: 1).ToList();

            Assert.Equal(new[] { 28, 2 }, batches.Select(b => b.Rows.Count));
            // The first batch carries all 70 changed columns, since every row changes the same
            // set.
            Assert.Equal(70, batches[0].Columns.Count);
        }

        [Fact]
        public void Sql_server_merge_source_join_and_mask_test_as_the_executor_builds_them()
        {
            // The second key column contains ], which bracket quoting must double, as the join
            // below shows.
            var key = PrimaryKeyDefinition.FromColumns(new[] { "id", "re]gion" });
            var values = new List<List<string>>
            {
                new List<string> { "0", "@U0_K0", "@U0_K1", "@U0_C0", "@U0_M0" },
                new List<string> { "1", "@U1_K0", "@U1_K1", "@U1_C0", "@U1_M0" }
            };
            // The aliases follow the value order: ordinal, one __Pk_n per key column, then __Val_n
            // and __Mask_n.
            var aliases = new List<string> { "__BatchOrdinal", SqlBatchHelpers.BatchPrimaryKeyAlias(0), SqlBatchHelpers.BatchPrimaryKeyAlias(1),
                SqlBatchHelpers.BatchValueAlias(0), SqlBatchHelpers.BatchMaskAlias(0) };

            // Only the first SELECT names its columns; later rows list bare values after UNION ALL
            // on new lines, and the derived table is called B.
            Assert.Equal("(SELECT 0 AS [__BatchOrdinal], @U0_K0 AS [__Pk_0], @U0_K1 AS [__Pk_1], @U0_C0 AS [__Val_0], @U0_M0 AS [__Mask_0]"
                + Environment.NewLine + "UNION ALL SELECT 1, @U1_K0, @U1_K1, @U1_C0, @U1_M0) AS B",
                SqlBatchHelpers.BuildUnionAllBatchTable(values, aliases));
            Assert.Equal("T.[id] = B.[__Pk_0] AND T.[re]]gion] = B.[__Pk_1]", SqlBatchHelpers.BuildBatchPrimaryKeyJoin(key, "T", "B"));
            // Column 63 is bit 1 of the second mask; the CAST keeps the AND in bigint.
            Assert.Equal("B.[__Mask_1] & CAST(2 AS bigint) <> 0", SqlBatchHelpers.BuildMaskTest("B", 63));
        }

        [Fact]
        public void Databricks_change_set_sql_inlines_escaped_literals_and_keeps_a_changed_key_apart_from_the_join()
        {
            // Each of catalog, schema and table gets its own backticks.
            string table = DatabricksSqlDialect.QuoteQualifiedTable("main", "sales", "orders");

            // A long becomes bare digits. A string is single-quoted with its quote and newline
            // backslash-escaped, and DBNull becomes NULL.
            string insert = DatabricksSqlDialect.BuildMultiRowInsertSql(table, new[] { "id", "note" }, new[]
            {
                new[] { DatabricksSqlDialect.FormatLiteral(1L), DatabricksSqlDialect.FormatLiteral("O'Brien\n") },
                new[] { DatabricksSqlDialect.FormatLiteral(2L), DatabricksSqlDialect.FormatLiteral(DBNull.Value) }
            });
            // Row 1 changes note only; row 2 moves its key from 2 to 3.
            string update = DatabricksSqlDialect.BuildMergeUpdateSql(table, new[] { "id" }, new[] { "note", "id" },
                new[] { "`updated_at` = current_timestamp()" }, new[]
                {
                    new[] { "1", "'x'", "TRUE", "NULL", "FALSE" },
                    new[] { "2", "NULL", "FALSE", "3", "TRUE" }
                });
            string delete = DatabricksSqlDialect.BuildMergeDeleteSql(table, new[] { "id" }, new[] { new[] { "1" }, new[] { "2" } });

            Assert.Equal("INSERT INTO `main`.`sales`.`orders` (`id`, `note`) VALUES (1, 'O\\'Brien\\n'), (2, NULL)", insert);
            // The VALUES table has Spark's default col1..colN names, which are aliased back. Each
            // column gets a __set_ flag, and a changed key column carries its new value as __upd_
            // so the ON join still matches the old id. Row 2 therefore moves to 3 and keeps its
            // note. Extra set clauses such as updated_at are appended to every matched row.
            Assert.Equal("MERGE INTO `main`.`sales`.`orders` AS T USING (SELECT col1 AS `id`, col2 AS `note`, col3 AS `__set_note`, col4 AS `__upd_id`, col5 AS `__set_id` " +
                "FROM VALUES (1, 'x', TRUE, NULL, FALSE), (2, NULL, FALSE, 3, TRUE)) AS `S` ON T.`id` = S.`id` WHEN MATCHED THEN UPDATE SET " +
                "`note` = CASE WHEN S.`__set_note` THEN S.`note` ELSE T.`note` END, `id` = CASE WHEN S.`__set_id` THEN S.`__upd_id` ELSE T.`id` END, " +
                "`updated_at` = current_timestamp()", update);
            // Delete keys become a UNION ALL of SELECTs rather than a VALUES list.
            Assert.Equal("MERGE INTO `main`.`sales`.`orders` AS T USING (SELECT 1 AS `id` UNION ALL SELECT 2 AS `id`) AS `S` ON T.`id` = S.`id` WHEN MATCHED THEN DELETE", delete);
        }

        // ---- Databricks table metadata ----

        private const string OrdersDdl =
            "CREATE TABLE main.sales.`orders` (\n" +
            "  id BIGINT GENERATED ALWAYS AS IDENTITY (START WITH 1 INCREMENT BY 1) NOT NULL,\n" +
            "  seq BIGINT GENERATED BY DEFAULT AS IDENTITY,\n" +
            "  amount DECIMAL(10,2) DEFAULT 0 COMMENT 'net, before tax',\n" +
            "  total DECIMAL(12,2) GENERATED ALWAYS AS (amount * 1.2),\n" +
            "  tags MAP<STRING, ARRAY<STRING>>,\n" +
            "  CONSTRAINT orders_pk PRIMARY KEY (id))\n" +
            "USING delta\n" +
            "TBLPROPERTIES ('delta.feature.allowColumnDefaults' = 'supported')";

        [Fact]
        public void Typed_day_first_dates_keep_their_meaning_in_a_day_first_culture()
        {
            var previous = Thread.CurrentThread.CurrentCulture;
            // en-GB reads dates day first, so 5/3/2024 must come out as 5 March from every parser
            // below.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                Assert.True(SqlDataService.TryParseDateTime("5/3/2024", out var sqlDate));
                Assert.Equal(new DateTime(2024, 3, 5), sqlDate);
                Assert.True(SqlDataService.TryParseDateTimeOffset("05/03/2024 10:00 +01:00", out var offset));
                Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0), offset.DateTime);
                // ConvertParameterValue is private static and is invoked for a column of SQL type
                // date.
                Assert.Equal(new DateTime(2024, 3, 5), typeof(DatabricksDataService).GetMethod("ConvertParameterValue", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { "05/03/2024", new EntityColumn { ColumnName = "d", SqlDataType = "date" } }));
                Assert.Equal(new DateTime(2024, 3, 5), typeof(PostgresDataService).GetMethod("ParseDateTime", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { "05/03/2024", "05/03/2024" }));
            }
            finally
            {
                // Restoring the culture keeps later tests on this thread from running under en-GB.
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }

        [Fact]
        public void Show_create_table_classifies_identity_generated_and_default_columns()
        {
            var result = DatabricksShowCreateTableParser.Parse(OrdersDdl);

            Assert.True(result.IsSuccess, result.Message);
            // Columns are keyed by name, and the comment containing a comma and the MAP with
            // nested commas do not split a column in two.
            Assert.Equal(new[] { "amount", "id", "seq", "tags", "total" }, result.Columns.Keys.OrderBy(k => k));
            Assert.Equal("ALWAYS", result.Columns["id"].IdentityGeneration);
            // Lookup ignores case: SEQ finds seq.
            Assert.Equal("BY DEFAULT", result.Columns["SEQ"].IdentityGeneration);
            // A DEFAULT keeps its expression but does not count as generated.
            Assert.Equal("0", result.Columns["amount"].DefaultExpression);
            Assert.Equal(DatabricksGeneratedColumnKind.None, result.Columns["amount"].Kind);
            // The generation expression is stored without its surrounding parentheses.
            Assert.Equal("amount * 1.2", result.Columns["total"].GenerationExpression);
            Assert.Equal(DatabricksGeneratedColumnKind.None, result.Columns["tags"].Kind);
        }

        [Fact]
        public void Show_create_table_that_cannot_be_read_fails_without_echoing_the_ddl()
        {
            // The comment's closing quote is missing, so the column list never ends.
            var result = DatabricksShowCreateTableParser.Parse("CREATE TABLE t (a STRING COMMENT 'secret note)");

            Assert.False(result.IsSuccess);
            Assert.Equal(DatabricksShowCreateTableParseStatus.MalformedColumnList, result.Status);
            Assert.Empty(result.Columns);
            // The message does not repeat the DDL, so text from the table definition does not
            // reach it.
            Assert.DoesNotContain("secret", result.Message);
        }

        [Fact]
        public void Describe_json_is_read_and_enriched_with_the_show_create_markers_as_table_inspection_joins_them()
        {
            const string json = "{\"catalog_name\":\"main\",\"schema_name\":\"sales\",\"table_name\":\"orders\",\"columns\":[" +
                "{\"name\":\"id\",\"type\":{\"name\":\"long\"},\"nullable\":false}," +
                "{\"name\":\"amount\",\"type\":{\"name\":\"decimal\",\"precision\":10,\"scale\":2},\"default\":\"0\"}," +
                "{\"name\":\"total\",\"type\":{\"name\":\"decimal\",\"precision\":\"12\",\"scale\":2}}," +
                "{\"name\":\"tags\",\"type\":{\"name\":\"map\",\"key_type\":{\"name\":\"string\"},\"value_type\":{\"name\":\"array\",\"element_type\":{\"name\":\"string\"}}}}]}";
            // The ODBC driver hands the JSON value over as JSON text inside a string.
            var describe = DatabricksDescribeTableJsonParser.Parse("\"" + json.Replace("\"", "\\\"") + "\"");

            Assert.Equal("orders", describe.TableName);
            // long becomes BIGINT, and decimal becomes DECIMAL(p,s) even when precision arrives as
            // the string 12. Map and array types nest without spaces.
            Assert.Equal(new[] { "BIGINT", "DECIMAL(10,2)", "DECIMAL(12,2)", "MAP<STRING,ARRAY<STRING>>" }, describe.Columns.Select(c => c.DataType));
            Assert.False(describe.Columns[0].IsNullable);
            Assert.Equal("0", describe.Columns[1].DefaultExpression);

            // Apply copies markers from the SHOW CREATE parse onto matching columns and returns
            // how many changed. id (identity) and total (generated) make 2, while amount's plain
            // default and tags have none.
            int enriched = DatabricksGeneratedColumnMerge.Apply(describe, DatabricksShowCreateTableParser.Parse(OrdersDdl).Columns);

            Assert.Equal(2, enriched);
            Assert.Equal("ALWAYS", describe.Columns[0].IdentityGeneration);
            Assert.True(describe.Columns[2].IsGenerated);
            Assert.Equal("amount * 1.2", describe.Columns[2].GenerationExpression);
            Assert.Null(describe.Columns[1].GenerationExpression);
            // A columns member that is an object instead of an array is refused with the text
            // shown.
            Assert.False(DatabricksDescribeTableJsonParser.TryParse("{\"columns\":{}}", out _, out string error));
            Assert.Equal("The DESCRIBE TABLE JSON does not contain a columns array.", error);
        }

        // ---- Error texts ----

        private const string OdbcPrefix = "[Databricks][Hardy] (35) Error from server: error code: '0' error message: " +
            "'org.apache.hive.service.cli.HiveSQLException: Error running query: ";

        /// <summary>
        /// Known error classes are found inside the driver's wrapping text. The NOT NULL message
        /// names the column and drops the Java stack trace, the CHECK message quotes the constraint
        /// and the offending values, and the concurrent append message asks for another commit.
        /// TABLE_OR_VIEW_NOT_FOUND is not described, so TryDescribe returns false and leaves
        /// described null.
        /// </summary>
        [Theory]
        [InlineData(OdbcPrefix + "[DELTA_NOT_NULL_CONSTRAINT_VIOLATED] org.apache.spark.sql.delta.schema.DeltaInvariantViolationException: " +
            "[DELTA_NOT_NULL_CONSTRAINT_VIOLATED] NOT NULL constraint violated for column: amount.\n\tat org.apache.spark.sql.Foo.bar(Foo.scala:1)'",
            "Required value missing: column 'amount' does not allow blank values. Please fill it in and try again.")]
        [InlineData(OdbcPrefix + "[DELTA_VIOLATE_CONSTRAINT_WITH_VALUES] CHECK constraint positive_amount (amount > 0) violated by row with values:\n - amount : -5'",
            "Validation error: the value breaks a rule on the Databricks table (positive_amount (amount > 0)); offending value amount : -5. Please correct it and try again.")]
        [InlineData(OdbcPrefix + "[DELTA_CONCURRENT_APPEND] Files were added to the root of the table by a concurrent update.'",
            "Another process changed this table at the same moment. Your edits are still on the sheet; commit again.")]
        [InlineData(OdbcPrefix + "[TABLE_OR_VIEW_NOT_FOUND] The table or view `x` cannot be found.'", null)]
        public void Databricks_error_is_reduced_to_a_message_for_the_sheet(string raw, string friendly)
        {
            Assert.Equal(friendly != null, DatabricksErrorMessage.TryDescribe(raw, out string described));
            Assert.Equal(friendly, described);
        }

        // ---- Routing ----

        [Fact]
        public async Task Routing_sends_each_server_type_to_its_service_and_creates_the_lazy_ones_once()
        {
            var state = new AppState();
            int databricksCreated = 0, postgresCreated = 0;
            // The factories count their calls, so the test can show each lazy service is built on
            // first use and then reused.
            var routing = new RoutingDataService(state, new NamedService("sql"),
                () => { databricksCreated++; return new NamedService("databricks"); },
                () => { postgresCreated++; return new NamedService("postgres"); });

            // The table name returned tells which service answered for that server type.
            async Task<string> RoutedTo(string serverType)
            {
                state.ServerType = serverType;
                return (await routing.GetEntitiesAsync()).Single().TableName;
            }

            // PostgreSql and Lakebase share one postgres service, created once.
            Assert.Equal("postgres", await RoutedTo("PostgreSql"));
            Assert.Equal("postgres", await RoutedTo("Lakebase"));
            // Databricks is not built until a Databricks call arrives.
            Assert.Equal(0, databricksCreated);
            Assert.Equal("databricks", await RoutedTo("Databricks"));
            // A null or unknown server type such as Oracle falls back to the SQL service.
            Assert.Equal("sql", await RoutedTo(null));
            Assert.Equal("sql", await RoutedTo("Oracle"));
            Assert.Equal(1, postgresCreated);
            Assert.Equal(1, databricksCreated);
        }

        /// <summary>
        /// Finds a non-public instance method by name and invokes it. The inner exception of
        /// TargetInvocationException is rethrown so callers catch the method's own exception type.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Discards every log call so SqlDataService can be built without any output.
        /// </summary>
        private sealed class SilentLog : ILog
        {
            public void Status(string message) { }
            public void Info(string title, string content) { }
            public void Error(string title, string content) { }
            public void ShowSql(string content) { }
            public void ShowMessages(IEnumerable<string> messages, string title = "Details") { }
        }

        /// <summary>
        /// Only GetEntitiesAsync answers, with one entity whose TableName is this service's name.
        /// All other members throw NotSupportedException, so a routed call reaching any of them
        /// fails the test.
        /// </summary>
        private sealed class NamedService : IDataService
        {
            private readonly string _name;
            public NamedService(string name) { _name = name; }

            public Task<List<EntityInfo>> GetEntitiesAsync(CancellationToken ct = default) =>
                Task.FromResult(new List<EntityInfo> { new EntityInfo { TableName = _name } });

            public Task<List<EntityColumn>> GetEntityColumnsAsync(EntityInfo entity, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<TableSetupDetectionResult> DetectTableSetupAsync(EntityInfo entity, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<CandidateKeyValidationResult> ValidatePrimaryKeyCandidateAsync(EntityInfo entity, IEnumerable<string> selectedColumns, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<List<LookupMap>> GetLookupsAsync(int entityId, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<DataTable> LoadEntityAsync(EntityInfo entity, List<EntityColumn> columns, string extraFilter = null, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<long> GetRowCountAsync(EntityInfo entity, string extraFilter = null, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<SubmitResult> ApplyChangesAsync(EntityInfo entity, IList<DiffEngine.ChangeRow> rows, bool debug, CancellationToken ct = default) => throw new NotSupportedException();
            public Task ValidatePendingChangesAsync(EntityInfo entity, IList<DiffEngine.ChangeRow> rows, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<DataTable> SearchLookupAsync(string targetSchema, string targetTable, string q, int top = 50, string orderBy = "Code ASC",
                string displayExpr = null, string targetKeyColumn = null, string filterPredicate = null, CancellationToken ct = default) => throw new NotSupportedException();
            public void Dispose() { }
        }
    }
}
