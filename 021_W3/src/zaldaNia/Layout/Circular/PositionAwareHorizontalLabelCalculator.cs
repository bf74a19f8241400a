// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Circular
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Puts each node's horizontal labels on the side of the node that faces away from Origin (the
  /// circle center): the stack lies on the ray from Origin through the node, just beyond the node's
  /// extent (half its minimal node distance, or its self-loops unless they are ignored) plus
  /// labelSpace. When placeOutside is false the stack stays centered on the node.
  /// </summary>
  internal class PositionAwareHorizontalLabelCalculator : LabelCalculator
  {
    private readonly IMapper<Node, double> nodeExtents;
    private readonly bool placeOutside;
    private bool ignoreSelfLoops;

    internal PointD Origin { get; set; }

    internal PositionAwareHorizontalLabelCalculator(LayoutGraph graph, double labelSpace, PointD origin, IMapper<Node, double> nodeExtents, bool placeOutside) : base(graph, labelSpace)
    {
      Origin = origin;
      this.nodeExtents = nodeExtents;
      this.placeOutside = placeOutside;
    }

    internal void SetIgnoreSelfLoops(bool ignore)
    {
      ignoreSelfLoops = ignore;
    }

    protected override PointD GetStackCenter(Node node, SizeD size)
    {
      PointD center = node.Layout.Center;
      if (!placeOutside)
      {
        return center;
      }
      double dx = center.X - Origin.X;
      double dy = center.Y - Origin.Y;
      double length = Math.Sqrt(dx * dx + dy * dy);
      // A node on the origin has no outward direction; its labels go below it.
      if (length == 0)
      {
        dx = 0;
        dy = 1;
      }
      else
      {
        dx /= length;
        dy /= length;
      }
      double radius = GetExtent(node) + labelSpace + (Math.Abs(dx) * size.Width + Math.Abs(dy) * size.Height) * 0.5;
      return new PointD(center.X + dx * radius, center.Y + dy * radius);
    }

    private double GetExtent(Node node)
    {
      double extent = nodeExtents[node] * 0.5;
      if (!ignoreSelfLoops)
      {
        PointD center = node.Layout.Center;
        foreach (Edge edge in node.OutEdges)
        {
          if (edge.SelfLoop)
          {
            foreach (Bend bend in edge.Bends)
            {
              extent = Math.Max(extent, PointD.Distance(center, bend.Location));
            }
          }
        }
      }
      return extent;
    }
  }
}
