// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Analysis
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public partial class LayoutGraphAlgorithms
  {
    /// <summary>Whether the directed graph has no cycle (a topological order exists).</summary>
    public static bool IsAcyclic(LayoutGraph graph) => TopologicalSorting.IsAcyclic(graph, new int[graph.Nodes.Count]);

    public static bool HasCycle(LayoutGraph graph) => !IsAcyclic(graph);

    internal partial class Intersection
    {
    }

    /// <summary>Called for each edge the depth-first search meets at <paramref name="node"/>; <paramref name="treeEdge"/> tells whether it leads to a new node.</summary>
    public delegate void DfsEdgeTraversing(Edge edge, Node node, bool treeEdge);

    /// <summary>Called when the depth-first search starts a further tree at <paramref name="node"/>.</summary>
    public delegate void DfsNextTreeVisiting(Node node);

    /// <summary>
    /// Runs a depth-first search from <paramref name="start"/> and reports its events to the given callbacks (each may be null).
    /// </summary>
    public static void Dfs(LayoutGraph graph, Node start, bool directed, bool processAllNodes,
      System.Action<Node, int> nodeEntered, System.Action<Node, int, int> nodeFinished,
      DfsEdgeTraversing edgeTraversing, System.Action<Edge, Node> edgeLeft, DfsNextTreeVisiting nextTreeVisiting)
    {
      var dfs = new CallbackDfs(nodeEntered, nodeFinished, edgeTraversing, edgeLeft, nextTreeVisiting);
      dfs.SetDirected(directed);
      dfs.SetProcessAllNodes(processAllNodes);
      dfs.Start(graph, start);
    }

    private sealed class CallbackDfs : DfsTraverser
    {
      private readonly System.Action<Node, int> nodeEntered;
      private readonly System.Action<Node, int, int> nodeFinished;
      private readonly DfsEdgeTraversing edgeTraversing;
      private readonly System.Action<Edge, Node> edgeLeft;
      private readonly DfsNextTreeVisiting nextTreeVisiting;

      internal CallbackDfs(System.Action<Node, int> nodeEntered, System.Action<Node, int, int> nodeFinished,
        DfsEdgeTraversing edgeTraversing, System.Action<Edge, Node> edgeLeft, DfsNextTreeVisiting nextTreeVisiting)
      {
        this.nodeEntered = nodeEntered;
        this.nodeFinished = nodeFinished;
        this.edgeTraversing = edgeTraversing;
        this.edgeLeft = edgeLeft;
        this.nextTreeVisiting = nextTreeVisiting;
      }

      protected override void EnterNode(Node node, int dfsNumber) => nodeEntered?.Invoke(node, dfsNumber);
      protected override void FinishNode(Node node, int dfsNumber, int finishNumber) => nodeFinished?.Invoke(node, dfsNumber, finishNumber);
      protected override void EncounterEdge(Edge edge, Node node, bool treeEdge) => edgeTraversing?.Invoke(edge, node, treeEdge);
      protected override void LeaveEdge(Edge edge, Node node) => edgeLeft?.Invoke(edge, node);
      protected override void EnterNewRoot(Node v) => nextTreeVisiting?.Invoke(v);
    }
  }
}
