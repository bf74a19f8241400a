/*
 * Runs the project exports against small working databases opened through WorkingModelParts.Open
 * and reads each written file back to check its rows. The device and project data exports are
 * opened with ClosedXML. The completion report and the device schedule are read through
 * ReportWriterClient and WorkbookGridReader. Each test seeds only the tables its export reads,
 * through one of two nested models that keep just those entities, and writes to a temporary folder
 * of its own. ScheduleModel is internal so that the in-drawing report tests can reuse its
 * relations.
 */
using BelveTix.Reports.OutOfProcess;
using ClosedXML.Excel;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// The project exports behind their licence checks and save dialogs, each writing its file at the
/// chosen path, read back with the library that wrote it.
/// </summary>
public class ProjectExportFilesTests
{
    /// <summary>
    /// Created once per test run and shared by every test in the class. Each test opens its own
    /// database, so reusing the id never mixes rows. The device export's expected first cell is
    /// this value's ToString().
    /// </summary>
    private static readonly Guid Drawing = Guid.NewGuid();

    /// <summary>
    /// Every call makes a new temporary subdirectory prefixed "export", so two tests never write to
    /// the same path. The folders are left behind after the run.
    /// </summary>
    private static string NewPath(string name) => Path.Combine(Directory.CreateTempSubdirectory("export").FullName, name);

    /// <summary>atexport_all_device_data: a row per placed device with its columns; an erased one is left out.</summary>
    [Fact]
    public void Device_data_export_writes_a_row_per_placed_device()
    {
        // The connection is disposed at the end of the test, which closes the database behind db.
        // Every insert and the export must happen inside this scope.
        using var connection = WorkingModelParts.Open(options => new ExportModel(options), out var db);
        var device = Guid.NewGuid();
        db.DeviceTables.Add(new DeviceTable { DeviceId = device, PartNo = "SD-100", Description = "Smoke" });
        // Both entities point at the same device. Only 2A can reach the sheet because 2B is
        // erased; row 3 must stay empty for that reason.
        db.EntitiesTables.AddRange(
            new EntitiesTable { DrawingId = Drawing, EntityHandle = "2A", DeviceId = device, Label = "S1", Elevation = 2.5m, IsExisting = true },
            new EntitiesTable { DrawingId = Drawing, EntityHandle = "2B", DeviceId = device, IsErased = true });
        db.SaveChanges();
        var path = NewPath("devices.xlsx");

        CircuitReportBuilder.ExportAllDeviceDataTo(db, path);

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        // CellsUsed skips blank cells. The header must therefore list exactly DeviceDataColumns,
        // with no gaps, in that order.
        Assert.Equal(CircuitReportBuilder.DeviceDataColumns, sheet.Row(1).CellsUsed().Select(c => c.GetString()));
        // This traces entity 2A across the row: drawing id, handle, then PartNo and Description
        // reached through DeviceId, then Label. An empty sixth cell follows, then Elevation 2.5
        // written as text, then TRUE and FALSE.
        Assert.Equal(new[] { Drawing.ToString(), "2A", "SD-100", "Smoke", "S1", "", "2.5", "TRUE", "FALSE" },
            Enumerable.Range(1, 9).Select(c => sheet.Cell(2, c).GetString()));
        Assert.True(sheet.Row(3).IsEmpty());
    }

    /// <summary>atexport_project_data: a row per text property of the project with its value.</summary>
    [Fact]
    public void Project_data_export_writes_each_project_property()
    {
        using var connection = WorkingModelParts.Open(options => new ExportModel(options), out var db);
        db.ProjectInfos.Add(new ProjectInfo { ProjectId = Guid.NewGuid(), ProjectName = "Tower A", ProjectAddress = "1 Main St" });
        db.SaveChanges();
        var path = NewPath("project.xlsx");

        CircuitReportBuilder.ExportProjectDataTo(db, path);

        using var workbook = new XLWorkbook(path);
        // The header row is skipped, and each remaining row maps its first cell (the property
        // name) to its second (the value). ToDictionary would throw if a property name appeared
        // twice.
        var values = workbook.Worksheet(1).RowsUsed().Skip(1).ToDictionary(r => r.Cell(1).GetString(), r => r.Cell(2).GetString());
        Assert.Equal("Tower A", values["ProjectName"]);
        Assert.Equal("1 Main St", values["ProjectAddress"]);
    }

    /// <summary>
    /// atexport_project_completion_report: the report writer saves a row per drawing with its
    /// devices, those on a circuit and its share, and a total row.
    /// </summary>
    [Fact]
    public void Project_completion_export_saves_each_drawings_circuited_share()
    {
        // Initializes the BelveTix service locator from an empty configuration before the report
        // writer is used.
        global::BelveTix.DependencyInjection.ServiceLocator.Initialize(new ConfigurationBuilder().Build());
        using var connection = WorkingModelParts.Open(options => new ExportModel(options), out var db);
        db.Drawings.Add(new global::jalnenex.workingdb.Drawing { DrawingId = Drawing, Path = Path.Combine("jobs", "E-101.dwg") });
        db.EntitiesTables.AddRange(
            new EntitiesTable { DrawingId = Drawing, EntityHandle = "2A", DeviceId = Guid.NewGuid() },
            new EntitiesTable { DrawingId = Drawing, EntityHandle = "2B", DeviceId = Guid.NewGuid() });
        // The handle is lower-case "2a" while the entity is "2A". The expected circuited count of
        // 1 shows the match ignores case. With 2 devices and 1 on a circuit, the share is 1/2 =
        // 50.0%.
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = "2a" });
        db.SaveChanges();
        var path = NewPath("completion.xlsx");

        CircuitReportBuilder.ExportProjectCompletionReport(db, path);

        // The file is read back through the same client that wrote it. The workbook must hold
        // exactly one sheet.
        var sheet = Assert.Single(WorkbookGridReader.Read(new ReportWriterClient(), path, CancellationToken.None));
        // "E-101" is the drawing's path jobs/E-101.dwg with the folder and extension dropped.
        Assert.Equal(new[] { "E-101", "2", "1", "0", "50.0%" }, Enumerable.Range(1, 5).Select(c => sheet.CellString(2, c)));
        // With one drawing, row 2 is its row and row 3 is the total.
        Assert.Equal("Total", sheet.CellString(3, 1));
    }

    /// <summary>
    /// atexport_device_schedule_reports (and the inspection form, which lists every circuit): the
    /// report writer saves a row per device of the chosen circuits, in circuit order, in capitals as
    /// the report settings have it by default.
    /// </summary>
    [Fact]
    public void Device_schedule_export_saves_the_devices_of_the_chosen_circuits_in_order()
    {
        global::BelveTix.DependencyInjection.ServiceLocator.Initialize(new ConfigurationBuilder().Build());
        SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<AlriMex.EntityCache.Core.ICacheProvider>(null!); // no project cache: the overridden addresses stand
        using var connection = WorkingModelParts.Open(options => new ScheduleModel(options), out var db);
        // One device record serves all three placed entities, so every schedule row shows SD-100 /
        // Smoke.
        Guid chosen = Guid.NewGuid(), other = Guid.NewGuid(), device = Guid.NewGuid();
        db.Drawings.Add(new global::jalnenex.workingdb.Drawing { DrawingId = Drawing, Path = "E-101.dwg" });
        db.DeviceTables.Add(new DeviceTable { DeviceId = device, PartNo = "SD-100", Description = "Smoke" });
        db.Circuits.AddRange(new Circuit { CircuitId = chosen, CircuitName = "SLC1" }, new Circuit { CircuitId = other, CircuitName = "SLC2" });
        // 2B (sequence 2) is added before 2A (sequence 1), so the expected order can only come
        // from sorting by sequence. 2C sits on the circuit that is not chosen and must not appear.
        foreach (var (handle, circuit, sequence) in new[] { ("2B", chosen, 2), ("2A", chosen, 1), ("2C", other, 1) })
        {
            db.EntitiesTables.Add(new EntitiesTable { DrawingId = Drawing, EntityHandle = handle, DeviceId = device });
            // Every address is overridden, so "00" + sequence gives 001 and 002 rather than any
            // computed address.
            db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = Drawing, EntityHandle = handle, DeviceId = device, Sequence = sequence, MasterSequence = sequence, OverideAddress = true, Address = "00" + sequence });
        }
        db.SaveChanges();
        var path = NewPath("schedule.xlsx");

        // Only the chosen circuit is in the selection, which is why SLC2's device 2C is left out.
        CircuitReportHelpers.DeviceScheduleWorkSheets(db, "Device Schedule", path, true, new List<zalrora.UI.CircuitSelectionClass> { new() { CircuitId = chosen } });

        var sheet = Assert.Single(WorkbookGridReader.Read(new ReportWriterClient(), path, CancellationToken.None));
        // Each row's first six cells are joined with "|". Only rows starting with "SLC" are
        // compared, which drops headers and any other lines. The description and path come back
        // upper-cased: SMOKE and E-101.DWG.
        var rows = Enumerable.Range(1, sheet.LastRowUsed).Select(r => string.Join("|", Enumerable.Range(1, 6).Select(c => sheet.CellString(r, c)))).ToList();
        Assert.Equal(new[] { "SLC1|001|SD-100|SMOKE|E-101.DWG|2A", "SLC1|002|SD-100|SMOKE|E-101.DWG|2B" }, rows.Where(r => r.StartsWith("SLC")));
    }

    /// <summary>The working database with the tables the exports read.</summary>
    private sealed class ExportModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        /// <summary>
        /// Keeps just the entities the data and completion exports query. ProjectInfo and
        /// SegmentTable are given their keys by hand.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(DeviceTable), typeof(ProjectInfo),
                typeof(global::jalnenex.workingdb.Drawing), typeof(CircuitDevice), typeof(SegmentTable));
            modelBuilder.Entity<ProjectInfo>().HasKey(p => p.ProjectId);
            modelBuilder.Entity<SegmentTable>().HasKey(s => s.SegmentId);
        }
    }

    /// <summary>The circuits with their devices, each device's part and drawing.</summary>
    internal sealed class ScheduleModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        /// <summary>
        /// Beyond keeping its five entities, this model wires the navigations the device schedule
        /// follows: circuit device to device record, circuit device to entity, and entity to
        /// drawing.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(Circuit), typeof(CircuitDevice), typeof(EntitiesTable), typeof(DeviceTable), typeof(global::jalnenex.workingdb.Drawing));
            modelBuilder.Entity<Circuit>().HasKey(c => c.CircuitId);
            modelBuilder.Entity<CircuitDevice>().HasKey(d => d.CircuitDeviceId);
            modelBuilder.Entity<CircuitDevice>().HasOne(d => d.DeviceTable).WithMany().HasForeignKey(d => d.DeviceId);
            // This is a composite foreign key, so a circuit device reaches its entity by drawing
            // id and handle together.
            modelBuilder.Entity<CircuitDevice>().HasOne(d => d.EntitiesTable).WithMany().HasForeignKey(d => new { d.DrawingId, d.EntityHandle });
            modelBuilder.Entity<EntitiesTable>().HasOne(e => e.Drawing).WithMany().HasForeignKey(e => e.DrawingId);
        }
    }
}
