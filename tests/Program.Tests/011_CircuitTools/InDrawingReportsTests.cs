/*
 * Drives the plug-in's in-drawing reports against one seeded project, through services the locator
 * resolves. OpenAsync builds circuit SLC1 in a working SQLite database, with origin P1 and
 * speakers A1 and A2. It fills a project cache from those rows plus types and options held only in
 * the cache, and registers the cache. Each report test builds its query and format from the
 * plug-in's option builders, runs the report, and reads cells through Rows. The tests also cover
 * the battery totals via reflection and the one-shot pending-refresh state. Every test that
 * registers the cache removes it again in finally.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using BelveTix.Reports.Circuit;
using BelveTix.Reports.Device;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Xunit;
using zalrora.Settings;
using SettingsColumn = zalrora.Settings.ReportColumn;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// Tests in this collection run one at a time, because they all change the same locator, cache and
/// settings.
/// </summary>
[CollectionDefinition("Report cache", DisableParallelization = true)]
public class ReportCacheCollection;

/// <summary>
/// The in-drawing circuit reports behind their licence checks and circuit windows: a panel circuit
/// SLC1 (origin P1, devices A1 and A2 in that order) in the project cache and the working database.
/// They run apart from other tests, since the plug-in's cache and project settings are shared.
/// </summary>
[Collection("Report cache")]
public class InDrawingReportsTests
{
    /// <summary>
    /// Drawing and CircuitId are fixed for the class so the seed and the assertions refer to the
    /// same circuit.
    /// </summary>
    internal static readonly Guid Drawing = Guid.NewGuid();
    internal static readonly Guid CircuitId = Guid.NewGuid();

    [Fact]
    public async Task Point_to_point_lists_each_device_of_the_circuit_with_its_address_in_sequence()
    {
        // atreport_point_to_point: the project's point-to-point settings name the columns.
        var saved = SettingsHelper.CurrentProjectSettings;
        SettingsHelper.CurrentProjectSettings = new ProjectSettings();
        // The point-to-point columns are the device's entity handle and its address.
        SettingsHelper.CurrentProjectSettings.PTPReportSettings.ReportColumns.Add(new SettingsColumn { QueryColumnName = "circuit.entityhandle", ColumnName = "Handle", ColumnWidth = 10 });
        SettingsHelper.CurrentProjectSettings.PTPReportSettings.ReportColumns.Add(new SettingsColumn { QueryColumnName = "equip.dev", ColumnName = "Address", ColumnWidth = 10 });
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await OpenAsync(connection);
        try
        {
            LumpSumReport.LoadEntities(db); // as PointToPointReportBuilder loads the circuits
            // Options with null and false arguments builds the default query and format for the
            // report.
            var (query, format) = PointToPointReportBuilder.Options(null, false, null);

            var worksheets = global::BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<IPointToPointReport>().GeneratePointToPointReports(db, query, format);

            var sheet = Assert.Single(worksheets);
            Assert.Equal("SLC1", sheet.CircuitName);
            var rows = Rows(sheet);
            // A2 is seeded before A1, so this order shows the report follows sequence rather than
            // insertion.
            Assert.Equal(new[] { "A1", "A2" }, rows.SelectMany(r => r).Where(v => v is "A1" or "A2"));
            // SLC1-1 and SLC1-2 match the circuit name, the cached option's delimiter - and each
            // speaker's sequence.
            Assert.Contains(rows, r => r.Contains("A1") && r.Contains("SLC1-1"));
            Assert.Contains(rows, r => r.Contains("A2") && r.Contains("SLC1-2"));
        }
        finally
        {
            SettingsHelper.CurrentProjectSettings = saved;
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task Lump_sum_lists_each_part_of_the_circuit_once()
    {
        // atreport_lump_sum: the lump-sum settings name the columns.
        var saved = SettingsHelper.CurrentProjectSettings;
        SettingsHelper.CurrentProjectSettings = new ProjectSettings();
        SettingsHelper.CurrentProjectSettings.LumpSumReportSettings.ReportColumns.Add(new SettingsColumn { QueryColumnName = "circuit.partno", ColumnName = "Part No", ColumnWidth = 10 });
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await OpenAsync(connection);
        try
        {
            var (query, format) = PointToPointReportBuilder.LumpSumOptions(null, false, null);

            var worksheets = global::BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<ILumpSumReport>().GenerateLumpSumReports(db, query, format);

            var sheet = Assert.Single(worksheets);
            Assert.Equal("SLC1", sheet.CircuitName);
            // Two speakers of part SPK-1 must give a single cell, since each part appears once.
            Assert.Single(Rows(sheet).SelectMany(r => r), "SPK-1");
        }
        finally
        {
            SettingsHelper.CurrentProjectSettings = saved;
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task Point_to_point_and_lump_sum_summaries_give_each_circuit_a_row()
    {
        // atreport_point_to_point_summary and atreport_lump_sum_summary: every circuit of the project.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await OpenAsync(connection);
        try
        {
            LumpSumReport.LoadEntities(db); // as both summary builders load the circuits
            var (query, format) = PointToPointReportBuilder.Options(null, false, null);
            var (lumpQuery, lumpFormat) = PointToPointReportBuilder.LumpSumOptions(null, false, null);

            var pointToPoint = global::BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<IPointToPointSummaryReport>().GeneratePointToPointSummary(db, query, format);
            var lumpSum = global::BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<ILumpSumSummaryReport>().GenerateLumpSumSummary(db, lumpQuery, lumpFormat);

            // The summary covers every circuit of the project, and SLC1 is the only one.
            Assert.Equal(new[] { CircuitId }, pointToPoint.CircuitIds);
            Assert.Contains(Rows(pointToPoint), r => r.Contains("SLC1"));
            Assert.Contains(Rows(lumpSum), r => r.Contains("SLC1"));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task Battery_calculation_of_a_panel_needs_its_standby_and_alarm_load_over_the_project_hours()
    {
        // atreport_battery_calcs for a chosen panel P2 with no circuits (their device rows come from SQL Server's own query),
        // with the default battery settings (24 h standby, 5 min alarm, derating 1.25).
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await OpenAsync(connection);
        try
        {
            // P1's entity row gives the panel device, FACP.
            var panel = db.EntitiesTables.Single(e => e.EntityHandle == "P1");
            // P2 exists only in the cache, as an entity of the same panel device, so the panel has
            // no circuits and only the panel's own currents count.
            global::BelveTix.Reports.ReportCacheHelper.TryGetCache()!.Entities.Add((Drawing, "P2"), new EntitiesTable { DrawingId = Drawing, EntityHandle = "P2", DeviceId = panel.DeviceId });
            BatteryCalcReport.LoadEntities(db);
            // The battery options stand in both the report writer and the plug-in, so a test reaches them through the report's signature.
            var generate = typeof(IBatteryCalcReport).GetMethod(nameof(IBatteryCalcReport.GenerateBatteryCalcReports))!;
            var types = generate.GetParameters().Select(p => p.ParameterType).ToArray();
            dynamic query = Activator.CreateInstance(types[1])!;
            // PanelSelection is found in the query type's own namespace and built with the drawing
            // and handle P2.
            query.SelectedPanels.Add((dynamic)Activator.CreateInstance(types[1].Assembly.GetType(types[1].Namespace + ".PanelSelection")!, Drawing, "P2")!);

            var worksheets = (List<ReportWorksheet>)generate.Invoke(global::BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<IBatteryCalcReport>(),
                new object?[] { db, query, Activator.CreateInstance(types[2]), null, CancellationToken.None })!;

            var cells = Rows(Assert.Single(worksheets)).SelectMany(r => r).ToList();
            Assert.Contains("FACP", cells);
            // (0.5 A x 24 h + 2 A x 5 min) x 1.25
            Assert.Contains(cells, c => double.TryParse(c, System.Globalization.CultureInfo.InvariantCulture, out var ah) && Math.Abs(ah - 15.2083) < 0.001);
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public void Battery_totals_count_each_device_group_quantity_and_leave_child_circuit_devices_out()
    {
        // The totals of atreport_battery_calcs and the panel summary: three devices of 10 mA standby and 100 mA alarm,
        // and two child-circuit devices that the sheet shows but leaves out of the parent's totals.
        var apply = typeof(IBatteryCalcReport).GetMethod(nameof(IBatteryCalcReport.ApplyBatteryCalcDerivedData))!;
        var types = apply.GetParameters().Select(p => p.ParameterType).ToArray();
        dynamic row = Activator.CreateInstance(types[0])!;
        dynamic circuit = Activator.CreateInstance(types[0].GetProperty("Circuits")!.PropertyType.GetGenericArguments()[0])!;
        var groupType = circuit.GetType().GetProperty("DeviceGroups").PropertyType.GetGenericArguments()[0];
        dynamic devices = Activator.CreateInstance(groupType)!, childDevices = Activator.CreateInstance(groupType)!;
        // Three devices give 3 x 0.01 = 0.03 A standby and 3 x 0.1 = 0.3 A alarm; had the child
        // group been counted, the totals would be 1.03 A and 2.3 A.
        devices.Quantity = 3; devices.StandbyCurrent = 0.01m; devices.AlarmCurrent = 0.1m;
        childDevices.Quantity = 2; childDevices.StandbyCurrent = 0.5m; childDevices.AlarmCurrent = 1m; childDevices.IsChildCircuitDevice = true;
        circuit.DeviceGroups.Add(devices);
        circuit.DeviceGroups.Add(childDevices);
        row.Circuits.Add(circuit);
        // This test skips OpenAsync, so it sets up the locator itself before resolving the report.
        global::BelveTix.DependencyInjection.ServiceLocator.Initialize(new ConfigurationBuilder().Build());

        apply.Invoke(global::BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<IBatteryCalcReport>(),
            new object?[] { row, Activator.CreateInstance(types[1]), Activator.CreateInstance(types[2]) });

        Assert.Equal(0.03m, (decimal)row.TotalStandbyCurrent);
        Assert.Equal(0.3m, (decimal)row.TotalAlarmCurrent);
    }

    [Fact]
    public async Task Legend_counts_the_devices_of_the_drawing_by_part()
    {
        // atreport_legend with the Panel keyword: every device of the current drawing.
        var settings = new ReportSettings();
        // COUNT(*) as a column turns each part's row into a count of its devices.
        settings.ReportColumns.Add(new SettingsColumn { QueryColumnName = "dt.PartNo", ColumnName = "Part No", ColumnWidth = 10 });
        settings.ReportColumns.Add(new SettingsColumn { QueryColumnName = "COUNT(*)", ColumnName = "Qty", ColumnWidth = 5 });
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await OpenAsync(connection);
        try
        {
            DeviceLegendReport.LoadEntities(db);
            var (query, format) = ReportBuilderService.DeviceReportOptions(settings, null, new List<string>(), Drawing, false);

            var legend = global::BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<IDeviceLegendReport>().GenerateLegendWorksheet(db, query, format);

            var rows = Rows(legend);
            // SPK-1 counts A1 and A2; FACP counts P1.
            Assert.Contains(rows, r => r.Contains("SPK-1") && r.Contains("2"));
            Assert.Contains(rows, r => r.Contains("FACP") && r.Contains("1"));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task Cable_legend_lists_the_cable_of_each_circuit_in_the_drawing()
    {
        // atreport_cable_legend: every circuit with devices in the drawing, or those of the picked devices.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await OpenAsync(connection);
        try
        {
            // With no picked handles, every circuit with devices in the drawing is listed; SLC1
            // gives one row with cable label C1, model FPLR-2 and last cell 1.
            var row = Assert.Single(ReportHelpers.CableLegendRows(db, null, Drawing));

            Assert.Equal(("C1", "FPLR-2", "1"), (row[0], row[1], row[^1]));
            // ZZ matches no device, so no circuit and no row.
            Assert.Empty(ReportHelpers.CableLegendRows(db, new List<string> { "ZZ" }, Drawing));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public void Refresh_takes_the_pending_validation_report_once_and_names_a_type_it_has_no_builder_for()
    {
        // atrefresh_report after a validation left a segment schedule to refresh.
        global::BelveTix.DesignAssistant.Validation.Models.ReportRefreshState.SetPendingRefresh("SegmentSchedule", "[]", null);

        // The pending refresh is returned once and cleared, so the next call gives null.
        var pending = global::BelveTix.DesignAssistant.Validation.Models.ReportRefreshState.GetAndClearPendingRefresh();

        Assert.Null(global::BelveTix.DesignAssistant.Validation.Models.ReportRefreshState.GetAndClearPendingRefresh());
        // SegmentSchedule has no builder, so the refresh fails and names the type.
        var result = CacheHolders.RefreshValidationReport(pending);
        Assert.Equal((false, "No report builder for SegmentSchedule."), (result.Success, result.GetFormattedSummary()));
    }

    /// <summary>The sheet the report writer rendered, one list of cell texts per row.</summary>
    internal static List<List<string>> Rows(ReportWorksheet worksheet) =>
        worksheet.Sheet!.Cells.GroupBy(c => c.RowNumber).OrderBy(g => g.Key)
            .Select(g => g.OrderBy(c => c.ColumnNumber).Select(c => c.RawValue).ToList()).ToList();

    /// <summary>The working database with SLC1, and the project cache over it registered as the plug-in's cache.</summary>
    internal static async Task<CircuitsModel> OpenAsync(SqliteConnection connection)
    {
        // The locator is set up before the cache is registered, so the report services can be
        // resolved.
        global::BelveTix.DependencyInjection.ServiceLocator.Initialize(new ConfigurationBuilder().Build());
        var db = new CircuitsModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        // With preloading off, the cache holds only the rows added below.
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false, EnableChangeTracking = false }));
        Guid limitType = Guid.NewGuid(), deviceType = Guid.NewGuid(), speaker = Guid.NewGuid(), panel = Guid.NewGuid(), cable = Guid.NewGuid();
        db.Cables.Add(new Cable { CableId = cable, Label = "C1", Model = "FPLR-2" });
        db.Circuits.Add(new Circuit { CircuitId = CircuitId, CircuitName = "SLC1", DrawingId = Drawing, EntityHandle = "P1", Voltage = 24, CurrentLimit = 1, CableId = cable });
        // The limit type, device type and option go into the cache only; CircuitsModel keeps no
        // tables for them.
        cache.LimitTypes.Add(limitType, new LimitType { TypeId = limitType, TypeName = "Speaker", AddressOdd = true, AddressEven = true });
        cache.DeviceTypes.Add(deviceType, new DeviceType { DeviceTypeId = deviceType, DeviceId = speaker, TypeId = limitType, ShowLabel = true, LabelFormat = "[CKT][D][ADDR]", ReqWatts = 2, Decibels = 90 });
        cache.Options.Add(1, new Option { OptionId = 1, Delimiter = "-" });
        db.DeviceTables.AddRange(new DeviceTable { DeviceId = speaker, PartNo = "SPK-1", Description = "Speaker" }, new DeviceTable { DeviceId = panel, PartNo = "FACP", Description = "Panel", GenerateBatteryCalculation = true, BatteryCalcCurrentStdby = 0.5m, BatteryCalcCurrentAlarm = 2m });
        // A2 is seeded before A1 so any report that lists A1 first must sort by sequence.
        foreach (var (handle, sequence) in new[] { ("P1", 0), ("A2", 2), ("A1", 1) })
        {
            // P1 is the origin: the panel device, master sequence -1 and no device or limit type.
            bool origin = handle == "P1";
            db.EntitiesTables.Add(new EntitiesTable { DrawingId = Drawing, EntityHandle = handle, DeviceId = origin ? panel : speaker });
            db.CircuitDevices.Add(new CircuitDevice
            {
                CircuitDeviceId = Guid.NewGuid(), CircuitId = CircuitId, DrawingId = Drawing, EntityHandle = handle, IsOrigin = origin, DeviceId = origin ? panel : speaker,
                Sequence = sequence, MasterSequence = origin ? -1 : sequence, DeviceTypeId = origin ? null : deviceType, TypeId = origin ? null : limitType,
            });
        }
        db.SaveChanges();
        foreach (var row in db.Circuits) cache.Circuits.Add(row.CircuitId, row);
        foreach (var row in db.DeviceTables) cache.Devices.Add(row.DeviceId, row);
        // Entities are keyed by drawing and handle, the same pair as their composite key in
        // CircuitsModel.
        foreach (var row in db.EntitiesTables) cache.Entities.Add((row.DrawingId, row.EntityHandle), row);
        foreach (var row in db.CircuitDevices) cache.CircuitDevices.Add(row.CircuitDeviceId, row);
        // Clearing the change tracker means later queries build new instances instead of handing
        // back the objects the cache now holds.
        db.ChangeTracker.Clear();
        await cache.InitializeAsync(db);
        // Registration comes last, after InitializeAsync, so a report never finds a half-filled
        // cache.
        SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(cache);
        return db;
    }

    /// <summary>The working database with the circuit and device tables the reports load and read.</summary>
    internal sealed class CircuitsModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // KeepOnly leaves these twelve types in the model; every navigation to a type outside
            // the list, or not needed, is ignored below so EnsureCreated can build the tables.
            WorkingModelParts.KeepOnly(modelBuilder, typeof(Circuit), typeof(CircuitDevice), typeof(EntitiesTable), typeof(DeviceTable),
                typeof(AssemblyConfiguration), typeof(CircuitLimit), typeof(CircuitTemplate), typeof(Cable),
                typeof(Manufacturer), typeof(Category), typeof(ProductLine), typeof(DefaultBlockDefinition));
            modelBuilder.Entity<DeviceTable>(e =>
            {
                e.HasKey(d => d.DeviceId);
                e.HasOne(d => d.Manufacturer).WithMany(m => m.DeviceTables).HasForeignKey(d => d.ManufacturerGuid);
                e.HasOne(d => d.Category_CategoryGuid).WithMany(c => c.DeviceTables_CategoryGuid).HasForeignKey(d => d.CategoryGuid);
                e.HasOne(d => d.ProductLine).WithMany(l => l.DeviceTables).HasForeignKey(d => d.ProductLineGuid);
                e.HasOne(d => d.DefaultBlockDefinition_BlockId).WithMany(b => b.DeviceTables_BlockId).HasForeignKey(d => d.BlockId);
                // These navigations are ignored by name, so DeviceTable keeps only its four
                // relations above.
                foreach (var other in new[] { "CircuitDevices", "AssemblyConfigurations_AssemblyDeviceId", "Category_SubCategory1Guid", "Category_SubCategory2Guid",
                    "Category_SubCategory3Guid", "DefaultBlockDefinition_RiserBlockId", "DefaultBlockDefinition_PtpBlockId" })
                    e.Ignore(other);
            });
            modelBuilder.Entity<Manufacturer>(e => { e.HasKey(m => m.ManufacturerGuid); e.Ignore(m => m.Cables); });
            modelBuilder.Entity<Category>(e =>
            {
                e.HasKey(c => c.CategoryGuid);
                e.Ignore(c => c.DeviceTables_SubCategory1Guid);
                e.Ignore(c => c.DeviceTables_SubCategory2Guid);
                e.Ignore(c => c.DeviceTables_SubCategory3Guid);
            });
            modelBuilder.Entity<ProductLine>().HasKey(l => l.ProductLineGuid);
            modelBuilder.Entity<DefaultBlockDefinition>(e =>
            {
                e.HasKey(b => b.BlockId);
                e.Ignore(b => b.DeviceTables_RiserBlockId);
                e.Ignore(b => b.DeviceTables_PtpBlockId);
            });
            modelBuilder.Entity<EntitiesTable>(e =>
            {
                // The composite key (DrawingId, EntityHandle) is the one Circuit and
                // AssemblyConfiguration reference below.
                e.HasKey(t => new { t.DrawingId, t.EntityHandle });
                e.HasOne(t => t.DeviceTable).WithMany(d => d.EntitiesTables).HasForeignKey(t => t.DeviceId);
                e.Ignore(t => t.CircuitDevices);
            });
            modelBuilder.Entity<Circuit>(e =>
            {
                e.HasKey(c => c.CircuitId);
                // The link from a circuit to its origin entity is optional, so a circuit row can
                // be saved without one.
                e.HasOne(c => c.EntitiesTable).WithMany(t => t.Circuits).HasForeignKey(c => new { c.DrawingId, c.EntityHandle }).IsRequired(false);
                // The Cable navigation is ignored, so CableId is a plain column with no relation
                // in this model.
                e.Ignore(c => c.Cable);
                e.Ignore(c => c.CircuitTemplate);
                e.HasOne(c => c.AssemblyConfiguration).WithMany(a => a.Circuits).HasForeignKey(c => c.AssemblyConfigurationId);
            });
            modelBuilder.Entity<CircuitDevice>(e =>
            {
                e.HasKey(d => d.CircuitDeviceId);
                e.HasOne(d => d.Circuit).WithMany(c => c.CircuitDevices).HasForeignKey(d => d.CircuitId);
                e.Ignore(d => d.DeviceTable);
                e.Ignore(d => d.EntitiesTable);
            });
            modelBuilder.Entity<AssemblyConfiguration>(e =>
            {
                e.HasKey(a => a.AssemblyConfigurationId);
                e.HasOne(a => a.DeviceTable_SubPartDeviceId).WithMany(d => d.AssemblyConfigurations_SubPartDeviceId).HasForeignKey(a => a.SubPartDeviceId);
                e.HasOne(a => a.EntitiesTable).WithMany(t => t.AssemblyConfigurations).HasForeignKey(a => new { a.DrawingId, a.EntityHandle });
                e.Ignore(a => a.DeviceTable_AssemblyDeviceId);
            });
            modelBuilder.Entity<CircuitLimit>(e =>
            {
                e.HasKey(l => l.LimitId);
                e.HasOne(l => l.Circuit).WithMany(c => c.CircuitLimits).HasForeignKey(l => l.CircuitId);
            });
            modelBuilder.Entity<CircuitTemplate>(e =>
            {
                e.HasKey(t => t.CircuitTemplateId);
                e.Ignore(t => t.Cable);
                e.Ignore(t => t.Circuits);
            });
            modelBuilder.Entity<Cable>(e =>
            {
                e.HasKey(c => c.CableId);
                e.Ignore(c => c.Circuits);
                e.Ignore(c => c.CircuitTemplates);
                e.Ignore(c => c.Manufacturer1);
            });
        }
    }
}
