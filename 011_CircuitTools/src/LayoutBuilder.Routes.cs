using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Graphing;
using jalnenex.workingdb;
using zaldaNia.Layout.Graph;

/// <summary>Draws a laid-out wire path graph into the active drawing and the working database.</summary>
internal static partial class LayoutBuilder
{
    /// <summary>
    /// Draws each edge's path (source port, bends, target port) as a polyline in model space: an
    /// edge of an existing polyline that may be reused gets the new vertices, any other a new
    /// polyline, kept in the working database as a segment of the current drawing between its two
    /// devices and as a drawn path of the edge's circuits. Returns whether any wire was drawn.
    /// </summary>
    internal static bool DrawCircuitRoutes(LayoutGraph graph, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, bool unusedFlag1, bool keepEntityStyle, bool unusedFlag2, bool lockDocument)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || edges == null || edges.Count == 0)
            return false;
        Database database = document.Database;
        var added = new List<(EdgeKey Key, Polyline Line)>();
        int drawn = 0;
        using (lockDocument ? document.LockDocument() : null)
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
            foreach (var (key, edge) in edges.Select(kv => (kv.Key, kv.Value)))
            {
                List<Point2d> points = PathOf(edge);
                if (points.Count < 2)
                    continue;
                if (key.ReuseExistingSegment && !key.ObjectId.IsNull && !key.ObjectId.IsErased
                    && transaction.GetObject(key.ObjectId, OpenMode.ForWrite) is Polyline existing)
                {
                    while (existing.NumberOfVertices > 0)
                        existing.RemoveVertexAt(existing.NumberOfVertices - 1);
                    for (int i = 0; i < points.Count; i++)
                        existing.AddVertexAt(i, points[i], 0, 0, 0);
                    drawn++;
                    continue;
                }
                var line = new Polyline();
                for (int i = 0; i < points.Count; i++)
                    line.AddVertexAt(i, points[i], 0, 0, 0);
                if (keepEntityStyle && !string.IsNullOrEmpty(key.Layer))
                    line.Layer = key.Layer;
                if (key.ColorIndex.HasValue)
                    line.ColorIndex = key.ColorIndex.Value;
                key.ObjectId = space.AppendEntity(line);
                transaction.AddNewlyCreatedDBObject(line, true);
                added.Add((key, line));
                drawn++;
            }
            transaction.Commit();
        }
        if (added.Count > 0)
            SaveNewSegments(added);
        return drawn > 0;
    }

    /// <summary>The laid-out graph drawn into model space: <see cref="DrawCircuitRoutes"/>.</summary>
    internal static void ReadGraphMapCoordinatesAndUpdateAutoCADGraphModelSpace(LayoutGraph graph, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, bool unusedFlag1, bool keepEntityStyle, bool unusedFlag2, bool lockDocument)
        => DrawCircuitRoutes(graph, nodes, edges, unusedFlag1, keepEntityStyle, unusedFlag2, lockDocument);

    /// <summary>The shared wire paths, once laid out, drawn into the drawing: <see cref="DrawCircuitRoutes"/>.</summary>
    internal static bool RetrieveSharedPathPoints(this LayoutGraph graph, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, bool unusedFlag1, bool keepEntityStyle, bool unusedFlag2, bool lockDocument)
        => DrawCircuitRoutes(graph, nodes, edges, unusedFlag1, keepEntityStyle, unusedFlag2, lockDocument);

    /// <summary>The edge's points in order: source port, bends, target port.</summary>
    internal static List<Point2d> PathOf(Edge edge)
    {
        var points = new List<Point2d> { new Point2d(edge.SourcePortLocation.X, edge.SourcePortLocation.Y) };
        points.AddRange(edge.Bends.Select(b => new Point2d(b.X, b.Y)));
        points.Add(new Point2d(edge.TargetPortLocation.X, edge.TargetPortLocation.Y));
        // Repeated points (a bend on a port) would give zero-length runs.
        return points.Where((p, i) => i == 0 || !p.IsEqualTo(points[i - 1])).ToList();
    }

    private static void SaveNewSegments(List<(EdgeKey Key, Polyline Line)> added)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        Guid drawingId = LayoutCache.CurrentId;
        foreach (var (key, line) in added)
        {
            key.EntityHandle = line.Handle.ToString();
            key.IsNew = true;
            SegmentTable segment = NewSegment(drawingId, line, key.EntityHandle1, key.EntityHandle2);
            key.SegmentId = segment.SegmentId;
            segment.Label = key.Label;
            workingDb.SegmentTables.Add(segment);
            foreach (Guid circuitId in key.AssignedCircuitIds.Distinct())
            {
                workingDb.PreviousSegmentsTables.Add(new PreviousSegmentsTable
                {
                    Id = Guid.NewGuid(),
                    SegmentId = key.SegmentId,
                    CircuitId = circuitId,
                    CircuitDeviceId = key.TargetCircuitDeviceId == Guid.Empty ? null : key.TargetCircuitDeviceId,
                    IsVirtual = false,
                });
            }
        }
        workingDb.SaveChanges();
    }

    /// <summary>
    /// A wire drawn by hand (atpoly, atspline and their quick forms) between two devices, kept in
    /// the working database as auto-draw keeps its wires: a segment of the current drawing between
    /// the two devices, and a drawn path of each circuit on which they are consecutive devices.
    /// </summary>
    internal static void SaveDrawnSegment(Curve path, string handle1, string handle2)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        SaveDrawnSegment(workingDb, LayoutCache.CurrentId, path, handle1, handle2);
    }

    internal static SegmentTable SaveDrawnSegment(WorkingDbModel workingDb, Guid drawingId, Curve path, string handle1, string handle2)
    {
        SegmentTable segment = NewSegment(drawingId, path, handle1, handle2);
        workingDb.SegmentTables.Add(segment);
        workingDb.PreviousSegmentsTables.AddRange(LayoutCache.PathRows(new List<SegmentTable> { segment }, workingDb.CircuitDevices.Where(c => c.DrawingId == drawingId).ToList()));
        workingDb.SaveChanges();
        return segment;
    }

    /// <summary>The segment row of a wire of the drawing between two devices of the same drawing.</summary>
    private static SegmentTable NewSegment(Guid drawingId, Curve path, string handle1, string handle2) => new SegmentTable
    {
        SegmentId = Guid.NewGuid(),
        DrawingId = drawingId,
        EntityHandle = path.Handle.ToString(),
        EntityHandle1 = handle1,
        EntityHandle2 = handle2,
        DrawingId1 = drawingId,
        DrawingId2 = drawingId,
        IsVirtual = false,
        Length = (decimal)path.GetDistanceAtParameter(path.EndParam),
        StartPointX = (decimal)path.StartPoint.X,
        StartPointY = (decimal)path.StartPoint.Y,
        EndPointX = (decimal)path.EndPoint.X,
        EndPointY = (decimal)path.EndPoint.Y,
    };
}
