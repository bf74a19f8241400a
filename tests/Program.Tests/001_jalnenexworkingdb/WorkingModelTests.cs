/*
 * Tests the working database code with xUnit facts that build all their own inputs from fresh
 * GUIDs, so no fact depends on another. Plain rows go to the phantom circuit analysis, and a view
 * row computes its voltage drop percentage. Drawing duplication's argument checks are exercised. A
 * private sync step is invoked by reflection against a database opened by WorkingModelParts.Open,
 * whose model keeps only three tables; the fact disposes the context inside the block and the
 * connection when it ends.
 */
using System.Reflection;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Program.Tests.CircuitToolsTests;
using Xunit;

namespace Program.Tests.WorkingDb;

// WorkingDbModel's own model cannot be built here: its configuration names keys through
// StringCache, whose placeholders name no property. These tests take the jobs' paths that run
// before the model is needed, the phantom analysis that works on plain rows, and a sync step on a
// model cut down to its tables.
public class WorkingModelTests
{
    [Fact]
    public void Phantom_analysis_pairs_circuits_with_their_dead_origin_and_counts_live_devices()
    {
        var drawing = Guid.NewGuid();
        var device = Guid.NewGuid();
        var config = Guid.NewGuid();
        Guid direct = Guid.NewGuid(), viaHost = Guid.NewGuid(), alive = Guid.NewGuid();
        // One dead origin with handle "1a2b" and a label with a line break; the circuit "direct"
        // names it as "1A2B" on the same drawing, so the match ignores case.
        var dead = new[] { new PhantomEntityRow(drawing, "1a2b", device, "Smoke\nDet", true, false) };
        // "viaHost" sits on another drawing with an unrelated handle and reaches the dead origin
        // only through its config's host row; "alive" names a handle nothing refers to.
        var circuits = new[]
        {
            new PhantomCircuitRow(direct, drawing, "1A2B", null),
            new PhantomCircuitRow(viaHost, Guid.NewGuid(), "FFFF", config),
            new PhantomCircuitRow(alive, drawing, "2C3D", null),
        };
        var hosts = new[] { new PhantomHostRow(config, drawing, "1A2B") };
        var devices = new[]
        {
            new PhantomCircuitDeviceRow(direct, drawing, "AA01", false),
            new PhantomCircuitDeviceRow(direct, drawing, "1a2b", true),
        };

        // Devices come through a function so the analysis can skip loading them; the two
        // dictionaries supply the part number by device id and the drawing name by drawing id.
        var analysis = PhantomCircuitAnalyzer.Analyze(dead, circuits, hosts, () => devices,
            new Dictionary<Guid, string> { [device] = "P-100" }, new Dictionary<Guid, string> { [drawing] = "A-101.dwg" });

        Assert.Equal(new[] { direct, viaHost }.OrderBy(g => g), analysis.Phantoms.Keys.OrderBy(g => g));
        var origin = analysis.Phantoms[direct];
        // The line break in "Smoke\nDet" comes back as a space; of direct's two device rows, one
        // is counted as live.
        Assert.Equal(("Smoke Det", "P-100", "A-101.dwg", 1), (origin.OriginLabel, origin.OriginPartNo, origin.OriginDrawingName, origin.LiveDeviceCount));
        // Dependents are keyed by drawing and the dead row's own handle; both phantom circuits
        // count here, giving 2 circuits and 1 device.
        var dependents = analysis.Dependents[PhantomCircuitAnalyzer.Key(drawing, "1a2b")];
        Assert.Equal((2, 1), (dependents.CircuitCount, dependents.DeviceCount));
    }

    [Fact]
    public void Phantom_analysis_loads_no_devices_when_no_circuit_has_a_dead_origin()
    {
        // The only circuit is on another drawing than the dead row, so nothing can pair.
        var dead = new[] { new PhantomEntityRow(Guid.NewGuid(), "1", Guid.NewGuid(), "", false, true) };
        var circuits = new[] { new PhantomCircuitRow(Guid.NewGuid(), Guid.NewGuid(), "1", null) };

        // The device loader throws, so the fact fails if the analysis loads devices without a
        // phantom.
        var analysis = PhantomCircuitAnalyzer.Analyze(dead, circuits, [], () => throw new InvalidOperationException("devices loaded"), new Dictionary<Guid, string>(), new Dictionary<Guid, string>());

        Assert.Empty(analysis.Phantoms);
    }

    [Fact]
    public void Device_drop_percent_is_the_share_of_upstream_voltage_dropped()
    {
        // Upstream voltage is 21.6 + 2.4 = 24, and 2.4 / 24 gives the expected 0.1.
        var device = new VwCircuitDeviceDataT5 { DynVoltageAtDevice = 21.6m, DynVoltageDropFromPrevious = 2.4m };

        Assert.Equal(0.1, device.DynVoltageDropFromPreviousPercent!.Value, 6);
    }

    [Fact]
    public void Duplicate_drawing_refuses_missing_empty_or_equal_drawing_ids_before_any_database_work()
    {
        using var db = new WorkingDbModel();
        var id = Guid.NewGuid();

        // Each case is refused by message in this order: null id, empty source, empty destination,
        // then equal ids.
        Assert.Equal("Drawing id cannot be null.", db.DuplicateDrawing(null, id).ErrorMessage);
        Assert.Equal("Source drawing ID is not set", db.DuplicateDrawing(Guid.Empty, id).ErrorMessage);
        Assert.Equal("Destination DB ID is not set", db.DuplicateDrawing(id, Guid.Empty).ErrorMessage);
        Assert.Equal("Source and destination DB IDs are the same", db.DuplicateDrawing(id, id).ErrorMessage);
    }

    [Fact]
    public void Sync_gives_each_circuit_on_a_part_copy_listed_twice_its_own_origin_device()
    {
        Guid drawing = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
        using var connection = WorkingModelParts.Open(o => new ValidationRowsModel(o), out var db);
        using (db)
        {
            db.EntityValidationTables.Add(new EntityValidationTable { DrawingId = drawing, EntityHandle = "2A", EntityType = "PART" });
            db.Circuits.AddRange(new Circuit { CircuitId = first, DrawingId = drawing, EntityHandle = "2A" },
                new Circuit { CircuitId = second, DrawingId = drawing, EntityHandle = "2A" });
            db.SaveChanges();
            // Detaches the saved entities before the table under them is replaced by a view.
            db.ChangeTracker.Clear();
            // The copy's PART row stands twice in the validation rows.
            var table = db.Model.FindEntityType(typeof(EntityValidationTable))!.GetTableName();
            // The table is renamed and a view of the old name unions it with itself, so each row
            // is read twice.
            db.Database.ExecuteSqlRaw($"ALTER TABLE \"{table}\" RENAME TO rows; CREATE VIEW \"{table}\" AS SELECT * FROM rows UNION ALL SELECT * FROM rows;");

            // InsertedCircuitDevices is private and static, so it is found and called through
            // reflection with the context as its only argument.
            typeof(EntityValidationHelper).GetMethod("InsertedCircuitDevices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { db });

            var origins = db.CircuitDevices.AsNoTracking().Where(cd => cd.IsOrigin).ToList();
            Assert.Equal(new[] { first, second }.OrderBy(g => g), origins.Select(cd => cd.CircuitId).OrderBy(g => g));
            // Two distinct ids show that the two origins did not share one device row.
            Assert.Equal(2, origins.Select(cd => cd.CircuitDeviceId).Distinct().Count());
        }
    }

    /// <summary>The working database with validation rows, circuits and circuit devices alone.</summary>
    private sealed class ValidationRowsModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Only the three tables the sync step touches are configured, each standing alone.
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntityValidationTable), typeof(Circuit), typeof(CircuitDevice));
            // As in the working model: the caller gives each circuit device its id.
            modelBuilder.Entity<CircuitDevice>().Property(d => d.CircuitDeviceId).ValueGeneratedNever();
        }
    }
}
