using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;
using zalrora.Runtime;

namespace Program.Tests.CircuitToolsTests;

public class HandDrawnPathAndRedrawTests
{
    private static readonly Guid Drawing = Guid.NewGuid();

    /// <summary>
    /// atpoly / atspline (and their quick forms) behind the check and the jig: a path drawn between
    /// two devices is kept as auto-draw keeps its wires, a segment row between the two devices and a
    /// path row of each circuit on which they are consecutive, carrying it to the later device.
    /// </summary>
    [Fact]
    public void A_hand_drawn_path_gets_its_segment_and_the_path_rows_of_its_circuits()
    {
        var drawing = new Database(true, false);
        var path = new Polyline();
        path.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        path.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
        path.AddVertexAt(2, new Point2d(10, 5), 0, 0, 0);
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            ((BlockTableRecord)tr.GetObject(drawing.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(path);
            tr.AddNewlyCreatedDBObject(path, true);
            tr.Commit();
        }
        using var connection = WorkingModelParts.Open(options => new PathModel(options), out var db);
        Guid circuit = Guid.NewGuid(), other = Guid.NewGuid();
        CircuitDevice Row(Guid c, string handle, int order) => new() { CircuitDeviceId = Guid.NewGuid(), CircuitId = c, DrawingId = Drawing, EntityHandle = handle, MasterSequence = order };
        CircuitDevice later = Row(circuit, "2B", 2);
        db.CircuitDevices.AddRange(Row(circuit, "2A", 1), later, Row(other, "2A", 1), Row(other, "2C", 2), Row(other, "2B", 3));
        db.SaveChanges();

        LayoutBuilder.SaveDrawnSegment(db, Drawing, path, "2A", "2B");

        var segment = db.SegmentTables.AsNoTracking().Single();
        Assert.Equal((path.Handle.ToString(), "2A", "2B", (Guid?)Drawing, (decimal?)15m, (decimal?)10m, (decimal?)5m), (segment.EntityHandle, segment.EntityHandle1, segment.EntityHandle2, segment.DrawingId2, segment.Length, segment.EndPointX, segment.EndPointY));
        var carried = db.PreviousSegmentsTables.AsNoTracking().Single();
        Assert.Equal((segment.SegmentId, (Guid?)circuit, (Guid?)later.CircuitDeviceId, (bool?)false), (carried.SegmentId, carried.CircuitId, carried.CircuitDeviceId, carried.IsVirtual));
    }

    /// <summary>
    /// atauto_draw_circuit_wirepath, the keyword that redraws the chosen circuit, behind the check:
    /// the chosen circuit is the current one, whose devices in the drawing the redraw narrows to;
    /// the drawing's own id names no circuit.
    /// </summary>
    [Fact]
    public void The_redraw_keyword_narrows_to_the_current_circuits_devices()
    {
        using var connection = WorkingModelParts.Open(options => new PathModel(options), out var db);
        Guid circuit = Guid.NewGuid(), device = Guid.NewGuid();
        db.CircuitDevices.AddRange(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = Drawing, EntityHandle = "2A", DeviceId = device },
            new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = "2B", DeviceId = Guid.NewGuid() });
        db.SaveChanges();
        Guid previous = StaticRuntimeVars.CurrentCircuitId;
        StaticRuntimeVars.CurrentCircuitId = circuit;
        try
        {
            Assert.Equal(new[] { device }, EntityIndex.GetCircuitModelIds(db, Drawing, StaticRuntimeVars.CurrentCircuitId));
            Assert.Null(EntityIndex.GetCircuitModelIds(db, Drawing, Drawing));
        }
        finally
        {
            StaticRuntimeVars.CurrentCircuitId = previous;
        }
    }

    /// <summary>The working database with segments, path rows and circuit devices, the tables standing alone.</summary>
    private sealed class PathModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(SegmentTable), typeof(PreviousSegmentsTable), typeof(CircuitDevice));
    }
}
