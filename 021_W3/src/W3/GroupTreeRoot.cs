// Missing from the first commit; written from its callers (GroupingSupport) and its other part
// in GroupTreeNode.cs: the root of the group tree, with the steps GroupingSupport runs over all groups.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Utils;

  internal partial class GroupTreeRoot
  {
    /// <summary>
    /// Sets each group's first and last layer to the layers of the nodes it holds, skipping the
    /// nodes flagged in ignoredNodes, then widens every span to cover the nested groups.
    /// </summary>
    internal void Y7Rv(HierarchicalLayoutContext context, IMapper<Node, bool> ignoredNodes)
    {
      IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
      foreach (GroupTreeNode group in W7R4)
      {
        group.fromLayer = null;
        group.toLayer = null;
        foreach (object member in group.G71b())
        {
          if (member is Node node && (ignoredNodes == null || !ignoredNodes[node]))
          {
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            if (nodeContext != null && nodeContext.Layer >= 0 && nodeContext.Layer < layers.Count)
            {
              Include(group, layers[nodeContext.Layer]);
            }
          }
        }
      }
      M71G();
    }

    /// <summary>After layer assignment, the group spans follow the assigned layers.</summary>
    internal void b7Rn(HierarchicalLayoutContext context, BusBundleHandler layering)
    {
      Y7Rv(context, null);
    }

    /// <summary>Allocates each group's per-layer lists for its span.</summary>
    internal void Q7RU(HierarchicalLayoutContext context)
    {
      foreach (GroupTreeNode group in W7R4)
      {
        if (group.fromLayer != null && group.toLayer != null)
        {
          group.t71Q();
        }
      }
    }

    /// <summary>Recomputes the spans and the per-layer lists of all groups.</summary>
    internal void z7RI(HierarchicalLayoutContext context)
    {
      Y7Rv(context, null);
      Q7RU(context);
      r71i(context, this);
    }

    /// <summary>Numbers the child groups on every layer, left to right.</summary>
    internal void L7RT(HierarchicalLayoutContext context)
    {
      for (int i = 0; i < context.Layers.Count; i++)
      {
        M71A(i);
      }
    }

    /// <summary>Each group's first layer, border nodes included, is its span's first layer.</summary>
    internal void s7Rk(HierarchicalLayoutContext context)
    {
      foreach (GroupTreeNode group in W7R4)
      {
        group.D7lA = group.fromLayer;
      }
    }

    /// <summary>Each group's last layer, border nodes included, is its span's last layer.</summary>
    internal void s7Rh(HierarchicalLayoutContext context)
    {
      foreach (GroupTreeNode group in W7R4)
      {
        group.I7lE = group.toLayer;
      }
    }

    /// <summary>Records in each node's context the group node that directly holds it.</summary>
    internal void o7R0(HierarchicalLayoutContext context)
    {
      foreach (GroupTreeNode group in W7R4)
      {
        foreach (object member in group.G71b())
        {
          if (member is Node node)
          {
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            if (nodeContext != null)
            {
              nodeContext.GroupNode = group.graphNode;
            }
          }
        }
      }
    }

    /// <summary>Moves the node from the group that holds it into the given group.</summary>
    internal void y7R9(Node node, GroupTreeNode group)
    {
      y7Rc(node).M71N(node);
      t7Rt(node, group);
    }

    /// <summary>Adds the node to the given group.</summary>
    internal void t7Rt(Node node, GroupTreeNode group)
    {
      GroupTreeNode target = group ?? this;
      target.AddMember(node);
      owners[node] = target;
    }

    /// <summary>Widens the group of the group node to the layer of the given node.</summary>
    internal void J7RH(Node groupNode, HierarchicalLayoutNodeContext nodeContext)
    {
      GroupTreeNode group = groupNode != null ? G7RC[groupNode] : null;
      if (group != null && nodeContext.Layer >= 0 && nodeContext.Layer < I7RB.Layers.Count)
      {
        Include(group, I7RB.Layers[nodeContext.Layer]);
      }
    }

    /// <summary>Writes every layer's nodes back in the nested group order.</summary>
    internal void P7Rp(HierarchicalLayoutContext context)
    {
      foreach (HierarchicalLayoutLayer layer in context.Layers)
      {
        if (layer.Nodes.FirstCell != null)
        {
          L713(layer.Index, layer.Nodes.FirstCell);
        }
      }
    }

    private static void Include(GroupTreeNode group, HierarchicalLayoutLayer layer)
    {
      if (group.fromLayer == null || layer.Index < group.fromLayer.Index)
      {
        group.fromLayer = layer;
      }
      if (group.toLayer == null || layer.Index > group.toLayer.Index)
      {
        group.toLayer = layer;
      }
    }
  }
}
