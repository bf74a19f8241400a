/*
 * Holds segments in a linked list and sums their weights; ConnectAll pairs every segment of one
 * group with every segment of another through a SegmentConnector, passing the same value for each
 * pair.
 */
using zaldaNia.Utils;
using W3;

namespace W3
{
    /// <summary>
    ///     Represents a set of {@link W3.Segment}s as one unit.
    /// </summary>
    internal class SegmentGroup
    {
        private readonly YList<Segment> segments;

        public SegmentGroup()
        {
            segments = new YList<Segment>();
        }

        public SegmentGroup(Segment segment) : this()
        {
            Add(segment);
        }

        public void Add(Segment segment)
        {
            segments.Add(segment);
        }

        /// <summary>
        /// Walks the list cell by cell from FirstCell and adds each segment's GetWeight; an empty
        /// group gives 0.
        /// </summary>
        public double GetTotalWeight()
        {
            double total = 0;
            for (var cell = segments.FirstCell;
                cell != null;
                cell = cell.Next)
            {
                var segment = cell.Info;
                total += segment.GetWeight();
            }

            return total;
        }

        /// <summary>
        /// Returns the group's own list, so changes made through it change the group.
        /// </summary>
        public YList<Segment> GetSegments()
        {
            return segments;
        }

        public Segment GetFirst()
        {
            return GetSegments().First;
        }


        /**
         * Connects every segment of the first set with every segment of the second set.
         */
        public static void ConnectAll(SegmentConnector connector, SegmentGroup first, SegmentGroup second, int value)
        {
            // Calls Connect once for each pair, running through the whole second group for each
            // segment of the first; groups of 2 and 3 segments give 6 calls.
            foreach (var segment in
                     first.GetSegments())
            {
                foreach (var other in
                         second.GetSegments())
                {
                    connector.Connect(segment, other, value);
                }
            }
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            foreach (var segment in
                     GetSegments())
            {
                // Each segment is followed by two spaces, so a non-empty result ends with trailing
                // spaces.
                stringBuilder.Append(segment + "  ");
            }

            return stringBuilder.ToString();
        }
    }
}
