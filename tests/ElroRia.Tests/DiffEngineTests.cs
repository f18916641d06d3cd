/*
 * Checks DiffEngine.Compute on two in-memory tables laid out like a loaded sheet, where rows pair
 * up by __RowKey: a changed value gives an update, an x in __Delete gives a delete, and a row with
 * an empty key gives an insert.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElroRia.Models;
using ElroRia.Services;
using Xunit;

namespace ElroRia.Tests
{
    public class DiffEngineTests
    {
        [Fact]
        public void Compute_finds_an_update_an_insert_and_a_delete_against_the_snapshot()
        {
            var cols = new List<EntityColumn>
            {
                new EntityColumn { ColumnName = "id", IsVisible = true, IsEditable = false, DataType = "int" },
                new EntityColumn { ColumnName = "name", IsVisible = true, IsEditable = true, DataType = "text" }
            };
            var entity = new EntityInfo { SchemaName = "public", TableName = "t", PrimaryKeyColumn = "id" };
            // Columns added without a type hold strings, so each row lists text values in
            // __RowKey, id, name, __Delete order.
            DataTable Table(params object[][] rows)
            {
                var t = new DataTable();
                t.Columns.Add("__RowKey"); t.Columns.Add("id"); t.Columns.Add("name"); t.Columns.Add("__Delete");
                foreach (var r in rows) t.Rows.Add(r);
                return t;
            }
            var snapshot = Table(new object[] { "1", "1", "a", "" }, new object[] { "2", "2", "b", "" }, new object[] { "3", "3", "c", "" });
            var current = Table(new object[] { "1", "1", "a", "" }, new object[] { "2", "2", "B", "" }, new object[] { "3", "3", "c", "x" }, new object[] { "", "", "d", "" });

            var diff = DiffEngine.Compute(snapshot, current, cols, new List<LookupMap>(), entity);

            Assert.Equal(new[] { "D", "I", "U" }, diff.Select(r => r.Operation).OrderBy(o => o));
            Assert.Equal("id=2", diff.Single(r => r.Operation == "U").KeyDisplay);
            Assert.Contains("name", diff.Single(r => r.Operation == "U").ChangedColumns);
        }
    }
}
