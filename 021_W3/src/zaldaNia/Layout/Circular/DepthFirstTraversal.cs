// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Circular
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.Tree;

  public abstract partial class DepthFirstTraversal
  {
    protected abstract void VisitEdge(Edge edge, Node previous, bool active);
  }
}
