using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;

namespace W3
{
  /// <summary>
  /// Decides whether the selected port candidates of edges are regarded.
  /// </summary>
  internal sealed class SelectedPortCandidateSupport
  {
    /// <summary>
    /// Selected port candidates are regarded unless turned off through c7q7.
    /// </summary>
    private bool regardSelectedPortCandidates = true;

    /// <summary>
    /// Whether a user's choice of port candidate should be regarded.
    /// </summary>
    internal bool l7qg()
    {
      return regardSelectedPortCandidates;
    }

    /// <summary>
    /// Whether a user's choice of port candidate should be regarded.
    /// </summary>
    internal void c7q7(bool a)
    {
      regardSelectedPortCandidates = a;
    }

    public bool U7q2(Edge edge, HierarchicalLayoutContext layoutContext, bool isForSource)
    {
      if (!l7qg())
      {
        return false;
      }
      //only edges with an edge context are regarded
      if (layoutContext?.GetEdgeContext(edge) == null)
      {
        return false;
      }
      var edgeContext = layoutContext.GetEdgeContext(edge);
      var candidate = isForSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
      // The candidate counts only when it is set and fjt returns true.
      return candidate != null && candidate.IsConcrete;
    }
  }
}
