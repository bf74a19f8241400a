using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Graphing;
using zaldaNia.Layout.Graph;
using zalrora.Settings;

/// <summary>
/// The automatic circuit lines: the wires of the drawing's circuits laid out by the circuit line
/// router and drawn, whole or for picked entities.
/// </summary>
internal static partial class SyncCache
{
    /// <summary>Routes and draws the wires of every circuit of the current drawing.</summary>
    internal static void RouteCircuitLines() => RouteEntities(ProjectScopes.GetCircuitEntities(Guid.Empty, false), Guid.Empty);

    /// <summary>With the keep-in-sync setting on, the drawing's circuit lines are routed again.</summary>
    internal static void SyncAutoCircuitLines()
    {
        ProjectSettings settings = SettingsHelper.CurrentProjectSettings;
        if (settings != null && settings.CircuitLinesRouter && settings.CircuitLinesKeepInSync && CircuitTools.Project.ProjectHelper.LocalProjectFilePath != null)
            RouteCircuitLines();
    }

    /// <summary>
    /// Routes the wires of the picked entities (their devices, the segments between them and the
    /// legs of their circuits still to draw) in one round. Gives the rounds run (0 when there was
    /// nothing to route), the wires drawn, the wires skipped, and no squaring rounds or error; the
    /// callback gets the number of wires drawn.
    /// </summary>
    internal static (int Rounds, int Edges, int Skipped, int SquaringRounds, string SquaringError) RouteCircuitWires(Document document, IReadOnlyCollection<string> keys, Func<int, bool> onRound)
    {
        Dictionary<string, ObjectId> entities = keys.Select(k => (Key: k, Id: ProjectScopes.ResolveHandle(k))).Where(e => !e.Id.IsNull)
            .GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var (total, drawn) = RouteEntities(entities, Guid.Empty);
        if (total == 0)
            return (0, 0, 0, 0, null);
        onRound?.Invoke(drawn);
        return (1, drawn, total - drawn, 0, null);
    }

    /// <summary>
    /// The layout of the entities' wires (limited to one circuit's legs when circuitId is given),
    /// drawn into the drawing and kept as the circuits' paths: the wires laid out and the wires drawn.
    /// </summary>
    internal static (int Total, int Drawn) RouteEntities(Dictionary<string, ObjectId> entities, Guid circuitId)
    {
        if (entities == null || entities.Count == 0)
            return (0, 0);
        var graph = new LayoutGraph();
        var helper = new GraphDataProviderHelper(ref graph);
        ProjectCacheLookups.CircuitsToLayoutGraphWithSpatialIndex(entities, out Dictionary<NodeKey, Node> nodes, out Dictionary<EdgeKey, Edge> edges, ref graph, ref helper, true, true);
        ProjectCacheLookups.BuildCircuitGroups(nodes, edges, ref graph, false, false, ref helper, circuitId, null);
        if (!CircuitLayout.EnsureSettings(graph, helper, nodes, edges, null)
            || !GraphLayoutHelper.DoLayout(ref graph, ref helper, nodes, default(CancellationToken), null, edges))
            return (edges.Count, 0);
        if (!LayoutBuilder.DrawCircuitRoutes(graph, nodes, edges, false, false, false, true))
            return (edges.Count, 0);
        return (edges.Count, edges.Keys.Count(k => !k.ObjectId.IsNull));
    }
}
