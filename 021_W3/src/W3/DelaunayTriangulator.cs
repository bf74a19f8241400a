/*
 * Builds a Delaunay triangulation over the node centers of an OverlapRemovalGraph and turns its
 * edges into edge constraints between node pairs. Points are sorted by x then y and nudged apart
 * where they share a position. CreateTriangulation then sweeps them left to right, joining each
 * new point to the hull, and FlipEdges swaps diagonals until no convex quadrilateral fails the
 * in-circle test. Each undirected edge is held as two directed twin edges linked in a shared
 * reverse-edge map, and the face walks read the order of each node's out edges.
 */
namespace W3 {
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Computes a Delaunay triangulation of a set of points.
  /// </summary>
  static class DelaunayTriangulator
  {
    public static void Triangulate(OverlapRemovalGraph data)
    {
      NodeInfo[] points = data.GetNodeBuilders();
      // Points with equal positions keep their input order. After sorting, no point in the sweep
      // has a smaller x than any point before it.
      ArrayOps.StableSort<NodeInfo>(points, ComparePositions);
      double lastX = double.MinValue;
      double lastY = double.MinValue;
      for (int i = 0; i < points.Length; i++)
      {
        NodeInfo point = points[i];
        double x = point.GetCenterX();
        double y = point.GetCenterY();
        // Because the points are sorted, y <= lastY at the same x means the point coincides with
        // the previous one or lies below a nudged one. For example, three points at (5, 2) become
        // (5, 2), (5, 2.1) and (5, 2.2), and a following (5, 2.05) becomes (5, 2.3); SetCenterY
        // writes the new value back to the node.
        if (lastX == x && y <= lastY)
        {
          // separate points that share a position
          y = lastY + 0.1;
          point.SetCenterY(y);
        }
        lastX = x;
        lastY = y;
      }

      LayoutGraph graph = data.GetGraph();
      // Maps each directed edge to its twin. Both CreateTriangulation and FlipEdges read and write
      // it, so it is disposed only after both have run.
      IMapper<Edge, Edge> reverseEdges = graph.CreateEdgeDataMap<Edge>();
      Edge hullEdge = CreateTriangulation(data, points, reverseEdges);
      // The result is null for fewer than two points; no edges exist then, so the loop below has
      // nothing to convert.
      if (hullEdge != null)
      {
        FlipEdges(data, reverseEdges, hullEdge);
      }
      graph.DisposeDataMap<Edge>(reverseEdges);

      data.ClearEdgeConstraints();
      // Every undirected edge appears here as two twins, and only the twin whose source index is
      // smaller yields a constraint, so each node pair gets one. Every edge is removed, so the
      // graph has no edges afterwards.
      foreach (Edge edge in graph.Collect_All_Edges())
      {
        if (edge.Source.Index < edge.Target.Index)
        {
          NodeInfo sourcePoint = data.GetNodeBuilder(edge.Source);
          NodeInfo targetPoint = data.GetNodeBuilder(edge.Target);
          data.CreateEdgeConstraint(sourcePoint, targetPoint);
        }
        graph.Remove(edge);
      }
    }

    /// <summary>
    /// Flips edges until the triangulation satisfies the Delaunay condition.
    /// </summary>
    private static void FlipEdges(OverlapRemovalGraph data, IMapper<Edge, Edge> reverseEdges, Edge hullEdge)
    {
      // With three or fewer nodes, no flip is attempted.
      if (data.GetNodeCount() <= 3)
      {
        return;
      }
      LayoutGraph graph = data.GetGraph();
      // Indexed by edge index, this marks the directed edges reached by walking NextFaceEdge from
      // hullEdge until the walk returns to it. An edge is flipped only if neither it nor its twin
      // is marked.
      bool[] onHull = new bool[graph.Edges.Count];
      Edge edge = hullEdge;
      do
      {
        onHull[edge.Index] = true;
        edge = NextFaceEdge(edge, reverseEdges);
      } while (hullEdge != edge);

      List<Edge> pending = new List<Edge>(graph.Nodes.Count * 6);
      foreach (Edge e in graph.Edges)
      {
        pending.Add(e);
      }
      // pending is used as a stack. Each flip pushes the four edges around the quadrilateral again
      // so they are rechecked, and the loop ends when no edge is left.
      while (!CollectionOps.IsNullOrEmpty<Edge>(pending))
      {
        Edge current = CollectionOps.RemoveLast<Edge>(pending);
        Edge reverse = reverseEdges[current];
        if (!onHull[current.Index] && !onHull[reverse.Index])
        {
          Edge reverseNext = NextFaceEdge(reverse, reverseEdges);
          Edge currentNext = NextFaceEdge(current, reverseEdges);
          // Traced through NextFaceEdge: p1 is current.Source, p2 is the third corner of reverse's
          // face, p3 is current.Target and p4 is the third corner of current's face, so current is
          // the diagonal p1-p3 of the quadrilateral p1 p2 p3 p4.
          NodeInfo p1 = data.GetNodeBuilder(reverseNext.Source);
          NodeInfo p2 = data.GetNodeBuilder(reverseNext.Target);
          NodeInfo p3 = data.GetNodeBuilder(currentNext.Source);
          NodeInfo p4 = data.GetNodeBuilder(currentNext.Target);
          // The two turn tests require convex corners at p1 and p3, so the new diagonal p2-p4 lies
          // inside the quadrilateral. An in-circle result of 0 (all four points on one circle)
          // causes no flip, so such quadrilaterals are not flipped back and forth.
          if (IsPositiveTurn(p4, p1, p2) && IsPositiveTurn(p2, p3, p4) && InCircle(p1, p2, p3, p4) > 0)
          {
            Edge reverseNextNext = NextFaceEdge(reverseNext, reverseEdges);
            Edge currentNextNext = NextFaceEdge(currentNext, reverseEdges);
            pending.Add(reverseNext);
            pending.Add(reverseNextNext);
            pending.Add(currentNext);
            pending.Add(currentNextNext);
            // Both twin edges are reused: current becomes p2→p4 and reverse becomes p4→p2. Each is
            // placed after a neighbouring face edge in its source's out-edge order, which is the
            // order the face walks read.
            graph.ChangeEdge(current, reverseNextNext.Source, currentNext.Target, reverseNextNext, RelativePosition.After, currentNext, RelativePosition.After);
            graph.ChangeEdge(reverse, currentNextNext.Source, reverseNext.Target, currentNextNext, RelativePosition.After, reverseNext, RelativePosition.After);
          }
        }
      }
    }

    /// <summary>
    /// Returns the sign of the in-circle test of the fourth point against the circle through the first three.
    /// </summary>
    private static int InCircle(NodeInfo p1, NodeInfo p2, NodeInfo p3, NodeInfo p4)
    {
      // Translates the points so that p1 is the origin, then expands the 3x3 determinant with rows
      // (dx, dy, dx²+dy²) for p2, p3 and p4 along p4's row. With p1 (0,0), p2 (1,0) and p3 (0,1),
      // p4 (1,1) gives 1 + 1 - 2 = 0 and returns 0; p4 (0.5,0.5) gives 0.5 + 0.5 - 0.5 = 0.5 and
      // returns 1.
      double originX = p1.GetCenterX();
      double originY = p1.GetCenterY();
      double dx2 = p2.GetCenterX() - originX;
      double dy2 = p2.GetCenterY() - originY;
      double sq2 = dx2 * dx2 + dy2 * dy2;
      double dx3 = p3.GetCenterX() - originX;
      double dy3 = p3.GetCenterY() - originY;
      double sq3 = dx3 * dx3 + dy3 * dy3;
      double cx = dy3 * sq2 - dy2 * sq3;
      double cy = dx2 * sq3 - dx3 * sq2;
      double cz = dy2 * dx3 - dx2 * dy3;
      double dx4 = p4.GetCenterX() - originX;
      double dy4 = p4.GetCenterY() - originY;
      double sq4 = dx4 * dx4 + dy4 * dy4;
      double det = cx * dx4 + cy * dy4 + cz * sq4;
      if (det != 0)
      {
        return det > 0 ? 1 : -1;
      }
      return 0;
    }

    /// <summary>
    /// Creates an initial triangulation by inserting the sorted points one after another.
    /// </summary>
    private static Edge CreateTriangulation(OverlapRemovalGraph data, NodeInfo[] points, IMapper<Edge, Edge> reverseEdges)
    {
      // With fewer than two points no edge is created, and null tells the caller to skip flipping.
      if (points.Length < 2)
      {
        return null;
      }
      LayoutGraph graph = data.GetGraph();
      NodeInfo first = points[0];
      NodeInfo last = points[1];
      Edge edge = graph.CreateEdge(first.GetNode(), last.GetNode(), null, RelativePosition.After, null, RelativePosition.After);
      Edge reverse = graph.CreateEdge(last.GetNode(), first.GetNode(), null, RelativePosition.After, null, RelativePosition.After);
      reverseEdges[edge] = reverse;
      reverseEdges[reverse] = edge;
      for (int i = 2; i < points.Length; i++)
      {
        // The sweep starts from the last out edge of the previously inserted point. The first loop
        // steps backward along the hull while the new point turns positively to the edge. The
        // second loop then links the start of each following face edge to the new point with a
        // pair of twins until the turn test fails.
        Edge hullEdge = last.GetNode().LastOutEdge;
        last = points[i];
        do
        {
          hullEdge = PreviousFaceEdge(hullEdge, reverseEdges);
        } while (IsPositiveTurnToEdge(last, hullEdge, data));
        do
        {
          Edge next = NextFaceEdge(hullEdge, reverseEdges);
          // toPoint is inserted after next in next.Source's out-edge list, so the face walks pass
          // through the new edge.
          Edge toPoint = graph.CreateEdge(next.Source, last.GetNode(), next, RelativePosition.After, null, RelativePosition.After);
          Edge fromPoint = graph.CreateEdge(last.GetNode(), next.Source, null, RelativePosition.After, null, RelativePosition.After);
          reverseEdges[toPoint] = fromPoint;
          reverseEdges[fromPoint] = toPoint;
          hullEdge = next;
        } while (IsPositiveTurnToEdge(last, hullEdge, data));
      }
      // This edge is passed to FlipEdges as the start of its outer-face walk.
      return graph.Edges.Last;
    }

    /// <summary>
    /// Takes the out edge that follows edge at edge.Source, wrapping to the first one, and returns
    /// its twin, which ends at edge.Source. NextFaceEdge reverses this step: it takes the twin's
    /// predecessor at edge.Target, wrapping to the last out edge.
    /// </summary>
    private static Edge PreviousFaceEdge(Edge edge, IMapper<Edge, Edge> reverseEdges)
    {
      Edge previous = edge.Next;
      if (previous == null)
      {
        previous = edge.Source.FirstOutEdge;
      }
      return reverseEdges[previous];
    }

    private static Edge NextFaceEdge(Edge edge, IMapper<Edge, Edge> reverseEdges)
    {
      Edge reverse = reverseEdges[edge];
      return reverse.Previous ?? reverse.Source.LastOutEdge;
    }

    /// <summary>
    /// Collinear points give an orientation of 0 and count as no positive turn.
    /// </summary>
    private static bool IsPositiveTurn(NodeInfo p1, NodeInfo p2, NodeInfo p3)
    {
      return GeometryUtilities.Orientation(p1.GetCenter(), p2.GetCenter(), p3.GetCenter()) > 0;
    }

    private static bool IsPositiveTurnToEdge(NodeInfo point, Edge edge, OverlapRemovalGraph data)
    {
      NodeInfo sourcePoint = data.GetNodeBuilder(edge.Source);
      NodeInfo targetPoint = data.GetNodeBuilder(edge.Target);
      return GeometryUtilities.Orientation(point.GetCenter(), sourcePoint.GetCenter(), targetPoint.GetCenter()) > 0;
    }

    /// <summary>
    /// Compares x first and then y. Equal positions return 0, so the stable sort keeps them in
    /// input order.
    /// </summary>
    private static int ComparePositions(NodeInfo p1, NodeInfo p2)
    {
      if (p1.GetCenterX() < p2.GetCenterX())
      {
        return -1;
      }
      if (p1.GetCenterX() > p2.GetCenterX())
      {
        return 1;
      }
      if (p1.GetCenterY() < p2.GetCenterY())
      {
        return -1;
      }
      if (p1.GetCenterY() > p2.GetCenterY())
      {
        return 1;
      }
      return 0;
    }
  }
}
