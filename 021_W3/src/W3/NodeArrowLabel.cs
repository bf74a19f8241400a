// Missing from the first commit; written from its callers (HierarchicalEdgeLabelHandler, which moves edge labels from a
// label dummy node to the real node at the edge's end, and LabelSpaceReserver and k7O2, which reserve their
// space): an edge label placed beside the port of its edge at the top or bottom side of a node.
namespace W3
{
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Hierarchical;

  internal partial class NodeArrowLabel
  {
    private readonly EQJ label;

    private readonly Edge edge;

    private readonly VerticalSidePort part;

    private readonly double minimumDistance;

    private readonly double leftOfPort;

    private readonly double rightOfPort;

    private double centerOffsetY;

    /// <summary>
    /// Places the label at the port that <paramref name="part" /> describes: centred on the edge,
    /// or on the side of the edge that its preferred placement asks for (seen along the edge,
    /// which points downward; <paramref name="reversed" /> swaps the sides), at the placement's
    /// distance to the edge. Vertically it starts just outside the node.
    /// </summary>
    internal NodeArrowLabel(EQJ label, bool reversed, VerticalSidePort part, double minimumDistance, Edge edge)
    {
      this.label = label;
      this.part = part;
      this.minimumDistance = minimumDistance;
      this.edge = edge;
      EdgeLabelPreferredPlacement placement = label.pQF;
      double gap = placement != null ? placement.DistanceToEdge : 0;
      if (placement == null || placement.AllowsOnEdge())
      {
        leftOfPort = label.Width * 0.5;
      }
      else if (placement.AllowsLeftOfEdge() ^ reversed)
      {
        // Left of a downward edge is the +x side.
        rightOfPort = gap + label.Width;
      }
      else
      {
        leftOfPort = gap + label.Width;
      }
      double halfNode = part.GetNode().Layout.Height * 0.5;
      centerOffsetY = part.eyS5() ? -halfNode - Height * 0.5 : halfNode + Height * 0.5;
    }

    /// <summary>The label.</summary>
    internal EQJ x7N4() => label;

    /// <summary>The edge the label belongs to.</summary>
    internal Edge M7Ns() => edge;

    /// <summary>The port the label is placed at.</summary>
    internal VerticalSidePort C7NI() => part;

    internal double Height => label.Height;

    /// <summary>The minimum distance of the label to other labels (-1 when none is given).</summary>
    internal double b7NB() => minimumDistance;

    /// <summary>How far the label's left end lies left of the port; 0 when it lies right of it.</summary>
    internal double B7LX() => leftOfPort;

    /// <summary>How far the label's right end lies right of the port, used when B7LX is 0.</summary>
    internal double d7Ly() => rightOfPort;

    /// <summary>The y-coordinate of the label's centre relative to the node's centre.</summary>
    internal double K7Ld() => centerOffsetY;

    internal void F7LW(double value)
    {
      centerOffsetY = value;
    }

    /// <summary>Moves the label to its place beside the port of the node.</summary>
    internal void S7NF()
    {
      NodeLayout layout = part.GetNode().Layout;
      double port = layout.CenterX + part.uySN();
      double start = leftOfPort > 0 ? port - leftOfPort : port + rightOfPort - label.Width;
      label.DQa.SetCenter(start + label.Width * 0.5, layout.CenterY + centerOffsetY);
    }

    /// <summary>Creates the label space of a node.</summary>
    internal static PortSideLabelSpace u7Nf(Node node, HierarchicalLayoutContext context, LayoutGraph graph, double edgeGap)
    {
      return new PortSideLabelSpace(node, edgeGap);
    }

    /// <summary>
    /// The space beside the ports on the top and bottom side of a node that labels may take: the
    /// labels of one side, with the edge gap between them, must fit into the node's width.
    /// </summary>
    internal partial class PortSideLabelSpace
    {
      private readonly Node node;

      private readonly double edgeGap;

      private double topUsed;

      private double bottomUsed;

      internal PortSideLabelSpace(Node node, double edgeGap)
      {
        this.node = node;
        this.edgeGap = edgeGap;
      }

      /// <summary>
      /// The port of the edge at this node: an edge leaving the node starts at its bottom side,
      /// an edge entering it ends at its top side; null for an edge that does not end here.
      /// </summary>
      internal VerticalSidePort XyS1(Edge edge)
      {
        if (edge == null)
        {
          return null;
        }
        if (edge.Source == node)
        {
          return new VerticalSidePort(node, edge, false);
        }
        return edge.Target == node ? new VerticalSidePort(node, edge, true) : null;
      }

      /// <summary>
      /// Takes the label's width from the free space of its side; returns true (and takes
      /// nothing) when it does not fit.
      /// </summary>
      internal bool MySY(NodeArrowLabel label)
      {
        bool top = label.C7NI().eyS5();
        double used = top ? topUsed : bottomUsed;
        double needed = used + (used > 0 ? edgeGap : 0) + label.x7N4().Width;
        if (needed > node.Layout.Width)
        {
          return true;
        }
        if (top)
        {
          topUsed = needed;
        }
        else
        {
          bottomUsed = needed;
        }
        return false;
      }
    }

    /// <summary>The port of an edge on the top or bottom side of a node.</summary>
    internal sealed class VerticalSidePort
    {
      private readonly Node node;

      private readonly Edge edge;

      private readonly bool top;

      internal VerticalSidePort(Node node, Edge edge, bool top)
      {
        this.node = node;
        this.edge = edge;
        this.top = top;
      }

      internal Node GetNode() => node;

      /// <summary>The port's x-coordinate relative to the node's centre.</summary>
      internal double uySN() => top ? edge.TargetPortOffset.X : edge.SourcePortOffset.X;

      /// <summary>Whether the port lies on the top side.</summary>
      internal bool eyS5() => top;
    }
  }
}
