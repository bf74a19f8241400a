// Missing from the first commit; written from its callers (DrawingEmbedder, ClearAreaAlgorithm): map lookups.
namespace W3
{
  using System.Collections.Generic;

  internal static class DictionaryOps
  {
    /// <summary>The value stored for the key, or the default (null) when the map has none.</summary>
    internal static V GetOrDefault<K, V>(IDictionary<K, V> map, K key)
    {
      return map.TryGetValue(key, out V value) ? value : default;
    }
  }
}
