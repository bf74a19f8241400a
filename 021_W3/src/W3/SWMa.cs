// Missing from the first commit: the other version's name of DependentEdgePair (same constructor
// and members), which its callers reach through this subclass.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class SWMa : DependentEdgePair
  {
    internal SWMa(Node start, YList<Edge> edges, bool returnEdge, bool resourceFlow, object subgraph, zaldaNia.Layout.Internal.EdgeRoutingData router)
      : base(start, edges, returnEdge, resourceFlow, subgraph, router)
    {
    }
  }
}
