using System;
using zaldaNia.Geometry;

namespace W3
{
    /// <summary>
    /// Class to compute the offset polygon for an arbitrary polygon.
    /// </summary>
    internal sealed class OrientedPolygonHelper
    {
        private readonly Arc _polygon;
        private double _offset;

        /// <summary>
        /// Gets the maximum offset that occurs at an arc intersection.
        /// </summary>
        public double MaximumOffset
        {
            get
            {
                return _offset;
            }
            private set
            {
                _offset = value;
            }
        }

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="OrientedPolygonHelper" /> class.
        /// </summary>
        /// <param name="polygon">The polygon.</param>
        /// <param name="distanceFactors">The distance factors.</param>
        public OrientedPolygonHelper(PointD[] polygon, double[] distanceFactors = null)
        {
            if (polygon.Length < 3)
            {
                // With fewer than three points there is no area to offset, so a single fixed point
                // or an empty result is returned.
                _polygon = CreateDegenerateChain(polygon);
            }
            else
            {
                _polygon = CreateChain(polygon, distanceFactors);
            }
        }

        private Arc CreateDegenerateChain(PointD[] points)
        {            
            //degenerate case... not specified what to return in this case, so do any arbitrary thing                
            if (points.Length == 2)
            {                
                // Two points collapse to their midpoint, and the zero direction keeps the result
                // at that point for every offset.
                return new Arc { Origin = (points[0] + points[1]) * 0.5, Direction = PointD.Origin };
            }
            if (points.Length == 1)
            {                
                return new Arc { Origin = points[0], Direction = PointD.Origin };
            }
            // With no points, the NaN bounds make every comparison in ComputeOffsetPoints false,
            // so the result is empty.
            return new Arc { MinOffset = double.NaN, MaxOffset = double.NaN };
        }

        /// <summary>
        /// Initializes a new instance of <see cref="OrientedPolygonHelper" />.
        /// </summary>
        /// <param name="polygon">The polygon.</param>
        /// <param name="offsetPoints">For each polygon point, the point it moves to at offset one.</param>
        public OrientedPolygonHelper(PointD[] polygon, PointD[] offsetPoints)
        {
            if (polygon.Length < 3)
            {
                _polygon = CreateDegenerateChain(polygon);
            }
            else
            {
                _polygon = CreateChainFromOffsetPoints(polygon, offsetPoints);
            }
        }

        public PointD[] GetOffsetPolygon(double offset)
        {
            return ComputeOffsetPoints(_polygon, offset, false);
        }

        public PointD[] GetInnermostPolygon(double distance = 0d)
        {
            // The distance is measured back from the largest offset; if the result is not
            // positive, the outline at offset zero is returned.
            double offset = MaximumOffset - distance;
            if (offset > 0.0)
            {
                // Inclusive intervals are used so that the arcs ending exactly at the target
                // offset are part of the result.
                return ComputeOffsetPoints(_polygon, offset, true);
            }
            return ComputeOffsetPoints(_polygon, 0.0, false);
        }

        private static double CrossProduct(PointD a, PointD b)
        {
            return a.X*b.Y - a.Y*b.X;
        }

        private Arc CreateChain(PointD[] polygon, double[] distanceFactors)
        {
            PointD[] edges = new PointD[polygon.Length];
            PointD[] normals = new PointD[polygon.Length];
            ComputeEdgesAndNormals(polygon, edges, normals);
            Arc chain = AllocateArcChain(polygon, edges, normals, distanceFactors);
            // Trimming must come after the chain is linked, because it works on the Left and Right
            // neighbours.
            Arc trimmed = TrimArcChain(chain, polygon, edges);
            // The trimmed node carries the maximum offset set by TrimArcChain.
            MaximumOffset = trimmed.MaxOffset;
            return AppendBoundingNode(trimmed, chain);
        }

        private Arc CreateChainFromOffsetPoints(PointD[] polygon, PointD[] offsetPoints)
        {            
            PointD[] edges = new PointD[polygon.Length];
            PointD[] normals = new PointD[polygon.Length];
            ComputeEdgesAndNormals(polygon, edges, normals);
            Arc chain = AllocateArcChainFromOffsetPoints(polygon, offsetPoints);
            Arc trimmed = TrimArcChain(chain, polygon, edges);
            MaximumOffset = trimmed.MaxOffset;
            return AppendBoundingNode(trimmed, chain);
        }
        #endregion

        private static void ComputeEdgesAndNormals(PointD[] points, PointD[] edges, PointD[] normals)
        {
            for (int i = 0; i < points.Length; ++i)
            {
                PointD boxi = points[i];
                // The edge of the last point wraps around to the first, which closes the polygon.
                PointD boxip1 = points[(i + 1)%points.Length] - boxi;                
                edges[i] = boxip1;
                // The normal is the edge rotated by 90 degrees; a zero-length edge leaves a zero
                // normal, which the allocation below checks for.
                normals[i] = new PointD(-boxip1.Y, boxip1.X).Normalized;
            }
        }

        private static Arc AllocateArcChain(PointD[] points, PointD[] edges, PointD[] normals, double[] distanceFactors)
        {
            // initialize data structures
            Arc plastm1 = null;
            Arc first = null;
            // the corner arcs around the vertex stuff
            for (int i = 0, n = points.Length; i < n; ++i)
            {
                // Adding n before the modulo keeps the previous index non-negative when i is 0.
                int im1 = (i + n - 1)%n;
                PointD lim1 = edges[im1];
                PointD li = edges[i];
                PointD nim1 = normals[im1];
                PointD ni = normals[i];                
                // The factor for edge im1 scales the movement along edge i, and the reverse, so
                // that the corner moves by the requested distance perpendicular to each side.
                double factori = distanceFactors != null ? distanceFactors[im1] : 1.0;
                double factorip1 = distanceFactors != null ? distanceFactors[i] : 1.0;
                PointD q;                
                // A zero normal comes from a zero-length edge; that edge's term is skipped so no
                // division by zero occurs.
                if (nim1.SquaredVectorLength == 0)
                {
                    if (ni.SquaredVectorLength == 0)
                    {
                        //degenerate case - these are both zero length segments
                        q = new PointD(0.0, 0.0);
                    }
                    else
                    {
                        q = ni * factorip1;
                    }

                }
                else if (ni.SquaredVectorLength == 0)
                {
                    q = nim1 * factori;
                }
                else
                {
                    // Moving along each edge, scaled by the inverse of its projection on the other
                    // normal, reaches the point at the given distance from both sides.
                    q = lim1 * (factorip1 / lim1.ScalarProduct(ni)) + li * (factori / li.ScalarProduct(nim1));
                }
                
                Arc cur = new Arc { Origin = points[i], Direction = q, MinOffset = double.NegativeInfinity, LeftSideIndex = im1, RightSideIndex = i };
                // linked node in circular list
                if (plastm1 != null)
                {
                    // Next follows the order of creation and is not closed into a ring; only Left
                    // and Right form the ring.
                    plastm1.Right = cur;
                    plastm1.Next = cur;
                    cur.Left = plastm1;
                }
                plastm1 = cur;
                if (first == null)
                {
                    first = cur;
                }
            }
            // close the circle
            plastm1.Right = first;
            first.Left = plastm1;
            return first;
        }

        /// <summary>
        /// Allocates an arc chain for a polygon given by its points and the points each of them
        /// reaches at offset one.
        /// </summary>
        /// <param name="points">The origins for each arc.</param>
        /// <param name="offsetPoints">The points reached at offset one.</param>
        /// <returns>The arc chain with the offsets properly initialized</returns>
        private static Arc AllocateArcChainFromOffsetPoints(PointD[] points, PointD[] offsetPoints)
        {
            Arc first = null;
            Arc last = null;
            for (int i = 0, n = points.Length; i < n; ++i)
            {                
                int im1 = (i + n - 1)%n;
                Arc cur = new Arc {
                    Origin = points[i],
                    Direction = offsetPoints[i] - points[i],
                    MinOffset = double.NegativeInfinity,
                    LeftSideIndex = im1,
                    RightSideIndex = i
                };
                // linked node in circular list
                if (last != null)
                {
                    last.Right = cur;
                    last.Next = cur;
                    cur.Left = last;
                }
                last = cur;
                if (first == null)
                {
                    first = cur;
                }
            }
            // close the circle
            last.Right = first;
            first.Left = last;
            return first;
        }

        /// <summary>
        /// Trims and closes the arc chain and merges neighboring arcs at their intersections.
        /// </summary>
        private static Arc TrimArcChain(Arc chain, PointD[] points, PointD[] edges)
        {
            //get the maximal possible sub-arc length and the number of closed arcs
            double maxOffset = 0;
            int arcCount = points.Length;
            
            //a bit dirty, but closing is indicated by breaking out without setting this variable to true
            bool closing = true;
            Arc next = chain;
            //as long as we can insert new arcs...
            while (closing && arcCount > 2)
            {
                closing = false;
                double minIntersectionValue = double.MaxValue;
                Arc sharedChild = null;
                PointD pMin = PointD.Origin;
                //determine minIntersectionValue by examining each arc intersected with its right neighbor
                bool end = false;
                Arc current = next;
                while (!end)
                {
                    Arc nextArc = current.Right;
                    // Pairs are skipped when the cross product of the two side edges is negative,
                    // or when either direction is zero, because such arcs cannot meet.
                    if (!(CrossProduct(edges[current.LeftSideIndex], edges[nextArc.LeftSideIndex]) < 0.0) && current.Direction.SquaredVectorLength != 0 && nextArc.Direction.SquaredVectorLength != 0)
                    {
                        PointD? intersection = GeometryUtilities.GetLineLineIntersection(current.Origin, current.Origin + current.Direction, nextArc.Origin, nextArc.Origin + nextArc.Direction);
                        if (intersection.HasValue)
                        {
                            // nT is the offset at which the arc reaches the intersection, since
                            // Direction is the movement per unit of offset.
                            double nT = (intersection.Value - current.Origin).VectorLength/current.Direction.VectorLength;                        
                            if (nT < minIntersectionValue)
                            {
                                minIntersectionValue = nT;
                                sharedChild = current;                            
                                pMin = intersection.Value;
                            }
                        }
                    }
                    current = current.Right;
                    end = current == next;
                }

                if (sharedChild != null)
                {
                    Arc left = sharedChild;
                    Arc right = sharedChild.Right;

                    // The new arc starts where the two outer sides meet, which is the bisector of
                    // those sides.
                    PointD? origin = GeometryUtilities.GetLineLineIntersection(points[left.LeftSideIndex], points[left.LeftSideIndex] + edges[left.LeftSideIndex], points[right.RightSideIndex], points[right.RightSideIndex] + edges[right.RightSideIndex]);
                    if (origin.HasValue)
                    {
                        // Dividing by the offset gives the movement per unit, so origin + v*offset
                        // reaches pMin at minIntersectionValue.
                        PointD v = (pMin - origin.Value) / minIntersectionValue;

                        // inserted node in arc chain
                        left.MaxOffset = Math.Min(left.MaxOffset, minIntersectionValue);
                        right.MaxOffset = Math.Min(right.MaxOffset, minIntersectionValue);
                        // Next is chained through the inserted node, so a traversal visits the
                        // retired arcs as well as their replacement.
                        var inserted = new Arc { Origin = origin.Value, Direction = v, MinOffset = minIntersectionValue, LeftSideIndex = left.LeftSideIndex, RightSideIndex = right.RightSideIndex, Right = right.Right, Left = left.Left, Next = left.Next };
                        left.Next = inserted;
                        // When only two arcs remained, the inserted arc becomes a ring of one.
                        if (right.Right == left)
                        {
                            inserted.Left = inserted.Right = inserted;
                        }
                        else
                        {                        
                            left.Left.Right = inserted;
                            right.Right.Left = inserted;
                        }
                        // update maximal offset occurring at an arc intersection                    
                        maxOffset = Math.Max(maxOffset, minIntersectionValue);
                        // proceed from inserted node
                        next = inserted;
                        // proceed with number of closed arcs trimmed by one
                        --arcCount;
                        closing = true;
                    }
                    else
                    {
                        // truncate not intersected arcs
                        left.MaxOffset = Math.Min(left.MaxOffset, minIntersectionValue);
                        right.MaxOffset = Math.Min(right.MaxOffset, minIntersectionValue);
                        // update maximal offset occurring at an arc intersection                    
                        maxOffset = Math.Max(maxOffset, minIntersectionValue);
                        // proceed from right arc
                        next = right.Right;
                        // remove node from arc chain
                        left.Left.Right = right.Right;
                        right.Right.Left = left.Left;
                        // proceed with one less closed arc
                        --arcCount;
                        closing = true;
                    }
                }
            }
            {
                // trim the remaining nodes
                Arc that = next;
                // Arcs still in the ring receive the overall maximum offset as their upper bound.
                for (; arcCount > 0; --arcCount)
                {
                    that.MaxOffset = maxOffset;
                    that = that.Right;
                }
                // The returned node is the last arc inserted or the one after it, and it carries
                // the maximum offset read by the caller.
                return next;
            }            
        }              
       
        /// <summary>
        /// Prepends a node for bounding box purposes.
        /// </summary>
        private static Arc AppendBoundingNode(Arc trimmed, Arc first)
        {
            // remember maximum offset occurring at an arc intersection
            double maxOffset = trimmed.MaxOffset;
            // append node for bounding box purposes
            first = new Arc
            {
                Origin = trimmed.Origin + trimmed.Direction * maxOffset,
                Direction = PointD.Origin,
                MinOffset = maxOffset,
                MaxOffset = double.PositiveInfinity,
                Next = first
            };
            return first;
        }

        /// <summary>
        /// Does the final offsetting.
        /// </summary>
        private static PointD[] ComputeOffsetPoints(Arc start, double offset, bool inclusive)
        {
            int count = 0;
            for (Arc node = start; node != null; node = node.Next)
            {
                //intervals are [MinOffset, MaxOffset) or, if inclusive, (MinOffset, MaxOffset]
                if (inclusive ? node.MinOffset < offset && node.MaxOffset >= offset : node.MinOffset <= offset && node.MaxOffset > offset)
                {
                    ++count;
                }
            }
            // The first pass only counts, so that the array can be allocated at its exact size
            // before it is filled.
            PointD[] array = new PointD[count];
            count = 0;
            for (Arc node = start; node != null; node = node.Next)
            {
                if (inclusive ? node.MinOffset < offset && node.MaxOffset >= offset : node.MinOffset <= offset && node.MaxOffset > offset)
                {                    
                    array[count++] = node.Origin + node.Direction*offset;
                }
            }
            return array;                        
        }

        /// <summary>
        /// Class to model an arc chain with offset limits (i.e., traversal limits).
        /// </summary>
        private sealed class Arc
        {
            /// <summary>
            /// The origin of the arc.
            /// </summary>
            public PointD Origin;

            /// <summary>
            /// The direction the arc moves along per unit of offset.
            /// </summary>
            public PointD Direction;                        

            /// <summary>
            /// The index of the polygon side left of this arc.
            /// </summary>
            public int LeftSideIndex;

            /// <summary>
            /// The index of the polygon side right of this arc.
            /// </summary>
            public int RightSideIndex;
            /// <summary>
            /// The left neighbor of this <see cref="Arc" /> in the chain.
            /// </summary>
            public Arc Left;         
            /// <summary>
            /// The right neighbor of this <see cref="Arc" /> in the chain.
            /// </summary>
            public Arc Right;
            
            /// <summary>
            /// The minimum valid offset.
            /// </summary>
            public double MinOffset = double.NegativeInfinity;
            
            /// <summary>
            /// The maximum valid offset.
            /// </summary>
            public double MaxOffset = double.PositiveInfinity;            
            
            /// <summary>
            /// The successor of this <see cref="Arc" /> in a list traversal.
            /// </summary>
            public Arc Next;
        }
    }
}
