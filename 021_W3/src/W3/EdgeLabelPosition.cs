using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// Where an edge label stands. An absolute position keeps the label's anchor and up vector; a
  /// position relative to the edge keeps the point of the path nearest to the label's center, as
  /// a fraction of the path's length, and the center's offset from it, so the label follows the
  /// edge's current path.
  /// </summary>
  internal sealed class EdgeLabelPosition
  {
    private readonly bool absolute;
    private readonly double anchorX;
    private readonly double anchorY;
    private readonly double ratio;
    private readonly double offsetX;
    private readonly double offsetY;
    private readonly double upX;
    private readonly double upY;

    private EdgeLabelPosition(bool absolute, double anchorX, double anchorY, double ratio, double offsetX, double offsetY, double upX, double upY)
    {
      this.absolute = absolute;
      this.anchorX = anchorX;
      this.anchorY = anchorY;
      this.ratio = ratio;
      this.offsetX = offsetX;
      this.offsetY = offsetY;
      this.upX = upX;
      this.upY = upY;
    }

    /// <summary>An absolute position at the rectangle's anchor with its up vector.</summary>
    internal static EdgeLabelPosition CreateAbsolute(IOrientedRectangle rectangle)
    {
      return new EdgeLabelPosition(true, rectangle.AnchorX, rectangle.AnchorY, 0, 0, 0, rectangle.UpX, rectangle.UpY);
    }

    /// <summary>A position relative to the edge's path that puts the label where the rectangle is now.</summary>
    internal static EdgeLabelPosition FromRectangle(Edge edge, IOrientedRectangle rectangle)
    {
      PointD center = rectangle.GetCenter();
      List<PointD> path = GetPath(edge);
      double length = GetLength(path);
      double bestDistance = double.PositiveInfinity;
      double bestAt = 0;
      PointD best = path[0];
      double walked = 0;
      for (int i = 1; i < path.Count; i++)
      {
        PointD p = path[i - 1], q = path[i];
        double dx = q.X - p.X, dy = q.Y - p.Y;
        double segmentLength = Math.Sqrt(dx * dx + dy * dy);
        double t = segmentLength > 0 ? Math.Max(0, Math.Min(1, ((center.X - p.X) * dx + (center.Y - p.Y) * dy) / (segmentLength * segmentLength))) : 0;
        var onSegment = new PointD(p.X + t * dx, p.Y + t * dy);
        double distance = PointD.Distance(center, onSegment);
        if (distance < bestDistance)
        {
          bestDistance = distance;
          best = onSegment;
          bestAt = walked + t * segmentLength;
        }
        walked += segmentLength;
      }
      double fraction = length > 0 ? bestAt / length : 0.5;
      return new EdgeLabelPosition(false, 0, 0, fraction, center.X - best.X, center.Y - best.Y, rectangle.UpX, rectangle.UpY);
    }

    /// <summary>The default position: centered on the middle of the edge's path, upright.</summary>
    internal static EdgeLabelPosition CreateDefault() => new EdgeLabelPosition(false, 0, 0, 0.5, 0, 0, 0, -1);

    /// <summary>A copy of this position.</summary>
    internal EdgeLabelPosition WX5C() => new EdgeLabelPosition(absolute, anchorX, anchorY, ratio, offsetX, offsetY, upX, upY);

    /// <summary>This relative position turned absolute where it puts a label of the given size on the edge now.</summary>
    internal EdgeLabelPosition CXyN(Edge edge, ISize size) => absolute ? this : CreateAbsolute(GetLabelBox(edge, size));

    /// <summary>This absolute position turned relative to the edge's current path.</summary>
    internal EdgeLabelPosition ToRelative(Edge edge, ISize size) => absolute ? FromRectangle(edge, GetLabelBox(size.Width, size.Height)) : this;

    /// <summary>The label's box of the given size at this position on the edge's current path.</summary>
    internal IOrientedRectangle GetLabelBox(Edge edge, ISize size)
    {
      if (absolute)
      {
        return GetLabelBox(size.Width, size.Height);
      }
      List<PointD> path = GetPath(edge);
      double target = ratio * GetLength(path);
      PointD at = path[path.Count - 1];
      double walked = 0;
      for (int i = 1; i < path.Count; i++)
      {
        double segmentLength = PointD.Distance(path[i - 1], path[i]);
        if (walked + segmentLength >= target)
        {
          double t = segmentLength > 0 ? (target - walked) / segmentLength : 0;
          at = new PointD(path[i - 1].X + t * (path[i].X - path[i - 1].X), path[i - 1].Y + t * (path[i].Y - path[i - 1].Y));
          break;
        }
        walked += segmentLength;
      }
      var box = new OrientedRectangle(0, 0, size.Width, size.Height, upX, upY);
      box.SetCenter(at.X + offsetX, at.Y + offsetY);
      return box;
    }

    /// <summary>The label's box of the given size at this absolute position.</summary>
    internal IOrientedRectangle GetLabelBox(double width, double height)
    {
      return new OrientedRectangle(anchorX, anchorY, width, height, upX, upY);
    }

    private static List<PointD> GetPath(Edge edge)
    {
      var path = new List<PointD> { edge.SourcePortLocation };
      foreach (Bend bend in edge.Bends)
      {
        path.Add(bend.Location);
      }
      path.Add(edge.TargetPortLocation);
      return path;
    }

    private static double GetLength(List<PointD> path)
    {
      double length = 0;
      for (int i = 1; i < path.Count; i++)
      {
        length += PointD.Distance(path[i - 1], path[i]);
      }
      return length;
    }
  }
}
