// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Keeps the original node sizes of a hierarchical layout run: Prepare records them and
  /// RestoreNodeSizes writes them back; the supports it is handed are kept for the run.
  /// </summary>
  public partial class NodeLayoutManager
  {
    private readonly LayoutGraph graph;
    private readonly HierarchicalLayoutContext layoutContext;
    private readonly Dictionary<Node, SizeD> originalSizes = new Dictionary<Node, SizeD>();
    private DrawingDistanceCalculator distanceCalculator;
    private LayoutGridHandler gridSupport;
    private LabelLayoutSupport labelSupport;
    private H7ao selfLoopRouter;

    internal NodeLayoutManager(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      this.graph = graph;
      this.layoutContext = layoutContext;
    }

    internal void Initialize(DrawingDistanceCalculator calculator) => distanceCalculator = calculator;

    internal void SetGridSupport(LayoutGridHandler support) => gridSupport = support;

    internal void SetLabelSupport(LabelLayoutSupport support) => labelSupport = support;

    internal void SetSelfLoopRouter(H7ao router) => selfLoopRouter = router;

    internal void Prepare()
    {
      originalSizes.Clear();
      foreach (var node in graph.Nodes)
      {
        originalSizes[node] = node.Layout.Size;
      }
    }

    internal void RestoreNodeSizes()
    {
      foreach (var entry in originalSizes)
      {
        if (graph.Contains(entry.Key))
        {
          entry.Key.Layout.Size = entry.Value;
        }
      }
    }

    internal void FinalizeLayout() => originalSizes.Clear();
  }
}
