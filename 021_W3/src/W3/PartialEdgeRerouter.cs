/*
 * Reroutes a chosen subset of edges during area layouts. The constructor reads and hides any
 * existing port candidate data, pushes a context layer and builds an EdgeEndRoutingData for every
 * edge. RouteEdges registers temporary route flags and port candidate maps for the given edges and
 * can add a node covering the model rectangle. It then fills the shared AreaEdgeRoutingData, runs
 * the routing algorithm and removes all temporary items again. Release must be the last call,
 * since it pops the layer, restores the hidden data and drops the graph.
 */
using System;
using zaldaNia.Layout;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using System.Collections.Generic;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Partial;
using zaldaNia.Layout.Router;
using PartialRoutingStyle = zaldaNia.Layout.Partial.RoutingStyle;
using RouterRoutingStyle = zaldaNia.Layout.Router.RoutingStyle;

namespace W3
{
	internal sealed class PartialEdgeRerouter
	{
		/// <summary>
		/// Reuses one EdgeRouter across calls. WNiG sets the style and label options, and
		/// RouteEdges applies settings and edge descriptors that change per call.
		/// </summary>
		internal sealed class EdgeRouterAlgorithm : IAreaEdgeRouter
		{
			private readonly zaldaNia.Layout.Router.EdgeRouter router;

			internal EdgeRouterAlgorithm()
			{
				router = new zaldaNia.Layout.Router.EdgeRouter(null);
			}
			public void WNiG(AreaEdgeRoutingData mergedConfig)
			{
				EdgeRouterEdgeDescriptor defaultEdgeDescriptor = router.DefaultEdgeDescriptor;
				// Every style other than octilinear, including straight line and automatic, is
				// routed orthogonally.
				if (mergedConfig.s2d2() == PartialRoutingStyle.Octilinear)
				{
					defaultEdgeDescriptor.RoutingStyle = RouterRoutingStyle.Octilinear;
				}
				else
				{
					defaultEdgeDescriptor.RoutingStyle = RouterRoutingStyle.Orthogonal;
				}
				router.EdgeLabelPlacement = (mergedConfig.e2dM() ? EdgeRouterEdgeLabelPlacement.Optimized : EdgeRouterEdgeLabelPlacement.Keep);
				router.NodeLabelPlacement = (mergedConfig.G2dR() ? EdgeRouterNodeLabelPlacement.Optimized : EdgeRouterNodeLabelPlacement.Keep);
				router.MinimumNodeToEdgeDistance = 5.0;
			}
			public void RouteEdges(AreaEdgeRoutingData configuration)
			{
				LayoutGraph layoutGraph = configuration.P2dl();
				router.StopDuration = configuration.M2dN();
				// The cost is only overwritten, never reset, so a value of 10 set by an earlier
				// call with p2d8 false stays in place on later calls where the graph has no
				// margins.
				if (configuration.p2d8())
				{
					if (NodeMarginSupport.HasMargins(layoutGraph))
					{
						// The higher node distance cost applies only when the NodeMarginSupport check passes;
						// otherwise the router's current value is kept.
						router.DefaultEdgeDescriptor.EdgeRouterCosts.MinimumNodeToEdgeDistanceCost = 50.0;
					}
				}
				else
				{
					router.DefaultEdgeDescriptor.EdgeRouterCosts.MinimumNodeToEdgeDistanceCost = 10.0;
				}
				IMapper<Edge, EdgeRouterEdgeDescriptor> edgeRouterEdgeDescriptors = layoutGraph.CreateEdgeDataMap<EdgeRouterEdgeDescriptor>();
				// Any descriptor map registered earlier is saved before being replaced, so it can
				// be put back after routing.
				IMapper<Edge, EdgeRouterEdgeDescriptor> previousDescriptors = layoutGraph.Context.GetItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);
				layoutGraph.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, edgeRouterEdgeDescriptors);
				EdgeRouterEdgeDescriptor defaultEdgeDescriptor = router.DefaultEdgeDescriptor;
				foreach (EdgeEndRoutingData item in configuration.B2dX())
				{
					EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor = defaultEdgeDescriptor.CreateCopy();
					// The edge is never required to have a longer end segment than it already has.
					// For example, a default of 10 and a current first segment of 4 give 4.
					edgeRouterEdgeDescriptor.MinimumFirstSegmentLength = Math.Min(defaultEdgeDescriptor.MinimumFirstSegmentLength, item.GetFirstSegmentLength());
					edgeRouterEdgeDescriptor.MinimumLastSegmentLength = Math.Min(defaultEdgeDescriptor.MinimumLastSegmentLength, item.GetLastSegmentLength());
					edgeRouterEdgeDescriptor.MonotonicPathRestriction = configuration.E2dA();
					// Edges not passed in the configuration get no entry in this temporary map.
					edgeRouterEdgeDescriptors[item.GetEdge()] = edgeRouterEdgeDescriptor;
				}
				router.GridSpacing = configuration.kWzC();
				router.ApplyLayout(layoutGraph);
				// Disposing the map and then restoring or removing the key leaves the context as
				// it was before the call.
				layoutGraph.DisposeDataMap(edgeRouterEdgeDescriptors);
				if (previousDescriptors != null)
				{
					layoutGraph.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, previousDescriptors);
				}
				else
				{
					layoutGraph.Context.Remove(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);
				}
			}
			public ILayoutAlgorithm XNiS()
			{
				return router;
			}
		}

		/// <summary>
		/// ChooseRouter writes the detected style back into the configuration through J2dg, then
		/// picks EdgeRouter for orthogonal or octilinear and straight lines otherwise.
		/// </summary>
		internal class AutomaticRoutingAlgorithm : EdgeRouterSelector
		{
			protected override IAreaEdgeRouter ChooseRouter(LayoutGraph graph, AreaEdgeRoutingData configuration)
			{
				PartialRoutingStyle routingStyle = DetermineRoutingStyle(graph);
				configuration.J2dg(routingStyle);
				if (routingStyle == PartialRoutingStyle.Orthogonal || routingStyle == PartialRoutingStyle.Octilinear)
				{
					return new EdgeRouterAlgorithm();
				}
				return new StraightLineAlgorithm();
			}
			internal static PartialRoutingStyle DetermineRoutingStyle(LayoutGraph graph)
			{
				// The constant filter makes the style checks consider every edge in the graph.
				IMapper<Edge, bool> edgeFilter = Mappers.FromConstant<Edge, bool>(true);
				// The orthogonal check runs first, so a graph that passes both checks is treated
				// as orthogonal.
				if (EdgeRouterSelector.IsOrthogonal(graph, edgeFilter))
				{
					return PartialRoutingStyle.Orthogonal;
				}
				if (EdgeRouterSelector.IsOctilinear(graph, edgeFilter))
				{
					return PartialRoutingStyle.Octilinear;
				}
				return PartialRoutingStyle.StraightLine;
			}
		}
		/// <summary>
		/// Ignores all configuration except the graph to route.
		/// </summary>
		internal sealed class StraightLineAlgorithm : IAreaEdgeRouter
		{
			private readonly StraightLineEdgeRouter router;

			internal StraightLineAlgorithm()
			{
				router = new StraightLineEdgeRouter(null);
			}
			public void WNiG(AreaEdgeRoutingData mergedConfig)
			{
			}
			public void RouteEdges(AreaEdgeRoutingData configuration)
			{
				router.ApplyLayout(configuration.P2dl());
			}
			public ILayoutAlgorithm XNiS()
			{
				return router;
			}
		}

		private LayoutGraph graph;

		private readonly LayoutAbortController abortController;

		private readonly bool fixPorts;

		private readonly IAreaEdgeRouter routingAlgorithm;

		private readonly AreaEdgeRoutingData routingConfiguration;

		/// <summary>
		/// The mappers that were registered before hiding. GetPortCandidate reads from them, and
		/// they are null when no data was registered.
		/// </summary>
		private readonly IMapper<Edge, EdgePortCandidates> sourcePortCandidates;

		private readonly IMapper<Edge, EdgePortCandidates> targetPortCandidates;

		/// <summary>
		/// Filled for every edge at construction and filled lazily for edges seen later.
		/// </summary>
		private IMapper<Edge, EdgeEndRoutingData> extendedEdges;

		/// <summary>
		/// Each entry undoes one hide when it is disposed in Release.
		/// </summary>
		private List<IDisposable> hiddenItemData;

		/// <summary>
		/// Grows the temporary model node by this amount on every side.
		/// </summary>
		private double additionalModelMargin;
		/// <summary>
		/// The chained constructor builds the extended edges first. The routing configuration is
		/// created here afterwards and handed to the algorithm's WNiG.
		/// </summary>
		internal PartialEdgeRerouter(LayoutGraph graph, ClearAreaLayout configurator, IAreaEdgeRouter routeEdgesAlgorithm)
			: this(graph, configurator.FixPorts, configurator.yWCo(), routeEdgesAlgorithm)
		{
			routingConfiguration = new AreaEdgeRoutingData(graph, configurator.EdgeRoutingStyle, configurator.oWCF(), configurator.xWCV(), configurator.ConsiderEdges);
			routingAlgorithm.WNiG(routingConfiguration);
		}
		/// <summary>
		/// Fill layouts always fix ports at their current offsets and route with the automatic
		/// style.
		/// </summary>
		internal PartialEdgeRerouter(LayoutGraph graph, FillAreaLayout configurator, IAreaEdgeRouter routeEdgesAlgorithm)
			: this(graph, fixPorts: true, null, routeEdgesAlgorithm)
		{
			routingConfiguration = new AreaEdgeRoutingData(graph, PartialRoutingStyle.Automatic, configurator.c2d9(), configurator.i2dq(), true);
			routingAlgorithm.WNiG(routingConfiguration);
		}
		private PartialEdgeRerouter(LayoutGraph graph, bool fixPorts, LayoutAbortController abortController, IAreaEdgeRouter routeEdgesAlgorithm)
		{
			this.graph = graph;
			this.fixPorts = fixPorts;
			this.abortController = abortController;
			hiddenItemData = new List<IDisposable>();
			routingAlgorithm = routeEdgesAlgorithm;
			// The data is read and hidden before the new layer is pushed. The extended edges built
			// next therefore take their unfixed candidates from the saved mappers.
			sourcePortCandidates = HideItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
			targetPortCandidates = HideItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
			graph.Context.PushLayer(null);
			InitializeExtendedEdges();
		}
		internal void SetAdditionalModelMargin(double additionalModelMargin)
		{
			this.additionalModelMargin = additionalModelMargin;
		}
		internal AreaEdgeRoutingData GetRoutingConfiguration()
		{
			return routingConfiguration;
		}
		private void InitializeExtendedEdges()
		{
			extendedEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, EdgeEndRoutingData>();
			foreach (Edge edge in graph.Edges)
			{
				extendedEdges[edge] = CreateExtendedEdge(edge);
			}
		}
		/// <summary>
		/// Does nothing without a layout grid. Otherwise it walks the hierarchy from the root's
		/// children, first in, first out. For each group node it frees its edges' ends at that
		/// group, both ends for a self-loop.
		/// </summary>
		internal void MakeGroupPortsFree(LayoutGraph layoutGraph)
		{
			if (!GraphPathHelpers.HasLayoutGrid(layoutGraph))
			{
				return;
			}
			LayoutGraphGrouping layoutGraphGrouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
			YList<Node> queue = LinkedItemEnumerableExtensions.ToYList<Node>(layoutGraphGrouping.GetChildren(layoutGraphGrouping.Root));
			while (queue.tRP != 0)
			{
				Node node = queue.Pop();
				if (!layoutGraph.IsGroupNode(node))
				{
					continue;
				}
				foreach (Edge edge in node.Edges)
				{
					EdgeEndRoutingData extendedEdge = GetExtendedEdgeInfo(edge);
					if (edge.Source == node)
					{
						extendedEdge.MakePortFree(atSource: true);
					}
					if (edge.Target == node)
					{
						extendedEdge.MakePortFree(atSource: false);
					}
				}
				queue.AddAll(layoutGraph.GetChildren(node));
			}
		}
		internal void RouteEdges(List<EdgeEndRoutingData> edges, ClearAreaLayout configurator, RectD? modelRectangle, MonotonicPathRestrictions monotonicPathRestrictions)
		{
			RouteEdges(edges, modelRectangle, configurator.GridSpacing, configurator.fWCQ(), monotonicPathRestrictions, configurator.QWCw());
		}
		private void RouteEdges(List<EdgeEndRoutingData> edges, RectD? modelRectangle, double gridSpacing, Node parentGroup, MonotonicPathRestrictions monotonicPathRestrictions, TimeSpan stopDuration)
		{
			// Leaves the graph untouched when there is nothing to route or the abort check reports
			// true.
			if (edges == null || CollectionOps.IsNullOrEmpty<EdgeEndRoutingData>(edges) || abortController.Check())
			{
				return;
			}
			IMapper<Edge, bool> routeEdgesMap = graph.CreateEdgeDataMap<bool>();
			// The returned restorer puts back whatever route-edges data existed before this call.
			CompositeMapper<Edge, bool> restorer = graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, routeEdgesMap);
			IMapper<Edge, EdgePortCandidates> sourceCandidateMap = graph.CreateEdgeDataMap<EdgePortCandidates>();
			graph.Context.AddItemData(EdgePortCandidates.SourcePortCandidatesDataKey, sourceCandidateMap);
			IMapper<Edge, EdgePortCandidates> targetCandidateMap = graph.CreateEdgeDataMap<EdgePortCandidates>();
			graph.Context.AddItemData(EdgePortCandidates.TargetPortCandidatesDataKey, targetCandidateMap);
			// Only listed edges are flagged for routing; all others read the map's default.
			foreach (EdgeEndRoutingData extendedEdge in edges)
			{
				routeEdgesMap[extendedEdge.GetEdge()] = true;
				ApplyPortCandidate(extendedEdge, sourceCandidateMap, sourceEdgeEnd: true);
				ApplyPortCandidate(extendedEdge, targetCandidateMap, sourceEdgeEnd: false);
			}
			Node modelNode = null;
			// The temporary node covers the model rectangle grown by the margin. For example,
			// rectangle (0,0,100,50) with margin 5 gives a node at (-5,-5) sized 110x60.
			if (routingConfiguration.p2d8() && modelRectangle.HasValue)
			{
				modelNode = graph.CreateNode();
				if (GraphPathHelpers.HasLayoutGrid(graph) && parentGroup != null)
				{
					// The node is nested in the group only while that group still belongs to a
					// graph; otherwise it stays at top level.
					Node parent = ((parentGroup.Graph != null) ? parentGroup : null);
					graph.SetParent(modelNode, parent);
				}
				double margin = additionalModelMargin;
				RectD value = modelRectangle.Value;
				modelNode.Layout.SetSize(value.Width + margin * 2.0, value.Height + margin * 2.0);
				modelNode.Layout.SetLocation(value.X - margin, value.Y - margin);
			}
			// Every call sets the edges, restrictions, stop duration and grid spacing anew, so
			// values from an earlier call do not carry over.
			routingConfiguration.V2d5(edges);
			routingConfiguration.H2dE(monotonicPathRestrictions);
			routingConfiguration.s2dL(stopDuration);
			routingConfiguration.fWz4(gridSpacing);
			routingAlgorithm.RouteEdges(routingConfiguration);
			// EdgeRouter places labels itself through its label placement option, so separate
			// labeling runs only for the other routers. The set keeps each label once.
			if (routingConfiguration.e2dM() && !UsesEdgeRouter())
			{
				HashSet<EdgeLabel> labels = new HashSet<EdgeLabel>();
				foreach (EdgeEndRoutingData edge in edges)
				{
					foreach (EdgeLabel label in edge.GetEdge().Labels)
					{
						labels.Add(label);
					}
				}
				PlaceEdgeLabels(graph, labels);
			}
			if (modelNode != null)
			{
				// The node is detached from its parent before it is removed.
				graph.SetParent(modelNode, null);
				graph.Remove(modelNode);
			}
			restorer.Restore();
			graph.Context.Remove(EdgePortCandidates.SourcePortCandidatesDataKey);
			graph.Context.Remove(EdgePortCandidates.TargetPortCandidatesDataKey);
			graph.DisposeDataMap(routeEdgesMap);
			graph.DisposeDataMap(sourceCandidateMap);
			graph.DisposeDataMap(targetCandidateMap);
		}
		private bool UsesEdgeRouter()
		{
			// For a selector, this checks the router the selector picked.
			if (!(routingAlgorithm is EdgeRouterAlgorithm))
			{
				if (routingAlgorithm is EdgeRouterSelector)
				{
					return ((EdgeRouterSelector)routingAlgorithm).GetRouter() is EdgeRouterAlgorithm;
				}
				return false;
			}
			return true;
		}
		internal static void PlaceEdgeLabels(LayoutGraph graph, ISet<EdgeLabel> labelsToRestrict)
		{
			// Runs generic labeling only on edge labels in the given set. Disposing the mapping
			// after the run removes the restriction again.
			if (labelsToRestrict != null && !CollectionUtil.K7e<EdgeLabel>(labelsToRestrict))
			{
				GenericLabeling genericLabeling = new GenericLabeling();
				genericLabeling.Scope = LabelingScope.EdgeLabels;
				using (graph.Context.MapItemData<bool>(LayoutKeys.PlaceEdgeLabelsDataKey, new DataGetter<EdgeLabel, bool>(labelsToRestrict.Contains)))
				{
					genericLabeling.ApplyLayout(graph);
				}
			}
		}
		private IMapper<Edge, T> HideItemData<T>(EdgeDataKey<T> key)
		{
			// The mapper is taken before hiding, so the caller keeps access to data that the graph
			// no longer exposes.
			IMapper<Edge, T> itemData = graph.Context.GetItemData(key);
			hiddenItemData.Add(graph.Context.HideItemData(key));
			return itemData;
		}
		/// <summary>
		/// Pops the layer pushed in the constructor, restores the hidden data and clears the graph
		/// and edge data, so no further calls can work.
		/// </summary>
		public void Release()
		{
			graph.Context.PopLayer();
			foreach (IDisposable item in hiddenItemData)
			{
				item.Dispose();
			}
			hiddenItemData = null;
			graph = null;
			extendedEdges = null;
		}
		/// <summary>
		/// An end without a candidate gets no entry. A concrete candidate also sets the port
		/// offset: FixedFromSketch keeps the edge's current offset, and any other type takes the
		/// candidate's offset.
		/// </summary>
		private void ApplyPortCandidate(EdgeEndRoutingData extendedEdge, IMapper<Edge, EdgePortCandidates> portCandidates, bool sourceEdgeEnd)
		{
			LayoutPortCandidate layoutPortCandidate = (sourceEdgeEnd ? extendedEdge.GetSourcePortCandidate() : extendedEdge.GetTargetPortCandidate());
			if (layoutPortCandidate != null)
			{
				Edge edge = extendedEdge.GetEdge();
				portCandidates[edge] = new EdgePortCandidates(layoutPortCandidate);
				if (layoutPortCandidate.IsConcrete)
				{
					PointD portOffset = ((layoutPortCandidate.Type == PortCandidateType.FixedFromSketch) ? (sourceEdgeEnd ? edge.SourcePortOffset : edge.TargetPortOffset) : layoutPortCandidate.Offset);
					if (sourceEdgeEnd)
					{
						edge.SourcePortOffset = portOffset;
					}
					else
					{
						edge.TargetPortOffset = portOffset;
					}
				}
			}
		}
		internal EdgeEndRoutingData GetExtendedEdgeInfo(Edge edge)
		{
			// Edges missing from the map, such as edges created after construction, get their data
			// on first request.
			EdgeEndRoutingData extendedEdge = extendedEdges[edge];
			if (extendedEdge == null)
			{
				extendedEdge = CreateExtendedEdge(edge);
				extendedEdges[edge] = extendedEdge;
			}
			return extendedEdge;
		}
		internal EdgeEndRoutingData CreateExtendedEdge(Edge edge)
		{
			LayoutPortCandidate sourceCandidate = null;
			LayoutPortCandidate targetCandidate = null;
			// Fixed ports keep the current offsets, with their side derived from the end segment.
			if (fixPorts)
			{
				sourceCandidate = CreateFixedPortCandidate(edge, sourceEdgeEnd: true);
				targetCandidate = CreateFixedPortCandidate(edge, sourceEdgeEnd: false);
			}
			else
			{
				sourceCandidate = GetPortCandidate(edge, sourceEdgeEnd: true);
				targetCandidate = GetPortCandidate(edge, sourceEdgeEnd: false);
			}
			EdgeEndRoutingData extendedEdge = new EdgeEndRoutingData(edge, sourceCandidate, targetCandidate);
			InitializeSegmentLengths(extendedEdge, edge);
			return extendedEdge;
		}
		private static void InitializeSegmentLengths(EdgeEndRoutingData extendedEdge, Edge edge)
		{
			PointD[] path = edge.CalculatePathPoints();
			// For an empty path both segment lengths stay at 0.
			if (path.Length != 0)
			{
				extendedEdge.SetFirstSegmentLength(GraphPathHelpers.GetSegmentAt(path, 0).Length());
				extendedEdge.SetLastSegmentLength(GraphPathHelpers.GetSegmentAt(path, -1).Length());
			}
		}
		private static PortSides GetPortSide(Edge edge, bool sourceEdgeEnd)
		{
			// Uses the first two path points for the source end and the last two for the target
			// end. For example, (0,0) followed by (0,20) is vertical with Y increasing, which
			// gives Bottom. Slanted or very short segments give Any.
			YList<PointD> points = GraphPathHelpers.GetPathList(edge);
			PointD first;
			PointD second;
			if (sourceEdgeEnd)
			{
				first = points.Pop();
				second = points.Pop();
			}
			else
			{
				first = points.PopLast();
				second = points.PopLast();
			}
			if (IsVertical(first, second))
			{
				if (first.Y < second.Y)
				{
					return PortSides.Bottom;
				}
				return PortSides.Top;
			}
			if (IsHorizontal(first, second))
			{
				if (first.X < second.X)
				{
					return PortSides.Right;
				}
				return PortSides.Left;
			}
			return PortSides.Any;
		}
		private static LayoutPortCandidate CreateFixedPortCandidate(Edge edge, bool sourceEdgeEnd)
		{
			PortSides side = GetPortSide(edge, sourceEdgeEnd);
			PointD point = (sourceEdgeEnd ? edge.SourcePortOffset : edge.TargetPortOffset);
			// A fixed candidate is created with cost 0.
			return LayoutPortCandidate.CreateFixed(side, point, 0.0, 1, null);
		}
		internal LayoutPortCandidate GetPortCandidate(Edge edge, bool sourceEdgeEnd)
		{
			IMapper<Edge, EdgePortCandidates> portCandidateDescriptorDataProvider = (sourceEdgeEnd ? sourcePortCandidates : targetPortCandidates);
			EdgePortCandidates portCandidates = ((portCandidateDescriptorDataProvider != null) ? portCandidateDescriptorDataProvider[edge] : null);
			return SelectPortCandidate(portCandidates, edge, sourceEdgeEnd);
		}
		private LayoutPortCandidate SelectPortCandidate(EdgePortCandidates portCandidates, Edge edge, bool sourceEdgeEnd)
		{
			// With no candidates the result is null, and a single candidate is used whatever its
			// side. Otherwise candidates on the current end side are preferred, falling back to
			// all of them, and the cheapest wins, with ties going to the earlier one. For example,
			// Top costing 3 and Left costing 1 with side Top give the Top candidate.
			if (portCandidates == null || portCandidates.CandidateCount() == 0)
			{
				return null;
			}
			if (portCandidates.CandidateCount() == 1)
			{
				return SequenceEnds.FirstOrDefault<LayoutPortCandidate>(portCandidates.portCandidates);
			}
			PortSides side = GetPortSide(edge, sourceEdgeEnd);
			List<LayoutPortCandidate> list = new List<LayoutPortCandidate>(portCandidates.CandidateCount());
			foreach (LayoutPortCandidate item in portCandidates.portCandidates)
			{
				if (item.Side == side)
				{
					list.Add(item);
				}
			}
			if (CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(list))
			{
				list = portCandidates.portCandidates;
			}
			LayoutPortCandidate layoutPortCandidate = null;
			foreach (LayoutPortCandidate candidate in list)
			{
				if (layoutPortCandidate == null || layoutPortCandidate.Cost > candidate.Cost)
				{
					layoutPortCandidate = candidate;
				}
			}
			return layoutPortCandidate;
		}
		private static bool IsHorizontal(PointD a, PointD b)
		{
			// Horizontal means X differs by more than 0.1 while Y differs by less than 0.1, so a
			// zero-length segment is neither horizontal nor vertical.
			if (Math.Abs(a.X - b.X) > 0.1)
			{
				return Math.Abs(a.Y - b.Y) < 0.1;
			}
			return false;
		}
		private static bool IsVertical(PointD a, PointD b)
		{
			if (Math.Abs(a.Y - b.Y) > 0.1)
			{
				return Math.Abs(a.X - b.X) < 0.1;
			}
			return false;
		}
		internal static bool IsAxisParallel(PointD a, PointD b)
		{
			if (!IsHorizontal(a, b))
			{
				return IsVertical(a, b);
			}
			return true;
		}
		internal static bool IsAxisParallel(LineSegment segment)
		{
			return IsAxisParallel(segment.FirstEndPoint, segment.SecondEndPoint);
		}
	}
}
