/*
 * Wraps another sequencer and, once that sequencer has ordered the layers, turns the layers into
 * concentric circles of radial items. Group-node layers are skipped and every other layer becomes
 * one circle. Regular nodes become node items and bend nodes become bend items, in layer order.
 * Circles stays null until SequenceNodeLayers runs, and again after ResetCircles.
 */
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3;

internal sealed class CircleCollectingSequencer : ISequencer
{
  private readonly ISequencer coreSequencer;
  private RadialCircle[] circles;

  internal ISequencer CoreSequencer => this.coreSequencer;

  public CircleCollectingSequencer(ISequencer coreSequencer) => this.coreSequencer = coreSequencer;

  public RadialCircle[] Circles
  {
    get => this.circles;
    private set => this.circles = value;
  }

  public void ResetCircles() => this.Circles = null;

  public void SequenceNodeLayers(
    LayoutGraph graph,
    HierarchicalLayoutContext context)
  {
    this.CoreSequencer.SequenceNodeLayers(graph, context);
    // This guard protects CountNormalNodesInFirstLayer, which reads Layers[0].
    if (context.Layers.Count == 0)
      this.Circles = new RadialCircle[0];
    else
      this.Circles = CircleCollectingSequencer.CreateCircles(context);
  }

  private static RadialCircle[] CreateCircles(HierarchicalLayoutContext context)
  {
    int layerCount = CircleCollectingSequencer.CountRegularLayers(context);
    int firstLayerNodeCount = CircleCollectingSequencer.CountNormalNodesInFirstLayer(context);
    int circleIndex;
    RadialCircle[] result;
    // A single regular node in the first layer sits at circle 0 as the center. Otherwise a
    // synthetic circle 0 holds only a center item and the layers start at circle 1. For example,
    // three regular layers with four nodes in the first give four circles.
    if (firstLayerNodeCount == 1)
    {
      result = new RadialCircle[layerCount];
      circleIndex = 0;
    }
    else
    {
      result = new RadialCircle[layerCount + 1];
      RadialCircle centerCircle = new RadialCircle(0);
      centerCircle.Add(new RadialCenterItem());
      result[0] = centerCircle;
      circleIndex = 1;
    }
    for (int layerIndex = 0; layerIndex < context.Layers.Count; ++layerIndex)
    {
      HierarchicalLayoutLayer layer = context.Layers[layerIndex];
      if (layer.Type != HierarchicalLayoutLayerType.SourceGroupNodes && layer.Type != HierarchicalLayoutLayerType.TargetGroupNodes)
      {
        RadialCircle circle = new RadialCircle(circleIndex);
        result[circleIndex] = circle;
        // Position counts only the items actually added, so nodes of other types leave no gap.
        int position = 0;
        for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
        {
          Node node = cell.Info;
          HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
          if (nodeContext.Type == HierarchicalLayoutNodeType.Regular)
          {
            RadialNodeItem circleNode = new RadialNodeItem(circleIndex, position++, node);
            circle.Add(circleNode);
          }
          else if (nodeContext.Type == HierarchicalLayoutNodeType.Bend)
          {
            // A bend item keeps the edge associated with the dummy node, not the node itself.
            RadialBendItem bendNode = new RadialBendItem(circleIndex, position++, nodeContext.AssociatedEdge);
            circle.Add(bendNode);
          }
        }
        // circleIndex advances only for kept layers, which matches the array size from
        // CountRegularLayers.
        ++circleIndex;
      }
    }
    return result;
  }

  /// <summary>
  /// Counts the layers that become circles. It must use the same group-layer test as CreateCircles,
  /// or the array size and the circle indexes diverge.
  /// </summary>
  private static int CountRegularLayers(HierarchicalLayoutContext context)
  {
    int count = 0;
    for (int index = 0; index < context.Layers.Count; ++index)
    {
      HierarchicalLayoutLayer layer = context.Layers[index];
      if (layer.Type != HierarchicalLayoutLayerType.SourceGroupNodes && layer.Type != HierarchicalLayoutLayerType.TargetGroupNodes)
        ++count;
    }
    return count;
  }

  private static int CountNormalNodesInFirstLayer(HierarchicalLayoutContext context)
  {
    IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
    int count = 0;
    for (ListCell<Node> cell = layers[0].Nodes.FirstCell; cell != null; cell = cell.Next)
    {
      Node node = cell.Info;
      if (context.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Regular)
        ++count;
    }
    return count;
  }
}
