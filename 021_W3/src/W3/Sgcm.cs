// Missing from the first commit; written from its caller (Mg9o's allowed areas for node swaps).
namespace W3
{
  using zaldaNia.Geometry;

  /// <summary>Free areas around rectangles.</summary>
  internal static class Sgcm
  {
    /// <summary>
    /// For each rectangle, the area it may grow into: it starts at the rectangle and reaches, within
    /// the rectangle's bounding area, first sideways and then up and down, up to the nearest other
    /// rectangle that lies beside it. The result is indexed like the input.
    /// </summary>
    internal static RectD[] ygcE(RectD[] rectangles, RectD[] areas)
    {
      var result = new RectD[rectangles.Length];
      for (int i = 0; i < rectangles.Length; i++)
      {
        RectD rect = rectangles[i];
        RectD area = areas[i];
        double left = System.Math.Min(area.X, rect.X);
        double right = System.Math.Max(area.GetMaxX(), rect.GetMaxX());
        for (int j = 0; j < rectangles.Length; j++)
        {
          RectD other = rectangles[j];
          if (j == i || !Overlap(other.Y, other.GetMaxY(), rect.Y, rect.GetMaxY()))
          {
            continue;
          }
          if (other.GetMaxX() <= rect.X)
          {
            left = System.Math.Max(left, other.GetMaxX());
          }
          else if (other.X >= rect.GetMaxX())
          {
            right = System.Math.Min(right, other.X);
          }
        }
        double top = System.Math.Min(area.Y, rect.Y);
        double bottom = System.Math.Max(area.GetMaxY(), rect.GetMaxY());
        for (int j = 0; j < rectangles.Length; j++)
        {
          RectD other = rectangles[j];
          if (j == i || !Overlap(other.X, other.GetMaxX(), left, right))
          {
            continue;
          }
          if (other.GetMaxY() <= rect.Y)
          {
            top = System.Math.Max(top, other.GetMaxY());
          }
          else if (other.Y >= rect.GetMaxY())
          {
            bottom = System.Math.Min(bottom, other.Y);
          }
        }
        result[i] = new RectD(left, top, right - left, bottom - top);
      }
      return result;
    }

    private static bool Overlap(double min1, double max1, double min2, double max2)
    {
      return min1 < max2 && min2 < max1;
    }
  }
}
