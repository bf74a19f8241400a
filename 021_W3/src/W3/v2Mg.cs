// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.CompilerServices;

  internal abstract partial class v2Mg
  {
    public virtual Node rNiz() { return default; }
    public virtual Node TNSd() { return default; }
    public virtual void cNit(PlanarizationInfo layoutData) { }
    protected virtual void lNS2() { }
    protected virtual void tNSW(YList<Edge>leadingEdges,YList<Edge>trailingEdges,IMapper<Node,Edge>predecessorEdges,IMapper<Node,Edge>successorEdges,int[]ranks) { }
    /// <summary>The planarization that cNit hands in, and its graph.</summary>
    protected PlanarizationInfo I2Ml;
    protected LayoutGraph C2Mu;
  }
}
