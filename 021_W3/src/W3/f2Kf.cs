// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System.Collections.Generic;
  using zaldaNia.Layout.Orthogonal;

  internal abstract partial class f2Kf
  {
    public abstract void ANSO(PlanarizationInfo layout, IMapper<Edge, EQJ[]> result, int subgraphLayouter);
  }
}
