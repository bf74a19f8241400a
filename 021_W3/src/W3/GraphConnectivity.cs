/*
 * Computes the connectivity structure of a LayoutGraph: connected, biconnected and strongly
 * connected components, reachability from a node and bounded neighborhoods, and adds edges that
 * make a graph connected or biconnected. Each component finder fills a caller-supplied or freshly
 * allocated mapper with a component number per node or edge. A grouping helper then turns those
 * numbers into an array of lists indexed by component. The Is* predicates reuse the finders and
 * compare the component count against one, while the Make* methods create their edges directly in
 * the graph and return only the created edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;


namespace W3 {
  static class GraphConnectivity {
    /// <summary>
    /// Edges are treated as undirected, since both out- and in-edges are followed. Components are
    /// numbered 0, 1, ... in the order their first node appears in graph.Nodes, and each returned
    /// list keeps graph order. A supplied compNum is overwritten and holds every node's component
    /// on return.
    /// </summary>
    [NotNull]
    internal static YList<Node>[] FindConnectedComponents([NotNull] LayoutGraph graph, [CanBeNull] IMapper<Node, int> compNum = null) {
      if (compNum == null) {
        compNum = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
      }

      foreach (Node node in graph.Nodes) {
        // -1 marks a node as not yet reached; the loop below and MarkComponent both rely on it.
        compNum![node] = -1;
      }

      int count = 0;
      // One stack with node-count capacity is shared by every MarkComponent call, and each call
      // runs until the stack is empty.
      ArrayStack<Node> queue = new ArrayStack<Node>(graph.Nodes.Count);
      foreach (Node node2 in graph.Nodes) {
        if (compNum![node2] == -1) {
          // count++ passes the current number and then advances it, so after the loop count equals
          // the number of components, e.g. 3 for three isolated nodes.
          MarkComponent(node2, queue, compNum, count++);
        }
      }

      return GroupNodesByComponent(graph, compNum!, count);
    }

    /// <summary>
    /// Components are chained in array order: the first node of component i is joined to the last
    /// node of component i+1. So k components get k-1 new edges, and an empty or already connected
    /// graph gets none.
    /// </summary>
    [NotNull]
    internal static YList<Edge> MakeConnected([NotNull] LayoutGraph graph) {
      YList<Edge> result = new YList<Edge>();
      YList<Node>[] array = FindConnectedComponents(graph);
      for (int i = 0; i < array!.Length - 1; i++) {
        Edge item = graph.CreateEdge(array![i].First!, array![i + 1].Last!, null, RelativePosition.After, null,
          RelativePosition.After)!;
        result.Add(item);
      }

      return result;
    }

    /// <summary>
    /// Every node's number must lie in [0, compCount), because it is used directly as an array
    /// index.
    /// </summary>
    [NotNull]
    private static YList<Node>[] GroupNodesByComponent([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> compNum, int compCount) {
      YList<Node>[] array = new YList<Node>[compCount];
      for (int i = 0; i < compCount; i++) {
        array![i] = new YList<Node>();
      }

      foreach (Node node in graph.Nodes) {
        array![compNum![node]]!.AddLast(node);
      }

      return array!;
    }

    internal static bool IsConnected([NotNull] LayoutGraph graph) {
      if (graph.IsEmpty) {
        return true;
      }

      // A connected graph on n nodes needs at least n-1 edges, so fewer rules it out without a
      // search; e.g. 5 nodes with 3 edges return false at once.
      if (graph.Edges.Count < graph.Nodes.Count - 1) {
        return false;
      }

      return FindConnectedComponents(graph, W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count])).Length <= 1;
    }

    /// <summary>
    /// Iterative search from startNode over out-edges, walked through Next, and in-edges, walked
    /// through NextLinked. A node is labeled before it goes on the stack, so it is stacked at most
    /// once.
    /// </summary>
    private static void MarkComponent([NotNull] Node startNode, [NotNull] ArrayStack<Node> todo,
      [NotNull] IMapper<Node, int> compNum, int curComponentIndex) {
      todo!.CgT(startNode);
      compNum![startNode] = curComponentIndex;
      while (!todo.Empty) {
        Node node = todo.hgJ();
        for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
          Node target2 = edge.Target;
          if (compNum![target2] == -1) {
            compNum![target2] = curComponentIndex;
            todo!.CgT(target2);
          }
        }

        for (Edge edge2 = node.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked) {
          Node source = edge2.Source;
          if (compNum![source] == -1) {
            compNum![source] = curComponentIndex;
            todo!.CgT(source);
          }
        }
      }
    }

    /// <summary>
    /// Self-loops get -1 and appear in no list. aPoint only ever receives true for the nodes the
    /// decomposer flags, so a supplied mapper should start all false. Lists appear in the order the
    /// components were closed.
    /// </summary>
    [NotNull]
    internal static YList<Edge>[] FindBiconnectedComponents([NotNull] LayoutGraph graph, [CanBeNull] IMapper<Edge, int> compNum = null,
      [CanBeNull] IMapper<Node, bool> aPoint = null) {
      if (compNum == null) {
        compNum = W3.ArrayMappers.CreateEdgeMapper<int>(new int[graph.Edges.Count]);
      }

      if (aPoint == null) {
        aPoint = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[graph.Nodes.Count]);
      }

      BiconnectedComponentDecomposer biconnectedComponentDecomposer = new BiconnectedComponentDecomposer(compNum!, aPoint);
      biconnectedComponentDecomposer!.Start(graph!);
      return GroupEdgesByComponent(graph, compNum!, biconnectedComponentDecomposer.ComponentCount);
    }

    /// <summary>
    /// Edges numbered -1 are skipped; every other number must lie in [0, compCount).
    /// </summary>
    [NotNull]
    internal static YList<Edge>[] GroupEdgesByComponent([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, int> compNum,
      int compCount) {
      YList<Edge>[] array = new YList<Edge>[compCount];
      for (int i = 0; i < compCount; i++) {
        array![i] = new YList<Edge>();
      }

      foreach (Edge edge in graph.Edges) {
        int num = compNum![edge];
        if (num > -1) {
          array![num]!.Add(edge);
        }
      }

      return array!;
    }

    /// <summary>
    /// At most one connector node is picked per biconnected component, and consecutive connectors
    /// are joined by new edges. A component yields a connector only when it hangs on the rest of
    /// the graph at a single point: a bridge with a pendant end, or a block with exactly one
    /// articulation point.
    /// </summary>
    [NotNull]
    internal static YList<Edge> MakeBiconnected([NotNull] LayoutGraph graph) {
      YList<Edge> result = new YList<Edge>();
      IMapper<Node, bool> aPoint = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[graph.Nodes.Count]);
      IMapper<Edge, int> compNum = W3.ArrayMappers.CreateEdgeMapper<int>(new int[graph.Edges.Count]);
      int compCount = FindBiconnectedComponents(graph, compNum, aPoint)!.Length;
      YList<Edge>[] components = GroupEdgesByComponent(graph, compNum, compCount);
      if (components!.Length > 1) {
        YList<Node> connectors = new YList<Node>();
        for (int i = 0; i < components.Length; i++) {
          YList<Edge> component = components![i];
          Node? node = null;
          // A single-edge component is a bridge and contributes an endpoint with nothing else
          // attached. For the path a→b→c, both edges are bridges, a and c have degree 1 and are
          // chosen, and the new edge a–c closes a cycle.
          if (component!.Count == 1) {
            Edge edge = component!.First!;
            if (IsPendantEnd(edge!.Source, true)) {
              node = edge.Source;
            }
            else if (IsPendantEnd(edge!.Target, false)) {
              node = edge.Target;
            }
          }
          else {
            // node keeps the first articulation point found among the endpoints and becomes null
            // on a second, different one. So only a component touching exactly one such point
            // remains a candidate.
            foreach (Edge item in component!) {
              Edge edge2 = item;
              if (aPoint![edge2!.Source]) {
                if (node == null) {
                  node = edge2.Source;
                }
                else if (node != edge2.Source) {
                  node = null;
                  break;
                }
              }

              if (aPoint![edge2.Target]) {
                if (node == null) {
                  node = edge2.Target;
                }
                else if (node != edge2.Target) {
                  node = null;
                  break;
                }
              }
            }

            // The articulation point is replaced by an endpoint of the first edge that differs
            // from it. Self-loops carry -1 and are never in a component, so Source and Target
            // differ.
            if (node != null) {
              Edge edge2 = component!.First!;
              if (edge2!.Source != node) {
                node = edge2.Source;
              }
              else {
                node = edge2.Target;
              }
            }
          }

          if (node != null) {
            connectors!.Add(node);
          }
        }

        // Each connector after the first is joined to the one popped before it, so n connectors
        // give n-1 edges.
        Node previous = connectors!.Pop()!;
        while (connectors.tRP != 0) {
          Node next = connectors!.Pop()!;
          result!.Push(graph.CreateEdge(previous, next, null, RelativePosition.After, null, RelativePosition.After)!);
          previous = next;
        }
      }

      return result!;
    }

    /// <summary>
    /// True when the given edge is node's only edge apart from self-loops. isOutgoing says that
    /// edge leaves node, so out-degree must exceed in-degree by exactly one and every in-edge must
    /// be a self-loop. E.g. a source with one outgoing bridge and one self-loop has out 2 and in 1,
    /// and it qualifies.
    /// </summary>
    private static bool IsPendantEnd(Node node, bool isOutgoing) {
      if (node!.Degree == 1) {
        return true;
      }

      if (isOutgoing) {
        if (node.OutDegree - node.InDegree != 1) {
          return false;
        }

        for (Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked) {
          if (!edge!.SelfLoop) {
            return false;
          }
        }
      }
      else {
        if (node.InDegree - node.OutDegree != 1) {
          return false;
        }

        for (Edge edge2 = node.FirstOutEdge; edge2 != null; edge2 = edge2.Next) {
          if (!edge2!.SelfLoop) {
            return false;
          }
        }
      }

      return true;
    }

    internal static bool IsBiconnected([NotNull] LayoutGraph graph) {
      IMapper<Edge, int> compNum = W3.ArrayMappers.CreateEdgeMapper<int>(new int[graph.Edges.Count]);
      // Zero components, as in a graph without edges, also counts as biconnected.
      return FindBiconnectedComponents(graph, compNum)!.Length <= 1;
    }

    /// <summary>
    /// Breadth-first collection around startNodes, with the start nodes themselves excluded.
    /// successorLevels only selects direction: at or above zero, out-edges are followed, and at or
    /// below zero, in-edges are followed, so zero follows both. predecessorLevels bounds the rounds
    /// to its value plus one, and the last round's finds are not added. So 1 returns the nodes one
    /// step away and 0 returns an empty list.
    /// </summary>
    internal static YList<Node>? CollectNeighborhood(LayoutGraph graph, IEnumerable<Node> startNodes, int predecessorLevels,
      int successorLevels) {
      YList<Node> result = new YList<Node>();
      IMapper<Node, bool> visited = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[graph.Nodes.Count]);
      // startNodes is enumerated only once, into this list.
      List<Node> starts = System.Linq.Enumerable.ToList(startNodes);
      if (!graph.IsEmpty && starts!.Count > 0) {
        YList<Node> current = new YList<Node>();
        foreach (Node item in starts) {
          // Marking the starts as visited keeps them out of every later level.
          visited![item] = true;
          current!.AddLast(item);
        }

        bool first = true;
        // The loop also stops early once a round discovers no new node.
        while (current.tRP != 0 && predecessorLevels-- >= 0) {
          YList<Node> level = current!;
          current = new YList<Node>();
          foreach (Node item2 in level) {
            if (successorLevels >= 0) {
              for (Edge edge = item2!.FirstOutEdge; edge != null; edge = edge.Next) {
                Node target = edge.Target;
                if (!visited![target]) {
                  visited![target] = true;
                  current!.AddLast(target);
                }
              }
            }

            if (successorLevels <= 0) {
              for (Edge edge2 = item2.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked) {
                Node source = edge2.Source;
                if (!visited![source]) {
                  visited![source] = true;
                  current!.AddLast(source);
                }
              }
            }
          }

          // The first round's input is the start nodes, which are not reported; each later round
          // adds the level it expanded.
          if (first) {
            first = false;
          }
          else {
            result!.Splice(level!);
          }
        }
      }

      return result!;
    }

    /// <summary>
    /// Depth-first reachability from src. With root true, only out-edges are followed; otherwise
    /// edges are followed in both directions. Edges that forbidden maps to true are not crossed.
    /// The returned new mapper is true for src and for every node reached.
    /// </summary>
    internal static IMapper<Node, bool> FindReachableNodes([NotNull] LayoutGraph g, [NotNull] Node src, bool root,
      [CanBeNull] IMapper<Edge, bool>? forbidden = null) {
      YList<Node> stack = new YList<Node>();
      stack!.Push(src!);
      IMapper<Node, bool> reached = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[g.Nodes.Count]);
      foreach (Node item in g!.Nodes) {
        reached![item] = false;
      }

      reached![src] = true;
      while (stack.tRP != 0) {
        Node node = stack.Pop()!;
        foreach (Edge item2 in root ? node!.OutEdges : node!.Edges) {
          if (forbidden == null || !forbidden![item2]) {
            Node opposite = item2!.Opposite(node)!;
            if (!reached![opposite]) {
              reached![opposite] = true;
              stack!.Push(opposite);
            }
          }
        }
      }

      return reached!;
    }

    [NotNull]
    internal static YList<Node>[] FindStronglyConnectedComponents([NotNull] LayoutGraph graph, [CanBeNull] IMapper<Node, int> compNum = null) {
      if (compNum == null) {
        compNum = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
      }

      // Every node is reset to -1 before the search assigns strongly connected component numbers.
      foreach (Node node in graph.Nodes) {
        compNum![node] = -1;
      }

      return GroupNodesByComponent(graph, compNum!, ComputeStronglyConnectedComponents(graph, compNum));
    }

    internal static bool IsStronglyConnected([NotNull] LayoutGraph graph) {
      // An empty graph has zero components and also counts as strongly connected.
      return FindStronglyConnectedComponents(graph, W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count])).Length <= 1;
    }

    /// <summary>
    /// Iterative path-based search with two stacks: rootStack holds candidate roots of components
    /// still open, and componentStack holds nodes not yet assigned. dfsNumber 0 means unvisited, so
    /// numbering starts at 1. iter keeps each node's current out-edge, so the scan resumes when the
    /// node returns to the top of dfsStack. All arrays are indexed by Node.Index, which must lie in
    /// [0, node count). The method returns the component count.
    /// </summary>
    private static int ComputeStronglyConnectedComponents(LayoutGraph g, IMapper<Node, int> compNums) {
      bool[] instack = new bool[g.Nodes.Count];
      bool[] visited = new bool[g.Nodes.Count];
      int[] dfsNumber = new int[g.Nodes.Count];
      Edge[] iter = new Edge[g.Nodes.Count];
      ArrayStack<Node> dfsStack = new ArrayStack<Node>(g.Nodes.Count);
      ArrayStack<Node> rootStack = new ArrayStack<Node>(g.Nodes.Count);
      ArrayStack<Node> componentStack = new ArrayStack<Node>(g.Nodes.Count);
      int nextNumber = 1;
      int componentCount = 0;
      foreach (Node node in g.Nodes) {
        int index = node.Index;
        if (dfsNumber[index] == 0) {
          dfsNumber[index] = nextNumber++;
          dfsStack!.CgT(node);
          instack![index] = true;
          rootStack!.CgT(node);
          componentStack!.CgT(node);
          visited![index] = true;
          while (!dfsStack.Empty) {
            Node node2 = dfsStack.Top()!;
            Edge edge;
            int index2 = node2.Index;
            // On the first visit the scan starts at FirstOutEdge; each later step advances it by
            // one edge.
            if (iter[index2] == null) {
              edge = (iter[index2] = node2.FirstOutEdge);
            }
            else {
              edge = iter[index2]!.Next;
              iter[index2] = edge;
            }

            if (edge != null) {
              Node target = edge.Target;
              int index3 = target.Index;
              if (dfsNumber[index3] == 0) {
                dfsNumber[index3] = nextNumber++;
                dfsStack!.CgT(target);
                instack![index3] = true;
                componentStack!.CgT(target);
                visited![index3] = true;
                rootStack!.CgT(target);
                continue;
              }

              // The target is already numbered. If it is on the DFS path, or still unassigned with
              // a smaller number, a cycle runs through it, so every root newer than the target is
              // popped and their components merge. A target whose component is already closed has
              // visited false and is ignored.
              if ((instack![index3] && dfsNumber[index3] <= dfsNumber[index2])
                  || (!instack![index3] && dfsNumber[index3] < dfsNumber[index2] && visited![index3])) {
                while (dfsNumber[index3] < dfsNumber[rootStack.Top()!.Index]) {
                  rootStack.hgJ();
                }
              }

              continue;
            }

            // All out-edges are scanned, so the node finishes. If it is still the top root, it and
            // every node numbered at or above it on componentStack form one component. E.g. for
            // a→b→a, b's root entry is popped by the back edge, and both nodes later get number 0
            // when a finishes.
            Node node3 = dfsStack.hgJ()!;
            int index4 = node3!.Index;
            instack![index4] = false;
            if (node3 == rootStack.Top()) {
              rootStack.hgJ();
              while (!componentStack.Empty && dfsNumber[index4] <= dfsNumber[componentStack.Top()!.Index]) {
                Node node4 = componentStack.hgJ()!;
                visited![node4!.Index] = false;
                compNums![node4] = componentCount;
              }

              // Numbers follow the order in which components close, so a component reachable from
              // another gets the smaller number.
              componentCount++;
            }
          }
        }
      }

      return componentCount;
    }

    internal static int ComputeKCores([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> kValue) {
      return QXaD.fXaj(graph, kValue);
    }

    [NotNull]
    internal static YList<Node> FindKCore([NotNull] LayoutGraph graph, int k) {
      return QXaD.zXaw(graph, k);
    }
    /// <summary>
    /// Depth-first callbacks for low points. num is a node's DFS number, and low is the smallest
    /// number its subtree reaches. Edges go on fStack as they are met and come off as a block when
    /// a component closes. compNum receives each edge's component and af the separating nodes, and
    /// first records whether the current tree's root has closed a component.
    /// </summary>
    internal class BiconnectedComponentDecomposer : DepthFirstSearch {
            internal int[] low;

            internal int[] num;

            internal ArrayStack<Edge> fStack;

            internal IMapper<Edge, int> compNum;

            internal IMapper<Node, bool> af;

            internal bool first;

            internal int ComponentCount;

            internal BiconnectedComponentDecomposer(IMapper<Edge, int> compNum, IMapper<Node, bool> af) {
               this.af = af;
               this.compNum = compNum;
               first = false;
            }

            /// <summary>
            /// The arrays must exist before base.Start, since the callbacks it triggers index them.
            /// </summary>
            public override void Start(LayoutGraph graph) {
               low = new int[graph.Nodes.Count]!;
               num = new int[graph.Nodes.Count]!;
               fStack = new ArrayStack<Edge>(graph.Edges.Count)!;
               base.Start(graph);
            }

            protected override void EnterNode(Node start, int startNr) {
               num![start!.Index!] = (low![start.Index!] = startNr);
            }

            protected override void EncounterEdge(Edge edge, Node source, bool root) {
               fStack!.CgT(edge!);
               if (!root) {
                  // A self-loop joins no two nodes, so it is taken off the stack again and
                  // numbered -1.
                  if (edge!.SelfLoop) {
                     compNum![edge] = -1;
                     fStack!.hgJ();
                     return;
                  }

                  Node node = edge!.Opposite(source)!;
                  // For an edge reported with root false, the opposite node's low is lowered to
                  // source's DFS number.
                  low![node!.Index!] = Math.Min(low![node.Index!], num![source!.Index!]);
               }
            }

            protected override void FinishTree(Node node) {
               // Each new DFS tree starts with its root having closed no component yet.
               first = false;
            }

            protected override void LeaveEdge(Edge edge, Node target) {
               Node node = edge!.Opposite(target)!;
               // low[target] >= num[node] means target's subtree reaches nothing above node. So
               // the edges pushed since edge, plus edge itself, form one component.
               if (low![target!.Index!] >= num![node!.Index!]) {
                  while (fStack!.Top() != edge) {
                     compNum![fStack!.hgJ()!] = ComponentCount;
                  }

                  compNum![fStack!.hgJ()!] = ComponentCount;
                  ComponentCount++;
                  // An empty stack means node is the DFS root. The root is flagged only on its
                  // second closed component, while any other node is flagged the first time.
                  if (fStack!.Empty) {
                     if (first) {
                        af![node] = true;
                     }
                     else {
                        first = true;
                     }
                  }
                  else {
                     af![node] = true;
                  }
               }

               // The child's low point is passed up to node.
               low![node.Index!] = Math.Min(low![node.Index!], low![target.Index!]);
            }
    }

    /// <summary>A spanning tree (a forest for a disconnected graph) of the largest total weight.</summary>
    internal static System.Collections.Generic.List<Edge> MaximumSpanningTree([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, double> weights) {
      // Negating each weight turns the minimum tree into the maximum one; e.g. weights 2 and 7
      // become -2 and -7, and the minimum prefers -7, the heavier edge.
      return SpanningTrees.MinimumSpanningTree(graph, Mappers.FromDelegate<Edge, double>(edge => -weights[edge], null));
    }
  }
}
