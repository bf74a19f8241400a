namespace W3 {
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  
  using zaldaNia.Layout;
  using zaldaNia.Layout.Orthogonal;
  using zaldaNia.Geometry;
  
  /// <summary>
  /// Routes edges through the faces of a planar embedding. For each edge a shortest
  /// path is computed in the dual graph, from the faces around the source to the
  /// faces around the target, so that the edge crosses as few edges as possible.
  /// </summary>
  internal class DualEdgeRouter{
    private readonly PlanarizationInfo graphData;
    private readonly EdgeInserter edgeInserter;
    
    /// <summary>
    /// The heap that is used for the shortest path computation. Heap elements consist
    /// of a node, its costs and its positions.
    /// </summary>
    internal DualEdgeRouter.Heap heap;
    
    /// <summary>
    /// The heap elements.
    /// </summary>
    internal DualEdgeRouter.HeapElement[] heapElements;
    
    /// <summary>
    /// The edge length.
    /// </summary>
    private int[] edgeLengths;
    
    private int[] distances;
    private zaldaNia.Layout.Graph.Edge[] predecessors;
    private zaldaNia.Utils.IMapper<Edge, int> edgeCosts;
    private readonly long maximumDuration;
    private readonly System.DateTime startTime;
    
    /// <summary>
    /// Used to check whether the computation should be stopped.
    /// </summary>
    private readonly zaldaNia.Layout.Graph.LayoutAbortController abortController;
    
    /// <summary>
    /// Initializes the router.
    /// </summary>
    /// <param name="graphData">the embedded input graph</param>
    /// <param name="maximumDuration">the maximum time of this step</param>
    public DualEdgeRouter(PlanarizationInfo graphData, long maximumDuration){
      this.edgeCosts = null;
      this.graphData = graphData;
      // Starts at twice the node count because each route adds a source and a target node to the
      // dual. ComputeRoute and ComputeShortestPaths grow the arrays by doubling when the dual is
      // larger.
      int capacity = 2 * this.graphData.GetGraph().Nodes.Count;
      this.edgeInserter = new EdgeInserter(graphData);
      // Sized for two entries per edge, one for each direction in the dual. It is also doubled on
      // demand.
      this.edgeLengths = new int[2 * this.graphData.GetGraph().Edges.Count];
      this.distances = new int[capacity];
      this.predecessors = new zaldaNia.Layout.Graph.Edge[capacity];
      this.heap = new DualEdgeRouter.Heap(capacity);
      this.heapElements = new DualEdgeRouter.HeapElement[capacity];
      this.startTime = TimeLimitClock.Start();
      this.abortController = graphData.GetGraph().Context.LayoutAbortController;
      this.maximumDuration = maximumDuration;
    }
    
    /// <summary>
    /// Sets the costs of crossing the edges. The keys of the mapper are the edges
    /// of the input graph.
    /// </summary>
    public void SetEdgeCosts(IMapper<Edge, int> edgeCosts){
      this.edgeCosts = edgeCosts;
    }
    
    /// <summary>
    /// Routes each of the given edges along a shortest path in the dual of the
    /// embedded graph and inserts it.
    /// </summary>
    /// <param name="edges">the edges to route</param>
    public void RouteEdges(YList<Edge> edges){
      DualGraph dual = new DualGraph((PlanarEmbedding) this.graphData, edges);
      dual.Register();
      foreach (Edge edge in edges){
        YList<Edge> path = this.ComputeRoute(edge, q28G.b28i, dual, null);
        this.edgeInserter.InsertEdge(path, edge);
      }
      dual.Unregister();
      dual.Dispose();
    }
    
    /// <summary>
    /// This method computes the number of crossings that are necessary to place the
    /// input edges with this heuristic.
    /// </summary>
    /// <param name="edges">the edges that should be routed</param>
    public int CountCrossings(YList<Edge> edges){
      int crossings = 0;
      DualGraph dual = new DualGraph((PlanarEmbedding) this.graphData, edges);
      dual.Register();
      foreach (Edge edge in edges){
        YList<Edge> path = this.ComputeRoute(edge, q28G.D28Q, dual, null);
        if (path != null) {
          crossings = crossings + path.Count;
        }
      }
      dual.Unregister();
      dual.Dispose();
      return crossings;
    }
    
    /// <summary>
    /// Routes the given edge along a shortest path in the dual graph and inserts it.
    /// </summary>
    /// <param name="edge">the edge to route</param>
    public void RouteEdge(Edge edge){
      DualGraph dual = new DualGraph((PlanarEmbedding) this.graphData);
      YList<Edge> path = this.ComputeRoute(edge, q28G.b28i, dual, null);
      this.edgeInserter.InsertEdge(path, edge);
      dual.Dispose();
    }
    
    /// <summary>
    /// This method performs the Dijkstra-based shortest path computation.
    /// </summary>
    /// <returns>YList</returns>
    /// <param name="edge">the edge that is routed</param>
    /// <param name="style">the output style</param>
    /// <param name="dual">the dual graph that is used</param>
    /// <param name="zeroEdges">the edges that cost nothing to cross</param>
    protected YList<Edge> ComputeRoute(Edge edge, q28G style, DualGraph dual, Edge[] zeroEdges){
      this.abortController.Check();
      LayoutGraph dualGraph = dual.GetGraph();
      // Every call adds a temporary source and target to the dual and removes them before
      // returning, so the dual's node count comes back to what it was.
      Node source = dualGraph.CreateNode((Node) null, (RectD?) null);
      Node target = dualGraph.CreateNode((Node) null, (RectD?) null);
      YList<Edge> path;
      // The source connects to every face around the edge's source node. The route may therefore
      // leave through any face around that node.
      foreach (Edge outEdge in edge.Source.OutEdges){
        Node faceNode = dual.GetNode(this.graphData.GetFace(outEdge));
        dualGraph.CreateEdge(source, faceNode, null, RelativePosition.After, null, RelativePosition.After);
      }
      foreach (Edge outEdge in edge.Target.OutEdges){
        Node faceNode = dual.GetNode(this.graphData.GetFace(outEdge));
        dualGraph.CreateEdge(faceNode, target, null, RelativePosition.After, null, RelativePosition.After);
      }
      while (this.predecessors.Length < dualGraph.Nodes.Count){
        this.predecessors = new zaldaNia.Layout.Graph.Edge[2 * this.predecessors.Length];
      }
      while (this.edgeLengths.Length < dualGraph.Edges.Count){
        this.edgeLengths = new int[2 * this.edgeLengths.Length];
      }
      while (this.distances.Length < dualGraph.Nodes.Count){
        this.distances = new int[2 * this.distances.Length];
      }
      // Every dual edge costs 1 by default, so the shortest path equals the number of crossings.
      // Custom costs from edgeCosts, or from the crossing-cost data, replace these values.
      ArrayOps.Fill(this.edgeLengths, 1);
      if (this.edgeCosts != null) {
        foreach (Edge primalEdge in this.graphData.GetGraph().Edges){
          Edge dualEdge = dual.GetDualEdge(primalEdge);
          this.edgeLengths[dualEdge.Index] = this.GetEdgeCost(primalEdge);
        }
      }
      else if (this.graphData.GetGraph().Context.GetItemData<double>(OrthogonalLayout.EdgeCrossingCostDataKey) != null) {
        foreach (Edge primalEdge in this.graphData.GetGraph().Edges){
          Edge dualEdge = dual.GetDualEdge(primalEdge);
          this.edgeLengths[dualEdge.Index] = this.graphData.GetSecondaryWeight(primalEdge);
        }
      }
      // Zero-cost edges are applied last so they override any cost set above. This lets an edge's
      // existing route be crossed for free.
      if (zeroEdges != null) {
        for (int i = 0; i < zeroEdges.Length; i++) {
          this.edgeLengths[zeroEdges[i].Index] = 0;
        }
      }
      this.ComputeShortestPaths(dualGraph, source, target, true, this.edgeLengths, this.distances, this.predecessors);
      path = ShortestPaths.uXk3(source, target, this.predecessors);
      // An unreachable target keeps the distance int.MaxValue, and the route is then null.
      if (this.distances[target.Index] == int.MaxValue) {
        path = null;
      }
      // Drops the first and last dual edges, which are the links to the temporary source and
      // target. Only real face-to-face crossings remain.
      if (path != null) {
        path.Pop();
        path.Remove(path.Last);
      }
      dualGraph.Remove(source);
      dualGraph.Remove(target);
      // D28Q returns the dual path and b28i converts it to primal edges. For CountCrossings the
      // dual path's length is the crossing count.
      switch (style){
        case q28G.D28Q:
          return path;
        case q28G.b28i:
          return this.ToPrimalEdges(dual, path);
        default:
          throw new System.Exception("Unknown return type style in EdgeRouter.routeEdge()");
      }
    }
    
    private int GetEdgeCost(Edge edge){
      // A temporary reverse edge has no entry of its own, so it is priced by the cost of its
      // original.
      if (this.graphData.IsTemporary(edge)) {
        return this.edgeCosts[this.graphData.GetReverse(edge)];
      }
      return this.edgeCosts[edge];
    }
    
    private YList<Edge> ToPrimalEdges(DualGraph dual, YList<Edge> dualPath){
      YList<Edge> result = new YList<Edge>();
      if (dualPath == null) {
        return null;
      }
      // An empty dual path means the endpoints share a face, so the edge is inserted with no
      // crossings.
      if (dualPath.tRP == 0) {
        return result;
      }
      zaldaNia.Layout.Graph.Edge dualEdge = null;
      zaldaNia.Layout.Graph.Edge primalEdge = null;
      // The path is walked backwards while each item is added at the front, so the result keeps
      // the dual path's order.
      for (zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = dualPath.LastCell; cell != null; cell = cell.Previous) {
        dualEdge = cell.Info;
        primalEdge = dual.GetOriginalEdge(dualEdge);
        result.AddFirst(primalEdge);
      }
      return result;
    }
    
    /// <summary>
    /// Tests if there is enough time left for the next iteration.
    /// </summary>
    private bool CanContinue(LayoutGraph graph){
      if (this.abortController.Check()) {
        return false;
      }
      // Small graphs, under 20 edges, and an unlimited duration are exempt from the time limit.
      // Only an abort request stops them.
      if (graph.Edges.Count < 20 || this.maximumDuration == long.MaxValue) {
        return true;
      }
      return this.maximumDuration > TimeLimitClock.ElapsedMilliseconds(this.startTime);
    }
    
    /// <summary>
    /// Reroutes edges to reduce the number of crossings.
    /// </summary>
    /// <param name="maximumRounds">the maximum number of rounds, -1 for no limit</param>
    /// <param name="edges">the edges to consider</param>
    public void ReduceCrossings(int maximumRounds, YList<Edge> edges){
      bool done = false;
      int rounds = 0;
      YList<Edge> path;
      int crossings = 0;
      DualGraph dual = new DualGraph((PlanarEmbedding) this.graphData);
      dual.Register();
      while (!done && this.CanContinue(this.graphData.GetGraph())) {
        // The list is rebuilt every round because rerouting changes how many segments each edge
        // has. Edges with a single segment have no crossings left to remove.
        YList<Edge> candidates = new YList<Edge>(edges.GetCursor());
        candidates.RemoveAll(new System.Predicate<Edge>(this.HasSingleSegment));
        if (candidates.Count == 0 || maximumRounds != -1 && rounds >= maximumRounds) {
          break;
        }
        rounds++;
        // Sorted by descending segment count, so the most-crossed edges are tried first.
        candidates.Sort(new System.Comparison<Edge>(this.CompareBySegmentCount));
        bool rerouted = false;
        foreach (Edge candidate in candidates){
          // Both directions of each current segment cost nothing. The new route is then compared
          // against the old one as if the old one were gone.
          Edge[] zeroEdges = new Edge[2 * this.graphData.GetSegments(candidate).Count];
          int index = 0;
          foreach (Edge segment in this.graphData.GetSegments(candidate)){
            Edge dualEdge = dual.GetDualEdge(segment);
            zeroEdges[index++] = dualEdge;
            zeroEdges[index++] = dual.GetReverse(dualEdge);
          }
          path = this.ComputeRoute(candidate, q28G.D28Q, dual, zeroEdges);
          crossings = 0;
          if (path.Count != 0) {
            foreach (Edge dualEdge in path){
              if (this.edgeLengths[dualEdge.Index] > 0) {
                crossings++;
              }
            }
          }
          // A route with k segments has k-1 crossings. The edge is rerouted only when the new path
          // strictly lowers that number, which makes sure the loop ends.
          if (this.graphData.GetSegments(candidate).Count - 1 > crossings) {
            this.RemoveRoute(candidate);
            path = this.ComputeRoute(candidate, q28G.b28i, dual, null);
            this.edgeInserter.InsertEdge(path, candidate);
            rerouted = true;
            // After one reroute the segments change, so the round ends and candidates are rebuilt
            // from scratch.
            break;
          }
        }
        // A round with no improvement ends the loop.
        if (!rerouted) {
          done = true;
        }
      }
      dual.Unregister();
      dual.Dispose();
    }
    
    public void ReduceCrossings(YList<Edge> edges){
      this.ReduceCrossings(-1, edges);
    }
    
    private void RemoveRoute(Edge edge){
      YList<Node> dummyNodes = new YList<Node>();
      foreach (Edge segment in this.graphData.GetSegments(edge)){
        // Every segment except the last ends in a dummy node. The segments are removed first and
        // the collected dummy nodes after them.
        if ((object) segment.Target != (object) edge.Target) {
          dummyNodes.Add(segment.Target);
        }
        this.graphData.RemoveEdge(segment);
      }
      foreach (Node dummyNode in dummyNodes){
        this.graphData.RemoveCrossing(dummyNode);
      }
    }
    
    /// <summary>
    /// This method performs the Dijkstra shortest path algorithm. Each time it finds a
    /// node that has not been touched before, it creates a heap element for this
    /// node. A node is touched by the algorithm if it is either already within
    /// the heap or has been removed from the heap.
    /// </summary>
    /// <param name="graph">in this graph the shortest path is computed</param>
    /// <param name="start">the start node</param>
    /// <param name="end">the goal node</param>
    /// <param name="directed">if true use the direction of an edge to connect nodes</param>
    /// <param name="length">the length of each edge</param>
    /// <param name="dist">the costs to reach each node </param>
    /// <param name="pred">its predecessor that caused a node to be touched by the dijkstra-algorithm</param>
    public void ComputeShortestPaths(LayoutGraph graph, Node start, Node end, bool directed, int[] length, int[] dist, Edge[] pred){
      int nodeCount = graph.Nodes.Count;
      while (this.heapElements.Length < nodeCount){
        this.heapElements = new DualEdgeRouter.HeapElement[2 * this.heapElements.Length];
      }
      int startIndex;
      for (int i = 0; i < nodeCount; i++) {
        pred[i] = null;
        dist[i] = int.MaxValue;
      }
      startIndex = start.Index;
      dist[startIndex] = 0;
      this.heap.Clear();
      this.heapElements[startIndex] = this.heap.Insert(0, start, this.heapElements[startIndex], startIndex);
      while (!this.heap.Empty){
        DualEdgeRouter.HeapElement min = this.heap.Min();
        this.heap.Remove(min);
        zaldaNia.Layout.Graph.Node node = min.node;
        // Stops as soon as the target leaves the heap. Distances of nodes not yet settled may then
        // be incomplete.
        if ((object) node == (object) end) {
          break;
        }
        int nodeIndex = min.nodeIndex;
        int nodeDistance = dist[nodeIndex];
        // Only out edges are followed, so the search is always directed even if the directed
        // parameter is false.
        for (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next){
          zaldaNia.Layout.Graph.Node opposite = edge.Target;
          int oppositeIndex = opposite.Index;
          int newDistance = nodeDistance + length[edge.Index];
          // A node is untouched when it has no predecessor and is not the start. That skips the
          // decrease step and inserts the node with its first distance.
          if (pred[oppositeIndex] == null && (object) opposite != (object) start) {
            dist[oppositeIndex] = newDistance;
            this.heapElements[oppositeIndex] = this.heap.Insert(newDistance, opposite, this.heapElements[oppositeIndex], oppositeIndex);
          }
          else {
            if (newDistance >= dist[oppositeIndex]) {
              continue;
            }
            dist[oppositeIndex] = newDistance;
            this.heap.DecreaseCost(this.heapElements[oppositeIndex], newDistance);
          }
          pred[oppositeIndex] = edge;
        }
      }
    }
    
    private bool HasSingleSegment(Edge edge){
      return this.graphData.GetSegments(edge).Count == 1;
    }
    
    private int CompareBySegmentCount(Edge first, Edge second){
      Edge edge1 = first;
      Edge edge2 = second;
      int count1 = this.graphData.GetSegments(edge1).Count;
      int count2 = this.graphData.GetSegments(edge2).Count;
      if (count1 == count2) {
        return 0;
      }
      if (count1 > count2) {
        return -1;
      }
      return 1;
    }
    
    /// <summary>
    /// A heap element. In addition to a node it stores costs and
    /// the positions of the node and of the element in the heap.
    /// </summary>
    internal sealed class HeapElement{
      internal int cost;
      internal Node node;
      internal int nodeIndex;
      internal int heapIndex;
      internal HeapElement(int cost, Node node, int heapIndex, int nodeIndex){
        this.cost = cost;
        this.node = node;
        this.heapIndex = heapIndex;
        this.nodeIndex = nodeIndex;
      }
    }
    
    /// <summary>
    /// A special heap class for building the shortest path. It provides two
    /// special methods to extract the next element. Another method can be
    /// used to test if the heap has elements or not.
    /// </summary>
    internal sealed class Heap{
      private DualEdgeRouter.HeapElement[] elements;
      private int size;
      private int capacity;
      internal Heap(int capacity){
        // Slot 0 is a sentinel for SiftUp and slot size+1 is used by SiftDown, hence the two extra
        // slots.
        this.elements = new DualEdgeRouter.HeapElement[capacity + 2];
        this.size = 0;
        this.capacity = capacity;
      }
      
      /// <summary>
      /// Method to insert a new element into the heap. If one exists, it is
      /// reused instead of allocating a new one.
      /// </summary>
      public DualEdgeRouter.HeapElement Insert(int cost, Node node, DualEdgeRouter.HeapElement reusable, int nodeIndex){
        DualEdgeRouter.HeapElement element;
        // Grows by 1024 slots at a time, keeping the two extra slots.
        if (this.size == this.capacity) {
          this.capacity = this.capacity + 1024;
          DualEdgeRouter.HeapElement[] newElements = new DualEdgeRouter.HeapElement[this.capacity + 2];
          System.Array.Copy(this.elements, 0, newElements, 0, this.elements.Length);
          this.elements = newElements;
        }
        this.size++;
        if (reusable == null) {
          element = new DualEdgeRouter.HeapElement(cost, node, this.size, nodeIndex);
        }
        else {
          element = reusable;
          reusable.cost = cost;
          reusable.node = node;
          reusable.heapIndex = this.size;
          reusable.nodeIndex = nodeIndex;
        }
        this.SiftUp(this.size, element);
        return element;
      }
      
      /// <summary>
      /// Clears the heap.
      /// </summary>
      public void Clear(){
        for (int i = 1; i <= this.size; i++) {
          this.elements[i] = null;
        }
        this.size = 0;
      }
      
      /// <summary>
      /// Method to insert elements from below according to their cost.
      /// </summary>
      public void SiftUp(int index, DualEdgeRouter.HeapElement element){
        // The element itself sits in slot 0 and stops the climb at the root, because parent.cost >
        // element.cost fails there.
        this.elements[0] = element;
        int parentIndex = index / 2;
        DualEdgeRouter.HeapElement parent = this.elements[parentIndex];
        while (parent.cost > element.cost){
          this.elements[index] = parent;
          parent.heapIndex = index;
          index = parentIndex;
          // The heap is 1-based, so the parent of index i is i/2. For example, index 5 has parent
          // 2.
          parentIndex = parentIndex >> 1;
          parent = this.elements[parentIndex];
        }
        this.elements[index] = element;
        element.heapIndex = index;
      }
      
      /// <summary>
      /// Method to insert elements from the top downwards into the tree according
      /// to their cost.
      /// </summary>
      public void SiftDown(int index, DualEdgeRouter.HeapElement element){
        int childIndex = index << 1;
        // The last element is copied one slot past the end. This lets the right-child comparison
        // read a slot when childIndex equals size.
        this.elements[this.size + 1] = this.elements[this.size];
        for (; childIndex <= this.size; childIndex = childIndex << 1){
          DualEdgeRouter.HeapElement child = this.elements[childIndex];
          if (childIndex < this.size && this.elements[childIndex + 1].cost < child.cost) {
            child = this.elements[childIndex = childIndex + 1];
          }
          if (element.cost <= child.cost) {
            break;
          }
          this.elements[index] = child;
          child.heapIndex = index;
          index = childIndex;
        }
        this.elements[index] = element;
        element.heapIndex = index;
      }
      
      /// <summary>
      /// Method to remove an element from the heap.
      /// </summary>
      public void Remove(DualEdgeRouter.HeapElement element){
        DualEdgeRouter.HeapElement last = this.elements[this.size];
        this.elements[this.size] = null;
        this.size--;
        if ((object) element != (object) last) {
          // The last element fills the removed slot and moves down or up depending on its cost
          // relative to the one removed.
          if (last.cost > element.cost) {
            this.SiftDown(element.heapIndex, last);
          }
          else {
            this.SiftUp(element.heapIndex, last);
          }
        }
      }
      
      /// <summary>
      /// Method to decrease the cost of a heap element.
      /// </summary>
      public void DecreaseCost(DualEdgeRouter.HeapElement element, int cost){
        element.cost = cost;
        this.SiftUp(element.heapIndex, element);
      }
      
      /// <summary>
      /// The first element in the heap is always the one with the lowest cost.
      /// </summary>
      public DualEdgeRouter.HeapElement Min(){
        return this.elements[1];
      }
      
      /// <summary>
      /// Returns true if the heap is empty, false otherwise.
      /// </summary>
      public bool Empty{
        get{
          return this.size == 0;
        }
      }
      
      /// <summary>
      /// Returns the number of items in the heap
      /// </summary>
      public int Size(){
        return this.size;
      }
    }
  }
}
