namespace W3 {
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  
  using zaldaNia.Layout;
  
  /// <summary>
  /// Removes the self-loops from a graph and stores them in a list. Later, each
  /// self-loop is reinserted in such a way that it cannot destroy a previously
  /// found planarization.
  /// </summary>
  internal sealed class SelfLoopReinserter{
    private readonly YList<Edge> removedSelfLoops;
    private readonly PlanarizationInfo graphData;
    
    public SelfLoopReinserter(PlanarizationInfo graphData){
      this.removedSelfLoops = new YList<Edge>();
      this.graphData = graphData;
    }
    
    /// <summary>
    /// remove all self-loops from the input graph and store them in memory to
    /// reinsert them in a second step.
    /// </summary>
    public void RemoveSelfLoops(){
      // Removed loops are kept so that ReinsertSelfLoops can put back these same edge objects
      // later.
      LayoutGraph graph = this.graphData.GetGraph();
      foreach (Edge edge in graph.Edges){
        if (edge.SelfLoop) {
          this.removedSelfLoops.Push(edge);
          graph.Remove(edge);
        }
      }
    }
    
    /// <summary>
    /// reinserts all removed self-loops into the given graph, so that these
    /// self-loops do not create additional crossings.
    /// </summary>
    public void ReinsertSelfLoops(){
      LayoutGraph graph = this.graphData.GetGraph();
      // Loops are put back one at a time, and each one updates the faces before the next is
      // placed.
      foreach (Edge selfLoop in this.removedSelfLoops){
        // A node with no other edges has no face to join. The faces are recomputed from scratch
        // and the first face becomes the outer face.
        if (selfLoop.Source.Degree == 0) {
          graph.Reinsert(selfLoop);
          this.graphData.CreateReverseEdge(selfLoop);
          this.graphData.CalculateFaces();
          this.graphData.SetOuterFace(this.graphData.GetFaces().First);
        } else 
        {
          Edge reference = null;
          // The first out edge is taken as a fallback. Any later out edge whose face holds a
          // single edge replaces it, so the last such edge is the one used.
          foreach (Edge outEdge in selfLoop.Source.OutEdges){
            if (reference == null) {
              reference = outEdge;
            }
            else if (this.graphData.GetFace(outEdge).GetEdges().Count == 1) {
              reference = outEdge;
            }
          }
          // The loop must be back in the graph before k28t can place it next to the reference
          // edge.
          graph.Reinsert(selfLoop);
          this.graphData.InsertPendantEdge(reference, selfLoop);
          this.graphData.NormalizeFaces();
        }
      }
    }
  }
}
