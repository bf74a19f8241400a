// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Tree;
  using System.Collections.Generic;

  /// <summary>
  /// A subtree shape seen through a placer's matrix: a working copy in the placer's frame that
  /// w0f writes back into the original.
  /// </summary>
  internal partial class D0e
  {
    private readonly FramedSubtreePlacerBase.PlacerMatrix matrix;
    private readonly TreeLayout.SubtreeShape original;
    private readonly TreeLayout.SubtreeShape shape;

    internal D0e(FramedSubtreePlacerBase.PlacerMatrix matrix, TreeLayout.SubtreeShape original)
    {
      this.matrix = matrix;
      this.original = original;
      shape = original.CreateTransformedCopy(matrix.z5l6());
    }

    internal FramedSubtreePlacerBase.PlacerMatrix II8()
    {
      return matrix;
    }

    internal TreeLayout.SubtreeShape B0F()
    {
      return original;
    }

    /// <summary>Writes the working copy back into the original shape.</summary>
    internal void w0f()
    {
      shape.CopyTransformed(original, matrix);
    }

    internal void n0n()
    {
      shape.UpdateConnectorShape();
    }

    internal double I0G()
    {
      return shape.ConnectorX;
    }

    internal double s0Q()
    {
      return shape.ConnectorY;
    }

    internal double c0J()
    {
      return shape.MinX;
    }

    internal double d0T()
    {
      return shape.MinY;
    }

    internal double k0w()
    {
      return shape.MaxX;
    }

    internal double s0i()
    {
      return shape.MaxY;
    }

    internal RectD GetCoreBounds()
    {
      return shape.CoreBounds;
    }

    internal void a0V(double dx)
    {
      shape.Move(dx, 0);
    }

    internal void b0q(double dy)
    {
      shape.Move(0, dy);
    }

    /// <summary>Adds a target point, which becomes the connector.</summary>
    internal void F0M(double x, double y)
    {
      shape.AddTargetPoint(x, y);
    }

    internal void q0x(double x1, double y1, double x2, double y2)
    {
      shape.AddLineSegment(x1, y1, x2, y2);
    }

    internal BorderLine E0P(Side side)
    {
      return shape.GetBorderLine(side);
    }

    /// <summary>
    /// Moves the shape sideways until its left border keeps the spacing to the given line (to
    /// the right when they overlap).
    /// </summary>
    internal void O0s(BorderLine line, double spacing)
    {
      double distance = line.GetDistanceTo(E0P(Side.Left));
      // Lines that share no stretch give MaxValue: nothing to keep clear of.
      if (distance != double.MaxValue)
      {
        a0V(spacing - distance);
      }
    }

    /// <summary>
    /// Moves the shape up or down until its top border keeps the spacing to the given line; with
    /// ignoreNegative an overlap leaves it where it is.
    /// </summary>
    internal void m04(BorderLine line, double spacing, bool ignoreNegative)
    {
      double distance = line.GetDistanceTo(E0P(Side.Top));
      if (distance == double.MaxValue)
      {
        return;
      }
      distance -= spacing;
      if (!ignoreNegative || distance >= 0)
      {
        b0q(-distance);
      }
    }

    /// <summary>Merges the right border into the given line (keeping the larger values).</summary>
    internal void VI7(BorderLine target)
    {
      target.MergeWithMax(E0P(Side.Right));
    }

    /// <summary>Merges the bottom border into the given line (keeping the larger values).</summary>
    internal void XIX(BorderLine target)
    {
      target.MergeWithMax(E0P(Side.Bottom));
    }

    /// <summary>Merges the other shape into this one; both originals are updated.</summary>
    internal void G09(D0e other)
    {
      shape.MergeWith(other.shape);
      w0f();
      other.w0f();
    }

    internal void gIY(IList<D0e> others)
    {
      foreach (D0e other in others)
      {
        G09(other);
      }
    }
  
    /// <summary>
    /// The distance from this shape's border on the given side to the line (for Up and Left, from
    /// the line to the border).
    /// </summary>
    internal double bI2(ParentConnectorDirection direction, BorderLine line)
    {
      switch (direction)
      {
        case ParentConnectorDirection.Up:
          return line.GetDistanceTo(E0P(Side.Top));
        case ParentConnectorDirection.Right:
          return E0P(Side.Right).GetDistanceTo(line);
        case ParentConnectorDirection.Down:
          return E0P(Side.Bottom).GetDistanceTo(line);
        default:
          return line.GetDistanceTo(E0P(Side.Left));
      }
    }

    /// <summary>Moves the shape up by the distance.</summary>
    internal void s0t(double distance)
    {
      b0q(-distance);
    }

    /// <summary>
    /// Moves the shape sideways until its right border keeps the spacing to the given line (to the
    /// left when they overlap).
    /// </summary>
    internal void j0Z(BorderLine line, double spacing)
    {
      double distance = E0P(Side.Right).GetDistanceTo(line);
      if (distance != double.MaxValue)
      {
        a0V(distance - spacing);
      }
    }

    /// <summary>Adds the rectangle to the shape's bounds.</summary>
    internal void D08(double x, double y, double width, double height)
    {
      shape.AddBoundsToShape(new RectD(x, y, width, height));
    }

    /// <summary>Moves the shape down until its bottom border keeps the spacing to the line (up when they overlap).</summary>
    internal void e00(BorderLine line, double spacing)
    {
      double distance = E0P(Side.Bottom).GetDistanceTo(line);
      if (distance != double.MaxValue)
      {
        b0q(distance - spacing);
      }
    }

    /// <summary>Moves the shape down until its bottom border touches the line.</summary>
    internal void r06(BorderLine line)
    {
      e00(line, 0);
    }

    /// <summary>Moves the shape left by the distance.</summary>
    internal void x0h(double distance)
    {
      a0V(-distance);
    }

    /// <summary>Merges a horizontal line into the top (keeping the smaller values) and bottom (the larger) borders.</summary>
    internal void AIE(BorderLine line)
    {
      fIm(line);
      E0P(Side.Top).MergeWithMin(line);
    }

    /// <summary>Merges the line into the bottom border (keeping the larger values).</summary>
    internal void fIm(BorderLine line)
    {
      E0P(Side.Bottom).MergeWithMax(line);
    }

    /// <summary>Merges a vertical line into the left (keeping the smaller values) and right (the larger) borders.</summary>
    internal void oIu(BorderLine line)
    {
      E0P(Side.Left).MergeWithMin(line);
      E0P(Side.Right).MergeWithMax(line);
    }

    /// <summary>Merges the left border into the given line (keeping the smaller values).</summary>
    internal void xI5(BorderLine target)
    {
      target.MergeWithMin(E0P(Side.Left));
    }

    /// <summary>The box of the shape's root node.</summary>
    internal TreeLayout.SubtreeShape.CoreBox C0o()
    {
      return shape.GetCoreBox();
    }

    /// <summary>The bounds of the whole shape.</summary>
    internal RectD OI1()
    {
      return shape.Bounds;
    }
  }
}
