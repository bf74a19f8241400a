// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Hierarchical;

  internal abstract partial class cgz9
  {
    public abstract void aNj9([NotNull] Node node, [NotNull] NodeSides snp);
  }
}
