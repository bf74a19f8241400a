// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A hash map whose lookup of a missing key gives the default value (callers test for null): the W3 map.</summary>
  public partial class HashMap<T1, T2> : Myk<T1, T2>
  {
    public HashMap()
    {
    }

    public HashMap(int capacity) : base(capacity)
    {
    }
  }
}
