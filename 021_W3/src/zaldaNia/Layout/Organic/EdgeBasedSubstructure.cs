// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Organic
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;

  public abstract partial class EdgeBasedSubstructure
  {
    /// <summary>
    /// Most members take a LayoutGraphHider, while RemoveProxyElements and RerouteEdgesToProxy take
    /// none and so work without one.
    /// </summary>
    public abstract void RecoverOriginalElements(LayoutGraphHider lgHider);
    public abstract void PrepareProxyElements(LayoutGraphHider lgHider);
    /// <summary>
    /// This member is protected, so only subclasses call it, and it is given the proxy root's
    /// location.
    /// </summary>
    protected abstract void AdjustProxyTargetRing(LayoutGraphHider lgHider, PointD proxyRootLocation);
    public abstract void HideSubstructure(LayoutGraphHider lgHider);
    /// <summary>
    /// An internal abstract member, so no class outside this assembly can be a concrete subclass.
    /// </summary>
    internal abstract SubstructureLayouter DoCreateSubstructureLayouter();
    public abstract void RemoveProxyElements();
    public abstract void RerouteEdgesToProxy();
    public abstract void RestoreProxyElements(LayoutGraphHider lgHider);
    public abstract void Restore(LayoutGraphHider lgHider);
  }
}
