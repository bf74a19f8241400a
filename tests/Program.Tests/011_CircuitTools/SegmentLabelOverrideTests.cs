/*
 * Checks segment label overrides: EntityIndex.SetLabelOverride writes a label on the named segment
 * rows of one drawing, and AddSegmentGraph shows that label on the graph edge in place of the
 * stored one. Two block references give every segment real end handles, and the drawing is adopted
 * as a document before any graph is built. Each lookup builds a fresh graph, so edges from an
 * earlier check cannot leak into a later one.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Graphing;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using zaldaNia.Layout.Graph;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class SegmentLabelOverrideTests
{
    /// <summary>
    /// atoverride_segment_label / atclear_segment_label_overrides behind the check and the prompt:
    /// the picked segment of the drawing shows the typed label instead of its computed one, other
    /// segments keep theirs, and clearing brings the computed label back.
    /// </summary>
    [Fact]
    public void An_override_is_shown_instead_of_the_computed_label_until_cleared()
    {
        var drawing = new Database(true, false);
        var ends = new List<string>();
        using (var tr = drawing.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(drawing.CurrentSpaceId, OpenMode.ForWrite);
            foreach (var x in new[] { 0d, 10d })
            {
                // A null block definition is enough here; only the references' handles are needed
                // as segment ends.
                var block = new BlockReference(new Point3d(x, 0, 0), ObjectId.Null);
                space.AppendEntity(block);
                tr.AddNewlyCreatedDBObject(block, true);
                ends.Add(block.Handle.ToString());
            }
            tr.Commit();
        }
        // Adopt registers the database as an open document under the given name.
        CoreApplication.DocumentManager.Adopt(drawing, "overrides.dwg");
        Guid drawingId = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new SegmentsOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        // Every segment gets the same two ends and the computed label "2-L1", so only an override
        // can make the shown labels differ.
        SegmentTable Segment(string handle, Guid drawing) => new() { SegmentId = Guid.NewGuid(), DrawingId = drawing, EntityHandle = handle, EntityHandle1 = ends[0], EntityHandle2 = ends[1], Label = "2-L1" };
        // The third row shares handle "S1" but belongs to another drawing; the single-override
        // check below proves it is left untouched.
        db.SegmentTables.AddRange(Segment("S1", drawingId), Segment("S2", drawingId), Segment("S1", Guid.NewGuid()));
        db.SaveChanges();

        // Shown builds the graph from the rows of one handle and returns the label of the only
        // edge produced, failing if there is not exactly one.
        string Shown(string handle)
        {
            var graph = new LayoutGraph();
            var helper = new GraphDataProviderHelper(ref graph);
            var edges = new Dictionary<EdgeKey, Edge>();
            var rows = db.SegmentTables.AsNoTracking().Where(s => s.DrawingId == drawingId && s.EntityHandle == handle).ToList();
            ProjectCacheLookups.AddSegmentGraph(new() { [handle] = ObjectId.Null }, rows, new(), new(), edges, graph, helper, true);
            return Assert.Single(edges).Key.Label;
        }

        EntityIndex.SetLabelOverride(db, drawingId, new[] { "S1" }, "FPLR 2/14");
        Assert.Equal("FPLR 2/14", Shown("S1"));
        Assert.Equal("2-L1", Shown("S2"));
        Assert.Single(db.SegmentTables.AsNoTracking(), s => s.LabelOverride != null);

        // Passing null removes the override, so the computed label is shown again.
        EntityIndex.SetLabelOverride(db, drawingId, new[] { "S1" }, null);
        Assert.Equal("2-L1", Shown("S1"));
    }
}
