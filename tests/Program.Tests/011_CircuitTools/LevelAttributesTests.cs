/*
 * Checks that circuit labels are built from the working database and drawn into an AutoCAD drawing
 * next to the device's block. The test places one block reference at (10, 0) in a new drawing. It
 * seeds an in-memory database that links the block's handle to a device and the device to
 * circuits. It then asks LabelTexts for the CIRCUIT text, has Draw place it, and reads the
 * resulting DBText back through the device's attribute ids.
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
public class LevelAttributesTests
{
    /// <summary>
    /// atlevel_attributes behind the check, with CIRCUIT chosen and an angle given: the device's
    /// label lists the names of its circuits in this drawing once each, in order, and stands
    /// along the angle, turned to it.
    /// </summary>
    [Fact]
    public void Circuit_labels_list_the_devices_circuits_and_turn_to_the_angle()
    {
        var drawing = new Database(true, false);
        CoreApplication.DocumentManager.Adopt(drawing, "level.dwg");
        string handle;
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            var block = new BlockReference(new Point3d(10, 0, 0), ObjectId.Null);
            ((BlockTableRecord)tr.GetObject(drawing.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(block);
            tr.AddNewlyCreatedDBObject(block, true);
            handle = block.Handle.ToString();
            tr.Commit();
        }
        Guid drawingId = Guid.NewGuid(), device = Guid.NewGuid(), slc = Guid.NewGuid(), nac = Guid.NewGuid(), other = Guid.NewGuid();
        // An in-memory SQLite database lives only while its connection stays open, so the
        // connection is held for the whole test.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new CircuitLabelModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        db.EntitiesTables.Add(new EntitiesTable { DrawingId = drawingId, EntityHandle = handle, DeviceId = device });
        db.Circuits.AddRange(new Circuit { CircuitId = slc, CircuitName = "SLC-1" }, new Circuit { CircuitId = nac, CircuitName = "NAC-2" }, new Circuit { CircuitId = other, CircuitName = "NAC-9" });
        CircuitDevice On(Guid circuit, Guid drawn) => new() { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DeviceId = device, DrawingId = drawn, EntityHandle = handle };
        // NAC-2 is joined twice and NAC-9 only in another drawing. The expected text therefore
        // shows duplicates collapsed, other drawings ignored and names sorted, giving "NAC-2,
        // SLC-1".
        db.CircuitDevices.AddRange(On(slc, drawingId), On(nac, drawingId), On(nac, drawingId), On(other, Guid.NewGuid()));
        db.SaveChanges();

        var labels = DeviceAttributeExtensions.LabelTexts(db, drawingId, new[] { device }, "CIRCUIT");
        DeviceAttributeExtensions.Draw(drawing, labels, Math.PI / 6, Math.PI / 6, 2);

        using var read = drawing.TransactionManager.StartTransaction();
        var text = (DBText)read.GetObject(Assert.Single(ProjectScopes.GetAttributeIds(device, false).Values), OpenMode.ForRead);
        Assert.Equal("NAC-2, SLC-1", text.TextString);
        Assert.Equal(Math.PI / 6, text.Rotation, 6);
        // The text sits 6 units from the insertion point along π/6: X = 10 + 6·cos 30° ≈ 15.196
        // and Y = 6·sin 30° = 3, both compared to six decimal places.
        Assert.Equal(10 + 6 * Math.Cos(Math.PI / 6), text.Position.X, 6);
        Assert.Equal(6 * Math.Sin(Math.PI / 6), text.Position.Y, 6);
    }

    /// <summary>The working database with drawing entities, circuits and their devices alone.</summary>
    private sealed class CircuitLabelModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Besides keeping the three tables, the model sets their keys and ignores the
            // navigation properties and PanelName, so each table maps alone without relationships.
            // EntitiesTable is keyed by drawing and handle together.
            WorkingModelParts.KeepOnly(modelBuilder, typeof(EntitiesTable), typeof(Circuit), typeof(CircuitDevice));
            modelBuilder.Entity<EntitiesTable>(e =>
            {
                e.HasKey(t => new { t.DrawingId, t.EntityHandle });
                e.Ignore(t => t.CircuitDevices);
                e.Ignore(t => t.Circuits);
                e.Ignore(t => t.PanelName);
            });
            modelBuilder.Entity<Circuit>(e =>
            {
                e.HasKey(c => c.CircuitId);
                e.Ignore(c => c.EntitiesTable);
                e.Ignore(c => c.CircuitDevices);
            });
            modelBuilder.Entity<CircuitDevice>(e =>
            {
                e.HasKey(d => d.CircuitDeviceId);
                e.Ignore(d => d.EntitiesTable);
                e.Ignore(d => d.Circuit);
            });
        }
    }
}
