// Missing from the first commit; written from its callers: the map PlanarEmbedding hands out for
// data per face; m2MD releases it.
namespace W3
{
  internal sealed class FaceMap<TValue> : Myk<Face, TValue>
  {
    internal void m2MD()
    {
      Clear();
    }
  }
}
