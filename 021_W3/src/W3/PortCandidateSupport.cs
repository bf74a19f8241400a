// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class PortCandidateSupport
  {
    /// <summary>The key under which a layout registers its port candidate manager in the graph context.</summary>
    internal static readonly ValueDataKey<PortCandidateSupport> tnX = new ValueDataKey<PortCandidateSupport>("uUh.tnX");

    private readonly LayoutGraph graph;
    private readonly IMapper<Edge, LayoutPortCandidate> sourceCandidates = Mappers.CreateMapper<Edge, LayoutPortCandidate>();
    private readonly IMapper<Edge, LayoutPortCandidate> targetCandidates = Mappers.CreateMapper<Edge, LayoutPortCandidate>();

    internal PortCandidateSupport(LayoutGraph graph)
    {
      this.graph = graph;
    }

    /// <summary>The manager registered for the graph, or a new one over the graph's port candidates.</summary>
    internal static PortCandidateSupport nUV(LayoutGraph graph)
    {
      return graph.Context.GetData<PortCandidateSupport>(tnX) ?? new PortCandidateSupport(graph);
    }

    /// <summary>Whether the graph has source port candidates.</summary>
    internal bool QUz()
    {
      return graph.Context.GetItemData(EdgePortCandidates.SourcePortCandidatesDataKey) != null;
    }

    /// <summary>Whether the graph has target port candidates.</summary>
    internal bool fn2()
    {
      return graph.Context.GetItemData(EdgePortCandidates.TargetPortCandidatesDataKey) != null;
    }

    /// <summary>Sets the candidate of the edge's source or target end, replacing the registered ones.</summary>
    internal void wUI(Edge edge, bool source, LayoutPortCandidate candidate)
    {
      (source ? sourceCandidates : targetCandidates)[edge] = candidate;
    }

    /// <summary>
    /// The candidate of the edge's source or target end: the one set through wUI, else the first
    /// one registered for that end, else null.
    /// </summary>
    internal LayoutPortCandidate IUZ(Edge edge, bool source)
    {
      LayoutPortCandidate set = (source ? sourceCandidates : targetCandidates)[edge];
      if (set != null)
      {
        return set;
      }
      IMapper<Edge, EdgePortCandidates> map = graph.Context.GetItemData(source ? EdgePortCandidates.SourcePortCandidatesDataKey : EdgePortCandidates.TargetPortCandidatesDataKey);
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

    /// <summary>The first source port candidate registered for the edge, or null.</summary>
    internal static LayoutPortCandidate GetFirstSourceCandidate(Edge edge)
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
