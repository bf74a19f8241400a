/*
 * Gathers the cells of several routes that share one interval at a segment index.
 * CreateRepresentative must run once the members are in place: it condenses them into one
 * synthetic EdgeSegmentCell and fixes the hash code, which stays zero until then. Equality is by
 * reference, and BundlePair combines the cached hashes.
 */
namespace W3
{
    using zaldaNia.Layout.Router;
    using zaldaNia.Layout;
    using zaldaNia.Utils;
    using System.Collections.Generic;

    /// <summary>A bundle of <see cref="T:W3.EdgeSegmentCell">segment cells</see> which builds up ordering constraints.
    /// </summary>
    internal sealed class SegmentBundle
    {
        /// <summary>
        /// Zero until CreateRepresentative caches the identity hash.
        /// </summary>
        private int hashCode;
        private zaldaNia.Layout.Router.Interval interval;
        /// <summary>
        /// The list passed to the constructor; CreateBundle fills it after constructing the bundle.
        /// </summary>
        private readonly IList<EdgeSegmentCell> members;
        private EdgeSegmentCell representative;

        /// <summary>Initializes a new bundle with the specified interval and members.</summary>
        public SegmentBundle(zaldaNia.Layout.Router.Interval interval, IList<EdgeSegmentCell> members)
        {
            this.SetInterval(interval);
            this.members = members;
        }

        /// <summary>Gets the interval of this bundle.</summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        public zaldaNia.Layout.Router.Interval GetInterval()
        {
            return this.interval;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        private void SetInterval(zaldaNia.Layout.Router.Interval interval)
        {
            this.interval = interval;
        }

        /// <summary>
        /// Replaces only the interval; a representative built earlier keeps the interval it was
        /// created with.
        /// </summary>
        internal void UpdateInterval(zaldaNia.Layout.Router.Interval interval)
        {
            this.SetInterval(interval);
        }

        /// <summary>Gets the members of this bundle.</summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        public IList<EdgeSegmentCell> GetMembers()
        {
            return this.members;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public EdgeSegmentCell GetRepresentative()
        {
            return this.representative;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        private void SetRepresentative(EdgeSegmentCell value)
        {
            this.representative = value;
        }

        /// <summary>
        /// Needs at least one member, because it reads index 0; segment index, direction and
        /// alignment are taken from that first member.
        /// </summary>
        internal void CreateRepresentative()
        {
            EdgeSegmentCell first = this.GetMembers()[0];
            int segmentIndex = first.GetSegmentIndex();
            Direction direction = first.GetDirection();
            CellAlignment alignment = first.GetAuxiliaryInfo();
            bool sameAlignment = true;
            double intervalMin = double.MaxValue;
            double intervalMax = double.MinValue;
            double crossMin = double.MaxValue;
            double crossMax = double.MinValue;
            bool blocked = false;
            IEnumerator<EdgeSegmentCell> enumerator = this.GetMembers().GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    EdgeSegmentCell member = enumerator.Current;
                    blocked |= member.blocked;
                    zaldaNia.Layout.Router.Interval memberInterval = member.GetMinExtension();
                    sameAlignment &= alignment == member.GetAuxiliaryInfo();
                    // Null min extensions are skipped. If every one is null, or they span a single
                    // point, min < max fails and the representative gets no interval.
                    if (memberInterval != null && intervalMin > memberInterval.Minimum)
                    {
                        intervalMin = memberInterval.Minimum;
                    }
                    if (memberInterval != null && intervalMax < memberInterval.Maximum)
                    {
                        intervalMax = memberInterval.Maximum;
                    }
                    // Every member must have a max extension; their combined span, for example
                    // [0,4] and [2,9] giving [0,9], becomes the representative's cross interval.
                    zaldaNia.Layout.Router.Interval crossInterval = member.GetMaxExtension();
                    if (crossMin > crossInterval.Minimum)
                    {
                        crossMin = crossInterval.Minimum;
                    }
                    if (crossMax < crossInterval.Maximum)
                    {
                        crossMax = crossInterval.Maximum;
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
            // The representative has no edge and no borders, and its main interval is the bundle's
            // own.
            this.SetRepresentative(new EdgeSegmentCell(null, segmentIndex, direction, this.GetInterval(), intervalMin < intervalMax ? new zaldaNia.Layout.Router.Interval(intervalMin, intervalMax) : null, new zaldaNia.Layout.Router.Interval(crossMin, crossMax), YList<EdgeCellSegment>.EmptyList));
            this.GetRepresentative().mNiM(this);
            this.GetRepresentative().blocked = blocked;
            // The alignment is copied only when all members agree; otherwise the representative
            // keeps whatever its constructor gave it.
            if (sameAlignment)
            {
                this.GetRepresentative().SetAuxiliaryInfo(alignment);
            }
            // Cached after the representative exists, so the hash stays fixed from then on.
            this.hashCode = base.GetHashCode();
        }

        public override int GetHashCode()
        {
            return this.hashCode;
        }
    }
}
