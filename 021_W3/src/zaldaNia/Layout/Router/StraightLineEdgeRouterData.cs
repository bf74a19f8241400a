namespace zaldaNia.Layout.Router
{
    /// <summary>
    /// Provides input data that can be mapped to a graph for the execution of a
    /// <see cref="StraightLineEdgeRouter"/>.
    /// This class is essentially a convenient combination of a
    /// <see cref="EdgeScopeData{TNode,TEdge,TNodeLabel,TEdgeLabel,TBoolean}"/>
    /// (for <see cref="LayoutKeys.RouteEdgesDataKey"/>) and a
    /// <see cref="BasicPortData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/> for the port candidates.
    /// </summary>
    /// <typeparam name="TNode">the node item type</typeparam>
    /// <typeparam name="TEdge">the edge item type</typeparam>
    /// <typeparam name="TNodeLabel">the node label item type</typeparam>
    /// <typeparam name="TEdgeLabel">the edge label item type</typeparam>
    /// <seealso cref="EdgeScopeData{TNode,TEdge,TNodeLabel,TEdgeLabel,TBoolean}"/>
    /// <seealso cref="BasicPortData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/>
    public sealed class StraightLineEdgeRouterData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
    {
        private EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> scopeField;

        private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> portsField;

        /// <summary>Gets a data provider that directly operates on
        /// <see cref="LayoutKeys.RouteEdgesDataKey"/> to set the edges that should be routed
        /// by the <see cref="StraightLineEdgeRouter"/>.
        /// </summary>
        /// <seealso cref="EdgeScopeData{TNode,TEdge,TNodeLabel,TEdgeLabel,TBoolean}.Edges"/>
        [global::zaldaNia.Annotations.NotNull]
        public EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> Scope
        {
            get
            {
                // Created lazily on first access. The two delegates give true for edges in scope
                // and false for the rest, and they fill the route-edges key the router reads.
                return scopeField ?? (scopeField = new EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool>(LayoutKeys.RouteEdgesDataKey, () => true, () => false));
            }
        }

        /// <summary>Gets or sets the port data which is used by the
        /// <see cref="PortPlacementStage"/> that is employed by the
        /// <see cref="StraightLineEdgeRouter"/>.
        /// </summary>
        [global::zaldaNia.Annotations.NotNull]
        public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
        {
            get
            {
                // Created lazily, so the getter never returns null even after null is assigned
                // through the setter.
                return portsField ?? (portsField = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
            }

            set
            {
                // Replacing the instance drops the port data configured on the previous one.
                portsField = value;
            }
        }

        /// <summary>
        /// Only instances that have already been created hold caches, so fields that were never
        /// accessed are skipped.
        /// </summary>
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            scopeField?.Apply(layoutDataGraph);
            portsField?.Apply(layoutDataGraph);
        }
    }
}
