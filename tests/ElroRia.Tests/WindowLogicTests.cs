using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElroRia.Models;
using ElroRia.Services;
using ElroRia.UI;
using Xunit;

namespace ElroRia.Tests
{
    public class PickTableJobTests
    {
        // PickEntityWindow (WPF) lists what GetEntitiesAsync returns; its per-table wizard hands
        // back (table, filter), and the ribbon keeps the filter only for the table then picked,
        // makes it current and loads it.
        [Fact]
        public async Task Users_see_only_enabled_tables_when_set_and_a_picked_filter_applies_to_its_table()
        {
            // open_t gets rows 1 to 5 with n equal to id; off_t and new_t stay empty. Below,
            // open_t is configured and enabled, off_t is disabled and new_t gets no entry at all.
            string db = Pg.CreateDatabase(@"
CREATE TABLE public.open_t (id int PRIMARY KEY, n int); INSERT INTO public.open_t SELECT g, g FROM generate_series(1, 5) g;
CREATE TABLE public.off_t (id int PRIMARY KEY); CREATE TABLE public.new_t (id int PRIMARY KEY);");
            using (new ApiStandIn())
            using (var excel = new ExcelSession())
            {
                var st = ThisAddIn.State;
                Pg.FillState(st, db);
                await ThisAddIn.Auth.ConnectAsync();
                // The configuration for this server and database is loaded before any entry is
                // written to it.
                await ThisAddIn.Config.EnsureLoadedAsync(st.SqlServer, st.Database);
                await ThisAddIn.Config.SetTableConfigAsync(st.SqlServer, st.Database, new TableConfiguration { Schema = "public", TableName = "open_t", InitialReviewCompleted = true, PrimaryKeyColumn = "id" });
                await ThisAddIn.Config.SetTableConfigAsync(st.SqlServer, st.Database, new TableConfiguration { Schema = "public", TableName = "off_t", Enabled = false });
                await ThisAddIn.Config.SetSettingsAsync(st.SqlServer, st.Database, new ConfigurationSettings { UsersSeeOnlyEnabledTables = true });

                // A fresh state lacks the shared-configuration right. With the right, every table
                // is listed in name order. Without it, the UsersSeeOnlyEnabledTables setting hides
                // off_t, which is disabled, and new_t, which has no entry.
                Assert.False(st.CanConfigureSharedConfiguration);
                st.CanConfigureSharedConfiguration = true;
                Assert.Equal(new[] { "new_t", "off_t", "open_t" }, (await ThisAddIn.Data.GetEntitiesAsync()).Select(e => e.TableName));
                st.CanConfigureSharedConfiguration = false;
                var entities = await ThisAddIn.Data.GetEntitiesAsync();
                Assert.Equal(new[] { "open_t" }, entities.Select(e => e.TableName));

                var picked = entities.Single();
                // The schema and table differ from the pick only by case and a leading space, and
                // the resolve is still expected to match.
                var wizardTable = new EntityInfo { SchemaName = " PUBLIC", TableName = "Open_T" };
                Assert.True(EntityFilterKey.TryResolvePickedFilter(picked, wizardTable, "n > 2", out string resolved));
                st.CurrentEntity = picked;
                ThisAddIn.Grid.ActiveSheetFilter = resolved;
                // The filter n > 2 on rows 1 to 5 leaves ids 3, 4 and 5, read back as text.
                Assert.Equal(new[] { "3", "4", "5" }, await WindowJob.RefreshAsync(excel, "id"));

                // A filter from the wizard for a different table is refused, so it is not carried
                // over to the picked one.
                Assert.False(EntityFilterKey.TryResolvePickedFilter(picked, new EntityInfo { SchemaName = "public", TableName = "off_t" }, "id = 1", out _));
                // A whitespace-only filter still resolves, but to null, so no filter applies.
                Assert.True(EntityFilterKey.TryResolvePickedFilter(picked, wizardTable, " ", out resolved));
                Assert.Null(resolved);
            }
        }
    }

    public class ProUpgradeTests
    {
        // ProUpgradeWindow and ProUpgrade.Show name WPF types; the copy and the admin mail do not.
        [Theory]
        [InlineData("ManageAccess", "Manage Access is built for teams", "(interested in: Manage Access)")]
        [InlineData("ValidationDesigner", "Author your own validation rules", "(interested in: Validation Designer)")]
        [InlineData("General", "Make ElroRia a team tool", "ElroRia Pro for our team")]
        public void Each_feature_shows_its_own_copy_and_enquiry(string feature, string headline, string message)
        {
            // The test parses the feature name into ProFeature. All three features share the same
            // contact reason.
            var text = ProUpgradeContent.For((ProFeature)Enum.Parse(typeof(ProFeature), feature));
            Assert.Equal(headline, text.Headline);
            Assert.Contains(message, text.ContactMessage);
            Assert.Equal("Pro enquiry", text.ContactReason);
        }

        [Fact]
        public void Send_to_admin_mail_has_no_recipient_and_keeps_its_line_breaks()
        {
            string mailto = ProUpgradeContent.BuildAdminMailto();
            // The recipient is empty and spaces are encoded as %20, so the raw URI has no literal
            // space. The CRLF line breaks come back once the URI is unescaped.
            Assert.StartsWith("mailto:?subject=ElroRia%20Pro%20for%20our%20team&body=", mailto);
            Assert.DoesNotContain(" ", mailto);
            Assert.Contains("free plan", Uri.UnescapeDataString(mailto));
            Assert.Contains("\r\n\r\nMore: https://www.sheet-addin-vendor.example\r\n", Uri.UnescapeDataString(mailto));
        }
    }

    public class KeyAndValueTextTests
    {
        [Fact]
        public void Lookup_keys_fold_numbers_to_one_text_unless_the_key_is_text()
        {
            // For non-text keys, decimals, doubles and numeric strings all fold to one form.
            // Trailing zeros go, so 5.00m gives "5". Padding and leading zeros go, so " 007 "
            // gives "7". A text key is only trimmed, and DBNull gives an empty string.
            Assert.Equal("5", LookupKeyNormalizer.Normalize(5.00m, false));
            Assert.Equal("1.25", LookupKeyNormalizer.Normalize(1.25m, false));
            Assert.Equal("5", LookupKeyNormalizer.Normalize(5.0, false));
            Assert.Equal("7", LookupKeyNormalizer.Normalize(" 007 ", false));
            Assert.Equal("1.5", LookupKeyNormalizer.Normalize("1.5", false));
            Assert.Equal("007", LookupKeyNormalizer.Normalize(" 007 ", true));
            Assert.Equal("", LookupKeyNormalizer.Normalize(DBNull.Value, true));

            // "Code" matches column "code" despite the case, and the uuid type makes its key text.
            // The int column stays non-text. "gone" has no matching column and ends false even
            // though it started true.
            var maps = new List<LookupMap> { new LookupMap { ColumnName = "Code" }, new LookupMap { ColumnName = "n" }, new LookupMap { ColumnName = "gone", TargetKeyIsText = true } };
            LookupKeyNormalizer.ApplyKeyKinds(maps, new[]
            {
                new EntityColumn { ColumnName = "code", DataType = "Guid", SqlDataType = "uuid" },
                new EntityColumn { ColumnName = "n", DataType = "Int32", SqlDataType = "int" },
            });
            Assert.Equal(new[] { true, false, false }, maps.Select(m => m.TargetKeyIsText));
        }

        [Fact]
        public void Values_become_lossless_invariant_text()
        {
            // DBNull gives null, not empty text. 1e15 is written in full digits while 1e21
            // switches to exponent form. A float 0.1 prints as "0.1" without extra widened digits,
            // and a decimal keeps its scale, so 5.50m gives "5.50".
            Assert.Null(SqlValueFormatter.ToText(DBNull.Value));
            Assert.Equal("1000000000000000", SqlValueFormatter.ToText(1e15));
            Assert.Equal("0.1", SqlValueFormatter.ToText(0.1));
            Assert.Equal("0.1", SqlValueFormatter.ToText(0.1f));
            Assert.Equal("1E+21", SqlValueFormatter.ToText(1e21));
            Assert.Equal("5.50", SqlValueFormatter.ToText(5.50m));
            // The time is dropped at midnight, and milliseconds appear only when non-zero. Bytes
            // become uppercase hex with a 0x prefix.
            Assert.Equal("2024-03-05", SqlValueFormatter.ToText(new DateTime(2024, 3, 5)));
            Assert.Equal("2024-03-05 14:30:00", SqlValueFormatter.ToText(new DateTime(2024, 3, 5, 14, 30, 0)));
            Assert.Equal("2024-03-05 14:30:00.250", SqlValueFormatter.ToText(new DateTime(2024, 3, 5, 14, 30, 0, 250)));
            Assert.Equal("2024-03-05 14:30:00+02:00", SqlValueFormatter.ToText(new DateTimeOffset(2024, 3, 5, 14, 30, 0, TimeSpan.FromHours(2))));
            Assert.Equal("0x0AFF", SqlValueFormatter.ToText(new byte[] { 0x0A, 0xFF }));
        }

        [Fact]
        public void Excel_serials_skip_the_phantom_leap_day()
        {
            // 1900-01-01 is serial 1 and Feb 28 is 59, but Mar 1 is 61. Serial 60 stands for the
            // Feb 29, 1900 that never existed. A .5 fraction is noon, and FromSerial maps each
            // serial back.
            Assert.Equal(1, ExcelSerialDate.ToSerial(new DateTime(1900, 1, 1)));
            Assert.Equal(59, ExcelSerialDate.ToSerial(new DateTime(1900, 2, 28)));
            Assert.Equal(61, ExcelSerialDate.ToSerial(new DateTime(1900, 3, 1)));
            Assert.Equal(45292.5, ExcelSerialDate.ToSerial(new DateTime(2024, 1, 1, 12, 0, 0)));
            Assert.Equal(new DateTime(1900, 2, 28), ExcelSerialDate.FromSerial(59));
            Assert.Equal(new DateTime(1900, 3, 1), ExcelSerialDate.FromSerial(61));
            Assert.Equal(new DateTime(2024, 1, 1, 12, 0, 0), ExcelSerialDate.FromSerial(45292.5));
        }
    }
}
