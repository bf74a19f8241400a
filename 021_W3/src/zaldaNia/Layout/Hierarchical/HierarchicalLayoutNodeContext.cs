/*
 * Holds per-node state for the hierarchical layout: the node's layer and its position there, its
 * type, group node, first same-layer edge cell with a count, edge group id, incremental hint, grid
 * column, and the descriptor it was created with. Nearly all members are plain fields with
 * internal setters. The layer itself is set through setLayer by HierarchicalLayoutLayer.Add and is
 * read as an index through Layer.
 */
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
  public class HierarchicalLayoutNodeContext
  {
    private HierarchicalLayoutLayer layer;
    private Node groupNode;
    /// <summary>
    /// Defaults to InsetsD.Empty rather than null, though null can still be assigned through the
    /// nullable type.
    /// </summary>
    private InsetsD? portConstraint = InsetsD.Empty;
    private ListCell<Edge> sameLayerEdges;
    private int sameLayerEdgeCount;
    private HierarchicalLayoutNodeType type;
    private object edgeGroupId;
    private Node associatedNode;
    private Edge associatedEdge;
    private int index;
    private IncrementalNodeHint incrementalHint;
    /// <summary>
    /// The only readonly field; the descriptor is fixed at construction.
    /// </summary>
    private readonly HierarchicalLayoutNodeDescriptor nodeDescriptor;
    private LayoutGrid.Column column;

    internal HierarchicalLayoutNodeContext(
      HierarchicalLayoutNodeDescriptor nld,
      LayoutGrid.Column column)
    {
      nodeDescriptor = nld;
      Column = column;
    }

    [CanBeNull]
    public Node GroupNode
    {
      get => groupNode;
      internal set => groupNode = value;
    }

    internal InsetsD? PortConstraint
    {
      get => portConstraint;
      set => portConstraint = value;
    }

    [CanBeNull]
    public ListCell<Edge> FirstSameLayerEdgeCell
    {
      get => sameLayerEdges;
      internal set => sameLayerEdges = value;
    }

    public int SameLayerEdgeCount
    {
      get => sameLayerEdgeCount;
      internal set => sameLayerEdgeCount = value;
    }

    public HierarchicalLayoutNodeType Type
    {
      get => type;
      internal set => type = value;
    }

    [CanBeNull]
    public object EdgeGroupId
    {
      get => edgeGroupId;
      set => edgeGroupId = value;
    }

    [NotNull]
    public Node AssociatedNode
    {
      get => associatedNode;
      internal set => associatedNode = value;
    }

    [NotNull]
    public Edge AssociatedEdge
    {
      get => associatedEdge;
      internal set => associatedEdge = value;
    }

    /// <summary>
    /// Delegates to the layer's Index, which may first recompute the layer indices. setLayer must
    /// have been called before this, since layer is otherwise null.
    /// </summary>
    public int Layer => layer.Index;

    internal void setLayer(HierarchicalLayoutLayer layer) => this.layer = layer;

    internal HierarchicalLayoutLayer getLayer() => layer;

    /// <summary>
    /// Kept equal to the node's zero-based slot in its layer by that layer's Add, Remove and
    /// SetNodeOrder.
    /// </summary>
    public int Position
    {
      get => index;
      internal set => index = value;
    }

    public IncrementalNodeHint IncrementalHint
    {
      get => incrementalHint;
      internal set => incrementalHint = value;
    }

    [CanBeNull]
    public HierarchicalLayoutNodeDescriptor NodeDescriptor => nodeDescriptor;

    [CanBeNull]
    public LayoutGrid.Column Column
    {
      get => column;
      internal set => column = value;
    }
  }
}
