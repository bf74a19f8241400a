/*
 * Keeps per-edge and per-node working state for a planar embedding of a layout graph, and forwards
 * cluster and reverse-edge queries to the PlanarizationInfo held in embedding, whose faces serve
 * as the clusters. Edge state lives in EdgeData records and node state in NodeData records, both
 * created on first access in graph data maps. Many edge getters first swap an edge marked
 * temporary for its reverse, so both directions read one record. ClassifyOutEdges fills each
 * node's child and non-child out-edge lists, which GetNextFaceEdge walks when CalculateClusters or
 * SplitCluster traces faces. The embedding field stays null until SetEmbedding is called.
 */
using System;

namespace W3
{
   sealed internal class PlanarEmbeddingData : Object
   {

      internal zaldaNia.Layout.Graph.LayoutGraph graph;
      internal PlanarizationInfo embedding;
      /// <summary>
      /// Filled lazily by GetNodeData, so a node's record exists only after the first accessor call
      /// for it.
      /// </summary>
      private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, PlanarEmbeddingData.NodeData> nodeDataMap;
      /// <summary>
      /// Filled lazily by GetEdgeData; a temporary reverse edge gets a record of its own only
      /// through the accessors that do not redirect it.
      /// </summary>
      private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, PlanarEmbeddingData.EdgeData> edgeDataMap;
      /// <summary>
      /// Handed to the embedding as its face-tracing step, so every cluster traced through it
      /// follows GetNextFaceEdge.
      /// </summary>
      private readonly INextEdgeProvider nextEdgeProvider;
      private readonly GroupVisitorTree hierarchy;
      
      public PlanarEmbeddingData(zaldaNia.Layout.Graph.LayoutGraph graph, GroupVisitorTree hierarchy)
      {
         // Only the owner reference is stored here, so creating it before graph and hierarchy are
         // assigned is harmless; they are read when GetNextEdge runs.
         nextEdgeProvider = new PlanarEmbeddingData.NextEdgeProvider(this);
         this.graph = graph;
         this.hierarchy = hierarchy;
         nodeDataMap = graph.CreateNodeDataMap<PlanarEmbeddingData.NodeData>();
         edgeDataMap = graph.CreateEdgeDataMap<PlanarEmbeddingData.EdgeData>();
      }

      [System.Runtime.CompilerServices.SpecialName]
      public PlanarizationInfo GetEmbedding()
      {
         return embedding;
      }

      [System.Runtime.CompilerServices.SpecialName]
      public void SetEmbedding(PlanarizationInfo value)
      {
         embedding = value;
      }

      /// <summary>
      /// Every edge and node accessor reads these two maps, so call this only after the last such
      /// access.
      /// </summary>
      public void DisposeDataMaps()
      {
         graph.DisposeDataMap<PlanarEmbeddingData.NodeData>(nodeDataMap);
         graph.DisposeDataMap<PlanarEmbeddingData.EdgeData>(edgeDataMap);
      }

      [System.Runtime.CompilerServices.SpecialName]
      public GroupVisitorTree GetHierarchy()
      {
         return hierarchy;
      }

      [System.Runtime.CompilerServices.SpecialName]
      public zaldaNia.Layout.Graph.LayoutGraph GetGraph()
      {
         return graph;
      }

      /// <summary>
      /// The reversed flag is the embedding's temporary mark, the same mark CreateReverseEdge sets
      /// and the redirecting getters test.
      /// </summary>
      public bool IsReversed(zaldaNia.Layout.Graph.Edge edge)
      {
         return embedding.IsTemporary(edge);
      }

      public void SetReversed(zaldaNia.Layout.Graph.Edge edge, bool reversed)
      {
         embedding.SetTemporary(edge, reversed);
      }

      public Face GetCluster(zaldaNia.Layout.Graph.Edge edge)
      {
         return embedding.GetFace(edge);
      }

      public zaldaNia.Layout.Graph.Edge GetReverseEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         return embedding.GetReverse(edge);
      }

      public void SetReverseEdge(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge reverseEdge)
      {
         embedding.SetReverse(edge, reverseEdge);
      }

      public zaldaNia.Utils.ILinkedItemEnumerable<Face> GetClusters()
      {
         return embedding.GetFaces();
      }

      public void CalculateClusters()
      {
         embedding.CalculateFaces(nextEdgeProvider);
      }

      /// <summary>
      /// SetEdgeList, SetSingleEdge and SetEdgeChain all write the one payload slot and each
      /// updates only its own flag; each getter casts payload only when its own flag is set.
      /// </summary>
      public void SetEdgeList(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> list)
      {
         if (list == null)
         {
            SetHasEdgeList(edge, false);
         }
         else
         {
            SetHasEdgeList(edge, true);
         }
         GetEdgeData(edge).payload = list;
      }

      /// <summary>
      /// Because SetEdgeList stores on the edge it is given, a list is found through a temporary
      /// reverse edge only if it was set on the original edge.
      /// </summary>
      public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetEdgeList(zaldaNia.Layout.Graph.Edge edge)
      {
         if (embedding.IsTemporary(edge))
         {
            edge = embedding.GetReverse(edge);
         }
         if (!HasEdgeList(edge))
         {
            return null;
         }
         return (zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>)GetEdgeData(edge).payload;
      }

      public void SetLinkedEdge(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge linkedEdge)
      {
         GetEdgeData(edge).linkedEdge = linkedEdge;
      }

      public zaldaNia.Layout.Graph.Edge GetLinkedEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         if (embedding.IsTemporary(edge))
         {
            edge = embedding.GetReverse(edge);
         }
         return GetEdgeData(edge).linkedEdge;
      }

      /// <summary>
      /// Two lookups: edge to its linked edge, then that edge's list; null if either step finds
      /// nothing.
      /// </summary>
      public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetLinkedEdgeList(zaldaNia.Layout.Graph.Edge edge)
      {
         if (embedding.IsTemporary(edge))
         {
            edge = embedding.GetReverse(edge);
         }
         zaldaNia.Layout.Graph.Edge linkedEdge = GetLinkedEdge(edge);
         if (linkedEdge != null)
         {
            return GetEdgeList(linkedEdge);
         }
         return null;
      }

      /// <summary>
      /// The successor is the cell before edgeCell and the predecessor the cell after it. For a
      /// list [a, b, c] with b's cell stored, the successor is a and the predecessor c; null at
      /// either end or when no cell was set.
      /// </summary>
      public zaldaNia.Layout.Graph.Edge GetSuccessorEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         if (embedding.IsTemporary(edge))
         {
            edge = embedding.GetReverse(edge);
         }
         zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = GetEdgeData(edge).edgeCell;
         if (cell == null)
         {
            return null;
         }
         cell = cell.Previous;
         if (cell == null)
         {
            return null;
         }
         return cell.Info;
      }

      public zaldaNia.Layout.Graph.Edge GetPredecessorEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         if (embedding.IsTemporary(edge))
         {
            edge = embedding.GetReverse(edge);
         }
         zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = GetEdgeData(edge).edgeCell;
         if (cell == null)
         {
            return null;
         }
         cell = cell.Next;
         if (cell == null)
         {
            return null;
         }
         return cell.Info;
      }

      public void SetPartnerEdge(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge partnerEdge)
      {
         GetEdgeData(edge).partnerEdge = partnerEdge;
      }

      public zaldaNia.Layout.Graph.Edge GetPartnerEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         if (embedding.IsTemporary(edge))
         {
            edge = embedding.GetReverse(edge);
         }
         return GetEdgeData(edge).partnerEdge;
      }

      /// <summary>
      /// Stores the list cell handle that GetSuccessorEdge and GetPredecessorEdge walk from; unlike
      /// those, it does not redirect temporary edges.
      /// </summary>
      public void SetEdgeCell(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell)
      {
         GetEdgeData(edge).edgeCell = cell;
      }

      public zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> GetEdgeCell(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).edgeCell;
      }

      /// <summary>
      /// Adds a new graph edge from edge.Target to edge.Source, registers it as edge's reverse and
      /// marks it temporary, so the redirecting getters resolve it to edge.
      /// </summary>
      public zaldaNia.Layout.Graph.Edge CreateReverseEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         zaldaNia.Layout.Graph.Edge reverseEdge = embedding.GetReverse(edge);
         reverseEdge = graph.CreateEdge(edge.Target, edge.Source, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
         embedding.SetReverse(edge, reverseEdge);
         embedding.MarkAsTemporary(reverseEdge);
         return reverseEdge;
      }

      /// <summary>
      /// The test matches the one ClassifyOutEdges applies to reverseEdge, whose source is
      /// edge.Target and target edge.Source, so the list chosen is the one reverseEdge was put in.
      /// The result is the Info of hR5 applied to reverseEdge's cell, so ClassifyOutEdges must have
      /// run for the target first.
      /// </summary>
      public zaldaNia.Layout.Graph.Edge GetNextFaceEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         GraphVisitorNode targetGroup = GetHierarchy().tgdL(edge.Target);
         VisitorNode sourceGroup = GetHierarchy().tgdL(edge.Source);
         zaldaNia.Layout.Graph.Edge reverseEdge = embedding.GetReverse(edge);
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges;
         if (targetGroup == sourceGroup.JNDm())
         {
            edges = GetChildEdges(edge.Target);
         }
         else
         {
            edges = GetNonChildEdges(edge.Target);
         }
         return edges.hR5(edges.FindCell(reverseEdge)).Info;
      }

      /// <summary>
      /// These five flags start false in a fresh EdgeData, are only ever set to true here, and are
      /// not redirected, so a temporary reverse edge carries its own flags.
      /// </summary>
      public void MarkVisited(zaldaNia.Layout.Graph.Edge edge)
      {
         GetEdgeData(edge).visited = true;
      }

      public bool IsVisited(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).visited;
      }

      public void MarkHandled(zaldaNia.Layout.Graph.Edge edge)
      {
         GetEdgeData(edge).handled = true;
      }

      public bool IsHandled(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).handled;
      }

      public void MarkDeleted(zaldaNia.Layout.Graph.Edge edge)
      {
         GetEdgeData(edge).deleted = true;
      }

      public bool IsDeleted(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).deleted;
      }

      public void MarkInserted(zaldaNia.Layout.Graph.Edge edge)
      {
         GetEdgeData(edge).inserted = true;
      }

      public bool IsInserted(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).inserted;
      }

      public void MarkFixed(zaldaNia.Layout.Graph.Edge edge)
      {
         GetEdgeData(edge).isFixed = true;
      }

      public bool IsFixed(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).isFixed;
      }

      public void SetHasEdgeList(zaldaNia.Layout.Graph.Edge edge, bool value)
      {
         GetEdgeData(edge).hasEdgeList = value;
      }

      public bool HasEdgeList(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).hasEdgeList;
      }

      /// <summary>
      /// Changes only the flag; the payload is left as it was.
      /// </summary>
      public void SetHasSingleEdge(zaldaNia.Layout.Graph.Edge edge, bool value)
      {
         GetEdgeData(edge).hasSingleEdge = value;
      }

      public bool HasSingleEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).hasSingleEdge;
      }

      /// <summary>
      /// A null singleEdge clears the flag, so GetSingleEdge then returns null.
      /// </summary>
      public void SetSingleEdge(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge singleEdge)
      {
         if (singleEdge == null)
         {
            GetEdgeData(edge).hasSingleEdge = false;
         }
         else
         {
            GetEdgeData(edge).hasSingleEdge = true;
         }
         GetEdgeData(edge).payload = singleEdge;
      }

      public zaldaNia.Layout.Graph.Edge GetSingleEdge(zaldaNia.Layout.Graph.Edge edge)
      {
         if (!GetEdgeData(edge).hasSingleEdge)
         {
            return null;
         }
         return (zaldaNia.Layout.Graph.Edge)GetEdgeData(edge).payload;
      }

      public void SetHasEdgeChain(zaldaNia.Layout.Graph.Edge edge, bool value)
      {
         GetEdgeData(edge).hasEdgeChain = value;
      }

      public bool HasEdgeChain(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).hasEdgeChain;
      }

      public void SetEdgeChain(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> chain)
      {
         if (chain == null)
         {
            GetEdgeData(edge).hasEdgeChain = false;
         }
         else
         {
            GetEdgeData(edge).hasEdgeChain = true;
         }
         GetEdgeData(edge).payload = chain;
      }

      public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetEdgeChain(zaldaNia.Layout.Graph.Edge edge)
      {
         if (!GetEdgeData(edge).hasEdgeChain)
         {
            return null;
         }
         return (zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>)GetEdgeData(edge).payload;
      }

      /// <summary>
      /// Starts at 0 and may go negative; not redirected for temporary edges.
      /// </summary>
      public void IncrementCounter(zaldaNia.Layout.Graph.Edge edge)
      {
         GetEdgeData(edge).counter++;
      }

      public void DecrementCounter(zaldaNia.Layout.Graph.Edge edge)
      {
         GetEdgeData(edge).counter--;
      }

      public void SetCounter(zaldaNia.Layout.Graph.Edge edge, int value)
      {
         GetEdgeData(edge).counter = value;
      }

      public int GetCounter(zaldaNia.Layout.Graph.Edge edge)
      {
         return GetEdgeData(edge).counter;
      }

      /// <summary>
      /// Adapter that lets the embedding ask this object for the next edge of a face.
      /// </summary>
      sealed class NextEdgeProvider : INextEdgeProvider
      {
         private readonly PlanarEmbeddingData owner;
         public NextEdgeProvider(PlanarEmbeddingData owner)
         {
            this.owner = owner;
         }

         public zaldaNia.Layout.Graph.Edge GetNextEdge(zaldaNia.Layout.Graph.Edge edge)
         {
            return owner.GetNextFaceEdge(edge);
         }

      }

      /// <summary>
      /// One record per edge, created on first access; the default values mean an untouched edge
      /// reads as unflagged, unlinked, without payload and with counter 0.
      /// </summary>
      sealed class EdgeData : PlanarEmbedding.EdgeInfo
      {

         public EdgeData()
         {
         }

         internal object payload;
         internal zaldaNia.Layout.Graph.Edge linkedEdge;
         internal zaldaNia.Layout.Graph.Edge partnerEdge;
         internal zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> edgeCell;
         internal bool visited = false;
         internal bool handled = false;
         internal bool deleted = false;
         internal bool inserted = false;
         internal bool isFixed = false;
         internal bool hasEdgeList;
         internal bool hasSingleEdge = false;
         internal bool hasEdgeChain = false;
         internal int counter = 0;
      }

      /// <summary>
      /// Creates the record on demand, so getters on a never-touched edge return defaults and
      /// setters need no prior setup.
      /// </summary>
      private PlanarEmbeddingData.EdgeData GetEdgeData(zaldaNia.Layout.Graph.Edge edge)
      {
         PlanarEmbeddingData.EdgeData data = edgeDataMap[edge];
         if (data == null)
         {
            data = CreateEdgeData();
            edgeDataMap[edge] = data;
         }
         return data;
      }

      private PlanarEmbeddingData.EdgeData CreateEdgeData()
      {
         return new PlanarEmbeddingData.EdgeData();
      }

      /// <summary>
      /// Holds the two classified out-edge lists, the state value and an optional saved edge list.
      /// </summary>
      sealed class NodeData : Object
      {

         public NodeData()
         {
         }

         internal FggW state;
         internal zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> nonChildEdges;
         internal zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> childEdges;
         internal zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> savedEdges;
      }

      public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetNonChildEdges(zaldaNia.Layout.Graph.Node node)
      {
         return GetNodeData(node).nonChildEdges;
      }

      public void SetNonChildEdges(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
      {
         GetNodeData(node).nonChildEdges = edges;
      }

      /// <summary>
      /// The remove and insert helpers operate on the list ClassifyOutEdges or SetNonChildEdges put
      /// there; the reference edge is located with FindCell.
      /// </summary>
      public void RemoveNonChildEdge(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge edge)
      {
         GetNonChildEdges(node).Remove(edge);
      }

      public void InsertNonChildEdgeAfter(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge reference, zaldaNia.Layout.Graph.Edge edge)
      {
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges = GetNonChildEdges(node);
         edges.InsertAfter(edge, edges.FindCell(reference));
      }

      public void InsertNonChildEdgeBefore(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge reference, zaldaNia.Layout.Graph.Edge edge)
      {
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges = GetNonChildEdges(node);
         edges.InsertBefore(edge, edges.FindCell(reference));
      }

      /// <summary>
      /// Inserting after the reference and then removing it puts edge in the reference's place: [a,
      /// r, b] becomes [a, r, x, b], then [a, x, b].
      /// </summary>
      public void ReplaceNonChildEdge(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge reference, zaldaNia.Layout.Graph.Edge edge)
      {
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges = GetNonChildEdges(node);
         edges.InsertAfter(edge, edges.FindCell(reference));
         edges.Remove(reference);
      }

      public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetChildEdges(zaldaNia.Layout.Graph.Node node)
      {
         return GetNodeData(node).childEdges;
      }

      public void SetChildEdges(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
      {
         GetNodeData(node).childEdges = edges;
      }

      public void RemoveChildEdge(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge edge)
      {
         GetChildEdges(node).Remove(edge);
      }

      public void InsertChildEdgeAfter(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge reference, zaldaNia.Layout.Graph.Edge edge)
      {
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges = GetChildEdges(node);
         edges.InsertAfter(edge, edges.FindCell(reference));
      }

      public void InsertChildEdgeBefore(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge reference, zaldaNia.Layout.Graph.Edge edge)
      {
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges = GetChildEdges(node);
         edges.InsertBefore(edge, edges.FindCell(reference));
      }

      public void ReplaceChildEdge(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge reference, zaldaNia.Layout.Graph.Edge edge)
      {
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges = GetChildEdges(node);
         edges.InsertAfter(edge, edges.FindCell(reference));
         edges.Remove(reference);
      }

      /// <summary>
      /// State moves from Tgg2, set on record creation, to Ygg7 through MarkActive and to vggg
      /// through MarkFinished; no method here sets Tgg2 again.
      /// </summary>
      public void MarkFinished(zaldaNia.Layout.Graph.Node node)
      {
         GetNodeData(node).state = FggW.vggg;
      }

      public bool IsFinished(zaldaNia.Layout.Graph.Node node)
      {
         return GetNodeData(node).state == FggW.vggg;
      }

      public bool IsInitial(zaldaNia.Layout.Graph.Node node)
      {
         return GetNodeData(node).state == FggW.Tgg2;
      }

      public void MarkActive(zaldaNia.Layout.Graph.Node node)
      {
         GetNodeData(node).state = FggW.Ygg7;
      }

      public bool IsActive(zaldaNia.Layout.Graph.Node node)
      {
         return GetNodeData(node).state == FggW.Ygg7;
      }

      public void SetSavedEdges(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges)
      {
         GetNodeData(node).savedEdges = edges;
      }

      public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> GetSavedEdges(zaldaNia.Layout.Graph.Node node)
      {
         return GetNodeData(node).savedEdges;
      }

      /// <summary>
      /// A new record starts with empty child and non-child lists and state Tgg2, so IsInitial is
      /// true for any node not yet marked.
      /// </summary>
      private PlanarEmbeddingData.NodeData GetNodeData(zaldaNia.Layout.Graph.Node node)
      {
         PlanarEmbeddingData.NodeData data = nodeDataMap[node];
         if (data == null)
         {
            data = new PlanarEmbeddingData.NodeData();
            data.childEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            data.nonChildEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            data.state = FggW.Tgg2;
            data.savedEdges = null;
            nodeDataMap[node] = data;
         }
         return data;
      }

      public void ClassifyAllOutEdges()
      {
         foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
         {
            ClassifyOutEdges(node);
         }
      }

      /// <summary>
      /// Rebuilds both lists from scratch: an out-edge goes to the child list when tgdL of node
      /// equals JNDm of its target's group, otherwise to the non-child list, each kept in
      /// node.OutEdges order.
      /// </summary>
      public void ClassifyOutEdges(zaldaNia.Layout.Graph.Node node)
      {
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> nonChildEdges = GetNonChildEdges(node);
         nonChildEdges.Clear();
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> childEdges = GetChildEdges(node);
         childEdges.Clear();
         foreach (zaldaNia.Layout.Graph.Edge edge in node.OutEdges)
         {
            zaldaNia.Layout.Graph.Node target = edge.Target;
            VisitorNode targetGroup = GetHierarchy().tgdL(target);
            if (GetHierarchy().tgdL(node) != targetGroup.JNDm())
            {
               nonChildEdges.AddLast(edge);
            }
            else
            {
               childEdges.AddLast(edge);
            }
         }
      }

      public void SortAllOutEdges()
      {
         foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
         {
            SortOutEdges(node);
         }
      }

      /// <summary>
      /// Ranks two edges by their positions in order.
      /// </summary>
      sealed class EdgeOrderComparer
      {
         public EdgeOrderComparer()
         {
         }

         public zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> order;
         internal int Compare(zaldaNia.Layout.Graph.Edge e1, zaldaNia.Layout.Graph.Edge e2)
         {
            // After the strict test fails, the second test can only hold for equal positions,
            // which yields 0.
            if (order.IndexOf(e1) < order.IndexOf(e2))
            {
               return -1;
            }
            if (order.IndexOf(e1) <= order.IndexOf(e2))
            {
               return 0;
            }
            return 1;
         }

      }

      /// <summary>
      /// Reorders the node's out-edges with all child edges first, then all non-child edges, each
      /// group in its list order: child [c1, c2] and non-child [n1] give c1, c2, n1.
      /// </summary>
      public void SortOutEdges(zaldaNia.Layout.Graph.Node node)
      {
         PlanarEmbeddingData.EdgeOrderComparer comparer = new PlanarEmbeddingData.EdgeOrderComparer();
         comparer.order = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
         comparer.order.AddAll(GetChildEdges(node).GetCursor());
         comparer.order.AddAll(GetNonChildEdges(node).GetCursor());
         node.SortOutEdges(new Comparison<zaldaNia.Layout.Graph.Edge>(comparer.Compare));
      }

      /// <summary>
      /// Removes the cluster from the embedding's faces and traces two new faces, result[0] from
      /// edge and result[1] from its reverse, both traces sharing one visited array with one slot
      /// per graph edge.
      /// </summary>
      public Face[] SplitCluster(Face cluster, zaldaNia.Layout.Graph.Edge edge)
      {
         embedding.faces.Remove(cluster);
         Face[] result = new Face[2];
         bool[] visited = new bool[graph.Edges.Count];
         result[0] = embedding.CreateFace(edge, nextEdgeProvider, visited);
         result[1] = embedding.CreateFace(GetReverseEdge(edge), nextEdgeProvider, visited);
         return result;
      }

      public Face[] SplitClusterAt(Face cluster, zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Node node)
      {
         // Turned to leave node, since it is looked up in node's non-child out-edges.
         zaldaNia.Layout.Graph.Edge startEdge = edge;
         if (edge.Target == node)
         {
            startEdge = GetReverseEdge(edge);
         }
         zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> nonChildEdges = GetNonChildEdges(node);
         zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = nonChildEdges.FindCell(startEdge);
         cell = nonChildEdges.hR5(cell);
         // firstEdge is the reverse of the edge one hR5 step from startEdge, secondEdge the edge
         // two further hR5 steps along.
         zaldaNia.Layout.Graph.Edge firstEdge = GetReverseEdge(cell.Info);
         cell = nonChildEdges.hR5(nonChildEdges.hR5(cell));
         zaldaNia.Layout.Graph.Edge secondEdge = cell.Info;
         zaldaNia.Layout.Graph.Edge connectingEdge = null;
         Face otherCluster;
         // The scan stops at the first cluster edge running from secondEdge.Target to
         // firstEdge.Source.
         foreach (zaldaNia.Layout.Graph.Edge clusterEdge in cluster.GetEdges())
         {
            connectingEdge = clusterEdge;
            if (connectingEdge.Source == secondEdge.Target && connectingEdge.Target == firstEdge.Source)
            {
               break;
            }
         }
         connectingEdge = GetReverseEdge(connectingEdge);
         otherCluster = GetCluster(connectingEdge);
         // The cluster across that edge takes firstEdge and secondEdge in its place and is
         // recorded as their face before the original cluster is split at edge.
         otherCluster.Replace(connectingEdge, firstEdge, secondEdge);
         embedding.SetFace(firstEdge, otherCluster);
         embedding.SetFace(secondEdge, otherCluster);
         return SplitCluster(cluster, edge);
      }
   }
}
