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

  internal partial interface IMinCostFlowSolver
  {
    int XNSc(LayoutGraph graph, Node source, Node sink, IMapper<Edge, int>  costs, IMapper<Edge, int> flow, int supply,  List<SharedCapacityEdges> groups, List<List<SharedCapacityEdges>> groupCycles, IMapper<Edge, Edge> predecessorMap, IMapper<Edge, Edge> successorMap);
  }
}
