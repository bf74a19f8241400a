// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class Tg80
  {
    internal partial class ShapeSettings
    {
      /// <summary>The orientation the shape keeps; the default leaves it to the nodes' spread.</summary>
      private ShapeOrientation orientation;

      /// <summary>The width-to-height ratio the shape keeps while an orientation is set.</summary>
      private double aspectRatio;

      internal ShapeOrientation JyNy() => orientation;

      internal double cyNN() => aspectRatio;
    }
  }
}
