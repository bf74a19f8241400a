using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// The graph that layout data registers its values with: it takes data per key and maps the
  /// layout graph's nodes and edges to the caller's items.
  /// </summary>
  internal interface GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel>
  {
    void AddData<TValue>(ValueDataKey<TValue> key, TValue value);

    void AddItemData<TValueType>(NodeDataKey<TValueType> key, IMapper<TNode, TValueType> values);

    void AddItemData<TValueType>(EdgeDataKey<TValueType> key, IMapper<TEdge, TValueType> values);

    void AddItemData<TValueType>(NodeLabelDataKey<TValueType> key, IMapper<TNodeLabel, TValueType> values);

    void AddItemData<TValueType>(EdgeLabelDataKey<TValueType> key, IMapper<TEdgeLabel, TValueType> values);

    /// <summary>The caller's item for a node of the layout graph.</summary>
    TNode Node(zaldaNia.Layout.Graph.Node node);

    /// <summary>The caller's item for an edge of the layout graph.</summary>
    TEdge Edge(zaldaNia.Layout.Graph.Edge edge);

    /// <summary>The caller's item for the source node of the caller's edge.</summary>
    TNode Source(TEdge edge);

    /// <summary>The caller's item for the target node of the caller's edge.</summary>
    TNode Target(TEdge edge);

    /// <summary>The caller's nodes.</summary>
    System.Collections.Generic.IReadOnlyList<TNode> Nodes { get; }

    /// <summary>The caller's edges.</summary>
    System.Collections.Generic.IReadOnlyList<TEdge> Edges { get; }

    /// <summary>The labels of the caller's node.</summary>
    System.Collections.Generic.IEnumerable<TNodeLabel> Labels(TNode node);

    /// <summary>The labels of the caller's edge.</summary>
    System.Collections.Generic.IEnumerable<TEdgeLabel> Labels(TEdge edge);
  }
}
