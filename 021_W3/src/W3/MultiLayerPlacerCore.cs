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
  internal partial class MultiLayerPlacerCore
  {
    private LayerSpreadMode? layering;

    internal MultiLayerPlacerCore(MultiLayerSubtreePlacerRootAlignment rootAlignment)
    {
      oVi = IsRootAtLeadingEnd(rootAlignment);
      SVx = BusAlignment.Leading;
      yVG = 20;
      UVd(20);
    }

    /// <summary>The side of the rows on which the vertical bus runs.</summary>
    internal BusAlignment SVx { get; set; }

    /// <summary>Whether the root stands at the leading end of the bus (else it is centred over the widest layer).</summary>
    internal bool oVi { get; set; }

    /// <summary>The root alignment as the core reads it: true for a root at the bus's leading end.</summary>
    internal static bool IsRootAtLeadingEnd(MultiLayerSubtreePlacerRootAlignment rootAlignment)
    {
      return rootAlignment == MultiLayerSubtreePlacerRootAlignment.Leading;
    }

    /// <summary>The placer's transformation (turns the placer's frame, where the layers lie below the root, into graph coordinates).</summary>
    internal FramedSubtreePlacerBase.PlacerMatrix V03 { get; set; }

    /// <summary>The distance between two layers.</summary>
    internal double yVG { get; set; }

    private double minimumFirstSegmentLength;
    private double minimumLastSegmentLength;
    private double horizontalDistance;
    private bool fromSketch;

    /// <summary>Spreads the children by the given mode instead of the layer index data.</summary>
    internal void SetLayerSpreadMode(LayerSpreadMode mode) => layering = mode;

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
      // The parent lies above its children in the placer's own frame; the transformation turns
      // that side.
      PointD up = ToReal(0, -1);
      ParentConnectorDirection direction = Math.Abs(up.Y) >= Math.Abs(up.X)
        ? (up.Y < 0 ? ParentConnectorDirection.Up : ParentConnectorDirection.Down)
        : (up.X < 0 ? ParentConnectorDirection.Left : ParentConnectorDirection.Right);
      foreach (Edge edge in localRoot.OutEdges)
      {
        connectorMap[edge.Target] = direction;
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

      // The layers are placed in the placer's own frame (root above, layers downwards); with a
      // transformation, the shapes are turned into that frame and every move is turned back.
      bool transformed = !IsIdentity();
      var frameShapes = new Dictionary<Node, TreeLayout.SubtreeShape>();
      foreach (Edge edge in localRoot.OutEdges)
      {
        TreeLayout.SubtreeShape real = subtreeShapeProvider[edge.Target];
        frameShapes[edge.Target] = transformed ? real.CreateTransformedCopy(V03.z5l6()) : real;
      }
      TreeLayout.SubtreeShape rootFrame = transformed ? rootShape.CreateTransformedCopy(V03.z5l6()) : rootShape;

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
          TreeLayout.SubtreeShape shape = frameShapes[edge.Target];
          Move(shape, subtreeShapeProvider[edge.Target], x - shape.MinX, rowTop - shape.MinY, transformed);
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
      PointD port = ToFrame(localRoot.FirstOutEdge.SourcePortLocation);
      PointD center = ToFrame(localRoot.Layout.Center);
      double rootDx = oVi || rows.Count > 1 ? busX - port.X : widest * 0.5 - center.X;
      double rootDy = busYs[0] - firstSegment - rootFrame.MaxY;
      Move(rootFrame, rootShape, rootDx, rootDy, transformed);
      port = new PointD(port.X + rootDx, port.Y + rootDy);
      if (!oVi && rows.Count == 1)
      {
        busX = port.X;
      }

      AddSegment(rootShape, busX, port.Y, busX, busYs[rows.Count - 1]);
      for (int r = 0; r < rows.Count; r++)
      {
        foreach (Edge edge in rows[r])
        {
          TreeLayout.SubtreeShape shape = frameShapes[edge.Target];
          double connectorX = shape.ConnectorX;
          edge.ClearBends();
          PointD busPoint = ToReal(busX, busYs[r]);
          PointD childPoint = ToReal(connectorX, busYs[r]);
          edge.AddBend(busPoint.X, busPoint.Y, null, RelativePosition.After);
          edge.AddBend(childPoint.X, childPoint.Y, null, RelativePosition.After);
          AddSegment(rootShape, busX, busYs[r], connectorX, busYs[r]);
          AddSegment(rootShape, connectorX, busYs[r], connectorX, shape.MinY);
          rootShape.MergeWith(subtreeShapeProvider[edge.Target]);
        }
      }
      return rootShape;
    }

    private bool IsIdentity()
    {
      return V03 == null || (V03.Get(0, 0) == 1 && V03.Get(0, 1) == 0 && V03.Get(1, 0) == 0 && V03.Get(1, 1) == 1);
    }

    /// <summary>A point of the placer's frame in graph coordinates.</summary>
    private PointD ToReal(double x, double y)
    {
      if (IsIdentity())
      {
        return new PointD(x, y);
      }
      MatrixMath.Vector v = MatrixMath.Vector.Create(x, y).Multiply(V03);
      return new PointD(v.Get(0), v.Get(1));
    }

    /// <summary>A point in graph coordinates in the placer's frame.</summary>
    private PointD ToFrame(PointD point)
    {
      if (IsIdentity())
      {
        return point;
      }
      MatrixMath.Vector v = MatrixMath.Vector.FromPoint(point).Multiply(V03.z5l6());
      return new PointD(v.Get(0), v.Get(1));
    }

    /// <summary>Moves a shape by a step of the placer's frame, and its real shape by the same step turned back.</summary>
    private void Move(TreeLayout.SubtreeShape frameShape, TreeLayout.SubtreeShape realShape, double dx, double dy, bool transformed)
    {
      frameShape.Move(dx, dy);
      if (transformed)
      {
        PointD step = ToReal(dx, dy);
        realShape.Move(step.X, step.Y);
      }
    }

    private void AddSegment(TreeLayout.SubtreeShape shape, double x1, double y1, double x2, double y2)
    {
      PointD p1 = ToReal(x1, y1);
      PointD p2 = ToReal(x2, y2);
      shape.AddLineSegment(p1.X, p1.Y, p2.X, p2.Y);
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
          case LayerSpreadMode.BVw:
            layer = 0;
            break;
          case LayerSpreadMode.MVJ:
            layer = i;
            break;
          case LayerSpreadMode.LVT:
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
