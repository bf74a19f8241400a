namespace zalrora.Helpers.CircuitLines;

/// <summary>Ray and segment geometry for the router.</summary>
internal static class RayGeometry
{
    /// <summary>
    /// Where the ray origin + dir·t meets the segment from a to b: true with t ≥ 0 when they cross,
    /// false when they miss or run parallel.
    /// </summary>
    public static bool HitsSegment(P origin, P dir, P a, P b, out double t)
    {
        t = 0;
        var edge = b - a;
        double denom = dir.Cross(edge);
        if (Math.Abs(denom) < 1e-12) return false;
        var diff = a - origin;
        double along = diff.Cross(edge) / denom;
        double onEdge = diff.Cross(dir) / denom;
        if (along < 0 || onEdge < 0 || onEdge > 1) return false;
        t = along;
        return true;
    }
}
