/*
 * This test checks that DrawingScaleService stores a drawing's scale in an in-memory drawing
 * database and reads it back. The read-back includes the text entity's handle and a fingerprint of
 * that text. The fingerprint from the read-back must match one freshly computed from the same
 * entity.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Services;
using Xunit;

namespace Program.Tests.BelveTix;

public class DrawingScaleServiceTests
{
    [Fact]
    public void A_saved_drawing_scale_reads_back_with_its_text_fingerprint()
    {
        // The database is built with default contents and no file behind it.
        var db = new Database(true, false);
        var service = new DrawingScaleService(new DrawingEntityService(), new DrawingFingerprintService());
        using var tr = db.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var text = new DBText { TextString = "SCALE 1:50", Height = 2.5, Position = new Point3d(10, 20, 0) };
        var textId = space.AppendEntity(text);
        tr.AddNewlyCreatedDBObject(text, true);

        // Before any scale is set, the read returns null and not an empty record.
        Assert.Null(service.GetDrawingScale(db, tr));
        service.SetDrawingScale(db, tr, "1:50", 50, textId, "1:50");
        var info = service.GetDrawingScale(db, tr);

        Assert.NotNull(info);
        // The scale entity is stored by its handle in string form, not by its object id.
        Assert.Equal(("1:50", 50.0, textId.Handle.ToString()), (info!.ScaleText, info.ScaleFactor, info.ScaleEntityHandle));
        Assert.Equal(service.ComputeTextFingerprint(text), info.EntityFingerprint);
        // The saved fingerprint still matches the unchanged text entity, so validation passes.
        Assert.True(service.ValidateScaleFingerprint(info, text));
    }
}
