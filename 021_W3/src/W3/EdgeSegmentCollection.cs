/*
 * Exposes an edge's path as straight segments between consecutive path points, built on demand
 * from a PathPointCollection over the same edge. Every getter creates a fresh EdgeSegment, so
 * callers must compare segments with Equals or ==, which match by start and end point, not by
 * reference. Navigating pairs one end point of the given segment with its neighbour on the path
 * and returns null past either end.
 */
using System.Collections;
using System.Collections.Generic;
using zaldaNia.Utils;
#nullable enable

namespace W3
{
/// <summary>
    /// Supports access to the segments of an edge's path.
    /// </summary>
    /// <seealso cref="ILinkedItemEnumerable{T}" />
    internal sealed class EdgeSegmentCollection :
        ILinkedItemEnumerable<EdgeSegment>,
        IReadOnlyList<EdgeSegment>,
        INavigableSequence<EdgeSegment>
    {
        private readonly PathPointCollection pathPoints;

        /// <summary>
        /// Creates a new instance for the given owner edge.
        /// </summary>
        /// <param name="edge">The owner.</param>
        internal EdgeSegmentCollection(zaldaNia.Layout.Graph.Edge edge)
        {
            pathPoints = new PathPointCollection(edge);
        }

        /// <inheritdoc />
        public EdgeSegment? this[int index]
        {
            get
            {
                // Count is the bend count plus one; for example, two bends give three segments
                // with valid indices 0 to 2, and any other index yields null instead of throwing.
                int cnt = Count;
                if (index < 0 || index >= cnt)
                {
                    return null;
                }

                var p1 = pathPoints[index];

                // no matter what, there is a next item, since we checked before that
                var p2 = pathPoints.GetNext(p1!)!;
                return new EdgeSegment(p1!, p2);
            }
        }

        /// <inheritdoc />
        public ICursor<EdgeSegment> GetCursor()
        {
            return new LinkedCursor<EdgeSegment>(this);
        }

        /// <inheritdoc />
        public IEnumerator<EdgeSegment> GetEnumerator()
        {
            return new LinkedEnumerator<EdgeSegment>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <inheritdoc />
        public int Count => pathPoints.Count - 1;

        /// <inheritdoc />
        public EdgeSegment? First
        {
            get
            {
                var start = pathPoints.First;
                // No emptiness check is needed because the path always holds at least the source
                // and target points, so the source always has a successor.
                return new EdgeSegment(start, pathPoints.GetNext(start)!);
            }
        }

        /// <inheritdoc />
        public EdgeSegment? Last
        {
            get
            {
                var end = pathPoints.Last;
                return new EdgeSegment(pathPoints.GetPrevious(end)!, end);
            }
        }

        /// <inheritdoc />
        public EdgeSegment? GetNext(EdgeSegment a)
        {
            // The given segment's end point becomes the next segment's start point; it is null
            // only when that end point is the target.
            var next = pathPoints.GetNext(a.End);
            if (next == null)
            {
                return null;
            }

            return new EdgeSegment(a.End, next);
        }

        /// <inheritdoc />
        public EdgeSegment? GetPrevious(EdgeSegment a)
        {
            // The previous segment ends where the given one starts; it is null only when that
            // start point is the source.
            var prev = pathPoints.GetPrevious(a.Start);
            if (prev == null)
            {
                return null;
            }

            return new EdgeSegment(prev, a.Start);
        }
    }
}
