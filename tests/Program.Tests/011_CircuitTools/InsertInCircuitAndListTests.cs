using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Initialization;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class InsertInCircuitAndListTests
{
    private static readonly Guid Drawing = Guid.NewGuid();

    /// <summary>
    /// atinsert_in_circuit behind the check and its prompts: the device is inserted as atinsert
    /// inserts it, goes through the drawing validation (its "Entity" validation row), and joins the
    /// current circuit after its last device, with the type the circuit allows.
    /// </summary>
    [Fact]
    public void Insert_in_circuit_places_the_device_and_appends_it_to_the_circuit()
    {
        var drawing = new Database(true, false);
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            PathCommandsTests.PlaceBox(drawing, tr, "SMOKE", Point3d.Origin);
            tr.Commit();
        }
        var device = new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = "SD-1", DefaultBlockDefinition_BlockId = new DefaultBlockDefinition { BlockName = "SMOKE" } };
        using var connection = WorkingModelParts.Open(options => new ConnectDeviceTypeTests.ConnectModel(options), out var db);
        Guid circuit = Guid.NewGuid(), loop = Guid.NewGuid();
        db.CircuitLimits.Add(new CircuitLimit { LimitId = Guid.NewGuid(), CircuitId = circuit, TypeId = loop });
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = Drawing, EntityHandle = "1F", IsOrigin = true, MasterSequence = -1 });
        db.SaveChanges();
        // The drawing validation's SQL-Server step gives a new block its device types from its
        // "Entity" validation row; stood for when that row is saved.
        db.SavingChanges += (_, _) =>
        {
            foreach (var added in db.ChangeTracker.Entries<EntityValidationTable>().Where(e => e.State == EntityState.Added && e.Entity.EntityType == "Entity").ToList())
                db.DeviceTypes.Add(new DeviceType { DeviceTypeId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = added.Entity.EntityHandle, TypeId = loop });
        };

        string handle = DeviceDataService.InsertDevice(db, drawing, device, new Point3d(10, 20, 0), Drawing, circuit);

        var row = Assert.Single(db.CircuitDevices.Where(c => c.CircuitId == circuit && !c.IsOrigin));
        Assert.Equal((handle, device.DeviceId, (Guid?)loop, 1), (row.EntityHandle, row.DeviceId, row.TypeId, row.MasterSequence));
    }

    /// <summary>
    /// atlist behind the check: the totals take the rows of the picked blocks themselves (drawing
    /// and handle), not every block of the same part nor another drawing's block of that handle.
    /// </summary>
    [Fact]
    public void List_takes_the_picked_blocks_rows_only()
    {
        var drawing = new Database(true, false);
        ObjectId picked, unpicked;
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            picked = PathCommandsTests.PlaceBox(drawing, tr, "A", Point3d.Origin);
            unpicked = PathCommandsTests.PlaceBox(drawing, tr, "B", new Point3d(20, 0, 0));
            tr.Commit();
        }
        Guid part = Guid.NewGuid();
        EntitiesTable Row(Guid drawingId, ObjectId id) => new() { DrawingId = drawingId, EntityHandle = id.Handle.ToString(), DeviceId = part };
        var rows = new[] { Row(Drawing, picked), Row(Drawing, unpicked), Row(Guid.NewGuid(), picked) };

        var listed = Commands.PickedEntities(rows, Drawing, new List<LayoutCache.BlockInfo> { new() { Id = part, ObjectId = picked } });

        Assert.Same(rows[0], Assert.Single(listed));
    }
}
