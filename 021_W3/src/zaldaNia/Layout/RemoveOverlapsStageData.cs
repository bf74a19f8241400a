using zaldaNia.Utils;
using zaldaNia.Annotations;

namespace zaldaNia.Layout
{
    /// <summary>
    /// A class that handles <see cref="T:zaldaNia.Layout.RemoveOverlapsStage" /> input and output.
    /// </summary>
    public class RemoveOverlapsStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
        where TNode : class
        where TEdge : class
        where TNodeLabel : class
        where TEdgeLabel : class
    {
        ItemMapping<TNode, double> minimumNodeDistances;
        ItemCollection<TNode> fixedNodes;

        /// <summary>
        /// The minimum distance of any two nodes to be considered in overlap removal.
        /// More specific minimum node distances for individual nodes could be set in <see cref="M:zaldaNia.Layout.RemoveOverlapsStageData`4.get_MinimumNodeDistances" />
        /// </summary>
        /// <value>The default value is <c>0</c>.</value>
        [NotNull]
        public ItemMapping<TNode, double> MinimumNodeDistances
        {
            // Created on first read, defaulting every node to distance 0.
            get { return minimumNodeDistances ?? (minimumNodeDistances = new ItemMapping<TNode, double>(0)); }
            set { minimumNodeDistances = value; }
        }

        /// <summary>
        /// Gets or sets the nodes that should remain at their initial position.
        /// </summary>
        [NotNull]
        public ItemCollection<TNode> FixedNodes
        {
            get { return fixedNodes ?? (fixedNodes = new ItemCollection<TNode>()); }
            set { fixedNodes = value; }
        }

        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            // The fields are passed directly, so properties never read stay unregistered rather
            // than registering empty defaults.
            LoadData(layoutDataGraph, RemoveOverlapsStage.FixedNodeDataKey, fixedNodes);
            LoadData(layoutDataGraph, RemoveOverlapsStage.MinimumDistanceDataKey, minimumNodeDistances);
        }
    }
}
