// Stands in for the CAD host's .NET API: the curve intersection math behind Entity.IntersectWith.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class CurveMath
    {
        private const double Eps = 1e-9;

        /// <summary>Intersections of two curves, piece by piece; the extend options lengthen lines and close arcs.</summary>
        public static List<Point3d> Intersect(Curve a, Curve b, Intersect mode)
        {
            bool extA = mode == DatabaseServices.Intersect.ExtendThis || mode == DatabaseServices.Intersect.ExtendBoth;
            bool extB = mode == DatabaseServices.Intersect.ExtendArgument || mode == DatabaseServices.Intersect.ExtendBoth;
            var sa = a.Segments(); var sb = b.Segments();
            var result = new List<Point3d>();
            for (int i = 0; i < sa.Count; i++)
                for (int j = 0; j < sb.Count; j++)
                {
                    bool ea = extA && !a.Closed && (i == 0 || i == sa.Count - 1);
                    bool eb = extB && !b.Closed && (j == 0 || j == sb.Count - 1);
                    foreach (var p in Candidates(sa[i], sb[j]))
                        if (OnSeg(sa[i], p, ea) && OnSeg(sb[j], p, eb)) result.Add(p);
                }
            return result;
        }

        private static bool OnSeg(Seg s, Point3d p, bool extend)
        {
            var t = s.Closest(p, true);
            if (p.DistanceTo(s.At(t)) > 1e-6) return false;
            return extend || s.Contains(t);
        }

        /// <summary>Intersection points of the unbounded carriers (lines, full circles) of two pieces.</summary>
        private static IEnumerable<Point3d> Candidates(Seg a, Seg b)
        {
            // Spline pieces arrive here as straight chords between their points, so a spline's
            // intersections lie on that polyline rather than on the smooth curve the host
            // intersects.
            if (!a.IsArc && !b.IsArc)
            {
                var r = new Line3d(a.P0, a.P1).IntersectWith(new Line3d(b.P0, b.P1));
                return r ?? Enumerable.Empty<Point3d>();
            }
            if (a.IsArc && b.IsArc) return CircleCircle(a, b);
            return a.IsArc ? LineCircle(b, a) : LineCircle(a, b);
        }

        private static IEnumerable<Point3d> LineCircle(Seg line, Seg circle)
        {
            var d = line.P1 - line.P0; var f = line.P0 - circle.C;
            double A = d.DotProduct(d), B = 2 * f.DotProduct(d), C = f.DotProduct(f) - circle.R * circle.R;
            if (A < Eps) yield break;
            var disc = B * B - 4 * A * C;
            if (disc < -Eps * Math.Max(1, B * B)) yield break;
            disc = Math.Sqrt(Math.Max(0, disc));
            yield return line.P0 + d * ((-B - disc) / (2 * A));
            if (disc > Eps) yield return line.P0 + d * ((-B + disc) / (2 * A));
        }

        private static IEnumerable<Point3d> CircleCircle(Seg a, Seg b)
        {
            var v = b.C - a.C; var d = v.Length;
            if (d < Eps || d > a.R + b.R + Eps || d < Math.Abs(a.R - b.R) - Eps) yield break;
            var x = (d * d + a.R * a.R - b.R * b.R) / (2 * d);
            var h = Math.Sqrt(Math.Max(0, a.R * a.R - x * x));
            var u = v / d; var perp = a.N.CrossProduct(u).GetNormal();
            var m = a.C + u * x;
            yield return m + perp * h;
            if (h > Eps) yield return m - perp * h;
        }
    }
}
