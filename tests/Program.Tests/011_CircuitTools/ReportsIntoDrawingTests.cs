/*
 * Writes the report commands' worksheets into new drawings and then runs each report's validation
 * rule over the result, expecting the reports to be found current. Most tests open the shared
 * working database through ReportProject. ReportProject swaps in fresh project settings and, on
 * dispose, restores them and clears the cache registration. AssertRulesFindReportsCurrent takes
 * one or more runs of worksheets, writes each run into the same new drawing, and counts the tables
 * left in model space. Because later runs replace earlier tables of the same report, the table
 * count shows what replacement kept.
 */
using AlriMex.EntityCache.Core;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Rules.Precheck.Report;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using zalrora.Settings;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Locator = BelveTix.DependencyInjection.ServiceLocator;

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
        // Fresh settings are set before the columns are added, so these three columns never reach
        // other tests. The original settings are restored in the finally block.
        SettingsHelper.CurrentProjectSettings = new ProjectSettings();
        foreach (var (query, name) in new[] { ("circuit.entityhandle", "Handle"), ("circuit.decibels", "Decibels"), ("circuit.wireloss", "dB Loss") })
            SettingsHelper.CurrentProjectSettings.DbLossReportSettings.ReportColumns.Add(new zalrora.Settings.ReportColumn { QueryColumnName = query, ColumnName = name, ColumnWidth = 10 });
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await InDrawingReportsTests.OpenAsync(connection);
        // The soft-deleted circuit OLD is on the same drawing. The single sheet returned later
        // shows it gets no report.
        db.Circuits.Add(new Circuit { CircuitId = Guid.NewGuid(), CircuitName = "OLD", DrawingId = InDrawingReportsTests.Drawing, IsDeleted = true });
        db.SaveChanges();
        var database = new Database(true, false);
        var document = CoreApplication.DocumentManager.Adopt(database, "reports.dwg");
        try
        {
            // Each run writes one circuit sheet plus the summary. The second run replaces the
            // first run's tables, so model space ends with 2 live tables, not 4.
            for (int run = 0; run < 2; run++)
            {
                // With an empty circuit list, every live circuit is reported; here that is SLC1
                // alone.
                var circuits = CircuitReportBuilder2.DbLossWorksheets(db, new List<Guid>(), null, false);
                var summary = CircuitReportBuilder2.DbLossSummaryWorksheets(db, null, false);
                Assert.Equal(2, SheetReports.WriteReportsToDrawing(document, db, circuits.Concat(summary).ToList(), true, true).Count);
            }

            var sheet = Assert.Single(CircuitReportBuilder2.DbLossWorksheets(db, new List<Guid>(), null, false));
            Assert.Equal((ReportType.DecibelLoss, InDrawingReportsTests.CircuitId), (sheet.Type, sheet.CircuitId));
            // The decibel text is matched ignoring case, so "90dB" and "90DB" both pass.
            Assert.Contains(InDrawingReportsTests.Rows(sheet), r => r.Contains("A1") && r.Contains("90dB", StringComparer.OrdinalIgnoreCase));
            using var transaction = database.TransactionManager.StartTransaction();
            var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            Assert.Equal(2, modelSpace.Cast<ObjectId>().Count(id => !id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Table));
            // The rules read the working database, the drawing and this open transaction. Every
            // result of both rules must be valid.
            var context = new ValidationContext(db, database, transaction);
            foreach (var result in new[] { await new DecibelLossRule().ValidateAsync(context), await new DecibelLossSummaryRule().ValidateAsync(context) })
                Assert.All(result.Results, r => Assert.True(r.IsValid, r.Message));
        }
        finally
        {
            SettingsHelper.CurrentProjectSettings = saved;
            // Clears any ICacheProvider left registered, so the next test in the collection starts
            // without a project cache.
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task Point_to_point_and_lump_sum_reports_go_into_the_drawing_where_their_rules_find_them_current()
    {
        // atreport_point_to_point, then atreport_lump_sum into the same drawing, each replacing its earlier tables:
        // the point-to-point table stays.
        using var project = await ReportProject.OpenAsync();
        var db = project.Db;
        global::BelveTix.Reports.Circuit.LumpSumReport.LoadEntities(db);
        var (query, format) = PointToPointReportBuilder.Options(null, false, null);
        var (lumpQuery, lumpFormat) = PointToPointReportBuilder.LumpSumOptions(null, false, null);
        // Point-to-point runs first and lump sum second, both into the same drawing. The expected
        // 2 tables shows the lump sum write removed none of the point-to-point tables.
        var runs = new[]
        {
            Locator.GetRequiredService<IPointToPointReport>().GeneratePointToPointReports(db, query, format),
            Locator.GetRequiredService<ILumpSumReport>().GenerateLumpSumReports(db, lumpQuery, lumpFormat),
        };

        await AssertRulesFindReportsCurrent(db, runs, 2, new PointToPointRule(), new LumpSumRule());
    }

    [Fact]
    public async Task Battery_calculation_goes_into_the_drawing_where_the_battery_rule_finds_it_current()
    {
        // atreport_battery_calcs for panel P1, its circuit moved off it (a circuit's device rows come from SQL Server's own query).
        using var project = await ReportProject.OpenAsync();
        // ExecuteUpdate runs as a single UPDATE without loading entities, so every circuit, SLC1
        // included, ends with a null EntityHandle.
        project.Db.Circuits.ExecuteUpdate(c => c.SetProperty(circuit => circuit.EntityHandle, (string?)null));
        // Selects panel P1 on the shared drawing as the only origin for the calculation.
        var panels = new List<zalrora.UI.OriginSelectionClass> { new() { DrawingId = InDrawingReportsTests.Drawing, EntityHandle = "P1" } };

        await AssertRulesFindReportsCurrent(project.Db, new[] { BatteryCalcReportRunner.GenerateBatteryReport(project.Db, null, false, panels) }, 1, new BatteryCalcRule());
    }

    [Fact]
    public async Task Voltage_drop_reports_not_yet_in_the_drawing_fail_their_check()
    {
        // Neither atreport_point_to_point nor atreport_lump_sum has run on this drawing.
        using var project = await ReportProject.OpenAsync();
        // This drawing has had no reports written to it, so the rule has no tables to compare and
        // must give at least one invalid result.
        var database = new Database(true, false);
        CoreApplication.DocumentManager.Adopt(database, "reports.dwg");
        using var transaction = database.TransactionManager.StartTransaction();

        var result = await new VoltageDropReportsRule().ValidateAsync(new ValidationContext(project.Db, database, transaction));

        Assert.Contains(result.Results, r => !r.IsValid);
    }

    [Fact]
    public async Task Legend_and_bill_of_materials_go_into_the_drawing_where_their_rules_find_them_current()
    {
        // atreport_legend (Panel) and atreport_bom with the project's columns: their hashes are the rules' own.
        var settings = new zalrora.Settings.ReportSettings();
        settings.ReportColumns.Add(new zalrora.Settings.ReportColumn { QueryColumnName = "dt.PartNo", ColumnName = "Part No", ColumnWidth = 10 });
        using var project = await ReportProject.OpenAsync();
        var db = project.Db;
        // Both reports are built from the same settings, whose only column is dt.PartNo. The rules
        // compute their hashes from these same options.
        var (legendQuery, legendFormat) = ReportBuilderService.DeviceReportOptions(settings, null, new List<string>(), InDrawingReportsTests.Drawing, false);
        var (bomQuery, bomFormat) = ReportBuilderService.DeviceReportOptions(settings, null, new List<string>(), InDrawingReportsTests.Drawing, false);
        var legend = Locator.GetRequiredService<IDeviceLegendReport>().GenerateLegendWorksheet(db, legendQuery, legendFormat);
        var bom = Locator.GetRequiredService<IBillOfMaterialReport>().GenerateBillOfMaterialWorksheet(db, bomQuery, bomFormat);

        // Both worksheets go in one run, so the drawing holds exactly 2 tables.
        await AssertRulesFindReportsCurrent(db, new[] { new List<ReportWorksheet> { legend, bom } }, 2, new DeviceLegendRule(), new BillOfMaterialRule());
    }

    [Fact]
    public async Task Speaker_schedule_and_its_summary_go_into_the_drawing_where_their_rules_find_them_current()
    {
        // atreport_speaker_schedule and atreport_speaker_schedule_summary: SLC1's speakers in wiring order with their ratings.
        using var project = await ReportProject.OpenAsync();
        var db = project.Db;
        // These columns go into the fresh settings ReportProject installed, and disposing it
        // restores the earlier settings.
        foreach (var name in new[] { "EntityHandle", "Watts", "Decibels" })
            SettingsHelper.CurrentProjectSettings.DbLossReportSettings.ReportColumns.Add(new zalrora.Settings.ReportColumn { QueryColumnName = name, ColumnName = name, ColumnWidth = 10 });

        var schedule = CircuitReportHelpers.SpeakerScheduleWorksheets(db, new List<Guid>(), null, false);
        var summary = CircuitReportHelpers.SpeakerScheduleSummaryWorksheets(db, null, false);

        var rows = InDrawingReportsTests.Rows(Assert.Single(schedule));
        // Flattening every cell and keeping only A1 and A2 checks two things: each speaker appears
        // once, and A1 comes before A2.
        Assert.Equal(new[] { "A1", "A2" }, rows.SelectMany(r => r).Where(v => v is "A1" or "A2"));
        Assert.Contains(rows, r => r.Contains("A1") && r.Contains("2W") && r.Contains("90dB", StringComparer.OrdinalIgnoreCase));
        // A circuit id that does not exist yields no worksheet at all.
        Assert.Empty(CircuitReportHelpers.SpeakerScheduleWorksheets(db, new List<Guid> { Guid.NewGuid() }, null, false));
        var database = await AssertRulesFindReportsCurrent(db, new[] { schedule.Concat(summary).ToList() }, 2, new SpeakerScheduleRule());
        // The summary rule first compares the stored type with one of its hidden strings, which the stand-in
        // (KeyCacheHelper) can't give; its fingerprint check is what follows.
        var fingerprints = Locator.GetRequiredService<IDrawingFingerprintService>();
        using var transaction = database.TransactionManager.StartTransaction();
        // Finds the single summary table in the drawing and reads the fingerprint stored with it.
        var stored = fingerprints.GetReportFingerprint(database, transaction, Assert.Single(fingerprints.FindReportTablesByType(database, transaction, ReportType.SpeakerScheduleSummary)));
        var sources = Locator.GetRequiredService<IDecibelLossReportRepository>().GetCircuitsRequiringDecibelLossReports(db);
        // The check is a private instance method, so it is reached by reflection. It is called
        // with the working database, the stored fingerprint, the circuits the reports are built
        // from, and a token.
        var check = typeof(SpeakerScheduleSummaryRule).GetMethod("ValidateReportFingerprintStateExists", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var result = (global::BelveTix.DesignAssistant.Validation.Models.ValidationResult)check.Invoke(new SpeakerScheduleSummaryRule(), new object[] { db, stored, sources, CancellationToken.None })!;
        Assert.True(result.IsValid, result.Message);
    }

    /// <summary>
    /// Writes each run of worksheets into one new drawing (at their own blocks, so no point is asked for; replacing
    /// the drawing's earlier tables of the same reports, as the commands do), then checks the drawing holds
    /// <paramref name="tables"/> tables and that each rule finds its reports current.
    /// </summary>
    private static async Task<Database> AssertRulesFindReportsCurrent(WorkingDbModel db, IEnumerable<List<ReportWorksheet>> runs, int tables, params IValidationRule[] rules)
    {
        // Every call makes a new drawing, so tables from other tests never enter the count.
        var database = new Database(true, false);
        var document = CoreApplication.DocumentManager.Adopt(database, "reports.dwg");
        foreach (var run in runs)
            Assert.Equal(run.Count, SheetReports.WriteReportsToDrawing(document, db, run, true, true).Count);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        Assert.Equal(tables, modelSpace.Cast<ObjectId>().Count(id => !id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Table));
        var context = new ValidationContext(db, database, transaction);
        foreach (var rule in rules)
            Assert.All((await rule.ValidateAsync(context)).Results, r => Assert.True(r.IsValid, rule.RuleName + ": " + r.Message));
        // The drawing is returned so the caller can inspect it further, as the speaker schedule
        // test does.
        return database;
    }

    /// <summary>The working database of <see cref="InDrawingReportsTests"/> under new project settings; disposing it restores the settings and drops the project cache.</summary>
    private sealed class ReportProject : IDisposable
    {
        /// <summary>
        /// Field initializers run when the object is constructed, which is before OpenAsync
        /// replaces the settings. This field therefore captures the settings that Dispose restores.
        /// </summary>
        private readonly ProjectSettings saved = SettingsHelper.CurrentProjectSettings;
        /// <summary>
        /// The in-memory database exists only while this connection is open. Db is disposed before
        /// the connection closes.
        /// </summary>
        private readonly SqliteConnection connection = new("Data Source=:memory:");
        internal WorkingDbModel Db { get; private set; } = null!;

        internal static async Task<ReportProject> OpenAsync()
        {
            var project = new ReportProject();
            SettingsHelper.CurrentProjectSettings = new ProjectSettings();
            project.connection.Open();
            project.Db = await InDrawingReportsTests.OpenAsync(project.connection);
            return project;
        }

        public void Dispose()
        {
            // Db stays null if OpenAsync failed before assigning it; the null check covers that
            // case.
            Db?.Dispose();
            connection.Dispose();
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
            // Null filters and the shared drawing give a single legend sheet. Its rows must pair
            // cable C1 with model FPLR-2.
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
        // The rows are copied into a ScheduleModel, whose configured relations the device schedule
        // navigates.
        using var scheduleConnection = WorkingModelParts.Open(o => new ProjectExportFilesTests.ScheduleModel(o), out var db);
        try
        {
            db.Add(new Drawing { DrawingId = InDrawingReportsTests.Drawing, Path = "E-101.dwg" });
            // AsNoTracking leaves these entities unattached to source, so the second context can
            // add them as new rows.
            db.AddRange(source.DeviceTables.AsNoTracking().ToList());
            db.AddRange(source.EntitiesTables.AsNoTracking().ToList());
            db.AddRange(source.Circuits.AsNoTracking().ToList());
            var devices = source.CircuitDevices.AsNoTracking().ToList();
            // The override is made on the detached copies before they are added, so only the
            // schedule database carries X9.
            devices.Single(d => d.EntityHandle == "A2").OverideAddress = true;
            devices.Single(d => d.EntityHandle == "A2").Address = "X9";
            db.AddRange(devices);
            db.SaveChanges();

            // A null path and a null selection give one in-memory worksheet covering every
            // circuit.
            var schedule = Assert.Single(CircuitReportHelpers.DeviceScheduleWorkSheets(db, "Device Schedule", null, false, null));

            var rows = InDrawingReportsTests.Rows(schedule);
            // A1 keeps its sequenced address SLC1-1, while the overridden A2 shows X9.
            Assert.Contains(rows, r => r.Contains("A1") && r.Contains("SLC1-1"));
            Assert.Contains(rows, r => r.Contains("A2") && r.Contains("X9"));
            var database = new Database(true, false);
            // The schedule is written into a drawing of its own, and exactly one table must come
            // back.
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
