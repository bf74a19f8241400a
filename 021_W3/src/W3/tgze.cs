// Missing from the first commit; written from its callers and subclasses: the base of the port
// allocators that spread a node side's ports over an interval.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;

  internal abstract partial class tgze
  {
    /// <summary>The layout context whose edge contexts give the edges' thickness.</summary>
    protected readonly HierarchicalLayoutContext Jgz8;

    protected readonly H7ao selfLoopSupport;

    protected tgze([NotNull] HierarchicalLayoutContext layoutContext, [NotNull] H7ao selfLoopSupport)
    {
      Jgz8 = layoutContext;
      this.selfLoopSupport = selfLoopSupport;
    }

    protected abstract void UNjK(Node node, O7DV side, List<X7TI> batch, S7tG interval, bool flag);
  }
}
