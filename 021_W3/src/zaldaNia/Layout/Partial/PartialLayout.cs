/*
 * Places only the nodes and edges marked by the node and edge scope data into an existing drawing,
 * and treats all other nodes as fixed. ApplyLayoutImpl picks an orientation, runs
 * ApplyPartialLayout inside an OrientationStage, and then shifts the graph so a reference node
 * keeps its former center. ApplyPartialLayout calls Prepare, which splits the in-scope nodes into
 * PartialSubgraph components and sorts them. It then routes scoped edges between fixed nodes, lays
 * out each component with the core layout, places the components one after another and routes the
 * edges that connect them. Per-run state lives in fields that Prepare must fill before placement
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Partial
{
    public class PartialLayout : LayoutStageBase
    {
        // Specifies whether this partial layout algorithm takes the scope of each node into account when calculating
        // the solution.
        [NotNull]
        public static readonly NodeDataKey<bool> NodeScopeDataKey = W3.LayoutDataKeys.PartialNodeScopeDataKey;

        // Specifies a preferred orientation of each edge.
        [NotNull]
        public static readonly EdgeDataKey<double?> EdgeOrientationDataKey = W3.LayoutDataKeys.PartialEdgeOrientationDataKey;

        // Specifies that this partial layout algorithm should take the scope of each edge into account when
        // calculating the solution.
        [NotNull]
        public static readonly EdgeDataKey<bool> EdgeScopeDataKey = W3.LayoutDataKeys.PartialEdgeScopeDataKey;

        // Specifies the components of the partial layout. Nodes that have the same
        // component id will be placed in the same component by the partial layout algorithm.
        [NotNull]
        public static readonly NodeDataKey<object> ComponentIdDataKey = W3.LayoutDataKeys.PartialComponentIdDataKey;

        /// <summary>
        /// Zero padding that GetGroupNodeInsets returns when a group has no padding entry, so
        /// callers can add its sides without a null check.
        /// </summary>
        private static readonly InsetsD NullInsets = new InsetsD(0, 0, 0, 0);

        /// <summary>
        /// Nodes whose node scope value is true. PrepareComponents fills this list at each run, and
        /// all subgraph construction draws its members from it.
        /// </summary>
        private YList<Node> componentNodes;
        /// <summary>
        /// Holds the nodes whose node scope value is false, or every node when there is no node
        /// scope data. PlaceAllSubgraphs seeds the placed set with them, so placement treats them
        /// as already fixed in position.
        /// </summary>
        private YList<Node> nodesToLayout;
        /// <summary>
        /// Set copy of nodesToLayout for constant-time membership tests in EstimateGroupSize,
        /// AreAllDescendantsPlaced, CollectFixedComponent and AssignClearAreaComponents.
        /// </summary>
        private HashSet<Node> nodesToLayoutSet;
        /// <summary>
        /// Edges at in-scope nodes whose two endpoints map to different subgraphNodeMap entries; a
        /// fixed endpoint maps to null and so also counts as different. Prepare resets their paths,
        /// and ArrangeSubgraphs routes them at the end unless RouteInterEdgesImmediately is set.
        /// </summary>
        private List<Edge> innerPartialEdges;
        /// <summary>
        /// Edges in edge scope whose endpoints are both outside node scope. ApplyPartialLayout
        /// routes them before any component is placed, while the in-scope nodes are hidden.
        /// </summary>
        private List<Edge> outerPartialEdges;
        /// <summary>
        /// Components to place. SortSubgraphs replaces the array with the placement order, and
        /// PlaceSubgraphsInSequence, MirrorSubgraphs and ImproveOrientation follow that order.
        /// </summary>
        private PartialSubgraph[] subgraphs;
        /// <summary>
        /// Filled by EstimateGroupSize for in-scope groups: the box around their fixed children and
        /// padded inner-group content, or null when there is none. PlaceGroupSubgraph uses it to
        /// keep the group covering that content.
        /// </summary>
        private IMapper<Node, RectD?> groupContentBounds;
        /// <summary>
        /// Group nodes that are not in node scope, collected by ConstrainSubgraphComponentMapper
        /// while SortSubgraphs runs inside Prepare. CreatePlacementConstraints later turns them
        /// into obstacles when a placement area may grow.
        /// </summary>
        private YList<Node> fixedGroupNodes;
        /// <summary>
        /// Set only when InitializeEdgePartition's conditions hold; null turns off layer bounds in
        /// CreatePlacementConstraints and makes EstimateIterativeCrCount use a factor of 1.
        /// </summary>
        private EdgePartition edgePartition;
        /// <summary>
        /// Start of the current partial run; GetRemainingDuration measures StopDuration from here.
        /// </summary>
        private DateTime startTime;
        private RoutingStyle edgeRoutingStyle;
        /// <summary>
        /// Maps a parent group to the list of PartialSubgraph objects whose representative is its
        /// direct child. Groups without such components map to null.
        /// </summary>
        private IMapper<Node, YList<object>> subgraphCompoundMap;
        /// <summary>
        /// Maps each member node to its PartialSubgraph. Nodes in no subgraph map to null, and the
        /// code treats them as fixed neighbors.
        /// </summary>
        private IMapper<Node, PartialSubgraph> subgraphNodeMap;
        private zaldaNia.Layout.LayoutOrientation orientation;
        /// <summary>
        /// Direction passed to the port candidate side tests; null when no direction is preferred.
        /// </summary>
        private Direction? preferredOrientation;
        /// <summary>
        /// True when AdaptEdgesOrientations settles on a concrete direction. It gates the edge
        /// partition, orientation-aware placement and ImproveOrientation, and limits mirroring to
        /// the horizontal axis.
        /// </summary>
        private bool areNorthEastSouthWestOrientationsUsed;
        /// <summary>
        /// True for group nodes that are in node scope and false for all other nodes.
        /// PrepareComponents rewrites every node's entry at each run, so values from a previous
        /// graph do not linger.
        /// </summary>
        private readonly IMapper<Node, bool> originalFixedGroupMapper;
        private LayoutGraphGrouping grouping;
        private GroupBoundaryEdges groupBoundaryEdges;
        /// <summary>
        /// Node whose center is recorded before the layout and restored afterwards by
        /// FixLayoutCenter; chosen as the first node outside node scope, else the first node.
        /// </summary>
        private Node referenceNode;
        /// <summary>
        /// Single placer reused for every component; SetDefaultParameters reconfigures it before
        /// each arrangement, and TryPlace adjusts alignment and time per call.
        /// </summary>
        private readonly SubgraphPlacer localLayout;
        /// <summary>
        /// Search radius and spacing hint derived from the minimum node distance in its setter; it
        /// is never below 20.
        /// </summary>
        private double graphicsFuzziness;
        private IAreaEdgeRouter edgeRouter;
        /// <summary>
        /// Created per run in Prepare and shared by RouteEdges and ClearArea, so both route with
        /// the same style and orientation flag.
        /// </summary>
        private AreaEdgeRoutingData routingContext;
        /// <summary>
        /// Fallback location used by GetBarycenter when a component has no neighbors at all. It
        /// starts as the top-left of the first fixed node and is then replaced by the center of
        /// each component just placed.
        /// </summary>
        private PointD? originalPosition;
        /// <summary>
        /// Component ids handed to ClearAreaLayout. They are filled only when
        /// AllowMovingFixedElements is set, and the map is disposed at the end of
        /// PlaceAllSubgraphs.
        /// </summary>
        private IMapper<Node, object> clearAreaComponentIds;
        /// <summary>
        /// Component id data for the run. When present it overrides ComponentAssignmentStrategy in
        /// SetFixedAndPartialSubgraphs and prevents the edge partition from being built.
        /// </summary>
        private IMapper<Node, object> originalSubgraphCompoundMap;

        private bool allowMovingFixedElements;
        private bool routeInterEdgesImmediately;
        private bool resizeFixedGroups;
        private SubgraphPlacement subgraphPlacement;
        private bool considerNodeAlignment;
        private ComponentAssignmentStrategy componentAssignmentStrategy;
        private bool optimizeOrientation;
        private PartialLayoutOrientation configuredOrientation;
        private bool allowMirroring;

        /// <summary>
        /// The initializer value is replaced by the constructor, which assigns 15 through the
        /// setter so graphicsFuzziness is derived too.
        /// </summary>
        private double minimumNodeDistance = 10;
        /// <summary>
        /// TimeSpan.MaxValue means no time limit; GetRemainingDuration returns it unchanged.
        /// </summary>
        private TimeSpan stopDuration = TimeSpan.MaxValue;
        private bool compaction = true; // specifies whether the components are compacted


        /// <summary>
        /// Sets the defaults through the property setters so derived state follows them:
        /// MinimumNodeDistance 15 yields graphicsFuzziness 22.5, and EdgeRoutingStyle StraightLine
        /// creates the initial straight-line router. The core layout may be null, in which case
        /// ApplyCoreLayout skips the per-component layout.
        /// </summary>
        public PartialLayout([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
        {
            // Created once and reused across runs; PrepareComponents overwrites the entry of every
            // node at each run.
            originalFixedGroupMapper = Mappers.CreateMapper<Node, bool>();
            SubgraphPlacement = SubgraphPlacement.Barycenter;
            ComponentAssignmentStrategy = ComponentAssignmentStrategy.Single;
            LayoutOrientation = PartialLayoutOrientation.None;
            MinimumNodeDistance = 15;
            localLayout = new SubgraphPlacer();
            areNorthEastSouthWestOrientationsUsed = false;
            AllowMirroring = false;
            OptimizeOrientation = false;
            EdgeRoutingStyle = RoutingStyle.StraightLine;
        }


        /// <summary>
        /// When true, PlaceSubgraph sets a maximum move distance, GetCandidatePositions adds
        /// alternative positions, TryPlace lets the placer displace fixed elements, and a failed
        /// placement falls back to ClearArea. It also makes PlaceAllSubgraphs assign clear-area
        /// component ids.
        /// </summary>
        public bool AllowMovingFixedElements
        {
            get { return allowMovingFixedElements; }
            set { allowMovingFixedElements = value; }
        }


        /// <summary>
        /// Time budget for one partial run, counted from startTime. GetRemainingDuration subtracts
        /// the elapsed time and hands the rest to the placer and the edge router. Zero is accepted
        /// and leaves no time; a negative value throws.
        /// </summary>
        public TimeSpan StopDuration
        {
            get { return stopDuration; }
            set
            {
                if (value.Ticks < 0)
                {
                    throw new ArgumentException("Negative Duration");
                }

                stopDuration = value;
            }
        }


        /// <summary>
        /// When true, PlaceSubgraphAndRoute routes each component's inter-edges right after placing
        /// it and marks them placed, so later components see them. Otherwise innerPartialEdges are
        /// routed together at the end of ArrangeSubgraphs.
        /// </summary>
        public bool RouteInterEdgesImmediately
        {
            get { return routeInterEdgesImmediately; }
            set { routeInterEdgesImmediately = value; }
        }


        /// <summary>
        /// Passed to the placer by SetDefaultParameters before each arrangement.
        /// </summary>
        public bool ComponentCompaction
        {
            get { return compaction; }
            set { compaction = value; }
        }


        /// <summary>
        /// Lets groups outside node scope grow. It enables ResizeAncestorGroups after each
        /// placement, makes FitGroupNode refit every group, lets CreatePlacementConstraints mark
        /// their areas resizable, and adds ordering edges in ConstrainSubgraphComponentMapper.
        /// </summary>
        public bool ResizeFixedGroups
        {
            get { return resizeFixedGroups; }
            set { resizeFixedGroups = value; }
        }


        /// <summary>
        /// Barycenter places near connected neighbors and may mirror; FromSketch keeps each
        /// component near its current center, lowers the placer's search steps to 200 and skips
        /// group resizing in EstimateGroupSize.
        /// </summary>
        public SubgraphPlacement SubgraphPlacement
        {
            get { return subgraphPlacement; }
            set { subgraphPlacement = value; }
        }


        /// <summary>
        /// Must not be negative. Besides the distance itself, the setter derives graphicsFuzziness,
        /// and obstacles around groups are inflated by this value on every side.
        /// </summary>
        public double MinimumNodeDistance
        {
            get
            {
                return minimumNodeDistance;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Negative minimum node distance: " + value);
                }

                minimumNodeDistance = value;
                // For example, 10 gives max(15, 20) = 20, and 40 gives max(60, 20) = 60.
                graphicsFuzziness = Math.Max(value * 1.5, 20.0);
            }
        }

        /// <summary>
        /// Passed to the placer for node components only; TryPlace turns it off for group
        /// components. It also makes AdjustPosition build alignment candidates when no
        /// orientation-aware search applies.
        /// </summary>
        public bool ConsiderNodeAlignment
        {
            get { return considerNodeAlignment; }
            set { considerNodeAlignment = value; }
        }

        /// <summary>
        /// Read only when no component id data is present. Single makes one component per in-scope
        /// node, Connected uses connected in-scope parts, and Clustering uses edge-betweenness
        /// clusters.
        /// </summary>
        public ComponentAssignmentStrategy ComponentAssignmentStrategy
        {
            get { return componentAssignmentStrategy; }
            set { componentAssignmentStrategy = value; }
        }

        /// <summary>
        /// When set, and a concrete orientation is in use, ImproveOrientation re-places top-level
        /// components whose edges do not follow that orientation.
        /// </summary>
        public bool OptimizeOrientation
        {
            get { return optimizeOrientation; }
            set { optimizeOrientation = value; }
        }


        /// <summary>
        /// Returns null until a router exists. Assigning an algorithm wraps it in
        /// LayoutAlgorithmEdgeRouter, and a later EdgeRoutingStyle assignment replaces that wrapper
        /// with a built-in router.
        /// </summary>
        [CanBeNull]
        public ILayoutAlgorithm EdgeRouter
        {
            get
            {
                return edgeRouter == null
                           ? null
                           : edgeRouter.XNiS();
            }
            set { edgeRouter = new LayoutAlgorithmEdgeRouter(value); }
        }

        /// <summary>
        /// Assigning a style rebuilds the router through CreateEdgeRouter, discarding any algorithm
        /// set through EdgeRouter. The style also goes into the routing context each run.
        /// </summary>
        public RoutingStyle EdgeRoutingStyle
        {
            get { return edgeRoutingStyle; }
            set
            {
                edgeRoutingStyle = value;
                edgeRouter = CreateEdgeRouter(edgeRoutingStyle);
            }
        }


        /// <summary>
        /// Read by AdaptEdgesOrientations at each run, so a change takes effect with the next
        /// layout.
        /// </summary>
        public PartialLayoutOrientation LayoutOrientation
        {
            get { return configuredOrientation; }
            set { configuredOrientation = value; }
        }


        /// <summary>
        /// Only honored with Barycenter placement. Components are tried mirrored after a first
        /// placement pass, and then everything is placed again.
        /// </summary>
        public bool AllowMirroring
        {
            get { return allowMirroring; }
            set { allowMirroring = value; }
        }



        /// <summary>
        /// Turns LayoutOrientation into three fields: the orientation for the OrientationStage, the
        /// preferred port direction, and whether a concrete direction is in use. The four explicit
        /// settings map directly; AutoDetect derives the direction from the fixed edges.
        /// </summary>
        private void AdaptEdgesOrientations(LayoutGraph graph)
        {
            var config = LayoutOrientation;
            switch (config)
            {
                case PartialLayoutOrientation.TopToBottom:
                    {
                        areNorthEastSouthWestOrientationsUsed = true;
                        orientation = zaldaNia.Layout.LayoutOrientation.TopToBottom;
                        preferredOrientation = Direction.Down;
                        break;
                    }

                case PartialLayoutOrientation.BottomToTop:
                    {
                        areNorthEastSouthWestOrientationsUsed = true;
                        orientation = zaldaNia.Layout.LayoutOrientation.BottomToTop;
                        preferredOrientation = Direction.Up;
                        break;
                    }

                case PartialLayoutOrientation.LeftToRight:
                    {
                        areNorthEastSouthWestOrientationsUsed = true;
                        orientation = zaldaNia.Layout.LayoutOrientation.LeftToRight;
                        preferredOrientation = Direction.Right;
                        break;
                    }

                case PartialLayoutOrientation.RightToLeft:
                    {
                        areNorthEastSouthWestOrientationsUsed = true;
                        orientation = zaldaNia.Layout.LayoutOrientation.RightToLeft;
                        preferredOrientation = Direction.Left;
                        break;
                    }

                case PartialLayoutOrientation.AutoDetect:
                    {
                        // Scope data is read here so the filter below can exclude every edge
                        // touching an in-scope node or itself in edge scope.
                        var nodeScope = graph.Context.GetItemData(NodeScopeDataKey);
                        var edgeScope = graph.Context.GetItemData(EdgeScopeDataKey);
                        // Keeps only edges whose endpoints are both outside node scope and which
                        // are not in edge scope, so the main direction comes from the fixed part
                        // of the drawing.
                        IMapper<Edge, bool> edgeFilter =
                            Mappers.FromDelegate<Edge, bool>(
                                edge =>
                                    (nodeScope == null || (!nodeScope[edge.Source] && !nodeScope[edge.Target])) &&
                                    (edgeScope == null || !edgeScope[edge]), null);

                        var direction = W3.LayoutGraphUtil.GetMainEdgeDirection(graph, edgeFilter);
                        // Each of the four recognized results selects one orientation and the
                        // matching preferred direction; any other result falls back to the same
                        // state as None.
                        if (direction == W3.EdgeDirection.xOa)
                        {
                            areNorthEastSouthWestOrientationsUsed = true;
                            orientation = zaldaNia.Layout.LayoutOrientation.BottomToTop;
                            preferredOrientation = Direction.Up;
                        }
                        else if (direction == W3.EdgeDirection.GOq)
                        {
                            areNorthEastSouthWestOrientationsUsed = true;
                            orientation = zaldaNia.Layout.LayoutOrientation.LeftToRight;
                            preferredOrientation = Direction.Right;
                        }
                        else if (direction == W3.EdgeDirection.mOc)
                        {
                            areNorthEastSouthWestOrientationsUsed = true;
                            orientation = zaldaNia.Layout.LayoutOrientation.RightToLeft;
                            preferredOrientation = Direction.Left;
                        }
                        else if (direction == W3.EdgeDirection.jOb)
                        {
                            areNorthEastSouthWestOrientationsUsed = true;
                            orientation = zaldaNia.Layout.LayoutOrientation.TopToBottom;
                            preferredOrientation = Direction.Down;
                        }
                        else
                        {
                            // No dominant direction: the stage uses TopToBottom, but
                            // orientation-dependent steps stay off because the flag is false.
                            areNorthEastSouthWestOrientationsUsed = false;
                            orientation = zaldaNia.Layout.LayoutOrientation.TopToBottom;
                            preferredOrientation = null;
                        }

                        break;
                    }

                // None and any unknown value disable orientation handling while still giving the
                // stage a valid TopToBottom orientation.
                case PartialLayoutOrientation.None:
                default:
                    {
                        areNorthEastSouthWestOrientationsUsed = false;
                        orientation = zaldaNia.Layout.LayoutOrientation.TopToBottom;
                        preferredOrientation = null;
                        break;
                    }
            }
        }


        /// <summary>
        /// Runs the partial algorithm only when node or edge scope data exists; otherwise the whole
        /// graph goes to the core layout. A null or empty graph is left unchanged.
        /// </summary>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            if (graph == null || graph.Nodes.Count <= 0)
            {
                return;
            }

            // Per-run state from an earlier call is cleared so GetCenterOfOriginalLayout and
            // PrepareComponents start fresh.
            originalPosition = null;
            referenceNode = null;

            if (graph.Context.GetItemData(NodeScopeDataKey) != null || graph.Context.GetItemData(EdgeScopeDataKey) != null)
            {
                OnLayoutStarted(Clock.CurrentMilliseconds());
                startTime = Clock.Now();
                // Captured before the stage runs; SetFixedAndPartialSubgraphs and
                // InitializeEdgePartition branch on whether it is null.
                originalSubgraphCompoundMap = graph.Context.GetItemData(ComponentIdDataKey);

                // Must run before any node moves, because it records the reference node's current
                // center for FixLayoutCenter.
                var center = GetCenterOfOriginalLayout(graph);

                // The orientation must be known before the stage is built, because the stage is
                // created with it.
                AdaptEdgesOrientations(graph);
                // ApplyPartialLayout runs inside the orientation stage with mirroring disabled, so
                // its Y-based orientation checks work in the stage's rotated frame.
                LayoutStageStack.ApplyStage(new OrientationStage(null, zaldaNia.Layout.LayoutOrientation.TopToBottom)
                { Orientation = orientation, MirroredOrientations = MirroredOrientations.None },
                    graph, ApplyPartialLayout);

                // Moves the whole drawing back so the reference node sits where it was before the
                // run.
                FixLayoutCenter(graph, center);
                return;
            }

            // Without scope data there is nothing partial to do, so the core layout handles the
            // whole graph.
            base.ApplyCoreLayout(graph);
        }


        /// <summary>
        /// Reconfigures the shared placer before each arrangement, because the properties may have
        /// changed since the last run.
        /// </summary>
        private void SetDefaultParameters()
        {
            localLayout.SetMinimumDistance(minimumNodeDistance);
            localLayout.SetConsiderNodeAlignment(ConsiderNodeAlignment);
            localLayout.SetConsiderEdges(true);
            localLayout.SetCompaction(ComponentCompaction);
            localLayout.SetResolveOverlaps(true);
            localLayout.SetMaximumIterations(int.MaxValue);
            // Sketch-based placement uses 200 search steps instead of 500, searching less around
            // the given positions.
            if (UseCriticalPhaseConditions())
            {
                localLayout.SetSearchSteps(200);
                return;
            }

            localLayout.SetSearchSteps(500);
        }


        /// <summary>
        /// Chooses the reference node as a side effect: the first node outside node scope, or the
        /// first node when all are in scope. Returns that node's center, or null only for a graph
        /// with no nodes.
        /// </summary>
        private PointD? GetCenterOfOriginalLayout(LayoutGraph graph)
        {
            var nodeScope = graph.Context.GetItemData(NodeScopeDataKey);
            foreach (var node in graph.Nodes)
            {
                if (nodeScope == null || !nodeScope[node])
                {
                    referenceNode = node;
                    break;
                }
            }

            // Reached when every node is in node scope; the first node is used so the drawing
            // still gets anchored.
            if (referenceNode == null && graph.Nodes.First != null)
            {
                referenceNode = graph.Nodes.First;
            }

            if (referenceNode != null)
            {
                return referenceNode.Layout.Center;
            }

            return null;
        }


        /// <summary>
        /// Core of a partial run, executed inside the orientation stage. The order matters: Prepare
        /// builds all per-run state, outer edges are routed while only fixed elements are visible,
        /// components get their internal layout, and only then are they positioned among the fixed
        /// elements.
        /// </summary>
        internal void ApplyPartialLayout([NotNull] LayoutGraph graph)
        {
            LayoutGraphGrouping replacedGrouping = null;
            // Nested graphs get a replacement grouping for the run, which the last line restores.
            if (!LayoutGraphGrouping.IsFlat(graph))
            {
                replacedGrouping = LayoutGraphGrouping.ReplaceGrouping(graph, graph.IsGroupNode, graph.GetParent);
            }

            // Everything below reads fields that Prepare fills, so it must come first.
            Prepare(graph);
            // Routing these edges with the in-scope nodes hidden lets them run between fixed
            // elements without reacting to components that are about to move.
            if (!W3.CollectionUtil.IsNullOrEmpty(outerPartialEdges))
            {
                var hider = new LayoutGraphHider(graph);
                hider.HideNodes(componentNodes);
                RouteEdgesBetweenFixedElements(graph, outerPartialEdges);
                hider.UnhideAll();
            }

            // Lays out each component on its own before positioning it.
            ApplyCoreLayout(graph);
            // The component node lists go to the overridable placement hook.
            PlaceSubgraphs(graph, GetSubgraphNodes(subgraphs));
            // Restores the original grouping replaced above; skipped for flat graphs, where
            // nothing was replaced.
            replacedGrouping?.Restore();
        }


        /// <summary>
        /// Collects every PartialSubgraph's GetAllNodes result in the same index order as the input
        /// array.
        /// </summary>
        private static IEnumerable<Node>[] GetSubgraphNodes(PartialSubgraph[] partialSubgraphs)
        {
            var result = new IEnumerable<Node>[partialSubgraphs.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = partialSubgraphs[i].GetAllNodes();
            }

            return result;
        }


        /// <summary>
        /// Builds an edge partition only when no component id data exists, a concrete direction is
        /// in use, and each in-scope node is its own component. In every other case the field is
        /// reset to null so a partition from a previous run is not reused.
        /// </summary>
        private void InitializeEdgePartition(LayoutGraph graph)
        {
            if (originalSubgraphCompoundMap == null && areNorthEastSouthWestOrientationsUsed &&
                ComponentAssignmentStrategy == ComponentAssignmentStrategy.Single)
            {
                edgePartition = new EdgePartition(minimumNodeDistance);
                edgePartition.Init(graph, grouping);
                return;
            }

            edgePartition = null;
        }


        /// <summary>
        /// Builds all per-run state. PrepareComponents must run before SetFixedAndPartialSubgraphs,
        /// which uses componentNodes. That in turn must run before
        /// ConnectFixedNodesOriginWithPartialSubgraphs, which reads subgraphNodeMap.
        /// </summary>
        private void Prepare(LayoutGraph graph)
        {
            grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            groupBoundaryEdges = new GroupBoundaryEdges(grouping);
            routingContext = new AreaEdgeRoutingData(graph, edgeRoutingStyle, areNorthEastSouthWestOrientationsUsed);

            // create some helper mappings
            PrepareComponents(graph);
            // Needs the grouping view created above; SortSubgraphs, called inside
            // SetFixedAndPartialSubgraphs, then uses the partition for priorities.
            InitializeEdgePartition(graph);
            SetFixedAndPartialSubgraphs(graph);
            // Requires subgraphNodeMap, which the previous call builds.
            ConnectFixedNodesOriginWithPartialSubgraphs();
            ConnectFixedAndPartialEdgesOriginWithPartialSubgraphs(graph);

            // Old paths of edges that will be rerouted are discarded. Port offsets are reset to
            // the node center unless LayoutPortCandidate reports a candidate for that end.
            foreach (Edge edge in innerPartialEdges)
            {
                edge.ResetPath();
                if (LayoutPortCandidate.Source(edge) == null)
                {
                    edge.SourcePortOffset = PointD.Origin;
                }

                if (LayoutPortCandidate.Target(edge) == null)
                {
                    edge.TargetPortOffset = PointD.Origin;
                }
            }
        }

        /// <summary>
        /// Splits all nodes by node scope: in-scope nodes go to componentNodes, the rest to
        /// nodesToLayout and its set. In-scope group nodes are also flagged in
        /// originalFixedGroupMapper. With no node scope data, every node lands in nodesToLayout.
        /// </summary>
        private void PrepareComponents(LayoutGraph graph)
        {
            componentNodes = new YList<Node>();
            nodesToLayout = new YList<Node>();
            nodesToLayoutSet = new HashSet<Node>();

            var nodeScope = graph.Context.GetItemData(NodeScopeDataKey);
            foreach (var node in graph.Nodes)
            {
                // Every node's entry is reset to false first, so only in-scope groups end up true.
                originalFixedGroupMapper[node] = false;
                if (nodeScope != null && nodeScope[node])
                {
                    componentNodes.Add(node);
                    if (grouping.IsGroupNode(node))
                    {
                        originalFixedGroupMapper[node] = true;
                    }
                }
                else
                {
                    nodesToLayout.Add(node);
                    nodesToLayoutSet.Add(node);
                    // Only the first out-of-scope node sets the fallback position; GetBarycenter
                    // reads it for components without neighbors.
                    if (!originalPosition.HasValue)
                    {
                        originalPosition = node.Layout.TopLeft;
                    }
                }
            }
        }

        /// <summary>
        /// Collects edges at in-scope nodes that cross component borders, including edges to fixed
        /// nodes, whose subgraphNodeMap entry is null.
        /// </summary>
        private void ConnectFixedNodesOriginWithPartialSubgraphs()
        {
            innerPartialEdges = new List<Edge>();
            if (componentNodes != null && componentNodes.Count != 0)
            {
                foreach (var node in componentNodes)
                {
                    foreach (var edge in node.Edges)
                    {
                        // Compares component identity: different PartialSubgraph objects, or one
                        // object and null, mark the edge as crossing.
                        if (!ReferenceEquals(subgraphNodeMap[edge.Source], subgraphNodeMap[edge.Target]))
                        {
                            innerPartialEdges.Add(edge);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Collects scoped edges that connect only fixed nodes. Without edge scope data the list
        /// stays empty, and ApplyPartialLayout skips the early routing.
        /// </summary>
        private void ConnectFixedAndPartialEdgesOriginWithPartialSubgraphs(LayoutGraph graph)
        {
            outerPartialEdges = new List<Edge>();
            var edgeScope = graph.Context.GetItemData(EdgeScopeDataKey);

            if (edgeScope != null)
            {
                var nodeScope = graph.Context.GetItemData(NodeScopeDataKey);
                foreach (var edge in graph.Edges)
                {
                    // An edge qualifies when it is in edge scope and neither endpoint is in node
                    // scope; with no node scope data only the edge scope matters.
                    if (edgeScope[edge] &&
                        (nodeScope == null || !nodeScope[edge.Source] && !nodeScope[edge.Target]))
                    {
                        outerPartialEdges.Add(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps each node list in a PartialSubgraph, keeping the index order of the input array.
        /// </summary>
        private PartialSubgraph[] SetUpSubgraphs(YList<Node>[] components, LayoutGraph graph, IMapper<Node, bool> containsFixedNodes)
        {
            var partialSubgraphs = new PartialSubgraph[components.Length];
            for (int i = 0; i < partialSubgraphs.Length; i++)
            {
                partialSubgraphs[i] = SetUpSubgraph(components[i], graph, containsFixedNodes);
            }

            return partialSubgraphs;
        }

        /// <summary>
        /// A component counts as a group component only when it consists of exactly one group node.
        /// Only such a component can report containing fixed nodes, taken from the flag computed by
        /// MarkGroupsContainingFixedNodes.
        /// </summary>
        private PartialSubgraph SetUpSubgraph(YList<Node> nodes, LayoutGraph graph, IMapper<Node, bool> containsFixedNodes)
        {
            var first = nodes.First;
            // A component of several nodes is never a group component, even if one of its nodes is
            // a group.
            bool isGroup = nodes.Count == 1 && grouping.IsGroupNode(first);
            bool containsFixed = isGroup && containsFixedNodes[first];
            return new PartialSubgraph(nodes, isGroup, containsFixed, graph);
        }

        /// <summary>
        /// Builds the components by the active strategy, then indexes them: member node to
        /// component, parent group to components, and per component its placed neighbors,
        /// inter-edges and inner edges. The method ends by sorting the components into placement
        /// order.
        /// </summary>
        private void SetFixedAndPartialSubgraphs(LayoutGraph graph)
        {
            var containsFixedNodes = Mappers.CreateMapper<Node, bool>();
            // Group nodes whose subtree holds a fixed node are flagged before components are
            // built, because SetUpSubgraph reads the flags.
            MarkGroupsContainingFixedNodes(containsFixedNodes);

            // Component id data takes precedence: in-scope non-group nodes with the same parent
            // and the same id are chained by temporary edges and then split into connected
            // components.
            if (originalSubgraphCompoundMap != null)
            {
                var hider = new LayoutGraphHider(graph);
                hider.HideNodes(nodesToLayout);
                // All real edges are hidden so only the temporary edges connect nodes. Each
                // in-scope group node therefore becomes a component of its own.
                hider.HideEdges(graph.Edges);
                var auxiliaryEdges = new YList<Edge>();
                var representatives = new HashMap<GroupComponentKey, Node>();
                foreach (var node in graph.Nodes)
                {
                    if (!grouping.IsGroupNode(node))
                    {
                        var componentId = originalSubgraphCompoundMap[node];
                        // The key pairs parent and id, so equal ids under different parents still
                        // form separate components.
                        var key = new GroupComponentKey(grouping.GetParent(node), componentId);
                        if (representatives.ContainsKey(key))
                        {
                            // The first node seen for a key becomes its representative, and each
                            // later node is linked to it. For example, three nodes with id A under
                            // the same parent give two temporary edges and one component.
                            var edge = graph.CreateEdge(representatives[key], node, null, RelativePosition.After, null, RelativePosition.After);
                            auxiliaryEdges.Add(edge);
                        }
                        else
                        {
                            representatives[key] = node;
                        }
                    }
                }

                // Components are computed while the temporary edges exist; they are removed right
                // after, before the hidden elements are shown again.
                subgraphs = SetUpSubgraphs(W3.GraphConnectivity.FindConnectedComponents(graph, null), graph, containsFixedNodes);
                foreach (var edge in auxiliaryEdges)
                {
                    graph.Remove(edge);
                }

                hider.UnhideAll();
            }
            else if (ComponentAssignmentStrategy == ComponentAssignmentStrategy.Single)
            {
                // One component per in-scope node, in componentNodes order.
                subgraphs = new PartialSubgraph[componentNodes.Count];
                int i = 0;
                foreach (var node in componentNodes)
                {
                    subgraphs[i++] = SetUpSubgraph(new YList<Node>(node), graph, containsFixedNodes);
                }
            }
            else if (ComponentAssignmentStrategy == ComponentAssignmentStrategy.Connected)
            {
                // Components are connected parts of the in-scope nodes, after hiding group-related
                // edges and edges between different grid cells so those links do not join
                // components.
                var hider = new LayoutGraphHider(graph);
                HideIntraComponentPartialEdges(graph, hider, grouping, groupBoundaryEdges);
                HideEdgesCrossingClusterBorders(graph, hider);
                // Fixed nodes are hidden so connectivity is computed over in-scope nodes only.
                hider.HideNodes(nodesToLayout);
                subgraphs = SetUpSubgraphs(W3.GraphConnectivity.FindConnectedComponents(graph, null), graph, containsFixedNodes);
                hider.UnhideAll();
            }
            else if (ComponentAssignmentStrategy == ComponentAssignmentStrategy.Clustering)
            {
                // Fixed nodes stay visible here, so the clustering runs on the whole graph minus
                // the hidden edges, and GetClusters then keeps only in-scope nodes.
                var hider = new LayoutGraphHider(graph);
                HideIntraComponentPartialEdges(graph, hider, grouping, groupBoundaryEdges);
                HideEdgesCrossingClusterBorders(graph, hider);
                // Cluster lists come back grouped by renumbered cluster id, one list per cluster.
                subgraphs = SetUpSubgraphs(GetClusters(graph, componentNodes), graph, containsFixedNodes);
                hider.UnhideAll();
            }

            // Both maps are rebuilt at each run; nodes that belong to no component keep null
            // entries.
            subgraphNodeMap = Mappers.CreateMapper<Node, PartialSubgraph>();
            subgraphCompoundMap = Mappers.CreateMapper<Node, YList<object>>();

            for (int i = 0; i < subgraphs.Length; i++)
            {
                var component = subgraphs[i];

                foreach (var node in component.GetNodes())
                {
                    subgraphNodeMap[node] = component;
                }

                // Components are attached to the parent of their representative; top-level
                // components, whose parent is null, are not recorded.
                var parent = grouping.GetParent(component.GetRepresentative());
                if (parent != null)
                {
                    var compounds = subgraphCompoundMap[parent];
                    if (compounds != null)
                    {
                        compounds.Add(component);
                    }
                    else
                    {
                        compounds = new YList<object>();
                        compounds.Add(component);
                        subgraphCompoundMap[parent] = compounds;
                    }
                }
            }

            // Edge orientation weights decide whether a component should respect the preferred
            // direction.
            var edgeOrientations = graph.Context.GetItemData(EdgeOrientationDataKey);
            for (int i = 0; i < subgraphs.Length; i++)
            {
                var subgraph = subgraphs[i];
                // Without orientation data every component considers orientation. With data, a
                // component considers it only if at least one inter-edge has a non-zero weight; a
                // missing weight counts as 1.
                var considerOrientation = edgeOrientations == null;
                foreach (var n in subgraph.GetNodes())
                {
                    foreach (var e in n.Edges)
                    {
                        var opposite = e.Opposite(n);
                        var oppositeSubgraph = subgraphNodeMap[opposite];
                        // A neighbor with no component is fixed, so it and the connecting edge
                        // become placement anchors for this component.
                        if (oppositeSubgraph == null)
                        {
                            subgraph.AddPlacedNeighbor(opposite);
                            subgraph.AddPlacedNeighborEdge(e);
                        }

                        // Edges to fixed nodes also land here, because null never equals a
                        // component; both kinds are inter-edges.
                        if (!ReferenceEquals(oppositeSubgraph, subgraph))
                        {
                            subgraph.AddInterEdge(e);
                            // Example: inter-edge weights 0 and null give 0 and 1, so the second
                            // one switches consideration on.
                            double? edgeOrientation = edgeOrientations == null ? (double?) null : edgeOrientations[e];
                            var weight = edgeOrientation ?? 1;
                            if (!considerOrientation && weight != 0)
                            {
                                considerOrientation = true;
                            }
                        }
                        else if (ReferenceEquals(e.Source, n))
                        {
                            // Inner edges are recorded only from the source side, so an edge
                            // between two members is added once.
                            subgraph.AddInnerEdge(e);
                        }
                    }
                }

                // Orientation is considered only when a concrete direction is in use and the
                // component has a weighted inter-edge (or no weight data exists).
                subgraph.SetConsiderOrientation(areNorthEastSouthWestOrientationsUsed & considerOrientation);
            }

            // Sorting needs the placed-neighbor lists collected above and replaces the subgraphs
            // array with the placement order.
            SortSubgraphs(graph);
        }


        /// <summary>
        /// Octilinear and orthogonal share one rerouting algorithm. Straight-line, automatic and
        /// organic get their own. Every other style falls back to EdgeRouterSelector.
        /// </summary>
        private static IAreaEdgeRouter CreateEdgeRouter(RoutingStyle style)
        {
            if (style == RoutingStyle.Octilinear || style == RoutingStyle.Orthogonal)
            {
                return new PartialEdgeRerouter.EdgeRouterAlgorithm();
            }

            if (style == RoutingStyle.StraightLine)
            {
                return new PartialEdgeRerouter.StraightLineAlgorithm();
            }

            if (style == RoutingStyle.Automatic)
            {
                return new PartialEdgeRerouter.AutomaticRoutingAlgorithm();
            }

            if (style == RoutingStyle.Organic)
            {
                return new OrganicEdgeRouterAdapter();
            }

            return new EdgeRouterSelector();
        }


        /// <summary>
        /// Chooses a configurator by core layout type: hierarchical, organic and orthogonal layouts
        /// get dedicated ones, and anything else an empty configurator.
        /// </summary>
        private static IAreaLayoutConfigurator CreateCoreLayoutConfigurator(ILayoutAlgorithm coreLayout)
        {
            if (coreLayout is HierarchicalLayout hierarchicalLayout)
            {
                return new HierarchicalCoreLayoutConfigurator(hierarchicalLayout);
            }

            if (coreLayout is OrganicLayout organicLayout)
            {
                return new OrganicAreaLayoutConfigurator(organicLayout);
            }

            if (coreLayout is OrthogonalLayout orthogonalLayout)
            {
                return new GridSpacingConfigurator(orthogonalLayout);
            }

            return new EmptyLayoutConfigurator();
        }


        /// <summary>
        /// Runs the core layout once per component, with only that component visible, so each gets
        /// an internal layout independent of the rest. Nothing happens without a core layout or
        /// before components exist.
        /// </summary>
        private void ApplyCoreLayout(LayoutGraph graph)
        {
            if (CoreLayout == null || subgraphs == null)
            {
                return;
            }

            // The configurator receives the minimum node distance and graphicsFuzziness before any
            // component is laid out.
            CreateCoreLayoutConfigurator(CoreLayout).WNiG(new WWzV(minimumNodeDistance, graphicsFuzziness));
            var hider = new LayoutGraphHider(graph);
            // Hiding everything first lets the loop expose exactly one component at a time.
            hider.HideAll();
            var abortController = graph.Context.LayoutAbortController;
            // With FromSketch placement each component is moved back to its center from before the
            // core layout, keeping its sketch position.
            bool keepPositions = UseCriticalPhaseConditions();
            for (int i = 0; i < subgraphs.Length; i++)
            {
                abortController.checkAbortTime();
                var subgraph = subgraphs[i];
                PointD? center = keepPositions ? subgraph.GetCenter() : (PointD?) null;
                // The true argument restores the component's nodes together with their edges, so
                // the core layout sees the internal edges.
                hider.UnhideNodes(subgraph.GetAllNodes(), true);
                LayoutExtensions.ApplyLayout(graph, CoreLayout, null);
                subgraph.UpdateBounds();
                // Center is only set with FromSketch, so other placements keep wherever the core
                // layout put the component; they are moved again during placement.
                if (center.HasValue)
                {
                    subgraph.MoveCenterTo(center.Value);
                }

                hider.HideNodes(subgraph.GetAllNodes());
            }

            hider.UnhideAll();
        }


        /// <summary>
        /// Overridable placement hook. The default arranges the components held in the subgraphs
        /// field through ArrangeSubgraphs.
        /// </summary>
        protected virtual void PlaceSubgraphs([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Node>[] subgraphComponents)
        {
            ArrangeSubgraphs(graph);
        }


        /// <summary>
        /// True only for FromSketch placement; many steps test it to keep components near their
        /// current positions.
        /// </summary>
        private bool UseCriticalPhaseConditions()
        {
            return SubgraphPlacement == SubgraphPlacement.FromSketch;
        }


        /// <summary>
        /// Positions all components, fits groups and routes the remaining edges. With Barycenter
        /// and AllowMirroring, a first placement is followed by mirroring and a complete second
        /// placement. Mirroring is skipped when the layout has been aborted.
        /// </summary>
        private void ArrangeSubgraphs(LayoutGraph graph)
        {
            SetDefaultParameters();
            if (SubgraphPlacement == SubgraphPlacement.Barycenter)
            {
                PlaceAllSubgraphs(graph);
                FitAllGroupNodes(graph);
                // Mirroring compares inter-edge lengths against the positions from the first pass,
                // so it needs that pass to have run.
                if (!graph.Context.LayoutAbortController.Check() && AllowMirroring)
                {
                    MirrorSubgraphs(graph);
                    PlaceAllSubgraphs(graph);
                    FitAllGroupNodes(graph);
                }
            }
            else if (UseCriticalPhaseConditions())
            {
                PlaceAllSubgraphs(graph);
            }

            // Edges at in-scope group nodes are rerouted in every case, because those groups may
            // have been resized or moved.
            var edgesToRoute = new List<Edge>();
            foreach (var node in graph.Nodes)
            {
                if (originalFixedGroupMapper[node] && node.Degree > 0)
                {
                    edgesToRoute.AddRange(node.Edges);
                }
            }

            // In immediate mode the inter-edges were already routed during placement, so only the
            // group edges remain.
            if (RouteInterEdgesImmediately)
            {
                RouteInterEdges(graph, edgesToRoute);
                return;
            }

            // Otherwise the crossing edges collected in Prepare are routed in the same call as the
            // group edges.
            if (innerPartialEdges.Count > 0)
            {
                edgesToRoute.AddRange(innerPartialEdges);
            }

            RouteInterEdges(graph, edgesToRoute);
        }


        /// <summary>
        /// Grows the stacked estimate by half in each dimension and keeps at least the content
        /// bounds. It then adds padding and raises the result to the minimum group size if one is
        /// set. Example: estimate 100×40 and content 120×30 give 150×60, and padding 10 on every
        /// side makes 170×80.
        /// </summary>
        private SizeD CalculateGroupSize(Node group, RectD? contentBounds, double width, double height, LayoutGraph graph)
        {
            double groupWidth = width * 1.5;
            double groupHeight = height * 1.5;
            if (contentBounds.HasValue)
            {
                groupWidth = Math.Max(groupWidth, contentBounds.Value.Width);
                groupHeight = Math.Max(groupHeight, contentBounds.Value.Height);
            }

            var padding = GetGroupNodeInsets(group, graph);
            groupWidth += padding.Left + padding.Right;
            groupHeight += padding.Top + padding.Bottom;
            // The minimum size is applied after padding, so it bounds the outer size of the group.
            var minimumSizes = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
            if (minimumSizes != null)
            {
                var minimumSize = minimumSizes[group];
                if (minimumSize.HasValue)
                {
                    groupWidth = Math.Max(groupWidth, minimumSize.Value.Width);
                    groupHeight = Math.Max(groupHeight, minimumSize.Value.Height);
                }
            }

            return new SizeD(groupWidth, groupHeight);
        }

        /// <summary>
        /// Returns the smallest rectangle enclosing all given rectangles, or null for a null or
        /// empty list.
        /// </summary>
        private RectD? GetBoundingBox(YList<RectD> rectangles)
        {
            if (rectangles != null && rectangles.Count != 0)
            {
                double minX = double.MaxValue;
                double maxX = double.MinValue;
                double minY = double.MaxValue;
                double maxY = double.MinValue;
                foreach (var rect in rectangles)
                {
                    minX = Math.Min(minX, rect.X);
                    maxX = Math.Max(maxX, rect.X + rect.Width);
                    minY = Math.Min(minY, rect.Y);
                    maxY = Math.Max(maxY, rect.Y + rect.Height);
                }

                return new RectD(minX, minY, maxX - minX, maxY - minY);
            }

            return null;
        }

        /// <summary>
        /// A null argument acts as unbounded, so the other value is returned unchanged. Disjoint
        /// rectangles give a non-positive width or height; the layer-bounds caller tests for that
        /// before using the result.
        /// </summary>
        private static RectD? Intersect(RectD? first, RectD? second)
        {
            if (!first.HasValue)
            {
                return second;
            }

            if (!second.HasValue)
            {
                return first;
            }

            var r1 = first.Value;
            var r2 = second.Value;
            double minX = Math.Max(r1.X, r2.X);
            double minY = Math.Max(r1.Y, r2.Y);
            double maxX = Math.Min(r1.X + r1.Width, r2.X + r2.Width);
            double maxY = Math.Min(r1.Y + r1.Height, r2.Y + r2.Height);
            return new RectD(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Refits groups in reverse descendant order, so a nested group gets its final size before
        /// its parent measures it.
        /// </summary>
        private void FitAllGroupNodes(LayoutGraph graph)
        {
            foreach (var node in Enumerable.Reverse<Node>(grouping.GetDescendants(grouping.Root)))
            {
                if (grouping.IsGroupNode(node))
                {
                    FitGroupNode(node, graph);
                }
            }
        }

        /// <summary>
        /// Sets a group to the tight bounds of its children, plus padding, widened symmetrically to
        /// any minimum size. Groups outside node scope are skipped unless ResizeFixedGroups is set.
        /// A group without children keeps its bounds.
        /// </summary>
        private void FitGroupNode(Node group, LayoutGraph graph)
        {
            // The outer condition combines in-scope groups with the ResizeFixedGroups switch; if
            // neither holds, the group stays as it was.
            if (!originalFixedGroupMapper[group] && !ResizeFixedGroups)
            {
                return;
            }

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            var children = grouping.GetChildren(group);
            if (children.Count > 0)
            {
                foreach (var child in children)
                {
                    var bounds = child.Layout.Bounds;
                    minX = Math.Min(minX, bounds.X);
                    maxX = Math.Max(maxX, bounds.X + bounds.Width);
                    minY = Math.Min(minY, bounds.Y);
                    maxY = Math.Max(maxY, bounds.Y + bounds.Height);
                }

                var paddings = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
                if (paddings != null)
                {
                    var padding = paddings[group];
                    if (padding.HasValue)
                    {
                        minX -= padding.Value.Left;
                        maxX += padding.Value.Right;
                        minY -= padding.Value.Top;
                        maxY += padding.Value.Bottom;
                    }
                }

                var minimumSizes = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
                if (minimumSizes != null)
                {
                    var minimumSize = minimumSizes[group];
                    if (minimumSize.HasValue)
                    {
                        // Missing size is split evenly on both sides. Example: minimum width 200
                        // and fitted width 150 give 50 missing, so each side moves out by 25 and
                        // the center stays.
                        double missingWidth = minimumSize.Value.Width - maxX + minX;
                        double missingHeight = minimumSize.Value.Height - maxY + minY;
                        if (missingWidth > 0)
                        {
                            minX -= missingWidth * 0.5;
                            maxX += missingWidth * 0.5;
                        }

                        if (missingHeight > 0)
                        {
                            minY -= missingHeight * 0.5;
                            maxY += missingHeight * 0.5;
                        }
                    }
                }

                // Size is set before location, so the final top-left is exactly (minX, minY).
                group.Layout.SetSize(maxX - minX, maxY - minY);
                group.Layout.SetLocation(minX, minY);
            }
        }

        /// <summary>
        /// Only grows a group: the box around its placed children and its non-scope group children,
        /// plus padding, is merged with the current bounds. Returns whether the bounds changed,
        /// which ResizeAncestorGroups uses to stop walking up.
        /// </summary>
        private bool EnlargeGroupNode(Node group, LayoutGraph graph, ISet<LayoutGraphItem> placed)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (var node in grouping.GetChildren(group))
            {
                // Children count when they are placed, or when they are groups outside node scope,
                // which keep their position.
                if (placed.Contains(node) || (grouping.IsGroupNode(node) && !originalFixedGroupMapper[node]))
                {
                    var bounds = node.Layout.Bounds;
                    minX = Math.Min(minX, bounds.X);
                    maxX = Math.Max(maxX, bounds.X + bounds.Width);
                    minY = Math.Min(minY, bounds.Y);
                    maxY = Math.Max(maxY, bounds.Y + bounds.Height);
                }
            }

            var paddings = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
            if (paddings != null)
            {
                var padding = paddings[group];
                if (padding.HasValue)
                {
                    minX -= padding.Value.Left;
                    maxX += padding.Value.Right;
                    minY -= padding.Value.Top;
                    maxY += padding.Value.Bottom;
                }
            }

            // Merging with the old bounds means the group never shrinks. If no child qualifies,
            // the unused sentinels lose against the old bounds and nothing changes.
            var oldBounds = group.Layout.Bounds;
            minX = Math.Min(minX, oldBounds.X);
            minY = Math.Min(minY, oldBounds.Y);
            maxX = Math.Max(maxX, oldBounds.X + oldBounds.Width);
            maxY = Math.Max(maxY, oldBounds.Y + oldBounds.Height);
            group.Layout.SetSize(maxX - minX, maxY - minY);
            group.Layout.SetLocation(minX, minY);
            // A true result tells the caller that the parent group may need to grow as well.
            return !group.Layout.Bounds.Equals(oldBounds);
        }

        /// <summary>
        /// Looks up the group's padding, returning NullInsets when there is no padding data or no
        /// entry for this group.
        /// </summary>
        private InsetsD GetGroupNodeInsets(Node group, LayoutGraph graph)
        {
            var padding = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey)?[group];
            if (!padding.HasValue)
            {
                return NullInsets;
            }

            return padding.GetValueOrDefault();
        }

        /// <summary>
        /// Placement hooks for derived classes. By default there is no predefined area, no extra
        /// obstacles, no candidate spacing, and horizontal candidate lines.
        /// </summary>
        internal virtual RectD? GetPlacementArea(YList<Node> componentNodes)
        {
            return null;
        }

        internal virtual IList<RectD> GetPlacementObstacles(YList<Node> componentNodes)
        {
            return null;
        }

        internal virtual double GetCandidateSpacing(YList<Node> componentNodes)
        {
            return 0;
        }

        internal virtual bool UseHorizontalCandidateLines(YList<Node> componentNodes)
        {
            return true;
        }

        /// <summary>
        /// Builds the area and obstacles a component must respect. A predefined area from
        /// GetPlacementArea wins outright. Otherwise the parent group's interior is narrowed by the
        /// given bounds, the grid cell and, for orientation-aware components, the edge partition's
        /// layer. Other groups then become obstacles inflated by the minimum node distance.
        /// </summary>
        private PlacementConstraints CreatePlacementConstraints(PartialSubgraph subgraph, LayoutGraph graph, ISet<LayoutGraphItem> placed, RectD? bounds)
        {
            var constraints = new PlacementConstraints();
            var placementArea = GetPlacementArea(subgraph.GetAllNodes());
            // With a predefined area only the hook's obstacles apply, and parent, grid and layer
            // limits are skipped.
            if (placementArea.HasValue)
            {
                constraints.IsPredefined = true;
                constraints.Area = placementArea.Value;
                var obstacles = GetPlacementObstacles(subgraph.GetAllNodes());
                if (obstacles != null)
                {
                    for (int i = 0; i < obstacles.Count; i++)
                    {
                        constraints.Obstacles.Add(obstacles[i]);
                    }
                }

                return constraints;
            }

            var representative = subgraph.GetRepresentative();
            var parent = grouping.GetParent(representative);
            // The area is the parent's bounds minus its padding. Example: parent (0,0,200,100)
            // with padding 10 on all sides gives (10,10,180,80).
            if (parent != null)
            {
                var parentBounds = parent.Layout.Bounds;
                var padding = GetGroupNodeInsets(parent, graph);
                constraints.Area = new RectD(parentBounds.X + padding.Left, parentBounds.Y + padding.Top,
                    parentBounds.Width - padding.Left - padding.Right, parentBounds.Height - padding.Top - padding.Bottom);
                // The area may grow only for groups outside node scope and only when
                // ResizeFixedGroups is set.
                constraints.AreaResizable = ResizeFixedGroups && !originalFixedGroupMapper[parent];
            }

            // Explicit bounds (the content window from PlaceGroupSubgraph) and grid cells fix the
            // area, so they switch resizing off.
            if (bounds.HasValue)
            {
                constraints.Area = Intersect(constraints.Area, bounds.Value);
                constraints.AreaResizable = false;
            }

            var cellBounds = GetGridCellBounds(graph, representative);
            if (cellBounds.HasValue)
            {
                constraints.Area = Intersect(constraints.Area, cellBounds.Value);
                constraints.AreaResizable = false;
            }

            // Layer bounds are applied only if they overlap the current area with positive width
            // and height; otherwise the area is kept rather than collapsed.
            if (subgraph.ConsidersOrientation() && edgePartition != null)
            {
                var layerBounds = edgePartition.GetLayerBounds(representative, graph, placed);
                if (layerBounds.HasValue)
                {
                    var intersection = Intersect(constraints.Area, layerBounds.Value).Value;
                    if (intersection.Width > 0 && intersection.Height > 0)
                    {
                        constraints.Area = intersection;
                    }
                }
            }

            // A growing area could reach other groups, so groups outside node scope that neither
            // contain nor are contained by the representative become obstacles, except the parent
            // itself.
            if (constraints.AreaResizable)
            {
                var nodeBounds = representative.Layout.Bounds;
                foreach (var groupNode in fixedGroupNodes)
                {
                    var groupBounds = groupNode.Layout.Bounds;
                    // Example: a group at (0,0,50,30) with minimum distance 15 becomes the
                    // obstacle (-15,-15,80,60).
                    if (!ReferenceEquals(groupNode, parent) && !groupBounds.Contains(nodeBounds) && !nodeBounds.Contains(groupBounds))
                    {
                        var obstacle = new RectD(groupBounds.X - minimumNodeDistance, groupBounds.Y - minimumNodeDistance,
                            groupBounds.Width + 2 * minimumNodeDistance, groupBounds.Height + 2 * minimumNodeDistance);
                        constraints.Obstacles.Add(obstacle);
                    }
                }
            }

            // Sibling groups already placed, or outside node scope, are obstacles with the same
            // inflation, so the component keeps its distance from them.
            foreach (var child in grouping.GetChildren(parent))
            {
                if (grouping.IsGroupNode(child) && (placed.Contains(child) || !originalFixedGroupMapper[child]))
                {
                    var childBounds = child.Layout.Bounds;
                    var obstacle = new RectD(childBounds.X - minimumNodeDistance, childBounds.Y - minimumNodeDistance,
                        childBounds.Width + 2 * minimumNodeDistance, childBounds.Height + 2 * minimumNodeDistance);
                    constraints.Obstacles.Add(obstacle);
                }
            }

            return constraints;
        }

        /// <summary>
        /// Walks up past in-scope groups and returns the size of the first ancestor outside node
        /// scope, or null if there is none. EstimateGroupSize uses it as the room available for
        /// stacking.
        /// </summary>
        private SizeD? GetEnclosingGroupSize(Node node)
        {
            var parent = grouping.GetParent(node);
            while (parent != null && originalFixedGroupMapper[parent])
            {
                parent = grouping.GetParent(parent);
            }

            if (parent != null)
            {
                return parent.Layout.Bounds.GetSize();
            }

            return null;
        }

        /// <summary>
        /// Returns the column's start as a coordinate: for BottomToTop and RightToLeft the position
        /// minus the width, otherwise the position itself.
        /// </summary>
        private double GetColumnPosition(LayoutGrid.Column column)
        {
            if (orientation == zaldaNia.Layout.LayoutOrientation.BottomToTop)
            {
                return column.Position - column.Width;
            }

            if (orientation == zaldaNia.Layout.LayoutOrientation.LeftToRight)
            {
                return column.Position;
            }

            if (orientation == zaldaNia.Layout.LayoutOrientation.RightToLeft)
            {
                return column.Position - column.Width;
            }

            return column.Position;
        }

        /// <summary>
        /// Returns the row's start coordinate: for BottomToTop and LeftToRight the position minus
        /// the height, otherwise the position itself.
        /// </summary>
        private double GetRowPosition(LayoutGrid.Row row)
        {
            if (orientation == zaldaNia.Layout.LayoutOrientation.BottomToTop
                || orientation == zaldaNia.Layout.LayoutOrientation.LeftToRight)
            {
                return row.Position - row.Height;
            }

            return row.Position;
        }

        /// <summary>
        /// Returns the union of a node's grid cells without their paddings, or null for nodes
        /// without a descriptor or with a dynamic one.
        /// </summary>
        private RectD? GetGridCellBounds(LayoutGraph graph, Node node)
        {
            var descriptor = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey)?[node];
            if (descriptor == null || descriptor.IsDynamic)
            {
                return null;
            }

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (var cell in descriptor.Cells)
            {
                var column = cell.Column;
                minX = Math.Min(minX, GetColumnPosition(column) + column.LeftPadding);
                maxX = Math.Max(maxX, GetColumnPosition(column) + column.Width - column.RightPadding);
                var row = cell.Row;
                minY = Math.Min(minY, GetRowPosition(row) + row.TopPadding);
                maxY = Math.Max(maxY, GetRowPosition(row) + row.Height - row.BottomPadding);
            }

            // In horizontal orientations the column range is used for Y and the row range for X,
            // so the rectangle's axes are swapped.
            if (orientation == zaldaNia.Layout.LayoutOrientation.LeftToRight || orientation == zaldaNia.Layout.LayoutOrientation.RightToLeft)
            {
                return new RectD(minY, minX, maxY - minY, maxX - minX);
            }

            return new RectD(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Estimates an in-scope group's size by stacking its fixed children and the components
        /// directly inside it, within the room of the enclosing group. Each item goes below the
        /// stack when more height than width would remain, else beside it. Returns whether the
        /// group's size changed.
        /// </summary>
        private bool EstimateGroupSize(LayoutGraph graph, Node group)
        {
            // Items are separated by the minimum node distance plus 5, for example 20 with the
            // default 15.
            double spacing = 5 + minimumNodeDistance;
            var enclosingSize = GetEnclosingGroupSize(group);
            // Without an enclosing group both limits are 0, and the comparisons below work with
            // negative remaining room.
            double maxWidth = !enclosingSize.HasValue ? 0 : enclosingSize.Value.Width;
            double maxHeight = !enclosingSize.HasValue ? 0 : enclosingSize.Value.Height;
            var cellBounds = GetGridCellBounds(graph, group);
            if (cellBounds.HasValue)
            {
                maxWidth = Math.Min(maxWidth, cellBounds.Value.Width);
                maxHeight = Math.Min(maxHeight, cellBounds.Value.Height);
            }

            double width = 0;
            double height = 0;
            var contentRectangles = new YList<RectD>();
            foreach (var node in grouping.GetChildren(group))
            {
                if (nodesToLayoutSet.Contains(node))
                {
                    contentRectangles.Add(node.Layout.Bounds);
                    // Example with room 300×200, an empty stack and spacing 20: a 50×40 child
                    // leaves 160 height and 250 width. Since 160 is not greater, the child goes
                    // beside, giving width 70 and height 40.
                    if (maxHeight - (height + node.Layout.Height) > maxWidth - (width + node.Layout.Width))
                    {
                        height += node.Layout.Height + spacing;
                        width = Math.Max(width, node.Layout.Width);
                    }
                    else
                    {
                        height = Math.Max(height, node.Layout.Height);
                        width += node.Layout.Width + spacing;
                    }
                }
            }

            // Components are taken from the list recorded for this group in subgraphCompoundMap; a
            // group without such a list contributes only its fixed children.
            var compounds = subgraphCompoundMap[group];
            if (compounds != null)
            {
                foreach (PartialSubgraph subgraph in compounds)
                {
                    if (subgraph.IsGroup())
                    {
                        var innerGroup = subgraph.GetRepresentative();
                        var layout = innerGroup.Layout;
                        if (maxHeight - (height + layout.Height) > maxWidth - (width + layout.Width))
                        {
                            height += layout.Height + spacing;
                            width = Math.Max(width, layout.Width);
                        }
                        else
                        {
                            height = Math.Max(height, layout.Height);
                            width += layout.Width + spacing;
                        }

                        // An inner group's recorded content, padded by that group's insets, is
                        // added so the outer group also covers content nested deeper.
                        var innerContent = groupContentBounds[innerGroup];
                        if (innerContent.HasValue)
                        {
                            var padding = GetGroupNodeInsets(innerGroup, graph);
                            var content = innerContent.Value;
                            contentRectangles.Add(new RectD(content.X - padding.Left, content.Y - padding.Top,
                                content.Width + padding.Left + padding.Right, content.Height + padding.Top + padding.Bottom));
                        }
                    }
                    else
                    {
                        var bounds = subgraph.GetBounds();
                        if (maxHeight - (height + bounds.Height) > maxWidth - (width + bounds.Width))
                        {
                            height += bounds.Height + spacing;
                            width = Math.Max(width, bounds.Width);
                        }
                        else
                        {
                            height = Math.Max(height, bounds.Height);
                            width += bounds.Width + spacing;
                        }
                    }
                }
            }

            var contentBounds = GetBoundingBox(contentRectangles);
            groupContentBounds[group] = contentBounds;
            // Content bounds are always recorded. Resizing is skipped with FromSketch placement
            // and for groups without children, and both cases report no change.
            if (!UseCriticalPhaseConditions() && grouping.GetChildren(group).Count > 0)
            {
                var oldBounds = group.Layout.Bounds;
                var size = CalculateGroupSize(group, contentBounds, width, height, graph);
                group.Layout.SetSize(size.Width, size.Height);
                return !oldBounds.GetSize().Equals(size);
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the content bounds map and estimates each in-scope group, innermost first, so
        /// inner sizes and content are known before their parents stack them.
        /// </summary>
        private void EstimateGroupSizes(LayoutGraph graph)
        {
            groupContentBounds = Mappers.CreateMapper<Node, RectD?>();
            foreach (var node in Enumerable.Reverse<Node>(grouping.GetDescendants(grouping.Root)))
            {
                if (originalFixedGroupMapper[node])
                {
                    EstimateGroupSize(graph, node);
                }
            }
        }

        /// <summary>
        /// One placement pass: resets the placed set, estimates group sizes, optionally prepares
        /// clear-area ids, places the components in order, and optionally improves orientation. The
        /// clear-area id map exists only for this pass.
        /// </summary>
        private void PlaceAllSubgraphs(LayoutGraph graph)
        {
            var abortController = graph.Context.LayoutAbortController;
            abortController.checkAbortTime();
            // Fixed nodes start as placed, so the first components are positioned around them.
            ISet<LayoutGraphItem> placed = new HashSet<LayoutGraphItem>(nodesToLayout);
            foreach (var edge in graph.Edges)
            {
                // Edges whose endpoints share one subgraphNodeMap entry count as placed. That
                // covers edges inside a component and also edges between two fixed nodes, whose
                // entries are both null.
                if (ReferenceEquals(subgraphNodeMap[edge.Source], subgraphNodeMap[edge.Target]))
                {
                    placed.Add(edge);
                }
            }

            EstimateGroupSizes(graph);
            // The map is created even when it stays empty, because ClearArea binds it as component
            // id data.
            clearAreaComponentIds = graph.CreateNodeDataMap<object>();
            if (AllowMovingFixedElements)
            {
                AssignClearAreaComponents(graph);
            }

            PlaceSubgraphsInSequence(graph, subgraphs, placed);
            // Orientation improvement runs only after all components are placed, and only when not
            // aborted, a concrete direction is in use and OptimizeOrientation is set.
            if (!abortController.Check() && areNorthEastSouthWestOrientationsUsed && OptimizeOrientation)
            {
                ImproveOrientation(graph, placed);
            }

            graph.DisposeDataMap(clearAreaComponentIds);
        }

        /// <summary>
        /// Returns false at the first edge of the component whose head is not strictly below its
        /// tail in Y. A positive or missing weight uses the edge's own direction, a negative weight
        /// reverses it, and zero skips the edge.
        /// </summary>
        private static bool IsOrientationRespected(PartialSubgraph subgraph, LayoutGraph graph)
        {
            var edgeOrientations = graph.Context.GetItemData(EdgeOrientationDataKey);
            foreach (var node in subgraph.GetNodes())
            {
                foreach (var edge in node.Edges)
                {
                    double? edgeOrientation = edgeOrientations == null ? (double?) null : edgeOrientations[edge];
                    double value = edgeOrientation ?? 1;
                    var source = value > 0 ? edge.Source : edge.Target;
                    var target = value > 0 ? edge.Target : edge.Source;
                    if (value != 0 && target.Layout.CenterY <= source.Layout.CenterY)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Re-places top-level components that contain no fixed elements and break the orientation
        /// check, one at a time against everything else. A moved group takes its descendants along,
        /// and its border edges are rerouted or marked unplaced.
        /// </summary>
        private void ImproveOrientation(LayoutGraph graph, ISet<LayoutGraphItem> placed)
        {
            // All nodes are marked placed first, so each re-placed component sees every other
            // component as an obstacle.
            foreach (var node in graph.Nodes)
            {
                placed.Add(node);
            }

            for (int i = 0; i < subgraphs.Length; i++)
            {
                var subgraph = subgraphs[i];
                if (IsTopLevel(subgraph) && !subgraph.ContainsFixedElements() && !IsOrientationRespected(subgraph, graph))
                {
                    // The component and its inter-edges are taken out of the placed set so they
                    // are not obstacles to themselves.
                    placed.ExceptWith(subgraph.GetAllNodes());
                    placed.ExceptWith(subgraph.GetInterEdges());
                    var hider = new LayoutGraphHider(graph);
                    // A group's descendants are hidden while only the group itself is re-placed;
                    // they are moved by the same offset afterwards.
                    var descendants = subgraph.IsGroup() ? grouping.GetDescendants(subgraph.GetRepresentative()) : null;
                    if (descendants != null && descendants.Count > 0)
                    {
                        hider.HideNodes(descendants);
                    }

                    var oldCenter = subgraph.GetCenter();
                    PlaceSubgraphAndRoute(graph, subgraph, placed);
                    if (descendants != null && descendants.Count > 0)
                    {
                        hider.UnhideAll();
                        var newCenter = subgraph.GetCenter();
                        double dx = newCenter.X - oldCenter.X;
                        double dy = newCenter.Y - oldCenter.Y;
                        // Example: a group moving from center (100,50) to (160,20) shifts all its
                        // descendants by (60,-30).
                        if (dx != 0 || dy != 0)
                        {
                            var group = subgraph.GetRepresentative();
                            W3.LayoutGraphUtil.MoveNodes(graph, descendants, dx, dy);
                            var incomingEdges = groupBoundaryEdges.GetIncomingEdges(group);
                            var outgoingEdges = groupBoundaryEdges.GetOutgoingEdges(group);
                            // In immediate mode the border edges are rerouted and marked placed.
                            // Otherwise they leave the placed set so they do not act as obstacles
                            // with stale paths.
                            if (RouteInterEdgesImmediately)
                            {
                                var edges = new YList<Edge>();
                                edges.AddAll(incomingEdges);
                                edges.AddAll(outgoingEdges);
                                RouteInterEdges(graph, edges);
                                W3.CollectionUtil.AddAll(placed, edges);
                            }
                            else
                            {
                                placed.ExceptWith(incomingEdges);
                                placed.ExceptWith(outgoingEdges);
                            }
                        }
                    }

                    // The re-placed component is an obstacle again for the components that follow.
                    W3.CollectionUtil.AddAll(placed, subgraph.GetAllNodes());
                }
            }
        }

        /// <summary>
        /// True when the representative's parent is the grouping root.
        /// </summary>
        private bool IsTopLevel(PartialSubgraph subgraph)
        {
            return ReferenceEquals(grouping.GetParent(subgraph.GetRepresentative()), grouping.Root);
        }

        /// <summary>
        /// True when every descendant of the group is placed or fixed, so the group's final content
        /// is known.
        /// </summary>
        private bool AreAllDescendantsPlaced(Node group, LayoutGraphGrouping groupStatus, ISet<LayoutGraphItem> placed)
        {
            foreach (var node in groupStatus.GetDescendants(group))
            {
                if (!placed.Contains(node) && !nodesToLayoutSet.Contains(node))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Places a group component near its neighbors, including placed endpoints of edges that
        /// cross the group's border. When content bounds are known the group is confined to
        /// positions that keep covering that content.
        /// </summary>
        private void PlaceGroupSubgraph(LayoutGraph graph, PartialSubgraph subgraph, ISet<LayoutGraphItem> placed)
        {
            var group = subgraph.GetRepresentative();
            var neighbors = subgraph.GetPlacedNeighbors();
            // These endpoints are added to the component's own neighbor list, so they also count
            // for the barycenter computed later.
            foreach (var edge in groupBoundaryEdges.GetIncomingEdges(group))
            {
                if (placed.Contains(edge.Source))
                {
                    neighbors.Add(edge.Source);
                }
            }

            foreach (var edge in groupBoundaryEdges.GetOutgoingEdges(group))
            {
                if (placed.Contains(edge.Target))
                {
                    neighbors.Add(edge.Target);
                }
            }

            // The window extends the content by the group's surplus size on each side, so any
            // fitting position still covers the content. Example: group 200×100 and content
            // (10,10,150,60) give surplus 50 and 40 and the window (-40,-30,250,140).
            RectD? area = null;
            var contentBounds = groupContentBounds[group];
            if (contentBounds.HasValue)
            {
                var content = contentBounds.Value;
                double dx = group.Layout.Width - content.Width;
                double dy = group.Layout.Height - content.Height;
                area = new RectD(content.X - dx, content.Y - dy, content.Width + 2 * dx, content.Height + 2 * dy);
            }

            var constraints = CreatePlacementConstraints(subgraph, graph, placed, area);
            PlaceSubgraph(graph, placed, subgraph, constraints);
        }

        /// <summary>
        /// Returns the rectangle's diagonal length.
        /// </summary>
        private static double ComputeNodeDiagonalDistance(RectD rect)
        {
            return Math.Sqrt((rect.Height * rect.Height) + (rect.Width * rect.Width));
        }

        /// <summary>
        /// Tries the candidate positions in order and keeps the first one the placer accepts. If
        /// none succeeds and fixed elements may move, the component goes to the first candidate and
        /// ClearArea makes room. Afterwards the component counts as placed, and its center becomes
        /// the fallback position.
        /// </summary>
        private void PlaceSubgraph(LayoutGraph graph, ISet<LayoutGraphItem> placed, PartialSubgraph subgraph, PlacementConstraints constraints)
        {
            var candidates = GetCandidatePositions(graph, placed, subgraph, constraints);
            if (AllowMovingFixedElements)
            {
                var bounds = subgraph.GetBounds();
                // Example: a 30×40 component may push fixed elements at most 50 + 50 = 100.
                constraints.MaximumMoveDistance = 50 + ComputeNodeDiagonalDistance(bounds);
            }

            // Placed descendants of a group are taken out of the placed set while the group is
            // placed, and re-added below.
            var placedDescendants = subgraph.IsGroup() ? ExtractPlaced(grouping.GetDescendants(subgraph.GetRepresentative()), placed) : null;
            bool success = false;
            foreach (var position in candidates)
            {
                subgraph.MoveCenterTo(position);
                if (TryPlace(graph, placed, subgraph, constraints))
                {
                    success = true;
                    break;
                }
            }

            // Without AllowMovingFixedElements a failed component stays where the last candidate
            // put it.
            if (!success && AllowMovingFixedElements)
            {
                subgraph.MoveCenterTo(candidates[0]);
                ClearArea(graph, subgraph, placed);
            }

            W3.CollectionUtil.AddAll(placed, subgraph.GetAllNodes());
            if (placedDescendants != null)
            {
                W3.CollectionUtil.AddAll(placed, placedDescendants);
            }

            // Components placed later without neighbors use this center as their fallback.
            originalPosition = subgraph.GetCenter();
        }

        /// <summary>
        /// With FromSketch there is one candidate: the current center adjusted to the constraints.
        /// Otherwise the adjusted barycenter comes first, followed by adjusted alternatives near
        /// the most central neighbors, but only when fixed elements may move and time remains.
        /// </summary>
        private IList<PointD> GetCandidatePositions(LayoutGraph graph, ISet<LayoutGraphItem> placed, PartialSubgraph subgraph, PlacementConstraints constraints)
        {
            IList<PointD> positions = new List<PointD>();
            if (UseCriticalPhaseConditions())
            {
                var position = AdjustPosition(subgraph.GetCenter(), graph, placed, subgraph, constraints);
                positions.Add(position);
            }
            else
            {
                var barycenter = GetBarycenter(graph, subgraph);
                positions.Add(AdjustPosition(barycenter, graph, placed, subgraph, constraints));
                var abortController = graph.Context.LayoutAbortController;
                if (AllowMovingFixedElements && GetRemainingDuration(abortController) > TimeSpan.Zero)
                {
                    foreach (var alternative in GetAlternativePositions(subgraph, barycenter))
                    {
                        positions.Add(AdjustPosition(alternative, graph, placed, subgraph, constraints));
                    }
                }
            }

            return positions;
        }

        /// <summary>
        /// Returns the given nodes that are in the placed set and removes them from it; the caller
        /// re-adds them after placing.
        /// </summary>
        private static YList<Node> ExtractPlaced(IEnumerable<Node> nodes, ISet<LayoutGraphItem> placed)
        {
            var result = new YList<Node>();
            foreach (var node in nodes)
            {
                if (placed.Contains(node))
                {
                    result.Add(node);
                    placed.Remove(node);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the placer once for the component at its current position. Alignment is off for
        /// groups, the time limit is what remains, and the last argument is true when fixed
        /// elements may not move.
        /// </summary>
        private bool TryPlace(LayoutGraph graph, ISet<LayoutGraphItem> placed, PartialSubgraph subgraph, PlacementConstraints constraints)
        {
            var abortController = graph.Context.LayoutAbortController;
            localLayout.SetConsiderNodeAlignment(!subgraph.IsGroup() && ConsiderNodeAlignment);
            localLayout.SetMaximumDuration(GetRemainingDuration(abortController));
            return localLayout.Place(graph, placed, subgraph, constraints, !AllowMovingFixedElements);
        }

        /// <summary>
        /// Runs ClearAreaLayout with the component as the area to clear, preserving shapes and
        /// using the minimum distance as spacing. Both data overrides are restored and all hidden
        /// edges shown again afterwards.
        /// </summary>
        private void ClearArea(LayoutGraph graph, PartialSubgraph subgraph, ISet<LayoutGraphItem> placed)
        {
            var clearAreaLayout = new ClearAreaLayout();
            clearAreaLayout.ClearAreaStrategy = ClearAreaStrategy.PreserveShapes;
            clearAreaLayout.Spacing = MinimumNodeDistance;
            clearAreaLayout.EdgeRoutingStyle = routingContext.s2d2();
            var areaNodesOverride = graph.Context.MapItemData<bool>(ClearAreaLayout.AreaNodesDataKey, new DataGetter<Node, bool>(subgraph.Contains));
            var componentIdOverride = graph.Context.MapItemData<object>(ClearAreaLayout.ComponentIdDataKey, clearAreaComponentIds);
            var hider = new LayoutGraphHider(graph);
            // Only placed edges not attached to in-scope groups stay visible, so unplaced edges
            // and edges of resizable groups do not constrain the clearing.
            foreach (var edge in graph.Edges)
            {
                if (!placed.Contains(edge) || originalFixedGroupMapper[edge.Source] || originalFixedGroupMapper[edge.Target])
                {
                    hider.Hide(edge);
                }
            }

            // Clearing can move the component itself, so its bounds are refreshed before the
            // hidden edges return.
            clearAreaLayout.ApplyLayout(graph);
            subgraph.UpdateBounds();
            hider.UnhideAll();
            areaNodesOverride.Restore();
            componentIdOverride.Restore();
        }

        /// <summary>
        /// Gives ClearAreaLayout component ids. Each component's nodes share its representative.
        /// Fixed connected parts share one id when they have at most four nodes. Parts of five to
        /// fifty nodes are split by hierarchical clustering into groups of at most four, and larger
        /// parts get no ids.
        /// </summary>
        private void AssignClearAreaComponents(LayoutGraph graph)
        {
            for (int i = 0; i < subgraphs.Length; i++)
            {
                var subgraph = subgraphs[i];
                object componentId = subgraph.GetRepresentative();
                foreach (var node in subgraph.GetNodes())
                {
                    clearAreaComponentIds[node] = componentId;
                }
            }

            // Without fixed nodes there is nothing more to group.
            if (W3.CollectionUtil.IsNullOrEmpty(nodesToLayoutSet))
            {
                return;
            }

            var hider = new LayoutGraphHider(graph);
            foreach (var component in GetFixedComponents())
            {
                // Example: a fixed part of three nodes moves as one unit, keyed by its first node.
                if (component.Count <= 4)
                {
                    object componentId = component.First;
                    foreach (var node in component)
                    {
                        clearAreaComponentIds[node] = componentId;
                    }
                }
                else if (component.Count <= 50)
                {
                    // Only this part is shown, so the clustering sees just its nodes; distances
                    // are between bounding boxes with average linkage.
                    hider.ShowOnly(component, true);
                    var dendrogram = W3.ClusteringAlgorithms.HierarchicalClustering(graph,
                        (n1, n2) => n1.Layout.Bounds.DistanceTo(n2.Layout.Bounds),
                        HierarchicalClusteringLinkage.Average);
                    // Walks the dendrogram from the root: a cluster of at most four nodes gets one
                    // id, and a larger one is split into its children. Leaves that are reached on
                    // their own get no id.
                    var queue = new YList<Node>(dendrogram.Root);
                    while (queue.Count != 0)
                    {
                        var clusterNode = queue.Pop();
                        if (!dendrogram.IsLeaf(clusterNode))
                        {
                            var clusters = dendrogram.GetClusterNodes(clusterNode);
                            // Example: a 12-node part is split until every resulting cluster holds
                            // four or fewer nodes.
                            if (CountNodes(clusters) <= 4)
                            {
                                object componentId = clusters[0].First();
                                for (int i = 0; i < clusters.Length; i++)
                                {
                                    foreach (var node in clusters[i])
                                    {
                                        clearAreaComponentIds[node] = componentId;
                                    }
                                }
                            }
                            else
                            {
                                queue.AddAll(dendrogram.GetChildren(clusterNode));
                            }
                        }
                    }

                    hider.UnhideAll();
                }
            }
        }

        /// <summary>
        /// Sums the sizes of all clusters.
        /// </summary>
        private static int CountNodes(IEnumerable<Node>[] clusters)
        {
            int count = 0;
            for (int i = 0; i < clusters.Length; i++)
            {
                count += clusters[i].Count();
            }

            return count;
        }

        /// <summary>
        /// Splits the fixed nodes into parts connected through edges between fixed nodes, in
        /// nodesToLayout order.
        /// </summary>
        private YList<Node>[] GetFixedComponents()
        {
            var components = new YList<YList<Node>>();
            var visited = new HashSet<Node>();
            foreach (var node in nodesToLayout)
            {
                if (visited.Add(node))
                {
                    var component = CollectFixedComponent(node, visited);
                    components.Add(component);
                }
            }

            return components.ToArray();
        }

        /// <summary>
        /// Depth-first collection from a start node over outgoing and incoming edges, staying on
        /// fixed nodes. A node is marked visited when pushed, so it is collected once.
        /// </summary>
        private YList<Node> CollectFixedComponent(Node start, ISet<Node> visited)
        {
            var component = new YList<Node>();
            var stack = new YList<Node>();
            stack.Push(start);
            while (stack.Count != 0)
            {
                var node = stack.Pop();
                component.Add(node);
                for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    var target = edge.Target;
                    if (nodesToLayoutSet.Contains(target) && W3.CollectionUtil.AddIfAbsent(visited, target))
                    {
                        stack.Push(target);
                    }
                }

                for (var edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    var source = edge.Source;
                    if (nodesToLayoutSet.Contains(source) && W3.CollectionUtil.AddIfAbsent(visited, source))
                    {
                        stack.Push(source);
                    }
                }
            }

            return component;
        }

        /// <summary>
        /// Places a single-node or multi-node component, then refits each enclosing group whose
        /// descendants are all placed or fixed, walking up until a group with unplaced content is
        /// found.
        /// </summary>
        private void PlaceNodeSubgraph(LayoutGraph graph, PartialSubgraph subgraph, ISet<LayoutGraphItem> placed)
        {
            var constraints = CreatePlacementConstraints(subgraph, graph, placed, null);
            PlaceSubgraph(graph, placed, subgraph, constraints);
            // The walk stops at the first ancestor that still has unplaced content, so outer
            // groups are not fitted too early.
            for (var group = grouping.GetParent(subgraph.GetRepresentative());
                 group != null && AreAllDescendantsPlaced(group, grouping, placed);
                 group = grouping.GetParent(group))
            {
                FitGroupNode(group, graph);
            }
        }

        /// <summary>
        /// Hides all components first and shows each just before placing it, so components not yet
        /// placed are invisible to placement and routing.
        /// </summary>
        private void PlaceSubgraphsInSequence(LayoutGraph graph, PartialSubgraph[] subgraphsToPlace, ISet<LayoutGraphItem> placed)
        {
            var abortController = graph.Context.LayoutAbortController;
            var hider = new LayoutGraphHider(graph);
            for (int i = 0; i < subgraphsToPlace.Length; i++)
            {
                hider.HideNodes(subgraphsToPlace[i].GetAllNodes());
            }

            for (int i = 0; i < subgraphsToPlace.Length; i++)
            {
                var subgraph = subgraphsToPlace[i];
                hider.UnhideNodes(subgraph.GetAllNodes(), true);
                PlaceSubgraphAndRoute(graph, subgraph, placed);
                abortController.checkAbortTime();
            }

            hider.UnhideAll();
        }

        /// <summary>
        /// Places one component by its kind, optionally grows its ancestor groups, and in immediate
        /// mode routes its inter-edges and marks them placed.
        /// </summary>
        private void PlaceSubgraphAndRoute(LayoutGraph graph, PartialSubgraph subgraph, ISet<LayoutGraphItem> placed)
        {
            if (subgraph.IsGroup())
            {
                PlaceGroupSubgraph(graph, subgraph, placed);
            }
            else
            {
                PlaceNodeSubgraph(graph, subgraph, placed);
            }

            if (ResizeFixedGroups)
            {
                ResizeAncestorGroups(graph, subgraph, placed);
            }

            if (RouteInterEdgesImmediately)
            {
                RouteInterEdges(graph, subgraph.GetInterEdges());
                W3.CollectionUtil.AddAll(placed, subgraph.GetInterEdges());
            }
        }

        /// <summary>
        /// Walks up from the component's parent: in-scope groups are estimated again and other
        /// groups only enlarged. The walk stops at the first group whose bounds did not change.
        /// </summary>
        private void ResizeAncestorGroups(LayoutGraph graph, PartialSubgraph subgraph, ISet<LayoutGraphItem> placed)
        {
            var group = grouping.GetParent(subgraph.GetRepresentative());
            while (group != null)
            {
                bool changed;
                if (originalFixedGroupMapper[group])
                {
                    changed = EstimateGroupSize(graph, group);
                }
                else
                {
                    changed = EnlargeGroupNode(group, graph, placed);
                }

                if (!changed)
                {
                    break;
                }

                group = grouping.GetParent(group);
            }
        }

        /// <summary>
        /// Returns zero when aborted, MaxValue when there is no limit, and otherwise the budget
        /// minus the elapsed time, never below zero. Example: 5 s budget, 2 s elapsed gives 3 s; 6
        /// s elapsed gives zero.
        /// </summary>
        private TimeSpan GetRemainingDuration(LayoutAbortController abortController)
        {
            if (abortController != null && abortController.Check())
            {
                return TimeSpan.Zero;
            }

            if (stopDuration == TimeSpan.MaxValue)
            {
                return TimeSpan.MaxValue;
            }

            var remaining = stopDuration - Clock.ElapsedSince(startTime);
            if (!(TimeSpan.Zero > remaining))
            {
                return remaining;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// True when an inner edge has a concrete or side-bound port candidate, or when a member
        /// node has such a node port candidate. Components without inner edges report false before
        /// nodes are checked.
        /// </summary>
        private static bool HasPortConstraints(PartialSubgraph subgraph, LayoutGraph graph)
        {
            var edges = subgraph.GetInnerEdges();
            if (edges == null || edges.Count == 0)
            {
                return false;
            }

            var sourceCandidates = graph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey);
            var targetCandidates = graph.Context.GetItemData(EdgePortCandidates.TargetPortCandidatesDataKey);
            var nodeCandidates = graph.Context.GetItemData(NodePortCandidates.NodePortCandidatesDataKey);
            // Without any port data no constraint can exist.
            if (sourceCandidates == null && targetCandidates == null && nodeCandidates == null)
            {
                return false;
            }

            foreach (var edge in edges)
            {
                if (HasEdgePortConstraint(edge, sourceCandidates) || HasEdgePortConstraint(edge, targetCandidates))
                {
                    return true;
                }
            }

            foreach (var node in subgraph.GetAllNodes())
            {
                if (HasNodePortConstraint(node, nodeCandidates))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the edge has a candidate that is concrete or restricted to a side; no mapper
        /// or no entry means false.
        /// </summary>
        internal static bool HasEdgePortConstraint(Edge edge, IMapper<Edge, EdgePortCandidates> candidatesMapper)
        {
            var candidates = candidatesMapper != null ? candidatesMapper[edge] : null;
            if (candidates == null)
            {
                return false;
            }

            foreach (var candidate in candidates.Candidates)
            {
                if (candidate.IsConcrete || candidate.Side != PortSides.Any)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same test for node port candidates: any concrete or side-restricted candidate counts.
        /// </summary>
        internal static bool HasNodePortConstraint(Node node, IMapper<Node, NodePortCandidates> candidatesMapper)
        {
            var candidates = candidatesMapper != null ? candidatesMapper[node] : null;
            if (candidates == null)
            {
                return false;
            }

            foreach (var candidate in candidates.Candidates)
            {
                if (candidate.IsConcrete || candidate.Side != PortSides.Any)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For each component without port constraints, tries mirror states and keeps the one with
        /// the shortest total inter-edge length. With a concrete direction only horizontal
        /// mirroring is tried, so the vertical flow is kept.
        /// </summary>
        private void MirrorSubgraphs(LayoutGraph graph)
        {
            for (int i = 0; i < subgraphs.Length; i++)
            {
                var subgraph = subgraphs[i];
                if (HasPortConstraints(subgraph, graph))
                {
                    continue;
                }

                // Index 0 is the unmirrored state; 1 is horizontal, 2 horizontal plus vertical,
                // and 3 vertical only.
                double bestLength = GetInterEdgeLength(subgraph);
                int best = 0;
                Mirror(subgraph, true);
                double length = GetInterEdgeLength(subgraph);
                if (length < bestLength)
                {
                    bestLength = length;
                    best = 1;
                }

                // Sequence H, V, H, V visits states 1, 2, 3 and returns to the original, since two
                // equal mirrors cancel.
                if (!areNorthEastSouthWestOrientationsUsed)
                {
                    Mirror(subgraph, false);
                    length = GetInterEdgeLength(subgraph);
                    if (length < bestLength)
                    {
                        bestLength = length;
                        best = 2;
                    }

                    Mirror(subgraph, true);
                    length = GetInterEdgeLength(subgraph);
                    if (length < bestLength)
                    {
                        bestLength = length;
                        best = 3;
                    }

                    Mirror(subgraph, false);
                }
                else
                {
                    // Undoes the single horizontal mirror, so the component is back in its
                    // original state before the best one is applied.
                    Mirror(subgraph, true);
                }

                // Reapplies the best state from the original: case 3 uses H, V, H, which equals a
                // single vertical mirror.
                switch (best)
                {
                    case 1:
                        Mirror(subgraph, true);
                        break;
                    case 2:
                        Mirror(subgraph, true);
                        Mirror(subgraph, false);
                        break;
                    case 3:
                        Mirror(subgraph, true);
                        Mirror(subgraph, false);
                        Mirror(subgraph, true);
                        break;
                }
            }
        }

        /// <summary>
        /// Sums center-to-center distances over the component's inter-edges; used to compare mirror
        /// states.
        /// </summary>
        private double GetInterEdgeLength(PartialSubgraph subgraph)
        {
            double length = 0;
            foreach (var edge in subgraph.GetInterEdges())
            {
                length += GetDistance(edge.Source, edge.Target);
            }

            return length;
        }

        private static double GetDistance([NotNull] Node node1, [NotNull] Node node2)
        {
            double x1 = node1.Layout.CenterX;
            double y1 = node1.Layout.CenterY;
            double x2 = node2.Layout.CenterX;
            double y2 = node2.Layout.CenterY;
            return PointD.Distance(x1, y1, x2, y2);
        }

        /// <summary>
        /// Mirrors the component about its own center: it moves to the origin, negates X or Y of
        /// nodes, inner-edge bends and port offsets, and moves back to the old center.
        /// </summary>
        private void Mirror(PartialSubgraph subgraph, bool horizontally)
        {
            var edges = subgraph.GetInnerEdges();
            var bounds = subgraph.GetBounds();
            // Moving to the origin first makes negation a mirror about the component's center.
            subgraph.MoveCenterTo(PointD.Origin);

            if (horizontally)
            {
                foreach (var node in subgraph.GetAllNodes())
                {
                    node.Layout.CenterX = -node.Layout.CenterX;
                }

                foreach (var edge in edges)
                {
                    foreach (var bend in edge.Bends)
                    {
                        bend.X = -bend.X;
                    }

                    var sourcePortOffset = edge.SourcePortOffset;
                    edge.SourcePortOffset = new PointD(-sourcePortOffset.X, sourcePortOffset.Y);

                    var targetPortOffset = edge.TargetPortOffset;
                    edge.TargetPortOffset = new PointD(-targetPortOffset.X, targetPortOffset.Y);
                }
            }
            else
            {
                foreach (var node in subgraph.GetAllNodes())
                {
                    node.Layout.CenterY = -node.Layout.CenterY;
                }

                foreach (var edge in edges)
                {
                    foreach (var bend in edge.Bends)
                    {
                        bend.Y = -bend.Y;
                    }

                    var sourcePortOffset = edge.SourcePortOffset;
                    edge.SourcePortOffset = new PointD(sourcePortOffset.X, -sourcePortOffset.Y);
                    var targetPortOffset = edge.TargetPortOffset;
                    edge.TargetPortOffset = new PointD(targetPortOffset.X, -targetPortOffset.Y);
                }
            }

            // Restores the old center from the bounds captured before the move, then refreshes the
            // bounds.
            subgraph.MoveCenterTo(new PointD(bounds.GetCenterX(), bounds.GetCenterY()));
            subgraph.UpdateBounds();
        }


        /// <summary>
        /// Flags every group whose subtree contains a fixed node; children are handled before
        /// parents so the flag spreads upward in one pass.
        /// </summary>
        private void MarkGroupsContainingFixedNodes(IMapper<Node, bool> containsFixedNodes)
        {
            var isFixed = Mappers.CreateMapper<Node, bool>();
            foreach (var node in nodesToLayout)
            {
                isFixed[node] = true;
            }

            // The reverse order visits inner groups first, so a child group's flag is set before
            // its parent checks it.
            foreach (var node in Enumerable.Reverse<Node>(grouping.GetDescendants(grouping.Root)))
            {
                if (grouping.IsGroupNode(node))
                {
                    foreach (var child in grouping.GetChildren(node))
                    {
                        if (isFixed[child] || containsFixedNodes[child])
                        {
                            containsFixedNodes[node] = true;
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns the group's children sorted by descending value in the given mapper.
        /// </summary>
        private static YList<Node> GetSortedChildren(Node parent, LayoutGraphGrouping grouping, IMapper<Node, int> priorities)
        {
            var groupNode = ReferenceEquals(parent, grouping.Root) ? grouping.Root : parent;
            var allChildren = grouping.GetChildren(groupNode).ToYList();
            allChildren.Sort((o1, o2) => -W3.IEnumerableExtensions.Compare(priorities[o1], priorities[o2]));
            return allChildren;
        }

        /// <summary>
        /// Numbers leaves and groups with a stack: a group seen for the first time is pushed back
        /// with its children above it, so it is numbered after its children. Returns the highest
        /// index, or -1 when nothing was numbered.
        /// </summary>
        private static int AssignGroupIndices(LayoutGraphGrouping grouping, IMapper<Node, int> groupIndices, IMapper<Node, int> priorities)
        {
            int count = 0;
            var visited = new HashSet<Node>();
            var nodes = new YList<Node>(GetSortedChildren(grouping.Root, grouping, priorities));
            while (nodes.Count != 0)
            {
                var node = nodes.Pop();
                // visited distinguishes a group's first visit, which expands it, from its second,
                // which numbers it.
                if (grouping.IsGroupNode(node) && visited.Add(node))
                {
                    nodes.Push(node);
                    foreach (var child in GetSortedChildren(node, grouping, groupIndices))
                    {
                        nodes.Push(child);
                    }
                }
                else
                {
                    groupIndices[node] = count++;
                }
            }

            return count - 1;
        }

        /// <summary>
        /// Builds an acyclic graph of ordering constraints for SubgraphQueue, where an edge means
        /// its source must leave the queue first. Parents come before the components inside them.
        /// Components that contain fixed elements come before their siblings that do not. With
        /// ResizeFixedGroups, components inside a group come before that group's enclosing fixed
        /// ancestor.
        /// </summary>
        private LayoutGraph ConstrainSubgraphComponentMapper(LayoutGraph graph, IMapper<Node, Node> originalLayoutMappedNodes, YList<Node> pseudoNodes)
        {
            var constraintGraph = LayoutGraph.CreateStructureGraph();
            var originalGroupNodeMap = Mappers.CreateMapper<Node, Node>(); // maps a group node to the pseudo node of its content
            fixedGroupNodes = new YList<Node>();
            foreach (var node in graph.Nodes)
            {
                if (!grouping.IsGroupNode(node))
                {
                    continue;
                }

                var representativeGroupNode = constraintGraph.CreateNode((Node) null, (RectD?) null);
                originalLayoutMappedNodes[node] = representativeGroupNode;
                if (!originalFixedGroupMapper[node])
                {
                    pseudoNodes.Add(representativeGroupNode);
                    fixedGroupNodes.Add(node);
                }

                // A second pseudo node per group stands for its content and orders its components
                // by whether they contain fixed elements.
                var pseudoPartOfGroupNode = constraintGraph.CreateNode((Node) null, (RectD?) null);
                pseudoNodes.Add(pseudoPartOfGroupNode);
                originalGroupNodeMap[node] = pseudoPartOfGroupNode;
            }

            var group = constraintGraph.CreateNode((Node) null, (RectD?) null);
            pseudoNodes.Add(group);
            var pseudoGroupNode = constraintGraph.CreateNode((Node) null, (RectD?) null);
            pseudoNodes.Add(pseudoGroupNode);

            for (int i = 0; i < subgraphs.Length; i++)
            {
                var node = subgraphs[i].GetRepresentative();
                var parent = grouping.GetParent(node);
                var originalParent = parent != null ? originalLayoutMappedNodes[parent] : group;

                // use the representing node in case of group nodes
                Node pseudoNodeForNode;
                if (grouping.IsGroupNode(node))
                {
                    pseudoNodeForNode = originalLayoutMappedNodes[node];
                }
                else
                {
                    // and a new pseudo node else
                    pseudoNodeForNode = constraintGraph.CreateNode((Node) null, (RectD?) null);
                    originalLayoutMappedNodes[node] = pseudoNodeForNode;
                }

                constraintGraph.CreateEdge(originalParent, pseudoNodeForNode, null, RelativePosition.After, null, RelativePosition.After);
            }

            if (ResizeFixedGroups)
            {
                foreach (var groupNode in fixedGroupNodes)
                {
                    var pseudoNodeForGroupNode = originalLayoutMappedNodes[groupNode];
                    var possiblyFixedGroup = grouping.GetParent(groupNode);
                    while (possiblyFixedGroup != null && originalFixedGroupMapper[possiblyFixedGroup])
                    {
                        possiblyFixedGroup = grouping.GetParent(possiblyFixedGroup);
                    }

                    var pseudoPossiblyFixedGroup = possiblyFixedGroup != null
                                                       ? originalLayoutMappedNodes[possiblyFixedGroup]
                                                       : group;
                    constraintGraph.CreateEdge(pseudoNodeForGroupNode, pseudoPossiblyFixedGroup, null, RelativePosition.After, null, RelativePosition.After);

                    // connect parent group with children
                    var children = subgraphCompoundMap[groupNode];
                    if (children != null)
                    {
                        // In-scope groups are looked through: their listed components are appended
                        // so nested components are linked to the same ancestor.
                        while (children.Count != 0)
                        {
                            var successor = ((PartialSubgraph) children.Pop()).GetRepresentative();
                            var pseudoSuccessor = originalLayoutMappedNodes[successor];
                            constraintGraph.CreateEdge(pseudoSuccessor, pseudoPossiblyFixedGroup, null, RelativePosition.After, null, RelativePosition.After);
                            if (originalFixedGroupMapper[successor] && subgraphCompoundMap[successor] != null)
                            {
                                children.AddAll(subgraphCompoundMap[successor]);
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < subgraphs.Length; i++)
            {
                var subgraph = subgraphs[i];
                var node = subgraph.GetRepresentative();
                var originalNode = originalLayoutMappedNodes[node];
                var originalParent = grouping.GetParent(node);
                var originalAncestor = originalParent != null ? originalGroupNodeMap[originalParent] : pseudoGroupNode;
                // Components with fixed elements point to the content node and so come first; the
                // others wait for it.
                if (subgraph.ContainsFixedElements())
                {
                    constraintGraph.CreateEdge(originalNode, originalAncestor, null, RelativePosition.After, null, RelativePosition.After);
                }
                else
                {
                    constraintGraph.CreateEdge(originalAncestor, originalNode, null, RelativePosition.After, null, RelativePosition.After);
                }
            }

            // A cycle would leave every remaining queue entry waiting forever, so the graph is
            // checked before use.
            if (LayoutGraphAlgorithms.HasCycle(constraintGraph))
            {
                throw new Exception("constraint graph is cyclic!");
            }

            return constraintGraph;
        }


        /// <summary>
        /// Orders the components for placement. Each gets a priority from its group index and a
        /// crossing estimate. A constrained queue then repeatedly takes the best eligible component
        /// and lowers the estimates of neighbors that gain it as a placed predecessor.
        /// </summary>
        private void SortSubgraphs(LayoutGraph graph)
        {
            var mapper = Mappers.CreateMapper<Node, int>();
            var numberOfSubgraphs = subgraphs.Length;
            var maxCrCount = 0;

            // estimate the insert position for each node
            for (int i = 0; i < numberOfSubgraphs; i++)
            {
                var partialSubgraph = subgraphs[i];
                var node = partialSubgraph.GetRepresentative();
                var nodes = partialSubgraph.GetPlacedNeighbors();
                // Lower estimates come first; more placed neighbors lower the estimate.
                int crossingNumber = EstimateIterativeCrCount(node, graph, nodes);
                maxCrCount = Math.Max(maxCrCount, crossingNumber);
                mapper[node] = crossingNumber;
            }

            var groupIndices = Mappers.CreateMapper<Node, int>();
            // The highest index goes to top-level components as maxGroupIndex + 1, placing them
            // after grouped ones.
            int maxGroupIndex = AssignGroupIndices(grouping, groupIndices, mapper);

            for (int i = 0; i < numberOfSubgraphs; i++)
            {
                var node = subgraphs[i].GetRepresentative();
                var groupNode = grouping.GetParent(node);
                int groupIndex = groupNode == null ? maxGroupIndex + 1 : groupIndices[groupNode];
                int crIndex = mapper[node];
                // Example: maxCrCount 10, group index 2 and estimate 7 give 2 * 2 * 10 + 7 = 47.
                // The initial estimates are at most maxCrCount, so with maxCrCount above zero
                // different group indices start in separate priority bands.
                int calculatedMapperEntityPosition = groupIndex * 2 * maxCrCount + crIndex;
                mapper[node] = calculatedMapperEntityPosition;
            }

            var constraintNodes = Mappers.CreateMapper<Node, Node>();
            var pseudoNodes = new YList<Node>();

            // The constraint graph must exist before the queue, which ranks and checks it in its
            // constructor.
            var queue = new SubgraphQueue(ConstrainSubgraphComponentMapper(graph, constraintNodes, pseudoNodes), constraintNodes, pseudoNodes);
            for (int i = 0; i < numberOfSubgraphs; i++)
            {
                var node = subgraphs[i].GetRepresentative();
                queue.Insert(node, mapper[node]);
            }

            var processed = new HashSet<PartialSubgraph>();
            // Adding null makes edges to fixed nodes, whose component is null, count as already
            // processed.
            processed.Add(null);

            var sortedSubgraphs = new PartialSubgraph[numberOfSubgraphs];

            var j = 0;
            while (!queue.IsEmpty())
            {
                var node = queue.RemoveFirst();
                var nodeSubgraph = subgraphNodeMap[node];
                sortedSubgraphs[j] = nodeSubgraph;
                ++j;
                processed.Add(nodeSubgraph);

                foreach (var partialNode in nodeSubgraph.GetNodes())
                {
                    foreach (var edge in partialNode.Edges)
                    {
                        var oppositeNode = edge.Opposite(partialNode);
                        var oppositeSubgraph = subgraphNodeMap[oppositeNode];

                        // Components already taken, or no longer queued, need no update.
                        if (processed.Contains(oppositeSubgraph) || !queue.Contains(oppositeSubgraph.GetRepresentative()))
                        {
                            continue;
                        }

                        // These additions persist: the placed-neighbor lists later feed
                        // GetBarycenter, so a component's barycenter also counts nodes of
                        // components sorted before it.
                        var nodes = oppositeSubgraph.GetPlacedNeighbors();
                        nodes.Add(partialNode);
                        oppositeSubgraph.GetPlacedNeighborEdges().Add(edge);

                        var updatedNode = oppositeSubgraph.GetRepresentative();
                        var updatedCrCount = EstimateIterativeCrCount(updatedNode, graph, nodes);
                        var groupNode = grouping.GetParent(updatedNode);
                        var updatedGroupIndex = groupNode == null ? maxGroupIndex + 1 : groupIndices[groupNode];
                        var updatedCrIndex = updatedGroupIndex * 2 * maxCrCount + updatedCrCount;
                        // The new priority uses the same band formula as the initial one, so only
                        // the estimate part changes.
                        queue.UpdatePriority(updatedNode, updatedCrIndex);
                    }
                }
            }

            subgraphs = sortedSubgraphs;
        }

        /// <summary>
        /// Starts from the edge count, scaled by the partition's count plus 2 when a partition
        /// exists, and subtracts the placed neighbors. Example without a partition: 10 edges and 3
        /// neighbors give 7.
        /// </summary>
        private int EstimateIterativeCrCount(Node node, LayoutGraph graph, YList<Node> predecessors)
        {
            return (edgePartition == null ? 1 : edgePartition.GetCrCount(node) + 2) * graph.Edges.Count - predecessors.Count;
        }

        /// <summary>
        /// Clamps a center into the area shrunk by half the component size on each side, so the
        /// whole component stays inside. Example: area (0,0,100,100) and size 20×10 allow centers
        /// in (10,5,80,90), so (-5,50) becomes (10,50).
        /// </summary>
        private PointD ClampToArea(double x, double y, RectD size, RectD area)
        {
            var centerArea = new RectD(area.X + size.Width / 2, area.Y + size.Height / 2, area.Width - size.Width,
                                      area.Height - size.Height);
            var left = centerArea.X;
            var top = centerArea.Y;
            var width = centerArea.Width;
            var height = centerArea.Height;

            // Points already inside stay unchanged; the nine-way branch snaps to the nearest edge
            // or corner of the allowed center range.
            if (!centerArea.Contains(new PointD(x, y)))
            {
                if (x <= left)
                {
                    if (y <= top)
                    {
                        x = left;
                        y = top;
                    }
                    else if (y <= top + height)
                    {
                        x = left;
                    }
                    else if (y > top + height)
                    {
                        x = left;
                        y = top + height;
                    }
                }
                else if (x <= left + width)
                {
                    if (y <= top)
                    {
                        y = top;
                    }
                    else if (y > top + height)
                    {
                        y = top + height;
                    }
                }
                else if (x > left + width)
                {
                    if (y <= top)
                    {
                        x = left + width;
                        y = top;
                    }
                    else if (y <= top + height)
                    {
                        x = left + width;
                    }
                    else if (y > top + height)
                    {
                        x = left + width;
                        y = top + height;
                    }
                }
            }

            return new PointD(x, y);
        }

        /// <summary>
        /// Returns the nodes outside the component from the first layer after layer 0 that has any;
        /// an empty list means none were reached.
        /// </summary>
        private static YList<Node> GetNearestNodes(LayoutGraph graph, PartialSubgraph subgraph)
        {
            var nearestNodes = new YList<Node>();
            var layers = W3.BfsLayerer.OXn1(graph, subgraph.GetAllNodes(), null, TraversalDirection.Undirected, 0);
            for (var i = 1; i < layers.Length && nearestNodes.Count == 0; i++)
            {
                foreach (var node in layers[i])
                {
                    if (!subgraph.Contains(node))
                    {
                        nearestNodes.Add(node);
                    }
                }
            }

            return nearestNodes;
        }

        /// <summary>
        /// Picks the cheapest port candidate of one edge end. On equal cost a non-concrete
        /// candidate replaces a concrete one, and a candidate for which IsOnAnySide holds replaces
        /// one for which it does not. A winner that is free on any side and not concrete yields
        /// null.
        /// </summary>
        private LayoutPortCandidate GetPreferredPortCandidate(Edge edge, bool atSource, LayoutGraph graph)
        {
            var candidatesMapper = atSource
                ? graph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey)
                : graph.Context.GetItemData(EdgePortCandidates.TargetPortCandidatesDataKey);

            if (candidatesMapper == null)
            {
                return null;
            }

            var edgeCandidates = candidatesMapper[edge];

            if (edgeCandidates == null || W3.CollectionUtil.IsEmpty(edgeCandidates.Candidates))
            {
                return null;
            }

            var best = edgeCandidates.Candidates.First();
            var bestCost = best.Cost;
            foreach (var candidate in edgeCandidates.Candidates)
            {
                var cost = candidate.Cost;
                // The first candidate starts as best and is compared with itself once, which
                // changes nothing.
                if (cost < bestCost || (cost == bestCost && best.IsConcrete && !candidate.IsConcrete) || (cost == bestCost
                    && !best.IsOnAnySide(preferredOrientation)
                    && candidate.IsOnAnySide(preferredOrientation)))
                {
                    best = candidate;
                    bestCost = cost;
                }
            }

            // Such a candidate gives no location information, so callers fall back to the node
            // center.
            if (best.IsOnSide(PortSides.Any) && !best.IsConcrete)
            {
                return null;
            }

            return best;
        }

        /// <summary>
        /// Estimates where an edge end attaches: a fixed offset from the center, the current port
        /// offset for sketch candidates, or the midpoint of the matching border for side
        /// candidates. Otherwise the node center is used.
        /// </summary>
        private PointD GetPortLocation(Edge edge, bool atSource, LayoutGraph graph)
        {
            var node = atSource ? edge.Source : edge.Target;
            var candidate = GetPreferredPortCandidate(edge, atSource, graph);
            if (candidate != null)
            {
                if (candidate.Type == PortCandidateType.FixedOffset)
                {
                    return node.Layout.Center + candidate.Offset;
                }

                // Sketch candidates keep the port offset the edge already has.
                if (candidate.Type == PortCandidateType.FixedFromSketch)
                {
                    return node.Layout.Center + (atSource ? edge.SourcePortOffset : edge.TargetPortOffset);
                }

                // Border midpoints are used only when IsOnAnySide is false for the preferred
                // direction; otherwise the node center is returned.
                if (!candidate.IsOnAnySide(preferredOrientation))
                {
                    var bounds = node.Layout.Bounds;

                    if (candidate.IsOnSide(PortSides.Top, preferredOrientation))
                    {
                        return new PointD(bounds.X + bounds.Width * 0.5, bounds.Y);
                    }

                    if (candidate.IsOnSide(PortSides.Bottom, preferredOrientation))
                    {
                        return new PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height);
                    }

                    if (candidate.IsOnSide(PortSides.Left, preferredOrientation))
                    {
                        return new PointD(bounds.X, bounds.Y + bounds.Height * 0.5);
                    }

                    if (candidate.IsOnSide(PortSides.Right, preferredOrientation))
                    {
                        return new PointD(bounds.X + bounds.Width, bounds.Y + bounds.Height * 0.5);
                    }
                }
            }

            return node.Layout.Center;
        }

        /// <summary>
        /// Moves the component by the average offset between its own port and the neighbor's port
        /// over the given edges, so the ports would meet. Example: center (0,0), own port at
        /// (10,0), neighbor port at (110,50) give (100,50).
        /// </summary>
        private PointD GetEdgeBasedCenter(PartialSubgraph subgraph, YList<Edge> edges, LayoutGraph graph)
        {
            double sumX = 0;
            double sumY = 0;
            var center = subgraph.GetCenter();
            foreach (var edge in edges)
            {
                var sourceLocation = GetPortLocation(edge, true, graph);
                var targetLocation = GetPortLocation(edge, false, graph);
                bool isSource = ReferenceEquals(subgraph, subgraphNodeMap[edge.Source]);
                // The offset points from this component's end to the other end, whichever end the
                // component owns.
                double dx = isSource ? targetLocation.X - sourceLocation.X : sourceLocation.X - targetLocation.X;
                double dy = isSource ? targetLocation.Y - sourceLocation.Y : sourceLocation.Y - targetLocation.Y;
                sumX += center.X + dx;
                sumY += center.Y + dy;
            }

            int count = edges.Count;
            return new PointD(sumX / count, sumY / count);
        }

        /// <summary>
        /// Proposes up to two extra positions near the most central placed neighbors: on the line
        /// between each such neighbor and the given position, min(width, height) of the component
        /// away from the neighbor. Fewer than two neighbors give none.
        /// </summary>
        private IList<PointD> GetAlternativePositions(PartialSubgraph subgraph, PointD position)
        {
            var alternatives = new List<PointD>();
            if (subgraph.GetPlacedNeighbors() == null || subgraph.GetPlacedNeighbors().Count < 2)
            {
                return alternatives;
            }

            Node[] neighbors = subgraph.GetPlacedNeighbors().ToArray();
            RectD[] bounds = new RectD[neighbors.Length];

            for (int i = 0; i < neighbors.Length; i++)
            {
                bounds[i] = neighbors[i].Layout.Bounds;
            }

            var distanceSums = Mappers.CreateMapper<Node, double>();
            // Each neighbor's centrality is the sum of its bounding-box distances to the other
            // neighbors; smaller sums sort first.
            for (int i = 0; i < neighbors.Length; i++)
            {
                var neighbor = neighbors[i];
                var neighborBounds = bounds[i];
                double sum = 0;
                for (int j = 0; j < neighbors.Length; j++)
                {
                    if (j != i)
                    {
                        sum += neighborBounds.DistanceTo(bounds[j]);
                    }
                }

                distanceSums[neighbor] = sum;
            }

            // Ascending order puts the neighbor closest to the others first.
            W3.CollectionUtils.Sort(neighbors, (o1, o2) => W3.IEnumerableExtensions.Compare(distanceSums[o1], distanceSums[o2]));

            var subgraphBounds = subgraph.GetBounds();
            for (int i = 0; i < Math.Min(2, neighbors.Length); i++)
            {
                var neighborCenter = neighbors[i].Layout.Center;
                if (!position.Equals(neighborCenter))
                {
                    var direction = new W3.Vector2D(neighborCenter, position);
                    direction.Normalize();
                    // A neighbor whose center equals the position is skipped, because there is no
                    // direction to step in.
                    direction.Scale(Math.Min(subgraphBounds.Width, subgraphBounds.Height));
                    alternatives.Add(W3.Vector2D.Translate(neighborCenter, direction));
                }
            }

            return alternatives;
        }

        /// <summary>
        /// Target center for a component. Groups use the mean center of their placed neighbors, and
        /// other components use the port-based center. Without neighbors the nearest reachable
        /// nodes are averaged, falling back to originalPosition or the origin.
        /// </summary>
        private PointD GetBarycenter(LayoutGraph graph, PartialSubgraph subgraph)
        {
            double x = 0;
            double y = 0;

            var neighbors = subgraph.GetPlacedNeighbors();
            if (neighbors.Count > 0)
            {
                if (subgraph.IsGroup())
                {
                    foreach (var node in neighbors)
                    {
                        x += node.Layout.CenterX;
                        y += node.Layout.CenterY;
                    }

                    x /= neighbors.Count;
                    y /= neighbors.Count;
                }
                else
                {
                    var edges = subgraph.GetPlacedNeighborEdges();
                    var center = GetEdgeBasedCenter(subgraph, edges, graph);
                    x = center.X;
                    y = center.Y;
                }
            }
            else
            {
                // Components without neighbors are drawn toward nodes near them in the graph.
                var nearestNodes = GetNearestNodes(graph, subgraph);
                if (nearestNodes.Count == 0)
                {
                    // The origin is used only if no fixed node existed and nothing has been placed
                    // yet.
                    x = originalPosition.HasValue ? originalPosition.Value.X : 0;
                    y = originalPosition.HasValue ? originalPosition.Value.Y : 0;
                }
                else
                {
                    foreach (var node in nearestNodes)
                    {
                        x += node.Layout.CenterX;
                        y += node.Layout.CenterY;
                    }

                    x /= nearestNodes.Count;
                    y /= nearestNodes.Count;
                }
            }

            return new PointD(x, y);
        }

        /// <summary>
        /// Clamps the target into the constraint area and records location candidates on the
        /// component by one of three searches. Orientation-aware edge search takes priority, then
        /// node alignment, then candidate lines from the placement hooks. Only the edge search
        /// changes the returned point, and only its Y.
        /// </summary>
        private PointD AdjustPosition(PointD position, LayoutGraph graph, ISet<LayoutGraphItem> placed, PartialSubgraph subgraph, PlacementConstraints constraints)
        {
            var x = position.X;
            var y = position.Y;
            var size = subgraph.GetBounds();
            RectD? area = constraints != null ? constraints.Area : null;
            // Clamping happens before the searches, so they start from a reachable center.
            if (area.HasValue)
            {
                var clamped = ClampToArea(x, y, size, area.Value);
                x = clamped.X;
                y = clamped.Y;
            }

            // For orientation-aware components the edge-aware search runs with radius max(minimum
            // distance, fuzziness), for example 22.5 with the defaults.
            if (PartialRoutingRequired(subgraph))
            {
                var search = new EdgeAwarePositionSearch();
                search.SetSearchRadius(Math.Max(minimumNodeDistance, graphicsFuzziness));
                var candidates = search.FindCandidates(graph, subgraph, placed, new PointD(x, y), ConsiderNodeAlignment);
                subgraph.SetLocationCandidates(candidates);

                if (candidates.Count > 0)
                {
                    var best = candidates.FirstOrDefault();
                    if (best != null)
                    {
                        // Only Y comes from the best candidate; X keeps the clamped value. The new
                        // Y is clamped vertically again so the component stays in the area.
                        y = best.GetCenter().Y;

                        if (constraints != null && area.HasValue)
                        {
                            var areaRect = area.Value;
                            var minY = areaRect.Y + size.Height / 2;
                            var maxY = areaRect.Y + areaRect.Height - size.Height / 2;
                            if (minY > y)
                            {
                                y = minY;
                            }
                            else if (maxY < y)
                            {
                                y = maxY;
                            }
                        }
                    }
                }
            }
            else if (ConsiderNodeAlignment)
            {
                var location = new PointD(x, y);
                EdgeAwarePositionSearch.SearchArea searchArea = null;
                // Without an area, alignment is searched in a fixed 30000-wide square starting at
                // (-10000,-10000).
                if (constraints == null || !area.HasValue)
                {
                    searchArea = new EdgeAwarePositionSearch.SearchArea(-10000, -10000, 30000, 30000, location);
                }
                else
                {
                    var areaRect = area.Value;
                    searchArea = new EdgeAwarePositionSearch.SearchArea(areaRect.X, areaRect.Y, areaRect.Width, areaRect.Height, location);
                }

                var candidates = AlignmentSearch.FindCandidates(graph, subgraph, searchArea, location, false, Math.Max(minimumNodeDistance, graphicsFuzziness));
                subgraph.SetLocationCandidates(candidates);
            }
            else
            {
                // Candidate lines are built only when a derived class supplies both a positive
                // spacing and a placement area.
                var spacing = GetCandidateSpacing(subgraph.GetAllNodes());
                var placementArea = GetPlacementArea(subgraph.GetAllNodes());
                if (spacing > 0 && placementArea.HasValue)
                {
                    int maxPositionsInOneDimension = 100;
                    var candidates = new SortedCandidateList<LocationCandidate>(LocationCandidate.CostComparer);
                    var areaRect = placementArea.Value;
                    var left = areaRect.X;
                    var right = areaRect.X + areaRect.Width;
                    var top = areaRect.Y;
                    var bottom = areaRect.Y + areaRect.Height;
                    if (UseHorizontalCandidateLines(subgraph.GetAllNodes()))
                    {
                        // At most about 100 lines per direction. Example: spacing 10 and height
                        // 3000 exceed 1000, so the step becomes ceil(3000/1000) * 10 = 30.
                        var step = (maxPositionsInOneDimension * spacing < areaRect.Height ? Math.Ceiling(areaRect.Height / (maxPositionsInOneDimension * spacing)) * spacing : spacing);
                        var lineY = y;
                        while (lineY > top)
                        {
                            int cost = (int) Math.Abs(y - lineY);
                            candidates.Add(new LocationCandidate(new PointD(left, lineY), new PointD(right, lineY), cost));
                            lineY -= step;
                        }

                        // Lines above start at the target itself with cost 0; lines below start
                        // one spacing away. Each cost is the truncated distance from the target.
                        lineY = y + spacing;
                        while (lineY < bottom)
                        {
                            int cost = (int) Math.Abs(y - lineY);
                            candidates.Add(new LocationCandidate(new PointD(left, lineY), new PointD(right, lineY), cost));
                            lineY += step;
                        }
                    }
                    else
                    {
                        var step = (maxPositionsInOneDimension * spacing < areaRect.Width ? Math.Ceiling(areaRect.Width / (maxPositionsInOneDimension * spacing)) * spacing : spacing);
                        var lineX = x;
                        while (lineX > left)
                        {
                            int cost = (int) Math.Abs(x - lineX);
                            candidates.Add(new LocationCandidate(new PointD(lineX, top), new PointD(lineX, bottom), cost));
                            lineX -= step;
                        }

                        lineX = x + spacing;
                        while (lineX < right)
                        {
                            int cost = (int) Math.Abs(x - lineX);
                            candidates.Add(new LocationCandidate(new PointD(lineX, top), new PointD(lineX, bottom), cost));
                            lineX += step;
                        }
                    }

                    subgraph.SetLocationCandidates(candidates);
                }
            }

            return new PointD(x, y);
        }

        /// <summary>
        /// Orientation-aware search is needed for components that consider orientation and are
        /// groups or have inter-edges.
        /// </summary>
        private static bool PartialRoutingRequired(PartialSubgraph subgraph)
        {
            return subgraph.ConsidersOrientation() && (subgraph.IsGroup() || subgraph.GetInterEdges().Count != 0);
        }

        /// <summary>
        /// Overridable hook for routing edges between components; the default uses RouteEdges.
        /// </summary>
        protected virtual void RouteInterEdges([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Edge> interEdges)
        {
            RouteEdges(graph, interEdges);
        }

        /// <summary>
        /// Overridable hook for routing scoped edges between fixed nodes; the default uses
        /// RouteEdges.
        /// </summary>
        protected virtual void RouteEdgesBetweenFixedElements([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Edge> partialEdges)
        {
            RouteEdges(graph, partialEdges);
        }

        /// <summary>
        /// Marks the given edges in a temporary map bound as the route-edges data for the call,
        /// hands the remaining time to the routing context, and runs the router. An empty input
        /// returns before any data is bound.
        /// </summary>
        private void RouteEdges(LayoutGraph graph, IEnumerable<Edge> edgesToRoute)
        {
            var edges = edgesToRoute.ToList();
            if (edges.Count == 0)
            {
                return;
            }

            var routeEdges = graph.CreateEdgeDataMap<bool>();
            foreach (var edge in edges)
            {
                routeEdges[edge] = true;
            }

            // The binding is undone when the block ends, so later routing calls do not see these
            // edges as selected.
            using (graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, routeEdges))
            {
                routingContext.s2dL(GetRemainingDuration(graph.Context.LayoutAbortController));
                edgeRouter.WNiG(routingContext);
                edgeRouter.RouteEdges(routingContext);
            }

            // The temporary map is released after the binding has been removed.
            graph.DisposeDataMap(routeEdges);
        }

        /// <summary>
        /// Hides every edge whose endpoints both have grid cell descriptors that differ, so
        /// components computed afterwards do not span cells.
        /// </summary>
        internal static void HideEdgesCrossingClusterBorders(LayoutGraph graph, LayoutGraphHider hider)
        {
            var cellDescriptors = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            if (cellDescriptors != null)
            {
                foreach (var edge in graph.Edges)
                {
                    var sourceDescriptor = cellDescriptors[edge.Source];
                    var targetDescriptor = cellDescriptors[edge.Target];
                    // Edges with an endpoint outside the grid stay visible.
                    if (sourceDescriptor != null && targetDescriptor != null && !sourceDescriptor.Equals(targetDescriptor))
                    {
                        hider.Hide(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Hides, for every group node, the edges crossing its border and the edges attached to the
        /// group itself. Connectivity computed afterwards therefore joins no nodes through group
        /// relations.
        /// </summary>
        internal static void HideIntraComponentPartialEdges(LayoutGraph graph, LayoutGraphHider hider, LayoutGraphGrouping groupStatus,
            GroupBoundaryEdges boundaryEdges)
        {
            foreach (var node in graph.Nodes)
            {
                if (!groupStatus.IsGroupNode(node))
                {
                    continue;
                }

                foreach (var edge in boundaryEdges.GetIncomingEdges(node))
                {
                    // Edges already hidden have no graph and are skipped, so one edge is not
                    // hidden twice.
                    if (edge.Graph != null)
                    {
                        hider.Hide(edge);
                    }
                }

                foreach (var edge in boundaryEdges.GetOutgoingEdges(node))
                {
                    if (edge.Graph != null)
                    {
                        hider.Hide(edge);
                    }
                }

                foreach (var edge in node.Edges)
                {
                    if (edge.Graph != null)
                    {
                        hider.Hide(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Shifts the whole graph so the reference node returns to its recorded center. Example:
        /// recorded (100,50), now (130,40), gives a shift of (-30,10).
        /// </summary>
        private void FixLayoutCenter(LayoutGraph graph, PointD? center)
        {
            if (referenceNode != null && center.HasValue)
            {
                var current = referenceNode.Layout.Center;
                var original = center.Value;
                if (current.X != original.X || current.Y != original.Y)
                {
                    var dx = -(current.X - original.X);
                    var dy = -(current.Y - original.Y);
                    W3.LayoutGraphUtil.MoveNodes(graph, graph.Nodes, dx, dy);
                }
            }
        }

        /// <summary>
        /// Runs edge-betweenness clustering on the visible graph and keeps only the given nodes,
        /// renumbered to dense cluster indices. An empty input gives no clusters.
        /// </summary>
        private static YList<Node>[] GetClusters(LayoutGraph graph, YList<Node> nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return new YList<Node>[0];
            }

            var clusterIds = graph.CreateNodeDataMap<int>();
            // The arguments allow between 1 and as many clusters as there are nodes.
            W3.ClusteringAlgorithms.EdgeBetweennessClustering(graph, clusterIds, false, 1, graph.Nodes.Count, null);
            var sortedNodes = nodes.ToArray();
            W3.CollectionUtils.Sort(sortedNodes, (x, y) => W3.IEnumerableExtensions.Compare(clusterIds[x], clusterIds[y]));

            // Sorted ids are renumbered from 0. Example: ids 7, 3, 7 sort to 3, 7, 7 and become 0,
            // 1, 1, giving two clusters.
            var currentId = clusterIds[sortedNodes[0]];
            var clusterIndex = 0;
            for (var i = 0; i < sortedNodes.Length; i++)
            {
                var node = sortedNodes[i];
                var id = clusterIds[node];
                if (id != currentId)
                {
                    currentId = id;
                    clusterIndex++;
                }

                clusterIds[node] = clusterIndex;
            }

            // One list per renumbered index; node order within a list follows the sorted array.
            var clusters = new YList<Node>[clusterIndex + 1];
            for (var i = 0; i < clusters.Length; i++)
            {
                clusters[i] = new YList<Node>();
            }

            for (var i = 0; i < sortedNodes.Length; i++)
            {
                var node = sortedNodes[i];
                clusters[clusterIds[node]].Add(node);
            }

            graph.DisposeDataMap(clusterIds);

            return clusters;
        }

        private static void OnLayoutStarted(long timestamp)
        {
        }

        /// <summary>
        /// Dictionary key pairing a parent group with a component id, so nodes match only when both
        /// are equal; either part may be null.
        /// </summary>
        private class GroupComponentKey
        {
            private readonly object parent;
            private readonly object componentId;

            internal GroupComponentKey(object parent, object componentId)
            {
                this.parent = parent;
                this.componentId = componentId;
            }

            /// <summary>
            /// Value equality on both parts; two nulls count as equal, and keys of another runtime
            /// type never match.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                var other = (GroupComponentKey) obj;
                if (componentId != null ? !componentId.Equals(other.componentId) : other.componentId != null)
                {
                    return false;
                }

                if (parent != null ? !parent.Equals(other.parent) : other.parent != null)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Combines the same two parts that Equals compares, so equal keys hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCode.Combine(parent, componentId);
            }
        }


        /// <summary>
        /// Priority queue restricted by the constraint graph. Only entries whose constraint node
        /// has no remaining predecessors are eligible; among them the lowest priority wins, and
        /// ties go to the larger node area.
        /// </summary>
        internal sealed class SubgraphQueue : INodeQueue
        {
            private readonly LayoutGraph constraintGraph;

            private readonly YList<Node> entries;

            private IMapper<Node, int> priorities;

            private readonly IMapper<Node, Node> constraintNodes;
            private readonly YList<Node> pseudoNodes;

            internal SubgraphQueue(LayoutGraph constraintGraph, IMapper<Node, Node> constraintNodes, YList<Node> pseudoNodes)
            {
                this.constraintGraph = constraintGraph;
                this.constraintNodes = constraintNodes;
                entries = new YList<Node>();
                priorities = Mappers.CreateMapper<Node, int>();
                this.pseudoNodes = pseudoNodes;
                // Ranks from a topological order let pseudo nodes be removed in dependency order.
                var ranks = new int[constraintGraph.Nodes.Count];
                if (LayoutGraphAlgorithms.HasCycle(constraintGraph))
                {
                    throw new Exception("Found cycle in constraint graph!");
                }

                W3.TopologicalSorting.AssignTopologicalOrder(constraintGraph, ranks);
                // Sorting by rank means one pass in Peek can release a chain of pseudo nodes,
                // since freeing one makes a later one free within the same pass.
                pseudoNodes.Sort((o1, o2) => W3.IEnumerableExtensions.Compare(ranks[o1.Index], ranks[o2.Index]));
            }

            public bool IsEmpty()
            {
                return entries.Count == 0;
            }

            public bool Contains(Node node)
            {
                return entries.Contains(node);
            }

            public void Insert(Node node, int priority)
            {
                entries.Add(node);
                priorities[node] = priority;
            }

            /// <summary>
            /// This getter changes state: it removes pseudo nodes without predecessors from the
            /// constraint graph before choosing. It returns null for an empty queue and throws if
            /// no entry is eligible.
            /// </summary>
            public Node Peek
            {
                get
                {
                    if (IsEmpty())
                    {
                        return null;
                    }

                    // Removing these pseudo nodes releases the constraint nodes that waited on
                    // them.
                    var cursor = pseudoNodes.GetCursor();
                    while (cursor.Ok)
                    {
                        var node = cursor.Current;
                        if (node.InDegree == 0)
                        {
                            pseudoNodes.RemoveAt(cursor);
                            constraintGraph.Remove(node);
                        }

                        cursor.Next();
                    }

                    var bestPriority = int.MaxValue;
                    Node best = null;
                    double bestArea = 0;
                    foreach (var node in entries)
                    {
                        double area = node.Layout.Width * node.Layout.Height;
                        var priority = GetPriority(node);
                        var constraintNode = constraintNodes[node];
                        // Entries without a constraint node are always eligible.
                        if (constraintNode == null || constraintNode.InDegree == 0)
                        {
                            if (bestPriority > priority || (bestPriority == priority && area > bestArea))
                            {
                                bestPriority = priority;
                                best = node;
                                bestArea = area;
                            }
                        }
                    }

                    // With a non-empty queue and no eligible entry the constraints cannot be met,
                    // so the queue throws instead of returning an arbitrary node.
                    if (best == null)
                    {
                        throw new Exception("Found no valid element!");
                    }

                    return best;
                }
            }

            /// <summary>
            /// Returns the best eligible entry and removes it with its constraint node, which can
            /// make successor entries eligible.
            /// </summary>
            public Node RemoveFirst()
            {
                var node = Peek;
                entries.Remove(node);
                var constraintNode = constraintNodes[node];
                // Removing the constraint node lowers its successors' in-degree, which Peek
                // checks.
                constraintGraph.Remove(constraintNode);
                return node;
            }

            /// <summary>
            /// Only the stored priority changes; eligibility still depends on the constraint graph.
            /// </summary>
            public void UpdatePriority(Node node, int priority)
            {
                priorities[node] = priority;
            }

            /// <summary>
            /// Empties the entries and discards all priorities; the constraint graph and pseudo
            /// nodes are left as they are.
            /// </summary>
            public void Clear()
            {
                entries.Clear();
                priorities = Mappers.CreateMapper<Node, int>();
            }

            public int GetPriority(Node node)
            {
                return priorities[node];
            }

            public void Dispose()
            {
                Clear();
            }
        }
    }
}
