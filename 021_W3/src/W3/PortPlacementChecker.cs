/*
 * Checks whether each edge's first and last route segments and port offsets agree with the port
 * candidates kept in the graph context, and marks edges whose ends do not. The constructor fetches
 * the node, source-edge and target-edge candidate mappers once. GetPortPlacementResult takes the
 * side from the end segment, matches it against the edge's candidates and then, unless a concrete
 * edge candidate already matched, against the node's candidates. DelayEdgeRouting runs this for
 * both ends of every eligible edge and, for a failing end, calls c5x6 on that end's route part
 * when SW5s allows it, or else calls pW54(true). HasFixedOrNoMatchingCandidate gives other callers
 * the same result.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class PortPlacementChecker
  {
    /// <summary>
    /// Shared tolerance for side detection, offset comparison and the port square in IsOrthogonal,
    /// so a difference of 0.5 still counts as equal.
    /// </summary>
    private const double POINT_TOLERANCE = 0.51;

    private readonly IMapper<Node, NodePortCandidates> nodePortCandidates;
    private readonly IMapper<Edge, EdgePortCandidates> edgeSourcePortCandidates;
    private readonly IMapper<Edge, EdgePortCandidates> edgeTargetPortCandidates;

    internal PortPlacementChecker(LayoutGraph graph)
    {
      this.nodePortCandidates = graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
      this.edgeSourcePortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
      this.edgeTargetPortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
    }

    internal void DelayEdgeRouting(LayoutGraph graph, UWyj edgeData)
    {
      // Iterates over all edges.
      foreach (Edge edge in graph.Edges)
      {
        IncrementalEdgeInfo ed = edgeData.jWyw(edge);
        // Edges are skipped when PW56 is false or the port violation cost is zero or negative.
        if (ed.PW56() && !(ed.qWyY.EdgeRouterCosts.PortViolationCost <= 0))
        {
          PointD[] route = GraphPathHelpers.GetPathPoints(edge);
          // Should the edge be rerouted?
          bool b1 = CheckOutgoingEdgeOrthogonalPlacement(edge, route, true);
          // Both ends are checked against the same route, so the source and target results can
          // differ.
          bool b2 = CheckOutgoingEdgeOrthogonalPlacement(edge, route, false);
          // either the source or target port placement is not valid?
          if (!b1 || !b2)
          {
            // only delay edge if route part segments are permitted
            if (ed.SW5s())
            {
              UWyj.EdgeSegmentItem[] routeParts = edgeData.qWNy(edge);
              // Delay routing of source part?
              if (!b1)
              {
                routeParts[0].c5x6();
              }

              // Delay routing of target part?
              if (!b2)
              {
                // With a single route part, index 0 and the last index name the same item, so it
                // gets c5x6 twice if both ends fail.
                routeParts[routeParts.Length - 1].c5x6();
              }
            }
            else
            {
              ed.pW54(true);
            }
          }
        }
      }
    }

    internal bool HasFixedOrNoMatchingCandidate(Edge edge, LayoutGraph graph, PointD[] route, bool isSource)
    {
      PortPlacementResult portPlacementResult = GetPortPlacementResult(edge, route, isSource);
      // True both when the matched candidate is concrete and when no candidate matched at all.
      return portPlacementResult.IsFixed || !portPlacementResult.HasPortCandidate;
    }

    private PortPlacementResult GetPortPlacementResult(Edge edge, PointD[] route, bool isSource)
    {
      // Get the port offset
      PointD portOffset = isSource ? edge.SourcePortOffset : edge.TargetPortOffset;

      // Get the segment of the route we are interested in.
      LineSegment relevantSegment = isSource ? GraphPathHelpers.GetSegmentAt(route, 0) : GraphPathHelpers.GetSegmentAt(route, GraphPathHelpers.GetCount(route) - 1);

      // Determine the side
      PortSides portSide = isSource
        ? corner(relevantSegment.FirstEndPoint, relevantSegment.SecondEndPoint)
        : corner(relevantSegment.SecondEndPoint, relevantSegment.FirstEndPoint);

      // Stays null when the edge has no candidates of its own, so only node candidates decide.
      LayoutPortCandidate matchingEdgeCandidate = null;
      // Check first whether the edge has constraints.
      EdgePortCandidates edgeCandidates = getEdgeCandidates(edge, isSource);
      if (edgeCandidates != null && !CollectionUtil.IsNullOrEmpty(edgeCandidates.portCandidates))
      {
        matchingEdgeCandidate = getMatchingPortCandidate(portSide, edgeCandidates.portCandidates, portOffset);
        // If no matching candidate is found return false
        if (matchingEdgeCandidate == null)
        {
          // A mismatch on the edge's own candidates ends the check without looking at the node's
          // candidates.
          return new PortPlacementResult(false, null);
        }
      }

      // The mapper may be absent from the context, which leaves nodeCandidates null and skips this
      // step.
      NodePortCandidates nodeCandidates = this.nodePortCandidates?[isSource ? edge.Source : edge.Target];
      // Is there a matching port candidate?
      if (nodeCandidates != null && nodeCandidates.LTs() > 0)
      {
        // if a fixed edge port candidate has been matched skip that matching
        if (matchingEdgeCandidate == null || !matchingEdgeCandidate.IsConcrete)
        {
          LayoutPortCandidate matchingNodeCandidate =
            getMatchingPortCandidate(portSide, nodeCandidates.Candidates, portOffset);
          if (matchingNodeCandidate == null)
          {
            return new PortPlacementResult(false, null);
          }
          else
          {
            // The node candidate replaces the edge match, so IsFixed then follows the node
            // candidate.
            matchingEdgeCandidate = matchingNodeCandidate;
          }
        }
      }
      // With no candidates anywhere this is true with a null candidate, so IsFixed is false and
      // the caller falls back to IsOrthogonal.
      return new PortPlacementResult(true, matchingEdgeCandidate);
    }

    private bool CheckOutgoingEdgeOrthogonalPlacement(Edge edge, PointD[] route, bool isSource)
    {
      PortPlacementResult portPlacementResult = GetPortPlacementResult(edge, route, isSource);
      return portPlacementResult.hasPortCandidate && (portPlacementResult.IsFixed || IsOrthogonal(edge, isSource));
    }

    private static bool IsOrthogonal(Edge edge, bool isSource)
    {
      RectD bounds = (isSource ? edge.Source : edge.Target).Layout.Bounds;
      PointD point = isSource ? edge.SourcePortLocation : edge.TargetPortLocation;
      return IsOrthogonal(bounds, point);
    }

    internal static bool IsOrthogonal(RectD b, PointD p)
    {
      // A square of side 1.02 around the port point, tested against the node bounds with RectangleOps.Overlaps.
      RectD bounds = new RectD(p.X - POINT_TOLERANCE, p.Y - POINT_TOLERANCE, 2 * POINT_TOLERANCE, 2 * POINT_TOLERANCE
      );
      // Accepts port points on, inside or within about 0.51 of the node's bounds.
      return RectangleOps.Overlaps(b, bounds);
    }

    private EdgePortCandidates getEdgeCandidates(Edge edge, bool isSource)
    {
      if (isSource)
      {
        return edgeSourcePortCandidates?[edge];
      }
      else
      {
        return edgeTargetPortCandidates?[edge];
      }
    }

    private static bool PointEquals(PointD p, LayoutPortCandidate candidate)
    {
      // Candidates that are not FixedOffset accept any offset.
      if (candidate.Type != PortCandidateType.FixedOffset)
      {
        return true;
      }

      if (!(System.Math.Abs(p.X - candidate.Offset.X) < POINT_TOLERANCE))
      {
        return false;
      }

      return System.Math.Abs(p.Y - candidate.Offset.Y) < POINT_TOLERANCE;
    }

    /// <summary>
    /// X is tested before Y, so a diagonal segment is classed by its horizontal run: (0,0) to
    /// (10,3) gives Right. For the target end the points are swapped, so a last segment from (0,0)
    /// to (10,0) gives Left.
    /// </summary>
    private static PortSides corner(PointD p, PointD q)
    {
      if (p.X + POINT_TOLERANCE < q.X)
      {
        return PortSides.Right;
      }

      if (p.X > q.X + POINT_TOLERANCE)
      {
        return PortSides.Left;
      }

      if (p.Y + POINT_TOLERANCE < q.Y)
      {
        return PortSides.Bottom;
      }

      if (p.Y > q.Y + POINT_TOLERANCE)
      {
        return PortSides.Top;
      }

      // Returned when the segment is shorter than the tolerance on both axes.
      return PortSides.Any;
    }

    private static LayoutPortCandidate getMatchingPortCandidate(PortSides side,
      System.Collections.Generic.IEnumerable<LayoutPortCandidate> candidates, PointD portOffset)
    {
      foreach (LayoutPortCandidate candidate in candidates)
      {
        // Needs a shared flag within PortSides.Any and a matching offset; the first such candidate
        // in enumeration order wins.
        if ((candidate.Side & PortSides.Any & side) != 0 && PointEquals(portOffset, candidate))
        {
          return candidate;
        }
      }

      return null;
    }

    #region Nested type: PortPlacementResult
    private sealed class PortPlacementResult
    {
      internal readonly bool hasPortCandidate;
      private readonly LayoutPortCandidate pc;

      internal PortPlacementResult(bool hasPortCandidate, LayoutPortCandidate pc)
      {
        this.hasPortCandidate = hasPortCandidate;
        this.pc = pc;
      }

      public bool HasPortCandidate
      {
        get { return hasPortCandidate; }
      }

      public bool IsFixed
      {
        get { return pc != null && pc.IsConcrete; }
      }
    }
    #endregion
  }
}
