// Missing from the first commit; written from its caller (MonotonicSplineSegmentSampler).
// Orders the segments of a channel: by the minimum of their location range (EWJR, the default,
// and eWJM) or by its maximum (KWJx), the other end breaking ties. With IWIr set, segments keep the
// order that their channel had when tWIR was called (the crossing order the router chose).
namespace W3
{
  using System.Collections.Generic;

  internal partial class OWIu : IComparer<EdgeSegmentCell>
  {
    private readonly Dictionary<EdgeSegmentCell, int> channelOrder = new Dictionary<EdgeSegmentCell, int>();

    /// <summary>Whether the channel order recorded by tWIR decides.</summary>
    internal bool IWIr;

    /// <summary>Which end of the location range sorts first.</summary>
    internal wWJu UWIo = wWJu.EWJR;

    internal OWIu(SWtm context)
    {
    }

    /// <summary>Records the current order of the channel's segments.</summary>
    internal void tWIR(Channel channel)
    {
      channelOrder.Clear();
      W3e<EdgeSegmentCell> segments = channel.GetSegments();
      for (int i = 0; i < segments.S3H(); i++)
      {
        channelOrder[segments.G39(i)] = i;
      }
    }

    public int Compare(EdgeSegmentCell first, EdgeSegmentCell second)
    {
      if (IWIr && channelOrder.TryGetValue(first, out int firstIndex) && channelOrder.TryGetValue(second, out int secondIndex))
      {
        return firstIndex.CompareTo(secondIndex);
      }
      zaldaNia.Layout.Router.Interval a = first.GetLocationRange();
      zaldaNia.Layout.Router.Interval b = second.GetLocationRange();
      int result = UWIo == wWJu.KWJx ? a.Maximum.CompareTo(b.Maximum) : a.Minimum.CompareTo(b.Minimum);
      return result != 0 ? result : (UWIo == wWJu.KWJx ? a.Minimum.CompareTo(b.Minimum) : a.Maximum.CompareTo(b.Maximum));
    }
  }

  /// <summary>The end of a segment's location range that OWIu sorts by.</summary>
  internal enum wWJu
  {
    EWJR,
    eWJM,
    KWJx
  }
}
