// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// The default coordinate assigner of the hierarchical layout. It works in the core's
  /// top-to-bottom frame: layers are stacked along the y axis, each after the previous layer's
  /// tallest node plus <see cref="MinimumLayerDistance"/>; within a layer the nodes follow their
  /// sequence along the x axis, at least the distance calculator's minimum distance apart (none when
  /// no calculator is given), and sweeps down and up the layers move each node towards the mean
  /// centre of its neighbours in the adjacent layers, so parents stand centred over their children.
  /// </summary>
  public partial class CoordinateAssigner : ICoordinateAssigner
  {
    /// <summary>Holds the node to align a node with (bus nodes are aligned with their root).</summary>
    internal static readonly NodeDataKey<Node> C7gT = LayoutDataKeys.CoordinateAssignerNodeToAlignWithDataKey;

    /// <summary>Per-edge segment information that the core registers around coordinate assignment.</summary>
    internal static readonly EdgeDataKey<SegmentInfo> SegmentInfoDataKey =
      new EdgeDataKey<SegmentInfo>("zaldaNia.Layout.Hierarchical.CoordinateAssigner.SegmentInfoDataKey", null);

    public bool StraightenEdges { get; set; }

    public double MinimumSublayerDistance { get; set; }

    public TimeSpan StopDuration { get; set; } = TimeSpan.MaxValue;

    /// <summary>When false the core compacts layers (it reads this as "separate layers").</summary>
    public bool SeparateLayers { get; set; }

    /// <summary>The distance between the bottom of a layer's tallest node and the next layer.</summary>
    public double MinimumLayerDistance { get; set; } = 20;

    internal LayoutOrientation InternalLayoutOrientation { get; set; }

    internal MirroredOrientations InternalMirroredOrientations { get; set; }

    public void AssignLayerCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      double y = 0;
      foreach (var layer in layoutContext.Layers)
      {
        double tallest = 0;
        foreach (var node in layer.Nodes)
        {
          node.Layout.Y = y;
          tallest = Math.Max(tallest, node.Layout.Height);
        }
        if (layer.Nodes.Count > 0)
        {
          y += tallest + MinimumLayerDistance;
        }
      }
    }

    public void AssignSequenceCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext, IDrawingDistanceCalculator drawingDistanceCalculator)
    {
      var layers = layoutContext.Layers;
      var centres = new double[layers.Count][];
      var gaps = new double[layers.Count][];
      var places = new System.Collections.Generic.Dictionary<Node, (int Layer, int Index)>();
      for (int l = 0; l < layers.Count; l++)
      {
        var nodes = layers[l].Nodes;
        centres[l] = new double[nodes.Count];
        gaps[l] = new double[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
          places[nodes[i]] = (l, i);
        }
        for (int i = 1; i < nodes.Count; i++)
        {
          Node previous = nodes[i - 1], node = nodes[i];
          gaps[l][i] = (previous.Layout.Width + node.Layout.Width) / 2
                       + (drawingDistanceCalculator?.GetMinimumDistance(graph, layers[l], layoutContext, previous, node) ?? 0);
          centres[l][i] = centres[l][i - 1] + gaps[l][i];
        }
      }
      // Alternate sweeps down and up; the last one, upwards, centres parents over their children.
      for (int sweep = 0; sweep < 4; sweep++)
      {
        bool down = sweep % 2 == 0;
        for (int k = 1; k < layers.Count; k++)
        {
          int l = down ? k : layers.Count - 1 - k;
          PlaceLayer(places, layers[l].Nodes, l, down ? l - 1 : l + 1, centres, gaps[l]);
        }
      }
      double minimum = double.MaxValue;
      for (int l = 0; l < layers.Count; l++)
      {
        for (int i = 0; i < layers[l].Nodes.Count; i++)
        {
          minimum = Math.Min(minimum, centres[l][i] - layers[l].Nodes[i].Layout.Width / 2);
        }
      }
      for (int l = 0; l < layers.Count; l++)
      {
        for (int i = 0; i < layers[l].Nodes.Count; i++)
        {
          var node = layers[l].Nodes[i];
          node.Layout.X = centres[l][i] - node.Layout.Width / 2 - minimum;
        }
      }
    }

    /// <summary>
    /// Moves the nodes of layer <paramref name="l"/> as close as the gaps allow to the mean centre of
    /// their neighbours in layer <paramref name="neighbourLayer"/>, keeping their order: the least
    /// squares fit under the order constraints, found by pooling adjacent violators.
    /// </summary>
    private static void PlaceLayer(System.Collections.Generic.Dictionary<Node, (int Layer, int Index)> places, YList<Node> nodes, int l, int neighbourLayer, double[][] centres, double[] gaps)
    {
      int count = nodes.Count;
      var offsets = new double[count];
      var wanted = new double[count];
      for (int i = 0; i < count; i++)
      {
        offsets[i] = i == 0 ? 0 : offsets[i - 1] + gaps[i];
        double sum = 0;
        int neighbours = 0;
        foreach (var edge in nodes[i].Edges)
        {
          if (places.TryGetValue(edge.Opposite(nodes[i]), out var place) && place.Layer == neighbourLayer)
          {
            sum += centres[neighbourLayer][place.Index];
            neighbours++;
          }
        }
        wanted[i] = (neighbours > 0 ? sum / neighbours : centres[l][i]) - offsets[i];
      }
      // Blocks of nodes that sit at their minimum gaps: start, end (exclusive) and mean wanted value.
      var starts = new int[count];
      var ends = new int[count];
      var means = new double[count];
      int blocks = 0;
      for (int i = 0; i < count; i++)
      {
        starts[blocks] = i;
        ends[blocks] = i + 1;
        means[blocks] = wanted[i];
        blocks++;
        while (blocks > 1 && means[blocks - 2] > means[blocks - 1])
        {
          int left = ends[blocks - 2] - starts[blocks - 2], right = ends[blocks - 1] - starts[blocks - 1];
          means[blocks - 2] = (means[blocks - 2] * left + means[blocks - 1] * right) / (left + right);
          ends[blocks - 2] = ends[blocks - 1];
          blocks--;
        }
      }
      for (int b = 0; b < blocks; b++)
      {
        for (int i = starts[b]; i < ends[b]; i++)
        {
          centres[l][i] = means[b] + offsets[i];
        }
      }
    }

    /// <summary>
    /// Called when the grid has row constraints. The plain assigner keeps the layers as they are:
    /// rows are already made of whole layers.
    /// </summary>
    internal void ApplyRowAlignment(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    /// <summary>Segment information of an edge, registered by the core while coordinates are assigned.</summary>
    public class SegmentInfo
    {
    }

    internal partial class uyro
    {
    }
  }
}
