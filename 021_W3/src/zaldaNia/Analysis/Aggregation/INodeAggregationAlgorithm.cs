// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Analysis.Aggregation
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;
  using zaldaNia.Analysis;

  public partial interface INodeAggregationAlgorithm
  {
    bool IsApplicable(AggregationContext context);
    bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context);
  }
}
