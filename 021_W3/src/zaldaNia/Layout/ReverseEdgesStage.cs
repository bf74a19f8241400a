/*
 * Runs a core layout on a graph in which some or all edges are temporarily flipped, while keeping
 * per-edge endpoint data attached to the right end. ApplyLayoutImpl first takes the eight
 * source/target mappers (port candidates, edge group ids, port group ids, port alignment ids) out
 * of the graph context and registers them again with source and target swapped for the edges that
 * will be flipped. It then reverses those edges, runs the core layout, reverses the same edges
 * back, and puts the original mappers back under their original keys. reverseAffectedEdges picks
 * the edges to flip, scheduleForReversing flips one edge while keeping its label layouts, and
 * denyReverseMap copies one edge's value from one map into another.
 */
using System.Collections.Generic;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Annotations;

namespace zaldaNia.Layout
{
    /// <summary>
    /// A layout stage that temporarily reverses some edges of the graph while its core layout runs.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Port candidates, edge group ids, port group ids and port alignment ids of reversed edges are swapped
    /// between source and target for the duration of the core layout and restored afterwards.
    /// </para>
    /// <para>
    /// The reversing mechanism only acts on edges that are marked by <see cref="F:zaldaNia.Layout.ReverseEdgesStage.AffectedEdgesDataKey" />.
    /// If no such data is registered, all edges are reversed.
    /// </para>
    /// </remarks>
    public class ReverseEdgesStage : LayoutStageBase
    {
        /// <summary>
        /// Creates a new instance of ReverseEdgesStage.
        /// </summary>
        public ReverseEdgesStage([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
        {
        }

        /// <summary>
        /// Key to be used with <see cref="M:LayoutData.AddEdgeData(EdgeDataKey,zaldaNia.Utils.IDataProvider)" /> to indicate edges whose
        /// <c>true</c> value lets them participate in the reversing mechanism.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<bool> AffectedEdgesDataKey = W3.LayoutDataKeys.ReverseEdgesAffectedEdgesDataKey;

        /// <summary>
        /// Applies the layout to the specified graph.
        /// </summary>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // The original mappers are kept in locals because they are removed from the context
            // below and must be registered again once the core layout is done; any of them may be
            // null when no such data was given.
            IMapper<Edge, EdgePortCandidates> sourcePortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
            IMapper<Edge, EdgePortCandidates> targetPortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
            IMapper<Edge, object> sourceGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
            IMapper<Edge, object> targetGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
            IMapper<Edge, object> sourcePortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
            IMapper<Edge, object> targetPortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
            IMapper<Edge, object> sourcePortAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey);
            IMapper<Edge, object> targetPortAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey);

            // Clears all eight keys so that only the swapped registrations made below are visible
            // to the core layout.
            graph.Context.Remove<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
            graph.Context.Remove<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
            graph.Context.Remove<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.SourcePortGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.TargetPortGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.SourcePortAlignmentIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.TargetPortAlignmentIdDataKey);

            // With this data present, only edges mapped to true are flipped, so every value has to
            // be routed edge by edge into new maps; without it, all edges are flipped and whole
            // mappers can be swapped at once in the else branch.
            IMapper<Edge, bool> affectedEdgesDpKey = graph.Context.GetItemData<bool>(AffectedEdgesDataKey);
            if (affectedEdgesDpKey != null)
            {
                // New maps are built here so the original mappers stay unchanged and can be
                // restored as they were.
                var sourceMap = new WeakDictionaryMapper<Edge, EdgePortCandidates>();
                var targetMap = new WeakDictionaryMapper<Edge, EdgePortCandidates>();
                var sgrpIdMap = new WeakDictionaryMapper<Edge, object>();
                var tgrpIdMap = new WeakDictionaryMapper<Edge, object>();
                var sPortGrpIdMap = new WeakDictionaryMapper<Edge, object>();
                var tPortGrpIdMap = new WeakDictionaryMapper<Edge, object>();
                var sPortCoupledGrpIdMap = new WeakDictionaryMapper<Edge, object>();
                var tPortCoupledGrpIdMap = new WeakDictionaryMapper<Edge, object>();
                foreach (Edge edge in graph.Edges)
                {
                    // An affected edge gets its source value under the target key and its target
                    // value under the source key. For example, with source port candidates P and
                    // target candidates Q, targetMap gets P and sourceMap gets Q; once the edge is
                    // reversed its target is the old source node, so P still applies to the node
                    // it was meant for.
                    if (affectedEdgesDpKey[edge])
                    {
                        denyReverseMap(edge, sourcePortCandidates, targetMap);
                        denyReverseMap(edge, targetPortCandidates, sourceMap);
                        denyReverseMap(edge, sourceGroupIds, tgrpIdMap);
                        denyReverseMap(edge, targetGroupIds, sgrpIdMap);
                        denyReverseMap(edge, sourcePortGroupIds, tPortGrpIdMap);
                        denyReverseMap(edge, targetPortGroupIds, sPortGrpIdMap);
                        denyReverseMap(edge, sourcePortAlignmentIds, tPortCoupledGrpIdMap);
                        denyReverseMap(edge, targetPortAlignmentIds, sPortCoupledGrpIdMap);
                    }
                    else
                    {
                        // An edge that is not flipped keeps its values on the same side, because
                        // the new maps replace the originals for every edge, not only for affected
                        // ones.
                        denyReverseMap(edge, sourcePortCandidates, sourceMap);
                        denyReverseMap(edge, targetPortCandidates, targetMap);
                        denyReverseMap(edge, sourceGroupIds, sgrpIdMap);
                        denyReverseMap(edge, targetGroupIds, tgrpIdMap);
                        denyReverseMap(edge, sourcePortGroupIds, sPortGrpIdMap);
                        denyReverseMap(edge, targetPortGroupIds, tPortGrpIdMap);
                        denyReverseMap(edge, sourcePortAlignmentIds, sPortCoupledGrpIdMap);
                        denyReverseMap(edge, targetPortAlignmentIds, tPortCoupledGrpIdMap);
                    }
                }
                // A map is registered only if it got at least one value, so a key that had no data
                // before stays absent instead of being filled with an empty map.
                if (!sourceMap.IsEmpty)
                {
                    graph.Context.AddItemData(EdgePortCandidates.SourcePortCandidatesDataKey, sourceMap);
                }
                if (!targetMap.IsEmpty)
                {
                    graph.Context.AddItemData(EdgePortCandidates.TargetPortCandidatesDataKey, targetMap);
                }
                if (!sgrpIdMap.IsEmpty)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey, sgrpIdMap);
                }
                if (!tgrpIdMap.IsEmpty)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey, tgrpIdMap);
                }
                if (!sPortGrpIdMap.IsEmpty)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.SourcePortGroupIdDataKey, sPortGrpIdMap);
                }
                if (!tPortGrpIdMap.IsEmpty)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.TargetPortGroupIdDataKey, tPortGrpIdMap);
                }
                if (!sPortCoupledGrpIdMap.IsEmpty)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey, sPortCoupledGrpIdMap);
                }
                if (!tPortCoupledGrpIdMap.IsEmpty)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey, tPortCoupledGrpIdMap);
                }
            }
            else
            {
                // Since every edge is flipped, each original mapper is registered whole under the
                // opposite key, with no per-edge copying.
                if (sourcePortCandidates != null)
                {
                    graph.Context.AddItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey, sourcePortCandidates);
                }
                if (targetPortCandidates != null)
                {
                    graph.Context.AddItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey, targetPortCandidates);
                }
                if (sourceGroupIds != null)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey, sourceGroupIds);
                }
                if (targetGroupIds != null)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey, targetGroupIds);
                }
                if (sourcePortGroupIds != null)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.TargetPortGroupIdDataKey, sourcePortGroupIds);
                }
                if (targetPortGroupIds != null)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.SourcePortGroupIdDataKey, targetPortGroupIds);
                }
                if (sourcePortAlignmentIds != null)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey, sourcePortAlignmentIds);
                }
                if (targetPortAlignmentIds != null)
                {
                    graph.Context.AddItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey, targetPortAlignmentIds);
                }
            }

            // Flipping the edges must come after the swapped data is in place, so that while the
            // core layout runs, the data and the edge directions match.
            reverseAffectedEdges(graph);

            ApplyCoreLayout(graph);

            // The second call flips the same edges back, because it reads the same affected-edges
            // data from the context; the swapped registrations are then dropped and the original
            // mappers restored.
            reverseAffectedEdges(graph);
            graph.Context.Remove<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
            graph.Context.Remove<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
            graph.Context.Remove<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.SourcePortGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.TargetPortGroupIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.SourcePortAlignmentIdDataKey);
            graph.Context.Remove<object>(LayoutKeys.TargetPortAlignmentIdDataKey);
            // Only mappers that existed at the start are registered again; a key that was null
            // stays removed, so the context ends up with the same keys it had before this stage
            // ran.
            if (sourcePortCandidates != null)
            {
                graph.Context.AddItemData(EdgePortCandidates.SourcePortCandidatesDataKey, sourcePortCandidates);
            }
            if (targetPortCandidates != null)
            {
                graph.Context.AddItemData(EdgePortCandidates.TargetPortCandidatesDataKey, targetPortCandidates);
            }
            if (sourceGroupIds != null)
            {
                graph.Context.AddItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey, sourceGroupIds);
            }
            if (targetGroupIds != null)
            {
                graph.Context.AddItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey, targetGroupIds);
            }
            if (sourcePortGroupIds != null)
            {
                graph.Context.AddItemData<object>(LayoutKeys.SourcePortGroupIdDataKey, sourcePortGroupIds);
            }
            if (targetPortGroupIds != null)
            {
                graph.Context.AddItemData<object>(LayoutKeys.TargetPortGroupIdDataKey, targetPortGroupIds);
            }
            if (sourcePortAlignmentIds != null)
            {
                graph.Context.AddItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey, sourcePortAlignmentIds);
            }
            if (targetPortAlignmentIds != null)
            {
                graph.Context.AddItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey, targetPortAlignmentIds);
            }
        }

        /// <summary>
        /// Called twice per layout, once before and once after the core layout. Reversing an edge
        /// twice gives back its original direction.
        /// </summary>
        private void reverseAffectedEdges([NotNull] LayoutGraph graph)
        {
            // The data is read from the context on each call rather than passed in. A missing
            // mapper means every edge of the graph is flipped.
            IMapper<Edge, bool> affectedEdgesDpKey = graph.Context.GetItemData<bool>(AffectedEdgesDataKey);
            if (affectedEdgesDpKey == null)
            {
                foreach (Edge edge in graph.Edges)
                {
                    scheduleForReversing(graph, edge);
                }
            }
            else
            {
                foreach (Edge edge in graph.Edges)
                {
                    if (affectedEdgesDpKey[edge])
                    {
                        scheduleForReversing(graph, edge);
                    }
                }
            }
        }

        /// <summary>
        /// The edge is reversed at once, not put in a queue. Label layouts are kept around the
        /// reversal so that the labels keep the placement they had before.
        /// </summary>
        private static void scheduleForReversing([NotNull] LayoutGraph graph, [NotNull] Edge edge)
        {
            // The labels are copied into an array first, so each saved layout can be matched by
            // index to its label after graph.ReverseEdge.
            var labels = edge.Labels.ToArray();
            var labelOrientations = new IOrientedRectangle[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                labelOrientations[i] = labels[i].Layout;
            }
            graph.ReverseEdge(edge);
            for (int i = 0; i < labels.Length; i++)
            {
                // Each label gets back the layout object it held before the reversal.
                labels[i].Layout = labelOrientations[i];
            }
        }

        /// <summary>
        /// Copies the value of one edge from src into tgt; the caller decides whether this keeps
        /// the edge's side or swaps it by choosing which map is passed as tgt.
        /// </summary>
        private static void denyReverseMap<T>(Edge edge, [CanBeNull] IMapper<Edge, T> src, [NotNull] IMapper<Edge, T> tgt)
        {
            // A mapper that was never registered adds nothing, so the matching new map may stay
            // empty and is then not registered.
            if (src == null)
            {
                return;
            }
            T candidates = src[edge];
            // Null values are skipped, so tgt only holds entries for edges that actually had data,
            // which is what the IsEmpty checks in ApplyLayoutImpl rely on.
            if (candidates != null)
            {
                tgt[edge] = candidates;
            }
        }
    }
}
