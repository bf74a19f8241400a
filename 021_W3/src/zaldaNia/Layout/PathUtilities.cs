// Missing from the first commit; written from its callers in PortPlacementStage.
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout
{
  internal static class PathUtilities
  {
    /// <summary>
    /// The points of the path, in order, that lie in neither of the two node boxes (each grown by
    /// eps).
    /// </summary>
    internal static PointD[] GetPointsOutside(IEnumerable<PointD> points, NodeLayout first, NodeLayout second, double eps)
    {
      RectD firstBounds = first.Bounds;
      RectD secondBounds = second.Bounds;
      List<PointD> result = new List<PointD>();
      foreach (PointD point in points)
      {
        if (!firstBounds.Contains(point, eps) && !secondBounds.Contains(point, eps))
        {
          result.Add(point);
        }
      }
      return result.ToArray();
    }
  }
}
