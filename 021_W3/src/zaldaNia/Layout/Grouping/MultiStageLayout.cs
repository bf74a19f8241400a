// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Grouping
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// The split-edge handling of <see cref="RecursiveGroupLayout"/>: edges with split ids that cross
  /// group levels are split into one dummy edge per level, so each group layout sees its part.
  /// The work is done by <see cref="SplitIdSupport"/>.
  /// </summary>
  public partial class MultiStageLayout
  {
    private readonly SplitIdSupport support;
    private bool cleanedUp;

    internal MultiStageLayout(LayoutGraph graph, LayoutGraphGrouping grouping)
    {
      support = new SplitIdSupport(graph, grouping);
    }

    /// <summary>Marks the groups that hold split edges and splits those edges per group level.</summary>
    internal void DetermineSplitInformation()
    {
      support.InitializeSplitNodes();
      support.SplitEdges();
    }

    /// <summary>Removes the bends of the split parts, which no longer fit their new ends.</summary>
    internal void CleanupDummyEdgeBends()
    {
      support.ClearSplitPartBends();
    }

    /// <summary>Records the port offsets of the split parts after a group was laid out.</summary>
    internal void AdjustDummyEdgeBends()
    {
      support.StoreOffsets();
    }

    /// <summary>Joins the split parts back into their original edges.</summary>
    internal void Restore()
    {
      support.RestoreSplitEdges();
    }

    /// <summary>Restores the item data that the split wrapped and drops the split information.</summary>
    internal void RestoreDummyEdges()
    {
      support.Cleanup();
      cleanedUp = true;
    }

    internal bool IsDummyNode(Node node)
    {
      return !cleanedUp && support.IsSplitNode(node);
    }

    internal bool IsDummyEdge(Edge edge)
    {
      return !cleanedUp && support.IsSplitPart(edge);
    }

    internal bool IsSourceDummyEdge(Edge edge)
    {
      return support.HasSourceSplitId(edge);
    }

    internal bool IsTargetDummyEdge(Edge edge)
    {
      return support.HasTargetSplitId(edge);
    }

    /// <summary>
    /// Adds fixed candidates for the edges at the node whose split ids already have a port, and
    /// returns how many edges still need one.
    /// </summary>
    internal int CountSplits(Node node, YList<LayoutPortCandidate> candidates, IMapper<Edge, EdgePortCandidates> sourceCandidates, IMapper<Edge, EdgePortCandidates> targetCandidates)
    {
      return support.CollectPortCandidates(node, candidates, sourceCandidates, targetCandidates);
    }
  }
}
