/*
 * Arranges the nodes of a graph on one or more circles. ApplyLayout runs ApplyLayoutCore inside
 * the configured stage stack. The core either lays out the whole graph as one circle, or uses a
 * ComponentGraph to split it into partitions, lays out each partition on its own circle around the
 * origin and places the partitions with a radial tree backbone. The fields currentGraph,
 * nodeSizeMap, considerBusses and partitionIds carry per-run state that most helpers read, so
 * those helpers only work while a layout call is active. When labels or margins matter, nodes are
 * enlarged before the circles are computed and shrunk back afterwards, and then the circles are
 * tightened by stepwise scaling. Exterior edges, bundled or curved edges and radial node labels
 * are handled in a fixed order near the end. Temporary data maps and context entries are then
 * removed and replaced registrations restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
using W3;
using Pair = zaldaNia.Layout.Grouping.Pair;

namespace zaldaNia.Layout.Circular
{
    /// <summary>
    /// Places the nodes on one or more circles; the graph is partitioned according to the
    /// <see cref="PartitioningPolicy"/> and the resulting partitions are arranged radially.
    /// </summary>
    public class CircularLayout : ILayoutAlgorithm
    {
        /// <summary>
        /// Graph of the running ApplyLayoutCore call. CollectLabelInfos, RevertNodeSizes,
        /// GraphCircularly and the margin helpers read it instead of taking a parameter, so they
        /// must only run after ApplyLayoutCore has set it.
        /// </summary>
        private LayoutGraph currentGraph;
        /// <summary>
        /// Lays out the reduced partition graph, which has one node per partition, in
        /// GraphCircularly. It is readonly and exposed through BackboneLayout and
        /// MaximumDeviationAngle, so settings made on it persist from run to run.
        /// </summary>
        private readonly TargetAngleRadialTreeLayout backboneLayout;
        /// <summary>
        /// Original node sizes, recorded by ConfigureNode2LabelListMapWithMarginInformation before
        /// a node is enlarged and read back by RevertNodeSizes. The map is created and disposed
        /// within each ApplyLayoutCore call.
        /// </summary>
        private IMapper<Node, SizeD> nodeSizeMap;
        /// <summary>
        /// Set at the start of ApplyLayout from IsSingleCycleWithMultiEdges. When true, the
        /// partition layouts cluster edges, unbundled edges are hidden during ApplyPartitionLayout,
        /// and partition edges are bundled in GraphCircularly.
        /// </summary>
        private bool considerBusses;
        /// <summary>
        /// Routing settings handed to every ExteriorEdgeRouter this class creates; the property
        /// setter rejects null.
        /// </summary>
        private CircularLayoutExteriorEdgeDescriptor exteriorEdgeDescriptor;
        private CircularLayoutEdgeDescriptor edgeDescriptor;
        /// <summary>
        /// When true, the partition angle offsets, backbone child ordering, component arrangement
        /// and root rotation take the existing coordinates into account.
        /// </summary>
        private bool fromSketchMode;
        private StarSubstructureStyle starSubstructureStyle;
        /// <summary>
        /// Together with partitionIds, decides between the single-circle path and GraphCircularly;
        /// see IsSingleCycle and IsBccIsolated.
        /// </summary>
        private PartitioningPolicy partitioningPolicy;
        /// <summary>
        /// Replaced by a new instance on every ApplyLayoutCore call in
        /// PreparePartitionLayoutInstance, chosen by PartitionDescriptor.Style.
        /// </summary>
        private SingleCycleLayout partitionLayout;
        private EdgeRoutingPolicy edgeRoutingPolicy;
        private readonly EdgeBundling edgeBundling;
        /// <summary>
        /// Per-node partition ids read from PartitionDataKey. When non-null, IsSingleCycle and
        /// IsBccIsolated both return false, so user-given partitions always take the
        /// GraphCircularly path.
        /// </summary>
        internal IMapper<Node, object> partitionIds;

        /// <summary>
        /// Gets the stages that are wrapped around the core layout.
        /// </summary>
        [NotNull]
        public LayoutStageStack LayoutStages => layoutStages;

        /// <summary>
        /// Gap between a node and its radially placed labels, and between stacked labels.
        /// ConfigureNode2LabelListMapWithMarginInformation also adds it between label heights. The
        /// setter rejects negative values.
        /// </summary>
        private double nodeLabelSpacing = 2.0;
        private PartitionDescriptor partitionDescriptor = new PartitionDescriptor();
        /// <summary>
        /// Minimum node count of a star substructure; the setter keeps it at 3 or more.
        /// </summary>
        private int starSubstructureSize = 4;
        /// <summary>
        /// Ordered stages that LinkCoreLayouts chains around ApplyLayoutCore. ApplyLayout may swap
        /// the ComponentLayout entry for a PartitionConnectorStage for one run.
        /// </summary>
        private readonly LayoutStageStack layoutStages = new LayoutStageStack();
        /// <summary>
        /// Consider is the default, so IsConsiderNodeLabels is true and IsRadialNodeLabelPlacement
        /// is false unless this is changed.
        /// </summary>
        private RadialNodeLabelPlacement nodeLabelPlacement = RadialNodeLabelPlacement.Consider;
        private RadialEdgeLabelPlacement edgeLabelPlacement = RadialEdgeLabelPlacement.Generic;
        /// <summary>
        /// When set to false, GraphCircularly runs the SubtreeCompactor pass that moves partitions
        /// after the backbone layout.
        /// </summary>
        private bool placeChildrenOnCommonRadius = true;
        private bool starSubstructureTypeSeparation = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CircularLayout()
        {
            // edgeBundling and backboneLayout are readonly and can only be assigned here. The
            // descriptors and the partition layout go through their null-checking setters.
            edgeBundling = new EdgeBundling();
            ExteriorEdgeDescriptor = new CircularLayoutExteriorEdgeDescriptor();
            EdgeDescriptor = new CircularLayoutEdgeDescriptor();
            PartitionLayout = new SingleCycleLayout();
            backboneLayout = new TargetAngleRadialTreeLayout();

            // The ComponentLayout, SelfLoopRouter and ParallelEdgeRouter properties look their
            // stages up by type in this stack, so they depend on these default entries being
            // present.
            NewIntegratedLayoutStages();
        }

        /// <summary>
        /// Fills the <see cref="LayoutStages"/> with the default stages.
        /// </summary>
        private void NewIntegratedLayoutStages()
        {
            // Stages are appended in this order, and LinkCoreLayouts in ApplyLayout chains them
            // around ApplyLayoutCore.
            LayoutStages.Append(new PortPlacementStage(null));
            LayoutStages.Append(new Grouping.GroupHidingStage(null) {HidingEmptyGroupNodes = false, ResetEdgePaths = true});
            // Added disabled; it only takes effect if it is enabled through LayoutStages.
            LayoutStages.Append(new SubgraphLayoutStage(null) {Enabled = false});
            // PackedCircle is the default. In from-sketch mode with the stage enabled, ApplyLayout
            // switches it to Rows and turns on its FromSketchMode.
            LayoutStages.Append(new ComponentLayout(null) {Style = ComponentArrangementStyle.PackedCircle});
            // ApplyLayout adapts the labeling setup further through ConfigureGenericLabeling for
            // each run and restores it afterwards.
            LayoutStages.Append(new Labeling.GenericLabeling {Enabled = true, FillEmptyScope = false, StopDuration = TimeSpan.Zero});
            LayoutStages.Append(new Router.SelfLoopRouter(null) {RoutingStyle = Router.SelfLoopRoutingStyle.Rounded});
            LayoutStages.Append(new Router.ParallelEdgeRouter(null));
        }

        /// <summary>
        /// Ensures the correct sub-layout in <see cref="PartitionLayout"/>.
        /// </summary>
        private void PreparePartitionLayoutInstance()
        {
            // A fresh instance is built on each call, so nodeSequencer and other state from the
            // previous run do not carry over into the new partition layout.
            switch(PartitionDescriptor.Style)
            {
                case PartitionStyle.Cycle:
                    PartitionLayout = new SingleCycleLayout();
                    break;

                case PartitionStyle.Disk:
                    // Disk and Organic use the same CircleRingLayout type and differ only in the
                    // flag passed to vgK1.
                    CircleRingLayout mcl = new CircleRingLayout();
                    mcl.vgK1(false);
                    PartitionLayout = mcl;
                    break;

                case PartitionStyle.Organic:
                    CircleRingLayout mco = new CircleRingLayout();
                    mco.vgK1(true);
                    PartitionLayout = mco;
                    break;

                case PartitionStyle.CompactDisk:
                    PartitionLayout = new CompactDiskSubLayout();
                    break;

                default:
                    // An unhandled style value makes ApplyLayoutCore fail here, before it moves
                    // any node.
                    throw new ArgumentException("Unknown partition layout style!");
            }

            // The descriptor values are copied into the new instance, so changes to
            // PartitionDescriptor take effect at the next ApplyLayoutCore call.
            PartitionLayout.SetFromSketchMode(FromSketchMode);
            PartitionLayout.SetAutomaticRadius(PartitionDescriptor.AutomaticRadius);
            PartitionLayout.SetFixedRadius(PartitionDescriptor.FixedRadius);
            PartitionLayout.SetInitialAngle(PartitionDescriptor.InitialAngle);
            PartitionLayout.SetMinimumNodeDistance(PartitionDescriptor.MinimumNodeDistance);
            PartitionLayout.SetMinimumRadius(PartitionDescriptor.MinimumRadius);
            // Only the CompactDisk layout receives the node label placement. The called method
            // casts PartitionLayout and would throw for any other type.
            if(PartitionDescriptor.Style == PartitionStyle.CompactDisk)
            {
                RegisterMultiCycleLayoutWithLabelAwarenessConfiguration();
            }
        }

        /// <summary>
        /// Passes the node label placement to the <see cref="CompactDiskSubLayout"/>.
        /// </summary>
        private void RegisterMultiCycleLayoutWithLabelAwarenessConfiguration()
        {
            CompactDiskSubLayout layouter = PartitionLayout as CompactDiskSubLayout;

            // Guards against a call while PartitionLayout holds another type.
            // PreparePartitionLayoutInstance only calls it right after assigning a
            // CompactDiskSubLayout.
            if(layouter == null)
            {
                throw new InvalidOperationException("Trying to configure another layouter as multi cycle layouter");
            }

            layouter.NodeLabelPlacement = NodeLabelPlacement;
        }

        /// <summary>
        /// Gets or sets the strategy for placing the labels attached to the nodes.
        /// </summary>
        public RadialNodeLabelPlacement NodeLabelPlacement
        {
            get { return nodeLabelPlacement; }
            set { nodeLabelPlacement = value; }
        }

        /// <summary>
        /// Gets or sets the strategy for placing the labels attached to the edges.
        /// </summary>
        public RadialEdgeLabelPlacement EdgeLabelPlacement
        {
            get { return edgeLabelPlacement; }
            set { edgeLabelPlacement = value; }
        }

        /// <summary>
        /// Gets or sets the space that should be preserved between a node and its associated node 
        /// labels.
        /// </summary>
        /// <exception cref="ArgumentException">thrown if the given value is negative</exception>
        public double NodeLabelSpacing
        {
            get { return nodeLabelSpacing; }
            set
            {
                // Zero is accepted; labels are then stacked directly against each other and
                // against the node.
                if(value < 0)
                {
                    throw new ArgumentException("Node label spacing may not be negative");
                }
                nodeLabelSpacing = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the children of a partition are placed on a common radius around their parent.
        /// </summary>
        public bool PlaceChildrenOnCommonRadius
        {
            get { return placeChildrenOnCommonRadius; }
            set { placeChildrenOnCommonRadius = value; }
        }

        /// <summary>
        /// Gets or sets whether to run this layout in from sketch mode.
        /// </summary>
        public bool FromSketchMode
        {
            get { return fromSketchMode; }
            set { fromSketchMode = value; }
        }

        /// <summary>
        /// Gets or sets the structure style to use for star structures.
        /// </summary>
        public StarSubstructureStyle StarSubstructureStyle
        {
            get { return starSubstructureStyle; }
            set { starSubstructureStyle = value; }
        }

        /// <summary>
        /// Gets or sets the minimum number of nodes of a star structure. The default value is 4.
        /// </summary>
        /// <exception cref="ArgumentException">thrown if the given value is smaller than 3</exception>
        public int StarSubstructureSize
        {
            get { return starSubstructureSize; }
            set
            {
                // Values of 3 and above are stored unchanged.
                if(value < 3)
                {
                    throw new ArgumentException("Star structure size (number of nodes) must at least be 3");
                }
                starSubstructureSize = value;
            }
        }

        /// <summary>
        /// Gets or sets whether star structures are separated by node type.
        /// </summary>
        public bool StarSubstructureTypeSeparation
        {
            get { return starSubstructureTypeSeparation; }
            set { starSubstructureTypeSeparation = value; }
        }

        /// <summary>
        /// Gets or sets the maximum deviation angle of the backbone layout.
        /// </summary>
        public double MaximumDeviationAngle
        {
            // There is no field of its own: the value lives in backboneLayout, so it reads from
            // and writes to that shared instance.
            get { return backboneLayout.GetAngleTolerance(); }
            set { backboneLayout.SetAngleTolerance(value); }
        }

        /// <summary>
        /// Gets or sets the partitioning policy for dividing the graph into circles.
        /// </summary>
        public PartitioningPolicy PartitioningPolicy
        {
            get { return partitioningPolicy; }
            set { partitioningPolicy = value; }
        }

        /// <summary>
        /// Internal handle on the current per-partition layout. After its ApplyLayout, the node
        /// order, radius and nodeSequencer are read from it.
        /// </summary>
        [NotNull]
        internal SingleCycleLayout PartitionLayout
        {
            get { return partitionLayout; }
            set { partitionLayout = value; }
        }

        /// <summary>
        /// Gets or sets the descriptor that configures the layout of a single partition.
        /// </summary>
        [NotNull]
        public PartitionDescriptor PartitionDescriptor
        {
            get { return partitionDescriptor; }
            set
            {
                // Rejecting null keeps PreparePartitionLayoutInstance and the style checks from
                // dereferencing a missing descriptor.
                partitionDescriptor = value ??
                                      throw new ArgumentException("PartitionDescriptor must not be null.");
            }
        }

        /// <summary>
        /// Gets the tree layout that is used to arrange the partitions.
        /// </summary>
        [NotNull]
        public RadialTreeLayout BackboneLayout => backboneLayout;

        /// <summary>
        /// Gets or sets the descriptor that is used to define routing style for exterior edges.
        /// </summary>
        [NotNull]
        public CircularLayoutExteriorEdgeDescriptor ExteriorEdgeDescriptor
        {
            get => exteriorEdgeDescriptor;
            set => exteriorEdgeDescriptor = value ?? throw new ArgumentException("Exterior edge descriptor must not be null.");
        }

        /// <summary>
        /// Gets or sets the descriptor that is used to configure edge routing inside, on and between circles.
        /// </summary>
        [NotNull]
        public CircularLayoutEdgeDescriptor EdgeDescriptor
        {
            get => edgeDescriptor;
            set => edgeDescriptor = value ?? throw new ArgumentException("Edge descriptor must not be null.");
        }

        /// <summary>
        /// Gets or sets the policy that determines which edges are routed as exterior edges.
        /// </summary>
        public EdgeRoutingPolicy EdgeRoutingPolicy
        {
            get { return edgeRoutingPolicy; }
            set { edgeRoutingPolicy = value; }
        }

        /// <summary>
        /// Gets the configured <see cref="ComponentLayout"/>.
        /// </summary>
        [NotNull]
        public ComponentLayout ComponentLayout => LayoutStages.Get<ComponentLayout>();

        /// <summary>
        /// Gets the configured <see cref="Router.SelfLoopRouter"/>.
        /// </summary>
        [NotNull]
        public Router.SelfLoopRouter SelfLoopRouter => LayoutStages.Get<Router.SelfLoopRouter>();

        /// <summary>
        /// Gets the configured <see cref="Router.ParallelEdgeRouter"/>.
        /// </summary>
        [NotNull]
        public Router.ParallelEdgeRouter ParallelEdgeRouter => LayoutStages.Get<Router.ParallelEdgeRouter>();

        /// <summary>
        /// Gets the configuration for edge bundling.
        /// </summary>
        [NotNull]
        public EdgeBundling EdgeBundling => edgeBundling;

        /// <summary>
        /// Writes the id of the circle each node is assigned to.
        /// </summary>
        private void AssignNodesToBicircles(LayoutGraph a, ComponentGraph partitionSupport)
        {
            // Output is only written when a CircleIdResultDataKey map is registered in the graph
            // context; without one the method does nothing.
            IMapper<Node, int?> circleIdResults = a.Context.GetItemData<int?>(CircleIdResultDataKey);
            if(circleIdResults != null)
            {
                var cycleId = 0;
                // With a partition graph, ids follow the order of the reduced nodes: the first
                // partition gets 0, the next 1, and so on.
                if(partitionSupport != null)
                {
                    // The all-components activation brackets the per-partition activation, in the
                    // same pattern GraphCircularly uses.
                    partitionSupport.ActivateAllComponents();
                    foreach(var n in partitionSupport.GetReducedGraph().Nodes)
                    {
                        // While component n is active, every node then enumerated from a receives
                        // the current cycleId. The component is deactivated before the id is used
                        // for the next partition.
                        partitionSupport.ActivateComponent(n);
                        foreach(var node in a.Nodes)
                        {
                            circleIdResults[node] = cycleId;
                        }
                        cycleId++;
                        partitionSupport.DeactivateComponent(n);
                    }
                    partitionSupport.DeactivateAllComponents();
                    // Returning here keeps the single-circle fallback below from overwriting the
                    // partition ids with 0.
                    return;
                }
                // Without a partition graph, as on the single-circle path, every node gets circle
                // id 0.
                foreach(var node in a.Nodes)
                {
                    circleIdResults[node] = cycleId;
                }
            }
        }

        /// <summary>
        /// Decides whether nodes must be enlarged while the circles are computed. It returns false
        /// for CompactDisk and true whenever labels are considered or placed radially. Otherwise it
        /// returns true only if at least one node has a margin other than InsetsD.Empty.
        /// </summary>
        private bool ConsiderMarginInformation(LayoutGraph graph)
        {
            if(IsCompactDiskStyle())
            {
                return false;
            }

            if(IsConsiderNodeLabels() || IsRadialNodeLabelPlacement())
            {
                return true;
            }

            // Stops at the first node with a non-null margin different from InsetsD.Empty. A map
            // with only null or empty entries gives false, and so does a missing map.
            IMapper<Node, InsetsD?> margins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);

            if(margins != null)
            {
                foreach(var node in graph.Nodes)
                {
                    var margin = margins[node];
                    if(margin.HasValue && !margin.Equals(InsetsD.Empty))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Core layout run through the stage chain. It prepares the partition layout, then either
        /// places the whole graph on one circle or hands over to GraphCircularly, and finally
        /// cleans up port data, the bundling registration, the size map and the exclusion list.
        /// </summary>
        protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
        {
            // Graphs with fewer than two nodes are left as they are. With one node there is no
            // circle, and CalculateCircleCenter would return null for it.
            if(graph.Nodes.Count < 2)
            {
                return;
            }

            // Must be set before any helper runs, since CollectLabelInfos, RevertNodeSizes and the
            // margin code read currentGraph.
            currentGraph = graph;

            // Rebuilds PartitionLayout from PartitionDescriptor for this run.
            PreparePartitionLayoutInstance();

            if(FromSketchMode)
            {
                // Makes the backbone keep the existing order of child partitions.
                backboneLayout.ChildOrderingPolicy = ChildOrderingPolicy.FromSketch;
            }

            // Created before any node is resized, so that the original sizes can be recorded;
            // disposed at the end of this method.
            nodeSizeMap = graph.CreateNodeDataMap<SizeD>();

            // replace the registered bundling configuration while the partitions are computed
            EdgeBundling edgeBundlingBackup = null;
            // The layout's own EdgeBundling replaces whatever was registered under the circular
            // bundling key, and the earlier value is kept to be put back after the layout.
            if(considerBusses)
            {
                edgeBundlingBackup = graph.Context.GetData<EdgeBundling>(W3.LayoutDataKeys.CircularBundleEdgeBundlingDataKey);
                graph.Context.AddData<EdgeBundling>(W3.LayoutDataKeys.CircularBundleEdgeBundlingDataKey, EdgeBundling);
            }

            // Initialize must come before CollectLabelInfos and PlaceNodeLabels, which ask the
            // visitor whether a node is excluded; Cleanup further down pairs with it.
            PortInformationVisitor portVisitor = new PortInformationVisitor(this);
            portVisitor.Initialize(graph);
            // Read from the graph handed to the core, because IsSingleCycle and IsBccIsolated
            // depend on this field.
            partitionIds = graph.Context.GetItemData<object>(PartitionDataKey);

            // Single-circle path: taken only when the policy is SingleCycle and no partition ids
            // are given.
            if(IsSingleCycle())
            {
                // Label boxes are collected only when labels affect spacing and the style is not
                // CompactDisk. Otherwise an empty mapper stands in, so the code below can use the
                // map without a null check on the map itself.
                IMapper<Node, YList<LabelInfo>> node2LabelList = !IsCompactDiskStyle() && (IsConsiderNodeLabels() || IsRadialNodeLabelPlacement())
                    ? CollectLabelInfos(portVisitor)
                    : zaldaNia.Utils.Mappers.CreateMapper<Node, YList<LabelInfo>>();

                // Filled only by ConfigureNode2LabelListMapWithMarginInformation in radial mode.
                // Otherwise entries stay unset, which the null checks on LabelData further down
                // rely on.
                IMapper<Node, LabelData> node2LabelData = zaldaNia.Utils.Mappers.CreateMapper<Node, LabelData>();
                if(ConsiderMarginInformation(graph))
                {
                    // Enlarges nodes so that labels and margins count as part of their size while
                    // the circle is computed. The single-circle case passes no partition graph.
                    ConfigureNode2LabelListMapWithMarginInformation(node2LabelList, true, node2LabelData, null);
                }

                // Clustering follows considerBusses, which ApplyLayout decided before the stages
                // ran.
                PartitionLayout.useClustering = considerBusses;
                if(considerBusses)
                {
                    PartitionLayout.clusteringQuality = EdgeBundling.BundlingQuality;
                }

                // A non-null exclusion list is set only when some edges may be routed outside the
                // circle; it is reset to null at the end of this method.
                if(!HasNoExteriorEdges(graph))
                {
                    PartitionLayout.NodeExclusion = new YList<Node>();
                }

                // apply layout to the nodes
                PartitionLayout.ApplyLayout(graph);

                // save the node ordering on the circle
                YList<Node> circleOrdering = PartitionLayout.GetNodeOrder();

                // get the radius of the circle
                double circleRadius = PartitionLayout.GetRadius();

                // The center is rebuilt from the placed nodes: the midpoint of two nodes, or the
                // circumcenter of the first three nodes in circle order.
                PointD center = CalculateCircleCenter(circleOrdering.GetCursor(), graph).Value;

                // Same condition as before the layout, so the sizes enlarged earlier are reverted
                // before the circle is tightened around the real node sizes.
                if(ConsiderMarginInformation(graph))
                {
                    RevertNodeSizes();

                    // Pulls the circle inward step by step until nodes or labels would collide, so
                    // the center and radius are recomputed from the moved nodes right after.
                    RearrangeNodesWithLabelsAndMargin(circleOrdering, graph.Nodes.ToYList(), node2LabelList);

                    center = CalculateCircleCenter(circleOrdering.GetCursor(), graph).Value;
                    // The radius is taken as the distance from the new center to the first node in
                    // circle order.
                    circleRadius = PointD.Distance(center, circleOrdering.First.Layout.Center);
                }

                // Passed to RouteBundle as a set. Later bundling and curved routing skip every
                // edge it contains. It stays null when neither of those steps follows.
                HashSet<Edge> ignoreEdges = null;
                if(!HasNoExteriorEdges(graph))
                {
                    ignoreEdges = (considerBusses || IsCurvedRoutingRequested())
                        ? new HashSet<Edge>()
                        : null;

                    ExteriorEdgeRouter router = new ExteriorEdgeRouter(graph, this.EdgeRoutingPolicy,
                            exteriorEdgeDescriptor);
                    router.RouteBundle(router.CreateBundle(PartitionLayout), center,
                            ignoreEdges);
                }

                // Edges that are not bundled, or that were routed as exterior edges, are hidden so
                // that ApplyPartitionLayout only bundles the rest; UnhideAll brings them back.
                if(considerBusses)
                {
                    // hide edges that are not bundled
                    IMapper<Edge, EdgeBundleDescriptor> bundleMap = graph.Context.GetItemData<EdgeBundleDescriptor>(zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey);
                    LayoutGraphHider hider = new LayoutGraphHider(graph);

                    foreach(var e in graph.Edges)
                    {
                        // GetBundleDescriptor falls back to the default descriptor when no map is
                        // registered or the edge has no entry.
                        EdgeBundleDescriptor busDescriptor = GetBundleDescriptor(e, bundleMap);
                        if(!busDescriptor.Bundled || (ignoreEdges != null && ignoreEdges.Contains(e)))
                        {
                            hider.Hide(e);
                        }
                    }

                    // Reuses the sequencer from the partition layout run above, together with the
                    // final radius after tightening.
                    PartitionLayout.ApplyPartitionLayout(PartitionLayout.nodeSequencer, circleRadius);

                    hider.UnhideAll();
                }
                else if(IsCurvedRoutingRequested())
                {
                    // The curves are computed around PointD.Origin rather than around the center
                    // computed above.
                    RouteEdgesInCircle(graph.Edges.ToYList(), PointD.Origin, ignoreEdges);
                }

                // With a registered result map, every node gets circle id 0.
                AssignNodesToBicircles(graph, null);

                if(IsRadialNodeLabelPlacement() && !IsCompactDiskStyle())
                {
                    // For styles other than Cycle, with labels that are not horizontal, a node
                    // whose center is not a convex hull vertex gets its label centered on it.
                    // Nodes on the hull keep the outward placement.
                    if(this.NodeLabelPlacement != RadialNodeLabelPlacement.Horizontal && PartitionDescriptor.Style != PartitionStyle.Cycle)
                    {
                        HashSet<PointD> convexhull = ConfigureConvexHull(graph.Nodes.ToYList());
                        foreach(var node in graph.Nodes)
                        {
                            LabelData data = node2LabelData[node];
                            if(data != null)
                            {
                                data.Centered = !convexhull.Contains(node.Layout.Center);
                            }
                        }
                    }
                    // Runs after all routing, so label orientation is based on the final node
                    // positions.
                    PlaceNodeLabels(graph, node2LabelData, null, portVisitor);
                }
            }
            else
            {
                // Multi-circle path: partitions, one circle per partition, and the backbone tree
                // that places them.
                GraphCircularly(portVisitor);
            }

            // Pairs with Initialize above and must follow every use of the visitor.
            portVisitor.Cleanup(graph);

            // restore the replaced bundling configuration
            if(considerBusses)
            {
                // Removes the EdgeBundling registered for this run; a previously registered one is
                // put back just below.
                graph.Context.Remove<EdgeBundling>(W3.LayoutDataKeys.CircularBundleEdgeBundlingDataKey);
            }
            if(edgeBundlingBackup != null)
            {
                graph.Context.AddData<EdgeBundling>(W3.LayoutDataKeys.CircularBundleEdgeBundlingDataKey, edgeBundlingBackup);
            }

            // Disposes the size map created at the start of this method.
            graph.DisposeDataMap<SizeD>(nodeSizeMap);

            // Clears the exclusion list so the next run starts without one.
            PartitionLayout.NodeExclusion = null;
        }

        /// <summary>
        /// Signals that there are no edges that have to be routed as exterior edges.
        /// </summary>
        private bool HasNoExteriorEdges(LayoutGraph graph)
        {
            // True only for the Interior policy with no ExteriorEdgesDataKey map registered. Any
            // registered map, even one that marks no edge, turns on the exterior routing path.
            return (EdgeRoutingPolicy == EdgeRoutingPolicy.Interior) &&
                   graph.Context.GetItemData<bool>(ExteriorEdgesDataKey) == null;
        }

        /// <summary>
        /// Decides whether bundling is taken into account. This requires the Cycle style, a policy
        /// other than an unpartitioned BccIsolated, and at least two edges counted as bundled; a
        /// single bundled edge gives false.
        /// </summary>
        private bool IsSingleCycleWithMultiEdges(LayoutGraph a)
        {
            if(PartitionDescriptor.Style != PartitionStyle.Cycle || IsBccIsolated())
            {
                return false;
            }
            return CountBundledEdges(a, EdgeBundling) > 1;
        }

        /// <summary>
        /// Counts the edges whose own descriptor, or the default one when they have none, is
        /// Bundled. Without a descriptor map the count is all or nothing: 10 edges with a bundled
        /// default give 10, and an unbundled default gives 0.
        /// </summary>
        private static int CountBundledEdges(LayoutGraph a, EdgeBundling b)
        {
            IMapper<Edge, EdgeBundleDescriptor> ebd = a.Context.GetItemData<EdgeBundleDescriptor>(zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey);
            if(ebd == null)
            {
                if(!b.DefaultBundleDescriptor.Bundled)
                {
                    return 0;
                }
                else
                {
                    return a.Edges.Count;
                }
            }
            else
            {
                int ret = 0;
                foreach(var trail in a.Edges)
                {
                    EdgeBundleDescriptor descriptor = ebd[trail];
                    if(descriptor != null)
                    {
                        ret = (descriptor.Bundled) ? ret + 1 : ret;
                    }
                    else
                    {
                        ret = (b.DefaultBundleDescriptor.Bundled) ? ret + 1 : ret;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the edge's own descriptor, or the default descriptor when there is no map or no
        /// entry for the edge.
        /// </summary>
        private EdgeBundleDescriptor GetBundleDescriptor(Edge a, IMapper<Edge, EdgeBundleDescriptor> b)
        {
            if(b == null || b[a] == null)
            {
                return EdgeBundling.DefaultBundleDescriptor;
            }
            return b[a];
        }

        /// <summary>
        /// Builds a fresh affected-edges map for the ParallelEdgeRouter that holds only unbundled
        /// edges. Each of them takes its value from the caller's map b, or true when b is null.
        /// Bundled edges are left out so that bundling handles them. ApplyLayout restores the
        /// caller's map afterwards.
        /// </summary>
        private void ConfigureParallelEdgeRouter(LayoutGraph a, IMapper<Edge, bool> b)
        {
            bool bc = b != null;
            IMapper<Edge, EdgeBundleDescriptor> ibd =
                a.Context.GetItemData<EdgeBundleDescriptor>(zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey);
            EdgeBundleDescriptor defaultBd = EdgeBundling.DefaultBundleDescriptor;
            IMapper<Edge, bool> newAffectedEdgesDpFilled = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            foreach(var trail in a.Edges)
            {
                EdgeBundleDescriptor b2 = defaultBd;
                // An edge's own descriptor overrides the default only when one is present.
                if((ibd != null ? ibd[trail] : null) != null)
                {
                    b2 = ibd[trail];
                }

                if(!b2.Bundled)
                {
                    if(bc)
                    {
                        newAffectedEdgesDpFilled[trail] = b[trail];
                    }
                    else
                    {
                        newAffectedEdgesDpFilled[trail] = true;
                    }
                }
            }
            // Replaces the caller's registration under the router's key for the duration of the
            // layout.
            a.Context.AddItemData<bool>(Router.ParallelEdgeRouter.AffectedEdgesDataKey,
                newAffectedEdgesDpFilled);
        }

        /// <summary>
        /// Prepares the node label descriptions.
        /// </summary>
        /// <returns>The map containing a list of node label descriptions for each node of the
        /// graph.</returns>
        private IMapper<Node, YList<LabelInfo>> CollectLabelInfos(PortInformationVisitor portVisitor)
        {
            IMapper<Node, YList<LabelInfo>> node2LabelList = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<LabelInfo>>();
            foreach(var node in this.currentGraph.Nodes)
            {
                // Nodes excluded by the port visitor get no entry, so lookups for them return no
                // list.
                if(!portVisitor.IsExcluded(node))
                {
                    var nodeBounds = node.Layout.Bounds;
                    YList<LabelInfo> ownerBoundsRawList = new YList<LabelInfo>();

                    foreach(var owner in node.Labels)
                    {
                        // For radial placement the label is reduced to an upright box of its own
                        // size centered on the node. Its final orientation is only decided in
                        // PlaceLabelsOfNode, so only width and height matter here.
                        if(IsRadialNodeLabelPlacement())
                        {
                            OrientedRectangle layout = new OrientedRectangle(owner.Layout);
                            layout.SetUpVector(0, -1);
                            // LabelInfo stores the box relative to the node center, so the
                            // recorded box moves with the node during scaling.
                            LabelInfo surrogate = new LabelInfo(null, node,
                                new RectD(node.Layout.CenterX - layout.Width * 0.5,
                                    node.Layout.CenterY - layout.Height * 0.5, layout.Width, layout.Height));
                            ownerBoundsRawList.Add(surrogate);
                        }
                        else
                        {
                            // In Consider mode only labels that reach outside the node's bounds
                            // are recorded; labels fully inside the node add no space.
                            RectD ownerBounds = owner.Layout.GetBounds();
                            if(!nodeBounds.Contains(ownerBounds))
                            {
                                LabelInfo surrogate = new LabelInfo(null, node, ownerBounds);
                                ownerBoundsRawList.Add(surrogate);
                            }
                        }
                    }
                    node2LabelList[node] = ownerBoundsRawList;
                }
            }
            return node2LabelList;
        }

        /// <summary>
        /// Shrinks the circle as long as the nodes and labels do not overlap.
        /// </summary>
        /// <param name="circleOrdering">The ordering of the nodes around the circle.</param>
        /// <param name="allNodes">The nodes that are checked for overlaps.</param>
        /// <param name="node2LabelList">The label descriptions of the nodes.</param>
        private void RearrangeNodesWithLabelsAndMargin(YList<Node> circleOrdering, YList<Node> allNodes,
            IMapper<Node, YList<LabelInfo>> node2LabelList)
        {
            // Fewer than two circle nodes give no radius to shrink.
            if(circleOrdering.Count < 2)
            {
                return;
            }

            // Marks circle members. Only these are moved by ApplyScalingToCircleNodes, while the
            // other nodes in allNodes still take part in the overlap checks.
            IMapper<Node, bool> nodeInCircle = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
            foreach(var node in circleOrdering)
            {
                nodeInCircle[node] = true;
            }

            PointD oldCenter = CalculateCircleCenter(circleOrdering.GetCursor(), currentGraph).Value;
            var oldFrontRunner = circleOrdering.First;

            double oldRadius = PointD.Distance(oldCenter, oldFrontRunner.Layout.Center);

            // Largest distance from the old center to any node off the circle. Shrinking stops
            // once the first circle node comes closer than that, so the circle stays outside the
            // inner nodes.
            double maxDistanceFromCircle = 0;

            foreach(var node in allNodes)
            {
                if(!nodeInCircle[node])
                {
                    maxDistanceFromCircle = Math.Max(maxDistanceFromCircle,
                        PointD.Distance(oldCenter.X, oldCenter.Y, node.Layout.CenterX,
                            node.Layout.CenterY));
                }
            }

            // Holds each circle node's center from before the latest scaling step, so that step
            // can be undone.
            IMapper<Node, PointD> node2Center = zaldaNia.Utils.Mappers.CreateMapper<Node, PointD>();

            // Coarse pass of up to 20 steps, each scaling the positions by 0.9 toward the old
            // center. A radius of 100 becomes 90, 81, 72.9 and so on, until an overlap or the
            // inner limit stops it.
            for(var i = 0; i < 20; ++i)
            {
                if(ApplyScalingToCircleNodes(allNodes, nodeInCircle, node2LabelList,
                    oldCenter, 0.9, node2Center) || maxDistanceFromCircle > 0 &&
                    PointD.Distance(oldCenter, oldFrontRunner.Layout.Center) < maxDistanceFromCircle)
                {
                    break;
                }
            }

            // Undoes the last step: after an overlap the nodes go back to the last overlap-free
            // positions. If all 20 steps passed, the 20th step is undone as well.
            RestoreNodeCenters(circleOrdering, node2Center);
            // Finer pass whose factor removes about 5 units of the original radius per step. For
            // an old radius of 100 the factor is 0.95, so each step shrinks the radius by 5
            // percent.
            var circumCircleRadius2CenterDist = 1.0 - 5.0 / oldRadius;
            for(var i = 0; i < 10; ++i)
            {
                if(ApplyScalingToCircleNodes(allNodes, nodeInCircle, node2LabelList,
                    oldCenter, circumCircleRadius2CenterDist, node2Center) ||
                    maxDistanceFromCircle > 0 && PointD.Distance(oldCenter, oldFrontRunner.Layout.Center) < maxDistanceFromCircle)
                {
                    break;
                }
            }
            // Again returns the circle nodes to their positions from before the last step.
            RestoreNodeCenters(circleOrdering, node2Center);
        }

        /// <summary>
        /// Moves every circle node to its stored center. Entries are written by
        /// ApplyScalingToCircleNodes for each node marked as on the circle.
        /// </summary>
        private void RestoreNodeCenters(YList<Node> circleOrdering,
            IMapper<Node, PointD> node2Center)
        {
            foreach(var node in circleOrdering)
            {
                PointD newNodeCenter = node2Center[node];
                node.Layout.SetCenter(newNodeCenter.X, newNodeCenter.Y);
            }
        }

        /// <summary>
        /// Grows a rectangle by margin on all four sides; for example, a 10x10 box at (0,0) with
        /// margin 2 becomes a 14x14 box at (-2,-2).
        /// </summary>
        private static RectD EnlargeRect(RectD rect, double margin)
        {
            return new RectD(rect.X - margin, rect.Y - margin, rect.Width + 2 * margin, rect.Height + 2 * margin);
        }

        /// <summary>
        /// Scales the positions of the circle nodes towards the given center and checks whether
        /// nodes or labels overlap afterwards.
        /// </summary>
        /// <returns>Whether an overlap occurred.</returns>
        private bool ApplyScalingToCircleNodes(YList<Node> circleOrdering, IMapper<Node, bool> nodeInCircle,
            IMapper<Node, YList<LabelInfo>> node2LabelList,
            PointD oldCenterLocation, double scale, IMapper<Node, PointD> node2Center)
        {
            // Node boxes must keep the partition layout's minimum node distance; label boxes use
            // that distance, capped at 2.
            var defaultClearanceMargin = PartitionLayout.GetMinimumNodeDistance();
            var labelClearanceMargin = Math.Min(defaultClearanceMargin, 2);

            // Holds one entry per node and one per recorded label. Each is enlarged by half its
            // clearance, so two enlarged boxes touch once the exact boxes come closer than the
            // full clearance.
            YList<IPlaneObject> allEffectedOwners = new YList<IPlaneObject>();

            foreach(var node in circleOrdering)
            {
                if(nodeInCircle[node])
                {
                    PointD projectedCenter = node.Layout.Center;
                    // The center before scaling is stored so that RestoreNodeCenters can undo this
                    // step.
                    node2Center[node] = projectedCenter;

                    double deltaXCoord = oldCenterLocation.X;
                    double deltaYCoord = oldCenterLocation.Y;

                    // Scales about the old center: a node at (110, 0) with center (10, 0) and
                    // scale 0.9 moves to (100, 0).
                    PointD newNodeCenter = new PointD((projectedCenter.X - deltaXCoord) * scale + deltaXCoord,
                        (projectedCenter.Y - deltaYCoord) * scale + deltaYCoord);

                    node.Layout.SetCenter(newNodeCenter.X, newNodeCenter.Y);
                }

                var nodeBounds = LayoutUtils.GetNodeBounds(currentGraph, node);
                // Kind 0 marks a node box and kind 1 a label box. OverlapDetector applies the node
                // clearance only to pairs of node boxes.
                allEffectedOwners.Add(new BoundsObject(EnlargeRect(nodeBounds, defaultClearanceMargin * 0.5), nodeBounds, node, 0));
                var ownerBoundsRawList = node2LabelList[node];
                if(ownerBoundsRawList != null)
                {
                    foreach(var label in ownerBoundsRawList)
                    {
                        RectD ownerBounds = label.Bounds;
                        allEffectedOwners.Add(new BoundsObject(EnlargeRect(ownerBounds, labelClearanceMargin * 0.5),
                            ownerBounds, node, 1));
                    }
                }
            }

            var segmentsIntersectCallback =
                new OverlapDetector(defaultClearanceMargin, labelClearanceMargin, nodeInCircle);

            // The detector receives the reported pairs and checks their exact rectangles and
            // distances.
            SweepLine.FindIntersections<IPlaneObject>(allEffectedOwners, segmentsIntersectCallback);

            return segmentsIntersectCallback.Overlaps;
        }

        /// <summary>
        /// Decides whether a radial label is centered on its node. Horizontal placement and every
        /// style other than Cycle give true. For Cycle, a single circle gives false, and so does a
        /// node for which EdgesOfNodeOnCircle holds. Placements other than RayLike then give true.
        /// RayLike gives true only if the partition has several nodes or its reduced node has
        /// degree above 2.
        /// </summary>
        private bool IsLabelCentered(Node node, ComponentGraph pGraphSupport)
        {
            if(this.NodeLabelPlacement == RadialNodeLabelPlacement.Horizontal)
            {
                return true;
            }

            if(PartitionDescriptor.Style == PartitionStyle.Cycle)
            {
                if(IsSingleCycle())
                {
                    return false;
                }

                if(pGraphSupport != null)
                {
                    if(EdgesOfNodeOnCircle(node, pGraphSupport))
                    {
                        return false;
                    }

                    if(this.NodeLabelPlacement != RadialNodeLabelPlacement.RayLike)
                    {
                        return true;
                    }

                    Node cutNode = pGraphSupport.GetRepresentative(node);
                    return pGraphSupport.GetComponentNodes(cutNode).Count > 1 || cutNode.Degree > 2;
                }
            }
            return true;
        }

        /// <summary>
        /// Places the labels of every node that is not excluded. With a partition graph,
        /// ParentCenter is first refreshed from the partition node's final center, since the
        /// partitions were moved after the LabelData was built.
        /// </summary>
        private void PlaceNodeLabels(LayoutGraph graph, IMapper<Node, LabelData> node2UserData,
            ComponentGraph pGraphSupport, PortInformationVisitor portInfoVisitor)
        {
            foreach(var node in graph.Nodes)
            {
                if(portInfoVisitor.IsExcluded(node))
                {
                    continue;
                }

                if(pGraphSupport != null)
                {
                    Node cutNode = pGraphSupport.GetRepresentative(node);
                    node2UserData[node].ParentCenter = cutNode.Layout.Center;
                }

                PlaceLabelsOfNode(graph, node, node2UserData);
            }
        }

        private void PlaceLabelsOfNode(LayoutGraph graph, Node node, IMapper<Node, LabelData> node2UserDataHolder)
        {
            LabelData data = node2UserDataHolder[node];
            Vector2D labelUpVector;
            PointD center = node.Layout.Center;
            Vector2D orthogonalCenter = null;
            // Default up vector (0, -1), the upright orientation, used for centered labels.
            labelUpVector = new Vector2D(0, -1);
            bool centered = data.Centered;

            // Non-centered labels get a direction. Perpendicular ones follow the first in-edge, or
            // failing that the first out-edge, toward the neighbour. The others point from the
            // node to ParentCenter.
            if(!centered)
            {
                if(data.Perpendicular)
                {
                    Edge edge = node.InDegree > 0 ? node.FirstInEdge : node.FirstOutEdge;
                    if(edge != null)
                    {
                        orthogonalCenter = new Vector2D(node.Layout.Center,
                            node.InDegree > 0 ? edge.Source.Layout.Center : edge.Target.Layout.Center);
                    }
                }
                else
                {
                    // If the node sits exactly on ParentCenter, the vector built from the node
                    // center alone is used instead.
                    orthogonalCenter = !center.Equals(data.ParentCenter)
                        ? new Vector2D(center, data.ParentCenter)
                        : new Vector2D(center);
                }
            }

            // The label's up vector is made perpendicular to the direction. When the direction has
            // x component 0, it is rotated by -90 degrees instead.
            if(orthogonalCenter != null)
            {
                if(orthogonalCenter.GetX() != 0)
                {
                    labelUpVector = Vector2D.Perpendicular(orthogonalCenter);
                }
                else
                {
                    labelUpVector = orthogonalCenter.Rotate(-Math.PI * 0.5);
                }
            }

            // pos starts at half the stacked height and drops by each label's height plus spacing.
            // Two labels of height 10 with spacing 2 give a total of 22, so pos is 11, then the
            // shifts are 6 and -6, and the stack is centered on the anchor.
            double pos = data.Height / 2;

            foreach(var label in node.Labels)
            {
                OrientedRectangle labelBox = new OrientedRectangle(label.Layout);
                labelBox.SetUpVector(labelUpVector.GetX(), labelUpVector.GetY());

                if(!centered)
                {
                    orthogonalCenter.Normalize();
                    // Non-AtNode labels are pushed out by half the node extent, plus the spacing,
                    // plus half the widest label, minus half the width difference to the widest
                    // label. With an extent of 30, spacing 2, widest label 40 and this label 20,
                    // the push is 15 + 2 + 20 - 10 = 27.
                    double toGraphCenterShift = GetNodeExtent(graph, node) / 2;
                    double spacing = (data.AtNode ? 0 : toGraphCenterShift + nodeLabelSpacing + data.Width / 2) -
                                          (data.Width - labelBox.Width) / 2;

                    if(spacing > 0)
                    {
                        orthogonalCenter.Scale(spacing);

                        center = Vector2D.Translate(node.Layout.Center, orthogonalCenter);
                    }
                }

                Vector2D nodeSpaceShift = new Vector2D(labelUpVector);

                double shift = pos - labelBox.Height / 2;
                // A zero shift uses the anchor as it is; otherwise the anchor is moved along the
                // up vector.
                if(shift == 0)
                {
                    labelBox.Center = center;
                }
                else
                {
                    nodeSpaceShift.Scale(shift);
                    labelBox.Center = Vector2D.Translate(center, nodeSpaceShift);
                }

                pos -= labelBox.Height;
                pos -= nodeLabelSpacing;

                // The oriented box replaces the label's layout.
                label.Layout = labelBox;
            }
        }

        /// <summary>
        /// Returns the node's diagonal plus the minimum node distance. For example, a 30x40 node
        /// with distance 10 gives 50 + 10 = 60. A node of zero size counts as having diagonal 1.
        /// </summary>
        internal double GetNodeExtent([NotNull] LayoutGraph graph, [NotNull] Node node)
        {
            double width = node.Layout.Width;
            double height = node.Layout.Height;

            double tmpHalfRadius = 1;
            if(width > 0 || height > 0)
            {
                tmpHalfRadius = Math.Sqrt(width * width + height * height);
            }
            tmpHalfRadius += PartitionLayout.GetMinimumNodeDistance();
            return tmpHalfRadius;
        }

        /// <summary>
        /// The callers store the result as a leaf flag. Without a partition graph it is true. In a
        /// partition of several nodes it is true when the node is not one of that partition's
        /// connector nodes. In a single-node partition it is true when the partition node has no
        /// outgoing tree edge, or when all of the node's edges lead to one neighbour.
        /// </summary>
        private bool EdgesOfNodeOnCircle(Node node, ComponentGraph pGraphSupport)
        {
            if(pGraphSupport == null)
            {
                return true;
            }

            Node cutNode = pGraphSupport.GetRepresentative(node);

            if(pGraphSupport.GetComponentNodes(cutNode).Count > 1)
            {
                HashSet<Node> onCircle = new HashSet<Node>(pGraphSupport.GetConnectorNodes(cutNode));
                return !onCircle.Contains(node);
            }
            return cutNode.OutDegree == 0 || node.Edges.Select(e => e.Opposite(node)).Distinct().Count() == 1;
        }

        /// <summary>
        /// Decides whether a label is attached perpendicular at the node. RayLikeLeaves placement
        /// or a missing partition graph gives false. For Cycle it is true when the partition has
        /// fewer than two nodes and its reduced node has degree 2. For other styles it is true when
        /// the node has exactly one in-edge and one out-edge.
        /// </summary>
        private bool ConsiderLeafConnectionPerpendicular(Node node, ComponentGraph pGraphSupport)
        {
            if(this.NodeLabelPlacement == RadialNodeLabelPlacement.RayLikeLeaves || pGraphSupport == null)
            {
                return false;
            }
            Node cutNode = pGraphSupport.GetRepresentative(node);
            if(PartitionDescriptor.Style == PartitionStyle.Cycle)
            {
                return pGraphSupport.GetComponentNodes(cutNode).Count < 2 && cutNode.Degree == 2;
            }
            return node.InDegree == 1 && node.OutDegree == 1;
        }

        /// <summary>
        /// Calculates the center of the circle through the first (at most three) nodes of the cursor.
        /// </summary>
        internal static PointD? CalculateCircleCenter(ICursor<Node> circleOrdering, LayoutGraph graph)
        {
            // Fewer than two nodes define no circle and give null; callers that take .Value rely
            // on at least two.
            if(circleOrdering.Count < 2)
            {
                return null;
            }

            // For two nodes the center is their midpoint; (0,0) and (10,0) give (5,0).
            if(circleOrdering.Count == 2)
            {
                PointD center1 = circleOrdering.Current.Layout.Center;
                circleOrdering.Next();
                PointD center2 = circleOrdering.Current.Layout.Center;
                return PointD.MidPoint(center1, center2);
            }

            // For three or more nodes, the perpendicular bisectors of the first two pairs are
            // intersected. The points (0,0), (10,0) and (0,10) give (5,5). The cursor is advanced
            // by this, so it is consumed.
            PointD positionNode1 = circleOrdering.Current.Layout.Center;
            circleOrdering.Next();
            PointD positionNode2 = circleOrdering.Current.Layout.Center;
            circleOrdering.Next();
            PointD positionNode3 = circleOrdering.Current.Layout.Center;
            Vector2D perpendicularBisector1 = Vector2D.Perpendicular(new Vector2D(positionNode1, positionNode2));
            PointD midpointBisector2 = PointD.MidPoint(positionNode2, positionNode3);
            Vector2D perpendicularBisector2 = Vector2D.Perpendicular(new Vector2D(positionNode2, positionNode3));
            return GeometryUtil.IntersectLines(PointD.MidPoint(positionNode1, positionNode2), perpendicularBisector1, midpointBisector2, perpendicularBisector2);
        }

        /// <summary>
        /// Arranges the graph on multiple circles.
        /// </summary>
        internal void GraphCircularly(PortInformationVisitor portInfoVisitor)
        {
            // Existing paths are reset before the partitions are laid out.
            foreach(var e in this.currentGraph.Edges)
            {
                e.ResetPath(true);
            }

            // The reduced graph of this structure has one node per partition and the tree edges
            // the backbone layout places.
            ComponentGraph pGraphSupport = new ComponentGraph(this.currentGraph);
            // Node sequencers are kept per partition only when bundling is on, so that
            // ApplyPartitionLayout can run again after final placement.
            IMapper<Node, INodeSequencer> node2BundleInfo = considerBusses ? zaldaNia.Utils.Mappers.CreateMapper<Node, INodeSequencer>() : null;

            // Partitions the graph by PartitioningPolicy; the queries below depend on this having
            // run.
            pGraphSupport.Create(PartitioningPolicy);

            // Writes circle ids in reduced-node order when a result map is registered.
            AssignNodesToBicircles(this.currentGraph, pGraphSupport);

            // Unlike the single-circle path, labels are also collected here for the CompactDisk
            // style.
            IMapper<Node, YList<LabelInfo>> node2LabelList = IsConsiderNodeLabels() || IsRadialNodeLabelPlacement()
                ? CollectLabelInfos(portInfoVisitor)
                : zaldaNia.Utils.Mappers.CreateMapper<Node, YList<LabelInfo>>();

            IMapper<Node, LabelData> node2UserData = zaldaNia.Utils.Mappers.CreateMapper<Node, LabelData>();

            if(ConsiderMarginInformation(this.currentGraph))
            {
                ConfigureNode2LabelListMapWithMarginInformation(node2LabelList, true, node2UserData, pGraphSupport);
            }

            // Root partition of the tree; the angle offset and the rotation steps treat it
            // separately.
            Node cutNode = pGraphSupport.GetRoot();
            // Tree-edge angles in radians taken from the sketch. Filled only in from-sketch mode,
            // and read as defaults otherwise.
            IMapper<Edge, double> incomingEdge2Angles = pGraphSupport.GetReducedGraph().CreateEdgeDataMap<double>();

            if(this.FromSketchMode)
            {
                CalculateSketchAngles(pGraphSupport, incomingEdge2Angles);
            }

            // With node types, each partition node gets the type shared by all its connector
            // nodes, or the private marker object when they differ or have none. The map is
            // registered on the reduced graph and removed at the end.
            IMapper<Node, object> type2Nodes = this.currentGraph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
            if(type2Nodes != null)
            {
                IMapper<Node, object> newNodeTypeMap = zaldaNia.Utils.Mappers.CreateMapper<Node, object>();
                foreach(var node in pGraphSupport.GetReducedNodes())
                {
                    YList<Node> cutNodes = pGraphSupport.GetConnectorNodes(node);
                    newNodeTypeMap[node] = ExtractNodeType(cutNodes, type2Nodes);
                }
                pGraphSupport.GetReducedGraph().Context.AddItemData<object>(LayoutKeys.NodeTypeDataKey, newNodeTypeMap);
            }
            // Each partition's order on its circle, kept for the margin tightening later and
            // disposed after that step.
            IMapper<Node, YList<Node>> rootNode2CircleOrdering = pGraphSupport.GetReducedGraph().CreateNodeDataMap<YList<Node>>();

            pGraphSupport.ActivateAllComponents();

            // Exterior edge bundles per partition, created only when some edges may be routed
            // outside their circle.
            List<ExteriorEdgeBundle> node2Description = null;
            IMapper<Node, ExteriorEdgeBundle> node2DescDataMap = null;
            ExteriorEdgeRouter outerEdgeRouter = null;

            if(!HasNoExteriorEdges(this.currentGraph))
            {
                node2Description = new List<ExteriorEdgeBundle>(pGraphSupport.GetReducedNodes().Count);
                node2DescDataMap = pGraphSupport.GetReducedGraph().CreateNodeDataMap<ExteriorEdgeBundle>();
                outerEdgeRouter = new ExteriorEdgeRouter(this.currentGraph, this.EdgeRoutingPolicy, exteriorEdgeDescriptor);
            }

            // Each partition is activated alone and laid out around the origin, and its bounds
            // become the size of its reduced node. The node coordinates stay relative to the
            // partition center until they are made absolute further below.
            foreach(var root in pGraphSupport.GetReducedNodes())
            {
                pGraphSupport.ActivateComponent(root);
                // Several nodes, or a single node with CompactDisk, go through the partition
                // layout. A lone node otherwise is only centered, and an empty partition becomes a
                // 1x1 placeholder.
                if(this.currentGraph.Nodes.Count > 1 || (this.currentGraph.Nodes.Count == 1 && PartitionDescriptor.Style == PartitionStyle.CompactDisk))
                {
                    CircleRingLayout multiCycleLayout = PartitionLayout as CircleRingLayout;
                    if(multiCycleLayout != null)
                    {
                        // The partition's connector nodes are passed to BgKu before the layout
                        // runs.
                        multiCycleLayout.BgKu(pGraphSupport.GetConnectorNodes(root));
                    }

                    if(FromSketchMode)
                    {
                        // From sketch, the root keeps offset 0. Other partitions derive the offset
                        // from the sketch angle of their incoming tree edge, brought into [0, 2π)
                        // first.
                        if(root == cutNode)
                        {
                            PartitionLayout.SetAngleOffset(0);
                        }
                        else
                        {
                            // InEdges.First requires each non-root reduced node to have an
                            // incoming tree edge.
                            double angle = SanitizeAngle(incomingEdge2Angles[root.InEdges.First]);
                            // For a sanitized angle a, a positive value gives π - a and zero gives
                            // -π; for example, a = 3π/2 gives -π/2.
                            if(angle > 0)
                            {
                                angle = Math.PI - angle;
                            }
                            else
                            {
                                angle = -Math.PI - angle;
                            }
                            PartitionLayout.SetAngleOffset(angle);
                        }
                    }

                    // arrange nodes of one partition on a circle
                    double angleInDegrees = 180d / this.currentGraph.Nodes.Count;
                    // The start angle depends on the partition size as 180/n degrees; six nodes
                    // give 30 degrees.
                    PartitionLayout.SetInitialAngle(angleInDegrees);

                    PartitionLayout.useClustering = considerBusses;
                    if(considerBusses)
                    {
                        PartitionLayout.clusteringQuality = EdgeBundling.BundlingQuality;
                    }

                    if(!HasNoExteriorEdges(this.currentGraph))
                    {
                        PartitionLayout.NodeExclusion = new YList<Node>();
                    }

                    // Lays out only the nodes of the active partition.
                    PartitionLayout.ApplyLayout(this.currentGraph);
                    if(node2BundleInfo != null)
                    {
                        node2BundleInfo[root] = PartitionLayout.nodeSequencer;
                    }

                    // CompactDisk uses a square bounding box; the other styles use the plain
                    // bounds of the nodes and edges.
                    RectD partitionLayoutBounds = GetPartitionLayoutBounds(this.currentGraph);

                    // The reduced node takes the partition's size so that the backbone layout can
                    // keep the partitions apart.
                    root.Layout.SetSize(partitionLayoutBounds.Width, partitionLayoutBounds.Height);

                    rootNode2CircleOrdering[root] = PartitionLayout.GetNodeOrder();

                    if(!HasNoExteriorEdges(this.currentGraph))
                    {
                        ExteriorEdgeBundle circleDescription =
                                outerEdgeRouter.CreateBundle(PartitionLayout);
                        if(circleDescription != null)
                        {
                            node2Description.Add(circleDescription);
                            node2DescDataMap[root] = circleDescription;
                            // The exterior bundle may need a larger diameter than the nodes cover,
                            // and then the reduced node is enlarged to a square of that diameter.
                            circleDescription.CalculateDiameter(PartitionLayout.GetRadius());
                            double requiredSize = circleDescription.GetDiameter();
                            if(requiredSize > partitionLayoutBounds.Width || requiredSize > partitionLayoutBounds.Height)
                            {
                                root.Layout.SetSize(requiredSize, requiredSize);
                            }
                        }
                    }
                }
                else if(this.currentGraph.Nodes.Count == 1)
                {
                    // The lone node's own size becomes the partition size.
                    Node onlyNode = this.currentGraph.Nodes.First;
                    if(IsCompactDiskStyle())
                    {
                        RectD panel = SketchBounds(this.currentGraph, new[] { onlyNode });
                        root.Layout.SetSize(panel.Width, panel.Height);
                    }
                    else
                    {
                        root.Layout.SetSize(onlyNode.Layout.Width, onlyNode.Layout.Height);
                    }
                    // Coordinates are relative, so the lone node sits at the partition's center.
                    onlyNode.Layout.SetCenter(0.0, 0.0);
                }
                else
                {
                    // An empty partition still gets a 1x1 node for the backbone layout to place.
                    root.Layout.SetSize(1, 1);
                }

                pGraphSupport.DeactivateComponent(root);
            }

            pGraphSupport.DeactivateAllComponents();

            // Target angles for the backbone in degrees: incomingAngle per partition node and
            // outBoundAngle per tree edge.
            IMapper<Node, double?> incomingAngle = pGraphSupport.GetReducedGraph().CreateNodeDataMap<double?>();
            IMapper<Edge, double?> outBoundAngle = pGraphSupport.GetReducedGraph().CreateEdgeDataMap<double?>();

            // calculate the angles between the child and the parent partition nodes
            CalculateChildParentPartitionNodeIncludingAngle(pGraphSupport, outBoundAngle, incomingAngle);
            // Sorts each reduced node's out-edges by angle, so the backbone keeps child partitions
            // in circle order; RotateRootPartition relies on this order.
            SortOuterOnCircleNodes(pGraphSupport.GetReducedGraph(), outBoundAngle, incomingEdge2Angles, cutNode);
            // The returned rotation, in degrees, is needed below to undo the root rotation in
            // from-sketch mode.
            double rootRotation = RotateRootPartition(pGraphSupport, cutNode, outBoundAngle, incomingEdge2Angles);

            backboneLayout.SetTargetAngles(outBoundAngle, incomingAngle);
            if(FromSketchMode)
            {
                backboneLayout.SetChildOrderingValues(incomingEdge2Angles);
            }
            // Labels are handled by this class itself, so the backbone layout ignores them.
            backboneLayout.NodeLabelPlacement = RadialNodeLabelPlacement.Ignore;
            backboneLayout.EdgeLabelPlacement = zaldaNia.Layout.EdgeLabelPlacement.Ignore;

            IMapper<Edge, bool> bundleableEdges = null;
            IMapper<Edge, bool> bundledEdges = null;
            if(considerBusses)
            {
                // Every edge inside a partition is marked.
                bundleableEdges = currentGraph.CreateEdgeDataMap<bool>();
                foreach(var node in pGraphSupport.GetReducedNodes())
                {
                    foreach(var edge in pGraphSupport.GetInternalEdges(node))
                    {
                        bundleableEdges[edge] = true;
                    }
                }
                // A connection between two partitions that stands for exactly one original edge is
                // marked too.
                foreach(var treeEdge in pGraphSupport.GetReducedEdges())
                {
                    YList<Edge> edges = pGraphSupport.GetComponentEdges(treeEdge);
                    if(edges.Count == 1)
                    {
                        bundleableEdges[edges.First] = true;
                    }
                }
                // Registered under the PartitionEdgeBundler affected-edges key and removed at the
                // end of this method.
                bundledEdges = currentGraph.CreateEdgeDataMap<bool>();
                currentGraph.Context.AddItemData<bool>(BundledEdgesDataKey, bundledEdges);
            }

            // Connections between circles that are not straight need room. Each partition node
            // grows by its largest node size plus 10 per original edge on its tree edges, keeping
            // its center; for example, 100x100 with a largest node of 30 and 3 edges becomes
            // 160x160.
            if(EdgeDescriptor.BetweenCirclesRoutingStyle != RoutingStyle.StraightLine)
            {
                // reserve space for the curves between the circles
                foreach(var node in pGraphSupport.GetReducedNodes())
                {
                    double width = node.Layout.Width;
                    double height = node.Layout.Height;
                    double maxNodeSize = GetMaximumNodeSize(node, pGraphSupport);
                    int edgeCount = 0;
                    foreach(var edge in node.Edges)
                    {
                        edgeCount += pGraphSupport.GetComponentEdges(edge).Count;
                    }
                    PointD center = node.Layout.Center;
                    node.Layout.SetSize(width + maxNodeSize + 10 * edgeCount, height + maxNodeSize + 10 * edgeCount);
                    node.Layout.SetCenter(center.X, center.Y);
                }
            }

            // Places the reduced nodes. The partition members in currentGraph still hold relative
            // coordinates at this point.
            backboneLayout.ApplyLayoutCore(pGraphSupport.GetReducedGraph());
            // Then each child partition is rotated to match the direction of its tree edge, plus
            // its incoming angle.
            RotatePartitions(pGraphSupport, cutNode, incomingAngle);

            // In from-sketch mode the root rotation is reversed by turning both graphs by
            // -rootRotation about the center of the root partition's bounds.
            if(FromSketchMode && rootRotation != 0)
            {
                RectD rootBounds = SketchBounds(currentGraph, pGraphSupport.GetComponentNodes(cutNode).ToArray());
                double centerX = rootBounds.GetCenterX();
                double centerY = rootBounds.GetCenterY();
                if(centerX != 0 || centerY != 0)
                {
                    // Moves everything so that the pivot is at the origin, because the rotation
                    // stage turns about PointD.Origin; the nodes are moved back right after.
                    LayoutGraphUtil.MoveNodes(currentGraph, currentGraph.Nodes, -centerX, -centerY);
                    LayoutGraphUtil.MoveNodes(pGraphSupport.GetReducedGraph(), pGraphSupport.GetReducedGraph().Nodes, -centerX, -centerY);
                }
                ILayoutStage rotation = LayoutTransformations.CreateRotationStage(-rootRotation, PointD.Origin);
                rotation.ApplyLayout(currentGraph);
                rotation.ApplyLayout(pGraphSupport.GetReducedGraph());
                if(centerX != 0 || centerY != 0)
                {
                    LayoutGraphUtil.MoveNodes(currentGraph, currentGraph.Nodes, centerX, centerY);
                    LayoutGraphUtil.MoveNodes(pGraphSupport.GetReducedGraph(), pGraphSupport.GetReducedGraph().Nodes, centerX, centerY);
                }
            }

            // The enlarged sizes are reverted, then each circle with more than one node is
            // tightened against its own nodes, and FixLabelArea recenters every partition.
            if(ConsiderMarginInformation(this.currentGraph))
            {
                RevertNodeSizes();
                foreach(var node in pGraphSupport.GetReducedNodes())
                {
                    YList<Node> circleNodes = pGraphSupport.GetComponentNodes(node);
                    if(circleNodes.Count > 1)
                    {
                        // Uses the stored circle order, falling back to the partition's node list.
                        YList<Node> minMaxLocator = rootNode2CircleOrdering[node] != null
                            ? rootNode2CircleOrdering[node]
                            : circleNodes;
                        RearrangeNodesWithLabelsAndMargin(minMaxLocator, circleNodes, node2LabelList);
                    }
                }

                FixLabelArea(pGraphSupport, node2DescDataMap);
            }

            pGraphSupport.GetReducedGraph().DisposeDataMap<YList<Node>>(rootNode2CircleOrdering);

            // transform relative positions in absolute ones
            foreach(var root in pGraphSupport.GetReducedNodes())
            {
                // Partition members hold coordinates relative to their partition's center. Adding
                // the placed reduced node's center makes them absolute, and every later step works
                // on absolute positions.
                PointD rootPos = root.Layout.Center;
                foreach(var n in pGraphSupport.GetComponentNodes(root))
                {
                    n.Layout.SetCenter(rootPos.X + n.Layout.CenterX, rootPos.Y + n.Layout.CenterY);
                }
            }

            if(IsRadialNodeLabelPlacement() && !IsCompactDiskStyle())
            {
                // Sets the Centered, AtNode and Perpendicular flags for each node; the labels
                // themselves are placed later, after exterior routing.
                PlaceNodeLabel(pGraphSupport, node2UserData);
            }

            // Without a common radius, partitions are compacted. The reduced graph is given
            // levels, child label boxes and edge segments for SubtreeCompactor, and each
            // partition's nodes then follow the movement of its reduced node.
            if(!this.PlaceChildrenOnCommonRadius)
            {
                // roStar is true when the graph has node labels.
                bool roStar = LayoutUtils.HasNodeLabels(this.currentGraph);

                if(roStar && !IsCompactDiskStyle())
                {
                    // With a null label list, only the node bounds from LayoutUtils.GetNodeBounds
                    // are applied, without the square factor, and the current sizes are recorded
                    // for the revert below.
                    ConfigureNode2LabelListMapWithMarginInformation(null, false, node2UserData, pGraphSupport);
                }

                // copy node locations as reference coordinates
                IMapper<Node, PointD> node2LocationCopy = pGraphSupport.GetReducedGraph().CreateNodeDataMap<PointD>();
                // Positions before compaction; the difference to each compacted position is later
                // added to the partition's nodes.
                foreach(var node in pGraphSupport.GetReducedNodes())
                {
                    node2LocationCopy[node] = node.Layout.Center;
                }

                IMapper<Node, int> node2LevelIndexHolder = pGraphSupport.GetReducedGraph().CreateNodeDataMap<int>();
                // All three registrations under SubtreeCompactor keys are removed and their maps
                // disposed before this block ends.
                pGraphSupport.GetReducedGraph().Context.AddItemData<int>(SubtreeCompactor.DXS4, node2LevelIndexHolder);

                IMapper<Node, YList<object>> node2ChildLabels =
                    pGraphSupport.GetReducedGraph().CreateNodeDataMap<YList<object>>();
                pGraphSupport.GetReducedGraph().Context.AddItemData<YList<object>>(SubtreeCompactor.JXSz,
                    node2ChildLabels);

                foreach(var node in pGraphSupport.GetReducedNodes())
                {
                    YList<Node> cutNodes = pGraphSupport.GetComponentNodes(node);
                    bool excludedSingleNode = cutNodes.Count == 1 && portInfoVisitor.IsExcluded(cutNodes.First);
                    // Partitions that hit this condition become level 1 and have their reduced
                    // node resized to cover nodes, labels and curves; the others are level 0 and
                    // keep their size. A single excluded node is tagged level 1 but not resized.
                    if(roStar || cutNodes.Count > 1 || excludedSingleNode || IsRadialNodeLabelPlacement() ||
                            this.EdgeDescriptor.InCircleRoutingStyle == RoutingStyle.Curved)
                    {
                        if(!excludedSingleNode)
                        {
                            ResizePartitionNode(node, pGraphSupport, node2DescDataMap, node2UserData);
                        }
                        node2LevelIndexHolder[node] = 1;
                    }
                    else
                    {
                        node2LevelIndexHolder[node] = 0;
                    }

                    node2ChildLabels[node] = new YList<object>();
                }

                IMapper<Edge, YList<SubtreeCompactor.OffsetEdgePath>> edge2Segments =
                    pGraphSupport.GetReducedGraph().CreateEdgeDataMap<YList<SubtreeCompactor.OffsetEdgePath>>();
                pGraphSupport.GetReducedGraph().Context.AddItemData<YList<SubtreeCompactor.OffsetEdgePath>>(SubtreeCompactor.RXDd, edge2Segments);

                // For each tree edge, an edge popped from its original edges sets the reduced
                // edge's port locations at that edge's end nodes. The remaining original edges
                // become offset segments for the compactor.
                foreach(var e in pGraphSupport.GetReducedEdges())
                {
                    YList<Edge> edges = pGraphSupport.GetComponentEdges(e);
                    if(edges != null && edges.Count != 0)
                    {
                        Edge anchorEdge = edges.Pop();

                        // Picks the end that belongs to the reduced edge's source partition,
                        // whatever direction the original edge has.
                        Node sourceNode = e.Source == pGraphSupport.GetRepresentative(anchorEdge.Source) ? anchorEdge.Source : anchorEdge.Target;
                        Node targetNode = e.Target == pGraphSupport.GetRepresentative(anchorEdge.Target) ? anchorEdge.Target : anchorEdge.Source;

                        e.SourcePortLocation = sourceNode.Layout.Center;
                        e.TargetPortLocation = targetNode.Layout.Center;

                        YList<SubtreeCompactor.OffsetEdgePath> points = new YList<SubtreeCompactor.OffsetEdgePath>();
                        foreach(var herEdge in edges)
                        {
                            Node innerSourceNode = e.Source == pGraphSupport.GetRepresentative(herEdge.Source) ? herEdge.Source : herEdge.Target;
                            Node innerTargetNode = e.Target == pGraphSupport.GetRepresentative(herEdge.Target) ? herEdge.Target : herEdge.Source;

                            points.Add(new SubtreeCompactor.OffsetEdgePath(e, innerSourceNode.Layout.Center,
                                    innerTargetNode.Layout.Center));
                        }
                        edge2Segments[e] = points;
                    }
                }

                // Label boxes are recorded relative to their partition's center, so that the
                // compactor can keep them clear.
                if(IsConsiderNodeLabels() || IsRadialNodeLabelPlacement())
                {
                    foreach(var node in this.currentGraph.Nodes)
                    {
                        YList<LabelInfo> infoHolderOnNode = node2LabelList[node];
                        if(infoHolderOnNode != null)
                        {
                            Node parent = pGraphSupport.GetRepresentative(node);
                            PointD parentPos = parent.Layout.Center;
                            foreach(var info in infoHolderOnNode)
                            {
                                RectD b = info.Bounds;
                                RectD relLocation =
                                        new RectD(b.X - parentPos.X, b.Y - parentPos.Y, b.Width, b.Height);
                                node2ChildLabels[parent].Add(relLocation);
                            }
                        }
                    }
                }

                // SubtreeCompactor runs twice with the backbone's minimum edge length and minimum
                // node distance.
                ConfigureColumnarRouter(pGraphSupport.GetReducedGraph(), backboneLayout);
                foreach(var root in pGraphSupport.GetReducedNodes())
                {
                    // Shifts each partition's nodes by the amount its reduced node moved during
                    // compaction.
                    PointD originalPosition = node2LocationCopy[root];
                    double deltaX = root.Layout.CenterX - originalPosition.X;
                    double deltaY = root.Layout.CenterY - originalPosition.Y;
                    foreach(var partitionNode in pGraphSupport.GetComponentNodes(root))
                    {
                        partitionNode.Layout.SetCenter(deltaX + partitionNode.Layout.CenterX,
                            deltaY + partitionNode.Layout.CenterY);
                    }
                }
                if(roStar && !IsCompactDiskStyle())
                {
                    // Undoes the enlargement made before compaction.
                    RevertNodeSizes();
                }

                pGraphSupport.GetReducedGraph().DisposeDataMap<PointD>(node2LocationCopy);
                pGraphSupport.GetReducedGraph().Context.Remove<int>(SubtreeCompactor.DXS4);
                pGraphSupport.GetReducedGraph().DisposeDataMap<int>(node2LevelIndexHolder);
                pGraphSupport.GetReducedGraph().Context.Remove<YList<object>>(SubtreeCompactor.JXSz);
                pGraphSupport.GetReducedGraph().DisposeDataMap<YList<object>>(node2ChildLabels);
                pGraphSupport.GetReducedGraph().Context.Remove<YList<SubtreeCompactor.OffsetEdgePath>>(SubtreeCompactor.RXDd);
                pGraphSupport.GetReducedGraph().DisposeDataMap<YList<SubtreeCompactor.OffsetEdgePath>>(edge2Segments);
            }

            HashSet<Edge> ignoreEdges = null;
            // Exterior edges are routed per partition around the circumcenter of that circle's
            // nodes, which are now at absolute positions.
            if(node2Description != null)
            {
                ignoreEdges = this.considerBusses || this.IsCurvedRoutingRequested()
                    ? new HashSet<Edge>()
                    : null;

                foreach(var angleDescr in node2Description)
                {
                    PointD center = CalculateCircleCenter(new YList<Node>(angleDescr.GetCircleNodes()).GetCursor(), currentGraph).Value;
                    outerEdgeRouter.RouteBundle(angleDescr, center, ignoreEdges);
                }

                pGraphSupport.GetReducedGraph().DisposeDataMap<ExteriorEdgeBundle>(node2DescDataMap);
            }

            // Radial labels: CompactDisk arranges its own components unless placement is
            // Horizontal, and the other styles place labels from the LabelData prepared earlier.
            if(IsRadialNodeLabelPlacement())
            {
                if(IsCompactDiskStyle())
                {
                    CompactDiskSubLayout labelAwareLayout = PartitionLayout as CompactDiskSubLayout;
                    if(labelAwareLayout != null && this.NodeLabelPlacement != RadialNodeLabelPlacement.Horizontal)
                    {
                        labelAwareLayout.ArrangeComponents(nodeLabelSpacing);
                    }
                }
                else
                {
                    PlaceNodeLabels(this.currentGraph, node2UserData, pGraphSupport, portInfoVisitor);
                }
            }

            // For each partition, the saved sequencer is applied again with the radius measured
            // from the partition center to its first node. Unbundled and exterior-routed edges are
            // hidden meanwhile.
            if(considerBusses)
            {
                pGraphSupport.ActivateAllComponents();

                foreach(var node in pGraphSupport.GetReducedNodes())
                {
                    pGraphSupport.ActivateComponent(node);

                    var nodesOfPartition = pGraphSupport.GetComponentNodes(node);
                    if(nodesOfPartition.Count != 0)
                    {
                        Node firstNode = nodesOfPartition[0];
                        var radius = node.Layout.Center.DistanceTo(firstNode.Layout.Center);
                        if(node2BundleInfo != null && node2BundleInfo[node] != null)
                        {
                            IMapper<Edge, EdgeBundleDescriptor> ebd =
                                this.currentGraph.Context.GetItemData<EdgeBundleDescriptor>(zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey);

                            LayoutGraphHider graphHider = new LayoutGraphHider(this.currentGraph);

                            foreach(var trail in this.currentGraph.Edges)
                            {
                                EdgeBundleDescriptor busDescriptor = GetBundleDescriptor(trail, ebd);
                                if(!busDescriptor.Bundled || (ignoreEdges != null && ignoreEdges.Contains(trail)))
                                {
                                    graphHider.Hide(trail);
                                }
                            }

                            PartitionLayout.ApplyPartitionLayout(node2BundleInfo[node], radius);

                            graphHider.UnhideAll();
                        }
                    }

                    pGraphSupport.DeactivateComponent(node);
                }

                pGraphSupport.DeactivateAllComponents();

                // Bundles the edges between partitions. The edges marked above (inside a partition,
                // or the only edge between two partitions) are left out.
                new PartitionEdgeBundler(pGraphSupport, bundleableEdges).ApplyLayout(pGraphSupport.GetReducedGraph());
            }
            else if(IsCurvedRoutingRequested())
            {
                // Curved routing runs after exterior routing, so the edges routed there can be
                // skipped.
                RouteCurvedEdges(currentGraph, pGraphSupport, ignoreEdges);
            }
            // Removes the type map registered on the reduced graph above.
            if(pGraphSupport.GetReducedGraph().Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey) != null)
            {
                pGraphSupport.GetReducedGraph().Context.Remove<object>(LayoutKeys.NodeTypeDataKey);
            }
            if(bundleableEdges != null)
            {
                this.currentGraph.DisposeDataMap<bool>(bundleableEdges);
            }
            if(bundledEdges != null)
            {
                this.currentGraph.Context.Remove<bool>(BundledEdgesDataKey);
                this.currentGraph.DisposeDataMap<bool>(bundledEdges);
            }
            // Releases the partition structure; it comes last because the steps above query it.
            pGraphSupport.Cleanup();
        }

        /// <summary>
        /// Bounds of the given nodes without edges. For CompactDisk the result is the square from
        /// GetSquareBounds at the origin, based on the floored size of that box.
        /// </summary>
        private RectD SketchBounds(LayoutGraph a, Node[] b)
        {
            if(IsCompactDiskStyle())
            {
                RectD boundingBox = LayoutGraphUtilities.GetBounds(a, b, Enumerable.Empty<Edge>());
                RectD patch = GetSquareBounds(a, b,
                        new RectD(0, 0, Math.Floor(boundingBox.Width), Math.Floor(boundingBox.Height)));
                return new RectD(patch.X, patch.Y, patch.Width, patch.Height);
            }

            return LayoutGraphUtilities.GetBounds(a, b, Enumerable.Empty<Edge>());
        }

        /// <summary>
        /// Size of the active partition: CompactDisk uses a square that encloses every node's
        /// label-aware bounds about the bounding box center, and the other styles use the bounds of
        /// nodes and edges.
        /// </summary>
        private RectD GetPartitionLayoutBounds(LayoutGraph a)
        {
            if(IsCompactDiskStyle())
            {
                RectD boundingBox = LayoutGraphUtilities.GetBounds(a, a.Nodes, a.Edges);
                return GetSquareBounds(a, a.Nodes, boundingBox);
            }

            return LayoutGraphUtilities.GetBounds(a, a.Nodes, a.Edges);
        }

        /// <summary>
        /// For CompactDisk, returns a square at the origin whose side is twice the largest
        /// rounded-up distance from the center of c to a node's snapped edge on either axis. A node
        /// spanning x from -12.4 to 7 about center 0 snaps to -13 and 7, which gives 13 and a side
        /// of 26 unless y is larger. Other styles return the bounds of all of a's nodes and edges.
        /// </summary>
        private RectD GetSquareBounds(LayoutGraph a, IEnumerable<Node> b,
            RectD c)
        {
            if(IsCompactDiskStyle())
            {
                PointD localCenter = new PointD(c.GetCenterX(), c.GetCenterY());
                double left = 0;
                double right = 0;
                double larger;
                foreach(var node in b)
                {
                    RectD rect = CompactDiskSubLayout.GetNodeBounds(a, node,
                            IsConsiderNodeLabels() || IsRadialNodeLabelPlacement());
                    // The bounds are snapped to whole units; width and height are derived from the
                    // snapped right and bottom coordinates.
                    RectD intBbox =
                            new RectD(Math.Floor(rect.X), Math.Floor(rect.Y),
                                    Math.Floor(rect.X + rect.Width) - Math.Floor(rect.X),
                                    Math.Floor(rect.Y + rect.Height) - Math.Floor(rect.Y));
                    double curWestX = Math.Ceiling(Math.Max(Math.Abs(localCenter.X - intBbox.X),
                            Math.Abs(intBbox.X + intBbox.Width - localCenter.X)));
                    double curWestY = Math.Ceiling(Math.Max(Math.Abs(localCenter.Y - intBbox.Y),
                            Math.Abs(intBbox.Y + intBbox.Height - localCenter.Y)));
                    left = Math.Max(left, curWestX * 2);
                    right = Math.Max(right, curWestY * 2);
                }

                larger = Math.Max(left, right);
                return new RectD(0, 0, Math.Floor(larger), Math.Floor(larger));
            }

            return LayoutGraphUtilities.GetBounds(a, a.Nodes, a.Edges);
        }

        /// <summary>
        /// Sets label flags for each partition's nodes unless placement is Horizontal. Single-node
        /// partitions use the leaf, centering and perpendicular tests. Larger ones use the convex
        /// hull of their node centers: hull nodes are centered only if they are connectors, and
        /// inner nodes are centered at the node with perpendicular orientation.
        /// </summary>
        private void PlaceNodeLabel(ComponentGraph a, IMapper<Node, LabelData> b)
        {
            foreach(var partitionNode in a.GetReducedNodes())
            {
                HashSet<Node> connectorNodes = new HashSet<Node>(a.GetConnectorNodes(partitionNode));
                if(this.NodeLabelPlacement != RadialNodeLabelPlacement.Horizontal)
                {
                    YList<Node> nodes = a.GetComponentNodes(partitionNode);
                    HashSet<PointD> hull = nodes.Count != 0 ? ConfigureConvexHull(nodes) : new HashSet<PointD>();
                    foreach(var node in nodes)
                    {
                        LabelData data = b[node];
                        if(data != null)
                        {
                            bool centered;
                            bool atNode;
                            bool perpendicular;
                            if(nodes.Count == 1)
                            {
                                bool leaf = EdgesOfNodeOnCircle(node, a);
                                centered = IsLabelCentered(node, a);
                                atNode = !centered && !leaf && ConsiderLeafConnectionPerpendicular(node, a);
                                perpendicular = leaf || atNode;
                            }
                            else
                            {
                                // Hull membership compares exact PointD centers taken from the
                                // same node layouts.
                                bool onHull = hull.Contains(node.Layout.Center);
                                centered = !onHull || connectorNodes.Contains(node);
                                atNode = !onHull;
                                perpendicular = !onHull;
                            }
                            data.Centered = centered;
                            data.AtNode = atNode;
                            data.Perpendicular = perpendicular;
                        }
                    }
                }
            }
        }

        private bool IsCompactDiskStyle()
        {
            return PartitionDescriptor.Style == PartitionStyle.CompactDisk;
        }

        /// <summary>
        /// Set of convex hull vertices of the node centers; membership tells whether a node lies on
        /// the outer boundary.
        /// </summary>
        private static HashSet<PointD> ConfigureConvexHull(YList<Node> nodes)
        {
            return new HashSet<PointD>(GeometryUtilities.GetConvexHull(nodes.Select(node => node.Layout.Center).ToList()));
        }

        /// <summary>
        /// Grows a partition's reduced node about its center, and never shrinks it, so that it
        /// covers its nodes' farthest corners. It also makes room for radial labels, curved
        /// in-circle edges and the exterior bundle's diameter.
        /// </summary>
        private void ResizePartitionNode(Node partitionNode, ComponentGraph pGraphSupport,
            IMapper<Node, ExteriorEdgeBundle> descriptions, IMapper<Node, LabelData> node2UserData)
        {
            PointD center = partitionNode.Layout.Center;
            double radius = 0;
            ExteriorEdgeBundle description;
            double requiredSize;
            double height;
            foreach(var node in pGraphSupport.GetComponentNodes(partitionNode))
            {
                // radius becomes the distance from the reduced node's center to the farthest
                // corner of any member node.
                radius = Math.Max(radius, MaximumCornerDistance(node.Layout.Bounds, center));
            }
            if(IsRadialNodeLabelPlacement() && !IsCompactDiskStyle())
            {
                double outerLabelWidth = 0;
                double innerLabelWidth = 0;
                foreach(var node in pGraphSupport.GetComponentNodes(partitionNode))
                {
                    LabelData data = node2UserData[node];
                    if(data != null)
                    {
                        if(data.Centered || data.AtNode)
                        {
                            innerLabelWidth = Math.Max(data.Width, innerLabelWidth);
                        }
                        else
                        {
                            outerLabelWidth = Math.Max(data.Width, outerLabelWidth);
                        }
                    }
                }
                // Adds half the widest inner label or the whole widest outer label, whichever is
                // larger; inner 40 and outer 30 add 30.
                radius += Math.Max(innerLabelWidth * 0.5, outerLabelWidth);
            }
            description = descriptions == null ? null : descriptions[partitionNode];
            requiredSize = description == null ? 0 : description.GetDiameter();
            if(EdgeDescriptor.InCircleRoutingStyle == RoutingStyle.Curved)
            {
                int edgeCount = 0;
                double maxNodeSize = GetMaximumNodeSize(partitionNode, pGraphSupport);
                foreach(var edge in partitionNode.Edges)
                {
                    edgeCount += pGraphSupport.GetComponentEdges(edge).Count;
                }
                // Curved in-circle edges add half the largest node size plus 10 per original edge;
                // a largest node of 20 with 4 edges adds 50.
                radius += maxNodeSize / 2 + 10 * edgeCount;
            }
            // Each axis takes the largest of the bundle diameter, the current size and twice the
            // radius.
            height = Math.Max(requiredSize, Math.Max(partitionNode.Layout.Height, 2 * radius));
            partitionNode.Layout.SetSize(Math.Max(requiredSize, Math.Max(partitionNode.Layout.Width, 2 * radius)), height);
            partitionNode.Layout.SetCenter(center.X, center.Y);
        }

        /// <summary>
        /// Largest distance from the point to any corner of the rectangle; a 6x8 rectangle at the
        /// origin, seen from (0,0), gives 10.
        /// </summary>
        private static double MaximumCornerDistance(RectD rect, PointD point)
        {
            PointD topLeft = rect.GetTopLeft();
            PointD bottomRight = new PointD(rect.X + rect.Width, rect.Y + rect.Height);
            PointD bottomLeft = new PointD(rect.X, rect.Y + rect.Height);
            PointD topRight = new PointD(rect.X + rect.Width, rect.Y);
            return Math.Max(Math.Max(Math.Max(PointD.Distance(point, topLeft), PointD.Distance(point, bottomRight)),
                PointD.Distance(point, bottomLeft)), PointD.Distance(point, topRight));
        }

        /// <summary>
        /// For each node of currentGraph, records its size in nodeSizeMap and enlarges it so that
        /// margins and labels fit. With Consider, the recorded label boxes are united with the
        /// node. With radial placement, a LabelData is built and a box for the stacked labels is
        /// added in the centered, at-node or on-circle cases. setSelfSize selects the square growth
        /// in the resize.
        /// </summary>
        private void ConfigureNode2LabelListMapWithMarginInformation(
            IMapper<Node, YList<LabelInfo>> node2LabelList, bool setSelfSize, IMapper<Node, LabelData> node2UserDataHolder,
            ComponentGraph pGraphSupport)
        {
            foreach(var node in this.currentGraph.Nodes)
            {
                RectD nodeBounds = LayoutUtils.GetNodeBounds(currentGraph, node);
                if(node2LabelList != null && node2LabelList[node] != null)
                {
                    YList<LabelInfo> collectedLabelInfosList = node2LabelList[node];

                    // Consider mode: the bounds become the union with every recorded label box.
                    if(!IsRadialNodeLabelPlacement() && IsConsiderNodeLabels())
                    {
                        foreach(LabelInfo labelInfo in collectedLabelInfosList)
                        {
                            nodeBounds = Union(nodeBounds, labelInfo.Bounds).Value;
                        }
                    }
                    else if(IsRadialNodeLabelPlacement())
                    {
                        bool centered = IsLabelCentered(node, pGraphSupport);
                        double maxHeight = 0;
                        double maxWidth = 0;
                        int degreeCount = 0;
                        // Stacked height is the sum of the label heights plus nodeLabelSpacing
                        // between neighbours; heights 10 and 12 with spacing 2 give 24. Width is
                        // that of the widest label.
                        W3.IForwardIterator<LabelInfo> ownerIterator = collectedLabelInfosList.hRY();
                        while(ownerIterator.HasNext)
                        {
                            LabelInfo surrogate = ownerIterator.Next();
                            maxHeight = maxHeight + surrogate.Bounds.Height;
                            if(degreeCount > 0)
                            {
                                maxHeight = maxHeight + nodeLabelSpacing;
                            }

                            maxWidth = Math.Max(maxWidth, surrogate.Bounds.Width);
                            ++degreeCount;
                        }
                        PointD parentCenter = new PointD();
                        bool atNode = false;
                        bool perpendicular = false;

                        bool nodeIsLeaf = EdgesOfNodeOnCircle(node, pGraphSupport);

                        // Only non-centered labels in a partitioned graph get a parent direction
                        // and the perpendicular flags. Otherwise both flags stay false and
                        // ParentCenter keeps its default value.
                        if(pGraphSupport != null && !centered)
                        {
                            parentCenter = pGraphSupport.GetRepresentative(node).Layout.Center;

                            atNode = !nodeIsLeaf &&
                                     ConsiderLeafConnectionPerpendicular(node, pGraphSupport);
                            perpendicular = nodeIsLeaf || atNode;
                        }

                        LabelData userData = new LabelData();
                        userData.Centered = centered;
                        userData.Height = maxHeight;
                        userData.Width = maxWidth;
                        userData.Perpendicular = perpendicular;
                        userData.AtNode = atNode;
                        userData.ParentCenter = parentCenter;

                        node2UserDataHolder[node] = userData;

                        RectD? bounds = null;
                        // Centered and at-node labels add a box of the stacked size centered on
                        // the node.
                        if(centered || atNode)
                        {
                            bounds = new RectD(nodeBounds.X + nodeBounds.Width / 2 - maxWidth / 2,
                                nodeBounds.Y + nodeBounds.Height / 2 - maxHeight / 2, maxWidth, maxHeight);
                        }
                        else if(EdgesOfNodeOnCircle(node, pGraphSupport))
                        {
                            // For an on-circle node, the stacked height is only added if it
                            // exceeds twice the node height or there are several circles. The box
                            // keeps the node's width.
                            if(maxHeight > 2 * nodeBounds.Height || !IsSingleCycle())
                            {
                                bounds = new RectD(nodeBounds.X + nodeBounds.Width / 2 - maxWidth / 2,
                                    nodeBounds.Y + nodeBounds.Height / 2 - maxHeight / 2, nodeBounds.Width, maxHeight);
                            }
                        }

                        if(bounds.HasValue)
                        {
                            nodeBounds = Union(nodeBounds, bounds.Value).Value;
                        }
                    }
                }
                // The size is recorded even when it is unchanged, so RevertNodeSizes finds an
                // entry for every node.
                SizeD size = new SizeD(node.Layout.Width, node.Layout.Height);

                nodeSizeMap[node] = size;

                // Only nodes whose bounds differ from their size are resized.
                if(nodeBounds.Width != size.Width || nodeBounds.Height != size.Height)
                {
                    SetNodeLayoutAreaAndProtectLabelFromIntersection(node, nodeBounds, setSelfSize);
                }
            }
        }

        /// <summary>
        /// Resizes the node symmetrically about its current center so that nodeBounds fits. The
        /// half-extents are rounded to thousandths and then up to whole units.
        /// </summary>
        private static void SetNodeLayoutAreaAndProtectLabelFromIntersection(Node node, RectD nodeBounds, bool protectLabels)
        {
            PointD center = node.Layout.Center;

            double cx = center.X;
            double cy = center.Y;
            double bx = nodeBounds.X;
            double by = nodeBounds.Y;
            // Half-extents reach to the farther side; center 0 with bounds from -10.2 to 6 gives
            // 10.2, which rounds up to dx = 11.
            double dx = Math.Ceiling(RoundToThousandths(Math.Max(cx - bx, bx + nodeBounds.Width - cx)));
            double dy = Math.Ceiling(RoundToThousandths(Math.Max(cy - by, by + nodeBounds.Height - cy)));

            // A square of side 2*max(dx, dy) is scaled by √2 on both axes, which covers that
            // square in any rotation; dx 11 and dy 5 give about 31.1 per side.
            if(protectLabels)
            {
                double tmpWidth2 = Math.Max(dx, dy) * 2;
                double tmpHeight2 = Sqrt2 * tmpWidth2;
                node.Layout.SetSize(Sqrt2 * tmpWidth2, tmpHeight2);
            }
            else
            {
                // Otherwise the node becomes 2dx by 2dy.
                double tmpHeight2 = dy * 2;
                node.Layout.SetSize(dx * 2, tmpHeight2);
            }
            node.Layout.SetCenter(center.X, center.Y);
        }

        /// <summary>
        /// Rounds to three decimals, so tiny float noise such as 10.0000001 becomes 10 and
        /// Math.Ceiling does not add a whole unit.
        /// </summary>
        private static double RoundToThousandths(double a)
        {
            return Math.Round(a * 1000) / 1000;
        }

        /// <summary>
        /// Restores each node's recorded size about its current center, so nodes moved since the
        /// enlargement keep their new position.
        /// </summary>
        private void RevertNodeSizes()
        {
            foreach(var node in this.currentGraph.Nodes)
            {
                PointD origin = node.Layout.Center;
                SizeD originSize = nodeSizeMap[node];
                node.Layout.SetSize(originSize.Width, originSize.Height);
                node.Layout.SetCenter(origin.X, origin.Y);
            }
        }

        /// <summary>
        /// Recenters each partition's reduced node on the bounds of its members and widens it to
        /// the exterior bundle's diameter. Member positions are then expressed relative to the new
        /// center: with a reduced node at (100,0), a member at relative (10,0) and a new center at
        /// (105,0), the member ends up at (5,0).
        /// </summary>
        private void FixLabelArea(ComponentGraph a,
            IMapper<Node, ExteriorEdgeBundle> b)
        {
            foreach(var aNode in a.GetReducedNodes())
            {
                PointD treeRootCenter = aNode.Layout.Center;

                var nodeSetAtRoot = a.GetComponentNodes(aNode);
                // Empty partitions are skipped, so bounds always has a value below.
                if(nodeSetAtRoot.Count != 0)
                {
                    ExteriorEdgeBundle description = b == null ? null : b[aNode];
                    RectD? bounds = null;

                    foreach(var node in nodeSetAtRoot)
                    {
                        RectD nodeBounds = RelativeBoundsOfNodeInTreeRootContext(node, treeRootCenter);

                        bounds = Union(bounds, nodeBounds);
                    }

                    double centerX = bounds.Value.X + bounds.Value.Width * 0.5;
                    double centerY = bounds.Value.Y + bounds.Value.Height * 0.5;

                    double width = description == null ? bounds.Value.Width : Math.Max(bounds.Value.Width, description.GetDiameter());

                    double height = description == null ? bounds.Value.Height : Math.Max(bounds.Value.Height, description.GetDiameter());

                    aNode.Layout.SetSize(width, height);
                    aNode.Layout.SetCenter(centerX, centerY);
                    // move all nodes of this partition relative to the new partition center
                    foreach(var petalNode in nodeSetAtRoot)
                    {
                        PointD loc = petalNode.Layout.Center;
                        double x = treeRootCenter.X + loc.X;
                        double y = treeRootCenter.Y + loc.Y;
                        petalNode.Layout.SetCenter(x - centerX, y - centerY);
                    }
                }
            }
        }

        /// <summary>
        /// Member coordinates are relative to the partition center, so adding that center yields
        /// absolute bounds.
        /// </summary>
        private RectD RelativeBoundsOfNodeInTreeRootContext(Node node, PointD treeRootLocation)
        {
            RectD b = node.Layout.Bounds;

            return new RectD(treeRootLocation.X + b.X, treeRootLocation.Y + b.Y, b.Width, b.Height);
        }

        /// <summary>
        /// Type shared by all nodes in the list, or typeEmptySet if the list is empty, a node has
        /// no type, or the types differ. Types are compared with Equals.
        /// </summary>
        private static object ExtractNodeType(YList<Node> list, IMapper<Node, object> backbone2Type)
        {
            if(list.Count == 0)
            {
                return typeEmptySet;
            }
            object first = GetNodeType(list.First, backbone2Type);
            if(first.Equals(typeEmptySet))
            {
                return typeEmptySet;
            }
            foreach(var herNode in list)
            {
                if(!first.Equals(GetNodeType(herNode, backbone2Type)))
                {
                    return typeEmptySet;
                }
            }
            return first;
        }

        /// <summary>
        /// Maps a missing type to typeEmptySet, so comparisons never see null.
        /// </summary>
        private static object GetNodeType(Node herNode, IMapper<Node, object> nodeTypeMap)
        {
            object type = nodeTypeMap[herNode];
            if(type == null)
            {
                return typeEmptySet;
            }
            return type;
        }

        /// <summary>
        /// Runs SubtreeCompactor twice on the reduced graph with the backbone's minimum edge length
        /// and minimum node distance. The data it reads is registered on that graph by
        /// GraphCircularly beforehand.
        /// </summary>
        private void ConfigureColumnarRouter(LayoutGraph graph, TargetAngleRadialTreeLayout backbone)
        {
            SubtreeCompactor rz = new SubtreeCompactor();

            rz.pXSf(backbone.MinimumEdgeLength);
            rz.OXSZ(backbone.MinimumNodeDistance);

            rz.ApplyLayout(graph);
            rz.ApplyLayout(graph);
        }

        /// <summary>
        /// Derives the angles of the partition tree edges from the sketch.
        /// </summary>
        private void CalculateSketchAngles(ComponentGraph pGraphSupport, IMapper<Edge, double> incomingEdge2Angles)
        {
            // Indexed by reduced node index; a partition's center is the average position of its
            // nodes.
            PointD?[] partitionCenters = new PointD?[pGraphSupport.GetReducedNodes().Count];
            foreach(var node in pGraphSupport.GetReducedNodes())
            {
                YList<Node> nodes = pGraphSupport.GetComponentNodes(node);
                if(!partitionCenters[node.Index].HasValue)
                {
                    if(nodes.Count > 0)
                    {
                        partitionCenters[node.Index] = CalculateAveragePosition(nodes);
                    }
                    else
                    {
                        // An empty partition takes the average center of its neighbouring
                        // partitions, computing theirs on demand.
                        int count = 0;
                        double x = 0;
                        double y = 0;
                        foreach(var edge in node.Edges)
                        {
                            Node neighbor = edge.Opposite(node);
                            if(!partitionCenters[neighbor.Index].HasValue)
                            {
                                partitionCenters[neighbor.Index] = CalculateAveragePosition(pGraphSupport.GetComponentNodes(neighbor));
                            }
                            x += partitionCenters[neighbor.Index].Value.X;
                            y += partitionCenters[neighbor.Index].Value.Y;
                            count++;
                        }
                        x /= count;
                        y /= count;
                        partitionCenters[node.Index] = new PointD(x, y);
                    }
                }
            }

            // For each tree edge out of a partition, stores the angle from the partition center to
            // the child center. It is raised by 2π when below the direction back to the parent, so
            // that children sort starting there; with parentAngle π/2, a child at 0 gets 2π. The
            // root uses π as the reference.
            foreach(var node in pGraphSupport.GetReducedNodes())
            {
                double centerX = partitionCenters[node.Index].Value.X;
                double centerY = partitionCenters[node.Index].Value.Y;
                foreach(Edge edge in node.OutEdges)
                {
                    PointD? parentCenter;
                    if(node.InDegree <= 0)
                    {
                        parentCenter = null;
                    }
                    else
                    {
                        parentCenter = partitionCenters[node.InEdges.First.Source.Index];
                    }

                    double parentAngle = !parentCenter.HasValue
                        ? Math.PI
                        : Math.Atan2(parentCenter.Value.Y - centerY, parentCenter.Value.X - centerX);
                    double childX = partitionCenters[edge.Target.Index].Value.X;
                    double angle = Math.Atan2(partitionCenters[edge.Target.Index].Value.Y - centerY, childX - centerX);
                    if(angle < parentAngle)
                    {
                        angle += 2 * Math.PI;
                    }
                    incomingEdge2Angles[edge] = angle;
                }
            }
        }

        /// <summary>
        /// Sorts every node's out-edges with OutEdgeComparer: by target angle first, then by sketch
        /// angle in from-sketch mode.
        /// </summary>
        internal void SortOuterOnCircleNodes(LayoutGraph graph, IMapper<Edge, double?> outAngles,
            IMapper<Edge, double> inAngles, Node root)
        {
            Comparison<Edge> comparison = new OutEdgeComparer(this, outAngles, inAngles, root).Compare;
            foreach(var node in graph.Nodes)
            {
                node.SortOutEdges(comparison);
            }
        }

        /// <summary>
        /// Rotates the root partition so that the largest angular gap between its children is centered.
        /// </summary>
        /// <returns>The applied rotation in degrees.</returns>
        private double RotateRootPartition(ComponentGraph pGraphSupport, Node root, IMapper<Edge, double?> outAngles,
            IMapper<Edge, double> inAngles)
        {
            // Only roots with more than one node are rotated; other roots return 0.
            if(pGraphSupport.GetComponentNodes(root).Count > 1)
            {
                double previousAngle = 0;
                double largestGap = 0;
                double gapCenter = 0;
                // Finds the largest gap between consecutive sorted out-edge angles, starting from
                // 0 and including the wrap to 360. Angles 30, 90 and 120 give gaps of 30, 60 and
                // 30 and a wrap gap of 240, so gapCenter is 240.
                foreach(var edge in root.OutEdges)
                {
                    double angle = outAngles[edge].GetValueOrDefault();
                    if(angle - previousAngle > largestGap)
                    {
                        largestGap = angle - previousAngle;
                        gapCenter = (previousAngle + angle) / 2;
                    }
                    previousAngle = angle;
                }
                if(360 - previousAngle > largestGap)
                {
                    gapCenter = (360 + previousAngle) / 2;
                }
                // Turns the root's nodes by gapCenter degrees, then subtracts it from each out
                // angle and wraps the result into [0, 360).
                RotatePartition(pGraphSupport, root, gapCenter);
                foreach(var edge in root.OutEdges)
                {
                    double angle = outAngles[edge].GetValueOrDefault();
                    angle -= gapCenter;
                    while(angle < 0)
                    {
                        angle += 360;
                    }
                    outAngles[edge] = angle;
                    if(FromSketchMode)
                    {
                        // The sketch angles are in radians, but gapCenter is in degrees, so it is
                        // converted first.
                        inAngles[edge] = inAngles[edge] - GeometryUtilities.ToRadians(gapCenter);
                    }
                }
                // Sorted again, since the wrapping can change the order.
                root.SortOutEdges(new OutEdgeComparer(this, outAngles, inAngles, root).Compare);
                return gapCenter;
            }
            return 0;
        }

        private void RotatePartitions(ComponentGraph pGraphSupport, Node root, IMapper<Node, double?> partitionAngles)
        {
            PartitionRotator rotator = new PartitionRotator(this, pGraphSupport, partitionAngles);
            rotator.SetDirected(true);
            rotator.Start(pGraphSupport.GetReducedGraph(), root);
        }

        /// <summary>
        /// Rotates the nodes about the origin, which is their partition center while coordinates
        /// are relative; 90 degrees turns (10, 0) into (0, 10). Partitions with one node or none
        /// stay unchanged.
        /// </summary>
        private void RotatePartition(ComponentGraph pGraphSupport, Node partitionNode, double angle)
        {
            angle = GeometryUtilities.ToRadians(angle);
            YList<Node> nodes = pGraphSupport.GetComponentNodes(partitionNode);
            if(nodes.Count <= 1)
            {
                return;
            }
            foreach(var node in nodes)
            {
                double x = node.Layout.CenterX;
                double y = node.Layout.CenterY;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                double rotatedX = x * cos - sin * y;
                double rotatedY = x * sin + cos * y;
                node.Layout.SetCenter(rotatedX, rotatedY);
            }
        }

        /// <summary>
        /// Builds a lookup from each original node index to its partition's reduced index, then
        /// lets AngleCalculator walk the tree from the root to fill the partition and edge angles.
        /// </summary>
        private void CalculateChildParentPartitionNodeIncludingAngle(ComponentGraph pGraphSupport,
            IMapper<Edge, double?> outAngle,
            IMapper<Node, double?> partitionAngles)
        {
            int[] areaHolder = new int[currentGraph.Nodes.Count];
            Node top;
            foreach(var node in pGraphSupport.GetReducedNodes())
            {
                foreach(var partitionNode in pGraphSupport.GetComponentNodes(node))
                {
                    areaHolder[partitionNode.Index] = node.Index;
                }
            }

            top = pGraphSupport.GetRoot();
            StartAngleCalculation(pGraphSupport, top, areaHolder, outAngle, partitionAngles);
        }

        /// <summary>
        /// AngleCalculator visits the tree edges reached from root and writes into the given maps.
        /// </summary>
        internal void StartAngleCalculation(ComponentGraph pGraphSupport, Node root, int[] areaHolder,
            IMapper<Edge, double?> outAngle, IMapper<Node, double?> partitionAngles)
        {
            AngleCalculator calculator = new AngleCalculator(partitionAngles, pGraphSupport, areaHolder, outAngle);
            calculator.SetDirected(true);
            calculator.Start(pGraphSupport.GetReducedGraph(), root);
        }

        /// <summary>
        /// Curved routing only applies to the Cycle style, and only when some edge class asks for
        /// curves or on-circle routing is not straight.
        /// </summary>
        private bool IsCurvedRoutingRequested()
        {
            return PartitionDescriptor.Style == PartitionStyle.Cycle &&
                   (EdgeDescriptor.InCircleRoutingStyle == RoutingStyle.Curved ||
                    EdgeDescriptor.BetweenCirclesRoutingStyle == RoutingStyle.Curved ||
                    EdgeDescriptor.OnCircleRoutingStyle != OnCircleRoutingStyle.StraightLine);
        }

        /// <summary>
        /// Routes each partition's internal edges around its center. Every other edge is collected
        /// as a between-circle edge, and those are routed only when the between-circles style is
        /// Curved.
        /// </summary>
        private void RouteCurvedEdges(LayoutGraph graph, ComponentGraph pGraphSupport, HashSet<Edge> ignoreEdges)
        {
            HashSet<Edge> inCircleEdges = new HashSet<Edge>();
            YList<Edge> betweenCircleEdges;
            foreach(var partitionNode in pGraphSupport.GetReducedNodes())
            {
                PointD center = partitionNode.Layout.Center;
                YList<Edge> edges = pGraphSupport.GetInternalEdges(partitionNode);
                RouteEdgesInCircle(edges, center, ignoreEdges);
                W3.CollectionUtil.AddAll<Edge>(inCircleEdges, edges);
            }
            betweenCircleEdges = new YList<Edge>();
            foreach(var edge in graph.Edges)
            {
                if(!inCircleEdges.Contains(edge))
                {
                    betweenCircleEdges.Add(edge);
                }
            }
            if(EdgeDescriptor.BetweenCirclesRoutingStyle == RoutingStyle.Curved)
            {
                RouteBetweenCircleEdges(betweenCircleEdges, pGraphSupport);
            }
        }

        private void RouteEdgesInCircle(YList<Edge> edges, PointD center, HashSet<Edge> ignoreEdges)
        {
            // The nodes touched by the edges are ranked by their angle around center, from largest
            // to smallest. Adjacent ranks are neighbours, and so are the first and last rank
            // across the wrap.
            LookupMap<Node, int> node2Position = new LookupMap<Node, int>();
            int position = 0;
            HashSet<Node> nodeSet = new HashSet<Node>();
            YList<Node> sortedNodes;
            foreach(var edge in edges)
            {
                nodeSet.Add(edge.Source);
                nodeSet.Add(edge.Target);
            }
            sortedNodes = new YList<Node>(nodeSet);
            sortedNodes.Sort((node1, node2) =>
            {
                double angle1 = Math.Atan2(node1.Layout.CenterY - center.Y, node1.Layout.CenterX - center.X);
                double angle2 = Math.Atan2(node2.Layout.CenterY - center.Y, node2.Layout.CenterX - center.X);
                if(angle1 == angle2)
                {
                    return 0;
                }
                return angle1 > angle2 ? -1 : 1;
            });
            foreach(var node in sortedNodes)
            {
                node2Position[node] = position++;
            }
            foreach(var edge in edges)
            {
                if(ignoreEdges == null || !ignoreEdges.Contains(edge))
                {
                    int sourcePosition = node2Position[edge.Source];
                    int targetPosition = node2Position[edge.Target];
                    bool neighbors = Math.Abs(sourcePosition - targetPosition) == 1 ||
                                     Math.Abs(sourcePosition - targetPosition) == sortedNodes.Count - 1;
                    // Neighbours in OnCircle style get a doubled bend on the circle at the mean of
                    // their port angles. The wrap pair is flipped by π: 170 and -170 degrees
                    // average to 0, which becomes 180.
                    if(neighbors && EdgeDescriptor.OnCircleRoutingStyle == OnCircleRoutingStyle.OnCircle)
                    {
                        PointD sourcePort = edge.SourcePortLocation;
                        PointD targetPort = edge.TargetPortLocation;
                        double radius = sourcePort.DistanceTo(center);
                        double sourceAngle = Math.Atan2(sourcePort.Y - center.Y, sourcePort.X - center.X);
                        double middleAngle = (Math.Atan2(targetPort.Y - center.Y, targetPort.X - center.X) + sourceAngle) * 0.5;
                        if(Math.Abs(sourcePosition - targetPosition) == sortedNodes.Count - 1)
                        {
                            middleAngle += Math.PI;
                        }
                        PointD bend = new PointD(Math.Cos(middleAngle) * radius + center.X, Math.Sin(middleAngle) * radius + center.Y);
                        edge.ClearBends();
                        edge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
                        edge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
                    }
                    else if(neighbors && EdgeDescriptor.OnCircleRoutingStyle == OnCircleRoutingStyle.Curved ||
                            !neighbors && EdgeDescriptor.InCircleRoutingStyle == RoutingStyle.Curved)
                    {
                        // Otherwise both bends are pulled from the ports toward the center by a
                        // factor that grows with the angle between them, from 0.1 for equal angles
                        // up to 1.0 for opposite ones; 90 degrees gives 0.55.
                        PointD sourcePort = edge.SourcePortLocation;
                        PointD targetPort = edge.TargetPortLocation;
                        double angleDelta = Math.Atan2(targetPort.Y - center.Y, targetPort.X - center.X) -
                                            Math.Atan2(sourcePort.Y - center.Y, sourcePort.X - center.X);
                        // Wraps the difference into [-π, π], so the shorter way round is measured.
                        if(angleDelta > Math.PI)
                        {
                            angleDelta -= 2 * Math.PI;
                        }
                        else if(angleDelta < -Math.PI)
                        {
                            angleDelta += 2 * Math.PI;
                        }
                        double colinearity = 0.1 + 0.9 * Math.Abs(angleDelta) / Math.PI;
                        double p2x = sourcePort.X + (center.X - sourcePort.X) * colinearity;
                        double p2y = sourcePort.Y + (center.Y - sourcePort.Y) * colinearity;
                        double c2x = targetPort.X + (center.X - targetPort.X) * colinearity;
                        double c2y = targetPort.Y + (center.Y - targetPort.Y) * colinearity;
                        edge.ClearBends();
                        edge.AddBend(p2x, p2y, null, RelativePosition.After);
                        edge.AddBend(c2x, c2y, null, RelativePosition.After);
                    }
                    // Without control points, ApproximateCurve rewrites the edge path.
                    if(!EdgeDescriptor.CreateControlPoints)
                    {
                        ApproximateCurve(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Paths with only their two end points stay unchanged; longer paths are replaced by the
        /// list EK6 returns for them.
        /// </summary>
        private void ApproximateCurve(Edge edge)
        {
            YList<PointD> points = LayoutGraphHelper.GetPath(edge);
            if(points.Count > 2)
            {
                YList<PointD> approximation = W3.iHw.EK6(points);
                LayoutGraphHelper.SetPath(edge, approximation);
            }
        }

        private void RouteBetweenCircleEdges(YList<Edge> edges, ComponentGraph pGraphSupport)
        {
            // Groups edges by partition pair, skipping edges whose two partitions are both single
            // nodes. A pair is looked up in both orders and stored in the reversed order when it
            // is new.
            List<Pair> pairs = new List<Pair>();
            LookupMap<Pair, YList<Edge>> pair2Edges = new LookupMap<Pair, YList<Edge>>();
            LookupMap<Node, double> maxNodeSizeCache;
            foreach(var edge in edges)
            {
                Node sourcePartition = pGraphSupport.GetRepresentative(edge.Source);
                Node targetPartition = pGraphSupport.GetRepresentative(edge.Target);
                if(pGraphSupport.GetComponentNodes(sourcePartition).Count != 1 || pGraphSupport.GetComponentNodes(targetPartition).Count != 1)
                {
                    Pair pair = new Pair(sourcePartition, targetPartition);
                    YList<Edge> pairEdges = pair2Edges[pair];
                    if(pairEdges == null)
                    {
                        pair = new Pair(targetPartition, sourcePartition);
                        pairEdges = pair2Edges[pair];
                        if(pairEdges == null)
                        {
                            pairEdges = new YList<Edge>();
                            pair2Edges[pair] = pairEdges;
                            pairs.Add(pair);
                        }
                    }
                    pairEdges.Add(edge);
                }
            }
            maxNodeSizeCache = new LookupMap<Node, double>();
            foreach(var pair in pairs)
            {
                YList<Edge> pairEdges = pair2Edges[pair];
                Node fromPartition = null;
                Node toPartition = null;
                Node firstSource = null;
                Node firstTarget = null;
                // A single-node side becomes the from side, decided again for each edge. When both
                // sides have several nodes, the first edge is remembered. A later edge with the
                // same source but another target makes the source side the from side. A later edge
                // with another source, whose target is not that source, makes the first target's
                // side the from side. Undecided pairs fall back to pair order.
                foreach(var edge in pairEdges)
                {
                    Node source = edge.Source;
                    Node target = edge.Target;
                    if(firstSource == null && firstTarget == null)
                    {
                        Node sourcePartition = pGraphSupport.GetRepresentative(source);
                        Node targetPartition = pGraphSupport.GetRepresentative(target);
                        int sourceCount = pGraphSupport.GetComponentNodes(sourcePartition).Count;
                        int targetCount = pGraphSupport.GetComponentNodes(targetPartition).Count;
                        if(sourceCount > 1 && targetCount > 1)
                        {
                            firstSource = source;
                            firstTarget = target;
                        }
                        else if(sourceCount == 1)
                        {
                            fromPartition = sourcePartition;
                            toPartition = targetPartition;
                        }
                        else
                        {
                            fromPartition = targetPartition;
                            toPartition = sourcePartition;
                        }
                    }
                    else if(firstSource == source)
                    {
                        if(firstTarget != target)
                        {
                            fromPartition = pGraphSupport.GetRepresentative(firstSource);
                            toPartition = pGraphSupport.GetRepresentative(firstTarget);
                        }
                    }
                    else if(firstSource != target)
                    {
                        fromPartition = pGraphSupport.GetRepresentative(firstTarget);
                        toPartition = pGraphSupport.GetRepresentative(firstSource);
                    }
                }
                if(fromPartition == null && toPartition == null)
                {
                    fromPartition = (Node) pair.First;
                    toPartition = (Node) pair.Second;
                }

                PointD fromCenter = fromPartition.Layout.Center;
                PointD toCenter = toPartition.Layout.Center;
                double fromRadius = GetPartitionRadius(fromPartition, pGraphSupport);
                double toRadius = GetPartitionRadius(toPartition, pGraphSupport);
                // Free distance between the two circles, using GetPartitionRadius for both sides.
                double gap = fromCenter.DistanceTo(toCenter) - fromRadius - toRadius;
                double maxNodeSize = GetCachedMaximumNodeSize(toPartition, maxNodeSizeCache, pGraphSupport);
                // direction is the normalized vector built from toCenter and fromCenter, and
                // normal is that vector rotated by -90 degrees.
                Vector2D direction = new Vector2D(toCenter, fromCenter);
                direction.Normalize();
                Vector2D normal = direction.Rotate(-Math.PI * 0.5);
                foreach(var edge in pairEdges)
                {
                    bool reversed = pGraphSupport.GetRepresentative(edge.Source) != fromPartition;
                    PointD fromPort = reversed ? edge.TargetPortLocation : edge.SourcePortLocation;
                    PointD toPort = reversed ? edge.SourcePortLocation : edge.TargetPortLocation;
                    // The target port's angle around toCenter relative to direction, in [-π, π].
                    // straightness is 1 at angle 0 and 0 at ±π; π/2 gives 0.5.
                    double relativeAngle = GetRelativeAngle(toCenter, direction, toPort);
                    double straightness = 1 - Math.Abs(relativeAngle / Math.PI);
                    bool negativeSide = relativeAngle < 0;
                    // Each side's edge count widens the curve's end offset by 10 units per edge on
                    // that side.
                    int firstSideCount = CountEdgesOnSide(pairEdges, toPartition, toCenter, direction, pGraphSupport, true);
                    int secondSideCount = CountEdgesOnSide(pairEdges, toPartition, toCenter, direction, pGraphSupport, false);
                    Vector2D oppositeNormal = new Vector2D(normal);
                    oppositeNormal.Scale(-1);
                    // Ports with a negative relative angle bend along normal, the others along the
                    // opposite normal.
                    CubicBezierCurve curve = negativeSide
                        ? CreateCurve(fromCenter, toCenter, fromRadius, toRadius, gap, direction, normal, secondSideCount, maxNodeSize)
                        : CreateCurve(fromCenter, toCenter, fromRadius, toRadius, gap, direction, oppositeNormal, firstSideCount, maxNodeSize);
                    // exitPoint is derived from fromCenter and direction scaled by fromRadius plus
                    // 30 percent of the gap.
                    PointD exitPoint = fromCenter.CXw3(direction.GetX() * (fromRadius + gap * 0.3), direction.GetY() * (fromRadius + gap * 0.3));
                    PointD curvePoint = curve.GetPoint(straightness);
                    Vector2D outward = new Vector2D(toPort, toCenter);
                    outward.Normalize();
                    // The approach offset is a tenth of the distance between the two ports, along
                    // the vector built from toPort and toCenter.
                    outward.Scale(0.1 * fromPort.DistanceTo(toPort));
                    PointD approachPoint = Vector2D.Translate(toPort, outward);
                    Vector2D approachDirection = new Vector2D(approachPoint, fromPort);
                    approachDirection.Normalize();
                    // Length factor is straightness clamped to [0.3, 0.6], times the distance from
                    // toPort to exitPoint; straightness 0.8 uses 0.6.
                    approachDirection.Scale(Math.Min(0.6, Math.Max(0.3, straightness)) * toPort.DistanceTo(exitPoint));
                    PointD controlPoint = Vector2D.Translate(curve.GetPoint(straightness), approachDirection);
                    // An extra bend is added where the line through GxE(0) along normal meets the
                    // line through the curve point along approachDirection, if such a point
                    // exists.
                    PointD? intersection = GeometryUtil.IntersectLines(curve.GxE(0), normal, curvePoint, approachDirection);
                    PointD[] points = intersection.HasValue
                        ? new[] {exitPoint, intersection.Value, curvePoint, controlPoint, approachPoint}
                        : new[] {exitPoint, curvePoint, controlPoint, approachPoint};
                    edge.ClearBends();
                    IEnumerable<PointD> orderedPoints;
                    // Points run from the from partition to the to partition, and reversed edges
                    // get them backwards so bends still start at the edge's source.
                    if(!reversed)
                    {
                        orderedPoints = points;
                    }
                    else
                    {
                        orderedPoints = Enumerable.Reverse(points);
                    }
                    foreach(var point in orderedPoints)
                    {
                        edge.AddBend(point.X, point.Y, null, RelativePosition.After);
                    }
                    if(!EdgeDescriptor.CreateControlPoints)
                    {
                        ApproximateCurve(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Half the larger extent of the node centers, not of the node bounds; centers spanning 80
        /// in x and 60 in y give 40. An empty partition gives 0.
        /// </summary>
        private double GetPartitionRadius(Node partitionNode, ComponentGraph pGraphSupport)
        {
            YList<Node> nodes = pGraphSupport.GetComponentNodes(partitionNode);
            if(nodes.Count == 0)
            {
                return 0;
            }
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach(var node in nodes)
            {
                PointD center = node.Layout.Center;
                minX = Math.Min(minX, center.X);
                maxX = Math.Max(maxX, center.X);
                minY = Math.Min(minY, center.Y);
                maxY = Math.Max(maxY, center.Y);
            }
            return Math.Max((maxX - minX) * 0.5, (maxY - minY) * 0.5);
        }

        /// <summary>
        /// Caches GetMaximumNodeSize per partition for one RouteBetweenCircleEdges call.
        /// </summary>
        private double GetCachedMaximumNodeSize(Node partitionNode, LookupMap<Node, double> cache, ComponentGraph pGraphSupport)
        {
            if(!cache.ContainsKey(partitionNode))
            {
                double size = GetMaximumNodeSize(partitionNode, pGraphSupport);
                cache[partitionNode] = size;
                return size;
            }
            return cache[partitionNode];
        }

        /// <summary>
        /// Largest width or height among the partition's nodes; 0 for an empty partition.
        /// </summary>
        private double GetMaximumNodeSize(Node partitionNode, ComponentGraph pGraphSupport)
        {
            double maxSize = 0;
            foreach(var node in pGraphSupport.GetComponentNodes(partitionNode))
            {
                NodeLayout layout = node.Layout;
                maxSize = Math.Max(maxSize, Math.Max(layout.Width, layout.Height));
            }
            return maxSize;
        }

        /// <summary>
        /// Counts the edges on each side of direction, using the port that lies on the given
        /// partition. The side is swapped depending on whether the edge ends in that partition or
        /// leaves it.
        /// </summary>
        private int CountEdgesOnSide(YList<Edge> edges, Node partitionNode, PointD center, Vector2D direction,
            ComponentGraph pGraphSupport, bool firstSide)
        {
            int firstSideCount = 0;
            int secondSideCount = 0;
            foreach(var edge in edges)
            {
                if(pGraphSupport.GetRepresentative(edge.Target) != partitionNode)
                {
                    PointD sourcePort = edge.SourcePortLocation;
                    if(GetRelativeAngle(center, direction, sourcePort) < 0)
                    {
                        firstSideCount++;
                    }
                    else
                    {
                        secondSideCount++;
                    }
                }
                else
                {
                    PointD targetPort = edge.TargetPortLocation;
                    if(GetRelativeAngle(center, direction, targetPort) < 0)
                    {
                        secondSideCount++;
                    }
                    else
                    {
                        firstSideCount++;
                    }
                }
            }
            if(!firstSide)
            {
                return secondSideCount;
            }
            return firstSideCount;
        }

        /// <summary>
        /// Angle of the point around center minus the angle of direction, wrapped into [-π, π]; 170
        /// minus -170 degrees is 340, which wraps to -20.
        /// </summary>
        private double GetRelativeAngle(PointD center, Vector2D direction, PointD point)
        {
            double angle = Math.Atan2(point.Y - center.Y, point.X - center.X) - Math.Atan2(direction.GetY(), direction.GetX());
            if(angle < -Math.PI)
            {
                angle += 2 * Math.PI;
            }
            else if(angle > Math.PI)
            {
                angle -= 2 * Math.PI;
            }
            return angle;
        }

        /// <summary>
        /// start and control1 come from fromCenter with direction scaled by fromRadius plus 0.5 and
        /// 0.7 of the gap. end comes from toCenter with normal scaled by toRadius + maxNodeSize +
        /// 10·edgeCount, for example 50 + 20 + 30 = 100 for three edges. control2 comes from end
        /// with direction scaled by -toRadius.
        /// </summary>
        private CubicBezierCurve CreateCurve(PointD fromCenter, PointD toCenter, double fromRadius, double toRadius, double gap,
            Vector2D direction, Vector2D normal, int edgeCount, double maxNodeSize)
        {
            PointD start = fromCenter.CXw3(direction.GetX() * (fromRadius + gap * 0.5), direction.GetY() * (fromRadius + gap * 0.5));
            PointD control1 = fromCenter.CXw3(direction.GetX() * (fromRadius + gap * 0.7), direction.GetY() * (fromRadius + gap * 0.7));
            PointD end = toCenter.CXw3(normal.GetX() * (toRadius + maxNodeSize + 10 * edgeCount), normal.GetY() * (toRadius + maxNodeSize + 10 * edgeCount));
            PointD control2 = end.CXw3(-direction.GetX() * toRadius, -direction.GetY() * toRadius);
            return new CubicBezierCurve(start, control1, control2, end);
        }

        public virtual void ApplyLayout([NotNull] LayoutGraph graph)
        {
            // Decided before the stages run, because ConfigureParallelEdgeRouter and
            // ApplyLayoutCore both read considerBusses.
            considerBusses = IsSingleCycleWithMultiEdges(graph);

            // remember affected edges settings 
            IMapper<Edge, bool> parallelEdgeRouterAffectedEdgesDpBak = null;
            // Keeps the caller's affected-edges map before it is replaced, so it can be restored
            // after the layout.
            if(considerBusses && this.ParallelEdgeRouter.Enabled)
            {
                parallelEdgeRouterAffectedEdgesDpBak =
                    graph.Context.GetItemData<bool>(Router.ParallelEdgeRouter.AffectedEdgesDataKey);

                // do not hide those edges that are bundled anyway
                this.ConfigureParallelEdgeRouter(graph, parallelEdgeRouterAffectedEdgesDpBak);
            }

            // From sketch, components are arranged in rows that keep their positions; the stage
            // keeps these settings after the run.
            if(this.FromSketchMode && this.ComponentLayout.Enabled)
            {
                this.ComponentLayout.Style = ComponentArrangementStyle.Rows;
                this.ComponentLayout.FromSketchMode = true;
            }

            // Read here to decide whether partition ids call for the connector stage;
            // ApplyLayoutCore reads it again.
            this.partitionIds = graph.Context.GetItemData<object>(PartitionDataKey);

            // Collects the undo actions, so the stage swap and the labeling setup are reverted
            // after the layout.
            W3.RestoreTokenCore scope = new W3.RestoreTokenCore();
            // With user partitions, the registered ComponentLayout is replaced at the same
            // position by a PartitionConnectorStage wrapping it, and the partition layout's own
            // component stage is disabled. The actions added here restore all three.
            if(this.ComponentLayout.Enabled && this.partitionIds != null)
            {
                // replace the component layout stage to separate the partitions first
                ComponentLayout registeredComponentLayout = this.ComponentLayout;
                bool partitionComponentLayoutEnabled = PartitionLayout.ComponentLayoutStage.Enabled;
                PartitionConnectorStage groupedStage = new PartitionConnectorStage(registeredComponentLayout);
                groupedStage.SetHidingTemporaryEdges(true);
                int index = LayoutStages.Stack.IndexOf(registeredComponentLayout);
                LayoutStages.Stack.Insert(index, groupedStage);
                LayoutStages.Remove(registeredComponentLayout);
                scope.AddAction(() => LayoutStages.Stack.Insert(index, registeredComponentLayout));
                scope.AddAction(() => LayoutStages.Remove(groupedStage));
                PartitionLayout.ComponentLayoutStage.Enabled = false;
                scope.AddAction(() => PartitionLayout.ComponentLayoutStage.Enabled = partitionComponentLayoutEnabled);
            }

            // The token from ConfigureGenericLabeling is restored together with the other actions.
            scope.AddToken(W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, this.NodeLabelPlacement, this.EdgeLabelPlacement));
            // perform layout
            LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);

            // Reverts the stage swap and the labeling configuration.
            scope.Restore();

            // restore affected edges settings 
            if(considerBusses && this.ParallelEdgeRouter.Enabled)
            {
                // Removes the map registered by ConfigureParallelEdgeRouter and then puts back the
                // saved caller map, if there was one.
                graph.Context.Remove<bool>(Router.ParallelEdgeRouter.AffectedEdgesDataKey);
            }

            if(parallelEdgeRouterAffectedEdgesDpBak != null)
            {
                graph.Context.AddItemData<bool>(Router.ParallelEdgeRouter.AffectedEdgesDataKey,
                    parallelEdgeRouterAffectedEdgesDpBak);
            }
        }

        /// <summary>
        /// Computes the arithmetic average position of all nodes in the specified list.
        /// </summary>
        /// <param name="nodes">The nodes whose average position is computed.</param>
        internal PointD CalculateAveragePosition(YList<Node> nodes)
        {
            // Averages the node centers; (0,0) and (10,4) give (5,2). An empty list yields the
            // origin instead of dividing by zero.
            double meanY = 0;
            double meanX = 0;

            if(nodes.Count > 0)
            {
                foreach(var node in nodes)
                {
                    meanX += node.Layout.CenterX;
                    meanY += node.Layout.CenterY;
                }

                meanX /= nodes.Count;
                meanY /= nodes.Count;
            }

            return new PointD(meanX, meanY);
        }

        /// <summary>
        /// Normalizes the given angle to the range [0, 2π).
        /// </summary>
        internal static double SanitizeAngle(double angle)
        {
            // Adds or subtracts whole turns; -π/2 becomes 3π/2 and 5π becomes π.
            if(angle < 0)
            {
                while(angle < 0)
                {
                    angle += 2 * Math.PI;
                }
            }
            else if(angle >= 2 * Math.PI)
            {
                while(angle >= 2 * Math.PI)
                {
                    angle -= 2 * Math.PI;
                }
            }
            return angle;
        }

        /// <summary>
        /// A missing side returns the other one, and two nulls give null. (0,0,10,10) and
        /// (5,5,10,10) give (0,0,15,15).
        /// </summary>
        private static RectD? Union(RectD? a, RectD? b)
        {
            if(!a.HasValue || !b.HasValue)
            {
                if(!a.HasValue)
                {
                    return b;
                }
                return a;
            }
            RectD first = a.Value;
            RectD second = b.Value;
            double minX = Math.Min(first.X, second.X);
            double maxX = Math.Max(first.X + first.Width, second.X + second.Width);
            double minY = Math.Min(first.Y, second.Y);
            double maxY = Math.Max(first.Y + first.Height, second.Y + second.Height);
            return new RectD(minX, minY, maxX - minX, maxY - minY);
        }

        internal bool IsConsiderNodeLabels()
        {
            return this.NodeLabelPlacement == RadialNodeLabelPlacement.Consider;
        }

        /// <summary>
        /// Horizontal counts as radial here, so it also takes the LabelData path, where
        /// IsLabelCentered makes its labels centered.
        /// </summary>
        internal bool IsRadialNodeLabelPlacement()
        {
            RadialNodeLabelPlacement placement = this.NodeLabelPlacement;

            return placement == RadialNodeLabelPlacement.RayLike || placement == RadialNodeLabelPlacement.RayLikeLeaves || placement == RadialNodeLabelPlacement.Horizontal;
        }

        /// <summary>
        /// User partition ids always override the SingleCycle policy.
        /// </summary>
        internal bool IsSingleCycle()
        {
            return PartitioningPolicy == PartitioningPolicy.SingleCycle && this.partitionIds == null;
        }

        internal bool IsBccIsolated()
        {
            return PartitioningPolicy == PartitioningPolicy.BccIsolated && this.partitionIds == null;
        }

        /// <summary>
        /// Key for the output of this layout, indicating to which circle a node belongs.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<int?> CircleIdResultDataKey = W3.LayoutDataKeys.CircularCircleIdResultDataKey;

        /// <summary>
        /// Input key that assigns partition ids to the nodes.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<object> PartitionDataKey = W3.LayoutDataKeys.CircularPartitionDataKey;

        /// <summary>
        /// Input key that marks the edges that are routed as exterior edges.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<bool> ExteriorEdgesDataKey = W3.LayoutDataKeys.CircularExteriorEdgesDataKey;

        /// <summary>
        /// The same key object as PartitionEdgeBundler.AffectedEdgesDataKey, under which
        /// GraphCircularly registers bundledEdges.
        /// </summary>
        [NotNull]
        private static readonly EdgeDataKey<bool> BundledEdgesDataKey = PartitionEdgeBundler.AffectedEdgesDataKey;

        internal static readonly ValueDataKey<Comparison<Node>> NodeComparisonDataKey = W3.LayoutDataKeys.CircularNodeComparisonDataKey;

        /// <summary>
        /// Scale factor used for the square growth in
        /// SetNodeLayoutAreaAndProtectLabelFromIntersection.
        /// </summary>
        private static readonly double Sqrt2 = Math.Sqrt(2);

        /// <summary>
        /// Marker for "no common type". As a plain object it equals only itself, so it never
        /// matches a user type.
        /// </summary>
        private static readonly object typeEmptySet = new object();

        /// <summary>
        /// Sweep-line handler that sets Overlaps once a pair of boxes from different nodes, with at
        /// least one node on the circle, either intersects or comes closer than the clearance. Two
        /// node boxes use the node clearance, and any pair involving a label box uses the label
        /// clearance.
        /// </summary>
        internal sealed class OverlapDetector : SweepLine.IIntersectionHandler
        {
            private readonly double nodeDistanceThreshold;
            private readonly double labelDistanceThreshold;
            private readonly IMapper<Node, bool> nodeInCircle;

            internal OverlapDetector(double circularDistanceThreshold, double labelDistanceThreshold, IMapper<Node, bool> nodeInCircle)
            {
                this.nodeDistanceThreshold = circularDistanceThreshold;
                this.labelDistanceThreshold = labelDistanceThreshold;
                this.nodeInCircle = nodeInCircle;
            }

            public bool Overlaps { get; private set; }

            public void HandleIntersection(object arg1, object arg2)
            {
                BoundsObject surrogateA = (BoundsObject)arg1;
                BoundsObject surrogateB = (BoundsObject)arg2;
                // Boxes of the same node, such as a node and its own label, never count.
                if(surrogateA.Node != surrogateB.Node)
                {
                    // Pairs in which neither node is on the circle are ignored, since those nodes
                    // were not moved.
                    if(this.nodeInCircle[surrogateA.Node] || this.nodeInCircle[surrogateB.Node])
                    {
                        if(surrogateA.Rect.Intersects(surrogateB.Rect))
                        {
                            this.Overlaps = true;
                        }
                        else
                        {
                            double distance = surrogateA.Rect.DistanceTo(surrogateB.Rect);
                            if(surrogateA.IsNode && surrogateB.IsNode)
                            {
                                if(distance < this.nodeDistanceThreshold)
                                {
                                    this.Overlaps = true;
                                }
                            }
                            else if(distance < this.labelDistanceThreshold)
                            {
                                this.Overlaps = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Box for the sweep: Bounds is the enlarged box used to find candidates and Rect the exact
        /// one; kind 0 is a node and 1 a label.
        /// </summary>
        internal sealed class BoundsObject : IPlaneObject
        {
            private readonly sbyte kind;
            private readonly Node node;
            private readonly RectD rect;
            private readonly RectD bounds;

            internal BoundsObject(RectD bounds, RectD rect, Node node, sbyte kind)
            {
                this.bounds = bounds;
                this.rect = rect;
                this.node = node;
                this.kind = kind;
            }

            public bool IsNode => this.kind == 0;

            public Node Node => this.node;

            public RectD Rect => this.rect;

            public RectD Bounds => bounds;
        }

        /// <summary>
        /// Label box stored relative to its node's center, so Bounds follows the node when it is
        /// moved or scaled. PartitionNode is null for every info built in this class.
        /// </summary>
        internal sealed class LabelInfo
        {
            private readonly RectD relativeBounds;
            private readonly Node node;
            private readonly Node partitionNode;

            public LabelInfo(Node assignedPartitionNode, Node node, RectD bounds)
            {
                this.partitionNode = assignedPartitionNode;
                this.node = node;
                PointD nodeRootCenter = node.Layout.Center;
                // A label at (110, 50) on a node centered at (100, 40) is stored at (10, 10).
                this.relativeBounds = new RectD(bounds.X - nodeRootCenter.X, bounds.Y - nodeRootCenter.Y, bounds.Width, bounds.Height);
            }

            public Node Node => this.node;

            public RectD RelativeBounds => this.relativeBounds;

            public RectD Bounds
            {
                get
                {
                    PointD rootCenterLocation = this.Node.Layout.Center;
                    return new RectD(rootCenterLocation.X + this.relativeBounds.X, rootCenterLocation.Y + this.relativeBounds.Y,
                        this.relativeBounds.Width, this.relativeBounds.Height);
                }
            }

            public Node PartitionNode => this.partitionNode;
        }

        /// <summary>
        /// Orders edges by target angle in degrees. Ties are broken by sketch angle only in
        /// from-sketch mode; otherwise they count as equal.
        /// </summary>
        internal sealed class OutEdgeComparer : IComparer<Edge>
        {
            internal IMapper<Edge, double?> outAngles;
            internal IMapper<Edge, double> inAngles;
            internal Node node;
            private readonly CircularLayout layout;

            internal OutEdgeComparer(CircularLayout circularLayout, IMapper<Edge, double?> outAngleFix, IMapper<Edge, double> in2Ang,
                Node node)
            {
                this.layout = circularLayout;
                this.outAngles = outAngleFix;
                this.inAngles = in2Ang;
                this.node = node;
            }

            public int Compare(Edge arg1, Edge arg2)
            {
                Edge right = arg1;
                Edge left = arg2;
                int compareDirected = W3.IEnumerableExtensions.Compare(this.outAngles[right].GetValueOrDefault(), this.outAngles[left].GetValueOrDefault());
                if(compareDirected != 0)
                {
                    return compareDirected;
                }
                if(this.layout.FromSketchMode)
                {
                    double angle1 = this.inAngles[right];
                    double angle2 = this.inAngles[left];
                    // For an edge leaving the compared node, sketch angles below the direction
                    // opposite its target angle gain a full turn, so the order starts there; a
                    // target angle of 0 degrees puts the start at π.
                    if(right.Source == this.node)
                    {
                        double cycleAngle = SanitizeAngle(GeometryUtilities.ToRadians(this.outAngles[right].GetValueOrDefault()) + Math.PI);
                        angle1 = SanitizeAngle(angle1);
                        angle2 = SanitizeAngle(angle2);
                        if(angle1 < cycleAngle)
                        {
                            angle1 += 2 * Math.PI;
                        }
                        if(angle2 < cycleAngle)
                        {
                            angle2 += 2 * Math.PI;
                        }
                    }
                    if(angle1 > angle2)
                    {
                        return 1;
                    }
                    if(angle2 > angle1)
                    {
                        return -1;
                    }
                    return 0;
                }
                return 0;
            }
        }

        /// <summary>
        /// Rotates each partition according to the direction of the tree edge leading to it.
        /// </summary>
        private sealed class PartitionRotator : DepthFirstTraversal
        {
            private readonly ComponentGraph partitionSupport;
            private readonly IMapper<Node, double?> partitionAngles;
            private readonly CircularLayout layout;

            public PartitionRotator(CircularLayout circularLayout, ComponentGraph partitionSupport, IMapper<Node, double?> partitionAngles)
            {
                layout = circularLayout;
                this.partitionSupport = partitionSupport;
                this.partitionAngles = partitionAngles;
            }

            /// <summary>
            /// Each visited tree edge rotates the child partition by the direction from the parent
            /// center to the child center in degrees, plus the child's incoming angle when one is
            /// set; a child at +y from its parent gives 90 plus that angle.
            /// </summary>
            protected override void VisitEdge(Edge edge, Node previous, bool active)
            {
                PointD sourceRootCenter = edge.Source.Layout.Center;
                Node target = edge.Target;
                PointD subtreeCenter = target.Layout.Center;
                double deltaX = subtreeCenter.X - sourceRootCenter.X;
                double angle = GeometryUtilities.ToDegrees(Math.Atan2(subtreeCenter.Y - sourceRootCenter.Y, deltaX));
                if(partitionAngles[target].HasValue)
                {
                    double partitionAngle = partitionAngles[target].Value;
                    angle += partitionAngle;
                }
                layout.RotatePartition(partitionSupport, target, angle);
            }
        }

        /// <summary>
        /// Depth-first visitor that works out, per tree edge, an angle in degrees for the
        /// parent-side end nodes relative to the parent's own angle. For the child partition it
        /// works out an angle from the child-side end nodes. Both results lie within [0, 360).
        /// </summary>
        private sealed class AngleCalculator : DepthFirstTraversal
        {
            private readonly IMapper<Node, double?> nodeAngles;
            private readonly ComponentGraph partitionSupport;
            private readonly int[] partitionIndices;
            private readonly IMapper<Edge, double?> edgeAngles;

            public AngleCalculator(IMapper<Node, double?> nodeAngles, ComponentGraph partitionSupport, int[] partitionIndices, IMapper<Edge, double?> edgeAngles)
            {
                this.nodeAngles = nodeAngles;
                this.partitionSupport = partitionSupport;
                this.partitionIndices = partitionIndices;
                this.edgeAngles = edgeAngles;
            }

            protected override void VisitEdge(Edge edge, Node previous, bool active)
            {
                int sourceIndex = edge.Source.Index;
                double parentAngle = nodeAngles[edge.Source].GetValueOrDefault();
                YList<Edge> edges = partitionSupport.GetComponentEdges(edge);
                int numberOfNodesInsideCircle = partitionSupport.GetComponentNodes(edge.Target).Count;
                // For a child circle of more than five nodes with as many connecting edges as it
                // has nodes, one edge is dropped from the list before the sums are taken.
                if(numberOfNodesInsideCircle > 5 && edges.Count == numberOfNodesInsideCircle)
                {
                    edges.RemoveAt(0);
                }
                double childX = 0;
                double childY = 0;
                double parentX = 0;
                double parentY = 0;

                foreach(Edge latestEdge in edges)
                {
                    Node parentNode;
                    Node childNode;
                    // partitionIndices tells which end of the original edge lies in the parent
                    // partition.
                    if(partitionIndices[latestEdge.Source.Index] == sourceIndex)
                    {
                        parentNode = latestEdge.Source;
                        childNode = latestEdge.Target;
                    }
                    else
                    {
                        parentNode = latestEdge.Target;
                        childNode = latestEdge.Source;
                    }

                    // The sums use negated x and plain y coordinates; a single parent node at (0,
                    // 10) gives atan2(10, 0) = 90 degrees before the parent angle is subtracted.
                    parentX -= parentNode.Layout.CenterX;
                    parentY += parentNode.Layout.CenterY;
                    childX -= childNode.Layout.CenterX;
                    childY += childNode.Layout.CenterY;
                }

                // The edge angle is skipped when both parent sums are zero; the child angle needs
                // both child sums to be nonzero.
                if(parentX != 0 || parentY != 0)
                {
                    double angle = GeometryUtilities.ToDegrees(Math.Atan2(parentY, parentX)) - parentAngle;
                    while(angle < 0)
                    {
                        angle += 360;
                    }
                    edgeAngles[edge] = angle;
                }
                if(childX != 0 && childY != 0)
                {
                    double angle = GeometryUtilities.ToDegrees(Math.Atan2(childY, childX));
                    if(angle < 0)
                    {
                        angle += 360;
                    }
                    nodeAngles[edge.Target] = angle;
                }
            }
        }

        /// <summary>
        /// Radial label state per node: Width and Height are the widest label and the stacked
        /// height, Centered, AtNode and Perpendicular pick the case in PlaceLabelsOfNode, and
        /// ParentCenter gives the outward direction.
        /// </summary>
        private sealed class LabelData
        {
            internal double Width;
            internal double Height;
            internal bool Centered;
            internal bool Perpendicular;
            internal bool AtNode;
            internal PointD ParentCenter;
        }
    }
}
