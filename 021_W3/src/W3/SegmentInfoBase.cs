/*
 * Models one axis-parallel segment of a routed edge path: its direction, its coordinate across the
 * segment axis (the location), the span it must and may cover along that axis, and the range its
 * location may take. A subclass builds each instance in one of two ways: free, with a location
 * range still to be resolved, or already fixed, with every value read from a concrete line
 * segment. A free segment is placed by calling SetLocation once, which also fixes it. Assigning a
 * segment bundle replaces the location range with the bundle's interval.
 */
using System;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.Graph;
namespace W3
{
    internal abstract class SegmentInfoBase
    {
        /// <summary>
        /// Tolerance for comparing coordinates, used both to classify segments as vertical and to
        /// accept locations slightly outside the range.
        /// </summary>
        private const double Epsilon = 1e-06;

        private double location;
        private bool preFixed;
        private readonly Direction direction;
        private readonly SegmentKey key;
        private SegmentBundle adjustmentInfo;
        private zaldaNia.Layout.Router.Interval minExtension;
        private readonly zaldaNia.Layout.Router.Interval maxExtension;
        private zaldaNia.Layout.Router.Interval locationRange;
        private CellAlignment auxiliaryInfo;
        private bool isFixed;

        public override string ToString()
        {
            // Owners that are not edges are reported as grouped segments.
            object? o = key.Owner;
            Edge edge = o is Edge ? (Edge)o : null;
            return "SegmentInfo{" +
                   (edge != null ? "edge=" + edge.Source.Index + "->" + edge.Target.Index : "grouped Segment") +
                   ", segmentIndex=" + GetSegmentIndex() +
                   ", direction=" + direction +
                   ", location range=" + GetLocationRange() +
                   ", min extension=" + GetMinExtension() +
                   ", max extension=" + GetMaxExtension() + "}";
        }

        internal static double GetSegmentLocation(LineSegment ls)
        {
            // For a vertical segment the location is its X, otherwise its Y; for example
            // (3,1)-(3,7) gives 3 and (1,4)-(9,4) gives 4.
            PointD start = ls.FirstEndPoint;
            if (System.Math.Abs(start.X - ls.SecondEndPoint.X) < Epsilon)
            {
                return start.X;
            }

            return start.Y;
        }

        internal static zaldaNia.Layout.Router.Interval GetSegmentExtension(LineSegment ls)
        {
            // The extension is the span along the segment axis, kept in endpoint order;
            // (3,7)-(3,1) gives the interval from 7 to 1 as passed to the constructor.
            PointD start = ls.FirstEndPoint;
            PointD end = ls.SecondEndPoint;

            if (System.Math.Abs(start.X - end.X) < Epsilon)
            {
                return new zaldaNia.Layout.Router.Interval(start.Y, end.Y);
            }

            return new zaldaNia.Layout.Router.Interval(start.X, end.X);
        }

        internal static Direction GetSegmentDirection(LineSegment
            ls)
        {
            PointD start = ls.FirstEndPoint;
            PointD end = ls.SecondEndPoint;
            // X is tested before Y, so a segment that differs in both coordinates is reported as
            // Left or Right. Y growing means Down. A segment whose endpoints coincide within
            // Epsilon matches no case and throws.
            if (start.X > end.X + Epsilon)
            {
                return Direction.Left;
            }
            if (start.X + Epsilon < end.X)
            {
                return Direction.Right;
            }
            if (start.Y > end.Y + Epsilon)
            {
                return Direction.Up;
            }
            if (start.Y + Epsilon < end.Y)
            {
                return Direction.Down;
            }

            throw new System.Exception("could not determine direction for segment " + ls);
        }

        protected SegmentInfoBase(object o, int i, Direction d, zaldaNia.Layout.Router.Interval locRange, zaldaNia.Layout.Router.Interval minExtension,
            zaldaNia.Layout.Router.Interval maxExtension)
        {
            // The location is not set here and stays at its default until SetLocation is called;
            // the segment starts unfixed.
            direction = d;
            key = new SegmentKey(o, i);
            SetFixed(false);
            preFixed = false;
            StoreLocationRange(locRange);
            StoreMinExtension(minExtension);
            this.maxExtension = maxExtension;
        }

        protected SegmentInfoBase(object o, int i, LineSegment ls)
        {
            // A segment built from real geometry is fixed at once, with a one-point location range
            // at its own coordinate and equal min and max extensions.
            direction = GetSegmentDirection(ls);
            key = new SegmentKey(o, i);
            location = GetSegmentLocation(ls);
            StoreLocationRange(new zaldaNia.Layout.Router.Interval(location, location));
            StoreMinExtension(maxExtension = GetSegmentExtension(ls));
            SetFixed(true);
            preFixed = true;
        }

        public zaldaNia.Layout.Router.Interval GetMinExtension()
        {
            return minExtension;
        }

        private void StoreMinExtension(zaldaNia.Layout.Router.Interval i)
        {
            minExtension = i;
        }

        internal void SetMinExtension(zaldaNia.Layout.Router.Interval i)
        {
            StoreMinExtension(i);
        }

        public zaldaNia.Layout.Router.Interval GetMaxExtension()
        {
            return maxExtension;
        }

        public zaldaNia.Layout.Router.Interval GetLocationRange()
        {
            return locationRange;
        }

        private void StoreLocationRange(zaldaNia.Layout.Router.Interval i)
        {
            locationRange = i;
        }

        internal virtual void SetLocationRange(zaldaNia.Layout.Router.Interval i)
        {
            StoreLocationRange(i);
        }

        public CellAlignment GetAuxiliaryInfo()
        {
            return auxiliaryInfo;
        }

        public void SetAuxiliaryInfo(CellAlignment a)
        {
            auxiliaryInfo = a;
        }

        public double GetLocation()
        {
            return location;
        }

        /// <summary>
        /// Only an unfixed segment can be placed, and placing it fixes it, so a second call throws.
        /// A value up to Epsilon outside the range is accepted as given and not clamped.
        /// </summary>
        public void SetLocation(double d)
        {
            if (IsFixed())
            {
                throw new System.InvalidOperationException("try to change location for a fixed segment");
            }

            if (GetLocationRange().Minimum - Epsilon > d || GetLocationRange().Maximum + Epsilon < d)
            {
                throw new System.ArgumentException("location " + d + " does not lie in location range " + GetLocationRange() +
                                                   "!");
            }

            location = d;
            SetFixed(true);
        }

        public bool IsFixed()
        {
            return isFixed;
        }

        private void SetFixed(bool b)
        {
            isFixed = b;
        }

        /// <summary>
        /// The pre-fixed flag records that the segment was fixed at construction, apart from being
        /// placed later; only SetPreFixed changes it afterwards.
        /// </summary>
        internal bool IsPreFixed()
        {
            return preFixed;
        }

        internal void SetPreFixed(bool b)
        {
            preFixed = b;
        }

        public bool IsVertical()
        {
            return KPz.wO7(direction);
        }

        public virtual Direction GetDirection()
        {
            return direction;
        }

        public int GetSegmentIndex()
        {
            return key.Index;
        }

        /// <summary>
        /// The index is part of the key used by SegmentKey equality and hashing, so changing it
        /// changes which keys compare equal.
        /// </summary>
        internal void SetSegmentIndex(int i)
        {
            key.Index = i;
        }

        public virtual SegmentBundle GetAdjustmentInfo()
        {
            return adjustmentInfo;
        }

        public virtual void SetAdjustmentInfo(SegmentBundle
            segAdjInfo)
        {
            // A null bundle throws when its interval is read, after the field has already been
            // set. Otherwise the bundle's interval overwrites any earlier location range.
            adjustmentInfo = segAdjInfo;
            StoreLocationRange(segAdjInfo.GetInterval());
        }

        /// <summary>
        /// Identifies a segment by its owner and its position within that owner; two keys are equal
        /// when both index and owner match, and two null owners count as equal.
        /// </summary>
        private class SegmentKey
        {
            internal readonly object Owner;
            internal int Index;

            internal SegmentKey(object o, int i)
            {
                Owner = o;
                Index = i;
            }

            public override bool Equals(object? o)
            {
                if (this == o)
                {
                    return true;
                }

                if (o == null || GetType() != o.GetType())
                {
                    return false;
                }

                SegmentKey other = (SegmentKey)o;

                if (Index != other.Index)
                {
                    return false;
                }

                if (Owner != null ? !Owner.Equals(other.Owner) : other.Owner != null)
                {
                    return false;
                }

                return true;
            }

            public override int GetHashCode()
            {
                // Hashes the same two fields that Equals compares, so equal keys get equal hash
                // codes.
                return System.HashCode.Combine(Owner, Index);
            }
        }
    }
}
