/*
 * Extends the radial tree layout so that a node's children are spread toward per-edge target
 * angles instead of being packed evenly. When a node's first out-edge has a target angle,
 * CalculateChildSectors calls ArrangeChildSectors again and again, which places the children
 * greedily inside a sector. Between calls it grows child distances, widens the sector or relaxes
 * the tolerance until every child is close enough to its target. SetTargetAngles must be called
 * before any of this takes effect. The child-ordering hooks sort children by given values or leave
 * them unsorted.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
    // Extension of the RadialTreeLayout that places the children of a node close to given target angles
    // With child ordering policy `FromSketch` the child edges are sorted by the given ordering values
    class TargetAngleRadialTreeLayout : zaldaNia.Layout.Tree.RadialTreeLayout
    {
        public IMapper<Edge, Double> GetChildOrderingValues()
        {
            return orderingValues;
        }
        public void SetChildOrderingValues(IMapper<Edge, Double> values)
        {
            orderingValues = values;
        }
        public Boolean IsChildOrderingSkipped()
        {
            return skipChildOrdering;
        }
        public void SetChildOrderingSkipped(Boolean skip)
        {
            skipChildOrdering = skip;
        }
        /// <summary>
        /// Skipping returns before any sorting, so the existing out-edge order stays. FromSketch
        /// sorts by orderingValues instead of calling the base sorting.
        /// </summary>
        internal override void SortChildren(Node a)
        {
            if (IsChildOrderingSkipped())
            {
                return;
            }
            if (ChildOrderingPolicy == ChildOrderingPolicy.FromSketch)
            {
                a.SortOutEdges(CompareOrderingValues);
                return;
            }

            base.SortChildren(a);
        }
        /// <summary>
        /// Larger values come first: values 3, 1, 2 order their edges as 3, 2, 1.
        /// </summary>
        private int CompareOrderingValues(Edge first, Edge second) {
            double firstValue = orderingValues[first];
            double secondValue = orderingValues[second];
            if (firstValue > secondValue)
            {
                return -1;
            }
            else if (firstValue < secondValue)
            {
                return 1;
            } else
            {
                return 0;
            }
        }
        internal double angleTolerance = 90;

        internal void SetAngleTolerance(double tolerance)
        {
            angleTolerance = tolerance;
        }
        internal double GetAngleTolerance() {
            return angleTolerance;
        }
        internal IMapper<Edge, Double?> edgeTargetAngles;
        internal IMapper<Node, Double?> nodeTargetAngles;
        internal IMapper<Edge, Double> orderingValues;
        internal Boolean targetAnglesSet;

        private Boolean skipChildOrdering = default(Boolean);
        internal void SetTargetAngles(IMapper<Edge, Double?> edgeAngles, IMapper<Node, Double?> nodeAngles) {
            nodeTargetAngles = nodeAngles;
            edgeTargetAngles = edgeAngles;
            targetAnglesSet = true;
        }
        /// <summary>
        /// Finds a child distance large enough for the greedy arrangement to end inside the sector.
        /// Starting at max(10000, MinimumEdgeLength * 1000), it sets every child to that distance
        /// and doubles it, up to 32 times, until ArrangeChildSectors returns less than the sector
        /// end. Example: MinimumEdgeLength 20 starts at 20000. Child distances are left changed, so
        /// the caller restores them.
        /// </summary>
        private double CalculateMaximumRadius(Node node, YList<Edge> childEdges) {
            double sectorAngle = GetPreferredChildSectorAngle(node);
            // The sector is centered on 180 degrees: a 270 degree sector spans 45 to 315.
            double sectorEnd = (360 - sectorAngle) / 2 + sectorAngle;
            double radius = Math.Max(10000, MinimumEdgeLength * 1000);
            for (int iteration = 0; iteration < 32; iteration++)
            {
                foreach (Node child in node.Successors)
                {
                    GetNodeInfo(child).Distance = radius;
                }
                if (ArrangeChildSectors(node, childEdges, sectorAngle) < sectorEnd)
                {
                    return radius;
                }
                radius *= 2;
            }
            return radius;
        }
        /// <summary>
        /// Whenever the arrangement fits the sector, the largest difference between a child's angle
        /// and its target is measured, and the layout is accepted once that difference is within
        /// tolerance. Otherwise child distances grow by the compactness factor until maximumRadius
        /// is reached, or sooner when the difference stops shrinking. Then distances are reset and
        /// either the sector widens by 10 degrees, when the children overflowed and the sector is
        /// below 360, or the tolerance rises by 10.
        /// </summary>
        internal override void CalculateChildSectors(Node a)
        {
            if (!HasTargetAngles(a))
            {
                base.CalculateChildSectors(a);
                return;
            }
            YList<Edge> childEdges = a.OutEdges.ToYList<Edge>();
            double growthFactor = GetCompactnessTolerance();
            // Saved because CalculateMaximumRadius overwrites the distances; they are restored
            // right after and again on every reset.
            IMapper<Node, double> originalRadii = zaldaNia.Utils.Mappers.CreateMapper<Node, Double>();
            foreach (Node child in a.Successors)
            {
                originalRadii[child] = GetNodeInfo(child).Distance;
            }
            double maximumRadius = CalculateMaximumRadius(a, childEdges);
            foreach (Node child in a.Successors)
            {
                GetNodeInfo(child).Distance = originalRadii[child];
            }
            double previousDeviation = Double.MaxValue;
            double tolerance = angleTolerance;
            double sectorAngle = GetPreferredChildSectorAngle(a);
            double currentRadius = MinimumEdgeLength;
            while (tolerance <= 360)
            {
                double sectorEnd = (360 - sectorAngle) / 2 + sectorAngle;
                double angle = ArrangeChildSectors(a, childEdges, sectorAngle);
                if (angle <= sectorEnd)
                {
                    double maximumDeviation = 0;
                    angle = (360 - sectorAngle) / 2;
                    foreach (Edge edge in a.OutEdges)
                    {
                        Node child = edge.Target;
                        // An edge without a target angle counts as 0 degrees.
                        double targetAngle = edgeTargetAngles[edge].GetValueOrDefault();
                        RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
                        // Start of the child's slot plus its extra gap plus its lower half,
                        // matching what ArrangeChildSectors just produced.
                        double childAngle = angle + info.ExtraAngle + info.LowerAngle;
                        if (maximumDeviation < Math.Abs(childAngle - targetAngle))
                        {
                            maximumDeviation = Math.Abs(childAngle - targetAngle);
                        }
                        angle += info.GetTotalAngle();
                    }
                    if (maximumDeviation <= tolerance)
                    {
                        break;
                    }
                    // No improvement over the last layout: raising currentRadius to the maximum
                    // sends this step into the reset branch.
                    if (maximumDeviation >= previousDeviation)
                    {
                        currentRadius = maximumRadius;
                    }
                    previousDeviation = maximumDeviation;
                }
                if (currentRadius < maximumRadius)
                {
                    foreach (Node child in a.Successors)
                    {
                        double newRadius = GetNodeInfo(child).Distance * (1 + growthFactor);
                        currentRadius = Math.Max(currentRadius, newRadius);
                        GetNodeInfo(child).Distance = newRadius;
                    }
                }
                else
                {
                    currentRadius = MinimumEdgeLength;
                    foreach (Node child in a.Successors)
                    {
                        GetNodeInfo(child).Distance = originalRadii[child];
                    }
                    if (angle > sectorEnd && sectorAngle < 360)
                    {
                        sectorAngle += 10;
                    }
                    else
                    {
                        tolerance += 10;
                    }
                    previousDeviation = Double.MaxValue;
                }
            }
        }
        /// <summary>
        /// Walks the children in list order from the sector start. A child whose target lies ahead
        /// gets the difference as extra angle in front of it, clamped at the sector end. A child
        /// whose target lies behind is pulled back by half the overlap, at most half its own span,
        /// and the pull is taken from the extra angles of the latest earlier children; any part not
        /// covered is given back. Example: at 45 with lower angle 10 and target 40, the gap is -15
        /// and the pull is 7.5. A result above the sector end means the children did not fit.
        /// </summary>
        private double ArrangeChildSectors(Node node, YList<Edge> childEdges, double sectorAngle)
        {
            double sectorStart = (360 - sectorAngle) / 2;
            double sectorEnd = sectorStart + sectorAngle;
            double current = sectorStart;
            CalculateTotalChildAngle(node, 1);
            ListCell<Edge> lastGapCell = null;
            RadialTreeLayout.NodeInfo lastGapInfo = null;
            for (ListCell<Edge> cell = childEdges.FirstCell; cell != null; cell = cell.Next)
            {
                Edge edge = cell.Info;
                Node child = edge.Target;
                RadialTreeLayout.NodeInfo info = GetNodeInfo(child);
                double targetAngle = edgeTargetAngles[edge].GetValueOrDefault();
                double gap = targetAngle - (current + info.LowerAngle);
                if (gap >= 0 && targetAngle + info.UpperAngle >= sectorEnd)
                {
                    if (current + info.GetTotalAngle() <= sectorEnd)
                    {
                        gap = sectorEnd - current - info.GetTotalAngle();
                    }
                    else
                    {
                        // The child cannot fit before the sector end, so the gap becomes
                        // non-positive and is handled as an overlap below.
                        gap = 2 * (sectorEnd - (targetAngle + info.UpperAngle));
                    }
                }
                info.ExtraAngle = 0;
                if (gap >= 0)
                {
                    info.ExtraAngle = gap;
                    lastGapCell = cell;
                    lastGapInfo = info;
                }
                else
                {
                    if (-gap > info.UpperAngle + info.LowerAngle)
                    {
                        gap = (info.UpperAngle + info.LowerAngle) / 2;
                    }
                    else
                    {
                        gap /= -2;
                    }
                    current -= gap;
                    // If pulling back still leaves the child across the sector end, the pull
                    // becomes exactly the overshoot.
                    if (current <= sectorEnd && current + info.GetTotalAngle() > sectorEnd)
                    {
                        current += gap;
                        gap = current + info.GetTotalAngle() - sectorEnd;
                        current -= gap;
                    }
                    // Uses up slack from the most recent children with extra angle first, moving
                    // backward until the remaining pull fits into one of them.
                    while (lastGapCell != null && gap > lastGapInfo.ExtraAngle)
                    {
                        gap -= lastGapInfo.ExtraAngle;
                        lastGapInfo.ExtraAngle = 0;
                        lastGapCell = lastGapCell.Previous;
                        if (lastGapCell != null)
                        {
                            lastGapInfo = GetNodeInfo(lastGapCell.Info.Target);
                        }
                        else
                        {
                            lastGapInfo = null;
                        }
                    }
                    if (lastGapCell != null)
                    {
                        lastGapInfo.ExtraAngle -= gap;
                    }
                    else
                    {
                        current += gap;
                    }
                }
                current += info.GetTotalAngle();
            }
            return current;
        }
        protected override double GetPreferredChildSectorAngle(Node a)
        {
            if (!HasTargetAngles(a))
            {
                return base.GetPreferredChildSectorAngle(a);
            }
            if (a.InDegree == 0)
            {
                return PreferredRootSectorAngle;
            }
            return PreferredChildSectorAngle;
        }
        /// <summary>
        /// Only the first out-edge is checked, so a node counts as having target angles when that
        /// edge has a non-null value.
        /// </summary>
        internal Boolean HasTargetAngles(Node node)
        {
            if (!targetAnglesSet || node.OutDegree == 0)
            {
                return false;
            } else
            {
                return !(edgeTargetAngles[node.FirstOutEdge] == null);
            }
        }
    }
}
