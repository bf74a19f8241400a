// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  /// <summary>
  /// Counts the crossings between same-layer edges (edges whose two ends lie in one layer) for the
  /// sequencers. Two such edges of a layer cross when their ends interleave in the layer order;
  /// each crossing is weighted by the crossing costs of both edges. The count of a layer is
  /// brought up to date by <see cref="RecountLayer"/> after the layer's order changed.
  /// </summary>
  internal partial class SameLayerCrossingCounter
  {
    private readonly YList<Node>[] layers;
    private readonly int[] sequenceIndices;
    private readonly double[] crossingCosts;
    private readonly List<Edge>[] sameLayerEdges;
    private readonly double[] layerCrossings;

    internal SameLayerCrossingCounter(LayoutGraph graph, HierarchicalLayoutContext context, YList<Node>[] layers, int[] sequenceIndices, [CanBeNull] IHierarchicalConstraintSupport constraints,
      int[] primaryValues, int[] secondaryValues, double[] crossingCosts, TimeSpan duration, LayoutAbortController abortController)
    {
      this.layers = layers;
      this.sequenceIndices = sequenceIndices;
      this.crossingCosts = crossingCosts;
      sameLayerEdges = new List<Edge>[layers.Length];
      layerCrossings = new double[layers.Length];
      var layerOf = new Dictionary<Node, int>();
      for (int i = 0; i < layers.Length; i++)
      {
        foreach (Node node in layers[i])
        {
          layerOf[node] = i;
        }
      }
      foreach (Edge edge in graph.Edges)
      {
        if (!edge.SelfLoop && layerOf.TryGetValue(edge.Source, out int sourceLayer)
            && layerOf.TryGetValue(edge.Target, out int targetLayer) && sourceLayer == targetLayer)
        {
          (sameLayerEdges[sourceLayer] = sameLayerEdges[sourceLayer] ?? new List<Edge>()).Add(edge);
        }
      }
      for (int i = 0; i < layers.Length; i++)
      {
        layerCrossings[i] = CountCrossings(i);
      }
    }

    /// <summary>Whether any layer has same-layer edges.</summary>
    internal bool n7jw()
    {
      foreach (List<Edge> edges in sameLayerEdges)
      {
        if (edges != null)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>Whether the layer has same-layer edges.</summary>
    internal bool j7jJ(int layer) => sameLayerEdges[layer] != null;

    /// <summary>Counts the layer's crossings again after its order changed.</summary>
    internal void RecountLayer(int layer, LayerSweepDirection direction, bool changed)
    {
      layerCrossings[layer] = CountCrossings(layer);
    }

    /// <summary>The weighted same-layer crossings of all layers, rounded.</summary>
    internal int Y7jk()
    {
      double sum = 0;
      foreach (double crossings in layerCrossings)
      {
        sum += crossings;
      }
      return (int)Math.Round(sum);
    }

    private double CountCrossings(int layer)
    {
      List<Edge> edges = sameLayerEdges[layer];
      if (edges == null)
      {
        return 0;
      }
      double result = 0;
      for (int i = 0; i < edges.Count; i++)
      {
        for (int j = i + 1; j < edges.Count; j++)
        {
          if (Interleave(edges[i], edges[j]) && CanMove(edges[i], edges[j]))
          {
            result += Cost(edges[i]) * Cost(edges[j]);
          }
        }
      }
      return result;
    }

    private bool Interleave(Edge first, Edge second)
    {
      int a = Math.Min(sequenceIndices[first.Source.Index], sequenceIndices[first.Target.Index]);
      int b = Math.Max(sequenceIndices[first.Source.Index], sequenceIndices[first.Target.Index]);
      int c = Math.Min(sequenceIndices[second.Source.Index], sequenceIndices[second.Target.Index]);
      int d = Math.Max(sequenceIndices[second.Source.Index], sequenceIndices[second.Target.Index]);
      return (a < c && c < b && b < d) || (c < a && a < d && d < b);
    }

    private double Cost(Edge edge) => crossingCosts != null && edge.Index < crossingCosts.Length ? crossingCosts[edge.Index] : 1d;

    /// <summary>
    /// The out-edge order the sequencer sorts by. Same-layer edges take no extra rule here, so the
    /// given order is used as it is.
    /// </summary>
    internal IComparer<Edge> o7jZ(IComparer<Edge> comparer, bool inEdges, RandomSource random) => comparer;

    private IMapper<Node, bool> incrementalNodes;

    /// <summary>
    /// Sets the marker of the incremental nodes. From then on only crossings that touch an
    /// incremental node are counted: the other nodes keep their relative order, so the crossings
    /// among their edges cannot change.
    /// </summary>
    internal void s7jo(IMapper<Node, bool> incrementalMapper)
    {
      incrementalNodes = incrementalMapper;
      for (int i = 0; i < layers.Length; i++)
      {
        layerCrossings[i] = CountCrossings(i);
      }
    }

    private bool CanMove(Edge first, Edge second)
    {
      return incrementalNodes == null || incrementalNodes[first.Source] || incrementalNodes[first.Target]
        || incrementalNodes[second.Source] || incrementalNodes[second.Target];
    }
  }
}
