// Missing from the first commit; written from its caller (LevelDistanceCost in SwapAnnealingOptimizer.cs).
namespace W3
{
  using zaldaNia.Geometry;

  internal static class ggaX
  {
    /// <summary>
    /// The distance between the axis-parallel box with the given corners and the segment from
    /// (x1, y1) to (x2, y2): 0 when they meet, else the least distance of an endpoint to the box
    /// or of a box corner to the segment.
    /// </summary>
    internal static double Kga5(PointD topLeft, PointD bottomRight, double x1, double y1, double x2, double y2)
    {
      RectD box = new RectD(topLeft, bottomRight);
      PointD start = new PointD(x1, y1);
      PointD end = new PointD(x2, y2);
      if (box.Contains(start) || box.Contains(end) || box.IntersectsLine(start, end))
      {
        return 0.0;
      }
      double distance = System.Math.Min(RectangleGeometry.GetDistance(box, start), RectangleGeometry.GetDistance(box, end));
      distance = System.Math.Min(distance, topLeft.DistanceToSegment(start, end));
      distance = System.Math.Min(distance, bottomRight.DistanceToSegment(start, end));
      distance = System.Math.Min(distance, new PointD(topLeft.X, bottomRight.Y).DistanceToSegment(start, end));
      return System.Math.Min(distance, new PointD(bottomRight.X, topLeft.Y).DistanceToSegment(start, end));
    }
  }
}
