using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

/// <summary>Wire paths made without the jig, between two points the command already knows.</summary>
internal sealed partial class FilletPathJig
{
    /// <summary>The straight path from start to end.</summary>
    internal static Polyline AddPolyline(Point3d start, Point3d end)
    {
        var path = new Polyline();
        path.AddVertexAt(0, new Point2d(start.X, start.Y), 0, 0, 0);
        path.AddVertexAt(1, new Point2d(end.X, end.Y), 0, 0, 0);
        return path;
    }

    /// <summary>
    /// The path as it is drawn: on the XY plane (the jig works flattened to Z = 0) with repeated
    /// points dropped, so a path whose ends coincide keeps a single vertex.
    /// </summary>
    internal static Polyline AddPolyline(Polyline path)
    {
        var drawn = new Polyline();
        for (int i = 0; i < path.NumberOfVertices; i++)
        {
            Point3d point = path.GetPoint3dAt(i);
            var flat = new Point2d(point.X, point.Y);
            if (drawn.NumberOfVertices > 0 && drawn.GetPoint2dAt(drawn.NumberOfVertices - 1).IsEqualTo(flat))
                continue;
            drawn.AddVertexAt(drawn.NumberOfVertices, flat, path.GetBulgeAt(i), 0, 0);
        }
        return drawn;
    }

    /// <summary>The straight path between two points: <see cref="AddPolyline(Point3d, Point3d)"/>.</summary>
    internal static Polyline CreatePath(Point3d start, Point3d end) => AddPolyline(start, end);

    /// <summary>The path as it is drawn: <see cref="AddPolyline(Polyline)"/>.</summary>
    internal static Polyline CreatePath(Polyline path) => AddPolyline(path);
}
