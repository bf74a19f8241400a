/*
 * Orders edges by the side of their first source port candidate, then by the position of their
 * source ports. GetSideOrder maps a candidate to -1 for left and 1 for right. It maps no
 * candidate, any side, top or bottom to 0. Compare orders by that value first and only falls back
 * to coordinates when two edges share it.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace W3
{
    internal sealed class PortSideEdgeComparer : IComparer<Edge>
    {
        public int Compare(Edge first, Edge second)
        {
            LayoutPortCandidate firstCandidate;
            firstCandidate = PortCandidateSupport.GetFirstSourceCandidate(first);
            LayoutPortCandidate secondCandidate;
            secondCandidate = PortCandidateSupport.GetFirstSourceCandidate(second);
            // Two edges are equal outright only when both lack a candidate; a single missing
            // candidate counts as side 0.
            if (firstCandidate != null || secondCandidate != null)
            {
                int firstSide;
                firstSide = GetSideOrder(firstCandidate);
                int secondSide;
                secondSide = GetSideOrder(secondCandidate);
                if (firstSide != secondSide)
                {
                    return IEnumerableExtensions.Compare(firstSide, secondSide);
                }

                PointD firstLocation;
                firstLocation = first.SourcePortLocation;
                PointD secondLocation;
                secondLocation = second.SourcePortLocation;
                // Edges at side 0, and side edges whose ports differ in x, are ordered by the x of
                // their source ports.
                if (firstSide == 0 || firstLocation.X != secondLocation.X)
                {
                    return IEnumerableExtensions.Compare(firstLocation.X, secondLocation.X);
                }

                // At equal x, left-side ports compare by y as is and right-side ports by negated
                // y, so y 10 against y 30 gives opposite results on the two sides.
                if (firstSide == -1)
                {
                    return IEnumerableExtensions.Compare(firstLocation.Y, secondLocation.Y);
                }

                return -IEnumerableExtensions.Compare(firstLocation.Y, secondLocation.Y);
            }

            return 0;
        }

        private int GetSideOrder(LayoutPortCandidate candidate)
        {
            // A candidate that is on the top or bottom counts as 0 even if it is also on the left
            // or right, because those checks come first.
            if (candidate == null || candidate.IsOnAnySide() || candidate.IsOnSide(PortSides.Top) || candidate.IsOnSide(PortSides.Bottom))
            {
                return 0;
            }

            if (candidate.IsOnSide(PortSides.Right))
            {
                return 1;
            }

            if (candidate.IsOnSide(PortSides.Left))
            {
                return -1;
            }

            return 0;
        }
    }
}
