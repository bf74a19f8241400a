// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;

  /// <summary>The steps around the hierarchical core's coordinate assignment.</summary>
  internal interface ICoordinateSupport
  {
    void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext);

    void AfterLayerCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext);

    void AfterSequenceCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext);

    void Optimize(LayoutGraph graph, HierarchicalLayoutContext layoutContext);

    void ApplyCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext);

    void FinishCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext);

    void Cleanup(LayoutGraph graph, HierarchicalLayoutContext layoutContext);
  }
}
