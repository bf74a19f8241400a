namespace W3
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using zaldaNia.Annotations;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;
    using zaldaNia.Utils;

    /// <summary>
    /// Groups the edges of one side into consecutive blocks (fixed, aligned, independent) and
    /// matches them with the blocks of the partner side, so both distributions are built in one
    /// pass.
    /// </summary>
    internal class BlockCalculator : SourceSidingPortDistribution
    {
        /// <summary>
        ///   The port assignment calculator
        /// </summary>
        [NotNull]
        private readonly J7wK paSupport;

        [NotNull]
        private BlockCalculator partner;

        /// <summary>
        ///   Determines whether all independent edges of both sides are distributed together.
        /// </summary>
        public bool ENABLE_COMPLEX_BLOCK_HANDLING
        {
            get { return enableComplexBlockHandling; }
            set { enableComplexBlockHandling = value; }
        }

        /// <summary>
        /// The default is true, but SideBlockPortAssigner always overwrites it with its
        /// strict-order flag.
        /// </summary>
        private bool enableComplexBlockHandling = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="BlockCalculator"/> class.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="nodeSide">The node side.</param>
        /// <param name="layoutContext">The layout context.</param>
        /// <param name="spcSupport">Size of node and distance between the ports.</param>
        /// <param name="paSupport">The port assignment support.</param>
        public BlockCalculator([NotNull] Node node, [NotNull] O7DV nodeSide, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] SelectedPortCandidateSupport spcSupport,
            [NotNull] J7wK paSupport)
          : base(node, nodeSide, layoutContext, spcSupport)
        {
            this.paSupport = paSupport;
        }

        /// <summary>
        ///   Sets the calculator of the opposite side.
        /// </summary>
        /// <param name="partner">The partner calculator.</param>
        public void SetPartner([NotNull] BlockCalculator partner)
        {
            this.partner = partner;
        }

        /// <summary>
        ///   Gets the distribution of the blocks.
        /// </summary>
        /// <param name="edges">The edges.</param>
        /// <param name="interval">The interval.</param>
        /// <returns>The distribution of this side.</returns>
        protected override o7v1 CreatePortDistribution([NotNull] IList<Edge> edges, [NotNull] NumberLineInterval interval)
        {
            // Without a partner there is nothing to coordinate, so the single-side distribution of
            // the base class is used.
            if (partner == null)
            {
                return base.CreatePortDistribution(edges, interval);
            }

            var thisDistribution = new o7v1(node, nodeSide, false);
            // The partner distribution is built here and handed to the partner through SetPortDistribution at the
            // end, so only one of the two calculators drives the joint result.
            var partnerDistribution = new o7v1(partner.node, partner.nodeSide, true);

            var blocks = GetBlocks();
            // Fixed blocks whose coordinate is outside the interval are moved to the ends first,
            // so the remaining blocks keep their relative order inside the interval.
            MoveOuterFixedBlocks(blocks, interval);
            foreach (var block in blocks)
            {
                var type = block.Descriptor.Type;
                switch (type)
                {
                    case BlockType.Fixed:
                        {
                            // this distribution
                            var thickness =
                              Math.Max(
                                block.Edges.Select(e => layoutContext.GetEdgeContext(e).Thickness).DefaultIfEmpty().Max(),
                                block.PartnerEdges.Select(e => layoutContext.GetEdgeContext(e).Thickness).DefaultIfEmpty().Max());
                            thisDistribution.AddChunk(X7TI.CreateFixed(block.Edges, thickness, block.Descriptor.Coordinate));
                            partnerDistribution.AddChunk(X7TI.CreateFixed(block.PartnerEdges, thickness, block.Descriptor.Coordinate));
                            break;
                        }
                    case BlockType.Aligned:
                        {
                            // An aligned block reserves room for the larger total thickness of the
                            // two sides, so both sides take up the same width.
                            var thickness = Math.Max(block.Edges.Sum(e => layoutContext.GetEdgeContext(e).Thickness),
                              block.PartnerEdges.Sum(e => layoutContext.GetEdgeContext(e).Thickness));

                            thisDistribution.AddChunk(X7TI.Create(block.Edges, 1, thickness));
                            partnerDistribution.AddChunk(X7TI.Create(block.PartnerEdges, 1, thickness));
                            break;
                        }
                    case BlockType.Independent:
                        {
                            if (ENABLE_COMPLEX_BLOCK_HANDLING)
                            {
                                // distribute all on both
                                DistributeCombined(block.Edges, block.PartnerEdges, thisDistribution, partnerDistribution);
                            }
                            else
                            {
                                // only distribute the independent neighbors if the adjacent block is also independent
                                var independentBlock = block.Edges.Count(e => !paSupport.HasSnapTargetAtNode(e, node));
                                var partnerIndependent = block.PartnerEdges.Count(e => !paSupport.HasSnapTargetAtNode(e, node));
                                if (independentBlock == block.Edges.Count && partnerIndependent == block.PartnerEdges.Count)
                                {
                                    DistributeCombined(block.Edges, block.PartnerEdges, thisDistribution, partnerDistribution);
                                }
                                else
                                {
                                    // ctr counts the cross-side pairs still to be formed, limited
                                    // by the side with fewer qualifying edges, for example min(3,
                                    // 2) = 2.
                                    var ctr = Math.Min(independentBlock, partnerIndependent);
                                    var independentBlockEdges = new List<Edge>();
                                    var independentPartnerEdges = new List<Edge>();

                                    var index = 0;
                                    var partnerIndex = 0;

                                    while (ctr > 0)
                                    {
                                        if (paSupport.HasSnapTargetAtNode(block.Edges[index], node))
                                        {
                                            // Pairs collected so far are flushed before the run,
                                            // so the order of the blocks along the side is kept.
                                            if (independentBlockEdges.Count > 0)
                                            {
                                                DistributeCombined(independentBlockEdges, independentPartnerEdges, thisDistribution, partnerDistribution);
                                                independentBlockEdges = new List<Edge>();
                                                independentPartnerEdges = new List<Edge>();
                                            }

                                            independentBlockEdges.Add(block.Edges[index++]);
                                            // This inner loop checks no bounds; it relies on a
                                            // non-qualifying edge following the run while ctr is
                                            // positive.
                                            while (paSupport.HasSnapTargetAtNode(block.Edges[index], node))
                                            {
                                                independentBlockEdges.Add(block.Edges[index++]);
                                            }

                                            DistributeIndependent(independentBlockEdges, thisDistribution, partnerDistribution);
                                            independentBlockEdges = new List<Edge>();
                                        }
                                        else if (paSupport.HasSnapTargetAtNode(block.PartnerEdges[partnerIndex], node))
                                        {
                                            if (independentBlockEdges.Count > 0)
                                            {
                                                DistributeCombined(independentBlockEdges, independentPartnerEdges, thisDistribution, partnerDistribution);
                                                independentBlockEdges = new List<Edge>();
                                                independentPartnerEdges = new List<Edge>();
                                            }

                                            independentPartnerEdges.Add(block.PartnerEdges[partnerIndex++]);
                                            while (paSupport.HasSnapTargetAtNode(block.PartnerEdges[partnerIndex], node))
                                            {
                                                independentPartnerEdges.Add(block.PartnerEdges[partnerIndex++]);
                                            }

                                            DistributeIndependent(independentPartnerEdges, partnerDistribution, thisDistribution);
                                            independentPartnerEdges = new List<Edge>();
                                        }
                                        else
                                        {
                                            independentBlockEdges.Add(block.Edges[index++]);
                                            independentPartnerEdges.Add(block.PartnerEdges[partnerIndex++]);
                                            ctr--;
                                        }
                                    }

                                    // Pairs still pending when the loop ends are flushed before
                                    // the leftover edges are handled.
                                    if (independentBlockEdges.Count > 0)
                                    {
                                        DistributeCombined(independentBlockEdges, independentPartnerEdges, thisDistribution, partnerDistribution);
                                        independentBlockEdges = new List<Edge>();
                                        independentPartnerEdges = new List<Edge>();
                                    }

                                    // the remaining independent edges
                                    if (index < block.Edges.Count)
                                    {
                                        for (; index < block.Edges.Count; index++)
                                        {
                                            independentBlockEdges.Add(block.Edges[index]);
                                        }

                                        DistributeIndependent(independentBlockEdges, thisDistribution, partnerDistribution);
                                    }

                                    if (partnerIndex < block.PartnerEdges.Count)
                                    {
                                        for (; partnerIndex < block.PartnerEdges.Count; partnerIndex++)
                                        {
                                            independentPartnerEdges.Add(block.PartnerEdges[partnerIndex]);
                                        }

                                        DistributeIndependent(independentPartnerEdges, partnerDistribution, thisDistribution);
                                    }
                                }
                            }

                            break;
                        }
                }
            }

            // the other distribution is done
            partner.SetPortDistribution(partnerDistribution);
            return thisDistribution;
        }

        /// <summary>
        ///   Distributes the edges of both sides with a common count and width.
        /// </summary>
        /// <param name="thisEdges">The this edges.</param>
        /// <param name="partnerEdges">The partner edges.</param>
        /// <param name="thisDistribution">The this distribution.</param>
        /// <param name="partnerDistribution">The partner distribution.</param>
        private void DistributeCombined([NotNull] List<Edge> thisEdges, [NotNull] List<Edge> partnerEdges, [NotNull] o7v1 thisDistribution, [NotNull] o7v1 partnerDistribution)
        {
            var this_count = thisEdges.Count;
            var partner_count = partnerEdges.Count;
            var this_sum = thisEdges.Sum(e => layoutContext.GetEdgeContext(e).Thickness);
            var partner_sum = partnerEdges.Sum(e => layoutContext.GetEdgeContext(e).Thickness);

            // Both sides get the larger count and the larger thickness sum; for example, 2 edges
            // of sum 4 against 3 edges of sum 3 gives both sides count 3 and width 4.
            var maxCount = Math.Max(this_count, partner_count);
            var justBecause = Math.Max(this_sum, partner_sum);
            thisDistribution.AddChunk(X7TI.Create(thisEdges, maxCount, justBecause));
            partnerDistribution.AddChunk(X7TI.Create(partnerEdges, maxCount, justBecause));
        }

        /// <summary>
        ///   Handles independent edges that are not bundled but directly adjacent on a side.
        /// </summary>
        /// <param name="thisEdges">The independent edges.</param>
        /// <param name="thisDistribution">The this distribution.</param>
        /// <param name="partnerDistribution">The partner distribution.</param>
        private void DistributeIndependent([NotNull] List<Edge> thisEdges, [NotNull] o7v1 thisDistribution, [NotNull] o7v1 partnerDistribution)
        {
            // The partner side receives a placeholder with the same port count and thickness, so it
            // keeps the space that these one-sided edges occupy.
            var distribution = X7TI.CreateForEdges(thisEdges, layoutContext);
            thisDistribution.AddChunk(distribution);
            partnerDistribution.AddChunk(X7TI.CreateWithoutEdges(distribution.GetPortCount(), distribution.GetThickness()));
        }

        /// <summary>
        ///   Determines whether edge lies within the current interval.
        /// </summary>
        /// <param name="edge">The edge.</param>
        /// <returns><c>true</c> if edge lies within interval, <c>false</c> otherwise.</returns>
        private bool IsWithinInterval([NotNull] Edge edge)
        {
            // The bounds are inclusive, so a fixed coordinate lying exactly on Start or End counts
            // as inside the interval.
            var position = nodeSide.GetPortDistance(edge, node, false);
            return position >= interval.Start && position <= interval.End;
        }

        /// <summary>
        ///   Gets the list of <see cref="Block">blocks</see> within the interval.
        /// </summary>
        /// <returns>the block descriptors in order</returns>
        [NotNull]
        private YList<Block> GetBlocks()
        {
            var blocks = CreateBlocks();
            // Partner edges can be merged only after this side's blocks exist, because they are
            // inserted relative to those blocks.
            AddPartnerEdges(blocks);
            return blocks;
        }

        /// <summary>
        ///   Creates the independent, aligned and fixed blocks.
        /// </summary>
        /// <returns>the list of blocks</returns>
        [NotNull]
        private YList<Block> CreateBlocks()
        {
            YList<Block> blocks = new YList<Block>();
            Block currentBlock = null;
            foreach (var edge in edges)
            {
                var bd = GetDescriptor(edge, false);

                // fixed edges are only used if they lie within the interval
                if (bd.Type != BlockType.Fixed || IsWithinInterval(edge))
                {
                    if (currentBlock == null)
                    {
                        currentBlock = new Block(bd);
                        blocks.Add(currentBlock);
                    }
                    else if (!bd.Equals(currentBlock.Descriptor))
                    {
                        currentBlock = new Block(bd);
                        blocks.Add(currentBlock);
                    }

                    currentBlock.Edges.Add(edge);
                }
            }

            return blocks;
        }

        /// <summary>
        ///   Puts the edges of the partner into our blocks.
        /// </summary>
        /// <param name="blocks">The blocks.</param>
        private void AddPartnerEdges([NotNull] YList<Block> blocks)
        {
            // blockCell walks forward through this side's blocks while the partner edges are
            // processed in order; if the partner has more blocks than this side, they are appended
            // at the end.
            var blockCell = blocks.FirstCell;
            foreach (var edge in partner.edges)
            {
                var bd = partner.GetDescriptor(edge, true);
                if (blockCell == null)
                {
                    blocks.Add(new Block(bd));
                    blockCell = blocks.LastCell;
                }

                switch (bd.Type)
                {
                    case BlockType.Independent:
                        {
                            // partner is independent, neighbor could be any type
                            if (blockCell.Info.Descriptor.Type == BlockType.Independent)
                            {
                                // same type, just add
                                blockCell.Info.PartnerEdges.Add(edge);
                            }
                            else
                            {
                                // different type, create new block
                                var newIndep = new Block(bd);
                                newIndep.PartnerEdges.Add(edge);
                                // The new block is inserted before the current cell and becomes
                                // the current cell, so any further independent partner edges join
                                // it.
                                blockCell = blocks.InsertBefore(newIndep, blockCell);
                            }

                            break;
                        }
                    case BlockType.Aligned:
                        {
                            // find the next aligned block
                            while (blockCell.Info.Descriptor.Type != BlockType.Aligned)
                            {
                                blockCell = blockCell.Next;
                            }

                            blockCell.Info.PartnerEdges.Add(edge);
                            blockCell = blockCell.Next;
                            break;
                        }
                    case BlockType.Fixed:
                        {
                            // partner is fixed
                            var newCoord = bd.Coordinate;

                            // see if fixed edge can be added to next fixed edge block in sequence
                            if (blockCell.Previous?.Info.Descriptor.Type == BlockType.Fixed && blockCell.Previous.Info.Descriptor.Coordinate == newCoord)
                            {
                                blockCell.Previous.Info.PartnerEdges.Add(edge);
                                break;
                            }

                            // find location for insertion: before the next aligned block or next fixed block with bigger coordinate
                            var added = false;
                            // The insertion point is the next aligned block, the first fixed block
                            // with a larger coordinate, or the end of the list.
                            while (blockCell != null && blockCell.Info.Descriptor.Type != BlockType.Aligned)
                            {
                                if (blockCell.Info.Descriptor.Type == BlockType.Fixed)
                                {
                                    var currentCoord = blockCell.Info.Descriptor.Coordinate;
                                    if (newCoord < currentCoord)
                                    {
                                        // we found the insertion point
                                        break;
                                    }

                                    if (newCoord == currentCoord)
                                    {
                                        // just add
                                        blockCell.Info.PartnerEdges.Add(edge);
                                        blockCell = blockCell.Next;
                                        added = true;
                                        break;
                                    }
                                }

                                blockCell = blockCell.Next;
                            }

                            if (!added)
                            {
                                var newFixed = new Block(bd);
                                newFixed.PartnerEdges.Add(edge);
                                blocks.InsertBefore(newFixed, blockCell);
                            }

                            break;
                        }
                }
            }
        }

        /// <summary>
        ///   Gets the descriptor of the block the edge belongs to.
        /// </summary>
        /// <param name="edge">The edge.</param>
        /// <param name="opposite">Whether the edge is on the partner side.</param>
        /// <returns>The block descriptor.</returns>
        [NotNull]
        private BlockDescriptor GetDescriptor([NotNull] Edge edge, bool opposite)
        {
            // An edge is treated as being at its source end exactly when its source is this
            // calculator's node; this choice affects the fixed and alignment queries below.
            var atSource = edge.Source == node;
            // Fixed takes precedence over aligned, and any edge that is neither is independent.
            if (spcSupport.U7q2(edge, layoutContext, atSource))
            {
                var coordinate = nodeSide.GetPortDistance(edge, node, opposite);
                return new BlockDescriptor(BlockType.Fixed, coordinate);
            }

            if (paSupport.IsSourceOrTargetDirectedTop(edge, atSource))
            {
                var alignment = paSupport.GetOriginalSideIsTop(edge, atSource);
                return new BlockDescriptor(BlockType.Aligned, alignment);
            }

            return IndependentDescriptor;
        }

        /// <summary>
        ///   Moves the fixed blocks outside the interval to the front or the end of the list.
        /// </summary>
        /// <param name="blocks">The blocks.</param>
        /// <param name="interval">The interval.</param>
        private static void MoveOuterFixedBlocks([NotNull] YList<Block> blocks, [NotNull] NumberLineInterval interval)
        {
            ListCell<Block> lastFrontCell = null;
            ListCell<Block> firstBackCell = null;
            var cell = blocks.FirstCell;
            // Blocks moved to the back are never visited again: the walk stops at the first block
            // that was moved there.
            while (cell != firstBackCell && cell != null)
            {
                var block = cell.Info;
                if (block.Descriptor.Type != BlockType.Fixed)
                {
                    cell = cell.Next;
                }
                else
                {
                    var coordinate = block.Descriptor.Coordinate;
                    // Coordinates on or before Start go to the front in the order they were
                    // encountered, because each one is inserted after the previously moved block.
                    if (coordinate <= interval.Start)
                    {
                        var next = cell.Next;
                        blocks.RemoveCell(cell);
                        if (lastFrontCell == null)
                        {
                            blocks.AddFirstCell(cell);
                        }
                        else
                        {
                            blocks.InsertCellAfter(cell, lastFrontCell);
                        }

                        lastFrontCell = cell;
                        cell = next;
                    }
                    else if (coordinate >= interval.End)
                    {
                        var next = cell.Next;
                        blocks.RemoveCell(cell);
                        blocks.AddLastCell(cell);
                        if (firstBackCell == null)
                        {
                            firstBackCell = cell;
                        }

                        cell = next;
                    }
                    else
                    {
                        cell = cell.Next;
                    }
                }
            }
        }

        /// <summary>
        /// All independent edges share this one descriptor, so independent neighbours always
        /// compare equal and merge into one block.
        /// </summary>
        private static readonly BlockDescriptor IndependentDescriptor = new BlockDescriptor(BlockType.Independent, 0d);

        /// <summary>
        ///   The kind of a block and its fixed or aligned coordinate.
        /// </summary>
        private class BlockDescriptor
        {
            private readonly BlockType type;
            private readonly double coordinate;

            public BlockDescriptor(BlockType type, double coordinate)
            {
                this.type = type;
                this.coordinate = coordinate;
            }

            public BlockType Type
            {
                get { return type; }
            }

            public double Coordinate
            {
                get { return coordinate; }
            }

            private bool IsEqualTo([NotNull] BlockDescriptor other)
            {
                if (Type == other.Type)
                {
                    // Coordinates are compared with double.Equals, so two aligned or fixed blocks
                    // merge only when their coordinates match exactly.
                    return Coordinate.Equals(other.Coordinate);
                }

                return false;
            }

            public override bool Equals([CanBeNull] object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                if (obj.GetType() != GetType())
                {
                    return false;
                }

                return IsEqualTo((BlockDescriptor) obj);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine((int) Type, Coordinate);
            }

            public override string ToString()
            {
                switch (Type)
                {
                    case BlockType.Independent:
                        return "Independent";
                    case BlockType.Fixed:
                        return string.Format("Fixed({0})", Coordinate);
                    case BlockType.Aligned:
                        return string.Format("Aligned({0})", Coordinate);
                    default:
                        return "Invalid BlockDescriptor";
                }
            }
        }

        private class Block
        {
            private readonly BlockDescriptor descriptor;
            private readonly List<Edge> edges = new List<Edge>();
            private readonly List<Edge> partnerEdges = new List<Edge>();

            /// <summary>
            ///   Initializes a new instance of the <see cref="Block"/> class.
            /// </summary>
            /// <param name="descriptor">The descriptor.</param>
            public Block([NotNull] BlockDescriptor descriptor)
            {
                this.descriptor = descriptor;
            }

            /// <summary>
            ///   Gets the kind of block and fixed or aligned coordinate.
            /// </summary>
            /// <value>The block descriptor.</value>
            [NotNull]
            public BlockDescriptor Descriptor
            {
                get { return descriptor; }
            }

            /// <summary>
            ///   Gets the list of edges in this block.
            /// </summary>
            /// <value>The list of edges.</value>
            [NotNull]
            public List<Edge> Edges
            {
                get { return edges; }
            }

            /// <summary>
            ///   Gets the opposite list of edges in this block.
            /// </summary>
            /// <value>The opposite list of edges.</value>
            [NotNull]
            public List<Edge> PartnerEdges
            {
                get { return partnerEdges; }
            }

            /// <summary>
            ///   Gets a string representation of this Block.
            /// </summary>
            /// <returns>String representation of this Block.</returns>
            public override string ToString()
            {
                return string.Format("Block: {{{0}, {1}, {2}}}", Descriptor, Edges, PartnerEdges);
            }
        }

        private enum BlockType
        {
            Fixed,
            Aligned,
            Independent
        }
    }
}
