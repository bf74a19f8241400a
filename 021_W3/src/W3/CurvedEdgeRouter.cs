/*
 * Runs a curve routing stage over the whole graph with label placement turned off, while the
 * route-edges key temporarily marks only the edges in the given set for routing.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class CurvedEdgeRouter
  {
    private CurvedEdgeRouter() { }

    internal static void RouteCurved(LayoutGraph graph, HashSet<Edge> edgesToBeRouted)
    {
      var stage = new CurveRoutingStage(null) { EdgeLabelPlacement = BasicEdgeLabelPlacement.Ignore, NodeLabelPlacement = BasicNodeLabelPlacement.Ignore };
      using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, new DataGetter<Edge, bool>(edgesToBeRouted.Contains)))
      {
        stage.ApplyLayout(graph);
      }
    }
  }
}
