/*
 * Enumerates simple paths from start to end lazily with an iterative depth-first search.
 * FindAllPaths drains the enumerator into an array. Before searching, CreateIgnoredEdgesMap marks
 * edges to skip: for undirected search, those outside start's connected component; for directed
 * search, those whose biconnected-component label is absent from a path between the ends. An
 * optional predicate decides which completed paths are returned.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static class PathEnumeration
  {
    internal static YList<Edge>[] FindAllPaths(LayoutGraph graph, Node start, Node end, bool undirected,
      Predicate<YList<Edge>> filter)
    {
      List<YList<Edge>> pathEdges = new List<YList<Edge>>();
      IEnumerator<YList<Edge>> edges = new PathEnumerator(graph, start, end, undirected, filter);
      while (edges.MoveNext())
      {
        pathEdges.Add(edges.Current);
      }

      return pathEdges.ToArray();
    }

    internal static IEnumerator<YList<Edge>> CreatePathEnumerator(LayoutGraph graph, Node start, Node end,
      bool undirected, Predicate<YList<Edge>> filter = null)
    {
      return new PathEnumerator(graph, start, end, undirected, filter);
    }

    internal static IMapper<Edge, bool> CreateIgnoredEdgesMap(LayoutGraph graph, Node start, Node end, bool undirected)
    {
      // Indexed by edge index; false, the initial value, means the edge is searched.
      IMapper<Edge, bool> mapper = W3.ArrayMappers.CreateEdgeMapper<bool>(new bool[graph.Edges.Count]);
      if (undirected)
      {
        MarkUndirectedIgnoredEdges(graph, start, end, mapper);
      }
      else
      {
        MarkDirectedIgnoredEdges(graph, start, end, mapper);
      }

      return mapper;
    }

    private static void MarkUndirectedIgnoredEdges(LayoutGraph graph, Node node0, Node node1, IMapper<Edge, bool> ignoreFilter)
    {
      // While this temporary edge exists, node0 and node1 fall into one component; it is removed
      // before the edges are checked.
      Edge helper = graph.CreateEdge(node1, node0, null, RelativePosition.After, null,
        RelativePosition.After);
      IMapper<Node, int> layers = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
      W3.GraphConnectivity.FindConnectedComponents(graph, layers);
      graph.Remove(helper);

      int layer0 = layers[node0];
      int layer1 = layers[node1];
      foreach (Edge edge in graph.Edges)
      {
        if (layer1 != layer0 || layers[edge.Source] != layer0 || layers[edge.Target] != layer0)
        {
          ignoreFilter[edge] = true;
        }
      }
    }

    /// <summary>
    /// Collects the biconnected-component labels on the tree path from node0 to node1, or on all of
    /// node0's edges when both are the same node. Every edge carrying another label is ignored.
    /// </summary>
    private static void MarkDirectedIgnoredEdges(LayoutGraph graph, Node node0, Node node1, IMapper<Edge, bool> ignoreFilter)
    {
      IMapper<Edge, int> scc = W3.ArrayMappers.CreateEdgeMapper<int>(new int[graph.Edges.Count]);
      W3.GraphConnectivity.FindBiconnectedComponents(graph, scc, null);
      YList<Edge> edges = null;

      if ((object) node1 == (object) node0)
      {
        edges = LinkedItemEnumerableExtensions.ToYList<Edge>(node0.Edges);
      }
      else
      {
        edges = GraphPathSearch.FindTreePath(graph, node0, node1, false);
      }

      ISet<int> cycle = new HashSet<int>();

      foreach (Edge edge in edges)
      {
        cycle.Add(scc[edge]);
      }

      foreach (Edge edge in graph.Edges)
      {
        if (!cycle.Contains(scc[edge]))
        {
          ignoreFilter[edge] = true;
        }
      }
    }

    internal sealed class PathEnumerator : IEnumerator<YList<Edge>>
    {
      internal readonly LayoutGraph graph;
      internal readonly Node start;
      internal readonly Node end;
      internal readonly bool undirected;
      /// <summary>
      /// Holds the path last returned by MoveNext, or null once enumeration is over or after Reset
      /// or Dispose.
      /// </summary>
      internal YList<Edge> result;

      private YList<Edge> path;
      private YList<Node> nodes;
      private IMapper<Node, bool> visited;
      /// <summary>
      /// Each node keeps its own edge cursor, so after returning a path the search resumes exactly
      /// where it stopped.
      /// </summary>
      private IMapper<Node, ICursor<Edge>> cursors;
      private readonly Predicate<YList<Edge>> pathFilter;
      private readonly IMapper<Edge, bool> backEdges;
      /// <summary>
      /// The first MoveNext runs Init instead of Next; Reset sets this again so enumeration
      /// restarts from scratch.
      /// </summary>
      private bool first = true;

      internal PathEnumerator(LayoutGraph graph, Node start, Node end, bool undirected,
        Predicate<YList<Edge>> pathFilter)
      {
        if (graph == null || start == null || end == null)
        {
          throw new ArgumentException("Arguments need to be non-null");
        }

        backEdges = PathEnumeration.CreateIgnoredEdgesMap(graph, start, end, undirected);
        this.graph = graph;
        this.start = start;
        this.end = end;
        this.undirected = undirected;
        this.pathFilter = pathFilter;
      }

      public bool MoveNext()
      {
        if (first)
        {
          first = false;
          Init();
        }
        else
        {
          result = Next();
        }

        return result != null;
      }

      public void Reset()
      {
        first = true;
        result = null;
      }

      object System.Collections.IEnumerator.Current => result;
      public YList<Edge> Current => result;

      /// <summary>
      /// Clears the visited marks, creates fresh cursors and seeds the node stack with start before
      /// searching for the first path.
      /// </summary>
      public void Init()
      {
        visited = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[graph.Nodes.Count]);
        cursors = W3.ArrayMappers.CreateNodeMapper<ICursor<Edge>>(new ICursor<Edge>[graph.Nodes.Count]);
        foreach (Node node in graph.Nodes)
        {
          cursors[node] = undirected ? node.GetOutEdgeCursor(null) : node.GetEdgeCursor();
        }

        nodes = new YList<Node>();
        visited[start] = true;
        nodes.Push(start);
        path = new YList<Edge>();
        result = Next();
      }

      /// <summary>
      /// Nodes on the stack plus current form the open path, and path holds the edges between them.
      /// Returns a copy of the next accepted path, or null when the stack empties.
      /// </summary>
      private YList<Edge> Next()
      {
        while (nodes.Count != 0)
        {
          Node current = nodes.Pop();
          ICursor<Edge> cursor = cursors[current];

          while (cursor.Ok)
          {
            Edge edge = cursor.Current;
            if (backEdges != null && backEdges[edge])
            {
              cursor.Next();
              continue;
            }

            Node opposite = edge.Opposite(current);

            // end is never marked visited, so it can be reached along different last edges; each
            // such edge completes a path.
            if (opposite == end)
            {
              // For a cycle search from start back to itself, walking back over the edge just
              // taken is not counted as a cycle.
              if (start == end && path.Count > 0 && edge == path.Last)
              {
                cursor.Next();
                continue;
              }

              path.Add(edge);
              cursor.Next();
              if (pathFilter == null || pathFilter.Invoke(path))
              {
                // current goes back on the stack with its cursor already advanced, so the next
                // call continues with its next edge. A copy is returned because path keeps
                // changing.
                nodes.Push(current);
                YList<Edge> result = new YList<Edge>((IEnumerable<Edge>) path);
                path.PopLast();
                return result;
              }

              path.PopLast();
            }
            else if (!visited[opposite])
            {
              visited[opposite] = true;
              nodes.Push(current);
              path.Add(edge);
              cursor.Next();
              cursor = cursors[opposite];
              current = opposite;
            }
            else
            {
              cursor.Next();
            }
          }

          // Backtracking drops the edge into current, unmarks current and rewinds its cursor, so
          // later paths through current try all its edges again.
          if (path.Count != 0)
          {
            path.RemoveCell(path.LastCell);
          }

          visited[current] = false;
          cursor.ToFirst();
        }

        return null;
      }

      public void Dispose()
      {
        result = null;
      }
    }
  }
}
