using System.Collections.Generic;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// A hash map that reads a missing key as the default value.
  /// </summary>
  internal class DefaultingHashMap<K, V> : Dictionary<K, V>, IMapper<K, V>
  {
    public DefaultingHashMap()
    {
    }

    public DefaultingHashMap(int capacity) : base(capacity)
    {
    }

    public new V this[K key]
    {
      get { return key != null && TryGetValue(key, out V value) ? value : default(V); }
      set { base[key] = value; }
    }

    /// <summary>Whether the map holds the key.</summary>
    public bool VY7(K key) => ContainsKey(key);

    /// <summary>Removes the key and returns its value.</summary>
    public V zY2(K key)
    {
      V value = this[key];
      Remove(key);
      return value;
    }

    /// <summary>The number of keys held.</summary>
    public int fY5() => Count;
  }
}
