using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
  /// <summary>Places the children of a node of a tree around it.</summary>
  public interface ISubtreePlacer
  {
    /// <summary>Records for every child of the local root the side at which its parent edge connects.</summary>
    void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap);

    /// <summary>Arranges the subtrees of the local root's children and returns the shape of the whole subtree.</summary>
    [NotNull]
    TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider,
        [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph,
        [NotNull] Node localRoot, ParentConnectorDirection parentConnectorDirection);

    /// <summary>A processor that prepares and finishes the placement, or null when none is needed.</summary>
    [CanBeNull]
    ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot);
  }

  /// <summary>Runs before and after the placement of a subtree.</summary>
  public interface ISubtreePlacerProcessor
  {
    /// <summary>Prepares the graph and may change the placers, port assigners and edge orders of the nodes.</summary>
    void PreProcess([NotNull] IMapper<Node, ISubtreePlacer> subtreePlacers, [NotNull] IMapper<Node, ITreeLayoutPortAssigner> portAssigners,
        [NotNull] IMapper<Node, Comparison<Edge>> incomingComparers);

    /// <summary>Undoes what the preparation changed once the subtree is placed.</summary>
    void PostProcess();
  }

  /// <summary>Places the ports of the edges at a node of a tree.</summary>
  public interface ITreeLayoutPortAssigner
  {
    /// <summary>Sets the ports of the edges at the node.</summary>
    void AssignPorts([NotNull] LayoutGraph graph, [NotNull] Node node);
  }
}
