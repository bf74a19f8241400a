using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;

namespace W3
{
  /// <summary>
  /// Finds the pairs of plane objects whose bounds overlap, by sweeping over the objects sorted by
  /// their left border.
  /// </summary>
  internal static class OverlapSweep
  {
    /// <summary>Receives the pairs of objects whose bounds overlap.</summary>
    internal interface IOverlapHandler
    {
      void OnOverlap(object o1, object o2);
    }

    /// <summary>Reports every pair of the objects whose bounds overlap or touch to the handler.</summary>
    internal static void ReportOverlaps<T>(IEnumerable<T> objects, IOverlapHandler handler) where T : IPlaneObject
    {
      var sorted = objects.Select(o => (Item: o, Bounds: o.Bounds)).Where(e => !e.Bounds.IsEmpty()).OrderBy(e => e.Bounds.X).ToList();
      for (int i = 0; i < sorted.Count; i++)
      {
        RectD a = sorted[i].Bounds;
        for (int j = i + 1; j < sorted.Count && sorted[j].Bounds.X <= a.GetMaxX(); j++)
        {
          RectD b = sorted[j].Bounds;
          if (b.Y <= a.GetMaxY() && a.Y <= b.GetMaxY())
          {
            handler.OnOverlap(sorted[i].Item, sorted[j].Item);
          }
        }
      }
    }
  }
}
