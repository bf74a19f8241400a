// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A sorted set (TreeSet implements it); its callers enumerate it in order.</summary>
  internal partial interface ISortedSet<T> : IEnumerable<T>
  {
  }
}
