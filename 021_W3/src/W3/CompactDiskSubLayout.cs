/*
 * Computes the radius for a single-cycle circular layout by handing the actual placement to a
 * compact disk layout and measuring where that layout put the nodes. CalculateRadius runs the disk
 * layout on the current graph and records the result as a ComponentInfo. It then makes the disk
 * layout's last partition the node order. ArrangeComponents later walks each recorded component
 * and lays out node labels around the component's center. Node sizes for radius and diameter
 * include margins and, in the label placement modes checked by ConsiderNodeLabels, the node's
 * labels.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  using zaldaNia.Layout.Circular;

  internal class CompactDiskSubLayout : SingleCycleLayout
  {
    private RadialNodeLabelPlacement nodeLabelPlacement;

    /// <summary>
    /// One entry is appended per CalculateRadius call; ArrangeComponents processes them in that
    /// order.
    /// </summary>
    private readonly ArrayList<ComponentInfo> components;

    /// <summary>
    /// Default size is the larger side of the node's layout, so a 20 by 50 node maps to 50.
    /// </summary>
    internal IMapper<Node, double> nodeSizes;

    internal RadialNodeLabelPlacement NodeLabelPlacement
    {
      get { return nodeLabelPlacement; }
      set { nodeLabelPlacement = value; }
    }

    public CompactDiskSubLayout()
    {
      this.components = new ArrayList<ComponentInfo>();
      this.nodeSizes = Mappers.FromDelegate<Node, double>(
        node => System.Math.Max(node.Layout.Width, node.Layout.Height), null);
    }

    /// <summary>
    /// The disk layout receives the same minimum distance, label mode, sketch mode and start angle
    /// as this layout, with ring layers turned off. The result is the larger of two values: the
    /// farthest node center in the last partition, measured from the disk center and floored at
    /// aspectRatio inside the helper, and the disk layout's own maximum radius.
    /// </summary>
    internal override double CalculateRadius(YList<Node> layerList, double aspectRatio)
    {
      CompactDiskLayout compactDiskLayout = new CompactDiskLayout();
      LayoutGraph layoutGraph = GetGraph();
      compactDiskLayout.MinimumNodeDistance = this.GetMinimumNodeDistance();
      compactDiskLayout.NodeLabelPlacement = this.NodeLabelPlacement;
      compactDiskLayout.FromSketchMode = this.IsFromSketchMode();
      compactDiskLayout.setStartAngle(this.GetInitialAngle());
      compactDiskLayout.setRingLayers(false);
      compactDiskLayout.ApplyLayoutCore(layoutGraph);
      this.components.Append(new ComponentInfo(this, compactDiskLayout));

      // This runs before SetNodeOrder, so the list stored in the graph context receives the node
      // order that was set before this call.
      this.RestoreDisconnectedNodes();

      YList<Node> nodes = compactDiskLayout.GetOrder()[compactDiskLayout.GetOrder().Count - 1];
      this.SetNodeOrder(nodes);
      return System.Math.Max(this.CalculateRadius(nodes, compactDiskLayout.getCenter(), aspectRatio), compactDiskLayout.GetMaxRadius());
    }

    /// <summary>
    /// Components with zero or one node are skipped. Otherwise the outermost partition always gets
    /// label placement with the flag set to true. In RayLike mode, each other partition gets
    /// placement with the flag set to false.
    /// </summary>
    internal void ArrangeComponent(ComponentInfo component, double distance)
    {
      if (component.nodeCount == 0)
      {
        return;
      }
      LayoutGraph graph = GetGraph();
      if (component.nodeCount == 1)
      {
        return;
      }
      PointD center = component.CalculateCenter().Value;
      PositionAwareHorizontalLabelCalculator order = new PositionAwareHorizontalLabelCalculator(graph, distance, center, this.nodeSizes, true);
      YList<Node> nodesToRoot = component.OutermostPartition;
      order.ApplyForLayer(nodesToRoot);
      if (this.NodeLabelPlacement == RadialNodeLabelPlacement.RayLike)
      {
        ArrayList<YList<Node>> partitions = component.Partitions;
        order = new PositionAwareHorizontalLabelCalculator(graph, distance, center, this.nodeSizes, false);
        // The bound Size() - 1 leaves out the last partition, which is the outermost one handled
        // above; with three partitions only indices 0 and 1 run.
        for (int i = 0; i < partitions.Size() - 1; ++i)
        {
          YList<Node> componentNodes = component.GetPartition(i);
          order.ApplyForLayer(componentNodes);
        }
      }
    }

    internal void ArrangeComponents(double distance)
    {
      for (int i = 0; i < this.components.Size(); ++i)
      {
        ComponentInfo component = this.components.Get(i);

        this.ArrangeComponent(component, distance);
      }
    }

    /// <summary>
    /// Because the running maximum starts at double.MinValue, an empty list returns minRadius.
    /// </summary>
    private double CalculateRadius(YList<Node> nodesToRoot, PointD rootCenter, double minRadius)
    {
      LayoutGraph graph = GetGraph();
      double result = double.MinValue;
      foreach (Node node in nodesToRoot)
      {
        RectD bounds = GetNodeBounds(graph, node, this.ConsiderNodeLabels());
        PointD nodeCenter = new PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
        result = System.Math.Max(result, rootCenter.DistanceTo(nodeCenter));
      }
      return System.Math.Max(result, minRadius);
    }

    /// <summary>
    /// Uses the diagonal of the bounds, so a 30 by 40 box yields 50.
    /// </summary>
    internal override double GetNodeDiameter(Node node)
    {
      RectD nodeBounds = GetNodeBounds(GetGraph(), node, this.ConsiderNodeLabels());
      return
        System.Math.Sqrt(nodeBounds.Width * nodeBounds.Width + nodeBounds.Height * nodeBounds.Height);
    }

    /// <summary>
    /// With labels considered, the result is the union of the margin bounds and every label box.
    /// For example, a node at (0,0,10,10) with a label at (8,12,20,5) gives (0,0,28,17).
    /// </summary>
    internal static RectD GetNodeBounds(LayoutGraph graph, Node node, bool considerLabels)
    {
      RectD result = NodeMarginSupport.GetBoundsWithMargins(graph, node);

      if (considerLabels)
      {
        double minX = result.X;
        double minY = result.Y;
        double maxX = result.X + result.Width;
        double maxY = result.Y + result.Height;
        foreach (NodeLabel label in node.Labels)
        {
          RectD labelBounds = label.Layout.GetBounds();
          minX = System.Math.Min(minX, labelBounds.X);
          minY = System.Math.Min(minY, labelBounds.Y);
          maxX = System.Math.Max(maxX, labelBounds.X + labelBounds.Width);
          maxY = System.Math.Max(maxY, labelBounds.Y + labelBounds.Height);
        }
        result = new RectD(minX, minY, maxX - minX, maxY - minY);
      }

      return result;
    }

    private void RestoreDisconnectedNodes()
    {
      YList<Node> disconnectedNodes = GetGraph().Context.GetData<YList<Node>>(DisconnectedNodesKey);
      if (disconnectedNodes != null)
      {
        disconnectedNodes.AddAll(GetNodeOrder().GetCursor());
      }
    }

    /// <summary>
    /// True for Consider, RayLike, RayLikeLeaves and Horizontal; any other mode measures nodes
    /// without labels.
    /// </summary>
    private bool ConsiderNodeLabels()
    {
      return this.IsConsiderPlacement() || this.IsRadialLabelPlacement();
    }

    private bool IsConsiderPlacement()
    {
      return this.NodeLabelPlacement == RadialNodeLabelPlacement.Consider;
    }

    private bool IsRadialLabelPlacement()
    {
      switch (this.NodeLabelPlacement)
      {
        case RadialNodeLabelPlacement.RayLike:
        case RadialNodeLabelPlacement.RayLikeLeaves:
        case RadialNodeLabelPlacement.Horizontal:
          return true;
        default:
          return false;
      }
    }

    public override bool IsAutomaticRadius()
    {
      return true;
    }

    /// <summary>
    /// Context key that RestoreDisconnectedNodes reads; if nothing is stored under it, that method
    /// does nothing.
    /// </summary>
    private static readonly ValueDataKey<YList<Node>> DisconnectedNodesKey = bXdP.xXd6;

    internal sealed class ComponentInfo
    {
      internal ArrayList<YList<Node>> partitions;

      internal int nodeCount;

      internal PointD center;

      private readonly CompactDiskSubLayout owner;

      /// <summary>
      /// nodeCount is the whole graph's node count at construction time, not the size of any single
      /// partition.
      /// </summary>
      internal ComponentInfo(CompactDiskSubLayout owner, CompactDiskLayout compactDiskLayout)
      {
        this.owner = owner;
        this.partitions = new ArrayList<YList<Node>>(compactDiskLayout.GetOrder());
        this.nodeCount = this.owner.GetGraph().Nodes.Count;
      }

      internal YList<Node> GetPartition(int index)
      {
        return this.partitions.Get(index);
      }

      public ArrayList<YList<Node>> Partitions
      {
        get { return this.partitions; }
      }

      public PointD Center
      {
        get { return this.center; }
        set { this.center = value; }
      }

      /// <summary>
      /// Averages the centers of the nodes in the first partition and stores the result in center
      /// as a side effect. If that partition is empty the center is (0,0); if there are no
      /// partitions it returns null and leaves center unchanged.
      /// </summary>
      public PointD? CalculateCenter()
      {
        if (this.partitions != null && this.partitions.Size() > 0)
        {
          YList<Node> nodes = this.partitions.Get(0);
          double sumX = 0;
          double sumY = 0;
          if (nodes.Count > 0)
          {
            foreach (Node node in nodes)
            {
              sumX += node.Layout.CenterX;
              sumY += node.Layout.CenterY;
            }
            sumX /= nodes.Count;
            sumY /= nodes.Count;
          }

          this.center = new PointD(sumX, sumY);
          return this.center;
        }
        return null;
      }

      /// <summary>
      /// The last partition, or null when there are none.
      /// </summary>
      public YList<Node> OutermostPartition
      {
        get
        {
          if (this.partitions != null && this.partitions.Size() > 0)
          {
            return this.partitions.Get(this.partitions.Size() - 1);
          }
          return null;
        }
      }
    }
  }
}
