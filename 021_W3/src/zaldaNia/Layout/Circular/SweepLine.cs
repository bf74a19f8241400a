// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Circular
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// The other version's name of the plane sweep (OverlapSweep): it reports every pair of intersecting
  /// objects to a handler.
  /// </summary>
  public partial class SweepLine
  {
    internal partial interface IIntersectionHandler
    {
      void HandleIntersection(object first, object second);
    }

    internal static void FindIntersections<T>(IEnumerable<T> objects, IIntersectionHandler handler) where T : IPlaneObject
    {
      OverlapSweep.ReportOverlaps(objects, new HandlerAdapter(handler));
    }

    private sealed class HandlerAdapter : OverlapSweep.IOverlapHandler
    {
      private readonly IIntersectionHandler handler;

      internal HandlerAdapter(IIntersectionHandler handler)
      {
        this.handler = handler;
      }

      public void OnOverlap(object o1, object o2) => handler.HandleIntersection(o1, o2);
    }
  }
}
