// Missing from the first commit; written from its callers and subclasses.
// The members that the periphery shape constraints (YgEQ on an ellipse, RectangularArrangement on a
// rectangle) read from their base: the containment, its ratio, the nodes and their data.
namespace W3
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class Vg8C
  {
    /// <summary>What a shape constraint reads from the layout: a node's shape and its position data.</summary>
    internal partial interface CyNk
    {
      TXuR HNTm(Node node);
      Ag5D.LydL mNTW(Node node);
    }
    internal abstract partial class kyNH
    {
      /// <summary>The containment whose shape the nodes are arranged on.</summary>
      protected readonly Containment KyNt;

      /// <summary>The aspect ratio of that containment.</summary>
      protected readonly double fyNq;

      /// <summary>The nodes of the constraint, in arrangement order.</summary>
      protected YList<Node> wgP7 = new YList<Node>();

      private readonly CyNk context;

      protected kyNH(Containment.RatioContainment shape, CyNk context)
      {
        KyNt = shape;
        fyNq = shape.GetRatio();
        this.context = context;
      }

      /// <summary>The position data of a node.</summary>
      protected Ag5D.LydL dgPW(Node node) => context.mNTW(node);

      /// <summary>The shape of a node.</summary>
      protected TXuR IgP2(Node node) => context.HNTm(node);

      /// <summary>One entry per node: its angle around the origin, in [0, 2*pi).</summary>
      protected gNxy[] kyNa(PointD origin)
      {
        var entries = new gNxy[wgP7.Count];
        int i = 0;
        foreach (Node node in wgP7)
        {
          Ag5D.LydL info = dgPW(node);
          double angle = System.Math.Atan2(info.bydx - origin.Y, info.AydM - origin.X);
          entries[i++] = new gNxy(node, angle < 0 ? angle + 2 * System.Math.PI : angle);
        }
        return entries;
      }

      /// <summary>A node with its angle around the origin.</summary>
      internal sealed class gNxy
      {
        internal readonly Node WNxL;
        internal double aNxN;

        internal gNxy(Node node, double angle)
        {
          WNxL = node;
          aNxN = angle;
        }
      }
    }
  }
}
