namespace W3 {
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  
  using zaldaNia.Layout;
  using zaldaNia.Geometry;
  
  /// <summary>
  /// Planarizes a graph by deleting a part of it, so that the rest can be embedded.
  /// </summary>
  internal sealed class PlanaritySimplifier{
    /// <summary>
    /// The embedder that does the actual work.
    /// </summary>
    internal PlanarEmbedder embedder;
    
    public PlanaritySimplifier(){
      this.embedder = new PlanarEmbedder();
    }
    
    /// <summary>
    /// Tests whether the given graph is planar.
    /// </summary>
    public bool IsPlanar(zaldaNia.Layout.Graph.LayoutGraph graph){
      // Only delegates to the embedder; this class keeps no state of its own.
      return this.embedder.eNSU(graph);
    }
    
    /// <summary>
    /// Deletes a part of the given graph so that the rest can be embedded.
    /// Returns whether this succeeded.
    /// </summary>
    public bool Simplify(PlanarizationInfo graphData){
      return this.embedder.oNiB(graphData);
    }
    
    /// <summary>
    /// This method returns a list of edges that have to be reinserted into the
    /// planar layout graph.
    /// </summary>
    /// <returns>YList</returns>
    public YList<Edge> GetDeletedEdges(){
      return this.embedder.r2iL();
    }
    
    /// <summary>
    /// This method reinserts a deleted part of the graph into an embedded graph.
    /// </summary>
    /// <param name="graphData">the embedded graph</param>
    public bool ReinsertDeletedPart(PlanarizationInfo graphData){
      return this.embedder.A2iN(graphData);
    }
  }
  
  /// <summary>
  /// Planarizes with the simplifier where it can and otherwise falls back to the given handler. It
  /// remembers which one ran, so that the edges still to be embedded are asked of that same
  /// planarizer.
  /// </summary>
  internal sealed class SimplifyingPlanarizer: IEdgeRemovalPlanarizer {
    /// <summary>
    /// the planarizer to be used for non-planar graphs
    /// </summary>
    internal IEdgeRemovalPlanarizer nonPlanarHandler;
    
    /// <summary>
    /// the number of the planarizer that is used to create the planarization
    /// 0: not determined yet
    /// 1: PlanaritySimplifier
    /// 2: the handler for non-planar graphs
    /// </summary>
    private int usedPlanarizer;
    
    private readonly PlanaritySimplifier simplifier;
    
    /// <summary>
    /// The handler is required because it is the only path taken when simplification fails.
    /// </summary>
    public SimplifyingPlanarizer(IEdgeRemovalPlanarizer nonPlanarHandler){
      this.nonPlanarHandler = null;
      if (nonPlanarHandler == null) {
      throw new System.ArgumentException("You must specify a handler for non-planar graphs!");
    }
      this.nonPlanarHandler = nonPlanarHandler;
      this.simplifier = new PlanaritySimplifier();
    }
    
    /// <summary>
    /// compute the planarization of the graph.
    /// </summary>
    public void cNit(PlanarizationInfo graphData){
      // The simplifier is always tried first, and the handler runs only when it reports failure.
      if (this.simplifier.Simplify(graphData)) {
        this.usedPlanarizer = 1;
      } else 
      {
        this.nonPlanarHandler.cNit(graphData);
        this.usedPlanarizer = 2;
      }
    }
    
    /// <summary>
    /// returns the edges that should be embedded after planarization
    /// </summary>
    public YList<Edge> vNiq(){
      // The value stays 0 until cNit has run, so asking for the edges before planarizing throws.
      if (this.usedPlanarizer == 0) {
        throw new System.Exception("Invalid Execution Order: call \u0027createPlanarization\u0027 first!");
      }
      if (this.usedPlanarizer == 1) {
        return this.simplifier.GetDeletedEdges();
      }
      // Any value other than 0 or 1 means the handler produced the planarization, so its own edge
      // list is returned.
      return this.nonPlanarHandler.vNiq();
    }
  }
}
