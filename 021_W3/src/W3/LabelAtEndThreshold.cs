using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// How near an edge label must be to an end of its edge to count as placed at that end.
  /// </summary>
  internal class LabelAtEndThreshold
  {
    /// <summary>
    /// A third of the edge's length, measured along its segments (the lengths from the mapper
    /// when it has them), but at least the preferred distance to the edge.
    /// </summary>
    internal static double qgpB(LayoutGraph graph, Edge edge, EdgeLabelPreferredPlacement placement, IMapper<Edge, double[]> segmentLengths)
    {
      double length = 0;
      double[] lengths = segmentLengths?[edge];
      if (lengths != null)
      {
        foreach (double segment in lengths)
        {
          length += segment;
        }
      }
      else
      {
        PointD[] points = GraphPathHelpers.GetPathPoints(edge);
        for (int i = 1; i < points.Length; i++)
        {
          length += PointD.Distance(points[i - 1], points[i]);
        }
      }
      return System.Math.Max(length / 3, placement.DistanceToEdge);
    }
  }
}
