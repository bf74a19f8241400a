// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Hierarchical;
  using System.Collections.Generic;
  using System.Linq;

  internal abstract partial class tgze
  {
    protected abstract void UNjK(Node node, O7DV side, List<X7TI> batch, S7tG interval, bool flag);
  }
}
