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
  using System.Runtime.CompilerServices;

  internal abstract partial class o2v4
  {
    protected abstract void TNSx();
    protected abstract void dNS8(List<Node>candidates,List<Node>result);
    public abstract void FNSP(List<Node>remaining,List<Node>candidates,List<Node>neighbors,YList<Node>order);
    public abstract void VNSM(YList<Node>order);
  }
}
