/*
 * Lays out a layout graph against a rectangular area that is stored as four border lines.
 * FillAreaLayout.ApplyLayout sets up labeling and an optional stop time, then runs the stage stack
 * with ApplyLayoutCore as its core. ApplyLayoutCore stops early without a positive area, widens
 * the fixed-node data to group descendants, and runs FillAreaLayoutCore either directly or inside
 * the x2Wg and FixGroupContentStage chain. Across that chain, x2Wg and its inner layers share one
 * per-edge N5qb map of end-point offsets. FillAreaLayoutData loads fixed nodes, component ids and
 * margins under the keys that ApplyLayoutCore and its stages read, and AreaEdgeRoutingData carries
 * routing settings to an IAreaEdgeRouter such as LayoutAlgorithmEdgeRouter.
 */
namespace W3
{
    /// <summary>
    /// Immutable pair of doubles; BWzp returns the first constructor argument and zWzf returns the
    /// second.
    /// </summary>
    internal sealed class WWzV
    {
        private readonly double firstValue;

        private readonly double secondValue;

        internal WWzV(double first, double second)
        {
            firstValue = first;
            secondValue = second;
        }

        public double BWzp()
        {
            return firstValue;
        }

        public double zWzf()
        {
            return secondValue;
        }
    }
}

namespace W3
{
    /// <summary>
    /// Adapts a plain layout algorithm to the IAreaEdgeRouter shape, so edge routing becomes one
    /// run of the wrapped layout on the context's graph.
    /// </summary>
    internal sealed class LayoutAlgorithmEdgeRouter : IAreaEdgeRouter
    {
        private readonly zaldaNia.Layout.ILayoutAlgorithm coreLayout;

        internal LayoutAlgorithmEdgeRouter(zaldaNia.Layout.ILayoutAlgorithm layout)
        {
            coreLayout = layout;
        }

        public void WNiG(AreaEdgeRoutingData context)
        {
        }

        public void RouteEdges(AreaEdgeRoutingData context)
        {
            // A router built with a null layout leaves the graph untouched.
            if (coreLayout != null)
            {
                coreLayout.ApplyLayout(context.P2dl());
            }
        }

        public zaldaNia.Layout.ILayoutAlgorithm XNiS()
        {
            return coreLayout;
        }
    }
}

namespace W3
{
    /// <summary>
    /// Holds the graph and settings for one area edge routing pass; apart from the constructor-only
    /// values, its members are plain getter and setter pairs.
    /// </summary>
    internal sealed class AreaEdgeRoutingData
    {
        private double distance;

        /// <summary>
        /// Kept apart from routingStyle: j2dd always returns the style given to the constructor,
        /// even after J2dg has replaced the current style.
        /// </summary>
        private readonly zaldaNia.Layout.Partial.RoutingStyle initialRoutingStyle;

        private zaldaNia.Layout.Partial.RoutingStyle routingStyle;

        private System.Collections.Generic.List<EdgeEndRoutingData> edgeInfos;

        private System.TimeSpan duration;

        private zaldaNia.Layout.Router.MonotonicPathRestrictions monotonicPathRestrictions;

        private readonly bool option;

        private readonly zaldaNia.Layout.Graph.LayoutGraph graph;

        private readonly bool firstOption;

        private readonly bool secondOption;

        private readonly bool thirdOption;

        internal AreaEdgeRoutingData(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Partial.RoutingStyle style)
        {
            this.graph = graph;
            initialRoutingStyle = style;
            // The current style starts equal to the initial style, so s2d2 and j2dd agree until
            // J2dg is called again.
            J2dg(style);
        }

        /// <summary>
        /// Only option is set here; the three flags read by G2dR, e2dM and p2d8 keep their default
        /// of false.
        /// </summary>
        internal AreaEdgeRoutingData(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Partial.RoutingStyle style, bool option) : this(graph, style)
        {
            this.option = option;
        }

        /// <summary>
        /// Only the three flags are set here; option, read by c2dY, stays false.
        /// </summary>
        internal AreaEdgeRoutingData(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Partial.RoutingStyle style, bool first, bool second, bool third) : this(graph, style)
        {
            firstOption = first;
            secondOption = second;
            thirdOption = third;
        }

        public double kWzC()
        {
            return distance;
        }

        public void fWz4(double value)
        {
            distance = value;
        }

        public zaldaNia.Layout.Partial.RoutingStyle j2dd()
        {
            return initialRoutingStyle;
        }

        public zaldaNia.Layout.Partial.RoutingStyle s2d2()
        {
            return routingStyle;
        }

        public void J2dg(zaldaNia.Layout.Partial.RoutingStyle value)
        {
            routingStyle = value;
        }

        public System.Collections.Generic.List<EdgeEndRoutingData> B2dX()
        {
            return edgeInfos;
        }

        public void V2d5(System.Collections.Generic.List<EdgeEndRoutingData> value)
        {
            edgeInfos = value;
        }

        public System.TimeSpan M2dN()
        {
            return duration;
        }

        public void s2dL(System.TimeSpan value)
        {
            duration = value;
        }

        public zaldaNia.Layout.Router.MonotonicPathRestrictions E2dA()
        {
            return monotonicPathRestrictions;
        }

        public void H2dE(zaldaNia.Layout.Router.MonotonicPathRestrictions value)
        {
            monotonicPathRestrictions = value;
        }

        public bool c2dY()
        {
            return option;
        }

        public zaldaNia.Layout.Graph.LayoutGraph P2dl()
        {
            return graph;
        }

        public bool G2dR()
        {
            return firstOption;
        }

        public bool e2dM()
        {
            return secondOption;
        }

        public bool p2d8()
        {
            return thirdOption;
        }
    }
}

namespace zaldaNia.Layout.Partial
{
    /// <summary>
    /// Runs a layout that is confined to Area, with labeling and an optional time limit wrapped
    /// around it through the stage stack.
    /// </summary>
    public class FillAreaLayout : ILayoutAlgorithm
    {
        /// <summary>
        /// Index 0 is built for Direction.Up, 1 for Right, 2 for Down and 3 for Left; the Area
        /// getter depends on this order. A null array means no area, and then ApplyLayoutCore does
        /// nothing.
        /// </summary>
        private BorderLine[] borderLines;

        /// <summary>
        /// Taken from the graph context at the start of ApplyLayoutCore; L2dT reports zero
        /// remaining time once it signals a stop.
        /// </summary>
        private Graph.LayoutAbortController abortController;

        /// <summary>
        /// Set at the start of ApplyLayoutCore; L2dT measures elapsed time from this point.
        /// </summary>
        private global::System.DateTime startTime;

        private LayoutOrientation orientation;

        private double gridSpacing;

        /// <summary>
        /// The layout grid of the graph being laid out, or null; CenterInArea shifts its rows and
        /// columns together with the nodes.
        /// </summary>
        internal Grid.LayoutGrid P2dZ;

        private ComponentAssignmentStrategy componentAssignmentStrategy;

        [zaldaNia.Annotations.NotNull]
        public static readonly Graph.NodeDataKey<object> ComponentIdDataKey = W3.bXdP.iX7E;

        private readonly LayoutStageStack layoutStages = new LayoutStageStack();

        [zaldaNia.Annotations.NotNull]
        public static readonly Graph.NodeDataKey<bool> FixedNodeDataKey = W3.bXdP.jX73;

        private double spacing = 10;

        /// <summary>
        /// The constructor places a GenericLabeling stage here, and ApplyLayout links all stages
        /// around ApplyLayoutCore.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        public LayoutStageStack LayoutStages
        {
            get
            {
                return layoutStages;
            }
        }

        [zaldaNia.Annotations.NotNull]
        public Layout.Labeling.GenericLabeling GenericLabeling
        {
            get
            {
                // Looks up the stage by its type, so it finds the labeling stage only while the
                // stack still holds one.
                return LayoutStages.Get<Layout.Labeling.GenericLabeling>();
            }
        }

        /// <summary>
        /// TimeSpan.MaxValue means no limit; ApplyLayout registers a stop time only when this value
        /// is smaller.
        /// </summary>
        private global::System.TimeSpan stopDuration = global::System.TimeSpan.MaxValue;

        public double GridSpacing
        {
            get
            {
                return gridSpacing;
            }

            set
            {
                // Zero is accepted. CenterInArea passes this value to SnapDown when it computes
                // the shift.
                if (value < 0)
                {
                    throw new global::System.ArgumentException("Negative grid spacing value: " + value);
                }
                gridSpacing = value;
            }
        }

        public ComponentAssignmentStrategy ComponentAssignmentStrategy
        {
            get
            {
                return componentAssignmentStrategy;
            }
            set
            {
                componentAssignmentStrategy = value;
            }
        }

        public FillAreaLayout()
        {
            // The labeling stage is given a zero stop duration and FillEmptyScope set to false;
            // ApplyLayout reconfigures it through ConfigureGenericLabeling for each run.
            LayoutStages.Append(new Layout.Labeling.GenericLabeling()
            {
                Enabled = true,
                FillEmptyScope = false,
                StopDuration = global::System.TimeSpan.Zero
            });
        }

        public global::System.TimeSpan StopDuration
        {
            get
            {
                return stopDuration;
            }
            set
            {
                stopDuration = value;
            }
        }

        /// <summary>
        /// Returns the time left for the current run. An abort signal gives zero, an unlimited
        /// StopDuration gives MaxValue, and otherwise the result is StopDuration minus elapsed
        /// time, clamped at zero. For example, a 5 s limit after 2 s leaves 3 s, and after 7 s the
        /// raw −2 s becomes zero.
        /// </summary>
        internal global::System.TimeSpan L2dT()
        {
            if (abortController != null && abortController.Check())
            {
                return global::System.TimeSpan.Zero;
            }
            if (StopDuration == global::System.TimeSpan.MaxValue)
            {
                return global::System.TimeSpan.MaxValue;
            }
            global::System.TimeSpan remaining = StopDuration - W3.TimeLimitClock.Elapsed(startTime);
            if (global::System.TimeSpan.Zero > remaining)
            {
                return global::System.TimeSpan.Zero;
            }
            return remaining;
        }

        /// <summary>
        /// True while L2dT reports time left, so the check also reflects the abort controller.
        /// </summary>
        internal bool j2dv()
        {
            return L2dT() > global::System.TimeSpan.Zero;
        }

        [zaldaNia.Annotations.CanBeNull]
        public zaldaNia.Geometry.RectD? Area
        {
            get
            {
                // A null array means the Area setter was last given null or was never called.
                if (borderLines == null)
                {
                    return null;
                }
                // Each side comes from the border line built for that direction, so width is right
                // minus left and height is bottom minus top.
                double top = borderLines[0].MinValue;
                double bottom = borderLines[2].MaxValue;
                double left = borderLines[3].MinValue;
                double right = borderLines[1].MaxValue;
                return new zaldaNia.Geometry.RectD(left, top, right - left, bottom - top);
            }
            set
            {
                if (!value.HasValue)
                {
                    borderLines = null;
                    return;
                }
                // A single blocker is made from the rectangle, and each of the four stepped border
                // lines is built from it.
                global::System.Collections.Generic.List<W3.BorderLineUtil.Blocker> rectangles = new global::System.Collections.Generic.List<W3.BorderLineUtil.Blocker>();
                rectangles.Add(W3.BorderLineUtil.Blocker.FromRectangle(value.Value));
                borderLines = new BorderLine[4];
                borderLines[0] = W3.BorderLineUtil.CreateSteppedBorderLine(rectangles, Direction.Up, true);
                borderLines[1] = W3.BorderLineUtil.CreateSteppedBorderLine(rectangles, Direction.Right, true);
                borderLines[2] = W3.BorderLineUtil.CreateSteppedBorderLine(rectangles, Direction.Down, true);
                borderLines[3] = W3.BorderLineUtil.CreateSteppedBorderLine(rectangles, Direction.Left, true);
            }
        }

        public double Spacing
        {
            get
            {
                return spacing;
            }
            set
            {
                // Zero is accepted; negative values throw, and the stored value is left unchanged.
                if (value < 0)
                {
                    throw new global::System.ArgumentException("Spacing value must not be negative");
                }
                spacing = value;
            }
        }

        /// <summary>
        /// True only for NodeLabelPlacement.Consider, which is also the default.
        /// </summary>
        internal bool c2d9()
        {
            return NodeLabelPlacement == NodeLabelPlacement.Consider;
        }

        /// <summary>
        /// True only for FillAreaLayoutEdgeLabelPlacement.Consider, the default;
        /// ApplyLayoutWithGroups checks it before its post-layout labeling step.
        /// </summary>
        internal bool i2dq()
        {
            return EdgeLabelPlacement == FillAreaLayoutEdgeLabelPlacement.Consider;
        }

        private NodeLabelPlacement nodeLabelPlacement = NodeLabelPlacement.Consider;

        public NodeLabelPlacement NodeLabelPlacement
        {
            get
            {
                return nodeLabelPlacement;
            }
            set
            {
                nodeLabelPlacement = value;
            }
        }

        private FillAreaLayoutEdgeLabelPlacement edgeLabelPlacement = FillAreaLayoutEdgeLabelPlacement.Consider;

        public FillAreaLayoutEdgeLabelPlacement EdgeLabelPlacement
        {
            get
            {
                return edgeLabelPlacement;
            }
            set
            {
                edgeLabelPlacement = value;
            }
        }

        private PartialLayoutOrientation layoutOrientation = PartialLayoutOrientation.None;

        public PartialLayoutOrientation LayoutOrientation
        {
            get
            {
                return layoutOrientation;
            }
            set
            {
                layoutOrientation = value;
            }
        }

        /// <summary>
        /// Each run temporarily changes the labeling configuration and, with a limited
        /// StopDuration, registers a stop time. The stage stack is then run with ApplyLayoutCore as
        /// its core, and the changes collected in state are undone afterwards.
        /// </summary>
        public virtual void ApplyLayout(Graph.LayoutGraph graph)
        {
            W3.RestoreTokenCore state = new W3.RestoreTokenCore();
            // The token undoes the labeling setup for this run's node and edge label settings when
            // state.Restore runs.
            state.AddToken(W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, NodeLabelPlacement, EdgeLabelPlacement));
            if (StopDuration < global::System.TimeSpan.MaxValue)
            {
                Layout.Graph.LayoutAbortController controller = graph.Context.LayoutAbortController;
                state.AddAction(controller.registerStopTime(StopDuration));
            }
            // Every stage in the stack wraps ApplyLayoutCore, so stages run their own work before
            // and after the core.
            LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, new global::System.Action<Graph.LayoutGraph>(ApplyLayoutCore)).ApplyLayout(graph);
            state.Restore();
        }

        /// <summary>
        /// Does nothing when there is no area or the area has zero or negative width or height. In
        /// that case the abort controller, start time and grid are not updated either.
        /// </summary>
        protected internal void ApplyLayoutCore([zaldaNia.Annotations.NotNull] Graph.LayoutGraph graph)
        {
            zaldaNia.Geometry.RectD? area = Area;
            if (!area.HasValue || area.Value.Width <= 0 || area.Value.Height <= 0)
            {
                return;
            }
            abortController = graph.Context.LayoutAbortController;
            startTime = W3.TimeLimitClock.Start();
            P2dZ = W3.GraphPathHelpers.GetLayoutGrid(graph);
            W3.LayoutSnapshot graphState = new W3.LayoutSnapshot(graph);
            graphState.Record();
            // The result is kept in orientation for j2dU, f2dn and T2dH, which read it during the
            // run.
            orientation = ClearAreaLayout.TWCU(graph, LayoutOrientation);
            zaldaNia.Utils.IMapper<Graph.Node, bool> fixedNodes = graph.Context.GetItemData<bool>(FixedNodeDataKey);
            // Holds the fixed flags widened to group descendants; it is disposed before this
            // method returns.
            zaldaNia.Utils.IMapper<Graph.Node, bool> expandedFixedNodes = graph.CreateNodeDataMap<bool>();
            // This flag depends on HasLayoutGrid. The widening of fixed nodes and the group
            // handling in ApplyLayoutWithGroups run only when it is true.
            bool grouped = W3.GraphPathHelpers.HasLayoutGrid(graph);
            bool hasFixedNodes = false;
            if (fixedNodes != null)
            {
                Graph.LayoutGraphGrouping grouping = grouped ? Graph.LayoutGraphGrouping.CreateReadOnlyView(graph) : null;
                if (grouped)
                {
                    // While the core runs, the widened map replaces the caller's fixed-node data
                    // under the same key; the original map is put back afterwards.
                    graph.Context.AddItemData<bool>(FixedNodeDataKey, expandedFixedNodes);
                }
                foreach (Graph.Node node in graph.Nodes)
                {
                    if (fixedNodes[node])
                    {
                        hasFixedNodes = true;
                        // A node already flagged, for example as a descendant of a fixed group
                        // seen earlier, is skipped, so the same subtree is not walked again.
                        if (grouped && !expandedFixedNodes[node])
                        {
                            expandedFixedNodes[node] = true;
                            if (grouping.IsGroupNode(node))
                            {
                                // Every descendant of a fixed group is flagged fixed as well, so
                                // the group's content stays with it.
                                foreach (Graph.Node descendant in grouping.GetDescendants(node))
                                {
                                    expandedFixedNodes[descendant] = true;
                                }
                            }
                        }
                    }
                }
            }
            ApplyLayoutWithGroups(graph, new W3.FillAreaLayoutCore(this));
            // Centering only happens when no node is fixed, because moving all nodes would also
            // move fixed ones.
            if (!hasFixedNodes)
            {
                CenterInArea(graph);
            }
            // Restores the caller's map under FixedNodeDataKey, but only in the case where the
            // widened map replaced it.
            if (fixedNodes != null & grouped)
            {
                graph.Context.AddItemData<bool>(FixedNodeDataKey, fixedNodes);
            }
            graph.DisposeDataMap<bool>(expandedFixedNodes);
            // This pairs with Record above. The graph state captured at the start is handed back at
            // the end.
            graphState.Restore();
        }

        internal LayoutOrientation j2dU()
        {
            return orientation;
        }

        internal PartialLayoutOrientation f2dn()
        {
            // The same orientation value is cast to the PartialLayoutOrientation enum.
            return (PartialLayoutOrientation)orientation;
        }

        /// <summary>
        /// Lists the directions for this orientation. Zero or BottomToTop gives Right then Left;
        /// LeftToRight or RightToLeft gives Down then Up; any other value gives all four, in the
        /// order Right, Left, Down, Up.
        /// </summary>
        internal global::System.Collections.Generic.List<Direction> T2dH()
        {
            global::System.Collections.Generic.List<Direction> directions = new global::System.Collections.Generic.List<Direction>();
            PartialLayoutOrientation partialOrientation = f2dn();
            if (partialOrientation == 0 || partialOrientation == PartialLayoutOrientation.BottomToTop)
            {
                directions.Add(Direction.Right);
                directions.Add(Direction.Left);
            }
            else if (partialOrientation == PartialLayoutOrientation.LeftToRight || partialOrientation == PartialLayoutOrientation.RightToLeft)
            {
                directions.Add(Direction.Down);
                directions.Add(Direction.Up);
            }
            else
            {
                directions.Add(Direction.Right);
                directions.Add(Direction.Left);
                directions.Add(Direction.Down);
                directions.Add(Direction.Up);
            }
            return directions;
        }

        /// <summary>
        /// Without a layout grid, the core layout runs on its own. Otherwise, groups are marked
        /// first and the core runs inside a stage chain that reroutes edges. The
        /// AffectedNodesDataKey entry is put back afterwards, or removed if none existed before.
        /// </summary>
        private void ApplyLayoutWithGroups(Graph.LayoutGraph graph, ILayoutAlgorithm coreLayout)
        {
            FillAreaLayout.MarkedGroups markedGroups = new FillAreaLayout.MarkedGroups();
            // The early return skips the marking, the edge-label step and the restore logic below.
            if (!W3.GraphPathHelpers.HasLayoutGrid(graph))
            {
                coreLayout.ApplyLayout(graph);
                return;
            }
            // The area is non-null here because ApplyLayoutCore returns before this call when Area
            // has no value.
            zaldaNia.Geometry.RectD? area = Area;
            markedGroups.marked = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
            Graph.LayoutGraphGrouping grouping = Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);
            zaldaNia.Utils.IMapper<Graph.Node, bool> fixedNodes = graph.Context.GetItemData<bool>(FixedNodeDataKey);
            foreach (Graph.Node node in graph.Nodes)
            {
                if (grouping.IsGroupNode(node))
                {
                    // A group is marked when RectangleOps.Overlaps holds for the area and the group's bounds. A
                    // group is also marked when it is not fixed itself but holds a fixed
                    // descendant.
                    if (W3.RectangleOps.Overlaps(area.Value, node.Layout.Bounds) || fixedNodes != null && !fixedNodes[node] && HasFixedDescendant(node, grouping, fixedNodes))
                    {
                        markedGroups.marked[node] = true;
                    }
                }
            }
            // Any data already stored under AffectedNodesDataKey is kept here. It is put back at the end, or the
            // key is removed if there was none before.
            zaldaNia.Utils.IMapper<Graph.Node, bool> previousData = graph.Context.GetItemData<bool>(W3.FixGroupContentStage.AffectedNodesDataKey);
            // The data under AffectedNodesDataKey reads true only for unmarked groups. It is read-only, since the
            // setter is null.
            graph.Context.AddItemData<bool>(W3.FixGroupContentStage.AffectedNodesDataKey, new zaldaNia.Utils.DataGetter<Graph.Node, bool>(markedGroups.IsUnmarked), (zaldaNia.Utils.DataSetter<Graph.Node, bool>)null);
            // The edge rerouter is built with an area edge router for automatic routing style, and
            // x2Wg calls Release on it after the chain finishes.
            W3.IAreaEdgeRouter router = ClearAreaLayout.bWCL(RoutingStyle.Automatic);
            W3.PartialEdgeRerouter partialGraph = new W3.PartialEdgeRerouter(graph, this, router);
            // Each edge gets an N5qb entry from x2Wg before the core runs; the inner layers work
            // on the same map.
            zaldaNia.Utils.IMapper<Graph.Edge, W3.x2Wg.N5qb> edgeData = zaldaNia.Utils.Mappers.CreateEdgeMapper<W3.x2Wg.N5qb>();
            W3.c2WN edgeRouter = new W3.c2WN(coreLayout, partialGraph, edgeData);
            // The core layout is wrapped in three layers. x2Wg sits outermost, then FixGroupContentStage, then the
            // inner o5tA with edgeRouter, and all of them share the same edgeData map.
            new W3.x2Wg(new W3.FixGroupContentStage(new ClearAreaLayout.o5tA(edgeRouter, edgeData)), partialGraph, edgeData, edgeRouter).ApplyLayout(graph);
            // Only when edge labels are considered, the marked groups are passed to
            // ClearAreaLayout.jWCa after the chain has run.
            if (i2dq())
            {
                ClearAreaLayout.jWCa(graph, markedGroups.marked, null);
            }
            partialGraph.Release();
            if (previousData != null)
            {
                graph.Context.AddItemData<bool>(W3.FixGroupContentStage.AffectedNodesDataKey, previousData);
                return;
            }
            graph.Context.Remove<bool>(W3.FixGroupContentStage.AffectedNodesDataKey);
        }

        /// <summary>
        /// Stops at the first fixed descendant it finds. A null map, or a group with no
        /// descendants, gives false.
        /// </summary>
        private static bool HasFixedDescendant(Graph.Node node, Graph.LayoutGraphGrouping grouping, zaldaNia.Utils.IMapper<Graph.Node, bool> fixedNodes)
        {
            if (fixedNodes == null)
            {
                return false;
            }
            foreach (Graph.Node descendant in grouping.GetDescendants(node))
            {
                if (fixedNodes[descendant])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// If any node already touches the area shrunk by the inset, nothing moves. Otherwise,
        /// every node is shifted so that the nearest node's center heads toward the area center,
        /// and the grid is moved by the same amounts.
        /// </summary>
        private void CenterInArea(Layout.Graph.LayoutGraph graph)
        {
            zaldaNia.Geometry.RectD area = Area.Value;
            // The 10 inset applies only when both sides exceed 10. For example, an area at (0,0)
            // of size 100×50 gives an inner area of (10,10) with size 80×30, while a 100×8 area
            // keeps inset 0.
            double inset = area.Width > 10.0 && area.Height > 10.0 ? 10.0 : 0.0;
            zaldaNia.Geometry.RectD innerArea = new zaldaNia.Geometry.RectD(area.X + inset, area.Y + inset, area.Width - 2.0 * inset, area.Height - 2.0 * inset);
            double minDistance = double.MaxValue;
            Graph.Node closest = null;
            foreach (Graph.Node node in graph.Nodes)
            {
                double distance = innerArea.DistanceTo(node.Layout.Bounds);
                // A distance of zero means the node touches the inner area, so the layout already
                // reaches into the area and is left where it is.
                if (distance == 0)
                {
                    return;
                }
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closest = node;
                }
            }
            // The variable closest stays null only for a graph with no nodes.
            if (closest != null)
            {
                zaldaNia.Geometry.PointD center = closest.Layout.Center;
                double centerX = area.X + area.Width * 0.5;
                double centerY = area.Y + area.Height * 0.5;
                // All nodes are shifted so that the node closest to the area moves toward the area
                // center. The shift is adjusted by ClearAreaAlgorithm.SnapDown using gridSpacing. For example, with the
                // area center at 200 and the node center at 170, the unadjusted dx is 30.
                double dx = W3.ClearAreaAlgorithm.SnapDown(centerX - center.X, gridSpacing);
                double dy = W3.ClearAreaAlgorithm.SnapDown(centerY - center.Y, gridSpacing);
                if (dx != 0 || dy != 0)
                {
                    W3.LayoutGeometry.MoveNodes(graph, graph.Nodes, dx, dy);
                }
                // Rows are moved by dy and columns by dx, so the grid stays in line with the moved
                // nodes.
                if (P2dZ != null)
                {
                    foreach (Grid.LayoutGrid.Row row in P2dZ.GetRows())
                    {
                        row.Position += dy;
                    }
                    foreach (Grid.LayoutGrid.Column column in P2dZ.GetColumns())
                    {
                        column.Position += dx;
                    }
                }
            }
        }
        /// <summary>
        /// Holds the group flags collected in ApplyLayoutWithGroups, so IsUnmarked can serve as a
        /// read-only data getter.
        /// </summary>
        private sealed class MarkedGroups
        {
            public zaldaNia.Utils.IMapper<Graph.Node, bool> marked;

            public MarkedGroups()
            {
            }

            internal bool IsUnmarked(Graph.Node node)
            {
                // Returns the negation of the stored flag, so groups marked in
                // ApplyLayoutWithGroups read false.
                return !marked[node];
            }
        }
    }
}

namespace zaldaNia.Layout.Partial
{
    /// <summary>
    /// Layout data for FillAreaLayout that copies user-side node collections and mappings into the
    /// graph context under the layout's keys.
    /// </summary>
    public sealed class FillAreaLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
    {
        private zaldaNia.Utils.ItemCollection<TNode> fixedNodes;

        private zaldaNia.Utils.ItemMapping<TNode, object> componentIds;

        private zaldaNia.Utils.ItemMapping<TNode, global::System.Nullable<Geometry.InsetsD>> nodeMargins;

        private Grid.LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutGridData;

        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Utils.ItemCollection<TNode> FixedNodes
        {
            get
            {
                // Created on first read, so the getter never returns null, even after this
                // property was set to null.
                return fixedNodes ?? (fixedNodes = new zaldaNia.Utils.ItemCollection<TNode>());
            }
            set
            {
                fixedNodes = value;
            }
        }

        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Utils.ItemMapping<TNode, object> ComponentIds
        {
            get
            {
                // Mapping created on first read, with null passed to its constructor.
                return componentIds ?? (componentIds = new zaldaNia.Utils.ItemMapping<TNode, object>(null));
            }
            set
            {
                componentIds = value;
            }
        }

        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Utils.ItemMapping<TNode, global::System.Nullable<Geometry.InsetsD>> NodeMargins
        {
            get
            {
                return nodeMargins ?? (nodeMargins = new zaldaNia.Utils.ItemMapping<TNode, global::System.Nullable<Geometry.InsetsD>>(null));
            }
            set
            {
                nodeMargins = value;
            }
        }

        [zaldaNia.Annotations.NotNull]
        public Grid.LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
        {
            get
            {
                return layoutGridData ?? (layoutGridData = new Grid.LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
            }
            set
            {
                layoutGridData = value;
            }
        }

        /// <summary>
        /// Reads the fields rather than the properties, so reading here creates no empty
        /// collections. A collection that was never read or set is passed to LoadData as null.
        /// </summary>
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, FillAreaLayout.FixedNodeDataKey, fixedNodes);
            LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, FillAreaLayout.ComponentIdDataKey, componentIds);
            LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
            // Grid data is applied only if it was read or set before, since the field stays null
            // otherwise.
            layoutGridData?.Apply(layoutDataGraph);
        }

    }
}

namespace W3
{
    /// <summary>
    /// Stage that first gives every edge a fresh N5qb record. After the core layout, it rebuilds
    /// edge paths from the recorded end-point offsets, clears the port candidate overrides, and
    /// then calls K2WE on the edge router.
    /// </summary>
    internal class x2Wg : zaldaNia.Layout.LayoutStageBase
    {
        private readonly PartialEdgeRerouter partialGraph;

        private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, N5qb> edgeData;

        private readonly c2WN edgeRouter;

        internal x2Wg(zaldaNia.Layout.ILayoutAlgorithm coreLayout, PartialEdgeRerouter partialGraph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, N5qb> edgeData, c2WN edgeRouter) : base(coreLayout)
        {
            this.partialGraph = partialGraph;
            this.edgeData = edgeData;
            this.edgeRouter = edgeRouter;
        }

        protected override void ApplyLayoutImpl(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
            {
                // Any entry left from an earlier run is replaced, so only the core layout of this
                // run can fill the point lists.
                edgeData[edge] = new N5qb(edge.Source, edge.Target);
            }
            ApplyCoreLayout(graph);
            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
            {
                N5qb data = edgeData[edge];
                zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> targetPoints = data.I5qq;
                zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> sourcePoints = data.r5qt;
                EdgeEndRoutingData info;
                // The path is changed only when at least one end has recorded offsets; the
                // override clearing below still runs for every edge.
                if (sourcePoints != null || targetPoints != null)
                {
                    zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path = GraphPathHelpers.GetPathList(edge);
                    if (sourcePoints != null)
                    {
                        // The end point on the source side is dropped and replaced by the recorded
                        // points. Walking from the last cell and adding at the front keeps their
                        // order. For example, offsets (0,5),(10,5) with the source at (100,200)
                        // give a path that starts (100,205),(110,205).
                        path.Pop();
                        for (zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = sourcePoints.LastCell; cell != null; cell = cell.Previous)
                        {
                            zaldaNia.Geometry.PointD offset = cell.Info;
                            path.AddFirst(new zaldaNia.Geometry.PointD(edge.Source.Layout.X + offset.X, edge.Source.Layout.Y + offset.Y));
                        }
                    }
                    if (targetPoints != null)
                    {
                        // The end point on the target side is dropped. Walking from the last cell
                        // and appending puts the offsets in reverse order. For example,
                        // (0,5),(10,5) with the target at (300,200) append (310,205) and then
                        // (300,205).
                        path.PopLast();
                        for (zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = targetPoints.LastCell; cell != null; cell = cell.Previous)
                        {
                            zaldaNia.Geometry.PointD offset = cell.Info;
                            path.Add(new zaldaNia.Geometry.PointD(edge.Target.Layout.X + offset.X, edge.Target.Layout.Y + offset.Y));
                        }
                    }
                    // New end points can line up with old bends, so those bends are thinned out
                    // before the path is stored.
                    RemoveCollinearPoints(path);
                    GraphPathHelpers.SetPath(edge, path);
                }
                // Edges with extended info lose both port candidate overrides after the core
                // layout, whether or not their path was rebuilt.
                info = partialGraph.GetExtendedEdgeInfo(edge);
                if (info != null)
                {
                    info.SetSourcePortCandidateOverride(null);
                    info.SetTargetPortCandidateOverride(null);
                }
            }
            edgeRouter.K2WE();
        }

        /// <summary>
        /// Removes each interior point that lies on a line with the last kept point and the next
        /// point; the first and last points are always kept. For example, (0,0),(5,0),(10,0),(10,5)
        /// becomes (0,0),(10,0),(10,5).
        /// </summary>
        private static void RemoveCollinearPoints(zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> points)
        {
            if (points.Count < 3)
            {
                return;
            }
            zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> firstCell = points.FirstCell;
            zaldaNia.Geometry.PointD previous = firstCell.Info;
            zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> middleCell = firstCell.Next;
            zaldaNia.Geometry.PointD middle = middleCell.Info;
            for (zaldaNia.Utils.ListCell<zaldaNia.Geometry.PointD> cell = middleCell.Next; cell != null; cell = cell.Next)
            {
                zaldaNia.Geometry.PointD point = cell.Info;
                if (zaldaNia.Geometry.GeometryUtilities.AreCollinear(previous, middle, point, 2))
                {
                    // After a removal, previous keeps the older point, so a whole run of points on
                    // one line collapses down to its two ends.
                    points.RemoveCell(middleCell);
                }
                else
                {
                    previous = middle;
                }
                middleCell = cell;
                middle = point;
            }
        }
        /// <summary>
        /// Per-edge record shared by the stage chain. The constructor sets d5q9 to the source and
        /// S5qc to the target. As read in ApplyLayoutImpl, r5qt holds offsets from the source
        /// layout position and I5qq holds offsets from the target layout position; both stay null
        /// unless filled during the core layout.
        /// </summary>
        internal sealed class N5qb
        {
            internal zaldaNia.Layout.Graph.Node d5q9;

            internal zaldaNia.Layout.Graph.Node S5qc;

            internal zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> r5qt;

            internal zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> I5qq;

            internal N5qb(zaldaNia.Layout.Graph.Node source, zaldaNia.Layout.Graph.Node target)
            {
                d5q9 = source;
                S5qc = target;
            }
        }
    }
}
