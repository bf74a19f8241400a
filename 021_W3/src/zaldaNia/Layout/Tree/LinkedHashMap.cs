// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A hash map; its callers add and never remove, so it lists its keys in the order they were added.</summary>
  public partial class LinkedHashMap<T1, T2> : System.Collections.Generic.Dictionary<T1, T2>
  {
  }
}
