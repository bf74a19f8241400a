using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using zalrora.Settings;

/// <summary>
/// The path the jig collects: the picked vertices (the start first), the corners turned into
/// fillet arcs of the project's scaled fillet radius, and the preview and polyline made from them.
/// The commands drive it under their own names (atpoly's PolyJig, atquick_poly's JigLines).
/// </summary>
internal sealed partial class FilletPathJig
{
    private readonly List<Point3d> vertices = new List<Point3d>();

    /// <summary>Indices of the vertices whose corner is rounded.</summary>
    private readonly HashSet<int> filletCorners = new HashSet<int>();

    private bool finished;

    /// <summary>The path so far as a polyline on the XY plane: fillet corners become arcs (bulges).</summary>
    internal Polyline Polytrail
    {
        get
        {
            finished = true;
            var points = new List<(Point3d Point, double Bulge)>();
            foreach (Segment segment in BuildSegments(Vertices(false), filletCorners))
            {
                if (points.Count == 0)
                    points.Add((segment.Start, 0));
                points[points.Count - 1] = (points[points.Count - 1].Point, segment.Bulge);
                points.Add((segment.End, 0));
            }
            if (points.Count == 0)
                points.Add((vertices[0], 0));
            var path = new Polyline();
            foreach ((Point3d point, double bulge) in points)
                path.AddVertexAt(path.NumberOfVertices, new Point2d(point.X, point.Y), bulge, 0, 0);
            return path;
        }
    }

    /// <summary>Takes the sampled point as the next vertex; the rubber band then starts there.</summary>
    internal void AddOfAktuellesPunkt()
    {
        EnsureStart();
        vertices.Add(Flat(_point));
        _lastCommitPoint = _point;
        Application.SetSystemVariable(StringLookup.LookupString(735359920), Flat(_point));
    }

    /// <summary>True when the keyword just typed asked for a fillet (not for a new radius).</summary>
    internal bool AktuellerWert() => isFilletMode;

    /// <summary>Rounds the corner at the last picked vertex; the start point has no corner.</summary>
    internal void PunktKonvertieren()
    {
        EnsureStart();
        if (vertices.Count > 1)
            filletCorners.Add(vertices.Count - 1);
    }

    /// <summary>The editor's UCS, in which atquick_poly's path is jigged.</summary>
    internal static Matrix3d JigLines(Editor editor) => editor.CurrentUserCoordinateSystem;

    /// <summary>
    /// Jigs a path from start to end: each pick adds a vertex, the fillet keyword rounds the last
    /// corner, Enter closes the path at end. A cancel gives the start alone (a single vertex).
    /// </summary>
    internal static Polyline JigLines(Point3d start, Point3d end, Matrix3d ucs)
    {
        var jig = new FilletPathJig(ucs, start);
        try
        {
            while (true)
            {
                PromptResult result = jig._ed.Drag(jig);
                if (result.Status == PromptStatus.OK)
                    jig.AddOfAktuellesPunkt();
                else if (result.Status == PromptStatus.Keyword)
                {
                    if (jig.AktuellerWert())
                        jig.PunktKonvertieren();
                }
                else if (result.Status == PromptStatus.None)
                    break;
                else
                {
                    jig.EnsureStart();
                    jig.vertices.RemoveRange(1, jig.vertices.Count - 1);
                    return jig.Polytrail;
                }
            }
            jig.EnsureStart();
            jig.vertices.Add(Flat(end));
            return jig.Polytrail;
        }
        finally
        {
            jig._ed.PointMonitor -= jig.OnPointMonitor;
        }
    }

    /// <summary>The monitor lives while the jig collects points: once the path is taken it detaches itself.</summary>
    private void OnPointMonitor(object sender, PointMonitorEventArgs e)
    {
        if (finished)
            _ed.PointMonitor -= OnPointMonitor;
    }

    /// <summary>Makes the preview: the picked path, the rubber band to the cursor, the corner being filleted.</summary>
    private void UpdateJigDrawables()
    {
        var corners = new HashSet<int>(filletCorners);
        if (isFilletMode && vertices.Count > 1)
            corners.Add(vertices.Count - 1);
        JigDrawables = new List<SegmentBase>();
        int order = 0;
        foreach (Segment segment in BuildSegments(Vertices(true), corners))
        {
            if (segment.Arc == null)
                JigDrawables.Add(new LineEntity(segment.Start, segment.End, order++));
            else
            {
                CircularArc3d arc = segment.Arc;
                JigDrawables.Add(new ArcEntity(segment.Start - arc.Center, segment.End - arc.Center, arc.Center, arc.Radius, arc.Normal,
                    arc.EndAngle - arc.StartAngle, segment.Start, segment.End, order++, segment.Bulge > 0));
            }
        }
    }

    private static double GetDrawOrder(SegmentBase drawable) => drawable.GetParameter();

    private void EnsureStart()
    {
        if (vertices.Count == 0)
            vertices.Add(Flat(_startPoint));
    }

    private List<Point3d> Vertices(bool withCursor)
    {
        EnsureStart();
        var points = new List<Point3d>(vertices);
        if (withCursor && !Flat(_point).IsEqualTo(points[points.Count - 1]))
            points.Add(Flat(_point));
        return points;
    }

    private static Point3d Flat(Point3d point) => new Point3d(point.X, point.Y, 0.0);

    private sealed class Segment
    {
        public Point3d Start;
        public Point3d End;
        public double Bulge;
        public CircularArc3d Arc;
    }

    /// <summary>
    /// Lines between the points, with each rounded corner cut back by the fillet's tangent length
    /// and joined by its arc; a corner whose arc would take more than half of a side, or that has
    /// no turn, stays sharp.
    /// </summary>
    private static List<Segment> BuildSegments(List<Point3d> points, ICollection<int> corners)
    {
        double radius = SettingsHelper.CurrentProjectSettings.GetScaledFilletRadius();
        var segments = new List<Segment>();
        Point3d from = points[0];
        for (int i = 1; i < points.Count; i++)
        {
            Point3d corner = points[i];
            if (i < points.Count - 1 && corners.Contains(i) && radius > 0)
            {
                Vector3d back = from - corner, ahead = points[i + 1] - corner;
                double angle = back.GetAngleTo(ahead);
                double tangent = angle > 1e-9 && Math.PI - angle > 1e-9 ? radius / Math.Tan(angle / 2) : double.MaxValue;
                if (tangent <= back.Length / 2 && tangent <= ahead.Length / 2)
                {
                    Point3d t1 = corner + back.GetNormal() * tangent, t2 = corner + ahead.GetNormal() * tangent;
                    double turn = (corner - from).CrossProduct(points[i + 1] - corner).Z;
                    Point3d center = corner + (back.GetNormal() + ahead.GetNormal()).GetNormal() * (radius / Math.Sin(angle / 2));
                    Vector3d normal = new Vector3d(0, 0, turn > 0 ? 1 : -1);
                    Vector3d xAxis = normal.GetPerpendicularVector();
                    double start = xAxis.GetAngleTo(t1 - center, normal);
                    segments.Add(new Segment { Start = from, End = t1 });
                    segments.Add(new Segment
                    {
                        Start = t1,
                        End = t2,
                        Bulge = Math.Sign(turn) * Math.Tan((Math.PI - angle) / 4),
                        Arc = new CircularArc3d(center, normal, xAxis, radius, start, start + Math.PI - angle),
                    });
                    from = t2;
                    continue;
                }
            }
            segments.Add(new Segment { Start = from, End = corner });
            from = corner;
        }
        return segments;
    }

    internal partial class SegmentBase
    {
        internal double GetParameter() => _parameter;
        internal void SetParameter(double parameter) => _parameter = parameter;
        internal Point3d GetStartPoint() => _startPoint;
        internal void SetStartPoint(Point3d point) => _startPoint = point;
        internal Point3d GetEndPoint() => _endPoint;
        internal void SetEndPoint(Point3d point) => _endPoint = point;
    }

    internal sealed partial class ArcEntity
    {
        internal Vector3d GetStartVector() => _startVector;
        internal void SetStartVector(Vector3d vector) => _startVector = vector;
        internal Vector3d GetEndVector() => _endVector;
        internal void SetEndVector(Vector3d vector) => _endVector = vector;
        internal Point3d GetCenter() => _center;
        internal void SetCenter(Point3d center) => _center = center;
        internal double GetRadius() => _radius;
        internal void SetRadius(double radius) => _radius = radius;
        internal Vector3d GetNormal() => _normal;
        internal void SetNormal(Vector3d normal) => _normal = normal;
        internal double GetSweepAngle() => _sweepAngle;
        internal void SetSweepAngle(double sweepAngle) => _sweepAngle = sweepAngle;
        internal void SetIsFrontSideArc(bool isFrontSideArc) => _isFrontSideArc = isFrontSideArc;
    }
}
