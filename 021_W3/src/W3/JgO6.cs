// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Layout.Circular;

  internal abstract partial class JgO6
  {
    internal abstract List<Bgih> kNDw(LayoutGraph graph);
    public virtual void Restore() { }
    protected internal virtual object sNDJ(Node node) { return default; }
  }
}
