// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using zaldaNia.Analysis;
  using System.Collections.Generic;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Layout.Hierarchical.Layering;

  internal partial interface IGraphLayerer
  {
    /// <summary>
    /// Overload that works through a hierarchical layout context and returns nothing, unlike the
    /// overload below.
    /// </summary>
    void AssignLayers(LayoutGraph graph, HierarchicalLayoutContext context);
    /// <summary>
    /// Takes a caller-supplied node-to-int mapper and edge list and returns an int whose meaning
    /// each implementer sets.
    /// </summary>
    int AssignLayers(LayoutGraph graph, IMapper<Node, int> layers, YList<Edge> backEdges);
  }
}
