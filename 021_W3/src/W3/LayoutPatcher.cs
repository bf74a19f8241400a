// Missing from the first commit; written from its caller (RecursiveGroupLayerAssigner).
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;

  internal static class LayoutPatcher
  {
    /// <summary>
    /// Resets the label representatives of groups that stay closed at this level. The
    /// hierarchical layout of this version creates no such representatives, so there is nothing
    /// to reset.
    /// </summary>
    internal static void ResetNonExpandedGroupLabelRepresentatives(LayoutGraph graph, HierarchicalLayoutContext context, bool useMaxSize)
    {
    }
  }
}
