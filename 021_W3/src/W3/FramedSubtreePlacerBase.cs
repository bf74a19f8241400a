// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Linq;
  using zaldaNia.Layout.Tree;
  using System.Collections.Generic;
  using Node = zaldaNia.Layout.Graph.Node;
  using Edge = zaldaNia.Layout.Graph.Edge;
  using Math = System.Math;
  using Graph = zaldaNia.Layout.Graph;
  using Tree = zaldaNia.Layout.Tree;

  internal abstract partial class FramedSubtreePlacerBase
  {
    protected virtual zaldaNia.Layout.Tree.ParentConnectorDirection GetChildConnectorDirection([NotNull] zaldaNia.Layout.Graph.Node child) { return default; }
    protected virtual D0e PlaceSubtreeCore([NotNull] zaldaNia.Layout.Graph.Node localRoot, zaldaNia.Layout.Tree.ParentConnectorDirection direction) { return default; }
    /// <summary>
    /// Places the subtree in the placer's frame: the requested direction is turned back into that
    /// frame for PlaceSubtreeCore, and the root shape is finished before its shape is handed out.
    /// </summary>
    public virtual TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection localRootParentConnectorDirection)
    {
      this.nodeShapeProvider = nodeShapeProvider;
      this.subtreeShapeProvider = subtreeShapeProvider;
      S0Y = graph;
      M0R = new List<D0e>();
      D0e rootShape = PlaceSubtreeCore(localRoot, Turn(localRootParentConnectorDirection, V03.z5l6()));
      rootShape.w0f();
      return rootShape.B0F();
    }
    public virtual Comparison<Edge> CreateFromSketchComparison() { return default; }
    /// <summary>Records each child's connector direction (from GetChildConnectorDirection) turned into the layout's frame.</summary>
    public virtual void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
    {
      S0Y = localRoot.Graph;
      try
      {
        foreach (Edge edge in localRoot.OutEdges)
        {
          Node child = edge.Target;
          connectorMap[child] = s0N(GetChildConnectorDirection(child));
        }
      }
      finally
      {
        S0Y = null;
      }
    }
    public virtual ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot) { return default; }
    internal partial class RootAligner
    {
    }
    internal partial class PlacerMatrix
    {
    }
    internal partial class RowVector
    {
    }

    /// <summary>The matrix that turns or mirrors the placer's own frame into the layout's.</summary>
    internal PlacerMatrix V03;

    /// <summary>The graph, the shape providers and the shapes of the subtree being placed.</summary>
    internal LayoutGraph S0Y;
    internal IList<D0e> M0R;
    internal IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider;
    internal IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider;

    protected FramedSubtreePlacerBase(PlacerMatrix modificationMatrix)
    {
      // No matrix means no turn or mirror.
      V03 = modificationMatrix ?? PlacerMatrix.Identity;
    }

    internal PlacerMatrix j01
    {
      get { return V03; }
      set { V03 = value; }
    }

    /// <summary>The node's own shape in the placer's frame.</summary>
    internal D0e L0g(Node node)
    {
      return new D0e(V03, nodeShapeProvider[node]);
    }

    /// <summary>The placed subtree's shape in the placer's frame; it is recorded in M0R.</summary>
    internal D0e D07(Node node)
    {
      D0e shape = new D0e(V03, subtreeShapeProvider[node]);
      M0R.Add(shape);
      return shape;
    }

    internal OrthogonalBoundedRoute.ChildEdgeRoute P0W(Edge edge, D0e shape)
    {
      return new OrthogonalBoundedRoute.ChildEdgeRoute(V03, edge, shape);
    }

    internal OrthogonalBoundedRoute.TwoShapeRoute e02(Node node, D0e shape)
    {
      return new OrthogonalBoundedRoute.TwoShapeRoute(L0g(node), shape);
    }

    /// <summary>
    /// The port candidate of the root's in-edge, its side turned back into the placer's frame; a
    /// root without in-edge or candidate may connect on any side.
    /// </summary>
    internal LayoutPortCandidate z0X(Node localRoot)
    {
      Edge edge = localRoot.FirstInEdge;
      LayoutPortCandidate candidate = edge == null ? null : PortCandidateSupport.GetFirstSourceCandidate(edge);
      if (candidate == null)
      {
        return LayoutPortCandidate.CreateFree(PortSides.Any);
      }
      if (candidate.IsOnAnySide())
      {
        return candidate;
      }
      RowVector direction = candidate.IsOnSide(PortSides.Top) ? RowVector.Up : candidate.IsOnSide(PortSides.Right) ? RowVector.Right : candidate.IsOnSide(PortSides.Bottom) ? RowVector.Down : RowVector.Left;
      RowVector side = direction.Transform(V03.z5l6());
      if (side.Equals(RowVector.Up))
      {
        return LayoutPortCandidate.CreateFree(PortSides.Top);
      }
      if (side.Equals(RowVector.Right))
      {
        return LayoutPortCandidate.CreateFree(PortSides.Right);
      }
      return LayoutPortCandidate.CreateFree(side.Equals(RowVector.Down) ? PortSides.Bottom : PortSides.Left);
    }

    /// <summary>A layout point in the frame of the given matrix (through its inverse).</summary>
    internal static PointD TransformPoint(PlacerMatrix matrix, PointD point)
    {
      RowVector transformed = RowVector.i5uM(point.X, point.Y).Transform(matrix.z5l6());
      return new PointD(transformed.I5uE(0), transformed.I5uE(1));
    }

    /// <summary>
    /// A turn or mirror as a matrix for row vectors (v * M); the inverse of each is its transpose.
    /// </summary>
    internal partial class PlacerMatrix : MatrixMath.Matrix
    {
      internal static readonly PlacerMatrix Identity = new PlacerMatrix(1, 0, 0, 1);

      internal PlacerMatrix(double m00, double m01, double m10, double m11) : base(m00, m01, m10, m11)
      {
      }

      internal PlacerMatrix z5l6()
      {
        return new PlacerMatrix(Get(0, 0), Get(1, 0), Get(0, 1), Get(1, 1));
      }

      internal static PlacerMatrix FromTransform(SubtreeTransform transform)
      {
        MatrixMath.Matrix m = MatrixMath.Matrix.FromTransform(transform);
        return new PlacerMatrix(m.Get(0, 0), m.Get(0, 1), m.Get(1, 0), m.Get(1, 1));
      }
    }

    /// <summary>
    /// Where a subtree's root goes in relation to its children's shapes, in the placer's frame.
    /// </summary>
    internal partial class RootAligner
    {
      private enum Kind
      {
        Center, CenterOfChildren, CenterOfPorts, Trailing, CriticalEdge
      }

      internal static readonly RootAligner Center = new RootAligner(Kind.Center);
      internal static readonly RootAligner CriticalEdge = new RootAligner(Kind.CriticalEdge);
      private static readonly RootAligner CenterOfChildren = new RootAligner(Kind.CenterOfChildren);
      private static readonly RootAligner CenterOfPorts = new RootAligner(Kind.CenterOfPorts);
      private static readonly RootAligner Trailing = new RootAligner(Kind.Trailing);

      private readonly Kind kind;

      private RootAligner(Kind kind)
      {
        this.kind = kind;
      }

      internal static RootAligner ForAlignment(SubtreeRootAlignment alignment)
      {
        switch (alignment)
        {
          case SubtreeRootAlignment.CenterOfChildren:
            return CenterOfChildren;
          case SubtreeRootAlignment.CenterOfPorts:
            return CenterOfPorts;
          case SubtreeRootAlignment.Trailing:
            return Trailing;
          default:
            return Center;
        }
      }

      /// <summary>Moves the root shape sideways to its place over the children's shapes.</summary>
      internal void AlignRoot(D0e rootShape, IList<D0e> shapes, double spacing)
      {
        if (shapes.Count == 0)
        {
          return;
        }
        RectD rootBox = rootShape.GetCoreBounds();
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        foreach (D0e shape in shapes)
        {
          RectD box = kind == Kind.CenterOfChildren ? shape.GetCoreBounds() : new RectD(shape.c0J(), 0, shape.k0w() - shape.c0J(), 0);
          minX = Math.Min(minX, box.X);
          maxX = Math.Max(maxX, box.X + box.Width);
        }
        switch (kind)
        {
          case Kind.CenterOfPorts:
            rootShape.a0V((shapes[0].I0G() + shapes[shapes.Count - 1].I0G()) * 0.5 - (rootBox.X + rootBox.Width * 0.5));
            break;
          case Kind.Trailing:
            rootShape.a0V(maxX + spacing - rootBox.X);
            break;
          case Kind.CriticalEdge:
            Node root = rootShape.B0F().GetRoot();
            Node child = TreeLayout.GetCriticalOutEdge(root, root.Graph).Target;
            foreach (D0e shape in shapes)
            {
              if (shape.B0F().GetRoot() == child)
              {
                RectD childBox = shape.GetCoreBounds();
                rootShape.a0V(childBox.X + childBox.Width * 0.5 - (rootBox.X + rootBox.Width * 0.5));
              }
            }
            break;
          default:
            rootShape.a0V((minX + maxX) * 0.5 - (rootBox.X + rootBox.Width * 0.5));
            break;
        }
      }

      /// <summary>
      /// Aligns the root; with alignPorts the root then moves so that the source port of the child
      /// edge whose connector is nearest lies straight over that child's connector.
      /// </summary>
      internal void AlignRootAndPorts(D0e rootShape, IList<D0e> shapes, double spacing, bool alignPorts, LayoutGraph graph)
      {
        AlignRoot(rootShape, shapes, spacing);
        if (!alignPorts || kind == Kind.Trailing || shapes.Count == 0)
        {
          return;
        }
        rootShape.w0f();
        double best = double.MaxValue;
        double delta = 0;
        foreach (D0e shape in shapes)
        {
          double portX = TransformPoint(rootShape.II8(), shape.B0F().GetRoot().FirstInEdge.SourcePortLocation).X;
          if (Math.Abs(shape.I0G() - portX) < best)
          {
            best = Math.Abs(shape.I0G() - portX);
            delta = shape.I0G() - portX;
          }
        }
        rootShape.a0V(delta);
      }

      /// <summary>The placers' starting alignments, replaced by their wrappers' RootAlignment at once: Center for DoubleLayerSubtreePlacer, Trailing for AlignedSubtreePlacer.</summary>
      internal static readonly RootAligner DoubleLayerInitial = Center;
      internal static readonly RootAligner AlignedInitial = Trailing;
    }

    /// <summary>A 2D row vector; the four unit directions use screen coordinates (y down).</summary>
    internal partial class RowVector
    {
      internal static readonly RowVector Up = new RowVector(0, -1);
      internal static readonly RowVector Right = new RowVector(1, 0);
      internal static readonly RowVector Down = new RowVector(0, 1);
      internal static readonly RowVector Left = new RowVector(-1, 0);

      private readonly double x;
      private readonly double y;

      private RowVector(double x, double y)
      {
        this.x = x;
        this.y = y;
      }

      internal static RowVector i5uM(double x, double y)
      {
        return new RowVector(x, y);
      }

      internal double I5uE(int index)
      {
        return index == 0 ? x : y;
      }

      internal RowVector Transform(PlacerMatrix matrix)
      {
        return new RowVector(x * matrix.Get(0, 0) + y * matrix.Get(1, 0), x * matrix.Get(0, 1) + y * matrix.Get(1, 1));
      }

      public override bool Equals(object obj)
      {
        return obj is RowVector other && other.x == x && other.y == y;
      }

      public override int GetHashCode()
      {
        return x.GetHashCode() * 31 + y.GetHashCode();
      }

      public override string ToString()
      {
        return "(" + x + ", " + y + ")";
      }

      /// <summary>The zero vector.</summary>
      internal static readonly RowVector E5uo = new RowVector(0, 0);

      /// <summary>This vector scaled by the factor.</summary>
      internal RowVector Q5u1(double factor)
      {
        return new RowVector(x * factor, y * factor);
      }

      /// <summary>The sum of the components: negative for the up and left unit vectors.</summary>
      internal double U5ul()
      {
        return x + y;
      }

      /// <summary>The unit vector of a single parent connector direction.</summary>
      internal static RowVector I5uR(ParentConnectorDirection direction)
      {
        switch (direction)
        {
          case ParentConnectorDirection.Up:
            return Up;
          case ParentConnectorDirection.Right:
            return Right;
          case ParentConnectorDirection.Down:
            return Down;
          case ParentConnectorDirection.Left:
            return Left;
          default:
            throw new ArgumentException("Not a single direction: " + direction);
        }
      }
    }
  
    /// <summary>The source port of the edge (on the local root) in the placer's frame.</summary>
    internal PointD x0d(Edge edge)
    {
      return TransformPoint(V03, edge.SourcePortLocation);
    }

    /// <summary>A connector direction turned from the placer's frame into the layout's (Any and None stay).</summary>
    internal ParentConnectorDirection s0N(ParentConnectorDirection direction)
    {
      return Turn(direction, V03);
    }

    private static ParentConnectorDirection Turn(ParentConnectorDirection direction, PlacerMatrix matrix)
    {
      RowVector vector;
      switch (direction)
      {
        case ParentConnectorDirection.Up: vector = RowVector.Up; break;
        case ParentConnectorDirection.Right: vector = RowVector.Right; break;
        case ParentConnectorDirection.Down: vector = RowVector.Down; break;
        case ParentConnectorDirection.Left: vector = RowVector.Left; break;
        default: return direction;
      }
      RowVector turned = vector.Transform(matrix);
      if (turned.Equals(RowVector.Up))
      {
        return ParentConnectorDirection.Up;
      }
      if (turned.Equals(RowVector.Right))
      {
        return ParentConnectorDirection.Right;
      }
      return turned.Equals(RowVector.Down) ? ParentConnectorDirection.Down : ParentConnectorDirection.Left;
    }
  }
}
