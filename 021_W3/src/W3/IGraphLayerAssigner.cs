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
  using zaldaNia.Layout.Hierarchical;

  internal partial interface IGraphLayerAssigner
  {
    int AssignLayers(LayoutGraph layoutGraph, IMapper<Node, int> layerIndexDP, YList<Edge> edgesToReverse);
  }
}
