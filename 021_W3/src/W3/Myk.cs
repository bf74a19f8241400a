using System.Collections.Generic;

namespace W3
{
  /// <summary>
  /// A map whose entries are kept sorted by key.
  /// </summary>
  internal class Myk<K, V> : SortedDictionary<K, V>
  {
    public Myk()
    {
    }

    /// <summary>A sorted map has no capacity to reserve; the size is ignored.</summary>
    public Myk(int capacity)
    {
    }

    public Myk(IComparer<K> comparer) : base(comparer)
    {
    }

    /// <summary>Whether the map is empty.</summary>
    public bool RyI() => Count == 0;
  }
}
