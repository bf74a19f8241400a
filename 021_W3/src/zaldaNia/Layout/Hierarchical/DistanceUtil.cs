// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Distance rules shared by the drawing distance calculators.</summary>
  internal static class DistanceUtil
  {
    /// <summary>
    /// Whether two neighbours must be spaced center to center; the plain rule never asks for it.
    /// </summary>
    internal static bool NeedsCenterToCenterAlignment(LayoutGraph graph, HierarchicalLayoutContext layoutContext, [CanBeNull] Node left, [CanBeNull] Node right,
      bool compaction, [CanBeNull] GroupNodeHandler groupNodeHandler) => false;
  }
}
