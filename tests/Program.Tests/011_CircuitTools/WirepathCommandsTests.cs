/*
 * Two tests share the drawing built by Drawing: three 2-by-2 devices on the x axis and one
 * straight wire from the first to the last, passing over the middle device. The reroute test feeds
 * the wire segment into AddSegmentGraph, applies the reroute settings, and runs the layout and the
 * redraw. It then checks the same polyline now runs in axis-parallel steps from outline to
 * outline. The auto-draw test adds circuit legs from sequence-ordered devices and narrows the
 * graph to one device's edges. Empty gives each test a fresh graph, its helper and empty node and
 * edge maps.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Graphing;
using jalnenex.workingdb;
using Xunit;
using zaldaNia.Layout.Graph;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class WirepathCommandsTests
{
    /// <summary>
    /// atreroute_polylines / atreroute_wirepaths behind the licence check: the picked wire between
    /// two devices is laid out again around the device between them and redrawn in place, in
    /// straight runs from one device outline to the other.
    /// </summary>
    [Fact]
    public void Reroute_redraws_the_wire_in_place_around_the_device_between_its_ends()
    {
        var (a, middle, b) = Drawing(out ObjectId middleId, out ObjectId wireId, out string wire);
        var (graph, helper, nodes, edges) = Empty();
        var segment = new SegmentTable { SegmentId = Guid.NewGuid(), EntityHandle = wire, EntityHandle1 = a, EntityHandle2 = b };

        // The map gives object ids for the wire and the middle device; the single segment makes
        // one edge between a and b.
        ProjectCacheLookups.AddSegmentGraph(new() { [wire] = wireId, [middle] = middleId }, new() { segment }, new(), nodes, edges, graph, helper, true);
        CircuitLayout.ApplyRerouteSettings(edges, helper);
        Assert.True(GraphLayoutHelper.DoLayout(ref graph, ref helper, nodes, default, null, edges));
        Assert.True(LayoutBuilder.DrawCircuitRoutes(graph, nodes, edges, false, true, false, true));

        // The nodes are the two wire ends and the middle device.
        Assert.Equal(3, nodes.Count);
        // The one edge keeps the wire's object id, which is why the redrawn polyline is read back
        // through wireId.
        Assert.Equal(wireId, Assert.Single(edges).Key.ObjectId);
        using var read = wireId.Database.TransactionManager.StartTransaction();
        var line = (Polyline)read.GetObject(wireId, OpenMode.ForRead);
        var points = Enumerable.Range(0, line.NumberOfVertices).Select(line.GetPoint2dAt).ToList();
        Assert.True(points.Count > 2);
        // Each outline spans one unit on either side of its insertion point, so a first point at
        // maximum axis distance 1 from (0,0) lies on the first outline; the next check does the
        // same for (20,0).
        Assert.Equal(1, Math.Max(Math.Abs(points[0].X), Math.Abs(points[0].Y)), 6);
        Assert.Equal(1, Math.Max(Math.Abs(points[^1].X - 20), Math.Abs(points[^1].Y)), 6);
        for (int i = 1; i < points.Count; i++)
        {
            Point2d p = points[i - 1], q = points[i];
            // Every run must be horizontal or vertical within 1e-6.
            Assert.True(Math.Abs(p.X - q.X) < 1e-6 || Math.Abs(p.Y - q.Y) < 1e-6);
            // No run passes over the middle device's outline (9..11, -1..1).
            Assert.False(Math.Max(p.X, q.X) > 9 && Math.Min(p.X, q.X) < 11 && Math.Max(p.Y, q.Y) > -1 && Math.Min(p.Y, q.Y) < 1);
        }
    }

    /// <summary>
    /// atauto_draw_active_wirepath / atauto_draw_circuit_wirepath: only the legs of the circuit
    /// that no wire joins yet become new edges, and narrowing to one circuit's devices drops the
    /// wires of the others.
    /// </summary>
    [Fact]
    public void Auto_draw_adds_the_unwired_legs_of_the_circuit_and_keeps_only_its_wires()
    {
        var (a, middle, b) = Drawing(out _, out ObjectId wireId, out string wire);
        var (graph, helper, nodes, edges) = Empty();
        Guid circuit = Guid.NewGuid(), other = Guid.NewGuid();
        // devices gives each handle a device id, which the later narrowing filters by.
        var devices = new Dictionary<string, Guid> { [a] = Guid.NewGuid(), [middle] = Guid.NewGuid(), [b] = Guid.NewGuid() };
        var segment = new SegmentTable { SegmentId = Guid.NewGuid(), EntityHandle = wire, EntityHandle1 = a, EntityHandle2 = b };
        ProjectCacheLookups.AddSegmentGraph(devices.Keys.ToDictionary(h => h, _ => ObjectId.Null), new() { segment }, devices, nodes, edges, graph, helper, false);
        // Device builds a row whose MasterSequence sets its order within the circuit; the rows
        // below are listed out of order on purpose.
        CircuitDevice Device(Guid c, string h, int order) => new() { CircuitDeviceId = Guid.NewGuid(), CircuitId = c, EntityHandle = h, MasterSequence = order };

        // The circuit orders a(1), middle(2), b(3), giving the legs a-middle and middle-b. The
        // other circuit's only leg, a-b, is already joined by the wire, so it adds nothing.
        ProjectCacheLookups.AddCircuitLegs(new() { Device(circuit, middle, 2), Device(circuit, a, 1), Device(circuit, b, 3), Device(other, a, 1), Device(other, b, 2) }, Guid.Empty, nodes, edges, graph, helper, null);

        // IsNew marks edges added by AddCircuitLegs, and each new edge must carry exactly one
        // assigned circuit.
        var added = edges.Keys.Where(k => k.IsNew).Select(k => (k.EntityHandle1, k.EntityHandle2, k.AssignedCircuitIds.Single())).ToList();
        Assert.Equal(new[] { (a, middle, circuit), (middle, b, circuit) }, added);
        // Narrowing to the middle device keeps the two new legs that touch it and drops the a-b
        // wire from both the edge map and the graph.
        Assert.True(CircuitLayout.EnsureSettings(graph, helper, nodes, edges, new HashSet<Guid> { devices[middle] }));
        Assert.Equal(2, edges.Count);
        Assert.All(edges.Keys, k => Assert.Contains(middle, new[] { k.EntityHandle1, k.EntityHandle2 }));
        Assert.Equal(2, graph.Edges.Count);
    }

    private static (LayoutGraph, GraphDataProviderHelper, Dictionary<NodeKey, Node>, Dictionary<EdgeKey, Edge>) Empty()
    {
        // The helper receives the graph by ref, so both stay bound to the same graph instance.
        var graph = new LayoutGraph();
        return (graph, new GraphDataProviderHelper(ref graph), new Dictionary<NodeKey, Node>(), new Dictionary<EdgeKey, Edge>());
    }

    /// <summary>Three 2 by 2 devices at x = 0, 10 and 20 and a straight wire from the first to the last.</summary>
    private static (string, string, string) Drawing(out ObjectId middleId, out ObjectId wireId, out string wire)
    {
        var db = new Database(true, false);
        var handles = new List<string>();
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var block = new BlockTableRecord { Name = "DEV" };
            var blockId = blocks.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
            var outline = new Line(new Point3d(-1, -1, 0), new Point3d(1, 1, 0));
            block.AppendEntity(outline);
            tr.AddNewlyCreatedDBObject(outline, true);
            var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (double x in new[] { 0.0, 10, 20 })
            {
                var reference = new BlockReference(new Point3d(x, 0, 0), blockId);
                ids.Add(space.AppendEntity(reference));
                tr.AddNewlyCreatedDBObject(reference, true);
                // The handle is read after AppendEntity, which is when the reference gets its
                // handle in this database.
                handles.Add(reference.Handle.ToString());
            }
            var path = new Polyline();
            path.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            path.AddVertexAt(1, new Point2d(20, 0), 0, 0, 0);
            wireId = space.AppendEntity(path);
            tr.AddNewlyCreatedDBObject(path, true);
            wire = path.Handle.ToString();
            tr.Commit();
        }
        // The drawing is adopted as a document so the layout and redraw calls can reach it.
        CoreApplication.DocumentManager.Adopt(db, "wires.dwg");
        // ids[1] is the device at x 10, the one the wire passes over.
        middleId = ids[1];
        return (handles[0], handles[1], handles[2]);
    }
}
