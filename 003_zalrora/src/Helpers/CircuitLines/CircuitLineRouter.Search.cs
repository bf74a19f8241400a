using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines;

public sealed partial class CircuitLineRouter
{
    /// <summary>The search state of one leg: its points, state keys, costs and the open queue.</summary>
    private sealed partial class Session
    {
        /// <summary>
        /// Index of the point, adding it when no point lies within the member tolerance; points
        /// are looked up by their position rounded to that tolerance.
        /// </summary>
        public int AddPoint(P p)
        {
            double cell = MemberEps > 0 ? MemberEps : 1e-9;
            var key = ((long)Math.Round(p.X / cell), (long)Math.Round(p.Y / cell));
            if (PointIndex.TryGetValue(key, out int index)) return index;
            index = Points.Count;
            Points.Add(p);
            PointIndex[key] = index;
            return index;
        }

        /// <summary>State key: point index × (turns + 1) + the direction slot it was entered by.</summary>
        public long Key(int pointIndex, int slot) => (long)pointIndex * (Turns + 1) + slot;

        /// <summary>Whether the point lies in the search box, its edges included within the tolerance.</summary>
        public bool InBounds(P p)
            => p.X >= MinX - Eps && p.X <= MaxX + Eps && p.Y >= MinY - Eps && p.Y <= MaxY + Eps;

        /// <summary>
        /// The straight distance to the leg's end at the cheapest shared rate, weighted by the
        /// options' heuristic weight (above 1 trades the cheapest path for fewer expansions).
        /// </summary>
        public double Heuristic(P p, int slot) => Router._options.HeuristicWeight * (Leg.End - p).Length * ShareCost;

        /// <summary>The extra distance charged for a move that runs through a soft device.</summary>
        public double Distance(P from, P to)
        {
            if (DeviceLoad <= 0) return 0;
            P mid = (from + to) * 0.5;
            return Scene.SoftDevices.Any(device => device.ContainsStrict(mid, Eps)) ? DeviceLoad : 0;
        }

        /// <summary>
        /// Offers the state (point, slot) reached from <paramref name="fromKey"/>; it is queued
        /// when this way is cheaper than any way found before.
        /// </summary>
        public void Relax(P point, int slot, double travel, double bend, long fromKey, double costSoFar)
        {
            long key = Key(AddPoint(point), slot);
            if (Closed.Contains(key)) return;
            double cost = costSoFar + travel + bend;
            if (Best.TryGetValue(key, out double known) && known <= cost) return;
            Best[key] = cost;
            Previous[key] = fromKey;
            Open.Enqueue(key, (cost + Heuristic(point, slot), cost, Sequence++));
        }
    }

    private sealed partial class Scene
    {
        /// <summary>
        /// The part of the scene that can touch the box grown by the margin: blockers, soft
        /// devices, runs and candidates outside it are left out; zones stay whole, since
        /// containment is decided against their full outline.
        /// </summary>
        public Scene WithBounds(double minX, double minY, double maxX, double maxY, double margin)
        {
            double x0 = minX - margin, y0 = minY - margin, x1 = maxX + margin, y1 = maxY + margin;
            bool Near(P p) => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1;
            var scene = new Scene { HasContainment = HasContainment, Zones = Zones };
            scene.Joints.AddRange(Joints);
            scene.ZoneEdges.AddRange(ZoneEdges);
            scene.Blockers.AddRange(Blockers.Where(poly => poly.BoxOverlaps(x0, y0, x1, y1)));
            scene.SoftDevices.AddRange(SoftDevices.Where(poly => poly.BoxOverlaps(x0, y0, x1, y1)));
            scene.Segments.AddRange(Segments.Where(s =>
                Math.Max(s.p.X, s.q.X) >= x0 && Math.Min(s.p.X, s.q.X) <= x1
                && Math.Max(s.p.Y, s.q.Y) >= y0 && Math.Min(s.p.Y, s.q.Y) <= y1));
            scene.Candidates.AddRange(Candidates.Where(Near));
            return scene;
        }
    }
}
