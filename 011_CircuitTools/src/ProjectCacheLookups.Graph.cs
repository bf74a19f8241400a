using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Graphing;
using jalnenex.Dialogs;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zaldaNia.Layout.Graph;
using zalrora.Helpers.CircuitLines;

/// <summary>
/// The wire path jobs' layout graphs: each device of the current drawing a node at its outline,
/// each wire (a segment between two devices, or a leg of a circuit still to draw) an edge.
/// </summary>
internal static partial class ProjectCacheLookups
{
    /// <summary>What a node stands for: the device's drawing handle and device id.</summary>
    internal sealed record NodeTag(string Handle, Guid DeviceId);

    /// <summary>
    /// The graph of the named entities: their devices as nodes, and as edges the segments of the
    /// current drawing that are named or run between two named devices. With withSegmentEnds the
    /// devices at the ends of a named segment become nodes too, so the wire keeps both its ends.
    /// </summary>
    internal static void CircuitsToLayoutGraphWithSpatialIndex(Dictionary<string, ObjectId> entities, out Dictionary<NodeKey, Node> nodes, out Dictionary<EdgeKey, Edge> edges, ref LayoutGraph graph, ref GraphDataProviderHelper helper, bool withSegmentEnds, bool unusedFlag)
    {
        nodes = new Dictionary<NodeKey, Node>();
        edges = new Dictionary<EdgeKey, Edge>();
        List<SegmentTable> segments;
        Dictionary<string, Guid> devices;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            Guid drawingId = LayoutCache.CurrentId;
            segments = workingDb.SegmentTables.AsNoTracking().Where(s => s.DrawingId == drawingId && s.IsErased != true).ToList();
            devices = DrawingDevices(workingDb, drawingId);
        }
        AddSegmentGraph(entities, segments, devices, nodes, edges, graph, helper, withSegmentEnds);
    }

    /// <summary>
    /// The graph part of <see cref="CircuitsToLayoutGraphWithSpatialIndex"/> on rows already
    /// loaded: the segments of the drawing and its devices' ids by handle.
    /// </summary>
    internal static void AddSegmentGraph(Dictionary<string, ObjectId> entities, List<SegmentTable> segments, Dictionary<string, Guid> devices, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, LayoutGraph graph, GraphDataProviderHelper helper, bool withSegmentEnds)
    {
        AddDeviceNodes(entities?.Keys ?? Enumerable.Empty<string>(), devices, nodes, graph, helper);
        var named = new HashSet<string>(entities?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var byHandle = NodesByHandle(helper, nodes);
        foreach (SegmentTable segment in segments)
        {
            if (string.IsNullOrEmpty(segment.EntityHandle1) || string.IsNullOrEmpty(segment.EntityHandle2))
                continue;
            bool namedSegment = named.Contains(segment.EntityHandle ?? string.Empty);
            if (!namedSegment && !(byHandle.ContainsKey(segment.EntityHandle1) && byHandle.ContainsKey(segment.EntityHandle2)))
                continue;
            if (namedSegment && withSegmentEnds)
            {
                AddDeviceNodes(new[] { segment.EntityHandle1, segment.EntityHandle2 }, devices, nodes, graph, helper);
                byHandle = NodesByHandle(helper, nodes);
            }
            if (!byHandle.TryGetValue(segment.EntityHandle1, out Node source) || !byHandle.TryGetValue(segment.EntityHandle2, out Node target))
                continue;
            var key = new EdgeKey
            {
                ObjectId = entities != null && entities.TryGetValue(segment.EntityHandle ?? string.Empty, out ObjectId id) ? id : ProjectScopes.ResolveHandle(segment.EntityHandle),
                DrawingId = segment.DrawingId,
                EntityHandle = segment.EntityHandle,
                EntityHandle1 = segment.EntityHandle1,
                EntityHandle2 = segment.EntityHandle2,
                SegmentId = segment.SegmentId,
                IsVirtual = segment.IsVirtual == true,
                IsValid = true,
                Label = segment.LabelOverride ?? segment.Label,
                ShowLabel = segment.HideLabel != true,
                ReuseExistingSegment = true,
                Length = (double)(segment.Length ?? 0m),
            };
            edges[key] = graph.CreateEdge(source, target);
        }
        helper.BuildLookups();
    }

    /// <summary>The graph of all the drawing's circuit entities: <see cref="CircuitsToLayoutGraphWithSpatialIndex"/>.</summary>
    internal static void BuildModelSpaceGraphAndGraphDataProvider(Dictionary<string, ObjectId> entities, out Dictionary<NodeKey, Node> nodes, out Dictionary<EdgeKey, Edge> edges, ref LayoutGraph graph, ref GraphDataProviderHelper helper, bool withSegmentEnds, bool unusedFlag)
        => CircuitsToLayoutGraphWithSpatialIndex(entities, out nodes, out edges, ref graph, ref helper, withSegmentEnds, unusedFlag);

    /// <summary>One node for each named device (block reference) of the current drawing; no edges yet.</summary>
    internal static void CreateLayoutGraph(Dictionary<string, ObjectId> entities, out Dictionary<NodeKey, Node> nodes, out Dictionary<EdgeKey, Edge> edges, ref LayoutGraph graph, ref GraphDataProviderHelper helper, bool unusedFlag1, bool unusedFlag2)
    {
        nodes = new Dictionary<NodeKey, Node>();
        edges = new Dictionary<EdgeKey, Edge>();
        Dictionary<string, Guid> devices;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
            devices = DrawingDevices(workingDb, LayoutCache.CurrentId);
        AddDeviceNodes(entities?.Keys ?? Enumerable.Empty<string>(), devices, nodes, graph, helper);
        helper.SetNodesByKey(nodes);
    }

    /// <summary>
    /// The legs of the drawing's circuits (circuitId, when not empty, limits them to that one):
    /// each pair of devices next to each other in circuit order that are both nodes and not yet
    /// joined gets a new edge. A leg that an existing segment already wires (existingLegs) is
    /// marked to reuse it.
    /// </summary>
    internal static void CreateEdgesAndInitNodeEdgeTypes(Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, ref LayoutGraph graph, bool unusedFlag1, bool unusedFlag2, ref GraphDataProviderHelper helper, Guid circuitId, HashSet<Leg> existingLegs)
    {
        List<CircuitDevice> devices;
        Guid drawingId = LayoutCache.CurrentId;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            devices = workingDb.CircuitDevices.AsNoTracking()
                .Where(cd => cd.DrawingId == drawingId && !cd.IsDeleted && (circuitId == Guid.Empty || cd.CircuitId == circuitId)).ToList();
        }
        AddCircuitLegs(devices, drawingId, nodes, edges, graph, helper, existingLegs);
    }

    /// <summary>The legs part of <see cref="CreateEdgesAndInitNodeEdgeTypes"/> on the circuit devices already loaded.</summary>
    internal static void AddCircuitLegs(List<CircuitDevice> devices, Guid drawingId, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, LayoutGraph graph, GraphDataProviderHelper helper, HashSet<Leg> existingLegs)
    {
        var byHandle = NodesByHandle(helper, nodes);
        var joined = new HashSet<Leg>(edges.Keys.Select(k => new Leg(k.EntityHandle1, k.EntityHandle2)));
        foreach (var circuit in devices.GroupBy(cd => cd.CircuitId))
        {
            List<CircuitDevice> ordered = circuit.OrderBy(cd => cd.MasterSequence).ThenBy(cd => cd.Sequence).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                CircuitDevice from = ordered[i - 1], to = ordered[i];
                var leg = new Leg(from.EntityHandle, to.EntityHandle);
                if (!joined.Add(leg) || !byHandle.TryGetValue(from.EntityHandle ?? string.Empty, out Node source) || !byHandle.TryGetValue(to.EntityHandle ?? string.Empty, out Node target))
                    continue;
                var key = new EdgeKey
                {
                    DrawingId = drawingId,
                    EntityHandle1 = from.EntityHandle,
                    EntityHandle2 = to.EntityHandle,
                    SourceCircuitDeviceId = from.CircuitDeviceId,
                    TargetCircuitDeviceId = to.CircuitDeviceId,
                    TypeId = to.TypeId,
                    IsNew = true,
                    IsValid = true,
                    ShowLabel = true,
                    ReuseExistingSegment = existingLegs != null && existingLegs.Contains(leg),
                };
                key.AssignedCircuitIds.Add(circuit.Key);
                key.AllowedCircuitIds.Add(circuit.Key);
                edges[key] = graph.CreateEdge(source, target);
            }
        }
        helper.BuildLookups();
    }

    /// <summary>The legs of the circuits still to be drawn between the graph's devices: <see cref="CreateEdgesAndInitNodeEdgeTypes"/>.</summary>
    internal static void BuildCircuitGroups(Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, ref LayoutGraph graph, bool unusedFlag1, bool unusedFlag2, ref GraphDataProviderHelper helper, Guid circuitId, HashSet<Leg> existingLegs)
        => CreateEdgesAndInitNodeEdgeTypes(nodes, edges, ref graph, unusedFlag1, unusedFlag2, ref helper, circuitId, existingLegs);

    /// <summary>Before shared paths are made, the validation rows are checked against the drawing: <see cref="LayoutCache.ValidateEntities"/>.</summary>
    internal static void GenerateSharedWirePathsCleanUp(this List<EntityValidationTable> validationTables, JalnenexProgressDialog progress, bool unusedFlag)
        => LayoutCache.ValidateEntities(validationTables, progress, unusedFlag);

    /// <summary>The handle and device a node stands for, or null for a node not made here.</summary>
    internal static NodeTag TagOf(GraphDataProviderHelper helper, Node node) => helper.GetNodeTags()[node] as NodeTag;

    /// <summary>The device ids of a drawing's entities by handle.</summary>
    private static Dictionary<string, Guid> DrawingDevices(WorkingDbModel workingDb, Guid drawingId)
        => workingDb.EntitiesTables.AsNoTracking().Where(e => e.DrawingId == drawingId).Select(e => new { e.EntityHandle, e.DeviceId }).ToList()
            .GroupBy(e => e.EntityHandle, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().DeviceId, StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Node> NodesByHandle(GraphDataProviderHelper helper, Dictionary<NodeKey, Node> nodes)
    {
        var byHandle = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        foreach (Node node in nodes.Values)
        {
            if (TagOf(helper, node) is NodeTag tag)
                byHandle[tag.Handle] = node;
        }
        return byHandle;
    }

    /// <summary>Adds a node at the outline of each device of the current drawing named by handle that is not a node yet.</summary>
    private static void AddDeviceNodes(IEnumerable<string> handles, Dictionary<string, Guid> devices, Dictionary<NodeKey, Node> nodes, LayoutGraph graph, GraphDataProviderHelper helper)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        var present = NodesByHandle(helper, nodes);
        List<string> wanted = handles.Where(h => !string.IsNullOrEmpty(h) && !present.ContainsKey(h)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (wanted.Count == 0)
            return;
        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        foreach (string handle in wanted)
        {
            ObjectId id = ProjectScopes.ResolveHandle(handle);
            if (id.IsNull || id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference)
                continue;
            Node node = graph.CreateNode();
            if (reference.Bounds is Autodesk.AutoCAD.DatabaseServices.Extents3d box && box.MaxPoint.X > box.MinPoint.X)
            {
                node.Layout.X = box.MinPoint.X;
                node.Layout.Y = box.MinPoint.Y;
                node.Layout.Width = box.MaxPoint.X - box.MinPoint.X;
                node.Layout.Height = Math.Max(box.MaxPoint.Y - box.MinPoint.Y, 1e-6);
            }
            else
            {
                // A block with no outline stands as a unit box around its insertion point.
                node.Layout.Width = node.Layout.Height = 1;
                node.Layout.X = reference.Position.X - 0.5;
                node.Layout.Y = reference.Position.Y - 0.5;
            }
            helper.GetNodeTags()[node] = new NodeTag(handle, devices.TryGetValue(handle, out Guid deviceId) ? deviceId : Guid.Empty);
            nodes[new NodeKey()] = node;
        }
        transaction.Commit();
    }
}
