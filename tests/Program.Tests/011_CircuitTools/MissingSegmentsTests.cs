/*
 * Runs the segment-restore and circuit-layer helpers against an in-memory drawing database and an
 * in-memory SQLite working database, with no editor involved. The first test seeds one segment row
 * tied to a real line and one tied to a handle the drawing does not hold. It then expects the scan
 * to report only the second row, the rebuild to draw it again from its stored points, and a second
 * scan to report nothing. The second test checks that a circuit's layer is found through the
 * template map only once that layer exists in the drawing.
 */
using AutoCAD_Services.UI;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Initialization;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// Both tests share the AutoCAD documents collection, so xUnit never runs them in parallel with
/// other tests that touch the same document state.
/// </summary>
[Collection("AutoCAD documents")]
public class MissingSegmentsTests
{
    /// <summary>
    /// Both seeded rows carry this id, and every scan is asked for it.
    /// </summary>
    private static readonly Guid Drawing = Guid.NewGuid();

    /// <summary>
    /// atrestore_missing_segments behind its check: the scan finds the segment row whose line is
    /// gone from the drawing, and the rebuild draws it again and points the row at the new line.
    /// </summary>
    [Fact]
    public void Scan_finds_the_segment_gone_from_the_drawing_and_rebuild_draws_it_again()
    {
        // Built with its default objects, so model space exists and can be opened below.
        var db = new Database(true, false);
        string liveHandle;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var line = new Line(new Point3d(0, 0, 0), new Point3d(5, 0, 0));
            modelSpace.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            // The handle is read only after the line has been appended, because that is when the
            // database assigns it.
            liveHandle = line.Handle.ToString();
            tr.Commit();
        }
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var workingDb = new SegmentsOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        workingDb.Database.EnsureCreated();
        // The first row points at the live line. The second points at a handle the fresh drawing
        // lacks and stores start (1,2) and end (3,2), which the rebuild has to draw from.
        workingDb.SegmentTables.AddRange(
            new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = liveHandle },
            new SegmentTable { SegmentId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = "FFFF", StartPointX = 1, StartPointY = 2, EndPointX = 3, EndPointY = 2 });
        workingDb.SaveChanges();

        // Assert.Single fails unless exactly one row is reported, so the row tied to the live line
        // must not count as missing.
        var missing = Assert.Single(JalnenexWpfServicesExtension.FindMissingSegments(workingDb, db, Drawing));
        Assert.Equal("FFFF", missing.EntityHandle);

        // The rebuild is expected to report one segment drawn and to write the new line's handle
        // back into the same row object. That is why the rescan comes back empty and why
        // missing.EntityHandle resolves below.
        Assert.Equal(1, JalnenexWpfServicesExtension.RebuildSegments(workingDb, db, new[] { missing }));
        Assert.Empty(JalnenexWpfServicesExtension.FindMissingSegments(workingDb, db, Drawing));
        using var read = db.TransactionManager.StartOpenCloseTransaction();
        // The stored handle is hexadecimal text, so it is parsed in base 16 into the Handle that
        // the id lookup needs.
        db.TryGetObjectId(new Handle(Convert.ToInt64(missing.EntityHandle, 16)), out ObjectId id);
        // Z is 0 because the row keeps only X and Y.
        Assert.Equal(new Point3d(1, 2, 0), ((Line)read.GetObject(id, OpenMode.ForRead)).StartPoint);
    }

    /// <summary>atupdate_segment_layer_colors: a circuit's layer is its default layer when the drawing has it.</summary>
    [Fact]
    public void Circuit_layer_is_the_circuits_default_layer_when_the_drawing_has_it()
    {
        var circuit = Guid.NewGuid();
        // The map is keyed by the circuit id as text. The layer name in it carries a trailing
        // space, yet the lookup is expected to match the layer created without one.
        var templateExtra = new Dictionary<string, string> { [Convert.ToString(circuit)] = "E-FIRE " };
        var db = new Database(true, false);
        using var tr = db.TransactionManager.StartTransaction();
        // Before the layer exists, the lookup yields a null id.
        Assert.True(WorkingDataHelper.GetCircuitLayerId(Convert.ToString(circuit), templateExtra, db, tr, out _).IsNull);

        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        var layer = layers.Add(new LayerTableRecord { Name = "E-FIRE" });
        Assert.Equal(layer, WorkingDataHelper.GetCircuitLayerId(Convert.ToString(circuit), templateExtra, db, tr, out string name));
        Assert.Equal("E-FIRE", name);
        // A circuit the map does not hold also yields a null id, even though the layer now exists.
        Assert.True(WorkingDataHelper.GetCircuitLayerId(Convert.ToString(Guid.NewGuid()), templateExtra, db, tr, out _).IsNull);
    }
}
