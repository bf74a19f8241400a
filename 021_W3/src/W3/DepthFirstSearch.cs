// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Layout.Graph;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>
  /// A depth-first search over a graph. Subclasses hear of each step: EnterNode when a node is reached
  /// (with its depth-first number), EncounterEdge before an edge is followed (with the node it leads to and
  /// whether it is a tree edge), LeaveEdge when the search comes back over a tree edge (with the node it
  /// led to), FinishNode when a node is done (with its depth-first and completion numbers) and FinishTree when a
  /// tree of the search is done (with its root). Each edge is followed once.
  /// </summary>
  internal abstract partial class DepthFirstSearch
  {
    private bool directed;
    private bool lookFurther = true;

    /// <summary>Whether only outgoing edges are followed (false: edges in either direction).</summary>
    public void SetDirected(bool directed) { this.directed = directed; }

    /// <summary>Whether the search goes on from unreached nodes once the start node's tree is done.</summary>
    public void SetLookFurther(bool lookFurther) { this.lookFurther = lookFurther; }

    public virtual void Start(LayoutGraph graph) { Start(graph, graph.Nodes.First); }

    public virtual void Start(LayoutGraph graph, Node start)
    {
      if (start == null) return;
      var dfsNumber = new int[graph.Nodes.Count];
      var followed = new HashSet<Edge>();
      int dfsCount = 0, completionCount = 0;
      Search(start, dfsNumber, followed, ref dfsCount, ref completionCount);
      if (!lookFurther) return;
      foreach (Node node in graph.Nodes.ToArray())
      {
        if (dfsNumber[node.Index] == 0) Search(node, dfsNumber, followed, ref dfsCount, ref completionCount);
      }
    }

    private void Search(Node root, int[] dfsNumber, HashSet<Edge> followed, ref int dfsCount, ref int completionCount)
    {
      // An explicit stack of (node, its edges, next position, edge it was reached by) keeps deep
      // graphs off the call stack.
      var stack = new Stack<(Node Node, Edge[] Edges, int Next, Edge Via)>();
      dfsNumber[root.Index] = ++dfsCount;
      EnterNode(root, dfsCount);
      stack.Push((root, EdgesOf(root), 0, null));
      while (stack.Count > 0)
      {
        var top = stack.Pop();
        if (top.Next < top.Edges.Length)
        {
          Edge edge = top.Edges[top.Next];
          stack.Push((top.Node, top.Edges, top.Next + 1, top.Via));
          if (!followed.Add(edge)) continue;
          Node other = edge.Opposite(top.Node);
          bool treeEdge = dfsNumber[other.Index] == 0;
          EncounterEdge(edge, other, treeEdge);
          if (treeEdge)
          {
            dfsNumber[other.Index] = ++dfsCount;
            EnterNode(other, dfsCount);
            stack.Push((other, EdgesOf(other), 0, edge));
          }
          continue;
        }
        FinishNode(top.Node, dfsNumber[top.Node.Index], ++completionCount);
        if (top.Via != null) LeaveEdge(top.Via, top.Node);
      }
      FinishTree(root);
    }

    private Edge[] EdgesOf(Node node) => (directed ? node.OutEdges : node.Edges).ToArray();

    protected virtual void EnterNode(Node start, int startNr) { }
    protected virtual void EncounterEdge(Edge edge, Node source, bool root) { }
    protected virtual void FinishTree(Node node) { }
    protected virtual void LeaveEdge(Edge edge, Node target) { }
    protected virtual void FinishNode(Node node, int treeNumber, int depthFirstIndex) { }
  }
}
