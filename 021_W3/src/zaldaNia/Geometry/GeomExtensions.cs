using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.GraphML;

// ReSharper disable once CheckNamespace
namespace zaldaNia.Geometry
{
    /// <summary>
    /// Provides a static collection of helper methods for the manipulation and computation of points.
    /// </summary>
    public static class PointExtensions
    {
        /// <summary>
        /// Creates a structure with the same coordinates as this one.
        /// </summary>
        /// <returns>A new instance representing the same point position.</returns>
        public static PointD ToPointD([NotNull] this IPoint point)
        {
            // Copies the current coordinates, so later changes to a mutable source do not affect
            // the result.
            return new PointD(point.X, point.Y);
        }

        /// <summary>
        /// Calculates the distance to the given point.
        /// </summary>
        /// <param name="point1">The point.</param>
        /// <param name="point2">The other point.</param>
        /// <returns>The distance between the points.</returns>
        public static double DistanceTo([NotNull] this IPoint point1, [NotNull] IPoint point2)
        {
            double num = point1.X - point2.X, y = point1.Y - point2.Y;
            return Math.Sqrt(num * num + y * y);
        }

        /// <summary>
        /// Sets the position of the given point to the specified coordinates.
        /// </summary>
        /// <param name="point">The point.</param>
        /// <param name="x">The x coordinate to set.</param>
        /// <param name="y">The y coordinate to set.</param>
        public static void SetLocation([NotNull] this IMutablePoint point, double x, double y)
        {
            // X is set before Y. An observer of a mutable point may see the new X together with
            // the old Y.
            point.X = x;
            point.Y = y;
        }

        /// <summary>
        /// Sets the position of the given point to the specified location.
        /// </summary>
        /// <param name="point">The point.</param>
        /// <param name="location">The point with the desired coordinates.</param>
        public static void SetLocation([NotNull] this IMutablePoint point, [NotNull] IPoint location)
        {
            point.X = location.X;
            point.Y = location.Y;
        }
    }

    /// <summary>
    /// Provides a collection of helper methods for the manipulation of a rectangle's shape
    /// and location. Additional methods for querying the shape's properties are also available.
    /// </summary>
    /// <seealso cref="RectD"/>
    public static class RectangleExtensions
    {
        /// <summary>
        /// Gets the size of the rectangle.
        /// </summary>
        /// <returns>The width and height of the rectangle.</returns>
        public static SizeD GetSize([NotNull] this IRectangle rectangle)
        {
            return new SizeD(rectangle.Width, rectangle.Height);
        }

        /// <summary>
        /// Determines whether this rectangle contains the specified point.
        /// </summary>
        /// <param name="rectangle">The rectangle.</param>
        /// <param name="point">The point to check for containment.</param>
        /// <param name="eps">Optional epsilon around the border of the rectangle.</param>
        public static bool Contains([NotNull] this IRectangle rectangle, [NotNull] IPoint point, double eps = 0.0)
        {
            // A nonzero eps, including a negative one, uses the epsilon version of the test.
            if (eps != 0)
                return RectD.Contains(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, point.X, point.Y, eps);
            return RectD.Contains(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, point.X, point.Y);
        }

        /// <summary>
        /// Determines whether this rectangle contains the given other rectangle.
        /// </summary>
        public static bool Contains([NotNull] this IRectangle rectangle, [NotNull] IRectangle other, double eps = 0.0)
        {
            // An empty rectangle never contains, and is never contained by, another rectangle.
            if (rectangle.IsEmpty() || other.IsEmpty())
            {
                return false;
            }
            // Grows the outer rectangle by eps on every side. For example, x = 0, width = 10 and
            // eps = 1 give x = -1 and width = 12.
            if (eps != 0)
                return RectD.Contains(rectangle.X - eps, rectangle.Y - eps,
                    rectangle.Width + 2.0 * eps, rectangle.Height + 2.0 * eps, other.X, other.Y, other.Width, other.Height);
            return RectD.Contains(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, other.X, other.Y, other.Width, other.Height);
        }

        /// <summary>
        /// Returns a <see cref="RectD" /> that is equivalent to this instance.
        /// </summary>
        /// <returns>A new rectangle that is equivalent and independent of this instance.</returns>
        public static RectD ToRectD([NotNull] this IRectangle rectangle)
        {
            return new RectD(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        /// <summary>
        /// Gets the maximum X-coordinate of the rectangle.
        /// </summary>
        /// <returns>The maximum X-coordinate of its corners.</returns>
        public static double GetMaxX([NotNull] this IRectangle rectangle)
        {
            double w = rectangle.Width;
            // An infinite width gives an infinite maximum, so it is not summed with X.
            if (double.IsPositiveInfinity(w))
            {
                return double.PositiveInfinity;
            }
            // A width of zero or less is treated as zero, so the maximum never falls below X.
            return w > 0.0 ? rectangle.X + w : rectangle.X;
        }

        /// <summary>
        /// Gets the maximum Y-coordinate of the rectangle.
        /// </summary>
        /// <returns>The maximum Y-coordinate of its corners.</returns>
        public static double GetMaxY([NotNull] this IRectangle rectangle)
        {
            double h = rectangle.Height;
            if (double.IsPositiveInfinity(h))
            {
                return double.PositiveInfinity;
            }
            return h > 0.0 ? rectangle.Y + h : rectangle.Y;
        }

        /// <summary>
        /// The top-left corner.
        /// </summary>
        /// <returns>A <see cref="PointD"/> with the top-left coordinates of the rectangle.</returns>
        public static PointD GetTopLeft([NotNull] this IRectangle rectangle)
        {
            return new PointD(rectangle.X, rectangle.Y);
        }

        /// <summary>
        /// The bottom-left corner.
        /// </summary>
        /// <returns>A <see cref="PointD"/> with the bottom-left coordinates of the rectangle.</returns>
        public static PointD GetBottomLeft([NotNull] this IRectangle rectangle)
        {
            return new PointD(rectangle.X, rectangle.GetMaxY());
        }

        /// <summary>
        /// The top-right corner.
        /// </summary>
        /// <returns>A <see cref="PointD"/> with the top-right coordinates of the rectangle.</returns>
        public static PointD GetTopRight([NotNull] this IRectangle rectangle)
        {
            return new PointD(rectangle.GetMaxX(), rectangle.Y);
        }

        /// <summary>
        /// The bottom-right corner.
        /// </summary>
        /// <returns>A <see cref="PointD"/> with the bottom-right coordinates of the rectangle.</returns>
        public static PointD GetBottomRight([NotNull] this IRectangle rectangle)
        {
            return new PointD(rectangle.GetMaxX(), rectangle.GetMaxY());
        }

        /// <summary>
        /// Gets the center of the rectangle.
        /// </summary>
        /// <returns>A <see cref="PointD"/> that specifies the center of the rectangle.</returns>
        public static PointD GetCenter([NotNull] this IRectangle rectangle)
        {
            return new PointD(rectangle.GetCenterX(), rectangle.GetCenterY());
        }

        /// <summary>
        /// Gets the X-coordinate of the center of the rectangle.
        /// </summary>
        /// <returns>The X-coordinate of the center of the rectangle.</returns>
        public static double GetCenterX([NotNull] this IRectangle rectangle)
        {
            double w = rectangle.Width;
            if (double.IsPositiveInfinity(w))
            {
                // Adding negative infinity to positive infinity has no center, so the result is
                // NaN. Otherwise an infinite width gives an infinite center.
                return double.IsNegativeInfinity(rectangle.X) ? double.NaN : double.PositiveInfinity;
            }
            // For example, X = 10 and width = 4 give a center of 12. A width of zero or less
            // yields X itself.
            return w > 0.0 ? rectangle.X + w * 0.5 : rectangle.X;
        }

        /// <summary>
        /// Gets the Y-coordinate of the center of the rectangle.
        /// </summary>
        /// <returns>The Y-coordinate of the center of the rectangle.</returns>
        public static double GetCenterY([NotNull] this IRectangle rectangle)
        {
            double h = rectangle.Height;
            if (double.IsPositiveInfinity(h))
            {
                return double.IsNegativeInfinity(rectangle.Y) ? double.NaN : double.PositiveInfinity;
            }
            return h > 0.0 ? rectangle.Y + h * 0.5 : rectangle.Y;
        }

        /// <summary>
        /// Sets the location of this rectangle to the specified location.
        /// The location specifies the top-left corner of the rectangle.
        /// </summary>
        public static void SetLocation([NotNull] this IMutableRectangle rectangle,
            double x, double y)
        {
            rectangle.X = x;
            rectangle.Y = y;
        }

        /// <summary>
        /// Sets the location of this rectangle to the specified location.
        /// The location specifies the top-left corner of the rectangle.
        /// </summary>
        public static void SetLocation([NotNull] this IMutableRectangle rectangle, [NotNull] IPoint location)
        {
            rectangle.X = location.X;
            rectangle.Y = location.Y;
        }

        /// <summary>
        /// Sets the x-,y-coordinates and the width and height of this rectangle to the given values.
        /// </summary>
        public static void SetShape([NotNull] this IMutableRectangle rectangle, double x, double y, double width, double height)
        {
            rectangle.X = x;
            rectangle.Y = y;
            rectangle.Width = width;
            rectangle.Height = height;
        }

        /// <summary>
        /// Sets the bounds of this rectangle to match the specified rectangle.
        /// </summary>
        public static void SetShape([NotNull] this IMutableRectangle rectangle, [NotNull] IRectangle newRectangle)
        {
            rectangle.X = newRectangle.X;
            rectangle.Y = newRectangle.Y;
            rectangle.Width = newRectangle.Width;
            rectangle.Height = newRectangle.Height;
        }

        /// <summary>
        /// Sets the location and size of this rectangle.
        /// </summary>
        public static void SetShape([NotNull] this IMutableRectangle rectangle, [NotNull] IPoint position, [NotNull] ISize size)
        {
            rectangle.X = position.X;
            rectangle.Y = position.Y;
            rectangle.Width = size.Width;
            rectangle.Height = size.Height;
        }

        /// <summary>
        /// Sets the location of this rectangle to the specified location.
        /// The specified location will be the center of this rectangle.
        /// </summary>
        public static void SetCenter([NotNull] this IMutableRectangle rectangle, PointD center)
        {
            // Empty or infinite rectangles have no defined half size, so their top-left corner is
            // placed at the center instead.
            if (rectangle.IsEmpty() ||
                double.IsPositiveInfinity(rectangle.Width) || double.IsPositiveInfinity(rectangle.Height))
            {
                rectangle.X = center.X;
                rectangle.Y = center.Y;
                return;
            }

            double hx = rectangle.Width;
            double hy = rectangle.Height;
            // A width or height of zero or less counts as zero, so the center offset never becomes
            // negative.
            if (hx > 0)
            {
                hx = hx / 2;
            }
            else
            {
                hx = 0;
            }
            if (hy > 0)
            {
                hy = hy / 2;
            }
            else
            {
                hy = 0;
            }
            // The width and height are passed through unchanged, so only the location moves.
            rectangle.SetShape(center.X - hx, center.Y - hy, rectangle.Width, rectangle.Height);
        }

        /// <summary>
        /// Adds the given rectangle to this one.
        /// </summary>
        /// <remarks>
        ///  This operation sets this rectangle to the union of this rectangle and
        ///  the specified rectangle. It enlarges this rectangle as necessary to completely
        ///  contain both. Empty rectangles are ignored.
        /// </remarks>
        /// <param name="rectangle1">the rectangle to modify</param>
        /// <param name="rectangle2">the rectangle to add</param>
        public static void Add([NotNull] this IMutableRectangle rectangle1, [NotNull] IRectangle rectangle2)
        {
            double w = rectangle2.Width, h = rectangle2.Height;
            // A negative width or height marks rectangle2 as empty, so it contributes nothing.
            if (w < 0 || h < 0)
            {
                return;
            }
            double y = rectangle2.Y, x = rectangle2.X;
            // When this rectangle is empty, the union is simply the other rectangle.
            if (rectangle1.Width < 0 || rectangle1.Height < 0)
            {
                rectangle1.SetShape(x, y, w, h);
                return;
            }
            double resx = Math.Min(rectangle1.X, x), resy = Math.Min(rectangle1.Y, y);
            // Uses GetMaxX and GetMaxY so that infinite sizes stay infinite. For example, adding
            // (5, 5, 1, 1) to (0, 0, 2, 2) gives (0, 0, 6, 6).
            double resw = Math.Max(rectangle1.GetMaxX(), rectangle2.GetMaxX()) - resx;
            double resh = Math.Max(rectangle1.GetMaxY(), rectangle2.GetMaxY()) - resy;
            rectangle1.SetShape(resx, resy, resw, resh);
        }

        internal static bool Intersects([NotNull] this IRectangle a, RectD r)
        {
            return RectD.Intersects(a.X, a.Y, a.Width, a.Height, r.X, r.Y, r.Width, r.Height);
        }

        internal static bool IntersectsSegment([NotNull] this IRectangle a, PointD p1, PointD p2)
        {
            return RectD.IntersectsLine(a.X, a.Y, a.Width, a.Height, p1.X, p1.Y, p2.X, p2.Y);
        }

        /// <summary>
        /// Adds the specified point to this rectangle, enlarging it if necessary.
        /// </summary>
        /// <param name="rectangle">The rectangle to modify</param>
        /// <param name="point">The point to add</param>
        public static void Add([NotNull] this IMutableRectangle rectangle, [NotNull] IPoint point)
        {
            Add(rectangle, point.X, point.Y);
        }

        /// <summary>
        /// Adds a coordinate point to this rectangle, enlarging it if necessary.
        /// </summary>
        /// <param name="rectangle">The rectangle to modify</param>
        /// <param name="x">The x coordinate of the point</param>
        /// <param name="y">The y coordinate of the point</param>
        internal static void Add([NotNull] this IMutableRectangle rectangle, double x, double y)
        {
            // An empty rectangle turns into a zero-size rectangle at the point. It does not grow
            // from its old location.
            if (rectangle.Width < 0 || rectangle.Height < 0)
            {
                // empty
                rectangle.SetShape(x, y, 0, 0);
                return;
            }
            double resx = Math.Min(rectangle.X, x), resy = Math.Min(rectangle.Y, y);
            // For example, adding the point (5, -1) to (0, 0, 2, 2) gives (0, -1, 5, 3).
            double resxmax = Math.Max(rectangle.GetMaxX(), x), resymax = Math.Max(rectangle.GetMaxY(), y);
            rectangle.SetShape(resx, resy, resxmax - resx, resymax - resy);
        }
    }
}
