/*
 * Lays out a tree top-down: each subtree's outline is kept as a left and a right contour with one
 * entry per level, sibling subtrees are packed side by side from these contours bottom-up, and x
 * positions are then handed down from the root. ApplyLayout runs the stage stack around vpH. vpH
 * roots the graph, sorts out-edges, then calls CalculateOffsets, rp9 and AssignCoordinates in that
 * order, and finally reverses each edge that GetTreeEdges returned. The fields tree, rootedTree
 * and offsets are set by vpH and read by the helpers, so those helpers only work inside a vpH run.
 * Y positions come from per-level bands, and ports and, for routing style EFe, bus bends are set
 * last.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
    internal class ContourTreeLayout : ILayoutAlgorithm
    {
        /// <summary>
        /// Shares the data key of TreeLayout.SelectedRootDataKey; vpH asks FindSelectedRoot with
        /// this key first and falls back to TreeAlgorithms.GetRoot only when that gives null.
        /// </summary>
        public static readonly NodeDataKey<bool> YFL = TreeLayout.SelectedRootDataKey;

        private RootedTree rootedTree;

        private LayoutGraph tree;

        private readonly LayoutStageStack stageStack = new LayoutStageStack();

        /// <summary>
        /// Orders each node's out-edges before layout; this order is the left-to-right order of
        /// children in CalculateOffsets and of the spread ports in AssignCoordinates. When it is
        /// null the existing order is kept.
        /// </summary>
        internal System.Collections.Generic.IComparer<Edge> eFy;

        /// <summary>
        /// Minimum horizontal gap between the contours of neighbouring sibling subtrees, at every
        /// level they share.
        /// </summary>
        private double siblingDistance = 20.0;

        /// <summary>
        /// Vertical gap between the bottom of one level band and the top of the next, unless the
        /// bus distances under routing style EFe ask for more.
        /// </summary>
        private double levelDistance = 40.0;

        /// <summary>
        /// Read only under routing style EFe, where this and busDistanceToChild can widen the level
        /// gap and set the height of the bus.
        /// </summary>
        private double busDistanceToParent = 20.0;

        private double busDistanceToChild = 20.0;

        /// <summary>
        /// Per-node contour data; it is created and disposed within each vpH run, filled by
        /// CalculateOffsets and read by rp9.
        /// </summary>
        private IMapper<Node, NodeOffset> offsets;

        private TreePortStyle portStyle;

        private gFu routingStyle;

        public ContourTreeLayout()
        {
            eFy = System.Collections.Generic.Comparer<Edge>.Create(TreeRootHelpers.ByTargetPosition());
        }

        [zaldaNia.Annotations.NotNull]
        public LayoutStageStack Gph => stageStack;

        public TreePortStyle UpV() => portStyle;

        public void ypp(TreePortStyle value) => portStyle = value;

        public gFu Jpf() => routingStyle;

        public void cp0(gFu value) => routingStyle = value;

        public double rpZ() => siblingDistance;

        public void mps(double value) => siblingDistance = value;

        public double ppB() => levelDistance;

        public void vpC(double value) => levelDistance = value;

        public double tpz() => busDistanceToParent;

        public void HFd(double value) => busDistanceToParent = value;

        public double AF2() => busDistanceToChild;

        public void hFg(double value) => busDistanceToChild = value;

        public void ApplyLayout(LayoutGraph graph)
        {
            LayoutStageStack.LinkCoreLayouts(Gph.Stack, vpH).ApplyLayout(graph);
        }

        protected internal void vpH(LayoutGraph graph)
        {
            // Rejects non-tree input before the graph is changed in any way.
            if (!TreeAlgorithms.IsTree(graph, false)) {
                throw new System.ArgumentException("Graph is not a tree");
            }

            Node root = TreeRootHelpers.FindSelectedRoot(graph, YFL) ?? TreeAlgorithms.GetRoot(graph);
            // Only a TargetNodeTypeEdgeComparer is given the root; any other comparer is used as
            // it is.
            var mediator = eFy as TargetNodeTypeEdgeComparer;
            if (mediator != null) {
                mediator.ksM(root);
            }

            // Each edge returned here is reversed again at the end of this method, in the order
            // they are popped.
            var reversedEdges = TreeAlgorithms.GetTreeEdges(graph, root);
            tree = graph;
            rootedTree = new RootedTree(graph, root);
            foreach (Edge edge in graph.Edges) {
                edge.ResetPath(true);
            }

            offsets = graph.CreateNodeDataMap<NodeOffset>();
            // On an empty graph no positions are computed, but the returned edges are still
            // reversed and the map is still disposed.
            if (!graph.IsEmpty) {
                // Order matters: sorting fixes the child order, CalculateOffsets needs every
                // child's contour before its parent's, rp9 needs all Distance values, and
                // AssignCoordinates reads final x positions for its bends.
                SortOutEdges();
                CalculateOffsets(root);
                rp9(rootedTree);
                AssignCoordinates(rootedTree);
            }

            while (reversedEdges.tRP != 0) {
                Edge reversedEdge = reversedEdges.Pop();
                graph.ReverseEdge(reversedEdge);
            }

            graph.DisposeDataMap(offsets);
        }

        private void SortOutEdges()
        {
            if (eFy != null) {
                foreach (Node node in tree.Nodes) {
                    node.SortOutEdges(eFy.Compare);
                }
            }
        }

        /// <summary>
        /// Sets y by level, then port offsets by port style, then bus bends for routing style EFe.
        /// The bends use port locations, so x must already have been set by rp9.
        /// </summary>
        private void AssignCoordinates(RootedTree levelGraph)
        {
            YList<Node>[] nodesPerLevel = GetNodesPerLevel(levelGraph);
            double tempMax;
            Node node;

            // get max height for each level
            double[] maxHeights = new double[nodesPerLevel.Length];
            for (int i = 0; i < nodesPerLevel.Length; i++) {
                YList<Node> nodes = nodesPerLevel[i];
                tempMax = 0.0;
                foreach (Node currentNode in nodes) {
                    node = currentNode;
                    tempMax = System.Math.Max(tempMax, node.Layout.Height);
                }

                maxHeights[i] = tempMax;
            }

            // determine y offset of root
            double childDistance = Jpf() == gFu.EFe ? System.Math.Max(ppB(), tpz() + AF2()) : ppB();
            // Starting one gap above zero makes the band of level 0 start at y = 0.
            double y = -childDistance;

            // calculate y coords for each level
            for (int i = 0; i < nodesPerLevel.Length; i++) {
                // y is the bottom of level i's band. Example: gap 40 and heights 30 and 20 give y
                // = 30 with centre 15 for level 0, then y = 90 with centre 80 for level 1.
                y += childDistance + maxHeights[i];
                foreach (Node currentNode in nodesPerLevel[i]) {
                    node = currentNode;
                    // Every node of a level is centred on the middle of the band, so shorter nodes
                    // sit in the middle of it.
                    node.Layout.SetCenter(node.Layout.CenterX, y - (maxHeights[i] / 2));
                }
            }

            // reset node port offsets
            if (UpV() == TreePortStyle.dF8) {
                // Source port at the bottom centre of the parent and target port at the top centre
                // of the child, both as offsets from the node centres.
                foreach (Edge edge in tree.Edges) {
                    NodeLayout daddyLayout = edge.Source.Layout;
                    edge.SourcePortOffset = new zaldaNia.Geometry.PointD(0, daddyLayout.Height / 2);
                    NodeLayout childLayout = edge.Target.Layout;
                    edge.TargetPortOffset = new zaldaNia.Geometry.PointD(0, -childLayout.Height / 2);
                }
            } else if (UpV() == TreePortStyle.zFP) {
                foreach (Node node2 in tree.Nodes) {
                    if (node2.OutDegree > 0) {
                        // Example: width 60 with 3 children gives delta 20 and source x offsets of
                        // -20, 0 and 20.
                        double delta = node2.Layout.Width / node2.OutDegree;
                        double xoffset = -node2.Layout.Width / 2 + delta / 2;
                        // Walks the out-edges in their sorted order, so the ports spread left to
                        // right in child order.
                        for (Edge edge = node2.FirstOutEdge; edge != null; edge = edge.Next) {
                            edge.SourcePortOffset = new zaldaNia.Geometry.PointD(xoffset, node2.Layout.Height / 2);
                            edge.TargetPortOffset = new zaldaNia.Geometry.PointD(0, -edge.Target.Layout.Height / 2);
                            xoffset += delta;
                        }
                    }
                }
            }

            if (Jpf() == gFu.EFe) {
                // reset bends
                double bendoffset = AF2() + (childDistance - tpz() - AF2()) / 2;
                // The bottom of level 0's band, matching the band loop above.
                y = maxHeights[0];
                for (int i = 0; i < nodesPerLevel.Length - 1; i++) {
                    YList<Node> nodes = nodesPerLevel[i];
                    // ybend is the top of the next level's band.
                    double ybend = y + childDistance;
                    foreach (Node currentNode in nodes) {
                        node = currentNode;
                        // Only nodes with two or more children get a bus; an edge to an only child
                        // keeps just its ports.
                        if (node.OutDegree > 1) {
                            foreach (Edge edge in node.OutEdges) {
                                // Two bends at the same height, under the source port and above
                                // the target port, form the horizontal bus segment.
                                edge.AddBend(edge.SourcePortLocation.X, ybend - bendoffset, null, RelativePosition.After);
                                edge.AddBend(edge.TargetPortLocation.X, ybend - bendoffset, null, RelativePosition.After);
                            }
                        }
                    }

                    y = ybend + maxHeights[i + 1];
                }
            }
        }

        /// <summary>
        /// Depth-first walk from ksU that puts each node into the list for its depth. The order
        /// inside a list follows the stack, not the left-to-right order, and AssignCoordinates only
        /// needs membership. The array has WsH() slots, so every depth reached must be a valid
        /// index into it.
        /// </summary>
        private YList<Node>[] GetNodesPerLevel(RootedTree graph)
        {
            var nodesPerLevel = new YList<Node>[graph.WsH()];
            for (int i = 0; i < nodesPerLevel.Length; i++) {
                nodesPerLevel[i] = new YList<Node>();
            }

            IMapper<Node, int> levelMap = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            Node aktRoot = graph.ksU();
            int maxLevel = 0;
            levelMap[aktRoot] = maxLevel;
            nodesPerLevel[maxLevel].AddLast(aktRoot);
            var stack = new YList<object>();
            stack.Push(aktRoot);
            while (stack.tRP != 0) {
                Node level = (Node)stack.Pop();
                int l = levelMap[level];
                if (l > maxLevel) {
                    maxLevel = l;
                }

                foreach (Node child in level.Successors) {
                    int childLevel = l + 1;
                    levelMap[child] = childLevel;
                    nodesPerLevel[childLevel].AddLast(child);
                    stack.Push(child);
                }
            }

            return nodesPerLevel;
        }

        /// <summary>
        /// Top-down pass that keeps y: the root is put at x = 0 and each child at its parent's x
        /// plus its own Distance. A parent's x is set before it is pushed, so its children always
        /// read a final value. CalculateOffsets must have run first.
        /// </summary>
        public void rp9(RootedTree graph)
        {
            var todo = new YList<object>();
            Node root = graph.ksU();
            if (root != null) {
                todo.Push(root);
                root.Layout.SetCenter(0, root.Layout.CenterY);
            }

            while (todo.tRP != 0) {
                Node parent = (Node)todo.Pop();
                foreach (Node child in parent.Successors) {
                    NodeOffset offset = offsets[child];
                    child.Layout.SetCenter(parent.Layout.CenterX + offset.Distance, child.Layout.CenterY);
                    todo.Push(child);
                }
            }
        }

        private void CalculateOffsets(Node root)
        {
            var todo = new YList<Node>();
            if (root != null) {
                todo.Add(root);
            }

            IMapper<Node, bool> visited = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
            while (todo.tRP != 0) {
                Node treeNode = todo.First;
                if (visited[treeNode]) {
                    todo.Pop();
                    // When BsT holds, the contour is just the node's own half width on both sides.
                    if (rootedTree.BsT(treeNode)) {
                        offsets[treeNode] = new NodeOffset(treeNode);
                    } else {
                        var children = new YList<Node>(treeNode.GetSuccessorCursor());
                        // The new contour starts from the first child's own lists, not copies, so
                        // later appends and edits also show in that child's contour.
                        NodeOffset offset = offsets[children.First];
                        var newOffset = new NodeOffset(offset.Left, offset.Right, 0);
                        if (children.Count == 1) {
                            // An only child sits straight under its parent with Distance 0.
                            newOffset.Left.AddFirst(new Offset(treeNode.Layout.Width / 2.0, 0));
                            newOffset.Right.AddFirst(new Offset(treeNode.Layout.Width / 2.0, 0));
                            offsets[treeNode] = newOffset;
                        } else {
                            Node oldchild = children.First;
                            offset = offsets[oldchild];
                            // Each further child is packed to the right of everything placed so
                            // far. Distances are relative to the first child's centre, because the
                            // accumulated right contour is too.
                            foreach (Node child in children) {
                                if (!child.Equals(children.First)) {
                                    offset = offsets[child];
                                    ICursor<Offset> c1 = newOffset.Right.GetCursor();
                                    ICursor<Offset> c2 = offset.Left.GetCursor();
                                    double min = int.MaxValue;
                                    double c2Size = 0;
                                    double c1Size = 0;
                                    // Both contours are walked level by level. The summed shifts
                                    // give each level's outermost centre, and min is the smallest
                                    // gap between the accumulated right side and the new child's
                                    // left side.
                                    while (c1.Ok && c2.Ok) {
                                        Offset range1 = c1.Current;
                                        c1.Next();
                                        Offset range2 = c2.Current;
                                        c2.Next();
                                        c1Size += range1.Shift;
                                        c2Size += range2.Shift;
                                        min = System.Math.Min(min, c2Size - c1Size - range1.HalfWidth - range2.HalfWidth);
                                    }

                                    // Example: leaf widths 40 and 20 with a sibling distance of 20
                                    // give min = 0 - 0 - 20 - 10 = -30 and Distance = 50, so the
                                    // boxes end 20 apart.
                                    offset.Distance = rpZ() - min;
                                    c2Size += offset.Distance;
                                    Offset firstRange = offset.Right.First;
                                    // Every contour's first entry has shift 0, so setting it to
                                    // Distance makes this child's right contour relative to the
                                    // first child.
                                    firstRange.Shift = offset.Distance;
                                    // The accumulated side is deeper, so its remaining levels go
                                    // under the new child's right contour, which becomes the new
                                    // right side.
                                    if (c1.Ok && !c2.Ok) {
                                        // plus bridges the new child's deepest right position to
                                        // the old contour, and only for the first appended entry;
                                        // later entries keep their relative shifts.
                                        double plus = c1Size - SumShifts(offset.Right);
                                        while (c1.Ok) {
                                            Offset range1 = c1.Current;
                                            c1.Next();
                                            offset.Right.AddLast(new Offset(range1.HalfWidth, range1.Shift + plus));
                                            plus = 0;
                                        }
                                    } else if (!c1.Ok && c2.Ok) {
                                        double xmin = SumShifts(newOffset.Left);
                                        xmin = c2Size - xmin;
                                        while (c2.Ok) {
                                            Offset range2 = c2.Current;
                                            c2.Next();
                                            newOffset.Left.AddLast(new Offset(range2.HalfWidth, range2.Shift + xmin));
                                            xmin = 0;
                                        }
                                    }

                                    newOffset.Right = offset.Right;
                                    offsets[treeNode] = newOffset;
                                }
                            }

                            {
                                // offset now belongs to the last child, so half its Distance
                                // recentres every child on the parent; in the example the
                                // Distances become -25 and 25. Only first entries change, because
                                // deeper shifts are relative.
                                double delta = -offset.Distance / 2;
                                foreach (Node child in children) {
                                    offset = offsets[child];
                                    offset.Distance += delta;
                                    Offset firstRange = offset.Right.First;
                                    firstRange.Shift += delta;
                                    firstRange = offset.Left.First;
                                    firstRange.Shift += delta;
                                }

                                // The parent's own width goes on top with shift 0, so every
                                // contour still starts with a shift of 0.
                                newOffset.Left.AddFirst(new Offset(treeNode.Layout.Width / 2.0, 0));
                                newOffset.Right.AddFirst(new Offset(treeNode.Layout.Width / 2.0, 0));
                            }
                        }
                    }
                } else {
                    Node currentNode = todo.First;
                    foreach (Node aktChild in currentNode.Successors) {
                        todo.Push(aktChild);
                    }

                    visited[currentNode] = true;
                }
            }
        }

        /// <summary>
        /// The total of the shifts is the centre of the deepest entry relative to the top of the
        /// contour.
        /// </summary>
        private double SumShifts(YList<Offset> ranges)
        {
            double size = 0;
            foreach (Offset range in ranges) {
                size += range.Shift;
            }

            return size;
        }

        /// <summary>
        /// One contour entry: a half width at one level and the shift of its centre from the entry
        /// above.
        /// </summary>
        internal class Offset
        {
            internal double HalfWidth;

            internal double Shift;

            internal Offset(double halfwidth, double offset)
            {
                HalfWidth = halfwidth;
                Shift = offset;
            }

            public override string ToString() => "{offset:" + Shift + " hw:" + HalfWidth + "}";
        }

        /// <summary>
        /// A subtree's contour together with the horizontal Distance of the subtree root from its
        /// parent's centre, which rp9 reads.
        /// </summary>
        internal class NodeOffset
        {
            internal double Distance;

            internal YList<Offset> Right;

            internal YList<Offset> Left;

            internal NodeOffset()
                : this(new YList<Offset>(), new YList<Offset>(), 0)
            {
            }

            internal NodeOffset(Node root)
                : this()
            {
                var range = new Offset(root.Layout.Width / 2.0, 0);
                Left.AddFirst(range);
                range = new Offset(root.Layout.Width / 2.0, 0);
                Right.AddFirst(range);
            }

            internal NodeOffset(YList<Offset> leftChild, YList<Offset> rightChild, double rootOffset)
            {
                Left = leftChild;
                Right = rightChild;
                Distance = rootOffset;
            }

            public override string ToString() => "offset=" + Distance;
        }
    }
}
