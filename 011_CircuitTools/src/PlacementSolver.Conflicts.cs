using System;
using System.Collections.Generic;
using System.Linq;

internal sealed partial class PlacementSolver
{
    /// <summary>
    /// The ids of the movable pads and tracks that come closer than the clearance to another pad
    /// or track (each a rectangle from X, Y over Width and Height). Of two movable items the
    /// later one gives way; two fixed items never conflict. With an area, only items that touch it
    /// are compared.
    /// </summary>
    private static HashSet<int> FindConflicts(List<Pad> pads, List<Track> tracks, double clearance,
                                              (double, double, double, double)? area = null)
    {
        var items = pads.Select(p => (p.X, p.Y, p.Width, p.Height, p.Id, p.IsFixed))
            .Concat(tracks.Select(t => (t.X, t.Y, t.Width, t.Height, t.Id, t.IsFixed)))
            .Where(i => area == null || Overlaps(i.X, i.Y, i.X + i.Width, i.Y + i.Height, area.Value, 1e-9))
            .ToList();
        var conflicts = new HashSet<int>();
        for (int i = 0; i < items.Count; i++)
        {
            var a = items[i];
            for (int j = i + 1; j < items.Count; j++)
            {
                var b = items[j];
                if ((a.IsFixed && b.IsFixed) || conflicts.Contains(a.Id) || conflicts.Contains(b.Id))
                    continue;
                if (!Overlaps(a.X, a.Y, a.X + a.Width, a.Y + a.Height, (b.X, b.Y, b.X + b.Width, b.Y + b.Height), clearance))
                    continue;
                conflicts.Add(b.IsFixed ? a.Id : b.Id);
            }
        }
        return conflicts;
    }

    /// <summary>Whether two rectangles come closer than the gap.</summary>
    private static bool Overlaps(double minX, double minY, double maxX, double maxY,
                                 (double MinX, double MinY, double MaxX, double MaxY) other, double gap) =>
        minX < other.MaxX + gap && other.MinX < maxX + gap && minY < other.MaxY + gap && other.MinY < maxY + gap;
}
