// Missing from the first commit; written from its callers (the labeling core ConflictGraphLabelingBase and
// CandidateProfitCalculator): how much a label box overlaps a rectangle, another label box or a
// line segment.
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;

namespace W3
{
  internal static class LabelOverlapMeasures
  {
    /// <summary>The area that the label box and the rectangle share.</summary>
    internal static double GetOverlapArea(IOrientedRectangle box, RectD rect)
    {
      PointD[] corners =
      {
        new PointD(rect.X, rect.Y), new PointD(rect.X + rect.Width, rect.Y),
        new PointD(rect.X + rect.Width, rect.Y + rect.Height), new PointD(rect.X, rect.Y + rect.Height)
      };
      return IntersectionArea(RectangleOps.GetCorners(box), corners);
    }

    /// <summary>The area that the two label boxes share.</summary>
    internal static double GetBoxOverlapArea(IOrientedRectangle first, IOrientedRectangle second)
    {
      return IntersectionArea(RectangleOps.GetCorners(first), RectangleOps.GetCorners(second));
    }

    /// <summary>The length of the part of the segment that lies inside the label box.</summary>
    internal static double GetLengthInside(IOrientedRectangle box, LineSegment segment)
    {
      PointD[] polygon = RectangleOps.GetCorners(box);
      PointD a = segment.FirstEndPoint, b = segment.SecondEndPoint;
      double sign = Math.Sign(SignedArea(polygon));
      if (sign == 0)
      {
        return 0;
      }
      // Cyrus-Beck: the segment a + t (b - a) is clipped against each side of the convex box.
      double tMin = 0, tMax = 1;
      for (int i = 0; i < polygon.Length; i++)
      {
        PointD p = polygon[i], q = polygon[(i + 1) % polygon.Length];
        double atStart = sign * Cross(p, q, a);
        double change = sign * (Cross(p, q, b) - Cross(p, q, a));
        if (change == 0)
        {
          if (atStart < 0)
          {
            return 0;
          }
          continue;
        }
        double t = -atStart / change;
        if (change > 0)
        {
          tMin = Math.Max(tMin, t);
        }
        else
        {
          tMax = Math.Min(tMax, t);
        }
        if (tMin > tMax)
        {
          return 0;
        }
      }
      return (tMax - tMin) * PointD.Distance(a, b);
    }

    /// <summary>The area of the intersection of two convex polygons (Sutherland-Hodgman).</summary>
    private static double IntersectionArea(PointD[] subject, PointD[] clip)
    {
      double sign = Math.Sign(SignedArea(clip));
      if (sign == 0 || SignedArea(subject) == 0)
      {
        return 0;
      }
      List<PointD> output = new List<PointD>(subject);
      for (int i = 0; i < clip.Length && output.Count > 0; i++)
      {
        PointD p = clip[i], q = clip[(i + 1) % clip.Length];
        List<PointD> input = output;
        output = new List<PointD>();
        for (int j = 0; j < input.Count; j++)
        {
          PointD current = input[j], previous = input[(j + input.Count - 1) % input.Count];
          double currentSide = sign * Cross(p, q, current);
          double previousSide = sign * Cross(p, q, previous);
          if (currentSide >= 0)
          {
            if (previousSide < 0)
            {
              output.Add(Intersect(previous, current, previousSide, currentSide));
            }
            output.Add(current);
          }
          else if (previousSide >= 0)
          {
            output.Add(Intersect(previous, current, previousSide, currentSide));
          }
        }
      }
      return output.Count < 3 ? 0 : Math.Abs(SignedArea(output.ToArray()));
    }

    private static PointD Intersect(PointD from, PointD to, double fromSide, double toSide)
    {
      double t = fromSide / (fromSide - toSide);
      return new PointD(from.X + t * (to.X - from.X), from.Y + t * (to.Y - from.Y));
    }

    // Positive when c lies left of the directed line p -> q.
    private static double Cross(PointD p, PointD q, PointD c)
    {
      return (q.X - p.X) * (c.Y - p.Y) - (q.Y - p.Y) * (c.X - p.X);
    }

    private static double SignedArea(PointD[] polygon)
    {
      double sum = 0;
      for (int i = 0; i < polygon.Length; i++)
      {
        PointD p = polygon[i], q = polygon[(i + 1) % polygon.Length];
        sum += p.X * q.Y - q.X * p.Y;
      }
      return sum / 2;
    }
  }
}
