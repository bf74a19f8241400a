// Missing from the first commit; written from its callers (the layout data classes' value conversions).
namespace W3
{
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Geometry;

  /// <summary>
  /// Converts the values set on layout data into immutable copies, so later changes to the
  /// caller's points and sizes do not reach the layout.
  /// </summary>
  internal static class ImmutableLayoutValues
  {
    internal static IPoint XXDJ(IPoint point) => point?.ToPointD();

    internal static ISize FXDT(ISize size) => size?.ToSizeD();

    internal static IEnumerable<PointD> SXDv(IEnumerable<IPoint> points) => points?.Select(p => p.ToPointD()).ToList();
  }
}
