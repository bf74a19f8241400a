// Missing from the first commit; written from its callers in RadialGroupLayout.
namespace zaldaNia.Layout.Grouping
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using Vector2D = W3.Vector2D;

  /// <summary>
  /// The geometry helper of <see cref="RadialGroupLayout"/>: it moves and rotates whole subtrees
  /// of the grouping hierarchy and measures the angular arc that a subtree covers as seen from
  /// its parent's center.
  /// </summary>
  internal sealed class ProduceCollapseSpecialArcs
  {
    private readonly RadialGroupLayout layout;
    private readonly LayoutGraphGrouping grouping;

    internal ProduceCollapseSpecialArcs(RadialGroupLayout layout)
    {
      this.layout = layout;
      grouping = layout.GetGrouping();
    }

    /// <summary>Moves the finished tree so that its root's center lies at the origin.</summary>
    internal void PlaceSubtree(Node root)
    {
      PointD center = root.Layout.Center;
      Translate(root, -center.X, -center.Y);
    }

    /// <summary>A lower bound for a group's radius: half the diagonal of the node itself.</summary>
    internal static double GetLowerBoundSubtreeRadius(LayoutGraph graph, Node root)
    {
      double w = root.Layout.Width;
      double h = root.Layout.Height;
      return Math.Sqrt(w * w + h * h) / 2;
    }

    /// <summary>
    /// The radius needed for the node's labels: with placed labels, half the diagonal of the
    /// stacked labels plus the spacing; otherwise the farthest label corner from the center plus
    /// the spacing.
    /// </summary>
    internal static double CalculateRadiusBasedOnLabelArea(Node root, double spacing, bool placesLabels)
    {
      double radius = 0;
      if (placesLabels)
      {
        double width = 0;
        double height = -spacing;
        foreach (NodeLabel label in root.Labels)
        {
          width = Math.Max(width, label.Layout.Width);
          height += label.Layout.Height + spacing;
        }
        if (height > 0)
        {
          radius = Math.Sqrt(width * width + height * height) / 2 + spacing;
        }
      }
      else
      {
        PointD center = root.Layout.Center;
        foreach (NodeLabel label in root.Labels)
        {
          RectD b = label.Layout.GetBounds();
          foreach (PointD corner in new[] { new PointD(b.X, b.Y), new PointD(b.X + b.Width, b.Y), new PointD(b.X, b.Y + b.Height), new PointD(b.X + b.Width, b.Y + b.Height) })
          {
            radius = Math.Max(radius, Math.Sqrt((corner.X - center.X) * (corner.X - center.X) + (corner.Y - center.Y) * (corner.Y - center.Y)) + spacing);
          }
        }
      }
      return radius;
    }

    /// <summary>Collects the direct children of the node, which are laid out around it.</summary>
    internal void CollectSubtreeSubsetRestrained(Node node, YList<Node> result)
    {
      foreach (Node child in grouping.GetChildren(node))
      {
        result.Add(child);
      }
    }

    /// <summary>
    /// The arc (start and end angle) that the child's whole subtree covers as seen from the
    /// node's center; angles lie around the direction to the child's center.
    /// </summary>
    internal Pair ProduceCollapsedRelativeArc(Node child, Node node, double referenceAngle)
    {
      return MeasureArc(node.Layout.Center, child, false);
    }

    /// <summary>
    /// Like <see cref="ProduceCollapsedRelativeArc"/>, measured for the child's nodes alone
    /// (overlap with its own children allowed) when <paramref name="wholeSubtree"/> is false.
    /// </summary>
    internal Pair ProduceDominatingCollapsedRelativeArcPrescribed(Node node, Node child, double referenceAngle, bool wholeSubtree)
    {
      return MeasureArc(node.Layout.Center, child, !wholeSubtree);
    }

    /// <summary>Moves the child and its whole subtree by the vector.</summary>
    internal void ProducePlacementByOrientation(Node child, Vector2D vector)
    {
      Translate(child, vector.GetX(), vector.GetY());
    }

    /// <summary>Rotates the child's subtree around its parent's center by the angle.</summary>
    internal void PlaceReferenceAngleRestricted(Node child, double angle, bool placesLabels)
    {
      Node parent = grouping.GetParent(child);
      PointD center = parent != null ? parent.Layout.Center : new PointD(0, 0);
      Rotate(child, center, angle);
    }

    /// <summary>Rotates the child's subtree around the node's center by the angle.</summary>
    internal void PlaceReferenceAngleRelativeToParent(Node node, Node child, double angle, bool placesLabels)
    {
      Rotate(child, node.Layout.Center, angle);
    }

    private IEnumerable<Node> Subtree(Node root)
    {
      yield return root;
      foreach (Node descendant in grouping.GetDescendants(root))
      {
        yield return descendant;
      }
    }

    private void Translate(Node root, double dx, double dy)
    {
      foreach (Node n in Subtree(root))
      {
        PointD c = n.Layout.Center;
        n.Layout.SetCenter(c.X + dx, c.Y + dy);
      }
    }

    private void Rotate(Node root, PointD center, double angle)
    {
      double cos = Math.Cos(angle);
      double sin = Math.Sin(angle);
      foreach (Node n in Subtree(root))
      {
        PointD c = n.Layout.Center;
        double x = c.X - center.X;
        double y = c.Y - center.Y;
        n.Layout.SetCenter(center.X + x * cos - y * sin, center.Y + x * sin + y * cos);
      }
    }

    private Pair MeasureArc(PointD center, Node child, bool childOnly)
    {
      PointD childCenter = child.Layout.Center;
      double reference = Math.Atan2(childCenter.Y - center.Y, childCenter.X - center.X);
      double min = double.MaxValue;
      double max = double.MinValue;
      IEnumerable<Node> nodes = childOnly ? new[] { child } : Subtree(child);
      foreach (Node n in nodes)
      {
        RectD b = n.Layout.Bounds;
        var corners = new[] { new PointD(b.X, b.Y), new PointD(b.X + b.Width, b.Y), new PointD(b.X, b.Y + b.Height), new PointD(b.X + b.Width, b.Y + b.Height) };
        foreach (PointD p in corners)
        {
          double a = Math.Atan2(p.Y - center.Y, p.X - center.X) - reference;
          while (a <= -Math.PI) a += 2 * Math.PI;
          while (a > Math.PI) a -= 2 * Math.PI;
          min = Math.Min(min, a);
          max = Math.Max(max, a);
        }
      }
      return new Pair(reference + min, reference + max);
    }
  }
}
