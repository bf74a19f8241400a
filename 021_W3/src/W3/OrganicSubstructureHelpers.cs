// Missing from the first commit; written from its callers (the organic substructure layouts).
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Utils;

  /// <summary>Size, distance and vector helpers for laying out organic substructures.</summary>
  internal static class OrganicSubstructureHelpers
  {
    /// <summary>The diameter of the circle that covers the node's box.</summary>
    internal static double QgSm(Node node)
    {
      return Math.Sqrt(node.Layout.Width * node.Layout.Width + node.Layout.Height * node.Layout.Height);
    }

    internal static double GetMinimumNodeDistance(OrganicLayout layout)
    {
      return layout.DefaultMinimumNodeDistance;
    }

    /// <summary>
    /// The radius of the circles covering the given nodes: the largest one, or with
    /// <paramref name="maximum"/> false their mean (0 for no nodes).
    /// </summary>
    internal static double GetCoveringRadius(OrganicLayout layout, LayoutGraph graph, IEnumerable<Node> nodes, bool maximum)
    {
      double max = 0;
      double sum = 0;
      int count = 0;
      foreach (Node node in nodes)
      {
        double radius = QgSm(node) * 0.5;
        max = Math.Max(max, radius);
        sum += radius;
        count++;
      }
      return maximum ? max : count == 0 ? 0 : sum / count;
    }

    /// <summary>The vector from <paramref name="from"/> to <paramref name="to"/>.</summary>
    internal static MutableVector2D CreateVector(PointD to, PointD from)
    {
      return new MutableVector2D(to, from);
    }

    /// <summary>The vector from the origin to the point.</summary>
    internal static MutableVector2D DgSy(PointD point)
    {
      return new MutableVector2D(point);
    }

    /// <summary>Each node of the substructure mapped to its position in the substructure's list.</summary>
    internal static IMapper<Node, int> egSY(SubstructureBase substructure)
    {
      IMapper<Node, int> indices = Mappers.CreateMapper<Node, int>();
      int index = 0;
      foreach (Node node in substructure.Nodes)
      {
        indices[node] = index++;
      }
      return indices;
    }

    /// <summary>The diameter of the circle that covers the bounds of the given nodes.</summary>
    internal static double SgSA(LayoutGraph graph, IEnumerable<Node> nodes)
    {
      double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
      foreach (Node node in nodes)
      {
        minX = Math.Min(minX, node.Layout.X);
        minY = Math.Min(minY, node.Layout.Y);
        maxX = Math.Max(maxX, node.Layout.X + node.Layout.Width);
        maxY = Math.Max(maxY, node.Layout.Y + node.Layout.Height);
      }
      return minX > maxX ? 0 : Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
    }
  }
}
