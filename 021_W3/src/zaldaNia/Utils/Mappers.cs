using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Utils;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Utils
{
  /// <summary>Reads the value that belongs to an item.</summary>
  public delegate TValue DataGetter<in TKey, out TValue>(TKey key);

  /// <summary>Stores the value that belongs to an item.</summary>
  public delegate void DataSetter<in TKey, in TValue>(TKey key, TValue value);

  /// <summary>Marks a mapper whose values are shared by reference when a context is copied.</summary>
  internal interface IByReferenceMapper<K, V> : IMapper<K, V>
  {
  }

  /// <summary>
  /// Factory methods for the common <see cref="IMapper{K,V}"/> implementations.
  /// </summary>
  public static class Mappers
  {
    /// <summary>A mapper that reads through the getter and writes through the setter; writes are ignored without a setter.</summary>
    [NotNull]
    public static IMapper<K, V> FromDelegate<K, V>([NotNull] DataGetter<K, V> getter, [CanBeNull] DataSetter<K, V> setter = null)
    {
      return new DelegateMapper<K, V>(getter, setter);
    }

    /// <summary>A mapper that gives the same value for every key and ignores writes.</summary>
    [NotNull]
    public static IMapper<K, V> FromConstant<K, V>([CanBeNull] V value)
    {
      return new DelegateMapper<K, V>(key => value, null);
    }

    /// <summary>A new hash-based mapper.</summary>
    [NotNull]
    public static IMapper<K, V> CreateMapper<K, V>([CanBeNull] V defaultValue = default(V))
    {
      return new DictionaryMapper<K, V>(defaultValue);
    }

    /// <summary>A new hash-based mapper.</summary>
    [NotNull]
    public static IMapper<K, V> Create<K, V>([CanBeNull] V defaultValue = default(V))
    {
      return new DictionaryMapper<K, V>(defaultValue);
    }

    /// <summary>A new hash-based mapper for edges.</summary>
    [NotNull]
    public static IMapper<Edge, V> CreateEdgeMapper<V>()
    {
      return new DictionaryMapper<Edge, V>();
    }

    /// <summary>A mapper for nodes that stores the values in the array, at the nodes' indices.</summary>
    [NotNull]
    public static IMapper<Node, V> FromArray<V>([NotNull] V[] values)
    {
      return ArrayMappers.CreateNodeMapper(values);
    }

    /// <summary>A mapper for nodes that stores the values in the array, at the nodes' indices.</summary>
    [NotNull]
    public static IMapper<Node, V> FromNodeArray<V>([NotNull] V[] values)
    {
      return ArrayMappers.CreateNodeMapper(values);
    }

    /// <summary>An integer mapper for the given number of nodes, stored by node index.</summary>
    [NotNull]
    public static IMapper<Node, int> CreateFastNodeMap(int nodeCount)
    {
      return ArrayMappers.CreateNodeMapper(new int[nodeCount]);
    }

    /// <summary>
    /// A mapper that reads and writes through the given one without keeping it alive: once the
    /// owner of the given mapper lets it go, reads give the default value and writes are dropped.
    /// </summary>
    [NotNull]
    public static IMapper<K, V> MakeWeak<K, V>([NotNull] IMapper<K, V> mapper)
    {
      var reference = new WeakReference<IMapper<K, V>>(mapper);
      return new DelegateMapper<K, V>(
          key => reference.TryGetTarget(out IMapper<K, V> target) ? target[key] : default(V),
          (key, value) => { if (reference.TryGetTarget(out IMapper<K, V> target)) target[key] = value; });
    }

    private sealed class DelegateMapper<K, V> : IMapper<K, V>
    {
      private readonly DataGetter<K, V> getter;
      private readonly DataSetter<K, V> setter;

      public DelegateMapper(DataGetter<K, V> getter, DataSetter<K, V> setter)
      {
        this.getter = getter;
        this.setter = setter;
      }

      public V this[K key]
      {
        get { return getter(key); }
        set { setter?.Invoke(key, value); }
      }
    }
  }

  /// <summary>
  /// Mapper helpers that the graph context uses when it copies its data.
  /// </summary>
  internal static class MapperUtils
  {
    /// <summary>
    /// A mapper for the items of a copy that reads and writes the value of the item that
    /// <paramref name="toOriginal"/> gives for each key.
    /// </summary>
    internal static IMapper<TSource, TValue> Compose<TSource, TTarget, TValue>([NotNull] IMapper<TTarget, TValue> mapper, [NotNull] Func<TSource, TTarget> toOriginal, [NotNull] DataKeyMapFactory<TValue> factory)
    {
      return Mappers.FromDelegate<TSource, TValue>(
          key => { TTarget original = toOriginal(key); return original != null ? mapper[original] : factory.FallbackValue; },
          (key, value) => { TTarget original = toOriginal(key); if (original != null) mapper[original] = value; });
    }
  }
}

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// Creates the storage for the values of a data key; a key that is read without a value
  /// gives the key's fallback value.
  /// </summary>
  internal sealed class DataKeyMapFactory<TValue>
  {
    internal DataKeyMapFactory(TValue fallbackValue)
    {
      FallbackValue = fallbackValue;
    }

    internal TValue FallbackValue { get; }

    internal IMapper<TKey, TValue> Create<TKey>() => new DictionaryMapper<TKey, TValue>(FallbackValue);
  }

  /// <summary>
  /// A mapper that stands in the context for a key while another mapper or getter is used;
  /// restoring it brings the key's former mapper back.
  /// </summary>
  internal sealed class CompositeMapper<K, V> : W3.MapperBase<K, V>
  {
    private readonly Action restore;
    private readonly DataGetter<K, V> getter;
    private readonly IMapper<K, V> mapper;

    internal CompositeMapper(Action restore, [NotNull] DataGetter<K, V> getter)
    {
      this.restore = restore;
      this.getter = getter;
    }

    internal CompositeMapper(Action restore, [CanBeNull] IMapper<K, V> mapper)
    {
      this.restore = restore;
      this.mapper = mapper ?? new DictionaryMapper<K, V>();
    }

    public override V this[K key]
    {
      get { return getter != null ? getter(key) : mapper[key]; }
      set
      {
        if (mapper != null)
        {
          mapper[key] = value;
        }
      }
    }

    public override void Restore() => restore();
  }

  /// <summary>
  /// A mapper that reads and writes through the key's former mapper, or through its own storage
  /// when the key had none; restoring it brings the former mapper back. It is a scoped mapper (MapperBase),
  /// as the callers that keep it as one expect.
  /// </summary>
  internal sealed class DelegatingMapper<K, V> : W3.MapperBase<K, V>
  {
    private readonly IMapper<K, V> target;
    private readonly Action memento;

    internal DelegatingMapper([CanBeNull] IMapper<K, V> original, Action memento, [NotNull] DataKeyMapFactory<V> factory)
    {
      target = original ?? factory.Create<K>();
      this.memento = memento;
    }

    public override V this[K key]
    {
      get { return target[key]; }
      set { target[key] = value; }
    }

    public override void Restore() => memento();
  }

  public sealed partial class LayoutGraphContext
  {
    /// <summary>The licence state that the last created graph found.</summary>
    internal static readonly LicensingState Licensing = new LicensingState();

    /// <summary>The state shared by the item lists of all graphs.</summary>
    internal static readonly SuspensionState Instance = new SuspensionState();

    internal sealed class LicensingState
    {
      internal bool HasEnterpriseEdition { get; set; }
    }

    internal sealed class SuspensionState
    {
      /// <summary>While true, appending to an item list leaves the list unchanged.</summary>
      internal bool IsSuspended { get; set; }
    }

    /// <summary>
    /// Registers a writable mapper for the key in the current layer and returns it (callers:
    /// SubstructureHandler, OrientedLayoutGridStage). Nodes read the key's former values until
    /// they get their own; with writeThrough a value is also written to the former mapper, so it
    /// outlives the layer.
    /// </summary>
    internal OverlayMapper<T> bXmP<T>([NotNull] NodeDataKey<T> key, bool writeThrough)
    {
      OverlayMapper<T> overlay = new OverlayMapper<T>(GetItemData(key), writeThrough);
      AddItemData(key, overlay);
      return overlay;
    }

    /// <summary>The writable mapper of bXmP.</summary>
    internal sealed class OverlayMapper<T> : IMapper<Node, T>
    {
      private readonly IMapper<Node, T> former;
      private readonly bool writeThrough;
      private readonly Dictionary<Node, T> values = new Dictionary<Node, T>();

      internal OverlayMapper([CanBeNull] IMapper<Node, T> former, bool writeThrough)
      {
        this.former = former;
        this.writeThrough = writeThrough;
      }

      public T this[Node node]
      {
        get { return values.TryGetValue(node, out T value) ? value : Wuz(node); }
        set
        {
          values[node] = value;
          if (writeThrough && former != null)
          {
            former[node] = value;
          }
        }
      }

      /// <summary>The key's former value for the node (default when the key had no data).</summary>
      internal T Wuz(Node node)
      {
        return former != null ? former[node] : default(T);
      }
    }
  }
}

namespace zaldaNia.Layout.Data
{
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Receives the data providers of a graph context one by one, each with its key.
  /// </summary>
  internal abstract class DataProviderVisitor
  {
    public virtual void SetDataProvider<T>(ValueDataKey<T> dataKey, T data)
    {
    }

    public virtual void SetNullableDataProvider<T>(ValueDataKey<T> dataKey, T? data) where T : struct
    {
      if (data.HasValue)
      {
        SetDataProvider(dataKey, data.Value);
      }
    }

    public virtual void SetDataProvider<T>(NodeDataKey<T> dataKey, IMapper<Node, T> mapper, bool copyReference)
    {
    }

    public virtual void SetDataProvider<T>(EdgeDataKey<T> dataKey, IMapper<Edge, T> mapper, bool copyReference)
    {
    }

    public virtual void SetDataProvider<T>(NodeLabelDataKey<T> dataKey, IMapper<NodeLabel, T> mapper)
    {
    }

    public virtual void SetDataProvider<T>(EdgeLabelDataKey<T> dataKey, IMapper<EdgeLabel, T> mapper)
    {
    }
  }
}
