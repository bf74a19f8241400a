// Missing from the first commit; written from its callers.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>Partitions the nodes of a graph into groups (clusters).</summary>
  internal static partial class NodeClustering
  {
    /// <summary>
    /// Gives every node the id of a biconnected component it belongs to; a node in several
    /// components (a cut node) joins the largest of them, a node without edges gets an id of its
    /// own. Returns the number of ids used.
    /// </summary>
    internal static int BiconnectedComponentIds(LayoutGraph graph, IMapper<Node, int> componentIds)
    {
      IMapper<Edge, int> edgeComponents = graph.CreateEdgeDataMap<int>();
      YList<Edge>[] components = GraphConnectivity.FindBiconnectedComponents(graph, edgeComponents);
      int nextId = components.Length;
      foreach (Node node in graph.Nodes)
      {
        int best = -1;
        foreach (Edge edge in node.Edges)
        {
          int component = edgeComponents[edge];
          if (best < 0 || components[component].Count > components[best].Count)
          {
            best = component;
          }
        }
        componentIds[node] = best >= 0 ? best : nextId++;
      }
      graph.DisposeDataMap(edgeComponents);
      return nextId;
    }
  }
}
