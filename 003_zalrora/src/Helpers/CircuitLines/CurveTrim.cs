using System;
using System.Collections.Generic;

namespace zalrora.Helpers.CircuitLines;

/// <summary>
/// 2D geometry for trimming a circuit line around an endpoint device box.
/// </summary>
public static class CurveTrim
{
    /// <summary>
    /// An end is acceptable only when it is finite and lies beyond tolerance
    /// from its neighbour and from the other endpoint.
    /// </summary>
    public static bool EndAcceptable((double X, double Y) end, (double X, double Y) neighbour, (double X, double Y) otherEnd, double tol)
    {
        // NaN fails every comparison, so it is rejected explicitly instead of slipping past the
        // distance tests.
        if (double.IsNaN(end.X) || double.IsNaN(end.Y) || double.IsInfinity(end.X) || double.IsInfinity(end.Y)) return false;
        // Both distances must strictly exceed tol; an end exactly tol away is rejected.
        return Dist(end, neighbour) > tol && Dist(end, otherEnd) > tol;
    }

    /// <summary>
    /// The trimmed run must keep some length: true when any point lies farther
    /// than tolerance from the first one.
    /// </summary>
    public static bool HasLength(IReadOnlyList<(double X, double Y)> points, double tol)
    {
        // Fewer than two points can never have length, including an empty list.
        if (points.Count < 2) return false;
        var first = points[0];
        foreach (var p in points)
        {
            var dx = p.X - first.X;
            var dy = p.Y - first.Y;
            // Measured from the first point only: points 0, 5, 0 along a line with tol 1 pass,
            // because the middle point is 5 away.
            if (Math.Sqrt(dx * dx + dy * dy) > tol) return true;
        }
        return false;
    }

    internal static double Dist((double X, double Y) a, (double X, double Y) b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
