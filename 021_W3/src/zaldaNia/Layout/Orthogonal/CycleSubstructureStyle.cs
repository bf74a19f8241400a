// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Orthogonal
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public enum CycleSubstructureStyle
  {
    None, CircularNested, CircularWithBendsAtCorners
  }
}
