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
  using zaldaNia.Layout.Hierarchical;

  public partial interface IHierarchicalLayoutPortAssigner
  {
    void AssignPorts(LayoutGraph graph, HierarchicalLayoutContext layoutContext);
  }
}
