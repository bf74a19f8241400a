/*
 * Resolves an EdgeInfo for an edge in priority order: one built from the edge's path search
 * result, then one assigned through SetEdgeInfo, then one rebuilt from the edge's current path
 * when the routing settings do not affect that edge. The four mappers form shared caches, so
 * SetPathSearchResult or SetEdgeInfo called before GetEdgeInfo changes which branch it takes.
 * Rebuilt infos are kept only if they have segments and pass a connectivity walk that uses
 * AreConnected on consecutive segments.
 */
using zaldaNia.Layout.Router;
using ydUtils = zaldaNia.Utils;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;
using W3;
namespace W3
{
  /// <summary>
  /// Caches edge information that is created either from path search results or from the existing paths of edges.
  /// </summary>
  sealed class EdgeInfoManager
  {
    private readonly PathSearchConfiguration configuration;
    /// <summary>
    /// Filled by SetPathSearchResult, by SetEdgeInfo and by GetEdgeInfo when a rebuilt info carries
    /// a result; GetEdgeInfo reads it first.
    /// </summary>
    private readonly ydUtils.IMapper<Edge, PathSearchResult> edgeToPathSearchResult;
    /// <summary>
    /// Keyed by result, so every edge mapped to the same result object gets the same EdgeInfo
    /// instance.
    /// </summary>
    private readonly DictionaryMapper<PathSearchResult, EdgeInfo> pathSearchResultToEdgeInfo;
    /// <summary>
    /// Written only by SetEdgeInfo and read only when the edge has no path search result.
    /// </summary>
    private readonly IMapper<Edge,EdgeInfo> assignedEdgeInfos;
    /// <summary>
    /// Holds only candidates that passed the checks; rejected candidates are not stored, so they
    /// are rebuilt on each call.
    /// </summary>
    private readonly IMapper<Edge, EdgeInfo> existingPathEdgeInfos;
    /// <summary>
    /// Plain boolean that callers set and read; nothing else in this class reads it.
    /// </summary>
    private bool flag;
    public EdgeInfoManager(PathSearchConfiguration configuration)
    {
      this.configuration = configuration;
      edgeToPathSearchResult = zaldaNia.Utils.Mappers.CreateMapper<Edge, PathSearchResult>();
      pathSearchResultToEdgeInfo = new DictionaryMapper<PathSearchResult, EdgeInfo>();
      assignedEdgeInfos = zaldaNia.Utils.Mappers.CreateMapper<Edge, EdgeInfo>();
      existingPathEdgeInfos = zaldaNia.Utils.Mappers.CreateMapper<Edge, EdgeInfo>();
    }
    /// <summary>
    /// Returns null when the edge has no result, nothing is assigned, and the edge is either
    /// affected by the settings or its existing path has no segments or fails the consistency
    /// check.
    /// </summary>
    public EdgeInfo GetEdgeInfo([NotNull] Edge edge)
    {
      PathSearchResult result = GetPathSearchResult(edge);
      EdgeInfo info = null;
      RoutingSettings settings = configuration.GetRoutingSettings();
      if (result != null)
      {
        // A missing key yields null here, which triggers building and caching a new info for this
        // result.
        info = pathSearchResultToEdgeInfo[result];
        if (info == null)
        {
          info = new EdgeInfo(edge, result, configuration);
          pathSearchResultToEdgeInfo[result] = info;
        }
      }
      else
      {
        if (assignedEdgeInfos[edge] != null)
        {
          return assignedEdgeInfos[edge];
        }
        // Only edges that the settings leave unaffected get an info rebuilt from their existing
        // path; affected ones fall through to return null.
        if (!settings.IsAffected(edge))
        {
          info = existingPathEdgeInfos[edge];
          if (info == null)
          {
            EdgeInfo candidate = new EdgeInfo(edge, configuration);
            if (candidate.GetSegmentCount() > 0 && IsConsistent(edge, candidate))
            {
              info = candidate;
              existingPathEdgeInfos[edge] = info;
              // Registering the result makes later calls for this edge take the result branch and
              // reuse this same info.
              if (info.PathSearchResult != null)
              {
                edgeToPathSearchResult[edge] = info.PathSearchResult;
                pathSearchResultToEdgeInfo[info.PathSearchResult] = info;
              }
            }
          }
        }
      }
      return info;
    }
    /// <summary>
    /// Walks the segments only when their count differs from bends plus one and exceeds one.
    /// Example: an edge with 2 bends expects 3 segments, so 3 passes at once, while 5 is checked
    /// pair by pair from segments 0 and 1 until GetNextSegment returns null.
    /// </summary>
    private static bool IsConsistent(Edge edge, EdgeInfo info)
    {
      int expectedSegmentCount = edge.Bends.Count + 1;
      if (info.GetSegmentCount() != expectedSegmentCount && info.GetSegmentCount() > 1)
      {
        SegmentInfo current = info.GetSegment(1);
        SegmentInfo previous = info.GetSegment(0);
        while (current != null)
        {
          if (AreConnected(previous, current))
          {
            previous = current;
            current = info.GetNextSegment(current);
          }
          else
          {
            return false;
          }
        }
      }
      return true;
    }
    /// <summary>
    /// Treats location as the fixed coordinate and interval as the span; Up and Left run toward the
    /// interval minimum, Down and Right toward the maximum. Example: a Up at location 10 over
    /// [5,20] and b Right at location 5 over [10,30] connect, since 10 equals b's minimum and 5
    /// equals a's minimum.
    /// </summary>
    private static bool AreConnected(SegmentInfo a, SegmentInfo b)
    {
      if (a.GetDirection() == Direction.Up)
      {
        if (b.GetDirection() == Direction.Up)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Minimum == b.GetInterval().Maximum;
        }
        if (b.GetDirection() == Direction.Right)
        {
          return a.GetLocation() == b.GetInterval().Minimum && b.GetLocation() == a.GetInterval().Minimum;
        }
        if (b.GetDirection() == Direction.Down)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Minimum == b.GetInterval().Minimum;
        }
        if (b.GetDirection() == Direction.Left)
        {
          return a.GetLocation() == b.GetInterval().Maximum && b.GetLocation() == a.GetInterval().Minimum;
        }
      }
      else if (a.GetDirection() == Direction.Down)
      {
        if (b.GetDirection() == Direction.Up)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Maximum == b.GetInterval().Maximum;
        }
        if (b.GetDirection() == Direction.Right)
        {
          return a.GetLocation() == b.GetInterval().Minimum && b.GetLocation() == a.GetInterval().Maximum;
        }
        if (b.GetDirection() == Direction.Down)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Maximum == b.GetInterval().Minimum;
        }
        if (b.GetDirection() == Direction.Left)
        {
          return a.GetLocation() == b.GetInterval().Maximum && b.GetLocation() == a.GetInterval().Maximum;
        }
      }
      else if (a.GetDirection() == Direction.Right)
      {
        if (b.GetDirection() == Direction.Up)
        {
          return a.GetLocation() == b.GetInterval().Maximum && b.GetLocation() == a.GetInterval().Maximum;
        }
        if (b.GetDirection() == Direction.Right)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Maximum == b.GetInterval().Minimum;
        }
        if (b.GetDirection() == Direction.Down)
        {
          return a.GetLocation() == b.GetInterval().Minimum && b.GetLocation() == a.GetInterval().Maximum;
        }
        if (b.GetDirection() == Direction.Left)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Maximum == b.GetInterval().Maximum;
        }
      }
      else if (a.GetDirection() == Direction.Left)
      {
        if (b.GetDirection() == Direction.Up)
        {
          return a.GetLocation() == b.GetInterval().Maximum && b.GetLocation() == a.GetInterval().Minimum;
        }
        if (b.GetDirection() == Direction.Right)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Minimum == b.GetInterval().Minimum;
        }
        if (b.GetDirection() == Direction.Down)
        {
          return a.GetLocation() == b.GetInterval().Minimum && b.GetLocation() == a.GetInterval().Minimum;
        }
        if (b.GetDirection() == Direction.Left)
        {
          return a.GetLocation() == b.GetLocation() && a.GetInterval().Minimum == b.GetInterval().Maximum;
        }
      }
      // Reached when either segment's direction is none of the four handled ones.
      throw new System.InvalidOperationException("Illegal Segment Direction!");
    }
    /// <summary>
    /// The result-to-info cache is left untouched, so any info already built for this result is
    /// reused.
    /// </summary>
    public void SetPathSearchResult(Edge edge, PathSearchResult result)
    {
      edgeToPathSearchResult[edge] = result;
    }
    public PathSearchResult GetPathSearchResult(Edge edge)
    {
      return edgeToPathSearchResult[edge];
    }
    /// <summary>
    /// The info must not be null, since its result is read; a non-null result also makes later
    /// GetEdgeInfo calls return this info through the result branch.
    /// </summary>
    internal void SetEdgeInfo(Edge edge, EdgeInfo info)
    {
      assignedEdgeInfos[edge] = info;
      PathSearchResult result = info.PathSearchResult;
      if (result != null)
      {
        pathSearchResultToEdgeInfo[result] = info;
        edgeToPathSearchResult[edge] = result;
      }
    }
    internal bool IsFlagSet()
    {
      return flag;
    }
    internal void SetFlag(bool value)
    {
      flag = value;
    }
  }
}
