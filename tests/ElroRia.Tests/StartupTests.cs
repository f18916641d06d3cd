using System.Collections.Generic;
using System.Linq;
using ElroRia.Models;
using System.Threading.Tasks;
using Xunit;

namespace ElroRia.Tests
{
    public class StartupTests
    {
        [Fact]
        public async Task Startup_joins_the_services_so_a_postgres_connection_lists_the_tables()
        {
            string db = Pg.CreateDatabase("CREATE TABLE public.customers (id int PRIMARY KEY, name text)");
            using (new ApiStandIn(latestVersion: "99.0.0"))
            using (var excel = new ExcelSession())
            {
                // Waiting here keeps the State assertions from racing the startup checks.
                await excel.AddIn.BackgroundChecks;
                Assert.False(ThisAddIn.State.Entitlements.HasProFeatures);
                Assert.True(ThisAddIn.State.UpdateAvailable);
                Assert.Equal("99.0.0", ThisAddIn.State.LatestVersion);

                Pg.FillState(ThisAddIn.State, db);
                await ThisAddIn.Auth.ConnectAsync();
                Assert.True(ThisAddIn.State.IsConnected);

                var tables = await ThisAddIn.Data.GetEntitiesAsync();
                Assert.Contains(tables, t => t.SchemaName == "public" && t.TableName == "customers");
            }
        }

        [Fact]
        public void Entitlements_take_their_flags_from_the_licence_feature_map()
        {
            // The tier " Pro " is expected back trimmed and lower-cased.
            var ent = Entitlements.FromFeatureMap(" Pro ", "2027-01-15T00:00:00Z",
                new Dictionary<string, bool> { ["accessControl"] = true, ["validationRules"] = false });

            Assert.Equal("pro", ent.Tier);
            Assert.True(ent.AccessControl);
            Assert.False(ent.ValidationRules);
            Assert.True(ent.HasProFeatures);
            // An empty tier with no expiry and no map yields no pro features.
            Assert.False(Entitlements.FromFeatureMap("", null, null).HasProFeatures);
        }
    }
}
