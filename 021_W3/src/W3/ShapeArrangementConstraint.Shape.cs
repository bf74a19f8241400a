// Missing from the first commit; written from its callers and subclasses.
// The members that the periphery shape constraints (EllipsePeripheryPlacer on an ellipse, RectangularArrangement on a
// rectangle) read from their base: the containment, its ratio, the nodes and their data.
namespace W3
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class ShapeArrangementConstraint
  {
    /// <summary>Hands the constraint to the solver.</summary>
    internal abstract void ng8z(ConstraintLayouter solver);

    /// <summary>What a shape constraint reads from the layout: a node's shape and its position data.</summary>
    internal partial interface IShapeContext
    {
      IConstraintLayoutNode HNTm(Node node);
      OrganicLayoutCore.OrganicNodeInfo mNTW(Node node);
    }
    internal abstract partial class PeripheryShapeConstraint
    {
      /// <summary>The containment whose shape the nodes are arranged on.</summary>
      protected readonly Containment KyNt;

      /// <summary>The aspect ratio of that containment.</summary>
      protected readonly double fyNq;

      /// <summary>The nodes of the constraint, in arrangement order.</summary>
      protected YList<Node> wgP7 = new YList<Node>();

      private readonly IShapeContext context;

      protected PeripheryShapeConstraint(Containment.RatioContainment shape, IShapeContext context)
      {
        KyNt = shape;
        fyNq = shape.GetRatio();
        this.context = context;
      }

      /// <summary>The position data of a node.</summary>
      protected OrganicLayoutCore.OrganicNodeInfo dgPW(Node node) => context.mNTW(node);

      /// <summary>The shape of a node.</summary>
      protected IConstraintLayoutNode IgP2(Node node) => context.HNTm(node);

      /// <summary>One entry per node: its angle around the origin, in [0, 2*pi).</summary>
      protected AngularNode[] kyNa(PointD origin)
      {
        var entries = new AngularNode[wgP7.Count];
        int i = 0;
        foreach (Node node in wgP7)
        {
          OrganicLayoutCore.OrganicNodeInfo info = dgPW(node);
          double angle = System.Math.Atan2(info.bydx - origin.Y, info.AydM - origin.X);
          entries[i++] = new AngularNode(node, angle < 0 ? angle + 2 * System.Math.PI : angle);
        }
        return entries;
      }

      /// <summary>Whether HNDS has fixed the node order; DyN9 lets the next ng8z order again.</summary>
      private bool ordered;

      internal override void lg84(Node node)
      {
        wgP7.Add(node);
      }

      internal virtual void DyN9()
      {
        ordered = false;
      }

      /// <summary>
      /// Arranges the nodes on the shape around the center of their current positions: the half
      /// extents of those positions give the shape's size, the longer one kept and the other taken
      /// from the containment's ratio (width / height); every node is then held at its shape
      /// position's offset from the first node.
      /// </summary>
      internal override void ng8z(ConstraintLayouter solver)
      {
        if (wgP7.Count == 0)
        {
          return;
        }
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (Node node in wgP7)
        {
          OrganicLayoutCore.OrganicNodeInfo info = dgPW(node);
          minX = System.Math.Min(minX, info.AydM);
          maxX = System.Math.Max(maxX, info.AydM);
          minY = System.Math.Min(minY, info.bydx);
          maxY = System.Math.Max(maxY, info.bydx);
        }
        var origin = new PointD((minX + maxX) / 2, (minY + maxY) / 2);
        double width = (maxX - minX) / 2;
        double height = (maxY - minY) / 2;
        sbyte dir = (sbyte)(width >= height ? 0 : 1);
        if (fyNq > 0)
        {
          if (dir == 0)
          {
            height = width / fyNq;
          }
          else
          {
            width = height * fyNq;
          }
        }
        if (!ordered)
        {
          HNDS(origin, 0);
          ordered = true;
        }
        ArrayList<PointD> positions = aNDr(origin, width, height, dir);
        PointD first = positions.Get(0);
        var followers = new ArrayList<IConstraintLayoutNode>();
        double[] offsetsX = new double[wgP7.Count - 1];
        double[] offsetsY = new double[wgP7.Count - 1];
        int i = 0;
        foreach (Node node in wgP7)
        {
          if (i > 0)
          {
            followers.Append(IgP2(node));
            offsetsX[i - 1] = positions.Get(i).X - first.X;
            offsetsY[i - 1] = positions.Get(i).Y - first.Y;
          }
          i++;
        }
        if (followers.Size() > 0)
        {
          solver.AddRelativePositionConstraints<IConstraintLayoutNode>(IgP2(wgP7.First), followers, offsetsX, offsetsY);
        }
      }

      /// <summary>A node with its angle around the origin.</summary>
      internal sealed class AngularNode
      {
        internal readonly Node WNxL;
        internal double aNxN;

        internal AngularNode(Node node, double angle)
        {
          WNxL = node;
          aNxN = angle;
        }
      }
    }
  }
}
