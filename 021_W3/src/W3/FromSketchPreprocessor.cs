using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// A helper class that can process a {@link zaldaNia.Layout.Graph.LayoutGraph} to make it more suitable to be used with the {@link zaldaNia.Layout.Hierarchical.FromSketchLayerAssigner}.
    /// </summary>
    internal sealed class FromSketchPreprocessor
    {
        private ConstraintFactory constraintFactory;


            private readonly double minimumNodeSize;
            private readonly double nodeMargin;
            private readonly double nodeScalingFactor;
            private readonly double maximumNodeSize;

        /// <summary>
        /// Creates a new instance of <seealso cref="FromSketchPreprocessor"/>.
        /// </summary>
        /// <param name="layerAssigner">
        /// </param>
        internal FromSketchPreprocessor(ILayerAssigner layerAssigner)
        {
            this.nodeScalingFactor = 1.0;
            this.maximumNodeSize = 1.7976931348623157E+308; //#DBL_MAX;
            FromSketchLayerAssigner fromSketchAssigner = layerAssigner as FromSketchLayerAssigner;
            if (fromSketchAssigner != null)
            {
                this.minimumNodeSize = fromSketchAssigner.MinimumNodeSize;
                this.maximumNodeSize = fromSketchAssigner.MaximumNodeSize;
                this.nodeMargin = fromSketchAssigner.NodeMargin;
                this.nodeScalingFactor = fromSketchAssigner.NodeScalingFactor;
            }
        }

        /// <summary>
        /// Prepares the graph such that the {@link zaldaNia.Layout.Hierarchical.FromSketchLayerAssigner} and {@link zaldaNia.Layout.Hierarchical.FromSketchSequencer} can be used.
        ///
        /// For incremental group nodes and group nodes with alternative bounds, constraints are created to
        /// set consecutive nodes into consecutive layers. Additional sequence constraints ensure that the children of such a group
        /// node will stay in their relative sequence position.
        /// </summary>
        /// <param name="graph">
        /// </param>
        /// <param name="incrementalHints">
        /// </param>
        public void Prepare(LayoutGraph graph, IMapper<Node, IncrementalNodeHint> incrementalHints)
        {
            // Preparation is skipped without hints or when the GraphPathHelpers.HasLayoutGrid check fails. Unprepare is
            // a no-op in that case.
            if (incrementalHints == null || !GraphPathHelpers.HasLayoutGrid(graph)) {
              return;
            }
            // Only one set of temporary constraints may be active at a time. Unprepare must run
            // between two Prepare calls.
            if (this.constraintFactory != null) {
              throw new Exception("Found existing constraint factory. Call unprepare to dispose it");
            }
            this.constraintFactory = new ConstraintFactory(graph);
                LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
                IMapper<Node, IRectangle> alternativeBounds = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
                foreach (Node node in graph.Nodes)
                {
                    if (graph.IsGroupNode(node))
                    {
                        if (GetIncrementalHint(node, incrementalHints, grouping) == IncrementalNodeHint.IncrementalGroup || (alternativeBounds != null && alternativeBounds[node] != null))
                        {
                            ProcessGroup(node, graph, grouping, incrementalHints);
                        }
                    }
                }
        }

        /// <summary>
        /// Restores all temporarily created layer and sequence constraints in the graph.
        ///
        /// This method may only be invoked after a call to {@link FromSketchPreprocessor#Prepare(zaldaNia.Layout.Graph.LayoutGraph,zaldaNia.Utils.IMapper)}.
        /// </summary>
        public void Unprepare()
        {
            // Restore drops all layer and sequence constraints added since Prepare. Clearing the
            // field allows the next Prepare.
            if (constraintFactory != null)
            {
                constraintFactory.Restore();
                constraintFactory = null;
            }
        }

        /// <summary>
        /// Returns the incremental hint if there is one and the group to which it is assigned is really still a group.
        /// </summary>
        /// <param name="node">
        /// </param>
        /// <param name="incrementalHints">
        /// </param>
        /// <param name="grouping">
        /// </param>
        private IncrementalNodeHint GetIncrementalHint(Node node, IMapper<Node, IncrementalNodeHint> incrementalHints, LayoutGraphGrouping grouping)
        {
            object hintValue = ((incrementalHints != null ? incrementalHints[node] : (object)null));
            if (hintValue is IncrementalNodeHint)
            {
                IncrementalNodeHint incrementalNodeHint = (IncrementalNodeHint)hintValue;
                // A group hint on a node that is no longer a group is ignored and treated as None.
                if (incrementalNodeHint != IncrementalNodeHint.IncrementalGroup || grouping.IsGroupNode(node))
                {
                    return incrementalNodeHint;
                }
            }
            return IncrementalNodeHint.None;
        }

        /// <summary>
        /// Assigns consecutive layer indices to all elements according to their vertical position.
        /// </summary>
        /// <param name="nodes">
        /// </param>
        /// <param name="layerIndices">
        /// </param>
        /// <param name="grouping">
        /// </param>
        private int AssignLayerIndices(Node[] nodes, IMapper<Node, int> layerIndices, LayoutGraphGrouping grouping)
        {
            LowerBoundComparer comparer = new LowerBoundComparer();
            comparer.grouping = grouping;
            comparer.owner = this;
            // The comparer puts group nodes first and sorts the rest by lower bound, so every
            // group sits before firstNonGroup. The layer sweep relies on that ascending order.
            ArrayOps.StableSort(nodes, new Comparison<Node>(comparer.Compare));
            int firstNonGroup = IndexOfFirstNonGroup(nodes, comparer.grouping);
            int layer;
            double upperBound;
            for (int i = 0; i < firstNonGroup; i++)
            {
                // Groups get no layer of their own. Their layer span is collected later in
                // GroupInfo from their descendants.
                layerIndices[nodes[i]] = -1;
            }
            layer = 0;
            // This assumes at least one non-group child. GetRelevantChildren returns null when all
            // entries are groups, so firstNonGroup is always a valid index here.
            upperBound = GetUpperBound(nodes[firstNonGroup]);
            layerIndices[nodes[firstNonGroup]] = layer;
            for (int j = firstNonGroup + 1; j < nodes.Length; j++)
            {
                Node node = nodes[j];
                double lowerBound = GetLowerBound(node);
                double nodeUpperBound = GetUpperBound(node);
                // A node opens a new layer only when its lower bound lies strictly below the
                // running upper bound of the current layer. Overlapping or touching extents join
                // the current layer and may stretch it downward. Example: with a layer reaching
                // 145, a node starting at 150 opens the next layer, while one starting at 140 and
                // ending at 190 stays and raises the bound to 190.
                if (lowerBound > upperBound)
                {
                    layer++;
                    upperBound = nodeUpperBound;
                }
                else if (nodeUpperBound > upperBound)
                {
                    upperBound = nodeUpperBound;
                }
                layerIndices[node] = layer;
            }
            // Layers are numbered 0..layer, so the count is one more than the last index. It sizes
            // lastInLayer in ProcessGroup.
            return layer + 1;
        }

        /// <summary>
        /// Returns the lower bound on the y-coordinate of this node that is still relevant for assigning layers.
        /// </summary>
        /// <param name="node">
        /// The node to return the bound for
        /// </param>
        private double GetLowerBound(Node node)
        {
            NodeLayout layout = node.Layout;
            // The vertical extent used for layering is the height scaled by nodeScalingFactor plus
            // twice nodeMargin, clamped to [minimumNodeSize, maximumNodeSize] and centred on the
            // node. Example: Y=100, height 40, factor 1, margin 5, min 0 gives size 50 and a lower
            // bound of 95.
            double size = Math.Max(this.minimumNodeSize, Math.Min(this.maximumNodeSize, 2.0 * this.nodeMargin + layout.Height * this.nodeScalingFactor));
            return layout.Y + 0.5 * (layout.Height - size);
        }

        /// <summary>
        /// Returns the upper bound on the y-coordinate of this node that is still relevant for assigning layers.
        /// </summary>
        /// <param name="node">
        /// The node to return the bound for
        /// </param>
        private double GetUpperBound(Node node)
        {
            NodeLayout layout = node.Layout;
            // Same clamped size as in GetLowerBound, so both bounds stay symmetric around the node
            // centre. Example: Y=100, height 40, size 50 gives an upper bound of 145.
            double size = Math.Max(this.minimumNodeSize, Math.Min(this.maximumNodeSize, 2.0 * this.nodeMargin + layout.Height * this.nodeScalingFactor));
            return layout.Y + 0.5 * (layout.Height + size);
        }

        /// <summary>
        /// Returns the children of the given group node that should be considered for automated partner assignment.
        /// </summary>
        /// <param name="group">
        /// </param>
        /// <param name="grouping">
        /// </param>
        /// <param name="incrementalHints">
        /// </param>
        private Node[] GetRelevantChildren(Node group, LayoutGraphGrouping grouping, IMapper<Node, IncrementalNodeHint> incrementalHints)
        {
            YList<Node> result = new YList<Node>();
            YList<Node> pending = new YList<Node>((IEnumerable<Node>)grouping.GetChildren(group));
            int groupCount = 0;
            while (pending.Count > 0)
            {
                Node node = pending.Pop();
                IncrementalNodeHint hint = GetIncrementalHint(node, incrementalHints, grouping);
                if (grouping.IsGroupNode(node))
                {
                    // An incremental subgroup is skipped with its whole subtree, because Prepare
                    // processes it separately.
                    if (hint != IncrementalNodeHint.IncrementalGroup)
                    {
                        pending.AddAll((IEnumerable<Node>)grouping.GetChildren(node));
                        result.Add(node);
                        groupCount++;
                    }
                }
                else if (hint == IncrementalNodeHint.None || hint == IncrementalNodeHint.SequenceIncrementally)
                {
                    result.Add(node);
                }
            }
            // A group hint or nested groups with no usable leaves yield nothing to constrain. Null
            // tells ProcessGroup to skip the group.
            if (result.Count == groupCount)
            {
                return null;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Checks whether the two given elements are located inside the same layer.
        /// </summary>
        /// <param name="first">
        /// </param>
        /// <param name="second">
        /// </param>
        /// <param name="layerIndices">
        /// </param>
        private bool InSameLayer(Node first, Node second, IMapper<Node, int> layerIndices)
        {
            if (first != null && second != null)
            {
                return layerIndices[first] == layerIndices[second];
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first non-group element within the given array.
        /// </summary>
        /// <param name="nodes">
        /// </param>
        /// <param name="grouping">
        /// </param>
        private static int IndexOfFirstNonGroup(Node[] nodes, LayoutGraphGrouping grouping)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                if (!grouping.IsGroupNode(nodes[i]))
                {
                    return i;
                }
            }
            return nodes.Length;
        }

        /// <summary>
        /// Affects sequence constraints and adds layer constraints if required for the given group node to guarantee that its partner nodes are always placed into the same layer. 
        /// </summary>
        /// <param name="group">
        /// </param>
        /// <param name="graph">
        /// </param>
        /// <param name="grouping">
        /// </param>
        /// <param name="incrementalHints">
        /// </param>
        internal void ProcessGroup(Node group, LayoutGraph graph, LayoutGraphGrouping grouping, IMapper<Node, IncrementalNodeHint> incrementalHints)
        {
            GroupComparers comparers = new GroupComparers();
            comparers.grouping = grouping;
            Node[] children = GetRelevantChildren(group, comparers.grouping, incrementalHints);
            if (children == null || children.Length == 0)
            {
                return;
            }
            comparers.layerIndices = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            int layerCount = AssignLayerIndices(children, comparers.layerIndices, comparers.grouping);
            // After sorting by layer index, adjacent non-group children either share a layer or
            // lie in consecutive layers. Chaining each neighbour pair therefore fixes the whole
            // layering. Groups sort first because their index is -1, and the loop starts after
            // them.
            ArrayOps.StableSort(children, new Comparison<Node>(comparers.CompareLayers));
            int firstNonGroup = IndexOfFirstNonGroup(children, comparers.grouping);
            // Starting at firstNonGroup + 1 makes children[i - 1] always a non-group node.
            for (int i = firstNonGroup + 1; i < children.Length; i++)
            {
                Node current = children[i];
                Node previous = children[i - 1];
                if (!InSameLayer(previous, current, comparers.layerIndices))
                {
                    constraintFactory.PlaceInOrder(previous, current);
                }
                else
                {
                    constraintFactory.PlaceInSameLayer(previous, current);
                }
            }
            comparers.groupInfos = zaldaNia.Utils.Mappers.CreateMapper<Node, GroupInfo>();
            for (int j = 0; j < firstNonGroup; j++)
            {
                comparers.groupInfos[children[j]] = new GroupInfo(children[j]);
            }
            for (int k = firstNonGroup; k < children.Length; k++)
            {
                int layer = comparers.layerIndices[children[k]];
                double x = children[k].Layout.X;
                Node node = comparers.grouping.GetParent(children[k]);
                // The child's layer and x-position are passed up to every enclosing subgroup below
                // the processed group. Each subgroup thus spans the layers of all its descendants
                // and is keyed by its leftmost x.
                while (node != group)
                {
                    // Every ancestor up to the processed group came from GetRelevantChildren and
                    // received a GroupInfo above. Incremental subgroups are excluded, so their
                    // children never reach this loop.
                    GroupInfo info = comparers.groupInfos[node];
                    info.AddLayer(layer);
                    info.AddX(x);
                    node = comparers.grouping.GetParent(node);
                }
            }
            comparers.depths = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            DetermineDepths(group, comparers.grouping, comparers.depths);
            Node[] lastInLayer = new Node[layerCount];
            // Sorting by x makes the left-to-right scan add sequence constraints in the drawn
            // order. Groups use their leftmost descendant x, and on equal x the shallower node
            // goes first.
            ArrayOps.StableSort(children, new Comparison<Node>(comparers.CompareX));
            for (int l = 0; l < children.Length; l++)
            {
                Node child = children[l];
                if (comparers.grouping.IsGroupNode(child))
                {
                    Node childGroup = child;
                    GroupInfo info = comparers.groupInfos[childGroup];
                    // A subgroup becomes the last element of every layer it spans. Later nodes in
                    // those layers are then ordered after the whole group.
                    for (int m = info.MinLayer; m <= info.MaxLayer; m++)
                    {
                        Node predecessor = lastInLayer[m];
                        // Sequence constraints between a group and its own ancestor or descendant
                        // are skipped, because one contains the other.
                        if (predecessor != null && !IsParentOrChild(predecessor, childGroup, comparers.grouping))
                        {
                            constraintFactory.AddSequenceConstraint(predecessor, childGroup);
                        }
                        lastInLayer[m] = info.Group;
                    }
                }
                else if (GetIncrementalHint(child, incrementalHints, comparers.grouping) != IncrementalNodeHint.SequenceIncrementally)
                {
                    Node normalNode = child;
                    int layer = comparers.layerIndices[normalNode];
                    Node predecessor = lastInLayer[layer];
                    if (predecessor != null && !IsParentOrChild(predecessor, normalNode, comparers.grouping))
                    {
                        constraintFactory.AddSequenceConstraint(predecessor, normalNode);
                    }
                    lastInLayer[layer] = normalNode;
                }
            }
            IMapper<Node, IRectangle> alternativeBounds = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
            // Without alternative bounds, the non-group children are marked LayerIncrementally.
            // The layer assigner then honours the layer constraints created above. This writes
            // into the caller's hint mapper.
            if (!(alternativeBounds == null ? false : alternativeBounds[group] != null))
            {
                for (int n = 0; n < children.Length; n++)
                {
                    if (!comparers.grouping.IsGroupNode(children[n]) && GetIncrementalHint(children[n], incrementalHints, comparers.grouping) != IncrementalNodeHint.SequenceIncrementally)
                    {
                        incrementalHints[children[n]] = IncrementalNodeHint.LayerIncrementally;
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether one of the elements is the parent group of the other one.
        /// </summary>
        /// <param name="first">
        /// </param>
        /// <param name="second">
        /// </param>
        /// <param name="grouping">
        /// </param>
        private static bool IsParentOrChild(Node first, Node second, LayoutGraphGrouping grouping)
        {
            if (!IsAncestor(first, second, grouping))
            {
                return IsAncestor(second, first, grouping);
            }
            return true;
        }

        /// <summary>
        /// Checks whether the given group is a parent of the other element.
        /// </summary>
        /// <param name="node">
        /// </param>
        /// <param name="group">
        /// </param>
        /// <param name="grouping">
        /// </param>
        private static bool IsAncestor(Node node, Node group, LayoutGraphGrouping grouping)
        {
            // Only a group can contain another node, so a non-group second argument is never an
            // ancestor.
            if (!grouping.IsGroupNode(group))
            {
                return false;
            }
            for (Node parent = grouping.GetParent(node); parent != null; parent = grouping.GetParent(parent))
            {
                if (parent == group)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines the hierarchical depth of all nodes in this group hierarchy.
        /// </summary>
        /// <param name="group">
        /// </param>
        /// <param name="grouping">
        /// </param>
        /// <param name="depths">
        /// </param>
        private static void DetermineDepths(Node group, LayoutGraphGrouping grouping, IMapper<Node, int> depths)
        {
            depths[group] = 0;
            YList<Node> pending = new YList<Node>((IEnumerable<Node>)grouping.GetChildren(group));
            while (pending.Count > 0)
            {
                Node node = pending.Pop();
                Node parent = grouping.GetParent(node);
                // Children are popped only after their parent has its depth. The processed group
                // has depth 0 and each nesting level adds one.
                depths[node] = depths[parent] + 1;
                if (grouping.IsGroupNode(node))
                {
                    pending.AddAll((IEnumerable<Node>)grouping.GetChildren(node));
                }
            }
        }

        /// <summary>
        /// Collects the layer range and leftmost child x of a nested subgroup. The start values are
        /// the extremes, so the first AddLayer or AddX replaces them.
        /// </summary>
        private sealed class GroupInfo
        {
            private readonly Node group;
            private double minX = 1.7976931348623157E+308;
            private int minLayer = 2147483647;
            private int maxLayer = -2147483648;

            internal GroupInfo(Node group)
            {
                this.group = group;
            }

            internal void AddLayer(int layer)
            {
                this.MinLayer = Math.Min(this.MinLayer, layer);
                this.MaxLayer = Math.Max(this.MaxLayer, layer);
            }

            internal void AddX(double x)
            {
                this.MinX = Math.Min(this.MinX, x);
            }

            public double MinX
            {
                get { return this.minX; }
                private set { this.minX = value; }
            }

            public Node Group
            {
                get { return this.group; }
            }

            public int MinLayer
            {
                get { return this.minLayer; }
                private set { this.minLayer = value; }
            }

            public int MaxLayer
            {
                get { return this.maxLayer; }
                private set { this.maxLayer = value; }
            }
        }

            private sealed class ConstraintFactory
            {
                private readonly LayoutGraphLayerConstraints layerConstraints;
                private readonly LayoutGraphSequenceConstraints sequenceConstraints;


                internal ConstraintFactory(LayoutGraph graph)
                {
                    // Writable copies record changes so that Restore can undo them later.
                    this.layerConstraints = LayoutGraphLayerConstraints.CreateWritableCopy(graph);
                    this.sequenceConstraints = LayoutGraphSequenceConstraints.CreateWritableCopy(graph);
                }

                public void PlaceInOrder(Node first, Node second)
                {
                    // This puts second in a later layer than first. The numeric arguments 1, 0, 1
                    // are passed unchanged to PlaceInOrder.
                    this.layerConstraints.PlaceInOrder(first, second, 1, 0, 1);
                }

                public void PlaceInSameLayer(Node first, Node second)
                {
                    // Ties second to first's layer. Argument order is swapped relative to
                    // PlaceInOrder.
                    this.layerConstraints.PlaceInSameLayer(second, first, 1);
                }

                public void AddSequenceConstraint(Node first, Node second)
                {

                    this.sequenceConstraints.PlaceInOrder(first, second);
                }

                public void Restore()
                {
                    this.layerConstraints.Restore();
                    this.sequenceConstraints.Restore();
                }
            }
        private sealed class GroupComparers
        {
            public IMapper<Node, int> layerIndices;

            public LayoutGraphGrouping grouping;

            public IMapper<Node, GroupInfo> groupInfos;

            public IMapper<Node, int> depths;

            public GroupComparers()
            {
            }

            internal int CompareLayers(Node first, Node second)
            {
                return W3.IEnumerableExtensions.Compare(this.layerIndices[first], this.layerIndices[second]);
            }

            internal int CompareX(Node first, Node second)
            {
                Node firstNode = first;
                Node secondNode = second;
                double firstX = (this.grouping.IsGroupNode(firstNode) ? this.groupInfos[firstNode].MinX : firstNode.Layout.CenterX);
                double secondX = (this.grouping.IsGroupNode(secondNode) ? this.groupInfos[secondNode].MinX : secondNode.Layout.CenterX);
                int result = W3.IEnumerableExtensions.Compare(firstX, secondX);
                if (result != 0)
                {
                    return result;
                }
                return W3.IEnumerableExtensions.Compare(this.depths[firstNode], this.depths[secondNode]);
            }
        }
        private sealed class LowerBoundComparer
            {
                public LayoutGraphGrouping grouping;

                public FromSketchPreprocessor owner;

                public LowerBoundComparer()
                {
                }

                internal int Compare(Node first, Node second)
                {
                    bool firstIsGroup = this.grouping.IsGroupNode(first);
                    bool secondIsGroup = this.grouping.IsGroupNode(second);
                    if (firstIsGroup && !secondIsGroup)
                    {
                        return -1;
                    }
                    if (secondIsGroup && !firstIsGroup)
                    {
                        return 1;
                    }
                    // Two groups compare equal because their relative order does not affect
                    // layering.
                    if (!firstIsGroup)
                    {
                        return W3.IEnumerableExtensions.Compare(this.owner.GetLowerBound(first), this.owner.GetLowerBound(second));
                    }
                    return 0;
                }
            }
    }
}
