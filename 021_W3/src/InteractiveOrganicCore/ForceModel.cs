// Missing from the first commit; written from its callers and subclasses.
namespace InteractiveOrganicCore
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;

  public abstract partial class ForceModel
  {
    /// <summary>
    /// Subclasses supply the attraction and repulsion force objects through these two factory
    /// methods and expose each exponent as a get/set pair. No range is enforced at this level.
    /// </summary>
    internal abstract IForce CreateAttraction();
    internal abstract IForce CreateRepulsion();
    public abstract int GetRepulsionExponent();
    public abstract void SetRepulsionExponent(int a);
    public abstract int GetAttractionExponent();
    public abstract void SetAttractionExponent(int a);
    public abstract void Configure(ForceLayouter a);
  }
}
