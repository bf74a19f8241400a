using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3 {
  internal class Xg2v : StubEdgeLabelHandler {
    public Xg2v(IMapper<Edge, List<EQJ>> edge2Labels) {
      U2Vl = edge2Labels;
    }

    /// <summary>
    /// Registers a node label map under z2VE and collects the labels of every edge before attaching
    /// itself to the layout.
    /// </summary>
    public override void ANSO(PlanarizationInfo layout, IMapper<Edge, EQJ[]> result, int subgraphLayouter) {
      OwnerField = layout;
      OffsetField = subgraphLayouter;
      graph = layout.GetGraph();
      LabelPerNodeDp = graph.CreateNodeDataMap<EQJ>();
      graph.Context.AddItemData<EQJ>(StubEdgeLabelHandler.z2VE, LabelPerNodeDp);

      // collect the labels of all edges
      foreach (Edge edge in graph.Edges) {
        List<EQJ> labels = U2Vl[edge];
        if (labels != null && labels.Count > 0) {
          CollectionUtil.AddAll(Y2VO, labels);
        }
      }

      layout.AddListener(this);
      AlgorithmField = CreateLabelAlgorithm();
    }

    /// <summary>
    /// Transfers the layout results to the real graph instance.
    /// </summary>
    /// <param name="graph">the graph instance to apply the results to</param>
    /// <param name="layout">the layout pipeline</param>
    /// <param name="result"></param>
    /// <param name="mergedEdges"></param>
    public void Pg2U(PlanarEmbeddingData graph, PlanarizationInfo layout, IMapper<Edge, EQJ[]> result, YList<Edge> mergedEdges) {
      OwnerField = layout;
      this.graph = layout.GetGraph();
      // prepare node labels
      if (LabelPerNodeDp != null) {
        this.graph.DisposeDataMap<EQJ>(LabelPerNodeDp);
      }
      LabelPerNodeDp = this.graph.CreateNodeDataMap<EQJ>();
      this.graph.Context.AddItemData<EQJ>(StubEdgeLabelHandler.z2VE, LabelPerNodeDp);

      foreach (Edge edge in mergedEdges) {
        List<EQJ> labels = U2Vl[edge];
        // if there was no edge data for the edge then we can skip the edge while processing the labels
        if (labels != null && !CollectionOps.IsNullOrEmpty<EQJ>(labels)) {
          YList<Edge> labelPath = graph.GetEdgeList(edge);
          if (labelPath != null) {
            // Masked pieces are removed first, so that labels are only put on edges that stay in
            // the graph.
            if (graph.IsInserted(edge)) {
              // in this case, there may be masked edges in the labelPath
              xg2n(labelPath, graph);
            }
            tg2H(edge, labelPath.ToArray());
          }
        }
      }
      layout.AddListener(this);
    }

    /// <summary>
    /// Removes all masked parts of the edge path.
    /// </summary>
    private void xg2n(YList<Edge> p, PlanarEmbeddingData graph) {
      // RemoveAt removes the item at the cursor, and the cursor then moves on with Next.
      ICursor<Edge> pathCursor = p.GetCursor();
      while (pathCursor.Ok) {
        Edge mergedEdge = pathCursor.Current;
        if (graph.IsDeleted(mergedEdge)) {
          p.RemoveAt(pathCursor);
        }
        pathCursor.Next();
      }
    }

    /// <summary>
    /// distributes labels representing different positions of one edge label to the edges of the given label path.
    /// </summary>
    private void tg2H(Edge baseEdge, Edge[] labelEdges) {
      List<EQJ> baseLabels = U2Vl[baseEdge];
      // An empty path or no labels leaves the mapping unchanged. With one edge, that edge gets the
      // full label list.
      if (baseLabels == null || CollectionOps.IsNullOrEmpty<EQJ>(baseLabels) || labelEdges.Length == 0) {
        return;
      }
      if (labelEdges.Length == 1) {
        U2Vl[labelEdges[0]] = baseLabels;
        return;
      }

      // split labels into source, target and middle pos. labels
      List<EQJ> sourceEdgeLabels = new List<EQJ>();
      List<EQJ> targetEdgeLabels = new List<EQJ>();
      List<EQJ> middleEdgeLabels = new List<EQJ>();
      foreach (EQJ label in baseLabels) {
        LabelAlongEdgePlacements lpae = label.pQF.PlacementAlongEdge;
        if (lpae == LabelAlongEdgePlacements.AtSource) {
          sourceEdgeLabels.Add(label);
        } else if (lpae == LabelAlongEdgePlacements.AtTarget) {
          targetEdgeLabels.Add(label);
        } else {
          middleEdgeLabels.Add(label);
        }
      }
      // With two edges, the first gets the source labels and the second gets the middle and target
      // labels.
      if (labelEdges.Length == 2) {

        U2Vl[labelEdges[0]] = sourceEdgeLabels;
        CollectionOps.AddAll(middleEdgeLabels, targetEdgeLabels);
        U2Vl[labelEdges[1]] = middleEdgeLabels;
      } else {
        // source edge
        Edge sourceEdge = labelEdges[0];
        // target edge
        Edge lEdge = labelEdges[labelEdges.Length - 1];
        // middle edge
        int middleIndex = (labelEdges.Length + 1) / 2 - 1;
        Edge middleEdge = labelEdges[middleIndex];

        U2Vl[sourceEdge] = sourceEdgeLabels;
        U2Vl[lEdge] = targetEdgeLabels;
        U2Vl[middleEdge] = middleEdgeLabels;
      }
    }

    /// <summary>
    /// Sorts EQJs by their placeAlongEdge values.
    /// </summary>
    internal sealed class PlaceAlongEdgeComparer : IComparer<EQJ> {
      public int Compare(EQJ first, EQJ second) {
        if (first == null || second == null) {
          return W3.IEnumerableExtensions.CompareNulls(first, second);
        }
        int firstRank = Rank(first.pQF.PlacementAlongEdge);
        int secondRank = Rank(second.pQF.PlacementAlongEdge);

        if (firstRank < secondRank) {
          return -1;
        }
        if (firstRank > secondRank) {
          return 1;
        }
        return 0;
      }
      private int Rank(LabelAlongEdgePlacements placement) {
        if (placement == LabelAlongEdgePlacements.AtSource) {
          return 0;
        }
        if (placement == LabelAlongEdgePlacements.AtTarget) {
          return 2;
        }
        return 1;
      }
    }
  }
}
