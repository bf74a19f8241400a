/*
 * Represents one layer of the hierarchical layout as an ordered list of nodes plus the same-layer
 * edges it holds. Adding, removing or reordering nodes also rewrites each node's Position in its
 * node context, keeping Position equal to the node's zero-based index in Nodes. Index is read
 * lazily: when the shared context is flagged dirty, it first has the context recompute the layer
 * indices.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
  public sealed class HierarchicalLayoutLayer
  {
    internal int index;
    private readonly HierarchicalLayoutContext context;
    private YList<Edge> sameLayerEdges;
    private YList<Node> nodes;
    private HierarchicalLayoutLayerType type;
    private LayoutGrid.Row row;

    internal HierarchicalLayoutLayer(HierarchicalLayoutContext context, HierarchicalLayoutLayerType type, int index)
    {
      this.context = context;
      Nodes = new YList<Node>();
      SameLayerEdges = new YList<Edge>();
      this.index = index;
      Type = type;
    }

    /// <summary>
    /// Appends the node and records this layer and its slot in the node's context. For example,
    /// adding a node to a layer that already has three nodes gives it Position 3.
    /// </summary>
    public void Add([NotNull] Node node)
    {
      HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
      nodeContext.setLayer(this);
      nodeContext.Position = Nodes.Count;
      Nodes.Add(node);
    }

    public void AddSameLayerEdge([NotNull] Edge edge) => SameLayerEdges.Add(edge);

    [NotNull]
    public YList<Edge> SameLayerEdges
    {
      get => sameLayerEdges;
      internal set => sameLayerEdges = value;
    }

    /// <summary>
    /// Walks the list once and renumbers each kept node with a running counter. With nodes A, B, C
    /// and B removed, A keeps Position 0 and C gets Position 1.
    /// </summary>
    public void Remove([NotNull] Node node)
    {
      int index = 0;
      for (ListCell<Node> cell = Nodes.FirstCell; cell != null; cell = cell.Next)
      {
        Node info = cell.Info;
        if (info == node)
        {
          Nodes.RemoveCell(cell);
        }
        else
        {
          context.GetNodeContext(info).Position = index;
          ++index;
        }
      }
    }

    [NotNull]
    public YList<Node> Nodes
    {
      get => nodes;
      internal set => nodes = value;
    }

    /// <summary>
    /// Rewrites the existing cells in place rather than replacing the list, so references to Nodes
    /// stay valid. The new list must have the same count, otherwise ArgumentException is thrown; an
    /// empty layer returns early.
    /// </summary>
    public void SetNodeOrder([NotNull] YList<Node> list)
    {
      if (list.Count != Nodes.Count)
        throw new ArgumentException();
      if (Nodes.Count == 0)
        return;
      ListCell<Node> listCell1 = list.FirstCell;
      ListCell<Node> listCell2 = Nodes.FirstCell;
      for (int index = 0; listCell1 != null; ++index)
      {
        Node info = listCell1.Info;
        listCell2.Info = info;
        context.GetNodeContext(info).Position = index;
        listCell1 = listCell1.Next;
        listCell2 = listCell2.Next;
      }
    }

    public HierarchicalLayoutLayerType Type
    {
      get => type;
      internal set => type = value;
    }

    public int Index
    {
      get
      {
        if (context.dirty)
          context.PropagateLayerIndices();
        return index;
      }
    }

    [CanBeNull]
    public LayoutGrid.Row Row
    {
      get => row;
      set => row = value;
    }
  }
}
