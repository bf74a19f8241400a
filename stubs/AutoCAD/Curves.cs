// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): entities and curves
// with the geometry the plug-in relies on (points, parameters, lengths, extents, transforms).
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }

    /// <summary>
    /// The host's Intersect also has OnBothOperands (0), which this enum lacks; a zero value still
    /// reaches CurveMath as extending neither curve.
    /// </summary>
    public enum Intersect { ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    public abstract class Entity : DBObject
    {
        private string _layer = "0";
        public string Layer { get => _layer; set => _layer = value; }
        public ObjectId LayerId
        {
            get
            {
                if (Database == null) return ObjectId.Null;
                var lt = (LayerTable)Database.LayerTableId.Slot.Object;
                return lt.Has(_layer) ? lt[_layer] : ObjectId.Null;
            }
            set => _layer = ((LayerTableRecord)value.Slot.Object).Name;
        }
        public void SetLayerId(ObjectId layerId, bool doSubents) => LayerId = layerId;
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectId BlockId => OwnerId;
        public string BlockName => OwnerId.IsValid && OwnerId.Slot.Object is BlockTableRecord b ? b.Name : string.Empty;
        /// <summary>
        /// Only Polyline overrides this, so an Arc whose normal is not Z still reports the identity
        /// here, where the host gives the matrix of the arc's own plane.
        /// </summary>
        public virtual Matrix3d Ecs => Matrix3d.Identity;

        public void SetDatabaseDefaults() => SetDatabaseDefaults(Database);
        /// <summary>
        /// Only the layer comes from the database here: colour, linetype and lineweight are always
        /// reset to ByLayer and db.Cecolor is ignored, while the host takes CECOLOR, CELTYPE,
        /// CELWEIGHT and CELTSCALE.
        /// </summary>
        public void SetDatabaseDefaults(Database db)
        {
            if (db != null && db.Clayer.IsValid) _layer = ((LayerTableRecord)db.Clayer.Slot.Object).Name;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = "ByLayer"; LineWeight = LineWeight.ByLayer;
        }

        public void SetPropertiesFrom(Entity other)
        {
            _layer = other._layer; Color = other.Color; Linetype = other.Linetype; LineWeight = other.LineWeight;
            LinetypeScale = other.LinetypeScale; Transparency = other.Transparency; Visible = other.Visible;
        }

        internal virtual void OnAppended(BlockTableRecord owner) { }

        /// <summary>The points that bound the entity; empty when it has no extents.</summary>
        internal abstract IEnumerable<Point3d> ExtentPoints();

        internal bool TryGetExtents(out Extents3d extents)
        {
            extents = default;
            var pts = ExtentPoints().ToList();
            if (pts.Count == 0) return false;
            extents = Extents3d.Of(pts);
            return true;
        }

        public Extents3d GeometricExtents =>
            TryGetExtents(out var e) ? e : throw new Runtime.Exception(ErrorStatus.InvalidExtents);

        public override Extents3d? Bounds => TryGetExtents(out var e) ? e : null;

        public Extents3d GeometryExtentsBestFit() => GeometricExtents;
        public Extents3d GeometryExtentsBestFit(Matrix3d parentXform)
        {
            var e = GeometricExtents; e.TransformBy(parentXform); return e;
        }

        /// <summary>Moves, turns or scales the entity in place.</summary>
        public void TransformBy(Matrix3d transform)
        {
            // There is no write-open check: the host throws eNotOpenForWrite for an entity not
            // open for write, while here the old state is recorded in the opening or top
            // transaction and the entity is transformed anyway.
            if (Slot != null) (OpenedBy ?? Database.TransactionManager.TopTransaction)?.RecordForUndo(this);
            Transform(transform);
        }

        internal abstract void Transform(Matrix3d m);

        /// <summary>
        /// These do nothing in this stub, where the host's entity redraws itself highlighted,
        /// unhighlighted or normal on screen.
        /// </summary>
        public void Highlight() { }
        public void Unhighlight() { }
        public void Highlight(FullSubentityPath subId, bool highlightAll) { }
        public void Unhighlight(FullSubentityPath subId, bool highlightAll) { }
        public void Draw() { }

        /// <summary>Intersection points of two curves (lines, arcs, circles, polylines, splines as polylines).</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            // Both graphic system markers are ignored, and an entity that is not a Curve, such as
            // a block reference, adds no points here, though the host intersects those too.
            if (this is not Curve a || entityPointer is not Curve b) return;
            foreach (var p in CurveMath.Intersect(a, b, intersectType))
                if (!points.Any(q => q.IsEqualTo(p, new Tolerance(1e-9, 1e-8)))) points.Add(p);
        }

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, long thisGraphicSystemMarker, long otherGraphicSystemMarker) =>
            IntersectWith(entityPointer, intersectType, points, IntPtr.Zero, IntPtr.Zero);

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, int thisGraphicSystemMarker, int otherGraphicSystemMarker) =>
            IntersectWith(entityPointer, intersectType, points, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>One straight or circular piece of a curve, parameterised 0..1.</summary>
    internal sealed class Seg
    {
        public bool IsArc;
        public Point3d P0, P1;
        public Point3d C; public double R; public Vector3d N, X; public double A0, Sw;
        public double ParamStart, ParamLength;

        public static Seg Line(Point3d a, Point3d b, double p0, double pl) => new Seg { P0 = a, P1 = b, ParamStart = p0, ParamLength = pl };
        public static Seg Arc(Point3d c, double r, Vector3d n, Vector3d x, double a0, double sw, double p0, double pl) =>
            new Seg { IsArc = true, C = c, R = r, N = n.GetNormal(), X = x.GetNormal(), A0 = a0, Sw = sw, ParamStart = p0, ParamLength = pl };

        public double Length => IsArc ? Math.Abs(Sw) * R : P0.DistanceTo(P1);
        private Vector3d Y => N.CrossProduct(X);

        public Point3d At(double t)
        {
            if (!IsArc) return P0 + (P1 - P0) * t;
            var a = A0 + Sw * t;
            return C + X * (R * Math.Cos(a)) + Y * (R * Math.Sin(a));
        }

        /// <summary>Derivative with respect to the curve parameter.</summary>
        public Vector3d Derivative(double t)
        {
            var scale = ParamLength == 0 ? 1 : 1 / ParamLength;
            if (!IsArc) return (P1 - P0) * scale;
            var a = A0 + Sw * t;
            return (X * (-R * Math.Sin(a)) + Y * (R * Math.Cos(a))) * (Sw * scale);
        }

        public double Closest(Point3d p, bool extend)
        {
            if (!IsArc)
            {
                var d = P1 - P0; var l = d.LengthSqrd;
                if (l == 0) return 0;
                var t = (p - P0).DotProduct(d) / l;
                return extend ? t : Math.Clamp(t, 0, 1);
            }
            var v = p - C; v -= N * v.DotProduct(N);
            if (v.Length == 0) return 0;
            var ang = Math.Atan2(v.DotProduct(Y), v.DotProduct(X));
            var rel = (ang - A0) / Sw;
            var full = 2 * Math.PI / Math.Abs(Sw);
            rel -= Math.Floor(rel / full) * full;
            if (rel <= 1 || extend) return rel;
            return p.DistanceTo(At(0)) <= p.DistanceTo(At(1)) ? 0 : 1;
        }

        public bool Contains(double t) => t >= -1e-9 && t <= 1 + 1e-9;
    }

    public abstract class Curve : Entity
    {
        internal abstract List<Seg> Segments();

        public virtual bool Closed { get => false; set { } }
        public bool IsPeriodic => Closed;
        public virtual double StartParam => Segments().Count == 0 ? 0 : Segments()[0].ParamStart;
        public virtual double EndParam { get { var s = Segments(); return s.Count == 0 ? 0 : s[^1].ParamStart + s[^1].ParamLength; } }
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual double Area => 0;
        internal double TotalLength => Segments().Sum(s => s.Length);

        private (Seg seg, double t) Locate(double param)
        {
            var segs = Segments();
            if (segs.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            if (param < StartParam - 1e-9 || param > EndParam + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "parameter out of range");
            foreach (var s in segs)
                if (param <= s.ParamStart + s.ParamLength + 1e-12)
                    return (s, s.ParamLength == 0 ? 0 : Math.Clamp((param - s.ParamStart) / s.ParamLength, 0, 1));
            return (segs[^1], 1);
        }

        public Point3d GetPointAtParameter(double value) { var (s, t) = Locate(value); return s.At(t); }

        public double GetDistanceAtParameter(double value)
        {
            var (seg, t) = Locate(value);
            double d = 0;
            foreach (var s in Segments()) { if (s == seg) return d + s.Length * t; d += s.Length; }
            return d;
        }

        public double GetParameterAtDistance(double dist)
        {
            if (dist < -1e-9 || dist > TotalLength + 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "distance out of range");
            double d = 0;
            foreach (var s in Segments())
            {
                if (dist <= d + s.Length + 1e-12)
                    return s.ParamStart + (s.Length == 0 ? 0 : Math.Clamp((dist - d) / s.Length, 0, 1)) * s.ParamLength;
                d += s.Length;
            }
            return EndParam;
        }

        private (Seg seg, double t, double dist) Nearest(Point3d p, bool extend)
        {
            var segs = Segments();
            if (segs.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            (Seg, double, double) best = (null, 0, double.MaxValue);
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                var ext = extend && !Closed && (i == 0 || i == segs.Count - 1);
                var t = s.Closest(p, ext);
                if (ext && !s.IsArc) t = i == 0 && i == segs.Count - 1 ? t : i == 0 ? Math.Min(t, 1) : Math.Max(t, 0);
                var d = p.DistanceTo(s.At(t));
                if (d < best.Item3 - 1e-12) best = (s, t, d);
            }
            return best;
        }

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) { var (s, t, _) = Nearest(givenPoint, extend); return s.At(t); }

        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            // Project along the direction onto the curve's plane (the XY plane here), then find the nearest point.
            var n = direction.GetNormal();
            var p = givenPoint - n * ((givenPoint.Z - StartPoint.Z) / (Math.Abs(n.Z) < 1e-12 ? 1 : n.Z));
            return GetClosestPointTo(p, extend);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (var s in Segments())
            {
                yield return s.At(0); yield return s.At(1);
                if (!s.IsArc) continue;
                // Add the arc's axis-extreme points that fall inside its sweep.
                foreach (var axis in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
                    foreach (var sign in new[] { 1.0, -1.0 })
                    {
                        var dir = axis * sign; var inPlane = dir - s.N * dir.DotProduct(s.N);
                        if (inPlane.Length < 1e-12) continue;
                        var p = s.C + inPlane.GetNormal() * s.R;
                        var t = s.Closest(p, true);
                        if (s.Contains(t)) yield return s.At(t);
                    }
            }
        }
    }

    public class Line : Curve
    {
        private Point3d _start, _end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }
        public override Point3d StartPoint { get => _start; set => _start = value; }
        public override Point3d EndPoint { get => _end; set => _end = value; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double Length => _start.DistanceTo(_end);
        public Vector3d Delta => _end - _start;
        public double Angle => new Vector2d(_end.X - _start.X, _end.Y - _start.Y).Angle;
        internal override List<Seg> Segments() => new() { Seg.Line(_start, _end, 0, Length) };
        internal override void Transform(Matrix3d m) { _start = _start.TransformBy(m); _end = _end.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
    }

    public class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle { get { var s = EndAngle - StartAngle; while (s <= 0) s += 2 * Math.PI; while (s > 2 * Math.PI) s -= 2 * Math.PI; return s; } }
        public double Length => TotalAngle * Radius;
        public override double Area => Radius * Radius * (TotalAngle - Math.Sin(TotalAngle)) / 2;
        internal override List<Seg> Segments() =>
            new() { Seg.Arc(Center, Radius, Normal, Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal)), StartAngle, TotalAngle, StartAngle, TotalAngle) };
        internal override void Transform(Matrix3d m)
        {
            var x = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal));
            var s = StartPoint.TransformBy(m); var e = EndPoint.TransformBy(m);
            Radius *= m.ScaleFactor; Center = Center.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal();
            var nx = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal));
            var a0 = nx.GetAngleTo(s - Center, Normal); var a1 = nx.GetAngleTo(e - Center, Normal);
            // A mirror turns the sweep around.
            if (m.Apply(x).CrossProduct(m.Apply(Normal.CrossProduct(x))).DotProduct(Normal) < 0) (a0, a1) = (a1, a0);
            StartAngle = a0; EndAngle = a1;
        }
    }

    /// <summary>A lightweight polyline: 2D vertices with bulges in the plane of its normal and elevation.</summary>
    public class Polyline : Curve
    {
        private sealed class Vertex { public Point2d P; public double Bulge, StartWidth, EndWidth; }
        private List<Vertex> _v = new();
        private bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => _v.Count;
        public override bool Closed { get => _closed; set => _closed = value; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double Length => TotalLength;
        public override Matrix3d Ecs => Matrix3d.PlaneToWorld(Normal);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            _v.Insert(index, new Vertex { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        public Point3d GetPoint3dAt(int index) => To3d(_v[index].P);
        public double GetStartWidthAt(int index) => _v[index].StartWidth;
        public Point2d GetPoint2dAt(int index) => _v[index].P;
        public double GetBulgeAt(int index) => _v[index].Bulge;
        /// <summary>The width every segment shares at both ends; setting it gives every vertex that width.</summary>
        public double ConstantWidth
        {
            get => _v.Count == 0 || _v.All(x => x.StartWidth == _v[0].StartWidth && x.EndWidth == _v[0].StartWidth) ? (_v.Count == 0 ? 0 : _v[0].StartWidth) : 0;
            set { foreach (var x in _v) { x.StartWidth = value; x.EndWidth = value; } }
        }
        private int SegmentCount => _v.Count < 2 ? 0 : _closed ? _v.Count : _v.Count - 1;

        private Point3d To3d(Point2d p) => new Point3d(p.X, p.Y, Elevation).TransformBy(Ecs);

        public SegmentType GetSegmentType(int index)
        {
            if (index >= SegmentCount) return _v.Count == 1 ? SegmentType.Point : SegmentType.Empty;
            var a = _v[index].P; var b = _v[(index + 1) % _v.Count].P;
            if (a.IsEqualTo(b)) return SegmentType.Coincident;
            return _v[index].Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
        }

        public LineSegment2d GetLineSegment2dAt(int index) => new(_v[index].P, _v[(index + 1) % _v.Count].P);
        public CircularArc2d GetArcSegment2dAt(int index)
        {
            var s = Segments()[index];
            var c = s.C.TransformBy(Ecs.Inverse());
            return new CircularArc2d(new Point2d(c.X, c.Y), s.R, s.A0, s.Sw);
        }

        internal override List<Seg> Segments()
        {
            var list = new List<Seg>();
            var ecs = Ecs;
            for (int i = 0; i < SegmentCount; i++)
            {
                var a = _v[i]; var b = _v[(i + 1) % _v.Count];
                var pa = To3d(a.P); var pb = To3d(b.P);
                if (a.Bulge == 0 || a.P.IsEqualTo(b.P)) { list.Add(Seg.Line(pa, pb, i, 1)); continue; }
                // Bulge = tan(sweep/4); a positive bulge turns counter-clockwise.
                var sweep = 4 * Math.Atan(a.Bulge);
                var chord = b.P - a.P; var half = chord.Length / 2;
                var r = half / Math.Abs(Math.Sin(sweep / 2));
                var mid = new Point2d((a.P.X + b.P.X) / 2, (a.P.Y + b.P.Y) / 2);
                var perp = new Vector2d(-chord.Y, chord.X).GetNormal();
                var h = r * Math.Cos(sweep / 2) * Math.Sign(a.Bulge);
                var c2 = mid + perp * h;
                var a0 = Math.Atan2(a.P.Y - c2.Y, a.P.X - c2.X);
                list.Add(Seg.Arc(To3d(c2), r, Normal, Vector3d.XAxis.TransformBy(ecs), a0, sweep, i, 1));
            }
            return list;
        }

        public override Point3d StartPoint { get => _v.Count == 0 ? Point3d.Origin : GetPoint3dAt(0); set { } }
        public override Point3d EndPoint { get => _v.Count == 0 ? Point3d.Origin : _closed ? GetPoint3dAt(0) : GetPoint3dAt(_v.Count - 1); set { } }
        public override double StartParam => 0;
        public override double EndParam => SegmentCount;

        /// <summary>Enclosed area (as if closed), the arcs' bulges included.</summary>
        public override double Area => Math.Abs(SignedArea());

        internal double SignedArea()
        {
            double a = 0;
            for (int i = 0; i < _v.Count; i++)
            {
                var p = _v[i].P; var q = _v[(i + 1) % _v.Count].P;
                a += (p.X * q.Y - q.X * p.Y) / 2;
                var bulge = i < _v.Count - 1 || _closed ? _v[i].Bulge : 0;
                if (bulge == 0) continue;
                var sweep = 4 * Math.Atan(bulge); var half = (q - p).Length / 2;
                var r = half / Math.Abs(Math.Sin(sweep / 2));
                a += Math.Sign(bulge) * r * r * (Math.Abs(sweep) - Math.Sin(Math.Abs(sweep))) / 2;
            }
            return a;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => _v.Count == 1 ? new[] { GetPoint3dAt(0) } : base.ExtentPoints();

        internal override void Transform(Matrix3d m)
        {
            var ecs = Ecs;
            var pts = _v.Select(v => To3d(v.P).TransformBy(m)).ToList();
            var newNormal = Normal.TransformBy(m).GetNormal();
            var mirrored = m.Apply(Vector3d.XAxis.TransformBy(ecs)).CrossProduct(m.Apply(Vector3d.YAxis.TransformBy(ecs))).DotProduct(newNormal) < 0;
            if (mirrored) newNormal = -newNormal;
            Normal = newNormal;
            var inv = Ecs.Inverse();
            var scale = m.ScaleFactor;
            for (int i = 0; i < _v.Count; i++)
            {
                var p = pts[i].TransformBy(inv);
                Elevation = p.Z;
                _v[i].P = new Point2d(p.X, p.Y);
                if (mirrored) _v[i].Bulge = -_v[i].Bulge;
                _v[i].StartWidth *= scale; _v[i].EndWidth *= scale;
            }
        }

        public void RemoveVertexAt(int index) => _v.RemoveAt(index);
    }

    public class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        /// <summary>
        /// The ray is cut off 1e9 units from its base, so points, distances and intersections
        /// beyond that are missed, unlike the host's unbounded ray.
        /// </summary>
        internal override List<Seg> Segments() => new() { Seg.Line(BasePoint, BasePoint + UnitDir * 1e9, 0, 1e9) };
        internal override IEnumerable<Point3d> ExtentPoints() => Array.Empty<Point3d>();
        internal override void Transform(Matrix3d m) { var s = SecondPoint.TransformBy(m); BasePoint = BasePoint.TransformBy(m); SecondPoint = s; }
    }

    public class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        /// <summary>
        /// Likewise this line runs only 1e9 units each way from its base point, over parameters
        /// -1e9 to 1e9, unlike the host's unbounded construction line.
        /// </summary>
        internal override List<Seg> Segments() => new() { Seg.Line(BasePoint - UnitDir * 1e9, BasePoint + UnitDir * 1e9, -1e9, 2e9) };
        internal override IEnumerable<Point3d> ExtentPoints() => Array.Empty<Point3d>();
        internal override void Transform(Matrix3d m) { var s = SecondPoint.TransformBy(m); BasePoint = BasePoint.TransformBy(m); SecondPoint = s; }
    }

    public enum SplineType { FitPoints = 0, ControlPoints = 1 }
    public enum KnotParameterizationEnum { Chord = 0, Uniform = 2, Custom = 15 }

    /// <summary>A spline kept as its fit or control points; its geometry is the polyline through them.</summary>
    public class Spline : Curve
    {
        private List<Point3d> _points = new();
        public Spline() { }
        /// <summary>
        /// Degree becomes order - 1. The fit tolerance is dropped, and so are the tangents, knots,
        /// weights and rational and periodic flags in the overloads below, though the host shapes
        /// the spline by them.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { _points = fitPoints.ToList(); Degree = order - 1; Type = SplineType.FitPoints; }
        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance) : this(fitPoints, order, fitTolerance) { }
        public Spline(Point3dCollection fitPoints, KnotParameterizationEnum knotParam, int degree, double fitTolerance) { _points = fitPoints.ToList(); Degree = degree; Type = SplineType.FitPoints; }
        public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints, DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
        { _points = controlPoints.ToList(); Degree = degree; Type = SplineType.ControlPoints; _closed = closed; }
        private bool _closed;
        public override bool Closed { get => _closed; set => _closed = value; }
        public int Degree { get; set; } = 3;
        public SplineType Type { get; set; }
        public int NumFitPoints => Type == SplineType.FitPoints ? _points.Count : 0;
        public Point3d GetFitPointAt(int index) => _points[index];
        public int NumControlPoints => Type == SplineType.ControlPoints ? _points.Count : 0;
        public Point3d GetControlPointAt(int index) => _points[index];
        /// <summary>
        /// Each straight piece spans one parameter unit, so StartParam is 0 and EndParam the piece
        /// count, where the host's spline parameters run over its knot range.
        /// </summary>
        internal override List<Seg> Segments()
        {
            var list = new List<Seg>(); var n = _points.Count;
            for (int i = 0; i + 1 < n; i++) list.Add(Seg.Line(_points[i], _points[i + 1], i, 1));
            if (_closed && n > 2) list.Add(Seg.Line(_points[n - 1], _points[0], n - 1, 1));
            return list;
        }
        internal override void Transform(Matrix3d m) => _points = _points.Select(p => p.TransformBy(m)).ToList();
    }
}
