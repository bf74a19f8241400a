namespace zaldaNia.Layout.Router
{
	using zaldaNia.Utils;
	using zaldaNia.Layout.Graph;

	using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;
	using CanBeNullAttribute = zaldaNia.Annotations.CanBeNullAttribute;

	using LayoutInternals;

	/// <summary>
	/// Calculates curved routes for all edges, while the node layout is preserved.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Edge and node labels are taken into account depending on <see cref="EdgeLabelPlacement"/> and
	/// <see cref="NodeLabelPlacement"/>.
	/// </para>
	/// <para>
	/// The routing options can be set for each edge via
	/// <see cref="P:zaldaNia.Layout.Router.CurveRoutingStage.EdgeDescriptorDataKey"/>.
	/// </para>
	/// </remarks>
	public class CurveRoutingStage : LayoutStageBase
	{
        private BasicEdgeLabelPlacement edgeLabelPlacement = BasicEdgeLabelPlacement.Consider;
        private BasicNodeLabelPlacement nodeLabelPlacement = BasicNodeLabelPlacement.Consider;

        /// <summary>
        /// Gets or sets a value indicating how this layout stage will place edge labels.
        /// </summary>
        public BasicEdgeLabelPlacement EdgeLabelPlacement
        {
            get { return this.edgeLabelPlacement; }
            set { this.edgeLabelPlacement = value; }
        }

        /// <summary>
        /// Returns whether edge labels are considered.
        /// </summary>
        /// <returns><code>true</code> if edge labels shall be respected, <code>false</code> otherwise</returns>
        internal bool ConsiderEdgeLabels()
        {
            return EdgeLabelPlacement == BasicEdgeLabelPlacement.Consider;
        }

        /// <summary>
        /// Gets or sets a value indicating how this layout stage will handle node labels.
        /// </summary>
        public BasicNodeLabelPlacement NodeLabelPlacement
        {
            get { return this.nodeLabelPlacement; }
            set { this.nodeLabelPlacement = value; }
        }

        /// <summary>
        /// Returns whether node labels are considered.
        /// </summary>
        /// <returns><code>true</code> if node labels shall be respected, <code>false</code> otherwise</returns>
        internal bool ConsiderNodeLabels()
        {
            return NodeLabelPlacement == BasicNodeLabelPlacement.Consider;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:zaldaNia.Layout.Router.CurveRoutingStage"/> class.
        /// </summary>
        /// <param name="coreLayout">
        /// The decorated core layout, or <see langword="null" />.
        /// </param>
        public CurveRoutingStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
            : base(coreLayout)
        {
            // Every stage starts with its own default descriptor, so edges without an entry under
            // EdgeDescriptorDataKey always get a configuration.
            defaultEdgeDescriptor = new CurveRoutingEdgeDescriptor();
        }
        /// <summary>
        /// Connection configuration for all edges for which no <see cref="P:zaldaNia.Layout.Router.CurveRoutingStage.EdgeDescriptorDataKey"/> has been set.
        /// </summary>
        [NotNull]
        public CurveRoutingEdgeDescriptor DefaultEdgeDescriptor
        {
            get { return defaultEdgeDescriptor; }
            set {
                // A null value is rejected here, so GetDescriptor can always fall back to a
                // non-null default.
                if (value == null) {
                    throw new System.ArgumentException("The given default curve edge descriptor is null.");
                }
                defaultEdgeDescriptor = value;
            }
        }

        /// <summary>
        /// Data key for edge specific configuration.
        /// <para>
        /// Edges for which no descriptor is registered use the <see cref="DefaultEdgeDescriptor"/>.
        /// </para>
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<CurveRoutingEdgeDescriptor> EdgeDescriptorDataKey = RouterKeys.CurveEdgeDescriptorDataKey;


        private CurveRoutingEdgeDescriptor defaultEdgeDescriptor;
        /// <summary>
        /// Routes the edges of the given graph, preparing label information first if it is missing.
        /// </summary>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            LayoutRunner a = new LayoutRunner();
            // The graph is checked before the empty-edge return, so an invalid graph is reported
            // even when there are no edges.
            this.CheckGraph(graph);

            if (graph.Edges.Count == 0) {
                return;
            }

            a.router = new CurveRouter(this, graph);

            // If either kind of label info is missing, the routing runs inside a LabelPositionKeeperStage as
            // its core layout, which then provides the label data for it.
            if (graph.Context.GetItemData<W3.EQJ[]>(W3.LabelPositionKeeperStage.EdgeLabelPositionsDataKey) == null
                || graph.Context.GetItemData<W3.EQJ[]>(W3.LabelPositionKeeperStage.NodeLabelPositionsDataKey) == null) {
                var te3 = new W3.LabelPositionKeeperStage();
                te3.SetStoreEdgeLabels(ConsiderEdgeLabels());
                te3.SetRestoreEdgeLabels(ConsiderEdgeLabels());
                te3.SetStoreNodeLabels(ConsiderNodeLabels());
                // Group node labels are always left out here, whatever NodeLabelPlacement is set
                // to.
                te3.SetRestoreNodeLabels(false);
                te3.CoreLayout = LayoutStageStack.CreateStage(a.Run, null);
                te3.ApplyLayout(graph);
            } else {
                a.router.Route();
            }
        }

		private class CurveRouter : CurveRouterBase
		{
			private readonly IMapper<Edge, CurveRoutingEdgeDescriptor> descriptors;
			private readonly CurveRoutingStage stage;

			public CurveRouter(CurveRoutingStage a, LayoutGraph b)
                : base(b)
            {
				this.stage = a;
				// The descriptor mapper is read once when the router is created; a mapper
				// registered later is not seen.
				descriptors = b.Context.GetItemData<CurveRoutingEdgeDescriptor>(
					CurveRoutingStage.EdgeDescriptorDataKey
				);
			}

			public override void Route()
			{
				this.Prepare();

				IMapper<Edge, bool> mapper = RoutedGraph.Context.GetItemData<bool>(zaldaNia.Layout.LayoutKeys.RouteEdgesDataKey);
				YList<Edge> yList = new YList<Edge>();
				IMapper<Edge, object> group;
				foreach (zaldaNia.Layout.Graph.Edge edge in RoutedGraph.Edges) {
					// Without a RouteEdgesDataKey mapper every edge is routed; with one, only the
					// edges mapped to true are routed.
					if (mapper != null && !mapper[edge]) {
						continue;
					}
					this.RegisterEdge(edge);
					yList.Add(edge);
				}

				// Labels are prepared only after all edges are registered, so only the edges being
				// routed have their labels added.
				if (this.stage.ConsiderEdgeLabels()) {
					this.PrepareLabels();
					this.AddEdgeLabels(yList);
				}

				IMapper<Edge, object> group2 = RoutedGraph.Context.GetItemData<object>(zaldaNia.Layout.LayoutKeys.SourceEdgeGroupIdDataKey);
				group = RoutedGraph.Context.GetItemData<object>(zaldaNia.Layout.LayoutKeys.TargetEdgeGroupIdDataKey);

				// Edge grouping applies when either source or target group ids are given; the
				// missing mapper is passed as null.
				if (group2 != null || group != null) {
					this.AssignEdgeGroups(yList, group2, group);
				}

				base.Route();
			}

			protected override double GetMinimumFirstSegmentLength(zaldaNia.Layout.Graph.Edge a)
			{
				return this.GetDescriptor(a).MinimumFirstSegmentLength;
			}

			protected override double GetMinimumLastSegmentLength(zaldaNia.Layout.Graph.Edge a)
			{
				return this.GetDescriptor(a).MinimumLastSegmentLength;
			}

			protected override double GetMinimumEdgeDistance(zaldaNia.Layout.Graph.Edge a)
			{
				return this.GetDescriptor(a).MinimumEdgeDistance;
			}

			protected override double GetMinimumNodeToEdgeDistance(zaldaNia.Layout.Graph.Node a)
			{
				// Node-specific spacing is always 0 here, so node clearance comes only from each
				// edge's descriptor.
				return 0;
			}

			protected override double GetMinimumNodeToEdgeDistance(zaldaNia.Layout.Graph.Edge a)
			{
				return this.GetDescriptor(a).MinimumNodeToEdgeDistance;
			}

			protected override bool ShouldCreateControlPoints(zaldaNia.Layout.Graph.Edge a)
			{
				return this.GetDescriptor(a).CreateControlPoints;
			}

			protected override bool IsRoutable(zaldaNia.Layout.Graph.Edge a)
			{
				return this.IsRegistered(a);
			}

			protected override bool AllowsShortcuts(zaldaNia.Layout.Graph.Edge a, bool b)
			{
				// When the flag is true, shortcuts are never allowed, whatever the descriptor
				// says.
				if (b) return false;

				return this.GetDescriptor(a).CurveShortcuts;
			}

			protected override double GetUTurnSymmetry(zaldaNia.Layout.Graph.Edge a)
			{
				return this.GetDescriptor(a).CurveUTurnSymmetry;
			}

			protected override CurveConnectionStyle GetConnectionStyle(zaldaNia.Layout.Graph.Edge a, bool b)
			{
				CurveRoutingEdgeDescriptor configuration = this.GetDescriptor(a);
			    return b ? configuration.SourceCurveConnectionStyle : configuration.TargetCurveConnectionStyle;
			}

			private CurveRoutingEdgeDescriptor GetDescriptor(zaldaNia.Layout.Graph.Edge a)
            {
				if (this.descriptors == null) {
					return this.stage.DefaultEdgeDescriptor;
				}
				// A missing data map and an edge with no entry both fall back to the default
				// descriptor.
				return this.descriptors[a] ?? stage.DefaultEdgeDescriptor;
			}

			protected override W3.EQJ[] GetLabelInfos(zaldaNia.Layout.Graph.Node a)
			{
				// Returning null here turns off node label handling in the base router when labels
				// are not considered.
				if (!this.stage.ConsiderNodeLabels())
				{
					return null;
				}
				return base.GetLabelInfos(a);
			}

			protected override W3.EQJ[] GetLabelInfos(zaldaNia.Layout.Graph.Edge a)
			{
				if (!this.stage.ConsiderEdgeLabels())
				{
					return null;
				}
				return base.GetLabelInfos(a);
			}
		}

		/// <summary>
		/// This holds the router so that Route can be passed as a delegate to the core layout built
		/// by LayoutStageStack.
		/// </summary>
		private sealed class LayoutRunner
		{
			public CurveRouter router;

			internal void Run(LayoutGraph graph)
			{
				router.Route();
			}
		}

		/// <summary>
		/// Reports a missing graph before any routing starts.
		/// </summary>
		private void CheckGraph(LayoutGraph graph)
		{
			if (graph == null)
			{
				throw new System.ArgumentNullException(nameof(graph));
			}
		}
	}
}
