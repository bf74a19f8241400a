// Missing from the first commit; written from its caller in PortPlacementStage.
using System.Collections.Generic;
using System.Linq;

namespace zaldaNia.Layout
{
  internal static class PortCandidatesFactory
  {
    /// <summary>
    /// The candidates that every given set holds (by equality), in the order of the first set.
    /// </summary>
    internal static EdgePortCandidates CreateIntersection(IList<EdgePortCandidates> candidateSets)
    {
      List<LayoutPortCandidate> result = new List<LayoutPortCandidate>();
      foreach (LayoutPortCandidate candidate in candidateSets[0].Candidates)
      {
        if (candidateSets.Skip(1).All(set => set.Candidates.Contains(candidate)) && !result.Contains(candidate))
        {
          result.Add(candidate);
        }
      }
      return new EdgePortCandidates(result);
    }
  }
}
