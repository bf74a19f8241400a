// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Grouping;
  using System;
  using zaldaNia.Layout.Tree;
  using System.Collections.Generic;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Layout.Circular;

  internal abstract partial class egSl
  {
    protected internal abstract void jNDn(LayoutGraph graph);
    internal virtual void vNDc(Bgih substructure, LayoutGraph graph) { }
    internal virtual void uNDt(Bgih substructure, LayoutGraph graph, LayoutGraph targetGraph) { }
  
    /// <summary>
    /// The node of the laid-out graph that the given node of the substructure stands for. The
    /// substructure is laid out on the graph's own nodes, so it is the node itself.
    /// </summary>
    internal Node zgS8(Node node)
    {
      return node;
    }
  }
}
