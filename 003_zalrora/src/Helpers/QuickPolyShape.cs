namespace zalrora.Helpers;

/// <summary>The two-point polyline Quick-Poly draws: the Z route between its two ends, three legs at
/// right angles, the middle one halving the distance between them along the side the ends are farther
/// apart on. Pure plan-plane geometry.</summary>
public static class QuickPolyShape
{
    /// <summary>Z-shape between two plan points, in the same plane they came in.</summary>
    public static IReadOnlyList<(double X, double Y)> ZShape((double X, double Y) first, (double X, double Y) last)
    {
        // Ties, including equal points, take the vertical branch, so a square offset bends in Y.
        if (Math.Abs(first.X - last.X) > Math.Abs(first.Y - last.Y))
        {
            // Halfway along X: from (0,0) to (10,2) the corners are (5,0) and (5,2).
            var middle = first.X + (last.X - first.X) / 2;
            return [first, (middle, first.Y), (middle, last.Y), last];
        }

        var cross = first.Y + (last.Y - first.Y) / 2;
        return [first, (first.X, cross), (last.X, cross), last];
    }

    /// <summary>The Z-shape worked out in a frame's own plane and turned back into world coordinates.
    /// The ends are put back exactly as they came in; only the corners come from the frame.</summary>
    public static IReadOnlyList<(double X, double Y)> ZShapeWorld(PlanFrame frame, (double X, double Y) first, (double X, double Y) last)
    {
        // Worked in the frame's local plane so the legs run along the frame's axes, not the
        // world's.
        var world = ZShape(frame.ToLocal(first.X, first.Y), frame.ToLocal(last.X, last.Y))
            .Select(point => frame.ToWorld(point.X, point.Y))
            .ToArray();

        // The round trip through the frame can drift by rounding, so the ends are restored to the
        // caller's exact points.
        world[0] = first;
        world[^1] = last;
        return world;
    }
}
