/*
 * Turns a drawing entity into 2D segments, mapping each X and Y coordinate through the caller's
 * toPoint function and dropping Z.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

internal static partial class CircuitPlanning
{
    /// <summary>
    /// A Line gives one segment and a Polyline gives one per consecutive vertex pair. Any other
    /// entity type, or a polyline with fewer than two vertices, yields nothing.
    /// </summary>
    private static IEnumerable<(zalrora.Helpers.CircuitLines.CircuitPoint, zalrora.Helpers.CircuitLines.CircuitPoint)> EnumerateSegments(Entity entity, Func<double, double, zalrora.Helpers.CircuitLines.CircuitPoint> toPoint)
    {
        if (entity is Line line)
        {
            yield return (toPoint(line.StartPoint.X, line.StartPoint.Y), toPoint(line.EndPoint.X, line.EndPoint.Y));
        }
        else if (entity is Polyline polyline)
        {
            var points = GetVertices(polyline, toPoint);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                yield return (points[i], points[i + 1]);
            }
        }
    }
}
