/*
 * Checks the current routes of an edge router's edges against node, label and group obstacles,
 * spacing rules, routing styles, grids, edge groups and buses, marking offending segments invalid
 * and setting edge-level flags on each edge's IncrementalEdgeInfo. oWyT drives a run: it builds
 * one EdgeSegmentItem per path segment plus obstacle items for nodes and labels, and runs an
 * overlap sweep whose IntersectionHandler flags segments and collects label conflicts. It then
 * settles labels, widens invalid ranges, checks group and bus connectivity and curved edges, and
 * writes per-edge result arrays into context data under yWNH. Per-edge state lives in edgeInfos
 * and in the edgeSegments array indexed by edge.Index, and exists only between oWyT and EWyb. The
 * nested handlers call back into the outer instance (QWNj, IWND, tWNd, portHelper), so they work
 * only while that state is set up.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class UWyj
    {
        // Fields

        internal readonly double TWNB;

        /// <summary>
        /// Context data key under which per-edge result arrays are read and written; when the
        /// context holds no mapper for it, WriteResults and MarkPathChanged write nothing.
        /// </summary>
        internal static readonly EdgeDataKey<object[]> yWNH = bXdP.DX7Q;

        private readonly zaldaNia.Layout.Router.EdgeRouter router;

        /// <summary>
        /// True when the router does not consider node labels; no NodeLabelObstacle is then added
        /// to the sweep.
        /// </summary>
        private bool skipNodeLabels;

        /// <summary>
        /// Same mapper as resultDataSetter, both taken from the context under yWNH; null until oWyT
        /// finds one.
        /// </summary>
        private IMapper<Edge, object[]> resultDataGetter;

        /// <summary>
        /// Group id mappers read from the graph context in oWyT; any of them may be null, and
        /// AreGrouped checks for null before each lookup.
        /// </summary>
        private IMapper<Edge, object> sourceEdgeGroupIds;

        private IMapper<Edge, object> targetEdgeGroupIds;

        private IMapper<Edge, object> sourcePortGroupIds;

        private IMapper<Edge, object> targetPortGroupIds;

        /// <summary>
        /// When true, edge labels are not turned into obstacles, so no label conflict is found in
        /// the sweep; HandlesEdgeLabels still reports true if relocateLabels is set.
        /// </summary>
        private bool skipEdgeLabels;

        /// <summary>
        /// True when the router's stop duration is under one second; passed as repairEnds to
        /// CheckPorts so non-orthogonal end segments are handed to RepairEndSegment.
        /// </summary>
        private bool shortStopDuration;

        /// <summary>
        /// Mirrors router.IsIntegratedEdgeLabeling(); when set, a conflicting label is flagged
        /// through xW5F instead of the segment it hits being invalidated.
        /// </summary>
        private bool relocateLabels;

        /// <summary>
        /// Set to false in Initialize; CheckEdgePath returns early only when it is true.
        /// </summary>
        private bool skipPathChecks;

        /// <summary>
        /// Grid origin and spacing copied from router.Grid; a spacing of 0, used when there is no
        /// grid, makes CheckGridAlignment skip its checks.
        /// </summary>
        private PointD gridOrigin;

        private double gridSpacing;

        /// <summary>
        /// Set when a label is flagged through xW5F in the label phase of oWyT or in UpdateLabels;
        /// cleared only by EWyb.
        /// </summary>
        internal bool EWNk;

        /// <summary>
        /// One array of segment items per edge, indexed by edge.Index, so edge indices must run
        /// from 0 to Edges.Count - 1; CreateSegments replaces an edge's array whenever its path
        /// changes, which drops the invalid flags held by the old items.
        /// </summary>
        private EdgeSegmentItem[][] edgeSegments;

        /// <summary>
        /// Per-edge IncrementalEdgeInfo, created in oWyT and disposed in EWyb; jWyw returns null
        /// while this is null.
        /// </summary>
        private IMapper<Edge, IncrementalEdgeInfo> edgeInfos;

        /// <summary>
        /// Created per run in oWyT with this instance; used for end adjustments, port improvement
        /// and the exit-border and free-port tests in CrossesNode.
        /// </summary>
        private EdgePathImprover portHelper;

        private IMapper<Edge, object[]> resultDataSetter;

        /// <summary>
        /// CheckBuses may replace this with a filtering mapper, which it also registers in the
        /// context.
        /// </summary>
        private IMapper<Edge, BusDescriptor> busDescriptors;

        /// <summary>
        /// Keeps the context's unfiltered bus mapper so BusDescriptorFilter reads original values
        /// instead of calling back into the filtering mapper it backs.
        /// </summary>
        private IMapper<Edge, BusDescriptor> originalBusDescriptors;

        // Constructors

        internal UWyj(zaldaNia.Layout.Router.EdgeRouter router)
        {
            this.router = router;
            TWNB = 1e-06;
        }

        // Methods

        internal IncrementalEdgeInfo jWyw(Edge edge)
        {
            // Null before oWyT creates the map and after EWyb disposes it; callers such as SWyJ
            // dereference the result, so they work only during a run.
            if (edgeInfos != null)
            {
                return edgeInfos[edge];
            }
            return null;
        }

        internal RoutingStyle SWyJ(Edge edge)
        {
            return jWyw(edge).qWyY.RoutingStyle;
        }

        /// <summary>
        /// Runs one full check and returns a new edge mapper that is true for each affected edge
        /// whose info reports sW5C() or a non-null LWyd() at the end, or null when Initialize finds
        /// no affected edge with a partial scope. Unaffected edges still take part in the sweep but
        /// are never true in the result. EWyb must be called afterwards to release the per-run
        /// state.
        /// </summary>
        internal IMapper<Edge, bool> oWyT(LayoutGraph graph, IMapper<Edge, bool> affectedEdges)
        {
            if (!Initialize(graph, affectedEdges))
            {
                return null;
            }
            // Sized by edge count and filled by CreateSegments inside the edge loop below.
            edgeSegments = new EdgeSegmentItem[graph.Edges.Count][];
            portHelper = new EdgePathImprover(graph, this);
            edgeInfos = graph.CreateEdgeDataMap<IncrementalEdgeInfo>();
            // Getter and setter share the mapper found here; without it no results are written.
            IMapper<Edge, object[]> resultData = graph.Context.GetItemData<object[]>(yWNH);
            if (resultData != null)
            {
                resultDataGetter = resultData;
                resultDataSetter = resultData;
            }
            // Holds every item for the single overlap sweep: edge segments, node obstacles, node
            // labels and edge labels.
            YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();
            bool hasSegments = false;
            bool hasObstacles = false;
            // Shared by the per-edge path checks and the later dWyR call, so it must outlive the
            // edge loop.
            PortCandidateChecker gridHelper = new PortCandidateChecker(graph);
            foreach (Edge edge in graph.Edges)
            {
                int edgeIndex = edge.Index;
                // Creates the info from the router's descriptor, the edge's scope and its affected
                // flag only if the map has none for this edge yet.
                if (jWyw(edge) == null)
                {
                    edgeInfos[edge] = new IncrementalEdgeInfo(router.GetEdgeDescriptor(edge), router.GetScope(edge), affectedEdges[edge]);
                }
                IncrementalEdgeInfo info = jWyw(edge);
                // Segments must exist before the edge's labels are matched to their closest
                // segment below.
                CreateSegments(edge);
                if (!skipEdgeLabels)
                {
                    EdgeLabel[] labels = LinkedItemEnumerableExtensions.ToArray<EdgeLabel>(edge.Labels);
                    if (labels.Length != 0)
                    {
                        // Each label obstacle keeps the label's position in edge.Labels as its
                        // index, which is how the info links labels to segments through uW50 and
                        // KW5f.
                        List<IPlaneObject> labelObstacles = new List<IPlaneObject>(labels.Length);
                        for (int j = 0; j < labels.Length; j++)
                        {
                            IOrientedRectangle layout = labels[j].Layout;
                            EdgeLabelObstacle obstacle = new EdgeLabelObstacle(edge, labels[j], layout.GetBounds(), layout, j);
                            planeObjects.Add(obstacle);
                            labelObstacles.Add(obstacle);
                        }
                        // Labels are registered with the info and each is assigned its nearest
                        // segment; a label touching segment 2 gets distance 0 there and index 2,
                        // and ties go to the lower index.
                        info.rW5t(labelObstacles);
                        hasObstacles = true;
                        for (int j = 0; j < labelObstacles.Count; j++)
                        {
                            EdgeLabelObstacle obstacle = (EdgeLabelObstacle)labelObstacles[j];
                            info.uW50(j, FindClosestSegment(obstacle.GetLayout(), edgeSegments[edgeIndex]));
                        }
                    }
                }
                // Path and grid checks run only for edges whose info reports PW56(); they may
                // rewrite the path and rebuild the segments, and UpdateLabels then keeps the
                // label-to-segment assignment in step.
                if (info.PW56())
                {
                    CheckEdgePath(edge, gridHelper);
                    CheckGridAlignment(edge, graph, gridHelper);
                }
                // Segments of edges whose info already reports sW5C() are left out of the sweep.
                if (!info.sW5C())
                {
                    for (int j = 0; j < edgeSegments[edgeIndex].Length; j++)
                    {
                        planeObjects.Add(edgeSegments[edgeIndex][j]);
                    }
                    hasSegments = true;
                }
            }
            // Cached for AreGrouped, which the sweep handler reaches through tWNd and
            // LabelIntersects.
            sourceEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
            targetEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
            sourcePortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
            targetPortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
            IMapper<Node, InsetsD?> nodeMargins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
            foreach (Node node in graph.Nodes)
            {
                bool isGroup = graph.IsGroupNode(node);
                // Obstacle bounds are grown by the minimum node-to-edge distance less 0.51, so an
                // edge lying exactly at that distance does not hit them; with distance 10, a
                // 100x50 node at (0,0) without margin becomes (-9.49,-9.49) sized 118.98x68.98. At
                // 0.51 or less nothing is added.
                RectD obstacleBounds = GetNodeBounds(node, nodeMargins, router.MinimumNodeToEdgeDistance > 0.51 ? router.MinimumNodeToEdgeDistance - 0.51 : 0.0);
                // Ungrown bounds, margins included, used for the actual crossing tests and
                // group-content checks.
                RectD nodeBounds = GetNodeBounds(node, nodeMargins, 0.0);
                planeObjects.Add(new NodeObstacle(node, obstacleBounds, nodeBounds, isGroup));
                hasObstacles = true;
                if (!skipNodeLabels)
                {
                    foreach (NodeLabel label in node.Labels)
                    {
                        IOrientedRectangle layout = label.Layout;
                        planeObjects.Add(new NodeLabelObstacle(layout));
                        hasObstacles = true;
                    }
                }
            }
            IntersectionHandler handler = new IntersectionHandler(this);
            // The sweep runs only when at least one obstacle and at least one segment were added.
            if (hasObstacles & hasSegments)
            {
                OverlapSweep.ReportOverlaps<IPlaneObject>(planeObjects, handler);
            }
            // Label phase: each recorded edge label is resolved against the objects it overlapped;
            // a label may be in the list several times, and clearing its intersections after
            // handling makes later copies find null and skip.
            if (!CollectionOps.IsNullOrEmpty<EdgeLabelObstacle>(handler.GetLabels()))
            {
                foreach (EdgeLabelObstacle labelObstacle in handler.GetLabels())
                {
                    List<IPlaneObject> intersections = labelObstacle.GetIntersections();
                    if (intersections != null)
                    {
                        Edge labelEdge = labelObstacle.GetEdge();
                        IncrementalEdgeInfo labelEdgeInfo = jWyw(labelEdge);
                        int segmentIndex = labelEdgeInfo.KW5f(labelObstacle.GetIndex());
                        // Labels assigned to a segment that already counts as invalid are not
                        // checked.
                        if (!QWNj(edgeSegments[labelEdge.Index][segmentIndex]))
                        {
                            foreach (IPlaneObject other in intersections)
                            {
                                // Only the first conflicting object is acted on: with integrated
                                // labeling the label is flagged through xW5F and EWNk set;
                                // otherwise a conflicting edge segment is invalidated, and a
                                // conflict with any other object changes nothing here.
                                if (LabelIntersects(labelObstacle, other))
                                {
                                    if (relocateLabels)
                                    {
                                        labelEdgeInfo.xW5F(labelObstacle.GetIndex(), true);
                                        EWNk = true;
                                        break;
                                    }
                                    if (!(other is EdgeSegmentItem))
                                    {
                                        break;
                                    }
                                    IWND((EdgeSegmentItem)other);
                                    break;
                                }
                            }
                            labelObstacle.ClearIntersections();
                        }
                    }
                }
            }
            gridHelper.dWyR(graph, this);
            // Invalid runs are widened before the group, bus and curved checks, which read sW5C()
            // and LWyd() to decide whether an edge is already flagged.
            ExpandInvalidSegments();
            YWy9(graph);
            CheckBuses(graph);
            CheckCurvedEdges(graph);
            foreach (Edge edge in graph.Edges)
            {
                // Runs for every edge, affected or not, and drops each info's label list.
                FinishLabels(edge);
            }
            // Only affected edges can become true here; all others keep the mapper's default.
            IMapper<Edge, bool> result = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            foreach (Edge edge in graph.Edges)
            {
                if (affectedEdges[edge])
                {
                    IncrementalEdgeInfo info = jWyw(edge);
                    if (info.sW5C() || info.LWyd() != null)
                    {
                        result[edge] = true;
                    }
                }
            }
            // Result arrays are written last, after every flag has been set.
            WriteResults(graph);
            return result;
        }

        /// <summary>
        /// True when labels are either checked as obstacles or placed by integrated labeling;
        /// path-changing steps then update label assignments, and CheckPorts skips port improvement
        /// on edges that have labels.
        /// </summary>
        private bool HandlesEdgeLabels()
        {
            return relocateLabels || !skipEdgeLabels;
        }

        /// <summary>
        /// Copies router settings into fields, then returns false unless at least one affected edge
        /// has scope PathAsNeeded or SegmentsAsNeeded; the bus mappers are read only on success,
        /// while the settings fields are set either way.
        /// </summary>
        private bool Initialize(LayoutGraph graph, IMapper<Edge, bool> affectedEdges)
        {
            skipEdgeLabels = !router.IsEdgeLabelConsidered();
            skipNodeLabels = !router.IsNodeLabelConsidered();
            skipPathChecks = false;
            relocateLabels = router.IsIntegratedEdgeLabeling();
            // A stop duration of 999 ms sets the flag; exactly 1000 ms clears it.
            if (router.StopDuration.TotalMilliseconds < 1000.0)
            {
                shortStopDuration = true;
            }
            else
            {
                shortStopDuration = false;
            }
            RoutingGrid grid = router.Grid;
            if (grid != null)
            {
                gridSpacing = grid.GetSpacing();
                gridOrigin = new PointD(grid.GetOriginX(), grid.GetOriginY());
            }
            else
            {
                gridSpacing = 0.0;
            }
            // The loop stops at the first qualifying edge; affected edges with any other scope do
            // not start a run.
            bool hasPartialScope = false;
            foreach (Edge edge in graph.Edges)
            {
                if (affectedEdges[edge])
                {
                    EdgeRouterScope scope = router.GetScope(edge);
                    if (scope == EdgeRouterScope.PathAsNeeded || scope == EdgeRouterScope.SegmentsAsNeeded)
                    {
                        hasPartialScope = true;
                        break;
                    }
                }
            }
            if (!hasPartialScope)
            {
                return false;
            }
            busDescriptors = graph.Context.GetItemData<BusDescriptor>(zaldaNia.Layout.Router.EdgeRouter.BusDescriptorDataKey);
            originalBusDescriptors = busDescriptors;
            return true;
        }

        /// <summary>
        /// For each bus, sorts its edges into already flagged, fixed (info not reporting PW56())
        /// and checked ones, sets pW54 on checked edges that share no parallel segment with the bus
        /// points, and keeps one connected part of the bus. Fixed edges cut off from that part are
        /// excluded from the bus by installing a filtering mapper under the bus descriptor key.
        /// </summary>
        private void CheckBuses(LayoutGraph graph)
        {
            Myk<BusDescriptor, YList<Edge>> busEdges = new Myk<BusDescriptor, YList<Edge>>();
            IList<BusDescriptor> buses = BusRoutingExtension.CollectBusDescriptors(graph, busEdges);
            if (CollectionUtil.IsNullOrEmpty<BusDescriptor>(buses))
            {
                return;
            }
            BusDescriptorFilter filter = new BusDescriptorFilter();
            filter.Owner = this;
            filter.ExcludedEdges = new HashSet<Edge>();
            foreach (BusDescriptor bus in buses)
            {
                YList<Edge> edges = busEdges[bus];
                PointD[] busPoints = bus.BusPoints;
                YList<Edge> fixedEdges = new YList<Edge>();
                YList<Edge> checkedEdges = new YList<Edge>();
                foreach (Edge edge in edges)
                {
                    IncrementalEdgeInfo info = jWyw(edge);
                    // Edges already flagged as a whole or per segment get pW54(true) and take no
                    // part in the connectivity check.
                    if (info.sW5C() || info.LWyd() != null)
                    {
                        info.pW54(true);
                    }
                    else if (!info.PW56())
                    {
                        fixedEdges.Add(edge);
                    }
                    else if (busPoints == null || SharesParallelSegment(GraphPathHelpers.GetPathPoints(edge), busPoints))
                    {
                        checkedEdges.Add(edge);
                    }
                    else
                    {
                        info.pW54(true);
                    }
                }
                HashSet<Edge> excludedEdges = CheckBusConnectivity(fixedEdges, checkedEdges);
                if (excludedEdges != null)
                {
                    filter.ExcludedEdges.UnionWith(excludedEdges);
                }
                // The mapper is reinstalled after each bus that added exclusions; the filter reads
                // ExcludedEdges at call time, so exclusions added for later buses take effect
                // through the same set.
                if (filter.ExcludedEdges != null && !W3.CollectionUtil.IsNullOrEmpty<Edge>(filter.ExcludedEdges))
                {
                    busDescriptors = Mappers.FromDelegate<Edge, BusDescriptor>(new DataGetter<Edge, BusDescriptor>(filter.GetBusDescriptor), null);
                    graph.Context.AddItemData<BusDescriptor>(zaldaNia.Layout.Router.EdgeRouter.BusDescriptorDataKey, busDescriptors);
                }
            }
        }

        /// <summary>
        /// Puts the path and bus segments into one sweep tagged by owner strings and reports true
        /// if any reported pair from different owners is both horizontal or both vertical within
        /// 0.51; a path segment (0,0)-(50,0) and a bus segment (20,0)-(80,0) count, while two path
        /// segments never do.
        /// </summary>
        private static bool SharesParallelSegment(PointD[] path, PointD[] busPoints)
        {
            YList<IPlaneObject> segments = new YList<IPlaneObject>();
            foreach (LineSegment segment in GraphPathHelpers.GetSegments(path))
            {
                segments.Add(new PathSegment(segment, "p1"));
            }
            foreach (LineSegment segment in GraphPathHelpers.GetSegments(busPoints))
            {
                segments.Add(new PathSegment(segment, "p2"));
            }
            ParallelSegmentFinder finder = new ParallelSegmentFinder();
            OverlapSweep.ReportOverlaps<IPlaneObject>(segments, finder);
            return finder.Found();
        }

        /// <summary>
        /// False without a bus mapper or when the first edge has no descriptor; otherwise compares
        /// descriptors with Equals. It uses the possibly filtered mapper, so excluded edges no
        /// longer count as bus partners.
        /// </summary>
        private bool InSameBus(Edge edge1, Edge edge2)
        {
            return busDescriptors != null && busDescriptors[edge1] != null && busDescriptors[edge1].Equals(busDescriptors[edge2]);
        }

        /// <summary>
        /// Releases per-run state; afterwards jWyw returns null and qWNy cannot be used until the
        /// next oWyT.
        /// </summary>
        internal void EWyb(LayoutGraph graph)
        {
            if (edgeInfos != null)
            {
                graph.DisposeDataMap<IncrementalEdgeInfo>(edgeInfos);
                edgeInfos = null;
            }
            edgeSegments = null;
            portHelper = null;
            EWNk = false;
        }

        /// <summary>
        /// Curved edges with any flag set, whole-edge or per segment, get pW54(true) as well.
        /// </summary>
        private void CheckCurvedEdges(LayoutGraph graph)
        {
            foreach (Edge edge in graph.Edges)
            {
                if (SWyJ(edge) == RoutingStyle.Curved)
                {
                    IncrementalEdgeInfo info = jWyw(edge);
                    if (info.sW5C() || info.LWyd() != null)
                    {
                        info.pW54(true);
                    }
                }
            }
        }

        /// <summary>
        /// Per node, collects edges sharing a source or target group id, with edge group ids taking
        /// precedence over port group ids, sets pW54 on members already flagged, and checks that
        /// the end segments of the others form one connected bundle. Does nothing when neither side
        /// has group ids.
        /// </summary>
        internal void YWy9(LayoutGraph graph)
        {
            IMapper<Edge, object> sourceGroupIds = Combine(graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey), graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey));
            IMapper<Edge, object> targetGroupIds = Combine(graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey), graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey));
            if (sourceGroupIds == null && targetGroupIds == null)
            {
                return;
            }
            foreach (Node node in graph.Nodes)
            {
                IList<GroupedEdge>[] groups = CollectGroupedEdges(node, sourceGroupIds, targetGroupIds);
                for (int i = 0; i < groups.Length; i++)
                {
                    IList<GroupedEdge> remaining = new List<GroupedEdge>();
                    foreach (GroupedEdge groupedEdge in groups[i])
                    {
                        IncrementalEdgeInfo info = jWyw(groupedEdge.Edge);
                        if (info.sW5C() || info.LWyd() != null)
                        {
                            info.pW54(true);
                        }
                        else
                        {
                            remaining.Add(groupedEdge);
                        }
                    }
                    // A group needs at least two unflagged members for a connectivity check.
                    if (remaining.Count > 1)
                    {
                        CheckGroupConnectivity(remaining);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a throwaway structure graph with one node per grouped end segment, links nodes
        /// whose end segments overlap and are parallel, and keeps the largest component; checkable
        /// members in smaller components get pW54(true). A checkable member whose end segment is
        /// diagonal is flagged at once and left out, while a non-checkable one joins the graph.
        /// </summary>
        private void CheckGroupConnectivity(IList<GroupedEdge> groupedEdges)
        {
            YList<IPlaneObject> segments = new YList<IPlaneObject>();
            LayoutGraph structure = LayoutGraph.CreateStructureGraph();
            IMapper<Node, GroupedEdge> nodeToEdge = structure.CreateNodeDataMap<GroupedEdge>();
            foreach (GroupedEdge groupedEdge in groupedEdges)
            {
                // AtSource picks the segment touching the examined node: the first segment for
                // out-edges, the last for in-edges.
                LineSegment endSegment = groupedEdge.AtSource ? GraphPathHelpers.GetFirstSegment(groupedEdge.Edge) : GraphPathHelpers.GetLastSegment(groupedEdge.Edge);
                IncrementalEdgeInfo info = jWyw(groupedEdge.Edge);
                if (info.PW56() && !fWNx(endSegment) && !nWNM(endSegment))
                {
                    info.pW54(true);
                }
                else
                {
                    Node node = structure.CreateNode();
                    nodeToEdge[node] = groupedEdge;
                    segments.Add(new EdgeSegmentItem(groupedEdge.Edge, endSegment, node));
                }
            }
            OverlapSweep.ReportOverlaps<IPlaneObject>(segments, new ParallelSegmentConnector(structure));
            YList<Node>[] components = W3.GraphConnectivity.FindConnectedComponents(structure, null);
            if (components.Length <= 1)
            {
                return;
            }
            // Ties keep the earlier component, because only a strictly larger count replaces the
            // choice; component sizes 2, 3, 3 keep index 1.
            int largest = 0;
            for (int i = 1; i < components.Length; i++)
            {
                if (components[i].Count > components[largest].Count)
                {
                    largest = i;
                }
            }
            for (int i = 0; i < components.Length; i++)
            {
                if (i != largest)
                {
                    foreach (Node node in components[i])
                    {
                        GroupedEdge groupedEdge = nodeToEdge[node];
                        IncrementalEdgeInfo info = jWyw(groupedEdge.Edge);
                        if (info.PW56())
                        {
                            info.pW54(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups out-edges by source id and in-edges by target id in one shared dictionary, so an
        /// out-edge and an in-edge with equal ids end up in one group. A group joins the result
        /// when its second member arrives, so each group is listed once and single-edge groups
        /// never appear.
        /// </summary>
        private static IList<GroupedEdge>[] CollectGroupedEdges(Node node, IMapper<Edge, object> sourceGroupIds, IMapper<Edge, object> targetGroupIds)
        {
            List<IList<GroupedEdge>> groups = new List<IList<GroupedEdge>>();
            Myk<object, IList<GroupedEdge>> groupsById = new Myk<object, IList<GroupedEdge>>();
            foreach (Edge edge in node.OutEdges)
            {
                object groupId = sourceGroupIds == null ? null : sourceGroupIds[edge];
                if (groupId != null)
                {
                    if (!groupsById.ContainsKey(groupId))
                    {
                        groupsById[groupId] = new List<GroupedEdge>();
                    }
                    IList<GroupedEdge> group = groupsById[groupId];
                    group.Add(new GroupedEdge(edge, true));
                    if (group.Count == 2)
                    {
                        groups.Add(group);
                    }
                }
            }
            foreach (Edge edge in node.InEdges)
            {
                object groupId = targetGroupIds == null ? null : targetGroupIds[edge];
                if (groupId != null)
                {
                    if (!groupsById.ContainsKey(groupId))
                    {
                        groupsById[groupId] = new List<GroupedEdge>();
                    }
                    IList<GroupedEdge> group = groupsById[groupId];
                    group.Add(new GroupedEdge(edge, false));
                    if (group.Count == 2)
                    {
                        groups.Add(group);
                    }
                }
            }
            return groups.ToArray();
        }

        /// <summary>
        /// Returns one mapper that asks primary first and fallback when primary yields null; if
        /// either mapper is missing the other is returned unchanged, which is null when both are
        /// missing.
        /// </summary>
        private static IMapper<TKey, TValue> Combine<TKey, TValue>(IMapper<TKey, TValue> primary, IMapper<TKey, TValue> fallback) where TKey : class
        {
            FallbackMapper<TKey, TValue> mapper = new FallbackMapper<TKey, TValue>();
            mapper.Primary = primary;
            mapper.Fallback = fallback;
            if (mapper.Primary == null)
            {
                return mapper.Fallback;
            }
            if (mapper.Fallback == null)
            {
                return mapper.Primary;
            }
            return Mappers.FromDelegate<TKey, TValue>(new DataGetter<TKey, TValue>(mapper.Get), null);
        }

        /// <summary>
        /// Grows the node layout by its margin and then by distance on every side; a missing mapper
        /// or value means no margin. A 100x50 node at (0,0) with margins 5 left and right, 2 top
        /// and bottom, and distance 3 yields (-8,-5) sized 116x60.
        /// </summary>
        private static RectD GetNodeBounds(Node node, IMapper<Node, InsetsD?> margins, double distance)
        {
            NodeLayout layout = node.Layout;
            InsetsD? margin = margins == null || !margins[node].HasValue ? new InsetsD?(InsetsD.Empty) : margins[node];
            return new RectD(layout.X - margin.Value.Left - distance, layout.Y - margin.Value.Top - distance, layout.Width + margin.Value.Left + margin.Value.Right + (distance * 2.0), layout.Height + margin.Value.Top + margin.Value.Bottom + (distance * 2.0));
        }

        /// <summary>
        /// Invalidates horizontal segments whose y is off the grid and vertical segments whose x is
        /// off it; the first and last segments are exempt when eWye accepts that end. For edges
        /// whose info does not report SW5s(), the first hit ends the loop, because IWND has then
        /// already called pW54(true).
        /// </summary>
        private void CheckGridAlignment(Edge edge, LayoutGraph graph, PortCandidateChecker gridHelper)
        {
            if (gridSpacing <= 0.0)
            {
                return;
            }
            bool segmentScope = jWyw(edge).SW5s();
            PointD[] path = GraphPathHelpers.GetPathPoints(edge);
            EdgeSegmentItem[] segments = qWNy(edge);
            for (int i = 0; i < segments.Length; i++)
            {
                EdgeSegmentItem segment = segments[i];
                LineSegment line = segment.Segment;
                // Testing one endpoint suffices because a segment horizontal or vertical within
                // 1e-8 keeps that coordinate along its length; diagonal segments are not checked
                // here.
                if ((i != 0 || !gridHelper.eWye(edge, graph, path, true)) && (i != segments.Length - 1 || !gridHelper.eWye(edge, graph, path, false)) && ((line.IsHorizontal(1e-08) && !IsOnGridY(line.FirstEndPoint)) || (line.IsVertical(1e-08) && !IsOnGridX(line.FirstEndPoint))))
                {
                    IWND(segment);
                    if (!segmentScope)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Counts grid steps from the origin and accepts a fractional part within TWNB: with origin
        /// 5 and spacing 10, x = 35 gives 3.0 steps and passes, while x = 36 gives 3.1 and fails.
        /// The absolute value makes points on either side of the origin behave alike.
        /// </summary>
        private bool IsOnGridX(PointD point)
        {
            double steps = Math.Abs(point.X - gridOrigin.X) / gridSpacing;
            return Math.Abs(steps - Math.Round(steps)) < TWNB;
        }

        private bool IsOnGridY(PointD point)
        {
            double steps = Math.Abs(point.Y - gridOrigin.Y) / gridSpacing;
            return Math.Abs(steps - Math.Round(steps)) < TWNB;
        }

        /// <summary>
        /// Re-evaluates each label against its assigned segment from KW5f: the QWNj result is
        /// stored through PW5Z, and a label on an invalid segment is also flagged with xW5F. The
        /// label list is then cleared with rW5t(null), so this must be the last label step of a
        /// run.
        /// </summary>
        private void FinishLabels(Edge edge)
        {
            IncrementalEdgeInfo info = jWyw(edge);
            EdgeSegmentItem[] segments = qWNy(edge);
            List<IPlaneObject> labels = info.yW5c();
            if (labels != null && !CollectionOps.IsNullOrEmpty<IPlaneObject>(labels))
            {
                for (int i = 0; i < labels.Count; i++)
                {
                    bool invalid = QWNj(segments[info.KW5f(i)]);
                    info.PW5Z(i, invalid);
                    if (invalid)
                    {
                        info.xW5F(i, true);
                    }
                }
            }
            info.rW5t(null);
        }

        /// <summary>
        /// Builds one item per path segment, each carrying the info's PW56() value as its check
        /// flag and bounds grown by MinimumEdgeDistance, so the sweep pairs segments closer than
        /// that distance; a segment (0,0)-(100,0) with distance 5 gets bounds (-5,-5) sized 110x10.
        /// </summary>
        private void CreateSegments(Edge edge)
        {
            int edgeIndex = edge.Index;
            PointD[] path = GraphPathHelpers.GetPathPoints(edge);
            IncrementalEdgeInfo info = jWyw(edge);
            bool check = info.PW56();
            edgeSegments[edgeIndex] = new EdgeSegmentItem[GraphPathHelpers.GetCount(path)];
            double distance = info.qWyY.MinimumEdgeDistance;
            for (int i = 0; i < GraphPathHelpers.GetCount(path); i++)
            {
                LineSegment line = GraphPathHelpers.GetSegmentAt(path, i);
                edgeSegments[edgeIndex][i] = new EdgeSegmentItem(edge, line, check, i, distance);
            }
        }

        /// <summary>
        /// For each edge reporting sW5C() or a non-null LWyd(), stores in slot 1 a pair counting
        /// the segments before the first invalid index and after the last; an edge of 5 segments
        /// with invalid indices 1 and 2 gets (1, 2). Flagged edges without an index list get (0,
        /// 0), and other edges are left untouched.
        /// </summary>
        private void WriteResults(LayoutGraph graph)
        {
            if (resultDataSetter == null)
            {
                return;
            }
            foreach (Edge edge in graph.Edges)
            {
                IncrementalEdgeInfo info = jWyw(edge);
                if (info.sW5C() || info.LWyd() != null)
                {
                    object[] data = GetResultData(edge);
                    if (data != null)
                    {
                        List<int> invalidSegments = info.LWyd();
                        if (invalidSegments != null && !CollectionOps.IsNullOrEmpty<int>(invalidSegments))
                        {
                            // Last segment index according to the edge itself, so lastIndex minus
                            // the last invalid index is the number of trailing untouched segments.
                            int lastIndex = edge.SegmentCount - 1;
                            int? first = null;
                            int? last = null;
                            foreach (int index in invalidSegments)
                            {
                                if (!first.HasValue || index < first.Value)
                                {
                                    first = index;
                                }
                                if (!last.HasValue || index > last.Value)
                                {
                                    last = index;
                                }
                            }
                            data[1] = new zaldaNia.Layout.Grouping.Pair(first, lastIndex - last.Value);
                        }
                        else
                        {
                            data[1] = new zaldaNia.Layout.Grouping.Pair(0, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored array or creates and stores a two-slot one, so repeated calls for an
        /// edge share one array: slot 0 is set by MarkPathChanged, slot 1 by WriteResults.
        /// </summary>
        private object[] GetResultData(Edge edge)
        {
            if (resultDataSetter == null)
            {
                return null;
            }
            object[] data;
            if (resultDataGetter[edge] != null)
            {
                data = resultDataGetter[edge];
            }
            else
            {
                data = new object[2];
                resultDataSetter[edge] = data;
            }
            return data;
        }

        /// <summary>
        /// Decides whether an edge label really conflicts with an object it overlapped. Another
        /// edge's label on an invalid segment is ignored, otherwise the shrunk label is tested
        /// against that label's rectangle. Segments of the label's own edge never conflict, and
        /// valid segments of other edges conflict only if the edges are not grouped and the segment
        /// cuts the label with a -0.51 tolerance. Group nodes may be ignored through
        /// IgnoresGroupNode, and everything else, an invalid segment included, falls back to a
        /// bounds test against the shrunk label.
        /// </summary>
        private bool LabelIntersects(EdgeLabelObstacle label, IPlaneObject other)
        {
            if (other is EdgeLabelObstacle otherLabel)
            {
                Edge otherEdge = otherLabel.GetEdge();
                if (otherEdge != label.GetEdge())
                {
                    int segmentIndex = jWyw(otherEdge).KW5f(otherLabel.GetIndex());
                    if (QWNj(qWNy(otherEdge)[segmentIndex]))
                    {
                        return false;
                    }
                }
                return RectanglesIntersect(ShrinkLabel(label), otherLabel.GetLayout());
            }
            if (other is EdgeSegmentItem segment)
            {
                if (segment.P5x4() == label.GetEdge())
                {
                    return false;
                }
                if (!QWNj(segment))
                {
                    return !AreGrouped(segment.P5x4(), label.GetEdge()) && RectangleOps.IntersectsSegment(label.GetLayout(), segment.k58W(), -0.51);
                }
            }
            else if (other is NodeObstacle nodeObstacle && nodeObstacle.IsGroup && IgnoresGroupNode(label, nodeObstacle))
            {
                return false;
            }
            return other.Bounds.Intersects((IOrientedRectangle)ShrinkLabel(label), 0.0);
        }

        /// <summary>
        /// Shrinks the first rectangle by 2 * TWNB in each dimension so mere touching does not
        /// count, then reports an intersection when the rectangles are equal, either one holds all
        /// corners of the other, or any side of the second crosses the shrunk first.
        /// </summary>
        private bool RectanglesIntersect(IOrientedRectangle first, IOrientedRectangle second)
        {
            if (first.Equals(second))
            {
                return true;
            }
            OrientedRectangle shrunk = RectangleOps.Create(0.0, 0.0, first.Width - 2.0 * TWNB, first.Height - 2.0 * TWNB, first.UpX, first.UpY);
            shrunk.Center = first.GetCenter();
            PointD[] shrunkCorners = RectangleOps.GetCorners(shrunk);
            PointD[] corners = RectangleOps.GetCorners(second);
            if (ContainsAllPoints(shrunk, corners) || ContainsAllPoints(second, shrunkCorners))
            {
                return true;
            }
            return OrientedRectangleExtensions.Intersects(shrunk, corners[0], corners[1], 0.0) || OrientedRectangleExtensions.Intersects(shrunk, corners[1], corners[2], 0.0) || OrientedRectangleExtensions.Intersects(shrunk, corners[2], corners[3], 0.0) || OrientedRectangleExtensions.Intersects(shrunk, corners[3], corners[0], 0.0);
        }

        private static bool ContainsAllPoints(IOrientedRectangle rectangle, PointD[] points)
        {
            return RectangleOps.ContainsGrown(rectangle, points[0], 0.0) && RectangleOps.ContainsGrown(rectangle, points[1], 0.0) && RectangleOps.ContainsGrown(rectangle, points[2], 0.0) && RectangleOps.ContainsGrown(rectangle, points[3], 0.0);
        }

        /// <summary>
        /// A group node is ignored for a label when the edge has no positive group crossing cost;
        /// when the edge starts or ends at the group, only if the other end node overlaps or
        /// touches the group bounds; and when the edge does not attach to the group, unless both
        /// end nodes lie outside it. An edge with both ends at the group never ignores it.
        /// </summary>
        private bool IgnoresGroupNode(EdgeLabelObstacle label, NodeObstacle groupNode)
        {
            Edge edge = label.GetEdge();
            if (!(jWyw(edge).qWyY.EdgeRouterCosts.GroupNodeCrossingCost > 0.0))
            {
                return true;
            }
            RectD groupBounds = groupNode.GetNodeBounds();
            bool atSource = edge.Source == groupNode.OwnerNode;
            bool atTarget = edge.Target == groupNode.OwnerNode;
            if (atSource && atTarget)
            {
                return false;
            }
            if (atSource || atTarget)
            {
                Node other = atSource ? edge.Target : edge.Source;
                return XWNU(other, groupBounds);
            }
            return qWNn(edge, groupBounds) != 2;
        }

        /// <summary>
        /// Two edges count as grouped when they share an end node and carry equal non-null ids for
        /// that end, edge group ids or port group ids, including the mixed case where one edge's
        /// source is the other's target; failing that, when they belong to the same bus.
        /// </summary>
        private bool AreGrouped(Edge edge1, Edge edge2)
        {
            if (edge1.Source.Equals(edge2.Source))
            {
                if ((sourceEdgeGroupIds != null && sourceEdgeGroupIds[edge1] != null && sourceEdgeGroupIds[edge1].Equals(sourceEdgeGroupIds[edge2])) || (sourcePortGroupIds != null && sourcePortGroupIds[edge1] != null && sourcePortGroupIds[edge1].Equals(sourcePortGroupIds[edge2])))
                {
                    return true;
                }
            }
            if (edge1.Target.Equals(edge2.Target))
            {
                if ((targetEdgeGroupIds != null && targetEdgeGroupIds[edge1] != null && targetEdgeGroupIds[edge1].Equals(targetEdgeGroupIds[edge2])) || (targetPortGroupIds != null && targetPortGroupIds[edge1] != null && targetPortGroupIds[edge1].Equals(targetPortGroupIds[edge2])))
                {
                    return true;
                }
            }
            if (edge1.Source.Equals(edge2.Target) && ((sourceEdgeGroupIds != null && targetEdgeGroupIds != null && sourceEdgeGroupIds[edge1] != null && sourceEdgeGroupIds[edge1].Equals(targetEdgeGroupIds[edge2])) || (sourcePortGroupIds != null && targetPortGroupIds != null && sourcePortGroupIds[edge1] != null && sourcePortGroupIds[edge1].Equals(targetPortGroupIds[edge2]))))
            {
                return true;
            }
            if (edge1.Target.Equals(edge2.Source) && ((sourceEdgeGroupIds != null && targetEdgeGroupIds != null && targetEdgeGroupIds[edge1] != null && targetEdgeGroupIds[edge1].Equals(sourceEdgeGroupIds[edge2])) || (sourcePortGroupIds != null && targetPortGroupIds != null && targetPortGroupIds[edge1] != null && targetPortGroupIds[edge1].Equals(sourcePortGroupIds[edge2]))))
            {
                return true;
            }
            return InSameBus(edge1, edge2);
        }

        /// <summary>
        /// Reports whether two segments run parallel too close together. Both must be horizontal or
        /// vertical with overlapping extents, the edges must not be grouped, and at least one edge
        /// needs a positive minimum-distance cost; each edge contributes its minimum distance only
        /// if its own cost is positive and the larger wins, so 10 with a positive cost and 5 with a
        /// zero cost give 10. End segments of two edges meeting at a shared node conflict only at
        /// distance 0.
        /// </summary>
        internal bool tWNd(EdgeSegmentItem segment1, EdgeSegmentItem segment2)
        {
            EdgeRouterEdgeDescriptor descriptor1 = jWyw(segment1.P5x4()).qWyY;
            EdgeRouterEdgeDescriptor descriptor2 = jWyw(segment2.P5x4()).qWyY;
            if (descriptor1.EdgeRouterCosts.MinimumEdgeDistanceCost <= 0.0 && descriptor2.EdgeRouterCosts.MinimumEdgeDistanceCost <= 0.0)
            {
                return false;
            }
            if (!IsOrthogonal(segment1) || !IsOrthogonal(segment2) || !Overlap(segment1, segment2))
            {
                return false;
            }
            if (!AreGrouped(segment1.P5x4(), segment2.P5x4()))
            {
                double distance1 = descriptor1.EdgeRouterCosts.MinimumEdgeDistanceCost > 0.0 ? descriptor1.MinimumEdgeDistance : 0.0;
                double distance2 = descriptor2.EdgeRouterCosts.MinimumEdgeDistanceCost > 0.0 ? descriptor2.MinimumEdgeDistance : 0.0;
                double minimumDistance = Math.Max(distance1, distance2);
                if (segment1.P5x4() != segment2.P5x4() && ShareGroupedEnd(segment1, segment2))
                {
                    minimumDistance = 0.0;
                }
                return AreTooClose(segment1.k58W(), segment2.k58W(), minimumDistance);
            }
            return false;
        }

        /// <summary>
        /// Compares projections on the shared axis: horizontal (0,0)-(50,0) and (40,8)-(90,8)
        /// overlap on x from 40 to 50, and touching at one coordinate counts. Segments of different
        /// orientation never overlap here.
        /// </summary>
        private bool Overlap(EdgeSegmentItem segment1, EdgeSegmentItem segment2)
        {
            LineSegment line1 = segment1.k58W();
            LineSegment line2 = segment2.k58W();
            if (fWNx(line1) && fWNx(line2))
            {
                double min1 = Math.Min(line1.FirstEndPoint.X, line1.SecondEndPoint.X);
                double min2 = Math.Min(line2.FirstEndPoint.X, line2.SecondEndPoint.X);
                double max1 = Math.Max(line1.FirstEndPoint.X, line1.SecondEndPoint.X);
                double max2 = Math.Max(line2.FirstEndPoint.X, line2.SecondEndPoint.X);
                return min1 <= max2 && max1 >= min2;
            }
            if (nWNM(line1) && nWNM(line2))
            {
                double min1 = Math.Min(line1.FirstEndPoint.Y, line1.SecondEndPoint.Y);
                double min2 = Math.Min(line2.FirstEndPoint.Y, line2.SecondEndPoint.Y);
                double max1 = Math.Max(line1.FirstEndPoint.Y, line1.SecondEndPoint.Y);
                double max2 = Math.Max(line2.FirstEndPoint.Y, line2.SecondEndPoint.Y);
                return min1 <= max2 && max1 >= min2;
            }
            return false;
        }

        /// <summary>
        /// Checks only that both segments are end segments touching one common node, first segments
        /// at a shared source, last at a shared target or mixed, without looking at group ids.
        /// </summary>
        private bool ShareGroupedEnd(EdgeSegmentItem segment1, EdgeSegmentItem segment2)
        {
            Node source1 = segment1.P5x4().Source;
            Node target1 = segment1.P5x4().Target;
            Node source2 = segment2.P5x4().Source;
            Node target2 = segment2.P5x4().Target;
            bool shared = source1 == source2 && NWNJ(segment1) && NWNJ(segment2);
            if (source1 == target2 && NWNJ(segment1) && cWNw(segment2))
            {
                shared = true;
            }
            if (target1 == source2 && cWNw(segment1) && NWNJ(segment2))
            {
                shared = true;
            }
            if (target1 == target2 && cWNw(segment1) && cWNw(segment2))
            {
                shared = true;
            }
            return shared;
        }

        /// <summary>
        /// Crossing and non-parallel segments are not reported; the parallel test accepts angles
        /// within 0.01 of 0, π or 2π. Parallel segments joined end to start are skipped, and
        /// otherwise the smallest endpoint-to-segment distance is compared with the minimum:
        /// horizontal segments at y = 0 and y = 5 overlapping in x are too close for a minimum of
        /// 10.
        /// </summary>
        private static bool AreTooClose(LineSegment line1, LineSegment line2, double minimumDistance)
        {
            PointD start1 = line1.FirstEndPoint;
            PointD end1 = line1.SecondEndPoint;
            PointD start2 = line2.FirstEndPoint;
            PointD end2 = line2.SecondEndPoint;
            if (GeometryUtilities.LinesIntersect(start1, end1, start2, end2))
            {
                return false;
            }
            double angle = MutableVector2D.AngleBetween(line1.GetPointVector(), line2.GetPointVector());
            if ((angle < 0.01 && angle > -0.01) || (angle < 6.293185307179586 && angle > 6.2731853071795864) || (angle < 3.151592653589793 && angle > 3.1315926535897933))
            {
                if (start1.Equals(end2) || end1.Equals(start2))
                {
                    return false;
                }
                // A zero distance counts even when the minimum is 0.
                double distance = GetSegmentDistance(start1, end1, start2, end2, false);
                return distance == 0.0 || distance < minimumDistance;
            }
            return false;
        }

        /// <summary>
        /// Keeps center and orientation but is 0.51 smaller in width and height, so a 20x10 label
        /// becomes 19.49x9.49 and objects just grazing its border are not counted.
        /// </summary>
        private static OrientedRectangle ShrinkLabel(EdgeLabelObstacle label)
        {
            IOrientedRectangle layout = label.GetLayout();
            OrientedRectangle shrunk = RectangleOps.Create(0.0, 0.0, layout.Width - 0.51, layout.Height - 0.51, layout.UpX, layout.UpY);
            shrunk.Center = layout.GetCenter();
            return shrunk;
        }

        /// <summary>
        /// For edges reporting SW5s() but not sW5C(), widens the run of invalid segments: the
        /// neighbour before the first and after the last invalid one are invalidated too, one step
        /// further when that neighbour is diagonal, and every segment in between is filled in.
        /// Orthogonal neighbours longer than 30 are passed to jW5k. With segments 0 to 6 and
        /// invalid 2 and 4, segments 1 to 5 end up invalid, and 0 as well if segment 1 is diagonal.
        /// The ascending indices go to wWyW along with the current path.
        /// </summary>
        private void ExpandInvalidSegments()
        {
            for (int edgeIndex = 0; edgeIndex < edgeSegments.Length; edgeIndex++)
            {
                EdgeSegmentItem[] segments = edgeSegments[edgeIndex];
                // The edge is taken from the first item, since all items in one array belong to
                // the same edge.
                Edge edge = segments[0].P5x4();
                IncrementalEdgeInfo info = jWyw(edge);
                if (info.SW5s() && !info.sW5C())
                {
                    int first = int.MaxValue;
                    int last = -1;
                    for (int i = 0; i < segments.Length; i++)
                    {
                        if (segments[i].h5xB())
                        {
                            if (i < first)
                            {
                                first = i;
                            }
                            last = i;
                        }
                    }
                    if (first < int.MaxValue)
                    {
                        if (first > 0)
                        {
                            EdgeSegmentItem previous = segments[first - 1];
                            previous.c5x6();
                            if (IsOrthogonal(previous))
                            {
                                RegisterKeptSegment(previous, info);
                            }
                            else if (first > 1)
                            {
                                EdgeSegmentItem beforePrevious = segments[first - 2];
                                beforePrevious.c5x6();
                                if (IsOrthogonal(beforePrevious))
                                {
                                    RegisterKeptSegment(beforePrevious, info);
                                }
                            }
                        }
                        if (last < segments.Length - 1)
                        {
                            EdgeSegmentItem next = segments[last + 1];
                            next.c5x6();
                            if (IsOrthogonal(next))
                            {
                                RegisterKeptSegment(next, info);
                            }
                            else if (last < segments.Length - 2)
                            {
                                EdgeSegmentItem afterNext = segments[last + 2];
                                afterNext.c5x6();
                                if (IsOrthogonal(afterNext))
                                {
                                    RegisterKeptSegment(afterNext, info);
                                }
                            }
                        }
                        for (int i = first + 1; i < last; i++)
                        {
                            segments[i].c5x6();
                        }
                    }
                    List<EdgeSegmentItem> invalid = new List<EdgeSegmentItem>();
                    for (int i = 0; i < segments.Length; i++)
                    {
                        EdgeSegmentItem segment = segments[i];
                        if (segment.h5xB())
                        {
                            invalid.Add(segment);
                        }
                    }
                    if (!CollectionOps.IsNullOrEmpty<EdgeSegmentItem>(invalid))
                    {
                        List<int> indices = new List<int>(invalid.Count);
                        for (int i = 0; i < invalid.Count; i++)
                        {
                            indices.Add(invalid[i].y58d());
                        }
                        info.wWyW(indices);
                        info.SetOriginalPath(GraphPathHelpers.GetPathPoints(edge));
                    }
                }
            }
        }

        /// <summary>
        /// Called only for orthogonal segments, which o582 requires; segments of length 30 or less
        /// are not registered.
        /// </summary>
        private static void RegisterKeptSegment(EdgeSegmentItem segment, IncrementalEdgeInfo info)
        {
            if (segment.Segment.Length() > 30.0)
            {
                info.jW5k(segment.y58d(), segment.o582());
            }
        }

        /// <summary>
        /// Valid only between oWyT and EWyb.
        /// </summary>
        internal EdgeSegmentItem[] qWNy(Edge edge)
        {
            return edgeSegments[edge.Index];
        }

        /// <summary>
        /// Adjusts both ends first, then checks by routing style: orthogonal paths whose segments
        /// are all axis-parallel pass at once, other orthogonal ones get port checks and every
        /// diagonal segment invalidated, and octilinear paths get port checks and the octilinear
        /// test. A curved edge gets pW54(true) when its path passes the octilinear test, is fully
        /// axis-parallel or has one segment. Other styles are not checked.
        /// </summary>
        private void CheckEdgePath(Edge edge, PortCandidateChecker gridHelper)
        {
            if (skipPathChecks)
            {
                return;
            }
            AdjustEndSegment(edge, true);
            AdjustEndSegment(edge, false);
            RoutingStyle style = SWyJ(edge);
            if (style == RoutingStyle.Orthogonal)
            {
                if (IsOrthogonalPath(edge))
                {
                    return;
                }
                CheckPorts(edge, shortStopDuration, gridHelper);
                CheckOrthogonalSegments(edge);
                return;
            }
            if (style == RoutingStyle.Octilinear)
            {
                CheckPorts(edge, shortStopDuration, gridHelper);
                CheckOctilinearSegments(edge, false);
                return;
            }
            if (style == RoutingStyle.Curved && (CheckOctilinearSegments(edge, true) || IsOrthogonalPath(edge) || qWNy(edge).Length == 1))
            {
                jWyw(edge).pW54(true);
            }
        }

        /// <summary>
        /// For edges whose info does not report SW5s(), the first diagonal segment ends the loop,
        /// because IWND has then called pW54(true).
        /// </summary>
        private void CheckOrthogonalSegments(Edge edge)
        {
            foreach (EdgeSegmentItem segment in qWNy(edge))
            {
                if (!aWNO(segment.k58W().FirstEndPoint, segment.k58W().SecondEndPoint))
                {
                    IWND(segment);
                    if (!jWyw(edge).SW5s())
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// End segments must be axis-parallel, inner ones axis-parallel or at 45 degrees with |dx -
        /// dy| within 0.01, and each bend must match an accepted angle; dx 10, dy 10.005 passes as
        /// diagonal, dx 10, dy 3 fails. With testOnly nothing is flagged and the first violation
        /// returns false; otherwise violations are invalidated and checking goes on only for edges
        /// reporting SW5s(). Segments under 0.01 in both directions are skipped and do not become
        /// the previous direction.
        /// </summary>
        private bool CheckOctilinearSegments(Edge edge, bool testOnly)
        {
            EdgeSegmentItem[] segments = qWNy(edge);
            bool segmentScope = jWyw(edge).SW5s();
            if (!IsOrthogonal(segments[0]))
            {
                if (testOnly)
                {
                    return false;
                }
                IWND(segments[0]);
                if (!segmentScope)
                {
                    return false;
                }
            }
            if (!IsOrthogonal(segments[segments.Length - 1]))
            {
                if (testOnly)
                {
                    return false;
                }
                IWND(segments[segments.Length - 1]);
                if (!segmentScope)
                {
                    return false;
                }
            }
            MutableVector2D previousDirection = new MutableVector2D(segments[0].k58W().SecondEndPoint, segments[0].k58W().FirstEndPoint);
            for (int i = 1; i < segments.Length; i++)
            {
                EdgeSegmentItem segment = segments[i];
                LineSegment line = segment.k58W();
                double dx = Math.Abs(line.FirstEndPoint.X - line.SecondEndPoint.X);
                double dy = Math.Abs(line.FirstEndPoint.Y - line.SecondEndPoint.Y);
                bool axisParallel = dx < 0.01 || dy < 0.01;
                if (dx > 0.01 || dy > 0.01)
                {
                    if (!axisParallel && Math.Abs(dx - dy) > 0.01)
                    {
                        if (testOnly)
                        {
                            return false;
                        }
                        IWND(segment);
                        if (!segmentScope)
                        {
                            return false;
                        }
                    }
                    MutableVector2D direction = new MutableVector2D(line.SecondEndPoint, line.FirstEndPoint);
                    double angle = MutableVector2D.AngleBetween(direction, new MutableVector2D(-previousDirection.GetX(), -previousDirection.GetY()));
                    // Folds the angle into the range 0 to π before it is compared with π/2, 3π/4,
                    // π and 2π within 0.01.
                    angle = angle > 3.141592653589793 ? 6.283185307179586 - angle : angle;
                    if (Math.Abs(angle - 1.5707963267948966) >= 0.01 && Math.Abs(angle - 2.356194490192345) >= 0.01 && Math.Abs(angle - 3.141592653589793) >= 0.01 && Math.Abs(angle - 6.283185307179586) >= 0.01)
                    {
                        if (testOnly)
                        {
                            return false;
                        }
                        IWND(segment);
                        if (!segmentScope)
                        {
                            return false;
                        }
                    }
                    previousDirection = direction;
                }
            }
            return true;
        }

        /// <summary>
        /// With repairEnds, non-orthogonal end segments go to RepairEndSegment. Port improvement
        /// runs only for orthogonal edges whose labels are not handled or that have none, and no
        /// label update follows it; when it changes the path the segments are rebuilt and slot 0 of
        /// the result data is set.
        /// </summary>
        private void CheckPorts(Edge edge, bool repairEnds, PortCandidateChecker gridHelper)
        {
            EdgeSegmentItem[] segments = qWNy(edge);
            EdgeSegmentItem first = segments[0];
            if (repairEnds && !IsOrthogonal(first))
            {
                RepairEndSegment(edge, true);
            }
            EdgeSegmentItem last = segments[segments.Length - 1];
            if (repairEnds && !IsOrthogonal(last))
            {
                RepairEndSegment(edge, false);
            }
            if (SWyJ(edge) == RoutingStyle.Orthogonal && (!HandlesEdgeLabels() || edge.Labels.Count == 0) && portHelper.Improve(edge, gridHelper))
            {
                CreateSegments(edge);
                MarkPathChanged(edge);
            }
        }

        /// <summary>
        /// When portHelper changed the end segment, rebuilds the segments, marks the path changed
        /// and, if labels are handled, updates labels assigned to that end: index 0 at the source,
        /// the last index at the target, both read before the rebuild.
        /// </summary>
        private void RepairEndSegment(Edge edge, bool atSource)
        {
            if (portHelper.ImproveEndSegment(edge, atSource))
            {
                int firstSegment = atSource ? 0 : qWNy(edge).Length - 1;
                int lastSegment = atSource ? 0 : qWNy(edge).Length - 1;
                CreateSegments(edge);
                MarkPathChanged(edge);
                if (HandlesEdgeLabels())
                {
                    UpdateLabels(edge, firstSegment, lastSegment);
                }
            }
        }

        /// <summary>
        /// Offers only an axis-parallel end segment to AdjustEnd; a successful change is followed
        /// up as in RepairEndSegment.
        /// </summary>
        private void AdjustEndSegment(Edge edge, bool atSource)
        {
            EdgeSegmentItem[] segments = qWNy(edge);
            EdgeSegmentItem endSegment = segments[atSource ? 0 : segments.Length - 1];
            if (IsOrthogonal(endSegment) && portHelper.AdjustEnd(edge, endSegment.k58W(), atSource))
            {
                int firstSegment = atSource ? 0 : qWNy(edge).Length - 1;
                int lastSegment = atSource ? 0 : qWNy(edge).Length - 1;
                CreateSegments(edge);
                MarkPathChanged(edge);
                if (HandlesEdgeLabels())
                {
                    UpdateLabels(edge, firstSegment, lastSegment);
                }
            }
        }

        /// <summary>
        /// With integrated labeling, labels assigned to a segment in the given range are flagged
        /// through xW5F and EWNk is set; all other labels get the obstacle's stored layout written
        /// back to the label. Each label is then reassigned to its closest segment in the rebuilt
        /// array, since old indices may no longer match.
        /// </summary>
        private void UpdateLabels(Edge edge, int firstSegment, int lastSegment)
        {
            IncrementalEdgeInfo info = jWyw(edge);
            List<IPlaneObject> labels = info.yW5c();
            if (labels != null)
            {
                for (int i = 0; i < labels.Count; i++)
                {
                    EdgeLabelObstacle label = (EdgeLabelObstacle)labels[i];
                    int segmentIndex = info.KW5f(i);
                    if (relocateLabels && segmentIndex >= firstSegment && segmentIndex <= lastSegment)
                    {
                        info.xW5F(i, true);
                        EWNk = true;
                    }
                    else
                    {
                        IOrientedRectangle layout = label.GetLayout();
                        label.GetLabel().Layout = layout;
                    }
                    info.uW50(i, FindClosestSegment(label.GetLayout(), qWNy(edge)));
                }
            }
        }

        /// <summary>
        /// Sets slot 0 of the result data; nothing happens without a result mapper.
        /// </summary>
        private void MarkPathChanged(Edge edge)
        {
            object[] data = GetResultData(edge);
            if (data != null)
            {
                data[0] = true;
            }
        }

        /// <summary>
        /// When fixedEdges.tRP is 0, the checked edges alone form the bus, the largest connected
        /// part is kept and checked edges outside it get pW54(true). Otherwise, when
        /// checkedEdges.tRP is non-zero, fixed edges are placed first and cut down to their largest
        /// part, the cut ones returned as excluded, and then checked edges are added and the part
        /// holding a fixed node is kept. In the remaining case nothing is built and null is
        /// returned.
        /// </summary>
        private HashSet<Edge> CheckBusConnectivity(YList<Edge> fixedEdges, YList<Edge> checkedEdges)
        {
            LayoutGraph structure = LayoutGraph.CreateStructureGraph();
            IMapper<Node, EdgeSegmentItem[]> nodeSegments = structure.CreateNodeDataMap<EdgeSegmentItem[]>();
            HashSet<Edge> excluded = null;
            if (fixedEdges.tRP == 0)
            {
                HashSet<Edge> invalid = CreateBusSegments(checkedEdges, structure, nodeSegments);
                // No preferred nodes are passed, so the largest part is kept.
                RemoveDisconnectedComponents(structure, nodeSegments, null, invalid);
                if (!W3.CollectionUtil.IsNullOrEmpty<Edge>(invalid))
                {
                    foreach (Edge edge in checkedEdges)
                    {
                        if (invalid.Contains(edge))
                        {
                            jWyw(edge).pW54(true);
                        }
                    }
                }
            }
            else if (checkedEdges.tRP != 0)
            {
                excluded = CreateBusSegments(fixedEdges, structure, nodeSegments);
                RemoveDisconnectedComponents(structure, nodeSegments, null, excluded);
                // Snapshot of the fixed part's nodes, taken before checked edges are added, so
                // RemoveDisconnectedComponents can prefer the component holding them.
                HashSet<Node> fixedNodes = new HashSet<Node>((IEnumerable<Node>)LinkedItemEnumerableExtensions.ToYList<Node>(structure.Nodes));
                HashSet<Edge> invalid = CreateBusSegments(checkedEdges, structure, nodeSegments);
                RemoveDisconnectedComponents(structure, nodeSegments, fixedNodes, invalid);
                if (!W3.CollectionUtil.IsNullOrEmpty<Edge>(invalid))
                {
                    foreach (Edge edge in checkedEdges)
                    {
                        if (invalid.Contains(edge))
                        {
                            jWyw(edge).pW54(true);
                        }
                    }
                }
            }
            structure.DisposeDataMap<EdgeSegmentItem[]>(nodeSegments);
            return excluded;
        }

        /// <summary>
        /// Axis-parallel paths are used as they are, paths passing the octilinear test are
        /// orthogonalized, and any other edge is returned as invalid without a structure node. Each
        /// remaining edge gets one structure node used as the tag of its segments, and a sweep over
        /// the segments of all structure nodes, including those added by earlier calls, links the
        /// nodes of each reported pair from different edges.
        /// </summary>
        private HashSet<Edge> CreateBusSegments(YList<Edge> edges, LayoutGraph structure, IMapper<Node, EdgeSegmentItem[]> nodeSegments)
        {
            HashSet<Edge> invalid = new HashSet<Edge>();
            YList<IPlaneObject> segments;
            foreach (Edge edge in edges)
            {
                PointD[] path = null;
                if (IsOrthogonalPath(edge))
                {
                    path = GraphPathHelpers.GetPathPoints(edge);
                }
                else if (CheckOctilinearSegments(edge, true))
                {
                    path = OrthogonalPathHelper.Orthogonalize(edge, TWNB, default(double?));
                }
                else
                {
                    invalid.Add(edge);
                }
                if (path != null && path.Length != 0)
                {
                    Node node = structure.CreateNode();
                    EdgeSegmentItem[] pathSegments = new EdgeSegmentItem[path.Length - 1];
                    PointD? previous;
                    previous = default(PointD?);
                    int count = 0;
                    foreach (PointD point in path)
                    {
                        if (previous.HasValue)
                        {
                            EdgeSegmentItem segment = new EdgeSegmentItem(edge, new LineSegment(previous.Value, point), node);
                            pathSegments[count++] = segment;
                        }
                        previous = point;
                    }
                    nodeSegments[node] = pathSegments;
                }
            }
            segments = new YList<IPlaneObject>();
            foreach (Node node in structure.Nodes)
            {
                EdgeSegmentItem[] pathSegments = nodeSegments[node];
                for (int i = 0; i < pathSegments.Length; i++)
                {
                    segments.Add(pathSegments[i]);
                }
            }
            OverlapSweep.ReportOverlaps<IPlaneObject>(segments, new BusSegmentConnector(structure));
            return invalid;
        }

        /// <summary>
        /// Keeps one component and removes the nodes of all others from the structure, adding each
        /// removed node's edge to removedEdges. The kept component is the first whose first node is
        /// in validBusRepNodes, otherwise the largest, with ties going to the earlier one.
        /// </summary>
        private void RemoveDisconnectedComponents(LayoutGraph structure, IMapper<Node, EdgeSegmentItem[]> nodeSegments, HashSet<Node> validBusRepNodes, HashSet<Edge> removedEdges)
        {
            YList<Node>[] components = W3.GraphConnectivity.FindConnectedComponents(structure, null);
            if (components.Length <= 1)
            {
                return;
            }
            int kept = -1;
            if (validBusRepNodes != null && !W3.CollectionUtil.IsNullOrEmpty<Node>(validBusRepNodes))
            {
                for (int i = 0; i < components.Length; i++)
                {
                    if (validBusRepNodes.Contains(components[i].First))
                    {
                        kept = i;
                        break;
                    }
                }
            }
            if (kept < 0)
            {
                kept = 0;
                for (int i = 1; i < components.Length; i++)
                {
                    if (components[i].Count > components[kept].Count)
                    {
                        kept = i;
                    }
                }
            }
            for (int i = 0; i < components.Length; i++)
            {
                if (i != kept)
                {
                    foreach (Node node in components[i])
                    {
                        removedEdges.Add(nodeSegments[node][0].P5x4());
                        structure.Remove(node);
                    }
                }
            }
        }

        /// <summary>
        /// Vertical within 0.51: the x coordinates differ by less than 0.51, so (10,0)-(10.4,50)
        /// counts.
        /// </summary>
        internal static bool nWNM(LineSegment line)
        {
            return HWNP(line.FirstEndPoint, line.SecondEndPoint);
        }

        /// <summary>
        /// Horizontal within 0.51: the y coordinates differ by less than 0.51.
        /// </summary>
        internal static bool fWNx(LineSegment line)
        {
            return xWN8(line.FirstEndPoint, line.SecondEndPoint);
        }

        internal static bool xWN8(PointD point1, PointD point2)
        {
            return Math.Abs(point1.Y - point2.Y) < 0.51;
        }

        internal static bool HWNP(PointD point1, PointD point2)
        {
            return Math.Abs(point1.X - point2.X) < 0.51;
        }

        /// <summary>
        /// Axis-parallel in either direction; a zero-length segment passes both tests.
        /// </summary>
        internal static bool aWNO(PointD point1, PointD point2)
        {
            return xWN8(point1, point2) || HWNP(point1, point2);
        }

        private static bool IsOrthogonal(EdgeSegmentItem segment)
        {
            return aWNO(segment.k58W().FirstEndPoint, segment.k58W().SecondEndPoint);
        }

        private bool IsOrthogonalPath(Edge edge)
        {
            foreach (EdgeSegmentItem segment in qWNy(edge))
            {
                if (!IsOrthogonal(segment))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns 0 for an empty array and the lower index on ties.
        /// </summary>
        private static int FindClosestSegment(IOrientedRectangle layout, EdgeSegmentItem[] segments)
        {
            int closest = 0;
            double minimumDistance = double.MaxValue;
            for (int i = 0; i < segments.Length; i++)
            {
                LineSegment line = segments[i].k58W();
                double distance = GetDistance(layout, line);
                if (distance < minimumDistance)
                {
                    minimumDistance = distance;
                    closest = i;
                }
            }
            return closest;
        }

        /// <summary>
        /// Smallest distance from any of the rectangle's four sides to the segment, returning 0
        /// early once a side touches or crosses it; a segment lying inside the rectangle without
        /// touching a side gets a positive distance.
        /// </summary>
        private static double GetDistance(IOrientedRectangle layout, LineSegment line)
        {
            PointD[] corners = RectangleOps.GetCorners(layout);
            PointD start = line.FirstEndPoint;
            PointD end = line.SecondEndPoint;
            double distance = GetSegmentDistance(corners[0], corners[1], start, end, true);
            if (distance == 0.0)
            {
                return 0.0;
            }
            distance = Math.Min(distance, GetSegmentDistance(corners[1], corners[2], start, end, true));
            if (distance == 0.0)
            {
                return 0.0;
            }
            distance = Math.Min(distance, GetSegmentDistance(corners[2], corners[3], start, end, true));
            if (distance == 0.0)
            {
                return 0.0;
            }
            distance = Math.Min(distance, GetSegmentDistance(corners[3], corners[0], start, end, true));
            return distance;
        }

        /// <summary>
        /// For two segments that do not cross, the smallest distance is reached at one of the four
        /// endpoints, so four endpoint-to-segment distances suffice; with checkIntersection a
        /// crossing returns 0 directly.
        /// </summary>
        private static double GetSegmentDistance(PointD start1, PointD end1, PointD start2, PointD end2, bool checkIntersection)
        {
            if (checkIntersection && GeometryUtilities.LinesIntersect(start1, end1, start2, end2))
            {
                return 0.0;
            }
            double distance = start1.DistanceToSegment(start2, end2);
            if (distance == 0.0)
            {
                return 0.0;
            }
            distance = Math.Min(distance, end1.DistanceToSegment(start2, end2));
            if (distance == 0.0)
            {
                return 0.0;
            }
            distance = Math.Min(distance, start2.DistanceToSegment(start1, end1));
            if (distance == 0.0)
            {
                return 0.0;
            }
            distance = Math.Min(distance, end2.DistanceToSegment(start1, end1));
            return distance;
        }

        /// <summary>
        /// Marks the segment invalid; for an edge whose info does not report SW5s() it first calls
        /// pW54(true).
        /// </summary>
        internal void IWND(EdgeSegmentItem segment)
        {
            IncrementalEdgeInfo info = jWyw(segment.P5x4());
            if (!info.SW5s())
            {
                info.pW54(true);
            }
            segment.c5x6();
        }

        /// <summary>
        /// A segment counts as invalid when its own flag is set or its edge's info reports sW5C().
        /// </summary>
        internal bool QWNj(EdgeSegmentItem segment)
        {
            return jWyw(segment.P5x4()).sW5C() || segment.h5xB();
        }

        /// <summary>
        /// True for the last segment of its edge in the current array.
        /// </summary>
        internal bool cWNw(EdgeSegmentItem segment)
        {
            return qWNy(segment.P5x4()).Length - 1 == segment.y58d();
        }

        internal bool NWNJ(EdgeSegmentItem segment)
        {
            return segment.y58d() == 0;
        }

        /// <summary>
        /// Points closer than 0.51 are treated as the same point.
        /// </summary>
        internal bool uWNT(PointD point1, PointD point2)
        {
            return PointD.Distance(point1, point2) < 0.51;
        }

        /// <summary>
        /// True when both endpoints lie in the rectangle, which for a straight segment means the
        /// whole segment does.
        /// </summary>
        internal bool pWNv(RectD bounds, EdgeSegmentItem segment)
        {
            LineSegment line = segment.Segment;
            return RectangleOps.Contains(bounds, line.FirstEndPoint) && RectangleOps.Contains(bounds, line.SecondEndPoint);
        }

        /// <summary>
        /// Uses the node's layout bounds without margins; touching counts.
        /// </summary>
        internal bool XWNU(Node node, RectD bounds)
        {
            RectD nodeBounds = node.Layout.Bounds;
            return RectangleOps.OverlapsOrTouches(bounds, nodeBounds);
        }

        /// <summary>
        /// Counts end nodes, 0 to 2, that neither overlap nor touch the rectangle; a self-loop
        /// counts its node twice.
        /// </summary>
        internal int qWNn(Edge edge, RectD bounds)
        {
            int outside = 0;
            if (!XWNU(edge.Source, bounds))
            {
                outside++;
            }
            if (!XWNU(edge.Target, bounds))
            {
                outside++;
            }
            return outside;
        }

        // Nested Types

        private sealed class ParallelSegmentFinder : OverlapSweep.IOverlapHandler
        {
            /// <summary>
            /// Once set, stays true for the rest of the sweep.
            /// </summary>
            private bool found;

            public void OnOverlap(object first, object second)
            {
                PathSegment segment1 = (PathSegment)first;
                PathSegment segment2 = (PathSegment)second;
                if (segment1.IsParallel(segment2) && segment1.HasDifferentOwner(segment2))
                {
                    found = true;
                }
            }

            internal bool Found()
            {
                return found;
            }
        }

        /// <summary>
        /// Sweep item for SharesParallelSegment; the owner string only tells path segments from bus
        /// segments.
        /// </summary>
        private sealed class PathSegment : IPlaneObject
        {
            private readonly LineSegment segment;

            private readonly object owner;

            internal PathSegment(LineSegment segment, object owner)
            {
                this.segment = segment;
                this.owner = owner;
            }

            public RectD Bounds => segment.Bounds;

            internal bool IsParallel(PathSegment other)
            {
                return UWyj.nWNM(segment) && UWyj.nWNM(other.segment) || UWyj.fWNx(segment) && UWyj.fWNx(other.segment);
            }

            internal bool HasDifferentOwner(PathSegment other)
            {
                return !owner.Equals(other.owner);
            }
        }

        /// <summary>
        /// Links the structure nodes, held in L58L, of two reported end segments when both are
        /// vertical or both horizontal.
        /// </summary>
        private sealed class ParallelSegmentConnector : OverlapSweep.IOverlapHandler
        {
            private readonly LayoutGraph graph;

            public ParallelSegmentConnector(LayoutGraph graph)
            {
                this.graph = graph;
            }

            public void OnOverlap(object first, object second)
            {
                EdgeSegmentItem segment1 = (EdgeSegmentItem)first;
                EdgeSegmentItem segment2 = (EdgeSegmentItem)second;
                if (segment1.c58g(segment2))
                {
                    graph.CreateEdge((Node)segment1.L58L, (Node)segment2.L58L);
                }
            }
        }

        /// <summary>
        /// AtSource is true when the edge leaves the examined node, so its group id came from the
        /// source side.
        /// </summary>
        private sealed class GroupedEdge
        {
            internal readonly Edge Edge;

            internal readonly bool AtSource;

            internal GroupedEdge(Edge edge, bool atSource)
            {
                Edge = edge;
                AtSource = atSource;
            }
        }

        /// <summary>
        /// Unlike ParallelSegmentConnector it does not test orientation; any reported pair from
        /// different structure nodes is linked.
        /// </summary>
        private sealed class BusSegmentConnector : OverlapSweep.IOverlapHandler
        {
            private readonly LayoutGraph graph;

            internal BusSegmentConnector(LayoutGraph graph)
            {
                this.graph = graph;
            }

            public void OnOverlap(object first, object second)
            {
                EdgeSegmentItem segment1 = (EdgeSegmentItem)first;
                EdgeSegmentItem segment2 = (EdgeSegmentItem)second;
                if (segment1.E587(segment2))
                {
                    graph.CreateEdge((Node)segment1.L58L, (Node)segment2.L58L);
                }
            }
        }

        /// <summary>
        /// The sweep uses Bounds, grown by the minimum node-to-edge distance; GetNodeBounds returns
        /// the plain bounds with margins for crossing tests.
        /// </summary>
        private sealed class NodeObstacle : IPlaneObject
        {
            internal readonly Node OwnerNode;

            internal readonly bool IsGroup;

            private readonly RectD nodeBounds;

            private readonly RectD obstacleBounds;

            internal NodeObstacle(Node node, RectD obstacleBounds, RectD nodeBounds, bool isGroup)
            {
                OwnerNode = node;
                this.nodeBounds = nodeBounds;
                this.obstacleBounds = obstacleBounds;
                IsGroup = isGroup;
            }

            public RectD GetNodeBounds()
            {
                return nodeBounds;
            }

            public RectD Bounds => obstacleBounds;

            public Node GetNode()
            {
                return OwnerNode;
            }
        }

        /// <summary>
        /// Bounds are the axis-aligned box of the oriented layout, cached at construction; the
        /// crossing test uses the oriented layout itself.
        /// </summary>
        private sealed class NodeLabelObstacle : IPlaneObject
        {
            private readonly RectD bounds;

            private readonly IOrientedRectangle layout;

            internal NodeLabelObstacle(IOrientedRectangle layout)
            {
                this.layout = layout;
                bounds = layout.GetBounds();
            }

            public IOrientedRectangle GetLayout()
            {
                return layout;
            }

            public RectD Bounds => bounds;
        }

        /// <summary>
        /// Index is the label's position among its edge's labels; intersections collects objects
        /// reported by the sweep and stays null until the first one.
        /// </summary>
        private sealed class EdgeLabelObstacle : IPlaneObject
        {
            private readonly Edge edge;

            private readonly EdgeLabel label;

            private readonly IOrientedRectangle layout;

            private readonly int index;

            private List<IPlaneObject> intersections;

            private readonly RectD bounds;

            internal EdgeLabelObstacle(Edge edge, EdgeLabel label, RectD bounds, IOrientedRectangle layout, int index)
            {
                this.edge = edge;
                this.label = label;
                this.bounds = bounds;
                this.layout = layout;
                this.index = index;
            }

            internal Edge GetEdge()
            {
                return edge;
            }

            internal EdgeLabel GetLabel()
            {
                return label;
            }

            internal IOrientedRectangle GetLayout()
            {
                return layout;
            }

            internal int GetIndex()
            {
                return index;
            }

            internal void AddIntersection(IPlaneObject other)
            {
                if (intersections == null)
                {
                    intersections = new List<IPlaneObject>();
                }
                intersections.Add(other);
            }

            internal void ClearIntersections()
            {
                intersections = null;
            }

            internal List<IPlaneObject> GetIntersections()
            {
                return intersections;
            }

            public RectD Bounds => bounds;
        }

        /// <summary>
        /// Sweep item for one segment: the first constructor serves the checks and stores index and
        /// check flag; the second serves structure graphs, stores a tag in L58L, and leaves check
        /// false and Index 0.
        /// </summary>
        internal sealed class EdgeSegmentItem : IPlaneObject
        {
            internal readonly LineSegment Segment;

            private readonly Edge edge;

            private readonly bool check;

            internal int Index;

            internal object L58L;

            private bool invalid;

            private readonly RectD bounds;

            internal EdgeSegmentItem(Edge edge, LineSegment segment, bool check, int index, double distance)
            {
                this.edge = edge;
                this.check = check;
                Segment = segment;
                Index = index;
                PointD start = segment.FirstEndPoint;
                PointD end = segment.SecondEndPoint;
                double minX = Math.Min(start.X, end.X) - distance;
                double minY = Math.Min(start.Y, end.Y) - distance;
                double maxX = Math.Max(start.X, end.X) + distance;
                double maxY = Math.Max(start.Y, end.Y) + distance;
                bounds = new RectD(minX, minY, maxX - minX, maxY - minY);
            }

            internal EdgeSegmentItem(Edge edge, LineSegment segment, object tag)
            {
                this.edge = edge;
                Segment = segment;
                L58L = tag;
                bounds = segment.Bounds;
            }

            internal void c5x6()
            {
                invalid = true;
            }

            internal bool h5xB()
            {
                return invalid;
            }

            internal bool T5xC()
            {
                return check;
            }

            internal Edge P5x4()
            {
                return edge;
            }

            internal int y58d()
            {
                return Index;
            }

            public RectD Bounds => bounds;

            internal LineSegment k58W()
            {
                return Segment;
            }

            /// <summary>
            /// Maps an axis-parallel segment to the direction from its first to its second
            /// endpoint; zero-length or diagonal segments throw.
            /// </summary>
            internal zaldaNia.Layout.Direction o582()
            {
                PointD start = Segment.FirstEndPoint;
                PointD end = Segment.SecondEndPoint;
                if (start.X < end.X && Math.Abs(start.Y - end.Y) < 0.51)
                {
                    return zaldaNia.Layout.Direction.Right;
                }
                if (start.Y < end.Y && Math.Abs(start.X - end.X) < 0.51)
                {
                    return zaldaNia.Layout.Direction.Down;
                }
                if (end.X < start.X && Math.Abs(start.Y - end.Y) < 0.51)
                {
                    return zaldaNia.Layout.Direction.Left;
                }
                if (end.Y < start.Y && Math.Abs(start.X - end.X) < 0.51)
                {
                    return zaldaNia.Layout.Direction.Up;
                }
                throw new ArgumentException("Can not compute Direction of non-orthogonal segment");
            }

            /// <summary>
            /// Both vertical or both horizontal, within 0.51.
            /// </summary>
            internal bool c58g(EdgeSegmentItem other)
            {
                return UWyj.nWNM(Segment) && UWyj.nWNM(other.Segment) || UWyj.fWNx(Segment) && UWyj.fWNx(other.Segment);
            }

            /// <summary>
            /// True when the two items belong to different structure nodes.
            /// </summary>
            internal bool E587(EdgeSegmentItem other)
            {
                return !L58L.Equals(other.L58L);
            }
        }

        /// <summary>
        /// Receives each pair reported by the main sweep: segment pairs are checked for
        /// self-crossings and too-close parallels, segment-obstacle pairs for node, group node and
        /// node label crossings, and edge label conflicts are only recorded for the label phase in
        /// oWyT.
        /// </summary>
        private sealed class IntersectionHandler : OverlapSweep.IOverlapHandler
        {
            private readonly List<EdgeLabelObstacle> labels;

            private readonly UWyj owner;

            internal List<EdgeLabelObstacle> GetLabels()
            {
                return labels;
            }

            public void OnOverlap(object first, object second)
            {
                EdgeSegmentItem segment = null;
                EdgeSegmentItem otherSegment = null;
                IPlaneObject obstacle = null;
                // Classifies the pair as two segments, a segment and an obstacle in either order,
                // or two non-segment objects.
                if (first is EdgeSegmentItem)
                {
                    segment = (EdgeSegmentItem)first;
                    if (second is EdgeSegmentItem)
                    {
                        otherSegment = (EdgeSegmentItem)second;
                    }
                    else
                    {
                        obstacle = (IPlaneObject)second;
                    }
                }
                else if (second is EdgeSegmentItem)
                {
                    segment = (EdgeSegmentItem)second;
                    obstacle = (IPlaneObject)first;
                }
                if (segment != null && otherSegment != null)
                {
                    // Nothing to do when either segment already counts as invalid or neither is
                    // subject to checking.
                    if (owner.QWNj(segment) || owner.QWNj(otherSegment) || (!segment.T5xC() && !otherSegment.T5xC()))
                    {
                        return;
                    }
                    if (segment.P5x4() == otherSegment.P5x4())
                    {
                        IncrementalEdgeInfo info = owner.jWyw(segment.P5x4());
                        // Self-crossings count only with a positive self-crossing cost, and the
                        // edge then gets pW54(true) instead of a segment being invalidated.
                        if (info.qWyY.EdgeRouterCosts.SelfCrossingCost > 0.0 && SelfCrosses(segment, otherSegment))
                        {
                            info.pW54(true);
                            return;
                        }
                    }
                    else if (owner.tWNd(segment, otherSegment))
                    {
                        // Picks which of two too-close segments is invalidated: the other one if
                        // it is checkable and either this one is not or this one's edge has more
                        // segments. With checkable edges A of 5 segments and B of 3 and the
                        // segment from A, B's segment is invalidated.
                        if (otherSegment.T5xC() && (!segment.T5xC() || owner.qWNy(segment.P5x4()).Length > owner.qWNy(otherSegment.P5x4()).Length))
                        {
                            owner.IWND(otherSegment);
                            return;
                        }
                        owner.IWND(segment);
                        return;
                    }
                }
                else if (segment != null && obstacle != null)
                {
                    // Only checkable segments that are still valid are tested against obstacles.
                    if (!segment.T5xC() || owner.QWNj(segment))
                    {
                        return;
                    }
                    IncrementalEdgeInfo info = owner.jWyw(segment.P5x4());
                    EdgeRouterCosts costs = info.qWyY.EdgeRouterCosts;
                    if (obstacle is NodeObstacle)
                    {
                        NodeObstacle nodeObstacle = (NodeObstacle)obstacle;
                        Edge edge = segment.P5x4();
                        if (nodeObstacle.IsGroup)
                        {
                            bool avoidGroups = costs.GroupNodeCrossingCost > 0.0;
                            RectD groupBounds = nodeObstacle.GetNodeBounds();
                            bool atSource = edge.Source == nodeObstacle.OwnerNode;
                            bool atTarget = edge.Target == nodeObstacle.OwnerNode;
                            // Edge starts and ends at this group: only crossing the group counts,
                            // and only with a positive group crossing cost.
                            if (atSource && atTarget)
                            {
                                if (avoidGroups && CrossesNode(segment, nodeObstacle, false))
                                {
                                    owner.IWND(segment);
                                    return;
                                }
                            }
                            else if (atSource || atTarget)
                            {
                                // One end at the group: if the other end node lies outside the
                                // group, the segment must not cross it; if it lies inside and
                                // direct content routing is set, the segment must stay within the
                                // group bounds.
                                if (avoidGroups)
                                {
                                    Node other = atSource ? edge.Target : edge.Source;
                                    if (!owner.XWNU(other, groupBounds))
                                    {
                                        if (CrossesNode(segment, nodeObstacle, false))
                                        {
                                            owner.IWND(segment);
                                            return;
                                        }
                                    }
                                    else if (info.qWyY.DirectGroupContentEdgeRouting && !owner.pWNv(groupBounds, segment))
                                    {
                                        owner.IWND(segment);
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // Edge does not attach to the group: with both ends inside, the
                                // segment must stay inside; with both outside, it must neither
                                // cross the group nor come within the distance, each only with its
                                // cost positive. One end inside and one outside is not checked.
                                int outside = owner.qWNn(edge, groupBounds);
                                if (outside == 0)
                                {
                                    if (avoidGroups && !owner.pWNv(groupBounds, segment))
                                    {
                                        owner.IWND(segment);
                                        return;
                                    }
                                }
                                else if (outside == 2 && ((avoidGroups && CrossesNode(segment, nodeObstacle, false)) || (costs.MinimumGroupNodeToEdgeDistanceCost > 0.0 && CrossesNode(segment, nodeObstacle, true))))
                                {
                                    owner.IWND(segment);
                                    return;
                                }
                            }
                        }
                        else if ((costs.NodeCrossingCost > 0.0 && CrossesNode(segment, nodeObstacle, false)) || (costs.MinimumNodeToEdgeDistanceCost > 0.0 && CrossesNode(segment, nodeObstacle, true)))
                        {
                            owner.IWND(segment);
                            return;
                        }
                    }
                    else
                    {
                        if (obstacle is EdgeLabelObstacle label)
                        {
                            // Edge labels are not decided here; the label records this segment and
                            // is resolved in the label phase. Without a positive label crossing
                            // cost the pair is ignored.
                            if (costs.EdgeLabelCrossingCost > 0.0)
                            {
                                labels.Add(label);
                                label.AddIntersection(segment);
                                return;
                            }
                        }
                        else if (obstacle is NodeLabelObstacle && costs.NodeLabelCrossingCost > 0.0 && CrossesNodeLabel(segment, (NodeLabelObstacle)obstacle))
                        {
                            owner.IWND(segment);
                        }
                    }
                }
                else
                {
                    // Neither item is a segment: any edge label in the pair records the other
                    // object, so label-label and label-node overlaps reach the label phase.
                    if (first is EdgeLabelObstacle firstLabel)
                    {
                        labels.Add(firstLabel);
                        firstLabel.AddIntersection((IPlaneObject)second);
                    }
                    if (second is EdgeLabelObstacle secondLabel)
                    {
                        labels.Add(secondLabel);
                        secondLabel.AddIntersection((IPlaneObject)first);
                    }
                }
            }

            /// <summary>
            /// Segments whose indices differ by at most one share a bend point and are not tested
            /// for self-crossing.
            /// </summary>
            private bool AreAdjacent(EdgeSegmentItem segment1, EdgeSegmentItem segment2)
            {
                return Math.Abs(segment1.Index - segment2.Index) <= 1;
            }

            /// <summary>
            /// Counts only an intersection at least 0.51 away from all four endpoints, so segments
            /// meeting at a bend or touching at an end are not reported.
            /// </summary>
            private bool SelfCrosses(EdgeSegmentItem segment1, EdgeSegmentItem segment2)
            {
                if (AreAdjacent(segment1, segment2))
                {
                    return false;
                }
                LineSegment line1 = segment1.Segment;
                LineSegment line2 = segment2.Segment;
                PointD? intersection = LineSegment.GetIntersection(line1, line2, 1E-08);
                if (!intersection.HasValue)
                {
                    return false;
                }
                PointD point = intersection.Value;
                return !owner.uWNT(point, line1.FirstEndPoint) && !owner.uWNT(point, line1.SecondEndPoint) && !owner.uWNT(point, line2.FirstEndPoint) && !owner.uWNT(point, line2.SecondEndPoint);
            }

            /// <summary>
            /// End segments at their own end node cross only when portHelper reports them off the
            /// exit border and a free port exists at that end; other segments cross when they cut
            /// the plain node bounds, or with includeDistance the grown bounds, except curved edges
            /// at their own end nodes.
            /// </summary>
            private bool CrossesNode(EdgeSegmentItem segment, NodeObstacle nodeObstacle, bool includeDistance)
            {
                Edge edge = segment.P5x4();
                Node node = nodeObstacle.GetNode();
                LineSegment line = segment.k58W();
                if (owner.NWNJ(segment) && node == edge.Source)
                {
                    if (!owner.portHelper.IsOnExitBorder(edge, line, true) && owner.portHelper.HasFreePort(edge, true))
                    {
                        return true;
                    }
                    return false;
                }
                if (owner.cWNw(segment) && node == edge.Target)
                {
                    if (!owner.portHelper.IsOnExitBorder(edge, line, false) && owner.portHelper.HasFreePort(edge, false))
                    {
                        return true;
                    }
                    return false;
                }
                if (line.Intersects(nodeObstacle.GetNodeBounds()))
                {
                    return true;
                }
                if (includeDistance && line.Intersects(nodeObstacle.Bounds))
                {
                    if (owner.SWyJ(edge) == RoutingStyle.Curved && (node == edge.Source || node == edge.Target))
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }

            private bool CrossesNodeLabel(EdgeSegmentItem segment, NodeLabelObstacle label)
            {
                return RectangleOps.IntersectsSegment(label.GetLayout(), segment.k58W(), owner.TWNB);
            }

            public IntersectionHandler(UWyj owner)
            {
                this.owner = owner;
                labels = new List<EdgeLabelObstacle>();
            }
        }

        /// <summary>
        /// Backs the mapper installed by CheckBuses: excluded edges get no bus descriptor, all
        /// others their original one.
        /// </summary>
        private sealed class BusDescriptorFilter
        {
            public HashSet<Edge> ExcludedEdges;

            public UWyj Owner;

            internal BusDescriptor GetBusDescriptor(Edge edge)
            {
                if (!ExcludedEdges.Contains(edge))
                {
                    return Owner.originalBusDescriptors[edge];
                }
                return null;
            }
        }

        /// <summary>
        /// Get returns the primary value unless it is null, then the fallback value; both mappers
        /// must be set, which Combine ensures before it uses Get.
        /// </summary>
        private sealed class FallbackMapper<K, V>
            where K : class
        {
            public IMapper<K, V> Primary;

            public IMapper<K, V> Fallback;

            internal V Get(K dataHolder)
            {
                V value = Primary[dataHolder];
                if (value == null)
                {
                    return Fallback[dataHolder];
                }
                return value;
            }
        }
    }
}
