/*
 * Checks three maintenance operations against the working database: purging erased and missing
 * drawing entities, deriving circuit paths from segments, and removing a drawing's segments
 * together with the consumed segments of other drawings. Each test opens its own in-memory SQLite
 * database through Open, seeds rows, runs the operation and reads the tables back without
 * tracking, so the asserts see what was saved. The static drawing and circuit ids are shared
 * across tests, which does no harm because no two tests share a database.
 */
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class MaintenanceCommandsTests
{
    private static readonly Guid Drawing = Guid.NewGuid();
    private static readonly Guid Circuit = Guid.NewGuid();

    /// <summary>
    /// atdelete_orphans behind its dialog: the erased and missing devices are purged with their
    /// circuit membership, except the ones the user keeps.
    /// </summary>
    [Fact]
    public void Purge_deletes_erased_and_missing_devices_except_the_kept_ones()
    {
        using var connection = Open(out var db);
        db.EntitiesTables.AddRange(
            new EntitiesTable { DrawingId = Drawing, EntityHandle = "1A", DeviceId = Guid.NewGuid(), IsErased = true },
            new EntitiesTable { DrawingId = Drawing, EntityHandle = "1B", DeviceId = Guid.NewGuid(), IsMissing = true },
            new EntitiesTable { DrawingId = Drawing, EntityHandle = "1C", DeviceId = Guid.NewGuid() });
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = "1A" });
        db.SaveChanges();

        // The keep list spells the handle "1b", yet 1B survives, so handles are matched regardless
        // of case. Only 1A is purged along with its circuit membership, and the count reported is
        // one.
        Assert.Equal(1, LayoutCache.PurgeEntities(db, new[] { (Drawing, "1b") }));

        // 1C stays because it is neither erased nor missing.
        Assert.Equal(new[] { "1B", "1C" }, db.EntitiesTables.AsNoTracking().Select(e => e.EntityHandle).OrderBy(h => h).ToArray());
        Assert.Empty(db.CircuitDevices.AsNoTracking());
    }

    /// <summary>
    /// atupdate_all_circuit_paths: a segment whose ends are two consecutive devices of a circuit
    /// carries the circuit to the later device; a segment between other devices carries none, and
    /// a path drawn by hand stays.
    /// </summary>
    [Fact]
    public void Circuit_paths_follow_the_segments_between_consecutive_devices()
    {
        using var connection = Open(out var db);
        var second = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = "2B", MasterSequence = 2 };
        db.CircuitDevices.AddRange(
            new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = "2A", MasterSequence = 1 },
            second,
            new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = "2C", MasterSequence = 3 });
        // S1 names its ends in reverse order (2B, then 2A), so direction does not matter. S2 joins
        // sequences 1 and 3, skipping 2, so it links no consecutive pair.
        var linking = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = "S1", EntityHandle1 = "2B", EntityHandle2 = "2A" };
        var skipping = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = "S2", EntityHandle1 = "2A", EntityHandle2 = "2C" };
        db.SegmentTables.AddRange(linking, skipping);
        // A path row already marked virtual sits on S2, and it must still be there afterwards.
        db.PreviousSegmentsTables.Add(new PreviousSegmentsTable { Id = Guid.NewGuid(), SegmentId = skipping.SegmentId, CircuitId = Circuit, IsVirtual = true });
        db.SaveChanges();

        Assert.Equal(1, LayoutCache.CircuitPathsFromSegments(db, Drawing));

        // Exactly one non-virtual row is added, on S1, carrying the circuit device with sequence
        // 2, the later of the pair. Together with the earlier virtual row, the table holds two.
        var drawn = Assert.Single(db.PreviousSegmentsTables.AsNoTracking().Where(p => p.IsVirtual == false));
        Assert.Equal((linking.SegmentId, second.CircuitDeviceId), (drawn.SegmentId, drawn.CircuitDeviceId));
        Assert.Equal(2, db.PreviousSegmentsTables.Count());
    }

    /// <summary>
    /// atdelete_all_segments: every segment row of the drawing goes with its path and label rows,
    /// and so do the other drawings' segments that carry this drawing's circuits (the consumed
    /// ones); segments of other circuits stay.
    /// </summary>
    [Fact]
    public void Removing_all_segments_takes_the_drawings_rows_and_the_consumed_ones()
    {
        using var connection = Open(out var db);
        var other = Guid.NewGuid();
        var device = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = "3A" };
        db.CircuitDevices.Add(device);
        var own = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = "S1" };
        // consumed lies in another drawing but carries a device of this drawing's circuit through
        // the path row below. foreign has no such row.
        var consumed = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = other, EntityHandle = "S2" };
        var foreign = new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = other, EntityHandle = "S3" };
        db.SegmentTables.AddRange(own, consumed, foreign);
        db.PreviousSegmentsTables.Add(new PreviousSegmentsTable { Id = Guid.NewGuid(), SegmentId = consumed.SegmentId, CircuitDeviceId = device.CircuitDeviceId, CircuitId = Circuit });
        db.LabelTables.Add(new LabelTable { LabelId = Guid.NewGuid(), SegmentId = own.SegmentId, DrawingId = Drawing, EntityHandle = "L1" });
        db.SaveChanges();

        var (found, count) = SelectionHelpers.FindConsumedSegmentsAndItsCount(db, Drawing, SelectionHelpers.GetSegmentIds(db, null));
        Assert.Equal(consumed.SegmentId, Assert.Single(found));
        Assert.Equal(1, count);

        // Two segment rows go, own and consumed, and their path and label rows go with them,
        // leaving only foreign.
        Assert.Equal(2, SelectionHelpers.DeleteSegmentsFromTableAddConsumedToList(db, Drawing, found));
        Assert.Equal(foreign.SegmentId, db.SegmentTables.AsNoTracking().Single().SegmentId);
        Assert.Empty(db.PreviousSegmentsTables.AsNoTracking());
        Assert.Empty(db.LabelTables.AsNoTracking());
    }

    /// <summary>
    /// Returns the open connection for the caller to dispose, since closing it would drop the
    /// in-memory database. EnsureCreated builds the schema of the reduced PathsModel.
    /// </summary>
    private static SqliteConnection Open(out PathsModel db)
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        db = new PathsModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        return connection;
    }

    /// <summary>The working database with devices, circuit devices, segments and circuit paths alone.</summary>
    private sealed class PathsModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(CircuitDevice), typeof(SegmentTable), typeof(PreviousSegmentsTable), typeof(LabelTable));
    }
}
