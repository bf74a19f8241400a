// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.Geometry): plain points, vectors,
// matrices and the few curve helpers the plug-in calls. Written from the callers; no host code.
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global => new Tolerance(1e-12, 1e-10);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => (p - this).Length;
        public Vector2d GetVectorTo(Point2d p) => p - this;
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
        public static Point2d operator -(Point2d a, Vector2d v) => new Point2d(a.X - v.X, a.Y - v.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point2d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => FormattableString.Invariant($"({X},{Y})");
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>Angle from the X axis, 0 to 2π.</summary>
        public double Angle { get { var a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v) => Math.Acos(Math.Clamp(GetNormal().DotProduct(v.GetNormal()), -1, 1));
        public static Vector2d operator *(Vector2d v, double d) => new Vector2d(v.X * d, v.Y * d);
        public static Vector2d operator *(double d, Vector2d v) => v * d;
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public override string ToString() => FormattableString.Invariant($"({X},{Y})");
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d MultiplyBy(double d) => new Point3d(X * d, Y * d, Z * d);
        public Point3d DivideBy(double d) => new Point3d(X / d, Y / d, Z / d);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => TransformBy(Matrix3d.Rotation(angle, axis, center));
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static Point3d operator *(Point3d p, double d) => p.MultiplyBy(d);
        public static Point3d operator *(double d, Point3d p) => p.MultiplyBy(d);
        public static Point3d operator /(Point3d p, double d) => p.DivideBy(d);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : this / l; }
        public Vector3d Negate() => -this;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v)
        {
            var l = Length * v.Length;
            return l == 0 ? 0 : Math.Acos(Math.Clamp(DotProduct(v) / l, -1, 1));
        }
        /// <summary>Angle to v measured counter-clockwise about the reference axis, 0 to 2π.</summary>
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            var a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d GetPerpendicularVector()
        {
            var n = GetNormal();
            var other = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? YAxis : ZAxis;
            return other.CrossProduct(n).GetNormal();
        }
        public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public Vector3d MultiplyBy(double d) => this * d;
        public Vector3d DivideBy(double d) => this / d;
        public bool IsEqualTo(Vector3d v) => (this - v).Length <= Tolerance.Global.EqualVector;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator *(double d, Vector3d v) => v * d;
        public static Vector3d operator *(Matrix3d m, Vector3d v) => m.Apply(v);
        public static Vector3d operator /(Vector3d v, double d) => new Vector3d(v.X / d, v.Y / d, v.Z / d);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3d v && v == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    /// <summary>A 4x4 affine matrix, row-major; points are column vectors (m * p).</summary>
    public struct Matrix3d
    {
        private readonly double[] _m;
        public Matrix3d(double[] data) : this((double[])data.Clone(), false) { }
        private Matrix3d(double[] owned, bool _) { _m = owned; }
        private double[] M => _m ?? IdentityArray();
        private static double[] IdentityArray() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix3d Identity => new Matrix3d(IdentityArray(), false);
        public double this[int row, int column] => M[row * 4 + column];
        public double[] ToArray() => (double[])M.Clone();
        public Vector3d Translation => new Vector3d(M[3], M[7], M[11]);

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal Vector3d Apply(Vector3d v)
        {
            var m = M;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z,
                m[4] * v.X + m[5] * v.Y + m[6] * v.Z,
                m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        /// <summary>Uniform scale factor of the matrix (length of the transformed X axis).</summary>
        internal double ScaleFactor => Apply(Vector3d.XAxis).Length;

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 }, false);

        public static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s), 0, 0, 0, 1 }, false);

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[]
            {
                t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0,
                t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X, 0,
                t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c, 0,
                0, 0, 0, 1
            };
            var rot = new Matrix3d(r, false);
            return Displacement(center.GetAsVector()) * rot * Displacement(-center.GetAsVector());
        }

        /// <summary>Maps the plane's coordinate system (arbitrary-axis X/Y about the normal) to world.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            var x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(z).GetNormal();
            var y = z.CrossProduct(x).GetNormal();
            return FromAxes(Point3d.Origin, x, y, z);
        }

        public static Matrix3d PlaneToWorld(Plane plane) => FromAxes(plane.PointOnPlane, plane.XAxis, plane.YAxis, plane.Normal);

        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 }, false);

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.M; var y = b.M; var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r, false);
        }

        public Matrix3d Inverse()
        {
            // Gauss-Jordan elimination on [M | I].
            var a = M.ToArray(); var inv = IdentityArray();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "singular matrix");
                if (p != c)
                    for (int k = 0; k < 4; k++)
                    {
                        (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                        (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
                    }
                var d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    var f = a[r * 4 + c];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv, false);
        }

        public bool IsEqualTo(Matrix3d other)
        {
            var a = M; var b = other.M;
            for (int i = 0; i < 16; i++) if (Math.Abs(a[i] - b[i]) > 1e-10) return false;
            return true;
        }

        public override string ToString() => "(" + string.Join(",", M.Select(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")";
    }

    public class Plane
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
            var m = Matrix3d.PlaneToWorld(Normal);
            XAxis = Vector3d.XAxis.TransformBy(m);
            YAxis = Vector3d.YAxis.TransformBy(m);
        }
        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis)
        {
            PointOnPlane = origin;
            XAxis = uAxis.GetNormal();
            Normal = uAxis.CrossProduct(vAxis).GetNormal();
            YAxis = Normal.CrossProduct(XAxis).GetNormal();
        }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
    }

    public abstract class Entity3d
    {
    }

    public abstract class Curve3d : Entity3d
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        public abstract Point3d GetClosestPointTo(Point3d point);
        public double GetDistanceTo(Point3d point) => point.DistanceTo(GetClosestPointTo(point));
    }

    public class Line3d : Curve3d
    {
        public Line3d(Point3d p1, Point3d p2) { PointOnLine = p1; Direction = p2 - p1; }
        public Line3d(Point3d point, Vector3d direction) { PointOnLine = point; Direction = direction; }
        public Point3d PointOnLine { get; }
        public Vector3d Direction { get; }
        public override Point3d StartPoint => PointOnLine;
        public override Point3d EndPoint => PointOnLine + Direction;
        public override Point3d GetClosestPointTo(Point3d point)
        {
            var d = Direction; var l = d.LengthSqrd;
            return l == 0 ? PointOnLine : PointOnLine + d * ((point - PointOnLine).DotProduct(d) / l);
        }
        /// <summary>Intersection of two unbounded lines, or null when parallel or skew.</summary>
        public Point3d[] IntersectWith(Line3d other)
        {
            var n = Direction.CrossProduct(other.Direction);
            if (n.Length <= 1e-12) return null;
            var w = other.PointOnLine - PointOnLine;
            var t = w.CrossProduct(other.Direction).DotProduct(n) / n.LengthSqrd;
            var p = PointOnLine + Direction * t;
            return other.GetDistanceTo(p) > 1e-8 ? null : new[] { p };
        }
    }

    public class Line2d
    {
        public Line2d(Point2d p1, Point2d p2) { PointOnLine = p1; Direction = p2 - p1; }
        public Point2d PointOnLine { get; }
        public Vector2d Direction { get; }
        /// <summary>Intersection of two unbounded lines, or null when parallel.</summary>
        public Point2d[] IntersectWith(Line2d other)
        {
            var d = Direction.X * other.Direction.Y - Direction.Y * other.Direction.X;
            if (Math.Abs(d) <= 1e-12) return null;
            var w = other.PointOnLine - PointOnLine;
            var t = (w.X * other.Direction.Y - w.Y * other.Direction.X) / d;
            return new[] { PointOnLine + Direction * t };
        }
    }

    public class CircularArc3d : Curve3d
    {
        public CircularArc3d(Point3d center, Vector3d normal, double radius)
        {
            Center = center; Normal = normal.GetNormal(); Radius = radius; StartAngle = 0; EndAngle = 2 * Math.PI;
            ReferenceVector = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal));
        }
        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal.GetNormal(); ReferenceVector = referenceVector.GetNormal();
            Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        /// <summary>The arc through three points.</summary>
        public CircularArc3d(Point3d start, Point3d middle, Point3d end)
        {
            var a = middle - start; var b = end - start;
            var n = a.CrossProduct(b);
            if (n.Length <= 1e-12) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "points are collinear");
            var c = start + (n.CrossProduct(a) * b.LengthSqrd + b.CrossProduct(n) * a.LengthSqrd) / (2 * n.LengthSqrd);
            Center = c; Normal = n.GetNormal(); Radius = c.DistanceTo(start);
            ReferenceVector = (start - c).GetNormal();
            StartAngle = 0;
            EndAngle = ReferenceVector.GetAngleTo(end - c, Normal);
        }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public Vector3d ReferenceVector { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        private Point3d PointAt(double angle) => Center + ReferenceVector.RotateBy(angle, Normal) * Radius;
        public override Point3d StartPoint => PointAt(StartAngle);
        public override Point3d EndPoint => PointAt(EndAngle);
        public override Point3d GetClosestPointTo(Point3d point)
        {
            var v = point - Center;
            v -= Normal * v.DotProduct(Normal);
            var a = ReferenceVector.GetAngleTo(v, Normal);
            var sweep = EndAngle - StartAngle;
            if (a - StartAngle >= 0 && a - StartAngle <= sweep) return PointAt(a);
            return point.DistanceTo(StartPoint) <= point.DistanceTo(EndPoint) ? StartPoint : EndPoint;
        }
    }

    public class Point3dCollection : Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) { foreach (var p in points) Add(p); }
        public void CopyTo(Point3d[] array, int index) => base.CopyTo(array, index);
    }

    public class IntegerCollection : Collection<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) { foreach (var v in values) Add(v); }
    }

    public class DoubleCollection : Collection<double>
    {
    }

    /// <summary>
    /// The kind of a polyline segment. It is kept in this namespace (not beside Polyline) so that a
    /// file importing both the drawing namespace and the project's own SegmentType still compiles.
    /// </summary>
    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    public class Interval
    {
        /// <summary>
        /// The tolerance argument is ignored in this stub and only the two bounds are kept, whereas
        /// the host's Interval stores the tolerance as well.
        /// </summary>
        public Interval(double lowerBound, double upperBound, double tolerance) { LowerBound = lowerBound; UpperBound = upperBound; }
        public double LowerBound { get; }
        public double UpperBound { get; }
        public double Length => UpperBound - LowerBound;
    }

    public class LineSegment2d
    {
        public LineSegment2d(Point2d start, Point2d end) { StartPoint = start; EndPoint = end; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public Vector2d Direction => (EndPoint - StartPoint).GetNormal();
        public Interval GetInterval() => new(0, 1, 0);
        public Point2d EvaluatePoint(double parameter) => StartPoint + (EndPoint - StartPoint) * parameter;
    }

    /// <summary>A 2D arc from a start angle through a signed sweep; its parameter runs 0..|sweep|.</summary>
    public class CircularArc2d
    {
        private readonly double _a0, _sweep;
        public CircularArc2d(Point2d center, double radius, double startAngle, double sweep) { Center = center; Radius = radius; _a0 = startAngle; _sweep = sweep; }
        public Point2d Center { get; }
        public double Radius { get; }
        public bool IsClockWise => _sweep < 0;
        public Interval GetInterval() => new(0, Math.Abs(_sweep), 0);
        public Point2d EvaluatePoint(double parameter)
        {
            var a = _a0 + Math.Sign(_sweep) * parameter;
            return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        }
        public Point2d StartPoint => EvaluatePoint(0);
        public Point2d EndPoint => EvaluatePoint(Math.Abs(_sweep));
    }
}
