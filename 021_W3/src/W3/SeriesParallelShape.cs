// Missing from the first commit; written from its callers (SeriesParallelLayout, its placers, port
// assigners and routing helpers): the shape of one part of a series-parallel layout.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// The shape of a series-parallel component: its bounds (GetMinX/GetMinY/GetMaxX/GetMaxY = left, top, right,
  /// bottom), the box of its core nodes (zW5x), its own nodes and routed edges, and the connectors of
  /// the edges that enter it from above (pW5X) and leave it below (VW5y). BWXq moves the shape with
  /// its own nodes and edge bends and sums the moves (aW5L/IW5A); the offset (dWX6/qWX4) is what the
  /// layout keeps per decomposition node.
  /// </summary>
  internal partial class SeriesParallelShape
  {
    private readonly List<Node> nodes = new List<Node>();
    private readonly List<Edge> edges = new List<Edge>();
    private readonly List<ShapeBorderCrossing> sourceConnectors = new List<ShapeBorderCrossing>();
    private readonly List<ShapeBorderCrossing> sinkConnectors = new List<ShapeBorderCrossing>();
    private bool hasBounds;
    private double minX, minY, maxX, maxY;
    private ShapeBox core;
    private double offsetX, offsetY;
    private double movedX, movedY;

    internal SeriesParallelShape()
    {
    }

    /// <summary>The shape of a single edge: it enters and leaves the shape, which has no area.</summary>
    internal SeriesParallelShape(Edge edge)
    {
      sourceConnectors.Add(new ShapeBorderCrossing(edge, true, null));
      sinkConnectors.Add(new ShapeBorderCrossing(edge, false, null));
    }

    internal double dWX6() => offsetX;

    internal double qWX4() => offsetY;

    internal void QWXB(double value) => offsetX = value;

    internal void kWXz(double value) => offsetY = value;

    /// <summary>The sum of the horizontal moves.</summary>
    internal double aW5L() => movedX;

    /// <summary>The sum of the vertical moves.</summary>
    internal double IW5A() => movedY;

    internal double GetMinX() => hasBounds ? minX : 0;

    internal double GetMinY() => hasBounds ? minY : 0;

    internal double GetMaxX() => hasBounds ? maxX : 0;

    internal double GetMaxY() => hasBounds ? maxY : 0;

    /// <summary>The box of the core nodes, or null when the shape has none.</summary>
    internal ShapeBox zW5x() => core;

    internal IEnumerable<Node> OW5W() => nodes;

    /// <summary>The connectors of the edges that enter the shape from above.</summary>
    internal IList<ShapeBorderCrossing> pW5X() => sourceConnectors;

    /// <summary>The connectors of the edges that leave the shape below.</summary>
    internal IList<ShapeBorderCrossing> VW5y() => sinkConnectors;

    /// <summary>Adds a core rectangle (a node's bounds).</summary>
    internal void hWXU(RectD rect)
    {
      NWXn(rect.X, rect.Y, rect.Width, rect.Height);
      if (core == null)
      {
        core = new ShapeBox(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height);
      }
      else
      {
        core.Add(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height);
      }
    }

    /// <summary>Adds a rectangle to the bounds.</summary>
    internal void NWXn(double x, double y, double width, double height)
    {
      AddPoint(x, y);
      AddPoint(x + width, y + height);
    }

    /// <summary>Adds a line segment to the bounds.</summary>
    internal void RWXb(double x1, double y1, double x2, double y2)
    {
      AddPoint(x1, y1);
      AddPoint(x2, y2);
    }

    /// <summary>Adds a label box to the bounds.</summary>
    internal void yWXH(OrientedRectangle box)
    {
      RectD bounds = box.Bounds;
      NWXn(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>Adds a routed edge: its bends count for the bounds and move with the shape.</summary>
    internal void SWX9(Edge edge)
    {
      if (!edges.Contains(edge))
      {
        edges.Add(edge);
      }
      foreach (Bend bend in edge.Bends)
      {
        AddPoint(bend.X, bend.Y);
      }
    }

    /// <summary>
    /// Adds a node of the shape: its bounds count and it moves with the shape. Its in-edges that
    /// left the shape below, and its out-edges that entered it from above, now run inside the shape
    /// and stop being connectors; its other in-edges enter the shape from above and its other
    /// out-edges leave it below.
    /// </summary>
    internal void PWXa(Node node, LayoutGraph graph)
    {
      if (!nodes.Contains(node))
      {
        nodes.Add(node);
      }
      RectD bounds = node.Layout.Bounds;
      NWXn(bounds.X, bounds.Y, bounds.Width, bounds.Height);
      foreach (Edge edge in node.Edges)
      {
        if (edge.SelfLoop)
        {
          continue;
        }
        if (edge.Target == node)
        {
          if (!RemoveConnector(sinkConnectors, edge))
          {
            sourceConnectors.Add(new ShapeBorderCrossing(edge, true, node));
          }
        }
        else if (!RemoveConnector(sourceConnectors, edge))
        {
          sinkConnectors.Add(new ShapeBorderCrossing(edge, false, node));
        }
      }
    }

    /// <summary>
    /// Adds the other shape's bounds and core; its connectors are added as well when asked. Its
    /// nodes and edges stay its own.
    /// </summary>
    internal void aWXv(SeriesParallelShape other, bool addConnectors)
    {
      if (other.hasBounds)
      {
        AddPoint(other.minX, other.minY);
        AddPoint(other.maxX, other.maxY);
      }
      if (other.core != null)
      {
        if (core == null)
        {
          core = new ShapeBox(other.core.GetLeft(), other.core.GetTop(), other.core.GetRight(), other.core.GetBottom());
        }
        else
        {
          core.Add(other.core.GetLeft(), other.core.GetTop(), other.core.GetRight(), other.core.GetBottom());
        }
      }
      if (addConnectors)
      {
        sourceConnectors.AddRange(other.sourceConnectors);
        sinkConnectors.AddRange(other.sinkConnectors);
      }
    }

    /// <summary>Moves the shape with its nodes, edge bends and free connectors.</summary>
    internal void BWXq(double dx, double dy)
    {
      movedX += dx;
      movedY += dy;
      if (hasBounds)
      {
        minX += dx;
        maxX += dx;
        minY += dy;
        maxY += dy;
      }
      core?.Move(dx, dy);
      foreach (Node node in nodes)
      {
        node.Layout.X += dx;
        node.Layout.Y += dy;
      }
      foreach (Edge edge in edges)
      {
        foreach (Bend bend in edge.Bends)
        {
          bend.X += dx;
          bend.Y += dy;
        }
      }
      foreach (ShapeBorderCrossing connector in sourceConnectors)
      {
        connector.Move(dx, dy);
      }
      foreach (ShapeBorderCrossing connector in sinkConnectors)
      {
        connector.Move(dx, dy);
      }
    }

    private void AddPoint(double x, double y)
    {
      if (!hasBounds)
      {
        minX = maxX = x;
        minY = maxY = y;
        hasBounds = true;
        return;
      }
      minX = System.Math.Min(minX, x);
      maxX = System.Math.Max(maxX, x);
      minY = System.Math.Min(minY, y);
      maxY = System.Math.Max(maxY, y);
    }

    private static bool RemoveConnector(List<ShapeBorderCrossing> connectors, Edge edge)
    {
      return connectors.RemoveAll(connector => connector.G5Mt() == edge) > 0;
    }

    /// <summary>
    /// Where an edge crosses the border of a shape. At a node of the shape it is the edge's port at
    /// that node; the connector of an edge that only passes through keeps its own point.
    /// </summary>
    internal partial class ShapeBorderCrossing
    {
      private readonly Edge edge;
      private readonly bool entering;
      private readonly Node owner;
      private PointD location;

      internal ShapeBorderCrossing(Edge edge, bool entering, Node owner)
      {
        this.edge = edge;
        this.entering = entering;
        this.owner = owner;
      }

      internal Edge G5Mt() => edge;

      internal PointD n5Ms()
      {
        if (owner == null)
        {
          return location;
        }
        return entering ? edge.TargetPortLocation : edge.SourcePortLocation;
      }

      internal double p5Mh() => n5Ms().X;

      internal double c5Mf() => n5Ms().Y;

      internal void Move(double dx, double dy)
      {
        if (owner == null)
        {
          location = new PointD(location.X + dx, location.Y + dy);
        }
      }
    }

    /// <summary>A box: left (GetLeft), top (GetTop), right (GetRight), bottom (GetBottom) and center x (GetCenterX).</summary>
    internal sealed class ShapeBox
    {
      private double left, top, right, bottom;

      internal ShapeBox(double left, double top, double right, double bottom)
      {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
      }

      internal double GetLeft() => left;

      internal double GetTop() => top;

      internal double GetRight() => right;

      internal double GetBottom() => bottom;

      internal double GetCenterX() => (left + right) / 2;

      internal void Add(double x1, double y1, double x2, double y2)
      {
        left = System.Math.Min(left, x1);
        top = System.Math.Min(top, y1);
        right = System.Math.Max(right, x2);
        bottom = System.Math.Max(bottom, y2);
      }

      internal void Move(double dx, double dy)
      {
        left += dx;
        right += dx;
        top += dy;
        bottom += dy;
      }
    }
  }
}
