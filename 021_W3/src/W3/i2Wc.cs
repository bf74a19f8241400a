// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class i2Wc
  {
    internal partial class K5hm
    {
    }
    internal partial class o5kO
    {
    }

    /// <summary>
    /// Rounds a shift to the nearest multiple of the grid spacing, so nodes on the grid stay on it;
    /// without a grid (spacing 0 or less) the shift is kept.
    /// </summary>
    internal static double C2g3(double delta, double gridSpacing)
    {
      return gridSpacing > 0 ? System.Math.Round(delta / gridSpacing) * gridSpacing : delta;
    }
  }
}
