using System.Collections;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// One straight piece of an edge's path, from one path point to the next.
  /// </summary>
  internal sealed class EdgePathSegment
  {
    private readonly EdgePathPoint start;
    private readonly EdgePathPoint end;

    internal EdgePathSegment(EdgePathPoint start, EdgePathPoint end)
    {
      this.start = start;
      this.end = end;
    }

    /// <summary>The point where the segment starts.</summary>
    internal EdgePathPoint WXyI() => start;

    /// <summary>The point where the segment ends.</summary>
    internal EdgePathPoint iXy6() => end;
  }

  /// <summary>
  /// The points of an edge's path: its source port, its bends and its target port, in order.
  /// </summary>
  internal sealed class EdgePathPoints : SnapshotEnumerable<EdgePathPoint>
  {
    internal EdgePathPoints(Edge edge) : base(Collect(edge))
    {
    }

    internal static List<EdgePathPoint> Collect(Edge edge)
    {
      var points = new List<EdgePathPoint>(edge.Bends.Count + 2) { new EdgePathPoint(edge, true) };
      foreach (Bend bend in edge.Bends)
      {
        points.Add(new EdgePathPoint(edge, bend));
      }
      points.Add(new EdgePathPoint(edge, false));
      return points;
    }
  }

  /// <summary>
  /// The segments of an edge's path, one more than the edge has bends.
  /// </summary>
  internal sealed class EdgePathSegments : SnapshotEnumerable<EdgePathSegment>
  {
    internal EdgePathSegments(Edge edge) : base(Collect(edge))
    {
    }

    private static List<EdgePathSegment> Collect(Edge edge)
    {
      List<EdgePathPoint> points = EdgePathPoints.Collect(edge);
      var segments = new List<EdgePathSegment>(points.Count - 1);
      for (int i = 1; i < points.Count; i++)
      {
        segments.Add(new EdgePathSegment(points[i - 1], points[i]));
      }
      return segments;
    }
  }

  /// <summary>
  /// A linked-item view over items collected when it was made.
  /// </summary>
  internal abstract class SnapshotEnumerable<T> : ILinkedItemEnumerable<T> where T : class
  {
    private readonly List<T> items;

    protected SnapshotEnumerable(List<T> items)
    {
      this.items = items;
    }

    public int Count => items.Count;

    public T First => items.Count > 0 ? items[0] : null;

    public T Last => items.Count > 0 ? items[items.Count - 1] : null;

    /// <summary>The item at the index; a negative index counts from the end, one out of range gives null.</summary>
    public T this[int index]
    {
      get
      {
        if (index < 0)
        {
          index += items.Count;
        }
        return index >= 0 && index < items.Count ? items[index] : null;
      }
    }

    public ICursor<T> GetCursor() => new ListCursor(items);

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private sealed class ListCursor : ICursor<T>
    {
      private readonly List<T> items;
      private int index;

      internal ListCursor(List<T> items)
      {
        this.items = items;
      }

      public bool Ok => index >= 0 && index < items.Count;

      public T Current => Ok ? items[index] : null;

      public int Count => items.Count;

      public void Next() => index++;

      public void Previous() => index--;

      public void ToFirst() => index = 0;

      public void ToLast() => index = items.Count - 1;
    }
  }
}
