using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>Queries on collections.</summary>
  internal static class vu
  {
    /// <summary>Whether the collection is null or empty.</summary>
    internal static bool yR<T>(IEnumerable<T> items) => items == null || !items.Any();

    /// <summary>The greatest element.</summary>
    internal static T HM<T>(IEnumerable<T> items) => items.Max();
  }

  /// <summary>Queries on collections.</summary>
  internal static class nmw
  {
    /// <summary>The least element.</summary>
    internal static T KmJ<T>(IEnumerable<T> items) => items.Min();
  }

  /// <summary>Array and number helpers.</summary>
  internal static class Sh
  {
    /// <summary>Compares two numbers: negative, zero or positive.</summary>
    internal static int nWQ(double a, double b) => a.CompareTo(b);

    /// <summary>Sorts the range [from, to) of the array stably by the comparison.</summary>
    internal static void CW2<T>(T[] array, int from, int to, Comparison<T> comparison)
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
  }

  /// <summary>Computes the points of an edge's path from its stored offsets and bends, and checks label boxes.</summary>
  internal static class MDz
  {
    /// <summary>Whether the box cannot be a label's box: a size that is negative or not finite, or no up vector.</summary>
    internal static bool gjO(IOrientedRectangle box)
    {
      return !(box.Width >= 0) || !(box.Height >= 0) || !double.IsFinite(box.Width) || !double.IsFinite(box.Height)
          || !double.IsFinite(box.AnchorX) || !double.IsFinite(box.AnchorY) || (box.UpX == 0 && box.UpY == 0);
    }

    /// <summary>Turns a box that would be read upside down by half a turn about its center.</summary>
    internal static void Ijr(OrientedRectangle box)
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
    internal static PointD[] Hjl(EdgePathSnapshot snapshot, NodeLayout sourceLayout, NodeLayout targetLayout, double margin)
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
  }

  /// <summary>Sets and reads an edge's path.</summary>
  internal static class rXAg
  {
    /// <summary>The points of the edge's path: its source port, its bends and its target port.</summary>
    internal static PointD[] JXAN(Edge edge)
    {
      var points = new List<PointD> { edge.SourcePortLocation };
      foreach (Bend bend in edge.Bends)
      {
        points.Add(bend.Location);
      }
      points.Add(edge.TargetPortLocation);
      return points.ToArray();
    }

    /// <summary>The segments between consecutive points.</summary>
    internal static IEnumerable<LineSegment> eXAM(PointD[] points)
    {
      for (int i = 0; i + 1 < points.Length; i++)
      {
        yield return new LineSegment(points[i], points[i + 1]);
      }
    }

    /// <summary>The segment from the point at the index to the next one; null when there is none.</summary>
    internal static LineSegment lXA1(PointD[] points, int index)
    {
      return index >= 0 && index + 1 < points.Length ? new LineSegment(points[index], points[index + 1]) : null;
    }

    /// <summary>Makes the first point the source port, the last the target port and the others the bends.</summary>
    internal static void YXAm(Edge edge, PointD[] points)
    {
      edge.ClearBends();
      for (int i = 1; i < points.Length - 1; i++)
      {
        edge.AddBend(points[i].X, points[i].Y);
      }
      edge.SourcePortLocation = points[0];
      edge.TargetPortLocation = points[points.Length - 1];
    }
  }
}
