// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class LayoutGraphCopier
  {
    private LayoutGraph originalGraph;
    private IMapper<Node, Node> copiedNodes;

    /// <summary>The graph that was copied.</summary>
    internal LayoutGraph iXQx()
    {
      return originalGraph;
    }

    /// <summary>The copy of the given node of the original graph.</summary>
    internal Node vXQR(Node original)
    {
      return copiedNodes[original];
    }

    /// <summary>Joins a graph to the copy of it that the given mapper finds for each node.</summary>
    internal LayoutGraphCopier(LayoutGraph originalGraph, IMapper<Node, Node> copiedNodes)
    {
      this.originalGraph = originalGraph;
      this.copiedNodes = copiedNodes;
    }
  }
}
