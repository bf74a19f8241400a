// Missing from the first commit; written from its callers.
namespace W3
{
  /// <summary>The single item of the center circle, when no node stands in the center.</summary>
  internal partial class RadialCenterItem : RadialItem
  {
    internal RadialCenterItem() : base(0, 0)
    {
    }
  }
}
