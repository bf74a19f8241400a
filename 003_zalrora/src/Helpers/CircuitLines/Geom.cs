namespace zalrora.Helpers.CircuitLines;

/// <summary>Point and segment measures used by the polygons.</summary>
internal static class Geom
{
    /// <summary>Shortest distance from p to the segment a–b.</summary>
    public static double DistanceToSegment(P p, P a, P b)
    {
        var ab = b - a;
        double len2 = ab.Dot(ab);
        if (len2 <= 0) return (p - a).Length;
        double t = Math.Clamp((p - a).Dot(ab) / len2, 0.0, 1.0);
        return (p - (a + ab * t)).Length;
    }

    /// <summary>True when the segments a1–a2 and b1–b2 touch or cross.</summary>
    public static bool SegmentsIntersect(P a1, P a2, P b1, P b2)
    {
        double d1 = (a2 - a1).Cross(b1 - a1);
        double d2 = (a2 - a1).Cross(b2 - a1);
        double d3 = (b2 - b1).Cross(a1 - b1);
        double d4 = (b2 - b1).Cross(a2 - b1);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        return (d1 == 0 && OnSegment(a1, a2, b1)) || (d2 == 0 && OnSegment(a1, a2, b2))
            || (d3 == 0 && OnSegment(b1, b2, a1)) || (d4 == 0 && OnSegment(b1, b2, a2));
    }

    private static bool OnSegment(P a, P b, P p) =>
        p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
}
