using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using Vector2D = W3.Vector2D;

namespace zaldaNia.Layout.Grouping
{
  /// <summary>
  /// Arranges the grouping hierarchy of a graph radially: each group node is sized to enclose its children,
  /// which are placed in sectors around its center.
  /// </summary>
  /// <remarks>
  /// Edges that do not connect a node with its parent are routed along the hierarchy and may be bundled.
  /// This algorithm accepts a <see cref="CollapsedSubtreeRootsDataKey"/> to mark group nodes whose subtree is to be drawn
  /// as collapsed.
  /// This algorithm accepts a <see cref="ParentOverlapRatioDataKey"/> to specify how much child nodes overlap the boundary of their parent.
  /// </remarks>
  public class RadialGroupLayout : ILayoutAlgorithm
  {
    //the angle pointing upwards, used as the initial direction of every node
    private const double RootDirectionAngle = 4.71238898038469;

    /// <summary>
    /// Creates a new instance of <see cref="RadialGroupLayout"/> class.
    /// </summary>
    public RadialGroupLayout()
    {
      fromSketchMode = false;
      nodeLabelPlacement = RadialNodeLabelPlacement.RayLikeLeaves;
      edgeLabelPlacement = RadialEdgeLabelPlacement.Generic;
      nodeLabelSpacing = 4.0;
      rootSectorAngle = 2.0 * Math.PI;
      bundlingStrength = 1.0;
      considerSourceAndTargetSplitLocation = true;

      defaultNodeComparer = CompareNodesByRadius;

      this.EdgeBundling.BundlingStrength = 1.0;
      this.EdgeBundling.DefaultBundleDescriptor.Bundled = true;

      groupSizePolicy = GroupSizePolicy.Adaptive;
      layoutStages = new LayoutStageStack();
      assignedAngleDP = Mappers.Create<Node, double>();

      InitStages();
    }

    /// <summary>
    /// Initializes the stages stack with a reasonable default.
    /// </summary>
    private void InitStages()
    {
      LayoutStages.Append(new PortPlacementStage(null));
      LayoutStages.Append(new SubgraphLayoutStage(null) {Enabled = false});
      LayoutStages.Append(new ComponentLayout(null)
      {
        Enabled = false,
        Style = ComponentArrangementStyle.PackedCircle
      });
      LayoutStages.Append(new Labeling.GenericLabeling
      {
        Enabled = true,
        FillEmptyScope = false,
        StopDuration = TimeSpan.Zero
      });
      LayoutStages.Append(new SelfLoopRouter(null));
      LayoutStages.Append(new ParallelEdgeRouter(null) {Enabled = false});
    }

    /// <summary>
    /// Gets the stages that will be performed during this layout.
    /// </summary>
    [NotNull]
    public LayoutStageStack LayoutStages => layoutStages;

    private readonly LayoutStageStack layoutStages;

    /// <summary>
    /// Gets the <see cref="ComponentLayout"/> stage of this layout.
    /// </summary>
    [NotNull]
    public ComponentLayout ComponentLayout => layoutStages.Get<ComponentLayout>();

    /// <summary>
    /// Gets or sets whether the order of the children is taken from the current drawing.
    /// </summary>
    /// <value>True for sketch mode</value>
    public bool FromSketchMode
    {
      get => fromSketchMode;
      set => fromSketchMode = value;
    }

    /// <summary>
    /// The preferred spacing between a node and its labels.
    /// </summary>
    /// <remarks>
    /// Default value is 4.0.
    /// </remarks>
    public double NodeLabelSpacing
    {
      get => nodeLabelSpacing;
      set
      {
        if (!(value >= 0.0))
        {
          throw new ArgumentException("Node label spacing may not be negative");
        }

        nodeLabelSpacing = value;
      }
    }

    /// <summary>
    /// Gets or sets how node labels are placed.
    /// </summary>
    public RadialNodeLabelPlacement NodeLabelPlacement
    {
      get => nodeLabelPlacement;
      set => nodeLabelPlacement = value;
    }

    /// <summary>
    /// Gets or sets how edge labels are placed.
    /// </summary>
    public RadialEdgeLabelPlacement EdgeLabelPlacement
    {
      get => edgeLabelPlacement;
      set => edgeLabelPlacement = value;
    }

    /// <summary>
    /// Gets or sets the <see cref="GroupSizePolicy">policy</see> that defines its behavior regarding the size of group nodes.
    /// </summary>
    /// <remarks>
    /// Default value is <see cref="GroupSizePolicy.Adaptive"/>.
    /// </remarks>
    public GroupSizePolicy GroupSizePolicy
    {
      get => groupSizePolicy;
      set => groupSizePolicy = value;
    }

    /// <summary>
    /// Gets or sets the angle in degrees of the sector that is available for the children of the root node.
    /// </summary>
    /// <remarks>
    /// The default value is 360.
    /// </remarks>
    public double PreferredRootSectorAngle
    {
      get => (rootSectorAngle / Math.PI) * 180.0;
      set
      {
        if (value > 360)
        {
          throw new ArgumentException("Root sector angle can't be larger than 360 degrees");
        }

        if (value <= 0)
        {
          throw new ArgumentException("Root sector angle must be larger than 0");
        }

        rootSectorAngle = value / 180.0 * Math.PI;
      }
    }

    /// <summary>
    /// Gets the <see cref="EdgeBundling"/> instance that controls edge bundling.
    /// Edges between a node and its parent are not affected.
    /// The values returned by this getter can be changed directly to modify the
    /// effect of edge bundling (see the corresponding properties in the <see cref="EdgeBundling"/> class).
    /// An <see cref="EdgeBundleDescriptor"/> can be registered with the graph per edge for fine-grained control.
    /// </summary>
    [NotNull]
    public EdgeBundling EdgeBundling { get; } = new EdgeBundling();


    /// <summary>
    /// The key to mark nodes whose subtree is to be drawn collapsed.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> CollapsedSubtreeRootsDataKey = W3.LayoutDataKeys.RadialGroupCollapsedSubtreeRootsDataKey;

    /// <summary>
    /// The key to specify for each node the ratio by which it overlaps the boundary of its parent.
    /// Values are clamped to range between 0 and 1.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<double> ParentOverlapRatioDataKey = W3.LayoutDataKeys.RadialGroupParentOverlapRatioDataKey;

    /// <summary>
    /// Data key which may be specified to set a comparer for sorting the children of a node.
    /// </summary>
    [NotNull]
    internal static readonly ValueDataKey<Comparison<Node>> GroupNodeComparer = W3.LayoutDataKeys.RadialGroupChildNodeComparisonDataKey;

    //the comparer used when no comparer is registered with the graph
    private readonly Comparison<Node> defaultNodeComparer;
    //the comparer registered with the graph, if any
    private Comparison<Node> customNodeComparer;
    private double nodeLabelSpacing;
    private bool fromSketchMode;
    private RadialNodeLabelPlacement nodeLabelPlacement;
    private RadialEdgeLabelPlacement edgeLabelPlacement;
    private GroupSizePolicy groupSizePolicy;
    internal double rootSectorAngle;

    internal LayoutGraph graph;
    internal LayoutGraphGrouping grouping;
    //the temporary grouping that is restored when a dummy root was created
    private LayoutGraphGrouping groupingSupport;

    //the inner nodes of collapsed subtrees
    internal IMapper<Node, bool> collapsedInnerNodesDP;
    //the nodes marked as collapsed
    internal IMapper<Node, bool> collapsedSubtreeRootsDataProvider;
    private IMapper<Node, double> radiusDP;
    internal readonly IMapper<Node, double> assignedAngleDP;
    internal IMapper<Node, int> unsortedIndexDP;
    internal IMapper<Node, double> parentOverlapRatio;

    private IMapper<Node, PointD> intoPortPointsSourceDP;
    private IMapper<Node, PointD> intoPortPointsTargetDP;
    private IMapper<Node, PointD> outOfPortPointsSourceDP;
    private IMapper<Node, PointD> outOfPortPointsTargetDP;

    private bool hasParentOverlapData;
    private bool compactGroups;
    private bool stableGroups;
    private bool bezierFitting;
    private bool partiallyBundled;
    private bool considerEdgeDirection;
    private bool considerSourceAndTargetSplitLocation;
    private bool hasCollapsedSubtrees;
    internal double defaultParentOverlap;
    private double biasedTotalRadius;
    //true if a dummy root node was created for several top level nodes
    private bool dummyRootCreated;
    private double bundlingStrength;

    internal bool HasParentOverlapData
    {
      get => hasParentOverlapData;
      set => hasParentOverlapData = value;
    }

    internal bool HasCollapsedSubtrees
    {
      get => hasCollapsedSubtrees;
      private set => hasCollapsedSubtrees = value;
    }

    /// <summary>
    /// Compares two nodes by their radius and, if equal, by the height of their subtrees.
    /// </summary>
    private int CompareNodesByRadius(Node a, Node b)
    {
      int radiusCmp = Comparer<double>.Default.Compare(radiusDP[a], radiusDP[b]);
      if (radiusCmp == 0)
      {
        return Comparer<double>.Default.Compare(GetSubtreeHeight(a), GetSubtreeHeight(b));
      }

      return radiusCmp;
    }

    [NotNull]
    internal LayoutGraphGrouping GetGrouping()
    {
      return grouping;
    }

    /// <summary>
    /// Arranges the given graph.
    /// </summary>
    public virtual void ApplyLayout([NotNull] LayoutGraph graph)
    {
      RestoreToken restoreToken = W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, NodeLabelPlacement, EdgeLabelPlacement);
      LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);
      restoreToken?.Restore();
    }

    /// <summary>
    /// The core layout part of this layout.
    /// </summary>
    /// <param name="graph">the graph to layout</param>
    protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
    {
      ApplyLayoutManual(graph);
    }

    private void ApplyLayoutManual([NotNull] LayoutGraph graph)
    {
      this.graph = graph;

      customNodeComparer = graph.Context.GetData(GroupNodeComparer);

      InitGroupingPolicy();
      InitParentOverlapPolicy();
      if (graph.IsEmpty)
      {
        return; //trivial graph
      }

      this.grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      ILinkedItemEnumerable<Node> children = grouping.GetChildren(null);
      Node root;
      if (children.Count == 1)
      {
        root = children.First;
      }
      else
      {
        root = CreateDummyRoot(children);
      }

      AssignRadiusDefaults();
      InitCollapsedSubtrees();
      AssignBranchInformation(root);
      //calculate the angle per subtree and the node radiuses
      CalcTreeSectorAngleAndNodeRadius(root);
      new ProduceCollapseSpecialArcs(this).PlaceSubtree(root);
      //edge routing
      RefineLayoutAndEdgeRoute();
      //remove dummy root node and free data
      CleanupDummyNodesAndData();
    }

    /// <summary>
    /// Assigns each child the index it has in the sorted order of its siblings.
    /// </summary>
    private void AssignBranchInformation(Node root)
    {
      unsortedIndexDP = graph.CreateNodeDataMap<int>();
      unsortedIndexDP[root] = 0;
      AssignBranchInformation(root, false);
    }

    private void AssignBranchInformation(Node node, bool reverse)
    {
      if (IsLeaf(node))
      {
        return;
      }

      YList<Node> children = new YList<Node>(grouping.GetChildren(node));
      bool isTreeLike = SortChildrenAndDetectTreeLike(children, node);
      int sortingIndex = 0;
      // The child order is walked forwards or backwards and the direction flips on every level,
      // because the recursive call passes !reverse.
      bool isRightToLeft = !(isTreeLike && reverse) && IsPreferredLeftToRight(reverse);
      {
        ListCell<Node> cell = isRightToLeft ? children.FirstCell : children.LastCell;
        while (cell != null)
        {
          Node child;
          child = cell.Info;
          unsortedIndexDP[child] = sortingIndex;
          AssignBranchInformation(child, !reverse);
          ++sortingIndex;
          cell = isRightToLeft ? cell.Next : cell.Previous;
        }
      }
    }

    private bool IsPreferredLeftToRight(bool clockwise)
    {
      return FromSketchMode || customNodeComparer != null || !clockwise;
    }

    /// <summary>
    /// Sorts the children and determines whether to reverse the sorting order.
    /// </summary>
    /// <returns><c>true</c> if all children lie in the same direction in the current drawing, <c>false</c> otherwise.</returns>
    private bool SortChildrenAndDetectTreeLike([NotNull] YList<Node> children, Node node)
    {
      bool sortingAllowed = true;
      bool treeLike = false;
      if (FromSketchMode)
      {
        // A single child has no order to detect, so it is neither tree-like nor sortable in sketch
        // mode.
        treeLike = children.Count > 1;
        sortingAllowed = children.Count > 1;
        NodeAngularPositionComparer comp = new NodeAngularPositionComparer(this, node, ComputeRootAngleForYComparer(node));
        children.Sort(comp);
        Node[] nodes = children.ToArray();
        double epsilon = 1e-3;
        for (int i = 0; i < nodes.Length - 1; ++i)
        {
          // As soon as two neighbours differ by more than epsilon in their angular order, the
          // drawing fixes the order and no sort is applied afterwards.
          if (Math.Abs(comp.Compare(nodes[i], nodes[i + 1])) > epsilon)
          {
            //the drawing determines the order
            treeLike = false;
            sortingAllowed = false;
            break;
          }
        }
      }

      if (sortingAllowed)
      {
        if (customNodeComparer == null)
        {
          // The default order goes through Sort below, which alternates elements to both ends; a
          // custom comparer is applied as a plain sort.
          Sort(children, defaultNodeComparer);
        }
        else
        {
          children.Sort(customNodeComparer);
        }
      }

      return treeLike;
    }

    private static double NormalizeAngle(double angle)
    {
      // Adding 2π before the second modulo keeps negative remainders positive, e.g. -π/2 becomes
      // 3π/2 instead of -π/2.
      return (angle % (2.0 * Math.PI) + 2.0 * Math.PI) % (2.0 * Math.PI);
    }

    /// <summary>
    /// Returns the angle of the parent of the node as seen from the node, measured against the negative x-axis.
    /// </summary>
    private double ComputeRootAngleForYComparer([NotNull] Node node)
    {
      Node parent = grouping.GetParent(node);
      if (parent == null)
      {
        return NormalizeAngle(RootDirectionAngle);
      }

      // The direct children of a dummy root have no real parent location, so the mean center of
      // the top level nodes takes its place.
      if (dummyRootCreated && grouping.GetParent(parent) == null)
      {
        return ComputeRootAngleForYComparerSketch(node);
      }

      //skip parents at the same location
      while (IsAtSameLocation(node, parent))
      {
        parent = grouping.GetParent(parent);
      }

      if (parent == null)
      {
        return NormalizeAngle(RootDirectionAngle);
      }

      return ComputeRootAngleByRelativePosition(parent.Layout.Center, node);
    }

    private double ComputeRootAngleByRelativePosition(PointD parentCenter, [NotNull] Node node)
    {
      PointD nodeCenter = node.Layout.Center;
      // The point 50 units to the left only defines the reference direction along the negative
      // x-axis; any positive distance gives the same angle.
      PointD intoYDirection = new PointD(nodeCenter.X - 50.0, nodeCenter.Y);
      return NormalizeAngle(ComputeAngle(nodeCenter, intoYDirection, parentCenter));
    }

    private double ComputeRootAngleForYComparerSketch(Node node)
    {
      if (!dummyRootCreated)
      {
        throw new InvalidOperationException();
      }

      //use the mean center of the top level nodes as location of the dummy root
      Node group = grouping.GetChildren(null).First;
      ILinkedItemEnumerable<Node> children = grouping.GetChildren(group);
      double x = 0;
      double y = 0;
      foreach (Node child in children)
      {
        PointD childCenter = child.Layout.Center;
        x += childCenter.X;
        y += childCenter.Y;
      }

      // The divisions by children.Count rely on the dummy root having at least two children, which
      // holds because it is created only when the top level does not consist of exactly one node.
      return ComputeRootAngleByRelativePosition(new PointD(x / children.Count, y / children.Count), node);
    }

    /// <summary>
    /// Tests whether the centers of both nodes are closer than 1 in each direction.
    /// </summary>
    internal bool IsAtSameLocation(Node node, Node parent)
    {
      if (parent == null)
      {
        return false;
      }

      double epsilon = 1;
      PointD nodeCenter = node.Layout.Center;
      PointD parentCenter = parent.Layout.Center;
      return Math.Abs(nodeCenter.X - parentCenter.X) < epsilon && Math.Abs(nodeCenter.Y - parentCenter.Y) < epsilon;
    }

    [NotNull]
    private Node CreateDummyRoot(ILinkedItemEnumerable<Node> children)
    {
      dummyRootCreated = true;
      // The dummy root exists only in the temporary grouping copy; CleanupDummyNodesAndData
      // removes it and restores the grouping afterwards.
      Node parent = graph.CreateGroupNode(null, default(RectD?));
      LayoutGraphGrouping tmpGrouping = LayoutGraphGrouping.CopyGrouping(graph);
      foreach (Node child in children)
      {
        tmpGrouping.SetParent(child, parent);
      }

      groupingSupport = tmpGrouping;
      grouping = tmpGrouping;
      return parent;
    }

    /// <summary>
    /// Assigns each node a default radius normalized by the smallest leaf radius.
    /// </summary>
    private void AssignRadiusDefaults()
    {
      radiusDP = Mappers.Create<Node, double>();
      // biasedTotalRadius ends up as the smallest leaf size over the hierarchy; dividing by it
      // makes the smallest leaf radius 1, e.g. leaves of size 10 and 30 get 1 and 3.
      biasedTotalRadius = double.MaxValue;
      foreach (Node c in grouping.GetChildren(grouping.Root))
      {
        biasedTotalRadius = Math.Min(biasedTotalRadius, AssignDefaultRadiusInformation(c));
      }

      foreach (Node v in graph.Nodes)
      {
        radiusDP[v] = radiusDP[v] / biasedTotalRadius;
      }
    }

    private double AssignDefaultRadiusInformation(Node node)
    {
      double tempMax, minRad;
      if (IsLeaf(node))
      {
        double rad = Math.Max(node.Layout.Width, node.Layout.Height);
        radiusDP[node] = rad;
        return rad;
      }

      ILinkedItemEnumerable<Node> children = grouping.GetChildren(node);
      tempMax = 0.0;
      minRad = double.MaxValue;
      foreach (Node child in children)
      {
        minRad = Math.Min(minRad, AssignDefaultRadiusInformation(child));
        tempMax += radiusDP[child];
      }

      // The radius of a group is the sum of the radii of its children, while the returned value is
      // the smallest leaf radius of its subtree.
      radiusDP[node] = tempMax;
      return minRad;
    }

    private void InitCollapsedSubtrees()
    {
      HasCollapsedSubtrees = false;
      IMapper<Node, bool> collapsedData = graph.Context.GetItemData(CollapsedSubtreeRootsDataKey);
      if (collapsedData != null)
      {
        collapsedSubtreeRootsDataProvider = Mappers.Create<Node, bool>();
        collapsedInnerNodesDP = Mappers.Create<Node, bool>();
        HasCollapsedSubtrees = true;
        foreach (Node v in graph.Nodes)
        {
          bool collapsed = collapsedData[v];
          collapsedSubtreeRootsDataProvider[v] = collapsed;
          if (collapsed)
          {
            MarkCollapsedSubtree(v);
          }
        }
      }
    }

    private void InitParentOverlapPolicy()
    {
      IMapper<Node, double> parentOverlapData = graph.Context.GetItemData(ParentOverlapRatioDataKey);
      if (parentOverlapData == null)
      {
        // Without per-node data every child overlaps the boundary of its parent by 20% of its half
        // size.
        defaultParentOverlap = 0.2;
        HasParentOverlapData = false;
        return;
      }

      HasParentOverlapData = true;
      parentOverlapRatio = Mappers.Create<Node, double>();
      foreach (Node v in graph.Nodes)
      {
        double nodeOverlap = parentOverlapData[v];
        // Overlap ratios outside 0..1 are clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        nodeOverlap = Math.Max(0, Math.Min(nodeOverlap, 1));
        parentOverlapRatio[v] = nodeOverlap;
      }
    }

    /// <summary>
    /// Calculates the radius of each group node and the angle of the sector of each child, bottom-up.
    /// </summary>
    /// <returns>half of the smaller dimension of the node, at least 0.5</returns>
    private double CalcTreeSectorAngleAndNodeRadius([NotNull] Node root)
    {
      assignedAngleDP[root] = RootDirectionAngle;
      if (IsLeaf(root))
      {
        root.Layout.SetCenter(0.0, 0.0);
        PlaceNodeLabels(root);
      }
      else
      {
        ILinkedItemEnumerable<Node> children = grouping.GetChildren(root);
        double maxChildRad = double.MinValue;
        foreach (Node child in children)
        {
          double tempMaxChildRad = CalcTreeSectorAngleAndNodeRadius(child);
          maxChildRad = Math.Max(maxChildRad, tempMaxChildRad);
        }

        // The factor 1 + 1/(4 · height) grows the radius more for shallow subtrees, e.g. 1.25 for
        // height 1 and 1.125 for height 2.
        maxChildRad = AngularBiasProportionateRadius(root) * maxChildRad;
        maxChildRad = Math.Max(maxChildRad, ProduceCollapseSpecialArcs.GetLowerBoundSubtreeRadius(graph, root));
        if (ConsiderNodeLabels())
        {
          maxChildRad = Math.Max(maxChildRad, ProduceCollapseSpecialArcs.CalculateRadiusBasedOnLabelArea(root, nodeLabelSpacing, PlacesNodeLabels()));
        }

        SetTreeSectorAngleAndRadius(root, children, maxChildRad);
        PlaceNodeLabels(root);
        // A collapsed subtree is replaced after its regular placement, so it can reuse the radius
        // that was just computed for its root.
        if (HasCollapsedSubtrees && collapsedSubtreeRootsDataProvider[root])
        {
          ReplaceSubtreeRootsOfCollapsedSubtreePreservingOrder(root);
        }
      }

      // Clamping at 1 keeps the radius reported for tiny or zero-size nodes at 0.5 at minimum.
      return Math.Max(Math.Min(root.Layout.Width, root.Layout.Height), 1.0) / 2.0;
    }

    private static double EnlargeAngle(double angle)
    {
      return 1.1 * angle;
    }

    /// <summary>
    /// Computes the factor by which the child radius is enlarged depending on the height of the subtree of the node.
    /// </summary>
    internal double AngularBiasProportionateRadius([NotNull] Node node)
    {
      double subtreeHeight = GetSubtreeHeight(node);
      if (subtreeHeight == 0)
      {
        // A height of 0 would divide by zero below; leaves therefore get the factor 0.
        return 0.0;
      }

      return 1 + 1.0 / 4.0 / subtreeHeight;
    }

    /// <summary>
    /// Searches the smallest radius for which the children fit into the sector of the node and places
    /// the children accordingly.
    /// </summary>
    private void SetTreeSectorAngleAndRadius([NotNull] Node node, [NotNull] ILinkedItemEnumerable<Node> children, double maxChildRad)
    {
      bool placeInCenter = grouping.GetParent(node) == null;
      // Only the topmost node may use the configured root sector; every other node spreads its
      // children over a half circle facing away from its parent.
      double rootSectorAngle = placeInCenter ? this.rootSectorAngle : Math.PI;
      // Starting at no less than 1 keeps the doubling loop from stalling at a radius of zero.
      double currentRad = Math.Max(maxChildRad, 1.0);
      IMapper<Node, Pair> arcsByNodeMap = Mappers.Create<Node, Pair>();
      // Doubling until the children fit gives an upper bound; maxChildRad then holds the last
      // radius that did not fit, which the bisection below uses as its lower bound.
      while (!SetTreeSectorAngleAndRadiusTest(node, children, currentRad, arcsByNodeMap, rootSectorAngle))
      {
        //until we succeed, increase the size of the node to place its children on a greater area
        maxChildRad = currentRad;
        currentRad *= 2;
      }

      // Bisection between the last failing radius and the first succeeding one; it stops once the
      // interval is at most 0.1 wide, so the result is a radius that fits and is at most 0.1
      // larger than needed.
      while (currentRad - maxChildRad > 0.1)
      {
        double testRadius = maxChildRad + (currentRad - maxChildRad) / 2;
        if (!SetTreeSectorAngleAndRadiusTest(node, children, testRadius, arcsByNodeMap, rootSectorAngle))
        {
          maxChildRad = testRadius;
        }
        else
        {
          currentRad = testRadius;
        }
      }

      if (placeInCenter)
      {
        assignedAngleDP[node] = RootDirectionAngle;
      }

      // Children are reordered by the sibling index assigned in AssignBranchInformation, so the
      // index has to be a permutation of 0..Count-1 for every group.
      Node[] nodes = new Node[children.Count];
      foreach (Node child in children)
      {
        nodes[unsortedIndexDP[child]] = child;
      }

      double totalAngle = 0.0;
      foreach (Node c1 in children)
      {
        Pair arc = arcsByNodeMap[c1];
        totalAngle += (double) arc.Second - (double) arc.First;
      }

      AssignChildLocationsUsingEnumeratedArcs(node, new PointD(0, 0), currentRad, nodes, arcsByNodeMap, rootSectorAngle, totalAngle);
    }

    private bool SetTreeSectorAngleAndRadiusTest([NotNull] Node node, [NotNull] IEnumerable<Node> children, double maxChildRad, IMapper<Node, Pair> arcsByNodeMap, double rootSectorAngle)
    {
      double totalAngle = ComputeArcsForChildren(node, children, maxChildRad, arcsByNodeMap, false);
      if (!compactGroups)
      {
        if (stableGroups || (HasCollapsedSubtrees && collapsedSubtreeRootsDataProvider[node]))
        {
          ProduceCollapseSpecialArcs arcProducer = new ProduceCollapseSpecialArcs(this);
          YList<Node> subtreeNodes = new YList<Node>();
          arcProducer.CollectSubtreeSubsetRestrained(node, subtreeNodes);
          IMapper<Node, Pair> tempNodeSetToAngleMapping = Mappers.FromArray(new Pair[graph.Nodes.Count]);
          double overlapAdjustedTotalAngle = ComputeArcsForChildren(node, subtreeNodes, maxChildRad, tempNodeSetToAngleMapping, true);
          totalAngle = Math.Max(totalAngle, overlapAdjustedTotalAngle);
        }
      }

      // The summed arcs are enlarged by 10% before comparing, so some free angle always remains
      // for the gaps between children.
      return EnlargeAngle(totalAngle) <= rootSectorAngle;
    }

    private double ComputeArcsForChildren([NotNull] Node node, [NotNull] IEnumerable<Node> children, double maxChildRad, [NotNull] IMapper<Node, Pair> arcsByNodeMap, bool overlapAllowed)
    {
      ProduceCollapseSpecialArcs arcProducer = new ProduceCollapseSpecialArcs(this);
      double totalAngle = 0.0;
      foreach (Node c1 in children)
      {
        PointD c1Center = c1.Layout.Center;
        double minDimension = Math.Min(c1.Layout.Width, c1.Layout.Height) / 2;
        double biasFactor = HasParentOverlapData ? parentOverlapRatio[c1] : defaultParentOverlap;
        // The child center lies on a circle of radius maxChildRad plus the part of the child that
        // is not overlapping the parent; with radius 100, child half size 20 and the default
        // overlap 0.2, this is 100 + 20 · 0.8 = 116.
        double c1Radius = maxChildRad + minDimension * (1 - biasFactor);
        // The node is moved so that the child lies straight above it at distance c1Radius, which
        // lets the arc of the child be measured relative to the upward direction.
        node.Layout.SetCenter(c1Center.X - c1Radius * Math.Cos(RootDirectionAngle), c1Center.Y - c1Radius * Math.Sin(RootDirectionAngle));

        Pair angleArc;
        double angle = Math.PI / 2.0;
        if (overlapAllowed)
        {
          angleArc = arcProducer.ProduceDominatingCollapsedRelativeArcPrescribed(node, c1, angle, false);
        }
        else
        {
          angleArc = arcProducer.ProduceCollapsedRelativeArc(c1, node, angle);
        }

        totalAngle += (double) angleArc.Second - (double) angleArc.First;
        // The arc start is reduced modulo 2π and the end keeps the arc length; the total angle above is
        // summed from the unreduced ends.
        double f1 = Vector2D.PositiveRemainder((double) angleArc.First, 2.0 * Math.PI);
        double f2 = f1 + ((double) angleArc.Second - (double) angleArc.First);
        arcsByNodeMap[c1] = new Pair(f1, f2);
      }

      return totalAngle;
    }

    /// <summary>
    /// Sizes the node according to the radius and places its children one after another in the sector of the node.
    /// </summary>
    private void AssignChildLocationsUsingEnumeratedArcs([NotNull] Node node, PointD nodeLocation, double maxChildRad, Node[] children, IMapper<Node, Pair> arcsByNodeMap, double rootSectorAngle, double totalAngle)
    {
      ProduceCollapseSpecialArcs arcProducer = new ProduceCollapseSpecialArcs(this);
      node.Layout.SetSize(maxChildRad * 2.0, maxChildRad * 2.0);
      node.Layout.SetCenter(nodeLocation.X, nodeLocation.Y);
      for (int i = 0; i < children.Length; i++)
      {
        Node child = children[i];
        double childMinDim = Math.Min(child.Layout.Width, child.Layout.Height) / 2;
        double biasFactor = HasParentOverlapData ? parentOverlapRatio[child] : defaultParentOverlap;
        double childRad = maxChildRad + childMinDim * (1 - biasFactor);
        Vector2D cOri = new Vector2D(new PointD(nodeLocation.X + childRad * Math.Cos(RootDirectionAngle), nodeLocation.Y + childRad * Math.Sin(RootDirectionAngle)), child.Layout.Center);
        arcProducer.ProducePlacementByOrientation(child, cOri);
        assignedAngleDP[child] = RootDirectionAngle;
      }

      //distribute the free angle evenly between the children
      double gapAngle = (rootSectorAngle - totalAngle) / (children.Length + 1);
      double firstGapAngle = gapAngle;
      if (grouping.GetParent(node) != null)
      {
        //limit the gaps between the children and move the remaining space to the borders of the sector
        double maxGapAngle = GeometryUtilities.ToRadians(5.0);
        if (gapAngle > maxGapAngle)
        {
          // Only the n - 1 inner gaps are reduced to 5°; their excess is split evenly into the two
          // outer gaps, e.g. three children with 15° gaps give an excess of 2 · 10° = 20°, so each
          // border gap grows by 10°.
          double angleExcess = (children.Length - 1) * (gapAngle - maxGapAngle);
          firstGapAngle = firstGapAngle + angleExcess / 2.0;
          gapAngle = maxGapAngle;
        }
      }

      // Placement starts at one border of the sector, which is centered on the angle assigned to
      // the node.
      double start = assignedAngleDP[node] - rootSectorAngle / 2.0 + firstGapAngle;
      for (int i = 0; i < children.Length; i++)
      {
        Node child = children[i];
        Pair arc = arcsByNodeMap[child];
        object arcStart = arc.First;
        double length = (double) arc.Second - (double) arcStart;
        arcProducer.PlaceReferenceAngleRestricted(child, start - (double) arcStart, PlacesNodeLabels());
        start += length + gapAngle;
      }
    }

    /// <summary>
    /// Places the children around the current center of the node, distributing the free angle evenly.
    /// </summary>
    private void AssignChildLocationsIteratively([NotNull] Node node, double maxChildRadValue, [NotNull] YList<Node> children, [NotNull] IMapper<Node, Pair> angleArcByChildMap, double totalAngle)
    {
      ProduceCollapseSpecialArcs lac = new ProduceCollapseSpecialArcs(this);
      PointD location = node.Layout.Center;
      foreach (Node child in children)
      {
        double childMinDim = Math.Min(child.Layout.Width, child.Layout.Height) / 2.0;
        double biasFactor = HasParentOverlapData ? parentOverlapRatio[child] : defaultParentOverlap;
        double childRad = maxChildRadValue + childMinDim * (1 - biasFactor);
        Vector2D cOri = new Vector2D(new PointD(location.X + childRad * Math.Cos(RootDirectionAngle), location.Y + childRad * Math.Sin(RootDirectionAngle)), child.Layout.Center);
        lac.ProducePlacementByOrientation(child, cOri);
        assignedAngleDP[child] = RootDirectionAngle;
      }

      double productiveAngle = grouping.GetParent(node) == null ? rootSectorAngle : Math.PI;
      double gapAngle = (productiveAngle - totalAngle) / (children.Count + 1);
      double start = assignedAngleDP[node] - productiveAngle / 2.0 + gapAngle;
      foreach (Node child in children)
      {
        Pair arc = angleArcByChildMap[child];
        object arcStart = arc.First;
        double length = (double) arc.Second - (double) arcStart;
        lac.PlaceReferenceAngleRelativeToParent(node, child, start - (double) arcStart, PlacesNodeLabels());
        start += length + gapAngle;
      }
    }

    /// <summary>
    /// Places the leaves of a collapsed subtree around its root and stacks its inner nodes concentrically at the center.
    /// </summary>
    private void ReplaceSubtreeRootsOfCollapsedSubtreePreservingOrder([NotNull] Node source)
    {
      if (IsLeaf(source))
      {
        return;
      }

      YList<Node> leaves = new YList<Node>();
      YList<Node> innerNodes = new YList<Node>();
      CollectInnerNodesAndLeaves(source, innerNodes, leaves);
      PointD center = source.Layout.Center;
      double radius = Math.Min(source.Layout.Width, source.Layout.Height) / 2.0;
      IMapper<Node, Pair> arcsByNodeMap = Mappers.Create<Node, Pair>();
      foreach (Node child in leaves)
      {
        assignedAngleDP[child] = RootDirectionAngle;
        PlaceNodeLabels(child);
      }

      double totalAngle = ComputeArcsForChildren(source, leaves, radius, arcsByNodeMap, true);
      source.Layout.SetCenter(center.X, center.Y);
      AssignChildLocationsIteratively(source, radius, leaves, arcsByNodeMap, totalAngle);
      //larger nodes first
      innerNodes.Sort((o1, o2) => Comparer<double>.Default.Compare(Math.Min(o2.Layout.Width, o2.Layout.Height), Math.Min(o1.Layout.Width, o1.Layout.Height)));
      double minimumDistance = 5.0;
      double previousSize = radius * 2.0;
      foreach (Node innerNode in innerNodes)
      {
        assignedAngleDP[innerNode] = RootDirectionAngle;
        double size = innerNode.Layout.Height;
        // Each inner node must be at least minimumDistance smaller than the previous one, so the
        // nested rings stay visible; this is skipped when the previous size is too small to shrink
        // further.
        if (previousSize - size < minimumDistance && previousSize - minimumDistance > 0)
        {
          size = previousSize - minimumDistance;
          innerNode.Layout.SetSize(size, size);
        }

        innerNode.Layout.SetCenter(center.X, center.Y);
        previousSize = size;
      }
    }

    /// <summary>
    /// Collects the inner nodes and the leaves of the subtree of the given node in the order of their sibling indices.
    /// </summary>
    private void CollectInnerNodesAndLeaves([NotNull] Node node, [NotNull] YList<Node> innerNodes, [NotNull] YList<Node> leaves)
    {
      if (IsLeaf(node))
      {
        return;
      }

      YList<Node> list = new YList<Node>(grouping.GetChildren(node));
      Node[] nodes = new Node[list.Count];
      foreach (Node lambdaArg in list)
      {
        nodes[unsortedIndexDP[lambdaArg]] = lambdaArg;
      }

      for (int i = 0; i < nodes.Length; i++)
      {
        Node child = nodes[i];
        if (IsLeaf(child))
        {
          leaves.Add(child);
        }
        else
        {
          innerNodes.Add(child);
          CollectInnerNodesAndLeaves(child, innerNodes, leaves);
        }
      }
    }

    /// <summary>
    /// Sorts the list and then moves every second element, in reverse order, to the end of the list.
    /// </summary>
    internal static void Sort<T>([NotNull] IList<T> list, [NotNull] Comparison<T> comparator)
      where T : class
    {
      W3.CollectionUtils.Sort(list, comparator);
      YList<T> temp = new YList<T>();
      bool mode = false;
      for (int i = 0; i < list.Count; ++i)
      {
        if (mode)
        {
          temp.Push(W3.ListExtensions.Extract(list, i));
          // The removal shifts the following elements down, so the index is decremented to look at
          // the element that moved into this position.
          --i;
        }

        mode = !mode;
      }

      while (temp.Count != 0)
      {
        list.Add(temp.Pop());
      }
    }

    private void PlaceNodeLabels(Node node)
    {
      if (!PlacesNodeLabels())
      {
        return;
      }

      NodeLabel[] labels = LinkedItemEnumerableExtensions.ToArray(node.Labels);
      if (!IsLeaf(node) || NodeLabelPlacement == RadialNodeLabelPlacement.Horizontal)
      {
        PlaceLabelsStacked(node, labels);
        return;
      }

      PlaceLabelsRadially(node, labels);
    }

    /// <summary>
    /// Stacks the labels at the center of the node.
    /// </summary>
    private void PlaceLabelsStacked(Node node, NodeLabel[] labels)
    {
      List<NodeLabel> sortedLabels = new List<NodeLabel>(labels);
      Sort(sortedLabels, (l1, l2) => Comparer<double>.Default.Compare(l1.Width, l2.Width));
      // Starting at -spacing means n labels add only n - 1 spacings, e.g. heights 10 and 12 with
      // spacing 4 give 26.
      double stackHeight = -nodeLabelSpacing;
      for (int i = 0; i < labels.Length; i++)
      {
        stackHeight += labels[i].Layout.Height;
        stackHeight += nodeLabelSpacing;
      }

      double offset = -0.5 * stackHeight;
      double angle = NodeLabelPlacement == RadialNodeLabelPlacement.RayLike && grouping.GetParent(node) != null
          ? assignedAngleDP[node] + Math.PI / 2.0
          : RootDirectionAngle;
      // The angle is flipped by π when its sine is negative, so stacked labels are never drawn
      // upside down.
      if (Math.Sin(angle) < 0)
      {
        angle += Math.PI;
      }

      Vector2D up = new Vector2D(-Math.Cos(angle), -Math.Sin(angle));
      PointD center = node.Layout.Center;
      for (int i = 0; i < sortedLabels.Count; i++)
      {
        NodeLabel label = sortedLabels[i];
        OrientedRectangle rect = new OrientedRectangle(label.Layout);
        double height = rect.Height;
        offset += 0.5 * height;
        Vector2D shift = new Vector2D(up);
        shift.Scale(offset);
        PointD labelCenter = center.CXw3(shift.GetX(), shift.GetY());
        rect.SetUpVector(up.GetX(), up.GetY());
        rect.Center = labelCenter;
        label.Layout = rect;
        offset += 0.5 * height + nodeLabelSpacing;
      }
    }

    /// <summary>
    /// Places the labels like rays around the node, centered at the angle assigned to the node.
    /// </summary>
    private void PlaceLabelsRadially(Node node, NodeLabel[] labels)
    {
      List<NodeLabel> sortedLabels = new List<NodeLabel>(labels);
      Sort(sortedLabels, (l1, l2) => Comparer<double>.Default.Compare(l1.Width, l2.Width));
      double angleStep = GetLabelAngleStep(sortedLabels.Count);
      // The labels are spread symmetrically around the assigned angle; with an even count the
      // start is shifted by half a step, so no label lies exactly on that angle.
      double angle = assignedAngleDP[node] - angleStep * Math.Floor(labels.Length / 2.0);
      if (labels.Length % 2 == 0)
      {
        angle += angleStep / 2.0;
      }

      double distance = Math.Max(node.Layout.Width, node.Layout.Height) / 2.0 + nodeLabelSpacing;
      for (int i = 0; i < sortedLabels.Count; i++)
      {
        PointD center = node.Layout.Center;
        NodeLabel label = sortedLabels[i];
        IOrientedRectangle layout = label.Layout;
        double dx = distance * Math.Cos(angle);
        double dy = distance * Math.Sin(angle);
        PointD anchor = new PointD(center.X + dx, center.Y + dy);
        Vector2D direction = Vector2D.Normalized(new Vector2D(center, anchor));
        anchor = anchor.CXw3(label.Layout.Width * Math.Cos(angle), label.Layout.Width * Math.Sin(angle));
        direction.Scale(layout.Height / 2.0);
        PointD corner = anchor.CXw3(direction.GetX(), direction.GetY());
        direction = Vector2D.Perpendicular(direction);
        direction.Scale(-1.0);
        OrientedRectangle rect = new OrientedRectangle(corner.X, corner.Y, layout.Width, layout.Height, direction.GetX(), direction.GetY());
        label.Layout = rect;
        angle += angleStep;
      }
    }

    private static double GetLabelAngleStep(int labelCount)
    {
      if (labelCount < 0)
      {
        throw new InvalidOperationException("There cannot be less than 0 labels for a node");
      }

      if (labelCount == 0)
      {
        return 0.0;
      }

      if (labelCount <= 5)
      {
        // Up to five labels share a quarter circle divided into an odd number of steps, e.g. 2
        // labels give π/6 and 3 labels give π/6 as well.
        return Math.PI / (2.0 * (labelCount % 2 != 0 ? labelCount : labelCount + 1));
      }

      // More than five labels share a half circle, e.g. 7 labels give π/8.
      return Math.PI / (labelCount % 2 == 0 ? labelCount : labelCount + 1);
    }

    private void MarkCollapsedSubtree(Node node)
    {
      if (!IsLeaf(node))
      {
        ILinkedItemEnumerable<Node> children = grouping.GetChildren(node);
        if (children == null)
        {
          return;
        }

        foreach (Node child in children)
        {
          // The collapsed root itself is not marked; only its inner group nodes are, so routes
          // still pass through the root but skip the nodes inside it.
          MarkInnerNodes(child);
        }
      }
    }

    private void MarkInnerNodes(Node node)
    {
      if (!IsLeaf(node))
      {
        ILinkedItemEnumerable<Node> children = grouping.GetChildren(node);
        // Group nodes without children count as leaves and are not marked as inner nodes.
        if (children == null || children.Count == 0)
        {
          return;
        }

        collapsedInnerNodesDP[node] = true;
        foreach (Node child in children)
        {
          MarkInnerNodes(child);
        }
      }
    }

    private void RefineLayoutAndEdgeRoute()
    {
      foreach (Edge edge in graph.Edges)
      {
        edge.ResetPath(true);
      }

      AssignLocationData();
      LayoutAbortController abortController = graph.Context.LayoutAbortController;
      // The abort controller is polled only every 50 routed edges, keeping the checks cheap; once
      // aborted, remaining edges get unbundled polylines.
      bool aborted = abortController.Check();
      int abortTriggerCounter = 50;
      int countDown = abortTriggerCounter;
      IMapper<Edge, EdgeBundleDescriptor> bundleDescriptors = graph.Context.GetItemData(EdgeBundling.EdgeBundleDescriptorDataKey);
      foreach (Edge edge in graph.Edges)
      {
        Node source = edge.Source;
        Node target = edge.Target;
        // Edges between a node and its direct parent are not routed here and keep the reset path.
        if (grouping.GetParent(source) != target && grouping.GetParent(target) != source)
        {
          // Bundling settings are read per edge and overwrite the shared fields, so
          // CalculatePointsForNodesSpannedByEdge depends on this call coming first.
          SetUpBundleInformation(edge, bundleDescriptors);
          List<PointD> list = CalculatePointsForNodesSpannedByEdge(source, target);
          if (countDown <= 0)
          {
            aborted = abortController.Check();
            countDown = abortTriggerCounter;
          }

          countDown--;
          YList<PointD> segmentPoints = new YList<PointD>();
          if (!aborted && partiallyBundled && list.Count > 0)
          {
            List<PointD> newPoints = W3.BundlingAlgorithmBase.CreateCurvePoints(W3.BundlingAlgorithmBase.Straighten(list, bundlingStrength));
            segmentPoints.AddAll(newPoints);
          }
          else
          {
            segmentPoints.AddAll(list);
          }

          FinalLayoutEdgeRouter.RouteEdgeConsideringPorts(edge, segmentPoints);
        }
      }

      // The curve fitting uses the bezierFitting value of the last routed edge, because the field
      // is overwritten for every edge.
      if (aborted || !bezierFitting)
      {
        return;
      }

      new CurveFittingStage(null) {MaximumError = 4.0}.ApplyLayout(graph);
    }

    [NotNull]
    private List<PointD> CalculatePointsForNodesSpannedByEdge([NotNull] Node source, [NotNull] Node target)
    {
      Node commonAncestor = GetCommonAncestor(source, target);
      List<PointD> eset = new List<PointD>();
      bool bundledOrDirected = partiallyBundled || considerEdgeDirection;
      if (bundledOrDirected && source != GetRealRoot() && source != commonAncestor)
      {
        if (considerEdgeDirection)
        {
          // Leaves use their into-port point, group nodes use the point from their outer circle.
          eset.Add(IsLeaf(source) ? intoPortPointsSourceDP[source] : outOfPortPointsSourceDP[source]);
        }
        else
        {
          eset.Add(source.Layout.Center);
        }
      }

      YList<Node> crossedNodes = CalculateNodesAlongSpannedEdgeRoute(source, target, commonAncestor);
      //true while the route goes up from the source towards the common ancestor
      bool upward = source != commonAncestor;
      foreach (Node child in crossedNodes)
      {
        if (child == commonAncestor)
        {
          upward = false;
          eset.Add(child.Layout.Center);
        }
        else if (!HasCollapsedSubtrees || !collapsedInnerNodesDP[child])
        {
          // Above the ancestor the circle point toward the parent is added after the node point;
          // on the way down it comes before it, so the route crosses each circle in travel order.
          if (considerSourceAndTargetSplitLocation && !upward)
          {
            eset.Add(CalcOffsetPoints(child, grouping.GetParent(child)));
          }

          if (considerEdgeDirection)
          {
            eset.Add(upward ? intoPortPointsSourceDP[child] : intoPortPointsTargetDP[child]);
          }
          else
          {
            eset.Add(child.Layout.Center);
          }

          if (considerSourceAndTargetSplitLocation && upward)
          {
            eset.Add(CalcOffsetPoints(child, grouping.GetParent(child)));
          }
        }
      }

      if (bundledOrDirected && target != GetRealRoot() && target != commonAncestor)
      {
        if (considerEdgeDirection)
        {
          eset.Add(IsLeaf(target) ? intoPortPointsTargetDP[target] : outOfPortPointsTargetDP[target]);
        }
        else
        {
          eset.Add(target.Layout.Center);
        }
      }

      return eset;
    }

    private Node GetCommonAncestor([NotNull] Node u, [NotNull] Node v)
    {
      if (v == u)
      {
        // An edge whose ends are the same node has no common ancestor; the caller then takes the
        // root branch in CalculateNodesAlongSpannedEdgeRoute.
        return null;
      }

      Node parent = u;
      HashSet<Node> tempSet = new HashSet<Node>();
      while (parent != null)
      {
        parent = grouping.GetParent(parent);
        if (parent == v)
        {
          return v;
        }

        tempSet.Add(parent);
      }

      parent = v;
      while (parent != null)
      {
        parent = grouping.GetParent(parent);
        if (parent == u)
        {
          return u;
        }

        if (tempSet.Contains(parent))
        {
          return parent;
        }
      }

      return null;
    }

    private void SetUpBundleInformation(Edge edge, [CanBeNull] IMapper<Edge, EdgeBundleDescriptor> edgeBundleDP)
    {
      EdgeBundleDescriptor descriptor = this.EdgeBundling.DefaultBundleDescriptor;
      if (edgeBundleDP != null)
      {
        descriptor = edgeBundleDP[edge] ?? descriptor;
      }

      partiallyBundled = descriptor.Bundled;
      bezierFitting = descriptor.BezierFitting;
      considerEdgeDirection = descriptor.ConsiderDirection;
      // Split locations are used only when the edge is bundled or directed, replacing the
      // constructor default of true.
      considerSourceAndTargetSplitLocation = partiallyBundled || considerEdgeDirection;
      if (partiallyBundled)
      {
        bundlingStrength = this.EdgeBundling.BundlingStrength;
      }
    }

    private void AssignLocationData()
    {
      intoPortPointsSourceDP = Mappers.FromArray(new PointD[graph.Nodes.Count]);
      intoPortPointsTargetDP = Mappers.FromArray(new PointD[graph.Nodes.Count]);
      outOfPortPointsSourceDP = Mappers.FromArray(new PointD[graph.Nodes.Count]);
      outOfPortPointsTargetDP = Mappers.FromArray(new PointD[graph.Nodes.Count]);
      foreach (Node node in graph.Nodes)
      {
        bool childNode = IsLeaf(node);
        intoPortPointsSourceDP[node] = CalculatePointFromEndOfEdge(node, true, childNode);
        intoPortPointsTargetDP[node] = CalculatePointFromEndOfEdge(node, false, childNode);
        if (!childNode)
        {
          outOfPortPointsSourceDP[node] = CalculatePointFromEndOfEdge(node, true, true);
          outOfPortPointsTargetDP[node] = CalculatePointFromEndOfEdge(node, false, true);
        }
      }
    }

    private PointD CalculatePointFromEndOfEdge([NotNull] Node node, bool endOfEdgeIsSource, bool actualAngle)
    {
      Node parent = grouping.GetParent(node);
      PointD nodeCenter = node.Layout.Center;
      if (actualAngle && parent == null)
      {
        return nodeCenter;
      }

      double angle;
      // The width is used as diameter, which relies on group nodes being sized as squares by
      // AssignChildLocationsUsingEnumeratedArcs.
      double usedRadius = node.Layout.Width / 2.0;
      PointD p;
      if (!actualAngle)
      {
        //turn the assigned angle depending on the end of the edge
        angle = assignedAngleDP[node];
        if (endOfEdgeIsSource)
        {
          // Sources and targets leave at opposite sides, turned a quarter turn in either direction
          // from the assigned angle, so incoming and outgoing edges split up.
          angle += Math.PI / 2.0;
        }
        else
        {
          angle -= Math.PI / 2.0;
        }

        p = nodeCenter.CXw3(0.5 * usedRadius * Math.Cos(angle), 0.5 * usedRadius * Math.Sin(angle));
      }
      else
      {
        //use the position relative to the parent
        angle = Math.PI + assignedAngleDP[node] + ComputeAngle(nodeCenter, parent.Layout.Center, CalculatePointFromEndOfEdge(parent, endOfEdgeIsSource, false));
        p = nodeCenter.CXw3(usedRadius * Math.Cos(angle), usedRadius * Math.Sin(angle));
      }

      return p;
    }

    /// <summary>
    /// Calculates the group nodes an edge passes on its way through the hierarchy.
    /// </summary>
    /// <returns>the nodes from the source side up to the common ancestor and down to the target side</returns>
    private YList<Node> CalculateNodesAlongSpannedEdgeRoute([NotNull] Node u, [NotNull] Node v, Node commonAncestor)
    {
      YList<Node> nodes = new YList<Node>();
      if (commonAncestor == null)
      {
        bool uIsRoot = grouping.GetParent(u) == null;
        bool vIsRoot = grouping.GetParent(v) == null;
        // Both ends at the top give no nodes in between; the non-short-circuit & evaluates both
        // flags on purpose but changes no result.
        if (uIsRoot & vIsRoot)
        {
          return nodes;
        }

        if (uIsRoot)
        {
          CollectNodesUpstreamToAncestor(nodes, grouping.GetParent(v), u);
          return nodes;
        }

        if (vIsRoot)
        {
          CrawlStraightFromAncestorToSourceNode(nodes, grouping.GetParent(u), v);
          return nodes;
        }
      }

      if (commonAncestor == u)
      {
        CollectNodesUpstreamToAncestor(nodes, grouping.GetParent(v), u);
        return nodes;
      }

      if (commonAncestor == v)
      {
        CrawlStraightFromAncestorToSourceNode(nodes, grouping.GetParent(u), v);
        return nodes;
      }

      CrawlStraightFromAncestorToSourceNode(nodes, grouping.GetParent(u), commonAncestor);
      nodes.Add(commonAncestor);
      CollectNodesUpstreamToAncestor(nodes, grouping.GetParent(v), commonAncestor);
      return nodes;
    }

    private void CrawlStraightFromAncestorToSourceNode([NotNull] YList<Node> nodes, Node source, [NotNull] Node commonAncestor)
    {
      if (source == null || source.Equals(commonAncestor))
      {
        return;
      }

      if (!HasCollapsedSubtrees || !collapsedInnerNodesDP[source])
      {
        nodes.Add(source);
      }

      CrawlStraightFromAncestorToSourceNode(nodes, grouping.GetParent(source), commonAncestor);
    }

    private void CollectNodesUpstreamToAncestor([NotNull] YList<Node> nodes, Node target, [NotNull] Node commonAncestor)
    {
      if (target == null || target.Equals(commonAncestor))
      {
        return;
      }

      //the nodes closer to the ancestor have to be added first
      CollectNodesUpstreamToAncestor(nodes, grouping.GetParent(target), commonAncestor);
      if (!HasCollapsedSubtrees || !collapsedInnerNodesDP[target])
      {
        nodes.Add(target);
      }
    }

    /// <summary>
    /// Frees the data, removes the dummy root node and restores the grouping of the input graph.
    /// </summary>
    private void CleanupDummyNodesAndData()
    {
      graph.DisposeDataMap(unsortedIndexDP);
      if (dummyRootCreated)
      {
        // The dummy root is the only top level node while the temporary grouping is active, so
        // GetRealRoot returns it here; this must happen before the original grouping is restored.
        graph.Remove(GetRealRoot());
        groupingSupport.Restore();
        dummyRootCreated = false;
      }

      customNodeComparer = null;
      graph = null;
    }

    private Node GetRealRoot()
    {
      return grouping.GetChildren(grouping.Root).First;
    }

    /// <summary>
    /// Returns the point on the circle of the first node that lies in the direction of the second node.
    /// </summary>
    private PointD CalcOffsetPoints(Node source, Node b)
    {
      PointD sourceCenter = source.Layout.Center;
      PointD centerTarget = b.Layout.Center;
      // The two nodes must not share a center, otherwise d is 0 and the division yields NaN.
      double d = sourceCenter.DistanceTo(centerTarget);
      double correctionDeltaX = (centerTarget.X - sourceCenter.X) / d;
      double correctionDeltaY = (centerTarget.Y - sourceCenter.Y) / d;
      double relRadius = source.Layout.Width / 2.0;
      correctionDeltaX *= relRadius;
      correctionDeltaY *= relRadius;
      return new PointD(sourceCenter.X + correctionDeltaX, sourceCenter.Y + correctionDeltaY);
    }

    private void InitGroupingPolicy()
    {
      switch (GroupSizePolicy)
      {
        case GroupSizePolicy.Compact:
        {
          compactGroups = true;
          stableGroups = false;
          break;
        }

        case GroupSizePolicy.Adaptive:
        {
          compactGroups = false;
          stableGroups = false;
          break;
        }

        case GroupSizePolicy.Stable:
        {
          compactGroups = false;
          stableGroups = true;
          break;
        }

        default:
        {
          throw new InvalidOperationException("Invalid group sizing policy");
        }
      }
    }

    /// <summary>
    /// Computes the angle at the first point between the directions to the second and the third point.
    /// </summary>
    internal static double ComputeAngle(PointD source, PointD pointA, PointD pointB)
    {
      double aX = source.X - pointA.X;
      double aY = source.Y - pointA.Y;
      double bX = source.X - pointB.X;
      double bY = source.Y - pointB.Y;
      //dot product
      double dot = aX * bX + aY * bY;
      // Atan2 of cross and dot product gives a signed angle in (-π, π], e.g. 90° from the x-axis
      // to the y-axis.
      return Math.Atan2(aX * bY - aY * bX, dot);
    }

    /// <summary>
    /// Returns the height of the subtree of the node in the grouping hierarchy; 0 for leaves.
    /// </summary>
    internal int GetSubtreeHeight(Node node)
    {
      if (IsLeaf(node))
      {
        return 0;
      }

      int height = 0;
      foreach (Node child in grouping.GetChildren(node))
      {
        height = Math.Max(height, GetSubtreeHeight(child));
      }

      return height + 1;
    }

    /// <summary>
    /// Returns the first leaf reached by repeatedly descending to the first child.
    /// </summary>
    internal Node GetFirstLeaf(Node node)
    {
      if (node == null)
      {
        return null;
      }

      while (!IsLeaf(node))
      {
        // Only called for non-leaf nodes, which always have a first child by the definition of
        // IsLeaf.
        node = grouping.GetChildren(node).First;
      }

      return node;
    }

    internal bool IsLeaf(Node node)
    {
      // A group node without children is treated as a leaf.
      return !grouping.IsGroupNode(node) || !grouping.HasChildren(node);
    }

    internal bool ConsiderNodeLabels()
    {
      // Consider only reserves space for labels; the other listed placements also move them.
      return NodeLabelPlacement == RadialNodeLabelPlacement.Consider || PlacesNodeLabels();
    }

    internal bool PlacesNodeLabels()
    {
      RadialNodeLabelPlacement placement = NodeLabelPlacement;
      return placement == RadialNodeLabelPlacement.Horizontal
             || placement == RadialNodeLabelPlacement.RayLike
             || placement == RadialNodeLabelPlacement.RayLikeLeaves;
    }

    /// <summary>
    /// Compares nodes by the angle of their current location around a reference node.
    /// </summary>
    private sealed class NodeAngularPositionComparer : IComparer<Node>
    {
      private readonly Node node;
      private readonly double angle;
      private readonly RadialGroupLayout layout;

      internal NodeAngularPositionComparer(RadialGroupLayout layout, Node node, double angle)
      {
        this.layout = layout;
        this.node = node;
        this.angle = angle;
      }

      public int Compare(Node a, Node b)
      {
        Node first = a;
        Node second = b;
        Vector2D direction = new Vector2D(-Math.Cos(angle), -Math.Sin(angle));
        PointD center = node.Layout.Center;
        // A group drawn at the same spot as the reference node has no direction of its own, so the
        // location of its first leaf is compared instead.
        if (layout.IsAtSameLocation(first, node) && !layout.IsLeaf(first))
        {
          first = layout.GetFirstLeaf(first);
        }

        PointD firstCenter = first.Layout.Center;
        if (layout.IsAtSameLocation(second, node) && !layout.IsLeaf(second))
        {
          second = layout.GetFirstLeaf(second);
        }

        PointD secondCenter = second.Layout.Center;
        PointD reference = center.CXw3(direction.GetX(), direction.GetY());
        double firstAngle = NormalizeAngle(ComputeAngle(center, reference, firstCenter));
        double secondAngle = ComputeAngle(center, reference, secondCenter);
        secondAngle = NormalizeAngle(secondAngle);
        return Comparer<double>.Default.Compare(firstAngle, secondAngle);
      }
    }
  }
}
