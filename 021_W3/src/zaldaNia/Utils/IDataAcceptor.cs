// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Utils
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using W3;

  public partial interface IDataAcceptor<T1, T2, T3, T4>
  {
    /// <summary>Registers a mapper that gives each node its value under the key.</summary>
    void AddValueMapping<TValue>(NodeDataKey<TValue> key, IMapper<T1, TValue> mapper);

    /// <summary>Registers a mapper that gives each edge its value under the key.</summary>
    void AddValueMapping<TValue>(EdgeDataKey<TValue> key, IMapper<T2, TValue> mapper);
  }
}
