/*
 * Runs an orthogonal layout on a PlanarEmbeddingData and the graph it wraps. The embedding is
 * first set from the PlanarizationInfo. A subgraph layouter, chosen by an integer setting, then
 * sets some edges aside. The graph then goes through connector decomposition, adjacency sorting,
 * out-edge classification, compaction and optional route improvement. At the end, label subpaths
 * are gathered back and each original edge's descriptor is copied onto its unmasked replacement
 * edges. Settings sit in fields behind paired getter/setter methods, and eNin must supply the
 * PlanarizationInfo before oNiB or Dispose is called.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3 {
  /// <summary>
  /// Runs the steps of the orthogonal layout on a prepared graph.
  /// </summary>
  internal sealed class OrthogonalLayoutStepRunner : g2x0, k2hL {
    LayoutGraph graph;
    /// <summary>
    /// Taken from the embedding in igWp and passed to GroupwiseBundleFinder.lgWG when a layout from
    /// algorithm 1 is checked.
    /// </summary>
    GroupVisitorTree decomposition;

    PlanarizationInfo layout;
    PlanarEmbeddingData orthogonalGraph;

    /// <summary>
    /// Edges whose label chains gg26 trims at the end of oNiB; this list is assigned only in the
    /// constructor.
    /// </summary>
    readonly YList<Edge> sortedEdges;
    /// <summary>
    /// Edges set aside by the subgraph layouter; compaction receives them, and
    /// ValidateSubgraphLayout reinserts them before a retry.
    /// </summary>
    YList<Edge> removedEdges;
    /// <summary>
    /// Set when oNiB starts, so the time budget checked in CanImproveRoutes covers every step
    /// before route improvement.
    /// </summary>
    DateTime startTime;
    LayoutAbortController abortController;
    /// <summary>
    /// Selects the layouter in CreateSubgraphLayouter: 0 or 1, and any other value throws there; it
    /// stays 0 until MgW0 is called.
    /// </summary>
    int subgraphAlgorithm;
    bool improveRoutes;
    BusComponentAssigner labelHandler;

    /// <summary>
    /// long.MaxValue means CanImproveRoutes never compares against elapsed time.
    /// </summary>
    long maximumDuration = long.MaxValue;
    bool enhancedCompaction = true;

    /// <summary>
    /// Convenience Constructor.
    /// </summary>
    public OrthogonalLayoutStepRunner(PlanarEmbeddingData leveledGraph, YList<Edge> sortEdgeMapping) {
      // igWp also caches the graph and hierarchy, so the runner works on the same objects the
      // embedding holds.
      igWp(leveledGraph);
      sortedEdges = sortEdgeMapping;
    }

    public void Dispose() {
      layout.Dispose();
    }

    public long IgWk() {
      return maximumDuration;
    }

    public void RNi6(long value) {
      maximumDuration = value;
    }

    public PlanarEmbeddingData ogWh() {
      return orthogonalGraph;
    }

    public void igWp(PlanarEmbeddingData value) {
      orthogonalGraph = value;
      graph = orthogonalGraph.GetGraph();
      decomposition = orthogonalGraph.GetHierarchy();
    }

    public void eNin(PlanarizationInfo value) {
      layout = value;
    }

    public int lgWf() {
      return subgraphAlgorithm;
    }

    public void MgW0(int value) {
      subgraphAlgorithm = value;
    }

    public bool dgWs() {
      return enhancedCompaction;
    }

    public void RgW6(bool value) {
      enhancedCompaction = value;
    }

    public bool FgW4() {
      return improveRoutes;
    }

    public void UgWz(bool value) {
      improveRoutes = value;
    }

    YList<Edge> CollectPathEdges() {
      YList<Edge> regularEdges = new YList<Edge>();
      // Each returned list is one biconnected component; single-edge components are skipped, so
      // only edges in components with two or more edges go to route improvement.
      var labelBendPaths = W3.GraphConnectivity.FindBiconnectedComponents(graph, null, null);
      foreach (YList<Edge> labelBendPath in labelBendPaths) {
        if (labelBendPath.Count > 1) {
          regularEdges.Splice(labelBendPath);
        }
      }
      return regularEdges;
    }

    /// <summary>
    /// Run the layout.
    /// </summary>
    public void oNiB() {
      startTime = TimeLimitClock.Start();
      abortController = layout.GetGraph().Context.LayoutAbortController;

      // Captured before any step changes the graph, so each original edge's replacement list can
      // still be looked up after compaction.
      Edge[] origEdges = layout.GetGraph().Collect_All_Edges();

      orthogonalGraph.SetEmbedding(layout);

      abortController.Check();

      YList<Edge> regularEdges = CollectPathEdges();

      abortController.Check();
      // run the layout for the subgraph first
      ISubgraphLayouter subgraphLayouter = CreateSubgraphLayouter();
      // The layouter fills the list that nND1 returns with the edges it removed.
      subgraphLayouter.iNDl(orthogonalGraph);
      removedEdges = subgraphLayouter.nND1();

      // Only algorithm 1's result is checked; the check may switch to algorithm 0 and replace
      // removedEdges.
      if (lgWf() == 1) {
        ValidateSubgraphLayout();
      }

      abortController.Check();

      ConnectorEdgeDecomposer.UgXM(orthogonalGraph);
      abortController.Check();

      AdjacencyListSorter.OgXG(orthogonalGraph);
      abortController.Check();

      orthogonalGraph.ClassifyAllOutEdges();
      abortController.Check();

      // compaction
      Gg7f zgXI = new Gg7f(orthogonalGraph);
      // Compaction gets the enhanced-compaction flag and the set-aside edges before rg70 is
      // called.
      zgXI.bgXy(dgWs());
      zgXI.Ug7s(removedEdges);
      zgXI.rg70();

      // CanImproveRoutes is evaluated first, so its abort check runs even when improveRoutes is
      // false.
      if (CanImproveRoutes(graph) && FgW4()) {
        ComplexStarRemover routeImprover = new ComplexStarRemover(orthogonalGraph);
        routeImprover.IgXn(regularEdges);
      }

      orthogonalGraph.SortAllOutEdges();

      // put the label subpaths back into the graph
      vg2I.gg26(orthogonalGraph, sortedEdges);
      for (int i = 0; i < origEdges.Length; i++) {
        Edge origEdge = origEdges[i];
        YList<Edge> newLabelPath = orthogonalGraph.GetEdgeList(origEdge);
        // copy the edge descriptors to the new edges
        CopyEdgeDescriptors(origEdge, newLabelPath);

        // The label handler is optional; it is called only for edges with a positive D2pV count
        // and a recorded replacement list.
        if (Lg2W() != null && newLabelPath != null && Lg2W().D2pV(origEdge) > 0) {
          Lg2W().ANik(origEdge, GetUnmaskedEdges(newLabelPath).ToArray());
        }
      }
    }

    bool CanImproveRoutes(LayoutGraph g) {
      // An abort request skips route improvement entirely.
      if (abortController.Check()) {
        return false;
      }
      // Graphs with fewer than 20 edges, or runs with no limit, always qualify. Otherwise, a 5000
      // ms limit with 3200 ms elapsed allows it, but 6000 ms elapsed does not.
      if (g.Edges.Count < 20 || IgWk() == long.MaxValue) {
        return true;
      }
      return IgWk() > TimeLimitClock.ElapsedMilliseconds(startTime);
    }

    /// <summary>
    /// Returns a copy of the given list without the edges that are masked in the graph.
    /// </summary>
    YList<Edge> GetUnmaskedEdges(YList<Edge> g) {
      // A null list passes through, so callers can tell "no replacement recorded" apart from an
      // empty result.
      if (g == null) {
        return null;
      }
      YList<Edge> ret = new YList<Edge>();
      foreach (Edge edge in g) {
        if (!orthogonalGraph.IsDeleted(edge)) {
          ret.Add(edge);
        }
      }
      return ret;
    }

    void CopyEdgeDescriptors(Edge e, YList<Edge> edgeList) {
      IMapper<Edge, OrthogonalLayoutEdgeDescriptor> eldp = graph.Context.GetItemData<OrthogonalLayoutEdgeDescriptor>(zaldaNia.Layout.Orthogonal.OrthogonalLayout.EdgeDescriptorDataKey);
      OrthogonalLayoutEdgeDescriptor o = eldp[e];
      YList<Edge> l = GetUnmaskedEdges(edgeList);
      // Each unmasked edge gets its own copy. For a three-edge path, the first keeps only its
      // first-segment minimum, the last keeps only its last-segment minimum, and the middle edge
      // has both set to 0. A single edge keeps both.
      if (o != null && l != null) {
        int counter = 0;
        foreach (Edge le in l) {
          OrthogonalLayoutEdgeDescriptor newOrthObject = o.CreateCopy();
          if (counter > 0) {
            newOrthObject.MinimumFirstSegmentLength = 0.0;
          }
          if (counter < l.Count - 1) {
            newOrthObject.MinimumLastSegmentLength = 0.0;
          }
          eldp[le] = newOrthObject;
          ++counter;
        }
      }
    }

    ISubgraphLayouter CreateSubgraphLayouter() {
      switch (lgWf()) {
        case 0:
          return new Pg7D();
        case 1:
          return new Qg2C();
        default:
          throw new Exception("Bad subgraph algorithm!");
      }
    }

    void ValidateSubgraphLayout() {
      // If the check passes, SortAllOutEdges undoes the ClassifyAllOutEdges call above and the current result is kept.
      orthogonalGraph.ClassifyAllOutEdges();
      // If lgWG rejects the layout, the reversed edges are removed and the set-aside edges
      // restored before algorithm 0 is tried.
      if (GroupwiseBundleFinder.lgWG(graph, decomposition)) {
        orthogonalGraph.SortAllOutEdges();
        return;
      }
      foreach (Edge edge in graph.Collect_All_Edges()) {
        // These are the edges a layouter marked reversed (Qg2C does this for temporary edges);
        // they are removed so the retry starts from the original edges.
        if (orthogonalGraph.IsReversed(edge)) {
          graph.Remove(edge);
        }
      }
      // put the removed edges back into the graph
      foreach (Edge edge in removedEdges) {
        graph.Reinsert(edge);
      }
      removedEdges = null;
      // Persisting 0 makes CreateSubgraphLayouter build Pg7D, and later lgWf calls also report the
      // fallback.
      MgW0(0);
      // retry with the default subgraph algorithm
      ISubgraphLayouter slo = CreateSubgraphLayouter();
      slo.iNDl(orthogonalGraph);
      removedEdges = slo.nND1();
    }

    public BusComponentAssigner Lg2W() {
      return labelHandler;
    }

    /// <summary>
    /// Passing null is allowed: oNiB then skips the per-edge handler call.
    /// </summary>
    public void Ag22(BusComponentAssigner value) {
      labelHandler = value;
    }
  }
}
