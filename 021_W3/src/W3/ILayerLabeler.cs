// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Linq;
  using zaldaNia.Analysis;
  using zaldaNia.Layout.Hierarchical;

  internal partial interface ILayerLabeler
  {
    int DoLabeling([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> layerID, [NotNull] YList<Edge> reversedEdges);
  }
}
