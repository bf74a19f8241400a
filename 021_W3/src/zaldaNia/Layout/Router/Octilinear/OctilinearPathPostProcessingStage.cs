/*
 * Replaces the corners of orthogonal edge paths with 45-degree diagonal cuts and uses a minimum
 * cost flow to choose how far each cut reaches. ProcessEdges wraps each corner of each routed path
 * in a bend converter. Two corners joined by a short step become one merged converter. The
 * converters are split into the two diagonal directions, and one flow problem is solved per
 * direction. In each problem, converters become dummy nodes tied to integer location nodes along
 * one axis, successive locations are chained by cost edges, and converter pairs reported by a
 * sweep line get spacing edges. Each dummy's solved node value, taken relative to the source node,
 * gives a deviation that is clamped and stored as the target flow; the bend points of the
 * processed edges are then built from it.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using W3;
using RoutedEdgePath = W3.EdgeCellRoute;
using SegmentGroup = W3.SegmentBundle;

namespace zaldaNia.Layout.Router.Octilinear
{
    /// <summary>
    /// Adds additional bends to polyline edges to give them an octilinear characteristics.
    /// </summary>
    sealed class OctilinearPathPostProcessingStage {
        // the configuration used for path search
        private PathSearchConfiguration pathConfiguration;
        // point instance re-used in TransformToOrthogonal
        private readonly MutablePoint result = new MutablePoint();
        // the maximum duration of the minimum cost flow computation
        internal TimeSpan maximumDuration = TimeSpan.MaxValue;
        /// <summary>
        /// Tolerance for zero-length segments, for horizontal and vertical tests, for edge type
        /// comparisons, and for the flow below which a corner keeps its single point.
        /// </summary>
        const double EPSILON = 1e-06;
        /// <summary>
        /// A flow f cuts a corner with a diagonal from (x±f, y) to (x, y±f), which has length f·√2.
        /// MIN_SEGMENT_FLOW is therefore the flow of a diagonal of length 4 (4/√2 ≈ 2.83).
        /// </summary>
        static readonly double SQRT_2 = Math.Sqrt(2.0);
        // smaller deviations of non-merged corners are dropped
        static readonly double MIN_SEGMENT_FLOW = 4.0 / SQRT_2;

        /// <summary>
        /// CreateMinimumCostFlowProblem registers the cost map under this key on the structure
        /// graph's context; ConnectSuccessiveNodes and TransformConvexToOctilinear read it back
        /// from there.
        /// </summary>
        static readonly EdgeDataKey<int> COST_KEY = FlowDataKeys.CostKey;

        /// <summary>
        /// Same registration as COST_KEY, but for the capacity map.
        /// </summary>
        static readonly EdgeDataKey<int> CAPACITY_KEY = FlowDataKeys.CapacityKey;

        /// <summary>
        /// Reads through pathConfiguration, which is set only while ProcessEdges runs. The ratio
        /// caps a corner's flow to a fraction of its adjacent segment lengths.
        /// </summary>
        internal double GetMaximumOctilinearSegmentRatio(Edge e) {
            return pathConfiguration.GetLayoutDataProvider().GetEdgeDescriptor(e).MaximumOctilinearSegmentRatio;
        }

        /// <summary>
        /// The preferred diagonal length. It sets each corner's preferred flow and the longest
        /// shared segment that CanMerge accepts.
        /// </summary>
        internal double GetPreferredOctilinearSegmentLength(Edge e) {
            return pathConfiguration.GetLayoutDataProvider().GetEdgeDescriptor(e).PreferredOctilinearSegmentLength;
        }

        /// <summary>
        /// Replaces the corners of the given edges by octilinear segments.
        /// <para>
        /// Edges of the graph that are not in <paramref name="edges"/> keep their bends but are
        /// considered as obstacles for the octilinear segments of the other edges.
        /// </para>
        /// </summary>
        /// <param name="edges">A list of the edges to be altered.</param>
        /// <param name="solution">The current solution.</param>
        /// <param name="configuration">the configuration used for path search</param>
        /// <param name="edge2OriginalEdgePathRequest">the original path requests of the edges</param>
        internal void ProcessEdges(YList<Edge> edges, PathSearchResults solution, PathSearchConfiguration configuration, IMapper<Edge, oWPy> edge2OriginalEdgePathRequest) {
            // Stored so that the descriptor getters, GetMinimumEdgeDistance and the converter
            // constructors can reach the configuration during this call.
            pathConfiguration = configuration;

            LayoutGraph graph = configuration.Graph;
            
            // Edges that get no converter have no entry here, so the lookup in the final loop
            // yields null for them.
            IMapper<Edge, EdgeBendConverter> edge2EdgeBendConverter = zaldaNia.Utils.Mappers.CreateMapper<Edge, EdgeBendConverter>();
            
            // Ascending converters (edge types 1 and 2) cut along lines where x + y is constant;
            // descending ones (types 0 and 3) cut along lines where x − y is constant. Each set is
            // solved as its own flow problem.
            YList<IPlaneObject> ascendingConverters = new YList<IPlaneObject>();
            YList<IPlaneObject> descendingConverters = new YList<IPlaneObject>();
            // Gives fast membership tests when deciding which converters are fixed.
            HashSet<Edge> edgeSet = new HashSet<Edge>(edges);
            // Iterates over all graph edges, not just the given ones, so that unprocessed edges
            // still take part as fixed obstacles.
            foreach (Edge edge in graph.Edges) {
                RoutedEdgePath path = solution.GetPath(edge);
                if (path == null) {
                    continue;
                }
                // Must run before the converter is built, because ComputeMaximumTargetFlow reads
                // the cW8H points that this call may set.
                ApplyProducedEdgePath(path, edge2OriginalEdgePathRequest);

                // edges that are not processed keep their bends
                bool isFixed = !edgeSet.Contains(edge);
                
                // A path that still has a degenerate segment gets no converter. It is then neither
                // an obstacle nor rerouted.
                if (HasValidSegments(path)) {
                    var edgeBendConverter = new EdgeBendConverter(this, path, isFixed);
                    edge2EdgeBendConverter[edge] = edgeBendConverter;
                    foreach (BendConverter bendConverter in edgeBendConverter.BendConverters) {
                        // A merged converter is sorted by the edge type of its first corner.
                        if (bendConverter.IsAscending()) {
                            ascendingConverters.Add(bendConverter);
                        } else {
                            descendingConverters.Add(bendConverter);
                        }
                    }
                }
            }
            
            // The ascending set is solved with an orientation updated by (1, 0).
            RoutingOrientation east = new RoutingOrientation();
            east.UpdateBy(1, 0);
            TransformConvexToOctilinear(ascendingConverters, east);
            
            // The descending set is solved with an orientation updated by (-1, 0).
            RoutingOrientation west = new RoutingOrientation();
            west.UpdateBy(-1, 0);
            TransformConvexToOctilinear(descendingConverters, west);

            // set edge's control points
            foreach (Edge edge in edges) {
                // Only the given edges are rerouted. Fixed edges contribute their converters to
                // the flow problems but keep their bends.
                EdgeBendConverter bendConverter = edge2EdgeBendConverter[edge];
                if (bendConverter != null) {
                    // The converters' bend points are joined in path order and passed on as the
                    // new control points.
                    FinalLayoutEdgeRouter.RouteEdgeConsideringPorts(edge, bendConverter.CreateBendPoints());
                }
            }
            // After this point, the descriptor getters and GetMinimumEdgeDistance would
            // dereference null until ProcessEdges runs again.
            pathConfiguration = null;
        }

        // retries with the port locations as end points if the path has segments without length
        private static bool HasValidSegments(RoutedEdgePath path) {
            if (HasNoDegenerateSegments(path)) {
                return true;
            }
            // The path is changed in place through fW88 and dW8r. It stays changed even when the
            // second check still fails.
            Edge edge = path.XW8u();
            path.fW88(edge.SourcePortLocation);
            path.dW8r(edge.TargetPortLocation);
            return HasNoDegenerateSegments(path);
        }

        /// <summary>
        /// Returns false at the first segment shorter than EPSILON; a path without segments counts
        /// as valid.
        /// </summary>
        private static bool HasNoDegenerateSegments(RoutedEdgePath path) {
            foreach (LineSegment segment in path.zW8L()) {
                if (segment.Length() < EPSILON) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Copies the locations of intermediate points from the edge's original request into cW8H.
        /// ComputeMaximumTargetFlow later treats them as fixed points that corner cuts must not
        /// pass.
        /// </summary>
        private void ApplyProducedEdgePath(RoutedEdgePath path, IMapper<Edge, oWPy> edge2OriginalEdgePathRequest) {
            oWPy originalRequest = null;
            if (edge2OriginalEdgePathRequest != null) {
                originalRequest = edge2OriginalEdgePathRequest[path.XW8u()];
            }
            // With no mapper, or no request for the edge, the path keeps whatever cW8H it already
            // had.
            if (originalRequest == null) {
                return;
            }
            IList<PathSearchRequest> subPaths = originalRequest.GetSubRequests();
            // With fewer than two sub-requests nothing is collected.
            if (subPaths != null && subPaths.Count > 1) {
                List<IPoint> newSortingPortPositions = null;
                foreach (PathSearchRequest subPath in subPaths) {
                    // A sub-path that starts at an intermediate point contributes that point.
                    if (subPath.Source.Data is IntermediatePointsExtension.IntermediatePointData pointData) {
                        if (newSortingPortPositions == null) {
                            newSortingPortPositions = new List<IPoint>();
                        }
                        newSortingPortPositions.Add(pointData.Location);
                    }
                }
                // If no sub-request source carries IntermediatePointData, cW8H is left untouched
                // rather than cleared.
                if (newSortingPortPositions != null) {
                    path.cW8H = newSortingPortPositions;
                }
            }
        }

        /// <summary>
        /// Builds and solves one flow problem for converters of one diagonal direction, then turns
        /// each free converter's solved location into its target flow. An empty or null list leaves
        /// every flow as it was.
        /// </summary>
        private void TransformConvexToOctilinear(YList<IPlaneObject> bendConverters, RoutingOrientation orientation) {
            if (bendConverters == null || bendConverters.Count == 0) {
                return;
            }

            // A fresh structure graph per call, so dummy nodes and item data from the ascending
            // run never mix with the descending run.
            LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
            // build corresponding mcf
            Node mcfSource = CreateMinimumCostFlowProblem(structureGraph, bendConverters, orientation);
            // solve
            IMapper<Node, int> flowMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            IMapper<Edge, int> costs = structureGraph.Context.GetItemData<int>(COST_KEY);
            IMapper<Edge, int> capacities = structureGraph.Context.GetItemData<int>(CAPACITY_KEY);
            // The flow graph shares the main graph's abort controller.
            structureGraph.Context.LayoutAbortController = pathConfiguration.Graph.Context.LayoutAbortController;
            // Every node supply is the constant 0 and the edge flow map is discarded. Only the
            // node values written into flowMap are read afterwards.
            FlowAlgorithms.MinCostFlow(structureGraph, capacities, costs, Mappers.FromConstant<Node, int>(0), structureGraph.CreateEdgeDataMap<int>(), flowMap);
            // The source's value is the reference, so a converter's location is its dummy's value
            // minus this.
            int mcfSourceFlow = flowMap[mcfSource];
            foreach (BendConverter item in bendConverters) {
                if (item.IsFixed()) {
                    // fixed bends are not transformed
                    continue;
                }
                Node node = item.dummy;
                // deviation from the default location
                double d = flowMap[node] - mcfSourceFlow - item.defaultTargetFlow;
                if (d < 0) {
                    d = -d;
                }
                double targetFlow = d;

                // Small deviations of plain corners are dropped. For example, d = 2.5 is below
                // 4/√2 ≈ 2.83, so the flow becomes 0 and the corner stays a right angle. Merged
                // converters keep even small values.
                if (!(item is MergedCornerConverter)) {
                    targetFlow = d >= MIN_SEGMENT_FLOW ? d : 0;
                }

                // Clamps into the converter's range. For example, a merged converter with minimum
                // 5 and d = 2.5 gets 5, and a corner with d = 9 and maximum 6 gets 6.
                targetFlow = Math.Max(targetFlow, item.GetMinimumTargetFlow());

                targetFlow = Math.Min(targetFlow, item.GetMaximumTargetFlow());

                item.SetTargetFlow(targetFlow);
            }
        }

        /// <summary>
        /// Builds the flow network and returns its source node. Each converter gets a dummy node
        /// linked to the location nodes for its minimum and maximum flow; the location nodes are
        /// then chained in order, and intersection constraints are added between dummies.
        /// </summary>
        private Node CreateMinimumCostFlowProblem(LayoutGraph structureGraph, YList<IPlaneObject> bendConverters,
            RoutingOrientation orientation) {
            // SETUP DATA OBJECTS:

            IMapper<Edge, int> costs = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            // Both maps are registered on the context so that ConnectSuccessiveNodes and the
            // solver can read them through the keys.
            structureGraph.Context.AddItemData(COST_KEY, costs);
            IMapper<Edge, int> capacities = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            structureGraph.Context.AddItemData(CAPACITY_KEY, capacities);

            // list containing all location nodes
            YList<Node> mcfNodes = new YList<Node>();

            // the orthogonal locations of the location nodes
            IMapper<Node, int> mcfNodes2Locations = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();

            // the location nodes by their orthogonal locations
            DictionaryMapper<int, Node> locations2mcfNodes = new DictionaryMapper<int, Node>();

            // [1] Set up source node
            Node mcfSource = structureGraph.CreateNode();
            mcfNodes.Add(mcfSource);
            // The source sits at the rounded-up orthogonal coordinate of the origin, the reference
            // against which TransformConvexToOctilinear reads all locations.
            int zeroLocation = (int) Math.Ceiling(TransformToOrthogonal(0, 0, orientation));
            mcfNodes2Locations[mcfSource] = zeroLocation;
            locations2mcfNodes[zeroLocation] = mcfSource;

            // the locations of the dummy nodes of the bend converters
            IMapper<Node, int> dummyLocations = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            
            // [2] create mcf nodes for each bend converter
            foreach (BendConverter bendConverter in bendConverters) {
                double x = bendConverter.GetX();
                double y = bendConverter.GetY();
                // Remembered so that the solved location can later be turned into a deviation.
                bendConverter.defaultTargetFlow = TransformToOrthogonal(x, y, orientation);

                double minimumX = bendConverter.GetMinimumFlowX();
                double minimumY = bendConverter.GetMinimumFlowY();
                int minimumLocation = ToOrthogonalLocation((x + minimumX) / 2, (y + minimumY) / 2, orientation,
                    !bendConverter.IsWestward());
                Node mcfMinimumNode = null;
                // Fixed converters get no minimum node; only their maximum location is used.
                if (!bendConverter.IsFixed()) {
                    // Location nodes are shared, so converters whose ends round to the same
                    // integer attach to one node.
                    mcfMinimumNode = locations2mcfNodes[minimumLocation];
                    if (mcfMinimumNode == null) {
                        mcfMinimumNode = structureGraph.CreateNode();
                        locations2mcfNodes[minimumLocation] = mcfMinimumNode;
                        mcfNodes2Locations[mcfMinimumNode] = minimumLocation;
                        mcfNodes.Add(mcfMinimumNode);
                    }
                }

                double maximumX = bendConverter.GetMaximumFlowX();
                double maximumY = bendConverter.GetMaximumFlowY();
                int maximumLocation = ToOrthogonalLocation((x + maximumX) / 2, (y + maximumY) / 2, orientation,
                    bendConverter.IsWestward());
                Node mcfMaximumNode = locations2mcfNodes[maximumLocation];
                if (mcfMaximumNode == null) {
                    mcfMaximumNode = structureGraph.CreateNode();
                    locations2mcfNodes[maximumLocation] = mcfMaximumNode;
                    mcfNodes2Locations[mcfMaximumNode] = maximumLocation;
                    mcfNodes.Add(mcfMaximumNode);
                }

                // create new dummy node specific for this bend converter
                Node dummyNode = structureGraph.CreateNode();
                // Recorded for HandleIntersection, which orders converters of different edge types
                // by this value.
                dummyLocations[dummyNode] = maximumLocation;
                bendConverter.dummy = dummyNode;

                // A fixed converter's dummy hangs directly from its maximum location node.
                if (bendConverter.IsFixed()) {
                    Edge fixedEdge = structureGraph.CreateEdge(mcfMaximumNode, dummyNode);
                    capacities[fixedEdge] = 100000;
                } else if (minimumLocation - maximumLocation == 0) {
                    Edge straightEdge = structureGraph.CreateEdge(mcfMinimumNode, dummyNode);
                    capacities[straightEdge] = 100000;
                } else {
                    Node bendNode = structureGraph.CreateNode();
                    Edge dummyBendEdge;
                    Edge costEdge;
                    int difference = minimumLocation - maximumLocation;
                    // The two branches mirror each other's edge directions depending on which
                    // location is larger. In both, the dummy–bend edge and the cost edge get
                    // capacity 1; the other two new edges get no cost or capacity here.
                    if (difference > 0) {
                        structureGraph.CreateEdge(dummyNode, mcfMinimumNode);
                        structureGraph.CreateEdge(mcfMaximumNode, bendNode);
                        dummyBendEdge = structureGraph.CreateEdge(bendNode, dummyNode);
                        costEdge = structureGraph.CreateEdge(bendNode, mcfMinimumNode);
                    } else {
                        structureGraph.CreateEdge(mcfMinimumNode, dummyNode);
                        structureGraph.CreateEdge(bendNode, mcfMaximumNode);
                        dummyBendEdge = structureGraph.CreateEdge(dummyNode, bendNode);
                        costEdge = structureGraph.CreateEdge(mcfMinimumNode, bendNode);
                    }
                    capacities[dummyBendEdge] = 1;
                    // The cost is the orthogonal value of preferred minus minimum flow, rounded
                    // up, but at most the span between the two locations. For example, a value of
                    // 15 with a span of 8 gives cost 8.
                    int maxCost = Math.Min(ToOrthogonalLocation(
                        bendConverter.GetPreferredTargetFlow() - bendConverter.GetMinimumTargetFlow(), 0, orientation, true),
                        Math.Abs(difference));
                    costs[costEdge] = maxCost;
                    capacities[costEdge] = 1;
                }
            }
            
            // Chaining must follow node creation, because every location node must already be in
            // mcfNodes.
            ConnectSuccessiveNodes(structureGraph, mcfNodes, mcfNodes2Locations);
            // Intersection constraints need each converter's dummy and dummy location, so they
            // come last.
            AddIntersectionConstraints(bendConverters, structureGraph, costs, capacities, dummyLocations);
            
            // return new source node
            return mcfSource;
        }

        /// <summary>
        /// Projects the point and rounds it down or up to an integer location; the caller chooses
        /// the rounding direction per converter end.
        /// </summary>
        private int ToOrthogonalLocation(double x, double y, RoutingOrientation orientation, bool roundUp) {
            double location = TransformToOrthogonal(x, y, orientation);
            if (!roundUp) {
                return (int) Math.Floor(location);
            }
            return (int) Math.Ceiling(location);
        }

        /// <summary>
        /// Writes into the shared result point and reads its X at once. Interleaved calls would
        /// therefore overwrite each other's value.
        /// </summary>
        private double TransformToOrthogonal(double x, double y, RoutingOrientation orientation) {
            PointExtensions.SetLocation(result, x, y);
            orientation.Transform(result, result);
            return result.X;
        }

        // create new edges between all successive nodes in ascending order (+ adding lengths)
        private void ConnectSuccessiveNodes(LayoutGraph structureGraph, YList<Node> mcfNodes, IMapper<Node, int> mcfNodes2Locations) {
            // Each location has exactly one node, because locations2mcfNodes reuses them. After
            // sorting, locations strictly increase.
            mcfNodes.Sort(delegate(Node o1, Node o2)
            {
                int o1i = mcfNodes2Locations[o1];
                int o2i = mcfNodes2Locations[o2];
                if (o1i < o2i) {
                    return -1;
                } else if (o1i > o2i) {
                    return 1;
                } else {
                    return 0;
                }
            });
            IMapper<Edge, int> costs = structureGraph.Context.GetItemData<int>(COST_KEY);
            IMapper<Edge, int> capacities = structureGraph.Context.GetItemData<int>(CAPACITY_KEY);
            
            Node previous = null;
            foreach (Node mcfNode in mcfNodes) {
                if(previous != null) {
                    Edge edge = structureGraph.CreateEdge(previous, mcfNode);
                    capacities[edge] = 100000;
                    // The edge's cost is the gap between neighbouring locations, for example 3 and
                    // 7 give cost 4; it is always positive because locations strictly increase.
                    int length = mcfNodes2Locations[mcfNode] - mcfNodes2Locations[previous];
                    costs[edge] = length;
                }
                previous = mcfNode;
            }
        }

        private void AddIntersectionConstraints(YList<IPlaneObject> bendConverters, LayoutGraph structureGraph,
            IMapper<Edge, int> costs, IMapper<Edge, int> capacities, IMapper<Node, int> dummyLocations) {
            // The sweep line receives the same list that was used to create the dummies, so each
            // converter handed to the handler already has its dummy set.
            zaldaNia.Layout.Circular.SweepLine.FindIntersections(bendConverters,
                new IntersectionHandler(this, structureGraph, costs, capacities, dummyLocations));
        }

        // the larger minimum edge distance of the edges of both bend converters
        private double GetMinimumEdgeDistance(BendConverter o1, BendConverter o2) {
            // Goes through pathConfiguration, so it works only during ProcessEdges.
            EdgeRouterEdgeDescriptor d1 = pathConfiguration.EdgeRouter.GetEdgeDescriptor(o1.GetEdge());
            EdgeRouterEdgeDescriptor d2 = pathConfiguration.EdgeRouter.GetEdgeDescriptor(o2.GetEdge());

            return Math.Max(d1.MinimumEdgeDistance, d2.MinimumEdgeDistance);
        }

        // adds constraints for each pair of intersecting bend converters
        private sealed class IntersectionHandler : zaldaNia.Layout.Circular.SweepLine.IIntersectionHandler
        {
            /// <summary>
            /// The structure graph and maps of the flow problem currently being built.
            /// </summary>
            private readonly LayoutGraph graph;
            private readonly IMapper<Edge, int> costs;
            private readonly IMapper<Edge, int> capacities;
            private readonly IMapper<Node, int> dummyLocations;
            private readonly OctilinearPathPostProcessingStage outerInstance;

            public IntersectionHandler(OctilinearPathPostProcessingStage outerInstance, LayoutGraph graph, IMapper<Edge, int> costs, IMapper<Edge, int> capacities, IMapper<Node, int> dummyLocations)
            {
                this.outerInstance = outerInstance;
                this.graph = graph;
                this.costs = costs;
                this.capacities = capacities;
                this.dummyLocations = dummyLocations;
            }
            
            /// <summary>
            /// Receives two of the converters passed to FindIntersections. It links their dummies
            /// through new nodes whose edge costs and capacities encode which one gets the border
            /// distance.
            /// </summary>
            public void HandleIntersection(object first, object second)
            {
                BendConverter b = (BendConverter) first;
                BendConverter y = (BendConverter) second;
                // Two fixed converters cannot move, so nothing links them.
                if (b.IsFixed() && y.IsFixed()) {
                    return;
                }
                Node v = b.dummy, vy = y.dummy;
                // Pairs with one fixed converter get capacity 10; pairs of two free converters get
                // 100.
                int edgeCapacity = b.IsFixed() || y.IsFixed() ? 10 : 100;
                
                // Converters in the same non-null group are joined through one shared node with
                // zero-cost edges and no spacing cost.
                if (b.GetGroup() != null && b.GetGroup() == y.GetGroup())
                {
                    Node sharedNode = graph.CreateNode();
                    Edge edge = graph.CreateEdge(v, sharedNode);
                    Edge edge1 = graph.CreateEdge(vy, sharedNode);
                    costs[edge] = 0;
                    capacities[edge] = edgeCapacity;
                    costs[edge1] = 0;
                    capacities[edge1] = edgeCapacity;
                    return;
                }
                
                // firstNode and secondNode each receive an edge from both dummies; the branches
                // below set which of them carry the border cost.
                Node firstNode = graph.CreateNode();
                Edge edgey = graph.CreateEdge(v, firstNode);
                Edge edge1y = graph.CreateEdge(vy, firstNode);
                Node secondNode = graph.CreateNode();
                Edge edgess = graph.CreateEdge(v, secondNode);
                Edge edges2 = graph.CreateEdge(vy, secondNode);
                
                // Uses the larger minimum edge distance of the two edges, rounded up, so 7.2
                // becomes 8.
                int borderDist = (int) Math.Ceiling(outerInstance.GetMinimumEdgeDistance(b, y));
                if (b.GetEdgeType() == y.GetEdgeType())
                {
                    double a = y.GetX() - b.GetX();
                    double c = y.GetY() - b.GetY();
                    // For ascending converters, a + c > 0 means that y lies further along x + y
                    // than b; for descending converters, a − c is compared instead. For example,
                    // with b at (0,0), y at (5,3) and both ascending, 8 > 0, so b's edge to
                    // firstNode costs borderDist.
                    if ((b.IsAscending() && a + c > 0) || (!b.IsAscending() && a - c > 0)) {
                        costs[edgey] = borderDist;
                        costs[edge1y] = 0;
                        capacities[edge1y] = 10;
                        capacities[edges2] = edgeCapacity;
                    } else {
                        costs[edge1y] = borderDist;
                        costs[edgey] = 0;
                        capacities[edgey] = 10;
                        capacities[edgess] = edgeCapacity;
                    }
                    return;
                }

                IList<SegmentGroup> sources = b.GetGroups();
                IList<SegmentGroup> targets = y.GetGroups();
                // Converters of different edge types that share any segment bundle return here
                // before any cost or capacity is assigned.
                if (!W3.CollectionUtil.IsEmpty(sources) && !W3.CollectionUtil.IsEmpty(targets)) {
                    foreach (SegmentGroup sourceGroup in sources) {
                        if (targets.Contains(sourceGroup)) {
                            return;
                        }
                    }
                }
                
                bool cond = dummyLocations[v] < dummyLocations[vy];
                // For the same value of cond, both IsWestward branches make the same assignment.
                // When b's dummy has the smaller location, b's edge to firstNode costs borderDist
                // and vy's edges get capacities 10 and 100; otherwise the roles swap.
                if (b.IsWestward()) {
                    if (cond) {
                        costs[edgey] = borderDist;
                        costs[edge1y] = 0;
                        capacities[edge1y] = 10;
                        capacities[edges2] = 100;
                    } else {
                        costs[edge1y] = borderDist;
                        costs[edgey] = 0;
                        capacities[edgey] = 10;
                        capacities[edgess] = 100;
                    }
                } else {
                    if (!cond) {
                        costs[edge1y] = borderDist;
                        costs[edgey] = 0;
                        capacities[edgey] = 10;
                        capacities[edgess] = 100;
                    } else {
                        costs[edgey] = borderDist;
                        costs[edge1y] = 0;
                        capacities[edge1y] = 10;
                        capacities[edges2] = 100;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the bend converters of one routed path in path order: single corners, or merged
        /// pairs of corners. It later joins their bend points into the new route.
        /// </summary>
        internal sealed class EdgeBendConverter {
            readonly IList<IPlaneObject> _bendConverters;
            readonly OctilinearPathPostProcessingStage _outerInstance;
            internal EdgeBendConverter(OctilinearPathPostProcessingStage outerInstance, RoutedEdgePath path, bool isFixed) {
                this._outerInstance = outerInstance;
                LineSegment[] segments = path.zW8L();
                List<IPlaneObject> bendConverters = new List<IPlaneObject>();

                // L/2·√2 equals L/√2, whose diagonal f·√2 is exactly L. For example, L = 20 gives
                // a flow of about 14.14.
                double preferredTargetFlow = _outerInstance.GetPreferredOctilinearSegmentLength(path.XW8u()) / 2.0 * SQRT_2;
                CornerConverter previousConverter = null;

                // A fixed path takes one inset per corner from DW8T in order; once the values run
                // out, insets are 0. A free path uses an empty enumerator.
                IEnumerator<double> portInsets = isFixed && path.DW8T != null ? path.DW8T.GetEnumerator() : EmptyEnumerator<double>.Instance;
                // the number of bend converters is smaller than the number of point in the polyline
                for (int i = 0; i < segments.Length - 1; i++) {
                    LineSegment ls1 = segments[i];
                    LineSegment ls2 = segments[i + 1];
                    // A corner exists only where horizontality changes, so collinear successive
                    // segments produce no converter.
                    if (OrthogonalPathHelper.IsHorizontal(ls1, EPSILON) != OrthogonalPathHelper.IsHorizontal(ls2, EPSILON)) {
                        CornerConverter convertedBendConverter;
                        if (isFixed) {
                            // The inset pins a fixed corner's flow to a fixed value.
                            double insetValue = portInsets.MoveNext() ? portInsets.Current : 0;
                            convertedBendConverter = CornerConverter.CreateFixed(ls1, ls2, path, i, insetValue);
                        } else {
                            convertedBendConverter = CornerConverter.Create(ls1, ls2, path, i, segments.Length - 1, _outerInstance.pathConfiguration);
                            convertedBendConverter.SetPreferredTargetFlow(preferredTargetFlow);
                        }
                        
                        // A corner is held back in previousConverter so that it can still merge
                        // with the next corner.
                        if (CanMerge(previousConverter, convertedBendConverter)) {
                            if (!isFixed) {
                                // For a merged pair, each corner is limited only by its outer
                                // segment; the shared segment is split between them.
                                LimitMaximumTargetFlow(previousConverter, true, false);
                                LimitMaximumTargetFlow(convertedBendConverter, false, true);
                            }
                            
                            bendConverters.Add(new MergedCornerConverter(previousConverter, convertedBendConverter, isFixed));
                            // Cleared so that the second corner of a merged pair cannot merge
                            // again. A merged converter never holds more than two corners.
                            previousConverter = null;
                        } else if (previousConverter != null) {
                            if (!isFixed) {
                                // A corner that stays single is limited by both of its segments.
                                LimitMaximumTargetFlow(previousConverter, true, true);
                            }
                            
                            bendConverters.Add(previousConverter);
                            previousConverter = convertedBendConverter;
                        } else {
                            previousConverter = convertedBendConverter;
                        }
                    }
                }

                portInsets.Dispose();
                
                // add last bendConverter
                if (previousConverter != null) {
                    if (!isFixed) {
                        LimitMaximumTargetFlow(previousConverter, true, true);
                    }
                    bendConverters.Add(previousConverter);
                }
                
                _bendConverters = bendConverters;
            }
            
            // two successive corners sharing a segment may be merged into one converter
            private bool CanMerge(CornerConverter y, CornerConverter edgeBendConverter)
            {
                // Reference equality holds only when the two corners are consecutive and therefore
                // share the same segment object from the path.
                if (y == null || !ReferenceEquals(y.SecondSegment, edgeBendConverter.FirstSegment)) {
                    return false;
                }
                
                double defLength = y.SecondSegment.Length();
                double ratio = _outerInstance.GetMaximumOctilinearSegmentRatio(y.GetEdge());
                
                // Each side's reach is its own maximum flow, further capped by ratio times its
                // outer segment.
                double previousMaximum = Math.Min(y.GetMaximumTargetFlow(), y.FirstSegment.Length() * ratio);
                
                double nextMaximum = Math.Min(edgeBendConverter.GetMaximumTargetFlow(), edgeBendConverter.SecondSegment.Length() * ratio);
                
                // The shared segment must be no longer than the preferred length and coverable by
                // both reaches. For example, a shared length of 12 with maxima of 5 and 6 gives 11
                // < 12, so the corners are not merged.
                if (defLength > _outerInstance.GetPreferredOctilinearSegmentLength(y.GetEdge()) || previousMaximum + nextMaximum < defLength) {
                    return false;
                }

                // Both flags must differ, which is a step shape. A U-turn keeps either IsWestward
                // or IsNorthward and stays as two corners.
                if (y.IsNorthward() == edgeBendConverter.IsNorthward() || y.IsWestward() == edgeBendConverter.IsWestward()) {
                    return false;
                }
                return true;
            }

            private void LimitMaximumTargetFlow(CornerConverter convertedBendConverter,
                bool first, bool second) {
                // Starts unbounded, so with both flags false only the existing maximum applies.
                double allowed = double.MaxValue;
                if (first) {
                    allowed = convertedBendConverter.FirstSegment.Length();
                }
                if (second) {
                    double secondS = convertedBendConverter.SecondSegment.Length();
                    allowed = Math.Min(allowed, secondS);
                }

                // For example, segments of 30 and 10 with both flags set and a ratio of 0.5 give
                // min(30, 10)·0.5 = 5, unless the existing maximum is smaller.
                double allowedS = _outerInstance.GetMaximumOctilinearSegmentRatio(convertedBendConverter.GetEdge()) 
                                  * allowed;
                convertedBendConverter.SetMaximumTargetFlow(Math.Min(allowedS, convertedBendConverter.GetMaximumTargetFlow()));
            }

            public IList<IPlaneObject> BendConverters => _bendConverters;

            /// <summary>
            /// Yields an empty list for a path without corners. Otherwise it joins each converter's
            /// points in order with Splice.
            /// </summary>
            public YList<PointD> CreateBendPoints() {
                YList<PointD> resultList = new YList<PointD>();
                if (BendConverters == null || W3.CollectionUtil.IsEmpty(BendConverters)) {
                    return resultList;
                }
                foreach (IPlaneObject planeObject in BendConverters) {
                    resultList.Splice(((BendConverter) planeObject).GetBendPoints());
                }
                return resultList;
            }
        }
        
        /// <summary>
        /// Base of a convertible corner: its position, edge type, flow range, preferred and target
        /// flow, and fixed flag. As an IPlaneObject, its Bounds feed the sweep line.
        /// </summary>
        public abstract class BendConverter : IPlaneObject {
            /// <summary>
            /// Set in CreateMinimumCostFlowProblem to the corner's orthogonal coordinate and
            /// subtracted from the solved location.
            /// </summary>
            internal double defaultTargetFlow;
            /// <summary>
            /// The converter's own node in the flow graph that is currently being built; it is
            /// replaced when the converter is processed again.
            /// </summary>
            internal Node dummy;
            /// <summary>
            /// Stays 0 unless CreateFixed or MergedCornerConverter sets it.
            /// </summary>
            internal double minimumTargetFlow;
            readonly sbyte edgeType;
            readonly Edge edge;
            readonly double startingX;
            readonly double startingY;
            double maximumTargetFlow;
            double targetFlow;
            double preferredTargetFlow;
            bool isFixed;

            public abstract YList<PointD> GetBendPoints();

            public abstract RectD Bounds { get; }
            
            protected BendConverter(Edge edge, double startingX, double startingY, sbyte edgeType) {
                this.edge = edge;
                this.startingX = startingX;
                this.startingY = startingY;
                this.edgeType = edgeType;
            }

            public sbyte GetEdgeType() {
                return edgeType;
            }

            // the horizontal segment lies west of the corner
            public bool IsWestward() {
                return GetEdgeType() == 1 || GetEdgeType() == 3;
            }

            // the vertical segment lies north of the corner
            public bool IsNorthward() {
                return GetEdgeType() == 0 || GetEdgeType() == 1;
            }

            /// <summary>
            /// Types 1 and 2 have arms west and north, or east and south. Their diagonals from
            /// (x±f, y) to (x, y±f) all lie on lines where x + y is constant.
            /// </summary>
            public bool IsAscending() {
                return GetEdgeType() == 1 || GetEdgeType() == 2;
            }

            public Edge GetEdge() {
                return edge;
            }

            public double GetX() {
                return startingX;
            }

            public double GetY() {
                return startingY;
            }

            /// <summary>
            /// Together with GetMinimumFlowY, this is the corner moved by the minimum flow along
            /// both arms. Its midpoint with the corner is the midpoint of the diagonal at that
            /// flow.
            /// </summary>
            public double GetMinimumFlowX() {
                if (IsWestward()) {
                    return GetX() - minimumTargetFlow;
                }
                return GetX() + minimumTargetFlow;
            }

            public double GetMinimumFlowY() {
                if (IsNorthward()) {
                    return GetY() - minimumTargetFlow;
                }
                return GetY() + minimumTargetFlow;
            }

            /// <summary>
            /// The same construction as the minimum point, but with the maximum flow.
            /// </summary>
            public double GetMaximumFlowX() {
                if (IsWestward()) {
                    return GetX() - GetMaximumTargetFlow();
                }
                return GetX() + GetMaximumTargetFlow();
            }

            public double GetMaximumFlowY() {
                if (IsNorthward()) {
                    return GetY() - GetMaximumTargetFlow();
                }
                return GetY() + GetMaximumTargetFlow();
            }

            protected internal double GetMinimumTargetFlow() {
                return minimumTargetFlow;
            }

            protected void SetMinimumTargetFlow(double flow) {
                minimumTargetFlow = flow;
            }

            protected internal double GetMaximumTargetFlow() {
                return maximumTargetFlow;
            }

            protected internal void SetMaximumTargetFlow(double flow) {
                maximumTargetFlow = flow;
            }

            public double GetTargetFlow() {
                return targetFlow;
            }

            public void SetTargetFlow(double flow) {
                targetFlow = flow;
            }

            public double GetPreferredTargetFlow() {
                return preferredTargetFlow;
            }

            public void SetPreferredTargetFlow(double flow) {
                preferredTargetFlow = flow;
            }
            
            public virtual object GetGroup()
            {
                return null;
            }

            public virtual IList<SegmentGroup> GetGroups()
            {
                return YList<SegmentGroup>.EmptyList;
            }

            public bool IsFixed()
            {
                return isFixed;
            }

            protected void SetFixed(bool isFixed) {
                this.isFixed = isFixed;
            }
            
            /// <summary>
            /// North means the vertical segment reaches more than EPSILON below the horizontal
            /// segment's y. The east flag means the horizontal segment reaches more than EPSILON
            /// left of the vertical segment's x. For example, a horizontal segment from (0,10) to
            /// (10,10) with a vertical segment from (10,10) to (10,0) sets both flags, which gives
            /// type 1.
            /// </summary>
            public static sbyte ComputeEdgeType(LineSegment horizontal, LineSegment vertical) {
                bool north = Math.Min(vertical.FirstEndPoint.Y, vertical.SecondEndPoint.Y) + EPSILON < horizontal.FirstEndPoint.Y;
                bool east = Math.Min(horizontal.FirstEndPoint.X, horizontal.SecondEndPoint.X) + EPSILON < vertical.FirstEndPoint.X;

                if (north && !east) {
                    return 0;
                }
                
                if (north) {
                    return 1;
                }

                if (!east) {
                    return 2;
                }
                return 3;
            }
        }

        // converts a single corner between a horizontal and a vertical segment
        public class CornerConverter : BendConverter {
            readonly RoutedEdgePath path;
            internal readonly LineSegment FirstSegment;
            internal readonly LineSegment SecondSegment;
            /// <summary>
            /// Index of the first segment. It selects the segment cells and partition cells, and
            /// detects the first and last corner.
            /// </summary>
            readonly int edgeSegmentIndex;
            readonly IList<SegmentGroup> groups;
            /// <summary>
            /// Cached by Bounds on first read.
            /// </summary>
            RectD? bounds;
            readonly object group;

            /// <summary>
            /// Builds a free corner whose maximum comes from segment lengths, node margins, fixed
            /// points and cells; its minimum stays 0.
            /// </summary>
            public static CornerConverter Create(LineSegment lineSegment, LineSegment lineSegment1, RoutedEdgePath path,
                int i, int segmentCount, PathSearchConfiguration pathConfiguration) {
                CornerConverter convertedBendConverter = CreateCorner(lineSegment, lineSegment1, path, i, false);
                convertedBendConverter.SetMaximumTargetFlow(convertedBendConverter.ComputeMaximumTargetFlow(segmentCount, pathConfiguration));
                
                return convertedBendConverter;
            }

            /// <summary>
            /// Pins target, minimum and maximum flow to the inset, so the corner keeps that cut
            /// whatever the flow problem does.
            /// </summary>
            public static CornerConverter CreateFixed(LineSegment lineSegment, LineSegment lineSegment1, RoutedEdgePath path,
                int i, double inset) {
                CornerConverter convertedBendConverter = CreateCorner(lineSegment, lineSegment1, path, i, true);
                convertedBendConverter.SetTargetFlow(inset);
                convertedBendConverter.SetMinimumTargetFlow(inset);
                convertedBendConverter.SetMaximumTargetFlow(inset);
                return convertedBendConverter;
            }

            /// <summary>
            /// The corner point is the vertical segment's x and the horizontal segment's y; callers
            /// pass one horizontal and one vertical segment.
            /// </summary>
            static CornerConverter CreateCorner(LineSegment firstSegment, LineSegment secondSegment,
                RoutedEdgePath path, int edgeSegmentIndex, bool isFixed) {
                LineSegment horizontalSegment = OrthogonalPathHelper.IsHorizontal(firstSegment, EPSILON) ? firstSegment : secondSegment;
                LineSegment verticalSegment = OrthogonalPathHelper.IsVertical(firstSegment, EPSILON) ? firstSegment : secondSegment;

                double startX = verticalSegment.FirstEndPoint.X;
                double startY = horizontalSegment.FirstEndPoint.Y;
                
                sbyte edgeType = ComputeEdgeType(horizontalSegment, verticalSegment);

                return new CornerConverter(firstSegment, secondSegment, path,
                    edgeSegmentIndex, startX, startY, edgeType, isFixed);
            }
            
            internal CornerConverter(LineSegment firstSegment, LineSegment secondSegment, RoutedEdgePath path,
                int edgeSegmentIndex, double startX, double startY, sbyte edgeType, bool isFixed)
                : base(path.XW8u(), startX, startY, edgeType) {
                this.path = path;
                this.FirstSegment = firstSegment;
                this.SecondSegment = secondSegment;
                this.edgeSegmentIndex = edgeSegmentIndex;
                SetFixed(isFixed);
                // Bundles of the cells at this segment index and the next. GetGroups returns all
                // non-null ones, while GetGroup returns only the second one.
                SegmentGroup firstGroup = path.GetSegmentCell(edgeSegmentIndex).GetBundle();
                SegmentGroup secondGroup = path.GetSegmentCell(edgeSegmentIndex + 1).GetBundle();
                group = secondGroup;
                if (firstGroup != null || secondGroup != null) {
                    groups = new List<SegmentGroup>();
                } else {
                    groups = YList<SegmentGroup>.EmptyList;
                }
                if (firstGroup != null) {
                    groups.Add(firstGroup);
                }
                if (secondGroup != null) {
                    groups.Add(secondGroup);
                }
            }

            public override object GetGroup()
            {
                return group;
            }

            public override IList<SegmentGroup> GetGroups()
            {
                return groups;
            }

            // computes the bounding box of a convertedBendConverter
            RectD ComputeBounds() {
                // A square of side equal to the maximum flow, in the quadrant spanned by the arms.
                // For example, corner (50,50), westward, not northward, with maximum 10 gives (40,
                // 50, 10, 10).
                double size = GetMaximumTargetFlow();
                return new RectD(GetX() - (IsWestward() ? size : 0), GetY() - (IsNorthward() ? size : 0), size, size);
            }

            public override RectD Bounds {
                get {
                    // Computed once, so the maximum flow must be final before the sweep line first
                    // reads Bounds.
                    if (!bounds.HasValue) {
                        bounds = ComputeBounds();
                    }
                    return bounds.Value;
                }
            }
            
            /// <summary>
            /// Caps the cut by the usable lengths of both segments. Near the source or target, a
            /// stub plus the node margin is reserved. Fixed points on a segment and the borders of
            /// the cells stored for this index also limit the flow.
            /// </summary>
            private double ComputeMaximumTargetFlow(int segmentCount, PathSearchConfiguration pathConfiguration) {
                double previousLineLength = FirstSegment.Length();
                
                // Only the corner right after the source gets this reduction.
                if (edgeSegmentIndex == 0) {
                    InsetsD stubStartingInset = NodeMarginSupport.GetMargins(pathConfiguration.Graph, GetEdge().Source);
                    
                    // For example, a 50-long first segment with a minimum first segment length of
                    // 10, a node-to-edge distance of 15 and right margin 5 leaves max(0, 50 − 20)
                    // = 30.
                    double minDist = Math.Max(
                        pathConfiguration.EdgeRouter.GetEdgeDescriptor(GetEdge()).MinimumFirstSegmentLength,
                        pathConfiguration.EdgeRouter.MinimumNodeToEdgeDistance);
                    
                    // The margin is picked by the segment's direction: positive DeltaX uses Right,
                    // negative DeltaX uses Left, positive DeltaY uses Bottom, and anything else
                    // uses Top.
                    if (FirstSegment.DeltaX > EPSILON) {
                        minDist += stubStartingInset.Right;
                    } else if (FirstSegment.DeltaX < -EPSILON) {
                        minDist += stubStartingInset.Left;
                    } else if (FirstSegment.DeltaY > EPSILON) {
                        minDist += stubStartingInset.Bottom;
                    } else {
                        minDist += stubStartingInset.Top;
                    }
                    
                    previousLineLength = Math.Max(0, previousLineLength - minDist);
                }

                double nextLineLength = SecondSegment.Length();
                
                // segmentCount is the segment count minus one, so this matches the corner between
                // the last two segments.
                if (edgeSegmentIndex == segmentCount - 1) {
                    InsetsD stubTargetInsets = NodeMarginSupport.GetMargins(pathConfiguration.Graph, GetEdge().Target);
                    
                    double minDist = Math.Max(
                        pathConfiguration.EdgeRouter.GetEdgeDescriptor(GetEdge()).MinimumLastSegmentLength,
                        pathConfiguration.EdgeRouter.MinimumNodeToEdgeDistance);
                    
                    // Mirrors the source case, with opposite sides: a segment with positive DeltaX
                    // uses the target's Left margin.
                    if (SecondSegment.DeltaX > EPSILON) {
                        minDist += stubTargetInsets.Left;
                    } else if (SecondSegment.DeltaX < -EPSILON) {
                        minDist += stubTargetInsets.Right;
                    } else if (SecondSegment.DeltaY > EPSILON) {
                        minDist += stubTargetInsets.Top;
                    } else {
                        minDist += stubTargetInsets.Bottom;
                    }
                    
                    nextLineLength = Math.Max(0, nextLineLength - minDist);
                }
                
                // A fixed point on a segment limits that arm to its distance from the corner side
                // end of the segment.
                IEnumerable<IPoint> fixedPoints = GetFixedBendsAndSourceAndTargetPoints(path);
                if (fixedPoints != null) {
                    foreach (IPoint fixedPoint in fixedPoints) {
                        if (FirstSegment.Contains(fixedPoint.X, fixedPoint.Y, 1E-8)) {
                            double dist = FirstSegment.SecondEndPoint.DistanceTo(fixedPoint);
                            previousLineLength = Math.Min(previousLineLength, dist);
                        }
                        if (SecondSegment.Contains(fixedPoint.X, fixedPoint.Y, 1E-8)) {
                            double dist = SecondSegment.FirstEndPoint.DistanceTo(fixedPoint);
                            nextLineLength = Math.Min(nextLineLength, dist);
                        }
                    }
                }

                // avoid maximum target flow to be too large, and thus intersect a node
                double maxTargetFlow = Math.Min(previousLineLength, nextLineLength);
                
                // Cells stored at this index in AW8w and iW8J. Either may be null, in which case
                // it adds no limit.
                PartitionCell firstCell = path.AW8w[edgeSegmentIndex];
                PartitionCell lastCell = path.iW8J[edgeSegmentIndex];

                if (firstCell != null) {
                    double t = Math.Abs(GetY() - firstCell.MinY);
                    double t1 = Math.Abs(GetY() - firstCell.MaxY);
                    double north;
                    // The flow is capped by the distance to the cell border on the vertical arm's
                    // side. It is also capped by the distance to the border on the horizontal
                    // arm's side plus the distance to the opposite horizontal border.
                    if (!IsNorthward()) {
                        maxTargetFlow = Math.Min(maxTargetFlow, t1);
                        north = t;
                    } else {
                        maxTargetFlow = Math.Min(maxTargetFlow, t);
                        north = t1;
                    }

                    double west;
                    if (IsWestward()) {
                        west = Math.Abs(GetX() - firstCell.MinX);
                    } else {
                        west = Math.Abs(GetX() - firstCell.MaxX);
                    }

                    maxTargetFlow = Math.Min(maxTargetFlow, west + north);
                }

                // Mirrors the first cell with the axes swapped: a cap by the border on the
                // horizontal arm's side, and a cap by the sum of the distance to the opposite
                // vertical border and the border on the vertical arm's side.
                if (lastCell != null) {
                    double a = Math.Abs(GetX() - lastCell.MinX);
                    double a1 = Math.Abs(GetX() - lastCell.MaxX);
                    double c;
                    if (IsWestward()) {
                        maxTargetFlow = Math.Min(maxTargetFlow, a);
                        c = a1;
                    } else {
                        maxTargetFlow = Math.Min(maxTargetFlow, a1);
                        c = a;
                    }

                    double north;
                    if (IsNorthward()) {
                        north = Math.Abs(GetY() - lastCell.MinY);
                    } else {
                        north = Math.Abs(GetY() - lastCell.MaxY);
                    }

                    maxTargetFlow = Math.Min(maxTargetFlow, north + c);
                }
                
                return maxTargetFlow;
            }
            
            /// <summary>
            /// Returns the nW8Y points or the cW8H points directly when only one of them is
            /// non-null, a new combined list when both are, and null when neither is.
            /// </summary>
            private IEnumerable<IPoint> GetFixedBendsAndSourceAndTargetPoints(RoutedEdgePath edgePath)
            {
                IEnumerable<IPoint> sourceTargetPoint = edgePath.nW8Y();
                List<IPoint> fixedBends = edgePath.cW8H;
                List<IPoint> points2 = null;

                if (sourceTargetPoint != null) {
                    if (fixedBends == null) {
                        return sourceTargetPoint;
                    }
                    points2 = new List<IPoint>(sourceTargetPoint);
                }

                if (fixedBends != null) {
                    if (points2 == null) {
                        return fixedBends;
                    }
                    ListExtensions.AddAll(points2, fixedBends);
                    return points2;
                }

                return null;
            }

            /// <summary>
            /// For example, corner (100,50), northward and westward, flow 10, with a vertical first
            /// segment gives (100,40) and then (90,50).
            /// </summary>
            public override YList<PointD> GetBendPoints() {
                YList<PointD> list = new YList<PointD>();
                
                double startX = GetX();
                double startY = GetY();
                double flow = GetTargetFlow();

                // A flow that is almost zero keeps the original right-angle corner as one point.
                if (flow < EPSILON) {
                    list.Add(new PointD(startX, startY));
                    return list;
                }

                double y = IsNorthward() ? startY - flow : startY + flow;
                double x = IsWestward() ? startX - flow : startX + flow;

                // The point on the first segment in path direction comes first, so the route runs
                // along the cut in order.
                if (OrthogonalPathHelper.IsVertical(FirstSegment, EPSILON)) {
                    list.Add(new PointD(startX, y));
                    list.Add(new PointD(x, startY));
                } else {
                    list.Add(new PointD(x, startY));
                    list.Add(new PointD(startX, y));
                }

                return list;
            }
        }

        // converts two successive corners that share a short segment
        public class MergedCornerConverter : BendConverter {
            readonly CornerConverter first;
            readonly CornerConverter second;
            readonly RectD bounds;

            /// <summary>
            /// For a step whose corners share a segment of length L, the flow f is the first
            /// corner's arm and L − f is the second's. So the minimum is L minus the second's
            /// maximum and the maximum is the first's maximum. For example, L = 20 with maxima 12
            /// and 15 gives range 5..12 and preferred flow 10.
            /// </summary>
            public MergedCornerConverter(CornerConverter first, CornerConverter second, bool isFixed)
                : base(first.GetEdge(), first.GetX(), first.GetY(), first.GetEdgeType()) {
                this.first = first;
                this.second = second;
                SetFixed(isFixed);
                LineSegment sharedSegment = first.SecondSegment;
                double length = sharedSegment.Length();
                double minimum = length - second.GetMaximumTargetFlow();
                SetMinimumTargetFlow(minimum);
                double maximum = first.GetMaximumTargetFlow();
                SetMaximumTargetFlow(maximum);
                double range = maximum - minimum;
                double half = length / 2;
                SetPreferredTargetFlow(Math.Max(minimum, Math.Min(maximum, half)));
                // The bounds span the shared segment and both arms' possible extent across it, so
                // the sweep line covers every cut that the range allows.
                if (OrthogonalPathHelper.IsHorizontal(sharedSegment, EPSILON)) {
                    double minX = Math.Min(sharedSegment.FirstEndPoint.X, sharedSegment.SecondEndPoint.X);
                    if (IsNorthward()) {
                        bounds = new RectD(minX, GetY() - maximum, length, length + range);
                    } else {
                        bounds = new RectD(minX, GetY() - length + minimum, length, length + range);
                    }
                } else {
                    double minY = Math.Min(sharedSegment.FirstEndPoint.Y, sharedSegment.SecondEndPoint.Y);
                    if (IsWestward()) {
                        bounds = new RectD(GetX() - maximum, minY, length + range, length);
                    } else {
                        bounds = new RectD(GetX() - length + minimum, minY, length + range, length);
                    }
                }
            }

            public override RectD Bounds {
                get {
                    return bounds;
                }
            }

            public override object GetGroup()
            {
                return first.GetGroup();
            }

            /// <summary>
            /// Returns one child's list when the other is empty; otherwise it builds a new list,
            /// which can contain a bundle twice.
            /// </summary>
            public override IList<SegmentGroup> GetGroups()
            {
                IList<SegmentGroup> firstGroups = first.GetGroups();
                IList<SegmentGroup> secondGroups = second.GetGroups();
                if (W3.CollectionUtil.IsEmpty(firstGroups)) {
                    return secondGroups;
                }
                if (W3.CollectionUtil.IsEmpty(secondGroups)) {
                    return firstGroups;
                }
                List<SegmentGroup> groups = new List<SegmentGroup>(firstGroups.Count + secondGroups.Count);
                ListExtensions.AddAll(groups, firstGroups);
                ListExtensions.AddAll(groups, secondGroups);
                return groups;
            }

            /// <summary>
            /// The corners keep the position of the first one and take the second corner's x or y
            /// from it. For example, first corner (0,0) northward, shared segment of length 20 to
            /// (20,0), flow 12: remaining is −8, which gives (0,−12) and (20,8), a 45-degree
            /// diagonal.
            /// </summary>
            public override YList<PointD> GetBendPoints() {
                YList<PointD> list = new YList<PointD>();
                double flow = GetTargetFlow();
                double x = GetX();
                double y = GetY();
                LineSegment sharedSegment = first.SecondSegment;
                double remaining = flow - sharedSegment.Length();
                if (OrthogonalPathHelper.IsHorizontal(sharedSegment, EPSILON)) {
                    list.Add(new PointD(x, y + (IsNorthward() ? -flow : flow)));
                    list.Add(new PointD(second.GetX(), y + (IsNorthward() ? -remaining : remaining)));
                } else {
                    list.Add(new PointD(x + (IsWestward() ? -flow : flow), y));
                    list.Add(new PointD(x + (IsWestward() ? -remaining : remaining), second.GetY()));
                }
                return list;
            }
        }
    }
}
