// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Utils;

  /// <summary>
  /// A map of items to values: its own storage, or the mapper it is made over. A missing key gives
  /// the default value.
  /// </summary>
  internal partial class DataMap<T1, T2> : IMapper<T1, T2>
  {
    private readonly IMapper<T1, T2> target;

    internal DataMap()
      : this(new DictionaryMap<T1, T2>())
    {
    }

    internal DataMap(IMapper<T1, T2> target)
    {
      this.target = target;
    }

    public T2 this[T1 key]
    {
      get { return target[key]; }
      set { target[key] = value; }
    }

    internal T2 Get(T1 key) => target[key];
  }
}
