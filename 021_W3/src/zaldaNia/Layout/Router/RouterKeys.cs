// Missing from the first commit; written from its callers: the data keys that the router stages
// take from one place.
namespace zaldaNia.Layout.Router
{
  using zaldaNia.Layout.Graph;

  internal static class RouterKeys
  {
    /// <summary>The key behind CurveRoutingStage.EdgeDescriptorDataKey.</summary>
    internal static readonly EdgeDataKey<CurveRoutingEdgeDescriptor> CurveEdgeDescriptorDataKey =
      new EdgeDataKey<CurveRoutingEdgeDescriptor>("zaldaNia.Layout.Router.CurveRoutingStage.EdgeDescriptorDataKey", null);
  }
}
