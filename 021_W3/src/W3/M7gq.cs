/*
 * Routes the edges of a layered drawing through the horizontal channels between consecutive layers
 * and stores the result as bend points and moved port locations. NNjq inserts proxy nodes into
 * each layer's node list for ports on a node's left or right side and for direct same-layer edges;
 * NNjp adds proxy edges and switch proxies for edges that leave at a top port or enter at a bottom
 * port. iNjk, vNjh, INjV and UNj0 each destroy what one of those methods collected. GNjt walks the
 * layers from first to last, keeps the bottom outline of everything placed so far in a BorderLine,
 * registers one horizontal segment per non-vertical edge with a SelfLoopSegmentPlacer, reads back
 * the chosen heights and turns them into bends. Extra space a channel needs accumulates in a
 * running offset that moves every later node down, and grid rows are repositioned as the walk
 * crosses them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Holds routing distances and switches filled by the constructor and X7gk, plus per-run lists
    /// of proxies. The lists are shared between the insert methods and the matching destroy
    /// methods, so each destroy method only sees what its insert method left behind.
    /// </summary>
    internal class M7gq : I7OM
    {
        /// <summary>
        /// Turns an octilinear connection offset (the length of a 45-degree piece) into the
        /// horizontal and vertical extent of that piece: an offset of 14.14 becomes about 10 in
        /// both x and y.
        /// </summary>
        private static readonly double Sqrt2 = Math.Sqrt(2.0);

        /// <summary>
        /// Receives the edge-to-edge distance through E77h and is asked at several points of
        /// RouteEdges to add same-layer edge geometry to the channel and to the lower border.
        /// </summary>
        private readonly SameLayerEdgeSupport sameLayerRouter;

        /// <summary>
        /// Supplies group records and border-node tests and adjusts group border distances and the
        /// final channel shift in RouteChannel.
        /// </summary>
        private readonly GroupingSupport groupHandler;

        /// <summary>
        /// Can be null; GetRowsBetween then returns an empty list, so every row placement step does
        /// nothing.
        /// </summary>
        private readonly LayoutGrid grid;

        /// <summary>
        /// Registers tabular groups with the channel for each layer and tells MergeNodeBorder which
        /// nodes get no side spacing.
        /// </summary>
        private readonly i7fV layerHelper;

        /// <summary>
        /// Rounds y values to the grid: the running offset and channel top are rounded up to the
        /// next multiple.
        /// </summary>
        private readonly GridPortSupport snapper;
        /// <summary>
        /// Can be null; GetMinimumSlope only consults it when it is set and its fHb check passes.
        /// </summary>
        private readonly k7O2 slopeFilter;
        /// <summary>
        /// Set from the settings map. When true, RouteChannel asks the channel for v7Q4 instead of
        /// computing the shift from deficits, and polyline bundles use the 0.4 and 0.6 proportional
        /// limits.
        /// </summary>
        private bool fromSketchMode;
        /// <summary>
        /// When true, every proxy created in NNjq gets the column of the node it belongs to;
        /// otherwise null is passed for the column.
        /// </summary>
        private bool assignLaneToProxyNodes;
        /// <summary>
        /// Settings map kept from X7gk; RouteEdges reads the ChannelRouter entries from it only
        /// when it is not null.
        /// </summary>
        private Myk<object, object> options;
        /// <summary>
        /// Exists only during RouteEdges. Maps an original edge to the first edge of its chain that
        /// leaves a regular, group proxy or side proxy node, so the required distance of a later
        /// chain piece can be measured from the real source port.
        /// </summary>
        private IMapper<Edge, Edge> originalEdgeMap;
        /// <summary>
        /// Fallback routing style for edges without a descriptor: when true IsPolyline treats them
        /// as polylines, except edges touching source or target group nodes.
        /// </summary>
        private bool polygonalRoutingEnabled = true;
        /// <summary>
        /// Minimum slope used for edges without a descriptor; a polyline piece 100 wide with slope
        /// 0.2 asks for at least 20 of height.
        /// </summary>
        private double defaultMinimumSlope = 0.2;
        /// <summary>
        /// Upper limit for the extra shift that slope requirements may add on top of the length
        /// deficit in RouteChannel.
        /// </summary>
        private double defaultMaxBonusDistance = 150.0;
        /// <summary>
        /// Minimum vertical extent of a polyline piece for edges without a descriptor, used by
        /// GetMinimumPolylineDistance.
        /// </summary>
        private double defaultMinPolyDistance = 10.0;
        /// <summary>
        /// Base layer distance; GetLayerDistance returns it, halves it next to label layers and
        /// returns zero between group connector layers.
        /// </summary>
        private double minimumLayerDistance = 20.0;
        /// <summary>
        /// First and last segment lengths for edges without a descriptor; GetMinimumSegmentLength
        /// swaps them for reversed edges.
        /// </summary>
        private double defaultMinimumFirstSegmentLength = 10.0;
        private double defaultMinimumLastSegmentLength = 15.0;
        /// <summary>
        /// Horizontal spacing kept around nodes in MergeNodeBorder and passed to sameLayerRouter
        /// when building distance nodes.
        /// </summary>
        private double nodeToEdgeDistance = 10.0;
        /// <summary>
        /// Default minimum distance between parallel segments, returned by Q77E when an edge has no
        /// descriptor, and the base spacing added to the required channel gap.
        /// </summary>
        private double edgeToEdgeDistance = 10.0;
        /// <summary>
        /// When true, lowerExtent tracks the smallest node bottom instead of the largest, and
        /// polyline chain edges in group layers still get their bends merged into the lower border.
        /// </summary>
        private readonly bool flipped;
        /// <summary>
        /// When false, AddSegment creates no LongEdgeLabelConfiguration, so no label is placed on
        /// horizontal segments.
        /// </summary>
        private bool allowLabelsOnHorizontalSegments = true;
        /// <summary>
        /// When true, RouteEdges does not add the channel shift to the running offset, so layers
        /// keep their y positions and routing must fit into the existing gaps.
        /// </summary>
        private bool enforceExactLayering;
        /// <summary>
        /// Side proxies for left or right ports, filled in NNjq and destroyed in iNjk.
        /// </summary>
        private readonly IList<Node> sideProxies;
        private readonly IList<Node> sameLayerSideProxies;
        /// <summary>
        /// Distance nodes created in NNjq for direct same-layer edges; RouteEdges maps their edges
        /// to them and INjV destroys them.
        /// </summary>
        private readonly IList<Node> directSameLayerNodes;
        /// <summary>
        /// Both lists are created in NNjp and set to null in UNj0, so MNjf and PNjF may only run
        /// between those two calls.
        /// </summary>
        private IList<Edge> sameLayerProxyEdges;
        private IList<Node> sameLayerSwitchProxies;
        /// <summary>
        /// Bend lists per edge; created at the start of GNjt and dropped at its end, so GetBends
        /// and everything that calls it only work inside GNjt.
        /// </summary>
        private DefaultingHashMap<Edge, YList<MutablePoint>> edgeBends;
        /// <summary>
        /// Grid row of the layer currently ending and the row whose position was last fixed;
        /// RowsDiffer and RouteChannel compare and update them while RouteEdges walks down.
        /// </summary>
        private LayoutGrid.Row currentRow;
        private LayoutGrid.Row previousRow;

        /// <summary>
        /// Stores collaborators and creates the three proxy lists; the distance fields keep their
        /// defaults until X7gk or the setters change them.
        /// </summary>
        internal M7gq(SameLayerEdgeSupport sameLayerRouter, GroupingSupport groupHandler, LayoutGrid grid, GridPortSupport snapper, k7O2 slopeFilter, i7fV layerHelper, bool flipped)
        {
            sideProxies = new List<Node>();
            sameLayerSideProxies = new List<Node>();
            directSameLayerNodes = new List<Node>();
            this.sameLayerRouter = sameLayerRouter;
            this.groupHandler = groupHandler;
            this.grid = grid;
            this.snapper = snapper;
            this.slopeFilter = slopeFilter;
            this.layerHelper = layerHelper;
            this.flipped = flipped;
        }

        /// <summary>
        /// Getter and setter pair for enforceExactLayering, read in RouteEdges before the offset is
        /// advanced.
        /// </summary>
        [SpecialName]
        public bool v77b() => enforceExactLayering;

        [SpecialName]
        public void v77a(bool value) => enforceExactLayering = value;

        /// <summary>
        /// Copies distances from the layout, then applies any overrides found in the settings map.
        /// A boolean entry that is not a bool leaves the current value; numeric entries must hold a
        /// boxed double, because the unboxing casts below throw InvalidCastException for any other
        /// IConvertible such as a boxed int.
        /// </summary>
        internal void X7gk(Myk<object, object> settings, HierarchicalLayout layout)
        {
            minimumLayerDistance = layout.MinimumLayerDistance;
            // E77h also passes the edge-to-edge distance on to sameLayerRouter, so both see the
            // same spacing.
            J77t(layout.NodeToEdgeDistance);
            E77h(layout.DefaultEdgeDescriptor.MinimumDistance);
            // Kept so RouteEdges can later read the ChannelRouter limits from the same map.
            options = settings;
            if (settings["DefaultEdgeRouter.enforceExactLayering"] is bool exactLayering)
            {
                v77a(exactLayering);
            }

            if (settings["DefaultEdgeRouter.polygonalRoutingEnabled"] is bool polygonal)
            {
                polygonalRoutingEnabled = polygonal;
            }

            // The check accepts any IConvertible, but the cast that follows reads the entry again
            // and unboxes it as double.
            if (settings["DefaultEdgeRouter.defaultMaxBonusDist"] is IConvertible { })
            {
                defaultMaxBonusDistance = (double)settings["DefaultEdgeRouter.defaultMaxBonusDist"];
            }

            if (settings["DefaultEdgeRouter.defaultMinPolyDistance"] is IConvertible { })
            {
                defaultMinPolyDistance = (double)settings["DefaultEdgeRouter.defaultMinPolyDistance"];
            }

            if (settings["DefaultEdgeRouter.defaultMinPolyDistance"] is IConvertible { })
            {
                defaultMinPolyDistance = (double)settings["DefaultEdgeRouter.defaultMinPolyDistance"];
            }

            if (settings["DefaultEdgeRouter.defaultMinimumSlope"] is IConvertible { })
            {
                defaultMinimumSlope = (double)settings["DefaultEdgeRouter.defaultMinimumSlope"];
            }

            if (settings["DefaultEdgeRouter.defaultMinimumFirstSegmentLength"] is IConvertible { })
            {
                defaultMinimumFirstSegmentLength = (double)settings["DefaultEdgeRouter.defaultMinimumFirstSegmentLength"];
            }

            if (settings["DefaultEdgeRouter.defaultMinimumLastSegmentLength"] is IConvertible { })
            {
                defaultMinimumLastSegmentLength = (double)settings["DefaultEdgeRouter.defaultMinimumLastSegmentLength"];
            }

            if (settings["DefaultEdgeRouter.fromSketchMode"] is bool sketchMode)
            {
                fromSketchMode = sketchMode;
            }

            if (settings["DefaultEdgeRouter.assignLaneToProxyNodes"] is bool assignLane)
            {
                assignLaneToProxyNodes = assignLane;
            }

            // Only a bool entry is used; otherwise labels on horizontal segments stay allowed by
            // default.
            if (settings["DefaultEdgeRouter.allowToPlaceEdgeLabelsOnHorizontalSegments"] is bool allowLabels)
            {
                bool value = allowLabels;
                allowLabelsOnHorizontalSegments = value;
            }
        }

        /// <summary>
        /// Runs the routing with a fresh bend map and then writes every collected bend list onto
        /// its edge. Edges that never got a list keep their current bends; port locations changed
        /// inside RouteEdges are set directly on the edges and are not part of this map.
        /// </summary>
        public void GNjt(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            edgeBends = new DefaultingHashMap<Edge, YList<MutablePoint>>();
            RouteEdges(graph, context);
            // Each entry replaces the edge's bends completely, in list order from the first point
            // added to the last.
            foreach (KeyValuePair<Edge, YList<MutablePoint>> entry in edgeBends)
            {
                Edge edge = entry.Key;
                YList<MutablePoint> bends = entry.Value;
                // Clearing first keeps bends from an earlier pass from mixing with the new route.
                edge.ClearBends();
                for (ListCell<MutablePoint> cell = bends.FirstCell; cell != null; cell = cell.Next)
                {
                    MutablePoint point = cell.Info;
                    edge.AddBend(point.X, point.Y, null, RelativePosition.After);
                }
            }

            // Dropping the map afterwards means GetBends fails outside GNjt, which ties bend
            // collection to this one call.
            edgeBends = null;
        }

        /// <summary>
        /// Inserts proxy nodes next to each real node for edges that use a left or right port and
        /// for same-layer edges, so that later placement reserves horizontal room for them. Every
        /// factory call appends the new node at the end of the layer's node list; the code relies
        /// on that and moves the last cell next to the node it serves.
        /// </summary>
        public void NNjq(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            // Old bends would distort the port positions the proxies are built from, so they go
            // first.
            foreach (Edge item in graph.Edges)
            {
                item.ClearBends();
            }

            sideProxies.Clear();
            sameLayerSideProxies.Clear();
            directSameLayerNodes.Clear();
            // Twelve buckets split side-port edges by side (left or right port), by whether a
            // same-layer edge is marked upper or lower, and by the direction of its partner; their
            // order of insertion decides how proxies line up beside the node.
            List<Edge> leftInEdges = new List<Edge>(32);
            List<Edge> rightInEdges = new List<Edge>(32);
            List<Edge> leftOutEdges = new List<Edge>(32);
            List<Edge> rightOutEdges = new List<Edge>(32);
            List<Edge> leftUpperToRight = new List<Edge>(32);
            List<Edge> rightUpperToLeft = new List<Edge>(32);
            List<Edge> leftUpperToLeft = new List<Edge>(32);
            List<Edge> rightUpperToRight = new List<Edge>(32);
            List<Edge> leftLowerToRight = new List<Edge>(32);
            List<Edge> rightLowerToLeft = new List<Edge>(32);
            List<Edge> leftLowerToLeft = new List<Edge>(32);
            List<Edge> rightLowerToRight = new List<Edge>(32);
            // Collects direct same-layer edges of the previous real node whose partner lies to the
            // right; they are flushed when the next real node is reached.
            List<Edge> directSameLayerEdges = new List<Edge>(32);
            graph.MXLr();
            // Comparers that order in-edges by target port and out-edges by source port, used so
            // proxy order follows port order.
            EdgeOrderComparers.TargetPortOrderComparer inEdgeComparer = new EdgeOrderComparers.TargetPortOrderComparer(graph, context);
            EdgeOrderComparers.SourcePortOrderComparer outEdgeComparer = new EdgeOrderComparers.SourcePortOrderComparer(graph, context);
            // Its Anchor is reset for every node before any same-layer bucket is sorted, because
            // the comparer reads the port offset at that node.
            PortOffsetComparer offsetComparer = new PortOffsetComparer();
            ItemFactory itemFactory = context.ItemFactory;
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            // Proxies only affect the layer they are inserted into, so each layer is handled on
            // its own.
            for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++)
            {
                HierarchicalLayoutLayer layer = layers[layerIndex];
                YList<Node> nodes = layer.Nodes;
                Node previousNode = null;
                // The loop variable is moved forward over right-side proxies at the end of each
                // node, so inserted proxies are not processed as nodes themselves.
                for (ListCell<Node> cell = nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                    // Only these four node types own ports that may need side proxies; other node
                    // types are passed over.
                    if (nodeContext.Type == HierarchicalLayoutNodeType.Regular || nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd || nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                    {
                        // Direct same-layer edges collected at the previous real node span the gap
                        // up to this one, so their space is decided here, between previousNode and
                        // node.
                        if (directSameLayerEdges.Count != 0)
                        {
                            // Returns the area the direct same-layer edges need between the two
                            // nodes, using the node-to-edge distance; a null result or one with
                            // zero width and height creates no distance node.
                            RectD? bounds = sameLayerRouter.X7bY(graph, context, previousNode, node, directSameLayerEdges, k77c());
                            if (bounds.HasValue && (bounds.Value.Height > 0.0 || bounds.Value.Width > 0.0))
                            {
                                directSameLayerNodes.Add(itemFactory.CreateDistanceNode(layer, bounds.Value, directSameLayerEdges.ToArray()));
                                // The new distance node sits in the last cell; moving it in front
                                // of the current node places it in the gap it measures.
                                ListCell<Node> lastCell = nodes.LastCell;
                                nodes.RemoveCell(lastCell);
                                nodes.InsertCellBefore(lastCell, cell);
                            }
                        }

                        // The same-layer buckets of this node are sorted by port offset at this
                        // node, so the comparer is re-anchored before any sort below.
                        offsetComparer.Anchor = node;
                        previousNode = node;
                        // All same-layer buckets are emptied per node; in-edge and out-edge
                        // buckets are emptied further down just before they are filled.
                        directSameLayerEdges.Clear();
                        leftUpperToRight.Clear();
                        leftUpperToLeft.Clear();
                        rightUpperToLeft.Clear();
                        rightUpperToRight.Clear();
                        leftLowerToRight.Clear();
                        leftLowerToLeft.Clear();
                        rightLowerToLeft.Clear();
                        rightLowerToRight.Clear();
                        // Sorts every same-layer edge of the node into one bucket, or into
                        // directSameLayerEdges, based on the port side, the partner's direction
                        // and the upper flag.
                        for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next)
                        {
                            Edge sameLayerEdge = edgeCell.Info;
                            Node opposite = sameLayerEdge.Opposite(node);
                            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(sameLayerEdge);
                            LayoutPortCandidate candidate;
                            // Positive when the partner lies to the right in layer order; for
                            // example positions 3 and 5 give 2.
                            int positionDelta = context.GetNodeContext(opposite).Position - nodeContext.Position;
                            // The port candidate at this node's end is the one that matters for
                            // the proxy's side.
                            if (sameLayerEdge.Source == node)
                            {
                                candidate = edgeContext.SelectedSourcePortCandidate;
                            }
                            else
                            {
                                candidate = edgeContext.SelectedTargetPortCandidate;
                            }

                            // A direct same-layer edge is added only from its left end, where
                            // positionDelta is positive, so each such edge is collected once.
                            if (context.GetEdgeContext(sameLayerEdge).Type == HierarchicalLayoutEdgeType.DirectSameLayerEdge)
                            {
                                if (positionDelta > 0)
                                {
                                    directSameLayerEdges.Add(sameLayerEdge);
                                }

                                continue;
                            }

                            // Side bends from a previous pass would conflict with the proxy-based
                            // route.
                            sameLayerEdge.ClearBends();
                            // Ports on the top, bottom or all sides get no side proxy; only pure
                            // left or right ports are bucketed.
                            if (candidate != null && !candidate.IsOnTopSide && !candidate.IsOnBottomSide && !candidate.IsOnAllSides)
                            {
                                // Right port: partner to the left goes to the ToLeft buckets,
                                // partner to the right or at the same position goes to the ToRight
                                // buckets. Left ports mirror this with the test on positionDelta
                                // being positive.
                                if (candidate.IsOnRightSide)
                                {
                                    if (positionDelta < 0)
                                    {
                                        if (edgeContext.UpperSameLayerEdge)
                                        {
                                            rightUpperToLeft.Add(sameLayerEdge);
                                        }
                                        else
                                        {
                                            rightLowerToLeft.Add(sameLayerEdge);
                                        }
                                    }
                                    else if (edgeContext.UpperSameLayerEdge)
                                    {
                                        rightUpperToRight.Add(sameLayerEdge);
                                    }
                                    else
                                    {
                                        rightLowerToRight.Add(sameLayerEdge);
                                    }
                                }
                                else if (positionDelta > 0)
                                {
                                    if (edgeContext.UpperSameLayerEdge)
                                    {
                                        leftUpperToRight.Add(sameLayerEdge);
                                    }
                                    else
                                    {
                                        leftLowerToRight.Add(sameLayerEdge);
                                    }
                                }
                                else if (edgeContext.UpperSameLayerEdge)
                                {
                                    leftUpperToLeft.Add(sameLayerEdge);
                                }
                                else
                                {
                                    leftLowerToLeft.Add(sameLayerEdge);
                                }
                            }
                        }

                        // Only in-edges whose chosen target port is on the left or right side get
                        // a proxy; top ports and bottom ports fall through.
                        leftInEdges.Clear();
                        rightInEdges.Clear();
                        // Right-side proxies are chained after this cell; each new one goes after
                        // the one inserted before it, so the first inserted ends up nearest the
                        // node.
                        ListCell<Node> insertionCell = cell;
                        // In-edges are linked through NextLinked, out-edges through Next.
                        for (Edge inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                        {
                            HierarchicalLayoutEdgeContext inEdgeContext = context.GetEdgeContext(inEdge);
                            if (inEdgeContext.SelectedTargetPortCandidate != null && !inEdgeContext.SelectedTargetPortCandidate.IsOnTopSide)
                            {
                                if (inEdgeContext.SelectedTargetPortCandidate.IsOnLeftSide)
                                {
                                    leftInEdges.Add(inEdge);
                                }
                                else if (inEdgeContext.SelectedTargetPortCandidate.IsOnRightSide)
                                {
                                    rightInEdges.Add(inEdge);
                                }
                            }
                        }

                        leftOutEdges.Clear();
                        rightOutEdges.Clear();
                        // Out-edges on the bottom side are skipped, as are ports on the top side,
                        // which are neither left nor right.
                        for (Edge outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                        {
                            HierarchicalLayoutEdgeContext outEdgeContext = context.GetEdgeContext(outEdge);
                            if (outEdgeContext.SelectedSourcePortCandidate != null && !outEdgeContext.SelectedSourcePortCandidate.IsOnBottomSide)
                            {
                                if (outEdgeContext.SelectedSourcePortCandidate.IsOnLeftSide)
                                {
                                    leftOutEdges.Add(outEdge);
                                }
                                else if (outEdgeContext.SelectedSourcePortCandidate.IsOnRightSide)
                                {
                                    rightOutEdges.Add(outEdge);
                                }
                            }
                        }

                        // Left-side groups are inserted directly before the node one after
                        // another, so the group handled first ends farthest left. The resulting
                        // order from the node outward is upper-to-right, in-edges, upper-to-left,
                        // lower-to-right, out-edges, lower-to-left.
                        if (leftLowerToLeft.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(leftLowerToLeft, offsetComparer);
                            // The bucket is sorted by descending port offset; walking it backwards
                            // inserts the smallest offset first, which leaves the largest offset
                            // nearest the node.
                            for (int i = leftLowerToLeft.Count - 1; i >= 0; i--)
                            {
                                Edge edge = leftLowerToLeft[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                // The proxy the factory just appended is in the last cell; moving
                                // it in front of the node cell places it on the node's left.
                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellBefore(proxyCell, cell);
                            }
                        }

                        // Out-edges are inserted in comparer order; each lands just left of the
                        // node, so the first sorted edge ends farthest out in this group.
                        if (leftOutEdges.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(leftOutEdges, outEdgeComparer);
                            for (int i = 0; i < leftOutEdges.Count; i++)
                            {
                                Edge edge = leftOutEdges[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, true, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, true, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellBefore(proxyCell, cell);
                            }
                        }

                        // Same scheme as the lower-to-left group: backwards walk, so the largest
                        // port offset ends nearest the node.
                        if (leftLowerToRight.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(leftLowerToRight, offsetComparer);
                            for (int i = leftLowerToRight.Count - 1; i >= 0; i--)
                            {
                                Edge edge = leftLowerToRight[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellBefore(proxyCell, cell);
                            }
                        }

                        // Walked forwards, unlike the lower buckets, so here the smallest port
                        // offset ends nearest the node.
                        if (leftUpperToLeft.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(leftUpperToLeft, offsetComparer);
                            for (int i = 0; i < leftUpperToLeft.Count; i++)
                            {
                                Edge edge = leftUpperToLeft[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellBefore(proxyCell, cell);
                            }
                        }

                        // In-edges on the left side, sorted by target port order, ending between
                        // the upper same-layer groups.
                        if (leftInEdges.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(leftInEdges, inEdgeComparer);
                            for (int i = 0; i < leftInEdges.Count; i++)
                            {
                                Edge edge = leftInEdges[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, false, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, false, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellBefore(proxyCell, cell);
                            }
                        }

                        // Handled last on the left, so these proxies sit immediately left of the
                        // node.
                        if (leftUpperToRight.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(leftUpperToRight, offsetComparer);
                            for (int i = 0; i < leftUpperToRight.Count; i++)
                            {
                                Edge edge = leftUpperToRight[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellBefore(proxyCell, cell);
                            }
                        }

                        // Right-side groups start here and run outward: upper-to-left, in-edges,
                        // upper-to-right, lower-to-left, out-edges, lower-to-right, mirroring the
                        // left side.
                        if (rightUpperToLeft.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(rightUpperToLeft, offsetComparer);
                            for (int i = rightUpperToLeft.Count - 1; i >= 0; i--)
                            {
                                Edge edge = rightUpperToLeft[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                // InsertCellAfter plus advancing insertionCell appends each proxy
                                // to the right of the previous one, so order of insertion equals
                                // left-to-right order.
                                nodes.InsertCellAfter(proxyCell, insertionCell);
                                insertionCell = proxyCell;
                            }
                        }

                        // Right in-edges follow the upper-to-left proxies; insertionCell already
                        // points at the last of those.
                        if (rightInEdges.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(rightInEdges, inEdgeComparer);
                            for (int i = 0; i < rightInEdges.Count; i++)
                            {
                                Edge edge = rightInEdges[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, false, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, false, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellAfter(proxyCell, insertionCell);
                                insertionCell = proxyCell;
                            }
                        }

                        // Walked backwards over a descending sort, so the smallest port offset is
                        // inserted first and sits nearest the node.
                        if (rightUpperToRight.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(rightUpperToRight, offsetComparer);
                            for (int i = rightUpperToRight.Count - 1; i >= 0; i--)
                            {
                                Edge edge = rightUpperToRight[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellAfter(proxyCell, insertionCell);
                                insertionCell = proxyCell;
                            }
                        }

                        // Lower same-layer edges go farther out than upper ones on both sides.
                        if (rightLowerToLeft.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(rightLowerToLeft, offsetComparer);
                            for (int i = 0; i < rightLowerToLeft.Count; i++)
                            {
                                Edge edge = rightLowerToLeft[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellAfter(proxyCell, insertionCell);
                                insertionCell = proxyCell;
                            }
                        }

                        // Out-edges on the right side are placed after all same-layer groups
                        // except lower-to-right.
                        if (rightOutEdges.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(rightOutEdges, outEdgeComparer);
                            for (int i = 0; i < rightOutEdges.Count; i++)
                            {
                                Edge edge = rightOutEdges[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, true, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sideProxies.Add(itemFactory.CreateSideProxyNode(edge, true, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellAfter(proxyCell, insertionCell);
                                insertionCell = proxyCell;
                            }
                        }

                        // The last group inserted sits farthest right of all proxies of this node.
                        if (rightLowerToRight.Count > 0)
                        {
                            ListHelpers.StableSort<Edge>(rightLowerToRight, offsetComparer);
                            for (int i = 0; i < rightLowerToRight.Count; i++)
                            {
                                Edge edge = rightLowerToRight[i];
                                if (assignLaneToProxyNodes)
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, context.GetNodeContext(node).Column));
                                }
                                else
                                {
                                    sameLayerSideProxies.Add(itemFactory.CreateSameLayerSideProxy(layer, node, edge, null));
                                }

                                ListCell<Node> proxyCell = nodes.LastCell;
                                nodes.RemoveCell(proxyCell);
                                nodes.InsertCellAfter(proxyCell, insertionCell);
                                insertionCell = proxyCell;
                            }
                        }

                        // Skips the right-side proxies just inserted; the outer loop continues
                        // with the cell after the last proxy, or after the node when none were
                        // added.
                        cell = insertionCell;
                    }
                }
            }
        }

        /// <summary>
        /// Destroys every side proxy NNjq created and empties the list, so a second call does
        /// nothing.
        /// </summary>
        public void iNjk(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            ItemFactory itemFactory = context.ItemFactory;
            for (int i = 0; i < sideProxies.Count; i++)
            {
                Node node = sideProxies[i];
                itemFactory.DestroySideProxyNode(node);
            }

            sideProxies.Clear();
        }

        /// <summary>
        /// Before each same-layer side proxy is destroyed, records its position in the owning
        /// node's upper and lower border lines, so the node's outline covers the room the proxy
        /// held; then the proxy is destroyed.
        /// </summary>
        public void vNjh(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            ItemFactory itemFactory = context.ItemFactory;
            for (int i = 0; i < sameLayerSideProxies.Count; i++)
            {
                Node node = sameLayerSideProxies[i];
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                Node associatedNode = nodeContext.AssociatedNode;
                Edge associatedEdge = nodeContext.AssociatedEdge;
                HierarchicalLayoutNodeContext associatedContext = context.GetNodeContext(associatedNode);
                NodeLayout layout = associatedNode.Layout;
                // The port candidate is taken at the owning node's end of the edge.
                LayoutPortCandidate candidate = ((associatedNode == associatedEdge.Source) ? context.GetEdgeContext(associatedEdge).SelectedSourcePortCandidate : context.GetEdgeContext(associatedEdge).SelectedTargetPortCandidate);
                // Only proxies of left or right ports on a RegularNodeContext change the outline;
                // the proxy is destroyed in every case.
                if (candidate != null && (candidate.IsOnRightSide || candidate.IsOnLeftSide) && associatedContext is RegularNodeContext shapedContext)
                {
                    PointD topLeft = node.Layout.TopLeft;
                    BorderLine upperLine = shapedContext.GetOrCreateBorderLine(0, layout);
                    BorderLine lowerLine = shapedContext.GetOrCreateBorderLine(2, layout);
                    // Horizontal position of the proxy relative to the node; positive beyond the
                    // node's left edge.
                    double deltaX = topLeft.X - layout.X;
                    if (topLeft.X > layout.X)
                    {
                        double width = layout.Width;
                        // Only a proxy beyond the node's right edge extends the outline. Example:
                        // width 40, deltaX 60 sets the outline from 40 to 60 at the proxy's
                        // relative y; a proxy inside the node width changes nothing.
                        if (width < deltaX)
                        {
                            // A difference of at most 0.0001 counts as touching, so the range
                            // collapses to the node's right edge.
                            double end = ((deltaX - width <= 0.0001) ? width : deltaX);
                            upperLine?.SetMinValue(width, end, topLeft.Y - layout.Y);
                            lowerLine?.SetMaxValue(width, end, topLeft.Y - layout.Y);
                        }
                    }
                    else
                    {
                        // Proxy on or left of the node's left edge: the range runs from deltaX,
                        // which is negative, up to 0; a deltaX within 0.0001 of zero becomes 0.
                        double start = ((Math.Abs(deltaX) <= 0.0001) ? 0.0 : deltaX);
                        upperLine?.SetMinValue(start, 0.0, topLeft.Y - layout.Y);
                        lowerLine?.SetMaxValue(start, 0.0, topLeft.Y - layout.Y);
                    }
                }

                // Destroyed after the outline update because the update reads the proxy's layout.
                itemFactory.DestroySameLayerSideProxy(node);
            }

            sameLayerSideProxies.Clear();
        }

        /// <summary>
        /// Destroys every distance node NNjq created for direct same-layer edges and empties the
        /// list.
        /// </summary>
        public void INjV(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            ItemFactory itemFactory = context.ItemFactory;
            for (int i = 0; i < directSameLayerNodes.Count; i++)
            {
                Node node = directSameLayerNodes[i];
                itemFactory.DestroyDistanceNode(node);
            }

            directSameLayerNodes.Clear();
        }

        /// <summary>
        /// Creates proxy edges and switch proxies for edges whose chosen ports point against the
        /// layer direction, for every node of a type that can carry such ports. The lists it
        /// creates are consumed and nulled by UNj0.
        /// </summary>
        public void NNjp(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            // Fresh lists per call; UNj0 sets them to null, so MNjf and PNjF work only between
            // NNjp and UNj0.
            sameLayerProxyEdges = new List<Edge>(62);
            sameLayerSwitchProxies = new List<Node>(62);
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            for (int i = 0; i < layers.Count; i++)
            {
                HierarchicalLayoutLayer layer = layers[i];
                for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    // Only these five node types are examined; every other type is skipped by the
                    // switch.
                    switch (context.GetNodeContext(node).Type)
                    {
                        case HierarchicalLayoutNodeType.Regular:
                        case HierarchicalLayoutNodeType.ProxyForEdgeAtGroup:
                        case HierarchicalLayoutNodeType.RecursiveEdgeBend:
                        case HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup:
                        case HierarchicalLayoutNodeType.GridComponentBusNode:
                            {
                                Edge next;
                                // Walks in-edges from last to first and reads the predecessor
                                // before calling the factory, so changes the call makes to the
                                // current edge's links do not affect the walk.
                                for (Edge edge = node.LastInEdge; edge != null; edge = next)
                                {
                                    next = edge.PreviousLinked;
                                    HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
                                    // An in-edge whose source lies in the same layer is a
                                    // same-layer connection and may need a switch proxy; others
                                    // may need a proxy edge.
                                    if (context.GetNodeContext(edge.Source).Layer == i)
                                    {
                                        PNjF(graph, layer, edgeContext, context, node, edge);
                                    }
                                    else
                                    {
                                        MNjf(graph, layer, edgeContext, context, node, edge);
                                    }
                                }

                                Edge next2;
                                // Out-edges to another layer may need a proxy edge; within the
                                // layer, only edges to a RecursiveEdgeBend node are checked for a
                                // switch proxy.
                                for (Edge edge2 = node.LastOutEdge; edge2 != null; edge2 = next2)
                                {
                                    next2 = edge2.Previous;
                                    HierarchicalLayoutEdgeContext edgeContext2 = context.GetEdgeContext(edge2);
                                    HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(edge2.Target);
                                    if (targetContext.Layer != i)
                                    {
                                        MNjf(graph, layer, edgeContext2, context, node, edge2);
                                    }
                                    else if (targetContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                                    {
                                        PNjF(graph, layer, edgeContext2, context, node, edge2);
                                    }
                                }

                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a switch proxy when the edge connects a bottom port to a top port or a top port
        /// to a bottom port; null candidates and candidates on all sides create nothing.
        /// </summary>
        public void PNjF(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutEdgeContext edgeContext, HierarchicalLayoutContext context, Node node, Edge edge)
        {
            LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate;
            LayoutPortCandidate targetCandidate = edgeContext.SelectedTargetPortCandidate;
            // Both conditions on IsOnAllSides come first, so a port allowed on all sides never
            // counts as top or bottom here.
            if (sourceCandidate != null && targetCandidate != null && !sourceCandidate.IsOnAllSides && !targetCandidate.IsOnAllSides && ((sourceCandidate.IsOnBottomSide && targetCandidate.IsOnTopSide) || (sourceCandidate.IsOnTopSide && targetCandidate.IsOnBottomSide)))
            {
                sameLayerSwitchProxies.Add(context.ItemFactory.CreateSameLayerSwitchProxy(layer, edge));
            }
        }

        /// <summary>
        /// Creates a same-layer proxy edge when an edge enters node through a bottom port or leaves
        /// it through a top port; other port sides and null candidates create nothing.
        /// </summary>
        public void MNjf(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutEdgeContext edgeContext, HierarchicalLayoutContext context, Node node, Edge edge)
        {
            // node is the end being examined; the test picks which of the two candidates applies.
            if (node == edge.Target)
            {
                if (edgeContext.SelectedTargetPortCandidate != null && edgeContext.SelectedTargetPortCandidate.IsOnBottomSide)
                {
                    Edge item = context.ItemFactory.CreateSameLayerProxyEdge(layer, edge, node);
                    sameLayerProxyEdges.Add(item);
                }
            }
            else if (edgeContext.SelectedSourcePortCandidate != null && edgeContext.SelectedSourcePortCandidate.IsOnTopSide)
            {
                Edge item2 = context.ItemFactory.CreateSameLayerProxyEdge(layer, edge, node);
                sameLayerProxyEdges.Add(item2);
            }
        }

        /// <summary>
        /// Destroys all proxy edges and switch proxies from NNjp and nulls both lists; calling it
        /// twice without NNjp in between throws on the null lists.
        /// </summary>
        public void UNj0(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            ItemFactory itemFactory = context.ItemFactory;
            for (int i = 0; i < sameLayerProxyEdges.Count; i++)
            {
                Edge item = sameLayerProxyEdges[i];
                itemFactory.DestroySameLayerProxyEdge(item);
            }

            for (int j = 0; j < sameLayerSwitchProxies.Count; j++)
            {
                Node item2 = sameLayerSwitchProxies[j];
                itemFactory.DestroySameLayerSwitchProxy(item2);
            }

            // Setting the lists to null makes any later MNjf or PNjF call without a new NNjp fail
            // instead of adding to stale data.
            sameLayerSwitchProxies.Clear();
            sameLayerSwitchProxies = null;
            sameLayerProxyEdges.Clear();
            sameLayerProxyEdges = null;
        }

        /// <summary>
        /// Decides whether moving from one layer to the other crosses a grid row boundary. Two rows
        /// differ when both are set and unequal; two null rows never differ. When only one is set,
        /// it differs only if it is not previousRow, so a layer without a row next to the
        /// previously fixed row counts as the same row.
        /// </summary>
        private bool RowsDiffer(HierarchicalLayoutLayer first, HierarchicalLayoutLayer second)
        {
            LayoutGrid.Row row = first.Row;
            LayoutGrid.Row row2 = second.Row;
            // Reference comparison: rows are the grid's own objects.
            if (row != null && row2 != null)
            {
                return row != row2;
            }

            if (row == null && row2 == null)
            {
                return false;
            }

            // Example: first layer without a row, second layer in row 3 while previousRow is row
            // 2, gives true.
            if (row == null && row2 != previousRow)
            {
                return true;
            }

            if (row2 == null && row != previousRow)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the grid rows strictly between the two rows in index order. A null first means
        /// from the top of the grid, a null second means to the bottom; example: rows 1 and 4 give
        /// rows 2 and 3, null and row 2 give rows 0 and 1. An absent grid or two nulls give an
        /// empty list.
        /// </summary>
        private YList<LayoutGrid.Row> GetRowsBetween(LayoutGrid.Row first, LayoutGrid.Row second)
        {
            YList<LayoutGrid.Row> rows = new YList<LayoutGrid.Row>();
            // With both ends null there is no reference row, so nothing is collected.
            if (grid != null && (first != null || second != null))
            {
                if (first == null)
                {
                    int index = second.Index;
                    for (int i = 0; i < index; i++)
                    {
                        rows.AddLast(grid.GetRow(i));
                    }
                }
                else if (second == null)
                {
                    // Rows after first up to the last row of the grid.
                    for (int j = first.Index + 1; j < grid.GetRows().Count; j++)
                    {
                        rows.AddLast(grid.GetRow(j));
                    }
                }
                else
                {
                    // Order of the arguments does not matter; the smaller index is the start and
                    // both ends are excluded.
                    int min = Math.Min(first.Index, second.Index);
                    for (int max = Math.Max(first.Index, second.Index), k = min + 1; k < max; k++)
                    {
                        rows.AddLast(grid.GetRow(k));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Stacks every row above row upward from row's top, each at its minimum height. Example:
        /// row at 100, rows 0 and 1 with minimum heights 20 and 30: row 1 goes to 70 and row 0 to
        /// 50.
        /// </summary>
        private void PlaceRowsAbove(LayoutGrid.Row row)
        {
            YList<LayoutGrid.Row> rows = GetRowsBetween(null, row);
            // Returns early when tRP is zero; nothing above needs placing.
            if (rows.tRP == 0)
            {
                return;
            }

            // Reversed so the row nearest to row is placed first and each following one is stacked
            // above it.
            rows.Reverse();
            double position = row.Position;
            foreach (LayoutGrid.Row item in rows)
            {
                // Position is decreased before assignment because the row's top lies one minimum
                // height above the previous top.
                position -= item.MinimumHeight;
                item.Position = position;
                item.Height = item.MinimumHeight;
            }
        }

        /// <summary>
        /// Stacks the rows below row downward from row's bottom at their minimum heights. Example:
        /// row at 100 with height 50, rows below with minimum heights 10 and 20 get positions 150
        /// and 160.
        /// </summary>
        private void PlaceRowsBelow(LayoutGrid.Row row)
        {
            YList<LayoutGrid.Row> rows = GetRowsBetween(row, null);
            if (rows.tRP != 0)
            {
                // Starts at row's bottom, so Height must already be final when this runs.
                double position = row.Position + row.Height;
                foreach (LayoutGrid.Row item in rows)
                {
                    item.Position = position;
                    item.Height = item.MinimumHeight;
                    position += item.Height;
                }
            }
        }

        /// <summary>
        /// Places the rows strictly between first and second at their minimum heights, starting at
        /// first's bottom; second itself is not moved here.
        /// </summary>
        private void PlaceRowsBetween(LayoutGrid.Row first, LayoutGrid.Row second)
        {
            double position = first.Position + first.Height;
            foreach (LayoutGrid.Row item in GetRowsBetween(first, second))
            {
                item.Position = position;
                item.Height = item.MinimumHeight;
                position += item.Height;
            }
        }

        /// <summary>
        /// Sums the minimum heights of the rows strictly between the two rows; example: rows 3 and
        /// 4 between row 2 and row 5 with minimum heights 10 and 15 give 25. No rows give 0.
        /// </summary>
        private double GetMinimumHeightBetween(LayoutGrid.Row first, LayoutGrid.Row second)
        {
            double height = 0.0;
            YList<LayoutGrid.Row> rows = GetRowsBetween(first, second);
            if (rows.tRP != 0)
            {
                foreach (LayoutGrid.Row item in rows)
                {
                    height += item.MinimumHeight;
                }
            }

            return height;
        }

        /// <summary>
        /// True only when every edge has a context and descriptor whose grouped edge routing style
        /// is Polyline; a null context or any other edge gives false, and a graph without edges
        /// gives true.
        /// </summary>
        private bool AllGroupedEdgesPolyline(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            if (context == null)
            {
                return false;
            }

            // One non-polyline edge anywhere is enough to make group layers be routed with the
            // dedicated group handling in RouteEdges.
            foreach (Edge edge in graph.Edges)
            {
                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
                if (edgeContext == null || edgeContext.EdgeDescriptor == null || edgeContext.EdgeDescriptor.RoutingStyleDescriptor.GroupedEdgeRoutingStyle != RoutingStyle.Polyline)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Main routing loop. For each layer it shifts the layer's nodes down by the running
        /// offset, passes the outline below and the outline of the target layer to the channel,
        /// registers segments per edge, calls RouteChannel to pick heights and compute the needed
        /// extra distance, turns segment heights into bends or port locations and merges them into
        /// lowerBorder, then adds the extra distance to offset. Source and target group node layers
        /// between two real layers are consumed together with the layer above them.
        /// </summary>
        private void RouteEdges(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            IList<Edge> polylineEdges = new List<Edge>(120);
            double offset = 0.0;
            // The abort controller's time budget controls the channel's time limit and its size
            // limits.
            LayoutAbortController abortController = graph.Context.LayoutAbortController;
            SelfLoopSegmentPlacer channel = new SelfLoopSegmentPlacer(snapper, abortController);
            // An unlimited budget is passed on unchanged; otherwise the remaining time is split
            // evenly over the layers, for example 600 ms over 6 layers gives 100 ms per channel.
            TimeSpan maximumDuration = abortController.timeToStopTime();
            if (maximumDuration == TimeSpan.MaxValue)
            {
                channel.F7i6(maximumDuration);
            }
            else
            {
                // The layer count is the divisor here, since each layer opens one channel.
                channel.F7i6(TimeSpan.FromMilliseconds(maximumDuration.TotalMilliseconds / layers.Count));
            }

            // With less than 10 ms left, the three limits are set to 0; otherwise they are
            // unlimited until the options below or the abort check later lower them.
            if (abortController.timeBudgetLeftMillies() < 10L)
            {
                channel.M7i4(0);
                channel.M7SW(0);
                channel.l7S7(0);
            }
            else
            {
                channel.M7i4(int.MaxValue);
                channel.M7SW(int.MaxValue);
                channel.l7S7(int.MaxValue);
            }

            // Explicit options override the budget-based values; each entry must be a boxed double
            // for the duration and a boxed int for the limits, or the casts throw
            // InvalidCastException.
            if (options != null)
            {
                // The option value is read as milliseconds.
                if (options["ChannelRouter.maximalConstraintSimplexDuration"] is IConvertible duration)
                {
                    channel.F7i6(TimeSpan.FromMilliseconds((double)duration));
                }

                if (options["ChannelRouter.segmentMisgraphEdgeLimit"] is IConvertible edgeLimit)
                {
                    channel.M7i4((int)edgeLimit);
                }

                if (options["ChannelRouter.maxConstraintsCount"] is IConvertible constraintsCount)
                {
                    channel.l7S7((int)constraintsCount);
                }

                if (options["ChannelRouter.segmentMisGraphLimit"] is IConvertible graphLimit)
                {
                    channel.M7SW((int)graphLimit);
                }
            }

            // Maps every direct same-layer edge to the distance node that reserved room for it,
            // read from the k7Zn array of each node's DistanceNodeContext; sameLayerRouter.i7bX
            // uses the map when adding same-layer geometry to lowerBorder.
            DefaultingHashMap<Edge, Node> directEdgeNodes = new DefaultingHashMap<Edge, Node>();
            foreach (Node directNode in directSameLayerNodes)
            {
                DistanceNodeContext directContext = (DistanceNodeContext)context.GetNodeContext(directNode);
                // An edge listed by two distance nodes keeps the later one.
                for (int i = 0; i < directContext.k7Zn.Length; i++)
                {
                    Edge key = directContext.k7Zn[i];
                    directEdgeNodes[key] = directNode;
                }
            }

            // Rebuilt per run and dropped at the end of RouteEdges, so UpdateRequiredExtraDistance
            // can only use it during routing.
            originalEdgeMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
            foreach (Node node in graph.Nodes)
            {
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                // Only edges leaving a real node, a group proxy or a side proxy are chain starts;
                // edges to source or target group nodes are left out.
                if (IsRegularOrGroupProxy(nodeContext) || nodeContext.Type == HierarchicalLayoutNodeType.SideProxy)
                {
                    foreach (Edge outEdge in node.OutEdges)
                    {
                        Node target = outEdge.Target;
                        HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
                        // Edges into group nodes are skipped, so such edges do not become the
                        // mapped first segment.
                        if (targetContext.Type != HierarchicalLayoutNodeType.SourceGroupNode && targetContext.Type != HierarchicalLayoutNodeType.TargetGroupNode)
                        {
                            // A chain piece is stored under its original edge, so any later piece
                            // of the same chain can look up where the chain began; an edge without
                            // an associated edge maps to itself.
                            Edge associatedEdge = context.GetEdgeContext(outEdge).AssociatedEdge;
                            if (associatedEdge != null)
                            {
                                originalEdgeMap[associatedEdge] = outEdge;
                            }
                            else
                            {
                                originalEdgeMap[outEdge] = outEdge;
                            }
                        }
                    }
                }
            }

            channel.O7it(0.0);
            // Starts as a line over all x at the lowest possible value, meaning nothing lies below
            // yet; later MergeWithMax calls raise it as nodes and segments are added.
            BorderLine lowerBorder = new BorderLine(double.MinValue, double.MaxValue, double.MinValue);
            // Computed once; when true, group layers are routed like ordinary layers.
            bool allGroupedPolyline = AllGroupedEdgesPolyline(graph, context);
            // Used by AddSegment to attach label candidates and by RouteChannel to restore label
            // node bounds.
            HierarchicalEdgeLabelHandler labelHelper = HierarchicalEdgeLabelHandler.GetHandler(graph);
            // layerIndex can also advance inside the body by one or two when group node layers are
            // consumed, so the loop does not visit those layers on its own.
            for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++)
            {
                HierarchicalLayoutLayer layer = layers[layerIndex];
                YList<Node> nodes = layer.Nodes;
                // Only the first layer builds a top outline here; for later layers the top outline
                // is the targetBorder built while handling the layer above.
                BorderLine upperBorder = new BorderLine(double.MinValue, double.MaxValue, double.MaxValue);
                // Bottom of the lowest node in the layer, or the top-most bottom when flipped;
                // RouteChannel uses it as the lower limit for polyline bundles without obstacles.
                double lowerExtent = (flipped ? double.MaxValue : double.MinValue);
                // Walks nodes from last to first; for each one the offset is rounded to the grid
                // and added to the node's y.
                for (ListCell<Node> cell = nodes.LastCell; cell != null; cell = cell.Previous)
                {
                    Node node = cell.Info;
                    NodeLayout layout = node.Layout;
                    // Rounding up keeps node positions on grid multiples; example: offset 23 with
                    // grid 10 becomes 30. Repeated rounding of the same value does not change it
                    // further.
                    offset = snapper.GetSmallestMultipleGreaterOrEqual(offset);
                    layout.SetLocation(layout.X, layout.Y + offset);
                    // The first layer has no channel above it whose outline would include its top
                    // side, so its top is merged here.
                    if (layerIndex == 0)
                    {
                        MergeNodeBorder(graph, context, upperBorder, node, layout, 0.0, true);
                    }

                    // Every node of the layer raises lowerBorder to at least its bottom plus
                    // spacing and insets, with offset 0 since the layout was already moved.
                    MergeNodeBorder(graph, context, lowerBorder, node, layout, 0.0, false);
                    lowerExtent = (flipped ? Math.Min(lowerExtent, layout.Y + layout.Height) : Math.Max(lowerExtent, layout.Y + layout.Height));
                }

                // The channel receives the outline of everything above the channel about to be
                // routed.
                channel.t7if(lowerBorder);
                // Extra work for the first layer: the space above it is routed as a channel of its
                // own, against the first layer's top outline, so same-layer edges, groups and rows
                // above the first layer are placed.
                if (layerIndex == 0)
                {
                    channel.v7ih(upperBorder);
                    sameLayerRouter.W7bL(graph, channel, layer, true, offset, layerHelper);
                    groupHandler.UpdateBorderLine(channel, layer, true, offset);
                    layerHelper.RegisterTabularGroups(channel, layer, context);
                    // A grid row boundary at the top of the first layer becomes a segment in the
                    // channel, with the row's top padding as distance.
                    currentRow = layer.Row;
                    if (currentRow != null)
                    {
                        // The row is registered as an item with the channel; after i7i5 its height
                        // is read back through C7ie.
                        channel.o7Qv(currentRow, 0.0, 0.0, currentRow.TopPadding, double.MinValue, false, double.MaxValue, false);
                    }

                    // i7i5 runs the channel for this top region before same-layer geometry and
                    // group borders are read back.
                    channel.i7i5();
                    sameLayerRouter.k7b8(graph, channel, layer, true, 0.0);
                    sameLayerRouter.i7bX(graph, lowerBorder, layer, 0.0, directEdgeNodes);
                    groupHandler.UpdateGroupBorderDistances(channel, layer, true, 0.0);
                    if (currentRow != null)
                    {
                        // The row's y as chosen by the channel becomes its position, and rows
                        // above it are stacked on top at their minimum heights.
                        double rowPosition = channel.C7ie(currentRow);
                        currentRow.Position = rowPosition;
                        PlaceRowsAbove(currentRow);
                        previousRow = currentRow;
                        // Nothing may be placed above the row's top later, so lowerBorder is
                        // raised to that y across all x.
                        lowerBorder.SetMaxValue(double.MinValue, double.MaxValue, rowPosition);
                    }
                }

                // X7QS is called once per layer before the new channel's items are registered.
                channel.X7QS();
                YList<PointD> portLocations = new YList<PointD>();
                // When Check reports true, the channel limits are lowered to at most 100, 20 and
                // 500 by comparing with the current values s7iC, J7Sd and z7Sg return.
                if (abortController.Check())
                {
                    channel.M7i4(Math.Min(channel.s7iC(), 100));
                    channel.M7SW(Math.Min(channel.J7Sd(), 20));
                    channel.l7S7(Math.Min(channel.z7Sg(), 500));
                }

                // Same-layer edges, group borders and tabular groups of the source layer's bottom
                // side are added to the channel.
                sameLayerRouter.W7bL(graph, channel, layer, false, offset, layerHelper);
                groupHandler.UpdateBorderLine(channel, layer, false, offset);
                layerHelper.RegisterTabularGroups(channel, layer, context);
                // Highest point of the lower outline, rounded up to the grid; group nodes without
                // a group segment are centered at this y.
                double channelTop = snapper.GetSmallestMultipleGreaterOrEqual(lowerBorder.MaxValue);
                channel.V7ib(channelTop);
                // Polyline edges are collected per channel, so the list is reset for each layer.
                polylineEdges.Clear();
                // Every layer but the last opens a channel to the next layer; the last layer only
                // closes its row and bottom-side geometry in the else branch.
                if (layerIndex < layers.Count - 1)
                {
                    HierarchicalLayoutLayer nextLayer = layers[layerIndex + 1];
                    double extraDistance = 0.0;
                    HierarchicalLayoutLayer secondNextLayer;
                    // The layer after next is only needed when the next layer holds source group
                    // nodes, to see if target group nodes follow.
                    if (layerIndex < layers.Count - 2)
                    {
                        secondNextLayer = layers[layerIndex + 2];
                    }
                    else
                    {
                        secondNextLayer = null;
                    }

                    bool hasSourceGroupLayer;
                    bool hasTargetGroupLayer;
                    // When every grouped edge is a polyline, group layers are not treated
                    // specially and are routed as ordinary target layers.
                    if (allGroupedPolyline)
                    {
                        hasSourceGroupLayer = (hasTargetGroupLayer = false);
                    }
                    else
                    {
                        // Source group nodes followed by target group nodes form one bus between
                        // two real layers; a single group layer forms a bus on its own.
                        switch (nextLayer.Type)
                        {
                            case HierarchicalLayoutLayerType.SourceGroupNodes:
                                hasSourceGroupLayer = true;
                                hasTargetGroupLayer = secondNextLayer != null && secondNextLayer.Type == HierarchicalLayoutLayerType.TargetGroupNodes;
                                break;
                            case HierarchicalLayoutLayerType.TargetGroupNodes:
                                hasSourceGroupLayer = false;
                                hasTargetGroupLayer = true;
                                break;
                            default:
                                hasSourceGroupLayer = (hasTargetGroupLayer = false);
                                break;
                        }

                        // Skipping the group layers makes targetLayer the first layer after them.
                        // Example: layers A, S, T, B at index 0 with S and T group layers gives
                        // layerIndex 2 and targetLayer B. A group layer must be followed by
                        // another layer here, or layers[layerIndex + 1] is out of range.
                        if (hasSourceGroupLayer && hasTargetGroupLayer)
                        {
                            layerIndex += 2;
                        }
                        else if (hasSourceGroupLayer || hasTargetGroupLayer)
                        {
                            layerIndex++;
                        }
                    }

                    // Without group layers this is simply the next layer.
                    HierarchicalLayoutLayer targetLayer = layers[layerIndex + 1];
                    currentRow = null;
                    // A row change between the two layers becomes one more segment in the channel,
                    // so the row boundary is placed together with the edge segments.
                    if (RowsDiffer(layer, targetLayer))
                    {
                        currentRow = targetLayer.Row;
                        // The rows between the two rows must fit into the boundary gap at their
                        // minimum heights; previousRow is read here, so a preceding layer must
                        // have set it.
                        double rowGap = GetMinimumHeightBetween(previousRow, currentRow);
                        SelfLoopSegmentPlacer.SegmentData rowSegment = channel.o7Qv(currentRow, rowGap, previousRow.BottomPadding, currentRow.TopPadding, double.MinValue, false, double.MaxValue, true);
                        // The boundary cannot rise above the previous row's top plus its minimum
                        // height, so fynV and hynk both get that value.
                        rowSegment.fynV = previousRow.Position + previousRow.MinimumHeight;
                        rowSegment.hynk = rowSegment.fynV;
                    }

                    // Smallest y over the target layer's nodes after adding offset; RouteChannel
                    // uses it as the top limit for polyline bundles.
                    double targetTop = double.MaxValue;
                    BorderLine targetBorder = new BorderLine(double.MinValue, double.MaxValue, double.MaxValue);
                    for (ListCell<Node> cell = targetLayer.Nodes.LastCell; cell != null; cell = cell.Previous)
                    {
                        Node node = cell.Info;
                        // The target layer has not been moved by this offset yet, so offset is
                        // added here and passed to MergeNodeBorder.
                        targetTop = Math.Min(targetTop, node.Layout.Y + offset);
                        MergeNodeBorder(graph, context, targetBorder, node, node.Layout, offset, true);
                    }

                    channel.v7ih(targetBorder);
                    // Starts at the edge spacing minus lowerBorder.GetDistanceTo(targetBorder), or
                    // zero spacing between group connector layers. Example: a distance of 30 with
                    // spacing 10 gives -20, so an edge only pushes the layers apart once it needs
                    // more than 20 extra.
                    double minimumExtraDistance = 0.0 - lowerBorder.GetDistanceTo(targetBorder) + (IsGroupConnectorPair(layer.Type, nextLayer.Type) ? 0.0 : P77k());
                    sameLayerRouter.W7bL(graph, channel, targetLayer, true, offset, layerHelper);
                    groupHandler.UpdateBorderLine(channel, targetLayer, true, offset);
                    layerHelper.RegisterTabularGroups(channel, targetLayer, context);
                    bool hasPolylineEdges = false;
                    // Ordinary case: each out-edge of a real node of the source layer is one
                    // segment, one polyline or one vertical line.
                    if (!hasSourceGroupLayer && !hasTargetGroupLayer)
                    {
                        for (ListCell<Node> cell = nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node node = cell.Info;
                            // Nodes without out-edges add nothing to this channel.
                            if (node.FirstOutEdge == null)
                            {
                                continue;
                            }

                            // Group begin and end nodes are skipped for routing.
                            HierarchicalLayoutNodeType type = context.GetNodeContext(node).Type;
                            if (type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd)
                            {
                                continue;
                            }

                            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                            {
                                PointD sourceLocation = edge.SourcePortLocation;
                                PointD targetLocation = edge.TargetPortLocation;
                                // An edge whose ports share x needs no horizontal segment.
                                if (sourceLocation.X != targetLocation.X)
                                {
                                    // Polylines are bundled in RouteChannel; others become channel
                                    // segments, and both port x values are kept for label
                                    // placement.
                                    if (IsPolyline(context, edge))
                                    {
                                        polylineEdges.Add(edge);
                                        hasPolylineEdges = true;
                                    }
                                    else
                                    {
                                        AddSegment(graph, context, channel, edge, null, false, edge, edge, offset, sourceLocation, targetLocation, true, false, labelHelper);
                                        portLocations.Add(sourceLocation);
                                        portLocations.Add(targetLocation);
                                    }
                                }
                                else if (!IsPolyline(context, edge))
                                {
                                    // A vertical orthogonal edge only marks its x as occupied for
                                    // label placement; a vertical polyline just flags that
                                    // polylines exist, which turns off labels for this channel.
                                    portLocations.Add(sourceLocation);
                                }
                                else
                                {
                                    hasPolylineEdges = true;
                                }

                                // Every edge, vertical or not, can raise the extra distance when
                                // its minimum segment lengths do not fit into the current gap.
                                minimumExtraDistance = UpdateRequiredExtraDistance(context, channel, edge, edge, sourceLocation, targetLocation, offset, minimumExtraDistance);
                            }
                        }

                        // RouteChannel decides segment heights and polyline bends and returns how
                        // much farther the target layer must move down.
                        extraDistance += RouteChannel(graph, context, layer, lowerExtent, targetLayer, targetTop, channel, polylineEdges, offset, minimumExtraDistance, portLocations, hasPolylineEdges, labelHelper);
                        // Second pass over the same edges: reads back each segment's height and
                        // writes the bends.
                        for (ListCell<Node> cell = nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node node = cell.Info;
                            if (node.FirstOutEdge == null)
                            {
                                continue;
                            }

                            HierarchicalLayoutNodeType type = context.GetNodeContext(node).Type;
                            if (type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd)
                            {
                                continue;
                            }

                            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                            {
                                PointD sourceLocation = edge.SourcePortLocation;
                                PointD targetLocation = edge.TargetPortLocation;
                                // Vertical edges get no bends but still need nothing merged; only
                                // edges with a horizontal part affect lowerBorder.
                                if (sourceLocation.X != targetLocation.X)
                                {
                                    if (!IsPolyline(context, edge))
                                    {
                                        YList<MutablePoint> bends = GetBends(edge);
                                        // Octilinear segments get two 45-degree pieces joining the
                                        // port lines to the horizontal piece between Cyns and mynZ
                                        // at height Rynv; each piece's y change equals its x
                                        // change.
                                        if (IsOctilinear(context, edge))
                                        {
                                            SelfLoopSegmentPlacer.SegmentData segment = channel.GetSegmentData(edge);
                                            // NaN means the channel placed no height for this
                                            // segment, so the edge keeps no bends.
                                            if (!double.IsNaN(segment.Rynv))
                                            {
                                                // Example for the z7Q1 branch: source x 50, Cyns 30,
                                                // mynZ 10, target x 0 and Rynv 100 give bends
                                                // (50,80), (30,100), (10,100) and (0,110).
                                                if (segment.TynQ() == G7QE.z7Q1)
                                                {
                                                    bends.Add(new MutablePoint(sourceLocation.X, segment.Rynv - (sourceLocation.X - segment.Cyns)));
                                                    // When Cyns equals mynZ the two diagonals meet
                                                    // directly and the horizontal piece is omitted.
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.Cyns, segment.Rynv));
                                                        bends.Add(new MutablePoint(segment.mynZ, segment.Rynv));
                                                    }

                                                    // The end point drops below Rynv by the horizontal
                                                    // distance from mynZ to the target x.
                                                    bends.Add(new MutablePoint(targetLocation.X, segment.Rynv + (segment.mynZ - targetLocation.X)));
                                                }
                                                else
                                                {
                                                    // Other branch example: source x 0, mynZ 20, Cyns
                                                    // 40, target x 60, Rynv 100 give (0,80), (20,100),
                                                    // (40,100) and (60,120).
                                                    bends.Add(new MutablePoint(sourceLocation.X, segment.Rynv - (segment.mynZ - sourceLocation.X)));
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.mynZ, segment.Rynv));
                                                        bends.Add(new MutablePoint(segment.Cyns, segment.Rynv));
                                                    }

                                                    bends.Add(new MutablePoint(targetLocation.X, segment.Rynv + (targetLocation.X - segment.Cyns)));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Orthogonal edge: C7ie gives the segment's y, and the
                                            // edge gets two bends at that height above its two
                                            // ports.
                                            double segmentY = channel.C7ie(edge);
                                            if (!double.IsNaN(segmentY))
                                            {
                                                bends.Add(new MutablePoint(sourceLocation.X, segmentY));
                                                bends.Add(new MutablePoint(targetLocation.X, segmentY));
                                            }
                                        }
                                    }

                                    // The new bends, including polyline bends from RouteChannel,
                                    // raise lowerBorder so the next channel routes below them.
                                    MergeBendsIntoBorder(edge, lowerBorder);
                                }
                            }
                        }
                    }
                    else if (hasSourceGroupLayer && hasTargetGroupLayer)
                    {
                        // Both group layers: first the source group nodes are handled, each either
                        // a plain chain node or a bus node with an edge group id.
                        for (ListCell<Node> cell = nextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            // A null id means a degree-two node or a node without EdgeGroupId;
                            // such a node carries a normal edge passing through both group layers.
                            object groupId = GetEdgeGroupId(groupNode, context);
                            if (groupId == null)
                            {
                                // When the next node in the chain belongs to a group, the edge is
                                // handled as part of that group instead and skipped here.
                                Node targetNode = groupNode.FirstOutEdge.Target;
                                if (GetEdgeGroupId(targetNode, context) != null)
                                {
                                    continue;
                                }

                                Edge firstEdge = groupNode.FirstInEdge;
                                Edge lastEdge = targetNode.FirstOutEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                PointD targetLocation = lastEdge.TargetPortLocation;
                                // A chain through both group layers is routed as one edge from
                                // firstEdge's source port to lastEdge's target port.
                                if (sourceLocation.X != targetLocation.X)
                                {
                                    if (IsPolyline(context, firstEdge))
                                    {
                                        polylineEdges.Add(firstEdge);
                                        hasPolylineEdges = true;
                                    }
                                    else
                                    {
                                        AddSegment(graph, context, channel, firstEdge, null, false, firstEdge, lastEdge, offset, sourceLocation, targetLocation, true, false, labelHelper);
                                        portLocations.Add(sourceLocation);
                                        portLocations.Add(targetLocation);
                                    }
                                }
                                else if (!IsPolyline(context, firstEdge))
                                {
                                    portLocations.Add(sourceLocation);
                                }
                                else
                                {
                                    hasPolylineEdges = true;
                                }

                                // The chain's first and last pieces together define the span
                                // measured for extra distance.
                                minimumExtraDistance = UpdateRequiredExtraDistance(context, channel, firstEdge, lastEdge, sourceLocation, targetLocation, offset, minimumExtraDistance);
                                continue;
                            }

                            // For a grouped bus node, sourceBound and targetBound collect the
                            // limits from vertical connections at the bus center, and the matching
                            // limits hold the raw port bounds.
                            double sourceBound = double.MinValue;
                            double sourceLimit = double.MinValue;
                            double targetBound = double.MaxValue;
                            double targetLimit = double.MaxValue;
                            // Looks through the target group nodes this bus feeds and the real
                            // targets behind them.
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                Node targetGroupNode = outEdge.Target;
                                double centerX = targetGroupNode.Layout.CenterX;
                                for (Edge targetEdge = targetGroupNode.FirstOutEdge; targetEdge != null; targetEdge = targetEdge.Next)
                                {
                                    PointD targetLocation = targetEdge.TargetPortLocation;
                                    HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(targetEdge.Target);
                                    // Only real nodes and group proxies set limits; chain dummies
                                    // below are skipped.
                                    if (!IsRegularOrGroupProxy(targetContext))
                                    {
                                        continue;
                                    }

                                    // GetUpperBound lowers the port y for group proxies to the
                                    // group segment's Dynp.
                                    double upperBound = GetUpperBound(channel, targetContext, targetLocation.Y + offset);
                                    // A target directly below the bus's target group node needs
                                    // its last segment length and top inset between the bus and
                                    // its port; example: port at 300, segment 15, inset 2 limits
                                    // the bus to 283.
                                    if (centerX == targetLocation.X)
                                    {
                                        targetBound = Math.Min(targetBound, upperBound - GetMinimumSegmentLength(context, targetEdge, false) - targetContext.PortConstraint.Value.Top);
                                        targetLimit = Math.Min(targetBound, upperBound);
                                    }

                                    // Also ensures the edge's overall minimum length fits, raising
                                    // the required extra distance if not.
                                    minimumExtraDistance = Math.Max(minimumExtraDistance, GetMinimumLengthDeficit(context, targetEdge, upperBound));
                                }
                            }

                            // Segments run from each in-edge port to the bus center, which is
                            // where the group's edges meet.
                            PointD center = groupNode.Layout.Center;
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                PointD sourceLocation = inEdge.SourcePortLocation;
                                portLocations.Add(sourceLocation);
                                // A source port not above the center needs a horizontal segment in
                                // the group, attached to the upper side and with both ends
                                // required to be covered.
                                if (sourceLocation.X != center.X)
                                {
                                    // groupId makes the channel keep the group's segments
                                    // together; the bus position is then read back through r7i8.
                                    SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, inEdge, groupId, true, inEdge, inEdge, offset, sourceLocation, center, true, true, labelHelper);
                                    portLocations.Add(center);
                                    // The segment may not go below the limit from vertical
                                    // targets, so Dynp and Mynh are tightened to targetBound and
                                    // targetLimit.
                                    segment.Dynp = Math.Min(segment.Dynp, targetBound);
                                    segment.Mynh = Math.Min(segment.Mynh, targetLimit);
                                    continue;
                                }

                                // A source right above the center forces the bus below its first
                                // segment length and bottom inset.
                                HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(inEdge.Source);
                                if (IsRegularOrGroupProxy(sourceContext))
                                {
                                    double lowerBound = GetLowerBound(channel, sourceContext, sourceLocation.Y);
                                    // Example: lower bound 100, first segment 10 and inset 3 give
                                    // sourceBound 113.
                                    sourceBound = Math.Max(sourceBound, lowerBound + GetMinimumSegmentLength(context, inEdge, true) + sourceContext.PortConstraint.Value.Bottom);
                                    sourceLimit = Math.Max(sourceBound, lowerBound);
                                }
                            }

                            // A fresh object per bus groups the outgoing segments of this node
                            // only, separate from the incoming group.
                            object innerGroupId = new object();
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                Node targetNode = outEdge.Target;
                                object targetGroupId = GetEdgeGroupId(targetNode, context);
                                // Target without group id: the segment runs from the bus center to
                                // the final target port, bounded below by sourceBound and
                                // sourceLimit.
                                if (targetGroupId == null)
                                {
                                    Edge lastEdge = targetNode.FirstOutEdge;
                                    PointD targetLocation = lastEdge.TargetPortLocation;
                                    portLocations.Add(targetLocation);
                                    if (targetLocation.X != center.X)
                                    {
                                        // The last edge of the chain is passed so the target
                                        // bounds come from the real target node.
                                        SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, outEdge, innerGroupId, true, outEdge, lastEdge, offset, center, targetLocation, true, false, labelHelper);
                                        portLocations.Add(center);
                                        // Overwrites the lower limits with the bus's source
                                        // bounds, so the outgoing segment stays below sources
                                        // standing over the bus.
                                        segment.fynV = sourceBound;
                                        segment.hynk = sourceLimit;
                                    }
                                }
                                else
                                {
                                    PointD targetCenter = targetNode.Layout.Center;
                                    portLocations.Add(targetCenter);
                                    if (center.X != targetCenter.X)
                                    {
                                        // Both ends in the same group: the segment belongs to the
                                        // same group as the incoming ones.
                                        if (targetGroupId.Equals(groupId))
                                        {
                                            AddSegment(graph, context, channel, outEdge, groupId, true, outEdge, outEdge, offset, center, targetCenter, true, false, labelHelper);
                                            continue;
                                        }

                                        // Different groups: the connection is an independent
                                        // segment without group.
                                        AddSegment(graph, context, channel, outEdge, null, true, outEdge, outEdge, offset, center, targetCenter, true, false, labelHelper);
                                        portLocations.Add(center);
                                    }
                                }
                            }
                        }

                        // Then the target group nodes after the bus: incoming pieces from
                        // ungrouped sources and outgoing pieces to targets.
                        for (ListCell<Node> cell = secondNextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            object groupId = GetEdgeGroupId(groupNode, context);
                            if (groupId == null)
                            {
                                continue;
                            }

                            // Collects the lowest y a segment of this group may use, from sources
                            // standing directly above their source group node's center.
                            double sourceBound = double.MinValue;
                            double sourceLimit = double.MinValue;
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                Node sourceGroupNode = inEdge.Source;
                                PointD sourceCenter = sourceGroupNode.Layout.Center;
                                for (Edge sourceEdge = sourceGroupNode.FirstInEdge; sourceEdge != null; sourceEdge = sourceEdge.NextLinked)
                                {
                                    PointD sourceLocation = sourceEdge.SourcePortLocation;
                                    HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(sourceEdge.Source);
                                    // Only vertical connections from real nodes or group proxies
                                    // constrain the bus.
                                    if (sourceLocation.X == sourceCenter.X && IsRegularOrGroupProxy(sourceContext))
                                    {
                                        double lowerBound = GetLowerBound(channel, sourceContext, sourceLocation.Y);
                                        sourceBound = Math.Max(sourceBound, lowerBound + GetMinimumSegmentLength(context, sourceEdge, true) + sourceContext.PortConstraint.Value.Bottom);
                                        sourceLimit = Math.Max(sourceBound, lowerBound);
                                    }
                                }
                            }

                            // Limits from targets directly below the target group node's center,
                            // used for the incoming segments.
                            double targetBound = double.MaxValue;
                            double targetLimit = double.MaxValue;
                            PointD center = groupNode.Layout.Center;
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                PointD targetLocation = outEdge.TargetPortLocation;
                                portLocations.Add(targetLocation);
                                // A target not below the center needs a segment from the center to
                                // the target port, on the lower side of the channel, grouped by
                                // groupId.
                                if (center.X != targetLocation.X)
                                {
                                    // upperSide false places the segment relative to the target
                                    // layer's side.
                                    SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, outEdge, groupId, true, outEdge, outEdge, offset, center, targetLocation, false, false, labelHelper);
                                    portLocations.Add(center);
                                    // Raised rather than overwritten, keeping any tighter lower
                                    // bound AddSegment already set.
                                    segment.fynV = Math.Max(segment.fynV, sourceBound);
                                    segment.hynk = Math.Max(segment.hynk, sourceLimit);
                                    continue;
                                }

                                HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(outEdge.Target);
                                if (IsRegularOrGroupProxy(targetContext))
                                {
                                    double upperBound = GetUpperBound(channel, targetContext, targetLocation.Y + offset);
                                    targetBound = Math.Min(targetBound, upperBound - GetMinimumSegmentLength(context, outEdge, false) - targetContext.PortConstraint.Value.Top);
                                    targetLimit = Math.Min(targetBound, upperBound);
                                }
                            }

                            // A fresh id keeps incoming chains from ungrouped sources together per
                            // target group node.
                            object innerGroupId = new object();
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                Node sourceNode = inEdge.Source;
                                // Sources that carry a group id were already routed as part of
                                // their own group above.
                                if (GetEdgeGroupId(sourceNode, context) != null)
                                {
                                    continue;
                                }

                                Edge firstEdge = sourceNode.FirstInEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                portLocations.Add(sourceLocation);
                                if (sourceLocation.X != center.X)
                                {
                                    // Spans from the chain's original source port to this group
                                    // node's center; firstEdge supplies the source bounds and
                                    // inEdge the target.
                                    SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, firstEdge, innerGroupId, true, firstEdge, inEdge, offset, sourceLocation, center, true, false, labelHelper);
                                    portLocations.Add(center);
                                    segment.Dynp = targetBound;
                                    segment.Mynh = targetLimit;
                                }
                            }
                        }

                        // Routes the combined channel of both group layers at once.
                        extraDistance += RouteChannel(graph, context, layer, lowerExtent, targetLayer, targetTop, channel, polylineEdges, offset, minimumExtraDistance, portLocations, hasPolylineEdges, labelHelper);
                        // Places nodes of both group layers from the channel's result and sets
                        // port locations so edges meet the chosen heights.
                        for (ListCell<Node> cell = nextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            double centerX = groupNode.Layout.CenterX;
                            object groupId = GetEdgeGroupId(groupNode, context);
                            if (groupId == null)
                            {
                                // Chain through a source group node into a grouped target group
                                // node: only the chain node is centered at channelTop.
                                Edge middleEdge = groupNode.FirstOutEdge;
                                Node targetNode = middleEdge.Target;
                                if (GetEdgeGroupId(targetNode, context) != null)
                                {
                                    // Without a segment of its own, the node sits at the top of
                                    // the channel.
                                    groupNode.Layout.SetCenter(centerX, channelTop);
                                    continue;
                                }

                                Edge firstEdge = groupNode.FirstInEdge;
                                Edge lastEdge = targetNode.FirstOutEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                PointD targetLocation = lastEdge.TargetPortLocation;
                                // Orthogonal chains, and vertical ones of any style, are resolved
                                // here; polyline chains with a horizontal part already got bends
                                // in RouteChannel.
                                if (!IsPolyline(context, firstEdge) || sourceLocation.X == targetLocation.X)
                                {
                                    // Both chain dummies move to the channel top, above their own
                                    // ports.
                                    groupNode.Layout.SetCenter(sourceLocation.X, channelTop);
                                    targetNode.Layout.SetCenter(targetLocation.X, channelTop);
                                    if (sourceLocation.X != targetLocation.X)
                                    {
                                        // The segment's y is Rynv; NaN leaves the ports where they
                                        // were.
                                        SelfLoopSegmentPlacer.SegmentData segment = channel.GetSegmentData(firstEdge);
                                        double segmentY = segment.Rynv;
                                        if (!double.IsNaN(segmentY))
                                        {
                                            // With Iyn0 set the chain gets octilinear bends on
                                            // firstEdge and both dummies' ports meet at endY below
                                            // the segment.
                                            if (segment.Iyn0)
                                            {
                                                YList<MutablePoint> bends = GetBends(firstEdge);
                                                double endY;
                                                if (sourceLocation.X < targetLocation.X)
                                                {
                                                    // Left-to-right example: source x 0, segment height
                                                    // 100, mynZ minus wynD of 20 puts the first bend at
                                                    // (0,80).
                                                    bends.Add(new MutablePoint(sourceLocation.X, segmentY - (segment.mynZ - segment.wynD)));
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.mynZ, segmentY));
                                                        bends.Add(new MutablePoint(segment.Cyns, segmentY));
                                                    }

                                                    endY = segmentY + (segment.oynj - segment.Cyns);
                                                }
                                                else
                                                {
                                                    bends.Add(new MutablePoint(sourceLocation.X, segmentY - (segment.oynj - segment.Cyns)));
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.Cyns, segmentY));
                                                        bends.Add(new MutablePoint(segment.mynZ, segmentY));
                                                    }

                                                    // endY is the y where the second diagonal reaches
                                                    // the target x, used as the meeting point of the two
                                                    // chain pieces.
                                                    endY = segmentY + (segment.mynZ - segment.wynD);
                                                }

                                                // Both pieces meet at the same point, so the drawn
                                                // path stays continuous.
                                                firstEdge.TargetPortLocation = new PointD(targetLocation.X, endY);
                                                lastEdge.SourcePortLocation = new PointD(targetLocation.X, endY);
                                                MergeBendsIntoBorder(firstEdge, lowerBorder);
                                            }
                                            else
                                            {
                                                // Orthogonal chain: the first piece ends above the
                                                // source port and the last piece starts above the
                                                // target port at the segment height, so the
                                                // horizontal part runs between the two dummies.
                                                firstEdge.TargetPortLocation = new PointD(sourceLocation.X, segmentY);
                                                lastEdge.SourcePortLocation = new PointD(targetLocation.X, segmentY);
                                                // The horizontal part blocks the space it covers for
                                                // the next channel.
                                                lowerBorder.MergeWithMax(new BorderLine(Math.Min(sourceLocation.X, targetLocation.X), Math.Max(sourceLocation.X, targetLocation.X), segmentY));
                                            }
                                        }
                                    }

                                    // The middle edge is reattached to the new ends so it runs
                                    // along the horizontal part.
                                    middleEdge.SourcePortLocation = firstEdge.TargetPortLocation;
                                    middleEdge.TargetPortLocation = targetNode.FirstOutEdge.SourcePortLocation;
                                }
                                else if (flipped)
                                {
                                    // Polyline chains in a flipped layout still add their bends to
                                    // lowerBorder.
                                    MergeBendsIntoBorder(firstEdge, lowerBorder);
                                }

                                continue;
                            }

                            // Starts at channelTop and drops to the highest segment used by this
                            // group's outgoing edges.
                            double groupTop = channelTop;
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                Node targetNode = outEdge.Target;
                                object targetGroupId = GetEdgeGroupId(targetNode, context);
                                // Outgoing to an ungrouped chain: the chain node moves to the
                                // segment height, and the edge's ports are set so the piece runs
                                // horizontally at that height.
                                if (targetGroupId == null)
                                {
                                    PointD targetLocation = targetNode.FirstOutEdge.TargetPortLocation;
                                    targetNode.Layout.SetCenter(centerX, channelTop);
                                    if (targetLocation.X != centerX)
                                    {
                                        // NaN from C7ie means no height was placed, so the chain
                                        // node stays at channelTop.
                                        double segmentY = channel.C7ie(outEdge);
                                        if (!double.IsNaN(segmentY))
                                        {
                                            // groupTop keeps the smallest segment y, which is the
                                            // highest point among them.
                                            groupTop = Math.Min(groupTop, segmentY);
                                            targetNode.Layout.SetCenter(centerX, segmentY);
                                            // The edge ends at the bus center, at the segment
                                            // height.
                                            outEdge.TargetPortLocation = new PointD(centerX, segmentY);
                                            targetNode.FirstOutEdge.SourcePortLocation = new PointD(targetLocation.X, segmentY);
                                            lowerBorder.MergeWithMax(new BorderLine(Math.Min(targetLocation.X, centerX), Math.Max(targetLocation.X, centerX), segmentY));
                                        }
                                    }

                                    continue;
                                }

                                // Target group node of another group or of this one: it moves to
                                // the channel top, keeping its x.
                                double targetCenterX = targetNode.Layout.CenterX;
                                targetNode.Layout.SetCenter(targetCenterX, channelTop);
                                // Only links to a different group with different x get explicit
                                // bends; links within the same group share the bus and need none.
                                if (!targetGroupId.Equals(groupId) && centerX != targetCenterX)
                                {
                                    double segmentY = channel.C7ie(outEdge);
                                    if (!double.IsNaN(segmentY))
                                    {
                                        groupTop = Math.Min(groupTop, segmentY);
                                        YList<MutablePoint> bends = GetBends(outEdge);
                                        bends.Add(new MutablePoint(centerX, segmentY));
                                        bends.Add(new MutablePoint(targetCenterX, segmentY));
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(targetCenterX, centerX), Math.Max(targetCenterX, centerX), segmentY));
                                    }
                                }
                            }

                            // Placed at the highest outgoing segment first; a group position known
                            // to the channel overrides this below.
                            groupNode.Layout.SetCenter(centerX, groupTop);
                            // r7Qk tells whether the channel placed groupId; r7i8 then gives the
                            // bus height.
                            if (channel.r7Qk(groupId))
                            {
                                // The bus node and the ends of all incoming edges move to that
                                // height.
                                double groupY = channel.r7i8(groupId);
                                groupNode.Layout.SetCenter(centerX, groupY);
                                for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                                {
                                    PointD sourceLocation = inEdge.SourcePortLocation;
                                    if (sourceLocation.X != centerX)
                                    {
                                        double segmentY = channel.C7ie(inEdge);
                                        // An incoming edge without its own segment height ends at
                                        // the bus height.
                                        if (double.IsNaN(segmentY))
                                        {
                                            segmentY = groupY;
                                        }

                                        // The incoming edge ends above its source port at the
                                        // segment height, with the horizontal part merged into
                                        // lowerBorder.
                                        inEdge.TargetPortLocation = new PointD(sourceLocation.X, segmentY);
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(sourceLocation.X, centerX), Math.Max(sourceLocation.X, centerX), segmentY));
                                    }
                                    else
                                    {
                                        // A vertical incoming edge ends at the bus height.
                                        inEdge.TargetPortLocation = new PointD(sourceLocation.X, groupY);
                                    }
                                }
                            }
                        }

                        // Target group nodes: place the group at its bus height or at channelTop,
                        // then attach outgoing and incoming edges.
                        for (ListCell<Node> cell = secondNextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            object groupId = GetEdgeGroupId(groupNode, context);
                            if (groupId == null)
                            {
                                continue;
                            }

                            double centerX = groupNode.Layout.CenterX;
                            // The group's outgoing edges start at the bus height, or at their own
                            // segment height when they need a horizontal part.
                            if (channel.r7Qk(groupId))
                            {
                                double groupY = channel.r7i8(groupId);
                                groupNode.Layout.SetCenter(centerX, groupY);
                                for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                                {
                                    PointD targetLocation = outEdge.TargetPortLocation;
                                    if (targetLocation.X != centerX)
                                    {
                                        double segmentY = channel.C7ie(outEdge);
                                        // The edge starts above its target port at the segment
                                        // height, so the rest of it runs straight down.
                                        outEdge.SourcePortLocation = new PointD(targetLocation.X, segmentY);
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(targetLocation.X, centerX), Math.Max(targetLocation.X, centerX), segmentY));
                                    }
                                    else
                                    {
                                        // A target directly below the center starts at the bus
                                        // height.
                                        outEdge.SourcePortLocation = new PointD(targetLocation.X, groupY);
                                    }
                                }
                            }
                            else
                            {
                                // Without a placed group the node stays at the channel top.
                                groupNode.Layout.SetCenter(centerX, channelTop);
                            }

                            // Incoming chains from ungrouped sources end at this group node.
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                Node sourceNode = inEdge.Source;
                                if (GetEdgeGroupId(sourceNode, context) != null)
                                {
                                    continue;
                                }

                                Edge firstEdge = sourceNode.FirstInEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                // Chain whose source port is not above the center: the chain gets
                                // a horizontal part at its segment height.
                                if (sourceLocation.X != centerX)
                                {
                                    double segmentY = channel.C7ie(firstEdge);
                                    if (!double.IsNaN(segmentY))
                                    {
                                        // The first piece ends above the source port and the
                                        // incoming edge starts at the group center, both at the
                                        // segment height.
                                        firstEdge.TargetPortLocation = new PointD(sourceLocation.X, segmentY);
                                        inEdge.SourcePortLocation = new PointD(centerX, segmentY);
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(sourceLocation.X, centerX), Math.Max(sourceLocation.X, centerX), segmentY));
                                    }
                                }
                                else
                                {
                                    // A vertical chain just moves its dummy to the channel top
                                    // above the center.
                                    sourceNode.Layout.SetCenter(centerX, channelTop);
                                }
                            }
                        }
                    }
                    else if (hasSourceGroupLayer)
                    {
                        // Only source group nodes follow: edges from the source layer meet at
                        // buses in the next layer and continue to the target layer.
                        for (ListCell<Node> cell = nextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            object groupId = GetEdgeGroupId(groupNode, context);
                            if (groupId == null)
                            {
                                // Chain node without group id: treated as one edge from the real
                                // source to the next target.
                                Edge firstEdge = groupNode.FirstInEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                Edge lastEdge = groupNode.FirstOutEdge;
                                PointD targetLocation = lastEdge.TargetPortLocation;
                                if (sourceLocation.X != targetLocation.X)
                                {
                                    if (IsPolyline(context, firstEdge))
                                    {
                                        polylineEdges.Add(firstEdge);
                                        hasPolylineEdges = true;
                                    }
                                    else
                                    {
                                        AddSegment(graph, context, channel, firstEdge, null, false, firstEdge, lastEdge, offset, sourceLocation, targetLocation, true, false, labelHelper);
                                        portLocations.Add(sourceLocation);
                                        portLocations.Add(targetLocation);
                                    }
                                }
                                else if (!IsPolyline(context, firstEdge))
                                {
                                    portLocations.Add(sourceLocation);
                                }
                                else
                                {
                                    hasPolylineEdges = true;
                                }

                                minimumExtraDistance = UpdateRequiredExtraDistance(context, channel, firstEdge, lastEdge, sourceLocation, targetLocation, offset, minimumExtraDistance);
                                continue;
                            }

                            // Same bound collection as in the two-layer case, for a bus sitting in
                            // the source group layer.
                            double sourceBound = double.MinValue;
                            double sourceLimit = double.MinValue;
                            double targetBound = double.MaxValue;
                            double targetLimit = double.MaxValue;
                            PointD center = groupNode.Layout.Center;
                            // Targets directly below the bus center restrict how low the bus may
                            // go, and every real target can raise the required extra distance.
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                PointD targetLocation = outEdge.TargetPortLocation;
                                HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(outEdge.Target);
                                // Computed before the type test, since GetUpperBound returns the
                                // plain y for nodes that are not group proxies.
                                double upperBound = GetUpperBound(channel, targetContext, targetLocation.Y + offset);
                                if (IsRegularOrGroupProxy(targetContext))
                                {
                                    if (center.X == targetLocation.X)
                                    {
                                        targetBound = Math.Min(targetBound, upperBound - GetMinimumSegmentLength(context, outEdge, false) - targetContext.PortConstraint.Value.Top);
                                        targetLimit = Math.Min(targetBound, upperBound);
                                    }

                                    // Minimum length is checked for every real or group proxy
                                    // target, vertical or not.
                                    minimumExtraDistance = Math.Max(minimumExtraDistance, GetMinimumLengthDeficit(context, outEdge, upperBound));
                                }
                            }

                            // Incoming edges to the bus: non-vertical ones get grouped segments,
                            // vertical ones raise sourceBound.
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                PointD sourceLocation = inEdge.SourcePortLocation;
                                portLocations.Add(sourceLocation);
                                if (sourceLocation.X != center.X)
                                {
                                    SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, inEdge, groupId, true, inEdge, inEdge, offset, sourceLocation, center, true, false, labelHelper);
                                    portLocations.Add(center);
                                    // Tightened by Math.Min so a stricter value from AddSegment
                                    // stays.
                                    segment.Dynp = Math.Min(segment.Dynp, targetBound);
                                    segment.Mynh = Math.Min(segment.Mynh, targetLimit);
                                    continue;
                                }

                                HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(inEdge.Source);
                                if (IsRegularOrGroupProxy(sourceContext))
                                {
                                    double lowerBound = GetLowerBound(channel, sourceContext, sourceLocation.Y);
                                    sourceBound = Math.Max(sourceBound, lowerBound + GetMinimumSegmentLength(context, inEdge, true) + sourceContext.PortConstraint.Value.Bottom);
                                    sourceLimit = Math.Max(sourceBound, lowerBound);
                                }
                            }

                            // Outgoing segments of this bus share a fresh id, so they are placed
                            // together but apart from the incoming group.
                            object innerGroupId = new object();
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                PointD targetLocation = outEdge.TargetPortLocation;
                                portLocations.Add(targetLocation);
                                if (targetLocation.X != center.X)
                                {
                                    // upperSide false: the outgoing segment belongs to the lower
                                    // part of the channel.
                                    SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, outEdge, innerGroupId, true, outEdge, outEdge, offset, center, targetLocation, false, false, labelHelper);
                                    portLocations.Add(center);
                                    // Overwritten with the bus source limits, so outgoing segments
                                    // stay below sources above the center.
                                    segment.fynV = sourceBound;
                                    segment.hynk = sourceLimit;
                                }
                            }
                        }

                        // Routes the channel spanning the source group layer.
                        extraDistance += RouteChannel(graph, context, layer, lowerExtent, targetLayer, targetTop, channel, polylineEdges, offset, minimumExtraDistance, portLocations, hasPolylineEdges, labelHelper);
                        // Places source group nodes from the result, in the same way as the
                        // two-layer case.
                        for (ListCell<Node> cell = nextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            object groupId = GetEdgeGroupId(groupNode, context);
                            if (groupId == null)
                            {
                                Edge firstEdge = groupNode.FirstInEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                Edge lastEdge = groupNode.FirstOutEdge;
                                PointD targetLocation = lastEdge.TargetPortLocation;
                                // Orthogonal or vertical chains are resolved here; polyline chains
                                // with a horizontal part already have bends from RouteChannel.
                                if (!IsPolyline(context, firstEdge) || sourceLocation.X == targetLocation.X)
                                {
                                    groupNode.Layout.SetCenter(sourceLocation.X, channelTop);
                                    if (sourceLocation.X != targetLocation.X)
                                    {
                                        // Segment read from firstEdge, the edge it was registered
                                        // for in this branch.
                                        SelfLoopSegmentPlacer.SegmentData segment = channel.GetSegmentData(firstEdge);
                                        double segmentY = segment.Rynv;
                                        if (!double.IsNaN(segmentY))
                                        {
                                            // Octilinear chain: same bend construction as in the
                                            // two-layer case, ending both edges at endY.
                                            if (segment.Iyn0)
                                            {
                                                YList<MutablePoint> bends = GetBends(firstEdge);
                                                double endY;
                                                if (sourceLocation.X < targetLocation.X)
                                                {
                                                    bends.Add(new MutablePoint(sourceLocation.X, segmentY - (segment.mynZ - segment.wynD)));
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.mynZ, segmentY));
                                                        bends.Add(new MutablePoint(segment.Cyns, segmentY));
                                                    }

                                                    endY = segmentY + (segment.oynj - segment.Cyns);
                                                }
                                                else
                                                {
                                                    bends.Add(new MutablePoint(sourceLocation.X, segmentY - (segment.oynj - segment.Cyns)));
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.Cyns, segmentY));
                                                        bends.Add(new MutablePoint(segment.mynZ, segmentY));
                                                    }

                                                    endY = segmentY + (segment.mynZ - segment.wynD);
                                                }

                                                firstEdge.TargetPortLocation = new PointD(targetLocation.X, endY);
                                                lastEdge.SourcePortLocation = new PointD(targetLocation.X, endY);
                                                MergeBendsIntoBorder(firstEdge, lowerBorder);
                                            }
                                            else
                                            {
                                                // Orthogonal chain: the horizontal part runs at the
                                                // segment height between the two port x values.
                                                firstEdge.TargetPortLocation = new PointD(sourceLocation.X, segmentY);
                                                lastEdge.SourcePortLocation = new PointD(targetLocation.X, segmentY);
                                                lowerBorder.MergeWithMax(new BorderLine(Math.Min(sourceLocation.X, targetLocation.X), Math.Max(sourceLocation.X, targetLocation.X), segmentY));
                                            }
                                        }
                                    }
                                }
                                else if (flipped)
                                {
                                    // Polyline bends are merged only when flipped.
                                    MergeBendsIntoBorder(firstEdge, lowerBorder);
                                }

                                continue;
                            }

                            // Grouped bus node: position from the channel or channelTop, then
                            // attach incoming and outgoing edges.
                            double centerX = groupNode.Layout.CenterX;
                            // r7Qk false means no group position was placed, so the node goes to
                            // channelTop.
                            if (channel.r7Qk(groupId))
                            {
                                double groupY = channel.r7i8(groupId);
                                groupNode.Layout.SetCenter(centerX, groupY);
                                for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                                {
                                    PointD sourceLocation = inEdge.SourcePortLocation;
                                    if (sourceLocation.X != centerX)
                                    {
                                        double segmentY = channel.C7ie(inEdge);
                                        if (double.IsNaN(segmentY))
                                        {
                                            segmentY = groupY;
                                        }

                                        inEdge.TargetPortLocation = new PointD(sourceLocation.X, segmentY);
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(sourceLocation.X, centerX), Math.Max(sourceLocation.X, centerX), segmentY));
                                    }
                                    else
                                    {
                                        inEdge.TargetPortLocation = new PointD(sourceLocation.X, groupY);
                                    }
                                }
                            }
                            else
                            {
                                groupNode.Layout.SetCenter(centerX, channelTop);
                            }

                            // Outgoing edges that need a horizontal part get two bends at their
                            // segment height, from the center to above the target.
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                PointD targetLocation = outEdge.TargetPortLocation;
                                if (targetLocation.X != centerX)
                                {
                                    // NaN means no segment was placed, and the edge is left
                                    // without bends.
                                    double segmentY = channel.C7ie(outEdge);
                                    if (!double.IsNaN(segmentY))
                                    {
                                        YList<MutablePoint> bends = GetBends(outEdge);
                                        bends.Add(new MutablePoint(centerX, segmentY));
                                        bends.Add(new MutablePoint(targetLocation.X, segmentY));
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(targetLocation.X, centerX), Math.Max(targetLocation.X, centerX), segmentY));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only target group nodes follow: edges from the source layer meet at
                        // buses just above the target layer.
                        for (ListCell<Node> cell = nextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            object groupId = GetEdgeGroupId(groupNode, context);
                            // Chain node without group id; here the segment is registered for
                            // lastEdge, and the read-back below uses lastEdge too.
                            if (groupId == null)
                            {
                                Edge firstEdge = groupNode.FirstInEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                Edge lastEdge = groupNode.FirstOutEdge;
                                PointD targetLocation = lastEdge.TargetPortLocation;
                                if (sourceLocation.X != targetLocation.X)
                                {
                                    if (IsPolyline(context, firstEdge))
                                    {
                                        polylineEdges.Add(firstEdge);
                                        hasPolylineEdges = true;
                                    }
                                    else
                                    {
                                        // The segment item is lastEdge while firstEdge and
                                        // lastEdge still give the span, so bounds come from the
                                        // real source and target.
                                        AddSegment(graph, context, channel, lastEdge, null, false, firstEdge, lastEdge, offset, sourceLocation, targetLocation, true, false, labelHelper);
                                        portLocations.Add(sourceLocation);
                                        portLocations.Add(targetLocation);
                                    }
                                }
                                else if (!IsPolyline(context, firstEdge))
                                {
                                    portLocations.Add(sourceLocation);
                                }
                                else
                                {
                                    hasPolylineEdges = true;
                                }

                                minimumExtraDistance = UpdateRequiredExtraDistance(context, channel, firstEdge, lastEdge, sourceLocation, targetLocation, offset, minimumExtraDistance);
                                continue;
                            }

                            // Grouped bus node: collect source limits from vertical sources,
                            // register outgoing segments, then incoming ones.
                            PointD center = groupNode.Layout.Center;
                            double sourceBound = double.MinValue;
                            double sourceLimit = double.MinValue;
                            // Sources straight above the center with real or group proxy type
                            // restrict how high the bus may go.
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                PointD sourceLocation = inEdge.SourcePortLocation;
                                HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(inEdge.Source);
                                if (sourceLocation.X == center.X && IsRegularOrGroupProxy(sourceContext))
                                {
                                    double lowerBound = GetLowerBound(channel, sourceContext, sourceLocation.Y);
                                    sourceBound = Math.Max(sourceBound, lowerBound + GetMinimumSegmentLength(context, inEdge, true) + sourceContext.PortConstraint.Value.Bottom);
                                    sourceLimit = Math.Max(sourceBound, lowerBound);
                                }
                            }

                            // Limits from vertical targets, applied to the incoming segments
                            // further down.
                            double targetBound = double.MaxValue;
                            double targetLimit = double.MaxValue;
                            for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                            {
                                PointD targetLocation = outEdge.TargetPortLocation;
                                portLocations.Add(targetLocation);
                                HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(outEdge.Target);
                                double upperBound = GetUpperBound(channel, targetContext, targetLocation.Y + offset);
                                // Non-vertical outgoing edges get grouped segments on the lower
                                // side, raised to the source limits.
                                if (center.X != targetLocation.X)
                                {
                                    SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, outEdge, groupId, true, outEdge, outEdge, offset, center, targetLocation, false, false, labelHelper);
                                    portLocations.Add(center);
                                    // Math.Max keeps any higher lower bound AddSegment already
                                    // set.
                                    segment.fynV = Math.Max(segment.fynV, sourceBound);
                                    segment.hynk = Math.Max(segment.hynk, sourceLimit);
                                }
                                else if (IsRegularOrGroupProxy(targetContext))
                                {
                                    // Here targetLimit is tightened by itself with upperBound.
                                    targetBound = Math.Min(targetBound, upperBound - GetMinimumSegmentLength(context, outEdge, false) - targetContext.PortConstraint.Value.Top);
                                    targetLimit = Math.Min(targetLimit, upperBound);
                                }

                                if (IsRegularOrGroupProxy(targetContext))
                                {
                                    minimumExtraDistance = Math.Max(minimumExtraDistance, GetMinimumLengthDeficit(context, outEdge, upperBound));
                                }
                            }

                            // Incoming segments share a fresh id, separate from the outgoing
                            // group.
                            object innerGroupId = new object();
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                PointD sourceLocation = inEdge.SourcePortLocation;
                                portLocations.Add(sourceLocation);
                                if (sourceLocation.X != center.X)
                                {
                                    // Incoming segments take the target limits directly.
                                    SelfLoopSegmentPlacer.SegmentData segment = AddSegment(graph, context, channel, inEdge, innerGroupId, true, inEdge, inEdge, offset, sourceLocation, center, true, false, labelHelper);
                                    portLocations.Add(center);
                                    segment.Dynp = targetBound;
                                    segment.Mynh = targetLimit;
                                }
                            }
                        }

                        // Routes the channel spanning the target group layer.
                        extraDistance += RouteChannel(graph, context, layer, lowerExtent, targetLayer, targetTop, channel, polylineEdges, offset, minimumExtraDistance, portLocations, hasPolylineEdges, labelHelper);
                        // Places target group nodes from the result and attaches their edges.
                        for (ListCell<Node> cell = nextLayer.Nodes.FirstCell; cell != null; cell = cell.Next)
                        {
                            Node groupNode = cell.Info;
                            if (groupHandler.IsBorderNode(groupNode))
                            {
                                continue;
                            }

                            object groupId = GetEdgeGroupId(groupNode, context);
                            if (groupId == null)
                            {
                                Edge lastEdge = groupNode.FirstOutEdge;
                                PointD targetLocation = lastEdge.TargetPortLocation;
                                Edge firstEdge = groupNode.FirstInEdge;
                                PointD sourceLocation = firstEdge.SourcePortLocation;
                                // Uses lastEdge for the style test and the segment read-back,
                                // matching the registration above.
                                if (!IsPolyline(context, lastEdge) || sourceLocation.X == targetLocation.X)
                                {
                                    groupNode.Layout.SetCenter(sourceLocation.X, channelTop);
                                    if (sourceLocation.X != targetLocation.X)
                                    {
                                        SelfLoopSegmentPlacer.SegmentData segment = channel.GetSegmentData(lastEdge);
                                        double segmentY = segment.Rynv;
                                        if (!double.IsNaN(segmentY))
                                        {
                                            if (segment.Iyn0)
                                            {
                                                // Bends still go on firstEdge, the piece from the
                                                // source layer into the group layer.
                                                YList<MutablePoint> bends = GetBends(firstEdge);
                                                double endY;
                                                if (sourceLocation.X < targetLocation.X)
                                                {
                                                    bends.Add(new MutablePoint(sourceLocation.X, segmentY - (segment.mynZ - segment.wynD)));
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.mynZ, segmentY));
                                                        bends.Add(new MutablePoint(segment.Cyns, segmentY));
                                                    }

                                                    endY = segmentY + (segment.oynj - segment.Cyns);
                                                }
                                                else
                                                {
                                                    bends.Add(new MutablePoint(sourceLocation.X, segmentY - (segment.oynj - segment.Cyns)));
                                                    if (segment.mynZ != segment.Cyns)
                                                    {
                                                        bends.Add(new MutablePoint(segment.Cyns, segmentY));
                                                        bends.Add(new MutablePoint(segment.mynZ, segmentY));
                                                    }

                                                    endY = segmentY + (segment.mynZ - segment.wynD);
                                                }

                                                firstEdge.TargetPortLocation = new PointD(targetLocation.X, endY);
                                                lastEdge.SourcePortLocation = new PointD(targetLocation.X, endY);
                                                MergeBendsIntoBorder(firstEdge, lowerBorder);
                                            }
                                            else
                                            {
                                                firstEdge.TargetPortLocation = new PointD(sourceLocation.X, segmentY);
                                                lastEdge.SourcePortLocation = new PointD(targetLocation.X, segmentY);
                                                lowerBorder.MergeWithMax(new BorderLine(Math.Min(sourceLocation.X, targetLocation.X), Math.Max(sourceLocation.X, targetLocation.X), segmentY));
                                            }
                                        }
                                    }
                                }
                                else if (flipped)
                                {
                                    MergeBendsIntoBorder(firstEdge, lowerBorder);
                                }

                                continue;
                            }

                            double centerX = groupNode.Layout.CenterX;
                            // Outgoing edges start at their own segment height or at the bus
                            // height.
                            if (channel.r7Qk(groupId))
                            {
                                double groupY = channel.r7i8(groupId);
                                groupNode.Layout.SetCenter(centerX, groupY);
                                for (Edge outEdge = groupNode.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                                {
                                    PointD targetLocation = outEdge.TargetPortLocation;
                                    if (targetLocation.X != centerX)
                                    {
                                        double segmentY = channel.C7ie(outEdge);
                                        if (double.IsNaN(segmentY))
                                        {
                                            segmentY = groupY;
                                        }

                                        outEdge.SourcePortLocation = new PointD(targetLocation.X, segmentY);
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(targetLocation.X, centerX), Math.Max(targetLocation.X, centerX), segmentY));
                                    }
                                    else
                                    {
                                        outEdge.SourcePortLocation = new PointD(targetLocation.X, groupY);
                                    }
                                }
                            }
                            else
                            {
                                groupNode.Layout.SetCenter(centerX, channelTop);
                            }

                            // Incoming edges with a horizontal part get two bends from above their
                            // source to the center at the segment height.
                            for (Edge inEdge = groupNode.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                            {
                                PointD sourceLocation = inEdge.SourcePortLocation;
                                if (sourceLocation.X != centerX)
                                {
                                    double segmentY = channel.C7ie(inEdge);
                                    if (!double.IsNaN(segmentY))
                                    {
                                        YList<MutablePoint> bends = GetBends(inEdge);
                                        bends.Add(new MutablePoint(sourceLocation.X, segmentY));
                                        bends.Add(new MutablePoint(centerX, segmentY));
                                        lowerBorder.MergeWithMax(new BorderLine(Math.Min(sourceLocation.X, centerX), Math.Max(sourceLocation.X, centerX), segmentY));
                                    }
                                }
                            }
                        }
                    }

                    // Moves each enabled label candidate to its segment's height, or to g7iK()
                    // when the segment has no height.
                    foreach (SelfLoopSegmentPlacer.SegmentData item in channel.t7iI())
                    {
                        LongEdgeLabelConfiguration labelCandidate = item.nynf;
                        if (IsLabelCandidate(labelCandidate))
                        {
                            // A NaN Rynv means the segment had no placed height.
                            double labelY = (double.IsNaN(item.Rynv) ? channel.g7iK() : item.Rynv);
                            labelCandidate.MoveToY(labelY);
                        }
                    }

                    // With exact layering the shift is not applied, so later layers keep their
                    // coordinates.
                    if (!v77b())
                    {
                        offset += extraDistance;
                        // Kept on grid multiples; example: offset 30 plus extra 17 gives 47,
                        // rounded up to 50 with grid 10.
                        offset = snapper.GetSmallestMultipleGreaterOrEqual(offset);
                    }

                    // The target layer's top side is registered with the new offset, since its
                    // nodes will be moved down by it in the next iteration.
                    sameLayerRouter.k7b8(graph, channel, targetLayer, true, offset);
                    sameLayerRouter.i7bX(graph, lowerBorder, targetLayer, offset, directEdgeNodes);
                    groupHandler.UpdateGroupBorderDistances(channel, targetLayer, true, offset);
                }
                else
                {
                    // Last layer: no channel follows, so only the bottom of its row is closed.
                    currentRow = layer.Row;
                    if (currentRow != null)
                    {
                        // The row's bottom becomes one more segment, with the row's bottom padding
                        // and no lower bound beyond the row's minimum height.
                        SelfLoopSegmentPlacer.SegmentData rowSegment = channel.o7Qv(currentRow, 0.0, currentRow.BottomPadding, 0.0, double.MinValue, true, double.MaxValue, true);
                        // The bottom cannot rise above the row's top plus its minimum height.
                        rowSegment.fynV = currentRow.Position + currentRow.MinimumHeight;
                        rowSegment.hynk = rowSegment.fynV;
                    }

                    // i7i5 runs the last channel before same-layer geometry and the row bottom are
                    // read back.
                    channel.i7i5();
                    sameLayerRouter.i7bX(graph, lowerBorder, layer, offset, directEdgeNodes);
                    if (currentRow != null)
                    {
                        // The row's height reaches from its position to the bottom chosen by the
                        // channel, and rows below it are stacked at their minimum heights.
                        double rowEnd = channel.C7ie(currentRow);
                        currentRow.Height = rowEnd - currentRow.Position;
                        PlaceRowsBelow(currentRow);
                    }
                }

                // Bottom-side same-layer geometry and group borders of the layer just handled are
                // added, at offset 0 since this layer was already moved.
                sameLayerRouter.k7b8(graph, channel, layer, false, 0.0);
                sameLayerRouter.i7bX(graph, lowerBorder, layer, 0.0, directEdgeNodes);
                groupHandler.UpdateGroupBorderDistances(channel, layer, false, 0.0);
                // Raises lowerBorder to the row's bottom so the next channel starts below it.
                if (currentRow != null)
                {
                    double rowBottom = channel.C7ie(currentRow);
                    // The value is read from the channel for the row, as registered above.
                    lowerBorder.SetMaxValue(double.MinValue, double.MaxValue, rowBottom);
                }
            }

            // The map is only valid for this run; clearing it keeps later calls from using stale
            // edges.
            originalEdgeMap = null;
        }

        /// <summary>
        /// Number of layers an edge spans; example: source in layer 2 and target in layer 5 give 3.
        /// Self loops give 0.
        /// </summary>
        private static int GetLayerSpan(Edge edge, HierarchicalLayoutContext context)
        {
            if (!edge.SelfLoop)
            {
                // Reversed order of layers would give a negative span, which
                // GetMinimumLengthDeficit treats as no requirement.
                return context.GetNodeContext(edge.Target).Layer - context.GetNodeContext(edge.Source).Layer;
            }

            return 0;
        }

        /// <summary>
        /// True only when both default and grouped routing styles are Orthogonal, so the edge's
        /// length is measured as a Manhattan path.
        /// </summary>
        private bool IsOrthogonalGroupedStyle(HierarchicalLayoutEdgeDescriptor descriptor)
        {
            RoutingStyleDescriptor routingStyleDescriptor = descriptor.RoutingStyleDescriptor;
            if (routingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Orthogonal && routingStyleDescriptor.GroupedEdgeRoutingStyle == RoutingStyle.Orthogonal)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Group record of the node's group, or null when the node belongs to no group.
        /// </summary>
        private GroupTreeNode GetGroupRecord(HierarchicalLayoutNodeContext nodeContext)
        {
            Node groupNode = nodeContext.GroupNode;
            if (groupNode == null)
            {
                return null;
            }

            return groupHandler.GetGroupData(groupNode);
        }

        /// <summary>
        /// Shortcut that looks up the node context first.
        /// </summary>
        private GroupTreeNode GetGroupRecordOfNode(Node node, HierarchicalLayoutContext context)
        {
            return GetGroupRecord(context.GetNodeContext(node));
        }

        /// <summary>
        /// Walks back from edge through chain nodes with one in-edge until reaching source, and
        /// returns the source port location of the edge leaving source. Example: chain S, d1, d2
        /// with edge from d2: the walk moves through d2 and d1 and returns the port at S. Meeting a
        /// node with in-degree other than one first gives null.
        /// </summary>
        private static PointD? FindSourcePortLocation(Edge edge, Node source)
        {
            Edge current = edge;
            // The source test comes first, so a source with in-degree one still stops the walk.
            while (current.Source != source && current.Source.InDegree == 1)
            {
                current = current.Source.FirstInEdge;
            }

            // The walk stopped at a branching node, not at source.
            if (current.Source != source)
            {
                return null;
            }

            return current.SourcePortLocation;
        }

        /// <summary>
        /// Absolute vertical difference, used when the edge is measured only along y.
        /// </summary>
        private static double VerticalDistance(double y1, double y2)
        {
            return Math.Abs(y1 - y2);
        }

        /// <summary>
        /// Orthogonal path length; example: (0,40) to (30,100) gives 30 plus 60, 90.
        /// </summary>
        private static double ManhattanDistance(double x1, double y1, double x2, double y2)
        {
            return Math.Abs(x1 - x2) + Math.Abs(y1 - y2);
        }

        /// <summary>
        /// Raises extraDistance when the pair of edges needs more vertical room than the current
        /// gap. Each case works out a required length for the source and target ends, then
        /// subtracts the horizontal distance and the current vertical gap, since an orthogonal path
        /// uses both; example: required 30, horizontal 10 and gap 15 give 5. The result is the
        /// larger of the incoming value and this need.
        /// </summary>
        private double UpdateRequiredExtraDistance(HierarchicalLayoutContext context, SelfLoopSegmentPlacer channel, Edge sourceEdge, Edge targetEdge, PointD sourceLocation, PointD targetLocation, double offset, double extraDistance)
        {
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(sourceEdge.Source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(targetEdge.Target);
            // Only targets that are real nodes, group proxies, side proxies or target back-loop
            // proxies are measured; other targets return the value unchanged.
            if (IsRegularOrGroupProxy(targetContext) || targetContext.Type == HierarchicalLayoutNodeType.SideProxy || targetContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy)
            {
                HierarchicalLayoutEdgeDescriptor descriptor = context.GetEdgeContext(sourceEdge).EdgeDescriptor;
                double targetX = targetLocation.X;
                // For group proxies the target y is limited to the group segment's Dynp.
                double targetY = GetUpperBound(channel, targetContext, targetLocation.Y + offset);
                double sourceX;
                double sourceY;
                double firstSegmentLength = GetMinimumSegmentLength(context, sourceEdge, true);
                double lastSegmentLength = GetMinimumSegmentLength(context, targetEdge, false);
                InsetsD? targetInsets = targetContext.PortConstraint;
                InsetsD? sourceInsets = sourceContext.PortConstraint;
                // Real source: both first and last segment lengths must fit; the larger of the two
                // is taken plus both insets when the target is real too.
                if (IsRegularOrGroupProxy(sourceContext))
                {
                    sourceX = sourceLocation.X;
                    sourceY = GetLowerBound(channel, sourceContext, sourceLocation.Y);
                    double required = 0.0;
                    if (descriptor != null)
                    {
                        if (IsRegularOrGroupProxy(targetContext))
                        {
                            // Example: first 10, last 15, bottom inset 2, top inset 3 give 20.
                            required = Math.Max(descriptor.MinimumFirstSegmentLength, descriptor.MinimumLastSegmentLength);
                            required += sourceInsets.Value.Bottom + targetInsets.Value.Top;
                        }
                        else if (targetContext.Type == HierarchicalLayoutNodeType.SideProxy)
                        {
                            // Side proxy target: only the source's first segment and bottom inset
                            // count, since the target end runs sideways.
                            required = firstSegmentLength + sourceInsets.Value.Bottom;
                        }
                        else
                        {
                            // Back-loop target: the last segment is subtracted, as is the part of
                            // the target node below the port.
                            Node associatedNode = targetContext.AssociatedNode;
                            required = firstSegmentLength - lastSegmentLength - (associatedNode.Layout.Y + associatedNode.Layout.Height - targetLocation.Y) + sourceInsets.Value.Bottom;
                        }
                    }

                    // Uses the horizontal distance too, because a longer horizontal run already
                    // adds to the path length.
                    extraDistance = Math.Max(extraDistance, required - Math.Abs(sourceX - targetX) - (targetY - sourceY));
                }
                else if (sourceContext.Type == HierarchicalLayoutNodeType.SideProxy)
                {
                    // Side proxy source: only the target end's last segment and top inset count.
                    sourceX = sourceLocation.X;
                    sourceY = GetLowerBound(channel, sourceContext, sourceLocation.Y);
                    double required = 0.0;
                    if (IsRegularOrGroupProxy(targetContext) && descriptor != null)
                    {
                        required = lastSegmentLength + targetInsets.Value.Top;
                    }

                    extraDistance = Math.Max(extraDistance, required - Math.Abs(sourceX - targetX) - (targetY - sourceY));
                }
                else if (sourceContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy)
                {
                    // Back-loop source: the part of the source node above the port and the first
                    // segment are subtracted from the last segment length.
                    sourceX = sourceLocation.X;
                    sourceY = GetLowerBound(channel, sourceContext, sourceLocation.Y);
                    double required = 0.0;
                    if (IsRegularOrGroupProxy(targetContext) && descriptor != null)
                    {
                        required = lastSegmentLength - firstSegmentLength - (sourceLocation.Y - sourceContext.AssociatedNode.Layout.Y) + targetInsets.Value.Top;
                    }

                    extraDistance = Math.Max(extraDistance, required - Math.Abs(sourceX - targetX) - (targetY - sourceY));
                }
                else
                {
                    // Any other source is a dummy in a chain; without an original edge between
                    // real nodes there is nothing to check.
                    Edge originalEdge = HierarchicalLayout.GetOriginalEdge(sourceEdge, context);
                    // Both ends of the original edge must be real nodes or group proxies.
                    if (originalEdge == null || !IsRegularOrGroupProxy(context.GetNodeContext(originalEdge.Source)) || !IsRegularOrGroupProxy(context.GetNodeContext(originalEdge.Target)))
                    {
                        return extraDistance;
                    }

                    // For a bend dummy the straight vertical run above it is measured to see
                    // whether the first and last segments already fit.
                    if (sourceContext.Type == HierarchicalLayoutNodeType.Bend && IsRegularOrGroupProxy(targetContext) && descriptor != null)
                    {
                        // Required lengths at each end including insets; example: first 10 with
                        // bottom inset 2 gives 12.
                        double requiredFirst = firstSegmentLength + sourceInsets.Value.Bottom;
                        double requiredLast = lastSegmentLength + targetInsets.Value.Top;
                        bool reachedNonBend = false;
                        bool longEnough = false;
                        double straightLength = 0.0;
                        // Walks upward through the chain, one in-edge per node.
                        Edge edge = sourceEdge.Source.FirstInEdge;
                        double currentX = sourceLocation.X;
                        double currentY = sourceLocation.Y;
                        while (edge != null)
                        {
                            PointD edgeSource = edge.SourcePortLocation;
                            double edgeSourceY = GetLowerBound(channel, context.GetNodeContext(edge.Source), edgeSource.Y);
                            // A change in x beyond 0.0001 ends the straight run; the part down to
                            // this edge's target is still counted.
                            if (Math.Abs(currentX - edgeSource.X) > 0.0001)
                            {
                                straightLength += currentY - edge.TargetPortLocation.Y;
                                break;
                            }

                            // Adds the vertical length from this edge's source to the current y.
                            straightLength += currentY - edgeSourceY;
                            if (context.GetNodeContext(edge.Source).Type != HierarchicalLayoutNodeType.Bend)
                            {
                                reachedNonBend = true;
                                break;
                            }

                            // Stops once the run covers the larger of the two requirements.
                            if (straightLength >= Math.Max(requiredFirst, requiredLast))
                            {
                                longEnough = true;
                                break;
                            }

                            currentX = edgeSource.X;
                            currentY = edgeSourceY;
                            edge = edge.Source.FirstInEdge;
                        }

                        // Without enough straight run, the last segment's shortfall is required,
                        // and also the first segment's when the walk reached the real source.
                        if (!longEnough)
                        {
                            // Example: requiredLast 18 with a straight run of 10 asks for 8 more.
                            extraDistance = Math.Max(extraDistance, requiredLast - straightLength);
                            // Reaching a real node means the first segment lies on this run too.
                            if (reachedNonBend)
                            {
                                extraDistance = Math.Max(extraDistance, requiredFirst - straightLength);
                            }
                        }

                        // The edge's overall minimum length is checked as well.
                        extraDistance = Math.Max(extraDistance, GetMinimumLengthDeficit(context, targetEdge, targetY));
                    }

                    // Finds the chain start for the original edge; null means no first edge was
                    // recorded, and the value is returned as is.
                    Edge mappedEdge = originalEdgeMap[originalEdge];
                    if (mappedEdge == null)
                    {
                        return extraDistance;
                    }

                    // Distances below are measured from the chain's real source port.
                    PointD mappedLocation = mappedEdge.SourcePortLocation;
                    sourceX = mappedLocation.X;
                    sourceY = GetLowerBound(channel, context.GetNodeContext(originalEdge.Source), mappedLocation.Y);
                }

                // A positive MinimumLength on the descriptor is compared to the straight distance
                // between the two ends, less the length used by detours around side and back-loop
                // proxies.
                if (descriptor != null && descriptor.MinimumLength > 0.0)
                {
                    double sourceDetour = GetSourceDetourLength(descriptor, sourceContext, sourceEdge, context, sourceLocation);
                    double targetDetour = GetTargetDetourLength(descriptor, targetContext, targetEdge, context, targetLocation);
                    // Example: MinimumLength 100 with a source detour of 25 leaves 75 for the
                    // straight part.
                    double required = descriptor.MinimumLength - sourceDetour - targetDetour;
                    extraDistance = Math.Max(extraDistance, required - Math.Abs(sourceX - targetX) - (targetY - sourceY));
                }
            }

            return extraDistance;
        }

        /// <summary>
        /// Length of the part of an edge that leaves its node sideways before turning down; zero
        /// for other node types or without a descriptor.
        /// </summary>
        private double GetSourceDetourLength(HierarchicalLayoutEdgeDescriptor descriptor, HierarchicalLayoutNodeContext nodeContext, Edge edge, HierarchicalLayoutContext context, PointD location)
        {
            if (descriptor != null)
            {
                InsetsD? insets = context.GetNodeContext(edge.Source).PortConstraint;
                double segmentLength = GetMinimumSegmentLength(context, edge, true);
                // Side proxy: the first segment plus the inset on the side the proxy lies on.
                if (nodeContext.Type == HierarchicalLayoutNodeType.SideProxy)
                {
                    Node associatedNode = nodeContext.AssociatedNode;
                    // A proxy to the right of its node uses the right inset, otherwise the left.
                    double inset = ((context.GetNodeContext(associatedNode).Position < nodeContext.Position) ? insets.Value.Right : insets.Value.Left);
                    return segmentLength + inset;
                }

                // Source back-loop proxy with a same-layer edge: the edge goes up, over and
                // around.
                if (nodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy && nodeContext.FirstSameLayerEdgeCell != null)
                {
                    Node associatedNode2 = nodeContext.AssociatedNode;
                    double height = location.Y - associatedNode2.Layout.Y;
                    Edge sameLayerEdge = nodeContext.FirstSameLayerEdgeCell.Info;
                    double width = Math.Abs(sameLayerEdge.SourcePortLocation.X - sameLayerEdge.TargetPortLocation.X);
                    // Example: segment 10, height 25, top inset 2 and width 40 give 20 plus 25
                    // plus 4 plus 40, 89.
                    return segmentLength * 2.0 + height + insets.Value.Top * 2.0 + width;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Mirror of GetSourceDetourLength for the target end, using left or right insets for side
        /// proxies and bottom insets for back-loop proxies.
        /// </summary>
        private double GetTargetDetourLength(HierarchicalLayoutEdgeDescriptor descriptor, HierarchicalLayoutNodeContext nodeContext, Edge edge, HierarchicalLayoutContext context, PointD location)
        {
            if (descriptor != null)
            {
                InsetsD? insets = context.GetNodeContext(edge.Target).PortConstraint;
                double segmentLength = GetMinimumSegmentLength(context, edge, false);
                if (nodeContext.Type == HierarchicalLayoutNodeType.SideProxy)
                {
                    Node associatedNode = nodeContext.AssociatedNode;
                    double inset = ((context.GetNodeContext(associatedNode).Position < nodeContext.Position) ? insets.Value.Right : insets.Value.Left);
                    return segmentLength + inset;
                }

                // Target back-loop proxy: height is measured from the port down to the associated
                // node's bottom.
                if (nodeContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy && nodeContext.FirstSameLayerEdgeCell != null)
                {
                    Node associatedNode2 = nodeContext.AssociatedNode;
                    double height = associatedNode2.Layout.Y + associatedNode2.Layout.Height - location.Y;
                    Edge sameLayerEdge = nodeContext.FirstSameLayerEdgeCell.Info;
                    double width = Math.Abs(sameLayerEdge.SourcePortLocation.X - sameLayerEdge.TargetPortLocation.X);
                    // Example: segment 15, height 20, bottom inset 1 and width 30 give 30 plus 20
                    // plus 2 plus 30, 82.
                    return segmentLength * 2.0 + height + insets.Value.Bottom * 2.0 + width;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// For a group proxy, raises y to the group segment's fynV, or to the group record's r7ll
        /// when the channel has no segment for the group; other nodes keep y.
        /// </summary>
        private double GetLowerBound(SelfLoopSegmentPlacer channel, HierarchicalLayoutNodeContext nodeContext, double y)
        {
            if (!IsGroupProxy(nodeContext))
            {
                return y;
            }

            // The proxy's group node leads to the group record, which is also the key of the
            // group's segment in the channel.
            GroupTreeNode groupRecord = groupHandler.GetGroupData(nodeContext.GroupNode);
            SelfLoopSegmentPlacer.SegmentData segment = channel.GetSegmentData(groupRecord);
            // Math.Max keeps y when it is already lower in the drawing than the group limit.
            return Math.Max(y, (segment == null) ? groupRecord.r7ll : segment.fynV);
        }

        /// <summary>
        /// For a group proxy with a group segment, lowers y to the segment's Dynp; everything else
        /// keeps y.
        /// </summary>
        private double GetUpperBound(SelfLoopSegmentPlacer channel, HierarchicalLayoutNodeContext nodeContext, double y)
        {
            if (!IsGroupProxy(nodeContext))
            {
                return y;
            }

            GroupTreeNode groupRecord = groupHandler.GetGroupData(nodeContext.GroupNode);
            SelfLoopSegmentPlacer.SegmentData segment = channel.GetSegmentData(groupRecord);
            // Without a segment there is no upper limit from the group.
            if (segment != null)
            {
                return Math.Min(y, segment.Dynp);
            }

            return y;
        }

        /// <summary>
        /// Registers one segment with the channel and fills its limits. With a groupId it joins
        /// that group and, when one end is a group proxy or a side proxy of a group begin or end
        /// node, an L7Qt relation to that group is recorded; without one it is a free segment. Then
        /// the lower limits come from the first edge's source and the upper limits from the last
        /// edge's target, and a label candidate may be attached.
        /// </summary>
        private SelfLoopSegmentPlacer.SegmentData AddSegment(LayoutGraph graph, HierarchicalLayoutContext context, SelfLoopSegmentPlacer channel, object item, object groupId, bool innerGroup, Edge firstEdge, Edge lastEdge, double offset, PointD start, PointD end, bool upperSide, bool bothMustBeBacked, HierarchicalEdgeLabelHandler labelHelper)
        {
            double minimumDistance = Q77E(graph, context, firstEdge);
            double thickness = GetThickness(context, firstEdge);
            // Grouped segments count as octilinear for any grouped routing style other than
            // Orthogonal; free segments use the default style.
            bool octilinear = (innerGroup ? HasGroupedStyle(context, firstEdge) : IsOctilinear(context, firstEdge));
            // The connection offset is passed as the length of the octilinear pieces.
            double octilinearLength = GetOctilinearSegmentLength(context, firstEdge);
            SelfLoopSegmentPlacer.SegmentData result;
            // The grouped call places the segment in the group's shared position.
            if (groupId != null)
            {
                // The item is the key later passed to GetSegmentData and C7ie, so reads must use
                // the same edge.
                result = channel.r7Q9(item, groupId, thickness, minimumDistance, start.X, upperSide, end.X, bothMustBeBacked, octilinear, octilinearLength);
                if (item is Edge edge)
                {
                    HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(edge.Source);
                    HierarchicalLayoutNodeType sourceType = sourceContext.Type;
                    HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(edge.Target);
                    HierarchicalLayoutNodeType targetType = targetContext.Type;
                    // The L7Qt relation takes the group proxy's group record first when the proxy
                    // is the source and groupId first when it is the target, always with 1.
                    if (sourceType == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                    {
                        channel.L7Qt(groupHandler.GetGroupData(sourceContext.GroupNode), groupId, 1);
                    }
                    else if (targetType == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                    {
                        channel.L7Qt(groupId, groupHandler.GetGroupData(targetContext.GroupNode), 1);
                    }
                    else if (sourceType == HierarchicalLayoutNodeType.SideProxy)
                    {
                        HierarchicalLayoutNodeContext associatedContext = context.GetNodeContext(sourceContext.AssociatedNode);
                        if (associatedContext.Type == HierarchicalLayoutNodeType.GroupBegin || associatedContext.Type == HierarchicalLayoutNodeType.GroupEnd)
                        {
                            channel.L7Qt(groupHandler.GetGroupData(associatedContext.GroupNode), groupId, 1);
                        }
                    }
                    else if (targetType == HierarchicalLayoutNodeType.SideProxy)
                    {
                        HierarchicalLayoutNodeContext associatedContext2 = context.GetNodeContext(targetContext.AssociatedNode);
                        if (associatedContext2.Type == HierarchicalLayoutNodeType.GroupBegin || associatedContext2.Type == HierarchicalLayoutNodeType.GroupEnd)
                        {
                            channel.L7Qt(groupId, groupHandler.GetGroupData(targetContext.GroupNode), 1);
                        }
                    }

                    // Content-edge proxies are linked only when source and target lie in the same
                    // layer.
                    if (sourceContext.Layer == targetContext.Layer)
                    {
                        if (sourceType == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
                        {
                            channel.L7Qt(groupHandler.GetGroupData(sourceContext.GroupNode), groupId, 1);
                        }
                        else if (targetType == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
                        {
                            channel.L7Qt(groupId, groupHandler.GetGroupData(targetContext.GroupNode), 1);
                        }
                    }
                }
            }
            else
            {
                // Free segment without group membership.
                result = channel.R7QU(item, thickness, minimumDistance, start.X, upperSide, end.X, bothMustBeBacked, octilinear, octilinearLength);
            }

            // Lower limits: fynV gets the source port y plus first segment length and bottom
            // inset, hynk the plain port y.
            HierarchicalLayoutNodeContext firstSourceContext = context.GetNodeContext(firstEdge.Source);
            if (IsRegularOrGroupProxy(firstSourceContext))
            {
                double lowerBound = GetLowerBound(channel, firstSourceContext, start.Y);
                // Example: port at 100, segment 10, inset 2 give fynV 112 and hynk 100.
                result.fynV = lowerBound + GetMinimumSegmentLength(context, firstEdge, true) + firstSourceContext.PortConstraint.Value.Bottom;
                result.hynk = lowerBound;
            }
            else if (firstSourceContext.Type == HierarchicalLayoutNodeType.Bend)
            {
                // For a bend dummy, the limit comes from the original source, but only when the
                // dummy's in-edge starts at that source.
                Edge originalEdge = HierarchicalLayout.GetOriginalEdge(firstEdge, context);
                Edge previousEdge = firstEdge.Source.FirstInEdge;
                // The bend's in-edge must leave the original source directly, otherwise the
                // segment gets no lower limit here.
                if (previousEdge.Source == originalEdge.Source)
                {
                    PointD sourceLocation = previousEdge.SourcePortLocation;
                    HierarchicalLayoutNodeContext originalSourceContext = context.GetNodeContext(originalEdge.Source);
                    double lowerBound2 = GetLowerBound(channel, originalSourceContext, sourceLocation.Y);
                    result.fynV = lowerBound2 + GetMinimumSegmentLength(context, originalEdge, true) + originalSourceContext.PortConstraint.Value.Bottom;
                    result.hynk = lowerBound2;
                }
            }

            // Upper limits: Dynp is the target port y with offset, less last segment and top
            // inset; Mynh is the port y itself.
            HierarchicalLayoutNodeContext lastTargetContext = context.GetNodeContext(lastEdge.Target);
            if (IsRegularOrGroupProxy(lastTargetContext))
            {
                double upperBound = GetUpperBound(channel, lastTargetContext, end.Y + offset);
                // Example: port 300 plus offset 20 with segment 15 and inset 3 give Dynp 302 and
                // Mynh 320.
                result.Dynp = upperBound - GetMinimumSegmentLength(context, lastEdge, false) - lastTargetContext.PortConstraint.Value.Top;
                result.Mynh = upperBound;
            }

            // Label map from the label handler, or null when none exists.
            IMapper<Node, List<EQJ>> labelMap = ((labelHelper != null) ? labelHelper.S7Lr() : null);
            // Labels need a plain orthogonal single edge with labels allowed and a label map
            // present.
            if (allowLabelsOnHorizontalSegments && !octilinear && firstEdge == lastEdge && labelMap != null)
            {
                Node source = firstEdge.Source;
                Node target = firstEdge.Target;
                // At least one end must be a real node, and at least one end must have an entry in
                // the label map.
                if (IsRegular(source, context) || IsRegular(target, context))
                {
                    if (labelMap[source] != null || labelMap[target] != null)
                    {
                        bool sourceIsRegular = IsRegular(source, context);
                        // The configuration is built on the node opposite to the real one; when
                        // both are real, the target is used.
                        Node otherNode = (sourceIsRegular ? target : source);
                        result.nynf = new LongEdgeLabelConfiguration(otherNode, context, start, end, sourceIsRegular, labelHelper, firstEdge);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Compares the node's context type to Regular.
        /// </summary>
        private static bool IsRegular(Node node, HierarchicalLayoutContext context)
        {
            return context.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Regular;
        }

        /// <summary>
        /// Returns the edge's connection offset as calculated by HierarchicalLayoutCore for its
        /// context.
        /// </summary>
        private double GetOctilinearSegmentLength(HierarchicalLayoutContext context, Edge edge)
        {
            return HierarchicalLayoutCore.GetEdgeConnectionOffset(context.GetEdgeContext(edge));
        }

        /// <summary>
        /// False for a null context or an edge without descriptor; otherwise true only for
        /// Octilinear default style.
        /// </summary>
        private bool IsOctilinear(HierarchicalLayoutContext context, Edge edge)
        {
            if (context == null || context.GetEdgeContext(edge).EdgeDescriptor == null)
            {
                return false;
            }

            return context.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Octilinear;
        }

        /// <summary>
        /// True for any grouped routing style other than Orthogonal, so polyline and octilinear
        /// grouped edges both count.
        /// </summary>
        private bool HasGroupedStyle(HierarchicalLayoutContext context, Edge edge)
        {
            if (context == null || context.GetEdgeContext(edge).EdgeDescriptor == null)
            {
                return false;
            }

            // A null context or missing descriptor gives false.
            return context.GetEdgeContext(edge).EdgeDescriptor.RoutingStyleDescriptor.GroupedEdgeRoutingStyle != RoutingStyle.Orthogonal;
        }

        /// <summary>
        /// Minimum distance to other segments: the descriptor's value, or edgeToEdgeDistance
        /// without descriptor.
        /// </summary>
        protected double Q77E(LayoutGraph graph, HierarchicalLayoutContext context, Edge edge)
        {
            HierarchicalLayoutEdgeDescriptor edgeDescriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            if (edgeDescriptor == null)
            {
                return edgeToEdgeDistance;
            }

            return edgeDescriptor.MinimumDistance;
        }

        /// <summary>
        /// Thickness is taken from the edge context; zero-thickness edges need no stacking room.
        /// </summary>
        private double GetThickness(HierarchicalLayoutContext context, Edge edge)
        {
            return context.GetEdgeContext(edge).Thickness;
        }

        /// <summary>
        /// Decides whether an edge is routed as a polyline: edges touching a source or target group
        /// node follow the grouped style, others the default style, and edges without descriptor
        /// follow polygonalRoutingEnabled except next to group nodes.
        /// </summary>
        private bool IsPolyline(HierarchicalLayoutContext context, Edge edge)
        {
            HierarchicalLayoutEdgeDescriptor edgeDescriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            HierarchicalLayoutNodeType type = context.GetNodeContext(edge.Source).Type;
            // The source end is checked first; an edge between two group nodes is decided here.
            if (type == HierarchicalLayoutNodeType.SourceGroupNode || type == HierarchicalLayoutNodeType.TargetGroupNode)
            {
                if (edgeDescriptor != null)
                {
                    return edgeDescriptor.RoutingStyleDescriptor.GroupedEdgeRoutingStyle == RoutingStyle.Polyline;
                }

                return false;
            }

            HierarchicalLayoutNodeType type2 = context.GetNodeContext(edge.Target).Type;
            if (type2 == HierarchicalLayoutNodeType.SourceGroupNode || type2 == HierarchicalLayoutNodeType.TargetGroupNode)
            {
                if (edgeDescriptor != null)
                {
                    return edgeDescriptor.RoutingStyleDescriptor.GroupedEdgeRoutingStyle == RoutingStyle.Polyline;
                }

                return false;
            }

            // Regular edge with descriptor: polyline only for the Polyline default style.
            if (edgeDescriptor != null)
            {
                return edgeDescriptor.RoutingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Polyline;
            }

            // Fallback for edges without descriptor away from group nodes.
            return polygonalRoutingEnabled;
        }

        /// <summary>
        /// Minimum straight length at one end of an edge. Reversed edges swap first and last: a
        /// reversed edge asked for its source end returns the last segment length. Edges without
        /// descriptor use the default fields with the same swap.
        /// </summary>
        private double GetMinimumSegmentLength(HierarchicalLayoutContext context, Edge edge, bool atSource)
        {
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            HierarchicalLayoutEdgeDescriptor edgeDescriptor = edgeContext.EdgeDescriptor;
            if (edgeDescriptor != null)
            {
                // atSource selects the end in drawing order, not in original edge direction.
                if (atSource)
                {
                    if (!edgeContext.Reversed)
                    {
                        return edgeDescriptor.MinimumFirstSegmentLength;
                    }

                    return edgeDescriptor.MinimumLastSegmentLength;
                }

                if (!edgeContext.Reversed)
                {
                    return edgeDescriptor.MinimumLastSegmentLength;
                }

                return edgeDescriptor.MinimumFirstSegmentLength;
            }

            // Without descriptor: defaults of 10 and 15 unless changed by X7gk.
            if (atSource)
            {
                if (!edgeContext.Reversed)
                {
                    return defaultMinimumFirstSegmentLength;
                }

                return defaultMinimumLastSegmentLength;
            }

            if (!edgeContext.Reversed)
            {
                return defaultMinimumLastSegmentLength;
            }

            return defaultMinimumFirstSegmentLength;
        }

        /// <summary>
        /// How much longer an edge must be to reach the descriptor's MinimumLength; example:
        /// MinimumLength 100 with 60 measured gives 40. Zero for non-real targets, missing
        /// descriptors, non-positive minimum lengths and spans below one layer.
        /// </summary>
        private double GetMinimumLengthDeficit(HierarchicalLayoutContext context, Edge edge, double targetY)
        {
            Node target = edge.Target;
            if (!IsRegularOrGroupProxy(context.GetNodeContext(target)))
            {
                return 0.0;
            }

            HierarchicalLayoutEdgeDescriptor edgeDescriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            // The span check excludes self loops and edges inside one layer.
            if (edgeDescriptor == null || edgeDescriptor.MinimumLength <= 0.0 || GetLayerSpan(edge, context) < 1)
            {
                return 0.0;
            }

            // Measures from the original edge's source, not from this chain piece.
            Edge originalEdge = HierarchicalLayout.GetOriginalEdge(edge, context);
            GroupTreeNode groupRecord = GetGroupRecordOfNode(originalEdge.Source, context);
            PointD? sourceLocation = FindSourcePortLocation(edge, originalEdge.Source);
            double sourceY;
            // A grouped source is measured from the group record's r7ll; otherwise from the found
            // port, or from the source node's bottom when no port was found.
            if (groupRecord != null)
            {
                sourceY = groupRecord.r7ll;
            }
            else if (sourceLocation.HasValue)
            {
                sourceY = sourceLocation.Value.Y;
            }
            else
            {
                Node source = originalEdge.Source;
                sourceY = source.Layout.Y + source.Layout.Height;
            }

            double length;
            // Without a found port or with a non-orthogonal style, only the vertical distance
            // counts; otherwise the Manhattan distance from source port to this edge's target
            // port.
            if (!sourceLocation.HasValue || !IsOrthogonalGroupedStyle(edgeDescriptor))
            {
                length = VerticalDistance(sourceY, targetY);
            }
            else
            {
                PointD targetPortLocation = edge.TargetPortLocation;
                length = ManhattanDistance(sourceLocation.Value.X, sourceY, targetPortLocation.X, targetY);
            }

            // Clamped at zero so edges already long enough add nothing.
            return Math.Max(0.0, edgeDescriptor.MinimumLength - length);
        }

        /// <summary>
        /// Minimum slope of an edge: default without descriptor, limited to 3 when the slope filter
        /// is set, its fHb check passes and tKY accepts the original edge.
        /// </summary>
        private double GetMinimumSlope(HierarchicalLayoutContext context, Edge edge)
        {
            HierarchicalLayoutEdgeDescriptor edgeDescriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            if (edgeDescriptor == null)
            {
                return defaultMinimumSlope;
            }

            // The filter is tested on the original edge so all pieces of a chain are treated
            // alike.
            if (slopeFilter != null && slopeFilter.fHb() && slopeFilter.tKY(HierarchicalLayout.GetOriginalEdge(edge, context)))
            {
                return LimitSlope(edgeDescriptor.MinimumSlope);
            }

            return edgeDescriptor.MinimumSlope;
        }

        /// <summary>
        /// Caps a slope at 3; example: 5 gives 3, 2 stays 2.
        /// </summary>
        private double LimitSlope(double slope)
        {
            return Math.Min(slope, 3.0);
        }

        /// <summary>
        /// Minimum height of a polyline piece: the descriptor's MinimumLength, or
        /// defaultMinPolyDistance without descriptor.
        /// </summary>
        private double GetMinimumPolylineDistance(HierarchicalLayoutContext context, Edge edge)
        {
            HierarchicalLayoutEdgeDescriptor edgeDescriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            if (edgeDescriptor == null)
            {
                return defaultMinPolyDistance;
            }

            return edgeDescriptor.MinimumLength;
        }

        /// <summary>
        /// Minimum gap between two layers: zero between group connector layers, half the minimum
        /// layer distance next to a label layer, the full value otherwise; example: 20 gives 10
        /// next to labels.
        /// </summary>
        private double GetLayerDistance(HierarchicalLayoutLayer first, HierarchicalLayoutLayer second)
        {
            if (IsGroupConnectorPair(first.Type, second.Type))
            {
                return 0.0;
            }

            // Checked after the connector test, so connector pairs stay at zero even when one is a
            // label layer.
            if (first.Type == HierarchicalLayoutLayerType.Label || second.Type == HierarchicalLayoutLayerType.Label)
            {
                return minimumLayerDistance * 0.5;
            }

            return minimumLayerDistance;
        }

        /// <summary>
        /// True for upper-upper, lower-lower and upper-lower connector layer pairs; a lower layer
        /// followed by an upper layer is not a pair.
        /// </summary>
        private static bool IsGroupConnectorPair(HierarchicalLayoutLayerType first, HierarchicalLayoutLayerType second)
        {
            if (first != HierarchicalLayoutLayerType.UpperGroupConnectorNodes || second != HierarchicalLayoutLayerType.UpperGroupConnectorNodes)
            {
                if (first != HierarchicalLayoutLayerType.LowerGroupConnectorNodes || second != HierarchicalLayoutLayerType.LowerGroupConnectorNodes)
                {
                    if (first != HierarchicalLayoutLayerType.UpperGroupConnectorNodes)
                    {
                        return false;
                    }

                    return second == HierarchicalLayoutLayerType.LowerGroupConnectorNodes;
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Copies the x values of points into an array sorted ascending; duplicates are kept.
        /// </summary>
        private static double[] GetSortedXCoordinates(YList<PointD> points)
        {
            double[] array = new double[points.Count];
            int index = 0;
            foreach (PointD item in points)
            {
                array[index++] = item.X;
            }

            // Sorting lets label placement search the occupied x values in order.
            ArrayOps.Sort(array);
            return array;
        }

        /// <summary>
        /// Treats a missing candidate as disabled.
        /// </summary>
        private static bool IsLabelCandidate(LongEdgeLabelConfiguration candidate)
        {
            if (candidate != null)
            {
                return candidate.IsEnabled();
            }

            return false;
        }

        /// <summary>
        /// Routes one channel: places or disables labels, builds polyline bundles and their bends,
        /// runs the channel solver, then computes how much the target layer must move down. It
        /// moves chain dummies of polylines by that shift, updates row positions and returns the
        /// final shift.
        /// </summary>
        private double RouteChannel(LayoutGraph graph, HierarchicalLayoutContext context, HierarchicalLayoutLayer sourceLayer, double sourceBottom, HierarchicalLayoutLayer targetLayer, double targetTop, SelfLoopSegmentPlacer channel, IList<Edge> polylineEdges, double offset, double minimumExtraDistance, YList<PointD> portLocations, bool skipLabels, HierarchicalEdgeLabelHandler labelHelper)
        {
            // Occupied x values of this channel, used to test where a label fits.
            double[] xCoordinates = GetSortedXCoordinates(portLocations);
            foreach (SelfLoopSegmentPlacer.SegmentData item in channel.t7iI())
            {
                LongEdgeLabelConfiguration labelCandidate = item.nynf;
                if (!IsLabelCandidate(labelCandidate))
                {
                    continue;
                }

                // skipLabels is true whenever the channel contains polylines, which disables all
                // label candidates here.
                if (!skipLabels && labelCandidate.TryComputeLabelX(xCoordinates))
                {
                    item.Byn9 = labelCandidate.GetAboveHeight();
                    item.gync = labelCandidate.GetBelowHeight();
                    HierarchicalEdgeLabelHandler.RestoreLabelNodeBounds(labelCandidate.GetNode(), graph, labelHelper);
                }
                else
                {
                    // A label that cannot be placed is disabled, so the later MoveToY pass skips
                    // it.
                    labelCandidate.Disable();
                }
            }

            // Number of dummy layers between the two real layers: 0 for direct neighbors, 1 or 2
            // when group layers were skipped.
            int chainLength = targetLayer.Index - sourceLayer.Index - 1;
            double lengthDeficit = 0.0;
            double slopeDeficit = 0.0;
            // Grid support stored on the graph; polyline bends are snapped with it.
            GridPortSupport gridSnapper = GridPortSupport.GetFromGraph(graph);
            // Polylines are grouped into bundles whose x ranges overlap, and each bundle is placed
            // between the channel's obstacles.
            if (polylineEdges.Count > 0)
            {
                channel.I7Qh();
                channel.X7id();
                channel.Y7iW();
                // Two bounds per edge: start and end of its x range.
                IntervalBound[] bounds = new IntervalBound[polylineEdges.Count * 2];
                for (int i = 0; i < polylineEdges.Count; i++)
                {
                    Edge edge = polylineEdges[i];
                    double sourceX = edge.SourcePortLocation.X;
                    double targetX = GetChainEnd(edge, chainLength).TargetPortLocation.X;
                    double thickness = GetThickness(context, edge);
                    // The range is widened by thickness at both ends; for a right-to-left edge the
                    // start is sourceX plus thickness and the end targetX minus it.
                    bounds[i * 2] = new IntervalBound((!(sourceX < targetX)) ? (sourceX + thickness) : (sourceX - thickness), edge);
                    bounds[i * 2 + 1] = new IntervalBound((!(sourceX < targetX)) ? (targetX - thickness) : (targetX + thickness), edge);
                }

                // All bounds are sorted by x and swept once.
                int boundCount = polylineEdges.Count * 2;
                int openCount = 0;
                IList<Edge> bundle = new List<Edge>(polylineEdges.Count);
                ArrayOps.SortRange<IntervalBound>(bounds, 0, boundCount);
                // One bit per graph edge marks which polylines are currently open during the
                // sweep.
                GrowableBitSet openEdges = new GrowableBitSet(graph.Edges.Count);
                int bundleStart = 0;
                double bundleMinY = double.MinValue;
                double bundleMaxY = double.MaxValue;
                // The first bound met for an edge opens it and updates the bundle limits; the
                // second bound closes it. When no edge stays open, the current bundle is complete.
                // Example: A from 0 to 50, B from 30 to 80, C from 100 to 120 gives bundles A and
                // B, then C.
                for (int j = 0; j < boundCount; j++)
                {
                    Edge boundEdge = (Edge)bounds[j].Item;
                    // ogW holds for the second bound of an edge, because Cg2 ran on its first.
                    if (openEdges.ogW(boundEdge.Index))
                    {
                        openCount--;
                        // An open count of zero means the x range from bundleStart to here
                        // contains no other open polyline.
                        if (openCount == 0)
                        {
                            double startX = bounds[bundleStart].Position;
                            double endX = bounds[j].Position;
                            // x7i3 gives the top obstacle over the bundle's x range; NaN means
                            // none, and targetTop is used instead.
                            double upperY = channel.x7i3(startX, endX, 0.0);
                            if (double.IsNaN(upperY))
                            {
                                upperY = targetTop;
                            }

                            // The bundle may not go lower than any member's bundleMaxY.
                            upperY = Math.Min(bundleMaxY, upperY);
                            double lowerY = channel.W7iE(startX, endX, 0.0);
                            if (double.IsNaN(lowerY))
                            {
                                lowerY = sourceBottom;
                            }

                            // The bottom limit is raised to bundleMinY collected from member
                            // sources.
                            lowerY = Math.Max(bundleMinY, lowerY);
                            // Thick edges are stacked so they do not overlap; zero-thickness
                            // bundles get two simple bends per edge.
                            if (HasThickEdges(bundle, context))
                            {
                                YList<Edge> leftToRight = new YList<Edge>();
                                YList<Edge> rightToLeft = new YList<Edge>();
                                foreach (Edge bundleEdge in bundle)
                                {
                                    PointD sourceLocation = bundleEdge.SourcePortLocation;
                                    PointD targetLocation = GetChainEnd(bundleEdge, chainLength).TargetPortLocation;
                                    if (sourceLocation.X > targetLocation.X)
                                    {
                                        rightToLeft.Add(bundleEdge);
                                    }
                                    else
                                    {
                                        leftToRight.Add(bundleEdge);
                                    }
                                }

                                // Right-to-left edges are sorted by ascending source x and
                                // left-to-right ones by descending source x before stacking at the
                                // bottom.
                                ListHelpers.StableSort<Edge>(rightToLeft, (edge1, edge2) => W3.IEnumerableExtensions.Compare(edge1.SourcePortLocation.X, edge2.SourcePortLocation.X));
                                ListHelpers.StableSort<Edge>(leftToRight, (edge1, edge2) => -W3.IEnumerableExtensions.Compare(edge1.SourcePortLocation.X, edge2.SourcePortLocation.X));
                                // Source bends are stacked upward from lowerY.
                                AssignSourceBends(rightToLeft, lowerY, context, gridSnapper);
                                AssignSourceBends(leftToRight, lowerY, context, gridSnapper);
                                // Resorted by target x for stacking at the top.
                                ListHelpers.StableSort<Edge>(rightToLeft, (edge1, edge2) => W3.IEnumerableExtensions.Compare(edge1.TargetPortLocation.X, edge2.TargetPortLocation.X));
                                ListHelpers.StableSort<Edge>(leftToRight, (edge1, edge2) => -W3.IEnumerableExtensions.Compare(edge1.TargetPortLocation.X, edge2.TargetPortLocation.X));
                                AssignTargetBends(rightToLeft, upperY, chainLength, offset, context, gridSnapper);
                                AssignTargetBends(leftToRight, upperY, chainLength, offset, context, gridSnapper);
                                // After stacking, each edge's height and width are checked against
                                // its minimum length and slope; the half thickness is added to
                                // both deficits.
                                foreach (Edge bundleEdge in bundle)
                                {
                                    YList<MutablePoint> points = GetBends(bundleEdge);
                                    MutablePoint first = points.First;
                                    MutablePoint last = points.Last;
                                    PointD sourceLocation = bundleEdge.SourcePortLocation;
                                    PointD targetLocation = bundleEdge.TargetPortLocation;
                                    double halfThickness = GetThickness(context, bundleEdge) * 0.5;
                                    double width = Math.Abs(sourceLocation.X - targetLocation.X);
                                    double height = last.Y - first.Y;
                                    lengthDeficit = Math.Max(lengthDeficit, GetMinimumPolylineDistance(context, bundleEdge) - height) + halfThickness;
                                    slopeDeficit = Math.Max(slopeDeficit, width * GetMinimumSlope(context, bundleEdge) - height) + halfThickness;
                                }
                            }
                            else
                            {
                                // Each edge bends right below its source and right above its
                                // target, clamped by the bundle limits and snapped inward to the
                                // grid.
                                for (int k = 0; k < bundle.Count; k++)
                                {
                                    Edge bundleEdge = bundle[k];
                                    PointD sourceLocation = bundleEdge.SourcePortLocation;
                                    PointD targetLocation = GetChainEnd(bundleEdge, chainLength).TargetPortLocation;
                                    YList<MutablePoint> points = GetBends(bundleEdge);
                                    // Uses the lower of lowerY and the port in the drawing,
                                    // rounded up; example: lowerY 112 with grid 10 gives 120.
                                    double startY = gridSnapper.GetSmallestMultipleGreaterOrEqual((lowerY > sourceLocation.Y) ? lowerY : sourceLocation.Y);
                                    points.Add(new MutablePoint(sourceLocation.X, startY));
                                    // The target end uses the port y plus offset, rounded down;
                                    // example: 287 gives 280 with grid 10.
                                    double endY = gridSnapper.GetLargestMultipleLessOrEqual((upperY < targetLocation.Y + offset) ? upperY : (targetLocation.Y + offset));
                                    points.Add(new MutablePoint(targetLocation.X, endY));
                                    double width = Math.Abs(sourceLocation.X - targetLocation.X);
                                    double height = endY - startY;
                                    // Example: height 12 with minimum 20 gives a length deficit of
                                    // 8; width 100 with slope 0.2 needs 20 and gives a slope
                                    // deficit of 8.
                                    lengthDeficit = Math.Max(lengthDeficit, GetMinimumPolylineDistance(context, bundleEdge) - height);
                                    slopeDeficit = Math.Max(slopeDeficit, width * GetMinimumSlope(context, bundleEdge) - height);
                                }
                            }

                            // Limits are reset for the next bundle.
                            bundleMinY = double.MinValue;
                            bundleMaxY = double.MaxValue;
                            bundle.Clear();
                            bundleStart = j + 1;
                        }

                        // qgd runs after the bundle check, on both the closing and final bound.
                        openEdges.qgd(boundEdge.Index);
                        continue;
                    }

                    // An edge seen for the first time opens and joins the current bundle.
                    openEdges.Cg2(boundEdge.Index);
                    openCount++;
                    bundle.Add(boundEdge);
                    Edge chainEnd = GetChainEnd(boundEdge, chainLength);
                    // A real source raises bundleMinY to its port y plus first segment and bottom
                    // inset; in sketch mode the smaller of that and 0.4 of port y plus targetTop
                    // is used.
                    if (IsRegularContext(context.GetNodeContext(boundEdge.Source)))
                    {
                        // Sketch mode allows the bundle to start higher than the full first
                        // segment would allow.
                        if (fromSketchMode)
                        {
                            double required = boundEdge.SourcePortLocation.Y + GetMinimumSegmentLength(context, boundEdge, true) + context.GetNodeContext(boundEdge.Source).PortConstraint.Value.Bottom;
                            // Example: port 100 and targetTop 300 give 160; with a required 112,
                            // the smaller value 112 is used.
                            double proportional = (boundEdge.SourcePortLocation.Y + targetTop) * 0.4;
                            bundleMinY = Math.Max(bundleMinY, Math.Min(required, proportional));
                        }
                        else
                        {
                            // Normal mode uses the full requirement.
                            double previous = bundleMinY;
                            PointD sourceLocation = boundEdge.SourcePortLocation;
                            bundleMinY = Math.Max(previous, sourceLocation.Y + GetMinimumSegmentLength(context, boundEdge, true) + context.GetNodeContext(boundEdge.Source).PortConstraint.Value.Bottom);
                        }
                    }
                    else
                    {
                        // Non-real sources only keep the bundle below their port.
                        double previous = bundleMinY;
                        PointD sourceLocation = boundEdge.SourcePortLocation;
                        bundleMinY = Math.Max(previous, sourceLocation.Y);
                    }

                    // A real target lowers bundleMaxY to its port y plus offset minus last segment
                    // and top inset; sketch mode takes the larger of that and 0.6 of port y plus
                    // sourceBottom.
                    if (IsRegularContext(context.GetNodeContext(chainEnd.Target)))
                    {
                        if (fromSketchMode)
                        {
                            // Segment length and inset use boundEdge, while the port location
                            // comes from the chain end.
                            double required = chainEnd.TargetPortLocation.Y + offset - GetMinimumSegmentLength(context, boundEdge, false) - context.GetNodeContext(boundEdge.Target).PortConstraint.Value.Top;
                            double proportional = (chainEnd.TargetPortLocation.Y + sourceBottom) * 0.6;
                            bundleMaxY = Math.Min(bundleMaxY, Math.Max(required, proportional));
                        }
                        else
                        {
                            double previous = bundleMaxY;
                            PointD targetLocation = chainEnd.TargetPortLocation;
                            bundleMaxY = Math.Min(previous, targetLocation.Y + offset - GetMinimumSegmentLength(context, boundEdge, false) - context.GetNodeContext(boundEdge.Target).PortConstraint.Value.Top);
                        }
                    }
                    else
                    {
                        // Non-real chain end: only the port itself limits the bundle.
                        double previous = bundleMaxY;
                        PointD targetLocation = chainEnd.TargetPortLocation;
                        bundleMaxY = Math.Min(previous, targetLocation.Y + offset);
                    }
                }

                // x7i2 runs the channel after polylines were added; without polylines d7i7 runs in
                // sketch mode and i7i5 otherwise.
                channel.x7i2();
            }
            else if (fromSketchMode)
            {
                // Sketch mode uses its own solve call.
                channel.d7i7();
            }
            else
            {
                // Plain case without polylines.
                channel.i7i5();
            }

            // Current gap between the lowest point of the source layer and the top of the target
            // layer.
            double layerGap = targetTop - sourceBottom;
            double layerDistance = GetLayerDistance(sourceLayer, targetLayer);
            // Positive when the gap is smaller than the required layer distance.
            double missingDistance = layerDistance - layerGap;
            // In sketch mode the shift is what v7Q4 returns; otherwise H7Qz(0.0) is the starting
            // value.
            double shift = (fromSketchMode ? channel.v7Q4() : channel.H7Qz(0.0));
            // Normal mode takes the largest of the minimum extra distance, the channel's own
            // shift, the missing layer distance and the polyline deficits.
            if (!fromSketchMode)
            {
                double slopeExcess = slopeDeficit - lengthDeficit;
                // Slope may add at most defaultMaxBonusDistance beyond the length deficit;
                // example: length 4 and slope 30 give an excess of 26, below the cap of 150.
                slopeExcess = Math.Min(defaultMaxBonusDistance, slopeExcess);
                // Example: minimum extra 5, channel 12, missing -3, length 4 and slope excess 26
                // give 30.
                shift = Math.Max(Math.Max(Math.Max(minimumExtraDistance, shift), missingDistance), Math.Max(lengthDeficit, lengthDeficit + slopeExcess));
                // Rounded up to the grid so later layers stay on grid multiples.
                shift = gridSnapper.GetSmallestMultipleGreaterOrEqual(shift);
            }

            // Polyline ends must follow the target layer down, so their last bend moves by the
            // shift.
            if (chainLength == 0)
            {
                if (shift != 0.0)
                {
                    for (int l = 0; l < polylineEdges.Count; l++)
                    {
                        GetBends(polylineEdges[l]).Last.Y += shift;
                    }
                }
            }
            else if (chainLength == 2)
            {
                // Two dummy layers: the bends are replaced by moving the two dummies to the first
                // and last bend, so the chain's pieces draw the polyline.
                for (int m = 0; m < polylineEdges.Count; m++)
                {
                    Edge edge = polylineEdges[m];
                    YList<MutablePoint> points = GetBends(edge);
                    MutablePoint first = points.First;
                    MutablePoint last = points.Last;
                    // The bend list is emptied because the dummies now carry the shape.
                    points.Clear();
                    Node firstDummy = edge.Target;
                    Edge middleEdge = firstDummy.FirstOutEdge;
                    Node secondDummy = middleEdge.Target;
                    Edge lastEdge = secondDummy.FirstOutEdge;
                    // Zeroed port offsets make the chain pieces meet the dummies' centers exactly.
                    edge.TargetPortOffset = PointD.Origin;
                    middleEdge.SourcePortOffset = PointD.Origin;
                    middleEdge.TargetPortOffset = PointD.Origin;
                    lastEdge.SourcePortOffset = PointD.Origin;
                    // The second dummy moves down by the shift along with the target layer.
                    firstDummy.Layout.SetCenter(first.X, first.Y);
                    double y = last.Y + shift;
                    secondDummy.Layout.SetCenter(last.X, y);
                }
            }
            else if (chainLength == 1)
            {
                // One dummy layer: the dummy moves to the last bend after the shift, and the edge
                // keeps its first bend.
                for (int n = 0; n < polylineEdges.Count; n++)
                {
                    Edge edge = polylineEdges[n];
                    // Last is the bend above the target; its y moves by the shift before the dummy
                    // is placed on it.
                    MutablePoint last = GetBends(edge).Last;
                    last.Y += shift;
                    Node dummy = edge.Target;
                    Edge nextEdge = dummy.FirstOutEdge;
                    edge.TargetPortOffset = PointD.Origin;
                    nextEdge.SourcePortOffset = PointD.Origin;
                    dummy.Layout.SetCenter(last.X, last.Y);
                }
            }

            // O7il passes the shift to the channel so its stored heights match the moved target
            // layer.
            if (shift != 0.0)
            {
                channel.O7il(shift);
            }

            // EnsureDistance may change the shift to meet group distances; the returned value is
            // what the caller adds to offset.
            shift = groupHandler.EnsureDistance(channel, layerDistance, shift);
            // When a row boundary lies in this channel, the previous row ends half the gap above
            // it and the current row starts half the gap below it.
            if (currentRow != null)
            {
                double rowBoundary = channel.C7ie(currentRow);
                double rowGap = GetMinimumHeightBetween(previousRow, currentRow);
                // Example: boundary 200, gap 20, previous row at 100: height 90 and current row at
                // 210; the rows between start at 190.
                previousRow.Height = rowBoundary - rowGap * 0.5 - previousRow.Position;
                PlaceRowsBetween(previousRow, currentRow);
                // previousRow is updated so the next channel measures from the current row.
                currentRow.Position = rowBoundary + rowGap * 0.5;
                previousRow = currentRow;
            }

            return shift;
        }

        /// <summary>
        /// True when any edge of the list has a thickness above zero.
        /// </summary>
        private static bool HasThickEdges(IList<Edge> edges, HierarchicalLayoutContext context)
        {
            foreach (Edge item in edges)
            {
                if (context.GetEdgeContext(item).Thickness > 0.0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stacks bends just below the sources of a sorted run of edges; the stack restarts at
        /// minimumY whenever two edges are separated. Each edge takes half its thickness above and
        /// below its bend. Example: thicknesses 4 and 6 from 100 place bends at 102 and 107, before
        /// snapping.
        /// </summary>
        private void AssignSourceBends(YList<Edge> edges, double minimumY, HierarchicalLayoutContext context, GridPortSupport gridSnapper)
        {
            double y = minimumY;
            Edge previous = null;
            for (ListCell<Edge> cell = edges.FirstCell; cell != null; cell = cell.Next)
            {
                Edge edge = cell.Info;
                PointD sourceLocation = edge.SourcePortLocation;
                YList<MutablePoint> bends = GetBends(edge);
                // Separated edges do not need to stack, so their bends start again from the bottom
                // limit.
                if (previous != null && AreSeparated(previous, edge, context, true))
                {
                    y = minimumY;
                }

                // The bend sits at the middle of the room the edge takes.
                y += GetThickness(context, edge) * 0.5;
                // Uses the lower of the stack height and the port in the drawing, rounded up to
                // the grid.
                double bendY = gridSnapper.GetSmallestMultipleGreaterOrEqual((y > sourceLocation.Y) ? y : sourceLocation.Y);
                bends.Add(new MutablePoint(sourceLocation.X, bendY));
                y += GetThickness(context, edge) * 0.5;
                previous = edge;
            }
        }

        /// <summary>
        /// Two edges are separated when their port x values at the chosen end differ by more than
        /// the sum of their thicknesses; example: x 10 and 20 with thicknesses 4 and 5 give 10
        /// above 9, so true.
        /// </summary>
        private bool AreSeparated(Edge first, Edge second, HierarchicalLayoutContext context, bool atSource)
        {
            PointD firstLocation = (atSource ? first.SourcePortLocation : first.TargetPortLocation);
            PointD secondLocation = (atSource ? second.SourcePortLocation : second.TargetPortLocation);
            // The thickness sum is the room both edges need side by side.
            return Math.Abs(firstLocation.X - secondLocation.X) > GetThickness(context, first) + GetThickness(context, second);
        }

        /// <summary>
        /// Stacks bends just above the targets: each run of adjacent edges starts below maximumY by
        /// its total thickness, so the run ends at maximumY. Example: thicknesses 4 and 6 below 200
        /// start at 190 and place bends at 192 and 197.
        /// </summary>
        private void AssignTargetBends(YList<Edge> edges, double maximumY, int chainLength, double offset, HierarchicalLayoutContext context, GridPortSupport gridSnapper)
        {
            Edge previous = null;
            // The first run's thickness is subtracted up front so the stack fills up to maximumY.
            double y = maximumY - GetBundleThickness(edges.FirstCell, context);
            for (ListCell<Edge> cell = edges.FirstCell; cell != null; cell = cell.Next)
            {
                Edge edge = cell.Info;
                PointD targetLocation = GetChainEnd(edge, chainLength).TargetPortLocation;
                YList<MutablePoint> bends = GetBends(edge);
                // A separated edge starts a new run, whose thickness is measured from its own
                // cell.
                if (previous != null && AreSeparated(previous, edge, context, false))
                {
                    y = maximumY - GetBundleThickness(cell, context);
                }

                y += GetThickness(context, edge) * 0.5;
                // Uses the higher of the stack height and the target port plus offset, rounded
                // down to the grid.
                double bendY = gridSnapper.GetLargestMultipleLessOrEqual((y < targetLocation.Y + offset) ? y : (targetLocation.Y + offset));
                bends.Add(new MutablePoint(targetLocation.X, bendY));
                y += GetThickness(context, edge) * 0.5;
                previous = edge;
            }
        }

        /// <summary>
        /// Total thickness of consecutive edges starting at firstCell, up to the first pair
        /// separated at the target end.
        /// </summary>
        private double GetBundleThickness(ListCell<Edge> firstCell, HierarchicalLayoutContext context)
        {
            Edge previous = null;
            double thickness = 0.0;
            for (ListCell<Edge> cell = firstCell; cell != null; cell = cell.Next)
            {
                Edge edge = cell.Info;
                // Stops at the first gap, so later runs are measured on their own.
                if (previous != null && AreSeparated(previous, edge, context, false))
                {
                    break;
                }

                thickness += GetThickness(context, edge);
                previous = edge;
            }

            return thickness;
        }

        /// <summary>
        /// Follows the chain from edge through dummy nodes: one step for a chain length of 1, two
        /// for 2, none otherwise.
        /// </summary>
        private static Edge GetChainEnd(Edge edge, int chainLength)
        {
            switch (chainLength)
            {
                case 1:
                    return edge.Target.FirstOutEdge;
                case 2:
                    return edge.Target.FirstOutEdge.Target.FirstOutEdge;
                default:
                    return edge;
            }
        }

        /// <summary>
        /// Compares the context type to Regular.
        /// </summary>
        private static bool IsRegularContext(HierarchicalLayoutNodeContext nodeContext)
        {
            return nodeContext.Type == HierarchicalLayoutNodeType.Regular;
        }

        /// <summary>
        /// True for proxies of edges at a group and of content edges at a group.
        /// </summary>
        private static bool IsGroupProxy(HierarchicalLayoutNodeContext nodeContext)
        {
            HierarchicalLayoutNodeType type = nodeContext.Type;
            if (type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Real node or group proxy, the node types that impose segment length and inset limits.
        /// </summary>
        private static bool IsRegularOrGroupProxy(HierarchicalLayoutNodeContext nodeContext)
        {
            if (!IsRegularContext(nodeContext))
            {
                return IsGroupProxy(nodeContext);
            }

            return true;
        }

        /// <summary>
        /// Edge group id of a node; nodes with exactly two edges are treated as chain nodes and
        /// return null.
        /// </summary>
        private static object GetEdgeGroupId(Node node, HierarchicalLayoutContext context)
        {
            // A degree of two hides any group id the node's context has.
            if (node.Degree == 2)
            {
                return null;
            }

            return context.GetNodeContext(node).EdgeGroupId;
        }

        /// <summary>
        /// Bend list of an edge, created and stored on first use; edgeBends must exist, so this
        /// only works during GNjt.
        /// </summary>
        private YList<MutablePoint> GetBends(Edge edge)
        {
            YList<MutablePoint> bends = edgeBends[edge];
            // Creating the list here lets callers add points without checking for a missing entry.
            if (bends == null)
            {
                bends = new YList<MutablePoint>();
                edgeBends[edge] = bends;
            }

            return bends;
        }

        /// <summary>
        /// Adds each non-vertical piece between consecutive bends as a sloped line to border,
        /// keeping the higher value. Vertical pieces are skipped, and the pieces from the ports to
        /// the first and last bend are not included.
        /// </summary>
        private void MergeBendsIntoBorder(Edge edge, BorderLine border)
        {
            YList<MutablePoint> bends = GetBends(edge);
            if (bends == null)
            {
                return;
            }

            MutablePoint previous = null;
            foreach (MutablePoint item in bends)
            {
                // Pieces with equal x have no width and add nothing to a line indexed by x.
                if (previous != null && previous.X != item.X)
                {
                    // BorderLine takes the smaller x first, so the endpoints are ordered before
                    // building it.
                    if (previous.X < item.X)
                    {
                        border.MergeWithMax(new BorderLine(previous.X, item.X, previous.Y, item.Y));
                    }
                    else
                    {
                        border.MergeWithMax(new BorderLine(item.X, previous.X, item.Y, previous.Y));
                    }
                }

                previous = item;
            }
        }

        /// <summary>
        /// Merges the outline of one node into border, at the top when isTop and at the bottom
        /// otherwise, with offset added to every y. Side proxies add a line between themselves and
        /// their owning node; other nodes add their box with spacing and insets, their shape
        /// outline and room around ports that lie outside the box.
        /// </summary>
        private void MergeNodeBorder(LayoutGraph graph, HierarchicalLayoutContext context, BorderLine border, Node node, NodeLayout layout, double offset, bool isTop)
        {
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            HierarchicalLayoutNodeType type = nodeContext.Type;
            // Side proxies only block the strip between the proxy and the owning node's center.
            if (type == HierarchicalLayoutNodeType.SideProxy || type == HierarchicalLayoutNodeType.SameLayerSideProxy)
            {
                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(nodeContext.AssociatedEdge);
                HierarchicalLayoutEdgeDescriptor edgeDescriptor = edgeContext.EdgeDescriptor;
                Node associatedNode = nodeContext.AssociatedNode;
                PointD center = node.Layout.Center;
                double centerX = associatedNode.Layout.CenterX;
                RoutingStyleDescriptor routingStyleDescriptor = edgeDescriptor.RoutingStyleDescriptor;
                // Octilinear same-layer or side edges leave the proxy at 45 degrees, so the line
                // gets a sloped part near the proxy.
                bool octilinearSameLayer = type == HierarchicalLayoutNodeType.SameLayerSideProxy && routingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Octilinear;
                bool octilinearSide = type == HierarchicalLayoutNodeType.SideProxy && routingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Octilinear;
                if (octilinearSameLayer || octilinearSide)
                {
                    // Example: a connection offset of 14.14 gives a slope width of about 10.
                    double slopeWidth = HierarchicalLayoutCore.GetEdgeConnectionOffset(edgeContext) / Sqrt2;
                    // Top side merges with the lower value; the bottom side below merges with the
                    // higher value.
                    if (isTop)
                    {
                        if (centerX > center.X)
                        {
                            BorderLine borderLine = new BorderLine(center.X, centerX, center.Y + offset);
                            borderLine.SetSloped(center.X, center.X + slopeWidth, center.Y + offset - slopeWidth, 1.0);
                            border.MergeWithMin(borderLine);
                            return;
                        }

                        BorderLine borderLine2 = new BorderLine(centerX, center.X, center.Y + offset);
                        borderLine2.SetSloped(center.X - slopeWidth, center.X, center.Y + offset, -1.0);
                        border.MergeWithMin(borderLine2);
                        return;
                    }

                    if (centerX > center.X)
                    {
                        BorderLine borderLine3 = new BorderLine(center.X, centerX, center.Y + offset);
                        borderLine3.SetSloped(center.X, center.X + slopeWidth, center.Y + offset + slopeWidth, -1.0);
                        border.MergeWithMax(borderLine3);
                        return;
                    }

                    BorderLine borderLine4 = new BorderLine(centerX, center.X, center.Y + offset);
                    borderLine4.SetSloped(center.X - slopeWidth, center.X, center.Y + offset, 1.0);
                    border.MergeWithMax(borderLine4);
                    return;
                }

                // Orthogonal: a flat line from proxy center to node center, extended by 1.0 at its
                // right end.
                if (isTop)
                {
                    if (centerX > center.X)
                    {
                        // The order of the two x values depends on which side of the node the
                        // proxy lies.
                        border.SetMinValue(center.X, centerX + 1.0, center.Y + offset);
                    }
                    else
                    {
                        border.SetMinValue(centerX, center.X + 1.0, center.Y + offset);
                    }
                }
                else if (centerX > center.X)
                {
                    border.SetMaxValue(center.X, centerX + 1.0, center.Y + offset);
                }
                else
                {
                    border.SetMaxValue(centerX, center.X + 1.0, center.Y + offset);
                }

                return;
            }

            // Regular nodes are spaced by the node-to-edge distance.
            double distance = k77c();
            // Same-layer edge geometry of the node is merged first by sameLayerRouter.
            sameLayerRouter.Q7b7(graph, context, border, node, nodeContext, offset, isTop);
            InsetsD? insets = nodeContext.PortConstraint;
            bool isGroupBegin = nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin;
            bool isGroupEnd = nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd;
            bool noSpacing = layerHelper.BelongsToTabularGroup(node, nodeContext);
            // Group end nodes get no left spacing and group begin nodes no right spacing; nodes in
            // tabular groups get none on either side.
            double leftSpacing = ((isGroupEnd || noSpacing) ? 0.0 : distance);
            double rightSpacing = ((isGroupBegin || noSpacing) ? 0.0 : distance);
            // The box uses the port constraint insets; PortConstraint must have a value here,
            // since .Value is read without a check.
            if (isTop)
            {
                // Example: X 100, width 40, spacing 10, insets 2: the top line runs from 88 to 152
                // at the node's top minus the top inset.
                border.SetMinValue(layout.X - leftSpacing - insets.Value.Left, layout.X + layout.Width + rightSpacing + insets.Value.Right, offset + layout.Y - insets.Value.Top);
                // A stored shape outline is relative to the node; it is shifted to absolute
                // coordinates, merged, then shifted back so the stored line stays relative.
                if (nodeContext is RegularNodeContext shapedContext && shapedContext.GetBorderLine(0) is BorderLine shapeLine)
                {
                    shapeLine.AddPositionOffset(layout.X);
                    shapeLine.AddValueOffset(layout.Y + offset);
                    border.MergeWithMin(shapeLine);
                    // The reverse shifts run in reverse order, value first, then position.
                    shapeLine.AddValueOffset(-(layout.Y + offset));
                    shapeLine.AddPositionOffset(0.0 - layout.X);
                }

                // An in-port outside the spaced box blocks a strip twice the spacing wide around
                // its x at the node's top.
                for (Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    PointD targetLocation = edge.TargetPortLocation;
                    // Ports inside the box are already covered by the box line.
                    if (targetLocation.X < layout.X - distance - insets.Value.Left || targetLocation.X > layout.X + layout.Width + distance + insets.Value.Right)
                    {
                        border.SetMinValue(targetLocation.X - distance, targetLocation.X + distance, offset + layout.Y);
                    }
                }
            }
            else
            {
                // Bottom side: the box reaches the node's bottom plus the bottom inset and merges
                // with the higher value.
                border.SetMaxValue(layout.X - leftSpacing - insets.Value.Left, layout.X + layout.Width + rightSpacing + insets.Value.Right, offset + layout.Y + layout.Height + insets.Value.Bottom);
                // Border line index 2 is the node's bottom outline.
                if (nodeContext is RegularNodeContext shapedContext2 && shapedContext2.GetBorderLine(2) is BorderLine shapeLine2)
                {
                    shapeLine2.AddPositionOffset(layout.X);
                    shapeLine2.AddValueOffset(layout.Y + offset);
                    border.MergeWithMax(shapeLine2);
                    shapeLine2.AddValueOffset(-(layout.Y + offset));
                    shapeLine2.AddPositionOffset(0.0 - layout.X);
                }

                // Out-ports outside the box block a strip at the node's bottom.
                for (Edge edge2 = node.FirstOutEdge; edge2 != null; edge2 = edge2.Next)
                {
                    PointD sourceLocation = edge2.SourcePortLocation;
                    if (sourceLocation.X < layout.X - distance - insets.Value.Left || sourceLocation.X > layout.X + layout.Width + distance + insets.Value.Right)
                    {
                        border.SetMaxValue(sourceLocation.X - distance, sourceLocation.X + distance, offset + layout.Y + layout.Height);
                    }
                }
            }
        }

        internal static int h77H(PortSides side, int defaultValue)
        {
            switch (side)
            {
                case PortSides.Top:
                    return 0;
                case PortSides.Right:
                    return 1;
                case PortSides.Bottom:
                    return 2;
                case PortSides.Left:
                    return 3;
                // Values that are not one of the four single sides fall here.
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// Side index of a port candidate, or defaultValue when the candidate is null.
        /// </summary>
        internal static int g77K(LayoutPortCandidate candidate, int defaultValue)
        {
            if (candidate != null)
            {
                return h77H(candidate.Side, defaultValue);
            }

            return defaultValue;
        }

        /// <summary>
        /// Accessors for the node-to-edge and edge-to-edge distances; X7gk calls the setters with
        /// the layout's values.
        /// </summary>
        [SpecialName]
        public double k77c()
        {
            return nodeToEdgeDistance;
        }

        [SpecialName]
        public void J77t(double value)
        {
            nodeToEdgeDistance = value;
        }

        [SpecialName]
        public double P77k()
        {
            return edgeToEdgeDistance;
        }

        /// <summary>
        /// Also forwarded to sameLayerRouter so same-layer routing uses the same spacing.
        /// </summary>
        [SpecialName]
        public void E77h(double value)
        {
            edgeToEdgeDistance = value;
            // W7bQ receives the new value.
            sameLayerRouter.W7bQ(value);
        }

        /// <summary>
        /// One end of a polyline's x range in the sweep of RouteChannel, sorted by Position only.
        /// </summary>
        internal sealed class IntervalBound : IComparable
        {
            internal double Position;
            internal object Item;

            internal IntervalBound(double position, object item)
            {
                Position = position;
                Item = item;
            }

            /// <summary>
            /// Two bounds with equal Position compare as equal.
            /// </summary>
            public int CompareTo(object other)
            {
                return W3.IEnumerableExtensions.Compare(Position, ((IntervalBound)other).Position);
            }
        }

        /// <summary>
        /// Orders edges by the y offset of their port at Anchor, largest first; example: offsets 5
        /// and -3 put the edge with 5 first.
        /// </summary>
        private sealed class PortOffsetComparer : IComparer<Edge>
        {
            /// <summary>
            /// Must be set before sorting; NNjq sets it to the node whose same-layer buckets are
            /// sorted.
            /// </summary>
            internal Node Anchor;

            /// <summary>
            /// The offset at the source end is used when the source is Anchor, the target end
            /// otherwise.
            /// </summary>
            public int Compare(Edge first, Edge second)
            {
                double firstOffset;
                if (first.Source == Anchor)
                {
                    firstOffset = first.SourcePortOffset.Y;
                }
                else if (first.Target == Anchor)
                {
                    firstOffset = first.TargetPortOffset.Y;
                }
                else
                {
                    // An edge not touching Anchor throws InvalidOperationException.
                    throw new InvalidOperationException();
                }

                double secondOffset;
                if (second.Source == Anchor)
                {
                    secondOffset = second.SourcePortOffset.Y;
                }
                else if (second.Target == Anchor)
                {
                    secondOffset = second.TargetPortOffset.Y;
                }
                else
                {
                    throw new InvalidOperationException();
                }

                // Returns -1 when the first offset is larger, 1 when smaller, 0 when equal or
                // either is NaN.
                if (!(firstOffset > secondOffset))
                {
                    return (firstOffset < secondOffset) ? 1 : 0;
                }

                return -1;
            }
        }
    }
}
