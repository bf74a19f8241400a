using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Helpers;
using jalnenex.workingdb;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class RiserSelectionTests
{
    /// <summary>
    /// atriser_selection behind the check and the options window: the circuits of the picked
    /// device become the riser's circuits, and their riser is drawn at the picked point; the other
    /// circuit of the panel stays out.
    /// </summary>
    [Fact]
    public void Riser_selection_draws_the_riser_of_the_picked_devices_circuits()
    {
        var drawing = new Database(true, false);
        ObjectId panel, picked, other;
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            panel = PathCommandsTests.PlaceBox(drawing, tr, "P", Point3d.Origin);
            picked = PathCommandsTests.PlaceBox(drawing, tr, "D1", new Point3d(0, -20, 0));
            other = PathCommandsTests.PlaceBox(drawing, tr, "D2", new Point3d(20, -20, 0));
            tr.Commit();
        }
        Guid drawingId = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
        using var connection = WorkingModelParts.Open(options => new RiserCommandsTests.CircuitsModel(options), out var db);
        CircuitDevice Row(Guid circuit, ObjectId id, int sequence) =>
            new() { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = drawingId, EntityHandle = id.Handle.ToString(), DeviceId = Guid.NewGuid(), Sequence = sequence, IsOrigin = sequence == 0 };
        db.CircuitDevices.AddRange(Row(first, panel, 0), Row(first, picked, 1), Row(second, panel, 0), Row(second, other, 1));
        db.SaveChanges();
        var document = CoreApplication.DocumentManager.Adopt(drawing, "riser.dwg");
        Editor.Answers.Clear();
        Editor.Answers.Enqueue("100,100");
        var selected = new List<Guid>();

        ProjectCacheLookups.CreateRiser(db, document, drawingId, new Dictionary<string, ObjectId> { [picked.ToString()] = picked }, selected);

        Assert.Equal(new[] { first }, selected);
        using var read = drawing.TransactionManager.StartTransaction();
        var drawn = ((BlockTableRecord)read.GetObject(drawing.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => read.GetObject(id, OpenMode.ForRead)).OfType<Polyline>()
            .Select(p => XRecordHelper.GetRiserDeviceData(p, drawing, read)?.OriginalHandle).Where(h => h != null);
        Assert.Equal(new[] { panel.Handle.ToString(), picked.Handle.ToString() }.Order(), drawn.Order());
    }

    /// <summary>
    /// atset_riser_column, then atriser: a device whose block has a riser column stands in that
    /// column (a column as wide as the widest box and two text heights), its links drawn straight.
    /// </summary>
    [Fact]
    public void The_riser_places_a_device_in_its_set_column()
    {
        CircuitDevice Device(string handle) => new() { CircuitDeviceId = Guid.NewGuid(), EntityHandle = handle };
        var boxes = new List<ProjectCacheLookups.RiserBox> { new("P", Device("P1"), null), new("D", Device("D1"), null, 3m) };

        var nodes = ProjectCacheLookups.LayOutRiser(boxes, new List<(int From, int To)> { (0, 1) }, 2);

        Assert.Equal(3 * (8 + 4), nodes[1].Layout.X);
        Assert.Empty(nodes[1].InEdges.Single().Bends);
    }
}
