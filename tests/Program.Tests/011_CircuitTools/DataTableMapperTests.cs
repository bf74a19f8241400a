/*
 * Checks that a DataTableMapper used once still fills a fresh table correctly, and fills a
 * caller's table whose columns are in another order by column name.
 */
using System.Data;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// The mapper behind CopyToDataTable: object members become columns, one row per object.
/// </summary>
public class DataTableMapperTests
{
    public class Part
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }

    [Fact]
    public void A_mapper_fills_a_second_table_with_its_own_columns_in_that_table_s_order()
    {
        var mapper = new DataTableMapper<Part>();
        // Only this call's side effect on the mapper matters; its table is discarded.
        mapper.ToDataTable(new[] { new Part { Name = "SPK-1", Count = 2 } }, null, null);

        var fresh = mapper.ToDataTable(new[] { new Part { Name = "STR-1", Count = 3 } }, null, null);
        // Count comes before Name here, the reverse of Part's member order, so a write by position
        // would mismatch the values.
        var reordered = new DataTable();
        reordered.Columns.Add("Count", typeof(int));
        reordered.Columns.Add("Name", typeof(string));
        mapper.ToDataTable(new[] { new Part { Name = "HRN-1", Count = 4 } }, reordered, null);

        var row = Assert.Single(fresh.Rows.Cast<DataRow>());
        Assert.Equal(("STR-1", 3), ((string)row["Name"], (int)row["Count"]));
        row = Assert.Single(reordered.Rows.Cast<DataRow>());
        Assert.Equal(("HRN-1", 4), ((string)row["Name"], (int)row["Count"]));
    }
}
