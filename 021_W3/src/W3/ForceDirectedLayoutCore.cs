/*
 * Runs a force-directed layout over a LayoutGraph and provides two stages for it: one that builds
 * forces from group node bounds and one that sets per-node speed and charge.
 * ForceDirectedLayoutCore wraps its core run in the configured layout stage stack. It prepares
 * graph data and a shared OrganicLayoutContext, runs initializers, hands its force list to the
 * simulator and runs start handlers. It then steps the simulator until the termination criterion
 * or the abort controller stops it, and tears everything down in Finish. GroupNodeForceHandler
 * links per-group force lists by nearest accepted ancestor and registers a provider of them on the
 * core, which its Cleanup later removes; NodeMobilityHandler writes into each node's
 * OrganicNodeInfo from item data or neighborhood order.
 */
using OBNOTO;
namespace W3 {
    /// <summary>
    /// Apply reads the current group rectangles once and copies them into force objects as plain
    /// numbers, so later movement of a group does not change its forces. The provider stays
    /// registered on the core from Apply until Cleanup; nodeForces and groupForce hold the state
    /// that Cleanup releases.
    /// </summary>
    internal sealed class GroupNodeForceHandler : IOrganicStage {
        private readonly ForceDirectedLayoutCore algorithm;
        /// <summary>
        /// Maps each node to the force list it is subject to. Several nodes can hold the same List
        /// instance, so adding to one list affects every node that shares it.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Collections.Generic.List<WeightedCalculator>> nodeForces;
        private GroupNodeForceHandler.NodeForceProvider groupForce;
        internal GroupNodeForceHandler(ForceDirectedLayoutCore algorithm) {
            this.algorithm = algorithm;
        }
        /// <summary>
        /// With no OrganicScopeData, or none of its groups having fixed bounds, every node passes,
        /// so every group node gets forces. Otherwise only nodes for which IsFixedBoundsGroup is
        /// true pass. The filter is also used on ancestors to find the nearest enclosing group that
        /// owns a force list.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> CreateGroupNodeFilter(zaldaNia.Layout.Graph.LayoutGraph graph) {
            OrganicScopeData data = graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey);
            if (data == null || !data.HasFixedBoundsGroups) {
                return zaldaNia.Utils.Mappers.FromConstant<zaldaNia.Layout.Graph.Node, bool>(true);
            }
            return zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Node, bool>(new zaldaNia.Utils.DataGetter<zaldaNia.Layout.Graph.Node, bool>(n => data.IsFixedBoundsGroup(n)), null);
        }
        public void Apply(OrganicLayoutContext state, OrganicLayoutState graphData) {
            zaldaNia.Layout.Graph.LayoutGraph graph = graphData.GetLayoutGraph();
            // When IsFlat reports the graph flat, Apply returns before creating any map, so
            // nodeForces and groupForce keep their previous values.
            if (GraphPathHelpers.IsFlat(graph)) {
                return;
            }
            // Padding data is optional: a null map or a null entry falls back to the 5-unit
            // default on every side.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.InsetsD>> paddings = graph.Context.GetItemData<System.Nullable<zaldaNia.Geometry.InsetsD>>(zaldaNia.Layout.LayoutKeys.GroupNodePaddingDataKey);
            nodeForces = graph.CreateNodeDataMap<System.Collections.Generic.List<WeightedCalculator>>();
            zaldaNia.Layout.Graph.LayoutGraphGrouping grouping = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);
            // innerForces holds, per accepted group, the list its descendants will use;
            // outerForces holds each group's boundary force until it is linked into its nearest
            // accepted ancestor's list or into rootForces.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Collections.Generic.List<WeightedCalculator>> innerForces = graph.CreateNodeDataMap<System.Collections.Generic.List<WeightedCalculator>>();
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, WeightedCalculator> outerForces = graph.CreateNodeDataMap<WeightedCalculator>();
            // Shared by every node whose ancestor chain contains no accepted group.
            System.Collections.Generic.List<WeightedCalculator> rootForces = new System.Collections.Generic.List<WeightedCalculator>();
            zaldaNia.Geometry.InsetsD defaultPadding = new zaldaNia.Geometry.InsetsD(5d, 5d, 5d, 5d);
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> filter = CreateGroupNodeFilter(graph);
            int groupCount = 0;
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes) {
                // Only group nodes accepted by the filter get forces and are marked; groupCount
                // decides whether the later passes run at all.
                if (grouping.IsGroupNode(node) && filter[node]) {
                    groupCount++;
                    zaldaNia.Geometry.InsetsD padding = defaultPadding;
                    double top, width, height, margin;
                    WeightedCalculator innerForce;
                    System.Collections.Generic.List<WeightedCalculator> forces;
                    WeightedCalculator outerForce;
                    if (paddings != null) {
                        System.Nullable<zaldaNia.Geometry.InsetsD> nodePadding = paddings[node];
                        if (nodePadding.HasValue) {
                            padding = nodePadding.Value;
                        }
                    }
                    // Example: a group at (0, 0), 200 by 100, with default padding 5 gives left 5,
                    // top 5, width 190 and height 90, so margin = min(190, 90) / 10 = 9.
                    double left = node.Layout.X + padding.Left;
                    top = node.Layout.Y + padding.Top;
                    width = node.Layout.Width - padding.Left - padding.Right;
                    height = node.Layout.Height - padding.Top - padding.Bottom;
                    margin = System.Math.Min(width, height) / 10d;
                    innerForce = new WeightedCalculator(new RectangleInfluence(left, top, width, height, margin), WeightedCalculator.Constant, 0d, 1d);
                    innerForce.SetFactor(10d);
                    forces = new System.Collections.Generic.List<WeightedCalculator>(1);
                    forces.Add(innerForce);
                    innerForces[node] = forces;
                    // The boundary rectangle is the group's full bounds grown by margin on every
                    // side. In the example above that is (-9, -9) sized 218 by 118, so the force's
                    // inner box (shrunk by margin) matches the node's own outline and the band
                    // lies just outside it.
                    outerForce = new WeightedCalculator(new GroupNodeForceHandler.GroupBoundaryForce(node.Layout.X - margin, node.Layout.Y - margin, node.Layout.Width + 2d * margin, node.Layout.Height + 2d * margin, margin), WeightedCalculator.Linear, 0d, 1d);
                    outerForce.SetTimeModel(WeightedCalculator.Constant);
                    outerForce.SetFactor(10d);
                    // Top-level groups go into the root list here. Outer forces of nested groups
                    // are attached to their nearest filtered ancestor, or to the root list when
                    // there is none, in the next loop.
                    if (grouping.GetParent(node) == grouping.Root) {
                        rootForces.Add(outerForce);
                    }
                    outerForces[node] = outerForce;
                    // The settings on each filtered group node are made before any force lists are
                    // assigned. The node-assignment loop below reads IsFolded() on these same node
                    // entries.
                    graphData.Egvf(node).SetSpeed(1d);
                    graphData.Egvf(node).SetGroupNode(true);
                }
            }
            if (groupCount > 0) {
                // Second pass: each accepted group's outer force goes into the list of its nearest
                // accepted ancestor, found by walking GetParent until reaching the root or a node
                // the filter accepts.
                foreach (zaldaNia.Layout.Graph.Node group in graph.Nodes) {
                    if (grouping.IsGroupNode(group) && filter[group]) {
                        zaldaNia.Layout.Graph.Node parent = grouping.GetParent(group);
                        // The loop body is empty; the header does all the work, skipping ancestors
                        // the filter rejects.
                        for (; parent != grouping.Root && !filter[parent]; parent = grouping.GetParent(parent)) {
                        }
                        if (parent != grouping.Root) {
                            innerForces[parent].Add(outerForces[group]);
                        } else if (grouping.GetParent(group) != grouping.Root) {
                            rootForces.Add(outerForces[group]);
                        }
                    }
                }
            }
            if (groupCount > 0) {
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes) {
                    // Only nodes with IsFolded() false or rejected by the filter get an entry here.
                    // Other nodes are left without a force list.
                    if (!graphData.Egvf(node).IsFolded() || !filter[node]) {
                        // Same nearest-accepted-ancestor walk as above. The node receives a
                        // reference to that group's inner list, not a copy.
                        zaldaNia.Layout.Graph.Node parent = grouping.GetParent(node);
                        for (; parent != grouping.Root && !filter[parent]; parent = grouping.GetParent(parent)) {
                        }
                        if (parent != grouping.Root) {
                            nodeForces[node] = innerForces[parent];
                        } else {
                            nodeForces[node] = rootForces;
                        }
                    }
                }
                // Edges for which IsNormalEdge is false get a value passed to JyAe on their dgvZ
                // entry, taken from the accepted groups the endpoints sit in. If both endpoints
                // share a parent, or an endpoint sits in a group the filter rejects, or neither
                // endpoint sits in an accepted group, the edge is left untouched.
                foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
                    if (!grouping.IsNormalEdge(edge)) {
                        zaldaNia.Layout.Graph.Node source = edge.Source;
                        zaldaNia.Layout.Graph.Node target = edge.Target;
                        zaldaNia.Layout.Graph.Node sourceParent = grouping.GetParent(source);
                        zaldaNia.Layout.Graph.Node targetParent = grouping.GetParent(target);
                        bool sourceInGroup = sourceParent != grouping.Root && filter[sourceParent];
                        bool targetInGroup = targetParent != grouping.Root && filter[targetParent];
                        if (sourceInGroup & targetInGroup && targetParent != sourceParent) {
                            double x1 = sourceParent.Layout.CenterX;
                            double y1 = sourceParent.Layout.CenterY;
                            double x2 = targetParent.Layout.CenterX;
                            double y2 = targetParent.Layout.CenterY;
                            // Example: parent centers at (0, 0) and (300, 400) give a distance of
                            // sqrt(90000 + 160000) = 500.
                            double distance = System.Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                            graphData.dgvZ(edge).JyAe(distance);
                        } else if (targetInGroup && sourceParent == grouping.Root) {
                            double halfWidth = targetParent.Layout.Width / 2d;
                            double halfHeight = targetParent.Layout.Height / 2d;
                            // Example: a 200 by 100 target group gives half extents 100 and 50, a
                            // radius of sqrt(12500) ≈ 111.8 and a value of about 33.5.
                            double radius = System.Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight);
                            graphData.dgvZ(edge).JyAe(radius * 0.3);
                        } else if (targetParent == grouping.Root & sourceInGroup) {
                            double halfWidth = sourceParent.Layout.Width / 2d;
                            double halfHeight = sourceParent.Layout.Height / 2d;
                            double radius = System.Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight);
                            graphData.dgvZ(edge).JyAe(radius * 0.3);
                        }
                    }
                }
                // The provider returns the same nodeForces map filled above, so the core's force
                // list reaches these per-node lists until Cleanup removes the provider.
                groupForce = new GroupNodeForceHandler.NodeForceProvider(nodeForces);
                algorithm.AddForce(groupForce);
            }
            // Only the helper maps are disposed. The List objects they held stay referenced from
            // nodeForces, which lives on until Cleanup.
            graph.DisposeDataMap<System.Collections.Generic.List<WeightedCalculator>>(innerForces);
            graph.DisposeDataMap<WeightedCalculator>(outerForces);
        }
        /// <summary>
        /// Undoes Apply: it disposes nodeForces on the graph taken from graphData and removes the
        /// provider from the core. The null checks let it run after an Apply that returned early,
        /// or run twice in a row.
        /// </summary>
        internal void Cleanup(OrganicLayoutState graphData) {
            if (nodeForces != null) {
                graphData.GetLayoutGraph().DisposeDataMap<System.Collections.Generic.List<WeightedCalculator>>(nodeForces);
                nodeForces = null;
            }
            if (groupForce != null) {
                algorithm.RemoveForce(groupForce);
                groupForce = null;
            }
        }
        /// <summary>
        /// Gives the core a fixed node-to-forces map: GNjL ignores its graph argument and returns
        /// the map passed at construction.
        /// </summary>
        internal class NodeForceProvider : xgjZ {
            private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Collections.Generic.List<WeightedCalculator>> forces;
            internal NodeForceProvider(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Collections.Generic.List<WeightedCalculator>> forces) {
                this.forces = forces;
            }
            protected override zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Collections.Generic.List<WeightedCalculator>> GNjL(zaldaNia.Layout.Graph.LayoutGraph graph) {
                return forces;
            }
        }
        /// <summary>
        /// A rectangle with a band of width Margin along the inside of its edge. NNDI classifies a
        /// position as outside the rectangle, inside the inner box, in a side band or in a corner,
        /// and writes a different response into result for each. The centers are cached and kept in
        /// step by SetBounds and by the X, Y, Width and Height setters.
        /// </summary>
        internal sealed class GroupBoundaryForce : INodeForce {
            private double width;
            private double height;
            private double x;
            private double y;
            /// <summary>
            /// Derived values: any new code that writes x, y, width or height directly must also
            /// refresh the centers.
            /// </summary>
            private double centerX;
            private double centerY;
            public void SetBounds(double x, double y, double width, double height) {
                this.x = x;
                this.y = y;
                this.width = width;
                this.height = height;
                centerX = this.x + this.width / 2d;
                centerY = this.y + this.height / 2d;
            }
            public double Margin {
                get {
                    return margin;
                }
                set {
                    margin = value;
                }
            }
            public double Height {
                get {
                    return height;
                }
                set {
                    height = value;
                    centerY = y + value / 2d;
                }
            }
            public double Width {
                get {
                    return width;
                }
                set {
                    width = value;
                    centerX = x + value / 2d;
                }
            }
            public double X {
                get {
                    return x;
                }
                set {
                    x = value;
                    centerX = value + width / 2d;
                }
            }
            public double Y {
                get {
                    return y;
                }
                set {
                    y = value;
                    centerY = value + height / 2d;
                }
            }
            /// <summary>
            /// Default margin, used by the parameterless constructor; the five-argument constructor
            /// replaces it.
            /// </summary>
            private double margin = 50d;
            public GroupBoundaryForce() {
                centerX = x + width / 2d;
                centerY = y + height / 2d;
            }
            public GroupBoundaryForce(double x, double y, double width, double height, double margin) {
                // These two lines compute centers from fields that are still zero; SetBounds then
                // recomputes them from the real arguments.
                centerX = this.x + this.width / 2d;
                centerY = this.y + this.height / 2d;
                SetBounds(x, y, width, height);
                Margin = margin;
            }
            /// <summary>
            /// Returns result unchanged when the rectangle has no positive width or height. dx and
            /// dy are the position relative to the center, with lyEO subtracted on both axes.
            /// </summary>
            public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext state, rgKi result) {
                rgKi position = nodeData.qyA6();
                if (width <= 0d || height <= 0d) {
                    return result;
                }
                double innerWidth = width - 2d * Margin;
                double innerHeight = height - 2d * Margin;
                double dx = position.OgKH() - centerX - nodeData.lyEO();
                double dy = position.EgKa() - centerY - nodeData.lyEO();
                // Outside the full rectangle, NgKS is called on result and nothing else is
                // written.
                if (System.Math.Abs(dx) > width / 2d || System.Math.Abs(dy) > height / 2d) {
                    result.NgKS();
                    return result;
                }
                // Inside the inner box (the rectangle shrunk by Margin on every side), the raw
                // offset from the center is written and RgKv is called.
                if (System.Math.Abs(dx) <= innerWidth / 2d && System.Math.Abs(dy) <= innerHeight / 2d) {
                    result.TgKU(dx, dy, 0d);
                    result.RgKv();
                    return result;
                }
                // In a side band, offsetX or offsetY is the signed distance to the nearer outer
                // edge, at most Margin in size. Example with width 218 and Margin 9: innerWidth is
                // 200, dx 105 lies in the right band, offsetX = 109 - 105 = 4, and if dy is within
                // the inner height the x value written is 4/9 ≈ 0.44.
                double offsetX = 0d;
                double offsetY = 0d;
                if (dx > innerWidth / 2d) {
                    offsetX = width / 2d - dx;
                    if (System.Math.Abs(dy) <= innerHeight / 2d) {
                        result.TgKU(offsetX / Margin, 0d, 0d);
                        return result;
                    }
                } else if (dx < -innerWidth / 2d) {
                    offsetX = -width / 2d - dx;
                    if (System.Math.Abs(dy) <= innerHeight / 2d) {
                        result.TgKU(offsetX / Margin, 0d, 0d);
                        return result;
                    }
                }
                if (dy > innerHeight / 2d) {
                    offsetY = height / 2d - dy;
                    if (System.Math.Abs(dx) <= innerWidth / 2d) {
                        result.TgKU(0d, offsetY / Margin, 0d);
                        return result;
                    }
                } else if (dy < -innerHeight / 2d) {
                    offsetY = -height / 2d - dy;
                    if (System.Math.Abs(dx) <= innerWidth / 2d) {
                        result.TgKU(0d, offsetY / Margin, 0d);
                        return result;
                    }
                }
                // Reached only in a corner, where both offsets are set. cornerX and cornerY
                // measure how far the position lies past the inner box, so positions more than
                // Margin from the inner box's corner get NgKS. Example: dx 105 and dy 55 with
                // height 118 give offsets 4 and 4, a corner distance of sqrt(25 + 25) ≈ 7.07 and a
                // strength of 1 - 7.07/9 ≈ 0.21.
                double cornerX = Margin - System.Math.Abs(offsetX);
                double cornerY = Margin - System.Math.Abs(offsetY);
                double cornerDistance = System.Math.Sqrt(cornerX * cornerX + cornerY * cornerY);
                if (cornerDistance > Margin) {
                    result.NgKS();
                    return result;
                }
                double strength = 1d - cornerDistance / Margin;
                result.TgKU(offsetX, offsetY, 0d);
                result.RgKv();
                result.egKT(strength);
                return result;
            }
        }
    }
    /// <summary>
    /// Applies per-node inertia and stress before the simulation runs. It does nothing when no OrganicScopeData
    /// data was given.
    /// </summary>
    internal sealed class NodeMobilityHandler : IOrganicStage {
        private readonly OrganicScopeData data;
        internal NodeMobilityHandler(OrganicScopeData data) {
            this.data = data;
        }
        public void Apply(OrganicLayoutContext state, OrganicLayoutState graphData) {
            zaldaNia.Layout.Graph.LayoutGraph graph = graphData.GetLayoutGraph();
            if (data != null) {
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> inertias = graph.Context.GetItemData<double>(zaldaNia.Layout.Organic.OrganicLayout.NodeInertiaDataKey);
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> stresses = graph.Context.GetItemData<double>(zaldaNia.Layout.Organic.OrganicLayout.NodeStressDataKey);
                // When either inertia or stress data is present, included nodes take their values
                // from it (a missing map gives inertia 0 and stress 1), and the neighborhood rule
                // below is skipped for every node.
                bool hasCustomValues = inertias != null || stresses != null;
                // Counts the movable nodes: it starts at the total and drops by one for each node
                // that IsIncluded rejects.
                int movableCount = graph.Nodes.Count;
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes) {
                    OrganicLayoutState.OrganicNodeInfo nodeData = graphData.Egvf(node);
                    // Excluded nodes get speed 1 and charge 0 whatever other data is present.
                    if (!data.IsIncluded(node)) {
                        nodeData.SetSpeed(1d);
                        nodeData.SetCharge(0d);
                        movableCount--;
                    } else if (hasCustomValues) {
                        // Inertia is clamped below at 0 and stress to the range 0 to 1; for
                        // example, stress -0.5 becomes 0 and stress 3 becomes 1.
                        double inertia = inertias == null ? 0d : System.Math.Max(0d, inertias[node]);
                        nodeData.SetSpeed(inertia);
                        double stress = stresses == null ? 1d : System.Math.Min(1d, System.Math.Max(0d, stresses[node]));
                        nodeData.SetCharge(stress);
                    } else if (data.IsInNeighborhood(node)) {
                        int factor = data.GetNodeOrder(node);
                        nodeData.SetCharge(nodeData.GetCharge() / (factor * factor));
                        nodeData.SetSpeed(1d - 1d / (factor * factor));
                    }
                }
                // The custom path calls IgvV and skips WgvB, so movableCount is passed to
                // graphData only on the other path.
                if (hasCustomValues) {
                    graphData.IgvV();
                    return;
                }
                graphData.WgvB(movableCount);
            }
        }
    }
    internal partial class ForceDirectedLayoutCore : zaldaNia.Layout.ILayoutAlgorithm {
        private readonly System.Collections.Generic.IList<SgU9> graphHandlers;
        private readonly System.Collections.Generic.IList<IOrganicStage> initializers;
        private readonly System.Collections.Generic.IList<INodeForce> forces;
        /// <summary>
        /// The integration, movement and simulator objects are created once per core;
        /// SetUpSimulator hands them to the simulator again at each Initialize.
        /// </summary>
        private readonly AdaptiveHeatController integrationStrategy;
        private readonly MomentumForce movementStrategy;
        private readonly ForceSimulator simulator;
        private readonly System.Collections.Generic.IList<IOrganicStage> startHandlers;
        private readonly System.Collections.Generic.IList<IOrganicStage> finishHandlers;
        private readonly System.Collections.Generic.IList<IOrganicStage> iterationHandlers;
        /// <summary>
        /// Rebuilt by each Initialize; after Finish it still refers to the last run's context.
        /// </summary>
        protected OrganicLayoutContext state;
        private readonly System.Collections.Generic.IList<IForceCoreModule> modules;
        private bool secondaryStateOption;
        private bool running;
        private OrganicLayoutState graphData;
        private IConvergenceMonitor terminationCriterion;
        public ForceDirectedLayoutCore() : this(true) {
        }
        public bool SecondaryStateOption {
            get {
                return secondaryStateOption;
            }
            set {
                secondaryStateOption = value;
            }
        }
        public bool ResetEdgePaths {
            get {
                return resetEdgePaths;
            }
            set {
                resetEdgePaths = value;
            }
        }
        [zaldaNia.Annotations.NotNull]
        private zaldaNia.Layout.OrientationStage OrientationStage {
            get {
                return Stages.Get<zaldaNia.Layout.OrientationStage>();
            }
        }
        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Layout.ComponentLayout ComponentLayout {
            get {
                return Stages.Get<zaldaNia.Layout.ComponentLayout>();
            }
        }
        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Layout.Labeling.GenericLabeling Labeling {
            get {
                return Stages.Get<zaldaNia.Layout.Labeling.GenericLabeling>();
            }
        }
        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Layout.Router.SelfLoopRouter SelfLoopRouter {
            get {
                return Stages.Get<zaldaNia.Layout.Router.SelfLoopRouter>();
            }
        }
        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Layout.Router.ParallelEdgeRouter ParallelEdgeRouter {
            get {
                return Stages.Get<zaldaNia.Layout.Router.ParallelEdgeRouter>();
            }
        }
        /// <summary>
        /// Orientation is stored on the OrientationStage inside Stages, not on this object.
        /// </summary>
        public zaldaNia.Layout.LayoutOrientation Orientation {
            get {
                return OrientationStage.Orientation;
            }
            set {
                OrientationStage.Orientation = value;
            }
        }
        [zaldaNia.Annotations.NotNull]
        public zaldaNia.Layout.LayoutStageStack Stages {
            get {
                return stages;
            }
        }
        private double distanceParameter = 50d;
        private bool resetEdgePaths = true;
        private readonly zaldaNia.Layout.LayoutStageStack stages = new zaldaNia.Layout.LayoutStageStack();
        private double lengthParameter = 50d;
        private bool primaryStateOption = true;
        /// <summary>
        /// The optional default module is added before the edge length initializer and the standard
        /// module, so modules are always registered in that order.
        /// </summary>
        public ForceDirectedLayoutCore(bool addDefaultModule) {
            graphHandlers = new System.Collections.Generic.List<SgU9>();
            initializers = new System.Collections.Generic.List<IOrganicStage>();
            forces = new System.Collections.Generic.List<INodeForce>();
            integrationStrategy = new AdaptiveHeatController();
            movementStrategy = new MomentumForce();
            // Set through the property, so replacing TerminationCriterion later takes effect at
            // the next IsFinished and PrepareIteration calls.
            TerminationCriterion = new ConvergenceMonitor();
            simulator = new ForceSimulator(false);
            startHandlers = new System.Collections.Generic.List<IOrganicStage>();
            finishHandlers = new System.Collections.Generic.List<IOrganicStage>();
            iterationHandlers = new System.Collections.Generic.List<IOrganicStage>();
            modules = new System.Collections.Generic.List<IForceCoreModule>();
            if (addDefaultModule) {
                AddDefaultModule();
            }
            AddInitializer(new EdgeLengthInitializer(this));
            AddStandardModule();
            ConfigureStages();
        }
        /// <summary>
        /// EnableDefaults turns on the stack's default stages, then ComponentLayout is switched off
        /// again, so it stays off unless a caller enables it.
        /// </summary>
        private void ConfigureStages() {
            Stages.EnableDefaults();
            Stages.Get<zaldaNia.Layout.ComponentLayout>().Enabled = false;
        }
        protected void AddDefaultModule() {
            AddModule(new QualityConfigurator());
        }
        protected void AddStandardModule() {
            AddModule(new QgDL());
        }
        /// <summary>
        /// WNiG is called with this core before the module is added to the list, so the module is
        /// bound before it appears in Modules. This class offers no way to remove a module.
        /// </summary>
        public void AddModule(IForceCoreModule module) {
            module.WNiG(this);
            modules.Add(module);
        }
        public System.Collections.Generic.IList<IForceCoreModule> Modules {
            get {
                // Callers get a read-only view; AddModule is the way to change the list.
                return ListHelpers.AsReadOnly<IForceCoreModule>(modules);
            }
        }
        /// <summary>
        /// The stage stack wraps RunCore, so the enabled stages in Stages run around the core run
        /// on the given graph.
        /// </summary>
        public virtual void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph graph) {
            zaldaNia.Layout.LayoutStageStack.LinkCoreLayouts(Stages.Stack, new System.Action<zaldaNia.Layout.Graph.LayoutGraph>(RunCore)).ApplyLayout(graph);
        }
        /// <summary>
        /// Iterate needs the state and simulator that Initialize builds, and Finish releases them,
        /// so these three calls must keep this order.
        /// </summary>
        protected internal virtual void RunCore(zaldaNia.Layout.Graph.LayoutGraph graph) {
            Initialize(graph);
            Iterate(0);
            Finish(graph);
        }
        /// <summary>
        /// Order matters: graph handlers and the edge reset run first; GraphData must exist before
        /// CreateState reads it; initializers run before SetUpSimulator, so any forces they add are
        /// in the list handed to the simulator; start handlers run after the simulator is set up.
        /// </summary>
        protected internal void Initialize(zaldaNia.Layout.Graph.LayoutGraph graph) {
            PrepareGraph(graph);
            GraphData = CreateGraphData(graph);
            state = CreateState();
            RunInitializers();
            SetUpSimulator();
            RunStartHandlers();
        }
        /// <summary>
        /// Steps the simulator until IsFinished is true or the abort controller fires, and returns
        /// the iteration index reached. Running stays true after this returns and is cleared only
        /// by Finish.
        /// </summary>
        protected internal int Iterate(int iteration) {
            Running = true;
            zaldaNia.Layout.Graph.LayoutAbortController abortController = GraphData.GetLayoutGraph().Context.LayoutAbortController;
            while (!IsFinished()) {
                // The abort check runs before each step, so a step that has started always
                // completes.
                if (abortController.Check()) {
                    break;
                }
                PrepareIteration(iteration);
                simulator.EgKI(state);
                RunIterationHandlers();
                OnIterationDone();
                iteration++;
            }
            return iteration;
        }
        /// <summary>
        /// Finish handlers run while GraphData is still set, because they receive it.
        /// ReleaseGraphData then clears it, so later reads of GraphData return null.
        /// </summary>
        protected internal void Finish([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph) {
            RunFinishHandlers();
            FinishGraphData();
            ReleaseGraphData(graph);
            state.FNjy();
            DisposeGraphHandlers(graph);
            Running = false;
        }
        protected void ReleaseGraphData(zaldaNia.Layout.Graph.LayoutGraph graph) {
            GraphData.Ggvs(graph);
            GraphData = null;
        }
        /// <summary>
        /// Before each simulator step, the state receives the iteration index and then the value
        /// TerminationCriterion.XNjl computes from the state.
        /// </summary>
        protected virtual void PrepareIteration(int iteration) {
            state.vNjd(iteration);
            state.tNDB(TerminationCriterion.XNjl(state));
        }
        /// <summary>
        /// Subclass hook, called after the iteration handlers in each step.
        /// </summary>
        protected virtual void OnIterationDone() {
        }
        private void RunIterationHandlers() {
            for (int i = 0; i < iterationHandlers.Count; i++) {
                iterationHandlers[i].Apply(state, GraphData);
            }
        }
        private void RunFinishHandlers() {
            for (int i = 0; i < finishHandlers.Count; i++) {
                finishHandlers[i].Apply(state, GraphData);
            }
        }
        private void RunStartHandlers() {
            for (int i = 0; i < startHandlers.Count; i++) {
                startHandlers[i].Apply(state, GraphData);
            }
        }
        protected virtual bool IsFinished() {
            return TerminationCriterion.xNju(state);
        }
        protected void SetUpSimulator() {
            simulator.EgK4(forces);
            simulator.Qgbd(integrationStrategy);
            simulator.fgKz(movementStrategy);
            simulator.AgK0();
        }
        /// <summary>
        /// With ResetEdgePaths on (the default), every edge path is reset before graph data is
        /// built.
        /// </summary>
        protected void PrepareGraph(zaldaNia.Layout.Graph.LayoutGraph graph) {
            PrepareGraphHandlers(graph);
            if (ResetEdgePaths) {
                foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
                    edge.ResetPath(true);
                }
            }
        }
        public OrganicLayoutContext State {
            get {
                return state;
            }
        }
        internal OrganicLayoutContext GetState() {
            return state;
        }
        /// <summary>
        /// State, GetState and SetState share the one state field; SetState replaces the context
        /// that PrepareIteration, the simulator and the handlers receive.
        /// </summary>
        internal void SetState(OrganicLayoutContext value) {
            state = value;
        }
        protected void FinishGraphData() {
            GraphData.BgvI();
        }
        public OrganicLayoutState CreateGraphData(zaldaNia.Layout.Graph.LayoutGraph graph) {
            return new OrganicLayoutState(graph);
        }
        protected void RunInitializers() {
            for (int i = 0; i < initializers.Count; i++) {
                initializers[i].Apply(state, GraphData);
            }
        }
        protected void PrepareGraphHandlers(zaldaNia.Layout.Graph.LayoutGraph graph) {
            for (int i = 0; i < graphHandlers.Count; i++) {
                graphHandlers[i].KNj8(graph);
            }
        }
        protected void DisposeGraphHandlers(zaldaNia.Layout.Graph.LayoutGraph graph) {
            for (int i = 0; i < graphHandlers.Count; i++) {
                graphHandlers[i].Dispose(graph);
            }
        }
        /// <summary>
        /// The option values are read here once per Initialize and passed as bool copies, so
        /// changing PrimaryStateOption or SecondaryStateOption mid-run does not reach the context
        /// already created.
        /// </summary>
        protected OrganicLayoutContext CreateState() {
            return new OrganicLayoutContext(GraphData, this, PrimaryStateOption, SecondaryStateOption);
        }
        public double LengthParameter {
            get {
                return lengthParameter;
            }
            set {
                lengthParameter = value;
            }
        }
        public double DistanceParameter {
            get {
                return distanceParameter;
            }
            set {
                distanceParameter = value;
            }
        }
        public bool PrimaryStateOption {
            get {
                return primaryStateOption;
            }
            set {
                primaryStateOption = value;
            }
        }
        public void AddForce(INodeForce force) {
            forces.Add(force);
        }
        public System.Collections.Generic.IList<INodeForce> Forces {
            get {
                return ListHelpers.AsReadOnly<INodeForce>(forces);
            }
        }
        /// <summary>
        /// Like the other Remove methods, this deletes only the first occurrence and does nothing
        /// when the item is absent; the Add methods accept duplicates.
        /// </summary>
        public void RemoveForce(INodeForce force) {
            int index = forces.IndexOf(force);
            if (index < 0) {
                return;
            }
            forces.RemoveAt(index);
        }
        public void AddStartHandler(IOrganicStage handler) {
            startHandlers.Add(handler);
        }
        public void RemoveStartHandler(IOrganicStage handler) {
            int index = startHandlers.IndexOf(handler);
            if (index < 0) {
                return;
            }
            startHandlers.RemoveAt(index);
        }
        public void AddFinishHandler(IOrganicStage handler) {
            finishHandlers.Add(handler);
        }
        public void RemoveFinishHandler(IOrganicStage handler) {
            int index = finishHandlers.IndexOf(handler);
            if (index < 0) {
                return;
            }
            finishHandlers.RemoveAt(index);
        }
        public void AddIterationHandler(IOrganicStage handler) {
            iterationHandlers.Add(handler);
        }
        public void RemoveIterationHandler(IOrganicStage handler) {
            int index = iterationHandlers.IndexOf(handler);
            if (index < 0) {
                return;
            }
            iterationHandlers.RemoveAt(index);
        }
        /// <summary>
        /// Set true at the start of Iterate and false at the end of Finish; only this class can set
        /// it.
        /// </summary>
        public bool Running {
            get {
                return running;
            }
            private set {
                running = value;
            }
        }
        public OrganicLayoutState GraphData {
            get {
                return graphData;
            }
            private set {
                graphData = value;
            }
        }
        public IConvergenceMonitor TerminationCriterion {
            get {
                return terminationCriterion;
            }
            set {
                terminationCriterion = value;
            }
        }
        public void AddInitializer(IOrganicStage initializer) {
            initializers.Add(initializer);
        }
        public void RemoveInitializer(IOrganicStage initializer) {
            int index = initializers.IndexOf(initializer);
            if (index < 0) {
                return;
            }
            initializers.RemoveAt(index);
        }
        public void AddGraphHandler(SgU9 handler) {
            graphHandlers.Add(handler);
        }
        public void RemoveGraphHandler(SgU9 handler) {
            int index = graphHandlers.IndexOf(handler);
            if (index < 0) {
                return;
            }
            graphHandlers.RemoveAt(index);
        }
        /// <summary>
        /// The same key object as OrganicLayout.PreferredEdgeLengthDataKey, exposed under this
        /// class.
        /// </summary>
        public static readonly zaldaNia.Layout.Graph.EdgeDataKey<System.Nullable<double>> PreferredEdgeLengthDataKey = zaldaNia.Layout.Organic.OrganicLayout.PreferredEdgeLengthDataKey;
        /// <summary>Whether the run is deterministic (the state's fixed seed), so elapsed time is no measure of progress.</summary>
        internal bool igvm() {
            return PrimaryStateOption;
        }
    }
}
