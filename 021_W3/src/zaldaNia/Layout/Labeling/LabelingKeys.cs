// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Labeling
{
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Tree;

  /// <summary>Keys under which callers hand labeling results over.</summary>
  internal static class LabelingKeys
  {
    /// <summary>
    /// Per edge, the candidates that receive the boxes of the edge's labels (by label index) once
    /// the non-tree edge labeling of the tree reduction stage has placed them.
    /// </summary>
    [NotNull]
    internal static readonly EdgeDataKey<EdgeLabelCandidate[]> EdgeLabelCandidatesDpKey =
      new EdgeDataKey<EdgeLabelCandidate[]>("zaldaNia.Layout.Labeling.LabelingKeys.EdgeLabelCandidatesDpKey");
  }
}
