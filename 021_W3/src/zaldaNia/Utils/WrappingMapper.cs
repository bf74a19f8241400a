// Missing from the first commit; written from its caller in PortPlacementStage.
using System;
using System.Collections.Generic;

namespace zaldaNia.Utils
{
  /// <summary>
  /// A mapper laid over another one: values written to it are kept here and read back first, so
  /// the wrapped mapper never changes; unwritten items read through to it. The optional getter,
  /// when given, answers every read instead; the optional action runs after each write.
  /// </summary>
  internal sealed class WrappingMapper<K, V> : IMapper<K, V>
  {
    private readonly IMapper<K, V> wrapped;
    private readonly Action written;
    private readonly DataGetter<K, V> getter;
    private readonly Dictionary<K, V> values = new Dictionary<K, V>();

    internal WrappingMapper(IMapper<K, V> wrapped, Action written, DataGetter<K, V> getter)
    {
      this.wrapped = wrapped;
      this.written = written;
      this.getter = getter;
    }

    public V this[K key]
    {
      get
      {
        if (getter != null)
        {
          return getter(key);
        }
        return values.TryGetValue(key, out V value) ? value : wrapped[key];
      }
      set
      {
        values[key] = value;
        written?.Invoke();
      }
    }
  }
}
