// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Utils
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using W3;

  public partial class SingleTaskRunner
  {
  }
}
