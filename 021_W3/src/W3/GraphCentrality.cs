/*
 * Computes closeness as the reciprocal of each node's largest shortest-path distance. With
 * weights, one all-pairs call to ShortestPaths.SXky fills a matrix, using weights copied into an
 * array in graph edge order. Without weights, ShortestPaths.mXqk runs once per node into a reused
 * distance array. If a node's largest distance is 0, as for a lone node, 1d / 0 stores positive
 * infinity.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static class GraphCentrality
  {
    internal static void CalculateWeighted(LayoutGraph graph, IMapper<Node, double> nodeData, IMapper<Edge, double> weights,
      bool useInEdges)
    {
      double[] weightArray = new double[graph.Edges.Count];
      int i = 0;
      foreach (Edge edge in graph.Edges)
      {
        weightArray[i] = weights[edge];
        ++i;
      }

      int nodeCount = graph.Nodes.Count;
      double[][] shortestPaths = ArrayOps.NewJaggedArray<double>(nodeCount, nodeCount);
      ShortestPaths.SXky(graph, useInEdges, weightArray, shortestPaths);

      // Row k of the matrix is assigned to the node at the cursor's k-th position, so the cursor
      // advances in step with k.
      var nodes = graph.Create_Node_Cursor();
      for (int k = 0; k != nodeCount; k++)
      {
        double maxDist = 0;
        for (int l = 0; l != nodeCount; l++)
        {
          if (shortestPaths[k][l] > maxDist)
          {
            maxDist = shortestPaths[k][l];
          }
        }

        nodeData[nodes.Current] = 1d / maxDist;
        nodes.Next();
      }
    }

    internal static void CalculateUnweighted(LayoutGraph graph, IMapper<Node, double> nodeData, bool useInEdges)
    {
      double[] distances = new double[graph.Nodes.Count];
      foreach (Node node in graph.Nodes)
      {
        double maxDist = 0;
        ShortestPaths.mXqk(graph, node, useInEdges, distances, null);
        for (int k = 0; k != graph.Nodes.Count; k++)
        {
          if (distances[k] > maxDist)
          {
            maxDist = distances[k];
          }
        }

        nodeData[node] = 1d / maxDist;
      }
    }
  }
}
