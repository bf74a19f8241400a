/*
 * Finds tree-shaped parts of a graph for an organic layout, wraps each one as a component, and
 * gives them helpers for geometry, edge lengths, node order and layout on a subgraph copy.
 * TreeSubstructureHandler.FindTrees hides group nodes, edges that cross groups or cells, and nodes
 * not allowed in substructures. Then, for each node type, it reverses edges with negative
 * directedness, takes the whole remaining graph if it is one tree or else collects its subtrees,
 * and restores the reversed edges. Stars and chains are dropped, and CreateSubstructureParameters
 * turns each remaining tree into a component of the configured style.
 * SubgraphLayoutBase.ApplyLayout copies a component's nodes and inner edges, optionally sorts the
 * copy, calls LayoutCopy and writes sizes, centers and paths back. TreeComponentBase keeps the
 * connector node that GetRoot and the rotation step rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;


namespace W3 {
    /// <summary>
    /// Provides internal help methods for node geometry calculation.
    /// </summary>
    internal sealed class OrganicLayoutHelper {
        /// <summary>
        /// Fallback pointing toward negative y, used when two points coincide so that no
        /// zero-length direction is built. Both direction factories return this same instance in
        /// that case.
        /// </summary>
        private static readonly MutableVector2D DefaultDirection = new MutableVector2D(0, -1);

        /// <summary>
        /// All members are static, so a private constructor keeps the class from being
        /// instantiated.
        /// </summary>
        private OrganicLayoutHelper() {
        }

        /// <summary>
        /// Creates the direction object for a point, relative to the origin (0, 0).
        /// </summary>
        internal static MutableVector2D CreateDirectionFromOrigin(PointD point) {
            // Example: (0, 0) yields the fallback (0, -1), while (3, 4) yields the vector (3, 4).
            return point.X == 0 && point.Y == 0 ? DefaultDirection : new MutableVector2D(point);
        }

        /// <summary>
        /// Creates the direction object between two points.
        /// </summary>
        internal static MutableVector2D CreateDirection(PointD from, PointD to) {
            // Equal points give the fallback direction; otherwise the vector runs from `from`
            // toward `to`, e.g. (1, 1) to (4, 5) gives (3, 4).
            return from.X == to.X && from.Y == to.Y ? DefaultDirection : new MutableVector2D(from, to);
        }

        /// <summary>
        /// Determines the default node distance
        /// </summary>
        internal static double GetMinimumNodeDistance(OrganicLayout layout) {
            // Reads only the layout-wide default; per-node data is not consulted.
            return layout.DefaultMinimumNodeDistance;
        }

        /// <summary>
        /// Returns the diameter of the node
        /// </summary>
        /// <param name="node">the node</param>
        internal static double GetDiameter(Node node) {
            // The diameter is the diagonal of the node's bounding box, e.g. a 30 by 40 node gives
            // sqrt(900 + 1600) = 50.
            SizeD size = new SizeD(node.Layout.Width, node.Layout.Height);
            double width = size.Width;

            double height = size.Height;

            return Math.Sqrt(width * width + height * height);
        }

        /// <summary>
        /// Returns the maximum diameter of the nodes
        /// </summary>
        internal static double GetMaximumDiameter(LayoutGraph graph, YList<Node> nodes) {
            // Starting at 0 means an empty list yields 0 and any node with a positive size raises
            // the result.
            double maximum = 0;
            foreach (Node node in nodes) {
                double diameter = GetDiameter(node);
                if (diameter > maximum) {
                    maximum = diameter;
                }
            }

            return maximum;
        }

        /// <summary>
        /// Computes the center of the specified nodes, or <c>null</c> if there are none.
        /// </summary>
        internal static PointD? GetCenter(Node[] nodes) {
            // An empty array yields null, so callers that read `.Value` must pass at least one
            // node.
            if (nodes.Length == 0) {
                return null;
            }

            int count = 0;
            double sumX = 0, sumY = 0;

            foreach (Node node in nodes) {
                PointD center = node.Layout.Center;
                sumX += center.X;
                sumY += center.Y;
                count++;
            }

            // Plain average of the node centers, e.g. centers (0, 0) and (10, 20) give (5, 10);
            // count equals nodes.Length here.
            return new PointD(sumX / count, sumY / count);
        }

        /// <summary>
        /// Computes the preferred edge length for the specified <see cref="OrganicLayout"/> together with
        /// the related edge length settings: edge data provider item <see cref="OrganicLayout.PreferredEdgeLengthDataKey"/>
        /// and edge data provider item <see cref="OrganicLayout.MinimumEdgeLengthDataKey"/>.
        /// </summary> 
        /// <param name="layout">the organic layout.</param> 
        /// <param name="graph">the graph.</param>
        /// <param name="nodes">the nodes to consider.</param>
        /// <param name="innerEdgesOnly">whether only edges between the given nodes are considered.</param>
        internal static double GetPreferredEdgeLength(OrganicLayout layout, LayoutGraph graph, YList<Node> nodes, bool innerEdgesOnly) {
            // The result starts at the layout default and only ever grows: it is the maximum of
            // the default, every considered edge's minimum length and every positive preferred
            // length. Example: default 40, an edge with minimum 50 and preferred 60 gives 60; a
            // null or non-positive preferred value is ignored.
            double length = layout.DefaultPreferredEdgeLength;
            IMapper<Edge, double?> preferredLengths = graph.Context.GetItemData<double?>(OrganicLayout.PreferredEdgeLengthDataKey);
            IMapper<Edge, double> minimumLengths = graph.Context.GetItemData<double>(OrganicLayout.MinimumEdgeLengthDataKey);

            if (preferredLengths != null || minimumLengths != null) {
                // The set is only built when needed; the short-circuit on innerEdgesOnly keeps the
                // null set from being read. An inner edge is seen from both ends, which does not
                // change a maximum.
                var nodeSet = innerEdgesOnly ? new HashSet<Node>(nodes) : null;
                foreach (Node node in nodes) {
                    foreach (Edge edge in node.Edges) {
                        if (!innerEdgesOnly || nodeSet.Contains(edge.Opposite(node))) {
                            if (minimumLengths != null) {
                                length = Math.Max(length, minimumLengths[edge]);
                            }

                            if (preferredLengths != null) {
                                double? preferred = preferredLengths[edge];
                                if (preferred.HasValue) {
                                    if (preferred.Value > 0) {
                                        length = Math.Max(length, preferred.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return length;
        }

        /// <summary>
        /// Returns the cluster/subcomponent configuration for the specified component.
        /// </summary>
        internal static IMapper<Node, int> GetComponentMapper(SubstructureBase component) {
            // More than one node group takes precedence and gives group indices; otherwise node
            // types are used if the graph provides them, and with neither the result is null.
            if (component.NodeGroups.Count > 1) {
                return NodeGroupComparer.CreateGroupIndices(component);
            }

            IMapper<Node, object> nodeTypes = component.Vgis.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
            return nodeTypes != null ? NodeTypeComparer.CreateTypeIndices(component.Vgis, nodeTypes) : null;
        }
    }

    /// <summary>
    /// A helper base class that lays out a component on an internal copy of its subgraph.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Creates an internal copy of the component's nodes and the edges between them.
    /// </para>
    /// <para>
    /// Invokes <see cref="LayoutCopy(LayoutGraph)" /> after the internal graph was set up.
    /// </para>
    /// <para>
    /// Applies the new node sizes, node positions and edge paths to the original graph.
    /// </para>
    /// </remarks>
    internal abstract class SubgraphLayoutBase {
        /// <summary>
        /// These four maps are rebuilt on each ApplyLayout call by CreateCopy and stay filled
        /// afterwards, so OnAfterLayout, GetRoot and the Get* lookups can still translate between
        /// copy and original. Before the first call they are null.
        /// </summary>
        private IMapper<Node, Node> originalToCopyNodes;
        private IMapper<Node, Node> copyToOriginalNodes;
        private IMapper<Edge, Edge> originalToCopyEdges;
        private IMapper<Edge, Edge> copyToOriginalEdges;
        private IComparer<Node> nodeComparer;

        /// <summary>
        /// Calculates the new layout.
        /// </summary>
        /// <param name="graph">The graph to be layouted</param>
        protected internal abstract void LayoutCopy(LayoutGraph graph);

        /// <summary>
        /// Gets or sets the node comparator for the internal node order.
        /// </summary>
        public IComparer<Node> NodeComparer {
            // When this is non-null, ApplyLayout sorts the copy's nodes with it before LayoutCopy
            // runs.
            get { return nodeComparer; }
            set { nodeComparer = value; }
        }

        internal static IComparer<Node> CreateNodeComparer(SubstructureBase component) {
            // Builds a chain with a size comparer at the bottom. A type comparer wraps it when
            // node types exist, and a group comparer wraps the result when the component has node
            // groups. Each wrapper is handed the previous comparer through Cgo0 and then becomes
            // the outermost comparer.
            LayoutGraph graph = component.Vgis;
            NodeComparerBase<Node> comparer = new NodeSizeComparer();
            IMapper<Node, object> nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
            if (nodeTypes != null) {
                NodeTypeComparer typeComparer = new NodeTypeComparer(graph, nodeTypes);
                typeComparer.Cgo0(comparer);
                comparer = typeComparer;
            }

            if (!CollectionUtil.IsNullOrEmpty<NodeGroup>(component.NodeGroups)) {
                NodeGroupComparer clusterComparer = new NodeGroupComparer(component);
                clusterComparer.Cgo0(comparer);
                comparer = clusterComparer;
            }

            return comparer;
        }

        /// <summary>
        /// Empty constructor
        /// </summary>
        protected SubgraphLayoutBase() { }

        /// <summary>
        /// Layout a subcomponent with this layout algorithm.
        /// </summary>
        ///<param name="component">the component.</param>
        public void ApplyLayout(SubstructureBase component) {
            // If component.Nodes.tRP is zero, nothing at all happens, not even the OnBeforeLayout
            // or OnAfterLayout callbacks.
            if (component.Nodes.tRP == 0) {
                return;
            }

            LayoutGraph graph = component.Vgis;
            // Runs before the copy is built, so changes the callback makes to the original graph
            // are carried into the copy.
            OnBeforeLayout(component, graph);
            // New maps per call keep mappings from a previously laid out component from mixing
            // with this one.
            originalToCopyNodes = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            copyToOriginalNodes = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            originalToCopyEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
            copyToOriginalEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
            LayoutGraph copy = CreateCopy(component.Nodes, graph);

            if (NodeComparer != null) {
                // The copy's nodes are compared through their originals, because the comparer was
                // built on data of the original graph.
                copy.SortNodes(CompareOriginalNodes);
            }

            LayoutCopy(copy);
            // Results are written back before OnAfterLayout, so the callback sees the original
            // graph with its new geometry.
            ApplyToOriginal(copy);
            OnAfterLayout(component, graph, copy);
        }

        private void ApplyToOriginal(LayoutGraph copy) {
            // Every copy node was mapped in CreateCopy, so each has an original. The size is set
            // before the center so the center lands exactly where the copy's center is after a
            // resize.
            foreach (Node copyNode in copy.Nodes) {
                Node original = GetOriginalNode(copyNode);
                original.Layout.SetSize(copyNode.Layout.Width, copyNode.Layout.Height);
                original.Layout.SetCenter(copyNode.Layout.Center.X, copyNode.Layout.Center.Y);
            }

            foreach (Edge copyEdge in copy.Edges) {
                // Only edges present in the copy get new paths; original edges to nodes outside
                // the component are left untouched.
                GraphPathHelpers.SetPathPoints(GetOriginalEdge(copyEdge), GraphPathHelpers.GetPathPoints(copyEdge));
            }
        }

        /// <summary>
        /// Gets the corresponding sub graph node of the given original graph node.
        /// </summary>
        internal Node GetCopyNode(Node original) {
            // Returns null before the first ApplyLayout. CreateCopy treats a null result from the
            // underlying map as "not part of the component".
            return originalToCopyNodes?[original];
        }

        /// <summary>
        /// Gets the corresponding original node of the given sub graph node.
        /// </summary>
        internal Node GetOriginalNode(Node copy) {
            return copyToOriginalNodes?[copy];
        }

        /// <summary>
        /// Gets the corresponding sub graph edge of the given original graph edge.
        /// </summary>
        internal Edge GetCopyEdge(Edge original) {
            return originalToCopyEdges?[original];
        }

        /// <summary>
        /// Gets the corresponding original edge of the given sub graph edge.
        /// </summary>
        internal Edge GetOriginalEdge(Edge copy) {
            return copyToOriginalEdges?[copy];
        }

        /// <summary>
        /// Callback operation invoked before the layout algorithm starts.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="graph">Original graph to layout</param>
        internal virtual void OnBeforeLayout(SubstructureBase component, LayoutGraph graph) { }

        /// <summary>
        /// Callback operation invoked after the layout of the internal copy of the sub graph is calculated.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="graph">Original graph.</param>
        /// <param name="copy">Layouted internal copy of the original graph.</param>
        internal virtual void OnAfterLayout(SubstructureBase component, LayoutGraph graph, LayoutGraph copy) { }

        /// <summary>
        /// Sets up the layout of the internal copy of the sub graph.
        /// </summary>
        private LayoutGraph CreateCopy(YList<Node> nodes, LayoutGraph graph) {
            LayoutGraph copy = new LayoutGraph();
            // Group padding and minimum group size data are copied under the same keys only when
            // the original graph has them, so LayoutCopy sees the same settings on the copy.
            IMapper<Node, InsetsD?> paddings = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
            IMapper<Node, InsetsD?> copyPaddings = null;
            if (paddings != null) {
                copyPaddings = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, InsetsD?>();
                copy.Context.AddItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey, copyPaddings);
            }

            IMapper<Node, SizeD?> minimumSizes = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
            IMapper<Node, SizeD?> copyMinimumSizes = null;
            if (minimumSizes != null) {
                copyMinimumSizes = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, SizeD?>();
                copy.Context.AddItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey, copyMinimumSizes);
            }

            foreach (Node node in nodes) {
                // The copy starts at the original size and top-left position, so LayoutCopy can
                // work from the current geometry.
                SizeD size = new SizeD(node.Layout.Width, node.Layout.Height);
                Node copyNode = copy.CreateNode();
                copyNode.Layout.SetSize(size.Width, size.Height);
                copyNode.Layout.TopLeft = node.Layout.TopLeft;
                originalToCopyNodes[node] = copyNode;
                copyToOriginalNodes[copyNode] = node;
                if (minimumSizes != null) {
                    copyMinimumSizes[copyNode] = minimumSizes[node];
                }

                if (paddings != null) {
                    copyPaddings[copyNode] = paddings[node];
                }
            }

            // Edges are created in a second pass, after every node has a copy. Going over
            // out-edges only means each edge is visited once, from its source, and a null copy
            // target means the edge leaves the component and is skipped.
            foreach (Node node in nodes) {
                Node copySource = originalToCopyNodes[node];
                foreach (Edge edge in node.OutEdges) {
                    Node copyTarget = originalToCopyNodes[edge.Target];
                    if (copyTarget != null) {
                        Edge copyEdge = copy.CreateEdge(copySource, copyTarget);
                        originalToCopyEdges[edge] = copyEdge;
                        copyToOriginalEdges[copyEdge] = edge;
                    }
                }
            }

            return copy;
        }

        /// <summary>
        /// Sort callback: it translates copy nodes back to originals before asking NodeComparer.
        /// </summary>
        private int CompareOriginalNodes(Node first, Node second) {
            Node firstOriginal = GetOriginalNode(first);
            Node secondOriginal = GetOriginalNode(second);
            return NodeComparer.Compare(firstOriginal, secondOriginal);
        }
    }

    internal class TreeSubstructureHandler : SubstructureManager {
        internal TreeSubstructureHandler(OrganicLayout layout, IMapper<Node, SubstructureBase> components) : base(layout, components) {
            // minimumSize is the smallest node count a tree must have to become a substructure.
            minimumSize = layout.TreeSubstructureSize;
        }

        internal override List<SubstructureBase> CreateSubstructureParameters(LayoutGraph graph) {
            // Each tree gets the layout-wide node distance and an edge length computed over edges
            // inside the tree only. RadialTree selects igQs, Oriented selects
            // LevelAlignedTreeSubstructure, and any other style selects GgQI. The directedness
            // flag in Item2 is not passed on.
            Tuple<YList<Node>, bool>[] trees = FindTrees(graph);
            List<SubstructureBase> components = new List<SubstructureBase>();
            for (int index = 0; index < trees.Length; index++) {
                YList<Node> treeNodes = trees[index].Item1;
                double nodeDistance = OrganicLayoutHelper.GetMinimumNodeDistance(algorithm);
                double edgeLength = OrganicLayoutHelper.GetPreferredEdgeLength(algorithm, graph, treeNodes, true);
                SubstructureBase component;
                if (algorithm.TreeSubstructureStyle == TreeSubstructureStyle.RadialTree) {
                    component = new igQs(treeNodes, graph, nodeDistance, edgeLength, true);
                } else if (algorithm.TreeSubstructureStyle == TreeSubstructureStyle.Oriented) {
                    component = new LevelAlignedTreeSubstructure(treeNodes, graph, nodeDistance, edgeLength, true);
                } else {
                    component = new GgQI(treeNodes, graph, nodeDistance, edgeLength, true);
                }

                components.Add(component);
            }

            return components;
        }

        /// <returns>An array of trees. The second item in the pair denotes whether the tree is directed.</returns>
        private Tuple<YList<Node>, bool>[] FindTrees(LayoutGraph graph) {
            YList<Tuple<YList<Node>, bool>> trees = new YList<Tuple<YList<Node>, bool>>();
            // A tree with n nodes has n - 1 edges, so a graph with fewer nodes or edges cannot
            // hold a tree of minimumSize. Example: minimumSize 4 needs at least 4 nodes and 3
            // edges.
            if (graph.Nodes.Count < minimumSize || graph.Edges.Count < minimumSize - 1) {
                return new Tuple<YList<Node>, bool>[0];
            }

            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            LayoutGraphHider hider = new LayoutGraphHider(graph);
            YList<Node> groupNodes = new YList<Node>();
            foreach (Node node in graph.Nodes) {
                if (grouping.IsGroupNode(node)) {
                    groupNodes.Add(node);
                }
            }

            // With group nodes hidden and edges between different parents or different cells
            // hidden, any tree found lies inside one group and one cell.
            hider.HideNodes(groupNodes);
            foreach (Edge edge in graph.Edges) {
                if (grouping.GetParent(edge.Source) != grouping.GetParent(edge.Target) || !AreInSameCell(edge.Source, edge.Target)) {
                    hider.Hide(edge);
                }
            }

            // Degrees are recorded after cross edges are hidden but before disallowed nodes are. A
            // later drop in degree therefore marks a node that touched a disallowed node.
            IMapper<Node, int> originalDegrees = graph.CreateNodeDataMap<int>();
            StoreDegrees(graph, originalDegrees);
            foreach (Node node in graph.Nodes) {
                if (!IsAllowedInSubstructure(node)) {
                    hider.Hide(node);
                }
            }

            // The partition hider only exists with more than one node type. Each loop iteration
            // calls GXNM with the current type before searching, and YXNP is called once after the
            // loop.
            IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            IList<object> nodeTypes = GetNodeTypes(graph);
            PartitionNodeHider<object> typeFilter = null;
            if (nodeTypes.Count > 1) {
                typeFilter = new PartitionNodeHider<object>(graph, this.nodeTypes);
            }

            foreach (object nodeType in nodeTypes) {
                if (typeFilter != null) {
                    typeFilter.GXNM(nodeType);
                }

                YList<Edge> reversedEdges = new YList<Edge>();
                // flags[0] is true when every edge is undirected; flags[1] is true when undirected
                // and directed edges are both present. Edges with negative directedness are
                // reversed here and reversed back by RestoreEdges at the end of the iteration.
                bool[] flags = ReverseDirectedEdges(graph, directedness, reversedEdges);
                bool allUndirected = flags[0];
                bool mixed = flags[1];
                // The visible graph is taken as one tree only if no node lost a neighbour to
                // hiding and the graph passes the tree test. It counts as directed only when every
                // edge has non-zero directedness.
                if (HasOriginalDegrees(graph.Nodes, originalDegrees) && IsTree(graph, flags)) {
                    if (graph.Nodes.Count >= minimumSize) {
                        trees.Add(new Tuple<YList<Node>, bool>(graph.Nodes.ToYList<Node>(), !allUndirected && !mixed));
                    }
                } else {
                    YList<Node> helperNodes = new YList<Node>();
                    Node firstHelper = null;
                    Node secondHelper = null;
                    foreach (Node node in graph.Nodes) {
                        // Each node whose degree changed is joined to both helpers, and the
                        // helpers are joined to each other. That node then lies on a triangle, so
                        // the graph around it is not tree-shaped. The helpers are created once per
                        // iteration and removed right after collecting.
                        if (node.Degree != originalDegrees[node]) {
                            if (firstHelper == null) {
                                firstHelper = graph.CreateNode();
                                helperNodes.Add(firstHelper);
                                secondHelper = graph.CreateNode();
                                helperNodes.Add(secondHelper);
                                graph.CreateEdge(firstHelper, secondHelper);
                            }

                            graph.CreateEdge(node, firstHelper);
                            graph.CreateEdge(node, secondHelper);
                        }
                    }

                    trees.AddAll(CollectTrees(graph, directedness, allUndirected, mixed, minimumSize));
                    foreach (Node helperNode in helperNodes) {
                        graph.Remove(helperNode);
                    }
                }

                RestoreEdges(graph, reversedEdges);
            }

            // Stars and chains are removed from the result, using the cursor so that removal
            // during iteration stays consistent.
            for (ICursor<Tuple<YList<Node>, bool>> cursor = trees.GetCursor(); cursor.Ok; cursor.Next()) {
                YList<Node> treeNodes = cursor.Current.Item1;
                if (IsStar(treeNodes, cursor.Current.Item2) || IsChain(treeNodes)) {
                    trees.RemoveAt(cursor);
                }
            }

            if (typeFilter != null) {
                typeFilter.YXNP();
            }

            // The degree map is released and every hidden node and edge is shown again before
            // returning.
            graph.DisposeDataMap<int>(originalDegrees);
            hider.UnhideAll();
            return trees.ToArray();
        }

        private static bool IsStar(YList<Node> nodes, bool directed) {
            HashSet<Node> nodeSet = new HashSet<Node>(nodes);
            // A tree with no edge between its nodes, such as a single node, is not a star.
            Edge edge = FindInnerEdge(nodes.First, nodeSet);
            if (edge == null) {
                return false;
            }

            if (directed) {
                // In the directed case the tree is a star if the edge's source has n - 1 inner
                // out-edges or its target has n - 1 inner in-edges. Example: with 4 nodes, one
                // node needs 3 inner edges.
                if (CountInnerEdges(edge.Source, nodeSet, edge.Source.OutEdges) == nodes.Count - 1) {
                    return true;
                }

                return CountInnerEdges(edge.Target, nodeSet, edge.Target.InEdges) == nodes.Count - 1;
            }

            // Undirected: the end with more than one inner edge is taken as the candidate center.
            // With two nodes the target is picked, and its single edge equals n - 1 = 1, so that
            // tree counts as a star.
            Node center = CountInnerEdges(edge.Source, nodeSet, edge.Source.Edges) > 1 ? edge.Source : edge.Target;
            return CountInnerEdges(center, nodeSet, center.Edges) == nodes.Count - 1;
        }

        private static Edge FindInnerEdge(Node node, ISet<Node> nodeSet) {
            foreach (Edge edge in node.Edges) {
                // Self-loops are skipped so that a node is never treated as its own neighbour.
                if (!edge.SelfLoop && nodeSet.Contains(edge.Opposite(node))) {
                    return edge;
                }
            }

            return null;
        }

        private static int CountInnerEdges(Node node, ISet<Node> nodeSet, ILinkedItemEnumerable<Edge> edges) {
            int count = 0;
            foreach (Edge edge in edges) {
                // Counts edges whose other end is in the set, ignoring self-loops; parallel edges
                // each count.
                if (!edge.SelfLoop && nodeSet.Contains(edge.Opposite(node))) {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// A chain has every inner degree 1 or 2 and exactly two ends. Example: a-b-c gives degrees
        /// 1, 2, 1, so it is a chain; a single node has degree 0 and fails.
        /// </summary>
        private static bool IsChain(YList<Node> nodes) {
            HashSet<Node> nodeSet = new HashSet<Node>(nodes);
            int endCount = 0;
            foreach (Node node in nodes) {
                int degree = CountInnerEdges(node, nodeSet, node.Edges);
                if (degree == 1) {
                    endCount++;
                } else if (degree != 2) {
                    return false;
                }
            }

            return endCount == 2;
        }

        private void StoreDegrees(LayoutGraph graph, IMapper<Node, int> degrees) {
            foreach (Node node in graph.Nodes) {
                degrees[node] = node.Degree;
            }
        }

        private IList<object> GetNodeTypes(LayoutGraph graph) {
            List<object> types = new List<object>();
            // Without type data the list holds one null entry, so FindTrees runs its loop once
            // over the whole graph.
            if (nodeTypes == null) {
                types.Add(null);
                return types;
            }

            // Distinct types in first-seen order; a null type counts as its own entry.
            HashSet<object> seen = new HashSet<object>();
            foreach (Node node in graph.Nodes) {
                object type = nodeTypes[node];
                if (seen.Add(type)) {
                    types.Add(type);
                }
            }

            return types;
        }

        private bool[] ReverseDirectedEdges(LayoutGraph graph, IMapper<Edge, double?> directedness, YList<Edge> reversedEdges) {
            bool allUndirected = true;
            bool mixed = false;
            if (directedness != null) {
                bool hasUndirected = false;
                foreach (Edge edge in graph.Edges) {
                    // A missing value counts as 0, meaning undirected. Example: values 1, -1, 0
                    // give allUndirected false and hasUndirected true, so mixed is true, and the
                    // -1 edge is reversed. Without a directedness map the result is {true, false}.
                    double value = directedness[edge].GetValueOrDefault();
                    if (value != 0) {
                        allUndirected = false;
                        if (value < 0) {
                            graph.ReverseEdge(edge);
                            reversedEdges.Add(edge);
                        }
                    } else {
                        hasUndirected = true;
                    }
                }

                mixed = hasUndirected && !allUndirected;
            }

            return new[] { allUndirected, mixed };
        }

        private static bool HasOriginalDegrees(ILinkedItemEnumerable<Node> nodes, IMapper<Node, int> originalDegrees) {
            foreach (Node node in nodes) {
                // Returns false as soon as one visible node has fewer edges than were recorded
                // before disallowed nodes were hidden.
                if (originalDegrees[node] != node.Degree) {
                    return false;
                }
            }

            return true;
        }

        private static bool IsTree(LayoutGraph graph, bool[] flags) {
            bool allUndirected = flags[0];
            bool mixed = flags[1];
            bool result = false;
            // A mixed graph never passes; otherwise the undirected or directed tree test is chosen
            // by the flags.
            if (allUndirected) {
                result = TreeAlgorithms.IsTree(graph, false);
            } else if (!mixed) {
                result = TreeAlgorithms.IsTree(graph, true);
            }

            return result;
        }

        /// <summary>
        /// Collects all tree-shaped subparts of the given graph that have at least the given size.
        /// The second element of the pair denotes whether the tree is directed.
        /// </summary>
        private static IList<Tuple<YList<Node>, bool>> CollectTrees(LayoutGraph graph, IMapper<Edge, double?> directedness, bool allUndirected, bool mixed, int minimumSize) {
            YList<Tuple<YList<Node>, bool>> trees = new YList<Tuple<YList<Node>, bool>>();
            bool directed = !allUndirected && !mixed;
            // Purely undirected or purely directed graphs use the library subtree search filtered
            // by size; a mixed graph goes to CollectMixedTrees. The `|` operator evaluates both
            // flags, which has no side effects here.
            if (allUndirected | directed) {
                foreach (YList<Node> treeNodes in TreeAlgorithms.GetSubtrees(graph, !allUndirected)) {
                    if (treeNodes.Count >= minimumSize) {
                        trees.Add(new Tuple<YList<Node>, bool>(treeNodes, directed));
                    }
                }
            } else {
                trees.AddAll(CollectMixedTrees(graph, directedness, minimumSize));
            }

            return trees;
        }

        private static IList<Tuple<YList<Node>, bool>> CollectMixedTrees(LayoutGraph graph, IMapper<Edge, double?> directedness, int minimumSize) {
            List<Tuple<YList<Node>, bool>> trees = new List<Tuple<YList<Node>, bool>>();
            // Arrays are indexed by node.Index and sized by the node count. The first pass peels
            // directed subtrees upward from directed leaves; the second pass peels undirected
            // subtrees from undirected leaves whose neighbour has no directed subtree.
            YList<Node>[] directedSubtrees = new YList<Node>[graph.Nodes.Count];
            YList<Node>[] undirectedSubtrees = new YList<Node>[graph.Nodes.Count];
            int[] directedChildCounts = new int[graph.Nodes.Count];
            int[] undirectedChildCounts = new int[graph.Nodes.Count];
            YList<Node> directedQueue = new YList<Node>();
            YList<Node> undirectedQueue = new YList<Node>();
            HashSet<Node> queued = new HashSet<Node>();
            IMapper<Node, Edge> parentEdges = graph.CreateNodeDataMap<Edge>();
            foreach (Node node in graph.Nodes) {
                if (node.Degree == 1) {
                    Edge edge = node.FirstEdge;
                    // Only leaves whose single edge is directed and points into them start the
                    // directed pass.
                    if (!IsUndirected(edge, directedness) && edge.Target == node) {
                        directedQueue.Add(node);
                        directedSubtrees[node.Index] = new YList<Node>();
                    }
                }
            }

            while (directedQueue.tRP != 0) {
                Node child = directedQueue.Pop();
                Node parent = child.FirstInEdge.Source;
                int parentIndex = parent.Index;
                if (directedSubtrees[parentIndex] == null) {
                    directedSubtrees[parentIndex] = new YList<Node>();
                }

                YList<Node> parentSubtree = directedSubtrees[parentIndex];
                parentSubtree.Add(child);
                parentSubtree.Splice(directedSubtrees[child.Index]);
                directedChildCounts[parentIndex]++;
                // A parent is queued once all but one of its edges belong to finished children and
                // its single in-edge is directed. Example: r→a, a→b, a→c, and r with one
                // undirected edge. After b and c, a has count 2 = 3 - 1 and is queued. After a,
                // r's list holds a then b and c, but r's in-degree is 0, so r stops there.
                if (directedChildCounts[parentIndex] == parent.Degree - 1 && parent.InDegree == 1 && !IsUndirected(parent.FirstInEdge, directedness)) {
                    directedQueue.AddLast(parent);
                }
            }

            HashSet<Node> roots = new HashSet<Node>();
            foreach (Node node in graph.Nodes) {
                int index = node.Index;
                YList<Node> subtree = directedSubtrees[index];
                if (subtree != null) {
                    // A node with a collected list becomes a directed tree root when list size + 1
                    // reaches minimumSize; it is placed first in its list. In the example, [r, a,
                    // b, c] qualifies for a minimumSize up to 4.
                    if (subtree.Count + 1 >= minimumSize && !roots.Contains(node)) {
                        roots.Add(node);
                        subtree.AddFirst(node);
                        trees.Add(new Tuple<YList<Node>, bool>(subtree, true));
                    }
                } else if (node.Degree == 1) {
                    Edge edge = node.FirstEdge;
                    if (IsUndirected(edge, directedness)) {
                        Node neighbor = edge.Opposite(node);
                        // An undirected leaf is only used when its neighbour is not already the
                        // root of a directed subtree, which keeps the two passes from claiming the
                        // same branch.
                        if (directedSubtrees[neighbor.Index] == null) {
                            undirectedQueue.Add(node);
                            undirectedSubtrees[node.Index] = new YList<Node>();
                            queued.Add(node);
                            parentEdges[node] = edge;
                        }
                    }
                }
            }

            while (undirectedQueue.tRP != 0) {
                Node child = undirectedQueue.Pop();
                Node parent = parentEdges[child].Opposite(child);
                int parentIndex = parent.Index;
                if (undirectedSubtrees[parentIndex] == null) {
                    undirectedSubtrees[parentIndex] = new YList<Node>();
                }

                YList<Node> parentSubtree = undirectedSubtrees[parentIndex];
                parentSubtree.Add(child);
                parentSubtree.Splice(undirectedSubtrees[child.Index]);
                undirectedChildCounts[parentIndex]++;
                // When all but one edge of the parent are done, it is queued only if some
                // undirected edge leads to a neighbour that is neither queued nor a directed root.
                // If several qualify, the last one seen becomes its parent edge.
                if (undirectedChildCounts[parentIndex] == parent.Degree - 1) {
                    bool hasParentEdge = false;
                    foreach (Edge edge in parent.Edges) {
                        Node neighbor = edge.Opposite(parent);
                        if (!queued.Contains(neighbor) && directedSubtrees[neighbor.Index] == null && IsUndirected(edge, directedness)) {
                            hasParentEdge = true;
                            parentEdges[parent] = edge;
                        }
                    }

                    if (hasParentEdge) {
                        undirectedQueue.AddLast(parent);
                        queued.Add(parent);
                    }
                }
            }

            foreach (Node node in graph.Nodes) {
                YList<Node> subtree = undirectedSubtrees[node.Index];

                // Nodes already used as directed roots are skipped, so no node heads two trees.
                if (subtree != null && subtree.Count + 1 >= minimumSize && !roots.Contains(node)) {
                    roots.Add(node);
                    subtree.AddFirst(node);
                    trees.Add(new Tuple<YList<Node>, bool>(subtree, false));
                }
            }

            // The parent-edge map is released before returning.
            graph.DisposeDataMap<Edge>(parentEdges);
            return trees;
        }

        private void RestoreEdges(LayoutGraph graph, YList<Edge> reversedEdges) {
            foreach (Edge edge in reversedEdges) {
                // Reversing each edge a second time undoes the earlier reversal.
                graph.ReverseEdge(edge);
            }
        }

        private static bool IsUndirected(Edge edge, IMapper<Edge, double?> directedness) {
            // A missing value counts as undirected. The map is non-null here because this is only
            // reached in the mixed case, which requires directedness data.
            return directedness[edge].GetValueOrDefault() == 0;
        }
    }

    internal abstract class TreeComponentBase : SubstructureBase {
        /// <summary>
        /// Distance and edge length are fixed at construction; connectorNode is set by aNDK, and
        /// rotateToConnection controls whether iNDU rotates the tree.
        /// </summary>
        protected readonly double minimumNodeDistance;
        protected readonly double preferredEdgeLength;
        protected Node connectorNode;
        protected bool rotateToConnection = true;

        internal TreeComponentBase(YList<Node> nodes, LayoutGraph graph, double minimumNodeDistance, double preferredEdgeLength, bool rotateToConnection) : base(nodes, graph) {
            this.minimumNodeDistance = minimumNodeDistance;
            this.preferredEdgeLength = preferredEdgeLength;
            this.rotateToConnection = rotateToConnection;
        }

        public Node GetRoot(LayoutGraph graph, SubgraphLayoutBase layout) {
            // With outgoing edges the root is the copy of the connector node, which requires the
            // maps that ApplyLayout builds; otherwise TreeAlgorithms.GetRoot picks it from the
            // graph.
            return OutgoingEdges != null ? layout.GetCopyNode(connectorNode) : TreeAlgorithms.GetRoot(graph);
        }

        protected override HashSet<Node> aNDK() {
            HashSet<Node> nodes = base.aNDK();
            // Only the first outgoing edge is looked at; its end inside this component's node set
            // becomes the connector node.
            Edge connection = OutgoingEdges == null ? null : OutgoingEdges.First;
            if (connection != null) {
                connectorNode = nodes.Contains(connection.Source) ? connection.Source : connection.Target;
            }

            return nodes;
        }

        protected override void iNDU(LayoutGraphHider hider, PointD center) {
            // Does nothing when rotation is disabled or the component has no outgoing edges.
            if (!rotateToConnection || OutgoingEdges == null) {
                return;
            }

            PointD connectorCenter = connectorNode.Layout.Center;
            MutableVector2D connectorDirection = OrganicLayoutHelper.CreateDirection(center, connectorCenter);
            YList<Node> neighbors = new YList<Node>();
            foreach (Edge edge in OutgoingEdges) {
                neighbors.Add(edge.Opposite(connectorNode));
            }

            // The direction from the center to the connector is compared with the direction from
            // the center to the average position of the outside neighbours. Example: center (0,
            // 0), connector (10, 0) and neighbour average (0, 10) give vectors a quarter turn
            // apart. The angle, the center and this component are then passed to a
            // CenteredSubstructureLayout through pgim, xgi3 and VgSR.
            PointD neighborCenter = OrganicLayoutHelper.GetCenter(neighbors.ToArray()).Value;
            MutableVector2D neighborDirection = OrganicLayoutHelper.CreateDirection(center, neighborCenter);
            double angle = MutableVector2D.AngleBetween(connectorDirection, neighborDirection);
            CenteredSubstructureLayout rotation = new CenteredSubstructureLayout();
            rotation.pgim(angle);
            rotation.xgi3(center);
            rotation.VgSR(this);
        }
    }
}
