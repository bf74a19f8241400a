/*
 * Stores a polygon over exact points and tells where a point lies relative to it. The constructor
 * asks N2xY to class the input order as 0 or 1. It then either keeps that class in m2xO or stores
 * a class-1 input back to front. It also records the extreme points under the kernel's Y and X
 * comparers. q2xN uses those extremes as a quick reject, then tests the point against each edge,
 * then counts crossings by an even-odd rule. O2xm turns that result into a sign that m2xO can
 * flip, and k2xE gathers the crossings of one segment with the edges.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;

namespace W3
{
    internal class ExactPolygon
    {
        [NotNull]
        private readonly IExactGeometryKernel kernel;

        [NotNull]
        private readonly ExactPoint[] vertices;

        /// <summary>
        /// In both the kept and the reversed layout, segments[i] runs from vertices[i] to
        /// vertices[(i + 1) % count].
        /// </summary>
        [NotNull]
        private readonly ExactSegment[] segments;

        [NotNull]
        private readonly ExactPoint firstMin;

        [NotNull]
        private readonly ExactPoint firstMax;

        [NotNull]
        private readonly ExactPoint secondMin;

        [NotNull]
        private readonly ExactPoint secondMax;

        /// <summary>
        /// Is 0 or 1. It holds N2xY's result only when the constructor keeps orientation; otherwise
        /// it is 0. O2xm negates its nonzero answers when this is nonzero.
        /// </summary>
        internal int m2xO;

        public ExactPolygon([NotNull] ExactPoint[] points, bool keepOrientation, [NotNull] IExactGeometryKernel kernel)
        {
            this.kernel = kernel;
            bool reverse = false;
            int orientation = N2xY(points);
            if (keepOrientation) {
                m2xO = orientation;
            } else {
                m2xO = 0;
                // Without keepOrientation every polygon gets m2xO = 0, and an input that N2xY
                // classes as 1 is stored back to front instead.
                if (orientation == 1) {
                    reverse = true;
                }
            }
            int count = points.Length;
            vertices = new ExactPoint[count];
            segments = new ExactSegment[count];
            IComparer<ExactPoint> firstComparer = this.kernel.YComparer;
            IComparer<ExactPoint> secondComparer = this.kernel.XComparer;
            // All four extremes start at the first point, so a single point gives a box of zero
            // size. An empty array already fails inside N2xY.
            firstMin = points[0];
            firstMax = points[0];
            secondMin = points[0];
            secondMax = points[0];
            for (int index = 0; index < count; index++) {
                ExactPoint point = points[index];
                // When reversed, input index i lands in slot count - i - 1, and its segment runs
                // to its input predecessor, which lands one slot later. With count 3, p0 goes to
                // slot 2 with segment p0 to p2, and p2 sits in slot 0, which closes the cycle.
                if (reverse) {
                    vertices[count - index - 1] = point;
                    segments[count - index - 1] = this.kernel.CNSA(point, points[(index - 1 + count) % count]);
                } else {
                    vertices[index] = point;
                    segments[index] = this.kernel.CNSA(point, points[(index + 1) % count]);
                }
                // Only strictly smaller or larger points replace an extreme, so on ties the
                // earliest point met is kept.
                if (firstComparer.Compare(point, firstMin) < 0) {
                    firstMin = point;
                }
                if (firstComparer.Compare(point, firstMax) > 0) {
                    firstMax = point;
                }
                if (secondComparer.Compare(point, secondMin) < 0) {
                    secondMin = point;
                }
                if (secondComparer.Compare(point, secondMax) > 0) {
                    secondMax = point;
                }
            }
        }
        /// <summary>
        /// Returns 0 when the point lies on an edge, 1 when the crossing count is odd, and 2 when
        /// the count is even or the point falls outside the extremes.
        /// </summary>
        public int q2xN([NotNull] ExactPoint point)
        {
            // The box test compares each extreme with the comparer that found it, so it only
            // answers 2 when that order puts the point beyond an extreme.
            IComparer<ExactPoint> comparer = kernel.YComparer;
            IComparer<ExactPoint> secondComparer = kernel.XComparer;
            int toFirstMin = comparer.Compare(point, firstMin);
            int toFirstMax = comparer.Compare(point, firstMax);
            int toSecondMin = secondComparer.Compare(point, secondMin);
            int toSecondMax = secondComparer.Compare(point, secondMax);
            if (toFirstMin < 0 || toFirstMax > 0 || toSecondMin < 0 || toSecondMax > 0) {
                return 2;
            }
            // The edge test runs before counting, so a point on the boundary is reported as 0
            // whatever the half-open rule below would give.
            for (int index = 0; index < segments.Length; index++) {
                if (segments[index].b2xo(point)) {
                    return 0;
                }
            }
            IComparer<ExactPoint> firstComparer = kernel.YComparer;
            int crossings = 0;
            for (int index = 0; index < segments.Length; index++) {
                ExactSegment segment = segments[index];
                ExactPoint start = segment.t2xD;
                ExactPoint end = segment.L2xw;
                int order = firstComparer.Compare(start, end);
                // Segments with equal ends under YComparer cannot be crossed by the count and are
                // skipped.
                if (order != 0) {
                    if (order > 0) {
                        ExactPoint swap = start;
                        start = end;
                        end = swap;
                    }
                    // The half-open range (start at or below the point, end strictly above, under
                    // YComparer) treats a vertex at the point's level as a lower end only. An edge
                    // that ends there from below is skipped, while one that leaves upward is
                    // counted. Only edges for which gNSm gives a negative sign for the point add
                    // to the count.
                    if (firstComparer.Compare(start, point) <= 0 && firstComparer.Compare(point, end) < 0 && kernel.gNSm(start, end, point) < 0) {
                        crossings++;
                    }
                }
            }
            if (crossings % 2 != 0) {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// Maps q2xN to a sign. 0 stays 0, while 1 gives 1 and 2 gives -1 when m2xO is 0; both
        /// nonzero results are negated when m2xO is nonzero.
        /// </summary>
        public int O2xm([NotNull] ExactPoint point)
        {
            int region = q2xN(point);
            switch (region) {
                case 1:
                    if (m2xO != 0) {
                        return -1;
                    }
                    return 1;
                case 2:
                    if (m2xO != 0) {
                        return 1;
                    }
                    return -1;
                case 0:
                    return 0;
                default:
                    throw new Exception("Illegal return value of regionOf: " + region);
            }
        }

        /// <summary>
        /// Returns the intersections of the segment with each edge, in edge order, leaving out
        /// edges where I2xQ returns null; an empty array means no edge is met. A segment through a
        /// vertex can meet both edges that share it, so one position may appear twice.
        /// </summary>
        [NotNull]
        public ExactPoint[] k2xE([NotNull] ExactSegment segment)
        {
            List<ExactPoint> result = new List<ExactPoint>();
            for (int index = 0; index < segments.Length; index++) {
                ExactPoint intersection = segment.I2xQ(segments[index]);
                if (intersection != null) {
                    result.Add(intersection);
                }
            }
            return result.ToArray();
        }

        public int k2x3()
        {
            return m2xO;
        }

        /// <summary>
        /// Takes the first minimum under XNSy and its cyclic predecessor, then walks forward from
        /// the minimum until kernel.gNSm gives a nonzero sign for (predecessor, minimum, current).
        /// A negative sign returns 1 and a positive one returns 0. The first step uses the minimum
        /// itself as current. If every sign is zero, the walk stops once current is the predecessor
        /// by reference and returns 0. A single point stops at once, being its own predecessor.
        /// </summary>
        protected int N2xY([NotNull] ExactPoint[] points)
        {
            int count = points.Length;
            ExactPoint lowest = points[0];
            int lowestIndex = 0;
            IComparer<ExactPoint> comparer = kernel.XNSy;
            for (int index = 1; index < count; index++) {
                ExactPoint candidate = points[index];
                if (comparer.Compare(candidate, lowest) < 0) {
                    lowest = candidate;
                    lowestIndex = index;
                }
            }
            // The index wraps, so a minimum at index 0 takes the last point as its predecessor.
            int previousIndex = ((lowestIndex > 0) ? (lowestIndex - 1) : (points.Length - 1));
            ExactPoint previous = points[previousIndex];
            int orientation;
            ExactPoint current;
            do {
                current = points[lowestIndex++ % count];
                orientation = kernel.gNSm(previous, lowest, current);
            } while (orientation == 0 && !ReferenceEquals(current, previous));
            if (orientation < 0) {
                return 1;
            }
            return 0;
        }
    }
}
