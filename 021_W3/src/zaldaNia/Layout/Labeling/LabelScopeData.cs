using zaldaNia.Annotations;
using zaldaNia.Graph.Labeling;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Labeling
{
  /// <summary>
  /// Data to control the label selection of <see cref="ILayout"/>s.
  /// </summary>
  public sealed class LabelScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// Key under which the merged per-edge-label flags are attached to the graph; node labels use
    /// their own key below, so the two selections never share storage.
    /// </summary>
    internal readonly EdgeLabelDataKey<bool> affectedLabelsKey;
    internal readonly NodeLabelDataKey<bool> affectedNodeLabelsKey;

    internal LabelScopeData(NodeLabelDataKey<bool> nodeLabelDataKey, EdgeLabelDataKey<bool> edgeLabelDataKey)
    {
      affectedLabelsKey = edgeLabelDataKey;
      affectedNodeLabelsKey = nodeLabelDataKey;
    }

    /// <summary>
    /// Gets or sets the collection of edge labels that shall be considered for labeling by a labeling
    /// <see cref="ILayout">algorithm</see>.
    /// </summary>
    /// <value>An edge label collection instance.</value>
    [NotNull]
    public ItemCollection<TEdgeLabel> EdgeLabels
    {
      // Assigning through the setter keeps the lazily created collection, so later reads and
      // BackConvert see the same instance.
      get => affectedLabelsCollection ?? (EdgeLabels = new ItemCollection<TEdgeLabel>());
      set => affectedLabelsCollection = value;
    }

    /// <summary>
    /// Gets or sets the collection of edges that define the labels that shall be considered for labeling by a
    /// labeling <see cref="ILayout">algorithm</see>.
    /// </summary>
    /// <value>An edge collection instance.</value>
    /// <remarks>All labels of the edges in this collection are considered for labeling.</remarks>
    [NotNull]
    public ItemCollection<TEdge> Edges
    {
      get => affectedEdgesCollection ?? (Edges = new ItemCollection<TEdge>());
      set => affectedEdgesCollection = value;
    }

    /// <summary>
    /// Gets or sets the collection of node labels relevant for the labeling <see cref="ILayout">algorithms</see>.
    /// </summary>
    /// <value>A node label collection instance.</value>
    [NotNull]
    public ItemCollection<TNodeLabel> NodeLabels
    {
      get => affectedNodeLabelsCollection ?? (NodeLabels = new ItemCollection<TNodeLabel>());
      set => affectedNodeLabelsCollection = value;
    }

    /// <summary>
    /// Gets or sets the collection of nodes that are relevant for the labeling <see cref="ILayout">algorithms</see>.
    /// </summary>
    /// <remarks>
    /// All labels of the nodes in this collection are considered for labeling.
    /// </remarks>
    [NotNull]
    public ItemCollection<TNode> Nodes
    {
      get => affectedNodesCollection ?? (Nodes = new ItemCollection<TNode>());
      set => affectedNodesCollection = value;
    }

    internal ItemCollection<TEdgeLabel> affectedLabelsCollection;
    internal ItemCollection<TNodeLabel> affectedNodeLabelsCollection;
    internal ItemCollection<TNode> affectedNodesCollection;
    internal ItemCollection<TEdge> affectedEdgesCollection;

    /// <summary>
    /// Merges the direct label choices and the owner choices into one flag per label. A side with
    /// neither collection set attaches nothing.
    /// </summary>
    internal void BackConvert(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> graph)
    {
      // Either collection alone is enough; the other side then contributes no labels.
      if (affectedNodeLabelsCollection != null || affectedNodesCollection != null)
      {
        var affectedNodes = affectedNodesCollection?.CreateMapping();
        // Without a direct label choice, a mapper defaulting to false starts empty, so only labels
        // of chosen nodes end up true.
        var affectedLabels = affectedNodeLabelsCollection?.CreateMapping() ?? new DictionaryMapper<TNodeLabel, bool>(false);
        if (affectedNodes != null)
        {
          //add all labels of all affected nodes
          foreach (TNode node in graph.Nodes)
          {
            // Only nodes of the graph are visited, so chosen nodes outside it add no labels.
            if (affectedNodes[node])
            {
              foreach (TNodeLabel label in graph.Labels(node))
              {
                // Labels are only ever set to true here, so a label chosen directly stays chosen
                // even if its node is not chosen.
                affectedLabels[label] = true;
              }
            }
          }
        }
        graph.AddItemData(affectedNodeLabelsKey, affectedLabels);
      }

      if (affectedLabelsCollection != null || affectedEdgesCollection != null)
      {
        var affectedEdges = affectedEdgesCollection?.CreateMapping();
        // With no edge labels picked, this fresh mapper defaults to false and only the labels of
        // chosen edges get set.
        var affectedLabels = affectedLabelsCollection?.CreateMapping() ?? new DictionaryMapper<TEdgeLabel, bool>(false);
        if (affectedEdges != null)
        {
          //add all labels of all affected edges
          foreach (TEdge edge in graph.Edges)
          {
            if (affectedEdges[edge])
            {
              foreach (TEdgeLabel label in graph.Labels(edge))
              {
                affectedLabels[label] = true;
              }
            }
          }
        }
        graph.AddItemData(affectedLabelsKey, affectedLabels);
      }
    }
  }
}
