// Missing from the first commit; written from its callers (UWyj, EdgePathImprover): the checker
// for edge ends during path validation. An end is fixed when a concrete port candidate holds it,
// and an end that no longer lies on its node's bounds marks its end segment for rerouting.
namespace W3
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class PortCandidateChecker
  {
    private readonly IMapper<Edge, EdgePortCandidates> sourcePortCandidates;

    private readonly IMapper<Edge, EdgePortCandidates> targetPortCandidates;

    internal PortCandidateChecker(LayoutGraph graph)
    {
      sourcePortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
      targetPortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
    }

    /// <summary>Whether the point lies inside or on the border of the bounds.</summary>
    internal static bool OWyP(RectD bounds, PointD point)
    {
      return point.X >= bounds.X && point.X <= bounds.X + bounds.Width && point.Y >= bounds.Y && point.Y <= bounds.Y + bounds.Height;
    }

    /// <summary>
    /// Whether the end of the edge at the source (or target) is fixed, so that the end segment of
    /// <paramref name="path" /> may not be moved: a concrete port candidate holds it there.
    /// </summary>
    internal bool eWye(Edge edge, LayoutGraph graph, PointD[] path, bool atSource)
    {
      IMapper<Edge, EdgePortCandidates> candidates = atSource ? sourcePortCandidates : targetPortCandidates;
      EdgePortCandidates portCandidates = candidates?[edge];
      if (portCandidates != null)
      {
        foreach (LayoutPortCandidate candidate in portCandidates.portCandidates)
        {
          if (candidate.IsConcrete)
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Marks the end segment of every edge whose end point no longer lies on its node, so that
    /// the segment is rerouted.
    /// </summary>
    internal void dWyR(LayoutGraph graph, UWyj routingData)
    {
      foreach (Edge edge in graph.Edges)
      {
        UWyj.EdgeSegmentItem[] segments = routingData.qWNy(edge);
        if (segments == null || segments.Length == 0)
        {
          continue;
        }
        PointD[] path = GraphPathHelpers.GetPathPoints(edge);
        if (!OWyP(edge.Source.Layout.Bounds, path[0]))
        {
          routingData.IWND(segments[0]);
        }
        if (!OWyP(edge.Target.Layout.Bounds, path[path.Length - 1]))
        {
          routingData.IWND(segments[segments.Length - 1]);
        }
      }
    }
  }
}
