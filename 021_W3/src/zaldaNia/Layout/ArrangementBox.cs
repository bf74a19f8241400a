// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A component's box for the row arrangement, with the node category it is grouped by.</summary>
  internal partial class ArrangementBox : TypedRectangle
  {
    internal ArrangementBox(MutableRectangle rectangle, object category) : base(rectangle, category)
    {
    }

    internal MutableRectangle GetRectangle() => GetMutableRectangle();

    internal object GetCategory() => GetRectangleType();
  }
}
