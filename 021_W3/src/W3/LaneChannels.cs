// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// The enter and exit channels of a lane; two lanes with the same channels share it, so the pair
  /// compares by its channels (crossing counts take a shared lane once).
  /// </summary>
  internal partial class LaneChannels
  {
    private readonly SegmentBundle enter;
    private readonly SegmentBundle exit;

    internal LaneChannels(SegmentBundle enter, SegmentBundle exit)
    {
      this.enter = enter;
      this.exit = exit;
    }

    public override bool Equals(object obj) => obj is LaneChannels other && Equals(enter, other.enter) && Equals(exit, other.exit);

    public override int GetHashCode() => System.HashCode.Combine(enter, exit);
  }
}
