/*
 * Runs the core layout with every source, target and node port candidate replaced by its
 * WithSideForFlow(DirectionToReapply) result. The replacements are added to a context layer pushed
 * before the core layout and popped right after it. When no core layout is set, nothing happens.
 */
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout {
  /// <summary>
  /// Helper stage that runs the core layout with all edge and node port candidates set to
  /// <see cref="DirectionToReapply"/>.
  /// <para>
  /// The modified port candidates are only registered for the duration of the core layout;
  /// the original port candidates are available again afterwards.
  /// </para>
  /// </summary>
  /// <seealso cref="EdgePortCandidates"/>
  /// <seealso cref="NodePortCandidates"/>
  /// <seealso cref="Direction"/>
  internal class ReapplyPortCandidateDirectionStage : LayoutStageBase {
    private System.Nullable<Direction> _directionToReapply;

    /// <summary>
    /// The core layout is passed as null here, so it has to be assigned before use or
    /// ApplyLayoutImpl does nothing.
    /// </summary>
    public ReapplyPortCandidateDirectionStage([CanBeNull] System.Nullable<Direction> directionToReapply) : base(null) {
      DirectionToReapply = directionToReapply;
    }

    /// <summary>
    /// Gets or sets the direction that is applied to all port candidates during the layout.
    /// </summary>
    [CanBeNull]
    public System.Nullable<Direction> DirectionToReapply { get { return _directionToReapply; } set { _directionToReapply = value; } }

    protected override void ApplyLayoutImpl(LayoutGraph graph) {
      if (CoreLayout == null) {
        return;
      }

      // The replacement data is added inside this layer, so PopLayer discards it and the original
      // candidates are available again.
      graph.Context.PushLayer();
      SetDirectionsFromDataProvider(graph);

      CoreLayout.ApplyLayout(graph);
      graph.Context.PopLayer();
    }

    /// <summary>
    /// Each of the three keys is handled only when a provider exists, and its replacement mapper
    /// covers every edge or node, with null entries staying null.
    /// </summary>
    private void SetDirectionsFromDataProvider(LayoutGraph graph) {
      var sourcePortCandidatesDataProvider = graph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey);
      if (sourcePortCandidatesDataProvider != null) {
        var edgePortCandidates = new zaldaNia.Utils.DictionaryMapper<Edge, EdgePortCandidates>();
        foreach (var edge in graph.Edges) {
          // Reads from the provider that was fetched before the replacement is registered, so the
          // converted data is built from the original candidates.
          edgePortCandidates[edge] = GetUndirectedEdgePortCandidates(sourcePortCandidatesDataProvider[edge]);
        }
        graph.Context.AddItemData(EdgePortCandidates.SourcePortCandidatesDataKey, edgePortCandidates);
      }

      var targetPortCandidatesDataProvider = graph.Context.GetItemData(EdgePortCandidates.TargetPortCandidatesDataKey);
      if (targetPortCandidatesDataProvider != null) {
        var edgePortCandidates = new zaldaNia.Utils.DictionaryMapper<Edge, EdgePortCandidates>();
        foreach (var edge in graph.Edges) {
          edgePortCandidates[edge] = GetUndirectedEdgePortCandidates(targetPortCandidatesDataProvider[edge]);
        }
        graph.Context.AddItemData(EdgePortCandidates.TargetPortCandidatesDataKey, edgePortCandidates);
      }

      var nodePortCandidatesDataProvider = graph.Context.GetItemData(NodePortCandidates.NodePortCandidatesDataKey);
      if (nodePortCandidatesDataProvider != null) {
        var nodePortCandidates = new zaldaNia.Utils.DictionaryMapper<Node, NodePortCandidates>();
        foreach (var node in graph.Nodes) {
          nodePortCandidates[node] = GetUndirectedNodePortCandidates(nodePortCandidatesDataProvider[node]);
        }
        graph.Context.AddItemData(NodePortCandidates.NodePortCandidatesDataKey, nodePortCandidates);
      }
    }

    [CanBeNull]
    private EdgePortCandidates GetUndirectedEdgePortCandidates([CanBeNull] EdgePortCandidates edgePortCandidates) {
      if (edgePortCandidates == null) {
        return null;
      }
      // Converts each candidate in its original order into a new list, leaving the input object
      // unchanged.
      return new EdgePortCandidates(edgePortCandidates.Candidates.Select(candidate =>
      {
        return GetUndirectedPortCandidate(candidate);
      }).ToList());
    }

    [CanBeNull]
    private NodePortCandidates GetUndirectedNodePortCandidates([CanBeNull] NodePortCandidates nodePortCandidates) {
      if (nodePortCandidates == null) {
        return null;
      }
      NodePortCandidates undirectedCandidates = new NodePortCandidates();
      foreach (LayoutPortCandidate candidate in nodePortCandidates.Candidates) {
        // Each converted candidate is passed to hTI on the new collection.
        undirectedCandidates.hTI(GetUndirectedPortCandidate(candidate));
      }
      return undirectedCandidates;
    }

    [NotNull]
    private LayoutPortCandidate GetUndirectedPortCandidate(LayoutPortCandidate candidate) {
      // A null DirectionToReapply is passed on to WithSideForFlow unchanged.
      return candidate.WithSideForFlow(DirectionToReapply);
    }
  }
}
