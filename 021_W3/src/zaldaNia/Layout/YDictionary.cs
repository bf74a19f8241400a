// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A dictionary whose indexer gives the value type's default for a missing key.</summary>
  public partial class YDictionary<T1, T2> : System.Collections.Generic.Dictionary<T1, T2>
  {
    public new T2 this[T1 key]
    {
      get => TryGetValue(key, out T2 value) ? value : default;
      set => base[key] = value;
    }
  }
}
