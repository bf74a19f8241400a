using System.Collections.Generic;

namespace W3
{
  /// <summary>
  /// A hashed map that is also a mapper: reading a key without an entry gives the default value.
  /// </summary>
  public class Myk<K, V> : Dictionary<K, V>, zaldaNia.Utils.IMapper<K, V>
  {
    public Myk()
    {
    }

    public Myk(int capacity) : base(capacity)
    {
    }

    /// <summary>The value of the key, or the default when the key has no entry.</summary>
    public new V this[K key]
    {
      get => key != null && TryGetValue(key, out V value) ? value : default(V);
      set => base[key] = value;
    }

    /// <summary>Whether the map is empty.</summary>
    public bool RyI() => Count == 0;

    /// <summary>A map holding the entries of the given one.</summary>
    public Myk(IDictionary<K, V> source) : base(source)
    {
    }
  }
}
