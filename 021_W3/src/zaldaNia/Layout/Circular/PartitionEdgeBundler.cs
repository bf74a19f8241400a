// Missing from the first commit; written from its caller in CircularLayout.
namespace zaldaNia.Layout.Circular
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Bundles the edges that run between the partitions of a circular layout along the partition
  /// tree: the tree bundler run on the reduced graph, each node of the input graph standing for
  /// its partition node. Edges marked in the given map are left to the partitions.
  /// </summary>
  internal class PartitionEdgeBundler : NX8j
  {
    /// <summary>The key under which the circular layout registers its map of bundled edges.</summary>
    internal static readonly EdgeDataKey<bool> AffectedEdgesDataKey =
        new EdgeDataKey<bool>("zaldaNia.Layout.Circular.PartitionEdgeBundler.AffectedEdgesDataKey", false);

    internal PartitionEdgeBundler(ComponentGraph partitions, IMapper<Edge, bool> excludedEdges)
        : base(new LayoutGraphCopier(partitions.GetInputGraph(), Mappers.FromDelegate<Node, Node>(partitions.GetRepresentative)), excludedEdges)
    {
    }
  }
}
