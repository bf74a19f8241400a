using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class ValidationCommandsTests
{
    private static readonly Guid Drawing = Guid.NewGuid();

    /// <summary>
    /// atvalidate behind its check and progress dialog ("Build maps", then "Update labels"): a
    /// device whose block is erased is marked erased and missing, a moved block's row takes the new
    /// position, a row marked erased whose block is live is cleared, and an unchanged row is left
    /// out of the modified rows.
    /// </summary>
    [Fact]
    public void Validation_marks_erased_blocks_and_takes_moved_positions()
    {
        var drawing = new Database(true, false);
        string gone = Block(drawing, new Point3d(0, 0, 0)), moved = Block(drawing, new Point3d(50, 20, 0)),
            back = Block(drawing, new Point3d(10, 10, 0)), same = Block(drawing, new Point3d(30, 30, 0));
        Erase(drawing, gone);
        using var connection = Open(out var db);
        db.EntitiesTables.AddRange(Row(gone, 0, 0), Row(moved, 5, 5), Row(back, 10, 10, erased: true), Row(same, 30, 30));
        db.SaveChanges();

        var rows = LayoutCache.LoadValidationTables(db, drawing, Drawing);
        Assert.Equal(new[] { back, gone, moved }.Order(), rows.Select(r => r.EntityHandle).Order());
        LayoutCache.ValidateEntities(db, rows);

        var saved = db.EntitiesTables.AsNoTracking().ToDictionary(e => e.EntityHandle);
        Assert.True(saved[gone].IsErased == true && saved[gone].IsMissing == true);
        Assert.False(saved[back].IsErased == true || saved[back].IsMissing == true);
        Assert.Equal((50m, 20m, 49m, 19m), (saved[moved].LocX, saved[moved].LocY, saved[moved].MinX, saved[moved].MinY));
        Assert.Empty(LayoutCache.LoadValidationTables(db, drawing, Drawing));
    }


    /// <summary>
    /// atdelete_orphans: the devices whose blocks were erased are found by the validation, offered
    /// for purge grouped by part number, and deleted with their circuit membership, except the
    /// group the user keeps; the live device stays.
    /// </summary>
    [Fact]
    public void Orphans_found_by_the_validation_are_purged_except_the_kept_group()
    {
        var drawing = new Database(true, false);
        string horn = Block(drawing, new Point3d(0, 0, 0)), smoke = Block(drawing, new Point3d(5, 0, 0)), live = Block(drawing, new Point3d(9, 0, 0));
        Erase(drawing, horn);
        Erase(drawing, smoke);
        using var connection = Open(out var db);
        Guid hornDevice = Guid.NewGuid(), smokeDevice = Guid.NewGuid();
        db.DeviceTables.AddRange(new DeviceTable { DeviceId = hornDevice, PartNo = "HORN" }, new DeviceTable { DeviceId = smokeDevice, PartNo = "SMOKE" });
        db.EntitiesTables.AddRange(Row(horn, 0, 0, device: hornDevice), Row(smoke, 5, 0, device: smokeDevice), Row(live, 9, 0, device: smokeDevice));
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = smoke });
        db.SaveChanges();

        LayoutCache.ValidateEntities(db, LayoutCache.LoadValidationTables(db, drawing, Drawing));
        var groups = CircuitTools.Data.PurgePreviewHelper.BuildPreview(db, Drawing);
        Assert.Equal(new[] { "HORN", "SMOKE" }, groups.Select(g => g.PartNo).Order());
        var kept = groups.Single(g => g.PartNo == "HORN").Entities;
        Assert.Equal(1, LayoutCache.PurgeEntities(db, kept));

        Assert.Equal(new[] { horn, live }.Order(), db.EntitiesTables.AsNoTracking().Select(e => e.EntityHandle).ToList().Order());
        Assert.Empty(db.CircuitDevices.AsNoTracking());
    }

    private static EntitiesTable Row(string handle, decimal x, decimal y, bool erased = false, Guid? device = null) =>
        new() { DrawingId = Drawing, EntityHandle = handle, DeviceId = device ?? Guid.NewGuid(), LocX = x, LocY = y, MinX = x - 1, MinY = y - 1, MaxX = x + 1, MaxY = y + 1, IsErased = erased, IsMissing = erased };

    /// <summary>A device block (a 2 by 2 square about its base point) inserted at the point; its handle.</summary>
    private static string Block(Database drawing, Point3d at)
    {
        using var tr = drawing.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tr.GetObject(drawing.BlockTableId, OpenMode.ForWrite);
        var definition = new BlockTableRecord { Name = "DEV" + blocks.Cast<ObjectId>().Count() };
        var definitionId = blocks.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);
        var square = new Line(new Point3d(-1, -1, 0), new Point3d(1, 1, 0));
        definition.AppendEntity(square);
        tr.AddNewlyCreatedDBObject(square, true);
        var reference = new BlockReference(at, definitionId);
        ((BlockTableRecord)tr.GetObject(drawing.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        tr.Commit();
        return reference.Handle.ToString();
    }

    private static void Erase(Database drawing, string handle)
    {
        using var tr = drawing.TransactionManager.StartTransaction();
        tr.GetObject(drawing.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0), OpenMode.ForWrite).Erase();
        tr.Commit();
    }

    private static SqliteConnection Open(out EntitiesModel db) => WorkingModelParts.Open(options => new EntitiesModel(options), out db);

    /// <summary>The working database with drawing entities, segments, validation rows, circuit devices and what the purge preview reads.</summary>
    internal sealed class EntitiesModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(SegmentTable), typeof(EntityValidationTable), typeof(CircuitDevice), typeof(Circuit), typeof(AssemblyConfiguration), typeof(DeviceTable), typeof(Drawing));
    }
}
