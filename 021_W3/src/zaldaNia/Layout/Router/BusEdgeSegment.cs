/*
 * Ties one line segment of an edge to that edge, a corner node and an opaque data key. It also
 * carries a flag for whether the segment may serve as a hub segment. The edge, line, corner and
 * key are fixed at construction. Only the flag can change, and it starts as true.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Router
{
  internal sealed class BusEdgeSegment
  {
    private readonly Edge edge;
    private readonly LineSegment line;
    private readonly Node corner;
    private readonly object dataKey;
    private bool usableAsHubSegment;

    internal BusEdgeSegment(Edge edge, LineSegment line, Node corner, object dataKey)
    {
      this.edge = edge;
      this.line = line;
      this.corner = corner;
      this.dataKey = dataKey;
      usableAsHubSegment = true;
    }

    internal bool useAsHubSegment()
    {
      return usableAsHubSegment;
    }

    internal void setUseAsHubSegment(bool usableAsHubSegment)
    {
      this.usableAsHubSegment = usableAsHubSegment;
    }

    internal object getData()
    {
      return dataKey;
    }

    internal Edge Edge
    {
      get
      {
        return edge;
      }
    }

    internal LineSegment Line
    {
      get
      {
        return line;
      }
    }

    internal Node Corner
    {
      get
      {
        return corner;
      }
    }

    internal bool HorizontalSegment
    {
      get
      {
        // Evaluated from the stored line on every access with a tolerance of 1e-08, so tiny
        // floating-point deviations still count as horizontal.
        return line.IsHorizontal(1e-08);
      }
    }
  }
}
