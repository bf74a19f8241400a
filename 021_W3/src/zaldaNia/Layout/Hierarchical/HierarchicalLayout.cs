using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Internal;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
	/// <summary>
	/// Implements hierarchic graph layout.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The hierarchical layout style produces layered drawings. The actual work is delegated to
	/// <see cref="HierarchicalLayoutCore"/>, which is wrapped by a configurable <see cref="LayoutStageStack"/>.
	/// </para>
	/// </remarks>
	public class HierarchicalLayout : ILayoutAlgorithm
	{
		private HierarchicalLayoutCore mCore;

		internal static readonly Direction DIR_DOWN = Direction.Down;

		internal LayoutGrid layoutGrid;

		/// <summary>
		/// Create a new layout algorithm instance with default parameters.
		/// </summary>
		public HierarchicalLayout()
		{
			// The stage list is assembled here, before the core exists; Prepend puts
			// OrganicVisitor first and PreferredPlacementStage second, ahead of every appended
			// stage.
			var stageStack = LayoutStages;
			// Subgraph and component stages start disabled; ComponentArrangementPolicy and the
			// layering strategy decide how separate components are layered instead.
			stageStack.Append(new SubgraphLayoutStage(null) { Enabled = false });
			stageStack.Append(new ComponentLayout(null) { Enabled = false });
			// A zero StopDuration gives the generic labeling stage no time budget of its own.
			stageStack.Append(new GenericLabeling { Enabled = true, FillEmptyScope = false, StopDuration = TimeSpan.Zero });
			stageStack.Append(new W3.LabelPositionKeeperStage { Enabled = false });
			// Orientation starts at top-to-bottom; the LayoutOrientation property reads and writes
			// this stage directly, so it must stay in the stack.
			stageStack.Append(new OrientationStage(null, LayoutOrientation.TopToBottom) { EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore });
			stageStack.Append(new FixNodeLayoutStage(DIR_DOWN));
			stageStack.Append(new GroupNodeLayerer());
			stageStack.Append(new PostProcessingStage());
			stageStack.Prepend(new W3.SubcomponentStage());
			stageStack.Prepend(new OrganicVisitor());
			mCore = new HierarchicalLayoutCore();
			// Runs once with the field defaults (Consider, Integrated) so the label stage matches
			// the properties before either setter is called.
			ConfigureLabelPlacementStageStack();
		}

		/// <summary>
		/// Gets the stage stack.
		/// </summary>
		/// <value>
		/// The configuration of the layout pipeline.
		/// </value>
		[NotNull]
		public LayoutStageStack LayoutStages { get; } = new LayoutStageStack();

		[NotNull]
		internal OrientationStage OrientationLayouter
		{
			// GetRequired means removing the OrientationStage from the stack breaks
			// LayoutOrientation.
			get { return LayoutStages.GetRequired<OrientationStage>(); }
		}

		/// <summary>
		/// Gets the component layout stage.
		/// </summary>
		/// <value>
		/// The component layout stage.
		/// </value>
		[NotNull]
		public ComponentLayout ComponentLayout
		{
			get { return LayoutStages.GetRequired<ComponentLayout>(); }
		}

		/// <summary>
		/// Gets or sets the layout orientation.
		/// </summary>
		/// <value>
		/// The desired orientation of the layout, defaults to <see cref="LayoutOrientation.TopToBottom"/>.
		/// </value>
		/// <seealso cref="OrientationStage"/>
		public LayoutOrientation LayoutOrientation
		{
			get { return OrientationLayouter.Orientation; }
			set { OrientationLayouter.Orientation = value; }
		}

		/// <summary>
		/// Gets or sets whether edge grouping is activated for this layouter.
		/// </summary>
		public bool AutomaticEdgeGrouping { get; set; }

		/// <summary>
		/// Gets or sets the behavior regarding label placement.
		/// </summary>
		/// <value>
		/// Defines behavior regarding node label placement. Defaults to <see cref="NodeLabelPlacement.Consider"/>.
		/// </value>
		/// <seealso cref="NodeLabelPlacement"/>
		public NodeLabelPlacement NodeLabelPlacement
		{
			get { return mNodeLabelPlacement; }
			set
			{
				mNodeLabelPlacement = value;
				// Every change re-derives the label stage configuration; setting the field alone
				// would leave the stage stale.
				ConfigureLabelPlacementStageStack();
			}
		}

		/// <summary>
		/// Gets or sets the behavior regarding label placement of edge labels.
		/// </summary>
		/// <value>
		/// Defines behavior with regard to label placement of edge labels. The default is <see cref="EdgeLabelPlacement.Integrated"/>.
		/// </value>
		/// <seealso cref="EdgeLabelPlacement"/>
		public EdgeLabelPlacement EdgeLabelPlacement
		{
			get { return mEdgeLabelPlacement; }
			set
			{
				mEdgeLabelPlacement = value;
				ConfigureLabelPlacementStageStack();
			}
		}

		private void ConfigureLabelPlacementStageStack()
		{
			// Only two flags reach the stage: whether edge labels are Integrated and whether node
			// labels are Consider; every other enum value maps to false.
			W3.LabelPositionKeeperStage.Configure(
				LayoutStages.Get<W3.LabelPositionKeeperStage>(),
				this.EdgeLabelPlacement == EdgeLabelPlacement.Integrated,
				this.NodeLabelPlacement == NodeLabelPlacement.Consider);
		}

		/// <summary>
		/// Gets or sets the minimum layer distance.
		/// </summary>
		/// <value>
		/// The minimum layer distance.
		/// </value>
		public double MinimumLayerDistance
		{
			get { return mMinLayerDist; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Negative minimum layer distance: " + value);
				}
				mMinLayerDist = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum node distance.
		/// </summary>
		/// <value>
		/// The minimum node-to-node distance.
		/// </value>
		public double NodeDistance
		{
			// The distance properties live on the core's calculator, so replacing Core or its
			// calculator changes what these report.
			get { return AccessDrawingDistances().NodeDistance; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Negative minimum node distance: " + value);
				}
				AccessDrawingDistances().NodeDistance = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum node-to-edge distance.
		/// </summary>
		/// <value>
		/// The minimum distance between a node and the edges that are routed close to that node.
		/// </value>
		public double NodeToEdgeDistance
		{
			get { return AccessDrawingDistances().NodeToEdgeDistance; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Negative minimum node-to-edge distance: " + value);
				}
				AccessDrawingDistances().NodeToEdgeDistance = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum edge-to-edge distance.
		/// </summary>
		/// <value>
		/// The minimum edge-to-edge distance.
		/// </value>
		public double EdgeDistance
		{
			get { return AccessDrawingDistances().EdgeDistance; }
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Negative minimum edge distance: " + value);
				}
				AccessDrawingDistances().EdgeDistance = value;
			}
		}

		[NotNull]
		private DrawingDistanceCalculator AccessDrawingDistances()
		{
			// Any other calculator type makes all four distance properties throw instead of
			// silently ignoring the value.
			if (this.Core.DrawingDistanceCalculator is DrawingDistanceCalculator distances)
			{
				return distances;
			}

			throw new InvalidOperationException(
				$"Only supports this property if an instance of {nameof(DrawingDistanceCalculator)} is used as value of the property {nameof(Core)}.{nameof(Core.DrawingDistanceCalculator)} ");
		}

		/// <summary>
		/// Gets a reference to the <see cref="HierarchicalLayoutCore"/> that actually performs the
		/// important parts of the layout.
		/// </summary>
		[NotNull]
		public HierarchicalLayoutCore Core
		{
			get => mCore;
			// Rejecting null keeps every member that dereferences Core valid.
			set => mCore = value ?? throw new ArgumentException("Core property may not be null.");
		}

		/// <summary>
		/// Gets or sets the strategy to use when the layout runs from scratch.
		/// </summary>
		/// <value>
		/// The layering strategy that assigns each node to a layer.
		/// </value>
		public LayeringStrategy FromScratchLayeringStrategy
		{
			get
			{
				// Unwraps the component wrappers the setter installs, so the getter reports the
				// inner strategy regardless of ComponentArrangementPolicy.
				var layerer = Core.FromScratchLayerAssigner;
				if (layerer is MultiComponentLayerAssigner assigner)
				{
					layerer = assigner.SingleComponentLayerAssigner;
				}
				if (layerer is AspectRatioComponentLayerAssigner ratioComponentLayerAssigner)
				{
					layerer = ratioComponentLayerAssigner.SingleComponentLayerAssigner;
				}
				if (layerer is GatherComponentLayerAssigner gatherComponentLayerAssigner)
				{
					layerer = gatherComponentLayerAssigner.GetSingleComponentLayerAssigner();
				}
				// A reranking policy outside the three cases falls through to Unknown.
				if (layerer is TopologicalLayerAssigner topologicalLayerAssigner)
				{
					switch (topologicalLayerAssigner.RerankingPolicy)
					{
						case LayerRerankingPolicy.None:
							return LayeringStrategy.HierarchicalTopmost;
						case LayerRerankingPolicy.DownShift:
							return LayeringStrategy.HierarchicalDownshift;
						case LayerRerankingPolicy.TightTree:
							return LayeringStrategy.HierarchicalTightTree;
					}
				}
				else if (layerer is WeightedLayerAssigner)
				{
					return LayeringStrategy.HierarchicalOptimal;
				}
				else if (layerer is FromSketchLayerAssigner)
				{
					return LayeringStrategy.FromSketch;
				}
				else if (layerer is GivenLayersAssigner)
				{
					return LayeringStrategy.UserDefined;
				}
				else if (layerer is BfsLayerAssigner)
				{
					return LayeringStrategy.Bfs;
				}
				// Unknown is also returned for custom assigners; the ComponentArrangementPolicy
				// setter feeds this back into the setter, which then throws.
				return LayeringStrategy.Unknown;
			}

			set
			{
				ILayerAssigner layerer;
				switch (value)
				{
					case LayeringStrategy.HierarchicalTopmost:
						layerer = new TopologicalLayerAssigner { RerankingPolicy = LayerRerankingPolicy.None };
						break;
					case LayeringStrategy.HierarchicalOptimal:
						layerer = new WeightedLayerAssigner(null);
						break;
					case LayeringStrategy.HierarchicalTightTree:
						layerer = new TopologicalLayerAssigner { RerankingPolicy = LayerRerankingPolicy.TightTree };
						break;
					case LayeringStrategy.HierarchicalDownshift:
						layerer = new TopologicalLayerAssigner { RerankingPolicy = LayerRerankingPolicy.DownShift };
						break;
					case LayeringStrategy.Bfs:
						layerer = new BfsLayerAssigner();
						// BFS layering turns off layer substructures on the core; switching to
						// another strategy later does not turn them back on.
						Core.AllowLayerSubstructures = false;
						break;
					case LayeringStrategy.FromSketch:
						// FromSketch and UserDefined install the assigner without a component
						// wrapper and force groups to be ignored, overriding any earlier
						// GroupLayeringPolicy.
						Core.FromScratchLayerAssigner = new FromSketchLayerAssigner();
						this.GroupLayeringPolicy = GroupLayeringPolicy.IgnoreGroups;
						return;
					case LayeringStrategy.UserDefined:
						Core.FromScratchLayerAssigner = new GivenLayersAssigner();
						this.GroupLayeringPolicy = GroupLayeringPolicy.IgnoreGroups;
						return;
					default:
						throw new ArgumentException("Unknown strategy: " + value);
				}
				// Compact arrangement wraps the assigner for aspect ratio; everything else wraps
				// it for multiple components.
				if (mComponentArrangement == ComponentArrangementPolicy.Compact)
				{
					var mcLayerer = new AspectRatioComponentLayerAssigner(layerer);
					Core.FromScratchLayerAssigner = mcLayerer;
				}
				else
				{
					Core.FromScratchLayerAssigner = new MultiComponentLayerAssigner(layerer);
				}
			}
		}

		/// <summary>
		/// Gets or sets the alignment policy for group nodes.
		/// </summary>
		/// <value>
		/// The default is <see cref="GroupAlignmentPolicy.Center"/>.
		/// </value>
		public GroupAlignmentPolicy GroupAlignmentPolicy
		{
			get => mGroupAlignment;
			set => mGroupAlignment = value;
		}

		/// <summary>
		/// Gets or sets the policy that defines the layering strategy for group nodes.
		/// </summary>
		/// <value>
		/// Defines how nested group nodes should be handled by the layer assignment procedure.
		/// The default is <see cref="GroupLayeringPolicy.Recursive"/>.
		/// </value>
		public GroupLayeringPolicy GroupLayeringPolicy
		{
			get => mItemMixtureCount;
			set => mItemMixtureCount = value;
		}

		/// <summary>
		/// Gets or sets the policy for arranging independent components.
		/// </summary>
		/// <value>
		/// The default is <see cref="ComponentArrangementPolicy.Topmost"/>.
		/// </value>
		/// <exception cref="ArgumentException">for invalid Policy</exception>
		public ComponentArrangementPolicy ComponentArrangementPolicy
		{
			get => mComponentArrangement;
			set
			{
				// Only the first two enum values are accepted.
				if ((int)value >= 0 && ((int)value < 2))
				{
					mComponentArrangement = value;
					// Self-assignment re-runs the strategy setter so the component wrapper matches
					// the new policy.
					FromScratchLayeringStrategy = FromScratchLayeringStrategy;
				}
				else
				{
					throw new ArgumentException("Invalid component arrangement policy: " + value);
				}
			}
		}

		/// <summary>
		/// Gets or sets an upper bound for the algorithmic runtime.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The default is <see cref="TimeSpan.MaxValue"/>.
		/// </para>
		/// </remarks>
		/// <exception cref="ArgumentException">for negative duration</exception>
		public TimeSpan StopDuration
		{
			get => mStopDuration;
			set
			{
				// Zero is allowed; only negative spans are rejected.
				if (value.Ticks < 0)
				{
					throw new ArgumentException("Negative duration");
				}
				mStopDuration = value;
			}
		}

		private TimeSpan mStopDuration = TimeSpan.MaxValue;
		private double mMinLayerDist = 20;

		private NodeLabelPlacement mNodeLabelPlacement = NodeLabelPlacement.Consider;
		private EdgeLabelPlacement mEdgeLabelPlacement = EdgeLabelPlacement.Integrated;

		/// <summary>
		/// Gets or sets the grid spacing.
		/// </summary>
		public double GridSpacing
		{
			get => mGridSpacing;
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Negative grid spacing value: " + value);
				}
				mGridSpacing = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to obey the supplied logical sketch.
		/// </summary>
		/// <value>
		/// The default is <c>false</c>.
		/// </value>
		public bool FromSketchMode { get; set; }

		/// <summary>
		/// Gets or sets the default descriptor to use for edges that do not have one set.
		/// </summary>
		[NotNull]
		public HierarchicalLayoutEdgeDescriptor DefaultEdgeDescriptor
		{
			// Created lazily so the getter never returns null.
			get => mEdgeDescriptor ?? (mEdgeDescriptor = new HierarchicalLayoutEdgeDescriptor());
			set => mEdgeDescriptor = value ?? throw new ArgumentException("Default descriptor must not be null");
		}

		/// <summary>
		/// Gets or sets the default descriptor to use for nodes that do not have one set.
		/// </summary>
		[NotNull]
		public HierarchicalLayoutNodeDescriptor DefaultNodeDescriptor
		{
			get => mNodeDescriptor ?? (mNodeDescriptor = new HierarchicalLayoutNodeDescriptor());
			set => mNodeDescriptor = value ?? throw new ArgumentException("Default descriptor must not be null");
		}

		[NotNull]
		public static Edge GetOriginalEdge([NotNull] Edge edge, [NotNull] HierarchicalLayoutContext layoutContext)
		{
			// Follows AssociatedEdge links until none is set or an edge points to itself; a longer
			// cycle would loop forever.
			Edge current = edge;
			Edge associated = layoutContext.GetEdgeContext(current).AssociatedEdge;
			while (associated != null && current != associated)
			{
				current = associated;
				associated = layoutContext.GetEdgeContext(current).AssociatedEdge;
			}
			return current;
		}

		private static void AssignGridSequenceIndices(LayoutGraph graph)
		{
			// Without column data this does nothing and lane indices stay as they are.
			IMapper<Node, LayoutGrid.Column> laneMapper = graph.Context.GetItemData<LayoutGrid.Column>(HierarchicalLayoutCore.ColumnDataKey);
			if (laneMapper == null)
			{
				return;
			}
			
			IMapper<Node, W3.GridRowColumnOrderer.RowColumnPosition> columnDescriptorMapper = graph.CreateNodeDataMap<W3.GridRowColumnOrderer.RowColumnPosition>();
			IDictionary<LayoutGrid.Column, W3.GridRowColumnOrderer.RowColumnPosition> laneMap = new Dictionary<LayoutGrid.Column, W3.GridRowColumnOrderer.RowColumnPosition>();
			YList<LayoutGrid.Column> laneList = new YList<LayoutGrid.Column>();
			bool hasFreeLane = false;

			foreach (Node node in graph.Nodes)
			{
				LayoutGrid.Column lane = laneMapper[node];
				if (lane != null)
				{
					W3.GridRowColumnOrderer.RowColumnPosition desc;
					// All nodes of one lane share a single descriptor, so sorting moves the lane
					// as a whole.
					if (!laneMap.ContainsKey(lane))
					{
						laneList.Add(lane);
						desc = new W3.GridRowColumnOrderer.RowColumnPosition(0, !lane.IndexFixed);
						columnDescriptorMapper[node] = desc;
						laneMap[lane] = desc;
					}
					else
					{
						desc = laneMap[lane];
						columnDescriptorMapper[node] = desc;
					}
					// If every lane is fixed, no sorting happens and the grid indices are left
					// untouched.
					hasFreeLane = hasFreeLane || !lane.IndexFixed;
				}
			}

			if (hasFreeLane)
			{
				// Free lanes sort ahead of fixed ones, and free lanes compare with each other by
				// their own ordering; e.g. free A, free B, fixed C gets indices 0, 1, 2 before the
				// node sort.
				laneList.Sort((LayoutGrid.Column laneDescriptor1, LayoutGrid.Column laneDescriptor2) => {
					if (laneDescriptor1.IndexFixed)
					{
						return laneDescriptor2.IndexFixed ? 0 : 1;
					}
					if (laneDescriptor2.IndexFixed)
					{
						return -1;
					}
					else
					{
						return laneDescriptor1.CompareTo(laneDescriptor2);
					}
				});
				int @fixed = 0;
				foreach (LayoutGrid.Column lane in laneList)
				{
					laneMap[lane].r532(@fixed++);
				}
				// The node sort may reorder sequence indices; the results are written back as each
				// lane's integral grid index.
				W3.GridRowColumnOrderer.Hbh(graph, columnDescriptorMapper, 5, W3.GridOrderCriterion.wbC);
				foreach (Node node in graph.Nodes)
				{
					LayoutGrid.Column lane = laneMapper[node];
					if (lane != null)
					{
						W3.GridRowColumnOrderer.RowColumnPosition desc = columnDescriptorMapper[node];
						lane.SetIndex(desc.o53W());
					}
				}
			}
			
			// Frees the temporary node map, also reached when there are no free lanes.
			graph.DisposeDataMap(columnDescriptorMapper);
		}

		/// <summary>
		/// Applies the layout to the graph.
		/// </summary>
		/// <param name="graph">The graph.</param>
		public virtual void ApplyLayout([NotNull] LayoutGraph graph)
		{
			// The preferred placement stage needs this instance while the stack runs.
			LayoutStages.Get<W3.SubcomponentStage>().hierarchicalLayout = this;

			W3.RestoreTokenCore result = new W3.RestoreTokenCore();
			// MaxValue means no limit, so no timeout is started.
			if (StopDuration < TimeSpan.MaxValue)
			{
				LayoutAbortController controller = graph.Context.LayoutAbortController;
				result.AddAction(controller.registerStopTime(StopDuration));
			}

			result.AddToken(W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, NodeLabelPlacement, EdgeLabelPlacement));

			LayoutStageStack.LinkCoreLayouts(this.LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);
			// Undoes what was set up for this run, including the timeout and the main stack
			// result.
			result.Restore();
		}

		/// <summary>
		/// Internal interface for applying the layout outside the main stack.
		/// </summary>
		/// <param name="graph">The graph.</param>
		protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
		{
			layoutGrid = graph.GetLayoutGrid();
			// Grid indices must be settled before the core lays out.
			AssignGridSequenceIndices(graph);

			//push a new layer upon the layout context to mark all layout data as 'temporary'
			//this data will be reverted on 'PopLayer()'
			graph.Context.PushLayer(null);

			// DoLayout runs before the descriptor mappings below are added, so it cannot see them.
			Core.DoLayout(graph, this);

			LayoutStages.Get<PostProcessingStage>()?.SetIncomplete(Core.StopAfterLayering || Core.StopAfterSequencing);

			IMapper<Edge, HierarchicalLayoutEdgeDescriptor> oldedgeDescriptors = graph.Context.GetItemData<HierarchicalLayoutEdgeDescriptor>(EdgeDescriptorDataKey);
			IMapper<Edge, HierarchicalLayoutEdgeDescriptor> newEdgeDescriptors = CreateNormalizedDescriptorMapper(graph, oldedgeDescriptors);
			// Edges with no descriptor get DefaultEdgeDescriptor; the normalized map is preferred
			// when it exists.
			graph.Context.AddItemData(EdgeDescriptorDataKey, edge => {
				var descriptor = (newEdgeDescriptors ?? oldedgeDescriptors)?[edge];
				return descriptor ?? DefaultEdgeDescriptor;
			});
			IMapper<Node, HierarchicalLayoutNodeDescriptor> oldnodeDescriptors = graph.Context.GetItemData<HierarchicalLayoutNodeDescriptor>(NodeDescriptorDataKey);
			graph.Context.AddItemData(NodeDescriptorDataKey, node => (oldnodeDescriptors != null ? oldnodeDescriptors[node] : null) ?? DefaultNodeDescriptor);
			// Outside sketch mode, incremental hints and alternative bounds and paths are hidden,
			// and an extra layer is pushed that the finally block pops first.
			if (!FromSketchMode)
			{
				graph.Context.HideItemData<IncrementalNodeHint>(IncrementalNodeHintsDataKey);
				graph.Context.HideItemData<IncrementalEdgeHint>(IncrementalEdgeHintsDataKey);
				graph.Context.HideItemData<zaldaNia.Geometry.IRectangle>(AlternativeGroupBoundsDataKey);
				graph.Context.HideItemData<IEnumerable<PointD>>(AlternativeEdgePathDataKey);
				graph.Context.PushLayer(null);
			}
			try
			{
				Core.DoActualLayout(graph);
			}
			finally
			{
				// Runs even when layout throws so both pushed layers are popped in reverse order.
				Core.Finish(graph, this);
				if (!FromSketchMode)
				{
					graph.Context.PopLayer();
				}
				// revert our temporary layout data
				graph.Context.PopLayer();
			}
		}

		private IMapper<Edge, HierarchicalLayoutEdgeDescriptor> CreateNormalizedDescriptorMapper(LayoutGraph graph, IMapper<Edge, HierarchicalLayoutEdgeDescriptor> edgeDescriptors)
		{
			// With no per-edge data and a default that needs no change, null means the original
			// mapping is used.
			if (edgeDescriptors == null && !ShouldNormalizeDescriptor(DefaultEdgeDescriptor.RoutingStyleDescriptor))
			{
				return null;
			}
			IMapper<Edge, HierarchicalLayoutEdgeDescriptor> normalizedDescriptorMapper = zaldaNia.Utils.Mappers.CreateEdgeMapper<HierarchicalLayoutEdgeDescriptor>();
			bool normalizedExists = false;

			foreach (Edge edge in graph.Edges)
			{
				HierarchicalLayoutEdgeDescriptor hld = edgeDescriptors != null ? edgeDescriptors[edge] : null;
				if (hld == null)
				{
					hld = DefaultEdgeDescriptor;
				}
				if (ShouldNormalizeDescriptor(hld.RoutingStyleDescriptor))
				{
					normalizedExists = true;
					// Edges with any Curved routing style get a copy, so the caller's shared
					// descriptor is not altered.
					normalizedDescriptorMapper[edge] = hld.CreateCopy();
				}
				else
				{
					normalizedDescriptorMapper[edge] = hld;
				}
			}
			
			// When no edge needs a copy, null keeps the original mapping.
			return normalizedExists ? normalizedDescriptorMapper : null;
		}

		private static bool ShouldNormalizeDescriptor(RoutingStyleDescriptor rsd)
		{
			return
				rsd.DefaultRoutingStyle == RoutingStyle.Curved ||
				rsd.SelfLoopRoutingStyle == RoutingStyle.Curved ||
				rsd.SameLayerEdgeRoutingStyle == RoutingStyle.Curved ||
				rsd.BackLoopRoutingStyle == RoutingStyle.Curved ||
				rsd.GroupedEdgeRoutingStyle == RoutingStyle.Curved;
		}

		/// <summary>
		/// Gets the coordinate assigner used by this layouter.
		/// </summary>
		/// <value>
		/// The coordinate assigner.
		/// </value>
		/// <exception cref="InvalidOperationException">If the current <see cref="HierarchicalLayoutCore.CoordinateAssigner"/> is not a <see cref="CoordinateAssigner"/>.</exception>
		[NotNull]
		public CoordinateAssigner CoordinateAssigner
		{
			// Throws rather than returning null when the core uses another assigner type.
			get => Core.CoordinateAssigner as CoordinateAssigner ??
				   throw new InvalidOperationException(
					   $"Can only access node placer via convenience property {nameof(CoordinateAssigner)} if it is of type {nameof(CoordinateAssigner)}");
		}

		private HierarchicalLayoutEdgeDescriptor mEdgeDescriptor;

		private HierarchicalLayoutNodeDescriptor mNodeDescriptor;

		/// <summary>
		/// Key for the crossing costs of edges.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<double> EdgeCrossingCostDataKey = W3.LayoutDataKeys.HierarchicalEdgeCrossingCostDataKey;

		/// <summary>
		/// Key for the priorities of critical edges.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<double> CriticalEdgePriorityDataKey = W3.LayoutDataKeys.HierarchicalCriticalEdgePriorityDataKey;

		/// <summary>
		/// Key for the costs of crossing the border of a group node.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<double> GroupBorderCrossingCostDataKey = W3.LayoutDataKeys.HierarchicalGroupBorderCrossingCostDataKey;

		/// <summary>
		/// Key for the thicknesses of edges.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<double> EdgeThicknessDataKey = W3.LayoutDataKeys.HierarchicalEdgeThicknessDataKey;

		/// <summary>
		/// Key for the grid component descriptors of edges.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<GridComponentDescriptor> GridComponentDescriptorDataKey =
			W3.LayoutDataKeys.HierarchicalGridComponentDescriptorDataKey;

		/// <summary>
		/// Key for the hints that specify how nodes are integrated into the current layout.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<IncrementalNodeHint> IncrementalNodeHintsDataKey = W3.LayoutDataKeys.HierarchicalIncrementalNodeHintsDataKey;

		/// <summary>
		/// Key for the hints that specify how edges are integrated into the current layout.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<IncrementalEdgeHint> IncrementalEdgeHintsDataKey =
			W3.LayoutDataKeys.HierarchicalIncrementalEdgeHintsDataKey;

		/// <summary>
		/// Key for the resulting layer indices of nodes.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<int?> LayerIndexResultDataKey = W3.LayoutDataKeys.HierarchicalLayerIndexResultDataKey;

		/// <summary>
		/// Key for the resulting sequence indices of nodes.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<int?> SequenceIndexResultDataKey =
			W3.LayoutDataKeys.HierarchicalSequenceIndexResultDataKey;

		/// <summary>
		/// Key for alternative bounds of group nodes.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<zaldaNia.Geometry.IRectangle> AlternativeGroupBoundsDataKey =
			W3.LayoutDataKeys.HierarchicalAlternativeGroupBoundsDataKey;

		/// <summary>
		/// Key for alternative paths of edges.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<IEnumerable<PointD>> AlternativeEdgePathDataKey =
			W3.LayoutDataKeys.HierarchicalAlternativeEdgePathDataKey;

		/// <summary>
		/// Key that marks folder nodes.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<bool> FolderNodesDataKey = W3.LayoutDataKeys.HierarchicalFolderNodesDataKey;

		/// <summary>
		/// Key for the subcomponent descriptors of nodes.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<SubcomponentDescriptor>
			SubcomponentDescriptorDataKey = W3.LayoutDataKeys.HierarchicalSubcomponentDescriptorDataKey;

		/// <summary>
		/// Key that marks nodes whose ports are assigned uniformly.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<bool> UniformPortAssignmentGroupsDataKey =
			W3.LayoutDataKeys.HierarchicalUniformPortAssignmentGroupsDataKey;

		/// <summary>
		/// Key that marks tabular groups.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<bool> TabularGroupsDataKey = W3.LayoutDataKeys.HierarchicalTabularGroupsDataKey;

		/// <summary>
		/// Key for the comparisons that sort the children of tabular groups.
		/// </summary>
		/// <remarks>
		/// See <see cref="TabularGroupsDataKey" />.
		/// </remarks>
		[NotNull]
		public static readonly NodeDataKey<Comparison<Node>>
			TabularGroupChildComparisonDataKey = W3.LayoutDataKeys.HierarchicalTabularGroupChildComparisonDataKey;

		/// <summary>
		/// Key for the descriptors of edges.
		/// </summary>
		/// <seealso cref="HierarchicalLayoutEdgeDescriptor"/>
		[NotNull]
		public static readonly EdgeDataKey<HierarchicalLayoutEdgeDescriptor>
			EdgeDescriptorDataKey = W3.LayoutDataKeys.EdgeDescriptor;

		/// <summary>
		/// Key for the descriptors of nodes.
		/// </summary>
		/// <remarks>
		/// Nodes without a descriptor use the <see cref="DefaultNodeDescriptor"/>.
		/// </remarks>
		/// <seealso cref="HierarchicalLayoutNodeDescriptor"/>
		[NotNull]
		public static readonly NodeDataKey<HierarchicalLayoutNodeDescriptor>
			NodeDescriptorDataKey = W3.LayoutDataKeys.NodeDescriptor;

		/// <summary>
		/// For internal usage.
		/// </summary>
		[NotNull]
		internal static readonly NodeDataKey<LayoutItemInfo> NodeInfoDataKey = W3.LayoutDataKeys.NodeInfo;

		/// <summary>
		/// For internal usage.
		/// </summary>
		[NotNull]
		internal static readonly NodeDataKey<LayoutItemInfo> AuxiliaryNodeInfoDataKey = W3.LayoutDataKeys.AuxiliaryNodeInfo;

		/// <summary>
		/// For internal usage.
		/// </summary>
		[NotNull]
		internal static readonly EdgeDataKey<LayoutItemInfo> EdgeInfoDataKey = W3.LayoutDataKeys.EdgeInfo;
		private double mGridSpacing;

		private GroupAlignmentPolicy mGroupAlignment = GroupAlignmentPolicy.Center;
		private ComponentArrangementPolicy mComponentArrangement =
			ComponentArrangementPolicy.Topmost;
		private GroupLayeringPolicy mItemMixtureCount = GroupLayeringPolicy.Recursive;
	}
}
