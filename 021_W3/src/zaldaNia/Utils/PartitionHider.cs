// Missing from the first commit; written from its callers: the readable name of W3.PartitionNodeHider.
namespace zaldaNia.Utils
{
  using zaldaNia.Layout.Graph;

  /// <summary>Shows one part of a partitioned graph at a time (see <see cref="W3.PartitionNodeHider{T}"/>).</summary>
  internal sealed class PartitionHider<T> : W3.PartitionNodeHider<T>
  {
    public PartitionHider(LayoutGraph graph, IMapper<Node, T> partition) : base(graph, partition)
    {
    }

    public void ShowPartition(object part) => GXNM(part);

    public void ShowAll() => YXNP();

    public void UnhideAll() => YXNP();
  }
}
