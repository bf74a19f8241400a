/*
 * Places quantity labels for picked devices and finds them again. Three block references at x 0,
 * 10 and 50 are drawn; the first two are entity rows of a smoke device, the third of a horn
 * device. LabelTexts groups the picks into one QUANTITY label per device. Draw places the labels
 * in the drawing at angle pi/2, with a leader. The labels are then found again through
 * ProjectScopes.GetAttributeIds by device, or all at once with Guid.Empty. The smoke label must
 * read 2 and stand at (5,6).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class DeviceAttributeCommandsTests
{
    /// <summary>
    /// atlocate_attributes behind the check, then the lookup atutils_clear_all_xrecords clears: each
    /// picked device gets one label with its quantity at the chosen side of its blocks, and a leader.
    /// </summary>
    [Fact]
    public void Quantity_labels_stand_north_of_their_devices_and_are_found_again()
    {
        var drawing = new Database(true, false);
        CoreApplication.DocumentManager.Adopt(drawing, "labels.dwg");
        Guid drawingId = Guid.NewGuid(), smoke = Guid.NewGuid(), horn = Guid.NewGuid();
        var handles = new List<string>();
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(drawing.CurrentSpaceId, OpenMode.ForWrite);
            // Two smoke blocks at x 0 and 10 and a horn at 50 keep the two devices' label
            // positions apart.
            foreach (var x in new[] { 0d, 10d, 50d })
            {
                // ObjectId.Null as the block definition is enough here; only the reference's
                // position and handle are used.
                var block = new BlockReference(new Point3d(x, 0, 0), ObjectId.Null);
                space.AppendEntity(block);
                tr.AddNewlyCreatedDBObject(block, true);
                handles.Add(block.Handle.ToString());
            }
            tr.Commit();
        }
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new EntitiesOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        db.EntitiesTables.AddRange(
            new EntitiesTable { DrawingId = drawingId, EntityHandle = handles[0], DeviceId = smoke },
            new EntitiesTable { DrawingId = drawingId, EntityHandle = handles[1], DeviceId = smoke },
            new EntitiesTable { DrawingId = drawingId, EntityHandle = handles[2], DeviceId = horn });
        db.SaveChanges();

        // Smoke is picked twice and horn once, and each device gets one label, so the smoke label
        // counts 2.
        var labels = DeviceAttributeExtensions.LabelTexts(db, drawingId, new[] { smoke, smoke, horn }, "QUANTITY");
        // The angle pi/2 asks for labels north of the blocks.
        DeviceAttributeExtensions.Draw(drawing, labels, Math.PI / 2, 0, 2);

        var smokeLabel = Assert.Single(ProjectScopes.GetAttributeIds(smoke, false).Values);
        // Guid.Empty with false returns every label of the drawing, one for smoke and one for
        // horn.
        Assert.Equal(2, ProjectScopes.GetAttributeIds(Guid.Empty, false).Count);
        Assert.Single(ProjectScopes.GetAttributeIds(horn));
        using var read = drawing.TransactionManager.StartTransaction();
        var text = (DBText)read.GetObject(smokeLabel, OpenMode.ForRead);
        Assert.Equal("2", text.TextString);
        // X 5 is midway between the smoke blocks at 0 and 10; the label stands above them at y 6.
        Assert.Equal(5, text.Position.X, 6);
        Assert.Equal(6, text.Position.Y, 6);
    }
}
