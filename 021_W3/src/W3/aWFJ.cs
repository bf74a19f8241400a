// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class aWFJ
  {
    private readonly zaldaNia.Layout.Router.Interval range;
    private readonly System.Collections.Generic.IList<EdgeSegmentCell> segments;

    /// <summary>A group of segments that share one free range.</summary>
    internal aWFJ(zaldaNia.Layout.Router.Interval range, System.Collections.Generic.IList<EdgeSegmentCell> segments)
    {
      this.range = range;
      this.segments = segments;
    }

    /// <summary>The range the group's segments may lie in.</summary>
    internal zaldaNia.Layout.Router.Interval dWFU() => range;

    /// <summary>The group's segments.</summary>
    internal System.Collections.Generic.IList<EdgeSegmentCell> KWFK() => segments;
  }
}
