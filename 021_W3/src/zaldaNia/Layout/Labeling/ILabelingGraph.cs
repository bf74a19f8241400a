// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Labeling
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial interface ILabelingGraph<T1, T2, T3, T4>
  {
  }
}
