// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A rectangle to arrange, with the type that rows may be grouped by.</summary>
  internal partial class TypedRectangle
  {
    /// <summary>The type of rectangles given without one; with it alone there is one type.</summary>
    private static readonly object DefaultType = new object();

    private readonly MutableRectangle rectangle;
    private readonly object type;

    internal TypedRectangle(MutableRectangle rectangle) : this(rectangle, DefaultType)
    {
    }

    internal TypedRectangle(MutableRectangle rectangle, object type)
    {
      this.rectangle = rectangle;
      this.type = type;
    }

    /// <summary>The rectangle.</summary>
    internal MutableRectangle GetMutableRectangle() => rectangle;

    /// <summary>The rectangle's type.</summary>
    internal object GetRectangleType() => type;
  }
}
