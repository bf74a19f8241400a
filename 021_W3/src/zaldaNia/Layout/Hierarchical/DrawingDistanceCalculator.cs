/*
 * Computes the minimum spacing between two horizontally adjacent nodes of a layer in a
 * hierarchical layout. Initialize copies the configured node, edge and node-to-edge distances and
 * the compaction flag into four helper calculators, reads an optional extra distance from the
 * graph context, and caches the graph's group handler and node chains. GetMinimumDistance starts
 * from a base value chosen between the edge helper and the node helper. It raises that value with
 * the group-edge, compaction and group distances, then adds room for diagonal segment ends.
 * Initialize must run before GetMinimumDistance, and Dispose releases the helpers afterwards.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Edge = zaldaNia.Layout.Graph.Edge;
using Node = zaldaNia.Layout.Graph.Node;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// The default <see cref="IDrawingDistanceCalculator"/> implementation.
    /// </summary>
    public class DrawingDistanceCalculator : IDrawingDistanceCalculator
    {
        /// <summary>
        /// Extra gap read from the graph context in Initialize, applied only to nodes that are not
        /// in the same chain; starts at 0 and keeps its previous value when the context has no
        /// entry.
        /// </summary>
        private double m_additionalDistance;
        private double m_minimumNodeDistance = 30;
        private double m_minimumNodeToEdgeDistance = 15;
        private double m_minimumEdgeDistance = 20;
        /// <summary>
        /// Forwarded at once to the node and group-edge helpers by the Compaction setter, and again
        /// in Initialize.
        /// </summary>
        private bool m_compaction;
        private bool m_adaptiveMinimumEdgeDistanceEnabled = true;

        /// <summary>
        /// Turns the length of a 45-degree segment into its horizontal extent, since such a segment
        /// of length L spans L divided by the square root of 2 in x.
        /// </summary>
        private static readonly double SQRT_2 = Math.Sqrt(2);

        /// <summary>
        /// Set in Initialize and null before it; passed to the center-alignment check in
        /// GetMinimumDistance.
        /// </summary>
        private GroupNodeHandler? groupNodeHandler;
        /// <summary>
        /// Set in Initialize; while null, AreNodesInSameChain reports false for every pair.
        /// </summary>
        private NodeChains? nodeChains;
        /// <summary>
        /// Created once in the constructor and re-initialized for each run, so the same instances
        /// serve every layout.
        /// </summary>
        private readonly GroupEdgeDistances gedc;
        private readonly NodeDistances nodeDistances;
        private readonly EdgeDistances edgeDistances;
        private readonly CompactionDistanceCalculator compactionDistances;

        /// <summary>
        /// Creates a new instance of <see cref="DrawingDistanceCalculator"/>
        /// </summary>
        public DrawingDistanceCalculator()
        {
            nodeDistances = new NodeDistances();
            edgeDistances = new EdgeDistances();
            gedc = new GroupEdgeDistances();
            compactionDistances = new CompactionDistanceCalculator();
        }

        /// <inheritdoc/>
        public virtual void Initialize(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            // The distance properties are copied here only, so changing them after Initialize has
            // no effect on the node helper until the next Initialize.
            nodeDistances.EdgeDistance = EdgeDistance;
            nodeDistances.NodeDistance = NodeDistance;
            nodeDistances.NodeToEdgeDistance = NodeToEdgeDistance;
            nodeDistances.Compaction = Compaction;
            nodeDistances.Initialize(graph, layoutContext);

            // Adjacent edges keep at least the larger of the edge and node-to-edge distances; with
            // the defaults 20 and 15 this gives 20.
            edgeDistances.MinimumAdjacentEdgeDistance = System.Math.Max(EdgeDistance, NodeToEdgeDistance);
            edgeDistances.Initialize(graph, layoutContext);

            gedc.Initialize(graph, layoutContext);
            gedc.IncludeGroupEdgeDistances(Compaction);

            compactionDistances.Initialize(graph, layoutContext);

            // The value is optional; when absent, the previous additional distance stays in place.
            double? additionalDistance = graph.Context.GetNullableData<double>(HierarchicalLayoutCore.MinimumDistanceDataKey);
            if (additionalDistance.HasValue)
            {
                m_additionalDistance = additionalDistance.Value;
            }

            // Both lookups may return null, and the code that uses them handles that case.
            groupNodeHandler = GroupNodeHandler.Get(graph);
            nodeChains = NodeChains.Get(graph);
        }

        /// <inheritdoc/>
        public virtual void Dispose(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            // Releases the helpers in the order they were initialized; the cached group handler
            // and node chains are left as they are.
            nodeDistances.Dispose(graph, layoutContext);
            edgeDistances.Dispose(graph, layoutContext);
            gedc.Dispose(graph, layoutContext);
            compactionDistances.Dispose(graph, layoutContext);
        }

        /// <inheritdoc/>
        public bool AdaptiveMinimumEdgeDistanceEnabled
        {
            get { return m_adaptiveMinimumEdgeDistanceEnabled; }
            set { m_adaptiveMinimumEdgeDistanceEnabled = value; }
        }

        /// <inheritdoc/>
        public bool Compaction
        {
            get { return m_compaction; }
            set
            {
                // Unlike the distance properties, this setting reaches the helpers immediately,
                // without waiting for the next Initialize.
                m_compaction = value;
                if (nodeDistances != null)
                {
                    nodeDistances.Compaction = value;
                }
                if (gedc != null)
                {
                    gedc.IncludeGroupEdgeDistances(value);
                }
            }
        }

        /// <summary>
        /// Adds horizontal room for diagonal segment ends that touch side, same-layer side or
        /// back-loop proxies, or group edge proxies, on either side of the gap. The left and right
        /// checks are mirrored: a proxy only counts when it lies on the outer side of its
        /// associated node.
        /// </summary>
        private double GetConnectionOffset(HierarchicalLayoutContext layoutContext, Node? left, Node? right)
        {
            double result = 0;
            bool foundCorrectTargetArea = false;
            if (left != null)
            {
                HierarchicalLayoutNodeContext leftNodeContext = layoutContext.GetNodeContext(left);
                HierarchicalLayoutNodeType nodeType = leftNodeContext.Type;
                bool isBackLoopProxy = nodeType == HierarchicalLayoutNodeType.SourceBackLoopProxy || nodeType == HierarchicalLayoutNodeType.TargetBackLoopProxy;
                // Only proxies whose routing style for their own kind of edge is octilinear get an
                // offset.
                if (isBackLoopProxy || nodeType == HierarchicalLayoutNodeType.SameLayerSideProxy || nodeType == HierarchicalLayoutNodeType.SideProxy)
                {
                    Node assocNode = leftNodeContext.AssociatedNode!;
                    Edge assocEdge = leftNodeContext.AssociatedEdge!;
                    HierarchicalLayoutEdgeContext leftEdgeContext = layoutContext.GetEdgeContext(assocEdge);
                    HierarchicalLayoutEdgeDescriptor legd = leftEdgeContext.EdgeDescriptor!;
                    // A left proxy counts only when it lies to the left of its associated node.
                    if (legd != null && left.Layout.CenterX < assocNode.Layout.CenterX)
                    {
                        RoutingStyleDescriptor routingStyleDescriptor = legd.RoutingStyleDescriptor;
                        if ((isBackLoopProxy && routingStyleDescriptor.BackLoopRoutingStyle == RoutingStyle.Octilinear)
                            || (nodeType == HierarchicalLayoutNodeType.SameLayerSideProxy && routingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Octilinear)
                            || (nodeType == HierarchicalLayoutNodeType.SideProxy && routingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Octilinear))
                        {
                            double theConnectionOffset = GetConnectionOffset(leftEdgeContext);
                            // Back-loop proxies get twice the offset; for example, a connection
                            // offset of 14.14 gives 10 per end, so a back-loop proxy adds 20 and a
                            // side proxy adds 10.
                            result += isBackLoopProxy ? 2 * theConnectionOffset : theConnectionOffset;
                        }
                    }
                }
                else
                {
                    // For a group edge proxy, scans its same-layer edges that reach the right
                    // node, directly or through a helper node of that edge.
                    if (leftNodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && right != null)
                    {
                        double offset = 0;
                        for (ListCell<Edge>? cell = leftNodeContext.FirstSameLayerEdgeCell; cell != null; cell = cell.Next)
                        {
                            Edge edge = cell.Info;
                            if (right == edge.Target || right == edge.Source || IsEdgeNodeInSimpleChain(right, edge, layoutContext))
                            {
                                HierarchicalLayoutEdgeDescriptor leftEdgeDescriptor = layoutContext.GetEdgeContext(edge).EdgeDescriptor!;
                                if (leftEdgeDescriptor != null)
                                {
                                    if (leftEdgeDescriptor.RoutingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Octilinear ||
                                        leftEdgeDescriptor.RoutingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Polyline)
                                    {
                                        // Negative segment lengths are clamped to 0; among lengths
                                        // 14.14 and 28.28 the largest result, 20, wins, and twice
                                        // that, 40, is added.
                                        double theConnectionOffset = System.Math.Max(0.0, leftEdgeDescriptor.MinimumOctilinearSegmentLength / SQRT_2);
                                        offset = System.Math.Max(offset, theConnectionOffset);
                                        // Marks that the left side has already counted the shared
                                        // edge, so the right-side scan below skips it and the
                                        // space is not added twice.
                                        foundCorrectTargetArea = true;
                                    }
                                }
                            }
                        }
                        result += 2 * offset;
                    }
                }
            }
            if (right != null)
            {
                HierarchicalLayoutNodeContext rightNodeContext = layoutContext.GetNodeContext(right);
                HierarchicalLayoutNodeType nodeType = rightNodeContext.Type;
                bool isBackLoopProxy = nodeType == HierarchicalLayoutNodeType.SourceBackLoopProxy || nodeType == HierarchicalLayoutNodeType.TargetBackLoopProxy;
                if (isBackLoopProxy || nodeType == HierarchicalLayoutNodeType.SameLayerSideProxy || nodeType == HierarchicalLayoutNodeType.SideProxy)
                {
                    Node assocNode = rightNodeContext.AssociatedNode!;
                    Edge assocEdge = rightNodeContext.AssociatedEdge!;
                    HierarchicalLayoutEdgeContext rightEdgeContext = layoutContext.GetEdgeContext(assocEdge);
                    HierarchicalLayoutEdgeDescriptor ledc = rightEdgeContext.EdgeDescriptor!;
                    // Mirror of the left case: a right proxy counts only when it lies to the right
                    // of its associated node.
                    if (ledc != null && right.Layout.CenterX > assocNode.Layout.CenterX)
                    {
                        RoutingStyleDescriptor routingStyleDescriptor = ledc.RoutingStyleDescriptor;
                        if ((isBackLoopProxy && routingStyleDescriptor.BackLoopRoutingStyle == RoutingStyle.Octilinear)
                            || (nodeType == HierarchicalLayoutNodeType.SameLayerSideProxy && routingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Octilinear)
                            || (nodeType == HierarchicalLayoutNodeType.SideProxy && routingStyleDescriptor.DefaultRoutingStyle == RoutingStyle.Octilinear))
                        {
                            double theConnectionOffset = GetConnectionOffset(rightEdgeContext);
                            result += isBackLoopProxy ? 2 * theConnectionOffset : theConnectionOffset;
                        }
                    }
                }
                else
                {
                    // Skipped when the left-side scan already found a matching octilinear or
                    // polyline edge.
                    if (rightNodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && left != null && !foundCorrectTargetArea)
                    {
                        double offset = 0;
                        for (ListCell<Edge>? cell = rightNodeContext.FirstSameLayerEdgeCell; cell != null; cell = cell.Next)
                        {
                            Edge e = cell.Info;
                            if (left == e.Target || left == e.Source || IsEdgeNodeInSimpleChain(left, e, layoutContext))
                            {
                                HierarchicalLayoutEdgeDescriptor ledc = layoutContext.GetEdgeContext(e).EdgeDescriptor!;
                                if (ledc != null)
                                {
                                    if (ledc.RoutingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Octilinear ||
                                        ledc.RoutingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Polyline)
                                    {
                                        double theConnectionOffset = System.Math.Max(0.0, ledc.MinimumOctilinearSegmentLength / SQRT_2);
                                        offset = System.Math.Max(offset, theConnectionOffset);
                                    }
                                }
                            }
                        }
                        result += 2 * offset;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// True when the node is one of the helper node kinds that stand in for an edge, and the
        /// edge it stands for is the given one.
        /// </summary>
        private static bool IsEdgeNodeInSimpleChain(Node node, Edge edge, HierarchicalLayoutContext layoutContext)
        {
            HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
            HierarchicalLayoutNodeType nodeType = nodeContext.Type;
            return (nodeType == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                    || nodeType == HierarchicalLayoutNodeType.SameLayerCenterNode
                    || nodeType == HierarchicalLayoutNodeType.SourceBackLoopProxy
                    || nodeType == HierarchicalLayoutNodeType.TargetBackLoopProxy
                    || nodeType == HierarchicalLayoutNodeType.RecursiveEdgeBend) &&
                   nodeContext.AssociatedEdge == edge;
        }

        private static double GetConnectionOffset(HierarchicalLayoutEdgeContext edgeContext)
        {
            // Clamps a negative connection offset to 0 before converting it to a horizontal
            // extent.
            return System.Math.Max(0.0, HierarchicalLayoutCore.GetEdgeConnectionOffset(edgeContext) / SQRT_2);
        }

        private static double GetGroupDistance(LayoutGraph graph, HierarchicalLayoutContext layoutContext, Node? group1, Node? group2)
        {
            // Looks the handler up from the graph each time instead of using the cached field;
            // with no handler the result is 0.
            GroupNodeHandler? handler = GroupNodeHandler.Get(graph);
            return handler?.GetGroupDistance(graph, layoutContext, group1, group2) ?? 0;
        }

        /// <inheritdoc/>
        public virtual double GetMinimumDistance(
            [NotNull] LayoutGraph graph,
            [NotNull] HierarchicalLayoutLayer layer,
            [NotNull] HierarchicalLayoutContext layoutContext,
            [CanBeNull] Node? left,
            [CanBeNull] Node? right)
        {
            HierarchicalLayoutNodeContext? leftContext = left != null ? layoutContext.GetNodeContext(left) : null;
            HierarchicalLayoutNodeContext? rightContext = right != null ? layoutContext.GetNodeContext(right) : null;
            // At a layer border only one neighbor exists; a group edge proxy there gets the edge
            // distance plus its compaction offset, and other nodes fall through with a null
            // neighbor.
            if (left == null || right == null)
            {
                if (left != null)
                {
                    if (leftContext!.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                        || leftContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
                    {
                        return EdgeDistance + GetCompactionOffset(left, leftContext, layoutContext);
                    }
                }
                if (right != null)
                {
                    if (rightContext!.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                        || rightContext.Type == HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup)
                    {
                        return EdgeDistance + GetCompactionOffset(right, rightContext, layoutContext);
                    }
                }
            }

            // A zero-width bend next to a side proxy may touch it when both hang off the same
            // group node, so the distance is 0.
            if (IsSideBalancedNodes(layoutContext, left, right))
            {
                if (CanNextToBacklooper(layoutContext, left!, right!) || CanNextToForwardLooper(layoutContext, left!, right!))
                {
                    return 0;
                }
            }

            // Center-to-center alignment turns off the adaptive edge distance below.
            bool centerToCenterAlign = DistanceUtil.NeedsCenterToCenterAlignment(graph, layoutContext, left, right, m_compaction,
                groupNodeHandler);


            double distance;
            // The adaptive edge distance wins only when it is positive and below EdgeDistance:
            // with EdgeDistance 20, an adaptive 12 gives 12, while an adaptive 0 or 25 falls back
            // to the node helper.
            double adaptiveMinEdgeDist = AdaptiveMinimumEdgeDistanceEnabled && !centerToCenterAlign
                ? edgeDistances.GetMinimumDistance(graph, layer, layoutContext, left, right)
                : 0;
            if (adaptiveMinEdgeDist > 0 && adaptiveMinEdgeDist < EdgeDistance)
            {
                distance = adaptiveMinEdgeDist;
            }
            else
            {
                distance = nodeDistances.GetMinimumDistance(graph, layer, layoutContext, left, right);
            }
            double ed = gedc.GetMinimumDistance(graph, layer, layoutContext, left, right);
            bool areNodesInSameChain = AreNodesInSameChain(left, right);
            // Nodes of the same chain skip the additional distance.
            double groupOffset = areNodesInSameChain ? 0 : m_additionalDistance;
            if (centerToCenterAlign)
            {
                // With center alignment the base is raised to the additional distance plus the
                // group-edge distance.
                distance = System.Math.Max(distance, groupOffset + ed);
            }
            else if (ed > 0)
            {
                // Since ed is positive, this equals the larger of the additional distance and the
                // base, plus ed; with base 30, additional 10 and ed 5 the result is 35. When ed is
                // 0, the additional distance is not applied here.
                distance = System.Math.Max(distance, System.Math.Max(groupOffset, distance) + ed);
            }

            // The compaction and group distances below can only raise the value, never lower it.
            double cd = compactionDistances.GetMinimumDistance(graph, layer, layoutContext, left, right);
            if (cd > 0)
            {
                distance = System.Math.Max(distance, cd);
            }

            if (!areNodesInSameChain)
            {
                double groupDistance = GetGroupDistance(graph, layoutContext, left, right);
                if (groupDistance > 0)
                {
                    distance = System.Math.Max(distance, groupDistance);
                }
            }

            // Added after all maxima, so the diagonal room always comes on top of the chosen
            // distance.
            distance += GetConnectionOffset(layoutContext, left, right);

            return distance;
        }

        /// <summary>
        /// Matches a side proxy paired, on either side, with a bend node narrower than 1.
        /// </summary>
        private static bool IsSideBalancedNodes(HierarchicalLayoutContext layoutContext, Node? left, Node? right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            HierarchicalLayoutNodeType leftType = layoutContext.GetNodeContext(left).Type;
            HierarchicalLayoutNodeType rightType = layoutContext.GetNodeContext(right).Type;
            return (leftType == HierarchicalLayoutNodeType.SideProxy && IsSideBalanceNode(right, rightType))
                || (rightType == HierarchicalLayoutNodeType.SideProxy && IsSideBalanceNode(left, leftType));
        }

        private static bool IsSideBalanceNode(Node node, HierarchicalLayoutNodeType type)
        {
            return type == HierarchicalLayoutNodeType.Bend && node.Layout.Width < 1.0;
        }

        /// <summary>
        /// Both nodes must have a single incoming edge from the same group node, and that node must
        /// have exactly two outgoing edges and one incoming edge.
        /// </summary>
        private static bool CanNextToBacklooper(HierarchicalLayoutContext layoutContext, Node left, Node right)
        {
            if (left.InDegree != 1 || right.InDegree != 1)
            {
                return false;
            }
            Node otherAdjacent = left.FirstPredecessor;
            return otherAdjacent == right.FirstPredecessor
                && otherAdjacent.OutDegree == 2
                && otherAdjacent.InDegree == 1
                && IsGroupNodeType(otherAdjacent, layoutContext);
        }

        /// <summary>
        /// Mirror of CanNextToBacklooper for successors: one outgoing edge each to the same group
        /// node, which must have two incoming edges and one outgoing edge.
        /// </summary>
        private static bool CanNextToForwardLooper(HierarchicalLayoutContext layoutContext, Node left, Node right)
        {
            if (left.OutDegree != 1 || right.OutDegree != 1)
            {
                return false;
            }
            Node otherAdjacent = left.FirstSuccessor;
            return otherAdjacent == right.FirstSuccessor
                && otherAdjacent.InDegree == 2
                && otherAdjacent.OutDegree == 1
                && IsGroupNodeType(otherAdjacent, layoutContext);
        }

        private static bool IsGroupNodeType(Node node, HierarchicalLayoutContext layoutContext)
        {
            HierarchicalLayoutNodeType nodeType = layoutContext.GetNodeContext(node).Type;
            return nodeType == HierarchicalLayoutNodeType.TargetGroupNode || nodeType == HierarchicalLayoutNodeType.SourceGroupNode;
        }

        /// <summary>
        /// True only when both nodes report the same non-null chain head.
        /// </summary>
        private bool AreNodesInSameChain(Node? a, Node? b)
        {
            if (nodeChains == null)
            {
                return false;
            }
            Node? chainHead = nodeChains.GetChainHead(a);
            return chainHead != null && chainHead == nodeChains.GetChainHead(b);
        }

        /// <inheritdoc/>
        public double NodeDistance
        {
            get => m_minimumNodeDistance;
            set
            {
                // Negative values throw; zero is accepted. EdgeDistance and NodeToEdgeDistance
                // check the same rule.
                if (value < 0)
                {
                    throw new ArgumentException("Minimum distance should be non-negative: " + value);
                }
                m_minimumNodeDistance = value;
            }
        }

        /// <inheritdoc/>
        public double NodeToEdgeDistance
        {
            get => m_minimumNodeToEdgeDistance;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Minimum distance should be non-negative: " + value);
                }
                m_minimumNodeToEdgeDistance = value;
            }
        }

        /// <inheritdoc/>
        public double EdgeDistance
        {
            get => m_minimumEdgeDistance;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Minimum distance should be non-negative: " + value);
                }
                m_minimumEdgeDistance = value;
            }
        }

        /// <summary>
        /// Delegates to the shared core helper; used only for group edge proxies at a layer border.
        /// </summary>
        private static double GetCompactionOffset(Node node, HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext layoutContext)
        {
            return HierarchicalLayoutCore.GetCompactionOffset(node, nodeContext, layoutContext);
        }
    }
}
