using System;
using System.Collections.Generic;
using System.Linq;
using CircuitTools.Graphing;
using zaldaNia.Layout.Graph;
using zalrora.Settings;

/// <summary>The layout settings the wire path jobs put on their graphs before layout.</summary>
internal static partial class CircuitLayout
{
    /// <summary>
    /// A reroute redraws the picked polylines in place: each edge keeps its entity and its style.
    /// </summary>
    internal static void ApplyRerouteSettings(Dictionary<EdgeKey, Edge> edges, GraphDataProviderHelper helper)
    {
        foreach (EdgeKey key in edges.Keys)
        {
            key.ReuseExistingSegment = !key.ObjectId.IsNull;
            key.KeepEntityStyle = true;
        }
    }

    /// <summary>
    /// Readies the graph for layout. With modelIds (the devices of the circuit being redrawn) only
    /// the edges with a device of theirs at an end stay; the others leave the graph. With the
    /// project's reroute setting off, wires already drawn keep their path and are left out too.
    /// False when no edge is left to lay out.
    /// </summary>
    internal static bool EnsureSettings(LayoutGraph graph, GraphDataProviderHelper helper, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, HashSet<Guid> modelIds)
    {
        bool reroute = (SettingsHelper.CurrentProjectSettings?.EdgeLayoutReroutePaths ?? 1) != 0;
        foreach (var entry in edges.ToList())
        {
            bool inCircuit = modelIds == null
                || modelIds.Contains(ProjectCacheLookups.TagOf(helper, entry.Value.Source)?.DeviceId ?? Guid.Empty)
                || modelIds.Contains(ProjectCacheLookups.TagOf(helper, entry.Value.Target)?.DeviceId ?? Guid.Empty);
            if (inCircuit && (reroute || entry.Key.IsNew))
                continue;
            graph.Remove(entry.Value);
            edges.Remove(entry.Key);
        }
        return edges.Count > 0;
    }

    /// <summary>Hands the layout each edge's circuits (the pairs it carries), keyed by edge.</summary>
    internal static void SetupCircuitPairsDataProvider(Dictionary<EdgeKey, Edge> edges, GraphDataProviderHelper helper)
    {
        var map = helper.GetEdgeDataSecondary();
        foreach (var entry in edges)
            map[entry.Value] = entry.Key.AssignedCircuitIds.ToList();
    }
}
