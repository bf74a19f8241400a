/*
 * Tracks a routing cursor against a list of rectangular bounds, each built from one or two points
 * and an optional margin. Callers add complete bounds and then either move the D0e cursor to the
 * min or max X or Y of a bound chosen by index, or take BorderLine spans between the cursor's Y
 * and a bound's edge. Each move changes one coordinate and keeps the other. EdgeSourceRoute starts
 * at an edge's transformed source port and finishes by appending the edge's target points through
 * the cursor exactly once. ShapeGapRoute builds one bound from each of two D0e values and moves
 * the second.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace W3 {
  internal abstract class BoundedRoute {
    /// <summary>
    /// Bounds are addressed by insertion index; in an EdgeSourceRoute, index 0 is the source point.
    /// </summary>
    protected IList<RoutingBound> bounds;
    protected D0e cursor;

    protected BoundedRoute(D0e cursor) {
      bounds = new List<RoutingBound>();
      this.cursor = cursor;
    }

    internal void AddBound(RoutingBound bound) {
      // A bound needs at least point0, because every Min/Max getter reads point0.Value, and on an
      // empty nullable that throws.
      if (!bound.IsComplete()) {
        throw new ArgumentException("RoutingBound is not complete " + bound);
      }

      bounds.Add(bound);
    }

    internal RoutingBound GetBound(int index) {
      return bounds[index];
    }

    private RoutingBound GetBound(int index, bool withMargin) {
      RoutingBound bound = GetBound(index);
      if (withMargin) {
        // WithMargin returns a new bound, so the stored bound keeps its own margin; a single point
        // at (10,5) gives a copy spanning X −10 to 30.
        bound = bound.WithMargin(20);
      }

      return bound;
    }

    internal int GetBoundCount() {
      return bounds.Count;
    }

    public BorderLine GetBorderLineFromMinY(int index) {
      return CreateBorderLineFromMinY(GetBound(index));
    }

    private BorderLine CreateBorderLineFromMinY(RoutingBound bound) {
      // The line runs at the cursor's current X, from the bound's min Y to the cursor's current Y.
      return new BorderLine(bound.GetMinY(), GetCurrentY(), GetCurrentX());
    }

    public BorderLine GetBorderLineToMaxY(int index) {
      return CreateBorderLineToMaxY(GetBound(index));
    }

    private BorderLine CreateBorderLineToMaxY(RoutingBound bound) {
      return new BorderLine(GetCurrentY(), bound.GetMaxY(), GetCurrentX());
    }

    internal void MoveToMaxX(int index) {
      MoveToMaxX(GetBound(index, false));
    }

    internal void MoveToMaxX(int index, bool withMargin) {
      MoveToMaxX(GetBound(index, withMargin));
    }

    internal void MoveToMaxX(RoutingBound bound) {
      MoveToX(bound.GetMaxX());
    }

    internal void MoveToMinX(int index) {
      MoveToMinX(GetBound(index, false));
    }

    internal void MoveToMinX(int index, bool withMargin) {
      MoveToMinX(GetBound(index, withMargin));
    }

    internal void MoveToMinX(RoutingBound bound) {
      MoveToX(bound.GetMinX());
    }

    internal void MoveToMinY(int index) {
      MoveToMinY(GetBound(index, false));
    }

    internal void MoveToMinY(int index, bool withMargin) {
      MoveToMinY(GetBound(index, withMargin));
    }

    internal void MoveToMinY(RoutingBound bound) {
      MoveToY(bound.GetMinY());
    }

    internal void MoveToMaxY(int index) {
      MoveToMaxY(GetBound(index, false));
    }

    internal void MoveToMaxY(int index, bool withMargin) {
      MoveToMaxY(GetBound(index, withMargin));
    }

    internal void MoveToMaxY(RoutingBound bound) {
      MoveToY(bound.GetMaxY());
    }

    private void MoveToY(double y) {
      // F0M receives the current X together with the new Y, so a vertical move leaves X unchanged;
      // MoveToX does the reverse.
      cursor.F0M(GetCurrentX(), y);
    }

    private void MoveToX(double x) {
      cursor.F0M(x, GetCurrentY());
    }

    protected double GetCurrentX() {
      return cursor.I0G();
    }

    protected double GetCurrentY() {
      return cursor.s0Q();
    }

    internal class RoutingBound {
      /// <summary>
      /// point1 stays null for a single-point bound; every extent then comes from point0 alone,
      /// widened by the margin on each side.
      /// </summary>
      private PointD? point0;

      private PointD? point1;

      private readonly double margin;

      internal RoutingBound() {
      }

      internal RoutingBound(RoutingBound source, double margin) {
        // The source margin is not carried over: a copy made with margin 20 from a bound with
        // margin 5 has margin 20, not 25.
        this.margin = margin;
        point0 = source.point0;
        point1 = source.point1;
      }

      internal RoutingBound(PointD? point0, PointD? point1) {
        this.point0 = point0;
        this.point1 = point1;
      }

      internal RoutingBound(PointD point) {
        point0 = point;
      }

      internal void AddPoint(PointD point) {
        if (!point0.HasValue) {
          point0 = point;
        } else {
          // Only a repeat of point0 is ignored; any further point once both are set throws, even
          // if it equals point1.
          if (point0.Equals(point)) {
            return;
          } else if (point1.HasValue) {
            throw new InvalidOperationException("RoutingBound still has two points assigned");
          } else {
            point1 = point;
          }
        }
      }

      internal RoutingBound WithMargin(double margin) {
        return new RoutingBound(this, margin);
      }

      internal bool IsComplete() {
        return point0.HasValue;
      }

      internal double GetMargin() {
        return margin;
      }

      internal double GetWidth() {
        return GetMaxX() - GetMinX();
      }

      internal double GetMaxX() {
        // Example: points (10,5) and (30,40) with margin 20 give MinX −10, MaxX 50 and width 60;
        // with only (10,5), the width is twice the margin, 40.
        if (!point1.HasValue) {
          return point0.Value.X + margin;
        }

        return Math.Max(point0.Value.X + margin, point1.Value.X + margin);
      }

      internal double GetMinX() {
        if (!point1.HasValue) {
          return point0.Value.X - margin;
        }

        return Math.Min(point0.Value.X - margin, point1.Value.X - margin);
      }

      internal double GetHeight() {
        return GetMaxY() - GetMinY();
      }

      internal double GetMaxY() {
        if (!point1.HasValue) {
          return point0.Value.Y + margin;
        }

        return Math.Max(point0.Value.Y + margin, point1.Value.Y + margin);
      }

      internal double GetMinY() {
        if (!point1.HasValue) {
          return point0.Value.Y - margin;
        }

        return Math.Min(point0.Value.Y - margin, point1.Value.Y - margin);
      }

      internal PointD? GetPoint1() {
        return point1;
      }

      internal PointD? GetPoint0() {
        return point0;
      }

      public override bool Equals(object obj) {
        if ((object)this == obj) {
          return true;
        } else if (obj == null || GetType() != obj.GetType()) {
          return false;
        }

        RoutingBound other = (RoutingBound)obj;
        // Equality and the hash cover the two points only, so a bound and its WithMargin copy
        // compare equal.
        if (point0.HasValue ? !point0.Equals(other.point0) : other.point0.HasValue) {
          return false;
        }

        if (point1.HasValue ? !point1.Equals(other.point1) : other.point1.HasValue) {
          return false;
        }

        return true;
      }

      public override int GetHashCode() {
        return HashCode.Combine(point0, point1);
      }

      public override string ToString() {
        return "RoutingBound{point0=" + point0 + ", point1=" + point1 + " | width=" + GetWidth() + ", height=" + GetHeight() + "}";
      }
    }

    internal sealed class EdgeSourceRoute : BoundedRoute {
      private readonly PointD sourcePoint;

      private readonly Edge edge;

      private bool targetPointsAppended;

      internal EdgeSourceRoute(FramedSubtreePlacerBase.PlacerMatrix transform, Edge edge, D0e cursor)
        : base(cursor) {
        this.edge = edge;
        // Existing bends are removed, and the source port is mapped through the given transform
        // before it becomes the single point of bound 0.
        this.edge.ClearBends();
        sourcePoint = FramedSubtreePlacerBase.TransformPoint(transform, edge.SourcePortLocation);
        RoutingBound bound = new RoutingBound();
        bound.AddPoint(new PointD(sourcePoint.X, sourcePoint.Y));
        AddBound(bound);
      }

      internal PointD GetSourcePoint() {
        return sourcePoint;
      }

      internal void AppendTargetPoints() {
        // Target points can be appended only once per route; a second call, including one made
        // through Finish, throws.
        if (targetPointsAppended) {
          throw new InvalidOperationException("TargetPoints already have beend appended");
        }

        cursor.w0f();
        cursor.B0F().AppendTargetPoints(edge);
        targetPointsAppended = true;
      }

      public void MoveToSourcePoint() {
        cursor.F0M(sourcePoint.X, sourcePoint.Y);
      }

      public void Finish() {
        // The cursor is moved back to the source point before the target points are appended, and
        // n0n and w0f run only after that.
        MoveToSourcePoint();
        AppendTargetPoints();
        cursor.n0n();
        cursor.w0f();
      }
    }

    internal sealed class ShapeGapRoute : BoundedRoute {
      internal ShapeGapRoute()
        : base(null) {
      }

      internal ShapeGapRoute(D0e first, D0e second)
        : base(second) {
        RoutingBound bound = new RoutingBound();
        bound.AddPoint(new PointD(first.c0J(), first.d0T()));
        bound.AddPoint(new PointD(first.k0w(), first.s0i()));
        AddBound(bound);
        bound = new RoutingBound();
        bound.AddPoint(new PointD(second.c0J(), second.d0T()));
        bound.AddPoint(new PointD(second.k0w(), second.s0i()));
        AddBound(bound);
      }
    }
  }
}
