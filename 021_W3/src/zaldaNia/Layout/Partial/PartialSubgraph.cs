// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Partial
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// A part of the graph that the partial layout places as a whole: a component of partial nodes
  /// or a single group node with its content, together with its edges to the rest of the graph.
  /// </summary>
  public partial class PartialSubgraph
  {
    private readonly YList<Node> nodes;
    private readonly YList<Node> allNodes;
    private readonly bool isGroup;
    private readonly bool containsFixedElements;
    private readonly YList<Node> placedNeighbors = new YList<Node>();
    private readonly YList<Edge> placedNeighborEdges = new YList<Edge>();
    private readonly YList<Edge> interEdges = new YList<Edge>();
    private readonly YList<Edge> innerEdges = new YList<Edge>();
    private bool considerOrientation;
    private readonly LayoutGraph graph;
    private RectD bounds;

    internal PartialSubgraph(YList<Node> nodes, bool isGroup, bool containsFixedElements, LayoutGraph graph)
    {
      this.nodes = nodes;
      this.graph = graph;
      this.isGroup = isGroup;
      this.containsFixedElements = containsFixedElements;
      allNodes = new YList<Node>(nodes);
      if (isGroup)
      {
        // A group is placed with everything inside it.
        allNodes.AddAll(LayoutGraphGrouping.CreateReadOnlyView(graph).GetDescendants(nodes.First));
      }
      UpdateBounds();
    }

    /// <summary>The nodes that form the subgraph (for a group, the group node alone).</summary>
    internal YList<Node> GetNodes() => nodes;

    /// <summary>The nodes of the subgraph together with the content of a group.</summary>
    internal YList<Node> GetAllNodes() => allNodes;

    /// <summary>The node that stands for the subgraph: its first node.</summary>
    internal Node GetRepresentative() => nodes.First;

    internal bool IsGroup() => isGroup;

    internal bool ContainsFixedElements() => containsFixedElements;

    internal bool ConsidersOrientation() => considerOrientation;

    internal void SetConsiderOrientation(bool consider) => considerOrientation = consider;

    /// <summary>The already placed nodes that the subgraph connects to.</summary>
    internal YList<Node> GetPlacedNeighbors() => placedNeighbors;

    internal void AddPlacedNeighbor(Node node) => placedNeighbors.Add(node);

    /// <summary>The edges to the already placed nodes.</summary>
    internal YList<Edge> GetPlacedNeighborEdges() => placedNeighborEdges;

    internal void AddPlacedNeighborEdge(Edge edge) => placedNeighborEdges.Add(edge);

    /// <summary>The edges between the subgraph and the rest of the graph.</summary>
    internal YList<Edge> GetInterEdges() => interEdges;

    internal void AddInterEdge(Edge edge) => interEdges.Add(edge);

    /// <summary>The edges between nodes of the subgraph.</summary>
    internal YList<Edge> GetInnerEdges() => innerEdges;

    internal void AddInnerEdge(Edge edge) => innerEdges.Add(edge);

    /// <summary>The bounds of all nodes of the subgraph, as of the last <see cref="UpdateBounds"/>.</summary>
    internal RectD GetBounds() => bounds;

    internal PointD GetCenter() => bounds.GetCenter();

    internal void UpdateBounds()
    {
      bounds = LayoutGraphUtilities.GetBounds(graph, allNodes, System.Linq.Enumerable.Empty<Edge>());
    }

    /// <summary>Moves the nodes and the bends between them so the bounds' center lies on the point.</summary>
    internal void MoveCenterTo(PointD center)
    {
      double dx = center.X - bounds.GetCenterX();
      double dy = center.Y - bounds.GetCenterY();
      var members = new System.Collections.Generic.HashSet<Node>(allNodes);
      var moved = new System.Collections.Generic.HashSet<Edge>();
      foreach (Node node in allNodes)
      {
        node.Layout.X += dx;
        node.Layout.Y += dy;
      }
      foreach (Edge edge in System.Linq.Enumerable.Concat(innerEdges, System.Linq.Enumerable.SelectMany(allNodes, n => n.OutEdges)))
      {
        if (members.Contains(edge.Source) && members.Contains(edge.Target) && moved.Add(edge))
        {
          foreach (Bend bend in edge.Bends)
          {
            bend.X += dx;
            bend.Y += dy;
          }
        }
      }
      UpdateBounds();
    }

    /// <summary>Whether the node belongs to the subgraph (for a group, also its descendants).</summary>
    internal bool Contains(Node node) => allNodes.Contains(node);

    private SortedCandidateList<LocationCandidate> locationCandidates;

    /// <summary>The places that the subgraph placer tries first, best first.</summary>
    internal SortedCandidateList<LocationCandidate> GetLocationCandidates() => locationCandidates;

    internal void SetLocationCandidates(SortedCandidateList<LocationCandidate> candidates) => locationCandidates = candidates;
  }
}
