/*
 * Counts, on an integer grid, how often straight edges cross each other or pass through node
 * rectangles, and scores only the edges and nodes currently marked. SetEdge and SetNode snap
 * double coordinates to grid cells and mark the element; EvaluateModified then scores every marked
 * element against the others and clears all marks. Each pair that involves at least one marked
 * element is scored once. A caller can therefore subtract the score taken before a move and add
 * the score taken after it to keep a running total. Scoring can be spread over threads, whose work
 * only reads the shared arrays.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using zaldaNia.Geometry;

namespace W3
{
    internal sealed class GridCrossingCounter
    {
        private readonly double minX;

        private readonly double minY;

        /// <summary>
        /// Grid cells per layout unit along x, set to the grid resolution divided by the x span;
        /// e.g. 1000 cells over a span of 250 gives 4.
        /// </summary>
        private readonly double scaleX;

        private readonly double scaleY;

        /// <summary>
        /// Four ints per edge at offset index*4: source x, source y, target x, target y, all in
        /// grid units.
        /// </summary>
        private readonly int[] edgeCoords;

        /// <summary>
        /// Four ints per node at offset index*4: min x, min y, max x, max y of its rectangle, in
        /// grid units.
        /// </summary>
        private readonly int[] nodeCoords;

        /// <summary>
        /// Per-index flag showing that the edge is already queued in modifiedEdges; it keeps the
        /// list free of duplicates and lets EvaluateEdge tell marked edges from unmarked ones.
        /// </summary>
        private readonly bool[] edgeModified;

        private readonly bool[] nodeModified;

        private readonly bool parallel;

        /// <summary>
        /// Added for each proper crossing between two edges; it takes its value from incrementsX.
        /// </summary>
        private readonly int crossingPenalty;

        /// <summary>
        /// Added when segments only touch, and once for each node rectangle an edge passes through;
        /// it takes its value from incrementsY.
        /// </summary>
        private readonly int touchPenalty;

        /// <summary>
        /// Holds array offsets (index*4), not indices, of the marked edges in marking order;
        /// EvaluateModified divides each by 4 to clear its flag.
        /// </summary>
        private readonly List<int> modifiedEdges = new List<int>();

        private readonly List<int> modifiedNodes = new List<int>();

        /// <summary>
        /// The y resolution comes before the x resolution in the parameter list. The arrays are
        /// sized from the counts, so every later index must lie in 0..count-1.
        /// </summary>
        public GridCrossingCounter(int gridResolutionY, int gridResolutionX,
            int edgeCount, int nodeCount,
            double minX, double maxX, double minY, double maxY,
            int incrementsX, int incrementsY, bool parallel)
        {
            this.minX = minX;
            this.minY = minY;
            touchPenalty = incrementsY;
            crossingPenalty = incrementsX;
            this.parallel = parallel;
            scaleX = gridResolutionX / (maxX - minX);
            scaleY = gridResolutionY / (maxY - minY);
            edgeCoords = new int[edgeCount * 4];
            edgeModified = new bool[edgeCount];
            nodeCoords = new int[nodeCount * 4];
            nodeModified = new bool[nodeCount];
        }

        /// <summary>
        /// Snaps both endpoints to grid cells and marks the edge, so the next EvaluateModified
        /// scores it at its new position.
        /// </summary>
        public void SetEdge(int index, PointD source, PointD target)
        {
            int num = index * 4;
            edgeCoords[num] = ToGridX(source.X);
            edgeCoords[num + 1] = ToGridY(source.Y);
            edgeCoords[num + 2] = ToGridX(target.X);
            edgeCoords[num + 3] = ToGridY(target.Y);
            MarkEdgeModified(index);
        }

        /// <summary>
        /// The parameters hide the fields of the same names; only ToGridX and ToGridY read the
        /// field origin here.
        /// </summary>
        public void SetNode(int index, double minX, double minY, double maxX, double maxY)
        {
            int num = index * 4;
            nodeCoords[num] = ToGridX(minX);
            nodeCoords[num + 1] = ToGridY(minY);
            nodeCoords[num + 2] = ToGridX(maxX);
            nodeCoords[num + 3] = ToGridY(maxY);
            MarkNodeModified(index);
        }

        /// <summary>
        /// A second mark queues the edge only once. Marking without moving is how a caller scores
        /// an element at its current position.
        /// </summary>
        public void MarkEdgeModified(int index)
        {
            int item = index * 4;
            if (!edgeModified[index])
            {
                modifiedEdges.Add(item);
            }
            edgeModified[index] = true;
        }

        public void MarkNodeModified(int index)
        {
            int item = index * 4;
            if (!nodeModified[index])
            {
                modifiedNodes.Add(item);
            }
            nodeModified[index] = true;
        }

        /// <summary>
        /// Sums the edge scores, then the node scores, for everything marked, then clears every
        /// mark, so a call with nothing marked returns 0. In parallel mode each task writes only
        /// its own slot of a per-call array, and the sum is taken afterwards on the calling thread.
        /// </summary>
        public int EvaluateModified()
        {
            int num = 0;
            if (parallel)
            {
                int[] edgeScores = new int[modifiedEdges.Count];
                Parallel.For(0, modifiedEdges.Count, delegate (int index)
                {
                    int offset = modifiedEdges[index];
                    edgeScores[index] = EvaluateEdge(offset);
                });
                foreach (int score in edgeScores)
                {
                    num += score;
                }

                int[] nodeScores = new int[modifiedNodes.Count];
                Parallel.For(0, modifiedNodes.Count, delegate (int index)
                {
                    int offset = modifiedNodes[index];
                    nodeScores[index] = EvaluateNode(offset);
                });
                foreach (int score in nodeScores)
                {
                    num += score;
                }
            }
            else
            {
                foreach (int edgeOffset in modifiedEdges)
                {
                    num += EvaluateEdge(edgeOffset);
                }

                foreach (int nodeOffset in modifiedNodes)
                {
                    num += EvaluateNode(nodeOffset);
                }
            }

            // Clearing must wait until all scoring is done, because EvaluateEdge reads the flags
            // to decide which pairs to skip.
            foreach (int edgeOffset in modifiedEdges)
            {
                edgeModified[edgeOffset / 4] = false;
            }

            modifiedEdges.Clear();
            foreach (int nodeOffset in modifiedNodes)
            {
                nodeModified[nodeOffset / 4] = false;
            }

            modifiedNodes.Clear();
            return num;
        }

        /// <summary>
        /// Takes an array offset, not an edge index, and scores one marked edge against unmarked
        /// node rectangles and against other edges.
        /// </summary>
        private int EvaluateEdge(int index)
        {
            int num = 0;
            int num2 = edgeCoords[index];
            int num3 = edgeCoords[index + 1];
            int num4 = edgeCoords[index + 2];
            int num5 = edgeCoords[index + 3];
            // When every node is marked, no node passes the unmarked filter below, so the scan is
            // skipped; EvaluateNode scores the marked nodes against this edge instead.
            if (modifiedNodes.Count != nodeModified.Length)
            {
                for (int i = 0; i < nodeCoords.Length; i += 4)
                {
                    if (!nodeModified[i / 4])
                    {
                        int num6 = nodeCoords[i];
                        int num7 = nodeCoords[i + 1];
                        int num8 = nodeCoords[i + 2];
                        int num9 = nodeCoords[i + 3];
                        // The rectangle test applies only when the edge's box overlaps the
                        // rectangle and neither endpoint lies inside it, with the border counted
                        // as inside.
                        if (BoundsOverlap(num2, num3, num4, num5, num6, num7, num8, num9) && !IsPointInRectangle(num6, num7, num8, num9, num2, num3) && !IsPointInRectangle(num6, num7, num8, num9, num4, num5))
                        {
                            // An edge that passes through the rectangle must hit one of its
                            // diagonals, (min x, min y)-(max x, max y) or (min x, max y)-(max x,
                            // min y). One touchPenalty is added per node, however many diagonals
                            // are hit.
                            int b = IntersectionScore(num2, num3, num4, num5, num6, num7, num8, num9);
                            int num10 = IntersectionScore(num2, num3, num4, num5, num6, num9, num8, num7);
                            if (b > 0 || num10 > 0)
                            {
                                num += touchPenalty;
                            }
                        }
                    }
                }
            }

            for (int j = 0; j < edgeCoords.Length; j += 4)
            {
                // Pairs with unmarked edges always count. A pair of two marked edges counts only
                // from the edge with the larger offset, through j < index; e.g. with marked
                // offsets 4 and 12, evaluating 12 scores the pair and evaluating 4 skips it. The
                // edge itself, j == index, never counts.
                if ((j != index && !edgeModified[j / 4]) || j < index)
                {
                    int num11 = edgeCoords[j];
                    int num12 = edgeCoords[j + 1];
                    int num13 = edgeCoords[j + 2];
                    int num14 = edgeCoords[j + 3];
                    // Edges that meet at a common grid point, such as two edges of the same node,
                    // are not scored against each other.
                    if (!SharesEndpoint(num2, num3, num4, num5, num11, num12, num13, num14) && BoundsOverlap(num2, num3, num4, num5, num11, num12, num13, num14))
                    {
                        int num15 = IntersectionScore(num2, num3, num4, num5, num11, num12, num13, num14);
                        num += num15;
                    }
                }
            }

            return num;
        }

        /// <summary>
        /// Takes an array offset. Tests the node against every edge, marked or not, using the same
        /// diagonal rule as EvaluateEdge; this covers the marked-node pairs that EvaluateEdge
        /// leaves out.
        /// </summary>
        private int EvaluateNode(int index)
        {
            int num = 0;
            int num2 = nodeCoords[index];
            int num3 = nodeCoords[index + 1];
            int num4 = nodeCoords[index + 2];
            int num5 = nodeCoords[index + 3];
            for (int i = 0; i < edgeCoords.Length; i += 4)
            {
                int num6 = edgeCoords[i];
                int num7 = edgeCoords[i + 1];
                int num8 = edgeCoords[i + 2];
                int num9 = edgeCoords[i + 3];
                if (BoundsOverlap(num6, num7, num8, num9, num2, num3, num4, num5) && !IsPointInRectangle(num2, num3, num4, num5, num6, num7) && !IsPointInRectangle(num2, num3, num4, num5, num8, num9))
                {
                    int b = IntersectionScore(num6, num7, num8, num9, num2, num3, num4, num5);
                    int num10 = IntersectionScore(num6, num7, num8, num9, num2, num5, num4, num3);
                    if (b > 0 || num10 > 0)
                    {
                        num += touchPenalty;
                    }
                }
            }

            return num;
        }

        private static bool IsPointInRectangle(int minX, int minY, int maxX, int maxY, int px, int py)
        {
            if (minX <= px && px <= maxX && minY <= py && py <= maxY)
            {
                return true;
            }
            return false;
        }

        private static bool SharesEndpoint(int edge1x1, int edge1y1, int edge1x2, int edge1y2, int edge2x1, int edge2y1, int edge2x2, int edge2y2)
        {
            if (edge1x1 == edge2x1 && edge1y1 == edge2y1)
            {
                return true;
            }
            if (edge1x2 == edge2x1 && edge1y2 == edge2y1)
            {
                return true;
            }
            if (edge1x1 == edge2x2 && edge1y1 == edge2y2)
            {
                return true;
            }
            if (edge1x2 == edge2x2 && edge1y2 == edge2y2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the axis-aligned boxes of two segments, with touching boxes counted as
        /// overlapping. Passing a rectangle's min and max corners as a segment yields that
        /// rectangle's box.
        /// </summary>
        private static bool BoundsOverlap(int edge1x1, int edge1y1, int edge1x2, int edge1y2, int edge2x1, int edge2y1, int edge2x2, int edge2y2)
        {
            int num = System.Math.Min(edge1x1, edge1x2);
            int num2 = System.Math.Min(edge1y1, edge1y2);
            int num3 = System.Math.Max(edge1x1, edge1x2);
            int num4 = System.Math.Max(edge1y1, edge1y2);
            int num5 = System.Math.Min(edge2x1, edge2x2);
            int num6 = System.Math.Min(edge2y1, edge2y2);
            int num7 = System.Math.Max(edge2x1, edge2x2);
            int num8 = System.Math.Max(edge2y1, edge2y2);
            if (num3 < num5 || num7 < num)
            {
                return false;
            }
            if (num4 < num6 || num8 < num2)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks only that q lies inside the box spanned by p1 and p2; callers use it after
        /// Orientation has shown that q is collinear with them, and then the box test is enough.
        /// </summary>
        private static bool OnSegment(int p1x, int p1y, int qx, int qy, int p2x, int p2y)
        {
            if (qx <= System.Math.Max(p1x, p2x) && qx >= System.Math.Min(p1x, p2x) && qy <= System.Math.Max(p1y, p2y) && qy >= System.Math.Min(p1y, p2y))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sign of the cross product of p1→p2 and p2→p3: 0 for collinear, 1 for positive, 2 for
        /// negative. E.g. (0,0),(1,0),(1,1) gives 0*0 - 1*1 = -1, so 2.
        /// </summary>
        private static int Orientation(int p1x, int p1y, int p2x, int p2y, int p3x, int p3y)
        {
            int num = (p2y - p1y) * (p3x - p2x) - (p2x - p1x) * (p3y - p2y);
            if (num == 0)
            {
                return 0;
            }
            if (num <= 0)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Returns crossingPenalty when each segment's endpoints get different orientations against
        /// the other. E.g. (0,4) and (4,0) against (0,0)-(4,4) give 2 and 1, and the reverse test
        /// also differs. A 0 against a non-zero value also differs, so an endpoint on the other
        /// segment's interior scores as a crossing. Otherwise a collinear endpoint lying on the
        /// other segment scores touchPenalty, and anything else scores 0.
        /// </summary>
        private int IntersectionScore(int edge1x1, int edge1y1, int edge1x2, int edge1y2, int edge2x1, int edge2y1, int edge2x2, int edge2y2)
        {
            int num = Orientation(edge1x1, edge1y1, edge1x2, edge1y2, edge2x1, edge2y1);
            int num2 = Orientation(edge1x1, edge1y1, edge1x2, edge1y2, edge2x2, edge2y2);
            int num3 = Orientation(edge2x1, edge2y1, edge2x2, edge2y2, edge1x1, edge1y1);
            int num4 = Orientation(edge2x1, edge2y1, edge2x2, edge2y2, edge1x2, edge1y2);
            if (num != num2 && num3 != num4)
            {
                return crossingPenalty;
            }
            if (num == 0 && OnSegment(edge1x1, edge1y1, edge2x1, edge2y1, edge1x2, edge1y2))
            {
                return touchPenalty;
            }
            if (num2 == 0 && OnSegment(edge1x1, edge1y1, edge2x2, edge2y2, edge1x2, edge1y2))
            {
                return touchPenalty;
            }
            if (num3 == 0 && OnSegment(edge2x1, edge2y1, edge1x1, edge1y1, edge2x2, edge2y2))
            {
                return touchPenalty;
            }
            if (num4 == 0 && OnSegment(edge2x1, edge2y1, edge1x2, edge1y2, edge2x2, edge2y2))
            {
                return touchPenalty;
            }
            return 0;
        }

        /// <summary>
        /// Shifts by minY, scales, floors and adds 2, so minY maps to cell 2. E.g. minY 10, scaleY
        /// 4 and y 13.7 give floor(14.8) + 2 = 16.
        /// </summary>
        private int ToGridY(double y)
        {
            return (int)System.Math.Floor((y - minY) * scaleY) + 2;
        }

        private int ToGridX(double x)
        {
            return (int)System.Math.Floor((x - minX) * scaleX) + 2;
        }
    }
}
