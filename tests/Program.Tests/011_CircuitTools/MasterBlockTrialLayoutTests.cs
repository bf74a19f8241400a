/*
 * Checks the trial layout of master blocks. Two block definitions, each holding one diagonal line
 * of a given size, are turned into graph nodes, laid out and drawn into model space. ProcesInput
 * fills the nodes, edges and graph from the block ids, CreateInitialLayout positions them, and
 * SetGraphBuilder with recalculation draws the references, which are then read back and compared.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Graphing;
using Xunit;
using zaldaNia.Layout.Graph;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class MasterBlockTrialLayoutTests
{
    /// <summary>
    /// atedit_master_block_definitions' Test Layout: each master block of the drawing becomes a node
    /// as large as the block, is laid out and drawn once as a reference, no two overlapping.
    /// </summary>
    [Fact]
    public void Trial_layout_draws_each_block_once_without_overlap()
    {
        var db = new Database(true, false);
        var blocks = new Dictionary<string, ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            foreach (var (name, size) in new[] { ("SMOKE", 10.0), ("HORN", 20.0) })
            {
                var block = new BlockTableRecord { Name = name };
                blocks[name] = table.Add(block);
                tr.AddNewlyCreatedDBObject(block, true);
                block.AppendEntity(new Line(Point3d.Origin, new Point3d(size, size, 0)));
            }
            tr.Commit();
        }
        CoreApplication.DocumentManager.Adopt(db, "masterblocks.dwg");

        var graph = new LayoutGraph();
        var helper = new GraphDataProviderHelper(ref graph);
        ProjectCacheLookups.ProcesInput(blocks, out var nodes, out var edges, ref graph, ref helper, false, false);
        GraphLayoutHelper.CreateInitialLayout(graph, helper);
        LayoutBuilder.SetGraphBuilder(graph, nodes, edges, recalculateLayout: true);

        // HORN's line runs from the origin to (20, 20), so the widest node is 20 wide, matching
        // the larger block.
        Assert.Equal(20, nodes.Values.Max(n => n.Layout.Width));
        using var read = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)read.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var references = space.Cast<ObjectId>().Select(id => read.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().ToList();
        // Both sides are sorted by handle, so this checks that each block has exactly one
        // reference whatever order model space yields.
        Assert.Equal(blocks.Values.OrderBy(i => i.Handle.Value), references.Select(r => r.BlockTableRecord).OrderBy(i => i.Handle.Value));
        var a = references[0].GeometricExtents;
        var b = references[1].GeometricExtents;
        // Two rectangles overlap only when both their X intervals and their Y intervals overlap,
        // which is what this expression tests.
        Assert.False(a.MinPoint.X < b.MaxPoint.X && b.MinPoint.X < a.MaxPoint.X && a.MinPoint.Y < b.MaxPoint.Y && b.MinPoint.Y < a.MaxPoint.Y);
    }
}
