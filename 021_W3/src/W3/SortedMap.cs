// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A map that keeps its keys sorted.</summary>
  internal partial class SortedMap<T1, T2> : System.Collections.Generic.SortedDictionary<T1, T2>
  {
    internal SortedMap()
    {
    }

    internal SortedMap(System.Collections.Generic.IComparer<T1> comparer) : base(comparer)
    {
    }

    /// <summary>The key's value; a key not in the map gives the default value.</summary>
    internal new T2 this[T1 key]
    {
      get => TryGetValue(key, out T2 value) ? value : default;
      set => base[key] = value;
    }

    /// <summary>Whether the map is empty.</summary>
    internal bool Gls() => Count == 0;

    /// <summary>The least key.</summary>
    internal T1 QlK() => System.Linq.Enumerable.First(Keys);

    /// <summary>Removes the key and its value.</summary>
    internal void Klq(T1 key) => Remove(key);
  }
}
