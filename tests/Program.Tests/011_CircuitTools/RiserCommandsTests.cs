/*
 * Checks the riser path from circuit-device rows to drawn boxes. Rows seeded in an in-memory
 * SQLite working database are read into boxes and links by ReadRiser, placed by LayOutRiser, and
 * drawn into a new drawing database by DrawRiser. The test then reads back every polyline that
 * carries riser device data and compares the vertical extents of those polylines.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Helpers;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class RiserCommandsTests
{
    /// <summary>
    /// atriser behind the check and the options window: a panel with two circuits is drawn with
    /// every device box below the panel's, each circuit's devices in sequence, each box marked
    /// with its circuit device.
    /// </summary>
    [Fact]
    public void Riser_draws_every_device_below_its_panel()
    {
        Guid drawingId = Guid.NewGuid(), panel = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
        // An in-memory SQLite database lives only while its connection is open, so the connection
        // is opened before the context and outlives it.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new CircuitsModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        // Row builds one circuit-device row in the test drawing; origin marks the row that starts
        // a circuit, here the shared handle "P1" at sequence 0.
        CircuitDevice Row(Guid circuit, string handle, int sequence, bool origin = false) =>
            new() { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = drawingId, EntityHandle = handle, DeviceId = Guid.NewGuid(), Sequence = sequence, IsOrigin = origin };
        // Both requested circuits start at "P1", and the "X9" row belongs to a circuit not passed
        // to ReadRiser, so it must not become a box.
        db.CircuitDevices.AddRange(Row(first, "P1", 0, true), Row(first, "D1", 1), Row(first, "D2", 2),
            Row(second, "P1", 0, true), Row(second, "D3", 1), Row(Guid.NewGuid(), "X9", 0, true));
        db.EntitiesTables.Add(new EntitiesTable { DrawingId = drawingId, EntityHandle = "P1", DeviceId = panel, Label = "FACP" });
        db.SaveChanges();

        // Four boxes are expected because "P1" appears once although two circuits start at it;
        // links follow sequence, giving P1>D1 and D1>D2 for the first circuit and P1>D3 for the
        // second.
        var (boxes, links) = ProjectCacheLookups.ReadRiser(db, new List<Guid> { first, second });
        var handles = boxes.Select(b => b.Device.EntityHandle).ToList();
        Assert.Equal(new[] { "D1", "D2", "D3", "P1" }, handles.OrderBy(h => h));
        // Link ends are indexes into boxes, so handles[l.From] turns them back into handles;
        // sorting keeps the check independent of read order.
        Assert.Equal(new[] { "D1>D2", "P1>D1", "P1>D3" }, links.Select(l => handles[l.From] + ">" + handles[l.To]).OrderBy(l => l));
        // The panel's label comes from the EntitiesTable row matched by drawing id and handle
        // "P1".
        Assert.Equal("FACP", boxes[handles.IndexOf("P1")].Label);

        var nodes = ProjectCacheLookups.LayOutRiser(boxes, links, 2);
        var drawing = new Database(true, false);
        ProjectCacheLookups.DrawRiser(drawing, new Point3d(100, 100, 0), boxes, nodes, 2);

        using var tr = drawing.TransactionManager.StartTransaction();
        // Only polylines with riser device data count as frames; Top and Bottom are the largest
        // and smallest vertex Y of each frame.
        var frames = ((BlockTableRecord)tr.GetObject(drawing.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>()
            .Select(p => (Data: XRecordHelper.GetRiserDeviceData(p, drawing, tr), Top: Enumerable.Range(0, p.NumberOfVertices).Max(i => p.GetPoint2dAt(i).Y), Bottom: Enumerable.Range(0, p.NumberOfVertices).Min(i => p.GetPoint2dAt(i).Y)))
            .Where(f => f.Data != null).ToList();
        Assert.Equal(4, frames.Count);
        var panelFrame = frames.Single(f => f.Data.OriginalHandle == "P1");
        // Y grows upward in drawing space, so a box lies below the panel when its top is at or
        // under the panel's bottom edge.
        Assert.All(frames.Where(f => f.Data.OriginalHandle != "P1"), f => Assert.True(f.Top <= panelFrame.Bottom));
        // D2 follows D1 at sequence 2, so it must sit wholly below D1.
        Assert.True(frames.Single(f => f.Data.OriginalHandle == "D2").Top <= frames.Single(f => f.Data.OriginalHandle == "D1").Bottom);
    }

    /// <summary>The working database with drawing entities and circuit devices alone.</summary>
    internal sealed class CircuitsModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(CircuitDevice));
    }
}
