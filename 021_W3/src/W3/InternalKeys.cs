// Missing from the first commit; written from its caller (OrganicScopeData in
// OrganicScopeData.cs).
namespace W3
{
  using zaldaNia.Layout.Graph;

  /// <summary>Data keys the organic layout uses only internally.</summary>
  internal static class InternalKeys
  {
    /// <summary>The organic layout's scope data registered for the graph being laid out.</summary>
    internal static readonly ValueDataKey<OrganicScopeData> ScopeData = new ValueDataKey<OrganicScopeData>("W3.OrganicScopeData.DataKey");

    /// <summary>Marks nodes; unmarked nodes read false.</summary>
    internal static readonly NodeDataKey<bool> NodeMarker = new NodeDataKey<bool>("W3.OrganicScopeData.MarkerKey", false);
  }
}
