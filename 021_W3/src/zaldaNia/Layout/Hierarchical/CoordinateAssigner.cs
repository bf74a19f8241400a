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
  /// sequence along the x axis, each after the previous one plus the distance calculator's minimum
  /// distance (none when no calculator is given).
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
      foreach (var layer in layoutContext.Layers)
      {
        double x = 0;
        Node previous = null;
        foreach (var node in layer.Nodes)
        {
          if (previous != null)
          {
            x = previous.Layout.X + previous.Layout.Width
                + (drawingDistanceCalculator?.GetMinimumDistance(graph, layer, layoutContext, previous, node) ?? 0);
          }
          node.Layout.X = x;
          previous = node;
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
