// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;

  /// <summary>What the hierarchical layout knows of one edge label: its preferred placement.</summary>
  internal class EdgeLabelInfo
  {
    public EdgeLabelInfo(EdgeLabelPreferredPlacement preferredPlacement) => PreferredPlacement = preferredPlacement;

    public EdgeLabelPreferredPlacement PreferredPlacement { get; }
  }

  /// <summary>Data keys for edge label information.</summary>
  internal static class EdgeLabelKeys
  {
    internal static readonly EdgeDataKey<EdgeLabelInfo[]> EdgeLabelInfoDataKey =
      new EdgeDataKey<EdgeLabelInfo[]>("zaldaNia.Layout.Hierarchical.EdgeLabelInfoDataKey");
  }
}
