// Missing from the first commit; written from its caller (PlanarEmbeddingCalculator): hands a TwoPageBookPlanarizer book planarizer in
// where a IEdgeRemovalPlanarizer planarizer is expected.
using zaldaNia.Utils;

namespace W3
{
  internal sealed class BookPlanarizerAdapter : IEdgeRemovalPlanarizer
  {
    private readonly TwoPageBookPlanarizer planarizer;

    internal BookPlanarizerAdapter(TwoPageBookPlanarizer planarizer)
    {
      this.planarizer = planarizer;
    }

    public void cNit(PlanarizationInfo value) => planarizer.cNit(value);

    public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> vNiq() => planarizer.vNiq();
  }
}
