/*
 * Orders nodes largest first by squared diagonal, width² + height², which avoids a square root.
 * Equal values are passed to bgof's comparer when it exists. Example: 3×4 and 5×0 both give 25 and
 * tie.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
    internal class NodeSizeComparer : NodeComparerBase<Node>
    {
        public override int Compare(Node first, Node second)
        {
            if (first == null || second == null)
            {
                // Null nodes are handled by CompareNulls before any Layout access.
                return IEnumerableExtensions.CompareNulls<Node>(first, second);
            }
            SizeD firstSize = new SizeD(first.Layout.Width, first.Layout.Height);
            SizeD secondSize = new SizeD(second.Layout.Width, second.Layout.Height);
            double difference = firstSize.Height * firstSize.Height + firstSize.Width * firstSize.Width - (secondSize.Height * secondSize.Height + secondSize.Width * secondSize.Width);
            if (difference > 0.0)
            {
                // A larger first node returns -1 and sorts earlier, which gives descending order.
                return -1;
            }
            if (difference < 0.0)
            {
                return 1;
            }
            if (base.bgof() != null)
            {
                return base.bgof().Compare(first, second);
            }
            return 0;
        }
    }
}
