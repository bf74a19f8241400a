using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Runs a layer assigner that writes layer indices into a mapper (and reverses the edges that
  /// point upwards) as a step of the hierarchical layout: the layers it computes are created in the
  /// layout context and its reversals are undone, so the graph keeps its edges as given. The
  /// reverse of <see cref="StandaloneLayerAssigner"/>.
  /// </summary>
  internal sealed class LayerAssignerWrapper : zaldaNia.Layout.Hierarchical.ILayerAssigner
  {
    private readonly object assigner;
    private readonly System.Func<LayoutGraph, IMapper<Node, int>, YList<Edge>, int> assign;

    public LayerAssignerWrapper([NotNull] IGraphLayerAssigner layerAssigner)
    {
      assigner = layerAssigner;
      assign = layerAssigner.AssignLayers;
    }

    public LayerAssignerWrapper([NotNull] ILayerLabeler layerAssigner)
    {
      assigner = layerAssigner;
      assign = layerAssigner.DoLabeling;
    }

    /// <summary>The wrapped assigner.</summary>
    public object x7wY() => assigner;

    public void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
    {
      IMapper<Node, int> layerIds = graph.CreateNodeDataMap<int>();
      YList<Edge> reversedEdges = new YList<Edge>();
      int count = assign(graph, layerIds, reversedEdges);
      foreach (Edge edge in reversedEdges)
      {
        graph.ReverseEdge(edge);
      }
      int first = layoutContext.Layers.Count;
      for (int i = 0; i < count; i++)
      {
        layoutContext.InsertLayer(HierarchicalLayoutLayerType.Regular, first + i);
      }
      foreach (Node node in graph.Nodes)
      {
        layoutContext.Layers[first + layerIds[node]].Add(node);
      }
      graph.DisposeDataMap(layerIds);
    }
  }
}
