// Missing from the first commit; written from its callers and subclasses: the force module that
// ForceDirectedLayoutCore registers by default and that igUT, xgHH and the organic force setups
// extend.
namespace W3
{
  internal partial class tgjs : SgUa
  {
    /// <summary>The base module registers nothing; its subclasses add their forces and stages.</summary>
    public virtual void WNiG(ForceDirectedLayoutCore layouter)
    {
      RegisterForces(layouter);
    }

    /// <summary>Registers the default forces (tgjs.Forces.cs).</summary>
    partial void RegisterForces(ForceDirectedLayoutCore layouter);
  }
}
