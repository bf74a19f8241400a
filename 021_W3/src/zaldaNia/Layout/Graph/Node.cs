/*
 * Stores a layout graph node's edges as two doubly linked lists kept inside the edges themselves:
 * an outgoing list joined by next/previous and an incoming list joined by
 * nextLinked/previousLinked. Each list has a head, a tail and a count, and the Append, Prepend,
 * Insert, Unlink and Sort methods keep all three in step. Degrees, edge lookups and the nested
 * cursor and enumerable classes read these fields directly. The all-edge views visit the outgoing
 * list and then the incoming list, and the node views map each edge to its target, its source or
 * its other end. Layout and labels live in a NodeData object that several nodes may share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using NodeLabelEnumerable = zaldaNia.Utils.Collections.LayoutNodePairList<zaldaNia.Layout.Graph.NodeLabel>;
using NodeEnumerable = zaldaNia.Utils.Collections.LayoutNodePairList<zaldaNia.Layout.Graph.Node>;
using W3;

#nullable enable
namespace zaldaNia.Layout.Graph {
  /// <summary>
  /// This class represents the nodes of a <see cref="LayoutGraph"/>.
  /// </summary>
  public sealed class Node : LayoutGraphItem {
    /// <summary>
    /// Outgoing edges form a doubly linked list from firstOutEdge (first) to lastOutEdge (last), linked forward by
    /// next and backward by previous. outEdgeCount counts them.
    /// </summary>
    internal Edge? firstOutEdge;
    internal Edge? lastOutEdge;
    /// <summary>
    /// Incoming edges form a second list from firstInEdge (first) to lastInEdge (last), linked forward by nextLinked
    /// and backward by previousLinked. inEdgeCount counts them.
    /// </summary>
    internal Edge? firstInEdge;
    internal Edge? lastInEdge;
    /// <summary>
    /// These counts must match the list lengths. Each link and unlink method changes them by one,
    /// and the cursors, enumerables and sort methods use them as lengths.
    /// </summary>
    internal int outEdgeCount;
    internal int inEdgeCount;
    /// <summary>
    /// When the graph is structure-only, this can be the shared NodeData.bXYW instance. A Layout
    /// assigned on one such node is then written into that shared object, so every node that shares
    /// it sees the new value.
    /// </summary>
    internal readonly NodeData nodeData;

    /// <summary>
    /// rawIndex takes the node count before this node is added, so the first node gets index 0. When
    /// graph.IsStructureOnlyGraph is true, every such node shares the static bXYW data instead of getting its
    /// own.
    /// </summary>
    internal Node(LayoutGraph graph, int infoSize) : base(graph,infoSize) { nodeData=graph.IsStructureOnlyGraph?NodeData.bXYW:new NodeData();rawIndex=graph.Nodes.Count;}

    /// <summary>
    /// Null when the node belongs to no graph; otherwise the owning graph answers.
    /// </summary>
    [CanBeNull] internal Node? Parent=>ownerGraph?.GetParent(this);
    /// <summary>
    /// A node without a graph yields the shared empty enumerable rather than null.
    /// </summary>
    [SpecialName] internal IEnumerable<Node> GetChildren() => ownerGraph==null?NodeEnumerable.Empty:ownerGraph.GetChildren(this);

    [NotNull] public NodeLayout Layout{get=>nodeData.YXYg;internal set=>nodeData.YXYg=value;}

    /// <summary>
    /// This is the length of the combined sequence, outgoing edges then incoming edges, that Edges
    /// and GetEdgeCursor walk.
    /// </summary>
    public int Degree=>outEdgeCount + inEdgeCount;
    public int InDegree=>inEdgeCount;
    public int OutDegree=>outEdgeCount;

    [CanBeNull] internal Edge? FirstOutEdge=>firstOutEdge;
    [CanBeNull] internal Edge? FirstInEdge=>firstInEdge;
    [CanBeNull] internal Node? FirstSuccessor=>firstOutEdge?.Target;
    [CanBeNull] internal Node? LastSuccessor=>lastOutEdge?.Target;
    [CanBeNull] internal Node? FirstPredecessor=>firstInEdge?.Source;
    [CanBeNull] internal Node? LastPredecessor=>lastInEdge?.Source;
    /// <summary>
    /// Follows the combined order with the outgoing list first. It gives the first outgoing edge's
    /// target, or the first incoming edge's source only when there are no outgoing edges.
    /// </summary>
    [CanBeNull] internal Node? FirstNeighbor=>firstOutEdge?.Target??firstInEdge?.Source;
    /// <summary>
    /// The end of the combined order: the last incoming edge's source, or the last outgoing edge's
    /// target when there are no incoming edges.
    /// </summary>
    [CanBeNull] internal Node? LastNeighbor=>lastInEdge?.Source??lastOutEdge?.Target;
    /// <summary>
    /// The same outgoing-then-incoming order as FirstNeighbor and LastNeighbor, but it returns the
    /// edges themselves.
    /// </summary>
    [CanBeNull] internal Edge? FirstEdge=>firstOutEdge??firstInEdge;
    [CanBeNull] internal Edge? LastEdge=>lastInEdge??lastOutEdge;
    [CanBeNull] internal Edge? LastOutEdge=>lastOutEdge;
    [CanBeNull] internal Edge? LastInEdge=>lastInEdge;

    // cursors for all first/last adjacent edges/nodes
    [NotNull] internal ICursor<Edge> GetEdgeCursor()=>new CursorAll(this);
    /// <summary>
    /// A non-null startEdge becomes the cursor's first position. It should lie in this node's
    /// incoming list, because the cursor moves on from it through nextLinked and previousLinked.
    /// </summary>
    [NotNull] internal ICursor<Edge> GetInEdgeCursor(Edge? startEdge=null)=>new CursorSIE(this,startEdge);
    /// <summary>
    /// A non-null startEdge should lie in this node's outgoing list, because the cursor steps from
    /// it through next and previous.
    /// </summary>
    [NotNull] internal ICursor<Edge> GetOutEdgeCursor(Edge? startEdge=null)=>new CursorSOE(this,startEdge);
    [NotNull] internal ICursor<Node> GetNeighborCursor()=>new CursorFA(this);
    [NotNull] internal ICursor<Node> GetPredecessorCursor()=>new CursorInNodes(this);
    [NotNull] internal ICursor<Node> GetSuccessorCursor()=>new CursorOutNodes(this);

    // functions that find the edge connecting a specific node, if any
    [CanBeNull]
    internal Edge? GetEdgeTo([NotNull] Node target) {
      // Scans the shorter of the two candidate lists. For example, with 10 edges leaving this node
      // and 2 entering the target, it checks the target's 2 incoming edges for source == this.
      // When the counts are equal it scans this node's outgoing list. Either way it returns the
      // first match in list order.
      if(target.inEdgeCount<outEdgeCount) { for(Edge? edge=target.firstInEdge;edge!=null;edge=edge.nextLinked)if(edge.source==this)return edge; }
      else { for(Edge? edge=firstOutEdge;edge!=null;edge=edge.next)if(edge.target==target)return edge; }
      // Reached when neither list holds an edge from this node to the target.
      return null;
    }

    // a function that finds the edge connecting this and the given node, if any
    [CanBeNull]
    internal Edge? GetConnectingEdge([NotNull] Node opposite) => GetEdgeTo(opposite)??opposite.GetEdgeTo(this);

    /// <summary>
    /// A scratch array is allocated only for more than two edges. SortInEdgeList returns early when
    /// there are fewer than two and swaps the pair itself when there are exactly two.
    /// </summary>
    public void SortInEdges([NotNull] Comparison<Edge> comparison)=>SortInEdgeList(comparison, inEdgeCount>2?new Edge[inEdgeCount]:null);
    public void SortOutEdges([NotNull] Comparison<Edge> comparison){
      // With fewer than two edges nothing changes. For exactly two, SortOutEdgeList swaps the pair
      // without an array.
      if(outEdgeCount<2)return;if(outEdgeCount>2||comparison==null)SortOutEdgeList(comparison,new Edge[outEdgeCount]);else SortOutEdgeList(comparison,null);
    }

    internal void AppendOutEdge(Edge edge){
      // Adds the edge at the tail. On an empty list the edge becomes the head as well, so both
      // ends point to it and the count becomes 1.
      edge.previous=lastOutEdge;edge.next=null;if(lastOutEdge!=null)lastOutEdge.next=edge;else firstOutEdge=edge;lastOutEdge=edge;++outEdgeCount;
    }
    internal void PrependOutEdge(Edge edge){
      // Adds the edge at the head. On an empty list it also becomes the tail.
      edge.next=firstOutEdge;edge.previous=null;if(firstOutEdge!=null)firstOutEdge.previous=edge;else lastOutEdge=edge;firstOutEdge=edge;++outEdgeCount;
    }

    /// <summary>
    /// The code places the edge next to reference on the side opposite to what the enum name
    /// suggests. With Before it goes directly after reference, and with the other value directly
    /// before it. A null reference appends in both cases.
    /// </summary>
    internal void InsertOutEdge(Edge edge,Edge? reference,RelativePosition position){
      if(position==RelativePosition.Before){
        // A null reference, or a reference at the tail, is handled by appending.
        if(reference==null)AppendOutEdge(edge);
        else if(reference==lastOutEdge)AppendOutEdge(edge);else{
          if(lastOutEdge==null){edge.previous=null;edge.next=null;firstOutEdge=lastOutEdge=edge;}
          else{
            // Splices in after reference. Example: list A,B,C with reference A gives A,E,B,C. The
            // neighbor is not null here because reference is not the tail.
            Edge neighbor=reference.next;reference.next=edge;edge.next=neighbor;neighbor.previous=edge;edge.previous=reference;
          }
          // The count is raised here because this path does not go through Append or Prepend.
          ++outEdgeCount;
        }
      }else if(reference==null)AppendOutEdge(edge);
        else if(reference==firstOutEdge)PrependOutEdge(edge);else{
          if(lastOutEdge==null){edge.previous=null;edge.next=null;firstOutEdge=lastOutEdge=edge;}
          else{
            // Splices in before reference. Example: list A,B,C with reference B gives A,E,B,C. The
            // neighbor is not null because reference is not the head.
            Edge neighbor=reference.previous;reference.previous=edge;edge.previous=neighbor;neighbor.next=edge;edge.next=reference;
          }
          ++outEdgeCount;
        }
    }

    /// <summary>
    /// The incoming-list version of AppendOutEdge, using the nextLinked/previousLinked fields.
    /// </summary>
    internal void AppendInEdge(Edge edge){
      edge.previousLinked=lastInEdge;edge.nextLinked=null;if(lastInEdge!=null)lastInEdge.nextLinked=edge;else firstInEdge=edge;lastInEdge=edge;++inEdgeCount;
    }
    /// <summary>
    /// The incoming-list version of PrependOutEdge. An empty list makes the edge both head and
    /// tail.
    /// </summary>
    internal void PrependInEdge(Edge edge){
      edge.nextLinked=firstInEdge;edge.previousLinked=null;if(firstInEdge!=null)firstInEdge.previousLinked=edge;else lastInEdge=edge;firstInEdge=edge;++inEdgeCount;
    }

    /// <summary>
    /// Same placement rules as InsertOutEdge, applied to the incoming list. The reference must already be in
    /// this node's incoming list.
    /// </summary>
    internal void InsertInEdge(Edge edge,Edge? reference,RelativePosition position){
      if(position==RelativePosition.Before){
        if(reference==null)AppendInEdge(edge);
        else if(reference==lastInEdge)AppendInEdge(edge);
        else{
          if(lastInEdge==null){edge.previousLinked=null;edge.nextLinked=null;firstInEdge=lastInEdge=edge;}
          else{
            // Example: incoming list A,B with reference A and Before gives A,E,B.
            Edge neighbor=reference.nextLinked;reference.nextLinked=edge;edge.nextLinked=neighbor;neighbor.previousLinked=edge;edge.previousLinked=reference;
          }
          ++inEdgeCount;
        }
      }else if(reference==null)AppendInEdge(edge);
        else if(reference==firstInEdge)PrependInEdge(edge);
        else{
          if(lastInEdge==null){edge.previousLinked=null;edge.nextLinked=null;firstInEdge=lastInEdge=edge;}
          else{
            // Example: incoming list A,B,C with reference B and the other position gives A,E,B,C.
            Edge neighbor=reference.previousLinked;reference.previousLinked=edge;edge.previousLinked=neighbor;neighbor.nextLinked=edge;edge.nextLinked=reference;
          }
          ++inEdgeCount;
        }
    }

    /// <summary>
    /// The edge must be in this node's outgoing list. The null-forgiving accesses rely on every
    /// non-head edge having a previous edge and every non-tail edge having a next edge.
    /// </summary>
    internal void UnlinkOutEdge(Edge edge){
      // The edge's own next and previous fields are left as they were. Callers must not rely on
      // them after the edge is unlinked.
      if(edge!=firstOutEdge)edge.previous!.next=edge.next;else firstOutEdge=edge.next;
      if(edge!=lastOutEdge)edge.next!.previous=edge.previous;else lastOutEdge=edge.previous;--outEdgeCount;
    }

    /// <summary>
    /// Mirror of UnlinkOutEdge for the incoming list. The edge must belong to it.
    /// </summary>
    internal void UnlinkInEdge(Edge edge){
      if(edge!=firstInEdge)edge.previousLinked!.nextLinked=edge.nextLinked;else firstInEdge=edge.nextLinked;
      if(edge!=lastInEdge)edge.nextLinked!.previousLinked=edge.previousLinked;else lastInEdge=edge.previousLinked;--inEdgeCount;
    }

    /// <summary>
    /// edgeArray must hold at least outEdgeCount entries whenever outEdgeCount &gt; 2. It may be null for two
    /// edges, because that case is handled by a swap without the array. Nothing changes for fewer
    /// than two edges.
    /// </summary>
    internal void SortOutEdgeList([NotNull] Comparison<Edge> comparison, [CanBeNull] Edge[] edgeArray) {
      // Lists of length 0 or 1 are already sorted.
      if(outEdgeCount < 2) return;
      int n;
      Edge? current,last;
      if (outEdgeCount == 2) {
        // Only a positive comparison swaps, so equal edges keep their order.
        if (comparison(firstOutEdge!,lastOutEdge!) > 0) {
          // Example: A,B with compare(A,B) > 0. lastOutEdge becomes A, firstOutEdge becomes A.next
          // (B), and the links are set to B.next = A and A.previous = B.
          lastOutEdge=firstOutEdge;firstOutEdge=lastOutEdge.next;lastOutEdge.previous=firstOutEdge;firstOutEdge.next=lastOutEdge;
          // Clears the outer links so the new head has no previous edge and the new tail has no
          // next edge.
          lastOutEdge.next=firstOutEdge.previous=null;
        }
        return;
      }
      n = outEdgeCount;
      int i = 0;
      // Copies the list into the array in its current order. The array must hold outEdgeCount
      // entries.
      for (current=firstOutEdge;current!=null;current=current.next) {
        edgeArray[i] = current;
        ++i;
      }
      // A stable sort keeps edges that compare equal in their current list order.
      W3.ArrayOps.StableSortRange(edgeArray, 0, n,comparison);
      // Rebuilds the links from the sorted array, starting with the head, which gets no previous
      // edge.
      last=firstOutEdge=edgeArray[0];
      last.previous = null;
      for (i = 1; i < n; ++i) {
        current = edgeArray[i];
        current.previous = last;
        last.next = current;
        last = current;
      }
      // Because n > 2, current holds edgeArray[n-1] after the loop, which becomes the tail.
      lastOutEdge = current;
      current.next = null;
    }

    /// <summary>
    /// Incoming counterpart of SortOutEdgeList, with the same array precondition of at least inEdgeCount entries when
    /// inEdgeCount &gt; 2.
    /// </summary>
    internal void SortInEdgeList([NotNull] Comparison<Edge> comparison, [CanBeNull] Edge[] edgeArray) {
      // Follows the same steps as SortOutEdgeList, but with the incoming-list fields.
      if(inEdgeCount < 2) return;
      int n;
      Edge? current,last;
      if (inEdgeCount == 2) {
        // Example: incoming list A,B with compare > 0 becomes B,A.
        if (comparison(firstInEdge!, lastInEdge!) > 0) {
          lastInEdge = firstInEdge;
          firstInEdge = lastInEdge.nextLinked;
          lastInEdge.previousLinked = firstInEdge;
          firstInEdge.nextLinked = lastInEdge;
          lastInEdge.nextLinked = firstInEdge.previousLinked = null;
        }
        return;
      }
      n = inEdgeCount;
      int i = 0;
      for (current = firstInEdge; current != null; current = current.nextLinked) {
        edgeArray[i] = current;
        ++i;
      }
      // A stable sort, so ties keep their earlier incoming order.
      W3.ArrayOps.StableSortRange(edgeArray, 0, n, comparison);
      last = firstInEdge = edgeArray[0];
      last.previousLinked = null;
      for (i = 1; i < n; ++i) {
        current = edgeArray[i];
        current.previousLinked = last;
        last.nextLinked = current;
        last = current;
      }
      // current is the last array entry here, because n > 2.
      lastInEdge = current;
      current.nextLinked = null;
    }

    // enumerables for first/last adjacent edges/nodes
    [NotNull] public ILinkedItemEnumerable<Edge> OutEdges=>new EdgesDirected(this,false);
    [NotNull] public ILinkedItemEnumerable<Edge> InEdges=>new EdgesDirected(this,true);
    [NotNull] public ILinkedItemEnumerable<Edge> Edges=>new EdgesAll(this);
    [NotNull] internal ILinkedItemEnumerable<Node> Successors=>new NodesForward(this);
    [NotNull] internal ILinkedItemEnumerable<Node> Predecessors=>new NodesBackward(this);
    [NotNull] internal ILinkedItemEnumerable<Node> Neighbors=>new NodesAll(this);

    // handling of the labels

    /// <summary>
    /// This enumerable allows to iterate over all labels of
    /// this node.
    /// </summary>
    [NotNull] public ILinkedItemEnumerable<NodeLabel> Labels=>nodeData.NXY7;
    /// <summary>
    /// Negative sizes are clamped to zero. For example, width -5 with height 10 gives a size of (0,
    /// 10). The new label goes at the end of the label list.
    /// </summary>
    internal NodeLabel AddLabel(double width, double height) {
      NodeLabel nodeLabel = new NodeLabel(this, new LabelModelParameter(null, null, null, 0, -1), new SizeD(Math.Max(0, width), Math.Max(0, height)));
      nodeData.NXY7.Append(nodeLabel);
      return nodeLabel;
    }
    internal NodeLabel AddLabel([NotNull] IOrientedRectangle rectangle) {
      // The result of IXwg supplies both the label's parameter, found against the node's Layout,
      // and the label's size.
      IOrientedRectangle box = rectangle.IXwg();
      NodeLabel nodeLabel=new NodeLabel(this, LabelModelParameter.FindSimpleParameter(Layout, box), box.GetSize());
      nodeData.NXY7.Append(nodeLabel);
      return nodeLabel;
    }
    internal void InsertLabel([NotNull] NodeLabel label){
      // Reads the label's existing NextItem link. If that item is a label of this node, the label
      // is inserted just ahead of it; otherwise the label is appended.
      NodeLabel other=(NodeLabel)label.NextItem;
      if (other == null || other.Owner != this) nodeData.NXY7.Append(label);
      else nodeData.NXY7.Insert(label,other,RelativePosition.Before);
      // Ownership is set after the label is linked into the list.
      label.Owner=this;
    }
    internal void RemoveLabel(NodeLabel label){
      // Labels owned by another node, or by no node, are left alone.
      if (label.Owner != this) return;
      nodeData.NXY7.Remove(label);
      label.Owner = null;
    }
    /// <summary>
    /// Only the list is emptied. The labels' Owner fields are not reset here.
    /// </summary>
    internal void ClearLabels()=>nodeData.NXY7.Clear();

    /// <summary>
    /// Resets only the heads, tails and counts. The edges keep their own link fields.
    /// </summary>
    internal void ClearEdgeLists(){firstOutEdge=this.firstInEdge=this.lastInEdge=lastOutEdge=null;outEdgeCount=inEdgeCount=0;}

    [NotNull] public override string ToString() => Graph==null?"node without a graph":"node index:"+Index;

    // a function which allows to retrieve the data of this node
    [CanBeNull]
    public TData GetData<TData>([NotNull] NodeDataKey<TData> dataKey) {
      // A node outside any graph cannot resolve data keys, so this throws instead of returning the
      // fallback.
      if (ownerGraph == null) throw new ArgumentException("Cannot get data of a Node when it is not in a LayoutGraph.");
      IMapper<Node, TData> m = ownerGraph.Context.GetItemData(dataKey)!;
      // When the context has no mapper registered for the key, the key's FallbackValue is
      // returned.
      return m == null ? dataKey.FallbackValue : m[this];
    }

    /// <summary>
    /// Gets the index of this layout item.
    /// </summary>
    public int Index {
      get {
        // The graph flags stale indices and renumbers them on demand, so read Index rather than
        // rawIndex when the graph may have changed.
        if (ownerGraph.nodesChanged) ownerGraph.Perform_Reset_Node_Changes();
        return rawIndex;
      }
    }
    /// <summary>
    /// Returns the stored index without the renumbering that Index may trigger, so it can be stale
    /// after the graph changes.
    /// </summary>
    [SpecialName] internal int GetRawIndex()=>rawIndex;

    /// <summary>
    /// Gets the graph that contains this node.
    /// </summary>
    [CanBeNull] public LayoutGraph? Graph=>ownerGraph;

    #region enumeration classes
    /// <summary>
    /// Walks the combined sequence: the outgoing list from head to tail, then the incoming list.
    /// inIncoming records which list currentEdge belongs to, so the right link fields are followed.
    /// </summary>
    private sealed class CursorAll : ICursor<Edge> {
      public CursorAll(Node node) { this.node=node;ToFirst();}
      /// <summary>
      /// At the end of the outgoing list it continues at the first incoming edge. Past the last
      /// incoming edge, currentEdge becomes null and Ok turns false.
      /// </summary>
      public void Next() {
        if (!inIncoming) {
          currentEdge=currentEdge!.next;
          if(currentEdge==null){currentEdge=node.firstInEdge;inIncoming=true;}
        }else currentEdge=currentEdge.nextLinked;
      }
      /// <summary>
      /// Going backwards from the first incoming edge returns to the last outgoing edge.
      /// </summary>
      public void Previous() {
        if(inIncoming){
          currentEdge=currentEdge!.previousLinked;
          if(currentEdge==null){currentEdge=node.lastOutEdge;inIncoming=false;}
        }else currentEdge=currentEdge.previous;
      }
      /// <summary>
      /// With no outgoing edges, the cursor starts on the incoming list straight away.
      /// </summary>
      public void ToFirst() {
        currentEdge=node.firstOutEdge;
        if(currentEdge==null){currentEdge=node.firstInEdge;inIncoming=true;}else inIncoming=false;
      }
      /// <summary>
      /// Starts at the last incoming edge, or at the last outgoing edge when there are no incoming
      /// edges.
      /// </summary>
      public void ToLast() {
        currentEdge=node.lastInEdge;
        if(currentEdge==null){currentEdge=node.lastOutEdge;inIncoming=false;}else inIncoming=true;
      }
      public bool Ok => currentEdge != null;
      public Edge Current => currentEdge!;
      /// <summary>
      /// Reports the node's whole Degree, whatever the cursor's position.
      /// </summary>
      public int Count=>node.Degree;
      private bool inIncoming;
      internal Edge? currentEdge;
      [NotNull] private readonly Node node;
    }

    private sealed class CursorSOE : ICursor<Edge> {
      /// <summary>
      /// Starts at start when given, otherwise at the first outgoing edge. Stepping past either end
      /// leaves currentEdge null.
      /// </summary>
      internal CursorSOE(Node node,Edge? start=null){this.node=node;currentEdge=start??node.firstOutEdge;}
      public bool Ok => currentEdge != null;
      public void Next() { currentEdge=currentEdge!.next; }
      public void Previous() { currentEdge=currentEdge!.previous; }
      public void ToFirst() { currentEdge=node.firstOutEdge; }
      public void ToLast() { currentEdge=node.lastOutEdge; }
      public int Count => node.outEdgeCount;
      public Edge Current => currentEdge!;
      internal Edge? currentEdge;
      [NotNull]private readonly Node node;
    }

    private sealed class CursorSIE : ICursor<Edge> {
      /// <summary>
      /// The incoming-list counterpart of CursorSOE, stepping with nextLinked and previousLinked.
      /// </summary>
      public CursorSIE(Node node,Edge? start=null){this.node=node;currentEdge=start??node.firstInEdge;}
      public bool Ok => currentEdge != null;
      public void Next() { currentEdge=currentEdge!.nextLinked; }
      public void Previous() { currentEdge=currentEdge!.previousLinked; }
      public void ToFirst() { currentEdge=node.firstInEdge; }
      public void ToLast() { currentEdge=node.lastInEdge; }
      public int Count => node.inEdgeCount;
      public Edge Current => currentEdge!;
      internal Edge? currentEdge;
      [NotNull] private readonly Node node;
    }

    private sealed class CursorFA : ICursor<Node> {
      /// <summary>
      /// Moves a CursorAll and reports the other end of each edge, so neighbors appear in the
      /// combined outgoing-then-incoming order.
      /// </summary>
      internal CursorFA(Node node) { edges=new CursorAll(node);this.node=node; }
      public Node Current => edges.currentEdge!.Opposite(node);
      public void Next() { edges.Next();}
      public void Previous() { edges.Previous();}
      public void ToFirst() { edges.ToFirst(); }
      public void ToLast() { edges.ToLast();}
      public bool Ok => edges.Ok;
      public int Count => edges.Count;
      [NotNull]private readonly CursorAll edges;
      [NotNull]private readonly Node node;
    }

    private sealed class CursorInNodes : ICursor<Node> {
      /// <summary>
      /// The source of each incoming edge, which is a predecessor of this node.
      /// </summary>
      public Node Current => edges.currentEdge!.source;
      public CursorInNodes(Node node) { edges=new CursorSIE(node); }
      public bool Ok => edges.Ok;
      public void Next() { edges.Next(); }
      public void Previous() { edges.Previous(); }
      public void ToFirst() { edges.ToFirst(); }
      public void ToLast() { edges.ToLast(); }
      public int Count => edges.Count;
      [NotNull] private readonly CursorSIE edges;
    }

    private sealed class CursorOutNodes : ICursor<Node> {
      /// <summary>
      /// The target of each outgoing edge, which is a successor of this node.
      /// </summary>
      public Node Current => edges.currentEdge!.target;
      public CursorOutNodes(Node node) { edges=new CursorSOE(node); }
      public bool Ok => edges.Ok;
      public void Next() { edges.Next(); }
      public void Previous() { edges.Previous(); }
      public void ToFirst() { edges.ToFirst(); }
      public void ToLast() { edges.ToLast(); }
      public int Count => edges.Count;
      [NotNull] private readonly CursorSOE edges;
    }

    /// <summary>
    /// Exposes predecessors by reading the incoming edge views and mapping each edge to its source.
    /// </summary>
    private sealed class NodesBackward : ILinkedItemEnumerable<Node> {
      public NodesBackward(Node node) { this.node = node; }

      public IEnumerator<Node> GetEnumerator() {
        return new EnumeratorN(new EdgesDirected(node, true).GetEnumerator());
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }

      public ICursor<Node> GetCursor() {
        return node.GetPredecessorCursor();
      }

      public int Count => node.InDegree;

      public Node? First => node.FirstPredecessor;

      public Node? Last => node.LastPredecessor;

      public Node? this[int index] {
        get {
          // InEdges returns null for an index outside 0..InDegree-1, so this returns null for such
          // an index too.
          Edge? e = node.InEdges[index];
          return e?.Source;
        }
      }

      [NotNull] readonly Node node;

      private sealed class EnumeratorN : IEnumerator<Node> {
        private readonly IEnumerator<Edge> edges;

        public EnumeratorN(IEnumerator<Edge> edgeEnumerator) { edges = edgeEnumerator; }

        public void Dispose() { edges.Dispose(); }

        public bool MoveNext() { return edges.MoveNext(); }

        public void Reset() { edges.Reset(); }

        /// <summary>
        /// Maps the current incoming edge to its source.
        /// </summary>
        public Node Current => edges.Current?.source!;

        Object IEnumerator.Current => edges.Current?.source!;
      }
    }

    /// <summary>
    /// Exposes neighbors in the combined edge order, mapping each edge to the end that is not this
    /// node.
    /// </summary>
    private sealed class NodesAll : ILinkedItemEnumerable<Node> {
      public NodesAll(Node node) { this.node = node; }

      public IEnumerator<Node> GetEnumerator() {
        return new EnumeratorN(node);
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }

      public ICursor<Node> GetCursor() {
        return node.GetNeighborCursor();
      }

      public int Count => node.Degree;

      public Node? First => node.FirstNeighbor;

      public Node? Last => node.LastNeighbor;

      public Node? this[int index] {
        get {
          // Uses the combined-edge indexer, which also accepts negative indices counted from the
          // end.
          Edge? e = node.Edges[index];
          return e?.Opposite(node);
        }
      }

      [NotNull] readonly Node node;

      private sealed class EnumeratorN : IEnumerator<Node> {
        /// <summary>
        /// Wraps an enumerator over all edges and remembers the node, so each edge can be turned
        /// into its other end.
        /// </summary>
        public EnumeratorN(Node node) { edges=new EdgesAll(node).GetEnumerator(); this.node=node; }

        public void Dispose() { edges.Dispose(); }

        public bool MoveNext() { return edges.MoveNext(); }

        public void Reset() { edges.Reset(); }

        public Node Current => edges.Current?.Opposite(node)!;

        object IEnumerator.Current => edges.Current?.Opposite(node)!;

        private readonly IEnumerator<Edge> edges;
        [NotNull]private readonly Node node;
      }
    }


    private sealed class NodesForward : ILinkedItemEnumerable<Node> {
      public NodesForward(Node node) { this.node = node; }

      public IEnumerator<Node> GetEnumerator() {
        return new EnumeratorN(new EdgesDirected(node, false).GetEnumerator());
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }

      public ICursor<Node> GetCursor() {
        return node.GetSuccessorCursor();
      }

      public int Count => node.OutDegree;

      public Node? First => node.FirstSuccessor;

      public Node? Last => node.LastSuccessor;

      public Node? this[int index] {
        get {
          Edge? e = node.OutEdges[index];
          return e?.Target;
        }
      }

      [NotNull]readonly Node node;

      private sealed class EnumeratorN : IEnumerator<Node> {
        public EnumeratorN(IEnumerator<Edge> edgeEnumerator) { edges = edgeEnumerator; }

        public void Dispose() { edges.Dispose(); }

        public bool MoveNext() { return edges.MoveNext(); }

        public void Reset() { edges.Reset(); }

        /// <summary>
        /// Maps the current outgoing edge to its target.
        /// </summary>
        public Node Current => edges.Current?.target!;

        Object IEnumerator.Current => edges.Current?.target!;

        private readonly IEnumerator<Edge> edges;
      }
    }

    /// <summary>
    /// Views all incident edges as one sequence of Degree items, with the outgoing edges first.
    /// </summary>
    private sealed class EdgesAll : ILinkedItemEnumerable<Edge> {
      public EdgesAll(Node node) { this.node = node; }

      public IEnumerator<Edge> GetEnumerator() {
        return new EnumeratorE(node);
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }

      public ICursor<Edge> GetCursor() {
        return new CursorAll(node);
      }

      public int Count => node.Degree;

      public Edge? First => node.FirstEdge;

      public Edge? Last => node.LastEdge;

      public Edge? this[int i] {
        get {
          // Valid indices run from -Degree to Degree-1, and anything else yields null. For
          // example, with Degree 5 and OutDegree 3, index -2 becomes 3, which maps to InEdges[0].
          if (i >= node.Degree || i < -node.Degree) return null;
          if (i < 0) i += node.Degree;
          // The two ends are answered directly. Other indices go to the outgoing view below
          // OutDegree and to the incoming view at or above it.
          if (i == 0) return First;
          if (i == (node.Degree - 1)) return Last;
          return i >= node.OutDegree ? node.InEdges[i - node.OutDegree] : node.OutEdges[i];
        }
      }

      [NotNull] private readonly Node node;

      private sealed class EnumeratorE : IEnumerator<Edge> {

        public EnumeratorE(Node node) { this.node = node; }

        /// <summary>
        /// Only clears Current. Nothing else is held, so no further cleanup is needed.
        /// </summary>
        public void Dispose() { Current = null; }

        /// <summary>
        /// The first call positions on the first outgoing edge, or on the first incoming edge if
        /// the node has none. started tells this first call apart from the later ones.
        /// </summary>
        public bool MoveNext() {
          if (!started) {
            started = true;
            Current = node.firstOutEdge;
            if (Current == null) {
              inIncoming = true;
              Current = node.firstInEdge;
            }
            return Current != null;
          }
          // Moves along the current list. When the outgoing list runs out, it moves to the first
          // incoming edge. Once Current is null, every later call returns false.
          if (Current != null) {
            if (inIncoming) {
              Current = Current.nextLinked;
              return Current != null;
            }
            Current = Current.next;
            if (Current == null) {
              inIncoming = true;
              Current = node.firstInEdge;
              return Current != null;
            }
            return true;
          }
          return false;
        }

        /// <summary>
        /// Puts the enumerator back into its state before the first call, so the next MoveNext
        /// starts from the beginning again.
        /// </summary>
        public void Reset() {
          Current = null;
          started = false;
          inIncoming = false;
        }
        public Edge? Current { get; private set; }

        object IEnumerator.Current => Current!;

        [NotNull]private readonly Node node;
        private bool inIncoming;
        private bool started;
      }
    }

    /// <summary>
    /// A view of a single list, either incoming or outgoing as chosen by isIncoming, that also
    /// answers next and previous steps for the shared linked-item enumerator.
    /// </summary>
    private sealed class EdgesDirected : ILinkedItemEnumerable<Edge>,
                                    IReadOnlyList<Edge>,W3.INavigableSequence<Edge> {
      public EdgesDirected(Node node, bool incoming) { owner = node; isIncoming = incoming; }

      public Edge? this[int i] {
        get {
          // Out-of-range and negative indices give null instead of throwing.
          if (i >= 0 && i < Count) return LinkedItemEnumerableExtensions.GetAt<Edge>(this, i);
          return null;
        }
      }

      public ICursor<Edge> GetCursor() {
        if (!isIncoming)return owner.GetOutEdgeCursor(null);
        return owner.GetInEdgeCursor(null);
      }

      public int Count {
        get { return isIncoming?owner.inEdgeCount : owner.outEdgeCount; }
      }

      public Edge? First => isIncoming?owner.firstInEdge:owner.firstOutEdge;

      public Edge? Last => !isIncoming?owner.lastOutEdge:owner.lastInEdge;

      public Edge? GetNext(Edge edge) {
        // A null edge gives null. Otherwise the step follows the link field that belongs to the
        // chosen list.
        if(!isIncoming)return edge?.next;
        return edge?.nextLinked;
      }

      public Edge? GetPrevious(Edge edge) {
        if(!isIncoming)return edge?.previous;
        return edge?.previousLinked;
      }

      public IEnumerator<Edge> GetEnumerator() {
        return new zaldaNia.Utils.Collections.LinkedItemEnumerator<Edge>(this);
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }

      private readonly bool isIncoming;
      [NotNull]private readonly Node owner;
    }
    #endregion
  }

  /// <summary>
  /// Holds a node's layout and its label list. Nodes may each have their own instance or share the
  /// static one.
  /// </summary>
  internal sealed class NodeData { public NodeLayout YXYg; public NodeLabelEnumerable NXY7;
        /// <summary>
        /// Each new instance gets its own label list and the same initial layout values as the
        /// shared instance.
        /// </summary>
        internal NodeData() { YXYg = new NodeLayout(0,0,30,30);NXY7=new NodeLabelEnumerable(); }

        /// <summary>
        /// A single shared instance with an empty label enumerable, used by every node built while
        /// graph.IsStructureOnlyGraph holds.
        /// </summary>
        internal static readonly NodeData bXYW = new NodeData(){YXYg = new NodeLayout(0,0,30,30),NXY7 = NodeLabelEnumerable.Empty};
    }
}
