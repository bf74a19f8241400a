// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// The edge context that the item factory gives to the edges of the input graph and to the
  /// pieces of recursive edges: it holds the edge's settings read from the graph's data.
  /// </summary>
  internal sealed class DoubleHierarchicalLayoutEdgeContext : HierarchicalLayoutEdgeContext
  {
    /// <summary>A context for a piece of the given edge, with all of its settings.</summary>
    internal DoubleHierarchicalLayoutEdgeContext(Edge edge, HierarchicalLayoutEdgeContext context)
      : base(context, edge)
    {
    }

    internal DoubleHierarchicalLayoutEdgeContext(HierarchicalLayoutEdgeDescriptor descriptor, double thickness, object sourcePortGroup, object targetPortGroup,
      object sourceAlignment, object targetAlignment, int sourcePortPosition, int targetPortPosition, double crossingCost, double criticalPriority,
      [CanBeNull] Edge edge, bool reversed)
      : base(edge, null)
    {
      Type = HierarchicalLayoutEdgeType.Regular;
      EdgeDescriptor = descriptor;
      Thickness = thickness;
      SourcePortGroup = sourcePortGroup;
      TargetPortGroup = targetPortGroup;
      SourcePortAlignment = sourceAlignment;
      TargetPortAlignment = targetAlignment;
      LastSourcePortPosition = sourcePortPosition;
      LastTargetPortPosition = targetPortPosition;
      CrossingCost = crossingCost;
      CriticalEdgePriority = criticalPriority;
      SetReversed(reversed);
    }

    /// <summary>A context of an edge that belongs to edge groups and has port candidates.</summary>
    internal static DoubleHierarchicalLayoutEdgeContext g7sL(Edge edge, HierarchicalLayoutEdgeDescriptor descriptor, object sourceGroup, object targetGroup,
      LayoutPortCandidate sourceCandidate, EdgePortCandidates sourceCandidates, LayoutPortCandidate targetCandidate, EdgePortCandidates targetCandidates,
      object sourcePortGroup, object targetPortGroup, object sourceAlignment, object targetAlignment, int sourcePortPosition, int targetPortPosition,
      double thickness, double crossingCost, double criticalPriority, bool original, bool reversed)
    {
      return new DoubleHierarchicalLayoutEdgeContext(descriptor, thickness, sourcePortGroup, targetPortGroup, sourceAlignment, targetAlignment,
        sourcePortPosition, targetPortPosition, crossingCost, criticalPriority, edge, reversed)
      {
        SourceGroup = sourceGroup,
        TargetGroup = targetGroup,
        SelectedSourcePortCandidate = sourceCandidate,
        SourcePortCandidates = sourceCandidates,
        SelectedTargetPortCandidate = targetCandidate,
        TargetPortCandidates = targetCandidates
      };
    }

    /// <summary>A context of an edge that belongs to edge groups.</summary>
    internal static DoubleHierarchicalLayoutEdgeContext I7sN(HierarchicalLayoutEdgeDescriptor descriptor, object sourceGroup, object targetGroup,
      object sourcePortGroup, object targetPortGroup, object sourceAlignment, object targetAlignment, int sourcePortPosition, int targetPortPosition,
      double thickness, double crossingCost, double criticalPriority)
    {
      return new DoubleHierarchicalLayoutEdgeContext(descriptor, thickness, sourcePortGroup, targetPortGroup, sourceAlignment, targetAlignment,
        sourcePortPosition, targetPortPosition, crossingCost, criticalPriority, null, false)
      {
        SourceGroup = sourceGroup,
        TargetGroup = targetGroup
      };
    }
  }
}
