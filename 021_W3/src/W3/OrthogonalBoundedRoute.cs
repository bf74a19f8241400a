// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// An edge route drawn by moving a shape's connector (the cursor) through bounds: each move
  /// changes one coordinate, so every step is axis-parallel.
  /// </summary>
  internal partial class OrthogonalBoundedRoute : BoundedRoute
  {
    protected OrthogonalBoundedRoute(D0e cursor) : base(cursor)
    {
    }

    internal void s9H(PointBound bound)
    {
      AddBound(bound);
    }

    internal void a9h(int index, bool withMargin)
    {
      MoveToMaxX(index, withMargin);
    }

    internal void E9F(int index, bool withMargin)
    {
      MoveToMinX(index, withMargin);
    }

    internal void h96(int index, bool withMargin)
    {
      MoveToMaxY(index, withMargin);
    }

    internal void s9I(int index, bool withMargin)
    {
      MoveToMinY(index, withMargin);
    }

    internal void A9p(int index)
    {
      MoveToMinX(index);
    }

    internal void N90(int index)
    {
      MoveToMinY(index);
    }

    /// <summary>A bound spanned by one point.</summary>
    internal partial class PointBound : RoutingBound
    {
      internal PointBound(PointD point) : base(point)
      {
      }
    }

    /// <summary>
    /// The route of an edge into a child's connector; it opens with the edge's source port (in
    /// the placer's frame) as bound 0.
    /// </summary>
    internal partial class ChildEdgeRoute : OrthogonalBoundedRoute
    {
      private readonly Edge edge;
      private readonly PointD sourcePoint;

      internal ChildEdgeRoute(FramedSubtreePlacerBase.PlacerMatrix matrix, Edge edge, D0e cursor) : base(cursor)
      {
        this.edge = edge;
        edge.ClearBends();
        sourcePoint = FramedSubtreePlacerBase.TransformPoint(matrix, edge.SourcePortLocation);
        AddBound(new PointBound(sourcePoint));
      }

      /// <summary>Ends at the source port and writes the route to the edge as bends.</summary>
      internal void u53w()
      {
        cursor.F0M(sourcePoint.X, sourcePoint.Y);
        cursor.w0f();
        cursor.B0F().AppendTargetPoints(edge);
        cursor.n0n();
        cursor.w0f();
      }

      /// <summary>Writes the route so far to the edge as bends, without returning to the source port.</summary>
      internal void R53D()
      {
        cursor.w0f();
        cursor.B0F().AppendTargetPoints(edge);
      }

      /// <summary>The edge's source port in the placer's frame.</summary>
      internal PointD V53S()
      {
        return sourcePoint;
      }
    }

    /// <summary>A route around two shapes: bound 0 is the first shape, bound 1 the second.</summary>
    internal partial class TwoShapeRoute : OrthogonalBoundedRoute
    {
      internal TwoShapeRoute(D0e first, D0e second) : base(second)
      {
        AddBound(new RoutingBound(new PointD(first.c0J(), first.d0T()), new PointD(first.k0w(), first.s0i())));
        AddBound(new RoutingBound(new PointD(second.c0J(), second.d0T()), new PointD(second.k0w(), second.s0i())));
      }
    }

    internal void N9k(int index)
    {
      MoveToMaxX(index);
    }

    internal void l9s(int index)
    {
      MoveToMaxY(index);
    }
  }
}
