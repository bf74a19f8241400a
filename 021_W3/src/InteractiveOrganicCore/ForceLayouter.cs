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

  public abstract partial class ForceLayouter
  {
    protected internal abstract void DoLayout(zaldaNia.Layout.Graph.LayoutGraph a);
    public abstract void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph a);
    /// <summary>
    /// Implementations may block here or throw to abort the run, as InteractiveForceLayouter does
    /// while paused on convergence or when a cancel is requested.
    /// </summary>
    protected abstract bool ShouldStop();
    protected abstract void OnStep(int a);
    protected abstract void AfterStep();
  }
}
