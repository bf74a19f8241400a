// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System.Collections.Generic;
  using System;
  using System.Linq;
  using zaldaNia.Analysis;

  internal abstract partial class YgaN
  {
    public abstract void Initialize(zaldaNia.Layout.Graph.LayoutGraph a, System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> b);
    public abstract void Prepare(zaldaNia.Layout.Graph.LayoutGraph a);
    public abstract void YNjr(zaldaNia.Layout.Graph.Node a, zaldaNia.Layout.Graph.Node b);
    public abstract void UNjo(zaldaNia.Layout.Graph.Node a, zaldaNia.Layout.Graph.Node b);
  }
}
