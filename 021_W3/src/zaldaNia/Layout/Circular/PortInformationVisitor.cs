// Missing from the first commit; written from its callers in CircularLayout.
namespace zaldaNia.Layout.Circular
{
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Tells the circular layout which nodes of the graph being laid out are excluded from label
  /// handling: the nodes on the partition layout's node-exclusion list.
  /// </summary>
  public partial class PortInformationVisitor
  {
    private readonly CircularLayout layout;

    private LayoutGraph graph;

    internal PortInformationVisitor(CircularLayout layout)
    {
      this.layout = layout;
    }

    internal void Initialize(LayoutGraph graph)
    {
      this.graph = graph;
    }

    internal bool IsExcluded(Node node)
    {
      var exclusion = layout.PartitionLayout.NodeExclusion;
      return graph != null && exclusion != null && node.Graph == graph && exclusion.Contains(node);
    }

    internal void Cleanup(LayoutGraph graph)
    {
      if (this.graph == graph)
      {
        this.graph = null;
      }
    }
  }
}
