using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
namespace zaldaNia.Layout.Radial
{
  /// <summary>
  /// Builds a triangulation by sweeping points in sorted order; every edge is stored in both
  /// directions and revMap links each edge to its reverse.
  /// </summary>
  internal static class Triangulator
  {
    [CanBeNull]
    internal static Edge TriangulateGraph([NotNull] LayoutGraph result, [NotNull] IMapper<Node, PointD> pointData, [CanBeNull] IMapper<Edge, Edge> reverseEdgeMap)
    {
      // All input edges are removed first, since the sweep builds the whole edge set itself.
      foreach ( Edge edge in result.Edges ) 
      {
        result.Remove( edge );
      }

      //copy nodes to a list and sort them ascending by value
      YList<Node> sortedNodes = result.Nodes.ToYList();
      sortedNodes.Sort((o1, o2) => pointData[o1].CompareTo( pointData[o2]));
      
      return Triangulate(result, sortedNodes, pointData, reverseEdgeMap);
    }

    [CanBeNull]
    internal static Edge TriangulateList( [NotNull] YList<object> points, [NotNull] LayoutGraph result, [NotNull] IMapper<Node, PointD> resultMap, [CanBeNull] IMapper<Edge, Edge> reverseEdgeMap)
    {
      // The graph is cleared and the points are sorted in a copy, so the caller's list keeps its
      // order.
      result.Clear();
      points = new YList<object>( points );
      points.Sort();
      foreach (PointD point in points)
      {
        resultMap[result.CreateNode()] = point;
      }

      return Triangulate(result, result.Nodes.ToYList(), resultMap, reverseEdgeMap);
    }
    [CanBeNull]
    internal static Edge Triangulate([NotNull] LayoutGraph result, [NotNull] IMapper<Node, PointD> pointData, [CanBeNull] IMapper<Edge, Edge> revMap)
    {
      // A temporary reverse map is only created and disposed here when the caller passes none.
      bool tmpRevmap = false;
      if (revMap == null)
      {
        revMap = result.CreateEdgeDataMap<Edge>();
        tmpRevmap = true;
      }
      Edge outerFaceEdge = TriangulateGraph(result, pointData, revMap);

      if (outerFaceEdge != null)
      {
        //apply the Delaunay optimization criterion
        ImproveTriangulation(result, pointData, revMap, outerFaceEdge);
      }
      if (tmpRevmap)
      {
        result.DisposeDataMap(revMap);
      }
      return outerFaceEdge;
    }

    static void ImproveTriangulation([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, PointD> pointData, [NotNull] IMapper<Edge, Edge> revMap, [NotNull] Edge outerFaceEdge)
    {
      //We use the Delaunay optimization criterion to avoid triangles with small angles

      if ( graph.Nodes.Count <= 3 )
      {
        return;
      }
      // Indexing by edge index assumes edge indices stay in 0..Edges.Count-1; flipping changes
      // endpoints, not the edge count.
      bool[] isOuter = new bool[graph.Edges.Count];

      //store outer edges
      Edge revedge = outerFaceEdge;
      do
      {
        // mark edge as outer
        isOuter[revedge.Index] = true;
        //go to next edge at outer face
        revedge = GetNextInFace(revedge, revMap);
      } while (outerFaceEdge != revedge);
      
      var edgeStack = graph.Edges.ToYList();

      //while queue not empty.....          
      while (edgeStack.Count != 0)
      {
        Edge edge = edgeStack.Pop();
        Edge revEdge = revMap[edge];

        //dont flip outer edges
        if (!isOuter[edge.Index] && !isOuter[revEdge.Index])
        {
          //store the references to the incoming edges of target and source. so the edges pushed on the stack dont
          //come from this diamond
          Edge newInEdgeSource = GetNextInFace( revEdge, revMap );
          Edge newInEdgeTarget = GetNextInFace( edge, revMap );

          PointD p1 = pointData[newInEdgeSource.Source];
          PointD p2 = pointData[newInEdgeSource.Target];

          //flip the diagonal if the points form a convex quad
          //and the Delaunay criterion is violated.

          PointD p3 = pointData[newInEdgeTarget.Source];
          PointD p4 = pointData[newInEdgeTarget.Target];

          // Both left-turn tests hold only for a convex quad; flipping the diagonal of a
          // non-convex quad would make triangles overlap.
          if ( GeometryUtilities.HasPositiveOrientation( p4, p1, p2 ) && GeometryUtilities.HasPositiveOrientation( p2, p3, p4 ) )
          {
            if (GeometryUtilities.SideOfCircle(p1, p2, p3, p4) > 0)
            {
              Edge incomingEdgeOfA = GetNextInFace(newInEdgeSource, revMap);
              Edge incomingEdgeOfB = GetNextInFace(newInEdgeTarget, revMap);
                           
              //only these edges on the faces that changed are candidates to flip now
              edgeStack.Push(newInEdgeSource);
              edgeStack.Push(incomingEdgeOfA);
              edgeStack.Push(newInEdgeTarget);
              edgeStack.Push(incomingEdgeOfB);
              //flip the edge
              graph.ChangeEdge( edge, incomingEdgeOfA.Source, newInEdgeTarget.Target, incomingEdgeOfA, RelativePosition.After, newInEdgeTarget, RelativePosition.After );
              graph.ChangeEdge( revEdge, incomingEdgeOfB.Source, newInEdgeSource.Target, incomingEdgeOfB, RelativePosition.After, newInEdgeSource, RelativePosition.After );
            }
          }
        }
      }
    }

    [CanBeNull]
    static Edge Triangulate([NotNull] LayoutGraph result, [NotNull] YList<Node> sortedNodes, [NotNull] IMapper<Node, PointD> pointData, [CanBeNull] IMapper<Edge, Edge> revMap)
    {
      if (result.IsEmpty)
      {
        return null;
      }
      bool tmpRevmap = false;
      if (revMap == null)
      {
        revMap = result.CreateEdgeDataMap<Edge>();
        tmpRevmap = true;
      }
      //pop the leftmost point and skip identical points
      Node min = sortedNodes.Pop( );
      PointD pointa = pointData[min];
      // Points equal to the first one are dropped so no zero-length edge is made.
      while (sortedNodes.Count != 0 && pointa.Equals(pointData[sortedNodes.First]))
      {
        sortedNodes.Pop( );
      }

      //connect the first two distinct points
      if (sortedNodes.Count != 0)
      {
        Node minPlus = sortedNodes.Pop();
        pointa = pointData[minPlus];

        Edge edge1 = result.CreateEdge(min, minPlus);
        Edge edge2 = result.CreateEdge(minPlus, min);
        revMap[edge1] = edge2;
        revMap[edge2] = edge1;

        min = minPlus;
      }

      //go up around the point set from left to right
      foreach (Node n in sortedNodes)
      {
        Edge incomingEdge = min.FirstOutEdge;
        min = n;
        PointD p = pointData[min];
        if(p.Equals(pointa))
        {
          System.Diagnostics.Debug.WriteLine("PRECONDITION VIOLATED! Identical points given to Triangulator!");
          continue;
        }
        pointa = p;

        //find edge that has p to the right
        do
        {
          incomingEdge = GetNextInFaceCCW(incomingEdge, revMap);
        } while (IsRightTurn(p, incomingEdge, pointData));
        //move clockwise around face to get back left side

        do
        {
          Edge outEdge = GetNextInFace(incomingEdge, revMap);
          Edge edgea = result.CreateEdge(outEdge.Source, min, outEdge);
          Edge edgeb = result.CreateEdge(min, outEdge.Source);
          revMap[edgea] = edgeb;
          revMap[edgeb] = edgea;
          incomingEdge = outEdge;

        } while (IsRightTurn(p, incomingEdge, pointData));
      }
      // Only the reverse map made here is disposed; one passed in is kept for the caller.
      if (tmpRevmap)
      {
        result.DisposeDataMap(revMap);
      }

      if (result.Edges.Count == 0)
      {
        return null;
      }
      // The last created edge touches the most recent point on the hull and is returned as the
      // handle on the outer face.
      return result.Edges.Last;
    }


    // takes one edge of a triangle and returns the next one counter-clockwise
    [NotNull]
    static Edge GetNextInFaceCCW([NotNull] Edge e, [NotNull] IMapper<Edge,Edge> revMap)
    {
      Edge edge = e.Previous;
      if ( edge == null )
      {
        // Outgoing edges are treated as cyclic, so before the first comes the last.
        edge = e.Source.LastOutEdge;
      }
      return revMap[edge];
    }

    // takes one edge of a triangle and returns the next one clockwise
    [NotNull]
    static Edge GetNextInFace([NotNull] Edge e, [NotNull] IMapper<Edge,Edge> revMap)
    {
      Edge revedge = revMap[e];
      // Outgoing edges are treated as cyclic, so after the last comes the first.
      return revedge.Next ?? revedge.Source.FirstOutEdge;
    }

    static bool IsRightTurn([NotNull] PointD p, [NotNull] Edge e, [NotNull] IMapper<Node,PointD> points)
    {
      return GeometryUtilities.HasPositiveOrientation( p, points[e.Source], points[e.Target] );
    }
  }
}
