// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal enum BendType
  {
    Source, Target, Middle
  }
}
