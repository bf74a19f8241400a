/*
 * Maintains a planarized layout graph: a planar embedding in which every directed edge has a
 * reverse and a face, and in which original edges may be replaced by paths of segments through
 * dummy or crossing nodes. Edges enter the embedding through SplitFace, InsertBridgeEdge,
 * InsertPendantEdge or AddEdgeToFace, are split by InsertDummyNode or SubdivideEdge, and are
 * joined again by RemoveCrossing. The recovery maps record, for every split original, its ordered
 * segment path and, for each segment, the original it stands for. Registered listeners are told of
 * every split, merge, insertion and removal. RestoreOriginalEdges finally puts the originals back,
 * with bends taken from their paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal partial class PlanarizationInfo : PlanarEmbedding
    {
      /// <summary>
      /// Path list for each split original edge. The original and each of its segments point to the
      /// same list instance, so any of them leads to the ordered segments from the original's
      /// source to its target.
      /// </summary>
      private readonly IMapper<Edge, YList<Edge>> edgePaths;
      /// <summary>
      /// Maps each segment to the original edge it represents. GetOriginalEdge falls back to the
      /// edge itself when there is no entry.
      /// </summary>
      private readonly IMapper<Edge, Edge> segmentToEdge;
      /// <summary>
      /// Original edges that are currently replaced by a segment path. RestoreOriginalEdges,
      /// CheckConsistency and PrintRecoveryInfo iterate this list.
      /// </summary>
      private readonly YList<Edge> splitEdges;
      /// <summary>
      /// Holds each split edge's cell in splitEdges so it can be unlinked without a search; a null
      /// entry means the edge is not split. It is not readonly because RestoreOriginalEdges swaps
      /// in a new mapper.
      /// </summary>
      private IMapper<Edge, ListCell<Edge>> splitEdgeCells;
      /// <summary>
      /// Filled lazily by GetNodeInfo, so a node that was never set reads as kind 0, which IsNormal
      /// treats as normal.
      /// </summary>
      private readonly IMapper<Node, NodeInfo> nodeInfos;
      /// <summary>
      /// Notified in registration order by the Fire methods. The same listener can be added more
      /// than once.
      /// </summary>
      private readonly List<IEdgeChangeListener> listeners;
      private EdgeCrossingBendCosts weightProvider;

      /// <summary>
      /// Every edge present at construction is flagged original; edges created later stay
      /// non-original unless MarkOriginal is called. nodeInfos, edgePaths and segmentToEdge are
      /// graph data maps released in Dispose, while splitEdgeCells is a standalone mapper.
      /// </summary>
      public PlanarizationInfo(LayoutGraph graph):base(graph)
      {
        this.nodeInfos = graph.CreateNodeDataMap<NodeInfo>();
        this.edgePaths = graph.CreateEdgeDataMap<YList<Edge>>();
        this.segmentToEdge = graph.CreateEdgeDataMap<Edge>();
        this.splitEdgeCells = zaldaNia.Utils.Mappers.CreateMapper<Edge, ListCell<Edge>>();
        this.listeners = new List<IEdgeChangeListener>();
        this.splitEdges = new YList<Edge>();
        foreach (Edge edge in graph.Edges)
          this.GetEdgeInfo(edge).SetOriginal(true);
      }

      [SpecialName]
      public EdgeCrossingBendCosts GetWeightProvider() => this.weightProvider;

      /// <summary>
      /// A non-null provider is also registered as a listener, so it hears about splits, merges and
      /// insertions. Passing null clears the field but leaves an earlier provider registered.
      /// Setting the same provider twice registers it twice.
      /// </summary>
      [SpecialName]
      public void SetWeightProvider(EdgeCrossingBendCosts provider)
      {
        this.weightProvider = provider;
        if (provider != null)
          this.AddListener(provider);
      }

      /// <summary>
      /// Without a provider every edge weighs 1. Otherwise the provider's value is converted to int
      /// by a cast.
      /// </summary>
      public int GetPrimaryWeight(Edge edge) => this.weightProvider != null ? (int) this.weightProvider.k2uz(edge) : 1;

      public int GetSecondaryWeight(Edge edge) => this.weightProvider != null ? (int) this.weightProvider.C2Rd(edge) : 1;

      /// <summary>
      /// Releases the graph data maps and drops the split bookkeeping. The listeners list is not
      /// cleared.
      /// </summary>
      public override void Dispose()
      {
        base.Dispose();
        this.graph.DisposeDataMap<YList<Edge>>(this.edgePaths);
        this.graph.DisposeDataMap<Edge>(this.segmentToEdge);
        this.graph.DisposeDataMap<NodeInfo>(this.nodeInfos);
        this.weightProvider = null;
        this.splitEdges.Clear();
        this.splitEdgeCells = null;
      }

      /// <summary>
      /// Kinds used here are 0 for normal, 1 for crossing and 2 for dummy, matching the Is and Mark
      /// helpers below.
      /// </summary>
      public void SetNodeKind(Node node, int kind)
      {
        this.GetNodeInfo(node).SetKind(kind);
      }

      public int GetNodeKind(Node node) => this.GetNodeInfo(node).GetKind();

      public bool IsCrossing(Node node) => this.GetNodeKind(node) == 1;

      public void MarkCrossing(Node node) => this.SetNodeKind(node, 1);

      public void MarkDummy(Node node) => this.SetNodeKind(node, 2);

      public bool IsDummy(Node node) => this.GetNodeKind(node) == 2;

      public bool IsNormal(Node node) => this.GetNodeKind(node) == 0;

      public void MarkNormal(Node node) => this.SetNodeKind(node, 0);

      /// <summary>
      /// Scans every node, so the cost grows with the node count, not with the number of crossings.
      /// </summary>
      public int CountCrossings()
      {
        int count = 0;
        foreach (Node node in this.graph.Nodes)
        {
          if (this.IsCrossing(node))
            ++count;
        }
        return count;
      }

      /// <summary>
      /// With null start and stop, SplitFace searches the face boundary for them itself.
      /// </summary>
      public Face[] SplitFace(Face face, Edge edge) => this.SplitFace(face, edge, null, null);

      /// <summary>
      /// Splits face by inserting edge, plus a newly created reverse, between two points on its
      /// boundary. start is the boundary edge ending where the new chord begins and stop the one
      /// ending where it ends. Edges after start up to stop form the first face, which is closed by
      /// one direction of the chord. Edges after stop back to start form the second face, closed by
      /// the other direction.
      /// </summary>
      public Face[] SplitFace(
        Face face,
        Edge edge,
        Edge start,
        Edge stop)
      {
        // A caller-supplied start or stop must already lie on face, otherwise the face assignment
        // is inconsistent and this throws.
        if (start != null && this.GetFace(start) != face)
          throw new Exception("Fatal Error in edge to face assignment!");
        if (stop != null && this.GetFace(stop) != face)
          throw new Exception("Fatal Error in edge to face assignment!");
        // A dummy node touched by an inserted edge becomes a crossing, because another edge now
        // passes through it.
        if (this.IsDummy(edge.Source))
          this.MarkCrossing(edge.Source);
        if (this.IsDummy(edge.Target))
          this.MarkCrossing(edge.Target);
        this.faces.Remove(face);
        // Without a given start, calls mXNt.QXNq on the cursor until its current edge ends at
        // edge.Source.
        ICursor<Edge> cursor = face.GetEdges().GetCursor();
        if (start == null)
        {
          while (cursor.Ok && cursor.Current.Target != edge.Source)
            mXNt.QXNq<Edge>(cursor);
          start = cursor.Current;
        }
        // The search for stop continues from where start was found, so stop is the first later
        // boundary edge ending at edge.Target.
        if (stop == null)
        {
          while (cursor.Ok && cursor.Current.Target != edge.Target)
            mXNt.QXNq<Edge>(cursor);
          stop = cursor.Current;
        }
        Edge reverse = this.CreateReverseEdge(edge);
        Face[] result = new Face[2];
        Face firstFace = new Face();
        Face secondFace = new Face();
        Edge firstEdge;
        Edge secondEdge;
        // The chord closing the first face must leave from stop's target. Normally start ends at
        // edge.Source and stop at edge.Target, so the reverse closes the first face (else branch).
        // When start already ends at edge.Target, the roles swap.
        if (start.Target == edge.Target)
        {
          firstEdge = edge;
          secondEdge = reverse;
        }
        else
        {
          firstEdge = reverse;
          secondEdge = edge;
        }
        this.GetEdgeInfo(firstEdge).SetFace(firstFace);
        this.GetEdgeInfo(secondEdge).SetFace(secondFace);
        // Rewinds the cursor and skips to the edge after start. The first face collects everything
        // up to stop, then stop, then its closing chord.
        cursor.ToFirst();
        while (cursor.Ok && cursor.Current != start)
          mXNt.QXNq<Edge>(cursor);
        mXNt.QXNq<Edge>(cursor);
        while (cursor.Ok && cursor.Current != stop)
        {
          this.GetEdgeInfo(cursor.Current).SetFace(firstFace);
          firstFace.Append(cursor.Current);
          mXNt.QXNq<Edge>(cursor);
        }
        this.GetEdgeInfo(stop).SetFace(firstFace);
        firstFace.Append(stop);
        firstFace.Append(firstEdge);
        this.faces.Add(firstFace);
        result[0] = firstFace;
        // The second face takes the edges after stop up to start, then start and its closing
        // chord.
        mXNt.QXNq<Edge>(cursor);
        while (cursor.Ok && cursor.Current != start)
        {
          this.GetEdgeInfo(cursor.Current).SetFace(secondFace);
          secondFace.Append(cursor.Current);
          mXNt.QXNq<Edge>(cursor);
        }
        this.GetEdgeInfo(start).SetFace(secondFace);
        secondFace.Append(start);
        secondFace.Append(secondEdge);
        this.faces.Add(secondFace);
        result[1] = secondFace;
        // If the split face was the outer face, the piece with more boundary edges becomes the new
        // outer face.
        if (this.GetOuterFace() == face)
          this.SetOuterFace(PlanarizationInfo.GetLargerFace(firstFace, secondFace));
        // Reorders the adjacency so it matches the new faces. firstEdge leaves stop's target, so
        // it is placed right after stop's reverse, which leaves the same node; secondEdge likewise
        // follows start's reverse.
        this.graph.ChangeEdge(firstEdge, firstEdge.Source, firstEdge.Target, this.GetReverse(stop), RelativePosition.After, null, RelativePosition.Before);
        this.graph.ChangeEdge(secondEdge, secondEdge.Source, secondEdge.Target, this.GetReverse(start), RelativePosition.After, null, RelativePosition.Before);
        Face[] oldFaces = new Face[1]{ face };
        Face[] newFaces = new Face[2]
        {
          firstFace,
          secondFace
        };
        // An original edge inserted whole is no longer represented by a path, so it leaves
        // splitEdges.
        if (this.GetEdgeInfo(edge).IsOriginal())
        {
          ListCell<Edge> cell = this.splitEdgeCells[edge];
          if (cell != null)
          {
            this.splitEdges.RemoveCell(cell);
            this.splitEdgeCells[edge] = null;
          }
        }
        // Listeners are notified only after faces, outer face and adjacency are all updated.
        this.FireEdgeInserted(edge, oldFaces, newFaces);
        return result;
      }

      /// <summary>
      /// Compares boundary edge counts; ties go to the second face. For example, 4 and 4 return
      /// second, while 6 and 3 return first.
      /// </summary>
      private static Face GetLargerFace(Face first, Face second) => first.GetEdges().Count <= second.GetEdges().Count ? second : first;

      /// <summary>
      /// Inserts edge as a pendant at its source. The new reverse always gets a face of its own.
      /// edge itself either joins the face of neighbor or, with no neighbor, also gets its own new
      /// face.
      /// </summary>
      public void InsertPendantEdge(Edge neighbor, Edge edge)
      {
        // With no neighbor given at a source of degree above 2, one is chosen from the source's
        // other out-edges. It is the first one met, unless some out-edge borders a one-edge face;
        // then the last such edge wins. The recursive call has a neighbor and so goes straight to
        // the else branch.
        if (neighbor == null && edge.Source.Degree > 2)
        {
          Edge candidate = null;
          foreach (Edge outEdge in edge.Source.OutEdges)
          {
            if (edge != outEdge)
            {
              if (candidate == null)
                candidate = outEdge;
              if (this.GetFace(outEdge).GetEdges().Count == 1)
                candidate = outEdge;
            }
          }
          this.InsertPendantEdge(candidate, edge);
        }
        else
        {
          Face newFace = new Face();
          Edge reverse = this.CreateReverseEdge(edge);
          newFace.Append(reverse);
          this.faces.Add(newFace);
          this.GetEdgeInfo(reverse).SetFace(newFace);
          if (neighbor != null)
          {
            Face neighborFace = this.GetFace(neighbor);
            // Replace with neighbor as the last argument keeps neighbor in place and puts edge in
            // front of it in neighborFace.
            neighborFace.Replace(neighbor, edge, neighbor);
            this.GetEdgeInfo(edge).SetFace(neighborFace);
            Face[] oldFaces = new Face[1]{ neighborFace };
            Face[] newFaces = new Face[2]{ newFace, neighborFace };
            this.FireEdgeInserted(edge, oldFaces, newFaces);
          }
          else
          {
            // Without a neighbor nothing existing is split, so oldFaces is empty and both new
            // faces are reported.
            Face otherFace = new Face();
            this.faces.Add(otherFace);
            this.GetEdgeInfo(edge).SetFace(otherFace);
            otherFace.Append(edge);
            Face[] oldFaces = new Face[0];
            Face[] newFaces = new Face[2]{ newFace, otherFace };
            this.FireEdgeInserted(edge, oldFaces, newFaces);
          }
        }
      }

      /// <summary>
      /// Inserts edge between two separate boundary parts, merging the faces at its source and
      /// target into one new face. That face starts with the reverse, walks the source-side face,
      /// crosses with edge, and then walks the target-side face. start and stop choose where the
      /// walk enters each side; null means use the endpoint's first out-edge, or nothing if the
      /// endpoint has degree 2.
      /// </summary>
      public Face InsertBridgeEdge(Edge edge, Edge start, Edge stop)
      {
        Face face = new Face();
        Face startFace = null;
        Face stopFace = null;
        ICursor<Edge> startCursor = null;
        ICursor<Edge> stopCursor = null;
        Node source = edge.Source;
        Node target = edge.Target;
        Edge reverse = this.CreateReverseEdge(edge);
        if (start == null)
        {
          // An endpoint of degree 2 contributes no other face, so the new face is just reverse
          // followed by edge.
          if (source.Degree == 2)
          {
            face.Append(reverse);
            this.GetEdgeInfo(reverse).SetFace(face);
            face.Append(edge);
            this.GetEdgeInfo(edge).SetFace(face);
          }
          else
          {
            face.Append(reverse);
            this.GetEdgeInfo(reverse).SetFace(face);
            // Without start, the face of the source's first out-edge is absorbed whole, from that
            // edge around back to it. If that first out-edge is edge itself, there is no
            // neighbouring face to absorb and this throws.
            Edge first = source.FirstOutEdge;
            if (first == edge)
              throw new Exception("Bridge Face failed !");
            startFace = this.GetFace(first);
            this.faces.Remove(startFace);
            startCursor = startFace.GetEdges().GetCursor();
            while (startCursor.Ok && startCursor.Current != first)
              mXNt.QXNq<Edge>(startCursor);
            Edge current = startCursor.Current;
            face.Append(current);
            this.GetEdgeInfo(current).SetFace(face);
            mXNt.QXNq<Edge>(startCursor);
            while (startCursor.Ok && startCursor.Current != current)
            {
              face.Append(startCursor.Current);
              this.GetEdgeInfo(startCursor.Current).SetFace(face);
              mXNt.QXNq<Edge>(startCursor);
            }
            face.Append(edge);
            this.GetEdgeInfo(edge).SetFace(face);
            if (this.GetOuterFace() == startFace)
              this.SetOuterFace(face);
          }
        }
        else
        {
          // With start given, startFace is absorbed beginning just after start and ending with
          // start, so edge follows directly after start in the new face.
          face.Append(reverse);
          this.GetEdgeInfo(reverse).SetFace(face);
          startFace = this.GetFace(start);
          this.faces.Remove(startFace);
          startCursor = startFace.GetEdges().GetCursor();
          while (startCursor.Ok && startCursor.Current != start)
            mXNt.QXNq<Edge>(startCursor);
          mXNt.QXNq<Edge>(startCursor);
          while (startCursor.Ok && startCursor.Current != start)
          {
            Edge current = startCursor.Current;
            face.Append(current);
            this.GetEdgeInfo(current).SetFace(face);
            mXNt.QXNq<Edge>(startCursor);
          }
          face.Append(start);
          this.GetEdgeInfo(start).SetFace(face);
          face.Append(edge);
          this.GetEdgeInfo(edge).SetFace(face);
          if (this.GetOuterFace() == startFace)
            this.SetOuterFace(face);
        }
        // The target side mirrors the source side; with no stop and target degree 2, nothing is
        // added after edge.
        if (stop == null)
        {
          if (target.Degree != 2)
          {
            Edge first = target.FirstOutEdge;
            // The target's first out-edge must be an existing edge, not the newly created reverse,
            // otherwise this throws.
            if (first == reverse)
              throw new Exception("Error in bridge Face !");
            stopFace = this.GetFace(first);
            this.faces.Remove(stopFace);
            stopCursor = stopFace.GetEdges().GetCursor();
            while (stopCursor.Ok && stopCursor.Current != first)
              mXNt.QXNq<Edge>(stopCursor);
            Edge current = stopCursor.Current;
            face.Append(current);
            this.GetEdgeInfo(current).SetFace(face);
            mXNt.QXNq<Edge>(stopCursor);
            while (stopCursor.Ok && stopCursor.Current != current)
            {
              face.Append(stopCursor.Current);
              this.GetEdgeInfo(stopCursor.Current).SetFace(face);
              mXNt.QXNq<Edge>(stopCursor);
            }
            if (this.GetOuterFace() == stopFace)
              this.SetOuterFace(face);
          }
        }
        else
        {
          stopFace = this.GetFace(stop);
          this.faces.Remove(stopFace);
          stopCursor = stopFace.GetEdges().GetCursor();
          while (stopCursor.Ok && stopCursor.Current != stop)
            mXNt.QXNq<Edge>(stopCursor);
          mXNt.QXNq<Edge>(stopCursor);
          while (stopCursor.Ok && stopCursor.Current != stop)
          {
            Edge current = stopCursor.Current;
            face.Append(current);
            this.GetEdgeInfo(current).SetFace(face);
            mXNt.QXNq<Edge>(stopCursor);
          }
          face.Append(stop);
          this.GetEdgeInfo(stop).SetFace(face);
        }
        this.faces.Add(face);
        if (this.GetOuterFace() == stopFace)
          this.SetOuterFace(face);
        // Adjacency is only reordered for a given start or stop: edge goes after start's reverse
        // at the source, and edge's reverse after stop's reverse at the target.
        if (start != null)
          this.graph.ChangeEdge(edge, edge.Source, edge.Target, this.GetReverse(start), RelativePosition.After, null, RelativePosition.Before);
        if (stop != null)
        {
          Edge reversed = this.GetReverse(edge);
          this.graph.ChangeEdge(reversed, reversed.Source, reversed.Target, this.GetReverse(stop), RelativePosition.After, null, RelativePosition.Before);
        }
        // oldFaces lists the zero, one or two faces that were absorbed, in start then stop order.
        Face[] newFaces = new Face[1]{ face };
        List<Face> faceList = new List<Face>(2);
        if (startFace != null)
          faceList.Add(startFace);
        if (stopFace != null)
          faceList.Add(stopFace);
        Face[] oldFaces = new Face[faceList.Count];
        CollectionOps.si<Face>(faceList, oldFaces);
        // An original edge inserted whole is no longer split, so it leaves splitEdges, as in
        // SplitFace.
        if (this.GetEdgeInfo(edge).IsOriginal())
        {
          ListCell<Edge> cell = this.splitEdgeCells[edge];
          if (cell != null)
          {
            this.splitEdges.RemoveCell(cell);
            this.splitEdgeCells[edge] = null;
          }
        }
        this.FireEdgeInserted(edge, oldFaces, newFaces);
        return face;
      }

      public Face InsertBridgeEdge(Edge edge) => this.InsertBridgeEdge(edge, null, null);

      /// <summary>
      /// Removes edge and its reverse from the embedding and hides both from the graph. If the two
      /// directions border different faces, those faces merge into one; if they border the same
      /// face, that face splits into up to two.
      /// </summary>
      public void RemoveEdge(Edge edge)
      {
        Edge reverse = this.GetReverse(edge);
        if (this.GetFace(edge) != this.GetFace(reverse))
        {
          Face face = this.GetFace(edge);
          Face reverseFace = this.GetFace(reverse);
          Face mergedFace = new Face();
          Face[] oldFaces = new Face[2]
          {
            face,
            reverseFace
          };
          Face[] newFaces = new Face[1]{ mergedFace };
          ILinkedItemEnumerable<Edge> edges = face.GetEdges();
          ICursor<Edge> cursor = reverseFace.GetEdges().GetCursor();
          this.faces.Remove(face);
          this.faces.Remove(reverseFace);
          // The merged face keeps face's edges in order, except that edge is replaced by the run
          // of reverseFace edges that follows reverse, up to but not including reverse.
          foreach (Edge current in edges)
          {
            if (current != edge)
            {
              mergedFace.Append(current);
              this.GetEdgeInfo(current).SetFace(mergedFace);
              continue;
            }
            while (cursor.Current != reverse)
              mXNt.QXNq<Edge>(cursor);
            mXNt.QXNq<Edge>(cursor);
            while (cursor.Current != reverse)
            {
              mergedFace.Append(cursor.Current);
              this.GetEdgeInfo(cursor.Current).SetFace(mergedFace);
              mXNt.QXNq<Edge>(cursor);
            }
          }
          // Both directions are hidden only after the faces are rebuilt; listeners then get the
          // old two faces and the merged one.
          this.HideEdge(edge);
          this.HideEdge(reverse);
          this.faces.Add(mergedFace);
          if (face == this.GetOuterFace() || reverseFace == this.GetOuterFace())
            this.SetOuterFace(mergedFace);
          this.FireEdgeRemoved(edge, oldFaces, newFaces);
        }
        else
        {
          // Both directions on one face: the walk between edge and reverse forms one part, and the
          // walk between reverse and edge forms the other.
          Face face = this.GetFace(edge);
          Face firstFace = new Face();
          Face secondFace = new Face();
          Face[] oldFaces = new Face[1]{ face };
          Face[] newFaces = new Face[2]{ firstFace, secondFace };
          this.faces.Remove(face);
          ICursor<Edge> cursor = face.GetEdges().GetCursor();
          while (cursor.Current != edge)
            mXNt.QXNq<Edge>(cursor);
          mXNt.QXNq<Edge>(cursor);
          while (cursor.Current != reverse)
          {
            firstFace.Append(cursor.Current);
            this.GetEdgeInfo(cursor.Current).SetFace(firstFace);
            mXNt.QXNq<Edge>(cursor);
          }
          mXNt.QXNq<Edge>(cursor);
          while (cursor.Current != edge)
          {
            secondFace.Append(cursor.Current);
            this.GetEdgeInfo(cursor.Current).SetFace(secondFace);
            mXNt.QXNq<Edge>(cursor);
          }
          // An empty part is dropped, for example when reverse directly follows edge. If the old
          // face was outer and both parts survive, the second part ends up outer because it is set
          // last.
          if (firstFace.GetEdges().Count > 0)
          {
            if (face == this.GetOuterFace())
              this.SetOuterFace(firstFace);
            this.faces.Add(firstFace);
          }
          if (secondFace.GetEdges().Count > 0)
          {
            if (face == this.GetOuterFace())
              this.SetOuterFace(secondFace);
            this.faces.Add(secondFace);
          }
          // When both parts are empty, the pair formed a face on its own, so the first remaining
          // face becomes outer.
          if (firstFace.GetEdges().Count == 0 && secondFace.GetEdges().Count == 0)
            this.SetOuterFace(this.GetFaces().First);
          this.HideEdge(edge);
          this.HideEdge(reverse);
          this.FireEdgeRemoved(edge, oldFaces, newFaces);
        }
      }

      /// <summary>
      /// Creates the reverse and inserts the pair into face, with the direction pointing into node
      /// first. No listener is notified and no recovery info is changed.
      /// </summary>
      public void AddEdgeToFace(Edge edge, Node node, Face face)
      {
        Edge reverse = this.CreateReverseEdge(edge);
        if (edge.Target.Equals((object) node))
          face.InsertPair(edge, reverse);
        else
          face.InsertPair(reverse, edge);
        this.GetEdgeInfo(edge).SetFace(face);
        this.GetEdgeInfo(reverse).SetFace(face);
      }

      /// <summary>
      /// Splits edge u→v at a new dummy node d into u→d and d→v, and its reverse v→u into v→d and
      /// d→u. Returns d. The original and its reverse are hidden afterwards.
      /// </summary>
      public Node InsertDummyNode(Edge edge)
      {
        Edge reverse = this.GetReverse(edge);
        Node source = edge.Source;
        Node target = edge.Target;
        Node dummy = this.graph.CreateNode((Node) null, (RectD?) null);
        this.MarkDummy(dummy);
        // Each segment is created next to edge (or reverse) at the old endpoint, so the adjacency
        // order around u and v stays as before.
        Edge firstSegment = this.graph.CreateEdge(source, dummy, edge, RelativePosition.Before, null, RelativePosition.After);
        // Forward segments are always non-temporary and reverse segments temporary, regardless of
        // edge's own flag; SubdivideEdge, by contrast, copies that flag.
        this.GetEdgeInfo(firstSegment).SetTemporary(false);
        Edge secondSegment = this.graph.CreateEdge(dummy, target, null, RelativePosition.After, edge, RelativePosition.Before);
        this.GetEdgeInfo(secondSegment).SetTemporary(false);
        Edge firstReverseSegment = this.graph.CreateEdge(target, dummy, reverse, RelativePosition.Before, null, RelativePosition.After);
        this.GetEdgeInfo(firstReverseSegment).SetTemporary(true);
        Edge secondReverseSegment = this.graph.CreateEdge(dummy, source, null, RelativePosition.After, reverse, RelativePosition.Before);
        this.GetEdgeInfo(secondReverseSegment).SetTemporary(true);
        YList<Edge> segments = new YList<Edge>();
        segments.Add(firstSegment);
        segments.Add(secondSegment);
        // Records the two forward segments as the path of edge, or splices them into the existing
        // path if edge is itself a segment.
        this.UpdateRecoveryInfo(edge, segments, u2en.u2eK);
        Face face = this.GetFace(edge);
        Face reverseFace = this.GetFace(reverse);
        this.GetEdgeInfo(firstSegment).SetFace(face);
        this.GetEdgeInfo(secondSegment).SetFace(face);
        this.GetEdgeInfo(firstReverseSegment).SetFace(reverseFace);
        this.GetEdgeInfo(secondReverseSegment).SetFace(reverseFace);
        // Each face replaces the old direction with its two segments in walking order.
        face.Replace(edge, firstSegment, secondSegment);
        reverseFace.Replace(reverse, firstReverseSegment, secondReverseSegment);
        // Pairs opposite directions: u→d with d→u, and d→v with v→d.
        this.SetReverse(firstSegment, secondReverseSegment);
        this.SetReverse(secondSegment, firstReverseSegment);
        // Listeners are told about the split while edge is still in the graph; it is hidden only
        // afterwards.
        this.FireEdgeSplit(edge, segments.ToArray());
        this.HideEdge(edge);
        this.HideEdge(reverse);
        return dummy;
      }

      /// <summary>
      /// Replaces edge by a path through count new dummy nodes and returns the forward segments.
      /// count must be at least 1, since dummies[0] and dummies[count - 1] are used. With count 2,
      /// u→v becomes u→d0, d0→d1, d1→v, and the reverses run v→d1, d1→d0, d0→u.
      /// </summary>
      public YList<Edge> SubdivideEdge(Edge edge, int count)
      {
        Edge reverse = this.GetReverse(edge);
        Node source = edge.Source;
        Node target = edge.Target;
        Face face = this.GetFace(edge);
        Face reverseFace = this.GetFace(reverse);
        Node[] dummies = new Node[count];
        Node[] pathNodes = new Node[count + 2];
        // If edge is temporary, its reverse is the recorded direction: recovery info follows the
        // reverse, and the temporary flags of the new segments are swapped accordingly.
        bool reversed = this.IsTemporary(edge);
        pathNodes[0] = source;
        pathNodes[count + 1] = target;
        for (int i = 0; i < count; ++i)
        {
          dummies[i] = this.graph.CreateNode((Node) null, (RectD?) null);
          pathNodes[i + 1] = dummies[i];
          this.MarkDummy(dummies[i]);
        }
        YList<Edge> segments = new YList<Edge>();
        YList<Edge> reverseSegments = new YList<Edge>();
        Edge firstSegment = this.graph.CreateEdge(source, dummies[0], edge, RelativePosition.Before, null, RelativePosition.After);
        segments.AddLast(firstSegment);
        Edge firstReverseSegment = this.graph.CreateEdge(dummies[0], source, null, RelativePosition.After, reverse, RelativePosition.Before);
        // Reverse segments are prepended, so that list runs from target back to source.
        reverseSegments.AddFirst(firstReverseSegment);
        this.SetReverse(firstSegment, firstReverseSegment);
        for (int i = 1; i < count; ++i)
        {
          // Middle segments have no neighbouring edge to anchor to, so they are simply appended at
          // their nodes.
          Edge segment = this.graph.CreateEdge(pathNodes[i], pathNodes[i + 1], null, RelativePosition.After, null, RelativePosition.After);
          Edge reverseSegment = this.graph.CreateEdge(pathNodes[i + 1], pathNodes[i], null, RelativePosition.After, null, RelativePosition.After);
          segments.AddLast(segment);
          reverseSegments.AddFirst(reverseSegment);
          this.SetReverse(segment, reverseSegment);
        }
        Edge lastSegment = this.graph.CreateEdge(dummies[count - 1], target, null, RelativePosition.After, edge, RelativePosition.Before);
        segments.AddLast(lastSegment);
        Edge lastReverseSegment = this.graph.CreateEdge(target, dummies[count - 1], reverse, RelativePosition.Before, null, RelativePosition.After);
        reverseSegments.AddFirst(lastReverseSegment);
        this.SetReverse(lastSegment, lastReverseSegment);
        if (reversed)
          this.UpdateRecoveryInfo(reverse, reverseSegments, u2en.u2eK);
        else
          this.UpdateRecoveryInfo(edge, segments, u2en.u2eK);
        // Listeners receive the forward segments even when the reverse holds the recovery info.
        // They are notified before the segments get their face and temporary flag.
        this.FireEdgeSplit(edge, segments.ToArray());
        this.HideEdge(edge);
        this.HideEdge(reverse);
        foreach (Edge segment in segments)
        {
          this.GetEdgeInfo(segment).SetFace(face);
          this.GetEdgeInfo(segment).SetTemporary(reversed);
        }
        foreach (Edge reverseSegment in reverseSegments)
        {
          this.GetEdgeInfo(reverseSegment).SetFace(reverseFace);
          this.GetEdgeInfo(reverseSegment).SetTemporary(!reversed);
        }
        face.Replace(edge, segments);
        reverseFace.Replace(reverse, reverseSegments);
        return segments;
      }

      /// <summary>
      /// Undoes a crossing: node must have exactly two incoming and two outgoing edges, one passing
      /// direction plus its reverse. The two halves of the forward direction are merged into one
      /// edge, and likewise for the reverse direction. The node and its four edges are then hidden.
      /// </summary>
      public Edge RemoveCrossing(Node node)
      {
        if (node.InDegree != 2 || node.OutDegree != 2)
          throw new Exception("Node is not a crossing");
        ICursor<Edge> inCursor = node.GetInEdgeCursor(null);
        Edge firstIn = inCursor.Current;
        inCursor.Next();
        Edge secondIn = inCursor.Current;
        ICursor<Edge> outCursor = node.GetOutEdgeCursor(null);
        Edge firstOut = outCursor.Current;
        outCursor.Next();
        Edge secondOut = outCursor.Current;
        Edge inEdge;
        Edge reverseIn;
        // inEdge is the non-temporary incoming edge. outEdge is the outgoing one that is not
        // inEdge's reverse, so the pair continues straight through the node.
        if (this.IsTemporary(firstIn))
        {
          inEdge = secondIn;
          reverseIn = firstIn;
        }
        else
        {
          inEdge = firstIn;
          reverseIn = secondIn;
        }
        Edge outEdge;
        Edge reverseOut;
        if (firstOut == this.GetReverse(inEdge))
        {
          outEdge = secondOut;
          reverseOut = firstOut;
        }
        else
        {
          outEdge = firstOut;
          reverseOut = secondOut;
        }
        Edge original = this.segmentToEdge[inEdge];
        Edge merged;
        // If the halves reach exactly the original's endpoints, this was the last crossing on the
        // path and the original itself is reinserted. For a path u→c1→c2→v, removing c1 creates a
        // new edge u→c2; removing c2 afterwards restores the original u→v.
        if (inEdge.Source == original.Source && outEdge.Target == original.Target)
        {
          this.ReinsertEdge(original);
          merged = original;
        }
        else
          merged = this.graph.CreateEdge(inEdge.Source, outEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
        Edge mergedReverse = this.CreateReverseEdge(merged);
        // The recreated reverse must span from reverseIn's source to reverseOut's target,
        // otherwise restoration throws.
        if (reverseIn.Source != mergedReverse.Source || reverseOut.Target != mergedReverse.Target)
          throw new Exception("Reverse Edge Restauration failed!");
        Face face = this.GetFace(inEdge);
        // In each face, the consecutive pair of incoming half and its successor is replaced by the
        // single merged edge.
        face.ReplaceSuccessor(inEdge, outEdge, merged);
        this.GetEdgeInfo(merged).SetFace(face);
        Face reverseFace = this.GetFace(reverseIn);
        reverseFace.ReplaceSuccessor(reverseIn, reverseOut, mergedReverse);
        this.GetEdgeInfo(mergedReverse).SetFace(reverseFace);
        this.HideNode(node);
        // AddFirst in reverse order yields [inEdge, outEdge], the order the merge step in
        // UpdateRecoveryInfo expects.
        YList<Edge> segments = new YList<Edge>();
        segments.AddFirst(outEdge);
        segments.AddFirst(inEdge);
        this.UpdateRecoveryInfo(merged, segments, u2en.R2eH);
        this.FireEdgesMerged(segments.ToArray(), merged);
        return merged;
      }

      public void AddListener(IEdgeChangeListener listener) => this.listeners.Add(listener);

      /// <summary>
      /// Removes only the first occurrence; a listener that is not registered is ignored.
      /// </summary>
      public void RemoveListener(IEdgeChangeListener listener)
      {
        int index = this.listeners.IndexOf(listener);
        if (index < 0)
          return;
        this.listeners.RemoveAt(index);
      }

      /// <summary>
      /// Each Fire method calls every listener in registration order, by index.
      /// </summary>
      protected internal void FireEdgeSplit(Edge edge, Edge[] segments)
      {
        for (int index = 0; index < this.listeners.Count; ++index)
          this.listeners[index].ANik(edge, segments);
      }

      protected void FireEdgesMerged(Edge[] segments, Edge edge)
      {
        for (int index = 0; index < this.listeners.Count; ++index)
          this.listeners[index].nNih(segments, edge);
      }

      protected void FireEdgeInserted(Edge edge, Face[] oldFaces, Face[] newFaces)
      {
        for (int index = 0; index < this.listeners.Count; ++index)
          this.listeners[index].DNiV(edge, oldFaces, newFaces);
      }

      protected void FireEdgeRemoved(Edge edge, Face[] oldFaces, Face[] newFaces)
      {
        for (int index = 0; index < this.listeners.Count; ++index)
          this.listeners[index].TNip(edge, oldFaces, newFaces);
      }

      /// <summary>
      /// An unsplit edge yields a new one-element list. A split edge yields the stored path list
      /// itself, so changes to it alter the recovery info.
      /// </summary>
      public YList<Edge> GetSegments(Edge edge) => this.splitEdgeCells[edge] == null ? new YList<Edge>()
      {
        edge
      } : this.edgePaths[edge];

      public Edge GetOriginalEdge(Edge segment) => this.segmentToEdge[segment] ?? segment;

      /// <summary>
      /// Keeps the recovery maps in step with splits and merges. u2en.u2eK records segments
      /// replacing edge. u2en.R2eH records edge replacing the consecutive segments given. Any other
      /// mode throws.
      /// </summary>
      public void UpdateRecoveryInfo(Edge edge, YList<Edge> segments, u2en mode)
      {
        if (mode != u2en.u2eK)
        {
          if (mode != u2en.R2eH)
            throw new Exception("UNSPECIFIED EDGE RECOVERY");
          YList<Edge> mergedSegments = segments;
          // Merge: edge takes over the path and original of the first segment and is inserted
          // before it. Each merged segment must then match path.uRN(cell) in turn and is removed,
          // otherwise this throws. For example, merging [b, c] into m turns path [a, b, c] into
          // [a, m].
          this.edgePaths[edge] = this.edgePaths[mergedSegments.First];
          this.segmentToEdge[edge] = this.segmentToEdge[mergedSegments.First];
          YList<Edge> path = this.edgePaths[edge];
          ListCell<Edge> cell = path.FindCell(mergedSegments.First);
          path.InsertBefore(edge, cell);
          foreach (Edge segment in mergedSegments)
          {
            if (segment == path.uRN(cell))
            {
              ListCell<Edge> next = cell.Next;
              path.RemoveCell(cell);
              cell = next;
            }
            else
              throw new Exception("WRONG SEGMENTS IN EDGE RECOVERY");
          }
          // If the merged edge is the only entry left, the path collapses: the edge leaves
          // splitEdges and is flagged original.
          if (path.Count != 1)
            return;
          this.splitEdges.RemoveCell(this.splitEdgeCells[edge]);
          this.splitEdgeCells[edge] = null;
          this.MarkOriginal(edge);
        }
        else
        {
          // Splitting an original: it is added to splitEdges once, and it and every segment share
          // the new list.
          if (this.GetEdgeInfo(edge).IsOriginal())
          {
            if (this.splitEdgeCells[edge] == null)
              this.splitEdgeCells[edge] = this.splitEdges.AddLast(edge);
            this.edgePaths[edge] = segments;
            foreach (Edge segment in segments)
            {
              this.segmentToEdge[segment] = edge;
              this.edgePaths[segment] = segments;
            }
          }
          else
          {
            // Splitting a segment: the new segments take its place in the existing path and point
            // to the same original. Every path member is re-pointed to the path. For example,
            // splitting b in [a, b, c] into b1, b2 gives [a, b1, b2, c].
            YList<Edge> path = this.edgePaths[edge];
            ListCell<Edge> cell = path.FindCell(edge);
            Edge original = this.segmentToEdge[cell.Info];
            ListCell<Edge> after = cell;
            foreach (Edge segment in segments)
            {
              this.segmentToEdge[segment] = original;
              path.InsertAfter(segment, after);
              after = after.Next;
            }
            path.RemoveCell(cell);
            foreach (Edge segment in path)
              this.edgePaths[segment] = path;
          }
        }
      }

      /// <summary>
      /// Reinserts every split original and rebuilds its geometry from its path. The bends are the
      /// segments' bends in order, plus the center of each dummy segment target. Port offsets come
      /// from the first and last segment. Afterwards all split bookkeeping is reset, and crossing
      /// and dummy nodes are hidden with their edges.
      /// </summary>
      public void RestoreOriginalEdges()
      {
        foreach (Edge edge in this.splitEdges)
        {
          this.ReinsertEdge(edge);
          YList<Edge> path = this.edgePaths[edge];
          if (path != null && path.Count > 0)
          {
            edge.ClearBends();
            foreach (Edge segment in path)
            {
              foreach (Bend bend in segment.Bends)
                edge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
              // Only targets marked dummy (kind 2) add a bend here; targets marked crossing do
              // not.
              if (this.IsDummy(segment.Target))
              {
                PointD center = segment.Target.Layout.Center;
                edge.AddBend(center.X, center.Y, null, RelativePosition.After);
              }
            }
            edge.SourcePortOffset = path.First.SourcePortOffset;
            edge.TargetPortOffset = path.Last.TargetPortOffset;
          }
          this.edgePaths[edge] = null;
        }
        this.splitEdges.Clear();
        // A new mapper replaces the old one instead of clearing entries one by one.
        this.splitEdgeCells = zaldaNia.Utils.Mappers.CreateMapper<Edge, ListCell<Edge>>();
        foreach (Node node in this.graph.Nodes)
        {
          if (this.IsCrossing(node) || this.IsDummy(node))
            this.HideNode(node);
        }
      }

      /// <summary>
      /// Removes edges from the embedding. A split edge is removed segment by segment, and the
      /// interior nodes of its path are then handed to RemoveCrossing.
      /// </summary>
      public void RemoveEdges(YList<Edge> edges)
      {
        foreach (Edge edge in edges)
        {
          ListCell<Edge> listCell = this.splitEdgeCells[edge];
          if (listCell == null)
          {
            this.RemoveEdge(edge);
          }
          else
          {
            YList<Node> crossings = new YList<Node>();
            YList<Edge> path = this.edgePaths[edge];
            this.splitEdges.RemoveCell(listCell);
            this.splitEdgeCells[edge] = null;
            foreach (Edge segment in path)
            {
              this.RemoveEdge(segment);
              // Every segment target except the final one is an interior path node; they are
              // collected while walking the path.
              if (segment.Target != edge.Target)
                crossings.Add(segment.Target);
            }
            foreach (Node crossing in crossings)
              this.RemoveCrossing(crossing);
          }
        }
      }

      public void MarkOriginal(Edge edge) => this.GetEdgeInfo(edge).SetOriginal(true);

      /// <summary>
      /// Creates the info on first access, so a node never touched reads as kind 0.
      /// </summary>
      protected NodeInfo GetNodeInfo(Node node)
      {
        NodeInfo info = this.nodeInfos[node];
        if (info == null)
        {
          info = this.CreateNodeInfo();
          this.nodeInfos[node] = info;
        }
        return info;
      }

      protected NodeInfo CreateNodeInfo() => new NodeInfo();

      /// <summary>
      /// The cast holds because the base creates edge infos through the CreateEdgeInfo override
      /// below.
      /// </summary>
      protected EdgeInfo GetEdgeInfo(Edge edge) => (EdgeInfo) this.GetInfo(edge);

      protected override PlanarEmbedding.EdgeInfo CreateEdgeInfo() => new EdgeInfo();

      /// <summary>
      /// Takes the edge out of the graph with graph.Remove; ReinsertEdge brings original edges back
      /// with graph.Reinsert.
      /// </summary>
      private void HideEdge(Edge edge)
      {
        if (this.GetEdgeInfo(edge).IsOriginal())
          this.graph.Remove(edge);
        else
          this.graph.Remove(edge);
      }

      /// <summary>
      /// Only original edges may be reinserted; any other edge throws.
      /// </summary>
      private void ReinsertEdge(Edge edge)
      {
        if (!this.GetEdgeInfo(edge).IsOriginal())
          throw new Exception("Tried to reinsert non-original edge !");
        this.graph.Reinsert(edge);
      }

      /// <summary>
      /// Hides incident edges first, then the node itself.
      /// </summary>
      private void HideNode(Node node)
      {
        foreach (Edge edge in node.Edges)
          this.HideEdge(edge);
        this.graph.Remove(node);
      }

      /// <summary>
      /// Checks each split edge's path: it must start at the edge's source, end at its target, be
      /// connected segment to segment, and have every segment map back to the edge. Every edge that
      /// is neither temporary nor original must lie on some path.
      /// </summary>
      public void CheckConsistency()
      {
        // Indexed by Edge.Index and sized by the current edge count.
        bool[] covered = new bool[this.graph.Edges.Count];
        foreach (Edge edge in this.splitEdges)
        {
          YList<Edge> path = this.edgePaths[edge];
          if (path.First.Source != edge.Source)
            throw new Exception("Path has wrong source !!");
          if (path.Last.Target != edge.Target)
            throw new Exception("Path has wrong target !!");
          Edge previous = null;
          foreach (Edge segment in path)
          {
            if (this.segmentToEdge[segment] != edge)
              throw new Exception("Wrong backlink in segmentsToEdge : " + edge?.ToString());
            if (previous != null && previous.Target != segment.Source)
              throw new Exception("Recovery info is no path :" + edge?.ToString());
            previous = segment;
            covered[segment.Index] = true;
          }
        }
        foreach (Edge edge in this.graph.Edges)
        {
          if (!this.IsTemporary(edge) && !this.GetEdgeInfo(edge).IsOriginal() && !covered[edge.Index])
            throw new Exception("Edge " + edge?.ToString() + " is contained in no path");
        }
      }

      /// <summary>
      /// In detailed mode, prints one line per segment with its original; otherwise prints one line
      /// per split edge with its whole path.
      /// </summary>
      public void PrintRecoveryInfo(bool detailed)
      {
        YList<Edge> edges = this.splitEdges;
        DebugOutput.WriteLine(0, "Edge recovery info:");
        if (detailed)
        {
          foreach (Edge edge in edges)
          {
            ICursor<Edge> cursor = this.edgePaths[edge].GetCursor();
            cursor.ToFirst();
            while (cursor.Ok)
            {
              DebugOutput.WriteLine(0, "    segment: " + cursor.Current?.ToString() + " org. Edge: " + this.segmentToEdge[cursor.Current]?.ToString());
              cursor.Next();
            }
          }
        }
        else
        {
          foreach (Edge edge in edges)
          {
            YList<Edge> path = this.edgePaths[edge];
            DebugOutput.WriteLine(0, "edge: " + edge?.ToString() + " segments: " + path?.ToString());
          }
        }
      }

      /// <summary>
      /// Holds a node's kind: 0 normal, 1 crossing, 2 dummy. The default is 0.
      /// </summary>
      public sealed class NodeInfo
      {
        private int kind;

        internal int GetKind() => this.kind;

        internal void SetKind(int value) => this.kind = value;
      }

      /// <summary>
      /// Extends the base per-edge data with the flag marking edges of the input graph that may be
      /// reinserted.
      /// </summary>
      public class EdgeInfo : PlanarEmbedding.EdgeInfo
      {
        private bool original;

        internal bool IsOriginal() => this.original;

        internal void SetOriginal(bool value) => this.original = value;
      }
    }
    }
