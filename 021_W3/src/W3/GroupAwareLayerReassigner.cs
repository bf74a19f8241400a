/*
 * Recomputes the layer of each node in a hierarchical layout so that every group's content stays
 * bracketed between a top and a bottom dummy, while keeping the current layering wherever a
 * constraint can express it. Reassign first saves node and edge order and the current layer lists.
 * While groups are hidden, it adds zero-size dummies per group and optional separator dummies
 * between grid rows, and it turns current layers, group edges, grid cells and user ordering
 * constraints into layer constraints. A constraint-aware topological layerer then assigns new
 * layers, after which the dummies are removed, the context's layers are rebuilt and the saved
 * order is restored. The instance fields carry shared state between the helpers and only hold
 * values during one Reassign call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Keeps per-call state in instance fields, so overlapping Reassign calls on one instance would
    /// share them.
    /// </summary>
    internal sealed class GroupAwareLayerReassigner
    {
        /// <summary>
        /// Returns with no changes when the context holds no GroupingSupport, and after only a
        /// hide/unhide pair when there are no groups or the graph is flat. Otherwise the steps run
        /// in a fixed order: order capture, constraint building while groups are hidden, layering
        /// after UnhideGroups, dummy removal, layer rebuild and order restoration.
        /// </summary>
        public void Reassign(LayoutGraph graph, LayoutGrid grid, HierarchicalLayoutContext context)
        {
            // Captures node and edge order before dummies and edge reversals change it, so the
            // final sort can put everything back.
            GroupAwareLayerReassigner.OrderRestorer orderRestorer = new GroupAwareLayerReassigner.OrderRestorer();
            GroupingSupport data = graph.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
            if (data == null)
            {
                return;
            }
            this.graph = graph;
            this.layoutContext = context;
            data.HideGroups();
            // UnhideGroups is called on this early exit and again before layering below, so it pairs with
            // the HideGroups call above on both paths.
            if (!data.HasGroups || GraphPathHelpers.IsFlat(graph))
            {
                data.UnhideGroups();
                return;
            }
            this.groupTopDummies = graph.CreateNodeDataMap<Node>();
            this.groupBottomDummies = graph.CreateNodeDataMap<Node>();
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            orderRestorer.NodeOrder = graph.CreateNodeDataMap<int>();
            orderRestorer.OutEdgeOrder = graph.CreateEdgeDataMap<int>();
            orderRestorer.InEdgeOrder = graph.CreateEdgeDataMap<int>();
            // The old layer lists are kept so their nodes can be redistributed after the context's
            // layers are replaced; only nodes found in some layer here are put back.
            YList<Node>[] layerNodes = new YList<Node>[layers.Count];
            for (int i = 0; i < layers.Count; i++)
            {
                YList<Node> nodes = layers[i].Nodes;
                layerNodes[i] = nodes;
                foreach (Node node in nodes)
                {
                    // node.Index becomes the node's sort key in CompareNodes.
                    orderRestorer.NodeOrder[node] = node.Index;
                    // Edge positions are counted from 0, separately along each node's out-edge
                    // chain and in-edge chain.
                    int position = 0;
                    for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                    {
                        orderRestorer.OutEdgeOrder[edge] = position;
                        position++;
                    }
                    position = 0;
                    for (Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                    {
                        orderRestorer.InEdgeOrder[edge] = position;
                        position++;
                    }
                }
            }
            StandaloneLayerAssigner layerer = new StandaloneLayerAssigner(new ConstraintIncrementalLayerAssigner(new TopologicalLayerAssigner()));
            // userConstraints is a read-only view of the constraints already on the graph;
            // constraints starts empty and collects every constraint derived here, including the
            // transferred user ones.
            LayoutGraphLayerConstraints userConstraints = LayoutGraphLayerConstraints.CreateReadonlyView(graph);
            LayoutGraphLayerConstraints constraints = LayoutGraphLayerConstraints.CreateEmpty(graph);
            YList<Node> groupDummies = new YList<Node>();
            this.dummyLayers = graph.CreateNodeDataMap<int>();
            // Group dummies come first because ConstrainGroupEdges, CreateColumnDummies and
            // TransferUserConstraints all read the dummy maps or dummyLayers.
            this.CreateGroupDummies(constraints, null, groupDummies);
            this.ConstrainEdges(constraints);
            this.ConstrainGroupEdges(constraints);
            Node[] columnDummies = this.CreateColumnDummies(constraints, grid);
            this.TransferUserConstraints(constraints, userConstraints);
            data.UnhideGroups();
            IMapper<Node, int> layerIds = graph.CreateNodeDataMap<int>();
            YList<Edge> reversedEdges = new YList<Edge>();
            ((IGraphLayerAssigner)layerer).AssignLayers(graph, layerIds, reversedEdges);
            foreach (Edge reversedEdge in reversedEdges)
            {
                // Swaps source and target of each reported edge, using RelativePosition.After with
                // no reference edge at both ends.
                graph.ChangeEdge(reversedEdge, reversedEdge.Target, reversedEdge.Source, null, RelativePosition.After, null, RelativePosition.After);
            }
            // Dummies have done their job once layering is finished and are removed before layer
            // ids are normalized.
            foreach (Node groupDummy in groupDummies)
            {
                graph.Remove(groupDummy);
            }
            if (columnDummies != null)
            {
                foreach (Node columnDummy in columnDummies)
                {
                    graph.Remove(columnDummy);
                }
            }
            IMapper<Node, int> normalizedLayers = graph.CreateNodeDataMap<int>();
            // Fills normalizedLayers from the raw ids and returns the number of layers the context
            // is rebuilt with.
            int layerCount = GivenLayersAssigner.NormalizeLayerId(graph, layerIds, normalizedLayers);
            int oldLayerCount = layers.Count;
            // Removing index 0 repeatedly empties the context, because indices shift after each
            // removal; inserting at 0 layerCount times then leaves layerCount regular layers.
            for (int i = 0; i < oldLayerCount; i++)
            {
                context.RemoveLayer(0);
            }
            for (int i = 0; i < layerCount; i++)
            {
                context.InsertLayer(HierarchicalLayoutLayerType.Regular, 0);
            }
            // Each saved node is added to the layer at its normalized id; layers is read here
            // after the rebuild.
            foreach (YList<Node> nodes in layerNodes)
            {
                foreach (Node node in nodes)
                {
                    int layerIndex = normalizedLayers[node];
                    layers[layerIndex].Add(node);
                }
            }
            constraints.Restore();
            graph.DisposeDataMap<int>(layerIds);
            graph.DisposeDataMap<int>(normalizedLayers);
            graph.DisposeDataMap<int>(this.dummyLayers);
            // Sorts the nodes, and then each node's out and in edges, by the positions saved at
            // the start; the edge comparison delegates are created once and cached on the
            // restorer.
            graph.SortNodes(new Comparison<Node>(orderRestorer.CompareNodes));
            foreach (Node node in graph.Nodes)
            {
                node.SortOutEdges(orderRestorer.OutEdgeComparison ?? (orderRestorer.OutEdgeComparison = new Comparison<Edge>(orderRestorer.CompareOutEdges)));
                node.SortInEdges(orderRestorer.InEdgeComparison ?? (orderRestorer.InEdgeComparison = new Comparison<Edge>(orderRestorer.CompareInEdges)));
            }
            graph.DisposeDataMap<int>(orderRestorer.NodeOrder);
            graph.DisposeDataMap<int>(orderRestorer.OutEdgeOrder);
            graph.DisposeDataMap<int>(orderRestorer.InEdgeOrder);
            graph.DisposeDataMap<Node>(this.groupBottomDummies);
            graph.DisposeDataMap<Node>(this.groupTopDummies);
            // Clearing the fields drops this call's graph, context and disposed maps.
            this.graph = null;
            this.layoutContext = null;
            this.groupTopDummies = null;
            this.groupBottomDummies = null;
            this.dummyLayers = null;
        }
        /// <summary>
        /// For each edge at a group that has dummies, keeps the group's layer band in its current
        /// relation to the other end: wholly above, wholly below, or overlapping with tops and
        /// bottoms kept in their current order. Edges between a group and its own ancestor or
        /// descendant add nothing. An edge between two groups is reached from both ends, and
        /// handled lets only the first visit add constraints.
        /// </summary>
        private void ConstrainGroupEdges(LayoutGraphLayerConstraints constraints)
        {
            IMapper<Edge, bool> handled = this.graph.CreateEdgeDataMap<bool>();
            foreach (Node group in this.graph.Nodes)
            {
                if (this.graph.IsGroupNode(group))
                {
                    Node groupTop = this.groupTopDummies[group];
                    Node groupBottom = this.groupBottomDummies[group];
                    if (groupTop != null && groupBottom != null)
                    {
                        int groupTopLayer = this.dummyLayers[groupTop];
                        int groupBottomLayer = this.dummyLayers[groupBottom];
                        // Iterates a copy of the group's edges.
                        foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList<Edge>(group.Edges))
                        {
                            if (!handled[edge])
                            {
                                Node opposite = edge.Opposite(group);
                                Node commonAncestor = GroupAwareLayerReassigner.FindCommonAncestor(group, opposite);
                                // If one end contains the other, the edge lies inside the group
                                // band and needs no constraint.
                                if (commonAncestor == group || commonAncestor == opposite)
                                {
                                    handled[edge] = true;
                                }
                                else
                                {
                                    Node oppositeTop = opposite;
                                    Node oppositeBottom = opposite;
                                    int oppositeTopLayer;
                                    int oppositeBottomLayer;
                                    // A group without dummies stands for both of its own ends, and
                                    // its layer is read from the layout context.
                                    if (this.graph.IsGroupNode(opposite))
                                    {
                                        Node dummy = this.groupTopDummies[opposite];
                                        if (dummy != null)
                                        {
                                            oppositeTop = dummy;
                                            oppositeTopLayer = this.dummyLayers[oppositeTop];
                                        }
                                        else
                                        {
                                            oppositeTopLayer = this.layoutContext.GetNodeContext(opposite).Layer;
                                        }
                                        dummy = this.groupBottomDummies[opposite];
                                        if (dummy != null)
                                        {
                                            oppositeBottom = dummy;
                                            oppositeBottomLayer = this.dummyLayers[oppositeBottom];
                                        }
                                        else
                                        {
                                            oppositeBottomLayer = this.layoutContext.GetNodeContext(opposite).Layer;
                                        }
                                    }
                                    else
                                    {
                                        oppositeTopLayer = this.layoutContext.GetNodeContext(oppositeTop).Layer;
                                        oppositeBottomLayer = this.layoutContext.GetNodeContext(oppositeBottom).Layer;
                                    }
                                    // E.g. a group spanning layers 2 to 4 and a plain node at
                                    // layer 6: groupBottom is placed at least one layer above the
                                    // node.
                                    if (groupBottomLayer < oppositeTopLayer)
                                    {
                                        constraints.PlaceInOrder(groupBottom, oppositeTop, 1, 0, 1);
                                    }
                                    else if (oppositeBottomLayer < groupTopLayer)
                                    {
                                        constraints.PlaceInOrder(oppositeBottom, groupTop, 1, 0, 1);
                                    }
                                    else
                                    {
                                        // Overlap case, e.g. a group spanning 2 to 5 and an
                                        // opposite spanning 3 to 3: groupTop goes at or above
                                        // oppositeTop and oppositeBottom at or above groupBottom,
                                        // both with distance 0. Equal layers add nothing.
                                        if (groupTopLayer < oppositeTopLayer)
                                        {
                                            constraints.PlaceInOrder(groupTop, oppositeTop, 0, 0, 1);
                                        }
                                        else if (groupTopLayer > oppositeTopLayer)
                                        {
                                            constraints.PlaceInOrder(oppositeTop, groupTop, 0, 0, 1);
                                        }
                                        if (groupBottomLayer < oppositeBottomLayer)
                                        {
                                            constraints.PlaceInOrder(groupBottom, oppositeBottom, 0, 0, 1);
                                        }
                                        else if (groupBottomLayer > oppositeBottomLayer)
                                        {
                                            constraints.PlaceInOrder(oppositeBottom, groupBottom, 0, 0, 1);
                                        }
                                    }
                                    handled[edge] = true;
                                }
                            }
                        }
                    }
                }
            }
            this.graph.DisposeDataMap<bool>(handled);
        }
        /// <summary>
        /// Returns the lowest node that is equal to or an ancestor of both arguments, or null when
        /// either is null or they share no ancestor. It marks first and all its ancestors by node
        /// index, then walks up from second and returns the first marked node. Node indices must be
        /// below the node count.
        /// </summary>
        private static Node FindCommonAncestor(Node first, Node second)
        {
            if (first == second)
            {
                return first;
            }
            if (first == null || second == null)
            {
                return null;
            }
            LayoutGraph graph = first.Graph;
            int[] visited = new int[graph.Nodes.Count];
            for (Node node = first; node != null; node = graph.GetParent(node))
            {
                visited[(int)node.Index]++;
            }
            for (Node node = second; node != null; node = graph.GetParent(node))
            {
                if (visited[(int)node.Index] > 0)
                {
                    return node;
                }
            }
            return null;
        }
        /// <summary>
        /// Entry point for the recursion: builds a read-only grouping view and starts at
        /// currentGroupNode, which is null for the top level.
        /// </summary>
        private void CreateGroupDummies(LayoutGraphLayerConstraints constraints, Node currentGroupNode, YList<Node> dummies)
        {
            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(this.graph);
            this.CreateGroupDummies(grouping, currentGroupNode, constraints, dummies);
        }
        /// <summary>
        /// Post-order: child groups get their dummies before their parent, so the parent can link
        /// to them. Each group gets a zero-size top and bottom dummy that bracket every child with
        /// distance 0, plain children directly and child groups through their own dummies. The root
        /// call, where group is null, only recurses.
        /// </summary>
        private void CreateGroupDummies(LayoutGraphGrouping grouping, Node group, LayoutGraphLayerConstraints constraints, YList<Node> dummies)
        {
            foreach (Node child in grouping.GetChildren(group))
            {
                if (grouping.IsGroupNode(child))
                {
                    // Recurses through the other overload, which builds a fresh grouping view for
                    // each group.
                    this.CreateGroupDummies(constraints, child, dummies);
                }
            }
            if (group != null)
            {
                Node top = this.graph.CreateNode(null, null);
                top.Layout.SetSize(0.0, 0.0);
                Node bottom = this.graph.CreateNode(null, null);
                bottom.Layout.SetSize(0.0, 0.0);
                this.groupTopDummies[group] = top;
                this.groupBottomDummies[group] = bottom;
                dummies.Add(top);
                dummies.Add(bottom);
                // A group with no children keeps these start values, int.MaxValue for its top and
                // 0 for its bottom.
                int minLayer = int.MaxValue;
                int maxLayer = 0;
                foreach (Node child in grouping.GetChildren(group))
                {
                    if (!grouping.IsGroupNode(child))
                    {
                        constraints.PlaceInOrder(top, child, 0, 0, 1);
                        constraints.PlaceInOrder(child, bottom, 0, 0, 1);
                        // Plain children add their current layer; child groups add the dummy
                        // layers set for them earlier in the post-order.
                        minLayer = Math.Min(minLayer, this.layoutContext.GetNodeContext(child).Layer);
                        maxLayer = Math.Max(maxLayer, this.layoutContext.GetNodeContext(child).Layer);
                    }
                    else
                    {
                        Node childTop = this.groupTopDummies[child];
                        constraints.PlaceInOrder(top, childTop, 0, 0, 1);
                        Node childBottom = this.groupBottomDummies[child];
                        constraints.PlaceInOrder(childBottom, bottom, 0, 0, 1);
                        minLayer = Math.Min(minLayer, this.dummyLayers[childTop]);
                        maxLayer = Math.Max(maxLayer, this.dummyLayers[childBottom]);
                    }
                }
                // Weight grows with the edge count, e.g. 40 edges give 40000, ten times the
                // 100-per-edge weight that ConstrainEdges gives to edges whose ends share a
                // parent.
                int weight = this.graph.Edges.Count * 1000;
                constraints.PlaceInOrder(top, bottom, 0, weight, 1);
                this.dummyLayers[top] = minLayer;
                this.dummyLayers[bottom] = maxLayer;
            }
        }
        /// <summary>
        /// Returns the current top and bottom layers of a node. For a group these are the layers
        /// stored for its dummies, or null if it has none; for any other node it is its layer
        /// twice, or null without a node context. A null node gives null.
        /// </summary>
        private int[] GetLayerRange(Node node, LayoutGraphGrouping grouping)
        {
            if (node == null)
            {
                return null;
            }
            if (grouping != null && grouping.IsGroupNode(node))
            {
                Node top = this.groupTopDummies[node];
                Node bottom = this.groupBottomDummies[node];
                if (top != null && bottom != null)
                {
                    return new int[]
                    {
                        this.dummyLayers[top],
                        this.dummyLayers[bottom]
                    };
                }
            }
            else
            {
                HierarchicalLayoutNodeContext nodeContext = this.layoutContext.GetNodeContext(node);
                if (nodeContext != null)
                {
                    return new int[]
                    {
                        nodeContext.Layer,
                        nodeContext.Layer
                    };
                }
            }
            return null;
        }
        /// <summary>
        /// Returns null without a grid. Otherwise it creates one separator dummy per boundary
        /// between consecutive grid rows, each at least one layer below the previous one. Every
        /// node with a fixed (non-dynamic) cell descriptor must then lie at least one layer after
        /// the separator before its first row and one layer before the separator after its last
        /// row. E.g. with 3 rows there are separators s0 and s1, and a node in row 1 alone ends up
        /// after s0 and before s1. Groups use their top and bottom dummies instead.
        /// </summary>
        private Node[] CreateColumnDummies(LayoutGraphLayerConstraints constraints, LayoutGrid grid)
        {
            if (grid != null)
            {
                // Nodes are collected before the separators exist, so the loop below never visits
                // a separator.
                Node[] graphNodes = this.graph.Collect_All_Nodes();
                int columnCount = grid.GetRows().Count;
                Node[] columnDummies = new Node[columnCount - 1];
                for (int i = 0; i < columnDummies.Length; i++)
                {
                    columnDummies[i] = this.graph.CreateNode(null, null);
                    if (i > 0)
                    {
                        Node dummy = columnDummies[i];
                        constraints.PlaceInOrder(columnDummies[i - 1], dummy, 1, 0, 1);
                    }
                }
                IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = this.graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
                foreach (Node node in graphNodes)
                {
                    LayoutGrid.CellDescriptor cellDescriptor = (cellDescriptors != null) ? cellDescriptors[node] : null;
                    if (cellDescriptor != null && !cellDescriptor.IsDynamic)
                    {
                        RowColumn cellRange = RowColumn.GetRowColumn(node, this.graph);
                        // Row 0 has no separator before it, and the last row has none after it.
                        if (cellRange.GetMinRow() > 0)
                        {
                            Node first = this.graph.IsGroupNode(node) ? this.groupTopDummies[node] : node;
                            Node separator = columnDummies[cellRange.GetMinRow() - 1];
                            constraints.PlaceInOrder(separator, first, 1, 0, 1);
                        }
                        if (cellRange.GetMaxRow() < columnCount - 1)
                        {
                            Node last = this.graph.IsGroupNode(node) ? this.groupBottomDummies[node] : node;
                            Node separator = columnDummies[cellRange.GetMaxRow()];
                            constraints.PlaceInOrder(last, separator, 1, 0, 1);
                        }
                    }
                }
                return columnDummies;
            }
            return null;
        }
        /// <summary>
        /// Carries user constraints over only where the current layering already satisfies them,
        /// mapping group endpoints to their dummies; nothing is added when the user set is empty. A
        /// Same constraint between two plain nodes is kept only if they now share a layer. A Before
        /// constraint is kept only if the first end now lies above the second, with the current gap
        /// as distance and the user's weight.
        /// </summary>
        private void TransferUserConstraints(LayoutGraphLayerConstraints constraints, LayoutGraphLayerConstraints userConstraints)
        {
            if (userConstraints.IsEmpty)
            {
                return;
            }
            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(this.graph);
            foreach (Node node in this.graph.Nodes)
            {
                if (userConstraints.HasConstraints(node))
                {
                    IEnumerable<Tuple<OrderingConstraint, Node>> nodeConstraints = userConstraints.GetConstraintsWithTargets(node);
                    // Nodes with no known range, such as groups without dummies or nodes without a
                    // context, contribute nothing.
                    int[] range = this.GetLayerRange(node, grouping);
                    if (range != null)
                    {
                        foreach (Tuple<OrderingConstraint, Node> entry in nodeConstraints)
                        {
                            OrderingConstraint constraint = entry.Item1;
                            Node other = entry.Item2;
                            int[] otherRange = this.GetLayerRange(other, grouping);
                            OrderingConstraintType type = constraint.Type;
                            if (type == OrderingConstraintType.Same)
                            {
                                if (otherRange != null)
                                {
                                    if (grouping.IsGroupNode(node) && grouping.IsGroupNode(other))
                                    {
                                        this.ConstrainOverlappingGroups(node, range, other, otherRange, constraints);
                                    }
                                    else if (grouping.IsGroupNode(node))
                                    {
                                        this.ConstrainNodeInGroup(node, range, other, otherRange[0], constraints);
                                    }
                                    else if (grouping.IsGroupNode(other))
                                    {
                                        this.ConstrainNodeInGroup(other, otherRange, node, range[0], constraints);
                                    }
                                    else if (range[0] == otherRange[0])
                                    {
                                        constraints.PlaceInSameLayer(other, node, 1);
                                    }
                                }
                            }
                            else if (type == OrderingConstraintType.Before)
                            {
                                if (otherRange != null)
                                {
                                    if (grouping.IsGroupNode(node) && grouping.IsGroupNode(other))
                                    {
                                        int fromLayer = range[1];
                                        int toLayer = otherRange[0];
                                        Node groupBottom = this.groupBottomDummies[node];
                                        Node otherTop = this.groupTopDummies[other];
                                        if (fromLayer < toLayer && groupBottom != null && otherTop != null)
                                        {
                                            // E.g. a group bottom at layer 3 and the other group's
                                            // top at layer 5 keep a distance of 2.
                                            int distance = toLayer - fromLayer;
                                            constraints.PlaceInOrder(groupBottom, otherTop, distance, constraint.Weight, 1);
                                        }
                                    }
                                    else if (grouping.IsGroupNode(node))
                                    {
                                        int fromLayer = range[1];
                                        int toLayer = otherRange[0];
                                        Node groupBottom = this.groupBottomDummies[node];
                                        if (fromLayer < toLayer && groupBottom != null)
                                        {
                                            int distance = toLayer - fromLayer;
                                            constraints.PlaceInOrder(groupBottom, other, distance, constraint.Weight, 1);
                                        }
                                    }
                                    else if (grouping.IsGroupNode(other))
                                    {
                                        // A plain node has the same layer in both range entries,
                                        // so range[0] serves as its bottom.
                                        int fromLayer = range[0];
                                        int toLayer = otherRange[0];
                                        Node otherTop = this.groupTopDummies[other];
                                        if (fromLayer < toLayer && otherTop != null)
                                        {
                                            int distance = toLayer - fromLayer;
                                            constraints.PlaceInOrder(node, otherTop, distance, constraint.Weight, 1);
                                        }
                                    }
                                    else
                                    {
                                        int fromLayer = range[0];
                                        int toLayer = otherRange[0];
                                        if (fromLayer < toLayer)
                                        {
                                            int distance = toLayer - fromLayer;
                                            constraints.PlaceInOrder(node, other, distance, constraint.Weight, 1);
                                        }
                                    }
                                }
                            }
                            else if (type == OrderingConstraintType.AtHead || type == OrderingConstraintType.AtTail)
                            {
                                this.ConstrainHeadOrTail(node, range, type, constraints, grouping, userConstraints);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// If the two spans overlap now, inclusive, as with 2 to 5 and 4 to 7, each group's top is
        /// kept at or above the other's bottom, so the spans still overlap after layering. Disjoint
        /// spans add nothing.
        /// </summary>
        private void ConstrainOverlappingGroups(Node first, int[] firstRange, Node second, int[] secondRange, LayoutGraphLayerConstraints constraints)
        {
            int firstTopLayer = firstRange[0];
            int firstBottomLayer = firstRange[1];
            int secondTopLayer = secondRange[0];
            int secondBottomLayer = secondRange[1];
            if (firstTopLayer <= secondBottomLayer && firstBottomLayer >= secondTopLayer)
            {
                Node firstTop = this.groupTopDummies[first];
                Node secondTop = this.groupTopDummies[second];
                Node firstBottom = this.groupBottomDummies[first];
                Node secondBottom = this.groupBottomDummies[second];
                constraints.PlaceInOrder(firstTop, secondBottom, 0, 0, 1);
                constraints.PlaceInOrder(secondTop, firstBottom, 0, 0, 1);
            }
        }
        /// <summary>
        /// Keeps a plain node between the group's top and bottom dummies, but only if its layer
        /// lies within the group's span now.
        /// </summary>
        private void ConstrainNodeInGroup(Node group, int[] groupRange, Node node, int nodeLayer, LayoutGraphLayerConstraints constraints)
        {
            if (nodeLayer >= groupRange[0] && nodeLayer <= groupRange[1])
            {
                Node groupBottom = this.groupBottomDummies[group];
                constraints.PlaceInOrder(node, groupBottom, 0, 0, 1);
                constraints.PlaceInOrder(this.groupTopDummies[group], node, 0, 0, 1);
            }
        }
        /// <summary>
        /// For AtHead, every sibling under the same parent that now starts below the node's end,
        /// and has no AtHead constraint of its own, is kept at or below the node; AtTail mirrors
        /// this with siblings that now end above the node's start. On the node side a group uses
        /// its bottom dummy for head and its top for tail. A sibling group uses its top for head
        /// and its bottom for tail, so whole bands are compared.
        /// </summary>
        private void ConstrainHeadOrTail(Node node, int[] range, OrderingConstraintType type, LayoutGraphLayerConstraints constraints, LayoutGraphGrouping grouping, LayoutGraphLayerConstraints userConstraints)
        {
            bool atHead = type == OrderingConstraintType.AtHead;
            Node anchor = node;
            if (grouping.IsGroupNode(node))
            {
                anchor = (atHead ? this.groupBottomDummies[node] : this.groupTopDummies[node]);
            }
            Node parent = grouping.GetParent(node);
            foreach (Node sibling in grouping.GetChildren(parent))
            {
                if (sibling != node && !this.HasConstraintOfType(sibling, userConstraints, type))
                {
                    int[] siblingRange = this.GetLayerRange(sibling, grouping);
                    if (siblingRange != null)
                    {
                        Node siblingAnchor = sibling;
                        if (grouping.IsGroupNode(sibling))
                        {
                            siblingAnchor = (atHead ? this.groupTopDummies[sibling] : this.groupBottomDummies[sibling]);
                        }
                        if (atHead ? (siblingRange[0] > range[1]) : (siblingRange[1] < range[0]))
                        {
                            if (atHead)
                            {
                                constraints.PlaceInOrder(anchor, siblingAnchor, 0, 0, 1);
                            }
                            else
                            {
                                constraints.PlaceInOrder(siblingAnchor, anchor, 0, 0, 1);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// True when any user constraint on the node has the given type, with ConstraintTypeMatcher
        /// as the predicate.
        /// </summary>
        private bool HasConstraintOfType(Node node, LayoutGraphLayerConstraints userConstraints, OrderingConstraintType type)
        {
            GroupAwareLayerReassigner.ConstraintTypeMatcher matcher = new GroupAwareLayerReassigner.ConstraintTypeMatcher();
            matcher.Type = type;
            return userConstraints.GetConstraintsWithTargets(node).Any(new Func<Tuple<OrderingConstraint, Node>, bool>(matcher.Matches));
        }
        /// <summary>
        /// Keeps the current relative layers of both ends of every edge between plain nodes: source
        /// above target, target above source, each with distance 1, or both in the same layer. Only
        /// a downward edge whose ends share a parent gets a weight, 100 times the edge count; every
        /// other case gets 0. Edges at a group node or at a node without a context are skipped.
        /// </summary>
        private void ConstrainEdges(LayoutGraphLayerConstraints constraints)
        {
            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(this.graph);
            foreach (Edge edge in this.graph.Edges)
            {
                Node source = edge.Source;
                Node target = edge.Target;
                HierarchicalLayoutNodeContext sourceContext = this.layoutContext.GetNodeContext(source);
                HierarchicalLayoutNodeContext targetContext = this.layoutContext.GetNodeContext(target);
                if (sourceContext != null && targetContext != null && !grouping.IsGroupNode(source) && !grouping.IsGroupNode(target))
                {
                    int sourceLayer = sourceContext.Layer;
                    int targetLayer = targetContext.Layer;
                    Node sourceParent = grouping.GetParent(source);
                    Node targetParent = grouping.GetParent(target);
                    Node first = source;
                    Node second = target;
                    if (sourceParent == targetParent)
                    {
                        if (sourceLayer < targetLayer)
                        {
                            int weight = 100 * this.graph.Edges.Count;
                            constraints.PlaceInOrder(first, second, 1, weight, 1);
                        }
                        else if (targetLayer < sourceLayer)
                        {
                            constraints.PlaceInOrder(second, first, 1, 0, 1);
                        }
                        else
                        {
                            constraints.PlaceInSameLayer(first, second, 1);
                        }
                    }
                    else if (sourceLayer < targetLayer)
                    {
                        constraints.PlaceInOrder(first, second, 1, 0, 1);
                    }
                    else if (targetLayer < sourceLayer)
                    {
                        constraints.PlaceInOrder(second, first, 1, 0, 1);
                    }
                    else
                    {
                        constraints.PlaceInSameLayer(first, second, 1);
                    }
                }
            }
        }
        /// <summary>
        /// Per-call state, set at the start of Reassign and cleared at its end; dummyLayers maps
        /// each group dummy to the layer derived from its group's content.
        /// </summary>
        private LayoutGraph graph;
        private HierarchicalLayoutContext layoutContext;
        private IMapper<Node, Node> groupTopDummies;
        private IMapper<Node, Node> groupBottomDummies;
        private IMapper<Node, int> dummyLayers;
        /// <summary>
        /// Holds the node and edge positions saved at the start of Reassign and compares items by
        /// them; the two Comparison fields cache delegates created on first use.
        /// </summary>
        private sealed class OrderRestorer
        {
            public IMapper<Node, int> NodeOrder;
            public IMapper<Edge, int> OutEdgeOrder;
            public IMapper<Edge, int> InEdgeOrder;
            public Comparison<Edge> OutEdgeComparison;
            public Comparison<Edge> InEdgeComparison;
            internal int CompareNodes(Node first, Node second)
            {
                return IEnumerableExtensions.Compare(this.NodeOrder[first], this.NodeOrder[second]);
            }
            internal int CompareOutEdges(Edge first, Edge second)
            {
                return IEnumerableExtensions.Compare(this.OutEdgeOrder[first], this.OutEdgeOrder[second]);
            }
            internal int CompareInEdges(Edge first, Edge second)
            {
                return IEnumerableExtensions.Compare(this.InEdgeOrder[first], this.InEdgeOrder[second]);
            }
        }
        /// <summary>
        /// Predicate for HasConstraintOfType, true for tuples whose constraint has Type.
        /// </summary>
        private sealed class ConstraintTypeMatcher
        {
            internal bool Matches(Tuple<OrderingConstraint, Node> constraint)
            {
                return constraint.Item1.Type == this.Type;
            }
            public OrderingConstraintType Type;
        }
    }
}
