/*
 * Straightens runs of face edges in an orthogonal representation by moving angle units between
 * edges at their vertices. When an edge label map is given, leaves hanging off nodes with exactly
 * two unfixed non-leaf out-edges are first hidden. Their angles are folded into neighbouring
 * edges, and faces are rebuilt around a reference edge on the outer face. Each face is then walked
 * from a chosen start edge and cut into chains of edges that share one opposite face and whose
 * interior vertices have degree 4 or 6; StraightenChain spreads each chain's net bend onto its
 * ends or its interior angles. Afterwards the leaves are put back at insertion points found by
 * angle and labelled, the chain nodes' out-edge order is rebuilt, and faces are initialised again.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class s2Fp
  {
    /// <summary>
    /// Holds only static members; the private constructor keeps it from being instantiated.
    /// </summary>
    private s2Fp()
    {
    }
    /// <summary>
    /// Changes representation in place. A non-null edgeLabels also switches on leaf hiding, and
    /// fixedEdges may be null, in which case no edge counts as fixed.
    /// </summary>
    public static void l2FF(LayoutGraph graph, OrthogonalRepresentation representation, IMapper<Edge, bool> fixedEdges, IMapper<Edge, string> edgeLabels)
    {
      PlanarEmbedding embedding = representation.GetPlanarInformation();
      bool hideLeaves = edgeLabels != null;
      LayoutGraphHider hider = null;
      Edge referenceEdge = null;
      YList<Node> leaves = null;
      YList<Node> chainNodes = null;
      if (hideLeaves)
      {
        hider = new LayoutGraphHider(graph);
        // The endpoints of this edge are left out of the chain-node test below, so their leaves
        // stay in place; after hiding, this edge's face is set as the outer face again.
        referenceEdge = FindReferenceEdge(representation);
        leaves = new YList<Node>();
        chainNodes = new YList<Node>();
        foreach (Node node in graph.Nodes)
        {
          // A chain node here has more than two out-edges, exactly two of them to non-leaves, and
          // neither of those two is fixed; its other out-edges lead to leaves.
          if (referenceEdge.Source != node && referenceEdge.Target != node && IsChainNodeWithLeaves(node, fixedEdges))
          {
            chainNodes.Add(node);
            Edge firstEdge = node.FirstOutEdge;
            Edge firstChainEdge = null;
            foreach (Edge outEdge in node.OutEdges)
            {
              // Before the leaf is hidden, its angle is added to the cyclically next out-edge so
              // the node's angle total is kept; e.g. leaf angle 1 and next angle 2 leave 3 on the
              // next edge.
              if (outEdge.Target.OutDegree == 1)
              {
                leaves.Add(outEdge.Target);
                Edge nextEdge = embedding.GetCyclicNextOutEdge(outEdge);
                // When the next edge wraps round to the node's first out-edge, the angle goes to
                // the first non-leaf out-edge met so far instead.
                if (nextEdge == firstEdge)
                {
                  representation.SetAngle(firstChainEdge, representation.GetAngle(firstChainEdge) + representation.GetAngle(outEdge));
                }
                else
                {
                  representation.SetAngle(nextEdge, representation.GetAngle(nextEdge) + representation.GetAngle(outEdge));
                }
              }
              else if (firstChainEdge == null)
              {
                firstChainEdge = outEdge;
              }
            }
          }
        }
        // Faces are rebuilt only if something was hidden, and the outer face is found again
        // through the reference edge.
        if (leaves.tRP != 0)
        {
          hider.HideNodes(leaves);
          representation.InitFaces();
          representation.SetOuterFace(representation.GetFace(referenceEdge));
        }
      }
      // Each face is scanned once to count its edges and its degree-4 and degree-6 source
      // vertices, and to pick a start edge whose source degree is not 4.
      foreach (Face face in representation.Faces())
      {
        Edge startEdge = null;
        ILinkedItemEnumerable<Edge> faceEdges = face.GetEdges();
        int degreeFourCount = 0;
        int degreeSixCount = 0;
        int edgeCount = 0;
        int maxDegree = 0;
        foreach (Edge faceEdge in faceEdges)
        {
          if (faceEdge.Source.Degree == 4)
          {
            degreeFourCount++;
          }
          else if (faceEdge.Source.Degree == 6)
          {
            degreeSixCount++;
            // A degree-6 source is taken only while no start edge exists; any other degree that is
            // not 4 replaces the pick when it is higher than maxDegree, which a degree-6 pick sets
            // to 6.
            if (startEdge == null)
            {
              startEdge = faceEdge;
              maxDegree = 6;
            }
          }
          else if (faceEdge.Source.Degree > maxDegree)
          {
            startEdge = faceEdge;
            maxDegree = faceEdge.Source.Degree;
          }
          edgeCount++;
        }
        // && binds tighter than ||, so a face with a degree-6 source is always processed, and one
        // with degree-4 sources only when it has more than four edges; e.g. four edges with two
        // degree-4 sources are skipped, five are processed.
        if (edgeCount > 4 && degreeFourCount > 0 || degreeSixCount > 0)
        {
          Edge[] chain = new Edge[edgeCount];
          int chainLength = 0;
          int directionChange = 0;
          Face chainFace = null;
          // A fresh cursor is moved to startEdge when one exists; the edge the cursor holds after
          // the SXNh call seeds chainFace through its reverse edge.
          ICursor<Edge> cursor = face.GetEdges().GetCursor();
          if (startEdge != null)
          {
            while (cursor.Current != startEdge)
            {
              mXNt.QXNq<Edge>(cursor);
            }
          }
          mXNt.SXNh<Edge>(cursor);
          Edge previousEdge = cursor.Current;
          chainFace = representation.GetFace(representation.GetReverseEdge(previousEdge));
          mXNt.QXNq<Edge>(cursor);
          // Visits edgeCount edges from there and builds chains of consecutive edges whose reverse
          // edges lie in the same opposite face.
          for (int i = 0; i < edgeCount; i++)
          {
            Edge current = cursor.Current;
            int degree = current.Source.Degree;
            Face oppositeFace = representation.GetFace(representation.GetReverseEdge(current));
            bool isFixed = IsFixed(current, fixedEdges);
            // Angle 2 is straight, so angleDelta is the bend at the edge's source; angles 0 and 4
            // give a delta of magnitude 2, count as sharp and end any chain.
            int angleDelta = representation.GetAngle(current) - 2;
            bool isSharp = angleDelta < -1 || angleDelta > 1;
            // A change of opposite face, a fixed edge or a sharp angle closes the current chain
            // first; the non-short-circuit | gives the same result as || here.
            if (!(oppositeFace == chainFace) | isFixed || isSharp)
            {
              if (chainLength > 0)
              {
                StraightenChain(representation, chain, chainLength, directionChange, chainFace);
              }
              chainLength = 0;
              directionChange = 0;
              chainFace = oppositeFace;
            }
            // An edge joins when it is neither sharp nor fixed and either starts a new chain or
            // leaves a degree-4 or degree-6 vertex; otherwise the running chain is straightened
            // and reset.
            if (!isSharp && (chainLength == 0 || degree == 4 || degree == 6) && !isFixed)
            {
              if (chainLength > 0)
              {
                // The first edge's angle lies at the chain's start, so only interior bends add up;
                // e.g. interior angles 3 and 3 give directionChange +2.
                directionChange += angleDelta;
              }
              chain[chainLength++] = current;
            }
            else
            {
              if (chainLength > 0)
              {
                StraightenChain(representation, chain, chainLength, directionChange, chainFace);
              }
              chainLength = 0;
              directionChange = 0;
              chainFace = oppositeFace;
            }
            mXNt.QXNq<Edge>(cursor);
          }
          // A chain still open when the walk ends is straightened too, so chains never wrap past
          // the start edge.
          if (chainLength > 0)
          {
            StraightenChain(representation, chain, chainLength, directionChange, chainFace);
          }
        }
      }
      foreach (Node node in graph.Nodes)
      {
        if (node.Degree == 4)
        {
          Edge firstOutEdge = node.FirstOutEdge;
          Edge lastOutEdge = node.LastOutEdge;
          if (representation.GetFace(firstOutEdge) == representation.GetFace(lastOutEdge))
          {
            representation.SetAngle(firstOutEdge, 2);
            representation.SetAngle(lastOutEdge, 2);
          }
        }
      }
      // Leaves are restored only if some were hidden; the chain nodes' current out-edge lists are
      // copied first so each leaf can be spliced into them.
      if (hideLeaves && leaves.tRP != 0)
      {
        OutEdgeOrder order = new OutEdgeOrder();
        IMapper<Node, YList<Edge>> outEdgeLists = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Edge>>();
        foreach (Node chainNode in chainNodes)
        {
          YList<Edge> outEdges = LinkedItemEnumerableExtensions.ToYList<Edge>(chainNode.OutEdges);
          outEdgeLists[chainNode] = outEdges;
        }
        foreach (Node leaf in leaves)
        {
          hider.Unhide(leaf, true);
          Edge leafEdge = leaf.FirstInEdge;
          YList<Edge> outEdges = outEdgeLists[leafEdge.Source];
          // The leaf goes before the first out-edge with angle 2 or more, or else before the last
          // one with angle 1.
          ListCell<Edge> insertionCell = FindInsertionCell(representation, outEdges);
          outEdges.InsertBefore(leafEdge, insertionCell);
          Edge neighborEdge = insertionCell.Info;
          int angle = representation.GetAngle(neighborEdge);
          // The leaf takes one unit from the edge it now precedes, keeping the node's total: angle
          // 3 becomes 2 plus 1 for the leaf, while angle 1 stays 1 and the leaf gets 0, marked by
          // '>' and '<' on its two directions.
          if (angle == 1)
          {
            representation.SetAngle(neighborEdge, 1);
            representation.SetAngle(leafEdge, 0);
            edgeLabels[leafEdge] = ">";
            edgeLabels[embedding.GetReverse(leafEdge)] = "<";
          }
          else
          {
            representation.SetAngle(neighborEdge, angle - 1);
            representation.SetAngle(leafEdge, 1);
            edgeLabels[leafEdge] = string.Empty;
            edgeLabels[embedding.GetReverse(leafEdge)] = string.Empty;
          }
        }
        // Each chain node's out-edges are numbered in list order and sorted by that number, so the
        // node's edge order matches the spliced lists before faces are rebuilt.
        order.Index = W3.ArrayMappers.CreateEdgeMapper<int>(new int[graph.Edges.Count]);
        Comparison<Edge> comparison = order.Compare;
        foreach (Node chainNode in chainNodes)
        {
          YList<Edge> outEdges = outEdgeLists[chainNode];
          int index = 0;
          foreach (Edge outEdge in outEdges)
          {
            order.Index[outEdge] = index++;
          }
          chainNode.SortOutEdges(comparison);
        }
        representation.InitFaces();
        representation.SetOuterFace(representation.GetFace(referenceEdge));
      }
    }
    /// <summary>
    /// Spreads directionChange, the chain's net interior bend, over angles in face, the face beside
    /// the chain that the checked edges must lie in. Units go first to the first edge's source,
    /// then to the last edge's target, then to interior vertices, and every angle touched stays
    /// between 1 and 3.
    /// </summary>
    private static void StraightenChain(OrthogonalRepresentation representation, Edge[] chain, int chainLength, int directionChange, Face face)
    {
      // A single edge has no interior vertex, so its directionChange is always zero.
      if (chainLength <= 1)
      {
        return ;
      }
      Edge firstEdge = chain[0];
      Edge firstNext = representation.GetPlanarInformation().GetCyclicNextOutEdge(firstEdge);
      if (representation.GetFace(firstNext) == face)
      {
        // Each step moves one unit from firstEdge to firstNext and cancels one unit of negative
        // bend; e.g. directionChange -1 with angles 2 and 2 gives 1 and 3.
        while (directionChange < 0 && representation.GetAngle(firstEdge) > 1 && representation.GetAngle(firstNext) < 3)
        {
          directionChange++;
          representation.SetAngle(firstEdge, representation.GetAngle(firstEdge) - 1);
          representation.SetAngle(firstNext, representation.GetAngle(firstNext) + 1);
        }
        while (directionChange > 0 && representation.GetAngle(firstNext) > 1 && representation.GetAngle(firstEdge) < 3)
        {
          directionChange--;
          representation.SetAngle(firstEdge, representation.GetAngle(firstEdge) + 1);
          representation.SetAngle(firstNext, representation.GetAngle(firstNext) - 1);
        }
      }
      else
      {
        throw new InvalidOperationException("Wrong face");
      }
      Edge lastEdge = chain[chainLength - 1];
      Edge lastReverse = representation.GetReverseEdge(lastEdge);
      Edge lastNext = representation.GetPlanarInformation().GetCyclicNextOutEdge(lastReverse);
      // The end step is skipped when the out-edge after lastReverse is lastEdge itself.
      if (lastNext != lastEdge)
      {
        if (representation.GetFace(lastReverse) == face)
        {
          while (directionChange < 0 && representation.GetAngle(lastNext) > 1 && representation.GetAngle(lastReverse) < 3)
          {
            directionChange++;
            representation.SetAngle(lastNext, representation.GetAngle(lastNext) - 1);
            representation.SetAngle(lastReverse, representation.GetAngle(lastReverse) + 1);
          }
          while (directionChange > 0 && representation.GetAngle(lastReverse) > 1 && representation.GetAngle(lastNext) < 3)
          {
            directionChange--;
            representation.SetAngle(lastNext, representation.GetAngle(lastNext) + 1);
            representation.SetAngle(lastReverse, representation.GetAngle(lastReverse) - 1);
          }
        }
        else
        {
          throw new InvalidOperationException("Wrong face");
        }
      }
      // Remaining bend is paid at interior vertices: negative bend sets the angle to 1; positive
      // bend sets 3, but only at degree-4 sources or where the angle is already 3; anything else
      // becomes 2.
      for (int i = 1; i < chainLength; i++)
      {
        Node source = chain[i].Source;
        Edge edge = chain[i];
        Edge nextEdge = representation.GetPlanarInformation().GetCyclicNextOutEdge(edge);
        if (representation.GetFace(nextEdge) != face)
        {
          throw new InvalidOperationException("Wrong face!");
        }
        int angle = representation.GetAngle(edge);
        int targetAngle;
        if (directionChange < 0)
        {
          directionChange++;
          targetAngle = 1;
        }
        else if (directionChange > 0)
        {
          if (source.Degree == 4 || angle == 3)
          {
            directionChange--;
            targetAngle = 3;
          }
          else
          {
            targetAngle = 2;
          }
        }
        else
        {
          targetAngle = 2;
        }
        // The difference is taken from the next out-edge in face, keeping the vertex total; e.g.
        // angle 3 with target 2 and next angle 1 gives 2 and 2.
        int difference = targetAngle - angle;
        if (difference != 0)
        {
          int nextAngle = representation.GetAngle(nextEdge);
          if (nextAngle - difference >= 1 && nextAngle - difference < 4)
          {
            representation.SetAngle(nextEdge, nextAngle - difference);
            representation.SetAngle(edge, angle + difference);
          }
          else if (source.Degree == 6)
          {
            // A degree-6 vertex may take the difference from the out-edge after that one instead.
            nextEdge = representation.GetPlanarInformation().GetCyclicNextOutEdge(nextEdge);
            if (representation.GetFace(nextEdge) != face)
            {
              throw new InvalidOperationException("Wrong face!");
            }
            nextAngle = representation.GetAngle(nextEdge);
            if (nextAngle - difference >= 1 && nextAngle - difference < 4)
            {
              representation.SetAngle(nextEdge, nextAngle - difference);
              representation.SetAngle(edge, angle + difference);
            }
            else
            {
              throw new InvalidOperationException("Could not assign new angle!");
            }
          }
          else
          {
            throw new InvalidOperationException("Incompatible degree!");
          }
        }
      }
      // Bend that neither the ends nor the interior vertices could absorb raises an error.
      if (directionChange != 0)
      {
        throw new InvalidOperationException("Could not compensate directions changes.");
      }
    }
    /// <summary>
    /// Picks an outer-face edge whose endpoints both have a degree other than 2, and falls back to
    /// the face's first edge.
    /// </summary>
    private static Edge FindReferenceEdge(OrthogonalRepresentation representation)
    {
      Face outerFace = representation.GetOuterFace();
      foreach (Edge edge in outerFace.GetEdges())
      {
        if (edge.Source.Degree != 2 && edge.Target.Degree != 2)
        {
          return edge;
        }
      }
      return outerFace.GetEdges().First;
    }
    private static YList<Edge> GetNonLeafOutEdges(Node node)
    {
      YList<Edge> yList = new YList<Edge>();
      foreach (Edge outEdge in node.OutEdges)
      {
        if (!IsLeaf(outEdge.Target))
        {
          yList.Add(outEdge);
        }
      }
      return yList;
    }
    /// <summary>
    /// A leaf is any node with exactly one out-edge.
    /// </summary>
    private static bool IsLeaf(Node node)
    {
      return node.OutDegree == 1;
    }
    private static bool IsChainNodeWithLeaves(Node node, IMapper<Edge, bool> fixedEdges)
    {
      if (node.OutDegree <= 2)
      {
        return false;
      }
      YList<Edge> yList = GetNonLeafOutEdges(node);
      return yList.Count == 2 && !IsFixed(yList.First, fixedEdges) && !IsFixed(yList.Last, fixedEdges);
    }
    /// <summary>
    /// A null map means no edge is fixed.
    /// </summary>
    private static bool IsFixed(Edge edge, IMapper<Edge, bool> fixedEdges)
    {
      return fixedEdges != null && fixedEdges[edge];
    }

    /// <summary>
    /// Returns the first cell whose edge angle is 2 or more; failing that, the last cell with angle
    /// 1, or null when none has angle 1 or more.
    /// </summary>
    private static ListCell<Edge> FindInsertionCell(OrthogonalRepresentation representation, YList<Edge> outEdges)
    {
      ListCell<Edge> listCell = null;
      for (ListCell<Edge> listCell2 = outEdges.FirstCell; listCell2 != null; listCell2 = listCell2.Next)
      {
        Edge info = listCell2.Info;
        int num = representation.GetAngle(info);
        if (num >= 2)
        {
          return listCell2;
        }
        if (num == 1)
        {
          listCell = listCell2;
        }
      }
      return listCell;
    }
    /// <summary>
    /// Orders edges by the positions stored in Index, which must be filled before Compare is used.
    /// </summary>
    private sealed class OutEdgeOrder
    {
      public IMapper<Edge, int> Index;
      public OutEdgeOrder()
      {
      }
      internal int Compare(Edge x, Edge y)
      {
        return W3.IEnumerableExtensions.Compare(Index[x], Index[y]);
      }
    }
  }
}
