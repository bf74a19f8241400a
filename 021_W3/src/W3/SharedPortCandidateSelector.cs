// Missing from the first commit; written from its caller (MWR5.zWRr): picks for the edges of one
// edge group at a node the single port candidate that they can all share, so that they leave
// the node together at one port.
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class SharedPortCandidateSelector
  {
    private readonly IMapper<Node, NodePortCandidates> nodePortCandidates;

    internal SharedPortCandidateSelector(zaldaNia.Layout.Router.EdgeRouter edgeRouter, IMapper<Node, NodePortCandidates> nodePortCandidates)
    {
      this.nodePortCandidates = nodePortCandidates;
    }

    /// <summary>
    /// The cheapest port candidate that every edge of the group allows at the node and, where the
    /// node has port candidates, that the node offers with room for all of them; null when the
    /// edges share no such candidate.
    /// </summary>
    internal LayoutPortCandidate eWqF(YList<Edge> edges, Node node, LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data, object groupId)
    {
      List<LayoutPortCandidate> common = null;
      foreach (Edge edge in edges)
      {
        bool atSource = edge.Source == node && groupId.Equals(data.GetEdgeGroupId(edge, true));
        IEnumerable<LayoutPortCandidate> candidates = data.GetPortCandidates(edge, atSource);
        if (candidates == null)
        {
          return null;
        }
        if (common == null)
        {
          common = new List<LayoutPortCandidate>(candidates);
        }
        else
        {
          var allowed = new HashSet<LayoutPortCandidate>(candidates);
          common.RemoveAll(candidate => !allowed.Contains(candidate));
        }
      }
      NodePortCandidates offered = nodePortCandidates?[node];
      LayoutPortCandidate best = null;
      foreach (LayoutPortCandidate candidate in common ?? new List<LayoutPortCandidate>())
      {
        if (offered != null && !IsOffered(offered, candidate, edges.Count))
        {
          continue;
        }
        if (best == null || candidate.Cost < best.Cost)
        {
          best = candidate;
        }
      }
      return best;
    }

    private static bool IsOffered(NodePortCandidates offered, LayoutPortCandidate candidate, int count)
    {
      foreach (LayoutPortCandidate nodeCandidate in offered.Candidates)
      {
        if (nodeCandidate.Equals(candidate) && nodeCandidate.Capacity >= count)
        {
          return true;
        }
      }
      return false;
    }
  }
}
