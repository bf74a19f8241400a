/*
 * Splits a layout graph into page graphs that each fit within a maximum page size, and lays out
 * each page with the core layout. CalculateLayout either lets MultiPageHelper build all pages or
 * runs three phases. First it builds one page per node, with connector nodes for edges that leave
 * the page, and splits pages that are too large into parts joined by proxy and proxy reference
 * nodes. Then it merges pages greedily through a weighted meta graph (MergeQueue) and folds small
 * pages into neighbors. Finally it places small pages side by side and replaces connector pairs
 * that ended up on one page by routed edges. All steps share the per-run state set in Initialize:
 * the MultiPageLayoutContext holding infos and id lookups, the bounds cache, the modified-page set
 * and the grouping tables, which FinalizePages releases before the Result goes to LayoutCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Partial;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Multipage
{
  /// <summary>
  /// Layout stage that handles the complete multi-page layout including calling a core layout on every page.
  /// </summary>
  public class MultiPageLayout : LayoutStageBase
  {
    /// <summary>
    /// Data key for the cluster id of each node.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<object> NodeClusterIdDataKey = bXdP.sXg5;

    /// <summary>
    /// Data key for the unique id of each node.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<object> NodeIdDataKey = bXdP.gXgy;

    /// <summary>
    /// Data key for the unique id of each edge.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<object> EdgeIdDataKey = bXdP.XXg7;

    /// <summary>
    /// Data key for the unique id of each edge label.
    /// </summary>
    [NotNull]
    public static readonly EdgeLabelDataKey<object> EdgeLabelIdDataKey = bXdP.eXgX;

    /// <summary>
    /// Data key for the unique id of each node label.
    /// </summary>
    [NotNull]
    public static readonly NodeLabelDataKey<object> NodeLabelIdDataKey = bXdP.TXgN;

    /// <summary>
    /// Data key for the ids that determine which edges share a multi-edge connector.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<object> MultiEdgeConnectorIdDataKey = bXdP.JXgg;

    /// <summary>
    /// Keys that DataCopier does not carry over to page copies: the id keys and the grouping keys
    /// are maintained by this stage for each page itself (agqZ registers a fresh
    /// GroupNodePaddingDataKey mapper and YgtI copies preferred label placements directly), so the
    /// input's mappers for them are not wrapped onto copies.
    /// </summary>
    private static readonly HashSet<object> NonCopiedDataKeys = new HashSet<object>
    {
      LayoutKeys.GroupNodePaddingDataKey,
      LayoutKeys.MinimumGroupNodeSizeDataKey,
      NodeClusterIdDataKey,
      NodeIdDataKey,
      EdgeIdDataKey,
      EdgeLabelIdDataKey,
      NodeLabelIdDataKey,
      MultiEdgeConnectorIdDataKey,
      EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey
    };

    /// <summary>
    /// Area that a page layout must fit in; Agt4 tests against it, and it sizes the dummy page node
    /// of ApplyPartialLayout and the routing area of JoinConnectors. The setter rejects
    /// non-positive sides.
    /// </summary>
    private SizeD maximumPageSize;
    /// <summary>
    /// Time budget of one run, measured from startTime; TimeSpan.MaxValue makes GetRemainingTime
    /// return MaxValue, so no step gets a finite limit from it.
    /// </summary>
    private TimeSpan stopDuration;
    /// <summary>
    /// Assigned only in the constructor; MergeQueue reads it to decide whether candidates are grown
    /// as neighborhoods around a current meta node or taken one edge at a time from the cost queue.
    /// </summary>
    private readonly bool expandNeighborhoods;
    /// <summary>
    /// Start of the current run, set in Initialize; HasTimeLeft and GetRemainingTime measure
    /// against it.
    /// </summary>
    private DateTime startTime;
    /// <summary>
    /// Working list of page graphs; phases replace or edit it in place, FinalizePages swaps in the
    /// final list, and it is set to null once the Result holds it.
    /// </summary>
    private List<LayoutGraph> pageGraphs;
    /// <summary>
    /// Graph given to CalculateLayout, after its group nodes were taken out of the grouping when
    /// that applies.
    /// </summary>
    private LayoutGraph inputGraph;
    /// <summary>
    /// Per-run store of node, edge and label infos and of the lookups between ids and page items;
    /// created in Initialize, passed to the Result, then cleared from this field.
    /// </summary>
    private MultiPageLayoutContext layoutContext;
    /// <summary>
    /// For each page, the set of parent ids for which agqZ created containers on it; null when
    /// grouping is off. ShareClusters and rgqG compare these sets between pages.
    /// </summary>
    private Myk<LayoutGraph, HashSet<object>> graphClusters;
    /// <summary>
    /// Pages produced by joins and merges; only these are copied and laid out again in
    /// FinalizePages.
    /// </summary>
    private HashSet<LayoutGraph> modifiedGraphs;
    /// <summary>
    /// Bounds per page as read by GetBounds; an entry has to be removed when the page's layout
    /// changes, as DisposePage and CreateInitialPages do, and Join stores the computed bounds of a
    /// joined page directly.
    /// </summary>
    private Myk<LayoutGraph, RectD> boundsCache;
    /// <summary>
    /// Maps each input node id to the id of its parent, or null at top level; non-null only while
    /// grouping is active, and the grouping helpers return early when it is null.
    /// </summary>
    private DictionaryMapper<object, object> parentIds;
    /// <summary>
    /// Padding of each parent id, read from the input's GroupNodePaddingDataKey mapper; agqZ
    /// assigns it to the containers it creates.
    /// </summary>
    private Myk<object, InsetsD?> groupPaddings;
    private int additionalParentCount;
    /// <summary>
    /// Labeling pass that Ygqb runs in place of the plain core layout when it is enabled.
    /// </summary>
    private readonly GenericLabeling genericLabeling;

    private bool useProxyReferenceNodes = true;
    private MultiPageElementFactory elementFactory = new MultiPageElementFactory();
    /// <summary>
    /// ConnectorKey uses this policy only when the graph has no MultiEdgeConnectorIdDataKey mapper.
    /// </summary>
    private MultiEdgeConnectorPolicy multiEdgeConnectorPolicy = MultiEdgeConnectorPolicy.Share;
    /// <summary>
    /// When false, CompactPages skips cgtz, which joins small pages whether or not they are linked.
    /// </summary>
    private bool multipleComponentsOnSinglePage = true;

    /// <summary>
    /// Creates a new instance of <see cref="MultiPageLayout"/> that uses the given <paramref name="coreLayout"/>
    /// for the arrangement of the nodes within each page.
    /// </summary>
    public MultiPageLayout([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
    {
      // Starts disabled with edge-label scope and a 1 ms stop duration; Ygqb wraps the core layout
      // with it only after Enabled is set.
      genericLabeling = new GenericLabeling
      {
        Enabled = false,
        Scope = LabelingScope.EdgeLabels,
        StopDuration = TimeSpan.FromMilliseconds(1)
      };

      // Defaults: 1000 x 1000 pages, no time limit, grouping for all node kinds and neighborhood
      // expansion in MergeQueue.
      maximumPageSize = new SizeD(1000, 1000);
      stopDuration = TimeSpan.MaxValue;
      GroupingPolicy = MultiPageGroupingPolicy.AllNodes;
      expandNeighborhoods = true;
    }

    /// <summary>
    /// Specifies whether to consider additional proxy nodes representing neighbors/predecessors of the nodes of a page.
    /// <para>
    /// The use of proxy nodes facilitates an intuitive layout and routing of edge connectors. However, the overall
    /// layout area may be extended. If <c>false</c> 'proxy reference nodes' representing the original nodes are used.
    /// </para>
    /// <para>
    /// The default value is <c>true</c>.
    /// </para>
    /// </summary>
    public bool UseProxyReferenceNodes
    {
      get { return useProxyReferenceNodes; }
      set { useProxyReferenceNodes = value; }
    }

    /// <summary>
    /// Specifies whether strict separation of different clusters is required on each page.
    /// <para>
    /// If <c>true</c> a page will not contain nodes from more than one cluster.
    /// </para>
    /// <para>
    /// The default value is <c>false</c>.
    /// </para>
    /// </summary>
    public bool StrictClusterSeparation { get; set; } = false;

    /// <summary>
    /// Gets or sets the <see cref="MultiPageElementFactory"/> used by this instance.
    /// <para>
    /// This factory is responsible for the creation of the following elements: connector nodes, proxy nodes, proxy
    /// reference nodes, proxy reference edges, connector edges, and proxy edges.
    /// </para>
    /// </summary>
    [NotNull]
    public MultiPageElementFactory ElementFactory
    {
      get { return elementFactory; }
      set { elementFactory = value; }
    }

    /// <summary>
    /// Callback to inspect the layout result - <see cref="MultiPageLayout.Result"/> - after the execution of this
    /// layout stage.
    /// </summary>
    [CanBeNull]
    public Action<MultiPageLayout.Result> LayoutCallback { get; set; }

    /// <summary>
    /// Specifies the number of additional parent nodes for proxy nodes.
    /// <para>
    /// The value must not be negative. The default value is <c>0</c>.
    /// </para>
    /// </summary>
    public int AdditionalParentCount
    {
      get { return additionalParentCount; }
      set
      {
        // Zero is allowed; any negative value throws and leaves the stored count unchanged.
        if (value < 0) throw new ArgumentException("Additional parent count must not be negative.");
        additionalParentCount = value;
      }
    }

    /// <summary>
    /// Specifies a policy on how edges between the same pair of nodes are connected via multi-page connectors.
    /// <para>
    /// If the graph holds data for <see cref="MultiEdgeConnectorIdDataKey"/> this policy is overwritten by the data:
    /// edges with the same id between the same pair of nodes share a connector.
    /// </para>
    /// <para>
    /// The default value is <see cref="MultiEdgeConnectorPolicy.Share"/>, i.e. edges that connect the same pair of nodes
    /// in the same direction and edges with an opposite direction share a connector.
    /// </para>
    /// </summary>
    public MultiEdgeConnectorPolicy MultiEdgeConnectorPolicy
    {
      get { return multiEdgeConnectorPolicy; }
      set { multiEdgeConnectorPolicy = value; }
    }

    /// <summary>
    /// Specifies which kind of nodes can be grouped into clusters.
    /// <para>
    /// The default value is <see cref="MultiPageGroupingPolicy.AllNodes"/>.
    /// </para>
    /// </summary>
    public MultiPageGroupingPolicy GroupingPolicy { get; set; }

    /// <summary>
    /// Specifies the duration after which the layout computation will be aborted and the current result will
    /// be drawn.
    /// <para>
    /// The default value is <see cref="TimeSpan.MaxValue"/>.
    /// </para>
    /// </summary>
    public TimeSpan StopDuration
    {
      get { return stopDuration; }
      set
      {
        // Zero is accepted; then HasTimeLeft is false from the start and the time-guarded steps of
        // CombinePages and CompactPages are skipped.
        if (value.Ticks < 0) throw new ArgumentException("Invalid duration " + value.ToString());
        stopDuration = value;
      }
    }

    /// <summary>
    /// This <see cref="GenericLabeling"/> is applied after the core layout.
    /// <para>
    /// By default, it is not enabled, because the different layout algorithms can usually cope better with edge labels
    /// then this processor, but it can be enabled by setting
    /// <see cref="GenericLabeling.Enabled">GenericLabeling.Enabled</see> to <c>true</c>. If this option is used, you
    /// should verify that <see cref="GenericLabeling.StopDuration">GenericLabeling.StopDuration</see> has a reasonable
    /// value.
    /// </para>
    /// </summary>
    [NotNull]
    public GenericLabeling GenericLabeling { get { return genericLabeling; } }

    /// <summary>
    /// Allows to determine whether connected components (i.e. clusters) in the graph become part of the same page or
    /// a new page.
    /// </summary>
    public bool MultipleComponentsOnSinglePage
    {
      get { return multipleComponentsOnSinglePage; }
      set { multipleComponentsOnSinglePage = value; }
    }

    /// <summary>
    /// Gives package code the context of the current run; it is null before the first run and after
    /// each run, because CalculateLayout clears the field once the Result is built.
    /// </summary>
    internal MultiPageLayoutContext CgtH()
    {
      return layoutContext;
    }

    /// <summary>
    /// Resets the per-run state; it must run before any page is built, since the helpers read
    /// layoutContext, modifiedGraphs, boundsCache and the grouping tables set here.
    /// </summary>
    private void Initialize(LayoutGraph graph)
    {
      startTime = TimeLimitClock.Start();
      inputGraph = graph;
      layoutContext = new MultiPageLayoutContext(graph);
      modifiedGraphs = new HashSet<LayoutGraph>();
      pageGraphs = new List<LayoutGraph>();
      boundsCache = new Myk<LayoutGraph, RectD>();
      Touch(TimeLimitClock.CurrentMilliseconds());
      // Must follow the creation of layoutContext, because the grouping tables are keyed by node
      // ids read from it.
      InitializeGrouping();
    }

    /// <summary>
    /// Second phase: merges linked pages, then folds small pages into neighbors, each step only
    /// while the overall time is not used up.
    /// </summary>
    private void CombinePages()
    {
      if (HasTimeLeft())
      {
        // Non-pairwise merge of neighborhoods of up to two pages with 70% of the remaining time;
        // with removeFullPages, pages that fill most of a page leave the queue when a merge with
        // them fails. Example: 10 s budget and 4 s elapsed give this step 4.2 s.
        MergePages(pageGraphs, GetRemainingTime(.7), false, true, 2);
      }

      if (HasTimeLeft())
      {
        // Pages of at most six nodes are merged into a page they are linked to, using half of what
        // time remains then.
        MergeSmallGraphs(6, GetRemainingTime(.5));
      }
    }

    /// <summary>
    /// Third phase: places small pages next to each other and removes connector pairs that share a
    /// page.
    /// </summary>
    private void CompactPages()
    {
      if (HasTimeLeft())
      {
        // Only pages linked through a connector node are joined in this step.
        JoinNeighborPages(true, pageGraphs);
      }

      if (HasTimeLeft() && MultipleComponentsOnSinglePage)
      {
        // Joins small pages regardless of links; skipped when each component should get its own
        // page.
        cgtz(pageGraphs);
      }

      if (HasTimeLeft())
      {
        // Runs last so that connector pairs brought onto one page by the joins above are found.
        DissolveConnectors(pageGraphs, GetRemainingTime());
      }
    }

    /// <summary>
    /// Registers a node built elsewhere: points the info at the node, stores it, and passes the
    /// node with the info's id to SetPageNode so later lookups by that id find it.
    /// </summary>
    internal void xgt9(Node node, MultiPageNodeInfo data)
    {
      data.LayoutNode = node;
      layoutContext.SetNodeInfo(node, data);
      layoutContext.SetPageNode(node, data.GetNodeId());
    }

    /// <summary>
    /// Creates a connector edge between a connector node and a page node for originalEdge. The new
    /// edge keeps originalEdge's id, so id-based lookups still lead to the input edge; atTarget
    /// tells the factory whether the input edge ended at the page node. The factory only receives
    /// the context, so ResultGraph is set to the page first.
    /// </summary>
    internal Edge jgtc(LayoutGraph graph, Node source, Node target, Edge originalEdge, bool atTarget)
    {
      layoutContext.ResultGraph = graph;
      object edgeId = layoutContext.GetEdgeId(originalEdge);
      Edge edge = ElementFactory.CreateConnectorEdge(layoutContext, source, target, edgeId, atTarget);
      layoutContext.SetEdgeInfo(edge, new MultiPageEdgeInfo(edge, edge, edgeId, layoutContext));
      layoutContext.SetPageEdge(edge, edge);
      return edge;
    }

    /// <summary>
    /// Creates the connector node for one group of equivalent edges. The node id given to the
    /// factory is the opposite node's own id when it is an original node and its represented id
    /// otherwise, so a connector always names an input node. The ConnectorKey of the first edge
    /// goes into the node info; LinkConnectors and MergeGraphs pair connectors whose ConnectorId
    /// values are equal.
    /// </summary>
    internal Node lgtt(LayoutGraph graph, YList<Edge> edges, Node opposite)
    {
      layoutContext.ResultGraph = graph;
      MultiPageNodeInfo data = layoutContext.GetNodeInfo(opposite);
      object id = data.GetNodeType() == MultiPageNodeType.Original ? data.GetNodeId() : data.RepresentedNodeId;
      Node node = ElementFactory.CreateConnectorNode(layoutContext, GetEdgeIds(edges), id);
      ConnectorKey key = new ConnectorKey(this, edges.First);
      layoutContext.SetNodeInfo(node, new MultiPageNodeInfo(node, node, key, id, layoutContext));
      layoutContext.SetPageNode(node, node);
      return node;
    }

    /// <summary>
    /// Collects the ids of the edges in list order, as passed to the connector node factory.
    /// </summary>
    private YList<object> GetEdgeIds(YList<Edge> edges)
    {
      YList<object> ids = new YList<object>();
      foreach (Edge edge in edges)
      {
        ids.Add(layoutContext.GetEdgeId(edge));
      }

      return ids;
    }

    internal void egtk(MultiPageNodeInfo data, object reference)
    {
      data.ReferencingNodeId = reference;
    }

    /// <summary>
    /// Creates a proxy standing for original on another page. Its info carries the same represented
    /// id as original (original's own id when original is an original node), no referencing id yet
    /// and original's label cluster, so MergeGraphs can later fuse it with other nodes representing
    /// the same input node. The proxy is passed to SetPageNode as its own id.
    /// </summary>
    private Node CreateProxyNode(LayoutGraph graph, Node original)
    {
      layoutContext.ResultGraph = graph;
      MultiPageNodeInfo originalData = layoutContext.GetNodeInfo(original);
      Node proxy = ElementFactory.CreateProxyNode(layoutContext, originalData.RepresentedNodeId);
      object id = originalData.GetNodeType() == MultiPageNodeType.Original ? originalData.GetNodeId() : originalData.RepresentedNodeId;
      MultiPageNodeInfo data = new MultiPageNodeInfo(proxy, proxy, null, id, MultiPageNodeType.Proxy, originalData.LabelClusterId, layoutContext);
      layoutContext.SetNodeInfo(proxy, data);
      layoutContext.SetPageNode(proxy, proxy);
      return proxy;
    }

    /// <summary>
    /// Turns an existing node into a proxy of original; unlike CreateProxyNode, the referencing id
    /// is set to the represented id at once.
    /// </summary>
    internal void NgtV(Node proxy, Node original)
    {
      MultiPageNodeInfo originalData = layoutContext.GetNodeInfo(original);
      object id = originalData.GetNodeType() == MultiPageNodeType.Original ? originalData.GetNodeId() : originalData.RepresentedNodeId;
      MultiPageNodeInfo data = new MultiPageNodeInfo(proxy, proxy, id, id, MultiPageNodeType.Proxy, originalData.LabelClusterId, layoutContext);
      layoutContext.SetNodeInfo(proxy, data);
      layoutContext.SetPageNode(proxy, proxy);
    }

    /// <summary>
    /// Creates a 30 x 30 container on the page for the parent node original; its info carries
    /// original's id, which lets agqZ look up that id's own parent and nest containers.
    /// </summary>
    private Node CreateGroupNode(LayoutGraph graph, Node original)
    {
      Node groupNode = graph.CreateGroupNode(null, new RectD(0, 0, 30, 30));
      object id = layoutContext.GetNodeId(original);
      layoutContext.SetNodeInfo(groupNode, new MultiPageNodeInfo(groupNode, groupNode, id, layoutContext));
      layoutContext.SetPageNode(groupNode, groupNode);
      return groupNode;
    }

    /// <summary>
    /// Creates the ProxyReference-typed edge from a proxy reference node to the node it sits next
    /// to; the factory also receives the proxy's id.
    /// </summary>
    internal Edge TgtF(LayoutGraph graph, Node source, Node target, Node proxy)
    {
      layoutContext.ResultGraph = graph;
      object proxyId = layoutContext.GetNodeId(proxy);
      Edge edge = ElementFactory.CreateProxyReferenceEdge(layoutContext, source, target, proxyId);
      layoutContext.SetEdgeInfo(edge, new MultiPageEdgeInfo(edge, edge, MultiPageEdgeType.ProxyReference, layoutContext));
      layoutContext.SetPageEdge(edge, edge);
      return edge;
    }

    /// <summary>
    /// Creates an edge from the proxy to a neighbor in place of originalEdge; the new edge's info
    /// is built from originalEdge's info and the factory also gets the id of the node that the
    /// proxy stands for.
    /// </summary>
    private Edge CreateProxyEdge(LayoutGraph graph, Node source, Node target, Edge originalEdge, Node original)
    {
      layoutContext.ResultGraph = graph;
      MultiPageEdgeInfo edgeData = layoutContext.GetEdgeInfo(originalEdge);
      object originalId = layoutContext.GetNodeId(original);
      Edge edge = ElementFactory.CreateProxyEdge(layoutContext, source, target, edgeData.GetId(), originalId);
      layoutContext.SetEdgeInfo(edge, new MultiPageEdgeInfo(edge, edgeData));
      layoutContext.SetPageEdge(edge, edge);
      return edge;
    }

    /// <summary>
    /// Creates a proxy reference node for the proxy and stores the new node as the proxy's
    /// ReferencingNodeId; that link is what GetNeighborPages, dgqz and hgqo follow to find the
    /// proxy reference's page.
    /// </summary>
    internal Node Ogt0(LayoutGraph graph, Node proxy)
    {
      layoutContext.ResultGraph = graph;
      object proxyId = layoutContext.GetNodeId(proxy);
      Node node = ElementFactory.CreateProxyReferenceNode(layoutContext, proxyId);
      layoutContext.SetNodeInfo(node, new MultiPageNodeInfo(node, node, proxyId, MultiPageNodeType.ProxyReference, layoutContext));
      layoutContext.SetPageNode(node, node);
      layoutContext.GetNodeInfo(proxy).ReferencingNodeId = node;
      return node;
    }

    /// <summary>
    /// Copies each label of source onto target with the same layout and position. A preferred
    /// placement is copied only when both graphs have a placement mapper and the source label has a
    /// placement, and the label info is cloned only when the source label has one.
    /// </summary>
    internal static void YgtI(Edge source, Edge target, MultiPageLayoutContext context)
    {
      IMapper<EdgeLabel, EdgeLabelPreferredPlacement> sourcePlacements = source.Graph.Context.GetItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
      IMapper<EdgeLabel, EdgeLabelPreferredPlacement> targetPlacements = target.Graph.Context.GetItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
      foreach (EdgeLabel label in source.Labels)
      {
        EdgeLabel newLabel = target.ownerGraph.AddLabel(target, label.Layout);
        EdgeLabelPreferredPlacement placement = sourcePlacements != null ? sourcePlacements[label] : null;
        if (placement != null && targetPlacements != null)
        {
          targetPlacements[newLabel] = placement;
        }

        newLabel.CopyPositionFrom(label);
        MultiPageEdgeLabelInfo labelData = context.GetEdgeLabelInfo(label);
        if (labelData != null)
        {
          context.SetEdgeLabelInfo(newLabel, new MultiPageEdgeLabelInfo(labelData));
        }
      }
    }

    /// <summary>
    /// The main layout procedure. The resulting page graphs are passed to the <see cref="LayoutCallback"/>.
    /// </summary>
    /// <param name="graph"></param>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      Result layoutResult = CalculateLayout(graph);
      // Results leave this stage only through the callback; without one the computed pages are
      // dropped.
      LayoutCallback?.Invoke(layoutResult);
    }

    /// <summary>
    /// Runs the whole pipeline and returns the pages together with their context. All four id
    /// mappers must be registered, since copies and merges match nodes, edges and labels across
    /// pages by these ids.
    /// </summary>
    [NotNull]
    private Result CalculateLayout([NotNull] LayoutGraph graph)
    {
      if (graph.Context.GetItemData(NodeIdDataKey) == null)
        throw new ArgumentException("DataProvider NodeIdDataKey is not registered!");
      if (graph.Context.GetItemData(EdgeIdDataKey) == null)
        throw new ArgumentException("DataProvider EdgeIdDataKey is not registered!");
      if (graph.Context.GetItemData(NodeLabelIdDataKey) == null)
        throw new ArgumentException("DataProvider NodeLabelIdDataKey is not registered!");
      if (graph.Context.GetItemData(EdgeLabelIdDataKey) == null)
        throw new ArgumentException("DataProvider EdgeLabelIdDataKey is not registered!");

      // An empty graph gives a Result without pages and with a fresh context, before any per-run
      // state is set.
      if (graph.IsEmpty)
      {
        // empty input graph - return an empty result
        return new Result(Array.Empty<LayoutGraph>(), new MultiPageLayoutContext(graph));
      }

      // hide all group nodes if there are any
      LayoutGraphGrouping grouping = null;
      // Group nodes are taken out of the input's grouping for the run only when
      // GraphPathHelpers.HasLayoutGrid reports true, and the grouping is restored at the end; on
      // pages, containers are rebuilt from parentIds instead.
      if (GraphPathHelpers.HasLayoutGrid(graph))
      {
        grouping = LayoutGraphGrouping.ReplaceGrouping(graph, graph.IsGroupNode, graph.GetParent);
      }

      Initialize(graph);

      MultiPageHelper pageHelper = new MultiPageHelper(this);
      // When MultiPageHelper accepts the graph, it builds all pages and the three phases below are
      // skipped.
      if (pageHelper.Nghw(inputGraph))
      {
        pageGraphs = pageHelper.NghT(inputGraph);
      }
      else
      {
        // Order matters: pages are created one per node, then merged, then compacted, and each
        // phase works on the pageGraphs list left by the previous one.
        CreateInitialPages();

        CombinePages();

        CompactPages();
      }

      // Runs on both paths so page indices, edge types and released state are the same either way.
      FinalizePages();

      // The Result keeps the list and the context; the fields are cleared so this instance holds
      // no reference to them after the run.
      Result result = new Result(pageGraphs, layoutContext);
      pageGraphs = null;
      layoutContext = null;

      // restore grouping
      grouping?.Restore();

      return result;
    }

    /// <summary>
    /// Builds the final page list. Each page produced by a join or merge is copied without
    /// registering the copies, regrouped and laid out again, and the copy replaces the page only if
    /// it still fits. Every node gets its page's index, and afterwards the grouping tables, cache
    /// and modified set are released, so this has to be the last step of a run.
    /// </summary>
    private void FinalizePages()
    {
      List<LayoutGraph> newGraphList = new List<LayoutGraph>();
      for (int i = 0; i < pageGraphs.Count; i++)
      {
        LayoutGraph g = pageGraphs[i];
        if (modifiedGraphs.Contains(g))
        {
          // The copy handler does not register copies under their ids; that happens below only if
          // the copy is kept.
          LayoutGraph finalGraph = CopyForFinalization(g);
          CopyGroupingFrom(g, finalGraph);

          Ygqb(finalGraph);

          // If the re-laid copy no longer fits, the old page g stays and the copy is left unused.
          if (Agt4(finalGraph))
          {
            g = finalGraph;
            newGraphList.Add(g);
            // construct mappings between nodes and labels
            foreach (Node node in g.Nodes)
            {
              MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
              // Each kept node's LayoutNode is passed with its id to SetPageNode, and edges
              // likewise to SetPageEdge, as tgqw does after merges.
              layoutContext.SetPageNode(data.LayoutNode, data.GetNodeId());
              // update graph information in MultiPageLayoutContext
              data.PageIndex = i;
            }

            foreach (Edge edge in g.Edges)
            {
              MultiPageEdgeInfo data = layoutContext.GetEdgeInfo(edge);
              layoutContext.SetPageEdge(data.edge, data.GetId());
            }
          }
          else
          {
            newGraphList.Add(g);
            foreach (Node node in g.Nodes)
            {
              layoutContext.GetNodeInfo(node).PageIndex = i;
            }
          }
        }
        else
        {
          newGraphList.Add(g);
          foreach (Node node in g.Nodes)
          {
            layoutContext.GetNodeInfo(node).PageIndex = i;
          }
        }

        // determine edge type within MultiPageLayoutContext
        foreach (Edge edge in g.Edges)
        {
          MultiPageEdgeInfo data = layoutContext.GetEdgeInfo(edge);
          MultiPageNodeInfo sourceData = layoutContext.GetNodeInfo(edge.Source);
          MultiPageNodeInfo targetData = layoutContext.GetNodeInfo(edge.Target);
          // An edge touching a proxy at either end becomes a Proxy edge, unless it is already a
          // connector or proxy reference edge, whose type is kept.
          if (sourceData.GetNodeType() == MultiPageNodeType.Proxy || targetData.GetNodeType() == MultiPageNodeType.Proxy)
          {
            if (data.GetEdgeType() != MultiPageEdgeType.Connector && data.GetEdgeType() != MultiPageEdgeType.ProxyReference)
            {
              data.edgeType = MultiPageEdgeType.Proxy;
            }
          }
        }
      }

      pageGraphs = newGraphList;

      // Per-run tables are released here; pageGraphs and layoutContext remain until
      // CalculateLayout has built the Result.
      graphClusters = null;
      modifiedGraphs = null;
      boundsCache = null;
      parentIds = null;
      groupPaddings = null;
    }

    /// <summary>
    /// Removes group nodes without children, including groups that only become empty once their
    /// empty child groups are gone. Example: group P holds only group G, and G is empty; G is
    /// removed, P's count drops from 1 to 0, so P is queued and removed too.
    /// </summary>
    internal void bgt6(LayoutGraph graph)
    {
      if (!graph.IsEmpty && GraphPathHelpers.HasLayoutGrid(graph))
      {
        LayoutGraphGrouping view = LayoutGraphGrouping.CreateReadOnlyView(graph);
        YList<Node> emptyGroups = new YList<Node>();
        // Child counts are read once from a read-only view and then decremented by hand as groups
        // are removed, so the view is not asked again after the graph changes.
        IMapper<Node, int> childCounts = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
        foreach (Node node in graph.Nodes)
        {
          // remove group nodes with no children
          if (view.IsGroupNode(node))
          {
            int childrenCount = view.GetChildren(node).Count;
            childCounts[node] = childrenCount;
            if (childrenCount == 0)
            {
              emptyGroups.Add(node);
            }
          }
        }

        while (emptyGroups.Count != 0)
        {
          Node groupNode = emptyGroups.Pop();
          Node parent = view.GetParent(groupNode);
          if (parent != null)
          {
            int changedCount = childCounts[parent] - 1;
            childCounts[parent] = changedCount;
            if (changedCount == 0)
            {
              emptyGroups.Add(parent);
            }
          }

          graph.Remove(groupNode);
        }
      }
    }

    /// <summary>
    /// Walks the pages in order, and when both connectors of a pair lie on the same page, replaces
    /// them by direct routed edges via JoinConnectors. Each visited connector is stored with its
    /// page index plus one, so an unvisited connector, which reads as 0, never matches page 0. The
    /// time check follows each connector; on timeout the current page still has its emptied groups
    /// removed before returning.
    /// </summary>
    private void DissolveConnectors(List<LayoutGraph> graphs, TimeSpan duration)
    {
      DateTime start = TimeLimitClock.Start();
      // page index + 1 of each connector that was already visited
      IMapper<Node, int> connectorPages = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
      for (int i = 0; i < graphs.Count; i++)
      {
        LayoutGraph g = graphs[i];
        bool changed = false;
        // The node list is copied because JoinConnectors removes both connectors of a pair from
        // the page during this loop.
        foreach (Node node in g.Nodes.ToYList())
        {
          MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
          if (data.GetNodeType() == MultiPageNodeType.Connector)
          {
            Node opposite = layoutContext.GetPageNode(data.ReferencingNodeId);
            // The second connector of a pair triggers the join, because the first was stored with
            // this page's number earlier in the loop.
            if (connectorPages[opposite] == i + 1)
            {
              // the opposite connector is in the same page - replace both connectors by edges
              layoutContext.ResultGraph = g;
              if (JoinConnectors(opposite, node, layoutContext))
              {
                modifiedGraphs.Add(g);
                changed = true;
              }
            }

            connectorPages[node] = i + 1;
            if (!IsWithin(start, duration))
            {
              if (changed)
              {
                bgt6(g);
              }
              return;
            }
          }
        }

        if (changed)
        {
          // Fusing connectors can leave a group without children, so emptied groups are removed
          // once per changed page.
          bgt6(g);
        }
      }
    }

    /// <summary>
    /// Dissolves two connectors by adding edges between the neighbors of the connectors.
    /// </summary>
    private bool JoinConnectors([NotNull] Node connector1, [NotNull] Node connector2, [NotNull] MultiPageLayoutContext context)
    {
      // ResultGraph must already be this page; DissolveConnectors sets it before calling.
      LayoutGraph graph = context.ResultGraph;
      YList<Edge> newEdges = FuseConnectors(connector1, connector2, graph, true);

      HashSet<Edge> currentEdges = new HashSet<Edge>(newEdges);
      // Bounds are taken over the page without the new edges, and a page-sized rectangle centred
      // on them is the routing area. Example: bounds centred at (200, 150) with 1000 x 1000 pages
      // give the rectangle (-300, -350, 1000, 1000).
      RectD currentRec = GetPartialBounds(graph, null, Mappers.FromDelegate<Edge, bool>(edge => currentEdges.Contains(edge), null));
      PointD clusterCenter = new PointD(RectangleOps.CenterX(currentRec), RectangleOps.CenterY(currentRec));
      RectD pageBounds = new RectD(clusterCenter.X - maximumPageSize.Width * 0.5, clusterCenter.Y - maximumPageSize.Height * 0.5, maximumPageSize.Width, maximumPageSize.Height);
      IMapper<Edge, bool> selectedEdges = Mappers.FromDelegate<Edge, bool>(edge => currentEdges.Contains(edge), null);
      layoutContext.ResultGraph = graph;
      // Only the new edges are selected for routing; the method reports success in every case.
      RouteEdges(graph, selectedEdges, pageBounds);
      return true;
    }

    /// <summary>
    /// Decides whether a page fits. A page with at most two non-group nodes, or with three when one
    /// is a proxy reference, always fits, which gives the recursive splits a floor. Any other page
    /// must be no wider and no taller than maximumPageSize: with 1000 x 1000, bounds of 1000 x 400
    /// fit and 1001 x 10 do not. The bounds are cached for GetBounds.
    /// </summary>
    internal bool Agt4(LayoutGraph graph)
    {
      int nodeCount = 0;
      int proxyReferenceCount = 0;
      foreach (Node node in graph.Nodes)
      {
        // Counting stops at four non-group nodes, because the rule above only needs to know
        // whether there are more than three.
        if (nodeCount > 3)
        {
          break;
        }

        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        if (data.GetNodeType() != MultiPageNodeType.Group)
        {
          nodeCount++;
          if (data.GetNodeType() == MultiPageNodeType.ProxyReference)
          {
            proxyReferenceCount++;
          }
        }
      }

      if (nodeCount <= 2 || (nodeCount == 3 && proxyReferenceCount > 0))
      {
        return true;
      }

      RectD rectangle = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(graph, graph.Nodes, graph.Edges, true, true, false);
      boundsCache[graph] = rectangle;
      return rectangle.Width <= maximumPageSize.Width && rectangle.Height <= maximumPageSize.Height;
    }

    /// <summary>
    /// Joins small pages in four passes: stacked vertically, then side by side, each first with a
    /// minimum size ratio of 0.8 and then with none. A page counts as small when it fills less than
    /// 80% of the page along the joining direction.
    /// </summary>
    internal void cgtz(List<LayoutGraph> graphs)
    {
      JoinPages(false, .8, .8, graphs);
      JoinPages(true, .8, .8, graphs);
      JoinPages(false, .8, 0d, graphs);
      JoinPages(true, .8, 0d, graphs);
    }

    /// <summary>
    /// Like cgtz but only for pages linked by a node reference, without a size ratio requirement,
    /// vertically first and then side by side.
    /// </summary>
    private void JoinNeighborPages(bool connectorsOnly, List<LayoutGraph> graphs)
    {
      JoinNeighborPagesInDirection(false, .8, 0d, connectorsOnly, graphs);
      JoinNeighborPagesInDirection(true, .8, 0d, connectorsOnly, graphs);
    }

    /// <summary>
    /// Repeatedly takes a small page and tries to join it with one of its small neighbor pages;
    /// after each join, small pages and candidates are recomputed, and the loop ends when a full
    /// scan makes no join. With StrictClusterSeparation, pages with different clusters are never
    /// joined, and a joined page takes the first non-null of the two clusters.
    /// </summary>
    private void JoinNeighborPagesInDirection(bool horizontal, double maxFill, double minRatio, bool connectorsOnly, List<LayoutGraph> graphs)
    {
      List<LayoutGraph> smallPages = GetSmallPages(horizontal, maxFill, graphs);
      // Filled only under StrictClusterSeparation; otherwise Egqn ignores the cluster values read
      // from it.
      Myk<LayoutGraph, object> clusters = new Myk<LayoutGraph, object>();
      if (StrictClusterSeparation)
      {
        foreach (LayoutGraph layoutGraph in smallPages)
        {
          clusters[layoutGraph] = egqH(layoutGraph);
        }
      }

      HashSet<LayoutGraph> layouts = new HashSet<LayoutGraph>(smallPages);

      bool done = true;
      while (done && !CollectionOps.IsNullOrEmpty(smallPages))
      {
        done = false;

        // The flag ends both loops at the first join, because that join disposes pages the lists
        // still hold.
        for (int z = 0; !done && z < smallPages.Count - 1; z++)
        {
          LayoutGraph page = smallPages[z];
          List<LayoutGraph> neighbors = GetNeighborPages(page, horizontal, layouts, connectorsOnly);
          object clusterZ = clusters[page];
          for (int n = 0; !done && n < neighbors.Count; n++)
          {
            LayoutGraph neighbor = neighbors[n];
            object clusterN = clusters[neighbor];
            if (!Egqn(clusterZ, clusterN))
            {
              continue;
            }

            // try to join these layouts
            LayoutGraph joined = TryJoin(page, neighbor, horizontal, minRatio);
            if (joined != null)
            {
              // remove old layout - add new layout
              DisposePage(page, graphs);
              DisposePage(neighbor, graphs);
              graphs.Add(joined);
              modifiedGraphs.Add(joined);
              done = true;
              if (StrictClusterSeparation)
              {
                object newCluster = clusterZ ?? clusterN;
                clusters[joined] = newCluster;
              }
            }
          }
        }

        // Page sizes changed, so small pages and the candidate set are rebuilt from the updated
        // graphs list.
        smallPages = GetSmallPages(horizontal, maxFill, graphs);
        // update layouts
        layouts = new HashSet<LayoutGraph>(smallPages);
      }
    }

    /// <summary>
    /// Removes a page for good: clears the infos of its nodes, edges and labels in the context,
    /// drops the page from the given list, the modified set, the bounds cache and the cluster
    /// table, and empties the graph. Anything needed from the page must be copied before this call.
    /// </summary>
    private void DisposePage([NotNull] LayoutGraph graph, [CanBeNull] List<LayoutGraph> componentList)
    {
      foreach (Node node in graph.Nodes)
      {
        layoutContext.SetNodeInfo(node, null);
        foreach (NodeLabel label in node.Labels)
        {
          layoutContext.SetNodeLabelInfo(label, null);
        }
      }

      foreach (Edge edge in graph.Edges)
      {
        layoutContext.SetEdgeInfo(edge, null);
        foreach (EdgeLabel label in edge.Labels)
        {
          layoutContext.SetEdgeLabelInfo(label, null);
        }
      }

      componentList?.Remove(graph);
      modifiedGraphs.Remove(graph);
      boundsCache.Remove(graph);
      graphClusters?.Remove(graph);
      graph.Clear();
    }

    /// <summary>
    /// Same scheme as JoinNeighborPagesInDirection, but any two small pages may be joined, tried
    /// pair by pair in the order of the sorted list.
    /// </summary>
    private void JoinPages(bool horizontal, double maxFill, double minRatio, List<LayoutGraph> graphs)
    {
      List<LayoutGraph> smallPages = GetSmallPages(horizontal, maxFill, graphs);
      Myk<LayoutGraph, object> clusters = new Myk<LayoutGraph, object>();
      if (StrictClusterSeparation)
      {
        foreach (LayoutGraph layoutGraph in smallPages)
        {
          clusters[layoutGraph] = egqH(layoutGraph);
        }
      }

      bool done = true;
      while (done && !CollectionOps.IsNullOrEmpty(smallPages))
      {
        done = false;

        for (int y = 0; !done && y < smallPages.Count - 1; y++)
        {
          LayoutGraph first = smallPages[y];
          object clusterY = clusters[first];
          for (int x = y + 1; !done && x < smallPages.Count; x++)
          {
            LayoutGraph second = smallPages[x];
            object cluster = clusters[second];
            if (!Egqn(clusterY, cluster))
            {
              continue;
            }

            // try to join these layouts
            LayoutGraph joined = TryJoin(first, second, horizontal, minRatio);
            if (joined != null)
            {
              // remove old layout - add new layout
              DisposePage(first, graphs);
              DisposePage(second, graphs);
              graphs.Add(joined);
              modifiedGraphs.Add(joined);
              done = true;
              if (StrictClusterSeparation)
              {
                object newCluster = clusterY ?? cluster;
                clusters[joined] = newCluster;
              }
            }
          }
        }

        smallPages = GetSmallPages(horizontal, maxFill, graphs);
      }
    }

    /// <summary>
    /// Joins two pages when together they fit along the joining direction with a 50-unit gap and
    /// the smaller cross extent is at least minRatio of the larger. Example, side by side on
    /// 1000-wide pages: widths 400 and 500 give 950, which fits; heights 300 and 500 give 0.6,
    /// which fails at 0.8 but passes at 0. Returns null when no join is made.
    /// </summary>
    private LayoutGraph TryJoin(LayoutGraph first, LayoutGraph second, bool horizontal, double minRatio)
    {
      if (horizontal)
      {
        if (GetWidth(first) + GetWidth(second) + 50 <= maximumPageSize.Width)
        {
          if (((GetHeight(first) < GetHeight(second)) ? (GetHeight(first) / GetHeight(second)) : (GetHeight(second) / GetHeight(first))) >= minRatio)
          {
            return Join(first, second, horizontal);
          }
        }
      }
      else if (GetHeight(first) + GetHeight(second) + 50 <= maximumPageSize.Height)
      {
        if (((GetWidth(first) < GetWidth(second)) ? (GetWidth(first) / GetWidth(second)) : (GetWidth(second) / GetWidth(first))) >= minRatio)
        {
          return Join(first, second, horizontal);
        }
      }

      return null;
    }

    /// <summary>
    /// Copies both pages into a new graph: the first is moved so its bounds start at the origin,
    /// the second is moved to the right of or below it with a 50-unit gap, and no layout runs. The
    /// moves are applied to the source pages before copying; the callers dispose both afterwards.
    /// Example: 400 x 300 joined side by side with 500 x 250 gives offset (450, 0) and cached
    /// bounds 950 x 300.
    /// </summary>
    private LayoutGraph Join(LayoutGraph first, LayoutGraph second, bool horizontal)
    {
      LayoutGraph joined = new LayoutGraph();
      var copier = new GraphCopier(new CopyHandler(this, true));
      var firstLocation = GetLocation(first);
      LayoutGeometry.MoveNodes(first, first.Nodes, -firstLocation.X, -firstLocation.Y);
      copier.CopyGraph(first, joined);

      var secondLocation = GetLocation(second);
      // add additional space for the edge connectors
      PointD offset;
      RectD bounds;
      if (horizontal)
      {
        offset = new PointD(Math.Ceiling(GetWidth(first) + 50), 0);
        bounds = new RectD(0, 0, Math.Ceiling(GetWidth(first) + GetWidth(second) + 50), Math.Ceiling(Math.Max(GetHeight(first), GetHeight(second))));
      }
      else
      {
        offset = new PointD(0, Math.Ceiling(GetHeight(first) + 50));
        bounds = new RectD(0, 0, Math.Ceiling(Math.Max(GetWidth(first), GetWidth(second))), Math.Ceiling(GetHeight(first) + GetHeight(second) + 50));
      }

      LayoutGeometry.MoveNodes(second, second.Nodes, offset.X - secondLocation.X, offset.Y - secondLocation.Y);
      copier.CopyGraph(second, joined);

      // Grouping is copied after both pages, since CopyGroupingFrom matches nodes by id among all
      // nodes of the joined graph.
      CopyGrouping(joined, first, second);

      boundsCache[joined] = bounds;
      return joined;
    }

    /// <summary>
    /// Returns the cached bounds or computes and caches them; whoever changes a page must remove
    /// its entry.
    /// </summary>
    private RectD GetBounds(LayoutGraph graph)
    {
      if (!boundsCache.TryGetValue(graph, out RectD bounds))
      {
        bounds = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(graph, graph.Nodes, graph.Edges, true, true, false);
        boundsCache[graph] = bounds;
      }

      return bounds;
    }

    private PointD GetLocation(LayoutGraph graph)
    {
      RectD bounds = GetBounds(graph);
      return new PointD(bounds.X, bounds.Y);
    }

    private double GetWidth(LayoutGraph graph)
    {
      return GetBounds(graph).Width;
    }

    private double GetHeight(LayoutGraph graph)
    {
      return GetBounds(graph).Height;
    }

    /// <summary>
    /// Selects the pages filling less than maxFill of the page along the joining direction: widths
    /// when joining side by side, heights when stacking. Example with maxFill 0.8 and 1000-wide
    /// pages: 790 wide is small, 800 is not. The result is stably sorted on the other dimension,
    /// with the arguments of Compare swapped to reverse its order.
    /// </summary>
    private List<LayoutGraph> GetSmallPages(bool horizontal, double maxFill, List<LayoutGraph> graphs)
    {
      List<LayoutGraph> result = new List<LayoutGraph>();
      for (int i = 0; i < graphs.Count; i++)
      {
        LayoutGraph g = graphs[i];
        if (((horizontal && ((GetWidth(g) / maximumPageSize.Width) < maxFill)) || (!horizontal && ((GetHeight(g) / maximumPageSize.Height) < maxFill))))
        {
          result.Add(g);
        }
      }

      ListHelpers.StableSort(result, (g1, g2) =>
      {
        if (horizontal)
        {
          return W3.IEnumerableExtensions.Compare(GetHeight(g2), GetHeight(g1));
        }
        else
        {
          return W3.IEnumerableExtensions.Compare(GetWidth(g2), GetWidth(g1));
        }
      });
      return result;
    }

    /// <summary>
    /// Lists the candidate pages that this page's nodes refer to through ReferencingNodeId, each
    /// once and never the page itself; with connectorsOnly only connector nodes count, and
    /// references that resolve to no node are skipped. Sorted as in GetSmallPages.
    /// </summary>
    private List<LayoutGraph> GetNeighborPages(LayoutGraph graph, bool horizontal, HashSet<LayoutGraph> candidates, bool connectorsOnly)
    {
      HashSet<LayoutGraph> found = new HashSet<LayoutGraph>();
      List<LayoutGraph> neighbors = new List<LayoutGraph>();
      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        Node referenced = layoutContext.GetPageNode(data.ReferencingNodeId);

        if (referenced == null) continue;
        if (!connectorsOnly || data.GetNodeType() == MultiPageNodeType.Connector)
        {
          LayoutGraph neighbor = referenced.Graph;
          if (neighbor != graph)
          {
            if (candidates.Contains(neighbor) && !found.Contains(neighbor))
            {
              neighbors.Add(neighbor);
              found.Add(neighbor);
            }
          }
        }
      }

      ListHelpers.StableSort(neighbors, (g1, g2) =>
      {
        if (horizontal)
        {
          return W3.IEnumerableExtensions.Compare(GetHeight(g2), GetHeight(g1));
        }
        else
        {
          return W3.IEnumerableExtensions.Compare(GetWidth(g2), GetWidth(g1));
        }
      });
      return neighbors;
    }

    /// <summary>
    /// First phase: builds one page per non-group input node, adds connectors for its outside
    /// edges, regroups and lays it out. A page that does not fit is split: the node is separated
    /// from the rest by a proxy, both sides are split recursively until each part fits, and parts
    /// are merged where they can be. Pages of clustered nodes are collected per cluster and merged,
    /// joined and compacted within the cluster before joining pageGraphs; other pages join it
    /// directly.
    /// </summary>
    private void CreateInitialPages()
    {
      YList<object> clusterIds = new YList<object>();
      Myk<object, List<LayoutGraph>> clusterPages = new Myk<object, List<LayoutGraph>>();
      // The copier registers each copy under its input id, so id lookups made while building the
      // page find the copy.
      GraphCopier copier = new GraphCopier(new CopyHandler(this, true));
      List<LayoutGraph> createdPages = new List<LayoutGraph>();
      foreach (Node node in inputGraph.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        if (data.GetNodeType() != MultiPageNodeType.Group)
        {
          LayoutGraph page = CopyNode(node, copier);
          // Connectors are created before grouping and layout, since they take part in both and in
          // the fit test.
          CreateConnectors(page);
          agqZ(page);
          Ygqb(page);
          if (Agt4(page))
          {
            if (data.ClusterId != null)
            {
              if (!clusterPages.ContainsKey(data.ClusterId))
              {
                clusterPages[data.ClusterId] = new List<LayoutGraph>();
                clusterIds.Add(data.ClusterId);
              }
              clusterPages[data.ClusterId].Add(page);
            }
            else
            {
              pageGraphs.Add(page);
            }

            // createdPages holds each page whose connectors are paired later in LinkConnectors.
            createdPages.Add(page);
          }
          else
          {
            // The cached bounds belong to the oversized layout that ExtractNode is about to
            // change.
            boundsCache.Remove(page);
            Node original = layoutContext.GetPageNode(data.GetNodeId());
            // Rank 0 makes the input node the preferred representative when MergeGraphs fuses
            // copies of it; proxies from SplitRecursively get higher ranks.
            layoutContext.GetNodeInfo(original).Rank = 0;
            Node proxy = ExtractNode(page, original);
            List<LayoutGraph> parts = new List<LayoutGraph>();
            // The proxy's page holds all connectors of the node and is split by halving them.
            CollectionOps.AddAll(parts, SplitByConnectors(proxy.Graph, original, layoutContext.GetNodeId(proxy)));
            // The node's own page now holds only the node and, if used, its proxy reference, so it
            // is regrouped and laid out again before it is split.
            agqZ(page);
            Ygqb(page);
            CollectionOps.AddAll(parts, SplitRecursively(page, data.GetNodeId()));
            if (data.ClusterId != null)
            {
              LayoutGraph originalPage = layoutContext.GetPageNode(data.GetNodeId()).Graph;
              createdPages.Add(originalPage);
              // The node's own page goes to its cluster's list rather than into the parts.
              parts.Remove(originalPage);
              if (!clusterPages.ContainsKey(data.ClusterId))
              {
                clusterPages[data.ClusterId] = new List<LayoutGraph>();
                clusterIds.Add(data.ClusterId);
              }
              clusterPages[data.ClusterId].Add(originalPage);
            }

            if (HasTimeLeft())
            {
              // Parts are merged in neighborhoods of two without their own time limit, but only
              // while the overall time is not used up.
              MergePages(parts, TimeSpan.MaxValue, false, false, 2);
            }

            CollectionOps.AddAll(pageGraphs, parts);
            CollectionOps.AddAll(createdPages, parts);
          }
        }
      }

      // Connectors can only be paired once all pages exist.
      LinkConnectors(createdPages);

      foreach (object clusterId in clusterIds)
      {
        List<LayoutGraph> pages = clusterPages[clusterId];
        // Per cluster: merges of four and then two pages, a pairwise merge with partial relayout,
        // joins of linked pages, joins of any small pages, and dissolving of connector pairs, all
        // limited to that cluster's list.
        MergePages(pages, GetRemainingTime(), false, false, 4);
        MergePages(pages, GetRemainingTime(), false, false, 2);
        MergePages(pages, GetRemainingTime(), true, false, 2);
        JoinNeighborPages(false, pages);
        cgtz(pages);
        DissolveConnectors(pages, GetRemainingTime());
        CollectionOps.AddAll(pageGraphs, pages);
      }
    }

    /// <summary>
    /// Deals the nodes into two halves: nodes with incoming edges first, then the others,
    /// alternating and starting with the second half. Example: A and B with in-edges and C without
    /// give A to half 1, B to half 0 and C to half 1; a single node lands in half 1.
    /// </summary>
    private YList<Node>[] SplitAlternately(YList<Node> nodes)
    {
      var result = new YList<Node>[2];
      result[0] = new YList<Node>();
      result[1] = new YList<Node>();

      YList<Node> withInEdges = new YList<Node>();
      YList<Node> withoutInEdges = new YList<Node>();
      foreach (Node node in nodes)
      {
        if (node.InDegree > 0)
        {
          withInEdges.Add(node);
        }
        else
        {
          withoutInEdges.Add(node);
        }
      }

      int index = 1;
      foreach (Node node in withInEdges)
      {
        result[index % 2].Add(node);
        index++;
      }

      foreach (Node node in withoutInEdges)
      {
        result[index % 2].Add(node);
        index++;
      }

      return result;
    }

    /// <summary>
    /// Separates original from the rest of its page. Grouping is removed and a proxy of original is
    /// created, with a proxy reference next to original when UseProxyReferenceNodes is set,
    /// otherwise the proxy refers to original's id. Every edge of the other nodes gets a proxy edge
    /// to the proxy; the other nodes and the proxy are then copied to a new page, regrouped, laid
    /// out and removed here. Returns the proxy's node on the new page.
    /// </summary>
    private Node ExtractNode(LayoutGraph graph, Node original)
    {
      SgqC(graph);

      YList<Node> otherNodes = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        if (node != original)
        {
          otherNodes.Add(node);
        }
      }

      Node proxy = CreateProxyNode(graph, original);
      Node proxyReference;
      if (UseProxyReferenceNodes)
      {
        proxyReference = Ogt0(graph, proxy);
      }
      else
      {
        proxyReference = null;
        MultiPageNodeInfo originalData = layoutContext.GetNodeInfo(original);
        layoutContext.GetNodeInfo(proxy).ReferencingNodeId = originalData.GetNodeId();
      }

      foreach (var node in otherNodes)
      {
        // Edges are snapshotted because proxy edges are added to the same node inside this loop.
        foreach (Edge edge in node.Edges.ToYList())
        {
          CreateProxyEdge(graph, proxy, node, edge, original);
        }
      }

      otherNodes.Add(proxy);
      if (proxyReference != null)
      {
        TgtF(graph, proxyReference, original, proxy);
      }

      LayoutGraph newGraph = CopySubgraph(graph, otherNodes, true);
      agqZ(newGraph);
      Ygqb(newGraph);
      foreach (Node node in otherNodes)
      {
        graph.Remove(node);
      }

      return layoutContext.GetPageNode(proxy);
    }

    /// <summary>
    /// Halves a page's connectors until each part fits. The node registered for originalId keeps
    /// one half; the other half is reconnected to a new proxy of it, whose reference node goes on
    /// original's page. Both halves are copied to new pages, regrouped, laid out and split again,
    /// the second with the proxy as its id, so proxies made there stand for this proxy.
    /// </summary>
    private List<LayoutGraph> SplitByConnectors(LayoutGraph graph, Node original, object originalId)
    {
      if (Agt4(graph))
      {
        return new List<LayoutGraph> {graph};
      }

      SgqC(graph);

      YList<Node> connectors = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        if (data.GetNodeType() == MultiPageNodeType.Connector)
        {
          connectors.Add(data.LayoutNode);
        }
      }

      LayoutGraph originalGraph = original.Graph;
      Node pageNode = layoutContext.GetPageNode(originalId);
      Node proxy = CreateProxyNode(graph, pageNode);
      Node proxyReference;
      if (UseProxyReferenceNodes)
      {
        proxyReference = Ogt0(originalGraph, proxy);
      }
      else
      {
        proxyReference = null;
        MultiPageNodeInfo originalData = layoutContext.GetNodeInfo(original);
        layoutContext.GetNodeInfo(proxy).ReferencingNodeId = originalData.GetNodeId();
      }

      var parts = SplitAlternately(connectors);
      parts[0].Add(pageNode);
      foreach (var node in parts[1])
      {
        foreach (Edge edge in node.Edges.ToYList())
        {
          CreateProxyEdge(graph, proxy, node, edge, pageNode);
        }
      }

      parts[1].Add(proxy);
      if (proxyReference != null)
      {
        TgtF(originalGraph, proxyReference, original, proxy);
      }

      var result = new List<LayoutGraph>();
      LayoutGraph newGraph1 = CopySubgraph(graph, parts[0], true);
      agqZ(newGraph1);
      Ygqb(newGraph1);
      CollectionOps.AddAll(result, SplitByConnectors(newGraph1, original, originalId));

      LayoutGraph newGraph2 = CopySubgraph(graph, parts[1], true);
      agqZ(newGraph2);
      Ygqb(newGraph2);
      CollectionOps.AddAll(result, SplitByConnectors(newGraph2, original, proxy));

      return result;
    }

    /// <summary>
    /// Splits a page that does not fit by moving half of its connector and proxy reference nodes
    /// behind a new proxy of the node registered for originalId. The first half keeps that node and
    /// the proxy's reference node; both halves are copied to new pages, laid out and split again,
    /// the second with the proxy as its id.
    /// </summary>
    private List<LayoutGraph> SplitRecursively(LayoutGraph graph, object originalId)
    {
      if (Agt4(graph))
      {
        return new List<LayoutGraph> {graph};
      }

      SgqC(graph);

      YList<Node> movableNodes = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        if (data.GetNodeType() == MultiPageNodeType.Connector || data.GetNodeType() == MultiPageNodeType.ProxyReference)
        {
          movableNodes.Add(node);
        }
      }

      Node pageNode = layoutContext.GetPageNode(originalId);
      Node proxy = CreateProxyNode(graph, pageNode);
      Node proxyReference;
      if (UseProxyReferenceNodes)
      {
        proxyReference = Ogt0(graph, proxy);
      }
      else
      {
        proxyReference = null;
        layoutContext.GetNodeInfo(proxy).ReferencingNodeId = originalId;
      }

      int level = layoutContext.GetNodeInfo(pageNode).Rank;
      // Each nesting level raises the rank by one, e.g. input node 0, its proxy 1, a proxy of that
      // proxy 2, so MergeGraphs keeps the representative closest to the input node.
      layoutContext.GetNodeInfo(proxy).Rank = level + 1;

      var parts = SplitAlternately(movableNodes);
      parts[0].Add(pageNode);
      if (proxyReference != null)
      {
        parts[0].Add(proxyReference);
      }

      foreach (var node in parts[1])
      {
        foreach (Edge edge in node.Edges.ToYList())
        {
          CreateProxyEdge(graph, proxy, node, edge, pageNode);
        }
      }

      parts[1].Add(proxy);
      if (proxyReference != null)
      {
        TgtF(graph, proxyReference, pageNode, proxy);
      }

      var result = new List<LayoutGraph>();
      LayoutGraph newGraph1 = CopySubgraph(graph, parts[0], true);
      agqZ(newGraph1);
      Ygqb(newGraph1);
      CollectionOps.AddAll(result, SplitRecursively(newGraph1, originalId));

      LayoutGraph newGraph2 = CopySubgraph(graph, parts[1], true);
      agqZ(newGraph2);
      Ygqb(newGraph2);
      CollectionOps.AddAll(result, SplitRecursively(newGraph2, proxy));

      return result;
    }

    /// <summary>
    /// Pairs connectors across the given pages by ConnectorId: the first connector seen for an id
    /// is kept, and the next one with the same id makes each of the two refer to the other's id
    /// through ReferencingNodeId.
    /// </summary>
    private void LinkConnectors(List<LayoutGraph> graphs)
    {
      Myk<object, Node> connectors = new Myk<object, Node>();
      for (int i = 0; i < graphs.Count; i++)
      {
        foreach (Node node in graphs[i].Nodes)
        {
          MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
          if (data.GetNodeType() == MultiPageNodeType.Connector)
          {
            Node partner = connectors[data.ConnectorId];
            if (partner != null)
            {
              MultiPageNodeInfo partnerData = layoutContext.GetNodeInfo(partner);
              partnerData.ReferencingNodeId = data.GetNodeId();
              data.ReferencingNodeId = partnerData.GetNodeId();
            }
            else
            {
              connectors[data.ConnectorId] = data.LayoutNode;
            }
          }
        }
      }
    }

    /// <summary>
    /// Specifies the maximum size of the page.
    /// </summary>
    [NotNull]
    public SizeD MaximumPageSize
    {
      get { return maximumPageSize; }
      set
      {
        // Both sides must be positive; zero or negative values throw and keep the old size.
        if (value.Width <= 0 || value.Height <= 0)
          throw new ArgumentException("Invalid maximum page size: " + value.ToString());
        maximumPageSize = value;
      }
    }

    private bool HasGroupNodes(LayoutGraph graph)
    {
      return GraphPathHelpers.HasLayoutGrid(graph) && graph.Nodes.Any(graph.IsGroupNode);
    }

    /// <summary>
    /// Builds the grouping tables from the input graph when grouping is enabled and group nodes
    /// exist: each node id maps to its parent's id and each parent id to its padding. While the
    /// tables are null, agqZ, SgqC, LgqI, CopyGroupingFrom and GetNonGroupNodes skip grouping.
    /// </summary>
    private void InitializeGrouping()
    {
      // check for group nodes
      if (GroupingPolicy != MultiPageGroupingPolicy.Never && HasGroupNodes(inputGraph))
      {
        parentIds = new DictionaryMapper<object, object>();
        groupPaddings = new Myk<object, InsetsD?>();
        graphClusters = new Myk<LayoutGraph, HashSet<object>>();

        IMapper<Node, InsetsD?> padding = inputGraph.Context.GetItemData(LayoutKeys.GroupNodePaddingDataKey);
        foreach (Node node in inputGraph.Nodes)
        {
          object id = layoutContext.GetNodeId(node);
          Node p = inputGraph.GetParent(node);
          object parent = (p == null ? null : layoutContext.GetNodeId(p));
          parentIds[id] = parent;
          if (parent != null)
          {
            groupPaddings[parent] = padding?[p];
          }
        }
      }
      else
      {
        // no groups or grouping disabled
        parentIds = null;
        groupPaddings = null;
        graphClusters = null;
      }
    }

    /// <summary>
    /// Returns the time left of StopDuration scaled by factor; an unlimited StopDuration gives
    /// TimeSpan.MaxValue for any factor. Example: 10 s budget, 4 s elapsed and factor 0.5 give 3 s.
    /// </summary>
    private TimeSpan GetRemainingTime(double factor = 1.0)
    {
      if (stopDuration == TimeSpan.MaxValue)
      {
        return TimeSpan.MaxValue;
      }

      TimeSpan current = stopDuration - TimeLimitClock.Elapsed(startTime);
      if (factor != 1.0)
      {
        current = new TimeSpan((long) (current.Ticks * factor));
      }

      return current;
    }

    /// <summary>
    /// True while less than StopDuration has passed since Initialize.
    /// </summary>
    private bool HasTimeLeft()
    {
      return IsWithin(startTime, stopDuration);
    }

    private bool IsWithin(DateTime start, TimeSpan duration)
    {
      return TimeLimitClock.Elapsed(start) < duration;
    }

    /// <summary>
    /// Weight of a page by its links to other pages: the degree of each connector and proxy node
    /// plus, for each proxy reference, the degree of the node it refers to. Example: two connectors
    /// of degree 2 and a proxy of degree 3 give 7. MergeQueue divides connection counts by these
    /// weights when rating merges.
    /// </summary>
    internal int hgqo(LayoutGraph graph)
    {
      int weight = 0;
      // the connectors are responsible for the edges between different graphs, so they are used to calculate the weight
      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        if (data.GetNodeType() == MultiPageNodeType.Connector || data.GetNodeType() == MultiPageNodeType.Proxy)
        {
          weight += node.Degree;
        }
        else if (data.GetNodeType() == MultiPageNodeType.ProxyReference)
        {
          Node referenced = layoutContext.GetPageNode(data.ReferencingNodeId);
          weight += referenced.Degree;
        }
      }

      return weight;
    }

    /// <summary>
    /// Score for two pages sharing group parents: 25 per parent id in both cluster sets, capped at
    /// max, and 0 when grouping is off. Example: 3 shared ids give 75; 5 give 125, capped to 100
    /// for max 100. The smaller set is scanned against the larger.
    /// </summary>
    internal int rgqG(LayoutGraph first, LayoutGraph second, int max)
    {
      if (graphClusters == null)
      {
        return 0;
      }

      HashSet<object> firstClusters = graphClusters[first];
      HashSet<object> secondClusters = graphClusters[second];
      HashSet<object> smaller = firstClusters.Count < secondClusters.Count ? firstClusters : secondClusters;
      HashSet<object> larger = firstClusters.Count < secondClusters.Count ? secondClusters : firstClusters;
      int sharedCount = 0;
      IForwardIterator<object> iterator = W3.CollectionUtil.CreateIterator<object>(smaller);
      while (iterator.HasNext)
      {
        if (larger.Contains(iterator.Next()))
        {
          sharedCount++;
        }
      }
      // cluster weight times number of shared clusters
      return Math.Min(max, sharedCount * 25);
    }

    /// <summary>
    /// Returns ceil(c * 2 * a / b). Example: a = 3 connections, b = 12 combined page weight and c =
    /// 100 give ceil(600 / 12) = 50.
    /// </summary>
    internal static int AgqQ(int a, int b, int c)
    {
      return (int) Math.Ceiling(c * 2.0 * a / b);
    }

    /// <summary>
    /// Folds pages of at most maxNodeCount nodes into a page linked to them by a connector. The
    /// small page's nodes are marked so that only they are laid out again; the merge is kept only
    /// if it fits and no marked node comes within 5 of another node. Then both pages are disposed,
    /// the merged page is queued again if still small, id lookups are refreshed and obsolete nodes
    /// removed; otherwise the next neighbor is tried.
    /// </summary>
    private void MergeSmallGraphs(int maxNodeCount, TimeSpan duration)
    {
      DateTime start = TimeLimitClock.Start();
      YList<LayoutGraph> pending = new YList<LayoutGraph>();
      foreach (LayoutGraph graph in pageGraphs)
        if (graph.Nodes.Count <= maxNodeCount)
        {
          pending.Add(graph);
        }

      // candidates holds the queued pages that still exist; a disposed page may still sit in
      // pending and is skipped by this check.
      HashSet<LayoutGraph> candidates = new HashSet<LayoutGraph>(pending);
      while (pending.Count != 0 && IsWithin(start, duration))
      {
        LayoutGraph graph = pending.Pop();
        object cluster = StrictClusterSeparation ? egqH(graph) : null;
        if (candidates.Contains(graph))
        {
          YList<LayoutGraph> neighbors = new YList<LayoutGraph>();

          HashSet<Node> graphNodes = new HashSet<Node>();
          foreach (Node node in graph.Nodes)
          {
            MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
            if (data.GetNodeType() == MultiPageNodeType.Connector)
            {
              Node opposite = layoutContext.GetPageNode(data.ReferencingNodeId);
              neighbors.Add(opposite.Graph);
            }

            graphNodes.Add(data.LayoutNode);
          }

          foreach (LayoutGraph neighbor in neighbors)
          {
            object neighborCluster = StrictClusterSeparation ? egqH(neighbor) : null;
            // Neighbors in another cluster under strict separation, or sharing a group parent id
            // with the small page, are not merged here.
            if (!Egqn(cluster, neighborCluster) || ShareClusters(neighbor, graph))
              continue;
            YList<Node> obsoleteNodes = new YList<Node>();
            YList<Edge> changedEdges = new YList<Edge>();
            LayoutGraph merged = MergeTwo(neighbor, graph, graphNodes, changedEdges, obsoleteNodes);
            layoutContext.ResultGraph = merged;
            // Changed edges between unmarked nodes are rerouted before the marked nodes are laid
            // out.
            RerouteChangedEdges(changedEdges, merged, graphNodes);
            ApplyIncrementalLayout(merged, Mappers.FromDelegate<Node, bool>(item => graphNodes.Contains(item), null));
            if (Agt4(merged) && !HasOverlaps(merged, graphNodes, 5))
            {
              // remove old layouts
              DisposePage(neighbor, pageGraphs);
              candidates.Remove(neighbor);
              DisposePage(graph, pageGraphs);
              candidates.Remove(graph);
              // add new layout
              pageGraphs.Add(merged);
              modifiedGraphs.Add(merged);
              if (merged.Nodes.Count <= maxNodeCount)
              {
                pending.Add(merged);
                candidates.Add(merged);
              }

              // Id lookups move to the merged page before the obsolete nodes, which live on other
              // pages, are removed.
              tgqw(merged);
              foreach (Node node in obsoleteNodes)
              {
                node.Graph.Remove(node);
              }

              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Reroutes, within the bounds of the whole graph, only the changed edges with neither end
    /// marked; edges at marked nodes are left to the partial layout that follows.
    /// </summary>
    private void RerouteChangedEdges(YList<Edge> changedEdges, LayoutGraph graph, HashSet<Node> markedNodes)
    {
      bool reroute = false;
      IMapper<Edge, bool> selectedEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
      foreach (Edge edge in changedEdges)
      {
        if (!markedNodes.Contains(edge.Source) && !markedNodes.Contains(edge.Target))
        {
          reroute = true;
          selectedEdges[edge] = true;
        }
      }
      if (reroute)
      {
        RectD bounds = graph.GetBounds();
        RouteEdges(graph, selectedEdges, bounds);
      }
    }

    /// <summary>
    /// Lays out only the nodes selected by incrementalNodesDP, with no edge scope.
    /// </summary>
    private void ApplyIncrementalLayout([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, bool> incrementalNodesDP)
    {
      ApplyPartialLayout(graph, incrementalNodesDP, null);
    }

    /// <summary>
    /// Passes each node's LayoutNode and id to SetPageNode and each edge with its id to
    /// SetPageEdge, after the page replaced the pages its items came from.
    /// </summary>
    internal void tgqw(LayoutGraph graph)
    {
      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo nodeData = layoutContext.GetNodeInfo(node);
        layoutContext.SetPageNode(nodeData.LayoutNode, nodeData.NodeId);
      }

      foreach (Edge edge in graph.Edges)
      {
        MultiPageEdgeInfo edgeData = layoutContext.GetEdgeInfo(edge);
        layoutContext.SetPageEdge(edgeData.edge, edgeData.GetId());
      }
    }

    /// <summary>
    /// Bounds of the fixed part: nodes not selected, and edges neither selected nor attached to a
    /// selected node. A null mapper selects nothing.
    /// </summary>
    private RectD GetPartialBounds(LayoutGraph graph, IMapper<Node, bool> partialNodesDP, IMapper<Edge, bool> partialEdgesDP)
    {
      YList<Node> nodes = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        if (partialNodesDP == null || !partialNodesDP[node])
        {
          nodes.Add(node);
        }
      }
      YList<Edge> edges = new YList<Edge>();
      foreach (Edge edge in graph.Edges)
      {
        if (partialEdgesDP == null || !partialEdgesDP[edge])
        {
          if ((partialNodesDP == null || (!partialNodesDP[edge.Source] && !partialNodesDP[edge.Target])))
          {
            edges.Add(edge);
          }
        }
      }
      return zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(graph, nodes.ToArray(), edges.ToArray(), true, true, false);
    }

    /// <summary>
    /// Lays out the selected nodes and edges with PartialLayout around the fixed rest. A page-sized
    /// dummy node centred on the fixed part's bounds becomes the parent of all top-level nodes, so
    /// the partial layout works inside one page area. Missing scope mappers are replaced by a
    /// constant false; both scope keys, the replaced grouping and the dummy are removed again
    /// afterwards.
    /// </summary>
    private void ApplyPartialLayout([NotNull] LayoutGraph graph, IMapper<Node, bool> partialNodesDP,
      [CanBeNull] IMapper<Edge, bool> partialEdgesDP)
    {
      RectD bounds = GetPartialBounds(graph, partialNodesDP, partialEdgesDP);
      PointD center = new PointD(RectangleOps.CenterX(bounds), RectangleOps.CenterY(bounds));
      // page sized dummy group that contains all top-level nodes
      Node pageNode = graph.CreateNode();
      pageNode.Layout.SetSize(maximumPageSize.Width, maximumPageSize.Height);
      pageNode.Layout.SetCenter(center.X, center.Y);
      LayoutGraphGrouping helper = LayoutGraphGrouping.ReplaceGrouping(graph,
        node => node == pageNode || graph.IsGroupNode(node),
        node => node == pageNode ? null : graph.GetParent(node) ?? pageNode);
      PartialLayout partialLayout = new PartialLayout
      {
        CoreLayout = CoreLayout,
        MinimumNodeDistance = 10,
        ConsiderNodeAlignment = true,
        ComponentAssignmentStrategy = ComponentAssignmentStrategy.Connected,
        EdgeRoutingStyle = zaldaNia.Layout.Partial.RoutingStyle.Automatic
      };
      // The partial layout takes the orientation of an OrientationStage found in the core layout
      // when there is one.
      OrientationStage orientationStage = OrientationStage.SearchOrientationStage(CoreLayout);
      partialLayout.LayoutOrientation = orientationStage == null
        ? (PartialLayoutOrientation) (-1)
        : (PartialLayoutOrientation) (int) orientationStage.Orientation;

      if (partialNodesDP != null)
      {
        graph.Context.AddItemData(PartialLayout.NodeScopeDataKey, partialNodesDP);
      }
      else
      {
        graph.Context.AddItemConstantData(PartialLayout.NodeScopeDataKey, false);
      }

      if (partialEdgesDP != null)
      {
        graph.Context.AddItemData(PartialLayout.EdgeScopeDataKey, partialEdgesDP);
      }
      else
      {
        graph.Context.AddItemConstantData(PartialLayout.EdgeScopeDataKey, false);
      }

      partialLayout.ApplyLayout(graph);
      // Restore runs while the dummy still exists, because the replaced grouping names it as
      // parent of the top-level nodes.
      helper.Restore();

      graph.Context.Remove(PartialLayout.NodeScopeDataKey);
      graph.Context.Remove(PartialLayout.EdgeScopeDataKey);

      graph.Remove(pageNode);
    }

    /// <summary>
    /// Reroutes the selected edges inside boundingRectangle. The style follows the fixed edges:
    /// orthogonal or octilinear routing when LayoutGraphUtil reports the fixed edges as such at the
    /// 0.51 threshold; otherwise the selected edges only have their paths reset.
    /// </summary>
    private void RouteEdges([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, bool> selectedEdgesDP,
      [NotNull] RectD boundingRectangle)
    {
      IMapper<Edge, bool> fixedEdges = Mappers.FromDelegate<Edge, bool>(edge => !selectedEdgesDP[edge], null);
      bool orthogonal = LayoutGraphUtil.IsOrthogonal(graph, fixedEdges, .51);
      if (orthogonal || LayoutGraphUtil.IsOctilinear(graph, fixedEdges, .51))
      {
        zaldaNia.Layout.Router.EdgeRouter edgeRouter = new zaldaNia.Layout.Router.EdgeRouter();
        edgeRouter.NodeLabelPlacement = EdgeRouterNodeLabelPlacement.IgnoreGroupLabels;

        if (orthogonal)
        {
          edgeRouter.DefaultEdgeDescriptor.RoutingStyle = zaldaNia.Layout.Router.RoutingStyle.Orthogonal;
        }
        else
        {
          edgeRouter.DefaultEdgeDescriptor.RoutingStyle = zaldaNia.Layout.Router.RoutingStyle.Octilinear;
        }

        // create 4 virtual obstacles
        Node northNode = graph.CreateNode();
        // Four 30-wide dummy nodes frame the rectangle so routes stay inside it. Example: for (0,
        // 0, 1000, 800) the north bar is at (0, -30) with size 1000 x 30, the south at (0, 800),
        // the west at (-30, 0) with size 30 x 800 and the east at (1000, 0).
        northNode.Layout.SetSize(boundingRectangle.Width, 30);
        northNode.Layout.SetLocation(boundingRectangle.X, boundingRectangle.Y - 30);
        Node southNode = graph.CreateNode();
        southNode.Layout.SetSize(boundingRectangle.Width, 30);
        southNode.Layout.SetLocation(boundingRectangle.X, boundingRectangle.Y + boundingRectangle.Height);
        Node westNode = graph.CreateNode();
        westNode.Layout.SetSize(30, boundingRectangle.Height);
        westNode.Layout.SetLocation(boundingRectangle.X - 30, boundingRectangle.Y);
        Node eastNode = graph.CreateNode();
        eastNode.Layout.SetSize(30, boundingRectangle.Height);
        eastNode.Layout.SetLocation(boundingRectangle.X + boundingRectangle.Width, boundingRectangle.Y);

        // The selection is bound to RouteEdgesDataKey only for this call.
        using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, selectedEdgesDP))
        {
          edgeRouter.ApplyLayout(graph);
        }

        // remove dummies
        graph.Remove(northNode);
        // The dummies are removed so they never appear on a page.
        graph.Remove(southNode);
        graph.Remove(westNode);
        graph.Remove(eastNode);
      }
      else
      {
        // no rerouting - ensure that the selected edges have no path
        foreach (Edge edge in graph.Edges)
        {
          if (selectedEdgesDP[edge])
          {
            edge.ResetPath(true);
          }
        }
      }
    }

    /// <summary>
    /// True if any marked node, enlarged by distance on every side, overlaps another node's bounds.
    /// Example: distance 5 turns a 10 x 10 node at (0, 0) into (-5, -5, 20, 20). Each marked node
    /// is tested against all nodes.
    /// </summary>
    private bool HasOverlaps([NotNull] LayoutGraph graph, HashSet<Node> markedNodes, double distance)
    {
      foreach (Node node in graph.Nodes)
      {
        if (markedNodes.Contains(node))
        {
          RectD bounds = node.Layout.Bounds;
          RectD enlarged = new RectD(bounds.X - distance, bounds.Y - distance, bounds.Width + 2 * distance,
            bounds.Height + 2 * distance);
          foreach (Node other in graph.Nodes)
          {
            if (other != node && RectangleOps.Overlaps(other.Layout.Bounds, enlarged))
            {
              return true;
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Two cluster values are compatible unless StrictClusterSeparation is on and both are non-null
    /// and unequal; a page without a cluster can join any page.
    /// </summary>
    internal bool Egqn(object a, object b)
    {
      return (!StrictClusterSeparation) || a == null || b == null || a.Equals(b);
    }

    /// <summary>
    /// Returns the label cluster id of the first original or proxy node that has one, in node
    /// order, or null.
    /// </summary>
    internal object egqH(LayoutGraph graph)
    {
      // only original and proxy nodes have a cluster
      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        MultiPageNodeType type = data.GetNodeType();
        if (type == MultiPageNodeType.Original || type == MultiPageNodeType.Proxy)
        {
          if (data.LabelClusterId != null)
          {
            return data.LabelClusterId;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// True when the two pages have at least one group parent id in common; false when grouping is
    /// off.
    /// </summary>
    private bool ShareClusters(LayoutGraph first, LayoutGraph second)
    {
      if (graphClusters == null)
      {
        return false;
      }

      HashSet<object> firstClusters = graphClusters[first];
      HashSet<object> secondClusters = graphClusters[second];
      IForwardIterator<object> iterator = W3.CollectionUtil.CreateIterator<object>(firstClusters);
      while (iterator.HasNext)
      {
        if (secondClusters.Contains(iterator.Next()))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Lays out a page through GenericLabeling, with the core layout set as its core, when labeling
    /// is enabled, and with the core layout alone otherwise.
    /// </summary>
    internal void Ygqb(LayoutGraph graph)
    {
      if (GenericLabeling.Enabled)
      {
        GenericLabeling.CoreLayout = CoreLayout;
        GenericLabeling.ApplyLayout(graph);
      }
      else
      {
        CoreLayout.ApplyLayout(graph);
      }
    }

    /// <summary>
    /// Merges pages chosen by MergeQueue until no candidate is left or duration runs out, and
    /// writes the surviving pages back into graphs in place. Pairwise mode takes two pages, marks
    /// the smaller one's nodes and lays out only those; otherwise all candidate pages are merged
    /// and fully laid out. A merge that fits (and, pairwise, has no marked node within 5 of
    /// another) is contracted in the queue and its source pages are disposed; otherwise the
    /// candidate is rejected.
    /// </summary>
    private void MergePages([NotNull] List<LayoutGraph> graphs, TimeSpan duration, bool pairwise, bool removeFullPages,
      int neighborhoodSize)
    {
      DateTime start = TimeLimitClock.Start();
      var pages = new YList<LayoutGraph>(graphs);
      // Cells let a merged page be removed from the linked list without a search.
      var pageCells = new Myk<LayoutGraph, ListCell<LayoutGraph>>();
      for (ListCell<LayoutGraph> cell = pages.FirstCell; cell != null; cell = cell.Next)
      {
        LayoutGraph page = cell.Info;
        pageCells[page] = cell;
      }

      // graphs is emptied now and refilled at the end, so callers see only the surviving pages.
      graphs.Clear();

      var queue = new MergeQueue(this, pages, removeFullPages, pairwise ? 2 : neighborhoodSize);
      while (true)
      {
        if (!IsWithin(start, duration))
        {
          break;
        }

        var candidate = queue.NextCandidate();
        if (null == candidate)
        {
          break;
        }

        HashSet<Node> markedNodes;
        List<LayoutGraph> candidateGraphs = candidate.GetGraphs();
        YList<Node> obsoleteNodes = new YList<Node>();
        LayoutGraph merged;
        if (pairwise)
        {
          LayoutGraph first = candidateGraphs[0];
          LayoutGraph second = candidateGraphs[1];

          if (ShareClusters(first, second)) continue;
          LayoutGraph smaller = first.Nodes.Count < second.Nodes.Count ? first : second;
          // CopyHandler adds the copies of these nodes to the same set, so after merging it also
          // marks them in the merged graph.
          markedNodes = new HashSet<Node>(smaller.Nodes.ToYList());

          YList<Edge> changedEdges = new YList<Edge>();
          merged = MergeGraphs(candidateGraphs, markedNodes, changedEdges, obsoleteNodes);

          RerouteChangedEdges(changedEdges, merged, markedNodes);
          ApplyPartialLayout(merged, Mappers.FromDelegate<Node, bool>(node => markedNodes.Contains(node), null), null);
        }
        else
        {
          markedNodes = null;
          merged = MergeGraphs(candidateGraphs, null, null, obsoleteNodes);
          Ygqb(merged);
        }

        if (Agt4(merged))
        {
          if (!pairwise || !HasOverlaps(merged, markedNodes, 5))
          {
            queue.Contract(candidate, merged);
            // Id lookups move to the merged page before its sources are disposed.
            tgqw(merged);
            foreach (Node obsoleteNode in obsoleteNodes)
            {
              obsoleteNode.Graph.Remove(obsoleteNode);
            }

            foreach (LayoutGraph graph in candidateGraphs)
            {
              ListCell<LayoutGraph> cell = pageCells[graph];
              pages.RemoveCell(cell);
              DisposePage(graph, null);
            }

            ListCell<LayoutGraph> mergedCell = pages.AddLast(merged);
            pageCells[merged] = mergedCell;
            continue;
          }
        }

        queue.Reject(candidate);
      }

      foreach (LayoutGraph page in pages)
      {
        graphs.Add(page);
      }
    }

    /// <summary>
    /// Returns whether the given graph already fills most of a page.
    /// </summary>
    internal bool Rgq9([NotNull] LayoutGraph graph)
    {
      // dimension of the bounding box
      double w = GetWidth(graph);
      double h = GetHeight(graph);
      // area of the bounding box of the layout
      double layoutSize = h * w;
      // area of the page
      double pageSize = maximumPageSize.Width * maximumPageSize.Height;
      // Example with 1000 x 1000 pages: 800 x 900 fills 72% and counts as full; 950 x 100 counts
      // through its width ratio of 0.95; 600 x 600 at 36% does not.
      return layoutSize / pageSize > .7d || w / maximumPageSize.Width > .9 || h / maximumPageSize.Height > .9;
    }

    /// <summary>
    /// Copies the given nodes and the edges among them into a new graph; with mapToOriginal the
    /// copies are registered under their ids.
    /// </summary>
    private LayoutGraph CopySubgraph(LayoutGraph graph, YList<Node> nodes, bool mapToOriginal)
    {
      GraphCopier copier = new GraphCopier(new CopyHandler(this, mapToOriginal));
      return copier.CreateCopy(graph, nodes);
    }

    /// <summary>
    /// Copies a whole page without registering the copies; FinalizePages registers them if the copy
    /// is kept.
    /// </summary>
    private LayoutGraph CopyForFinalization(LayoutGraph graph)
    {
      GraphCopier copier = new GraphCopier(new CopyHandler(this, false));
      return copier.CreateCopy(graph);
    }

    private LayoutGraph CopyNode(Node node, GraphCopier copier)
    {
      return copier.CreateCopy(node.Graph, new YList<Node> {node});
    }

    /// <summary>
    /// With grouping active, leaves out group nodes so merges copy no containers; agqZ rebuilds
    /// them on the merged page.
    /// </summary>
    private ILinkedItemEnumerable<Node> GetNonGroupNodes(LayoutGraph graph)
    {
      if (parentIds == null)
      {
        return graph.Nodes;
      }

      YList<Node> nodes = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        if (!graph.IsGroupNode(node))
        {
          nodes.Add(node);
        }
      }

      return nodes;
    }

    private LayoutGraph MergeTwo(LayoutGraph first, LayoutGraph second, HashSet<Node> markedNodes, YList<Edge> changedEdges, YList<Node> obsoleteNodes)
    {
      return MergeGraphs(new List<LayoutGraph> {first, second}, markedNodes, changedEdges, obsoleteNodes);
    }

    /// <summary>
    /// Replaces two paired connectors by direct edges between their neighbors, one per edge of
    /// connector2 and pointing the same way: an edge into connector2 becomes neighbor2 to
    /// neighbor1. New edges keep the ids and labels of connector2's edges, are typed Connector, and
    /// are registered under their ids only with mapToOriginal. Only the first neighbor of each
    /// connector is used; both connectors are removed.
    /// </summary>
    private YList<Edge> FuseConnectors(Node connector1, Node connector2, LayoutGraph graph, bool mapToOriginal)
    {
      Node neighbor1 = connector1.GetNeighborCursor().Current;
      Node neighbor2 = connector2.GetNeighborCursor().Current;

      YList<Edge> newEdges = new YList<Edge>();

      foreach (Edge edge in connector2.Edges)
      {
        Edge newEdge = edge.Target == connector2
          ? graph.CreateEdge(neighbor2, neighbor1)
          : graph.CreateEdge(neighbor1, neighbor2);
        object edgeId = layoutContext.GetEdgeInfo(edge).GetId();
        layoutContext.SetEdgeInfo(newEdge, new MultiPageEdgeInfo(newEdge, edgeId, MultiPageEdgeType.Connector, layoutContext));
        if (mapToOriginal)
        {
          layoutContext.SetPageEdge(newEdge, edgeId);
        }

        newEdges.Add(newEdge);

        layoutContext.ResultGraph = graph;
        YgtI(edge, newEdge, layoutContext);
      }

      graph.Remove(connector1);
      graph.Remove(connector2);
      return newEdges;
    }

    /// <summary>
    /// Copies the given graphs into a single graph and fuses the nodes that represent the same original node.
    /// </summary>
    private LayoutGraph MergeGraphs(List<LayoutGraph> graphs, HashSet<Node> markedNodes, YList<Edge> changedEdges, YList<Node> obsoleteNodes)
    {
      // A null or empty list gives null.
      if (CollectionOps.IsNullOrEmpty(graphs))
      {
        return null;
      }

      // The copier adds copies of marked nodes to markedNodes.
      GraphCopier copier = new GraphCopier(new CopyHandler(this, false, markedNodes));

      LayoutGraph graph = graphs[0];

      LayoutGraph result = copier.CreateCopy(graph, GetNonGroupNodes(graph));
      for (int graphIndex = 1; graphIndex < graphs.Count; graphIndex++)
      {
        graph = graphs[graphIndex];
        copier.CopyNodes(graph, GetNonGroupNodes(graph), result);
      }

      // construct mapping of connectors
      Myk<object, Node> connectors = new Myk<object, Node>();
      // A snapshot array is scanned because fusing connectors removes nodes from result during the
      // scan.
      Node[] nodes = result.Collect_All_Nodes();
      YList<object> originalIds = new YList<object>();
      Myk<object, YList<Node>> representatives = new Myk<object, YList<Node>>();
      // nodesById lets a removed representative's reference node be found when it was copied into
      // the result too.
      Myk<object, Node> nodesById = new Myk<object, Node>();
      for (int i = 0; i < nodes.Length; i++)
      {
        Node node = nodes[i];
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        nodesById[data.GetNodeId()] = node;
        if (data.GetNodeType() == MultiPageNodeType.Proxy || data.GetNodeType() == MultiPageNodeType.Original)
        {
          if (representatives.ContainsKey(data.RepresentedNodeId))
          {
            representatives[data.RepresentedNodeId].Add(node);
          }
          else
          {
            representatives[data.RepresentedNodeId] = new YList<Node>(node);
            originalIds.Add(data.RepresentedNodeId);
          }
        }
        else if (data.GetNodeType() == MultiPageNodeType.Connector)
        {
          // connector nodes have a mapping to their edge - detect edge duplicates
          object connectorId = data.ConnectorId;
          Node partner = connectors[connectorId];
          if (partner != null)
          {
            // The second connector with an id meets its partner here; both become direct edges,
            // which count as changed.
            YList<Edge> fusedEdges = FuseConnectors(partner, node, result, false);
            if (changedEdges != null && fusedEdges != null)
            {
              changedEdges.AddAll(fusedEdges);
            }
          }
          else
          {
            connectors[connectorId] = node;
          }
        }
      }

      // keep one node per original node - remove the others and reconnect their edges
      foreach (object id in originalIds)
      {
        YList<Node> sameNodes = representatives[id];
        // Among several nodes standing for one input node, the one with the lowest Rank is kept,
        // the first on ties; the others hand their edges to it and are removed. Edges already
        // ending at the kept node are not moved and go with the removed node.
        if (sameNodes.Count >= 2)
        {
          MultiPageNodeInfo best = layoutContext.GetNodeInfo(sameNodes.First);
          foreach (Node node in sameNodes)
          {
            MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
            if (data.Rank < best.Rank)
            {
              best = data;
            }
          }

          Node kept = best.LayoutNode;
          foreach (Node other in sameNodes)
          {
            if (other != kept)
            {
              foreach (Edge inEdge in other.InEdges.ToYList())
              {
                if (inEdge.Source != kept)
                {
                  result.ChangeEdge(inEdge, inEdge.Source, kept);
                  if (changedEdges != null)
                  {
                    changedEdges.Add(inEdge);
                  }
                }
              }

              foreach (Edge outEdge in other.OutEdges.ToYList())
              {
                if (outEdge.Target != kept)
                {
                  result.ChangeEdge(outEdge, kept, outEdge.Target);
                  if (changedEdges != null)
                  {
                    changedEdges.Add(outEdge);
                  }
                }
              }

              // now we can remove the node
              result.Remove(other);

              MultiPageNodeInfo removedData = layoutContext.GetNodeInfo(other);
              // A removed node's reference node goes too: removed from result when it was copied
              // in, otherwise recorded in obsoleteNodes for the caller to remove from its page
              // once the merge is accepted. With UseProxyReferenceNodes off, removed proxies are
              // skipped.
              if (UseProxyReferenceNodes || removedData.GetNodeType() != MultiPageNodeType.Proxy)
              {
                Node reference = nodesById[removedData.ReferencingNodeId];
                if (reference != null)
                {
                  result.Remove(reference);
                }
                else
                {
                  obsoleteNodes.Add(layoutContext.GetPageNode(removedData.ReferencingNodeId));
                }
              }
            }
          }
        }
      }

      // Grouping is rebuilt for the merged page.
      agqZ(result);
      return result;
    }

    /// <summary>
    /// Hides every Group-type node with the given hider while grouping is active.
    /// </summary>
    internal void LgqI(LayoutGraph graph, LayoutGraphHider hider)
    {
      if (parentIds == null)
      {
        return;
      }

      foreach (Node node in graph.Nodes)
      {
        if (layoutContext.GetNodeInfo(node).GetNodeType() == MultiPageNodeType.Group)
        {
          hider.Hide(node);
        }
      }
    }

    /// <summary>
    /// Rebuilds group containers on a page from parentIds. Each node (any kind under AllNodes,
    /// otherwise only original and group nodes) is put into the container for the parent id of the
    /// node it represents; one container is created per parent id and page, gets that parent's
    /// padding and is queued so its own parent is resolved as well. The parent ids used become the
    /// page's cluster set.
    /// </summary>
    internal void agqZ(LayoutGraph graph)
    {
      if (parentIds == null)
      {
        return;
      }

      IMapper<Node, InsetsD?> padding = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, InsetsD?>();
      graph.Context.AddItemData(LayoutKeys.GroupNodePaddingDataKey, padding);
      Myk<object, Node> containers = new Myk<object, Node>();
      HashSet<object> clusters = new HashSet<object>();
      graphClusters[graph] = clusters;
      YList<Node> pending = graph.Nodes.ToYList();
      while (pending.Count != 0)
      {
        Node node = pending.Pop();
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        if (GroupingPolicy == MultiPageGroupingPolicy.AllNodes ||
            data.GetNodeType() == MultiPageNodeType.Original ||
            data.GetNodeType() == MultiPageNodeType.Group)
        {
          object parent = (data.RepresentedNodeId == null) ? null : parentIds[data.RepresentedNodeId];
          if (parent != null)
          {
            Node container = containers[parent];
            if (container == null)
            {
              // create a new container for this parent
              container = CreateGroupNode(graph, layoutContext.GetPageNode(parent));
              clusters.Add(parent);
              containers[parent] = container;
              padding[container] = groupPaddings[parent];
            }

            // add node to its container
            graph.SetParent(node, container);
            // the container itself may have a parent
            pending.Add(container);
          }
        }
      }
    }

    /// <summary>
    /// Padding of a parent id, or null while grouping is off.
    /// </summary>
    internal InsetsD? wgqs(object id)
    {
      return groupPaddings?[id];
    }

    private void CopyGrouping(LayoutGraph target, LayoutGraph first, LayoutGraph second)
    {
      CopyGroupingFrom(first, target);
      CopyGroupingFrom(second, target);
    }

    /// <summary>
    /// Sets the grouping information of <paramref name="target"/> according to <paramref name="source"/>.
    /// </summary>
    private void CopyGroupingFrom([NotNull] LayoutGraph source, [NotNull] LayoutGraph target)
    {
      // copy all necessary grouping information
      if (parentIds == null || !GraphPathHelpers.HasLayoutGrid(source))
      {
        return;
      }

      // A padding mapper is added to the target if missing, so repeated calls for several sources
      // fill the same mapper.
      IMapper<Node, InsetsD?> targetPadding = target.Context.GetItemData(LayoutKeys.GroupNodePaddingDataKey);
      if (targetPadding == null)
      {
        targetPadding = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, InsetsD?>();
        target.Context.AddItemData(LayoutKeys.GroupNodePaddingDataKey, targetPadding);
      }

      // The target's cluster set becomes the union with the source's.
      HashSet<object> sourceClusters = graphClusters[source];
      if (graphClusters.ContainsKey(target))
      {
        W3.CollectionUtil.AddAll(graphClusters[target], sourceClusters);
      }
      else
      {
        graphClusters[target] = sourceClusters;
      }

      // Target nodes are matched to source nodes by id, so the target must already hold copies of
      // all of source's nodes, group nodes included.
      Myk<object, Node> targetNodes = new Myk<object, Node>();
      foreach (Node node in target.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        targetNodes[data.GetNodeId()] = data.LayoutNode;
      }

      IMapper<Node, InsetsD?> padding = source.Context.GetItemData(LayoutKeys.GroupNodePaddingDataKey);
      foreach (Node node in source.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        Node targetNode = targetNodes[data.GetNodeId()];
        bool group = source.IsGroupNode(node);
        target.SetIsGroupNode(targetNode, group);
        if (group && (padding != null))
        {
          targetPadding[targetNode] = padding[node];
        }

        Node parent = source.GetParent(node);
        if (parent != null)
        {
          MultiPageNodeInfo parentData = layoutContext.GetNodeInfo(parent);
          Node targetParent = targetNodes[parentData.GetNodeId()];
          target.SetParent(targetNode, targetParent);
        }
      }
    }

    /// <summary>
    /// Removes the grouping information from <paramref name="graph"/>.
    /// </summary>
    internal void SgqC(LayoutGraph graph)
    {
      if (parentIds == null)
      {
        return;
      }

      // remove all container nodes from the graph
      foreach (Node node in graph.Nodes.ToArray())
      {
        // Containers are removed so they are not split or copied with the page; agqZ adds them
        // back on each part.
        if (graph.IsGroupNode(node))
        {
          graph.Remove(node);
        }
      }
      LayoutGraphGrouping.HideGrouping(graph);
      graph.Context.Remove(LayoutKeys.GroupNodePaddingDataKey);
    }

    /// <summary>
    /// Adds connector nodes for all edges of the original nodes that lead to nodes outside of the given
    /// graph <paramref name="graph"/>.
    /// </summary>
    private void CreateConnectors(LayoutGraph graph)
    {
      // Ids of nodes already on the page; edges to these need no connector.
      HashSet<object> ids = new HashSet<object>();
      foreach (Node node in graph.Nodes)
      {
        object id = layoutContext.GetNodeId(node);
        if (id != null)
        {
          ids.Add(id);
        }
      }

      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo nodeData = layoutContext.GetNodeInfo(node);
        // Edges are read from the node that GetPageNode returns for this node's id, and only those
        // whose opposite id is not on the page get connectors.
        Node layoutNode = layoutContext.GetPageNode(nodeData.GetNodeId());
        if (layoutNode != null)
        {
          YList<ConnectorKey> equivalentList = new YList<ConnectorKey>();
          Myk<ConnectorKey, YList<Edge>> groups = new Myk<ConnectorKey, YList<Edge>>();
          foreach (Edge edge in layoutNode.Edges)
          {
            object targetId = layoutContext.GetNodeId(edge.Opposite(layoutNode));
            if (!ids.Contains(targetId))
            {
              // Edges with equal ConnectorKeys share one connector node; equivalentList keeps the
              // groups in first-seen order.
              ConnectorKey key = new ConnectorKey(this, edge);
              if (!groups.ContainsKey(key))
              {
                equivalentList.Add(key);
                groups[key] = new YList<Edge>();
              }

              groups[key].Add(edge);
            }
          }

          foreach (ConnectorKey equivalent in equivalentList)
          {
            YList<Edge> connectors = groups[equivalent];
            Edge representative = connectors.First;
            Node neighbor = representative.Opposite(layoutNode);
            // create the new connector node
            Node connectorNode = lgtt(graph, connectors, neighbor);
            foreach (Edge connectorEdge in connectors)
            {
              // One connector edge per grouped edge, between the new connector and this page node;
              // the last argument is true when the edge ended at the node.
              jgtc(graph, connectorNode, nodeData.LayoutNode, connectorEdge, connectorEdge.Target == layoutNode);
            }
          }
        }
      }
    }

    /// <summary>
    /// For each page this page refers to through ReferencingNodeId, sums the connection weight:
    /// connector and proxy nodes add their own degree, proxy reference nodes the degree of the node
    /// referred to. MergeQueue uses the sums as meta edge weights.
    /// </summary>
    internal Myk<LayoutGraph, int> dgqz(LayoutGraph graph)
    {
      Myk<LayoutGraph, int> connections = new Myk<LayoutGraph, int>();
      foreach (Node node in graph.Nodes)
      {
        MultiPageNodeInfo data = layoutContext.GetNodeInfo(node);
        Node referenced = layoutContext.GetPageNode(data.ReferencingNodeId);
        if (referenced != null)
        {
          LayoutGraph neighborGraph = referenced.Graph;
          int count = connections.ContainsKey(neighborGraph) ? connections[neighborGraph] : 0;
          if (data.GetNodeType() == MultiPageNodeType.Connector || data.GetNodeType() == MultiPageNodeType.Proxy)
          {
            count += node.Degree;
          }
          else if (data.GetNodeType() == MultiPageNodeType.ProxyReference)
          {
            count += referenced.Degree;
          }

          connections[neighborGraph] = count;
        }
      }

      return connections;
    }

    private static void Touch(long timestamp)
    {
    }

    /// <summary>
    /// Creates a CopyHandler for package code.
    /// </summary>
    internal GraphCopier.DefaultCopyFactory lgkW(bool mapToOriginal)
    {
      return new CopyHandler(this, mapToOriginal);
    }

    /// <summary>
    /// Presents an input mapper on a page graph: values set on the page go to a local override
    /// table, and other reads go to the input mapper at the item that the page item stands for.
    /// Wrapping a wrapper reuses its inner mapper, so copies of copies still read the input mapper
    /// directly.
    /// </summary>
    internal sealed class PageItemDataMapper<TItem, TValue> : IMapper<TItem, TValue> where TItem : class
    {
      private Myk<TItem, TValue> overrides;
      private readonly IMapper<TItem, TValue> mapper;
      private readonly MultiPageLayout layout;

      internal PageItemDataMapper(MultiPageLayout layout, IMapper<TItem, TValue> mapper)
      {
        this.layout = layout;
        if (mapper is PageItemDataMapper<TItem, TValue> wrapped)
        {
          this.mapper = wrapped.mapper;
          return;
        }

        this.mapper = mapper;
      }

      public TValue this[TItem item]
      {
        get
        {
          if (overrides != null && overrides.TryGetValue(item, out TValue value))
          {
            return value;
          }

          // Items whose original cannot be resolved read as default.
          TItem original = GetOriginal(item);
          return (null == original) ? default : mapper[original];
        }
        set
        {
          if (overrides == null)
          {
            overrides = new Myk<TItem, TValue>();
          }
          overrides[item] = value;
        }
      }

      /// <summary>
      /// Looks the id up as an edge, then a page node, then a node label, then an edge label,
      /// returning the first hit or null.
      /// </summary>
      private object ResolveItem(object id)
      {
        object item = layout.layoutContext.GetEdge(id);
        if (item == null)
        {
          item = layout.layoutContext.GetPageNode(id);
        }

        if (item == null)
        {
          item = layout.layoutContext.GetNodeLabel(id);
        }

        if (item == null)
        {
          item = layout.layoutContext.GetEdgeLabel(id);
        }

        return item;
      }

      private object GetId(object item)
      {
        switch (item)
        {
          case Node node:
            return layout.layoutContext.GetNodeId(node);
          case Edge edge:
            return layout.layoutContext.GetEdgeId(edge);
          case NodeLabel label:
            return layout.layoutContext.GetNodeLabelId(label);
          case EdgeLabel edgeLabel:
            return layout.layoutContext.GetEdgeLabelId(edgeLabel);

          default: return null;
        }
      }

      /// <summary>
      /// Maps an item to its id, replaces that with the represented id when one exists, so proxies
      /// and connectors read their input node's data, and resolves it; returns default if the
      /// result is not a TItem.
      /// </summary>
      private TItem GetOriginal(TItem item)
      {
        object id = GetId(item);
        if (layout.layoutContext.GetRepresentedId(id) != null)
        {
          id = layout.layoutContext.GetRepresentedId(id);
        }

        if (ResolveItem(id) is TItem original)
        {
          return original;
        }

        return default;
      }
    }

    /// <summary>
    /// Decides which edges share a connector node; used as a dictionary key in CreateConnectors.
    /// With a MultiEdgeConnectorIdDataKey mapper, keys are equal when the connector ids match and
    /// the edges join the same two nodes in either direction; otherwise MultiEdgeConnectorPolicy
    /// decides. GetHashCode follows Equals in each case.
    /// </summary>
    private class ConnectorKey
    {
      private readonly object connectorId;
      private readonly Edge edge;
      private readonly IMapper<Edge, object> connectorIds;
      private readonly MultiPageLayout layout;

      public ConnectorKey(MultiPageLayout layout, Edge edge)
      {
        this.layout = layout;
        this.edge = edge;
        connectorIds = edge.Graph?.Context.GetItemData(MultiPageLayout.MultiEdgeConnectorIdDataKey);
        connectorId = connectorIds?[edge];
      }

      public override bool Equals(object obj)
      {
        if (this == obj)
        {
          return true;
        }

        if ((obj == null) || (GetType() != obj.GetType()))
        {
          return false;
        }

        ConnectorKey other = (ConnectorKey) obj;
        Node otherSource = other.edge.Source;
        Node otherTarget = other.edge.Target;
        if (connectorIds != null)
        {
          // Compares MultiEdgeConnector ids and Source / Target of the Edges
          return ((connectorId?.Equals(other.connectorId) ?? other.connectorId == null)
                  && (((otherSource == edge.Source) && (otherTarget == edge.Target)) || ((otherSource == edge.Target) && (otherTarget == edge.Source))));
        }
        else
        {
          switch (layout.MultiEdgeConnectorPolicy)
          {
            // New keys are made per edge, so under Separate only a key compared with itself is
            // equal and each edge gets its own connector.
            case MultiEdgeConnectorPolicy.Separate:
              return false;
            case MultiEdgeConnectorPolicy.ShareForSameDirection:
              // same end nodes are required!
              return ((otherSource == edge.Source) && (otherTarget == edge.Target));
            case MultiEdgeConnectorPolicy.Share:
              return (((otherSource == edge.Source) && (otherTarget == edge.Target)) || ((otherSource == edge.Target) && (otherTarget == edge.Source)));
            default: throw new ArgumentOutOfRangeException();
          }
        }
      }

      public override int GetHashCode()
      {
        if (connectorIds != null)
        {
          bool sourceFirst = edge.Source.Index < edge.Target.Index;
          Node first = sourceFirst ? edge.Source : edge.Target;
          Node second = sourceFirst ? edge.Target : edge.Source;
          // Endpoints are ordered by Index so both directions of a node pair give the same hash,
          // as Equals treats them alike.
          return HashCode.Combine(connectorId, first, second);
        }
        else
        {
          switch (layout.MultiEdgeConnectorPolicy)
          {
            case MultiEdgeConnectorPolicy.Separate:
              return edge?.GetHashCode() ?? 0;
            case MultiEdgeConnectorPolicy.ShareForSameDirection:
              // only use Source / Target for the HashCode
              if (edge == null) return 0;
              return 31 * edge.Source.GetHashCode() + edge.Target.GetHashCode();
            case MultiEdgeConnectorPolicy.Share:
              if (edge != null)
              {
                return edge.Source.Index < edge.Target.Index
                  ? 31 * edge.Source.GetHashCode() + edge.Target.GetHashCode()
                  : 31 * edge.Target.GetHashCode() + edge.Source.GetHashCode();
              }

              return 0;
            default: throw new ArgumentOutOfRangeException();
          }
        }
      }
    }

    /// <summary>
    /// Meta nodes, one per page, proposed for one merge; built from one edge or from a neighborhood
    /// grown in NextCandidate.
    /// </summary>
    private sealed class Candidate
    {
      private readonly YList<Node> nodes;
      private readonly IMapper<Node, LayoutGraph> nodeToGraph;
      private readonly HashSet<Node> nodeSet;

      internal Candidate(Edge edge, IMapper<Node, LayoutGraph> nodeToGraph)
      {
        this.nodeToGraph = nodeToGraph;
        nodes = new YList<Node>(edge.Source);
        nodes.Add(edge.Target);
        nodeSet = new HashSet<Node>(nodes);
      }

      internal Candidate(YList<Node> nodes, HashSet<Node> nodeSet, IMapper<Node, LayoutGraph> nodeToGraph)
      {
        this.nodeToGraph = nodeToGraph;
        this.nodes = nodes;
        this.nodeSet = nodeSet;
      }

      internal bool Contains(Node node)
      {
        return nodeSet.Contains(node);
      }

      internal List<LayoutGraph> GetGraphs()
      {
        List<LayoutGraph> graphs = new List<LayoutGraph>();
        foreach (var node in nodes)
        {
          graphs.Add(nodeToGraph[node]);
        }

        return graphs;
      }

      internal YList<Node> GetNodes()
      {
        return nodes;
      }

      private YList<Edge> GetInnerEdges()
      {
        YList<Edge> edges = new YList<Edge>();
        foreach (Node node in nodes)
        {
          foreach (Edge edge in node.OutEdges)
          {
            if (nodeSet.Contains(edge.Target))
            {
              edges.Add(edge);
            }
          }
        }

        return edges;
      }

      /// <summary>
      /// Weight of the merged page: the sum of its pages' weights minus twice the weight of each
      /// meta edge inside the set, as those links become internal. Example: pages of weight 10 and
      /// 8 linked by an edge of weight 3 give 10 + 8 - 6 = 12.
      /// </summary>
      internal int GetWeight(IMapper<Node, int> nodeWeights, IMapper<Edge, int> edgeWeights)
      {
        int weight = 0;
        foreach (Node node in nodes)
        {
          weight += nodeWeights[node];
        }

        foreach (Edge edge in GetInnerEdges())
        {
          weight -= 2 * edgeWeights[edge];
        }

        return weight;
      }
    }

    /// <summary>
    /// Chooses which pages to merge next from a meta graph with one node per page and an edge for
    /// each compatible pair that is linked or shares group parents. Edge cost is 200 minus the
    /// benefit, so a lower cost means a stronger tie. MergePages reports each outcome through
    /// Contract or Reject, which update the meta graph and queues.
    /// </summary>
    private sealed class MergeQueue
    {
      private readonly MappedPriorityQueue<Edge> edgeQueue;
      private readonly LayoutGraph metaGraph;
      private readonly bool removeFullPages;
      private IMapper<Node, LayoutGraph> nodeToGraph;
      private IMapper<Node, int> nodeWeights;
      private IMapper<Node, object> nodeClusters;
      private readonly MappedPriorityQueue<Node> nodeQueue;
      private Node currentNode;
      private IMapper<Edge, int> edgeWeights;
      private readonly int neighborhoodSize;
      private readonly MultiPageLayout layout;

      internal MergeQueue(MultiPageLayout layout, YList<LayoutGraph> graphs, bool removeFullPages, int neighborhoodSize)
      {
        this.layout = layout;
        IMapper<Edge, PriorityHeap<Edge>.HeapEntry> edgeCells = zaldaNia.Utils.Mappers.CreateMapper<Edge, PriorityHeap<Edge>.HeapEntry>();
        // Room for one entry per page pair.
        edgeQueue = new MappedPriorityQueue<Edge>(graphs.Count * graphs.Count, edgeCells);
        this.removeFullPages = removeFullPages;
        metaGraph = CreateMetaGraph(graphs);
        this.neighborhoodSize = neighborhoodSize;
        if (layout.expandNeighborhoods)
        {
          // compute number of connections for greedy selection
          IMapper<Node, PriorityHeap<Node>.HeapEntry> nodeCells = zaldaNia.Utils.Mappers.CreateMapper<Node, PriorityHeap<Node>.HeapEntry>();
          nodeQueue = new MappedPriorityQueue<Node>(metaGraph.Nodes.Count, nodeCells);
          foreach (Node node in metaGraph.Nodes)
          {
            nodeQueue.Add(node, node.Degree);
          }

          // Growth starts from the meta node of lowest degree.
          currentNode = nodeQueue.RemoveMin();
        }
      }

      public int GetNeighborhoodSize()
      {
        return neighborhoodSize;
      }

      /// <summary>
      /// Adds one meta node per page with its hgqo weight and, under strict separation, its
      /// cluster, then rates each compatible pair by the connection weight from the first page's
      /// dgqz plus the shared-parent score. Pairs with neither get no edge. Example: 3 connections,
      /// page weights 5 and 7, no shared parents: benefit ceil(100 * 2 * 3 / 12) = 50, cost 150.
      /// </summary>
      private LayoutGraph CreateMetaGraph(YList<LayoutGraph> graphs)
      {
        LayoutGraph graph = LayoutGraph.CreateStructureGraph();
        nodeToGraph = zaldaNia.Utils.Mappers.CreateMapper<Node, LayoutGraph>();
        nodeWeights = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
        nodeClusters = zaldaNia.Utils.Mappers.CreateMapper<Node, object>();
        foreach (LayoutGraph g in graphs)
        {
          Node node = graph.CreateNode();
          nodeToGraph[node] = g;
          nodeWeights[node] = layout.hgqo(g);
          if (layout.StrictClusterSeparation)
          {
            nodeClusters[node] = layout.egqH(g);
          }
        }

        Node[] nodes = graph.Collect_All_Nodes();
        edgeWeights = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
        for (int i = 0; i < nodes.Length - 1; i++)
        {
          LayoutGraph first = nodeToGraph[nodes[i]];
          object firstCluster = nodeClusters[nodes[i]];
          Myk<LayoutGraph, int> connections = layout.dgqz(first);
          for (int j = i + 1; j < nodes.Length; j++)
          {
            LayoutGraph second = nodeToGraph[nodes[j]];
            object secondCluster = nodeClusters[nodes[j]];
            if (!layout.Egqn(firstCluster, secondCluster))
            {
              continue;
            }

            int connectionCount = connections.ContainsKey(second) ? connections[second] : 0;
            int clusterWeight = layout.rgqG(first, second, 100);
            if (connectionCount <= 0 && clusterWeight <= 0)
              continue;
            Edge edge = graph.CreateEdge(nodes[i], nodes[j]);
            edgeWeights[edge] = connectionCount;
            int totalWeight = nodeWeights[edge.Source] + nodeWeights[edge.Target];
            int benefit = MultiPageLayout.AgqQ(connectionCount, totalWeight, 100) + clusterWeight;
            // higher benefit means lower cost
            SetCost(edge, 200 - benefit);
          }
        }

        return graph;
      }

      /// <summary>
      /// After a failed merge: with removeFullPages, pages that fill most of a page leave the meta
      /// graph; other pages get their node priority reset to their current degree.
      /// </summary>
      public void Reject(Candidate candidate)
      {
        foreach (Node node in candidate.GetNodes())
        {
          LayoutGraph graph = nodeToGraph[node];
          if (removeFullPages && layout.Rgq9(graph))
          {
            RemoveNode(node);
          }
          else if (nodeQueue.Contains(node))
          {
            nodeQueue.ChangePriority(node, node.Degree);
          }
        }
      }

      public void SetCost(Edge edge, int cost)
      {
        if (edgeQueue.Contains(edge))
        {
          edgeQueue.ChangePriority(edge, cost);
        }
        else
        {
          edgeQueue.Add(edge, cost);
        }
      }

      /// <summary>
      /// Returns null when the meta graph has no edges. With neighborhood expansion it skips
      /// current nodes that are gone or isolated, removing the isolated ones, then grows a set
      /// along the current node's edges as sorted by CompareCosts until it has neighborhoodSize
      /// nodes. Each edge that adds a node leaves the queue and meta graph; growth continues from
      /// an added node and stops when none was added.
      /// </summary>
      public Candidate NextCandidate()
      {
        if (metaGraph.Edges.Count == 0)
        {
          return null;
        }

        if (!layout.expandNeighborhoods)
        {
          return new Candidate(edgeQueue.RemoveMin(), nodeToGraph);
        }

        while (!metaGraph.Contains(currentNode) || currentNode.Degree == 0)
        {
          if (nodeQueue.Contains(currentNode))
          {
            // remove nodes without connections
            metaGraph.Remove(currentNode);
            nodeQueue.Remove(currentNode);
          }

          currentNode = nodeQueue.RemoveMin();
        }

        YList<Node> nodes = new YList<Node>();
        HashSet<Node> nodeSet = new HashSet<Node>();
        nodes.Add(currentNode);
        nodeSet.Add(currentNode);
        int count = 1;
        YList<Node> added = new YList<Node>();
        while (count < GetNeighborhoodSize())
        {
          foreach (Edge edge in GetSortedEdges(currentNode))
          {
            if (count >= GetNeighborhoodSize())
            {
              break;
            }

            if (!nodeSet.Contains(edge.Source))
            {
              count++;
              // add node to neighborhood
              nodes.Add(edge.Source);
              nodeSet.Add(edge.Source);
              added.Add(edge.Source);
              edgeQueue.Remove(edge);
              // edge already contributed - remove it for future computations
              metaGraph.Remove(edge);
            }
            else if (!nodeSet.Contains(edge.Target))
            {
              count++;
              // add node to neighborhood
              nodes.Add(edge.Target);
              nodeSet.Add(edge.Target);
              added.Add(edge.Target);
              edgeQueue.Remove(edge);
              // edge already contributed - remove it for future computations
              metaGraph.Remove(edge);
            }
          }

          // expand neighborhood
          if (count < GetNeighborhoodSize())
          {
            if (added.Count == 0)
            {
              // neighborhood cannot be expanded
              break;
            }
            else
            {
              currentNode = added.Pop();
            }
          }
        }

        return new Candidate(nodes, nodeSet, nodeToGraph);
      }

      /// <summary>
      /// Copies the node's edges and sorts them with CompareCosts.
      /// </summary>
      private YList<Edge> GetSortedEdges(Node node)
      {
        YList<Edge> edges = node.Edges.ToYList();
        edges.Sort(CompareCosts);
        return edges;
      }

      /// <summary>
      /// After a successful merge, replaces the candidate's meta nodes by one node for the merged
      /// page, weighted by Candidate.GetWeight. Each edge to a compatible outside node is moved to
      /// the new node, or its weight is added to an existing edge to that node, and the cost is
      /// recomputed. The candidate nodes are removed and the new node becomes current, so the next
      /// neighborhood grows from it.
      /// </summary>
      public Node Contract(Candidate candidate, LayoutGraph graph)
      {
        Node merged = metaGraph.CreateNode();
        nodeToGraph[merged] = graph;
        if (layout.StrictClusterSeparation)
        {
          nodeClusters[merged] = layout.egqH(graph);
        }

        int weight = candidate.GetWeight(nodeWeights, edgeWeights);
        nodeWeights[merged] = weight;
        object cluster = nodeClusters[merged];
        foreach (Node node in candidate.GetNodes())
        {
          foreach (Edge edge in node.Edges.ToYList())
          {
            // contract edge now - try to find the opposite node
            Node opposite = edge.Opposite(node);
            object oppositeCluster = nodeClusters[opposite];
            if (!candidate.Contains(opposite) && layout.Egqn(cluster, oppositeCluster))
            {
              LayoutGraph oppositeGraph = nodeToGraph[opposite];
              Edge existing = merged.GetConnectingEdge(opposite);
              int totalWeight = nodeWeights[opposite] + weight;
              if (existing != null)
              {
                int connectionCount = edgeWeights[edge] + edgeWeights[existing];
                edgeWeights[existing] = connectionCount;
                int benefit = MultiPageLayout.AgqQ(connectionCount, totalWeight, 100) + layout.rgqG(graph, oppositeGraph, 100);
                SetCost(existing, 200 - benefit);
              }
              else
              {
                int benefit = MultiPageLayout.AgqQ(edgeWeights[edge], totalWeight, 100) + layout.rgqG(graph, oppositeGraph, 100);
                SetCost(edge, 200 - benefit);
                metaGraph.ChangeEdge(edge, opposite, merged);
              }
            }
          }

          RemoveNode(node);
        }

        currentNode = merged;
        return merged;
      }

      /// <summary>
      /// Removes a meta node with its edges from both queues and from the meta graph.
      /// </summary>
      private void RemoveNode(Node node)
      {
        foreach (Edge edge in node.Edges)
        {
          edgeQueue.Remove(edge);
        }

        if (layout.expandNeighborhoods && nodeQueue.Contains(node))
        {
          nodeQueue.Remove(node);
        }

        metaGraph.Remove(node);
      }

      /// <summary>
      /// Compares the current queue priorities of the two edges with the arguments swapped.
      /// </summary>
      private int CompareCosts(Edge first, Edge second)
      {
        int firstCost = (int) edgeQueue.GetPriority(first);
        return W3.IEnumerableExtensions.Compare((int) edgeQueue.GetPriority(second), firstCost);
      }
    }

    /// <summary>
    /// This class summarizes the main result of the layout process, namely, the arrangement of the graph on multiple pages.
    /// Users can access the arrangement through the <see cref="PageGraphs"/>. This instance is passed to
    /// the <see cref="MultiPageLayout.LayoutCallback"/> after the layout computation finished.
    /// </summary>
    public sealed class Result
    {
      private readonly IReadOnlyList<LayoutGraph> pageGraphs;
      private readonly MultiPageLayoutContext context;

      internal Result(IReadOnlyList<LayoutGraph> pageGraphs, MultiPageLayoutContext context)
      {
        this.pageGraphs = pageGraphs;
        this.context = context;
      }

      /// <summary>
      /// Holds the <see cref="LayoutGraph"/> instances that contain the arrangement of the graph on the generated pages. 
      /// </summary>
      [NotNull]
      public IReadOnlyList<LayoutGraph> PageGraphs
      {
        get { return pageGraphs; }
      }

      /// <summary>
      /// Gets the layout context instance that may contain additional layout information.
      /// </summary>
      [NotNull]
      public MultiPageLayoutContext Context
      {
        get { return context; }
      }
    }

    /// <summary>
    /// Copy factory for every page copy: each copied node, edge and label gets a clone of its
    /// original's info, marked nodes pass their mark to their copies, and with mapToOriginal node
    /// and edge copies are registered under their ids.
    /// </summary>
    private class CopyHandler : GraphCopier.DefaultCopyFactory
    {
      private readonly bool mapToOriginal;
      private readonly HashSet<Node> markedNodes;
      private readonly MultiPageLayout layout;

      public CopyHandler(MultiPageLayout layout, bool mapToOriginal, HashSet<Node> markedNodes = null)
      {
        this.layout = layout;
        this.mapToOriginal = mapToOriginal;
        this.markedNodes = markedNodes;
      }

      public override Node CopyNode(LayoutGraph graph, Node original)
      {
        Node node = base.CopyNode(graph, original);
        if ((markedNodes != null) && markedNodes.Contains(original))
        {
          markedNodes.Add(node);
        }

        MultiPageNodeInfo data = layout.layoutContext.GetNodeInfo(original);
        layout.layoutContext.SetNodeInfo(node, new MultiPageNodeInfo(node, data));
        if (mapToOriginal)
        {
          layout.layoutContext.SetPageNode(node, data.GetNodeId());
        }

        return node;
      }

      protected override NodeLabel CopyNodeLabel(Node node, NodeLabel original)
      {
        NodeLabel nodeLabel = base.CopyNodeLabel(node, original);
        MultiPageNodeLabelInfo data = layout.layoutContext.GetNodeLabelInfo(original);
        layout.layoutContext.SetNodeLabelInfo(nodeLabel, new MultiPageNodeLabelInfo(data));
        return nodeLabel;
      }

      protected override EdgeLabel CopyEdgeLabel(Edge edge, EdgeLabel original)
      {
        EdgeLabel edgeLabel = base.CopyEdgeLabel(edge, original);
        MultiPageEdgeLabelInfo data = layout.layoutContext.GetEdgeLabelInfo(original);
        layout.layoutContext.SetEdgeLabelInfo(edgeLabel, new MultiPageEdgeLabelInfo(data));
        return edgeLabel;
      }

      /// <summary>
      /// Copies an edge into the given graph <paramref name="graph"/> and stores its data.
      /// </summary>
      public override Edge CopyEdge(LayoutGraph graph, Node source, Node target, Edge original)
      {
        Edge edge = base.CopyEdge(graph, source, target, original);
        MultiPageEdgeInfo data = layout.layoutContext.GetEdgeInfo(original);
        layout.layoutContext.SetEdgeInfo(edge, new MultiPageEdgeInfo(edge, data));
        if (mapToOriginal)
        {
          layout.layoutContext.SetPageEdge(edge, data.GetId());
        }

        return edge;
      }

      /// <summary>
      /// Pushes a new context layer on the copy, copies the data providers through DataCopier and
      /// hides the copy's grouping, which this stage rebuilds itself.
      /// </summary>
      public override void PreCopyGraphData(LayoutGraph source, LayoutGraph copy)
      {
        copy.Context.PushLayer();

        // share cancel controller with current context
        copy.Context.LayoutAbortController = source.Context.LayoutAbortController;
        source.Context.ExecuteVisitor(new DataCopier(copy, layout));

        // the copy is not grouped
        LayoutGraphGrouping.HideGrouping(copy);
      }

      /// <summary>
      /// Copies value data as is and wraps each item mapper in a PageItemDataMapper, except for
      /// keys in NonCopiedDataKeys; a null mapper is registered as null.
      /// </summary>
      private class DataCopier : ContextDataProviderVisitor
      {
        private readonly LayoutGraph targetGraph;
        private readonly MultiPageLayout layout;

        public DataCopier(LayoutGraph targetGraph, MultiPageLayout layout)
        {
          this.targetGraph = targetGraph;
          this.layout = layout;
        }

        public override void mNwy<TData>(ValueDataKey<TData> dataKey, TData data)
        {
          targetGraph.Context.AddData(dataKey, data);
        }

        public override void mNwy<TData>(NodeDataKey<TData> dataKey, IMapper<Node, TData> data, bool remapAccess)
        {
          // the id keys and grouping keys are not copied
          if (!MultiPageLayout.NonCopiedDataKeys.Contains(dataKey))
          {
            targetGraph.Context.AddItemData(dataKey,
              data == null ? null : new PageItemDataMapper<Node, TData>(layout, data));
          }
        }

        public override void mNwy<TData>(EdgeDataKey<TData> dataKey, IMapper<Edge, TData> data, bool remapAccess)
        {
          if (!MultiPageLayout.NonCopiedDataKeys.Contains(dataKey))
          {
            targetGraph.Context.AddItemData(dataKey,
              data == null ? null : new PageItemDataMapper<Edge, TData>(layout, data));
          }
        }

        public override void mNwy<TData>(NodeLabelDataKey<TData> dataKey, IMapper<NodeLabel, TData> data)
        {
          if (!MultiPageLayout.NonCopiedDataKeys.Contains(dataKey))
          {
            targetGraph.Context.AddItemData(dataKey,
              data == null ? null : new PageItemDataMapper<NodeLabel, TData>(layout, data));
          }
        }

        public override void mNwy<TData>(EdgeLabelDataKey<TData> dataKey,
          IMapper<EdgeLabel, TData> data)
        {
          if (!MultiPageLayout.NonCopiedDataKeys.Contains(dataKey))
          {
            targetGraph.Context.AddItemData(dataKey,
              data == null ? null : new PageItemDataMapper<EdgeLabel, TData>(layout, data));
          }
        }
      }
    }
  }
}
