// Missing from the first commit; written from its callers (LineWrappingStage).
namespace zaldaNia.Layout
{
  using zaldaNia.Geometry;

  /// <summary>Rectangle arithmetic for the line wrapping stage.</summary>
  internal static class GeometryHelper
  {
    /// <summary>
    /// Stores the smallest rectangle that holds both rectangles in <paramref name="dst"/>, which may
    /// be one of them. A rectangle with a negative width or height is empty and adds nothing.
    /// </summary>
    internal static void Union(IRectangle src1, IRectangle src2, IMutableRectangle dst)
    {
      bool empty1 = src1.Width < 0 || src1.Height < 0;
      bool empty2 = src2.Width < 0 || src2.Height < 0;
      if (empty1 && empty2)
      {
        RectangleExtensions.SetShape(dst, 0, 0, -1, -1);
        return;
      }
      if (empty1)
      {
        RectangleExtensions.SetShape(dst, src2.X, src2.Y, src2.Width, src2.Height);
        return;
      }
      if (empty2)
      {
        RectangleExtensions.SetShape(dst, src1.X, src1.Y, src1.Width, src1.Height);
        return;
      }
      double minX = System.Math.Min(src1.X, src2.X);
      double minY = System.Math.Min(src1.Y, src2.Y);
      double maxX = System.Math.Max(src1.X + src1.Width, src2.X + src2.Width);
      double maxY = System.Math.Max(src1.Y + src1.Height, src2.Y + src2.Height);
      RectangleExtensions.SetShape(dst, minX, minY, maxX - minX, maxY - minY);
    }
  }
}
