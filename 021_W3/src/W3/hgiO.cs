// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Circular;
  using System;
  using System.Collections.Generic;

  /// <summary>The star-substructure finder: Pruning's candidate search with the node checks as overridable hooks.</summary>
  internal abstract partial class hgiO : zaldaNia.Layout.Organic.Pruning
  {
    /// <summary>The node's group: its node type, or one shared marker for nodes without a type.</summary>
    internal virtual object sNDJ(Node node) => base.GetGroupValueOrDefault(node);
    internal abstract bool lNDh(Node node);

    internal override object GetGroupValueOrDefault(Node node) => sNDJ(node);

    internal override bool IsPrunableNode(Node node) => lNDh(node);

    /// <summary>The hubs' leaf groups of at least the given size, each list ending with its hub.</summary>
    internal List<YList<Node>> ygir(LayoutGraph graph, int minimumChildCount, IMapper<Edge, double?> directedness, bool directed)
      => DetermineSubstructureCandidates(graph, minimumChildCount, directedness, directed);
  }
}
