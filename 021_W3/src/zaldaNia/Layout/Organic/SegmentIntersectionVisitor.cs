// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Organic
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class SegmentIntersectionVisitor
  {
    internal interface SegmentIntersectionVisitorInterface
    {
      void handleSegmentIntersection(object o1, object o2);
    }

    /// <summary>
    /// Reports every pair of objects whose bounds intersect to the visitor (a plane sweep).
    /// </summary>
    internal static void SearchForSegmentIntersections<T>(System.Collections.Generic.IEnumerable<T> objects, SegmentIntersectionVisitorInterface visitor) where T : IPlaneObject
    {
      zaldaNia.Layout.Circular.SweepLine.FindIntersections(objects, new VisitorAdapter(visitor));
    }

    private sealed class VisitorAdapter : zaldaNia.Layout.Circular.SweepLine.IIntersectionHandler
    {
      private readonly SegmentIntersectionVisitorInterface visitor;

      internal VisitorAdapter(SegmentIntersectionVisitorInterface visitor)
      {
        this.visitor = visitor;
      }

      public void HandleIntersection(object first, object second) => visitor.handleSegmentIntersection(first, second);
    }
  }
}
