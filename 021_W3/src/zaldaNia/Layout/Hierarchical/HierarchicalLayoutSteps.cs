using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Hierarchical
{
  /// <summary>The step of the hierarchical layout that puts every node in a layer.</summary>
  public interface ILayerAssigner
  {
    /// <summary>Assigns the nodes of the graph to layers and records them in the context.</summary>
    void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext);
  }

  /// <summary>The step of the hierarchical layout that orders the nodes within each layer.</summary>
  public interface ISequencer
  {
    /// <summary>Orders the nodes of every layer and records the order in the context.</summary>
    void SequenceNodeLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext);
  }

  /// <summary>The step of the hierarchical layout that chooses the port candidates of the edges.</summary>
  public interface IPortCandidateSelector
  {
    /// <summary>Chooses the ports once the layers are known.</summary>
    void SelectAfterLayering([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext);

    /// <summary>Chooses the ports once the order within the layers is known.</summary>
    void SelectAfterSequencing([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext);
  }
}
