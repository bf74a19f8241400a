// Missing from the first commit; written from its caller in RadialGroupLayout.
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Router
{
  internal static class FinalLayoutEdgeRouter
  {
    /// <summary>
    /// Gives the edge the points as its bends; the ports of the edge stay where they are.
    /// </summary>
    internal static void RouteEdgeConsideringPorts(Edge edge, IEnumerable<PointD> points)
    {
      edge.ClearBends();
      foreach (PointD point in points)
      {
        edge.AddBend(point.X, point.Y);
      }
    }
  }
}
