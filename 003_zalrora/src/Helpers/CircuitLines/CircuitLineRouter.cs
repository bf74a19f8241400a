/*
 * Routes one wire leg between two points through a polygon scene using a best-first search, either
 * over a visibility graph of candidate points or along a fixed set of directions that stop on
 * lines through those points. The constructor offsets the scene polygons once and derives a
 * scale-relative tolerance from the scene's extent. Route builds an obstacle scene per leg, tries
 * TryRoute with three growing search windows treating other devices as hard blockers, then again
 * with them crossable, and finally reports failure. OverDistance decides how far each move may
 * travel and which stretches ride shareable runs; the found path is collapsed by Tie and cut back
 * to the device outlines by TrimToDevices. The counters behind Stats accumulate over every call on
 * the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace zalrora.Helpers.CircuitLines;

public sealed partial class CircuitLineRouter
{
    private readonly RoutingScene _scene;
    private readonly RouterOptions _options;

    /// <summary>
    /// Keep-out polygons offset by -Clearance through Inset; BuildScene adds them as blockers
    /// unless they strictly contain an endpoint.
    /// </summary>
    private readonly List<Polygon> _keepOut;        // KeepOut
    /// <summary>
    /// Device outlines offset the same way, keyed by device id; _scene.Devices keeps the raw
    /// outlines, which soft routing, crossing counts and trimming use instead.
    /// </summary>
    private readonly Dictionary<string, Polygon> _devices; // Devices
    private readonly List<Polygon> _containment;   // Containment

    /// <summary>
    /// Largest side of the bounding box over all raw polygons, never below 1; for a scene spanning
    /// x 0..500 and y 0..200 it is 500, giving _eps = 5e-7 + 1e-9.
    /// </summary>
    private readonly double _extent;
    private readonly double _eps;

    /// <summary>
    /// Counters reported by Stats; nothing resets them.
    /// </summary>
    private int _routeCalls;
    private int _attempts;
    private int _failures;
    private long _expansions;

    public CircuitLineRouter(RoutingScene scene, RouterOptions options)
    {
        _scene = scene;
        _options = options;

        _keepOut = scene.KeepOut.Select(p => Inset(p, options.Clearance)).ToList();
        _devices = scene.Devices.ToDictionary(kv => kv.Key, kv => Inset(kv.Value, options.Clearance));
        _containment = scene.Containment.Select(p => Inset(p, options.Clearance)).ToList();

        var bounds = scene.Containment.Concat(scene.KeepOut).Concat(scene.Devices.Values).ToList();
        // With no polygons at all the box defaults to 0..1, so _extent becomes 1.
        double minx = 0, miny = 0, maxx = 1, maxy = 1;
        if (bounds.Count > 0)
        {
            minx = bounds.Min(p => p.MinX);
            miny = bounds.Min(p => p.MinY);
            maxx = bounds.Max(p => p.MaxX);
            maxy = bounds.Max(p => p.MaxY);
        }
        _extent = Math.Max(1, Math.Max(maxx - minx, maxy - miny));
        _eps = _extent * 1e-9 + 1e-9;
    }

    /// <summary>
    /// Accepts the offset polygon only if its orientation sign matches the input, its area exceeds
    /// 1e-9 and it is simple; a collapsed, flipped or self-crossing result, or an ArgumentException
    /// from Offset, leaves the original polygon in place.
    /// </summary>
    internal static Polygon Inset(Polygon a, double b)
    {
        try
        {
            Polygon c = a.Offset(-b);
            bool ok = Math.Sign(c.SignedArea) == Math.Sign(a.SignedArea)
                      && Math.Abs(c.SignedArea) > 1e-9
                      && c.IsSimple();
            return ok ? c : a;
        }
        catch (ArgumentException)
        {
            return a;
        }
    }

    public (int Calls, long Expanded, int Attempts, int Failures) Stats => (_routeCalls, _expansions, _attempts, _failures);

    /// <summary>
    /// Each leg runs through up to three hard attempts and, if devices exist, up to three soft
    /// ones; the first path found wins.
    /// </summary>
    public LegResult Route(LegRequest leg)
    {
        _routeCalls++;

        double length = (leg.End - leg.Start).Length;
        // A leg whose endpoints lie within 1e-9 of each other returns a two-point result at once,
        // without touching the attempt or failure counters.
        if (length < 1e-9)
        {
            return new LegResult
            {
                Ok = true,
                Points = new[] { leg.Start, leg.End },
                Wire = new[] { leg.Start, leg.End }
            };
        }

        // Spacing scale for the window margins, at least 0.1% of the scene extent so tiny options
        // still give usable windows.
        double clearance = Math.Max(Math.Max(_options.SegmentSpacing, _options.Clearance), _extent * 1e-3);
        double halfLen = length * 0.5;
        double fullLen = length * 2.0;
        // Margins added around the endpoints' box in TryRoute; for a leg of length 10 with a scale
        // of 1 they are 20, 60 and unbounded, since 20·1 exceeds 5 and 60·1 exceeds 20.
        double[] skip = { Math.Max(halfLen, 20 * clearance), Math.Max(fullLen, 60 * clearance), double.PositiveInfinity };

        List<string> warnings = new List<string>();

        // all devices act as obstacles
        Scene sceneHard = BuildScene(leg, warnings, none: false);
        // The hard scene keeps every other device as a blocker; any window that yields a path
        // returns immediately with the hard scene's warnings.
        foreach (double g in skip)
        {
            _attempts++;
            List<P> pts = TryRoute(leg, sceneHard, g);
            if (pts != null) return Finish(leg, Tie(pts), warnings);
        }

        // fallback: other devices may be crossed
        if (_devices.Count > 0)
        {
            // The soft scene gets a throwaway warning list so its warnings do not duplicate those
            // already gathered; it is tried only if some device is neither an endpoint device nor
            // contains an endpoint.
            Scene sceneSoft = BuildScene(leg, new List<string>(), none: true);
            if (sceneSoft.SoftDevices.Count > 0)
            {
                foreach (double g in skip)
                {
                    _attempts++;
                    List<P> pts = TryRoute(leg, sceneSoft, g);
                    if (pts == null) continue;
                    LegResult r = Finish(leg, Tie(pts), warnings);
                    // The warning is added only when the found path actually passes through
                    // another device's interior.
                    if (r.DevicesCrossed > 0) r.Warnings.Add("no clean corridor; device shares the wire's layer");
                    return r;
                }
            }
        }

        // Counted once per failed leg, after all hard and soft windows are exhausted.
        _failures++;

        LegResult fail = new LegResult
        {
            Ok = false,
            Failure = sceneHard.HasContainment
                ? "no corridor through the categories; allow the category on the point"
                : "no corridor"
        };
        fail.Warnings.AddRange(warnings);
        return fail;
    }

    /// <summary>
    /// Points is the full search path; Wire is that path trimmed where it lies inside the raw
    /// source and target device outlines.
    /// </summary>
    private LegResult Finish(LegRequest leg, List<P> pts, List<string> warnings)
    {
        Polygon srcDev = DeviceFor(leg.SourceDeviceId);
        Polygon dstDev = DeviceFor(leg.TargetDeviceId);

        LegResult result = new LegResult
        {
            Ok = true,
            Points = pts,
            Wire = TrimToDevices(pts, srcDev, dstDev, _eps),
            DevicesCrossed = DevicesCrossed(pts, leg)
        };
        result.Warnings.AddRange(warnings);
        return result;
    }

    /// <summary>
    /// Looks up the raw outline; a null or unknown id yields null, which TrimFromStart treats as
    /// nothing to trim.
    /// </summary>
    private Polygon DeviceFor(string id) => id == null ? null : _scene.Devices.TryGetValue(id, out var d) ? d : null;

    /// <summary>
    /// Counts each device at most once, because the segment loop breaks on its first crossing;
    /// endpoint devices and devices containing either endpoint are skipped, matching how BuildScene
    /// excluded them.
    /// </summary>
    private int DevicesCrossed(IReadOnlyList<P> points, LegRequest leg)
    {
        int crossed = 0;
        foreach (var kvp in _scene.Devices)
        {
            if (kvp.Key == leg.SourceDeviceId || kvp.Key == leg.TargetDeviceId) continue;
            if (kvp.Value.ContainsStrict(leg.Start, _eps) || kvp.Value.ContainsStrict(leg.End, _eps)) continue;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                if (SegmentCrossesInterior(kvp.Value, points[i], points[i + 1], _eps)) { crossed++; break; }
            }
        }
        return crossed;
    }

    /// <summary>
    /// Clips segment a→b against every edge's inner half-plane, with outward normals picked by
    /// orientation, and returns the parameter range inside, or null when empty; for a convex
    /// polygon that range is the interior. Example: counterclockwise unit square, a=(-1,0.5),
    /// b=(2,0.5): the left edge gives t ≥ 1/3, the right edge t ≤ 2/3, so the result is (1/3, 2/3).
    /// </summary>
    internal static (double t0, double t1)? SegmentInterior(Polygon poly, P a, P b)
    {
        P d = b - a;
        double t0 = 0, t1 = 1;
        bool cb = poly.SignedArea > 0;

        var verts = poly.Points;
        for (int i = 0; i < verts.Count; i++)
        {
            P u = verts[i];
            P v = verts[(i + 1) % verts.Count];
            P e = v - u;
            P n = cb ? new P(e.Y, -e.X) : new P(-e.Y, e.X);
            double num = n.Dot(u - a);
            double den = n.Dot(d);
            if (Math.Abs(den) < 1e-15)
            {
                // A segment parallel to an edge and on its outer side never enters.
                if (num < 0) return null;
                continue;
            }
            double t = num / den;
            if (den < 0) { if (t > t0) t0 = t; }
            else { if (t < t1) t1 = t; }
            if (t0 > t1) return null;
        }
        return (t0, t1);
    }

    /// <summary>
    /// A crossing needs an overlap longer than 10·eps whose midpoint is strictly inside, so running
    /// along an edge or grazing a vertex does not count; a zero-length segment falls back to point
    /// containment.
    /// </summary>
    internal static bool SegmentCrossesInterior(Polygon poly, P a, P b, double eps)
    {
        double len = (b - a).Length;
        if (len < 1e-12) return poly.ContainsStrict(a, eps);

        var range = SegmentInterior(poly, a, b);
        if (!range.HasValue) return false;
        var (t0, t1) = range.Value;
        if ((t1 - t0) * len <= eps * 10) return false;
        return poly.ContainsStrict(a + (b - a) * ((t0 + t1) / 2), eps);
    }

    /// <summary>
    /// Trims the start against source, then reverses and reuses the same routine for target; if
    /// fewer than two points survive or the survivors collapse to within 10·eps, the untrimmed
    /// points are returned.
    /// </summary>
    public static IReadOnlyList<P> TrimToDevices(
        IReadOnlyList<P> points, Polygon source, Polygon target, double eps = 1e-9)
    {
        var pts = points.ToList();
        if (pts.Count < 2) return pts;

        var t = TrimFromStart(pts, source, eps);
        t.Reverse();
        t = TrimFromStart(t, target, eps);
        t.Reverse();

        if (t.Count < 2 || (t[^1] - t[0]).Length <= eps * 10) return pts;
        return t;
    }

    private static List<P> TrimFromStart(List<P> pts, Polygon poly, double eps)
    {
        // Trimming applies only when the first point is inside the polygon or within 10·eps of its
        // boundary.
        if (poly == null || pts.Count < 2 || (!poly.ContainsStrict(pts[0], eps) && poly.DistanceToBoundary(pts[0]) > eps * 10)) return pts;

        // Scans backward so the cut lands at the last exit from the polygon; the new first point
        // is that segment's exit at t1, followed by the remaining points.
        for (int i = pts.Count - 2; i >= 0; i--)
        {
            if ((pts[i + 1] - pts[i]).Length < 1e-12) continue;
            var tr = SegmentInterior(poly, pts[i], pts[i + 1]);
            if (!tr.HasValue) continue;

            // If the final segment is still inside at its end, the whole path stays in the polygon
            // and is returned unchanged.
            if (i == pts.Count - 2 && tr.Value.t1 >= 1 - 1e-12) return pts;

            P ep = pts[i] + (pts[i + 1] - pts[i]) * tr.Value.t1;
            var r = new List<P> { ep };
            for (int k = i + 1; k < pts.Count; k++)
                if ((pts[k] - r[^1]).Length > 1e-12) r.Add(pts[k]);
            return r.Count >= 2 ? r : pts;
        }
        return pts;
    }

    /// <summary>
    /// When none is true, other devices become soft devices with their raw outlines instead of
    /// blockers with offset outlines.
    /// </summary>
    private Scene BuildScene(LegRequest a, List<string> warnings, bool none)
    {
        var s = new Scene();

        foreach (var kp in _keepOut)
        {
            // Dropping a keep-out area that holds an endpoint lets the leg start or end there at
            // all.
            if (kp.ContainsStrict(a.Start, _eps) || kp.ContainsStrict(a.End, _eps))
            {
                warnings.Add("endpoint inside an arrow-area corridor");
                continue;
            }
            s.Blockers.Add(kp);
        }

        foreach (var (item, poly) in _devices)
        {
            if (item == a.SourceDeviceId || item == a.TargetDeviceId) continue;
            if (poly.ContainsStrict(a.Start, _eps) || poly.ContainsStrict(a.End, _eps)) continue;

            if (none)
                s.SoftDevices.Add(_scene.Devices[item]);
            else
                s.Blockers.Add(poly);
        }

        // Offset zones are preferred; raw zones are used if the endpoints only fit those;
        // otherwise Zones stays empty and HasContainment ends false, so no zone limits the route.
        if (_scene.Containment.Count > 0)
        {
            if (AllInside(_containment, a.Start) && AllInside(_containment, a.End))
            {
                s.Zones = _containment;
            }
            else if (AllInside(_scene.Containment, a.Start) && AllInside(_scene.Containment, a.End))
            {
                s.Zones = _scene.Containment;
            }
            else
            {
                warnings.Add("no wire-area for these endpoints; route falls back to an open corridor across blocked polygons");
            }

            s.HasContainment = s.Zones.Count > 0;
            foreach (var rng in s.Zones) AddEdges(rng, s.ZoneEdges);
        }

        foreach (var seg in _scene.Segments)
        {
            // A run is shareable only when the option is on and the run accepts this leg's circuit
            // and types.
            bool share = _options.ShareRuns && seg.UsableBy(a.CircuitId, a.TypeIds);
            for (int i = 0; i + 1 < seg.Points.Count; i++)
                s.Segments.Add((seg.Points[i], seg.Points[i + 1], share));
        }

        // Candidate points are the endpoints plus every vertex of the blockers, zones and soft
        // devices; duplicates are not removed here.
        s.Candidates.Add(a.Start);
        s.Candidates.Add(a.End);
        foreach (var kp in s.Blockers) s.Candidates.AddRange(kp.Points);
        foreach (var r in s.Zones) s.Candidates.AddRange(r.Points);
        foreach (var o in s.SoftDevices) s.Candidates.AddRange(o.Points);

        // Shareable runs add their own ends so the route can join them; other runs add four points
        // SegmentSpacing past each end on both sides, e.g. run (0,0)-(10,0) with spacing 2 adds
        // (-2,2), (-2,-2), (12,2) and (12,-2).
        foreach (var (p, q, share) in s.Segments)
        {
            if (share)
            {
                s.Candidates.Add(p);
                s.Candidates.Add(q);
            }
            else
            {
                var u = (q - p).Normalized();
                P perp = new P(-u.Y, u.X) * _options.SegmentSpacing;
                P along = u * _options.SegmentSpacing;

                s.Candidates.Add(p - along + perp);
                s.Candidates.Add(p - along - perp);
                s.Candidates.Add(q + along + perp);
                s.Candidates.Add(q + along - perp);
            }
        }

        return s;
    }

    /// <summary>
    /// Slab test of the ray's parameter range [0, limit] against the polygon's box padded by 1e-9;
    /// false means no edge can be hit before limit, so the edge loop is skipped.
    /// </summary>
    private static bool RayMayHit(P origin, P dir, Polygon poly, double limit)
    {
        double x0 = 0, x1 = limit;
        if (!Span(origin.X, dir.X, poly.MinX - 1e-9, poly.MaxX + 1e-9, ref x0, ref x1)) return false;
        return Span(origin.Y, dir.Y, poly.MinY - 1e-9, poly.MaxY + 1e-9, ref x0, ref x1);
    }

    /// <summary>
    /// Narrows [x0, x1] to the part of the ray inside [lo, hi] on one axis; a ray parallel to the
    /// axis passes only if its coordinate already lies in the slab.
    /// </summary>
    private static bool Span(double p, double dir, double lo, double hi, ref double x0, ref double x1)
    {
        bool parallel = Math.Abs(dir) < 1e-15;
        if (parallel)
        {
            return p >= lo && p <= hi;
        }

        double o0 = (lo - p) / dir;
        double o1 = (hi - p) / dir;
        if (o0 > o1) (o0, o1) = (o1, o0);

        if (o0 > x0) x0 = o0;
        if (o1 < x1) x1 = o1;
        return x0 <= x1;
    }

    private static void AddEdges(Polygon keepout, List<(P, P)> to)
    {
        for (int i = 0; i < keepout.Points.Count; i++)
            to.Add((keepout.Points[i], keepout.Points[(i + 1) % keepout.Points.Count]));
    }

    /// <summary>Free distance along the ray before it hits an obstacle, leaves the zones or runs into a foreign line.</summary>
    private double OverDistance(P origin, P dir, Scene s, List<(double, double)> occupy)
    {
        // Distances are ray parameters, so they equal lengths when dir has unit length.
        double best = double.PositiveInfinity;
        // A small nudge past each hit tells whether the ray enters or leaves the polygon there.
        double step = _extent * 1e-7 + 1e-7;

        // Only hits where the ray enters a blocker shorten the distance; leaving one does not.
        foreach (var poly in s.Blockers)
        {
            if (!RayMayHit(origin, dir, poly, best)) continue;

            var verts = poly.Points;
            for (int i = 0; i < verts.Count; i++)
            {
                if (!RayGeometry.HitsSegment(origin, dir, verts[i], verts[(i + 1) % verts.Count], out double t) || t <= _eps || t >= best) continue;

                var mid = origin + dir * (t + step);
                if (poly.ContainsStrict(mid, _eps)) best = t;
            }
        }

        // Starting on a blocker's boundary and heading inward allows no movement, while a start
        // strictly inside a blocker lets the ray leave it.
        if (s.Blockers.Any(poly => poly.ContainsStrict(origin + dir * step, _eps))
            && !s.Blockers.Any(poly => poly.ContainsStrict(origin, _eps)))
            best = 0;

        if (s.HasContainment)
        {
            // Crossing a zone edge to a point outside every zone stops the ray at that edge.
            foreach (var (from, to) in s.ZoneEdges)
            {
                if (!RayGeometry.HitsSegment(origin, dir, from, to, out double t) || t <= _eps || t >= best) continue;

                var mid = origin + dir * (t + step);
                if (!AnyContains(s.Zones, mid, _eps)) best = t;
            }

            var anchor = origin + dir * step;
            // If the point just ahead is in no zone, even with a looser 10·eps, the ray may not
            // move at all.
            if (!AnyContains(s.Zones, anchor, _eps * 10))
                best = 0;
        }

        foreach (var (from, to, share) in s.Segments)
        {
            var u = to - from;
            double len = u.Length;
            if (len < 1e-12) continue;

            var unit = u * (1 / len);
            // Only runs nearly parallel to the ray matter here; crossing a run at an angle does
            // not limit the distance.
            if (Math.Abs(dir.Cross(unit)) > 0.0175) continue;

            double lateral = Math.Abs((from - origin).Cross(dir));
            // Runs at least SegmentSpacing to the side of the ray are ignored.
            if (lateral >= _options.SegmentSpacing - _eps) continue;

            double near = (from - origin).Dot(dir);
            double far = (to - origin).Dot(dir);
            if (near > far) (near, far) = (far, near);
            if (far <= _eps) continue;

            // A shareable run lying on the ray records its overlap in occupy for cheaper cost
            // instead of blocking; a foreign run ahead stops the ray just before it, and one
            // already overlapping the origin stops it at 0.
            if (share && lateral <= _eps * 100)
            {
                occupy?.Add((Math.Max(0, near), far));
            }
            else
            {
                if (near <= _eps)
                {
                    best = 0;
                    break;
                }
                if (near < best)
                    best = Math.Max(0, near - _eps);
            }
        }

        return best;
    }

    private bool AnyContains(List<Polygon> zones, P p, double eps)
    {
        return zones.Any(z => z.ContainsStrict(p, eps));
    }

    private List<P> TryRoute(LegRequest leg, Scene scene, double skip)
    {
        var session = new Session { Router = this, Leg = leg, Scene = scene };
        // The search window is the endpoints' box grown by skip on every side.
        session.MinX = Math.Min(leg.Start.X, leg.End.X) - skip;
        session.MaxX = Math.Max(leg.Start.X, leg.End.X) + skip;
        session.MinY = Math.Min(leg.Start.Y, leg.End.Y) - skip;
        session.MaxY = Math.Max(leg.Start.Y, leg.End.Y) + skip;

        session.Scene = session.Scene.WithBounds(session.MinX, session.MinY, session.MaxX, session.MaxY, Math.Max(_options.Clearance, _options.SegmentSpacing));
        // Only candidates inside the window take part in this attempt.
        var seen = session.Scene.Candidates.Where(session.InBounds).ToList();

        session.Directions = leg.Directions ?? _options.Directions;
        session.Eps = _extent * 1e-7 + 1e-9;
        DirectionSet ds = session.Directions;
        double eps = session.Eps;

        // Fixed-direction mode builds, for each family angle, the normal (-sin, cos) and the
        // sorted distinct projections of the candidates onto it, merging values within eps; angle
        // 0 gives normal (0,1), so offsets are the distinct Y values.
        var family = new List<(P d, double[] offs)>();
        if (!ds.AnyAngle)
        {
            foreach (double ang in ds.Families)
            {
                var d = new P(-Math.Sin(ang), Math.Cos(ang));
                var nums = seen.Select(p => d.Dot(p)).OrderBy(x => x).ToList();
                var offs = new List<double>();
                foreach (double n in nums)
                    if (offs.Count == 0 || n - offs[^1] > eps) offs.Add(n);
                family.Add((d, offs.ToArray()));
            }
        }

        // Sharing discount factor, capped at 1 and exactly 1 when sharing is off.
        session.ShareCost = _options.ShareRuns ? Math.Min(1, _options.ShareCostFactor) : 1;
        double shareMul = session.ShareCost;
        session.MemberEps = eps * 10;
        session.PointIndex = new Dictionary<(long, long), int>();
        session.Points = new List<P>();

        if (ds.AnyAngle)
        {
            session.AddPoint(leg.Start);
            session.AddPoint(leg.End);
            foreach (P c in seen) session.AddPoint(c);
        }

        // A state is a point index plus the previous move's slot: the previous point in any-angle
        // mode, the direction index otherwise; the extra value turns means no previous move.
        session.Turns = ds.AnyAngle ? session.Points.Count : ds.Directions.Count;
        int turns = session.Turns;
        int s0 = session.AddPoint(leg.Start), s1 = session.AddPoint(leg.End);

        session.Best = new Dictionary<long, double>();
        session.Previous = new Dictionary<long, long>();
        session.Closed = new HashSet<long>();
        // Ordered by the first value, ties go to the smaller second value; the comparer never
        // reports two priorities as equal.
        session.Open = new PriorityQueue<long, (double, double, long)>(
            Comparer<(double, double, long)>.Create((x, y) =>
            {
                int c = x.Item1.CompareTo(y.Item1);
                return c != 0 ? c : x.Item2.CompareTo(y.Item2) < 0 ? -1 : 1;
            }));

        session.Sequence = 0;
        // The key packs point index and slot as index·(turns+1)+slot; the start uses slot turns,
        // so the first move never pays a bend penalty.
        long start = session.Key(s0, turns);

        session.Best[start] = 0;
        session.Open.Enqueue(start, (session.Heuristic(leg.Start, turns), 0, session.Sequence++));

        var tmp = new List<(double, double)>();
        int expanded = 0;
        session.DeviceLoad = session.Scene.SoftDevices.Count == 0
            ? 0
            : 4.0 * (session.MaxX - session.MinX + (session.MaxY - session.MinY) + _extent);

        while (session.Open.Count > 0)
        {
            long key = session.Open.Dequeue();
            // Stale queue entries for an already closed state are skipped.
            if (!session.Closed.Add(key)) continue;

            int ci = (int)(key / (turns + 1));
            int prevIdx = (int)(key % (turns + 1));

            // Reaching the end point in any slot finishes the search.
            if (ci == s1) return Rec(key, session.Previous, session.Points, turns);

            _expansions++;
            // Exceeding the expansion cap abandons this window, and Route moves on to the next
            // one.
            if (++expanded > _options.MaxExpansions) return null;

            P cur = session.Points[ci];
            double gCur = session.Best[key];

            // Any-angle mode links the current point to every candidate whose straight line
            // OverDistance leaves fully free, adding the bend penalty when the heading turns or
            // reverses.
            if (ds.AnyAngle)
            {
                P? turnDir = prevIdx == turns ? null : (cur - session.Points[prevIdx]).Normalized();
                foreach (P nxt in seen)
                {
                    P vec = nxt - cur;
                    double len = vec.Length;
                    if (len < eps) continue;

                    P d = vec * (1 / len);
                    tmp.Clear();
                    if (OverDistance(cur, d, session.Scene, tmp) < len - _eps) continue;

                    double bend = turnDir.HasValue
                        && (Math.Abs(turnDir.Value.Cross(d)) > 1e-9 || turnDir.Value.Dot(d) < 0)
                        ? _options.BendPenalty
                        : 0;
                    session.Relax(nxt, ci, TravelCost(len, tmp, shareMul) + session.Distance(cur, nxt), bend, key, gCur);
                }
                continue;
            }

            // Fixed-direction mode moves along each direction only to the nearest family line
            // ahead, and only if that hit lies in the window or at the end and OverDistance allows
            // that far.
            for (int dirIdx = 0; dirIdx < ds.Directions.Count; dirIdx++)
            {
                P d = ds.Directions[dirIdx];
                double nearest = double.PositiveInfinity;

                foreach (var (nrm, offs) in family)
                {
                    double dn = nrm.Dot(d);
                    if (Math.Abs(dn) < 1e-9) continue;
                    double cp = nrm.Dot(cur);
                    double t = OverFamily(offs, cp, dn, eps);
                    if (t < nearest) nearest = t;
                }
                // No family line lies ahead in this direction.
                if (double.IsInfinity(nearest)) continue;

                P hit = cur + d * nearest;
                bool clearHit = session.InBounds(hit) || (hit - leg.End).Length <= eps * 10;
                if (!clearHit) continue;

                tmp.Clear();
                double clean = OverDistance(cur, d, session.Scene, tmp);
                if (nearest > clean + _eps) continue;

                // A hit within 10·eps of the end snaps onto it so the goal index is reached.
                if ((hit - leg.End).Length <= eps * 10) hit = leg.End;
                session.Relax(
                    hit,
                    dirIdx,
                    TravelCost(nearest, tmp, shareMul) + session.Distance(cur, hit),
                    prevIdx == turns || dirIdx == prevIdx ? 0.0 : _options.BendPenalty,
                    key,
                    gCur);
            }
        }

        return null;
    }

    /// <summary>Distance along the ray to the next line of a direction family, beyond the tolerance.</summary>
    private static double OverFamily(double[] offsets, double origin, double dn, double eps)
    {
        // Returns t with offset = origin + t·dn for the first offset beyond eps in the travel
        // direction; with offsets {0,5,10} and origin 5, dn=1 skips 5 and returns 5, and dn=-1
        // steps below the search position to 0 and returns (0-5)/(-1)=5.
        if (offsets.Length == 0) return double.PositiveInfinity;

        double target = origin + Math.Sign(dn) * eps * Math.Abs(dn);
        int idx = Array.BinarySearch(offsets, target);
        if (idx < 0) idx = ~idx;

        if (dn > 0)
        {
            while (idx < offsets.Length && (offsets[idx] - origin) / dn <= eps) idx++;
            return idx < offsets.Length ? (offsets[idx] - origin) / dn : double.PositiveInfinity;
        }

        idx--;
        while (idx >= 0 && (offsets[idx] - origin) / dn <= eps) idx--;
        return idx >= 0 ? (offsets[idx] - origin) / dn : double.PositiveInfinity;
    }

    /// <summary>
    /// Discounts occupied stretches inside [0, length]; length 10, occupy [(2,6)], shareCost 0.5
    /// gives used 4 and cost 6+2=8. Overlapping intervals are summed and the total capped at
    /// length.
    /// </summary>
    private static double TravelCost(double length, List<(double w, double n)> occupy, double shareCost)
    {
        if (shareCost >= 1 || occupy.Count == 0) return length;

        double used = 0;
        foreach (var (w, n) in occupy) used += Math.Max(0, Math.Min(length, n) - Math.Max(0, w));
        used = Math.Min(length, used);
        return length - used + used * shareCost;
    }

    /// <summary>
    /// Follows Previous from the end state back to the start, which has no entry, then reverses to
    /// run start to end.
    /// </summary>
    private static List<P> Rec(long key, Dictionary<long, long> prev, List<P> pts, int turns)
    {
        var list = new List<P>();
        while (true)
        {
            list.Add(pts[(int)(key / (turns + 1))]);
            if (!prev.TryGetValue(key, out long p)) break;
            key = p;
        }
        list.Reverse();
        return list;
    }

    /// <summary>
    /// Drops points within 1e-9 of the last kept point and merges collinear same-direction steps by
    /// replacing the last point, so (0,0),(1,0),(2,0),(2,1) becomes (0,0),(2,0),(2,1); a reversal
    /// is kept as a corner.
    /// </summary>
    internal static List<P> Tie(List<P> input)
    {
        var output = new List<P>();
        foreach (P current in input)
        {
            if (output.Count > 0 && (output[^1] - current).Length < 1e-9) continue;

            if (output.Count >= 2)
            {
                P prevPrev = output[^2];
                P prev = output[^1];
                P d1 = prev - prevPrev;
                P d2 = current - prev;
                P d1n = d1.Normalized();
                if (Math.Abs(d1n.Cross(d2.Normalized())) < 1e-9 && d1.Dot(d2) > 0)
                {
                    output[^1] = current;
                    continue;
                }
            }
            output.Add(current);
        }
        return output;
    }

    /// <summary>
    /// True if the point is strictly inside or on the boundary of any one zone.
    /// </summary>
    private bool AllInside(List<Polygon> zones, P p)
    {
        return zones.Any(z => z.ContainsStrict(p, _eps) || z.DistanceToBoundary(p) <= _eps);
    }

    private sealed partial class Session
    {
        /// <summary>
        /// State of one TryRoute attempt; a fresh Session is built for each window.
        /// </summary>
        public double MinX;
        public CircuitLineRouter Router;
        public double MaxX;
        public double MinY;
        public double MaxY;
        public double Eps;
        public LegRequest Leg;
        public DirectionSet Directions;
        public double ShareCost;
        public double MemberEps;
        public Dictionary<(long, long), int> PointIndex;
        public List<P> Points;
        public int Turns;
        public double DeviceLoad;
        public Scene Scene;
        public HashSet<long> Closed;
        /// <summary>
        /// Best holds the lowest known cost per state key, and Previous holds each state's
        /// predecessor key for Rec.
        /// </summary>
        public Dictionary<long, double> Best;
        public Dictionary<long, long> Previous;
        public PriorityQueue<long, (double, double, long)> Open;
        public long Sequence;
    }

    private sealed partial class Scene
    {
        /// <summary>
        /// True only when BuildScene chose a zone set for the leg's endpoints.
        /// </summary>
        public bool HasContainment;

        public readonly List<(P, P, int)> Joints = new List<(P, P, int)>();
        public readonly List<Polygon> Blockers = new List<Polygon>();
        public readonly List<Polygon> SoftDevices = new List<Polygon>();
        public readonly List<(P, P)> ZoneEdges = new List<(P, P)>();
        public List<Polygon> Zones = new List<Polygon>();
        /// <summary>
        /// Consecutive point pairs of existing runs, with the flag telling whether this leg may
        /// share them.
        /// </summary>
        public readonly List<(P p, P q, bool share)> Segments = new List<(P p, P q, bool share)>();
        public readonly List<P> Candidates = new List<P>();

        [StructLayout(LayoutKind.Auto)]
        internal struct Bounds
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
        }
    }
}
