/*
 * Routes bundled edges by building trees of dummy helper nodes and running each edge along the
 * path that joins its two ends in those trees. CircleBundlingAlgorithm makes one leaf per source
 * node and groups the leaves by cluster id. It then builds three helper hierarchies (out, in,
 * neutral) on rings between the leaves and a root at the circle center, and links helpers at
 * matching positions as twin and dummy. NX8j gives each node that has a tree parent out, in and
 * neutral dummies and wires them to the dummies of that parent. Both classes route edges through
 * the base class, remove the dummies and fit Béziers, all while the node data map is still alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Places helper nodes on concentric rings, and takes the angle and placement of each group
    /// from the real positions of the leaves it gathers.
    /// </summary>
    internal class CircleBundlingAlgorithm : BundlingAlgorithmBase
    {
        /// <summary>
        /// Outer ring radius. Group helpers sit at radius minus the cluster offset, and the two
        /// inner levels sit at radius/2 and radius/6. For example, radius 300 gives 150 and 50.
        /// </summary>
        private readonly double radius;
        private PointD center;
        /// <summary>
        /// Computed positions for the root, the leaves and every helper. Only ApplyDummyPositions
        /// writes them to node layouts.
        /// </summary>
        private IMapper<Node, PointD> positions;
        /// <summary>
        /// Hub at the circle center. Every hierarchy connects its innermost level to it, and it is
        /// its own twin and dummy.
        /// </summary>
        private Node rootNode;
        private readonly YList<Node> sourceNodes;
        /// <summary>
        /// Cluster id of each source node, copied into the index of its leaf.
        /// ComputeAverageDistances and BuildHierarchy use these ids as array and map indices, so
        /// they are expected to run 0..count-1.
        /// </summary>
        private readonly IMapper<Node, int> clusterIds;

        public CircleBundlingAlgorithm(double radius, IEnumerable<Node> nodes, IMapper<Node, int> clusterIds)
        {
            this.radius = radius;
            sourceNodes = new YList<Node>(nodes);
            this.clusterIds = clusterIds;
        }

        public override void ApplyLayout([zaldaNia.Annotations.NotNull] LayoutGraph graph)
        {
            // The EdgeBundling settings must be registered under BundlingDataKey on the graph
            // context, or layout stops here.
            edgeBundling = graph.Context.GetData<EdgeBundling>(BundlingDataKey);
            if (edgeBundling == null)
            {
                throw new InvalidOperationException("No DataProvider holding EdgeBundling instance registered");
            }
            nodeInfos = graph.CreateNodeDataMap<NodeInfo>();
            this.graph = graph;
            center = GetCircleCenter(graph.Create_Node_Cursor()).Value;
            positions = zaldaNia.Utils.Mappers.CreateMapper<Node, PointD>();
            // This count is taken before leaves and helpers are added. BuildHierarchy divides
            // cluster sizes by it to get each cluster's share of the full circle.
            int nodeCount = graph.Nodes.Count;
            InitializeNodeInfos();
            YList<Node> leafNodes = CreateLeafNodes(sourceNodes, clusterIds);
            // The null check below creates a member list the first time a cluster id appears. Keys
            // stay sorted, so clusters are visited by id.
            IDictionary<object, ArrayList<Node>> clusters = new SortedMap<object, ArrayList<Node>>();
            foreach (Node leaf in leafNodes)
            {
                object clusterId = GetNodeInfo(leaf).GetIndex();
                if (clusters[clusterId] == null)
                {
                    clusters[clusterId] = new ArrayList<Node>();
                }
                clusters[clusterId].Append(leaf);
            }
            // Clusters whose members lie farther apart get a larger offset, so their group helpers
            // are pulled further inward from the rim.
            double[] averageDistances = ComputeAverageDistances(clusters);
            double[] offsets = ComputeOffsets(averageDistances, clusters.Count);
            // The root is created before the hierarchies because every call to BuildHierarchy
            // connects its innermost level to it.
            rootNode = graph.CreateNode();
            nodeInfos[rootNode] = new NodeInfo(0);
            positions[rootNode] = new PointD(center.X, center.Y);
            // Each leaf takes the center of its original node, so the rings are laid out around
            // the real positions.
            foreach (Node leaf in leafNodes)
            {
                Node original = GetNodeInfo(leaf).GetOriginal();
                double x = original.Layout.CenterX;
                double y = original.Layout.CenterY;
                positions[leaf] = new PointD(x, y);
            }
            // The three calls build the same structure in the same order, and only the edge
            // direction differs. The loop below relies on this to match helpers by list index.
            YList<Node> outNodes = BuildHierarchy(clusters, leafNodes, offsets, 0, rootNode, nodeCount);
            YList<Node> inNodes = BuildHierarchy(clusters, leafNodes, offsets, 1, rootNode, nodeCount);
            YList<Node> neutralNodes = BuildHierarchy(clusters, leafNodes, offsets, 2, rootNode, nodeCount);
            // Helpers at the same index stand for the same place. Out and in helpers become twins
            // of each other, and both point to the neutral helper as their dummy. GetControlPoints
            // uses these links to switch hierarchy at the common ancestor.
            for (int i = 0; i < outNodes.Count; i++)
            {
                Node outNode = outNodes[i];
                Node inNode = inNodes[i];
                Node neutralNode = neutralNodes[i];
                NodeInfo inData = GetNodeInfo(inNode);
                NodeInfo outData = GetNodeInfo(outNode);
                outData.SetTwin(inNode);
                inData.SetTwin(outNode);
                outData.SetDummy(neutralNode);
                inData.SetDummy(neutralNode);
            }
            NodeInfo rootData = GetNodeInfo(rootNode);
            rootData.SetTwin(rootNode);
            rootData.SetDummy(rootNode);
            // Helper layouts must hold their computed centers before routing, because
            // GetControlPoints reads node.Layout.Center.
            ApplyDummyPositions();
            RouteBundledEdges(graph, CollectEdges());
            // Dummies are removed only after routing, since the routed paths pass through them.
            RemoveDummyNodes();
            ApplyBezierFitting(graph, graph.Edges, 4d);
            graph.DisposeDataMap<NodeInfo>(nodeInfos);
        }

        /// <summary>
        /// Gathers the edges for which IsSourceRoot is false. Those are the edges handed to
        /// RouteBundledEdges.
        /// </summary>
        private YList<Edge> CollectEdges()
        {
            YList<Edge> edges = new YList<Edge>();
            foreach (Edge edge in graph.Edges)
            {
                if (!IsSourceRoot(edge))
                {
                    edges.Add(edge);
                }
            }
            return edges;
        }

        /// <summary>
        /// Removes every node for which IsRoot holds.
        /// </summary>
        private void RemoveDummyNodes()
        {
            foreach (Node node in graph.Nodes)
            {
                if (IsRoot(node))
                {
                    graph.Remove(node);
                }
            }
        }

        /// <summary>
        /// Writes the stored position into the layout of every node for which IsRoot holds.
        /// </summary>
        private void ApplyDummyPositions()
        {
            foreach (Node node in graph.Nodes)
            {
                if (IsRoot(node))
                {
                    PointD position = positions[node];
                    node.Layout.SetCenter(position.X, position.Y);
                }
            }
        }

        /// <summary>
        /// Builds one hierarchy. It splits each cluster into arc groups, then adds two inner levels
        /// that pair nodes up, and finally hangs the last level from the root. It returns every
        /// helper in creation order.
        /// </summary>
        private YList<Node> BuildHierarchy(IDictionary<object, ArrayList<Node>> clusters, YList<Node> leafNodes, double[] offsets, sbyte direction, Node root, int nodeCount)
        {
            YList<Node> allNodes = new YList<Node>();
            int clusterCount = clusters.Keys.Count;
            double[] angles = new double[clusterCount];
            // Angle is the cluster's share of the circle. For example, 5 members out of nodeCount
            // 20 gives 2π·5/20 ≈ 1.571.
            for (int index = 0; index < angles.Length; index++)
            {
                int clusterSize = clusters[index].Size();
                angles[index] = 2d * Math.PI * clusterSize / nodeCount;
            }
            YList<Node> levelNodes = new YList<Node>();
            // Maps each leaf to its cluster id for the stable sort below. A stable sort keeps the
            // input order when ids are equal.
            IMapper<Node, int> clusterOf = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            foreach (Node leaf in leafNodes)
            {
                int clusterId = GetNodeInfo(leaf).GetIndex();
                clusterOf[leaf] = clusterId;
            }
            for (int index = 0; index < clusterCount; index++)
            {
                ArrayList<Node> cluster = clusters[index];
                cluster.StableSort((node1, node2) =>
                {
                    if (clusterOf[node1] < clusterOf[node2])
                    {
                        return -1;
                    }
                    if (clusterOf[node1] == clusterOf[node2])
                    {
                        return 0;
                    }
                    return 1;
                });
                double angle = angles[index];
                double maxAngle = 1.2566370614359172;
                int size = cluster.Size();
                // Clusters with wide arcs are split so that one group spans at most maxAngle. For
                // example, angle 1.571 gives ceil(1.571/1.2566) = 2 groups. With 5 members the
                // groupSize is 5/2 = 2, and start goes 0, 2, 4, which makes groups of 2, 2 and 1.
                int groupCount = size != 1 ? (int)Math.Ceiling(angle / maxAngle) : 1;
                int groupSize = size < groupCount ? size : size / groupCount;
                for (int start = 0; start < size;)
                {
                    // A new group helper is made for each slice of the cluster, and each member of
                    // that slice is connected to it in the given direction.
                    Node groupNode = graph.CreateNode();
                    levelNodes.Add(groupNode);
                    allNodes.Add(groupNode);
                    NodeInfo data = new NodeInfo(0);
                    nodeInfos[groupNode] = data;
                    Node first = null;
                    Node last = null;
                    int end = Math.Min(start + groupSize, size);
                    for (int k = start; k < end; k++)
                    {
                        Node member = cluster.Get(k);
                        Connect(groupNode, member, direction);
                        last = member;
                        if (first == null)
                        {
                            first = member;
                        }
                    }
                    // A group with several members is placed by using its first and last member. A
                    // group with one member lies on the ray from the center through that member.
                    if (end - start > 1)
                    {
                        PlaceNode(groupNode, first, last, radius - offsets[index], direction);
                    }
                    else
                    {
                        PlaceNode(groupNode, first, null, radius - offsets[index], direction);
                    }
                    start += groupSize;
                }
            }
            // The first inner level sits at radius/2, and the second, at radius/6, is connected to
            // the root.
            YList<Node> innerLevel = CreateLevel(levelNodes, radius - 1.5 * radius / 3d, direction, allNodes);
            foreach (Node node in CreateLevel(innerLevel, radius - 2.5 * radius / 3d, direction, allNodes))
            {
                Connect(root, node, direction);
            }
            return allNodes;
        }

        /// <summary>
        /// Sets the position of node at the given distance from the center. With one reference node
        /// it uses the normalized center-to-node direction. For example, center (0,0), node (300,0)
        /// and distance 225 give (225,0). With two nodes it uses GetBisector of both directions,
        /// shifted by the direction offset.
        /// </summary>
        private void PlaceNode(Node node, Node clusterStartNode, Node clusterEndNode, double distance, sbyte direction)
        {
            // Out helpers are turned -3 and in helpers +3 (in the unit GetBisector expects) against the
            // neutral ones. This keeps the bundles of the three directions from lying on top of
            // each other.
            double angleOffset;
            if (direction == 0)
                angleOffset = -3d;
            else if (direction == 1)
                angleOffset = 3d;
            else
                angleOffset = 0d;
            PointD start = positions[clusterStartNode];
            // The vector runs from the center toward the start node, which is why center is added
            // back below to get an absolute point.
            MutableVector2D startVector = new MutableVector2D(start.X, start.Y, center.X, center.Y);
            if (clusterEndNode != null)
            {
                MutableVector2D endVector;
                PointD end = positions[clusterEndNode];
                endVector = new MutableVector2D(end.X, end.Y, center.X, center.Y);
                MutableVector2D vector = GetBisector(startVector, endVector, angleOffset);
                vector.Scale(distance);
                positions[node] = new PointD(center.X + vector.GetX(), center.Y + vector.GetY());
            }
            else
            {
                startVector.Normalize();
                startVector.Scale(distance);
                positions[node] = new PointD(center.X + startVector.GetX(), center.Y + startVector.GetY());
            }
        }

        /// <summary>
        /// Builds the next level inward. For each node that has no parent yet in this direction, it
        /// makes a parent, and that parent also adopts the following node when it can. Two
        /// neighbors share one parent this way, so each level has about half as many nodes.
        /// </summary>
        private YList<Node> CreateLevel(YList<Node> nodes, double distance, sbyte direction, YList<Node> allNodes)
        {
            YList<Node> levelNodes = new YList<Node>();
            int index = 0;
            for (ListCell<Node> cell = nodes.FirstCell; cell != null; cell = cell.Next, index++)
            {
                Node node = cell.Info;
                // The degree checked is the one that Connect's edges raise on the child. Out and
                // neutral edges run child to parent, so they count in OutDegree, and in edges run
                // parent to child, so they count in InDegree. A degree of 0 means the node is
                // still without a parent.
                if (direction == 0 && node.OutDegree < 1 || (direction == 1 && node.InDegree < 1) || (direction == 2 && node.OutDegree < 1))
                {
                    Node parent = graph.CreateNode();
                    allNodes.Add(parent);
                    levelNodes.Add(parent);
                    NodeInfo data = new NodeInfo(0);
                    Connect(parent, node, direction);
                    nodeInfos[parent] = data;
                    // Next is the following list node. For the last node only the wrap check below
                    // can supply one, and otherwise the parent keeps a single child and is placed
                    // on its ray.
                    Node next;
                    if (index != nodes.Count - 1)
                    {
                        next = nodes[index + 1];
                    }
                    else
                    {
                        Node first = nodes[0];
                        int outDegree = first.OutDegree;
                        if (index != nodes.Count - 1 && (direction == 0 && outDegree < 1 || (direction == 1 && first.InDegree < 1)) || (direction == 2 && outDegree < 1))
                        {
                            next = first;
                        }
                        else
                        {
                            next = null;
                        }
                    }
                    if (next != null)
                    {
                        Connect(parent, next, direction);
                    }
                    PlaceNode(parent, node, next, distance, direction);
                }
            }
            return levelNodes;
        }

        /// <summary>
        /// Links child to parent in one hierarchy. It records the parent in the slot for that
        /// direction and adds an edge. Out and neutral edges point to the parent, and in edges
        /// point to the child, so routes climb the out tree and descend the in tree.
        /// </summary>
        private void Connect(Node parent, Node child, sbyte direction)
        {
            NodeInfo childData = GetNodeInfo(child);
            if (direction == 0)
            {
                childData.SetFirstParent(parent);
                graph.CreateEdge(child, parent, null, RelativePosition.After, null, RelativePosition.After);
            }
            else if (direction == 1)
            {
                childData.SetSecondParent(parent);
                graph.CreateEdge(parent, child, null, RelativePosition.After, null, RelativePosition.After);
            }
            else
            {
                childData.SetParent(parent);
                graph.CreateEdge(child, parent, null, RelativePosition.After, null, RelativePosition.After);
            }
        }

        /// <summary>
        /// Builds the bend points for one edge. The path climbs from the source leaf to the common
        /// ancestor, then descends the target's path, entering the in hierarchy through the
        /// ancestor's twin for directed edges. Helper centers along that path are then straightened
        /// by strength.
        /// </summary>
        protected override PointD[] GetControlPoints(Edge edge, double strength, bool directed)
        {
            Node source = GetNodeInfo(edge.Source).GetOriginal();
            Node target = GetNodeInfo(edge.Target).GetOriginal();
            // Directed edges use the out/in pair (0 then 1), and undirected edges use the neutral
            // hierarchy (2) on both sides.
            sbyte direction = directed ? (sbyte)0 : (sbyte)2;
            Node commonAncestor = FindCommonAncestor(source, target, direction);
            YList<Node> path = GetPathBetween(source, commonAncestor, direction == 0 ? (sbyte)0 : (sbyte)2);
            // The twin is skipped when the ancestor is the root or the target itself, because
            // there the path does not switch hierarchy.
            YList<Node> targetPath = GetPathBetween(target, direction == 0 && commonAncestor != rootNode && commonAncestor != target ? GetNodeInfo(commonAncestor).GetTwin() : commonAncestor, direction == 0 ? (sbyte)1 : (sbyte)2);
            var sourcePathNodes = new HashSet<Node>(path);
            var targetPathNodes = targetPath.ToArray();
            // The target path is appended in reverse, so it runs from the ancestor down to the
            // target. Nodes already on the source side, directly or through their twin, are
            // skipped so the path does not double back.
            for (int i = targetPathNodes.Length - 1; i >= 0; i--)
            {
                if (!sourcePathNodes.Contains(targetPathNodes[i]) && !sourcePathNodes.Contains(GetNodeInfo(targetPathNodes[i]).GetTwin()))
                {
                    path.Add(targetPathNodes[i]);
                }
            }
            // The root is dropped from the bend points, so routes through the center are not
            // forced through its exact point.
            if (sourcePathNodes.Contains(rootNode))
            {
                path.Remove(rootNode);
            }
            var points = new List<PointD>();
            for (var i = 0; i < path.Count; i++)
            {
                var node = path[i];
                points.Add(node.Layout.Center);
            }
            return Straighten(points, strength);
        }

        /// <summary>
        /// Makes one leaf per source node in the same order.
        /// </summary>
        private YList<Node> CreateLeafNodes(YList<Node> nodes, IMapper<Node, int> clusterMapper)
        {
            YList<Node> leafNodes = new YList<Node>();
            foreach (Node node in nodes)
            {
                Node leaf = graph.CreateNode();
                NodeInfo data = new NodeInfo(0);
                // The leaf records its cluster id and its original node, and the original gets the
                // leaf back. GetControlPoints and ApplyLayout depend on this two-way link.
                data.SetIndex(clusterMapper[node]);
                data.SetOriginal(node);
                data.SetTwin(node);
                nodeInfos[leaf] = data;
                GetNodeInfo(node).SetOriginal(leaf);
                leafNodes.Add(leaf);
            }
            return leafNodes;
        }

        /// <summary>
        /// Scales each cluster's offset to between 0 and radius/4 by its average spread. For
        /// example, radius 300 and averages [0, 50, 100] give offsets 75, 37.5 and 75, because a
        /// zero average uses the full radius/4.
        /// </summary>
        private double[] ComputeOffsets(double[] averageDistances, int clusterCount)
        {
            var offsets = new double[clusterCount];
            // Starting from int.MinValue lets any real average replace it.
            double maxDistance = int.MinValue;
            for (var i = 0; i < averageDistances.Length; i++)
            {
                maxDistance = Math.Max(maxDistance, averageDistances[i]);
            }
            for (var i = 0; i < averageDistances.Length; i++)
            {
                var distance = averageDistances[i];
                if (distance != 0)
                {
                    offsets[i] = radius / 4d * distance / maxDistance;
                }
                else
                {
                    offsets[i] = radius / 4d;
                }
            }
            return offsets;
        }

        /// <summary>
        /// For each cluster it finds the mean distance over all unordered pairs of original node
        /// centers, and stores it at the index equal to the cluster id.
        /// </summary>
        private double[] ComputeAverageDistances(IDictionary<object, ArrayList<Node>> clusters)
        {
            var averages = new double[clusters.Keys.Count];
            foreach (int clusterId in clusters.Keys)
            {
                var cluster = clusters[clusterId];
                double sum = 0;
                int size = cluster.Size();
                for (int i = 0; i < size; i++)
                {
                    var first = cluster.Get(i);
                    for (int k = i + 1; k < size; k++)
                    {
                        var second = cluster.Get(k);
                        sum += GetNodeInfo(first).GetOriginal().Layout.Center.DistanceTo(GetNodeInfo(second).GetOriginal().Layout.Center);
                    }
                }
                if (size > 1)
                {
                    // Pair count is size·(size−1)/2, so 4 members give 6 pairs. Clusters with one
                    // member get 0, and ComputeOffsets maps 0 to the full offset.
                    averages[clusterId] = sum / (size * (size - 1) / 2);
                }
                else
                {
                    averages[clusterId] = 0;
                }
            }
            return averages;
        }
    }

    /// <summary>
    /// Bundles edges along an existing tree. Every node with a parent gets out, in and neutral
    /// dummies that are wired to those of its parent, and edges are routed between the dummies of
    /// their ends.
    /// </summary>
    internal class NX8j : BundlingAlgorithmBase
    {
        private Node rootNode;
        /// <summary>
        /// Edges flagged under KX8b on the graph being laid out. GetControlPoints routes directed
        /// edges in this set through the in hierarchy from the source side.
        /// </summary>
        private HashSet<Edge> reversedEdges;
        /// <summary>
        /// Every node made by CreateDummyNodes. All of them are removed after routing.
        /// </summary>
        private YList<Node> dummyNodes;
        /// <summary>
        /// Graph returned by the copier's iXQx. Bundling settings, descriptors and the edges to
        /// route are read from it, while dummies are built in the graph passed to ApplyLayout.
        /// </summary>
        private readonly LayoutGraph originalGraph;
        private readonly LayoutGraphCopier graphCopier;
        /// <summary>
        /// Edges mapped to true are left unbundled. The mapper may be null, and then nothing is
        /// excluded.
        /// </summary>
        private readonly IMapper<Edge, bool> excludedEdges;

        internal NX8j(LayoutGraphCopier copier, IMapper<Edge, bool> excluded)
        {
            originalGraph = copier.iXQx();
            graphCopier = copier;
            excludedEdges = excluded;
        }

        /// <summary>
        /// Returns an empty set when no reversed-edge data is registered, so later Contains checks
        /// simply fail.
        /// </summary>
        private static HashSet<Edge> CollectReversedEdges(LayoutGraph graph)
        {
            var edges = new HashSet<Edge>();
            var reversed = graph.Context.GetItemData<bool>(KX8b);
            if (reversed == null)
            {
                return edges;
            }
            foreach (var edge in graph.Edges)
            {
                if (reversed[edge])
                {
                    edges.Add(edge);
                }
            }
            return edges;
        }

        /// <summary>
        /// An edge is kept when its descriptor, or the default when it has none, is bundled and it
        /// is not excluded.
        /// </summary>
        private YList<Edge> CollectBundledEdges(LayoutGraph graph)
        {
            var defaultDescriptor = edgeBundling.DefaultBundleDescriptor;
            var descriptors = graph.Context.GetItemData<EdgeBundleDescriptor>(EdgeBundling.EdgeBundleDescriptorDataKey);
            var edges = new YList<Edge>();
            foreach (var edge in graph.Edges)
            {
                if (GetBundleDescriptor(edge, descriptors, defaultDescriptor).Bundled)
                {
                    if (excludedEdges == null || !excludedEdges[edge])
                    {
                        edges.Add(edge);
                    }
                }
            }
            return edges;
        }

        private EdgeBundleDescriptor GetBundleDescriptor(Edge edge, IMapper<Edge, EdgeBundleDescriptor> descriptors, EdgeBundleDescriptor defaultDescriptor)
        {
            if (descriptors == null)
            {
                return defaultDescriptor;
            }
            var descriptor = descriptors[edge];
            if (descriptor != null)
            {
                return descriptor;
            }
            return defaultDescriptor;
        }

        /// <summary>
        /// Tests whether endPoint lies closer to bend than a reference point does. That reference
        /// point is on the circle of radius nodeRadius around nodeCenter, rotated π/4 from the bend
        /// direction. When it does, GetControlPoints omits the node center so the curve does not
        /// loop back.
        /// </summary>
        private static bool IsNearBend(PointD endPoint, PointD nodeCenter, PointD bend, double nodeRadius)
        {
            var vector = new MutableVector2D(bend, nodeCenter);
            var rotated = vector.Rotated(Math.PI / 4d);
            rotated.Normalize();
            rotated.Scale(nodeRadius);
            var threshold = bend.DistanceTo(nodeCenter.X + rotated.GetX(), nodeCenter.Y + rotated.GetY());
            return endPoint.DistanceTo(bend) < threshold;
        }

        /// <summary>
        /// Steps run in a fixed order. Parents come first, then dummies, then their links, routing
        /// and removal, and the data map is disposed last. Nothing is done when tRP of the bundled
        /// edge list is 0.
        /// </summary>
        public override void ApplyLayout([zaldaNia.Annotations.NotNull] LayoutGraph graph)
        {
            edgeBundling = originalGraph.Context.GetData<EdgeBundling>(BundlingDataKey);
            if (edgeBundling == null)
            {
                throw new InvalidOperationException("No DataProvider holding EdgeBundling instance registered");
            }
            YList<Edge> bundledEdges = CollectBundledEdges(originalGraph);
            if (bundledEdges.tRP != 0)
            {
                this.graph = graph;
                nodeInfos = graph.CreateNodeDataMap<BundlingAlgorithmBase.NodeInfo>();
                reversedEdges = CollectReversedEdges(graph);
                InitializeNodeInfos();
                AssignParents();
                CreateDummyNodes();
                ConnectDummyNodes();
                RouteBundledEdges(originalGraph, bundledEdges);
                RemoveDummyNodes();
                ApplyBezierFitting(originalGraph, bundledEdges, 4d);
                graph.DisposeDataMap<BundlingAlgorithmBase.NodeInfo>(nodeInfos);
            }
        }

        private void RemoveDummyNodes()
        {
            for (var i = 0; i < dummyNodes.Count; i++)
            {
                graph.Remove(dummyNodes[i]);
            }
        }

        /// <summary>
        /// Maps the edge ends through vXQR and their node info to their out dummies, then picks the
        /// hierarchy by direction. It walks the common-ancestor path and turns it into points, with
        /// a start and end at the real node centers and offsets around node radii.
        /// </summary>
        protected override PointD[] GetControlPoints(Edge edge, double strength, bool directed)
        {
            Node source = edge.Source;
            Node target = edge.Target;
            Node sourceNode = GetNodeInfo(graphCopier.vXQR(source)).GetOriginal();
            Node targetNode = GetNodeInfo(graphCopier.vXQR(target)).GetOriginal();
            sbyte direction = directed ? (sbyte)0 : (sbyte)2;
            // A reversed directed edge switches to direction 1. Its source is then taken from the
            // in hierarchy and its target stays in the out hierarchy.
            if (reversedEdges.Contains(edge))
            {
                direction = direction == 0 ? (sbyte)1 : (sbyte)2;
            }
            if (direction == 0)
            {
                targetNode = GetNodeInfo(targetNode).GetTwin();
            }
            else if (direction == 1)
            {
                sourceNode = GetNodeInfo(sourceNode).GetTwin();
            }
            else
            {
                // Undirected edges run wholly in the neutral hierarchy on both ends.
                targetNode = GetNodeInfo(targetNode).GetDummy();
                sourceNode = GetNodeInfo(sourceNode).GetDummy();
            }
            Node commonAncestor = FindCommonAncestor(sourceNode, targetNode, direction);
            YList<Node> path = GetPathBetween(sourceNode, commonAncestor, direction == 0 ? (sbyte)0 : (sbyte)2);
            // Unlike the circle router, the twin switch is skipped only at the root, because the
            // root dummy is its own twin.
            YList<Node> targetPath = GetPathBetween(targetNode, direction == 0 && commonAncestor != rootNode ? GetNodeInfo(commonAncestor).GetTwin() : commonAncestor, direction == 0 ? (sbyte)1 : (sbyte)2);
            HashSet<Node> sourcePathNodes = new HashSet<Node>(path);
            Node[] targetPathNodes = targetPath.ToArray();
            // The target side is appended from the ancestor downward. A node is skipped when its
            // twin already lies on the source path.
            for (int i = targetPathNodes.Length - 1; i >= 0; i--)
            {
                Node node = targetPathNodes[i];
                NodeInfo data = GetNodeInfo(node);
                if (!sourcePathNodes.Contains(data.GetTwin()))
                {
                    path.Add(node);
                }
            }
            List<PointD> points = new List<PointD>();
            var sourceCenter = source.Layout.Center;
            points.Add(sourceCenter);
            for (var i = 0; i < path.Count; i++)
            {
                var node = path[i];
                Node original = GetNodeInfo(node).GetOriginal();
                var width = original.Layout.Width;
                var height = original.Layout.Height;
                // Node sizes come from the original node, because dummies have no size of their
                // own. The larger side halved serves as a radius.
                var nodeRadius = Math.Max(width, height) / 2d;
                PointD bend;
                var center = node.Layout.Center;
                if (i == 0 || i == path.Count - 1)
                {
                    Node neighbor, endNode;
                    if (i == 0)
                    {
                        neighbor = path[i + 1];
                        endNode = source;
                    }
                    else
                    {
                        neighbor = path[i - 1];
                        endNode = target;
                    }
                    Node neighborOriginal = GetNodeInfo(neighbor).GetOriginal();
                    var neighborWidth = neighborOriginal.Layout.Width;
                    var neighborHeight = neighborOriginal.Layout.Height;
                    var neighborRadius = Math.Max(neighborWidth, neighborHeight) / 2d;
                    var gap = node.Layout.Center.DistanceTo(neighbor.Layout.Center) - nodeRadius - neighborRadius;
                    // Bend distance from the node center. For example, radii 20 and 20 with
                    // centers 200 apart give gap 160, and 160/4 = 40 > 20, so 40 is used. With a
                    // small gap it falls back to just outside the radius.
                    var bendDistance = gap / 4d > nodeRadius ? gap / 4d : 1.01 * nodeRadius;
                    bend = GetBorderPoint(node, neighbor, width, height, bendDistance);
                    // The node center is added only when the real end node is not already near the
                    // bend. The bend itself is added only when the gap exceeds 50, which keeps
                    // short links free of extra kinks.
                    if (!IsNearBend(endNode.Layout.Center, node.Layout.Center, bend, nodeRadius))
                    {
                        if (i == 0)
                        {
                            points.Add(center);
                            if (gap > 50)
                            {
                                points.Add(bend);
                            }
                        }
                        else
                        {
                            if (gap > 50)
                            {
                                points.Add(bend);
                            }
                            points.Add(center);
                        }
                    }
                    else if (gap > 50)
                    {
                        points.Add(bend);
                    }
                }
                else
                {
                    Node previous = path[i - 1];
                    Node next = path[i + 1];
                    PointD previousCenter = previous.Layout.Center;
                    PointD nodeCenter = node.Layout.Center;
                    PointD nextCenter = next.Layout.Center;
                    var toPrevious = new MutableVector2D(previousCenter, nodeCenter);
                    var toNext = new MutableVector2D(nextCenter, nodeCenter);
                    MutableVector2D baseVector;
                    double angle;
                    // The bend is pushed off the center along the half-angle between the
                    // directions to the neighbors, at 1.3 times the node radius.
                    if (MutableVector2D.AngleBetween(toPrevious, toNext) <= Math.PI)
                    {
                        angle = MutableVector2D.AngleBetween(toPrevious, toNext);
                        baseVector = toPrevious;
                    }
                    else
                    {
                        angle = MutableVector2D.AngleBetween(toNext, toPrevious);
                        baseVector = toNext;
                    }
                    var bisector = baseVector.Rotated(angle / 2d);
                    bisector.Normalize();
                    bisector.Scale(1.3 * nodeRadius);
                    points.Add(new PointD(nodeCenter.X + bisector.GetX(), nodeCenter.Y + bisector.GetY()));
                }
                // Between two consecutive path nodes a midpoint is added. If the nodes are so
                // close that the midpoint falls within either radius, a border point is used
                // instead. For example, centers 30 apart with radii 20 give midpoint distance 15 ≤
                // 20 and gap −10, so the point lies at 20 − 5 = 15.
                if (i != path.Count - 1)
                {
                    var next = path[i + 1];
                    var nextCenter = next.Layout.Center;
                    var middle = new PointD((center.X + nextCenter.X) / 2d, (center.Y + nextCenter.Y) / 2d);
                    var nextOriginal = GetNodeInfo(next).GetOriginal();
                    var nextWidth = nextOriginal.Layout.Width;
                    var nextHeight = nextOriginal.Layout.Height;
                    var nextRadius = Math.Max(nextWidth, nextHeight) / 2d;
                    if (middle.DistanceTo(center) <= nodeRadius || middle.DistanceTo(center) <= nextRadius)
                    {
                        var gap = center.DistanceTo(nextCenter) - nodeRadius - nextRadius;
                        bend = GetBorderPoint(node, next, width, height, nodeRadius + gap * 0.5);
                        points.Add(bend);
                    }
                    else
                    {
                        points.Add(middle);
                    }
                }
            }
            points.Add(edge.Target.Layout.Center);
            return Straighten(points, strength);
        }

        /// <summary>
        /// For a node with a parent it creates out, in and neutral dummies. The out and in dummies
        /// are set 10 units off diagonally so the bundles of the two directions separate. The
        /// node's info then points to its out dummy. A node without a parent gets one root dummy
        /// that is its own twin and dummy.
        /// </summary>
        private void CreateDummyNodes()
        {
            dummyNodes = new YList<Node>();
            foreach (var node in graph.Collect_All_Nodes())
            {
                var x = node.Layout.CenterX;
                var y = node.Layout.CenterY;
                var data = GetNodeInfo(node);
                if (data.GetChild() != null)
                {
                    var outNode = graph.CreateNode();
                    var inNode = graph.CreateNode();
                    var neutralNode = graph.CreateNode();
                    dummyNodes.Add(outNode);
                    dummyNodes.Add(inNode);
                    dummyNodes.Add(neutralNode);
                    var outData = new NodeInfo(0);
                    outData.SetTwin(inNode);
                    outData.SetDummy(neutralNode);
                    outData.SetOriginal(node);
                    data.SetOriginal(outNode);
                    var inData = new NodeInfo(0);
                    inData.SetTwin(outNode);
                    inData.SetDummy(neutralNode);
                    inData.SetOriginal(node);
                    var neutralData = new NodeInfo(0);
                    neutralData.SetTwin(neutralNode);
                    neutralData.SetDummy(neutralNode);
                    neutralData.SetOriginal(node);
                    SetNodeInfo(outNode, outData);
                    SetNodeInfo(inNode, inData);
                    SetNodeInfo(neutralNode, neutralData);
                    var offset = 10d;
                    neutralNode.Layout.SetCenter(x, y);
                    outNode.Layout.SetCenter(x - offset, y - offset);
                    inNode.Layout.SetCenter(x + offset, y + offset);
                }
                else
                {
                    // rootNode is reassigned here to the dummy, and routing compares path
                    // ancestors against this dummy.
                    rootNode = graph.CreateNode();
                    dummyNodes.Add(rootNode);
                    var rootData = new NodeInfo(0);
                    rootData.SetTwin(rootNode);
                    rootData.SetDummy(rootNode);
                    rootData.SetOriginal(node);
                    data.SetOriginal(rootNode);
                    SetNodeInfo(rootNode, rootData);
                    rootNode.Layout.SetCenter(x, y);
                }
            }
        }

        /// <summary>
        /// GetChild ends up holding each node's parent, meaning the source of the edge entering it.
        /// The tree root found by TreeAlgorithms has it cleared, so CreateDummyNodes treats the
        /// root as the hub.
        /// </summary>
        private void AssignParents()
        {
            rootNode = TreeAlgorithms.GetRoot(graph);
            foreach (var edge in graph.Edges)
            {
                Node parent = edge.Source;
                Node child = edge.Target;
                GetNodeInfo(child).SetChild(parent);
            }
            GetNodeInfo(rootNode).SetChild(null);
        }

        /// <summary>
        /// Connects each node's dummies to those of its parent. The out dummy links up to the
        /// parent's out dummy, the parent's in dummy links down to the in dummy, and the neutral
        /// dummy links up to the parent's neutral one. Below the root all three meet at the single
        /// root dummy.
        /// </summary>
        private void ConnectDummyNodes()
        {
            foreach (var node in graph.Nodes)
            {
                if (!IsRoot(node))
                {
                    NodeInfo data = GetNodeInfo(node);
                    Node parent = data.GetChild();
                    if (parent != null)
                    {
                        var parentDummy = GetNodeInfo(parent).GetOriginal();
                        var parentData = GetNodeInfo(parentDummy);
                        Node parentIn = parentData.GetTwin();
                        Node parentNeutral = parentData.GetDummy();
                        var dummy = data.GetOriginal();
                        var dummyData = GetNodeInfo(dummy);
                        Node dummyIn = dummyData.GetTwin();
                        Node dummyNeutral = dummyData.GetDummy();
                        dummyData.SetFirstParent(parentDummy);
                        GetNodeInfo(dummyIn).SetSecondParent(parentIn);
                        GetNodeInfo(dummyNeutral).SetParent(parentNeutral);
                        graph.CreateEdge(dummy, parentDummy, null, RelativePosition.After, null, RelativePosition.After);
                        graph.CreateEdge(parentIn, dummyIn, null, RelativePosition.After, null, RelativePosition.After);
                        graph.CreateEdge(dummyNeutral, parentNeutral, null, RelativePosition.After, null, RelativePosition.After);
                    }
                }
            }
        }

        /// <summary>
        /// Same key that RadialTreeLayout uses to publish reversed edges, read by
        /// CollectReversedEdges.
        /// </summary>
        internal static readonly EdgeDataKey<bool> KX8b = zaldaNia.Layout.Tree.RadialTreeLayout.ReversedEdgesDataKey;
    }
}
