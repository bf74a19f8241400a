// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Layer constraint steps of the hierarchical run. The layer assigners read the constraints
  /// themselves; the plain support adds no step.
  /// </summary>
  internal static class LayerConstraintSupport
  {
    internal static void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal static void Apply(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal static void Finish(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }
  }
}
