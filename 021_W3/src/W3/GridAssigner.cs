// BasicAssigner, SelfLoopSupport and EdgeChunk, this assigner's other-version names, are the port
// allocator base PortAllocatorBase (PortAllocatorBase.cs), the self-loop support HierarchicalSelfLoopRouter and PortChunk (PortDistribution.cs).
global using BasicAssigner = W3.PortAllocatorBase;
global using SelfLoopSupport = W3.HierarchicalSelfLoopRouter;
global using EdgeChunk = W3.PortChunk;
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using W3;

namespace W3
{
    /// <summary>
    /// Assignment of ports on a &quot;grid&quot;. The distance between two adjacent ports is an integral multiple of some given distance.
    /// Works on each node side separately.
    /// It computes the perfect center positions for each port candidate and selects the closest matching ports.
    /// As a special feature, the distance between ports and the distance from a port to the node corner (if possible) is globally unified.
    /// </summary>
    internal class GridAssigner : BasicAssigner
    {
        [NotNull] private readonly GridPortSupport gridSupport;

        public GridAssigner(
            [NotNull] HierarchicalLayoutContext layoutContext,
            [NotNull] SelfLoopSupport selfLoopSupport,
            [NotNull] GridPortSupport gridSupport
        ) : base(layoutContext, selfLoopSupport)
        {
            this.gridSupport = gridSupport;
        }

        public override void AssignPorts(
            [NotNull] PortDistribution portDistribution,
            [NotNull] PortInterval interval
        )
        {
            var node = portDistribution.OwnerNode;
            if (gridSupport.GetPortAssignmentMode(node, node.Graph) == PortAssignmentMode.Default)
            {
                new a7Ze(LayoutContext, SelfLoopSupport).AssignPorts(portDistribution, interval);
            }
            else
            {
                DistributePorts(portDistribution, interval, false);
            }
        }

        protected override void AllocateBatch(
            [NotNull] Node node,
            [NotNull] NodeSide side,
            [NotNull] List<EdgeChunk> batch,
            [NotNull] PortInterval interval,
            bool isDirected
        )
        {
            // The candidate count depends on this total, since the interval mode sizes its
            // candidate set to fit every edge of the batch.
            var totalEdgeCount = batch.Sum(chunk => chunk.GetPortCount());

            var positions = GetCandidatePositions(node, LayoutContext.GetNodeContext(node).NodeDescriptor, side, interval, isDirected, totalEdgeCount);
            // If all edges can be assigned separately: use the calculated center positions of each port candidate
            if (positions.GetNumberOfCandidates() >= totalEdgeCount)
            {
                // Calculate the distance between two ports. Same distance between all edges
                var distance = totalEdgeCount > 1
                    ? (positions.GetNumberOfCandidates() - 1)/(totalEdgeCount - 1)
                    : 1;
                // Center the ports like the candidates
                var startPos = (positions.GetNumberOfCandidates() - distance*(totalEdgeCount - 1) - 1)/2;
                var subPositions = positions.GetSkipped(startPos, totalEdgeCount, distance);
                // Apply positions
                var i = 0;
                foreach (var chunk in batch)
                {
                    // Chunks take consecutive runs of the skipped positions, so the order of
                    // chunks in the batch is kept along the side.
                    var portGroup = subPositions.GetSub(i, chunk.GetPortCount());
                    AssignPortsToChunkOnPositionGrid(node, side, chunk, portGroup, isDirected);
                    i += chunk.GetPortCount();
                }
            }
            else
            {
                // Not enough space for all edges. We need to share port positions among edges.
                // Distribute the edges evenly among the chunks
                var distribution = DistributePositions(batch, totalEdgeCount, positions.GetNumberOfCandidates());
                var currentPosCount = 0;
                for (var index = 0; index < batch.Count; index++)
                {
                    var chunk = batch[index];
                    // A chunk that was given zero positions still needs one, so it shares a
                    // position with its neighbor.
                    var names = Math.Max(distribution[index], 1);
                    // Once every position is used up, later chunks reuse the last candidate
                    // instead of indexing past the end.
                    var index1 = currentPosCount == positions.GetNumberOfCandidates() ? currentPosCount - 1 : currentPosCount;
                    var portGroup = positions.GetSub(index1, names);
                    AssignPortsToChunkOnPositionGrid(node, side, chunk, portGroup, isDirected);
                    // This advances by the real share, not the clamped one, so a chunk with zero
                    // positions does not push later chunks along.
                    currentPosCount += distribution[index];
                }
            }
        }

        /// <summary>
        /// Splits posAvailable positions among chunks in proportion to their edge counts, using
        /// largest remainders; the entries always sum to posAvailable. Callers only reach it when
        /// positions are fewer than edges.
        /// </summary>
        private static int[] DistributePositions([NotNull] List<EdgeChunk> chunks, int posRequired, int posAvailable)
        {
            var distribution = new int[chunks.Count];
            // One chunk that gets all positions available
            if (chunks.Count == 1)
            {
                // A single chunk takes everything; AssignPortsToChunkOnPositionGrid then stacks
                // its surplus edges.
                distribution[0] = posAvailable;
                return distribution;
            }
            int numToDistribute;
            if (chunks.Count <= posAvailable)
            {
                // First ensure that each gets at least one position
                for (var i = 0; i < distribution.Length; ++i)
                {
                    distribution[i] = 1;
                }
                // Each chunk's guaranteed position is taken off both the pool and the requirement,
                // so the proportional step only shares the rest.
                numToDistribute = posAvailable - chunks.Count;
                posRequired -= chunks.Count;
            }
            else
            {
                // Too few positions, distribute them evenly
                numToDistribute = posAvailable;
            }

            // Now distribute remaining positions according to requirement
            if (numToDistribute == 0)
            {
                // There are no positions to distribute
                return distribution;
            }
            var remainders = new ChunkRemainder[chunks.Count];
            var sum = 0;
            for (var i = 0; i < chunks.Count; ++i)
            {
                var edgeCount = chunks[i].GetPortCount();
                var additionalRequirement = edgeCount - distribution[i];
                // Integer division rounds down. Example: requirements 3 and 2 (posRequired 5) with
                // 3 to hand out give 1 and 1 extra, remainders 4 and 1.
                distribution[i] += additionalRequirement*numToDistribute/posRequired;
                sum += distribution[i];
                remainders[i] = new ChunkRemainder(i, additionalRequirement*numToDistribute%posRequired);
            }
            // Sorted descending by remainder, ties by higher chunk index, so the largest
            // fractional losses get the leftover positions first.
            Array.Sort(remainders, (left, right) => right.CompareTo(left));
            // posAvailable - sum is the count lost to rounding, which is always fewer than the
            // number of chunks.
            foreach (var index in remainders.Take(posAvailable - sum)) // remainders is already sorted
            {
                ++distribution[index.Index()];
            }
            return distribution;
        }

        private void AssignPortsToChunkOnPositionGrid([NotNull] Node node, [NotNull] NodeSide side, [NotNull] EdgeChunk chunk, [NotNull] CandidatePositions positions, bool isDirected)
        {
            var edgeCount = chunk.Edges.Count;
            if (edgeCount <= positions.GetNumberOfCandidates())
            {
                var index = 0;
                foreach (var edge in chunk.Edges)
                {
                    ApplyPortOffset(node, side, isDirected, edge, positions.GetPosition(index));
                    index++;
                }
            }
            else
            {
                var index = -1;
                // With more edges than positions, edges are spread in blocks. Example: 7 edges on
                // 3 positions give blocks of 3, 2, 2.
                var eToE = edgeCount/positions.GetNumberOfCandidates();
                var remainder = edgeCount%positions.GetNumberOfCandidates();
                var currentIndex = 0;
                foreach (var edge in chunk.Edges)
                {
                    if (currentIndex == 0)
                    {
                        index++;
                        // The first remainder positions take one extra edge each.
                        currentIndex = eToE + (index < remainder ? 1 : 0);
                    }
                    ApplyPortOffset(node, side, isDirected, edge, positions.GetPosition(index));
                    currentIndex--;
                }
            }
        }

        [NotNull]
        private CandidatePositions GetCandidatePositions(
            [NotNull] Node node,
            [NotNull] HierarchicalLayoutNodeDescriptor nld,
            [NotNull] NodeSide side,
            [NotNull] PortInterval interval,
            bool isDirected,
            int numRequired
        )
        {
            var isHorizontal = side.IsHorizontal();
            // The port coordinate in gap direction
            var spacing = gridSupport.GetOuterPortMaximum(nld, isHorizontal);

            // Get the interval start
            double portWithoutCornerMaximum;
            if (!isHorizontal)
            {
                var intStart = side.GetOffset(interval.Start, isDirected);
                portWithoutCornerMaximum = intStart.Y;
            }
            else
            {
                var intStart = side.GetOffset(interval.Start, isDirected);
                portWithoutCornerMaximum = intStart.X;
            }
            var start = portWithoutCornerMaximum; // The "left corner"

            // Get the port orientation of the node. Important for nodes in horizontal layouts.
            var orientation = side.Side();
            // Orientations 2 and 3 flip the rounding direction so the first port stays inside the
            // side.
            var vertical = orientation == 2 || orientation == 3;

            // Snaps the interval start to the grid offset by the node's port offset, so ports line
            // up with the grid in absolute coordinates.
            var coordinatesWithCorner = isDirected^vertical ?
                gridSupport.GetLargestValueLessOrEqual(start, spacing) :
                gridSupport.GetSmallestValueGreaterOrEqual(start, spacing);

            // The position coordinate
            var posWithCorner = side.DistanceToBorderAt(coordinatesWithCorner, isDirected);

            // OnGrid uses the fixed unified spacing even when that yields fewer candidates than
            // edges; otherwise spacing is reduced until every edge fits.
            if (gridSupport.GetPortAssignmentMode(node, node.Graph) == PortAssignmentMode.OnGrid)
            {
                return GetGridCandidatePositions(interval, posWithCorner);
            }
            return GetIntervalCandidatePositions(interval, posWithCorner, numRequired);
        }

        [NotNull]
        private CandidatePositions GetGridCandidatePositions(
            [NotNull] PortInterval interval,
            double startPos
        )
        {
            var spacing = gridSupport.GetUnifiedDistance();
            // Snapping pushed the first grid point past the interval, so a single centered
            // candidate keeps the side usable.
            if (startPos > interval.End)
            {
                return new CandidatePositions(interval.e7tD(), 1, spacing);
            }
            var count = (int) Math.Floor((interval.End - startPos)/spacing) + 1;
            if (count == 1)
            {
                return new CandidatePositions(startPos, count, spacing);
            }
            // Leaving out an excluded start shifts the whole row by one spacing, which keeps every
            // candidate on the grid.
            if (interval.r7tT() && startPos <= interval.Start)
            {
                // The start point is excluded: skip it
                count--;
                startPos += spacing;
            }
            // After the start is dropped, one candidate is left and no end check is needed.
            if (count == 1)
            {
                return new CandidatePositions(startPos, count, spacing);
            }
            if (interval.H7tH() && startPos + spacing*(count - 1) >= interval.End)
            {
                // The end point is excluded: drop it
                count--;
            }

            return new CandidatePositions(startPos, count, spacing);
        }

        [NotNull]
        private CandidatePositions GetIntervalCandidatePositions(
            [NotNull] PortInterval interval,
            double idealPos,
            int maxNumPoints
        )
        {
            // Only one point is available
            if (interval.I7tc() == 0)
            {
                return new CandidatePositions(interval.Start, 1, 0);
            }

            // Minimum number of points between the boundaries. We want to make sure that each position can be assigned.
            var distance = maxNumPoints - 1 + interval.V7tq();
            // When the interval is tiny compared with the number of points, halving the spacing
            // would only crowd the boundaries, so an even split is used.
            if (interval.I7tc()/distance < 0.1) // There are only a few integer points available
            {
                // To avoid the computed position being too close to an interval boundary, distribute all positions evenly
                var di = interval.I7tc()/distance;
                // The extra step from GetExcludedEndCount in the divisor keeps excluded ends free.
                // Example: length 0.3, 4 points, both ends excluded: di is 0.06 and points fall
                // from Start+0.06.
                return new CandidatePositions(interval.r7tT() ? interval.Start + di : interval.Start, maxNumPoints, di);
            }

            // Initial port distance
            var spacing = gridSupport.GetUnifiedDistance();

            // Decrease that distance until we found enough points within the interval to route all edges
            var numSkipped = CountPoints(interval, idealPos, spacing);
            // Each halving of the spacing about doubles the count, so the loop stops once
            // maxNumPoints fit. The halved grid still holds the earlier points.
            while (numSkipped < maxNumPoints)
            {
                spacing /= 2;
                if (idealPos - spacing >= interval.Start)
                {
                    // Moving back by the new spacing adds points before the ideal start while that
                    // stays inside the interval.
                    idealPos -= spacing;
                }
                numSkipped = CountPoints(interval, idealPos, spacing);
            }

            // Keep the excluded start point free
            if (interval.r7tT() && idealPos <= interval.Start)
            {
                // The point count from CountPoints already left this excluded start out.
                idealPos += spacing;
            }

            return new CandidatePositions(idealPos, numSkipped, spacing);
        }

        /// <summary>
        /// Returns how many points can be used within the given interval boundaries when distributing the points starting from startPos with the distance spacing.
        /// </summary>
        /// <param name="interval">The interval</param>
        /// <param name="startPos">The start position</param>
        /// <param name="spacing">The distance between two points</param>
        private static int CountPoints([NotNull] PortInterval interval, double startPos, double spacing)
        {
            // The size of the interval from start to end
            var intervalSize = interval.End - startPos;
            // A start past the interval end yields no usable point.
            if (intervalSize < 0)
            {
                return 0;
            }

            // Max points with regard to full distance between points
            var maxPointsUnblocked = (int) Math.Floor(intervalSize/spacing) + 1;

            // Check if max number of points must be adjusted to exclude the right edge of the node
            if (interval.H7tH() && startPos + (maxPointsUnblocked - 1)*spacing >= interval.End)
            {
                maxPointsUnblocked--;
            }

            // Check if max number of points must be adjusted to exclude the left edge of the node
            if (interval.r7tT() && startPos <= interval.Start)
            {
                maxPointsUnblocked--;
            }
            return maxPointsUnblocked;
        }

        private sealed class CandidatePositions
        {
            private readonly double startPosition;

            private readonly int numberOfCandidates;

            private readonly double distance;

            /// <summary>
            /// Creates a new CandidatePositions instance.
            /// </summary>
            /// <param name="startPosition">The minimal position of a port. The &quot;left end&quot; of the node.</param>
            /// <param name="numberOfCandidates">The number of ports available.</param>
            /// <param name="distance">The distance between two ports.</param>
            public CandidatePositions(double startPosition, int numberOfCandidates, double distance)
            {
                this.startPosition = startPosition;
                this.numberOfCandidates = numberOfCandidates;
                this.distance = distance;
            }

            /// <summary>
            /// Gets the minimal position of a port.
            /// </summary>
            public double GetStartPosition()
            {
                return startPosition;
            }

            /// <summary>
            /// Gets the number of ports available.
            /// </summary>
            public int GetNumberOfCandidates()
            {
                return numberOfCandidates;
            }

            /// <summary>
            /// Gets the distance between the ports.
            /// </summary>
            private double GetDistance()
            {
                return distance;
            }

            ///<summary>
            /// Gets the endpoint position.
            ///</summary>
            public double GetEndPosition()
            {
                // With one candidate this gives the start; with zero it gives a point before the
                // start.
                return GetStartPosition() + (GetNumberOfCandidates() - 1)*GetDistance();
            }

            /// <summary>
            /// Gets the position of the port at the given linear sequential index on the node side.
            /// </summary>
            /// <param name="linearIndex">A linear sequential index for the positions.</param>
            /// <returns>The position of the port at the given linear sequential index on the node side.</returns>
            public double GetPosition(int linearIndex)
            {
                return GetStartPosition() + linearIndex*GetDistance();
            }

            /// <summary>
            /// Returns new CandidatePositions instance that gives consecutive positions for at most maxNum ports starting with index
            /// on this node side.
            /// </summary>
            /// <param name="index">The linear index of the first port of the sub candidate.</param>
            /// <param name="maxNum">The number of ports of the resulting candidate instance.</param>
            /// <returns>A new CandidatePositions instance that gives consecutive positions for at most maxNum ports starting with index
            /// on this node side.</returns>
            [NotNull]
            public CandidatePositions GetSub(int index, int maxNum)
            {
                // The sub range may go beyond this instance's count; positions are only
                // extrapolated along the same spacing.
                return new CandidatePositions(GetPosition(index), maxNum, GetDistance());
            }

            /// <summary>
            /// Returns new CandidatePositions instance that gives each i'th position starting with start position where
            /// i is a multiple of the skip.
            /// </summary>
            /// <param name="startIndex">The index of the position that will be the first in the new instance.</param>
            /// <param name="numCandidates">The number of candidates for the new instance.</param>
            /// <param name="skip">The skip count, i. e. how many candidates are left out.</param>
            /// <returns>A new CandidatePositions instance that gives each i'th position starting with start position where
            /// i is a multiple of the skip.</returns>
            [NotNull]
            public CandidatePositions GetSkipped(int startIndex, int numCandidates, int skip)
            {
                return new CandidatePositions(GetPosition(startIndex), numCandidates, GetDistance()*skip);
            }
        }

        private sealed class ChunkRemainder : IComparable<ChunkRemainder>
        {
            private readonly int chunkIndex;
            private readonly int requirementAfterAssignment;

            public ChunkRemainder(int chunkIndex, int requirementAfterAssignment)
            {
                this.chunkIndex = chunkIndex;
                this.requirementAfterAssignment = requirementAfterAssignment;
            }

            /// <summary>
            /// Gets the index of the chunk.
            /// </summary>
            public int Index()
            {
                return chunkIndex;
            }

            /// <summary>
            /// Gets the requirement after the assignment.
            /// </summary>
            private int GetRequirementAfterAssignment()
            {
                return requirementAfterAssignment;
            }

            public int CompareTo([CanBeNull] ChunkRemainder other)
            {
                if (this == other)
                {
                    return 0;
                }
                if (other == null)
                {
                    return 1;
                }

                var requirementAfterAssignmentComparison = GetRequirementAfterAssignment().CompareTo(other.GetRequirementAfterAssignment());
                // Ties are broken by chunk index so the sort order is deterministic.
                return requirementAfterAssignmentComparison != 0 ? requirementAfterAssignmentComparison : Index().CompareTo(other.Index());
            }
        }
    }
}
