namespace W3
{
    using zaldaNia.Annotations;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;

    /// <summary>
    /// Assigns ports per pair of opposite node sides, so that fixed, aligned and independent edge
    /// blocks on one side line up with their counterparts on the other side.
    /// </summary>
    internal class SideBlockPortAssigner : GridPortStrategy
    {
        /// <summary>
        ///   The port assignment support.
        /// </summary>
        [NotNull]
        private readonly J7wK paSupport;

        /// <summary>
        ///   Determines whether a strict port constraint
        ///   order should be enforced.
        /// </summary>
        private bool enforceStrictPortConstraintOrder;

        /// <summary>
        ///   Initialize a new instance of <see cref="SideBlockPortAssigner"/> using the provided parameters.
        /// </summary>
        /// <param name="portAssigner">The port assigner.</param>
        /// <param name="layoutContext">The layout context.</param>
        /// <param name="portAssignment">The port constraint data provider.</param>
        /// <param name="spcSupport">The size of the node and the distance between the ports.</param>
        /// <param name="gridSupport">The grid support.</param>
        /// <param name="paSupport">The port assignment support.</param>
        public SideBlockPortAssigner([NotNull] HierarchicalLayoutPortAssigner portAssigner, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] IIntervalPortAssigner portAssignment,
            [NotNull] SelectedPortCandidateSupport spcSupport, [NotNull] GridPortSupport gridSupport, [NotNull] J7wK paSupport)
          : base(portAssigner, layoutContext, portAssignment, spcSupport, gridSupport)
        {
            this.paSupport = paSupport;
        }

        /// <summary>
        ///   Determines whether enforce strict port order.
        /// </summary>
        public bool ENFORCE_STRICT_PORT_CONSTRAINT_ORDER
        {
            get { return enforceStrictPortConstraintOrder; }
            set { enforceStrictPortConstraintOrder = value; }
        }

        /// <summary>
        ///   The actual port assignment.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="snp">The side node partition.</param>
        public override void AssignPorts([NotNull] Node node, [NotNull] NodeSides snp)
        {
            // Minimum port distance is applied to both side pairs before any ports are placed, so
            // that the later interval calculation sees the adjusted side lengths.
            ApplyMinimumPortDistance(node, snp, true);
            ApplyMinimumPortDistance(node, snp, false);
            // Sides 0 and 2 form one opposite pair and sides 1 and 3 the other; each pair is
            // handled together so that both sides share one interval.
            AssignPortsOnSides(node, snp.M7tZ(0), snp.M7tZ(2));
            AssignPortsOnSides(node, snp.M7tZ(1), snp.M7tZ(3));
        }

        /// <summary>
        ///   Adjusts one side of the node so that the minimum port distance of the node is kept.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="snp">The side node partition.</param>
        /// <param name="first">
        ///   <c>True</c> if the first pair of opposite sides should be handled. <c>False</c> otherwise.
        /// </param>
        private void ApplyMinimumPortDistance([NotNull] Node node, [NotNull] NodeSides snp, bool first)
        {
            // The first pair uses side 0 with opposite side 2 and the second pair uses side 1 with
            // opposite side 3, matching the pairs in AssignPorts.
            var sideIndex = !first ? 1 : 0;
            var oppositeIndex = first ? 2 : 3;
            // A missing descriptor maps to -1, which means the same as any negative distance: no
            // minimum is enforced and the side stays unchanged.
            var minimumPortDistance = layoutContext.GetNodeContext(node).NodeDescriptor?.MinimumPortDistance ?? -1d;
            if (minimumPortDistance < 0d)
            {
                return;
            }

            var side = snp.M7tZ(sideIndex);
            // Edges of the side are read with false and those of the opposite side with true, the
            // same flags that AssignPortsOnSides uses for its two sides.
            var sideEdges = side.GetEdges(false);
            var oppositeSide = snp.M7tZ(oppositeIndex);
            var oppositeEdges = oppositeSide.GetEdges(true);

            // calculate the blocks for the specified sides
            var sideCalculator = new BlockCalculator(node, side, layoutContext, spcSupport, paSupport);
            var oppositeCalculator = new BlockCalculator(node, oppositeSide, layoutContext, spcSupport, paSupport);
            // Each calculator must know its partner before SetEdges runs, because the partner-aware
            // block distribution in BlockCalculator.CreatePortDistribution falls back to the single-side base
            // behaviour when no partner is set.
            sideCalculator.SetPartner(oppositeCalculator);
            oppositeCalculator.SetPartner(sideCalculator);

            sideCalculator.ENABLE_COMPLEX_BLOCK_HANDLING = ENFORCE_STRICT_PORT_CONSTRAINT_ORDER;
            oppositeCalculator.ENABLE_COMPLEX_BLOCK_HANDLING = ENFORCE_STRICT_PORT_CONSTRAINT_ORDER;
            sideCalculator.SetEdges(sideEdges);
            oppositeCalculator.SetEdges(oppositeEdges);

            // Only the first side's distribution is measured; because the blocks are built
            // jointly, it already reserves room for the partner's edges as well.
            var distribution = sideCalculator.Distribution;
            // The required side length is derived from the distribution, the minimum distance and
            // the desired position, and is then written back to the side.
            var desiredPosition = GetBorderToPortGapRatio(layoutContext, node, side.Side());
            var length = portDistanceHelper.P7Dx(node, distribution, minimumPortDistance, desiredPosition);
            PortGridNodeEnlarger.m7DR(node, side, length);
        }

        /// <summary>
        ///   Classic port assignment.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="nodeSide">The node side.</param>
        /// <param name="oppositeSide">The opposite side.</param>
        private void AssignPortsOnSides([NotNull] Node node, [NotNull] O7DV nodeSide, [NotNull] O7DV oppositeSide)
        {
            var edges = nodeSide.GetEdges(false);
            var partnerEdges = oppositeSide.GetEdges(true);

            // calculate the block descriptors
            var thisBlockCalculator = new BlockCalculator(node, nodeSide, layoutContext, spcSupport, paSupport);
            var partnerBlockCalculator = new BlockCalculator(node, oppositeSide, layoutContext, spcSupport, paSupport);
            thisBlockCalculator.SetPartner(partnerBlockCalculator);
            partnerBlockCalculator.SetPartner(thisBlockCalculator);

            thisBlockCalculator.ENABLE_COMPLEX_BLOCK_HANDLING = ENFORCE_STRICT_PORT_CONSTRAINT_ORDER;
            partnerBlockCalculator.ENABLE_COMPLEX_BLOCK_HANDLING = ENFORCE_STRICT_PORT_CONSTRAINT_ORDER;
            thisBlockCalculator.SetEdges(edges);
            partnerBlockCalculator.SetEdges(partnerEdges);

            // calculate / decide how to split the interval
            var distribution = thisBlockCalculator.Distribution;
            // The interval is chosen from the desired position of the distribution and its flag
            // value; SetInterval then recomputes the distributions for that interval.
            var desiredPosition = CalculateMaxOffset(node, nodeSide, distribution);
            var interval = gridSupport.GetInterval(node, nodeSide, layoutContext, desiredPosition, distribution.GetFlag());
            thisBlockCalculator.SetInterval(interval);

            // do the actual port assignment in both sides
            distribution = thisBlockCalculator.Distribution;
            portAssignment.AssignPorts(distribution, interval);
            var partnerDistribution = partnerBlockCalculator.Distribution;
            // Both sides get the same interval, so blocks that were matched across the sides end
            // up at the same positions.
            portAssignment.AssignPorts(partnerDistribution, interval);
        }
    }
}
