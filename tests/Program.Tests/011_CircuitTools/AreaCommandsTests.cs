/*
 * Builds small drawings in a fresh Database, adopts each one as a document, and runs
 * InputHelpers.PerformAreaOperation over it. The test then reads model space back and expects
 * exactly one closed polyline as the area outline. The first test checks that the outline is on
 * AREA_BOUNDARY, that it covers the drawn walls but not a line on PAGE_TITLE, and that PAGE_TITLE
 * stays switched on. The second test measures the outline's area to show that the gap tolerance
 * bridges a 20-unit door without moving the outline away from the walls.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Areas;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// Tests in this collection share the document manager, so they run one after another.
/// </summary>
[Collection("AutoCAD documents")]
public class AreaCommandsTests
{
    [Fact]
    public void Area_outline_covers_the_visible_construction_and_leaves_ignored_layers_on()
    {
        // ATAREA behind the licence check: outline the whole model space.
        var db = new Database(true, false);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            layers.Add(new LayerTableRecord { Name = "PAGE_TITLE" });
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            space.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
            space.AppendEntity(new Line(new Point3d(100, 0, 0), new Point3d(100, 50, 0)));
            // This line lies far outside the walls on PAGE_TITLE. The assertions below prove the
            // outline leaves it out and the layer is not turned off.
            space.AppendEntity(new Line(new Point3d(500, 500, 0), new Point3d(600, 600, 0)) { Layer = "PAGE_TITLE" });
            tr.Commit();
        }
        var document = CoreApplication.DocumentManager.Adopt(db, "areas.dwg");

        InputHelpers.PerformAreaOperation(document, new zalrora.Settings.AreaSettings(), null, false, null);

        using var read = db.TransactionManager.StartTransaction();
        var space2 = (BlockTableRecord)read.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Single requires exactly one polyline in model space. Only lines were drawn, so this is
        // the outline the operation added.
        var outline = space2.Cast<ObjectId>().Select(id => read.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().Single();
        Assert.True(outline.Closed);
        Assert.Equal("AREA_BOUNDARY", outline.Layer);
        var extents = outline.GeometricExtents;
        Assert.True(extents.MinPoint.X <= 0 && extents.MaxPoint.X >= 100 && extents.MaxPoint.Y >= 50);
        // The outline ends before x = 500, so the PAGE_TITLE line did not widen it.
        Assert.True(extents.MaxPoint.X < 500);
        var layerTable = (LayerTable)read.GetObject(db.LayerTableId, OpenMode.ForRead);
        Assert.False(((LayerTableRecord)read.GetObject(layerTable["PAGE_TITLE"], OpenMode.ForRead)).IsOff);
    }

    [Fact]
    public void Gap_tolerance_closes_a_door_and_the_outline_comes_back_to_the_walls()
    {
        // A 100 x 100 room, once closed and once with a 20-unit door in its bottom wall.
        double Area(double tolerance, bool door)
        {
            var db = new Database(true, false);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // With a door the bottom wall is split into 0–40 and 60–100, leaving a 20-unit
                // gap.
                space.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(door ? 40 : 100, 0, 0)));
                if (door)
                    space.AppendEntity(new Line(new Point3d(60, 0, 0), new Point3d(100, 0, 0)));
                space.AppendEntity(new Line(new Point3d(100, 0, 0), new Point3d(100, 100, 0)));
                space.AppendEntity(new Line(new Point3d(100, 100, 0), new Point3d(0, 100, 0)));
                space.AppendEntity(new Line(new Point3d(0, 100, 0), new Point3d(0, 0, 0)));
                tr.Commit();
            }
            var document = CoreApplication.DocumentManager.Adopt(db, "room.dwg");
            InputHelpers.PerformAreaOperation(document, new zalrora.Settings.AreaSettings { GapTolerance = tolerance }, null, false, null);
            using var read = db.TransactionManager.StartTransaction();
            var space2 = (BlockTableRecord)read.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            return space2.Cast<ObjectId>().Select(id => read.GetObject(id, OpenMode.ForRead)).OfType<Polyline>().Single().Area;
        }

        double closed = Area(0, false);
        // The room is 100 × 100 = 10,000, and the range allows for how the outline traces the
        // walls.
        Assert.InRange(closed, 9_900, 10_500);
        // Within the 1-unit cells' border of the walls, at any tolerance.
        Assert.InRange(Area(20, false), closed - 405, closed + 405);
        // A tolerance of 25 is wider than the 20-unit door, so the gap is closed and the area
        // returns to that of the closed room.
        Assert.InRange(Area(25, true), closed - 405, closed + 405);
    }
}
