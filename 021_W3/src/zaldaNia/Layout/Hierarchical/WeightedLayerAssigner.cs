namespace zaldaNia.Layout.Hierarchical
{
  using System;
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  ///   WeightedLayerAssigner is an algorithm for the layer assignment problem where the weight of each edge &lt;u,v&gt;
  ///   indicates the preferred distance between nodes u and v.
  /// </summary>
  public class WeightedLayerAssigner : IGraphLayerAssigner, ILayerAssigner
  {
    /// <summary>
    /// The default is TimeSpan.MaxValue, and the setter rejects negative values.
    /// </summary>
    private TimeSpan stopDuration;
    private bool weightedCycleRemoval;
    [CanBeNull]
    private readonly EdgeDataKey<double> weightKey;

    /// <summary>
    ///   Creates a new instance of <c>WeightedLayerAssigner</c>
    /// </summary>
    /// <param name="key">Specifies the data key from which the edge weights will be read. If <code>null</code>, no edge weights are used.</param>
    public WeightedLayerAssigner([uXv2] EdgeDataKey<double> key = null)
    {
      stopDuration = TimeSpan.MaxValue;
      weightKey = key;
    }

    /// <summary>
    ///   Indicates whether a cycle removal using edge weights should be performed. 
    ///   This will try to reverse the minimum weight edges that are necessary to get the layout graph to be acyclic.
    /// </summary>
    public bool WeightedCycleRemoval
    {
      get { return weightedCycleRemoval; }
      set { weightedCycleRemoval = value; }
    }

    /// <summary>
    ///   StopDuration represents a TimeSpan that is passed to the layering algorithm as a limit of
    ///   how much time it has to compute the layering. StopDuration default is <c>TimeSpan.MaxValue</c>.
    /// </summary>
    public TimeSpan StopDuration
    {
      get
      {
        return stopDuration;
      }
      set
      {
        // TimeSpan.Zero is accepted. Only negative tick counts are refused.
        if (value.Ticks < 0)
        {
          throw new ArgumentException("Duration must be non-negative: " + value);
        }
        stopDuration = value;
      }
    }

    /// <inheritdoc/>
    int IGraphLayerAssigner.AssignLayers([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> layerID, [NotNull] YList<Edge> reversedEdges)
    {
      if (weightKey != null)
      {
        // The weights are read through the configured key. Without a key, the layering runs
        // unweighted.
        return AssignLayersByComponent(graph, layerID, reversedEdges, graph.Context.GetItemData<double>(weightKey));
      }

      return AssignLayersByComponent(graph, layerID, reversedEdges, null);
    }

    private int AssignLayersByComponent([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> layerID, [NotNull] YList<Edge> reversedEdges, [CanBeNull] IMapper<Edge, double> weight)
    {
      // The cast to int truncates, so fractional weights are rounded toward zero. For example, 2.7
      // becomes 2.
      IMapper<Edge, int> weightInt = weight == null ? null : Mappers.FromDelegate<Edge, int>(e => (int)weight[e], null);

      bool weightedCycleRemoval = WeightedCycleRemoval;

      // These helper maps exist only for weighted cycle removal and are disposed under the same
      // condition.
      IMapper<Node, Edge> connectorMap = weightedCycleRemoval ? graph.CreateNodeDataMap<Edge>() : null;
      IMapper<Edge, Edge> verbindingMap = weightedCycleRemoval ? graph.CreateEdgeDataMap<Edge>() : null;
      IMapper<Edge, double> verbindingWeightMap = weightedCycleRemoval ? graph.CreateEdgeDataMap<double>() : null;

      IMapper<Node, int> nodeIndex = graph.CreateNodeDataMap<int>();

      // This fills nodeIndex with each node's component number, which the filter below uses to
      // pick one component at a time.
      int componentCount = W3.GraphConnectivity.FindConnectedComponents(graph, nodeIndex).Length;

      PartitionNodeHider<int> componentFilter = new PartitionNodeHider<int>(graph, nodeIndex);

      int ranks = 0;

      for (int i = 0; i < componentCount; i++)
      {
        // Each pass works only on component i, so cycles are removed and layers assigned per
        // component. The result is the largest layer count found.
        componentFilter.GXNM(i);

        RemoveCycles(graph, reversedEdges, connectorMap, verbindingMap, verbindingWeightMap);

        ranks = Math.Max(ranks, RankAssignment.AssignRanks(graph, layerID, weightInt, null, stopDuration, null, null, false));
      }

      // The filter must be reset before nodeIndex is disposed, because it reads that map.
      componentFilter.YXNP();

      graph.DisposeDataMap(nodeIndex);

      if (weightedCycleRemoval)
      {
        graph.DisposeDataMap(verbindingMap);
        graph.DisposeDataMap(verbindingWeightMap);
        graph.DisposeDataMap(connectorMap);
      }

      return ranks;
    }

    private void RemoveCycles(LayoutGraph graph, YList<Edge> reversedEdges, IMapper<Node, Edge> connectorMap, IMapper<Edge, Edge> parallelEdgeMap, IMapper<Edge, double> edgeWeightMap)
    {
      if (WeightedCycleRemoval)
      {
        RemoveCyclesWeighted(graph, reversedEdges, connectorMap, parallelEdgeMap, edgeWeightMap);
      }
      else
      {
        RemoveCyclesUnweighted(graph, reversedEdges);
      }
    }

    private void RemoveCyclesWeighted(LayoutGraph graph, YList<Edge> reversedEdges, IMapper<Node, Edge> connectorMap, IMapper<Edge, Edge> parallelEdgeMap, IMapper<Edge, double> edgeWeightMap)
    {
      // With fewer than two nodes or two edges, the only cycle left is a self-loop, and nothing is
      // reversed.
      if (graph.Edges.Count < 2 || graph.Nodes.Count < 2)
      {
        return;
      }

      LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
      FYu<Edge> forwardsMarkiert = new FYu<Edge>();

      foreach (Node node in graph.Nodes)
      {
        foreach (Edge outEdge in node.OutEdges)
        {
          // hide self-loops
          if (outEdge.SelfLoop)
          {
            layoutGraphHider.Hide(outEdge);
          }
          else
          {
            // connectorMap remembers, for each target, the last out-edge seen toward it. If that
            // edge starts at this node, outEdge is parallel to it. Its weight is added to the
            // first edge, and it is hidden so that only one representative goes to the cycle
            // breaker.
            Edge edge = connectorMap[outEdge.Target];
            if (edge != null && edge.Source == node)
            {
              double weight = edgeWeightMap[edge];
              edgeWeightMap[edge] = weight + GetWeight(outEdge);
              parallelEdgeMap[outEdge] = edge;
              layoutGraphHider.Hide(outEdge);
            }
            else
            {
              connectorMap[outEdge.Target] = outEdge;
              edgeWeightMap[outEdge] = GetWeight(outEdge);
            }
          }
        }
      }

      // Graphs with more than 500 edges use a different routine from smaller ones.
      if (graph.Edges.Count > 500)
      {
        FeedbackEdgeSet.FindCycleEdgesGreedy(graph, new yGraphWideCollector(forwardsMarkiert), edgeWeightMap);
      }
      else
      {
        FeedbackEdgeSet.FindCycleEdgesByCosts(graph, new yGraphWideCollector(forwardsMarkiert), edgeWeightMap);
      }

      // All hidden edges must be restored before the reversal loop, so that parallel edges and
      // self-loops are visited too.
      layoutGraphHider.UnhideAll();

      // we may not reverse parallel edges independently
      foreach (Edge edge in graph.Edges)
      {
        // A hidden parallel edge has no mark of its own. It follows the mark of its
        // representative, so all parallel edges flip together.
        if (forwardsMarkiert.JYr(edge) || forwardsMarkiert.JYr(parallelEdgeMap[edge]))
        {
          // Each reversed edge is recorded so that its original direction can be recovered later.
          graph.ChangeEdge(edge, edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
          reversedEdges.Add(edge);
        }
      }
    }

    private static void RemoveCyclesUnweighted([NotNull] LayoutGraph graph, [NotNull] YList<Edge> reversedEdges)
    {
      // The flag array is sized to the edge count at this moment.
      IMapper<Edge, bool> isForward = W3.ArrayMappers.CreateEdgeMapper<bool>(new bool[graph.Edges.Count]);

      FeedbackEdgeSet.FindCycleEdgesByNodeOrder(graph, isForward);

      foreach (Edge edge in graph.Edges)
      {
        if (isForward[edge])
        {
          graph.ChangeEdge(edge, edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
          reversedEdges.Add(edge);
        }
      }
    }

    /// <summary>
    /// Returns the weight for the given edge.
    /// </summary>
    /// <param name="edge">The edge to get weight for.</param>
    /// <returns>The weight for an edge.</returns>
    protected virtual double GetWeight([NotNull] Edge edge)
    {
      // Every edge weighs 1 by default, so parallel edges add up to their count.
      return 1;
    }

    /// <inheritdoc/>
    public void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
    {
      new LayerAssignerWrapper(this).AssignLayers(graph, layoutContext);
    }

    /// <summary>
    /// This adapts the edge set to a bool mapper. Writing true adds the edge, writing false removes
    /// it, and reading tests membership.
    /// </summary>
    private sealed class yGraphWideCollector : IMapper<Edge, bool>
    {
      private readonly FYu<Edge> filteredEdges;

      internal yGraphWideCollector(FYu<Edge> filteredEdges)
      {
        this.filteredEdges = filteredEdges;
      }

      public bool this[Edge edge]
      {
        get
        {
          return filteredEdges.JYr(edge);
        }
        set
        {
          if (value)
          {
            filteredEdges.hYP(edge);
          }
          else
          {
            filteredEdges.sYx(edge);
          }
        }
      }
    }
  }
}
