// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A map from items to values; an item without a value gives the default.</summary>
  internal partial class ItemMap<T1, T2>
  {
    private readonly System.Collections.Generic.Dictionary<T1, T2> values = new System.Collections.Generic.Dictionary<T1, T2>();

    public T2 this[T1 key]
    {
      get { return values.TryGetValue(key, out T2 value) ? value : default(T2); }
      set { values[key] = value; }
    }
  }
}
