/*
 * Holds the padded footprint of one node, either a rectangle or a circle, around a mutable center
 * point. It also tracks sweep state (top, bottom, right and a considered flag) and a list of
 * AlignmentSpring entries. The constructor grows the original bounds by the minimum distance and
 * keeps their top-left corner. Bounds derives and caches the rectangle from the center and size,
 * so every center change must drop the cache. The static Intersects chooses between circle–circle,
 * rectangle–rectangle and circle–rectangle tests; the last is built from a point-in-rectangle
 * check and point-to-segment distances to the four edges.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
    /// <summary>
    /// Geometric information about a node used by the layout algorithm.
    /// </summary>
    internal sealed class NodeInfo : IPlaneObject
    {
        /// <summary>
        /// Cache behind Bounds, where null means it must be rebuilt. Width and Height are readonly,
        /// so only the center setters make it stale, and they clear it.
        /// </summary>
        private RectD? cachedBounds;

        private double centerX;

        private double centerY;

        /// <summary>
        /// Kept in insertion order; GetEntry indexes it directly, so an index outside
        /// 0..GetEntryCount()−1 throws.
        /// </summary>
        private readonly List<AlignmentSpring> entries;

        private readonly bool isCircular;

        /// <summary>
        /// Gets the underlying node of this instance.
        /// </summary>
        /// <returns>The node associated with this instance.</returns>
        public Node GetNode() => node;
        private readonly Node node;

        private double top;

        private double bottom;

        private bool considered;

        /// <summary>
        /// Gets the top of this node's outer border.
        /// </summary>
        /// <returns>The top coordinate.</returns>
        public double GetTop() => top;

        private void SetTop(double value) => top = value;

        /// <summary>
        /// Gets the bottom of this node's outer border.
        /// </summary>
        /// <returns>The bottom coordinate.</returns>
        public double GetBottom() => bottom;

        private void SetBottom(double value) => bottom = value;

        /// <summary>
        /// Increase <see cref="GetBottom"/> by a given value.
        /// </summary>
        /// <param name="delta">The delta.</param>
        public void IncreaseBottom(double delta)
        {
            // Starting from the initial double.MaxValue, a finite delta leaves bottom at about
            // that value; after ShiftBottomToTop it accumulates from 0.
            SetBottom(GetBottom() + delta);
        }

        /// <summary>
        /// Takes the value of <see cref="GetBottom"/> as the new <see cref="GetTop"/>, resets the bottom and the considered flag.
        /// </summary>
        public void ShiftBottomToTop()
        {
            // Order matters: bottom is copied into top before it is reset. Example: bottom 35
            // gives top 35, bottom 0 and considered false.
            SetTop(GetBottom());
            SetBottom(0.0);
            SetConsidered(false);
        }

        /// <summary>
        /// Returns whether other nodes should consider this node, since it was already considered
        /// </summary>
        /// <returns>whether this node is considered.</returns>
        public bool IsConsidered() => considered;

        /// <summary>
        /// Mark as considered <see cref="IsConsidered"/>
        /// </summary>
        /// <param name="considered"></param>
        public void SetConsidered(bool considered) => this.considered = considered;

        /// <summary>
        /// Gets the rightmost x-coordinate of this node's outer border.
        /// </summary>
        /// <returns>The right coordinate.</returns>
        public double GetRight() => right;

        private void SetRight(double value) => right = value;

        /// <summary>
        /// Sets <see cref="GetRight"/> if <paramref name="width"/> is larger than this width.
        /// </summary>
        /// <param name="width">The width.</param>
        public void ExtendRight(double width)
        {
            // right only ever grows: a value not above the current right is ignored.
            if (GetRight() < width)
            {
                SetRight(width);
                if (centerY < width)
                {
                    cachedBounds = null;
                    centerY = width;
                }
            }
        }

        /// <summary>
        /// Adds an entry to this node.
        /// </summary>
        /// <param name="entry">The entry.</param>
        internal void AddEntry(AlignmentSpring entry)
        {
            entries.Add(entry);
        }

        /// <summary>
        /// Removes all entries of this node.
        /// </summary>
        internal void ClearEntries()
        {
            entries.Clear();
        }

        /// <summary>
        /// Gets the number of entries of this node.
        /// </summary>
        /// <returns>The number of entries.</returns>
        public int GetEntryCount()
        {
            return entries.Count;
        }

        /// <summary>
        /// Gets the entry at the given index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The entry.</returns>
        public AlignmentSpring GetEntry(int index)
        {
            return entries[index];
        }

        private double right;

        private readonly bool respectOccupiedRanks;

        private readonly double height;
        /// <summary>
        /// Gets the height of this node.
        /// </summary>
        public double Height => height;

        private readonly double width;

        /// <summary>
        /// Gets the width of this node.
        /// </summary>
        public double Width => width;

        /// <summary>
        /// Initializes a new instance of the NodeInfo class taking geometric values of the given node.
        /// </summary>
        /// <param name="node">The node that is represented by this instance.</param>
        /// <param name="respectOccupiedRanks">Specifies whether occupied ranks should be respected.</param>
        /// <param name="originalBounds">The original bounds.</param>
        /// <param name="minBoundsDistance">The minimum distance to respect with neighboring nodes.</param>
        /// <param name="isCircular">Whether the bounds should be considered circular.</param>
        internal NodeInfo(Node node, bool respectOccupiedRanks, RectD originalBounds, double minBoundsDistance, bool isCircular)
        {
            this.node = node;

            // Example: originalBounds (0, 0, 30, 20) with minBoundsDistance 10 give width 40,
            // height 30 and center (20, 15). Bounds is then (0, 0, 40, 30): the padding is added
            // to the right and bottom, and the top-left corner stays put.
            this.width = originalBounds.Width + minBoundsDistance;
            this.height = originalBounds.Height + minBoundsDistance;

            this.centerX = originalBounds.X + Width * 0.5;
            this.centerY = originalBounds.Y + Height * 0.5;

            this.respectOccupiedRanks = respectOccupiedRanks;

            this.entries = new List<AlignmentSpring>();

            // Sentinels: top and bottom start at the largest double and right at the smallest, so
            // the first ExtendRight with any larger value takes effect.
            SetBottom(double.MaxValue);
            SetTop(double.MaxValue);
            SetRight(double.MinValue);

            this.isCircular = isCircular;

            // Circle tests use Width / 2 as the radius, so a circular info must be square. The
            // check runs after all fields are set, and a non-square circular input throws from the
            // constructor.
            if (isCircular && Width != Height)
            {
                throw new InvalidOperationException("Circular node info must have width equal to height");
            }

        }

        /// <summary>
        /// Gets the node's bounds with respect to its center (<see cref="GetCenter"/>).
        /// </summary>
        public RectD Bounds
        {
            get
            {
                // Built lazily from the current center and size, then reused until a center setter
                // clears the cache.
                if (this.cachedBounds == null)
                {
                    this.cachedBounds = new RectD(
                    this.centerX - this.Width / 2,
                    this.centerY - this.Height / 2,
                    this.Width,
                    this.Height);
                }
                return this.cachedBounds.Value;
            }
        }

        /// <summary>
        /// Gets the node's (known so far) center coordinates.
        /// </summary>
        /// <returns></returns>
        public PointD GetCenter()
        {
            return new PointD(centerX, centerY);
        }

        /// <summary>
        /// Gets the vertical coordinate of the node's center line.
        /// </summary>
        /// <returns>The y-coordinate.</returns>
        public double GetCenterY() => centerY;

        public void SetCenterY(double value)
        {
            if (this.GetRight() < value)
            {
                this.cachedBounds = null;
                this.centerY = value;
            }
        }

        /// <summary>
        /// Gets the horizontal coordinate of the node's center axis.
        /// </summary>
        /// <returns>The x-coordinate.</returns>
        public double GetCenterX() => centerX;
        public void SetCenterX(double value)
        {
            // Clears the cache so the next Bounds read reflects the new x.
            this.cachedBounds = null;
            this.centerX = value;
        }

        /// <summary>
        /// Returns whether the edges' occupied ranks should be respected.
        /// </summary>
        /// <returns></returns>
        public bool RespectsOccupiedRanks()
        {
            return respectOccupiedRanks;
        }

        /// <summary>
        /// Tests this NodeInfo to another NodeInfo for intersection, depending on <see cref="isCircular"/>.
        /// </summary>
        /// <param name="this">The first element.</param>
        /// <param name="that">The other element.</param>
        /// <returns>Whether this object intersects the other.</returns>
        public static bool Intersects(NodeInfo @this, NodeInfo that)
        {
            if (@this.isCircular && that.isCircular)
            {
                // Example for two circles: centers 30 apart with widths 40 and 20 give radii 20 +
                // 10 = 30; the test is strict, so touching circles do not intersect.
                double dx = @this.centerX - that.centerX;
                double dy = @this.centerY - that.centerY;
                return Math.Sqrt(dx * dx + dy * dy) < (@this.Width * 0.5) + (that.Width * 0.5);
            }
            else if (IntersectsRectangles(@this, that))
            {
                // A mixed pair is first checked with both bounding boxes, and the exact
                // circle–rectangle test runs only when those overlap.
                if (!@this.isCircular && !that.isCircular)
                {
                    return true;
                }
                else
                {
                    // Argument order does not matter: whichever side is circular is passed first,
                    // which satisfies the precondition of IntersectsCircleRectangle.
                    var circular = @this.isCircular ? @this : that;
                    var rectangular = @this.isCircular ? that : @this;
                    return IntersectsCircleRectangle(circular, rectangular);
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Tests for intersection between a circular node and a rectangular one.
        /// </summary>
        /// <param name="circular">The circle.</param>
        /// <param name="rectangular">The rectangle.</param>
        /// <returns>Whether the circle intersects the rectangle.</returns>
        /// <remarks>Precondition: <c>circular.isCircular</c> and <c>!rectangular.isCircular</c></remarks>
        private static bool IntersectsCircleRectangle(NodeInfo circular, NodeInfo rectangular)
        {
            if (!circular.isCircular || rectangular.isCircular)
            {
                // Thrown when the roles are swapped or both nodes are of the same kind; Intersects
                // never calls it that way.
                throw new ArgumentException();
            }
            // ContainsPoint counts the border as inside, so a circle centered exactly on an edge
            // intersects.
            if (ContainsPoint(rectangular, circular.centerX, circular.centerY))
            {
                // circle center inside rectangle
                return true;
            }
            else
            {
                // Otherwise the circle hits the rectangle only if some edge comes strictly closer
                // than the radius; a circle merely tangent to an edge does not count.
                double radius = circular.Width * 0.5;
                var corners = GetCorners(rectangular);
                return
                    DistanceToSegment(corners[0], corners[1], circular.centerX, circular.centerY) < radius ||
                    DistanceToSegment(corners[1], corners[2], circular.centerX, circular.centerY) < radius ||
                    DistanceToSegment(corners[2], corners[3], circular.centerX, circular.centerY) < radius ||
                    DistanceToSegment(corners[3], corners[0], circular.centerX, circular.centerY) < radius;
            }
        }

        private static PointD[] GetCorners(NodeInfo rectangular)
        {
            // Corners run top-left, top-right, bottom-right, bottom-left, so each consecutive
            // pair, plus the pair (3, 0), forms one edge.
            var left = rectangular.centerX - rectangular.Width * .5;
            var top = rectangular.centerY - rectangular.Height * .5;

            var topLeft = new PointD(left, top);
            var topRight = new PointD(left + rectangular.Width, top);
            var bottomRight = new PointD(left + rectangular.Width, top + rectangular.Height);
            var bottomLeft = new PointD(left, top + rectangular.Height);

            return new []{ topLeft, topRight, bottomRight, bottomLeft };
        }

        /// <summary>
        /// Computes the distance between line ([p1x,p1y]-[p2x,p2y]) and the poit [px,py].
        /// </summary>
        /// <param name="p1">First point of the line.</param>
        /// <param name="p2">Second point of the line.</param>
        /// <param name="px">X-value of the point for which the distance should be computed.</param>
        /// <param name="py">Y-value of the point for which the distance should be computed.</param>
        /// <returns>The distance.</returns>
        private static double DistanceToSegment(PointD p1, PointD p2, double px, double py)
        {
            double x1 = p1.X;
            double x2 = p2.X;
            double y1 = p1.Y;
            double y2 = p2.Y;
            // A zero-length segment gives pv = 0, so the result is simply the distance to p1, and
            // the division below is never reached.
            double dx = x2 - x1;
            double dy = y2 - y1;
            double px1 = px - x1;
            double py1 = py - y1;
            double distsqr = 0;
            // pv is the dot product of (p − p1) with the segment direction. When pv ≤ 0, p1 is the
            // nearest point: distsqr stays 0 and len2 becomes |p − p1|².
            double pv = px1 * dx + py1 * dy;
            if (pv > 0)
            {
                // The vectors now run from p to p2. A non-positive dot product means p2 is
                // nearest; otherwise distsqr is the squared projection, and the subtraction below
                // leaves the squared perpendicular distance. Example: p1 (0, 0), p2 (10, 0) and p
                // (4, 3) give pv 40, then 60, distsqr 3600 / 100 = 36, len2 = 36 + 9 − 36 = 9 and
                // distance 3.
                px1 = dx - px1;
                py1 = dy - py1;
                pv = px1 * dx + py1 * dy;
                if (pv <= 0)
                {
                    distsqr = 0;
                }
                else
                {
                    distsqr = pv * pv / (dx * dx + dy * dy);
                }
            }
            double len2 = px1 * px1 + py1 * py1 - distsqr;
            // Rounding can push the difference slightly below zero; clamping keeps Math.Sqrt from
            // seeing a negative value.
            if (len2 < 0)
            {
                return 0;
            }
            return Math.Sqrt(len2);
        }

        /// <summary>
        /// Tests whether a position (<paramref name="x"/> and <paramref name="y"/>) lies inside or just on the border of
        /// the node given by <paramref name="this"/>.
        /// </summary>
        /// <param name="this">Defines coordinates of the rectangle.</param>
        /// <param name="x">X-coordinate of a position.</param>
        /// <param name="y">Y-coordinate of a position.</param>
        /// <returns>
        /// Whether the position <paramref name="x"/> and <paramref name="y"/> lies inside or just on the border of
        /// the node given by <paramref name="this"/>.
        /// </returns>
        private static bool ContainsPoint(NodeInfo @this, double x, double y)
        {
            // Rebuilds the padded rectangle from the center and size instead of reading the cached
            // Bounds.
            return RectangleOps.Contains(@this.centerX - @this.Width * .5, @this.centerY - @this.Height * .5, @this.Width, @this.Height, x, y);
        }

        /// <summary>
        /// Tests for intersection of two rectangles given by nodes.
        /// </summary>
        /// <param name="this">The first node.</param>
        /// <param name="that">The second node.</param>
        /// <returns>Whether the interiors of the two nodes overlap.</returns>
        private static bool IntersectsRectangles(NodeInfo @this, NodeInfo that)
        {
            double left = @this.centerX - @this.Width / 2;
            double top = @this.centerY - @this.Height / 2;

            double otherLeft = that.centerX - that.Width / 2;
            double otherTop = that.centerY - that.Height / 2;

            // The comparisons are strict, so boxes that only share an edge or corner do not
            // intersect. Example: widths 10 with centers 0 and 10 give left + Width = 5 and
            // otherLeft = 5, so the result is false.
            return left + @this.Width > otherLeft &&
                   top + @this.Height > otherTop &&
                   left < otherLeft + that.Width &&
                   top < otherTop + that.Height;
        }
    }
}
