/*
 * Runs two drawing commands end to end below their licence checks. The first exports a block's
 * attribute values to an Excel file. The test then changes the value in the drawing and imports
 * the file, and the block must hold the exported value again. The second converts a three-vertex
 * polyline to a spline and back, and checks the fit points and the restored middle vertex. Both
 * tests build their drawing through the Drawing helper and read results back through Curves, which
 * opens its own transaction each time, so the commands always run between two committed states.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class AttributeDataCommandsTests
{
    /// <summary>
    /// Builds an empty drawing, reads its model-space id in a committed transaction, and only then
    /// registers it with the document manager, so the commands find a current document whose model
    /// space the caller already knows.
    /// </summary>
    private static (Database db, ObjectId space) Drawing(string name)
    {
        var db = new Database(true, false);
        ObjectId spaceId;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            spaceId = blocks[BlockTableRecord.ModelSpace];
            tr.Commit();
        }
        CoreApplication.DocumentManager.Adopt(db, name);
        return (db, spaceId);
    }

    [Fact]
    public void Attribute_values_exported_to_excel_are_read_back_onto_the_blocks()
    {
        // atexattdatatoexcel then atimportattributedata behind the licence check.
        var (db, spaceId) = Drawing("attributes.dwg");
        // The attribute's id is kept so the same object can be edited after the export and read
        // after the import.
        ObjectId attribute;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var block = new BlockTableRecord { Name = "DEV" };
            var blockId = blocks.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
            var reference = new BlockReference(Point3d.Origin, blockId);
            ((BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite)).AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
            // The attribute goes straight onto the reference; the DEV definition holds no
            // attribute definition.
            attribute = reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "ADDR", TextString = "12" });
            tr.Commit();
        }
        // A fresh GUID in the name gives every run its own workbook in the temp folder.
        string path = Path.Combine(Path.GetTempPath(), "attributes-" + System.Guid.NewGuid() + ".xlsx");
        // The export runs with both further arguments null and must capture the one ADDR value,
        // 12.
        CircuitReportBuilder.ExportExcel(path, null, null);
        // The value is overwritten after the export, so only a working import can bring 12 back;
        // without this step the final assertion would pass with no import at all.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            ((AttributeReference)tr.GetObject(attribute, OpenMode.ForWrite)).TextString = "changed";
            tr.Commit();
        }

        // The import reports one updated item for the single block.
        Assert.Equal(1, CircuitReportBuilder.CreateModelFromExcel(path));
        using var read = db.TransactionManager.StartTransaction();
        Assert.Equal("12", ((AttributeReference)read.GetObject(attribute, OpenMode.ForRead)).TextString);
        File.Delete(path);
    }

    [Fact]
    public void Polylines_become_splines_through_their_vertices_and_back()
    {
        // atconvert_plines_to_splines then atconvert_splines_to_plines behind the licence check.
        var (db, spaceId) = Drawing("curves.dwg");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Three vertices, (0,0), (5,2) and (9,0), with zero bulge and width, give a bent open
            // path.
            var polyline = new Polyline { Layer = "0" };
            polyline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(5, 2), 0, 0, 0);
            polyline.AddVertexAt(2, new Point2d(9, 0), 0, 0, 0);
            ((BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite)).AppendEntity(polyline);
            tr.Commit();
        }

        // Each vertex becomes a spline fit point, so the spline has three of them and the polyline
        // is gone.
        DeviceDataService.Lines2Splines(false);
        Assert.Equal(3, Curves<Spline>(db, spaceId).Single().NumFitPoints);
        Assert.Empty(Curves<Polyline>(db, spaceId));

        // Converting back must give one polyline whose middle vertex is (5,2) again, lifted to z
        // 0, and no spline left.
        DeviceDataService.Splines2Lines(false);
        Polyline back = Curves<Polyline>(db, spaceId).Single();
        Assert.Equal(new Point3d(5, 2, 0), back.GetPoint3dAt(1));
        Assert.Empty(Curves<Spline>(db, spaceId));
    }

    /// <summary>
    /// Lists the live curves of type T in the given space, opening every entity id and keeping only
    /// those that are of type T and not erased, so a curve a conversion erased is not counted.
    /// </summary>
    private static T[] Curves<T>(Database db, ObjectId spaceId) where T : Curve
    {
        using var tr = db.TransactionManager.StartTransaction();
        return ((BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().Where(c => !c.IsErased).ToArray();
    }
}
