using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Areas;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class AreaOutlineTraceTests
{
    /// <summary>
    /// ATAREA behind the licence check on an L-shaped room: the outline follows the L (not its
    /// bounding rectangle) and gets the hatch and the area label that the area settings ask for.
    /// </summary>
    [Fact]
    public void Outline_follows_the_construction_and_is_hatched_and_labelled_as_the_settings_say()
    {
        var db = new Database(true, false);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var room = new Polyline();
            var corners = new[] { (0, 0), (200, 0), (200, 100), (100, 100), (100, 200), (0, 200) };
            for (int i = 0; i < corners.Length; i++)
                room.AddVertexAt(i, new Point2d(corners[i].Item1, corners[i].Item2), 0, 0, 0);
            room.Closed = true;
            space.AppendEntity(room);
            tr.Commit();
        }
        var document = CoreApplication.DocumentManager.Adopt(db, "l-room.dwg");
        var settings = new zalrora.Settings.AreaSettings { Hatch = true, HatchTransparency = 60, Label = true, LabelArea = true, LabelTextHeight = 7 };

        InputHelpers.PerformAreaOperation(document, settings, null, false, null);

        using var read = db.TransactionManager.StartTransaction();
        var drawn = ((BlockTableRecord)read.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => (Entity)read.GetObject(id, OpenMode.ForRead)).Where(e => e.Layer == "AREA_BOUNDARY").ToList();
        var outline = drawn.OfType<Polyline>().Single();
        // The L's own area is 30,000 and its bounding rectangle's 40,000; the traced outline keeps
        // within a cell (2 units here) of the walls.
        Assert.InRange(outline.Area, 30000, 32000);
        var hatch = drawn.OfType<Hatch>().Single();
        Assert.Equal(1, hatch.NumberOfLoops);
        Assert.Equal(outline.Area, hatch.Area, 6);
        Assert.Equal(102, hatch.Transparency.Alpha);
        var label = drawn.OfType<MText>().Single();
        Assert.Equal(7, label.TextHeight);
        Assert.Contains(outline.Area.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), label.Text);
        Assert.StartsWith("Area 1", label.Text);
    }
}
