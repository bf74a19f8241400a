using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class DevicePlacementAndAddressTests
{
    private static readonly Guid Drawing = Guid.NewGuid();
    private static readonly Guid Circuit = Guid.NewGuid();

    /// <summary>
    /// atinsert behind the check and its prompts: the device's block is placed at the point on the
    /// device's layer, carrying its device id, and the drawing gets its entity row.
    /// </summary>
    [Fact]
    public void Insert_places_the_device_block_on_its_layer_and_writes_its_entity_row()
    {
        var drawing = new Database(true, false);
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(drawing.BlockTableId, OpenMode.ForWrite);
            var smoke = new BlockTableRecord { Name = "SMOKE" };
            blocks.Add(smoke);
            smoke.AppendEntity(new Line(new Point3d(-2, -2, 0), new Point3d(2, 2, 0)));
            tr.Commit();
        }
        var device = new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = "SD-1", DefaultLayer = "FA-DEVICES", DefaultBlockDefinition_BlockId = new DefaultBlockDefinition { BlockName = "SMOKE" } };
        using var connection = Open(out var db);

        string handle = DeviceDataService.InsertDevice(db, drawing, device, new Point3d(10, 20, 0), Drawing);

        var row = db.EntitiesTables.Single(e => e.EntityHandle == handle);
        Assert.Equal((Drawing, device.DeviceId, 10m, 20m, 8m, 22m), (row.DrawingId, row.DeviceId, row.LocX, row.LocY, row.MinX, row.MaxY));
        using var read = drawing.TransactionManager.StartTransaction();
        drawing.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out ObjectId id);
        var reference = (BlockReference)read.GetObject(id, OpenMode.ForRead);
        Assert.Equal("FA-DEVICES", reference.Layer);
        Assert.Equal(device.DeviceId.ToString(), PatternCache.ReadDeviceData(reference, read));
    }

    /// <summary>
    /// atlock_all_circuit_addresses / atunlock_all_circuit_addresses behind the check: locking
    /// replaces the circuit's device locks by one per live device with an address, under the type
    /// the address sequencer numbers it by (the empty type for a device without one); unlocking
    /// removes them; the circuit's reserved range (no device) and another circuit's rows stay.
    /// </summary>
    [Fact]
    public void Lock_stores_each_addressed_device_and_unlock_removes_the_circuits_rows()
    {
        using var connection = Open(out var db);
        Guid other = Guid.NewGuid(), typeId = Guid.NewGuid();
        CircuitDevice Row(string handle, string address, bool origin = false, bool deleted = false, Guid? type = null) =>
            new() { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = handle, Address = address, IsOrigin = origin, IsDeleted = deleted, TypeId = type };
        CircuitDevice addressed = Row("2A", "7", type: typeId), untyped = Row("2D", "8");
        db.CircuitDevices.AddRange(Row("1F", "1", origin: true), addressed, untyped, Row("2B", null), Row("2C", "9", deleted: true));
        db.LockedAddresses.AddRange(new LockedAddress { Guid = Guid.NewGuid(), CircuitId = Circuit, Address = 50, TypeId = typeId },
            new LockedAddress { Guid = Guid.NewGuid(), CircuitId = Circuit, CircuitDeviceId = addressed.CircuitDeviceId, Address = 3 },
            new LockedAddress { Guid = Guid.NewGuid(), CircuitId = other, Address = 3 });
        db.SaveChanges();

        CircuitTools2.LockAddresses(db, Circuit, null);
        var locked = db.LockedAddresses.Where(a => a.CircuitId == Circuit && a.CircuitDeviceId != null).OrderBy(a => a.Address).ToList();
        Assert.Equal(new[] { ((Guid?)addressed.CircuitDeviceId, 7, (Guid?)typeId), (untyped.CircuitDeviceId, 8, Guid.Empty) }, locked.Select(l => (l.CircuitDeviceId, l.Address, l.TypeId)));

        CircuitTools2.UnlockAddresses(db, Circuit);
        Assert.Equal(50, Assert.Single(db.LockedAddresses.Where(a => a.CircuitId == Circuit)).Address);
        Assert.Single(db.LockedAddresses.Where(a => a.CircuitId == other));
    }

    /// <summary>
    /// atresequence_circuit behind the check: after a device is relocated, the circuit is numbered
    /// again from 1 in path order, the main line's sequence following it and a branch counting
    /// from 1 on its own.
    /// </summary>
    [Fact]
    public void Resequence_numbers_the_circuit_again_in_path_order()
    {
        using var connection = Open(out var db);
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Circuit, DrawingId = Drawing, EntityHandle = "1F", IsOrigin = true, MasterSequence = -1 });
        Guid loop = Guid.NewGuid();
        db.CircuitLimits.Add(new CircuitLimit { LimitId = Guid.NewGuid(), CircuitId = Circuit, TypeId = loop });
        foreach (var handle in new[] { "2A", "2B", "2C", "2D" })
        {
            db.EntitiesTables.Add(new EntitiesTable { DrawingId = Drawing, EntityHandle = handle, DeviceId = Guid.NewGuid() });
            db.DeviceTypes.Add(new DeviceType { DeviceTypeId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = handle, TypeId = loop });
        }
        db.SaveChanges();
        var main = CircuitTools2.AppendDevices(db, Circuit, Drawing, new List<string> { "2A", "2B", "2C" }, null);
        CircuitTools2.AppendDevices(db, Circuit, Drawing, new List<string> { "2D" }, main[0].CircuitDeviceId);
        CircuitTools2.MoveAfter(db, Circuit, main[2], main[0]);

        Assert.Equal(4, CircuitTools2.Resequence(db, Circuit));

        var rows = db.CircuitDevices.Where(r => !r.IsOrigin).OrderBy(r => r.MasterSequence).ToList();
        Assert.Equal(new[] { ("2A", 1, 1), ("2C", 2, 2), ("2B", 3, 3), ("2D", 4, 1) }, rows.Select(r => (r.EntityHandle, r.MasterSequence, r.Sequence)));
    }

    private static SqliteConnection Open(out PlacementModel db) => WorkingModelParts.Open(options => new PlacementModel(options), out db);

    /// <summary>The working database with drawing entities, circuit devices, locked addresses and what the connect job's device types are resolved from, and the validation rows of an inserted device, the tables standing alone.</summary>
    private sealed class PlacementModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(CircuitDevice), typeof(LockedAddress), typeof(DeviceType), typeof(CircuitLimit), typeof(LimitType), typeof(DeviceTable), typeof(EntityValidationTable));
    }
}
