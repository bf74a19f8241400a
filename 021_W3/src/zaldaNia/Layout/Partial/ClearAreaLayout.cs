/*
 * Clears a region of an already laid-out graph so that no other elements are left inside it. The
 * region comes from the Area or AreaOutline properties, or from nodes marked with AreaNodesDataKey
 * or ExpandedNodeDataKey, whose elements are hidden while a strategy algorithm moves the remaining
 * graph out of the region. ApplyLayout configures labeling and the optional stop time, then runs
 * LayoutStages around ApplyLayoutCore, which wraps the core in a TemporaryGroupInsertionStage when
 * an expanded node exists. The core, zWCA, records a LayoutSnapshot, determines the area, runs the
 * strategy through ApplyStrategy and unhides and reroutes the hidden area's crossing edges. It can
 * also reroute edges that pass through groups, then it puts back the saved outline. Per-run state
 * such as the router, the hider, the area group and the edge descriptors lives in instance fields
 * that the internal accessors expose to the strategy classes.
 */
using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Partial
{
  /// <summary>
  /// Per-run state is kept in instance fields and reset or cleared by zWCA and RestoreHiddenArea,
  /// so two concurrent runs on one instance would share and overwrite that state.
  /// </summary>
  public class ClearAreaLayout : ILayoutAlgorithm
  {
    /// <summary>
    /// Marks the node that was expanded.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> ExpandedNodeDataKey = bXdP.kX7L;

    /// <summary>
    /// Provides the original bounds of the node that is marked with <see cref="ExpandedNodeDataKey"/>.
    /// </summary>
    [NotNull]
    public static readonly ValueDataKey<RectD> ExpandedNodeOriginalBoundsDataKey = bXdP.kX7m;

    /// <summary>
    /// Provides the original bend locations of the edges that are connected to the node
    /// that is marked with <see cref="ExpandedNodeDataKey"/>.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<IEnumerable<PointD>> ExpandedNodeOriginalEdgePathDataKey = bXdP.LX7A;

    /// <summary>
    /// Provides component identifiers on a per-node basis.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<object> ComponentIdDataKey = bXdP.DX7N;

    /// <summary>
    /// Marks the nodes that are part of the area to keep empty.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> AreaNodesDataKey = bXdP.MX7y;

    /// <summary>
    /// Marks the group node that contains the area to keep empty.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> AreaGroupNodeDataKey = bXdP.yX75;

    /// <summary>
    /// Holds the stages that LinkCoreLayouts chains in front of ApplyLayoutCore; the constructor
    /// puts a GenericLabeling stage here, which the GenericLabeling property retrieves.
    /// </summary>
    [NotNull]
    private readonly LayoutStageStack layoutStages = new LayoutStageStack();

    /// <summary>
    /// Holds four border lines indexed by (int)Direction for Up, Right, Down and Left, and is null
    /// when no area is set. During a run DetermineArea replaces it through the Area and AreaOutline
    /// setters, so zWCA saves the caller's value first and assigns it back at both of its exits.
    /// </summary>
    private BorderLine[] areaOutline;
    private RoutingStyle edgeRoutingStyle = RoutingStyle.Automatic;
    private PartialLayoutOrientation layoutOrientation = PartialLayoutOrientation.None;
    /// <summary>
    /// Used by CreateAreaOutline both to push each border line outward and to lengthen it at both
    /// ends.
    /// </summary>
    private double spacing = 10;
    private LayoutOrientation actualLayoutOrientation;
    private DateTime startTime;
    /// <summary>
    /// TimeSpan.MaxValue means no limit: ApplyLayout then registers no stop time, and QWCw returns
    /// MaxValue.
    /// </summary>
    private TimeSpan stopDuration = TimeSpan.MaxValue;
    private ClearAreaStrategy clearAreaStrategy = ClearAreaStrategy.PreserveShapes;
    private bool fixPorts = true;
    private bool considerEdges = true;
    /// <summary>
    /// Group that contains the area; zWCA resets it on each run. It is set by CollectAreaElements,
    /// FindAreaGroupNode or zWCS, and it stays null when the area lies at root level.
    /// </summary>
    private Node areaGroupNode;
    /// <summary>
    /// Found by ApplyLayoutCore before the core runs, and cleared by RestoreHiddenArea.
    /// </summary>
    private Node expandedNode;
    /// <summary>
    /// Parent of the expanded node in the grouping view. While the area is hidden, crossing edges
    /// are reattached to this node.
    /// </summary>
    private Node expandedNodeGroup;
    /// <summary>
    /// The group padding mapper that was present before the run. RestoreHiddenArea puts it back
    /// when reGroupPaddingNeeded is set.
    /// </summary>
    private IMapper<Node, InsetsD?> originalGroupPadding;
    private bool reGroupPaddingNeeded;
    /// <summary>
    /// First non-dynamic grid cell descriptor found among the area nodes; it stays null without a
    /// grid.
    /// </summary>
    private LayoutGrid.CellDescriptor areaCellDescriptor;
    /// <summary>
    /// Both the EdgeRoutingStyle setter and the EdgeRouter setter replace this field, so the setter
    /// called last decides which router is used. EnsureRouter hands it to each new
    /// PartialEdgeRerouter.
    /// </summary>
    private IAreaEdgeRouter edgeRouter;
    /// <summary>
    /// Created lazily by EnsureRouter and released and set to null at the end of zWCA, so each run
    /// builds its router on the current graph.
    /// </summary>
    private PartialEdgeRerouter router;
    private ComponentAssignmentStrategy componentAssignmentStrategy;

    /// <summary>
    /// One descriptor per edge that connects a hidden area node to a visible node.
    /// CollectAreaElements builds the list, and RestoreHiddenArea routes the edges and then sets
    /// the list to null.
    /// </summary>
    private List<EdgeEndRoutingData> ownRouteEdgesDescriptors;
    /// <summary>
    /// Non-null only between the hiding of area nodes in CollectAreaElements and RestoreHiddenArea;
    /// KWC3 and UWCY test it.
    /// </summary>
    private LayoutGraphHider areaHider;
    private double gridSpacing;
    private NodeLabelPlacement nodeLabelPlacement = NodeLabelPlacement.Consider;
    private ClearAreaLayoutEdgeLabelPlacement edgeLabelPlacement = ClearAreaLayoutEdgeLabelPlacement.Consider;
    /// <summary>
    /// For each crossing edge reattached to expandedNodeGroup, the endpoint inside the area that it
    /// had before, so RestoreHiddenArea can reconnect it.
    /// </summary>
    private IMapper<Edge, Node> areaEdgesSourceGroupNodes;
    private LayoutAbortController layoutCanceler;

    /// <summary>
    /// Layout grid of the current graph, set at the start of ApplyLayoutCore; it is null when the
    /// graph has none.
    /// </summary>
    internal LayoutGrid grid;

    /// <summary>
    /// Sets the style through the property rather than the field so that edgeRouter also receives
    /// the matching Automatic router. The labeling stage gets a zero stop duration and does not
    /// fill empty scopes.
    /// </summary>
    public ClearAreaLayout()
    {
      EdgeRoutingStyle = RoutingStyle.Automatic;
      LayoutStages.Append(new GenericLabeling
      {
          Enabled = true,
          FillEmptyScope = false,
          StopDuration = TimeSpan.Zero
      });
    }

    /// <summary>
    /// Read only at run time, by CreateStrategy, ShouldRerouteCrossingEdges and RWCm; the setter
    /// accepts any value, and CreateStrategy throws on an unknown one.
    /// </summary>
    public ClearAreaStrategy ClearAreaStrategy
    {
      get
      {
        return clearAreaStrategy;
      }
      set
      {
        clearAreaStrategy = value;
      }
    }

    /// <summary>
    /// Zero is accepted; the check rejects only values below zero.
    /// </summary>
    public double GridSpacing
    {
      get { return gridSpacing; }
      set
      {
        if (value < 0)
        {
          throw new ArgumentException("Negative grid spacing value: " + value);
        }
        gridSpacing = value;
      }
    }

    [CanBeNull]
    public ILayoutAlgorithm EdgeRouter
    {
      get {return edgeRouter.XNiS();}
      // The value is wrapped in a LayoutAlgorithmEdgeRouter that replaces the style-based router.
      // The edgeRoutingStyle field keeps its old value, and ShouldRerouteCrossingEdges still reads
      // that field.
      set { edgeRouter = new LayoutAlgorithmEdgeRouter(value); }
    }

    public RoutingStyle EdgeRoutingStyle
    {
      get { return edgeRoutingStyle; }
      // Assigning the style also rebuilds edgeRouter through bWCL.
      set
      {
        edgeRoutingStyle = value;
        edgeRouter = bWCL(value);
      }
    }

    /// <summary>
    /// Maps a style to a router: Automatic, StraightLine and Organic each get their own
    /// implementation, and Octilinear and Orthogonal share EdgeRouterAlgorithm. Any other value
    /// throws InvalidOperationException.
    /// </summary>
    internal static IAreaEdgeRouter bWCL(RoutingStyle style)
    {
      if (style == RoutingStyle.Automatic)
      {
        return new PartialEdgeRerouter.AutomaticRoutingAlgorithm();
      }
      if (style == RoutingStyle.Octilinear || style == RoutingStyle.Orthogonal)
      {
        return new PartialEdgeRerouter.EdgeRouterAlgorithm();
      }
      if (style == RoutingStyle.StraightLine)
      {
        return new PartialEdgeRerouter.StraightLineAlgorithm();
      }
      if (style == RoutingStyle.Organic)
      {
        return new OrganicEdgeRouterAdapter();
      }
      throw new InvalidOperationException("Invalid edge routing style: " + style);
    }

    /// <summary>
    /// Gets or sets the component assignment strategy.
    /// </summary>
    /// <value>The component assignment strategy.</value>
    public ComponentAssignmentStrategy ComponentAssignmentStrategy
    {
      get { return componentAssignmentStrategy; }
      set { componentAssignmentStrategy = value; }
    }

    /// <summary>
    /// Zero is accepted and makes QWCw return zero from the start, so PWCJ reports no time left; a
    /// negative span throws.
    /// </summary>
    public TimeSpan StopDuration
    {
      get
      {
        return stopDuration;
      }
      set
      {
        if (value.Ticks < 0)
        {
          throw new ArgumentException("Negative duration");
        }
        stopDuration = value;
      }
    }

    public bool FixPorts
    {
      get
      {
        return fixPorts;
      }
      set
      {
        fixPorts = value;
      }
    }

    public bool ConsiderEdges
    {
      get { return considerEdges; }
      set { considerEdges = value; }
    }

    /// <summary>
    /// True for the two uniform variants, LocalUniform and PreserveShapesUniform, and false for
    /// every other strategy.
    /// </summary>
    internal bool RWCm()
    {
      return ClearAreaStrategy == ClearAreaStrategy.LocalUniform
          || ClearAreaStrategy == ClearAreaStrategy.PreserveShapesUniform;
    }

    /// <summary>
    /// Gets or sets the area which should remain free of graph elements.
    /// </summary>
    /// <remarks>
    /// The area is used as a template for the area's border lines.
    /// </remarks>
    [CanBeNull]
    public RectD? Area
    {
      // Returns the bounding box of the outline, not its stepped shape. For example, lines
      // reporting top 20, bottom 60, left 10 and right 40 give the rectangle (10, 20, 30, 40).
      get
      {
        if (areaOutline == null)
        {
          return null;
        }

        double x = areaOutline[(int)Direction.Up].MinValue;
        double x1 = areaOutline[(int)Direction.Down].MaxValue;
        double x2 = areaOutline[(int)Direction.Left].MinValue;
        double x3 = areaOutline[(int)Direction.Right].MaxValue;
        // RectD takes x, y, width and height, so the left and top values come first, and the
        // extents are right minus left and bottom minus top.
        RectD val = new RectD(x2, x, x3 - x2, x1 - x);
        return val;
      }
      // Null clears the outline. Any other rectangle becomes one blocker, from which four stepped
      // border lines are built, one per side.
      set
      {
        if (!value.HasValue)
        {
          areaOutline = null;
          return;
        }

        List<BorderLineUtil.Blocker> outlineQuadTree = new List<BorderLineUtil.Blocker>();
        outlineQuadTree.Add(BorderLineUtil.Blocker.FromRectangle(value.Value));
        areaOutline = new BorderLine[4];
        areaOutline[(int) Direction.Up] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Up, true);
        areaOutline[(int) Direction.Right] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Right, true);
        areaOutline[(int) Direction.Down] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Down, true);
        areaOutline[(int) Direction.Left] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Left, true);
      }
    }

    /// <summary>
    /// The setter stores the given array itself, so later changes, for example from
    /// MoveAreaOutline, change the caller's border lines. It requires exactly four entries, none of
    /// them null.
    /// </summary>
    [CanBeNull]
    public BorderLine[] AreaOutline
    {
      get { return areaOutline; }
      set
      {
        if (value == null)
        {
          areaOutline = null;
          return;
        }

        if (value.Length != 4)
        {
          throw new ArgumentException("Area outline must consist of exactly four border lines");
        }
        if (value[0] == null)
        {
          throw new ArgumentException("Top border line must not be null");
        }
        if (value[1] == null)
        {
          throw new ArgumentException("Right border line must not be null");
        }
        if (value[2] == null)
        {
          throw new ArgumentException("Bottom border line must not be null");
        }
        if (value[3] == null)
        {
          throw new ArgumentException("Left border line must not be null");
        }

        areaOutline = value;
      }
    }

    /// <summary>
    /// Creates the area outline that defines the area region that is to be kept empty.
    /// </summary>
    /// <remarks>
    /// By default, the outline is the smallest border that holds the enlarged bounding boxes of the graph elements - edge paths, edge labels and node layouts.
    /// </remarks>
    /// <param name="graph">the graph</param>
    /// <param name="areaNodes">the nodes that are to be kept empty</param>
    /// <param name="areaEdges">the edges that are to be kept empty</param>
    /// <returns>the new area outline</returns>
    [NotNull]
    protected virtual BorderLine[] CreateAreaOutline(
        [NotNull] LayoutGraph graph,
        [NotNull] IEnumerable<Node> areaNodes,
        [NotNull] IEnumerable<Edge> areaEdges)
    {
      // Collects blockers from the inner edges' segments and, when xWCV allows, their labels. It
      // adds each area node's bounds with margins and, when oWCF allows, its labels. Each border
      // line is then moved outward by Spacing and lengthened by Spacing at both ends. With Spacing
      // 10 and a single node spanning x 0 to 100, the left line moves to about -10 and the right
      // line to about 110.
      List<BorderLineUtil.Blocker> outlineQuadTree = new List<BorderLineUtil.Blocker>();
      foreach (Edge edge in areaEdges)
      {
        if (xWCV())
        {
          foreach (EdgeLabel edgeLabel in edge.Labels)
          {
            IOrientedRectangle labelLayout = edgeLabel.Layout;
            outlineQuadTree.Add(BorderLineUtil.Blocker.FromOrientedRectangle(labelLayout));
          }
        }
        foreach (LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
        {
          // Skips segments shorter than 0.0001, so zero-length segments, such as those between
          // duplicate bends, add no blocker.
          if (segment.Length() > 0.0001)
          {
            outlineQuadTree.Add(BorderLineUtil.Blocker.FromSegment(segment));
          }
        }
      }
      foreach (Node node in areaNodes)
      {
        outlineQuadTree.Add(BorderLineUtil.Blocker.FromRectangle(NodeMarginSupport.GetBoundsWithMargins(graph, node)));
        if (oWCF())
        {
          foreach (NodeLabel nodeLabel in node.Labels)
          {
            IOrientedRectangle labelLayout = nodeLabel.Layout;
            outlineQuadTree.Add(BorderLineUtil.Blocker.FromOrientedRectangle(labelLayout));
          }
        }
      }
      BorderLine[] result = new BorderLine[4];
      result[(int)Direction.Up] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Up, true);
      // The Up and Left lines get a negative offset and the Right and Down lines a positive one,
      // so that each line moves away from the area's inside.
      result[(int) Direction.Up].AddValueOffset(-Spacing);
      result[(int) Direction.Up].Enlarge(Spacing, Spacing, false);
      result[(int)Direction.Right] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Right, true);
      result[(int) Direction.Right].AddValueOffset(Spacing);
      result[(int) Direction.Right].Enlarge(Spacing, Spacing, true);
      result[(int)Direction.Down] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Down, true);
      result[(int) Direction.Down].AddValueOffset(Spacing);
      result[(int) Direction.Down].Enlarge(Spacing, Spacing, true);
      result[(int)Direction.Left] = BorderLineUtil.CreateSteppedBorderLine(outlineQuadTree, Direction.Left, true);
      result[(int) Direction.Left].AddValueOffset(-Spacing);
      result[(int) Direction.Left].Enlarge(Spacing, Spacing, false);
      return result;
    }

    /// <summary>
    /// Moves the area outline by the specified offset.
    /// </summary>
    /// <param name="delta">offset that defines the movement</param>
    public void MoveAreaOutline([NotNull] IPoint delta)
    {
      // Each line shifts along its side by the matching delta component and across it by the
      // other: X then Y for the Up and Down lines, Y then X for the Left and Right lines. The
      // lines are changed in place, and a null outline leaves nothing to do.
      BorderLine[] outline = AreaOutline;
      if (outline == null)
      {
        return;
      }

      outline[(int) Direction.Up].AddPositionOffset(delta.X);
      outline[(int) Direction.Up].AddValueOffset(delta.Y);
      outline[(int) Direction.Right].AddPositionOffset(delta.Y);
      outline[(int) Direction.Right].AddValueOffset(delta.X);
      outline[(int) Direction.Down].AddPositionOffset(delta.X);
      outline[(int) Direction.Down].AddValueOffset(delta.Y);
      outline[(int) Direction.Left].AddPositionOffset(delta.Y);
      outline[(int) Direction.Left].AddValueOffset(delta.X);
    }

    /// <summary>
    /// Gets or sets the orientation of the graph.
    /// </summary>
    /// <remarks>
    /// If this property is set to <see cref="PartialLayoutOrientation.AutoDetect"/> the orientation is inferred from the geometry of the graph.
    /// </remarks>
    public PartialLayoutOrientation LayoutOrientation
    {
      // zWCA converts this value through TWCU into actualLayoutOrientation, which is the value the
      // rest of the run reads.
      get { return layoutOrientation; }
      set { layoutOrientation = value; }
    }

    /// <summary>
    /// True only for Consider; it decides whether edge labels add blockers to the outline and
    /// whether ApplyStrategy calls jWCa.
    /// </summary>
    internal bool xWCV()
    {
      return EdgeLabelPlacement == ClearAreaLayoutEdgeLabelPlacement.Consider;
    }

    /// <summary>
    /// True only for Consider; it decides whether node labels add blockers and whether they are
    /// part of the expanded node's bounds.
    /// </summary>
    internal bool oWCF()
    {
      return NodeLabelPlacement == NodeLabelPlacement.Consider;
    }

    public NodeLabelPlacement NodeLabelPlacement
    {
      get
      {
        return nodeLabelPlacement;
      }
      set
      {
        nodeLabelPlacement = value;
      }
    }

    public ClearAreaLayoutEdgeLabelPlacement EdgeLabelPlacement
    {
      get
      {
        return edgeLabelPlacement;
      }
      set
      {
        edgeLabelPlacement = value;
      }
    }

    /// <summary>
    /// Zero is accepted; negative values throw before the field changes.
    /// </summary>
    public double Spacing
    {
      get
      {
        return spacing;
      }
      set
      {
        if (value < 0)
        {
          throw new ArgumentException("Spacing value must not be negative");
        }

        spacing = value;
      }
    }

    /// <summary>
    /// Gets the stages to execute before the actual core layout is executed.
    /// </summary>
    [NotNull]
    public LayoutStageStack LayoutStages
    {
      get { return layoutStages; }
    }

    /// <summary>Gets the <see cref="GenericLabeling"/> stage.</summary>
    [NotNull]
    public GenericLabeling GenericLabeling
    {
      // Looks up the GenericLabeling stage that the constructor put into LayoutStages.
      get
      {
        return LayoutStages.Get<GenericLabeling>();
      }
    }

    /// <inheritdoc/>
    public virtual void ApplyLayout(LayoutGraph graph)
    {
      // Collects undo tokens for the labeling configuration and the stop time, so the Restore call
      // after the layout removes both again.
      RestoreTokenCore sx = new RestoreTokenCore();
      sx.AddToken(GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, NodeLabelPlacement, EdgeLabelPlacement));

      // A stop time is registered only for a finite duration; MaxValue leaves the abort controller
      // untouched.
      if(StopDuration < TimeSpan.MaxValue) {
        var layoutAbortController = graph.Context.LayoutAbortController;
        sx.AddAction(layoutAbortController.registerStopTime(StopDuration));
      }          

      // Chains every stage in LayoutStages around ApplyLayoutCore and runs the chain on the graph.
      LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);
      sx.Restore();
    }

    protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
    {
      // Read again by CreateStrategy, CollectAreaElements and ApplyStrategy, so it must be set
      // before the core runs.
      grid = GraphPathHelpers.GetLayoutGrid(graph);

      CoreLayout core = new CoreLayout(this);

      // With an expanded node, the expanded node and its descendants share one temporary group
      // descriptor, and AreaNodesDataKey is replaced so that only the expanded node counts as an
      // area node. The core then runs inside TemporaryGroupInsertionStage. Both data scopes are
      // restored in reverse order afterward.
      expandedNode = FindExpandedNode(graph);
      if (expandedNode != null)
      {
        var expNodeTempGroupDescriptorMapper = CreateTemporaryGroupDescriptors(graph);
        var descriptorScope = graph.Context.MapItemData(TemporaryGroupInsertionStage.TemporaryGroupDescriptorDataKey, expNodeTempGroupDescriptorMapper);
        var areaNodesScope = graph.Context.MapItemData(ClearAreaLayout.AreaNodesDataKey, new DataGetter<Node, bool>(IsExpandedNode));
        TemporaryGroupInsertionStage temporaryGroupInsertionStage = new TemporaryGroupInsertionStage(core);
        temporaryGroupInsertionStage.ApplyLayout(graph);
        areaNodesScope.Restore();
        descriptorScope.Restore();
      }
      else
      {
        core.ApplyLayout(graph);
      }
    }

    /// <summary>
    /// Runs one clearing pass. It resets the per-run fields, determines the area and returns early
    /// if the area is missing or empty. Otherwise it runs the strategy, unhides the area,
    /// optionally reroutes edges through groups and then restores the saved outline and the
    /// snapshot.
    /// </summary>
    internal void zWCA(LayoutGraph graph)
    {
      layoutCanceler = graph.Context.LayoutAbortController;

      LayoutSnapshot stateKeeper = new LayoutSnapshot(graph);
      stateKeeper.Record();
      // DetermineArea overwrites areaOutline through the Area and AreaOutline setters, so the
      // caller's outline is saved here and put back at both exits.
      BorderLine[] areaOutlineLines = areaOutline;
      areaGroupNode = null;
      areaCellDescriptor = null;
      expandedNodeGroup = null;
      reGroupPaddingNeeded = false;
      // The strategy is created before DetermineArea because CollectAreaElements checks whether it
      // is a ClearAreaAlgorithm when it decides to override group padding.
      ILayoutAlgorithm strategyAlgorithm = CreateStrategy(graph);

      RectD? area = DetermineArea(graph, strategyAlgorithm);
      // A missing area, or one with zero or negative width or height, ends the run; for example,
      // an area of width 0 triggers this branch.
      if (!area.HasValue || area.Value.Width <= 0.0 || area.Value.Height <= 0.0)
      {
        areaOutline = areaOutlineLines;
        stateKeeper.Restore();
        return;
      }

      // The stop duration is measured from this point, so QWCw does not count the time spent
      // determining the area.
      startTime = TimeLimitClock.Start();

      // Edges that run through groups are collected before the strategy moves anything, so the
      // list reflects the input layout. This happens only under the conditions checked in
      // ShouldRerouteCrossingEdges.
      YList<Edge> nodesEdges = ShouldRerouteCrossingEdges(graph) ? FindEdgesCrossingGroups(graph) : null;

      // Runs after DetermineArea, so a group found by CollectAreaElements takes precedence over
      // one marked with AreaGroupNodeDataKey.
      FindAreaGroupNode(graph);
      actualLayoutOrientation = TWCU(graph, LayoutOrientation);
      EnsureRouter(graph);
      ApplyStrategy(graph, strategyAlgorithm);
      // Only the node-based area path creates areaHider, so this is true only when the area came
      // from marked nodes.
      bool areaHidden = areaHider != null;
      if (areaHidden)
      {
        RestoreHiddenArea(graph);
      }
      // Rerouting runs only when nodesEdges is non-null and its tRP is not zero.
      if (nodesEdges != null && nodesEdges.tRP != 0)
      {
        List<EdgeEndRoutingData> descriptors = new List<EdgeEndRoutingData>();
        foreach (Edge e in nodesEdges)
        {
          descriptors.Add(router.GetExtendedEdgeInfo(e));
        }
        // When the area was hidden, routing gets no area. Otherwise the current Area property is
        // passed.
        RectD? routingArea = areaHidden ? null : this.Area;
        router.RouteEdges(descriptors, this, routingArea, MonotonicPathRestrictions.None);
      }
      // Releasing and nulling the router makes EnsureRouter build a new one for the next run.
      router.Release();
      router = null;
      areaOutline = areaOutlineLines;
      stateKeeper.Restore();
    }

    /// <summary>
    /// True only while the area is hidden and the crossing-edge descriptors exist.
    /// </summary>
    internal bool KWC3()
    {
      return areaHider != null && ownRouteEdgesDescriptors != null;
    }

    internal bool UWCY()
    {
      return areaHider != null;
    }

    /// <summary>
    /// Returns the live list, so callers that change it change the edges that RestoreHiddenArea
    /// will route.
    /// </summary>
    internal List<EdgeEndRoutingData> tWC1()
    {
      return ownRouteEdgesDescriptors;
    }

    /// <summary>
    /// Unhides the area, puts edges reattached to the expanded node's group back on their original
    /// endpoints and routes the remaining crossing edges. It then clears the per-run fields and
    /// restores group padding if this run overrode it.
    /// </summary>
    private void RestoreHiddenArea(LayoutGraph pLayoutGraph)
    {
      areaHider.UnhideAll();
      if (expandedNode != null && expandedNodeGroup != null)
      {
        //if the expanded node is in an group we later remove the helper 
        //group node and need to fix the group node padding 
        //such that the reinserted expanded node looks like before
        ISet<Edge> movedEdges = new HashSet<Edge>();
        // Copies the edge list first, because ChangeEdge moves edges off expandedNodeGroup while
        // the loop runs.
        foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList(expandedNodeGroup.Edges)) {
          Node originalNode = areaEdgesSourceGroupNodes[edge];
          if ((object)edge.Source == (object)expandedNodeGroup)
          {
            pLayoutGraph.ChangeEdge(edge, originalNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
          }
          else
          {
            pLayoutGraph.ChangeEdge(edge, edge.Source, originalNode, null, RelativePosition.After, null, RelativePosition.After);
          }

          // Edges whose port could be shifted onto the expanded node are recorded so that their
          // descriptors are dropped below and they are not rerouted.
          if ((object)originalNode == (object)expandedNode && MovePortToExpandedNode(edge))
          {
            movedEdges.Add(edge);
          }
        }
        if (!W3.CollectionUtil.IsNullOrEmpty(movedEdges))
        {
          // The decrement after RemoveAt keeps the index on the element that moved into the freed
          // slot.
          for (int i = 0; i < ownRouteEdgesDescriptors.Count; i++)
          {
            if (movedEdges.Contains(ownRouteEdgesDescriptors[i].GetEdge()))
            {
              ownRouteEdgesDescriptors.RemoveAt(i--);
            }
          }
        }
        // The group is absent from the graph while the remaining descriptors are routed, and it is
        // reinserted afterward.
        pLayoutGraph.Remove(expandedNodeGroup);
      }
      if (!CollectionOps.IsNullOrEmpty(ownRouteEdgesDescriptors))
      {
        router.RouteEdges(ownRouteEdgesDescriptors, this, null, MonotonicPathRestrictions.None);
      }
      if (expandedNodeGroup != null)
      {
        pLayoutGraph.Reinsert(expandedNodeGroup);
      }
      ownRouteEdgesDescriptors = null;
      areaHider = null;
      expandedNode = null;
      // Either the padding mapper from before the run is put back, or the temporary padding entry
      // is removed.
      if (reGroupPaddingNeeded)
      {
        if (originalGroupPadding != null)
        {
          pLayoutGraph.Context.AddItemData(LayoutKeys.GroupNodePaddingDataKey, originalGroupPadding);
          return;
        }
        pLayoutGraph.Context.Remove(LayoutKeys.GroupNodePaddingDataKey);
      }
    }

    /// <summary>
    /// Moves the port end of an axis-parallel end segment from the group's border onto the expanded
    /// node's matching side. For example, with the group at x 100 and the node at x 130, a
    /// left-side port at x 100 moves to x 130. A right-side port moves left by the same 30. It
    /// returns false when the end segment is diagonal, when the port is not on a group side, or
    /// when the port is outside the node's extent.
    /// </summary>
    private bool MovePortToExpandedNode(Edge edge)
    {
      bool atSource = (object)expandedNode == (object)edge.Source;
      YList<PointD> path = GraphPathHelpers.GetPathList(edge);
      PointD portLocation = atSource ? path.First : path.Last;
      // Takes the bend next to the port end, so the path needs at least two points.
      PointD neighbor = atSource ? path.FirstCell.Next.Info : path.LastCell.Previous.Info;
      bool horizontal = ClearAreaAlgorithm.IsHorizontal(portLocation, neighbor);
      bool vertical = ClearAreaAlgorithm.IsVertical(portLocation, neighbor);
      if (!horizontal && !vertical)
      {
        return false;
      }

      NodeLayout groupLayout = expandedNodeGroup.Layout;
      PortSides portSides = GetPortSide(groupLayout, portLocation, horizontal);
      // GetPortSide returns ~PortSides.Left when the port lies on neither side it tests.
      if (portSides == ~PortSides.Left)
      {
        return false;
      }
      NodeLayout nodeLayout = expandedNode.Layout;
      PointD? newLocation = null;
      // The comparison is strict, so a port level with a node corner is not moved.
      if (horizontal && IsStrictlyBetween(portLocation.Y, nodeLayout.Y, nodeLayout.Y + nodeLayout.Height))
      {
        double num = nodeLayout.X - groupLayout.X;
        newLocation = portLocation.CXw3((portSides == PortSides.Left) ? num : (-num), 0.0);
      }
      else if (vertical && IsStrictlyBetween(portLocation.X, nodeLayout.X, nodeLayout.X + nodeLayout.Width))
      {
        double num2 = nodeLayout.Y - groupLayout.Y;
        newLocation = portLocation.CXw3(0.0, (portSides == PortSides.Top) ? num2 : (-num2));
      }
      if (newLocation.HasValue)
      {
        if (atSource)
        {
          path.FirstCell.Info = newLocation.Value;
        }
        else
        {
          path.LastCell.Info = newLocation.Value;
        }
        GraphPathHelpers.SetPath(edge, path);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Tests only the sides perpendicular to the segment, with a tolerance of 0.0001. A horizontal
    /// segment checks the left and right sides, and a vertical one checks the top and bottom.
    /// </summary>
    private static PortSides GetPortSide(NodeLayout geometry, PointD p, bool horizontal)
    {
      if (horizontal)
      {
        if (Math.Abs(p.X - geometry.X) < 0.0001)
        {
          return PortSides.Left;
        }
        if (Math.Abs(p.X - (geometry.X + geometry.Width)) < 0.0001)
        {
          return PortSides.Right;
        }
      }
      else
      {
        if (Math.Abs(p.Y - geometry.Y) < 0.0001)
        {
          return PortSides.Top;
        }
        if (Math.Abs(p.Y - (geometry.Y + geometry.Height)) < 0.0001)
        {
          return PortSides.Bottom;
        }
      }
      return ~PortSides.Left;
    }

    private static bool IsStrictlyBetween(double d, double d2, double d3)
    {
      return d > d2 && d < d3;
    }

    /// <summary>
    /// With an AreaNodesDataKey mapper, the area is built from the marked nodes; without one, the
    /// Area property is returned unchanged. For an expanded node, its parent is first resized and
    /// centered on the original bounds. For example, bounds (0, 0, 40, 20) give a 40 by 20 parent
    /// centered at (20, 10); without bounds, a 10 by 10 box is centered on the node.
    /// </summary>
    private RectD? DetermineArea(LayoutGraph layoutGraph, ILayoutAlgorithm layoutAlgorithm)
    {
      IMapper<Node, bool> nodeIsAreaMapper = layoutGraph.Context.GetItemData(AreaNodesDataKey);
      if (nodeIsAreaMapper != null)
      {
        if (expandedNode != null)
        {
          RectD? bounds = layoutGraph.Context.GetNullableData(ExpandedNodeOriginalBoundsDataKey);
          double x_center;
          double y_center;

          double w;
          double h;

          if(bounds != null)
          {
            RectD rectD = bounds.Value;
            x_center = rectD.X + rectD.Width * 0.5;
            y_center = rectD.Y + rectD.Height * 0.5;

            w = rectD.Width;
            h = rectD.Height;
          } else
          {
            x_center = expandedNode.Layout.CenterX;
            y_center = expandedNode.Layout.CenterY;

            w = 10;
            h = 10;
          }

          Node parent = layoutGraph.GetParent(expandedNode);
          parent.Layout.SetSize(w, h);
          parent.Layout.SetCenter(x_center, y_center);
        }

        return CollectAreaElements(layoutGraph, nodeIsAreaMapper, layoutAlgorithm);
      }
      return Area;
    }


    /// <summary>
    /// Collects the marked nodes and closes the set under group containment, then classifies their
    /// edges and sets the area. It hides the nodes and creates descriptors for the edges that cross
    /// the area boundary. If no node is marked, it falls back to the Area property.
    /// </summary>
    private RectD? CollectAreaElements(LayoutGraph layoutGraph, IMapper<Node, bool> nodeIsAreaMapper, ILayoutAlgorithm layoutAlgorithm)
    {
      YList<Node> list = new YList<Node>();
      HashSet<Node> set = new HashSet<Node>();
      foreach (Node node in layoutGraph.Nodes)
      {
        if (nodeIsAreaMapper[node])
        {
          list.Add(node);
          set.Add(node);
        }
      }
      if (list.tRP == 0)
      {
        return Area;
      }

      LayoutGraphGrouping layoutGraphGrouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
      // In grouped graphs, descendants of marked groups join the set. Every group between an area
      // node and areaGroupNode also joins, with all its descendants. As a result the hidden part
      // is made of whole groups up to the area group.
      if (!GraphPathHelpers.IsFlat(layoutGraph))
      {
        YList<Node> addedNodes = new YList<Node>();
        bool hasTopLevelNode = false;
        foreach (Node areaNode in list)
        {
          if (layoutGraphGrouping.GetParent(areaNode) == layoutGraphGrouping.Root)
          {
            hasTopLevelNode = true;
          }
          if (layoutGraphGrouping.HasChildren(areaNode))
          {
            foreach (Node descendant in layoutGraphGrouping.GetDescendants(areaNode))
            {
              if (set.Add(descendant))
              {
                addedNodes.Add(descendant);
              }
            }
          }
        }
        list.Splice(addedNodes);
        // If any marked node sits directly under the root, the area group is the root, which is
        // stored as null further down.
        if (hasTopLevelNode)
        {
          areaGroupNode = layoutGraphGrouping.Root;
        }
        else
        {
          areaGroupNode = GetNearestCommonAncestor(list, layoutGraphGrouping);
        }
        foreach (Node areaNode in list)
        {
          Node parent = layoutGraphGrouping.GetParent(areaNode);
          while ((object)parent != (object)areaGroupNode)
          {
            if (set.Add(parent))
            {
              addedNodes.Add(parent);
            }
            foreach (Node descendant in layoutGraphGrouping.GetDescendants(parent))
            {
              if (set.Add(descendant))
              {
                addedNodes.Add(descendant);
              }
            }
            parent = layoutGraphGrouping.GetParent(parent);
          }
        }
        list.Splice(addedNodes);
        if (layoutGraphGrouping.Root == areaGroupNode)
        {
          areaGroupNode = null;
        }
      }

      // The edges set keeps an edge that is seen from both of its area endpoints from being
      // counted twice. An edge is inner when its opposite end is also in the set, and crossing
      // otherwise.
      ownRouteEdgesDescriptors = new List<EdgeEndRoutingData>();
      ISet<Edge> edges = new HashSet<Edge>();
      YList<Edge> innerEdges = new YList<Edge>();
      YList<Edge> crossingEdges = new YList<Edge>();
      foreach (Node areaNode in list)
      {
        foreach (Edge edge in areaNode.Edges)
        {
          if (edges.Add(edge))
          {
            if (set.Contains(edge.Opposite(areaNode)))
            {
              innerEdges.Add(edge);
            }
            else
            {
              crossingEdges.Add(edge);
            }
          }
        }
      }
      areaEdgesSourceGroupNodes = null;
      IMapper<Edge, IEnumerable<PointD>> originalPaths = layoutGraph.Context.GetItemData(ExpandedNodeOriginalEdgePathDataKey);
      // For an expanded node, each crossing edge is reattached from its area endpoint to
      // expandedNodeGroup, and the original endpoint is recorded. When
      // ExpandedNodeOriginalEdgePathDataKey provides a path, that path is restored.
      if (expandedNode != null)
      {
        expandedNodeGroup = layoutGraphGrouping.GetParent(expandedNode);
        bool useDefaultGroupNodePadding;
        foreach (Edge crossingEdge in crossingEdges)
        {
          IEnumerable<PointD> originalPath = originalPaths != null ? originalPaths[crossingEdge] : null;
          if (areaEdgesSourceGroupNodes == null)
          {
            areaEdgesSourceGroupNodes = zaldaNia.Utils.Mappers.CreateMapper<Edge, Node>();
          }
          if (set.Contains(crossingEdge.Source))
          {
            areaEdgesSourceGroupNodes[crossingEdge] = crossingEdge.Source;
            layoutGraph.ChangeEdge(crossingEdge, expandedNodeGroup, crossingEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
          }
          else
          {
            areaEdgesSourceGroupNodes[crossingEdge] = crossingEdge.Target;
            layoutGraph.ChangeEdge(crossingEdge, crossingEdge.Source, expandedNodeGroup, null, RelativePosition.After, null, RelativePosition.After);
          }
          if (originalPath != null)
          {
            GraphPathHelpers.SetPathPoints(crossingEdge, System.Linq.Enumerable.ToArray(originalPath));
          }
        }
        originalGroupPadding = layoutGraph.Context.GetItemData(LayoutKeys.GroupNodePaddingDataKey);
        // The non-short-circuit & evaluates both operands, so the assignment on the right runs
        // even when the padding mapper is null.
        if ((originalGroupPadding != null) & (useDefaultGroupNodePadding = layoutAlgorithm is ClearAreaAlgorithm))
        {
          // Installs GetGroupPadding, which gives expandedNodeGroup empty padding and every other
          // node its original padding.
          layoutGraph.Context.AddItemData(LayoutKeys.GroupNodePaddingDataKey, new DataGetter<Node, InsetsD?>(GetGroupPadding), (DataSetter<Node, InsetsD?>) null);
          reGroupPaddingNeeded = true;
        }
        Area = ClearAreaAlgorithm.GetBoundsWithLabels(expandedNode, layoutGraph, oWCF());
      }
      else
      {
        // Only inner edges shape the outline, because crossing edges are rerouted after the area
        // is unhidden.
        AreaOutline = CreateAreaOutline(layoutGraph, list, innerEdges);
      }
      // Keeps the first non-dynamic cell descriptor among the area nodes, in list order.
      if (grid != null)
      {
        IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = layoutGraph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
        foreach (Node areaNode in list)
        {
          LayoutGrid.CellDescriptor cellDescriptor = cellDescriptors[areaNode];
          if (cellDescriptor != null && !cellDescriptor.IsDynamic)
          {
            areaCellDescriptor = cellDescriptor;
            break;
          }
        }
      }
      areaHider = new LayoutGraphHider(layoutGraph);
      areaHider.HideNodes(list);
      // The router has to exist here because creating the descriptors uses it before zWCA's own
      // EnsureRouter call, which then reuses it.
      EnsureRouter(layoutGraph);
      foreach (Edge crossingEdge in crossingEdges)
      {
        EdgeEndRoutingData descriptor = router.CreateExtendedEdge(crossingEdge);
        // By default both ends keep their current port candidate. For an edge reattached to
        // expandedNodeGroup, the end away from the group is left free. The group end is freed as
        // well when the original endpoint was the expanded node and an original path was supplied.
        if (FixPorts)
        {
          bool fixSourcePort = true;
          bool fixTargetPort = true;
          if (areaEdgesSourceGroupNodes != null)
          {
            Node originalNode = areaEdgesSourceGroupNodes[crossingEdge];
            if (originalNode != null)
            {
              if ((object)crossingEdge.Source == (object)expandedNodeGroup)
              {
                fixTargetPort = false;
                if ((object)originalNode == (object)expandedNode && originalPaths != null && originalPaths[crossingEdge] != null)
                {
                  fixSourcePort = false;
                }
              }
              else if ((object)crossingEdge.Target == (object)expandedNodeGroup)
              {
                fixSourcePort = false;
                if ((object)originalNode == (object)expandedNode && originalPaths != null && originalPaths[crossingEdge] != null)
                {
                  fixTargetPort = false;
                }
              }
            }
          }
          if (fixSourcePort)
          {
            descriptor.SetSourcePortCandidateOverride(router.GetPortCandidate(crossingEdge, true));
          }
          if (fixTargetPort)
          {
            descriptor.SetTargetPortCandidateOverride(router.GetPortCandidate(crossingEdge, false));
          }
        }
        ownRouteEdgesDescriptors.Add(descriptor);
      }
      return Area;
    }

    /// <summary>
    /// Returns the first marked node in node order, or null when there is no mapper or no node is
    /// marked.
    /// </summary>
    private static Node FindExpandedNode(LayoutGraph layoutGraph)
    {
      IMapper<Node, bool> data = layoutGraph.Context.GetItemData(ClearAreaLayout.ExpandedNodeDataKey);
      if (data != null)
      {
        foreach (Node node in layoutGraph.Nodes)
        {
          if (data[node])
          {
            return node;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// All entries share one descriptor, so the expanded node and, for a group, all of its
    /// descendants end up in the same temporary group.
    /// </summary>
    private IMapper<Node, TemporaryGroupDescriptor> CreateTemporaryGroupDescriptors(LayoutGraph layoutGraph)
    {
      IMapper<Node, TemporaryGroupDescriptor> m = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, TemporaryGroupDescriptor>();
      TemporaryGroupDescriptor value = new TemporaryGroupDescriptor(null, null);
      m[expandedNode] = value;
      if (layoutGraph.IsGroupNode(expandedNode))
      {
        foreach (Node item in LayoutGraphGrouping.CreateReadOnlyView(layoutGraph).GetDescendants(expandedNode))
        {
          m[item] = value;
        }
      }
      return m;
    }

    internal LayoutAbortController yWCo()
    {
      return layoutCanceler;
    }

    /// <summary>
    /// Global and both PreserveShapes variants map directly to ClearAreaAlgorithm. The local
    /// variants use LocalClearAreaStrategy unless a grid and area nodes are present; any other
    /// value throws.
    /// </summary>
    private ILayoutAlgorithm CreateStrategy(LayoutGraph layoutGraph)
    {
      var strategy = this.ClearAreaStrategy;
      if (strategy == ClearAreaStrategy.Global || strategy == ClearAreaStrategy.PreserveShapes
          || strategy == ClearAreaStrategy.PreserveShapesUniform)
      {
        return new ClearAreaAlgorithm(this, strategy);
      }
      if (strategy == ClearAreaStrategy.LocalIndividual || strategy == ClearAreaStrategy.LocalUniform)
      {
        if (grid != null && layoutGraph.Context.GetItemData(AreaNodesDataKey) != null)
        {
          //use adjusted strategy for interactive use on a uniform grid
          return new ClearAreaAlgorithm(this, ClearAreaStrategy.PreserveShapes);
        }

        return new LocalClearAreaStrategy(this);
      }
      throw new InvalidOperationException("Unknown strategy.");
    }

    internal Node fWCQ()
    {
      return areaGroupNode;
    }

    internal LayoutGrid.CellDescriptor EWCi()
    {
      return areaCellDescriptor;
    }

    internal void zWCS(Node node)
    {
      areaGroupNode = node;
    }

    internal PartialEdgeRerouter GetRouter()
    {
      return router;
    }

    /// <summary>
    /// Creates the router only once per run, so the calls from CollectAreaElements and from zWCA
    /// share one instance until zWCA releases it.
    /// </summary>
    private void EnsureRouter(LayoutGraph layoutGraph)
    {
      if (router == null)
      {
        this.router = new PartialEdgeRerouter(layoutGraph, this, edgeRouter);
      }
    }

    /// <summary>
    /// Gets the remaining time the algorithm has left before it should stop due to the <see cref="StopDuration"/> setting.
    /// </summary>
    /// <returns>The time left, zero if the layout was aborted or the duration has expired,
    /// or <see cref="System.TimeSpan.MaxValue"/> if no stop duration is set.</returns>
    internal TimeSpan QWCw()
    {
      // For example, a 5 second duration with 2 seconds elapsed leaves 3 seconds; with 7 seconds
      // elapsed the negative rest is clamped to zero.
      if (layoutCanceler != null && layoutCanceler.Check())
      {
        return TimeSpan.Zero;
      }

      if (StopDuration == TimeSpan.MaxValue)
      {
        return TimeSpan.MaxValue;
      }

      TimeSpan endTime = StopDuration - TimeLimitClock.Elapsed(startTime);
      return TimeSpan.Zero <= endTime ? endTime : TimeSpan.Zero;
    }

    internal bool PWCJ()
    {
      return QWCw() > TimeSpan.Zero;
    }

    internal LayoutOrientation hWCT()
    {
      return actualLayoutOrientation;
    }

    /// <summary>
    /// Casts the resolved orientation by its underlying value, and DWCb switches on the result.
    /// </summary>
    internal PartialLayoutOrientation QWCv()
    {
      return (PartialLayoutOrientation) actualLayoutOrientation;
    }

    /// <summary>
    /// Resolves AutoDetect from the graph's main edge direction, mapping the four recognized
    /// directions to BottomToTop, LeftToRight, RightToLeft and TopToBottom. An unrecognized
    /// direction yields ~TopToBottom, which is none of the four. Other values are cast by their
    /// underlying value.
    /// </summary>
    internal static LayoutOrientation TWCU(
      LayoutGraph pLayoutGraph, PartialLayoutOrientation layoutOrientation)
    {
      if (layoutOrientation == PartialLayoutOrientation.AutoDetect)
      {
        EdgeDirection detected = LayoutGraphUtil.GetMainEdgeDirection(pLayoutGraph, null);
        if (detected == EdgeDirection.xOa)
        {
          return zaldaNia.Layout.LayoutOrientation.BottomToTop;
        }
        if (detected == EdgeDirection.GOq)
        {
          return zaldaNia.Layout.LayoutOrientation.LeftToRight;
        }
        if (detected == EdgeDirection.mOc)
        {
          return zaldaNia.Layout.LayoutOrientation.RightToLeft;
        }
        if (detected == EdgeDirection.jOb)
        {
          return zaldaNia.Layout.LayoutOrientation.TopToBottom;
        }
        return ~zaldaNia.Layout.LayoutOrientation.TopToBottom;
      }
      return (LayoutOrientation) layoutOrientation;
    }

    /// <summary>
    /// Group-crossing edges are rerouted only on a layout grid, for routing styles other than
    /// StraightLine and Organic, and for strategies other than the two local ones.
    /// </summary>
    private bool ShouldRerouteCrossingEdges(LayoutGraph graph)
    {
      return GraphPathHelpers.HasLayoutGrid(graph) && edgeRoutingStyle != RoutingStyle.StraightLine
          && edgeRoutingStyle != RoutingStyle.Organic
          && ClearAreaStrategy != ClearAreaStrategy.LocalIndividual
          && ClearAreaStrategy != ClearAreaStrategy.LocalUniform;
    }

    /// <summary>
    /// Collects group bounds and the axis-parallel segments of octilinear edges as plane items. A
    /// sweep then reports overlapping pairs, and each edge with a segment crossing a group that
    /// contains neither of its end nodes is returned once.
    /// </summary>
    private static YList<Edge> FindEdgesCrossingGroups(LayoutGraph layoutGraph)
    {
      YList<IPlaneObject> planeObjectsOverlappingAnyInteriorPath = new YList<IPlaneObject>();
      YList<Edge> nodesEdges;
      HashSet<Edge> edges;
      foreach (Node node in layoutGraph.Nodes)
      {
        if (layoutGraph.IsGroupNode(node))
        {
          planeObjectsOverlappingAnyInteriorPath.Add(new PlaneItem(node.Layout.Bounds));
        }
      }
      foreach (Edge edge in layoutGraph.Edges)
      {
        if (ClearAreaAlgorithm.IsOctilinear(edge, layoutGraph))
        {
          RectD sourceBounds = edge.Source.Layout.Bounds;
          RectD targetBounds = edge.Target.Layout.Bounds;
          foreach (LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
          {
            if (ClearAreaAlgorithm.IsOrthogonal(segment))
            {
              planeObjectsOverlappingAnyInteriorPath.Add(new PlaneItem(segment, edge, sourceBounds, targetBounds));
            }
          }
        }
      }
      nodesEdges = new YList<Edge>();
      edges = new HashSet<Edge>();
      OverlapSweep.ReportOverlaps(planeObjectsOverlappingAnyInteriorPath, new IntersectionCollector(edges, nodesEdges));
      return nodesEdges;
    }

    /// <summary>
    /// Without a layout grid the strategy runs directly. With a grid, the area group and all of its
    /// ancestors are marked, and FixGroupContentStage affects every unmarked node while the
    /// strategy runs inside the wrapping stages. Afterward, edges crossing the area may be rerouted
    /// and labels placed, and the previous affected-nodes mapper is restored.
    /// </summary>
    private void ApplyStrategy(LayoutGraph layoutGraph, ILayoutAlgorithm strategy)
    {
      if (!GraphPathHelpers.HasLayoutGrid(layoutGraph))
      {
        strategy.ApplyLayout(layoutGraph);
        return;
      }
      AreaGroupMarker nodeIsGroupMapper = new AreaGroupMarker();
      nodeIsGroupMapper.areaGroups = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
      // With a grid and a local strategy the area group is dropped, so no group is marked and
      // FixGroupContentStage affects every node.
      if (grid != null && areaGroupNode != null && strategy is LocalClearAreaStrategy)
      {
        areaGroupNode = null;
      }
      if (areaGroupNode != null)
      {
        for (Node node = areaGroupNode; node != null; node = layoutGraph.GetParent(node))
        {
          nodeIsGroupMapper.areaGroups[node] = true;
        }
      }
      IMapper<Node, bool> prevFixedNodesMapper = layoutGraph.Context.GetItemData(FixGroupContentStage.AffectedNodesDataKey);
      layoutGraph.Context.AddItemData(FixGroupContentStage.AffectedNodesDataKey, new DataGetter<Node, bool>(nodeIsGroupMapper.IsNotAreaGroup), (DataSetter<Node, bool>) null);
      IMapper<Edge, x2Wg.N5qb> helperOrientationMapper = zaldaNia.Utils.Mappers.CreateEdgeMapper<x2Wg.N5qb>();
      c2WN portSideEnsurer = new c2WN(strategy, router, helperOrientationMapper);
      new x2Wg(new FixGroupContentStage(new ClearAreaLayout.o5tA(portSideEnsurer, helperOrientationMapper)), router, helperOrientationMapper, portSideEnsurer)
          .ApplyLayout(layoutGraph);
      // Only the local strategy reroutes here. Each edge is added once, at its first segment that
      // intersects the area, and routing is restricted by the resolved orientation.
      if (ConsiderEdges && strategy is LocalClearAreaStrategy)
      {
        RectD? area = Area;
        List<EdgeEndRoutingData> descriptors = new List<EdgeEndRoutingData>();
        foreach (Edge e in layoutGraph.Edges)
        {
          foreach (LineSegment segment in GraphPathHelpers.GetPathSegments(e))
          {
            if (segment.Intersects(area.Value))
            {
              descriptors.Add(router.GetExtendedEdgeInfo(e));
              break;
            }
          }
        }
        router.RouteEdges(descriptors, this, Area, DWCb(QWCv()));
      }
      if (xWCV())
      {
        jWCa(layoutGraph, nodeIsGroupMapper.areaGroups, Area);
      }
      if (prevFixedNodesMapper != null)
      {
        layoutGraph.Context.AddItemData(FixGroupContentStage.AffectedNodesDataKey, prevFixedNodesMapper);
        return;
      }
      layoutGraph.Context.Remove(FixGroupContentStage.AffectedNodesDataKey);
    }

    /// <summary>
    /// Vertical orientations restrict paths to vertical monotonic routes, horizontal ones to
    /// horizontal routes, and everything else, including AutoDetect, gets no restriction.
    /// </summary>
    internal static MonotonicPathRestrictions DWCb(PartialLayoutOrientation orientation)
    {
      switch (orientation)
      {
        case PartialLayoutOrientation.TopToBottom:
        case PartialLayoutOrientation.BottomToTop:
          return MonotonicPathRestrictions.Vertical;
        case PartialLayoutOrientation.LeftToRight:
        case PartialLayoutOrientation.RightToLeft:
          return MonotonicPathRestrictions.Horizontal;
        default:
          return MonotonicPathRestrictions.None;
      }
    }

    /// <summary>
    /// Places the labels of the edges that cross the boundaries of groups that are not marked in the given mapper.
    /// </summary>
    /// <param name="pLayoutGraph"></param>
    /// <param name="nodeIsGroupMapper"></param>
    /// <param name="bounds">nullable. some strategies do not provide bounds</param>
    internal static void jWCa(LayoutGraph pLayoutGraph, IMapper<Node, bool> nodeIsGroupMapper, RectD? bounds)
    {
      // Selects the labels of edges whose end nodes have different parents, where at least one
      // parent is unmarked and the nearest common ancestor is null or marked. When bounds are
      // given, a temporary node covering them exists only while those labels are placed.
      LayoutGraphGrouping graphGrouping = LayoutGraphGrouping.CreateReadOnlyView(pLayoutGraph);
      HashSet<EdgeLabel> edgeLabels = new HashSet<EdgeLabel>();
      foreach (Edge edge in pLayoutGraph.Edges)
      {
        Node parent = graphGrouping.GetParent(edge.Source);
        Node parent2 = graphGrouping.GetParent(edge.Target);
        if ((object)parent != (object)parent2 && ((parent != null && !nodeIsGroupMapper[parent]) || (parent2 != null && !nodeIsGroupMapper[parent2])))
        {
          Node nearestCommonAncestor = graphGrouping.GetNearestCommonAncestor(parent, parent2);
          if (nearestCommonAncestor == null || nodeIsGroupMapper[nearestCommonAncestor])
          {
            foreach (EdgeLabel label in edge.Labels)
            {
              edgeLabels.Add(label);
            }
          }
        }
      }
      if (W3.CollectionUtil.IsNullOrEmpty(edgeLabels))
      {
        return;
      }

      Node nodeForMovingLabels = null;
      if (bounds.HasValue)
      {
        nodeForMovingLabels = pLayoutGraph.CreateNode();
        nodeForMovingLabels.Layout.Bounds = bounds.Value;
      }
      PartialEdgeRerouter.PlaceEdgeLabels(pLayoutGraph, edgeLabels);
      if (nodeForMovingLabels != null)
      {
        pLayoutGraph.Remove(nodeForMovingLabels);
      }
    }

    /// <summary>
    /// Runs only if no area group is set yet and the graph has a layout grid. It takes the first
    /// node that is marked in AreaGroupNodeDataKey and is a group node.
    /// </summary>
    private void FindAreaGroupNode(LayoutGraph layoutGraph)
    {
      if (areaGroupNode != null)
      {
        return;
      }
      if (!GraphPathHelpers.HasLayoutGrid(layoutGraph))
      {
        return;
      }
      IMapper<Node, bool> data = layoutGraph.Context.GetItemData(ClearAreaLayout.AreaGroupNodeDataKey);
      if (data == null)
      {
        return;
      }

      foreach (Node node in layoutGraph.Nodes)
      {
        if (data[node] && layoutGraph.IsGroupNode(node))
        {
          areaGroupNode = node;
          return;
        }
      }
    }

    /// <summary>
    /// Returns the minimum common ancestor for the given collection of nodes. 
    /// </summary>
    /// <remarks>
    /// A root node will be returned if used on a flat graph
    /// </remarks>
    /// <param name="nodes">a collection of nodes</param>
    /// <param name="pGrouping">The grouping</param>
    /// <returns>The minimum common ancestor 
    /// <br/>
    /// For an empty list, it returns null
    /// </returns>
    private static Node GetNearestCommonAncestor(YList<Node> nodes, LayoutGraphGrouping pGrouping)
    {
      // Numbers the first node's ancestor chain 1, 2, 3 and so on, with unseen nodes reading as 0.
      // The candidate starts as that node's parent, and each later node walks upward until it
      // meets a numbered node, which replaces the candidate if its number is higher. Example: for
      // chain A 1, G1 2, G2 3 and root 4, the candidate is G1; for node B under G2, the walk
      // reaches G2 with 3, above 2, so G2 becomes the candidate.
      if (nodes.Count == 0)
      {
        return null;
      }
      Node root = pGrouping.Root;
      IMapper<Node, int> s = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
      ICursor<Node> cursor = nodes.GetCursor();
      Node node = cursor.Current;
      if ((object)node == (object)root)
      {
        return root;
      }
      int num = 1;
      while ((object)node != (object)root)
      {
        s[node] = num++;
        node = pGrouping.GetParent(node);
      }
      if (node != null)
      {
        s[node] = num;
      }
      Node ancestor = pGrouping.GetParent(cursor.Current);
      cursor.Next();
      while ((object)ancestor != (object)root && cursor.Ok)
      {
        node = cursor.Current;
        if ((object)node == (object)root)
        {
          return root;
        }
        if (s[node] >= s[ancestor])
        {
          ancestor = pGrouping.GetParent(node);
        }
        else
        {
          while (s[node] == 0)
          {
            s[node] = 1;
            node = pGrouping.GetParent(node);
          }
          if (s[node] != 1 && s[node] > s[ancestor])
          {
            ancestor = node;
          }
        }
        cursor.Next();
      }
      return ancestor;
    }

    /// <summary>
    /// Adapter that lets zWCA take part in stage chains as an ILayoutAlgorithm.
    /// </summary>
    private sealed class CoreLayout : ILayoutAlgorithm
    {
      private readonly ClearAreaLayout layout;

      public void ApplyLayout(LayoutGraph graph)
      {
        layout.zWCA(graph);
      }

      internal CoreLayout(ClearAreaLayout layout)
      {
        this.layout = layout;
      }
    }

    /// <summary>
    /// The shared seenEdges set keeps each edge from being added more than once, however many
    /// groups it crosses.
    /// </summary>
    private sealed class IntersectionCollector : OverlapSweep.IOverlapHandler
    {
      private readonly ISet<Edge> seenEdges;
      private readonly YList<Edge> result;

      public IntersectionCollector(ISet<Edge> seenEdges, YList<Edge> result)
      {
        this.seenEdges = seenEdges;
        this.result = result;
      }

      public void OnOverlap(object firstItem, object secondItem)
      {
        PlaneItem first = (PlaneItem)firstItem;
        PlaneItem second = (PlaneItem)secondItem;
        if (PlaneItem.IsRelevantIntersection(first, second))
        {
          // Exactly one of the two items is a segment here, and the edge is taken from that one.
          Edge e = first.IsSegment() ? first.segmentEdge : second.segmentEdge;
          if (seenEdges.Add(e))
          {
            result.Add(e);
          }
        }
      }
    }

    /// <summary>
    /// Either a group's bounds, where segmentEdge is null, or one edge segment together with the
    /// bounds of the edge's source and target nodes.
    /// </summary>
    private sealed class PlaneItem : IPlaneObject
    {
      private readonly RectD sourceBounds;
      private readonly RectD targetBounds;
      internal readonly Edge segmentEdge;
      private readonly RectD bounds;

      internal PlaneItem(RectD bounds)
      {
        this.bounds = bounds;
      }

      internal PlaneItem(LineSegment segment, Edge edge, RectD sourceBounds, RectD targetBounds)
      {
        bounds = segment.Bounds;
        this.sourceBounds = sourceBounds;
        this.targetBounds = targetBounds;
        segmentEdge = edge;
      }

      public RectD Bounds
      {
        get { return bounds; }
      }

      internal bool IsSegment()
      {
        return segmentEdge != null;
      }

      /// <summary>
      /// A pair counts only when exactly one item is a segment and the group's bounds overlap
      /// neither end node's bounds. For example, a segment leaving a node that sits inside the
      /// group is ignored.
      /// </summary>
      internal static bool IsRelevantIntersection(PlaneItem a, PlaneItem b)
      {
        if (a == b || a.IsSegment() == b.IsSegment())
        {
          return false;
        }
        PlaneItem group = a.IsSegment() ? b : a;
        PlaneItem segment = a.IsSegment() ? a : b;
        return !RectangleOps.Overlaps(group.Bounds, segment.sourceBounds) && !RectangleOps.Overlaps(group.Bounds, segment.targetBounds);
      }
    }

    /// <summary>
    /// After the core layout, for each edge with info, a bend is inserted at the port when the end
    /// segment runs parallel to the node side holding the port. This happens at the source when
    /// r5qt is set and at the target when I5qq is set.
    /// </summary>
    internal class o5tA : LayoutStageBase
    {
      private readonly IMapper<Edge, x2Wg.N5qb> edgeInfos;

      internal o5tA(ILayoutAlgorithm coreLayout, IMapper<Edge, x2Wg.N5qb> edgeInfos)
          : base(coreLayout)
      {
        this.edgeInfos = edgeInfos;
      }

      protected override void ApplyLayoutImpl(LayoutGraph graph)
      {
        ApplyCoreLayout(graph);
        foreach (Edge edge in graph.Edges)
        {
          x2Wg.N5qb info = edgeInfos[edge];
          if (info != null)
          {
            if (info.r5qt != null)
            {
              LineSegment firstSegment = GraphPathHelpers.GetFirstSegment(edge);
              if ((firstSegment.IsHorizontal(1E-08) && IsOnTopOrBottomSide(edge, true)) || (firstSegment.IsVertical(1E-08) && IsOnLeftOrRightSide(edge, true)))
              {
                PointD sourcePortLocation = edge.SourcePortLocation;
                GraphPathHelpers.AddFirstBend(edge, sourcePortLocation.X, sourcePortLocation.Y);
              }
            }
            if (info.I5qq != null)
            {
              LineSegment lastSegment = GraphPathHelpers.GetLastSegment(edge);
              if ((lastSegment.IsHorizontal(1E-08) && IsOnTopOrBottomSide(edge, false)) || (lastSegment.IsVertical(1E-08) && IsOnLeftOrRightSide(edge, false)))
              {
                PointD targetPortLocation = edge.TargetPortLocation;
                edge.AddBend(targetPortLocation.X, targetPortLocation.Y, null, RelativePosition.After);
              }
            }
          }
        }
      }

      /// <summary>
      /// Inclusive test: the port lies within the node's horizontal extent and at or beyond its top
      /// or bottom edge.
      /// </summary>
      private static bool IsOnTopOrBottomSide(Edge edge, bool atSource)
      {
        RectD bounds = (atSource ? edge.Source : edge.Target).Layout.Bounds;
        PointD p = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
        return p.X >= bounds.X && p.X <= bounds.X + bounds.Width && ((p.Y <= bounds.Y) || (p.Y >= bounds.Y + bounds.Height));
      }

      /// <summary>
      /// Inclusive test: the port lies within the node's vertical extent and at or beyond its left
      /// or right edge.
      /// </summary>
      private static bool IsOnLeftOrRightSide(Edge edge, bool atSource)
      {
        RectD bounds = (atSource ? edge.Source : edge.Target).Layout.Bounds;
        PointD p = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
        return p.Y >= bounds.Y && p.Y <= bounds.Y + bounds.Height && ((p.X >= bounds.X + bounds.Width) || (p.X <= bounds.X));
      }
    }

    /// <summary>
    /// Unmapped nodes read as false, so IsNotAreaGroup reports them as affected.
    /// </summary>
    private sealed class AreaGroupMarker
    {
      public IMapper<Node, bool> areaGroups;

      internal bool IsNotAreaGroup(Node node)
      {
        return !areaGroups[node];
      }
    }

    private bool IsExpandedNode(Node node)
    {
      return (object)node == (object)expandedNode;
    }

    /// <summary>
    /// Returns empty insets for expandedNodeGroup so that the reinserted expanded node fills it,
    /// and the original mapper's value for every other node.
    /// </summary>
    private InsetsD? GetGroupPadding(Node node)
    {
      if ((object)node != (object)expandedNodeGroup)
      {
        return originalGroupPadding[node];
      }
      return InsetsD.Empty;
    }

  }
}
