/*
 * Describes a routing track as a line segment with an integer priority and an optional parent
 * track, usable as a plane object through its segment bounds. PriorityComparer puts horizontal
 * tracks before vertical ones and compares priorities only between tracks of the same direction.
 * Equality and hashing use the priority and both endpoints but ignore the parent.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Partial;
using zaldaNia.Utils;
using zaldaNia.Layout.Router;

namespace W3
{
  class RoutingTrack : IPlaneObject
  {
    /// <summary>
    /// Example: a horizontal track of priority 9 sorts before a vertical one of priority 1, because
    /// priorities are compared only when both tracks share a direction.
    /// </summary>
    static internal IComparer<RoutingTrack> PriorityComparer = IEnumerableExtensions.CreateComparer<RoutingTrack>((ls1, ls2) =>
      ls1.IsHorizontal() == ls2.IsHorizontal() // both either horizontal or vertical: order depends (only) on the priority
        ? IEnumerableExtensions.Compare(ls1.GetPriority(), ls2.GetPriority())
        : (ls1.IsHorizontal() ? -1 : 1)); // tracks that are horizontal have a higher priority than vertical ones

      private readonly int _priority;
    private readonly LineSegment _segment;
    private readonly RoutingTrack _parent;

    internal RoutingTrack([NotNull] PointD sp, [NotNull] PointD tp, int p)
    {
      _segment = new LineSegment(sp, tp);
      _parent = null;
      _priority = p;
    }

    /// <summary>
    /// Same as the first constructor but links the track to ls, which GetParent returns; the first
    /// constructor leaves the parent null.
    /// </summary>
    internal RoutingTrack([NotNull] PointD sp, [NotNull] PointD tp, int p, RoutingTrack ls)
    {
      _segment = new LineSegment(sp, tp);
      _priority = p;
      _parent = ls;
    }

    public int GetPriority()
    {
      return _priority;
    }

    [NotNull]
    public LineSegment GetSegment()
    {
      return _segment;
    }

    public PointD GetStart()
    {
      return GetSegment().FirstEndPoint;
    }

    public PointD GetEnd()
    {
      return GetSegment().SecondEndPoint;
    }

    public bool IsHorizontal()
    {
      return GetSegment().IsHorizontal();
    }

    [CanBeNull]
    public RoutingTrack GetParent()
    {
      return _parent;
    }

    public override string ToString()
    {
      return GetSegment().FirstEndPoint + " " + GetSegment().SecondEndPoint + " priority: " + GetPriority();
    }

    public override bool Equals(object obj)
    {
      if (this == obj)
      {
        return true;
      }
      if (obj == null || GetType() != obj.GetType())
      {
        return false;
      }

      RoutingTrack that = (RoutingTrack) obj;

      if (GetPriority() != that.GetPriority())
        return false;
      // Endpoints are compared in order, so a track from A to B does not equal one from B to A
      // with the same priority.
      if (!GetSegment().FirstEndPoint.Equals(that.GetSegment().FirstEndPoint) || !GetSegment().SecondEndPoint.Equals(that.GetSegment().SecondEndPoint))
        return false;

      return true;
    }

    public override int GetHashCode()
    {
      // Combines the same three values that Equals compares, so equal tracks get equal hash codes.
      return System.HashCode.Combine(GetPriority(), GetSegment().FirstEndPoint, GetSegment().SecondEndPoint);
    }

    /// <summary>
    /// The bounds for this track
    /// </summary>
    /// <seealso cref="IPlaneObject.Bounds"/>
    public RectD Bounds
    {
      get { return GetSegment().Bounds; }
    }
  }
}
