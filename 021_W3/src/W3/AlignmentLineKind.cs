// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal enum AlignmentLineKind
  {
    // Node lines come first: the group alignment stage takes the lines whose kind is 0 as node lines.
    oM1, mMl
  }
}
