/*
 * Exercises the path-drawing commands against in-memory drawings adopted as documents, feeding
 * every editor prompt from a queue of typed answers instead of a user. One test builds a path
 * between two placed blocks and checks which block each end reaches. Another drags the fillet jig
 * through a right-angle corner and checks the arc it leaves. The last splits a closed square into
 * lines. The answer queue and project settings are shared, so each test clears the queue before
 * use, and the fillet test restores the radius it changes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using zalrora.Settings;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class PathCommandsTests
{
    /// <summary>A 10 x 10 block (a square of lines) placed with its corner at the given point.</summary>
    internal static ObjectId PlaceBox(Database db, Transaction tr, string name, Point3d corner)
    {
        // The block table is opened for write because a definition is added to it, and model space
        // is opened for write because the reference is appended there.
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var block = new BlockTableRecord { Name = name };
        ObjectId blockId = blocks.Add(block);
        tr.AddNewlyCreatedDBObject(block, true);
        block.AppendEntity(new Line(Point3d.Origin, new Point3d(10, 0, 0)));
        block.AppendEntity(new Line(new Point3d(10, 0, 0), new Point3d(10, 10, 0)));
        // The reference is inserted at the corner, so its geometry runs up to ten units right of
        // and above that point. The id returned is the reference's, not the definition's, which is
        // what the intersection search reports.
        var reference = new BlockReference(corner, blockId);
        ObjectId id = space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        return id;
    }

    /// <summary>
    /// Blocks cornered at (0,0) and (100,50) have centres (5,5) and (105,55), which are the path
    /// ends passed below.
    /// </summary>
    [Fact]
    public void Quick_path_runs_from_source_through_the_picks_to_target_and_finds_both_blocks()
    {
        // atquick_poly behind the licence check: the jigged path between two block centres, then
        // the two blocks it joins.
        var db = new Database(true, false);
        ObjectId source, target;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            source = PlaceBox(db, tr, "SRC", new Point3d(0, 0, 0));
            target = PlaceBox(db, tr, "DST", new Point3d(100, 50, 0));
            tr.Commit();
        }
        var doc = CoreApplication.DocumentManager.Adopt(db, "paths.dwg");
        // The answers are one pick at (105,5) and an empty string that ends picking. That leaves
        // three vertices: source centre, pick and target centre.
        Editor.Answers.Clear();
        Editor.Answers.Enqueue("105,5");
        Editor.Answers.Enqueue("");

        // The inner call takes the queued answers from the editor, and the outer one is expected
        // to place them between the two centres.
        Polyline path = FilletPathJig.JigLines(new Point3d(5, 5, 0), new Point3d(105, 55, 0), FilletPathJig.JigLines(doc.Editor));

        Assert.Equal(3, path.NumberOfVertices);
        Assert.Equal(new Point2d(105, 5), path.GetPoint2dAt(1));
        using var read = db.TransactionManager.StartTransaction();
        // The path starts inside the source box and ends inside the target box, so each search
        // returns only the block it was given.
        Assert.Equal(new[] { source }, GeometryHelpers2.PolyIntersectBrowser(read, source, ref path, false));
        Assert.Equal(new[] { target }, GeometryHelpers2.PolyIntersectBrowser(read, target, ref path, false));
        // A segment from (30,30) to (60,30) stays clear of the source box, which spans (0,0) to
        // (10,10), so nothing is found.
        var away = new Polyline();
        away.AddVertexAt(0, new Point2d(30, 30), 0, 0, 0);
        away.AddVertexAt(1, new Point2d(60, 30), 0, 0, 0);
        Assert.Empty(GeometryHelpers2.PolyIntersectBrowser(read, source, ref away, false));
    }

    /// <summary>
    /// With radius 2 and a right-angle corner at (10,0), the fillet is cut back 2 along each leg (2
    /// × tan 45°). The first leg therefore ends at (8,0) and the second starts at (10,2).
    /// </summary>
    [Fact]
    public void A_filleted_corner_becomes_an_arc_tangent_to_both_sides()
    {
        // atpoly's jig loop: pick, fillet the corner, pick, Enter.
        CoreApplication.DocumentManager.Adopt(new Database(true, false), "fillet.dwg");
        // Settings are shared with other tests, so the old radius is kept and put back in finally.
        ProjectSettings settings = SettingsHelper.CurrentProjectSettings;
        double radius = settings.FilletRadius;
        settings.FilletRadius = 2;
        try
        {
            var jig = new FilletPathJig(Matrix3d.Identity, Point3d.Origin);
            Editor.Answers.Clear();
            Editor.Answers.Enqueue("10,0");
            Editor.Answers.Enqueue("10,10");
            // The first drag takes 10,0 as the corner.
            Assert.Equal(PromptStatus.OK, CoreApplication.DocumentManager.MdiActiveDocument.Editor.Drag(jig).Status);
            // The calls run in the order drag, AddOfAktuellesPunkt, PunktKonvertieren, drag,
            // AddOfAktuellesPunkt. With 10,10 as the second drag's answer, the trail ends with
            // four vertices.
            jig.AddOfAktuellesPunkt();
            jig.PunktKonvertieren();
            CoreApplication.DocumentManager.MdiActiveDocument.Editor.Drag(jig);
            jig.AddOfAktuellesPunkt();

            Polyline path = jig.Polytrail;

            // The four vertices are the origin, (8,0), (10,2) and (10,10), and the arc is the
            // segment from vertex 1 to vertex 2.
            Assert.Equal(4, path.NumberOfVertices);
            Assert.True(path.GetPoint2dAt(1).IsEqualTo(new Point2d(8, 0)));
            Assert.True(path.GetPoint2dAt(2).IsEqualTo(new Point2d(10, 2)));
            // A quarter turn to the left: bulge tan(90°/4).
            Assert.Equal(System.Math.Tan(System.Math.PI / 8), path.GetBulgeAt(1), 9);
            // The leg from the origin stays straight, so its bulge is zero, while the arc's bulge
            // is about 0.4142.
            Assert.Equal(0d, path.GetBulgeAt(0));
        }
        finally
        {
            settings.FilletRadius = radius;
        }
    }

    [Fact]
    public void Splitting_a_closed_polyline_gives_its_closing_side_too()
    {
        // atpline_to_lines on a closed square: four lines, the last from the fourth corner back to the first.
        var db = new Database(true, false);
        ObjectId square;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // A closed polyline with four vertices has four sides, the fourth joining (0,10) back
            // to (0,0) without a repeated vertex.
            var polyline = new Polyline { Closed = true };
            polyline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
            polyline.AddVertexAt(2, new Point2d(10, 10), 0, 0, 0);
            polyline.AddVertexAt(3, new Point2d(0, 10), 0, 0, 0);
            square = space.AppendEntity(polyline);
            tr.AddNewlyCreatedDBObject(polyline, true);
            tr.Commit();
        }
        CoreApplication.DocumentManager.Adopt(db, "square.dwg");
        Editor.Answers.Clear();
        // The command's selection prompt receives the square's handle as its typed answer.
        Editor.Answers.Enqueue(square.Handle.ToString());

        new CircuitTools.Initialization.Commands().atpline_to_lines();

        using var read = db.TransactionManager.StartTransaction();
        // Every entity in the current space is read, and OfType<Line> drops the source polyline
        // and anything else that is not a line.
        var lines = ((BlockTableRecord)read.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => read.GetObject(id, OpenMode.ForRead)).OfType<Line>().ToList();
        Assert.Equal(4, lines.Count);
        // Only the closing side runs from (0,10) to the origin, so finding it shows that the
        // closed flag was followed.
        Assert.Contains(lines, line => line.StartPoint.IsEqualTo(new Point3d(0, 10, 0)) && line.EndPoint.IsEqualTo(Point3d.Origin));
    }
}
