/*
 * Extends HWfr with the data bundling needs: the edge it was built for, an optional list of border
 * segments, a weight, a bundle reference, and blocked and marked flags. The constructor that takes
 * borders sets blocked when any border is marked. The overrides of aNie and mNiM pass their
 * argument on to every border after the base call, so the borders follow the cell. SegmentBundle
 * creates its representative through the first constructor with a null edge and an empty border
 * list, then copies the members' combined blocked flag into it.
 */
namespace W3
{
    using YWA8;
    using zaldaNia.Layout.Router;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using System.Collections.Generic;

    /// <summary>An orthogonal cell of an edge segment that may be assigned to a
    /// <see cref="T:W3.SegmentBundle">bundle</see>, which holds ordering constraints.
    /// </summary>
    internal sealed class EdgeSegmentCell : HWfr
    {
        /// <summary>
        /// Null when the cell was built from a LineSegment; the forwarding overrides then only make
        /// the base call.
        /// </summary>
        private readonly IList<EdgeCellSegment> borders;
        private double weight;
        private SegmentBundle bundle;
        /// <summary>
        /// Written directly by SegmentBundle, which ORs it over all members into its
        /// representative.
        /// </summary>
        internal bool blocked;
        private readonly Edge edge;
        private bool marked;

        public EdgeSegmentCell(Edge edge, int enterSegmentIndex, Direction direction, zaldaNia.Layout.Router.Interval main, zaldaNia.Layout.Router.Interval interval, zaldaNia.Layout.Router.Interval cross, IList<EdgeCellSegment> borders) : base(edge, enterSegmentIndex, direction, main, interval, cross)
        {
            this.edge = edge;
            this.borders = borders;
            if (borders != null)
            {
                IEnumerator<EdgeCellSegment> enumerator = borders.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EdgeCellSegment border = enumerator.Current;
                        // One border with Marked set marks the whole cell as blocked.
                        if (!border.Marked)
                        {
                            continue;
                        }
                        this.blocked = true;
                        break;
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Leaves borders null and blocked false.
        /// </summary>
        public EdgeSegmentCell(Edge edge, int enterSegmentIndex, LineSegment cellVisualization) : base(edge, enterSegmentIndex, cellVisualization)
        {
            this.edge = edge;
        }

        /// <summary>Gets the modeled edge of this cell.</summary>
        ///
        /// <returns>
        /// <see langword="null">null</see>, if the cell was not created for an edge.
        /// Otherwise, the edge of this cell.</returns>
        [global::System.Runtime.CompilerServices.SpecialName]
        public Edge GetEdge()
        {
            return this.edge;
        }

        internal SegmentBundle GetBundle()
        {
            return this.bundle;
        }

        internal void SetBundle(SegmentBundle bundle)
        {
            this.bundle = bundle;
        }

        /// <summary>
        /// After the base class has handled the interval, every border receives the same interval.
        /// </summary>
        internal override void aNie(zaldaNia.Layout.Router.Interval interval)
        {
            base.aNie(interval);
            if (this.borders != null)
            {
                IEnumerator<EdgeCellSegment> enumerator = this.borders.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EdgeCellSegment border = enumerator.Current;
                        border.aNie(interval);
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Needs a cell built with a border list; with the LineSegment constructor, borders is
        /// null.
        /// </summary>
        public int GetBorderCount()
        {
            return this.borders.Count;
        }

        public EdgeCellSegment GetBorder(int index)
        {
            return this.borders[index];
        }

        /// <summary>
        /// CreateBundle and CreateRepresentative call this; after the base call, every border
        /// receives the same bundle.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        public override void mNiM(SegmentBundle bundle)
        {
            base.mNiM(bundle);
            if (this.borders != null)
            {
                IEnumerator<EdgeCellSegment> enumerator = this.borders.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EdgeCellSegment border = enumerator.Current;
                        border.mNiM(bundle);
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
        }

        internal double GetWeight()
        {
            return this.weight;
        }

        internal void SetWeight(double weight)
        {
            this.weight = weight;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsMarked()
        {
            return this.marked;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public void SetMarked(bool value)
        {
            this.marked = value;
        }
    }
}
