// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class uUh
  {
    /// <summary>The first source port candidate registered for the edge, or null.</summary>
    internal static LayoutPortCandidate tUF(Edge edge)
    {
      IMapper<Edge, EdgePortCandidates> map = edge.Graph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey);
      EdgePortCandidates candidates = map == null ? null : map[edge];
      if (candidates != null)
      {
        foreach (LayoutPortCandidate candidate in candidates.Candidates)
        {
          return candidate;
        }
      }
      return null;
    }
  }
}
