// Missing from the first commit; written from its callers (the orthogonal compaction's corner
// rules b2K4 and DetourShortener, and Corner): a path of segments (AxisSegment) that corners join. Paths grow by
// taking the segments of other paths, and a path's length is a corner's default weight.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Utils;

  internal sealed partial class SegmentPath
  {
    private readonly YList<AxisSegment> segments = new YList<AxisSegment>();

    internal SegmentPath()
    {
    }

    internal SegmentPath(AxisSegment segment)
    {
      segments.Add(segment);
    }

    internal IEnumerable<AxisSegment> GetSegments() => segments;

    internal void AddSegments(IEnumerable<AxisSegment> more) => segments.AddAll(more);

    internal double GetLength() => segments.Count;

    /// <summary>
    /// Keeps every segment of <paramref name="to"/> at least <paramref name="distance"/> after
    /// every segment of <paramref name="from"/>, for the segments on the constraints' axis.
    /// </summary>
    internal static void KeepAfter(AxisSegments constraints, SegmentPath from, SegmentPath to, int distance)
    {
      foreach (AxisSegment axisSegment in constraints.GetSegments())
      {
        short axis = axisSegment.Q2BI();
        foreach (AxisSegment first in from.segments)
        {
          foreach (AxisSegment second in to.segments)
          {
            if (first.Q2BI() == axis && second.Q2BI() == axis && first != second)
            {
              constraints.f261(first, second, distance);
            }
          }
        }
        return;
      }
    }
  }
}
