/*
 * Runs the device spreadsheet import against an in-memory SQLite database. The constructor opens
 * one connection that every context in the test shares, so the tables it creates last until
 * Dispose closes it. Each test seeds devices, writes a workbook in the export's layout to a
 * temporary file, and loads DeviceTables into a context. It then passes that context by ref to
 * ImportProjectDevices, saves, disposes it and reads the result back through a fresh context.
 */
using System.Data;
using ClosedXML.Excel;
using jalnenex;
using jalnenex.Dialogs;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace Program.Tests.Master;

public class ExcelImportTests : IDisposable
{
    /// <summary>
    /// Every header the sheet carries; a row sets only some of them and the rest stay empty.
    /// </summary>
    private static readonly string[] DeviceColumns =
    {
        "partNo", "deviceId", "model", "description", "defaultLayer", "approvals", "chicago", "csfm", "fm", "ul", "ulc",
        "nycbsa", "nycmea", "mounting", "box", "size", "trim", "isCeilingMounted", "blockOrientation", "partTypeId",
        "defaultScale", "assemblyBatteryBoxCapacity", "assemblyBatterySizeList", "assemblyBatteryQuantity", "addressQuantity",
        "assemblyTotalAvailableCurrent", "assemblyTotalAvailableWatts", "generateBatteryCalculation", "batteryCalcCurrentAlarm",
        "batteryCalcCurrentStdby", "additionalCurrentAlarm", "requiredVoltage", "minimumVoltage", "additionalWatts", "listPrice",
        "holeQty", "includeInBatteryCalc", "pdffilePath", "detailDwgfilePath", "notes", "excludeFromReport", "excludeFromRiser",
        "excludeFromLegend", "isPassThrough", "reportSequence", "defaultBlock", "defaultRiserBlock", "defaultPtpBlock",
        "defaultColor", "manufacturer", "productLine", "category",
    };

    /// <summary>
    /// An in-memory database lives only while its connection is open, so the connection is kept for
    /// the test's whole life.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    /// <summary>
    /// A new file name per test instance keeps tests from writing over each other's workbook.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"device-{Guid.NewGuid():N}.xlsx");

    public ExcelImportTests()
    {
        JalnenexProgressDialog.SuppressForAutomation = true;
        _connection.Open();
        using var db = NewContext();
        // Creates the tables in the database the open connection already holds.
        db.GetService<IRelationalDatabaseCreator>().CreateTables();
    }

    public void Dispose()
    {
        _connection.Dispose();
        // The connection is closed first, which drops the in-memory database; File.Delete does not
        // throw if no sheet was written.
        File.Delete(_file);
    }

    private ServerDataMdfContext NewContext() =>
        new(new DbContextOptionsBuilder<ServerDataMdfContext>().UseSqlite(_connection).Options);

    /// <summary>Writes the sheet the way the device export does: a sheet and table named "device".</summary>
    private void WriteDeviceSheet(params Dictionary<string, string>[] rows)
    {
        var table = new DataTable("device");
        foreach (var column in DeviceColumns)
        {
            table.Columns.Add(column);
        }
        foreach (var values in rows)
        {
            var row = table.NewRow();
            foreach (var (column, value) in values)
            {
                row[column] = value;
            }
            table.Rows.Add(row);
        }
        using var workbook = new XLWorkbook();
        // Both the sheet and its table are named "device".
        workbook.AddWorksheet(table, "device", "device");
        workbook.SaveAs(_file);
    }

    [Fact]
    public void Imported_rows_update_parts_by_id_add_new_ones_and_skip_blank_part_numbers()
    {
        var existing = new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = "SD-1", Model = "M100" };
        using (var db = NewContext())
        {
            db.DeviceTables.Add(existing);
            db.SaveChanges();
        }
        WriteDeviceSheet(
            new() { ["partNo"] = "SD-1", ["deviceId"] = existing.DeviceId.ToString(), ["model"] = "M200" },
            new() { ["partNo"] = "", ["model"] = "ignored" },
            new() { ["partNo"] = "HS-2", ["model"] = "H1", ["blockOrientation"] = "East", ["partTypeId"] = "2", ["manufacturer"] = "Acme" });

        // The context is not in a using block because the import takes it by ref and may hand back
        // another one, which is the one saved and disposed.
        var context = NewContext();
        context.DeviceTables.Load();
        // Two rows count: the update and the addition, while the blank part number is skipped.
        Assert.Equal(2, ExcelHelper.ImportProjectDevices(_file, ref context));
        context.SaveChanges();
        context.Dispose();

        using var read = NewContext();
        Assert.Equal(2, read.DeviceTables.Count());
        Assert.Equal("M200", read.DeviceTables.Single(d => d.DeviceId == existing.DeviceId).Model);
        var added = read.DeviceTables.Include(d => d.Manufacturer).Single(d => d.PartNo == "HS-2");
        // The orientation name "East" is stored as the number 2.
        Assert.Equal(2, added.BlockOrientation);
        Assert.Equal(2, added.PartTypeId);
        // The manufacturer name comes back through the device's Manufacturer navigation.
        Assert.Equal("Acme", added.Manufacturer.ManufacturerName);
    }

    [Fact]
    public void A_row_without_id_updates_the_device_with_the_same_uppercase_part_number()
    {
        using (var db = NewContext())
        {
            db.DeviceTables.Add(new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = "SD-1", Model = "M100" });
            db.SaveChanges();
        }
        // The row gives no device id, so only the part number can link it to the seeded device.
        WriteDeviceSheet(new Dictionary<string, string> { ["partNo"] = "SD-1", ["model"] = "M200" });

        var context = NewContext();
        context.DeviceTables.Load();
        ExcelHelper.ImportProjectDevices(_file, ref context);
        context.SaveChanges();
        context.Dispose();

        using var read = NewContext();
        // Single also shows that no second device was added.
        Assert.Equal("M200", read.DeviceTables.Single().Model);
    }
}
