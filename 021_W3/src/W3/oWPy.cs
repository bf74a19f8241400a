// Missing from the first commit: the other version's name of EdgePathRequest (same constructor
// and members), which its callers reach through this subclass.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Router;
  using zaldaNia.Utils;

  internal partial class oWPy : EdgePathRequest
  {
    internal oWPy(Edge edge, RoutingObstacle source, RoutingObstacle target, zaldaNia.Layout.Internal.EdgeRoutingData settings)
      : base(edge, source, target, settings)
    {
    }
  }
}
