using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class ValidationRowsTests
{
    private static readonly Guid Drawing = Guid.NewGuid();

    /// <summary>
    /// atvalidate (and the first steps of atdelete_orphans) behind the check: a device block the
    /// working database doesn't hold gets an "Entity" validation row with its device and place, a
    /// copied path a "Route" row with its ends and the path it was copied from; blocks without
    /// device data, stored blocks and stored paths get none. The rows replace the drawing's old
    /// ones in the working database, where its drawing validation reads them (that validation's
    /// stored procedures run on SQL Server only).
    /// </summary>
    [Fact]
    public void Validation_persists_the_rows_of_new_blocks_and_copied_paths()
    {
        var drawing = new Database(true, false);
        Guid device = Guid.NewGuid(), source = Guid.NewGuid();
        ObjectId stored, fresh;
        Polyline copy = Path(0), drawn = Path(30);
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            stored = PathCommandsTests.PlaceBox(drawing, tr, "K", Point3d.Origin);
            fresh = PathCommandsTests.PlaceBox(drawing, tr, "N", new Point3d(40, 0, 0));
            PathCommandsTests.PlaceBox(drawing, tr, "X", new Point3d(80, 0, 0));
            PatternCache.WriteDeviceData(tr.GetObject(fresh, OpenMode.ForWrite), tr, device);
            var space = (BlockTableRecord)tr.GetObject(drawing.CurrentSpaceId, OpenMode.ForWrite);
            foreach (Polyline path in new[] { copy, drawn })
            {
                space.AppendEntity(path);
                tr.AddNewlyCreatedDBObject(path, true);
                var record = new XRecordSegmentInfo { EntityHandle1 = stored.Handle.ToString(), EntityHandle2 = fresh.Handle.ToString(), OriginalHandle = path == copy ? "ABC" : path.Handle.ToString(), OriginalDrawingId = source };
                XRecordHelper.AddXRecordSetting(path, drawing, tr, record, amtsdata.GlobalConstants.XREC_SEGMENTS);
            }
            tr.Commit();
        }
        using var connection = WorkingModelParts.Open(options => new ValidationCommandsTests.EntitiesModel(options), out var db);
        db.EntitiesTables.Add(new EntitiesTable { DrawingId = Drawing, EntityHandle = stored.Handle.ToString(), DeviceId = Guid.NewGuid(), MaxX = 10, MaxY = 10 });
        db.SegmentTables.Add(new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = drawn.Handle.ToString() });
        db.EntityValidationTables.AddRange(new EntityValidationTable { DrawingId = Drawing, EntityHandle = "OLD", EntityType = "Entity" },
            new EntityValidationTable { DrawingId = Drawing, EntityHandle = fresh.Handle.ToString(), EntityType = "Entity" });
        db.SaveChanges();

        LayoutCache.ValidateEntities(db, LayoutCache.LoadValidationTables(db, drawing, Drawing));

        var rows = db.EntityValidationTables.AsNoTracking().OrderBy(v => v.EntityType).ToList();
        Assert.Equal(new[] { (fresh.Handle.ToString(), "Entity", (Guid?)device, (decimal?)40m, (decimal?)50m), (copy.Handle.ToString(), "Route", null, null, null) },
            rows.Select(v => (v.EntityHandle, v.EntityType, v.DeviceId, v.LocX, v.MaxX)));
        Assert.Equal((stored.Handle.ToString(), fresh.Handle.ToString(), "ABC", (Guid?)source, (decimal?)15m), (rows[1].EntityHandle1, rows[1].EntityHandle2, rows[1].OriginalEntityHandle, rows[1].OriginalDrawingId, rows[1].Length));
    }

    /// <summary>
    /// The validation tells a copied device block from a new one by its entity record: a block
    /// whose record names another handle or drawing gets an "Entity" row carrying that original, so
    /// that the drawing validation copies its label, device types and connections; a block whose
    /// record names itself, or that has a record without an original (coverage only), is new.
    /// </summary>
    [Fact]
    public void Validation_rows_of_copied_blocks_carry_their_original()
    {
        var drawing = new Database(true, false);
        Guid source = Guid.NewGuid();
        var blocks = new List<ObjectId>();
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            foreach (int x in new[] { 0, 20, 40, 60 })
            {
                ObjectId id = PathCommandsTests.PlaceBox(drawing, tr, "B" + x, new Point3d(x, 0, 0));
                DBObject block = tr.GetObject(id, OpenMode.ForWrite);
                PatternCache.WriteDeviceData(block, tr, Guid.NewGuid());
                var info = x switch
                {
                    0 => new XRecordEntityInfo { OriginalHandle = "2A", OriginalDrawingId = source },
                    20 => new XRecordEntityInfo { OriginalHandle = "2A", OriginalDrawingId = Drawing },
                    40 => new XRecordEntityInfo { OriginalHandle = id.Handle.ToString(), OriginalDrawingId = Drawing },
                    _ => new XRecordEntityInfo { ShowCoverage = true },
                };
                XRecordHelper.AddXRecordSetting(block, drawing, tr, info, FireCAD_SettingsConfiguration.ShowCoverageXRecordName);
                blocks.Add(id);
            }
            tr.Commit();
        }
        using var connection = WorkingModelParts.Open(options => new ValidationCommandsTests.EntitiesModel(options), out var db);

        var rows = LayoutCache.LoadValidationTables(db, drawing, Drawing);

        Assert.Equal(new[] { ("2A", (Guid?)source), ("2A", Drawing), (null, null), (null, null) },
            blocks.Select(id => rows.Single(r => r.EntityHandle == id.Handle.ToString())).Select(r => (r.OriginalEntityHandle, r.OriginalDrawingId)));
    }

    private static Polyline Path(double y)
    {
        var path = new Polyline();
        path.AddVertexAt(0, new Point2d(0, y), 0, 0, 0);
        path.AddVertexAt(1, new Point2d(10, y), 0, 0, 0);
        path.AddVertexAt(2, new Point2d(10, y + 5), 0, 0, 0);
        return path;
    }
}
