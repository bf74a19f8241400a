using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// A bi-directional placer that splits the children of a local root into two groups. The primary nodes are placed by the
  /// <see cref="PrimaryPlacer"/> on the left of the local root, the remaining children are placed by the <see cref="SecondaryPlacer"/> on its right.
  /// </summary>
  public sealed class SingleSplitSubtreePlacer : ISubtreePlacer
  {
    /// <summary>
    /// Creates a new instance using the specified primary and secondary placers.
    /// </summary>
    /// <param name="primaryPlacer">The placer used for the primary children.</param>
    /// <param name="secondaryPlacer">The placer used for the remaining children.</param>
    public SingleSplitSubtreePlacer( [CanBeNull] ISubtreePlacer primaryPlacer = null, [CanBeNull] ISubtreePlacer secondaryPlacer = null )
    {
      // All placement work is delegated to this instance; the public class only keeps the relative
      // transformation and forwards calls.
      impl = new InternalSingleSplitSubtreePlacer (primaryPlacer, secondaryPlacer);
    }

    /// <summary>
    /// Returns the secondary placer to be used for the remaining children.
    /// </summary>
    /// <returns>The secondary placer instance.</returns>
    [CanBeNull]
    public ISubtreePlacer SecondaryPlacer => impl.secondaryPlacer;

    /// <summary>
    /// Returns the primary placer to be used for the primary children.
    /// </summary>
    /// <returns>The primary placer instance.</returns>
    [CanBeNull]
    public ISubtreePlacer PrimaryPlacer => impl.primaryPlacer;

    /// <summary>
    /// Gets or sets the transformation used by this subtree placer instance.
    /// </summary>
    /// <seealso cref="LeftRightSubtreePlacer.Transformation"/>
    public SubtreeTransform Transformation
    {
      get => transformation;
      // The relative value is kept for the getter, while the delegate receives it converted to
      // absolute form, so reading the property returns exactly what was assigned.
      set => impl.Transformation = AbstractPlacer.TransformationHelper.ToAbsolute( transformation = value );
    }

    /// <summary>
    /// The key identifying the children of a layer that should be placed by the primary placer. Other
    /// children will be placed by the secondary placer. In the absence of such a
    /// data provider, the first half of the children, rounded down, is assigned to the primary placer, the
    /// remaining children are placed by the secondary placer.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> PrimaryNodesDataKey = W3.LayoutDataKeys.SingleSplitPrimaryNodesDataKey;

    /// <summary>Delegates to the corresponding impl class.</summary>
    void ISubtreePlacer.DetermineChildConnectors( Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap ){
      // The delegate's implementation is empty, so this placer assigns no child connectors itself.
      impl.DetermineChildConnectors( localRoot, connectorMap );
    }

    /// <summary>
    /// Explicit interface implementations keep these members off the public surface; callers reach
    /// them only through ISubtreePlacer.
    /// </summary>
    TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree( IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider,
                                                         IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider,
                                                         LayoutGraph graph, Node localRoot, ParentConnectorDirection parentConnectorDirection ){
      return impl.PlaceSubtree( nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection );
    }

    /// <summary>
    /// The processor reroutes the children through two temporary nodes before layout and restores
    /// them afterwards.
    /// </summary>
    ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor( TreeLayout treeLayout, LayoutGraph graph, Node currentRoot ){
      return impl.CreateProcessor( treeLayout, graph, currentRoot );
    }

    private SubtreeTransform transformation;
    private readonly InternalSingleSplitSubtreePlacer impl;
  }
}
