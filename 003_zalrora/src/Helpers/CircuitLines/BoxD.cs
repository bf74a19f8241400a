/*
 * Holds an axis-aligned rectangle as four doubles and gives the tests run on it: containment of a
 * point or a box, overlap, growing by a margin, and the bounds around a set of points.
 */
namespace zalrora.Helpers.CircuitLines;

/// <summary>
/// An axis-aligned box in drawing units; an infinite box stands for "the whole sheet".
/// </summary>
public readonly struct BoxD
{
    public BoxD(double minX, double minY, double maxX, double maxY)
    {
        MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }

    /// <summary>
    /// Nothing keeps min below max, so a box built with min greater than max has negative width. An
    /// infinite box has infinite width.
    /// </summary>
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    public static BoxD Infinite => new(double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity, double.PositiveInfinity);

    public bool IsInfinite => double.IsInfinity(MinX) || double.IsInfinity(MinY) || double.IsInfinity(MaxX) || double.IsInfinity(MaxY);

    /// <summary>The smallest box around the points, or null when there are none.</summary>
    public static BoxD? Around(IEnumerable<(double X, double Y)> points)
    {
        bool any = false;
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        foreach (var (x, y) in points)
        {
            // The first point seeds all four bounds, so the zeros above never reach the result.
            // Points (1,5) and (3,2) give MinX 1, MinY 2, MaxX 3, MaxY 5.
            if (!any) { minX = maxX = x; minY = maxY = y; any = true; continue; }
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }
        return any ? new BoxD(minX, minY, maxX, maxY) : null;
    }

    /// <summary>
    /// A negative margin shrinks the box and can invert it.
    /// </summary>
    public BoxD Expand(double margin) => new(MinX - margin, MinY - margin, MaxX + margin, MaxY + margin);

    /// <summary>
    /// Points on an edge count as inside, and the infinite box contains every finite point.
    /// </summary>
    public bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    public bool Contains(BoxD other) => other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;

    /// <summary>
    /// Boxes that only touch along an edge or at a corner count as intersecting.
    /// </summary>
    public bool Intersects(BoxD other) => other.MinX <= MaxX && other.MaxX >= MinX && other.MinY <= MaxY && other.MaxY >= MinY;
}
