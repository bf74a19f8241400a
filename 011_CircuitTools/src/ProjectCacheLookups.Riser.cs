using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zalrora.Settings;
using CircuitTools.Graphing;
using CircuitTools.Graphing.Flowchart;

/// <summary>The riser diagram of the project's circuits.</summary>
internal static partial class ProjectCacheLookups
{
    /// <summary>One box of the riser: a block of the circuits, with the circuit device it stands for and the riser column set for its block.</summary>
    internal sealed record RiserBox(string Label, CircuitDevice Device, Guid? PanelId, decimal? Column = null);

    /// <summary>
    /// Draws the riser diagram of the circuits (narrowed to the picked ones when
    /// <paramref name="pickedCircuits"/> is given) at the point the user picks: each circuit runs from
    /// its origin panel down through its devices in sequence, laid out in layers. A cancelled pick
    /// throws <see cref="OperationCanceledException"/>.
    /// </summary>
    internal static void CreateRiser(Dictionary<string, ObjectId> pickedCircuits, List<Guid> selectedCircuits)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        CreateRiser(db, document, LayoutCache.CurrentId, pickedCircuits, selectedCircuits);
    }

    /// <summary>The job of <see cref="CreateRiser(Dictionary{string, ObjectId}, List{Guid})"/> on the given database, document and drawing.</summary>
    internal static void CreateRiser(WorkingDbModel db, Autodesk.AutoCAD.ApplicationServices.Document document, Guid drawingId, Dictionary<string, ObjectId> pickedCircuits, List<Guid> selectedCircuits)
    {
        if (pickedCircuits != null)
            SelectCircuitsForRiser(db, drawingId, pickedCircuits, selectedCircuits);
        var (boxes, links) = ReadRiser(db, selectedCircuits);
        if (boxes.Count == 0)
            return;
        PromptPointResult point = document.Editor.GetPoint(new PromptPointOptions("\nRiser insertion point: "));
        if (point.Status != PromptStatus.OK)
            throw new OperationCanceledException();
        double textHeight = SettingsHelper.CurrentProjectSettings.RiserTextHeight;
        using (document.LockDocument())
            DrawRiser(document.Database, point.Value, boxes, LayOutRiser(boxes, links, textHeight), textHeight);
    }

    /// <summary>
    /// The boxes of the circuits' blocks (one for each block, however many circuits pass it) and the
    /// links from each circuit's origin through its devices in sequence.
    /// </summary>
    internal static (List<RiserBox> Boxes, List<(int From, int To)> Links) ReadRiser(WorkingDbModel db, IEnumerable<Guid> circuitIds)
    {
        var ids = circuitIds.Distinct().ToList();
        var rows = db.CircuitDevices.AsNoTracking().Where(cd => ids.Contains(cd.CircuitId) && !cd.IsDeleted).ToList();
        var handles = rows.Select(r => r.EntityHandle).Distinct().ToList();
        var entities = db.EntitiesTables.AsNoTracking().Where(e => handles.Contains(e.EntityHandle)).ToList()
            .GroupBy(e => (e.DrawingId, e.EntityHandle)).ToDictionary(g => g.Key, g => g.First());
        var boxes = new List<RiserBox>();
        var index = new Dictionary<(Guid, string), int>();
        var links = new List<(int From, int To)>();
        foreach (var circuit in rows.GroupBy(r => r.CircuitId))
        {
            CircuitDevice origin = circuit.FirstOrDefault(r => r.IsOrigin);
            int previous = -1;
            foreach (CircuitDevice row in circuit.OrderByDescending(r => r.IsOrigin).ThenBy(r => r.Sequence))
            {
                var key = (row.DrawingId, row.EntityHandle);
                if (!index.TryGetValue(key, out int at))
                {
                    index[key] = at = boxes.Count;
                    EntitiesTable entity = entities.GetValueOrDefault(key);
                    boxes.Add(new RiserBox(entity?.Label ?? row.Address ?? string.Empty, row, origin?.DeviceId, entity?.RiserColumn));
                }
                if (previous >= 0 && previous != at && !links.Contains((previous, at)))
                    links.Add((previous, at));
                previous = at;
            }
        }
        return (boxes, links);
    }

    /// <summary>
    /// Lays the boxes out with the riser's layouter, <see cref="DirectHierarchicalLayouter"/>, on the
    /// project's tree layout settings (layout y grows downwards). A box whose block has a riser
    /// column (atset_riser_column) then stands in that column, counted from 0 at x = 0, one column
    /// as wide as the widest box and two text heights; its links run straight.
    /// </summary>
    internal static Node[] LayOutRiser(List<RiserBox> boxes, List<(int From, int To)> links, double textHeight)
    {
        var graph = new LayoutGraph();
        Node[] nodes = boxes.Select(box =>
        {
            Node node = graph.CreateNode();
            node.Layout.Width = Math.Max(4, box.Label.Length + 2) * textHeight;
            node.Layout.Height = 3 * textHeight;
            return node;
        }).ToArray();
        foreach (var (from, to) in links)
            graph.CreateEdge(nodes[from], nodes[to]);
        _ = new GraphDataProviderHelper(ref graph);
        new DirectHierarchicalLayouter().ApplyLayout(graph);
        double pitch = nodes.Select(n => n.Layout.Width).DefaultIfEmpty(0).Max() + 2 * textHeight;
        for (int i = 0; i < boxes.Count; i++)
        {
            if (boxes[i].Column is not decimal column)
                continue;
            nodes[i].Layout.X = (double)column * pitch;
            foreach (Edge edge in nodes[i].Edges)
                edge.ResetPath();
        }
        return nodes;
    }

    /// <summary>
    /// Draws each box as a rectangle with its label, marked with the riser record of its circuit
    /// device, and each link as a polyline through its bends, with the layout's top-left corner at
    /// <paramref name="origin"/>.
    /// </summary>
    internal static void DrawRiser(Database database, Point3d origin, List<RiserBox> boxes, Node[] nodes, double textHeight)
    {
        Point2d At(double x, double y) => new Point2d(origin.X + x, origin.Y - y);
        using var transaction = database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        void Add(Entity entity)
        {
            space.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
        }
        for (int i = 0; i < boxes.Count; i++)
        {
            NodeLayout box = nodes[i].Layout;
            var frame = new Polyline { Closed = true };
            foreach (var (x, y) in new[] { (box.X, box.Y), (box.X + box.Width, box.Y), (box.X + box.Width, box.Y + box.Height), (box.X, box.Y + box.Height) })
                frame.AddVertexAt(frame.NumberOfVertices, At(x, y), 0, 0, 0);
            Add(frame);
            Point2d corner = At(box.X + textHeight, box.Y + 2 * textHeight);
            Add(new DBText { TextString = boxes[i].Label, Position = new Point3d(corner.X, corner.Y, 0), Height = textHeight });
            CircuitDevice device = boxes[i].Device;
            XRecordHelper.SetRiserDeviceData(frame, database, transaction, new RiserDeviceXData
            {
                CircuitDeviceId = device.CircuitDeviceId,
                DeviceId = device.DeviceId,
                CircuitId = device.CircuitId,
                PanelId = boxes[i].PanelId,
                OriginalHandle = device.EntityHandle,
                OriginalDrawingId = device.DrawingId,
                CreatedAt = DateTime.Now,
            });
        }
        foreach (Node node in nodes)
        {
            foreach (Edge edge in node.OutEdges)
            {
                var line = new Polyline();
                var points = new List<(double X, double Y)> { (edge.SourcePortLocation.X, edge.SourcePortLocation.Y) };
                points.AddRange(edge.Bends.Select(bend => (bend.X, bend.Y)));
                points.Add((edge.TargetPortLocation.X, edge.TargetPortLocation.Y));
                foreach (var (x, y) in points)
                    line.AddVertexAt(line.NumberOfVertices, At(x, y), 0, 0, 0);
                Add(line);
            }
        }
        transaction.Commit();
    }
}
