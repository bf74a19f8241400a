// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Circular
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>An ordered list of items (rings, layers) built up front to back.</summary>
  public partial class Sequence<T> : System.Collections.Generic.List<T>
  {
  }
}
