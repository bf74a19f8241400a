// Missing from the first commit; written from its callers and subclasses.
// A node ordering of least degree first (MinimumDegreeOrderer, whose members its subclass uses) that also knows
// which edges point upward: K2U2 is 1 for an upward edge.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System.Collections.Generic;

  internal abstract partial class o2v4 : MinimumDegreeOrderer
  {
    protected IMapper<Edge, int> K2U2;

    /// <summary>Sets the edge directions (K2U2).</summary>
    public void p2vz(IMapper<Edge, int> value) => K2U2 = value;
  }
}
