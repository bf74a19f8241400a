// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System.Collections.Generic;

  /// <summary>A mapper that stands in for a key's data until it is restored.</summary>
  internal abstract partial class MapperBase<T1, T2> : RestoreToken, IMapper<T1, T2>
  {
    public abstract T2 this[T1 key] { get; set; }
  }
}
