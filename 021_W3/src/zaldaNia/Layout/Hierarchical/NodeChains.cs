// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// The chains of nodes that are kept tight. No run registers chains, so <see cref="Get"/>
  /// finds none.
  /// </summary>
  public partial class NodeChains
  {
    private readonly System.Collections.Generic.Dictionary<Node, Node> chainHeads = new System.Collections.Generic.Dictionary<Node, Node>();

    [CanBeNull]
    internal static NodeChains Get(LayoutGraph graph) => null;

    /// <summary>The first node of the node's chain, or null for a node in no chain.</summary>
    [CanBeNull]
    internal Node GetChainHead([CanBeNull] Node node) => node != null && chainHeads.TryGetValue(node, out Node head) ? head : null;
  }
}
