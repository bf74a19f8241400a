using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace W3
{
    /// <summary>
    /// Util class for lines.
    /// </summary>
    internal static class LineSegmentExtensions
    {
        /// <summary>
        /// Creates a <see cref="LineSegment"/> from the <paramref name="points"/> at the given <paramref name="index"/>
        /// and the following point.
        /// </summary>
        /// <returns>the line or null if the index is invalid</returns>
        [CanBeNull]
        public static LineSegment ToLineSegment([NotNull] this IList<PointD> points, int index)
        {
            // Only the upper bound is checked; an index of Count-1 or beyond yields null, and so
            // does a list with fewer than two points.
            if(index <= points.Count - 2)
            {
                return new LineSegment(points[index], points[index + 1]);
            }
            return null;
        }

        /// <summary>
        /// Creates a <see cref="LineSegment"/> from the <paramref name="points"/> at the <paramref name="index"/>
        /// and the following point.
        /// </summary>
        /// <returns>the line or null if the index is invalid</returns>
        internal static LineSegment ToLineSegment(this ArrayList<PointD> points, int index)
        {
            // Same bounds rule as the IList overload, using the Size count and Get access of ArrayList.
            if (index <= points.Size() - 2)
            {
                return new LineSegment(points.Get(index), points.Get(index + 1));
            }
            return null;
        }
    }
}
