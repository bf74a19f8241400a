using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>Queries on collections.</summary>
  internal static class CollectionOps
  {
    /// <summary>Whether the collection is null or empty.</summary>
    internal static bool IsNullOrEmpty<T>(IEnumerable<T> items) => items == null || !items.Any();

    /// <summary>Removes the last element and returns it (the callers use their lists as stacks).</summary>
    internal static T RemoveLast<T>(IList<T> items)
    {
      T last = items[items.Count - 1];
      items.RemoveAt(items.Count - 1);
      return last;
    }

    /// <summary>Adds all items to the collection.</summary>
    internal static void AddAll<T>(ICollection<T> target, IEnumerable<T> items)
    {
      foreach (T item in items)
      {
        target.Add(item);
      }
    }

    /// <summary>Copies the items into the array, from its start, and returns the array.</summary>
    internal static T[] si<T>(IEnumerable<T> items, T[] array)
    {
      int i = 0;
      foreach (T item in items)
      {
        array[i++] = item;
      }
      return array;
    }

    /// <summary>Adds all items to the end of the list.</summary>
    internal static void AddAll<T>(YList<T> target, IEnumerable<T> items) => target.AddAll(items);

    /// <summary>A HasNext/Next iterator over the list.</summary>
    internal static IForwardIterator<T> ForwardIterator<T>(IList<T> items) => new EnumerableExtensions.ListIterator<T>(items);

    /// <summary>Removes each of the items from the target once.</summary>
    internal static void RemoveAll<T>(ICollection<T> target, IEnumerable<T> items)
    {
      foreach (T item in items.ToList())
      {
        target.Remove(item);
      }
    }
  }

  /// <summary>Queries on collections.</summary>
  internal static class SequenceEnds
  {
    /// <summary>The last element.</summary>
    internal static T Last<T>(IEnumerable<T> items) => items.Last();

    /// <summary>The first element, or the default when there is none.</summary>
    internal static T FirstOrDefault<T>(IEnumerable<T> items) => items.FirstOrDefault();
  }

  /// <summary>Array and number helpers.</summary>
  internal static class ArrayOps
  {
    /// <summary>Compares two numbers: negative, zero or positive.</summary>
    internal static int Compare(double a, double b) => a.CompareTo(b);

    /// <summary>An array of <paramref name="rows"/> arrays of <paramref name="columns"/> elements each.</summary>
    internal static T[][] NewJaggedArray<T>(int rows, int columns)
    {
      var result = new T[rows][];
      for (int i = 0; i < rows; i++)
      {
        result[i] = new T[columns];
      }
      return result;
    }

    /// <summary>Sets every element of the array to the value.</summary>
    internal static void Fill<T>(T[] array, T value) => Array.Fill(array, value);

    /// <summary>Sets every element of the array to the value.</summary>
    internal static void SetAll<T>(T[] array, T value) => Array.Fill(array, value);

    /// <summary>Sorts the list stably by the comparison.</summary>
    internal static void StableSort<T>(IList<T> list, Comparison<T> comparison)
    {
      var items = new T[list.Count];
      list.CopyTo(items, 0);
      StableSortRange(items, 0, items.Length, comparison);
      for (int i = 0; i < items.Length; i++)
      {
        list[i] = items[i];
      }
    }

    /// <summary>Sorts the list stably by the comparison.</summary>
    internal static void StableSort<T>(YList<T> list, Comparison<T> comparison) => list.Sort(comparison);

    /// <summary>Sorts the list stably by the comparer.</summary>
    internal static void StableSort<T, TKey>(IList<T> list, IComparer<TKey> comparer) where T : TKey
    {
      StableSort(list, (a, b) => comparer.Compare(a, b));
    }

    /// <summary>Sorts the range [from, to) of the array stably by the comparer.</summary>
    internal static void StableSortRange<T>(T[] array, int from, int to, IComparer<T> comparer) => StableSortRange(array, from, to, comparer.Compare);

    /// <summary>Sorts the range [from, to) of the array stably by the comparison.</summary>
    internal static void StableSortRange<T>(T[] array, int from, int to, Comparison<T> comparison)
    {
      var range = new KeyValuePair<int, T>[to - from];
      for (int i = from; i < to; i++)
      {
        range[i - from] = new KeyValuePair<int, T>(i, array[i]);
      }
      Array.Sort(range, (a, b) =>
      {
        int c = comparison(a.Value, b.Value);
        return c != 0 ? c : a.Key.CompareTo(b.Key);
      });
      for (int i = from; i < to; i++)
      {
        array[i] = range[i - from].Value;
      }
    }

    /// <summary>Sorts the array stably by the elements' own ordering.</summary>
    internal static void StableSort<T>(T[] array) => StableSortRange(array, 0, array.Length, Comparer<T>.Default.Compare);

    /// <summary>Sorts the range [from, to) stably; the buffer is scratch space of at least the array's length.</summary>
    internal static void StableSortRange<T>(T[] array, int from, int to, Comparison<T> comparison, T[] buffer) => StableSortRange(array, from, to, comparison);

    internal static void Sort(double[] array) => Array.Sort(array);

    internal static void SortRange<T>(T[] array, int from, int to) => Array.Sort(array, from, to - from);

    internal static void SortRange(float[] array, int from, int to) => Array.Sort(array, from, to - from);

    internal static void Fill(bool[] array, bool value) => Array.Fill(array, value);

    internal static void Fill(sbyte[] array, sbyte value) => Array.Fill(array, value);

    /// <summary>Binary search in a sorted array: the index, or the complement of the insertion point.</summary>
    internal static int BinarySearch(double[] array, double value) => Array.BinarySearch(array, value);

    internal static int IndexOf<T>(T[] array, T value) => Array.IndexOf(array, value);

    internal static bool SequenceEqual(double[] first, double[] second) => first.AsSpan().SequenceEqual(second);

    internal static bool SequenceEqual(int[] first, int[] second) => first.AsSpan().SequenceEqual(second);

    internal static IList<T> AsList<T>(T[] array) => array;
  }

  /// <summary>Computes the points of an edge's path from its stored offsets and bends, checks label boxes and moves nodes.</summary>
  internal static class LayoutGeometry
  {
    /// <summary>The smallest rectangle that holds the nodes; empty for no nodes.</summary>
    internal static RectD GetNodeBounds(IEnumerable<Node> nodes)
    {
      RectD bounds = RectD.Empty;
      foreach (Node node in nodes)
      {
        bounds = bounds + node.Layout.Bounds;
      }
      return bounds;
    }

    /// <summary>
    /// Moves the nodes by (dx, dy), and with them the bends of the edges between two moved nodes;
    /// ports move with their nodes.
    /// </summary>
    internal static void MoveNodes(LayoutGraph graph, IEnumerable<Node> nodes, double dx, double dy)
    {
      var moved = new HashSet<Node>(nodes);
      foreach (Node node in moved)
      {
        node.Layout.X += dx;
        node.Layout.Y += dy;
      }
      foreach (Edge edge in graph.Edges)
      {
        if (moved.Contains(edge.Source) && moved.Contains(edge.Target))
        {
          foreach (Bend bend in edge.Bends)
          {
            bend.Location = new PointD(bend.Location.X + dx, bend.Location.Y + dy);
          }
        }
      }
    }

    /// <summary>Whether the box cannot be a label's box: a size that is negative or not finite, or no up vector.</summary>
    internal static bool IsInvalidLabelBox(IOrientedRectangle box)
    {
      return !(box.Width >= 0) || !(box.Height >= 0) || !double.IsFinite(box.Width) || !double.IsFinite(box.Height)
          || !double.IsFinite(box.AnchorX) || !double.IsFinite(box.AnchorY) || (box.UpX == 0 && box.UpY == 0);
    }

    /// <summary>Turns a box that would be read upside down by half a turn about its center.</summary>
    internal static void TurnUpright(OrientedRectangle box)
    {
      if (box.UpY > 0)
      {
        PointD center = box.GetCenter();
        box.SetUpVector(-box.UpX, -box.UpY);
        box.SetCenter(center.X, center.Y);
      }
    }

    /// <summary>
    /// The visible path: the source port, the bends and the target port, with the part inside the
    /// source node's box and the part inside the target node's box (each grown by the margin) cut off.
    /// </summary>
    internal static PointD[] GetVisiblePath(EdgePathSnapshot snapshot, NodeLayout sourceLayout, NodeLayout targetLayout, double margin)
    {
      var points = new List<PointD>(snapshot.bendLocations.Length + 2)
      {
        new PointD(sourceLayout.CenterX + snapshot.sourcePortOffset.X, sourceLayout.CenterY + snapshot.sourcePortOffset.Y)
      };
      points.AddRange(snapshot.bendLocations);
      points.Add(new PointD(targetLayout.CenterX + snapshot.targetPortOffset.X, targetLayout.CenterY + snapshot.targetPortOffset.Y));
      ClipStart(points, Grow(sourceLayout.Bounds, margin));
      points.Reverse();
      ClipStart(points, Grow(targetLayout.Bounds, margin));
      points.Reverse();
      return points.ToArray();
    }

    private static RectD Grow(RectD r, double margin) => new RectD(r.X - margin, r.Y - margin, r.Width + 2 * margin, r.Height + 2 * margin);

    /// <summary>Drops the leading points inside the box and starts the path where it leaves the box.</summary>
    private static void ClipStart(List<PointD> points, RectD box)
    {
      int inside = 0;
      while (inside < points.Count && box.Contains(points[inside]))
      {
        inside++;
      }
      if (inside == 0 || inside == points.Count)
      {
        // Nothing to cut, or the whole path lies in the box: the path is kept as it is.
        return;
      }
      PointD from = points[inside - 1], to = points[inside];
      PointD? exit = GeometryUtilities.ClipLineToRectangle(box, to.X, to.Y, from.X, from.Y);
      points.RemoveRange(0, inside);
      points.Insert(0, exit ?? from);
    }

    /// <summary>Thins sampled curve points: keeps the first and the last point and every point at
    /// least the given distance away from the point kept before it.</summary>
    internal static List<PointD> ThinPoints(List<PointD> points, double minimumDistance)
    {
      var result = new List<PointD>();
      for (int i = 0; i < points.Count; i++)
      {
        if (i == 0 || i == points.Count - 1 || points[i].DistanceTo(result[result.Count - 1]) >= minimumDistance)
        {
          result.Add(points[i]);
        }
      }
      return result;
    }

    /// <summary>The bounds of the whole graph: all nodes and edge paths, with labels and margins where asked.</summary>
    internal static RectD GetGraphBounds(LayoutGraph graph, bool includeNodeLabels, bool includeEdgeLabels, bool includeMargins)
    {
      return LayoutGraphUtilities.GetBounds(graph, graph.Nodes, graph.Edges, includeNodeLabels, includeEdgeLabels, includeMargins);
    }

    /// <summary>
    /// The path with the part inside the source box and the part inside the target box cut off;
    /// empty when the whole path lies inside one of the boxes.
    /// </summary>
    internal static PointD[] ClipPathToBoxes(PointD[] path, RectD sourceBox, RectD targetBox)
    {
      var points = new List<PointD>(path);
      if (points.TrueForAll(p => sourceBox.Contains(p)) || points.TrueForAll(p => targetBox.Contains(p)))
      {
        return new PointD[0];
      }
      ClipStart(points, sourceBox);
      points.Reverse();
      ClipStart(points, targetBox);
      points.Reverse();
      return points.ToArray();
    }
  }

  /// <summary>Sets and reads an edge's path.</summary>
  internal static partial class GraphPathHelpers
  {
    /// <summary>The points of the edge's path: its source port, its bends and its target port.</summary>
    internal static PointD[] GetPathPoints(Edge edge)
    {
      var points = new List<PointD> { edge.SourcePortLocation };
      foreach (Bend bend in edge.Bends)
      {
        points.Add(bend.Location);
      }
      points.Add(edge.TargetPortLocation);
      return points.ToArray();
    }

    /// <summary>Adds a bend before the edge's other bends, so it becomes the first bend.</summary>
    internal static Bend AddFirstBend(Edge edge, double x, double y) => edge.AddBend(x, y, edge.Bends.First, zaldaNia.Layout.RelativePosition.Before);

    /// <summary>The first segment of the edge's path.</summary>
    internal static LineSegment GetFirstSegment(Edge edge)
    {
      PointD[] points = GetPathPoints(edge);
      return new LineSegment(points[0], points[1]);
    }

    /// <summary>The points of the edge's path as a list.</summary>
    internal static YList<PointD> GetPathList(Edge edge) => new YList<PointD>(GetPathPoints(edge));

    /// <summary>The points of the edge's path as a list, to keep as the edge's original path.</summary>
    internal static YList<PointD> GetOriginalPathList(Edge edge) => GetPathList(edge);

    /// <summary>Gives the edge the path: ports at the first and last point, bends at the others.</summary>
    internal static void SetPath(Edge edge, YList<PointD> path) => SetPathPoints(edge, path.ToArray());

    /// <summary>The segments of the edge's path.</summary>
    internal static IEnumerable<LineSegment> GetPathSegments(Edge edge) => GetSegments(GetPathPoints(edge));

    /// <summary>The number of points.</summary>
    internal static int GetCount<T>(YList<T> points) => points.Count;

    /// <summary>The number of points.</summary>
    internal static int GetCount<T>(T[] points) => points.Length;

    /// <summary>Reverses the edge in the graph.</summary>
    internal static void ReverseEdge(LayoutGraph graph, Edge edge) => graph.ReverseEdge(edge);

    /// <summary>Whether the graph has no groups.</summary>
    internal static bool IsFlat(LayoutGraph graph) => LayoutGraphGrouping.IsFlat(graph);

    /// <summary>The segments between consecutive points.</summary>
    internal static IEnumerable<LineSegment> GetSegments(PointD[] points)
    {
      for (int i = 0; i + 1 < points.Length; i++)
      {
        yield return new LineSegment(points[i], points[i + 1]);
      }
    }

    /// <summary>The segment from the point at the index to the next one; null when there is none.</summary>
    internal static LineSegment GetSegmentAt(PointD[] points, int index)
    {
      return index >= 0 && index + 1 < points.Length ? new LineSegment(points[index], points[index + 1]) : null;
    }

    /// <summary>Makes the first point the source port, the last the target port and the others the bends.</summary>
    internal static void SetPathPoints(Edge edge, PointD[] points)
    {
      edge.ClearBends();
      for (int i = 1; i < points.Length - 1; i++)
      {
        edge.AddBend(points[i].X, points[i].Y);
      }
      edge.SourcePortLocation = points[0];
      edge.TargetPortLocation = points[points.Length - 1];
    }

    /// <summary>The last segment of the edge's path.</summary>
    internal static LineSegment GetLastSegment(Edge edge)
    {
      PointD[] points = GetPathPoints(edge);
      return new LineSegment(points[points.Length - 2], points[points.Length - 1]);
    }

    /// <summary>The length of the path: the sum of its segments' lengths.</summary>
    internal static double GetPathLength(PointD[] path)
    {
      double length = 0;
      for (int i = 1; i < path.Length; i++)
      {
        length += PointD.Distance(path[i - 1], path[i]);
      }
      return length;
    }
  }
}
