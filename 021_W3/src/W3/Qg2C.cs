/*
 * Lays out a subgraph with the TwoPageBookPlanarizer base after simplifying the graph. Self-loops
 * go first, then every edge but the first one between each pair of nodes; both are pushed into
 * removedEdges. Then cNit runs on a new PlanarizationInfo that shares the embedding's weight
 * provider. Edges the planarization marks temporary are recorded in the embedding as reversed,
 * linked to their reverse edge, and made permanent. Finally, the edges from vNiq are appended to
 * the same list, which nND1 exposes to the caller.
 */
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
  /// <summary>
  /// Subgraph layouter that sets self-loops and parallel edges aside before running the base layout.
  /// </summary>
  internal sealed class Qg2C : TwoPageBookPlanarizer, ISubgraphLayouter {
    /// <summary>
    /// One list is reused across calls; iNDl clears it first, so it holds only the latest run's
    /// edges.
    /// </summary>
    private readonly YList<Edge> removedEdges;

    public Qg2C() {
      removedEdges = new YList<Edge>();
    }

    public YList<Edge> nND1() {
      return removedEdges;
    }

    public void iNDl(PlanarEmbeddingData graph) {
      C2Mu = graph.GetGraph();
      PlanarizationInfo layout = new PlanarizationInfo(C2Mu);
      layout.SetWeightProvider(graph.GetEmbedding().GetWeightProvider());
      nND1().Clear();

      // Self-loops are removed first so the parallel-edge pass never maps a node to itself.
      RemoveSelfLoops();
      RemoveParallelEdges();

      // The node orderer must be set before cNit runs.
      g2MM = new SubtreeNodeOrderer(graph.GetGraph(), graph.GetHierarchy());
      cNit(layout);

      foreach (Edge edge in C2Mu.Edges) {
        if (layout.IsTemporary(edge)) {
          // Each temporary edge is recorded as reversed and then made permanent;
          // ValidateSubgraphLayout later removes these reversed edges if its check fails.
          graph.SetReversed(edge, true);
          layout.SetTemporary(edge, false);
          Edge origEdge = layout.GetReverse(edge);
          graph.SetReverseEdge(edge, origEdge);
        }
      }

      nND1().AddAll(vNiq());
      layout.Dispose();
    }

    /// <summary>
    /// Removes self-loops.
    /// </summary>
    private void RemoveSelfLoops() {
      foreach (Edge edge in C2Mu.Edges) {
        if (edge.SelfLoop) {
          // remove the current edge
          nND1().Push(edge);
          C2Mu.Remove(edge);
        }
      }
    }

    /// <summary>
    /// Removes parallel edges.
    /// </summary>
    private void RemoveParallelEdges() {
      // Maps each neighbour of the current node to the first edge seen to it. For example, if node
      // a has e1 and e2 to b, e1 is stored and e2 is removed.
      IMapper<Node, Edge> nodeEdgeMap = C2Mu.CreateNodeDataMap<Edge>();
      foreach (Node node in C2Mu.Nodes) {
        foreach (Edge edge in node.Edges) {
          Node oppositeNode = edge.Opposite(node);
          Edge e2 = nodeEdgeMap[oppositeNode];
          // An edge already stored for this neighbour is skipped rather than removed.
          if ((object) e2 != (object) edge) {
            // different parallel edge
            if (e2 == null) {
              nodeEdgeMap[oppositeNode] = edge;
            } else {
              // remove the current edge
              nND1().Push(edge);
              C2Mu.Remove(edge);
            }
          }
        }
        // finally reset nodeEdgeMap
        foreach (Edge edge in node.Edges) {
          Node oppositeNode = edge.Opposite(node);
          nodeEdgeMap[oppositeNode] = null;
        }
      }
      C2Mu.DisposeDataMap(nodeEdgeMap);
    }
  }
}
