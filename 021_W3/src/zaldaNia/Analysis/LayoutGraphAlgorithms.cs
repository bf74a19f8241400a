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
      private readonly IntersectionItemKind type;
      private IList<PointD> points;

      internal Intersection(IntersectionItemKind type, object item1, object item2)
      {
        this.type = type;
        Item1 = item1;
        Item2 = item2;
      }

      internal Intersection(IntersectionItemKind type, object item1, object item2, LineSegment segment) : this(type, item1, item2)
      {
        FirstSegment = segment;
      }

      internal Intersection(IntersectionItemKind type, Edge edge1, Edge edge2, LineSegment segment1, LineSegment segment2, int index1, int index2) : this(type, edge1, edge2, segment1)
      {
        SecondSegment = segment2;
        FirstSegmentIndex = index1;
        SecondSegmentIndex = index2;
      }

      public object Item1 { get; }

      public object Item2 { get; }

      /// <summary>The segment of the first item that is hit.</summary>
      internal LineSegment FirstSegment { get; }

      /// <summary>The segment of the second edge that is hit.</summary>
      internal LineSegment SecondSegment { get; }

      /// <summary>The index of the first edge's segment in its path.</summary>
      internal int FirstSegmentIndex { get; }

      /// <summary>The index of the second edge's segment in its path.</summary>
      internal int SecondSegmentIndex { get; }

      /// <summary>
      /// Where two segments meet: the end points of each that lie on the other (two for an
      /// overlap), else their crossing point. Only edge-edge hits carry two segments; the other
      /// kinds give no points.
      /// </summary>
      public IList<PointD> IntersectionPoints
      {
        get
        {
          if (points == null)
          {
            points = new List<PointD>();
            if (FirstSegment != null && SecondSegment != null)
            {
              foreach (PointD p in new[] { SecondSegment.FirstEndPoint, SecondSegment.SecondEndPoint })
              {
                if (FirstSegment.Contains(p, 1e-8) && !points.Contains(p)) points.Add(p);
              }
              foreach (PointD p in new[] { FirstSegment.FirstEndPoint, FirstSegment.SecondEndPoint })
              {
                if (SecondSegment.Contains(p, 1e-8) && !points.Contains(p)) points.Add(p);
              }
              PointD? crossing = points.Count == 0 ? LineSegment.GetIntersection(FirstSegment, SecondSegment, 1e-8) : null;
              if (crossing != null) points.Add(crossing.Value);
            }
          }
          return points;
        }
      }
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
      /// <summary>
    /// Numbers the connected components (edge directions ignored) into <paramref name="componentNumbers"/> and returns
    /// the nodes of each component.
    /// </summary>
    public static YList<Node>[] ConnectedComponents(LayoutGraph graph, IMapper<Node, int> componentNumbers) =>
      GraphConnectivity.FindConnectedComponents(graph, componentNumbers);

    /// <summary>
    /// The edges that lie on a cycle: with <paramref name="directed"/> the edges inside a strongly connected
    /// component (self-loops included), else the edges of biconnected components that hold more than one edge.
    /// </summary>
    public static YList<Edge> FindAllCycleEdges(LayoutGraph graph, bool directed)
    {
      var result = new YList<Edge>();
      if (directed)
      {
        var component = new DictionaryMapper<Node, int>();
        GraphConnectivity.FindStronglyConnectedComponents(graph, component);
        foreach (Edge edge in graph.Edges)
        {
          if (component[edge.Source] == component[edge.Target]) result.Add(edge);
        }
        return result;
      }
      foreach (YList<Edge> edges in GraphConnectivity.FindBiconnectedComponents(graph))
      {
        if (edges.Count <= 1) continue;
        foreach (Edge edge in edges) result.Add(edge);
      }
      foreach (Edge edge in graph.Edges)
      {
        if (edge.Source == edge.Target) result.Add(edge);
      }
      return result;
    }

    /// <summary>
    /// Breadth-first search from <paramref name="roots"/> along <paramref name="direction"/>; each reached node gets its
    /// distance from the roots in <paramref name="layers"/>. Returns the nodes of each distance.
    /// </summary>
    public static YList<Node>[] Bfs(LayoutGraph graph, System.Collections.Generic.IEnumerable<Node> roots, IMapper<Node, int> layers, TraversalDirection direction) =>
      BfsLayerer.OXn1(graph, roots, layers, direction);

    /// <summary>
    /// Marks in <paramref name="cycleEdges"/> a set of edges of low total <paramref name="costs"/> whose reversal leaves
    /// the graph acyclic.
    /// </summary>
    public static void FindCycleEdges(LayoutGraph graph, IMapper<Edge, bool> cycleEdges, IMapper<Edge, double> costs) =>
      FeedbackEdgeSet.FindCycleEdges(graph, cycleEdges, costs);

    /// <summary>
    /// Ranks the nodes of a connected acyclic graph by network simplex: every edge spans at least its
    /// <paramref name="minLength"/> ranks and the sum of weight times span is least. Returns the number of ranks.
    /// </summary>
    public static int SimplexRankAssignment(LayoutGraph graph, IMapper<Node, int> ranks, IMapper<Edge, int> minLength,
      IMapper<Edge, int> weights) =>
      RankAssignment.AssignRanks(graph, ranks, weights, minLength);
  }
}
