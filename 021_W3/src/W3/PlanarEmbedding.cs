namespace W3 {
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  
  using W3;
  using zaldaNia.Layout;
  
  using System;
  
  using System.Collections.Generic;
  
  
  /// <summary>
  /// This class keeps the faces of a planar embedded graph. Each edge has a reverse
  /// edge and belongs to exactly one face.
  /// </summary>
  internal class PlanarEmbedding{
    /// <summary>
    /// The graph which is embedded.
    /// </summary>
    protected LayoutGraph graph;
    
    /// <summary>
    /// The internal data structure for the faces.
    /// </summary>
    public YList<Face> faces;
    
    /// <summary>
    /// The outer face.
    /// </summary>
    protected Face outerFace;
    private readonly IMapper<Edge, EdgeInfo> edgeInfos;
    private readonly INextEdgeProvider faceSuccessor;
    
    /// <summary>
    /// Creates a new instance for the specified graph.
    /// </summary>
    /// <param name="graph">the graph to embed</param>
    public PlanarEmbedding(LayoutGraph graph){
      this.faceSuccessor = new FaceSuccessor(this);
      this.graph = graph;
      this.edgeInfos = graph.CreateEdgeDataMap<EdgeInfo>();
      this.faces = new YList<Face>();
    }
    
    /// <summary>
    /// The graph that is embedded.
    /// </summary>
    public LayoutGraph GetGraph(){
      return this.graph;
    }
    
    /// <summary>
    /// Creates a temporary reverse edge for the given edge.
    /// </summary>
    /// <param name="edge">the edge to create the reverse edge for</param>
    /// <returns>Edge</returns>
    public Edge CreateReverseEdge(Edge edge){
      // The reverse edge is a real graph edge, marked temporary so that Dispose removes it again.
      Edge reverse = this.graph.CreateEdge(edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
      this.SetReverse(edge, reverse);
      this.GetInfo(reverse).SetTemporary(true);
      return reverse;
    }
    
    /// <summary>
    /// Makes the two given edges reverse edges of each other.
    /// </summary>
    public void SetReverse(Edge edge, Edge reverse){
      this.GetInfo(edge).SetReverseEdge(reverse);
      this.GetInfo(reverse).SetReverseEdge(edge);
    }
    
    /// <summary>
    /// Returns the reverse edge of the given edge.
    /// </summary>
    public Edge GetReverse(Edge edge){
      return this.GetInfo(edge).GetReverseEdge();
    }
    
    /// <summary>
    /// This method returns all faces.
    /// </summary>
    public ILinkedItemEnumerable<Face> GetFaces(){
      return this.faces;
    }
    
    public Face GetOuterFace(){
      return this.outerFace;
    }
    
    public void SetOuterFace(Face face){
      this.outerFace = face;
    }
    
    /// <summary>
    /// Returns the number of contained faces.
    /// </summary>
    public int FaceCount(){
      return this.faces.Count;
    }
    
    /// <summary>
    /// Returns the face containing the given edge.
    /// </summary>
    /// <param name="edge">the edge to find the face of</param>
    /// <returns>the face</returns>
    public Face GetFace(Edge edge){
      return this.GetInfo(edge).GetFace();
    }
    
    /// <summary>
    /// Stores the face for a given edge.
    /// </summary>
    public void SetFace(Edge edge, Face face){
      this.GetInfo(edge).SetFace(face);
    }
    
    public void NormalizeFaces(){
      DualGraph dual = new DualGraph(this);
      dual.TransferEmbedding();
      dual.Dispose();
    }
    
    /// <summary>
    /// Computes the faces of the graph. The outer face is reset.
    /// </summary>
    public void CalculateFaces(){
      this.CalculateFaces(this.faceSuccessor);
    }
    
    public void CalculateFaces(INextEdgeProvider successor){
      this.faces = new YList<Face>();
      // With no edges the face list stays empty and the outer face is left unchanged.
      if (this.graph.Edges.Count == 0) {
        return;
      }
      bool[] visited = new bool[this.graph.Edges.Count];
      foreach (Edge edge in this.graph.Edges){
        if (!visited[edge.Index]) {
          this.CreateFace(edge, successor, visited);
        }
      }
      // Faces are rebuilt as new objects, so the previous outer face would no longer be among them
      // and is cleared.
      this.SetOuterFace(null);
    }
    
    public Face CreateFace(Edge edge, INextEdgeProvider successor, bool[] visited){
      Face face = new Face();
      Edge first = edge;
      bool open = true;
      while (open){
        face.Append(edge);
        this.GetInfo(edge).SetFace(face);
        visited[edge.Index] = true;
        Edge next = successor.GetNextEdge(edge);
        // Reaching an edge already visited before closing the cycle means two faces would share an
        // edge, so the input is not a valid embedding.
        if (visited[next.Index]) {
          if ((object) next == (object) first) {
            open = false;
          }
          else {
            throw new System.Exception("Graph is not Planar !");
          }
        }
        edge = next;
      }
      this.faces.Add(face);
      return face;
    }
    
    /// <summary>
    /// Creates a new face mapper. It can be used to map information for a whole face.
    /// </summary>
    public IMapper<Face, TValue> CreateFaceMap<TValue>(){
      return new FaceMap<TValue>();
    }
    
    /// <summary>
    /// Disposes a generated mapper.
    /// A dispose method is useful to free memory if the mapper is not needed anymore.
    /// </summary>
    public void DisposeFaceMap<TValue>(IMapper<Face, TValue> map){
      ((FaceMap<TValue>)map).m2MD();
    }
    
    /// <summary>
    /// Returns the out edge following the given one at the same node, cyclically.
    /// </summary>
    public Edge GetCyclicNextOutEdge(Edge edge){
      // Wraps to the node's first out edge after the last one, which makes the order cyclic.
      return edge.Next ?? edge.Source.FirstOutEdge;
    }
    
    /// <summary>
    /// Returns the out edge preceding the given one at the same node, cyclically.
    /// </summary>
    public Edge GetCyclicPreviousOutEdge(Edge edge){
      return edge.Previous ?? edge.Source.LastOutEdge;
    }
    
    protected Edge GetFaceSuccessor(Edge edge){
      // The face successor of an edge is the edge after its reverse in cyclic order. This needs
      // every edge to have a reverse set.
      return this.GetCyclicNextOutEdge(this.GetReverse(edge));
    }
    
    /// <summary>
    /// Returns whether the faces form a consistent planar embedding of the graph.
    /// </summary>
    public bool IsConsistent(){
      LayoutGraph graph = this.GetGraph();
      bool[] seen = new bool[graph.Edges.Count];
      int nodeCount;
      for (int i = 0; i < graph.Edges.Count; i++) {
        seen[i] = false;
      }
      foreach (Face face in this.GetFaces()){
        foreach (Edge edge in face.GetEdges()){
          if (seen[edge.Index]) {
            return false;
          }
          seen[edge.Index] = true;
        }
      }
      foreach (Edge edge in this.graph.Edges){
        if (!seen[edge.Index]) {
          return false;
        }
      }
      Edge[] pair;
      IEdgeArrayCursor cursor;
      foreach (Face face in this.GetFaces()){
        pair = new Edge[2];
        cursor = face.GetEdgePairCursor();
        while (cursor.Ok){
          cursor.HNi4(pair);
          // Consecutive edges in a face must connect end to start.
          if ((object) pair[0].Target != (object) pair[1].Source) {
            return false;
          }
          cursor.Next();
        }
      }
      foreach (Face face in this.GetFaces()){
        foreach (Edge edge in face.GetEdges()){
          if ((object) this.GetFace(edge) != (object) face) {
            return false;
          }
        }
      }
      ICursor<Edge> edgeCursor;
      Edge current;
      Edge next;
      Edge reverse;
      foreach (Face face in this.GetFaces()){
        edgeCursor = face.GetEdges().GetCursor();
        while (edgeCursor.Ok){
          current = edgeCursor.Current;
          mXNt.SXNh<Edge>(edgeCursor);
          next = edgeCursor.Current;
          mXNt.QXNq<Edge>(edgeCursor);
          reverse = this.GetReverse(current);
          // Each face step must match the successor rule: the next out edge after the reverse of
          // the current edge gives the following one.
          if ((object) this.GetCyclicNextOutEdge(reverse) != (object) next) {
            return false;
          }
          edgeCursor.Next();
        }
      }
      nodeCount = graph.Nodes.Count;
      int edgeCount = graph.Edges.Count;
      int faceCount = this.GetFaces().Count;
      int componentCount = W3.GraphConnectivity.FindConnectedComponents(graph, null).Length;
      int isolatedNodeCount = System.Linq.Enumerable.Count<zaldaNia.Layout.Graph.Node>(graph.Nodes, node => node.Degree == 0);
      // Edges come in reverse pairs, so edgeCount/2 is the true edge count. This applies Euler's
      // formula per component, with isolated nodes left out. For example, a triangle gives 6/2 + 2
      // - 3 - 0 - 2 = 0.
      if ((edgeCount / 2 + 2 * componentCount - nodeCount - isolatedNodeCount - faceCount) / 2 == 0) {
        return true;
      }
      return false;
    }
    
    public virtual void Dispose(){
      // Only temporary reverse edges are removed, so the original graph is restored before the
      // edge data map is disposed.
      foreach (Edge edge in this.graph.Edges){
        if (this.IsTemporary(edge)) {
          this.graph.Remove(edge);
        }
      }
      this.graph.DisposeDataMap<EdgeInfo>(this.edgeInfos);
    }
    
    public bool HasValidOuterFace(){
      if (this.GetOuterFace() == null) {
        return false;
      }
      Face outer = this.GetOuterFace();
      bool found = false;
      foreach (Face face in this.GetFaces()){
        if ((object) outer == (object) face) {
          found = true;
        }
      }
      return found;
    }
    
    public override string ToString(){
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      builder.Append("Facelist:\n");
      foreach (Face face in this.GetFaces()){
        builder.Append("Face :");
        if ((object) face == (object) this.outerFace) {
          builder.Append("  --> Outer-Face <---");
        }
        builder.Append("\n");
        builder.Append((object) face);
        builder.Append("\n");
      }
      return builder.ToString();
    }
    
    /// <summary>
    /// Marks an edge as temporary.
    /// </summary>
    /// <param name="edge">the edge to be marked</param>
    public void MarkAsTemporary(Edge edge){
      this.SetTemporary(edge, true);
    }
    
    public void SetTemporary(Edge edge, bool temporary){
      this.GetInfo(edge).SetTemporary(temporary);
    }
    
    public bool IsTemporary(Edge edge){
      return this.GetInfo(edge).IsTemporary();
    }
    
    /// <summary>
    /// Prints out a cyclic outedge order.
    /// </summary>
    public void PrintOutEdgeOrder(){
      DebugOutput.WriteLine("CIRCULAR OUTEDGE ORDER");
      foreach (Node node in this.graph.Nodes){
        string prefix = "Node: ";
        zaldaNia.Layout.Graph.Node current = node;
        string text;
        if (node == null) {
          text = null;
        }
        else {
          text = current.ToString();
        }
        DebugOutput.WriteLine(prefix + text);
        ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(null);
        cursor.ToFirst();
        while (cursor.Ok){
          DebugOutput.WriteLine("  edge: " + (cursor.Current)?.ToString());
          cursor.Next();
        }
      }
    }
    
    /// <summary>
    /// Prints out the current faceslist.
    /// </summary>
    public void PrintFaces(){
      DebugOutput.WriteLine("SHOWING FACES");
      foreach (Face face in this.GetFaces()){
        string prefix = "Face: ";
        Face current = face;
        string text;
        if (face == null) {
          text = null;
        }
        else {
          text = current.ToString();
        }
        DebugOutput.WriteLine(prefix + text);
      }
    }
    
    /// <summary>
    /// Entries are created lazily, so every edge, including new ones, has an info object when
    /// asked.
    /// </summary>
    protected EdgeInfo GetInfo(Edge edge){
      EdgeInfo info = this.edgeInfos[edge];
      if (info == null) {
        info = this.CreateEdgeInfo();
        this.edgeInfos[edge] = info;
      }
      return info;
    }
    
    protected virtual EdgeInfo CreateEdgeInfo(){
      return new EdgeInfo();
    }
    
    private sealed class FaceSuccessor: INextEdgeProvider{
      private readonly PlanarEmbedding embedding;
      public FaceSuccessor(PlanarEmbedding embedding){
        this.embedding = embedding;
      }
      public Edge GetNextEdge(Edge edge){
        return this.embedding.GetFaceSuccessor(edge);
      }
    }
    
    /// <summary>
    /// The data stored for an edge: its reverse edge, its face and whether it
    /// is temporary.
    /// </summary>
    public class EdgeInfo{
      private Edge reverseEdge;
      private bool temporary;
      private Face face;
      internal void SetReverseEdge(Edge edge){
        this.reverseEdge = edge;
      }
      
      /// <summary>
      /// Returns the reverse edge of the edge.
      /// </summary>
      /// <returns>the reverse edge</returns>
      internal Edge GetReverseEdge(){
        return this.reverseEdge;
      }
      
      internal bool IsTemporary(){
        return this.temporary;
      }
      
      internal void SetTemporary(bool temporary){
        this.temporary = temporary;
      }
      
      internal Face GetFace(){
        return this.face;
      }
      
      internal void SetFace(Face face){
        this.face = face;
      }
      
      public EdgeInfo(){
      }
    }
  }
}
