// Missing from the first commit; written from its caller (PlanarEmbeddingCalculator): hands a v2Mg book planarizer in
// where a K2xI planarizer is expected.
using zaldaNia.Utils;

namespace W3
{
  internal sealed class W2PS : K2xI
  {
    private readonly v2Mg planarizer;

    internal W2PS(v2Mg planarizer)
    {
      this.planarizer = planarizer;
    }

    public void cNit(PlanarizationInfo value) => planarizer.cNit(value);

    public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> vNiq() => planarizer.vNiq();
  }
}
