// J7v6's member that needs the hierarchical layout context; built with the block.
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;

  internal partial class J7v6
  {
    /// <summary>The key of the port group that the edge has at the node, or null without one.</summary>
    internal static Tyar d7Ud(Node node, Edge edge, HierarchicalLayoutContext layoutContext)
    {
      var edgeContext = layoutContext.GetEdgeContext(edge);
      object portGroup = edge.Source == node ? edgeContext.SourcePortGroup : edgeContext.TargetPortGroup;
      return portGroup != null ? new Tyar(node, portGroup) : null;
    }
  }
}
