/*
 * Exposes a fixed-offset subtree placer by forwarding every placer call to a private Dko instance;
 * setting Transformation keeps the given value and pushes a matrix built from it into that
 * instance. Dko builds each subtree shape from the root and merges in its children's shapes,
 * leaving the children where they are and fitting only their connectors. It then reshapes the
 * connector to the parent according to the requested direction and the node's port side. Its
 * processor registers the same Dko instance as the placer for every descendant of the current
 * root.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
using Graph = zaldaNia.Layout.Graph;
using Tree = zaldaNia.Layout.Tree;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// This <see cref="TreeLayout.ISubtreePlacer"/> implementation arranges all child subtrees of a node so that they have a
  /// fixed offset to their parents.
  /// </summary>
  public sealed class FixedSubtreePlacer : IFromSketchSubtreePlacer, ISubtreePlacer
  {
    /// <summary>
    /// Holds the last value assigned through Transformation; until then the getter returns the
    /// field's default, while the placer keeps the identity matrix from Dko's constructor.
    /// </summary>
    private SubtreeTransform transformation;

    private readonly W3.Dko placer = new W3.Dko();

    /// <summary>
    /// Initializes a new instance of the <see cref="FixedSubtreePlacer"/> class.
    /// </summary>
    public FixedSubtreePlacer ( ) { }

    /// <summary>
    /// Gets or sets the fixed transformation to ensure for the placed children.
    /// </summary>
    /// <value>The transformation.</value>
    public SubtreeTransform Transformation {
      get {
        return transformation;
      }
      set {
        // Stores the value and converts it in one expression, so the field and the placer's matrix
        // always change together.
        placer.V03 = W3.FramedSubtreePlacerBase.PlacerMatrix.FromTransform(transformation = value);
      }
    }

    /// <summary>
    /// Each interface member is passed straight to the private placer, so the matrix set through
    /// Transformation governs every call.
    /// </summary>
    void ISubtreePlacer.DetermineChildConnectors ( Graph.Node localRoot , IMapper<Graph.Node , ParentConnectorDirection> connectorMap ) {
      placer.DetermineChildConnectors(localRoot , connectorMap);
    }

    TreeLayout.SubtreeShape ISubtreePlacer.PlaceSubtree ( IMapper<Graph.Node , TreeLayout.SubtreeShape> nodeShapeProvider , IMapper<Graph.Node , TreeLayout.SubtreeShape> subtreeShapeProvider , Graph.LayoutGraph graph , Graph.Node localRoot , ParentConnectorDirection parentConnectorDirection ) {
      return placer.PlaceSubtree(nodeShapeProvider,
                              subtreeShapeProvider,
                              graph,
                              localRoot,
                              parentConnectorDirection);
    }

     /// <summary>
     /// The returned processor registers the inner Dko instance, not this wrapper, for the
     /// descendants.
     /// </summary>
     ISubtreePlacerProcessor ISubtreePlacer.CreateProcessor ( TreeLayout treeLayout , Graph.LayoutGraph graph , Graph.Node currentRoot ) {
      return placer.CreateProcessor(treeLayout , graph, currentRoot);
    }

    public System.Comparison <Graph.Edge> CreateFromSketchComparison () {
      return placer.CreateFromSketchComparison();
    }
  }
}

namespace W3
{
  /// <summary>
  /// Placer that begins from the identity matrix; all nodes below a root share one instance through
  /// its processor.
  /// </summary>
  sealed class Dko : FramedSubtreePlacerBase, Tree.ISubtreePlacer
  {
    public Dko ( ) : base(PlacerMatrix.Identity) { }

    [zaldaNia.Annotations.NotNull] protected override D0e PlaceSubtreeCore ( [zaldaNia.Annotations.NotNull] Graph.Node localRoot , Tree.ParentConnectorDirection parentConnectorDirection ) {
      // The shape starts from the root node alone; each child's connector is attached first and
      // the child's shape, connector included, is then merged in.
      D0e shape = L0g(localRoot);
      // A leaf has no child shapes to merge, so only its parent connector is adjusted.
      if (localRoot.OutDegree == 0)
      {
        AdjustParentConnector(localRoot, parentConnectorDirection, shape);
        return shape;
      }
      // Children are merged in out-edge order, and each connector is fitted before its child's
      // shape joins the parent shape.
      foreach (Graph.Edge edge in localRoot.OutEdges)
      {
        Graph.Node child = edge.Target;
        D0e childShape = D07(child);
        OrthogonalBoundedRoute.ChildEdgeRoute connector = P0W(edge, childShape);
        // The child keeps its position; only its connector is fitted.
        connector.N90(0);
        childShape.n0n();
        connector.R53D();
        shape.G09(childShape);
      }
      AdjustParentConnector(localRoot, parentConnectorDirection, shape);
      return shape;
    }

    void AdjustParentConnector(Graph.Node node, Tree.ParentConnectorDirection direction, D0e shape) {
      // The tree root has no incoming edge and therefore no parent connector to shape.
      if (node.FirstInEdge == null)
      {
        return;
      }
      LayoutPortCandidate candidate = z0X(node);
      OrthogonalBoundedRoute.TwoShapeRoute connector = e02(node, shape);
      // Each direction case handles three port sides with extra steps; the fourth side (Top for
      // Up, Right for Right, Bottom for Down, Left for Left) gets only the closing call. Any other
      // direction skips the switch, but shape.n0n still runs.
      switch (direction)
      {
        case Tree.ParentConnectorDirection.Up:
          if (candidate.Side == PortSides.Right)
          {
            connector.a9h(0, true);
          }
          else if (candidate.Side == PortSides.Bottom)
          {
            connector.h96(0, true);
            connector.E9F(0, true);
          }
          else if (candidate.Side == PortSides.Left)
          {
            connector.E9F(0, true);
          }
          connector.N90(1);
          break;
        case Tree.ParentConnectorDirection.Right:
          if (candidate.Side == PortSides.Top)
          {
            connector.s9I(1, true);
          }
          else if (candidate.Side == PortSides.Bottom)
          {
            connector.h96(0, true);
          }
          else if (candidate.Side == PortSides.Left)
          {
            connector.E9F(0, true);
            connector.s9I(1, true);
          }
          connector.N9k(1);
          break;
        case Tree.ParentConnectorDirection.Down:
          if (candidate.Side == PortSides.Top)
          {
            connector.s9I(0, true);
            connector.E9F(1, true);
          }
          else if (candidate.Side == PortSides.Right)
          {
            connector.a9h(0, true);
          }
          else if (candidate.Side == PortSides.Left)
          {
            connector.E9F(1, true);
          }
          connector.l9s(1);
          break;
        case Tree.ParentConnectorDirection.Left:
          if (candidate.Side == PortSides.Top)
          {
            connector.s9I(0, true);
          }
          else if (candidate.Side == PortSides.Right)
          {
            connector.a9h(0, true);
            connector.s9I(1, true);
          }
          else if (candidate.Side == PortSides.Bottom)
          {
            connector.h96(0, true);
          }
          connector.A9p(1);
          break;
      }
      shape.n0n();
    }

    
    /// <summary>
    /// Every child is reported with None, whatever the child.
    /// </summary>
    protected override Tree.ParentConnectorDirection GetChildConnectorDirection ( [zaldaNia.Annotations.NotNull] Graph.Node child ) {
      return Tree.ParentConnectorDirection.None;
    }

    /// <summary>
    /// Binds the placer to one subtree root so PreProcess knows where to start.
    /// </summary>
    private sealed class Processor : Tree.ISubtreePlacerProcessor
    {
      private readonly Graph.Node root;

      private readonly Dko placer;

      public Processor ( Dko placer , Graph.Node root ) {
        this.placer = placer;
        this.root = root;
      }

      /// <summary>
      /// Only the placer map is written; the port assigner and comparison maps are left untouched.
      /// </summary>
      public void PreProcess ( IMapper <Graph.Node , Tree.ISubtreePlacer> placerMap , IMapper <Graph.Node , Tree.ITreeLayoutPortAssigner> portAssignerMap , IMapper <Graph.Node , System.Comparison <Graph.Edge>> comparisonMap ) {
        AssignPlacer(root, placerMap);
      }

      /// <summary>
      /// Walks depth-first through FirstOutEdge and Next, recursing once per tree level; the
      /// starting node is not assigned itself. For root→a→b, both a and b receive the placer, but
      /// the root keeps its own.
      /// </summary>
      internal void AssignPlacer (Graph.Node node, IMapper <Graph.Node , Tree.ISubtreePlacer> placerMap ) {
        for (Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
        {
          placerMap [edge.Target] = placer;
          AssignPlacer(edge.Target, placerMap);
        }
      }

      /// <summary>
      /// PreProcess leaves nothing behind that would need undoing.
      /// </summary>
      public void PostProcess ( ) { }
    }
    /// <summary>
    /// A new processor is created on each call, bound to the current root.
    /// </summary>
    [zaldaNia.Annotations.CanBeNull] public override ISubtreePlacerProcessor CreateProcessor ( [zaldaNia.Annotations.NotNull] Tree.TreeLayout treeLayout , [zaldaNia.Annotations.NotNull] Graph.LayoutGraph graph , [zaldaNia.Annotations.NotNull] Graph.Node currentRoot ) {
      return  new Processor(this, currentRoot);
    }
  }
}
