// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Circular
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A map whose lookup of a missing key gives the value type's default.</summary>
  public partial class LookupMap<T1, T2>
  {
    private readonly System.Collections.Generic.Dictionary<T1, T2> entries = new System.Collections.Generic.Dictionary<T1, T2>();

    public T2 this[T1 key]
    {
      get => entries.TryGetValue(key, out T2 value) ? value : default;
      set => entries[key] = value;
    }

    public bool ContainsKey(T1 key) => entries.ContainsKey(key);
  }
}
