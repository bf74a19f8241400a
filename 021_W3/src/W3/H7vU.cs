// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System.Collections.Generic;
  using zaldaNia.Layout.Hierarchical;

  internal abstract partial class H7vU
  {
    protected abstract o7v1 uNwd([NotNull] IList<Edge> edges, [NotNull] S7tG interval);
    protected abstract o7v1 aNwW([NotNull] IList<Edge> edges, [NotNull] S7tG interval, [NotNull] o7v1 oldPortDistribution);
  }
}
