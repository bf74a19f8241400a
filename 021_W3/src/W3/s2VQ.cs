// Missing from the first commit; written from its callers.
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static class s2VQ
  {
    /// <summary>The faces of an expanded graph that stand for a marked sequence segment.</summary>
    internal static readonly ValueDataKey<IMapper<Face, bool>> H2Vi = new ValueDataKey<IMapper<Face, bool>>("s2VQ.H2Vi");
  }
}
