using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// A layout data implementation that specifies subgraphs for incremental layout algorithms.
  /// </summary>
  /// <typeparam name="TNode">The node type.</typeparam>
  /// <typeparam name="TEdge">The edge type.</typeparam>
  /// <typeparam name="TNodeLabel">The node label type.</typeparam>
  /// <typeparam name="TEdgeLabel">The edge label type.</typeparam>
  public sealed class SubgraphLayoutStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
      where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
  {
    /// <summary>
    /// Null until the matching property getter is first read; ApplyTo passes these fields as they
    /// are, so a collection never touched reaches the filter as null and means no filtering.
    /// </summary>
    ItemCollection<TNode> subgraphNodes;
    ItemCollection<TNodeLabel> subgraphNodeLabels;
    ItemCollection<TEdge> subgraphEdges;
    ItemCollection<TEdgeLabel> subgraphEdgeLabels;


    /// <summary>
    /// Gets or sets the subset of nodes to be processed by an incremental layout algorithm.
    /// </summary>
    /// <remarks>If this collection is empty all nodes will be processed.</remarks>
    [NotNull]
    public ItemCollection<TNode> SubgraphNodes
    {
      // Lazily creates an empty collection so callers can add items without assigning one first;
      // an empty collection still selects every node.
      get { return subgraphNodes ?? (subgraphNodes = new ItemCollection<TNode>()); }
      // Assigning null is allowed and resets to the lazy default on the next read.
      set { subgraphNodes = value; }
    }


    /// <summary>
    /// Gets or sets the subset of node labels to be processed by an incremental layout algorithm.
    /// </summary>
    /// <remarks>If this collection is empty all node labels will be processed.</remarks>
    [NotNull]
    public ItemCollection<TNodeLabel> SubgraphNodeLabels
    {
      get { return subgraphNodeLabels ?? (subgraphNodeLabels = new ItemCollection<TNodeLabel>()); }
      set { subgraphNodeLabels = value; }
    }

    /// <summary>
    /// Gets or sets the subset of edges to be processed by an incremental layout algorithm.
    /// </summary>
    /// <remarks>If this collection is empty all edges will be processed.</remarks>
    [NotNull]
    public ItemCollection<TEdge> SubgraphEdges
    {
      get { return subgraphEdges ?? (subgraphEdges = new ItemCollection<TEdge>()); }
      set { subgraphEdges = value; }
    }

    /// <summary>
    /// Gets or sets the subset of edge labels to be processed by an incremental layout algorithm.
    /// </summary>
    /// <remarks>If this collection is empty all edge labels will be processed.</remarks>
    [NotNull]
    public ItemCollection<TEdgeLabel> SubgraphEdgeLabels
    {
      get { return subgraphEdgeLabels ?? (subgraphEdgeLabels = new ItemCollection<TEdgeLabel>()); }
      set { subgraphEdgeLabels = value; }
    }

    /// <summary>
    /// Stores the resolved subgraph members under the stage keys, so SubgraphLayoutStage reads the
    /// same items whichever of the four collections were set.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      // Passes the raw fields rather than the properties so that reading this data never creates
      // empty collections as a side effect.
      var filter = new SubgraphFilter<TNode, TEdge, TNodeLabel, TEdgeLabel>(layoutDataGraph, subgraphNodes, subgraphEdges, subgraphNodeLabels, subgraphEdgeLabels);

      // Each key gets a collection built from the filter result, so a node is in the subgraph
      // exactly when the filter yields it; with no node filter every node is yielded.
      LoadData(layoutDataGraph, SubgraphLayoutStage.SubgraphNodesDataKey, new ItemCollection<TNode> { Source = filter.Nodes });
      LoadData(layoutDataGraph, SubgraphLayoutStage.SubgraphEdgesDataKey, new ItemCollection<TEdge> { Source = filter.Edges });
      LoadData(layoutDataGraph, SubgraphLayoutStage.SubgraphNodeLabelsDataKey, new ItemCollection<TNodeLabel> { Source = filter.NodeLabels });
      LoadData(layoutDataGraph, SubgraphLayoutStage.SubgraphEdgeLabelsDataKey, new ItemCollection<TEdgeLabel> { Source = filter.EdgeLabels });
    }
  }

  /// <summary>
  /// Configurable layout stage that calculates layouts for subgraphs.
  /// </summary>
  public class SubgraphLayoutStage : LayoutStageBase
  {
    /// <summary>
    /// Dictionary scope DataProvider key that defines a subset of nodes to be processed by the incremental layout algorithm.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> SubgraphNodesDataKey = W3.LayoutDataKeys.SubgraphNodesDataKey;

    /// <summary>
    /// Dictionary scope DataProvider key that defines a subset of edges to be processed by the incremental layout algorithm.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<bool> SubgraphEdgesDataKey = W3.LayoutDataKeys.SubgraphEdgesDataKey;

    /// <summary>
    /// Dictionary scope DataProvider key that defines a subset of node labels to be processed by the incremental layout algorithm.
    /// </summary>
    [NotNull]
    public static readonly NodeLabelDataKey<bool> SubgraphNodeLabelsDataKey = W3.LayoutDataKeys.SubgraphNodeLabelsDataKey;

    /// <summary>
    /// Dictionary scope DataProvider key that defines a subset of edge labels to be processed by the incremental layout algorithm.
    /// </summary>
    [NotNull]
    public static readonly EdgeLabelDataKey<bool> SubgraphEdgeLabelsDataKey = W3.LayoutDataKeys.SubgraphEdgeLabelsDataKey;

    /// <summary>
    /// Removed edges and nodes are kept on stacks so they are reinserted in the reverse order of
    /// removal, which the graph's Reinsert needs for a consistent state.
    /// </summary>
    readonly YList<Edge> portIncomingEdges = new YList<Edge>();
    readonly YList<Node> portNodes = new YList<Node>();

    /// <summary>
    /// Each detached label remembers its owner because a removed label no longer refers to the edge
    /// or node it came from.
    /// </summary>
    readonly List<EdgeLabel> portEdgeLabels = new List<EdgeLabel>();
    readonly IDictionary<EdgeLabel, Edge> edgeLabelOwningEdges = new Dictionary<EdgeLabel, Edge>();

    readonly List<NodeLabel> portNodeLabels = new List<NodeLabel>();
    readonly IDictionary<NodeLabel, Node> nodeLabelOwningNodes = new Dictionary<NodeLabel, Node>();

    /// <summary>
    /// Creates a new <see cref="SubgraphLayoutStage" /> instance that supports incremental layout.
    /// </summary>
    /// <param name="coreLayout">
    /// The <see cref="ILayoutAlgorithm"/> that performs the core layout for this stage.
    /// </param>
    public SubgraphLayoutStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
            : base(null)
    {
      CoreLayout = coreLayout;
    }

    /// <summary>
    /// Configures the layout algorithm with the given context and performs the overall layout calculation.
    /// </summary>
    /// <param name="graph">The graph to layout.</param>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      // Without a core layout nothing is hidden, since there would be no layout run to restore the
      // graph after.
      if (CoreLayout != null)
      {
        // Hiding, layout and restore must happen in this order; an exception in the core layout
        // skips the restore and leaves entities hidden.
        RemoveSubgraphEntities(graph);

        ApplyCoreLayout(graph);

        ReinsertSubgraphEntities(graph);
      }
    }

    private void RemoveSubgraphEntities(LayoutGraph graph)
    {
      var subgraphNodesEnumerable = graph.Context.GetItemData(SubgraphNodesDataKey);
      var subgraphEdgesEnumerable = graph.Context.GetItemData(SubgraphEdgesDataKey);
      var subgraphNodeLabelsEnumerable = graph.Context.GetItemData(SubgraphNodeLabelsDataKey);
      var subgraphEdgeLabelsEnumerable = graph.Context.GetItemData(SubgraphEdgeLabelsDataKey);

      // Edges are handled before nodes because removing a node also removes its edges, which would
      // then be missed by the edge stacks.
      if (subgraphNodesEnumerable != null || subgraphEdgesEnumerable != null || subgraphEdgeLabelsEnumerable != null)
      {
        var edges = graph.Edges.ToArray();
        foreach (var edge in edges)
        {
          // An edge is hidden when either end node is outside the node subset or the edge itself
          // is outside the edge subset; a null map leaves that criterion unchecked.
          var removeEdge =
              (subgraphNodesEnumerable != null && (!subgraphNodesEnumerable[edge.Source] || !subgraphNodesEnumerable[edge.Target]))
              || (subgraphEdgesEnumerable != null && !subgraphEdgesEnumerable[edge]);
          if (removeEdge)
          {
            portIncomingEdges.Push(edge);
            graph.Remove(edge);
          }
          else
          {
            if (subgraphEdgeLabelsEnumerable != null)
            {
              // Copied to an array so labels can be removed while iterating.
              var labels = edge.Labels.ToArray();
              foreach (var label in labels)
              {
                if (!subgraphEdgeLabelsEnumerable[label])
                {
                  edge.RemoveLabel(label);
                  portEdgeLabels.Add(label);
                  // Throws if the same label is detached twice before a restore clears this map.
                  edgeLabelOwningEdges.Add(label, edge);
                }
              }
            }
          }
        }
      }

      if (subgraphNodesEnumerable != null || subgraphNodeLabelsEnumerable != null)
      {
        var nodes = graph.Nodes.ToArray();
        foreach (var node in nodes)
        {
          // Labels of a removed node stay on it and travel with it, so only nodes that remain have
          // their labels checked.
          if (subgraphNodesEnumerable != null && !subgraphNodesEnumerable[node])
          {
            portNodes.Push(node);
            graph.Remove(node);
          }
          else
          {
            if (subgraphNodeLabelsEnumerable != null)
            {
              var labels = node.Labels.ToArray();
              foreach (var label in labels)
              {
                if (!subgraphNodeLabelsEnumerable[label])
                {
                  node.RemoveLabel(label);
                  portNodeLabels.Add(label);
                  nodeLabelOwningNodes.Add(label, node);
                }
              }
            }
          }
        }
      }
    }

    private void ReinsertSubgraphEntities(LayoutGraph graph)
    {
      // Nodes come back before edges so every edge finds both its end nodes present again.
      while (portNodes.Count != 0)
      {
        graph.Reinsert(portNodes.Pop());
      }

      foreach (var nodeLabel in portNodeLabels)
      {
        nodeLabelOwningNodes[nodeLabel].InsertLabel(nodeLabel);
      }

      // Pop returns edges in reverse removal order, undoing the removal sequence step by step.
      while (portIncomingEdges.Count != 0)
      {
        graph.Reinsert(portIncomingEdges.Pop());
      }

      foreach (var edgeLabel in portEdgeLabels)
      {
        edgeLabelOwningEdges[edgeLabel].InsertLabel(edgeLabel);
      }

      // cleanup
      portNodeLabels.Clear();
      // The stacks are already empty after the loops; the lists and maps are cleared here so the
      // stage can run again on another graph.
      portEdgeLabels.Clear();
      nodeLabelOwningNodes.Clear();
      edgeLabelOwningEdges.Clear();
    }

  }
}
