internal sealed partial class LayerSequencer : zaldaNia.Layout.Hierarchical.ISequencer
{
    /// <summary>
    /// Reorders the nodes within each layer in two passes: the first records every node's layer
    /// index and position, and the second reorders each layer that holds more than one node.
    /// </summary>
    public void SequenceNodeLayers(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context)
    {
        System.Collections.Generic.IReadOnlyList<zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer> layers = context.Layers;
        // A null or empty layer list leaves nothing to order, so the method returns without
        // changes.
        if (layers == null || layers.Count == 0)
        {
            return;
        }
        int layerIndex;
        int index;
        System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> nodes;
        System.Collections.Generic.Dictionary<zaldaNia.Layout.Graph.Node, int> layerOf = new System.Collections.Generic.Dictionary<zaldaNia.Layout.Graph.Node, int>();
        System.Collections.Generic.Dictionary<zaldaNia.Layout.Graph.Node, int> positionOf = new System.Collections.Generic.Dictionary<zaldaNia.Layout.Graph.Node, int>();
        zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer layer;
        // Both maps are filled before any layer is reordered and are not updated afterwards, so
        // every layer is ordered against the starting positions of nodes in other layers.
        for (index = 0; index < layers.Count; index++)
        {
            int position = 0;
            foreach (zaldaNia.Layout.Graph.Node node in layers[index].Nodes)
            {
                layerOf[node] = index;
                // Positions count from zero within each layer; for example, a three-node layer
                // gives 0, 1 and 2.
                positionOf[node] = position++;
            }
        }
        for (layerIndex = 0; layerIndex < layers.Count; layerIndex++)
        {
            layer = layers[layerIndex];
            nodes = System.Linq.Enumerable.ToList<zaldaNia.Layout.Graph.Node>(layer.Nodes);
            // A layer with zero or one node has only one possible order, so it is skipped.
            if (nodes.Count > 1)
            {
                System.Collections.Generic.Dictionary<zaldaNia.Layout.Graph.Node, System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> groups = FindGroups(layer, nodes);
                System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> ordered;
                // An empty group map selects the ungrouped ordering.
                if (groups.Count == 0)
                {
                    ordered = OrderNodes(nodes, graph, layerOf, positionOf, layerIndex);
                }
                else
                {
                    ordered = OrderGroupedNodes(nodes, groups, graph, layerOf, positionOf, layerIndex);
                }
                layer.SetNodeOrder(new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>(ordered));
            }
        }
    }
}
