// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System.Collections.Generic;

  internal abstract partial class BfsGraphVisitor
  {
    protected abstract void _startNodeVisit(Node v, int depth);
    protected abstract void _exploreEdge(Edge e, Node v, bool forward);

    /// <summary>
    /// Visits the graph breadth first, one component after another in node order. Each node is
    /// announced with its distance from its component's first node, and every edge at it is then
    /// explored towards its other end (forward when the node is the edge's source).
    /// </summary>
    internal void Start(LayoutGraph graph)
    {
      var visited = new HashSet<Node>();
      var queue = new Queue<(Node node, int depth)>();
      foreach (Node root in graph.Nodes)
      {
        if (!visited.Add(root))
        {
          continue;
        }
        queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
          var (node, depth) = queue.Dequeue();
          _startNodeVisit(node, depth);
          foreach (Edge edge in node.Edges)
          {
            Node other = edge.Opposite(node);
            _exploreEdge(edge, other, edge.Source == node);
            if (visited.Add(other))
            {
              queue.Enqueue((other, depth + 1));
            }
          }
        }
      }
    }
  }
}
