// Missing from the first commit; written from its caller (EdgeRouter.RouteSimpleEdges): turns an
// orthogonally routed edge into an octilinear one by cutting its corners with diagonal segments.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;

  internal sealed class OctilinearCornerCutter
  {
    private double preferredSegmentLength;

    /// <summary>Sets the preferred length of the diagonal segments.</summary>
    internal void WWi8(double length)
    {
      preferredSegmentLength = length;
    }

    /// <summary>
    /// Replaces each right-angled bend of the edge by a diagonal segment of the preferred length.
    /// A corner takes at most half of each of its two segments, so neighbouring cuts never overlap;
    /// the ports stay where they are.
    /// </summary>
    internal void sWiR(Edge edge)
    {
      PointD[] points = GraphPathHelpers.GetPathPoints(edge);
      if (points.Length < 3 || preferredSegmentLength <= 0)
      {
        return;
      }
      var path = new List<PointD> { points[0] };
      for (int i = 1; i < points.Length - 1; i++)
      {
        PointD previous = points[i - 1];
        PointD bend = points[i];
        PointD next = points[i + 1];
        double inX = previous.X - bend.X, inY = previous.Y - bend.Y;
        double outX = next.X - bend.X, outY = next.Y - bend.Y;
        double inLength = Math.Sqrt(inX * inX + inY * inY);
        double outLength = Math.Sqrt(outX * outX + outY * outY);
        double cut = Math.Min(preferredSegmentLength / Math.Sqrt(2), Math.Min(inLength, outLength) * 0.5);
        bool rightAngle = Math.Abs(inX * outX + inY * outY) < 1e-6 * inLength * outLength;
        if (!rightAngle || cut <= 0)
        {
          path.Add(bend);
          continue;
        }
        path.Add(new PointD(bend.X + inX * cut / inLength, bend.Y + inY * cut / inLength));
        path.Add(new PointD(bend.X + outX * cut / outLength, bend.Y + outY * cut / outLength));
      }
      path.Add(points[points.Length - 1]);
      GraphPathHelpers.SetPathPoints(edge, path.ToArray());
    }
  }
}
