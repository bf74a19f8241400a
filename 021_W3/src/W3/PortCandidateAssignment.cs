/*
 * Chooses one port candidate per edge end in a layout graph and keeps the choices in two per-edge
 * maps, one for source ends and one for target ends. The constructor runs Initialize, which reads
 * the edge and node candidate sets from the graph context and starts the matching only when at
 * least one of those sets is present. The static getters fetch whatever instance the graph context
 * holds under DataKey and read its maps, so they rely on such an instance being stored there.
 * After construction, choices can be overwritten or swapped per edge. The static merge helpers
 * combine candidate sets into one without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace W3;

internal sealed class PortCandidateAssignment
{
    internal bool HasSourceAssignment() => hasSourceAssignment;
    private void SetHasSourceAssignment(bool value) => hasSourceAssignment = value;
    internal bool HasTargetAssignment() => hasTargetAssignment;
    private void SetHasTargetAssignment(bool value) => hasTargetAssignment = value;

    private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.EdgePortCandidates> sourceEdgeCandidates;
    private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.EdgePortCandidates> targetEdgeCandidates;

    private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.NodePortCandidates> nodeCandidates;

    /// <summary>
    /// Key that Get uses to find the instance in the graph context.
    /// </summary>
    internal static readonly zaldaNia.Layout.Graph.ValueDataKey<PortCandidateAssignment> DataKey = bXdP.lX7M;

    private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate> sourceAssignment;
    private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate> targetAssignment;

    /// <summary>
    /// Become true only once the matcher reports at least one choice for that end. They stay false
    /// when no candidate data exists or no node has edges.
    /// </summary>
    private bool hasSourceAssignment;
    private bool hasTargetAssignment;

    internal PortCandidateAssignment(zaldaNia.Layout.Graph.LayoutGraph graph) => Initialize(graph);

    internal static PortCandidateAssignment Get(zaldaNia.Layout.Graph.LayoutGraph graph) => graph.Context.GetData<PortCandidateAssignment>(DataKey);

    /// <summary>
    /// Dereferences Get's result directly, so it fails if the context holds no instance for the
    /// edge's graph.
    /// </summary>
    internal static zaldaNia.Layout.LayoutPortCandidate GetSourceCandidate(zaldaNia.Layout.Graph.Edge edge) => Get(edge.Graph).GetCandidate(edge, true);

    internal static zaldaNia.Layout.LayoutPortCandidate GetTargetCandidate(zaldaNia.Layout.Graph.Edge edge) => Get(edge.Graph).GetCandidate(edge, false);

    /// <summary>
    /// Runs the matcher once per node that has edges. The callback stores each chosen candidate in
    /// the matching result map and sets the flag for that end, so both maps fill as a side effect
    /// of the matching.
    /// </summary>
    private void AssignCandidates(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate> sourceResult, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate> targetResult)
    {
        PortCandidateMatcher matcher = new PortCandidateMatcher();
        foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
        {
            // A node with no edges has no edge ends to assign, so it is skipped.
            if (node.Degree != 0)
            {
                // nodeCandidates is null when no node candidate data was found; the
                // null-conditional then passes null instead of throwing.
                matcher.ComputeMatching(node, nodeCandidates?[node], sourceEdgeCandidates, targetEdgeCandidates, (zaldaNia.Layout.Graph.Edge edge, bool atSource, PortCandidateMatcher.CandidateMatch match) =>
                    {
                        zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate = match.CreateCandidate();
                        if (atSource)
                        {
                            SetHasSourceAssignment(true);
                            sourceResult[edge] = layoutPortCandidate;
                            // A fixed-offset choice is also written onto the edge's port offset at
                            // once, so the edge already sits at that point before later steps run.
                            if (layoutPortCandidate.Type == zaldaNia.Layout.PortCandidateType.FixedOffset)
                            {
                                edge.SourcePortOffset = layoutPortCandidate.Offset;
                            }
                        }
                        else
                        {
                            SetHasTargetAssignment(true);
                            targetResult[edge] = layoutPortCandidate;
                            if (layoutPortCandidate.Type == zaldaNia.Layout.PortCandidateType.FixedOffset)
                            {
                                edge.TargetPortOffset = layoutPortCandidate.Offset;
                            }
                        }
                    }
                );
            }
        }
    }

    private void Initialize(zaldaNia.Layout.Graph.LayoutGraph graph)
    {
        sourceEdgeCandidates = graph.Context.GetItemData<zaldaNia.Layout.EdgePortCandidates>(zaldaNia.Layout.EdgePortCandidates.SourcePortCandidatesDataKey);
        targetEdgeCandidates = graph.Context.GetItemData<zaldaNia.Layout.EdgePortCandidates>(zaldaNia.Layout.EdgePortCandidates.TargetPortCandidatesDataKey);
        nodeCandidates = graph.Context.GetItemData<zaldaNia.Layout.NodePortCandidates>(zaldaNia.Layout.NodePortCandidates.NodePortCandidatesDataKey);
        sourceAssignment = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate>();
        targetAssignment = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate>();
        // With no candidate data at all, both maps stay empty and both flags stay false.
        if (sourceEdgeCandidates != null || targetEdgeCandidates != null || nodeCandidates != null)
        {
            AssignCandidates(graph, sourceAssignment, targetAssignment);
        }
    }

    /// <summary>
    /// Overwrites any choice the matcher made for that end.
    /// </summary>
    internal void SetCandidate(zaldaNia.Layout.Graph.Edge edge, bool atSource, zaldaNia.Layout.LayoutPortCandidate candidate)
    {
        if (atSource)
        {
            sourceAssignment[edge] = candidate;
        }
        else
        {
            targetAssignment[edge] = candidate;
        }
    }

    internal zaldaNia.Layout.LayoutPortCandidate GetCandidate(zaldaNia.Layout.Graph.Edge edge, bool atSource)
    {
        if (!atSource)
        {
            return targetAssignment?[edge];
        }
        return sourceAssignment?[edge];
    }

    /// <summary>
    /// Uses a temporary because both maps are written, so the source end receives the former target
    /// choice and the target end the former source choice.
    /// </summary>
    internal void SwapCandidates(zaldaNia.Layout.Graph.Edge edge)
    {
        zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate = sourceAssignment[edge];
        sourceAssignment[edge] = targetAssignment[edge];
        targetAssignment[edge] = layoutPortCandidate;
    }

    /// <summary>
    /// The merged set keeps the order in which candidates are first met across all input sets.
    /// </summary>
    internal static zaldaNia.Layout.EdgePortCandidates MergeEdgeCandidates(IEnumerable<zaldaNia.Layout.EdgePortCandidates> candidateSets)
    {
        return new zaldaNia.Layout.EdgePortCandidates(CollectDistinct(candidateSets.Select((Func<zaldaNia.Layout.EdgePortCandidates, List<zaldaNia.Layout.LayoutPortCandidate>>)((zaldaNia.Layout.EdgePortCandidates candidates) => candidates.portCandidates))));
    }

    internal static zaldaNia.Layout.NodePortCandidates MergeNodeCandidates(IEnumerable<zaldaNia.Layout.NodePortCandidates> candidateSets)
    {
        return new zaldaNia.Layout.NodePortCandidates(CollectDistinct(candidateSets.Select((Func<zaldaNia.Layout.NodePortCandidates, List<zaldaNia.Layout.LayoutPortCandidate>>)((zaldaNia.Layout.NodePortCandidates candidates) => candidates.HTB))));
    }

    /// <summary>
    /// HashSet.Add returns false for a candidate already seen, so only first occurrences are kept.
    /// For example, lists [a, b] and [b, c] give [a, b, c]. What counts as a repeat depends on
    /// LayoutPortCandidate's equality.
    /// </summary>
    private static List<zaldaNia.Layout.LayoutPortCandidate> CollectDistinct(IEnumerable<IEnumerable<zaldaNia.Layout.LayoutPortCandidate>> candidateLists)
    {
        var result = new List<zaldaNia.Layout.LayoutPortCandidate>();
        var seen = new HashSet<zaldaNia.Layout.LayoutPortCandidate>();
        foreach (var iEnumerable in candidateLists)
        {
            foreach (var portCandidate in iEnumerable)
            {
                if (seen.Add(portCandidate))
                {
                    result.Add(portCandidate);
                }
            }
        }
        return result;
    }
}
