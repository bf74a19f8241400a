/*
 * A closed range of doubles whose ends can be changed after construction. CreateBoundsRange builds
 * one from a rectangle's horizontal or vertical extent, for example x 10 with width 5 giving 10 to
 * 15.
 */
using zaldaNia.Geometry;

namespace W3
{
    internal sealed class Interval
    {
        private double from;
        private double to;

        internal Interval(double from, double to)
        {
            this.from = from;
            this.to = to;
        }

        internal double From
        {
            get { return from; }
            set { from = value; }
        }

        internal double To
        {
            get { return to; }
            set { to = value; }
        }

        internal bool Intersects(Interval otherRange)
        {
            // Endpoints are inclusive, so ranges that only touch, such as 0 to 5 and 5 to 9,
            // intersect.
            return from <= otherRange.To && to >= otherRange.From;
        }

        internal bool Contains(double x)
        {
            return x >= from && x <= to;
        }

        internal static Interval CreateBoundsRange(RectD bounds, bool horizontal)
        {
            if (horizontal)
            {
                return new Interval(bounds.X, bounds.X + bounds.Width);
            }
            return new Interval(bounds.Y, bounds.Y + bounds.Height);
        }
    }
}
