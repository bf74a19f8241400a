// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  /// <summary>
  /// The tabular group support of a hierarchical run, registered under
  /// <see cref="LayoutDataKeys.TabularGroupSupportInstanceDataKey"/>. The sequencers ask it whether
  /// two nodes may swap and let it fix the order of the nodes it keeps in place; the plain support
  /// keeps no node in place.
  /// </summary>
  internal partial class i7fV
  {
    /// <summary>The support registered for the graph, or null when there is none.</summary>
    [CanBeNull]
    internal static i7fV V70Y(LayoutGraph graph) => graph.Context.GetData(LayoutDataKeys.TabularGroupSupportInstanceDataKey);

    /// <summary>Whether the two neighbours may change places.</summary>
    internal bool U70o(Node first, Node second) => true;

    /// <summary>Restores the fixed order in all layers.</summary>
    internal void C708(YList<Node>[] layers, int[] sequenceIndices)
    {
    }

    /// <summary>Restores the fixed order in one layer.</summary>
    internal void a70G(YList<Node> layer, int[] sequenceIndices, int layerIndex)
    {
    }

    /// <summary>Applies the final order to the layout context's layers.</summary>
    internal void w70P(HierarchicalLayoutContext context)
    {
    }
  }
}
