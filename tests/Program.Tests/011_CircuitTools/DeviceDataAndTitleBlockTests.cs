using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class DeviceDataAndTitleBlockTests
{
    /// <summary>
    /// atimport_device_data behind its dialog: each row of the device workbook writes its label,
    /// elevation and flags to the device of that drawing and handle; a row whose device is gone is
    /// skipped.
    /// </summary>
    [Fact]
    public void Device_data_import_writes_each_rows_values_to_its_device()
    {
        var drawing = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new EntitiesOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        db.EntitiesTables.Add(new EntitiesTable { DrawingId = drawing, EntityHandle = "2A", DeviceId = Guid.NewGuid(), Label = "OLD" });
        db.SaveChanges();

        var rows = new List<Dictionary<string, string>>
        {
            new() { ["DrawingId"] = drawing.ToString(), ["EntityHandle"] = "2A", ["Label"] = "SD-1", ["Elevation"] = "2.5", ["IsExisting"] = "TRUE" },
            new() { ["DrawingId"] = drawing.ToString(), ["EntityHandle"] = "FF", ["Label"] = "GONE" },
        };

        Assert.Equal(1, CircuitReportBuilder.ApplyDeviceData(db, rows));
        var device = db.EntitiesTables.AsNoTracking().Single();
        Assert.Equal("SD-1", device.Label);
        Assert.Equal(2.5m, device.Elevation);
        Assert.True(device.IsExisting);
    }

    /// <summary>
    /// atreport_titleblock: every project property is a field of the drawing's custom property of
    /// that name, grouped by what it describes.
    /// </summary>
    [Fact]
    public void Title_block_fields_read_the_drawings_custom_properties()
    {
        var fields = TitleBlockSelectors.TitleBlockFields();
        Assert.Equal("Owner", fields.Single(f => f.PropertyName == "OwnerName").Category);
        Assert.Equal("Codes", fields.Single(f => f.PropertyName == "NfpaCode").Category);
        Assert.Equal("Contractor Phone", fields.Single(f => f.PropertyName == "ContractorPhone").DisplayName);

        Assert.Equal("%<\\AcVar CustomDP.OwnerName>%", SheetReports.CellText("FIELD|OwnerName"));
        Assert.Equal("%<\\AcVar CustomDP.OwnerName \\f \"%tc1\">%", SheetReports.CellText("FIELD|OwnerName|UPPER"));
        Assert.Equal("OWNER", SheetReports.CellText("OWNER"));
    }
}
