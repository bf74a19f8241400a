using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;

namespace W3
{
  /// <summary>
  /// Helper for assigning proper ports to edges at their outgoing source node for cases in which a regular source siding exists.
  /// </summary>
  internal class SourceSidingPortDistribution : H7vU
  {
    public SourceSidingPortDistribution([NotNull] Node node, [NotNull] O7DV nodeSide, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] SelectedPortCandidateSupport spcSupport) : base(node, nodeSide, layoutContext, spcSupport)
    {
    }

    /// <summary>
    /// Returns a suggested ordering of the given <see cref="IList{T}">ordered list</see> edges that exit the facing node 
    /// <see cref="H7vU.e7v9">side</see> in relation to the given <see cref="NumberLineInterval">port availability</see>.
    /// </summary>
    /// <param name="edges">the ordered array of the edges</param>
    /// <param name="interval">the available port positions for the edges</param>
    /// <returns>List of edge with their relational port distributions</returns>
    [NotNull]
    protected override o7v1 CreatePortDistribution([NotNull] IList<Edge> edges, [NotNull] NumberLineInterval interval)
    {
      var result = new o7v1(node, nodeSide, false);
      var edgesFacingNext = new List<Edge>();
      var edgesFacingPrev = new List<Edge>();
      var firstPortPosition = interval.Start;
      foreach (var edge in edges)
      {
        // Each edge is checked at the end that lies on this node, so the same rules work for both
        // edge directions.
        var nodeForEdgeEndIsSource = (edge.Source == node);
        //When the connection is restricted to a port candidate on the node side take its position also into account for the relative ports
        if (spcSupport.U7q2(edge, layoutContext, nodeForEdgeEndIsSource))
        {
          var outerEdgeEndSideCoordinate = nodeSide.GetPortDistance(edge, node, false);
          // Edges with a fixed port before the interval are placed right away, in input order.
          if (outerEdgeEndSideCoordinate < firstPortPosition)
          {
            result.AddChunk(X7TI.CreateForEdge(edge, layoutContext, outerEdgeEndSideCoordinate));
          } else if (outerEdgeEndSideCoordinate > interval.End)
          {
            //edges beyond the interval are appended at the end
            edgesFacingPrev.Add(edge);
          }
          else
          {
            //add the previous edge deque
            if (edgesFacingNext.Count > 0)
            {
              result.AddChunk(X7TI.CreateForEdges(edgesFacingNext, layoutContext));
              edgesFacingNext = new List<Edge>();
            }
            result.AddChunk(X7TI.CreateForEdge(edge, layoutContext, outerEdgeEndSideCoordinate));
          }
        } else
        {
          // Edges without a selected port candidate are collected and placed as one group.
          edgesFacingNext.Add(edge);
        }
      }
      //add the last edges ordering deque
      if (edgesFacingNext.Count > 0)
      {
        result.AddChunk(X7TI.CreateForEdges(edgesFacingNext, layoutContext));
      }

      //append the edges positioned beyond the interval
      foreach (var edge in edgesFacingPrev)
      {
        var ownSideCoordinate = nodeSide.GetPortDistance(edge, node, false);
        result.AddChunk(X7TI.CreateForEdge(edge, layoutContext, ownSideCoordinate));
      }

      return result;
    }

    /// <summary>
    /// Calculates an alternative <see cref="o7v1">port assignment</see> to the given <see cref="IList{T}">ordered list</see> edges that leave the face node <see cref="H7vU.e7v9">side</see> 
    /// in relation to the given <see cref="NumberLineInterval">port availability</see>.
    /// As delivered ports have not to be exactly the same ports as the given old ports,
    /// this can be used to search for a better crossing configuration.
    /// </summary>
    /// <param name="edges">the ordered array of the edges</param>
    /// <param name="interval">the available port positions for the edges</param>
    /// <param name="oldPortDistribution">the previous port to edge assignment</param>
    /// <returns>List of edges with updated port coordinates</returns>
    [NotNull]
    protected override o7v1 UpdatePortDistribution([NotNull] IList<Edge> edges, [NotNull] NumberLineInterval interval, [NotNull] o7v1 oldPortDistribution)
    {
      // The old distribution is ignored, so this always gives the same result as CreatePortDistribution.
      return CreatePortDistribution(edges, interval);
    }
  }
}
