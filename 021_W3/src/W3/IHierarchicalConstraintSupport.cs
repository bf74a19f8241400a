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
  using zaldaNia.Analysis;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Layout.Hierarchical;

  internal partial interface IHierarchicalConstraintSupport
  {
    Comparison<Node> qNj6(LayoutGraph graph, YList<Node>[] permutation, int[] oldIndices, bool isPreinitialized);
    /// <summary>
    /// IsolatedNodeSequencer keeps an isolated node for which this returns true out of bundling.
    /// Such a node is never hidden with others and gets no hidden nodes put back beside it, though
    /// it may still be moved.
    /// </summary>
    bool XNjI(LayoutGraph graph, Node layerNode);
    /// <summary>
    /// A true result for a and b stops IsolatedNodeSequencer from moving node b past its
    /// predecessor a towards the start of the layer.
    /// </summary>
    bool XNjI(LayoutGraph graph, Node a, Node b);
    void mNjC(LayoutGraph graph, HierarchicalLayoutContext context, bool incremental);
    void mNjZ(LayoutGraph graph, int[] layerIdx, int[] positions);
    void FNjB(LayoutGraph graph, HierarchicalLayoutContext context, bool incremental);
    void QNjs(LayoutGraph graph, HierarchicalLayoutContext context);
    void Dispose();
  }
}
