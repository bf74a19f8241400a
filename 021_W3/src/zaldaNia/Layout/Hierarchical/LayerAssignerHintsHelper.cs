// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Holds the layer assigner of a hierarchical run together with the node hints it is
  /// initialized with, until the run disposes it.
  /// </summary>
  internal sealed class LayerAssignerHintsHelper
  {
    private ILayerAssigner layerAssigner;
    private IMapper<Node, IncrementalNodeHint> nodeHints;

    internal LayerAssignerHintsHelper(ILayerAssigner layerAssigner) => this.layerAssigner = layerAssigner;

    internal void Initialize(LayoutGraph graph, IMapper<Node, IncrementalNodeHint> nodeHints) => this.nodeHints = nodeHints;

    internal void Dispose()
    {
      layerAssigner = null;
      nodeHints = null;
    }
  }
}
