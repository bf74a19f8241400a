// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>An ordered pair of objects; equal when both members are equal.</summary>
  internal partial class UuO : zaldaNia.Layout.Grouping.Pair
  {
    internal UuO(object first, object second) : base(first, second)
    {
    }

    /// <summary>The first member.</summary>
    internal object JuS => First;

    /// <summary>The second member.</summary>
    internal object Ouj => Second;

    internal static UuO Xuo(object first, object second)
    {
      return new UuO(first, second);
    }
  }
}
