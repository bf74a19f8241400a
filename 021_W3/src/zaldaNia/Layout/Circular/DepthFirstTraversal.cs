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

  /// <summary>
  /// The circular layout's depth-first walk over the partition tree: the traverser's edge callback
  /// hands each edge to VisitEdge, tree edges (active) before the walk descends through them.
  /// </summary>
  internal abstract partial class DepthFirstTraversal : DfsTraverser
  {
    protected abstract void VisitEdge(Edge edge, Node previous, bool active);

    protected override void EncounterEdge(Edge edge, Node node, bool treeEdge) => VisitEdge(edge, node, treeEdge);
  }
}
