// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Widens nodes by insets (whole multiples of the grid spacing) so that their ports lie inside,
  /// and publishes the insets under <see cref="s2bj"/> until <see cref="N2bD"/> shrinks the nodes
  /// back.
  /// </summary>
  internal partial class G2bG
  {
    internal static readonly NodeDataKey<B5Z6> s2bj = LayoutDataKeys.MinDistAroundNodesMinDistDataKey;

    private readonly LayoutGraph graph;
    private readonly int gridSpacing;
    private readonly IMapper<Node, B5Z6> insets;
    private readonly System.Collections.Generic.List<Node> widened = new System.Collections.Generic.List<Node>();

    internal G2bG(LayoutGraph graph, int gridSpacing)
    {
      this.graph = graph;
      this.gridSpacing = gridSpacing;
      insets = Mappers.CreateMapper<Node, B5Z6>();
      graph.Context.AddItemData(s2bj, insets);
    }

    /// <summary>Widens the node by the given distances, each rounded up, and records the inset.</summary>
    internal B5Z6 L2bQ(Node node, double top, double bottom, double left, double right)
    {
      B5Z6 inset = new B5Z6(RoundUp(top), RoundUp(bottom), RoundUp(left), RoundUp(right));
      NodeLayout layout = node.Layout;
      layout.Bounds = new RectD(layout.X - inset.M5s2(), layout.Y - inset.f5Z4(), layout.Width + inset.M5s2() + inset.j5s7(), layout.Height + inset.f5Z4() + inset.h5sd());
      insets[node] = inset;
      widened.Add(node);
      return inset;
    }

    private int RoundUp(double distance)
    {
      int unit = gridSpacing > 0 ? gridSpacing : 1;
      return (int)System.Math.Ceiling(distance / unit) * unit;
    }

    /// <summary>Shrinks the widened nodes back and withdraws the insets.</summary>
    internal void N2bD()
    {
      foreach (Node node in widened)
      {
        B5Z6 inset = insets[node];
        NodeLayout layout = node.Layout;
        layout.Bounds = new RectD(layout.X + inset.M5s2(), layout.Y + inset.f5Z4(), layout.Width - inset.M5s2() - inset.j5s7(), layout.Height - inset.f5Z4() - inset.h5sd());
      }
      widened.Clear();
      graph.Context.Remove(s2bj);
    }

    /// <summary>The distances a node was widened by on each side.</summary>
    internal partial class B5Z6
    {
      private readonly int top;
      private readonly int bottom;
      private readonly int left;
      private readonly int right;

      internal B5Z6(int top, int bottom, int left, int right)
      {
        this.top = top;
        this.bottom = bottom;
        this.left = left;
        this.right = right;
      }

      internal int f5Z4() => top;

      internal int h5sd() => bottom;

      internal int M5s2() => left;

      internal int j5s7() => right;
    }
  }
}
