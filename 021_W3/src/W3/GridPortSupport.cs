/*
 * Snaps port coordinates to multiples of a unified distance, shifted by each node's grid
 * reference, and does nothing when that distance is not positive. GetInterval uses the snapping
 * helpers to cut a node side down to the span that grid ports may use, and GetPortOffset supplies
 * the shift. EnlargeBendNodes widens bend nodes so their port X offsets land on the grid,
 * recording the old size, port offset and centre shift in three mappers. RestoreBendNodes reads
 * those mappers back, so it needs EnlargeBendNodes to have run first on the same graph.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using W3;

namespace W3
{
    internal sealed class GridPortSupport
    {
        /// <summary>
        /// A value of zero or less turns every grid operation into a pass-through via IsActive.
        /// </summary>
        private readonly double unifiedDistance;
        private readonly LayoutOrientation layoutOrientation;
        private readonly MirroredOrientations mirroredOrientations;
        /// <summary>
        /// Filled per bend node by EnlargeBendNodes and read by RestoreBendNodes; entries exist
        /// only for nodes that passed IsSupportedNodeType.
        /// </summary>
        private readonly IMapper<Node, SizeD> oldSizes;
        private readonly IMapper<Node, PointD> oldPortOffset;
        private readonly IMapper<Node, double> bendSizeDeltas;
        internal GridPortSupport(double ud, LayoutOrientation layoutOrientation, MirroredOrientations mirroredOrientations)
        {
            unifiedDistance = ud;
            this.layoutOrientation = layoutOrientation;
            this.mirroredOrientations = mirroredOrientations;
            oldSizes = zaldaNia.Utils.Mappers.CreateMapper<Node, SizeD>();
            oldPortOffset = zaldaNia.Utils.Mappers.CreateMapper<Node, PointD>();
            bendSizeDeltas = zaldaNia.Utils.Mappers.CreateMapper<Node, double>();
        }

        internal double GetUnifiedDistance()
        {
            return unifiedDistance;
        }

        internal double GetSmallestMultipleGreaterOrEqual(double v)
        {
            // MaxValue and MinValue are treated as unbounded markers and returned unchanged rather
            // than rounded.
            if (IsActive() && v != double.MaxValue && v != double.MinValue)
            {
                var unifiedDistance = GetUnifiedDistance();
                // With distance 10, 23 gives ceil(2.3)*10 = 30 and -23 gives ceil(-2.3)*10 = -20,
                // so rounding is towards positive infinity.
                return Math.Ceiling(v/unifiedDistance)*unifiedDistance;
            }
            return v;
        }

        internal double GetSmallestValueGreaterOrEqual(double v, double offset)
        {
            if (!IsActive() || v == double.MaxValue || v == double.MinValue)
            {
                return v;
            }
            // Moves the grid by offset: with distance 10 and offset 4, v = 23 becomes 19, rounds
            // to 20 and returns 24.
            return GetSmallestMultipleGreaterOrEqual(v - offset) + offset;
        }

        /// <summary>
        /// Returns the largest integral multiple of the distance less than or equal to the given value.
        /// </summary>
        /// <param name="v">The value.</param>
        /// <returns>The largest integral multiple of the distance less than or equal to the given value or the same value if grid port assignment is disabled.</returns>
        internal double GetLargestMultipleLessOrEqual(double v)
        {
            if (IsActive() && v != double.MaxValue && v != double.MinValue)
            {
                var unifiedDistance = GetUnifiedDistance();
                // With distance 10, 23 gives 20 and -23 gives -30, so rounding is towards negative
                // infinity.
                return Math.Floor(v/unifiedDistance)*unifiedDistance;
            }

            return v;
        }

        internal double GetLargestValueLessOrEqual(double v, double offset)
        {
            if (!IsActive() || v == double.MaxValue || v == double.MinValue)
            {
                return v;
            }
            // With distance 10 and offset 4, v = 23 becomes 19, rounds down to 10 and returns 14.
            return GetLargestMultipleLessOrEqual(v - offset) + offset;
        }

        internal PointD PlacePortAtOrigin(Node node, LayoutGraph graph, HierarchicalLayoutNodeContext context)
        {
            if (IsActive())
            {
                // The grid reference is subtracted from the half-size offset, so the new location
                // puts that reference at the origin.
                var orientation = context.NodeDescriptor.GetTransformedGridReference(layoutOrientation, mirroredOrientations);
                var nodeLayout = node.Layout;
                var oldX = nodeLayout.X;
                var oldY = nodeLayout.Y;

                // Doesn't work with center-placed ports
                nodeLayout.SetLocation(
                    -nodeLayout.Width*0.5 - orientation.X,
                    -nodeLayout.Height*0.5 - orientation.Y);

                // The returned value is the displacement, new location minus old, so a caller can
                // undo or apply the same move.
                return new PointD(nodeLayout.X - oldX, nodeLayout.Y - oldY);
            }

            return PointD.Origin;
        }

        internal bool IsActive()
        {
            return unifiedDistance > 0;
        }

        internal void EnlargeBendNodes(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            if (!IsActive())
            {
                return;
            }
            var ud = GetUnifiedDistance();

            foreach (var node in graph.Nodes)
            {
                if (!IsSupportedNodeType(node, context))
                {
                    continue;
                }
                // Bend node
                var ie = node.FirstInEdge; // In-Edge
                var oe = node.FirstOutEdge; // Out-Edge
                var oldSize = new SizeD(node.Layout.Width, node.Layout.Height);
                // The in-edge's target port offset is the one stored and snapped; the out-edge
                // only gets its X aligned to it.
                var oldPortOffset = ie.TargetPortOffset;

                // Store old size
                oldSizes[node] = oldSize;
                // Store port offset
                this.oldPortOffset[node] = oldPortOffset;

                // Check whether width could cause problems
                var absX = Math.Abs(oldPortOffset.X);
                // With ud 10 and X offset -13: k = 3, padding = 20, hsDelta = 7, so the port moves
                // to -20 and the width grows by 14.
                var k = absX%ud;
                // An offset already on the grid (k = 0) keeps its position and gives a zero delta.
                var padding = k == 0 ? absX : absX + ud - k;
                var hsDelta = padding - absX;

                // Move the port corner further away
                double nil, port;
                // The sign of the old X decides which side the port stays on; zero falls into the
                // negative branch with a zero or positive shift.
                if (oldPortOffset.X > 0)
                {
                    nil = hsDelta;
                    port = padding;
                }
                else
                {
                    nil = -hsDelta;
                    port = -padding;
                }
                // Recorded so RestoreBendNodes can shift the centre by the same signed amount
                // after shrinking the node back.
                bendSizeDeltas[node] = nil;
                // Adding hsDelta to each half of the width leaves the same margin between the
                // moved port and the node border.
                var width = oldSize.Width + 2*hsDelta;

                // Add width/height
                node.Layout.SetSize(width, oldSize.Height);
                // Move ports to one side
                oe.SourcePortOffset = new PointD(port, oe.SourcePortOffset.Y);
                ie.TargetPortOffset = new PointD(port, oldPortOffset.Y);
            }
        }

        internal void RestoreBendNodes(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            if (!IsActive())
            {
                return;
            }
            foreach (var node in graph.Nodes)
            {
                if (!IsSupportedNodeType(node, context))
                {
                    continue;
                }
                // Read before the size is reset, so the final centre is measured from the enlarged
                // node's centre.
                var center = node.Layout.Center;

                // Revert
                var po = oldPortOffset[node];
                var ie = node.FirstInEdge;
                var oe = node.FirstOutEdge;
                var oldSize = oldSizes[node];
                node.Layout.SetSize(oldSize.Width, oldSize.Height);
                // Only X of the out-edge source offset is reverted, so any Y the layout gave it is
                // kept.
                oe.SourcePortOffset = new PointD(po.X, oe.SourcePortOffset.Y);
                ie.TargetPortOffset = po;
                var x = bendSizeDeltas[node];
                node.Layout.SetCenter(center.X + x, center.Y);
            }
        }

        private static bool IsSupportedNodeType(Node node, HierarchicalLayoutContext layoutContext)
        {
            // RestoreBendNodes relies on this predicate selecting the same nodes EnlargeBendNodes
            // stored, since it indexes the mappers without checking.
            return layoutContext.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Bend && node.Layout.Width > 1;
        }

        internal static GridPortSupport GetFromGraph(LayoutGraph graph)
        {
            return graph.Context.GetData<GridPortSupport>(LayoutDataKeys.CoreGridSupportDataKey);
        }

        internal PortAssignmentMode GetPortAssignmentMode(Node node, LayoutGraph graph)
        {
            if (IsActive())
            {
                // A missing descriptor map or a missing entry for the node falls back to Default.
                var nld = graph.Context.GetItemData<HierarchicalLayoutNodeDescriptor>(HierarchicalLayout.NodeDescriptorDataKey)?[node];
                if (nld != null)
                {
                    return nld.PortAssignment;
                }
            }
            return PortAssignmentMode.Default;
        }

        internal PortInterval GetInterval(Node node, NodeSide side, HierarchicalLayoutContext context, double reservedPortSpace, bool isDirected)
        {
            if (!IsActive() || GetPortAssignmentMode(node, node.Graph) != PortAssignmentMode.OnGrid)
            {
                // Outside grid mode the interval is the side length minus the reserved space at
                // both ends.
                return new PortInterval(reservedPortSpace, side.NodeSize() - reservedPortSpace, false, false);
            }

            var nld = context.GetNodeContext(node).NodeDescriptor;
            var isHorizontal = side.IsHorizontal();

            // The port coordinate in gap direction
            var spacing = GetOuterPortMaximum(nld, isHorizontal);

            // Get the interval boundaries
            double portWithoutCornerMaximum;
            if (!isHorizontal)
            {
                var intStart = side.GetOffset(reservedPortSpace, isDirected);
                portWithoutCornerMaximum = intStart.Y;
            }
            else
            {
                var intStart = side.GetOffset(reservedPortSpace, isDirected);
                portWithoutCornerMaximum = intStart.X;
            }

            var start = portWithoutCornerMaximum; // The "left corner"
            // The end mirrors the start through zero, so the usable span is symmetric about the
            // node centre in offset coordinates.
            var end = -start; // The "right corner"

            // Get the port orientation of the node. Important for nodes in horizontal layouts.
            var orientation = side.Side();
            var vertical = orientation == 2 || orientation == 3;
            // Start and end snap in opposite directions, and which one rounds down depends on side
            // orientation and directedness; GridAssigner applies the same rule to its start.
            var useLargest = vertical ^ isDirected;

            var coordinatesWithCorner = useLargest ?
                GetLargestValueLessOrEqual(start, spacing) :
                GetSmallestValueGreaterOrEqual(start, spacing);
            var coordinatesEnd = useLargest ?
                GetSmallestValueGreaterOrEqual(end, spacing) :
                GetLargestValueLessOrEqual(end, spacing);

            // The position coordinates
            var posWithCorner = side.DistanceToBorderAt(coordinatesWithCorner, isDirected);
            var posEnd = side.DistanceToBorderAt(coordinatesEnd, isDirected);

            // The snapped start lies past the side: step back one unified distance, or use the
            // side centre when that would go negative, e.g. size 30, ud 40, start 35 gives 15.
            if (posWithCorner > side.NodeSize())
            {
                if (posWithCorner - unifiedDistance < 0)
                {
                    var centerPos = side.NodeSize()/2;
                    return new PortInterval(centerPos, centerPos, false, false);
                }
                var shiftedPos = posWithCorner - unifiedDistance;
                return new PortInterval(shiftedPos, shiftedPos, false, false);
            }
            // The start falls inside the reserved space at the far end, so only that single point
            // is offered.
            if (posWithCorner > side.NodeSize() - reservedPortSpace)
            {
                return new PortInterval(posWithCorner, posWithCorner, false, false);
            }
            return new PortInterval(posWithCorner, posEnd, false, false);
        }

        internal double GetOuterPortMaximum(HierarchicalLayoutNodeDescriptor nld, bool isHorizontal)
        {
            var portOffset = GetPortOffset(nld);
            if (!isHorizontal)
            {
                return portOffset.Y;
            }
            return portOffset.X;
        }

        internal PointD GetPortOffset(HierarchicalLayoutNodeDescriptor nld)
        {
            // A null descriptor gives the origin, so spacing is 0 and snapping uses plain
            // multiples of the distance.
            return nld?.GetTransformedGridReference(layoutOrientation, mirroredOrientations) ?? PointD.Origin;
        }
    }
}
