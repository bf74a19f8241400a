using AlriMex.EntityCache.Core;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.DesignAssistant.Rules.Precheck.Report;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.Reports.Models;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using zalrora.Settings;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// The report commands' worksheets written into a drawing on the CAD host stand-in, on the working
/// database of <see cref="InDrawingReportsTests"/> (circuit SLC1: panel P1, speakers A1 and A2).
/// </summary>
[Collection("Report cache")]
public class ReportsIntoDrawingTests
{
    [Fact]
    public async Task Db_loss_reports_go_into_the_drawing_where_the_db_loss_rules_find_them_current()
    {
        // atreport_db_loss and atreport_db_loss_summary, each run twice; a soft-deleted circuit gets no report.
        var saved = SettingsHelper.CurrentProjectSettings;
        SettingsHelper.CurrentProjectSettings = new ProjectSettings();
        foreach (var (query, name) in new[] { ("circuit.entityhandle", "Handle"), ("circuit.decibels", "Decibels"), ("circuit.wireloss", "dB Loss") })
            SettingsHelper.CurrentProjectSettings.DbLossReportSettings.ReportColumns.Add(new zalrora.Settings.ReportColumn { QueryColumnName = query, ColumnName = name, ColumnWidth = 10 });
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await InDrawingReportsTests.OpenAsync(connection);
        db.Circuits.Add(new Circuit { CircuitId = Guid.NewGuid(), CircuitName = "OLD", DrawingId = InDrawingReportsTests.Drawing, IsDeleted = true });
        db.SaveChanges();
        var database = new Database(true, false);
        var document = CoreApplication.DocumentManager.Adopt(database, "reports.dwg");
        try
        {
            for (int run = 0; run < 2; run++)
            {
                var circuits = CircuitReportBuilder2.DbLossWorksheets(db, new List<Guid>(), null, false);
                var summary = CircuitReportBuilder2.DbLossSummaryWorksheets(db, null, false);
                Assert.Equal(2, SheetReports.WriteReportsToDrawing(document, db, circuits.Concat(summary).ToList(), true, true).Count);
            }

            var sheet = Assert.Single(CircuitReportBuilder2.DbLossWorksheets(db, new List<Guid>(), null, false));
            Assert.Equal((ReportType.DecibelLoss, InDrawingReportsTests.CircuitId), (sheet.Type, sheet.CircuitId));
            Assert.Contains(InDrawingReportsTests.Rows(sheet), r => r.Contains("A1") && r.Contains("90dB", StringComparer.OrdinalIgnoreCase));
            using var transaction = database.TransactionManager.StartTransaction();
            var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            Assert.Equal(2, modelSpace.Cast<ObjectId>().Count(id => !id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Table));
            var context = new ValidationContext(db, database, transaction);
            foreach (var result in new[] { await new DecibelLossRule().ValidateAsync(context), await new DecibelLossSummaryRule().ValidateAsync(context) })
                Assert.All(result.Results, r => Assert.True(r.IsValid, r.Message));
        }
        finally
        {
            SettingsHelper.CurrentProjectSettings = saved;
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task In_drawing_cable_legend_is_rendered()
    {
        // atreport_cable_legend: the worksheet carries the sheet the drawing's table is made from.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await InDrawingReportsTests.OpenAsync(connection);
        try
        {
            var legend = Assert.Single(ReportHelpers.ExportLegendToExcel(db, null, null, InDrawingReportsTests.Drawing, false));

            Assert.Contains(InDrawingReportsTests.Rows(legend), r => r.Contains("C1") && r.Contains("FPLR-2"));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task Device_schedule_gives_each_device_its_sequenced_address_or_its_override()
    {
        // atreport_schedule on the same rows, A2's address overridden, then the device schedule rule over the drawing.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var source = await InDrawingReportsTests.OpenAsync(connection);
        using var scheduleConnection = WorkingModelParts.Open(o => new ProjectExportFilesTests.ScheduleModel(o), out var db);
        try
        {
            db.Add(new Drawing { DrawingId = InDrawingReportsTests.Drawing, Path = "E-101.dwg" });
            db.AddRange(source.DeviceTables.AsNoTracking().ToList());
            db.AddRange(source.EntitiesTables.AsNoTracking().ToList());
            db.AddRange(source.Circuits.AsNoTracking().ToList());
            var devices = source.CircuitDevices.AsNoTracking().ToList();
            devices.Single(d => d.EntityHandle == "A2").OverideAddress = true;
            devices.Single(d => d.EntityHandle == "A2").Address = "X9";
            db.AddRange(devices);
            db.SaveChanges();

            var schedule = Assert.Single(CircuitReportHelpers.DeviceScheduleWorkSheets(db, "Device Schedule", null, false, null));

            var rows = InDrawingReportsTests.Rows(schedule);
            Assert.Contains(rows, r => r.Contains("A1") && r.Contains("SLC1-1"));
            Assert.Contains(rows, r => r.Contains("A2") && r.Contains("X9"));
            var database = new Database(true, false);
            Assert.Single(SheetReports.WriteReportsToDrawing(CoreApplication.DocumentManager.Adopt(database, "schedule.dwg"), db, new List<ReportWorksheet> { schedule }, true, true));
            using var transaction = database.TransactionManager.StartTransaction();
            var result = await new DeviceScheduleRule().ValidateAsync(new ValidationContext(db, database, transaction));
            Assert.All(result.Results, r => Assert.True(r.IsValid, r.Message));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }
}
