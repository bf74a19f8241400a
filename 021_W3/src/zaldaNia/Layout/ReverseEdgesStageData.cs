using zaldaNia.Utils;
using zaldaNia.Layout.Router;
using zaldaNia.Annotations;

namespace zaldaNia.Layout
{
    /// <summary>
    /// A class that handles input and output for <see cref="T:zaldaNia.Layout.ReverseEdgesStage" />.
    /// </summary>
    public sealed class ReverseEdgesStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
        where TNode : class
        where TEdge : class
        where TNodeLabel : class
        where TEdgeLabel : class
    {
        EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> scope;
        ItemMapping<TEdge, object> sourceGrpIds;
        ItemMapping<TEdge, object> targetGrpIds;
        PortData<TNode, TEdge, TNodeLabel, TEdgeLabel> ports;

        /// <summary>
        /// Gets the data that specifies which edges are reversed.
        /// Set `true` for an edge to indicate that this edge should be
        /// reversed. The value `false` has the meaning that the
        /// edge may not be reversed.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property provides a convenient way to define the scope of this
        /// stage by providing specific values for arbitrary items.
        /// </para>
        /// </remarks>
        [NotNull]
        public EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> Scope
        {
            // Created on first read; the lambdas map the scope's included items to true and the
            // others to false.
            get { return scope ?? (scope = new EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool>(ReverseEdgesStage.AffectedEdgesDataKey, () => true, () => false)); }
        }

        /// <summary>
        /// Gets or sets the mapping from edges to their source group ids.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, object> SourceGroupIds
        {
            get { return sourceGrpIds ?? (sourceGrpIds = new ItemMapping<TEdge, object>(null)); }
            set { sourceGrpIds = value; }
        }

        /// <summary>
        /// Gets or sets the mapping from edges to their target group ids.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, object> TargetGroupIds
        {
            get { return targetGrpIds ?? (targetGrpIds = new ItemMapping<TEdge, object>(null)); }
            set { targetGrpIds = value; }
        }

        /// <summary>
        /// Gets or sets the port related data to use during the layout execution.
        /// </summary>
        [NotNull]
        public PortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
        {
            get { return ports ?? (ports = new PortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
            set { ports = value; }
        }

        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            // Unset properties add no data, so the stage sees the key as unregistered and reverses
            // every edge.
            if (scope != null)
            {
                scope.Apply(layoutDataGraph);
            }
            LoadData(layoutDataGraph, LayoutKeys.SourceEdgeGroupIdDataKey, sourceGrpIds);
            LoadData(layoutDataGraph, LayoutKeys.TargetEdgeGroupIdDataKey, targetGrpIds);
            if (ports != null)
            {
                ports.Apply(layoutDataGraph);
            }
        }
    }
}
