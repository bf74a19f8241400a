using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Graph {

  /// <summary>
  ///   The LayoutGraphHider class represents adapter for LayoutGraph objects such that they behave as if their elements could "really"
  ///   be hidden from the graph. Any modifications, e.g. creations of nodes or edges or destruction shall be routed through this object, too.
  /// </summary>
  /// <remarks>
  ///    In a way this scheme could also support "temporary" deletion of edges and nodes such that no costly recomputation of important graph
  ///    properties (like circularity) will take place.
  /// </remarks>
  public sealed class LayoutGraphHider 
  {
    [NotNull]
    private readonly YList<Edge> _hiddenEdges;

    [NotNull]
    private readonly YList<Node> _hiddenNodes;

    [NotNull]
    internal readonly LayoutGraph Graph;

    public LayoutGraphHider( [NotNull] LayoutGraph graph ) {
      if (graph == null) throw new ArgumentNullException("graph");
      Graph = graph;
      _hiddenEdges = new YList<Edge>();
      _hiddenNodes = new YList<Node>();
    }

    public void HideAll() {
      foreach (var node in Graph.Nodes) {
        Hide(node);
      }
    }

    /// <summary>
    /// Keeps the first edge to each neighbour and hides every further edge to it; the map is reset
    /// after each node so it stays per node.
    /// </summary>
    internal void HideMultiEdges() {
      var map = Graph.CreateNodeDataMap<Edge>();
      foreach (var node in Graph.Nodes) {
        foreach (var edge in node.Edges) {
          var opposite = edge.Opposite(node);
          var opEdge = map[opposite];
          // A self-loop appears twice in the node's edge list; the identity check keeps it from
          // being hidden as its own duplicate.
          if (opEdge != edge) {
            if (opEdge == null) {
              map[opposite] = edge;
            }
            else {
              Hide(edge);
            }
          }
        }
        foreach (Edge edge_ in node.Edges) {
          var opposite = edge_.Opposite(node);
          map[opposite] = null;
        }
      }
      Graph.DisposeDataMap(map);
    }

    /**
     * Restores all hidden nodes and edges to the graph.
     */
    public void UnhideAll() {
      // Nodes are reinserted before edges because an edge can only be reinserted once both of its
      // ends are back in the graph.
      UnhideNodes();
      UnhideEdges();
    }

    private void UnhideNodes() {
      // Popping in reverse hiding order; nodes already back in the graph are just dropped from the
      // list.
      while (_hiddenNodes.Count != 0) {
        var node = _hiddenNodes.Pop();
        if (!Graph.Contains(node)) {
          Graph.Reinsert(node);
        }
      }
    }

    private void UnhideEdges() {
      while (_hiddenEdges.Count != 0) {
        var edge = _hiddenEdges.Pop();
        if (!Graph.Contains(edge)) {
          Graph.Reinsert(edge);
        }
      }
    }

    /// <summary>   
    ///   Hides the given node and its containing edges.
    /// </summary>
    public void Hide( [NotNull] Node node ) {
      if (node == null) throw new ArgumentNullException("node");
      var edge = node.firstInEdge;
      Edge edge_;
      // The next edge is read before removal because removing an edge unlinks it from the node's
      // edge list.
      while (edge != null) {
        edge_ = edge;
        edge = edge.nextLinked;
        // Edges are recorded before the node, so the edges of a hidden node are restored after it.
        _hiddenEdges.Push(edge_);
        Graph.Remove(edge_);
      }
      edge = node.firstOutEdge;
      while (edge != null) {
        edge_ = edge;
        edge = edge.next;
        _hiddenEdges.Push(edge_);
        Graph.Remove(edge_);
      }
      // remove the node
      _hiddenNodes.Push(node);
      Graph.Remove(node);
    }

    /// <summary>   
    ///    Hides the given edge.
    /// </summary>
    public void Hide( [NotNull] Edge edge ) {
      if (edge == null) throw new ArgumentNullException("edge");
      _hiddenEdges.Push(edge);
      Graph.Remove(edge);
    }

    /// <summary>   
    ///   Hides the given edges.
    /// </summary>
    public void HideEdges([NotNull] IEnumerable<Edge> edges) {
      if (edges == null) throw new ArgumentNullException("edges");
      foreach (var edge in edges) {
        Hide(edge);
      }
    }

    /// <summary>   
    ///   Hides the given node, as well as its connecting edges.
    /// </summary>
    public void HideNodes([NotNull] IEnumerable<Node> nodes) {
      if (nodes == null) throw new ArgumentNullException("nodes");
      foreach (var node in nodes) {
        Hide(node);
      }
    }

    /// <summary>   
    ///   Restores the given edge.
    /// </summary>
    public void Unhide( [NotNull] Edge edge ) {
      if (edge == null) throw new ArgumentNullException("edge");
      // Reinserted only when not in a graph, so unhiding twice does not reinsert an edge again.
      if (edge.Graph == null) {
        Graph.Reinsert(edge);
      }
      _hiddenEdges.Remove(edge);
    }

    /// <summary>   
    ///   Restores the given edges.
    /// </summary>
    public void UnhideEdges([NotNull] IEnumerable<Edge> edges) {
      UnhideEdgesCore(edges);
    }

    internal void UnhideEdgesCore([NotNull] IEnumerable<Edge> edges) {
      if (edges == null) throw new ArgumentNullException("edges");
      // Passing the hidden list itself would change while it is iterated, so it is handled by the
      // bulk path.
      if (edges == _hiddenEdges) {
        UnhideEdges();
        return;
      }
      var set = new HashSet<Edge>();
      foreach (var edge in edges) {
        if (edge.Graph == null) {
          Graph.Reinsert(edge);
          set.Add(edge);
        }
      }
      for (var cell = _hiddenEdges.FirstCell; cell != null; cell = cell.Next) {
        var edge_ = cell.Info;
        // Only edges that were actually reinserted by this call are dropped from the hidden list.
        if (edge_.Graph == Graph && set.Contains(edge_)) {
          _hiddenEdges.RemoveCell(cell);
        }
      }
    }

    /// <summary>   
    ///   Restores the given node, as well as its connecting edges, maybe.
    /// </summary>
    public void UnhideNodes([NotNull] IEnumerable<Node> nodes, bool unhideAdjacentEdges = false)
    {
      UnhideNodesCore(nodes, unhideAdjacentEdges);
    }

    internal void UnhideNodesCore([NotNull] IEnumerable<Node> nodes, bool unhideAdjacentEdges = false) {
      if (nodes == null) throw new ArgumentNullException("nodes");
      if (nodes == _hiddenNodes && !unhideAdjacentEdges) {
        UnhideNodes();
        return;
      }
      var set = new HashSet<Node>();        
      foreach (var node in nodes) {
        if (node.Graph == null) {
          Graph.Reinsert(node);
          set.Add(node);
        }
      }
      for (var cell = _hiddenNodes.FirstCell; cell != null; cell = cell.Next) {
        // Drops every hidden node that is now in the graph, including ones reinserted by other
        // means.
        if (cell.Info.Graph == Graph) {
          _hiddenNodes.RemoveCell(cell);
        }
      }
      if (unhideAdjacentEdges) {
        for (var cell = _hiddenEdges.FirstCell; cell != null; cell = cell.Next) {
          var edge = cell.Info;
          // An edge comes back only when both ends are present and at least one end was restored
          // by this call.
          if (edge.Source.Graph == Graph && edge.Target.Graph == Graph) {
            if (set.Contains(edge.Target) || set.Contains(edge.Source)) {
              _hiddenEdges.RemoveCell(cell);
              Graph.Reinsert(edge);
            }
          }
        }
      }
    }

    /// <summary>   
    /// Show only the given node, as well as its connecting edges, maybe.
    /// </summary>
    public void ShowOnly([NotNull] IEnumerable<Node> nodes, bool showAdjacentEdges = false) {
      if (nodes == null) throw new ArgumentNullException("nodes");
      // Everything is hidden first so that only the given nodes, and optionally their mutual
      // edges, return.
      HideAll();
      UnhideNodesCore(nodes, showAdjacentEdges);
    }

    /// <summary>   
    /// Restores the given node, as well as its connecting edges, maybe.
    /// </summary>
    public void Unhide( [NotNull] Node node, bool unhideAdjacentEdges = false ) {
      if (node == null) throw new ArgumentNullException("node");
      if (node.Graph == null) {
        Graph.Reinsert(node);
      }
      _hiddenNodes.Remove(node);
      if (unhideAdjacentEdges) {
        for (var cell = _hiddenEdges.FirstCell; cell != null; cell = cell.Next) {
          var edge = cell.Info;
          // Edges to other nodes still hidden stay hidden, since they cannot be reinserted without
          // both ends.
          if ((edge.Source == node && edge.Target.Graph == Graph) || (edge.Target == node && edge.Source.Graph == Graph)) {
            _hiddenEdges.RemoveCell(cell);
            Graph.Reinsert(edge);
          }
        }
      }
    }

    /// <summary>   
    ///   Returns all hidden nodes in the order they have been hidden.
    /// </summary>
    [NotNull]
    public IEnumerable<Node> HiddenNodes {
      get {
        return _hiddenNodes;
      }
    }

    /// <summary>   
    ///   Returns all hidden edges in the order they have been hidden.
    /// </summary>
    [NotNull]
    public IEnumerable<Edge> HiddenEdges {
      get {
        return _hiddenEdges;
      }
    }
  }
}
