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
  using zaldaNia.Analysis;

  internal partial interface IAggregationAlgorithm
  {
    Boolean bNJN(NodeAggregationSettings config);
    Boolean kNoy(LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, NodeAggregationInfo> nodeAggregationInfos, NodeAggregationSettings config);
  }
}
