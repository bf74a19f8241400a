/*
 * Pushes the nodes of a LayoutGraph toward a layout area from one side at a time and keeps the
 * best of the tried placements. ApplyLayout first builds helper structures: components, group
 * infos, optional edge-label proxies, hidden or routed edges, split edges, grid nodes and
 * minimum-size dummy nodes. It then calls MoveNodes until no direction produces a move, and
 * afterwards takes each helper structure down again. MoveNodes tries every remaining direction
 * from the same stored start positions, grows a moved group with BorderLineUtil border lines and
 * closes the gaps. It scores each trial with ComputeScore unless HasNewIntersections finds
 * overlaps that StoreNodeInfos did not record on its first call.
 */
namespace W3
{
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Grid;
    using zaldaNia.Layout.Partial;
    using zaldaNia.Layout.Router;
    using zaldaNia.Utils;
    using System;
    using System.Collections.Generic;


    /// <summary>
    /// A delegate class that actually performs the Area-Fill Layout.
    /// </summary>
    internal sealed class FillAreaLayoutCore : ILayoutAlgorithm
    {
        /// <summary>
        /// Supplies every setting read here: area, spacing, grid, directions, orientation and the
        /// flag methods.
        /// </summary>
        private readonly FillAreaLayout layout;
        // per edge inset calculator for edge routing bounds
        private IMapper<Edge, InsetsD?> edgeInsets;
        /// <summary>
        /// Edges handed to the EdgeRouter in PrepareEdges. It stays null until the first such edge
        /// is found and is set back to null by RestoreEdges.
        /// </summary>
        private HashSet<Edge> routedEdges;
        /// <summary>
        /// Port offsets of the routed edges as they were before routing, written back by
        /// RestoreEdges.
        /// </summary>
        private IMapper<Edge, PointD> sourcePortOffsets;
        private IMapper<Edge, PointD> targetPortOffsets;
        /// <summary>
        /// Per-node snapshot of bounds and center, refreshed at the start of each MoveNodes call
        /// and used to reset nodes after every trial direction.
        /// </summary>
        private IMapper<Node, NodeInfo> nodeInfos;

        /// <summary>
        /// Holds the same NodeInfo objects as nodeInfos, in list form for OverlapSweep.
        /// </summary>
        private YList<IPlaneObject> planeObjects;
        internal FillAreaLayoutCore(FillAreaLayout layout)
        {
            this.layout = layout;
        }


        /// <summary>
        /// Executes the layout algorithm.
        /// </summary>
        ///
        public void ApplyLayout(LayoutGraph graph)
        {
            // Filled by CreateGroupInfos and read by GetInitialNodes to find each node's group
            // node.
            IMapper<Node, ClearAreaAlgorithm.GroupInfo> nodeData = zaldaNia.Utils.Mappers.CreateMapper<Node, ClearAreaAlgorithm.GroupInfo>();
            this.edgeInsets = zaldaNia.Utils.Mappers.CreateMapper<Edge, InsetsD?>();
            IMapper<Node, ClearAreaAlgorithm.Component> components = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, ClearAreaAlgorithm.Component>();

            // Components are read again by PrepareEdges, SplitEdges, the split-edge handling below
            // and CollectDependentNodes in MoveNodes.
            ClearAreaAlgorithm.AssignComponents(graph, layout.ComponentAssignmentStrategy, FillAreaLayout.ComponentIdDataKey, components);
            ClearAreaAlgorithm.GroupInfo[] nodeDataArray = ClearAreaAlgorithm.CreateGroupInfos(graph, nodeData, edgeInsets, this.layout.Spacing);
            bool specialHandling = this.layout.i2dq();
            // specialItems stays null when i2dq() is false. The loop that applies the proxies
            // checks specialHandling before touching the array.
            ClearAreaAlgorithm.EdgeLabelProxy[] specialItems = specialHandling ? ClearAreaAlgorithm.CreateEdgeLabelProxies(graph) : null;
            LayoutGraphHider hider = new LayoutGraphHider(graph);
            // Hides or routes straight, bend-free edges before SplitEdges runs on the graph.
            this.PrepareEdges(graph, hider, components);
            ClearAreaAlgorithm.SplitEdge[] componentItems = ClearAreaAlgorithm.SplitEdges(graph, specialItems, components);
            // Orthogonal split edges are left as they are. Octilinear ones merge their bend
            // components, and any other path hides its non-straight edges.
            for (int j = 0; j < componentItems.Length; j++)
            {
                if (!ClearAreaAlgorithm.IsOrthogonalPath(componentItems[j]))
                {
                    if (ClearAreaAlgorithm.IsOctilinearPath(componentItems[j]))
                    {
                        componentItems[j].MergeBendComponents(components);
                    }
                    else
                    {
                        componentItems[j].HideNonStraightEdges(graph, hider, components);
                    }
                }
            }
            LayoutGrid grid = this.layout.P2dZ;
            double spacing = this.layout.Spacing;
            Node[][] gridNodes = ClearAreaAlgorithm.CreateGridNodes(graph, grid, this.edgeInsets, spacing);
            // These dummy nodes only exist during the moving loop. They are removed again before
            // UpdateGrid reads the graph.
            YList<Node> dummyNodes = ClearAreaAlgorithm.CreateMinimumSizeNodes(graph, grid, this.edgeInsets, gridNodes, spacing);
            List<Direction> directions = this.layout.T2dH();
            // moved starts true so that MoveNodes runs at least once when directions is non-empty
            // and j2dv() holds. Each true result removes one direction, so there are at most
            // directions.Count calls.
            bool moved = true;
            while (moved && !CollectionOps.IsNullOrEmpty<Direction>(directions) && this.layout.j2dv())
            {
                moved = this.MoveNodes(graph, directions, nodeData, components);
            }
            foreach (Node dummy in dummyNodes)
            {
                graph.Remove(dummy);
            }
            // The take-down order: grid update, grid node removal, unhiding, split-edge restore,
            // routed-edge restore, label proxies, then group infos.
            ClearAreaAlgorithm.UpdateGrid(gridNodes, grid, graph);
            ClearAreaAlgorithm.RemoveGridNodes(gridNodes, graph);
            hider.UnhideAll();
            for (int i1 = 0; i1 < componentItems.Length; i1++)
            {
                componentItems[i1].Restore(null);
            }
            this.RestoreEdges(graph);
            for (int r1 = 0; specialHandling && r1 < specialItems.Length; r1++)
            {
                specialItems[r1].Apply(graph);
            }
            for (int r2 = 0; r2 < nodeDataArray.Length; r2++)
            {
                nodeDataArray[r2].Restore();
            }
            // nodeInfos is only created inside MoveNodes, so it is null when the loop never ran.
            if (this.nodeInfos != null)
            {
                graph.DisposeDataMap(this.nodeInfos);
            }
        }


        /// <summary>
        /// Moves nodes into the feasible area direction wise.
        /// </summary>
        private bool MoveNodes(LayoutGraph graph, List<Direction> directions, IMapper<Node, ClearAreaAlgorithm.GroupInfo> nodeData, IMapper<Node, ClearAreaAlgorithm.Component> components)
        {
            // Snapshots every node's current center. Each trial direction restores from it, so
            // every direction starts from the same layout.
            this.StoreNodeInfos(graph);
            IMapper<Node, PointD> bestCenters = null;
            // Any real score beats double.MinValue, so the first accepted trial always becomes the
            // best.
            double bestScore = double.MinValue;
            Direction? bestDirection = null;
            double gridSpacing = this.layout.GridSpacing;
            // Example: GridSpacing 10 and Spacing 20 give Max(5, 20) = 20. That times 2 is 40 when
            // j2dv() returns true, otherwise times 5 is 100.
            double tolerance = Math.Max(5, Math.Max(gridSpacing, this.layout.Spacing)) * (this.layout.j2dv() ? 2 : 5);
            IMapper<Node, bool> fixedNodes = graph.Context.GetItemData<bool>(FillAreaLayout.FixedNodeDataKey);
            for (int index = 0; index < directions.Count; index++)
            {
                Direction direction = directions[index];
                // Right and Down count as positive. This flips the order of the two borders in the
                // distance and the sign of the offset.
                bool positive = Direction.Right.Equals(direction) || Direction.Down.Equals(direction);
                // The start group is the fixed nodes plus the nodes lying entirely beyond the area
                // on the side the direction faces, expanded by CollectDependentNodes over components.
                YList<Node> movedNodes = ClearAreaAlgorithm.CollectDependentNodes(this.GetInitialNodes(graph, direction, fixedNodes, nodeData), graph, direction, null, components);
                ISet<Node> movedSet = new HashSet<Node>(movedNodes);
                double totalOffset = 0;
                // Each round measures the gap, shifts the moved group into it and adds the nodes
                // now touching its border. The loop ends when all nodes are in the group or
                // touched.tRP is zero.
                for (; movedNodes.Count < graph.Nodes.Count; )
                {
                    IList<BorderLineUtil.Blocker> obstacles = GetObstacles(graph, movedNodes, movedSet, direction);
                    BorderLine border = CreateBorderLine(obstacles, KPz.MO2(direction));
                    ISet<Node> restSet = new HashSet<Node>();
                    YList<Node> restNodes = GetRemainingNodes(graph, movedSet, restSet);
                    BorderLine restBorder = BorderLineUtil.CreateSteppedBorderLine(GetObstacles(graph, restNodes, restSet, direction), direction, true);
                    // Gap between the border of the moved group and the border of the rest, less
                    // Spacing, passed through SnapDown with the grid spacing. The order of the two
                    // borders depends on whether the direction is positive. Only a positive gap
                    // closes it.
                    double distance = ClearAreaAlgorithm.SnapDown((positive ? restBorder.GetDistanceTo(border) : border.GetDistanceTo(restBorder)) - this.layout.Spacing, gridSpacing);
                    if (distance > 0)
                    {
                        // Example: a gap of 30 gives an offset of -30 for Right or Down and +30
                        // for Left or Up. When KPz.YOg(direction) holds it is applied to x,
                        // otherwise to y.
                        double offset = positive ? -distance : distance;
                        totalOffset += offset;
                        double dx = KPz.YOg(direction) ? offset : 0;
                        double dy = KPz.YOg(direction) ? 0 : offset;
                        ClearAreaAlgorithm.MoveNodesBy(movedNodes, graph, dx, dy);
                        // Keeps the border in step with the shifted nodes so GetTouchedNodes
                        // compares against their new position.
                        border.AddValueOffset(offset);
                    }
                    YList<Node> touched = this.GetTouchedNodes(movedSet, border, graph, KPz.MO2(direction), tolerance);
                    YList<Node> added = ClearAreaAlgorithm.CollectDependentNodes(touched, graph, direction, movedSet, components);
                    movedNodes.AddAll(added);
                    CollectionUtil.AddAll<Node>(movedSet, added);
                    if (touched.tRP == 0)
                    {
                        break;
                    }
                }
                // Shifting every node back by the summed offset leaves the initial group where it
                // was. A node that joined later ends up shifted by minus the offsets applied
                // before it joined, so the rest moves toward the start group.
                if (totalOffset != 0)
                {
                    if (KPz.YOg(direction))
                    {
                        ClearAreaAlgorithm.MoveNodesBy(graph.Nodes, graph, -totalOffset, 0);
                    }
                    else
                    {
                        ClearAreaAlgorithm.MoveNodesBy(graph.Nodes, graph, 0, -totalOffset);
                    }
                    // A trial that creates an overlap not present in the StoreNodeInfos baseline
                    // is not scored.
                    if (!this.HasNewIntersections())
                    {
                        double score = this.ComputeScore(graph, direction);
                        // The comparison is strict, so on equal scores the direction earlier in
                        // the list wins.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestDirection = direction;
                            if (bestCenters == null)
                            {
                                // The map is created once and overwritten by any later, better
                                // direction.
                                bestCenters = graph.CreateNodeDataMap<PointD>();
                            }
                            foreach (Node node in graph.Nodes)
                            {
                                bestCenters[node] = node.Layout.Center;
                            }
                        }
                    }
                }
                // Resets every node to the snapshot even after a best trial. The best positions
                // survive only in bestCenters.
                foreach (Node node in graph.Nodes)
                {
                    NodeInfo info = this.nodeInfos[node];
                    node.Layout.SetCenter(info.GetCenterX(), info.GetCenterY());
                }
            }
            if (bestDirection.HasValue)
            {
                // Removing the chosen direction keeps the next call from ApplyLayout from trying
                // it again. The false result, when no direction qualified, ends the loop in
                // ApplyLayout.
                directions.Remove(bestDirection.Value);
                foreach (Node node in graph.Nodes)
                {
                    PointD center = bestCenters[node];
                    node.Layout.SetCenter(center.X, center.Y);
                }
                graph.DisposeDataMap(bestCenters);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Copies each node's current bounds into its NodeInfo and sweeps for overlaps. It returns
        /// true as soon as one overlapping pair is not among those recorded by StoreNodeInfos,
        /// which must have run first.
        /// </summary>
        private bool HasNewIntersections()
        {
            foreach (NodeInfo info in this.planeObjects)
            {
                info.SetBounds(info.GetNode().Layout.Bounds);
            }

            IntersectionHandler handler;
            handler = new IntersectionHandler(true);
            OverlapSweep.ReportOverlaps<IPlaneObject>(this.planeObjects, handler);
            return handler.newIntersectionFound;
        }


        /// <summary>
        /// The first call creates nodeInfos and planeObjects and records all overlaps present at
        /// that moment as the baseline. Later calls only refresh the bounds and centers of the
        /// existing entries.
        /// </summary>
        private void StoreNodeInfos(LayoutGraph graph)
        {
            bool created = false;
            if (this.nodeInfos == null)
            {
                this.nodeInfos = graph.CreateNodeDataMap<NodeInfo>();
                this.planeObjects = new YList<IPlaneObject>();
                created = true;
            }
            foreach (Node node in graph.Nodes)
            {
                NodeInfo info;
                if (created)
                {
                    info = new NodeInfo(node);
                    this.nodeInfos[node] = info;
                    this.planeObjects.Add(info);
                }
                else
                {
                    info = this.nodeInfos[node];
                }
                RectD bounds = node.Layout.Bounds;
                info.SetBounds(bounds);
                // The center is taken from the bounds, e.g. X 10 and Width 40 give a centerX of
                // 30.
                info.SetCenterX(bounds.X + bounds.Width * 0.5);
                info.SetCenterY(bounds.Y + bounds.Height * 0.5);
            }
            if (created)
            {
                OverlapSweep.ReportOverlaps<IPlaneObject>(this.planeObjects, new IntersectionHandler(false));
            }
        }


        /// <summary>
        /// A bend-free, non-self-loop edge that passes IsStraightEdge is routed when L2dT() exceeds
        /// 200 ms and its ends lie in different components. Otherwise it is hidden. Routed edges
        /// keep their old port offsets for RestoreEdges.
        /// </summary>
        private void PrepareEdges(LayoutGraph graph, LayoutGraphHider hider, IMapper<Node, ClearAreaAlgorithm.Component> components)
        {
            TimeSpan maximumDuration = this.layout.L2dT();
            foreach (Edge edge in graph.Edges.ToYList())
            {
                // only care for non-routed edges
                if (!edge.SelfLoop && this.IsStraightEdge(edge))
                {
                    if (maximumDuration.TotalMilliseconds > 200 && !this.InSameComponent(edge, components))
                    {
                        if (this.routedEdges == null)
                        {
                            this.routedEdges = new HashSet<Edge>();
                            this.sourcePortOffsets = graph.CreateEdgeDataMap<PointD>();
                            this.targetPortOffsets = graph.CreateEdgeDataMap<PointD>();
                        }
                        this.routedEdges.Add(edge);
                        this.sourcePortOffsets[edge] = edge.SourcePortOffset;
                        this.targetPortOffsets[edge] = edge.TargetPortOffset;
                    }
                    else
                    {
                        hider.Hide(edge);
                    }
                }
            }
            // The router runs only when at least one edge was chosen for routing.
            if (this.routedEdges != null && !W3.CollectionUtil.IsNullOrEmpty<Edge>(this.routedEdges))
            {
                this.RouteEdges(graph);
            }
        }


        /// <summary>
        /// Compares by reference. A source with no component gives false even when the target also
        /// has none.
        /// </summary>
        private bool InSameComponent(Edge edge, IMapper<Node, ClearAreaAlgorithm.Component> components)
        {
            ClearAreaAlgorithm.Component sourceComponent = components[edge.Source];
            ClearAreaAlgorithm.Component targetComponent = components[edge.Target];
            return sourceComponent != null && (object)sourceComponent == (object)targetComponent;
        }


        /// <summary>
        /// An edge counts as straight when it has no bends and the PartialEdgeRerouter.IsAxisParallel test on its two port
        /// locations fails.
        /// </summary>
        private bool IsStraightEdge(Edge edge)
        {
            // perform only for edges without bends
            if (edge.Bends.Count == 0 && !PartialEdgeRerouter.IsAxisParallel(edge.SourcePortLocation, edge.TargetPortLocation))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Everything that would push routes away from nodes or other edges is set to zero, and
        /// rerouting is off. The result is a plain route for the marked edges.
        /// </summary>
        private void RouteEdges(LayoutGraph graph)
        {
            zaldaNia.Layout.Router.EdgeRouter router = new zaldaNia.Layout.Router.EdgeRouter(null)
            {
                StopDuration = TimeSpan.Zero,
                MinimumNodeToEdgeDistance = 0,
                Rerouting = false
            };
            router.DefaultEdgeDescriptor.MinimumNodeCornerDistance = 0;
            router.DefaultEdgeDescriptor.MinimumFirstSegmentLength = 0;
            router.DefaultEdgeDescriptor.MinimumLastSegmentLength = 0;
            router.DefaultEdgeDescriptor.EdgeRouterCosts.EdgeCrossingCost = 0;
            router.DefaultEdgeDescriptor.EdgeRouterCosts.AdjacentEdgeCrossingCost = 0;
            router.DefaultEdgeDescriptor.EdgeRouterCosts.SelfCrossingCost = 0;
            router.DefaultEdgeDescriptor.EdgeRouterCosts.LayoutGridCellReentranceCost = 0;
            router.DefaultEdgeDescriptor.EdgeRouterCosts.MinimumNodeToEdgeDistanceCost = 0;
            router.DefaultEdgeDescriptor.EdgeRouterCosts.MinimumGroupNodeToEdgeDistanceCost = 0;
            router.DefaultEdgeDescriptor.EdgeRouterCosts.PortViolationCost = 0;

            // Only edges for which IsRoutedEdge is true are marked for routing. The using block
            // ends the mapping right after the router call.
            using (graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, new DataGetter<Edge, bool>(this.IsRoutedEdge)))
            {
                router.ApplyLayout(graph);
            }
        }


        /// <summary>
        /// Drops the bends the router added and writes back the saved port offsets. Setting
        /// routedEdges to null turns a second call into a no-op.
        /// </summary>
        private void RestoreEdges(LayoutGraph graph)
        {
            if (this.routedEdges != null)
            {
                foreach (Edge edge in this.routedEdges)
                {
                    edge.ClearBends();
                    edge.SourcePortOffset = this.sourcePortOffsets[edge];
                    edge.TargetPortOffset = this.targetPortOffsets[edge];
                }
                graph.DisposeDataMap(this.sourcePortOffsets);
                graph.DisposeDataMap(this.targetPortOffsets);
                this.routedEdges = null;
            }
        }


        /// <summary>
        /// With no obstacles the border is flat across the whole range, at the area side where the
        /// direction starts. For example, Left with area X 100 and Width 400 gives 500. Area must
        /// have a value for the cast, and directions other than the four sides throw.
        /// </summary>
        private BorderLine CreateBorderLine(IList<BorderLineUtil.Blocker> obstacles, Direction direction)
        {
            if (CollectionUtil.IsNullOrEmpty<BorderLineUtil.Blocker>(obstacles))
            {
                RectD area = (RectD)this.layout.Area;
                double value;
                if (Direction.Right.Equals(direction))
                {
                    value = area.X;
                }
                else if (Direction.Left.Equals(direction))
                {
                    value = area.X + area.Width;
                }
                else if (Direction.Down.Equals(direction))
                {
                    value = area.Y;
                }
                else if (Direction.Up.Equals(direction))
                {
                    value = area.Y + area.Height;
                }
                else
                {
                    throw new ArgumentException();
                }
                return new BorderLine(double.MinValue, double.MaxValue, value);
            }
            else
            {
                return BorderLineUtil.CreateSteppedBorderLine(obstacles, direction, false);
            }
        }


        /// <summary>
        /// Produces one blocker per node, using its bounds with labels when c2d9() holds. Each edge
        /// whose ends are both in nodeSet adds one more blocker, its segment box widened by the
        /// edge's insets.
        /// </summary>
        private IList<BorderLineUtil.Blocker> GetObstacles(LayoutGraph graph, YList<Node> nodes, ISet<Node> nodeSet, Direction direction)
        {
            bool considerLabels = this.layout.c2d9();
            List<BorderLineUtil.Blocker> obstacles = new List<BorderLineUtil.Blocker>(nodes.Count);
            foreach (Node node in nodes)
            {
                RectD bounds = ClearAreaAlgorithm.GetBoundsWithLabels(node, graph, considerLabels).Value;
                obstacles.Add(BorderLineUtil.Blocker.FromRectangle(bounds));
            }
            foreach (Edge edge in GetInnerEdges(nodes, nodeSet))
            {
                PointD sourceLocation = edge.SourcePortLocation;
                PointD targetLocation = edge.TargetPortLocation;
                RectD edgeBounds = ClearAreaAlgorithm.GetSegmentBox(sourceLocation, targetLocation, GetEdgeInsets(edge), direction);
                obstacles.Add(BorderLineUtil.Blocker.FromRectangle(edgeBounds));
            }
            return obstacles;
        }


        /// <summary>
        /// Falls back to ZeroInsets when no insets are mapped for the edge.
        /// </summary>
        private InsetsD GetEdgeInsets(Edge edge)
        {
            // A null edgeInsets field is treated like a missing entry.
            InsetsD? insets = !(this.edgeInsets != null) ? (InsetsD?)null : this.edgeInsets[edge];
            if (insets.HasValue)
            {
                return insets.Value;
            }
            return ClearAreaAlgorithm.ZeroInsets;
        }


        /// <summary>
        /// Walks only out-edges, so an edge with both ends in the set appears once, listed at its
        /// source.
        /// </summary>
        private static YList<Edge> GetInnerEdges(YList<Node> nodes, ISet<Node> nodeSet)
        {
            YList<Edge> edges = new YList<Edge>();
            foreach (Node node in nodes)
            {
                foreach (Edge edge in node.OutEdges)
                {
                    if (nodeSet.Contains(edge.Target))
                    {
                        edges.Add(edge);
                    }
                }
            }
            return edges;
        }


        /// <summary>
        /// Returns nodes not yet moved whose near side is within tolerance of the border. The
        /// border is sampled over the node's extent widened by Spacing on both sides. Edges with
        /// both ends unmoved can also pull their ends in through AddContainedEnds.
        /// </summary>
        private YList<Node> GetTouchedNodes(ISet<Node> movedSet, BorderLine border, LayoutGraph graph, Direction direction, double tolerance)
        {
            double spacing = this.layout.Spacing;
            YList<Node> touched = new YList<Node>();
            HashSet<Node> touchedSet = new HashSet<Node>();
            foreach (Node node in graph.Nodes)
            {
                if (!movedSet.Contains(node) && !touchedSet.Contains(node))
                {
                    RectD bounds = ClearAreaAlgorithm.GetBoundsWithLabels(node, graph, this.layout.c2d9()).Value;
                    double maxX = bounds.X + bounds.Width;
                    double maxY = bounds.Y + bounds.Height;
                    if (Direction.Right.Equals(direction))
                    {
                        // For Right, the border's largest value over the node's y-range widened by
                        // spacing is the limit. With a limit of 200 and a tolerance of 40, a node
                        // at X 230 is touched and one at X 250 is not.
                        double limit = border.GetMaxValue(bounds.Y - spacing, maxY + spacing);
                        if (bounds.X < limit + tolerance && touchedSet.Add(node))
                        {
                            touched.Add(node);
                        }
                    }
                    else if (Direction.Left.Equals(direction))
                    {
                        // For Left the test is mirrored: the node's right side must reach past the
                        // smallest border value minus tolerance.
                        double limit = border.GetMinValue(bounds.Y - spacing, maxY + spacing);
                        if (maxX > limit - tolerance && touchedSet.Add(node))
                        {
                            touched.Add(node);
                        }
                    }
                    else if (Direction.Down.Equals(direction))
                    {
                        double limit = border.GetMaxValue(bounds.X - spacing, maxX + spacing);
                        if (bounds.Y < limit + tolerance && touchedSet.Add(node))
                        {
                            touched.Add(node);
                        }
                    }
                    else if (Direction.Up.Equals(direction))
                    {
                        double limit = border.GetMinValue(bounds.X - spacing, maxX + spacing);
                        if (maxY > limit - tolerance && touchedSet.Add(node))
                        {
                            touched.Add(node);
                        }
                    }
                }
            }
            // Edges with neither end moved are tested the same way with their segment box. Passing
            // touchedSet lets AddContainedEnds see which nodes are already listed.
            foreach (Edge edge in graph.Edges)
            {
                if (!movedSet.Contains(edge.Source) && !movedSet.Contains(edge.Target))
                {
                    RectD edgeBounds = ClearAreaAlgorithm.GetSegmentBox(edge.SourcePortLocation, edge.TargetPortLocation, GetEdgeInsets(edge), KPz.MO2(direction));
                    double maxX = edgeBounds.X + edgeBounds.Width;
                    double maxY = edgeBounds.Y + edgeBounds.Height;
                    if (Direction.Right.Equals(direction))
                    {
                        double limit = border.GetMaxValue(edgeBounds.Y - spacing, maxY + spacing);
                        if (edgeBounds.X < limit + tolerance)
                        {
                            ClearAreaAlgorithm.AddContainedEnds(edge, touched, touchedSet);
                        }
                    }
                    else if (Direction.Left.Equals(direction))
                    {
                        double limit = border.GetMinValue(edgeBounds.Y - spacing, maxY + spacing);
                        if (maxX > limit - tolerance)
                        {
                            ClearAreaAlgorithm.AddContainedEnds(edge, touched, touchedSet);
                        }
                    }
                    else if (Direction.Down.Equals(direction))
                    {
                        double limit = border.GetMaxValue(edgeBounds.X - spacing, maxX + spacing);
                        if (edgeBounds.Y < limit + tolerance)
                        {
                            ClearAreaAlgorithm.AddContainedEnds(edge, touched, touchedSet);
                        }
                    }
                    else if (Direction.Up.Equals(direction))
                    {
                        double limit = border.GetMinValue(edgeBounds.X - spacing, maxX + spacing);
                        if (maxY > limit - tolerance)
                        {
                            ClearAreaAlgorithm.AddContainedEnds(edge, touched, touchedSet);
                        }
                    }
                }
            }
            return touched;
        }


        /// <summary>
        /// Each node wider than DummySize that satisfies RectangleOps.Overlaps against the area scores the node count,
        /// and each edge segment scores 1. So with 10 nodes and 4 edges the maximum is 104. The
        /// score is halved when the direction runs along the layout orientation.
        /// </summary>
        private double ComputeScore(LayoutGraph graph, Direction direction)
        {
            double score = 0;
            RectD? area = this.layout.Area;
            foreach (Node node in graph.Nodes)
            {
                RectD bounds = ClearAreaAlgorithm.GetBoundsWithLabels(node, graph, this.layout.c2d9()).Value;
                // Nodes no wider than DummySize add nothing. Area must have a value for the cast.
                if (bounds.Width > ClearAreaAlgorithm.DummySize && RectangleOps.Overlaps(
              (RectD)area, bounds))
                {
                    // Each node is worth the node count. While there are fewer edges than nodes,
                    // one more node in the area outweighs all edge points.
                    score += graph.Nodes.Count;
                }
            }
            foreach (Edge edge in graph.Edges)
            {
                LineSegment segment = new LineSegment(edge.SourcePortLocation, edge.TargetPortLocation);
                if (RectangleOps.Overlaps(segment.Bounds, area.Value))
                {
                    score++;
                }
            }
            LayoutOrientation orientation = this.layout.j2dU();
            // The score is halved when KPz.YOg(direction) holds and the orientation is horizontal.
            // It is also halved when KPz.wO7(direction) holds and the orientation is vertical.
            if (KPz.YOg(direction))
            {
                if (orientation == LayoutOrientation.LeftToRight || orientation == LayoutOrientation.RightToLeft)
                {
                    score *= 0.5;
                }
            }
            if (KPz.wO7(direction))
            {
                if (orientation == LayoutOrientation.BottomToTop || orientation == LayoutOrientation.TopToBottom)
                {
                    score *= 0.5;
                }
            }
            return score;
        }


        /// <summary>
        /// Fills the caller's remainingSet with the same nodes as the returned list, in graph
        /// order.
        /// </summary>
        private static YList<Node> GetRemainingNodes(LayoutGraph graph,
          ISet<Node> movedSet,
          ISet<Node> remainingSet)
        {
            YList<Node> remaining = new YList<Node>();
            foreach (Node node in graph.Nodes)
            {
                if (!movedSet.Contains(node))
                {
                    remaining.Add(node);
                    remainingSet.Add(node);
                }
            }
            return remaining;
        }


        /// <summary>
        /// Builds the first moved group for one direction. A node that is neither fixed itself nor
        /// in a fixed group must lie entirely past the area on that side, and the comparison is
        /// strict.
        /// </summary>
        private YList<Node> GetInitialNodes(LayoutGraph graph, Direction direction, IMapper<Node, bool> fixedNodes, IMapper<Node, ClearAreaAlgorithm.GroupInfo> nodeData)
        {
            RectD? area = this.layout.Area;
            YList<Node> result = new YList<Node>();
            foreach (Node node in graph.Nodes)
            {
                // Fixed nodes, and nodes whose GetGroupNode() node is fixed, always start in the moved
                // group whatever their position.
                if (fixedNodes != null && fixedNodes[node])
                {
                    result.Add(node);
                    continue;
                }
                // Nodes without group info give null here and skip the group test.
                ClearAreaAlgorithm.GroupInfo data = nodeData[node];
                if (data != null && fixedNodes != null && fixedNodes[data.GetGroupNode()])
                {
                    result.Add(node);
                    continue;
                }
                RectD areaBounds = (RectD)area;
                RectD bounds = ClearAreaAlgorithm.GetBoundsWithLabels(node, graph, this.layout.c2d9()).Value;
                // Example: with area X 0 and Width 500, a node at X 520 starts in the group for
                // Right, while one at X 480 or exactly 500 does not.
                if (Direction.Right.Equals(direction) && bounds.X > areaBounds.X + areaBounds.Width)
                {
                    result.Add(node);
                }
                else if (Direction.Left.Equals(direction) && (bounds.X + bounds.Width) < areaBounds.X)
                {
                    result.Add(node);
                }
                else if (Direction.Down.Equals(direction) && bounds.Y > areaBounds.Y + areaBounds.Height)
                {
                    result.Add(node);
                }
                else if (Direction.Up.Equals(direction) && (bounds.Y + bounds.Height) < areaBounds.Y)
                {
                    result.Add(node);
                }
            }
            return result;
        }


        /// <summary>
        /// Only queried during the router call in RouteEdges, when routedEdges has been created.
        /// </summary>
        private bool IsRoutedEdge(Edge edge)
        {
            return this.routedEdges.Contains(edge);
        }

        /// <summary>
        /// Convenience class which stores node bounds and center values.
        /// </summary>
        private sealed class NodeInfo : IPlaneObject
        {
            /// <summary>
            /// Snapshot of one node used both to restore its position and as the plane object for
            /// OverlapSweep.
            /// </summary>
            private readonly Node node;
            private HashSet<Node> intersectingNodes;
            private double centerX;
            private double centerY;
            private RectD bounds;
            internal NodeInfo(Node node)
            {
                this.node = node;
            }


            internal Node GetNode()
            {
                return this.node;
            }


            internal double GetCenterX()
            {
                return this.centerX;
            }


            internal void SetCenterX(double value)
            {
                this.centerX = value;
            }


            internal double GetCenterY()
            {
                return this.centerY;
            }


            internal void SetCenterY(double value)
            {
                this.centerY = value;
            }


            internal RectD GetBounds()
            {
                return this.bounds;
            }


            internal void SetBounds(RectD value)
            {
                this.bounds = value;
            }


            /// <summary>
            /// Records the pair on both sides, creating each set on first use, so Intersects gives
            /// the same answer in either order.
            /// </summary>
            internal void AddIntersection(NodeInfo other)
            {
                if (this.intersectingNodes == null)
                {
                    this.intersectingNodes = new HashSet<Node>();
                }
                this.intersectingNodes.Add(other.node);
                if (other.intersectingNodes == null)
                {
                    other.intersectingNodes = new HashSet<Node>();
                }
                other.intersectingNodes.Add(this.node);
            }


            internal bool Intersects(NodeInfo other)
            {
                // A node with no recorded overlaps intersects nothing.
                return this.intersectingNodes != null && this.intersectingNodes.Contains(other.node);
            }

            public RectD Bounds => this.GetBounds();
        }

        /// <summary>
        /// In record mode it stores every reported pair as the baseline. In check mode it only sets
        /// newIntersectionFound for a pair outside that baseline, and the flag stays set for the
        /// rest of the sweep.
        /// </summary>
        private sealed class IntersectionHandler : OverlapSweep.IOverlapHandler
        {
            internal bool newIntersectionFound;
            private readonly bool checkOnly;
            internal IntersectionHandler(bool checkOnly)
            {
                this.checkOnly = checkOnly;
            }


            public void OnOverlap(object first, object second)
            {
                // The casts hold because planeObjects contains only NodeInfo entries.
                NodeInfo firstInfo = (NodeInfo)first;
                NodeInfo secondInfo = (NodeInfo)second;
                if (this.checkOnly)
                {
                    if (!this.newIntersectionFound && !firstInfo.Intersects(secondInfo))
                    {
                        this.newIntersectionFound = true;
                    }
                }
                else
                {
                    firstInfo.AddIntersection(secondInfo);
                }
            }
        }
    }
}
