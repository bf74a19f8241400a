/*
 * Finds edge labels that overlap nodes, node labels, other labels or edge segments after routing,
 * and routes some of the affected edges again. Apply first places edge labels. When the stop
 * duration is positive, it then sweeps PlaneItem wrappers with ConflictVisitor and turns label
 * conflicts between different edges into a conflict graph. The edges in a greedy independent set
 * of that graph keep their paths. The remaining edges are routed again by a copied router and
 * compared by a bend, self-crossing and length cost; edges that got worse are routed a further
 * time and their labels placed again. Throughout, membership in edgesWithInvalidLabels means the
 * rerouting runs leave that edge alone.
 */
namespace W3
{
    using System;
    using System.Collections.Generic;
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Labeling;
    using zaldaNia.Layout.Router;
    using zaldaNia.Utils;

    /// <summary>
    /// Static helpers only; the private constructor prevents instances.
    /// </summary>
    internal sealed class EdgeLabelConflictRerouting
    {
        private EdgeLabelConflictRerouting()
        {
        }

        /// <summary>
        /// Changes edge paths and label layouts in place and temporarily overrides the
        /// RouteEdgesDataKey and PlaceEdgeLabelsDataKey context data, restoring both. From
        /// edgeRouter it reads its settings, StopDuration and GetBus; edge costs come from the
        /// rerouter's descriptors.
        /// </summary>
        internal static void Apply(LayoutGraph graph, zaldaNia.Layout.Router.EdgeRouter edgeRouter)
        {
            // Keep set: edges here get RouteEdgesDataKey mapped to false at 116, and
            // IsLabelToPlace skips their labels unless they are also in edgesToRoute. The set only
            // grows, except at 109.
            HashSet<Edge> edgesWithInvalidLabels = new HashSet<Edge>();
            // Built first so its IsNodeLabelConsidered and edge descriptors drive the checks
            // below.
            zaldaNia.Layout.Router.EdgeRouter rerouter = CreateRerouter(edgeRouter);
            // Holds the edges that the context's RouteEdgesDataKey map marks false, or nothing
            // when no map is registered. These edges start in the keep set, so they are never
            // rerouted here.
            HashSet<Edge> edgesToRoute = GetUnroutedEdges(graph);
            edgesWithInvalidLabels.UnionWith(edgesToRoute);
            GenericLabeling labelerOrNull = CreateLabeling(edgeRouter);
            // Labels are placed before the sweep, so conflicts are measured against these fresh
            // label layouts.
            PlaceEdgeLabels(graph, edgeRouter, labelerOrNull, edgesToRoute, edgesWithInvalidLabels);
            // With a zero or negative stop duration, the method ends after this first label pass.
            if (edgeRouter.StopDuration > TimeSpan.Zero)
            {
                YList<IPlaneObject> list = new YList<IPlaneObject>();
                // Used by GetExcludedEdges for group content edges and by ConflictVisitor for
                // node-in-group tests.
                LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
                foreach (Node node in graph.Nodes)
                {
                    // Node items are never static, so a label overlapping a node always triggers a
                    // reroute unless its edge leads into that group.
                    list.Add(new PlaneItem(node.Layout.Bounds, node, null));
                    // Node labels join the sweep only when the rerouter considers them; otherwise
                    // no label-to-node-label overlap can be found.
                    if (rerouter.IsNodeLabelConsidered())
                    {
                        foreach (NodeLabel nodeLabel in node.Labels)
                        {
                            IOrientedRectangle modelRectangle = nodeLabel.Layout;
                            list.Add(new PlaneItem(OrientedRectangleExtensions.GetBounds(modelRectangle), node, modelRectangle));
                        }
                    }
                }
                // Edges with a bus descriptor, direct group content edges, and edges whose label
                // crossing cost is at most the bend cost join the keep set before items are built.
                // All their segments and labels therefore enter the sweep as static.
                edgesWithInvalidLabels.UnionWith(GetExcludedEdges(graph, grouping, rerouter));
                foreach (Edge edge in graph.Edges)
                {
                    // True means the edge is in the keep set, which makes every item of the edge
                    // static.
                    bool alreadyRouted = edgesWithInvalidLabels.Contains(edge);
                    IncrementalEdgeInfo edgeInfo = edgeRouter.GetBus(edge);
                    List<int> preferredCrossings = edgeInfo != null ? edgeInfo.LWyd() : null;
                    PointD[] path = GraphPathHelpers.GetPathPoints(edge);
                    for (int i = 0; i < GraphPathHelpers.GetCount(path); i++)
                    {
                        LineSegment lineSegment = GraphPathHelpers.GetSegmentAt(path, i);
                        // A segment of a non-kept edge is static only when a descriptor and its
                        // LWyd list exist and the list lacks index i. For example, a list {0, 2}
                        // on a four-segment edge leaves segments 0 and 2 non-static and makes 1
                        // and 3 static.
                        bool bDynamic = (!alreadyRouted) && (edgeInfo != null) && (preferredCrossings != null) && (!preferredCrossings.Contains(i));
                        list.Add(new PlaneItem(lineSegment, edge, alreadyRouted || bDynamic, null));
                    }
                    // The array order gives the index i passed to YW5I, the same order
                    // GetLabelIndex uses for bW5p.
                    EdgeLabel[] edgeLabels = edge.Labels.ToArray();
                    for (int i = 0; i < edgeLabels.Length; i++)
                    {
                        IOrientedRectangle modelRectangle = edgeLabels[i].Layout;
                        // Without a descriptor, every label of a non-kept edge is non-static.
                        bool bStatic = (edgeInfo != null) && (!edgeInfo.YW5I(i));
                        list.Add(new PlaneItem(OrientedRectangleExtensions.GetBounds(modelRectangle), edge, alreadyRouted || bStatic, modelRectangle));
                    }
                }
                ConflictVisitor visitor = new ConflictVisitor(graph, grouping);
                // The sweep hands pairs of items to visitor.OnOverlap. The visitor either queues
                // the label's edge for rerouting directly or records a pairwise Conflict between
                // two edges.
                OverlapSweep.ReportOverlaps<IPlaneObject>(list, visitor);
                // Holds edges whose label hits another label of the same edge, a node outside its
                // group, or a node label. An edge may appear once per such overlap.
                YList<Edge> finalEdgesToRoute = visitor.GetEdgesToReroute();
                foreach (Edge edge in graph.Edges)
                {
                    if (!edgesWithInvalidLabels.Contains(edge) && HasLabels(edge))
                    {
                        EdgeRouterCosts costs = rerouter.GetEdgeDescriptor(edge).EdgeRouterCosts;
                        // Expensive label crossings force a reroute. With BendCost 1, an
                        // EdgeLabelCrossingCost of 11 adds the edge, while 10 does not. Costs
                        // between 1 and 10 are left to the conflict graph, and costs of 1 or less
                        // were already kept by GetExcludedEdges.
                        if (costs.EdgeLabelCrossingCost > 10 * costs.BendCost)
                        {
                            finalEdgesToRoute.Add(edge);
                        }
                    }
                }
                IList<Conflict> conflictList = visitor.GetConflicts();
                // Maps conflict-graph nodes back to graph edges.
                IMapper<Node, Edge> edgeMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Edge>();
                // Holds the highest Conflict weight seen per conflict-graph node; it is filled by
                // CreateConflictGraph and added to the selection key in FindIndependentSet.
                IMapper<Node, int> cliqueMapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
                // Nodes for edges in finalEdgesToRoute are removed from this graph, so those edges
                // can never be selected and are always rerouted.
                LayoutGraph conflictGraph = CreateConflictGraph(conflictList, finalEdgesToRoute, edgeMap, graph, cliqueMapper);
                // Conflict-free edges are isolated nodes that no selection removes, so they are
                // always selected and kept. No two selected edges share a conflict, so keeping all
                // of them unchanged reintroduces none of those conflicts.
                ISet<Edge> invalidLabels = GetIndependentEdges(conflictGraph, edgeMap, cliqueMapper);
                edgesWithInvalidLabels.UnionWith(invalidLabels);
                // Rerouting runs only if some edge is outside the keep set. With 5 edges all kept,
                // 5 < 5 fails, so no rerouting happens and no resolved flags are written.
                if (edgesWithInvalidLabels.Count < graph.Edges.Count)
                {
                    IMapper<Edge, double> costBefore = zaldaNia.Utils.Mappers.CreateMapper<Edge, double>();
                    RectD bounds = LayoutGeometry.GetNodeBounds(graph.Nodes);
                    // Width plus height of the node bounds scales the length term in
                    // CalculateEdgeCost. For example, bounds of 600 by 400 give 1000.
                    double diameter = bounds.Width + bounds.Height;
                    YList<Edge> edgesToRerouteOrigLabeling = new YList<Edge>();
                    HashSet<Node> sourcesAndTargetsOfLabelEdges = new HashSet<Node>();
                    foreach (Edge edge in graph.Edges)
                    {
                        if (!edgesWithInvalidLabels.Contains(edge))
                        {
                            edgesToRerouteOrigLabeling.Add(edge);
                            // Each cost is recorded before any path changes so that it can be
                            // compared after rerouting at 133.
                            costBefore[edge] = CalculateEdgeCost(edge, rerouter, diameter);
                            sourcesAndTargetsOfLabelEdges.Add(edge.Source);
                            sourcesAndTargetsOfLabelEdges.Add(edge.Target);
                        }
                    }
                    foreach (Node node in graph.Nodes)
                    {
                        if (sourcesAndTargetsOfLabelEdges.Contains(node))
                        {
                            foreach (Edge edge in node.Edges)
                            {
                                // Unlabeled kept edges at an endpoint of a rerouted edge are
                                // released to move with it, unless the context marked them false
                                // at 23. Removing each edge from the keep set at 109 prevents
                                // adding it twice when both of its endpoints are visited.
                                if (!HasLabels(edge) && edgesWithInvalidLabels.Contains(edge) && (!edgesToRoute.Contains(edge)))
                                {
                                    edgesWithInvalidLabels.Remove(edge);
                                    edgesToRerouteOrigLabeling.Add(edge);
                                    costBefore[edge] = CalculateEdgeCost(edge, rerouter, diameter);
                                }
                            }
                        }
                    }
                    // The lambda captures the set itself rather than a snapshot, so edges added at
                    // 140 and 145 also stay fixed in the second run at 153. The Restore call at
                    // 160 undoes this mapping.
                    CompositeMapper<Edge, bool> routeEdgesRestorer = graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, edge => !edgesWithInvalidLabels.Contains(edge));
                    rerouter.pipelineMode = true;
                    // Before the first run, each edge to reroute whose descriptor qualifies gets
                    // the path from VWyg back, keeping its saved label layouts.
                    RestorePreviousPaths(edgeRouter, edgesToRerouteOrigLabeling, edgesWithInvalidLabels);
                    rerouter.ApplyLayout(graph);
                    // Read from the original router after the run; this value both gates the cost
                    // comparison and sets the second run's duration.
                    TimeSpan rerouteDuration = edgeRouter.StopDuration;
                    // A positive duration needs a copy, because the loop below adds different
                    // edges to each set. Otherwise the loop is skipped, so sharing the set changes
                    // nothing.
                    ISet<Edge> edgesProcessedByReroutingOrLabeling = rerouteDuration > TimeSpan.Zero
                        ? new HashSet<Edge>(edgesWithInvalidLabels)
                        : edgesWithInvalidLabels;
                    if (rerouteDuration > TimeSpan.Zero)
                    {
                        bool costLargerThanBefore = false;
                        foreach (Edge edge in edgesToRerouteOrigLabeling)
                        {
                            if (edge.Labels.Count > 0)
                            {
                                EdgeRouterCosts costs = rerouter.GetEdgeDescriptor(edge).EdgeRouterCosts;
                                double costAfter = CalculateEdgeCost(edge, rerouter, diameter);
                                // The test asks whether the cost grew by more than one label
                                // crossing. For example, a cost that goes from 3.4 to 6.0 with
                                // EdgeLabelCrossingCost 2 grows by 2.6 > 2, so the edge is marked.
                                // With EdgeLabelCrossingCost 3, it joins the keep set and keeps
                                // its new path.
                                if (costAfter - costBefore[edge] > costs.EdgeLabelCrossingCost)
                                {
                                    costLargerThanBefore = true;
                                    edgesProcessedByReroutingOrLabeling.Add(edge);
                                }
                                else
                                {
                                    edgesWithInvalidLabels.Add(edge);
                                }
                            }
                            else
                            {
                                // Unlabeled edges always keep the result of the first reroute.
                                edgesWithInvalidLabels.Add(edge);
                            }
                        }
                        if (costLargerThanBefore)
                        {
                            rerouter.EdgeLabelPlacement = EdgeRouterEdgeLabelPlacement.ConsiderUnaffectedEdgeLabels;
                            rerouter.StopDuration = rerouteDuration;
                            RestorePreviousPaths(edgeRouter, edgesToRerouteOrigLabeling, edgesWithInvalidLabels);
                            rerouter.ApplyLayout(graph);
                            labelerOrNull.DefaultEdgeLabelingCosts = new LabelingCosts(LabelingOptimizationStrategy.Balanced);
                            TimeSpan labelerDuration = edgeRouter.StopDuration;
                            // A negative duration is clamped, for example -1s becomes 0.
                            labelerOrNull.StopDuration = labelerDuration < TimeSpan.Zero ? TimeSpan.Zero : labelerDuration;
                            PlaceEdgeLabels(graph, edgeRouter, labelerOrNull, edgesToRoute, edgesWithInvalidLabels);
                        }
                    }
                    routeEdgesRestorer.Restore();
                    // Edges outside the given set are flagged as resolved. With a positive
                    // duration, these are the rerouted edges whose cost did not grow too much;
                    // otherwise they are all edges rerouted in the first run.
                    MarkResolvedEdges(graph, edgesProcessedByReroutingOrLabeling);
                }
            }
        }

        /// <summary>
        /// The context key under which MarkResolvedEdges looks for a bool map; when no map is
        /// registered there, nothing is written.
        /// </summary>
        internal static readonly EdgeDataKey<bool> ResolvedEdgesDataKey = bXdP.sX7H;
        /// <summary>
        /// Applies the given labeler, or a new one from CreateLabeling when it is null.
        /// PlaceEdgeLabelsDataKey is mapped to IsLabelToPlace only inside the using block, which
        /// restores the previous data even if labeling throws.
        /// </summary>
        internal static void PlaceEdgeLabels(LayoutGraph graph, zaldaNia.Layout.Router.EdgeRouter router, GenericLabeling preconfiguredLabelerOrNull, HashSet<Edge> edgesToRoute, HashSet<Edge> edgesWithInvalidLabels)
        {
             using (graph.Context.MapItemData<bool>(LayoutKeys.PlaceEdgeLabelsDataKey, IsLabelToPlace))
             {
                 (preconfiguredLabelerOrNull ?? CreateLabeling(router)).ApplyLayout(graph);
             }
            // Rules are checked in order. A label of a kept edge not in edgesToRoute is skipped.
            // Otherwise a label selected by bW5p is placed. Otherwise a label of a non-kept edge
            // without a descriptor or LWyd list is placed. With a null keep set, only the bW5p
            // rule can select a label.
            bool IsLabelToPlace(EdgeLabel edgeLabel)
            {
                Edge edge = edgeLabel.Owner;
                if (edgesWithInvalidLabels != null && edgesWithInvalidLabels.Contains(edge) && !edgesToRoute.Contains(edge))
                {
                    return false;
                }
                IncrementalEdgeInfo edgeDescriptor = router.GetBus(edge);
                if (IsLabelSelected(edgeDescriptor, edgeLabel))
                {
                    return true;
                }
                if (edgesWithInvalidLabels != null && !edgesWithInvalidLabels.Contains(edge) && (edgeDescriptor == null || edgeDescriptor.LWyd() == null))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Creates a deterministic labeler for edge labels only, using PreferredPlacementViolations
        /// costs without overlap reduction. Its stop duration is the router's, clamped at zero.
        /// </summary>
        private static GenericLabeling CreateLabeling(zaldaNia.Layout.Router.EdgeRouter edgeRouter)
        {
            GenericLabeling labeler = new GenericLabeling()
            {
                DefaultEdgeLabelingCosts = new LabelingCosts(LabelingOptimizationStrategy.PreferredPlacementViolations),
                ReduceLabelOverlaps = false,
                Scope = LabelingScope.EdgeLabels
            };
            TimeSpan labelLayouttime = edgeRouter.StopDuration;
            labeler.StopDuration = labelLayouttime < TimeSpan.Zero ? TimeSpan.Zero : labelLayouttime;
            labeler.Deterministic = true;
            return labeler;
        }

        /// <summary>
        /// For each listed edge outside the keep set whose descriptor exists, whose sW5C() is false
        /// and whose LWyd() is non-null, the path is replaced with VWyg(). Label layouts saved
        /// beforehand are then written back, so those labels end with the layout they had before
        /// the path changed.
        /// </summary>
        private static void RestorePreviousPaths(zaldaNia.Layout.Router.EdgeRouter edgeRouter, YList<Edge> edgesToRerouteOrigLabeling, HashSet<Edge> edgesWithInvalidLabels)
        {
            foreach (Edge edge in edgesToRerouteOrigLabeling)
            {
                if (edgesWithInvalidLabels.Contains(edge))
                {
                    continue;
                }
                IncrementalEdgeInfo edgeDescriptor = edgeRouter.GetBus(edge);
                if (edgeDescriptor == null || edgeDescriptor.sW5C() || edgeDescriptor.LWyd() == null)
                {
                    continue;
                }
                EdgeLabel[] labels = edge.Labels.ToArray();
                IOrientedRectangle[] layouts = new IOrientedRectangle[labels.Length];
                for (int i = 0; i < labels.Length; i++)
                {
                    EdgeLabel label = labels[i];
                    // Labels whose YW5I(i) is true get no saved layout and are not written back at
                    // 234.
                    if (edgeDescriptor.YW5I(i)) continue;
                    IOrientedRectangle layout = label.Layout;
                    layouts[i] = layout;
                }
                GraphPathHelpers.SetPathPoints(edge, edgeDescriptor.VWyg());
                for (int i = 0; i < labels.Length; i++)
                {
                    EdgeLabel label = labels[i];
                    IOrientedRectangle layout = layouts[i];
                    if (layout != null)
                    {
                        label.Layout = layout;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without a descriptor; otherwise it asks bW5p with the label's index.
        /// </summary>
        private static bool IsLabelSelected(IncrementalEdgeInfo edgeDescriptor, EdgeLabel label)
        {
            if (edgeDescriptor == null)
            {
                return false;
            }
            int labelIndex = GetLabelIndex(label);
            return edgeDescriptor.bW5p(labelIndex);
        }

        /// <summary>
        /// Compares by reference in the owner's label order, costing a linear scan per call. It
        /// throws if the owner's list does not contain the label.
        /// </summary>
        private static int GetLabelIndex(EdgeLabel label)
        {
            EdgeLabel[] labels = label.Owner.Labels.ToArray();
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] == label)
                {
                    return i;
                }
            }
            throw new InvalidOperationException("Label does not belong to edge");
        }

        private static bool HasLabels(Edge edge)
        {
            return edge.Labels.Count > 0;
        }

        /// <summary>
        /// The cost is BendCost times the bend count, plus SelfCrossingCost times the crossing
        /// count, plus EdgeLengthCost times length divided by diameter. For example, costs 1, 5 and
        /// 2 with 3 bends, 0 crossings, length 200 and diameter 1000 give 3 + 0 + 0.4 = 3.4.
        /// </summary>
        private static double CalculateEdgeCost(Edge edge, zaldaNia.Layout.Router.EdgeRouter router, double diameter)
        {
            EdgeRouterCosts costs = router.GetEdgeDescriptor(edge).EdgeRouterCosts;
            PointD[] path = GraphPathHelpers.GetPathPoints(edge);
            double length = GraphPathHelpers.GetPathLength(path);
            return (costs.BendCost * CountBends(path)) + (costs.SelfCrossingCost * CountSelfCrossings(path)) + (costs.EdgeLengthCost * length / diameter);
        }

        /// <summary>
        /// Counts segments that are vertical or horizontal within 1e-08 and subtracts one. An
        /// orthogonal path of 3 segments gives 2, diagonal segments add nothing, and a path without
        /// axis-parallel segments gives -1.
        /// </summary>
        private static int CountBends(PointD[] path)
        {
            int bendCount = 0;
            foreach (LineSegment segment in GraphPathHelpers.GetSegments(path))
            {
                if (segment.IsVertical(1e-08) || segment.IsHorizontal(1e-08))
                {
                    bendCount++;
                }
            }
            return bendCount - 1;
        }

        private static int CountSelfCrossings(PointD[] path)
        {
            // Below a count of 4, the method returns zero without any sweep.
            if (GraphPathHelpers.GetCount(path) < 4)
            {
                return 0;
            }
            YList<IPlaneObject> wrappers = new YList<IPlaneObject>();
            for (int i = 0; i < (path.Length - 1); i++)
            {
                PointD start = path[i];
                PointD end = path[i + 1];
                bool vertical = LineSegment.IsVerticalSegment(start, end, 1e-08);
                // Vertical uses a 1e-08 tolerance and horizontal uses none; any other segment is
                // left out of the crossing test.
                if (vertical || LineSegment.IsHorizontalSegment(start, end, 0))
                {
                    // The index i is kept so the visitor can skip consecutive segments.
                    wrappers.Add(new ThickSegment(i, start, end, vertical));
                }
            }
            SelfCrossingVisitor visitor = new SelfCrossingVisitor();
            OverlapSweep.ReportOverlaps<IPlaneObject>(wrappers, visitor);
            return visitor.CrossingCount;
        }

        /// <summary>
        /// Collects edges mapped to false, not true, in the context map; a missing map yields an
        /// empty set.
        /// </summary>
        private static HashSet<Edge> GetUnroutedEdges(LayoutGraph graph)
        {
            HashSet<Edge> edgesToRoute = new HashSet<Edge>();
            IMapper<Edge, bool> contextEdgesToBeRoutedDataMap = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
            if (contextEdgesToBeRoutedDataMap != null)
            {
                foreach (Edge edge in graph.Edges)
                {
                    if (!contextEdgesToBeRoutedDataMap[edge])
                    {
                        edgesToRoute.Add(edge);
                    }
                }
            }
            return edgesToRoute;
        }

        private static bool HasBusDescriptor(Edge edge, IMapper<Edge, BusDescriptor> busDescriptors)
        {
            return busDescriptors != null && busDescriptors[edge] != null;
        }

        /// <summary>
        /// The &amp;&amp; binds tighter than ||, so the group-content test needs
        /// DirectGroupContentEdgeRouting. For example, BendCost 2 with EdgeLabelCrossingCost 2
        /// includes the edge, while 3 does not.
        /// </summary>
        private static ISet<Edge> GetExcludedEdges(LayoutGraph graph, LayoutGraphGrouping grouping, zaldaNia.Layout.Router.EdgeRouter router)
        {
            IMapper<Edge, BusDescriptor> busDescriptors = graph.Context.GetItemData<BusDescriptor>(zaldaNia.Layout.Router.EdgeRouter.BusDescriptorDataKey);
            ISet<Edge> edgesToBeRerouted = new HashSet<Edge>();
            foreach (Edge edge in graph.Edges)
            {
                EdgeRouterEdgeDescriptor descriptor = router.GetEdgeDescriptor(edge);
                if (HasBusDescriptor(edge, busDescriptors) || descriptor.DirectGroupContentEdgeRouting && IsGroupContentEdge(edge, grouping))
                {
                    edgesToBeRerouted.Add(edge);
                }
                else
                {
                    EdgeRouterCosts costs = descriptor.EdgeRouterCosts;
                    if (costs.EdgeLabelCrossingCost <= costs.BendCost)
                    {
                        // here we take edges with label costs smaller than bend costs out, because it would be cheaper to accept
                        // label crossings instead of providing another bend
                        edgesToBeRerouted.Add(edge);
                    }
                }
            }
            return edgesToBeRerouted;
        }

        /// <summary>
        /// Copies five settings and the default descriptor returned by CreateCopy into a
        /// DescriptorEdgeRouter, with the stop duration clamped at zero. Bus data is looked up
        /// through router.GetBus on each request, so both routers see the same IncrementalEdgeInfo.
        /// </summary>
        private static zaldaNia.Layout.Router.EdgeRouter CreateRerouter(zaldaNia.Layout.Router.EdgeRouter router)
        {
            zaldaNia.Layout.Router.EdgeRouter rerouter = new DescriptorEdgeRouter(router.DefaultEdgeDescriptor.CreateCopy())
            {
                EdgeLabelPlacement = router.EdgeLabelPlacement,
                NodeLabelPlacement = router.NodeLabelPlacement,
                GridSpacing = router.GridSpacing,
                Rerouting = router.Rerouting,
                MinimumNodeToEdgeDistance = router.MinimumNodeToEdgeDistance
            };
            TimeSpan rerouterTimeFactor = router.StopDuration;
            rerouter.StopDuration = rerouterTimeFactor < TimeSpan.Zero ? TimeSpan.Zero : rerouterTimeFactor;
            rerouter.SetComputedBuses(Mappers.FromDelegate<Edge, IncrementalEdgeInfo>(router.GetBus));
            return rerouter;
        }

        /// <summary>
        /// Translates the selected conflict-graph nodes back into graph edges through edgeMap.
        /// </summary>
        private static ISet<Edge> GetIndependentEdges(LayoutGraph conflictGraph, IMapper<Node, Edge> edgeMap, IMapper<Node, int> cliqueMapper)
        {
            ISet<Edge> result = new HashSet<Edge>();
            foreach (Node node in FindIndependentSet(conflictGraph, cliqueMapper))
            {
                result.Add(edgeMap[node]);
            }
            return result;
        }

        /// <summary>
        /// Greedy selection keyed by degree plus clique weight. Each node taken by yNre enters the
        /// result, and its unvisited neighbors are dropped via sAD. Before the drop, every
        /// unvisited node next to such a neighbor has its key lowered by one for the lost
        /// adjacency. For example, on a path a-b-c with zero weights, taking a lowers c from 1 to 0
        /// and drops b, so c is taken next, giving {a, c}. No two result nodes are adjacent.
        /// </summary>
        private static YList<Node> FindIndependentSet(LayoutGraph graph, IMapper<Node, int> cliqueMapper)
        {
            YList<Node> list = new YList<Node>();
            NodeBucketQueue selectionHeap = new NodeBucketQueue(graph);
            foreach (Node node in graph.Nodes)
            {
                selectionHeap.Add(node, node.Degree + cliqueMapper[node]);
            }
            IMapper<Node, bool> visited = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[graph.Nodes.Count]);
            while (!selectionHeap.Empty)
            {
                Node node = selectionHeap.yNre();
                list.Add(node);
                visited[node] = true;
                foreach (Node neighbor in node.Neighbors)
                {
                    if (!visited[neighbor])
                    {
                        foreach (Node secondNeighbor in neighbor.Neighbors)
                        {
                            if (!visited[secondNeighbor])
                            {
                                int count = selectionHeap.ANrM(secondNeighbor);
                                selectionHeap.gNrR(secondNeighbor, count - 1);
                            }
                        }
                    }
                }
                foreach (Node neighbor in node.Neighbors)
                {
                    if (!visited[neighbor])
                    {
                        selectionHeap.sAD(neighbor);
                        visited[neighbor] = true;
                    }
                }
            }
            return list;
        }

        private static LayoutGraph CreateConflictGraph(IList<Conflict> conflictList, YList<Edge> edgesToRelax, IMapper<Node, Edge> edgeMap, LayoutGraph graph, IMapper<Node, int> cliqueMap)
        {
            // Maps each edge to its conflict-graph node; removed nodes are set to null at 460.
            IMapper<Edge, Node> inverseMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, Node>();
            LayoutGraph cliqueGraph = LayoutGraph.CreateStructureGraph();
            // create nodes and maps for each edge
            foreach (Edge edge in graph.Edges)
            {
                Node node = cliqueGraph.CreateNode();
                inverseMap[edge] = node;
                edgeMap[node] = edge;
            }
            foreach (Conflict wrapper in conflictList)
            {
                // Each conflict raises a node's weight to the maximum seen. For example, a
                // label-versus-segment conflict between non-static items gives the label's edge
                // 100 and the segment's edge 10000.
                Node sourceNode = inverseMap[(Edge) wrapper.GetFirstOwner()];
                int sourceTimes = wrapper.GetFirstWeight();
                if (sourceTimes > cliqueMap[sourceNode])
                {
                    cliqueMap[sourceNode] = sourceTimes;
                }
                Node targetNode = inverseMap[(Edge) wrapper.GetSecondOwner()];
                int targetTimes = wrapper.GetSecondWeight();
                if (targetTimes > cliqueMap[targetNode])
                {
                    cliqueMap[targetNode] = targetTimes;
                }
                // Repeated conflicts between the same two edges produce a single graph edge, so
                // degree counts distinct conflicting edges.
                if (sourceNode.GetConnectingEdge(targetNode) == null)
                {
                    cliqueGraph.CreateEdge(sourceNode, targetNode);
                }
            }
            foreach (Edge edge in edgesToRelax)
            {
                Node node = inverseMap[edge];
                // edgesToRelax may list an edge several times; the null check at this line skips
                // removing a node that is already gone.
                if (node != null)
                {
                    cliqueGraph.Remove(node);
                    inverseMap[edge] = null;
                }
            }
            return cliqueGraph;
        }

        /// <summary>
        /// True when one endpoint is a group node and the other is that node or lies inside it, so
        /// a self-loop at a group node also counts.
        /// </summary>
        private static bool IsGroupContentEdge(Edge edge, LayoutGraphGrouping grouping)
        {
            Node source = edge.Source;
            Node target = edge.Target;
            return (grouping.IsGroupNode(source) && IsDescendantOrSelf(target, source, grouping)) || (grouping.IsGroupNode(target) && IsDescendantOrSelf(source, target, grouping));
        }

        /// <summary>
        /// Walks GetParent from child up to the root, including child itself.
        /// </summary>
        private static bool IsDescendantOrSelf(Node child, Node parent, LayoutGraphGrouping grouping)
        {
            for (Node node = child; node != null; node = grouping.GetParent(node))
            {
                if (node == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only writes true, for edges outside the given set; other entries and a missing map are
        /// left untouched.
        /// </summary>
        private static void MarkResolvedEdges(LayoutGraph graph, ISet<Edge> edgesWithInvalidLabels)
        {
            IMapper<Edge, bool> contextDataMap = graph.Context.GetItemData<bool>(ResolvedEdgesDataKey);
            if (contextDataMap != null)
            {
                foreach (Edge edge in graph.Edges)
                {
                    if (!edgesWithInvalidLabels.Contains(edge))
                    {
                        contextDataMap[edge] = true;
                    }
                }
            }
        }

        internal static bool Intersects(IOrientedRectangle layout, RectD bounds)
        {
            return bounds.Intersects(layout, 0);
        }

        /// <summary>
        /// Identical rectangles overlap. Otherwise first is shrunk by 0.000002 in each dimension
        /// about its center, and the pair overlaps if one contains all the other's corners or any
        /// side of second intersects the shrunk copy.
        /// </summary>
        internal static bool Overlaps(IOrientedRectangle first, IOrientedRectangle second)
        {
            if (first.Equals(second))
            {
                return true;
            }
            OrientedRectangle shrunk = RectangleOps.Create(0, 0, (first.Width - 0.000002), (first.Height - 0.000002), first.UpX, first.UpY);
            shrunk.Center = first.GetCenter();
            PointD[] fCorners = RectangleOps.GetCorners(shrunk);
            PointD[] sCorners = RectangleOps.GetCorners(second);
            if (ContainsAllCorners(shrunk, sCorners) || ContainsAllCorners(second, fCorners))
            {
                return true;
            }
            PointD corner1 = sCorners[1];
            PointD corner2 = sCorners[2];
            PointD corner3 = sCorners[3];
            PointD corner0 = sCorners[0];
            if (shrunk.Intersects(sCorners[0], corner1, 0) || shrunk.Intersects(sCorners[1], corner2, 0) || shrunk.Intersects(sCorners[2], corner3, 0) || shrunk.Intersects(sCorners[3], corner0, 0)) return true;
            return false;
        }

        /// <summary>
        /// Every corner must pass ContainsGrown with zero growth.
        /// </summary>
        private static bool ContainsAllCorners(IOrientedRectangle r1, PointD[] corners)
        {
            return RectangleOps.ContainsGrown(r1, corners[0], 0) && RectangleOps.ContainsGrown(r1, corners[1], 0) && RectangleOps.ContainsGrown(r1, corners[2], 0) && RectangleOps.ContainsGrown(r1, corners[3], 0);
        }

        private sealed class SelfCrossingVisitor : OverlapSweep.IOverlapHandler
        {
            internal int CrossingCount;
            public void OnOverlap(object x, object y)
            {
                ThickSegment first = (ThickSegment) x;
                ThickSegment second = (ThickSegment) y;
                // An index difference above 1 skips consecutive segments, which always share an
                // endpoint.
                if (Math.Abs(first.Index - second.Index) > 1 && first.Crosses(second))
                {
                    CrossingCount++;
                }
            }
        }

        /// <summary>
        /// An axis-parallel segment stretched by one unit along its own direction, so end-to-side
        /// touches count as crossings. For example, a vertical segment from (0,0) to (0,10) tests x
        /// in 0..0 and y in -1..11.
        /// </summary>
        private sealed class ThickSegment : IPlaneObject
        {
            private readonly double minX;
            private readonly double maxX;
            private readonly double maxY;
            private readonly double minY;
            private readonly RectD bounds;
            internal readonly int Index;

            internal ThickSegment(int index, PointD start, PointD end, bool vertical)
            {
                this.Index = index;
                double left = Math.Min(start.X, end.X);
                double right = Math.Max(start.X, end.X);
                double top = Math.Min(start.Y, end.Y);
                double bottom = Math.Max(start.Y, end.Y);
                if (vertical)
                {
                    this.minX = left;
                    this.maxX = right;
                    this.minY = top - 1;
                    this.maxY = bottom + 1;
                }
                else
                {
                    this.minX = left - 1;
                    this.maxX = right + 1;
                    this.minY = top;
                    this.maxY = bottom;
                }
                // The sweep uses these unstretched bounds; only Crosses uses the stretched extent.
                this.bounds = new RectD(left, top, right - left, bottom - top);
            }

            public RectD Bounds => this.bounds;

            public bool Crosses(ThickSegment lineSegmentWThicknessWrapper)
            {
                var other = lineSegmentWThicknessWrapper;
                return RectangleGeometry.RectanglesIntersect(this.minX, this.minY, this.maxX - this.minX, this.maxY - this.minY, other.minX, other.minY, other.maxX - other.minX, other.maxY - other.minY);
            }
        }

        /// <summary>
        /// One overlap between items of two different edges, keeping the sweep's item order rather
        /// than a label-first order.
        /// </summary>
        private sealed class Conflict
        {
            private readonly PlaneItem first;
            private readonly PlaneItem second;

            internal Conflict(PlaneItem source, PlaneItem target)
            {
                this.first = source;
                this.second = target;
            }

            internal int GetFirstWeight()
            {
                return this.GetWeight(this.first);
            }

            internal int GetSecondWeight()
            {
                return this.GetWeight(this.second);
            }

            /// <summary>
            /// A static item weighs 0, a non-static edge label 100, and any other non-static item
            /// 10000.
            /// </summary>
            private int GetWeight(PlaneItem item)
            {
                if (item.IsStatic())
                {
                    return 0;
                }
                if (!item.IsEdgeLabel())
                {
                    return 10000;
                }
                return 100;
            }

            internal object GetFirstOwner()
            {
                return this.first.GetOwner();
            }

            internal object GetSecondOwner()
            {
                return this.second.GetOwner();
            }
        }

        /// <summary>
        /// Classifies sweep overlaps that involve at least one edge label; pairs without a label
        /// are ignored.
        /// </summary>
        private sealed class ConflictVisitor : OverlapSweep.IOverlapHandler
        {
            private readonly IMapper<Edge, object> sourceGroupIds;
            private readonly IMapper<Edge, object> targetGroupIds;
            private readonly LayoutGraphGrouping grouping;
            private readonly Myk<Node, HashSet<Node>> descendantsCache;
            private readonly IList<Conflict> conflicts;
            private readonly YList<Edge> edgesToReroute;
            internal ConflictVisitor(LayoutGraph graph, LayoutGraphGrouping grouping)
            {
                this.sourceGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
                this.targetGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
                this.grouping = grouping;
                this.descendantsCache = new Myk<Node, HashSet<Node>>();
                this.conflicts = new List<Conflict>();
                this.edgesToReroute = new YList<Edge>();
            }

            internal YList<Edge> GetEdgesToReroute()
            {
                return this.edgesToReroute;
            }

            internal IList<Conflict> GetConflicts()
            {
                return this.conflicts;
            }

            public void OnOverlap(object l, object m)
            {
                PlaneItem item1 = (PlaneItem) l;
                PlaneItem item2 = (PlaneItem) m;
                if (item1.IsEdgeLabel() || item2.IsEdgeLabel())
                {
                    PlaneItem labelItem = item1.IsEdgeLabel() ? item1 : item2;
                    PlaneItem otherItem = item1.IsEdgeLabel() ? item2 : item1;
                    // Two labels of the same edge trigger a reroute only when the first label is
                    // non-static and the two really overlap.
                    if (otherItem.IsEdgeLabel() && labelItem.GetOwner() == otherItem.GetOwner())
                    {
                        if (!labelItem.IsStatic() && Overlaps(labelItem.GetLabelLayout(), otherItem.GetLabelLayout()))
                        {
                            this.edgesToReroute.Add((Edge)labelItem.GetOwner());
                            return;
                        }
                    }
                    else if (otherItem.IsNode())
                    {
                        // A label overlapping a node is ignored when its edge ends at that group
                        // node or inside its descendants.
                        if (!labelItem.IsStatic() && !this.IsInGroup((Node)otherItem.GetOwner(), (Edge)labelItem.GetOwner()) && Intersects(labelItem.GetLabelLayout(), otherItem.Bounds))
                        {
                            this.edgesToReroute.Add((Edge)labelItem.GetOwner());
                            return;
                        }
                    }
                    else if (otherItem.IsNodeLabel())
                    {
                        if (!labelItem.IsStatic() && Overlaps(labelItem.GetLabelLayout(), otherItem.GetLabelLayout()))
                        {
                            this.edgesToReroute.Add((Edge)labelItem.GetOwner());
                            return;
                        }
                    }
                    else if (labelItem.GetOwner() != otherItem.GetOwner())
                    {
                        // Between different edges, at least one item must be non-static.
                        // Label-on-label overlaps use Overlaps, while label-on-segment overlaps
                        // also need MayConflict.
                        if (!otherItem.IsStatic() || !labelItem.IsStatic())
                        {
                            if (!otherItem.IsEdgeSegment())
                            {
                                if (Overlaps(labelItem.GetLabelLayout(), otherItem.GetLabelLayout()))
                                {
                                    this.conflicts.Add(new Conflict(item1, item2));
                                    return;
                                }
                            }
                            else if (MayConflict((Edge)labelItem.GetOwner(), (Edge)otherItem.GetOwner()) && Intersects(labelItem.GetLabelLayout(), otherItem.Bounds))
                            {
                                this.conflicts.Add(new Conflict(item1, item2));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// A node without children never counts as containing the edge.
            /// </summary>
            private bool IsInGroup(Node sourceNode, Edge edge)
            {
                if (!this.grouping.HasChildren(sourceNode))
                {
                    return false;
                }
                if (edge.Source == sourceNode || edge.Target == sourceNode)
                {
                    return true;
                }
                HashSet<Node> descendants = this.GetDescendants(sourceNode);
                return descendants.Contains(edge.Source) || descendants.Contains(edge.Target);
            }

            /// <summary>
            /// Caches each group's descendant set, so repeated overlaps with the same group query
            /// the grouping once.
            /// </summary>
            private HashSet<Node> GetDescendants(Node groupNode)
            {
                if (!this.descendantsCache.ContainsKey(groupNode))
                {
                    this.descendantsCache[groupNode] = new HashSet<Node>(this.grouping.GetDescendants(groupNode));
                }
                return this.descendantsCache[groupNode];
            }

            /// <summary>
            /// Without group id maps, or without a shared endpoint, any two edges may conflict.
            /// Otherwise they conflict unless both carry the same non-null group id at the shared
            /// node.
            /// </summary>
            private bool MayConflict(Edge e0, Edge e1)
            {
                if (this.sourceGroupIds == null && this.targetGroupIds == null)
                {
                    return true;
                }
                Node node = GetSharedNode(e0, e1);
                if (node == null)
                {
                    return true;
                }
                object groupId0 = this.GetGroupId(e0, node);
                object groupId1 = this.GetGroupId(e1, node);
                return !IsSameGroup(groupId0, groupId1);
            }

            /// <summary>
            /// Uses the source map when node is e0's source and the target map when it is e0's
            /// target; a missing map gives null.
            /// </summary>
            private object GetGroupId(Edge e0, Node node)
            {
                if (e0.Source == node)
                {
                    if (this.sourceGroupIds != null)
                    {
                        return this.sourceGroupIds[e0];
                    }
                    return null;
                }
                else
                {
                    if (e0.Target == node)
                    {
                        if (this.targetGroupIds != null)
                        {
                            return this.targetGroupIds[e0];
                        }
                        return null;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Null never matches, so edges without ids always count as different groups.
            /// </summary>
            private static bool IsSameGroup(object data0, object data1)
            {
                return data0 != null && data0.Equals(data1);
            }

            /// <summary>
            /// Checks e0's source before its target, so parallel edges resolve to their common
            /// source.
            /// </summary>
            private static Node GetSharedNode(Edge e0, Edge e1)
            {
                if (e0.Source == e1.Source || e0.Source == e1.Target)
                {
                    return e0.Source;
                }
                else
                {
                    if (e0.Target == e1.Target || e0.Target == e1.Source)
                    {
                        return e0.Target;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Wraps a node, node label, edge segment or edge label for the sweep, along with its
        /// owner, a static flag and, for labels, the oriented layout.
        /// </summary>
        private sealed class PlaneItem : IPlaneObject
        {
            private readonly bool isStatic;
            private readonly IPlaneObject shape;
            private readonly object owner;
            private readonly PlacementItemKind kind;
            private readonly IOrientedRectangle labelLayout;
            /// <summary>
            /// A non-null label rectangle marks a node label; node items are never static.
            /// </summary>
            internal PlaneItem(RectD bounds, Node node, IOrientedRectangle nodeLabelRect)
            {
                this.shape = new BoundedPlaneItem<RectD>(bounds, bounds);
                this.owner = node;
                this.isStatic = false;
                this.kind = (nodeLabelRect != null) ? PlacementItemKind.kGt : PlacementItemKind.HG9;
                this.labelLayout = nodeLabelRect;
            }
            internal PlaneItem(RectD bounds, Edge edge, bool statik, IOrientedRectangle edgeLabelRect) : this(new BoundedPlaneItem<RectD>(bounds, bounds), edge, statik, edgeLabelRect)
            {
            }
            /// <summary>
            /// A non-null label rectangle marks an edge label, and its absence marks an edge
            /// segment.
            /// </summary>
            internal PlaneItem(IPlaneObject lineSegment, Edge edge, bool statik, IOrientedRectangle edgeLabelRect)
            {
                this.shape = lineSegment;
                this.owner = edge;
                this.isStatic = statik;
                if (edgeLabelRect != null)
                {
                    this.kind = PlacementItemKind.UGq;
                }
                else
                {
                    this.kind = PlacementItemKind.mGc;
                }
                this.labelLayout = edgeLabelRect;
            }

            public RectD Bounds => this.shape.Bounds;

            public IOrientedRectangle GetLabelLayout()
            {
                return this.labelLayout;
            }

            internal bool IsNode()
            {
                return this.kind == PlacementItemKind.HG9;
            }

            internal bool IsNodeLabel()
            {
                return this.kind == PlacementItemKind.kGt;
            }

            internal bool IsEdgeLabel()
            {
                return this.kind == PlacementItemKind.UGq;
            }

            internal bool IsEdgeSegment()
            {
                return this.kind == PlacementItemKind.mGc;
            }

            internal bool IsStatic()
            {
                return this.isStatic;
            }

            internal object GetOwner()
            {
                return this.owner;
            }
        }

        /// <summary>
        /// An EdgeRouter whose DefaultEdgeDescriptor is the descriptor passed in, not the one
        /// created by the base class.
        /// </summary>
        private class DescriptorEdgeRouter : zaldaNia.Layout.Router.EdgeRouter
        {
            private readonly EdgeRouterEdgeDescriptor defaultDescriptor;
            internal DescriptorEdgeRouter(EdgeRouterEdgeDescriptor descriptor) : base(null)
            {
                this.defaultDescriptor = descriptor;
            }

            public override EdgeRouterEdgeDescriptor DefaultEdgeDescriptor => this.defaultDescriptor;
        }
    }
}
