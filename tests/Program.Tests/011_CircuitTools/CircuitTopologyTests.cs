/*
 * Tests how devices are added to and reordered within one circuit, against an in-memory working
 * database. Open seeds an origin at handle 1F, one circuit limit, and for handles 2A, 2B and 2C an
 * entity row plus a device type that carries the limit's TypeId. AppendDevices is used both for
 * plain connects (no branch parent) and for branches that hang from a picked circuit device.
 * MoveAfter reorders rows and renumbers the circuit. Both tests share static drawing and circuit
 * ids but each opens its own database.
 */
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class CircuitTopologyTests
{
    /// <summary>
    /// Static ids are shared across the tests; this is safe because Open builds a fresh database
    /// for every test.
    /// </summary>
    private static readonly Guid Drawing = Guid.NewGuid();
    private static readonly Guid Circuit = Guid.NewGuid();

    [Fact]
    public void Connect_appends_project_devices_and_branch_hangs_new_ones_from_the_picked_device()
    {
        // atconnect / atbranch behind the licence check and the picks.
        using var connection = Open(out var db);
        // The handle 9Z has no entity row, so it is skipped; 2A and 2B get master sequences 1 and
        // 2 in the order given.
        var connected = CircuitTools2.AppendDevices(db, Circuit, Drawing, new List<string> { "2A", "9Z", "2B" }, null);
        // A branch from 2A's row: 2B is already in the circuit and is left out, so only 2C is
        // added.
        var branch = CircuitTools2.AppendDevices(db, Circuit, Drawing, new List<string> { "2C", "2B" }, connected[0].CircuitDeviceId);

        Assert.Equal(new[] { ("2A", 1), ("2B", 2) }, connected.Select(r => (r.EntityHandle, r.MasterSequence)));
        var row = Assert.Single(branch);
        // 2C continues the master sequence at 3, starts its branch at Sequence 1 with BranchNo 1,
        // and points back to 2A's row as its branch parent.
        Assert.Equal(("2C", 3, 1, (int?)1, (Guid?)connected[0].CircuitDeviceId), (row.EntityHandle, row.MasterSequence, row.Sequence, row.BranchNo, row.BranchCircuitDeviceId));
    }

    [Fact]
    public void Relocate_puts_the_device_after_the_picked_one_and_renumbers_the_circuit()
    {
        using var connection = Open(out var db);
        var rows = CircuitTools2.AppendDevices(db, Circuit, Drawing, new List<string> { "2A", "2B", "2C" }, null);

        // 2C (rows[2]) is moved to follow 2A (rows[0]).
        CircuitTools2.MoveAfter(db, Circuit, rows[2], rows[0]);

        // The origin's master sequence of -1 is filtered out; renumbering must give 2A, 2C, 2B.
        Assert.Equal(new[] { "2A", "2C", "2B" }, db.CircuitDevices.Where(r => r.MasterSequence > 0).OrderBy(r => r.MasterSequence).Select(r => r.EntityHandle));
    }

    private static SqliteConnection Open(out DevicesOnlyModel db)
    {
        var connection = WorkingModelParts.Open(options => new DevicesOnlyModel(options), out db);
        // The origin row sits at master sequence -1, so appended devices start numbering from 1.
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = "1F", IsOrigin = true, MasterSequence = -1 });
        Guid loop = Guid.NewGuid();
        // Every seeded device type below uses this limit's TypeId, so each of the three devices
        // matches the circuit's only limit.
        db.CircuitLimits.Add(new CircuitLimit { LimitId = Guid.NewGuid(), CircuitId = Circuit, TypeId = loop });
        foreach (var handle in new[] { "2A", "2B", "2C" })
        {
            db.EntitiesTables.Add(new EntitiesTable { DrawingId = Drawing, EntityHandle = handle, DeviceId = Guid.NewGuid() });
            db.DeviceTypes.Add(new DeviceType { DeviceTypeId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = handle, TypeId = loop });
        }
        db.SaveChanges();
        return connection;
    }

    /// <summary>The working database with circuit devices, drawing entities and what the connect job's device types are resolved from, the tables standing alone.</summary>
    private sealed class DevicesOnlyModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        /// <summary>
        /// KeepStandalone keeps the listed tables with no relations between them, so rows can be
        /// seeded without their related parents.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(CircuitDevice), typeof(EntitiesTable), typeof(DeviceType), typeof(CircuitLimit), typeof(LimitType), typeof(DeviceTable));
    }
}
