/*
 * Groups edge segments that share one orientation into a channel. The constructor seeds the
 * channel from its first segment, and AddSegment and Merge then grow it. Each growth step widens
 * two intervals through Interval.CalculateUnion: the width interval joins the segments' location
 * ranges and the length interval joins their maximum extensions. It also raises the largest
 * segment weight. GetBounds turns the two intervals into a rectangle, and callers can store
 * per-segment offsets, attach SegmentBundle entries and keep a visited flag.
 */
using System;
using zaldaNia.Geometry;
using W3;
using System.Text;
using zaldaNia.Layout.Router;

namespace W3{
    internal sealed class Channel{
        /// <summary>
        /// No method in this class reads the flag; callers set and check it through SetVisited and
        /// IsVisited.
        /// </summary>
        private bool visited;
        private readonly ArrayList<EdgeSegmentCell> segments = null!;
        private readonly Myk<EdgeSegmentCell, double> segmentOffsets = null!;
        private readonly ArrayList<SegmentBundle> entries = null!;
        /// <summary>
        /// Holds the largest GetWeight() of all added or merged segments; if weights 3 and then 1
        /// are added, it stays 3.
        /// </summary>
        internal double maxSegmentWeight;
        private zaldaNia.Layout.Router.Interval? widthInterval;
        private zaldaNia.Layout.Router.Interval? lengthInterval;
        private readonly bool vertical;

        public Channel(EdgeSegmentCell segment){
            // The weight is set before AddSegment runs, so AddSegment's Math.Max compares the
            // first segment's weight with itself and leaves it unchanged.
            maxSegmentWeight = segment.GetWeight();
            segments = new ArrayList<EdgeSegmentCell>();
            segmentOffsets = new Myk<EdgeSegmentCell, double>();
            // The orientation must be assigned before AddSegment, because AddSegment checks each
            // segment against IsVertical().
            vertical = segment.IsVertical();
            AddSegment(segment);
            entries = new ArrayList<SegmentBundle>();
        }

        public void AddSegment(EdgeSegmentCell segment){
            // A segment whose orientation differs from the channel's throws, and the message names
            // the orientation the channel expects.
            if (segment.IsVertical() != IsVertical()){
                throw new ArgumentException("segment is not " + (IsVertical()
                    ? "vertical!"
                    : "horizontal!"));
            }

            segments.Append(segment);
            maxSegmentWeight = Math.Max(maxSegmentWeight, segment.GetWeight());
            // The width interval is null only while the channel has no segments, so the first
            // segment sets both intervals directly and later segments widen them by union.
            if (GetWidthInterval() != null){
                SetWidthInterval(zaldaNia.Layout.Router.Interval.CalculateUnion(GetWidthInterval()!, segment.GetLocationRange()));
                SetLengthInterval(zaldaNia.Layout.Router.Interval.CalculateUnion(GetLengthInterval()!, segment.GetMaxExtension()));
            } else{
                SetWidthInterval(segment.GetLocationRange());
                SetLengthInterval(segment.GetMaxExtension());
            }
        }

        public zaldaNia.Layout.Router.Interval? GetWidthInterval(){
            return widthInterval;
        }

        private void SetWidthInterval(zaldaNia.Layout.Router.Interval? interval){
            widthInterval = interval;
        }

        public zaldaNia.Layout.Router.Interval? GetLengthInterval(){
            return lengthInterval;
        }

        private void SetLengthInterval(zaldaNia.Layout.Router.Interval? interval){
            lengthInterval = interval;
        }

        public int SegmentCount(){
            return segments.Size();
        }

        public bool IsVertical(){
            return vertical;
        }

        internal ArrayList<EdgeSegmentCell> GetSegments(){
            return segments;
        }

        public EdgeSegmentCell GetSegment(int index){
            return segments.Get(index);
        }

        public int EntryCount(){
            return entries.Size();
        }

        public void AddEntry(SegmentBundle entry){
            entries.Append(entry);
        }

        public SegmentBundle GetEntry(int index){
            return entries.Get(index);
        }

        internal bool IsVisited(){
            return visited;
        }

        internal void SetVisited(bool value){
            visited = value;
        }

        public double GetSegmentOffset(EdgeSegmentCell segment){
            // Offsets are stored per segment through the Myk indexer; reading one uses whatever
            // was last stored with SetSegmentOffset for that segment.
            return segmentOffsets[segment];
        }

        public void SetSegmentOffset(EdgeSegmentCell segment, double offset){
            segmentOffsets[segment] = offset;
        }

        public RectD GetBounds(){
            // For a vertical channel the width interval is passed first and the length interval
            // second; a horizontal channel swaps them.
            return zaldaNia.Layout.Router.Interval.CalculateSpanningRectangle(IsVertical()
                ? GetWidthInterval()!
                : GetLengthInterval()!, IsVertical()
                ? GetLengthInterval()!
                : GetWidthInterval()!);
        }

        internal void Merge(Channel other){
            // Returning early on self-merge keeps a channel from appending its own segments to
            // itself.
            if (other == this){
                return;
            }

            if (IsVertical() != other.IsVertical()){
                throw new InvalidOperationException("cannot splice channels!");
            }

            // Only the segments, the maximum weight and the two intervals are combined; the other
            // channel's entries and segment offsets are not copied.
            segments.AppendAll(other.segments);
            maxSegmentWeight = Math.Max(maxSegmentWeight, other.maxSegmentWeight);
            // Both channels got intervals from their first segment in the constructor, so the
            // non-null assertions hold here.
            SetWidthInterval(zaldaNia.Layout.Router.Interval.CalculateUnion(GetWidthInterval()!, other.GetWidthInterval()!));
            SetLengthInterval(zaldaNia.Layout.Router.Interval.CalculateUnion(GetLengthInterval()!, other.GetLengthInterval()!));
        }

        public override string ToString(){
            var stringBuilder = new StringBuilder();
            // Each segment is written on its own line, indented by one tab.
            for (var i = 0; i < segments.Size(); i++){
                var value = segments.Get(i);
                stringBuilder.Append('\n');
                stringBuilder.Append('\t');
                stringBuilder.Append(value);
            }

            return "Channel{isVertical=" + IsVertical() + ", width=" + GetWidthInterval() + ", length=" + GetLengthInterval() + ", segments=" +
                   stringBuilder + "}";
        }
    }
}
