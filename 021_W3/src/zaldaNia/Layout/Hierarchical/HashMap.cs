// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A hash map whose lookup of a missing key gives the default value (callers test for null).</summary>
  public partial class HashMap<T1, T2> : System.Collections.Generic.Dictionary<T1, T2>
  {
    public HashMap()
    {
    }

    public HashMap(int capacity) : base(capacity)
    {
    }

    public new T2 this[T1 key]
    {
      get => TryGetValue(key, out T2 value) ? value : default;
      set => base[key] = value;
    }
  }
}
