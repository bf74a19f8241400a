// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class b27w
  {
    internal partial class j5hD
    {
      /// <summary>The bounds of the area.</summary>
      internal RectD Bounds { get; set; }

      /// <summary>The reference point of the area: its center.</summary>
      internal PointD x5hw() => Bounds.GetCenter();
    }
  }
}
