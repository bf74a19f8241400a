/*
 * Checks that TrimAtBlock cuts a wire polyline back at the outline of the block reference its end
 * lies inside, one end per call, while keeping the middle vertex and the layer. The DEV block
 * holds one diagonal line from (-1,-1) to (1,1), so each placed device covers two units square
 * around its insertion point.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class SegmentConnectionTests
{
    /// <summary>
    /// The segment connection of Commands.EntityPropertiesAndPanelLayout (ConnectSegmentsWithPolylines): the path drawn between two device centres is cut back
    /// at each device's outline, whichever end lies inside it.
    /// </summary>
    [Fact]
    public void Path_between_two_devices_is_trimmed_at_both_outlines()
    {
        var db = new Database(true, false);
        using var tr = db.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var block = new BlockTableRecord { Name = "DEV" };
        var blockId = blocks.Add(block);
        tr.AddNewlyCreatedDBObject(block, true);
        var outline = new Line(new Point3d(-1, -1, 0), new Point3d(1, 1, 0));
        block.AppendEntity(outline);
        tr.AddNewlyCreatedDBObject(outline, true);
        var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        ObjectId Place(double x)
        {
            var reference = new BlockReference(new Point3d(x, 0, 0), blockId);
            var id = space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
            return id;
        }
        // The devices sit at x 0 and x 10, so their outlines cover x -1..1 and x 9..11, both over
        // y -1..1.
        ObjectId start = Place(0), end = Place(10);
        var path = new Polyline();
        path.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        path.AddVertexAt(1, new Point2d(5, 3), 0, 0, 0);
        path.AddVertexAt(2, new Point2d(10, 0), 0, 0, 0);
        path.Layer = "WIRE";

        // The first vertex (0,0) lies inside the start outline; the leg toward (5,3) has slope 0.6
        // and leaves x = 1 at y 0.6, which becomes the new first point. The second call mirrors
        // this: the leg from (5,3) to (10,0) crosses x = 9 at y 0.6.
        GeometryHelpers2.TrimAtBlock(tr, start, ref path, false);
        GeometryHelpers2.TrimAtBlock(tr, end, ref path, false);

        // The end vertices are moved rather than added to, so the count stays at three.
        Assert.Equal(3, path.NumberOfVertices);
        Assert.Equal((1, 0.6), Rounded(path.GetPoint2dAt(0)));
        Assert.Equal((5, 3), Rounded(path.GetPoint2dAt(1)));
        Assert.Equal((9, 0.6), Rounded(path.GetPoint2dAt(2)));
        Assert.Equal("WIRE", path.Layer);
    }

    /// <summary>
    /// Rounding to nine places keeps floating-point error in the intersections from breaking tuple
    /// equality.
    /// </summary>
    private static (double, double) Rounded(Point2d p) => (Math.Round(p.X, 9), Math.Round(p.Y, 9));
}
