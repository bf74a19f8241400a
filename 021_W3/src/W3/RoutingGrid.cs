// fWp4, the routing grid in the other version's router code, is this RoutingGrid.
global using fWp4 = W3.RoutingGrid;
namespace W3
{
    using zaldaNia.Layout.Router;
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using System;

    /// <summary>This class divides the entire routing space into a grid with the specified start offsets
    /// for the horizontal and vertical axis and steps of the specified size. It allows to snap
    /// segment locations of routes to this grid.
    /// </summary>
    internal sealed class RoutingGrid
    {
        private readonly double originX;
        private readonly double originY;
        private readonly double spacing;

        public RoutingGrid(double originX, double originY, double spacing)
        {
            this.originX = originX;
            this.originY = originY;
            // Spacing is clamped to at least 1, so the divisions in the index methods never divide
            // by zero and a zero or negative spacing still yields a usable grid.
            this.spacing = global::System.Math.Max(1d, spacing);
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public double GetOriginX()
        {
            return this.originX;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public double GetOriginY()
        {
            return this.originY;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public double GetSpacing()
        {
            return this.spacing;
        }

        /// <summary>Tests if the specified interval contains a grid line.</summary>
        internal bool CoversGridLine(zaldaNia.Layout.Router.Interval interval, bool horizontal)
        {
            // An interval bounded by double.MinValue or double.MaxValue is treated as unbounded on
            // that side, so it always counts as covering a grid line.
            if (interval.Minimum == double.MinValue || interval.Maximum == double.MaxValue)
            {
                return true;
            }
            // The line just below the minimum plus one spacing is the first line at or above the
            // minimum; the 1E-06 tolerance lets a line exactly on the maximum count. Example:
            // origin 0, spacing 10, interval [3, 10] gives lower line 0, next line 10, which is
            // covered.
            int index = this.GetLowerLineIndex(interval.Minimum, horizontal);
            return this.GetLineCoordinate(index, horizontal) + this.GetSpacing() <= interval.Maximum + 1E-06;
        }

        /// <summary>Calculates the best snapping level of the specified interval to the grid.</summary>
        internal int GetSnappingLevel(zaldaNia.Layout.Router.Interval interval, bool horizontal, int maxLevel)
        {
            // Unbounded intervals need no subdivision, so level 0 is returned.
            if (interval.Minimum == double.MinValue || interval.Maximum == double.MaxValue)
            {
                return 0;
            }
            // Each level halves the cell between the two grid lines that bracket the interval's
            // minimum. The result is the first level at which the upper end of the sub-cell lies
            // inside the interval, or -1 if maxLevel halvings are not enough. Example: spacing 10,
            // interval [3, 6] gives level 0 upper 10, level 1 upper 5, so level 1.
            int index = this.GetLowerLineIndex(interval.Minimum, horizontal);
            double lower = this.GetLineCoordinate(index, horizontal);
            double upper = lower + this.GetSpacing();
            for (int i = 0; i <= maxLevel; i++)
            {
                if (upper <= interval.Maximum + 1E-06)
                {
                    return i;
                }
                double middle = (lower + upper) / 2d;
                if (middle < interval.Minimum - 1E-06)
                {
                    lower = middle;
                }
                else
                {
                    upper = middle;
                }
            }
            return -1;
        }

        /// <summary>Tests if the specified orthogonal interval contains a grid line.</summary>
        internal bool CoversGridLine(OrthogonalInterval interval)
        {
            return this.CoversGridLine(interval.Range, !interval.Vertical);
        }

        /// <summary>Returns the coordinate of the grid line with the specified index.</summary>
        internal double GetLineCoordinate(int index, bool horizontal)
        {
            // Horizontal selects the x origin; the same spacing is used on both axes.
            return (double)index * this.GetSpacing() + (horizontal ? this.GetOriginX() : this.GetOriginY());
        }

        /// <summary>Returns the index of the last grid line below the specified coordinate.</summary>
        internal int GetLowerLineIndex(double coordinate, bool horizontal)
        {
            double origin = (horizontal ? this.GetOriginX() : this.GetOriginY());
            // Subtracting 1E-06 before the floor and then checking the line coordinate makes the
            // result strictly below the coordinate, even when the coordinate lies exactly on a
            // line. Example: origin 0, spacing 10, coordinate 20 gives index 1, not 2.
            double index = global::System.Math.Floor((coordinate - origin) / this.GetSpacing() - 1E-06);
            if (this.GetLineCoordinate((int)index, horizontal) >= coordinate)
            {
                return (int)(index - 1d);
            }
            return (int)index;
        }

        /// <summary>Returns the index of the first grid line above the specified coordinate.</summary>
        internal int GetUpperLineIndex(double coordinate, bool horizontal)
        {
            double origin = (horizontal ? this.GetOriginX() : this.GetOriginY());
            // This mirrors GetLowerLineIndex, so the returned line is strictly above the
            // coordinate. Coordinate 20 with spacing 10 gives index 3.
            double index = global::System.Math.Ceiling((coordinate - origin) / this.GetSpacing() + 1E-06);
            if (this.GetLineCoordinate((int)index, horizontal) <= coordinate)
            {
                return (int)(index + 1d);
            }
            return (int)index;
        }

        internal OrthogonalInterval GetInnerInterval(OrthogonalInterval orthogonalInterval)
        {
            zaldaNia.Layout.Router.Interval interval = this.GetInnerInterval(orthogonalInterval.Range, !orthogonalInterval.Vertical);
            if (interval == null)
            {
                return null;
            }
            return new OrthogonalInterval(interval, orthogonalInterval.Location, orthogonalInterval.Vertical);
        }

        /// <summary>
        /// Returns the span from the first to the last grid line strictly inside the interval, or
        /// null if there is none. Lines that lie exactly on the ends are excluded because the lower
        /// and upper indices are strict.
        /// </summary>
        internal zaldaNia.Layout.Router.Interval GetInnerInterval(zaldaNia.Layout.Router.Interval interval, bool horizontal)
        {
            int first = this.GetLowerLineIndex(interval.Minimum, horizontal) + 1;
            int last = this.GetUpperLineIndex(interval.Maximum, horizontal) - 1;
            if (last < first)
            {
                return null;
            }
            return new zaldaNia.Layout.Router.Interval(this.GetLineCoordinate(first, horizontal), this.GetLineCoordinate(last, horizontal));
        }

        /// <summary>Snaps the given point to this grid such that the returned point lies within the specified interval.</summary>
        internal double Snap(double value, zaldaNia.Layout.Router.Interval interval, bool horizontal)
        {
            return this.Snap(value, interval, horizontal, 0);
        }

        /// <summary>
        /// Level selects how many times the grid cell is halved. PositiveInfinity means no line at
        /// that level fits the interval, and callers test for exactly that value.
        /// </summary>
        internal double Snap(double value, zaldaNia.Layout.Router.Interval interval, bool horizontal, int level)
        {
            if (this.GetSnappingLevel(interval, horizontal, level) < 0)
            {
                return double.PositiveInfinity;
            }
            // The search starts from the point of the interval nearest to value, so a value
            // outside the interval is snapped to a line near the interval.
            double closest = interval.GetClosest(value);
            int index = this.GetLowerLineIndex(closest, horizontal);
            double lower = this.GetLineCoordinate(index, horizontal);
            double upper = lower + this.GetSpacing();
            for (int i = 0; i < level; i++)
            {
                double middle = (lower + upper) / 2d;
                if (middle >= closest)
                {
                    upper = middle;
                }
                else
                {
                    lower = middle;
                }
            }
            bool lowerIsCloser = global::System.Math.Abs(lower - value) <= global::System.Math.Abs(upper - value);
            double lowerDistance = interval.DistanceTo(lower);
            double upperDistance = interval.DistanceTo(upper);
            // Lower is taken if it is closer to value and lies inside the interval, or if upper is
            // outside and lower is nearer to the interval. Otherwise upper is returned, even when
            // it lies outside.
            if ((lowerIsCloser && lowerDistance < 1E-06) || (upperDistance > 1E-06 && lowerDistance < upperDistance))
            {
                return lower;
            }
            return upper;
        }

        /// <summary>Snaps the given point to this grid such that the returned point lies within the specified interval.</summary>
        internal double Snap(double value, OrthogonalInterval interval)
        {
            return this.Snap(value, interval.Range, !interval.Vertical);
        }

        /// <summary>Returns a string representation of this grid.</summary>
        public override string ToString()
        {
            return "Grid[(" + this.GetOriginX() + ";" + this.GetOriginY() + "); " + this.GetSpacing() + "]";
        }

        /// <summary>Returns the distance between the given point and its snapped location within the specified interval.</summary>
        internal double GetSnapDistance(double value, OrthogonalInterval interval)
        {
            double snapped = this.Snap(value, interval);
            // Infinity from Snap is passed on rather than producing an infinite difference.
            if (snapped != double.PositiveInfinity)
            {
                return global::System.Math.Abs(value - snapped);
            }
            return double.PositiveInfinity;
        }
    }
}
