/*
 * Lays out a series-parallel graph by breaking it down into a decomposition tree, placing each
 * tree node bottom-up with a placer picked by its component kind, and then shifting subtrees
 * top-down into final positions. ApplyLayout runs ApplyLayoutCore inside the configured stage
 * stack. The core adds temporary nodes so that graphs with zero or one edge can be decomposed. It
 * registers port candidate data on the graph context, decomposes, lays out and places labels, and
 * restores the context in a finally block. Edges not handled by the series-parallel layout are
 * passed to separately configured routing and labeling stages.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.SeriesParallel
{
    /// <summary>
    /// This layouter lays out graphs of a series-parallel structure in a nice orthogonal way.
    /// </summary>
    /// <example>
    /// <code>
    /// <![CDATA[
    /// LayoutGraph graph;
    ///
    /// var layout = new SeriesParallelLayout();
    /// layout.ApplyLayout(graph);
    /// ]]>
    /// </code>
    /// </example>
    public class SeriesParallelLayout : ILayoutAlgorithm
    {
        /// <summary>
        /// An edge data provider key that identifies the <see cref="SeriesParallelLayoutEdgeDescriptor"/> attached to an edge.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<SeriesParallelLayoutEdgeDescriptor> EdgeDescriptorDataKey = W3.bXdP.zX74;
        /// <summary>
        /// A node data provider key that identifies the comparison strategy to be used to sort the outgoing edges.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<Comparison<Edge>> OutEdgeComparisonDataKey = W3.bXdP.pX7z;
        /// <summary>
        /// A node data provider key that identifies the port assigner responsible for placing the ports at a node.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<ISeriesParallelLayoutPortAssigner> PortAssignerDataKey = W3.bXdP.bXXd;

        /// <summary>
        /// Cache of one placer per decomposition node. It is created at the start of each
        /// ApplyLayoutCore run and set to null in its finally block, so GetNodeLayouter only works
        /// while a layout is running.
        /// </summary>
        private IMapper<Node, W3.ISeriesParallelPlacer> nodeLayouters;

        // default port assigner (used if no port assigner is assigned at the node)
        private ISeriesParallelLayoutPortAssigner defaultPortAssigner;

        /// <summary>
        /// Taken from the graph context after a successful decomposition. LayoutNode calls Check on
        /// it before each placement, so it must be set before LayoutDecomposition runs.
        /// </summary>
        private LayoutAbortController abortController;

        /// <summary>
        /// Gets the default port assigner.
        /// The default port assigner assigns ports for nodes whose ports are not assigned explicitly
        /// as data, see <see cref="PortAssignerDataKey">PortAssignerDataKey</see>.
        /// </summary>
        /// <returns>the default port assigner.</returns>
        /// <seealso cref="DefaultPortAssigner"/>
        [NotNull]
        public ISeriesParallelLayoutPortAssigner DefaultPortAssigner
        {
            get => defaultPortAssigner;

            set
            {
                // Null is rejected here, so a port assigner is always available for nodes that
                // have no assigner of their own in the data.
                if (value == null)
                {
                    throw new ArgumentException("Default series-parallel port assigner must not be null");
                }

                defaultPortAssigner = value;
            }
        }

        /// <summary>
        /// The edge routing style to use.
        /// </summary>
        /// <remarks>Possible styles are Polyline (straight-line segments), Orthogonal and Octilinear.</remarks>
        public RoutingStyle EdgeRoutingStyle { get; set; }

        /// <summary>
        /// The minimum edge segment length in the case of the Polyline or Octilinear
        /// edge routing style.
        /// </summary>
        /// <value>The minimum length in a visual layout representation used to ensure that last or first
        /// <see cref="Bend"/>s of an edge are not too close behind a port.</value>
        public double MinimumPolylineSegmentLength
        {
            get => minimumPolylineSegmentLength;

            set
            {
                // Zero is accepted and only negative lengths throw. The same check is used by the
                // other distance and slope setters below.
                if (value < 0)
                {
                    throw new ArgumentException();
                }

                minimumPolylineSegmentLength = value;
            }
        }

        /// <summary>
        /// The minimum slope of edge segments in the case of the Polyline or Octilinear edge routing style.
        /// </summary>
        /// <value>The minimum slope of edge segments.</value>
        public double MinimumSlope
        {
            get => minimumSlope;

            set
            {
                if (value < 0)
                {
                    throw new ArgumentException();
                }

                minimumSlope = value;
            }
        }

        /// <summary>
        /// The preferred length of octilinear segments.
        /// </summary>
        public double PreferredOctilinearSegmentLength
        {
            get => preferredOctilinearSegmentLength;

            set
            {
                if (value < 0)
                {
                    throw new ArgumentException();
                }

                preferredOctilinearSegmentLength = value;
            }
        }

        /// <summary>
        /// Gets the list of the layout stages this <see cref="SeriesParallelLayout"/> will execute in order.
        /// </summary>
        [NotNull]
        public LayoutStageStack LayoutStages { get; } = new LayoutStageStack();

        /// <summary>
        /// The default edge descriptor of series-parallel layout.
        /// </summary>
        [NotNull]
        public SeriesParallelLayoutEdgeDescriptor DefaultEdgeDescriptor
        {
            get => defaultEdgeDescriptor;

            set
            {
                if (value == null)
                {
                    throw new ArgumentException("Default series-parallel edge descriptor must not be null!");
                }

                defaultEdgeDescriptor = value;
            }
        }

        /// <summary>
        /// The minimal horizontal or vertical distance between the node bounds.
        /// </summary>
        public double MinimumNodeDistance
        {
            get => minimumNodeDistance;

            set
            {
                if (value < 0)
                {
                    throw new ArgumentException();
                }

                minimumNodeDistance = value;
            }
        }

        /// <summary>
        /// The minimal distance between the bounds of a node and an edge path.
        /// </summary>
        public double MinimumNodeToEdgeDistance
        {
            get => minimumNodeToEdgeDistance;

            set
            {
                if (value < 0)
                {
                    throw new ArgumentException();
                }

                minimumNodeToEdgeDistance = value;
            }
        }

        /// <summary>
        /// The minimal distance between the paths of two edges.
        /// </summary>
        public double MinimumEdgeDistance
        {
            get => minimumEdgeDistance;

            set
            {
                if (value < 0)
                {
                    throw new ArgumentException();
                }

                minimumEdgeDistance = value;
            }
        }

        /// <summary>
        /// Gets and sets the flag of the &quot;from sketch mode&quot;.
        /// </summary>
        /// <remarks>The initial value is <c>false</c>.</remarks>
        /// <value>whether or not this layouter obeys the existing sketch or ignores it.</value>
        public bool FromSketchMode
        {
            get => fromSketchMode;

            set => fromSketchMode = value;
        }

        /// <summary>
        /// Sets defaults and builds the stage stack. DefaultEdgeDescriptor is set through its
        /// property, so its null check runs even for the default value.
        /// </summary>
        public SeriesParallelLayout()
        {
            // Produce a pre-assigner with distributed port assignment.
            defaultPortAssigner = new SeriesParallelLayoutPortAssigner(PortAssignmentMode.Distributed, 0.5);

            // default edge style
            EdgeRoutingStyle = RoutingStyle.Orthogonal;

            // default edge descriptor
            DefaultEdgeDescriptor = new SeriesParallelLayoutEdgeDescriptor();

            // Configure the layout stages.
            ConfigureLayout();

            // Runs last, after ConfigureLayout, so the initial node and edge label placement
            // values (Consider and Integrated) are pushed into the label stage of the configured
            // stack.
            UpdateLabelStage();
        }

        /// <summary>
        /// Builds the stage order around the core layout. A port placement stage with local
        /// orthogonal route correction is appended. The default stages are enabled, and the
        /// labeling stage for non-series-parallel edges is put in front. The monotonic routing
        /// stage is appended at the end. Group hiding is turned off.
        /// </summary>
        private void ConfigureLayout()
        {
            PortPlacementStage serStage = new PortPlacementStage(null);
            serStage.RouteCorrectionPolicy = RouteCorrectionPolicy.LocalOrthogonal;

            LayoutStages.Append(serStage);

            // Must come before the Get calls below, which expect the generic labeling and group
            // hiding stages to be in the stack.
            LayoutStages.EnableDefaults();
            // configure the generic labeling
            var labeling = LayoutStages.Get<zaldaNia.Layout.Labeling.GenericLabeling>();
            // FillEmptyScope is false, so the labeling does not run over an empty label selection.
            labeling.Enabled = true;
            labeling.FillEmptyScope = false;

            // Prepended so it is the first stage. GetNonSeriesParallelLabelingStage and the
            // NonSeriesParallelEdgeLabeling property read it from the stack.
            LayoutStages.Prepend(new W3.zWWV { Enabled = true });

            // GetNonSeriesParallelRoutingStage and NonSeriesParallelEdgeRouter look this stage up.
            // ApplyLayoutCore registers the layout context on it as a routing listener.
            LayoutStages.Append(new W3.MonotonicEdgeRoutingStage { Enabled = true });

            LayoutStages.Get<zaldaNia.Layout.Grouping.GroupHidingStage>().Enabled = false;

            // The orientation stage leaves edge labels alone. Edge labels are instead placed by
            // PlaceEdgeLabels and ApplyOffset relative to nodes.
            OrientationLayoutStage.EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore;
        }

        /// <summary>
        /// Decomposes the graph without building a decomposition graph (null is passed) and reports
        /// whether it succeeded. Port candidate data is added only for the call and removed
        /// straight after. The reducer and the context are then cleaned up, so the graph is left as
        /// it was given.
        /// </summary>
        internal bool aW2p(LayoutGraph graph)
        {
            W3.SeriesParallelLayoutContext context = new W3.SeriesParallelLayoutContext(graph, this);
            W3.SeriesParallelGroupSupport reducer = new W3.SeriesParallelGroupSupport(graph, context);

            var graphContext = new W3.PortCandidateSupport(graph);
            // Decompose reads port candidates from the graph context under this key, so they must
            // be registered before the call.
            graph.Context.AddData(W3.PortCandidateSupport.tnX, graphContext);

            bool result = Decompose(graph, null, reducer);

            graph.Context.Remove<W3.PortCandidateSupport>(W3.PortCandidateSupport.tnX);

            // The same two reducer calls close the early empty-graph path in ApplyLayoutCore,
            // after it calls RWds.
            reducer.WWda(graph);
            reducer.TWW2();

            context.Cleanup();
            return result;
        }

        /// <summary>
        /// Returns false for a null or empty graph. It also returns false when the flatness check
        /// fails and a group node has at least one edge. Otherwise the work and the result go to
        /// W3.FW27.uW25. The decomposition argument may be null, as in aW2p.
        /// </summary>
        private bool Decompose(LayoutGraph graph, LayoutGraph decomposition, W3.SeriesParallelGroupSupport reducer)
        {
            if (graph == null || graph.IsEmpty)
            {
                return false;
            }
            // Group nodes without edges are allowed even in a graph that fails the flatness check.
            // Only a group node with degree above zero ends the decomposition.
            if (!W3.GraphPathHelpers.IsFlat(graph))
            {
                foreach (Node n in graph.Nodes)
                {
                    if (graph.IsGroupNode(n) && n.Degree > 0)
                    {
                        // the graph contains a bad node
                        return false;
                    }
                }
            }

            return W3.FW27.uW25(graph, decomposition, reducer);
        }

        /// <summary>
        /// Configures generic labeling for the chosen label placement modes. It then runs the whole
        /// stage stack with ApplyLayoutCore linked in as the core layout, and afterwards restores
        /// the labeling settings from the returned token.
        /// </summary>
        public virtual void ApplyLayout(LayoutGraph graph)
        {
            var restoreToken = W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, nodeLabelPlacement, edgeLabelPlacement);

            // LinkCoreLayouts places ApplyLayoutCore inside the stages, so each stage's pre- and
            // post-processing wraps the series-parallel layout.
            LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);

            restoreToken.Restore();
        }

        /// <summary>
        /// Core layout. Graphs with fewer than two nodes are left untouched. Any other graph that
        /// cannot be decomposed causes an ArgumentException. The graph context is always restored
        /// in the finally block: the saved out-edge comparison is put back, the temporary nodes are
        /// removed and the port candidate data is taken off.
        /// </summary>
        protected void ApplyLayoutCore([NotNull] LayoutGraph graph)
        {
            if (graph.Nodes.Count < 2)
            {
                // nothing to do
                return;
            }

            // Without sketch mode, every node is centered at the origin and every edge path is
            // reset, so the placers start from a blank layout. In sketch mode, the current
            // positions are kept and later used by SketchOrderComparer.
            if (!FromSketchMode)
            {
                foreach (Node n in graph.Nodes)
                {
                    n.Layout.SetCenter(0, 0);
                }
                foreach (Edge e in graph.Edges)
                {
                    e.ResetPath(true);
                }
            }

            var graphContext = new W3.PortCandidateSupport(graph);

            // Stays registered until the finally block, or until the early return or throw paths
            // below remove it.
            graph.Context.AddData(W3.PortCandidateSupport.tnX, graphContext);

            nodeLayouters = zaldaNia.Utils.Mappers.CreateMapper<Node, W3.ISeriesParallelPlacer>();

            // The caller's comparison is saved here because sketch mode overwrites the key. The
            // finally block removes the key and puts this value back if it was not null.
            var oldCmp = graph.Context.GetItemData<Comparison<Edge>>(OutEdgeComparisonDataKey);

            // collect nodes to be removed afterwards
            var tempNodes = new YList<Node>();
            // A graph with no edges or only one edge is given temporary nodes so that it has an
            // entry and an exit. These nodes are recorded in tempNodes and removed in the finally
            // block.
            if (graph.Edges.Count <= 1)
            {
                // With no edges, every non-group node gets an edge from a new entry node and an
                // edge to a new exit node. For example, three separate nodes a, b, c become
                // entry→a→exit, entry→b→exit and entry→c→exit, which is three parallel paths.
                if (graph.Edges.Count == 0)
                {
                    // move all nodes
                    Node[] nodes = graph.Collect_All_Nodes();
                    Node entry = graph.CreateNode();
                    tempNodes.Add(entry);
                    Node exit = graph.CreateNode();
                    tempNodes.Add(exit);
                    for (int i = 0; i < nodes.Length; ++i)
                    {
                        if (!graph.IsGroupNode(nodes[i]))
                        {
                            graph.CreateEdge(entry, nodes[i], null, RelativePosition.After, null, RelativePosition.After);
                            graph.CreateEdge(nodes[i], exit, null, RelativePosition.After, null, RelativePosition.After);
                        }
                    }
                }
                else
                {
                    // move target node
                    Edge edge = graph.Edges.First;
                    // With a single edge s→t, a new exit node is attached after t, giving the
                    // chain s→t→exit.
                    Node exit = graph.CreateNode();
                    tempNodes.Add(exit);
                    graph.CreateEdge(edge.Target, exit, null, RelativePosition.After, null, RelativePosition.After);
                }
            }

            var context = new W3.SeriesParallelLayoutContext(graph, this);
            // The context is registered with both stages for non-series-parallel edges before
            // decomposition, so those stages can get back to it during the stack's
            // post-processing.
            GetNonSeriesParallelRoutingStage().SetRoutingListener(context);
            GetNonSeriesParallelLabelingStage().WWWf(context);

            W3.SeriesParallelGroupSupport reducer = context.GetDecomposition();

            var decomposition = new LayoutGraph();
            // When decomposition fails, the reducer is cleaned up and the port candidate data
            // removed before throwing, because the try/finally below has not been entered yet.
            if (!Decompose(graph, decomposition, reducer))
            {
                reducer.WWda(graph);
                graph.Context.Remove<W3.PortCandidateSupport>(W3.PortCandidateSupport.tnX);

                throw new ArgumentException("Graph is not series-parallel");
            }

            // remember a reference to the layout controller
            abortController = graph.Context.LayoutAbortController;

            // In sketch mode, the out-edge order comes from the existing drawing.
            // SketchOrderComparer is built from the decomposition and registered as a constant
            // comparison for all nodes.
            if (FromSketchMode)
            {
                var edgeComparator = new SketchOrderComparer(decomposition);
                graph.Context.AddItemConstantData(OutEdgeComparisonDataKey, edgeComparator.Compare);
            }

            // The graph can become empty after this call. In that case only the reducer cleanup
            // and the removal of port candidate data run before returning.
            reducer.RWds();

            if (graph.IsEmpty)
            {
                reducer.TWW2();
                graph.Context.Remove<W3.PortCandidateSupport>(W3.PortCandidateSupport.tnX);

                return;
            }

            try
            {
                // The decomposition is treated as a rooted tree. The reducer gets the tree and its
                // root before the layout walks it.
                Node root = W3.TreeAlgorithms.GetRoot(decomposition);
                reducer.NWdV(decomposition, root);

                // Order matters here. Nodes must be placed before their labels are positioned
                // relative to node layouts. The reducer then restores its changes, and helper
                // nodes are removed before collinear bends are cleaned up.
                LayoutDecomposition(root, context);

                PlaceLabels(graph, context);

                reducer.QWd6();

                reducer.HWdz(graph, context);
                reducer.WWda(graph);

                RemoveHelperNodes(graph, context);

                new RemoveCollinearBendsStage().ApplyLayout(graph);
            }
            finally
            {
                // Removes the comparison in all cases, including the sketch comparer added above,
                // and then puts back the caller's original one.
                graph.Context.Remove(OutEdgeComparisonDataKey);
                if (oldCmp != null)
                {
                    graph.Context.AddItemData(OutEdgeComparisonDataKey, oldCmp);
                }


                context.Cleanup();
                nodeLayouters = null;

                // The check on tRP skips the loop when it is zero. Otherwise every temporary entry
                // and exit node is removed together with its edges.
                if (tempNodes.tRP != 0)
                {
                    foreach (Node node in tempNodes)
                    {
                        graph.Remove(node);
                    }
                }
                graph.Context.Remove<W3.PortCandidateSupport>(W3.PortCandidateSupport.tnX);
            }
        }


        /// <summary>
        /// A node counts as a helper when the context's node data holds a non-null entry for it.
        /// Helper nodes are collected first and removed afterwards, because removing them while
        /// looping over graph.Nodes would change the sequence being walked.
        /// </summary>
        private static void RemoveHelperNodes(LayoutGraph graph, W3.SeriesParallelLayoutContext context)
        {
            var helperNodes = context.GetNodeData();
            var nodesToRemove = new YList<Node>();
            foreach (Node node in graph.Nodes)
            {
                if (helperNodes[node] != null)
                {
                    nodesToRemove.Add(node);
                }
            }

            foreach (Node node in nodesToRemove)
            {
                graph.Remove(node);
            }
        }

        /// <summary>
        /// Two passes over the decomposition tree. The first pass runs in child-before-parent
        /// order: each node is placed with its children's shapes prepared beforehand and adjusted
        /// afterwards. The second pass goes in reverse, from the root down, and adds each parent's
        /// offset to its children, so the offsets add up along every path from the root.
        /// </summary>
        private void LayoutDecomposition(Node root, W3.SeriesParallelLayoutContext context)
        {
            Node[] order = GetLayoutOrder(root);

            W3.SeriesParallelGroupSupport splitNodes = context.GetDecomposition();
            splitNodes.EWdC();

            SortOutEdges(context);

            splitNodes.eWd4();

            // Bends are cleared on every edge of the context graph, so the placers and ApplyOffset
            // build paths from scratch.
            foreach (Edge edge in context.GetGraph().Edges)
            {

                edge.ClearBends();
            }
            // first, place the children
            for (int i = 0; i <= order.Length - 1; i++)
            {
                // GetLayoutOrder puts every child before its parent, so each child's shape already
                // exists when its parent's placer runs.
                Node node = order[i];
                PrepareChildren(node, context);
                W3.SeriesParallelShape result = LayoutNode(node, context);
                context.SetNodeShape(node, result);
                FinishChildren(node, context);
            }

            // now position nodes
            for (int i = order.Length - 1; i >= 0; i--)
            {
                double dx = 0;
                double dy = 0;
                Node nd = order[i];
                // The root is last in the order, so this pass handles it first with a zero offset.
                // Every other node reads its parent's values, which an earlier iteration has
                // already increased by the grandparent's offset.
                if (nd != root)
                {
                    Node pre = nd.FirstInEdge.Source;
                    W3.SeriesParallelShape parentInfo = context.CreateDefaultSubtreeShape(pre);
                    dx = parentInfo.dWX6();
                    dy = parentInfo.qWX4();
                }
                W3.SeriesParallelShape result = context.CreateDefaultSubtreeShape(nd);

                // The offsets add up. For example, if the parent's values are 10 and 5 after its
                // own update and this node holds 3 and 4, the node ends up with 13 and 9 and is
                // shifted by (10, 5).
                result.QWXB(result.dWX6() + dx);
                result.kWXz(result.qWX4() + dy);

                ApplyOffset(nd, dx, dy, context);
            }
        }

        /// <summary>
        /// For each node of the context graph that has an out-edge comparison, the out-edges are
        /// sorted by that comparison. Each edge is first mapped through ResolveEdge, so the
        /// comparison sees resolved edges rather than the graph's own edges. Nodes without a
        /// comparison keep their order.
        /// </summary>
        private static void SortOutEdges(W3.SeriesParallelLayoutContext context)
        {
            LayoutGraph decomposition = context.GetGraph();
            foreach (Node node in decomposition.Nodes)
            {
                Comparison<Edge> comparison = context.GetOutEdgeComparison(node);
                if (comparison != null)
                {
                    node.SortOutEdges((o1, o2) => comparison(context.ResolveEdge(o1), context.ResolveEdge(o2)));
                }
            }
        }

        /// <summary>
        /// Node labels go first, then edge labels. Both use the final node layouts, so this runs
        /// only after LayoutDecomposition.
        /// </summary>
        private void PlaceLabels(LayoutGraph graph, W3.SeriesParallelLayoutContext context)
        {
            PlaceNodeLabels(graph, graph.Nodes);
            PlaceEdgeLabels(graph, context);
        }

        /// <summary>
        /// Does nothing when there is no translator label data. Each label's stored position is
        /// treated as an offset from the node center. For example, a node with X 100 and Width 40
        /// adds 120 to the label's first coordinate.
        /// </summary>
        private void PlaceNodeLabels(LayoutGraph graph, ILinkedItemEnumerable<Node> nodes)
        {
            IMapper<Node, W3.EQJ[]> mapper = graph.Context.GetItemData(W3.LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
            if (mapper != null)
            {
                foreach (Node node in nodes)
                {
                    NodeLayout layout = node.Layout;
                    W3.EQJ[] labels = mapper[node];
                    if (labels != null)
                    {
                        for (int i = 0; i < labels.Length; i++)
                        {
                            W3.EQJ label = labels[i];
                            double dx = layout.X + layout.Width * 0.5;
                            double dy = layout.Y + layout.Height * 0.5;
                            label.mQv(label.VQt() + dx, label.iQk() + dy);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Each edge label's stored position is shifted by the top-left corner of one end node. The
        /// source node is used when the preferred placement allows the source port or the center,
        /// and the target node in all other cases. The placement is then restored through the
        /// context's layout helper.
        /// </summary>
        private void PlaceEdgeLabels(LayoutGraph graph, W3.SeriesParallelLayoutContext context)
        {
            IMapper<Edge, W3.EQJ[]> labelMap = graph.Context.GetItemData(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            if (labelMap != null)
            {
                foreach (Edge edge in graph.Edges)
                {
                    NodeLayout targetLayout = edge.Target.Layout;
                    NodeLayout sourceLayout = edge.Source.Layout;
                    W3.EQJ[] labels = labelMap[edge];
                    if (labels != null)
                    {
                        for (int i = 0; i < labels.Length; i++)
                        {
                            W3.EQJ label = labels[i];
                            double x = label.VQt();
                            double y = label.iQk();

                            EdgeLabelPreferredPlacement placement = label.pQF;
                            if (placement.AllowsSourcePort() || placement.AllowsCenter())
                            {
                                label.mQv(x + sourceLayout.X, y + sourceLayout.Y);
                            }
                            else
                            {
                                label.mQv(x + targetLayout.X, y + targetLayout.Y);
                            }
                            context.GetLayoutHelper().RestoreLabelPlacement(graph, label);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each out-edge target of the node that has a shape, QWXB is called with aW5L() and
        /// kWXz with IW5A(). This runs before the node's placer, so the placer starts from those
        /// values.
        /// </summary>
        private void PrepareChildren(Node node, W3.SeriesParallelLayoutContext context)
        {
            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
            {
                Node child = edge.Target;
                W3.SeriesParallelShape childInfo = context.CreateDefaultSubtreeShape(child);
                if (childInfo != null)
                {
                    childInfo.QWXB(childInfo.aW5L());
                    childInfo.kWXz(childInfo.IW5A());
                }
            }
        }

        /// <summary>
        /// Runs after the placer. QWXB is called with aW5L() minus dWX6(), and kWXz with IW5A()
        /// minus qWX4(). For example, aW5L() 50 and dWX6() 20 give 30.
        /// </summary>
        private void FinishChildren(Node node, W3.SeriesParallelLayoutContext context)
        {
            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
            {
                Node child = edge.Target;
                W3.SeriesParallelShape childInfo = context.CreateDefaultSubtreeShape(child);
                if (childInfo != null)
                {
                    childInfo.QWXB(childInfo.aW5L() - childInfo.dWX6());
                    childInfo.kWXz(childInfo.IW5A() - childInfo.qWX4());
                }
            }
        }

        /// <summary>
        /// Shifts the node's shape by (dx, dy). It then rebuilds the path of each original edge
        /// that was split by a helper node in the shape. The source port comes from the helper's
        /// in-edge, followed by the in-edge bends, an optional bend at the helper's center, the
        /// out-edge bends, and the target port from the out-edge.
        /// </summary>
        private void ApplyOffset(Node decompositionNode, double dx, double dy, W3.SeriesParallelLayoutContext context)
        {
            W3.SeriesParallelShape layoutInfo = context.CreateDefaultSubtreeShape(decompositionNode);
            layoutInfo.BWXq(dx, dy);

            IMapper<Edge, W3.EQJ[]> mapper = context.GetGraph().Context.GetItemData(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            var nodesMap = context.GetNodeData();
            foreach (Node node in layoutInfo.OW5W())
            {
                E5MW helper = nodesMap[node];
                if (helper != null)
                {
                    Edge edge = helper.a5M2();
                    Edge edge2 = node.FirstInEdge;
                    // The path is put together in order: source port offset first, then the
                    // in-edge bends in sequence. This keeps the original edge's bends in the right
                    // order.
                    edge.SourcePortOffset = edge2.SourcePortOffset;

                    PointD pointD = edge2.SourcePortOffset;
                    foreach (Bend point in edge2.Bends)
                    {
                        PointD location = point.Location;
                        edge.AddBend(location.X, location.Y, null, RelativePosition.After);
                        pointD = location;
                    }

                    // A bend at the helper center is added only when the last point differs from
                    // it in X by more than 1e-5, so no extra bend appears on a straight vertical
                    // run. When the in-edge has no bends, the source port offset is the point
                    // compared.
                    if (Math.Abs(pointD.X - node.Layout.CenterX) > 1.0E-5)
                    {
                        edge.AddBend(node.Layout.CenterX, node.Layout.CenterY, null, RelativePosition.After);
                    }

                    Edge edge3 = node.FirstOutEdge;
                    foreach (Bend bend in edge3.Bends)
                    {
                        edge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
                    }

                    edge.TargetPortOffset = edge3.TargetPortOffset;

                    // Only when edge labels are integrated. Labels that allow the center are moved
                    // by the helper node's position relative to the original edge's source. For
                    // example, a helper at X 200 and a source at X 50 add 150.
                    if (XWgY() && mapper[edge] != null)
                    {
                        foreach (W3.EQJ label in mapper[edge])
                        {
                            if (label.pQF.AllowsCenter())
                            {
                                Node source = edge.Source;
                                label.mQv(label.VQt() + node.Layout.X - source.Layout.X,
                                          label.iQk() + node.Layout.Y - source.Layout.Y);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks for an abort before each placement, then places the node with its cached placer
        /// and returns the resulting shape.
        /// </summary>
        private W3.SeriesParallelShape LayoutNode(Node node, W3.SeriesParallelLayoutContext context)
        {
            abortController.Check();
            W3.ISeriesParallelPlacer layouter = GetNodeLayouter(node, context.GetDecomposition());
            return layouter.HNG5(node, context);
        }

        private W3.ISeriesParallelPlacer GetNodeLayouter(Node node, W3.SeriesParallelGroupSupport reducer)
        {
            // A null entry means no placer exists yet. One is created on first use and reused for
            // the rest of the run.
            W3.ISeriesParallelPlacer cached = nodeLayouters[node];
            if (cached != null)
            {
                return cached;
            }
            W3.ISeriesParallelPlacer created = CreateNodeLayouter(node, reducer);
            nodeLayouters[node] = created;
            return created;
        }

        /// <summary>
        /// Chooses the placer from the component kind stored in the node's data. Parallel and
        /// Series get their component layouts, and any other kind gets UnpaddedPlacer. The choice
        /// is then passed through reducer.dWdB, whose result is what gets cached.
        /// </summary>
        private W3.ISeriesParallelPlacer CreateNodeLayouter(Node node, W3.SeriesParallelGroupSupport reducer)
        {
            W3.ISeriesParallelPlacer layouter;
            W3.ComponentTerminals nodeConfig = node.Graph.Context.GetItemData(W3.FW27.BW2Y)[node];
            if (W3.SeriesParallelNodeKind.Parallel == nodeConfig.GetComponent())
            {
                layouter = new W3.ParallelComponentLayout();
            }
            else if (W3.SeriesParallelNodeKind.Series == nodeConfig.GetComponent())
            {
                layouter = new W3.SeriesComponentLayout();
            }
            else
            {
                layouter = new W3.UnpaddedPlacer();
            }
            return reducer.dWdB(layouter, node);
        }

        /// <summary>
        /// Produces a child-before-parent order with a stack. Each node starts with its out-degree
        /// as a counter. Nodes with a count of zero are pushed, and popping a node lowers its
        /// parent's count, pushing the parent when the count reaches zero. Every node other than
        /// the root must have an in-edge.
        /// </summary>
        private Node[] GetLayoutOrder(Node root)
        {
            LayoutGraph graph = root.Graph;
            int i = graph.Nodes.Count;
            var linkedList = new List<Node>(graph.Nodes.Count);
            // Counts are stored by position in the collected array but later read by parent.Index,
            // so the two must match. The array holding the collected nodes is then overwritten
            // with the result order.
            var remainingOutDegrees = new int[i];
            Node[] order = graph.Collect_All_Nodes();
            int num;
            for (num = 0; num < order.Length; num++)
            {
                int outDegree = order[num].OutDegree;
                remainingOutDegrees[num] = outDegree;
                if (outDegree == 0)
                {
                    linkedList.Add(order[num]);
                }
            }

            num = 0;
            while (!W3.CollectionOps.IsNullOrEmpty<Node>(linkedList))
            {
                Node current = W3.CollectionOps.RemoveLast(linkedList);
                if (current != root)
                {
                    Node parent = current.FirstInEdge.Source;
                    remainingOutDegrees[parent.Index]--;
                    if (remainingOutDegrees[parent.Index] == 0)
                    {
                        linkedList.Add(parent);
                    }
                }
                order[num++] = current;
            }

            // Throws when some node's count never reaches zero, so it never enters the order. One
            // example is a node whose descendants are not all reachable from the leaves.
            if (num != graph.Nodes.Count)
            {
                throw new Exception("Not all nodes found!");
            }
            return order;
        }





        /// <summary>
        /// Only runs the series-parallel test in W3.FW27.HW2X on the graph and does not change any
        /// layout.
        /// </summary>
        public static bool IsSeriesParallelGraph([NotNull] LayoutGraph graph)
        {
            return W3.FW27.HW2X(graph);
        }

        #region Layout stages configuring

        /// <summary>
        /// Looked up from the stack on every access, so it reflects whatever OrientationStage the
        /// stack holds at that time.
        /// </summary>
        [NotNull]
        private OrientationStage OrientationLayoutStage => LayoutStages.Get<OrientationStage>();

        /// <summary>
        /// Gets the instance of <see cref="ComponentLayout"/> used by this layout algorithm.
        /// </summary>
        [NotNull]
        public ComponentLayout ComponentLayout => LayoutStages.Get<ComponentLayout>();

        /// <summary>
        /// Gets the instance of <see cref="SelfLoopRouter"/> used by this layout algorithm.
        /// </summary>
        [NotNull]
        public zaldaNia.Layout.Router.SelfLoopRouter SelfLoopRouter => LayoutStages.Get<zaldaNia.Layout.Router.SelfLoopRouter>();

        /// <summary>
        /// Gets the instance of <see cref="ParallelEdgeRouter"/> used by this layout algorithm.
        /// </summary>
        [NotNull]
        public zaldaNia.Layout.Router.ParallelEdgeRouter ParallelEdgeRouter =>
            LayoutStages.Get<zaldaNia.Layout.Router.ParallelEdgeRouter>();

        /// <summary>
        /// Gets and sets the current graph orientation.
        /// </summary>
        /// <seealso cref="OrientationStage.Orientation"/>
        public LayoutOrientation LayoutOrientation
        {
            // Stored only in the orientation stage, and this layout keeps no copy of it.
            get => OrientationLayoutStage.Orientation;

            set => OrientationLayoutStage.Orientation = value;
        }

        [SpecialName]
        private W3.LabelPositionKeeperStage GetLabelStage()
        {
            return LayoutStages.Get<W3.LabelPositionKeeperStage>();
        }

        [SpecialName]
        private W3.MonotonicEdgeRoutingStage GetNonSeriesParallelRoutingStage()
        {
            return LayoutStages.Get<W3.MonotonicEdgeRoutingStage>();
        }

        [SpecialName]
        private W3.zWWV GetNonSeriesParallelLabelingStage()
        {
            return LayoutStages.Get<W3.zWWV>();
        }
        #endregion

        #region NodeLabelPlacement Property

        private NodeLabelPlacement nodeLabelPlacement = NodeLabelPlacement.Consider;

        public NodeLabelPlacement NodeLabelPlacement
        {
            get => nodeLabelPlacement;

            set
            {
                // Each change is pushed to the label stage right away, so the stage and this
                // property stay in sync.
                nodeLabelPlacement = value;
                UpdateLabelStage();
            }
        }
        #endregion

        #region EdgeLabelPlacement Property

        private EdgeLabelPlacement edgeLabelPlacement = EdgeLabelPlacement.Integrated;

        public EdgeLabelPlacement EdgeLabelPlacement
        {
            get => edgeLabelPlacement;

            set
            {
                edgeLabelPlacement = value;
                UpdateLabelStage();
            }
        }

        /// <summary>
        /// True only for Consider, and in that mode the label stage takes node labels into account.
        /// </summary>
        [SpecialName]
        internal bool mWgE() => NodeLabelPlacement == NodeLabelPlacement.Consider;

        /// <summary>
        /// True only for Integrated. ApplyOffset also uses it to decide whether edge labels move
        /// with helper nodes.
        /// </summary>
        [SpecialName]
        internal bool XWgY() => EdgeLabelPlacement == EdgeLabelPlacement.Integrated;
        #endregion

        #region ParallelSubgraphAlignment
        /// <summary>
        /// Values are kept between 0 and 1 inclusive.
        /// </summary>
        private double parallelSubgraphAlignment = 0.5;

        public double ParallelSubgraphAlignment
        {
            get => parallelSubgraphAlignment;

            // Out-of-range input is clamped instead of rejected. For example, 1.7 becomes 1 and
            // -0.2 becomes 0.
            set => parallelSubgraphAlignment = Math.Max(0, Math.Min(1, value));
        }
        #endregion

        #region NonSeriesParallelEdgeRouter Property

        /// <summary>
        /// Gets or sets the layout algorithm that is used to route the set of remaining edges that are not yet laid out
        /// by <see cref="SeriesParallelLayout"/> but routed only similar to an arbitrary graph layout algorithm.
        /// </summary>
        [NotNull]
        public ILayoutAlgorithm NonSeriesParallelEdgeRouter
        {
            get => GetNonSeriesParallelRoutingStage().RoutingAlgorithm;

            set
            {
                // Null is rejected, so the routing stage always has an algorithm for
                // non-series-parallel edges.
                if (value == null)
                {
                    throw new ArgumentException("Non-series-parallel edger router must not be null");
                }
                GetNonSeriesParallelRoutingStage().RoutingAlgorithm = value;
            }
        }
        #endregion

        #region NonSeriesParallelEdgeLabeling Property
        /// <summary>
        /// Gets or sets the algorithm responsible for placing the labels located on non series-parallel edges.
        /// </summary>
        [CanBeNull]
        public zaldaNia.Layout.Labeling.GenericLabeling NonSeriesParallelEdgeLabeling
        {
            // Reads and writes go through the labeling stage prepended in ConfigureLayout, and
            // this class keeps no copy of the value.
            get => GetNonSeriesParallelLabelingStage().SWWI();

            set => GetNonSeriesParallelLabelingStage().zWWZ(value);
        }
        #endregion

        /// <summary>
        /// Passes the current edge and node label modes to the label position keeper stage. It is
        /// called from the constructor and from both label placement setters.
        /// </summary>
        private void UpdateLabelStage()
        {
            W3.LabelPositionKeeperStage labelStage = GetLabelStage();
            W3.LabelPositionKeeperStage.Configure(labelStage, XWgY(), mWgE());
        }

        #region MinimumPolylineSegmentLength
        private double minimumPolylineSegmentLength = 30;
        #endregion

        #region MinimumSlope
        private double minimumSlope = 0.25;
        #endregion

        #region PreferredOctilinearSegmentLength
        private double preferredOctilinearSegmentLength = 10;
        #endregion

        #region EdgeDescriptors
        private SeriesParallelLayoutEdgeDescriptor defaultEdgeDescriptor;
        #endregion

        #region MinimumNodeDistance
        private double minimumNodeDistance = 10;
        #endregion

        #region MinimumNodeToEdgeDistance

        private double minimumNodeToEdgeDistance = 10;
        #endregion

        #region MinimumEdgeDistance
        private double minimumEdgeDistance = 5;
        #endregion

        #region FromSketchMode
        private bool fromSketchMode;
        #endregion

        #region Port placement
        /// <summary>
        /// IComparer in order to sort the out edges of a node.
        /// </summary>
        private sealed class SketchOrderComparer : IComparer<Edge>
        {
            /// <summary>
            /// Sort position for edges that leave a split node of a parallel component. It is
            /// filled for every out-edge of such a node, but read only for edges flagged in
            /// hasSketchPosition.
            /// </summary>
            private readonly IMapper<Edge, double> sketchPositions;
            /// <summary>
            /// A false or missing entry makes the edge sort by its target's center X.
            /// </summary>
            private readonly IMapper<Edge, bool> hasSketchPosition;
            public SketchOrderComparer(LayoutGraph graph)
            {
                hasSketchPosition = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
                sketchPositions = zaldaNia.Utils.Mappers.CreateMapper<Edge, double>();
                CalculateSketchPositions(graph);
            }

            /// <summary>
            /// Orders edges by the position from GetSortPosition, so out-edges follow their
            /// left-to-right order in the existing drawing.
            /// </summary>
            public int Compare(Edge a, Edge b)
            {
                return W3.IEnumerableExtensions.Compare(GetSortPosition(a), GetSortPosition(b));
            }

            private double GetSortPosition(Edge edge)
            {
                if (!hasSketchPosition[edge])
                {
                    return edge.Target.Layout.CenterX;
                }
                return sketchPositions[edge];
            }

            /// <summary>
            /// Finds every parallel component that is the parent of a leaf of the decomposition
            /// tree. It flags the edge joining that component's source and target, and collects
            /// each distinct source once. For each source, it takes the smallest target center Y
            /// among the unflagged out-edges, and records for every out-edge the X where its path
            /// reaches that Y.
            /// </summary>
            private void CalculateSketchPositions(LayoutGraph graph)
            {
                IMapper<Node, W3.ComponentTerminals> nodeConfigMap = graph.Context.GetItemData(W3.FW27.BW2Y);
                YList<Node> tmp = new YList<Node>();
                HashSet<Node> set = new HashSet<Node>();
                // The HashSet keeps a split node from being added to tmp twice when several leaves
                // share the same parallel component source.
                foreach (Node node in W3.TreeAlgorithms.GetLeaves(graph, true))
                {
                    Node source = node.FirstInEdge.Source;
                    W3.ComponentTerminals nodeConfig = nodeConfigMap[source];
                    if (nodeConfig.GetComponent() == W3.SeriesParallelNodeKind.Parallel)
                    {
                        Edge edge = nodeConfig.GetSource().GetConnectingEdge(nodeConfig.GetTarget());
                        hasSketchPosition[edge] = true;
                        if (set.Add(nodeConfig.GetSource()))
                        {
                            tmp.Add(nodeConfig.GetSource());
                        }
                    }
                }

                foreach (Node splitNode in tmp)
                {
                    // If all out-edges are flagged, min stays at Double.MaxValue. No segment can
                    // cross it, so the positions fall back to the target center X.
                    double min = Double.MaxValue;
                    foreach (
                        Edge edge2 in
                            splitNode.OutEdges)
                    {
                        if (!hasSketchPosition[edge2])
                        {
                            min = Math.Min(min, edge2.Target.Layout.CenterY);
                        }
                    }
                    foreach (Edge edge in splitNode.OutEdges)
                    {
                        PointD[] points = W3.GraphPathHelpers.GetPathPoints(edge);
                        double position = edge.Target.Layout.CenterX;
                        PointD? previous;
                        previous = null;
                        foreach (PointD p in points)
                        {
                            // A point lying exactly at min sets the position, but the walk goes
                            // on, so a later segment that crosses min can still override it.
                            if (p.Y == min)
                            {
                                position = p.X;
                            }
                            if (previous.HasValue)
                            {
                                PointD less = previous.Value.Y < p.Y ? previous.Value : p;
                                PointD greater = previous.Value.Y > p.Y ? previous.Value : p;
                                double x1 = less.X;
                                double y1 = less.Y;
                                double x2 = greater.X;
                                double y2 = greater.Y;
                                // Only a segment strictly crossing min counts. The point is
                                // interpolated along the segment. For example, from (0,0) to
                                // (10,20) with min 5, the slope is 2 and the position is 0 + 5/2 =
                                // 2.5.
                                if (y1 < min && y2 > min)
                                {
                                    if (x2 != x1)
                                    {
                                        double slope = (y2 - y1) / (x2 - x1);
                                        position = x1 + (min - y1) / slope;
                                        break;
                                    }
                                    // A vertical segment has no finite slope, so its shared X is
                                    // used directly.
                                    position = x1;
                                    break;
                                }
                            }
                            previous = p;
                        }
                        sketchPositions[edge] = position;
                    }
                }
            }
        }

        /// <summary>
        /// Per-node helper data that holds one edge. ApplyOffset rebuilds the path of the edge
        /// returned by a5M2 across the helper node. RemoveHelperNodes removes every node that has
        /// such an entry.
        /// </summary>
        internal sealed class E5MW
        {
            private readonly Edge edge;

            public E5MW(Edge edge)
            {
                this.edge = edge;
            }

            [SpecialName]
            public Edge a5M2()
            {
                return edge;
            }
        }

        /// <summary>
        /// Holds a flag and two edges. m5My returns the flag and D5M5 picks one of the two edges.
        /// </summary>
        internal sealed class G5MX
        {
            private readonly Edge firstEdge;
            private readonly Edge secondEdge;
            private readonly bool flag;

            public G5MX(bool flag, Edge firstEdge, Edge secondEdge)
            {
                this.flag = flag;
                this.firstEdge = firstEdge;
                this.secondEdge = secondEdge;
            }

            [SpecialName]
            public bool m5My()
            {
                return flag;
            }

            /// <summary>
            /// Returns firstEdge for true and secondEdge for false.
            /// </summary>
            public Edge D5M5(bool first)
            {
                if (!first)
                {
                    return secondEdge;
                }
                return firstEdge;
            }
        }
        #endregion
    }
}
