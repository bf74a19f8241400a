/*
 * Holds the per-item anchoring policies for nodes, edges, node labels and edge labels that
 * LayoutAnchoringStage reads from the graph context. Each property creates its mapping on first
 * read with None as the default. Each setter passes the given mapping through WithDefault with
 * None. Apply hands the four mappings to LoadData under the stage's data keys.
 */
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
    /// <summary>
    /// With None as the default, an item given no policy yields RectD.Empty as its reference in
    /// LayoutAnchoringStage.
    /// </summary>
    public sealed class LayoutAnchoringStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> :
        LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
        where TNode : class
        where TEdge : class
        where TNodeLabel : class
        where TEdgeLabel : class
    {
        private ItemMapping<TNode, LayoutAnchoringPolicy> _nodeAnchoringPolicies;

        /// <summary>
        /// Created on first read, so callers can add entries without assigning a mapping first;
        /// both the constructor argument and DefaultValue are None.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, LayoutAnchoringPolicy> NodeAnchoringPolicies
        {
            get
            {
                if (_nodeAnchoringPolicies == null)
                {
                    var mapping = new ItemMapping<TNode, LayoutAnchoringPolicy>(LayoutAnchoringPolicy.None);
                    mapping.DefaultValue = LayoutAnchoringPolicy.None;
                    _nodeAnchoringPolicies = mapping;
                }
                return _nodeAnchoringPolicies;
            }
            set { _nodeAnchoringPolicies = LayoutExtensions.WithDefault<TNode, LayoutAnchoringPolicy>(value, LayoutAnchoringPolicy.None); }
        }


        private ItemMapping<TEdge, LayoutAnchoringPolicy> _edgeAnchoringPolicies;

        /// <summary>
        /// Same lazy creation and None default as NodeAnchoringPolicies.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, LayoutAnchoringPolicy> EdgeAnchoringPolicies
        {
            get
            {
                if (_edgeAnchoringPolicies == null)
                {
                    var mapping = new ItemMapping<TEdge, LayoutAnchoringPolicy>(LayoutAnchoringPolicy.None);
                    mapping.DefaultValue = LayoutAnchoringPolicy.None;
                    _edgeAnchoringPolicies = mapping;
                }
                return _edgeAnchoringPolicies;
            }
            set { _edgeAnchoringPolicies = LayoutExtensions.WithDefault<TEdge, LayoutAnchoringPolicy>(value, LayoutAnchoringPolicy.None); }
        }

        private ItemMapping<TNodeLabel, LayoutAnchoringPolicy> _nodeLabelAnchoringPolicies;

        /// <summary>
        /// Same lazy creation and None default as NodeAnchoringPolicies.
        /// </summary>
        [NotNull]
        public ItemMapping<TNodeLabel, LayoutAnchoringPolicy> NodeLabelAnchoringPolicies
        {
            get
            {
                if (_nodeLabelAnchoringPolicies == null)
                {
                    var mapping = new ItemMapping<TNodeLabel, LayoutAnchoringPolicy>(LayoutAnchoringPolicy.None);
                    mapping.DefaultValue = LayoutAnchoringPolicy.None;
                    _nodeLabelAnchoringPolicies = mapping;
                }
                return _nodeLabelAnchoringPolicies;
            }
            set { _nodeLabelAnchoringPolicies = LayoutExtensions.WithDefault<TNodeLabel, LayoutAnchoringPolicy>(value, LayoutAnchoringPolicy.None); }
        }


        private ItemMapping<TEdgeLabel, LayoutAnchoringPolicy> _edgeLabelAnchoringPolicies;

        /// <summary>
        /// Same lazy creation and None default as NodeAnchoringPolicies.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdgeLabel, LayoutAnchoringPolicy> EdgeLabelAnchoringPolicies
        {
            get
            {
                if (_edgeLabelAnchoringPolicies == null)
                {
                    var mapping = new ItemMapping<TEdgeLabel, LayoutAnchoringPolicy>(LayoutAnchoringPolicy.None);
                    mapping.DefaultValue = LayoutAnchoringPolicy.None;
                    _edgeLabelAnchoringPolicies = mapping;
                }
                return _edgeLabelAnchoringPolicies;
            }
            set { _edgeLabelAnchoringPolicies = LayoutExtensions.WithDefault<TEdgeLabel, LayoutAnchoringPolicy>(value, LayoutAnchoringPolicy.None); }
        }

        /// <summary>
        /// Reads the backing fields rather than the properties, so a mapping that was never read or
        /// set reaches LoadData as null instead of being created just for this call.
        /// </summary>
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            LoadData(layoutDataGraph, LayoutAnchoringStage.NodeAnchoringPolicyDataKey, _nodeAnchoringPolicies);
            LoadData(layoutDataGraph, LayoutAnchoringStage.EdgeAnchoringPolicyDataKey, _edgeAnchoringPolicies);
            LoadData(layoutDataGraph, LayoutAnchoringStage.NodeLabelAnchoringPolicyDataKey, _nodeLabelAnchoringPolicies);
            LoadData(layoutDataGraph, LayoutAnchoringStage.EdgeLabelAnchoringPolicyDataKey, _edgeLabelAnchoringPolicies);
        }
    }
}
