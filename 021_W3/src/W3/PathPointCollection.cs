using System.Collections;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Utils;

#nullable enable
namespace W3
{
    /// <summary>
    /// Collection that contains all the points of the path of an edge
    /// (including source and target point).
    /// </summary>
    /// <seealso cref="ILinkedItemEnumerable{T}" />
    internal sealed class PathPointCollection :
        ILinkedItemEnumerable<zaldaNia.Layout.Graph.EdgePathPoint>,
        IReadOnlyList<zaldaNia.Layout.Graph.EdgePathPoint>,
        INavigableSequence<zaldaNia.Layout.Graph.EdgePathPoint>
    {
        private readonly zaldaNia.Layout.Graph.Edge edge;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="edge">The associated edge.</param>
        public PathPointCollection(zaldaNia.Layout.Graph.Edge edge)
        {
            this.edge = edge;
        }

        /// <inheritdoc />
        public zaldaNia.Layout.Graph.EdgePathPoint? this[int index]
        {
            get
            {
                // An index out of range returns null instead of throwing.
                if (index < 0 || index >= Count)
                {
                    return null;
                }

                // retrieve list of real bends
                var bends = edge.auxData.bends;
                if (index == 0)
                {
                    return First;
                }
                else if (index == bends.Count + 1)
                {
                    return Last;
                }
                else
                {
                    // Path index 1 is the first bend, so the bend list is read at index - 1.
                    return new zaldaNia.Layout.Graph.EdgePathPoint(edge, bends[index - 1]);
                }
            }
        }

        /// <inheritdoc />
        public ICursor<zaldaNia.Layout.Graph.EdgePathPoint> GetCursor()
        {
            return new LinkedCursor<zaldaNia.Layout.Graph.EdgePathPoint>(this);
        }

        /// <inheritdoc />
        public IEnumerator<zaldaNia.Layout.Graph.EdgePathPoint> GetEnumerator()
        {
            return new LinkedEnumerator<zaldaNia.Layout.Graph.EdgePathPoint>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Count is the two end points plus the bend points, and equals the bend count + 2.
        /// </summary>
        public int Count => edge.auxData.bends.Count + 2;

        /// <inheritdoc />
        [NotNull]
        public zaldaNia.Layout.Graph.EdgePathPoint First => new zaldaNia.Layout.Graph.EdgePathPoint(edge, true);

        /// <inheritdoc />
        [NotNull]
        public zaldaNia.Layout.Graph.EdgePathPoint Last => new zaldaNia.Layout.Graph.EdgePathPoint(edge, false);


        public bool Contains(zaldaNia.Layout.Graph.EdgePathPoint? a)
        {
            // Only the owner is checked, so any point of this edge counts as contained. A null
            // argument returns false.
            return ReferenceEquals(a?.Owner, edge);
        }

        public zaldaNia.Layout.Graph.EdgePathPoint? GetNext(zaldaNia.Layout.Graph.EdgePathPoint a)
        {
            if (a.IsLast)
            {
                return null;
            }

            if (a.IsFirst)
            {
                // With no first bend, the source's successor is the target point.
                if (edge.auxData.bends.First == null)
                {
                    return Last;
                }

                return new zaldaNia.Layout.Graph.EdgePathPoint(edge, edge.auxData.bends.First);
            }

            // A bend with no following bend is followed by the target point.
            if (a.bend.NextItem is zaldaNia.Layout.Graph.Bend next)
            {
                return new zaldaNia.Layout.Graph.EdgePathPoint(edge, next);
            }

            return Last;
        }

        public zaldaNia.Layout.Graph.EdgePathPoint? GetPrevious(zaldaNia.Layout.Graph.EdgePathPoint a)
        {
            if (a.IsFirst)
            {
                return null;
            }

            if (a.IsLast)
            {
                // With no last bend, the target's predecessor is the source point.
                if (edge.auxData.bends.Last == null)
                {
                    return First;
                }

                return new zaldaNia.Layout.Graph.EdgePathPoint(edge, edge.auxData.bends.Last);
            }

            if (a.bend.PreviousItem is zaldaNia.Layout.Graph.Bend previous)
            {
                return new zaldaNia.Layout.Graph.EdgePathPoint(edge, previous);
            }

            return First;
        }
    }
}
