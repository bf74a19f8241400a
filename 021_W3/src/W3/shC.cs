// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Tree;
  using zaldaNia.Utils;

  /// <summary>
  /// The core of <see cref="MultiLayerSubtreePlacer"/>: the children of a local root are spread over
  /// layers (rows below the root, in out-edge order within a row); a vertical bus runs beside the
  /// rows from the root, and each child is reached by a horizontal bus segment above its row.
  /// </summary>
  internal partial class shC
  {
    private kVD? layering;

    internal shC(MultiLayerSubtreePlacerRootAlignment rootAlignment)
    {
      oVi = eh4(rootAlignment);
      SVx = BusAlignment.Leading;
      yVG = 20;
      UVd(20);
    }

    /// <summary>The side of the rows on which the vertical bus runs.</summary>
    internal BusAlignment SVx { get; set; }

    /// <summary>Whether the root stands at the leading end of the bus (else it is centred over the widest layer).</summary>
    internal bool oVi { get; set; }

    /// <summary>The root alignment as the core reads it: true for a root at the bus's leading end.</summary>
    internal static bool eh4(MultiLayerSubtreePlacerRootAlignment rootAlignment)
    {
      return rootAlignment == MultiLayerSubtreePlacerRootAlignment.Leading;
    }

    /// <summary>The placer's transformation.</summary>
    internal Lf4.B5lp V03 { get; set; }

    /// <summary>The distance between two layers.</summary>
    internal double yVG { get; set; }

    private double minimumFirstSegmentLength;
    private double minimumLastSegmentLength;
    private double horizontalDistance;
    private bool fromSketch;

    /// <summary>Spreads the children by the given mode instead of the layer index data.</summary>
    internal void VV2(kVD mode) => layering = mode;

    /// <summary>The minimum length of the segment at the root.</summary>
    internal void cV7(double length) => minimumFirstSegmentLength = length;

    /// <summary>The minimum length of the segment at a child.</summary>
    internal void xV5(double length) => minimumLastSegmentLength = length;

    /// <summary>Set by the compact placer for the placers it creates from the sketch.</summary>
    internal void UVl(bool value) => fromSketch = value;

    /// <summary>The distance between two neighbouring subtrees of a layer.</summary>
    internal void UVd(double distance) => horizontalDistance = distance;

    internal void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
    {
      foreach (Edge edge in localRoot.OutEdges)
      {
        connectorMap[edge.Target] = ParentConnectorDirection.Up;
      }
    }

    [CanBeNull]
    internal ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot)
    {
      return null;
    }

    /// <summary>Orders the children as they stand: by rows from top to bottom, then from left to right.</summary>
    [NotNull]
    internal Comparison<Edge> CreateFromSketchComparison()
    {
      return (first, second) =>
      {
        int result = IEnumerableExtensions.Compare(first.Target.Layout.Y, second.Target.Layout.Y);
        return result != 0 ? result : IEnumerableExtensions.Compare(first.Target.Layout.CenterX, second.Target.Layout.CenterX);
      };
    }

    [NotNull]
    internal TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider,
      [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph,
      [NotNull] Node localRoot, ParentConnectorDirection parentConnectorDirection)
    {
      TreeLayout.SubtreeShape rootShape = nodeShapeProvider[localRoot];
      if (localRoot.OutDegree == 0)
      {
        return rootShape;
      }

      List<List<Edge>> rows = CreateRows(graph, localRoot);
      double firstSegment = Math.Max(minimumFirstSegmentLength, yVG * 0.5);
      double lastSegment = Math.Max(minimumLastSegmentLength, yVG * 0.5);

      // The rows are laid out from y = 0 and x = 0 downwards.
      var busYs = new double[rows.Count];
      double rowTop = 0;
      double widest = 0;
      double right = 0;
      for (int r = 0; r < rows.Count; r++)
      {
        busYs[r] = rowTop - lastSegment;
        double x = 0;
        double rowBottom = rowTop;
        foreach (Edge edge in rows[r])
        {
          TreeLayout.SubtreeShape shape = subtreeShapeProvider[edge.Target];
          shape.Move(x - shape.MinX, rowTop - shape.MinY);
          x = shape.MaxX + horizontalDistance;
          rowBottom = Math.Max(rowBottom, shape.MaxY);
        }
        widest = Math.Max(widest, x - horizontalDistance);
        right = Math.Max(right, x - horizontalDistance);
        rowTop = rowBottom + yVG + lastSegment;
      }

      // The vertical bus runs beside the rows (on their trailing side for a trailing bus); a single
      // row may have it in its centre.
      double busX;
      if (SVx == BusAlignment.Trailing)
      {
        busX = right + horizontalDistance * 0.5;
      }
      else if (SVx == BusAlignment.Center && rows.Count == 1)
      {
        busX = widest * 0.5;
      }
      else
      {
        busX = -horizontalDistance * 0.5;
      }

      // The root stands above the first bus, its first port on the vertical bus (at the bus's
      // leading end) or centred over the widest layer.
      PointD port = localRoot.aX3P.SourcePortLocation;
      double rootDx = oVi || rows.Count > 1 ? busX - port.X : widest * 0.5 - localRoot.Layout.CenterX;
      rootShape.Move(rootDx, busYs[0] - firstSegment - rootShape.MaxY);
      if (!oVi && rows.Count == 1)
      {
        busX = localRoot.aX3P.SourcePortLocation.X;
      }

      double rootBottom = localRoot.Layout.Y + localRoot.Layout.Height;
      rootShape.AddLineSegment(busX, rootBottom, busX, busYs[rows.Count - 1]);
      for (int r = 0; r < rows.Count; r++)
      {
        foreach (Edge edge in rows[r])
        {
          TreeLayout.SubtreeShape shape = subtreeShapeProvider[edge.Target];
          double connectorX = shape.ConnectorX;
          edge.ClearBends();
          edge.AddBend(busX, busYs[r], null, RelativePosition.After);
          edge.AddBend(connectorX, busYs[r], null, RelativePosition.After);
          rootShape.AddLineSegment(busX, busYs[r], connectorX, busYs[r]);
          rootShape.AddLineSegment(connectorX, busYs[r], connectorX, shape.MinY);
          rootShape.MergeWith(shape);
        }
      }
      return rootShape;
    }

    /// <summary>The out-edges of the local root grouped into layers, top layer first.</summary>
    private List<List<Edge>> CreateRows(LayoutGraph graph, Node localRoot)
    {
      var edges = new List<Edge>(localRoot.OutEdges);
      var layerOf = new Dictionary<Edge, int>();
      IMapper<Node, int> layerIndices = layering == null ? graph.Context.GetItemData(MultiLayerSubtreePlacer.LayerIndexDataKey) : null;
      int columns = (int)Math.Ceiling(Math.Sqrt(edges.Count));
      for (int i = 0; i < edges.Count; i++)
      {
        int layer;
        switch (layering)
        {
          case kVD.BVw:
            layer = 0;
            break;
          case kVD.MVJ:
            layer = i;
            break;
          case kVD.LVT:
            layer = i / columns;
            break;
          default:
            layer = layerIndices != null ? layerIndices[edges[i].Target] : 0;
            break;
        }
        layerOf[edges[i]] = layer;
      }
      var sortedLayers = new SortedDictionary<int, List<Edge>>();
      foreach (Edge edge in edges)
      {
        if (!sortedLayers.TryGetValue(layerOf[edge], out List<Edge> row))
        {
          row = new List<Edge>();
          sortedLayers[layerOf[edge]] = row;
        }
        row.Add(edge);
      }
      return new List<List<Edge>>(sortedLayers.Values);
    }
  }
}
