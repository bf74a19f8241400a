// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree.Recursive.Generated
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.Tree;
  using SubtreeShape = zaldaNia.Layout.Tree.TreeLayout.SubtreeShape;

  public abstract partial class SubtreePlacerBase
  {
    /// <summary>
    /// The public members mark their reference arguments NotNull, while the protected helpers
    /// DetermineChildConnector and DetermineChildPlacement declare no such annotation.
    /// </summary>
    public abstract void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap);
    protected abstract ParentConnectorDirection DetermineChildConnector(Node child);
    /// <summary>
    /// Takes separate providers for node shapes and subtree shapes and returns a SubtreeShape for
    /// localRoot in the given placement direction.
    /// </summary>
    public abstract SubtreeShape PlaceSubtree([NotNull] IMapper<Node, SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection placementDirection);
    protected abstract RotatedSubtreeShape DetermineChildPlacement(Node root, ParentConnectorDirection childDirection);
    /// <summary>
    /// Receives the layout, the graph and the current root, so a processor can be made for each
    /// root.
    /// </summary>
    public abstract ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot);
  }
}
