// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Utils;

  /// <summary>A map whose lookup of a missing key gives the default value, as its callers test.</summary>
  public partial class DictionaryMap<T1, T2> : IMapper<T1, T2>
  {
    private readonly Dictionary<T1, T2> map = new Dictionary<T1, T2>();

    public T2 this[T1 key]
    {
      get { return map.TryGetValue(key, out var value) ? value : default(T2); }
      set { map[key] = value; }
    }

    public ICollection<T2> Values => map.Values;
  }
}
