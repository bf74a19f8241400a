// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Tree
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Wraps the placer of the node at which a group's subtree is rooted: the inner placer places the
  /// subtree, then the space that the group needs (the bounds of its members in the subtree plus
  /// the group's padding) is added to the shape, so other subtrees keep clear of the group.
  /// </summary>
  internal sealed class NestedSubtreePlacer : ISubtreePlacer
  {
    private readonly ISubtreePlacer innerPlacer;
    private readonly Node groupNode;
    private readonly HashSet<Node> innerNodes;
    private readonly IMapper<Node, bool> occupiedRoots;
    private readonly InsetsD padding;

    internal NestedSubtreePlacer([NotNull] ISubtreePlacer innerPlacer, [NotNull] Node groupNode, [NotNull] YList<Node> innerNodes,
      [CanBeNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapes, [CanBeNull] IMapper<Node, Node> calculatedRoots,
      [CanBeNull] IMapper<Node, bool> occupiedRoots, InsetsD? padding, bool considerNodeLabels, bool considerEdgeLabels,
      [CanBeNull] MultiParentSupport multiParentSupport, [CanBeNull] HashSet<Node> originalNodes)
    {
      this.innerPlacer = innerPlacer;
      this.groupNode = groupNode;
      this.innerNodes = new HashSet<Node>(innerNodes);
      this.occupiedRoots = occupiedRoots;
      this.padding = padding ?? InsetsD.Empty;
    }

    /// <summary>The wrapped placer.</summary>
    [NotNull]
    internal ISubtreePlacer GetInnerPlacer() => innerPlacer;

    public void DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap)
    {
      innerPlacer.DetermineChildConnectors(localRoot, connectorMap);
    }

    public ISubtreePlacerProcessor CreateProcessor(TreeLayout treeLayout, LayoutGraph graph, Node currentRoot)
    {
      return innerPlacer.CreateProcessor(treeLayout, graph, currentRoot);
    }

    public TreeLayout.SubtreeShape PlaceSubtree(IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider,
      IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, LayoutGraph graph, Node localRoot,
      ParentConnectorDirection parentConnectorDirection)
    {
      TreeLayout.SubtreeShape shape = innerPlacer.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);

      // When the group holds all leaves of the subtree, the whole subtree lies in the group;
      // otherwise the group's part is its members among the root and the root's child subtrees.
      RectD bounds;
      if (occupiedRoots != null && occupiedRoots[localRoot])
      {
        bounds = shape.Bounds;
      }
      else
      {
        bounds = RectD.Empty;
        if (innerNodes.Contains(localRoot))
        {
          bounds = bounds + localRoot.Layout.Bounds;
        }
        foreach (Edge edge in localRoot.OutEdges)
        {
          if (innerNodes.Contains(edge.Target))
          {
            bounds = bounds + subtreeShapeProvider[edge.Target].Bounds;
          }
        }
        if (bounds.IsEmpty())
        {
          return shape;
        }
      }
      shape.AddBoundsToShape(new RectD(bounds.X - padding.Left, bounds.Y - padding.Top,
        bounds.Width + padding.Left + padding.Right, bounds.Height + padding.Top + padding.Bottom));
      return shape;
    }
  }
}
