// Missing from the first commit; written from its callers in PartialLayout.
namespace zaldaNia.Layout.Partial
{
  using System.Collections.Generic;
  using zaldaNia.Geometry;

  /// <summary>
  /// A line segment on which a subgraph's center may be placed, with the cost of using it (lower
  /// is better).
  /// </summary>
  internal sealed class LocationCandidate
  {
    internal static readonly IComparer<LocationCandidate> CostComparer =
      Comparer<LocationCandidate>.Create((a, b) => a.Cost.CompareTo(b.Cost));

    internal LocationCandidate(PointD start, PointD end, int cost)
    {
      Start = start;
      End = end;
      Cost = cost;
    }

    internal PointD Start { get; }
    internal PointD End { get; }
    internal int Cost { get; }

    internal PointD GetCenter() => new PointD((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);

    /// <summary>Returns the point of the segment closest to the given point.</summary>
    internal PointD GetClosestPoint(PointD p)
    {
      double dx = End.X - Start.X;
      double dy = End.Y - Start.Y;
      double lengthSquared = dx * dx + dy * dy;
      if (lengthSquared == 0) return Start;
      double t = ((p.X - Start.X) * dx + (p.Y - Start.Y) * dy) / lengthSquared;
      t = t < 0 ? 0 : (t > 1 ? 1 : t);
      return new PointD(Start.X + t * dx, Start.Y + t * dy);
    }
  }

  /// <summary>A list that keeps its items sorted by the given comparer; equal items keep their insertion order.</summary>
  internal sealed class SortedCandidateList<T> : IEnumerable<T>
  {
    private readonly List<T> items = new List<T>();
    private readonly IComparer<T> comparer;

    internal SortedCandidateList(IComparer<T> comparer)
    {
      this.comparer = comparer;
    }

    internal int Count => items.Count;

    internal T this[int index] => items[index];

    internal void Add(T item)
    {
      int index = items.Count;
      while (index > 0 && comparer.Compare(items[index - 1], item) > 0) index--;
      items.Insert(index, item);
    }

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
