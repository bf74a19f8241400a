namespace W3
{
    using System;
    using System.Collections.Generic;
    using zaldaNia.Annotations;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;

    /// <summary>
    /// Assigns ports at <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayouter"/> grid based locations.
    /// </summary>
    internal class GridPortStrategy
    {
        /// <summary>
        /// Specifies the instance to call back to.
        /// </summary>
        [NotNull]
        protected readonly HierarchicalLayoutPortAssigner portAssigner;

        /// <summary>
        /// Specifies the instance holding all layout data structures.
        /// </summary>
        [NotNull]
        protected readonly HierarchicalLayoutContext layoutContext;

        /// <summary>
        /// Specifies the instance to use for actually assigning ports to the computed
        /// grid points.
        /// </summary>
        [NotNull]
        protected readonly IIntervalPortAssigner portAssignment;

        /// <summary>
        /// Specifies the helper to use for the handling of space constraints.
        /// </summary>
        [NotNull]
        protected readonly SelectedPortCandidateSupport spcSupport;

        /// <summary>
        /// Specifies the instance to use for actually computing the grid.
        /// </summary>
        [NotNull]
        protected readonly GridPortSupport gridSupport;

        [NotNull]
        protected readonly PortGridNodeEnlarger portDistanceHelper;

        public GridPortStrategy(
            [NotNull] HierarchicalLayoutPortAssigner portAssigner,
            [NotNull] HierarchicalLayoutContext layoutContext,
            [NotNull] IIntervalPortAssigner portAssignment,
            [NotNull] SelectedPortCandidateSupport spcSupport,
            [NotNull] GridPortSupport gridSupport)
        {
            this.portAssigner = portAssigner;
            this.layoutContext = layoutContext;
            this.portAssignment = portAssignment;
            this.spcSupport = spcSupport;
            this.gridSupport = gridSupport;
            this.portDistanceHelper = new PortGridNodeEnlarger(layoutContext, gridSupport);
        }

        public virtual void AssignPorts([NotNull] Node node, [NotNull] NodeSides snp)
        {
            // Both calls must run before ports are placed, since they adjust the sides that
            // AssignPortsOnSide then reads.
            this.AvoidInNodeOverlaps(node, snp, true);
            this.AvoidInNodeOverlaps(node, snp, false);
            // Covers the four sides by index, which are the same indices the overlap pass pairs as
            // 0 with 2 and 1 with 3.
            for (var i = 0; i < 4; i++)
            {
                this.AssignPortsOnSide(node, snp.M7tZ(i));
            }
        }

        /// <summary>
        /// Avoids in-node overlaps for minimum port distances by possibly using distant in and/or out port coordinates.
        /// </summary>
        /// <remarks>
        /// Every node side is optimized only after the port distances of all edges on both sides pointing to the given node
        /// have been considered(because the different sides of the node need to move away "in sync").
        /// </remarks>
        private void AvoidInNodeOverlaps([NotNull] Node node, [NotNull] NodeSides snp, bool first)
        {
            var descriptor = this.layoutContext.GetNodeContext(node)?.NodeDescriptor;
            if (descriptor == null)
            {
                return;
            }
            var side = first ? 0 : 1;
            var offset = this.CalculateRequiredOffset(node, snp, descriptor, side);
            var oppositeSide = first ? 2 : 3;
            var oppositeOffset = this.CalculateRequiredOffset(node, snp, descriptor, oppositeSide);
            // Both opposite sides take the larger of their two offsets so they move away in sync;
            // applying each alone would let them drift apart.
            var maxOffset = Math.Max(offset, oppositeOffset);
            PortGridNodeEnlarger.m7DR(node, snp.M7tZ(side), maxOffset);
        }

        /// <summary>
        /// Avoids in-node overlaps for minimum port distances by possibly using distant in and/or out port coordinates.
        /// </summary>
        private double CalculateRequiredOffset([NotNull] Node node, [NotNull] NodeSides snp, [NotNull] HierarchicalLayoutNodeDescriptor nld, int side)
        {
            var minDistance = nld?.MinimumPortDistance ?? double.NegativeInfinity;
            // No minimum port distance configured means no offset is required.
            if (minDistance == double.NegativeInfinity)
            {
                return 0.0;
            }
            var nodeSide = snp.M7tZ(side);
            List<Edge> edges = nodeSide.GetEdges(false);
            // A side without edges needs no offset and, below, gets no ports.
            if (edges.Count <= 0)
            {
                return 0.0;
            }
            var helper = new SourceSidingPortDistribution(node, nodeSide, this.layoutContext, this.spcSupport);
            helper.SetEdges(edges);
            var distribution = helper.Distribution;
            var ratio = this.GetBorderToPortGapRatio(this.layoutContext, node, nodeSide.Side());
            return this.portDistanceHelper.P7Dx(node, distribution, minDistance, ratio);
        }

        private void AssignPortsOnSide([NotNull] Node node, [NotNull] O7DV nodeSide)
        {
            var list = nodeSide.GetEdges(false);
            if (list.Count == 0)
            {
                return;
            }

            var h = new SourceSidingPortDistribution(node, nodeSide, this.layoutContext, this.spcSupport);
            h.SetEdges(list);
            o7v1 ret = h.Distribution;
            double maxOffset = this.CalculateMaxOffset(node, nodeSide, ret);
            NumberLineInterval g = this.gridSupport.GetInterval(node, nodeSide, this.layoutContext, maxOffset, ret.GetFlag());

            // The distribution is recomputed against the grid, so the earlier result must be read
            // again before assigning.
            h.SetInterval(g);
            ret = h.Distribution;
            this.portAssignment.AssignPorts(ret, g);
        }

        protected double CalculateMaxOffset([NotNull] Node node, [NotNull] O7DV nodeSide, [NotNull] o7v1 distribution)
        {
            // The reserved amount is subtracted only when the side is at least that long, so the
            // usable length never goes negative.
            var num1 = nodeSide.NodeSize() >= distribution.GetTotalThickness() ? nodeSide.NodeSize() - distribution.GetTotalThickness() : nodeSide.NodeSize();
            // Clamps the count to at least one, so an empty distribution is treated as a single
            // port.
            int num2 = Math.Max(distribution.GetPortCount() - 1, 0) + 1;
            double num3;
            if (num2 <= 1)
            {
                // A single port has no inner gap, so the whole usable length splits evenly on
                // either side of it.
                num3 = num1 * 0.5;
            }
            else
            {
                double z = this.GetBorderToPortGapRatio(this.layoutContext, node, nodeSide.Side());
                // An infinite ratio would make the formula yield infinity over infinity, so the
                // offset falls back to half the side, as for a single port.
                if (z == double.PositiveInfinity)
                {
                    num3 = num1 * 0.5;
                }
                else
                {
                    // With ratio z and n ports the side splits into n-1 inner gaps plus two border
                    // gaps of z each, and this is one border gap: e.g. length 100, 3 ports, z 0.5
                    // gives 0.5 * 100 / 3 ≈ 16.7.
                    num3 = z * (num1 / (num2 - 1 + 2.0 * z));
                }
            }
            return num3;
        }

        protected double GetBorderToPortGapRatio([NotNull] HierarchicalLayoutContext layoutContext, [NotNull] Node node, int side)
        {
            // Falls back to the assigner's default when the node has no descriptor or no ratio
            // set.
            return layoutContext.GetNodeContext(node).NodeDescriptor?.BorderToPortGapRatio ?? this.portAssigner.DefaultBorderToPortGapRatio;
        }

    }
}
