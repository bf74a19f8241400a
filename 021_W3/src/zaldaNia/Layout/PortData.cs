using zaldaNia.Annotations;

using W3;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
    /// <summary>
    /// Layout data for the port handler.
    /// </summary>
    public sealed class PortData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
    {
        private ItemMapping<TEdge, EdgePortCandidates> sourcePortCandidates;

        /// <summary>
        /// Gets or sets the <see cref="LayoutPortCandidate"/>s for the given edges source.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, EdgePortCandidates> SourcePortCandidates
        {
            // Created lazily so callers can fill the mapping without assigning one first; the
            // getter therefore never returns null.
            get => sourcePortCandidates ?? (sourcePortCandidates = new ItemMapping<TEdge, EdgePortCandidates>(null));
            set => sourcePortCandidates = value;
        }

        private ItemMapping<TEdge, EdgePortCandidates> targetPortCandidates;

        /// <summary>
        /// Gets or sets the <see cref="LayoutPortCandidate"/>s for the given edges target.
        /// </summary> 
        [NotNull]
        public ItemMapping<TEdge, EdgePortCandidates> TargetPortCandidates
        {
            // Created on first read, in the same way as the source candidates.
            get => targetPortCandidates ?? (targetPortCandidates = new ItemMapping<TEdge, EdgePortCandidates>(null));
            set => targetPortCandidates = value;
        }

        private ItemMapping<TNode, NodePortCandidates> nodePortCandidates;

        /// <summary>
        /// Gets or sets the <see cref="LayoutPortCandidate"/>s for the given node.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, NodePortCandidates> NodePortCandidates
        {
            // Created on first read, so callers can fill the mapping without assigning one first.
            get => nodePortCandidates ?? (nodePortCandidates = new ItemMapping<TNode, NodePortCandidates>(null));
            set => nodePortCandidates = value;
        }

        private ItemMapping<TEdge, object> sourcePortGroupIds;
        /// <summary>
        /// Gets or sets the port group ids for the given edges source.
        /// </summary>
        /// <remarks>
        /// Edges that should use the same port at the given node can be grouped
        /// into port groups by specifying identical ids.
        /// </remarks>
        [NotNull]
        public ItemMapping<TEdge, object> SourcePortGroupIds
        {
            // Edges at one node that share a group id are meant to use the same port there; the
            // mapping is created on first read.
            get => sourcePortGroupIds ?? (sourcePortGroupIds = new ItemMapping<TEdge, object>(null));
            set => sourcePortGroupIds = value;
        }

        private ItemMapping<TEdge, object> targetPortGroupIds;
        /// <summary>
        /// Gets or sets the port group ids for the given edges target.
        /// </summary>
        /// <remarks>
        /// Edges that should use the same port at the given node can be grouped
        /// into port groups by specifying identical ids.
        /// </remarks>
        [NotNull]
        public ItemMapping<TEdge, object> TargetPortGroupIds
        {
            // Target-side counterpart of the source group ids, also created on first read.
            get => targetPortGroupIds ?? (targetPortGroupIds = new ItemMapping<TEdge, object>(null));
            set => targetPortGroupIds = value;
        }

        private ItemMapping<TEdge, object> sourcePortAlignmentIds;
        /// <summary>
        /// Gets or sets the port alignment ids for the given edges source.
        /// </summary>
        /// <remarks>
        /// Edges that should be well aligned at the given node can be grouped
        /// by specifying identical ids.
        /// </remarks>
        [NotNull]
        public ItemMapping<TEdge, object> SourcePortAlignmentIds
        {
            // Edges that share an alignment id are meant to be aligned at the node; the mapping is
            // created on first read.
            get => sourcePortAlignmentIds ?? (sourcePortAlignmentIds = new ItemMapping<TEdge, object>(null));
            set => sourcePortAlignmentIds = value;
        }

        private ItemMapping<TEdge, object> targetPortAlignmentIds;
        /// <summary>
        /// Gets or sets the port alignment ids for the given edges target.
        /// </summary>
        /// <remarks>
        /// Edges that should be well aligned at the given node can be grouped
        /// by specifying identical ids.
        /// </remarks>
        [NotNull]
        public ItemMapping<TEdge, object> TargetPortAlignmentIds
        {
            // Target-side counterpart of the source alignment ids, also created on first read.
            get => targetPortAlignmentIds ?? (targetPortAlignmentIds = new ItemMapping<TEdge, object>(null));
            set => targetPortAlignmentIds = value;
        }

        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            // Passes the backing fields, not the properties, so a mapping that was never read or
            // set stays null here instead of being created empty.
            LoadData(layoutDataGraph, EdgePortCandidates.SourcePortCandidatesDataKey, sourcePortCandidates);
            LoadData(layoutDataGraph, EdgePortCandidates.TargetPortCandidatesDataKey, targetPortCandidates);
            // Node candidates are keyed by node, so they go through the node-side registration
            // while the edge mappings below use the edge-side one.
            LoadData(layoutDataGraph, zaldaNia.Layout.NodePortCandidates.NodePortCandidatesDataKey, nodePortCandidates);
            LoadData(layoutDataGraph, LayoutKeys.SourcePortGroupIdDataKey, sourcePortGroupIds);
            LoadData(layoutDataGraph, LayoutKeys.TargetPortGroupIdDataKey, targetPortGroupIds);
            LoadData(layoutDataGraph, LayoutKeys.SourcePortAlignmentIdDataKey, sourcePortAlignmentIds);
            LoadData(layoutDataGraph, LayoutKeys.TargetPortAlignmentIdDataKey, targetPortAlignmentIds);
        }
    }
}
