// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class ForceDirectedLayoutCore
  {
    // Whether the force calculation may run on several threads; the simulator here runs on one.
    private bool multiThreadingAllowed;

    internal void rgTa(bool allowed)
    {
      multiThreadingAllowed = allowed;
    }
  }
}
