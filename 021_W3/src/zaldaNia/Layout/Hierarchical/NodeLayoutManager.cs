// Missing from the first commit; written from its callers. The hierarchical core's name for k7O2,
// the curve support that ItemFactory takes as its iHw: Prepare widens the spacing of curved edges,
// RestoreNodeSizes (k7O2.P7OL) puts their routing styles back and FinalizeLayout (k7O2.qNob) turns
// them into curves.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using W3;

  internal partial class NodeLayoutManager : k7O2
  {
    private LabelLayoutSupport labelSupport;

    internal NodeLayoutManager(LayoutGraph graph, HierarchicalLayoutContext layoutContext) : base(graph, layoutContext)
    {
    }

    internal void Initialize(DrawingDistanceCalculator calculator) => i7O5(calculator);

    /// <summary>The curve bounds follow the columns of the graph's layout grid.</summary>
    internal void SetGridSupport(LayoutGridHandler support) => x7OX(Tb5.GetLayoutGrid());

    /// <summary>
    /// Kept for the run; k7O2 reads the port labels from the label support of its own version
    /// (HierarchicalEdgeLabelHandler, set through u7O7), which this plain label support is not.
    /// </summary>
    internal void SetLabelSupport(LabelLayoutSupport support) => labelSupport = support;

    internal void SetSelfLoopRouter(HierarchicalSelfLoopRouter router) => H7Og(router);

    internal void RestoreNodeSizes() => P7OL();

    internal void FinalizeLayout() => qNob();
  }
}
