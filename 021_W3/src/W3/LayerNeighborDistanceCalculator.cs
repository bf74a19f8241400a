/*
 * Works out extra spacing between neighbouring nodes in each layer of a hierarchical layout, where
 * two bend, fixed, port, compound or subgraph nodes lead back to one real source or forward to one
 * real target. Initialize sizes a node mapper and fills it in two passes. The first pass maps each
 * edge of a bend chain to the chain edge that touches a real node. The second walks each layer
 * left to right and derives a value from the x port offsets at that shared node.
 * GetMinimumDistance only reads the mapper, so Initialize must run first, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using zaldaNia.Geometry;

namespace W3
{
    /// <summary>
    /// Spacing between neighbouring nodes of a layer, worked out once in Initialize for each node
    /// against its right neighbour.
    /// </summary>
    internal sealed class LayerNeighborDistanceCalculator : IDrawingDistanceCalculator
    {
        internal double P7D1 = 0.0;

        private IMapper<Node, double> nodeOffsets;

        public LayerNeighborDistanceCalculator()
        {
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void j7D3(double value)
        {
            P7D1 = value;
        }

        /// <summary>
        /// Builds a fresh mapper on every call, so values from an earlier graph never carry over.
        /// </summary>
        public void Initialize(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            // The array is sized to the node count, so the graph must not gain nodes between
            // Initialize and use.
            nodeOffsets = W3.ArrayMappers.CreateNodeMapper<double>(new double[graph.Nodes.Count]);
            ComputeNodeOffsets(graph, context, nodeOffsets);
        }

        /// <summary>
        /// After this, GetMinimumDistance with two non-null nodes dereferences a null mapper until
        /// Initialize runs again.
        /// </summary>
        public void Dispose(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            nodeOffsets = null;
        }

        /// <summary>
        /// The first pass must cover all layers before the second starts, because a bend chain
        /// spans several layers and the second pass reads remapped edges from anywhere in it.
        /// </summary>
        private void ComputeNodeOffsets(LayoutGraph graph, HierarchicalLayoutContext context, IMapper<Node, double> nodeOffsetDP)
        {
            // Both arrays are indexed by Edge.Index, so every edge index must lie below the edge
            // count.
            var sourceEdges = new Edge[graph.Edges.Count];
            var targetEdges = new Edge[graph.Edges.Count];
            IEnumerator<Edge> enumerator = graph.Edges.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var edge = enumerator.Current;
                // Each edge first maps to itself; edges inside chains of bend nodes are remapped
                // to the edge where their chain meets a real node.
                sourceEdges[edge.Index] = edge;
                targetEdges[edge.Index] = edge;
            }
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            for (int i = 0; i < layers.Count; i++)
            {
                ListCell<Node> cell = layers[i].Nodes.FirstCell;
                while (cell != null)
                {
                    var node = cell.Info;
                    // -1 marks a node whose spacing is not set here.
                    nodeOffsetDP[node] = -1.0;
                    bool isReal = context.GetNodeContext(node).Type != HierarchicalLayoutNodeType.Bend;
                    if (isReal)
                    {
                        // Walks back through bend nodes so every edge of the chain maps to the
                        // edge entering this node; a bend is taken to have one in edge and one out
                        // edge.
                        for (var inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
                        {
                            // Example: real A, bends b1 and b2, real C, with edges e1 from A to
                            // b1, e2 from b1 to b2 and e3 from b2 to C. From C's in edge e3, the
                            // walk sets targetEdges of e2 and e1 to e3 and stops at A.
                            var chainEdge = inEdge;
                            var source = chainEdge.Source;
                            while (context.GetNodeContext(source).Type == HierarchicalLayoutNodeType.Bend)
                            {
                                chainEdge = source.FirstInEdge;
                                targetEdges[chainEdge.Index] = inEdge;
                                source = chainEdge.Source;
                            }
                        }
                        for (var outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
                        {
                            // Mirror of the walk above: from A's out edge e1 it sets sourceEdges
                            // of e2 and e3 to e1, so any edge of the chain can be traced back to
                            // A.
                            var chainEdge = outEdge;
                            var target = chainEdge.Target;
                            while (context.GetNodeContext(target).Type == HierarchicalLayoutNodeType.Bend)
                            {
                                chainEdge = target.FirstOutEdge;
                                sourceEdges[chainEdge.Index] = outEdge;
                                target = chainEdge.Target;
                            }
                        }
                    }
                    cell = cell.Next;
                }
            }
            // Each node is compared only with its right neighbour in the layer order present now,
            // and the value is stored on the left node.
            for (int i = 0; i < layers.Count; i++)
            {
                ListCell<Node> cell = layers[i].Nodes.FirstCell;
                if (cell != null)
                {
                    // A layer with a single node skips the loop, so that node keeps -1.
                    var pred = cell.Info;
                    var nodeContext = context.GetNodeContext(pred);
                    cell = cell.Next;
                    while (cell != null)
                    {
                        Node succ = cell.Info;
                        var succContext = context.GetNodeContext(succ);
                        // Spacing is only set when both nodes are bends, fixed nodes, ports,
                        // compound nodes or subgraphs.
                        if (IsAligned(succContext, nodeContext))
                        {
                            // Each node contributes its own compaction offset, and their sum is
                            // the gap added on top of a non-zero port offset difference.
                            double minDistance = GetNodeDistance(pred, nodeContext, context) + GetNodeDistance(succ, succContext, context);
                            var hasSourceOffset = false;
                            // Both nodes need exactly one in edge; with more, no source value is
                            // derived. Example: offsets -10 and 5 at a shared source give 15, and
                            // a minDistance of 6 makes it 21.
                            if (succ.InDegree == 1 && pred.InDegree == 1)
                            {
                                var predEdge = pred.FirstInEdge;
                                var succEdge = succ.FirstInEdge;
                                // After remapping, each edge is the one leaving the real start of
                                // its bend chain, so comparing sources compares real nodes.
                                predEdge = sourceEdges[predEdge.Index];
                                succEdge = sourceEdges[succEdge.Index];
                                if (predEdge.Source == succEdge.Source)
                                {
                                    double sourceOffset = Math.Abs(predEdge.SourcePortOffset.X - succEdge.SourcePortOffset.X);
                                    // Differing port offsets need the minimum distance added as
                                    // well; equal offsets give 0, so the nodes may touch.
                                    if (sourceOffset > 0.0)
                                    {
                                        sourceOffset += minDistance;
                                    }
                                    nodeOffsetDP[pred] = sourceOffset;
                                    hasSourceOffset = true;
                                }
                            }
                            // Same test on the target side, using the edge entering the real end
                            // of each chain. Example: target offsets 4 and 4 give 0.
                            if (succ.OutDegree == 1 && pred.OutDegree == 1)
                            {
                                var predEdge = pred.FirstOutEdge;
                                var succEdge = succ.FirstOutEdge;
                                predEdge = targetEdges[predEdge.Index];
                                succEdge = targetEdges[succEdge.Index];
                                if (predEdge.Target == succEdge.Target)
                                {
                                    double targetOffset = Math.Abs(predEdge.TargetPortOffset.X - succEdge.TargetPortOffset.X);
                                    if (targetOffset > 0.0)
                                    {
                                        targetOffset += minDistance;
                                    }
                                    // Taking the maximum means the current value is never lowered,
                                    // so only a larger target offset is stored.
                                    if (hasSourceOffset)
                                    {
                                        // Continuing the example, a stored 21 and a target value
                                        // of 0 keep 21.
                                        var current = nodeOffsetDP[pred];
                                        targetOffset = Math.Max(targetOffset, current);
                                        if (targetOffset > current)
                                        {
                                            nodeOffsetDP[pred] = targetOffset;
                                        }
                                    }
                                    else
                                    {
                                        // Without a source value, the target value replaces -1
                                        // outright, even when it is 0.
                                        nodeOffsetDP[pred] = targetOffset;
                                    }
                                }
                            }
                        }
                        pred = succ;
                        nodeContext = succContext;
                        cell = cell.Next;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the successor first. The predecessor's type is tested first, and a mismatch there
        /// skips the successor test.
        /// </summary>
        private bool IsAligned(HierarchicalLayoutNodeContext succContext, HierarchicalLayoutNodeContext predContext)
        {
            HierarchicalLayoutNodeType type = predContext.Type;
            if (type != HierarchicalLayoutNodeType.Bend && type != HierarchicalLayoutNodeType.FixedRegular && type != HierarchicalLayoutNodeType.NodePort && type != HierarchicalLayoutNodeType.Compound && type != HierarchicalLayoutNodeType.Subgraph)
            {
                return false;
            }
            type = succContext.Type;
            return type == HierarchicalLayoutNodeType.Bend || type == HierarchicalLayoutNodeType.FixedRegular || type == HierarchicalLayoutNodeType.NodePort || type == HierarchicalLayoutNodeType.Compound || type == HierarchicalLayoutNodeType.Subgraph;
        }

        /// <summary>
        /// Returns 0 at a layer end, where one neighbour is missing. Otherwise succ is not looked
        /// at, so the result depends only on pred.
        /// </summary>
        public double GetMinimumDistance(LayoutGraph graph, HierarchicalLayoutLayer sourceNodeLayer, HierarchicalLayoutContext context, Node pred, Node succ)
        {
            if (pred == null || succ == null)
            {
                return 0.0;
            }
            // A value stored for the left node of the pair, or -1 when none was set.
            return nodeOffsets[pred];
        }

        private static double GetNodeDistance(Node node, HierarchicalLayoutNodeContext nodeContext, HierarchicalLayoutContext context)
        {
            return HierarchicalLayoutCore.GetCompactionOffset(node, nodeContext, context);
        }
    }
}
