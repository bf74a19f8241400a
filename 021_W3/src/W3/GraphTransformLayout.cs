// Missing from the first commit; written from its callers and subclasses.
// A layout that transforms the drawing as a whole: GraphTransformOperation names the operation (X9G rotates by the angle
// SetAngle sets, in degrees, about the origin; M9Q, the default, scales by the factor SetScaleFactor sets about the
// origin); SetScaleNodeSize tells whether node sizes are scaled too.
namespace W3
{
  using System;
  using System.Linq;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class GraphTransformLayout : ILayoutAlgorithm
  {
    private GraphTransformOperation operation = GraphTransformOperation.M9Q;
    private double angle;
    private double scaleFactor = 1.0;
    private bool scaleNodeSize;

    internal void SetOperation(GraphTransformOperation value)
    {
      operation = value;
    }

    internal void SetAngle(double degrees)
    {
      angle = degrees;
    }

    internal void SetScaleFactor(double factor)
    {
      scaleFactor = factor;
    }

    internal void SetScaleNodeSize(bool value)
    {
      scaleNodeSize = value;
    }

    public void ApplyLayout(LayoutGraph graph)
    {
      switch (operation)
      {
        case GraphTransformOperation.X9G:
          double radians = angle * Math.PI / 180.0;
          double cos = Math.Cos(radians), sin = Math.Sin(radians);
          Transform(graph, p => new PointD(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos), 1.0, 1.0);
          break;
        case GraphTransformOperation.M9Q:
          Scale(graph, new PointD(0, 0), scaleFactor, scaleFactor, scaleNodeSize);
          break;
      }
    }

    /// <summary>Scales the drawing by (sx, sy) about the center; node sizes too where scaleNodeSize.</summary>
    internal static void Scale(LayoutGraph graph, PointD center, double sx, double sy, bool scaleNodeSize)
    {
      Transform(graph, p => new PointD(center.X + (p.X - center.X) * sx, center.Y + (p.Y - center.Y) * sy),
          scaleNodeSize ? sx : 1.0, scaleNodeSize ? sy : 1.0);
    }

    private static void Transform(LayoutGraph graph, Func<PointD, PointD> map, double widthFactor, double heightFactor)
    {
      var ports = graph.Edges.ToList().Select(e => (e, s: map(e.SourcePortLocation), t: map(e.TargetPortLocation))).ToList();
      foreach (Node node in graph.Nodes)
      {
        PointD center = map(node.Layout.Center);
        node.Layout.Size = new SizeD(node.Layout.Width * widthFactor, node.Layout.Height * heightFactor);
        node.Layout.Center = center;
      }
      foreach (var (edge, source, target) in ports)
      {
        edge.SourcePortLocation = source;
        edge.TargetPortLocation = target;
        foreach (Bend bend in edge.Bends)
        {
          bend.Location = map(bend.Location);
        }
      }
    }
  }
}
