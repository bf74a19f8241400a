/*
 * Runs three restyling passes over one drawing and checks their combined effect. A SMOKE block
 * holds a red line and a yellow ADDR attribute definition. A model-space reference carries an ADDR
 * attribute in colour 3, and a polyline has width 2 at both vertices. After SetAttToByBlock,
 * SetAllAttsToWhite and RemoveGlobalWidths run in turn, the line must be ByBlock, the definition
 * and the attribute both colour 7, and the polyline's start width 0.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using Colors = Autodesk.AutoCAD.Colors;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class DrawingStyleCommandsTests
{
    [Fact]
    public void Attribute_and_wirefill_passes_restyle_block_contents_attributes_and_polylines()
    {
        // atset_all_byblock, atset_device_attributes_color_white and atremove_all_global_widths
        // behind the licence check.
        var db = new Database(true, false);
        ObjectId line, definition, attribute, path;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var block = new BlockTableRecord { Name = "SMOKE" };
            var blockId = blocks.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
            // The line inside the block definition starts at colour index 1, so a ByBlock result
            // can only come from the pass.
            line = block.AppendEntity(new Line(Point3d.Origin, new Point3d(1, 0, 0)) { ColorIndex = 1 });
            // The attribute definition starts at colour 2 and the reference's attribute at colour
            // 3, so both must be changed to reach 7.
            definition = block.AppendEntity(new AttributeDefinition(Point3d.Origin, "1", "ADDR", "Address", ObjectId.Null) { ColorIndex = 2 });
            var reference = new BlockReference(Point3d.Origin, blockId);
            space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
            attribute = reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "ADDR", ColorIndex = 3 });
            var polyline = new Polyline();
            // Start and end widths of 2 at each vertex give RemoveGlobalWidths something to
            // remove.
            polyline.AddVertexAt(0, new Point2d(0, 0), 0, 2, 2);
            polyline.AddVertexAt(1, new Point2d(5, 0), 0, 2, 2);
            path = space.AppendEntity(polyline);
            tr.Commit();
        }
        // The drawing is registered only after everything is committed, so the passes see the
        // finished contents.
        CoreApplication.DocumentManager.Adopt(db, "styles.dwg");

        // The three passes run in this order, and each works on the current document.
        DeviceDataService.SetAttToByBlock();
        DeviceDataService.SetAllAttsToWhite();
        DeviceDataService.RemoveGlobalWidths();

        using var read = db.TransactionManager.StartTransaction();
        Assert.Equal(Colors.ColorMethod.ByBlock, ((Entity)read.GetObject(line, OpenMode.ForRead)).Color.ColorMethod);
        // Both the definition in the block and the attribute on the reference must become colour
        // 7.
        Assert.Equal(7, ((Entity)read.GetObject(definition, OpenMode.ForRead)).ColorIndex);
        Assert.Equal(7, ((Entity)read.GetObject(attribute, OpenMode.ForRead)).ColorIndex);
        Assert.Equal(0d, ((Polyline)read.GetObject(path, OpenMode.ForRead)).GetStartWidthAt(0));
    }
}
