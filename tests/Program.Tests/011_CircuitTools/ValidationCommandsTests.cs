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

    private static EntitiesTable Row(string handle, decimal x, decimal y, bool erased = false) =>
        new() { DrawingId = Drawing, EntityHandle = handle, DeviceId = Guid.NewGuid(), LocX = x, LocY = y, MinX = x - 1, MinY = y - 1, MaxX = x + 1, MaxY = y + 1, IsErased = erased, IsMissing = erased };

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

    private static SqliteConnection Open(out EntitiesModel db)
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        db = new EntitiesModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        return connection;
    }

    /// <summary>The working database with drawing entities alone.</summary>
    private sealed class EntitiesModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            WorkingModelParts.KeepOnly(modelBuilder, typeof(EntitiesTable));
            modelBuilder.Entity<EntitiesTable>(e =>
            {
                e.HasKey(t => new { t.DrawingId, t.EntityHandle });
                e.Ignore(t => t.CircuitDevices);
                e.Ignore(t => t.PanelName);
            });
        }
    }
}
