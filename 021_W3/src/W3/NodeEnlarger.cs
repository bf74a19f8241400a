/*
 * Temporarily grows layout nodes by grid-aligned padding and later shrinks them back while keeping
 * edge ends attached. Enlarge records an EnlargedNode for each node in a node map, which is also
 * published in the graph context, and then sets the node to its padded size. Restore must run once
 * after layout. It first snapshots, for every edge, the direction at each end and both port
 * locations. It then has each recorded node shrink itself and shift its ports using those
 * snapshots, and finally disposes all maps, so the enlarger cannot be used afterwards.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Edge = zaldaNia.Layout.Graph.Edge;
using SizeD = zaldaNia.Geometry.SizeD;

namespace W3
{
    internal sealed class NodeEnlarger
    {
        private readonly LayoutGraph graph;
        /// <summary>
        /// Grid unit that every padding is rounded up to; it is used as a divisor, so it must be
        /// nonzero.
        /// </summary>
        private readonly int gridSpacing;

        /// <summary>
        /// Per-node padding records, filled by Enlarge and read by Restore; nodes that were never
        /// enlarged have no record.
        /// </summary>
        private readonly IMapper<Node, EnlargedNode> nodeInfos;
        /// <summary>
        /// Direction in which each edge leaves its source, captured in Restore while nodes are
        /// still enlarged.
        /// </summary>
        private readonly IMapper<Edge, Direction> sourceDirections;

        /// <summary>
        /// Direction at the target end and both port locations, captured at the same moment so
        /// EnlargedNode.Restore can shift each port by the padding of the side its edge uses.
        /// </summary>
        private readonly IMapper<Edge, Direction> targetDirections;
        private readonly IMapper<Edge, PointD> sourcePorts;
        private readonly IMapper<Edge, PointD> targetPorts;

        public static readonly NodeDataKey<EnlargedNode> NodeInfoKey = LayoutDataKeys.EnlargedNodeKey;

        public NodeEnlarger(LayoutGraph graph, int gridSpacing)
        {
            this.graph = graph;
            this.gridSpacing = gridSpacing;
            sourceDirections = graph.CreateEdgeDataMap<Direction>();
            targetDirections = graph.CreateEdgeDataMap<Direction>();
            sourcePorts = graph.CreateEdgeDataMap<PointD>();
            targetPorts = graph.CreateEdgeDataMap<PointD>();

            nodeInfos = graph.CreateNodeDataMap<EnlargedNode>();
            // Publishing the map under NodeInfoKey lets other layout steps look up a node's
            // padding through the graph context until DisposeMaps removes it.
            graph.Context.AddItemData(NodeInfoKey, nodeInfos);
        }

        public EnlargedNode Enlarge(Node node, double top, double bottom, double left, double right)
        {
            if (nodeInfos == null)
            {
                return null;
            }

            // The record is built before the resize below, so it captures the unenlarged size as
            // original; enlarging the same node again replaces the entry and treats the already
            // enlarged size as original.
            var info = new EnlargedNode(this, node, top, bottom, left, right);
            nodeInfos[node] = info;

            // GetEnlargedSize adds the paddings to the node's current size, which at this point is
            // still the original size.
            node.Layout.SetSize(info.GetEnlargedSize().Width, info.GetEnlargedSize().Height);

            return info;
        }

        private void DisposeMaps()
        {
            graph.DisposeDataMap(sourceDirections);
            graph.DisposeDataMap(targetDirections);
            graph.DisposeDataMap(sourcePorts);
            graph.DisposeDataMap(targetPorts);

            graph.Context.Remove(NodeInfoKey);
            graph.DisposeDataMap(nodeInfos);
        }

        /// <summary>
        /// Classifies one end of an edge by its first two path points, reversing the list for the
        /// target end. If the X values differ by less than 1e-6, the end counts as vertical: Down
        /// when the second point has the larger Y, else Up. Otherwise it is Right when the second
        /// point has the larger X, else Left. Example: (0,0) then (0,40) gives Down.
        /// </summary>
        private Direction GetDirection(Edge edge, bool atSource)
        {
            var points = GraphPathHelpers.GetPathList(edge);
            if (!atSource)
            {
                points.Reverse();
            }

            var first = points.Pop();
            var second = points.Pop();
            if (Math.Abs(first.X - second.X) < 1e-6)
            {
                if (first.Y < second.Y)
                {
                    return Direction.Down;
                }

                return Direction.Up;
            }

            if (first.X < second.X)
            {
                return Direction.Right;
            }

            return Direction.Left;
        }


        /// <summary>
        /// Padding for one node in whole grid units plus its size before enlargement; it can
        /// restore the node and its edge ends.
        /// </summary>
        public sealed class EnlargedNode
        {
            private readonly Node node;
            private readonly NodeEnlarger owner;
            /// <summary>
            /// Order is top, bottom, left, right; each entry is a non-negative multiple of
            /// gridSpacing.
            /// </summary>
            private readonly int[] paddings;
            private readonly SizeD originalSize;

            public EnlargedNode(NodeEnlarger owner, Node node, double topPadding, double bottomPadding, double leftPadding, double rightPadding)
            {
                this.owner = owner;
                this.node = node;
                paddings = new int[4];

                // Padding is rounded up and clamped to 0, so 12.2 becomes 13 and -4 becomes 0.
                int top = Math.Max(0, (int) Math.Ceiling(topPadding));
                int bottom = Math.Max(0, (int) Math.Ceiling(bottomPadding));
                int left = Math.Max(0, (int) Math.Ceiling(leftPadding));
                int right = Math.Max(0, (int) Math.Ceiling(rightPadding));
                // Amount needed to reach the next multiple of gridSpacing, or zero if the value is
                // already on the grid.
                int topExtra = top % this.owner.gridSpacing == 0 ? 0 : this.owner.gridSpacing - top % this.owner.gridSpacing;
                int bottomExtra = bottom % this.owner.gridSpacing == 0 ? 0 : this.owner.gridSpacing - bottom % this.owner.gridSpacing;
                // If top plus bottom spans an odd number of grid units, one more unit goes to the
                // side with the smaller rounding extra (top on a tie), which makes the total even.
                // Example with spacing 10: top 13 gets extra 7 and becomes 20, and bottom 5 gets
                // extra 5 and becomes 10. The total of 30 is three units, so bottom gets 10 more
                // and both sides become 20.
                if ((top + topExtra + bottom + bottomExtra) / this.owner.gridSpacing % 2 == 1)
                {
                    if (topExtra > bottomExtra)
                    {
                        bottomExtra += this.owner.gridSpacing;
                    }
                    else
                    {
                        topExtra += this.owner.gridSpacing;
                    }
                }

                int leftExtra = left % this.owner.gridSpacing == 0 ? 0 : this.owner.gridSpacing - left % this.owner.gridSpacing;
                int rightExtra = right % this.owner.gridSpacing == 0 ? 0 : this.owner.gridSpacing - right % this.owner.gridSpacing;
                // The same even-unit rule applies horizontally, with a tie adding the unit on the
                // left.
                if ((left + leftExtra + right + rightExtra) / this.owner.gridSpacing % 2 == 1)
                {
                    if (leftExtra > rightExtra)
                    {
                        rightExtra += this.owner.gridSpacing;
                    }
                    else
                    {
                        leftExtra += this.owner.gridSpacing;
                    }
                }

                paddings[0] = top + topExtra;
                paddings[1] = bottom + bottomExtra;
                paddings[2] = left + leftExtra;
                paddings[3] = right + rightExtra;
                // Read when the object is built; Enlarge builds it before resizing, so this holds
                // the unpadded size.
                originalSize = new SizeD(node.Layout.Width, node.Layout.Height);
            }

            public int GetTop()
            {
                return paddings[0];
            }

            public int GetBottom()
            {
                return paddings[1];
            }

            public int GetLeft()
            {
                return paddings[2];
            }

            public int GetRight()
            {
                return paddings[3];
            }


            /// <summary>
            /// Adds top and bottom to the height and left and right to the width of the node's
            /// current size, so the result is the padded size only while the node still has its
            /// original size.
            /// </summary>
            public SizeD GetEnlargedSize()
            {
                var width = node.Layout.Width;
                var height = node.Layout.Height;
                for (var i = 0; i < paddings.Length; i++)
                {
                    if (i == 0 || i == 1)
                    {
                        height += paddings[i];
                    }
                    else
                    {
                        width += paddings[i];
                    }
                }

                return new SizeD(width, height);
            }


            /// <summary>
            /// Shrinks the node back: the top-left moves inward by the left and top padding, the
            /// size returns to the recorded original, and each port moves by the padding of the
            /// side its edge uses. It relies on the direction and port maps that
            /// NodeEnlarger.Restore fills before calling it.
            /// </summary>
            public void Restore()
            {
                // With zero padding the size and ports never changed, so nothing is moved.
                if (!HasPadding())
                {
                    return;
                }

                // Taken from the enlarged top-left before the resize below changes the layout.
                var pointD = new PointD(node.Layout.X + GetLeft(), node.Layout.Y + GetTop());
                node.Layout.SetSize(originalSize.Width, originalSize.Height);
                node.Layout.TopLeft = pointD;
                foreach (var edge in
                         node.OutEdges)
                {
                    var port = owner.sourcePorts[edge];
                    var direction = owner.sourceDirections[edge];
                    // Ports of edges leaving Up move by plus the top padding in Y, Down by minus
                    // the bottom padding, Left by plus the left padding in X, and Right by minus
                    // the right padding. Example: with a top padding of 20, port (5,-30) going Up
                    // becomes (5,-10).
                    if (direction == Direction.Up)
                    {
                        edge.SourcePortLocation = new PointD(port.X, port.Y + GetTop());
                    }
                    else if (direction == Direction.Down)
                    {
                        edge.SourcePortLocation = new PointD(port.X, port.Y - GetBottom());
                    }
                    else if (direction == Direction.Left)
                    {
                        edge.SourcePortLocation = new PointD(port.X + GetLeft(), port.Y);
                    }
                    else if (direction == Direction.Right) edge.SourcePortLocation = new PointD(port.X - GetRight(), port.Y);
                }

                foreach (var edge2 in
                         node.InEdges)
                {
                    // Incoming edges use the target-end direction and port, shifted by the same
                    // per-side rule.
                    var port2 = owner.targetPorts[edge2];
                    var direction2 = owner.targetDirections[edge2];
                    if (direction2 == Direction.Up)
                    {
                        edge2.TargetPortLocation = new PointD(port2.X, port2.Y + GetTop());
                    }
                    else if (direction2 == Direction.Down)
                    {
                        edge2.TargetPortLocation = new PointD(port2.X, port2.Y - GetBottom());
                    }
                    else if (direction2 == Direction.Left)
                    {
                        edge2.TargetPortLocation = new PointD(port2.X + GetLeft(), port2.Y);
                    }
                    else if (direction2 == Direction.Right)
                        edge2.TargetPortLocation = new PointD(port2.X - GetRight(), port2.Y);
                }
            }

            public SizeD GetOriginalSize()
            {
                return originalSize;
            }

            /// <summary>
            /// True when any side has positive padding; because paddings are clamped to at least 0,
            /// false means no side was padded.
            /// </summary>
            public bool HasPadding()
            {
                for (var i = 0; i < paddings.Length; i++)
                {
                    if (paddings[i] > 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }


        /// <summary>
        /// Snapshots for all edges are taken in the first loop, before any node is restored, so
        /// every port shift is based on the enlarged layout.
        /// </summary>
        public void Restore()
        {
            if (nodeInfos == null)
            {
                return;
            }

            foreach (var edge in
                     graph.Edges)
            {
                sourceDirections[edge] = GetDirection(edge, true);
                targetDirections[edge] = GetDirection(edge, false);
                sourcePorts[edge] = edge.SourcePortLocation;
                targetPorts[edge] = edge.TargetPortLocation;
            }

            foreach (var node in
                     graph.Nodes)
            {
                var info = nodeInfos[node];
                // Nodes that were never enlarged have no record and are skipped by the null check.
                info?.Restore();
            }

            // After disposal the maps and the context entry are gone, so this enlarger cannot be
            // used again.
            DisposeMaps();
        }
    }
}
