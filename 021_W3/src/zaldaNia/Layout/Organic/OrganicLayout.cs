/*
 * Runs an organic, force-directed layout on a LayoutGraph as a stack of layout stages wrapped
 * around one core pass. ApplyLayout builds a scope object, records an anchor node and group
 * offsets, and can replace the grouping with one group node per cluster. It then configures
 * component layout and labeling and runs the stage stack with ApplyLayoutCore as the innermost
 * layout, undoing its temporary changes through a restore token in a finally block.
 * ApplyLayoutCore picks between extended mode, a constraint force layout and a substructure core,
 * enlarges nodes for labels and margins, removes overlaps, snaps to a grid and then restores sizes
 * and context data. The nested group bounds calculators are chained so that fixed groups do not
 * shrink, empty groups get a minimum size and fixed-content groups are rebuilt from recorded
 * offsets. Many fields hold state of the current run that these steps share, so one run must
 * finish before another starts on the same instance.
 */
namespace zaldaNia.Layout.Organic
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Grouping;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Labeling;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Router;
  using zaldaNia.Layout;

  /// <summary>
  /// Settings live in the fields with initializers and the public properties; the fields from
  /// startTime and structureInfo downward hold state that only lives for one run and is set and
  /// cleared by the private helpers in a fixed order.
  /// </summary>
  public class OrganicLayout : ILayoutAlgorithm
  {
    /// <summary>
    /// Public keys under which callers attach per-item data to graph.Context; the run reads them
    /// back, for example MinimumEdgeLengthDataKey and EdgeOrientationDataKey in UseExtendedMode,
    /// ClusterIdDataKey in ApplyLayout and OverlappingNodesDataKey in GetNonOverlappingNodes.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<double?> EdgeOrientationDataKey = W3.bXdP.wXg8;
    [NotNull]
    public static readonly NodeDataKey<double> ZCoordinateResultDataKey = W3.bXdP.nXgT;
    [NotNull]
    public static readonly NodeDataKey<double> NodeInertiaDataKey = W3.bXdP.sXgo;
    [NotNull]
    public static readonly NodeDataKey<double> NodeStressDataKey = W3.bXdP.PXgG;
    [NotNull]
    public static readonly EdgeDataKey<double> MinimumEdgeLengthDataKey = W3.bXdP.VXgr;
    [NotNull]
    public static readonly NodeDataKey<bool> OverlappingNodesDataKey = W3.bXdP.sXgi;
    [NotNull]
    public static readonly EdgeDataKey<object> SubstructureSourceGroupIdDataKey = W3.bXdP.fXgj;
    [NotNull]
    public static readonly EdgeDataKey<object> SubstructureTargetGroupIdDataKey = W3.bXdP.eXgw;
    [NotNull]
    public static readonly NodeDataKey<object> ClusterIdDataKey = W3.bXdP.VXgM;
    [NotNull]
    public static readonly NodeDataKey<GroupNodeHandlingPolicy> GroupNodeHandlingPolicyDataKey = W3.bXdP.CXgO;
    [NotNull]
    public static readonly EdgeDataKey<double?> PreferredEdgeLengthDataKey = W3.bXdP.vXgS;
    [NotNull]
    public static readonly NodeDataKey<OrganicScope> ScopeDataKey = W3.bXdP.fXgD;
    [NotNull]
    internal static readonly NodeDataKey<W3.ConstraintNode> Kgev = W3.bXdP.TXgQ;
    /// <summary>
    /// When a value is stored under this key, UseExtendedMode returns it directly and skips every
    /// other check.
    /// </summary>
    internal static readonly ValueDataKey<bool> xgM7 = W3.bXdP.qXgx;
    /// <summary>
    /// ClusterGrouping publishes the marks of its cluster nodes under this key while the layout
    /// runs.
    /// </summary>
    internal static readonly NodeDataKey<bool> egMx = W3.bXdP.iXge;
    /// <summary>
    /// Temporarily puts affected nodes into one new group node per cluster. hy5w computes the
    /// clusters and installs the new hierarchy, and ry5T removes the cluster nodes and brings back
    /// the old one. The two must run in that order on the same graph, which ApplyLayout ensures by
    /// registering ry5T as a restore action right after calling hy5w.
    /// </summary>
    internal sealed class ClusterGrouping
    {
      private readonly LayoutGraph graph;
      private readonly ClusteringPolicy policy;
      private readonly double qualityTimeRatio;
      
      /// <summary>
      /// One node per cluster id, where the array index is the id; created at the end of hy5w and
      /// removed in ry5T.
      /// </summary>
      private Node[] clusterNodes;
      private IMapper<Node, bool> clusterNodeMarks;
      /// <summary>
      /// Token returned by ReplaceGrouping; calling Restore on it reinstates the hierarchy that
      /// held before hy5w.
      /// </summary>
      private LayoutGraphGrouping replacedGrouping;
      
      internal ClusterGrouping(OrganicLayout layout, LayoutGraph graph)
      {
        this.graph = graph;
        policy = layout.ClusteringPolicy;
        qualityTimeRatio = layout.qualityTimeRatio;
      }
      
      /// <summary>
      /// The per-node mappers below are filled before any edge or node is added, so later steps can
      /// read the original parent and group flag of each node even after the hierarchy is replaced.
      /// </summary>
      public void hy5w(W3.OrganicScopeData scope)
      {
        // Only nodes the scope lays out are moved into cluster groups later; all other nodes keep
        // their parent.
        YList<Node> affectedNodes = new YList<Node>();
        YList<Node> topLevelGroups = new YList<Node>();
        IMapper<Node, bool> isGroup = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
        IMapper<Node, int> clusterIds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
        IMapper<Node, Node> parents = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Node>();
        LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
        zaldaNia.Layout.Partial.GroupBoundaryEdges groupEdges = new zaldaNia.Layout.Partial.GroupBoundaryEdges(grouping);
        foreach (Node node in graph.Nodes)
        {
          // -1 means no cluster; a node keeps it unless AssignClusterIds or a clustering algorithm
          // writes a real id.
          clusterIds[node] = -1;
          if (scope.IsLaidOut(node))
          {
            affectedNodes.Add(node);
          }
          isGroup[node] = grouping.IsGroupNode(node);
          parents[node] = grouping.GetParent(node);
          // Only groups directly under the root are collapsed for clustering; nested groups vanish
          // with the descendants of their top-level ancestor.
          if (grouping.IsGroupNode(node) && ReferenceEquals(grouping.GetParent(node), grouping.Root))
          {
            topLevelGroups.Add(node);
          }
        }
        // Edges that cross a top-level group's boundary get proxy edges that end at the group
        // itself, so after its descendants are hidden the group still carries their connections
        // while clustering runs.
        YList<Edge> temporaryEdges = new YList<Edge>();
        foreach (Node group in topLevelGroups)
        {
          foreach (Edge edge in groupEdges.GetIncomingEdges(group))
          {
            // An edge that already ends at the group needs no proxy; for any other edge a proxy is
            // created from the same source to the group.
            if (!ReferenceEquals(edge.Target, group))
            {
              temporaryEdges.Add(graph.CreateEdge(edge.Source, group));
            }
          }
        }
        // A second view is taken after the incoming proxies exist, and the outgoing pass works on
        // it.
        LayoutGraphGrouping currentGrouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
        zaldaNia.Layout.Partial.GroupBoundaryEdges currentGroupEdges = new zaldaNia.Layout.Partial.GroupBoundaryEdges(currentGrouping);
        foreach (Node group in topLevelGroups)
        {
          foreach (Edge edge in currentGroupEdges.GetOutgoingEdges(group))
          {
            if (!ReferenceEquals(edge.Source, group))
            {
              temporaryEdges.Add(graph.CreateEdge(group, edge.Target));
            }
          }
        }
        // Hiding every descendant of the top-level groups leaves each of those groups as a single
        // node for the clustering step.
        LayoutGraphHider hider = new LayoutGraphHider(graph);
        foreach (Node group in topLevelGroups)
        {
          hider.HideNodes(currentGrouping.GetDescendants(group));
        }
        // Self-loops and multi-edges are hidden as well, including any duplicates the proxy edges
        // just created.
        hider.HideEdges(graph.Edges.Where(obj => obj.SelfLoop));
        hider.HideMultiEdges();
        // Returns -1 only when no ClusterIdDataKey data is present; then the clustering policy
        // selects an algorithm that fills clusterIds and returns the cluster count.
        int clusterCount = AssignClusterIds(graph, clusterIds);
        if (clusterCount == -1)
        {
          switch (policy)
          {
          case ClusteringPolicy.EdgeBetweenness:
            clusterCount = W3.ClusteringAlgorithms.EdgeBetweennessClustering(graph, clusterIds, false, 0, Int32.MaxValue, null);
            break;
          case ClusteringPolicy.LabelPropagation:
            clusterCount = W3.ClusteringAlgorithms.LabelPropagation(graph, clusterIds);
            break;
          case ClusteringPolicy.LouvainModularity:
            clusterCount = W3.ClusteringAlgorithms.DetectCommunities(graph, clusterIds);
            break;
          case ClusteringPolicy.None:
          // ApplyLayout builds a ClusterGrouping only when cluster ids are given or the policy is
          // not None, and with ids given AssignClusterIds never returns -1, so this throw is not
          // reached from ApplyLayout.
          default:
            throw new InvalidOperationException(
              "Should not call clustering processor when no clustering policy is specified!");
          }
        }
        // Hidden items come back and the proxies are removed before any cluster node is created,
        // so the graph again has its own edges and only the cluster nodes are added.
        hider.UnhideAll();
        foreach (Edge edge in temporaryEdges)
        {
          graph.Remove(edge);
        }
        // Each cluster node starts at 1x1, is marked in clusterNodeMarks, counts as a group in the
        // new hierarchy and is included in the scope so the layout treats it like its other
        // groups.
        clusterNodes = new Node[clusterCount];
        clusterNodeMarks = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
        for (int i = 0; i < clusterNodes.Length; i++)
        {
          clusterNodes[i] = graph.CreateNode();
          clusterNodeMarks[clusterNodes[i]] = true;
          clusterNodes[i].Layout.SetSize(1, 1);
          isGroup[clusterNodes[i]] = true;
          scope.SetIncluded(clusterNodes[i], true, true);
        }
        // The marks are published under egMx on a fresh context layer that ry5T pops again.
        graph.Context.PushLayer(null);
        graph.Context.AddItemData(egMx, clusterNodeMarks);
        // Affected nodes with a cluster id are reparented to their cluster node; a node with id
        // -1, or one outside the scope, keeps the parent recorded earlier.
        foreach (Node node in affectedNodes)
        {
          int clusterId = clusterIds[node];
          if (clusterId >= 0)
          {
            parents[node] = clusterNodes[clusterId];
          }
        }
        // The new hierarchy reads the isGroup and parents mappers, which now also cover the
        // cluster nodes.
        replacedGrouping = LayoutGraphGrouping.ReplaceGrouping(graph, node => isGroup[node], node => parents[node]);
      }
      
      /// <summary>
      /// Maps arbitrary user keys to dense ids in first-seen order and returns the number of ids,
      /// or -1 when no key data exists. Example: keys A, null, B, A on four nodes give ids 0, -1,
      /// 1, 0 and a result of 2; if every key is null the result is 0, not -1.
      /// </summary>
      private int AssignClusterIds([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> clusterIds)
      {
        IMapper<Node, object> givenIds = graph.Context.GetItemData(OrganicLayout.ClusterIdDataKey);
        if (givenIds == null)
        {
          return -1;
        }
        int lastId = -1;
        Dictionary<object, int> idMap = new Dictionary<object, int>();
        int noCluster = lastId;
        foreach (Node node in graph.Nodes)
        {
          object key = givenIds[node];
          int id = noCluster;
          // A null key leaves id at -1; a key already in the map makes TryGetValue overwrite id
          // with its stored value; only a new key takes the first branch and gets the next id.
          if (key != null && !idMap.TryGetValue(key, out id))
          {
            lastId++;
            idMap[key] = lastId;
            clusterIds[node] = lastId;
          }
          else
          {
            clusterIds[node] = id;
          }
        }
        return lastId + 1;
      }
      
      /// <summary>
      /// Undoes hy5w; the null checks let it run even when hy5w did not get as far as creating the
      /// cluster nodes or replacing the grouping.
      /// </summary>
      public void ry5T()
      {
        if (clusterNodes != null)
        {
          foreach (Node node in clusterNodes)
          {
            graph.Remove(node);
          }
        }
        if (replacedGrouping != null)
        {
          replacedGrouping.Restore();
        }
        graph.Context.Remove(egMx);
        graph.Context.Remove(LayoutKeys.NodeTypeDataKey);
        graph.Context.PopLayer();
        clusterNodeMarks = null;
      }
    }
    
    /// <summary>
    /// Returns the group's current rectangle unchanged, so a recursive group layout using it keeps
    /// the group bounds as they are; used when fixed groups are present.
    /// </summary>
    private sealed class FixedBoundsCalculator : IGroupBoundsCalculator
    {
      public RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
      {
        var layout = groupNode.Layout;
        return new RectD(layout.X, layout.Y, layout.Width, layout.Height);
      }
    }
    
    /// <summary>
    /// Wraps another calculator and leaves marked groups no smaller than their current rectangle;
    /// unmarked groups get the wrapped result unchanged.
    /// </summary>
    internal sealed class NonShrinkingGroupBoundsCalculator : IGroupBoundsCalculator
    {
      private readonly IGroupBoundsCalculator calculator;
      private IMapper<Node, bool> marks = null;
      private readonly NodeDataKey<bool> marksKey = null;
      
      /// <summary>
      /// With a key, the marks are read from the graph context on every call, so they follow
      /// whatever mapper is registered under the key at that moment.
      /// </summary>
      public NonShrinkingGroupBoundsCalculator([NotNull] IGroupBoundsCalculator calculator, [NotNull] NodeDataKey<bool> marksKey)
      {
        this.marksKey = marksKey;
        this.calculator = calculator;
      }
      
      /// <summary>
      /// With a mapper, the same marks are used for every call.
      /// </summary>
      public NonShrinkingGroupBoundsCalculator([NotNull] IGroupBoundsCalculator calculator, [NotNull] IMapper<Node, bool> marks)
      {
        this.marks = marks;
        this.calculator = calculator;
      }
      
      public RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
      {
        // If the key has no data in the context, marks becomes null and every group falls through
        // to the wrapped calculator.
        if (marksKey != null)
        {
          marks = graph.Context.GetItemData(marksKey);
        }
        if (marks == null || !marks[groupNode])
        {
          return calculator.CalculateBounds(graph, groupNode, children);
        }
        // An empty marked group keeps its own rectangle; only when its width or height is zero
        // does it take the size from the wrapped calculator, written into the node layout before
        // its rectangle is returned.
        if (children.Count == 0)
        {
          var layout = groupNode.Layout;
          if (layout.Width == 0 || layout.Height == 0)
          {
            var bounds = calculator.CalculateBounds(graph, groupNode, children);
            layout.SetSize(bounds.Width, bounds.Height);
          }
          return new RectD(layout.X, layout.Y, layout.Width, layout.Height);
        }
        else {
          // A marked group with children gets the union of the computed bounds and its current
          // rectangle. Example: current (0,0,100,100) and computed (20,20,200,50) give minX 0,
          // minY 0, maxX 220, maxY 100, so (0,0,220,100).
          RectD bounds = calculator.CalculateBounds(graph, groupNode, children);
          NodeLayout layout = groupNode.Layout;
          double minX = Math.Min(bounds.X, layout.X);
          double minY = Math.Min(bounds.Y, layout.Y);
          double maxX = Math.Max(W3.RectangleOps.MaxX(bounds), layout.X + layout.Width);
          double maxY = Math.Max(W3.RectangleOps.MaxY(bounds), layout.Y + layout.Height);
          return new RectD(minX, minY, maxX - minX, maxY - minY);
        }
      }
    }
    
    /// <summary>
    /// Rebuilds group bounds from a reference node: the stored offset is relative to the reference
    /// node's centre, so the group follows the node when it moves. Groups without a reference use
    /// the fallback, or their current bounds when there is no fallback.
    /// </summary>
    internal sealed class ReferenceNodeGroupBoundsCalculator : IGroupBoundsCalculator
    {
      private readonly IGroupBoundsCalculator fallback;
      private readonly IMapper<Node, Node> referenceNodes;
      private readonly IMapper<Node, RectD> offsets;
      
      public ReferenceNodeGroupBoundsCalculator(IGroupBoundsCalculator fallback, [NotNull] IMapper<Node, RectD> offsets,
                                    [NotNull] IMapper<Node, Node> referenceNodes)
      {
        this.fallback = fallback;
        this.offsets = offsets;
        this.referenceNodes = referenceNodes;
      }
      
      public RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
      {
        // A null referenceNodes mapper, or a group without a reference node, leads to the
        // fallback.
        var reference = referenceNodes?[groupNode];
        if (reference != null)
        {
          RectD offset = offsets[groupNode];
          // Example: offset top-left (-50,-30), size (120,80) and reference centre (100,100) give
          // the rectangle (50,70,120,80).
          return new RectD(reference.Layout.Center + offset.GetTopLeft(), offset.GetSize());
        }
        return fallback?.CalculateBounds(graph, groupNode, children) ?? groupNode.Layout.Bounds;
      }
    }
    
    /// <summary>
    /// Gives groups without children a size of at least 1x1 centred on the node's current centre;
    /// groups with children get the wrapped result unchanged.
    /// </summary>
    internal sealed class MinimumSizeGroupBoundsCalculator : IGroupBoundsCalculator
    {
      private readonly IGroupBoundsCalculator calculator;
      
      public MinimumSizeGroupBoundsCalculator(IGroupBoundsCalculator calculator)
      {
        this.calculator = calculator;
      }
      
      public RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
      {
        // Example: a zero-size result for an empty group centred at (5,5) becomes (4.5,4.5,1,1); a
        // result of 10x0 becomes 10x1 around the same centre.
        if (children.Count == 0)
        {
          var bounds = calculator.CalculateBounds(graph, groupNode, children);
          var centerX = groupNode.Layout.CenterX;
          var centerY = groupNode.Layout.CenterY;
          var width = Math.Max(1, bounds.Width);
          var height = Math.Max(1, bounds.Height);
          return new RectD(centerX - (width * 0.5), centerY - (height * 0.5), width, height);
        }
        return calculator.CalculateBounds(graph, groupNode, children);
      }
    }
    
    /// <summary>
    /// Runs its core layout with nodes enlarged to their margin bounds and with the margin data
    /// replaced by empty insets, then shrinks the nodes back to their original sizes around their
    /// new centres.
    /// </summary>
    private class MarginRemovingStage : LayoutStageBase
    {
      private IMapper<Node, SizeD?> originalSizes;
      private W3.MapperBase<Node, InsetsD?> marginToken;
      
      public MarginRemovingStage(ILayoutAlgorithm coreLayout) : base(coreLayout)
      {
      }
      
      protected override void ApplyLayoutImpl(LayoutGraph graph)
      {
        RemoveMargins(graph);
        CoreLayout.ApplyLayout(graph);
        RestoreSizes(graph);
      }
      
      /// <summary>
      /// Only nodes with non-empty margins are resized and recorded; originalSizes is created only
      /// when the graph has margins at all, and RestoreSizes checks marginToken for that case.
      /// </summary>
      private void RemoveMargins(LayoutGraph graph)
      {
        if (W3.NodeMarginSupport.HasMargins(graph))
        {
          originalSizes = graph.CreateNodeDataMap<SizeD?>();
          foreach (Node node in graph.Nodes)
          {
            if (!W3.NodeMarginSupport.GetMargins(graph, node).Equals(InsetsD.Empty))
            {
              originalSizes[node] = new SizeD(node.Layout.Width, node.Layout.Height);
              // vgRf grows the node symmetrically about its centre to cover the margin bounds.
              vgRf(node, W3.NodeMarginSupport.GetBoundsWithMargins(graph, node), graph);
            }
          }
          // While the core runs every node reports empty margins, because the margins are already
          // part of the node sizes.
          marginToken = graph.Context.MapItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey, node => InsetsD.Empty);
        }
      }
      
      /// <summary>
      /// The original size is applied and the centre put back, so each node keeps the centre the
      /// core layout gave it.
      /// </summary>
      private void RestoreSizes(LayoutGraph graph)
      {
        if (marginToken != null)
        {
          foreach (Node node in graph.Nodes)
          {
            if (originalSizes[node].HasValue)
            {
              PointD center = node.Layout.Center;
              SizeD size = originalSizes[node].Value;
              node.Layout.SetSize(size.Width, size.Height);
              node.Layout.SetCenter(center.X, center.Y);
            }
          }
          graph.DisposeDataMap(originalSizes);
          // Restore reinstates the margin data that was mapped over in RemoveMargins.
          marginToken.Restore();
          marginToken = null;
        }
      }
    }
    
    /// <summary>
    /// Quality against time in [0,1]. Many branches compare it with fixed thresholds: above 0.1 the
    /// force phase runs, from 0.7 the slower overlap removal is chosen and above 0.9 group
    /// substructures are arranged.
    /// </summary>
    private double qualityTimeRatio = 0.6;
    /// <summary>
    /// Upper bound on the run time; TimeSpan.MaxValue means unlimited and is treated specially in
    /// GetRemainingTime and CreateConstraintLayout.
    /// </summary>
    private TimeSpan stopDuration = TimeSpan.FromSeconds(30.0);
    private int cycleSubstructureSize = 4;
    private int chainSubstructureSize = 4;
    private int parallelSubstructureSize = 3;
    private int starSubstructureSize = 4;
    private int treeSubstructureSize = 4;
    private int groupSubstructureSize = 4;
    private double compactnessFactor = 0.5;
    private double groupNodeCompactness = 0.4;
    /// <summary>
    /// Set at the start of each core pass by UseExtendedMode and read by most later steps of that
    /// pass.
    /// </summary>
    private bool extendedMode;
    private double preferredMinimumNodeToEdgeDistance;
    private double defaultPreferredEdgeLength = 40;
    private bool advancedOption = true;
    /// <summary>
    /// True when ConfigureComponentLayout left components to the extended-mode core instead of the
    /// ComponentLayout stage.
    /// </summary>
    private bool componentsHandledInternally;
    private bool parallelSubstructureTypeSeparation = true;
    private double minimumNodeDistance;
    private GroupSubstructureStyle groupSubstructureStyle = Organic.GroupSubstructureStyle.CompactDisk;
    private bool automaticGroupNodeCompaction = true;
    private NodeLabelPlacement nodeLabelPlacement = NodeLabelPlacement.Consider;
    private EdgeLabelPlacement edgeLabelPlacement = EdgeLabelPlacement.Generic;
    private bool considerNodeSizes = true;
    
    /// <summary>
    /// User calculator; the run never uses it alone but wraps it in the minimum-size and
    /// non-shrinking calculators.
    /// </summary>
    private IGroupBoundsCalculator groupBoundsCalculator;
    private ShapeConstraint shapeConstraint;
    /// <summary>
    /// Set by StartTimer in ApplyLayoutCore; GetRemainingTime and IsTimeExceeded measure from it.
    /// </summary>
    private DateTime startTime;
    private bool circleRecognition;
    private bool chainRecognition;
    
    private readonly LayoutStageStack layoutStages = new LayoutStageStack();
    private bool create3DLayout;
    /// <summary>
    /// Token from hiding the group node layout data; set by BeginRecursiveGroupLayout and disposed
    /// by EndRecursiveGroupLayout.
    /// </summary>
    private IDisposable hiddenGroupNodeLayouts;
    /// <summary>
    /// Node centres taken in PrepareExtendedMode, before nodes are enlarged or moved, and handed to
    /// the extended-mode structure handler.
    /// </summary>
    private IMapper<Node, PointD> initialCenters;
    /// <summary>
    /// Directedness data that edge orientations replaced in PrepareExtendedMode;
    /// RestoreExtendedModeData puts it back, and directionDataReplaced tells whether that is
    /// needed.
    /// </summary>
    private IMapper<Edge, double?> previousDirectionData;
    private bool directionDataReplaced;
    /// <summary>
    /// Orientation data read before the orientation layout runs; RestoreExtendedModeData registers
    /// it again afterwards.
    /// </summary>
    private IMapper<Edge, double?> savedEdgeOrientations;
    /// <summary>
    /// Preferred edge lengths that ApplyMinimumEdgeLengths covered with its own mapper; restored or
    /// removed in RestoreExtendedModeData.
    /// </summary>
    private IMapper<Edge, double?> savedPreferredEdgeLengths;
    private IMapper<Edge, double> minimumEdgeLengths;
    private IMapper<Edge, double?> edgeOrientations;
    /// <summary>
    /// The ComponentLayout instance from the constructor; if the stack now holds another instance,
    /// ConfigureComponentLayout leaves it untouched.
    /// </summary>
    private ComponentLayout defaultComponentLayout;
    private bool allowMultiThreading;
    private bool starSubstructureTypeSeparation = true;
    private bool deterministic = true;
    private ClusteringPolicy clusteringPolicy;
    private bool allowClusterAsGroupSubstructure;
    private TimeSpan substructureTimeLimit;
    private bool avoidNodeEdgeOverlap;
    /// <summary>
    /// Lazily built by GetStructureInfo and cleared at the start of ConfigureComponentLayout and of
    /// each core pass, so it always comes from the graph as it is at that point.
    /// </summary>
    private W3.LayoutConstraintTranslatorContext structureInfo;
    private bool allowNodeOverlaps;
    
    /// <summary>
    /// Sizes before EnlargeNodes, set only for normal nodes; RestoreNodeSizes uses them to shrink
    /// nodes back.
    /// </summary>
    private IMapper<Node, SizeD?> originalNodeSizes;
    /// <summary>
    /// Sizes of all nodes in extended mode, refreshed for substructure nodes after substructure
    /// preparation.
    /// </summary>
    private IMapper<Node, SizeD?> nodeSizes;
    /// <summary>
    /// Per-node bounds including margins and, when considered, labels; filled only in extended
    /// mode.
    /// </summary>
    private IMapper<Node, RectD?> nodeBoundsWithLabels;
    /// <summary>
    /// Margin data that EnlargeNodes replaced; RestoreNodeSizes registers it again.
    /// </summary>
    private IMapper<Node, InsetsD?> savedNodeMargins;
    /// <summary>
    /// Grid read at the start of ApplyLayout; its presence changes component handling, the mode
    /// choice and the final snapping.
    /// </summary>
    private LayoutGrid layoutGrid;
    /// <summary>
    /// Offsets and reference nodes recorded by RecordGroupOffsets, used by
    /// ReferenceNodeGroupBoundsCalculator.
    /// </summary>
    private IMapper<Node, RectD> groupOffsets;
    private IMapper<Node, Node> groupReferenceNodes;
    private ChainSubstructureStyle chainSubstructureStyle;
    private CycleSubstructureStyle cycleSubstructureStyle;
    private ParallelSubstructureStyle parallelSubstructureStyle;
    private StarSubstructureStyle starSubstructureStyle;
    private TreeSubstructureStyle treeSubstructureStyle;
    private GroupSubstructureScope groupSubstructureScope;
    
    /// <summary>
    /// The node-to-edge distance takes the default edge length (40) only here; changing
    /// DefaultPreferredEdgeLength later does not change it.
    /// </summary>
    public OrganicLayout()
    {
      preferredMinimumNodeToEdgeDistance = defaultPreferredEdgeLength;
      groupBoundsCalculator = new GroupBoundsCalculator();
      shapeConstraint = ShapeConstraint.None;
      InitializeLayoutStages();
    }
    
    /// <summary>
    /// The component style PackedCircle set here is switched by ConfigureComponentLayout for the
    /// run and restored afterwards. Group hiding is turned off so the core sees group nodes,
    /// generic labeling is on but does not fill an empty scope, and the component layout instance
    /// is remembered so a later replacement can be detected.
    /// </summary>
    private void InitializeLayoutStages()
    {
      LayoutStages.Append(new PortPlacementStage(null));
      LayoutStages.EnableDefaults();
      ComponentLayout.Style = ComponentArrangementStyle.PackedCircle;
      GenericLabeling labeling = LayoutStages.Get<GenericLabeling>();
      labeling.Enabled = true;
      labeling.FillEmptyScope = false;
      LayoutStages.Get<GroupHidingStage>().Enabled = false;
      LayoutStages.Get<SelfLoopRouter>().RoutingStyle = SelfLoopRoutingStyle.Rounded;
      LayoutStages.Append(new W3.OrientedLayoutGridStage(this));
      defaultComponentLayout = LayoutStages.Get<ComponentLayout>();
    }
        
    /// <summary>
    /// The value is passed to the substructure core in ConfigureSubstructureLayout.
    /// </summary>
    internal bool Fgex()
    {
      return advancedOption;
    }
    
    internal void oge8(bool a)
    {
      advancedOption = a;
    }

    /// <summary>
    /// Built on first use from the graph's constraint context and then reused until structureInfo
    /// is cleared.
    /// </summary>
    private W3.LayoutConstraintTranslatorContext GetStructureInfo(LayoutGraph graph)
    {
      if (structureInfo == null)
      {
        structureInfo = W3.OrganicConstraintContext.FromGraph(graph).CreateTranslatorContext(graph);
      }
      return structureInfo;
    }
    
    /// <summary>
    /// Reports the mode chosen by the most recent core pass.
    /// </summary>
    internal bool JgRK()
    {
      return extendedMode;
    }
    
    public bool CircleRecognition
    {
      get {
        return circleRecognition;
      }
      set => circleRecognition = value;
    }
    
    public bool ChainRecognition
    {
      get {
        return chainRecognition;
      }
      set => chainRecognition = value;
    }
    
    public bool Create3DLayout
    {
      get {
        return create3DLayout;
      }
      set => create3DLayout = value;
    }
    
    public bool AllowMultiThreading
    {
      get {
        return allowMultiThreading;
      }
      set => allowMultiThreading = value;
    }
    
    /// <summary>
    /// Range [0,1], otherwise ArgumentException. It goes to the group forces of the constraint
    /// layout and, when automatic compaction is off, replaces the group compaction value of the
    /// substructure core.
    /// </summary>
    public double GroupNodeCompactness
    {
      get {
        return groupNodeCompactness;
      }
      set {
        if (value >= 0 && value <= 1)
        {
          groupNodeCompactness = value;
        }
        else
        {
          throw new ArgumentException(value + " not in [0,1]");
        }
      }
    }
    
    /// <summary>
    /// When false, ConfigureSubstructureLayout overrides its compactness-derived group value with
    /// GroupNodeCompactness.
    /// </summary>
    public bool AutomaticGroupNodeCompaction
    {
      get {
        return automaticGroupNodeCompaction;
      }
      set => automaticGroupNodeCompaction = value;
    }
    
    /// <summary>
    /// Any value other than None makes ApplyLayout run ClusterGrouping, as does cluster id data on
    /// the graph.
    /// </summary>
    public ClusteringPolicy ClusteringPolicy
    {
      get {
        return clusteringPolicy;
      }
      set => clusteringPolicy = value;
    }
    
    public bool AllowClusterAsGroupSubstructure
    {
      get {
        return allowClusterAsGroupSubstructure;
      }
      set => allowClusterAsGroupSubstructure = value;
    }
    
    /// <summary>
    /// Lower bound for the time given to the group substructure arrangement, which uses the larger
    /// of this and its own limit.
    /// </summary>
    internal TimeSpan zgeO()
    {
      return substructureTimeLimit;
    }
    
    internal void Hger(TimeSpan a)
    {
      substructureTimeLimit = a;
    }
    
    public NodeLabelPlacement NodeLabelPlacement
    {
      get {
        return nodeLabelPlacement;
      }
      set => nodeLabelPlacement = value;
    }
    
    public EdgeLabelPlacement EdgeLabelPlacement
    {
      get {
        return edgeLabelPlacement;
      }
      set => edgeLabelPlacement = value;
    }
    
    [NotNull]
    public LayoutStageStack LayoutStages
    {
      get {
        return layoutStages;
      }
    }
    
    private static void Consume(long value)
    {
    }
    
    /// <summary>
    /// Setting null throws ArgumentException, so the wrapping calculators never receive a null
    /// calculator from here.
    /// </summary>
    [NotNull]
    public IGroupBoundsCalculator GroupBoundsCalculator
    {
      get {
        return groupBoundsCalculator;
      }
      set {
        if (value == null)
        {
          throw new ArgumentException("Group bounds calculator is null.");
        }
        groupBoundsCalculator = value;
      }
    }
    
    public bool AvoidNodeEdgeOverlap
    {
      get {
        return avoidNodeEdgeOverlap;
      }
      set => avoidNodeEdgeOverlap = value;
    }
    
    /// <summary>
    /// The orientation stage currently in the stack; LayoutOrientation reads and writes through it.
    /// </summary>
    [NotNull]
    internal OrientationStage kgei
    {
      get {
        return LayoutStages.Get<OrientationStage>();
      }
    }
    
    /// <summary>
    /// Looked up in the stack on each access, so replacing the stage changes what this returns;
    /// ConfigureComponentLayout only adjusts the instance from the constructor.
    /// </summary>
    [NotNull]
    public ComponentLayout ComponentLayout
    {
      get {
        return LayoutStages.Get<ComponentLayout>();
      }
    }
    
    [NotNull]
    public GenericLabeling GenericLabeling
    {
      get {
        return LayoutStages.Get<GenericLabeling>();
      }
    }
    
    [NotNull]
    public SelfLoopRouter SelfLoopRouter
    {
      get {
        return LayoutStages.Get<SelfLoopRouter>();
      }
    }
    
    [NotNull]
    public ParallelEdgeRouter ParallelEdgeRouter
    {
      get {
        return LayoutStages.Get<ParallelEdgeRouter>();
      }
    }
    
    public LayoutOrientation LayoutOrientation
    {
      get {
        return kgei.Orientation;
      }
      set => kgei.Orientation = value;
    }
    
    /// <summary>
    /// Returns a token that undoes the changes it makes. If the stage is disabled and extended mode
    /// applies, components are left to the core; a replaced stage is not touched. Otherwise five
    /// settings are saved, then set for a partial or a full layout.
    /// </summary>
    private RestoreToken ConfigureComponentLayout([NotNull] LayoutGraph graph, W3.OrganicScopeData scope)
    {
      ComponentLayout componentLayout = LayoutStages.Get<ComponentLayout>();
      structureInfo = null;
      // UseExtendedMode also stores the minimum edge length and orientation mappers in fields as a
      // side effect of this call.
      if (!ComponentLayout.Enabled && UseExtendedMode(graph, scope))
      {
        componentsHandledInternally = true;
        return RestoreToken.Create(null);
      }
      componentsHandledInternally = false;
      if (!ReferenceEquals(componentLayout, defaultComponentLayout))
      {
        return RestoreToken.Create(null);
      }
      W3.RestoreTokenCore restorer = new W3.RestoreTokenCore();
      double originalSpacing = componentLayout.ComponentSpacing;
      ComponentArrangementStyle originalStyle = componentLayout.Style;
      BasicNodeLabelPlacement originalNodeLabelPlacement = componentLayout.NodeLabelPlacement;
      BasicEdgeLabelPlacement originalEdgeLabelPlacement = componentLayout.EdgeLabelPlacement;
      bool originalFromSketchMode = componentLayout.FromSketchMode;
      restorer.AddAction(() =>
      {
        componentLayout.ComponentSpacing = originalSpacing;
        componentLayout.Style = originalStyle;
        componentLayout.NodeLabelPlacement = originalNodeLabelPlacement;
        componentLayout.EdgeLabelPlacement = originalEdgeLabelPlacement;
        componentLayout.FromSketchMode = originalFromSketchMode;
      });
      double spacing = originalSpacing;
      // Partial layout keeps positions from the sketch and arranges components in rows; spacing
      // drops to the minimum node distance unless overlaps are allowed.
      if (!scope.IsFullLayout)
      {
        componentLayout.FromSketchMode = true;
        componentLayout.Style = ComponentArrangementStyle.Rows;
        if (!AllowNodeOverlaps)
        {
          spacing = DefaultMinimumNodeDistance;
        }
        // Nodes for which scope.qgOm is false all get the component id "fixed", so they form one
        // component; every other node gets null.
        restorer.AddToken(graph.Context.MapItemData<IComparable>(ComponentLayout.ComponentIdDataKey, node => !scope.qgOm(node) ? "fixed" : null));
      }
      else
      {
        componentLayout.FromSketchMode = false;
        ShapeConstraint constraint = shapeConstraint;
        // Full layout uses rows unless the shape constraint is circular or elliptical, in which
        // case the style set so far stays.
        if (!(constraint is ShapeConstraint.CircularConstraint || constraint is ShapeConstraint.EllipticalConstraint))
        {
          componentLayout.Style = ComponentArrangementStyle.Rows;
        }
      }
      // Example: original spacing 20 and minimum node distance 30 give 30; the partial branch may
      // have lowered spacing first.
      componentLayout.ComponentSpacing = Math.Max(spacing, minimumNodeDistance);
      // Only Consider maps to Consider for nodes and only Integrated maps to Consider for edges;
      // every other setting becomes Ignore.
      componentLayout.NodeLabelPlacement = NodeLabelPlacement == NodeLabelPlacement.Consider ? BasicNodeLabelPlacement.Consider : BasicNodeLabelPlacement.Ignore;
      componentLayout.EdgeLabelPlacement = EdgeLabelPlacement == EdgeLabelPlacement.Integrated ? BasicEdgeLabelPlacement.Consider : BasicEdgeLabelPlacement.Ignore;
      return restorer;
    }
    
    /// <summary>
    /// In a partial layout, and only when the caller has not supplied such data, generic labeling
    /// is limited to labels of laid-out nodes and included edges; the added data is removed on
    /// restore.
    /// </summary>
    private RestoreToken ConfigureLabeling([NotNull] LayoutGraph graph, W3.OrganicScopeData scope)
    {
      W3.RestoreTokenCore restorer = new W3.RestoreTokenCore();
      if (!scope.IsFullLayout)
      {
        if (NodeLabelPlacement == NodeLabelPlacement.Generic && graph.Context.GetItemData(LayoutKeys.PlaceNodeLabelsDataKey)== null)
        {
          graph.Context.AddItemData(LayoutKeys.PlaceNodeLabelsDataKey, Mappers.FromDelegate<NodeLabel, bool>(label => scope.IsLaidOut(label.Owner)));
          restorer.AddAction(() => graph.Context.Remove(LayoutKeys.PlaceNodeLabelsDataKey));
        }
        if (EdgeLabelPlacement == EdgeLabelPlacement.Generic && graph.Context.GetItemData(LayoutKeys.PlaceEdgeLabelsDataKey)== null)
        {
          graph.Context.AddItemData(LayoutKeys.PlaceEdgeLabelsDataKey, Mappers.FromDelegate<EdgeLabel, bool>(label => scope.IsEdgeIncluded(label.Owner)));
          restorer.AddAction(() => graph.Context.Remove(LayoutKeys.PlaceEdgeLabelsDataKey));
        }
      }
      restorer.AddToken(W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, NodeLabelPlacement, EdgeLabelPlacement));
      return restorer;
    }
    
    /// <summary>
    /// Each temporary change is added to the restorer as it is made, so the finally block undoes
    /// what had been applied even when a step throws. The scope is published under its data key so
    /// ApplyLayoutCore, reached through the stage stack, uses the same scope.
    /// </summary>
    public virtual void ApplyLayout([NotNull] LayoutGraph graph)
    {
      // Read before anything else; ApplyLayoutCore and the anchor restore action use the field
      // later.
      layoutGrid = W3.GraphPathHelpers.GetLayoutGrid(graph);
      W3.RestoreTokenCore restorer = new W3.RestoreTokenCore();
      restorer.AddToken(graph.Context.PushLayer(null));
      W3.OrganicScopeData scope = W3.OrganicScopeData.Create(graph, CalculateScopeDistance());
      restorer.AddAction(scope.Dispose);
      // The anchor and the group offsets are recorded before clustering adds nodes or changes the
      // hierarchy.
      AnchorFixedNodes(graph, scope, restorer);
      RecordGroupOffsets(graph, scope, restorer);
      if (graph.Context.GetItemData(ClusterIdDataKey)!= null || ClusteringPolicy != ClusteringPolicy.None)
      {
        ClusterGrouping clustering = new ClusterGrouping(this, graph);
        clustering.hy5w(scope);
        restorer.AddAction(clustering.ry5T);
      }
      restorer.AddToken(ConfigureComponentLayout(graph, scope));
      // Unless the caller supplied it, the parallel edge router handles only edges the scope
      // includes.
      if (ParallelEdgeRouter.Enabled && graph.Context.GetItemData(ParallelEdgeRouter.AffectedEdgesDataKey)== null)
      {
        graph.Context.AddItemData(ParallelEdgeRouter.AffectedEdgesDataKey, Mappers.FromDelegate<Edge, bool>(edge => scope.IsEdgeIncluded(edge)));
      }
      if (SelfLoopRouter.Enabled && graph.Context.GetItemData(SelfLoopRouter.SelfLoopScopeDataKey) == null)
      {
        // A self-loop at a group is routed unless the group has a fixing policy; at any other node
        // only when that node is laid out.
        IMapper<Edge, bool> selfLoopScope = Mappers.FromDelegate<Edge, bool>(edge => graph.IsGroupNode(edge.Source) ? !scope.HasFixingPolicy(edge.Source) : scope.IsLaidOut(edge.Source));
        graph.Context.AddItemData(SelfLoopRouter.SelfLoopScopeDataKey, selfLoopScope);
      }
      graph.Context.AddData(W3.OrganicScopeData.DataKey, scope);
      restorer.AddAction(() => graph.Context.Remove(W3.OrganicScopeData.DataKey));
      try
      {
        bool componentLayoutEnabled = ComponentLayout.Enabled;
        restorer.AddAction(() => ComponentLayout.Enabled = componentLayoutEnabled);
        // The component stage is switched off when a grid exists and its previous state is
        // restored afterwards.
        ComponentLayout.Enabled = componentLayoutEnabled && layoutGrid == null;
        if (StopDuration < TimeSpan.MaxValue)
        {
          LayoutAbortController abortController = graph.Context.LayoutAbortController;
          // A finite stop duration is registered with the abort controller, and the action it
          // returns is run on restore.
          restorer.AddAction(abortController.registerStopTime(StopDuration));
        }
        restorer.AddToken(ConfigureLabeling(graph, scope));
        // Links the stages so ApplyLayoutCore runs innermost, then runs the whole chain on the
        // graph.
        LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).
          ApplyLayout(graph);
      }
      finally
      {
        restorer.Restore();
      }
    }
    
    /// <summary>
    /// Three times the largest of minimum node distance, node-to-edge distance and edge length,
    /// clamped to [50,500]. Example with defaults: max(0, 40, 40) = 40, times 3 = 120.
    /// </summary>
    private double CalculateScopeDistance()
    {
      double distance = Math.Max(DefaultMinimumNodeDistance, Math.Max(PreferredMinimumNodeToEdgeDistance, DefaultPreferredEdgeLength));
      return Math.Max(50, Math.Min(500, distance * 3));
    }
    
    /// <summary>
    /// Picks the first fixed node that is not a group, or else the last fixed group seen. The
    /// restore action moves every node and the grid back by the anchor's displacement, so fixed
    /// content ends up where it started.
    /// </summary>
    private void AnchorFixedNodes(LayoutGraph graph, W3.OrganicScopeData scope, W3.RestoreTokenCore restorer)
    {
      Node anchor = null;
      PointD? anchorCenter = null;
      foreach (Node node in graph.Nodes)
      {
        if (!scope.qgOm(node))
        {
          anchor = node;
          anchorCenter = node.Layout.Center;
          if (!graph.IsGroupNode(node))
          {
            break;
          }
        }
      }
      if (anchor != null)
      {
        restorer.AddAction(() =>
        {
          // Example: the anchor was at (100,50) and is now at (130,40), so dx = -30 and dy = 10
          // shift all nodes and grid positions.
          double dx = anchorCenter.Value.X - anchor.Layout.CenterX;
          double dy = anchorCenter.Value.Y - anchor.Layout.CenterY;
          if (dx != 0 || dy != 0)
          {
            W3.LayoutGeometry.MoveNodes(graph, graph.Nodes, dx, dy);
            TranslateGrid(layoutGrid, dx, dy);
          }
        });
      }
    }
    
    /// <summary>
    /// For each group that GgO2 accepts, every descendant group stores its top-left corner and size
    /// relative to the centre of its first child. ReferenceNodeGroupBoundsCalculator later rebuilds the group bounds from these
    /// values after the child has moved. Groups that GgO2 rejects are searched further down.
    /// </summary>
    private void RecordGroupOffsets(LayoutGraph graph, W3.OrganicScopeData scope, W3.RestoreTokenCore restorer)
    {
      groupOffsets = graph.CreateNodeDataMap<RectD>();
      groupReferenceNodes = graph.CreateNodeDataMap<Node>();
      restorer.AddAction(() =>
      {
        graph.DisposeDataMap(groupOffsets);
        graph.DisposeDataMap(groupReferenceNodes);
      });
      LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      // The traversal starts from the top level; a group that is not fixed-content is opened up
      // and its children queued, while a fixed-content group's whole subtree is recorded at once.
      YList<Node> queue = new YList<Node>(grouping.GetChildren(null));
      while (queue.tRP != 0)
      {
        Node node = queue.Pop();
        if (grouping.IsGroupNode(node) && scope.IsFixedContentsGroup(node))
        {
          foreach (Node descendant in grouping.GetDescendants(node))
          {
            if (graph.IsGroupNode(descendant))
            {
              Node child = graph.GetChildren(descendant).FirstOrDefault();
              if (child != null)
              {
                groupReferenceNodes[descendant] = child;
                NodeLayout layout = descendant.Layout;
                // Example: group top-left (0,0) and first child centre (50,30) give offset
                // (-50,-30); the group size is stored unchanged.
                PointD offset = layout.TopLeft - child.Layout.Center;
                groupOffsets[descendant] = new RectD(offset, layout.Size);
              }
            }
          }
        }
        else 
        {
          queue.AddAll(grouping.GetChildren(node));
        }
      }
      grouping.Restore();
    }
    
    /// <summary>
    /// Decides the mode for this pass; the checks run in order and the first one that applies wins.
    /// Example with defaults, no grid and no extra data: ratio 0.6 is below 0.7 without a grid, so
    /// the result is false.
    /// </summary>
    private bool UseExtendedMode(LayoutGraph graph, W3.OrganicScopeData scope)
    {
      bool? forced = graph.Context.GetNullableData(xgM7);
      minimumEdgeLengths = graph.Context.GetItemData(MinimumEdgeLengthDataKey);
      edgeOrientations = graph.Context.GetItemData(EdgeOrientationDataKey);
      if (forced.HasValue)
      {
        return forced.Value;
      }
      // A failed JgLE check on the structure info, edge length or orientation data, or chain or
      // circle recognition, each force extended mode.
      if (!GetStructureInfo(graph).JgLE() || minimumEdgeLengths != null || edgeOrientations != null || ChainRecognition || CircleRecognition)
      {
        return true;
      }
      // A shape constraint or a stop duration below 100 ms rules it out.
      if (!ReferenceEquals(shapeConstraint, ShapeConstraint.None) || StopDuration.TotalMilliseconds < 100)
      {
        return false;
      }
      bool hasGrid = layoutGrid != null;
      if (hasGrid && stopDuration >= TimeSpan.MaxValue)
      {
        return true;
      }
      // Both fixed-bounds groups and fixed groups in the scope force extended mode.
      if (scope.HasFixedBoundsGroups && scope.HasFixedGroups)
      {
        return true;
      }
      // Below ratio 0.7 it is used only with a grid on at most 100 nodes; such a graph continues
      // to the last check.
      if (qualityTimeRatio < 0.7)
      {
        if (!hasGrid || graph.Nodes.Count > 100)
        {
          return false;
        }
      }
      // Reached with a grid and a finite time, or with ratio 0.7 or more: extended mode unless
      // node-edge overlaps are to be avoided, overlaps are not allowed and there is no grid.
      return !AvoidNodeEdgeOverlap || AllowNodeOverlaps || hasGrid;
    }
    
    /// <summary>
    /// Must run before EnlargeNodes, because the initial centres it stores are the node centres
    /// before any resizing or movement.
    /// </summary>
    private void PrepareExtendedMode(LayoutGraph graph)
    {
      W3.LayoutConstraintTranslatorContext info = GetStructureInfo(graph);
      if (info.agL1 != null)
      {
        graph.Context.AddData(W3.LayoutConstraintTranslatorContext.LgLl, info.agL1);
      }
      // Edge orientations temporarily become the directedness data; any data they replace is kept
      // for RestoreExtendedModeData.
      if (edgeOrientations != null)
      {
        IMapper<Edge, double?> previous = graph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey);
        if (previous != null)
        {
          previousDirectionData = previous;
        }
        directionDataReplaced = true;
        graph.Context.AddItemData(LayoutKeys.EdgeDirectednessDataKey, edgeOrientations);
      }
      StoreInitialCenters(graph);
    }
    
    /// <summary>
    /// A null grid is ignored; otherwise every column moves by dx and every row by dy.
    /// </summary>
    private static void TranslateGrid(LayoutGrid grid, double dx, double dy)
    {
      if (grid == null)
      {
        return;
      }
      foreach (LayoutGrid.Column column in grid.GetColumns())
      {
        column.Position += dx;
      }
      foreach (LayoutGrid.Row row in grid.GetRows())
      {
        row.Position += dy;
      }
    }
    
    /// <summary>
    /// The saved-margins check keeps restoration running once the margin data has been replaced.
    /// </summary>
    private bool ShouldEnlargeNodes(LayoutGraph graph)
    {
      return NodeLabelPlacement == NodeLabelPlacement.Consider || W3.NodeMarginSupport.HasMargins(graph) || savedNodeMargins != null;
    }
    
    /// <summary>
    /// In extended mode the size of every node is recorded first. When labels or margins count,
    /// normal nodes are grown around their centres to cover margins and labels; in extended mode
    /// group nodes only have these bounds recorded and keep their size.
    /// </summary>
    private void EnlargeNodes(LayoutGraph graph)
    {
      if (extendedMode)
      {
        nodeSizes = graph.CreateNodeDataMap<SizeD?>();
        foreach (Node node in graph.Nodes)
        {
          nodeSizes[node] = new SizeD(node.Layout.Width, node.Layout.Height);
        }
      }
      if (ShouldEnlargeNodes(graph))
      {
        originalNodeSizes = graph.CreateNodeDataMap<SizeD?>();
        nodeBoundsWithLabels = graph.CreateNodeDataMap<RectD?>();
        LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
        foreach (Node node in graph.Nodes)
        {
          bool isNormalNode = !grouping.IsGroupNode(node);
          // The non-short-circuit operator gives the same result here as ||; normal nodes are
          // handled in both modes and group nodes only in extended mode.
          if (extendedMode | isNormalNode)
          {
            RectD bounds = W3.NodeMarginSupport.GetBoundsWithMargins(graph, node);
            if (NodeLabelPlacement == NodeLabelPlacement.Consider)
            {
              foreach (NodeLabel label in node.Labels)
              {
                RectD labelBounds = label.Layout.GetBounds();
                // Both arguments have values, so Union returns the bounding box and .Value is set.
                bounds = Union(bounds, labelBounds).Value;
              }
            }
            if (isNormalNode)
            {
              originalNodeSizes[node] = new SizeD(node.Layout.Width, node.Layout.Height);
              vgRf(node, bounds, graph);
            }
            if (extendedMode)
            {
              nodeBoundsWithLabels[node] = bounds;
            }
          }
        }
        // Normal nodes now include their margins in their size, so the replacement margin data
        // keeps margins only for group nodes and gives null for the rest.
        if (W3.NodeMarginSupport.HasMargins(graph))
        {
          savedNodeMargins = graph.Context.GetItemData(LayoutKeys.NodeMarginDataKey);
          graph.Context.AddItemData(LayoutKeys.NodeMarginDataKey,
                                node => grouping.IsGroupNode(node) ? savedNodeMargins[node] : (InsetsD?) null);
        }
      }
    }
    
    /// <summary>
    /// Grows or shrinks the node symmetrically about its current centre so it covers bounds,
    /// rounding each half-extent up to a whole number. Example: centre (10,10) with bounds x=0,
    /// width 30 gives max(10, 20) = 20, so width 40, centre unchanged.
    /// </summary>
    internal static void vgRf(Node node, RectD bounds, LayoutGraph graph)
    {
      PointD center = node.Layout.Center;
      double centerX = center.X;
      double centerY = center.Y;
      double x = bounds.X;
      double y = bounds.Y;
      // Rounding to thousandths first keeps floating-point noise from pushing the ceiling up:
      // 20.0000001 becomes 20, not 21.
      double halfWidth = Math.Ceiling(RoundToThousandths(Math.Max(centerX - x, x + bounds.Width - centerX)));
      double halfHeight = Math.Ceiling(RoundToThousandths(Math.Max(centerY - y, y + bounds.Height - centerY)));
      double height = 2 * halfHeight;
      node.Layout.SetSize(2 * halfWidth, height);
      node.Layout.SetCenter(center.X, center.Y);
    }
    
    private static double RoundToThousandths(double value)
    {
      return Math.Round(value * 1000) / 1000;
    }
    
    /// <summary>
    /// Only nodes with a recorded original size are shrunk, and each keeps the centre the layout
    /// gave it.
    /// </summary>
    private void RestoreNodeSizes(LayoutGraph graph)
    {
      if (ShouldEnlargeNodes(graph))
      {
        foreach (Node node in graph.Nodes)
        {
          if (originalNodeSizes[node] != null)
          {
            PointD center = node.Layout.Center;
            SizeD? size = originalNodeSizes[node];
            node.Layout.SetSize(size.Value.Width, size.Value.Height);
            node.Layout.SetCenter(center.X, center.Y);
          }
        }
        graph.DisposeDataMap(originalNodeSizes);
        graph.DisposeDataMap(nodeBoundsWithLabels);
        if (savedNodeMargins != null)
        {
          // The margin data replaced in EnlargeNodes is registered again and the field cleared.
          graph.Context.AddItemData(LayoutKeys.NodeMarginDataKey, savedNodeMargins);
          savedNodeMargins = null;
        }
      }
    }
    
    /// <summary>
    /// If either rectangle is missing, the other one is returned, or null when both are missing;
    /// otherwise the bounding box of both.
    /// </summary>
    private static RectD? Union(RectD? first, RectD? second)
    {
      if (!first.HasValue || !second.HasValue)
      {
        return first != null ? first : second;
      }
      RectD r1 = first.Value;
      RectD r2 = second.Value;
      double minX = Math.Min(r1.X, r2.X);
      double maxX = Math.Max(r1.X + r1.Width, r2.X + r2.Width);
      double minY = Math.Min(r1.Y, r2.Y);
      double maxY = Math.Max(r1.Y + r1.Height, r2.Y + r2.Height);
      return new RectD(minX, minY, maxX - minX, maxY - minY);
    }
    
    /// <summary>
    /// The innermost layout step. When called without the scope that ApplyLayout publishes, it
    /// builds and later disposes its own scope and group offsets. The steps then run in order: mode
    /// choice, node enlargement, substructure preparation, initial placement, a force phase, group
    /// bounds, overlap removal, grid snapping, restoring data and sizes, and the optional group
    /// substructure arrangement.
    /// </summary>
    protected void ApplyLayoutCore([NotNull] LayoutGraph graph)
    {
      W3.RestoreTokenCore restorer = new W3.RestoreTokenCore();
      // Created only when edge labels are integrated; its calls later in this method are skipped
      // otherwise.
      W3.LabelAwareEdgeLengthPass labelHandler = EdgeLabelPlacement == EdgeLabelPlacement.Integrated ? new W3.LabelAwareEdgeLengthPass() : null;
      if (labelHandler != null)
      {
        labelHandler.QgEN(graph, DefaultPreferredEdgeLength);
      }
      W3.OrganicScopeData scope = graph.Context.GetData(W3.OrganicScopeData.DataKey);
      if (scope == null)
      {
        scope = W3.OrganicScopeData.Create(graph, CalculateScopeDistance());
        restorer.AddAction(scope.Dispose);
        RecordGroupOffsets(graph, scope, restorer);
        graph.Context.AddData(W3.OrganicScopeData.DataKey, scope);
        restorer.AddAction(() => graph.Context.Remove(W3.OrganicScopeData.DataKey));
      }
      // The structure info is rebuilt for the graph as the outer stages left it.
      structureInfo = null;
      extendedMode = UseExtendedMode(graph, scope);
      if (extendedMode)
      {
        PrepareExtendedMode(graph);
      }
      EnlargeNodes(graph);
      Consume(W3.TimeLimitClock.CurrentMilliseconds());
      // The time budget is measured from here, after mode choice and node enlargement.
      StartTimer();
      bool isFlat = W3.GraphPathHelpers.IsFlat(graph);
      W3.SubstructureHandler substructures = new W3.SubstructureHandler(this);
      if (labelHandler != null)
      {
        labelHandler.NgEA(graph, scope, originalNodeSizes);
      }
      IMapper<Node, bool> degreeOneNodes = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
      // Degree-one nodes are collected only when overlaps are forbidden; they are later handed to
      // the leaf node placement stage.
      if (!AllowNodeOverlaps)
      {
        foreach (Node node in graph.Nodes)
        {
          if (node.Degree == 1)
          {
            degreeOneNodes[node] = true;
          }
        }
      }
      substructures.Prepare(graph);
      // In extended mode the minimum edge lengths are applied and nodes inside substructures have
      // their sizes recorded again, as they stand after Prepare.
      if (extendedMode)
      {
        ApplyMinimumEdgeLengths(graph);
        foreach (Node node in graph.Nodes)
        {
          if (substructures.IsInSubstructure(node))
          {
            nodeSizes[node] = new SizeD(node.Layout.Width, node.Layout.Height);
          }
        }
      }
      CalculateInitialPlacement(graph);
      // With components handled internally, a full extended-mode layout arranges them with the
      // constrained component layout.
      if (extendedMode && scope.IsFullLayout && componentsHandledInternally)
      {
        new W3.ConstrainedComponentLayout(GetStructureInfo(graph)).ApplyLayout(graph);
      }
      // The force phase is skipped when time is already up or the ratio is at most 0.1; placement
      // then comes from the initial layout only.
      if (!IsTimeExceeded() && qualityTimeRatio > 0.1)
      {
        if (UseConstraintLayout(scope))
        {
          W3.ForceDirectedLayoutCore constraintLayout = CreateConstraintLayout(graph, scope);
          if (constraintLayout != null)
          {
            shapeConstraint.PreProcess(constraintLayout, graph);
            constraintLayout.ResetEdgePaths = false;
            // Edges that the parallel edge router handles get their paths reset before the forces
            // run.
            IMapper<Edge, bool> parallelEdges = graph.Context.GetItemData(ParallelEdgeRouter.AffectedEdgesDataKey);
            if (parallelEdges != null)
            {
              foreach (Edge edge in graph.Edges)
              {
                if (parallelEdges[edge])
                {
                  edge.ResetPath(true);
                }
              }
            }
            // With fixed groups in a grouped graph the constraint layout runs recursively, and the
            // fixed-bounds calculator keeps each group's rectangle as it is.
            if (scope.HasFixedGroups && !W3.GraphPathHelpers.IsFlat(graph))
            {
              BeginRecursiveGroupLayout(graph);
              new RecursiveGroupLayout(constraintLayout, null)
              {
                ConsiderEmptyGroups = false,
                GroupBoundsCalculator = new FixedBoundsCalculator()
              }.ApplyLayout(graph);
              EndRecursiveGroupLayout(graph);
            }
            else 
            {
              constraintLayout.ApplyLayout(graph);
            }
            // Group bounds are recomputed afterwards, with groups that count as fixed protected
            // from shrinking.
            if (!isFlat && !extendedMode)
            {
              IMapper<Node, bool> fixedGroups = CreateFixedNodePredicate(scope, true);
              IGroupBoundsCalculator calculator = GroupBoundsCalculator;
              BeginRecursiveGroupLayout(graph);
              new RecursiveGroupLayout(null, new MinimumSizeGroupBoundsCalculator(new NonShrinkingGroupBoundsCalculator(calculator, fixedGroups)))
              {
                ConsiderEmptyGroups = false
              }.ApplyLayout(graph);
              EndRecursiveGroupLayout(graph);
            }
            if (!extendedMode)
            {
              shapeConstraint.PostProcess(constraintLayout, graph);
            }
          }
        }
        else 
        {
          // Used when the constraint layout is not chosen, which includes every extended-mode
          // pass.
          W3.OrganicLayoutCore substructureLayout = new W3.OrganicLayoutCore();
          substructureLayout.sgND = scope;
          IMapper<Node, bool> fixedGroups = CreateFixedNodePredicate(scope, false);
          ConfigureSubstructureLayout(substructureLayout, graph, fixedGroups, substructures, scope);
          substructureLayout.ApplyLayout(graph);
        }
      }
      // Extended mode rebuilds the bounds of fixed-content descendants from their reference nodes;
      // other groups keep their current bounds because there is no fallback.
      if (extendedMode)
      {
        BeginRecursiveGroupLayout(graph);
        ReferenceNodeGroupBoundsCalculator offsetCalculator = new ReferenceNodeGroupBoundsCalculator(null, groupOffsets, groupReferenceNodes);
        new RecursiveGroupLayout(null, offsetCalculator)
        {
          ConsiderEmptyGroups = false
        }.ApplyLayout(graph);
        EndRecursiveGroupLayout(graph);
      }
      substructures.ProcessSubstructures();
      if (ShouldRemoveOverlaps(substructures))
      {
        // With substructure handlers, only the nodes they mark are passed to overlap removal.
        if (substructures.HasHandlers())
        {
          IMapper<Node, bool> marks = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
          substructures.ProcessMarkedNodes(marks);
          graph.Context.AddItemData(W3.OverlapRemovalStage.AffectedNodesDataKey, marks);
        }
        // In a partial layout, nodes that are not movable are fixed for overlap removal and only
        // movable ones may be rearranged.
        if (!scope.IsFullLayout)
        {
          graph.Context.AddItemData(RemoveOverlapsStage.FixedNodeDataKey, node => !IsMovable(scope, node));
          graph.Context.AddItemData(W3.StableNodeRearrangeStage.pgEt, node => IsMovable(scope, node));
        }
        TimeSpan remainingTime = GetRemainingTime();
        W3.LeafNodePlacementStage overlapStage = new W3.LeafNodePlacementStage(this);
        // Example: minimum node distance 0 and edge length 40 give a leaf offset of 40.
        overlapStage.LeafNodeOffset = (Math.Max(minimumNodeDistance, defaultPreferredEdgeLength));
        overlapStage.Timeout = remainingTime;
        graph.Context.AddItemData(W3.LeafNodePlacementStage.LeafNodeKey, degreeOneNodes);
        if (!isFlat)
        {
          // Grouped graphs use the simpler overlap remover when quality is below 0.7, the scope is
          // partial or no time is left; otherwise relative locations are preserved within the
          // remaining time.
          if (qualityTimeRatio < 0.7 || !scope.IsFullLayout || remainingTime <= TimeSpan.Zero)
          {
            W3.OverlapRemover overlapRemover = new W3.OverlapRemover(null);
            overlapRemover.SetSimpleMode(false);
            overlapRemover.SetHorizontalOverlapCriterion(HorizontalOverlapCriterion.LessMovement);
            overlapRemover.SetMinimumDistance(minimumNodeDistance);
            overlapRemover.SetBalanced(false);
            overlapStage.CoreLayout = overlapRemover;
          }
          else
          {
            overlapStage.CoreLayout = new RemoveOverlapsStage {OverlapRemovalPolicy = OverlapRemovalPolicy.PreserveRelativeLocations, MinimumNodeDistance = minimumNodeDistance, StopDuration = remainingTime};
          }
          IMapper<Node, bool> fixedGroups = CreateFixedNodePredicate(scope, true);
          // Fixed-content descendants follow their reference nodes; all other groups use the user
          // calculator, kept from shrinking when fixed and given at least 1x1 when empty.
          ReferenceNodeGroupBoundsCalculator boundsCalculator = new ReferenceNodeGroupBoundsCalculator(new MinimumSizeGroupBoundsCalculator(new NonShrinkingGroupBoundsCalculator(GroupBoundsCalculator, fixedGroups)), groupOffsets, groupReferenceNodes);
          W3.StableNodeRearrangeStage overlapLayout = W3.StableNodeRearrangeStage.CgES(overlapStage, minimumNodeDistance, stopDuration, scope.zgO3(), startTime);
          BeginRecursiveGroupLayout(graph);
          // The overlap layout runs per group level, with nodes temporarily enlarged by their
          // margins.
          new RecursiveGroupLayout(new MarginRemovingStage(overlapLayout), boundsCalculator)
          {
            ConsiderEmptyGroups = false
          }.ApplyLayout(graph);
          EndRecursiveGroupLayout(graph);
          // Moving nodes invalidates edge routes, so included edges other than self-loops lose
          // their bends.
          foreach (Edge edge in graph.Edges)
          {
            if (!edge.SelfLoop && scope.IsEdgeIncluded(edge))
            {
              edge.ResetPath(true);
            }
          }
        }
        else if (qualityTimeRatio >= 0.7 && scope.IsFullLayout && remainingTime > TimeSpan.Zero)
        {
          RemoveOverlapsStage removeOverlaps = new RemoveOverlapsStage {OverlapRemovalPolicy = OverlapRemovalPolicy.PreserveRelativeLocations, MinimumNodeDistance = minimumNodeDistance, StopDuration = remainingTime};
          overlapStage.CoreLayout = removeOverlaps;
          overlapStage.ApplyLayout(graph);
        }
        else if (scope.IsFullLayout)
        {
          overlapStage.CoreLayout = new RemoveOverlapsStage()
          {
            MinimumNodeDistance = minimumNodeDistance
          };
          overlapStage.ApplyLayout(graph);
        }
        else
        {
          W3.OverlapRemover overlapRemover = new W3.OverlapRemover(null);
          overlapRemover.SetSimpleMode(false);
          overlapRemover.SetHorizontalOverlapCriterion(HorizontalOverlapCriterion.LessMovement);
          overlapRemover.SetMinimumDistance(minimumNodeDistance);
          overlapRemover.SetBalanced(false);
          overlapStage.CoreLayout = overlapRemover;
          W3.StableNodeRearrangeStage.CgES(overlapStage, minimumNodeDistance, stopDuration, scope.zgO3(), startTime).ApplyLayout(graph);
        }
        // The context data added for overlap removal is removed again in the same conditions.
        if (!scope.IsFullLayout)
        {
          graph.Context.Remove(RemoveOverlapsStage.FixedNodeDataKey);
          graph.Context.Remove(W3.StableNodeRearrangeStage.pgEt);
        }
        if (substructures.HasHandlers())
        {
          graph.Context.Remove(W3.OverlapRemovalStage.AffectedNodesDataKey);
        }
        graph.Context.Remove(W3.LeafNodePlacementStage.LeafNodeKey);
      }
      substructures.FinishSubstructures();
      if (labelHandler != null)
      {
        labelHandler.pgEe(graph, substructures);
      }
      // With a grid, grouped graphs pass a minimum-size, non-shrinking calculator to the grid step
      // and flat graphs pass null; minimum edge lengths are enforced only for a full extended-mode
      // layout.
      if (layoutGrid != null)
      {
        IGroupBoundsCalculator boundsCalculator = null;
        if (!isFlat)
        {
          IMapper<Node, bool> fixedGroups = CreateFixedNodePredicate(scope, true);
          boundsCalculator = new MinimumSizeGroupBoundsCalculator(new NonShrinkingGroupBoundsCalculator(GroupBoundsCalculator, fixedGroups));
        }
        W3.LgHQ.cgHS(graph, !scope.IsFullLayout, boundsCalculator, originalNodeSizes, extendedMode);
        if (ShouldEnforceMinimumEdgeLengths(scope))
        {
          W3.GridEdgeLengthExpander edgeLengthEnforcer = new W3.GridEdgeLengthExpander();
          edgeLengthEnforcer.Expand(graph, minimumEdgeLengths);
        }
      }
      // Data and sizes are restored after grid snapping, so snapping works on the enlarged nodes
      // and every node keeps its final centre.
      RestoreExtendedModeData(graph);
      substructures.Restore(graph);
      RestoreNodeSizes(graph);
      if (labelHandler != null)
      {
        labelHandler.AgEx(graph, scope);
        labelHandler.qgE8(graph);
      }
      // Group substructures are arranged only at quality above 0.9, with a scope other than None
      // and the Concentric, Random or CompactDisk style.
      bool arrangeGroupSubstructures = (QualityTimeRatio > 0.9) && (GroupSubstructureScope != GroupSubstructureScope.None);
      if (arrangeGroupSubstructures)
      {
        GroupSubstructureStyle style = GroupSubstructureStyle;
        bool supportedStyle;
        if ((style == GroupSubstructureStyle.Concentric)||(style == GroupSubstructureStyle.Random) || (style == Organic.GroupSubstructureStyle.CompactDisk))
        {
          supportedStyle = true;
        }
        else
        {
          supportedStyle = false;
        }
        arrangeGroupSubstructures = supportedStyle;
      }
      if (arrangeGroupSubstructures)
      {
        double timeLimit = GetGroupSubstructureTime(graph, GetRemainingTime().TotalMilliseconds);
        // Example: 150 nodes with 3000 ms remaining give 1000 ms; a limit of 10 ms or less skips
        // the arrangement.
        if (timeLimit > 10)
        {
          ApplyGroupSubstructureLayout(graph, substructures, scope, timeLimit);
        }
      }
      restorer.Restore();
    }
    
    /// <summary>
    /// The cap grows with the node count: 200, 500, 1000 or 5000 ms, never above the time
    /// remaining; a negative remaining time gives a negative result.
    /// </summary>
    private double GetGroupSubstructureTime(LayoutGraph graph, double remainingMillis)
    {
      if (graph.Nodes.Count > 1000)
      {
        return Math.Min(remainingMillis, 5000);
      }
      if (graph.Nodes.Count > 100)
      {
        return Math.Min(remainingMillis, 1000);
      }
      if (graph.Nodes.Count > 25)
      {
        return Math.Min(remainingMillis, 500);
      }
      return Math.Min(remainingMillis, 200);
    }
    
    private void ApplyGroupSubstructureLayout(LayoutGraph graph, W3.SubstructureHandler substructures, W3.OrganicScopeData scope, double timeLimit)
    {
      // Only the first substructure set of type GroupManager is used. Without one, nothing happens.
      W3.SubstructureManager groupSubstructures = substructures.GetHandlers().FirstOrDefault(obj => obj is W3.GroupManager);
      if (groupSubstructures != null)
      {
        // The two mappers go on a fresh context layer, so popping it removes them again.
        graph.Context.PushLayer(null);
        IList<W3.SubstructureBase> structures = groupSubstructures.substructures;
        IMapper<Node, object> structureIds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, object>();
        IMapper<Node, bool> fixedNodes = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
        foreach (W3.SubstructureBase structure in structures)
        {
          foreach (Node node in structure.Nodes)
          {
            // Every node of a substructure maps to that substructure object as its id, and counts
            // as fixed when the scope does not lay it out.
            structureIds[node] = structure;
            fixedNodes[node] = !scope.IsLaidOut(node);
          }
        }
        graph.Context.AddItemData(W3.Mg9o.WgcN, structureIds);
        graph.Context.AddItemData(W3.Mg9o.zgcy, fixedNodes);
        W3.Mg9o structureLayout = new W3.Mg9o();
        // The time given is the larger of the substructure time limit and the computed limit.
        structureLayout.Ig9p(Math.Max(zgeO().TotalMilliseconds, timeLimit));
        structureLayout.tg96(new W3.LevelDistanceCost(false, W3.SwapObjective.qg9O, 1, 1));
        structureLayout.ApplyLayout(graph);
        graph.Context.PopLayer();
      }
    }
    
    private bool ShouldEnforceMinimumEdgeLengths(W3.OrganicScopeData scope)
    {
      return extendedMode && scope.IsFullLayout && minimumEdgeLengths != null;
    }
    
    /// <summary>
    /// Each edge gets the larger of its preferred length (or the default) and its minimum length,
    /// never below 0; the mapper covers the preferred-length data until RestoreExtendedModeData.
    /// Example: default 40 and minimum 60 give 60; preferred 80 and minimum 60 give 80.
    /// </summary>
    private void ApplyMinimumEdgeLengths(LayoutGraph graph)
    {
      if (minimumEdgeLengths == null)
      {
        return;
      }
      savedPreferredEdgeLengths = graph.Context.GetItemData(PreferredEdgeLengthDataKey);
      IMapper<Edge, double?> lengths = zaldaNia.Utils.Mappers.CreateEdgeMapper<double?>();
      foreach (Edge edge in graph.Edges)
      {
        double length = defaultPreferredEdgeLength;
        if (savedPreferredEdgeLengths != null && savedPreferredEdgeLengths[edge] != null)
        {
          length = savedPreferredEdgeLengths[edge].Value;
        }
        double minimumLength = minimumEdgeLengths[edge];
        if (minimumLength > length)
        {
          length = minimumLength;
        }
        lengths[edge] = Math.Max(0, length);
      }
      graph.Context.AddItemData(PreferredEdgeLengthDataKey, lengths);
    }
    
    private bool ShouldRemoveOverlaps(W3.SubstructureHandler substructures)
    {
      // Outside extended mode overlaps are removed whenever they are forbidden; in extended mode
      // only when ContainsIginSubstructure holds.
      return !AllowNodeOverlaps && (!extendedMode || substructures.ContainsIginSubstructure());
    }
    
    /// <summary>
    /// Movable means included and either laid out or a fixed-bounds group.
    /// </summary>
    private static bool IsMovable(W3.OrganicScopeData scope, Node node)
    {
      return scope.IsIncluded(node) && (scope.IsLaidOut(node) || scope.IsFixedBoundsGroup(node));
    }
    
    private bool ShouldUseOrientationLayout(W3.MultilevelForceLayout initialLayout, W3.OrganicScopeData scope)
    {
      // The orientation layout is used only in extended mode, with orientations given, a complete
      // scope and no node with excluded edges.
      if (!extendedMode || initialLayout == null || edgeOrientations == null)
      {
        return false;
      }
      return scope.IsFullLayout && !scope.HasNodeWithExcludedEdges();
    }
    
    private void ApplyEdgeOrientationLayout(LayoutGraph graph)
    {
      new W3.XgAj(EdgeOrientationDataKey, StopDuration).ApplyLayout(graph);
    }
    
    /// <summary>
    /// An unlimited duration is returned as is; otherwise the result is the time left, which
    /// becomes negative once the budget is used up.
    /// </summary>
    private TimeSpan GetRemainingTime()
    {
      if (stopDuration == TimeSpan.MaxValue)
      {
        return stopDuration;
      }
      TimeSpan elapsed = W3.TimeLimitClock.Elapsed(startTime);
      return stopDuration - elapsed;
    }
    
    /// <summary>
    /// Must follow BeginRecursiveGroupLayout: it pops the layer Begin pushed and disposes the
    /// hiding token, which brings back the group node layout data.
    /// </summary>
    private void EndRecursiveGroupLayout(LayoutGraph graph)
    {
      graph.Context.PopLayer();
      if (hiddenGroupNodeLayouts != null)
      {
        hiddenGroupNodeLayouts.Dispose();
        hiddenGroupNodeLayouts = null;
      }
    }
    
    /// <summary>
    /// Hides the group node layout data and pushes a layer for the recursive layout that follows;
    /// each call is paired with EndRecursiveGroupLayout around exactly one RecursiveGroupLayout.
    /// </summary>
    private void BeginRecursiveGroupLayout(LayoutGraph graph)
    {
      hiddenGroupNodeLayouts = graph.Context.HideItemData(RecursiveGroupLayout.GroupNodeLayoutDataKey);
      graph.Context.PushLayer(null);
    }
    
    /// <summary>
    /// Undoes PrepareExtendedMode and ApplyMinimumEdgeLengths: saved data is registered again or
    /// the temporary data removed, and the node size map is disposed.
    /// </summary>
    private void RestoreExtendedModeData(LayoutGraph graph)
    {
      if (savedEdgeOrientations != null)
      {
        graph.Context.AddItemData(EdgeOrientationDataKey, savedEdgeOrientations);
        savedEdgeOrientations = null;
      }
      if (extendedMode)
      {
        if (directionDataReplaced)
        {
          directionDataReplaced= false;
          if (previousDirectionData != null)
          {
            graph.Context.AddItemData(LayoutKeys.EdgeDirectednessDataKey, previousDirectionData);
            previousDirectionData = null;
          }
          else
          {
            graph.Context.Remove(LayoutKeys.EdgeDirectednessDataKey);
          }
        }
        if (minimumEdgeLengths != null)
        {
          if (savedPreferredEdgeLengths != null)
          {
            graph.Context.AddItemData(PreferredEdgeLengthDataKey, savedPreferredEdgeLengths);
            savedPreferredEdgeLengths = null;
          }
          else
          {
            graph.Context.Remove(PreferredEdgeLengthDataKey);
          }
        }
        graph.Context.Remove(W3.LayoutConstraintTranslatorContext.LgLl);
        graph.DisposeDataMap(nodeSizes);
      }
    }
    
    /// <summary>
    /// Extended mode never uses the constraint layout. Otherwise a grid, a shape constraint, or
    /// inertia or fixed-bounds groups select it. Fixed groups select it only as decided by overlap avoidance.
    /// </summary>
    private bool UseConstraintLayout(W3.OrganicScopeData scope)
    {
      if (extendedMode)
      {
        return false;
      }
      // Inertia is checked first and wins even when a grid or shape constraint is also present.
      if (scope.UsesInertia)
      {
        return true;
      }
      bool hasShapeConstraint = !ReferenceEquals(shapeConstraint, ShapeConstraint.None);
      if (layoutGrid != null)
      {
        return true;
      }
      if (hasShapeConstraint)
      {
        return true;
      }
      if (scope.HasFixedBoundsGroups)
      {
        return true;
      }
      // Fixed groups without fixed-bounds groups give false whatever AvoidNodeEdgeOverlap is set
      // to.
      if (scope.HasFixedGroups)
      {
        return false;
      }
      return AvoidNodeEdgeOverlap;
    }
    
    /// <summary>
    /// The force starts with factor 0; CreateConstraintLayout sets its factor to the spacing value
    /// before adding it.
    /// </summary>
    private W3.WeightedCalculator CreateNodeEdgeOverlapForce()
    {
      W3.EdgeRepulsionForce distanceForce = new W3.EdgeRepulsionForce();
      distanceForce.SetBoxFilterEnabled(true);
      distanceForce.SetEdgeDistance(preferredMinimumNodeToEdgeDistance);
      W3.WeightedCalculator force = new W3.WeightedCalculator(distanceForce, W3.WeightedCalculator.Constant, 0, 50);
      force.SetTimeModel(W3.WeightedCalculator.Constant);
      force.SetFactor(0);
      return force;
    }
    
    /// <summary>
    /// Builds a force layout with all its own stages off. Partial scopes add a partial-scope
    /// module; the force set depends on grid, flatness and group kinds; time and convergence
    /// thresholds come from the stop duration and the quality ratio.
    /// </summary>
    private W3.ForceDirectedLayoutCore CreateConstraintLayout(LayoutGraph graph, W3.OrganicScopeData scope)
    {
      W3.ForceDirectedLayoutCore layout = new W3.ForceDirectedLayoutCore(false);
      layout.Stages.DisableAll();
      layout.rgTa(AllowMultiThreading);
      if (!scope.IsFullLayout)
      {
        layout.AddModule(new W3.PartialScopeForceCore(scope));
      }
      W3.QualityConfigurator forces;
      if (layoutGrid != null)
      {
        bool hasGroups = !W3.GraphPathHelpers.IsFlat(graph);
        // Group compactness applies only when groups exist and none are fixed or have fixed
        // bounds; the non-grid grouped branch follows the same rule, adding a fixed-bounds module
        // instead when such groups exist.
        forces = new W3.xgHH(hasGroups);
        if (!scope.HasFixedGroups && !scope.HasFixedBoundsGroups && hasGroups)
        {
          ((W3.ForceCalculatorBase) forces).FgUn(groupNodeCompactness);
        }
      }
      else if (W3.GraphPathHelpers.IsFlat(graph))
      {
        forces = new W3.QualityConfigurator();
      }
      else
      {
        forces = new W3.sgUb();
        if (scope.HasFixedBoundsGroups)
        {
          layout.AddModule(new W3.FixedGroupBoundsForceCore());
        }
        else if (!scope.HasFixedGroups)
        {
          ((W3.ForceCalculatorBase) forces).FgUn(groupNodeCompactness);
        }
      }
      forces.SetQuality(compactnessFactor);
      layout.AddModule(forces);
      layout.LengthParameter = DefaultPreferredEdgeLength;
      layout.DistanceParameter = DefaultPreferredEdgeLength;
      layout.PrimaryStateOption = Deterministic;
      W3.ConvergenceMonitor schedule = (W3.ConvergenceMonitor) layout.TerminationCriterion;
      if (stopDuration < TimeSpan.MaxValue)
      {
        // 80% of the quality share of the stop duration. Example: 30 s at ratio 0.6 gives
        // floor(30000 × 0.6 × 0.8) = 14400 ms.
        schedule.SetMaximumDuration(TimeSpan.FromMilliseconds(Math.Floor(stopDuration.TotalMilliseconds * QualityTimeRatio * 0.8)));
      }
      else 
      {
        schedule.SetMaximumDuration(TimeSpan.MaxValue);
      }
      double ratio = qualityTimeRatio;
      if (AvoidNodeEdgeOverlap)
      {
        // Higher quality lowers both thresholds. Example at ratio 0.6: 0.6 - 0.342 = 0.258 and 0.3
        // - 0.174 = 0.126 here, against 0.249 and 0.123 without overlap avoidance.
        schedule.SetFirstThreshold(0.6 - (0.57 * ratio));
        schedule.SetSecondThreshold(0.3 - (0.29 * ratio));
        forces.SetEffortValue(forces.GetEffortValue() * 10);
      }
      else
      {
        schedule.SetFirstThreshold(0.6 - (0.585 * ratio));
        schedule.SetSecondThreshold(0.3 - (0.295 * ratio));
      }
      if (Create3DLayout)
      {
        // A 3D layout sets the effort value to 0 and overrides the tenfold increase above.
        forces.SetEffortValue(0);
      }
      shapeConstraint.Configure(layout);
      if (AvoidNodeEdgeOverlap)
      {
        W3.WeightedCalculator overlapForce = CreateNodeEdgeOverlapForce();
        overlapForce.SetFactor(forces.GetSpacingValue());
        layout.AddForce(overlapForce);
      }
      return layout;
    }
    
    private void StartTimer()
    {
      startTime = W3.TimeLimitClock.Start();
    }
    
    private bool IsTimeExceeded()
    {
      // With an unlimited stop duration this never returns true.
      return W3.TimeLimitClock.Elapsed(startTime) > stopDuration;
    }
    
    /// <summary>
    /// Partial scopes get no initial layout, so their nodes start from their current positions.
    /// </summary>
    private W3.MultilevelForceLayout CreateInitialLayout(W3.OrganicScopeData scope)
    {
      if (!scope.IsFullLayout)
      {
        return null;
      }
      W3.MultilevelForceLayout initialLayout = new W3.MultilevelForceLayout();
      initialLayout.SetDeterministic(Deterministic);
      return initialLayout;
    }
    
    /// <summary>
    /// A node counts as fixed if it is a group with a fixing policy or it is outside the affected scope. With
    /// includeSpecialScopes, all nodes count as fixed when there are fixed groups.
    /// </summary>
    private static IMapper<Node, bool> CreateFixedNodePredicate(W3.OrganicScopeData scope, bool includeSpecialScopes)
    {
      return Mappers.FromDelegate<Node, bool>(n => scope.HasFixingPolicy(n)
                                                  || !scope.IsLaidOut(n)
                                                  || (includeSpecialScopes && (scope.HasFixedBoundsGroups || scope.HasFixedGroups)));
    }
    
    /// <summary>
    /// Places nodes before the force phase. In extended mode with orientations and a full scope the
    /// orientation layout runs instead and returns early. Otherwise a full scope is placed by the
    /// multilevel layout, but only when the graph is flat or has neither fixed nor fixed-bounds
    /// groups.
    /// </summary>
    protected void CalculateInitialPlacement([NotNull] LayoutGraph graph)
    {
      W3.OrganicScopeData scope = graph.Context.GetData(W3.OrganicScopeData.DataKey);
      bool isFlat = W3.GraphPathHelpers.IsFlat(graph);
      bool hasGrid = layoutGrid != null;
      W3.MultilevelForceLayout initialLayout = CreateInitialLayout(scope);
      if (ShouldUseOrientationLayout(initialLayout, scope))
      {
        // The orientation data is saved before the orientation layout runs, so
        // RestoreExtendedModeData can register it again.
        savedEdgeOrientations = graph.Context.GetItemData(EdgeOrientationDataKey);
        ApplyEdgeOrientationLayout(graph);
        return;
      }
      if (initialLayout != null)
      {
        if (isFlat || (!scope.HasFixedBoundsGroups && !scope.HasFixedGroups))
        {
          IMapper<Node, bool> fixedGroups = CreateFixedNodePredicate(scope, true);
          // For deterministic grouped runs, non-empty groups that do not count as fixed are shrunk
          // to their minimum size, or to 1x1 when none is given, before placement.
          if (Deterministic && !isFlat)
          {
            IMapper<Node, SizeD?> minimumSizes = graph.Context.GetItemData(LayoutKeys.MinimumGroupNodeSizeDataKey);
            foreach (Node node in graph.Nodes)
            {
              if (graph.IsGroupNode(node) && graph.GetChildren(node).Count != 0 && !fixedGroups[node])
              {
                SizeD? minimumSize = (minimumSizes == null) ? (SizeD?) null : minimumSizes[node];
                if (!minimumSize.HasValue || minimumSize.Value == SizeD.Empty)
                {
                  node.Layout.SetSize(1, 1);
                }
                else
                {
                  node.Layout.SetSize(minimumSize.Value.Width, minimumSize.Value.Height);
                }
              }
            }
          }
          ConfigureInitialLayout(initialLayout);
          initialLayout.ApplyLayout(graph);
          // With a grid or groups, group bounds are recomputed from the new child positions
          // afterwards.
          if (hasGrid || !isFlat)
          {
            BeginRecursiveGroupLayout(graph);
            new RecursiveGroupLayout(null, null)
            {
              ConsiderEmptyGroups = false,
              GroupBoundsCalculator = new MinimumSizeGroupBoundsCalculator(new NonShrinkingGroupBoundsCalculator(GroupBoundsCalculator, fixedGroups))
            }.ApplyLayout(graph);
            EndRecursiveGroupLayout(graph);
          }
        }
      }
    }
    
    /// <summary>
    /// Rounds grow with quality. Example at ratio 0.6: 2 + 4 = 6 refinement rounds and 8 + 13 = 21
    /// final rounds; at ratio 0.05 the second branch gives 2 + 14 = 16 and 25 + 46 = 71. The edge
    /// length is truncated to int, so 40.7 becomes 40.
    /// </summary>
    private void ConfigureInitialLayout(W3.MultilevelForceLayout initialLayout)
    {
      initialLayout.LayoutStages.DisableAll();
      initialLayout.ComponentLayout.Enabled = true;
      initialLayout.LayoutStages.Prepend(new W3.GroupParentEdgeStage());
      initialLayout.SetIntersectionPlacement(qualityTimeRatio > 0);
      initialLayout.SetPreferredEdgeLength((int) defaultPreferredEdgeLength);
      initialLayout.SetDeterministic(Deterministic);
      initialLayout.SetConsiderNodeSizes(FgeS());
      initialLayout.SetMultiThreadingAllowed(AllowMultiThreading);
      if (qualityTimeRatio > 0.1)
      {
        initialLayout.SetRefinementRounds((2) + (int) (qualityTimeRatio * 8));
        initialLayout.SetFinalRounds((8) + (int) (qualityTimeRatio * 22));
        initialLayout.SetInitialHeat((15));
      }
      else 
      {
        initialLayout.SetRefinementRounds((2) + (int) (28 * qualityTimeRatio / 0.1));
        initialLayout.SetFinalRounds((25) + (int) (92 * qualityTimeRatio / 0.1));
        initialLayout.SetInitialHeat((15));
      }
    }
    
    /// <summary>
    /// In extended mode a structure handler receives the initial centres, sizes, bounds and
    /// recognition settings; when overlaps are forbidden it also gets the minimum node distance and
    /// the nodes that must not overlap. The remaining settings are tuned from the compactness
    /// factor and the quality ratio.
    /// </summary>
    private void ConfigureSubstructureLayout(W3.OrganicLayoutCore layout, LayoutGraph graph, IMapper<Node, bool> fixedGroups, W3.SubstructureHandler substructures, W3.OrganicScopeData scope)
    {
      if (extendedMode)
      {
        W3.RgLJ structureHandler = new W3.RgLJ(graph, initialCenters, nodeSizes, nodeBoundsWithLabels, Mappers.FromDelegate<Node, bool>(scope.IsFixedContentsGroup));
        structureHandler.SgLU(ChainRecognition);
        structureHandler.WgLv(CircleRecognition);
        structureHandler.QgLT(minimumEdgeLengths);
        structureHandler.Agma(GetStructureInfo(graph));
        structureHandler.Bgmt(AllowNodeOverlaps);
        structureHandler.fgLn(substructures);
        if (!AllowNodeOverlaps)
        {
          structureHandler.jNwm(minimumNodeDistance, minimumNodeDistance);
          YList<Node> nonOverlappingNodes = GetNonOverlappingNodes(graph);
          if (nonOverlappingNodes.tRP != 0)
          {
            structureHandler.LNwA(nonOverlappingNodes);
          }
        }
        layout.QgNj = structureHandler;
      }
      layout.AgyN.DisableAll();
      layout.fgym(Create3DLayout);
      layout.ggy3(AllowMultiThreading);
      layout.cgyF((int) defaultPreferredEdgeLength);
      layout.SetInitialPlacement(W3.InitialPlacement.vg5S);
      layout.igyT(Deterministic);
      layout.IgNL = Fgex();
      // The compactness factor falls into bands; each band sets four values. Example: the default
      // 0.5 falls in the band below 0.6, giving 0, 2, 1 and 0.4.
      if (compactnessFactor == 0)
      {
        layout.bgyn(0);
        layout.mgye(0);
        layout.rgyl((0));
        layout.Mgyr(0);
      }
      else if (compactnessFactor < 0.2)
      {
        layout.bgyn(0);
        layout.mgye(1);
        layout.rgyl((0));
        layout.Mgyr(0.1);
      }
      else if (compactnessFactor < 0.4)
      {
        layout.bgyn(0);
        layout.mgye(1);
        layout.rgyl(1);
        layout.Mgyr(0.2);
      }
      else if (compactnessFactor < 0.5)
      {
        layout.bgyn(0);
        layout.mgye(1);
        layout.rgyl(1);
        layout.Mgyr(0.3);
      }
      else if (compactnessFactor < 0.6)
      {
        layout.bgyn(0);
        layout.mgye(2);
        layout.rgyl(1);
        layout.Mgyr(0.4);
      }
      else if (compactnessFactor < 0.7)
      {
        layout.bgyn(0);
        layout.mgye(2);
        layout.rgyl((2));
        layout.Mgyr(0.8);
      }
      else if (compactnessFactor < 0.8)
      {
        layout.bgyn(0.1);
        layout.mgye(2);
        layout.rgyl((2));
        layout.Mgyr(1.0);
      }
      else if (compactnessFactor < 0.9)
      {
        layout.bgyn(0.3);
        layout.mgye(2);
        layout.rgyl((2));
        layout.Mgyr(1.0);
      }
      else if (compactnessFactor < 1.0)
      {
        layout.bgyn(0.6);
        layout.mgye(2);
        layout.rgyl((2));
        layout.Mgyr(1.0);
      }
      else
      {
        layout.bgyn(4);
        layout.mgye(2);
        layout.rgyl((2));
        layout.Mgyr(1);
      }
      if (!AutomaticGroupNodeCompaction)
      {
        layout.Mgyr(GroupNodeCompactness);
      }
      layout.KgyI((FgeS()) || (NodeLabelPlacement == NodeLabelPlacement.Consider));
      // Example with defaults: 30000 × 0.6 × 0.8 = 14400 ms, then 2 - 0.6 = 1.4 and 1 + 0.36 × 100
      // = 37.
      layout.Jgyt(((long) (stopDuration.TotalMilliseconds * qualityTimeRatio * 0.8)));
      layout.kgyD(2 - qualityTimeRatio);
      layout.Pgyh(1 + (qualityTimeRatio * qualityTimeRatio * 100));
      IGroupBoundsCalculator calculator = groupBoundsCalculator;
      // Fixed groups are kept from shrinking and empty groups get at least 1x1.
      layout.CgyP = new MinimumSizeGroupBoundsCalculator(new NonShrinkingGroupBoundsCalculator(calculator, fixedGroups));
    }
    
    /// <summary>
    /// Without OverlappingNodesDataKey data every node is returned; otherwise only nodes not marked
    /// as overlapping.
    /// </summary>
    private YList<Node> GetNonOverlappingNodes(LayoutGraph graph)
    {
      IMapper<Node, bool> overlapping = graph.Context.GetItemData(OverlappingNodesDataKey);
      if (overlapping == null)
      {
        return graph.Nodes.ToYList();
      }
      YList<Node> result = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        if (!overlapping[node])
        {
          result.Add(node);
        }
      }
      return result;
    }
    
    private void StoreInitialCenters(LayoutGraph graph)
    {
      initialCenters = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, PointD>();
      foreach (Node node in graph.Nodes)
      {
        PointD center = node.Layout.Center;
        initialCenters[node] = center;
      }
    }
    
    /// <summary>
    /// True when no scope data exists or every node is Affected, which also holds for an empty
    /// graph; false as soon as one node has another scope.
    /// </summary>
    internal static bool NgeR(LayoutGraph graph)
    {
      IMapper<Node, OrganicScope> scopes = graph.Context.GetItemData(ScopeDataKey);
      if (scopes == null)
      {
        return true;
      }
      foreach (Node node in graph.Nodes)
      {
        if (scopes[node] != OrganicScope.Affected)
        {
          return false;
        }
      }
      return true;
    }
    
    /// <summary>
    /// Creates a node and includes it in the scope so the layout handles it like other included
    /// nodes.
    /// </summary>
    internal static Node ngee(LayoutGraph graph, W3.OrganicScopeData scope, bool c = true, bool d = true)
    {
      Node node = graph.CreateNode();
      scope.SetIncluded(node, true, true);
      return node;
    }
    
    /// <summary>
    /// Values outside [0,1] throw ArgumentException, which keeps the time products and threshold
    /// formulas in their expected ranges.
    /// </summary>
    public double QualityTimeRatio
    {
      get {
        return qualityTimeRatio;
      }
      set {
        if (value < 0 || value > 1)
        {
          throw new ArgumentException("Ratio must lie within [0,1]");
        }
        qualityTimeRatio = value;
      }
    }
    
    /// <summary>
    /// Only negative durations are rejected; zero is accepted and makes the time checks count as
    /// exceeded as soon as any time has elapsed.
    /// </summary>
    public TimeSpan StopDuration
    {
      get {
        return stopDuration;
      }
      set {
        if (value.Ticks < 0)
        {
          throw new ArgumentException("Stop duration must be non-negative.");
        }
        stopDuration = value;
      }
    }
    
    public ChainSubstructureStyle ChainSubstructureStyle
    {
      get {
        return chainSubstructureStyle;
      }
      set => chainSubstructureStyle = value;
    }
    
    public CycleSubstructureStyle CycleSubstructureStyle
    {
      get {
        return cycleSubstructureStyle;
      }
      set => cycleSubstructureStyle = value;
    }
    
    public ParallelSubstructureStyle ParallelSubstructureStyle
    {
      get {
        return parallelSubstructureStyle;
      }
      set => parallelSubstructureStyle = value;
    }
    
    public bool ParallelSubstructureTypeSeparation
    {
      get {
        return parallelSubstructureTypeSeparation;
      }
      set => parallelSubstructureTypeSeparation = value;
    }
    
    public bool StarSubstructureTypeSeparation
    {
      get {
        return starSubstructureTypeSeparation;
      }
      set => starSubstructureTypeSeparation = value;
    }
    
    public StarSubstructureStyle StarSubstructureStyle
    {
      get {
        return starSubstructureStyle;
      }
      set => starSubstructureStyle = value;
    }
    
    public TreeSubstructureStyle TreeSubstructureStyle
    {
      get {
        return treeSubstructureStyle;
      }
      set => treeSubstructureStyle = value;
    }
    
    public GroupSubstructureScope GroupSubstructureScope
    {
      get {
        return groupSubstructureScope;
      }
      set => groupSubstructureScope = value;
    }
    
    public GroupSubstructureStyle GroupSubstructureStyle
    {
      get {
        return groupSubstructureStyle;
      }
      set => groupSubstructureStyle = value;
    }
    
    /// <summary>
    /// Each substructure size has its own minimum and a smaller value throws ArgumentException: 3
    /// for cycles, stars and trees, 2 for chains, parallel structures and groups.
    /// </summary>
    public int CycleSubstructureSize
    {
      get {
        return cycleSubstructureSize;
      }
      set {
        if (value < 3)
        {
          throw new ArgumentException("Minimum cycle size must be at least 3");
        }
        cycleSubstructureSize = value;
      }
    }
    
    public int ChainSubstructureSize
    {
      get {
        return chainSubstructureSize;
      }
      set {
        if (value < 2)
        {
          throw new ArgumentException("Chain size (number of nodes) must at least be 2");
        }
        chainSubstructureSize = value;
      }
    }
    
    public int ParallelSubstructureSize
    {
      get {
        return parallelSubstructureSize;
      }
      set {
        if (value < 2)
        {
          throw new ArgumentException("Parallel structure size (number of inner nodes) must at least be 2");
        }
        parallelSubstructureSize = value;
      }
    }
    
    public int StarSubstructureSize
    {
      get {
        return starSubstructureSize;
      }
      set {
        if (value < 3)
        {
          throw new ArgumentException("Star structure size (number of nodes) must at least be 3");
        }
        starSubstructureSize = value;
      }
    }
    
    public int TreeSubstructureSize
    {
      get {
        return treeSubstructureSize;
      }
      set {
        if (value < 3)
        {
          throw new ArgumentException("Minimum tree size must be at least 3");
        }
        treeSubstructureSize = value;
      }
    }
    
    public int GroupSubstructureSize
    {
      get {
        return groupSubstructureSize;
      }
      set {
        if (value < 2)
        {
          throw new ArgumentException(
            "Group size (number of nodes) must at least be 2");
        }
        groupSubstructureSize = value;
      }
    }
    
    /// <summary>
    /// Range [0,1]; ConfigureSubstructureLayout maps it to its parameter bands and
    /// CreateConstraintLayout passes it to the forces as the quality value.
    /// </summary>
    public double CompactnessFactor
    {
      get {
        return compactnessFactor;
      }
      set {
        if (value < 0 || value > 1 )
        {
          throw new ArgumentException("Compactness must lie within [0,1]");
        }
        compactnessFactor = value;
      }
    }
    
    /// <summary>
    /// Also used as the length and distance parameter of the constraint layout, as a fallback in
    /// ApplyMinimumEdgeLengths and, truncated to int, by the initial and substructure layouts.
    /// </summary>
    public double DefaultPreferredEdgeLength
    {
      get {
        return defaultPreferredEdgeLength;
      }
      set {
        if (value < 0)
        {
          throw new ArgumentException("The preferred edge length is negative: " + value);
        }
        defaultPreferredEdgeLength = value;
      }
    }
    
    public double PreferredMinimumNodeToEdgeDistance
    {
      get {
        return preferredMinimumNodeToEdgeDistance;
      }
      set {
        if (value < 0)
        {
          throw new ArgumentException("Preferred minimum node to edge distance is negative: " + value);
        }
        preferredMinimumNodeToEdgeDistance = value;
      }
    }
    
    internal bool FgeS()
    {
      return considerNodeSizes;
    }
    
    internal void pgeD(bool a)
    {
      considerNodeSizes = a;
    }
    
    public bool Deterministic
    {
      get {
        return deterministic;
      }
      set => deterministic = value;
    }
    
    /// <summary>
    /// Feeds component spacing, overlap removal distances, the leaf offset and the scope distance.
    /// </summary>
    public double DefaultMinimumNodeDistance
    {
      get {
        return minimumNodeDistance;
      }
      set {
        if (value < 0)
        {
          throw new ArgumentException("The minimum node distance is negative: " + value);
        }
        minimumNodeDistance = value;
      }
    }
    
    public bool AllowNodeOverlaps
    {
      get {
        return allowNodeOverlaps;
      }
      set => allowNodeOverlaps = value;
    }
    
    /// <summary>
    /// Null throws ArgumentException. ShapeConstraint.None is compared by reference, so only that
    /// exact instance counts as having no constraint.
    /// </summary>
    [NotNull]
    public ShapeConstraint ShapeConstraint
    {
      get {
        return shapeConstraint;
      }
      set {
        if (value == null)
        {
          throw new ArgumentException("Shape constraint must not be null!");
        }
        shapeConstraint = value;
      }
    }
  }
}
