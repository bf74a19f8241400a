using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Graphing;
using Microsoft.EntityFrameworkCore;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// The master block editor's trial layout: a node for each master block definition the active
/// drawing holds, laid out by the hierarchical layout and drawn as block references at the nodes'
/// places.
/// </summary>
internal static partial class ProjectCacheLookups
{
    /// <summary>The key of a trial layout node: the block definition it stands for.</summary>
    internal sealed class BlockNodeKey : NodeKey
    {
        internal ObjectId BlockId { get; init; }
        internal string BlockName { get; init; }
    }

    /// <summary>
    /// A node for each block, as wide and high as the block definition's entities, keyed by the
    /// block; blocks stand alone, so no edges are made. The two flags change nothing.
    /// </summary>
    internal static void ProcesInput(Dictionary<string, ObjectId> blocks, out Dictionary<NodeKey, Node> nodes, out Dictionary<EdgeKey, Edge> edges,
        ref LayoutGraph graph, ref GraphDataProviderHelper helper, bool unusedFlag1, bool unusedFlag2)
    {
        nodes = new Dictionary<NodeKey, Node>();
        edges = new Dictionary<EdgeKey, Edge>();
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null || blocks == null)
            return;
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        foreach (var (name, id) in blocks.OrderBy(b => b.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not BlockTableRecord block)
                continue;
            var extents = new Extents3d();
            GeometryHelpers2.GetBlockAllEntitiesExtents(transaction, ref block, ref extents, false, false, false);
            Node node = graph.CreateNode();
            node.Layout.Width = Math.Max(1, extents.MaxPoint.X - extents.MinPoint.X);
            node.Layout.Height = Math.Max(1, extents.MaxPoint.Y - extents.MinPoint.Y);
            nodes[new BlockNodeKey { BlockId = id, BlockName = name }] = node;
        }
        transaction.Commit();
    }
}

internal static partial class GraphLayoutHelper
{
    /// <summary>The graph's first layout: the hierarchical layout from scratch.</summary>
    internal static void CreateInitialLayout(LayoutGraph graph, GraphDataProviderHelper helper)
    {
        if (graph.Nodes.Any())
            new HierarchicalLayout().ApplyLayout(graph);
    }
}

internal static partial class LayoutBuilder
{
    /// <summary>
    /// Draws the trial layout: a reference of each node's block at the node's centre in model space
    /// (the layout's y axis points down, the drawing's up). recalculateLayout lays the graph out
    /// again first. Returns the references drawn.
    /// </summary>
    internal static List<ObjectId> SetGraphBuilder(LayoutGraph graph, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, bool recalculateLayout)
    {
        var drawn = new List<ObjectId>();
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null || nodes == null)
            return drawn;
        if (recalculateLayout)
            GraphLayoutHelper.CreateInitialLayout(graph, null);
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (var (key, node) in nodes)
            {
                if (key is not ProjectCacheLookups.BlockNodeKey block)
                    continue;
                var reference = new BlockReference(new Point3d(node.Layout.CenterX, -node.Layout.CenterY, 0), block.BlockId);
                space.AppendEntity(reference);
                transaction.AddNewlyCreatedDBObject(reference, true);
                drawn.Add(reference.ObjectId);
            }
            transaction.Commit();
        }
        document.Editor.Regen();
        return drawn;
    }
}
