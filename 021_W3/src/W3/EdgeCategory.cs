// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal enum EdgeCategory
  {
    x7Kr, Y7Ko, Z7Ku, P7K8, s7KO, C7KP, Y7KG, J7Kx
  }
}
