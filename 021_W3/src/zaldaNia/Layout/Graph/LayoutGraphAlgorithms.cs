// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Graph
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Utils;
  using W3;

  public partial class LayoutGraphAlgorithms
  {
    internal partial class Intersection
    {
    }
  }
}
