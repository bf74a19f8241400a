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

  internal abstract partial class a2rg
  {
    public virtual void DNSe(LayoutGraph graph) { }
    protected virtual void TNSx() { }
    protected virtual void dNS8(List<Node> candidates, List<Node> selection) { }
    public virtual void FNSP(List<Node> candidates, List<Node> selection, List<Node> updatedNodes, YList<Node> order) { }
    public virtual void VNSM(YList<Node> nodes) { }
  }
}
