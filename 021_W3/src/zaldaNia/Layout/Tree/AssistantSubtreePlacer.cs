using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// Placer implementation that can be used in combination with assistant nodes marked via
  /// <see cref="AssistantNodeDataKey"/> and is capable of arranging
  /// the outgoing edges of such assistant nodes in a convenient way.
  /// </summary>
  /// <remarks>
  /// <p>
  /// Typical application scenarios are strongly vertical structures like organizational charts.
  /// As shown in the following example, using this placer can significantly enhance and simplify
  /// the appearance of the layout by generating a 'comb'-like structure:
  /// </p>
  /// <img src="../images/subtreePlacerAssistant1.png" alt="Example structures showing using AssistantSubtreePlacer" width="864" height="301"/>
  /// <p>
  /// If additional children have to be added the placer will extend the 'comb' instead of creating new
  /// vertical branches. 
  /// </p>
  /// <img src="../images/subtreePlacerAssistant2.png" alt="Example structures showing using AssistantSubtreePlacer" width="864" height="333"/>
  /// <p>
  /// Left image: Layout uses SubtreePlacers which do not take assistant nodes into account.
  /// The middle image shows the output of the same layout configuration, but using AssistantSubtreePlacer.
  /// Using the <see cref="LeftRightSubtreePlacer"/> (not shown) is very similar, but sorts grand children alternatingly to
  /// left and right.<br/>
  /// The right image shows a layout using CompactSubtreePlacer.
  /// </p>
  /// <p>
  /// This placer supports from-sketch layout.
  /// </p>
  /// </remarks>
  /// <seealso cref="SingleLayerSubtreePlacer"/>
  /// <seealso cref="LeftRightSubtreePlacer"/>
  /// <seealso cref="CompactSubtreePlacer"/>
  public sealed class AssistantSubtreePlacer : IFromSketchSubtreePlacer, ISubtreePlacer
  {
    /// <summary>
    /// Data key used to mark assistant nodes.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> AssistantNodeDataKey = W3.bXdP.kXXm;

    /// <summary>
    /// Only assigned together with the delegate's modification matrix, so the getter returns the
    /// last value handed to the setter; until the setter runs it is the enum default.
    /// </summary>
    private SubtreeTransform transform;

    // the inner delegate that does the actual work
    private readonly W3.AssistantSubtreePlacerDelegate Delegate = new W3.AssistantSubtreePlacerDelegate();

    ///<summary>
    /// This SubtreePlacer will be used for children of assistant nodes.
    ///</summary>
    [NotNull]
    public ISubtreePlacer ChildSubtreePlacer
    {
      // The default is a SingleLayerSubtreePlacer with orthogonal routing and median root
      // alignment, so assistants' children get that arrangement unless it is replaced.
      get { return Delegate.childPlacer; }
      set
      {
        // A null placer would be handed to the dummy node in pre-processing, so it is refused
        // here.
        if (value == null)
        {
          throw new ArgumentException("Child subtree placer must not be null!");
        }
        // CompactSubtreePlacer is refused as the assistant child placer; any other ISubtreePlacer
        // is accepted.
        if (value is CompactSubtreePlacer)
        {
          throw new ArgumentException(
            "CompactSubtreePlacer is not supported as child subtree placer of assistant placer.");
        }
        Delegate.childPlacer = value;
      }
    }

    ///<summary>
    /// Specifies the transformation applied when arranging the subtree generated for each root assistant node.
    ///</summary>
    /// <value>The transformation to apply.</value>
    public SubtreeTransform Transformation
    {
      get { return transform; }
      set
      {
        // The assignment stores the value and also forwards it, so the getter and the inner
        // left/right placer always agree.
        Delegate.SetModificationMatrix(transform = value);
      }
    }

    /// <summary>
    /// The uniform distance between adjacent nodes of the comb structure created for
    /// each subtree.
    /// </summary>
    public double Spacing
    {
      get { return Delegate.Spacing; }
      set
      {
        // Zero is allowed, which puts comb nodes edge to edge; only negative values throw.
        if (value < 0)
        {
          throw new ArgumentException();
        }
        // The delegate forwards the value to its inner LeftRightSubtreePlacer, so this one setting
        // drives the comb spacing.
        Delegate.Spacing = value;
      }
    }

    /// <summary>
    /// Implements <see cref="ISubtreePlacer.DetermineChildConnectors"/> by delegating to is inner
    /// <see cref="W3.AssistantSubtreePlacerDelegate"/>. 
    /// </summary>
    /// <param name="localRoot">The local root.</param>
    /// <param name="connectorMap">The connector map.</param>
    void ISubtreePlacer.DetermineChildConnectors(Node localRoot, IMapper<Node, ParentConnectorDirection> connectorMap)
    {
      Delegate.DetermineChildConnectors(localRoot, connectorMap);
    }

    /// <summary>
    /// Implements <see cref="ISubtreePlacer.PlaceSubtree"/> by delegating to is inner
    /// <see cref="W3.AssistantSubtreePlacerDelegate"/>. 
    /// </summary>
    /// <param name="nodeShapeProvider">The node shape provider.</param>
    /// <param name="subtreeShapeProvider">The subtree shape provider.</param>
    /// <param name="graph">The graph.</param>
    /// <param name="localRoot">The local root.</param>
    /// <param name="parentConnectorDirection">The parent connector direction.</param>
    /// <returns>
    /// The combined shape of the subtree.
    /// </returns>
    TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree(IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider,
                                                        IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider,
                                                        LayoutGraph graph,
                                                        Node localRoot,
                                                        ParentConnectorDirection parentConnectorDirection)
    {
      return Delegate.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
    }

    /// <summary>
    /// Implements <see cref="ISubtreePlacer.CreateProcessor"/> by delegating to is inner
    /// <see cref="W3.AssistantSubtreePlacerDelegate"/>. 
    /// </summary>
    /// <param name="treeLayout">The tree.</param>
    /// <param name="graph">The graph.</param>
    /// <param name="currentRoot">The current root.</param>
    /// <returns>
    /// The processor.
    /// </returns>
    ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor(TreeLayout treeLayout, LayoutGraph graph, Node currentRoot)
    {
      return Delegate.CreateProcessor(treeLayout, graph, currentRoot);
    }

    /// <summary>
    /// Assistant edges sort before all other children; ties among assistants use the left/right
    /// comparison and ties among other children use the child placer's, if it has one.
    /// </summary>
    public Comparison<Edge> CreateFromSketchComparison()
    {
      return Delegate.CreateFromSketchComparison();
    }
  }
}
