/*
 * Places tree subtrees so that nodes in the same aligned layer share one anchor line across the
 * layer axis, with child subtrees packed side by side below a common bus. A processor returned by
 * CreateProcessor runs first. Its PreProcess gives every node an AlignedLayer, counted either by
 * depth below the current root or, when BhV is set, upward from the leaves. It stores that
 * node-to-layer map in the graph context under kh9. PlaceSubtreeCore then reads the map, shifts
 * each child shape by the distance from GetLayerDistance, merges the shapes, aligns the root and
 * routes the edges, and PostProcess removes the map only if that processor created it.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
namespace W3 {
    internal sealed class LevelAlignedSubtreePlacerImpl : FramedSubtreePlacerBase {
        /// <summary>
        /// Root aligner used when the root has no critical out edge; the constructor sets it to
        /// Center.
        /// </summary>
        internal FramedSubtreePlacerBase.RootAligner ahc;
        /// <summary>
        /// When set, the leaf-based F5Ya processor assigns layers, and every routed edge bends at
        /// the shared bus point whatever the routing style.
        /// </summary>
        internal bool BhV;
        /// <summary>
        /// Passed unchanged to the root aligner's AlignRootAndPorts.
        /// </summary>
        internal bool ohp;
        /// <summary>
        /// Grouping key: in z5YS a node's children join this layer assignment only when the node's
        /// placer is a LevelAlignedSubtreePlacer whose hhG equals this value.
        /// </summary>
        internal object RhF;
        internal LevelAlignedSubtreePlacerRoutingStyle ph0;
        /// <summary>
        /// Enables built routes outside the orthogonal style; when outgoing edges carry sized
        /// labels, their bend is anchored at the smallest s0Q among the children instead of at the
        /// bus.
        /// </summary>
        internal bool OhI;
        /// <summary>
        /// Fraction of a node's height, measured from tpO of its transformed box, that gives the
        /// node's anchor on its layer; 0.5 is the middle.
        /// </summary>
        internal double Sht = 0.5;
        /// <summary>
        /// Spacing between neighbouring child subtrees; it is also the root alignment spacing and
        /// the spacing handed to both processors.
        /// </summary>
        internal double Vhq = 20d;
        /// <summary>
        /// Fraction of the minimum layer distance by which the bus lies beyond the root layer's
        /// trailing extent.
        /// </summary>
        internal double vhh = 0.5;
        /// <summary>
        /// Minimum gap between consecutive layers; GetMinLayerDistance may raise it by one for
        /// orthogonal routing.
        /// </summary>
        internal double Vhf = 40d;

        /// <summary>
        /// Without a matrix the identity transform is used, and all instances created without an id
        /// share one grouping key.
        /// </summary>
        internal LevelAlignedSubtreePlacerImpl(FramedSubtreePlacerBase.PlacerMatrix modificationMatrix = null, object id = null) : base(modificationMatrix ?? FramedSubtreePlacerBase.PlacerMatrix.Identity) {
            RhF = id ?? "TheDefaultKey";
            ahc = FramedSubtreePlacerBase.RootAligner.Center;
        }
        /// <summary>
        /// Every child is given the Up connector direction.
        /// </summary>
        protected override ParentConnectorDirection GetChildConnectorDirection(Node child) {
            return ParentConnectorDirection.Up;
        }
        /// <summary>
        /// Needs the layer map that a processor's PreProcess stored under kh9. Each child is first
        /// moved along the layer axis onto its layer's anchor, then packed to the right of the
        /// children merged so far; edges and the parent connector are fixed last.
        /// </summary>
        protected override D0e PlaceSubtreeCore(Node localRoot, ParentConnectorDirection a) {

            D0e shape = L0g(localRoot);
            if (localRoot.OutDegree == 0) {
                AdjustParentConnector(localRoot, a, shape);
                return shape;
            }

            // Filled by z5YS or F5Ya in PreProcess; without it no layer distances are known, so
            // placement stops here.
            IMapper<Node, AlignedLayer> layerMap = S0Y.Context.GetItemData(kh9);
            if (layerMap == null) {
                throw new System.InvalidOperationException("distances not set!");
            }

            AlignedLayer rootLayer = layerMap[localRoot];
            gpy rootBox = new gpy(V03.z5l6(), localRoot.Layout);
            // E.g. tpO 0 and height 30 with Sht 0.5 give a root anchor of 15.
            double rootAnchor = rootBox.tpO() + rootBox.Height * Sht;

            double minLayerDistance = GetMinLayerDistance();
            double distanceToChildren = (rootAnchor + rootLayer.d51Y());
            // With root anchor 15, a trailing extent of 15, a non-orthogonal gap of 40 and vhh
            // 0.5, the bus lies at 30 + 20 = 50.
            PointD busPoint = new PointD(0, distanceToChildren + minLayerDistance * vhh);
            OrthogonalBoundedRoute.PointBound busAnchor = new OrthogonalBoundedRoute.PointBound(busPoint);
            D0e merged = null;
            // Whether the previous child lies more than one layer below the root; together with
            // the current child it decides how the right border is formed.
            bool previousSkipsLayer = false;

            // Connector X of the previous child after merging, used to extend the border when a
            // layer is skipped.
            double previousConnectorX = 0;
            for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next) {
                Node child = edge.Target;
                D0e childShape = D07(child);

                AlignedLayer childLayer = layerMap[child];
                double layerDistance = GetLayerDistance(rootLayer, childLayer);
                double targetAnchor = rootAnchor + layerDistance;
                gpy childBox = new gpy(V03.z5l6(), child.Layout);
                double childAnchor = childBox.tpO() + childBox.Height * Sht;
                // After this shift the child's anchor sits exactly on its layer's anchor line, so
                // children of one layer align even when their node heights differ.
                double offset = targetAnchor - childAnchor;
                childShape.b0q(offset);
                double connectorX = childShape.I0G();
                // Connector runs from the bus height to the child shape's d0T at the child's
                // connector X.
                childShape.q0x(connectorX, busPoint.Y, connectorX, childShape.d0T());
                // E.g. root index 1 and child index 3 skip one layer; index 2 would not.
                bool skipsLayer = childLayer.Y51A() - rootLayer.Y51A() > 1;
                if (merged != null) {
                    BorderLine border = merged.E0P(Side.Right);
                    // When either neighbour skips a layer, the border is flattened to its maximum
                    // value over its whole range, and it is extended from the root shape's s0i to
                    // the border start at the previous connector's X.
                    if (previousSkipsLayer | skipsLayer) {
                        border = new BorderLine(border.MinPosition, border.MaxPosition, border.MaxValue);
                        if (shape.s0i() < border.MinPosition) {
                            border.MergeWithMax(new BorderLine(shape.s0i(), border.MinPosition, previousConnectorX));
                        }
                    }
                    // The copy is widened by Vhq at both ends before it is passed to O0s with the
                    // same spacing; the merged shape's own border stays unchanged.
                    BorderLine enlarged = border.CreateCopy(false, false);
                    enlarged.Enlarge(Vhq, Vhq, true);
                    childShape.O0s(enlarged, Vhq);
                }
                childShape.n0n();
                childShape.w0f();
                if (merged == null) {
                    merged = childShape;
                }
                else {
                    merged.G09(childShape);
                }
                previousSkipsLayer = skipsLayer;
                previousConnectorX = childShape.I0G();
            }

            // A critical out edge takes precedence over the configured aligner.
            if (TreeLayout.HasCriticalOutEdge(localRoot, S0Y)) {
                FramedSubtreePlacerBase.RootAligner.CriticalEdge.AlignRoot(shape, M0R, Vhq);
            }
            else {
                ahc.AlignRootAndPorts(shape, M0R, Vhq, ohp, S0Y);
            }

            shape.w0f();
            OrthogonalBoundedRoute.PointBound bendAnchor = null;
            // The orthogonal style and leaf-based layering bend every edge at the bus point;
            // otherwise a bend anchor is made only when OhI is set and a label has positive size.
            if (IsOrthogonal() || BhV) {
                bendAnchor = busAnchor;
            }
            else if (OhI && HasNonEmptyEdgeLabels(localRoot, S0Y)) {
                var min = double.MaxValue;
                for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next) {
                    Node child = edge.Target;
                    D0e childShape = D07(child);
                    min = System.Math.Min(min, childShape.s0Q());
                }
                bendAnchor = new OrthogonalBoundedRoute.PointBound(new PointD(busPoint.X, min));
            }

            for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next) {
                Node child = edge.Target;
                // With OhI set but no sized labels, bendAnchor is null and the route is built
                // without an anchor.
                if (IsOrthogonal() || OhI || BhV) {
                    D0e childShape = D07(child);
                    OrthogonalBoundedRoute.ChildEdgeRoute route = P0W(edge, childShape);
                    if (bendAnchor != null) {
                        route.s9H(bendAnchor);
                        route.N90(1);
                        if (IsOrthogonal()) {
                            route.A9p(0);
                        }
                    }
                    route.u53w();
                }
                else {
                    // Remaining styles get a straight connector from the root's I0G/s0Q point to
                    // the child's, with all bends removed.
                    edge.ClearBends();
                    D0e childShape = D07(child);
                    double rootX = shape.I0G();
                    double rootY = shape.s0Q();
                    double childX = childShape.I0G();
                    double childY = childShape.s0Q();
                    childShape.q0x(rootX, rootY, childX, childY);
                }
            }
            shape.gIY(M0R);
            AdjustParentConnector(localRoot, a, shape);
            return shape;
        }

        /// <summary>
        /// True as soon as any outgoing edge has a label box with positive width and height; false
        /// without a label map, without labels or with only zero-sized boxes.
        /// </summary>
        private static bool HasNonEmptyEdgeLabels(Node node, LayoutGraph graph) {
            IMapper<Edge, EQJ[]> labelMap = graph.Context.GetItemData(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            if (labelMap == null) {
                return false;
            }
            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
                EQJ[] labels = labelMap[edge];
                if (labels != null) {
                    for (int i = 0; i < labels.Length; i++) {
                        OrientedRectangle box = labels[i].DQa;
                        if (box.Width > 0 && box.Height > 0) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Anchor-to-anchor distance: the upper layer's trailing extent, the lower layer's leading
        /// extent, one minimum gap per index step and both extents of every layer in between. E.g.
        /// from index 1 (trailing 10) to index 3 (leading 8), with gap 40 and a middle layer of
        /// extents 5 and 5: 10 + 8 + 80 + 10 = 108.
        /// </summary>
        private double GetLayerDistance(AlignedLayer from, AlignedLayer to) {
            double distance = from.d51Y() + to.O51u() + (to.Y51A() - from.Y51A()) * GetMinLayerDistance();
            AlignedLayers layers = from.F51E();
            for (int i = from.Y51A() + 1; i < to.Y51A(); i++) {
                AlignedLayer layer = layers.t5YC(i);
                distance += layer.d51Y() + layer.O51u();
            }
            return distance;
        }
        /// <summary>
        /// Only the Orthogonal style counts; the polyline router style does not.
        /// </summary>
        private bool IsOrthogonal() {
            return ph0 == LevelAlignedSubtreePlacerRoutingStyle.Orthogonal;
        }
        /// <summary>
        /// Does nothing for the polyline router style or for a node without an incoming edge.
        /// Otherwise it calls the connector methods picked by the parent connector direction and
        /// the side of the node's port candidate, then refreshes the shape with n0n.
        /// </summary>
        private void AdjustParentConnector(Node node, ParentConnectorDirection direction, D0e shape) {
            if (ph0 == LevelAlignedSubtreePlacerRoutingStyle.PolylineRouterStyle) {
                return;
            }

            if (node.FirstInEdge == null) {
                return;
            }
            LayoutPortCandidate candidate = z0X(node);
            OrthogonalBoundedRoute.TwoShapeRoute connector = e02(node, shape);
            switch (direction) {
                // A Top port gets no calls in this direction; each other side gets its own.
                case ParentConnectorDirection.Up: {
                        if (candidate.Side == PortSides.Right) {
                            connector.a9h(0, true);
                        }
                        else if (candidate.Side == PortSides.Bottom) {
                            connector.h96(0, true);
                            connector.E9F(0, true);
                        }
                        else if (candidate.Side == PortSides.Left) {
                            connector.E9F(0, true);
                        }
                    }
                    break;
                case ParentConnectorDirection.Right: {
                        if (candidate.Side == PortSides.Top) {
                            connector.s9I(1, true);
                        }
                        else if (candidate.Side == PortSides.Bottom) {
                            connector.h96(0, true);
                        }
                        else if (candidate.Side == PortSides.Left) {
                            connector.E9F(0, true);
                            connector.s9I(1, true);
                        }
                    }
                    break;
                case ParentConnectorDirection.Down: {
                        if (candidate.Side == PortSides.Top) {
                            connector.s9I(0, true);
                            connector.E9F(1, true);
                        }
                        else if (candidate.Side == PortSides.Right) {
                            connector.a9h(1, true);
                        }
                        else if (candidate.Side == PortSides.Bottom) {
                            connector.h96(0, true);
                            connector.E9F(1, true);
                        }
                        else if (candidate.IsOnSide(PortSides.Left)) {
                            connector.E9F(1, true);
                        }
                    }
                    break;
                case ParentConnectorDirection.Left: {
                        if (candidate.Side == PortSides.Top) {
                            connector.s9I(0, true);
                        }
                        else if (candidate.Side == PortSides.Right) {
                            connector.a9h(0, true);
                            connector.s9I(1, true);
                        }
                        else if (candidate.Side == PortSides.Bottom) {
                            connector.h96(0, true);
                        }
                    }
                    break;
            }
            shape.n0n();
        }
        [CanBeNull]
        public override ISubtreePlacerProcessor CreateProcessor([NotNull]TreeLayout treeLayout, [NotNull]LayoutGraph graph, [NotNull]Node currentRoot) {
            ISubtreePlacerProcessor processor;
            if (BhV) {
                F5Ya layeredProcessor = new F5Ya(this, treeLayout, graph, currentRoot);
                layeredProcessor.n5Yt(Vhq);
                processor = layeredProcessor;
            }
            else {
                z5YS subtreeProcessor = new z5YS(this, treeLayout, graph, currentRoot);
                subtreeProcessor.j5YJ(Vhq);
                processor = subtreeProcessor;
            }
            return processor;
        }

        /// <summary>
        /// Non-orthogonal styles return Vhf. For orthogonal routing, the gap is raised by one when
        /// Vhf * vhh - Vhq falls in [0, 0.5); the defaults give 40 * 0.5 - 20 = 0, so 41 is
        /// returned.
        /// </summary>
        private double GetMinLayerDistance() {
            if (ph0 != LevelAlignedSubtreePlacerRoutingStyle.Orthogonal) {
                return Vhf;
            }
            double remainder = Vhf * vhh - Vhq;
            if (remainder >= 0.0 && remainder < 0.5) {
                return Vhf + 1.0;
            }
            return Vhf;
        }

        /// <summary>
        /// Builds a node's shape as the tree layout would, via ModifyNodeShape. When labels are
        /// considered, it first pads the shape for edge labels with the values 2 and 5. The result
        /// is wrapped with the given matrix, and the layer processors use it to measure extents
        /// before any placement.
        /// </summary>
        internal static D0e aha(Node node, LayoutGraph graph, TreeLayout treeLayout, FramedSubtreePlacerBase.PlacerMatrix matrix) {
            TreeLayout.SubtreeShape nodeShape = treeLayout.ModifyNodeShape(node, treeLayout.CreateDefaultSubtreeShape(node));
            if (treeLayout.ConsiderLabels()) {
                SubtreeShapePadding labelPlacer = new SubtreeShapePadding(node, graph);
                ParentConnectorDirection direction = treeLayout.GetParentDirectionMapper()[node];
                labelPlacer.PadEdgeLabels(nodeShape, direction, 2d, 5d, treeLayout.GetLabelBoundsCollector(), treeLayout.GetEdgeLabelProxies(), treeLayout.GetReversedEdgeMap());
            }
            return new D0e(matrix, nodeShape);
        }

        /// <summary>
        /// Graph-context key for the node-to-layer map shared by the processors' PreProcess,
        /// PlaceSubtreeCore and PostProcess.
        /// </summary>
        [NotNull]
        internal static readonly NodeDataKey<AlignedLayer> kh9 = bXdP.UXX1;

        /// <summary>
        /// Assigns layers by depth below the current root, walking on only through nodes whose
        /// placer is a LevelAlignedSubtreePlacer with the same key.
        /// </summary>
        internal sealed class z5YS : ISubtreePlacerProcessor {
            internal z5YS(LevelAlignedSubtreePlacerImpl placer, TreeLayout treeLayout, LayoutGraph graph, Node root) {
                this.placer = placer;
                this.treeLayout = treeLayout;
                this.graph = graph;
                this.root = root;
            }

            public void PreProcess(IMapper<Node, ISubtreePlacer> subtreeMapping, IMapper<Node, ITreeLayoutPortAssigner> portCandidateMapping, IMapper<Node, Comparison<Edge>> comparators) {
                IMapper<Node, AlignedLayer> distanceMap = graph.Context.GetItemData(LevelAlignedSubtreePlacerImpl.kh9);
                // A processor of an enclosing root already gave this root a layer, so that
                // assignment is kept.
                if (distanceMap != null && distanceMap[root] != null) {
                    return;
                }
                // Only a map created here is remembered, so PostProcess never disposes a map
                // another processor registered.
                if (distanceMap == null) {
                    createdLayerMap = graph.CreateNodeDataMap<AlignedLayer>();
                    distanceMap = createdLayerMap;
                    graph.Context.AddItemData(LevelAlignedSubtreePlacerImpl.kh9, distanceMap);
                }
                y5YD(distanceMap, subtreeMapping);
            }

            /// <summary>
            /// Each node goes to the layer after its parent's, created on demand. A child is queued
            /// only after its parent's layer is recorded, which the lookup needs. Nodes under
            /// another placer or key still get a layer, but their children are not visited.
            /// </summary>
            internal AlignedLayers y5YD(IMapper<Node, AlignedLayer> layerMap, IMapper<Node, ISubtreePlacer> subtreeMapping) {
                AlignedLayers layers = new AlignedLayers(placer, graph);
                layers.Y512(D5Yw());

                YList<Node> queue = new YList<Node>();
                queue.Add(root);
                while (queue.Count > 0) {
                    Node node = queue.Pop();

                    AlignedLayer layer;
                    // Only the root reaches this branch from the queue, because queued children
                    // always have an incoming edge; W5YB(0) would throw if layer 0 already
                    // existed.
                    if (node == root || node.FirstInEdge == null) {
                        layer = layers.W5YB(0);
                    }
                    else {
                        Node parent = node.FirstInEdge.Source;
                        var parentLayer = layerMap[parent];
                        layer = parentLayer.n513();
                    }

                    D0e nodeShape = LevelAlignedSubtreePlacerImpl.aha(node, graph, treeLayout, placer.j01);
                    layer.q51N(node, nodeShape, placer.j01);

                    layerMap[node] = layer;

                    var subtreePlacer = GetSubtreePlacer(subtreeMapping, node);
                    if (subtreePlacer is LevelAlignedSubtreePlacer && placer.RhF.Equals(((LevelAlignedSubtreePlacer)subtreePlacer).hhG)) {
                        for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
                            Node child = edge.Target;
                            queue.Add(child);
                        }
                    }
                }
                return layers;
            }

            /// <summary>
            /// Nodes without their own placer fall back to the layout's default placer.
            /// </summary>
            private ISubtreePlacer GetSubtreePlacer(IMapper<Node, ISubtreePlacer> subtreeMapping, Node node) {
                ISubtreePlacer subtreePlacer = subtreeMapping[node];
                if (subtreePlacer == null) {
                    return treeLayout.DefaultSubtreePlacer;
                }
                return subtreePlacer;
            }

            public void PostProcess() {
                // Only a map this processor created is disposed and removed from the context.
                if (createdLayerMap != null) {
                    graph.DisposeDataMap<AlignedLayer>(createdLayerMap);
                    graph.Context.Remove<AlignedLayer>(LevelAlignedSubtreePlacerImpl.kh9);
                    createdLayerMap = null;
                }
            }

            public double D5Yw() {
                return spacing;
            }

            public void j5YJ(double value) {
                spacing = value;
            }

            private readonly TreeLayout treeLayout;
            private readonly LayoutGraph graph;
            private readonly Node root;
            private IMapper<Node, AlignedLayer> createdLayerMap;
            private double spacing;
            private readonly LevelAlignedSubtreePlacerImpl placer;
        }

        /// <summary>
        /// Assigns layers counted from the bottom: every leaf goes to the last layer, so leaves of
        /// all depths line up, and each inner node takes the index just below its smallest child
        /// index.
        /// </summary>
        internal sealed class F5Ya : ISubtreePlacerProcessor {
            internal F5Ya(LevelAlignedSubtreePlacerImpl placer, TreeLayout treeLayout, LayoutGraph graph, Node root) {
                this.placer = placer;
                this.treeLayout = treeLayout;
                this.graph = graph;
                this.root = root;
                // Depth info is computed once and cached on the tree layout; the layer count is
                // the subtree depth of the graph's root.
                if (treeLayout.cBn == null) {
                    SubtreeDepthInfo depthInfo = new SubtreeDepthInfo(graph);
                    this.treeLayout.cBn = depthInfo;
                    globalRoot = depthInfo.m51D;
                    layerCount = depthInfo.C51S[globalRoot];
                }
            }

            public void PreProcess(IMapper<Node, ISubtreePlacer> subtreeMapping, IMapper<Node, ITreeLayoutPortAssigner> portCandidateMapping, IMapper<Node, Comparison<Edge>> comparators) {
                IMapper<Node, AlignedLayer> distanceMap = graph.Context.GetItemData(LevelAlignedSubtreePlacerImpl.kh9);
                if (distanceMap != null && distanceMap[root] != null) {
                    return;
                }
                if (distanceMap == null) {
                    createdLayerMap = graph.CreateNodeDataMap<AlignedLayer>();
                    distanceMap = createdLayerMap;
                    graph.Context.AddItemData(LevelAlignedSubtreePlacerImpl.kh9, createdLayerMap);
                }
                s5Y9(distanceMap);
            }
            internal AlignedLayers s5Y9(IMapper<Node, AlignedLayer> layerMap) {
                AlignedLayers layers = new AlignedLayers(placer, graph);

                layers.Y512(e5Yc());

                // Every layer is created up front in index order, as W5YB requires.
                AlignedLayer[] layerArray = new AlignedLayer[layerCount];
                for (int i = 0; i < layerCount; i++) {
                    layerArray[i] = layers.W5YB(i);
                }

                // The directed search adds each finished node at the front, giving reverse
                // postorder; reversing it yields postorder, so every child has a layer before its
                // parent is handled.
                YList<Node> nodes = new YList<Node>();
                if (!graph.IsEmpty) {
                    NodeCollector collector = new NodeCollector(nodes);
                    collector.SetDirected(true);
                    collector.Start(graph, root);
                }
                nodes.Reverse();

                foreach (var node in nodes) {
                    AlignedLayer layer;
                    if (node == globalRoot) {
                        layer = layerArray[0];
                    }
                    else if (node.OutDegree == 0) {
                        layer = layerArray[layerCount - 1];
                    }
                    else {
                        int minChildLayer = int.MaxValue;
                        foreach (var child in node.Successors) {
                            AlignedLayer childLayer = layerMap[child];
                            if (childLayer.Y51A() < minChildLayer) {
                                minChildLayer = childLayer.Y51A();
                            }
                        }
                        // E.g. children in layers 3 and 5 put the node in layer 2.
                        layer = layerArray[minChildLayer - 1];
                    }

                    D0e nodeShape = LevelAlignedSubtreePlacerImpl.aha(node, graph, treeLayout, placer.j01);
                    layer.q51N(node, nodeShape, placer.j01);
                    layerMap[node] = layer;
                }

                return layers;
            }

            public void PostProcess() {
                if (createdLayerMap != null) {
                    graph.DisposeDataMap<AlignedLayer>(createdLayerMap);
                    graph.Context.Remove<AlignedLayer>(LevelAlignedSubtreePlacerImpl.kh9);
                    createdLayerMap = null;
                }
            }

            public double e5Yc() {
                return spacing;
            }

            public void n5Yt(double value) {
                spacing = value;
            }

            /// <summary>
            /// Collects nodes in finishing order of a directed depth-first search, each one
            /// prepended.
            /// </summary>
            private sealed class NodeCollector : DepthFirstSearch {
                public NodeCollector(YList<Node> nodes) {
                    this.nodes = nodes;
                }

                protected override void FinishNode(Node a, int b, int c) {
                    nodes.AddFirst(a);
                }

                private readonly YList<Node> nodes;
            }

            private readonly TreeLayout treeLayout;
            private readonly LayoutGraph graph;
            private readonly Node globalRoot;
            private readonly Node root;
            private IMapper<Node, AlignedLayer> createdLayerMap;
            private readonly int layerCount;
            private double spacing;
            private readonly LevelAlignedSubtreePlacerImpl placer;
        }

        /// <summary>
        /// Ordered list of layers; a layer can only be appended at the next free index.
        /// </summary>
        internal sealed class AlignedLayers {
            internal AlignedLayers(LevelAlignedSubtreePlacerImpl placer, LayoutGraph graph) {
                this.placer = placer;
                layers = new List<AlignedLayer>();
                this.graph = graph;
            }

            /// <summary>
            /// Throws unless index equals the current count, e.g. with layers 0 and 1 only index 2
            /// succeeds; new layers take Sht as their anchor ratio.
            /// </summary>
            internal AlignedLayer W5YB(int index) {
                if (layers.Count != index) {
                    throw new InvalidOperationException(
                        "Cannot try to create layer with index " +
                        index.ToString() +
                        ". " + "First create layer " +
                        layers.Count.ToString()
                        );
                }
                AlignedLayer layer = new AlignedLayer(index, this);
                layer.B51x(placer.Sht);
                layers.Add(layer);
                return layer;
            }

            /// <summary>
            /// Returns null for an index past the last layer.
            /// </summary>
            internal AlignedLayer t5YC(int index) {
                if (layers.Count > index) {
                    return layers[index];
                }
                return null;
            }

            /// <summary>
            /// Returns an existing layer or appends one; for an index more than one past the end
            /// W5YB throws.
            /// </summary>
            internal AlignedLayer m5Y4(int index) {
                if (layers.Count <= index) {
                    return W5YB(index);
                }
                return layers[index];
            }

            internal LayoutGraph t51d() {
                return graph;
            }

            internal double b51W() {
                return spacing;
            }

            internal void Y512(double value) {
                spacing = value;
            }

            private readonly IList<AlignedLayer> layers;
            private readonly LayoutGraph graph;
            private double spacing;
            private readonly LevelAlignedSubtreePlacerImpl placer;
        }

        /// <summary>
        /// Holds a layer's nodes and the largest distances any of their shapes reach before
        /// (leading) and after (trailing) the layer's anchor line.
        /// </summary>
        internal sealed class AlignedLayer {
            internal AlignedLayer(int index, AlignedLayers layers) {
                nodes = new YList<Node>();
                this.layers = layers;
                this.index = index;
            }

            internal void q51N(Node node, D0e shape, FramedSubtreePlacerBase.PlacerMatrix matrix) {
                nodes.Add(node);
                UpdateExtents(node, shape, matrix, 0.0, 0.0);
            }

            /// <summary>
            /// E.g. anchor 30, shape d0T 10 and s0i 50 give leading 20 and trailing 20; extents
            /// start at 0 and only grow.
            /// </summary>
            private void UpdateExtents(Node node, D0e shape, FramedSubtreePlacerBase.PlacerMatrix matrix, double extraLeading, double extraTrailing) {
                gpy box = new gpy(matrix.z5l6(), node.Layout);
                double anchor = box.tpO() + box.Height * s51M();
                double leading = anchor - shape.d0T() + extraLeading;
                double trailing = shape.s0i() - anchor + extraTrailing;
                if (leading > O51u()) {
                    SetLeadingExtent(leading);
                }
                if (trailing > d51Y()) {
                    SetTrailingExtent(trailing);
                }
            }

            /// <summary>
            /// Like q51N but rebuilds the node's shape and adds extra leading and trailing space,
            /// without adding the node to the layer.
            /// </summary>
            internal void z51m(Node node, TreeLayout treeLayout, FramedSubtreePlacerBase.PlacerMatrix matrix, double extraLeading, double extraTrailing) {
                LayoutGraph graph = layers.t51d();
                var shape = LevelAlignedSubtreePlacerImpl.aha(node, graph, treeLayout, matrix);
                UpdateExtents(node, shape, matrix, extraLeading, extraTrailing);
            }

            public double d51Y() {
                return trailingExtent;
            }

            private void SetTrailingExtent(double value) {
                trailingExtent = value;
            }

            public double O51u() {
                return leadingExtent;
            }

            private void SetLeadingExtent(double value) {
                leadingExtent = value;
            }

            internal int Y51A() {
                return index;
            }

            internal AlignedLayers F51E() {
                return layers;
            }

            public double s51M() {
                return anchorRatio;
            }

            public void B51x(double value) {
                anchorRatio = value;
            }

            /// <summary>
            /// Next layer, appended if it does not exist yet.
            /// </summary>
            internal AlignedLayer n513() {
                return F51E().m5Y4(index + 1);
            }

            private readonly int index;
            private readonly AlignedLayers layers;
            private readonly YList<Node> nodes;
            private double trailingExtent;
            private double leadingExtent;
            private double anchorRatio;
        }

        /// <summary>
        /// Root of the graph and subtree depth of every node, as computed by TreeAlgorithms.
        /// </summary>
        internal sealed class SubtreeDepthInfo {
            internal SubtreeDepthInfo(LayoutGraph graph) {
                C51S = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
                m51D = TreeAlgorithms.GetRoot(graph);
                TreeAlgorithms.GetSubtreeDepths(graph, C51S);
            }

            internal IMapper<Node, int> C51S;
            internal Node m51D;
        }
    }
}
