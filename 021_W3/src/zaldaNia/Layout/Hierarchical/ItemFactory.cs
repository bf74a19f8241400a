/*
 * Creates and later tears down the helper nodes, edges and layers that the hierarchical layout
 * inserts into its LayoutGraph: bend nodes, side and same-layer proxies, group border and
 * connector nodes, distance nodes, edge-group nodes and label or connector layers. Every item it
 * creates gets a node or edge context written into the nodeContexts or edgeContexts mapper, and
 * CreateNormalNodeContext and CreateNormalEdgeContext build contexts for the graph's own items
 * from per-item data. The constructor reads that data from the graph context once. Collaborators
 * such as the profile, the stripe descriptor and the self-loop router arrive later through
 * setters, and methods that dereference them need them set first. Paired Create and Destroy
 * methods share state: side proxies keep the displaced port offsets in sourcePortOffsets and
 * targetPortOffsets, and distance node contexts keep what DestroyDistanceNode needs to shift
 * bends.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
  /// <summary>
  /// Only code in the same assembly can build an instance, because the constructor is internal.
  /// InsertEdge briefly installs the instance as context.ItemFactory while a long edge is replaced.
  /// </summary>
  public sealed class ItemFactory
  {
    /// <summary>
    /// The graph in which every helper node and edge is created, rewired and removed. It is
    /// internal, so other classes in the assembly can reach it.
    /// </summary>
    internal readonly LayoutGraph layoutGraph;
    /// <summary>
    /// Supplies the layer list, insertion and removal of layers, and the node and edge contexts
    /// read through GetNodeContext and GetEdgeContext.
    /// </summary>
    private readonly HierarchicalLayoutContext context;
    /// <summary>
    /// Used only by InsertEdge, when the target node lies on a lower layer index than the source.
    /// </summary>
    private readonly W3.LayerEdgeReverser reverser;
    /// <summary>
    /// Receives the context of every node this factory creates or describes, keyed by node.
    /// </summary>
    private readonly IMapper<Node, HierarchicalLayoutNodeContext> nodeContexts;
    /// <summary>
    /// Receives the context of every edge this factory creates or describes. Each SplitEdgeInfo
    /// reads from this same mapper.
    /// </summary>
    private readonly IMapper<Edge, HierarchicalLayoutEdgeContext> edgeContexts;
    /// <summary>
    /// FromConstant returns 0 for every edge, so CreateNormalEdgeContext always gets a spread of 0
    /// at both ends.
    /// </summary>
    private readonly IMapper<Edge, int> sourcePortSpreads = Mappers.FromConstant<Edge, int>(0);
    private readonly IMapper<Edge, int> targetPortSpreads = Mappers.FromConstant<Edge, int>(0);
    /// <summary>
    /// Set through SetSwimLaneDescriptor. RemoveHelperLayer calls RemoveBendNode on it, and
    /// InsertEdge calls ReplaceLongEdge on it.
    /// </summary>
    private W3.BendNodeHelper swimLaneDescriptor;
    /// <summary>
    /// Set through SetProfile. InsertEdge calls MNjf on it for the first and the last piece of a
    /// replaced long edge.
    /// </summary>
    private W3.I7OM profile;
    /// <summary>
    /// Set through SetCrossingMinimization. InsertEdge passes edges whose ends share a layer to its
    /// p7bd method.
    /// </summary>
    private W3.SameLayerEdgeSupport crossingMinimization;
    /// <summary>
    /// Set through SetStripeDescriptor. It provides the first and last columns, the parent and the
    /// group data of group nodes.
    /// </summary>
    private W3.GroupingSupport stripeDescriptor;
    /// <summary>
    /// The selected-candidate and candidate-set mappers are read once in the constructor.
    /// CreateNormalEdgeContext treats each of them as possibly null.
    /// </summary>
    private readonly IMapper<Edge, LayoutPortCandidate> sourcePortCandidateMap;
    private readonly IMapper<Edge, LayoutPortCandidate> targetPortCandidateMap;
    private readonly IMapper<Edge, EdgePortCandidates> sourcePortCandidatesMap;
    private readonly IMapper<Edge, EdgePortCandidates> targetPortCandidatesMap;
    /// <summary>
    /// Edge-group ids for each end of an edge. A non-null id at either end makes
    /// CreateNormalEdgeContext build a grouped context.
    /// </summary>
    private readonly IMapper<Edge, object> sourceEdgeGroupIds;
    private readonly IMapper<Edge, object> targetEdgeGroupIds;
    /// <summary>
    /// Port-group ids and port-alignment ids for each end. They are copied into edge contexts
    /// unchanged.
    /// </summary>
    private readonly IMapper<Edge, object> sourcePortGroupIds;
    private readonly IMapper<Edge, object> targetPortGroupIds;
    private readonly IMapper<Edge, object> sourcePortAlignmentIds;
    private readonly IMapper<Edge, object> targetPortAlignmentIds;
    /// <summary>
    /// Nullable per-node margins. GetNodeMargin turns a missing mapper or a null value into
    /// InsetsD.Empty.
    /// </summary>
    private readonly IMapper<Node, InsetsD?> nodeMargins;
    /// <summary>
    /// Descriptors, columns and incremental hints come in as constructor arguments rather than from
    /// the graph context.
    /// </summary>
    private readonly IMapper<Edge, HierarchicalLayoutEdgeDescriptor> edgeDescriptors;
    private readonly IMapper<Node, HierarchicalLayoutNodeDescriptor> nodeDescriptors;
    private readonly IMapper<Node, LayoutGrid.Column> nodeColumns;
    private readonly IMapper<Node, IncrementalNodeHint> incrementalHints;
    /// <summary>
    /// Thicknesses are used as given. The cost and priority mappers below go through getters that
    /// replace negative values with defaults.
    /// </summary>
    private readonly IMapper<Edge, double> edgeThicknesses;
    private readonly IMapper<Edge, double> edgeCrossingCosts;
    private readonly IMapper<Node, double> groupBorderCrossingCosts;
    private readonly IMapper<Edge, double> criticalEdgePriorities;
    /// <summary>
    /// May be null. CreateSameLayerSwitchProxy checks for that before it reads or writes label
    /// arrays.
    /// </summary>
    private readonly IMapper<Edge, W3.EQJ[]> labelCandidates;
    /// <summary>
    /// Dividing a connection offset by this value gives the leg of a 45-degree corner cut. An
    /// offset of 10 gives about 7.07 on each axis, and the diagonal between the two bends is then
    /// 10 long.
    /// </summary>
    private static readonly double Sqrt2 = Math.Sqrt(2);
    /// <summary>
    /// CreateSameLayerSwitchProxy queries fHb and tKY on it to decide whether to force orthogonal
    /// same-layer routing.
    /// </summary>
    private readonly W3.iHw splineData;
    private W3.ICoordinateSupport coordinateSupport;
    private BusSupport busSupport;
    private W3.HierarchicalSelfLoopRouter selfLoopRouter;
    private GridComponentSupport componentSupport;
    /// <summary>
    /// The comparers are created lazily on the first SplitEdgesIntoLayer call in their direction
    /// and reused afterwards. They are internal, so other code can supply them beforehand.
    /// </summary>
    internal IComparer<Edge> outEdgeComparer;
    internal IComparer<Edge> inEdgeComparer;
    /// <summary>
    /// Shared by every border edge: a free candidate on the bottom side for the source and on the
    /// top side for the target, with cost 0 and capacity 1.
    /// </summary>
    private static readonly LayoutPortCandidate BottomPortCandidate = LayoutPortCandidate.CreateFree(PortSides.Bottom, 0d, 1, null);
    private static readonly LayoutPortCandidate TopPortCandidate = LayoutPortCandidate.CreateFree(PortSides.Top, 0d, 1, null);
    /// <summary>
    /// Port offsets that CreateSideProxyNode displaces, keyed by the proxied edge, so that
    /// DestroySideProxyNode can put them back.
    /// </summary>
    private readonly DictionaryMapper<Edge, PointD> sourcePortOffsets = new DictionaryMapper<Edge, PointD>();
    private readonly DictionaryMapper<Edge, PointD> targetPortOffsets = new DictionaryMapper<Edge, PointD>();

    /// <summary>
    /// Graph-context data is fetched once here and cached in fields. The remaining providers and
    /// the spline support are taken as arguments. Collaborators are assigned later through the
    /// setters.
    /// </summary>
    internal ItemFactory(LayoutGraph graph, HierarchicalLayoutContext layoutContext,
        W3.LayerEdgeReverser edgeReverser, IMapper<Node, HierarchicalLayoutNodeContext> nodeMap,
        IMapper<Edge, HierarchicalLayoutEdgeContext> edgeMap,
        IMapper<Node, HierarchicalLayoutNodeDescriptor> nldProvider,
        IMapper<Edge, HierarchicalLayoutEdgeDescriptor> eldProvider,
        IMapper<Node, LayoutGrid.Column> columnProvider,
        IMapper<Node, IncrementalNodeHint> ihProvider,
        IMapper<Edge, W3.EQJ[]> labelMap,
        W3.iHw splineSupport)
    {
      layoutGraph = graph;
      context = layoutContext;
      reverser = edgeReverser;
      edgeContexts = edgeMap;
      nodeContexts = nodeMap;
      sourcePortCandidateMap = graph.Context.GetItemData<LayoutPortCandidate>(W3.bXdP.SX2j);
      targetPortCandidateMap = graph.Context.GetItemData<LayoutPortCandidate>(W3.bXdP.VX2w);
      sourcePortCandidatesMap = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
      targetPortCandidatesMap = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
      sourceEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
      targetEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
      sourcePortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
      targetPortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
      sourcePortAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey);
      targetPortAlignmentIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey);
      nodeMargins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
      incrementalHints = ihProvider;
      edgeThicknesses = graph.Context.GetItemData<double>(HierarchicalLayout.EdgeThicknessDataKey);
      edgeCrossingCosts = graph.Context.GetItemData<double>(HierarchicalLayout.EdgeCrossingCostDataKey);
      groupBorderCrossingCosts = graph.Context.GetItemData<double>(HierarchicalLayout.GroupBorderCrossingCostDataKey);
      criticalEdgePriorities = graph.Context.GetItemData<double>(HierarchicalLayout.CriticalEdgePriorityDataKey);
      nodeDescriptors = nldProvider;
      edgeDescriptors = eldProvider;
      nodeColumns = columnProvider;
      labelCandidates = labelMap;
      splineData = splineSupport;
    }

    /// <summary>
    /// The setters below fill in collaborators that are not constructor arguments. Each one simply
    /// replaces the stored reference.
    /// </summary>
    internal void SetSwimLaneDescriptor([CanBeNull] W3.BendNodeHelper descriptor)
    {
      swimLaneDescriptor = descriptor;
    }

    /// <summary>
    /// Must be set before InsertEdge reaches an edge that spans two or more layers.
    /// </summary>
    internal void SetProfile(W3.I7OM value)
    {
      profile = value;
    }

    /// <summary>
    /// Must be set before creating group border nodes, connector proxies or grid bus nodes, or bend
    /// nodes for edges that leave GroupBegin or GroupEnd nodes.
    /// </summary>
    internal void SetStripeDescriptor([CanBeNull] W3.GroupingSupport descriptor)
    {
      stripeDescriptor = descriptor;
    }

    internal void SetCoordinateSupport(W3.ICoordinateSupport support)
    {
      coordinateSupport = support;
    }

    internal void SetBusSupport(BusSupport support)
    {
      busSupport = support;
    }

    /// <summary>
    /// Must be set before InsertEdge receives a self-loop.
    /// </summary>
    internal void SetSelfLoopRouter(W3.HierarchicalSelfLoopRouter router)
    {
      selfLoopRouter = router;
    }

    /// <summary>The self-loop router of the run.</summary>
    internal W3.HierarchicalSelfLoopRouter C7Oh() => selfLoopRouter;

    internal void SetComponentSupport(GridComponentSupport support)
    {
      componentSupport = support;
    }

    /// <summary>
    /// Must be set before InsertEdge receives an edge whose ends lie on the same layer.
    /// </summary>
    internal void SetCrossingMinimization(W3.SameLayerEdgeSupport stage)
    {
      crossingMinimization = stage;
    }

    /// <summary>
    /// Inserts a Label-type layer and routes the edges next to it through bend nodes in that layer.
    /// With source true, the layer goes in at index and the outgoing edges of the nodes in
    /// layersInternal[index - 1] are split into it. Otherwise it goes in at index + 1 and the
    /// incoming edges of layersInternal[index + 2] are split.
    /// </summary>
    [NotNull]
    public HierarchicalLayoutLayer InsertLabelNodeLayer(bool source, int index)
    {
      var layersInternal = context.Layers;
      if(source)
      {
        var result = context.InsertLayer(HierarchicalLayoutLayerType.Label, index);
        // Each split replaces an edge with pieces that pass through a new node in result, so the
        // label layer ends up with one node per split edge.
        SplitAdjacentEdges(layersInternal[index - 1], true, result);
        return result;
      }
      else
      {
        var result = context.InsertLayer(HierarchicalLayoutLayerType.Label, index + 1);
        SplitAdjacentEdges(layersInternal[index+2], false, result);
        return result;
      }
    }

    /// <summary>
    /// Label layers and group connector layers are removed the same way, through RemoveHelperLayer.
    /// </summary>
    public void DestroyLabelNodeLayer([NotNull] HierarchicalLayoutLayer layer)
    {
      RemoveHelperLayer(layer);
    }

    [NotNull]
    public HierarchicalLayoutLayer InsertGroupConnectorLayer(bool top, int index)
    {
      if (top)
      {
        return context.InsertLayer(HierarchicalLayoutLayerType.UpperGroupConnectorNodes, index - 1);
      }
      else
      {
        return context.InsertLayer(HierarchicalLayoutLayerType.LowerGroupConnectorNodes, index);
      }
    }

    public void DestroyGroupConnectorLayer([NotNull] HierarchicalLayoutLayer layer)
    {
      RemoveHelperLayer(layer);
    }

    /// <summary>
    /// Removes the layer from the context by its index, then walks the layer's own node list and
    /// passes each node to swimLaneDescriptor.RemoveBendNode. This relies on the layer object still
    /// holding its nodes after the context has dropped it.
    /// </summary>
    private void RemoveHelperLayer(HierarchicalLayoutLayer layer)
    {
      context.RemoveLayer(layer.Index);
      for (var n = layer.Nodes.FirstCell; n != null; n = n.Next)
      {
        var node = n.Info;
        swimLaneDescriptor.RemoveBendNode(layoutGraph, node);
      }
    }

    private void SplitAdjacentEdges(HierarchicalLayoutLayer adjacentLayer, bool outgoing, HierarchicalLayoutLayer newLayer)
    {
      SplitEdgesIntoLayer(adjacentLayer, outgoing, newLayer, null);
    }

    /// <summary>
    /// For each node of adjacentLayer, in layer order, sorts the node's outgoing edges (outgoing
    /// true) or incoming edges, then splits every edge not flagged by ignoreEdgesDP into newLayer.
    /// A null ignoreEdgesDP splits every edge. The returned list follows node order and then the
    /// sorted edge order.
    /// </summary>
    internal YList<SplitEdgeInfo> SplitEdgesIntoLayer(HierarchicalLayoutLayer adjacentLayer, bool outgoing, HierarchicalLayoutLayer newLayer, IMapper<Edge, bool> ignoreEdgesDP)
    {
      var list = new YList<SplitEdgeInfo>();
      layoutGraph.MXLr();
      if (outgoing)
      {
        if (outEdgeComparer == null)
        {
          outEdgeComparer = new EdgeComparers.OutEdgeOrder(context);
        }
        for (var ne = adjacentLayer.Nodes.FirstCell; ne != null; ne = ne.Next)
        {
          Node node = ne.Info;
          // The sort fixes the order in which SplitEdge appends the new nodes to newLayer, so
          // their order within the layer follows the comparer.
          node.SortOutEdges(outEdgeComparer.Compare);
          // Iterates over a copied array because SplitEdge rewires or removes edges of this node,
          // which would change OutEdges while it is being enumerated.
          foreach (Edge ee in new YList<Edge>(node.OutEdges).ToArray())
          {
            if (ignoreEdgesDP == null || !ignoreEdgesDP[ee])
            {
              // The info is built before SplitEdge runs, so it captures the original source,
              // target and context even if the edge is then removed or rewired.
              var pInfo = new SplitEdgeInfo(ee, edgeContexts);
              Node node2 = SplitEdge(ee, newLayer);
              pInfo.SetSplitNode(node2);
              list.Add(pInfo);
            }
          }
        }
      }
      else
      {
        if (inEdgeComparer == null)
        {
          inEdgeComparer = new EdgeComparers.InEdgeOrder(context);
        }
        for (var ne = adjacentLayer.Nodes.FirstCell; ne != null; ne = ne.Next)
        {
          Node node = ne.Info;
          node.SortInEdges(inEdgeComparer.Compare);
          // Copies the incoming edges for the same reason as the outgoing case: splitting changes
          // InEdges.
          foreach (Edge ee in new YList<Edge>(node.InEdges).ToArray())
          {
            if (ignoreEdgesDP == null || !ignoreEdgesDP[ee])
            {
              var pInfo = new SplitEdgeInfo(ee, edgeContexts);
              Node node2 = SplitEdge(ee, newLayer);
              pInfo.SetSplitNode(node2);
              list.Add(pInfo);
            }
          }
        }
      }
      return list;
    }

    /// <summary>
    /// Creates a non-recursive bend node for the edge in the layer. When the edge's source is a
    /// GroupBegin or GroupEnd node, the given column is ignored and the group's first or last
    /// column from stripeDescriptor is used instead.
    /// </summary>
    private Node CreateBendNodeForEdge(HierarchicalLayoutLayer layer, Edge edge, LayoutGrid.Column column)
    {
      HierarchicalLayoutNodeContext nodeContext = nodeContexts[edge.Source];
      if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
      {
        Node groupNode = nodeContext.GroupNode;
        LayoutGrid.Column groupColumn = nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin ? stripeDescriptor.GetFirstColumn(groupNode) : stripeDescriptor.GetLastColumn(groupNode);

        return CreateBendNode(edge, layer, groupColumn, false);
      }
      return CreateBendNode(edge, layer, column, false);
    }

    /// <summary>
    /// Routes one edge through a new node in layer and returns that node. If either end is a bend
    /// node, the existing edge is kept and only re-attached to the new node. In that case the bend
    /// node is made for the AssociatedEdge of the end's context, so it belongs to the same original
    /// long edge. If neither end is a bend node, the edge is replaced by two new edges and removed.
    /// </summary>
    private Node SplitEdge(Edge edge, HierarchicalLayoutLayer layer)
    {
      var nodeContext = nodeContexts[edge.Source];
      var nodeContext2 = nodeContexts[edge.Target];
      bool sourceIsBend = nodeContext.Type == HierarchicalLayoutNodeType.Bend;
      bool targetIsBend = nodeContext2.Type == HierarchicalLayoutNodeType.Bend;
      Node result;
      if (sourceIsBend && targetIsBend)
      {
        // Both ends are bends. The edge is cut at the target side: it now ends at the new node,
        // and a plain helper edge runs from there to the old target.
        var column = W3.BendNodeHelper.GetPreferredColumn(nodeContext.AssociatedEdge, layoutGraph, context);
        result = CreateBendNodeForEdge(layer, nodeContext.AssociatedEdge, column);
        var target = edge.Target;
        // The neighbouring edge edge.Previous serves as the reference, so the re-targeted edge
        // keeps its place among its neighbours. When there is none, it is placed before edge.Next
        // instead.
        Edge successor = edge.Previous;
        if (successor == null)
        {
          layoutGraph.ChangeEdge(edge, edge.Source, result, edge.Next, RelativePosition.Before);
        }
        else
        {
          layoutGraph.ChangeEdge(edge, edge.Source, result, successor);
        }
        CreateHelperEdge(result, target, edge, false, false);
        ClearColumnIfPredecessorHasNone(result);
      }
      else if (sourceIsBend)
      {
        // Only the source is a bend. The edge keeps its target and now starts at the new node, and
        // a helper edge runs from the old source to the new node.
        var column2 = W3.BendNodeHelper.GetPreferredColumn(nodeContext.AssociatedEdge, layoutGraph, context);
        result = CreateBendNodeForEdge(layer, nodeContext.AssociatedEdge, column2);
        var source = edge.Source;
        // PreviousLinked serves as the reference position. When it is null, NextLinked with Before
        // is used, so that the ordering is preserved either way.
        if (edge.PreviousLinked == null)
        {
          layoutGraph.ChangeEdge(edge, result, edge.Target, null, RelativePosition.After, edge.NextLinked, RelativePosition.Before);
        }
        else
        {
          layoutGraph.ChangeEdge(edge, result, edge.Target, null, RelativePosition.After, edge.PreviousLinked);
        }
        CreateHelperEdge(source, result, edge, false, false);
        ClearColumnIfPredecessorHasNone(result);
      }
      else if (targetIsBend)
      {
        // Only the target is a bend. This is handled like the both-bends case, but the bend node
        // follows the target's associated edge.
        var column3 = W3.BendNodeHelper.GetPreferredColumn(nodeContext2.AssociatedEdge, layoutGraph, context);
        result = CreateBendNodeForEdge(layer, nodeContext2.AssociatedEdge, column3);
        var target = edge.Target;
        Edge successor = edge.Previous;
        if (successor == null)
        {
          layoutGraph.ChangeEdge(edge, edge.Source, result, edge.Next, RelativePosition.Before);
        }
        else
        {
          layoutGraph.ChangeEdge(edge, edge.Source, result, successor);
        }
        CreateHelperEdge(result, target, edge, false, false);
        ClearColumnIfPredecessorHasNone(result);
      }
      else
      {
        // A border edge is split by a new group border node of the same kind as the source.
        // CreateGroupBorderNode throws ArgumentException unless the source's type is GroupBegin or
        // GroupEnd.
        if(this.edgeContexts[edge].Type == HierarchicalLayoutEdgeType.BorderEdge)
        {
          result = CreateGroupBorderNode(nodeContext.GroupNode, layer, nodeContext.Type);
          // CreateGroupBorderNode does not add the node to a layer, so it is added here.
          layer.Add(result);
          CreateGroupBorderEdge(edge.Source, result);
          CreateGroupBorderEdge(result, edge.Target);
        }
        else
        {
          // A plain edge is split into a source-end piece and a target-end piece, so that the
          // original port data stays at the real ends.
          var column4 = W3.BendNodeHelper.GetPreferredColumn(edge, layoutGraph, context);
          result = CreateBendNodeForEdge(layer, edge, column4);
          var helperEdge = CreateHelperEdge(edge.Source, result, edge, true, false);
          // Moves the first piece right after the original edge in the source's edge order, so
          // that it takes the original's slot once the original is removed.
          layoutGraph.ChangeEdge(helperEdge, helperEdge.Source, helperEdge.Target, edge, RelativePosition.After, null, RelativePosition.Before);
          CreateHelperEdge(result, edge.Target, edge, false, true);
          ClearColumnIfPredecessorHasNone(result);
        }
        // The original edge is removed only in these two cases. In the bend cases it lives on as
        // one of the pieces.
        layoutGraph.Remove(edge);
      }
      return result;
    }

    /// <summary>
    /// Clears the column of a new node whose first predecessor has no column, so that a bend below
    /// a column-less node does not get pinned to a column. Nothing changes if the node has no
    /// incoming edge or if either context is missing.
    /// </summary>
    private void ClearColumnIfPredecessorHasNone([CanBeNull] Node node)
    {

      if (node.InDegree == 0 || context.GetNodeContext(node.FirstInEdge.Source) == null || this.context.GetNodeContext(node) == null)
      {
        return;
      }

      if (context.GetNodeContext(node.FirstInEdge.Source).Column == null)
      {
        context.GetNodeContext(node).Column = null;
      }
    }

    /// <summary>
    /// Puts a previously removed edge back into the graph, gives it a normal context, and
    /// classifies it by layer span. Self-loops and same-layer edges are handed to their handlers
    /// and null is returned. An edge to an adjacent layer comes back alone in a list. Longer edges
    /// come back as their chain of pieces.
    /// </summary>
    [CanBeNull]
    public YList<Edge> InsertEdge([NotNull] Edge edge)
    {
      layoutGraph.Reinsert(edge);

      // The context is created before any check, so self-loops and same-layer edges also end up
      // with an entry in edgeContexts.
      var edgeCtx = CreateNormalEdgeContext(edge);

      var source = edge.Source;
      var target = edge.Target;
      if (source == target)
      {
        // Ignore self-loops
        selfLoopRouter.H7aD(layoutGraph, edge);
        return null;
      }

      var layerSource = context.GetNodeContext(source);

      // The span is the target layer minus the source layer. For a source on layer 5 and a target
      // on layer 2, diff is -3, so the edge is reversed and diff becomes 3.
      int diff = context.GetNodeContext(target).Layer - layerSource.Layer;
      if (diff < 0)
      {
        //edge on reverse layer direction => invert
        this.reverser.ReverseEdge(layoutGraph, context, edge);
        diff = -diff;
      }

      if (diff == 0) 
      {
        // same layer edge
        crossingMinimization.p7bd(layoutGraph, edge);
        return null;
      }
      else if (diff == 1)
      {
        // simple edge between two adjacent layers
        return new YList<Edge>(edge);
      }

      // This factory is installed as context.ItemFactory while ReplaceLongEdge runs, and the
      // previous factory is put back afterwards.
      var factory = context.ItemFactory;
      context.ItemFactory = this;
      var edges = this.swimLaneDescriptor.ReplaceLongEdge(layoutGraph, edge, context,
                                              true);
      var layers = context.Layers;
      {
        // Calls the profile for the node where the chain starts, together with that node's layer
        // and the first piece.
        var firstEdge = edges.First;
        var firstNode = firstEdge.Source;
        this.profile.MNjf(layoutGraph, layers[context.GetNodeContext(firstNode).Layer], edgeCtx, context, firstNode, firstEdge);
      }
      {
        // Does the same for the node where the chain ends and the last piece. Both calls use the
        // context of the reinserted edge.
        var lastEdge = edges.Last;
        var lastNode = lastEdge.Target;
        this.profile.MNjf(layoutGraph, layers[context.GetNodeContext(lastNode).Layer], edgeCtx, context, lastNode, lastEdge);
      }

      context.ItemFactory = factory;
      return edges;
    }

    /// <summary>
    /// Registers the edge with the contexts of its source and its target, then adds it to the
    /// target's layer as a same-layer edge. Because the source is checked first, a source context
    /// of the wrong type throws before anything has been registered.
    /// </summary>
    public void RegisterSameLayerEdge([NotNull] Edge edge)
    {
      var sourceCtx = nodeContexts[edge.Source];
      RegisterSameLayerEdge(edge, sourceCtx);
      var targetCtx = nodeContexts[edge.Target];
      RegisterSameLayerEdge(edge, targetCtx);
      context.Layers[targetCtx.Layer].AddSameLayerEdge(edge);
    }

    /// <summary>
    /// Accepts only EdgeListNodeContext or BackLoopProxyNodeContext. Any other context, including
    /// null, leads to InvalidOperationException.
    /// </summary>
    internal static void RegisterSameLayerEdge(Edge edge, HierarchicalLayoutNodeContext ctx)
    {
      var groupProxyContext = ctx as W3.EdgeListNodeContext;
      if (groupProxyContext != null)
      {
        groupProxyContext.M7ZI(edge);
        return;
      }
      var sameLayerProxyContext = ctx as W3.BackLoopProxyNodeContext;
      if (sameLayerProxyContext != null)
      {
        sameLayerProxyContext.K7Zv(edge);
        return;
      }
      throw new InvalidOperationException("An edge can only be registered as a same layer edge, if both its nodes are same layer nodes");
    }

    /// <summary>
    /// Adds a zero-size node at the edge's current port location, on the layer of the chosen end
    /// node, and moves that end of the edge onto it. The displaced port offset is saved so that
    /// DestroySideProxyNode can restore it.
    /// </summary>
    [NotNull]
    public Node CreateSideProxyNode([NotNull] Edge edge, bool source, [CanBeNull] LayoutGrid.Column column = null)
    {
      // The layer is read before the edge is rewired, while the edge end still points at the real
      // node.
      var layer = context.GetNodeContext(source ? edge.Source : edge.Target).Layer;

      Node node = layoutGraph.CreateNode();
      node.Layout.SetSize(0d, 0d);
      var p = source ? edge.SourcePortLocation : edge.TargetPortLocation;
      node.Layout.SetLocation(p.X, p.Y);
      CreateSideProxyNodeContext(node, source ? edge.Source : edge.Target, edge, column);
      context.Layers[layer].Add(node);
      if (source)
      {
        // The offset is saved before it is zeroed. The proxy sits exactly at the port location, so
        // the edge needs no offset there.
        sourcePortOffsets[edge] = edge.SourcePortOffset;
        edge.SourcePortOffset = PointD.Origin;
        layoutGraph.ChangeEdge(edge, node, edge.Target);
      }
      else
      {
        targetPortOffsets[edge] = edge.TargetPortOffset;
        edge.TargetPortOffset = PointD.Origin;
        layoutGraph.ChangeEdge(edge, edge.Source, node);
      }
      return node;
    }

    /// <summary>
    /// The context has no descriptor. It records the real end node as AssociatedNode and the edge
    /// as AssociatedEdge for the destroy step.
    /// </summary>
    internal HierarchicalLayoutNodeContext CreateSideProxyNodeContext([NotNull] Node node, Node associatedNode, Edge edge, [CanBeNull] LayoutGrid.Column column)
    {
      var ctx = new HierarchicalLayoutNodeContext(null, column)
      {
        AssociatedNode = associatedNode,
        AssociatedEdge = edge,
        Type = HierarchicalLayoutNodeType.SideProxy
      };
      this.nodeContexts[node] = ctx;
      return ctx;
    }

    [NotNull]
    public Edge DestroySideProxyNode([NotNull] Node proxyNode)
    {
      var ctx = context.GetNodeContext(proxyNode);
      var layer = this.context.Layers[ctx.Layer];
      Edge target;
      if (proxyNode.OutDegree > 0)
      {
        var outEdge = proxyNode.FirstOutEdge;
        this.layoutGraph.ChangeEdge(target = outEdge, ctx.AssociatedNode, outEdge.Target);
        // Reads the offset that CreateSideProxyNode stored under this edge.
        target.SourcePortOffset = sourcePortOffsets[target];

        var edgeContext = this.context.GetEdgeContext(target);
        var d = edgeContext.EdgeDescriptor;
        double d2 = HierarchicalLayoutCore.GetEdgeConnectionOffset(edgeContext) / Sqrt2;

        // Without octilinear routing, a single corner bend at (proxy center X, port Y) is inserted
        // at the start of the path.
        if (d.RoutingStyleDescriptor.DefaultRoutingStyle != RoutingStyle.Octilinear)
        {
          target.InsertBend(proxyNode.Layout.CenterX, target.SourcePortLocation.Y, target.PathPoints.First);
        }
        else if (proxyNode.Layout.CenterX < target.SourcePortLocation.X)
        {
          target.InsertBend(proxyNode.Layout.CenterX, target.SourcePortLocation.Y + d2, target.PathPoints.First);
          target.InsertBend(proxyNode.Layout.CenterX + d2, target.SourcePortLocation.Y, target.PathPoints.First);
        }
        else
        {
          target.InsertBend(proxyNode.Layout.CenterX, target.SourcePortLocation.Y + d2, target.PathPoints.First);
          target.InsertBend(proxyNode.Layout.CenterX - d2, target.SourcePortLocation.Y, target.PathPoints.First);
        }
      }
      else
      {
        // Target-end proxy. Bends are appended at the end of the path, and the octilinear cut
        // starts d2 above the port row.
        var inEdge = proxyNode.FirstInEdge;
        this.layoutGraph.ChangeEdge(target = inEdge, inEdge.Source, ctx.AssociatedNode);
        target.TargetPortOffset = targetPortOffsets[target];
        var edge = target;

        var edgeContext = this.context.GetEdgeContext(target);
        var d = edgeContext.EdgeDescriptor;
        double d2 = HierarchicalLayoutCore.GetEdgeConnectionOffset(edgeContext) / Sqrt2;

        if (d.RoutingStyleDescriptor.DefaultRoutingStyle != RoutingStyle.Octilinear)
        {
          double y= target.TargetPortLocation.Y;
          edge.AddBend(proxyNode.Layout.CenterX, y);
        }
        else if (proxyNode.Layout.CenterX < target.TargetPortLocation.X)
        {
          double y = target.TargetPortLocation.Y - d2;
          edge.AddBend(proxyNode.Layout.CenterX, y);
          double y2 = target.TargetPortLocation.Y;
          edge.AddBend(proxyNode.Layout.CenterX + d2, y2);
        }
        else
        {
          double y = target.TargetPortLocation.Y - d2;
          edge.AddBend(proxyNode.Layout.CenterX, y);
          double y2 = target.TargetPortLocation.Y;
          edge.AddBend(proxyNode.Layout.CenterX - d2, y2);
        }
      }
      // The proxy is removed from its layer and from the graph only after the edge no longer
      // references it.
      layer.Remove(proxyNode);
      layoutGraph.Remove(proxyNode);
      return target;
    }

    /// <summary>
    /// Like CreateSideProxyNode, this places a zero-size node at the port location in the given
    /// layer. The edge is not re-attached, and no offset is saved.
    /// </summary>
    [NotNull]
    public Node CreateSameLayerSideProxy([NotNull] HierarchicalLayoutLayer inLayer, [NotNull] Node forNode, [NotNull] Edge sameLayerEdge, [CanBeNull] LayoutGrid.Column column = null)
    {
      Node node = layoutGraph.CreateNode();
      node.Layout.SetSize(0d, 0d);
      var atSource = forNode == sameLayerEdge.Source;
      var p = atSource ? sameLayerEdge.SourcePortLocation : sameLayerEdge.TargetPortLocation;
      node.Layout.SetLocation(p.X, p.Y);
      CreateSameLayerSideProxyNodeContext(node, atSource ? sameLayerEdge.Source : sameLayerEdge.Target, sameLayerEdge, column);
      inLayer.Add(node);
      return node;
    }

    /// <summary>
    /// The proxy's group is the group of the associated node. For GroupBegin, GroupEnd and
    /// ProxyForEdgeAtGroup nodes, stripeDescriptor.GetParent of that group is used instead.
    /// </summary>
    internal HierarchicalLayoutNodeContext CreateSameLayerSideProxyNodeContext([NotNull] Node node, Node associatedNode, Edge edge, [CanBeNull] LayoutGrid.Column column)
    {
      var proxyContext = new HierarchicalLayoutNodeContext(null, column)
      {
        AssociatedNode = associatedNode,
        AssociatedEdge = edge,
        Type = HierarchicalLayoutNodeType.SameLayerSideProxy
      };
      var nodeType = this.nodeContexts[associatedNode].Type;
      if (nodeType == HierarchicalLayoutNodeType.GroupBegin || nodeType == HierarchicalLayoutNodeType.GroupEnd ||
          nodeType == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
      {
        var groupNode = this.stripeDescriptor.GetParent(this.context.GetNodeContext(associatedNode).GroupNode);
        proxyContext.GroupNode = groupNode;
      }
      else
      {
        proxyContext.GroupNode = this.context.GetNodeContext(associatedNode).GroupNode;
      }
      this.nodeContexts[node] = proxyContext;
      return proxyContext;
    }

    /// <summary>
    /// Adds one bend at (proxy center X, port Y) to the associated edge, at the start of its path
    /// when the associated node is the source and at the end otherwise, then deletes the proxy.
    /// </summary>
    public void DestroySameLayerSideProxy([NotNull] Node proxyNode)
    {
      var ctx = this.context.GetNodeContext(proxyNode);
      var layer = this.context.Layers[ctx.Layer];
      var targetNode = ctx.AssociatedNode;
      var associatedEdge = ctx.AssociatedEdge;
      if (associatedEdge.Source == targetNode)
      {
        associatedEdge.InsertBend(proxyNode.Layout.CenterX, associatedEdge.SourcePortLocation.Y, associatedEdge.PathPoints.First);
      }
      else
      {
        double y = associatedEdge.TargetPortLocation.Y;
        associatedEdge.AddBend(proxyNode.Layout.CenterX, y);
      }
      layer.Remove(proxyNode);
      this.layoutGraph.Remove(proxyNode);
    }

    /// <summary>
    /// Creates a 1-by-1 node for the edge group. It is typed as a source group node when the layer
    /// type is SourceGroupNodes and as a target group node otherwise.
    /// </summary>
    [NotNull]
    public Node CreateEdgeGroupNode([NotNull] HierarchicalLayoutLayer layer, [NotNull] object groupId)
    {
      Node node = layoutGraph.CreateNode(1d, 1d);
      CreateEdgeGroupNodeContext(node, groupId, layer.Type == HierarchicalLayoutLayerType.SourceGroupNodes);
      layer.Add(node);
      return node;
    }

    /// <summary>
    /// Creates a zero-size bend node with a recursive or a regular bend context. When layer is
    /// null, the node is not placed in any layer.
    /// </summary>
    [NotNull]
    public Node CreateBendNode([NotNull] Edge edge, HierarchicalLayoutLayer layer = null, LayoutGrid.Column gridColumn = null, bool isRecursiveEdge = false)
    {
      var node = layoutGraph.CreateNode(0, 0);
      if (isRecursiveEdge)
      {
        CreateRecursiveBendNodeContext(node, edge, gridColumn);
      }
      else
      {
        CreateRegularBendNodeContext(node, edge, gridColumn);
      }

      layer?.Add(node);
      return node;
    }

    /// <summary>
    /// Creates a node with the given bounds in the given layer that keeps track of the given edges.
    /// </summary>
    /// <param name="layer">the layer of the newly created node</param>
    /// <param name="bounds">the location and size of the node to be created.</param>
    /// <param name="edges">the edges whose bends move along with the new node</param>
    /// <returns>the newly created node.</returns>
    [NotNull]
    internal Node CreateDistanceNode([NotNull] HierarchicalLayoutLayer layer, RectD bounds, [NotNull] Edge[] edges)
    {
      var node = layoutGraph.CreateNode(bounds.Width, bounds.Height);
      node.Layout.SetLocation(bounds.X, bounds.Y);
      CreateDistanceNodeContext(node, bounds.X, bounds.Y, edges);
      layer.Add(node);
      return node;
    }

    /// <summary>
    /// Shifts every bend of each edge in ctx.k7Zn by the node's current X and Y minus ctx.r7ZK and
    /// ctx.n7ZH. If r7ZK is 10 and the node now sits at X 25, every bend moves 15 along X. The cast
    /// throws if the node's context is not a DistanceNodeContext.
    /// </summary>
    internal void DestroyDistanceNode([NotNull] Node distanceNode)
    {
      var ctx = (W3.DistanceNodeContext)nodeContexts[distanceNode];
      var layer = context.Layers[ctx.Layer];
      var layout = distanceNode.Layout;
      var dx = layout.X - ctx.r7ZK;
      var dy = layout.Y - ctx.n7ZH;
      for (var i = 0; i < ctx.k7Zn.Length; i++)
      {
        foreach (var b in ctx.k7Zn[i].Bends)
        {
          b.Location = new PointD(b.X + dx, b.Y + dy);
        }
      }
      layer.Remove(distanceNode);
      layoutGraph.Remove(distanceNode);
    }

    internal HierarchicalLayoutNodeContext CreateDistanceNodeContext(Node distanceNode, double x, double y, Edge[] edges)
    {
      // The distance context gets no column (the final argument is null) and is written straight
      // into nodeContexts.
      HierarchicalLayoutNodeContext ctx = new W3.DistanceNodeContext(
                 x,
                 y,
                 edges,
                 null);
      nodeContexts[distanceNode] = ctx;
      return ctx;
    }

    /// <summary>
    /// Creates an edge with the given end point nodes.
    /// <para>
    /// This edge is a piece of the given original edge.
    /// </para>
    /// </summary>
    [NotNull]
    public Edge CreateHelperEdge([NotNull] Node newSource, [NotNull] Node newTarget, [NotNull] Edge oldEdge, bool sourceEnd, bool targetEnd, bool isReversed = false, bool isRecursiveEdge = false)
    {
      const RelativePosition sourcePosition = RelativePosition.After;
      const RelativePosition targetPosition = RelativePosition.After;
      var subEdge = layoutGraph.CreateEdge(newSource, newTarget, null, sourcePosition, null, targetPosition);
      var oldEdgeContext = context.GetEdgeContext(oldEdge);
      HierarchicalLayoutEdgeContext subEdgeContext;
      if (isReversed)
      {
        // For a reversed piece, the new source end corresponds to the old target end, so it takes
        // oldEdge.TargetPortOffset. The target-end branch mirrors this with the source offset.
        if (sourceEnd)
        {
          subEdgeContext = W3.CopiedEdgeContext.T7sg(oldEdge, oldEdgeContext);
          subEdge.SourcePortOffset = oldEdge.TargetPortOffset;
        }
        else if (targetEnd)
        {
          subEdgeContext = W3.CopiedEdgeContext.r7s7(oldEdge, oldEdgeContext);
          subEdge.TargetPortOffset = oldEdge.SourcePortOffset;
        }
        else
        {
          // A reversed middle piece gets a plain copy that is then marked as reversed.
          var ctx = W3.CopiedEdgeContext.CopyOf(oldEdge, oldEdgeContext);
          ctx.SetReversed(true);
          subEdgeContext = ctx;
        }
      }
      else if (isRecursiveEdge)
      {
        if (sourceEnd)
        {
          subEdgeContext = W3.CopiedEdgeContext.RecursiveCopyWithSourcePorts(oldEdge, oldEdgeContext);
          subEdge.SourcePortOffset = oldEdge.SourcePortOffset;
        }
        else if (targetEnd)
        {
          subEdgeContext = W3.CopiedEdgeContext.RecursiveCopyWithTargetPorts(oldEdge, oldEdgeContext);
          subEdge.TargetPortOffset = oldEdge.TargetPortOffset;
        }
        else
        {
          // A recursive middle piece gets a fresh DoubleHierarchicalLayoutEdgeContext instead of a
          // CopiedEdgeContext.
          subEdgeContext = new DoubleHierarchicalLayoutEdgeContext(oldEdge, oldEdgeContext);
        }
      }
      else if (sourceEnd)
      {
        subEdgeContext = W3.CopiedEdgeContext.CopyWithSourcePorts(oldEdge, oldEdgeContext);
        subEdge.SourcePortOffset = oldEdge.SourcePortOffset;
      }
      else if (targetEnd)
      {
        subEdgeContext = W3.CopiedEdgeContext.CopyWithTargetPorts(oldEdge, oldEdgeContext);
        subEdge.TargetPortOffset = oldEdge.TargetPortOffset;
      }
      else
      {
        subEdgeContext = W3.CopiedEdgeContext.CopyOf(oldEdge, oldEdgeContext);
      }
      edgeContexts[subEdge] = subEdgeContext;
      return subEdge;
    }

    [NotNull]
    internal Edge CreateReversedGroupEdge([NotNull] Node newSource, [NotNull] Node newTarget, [NotNull] Edge groupEdge)
    {
      var subEdge = layoutGraph.CreateEdge(newSource, newTarget);
      subEdge.SourcePortOffset = groupEdge.TargetPortOffset;
      subEdge.TargetPortOffset = groupEdge.SourcePortOffset;
      edgeContexts[subEdge] = context.GetEdgeContext(groupEdge);
      return subEdge;
    }

    [NotNull]
    public Edge CreateEdgeGroupingConnectorEdge([NotNull] Node groupNode1, [NotNull] Node groupNode2, [NotNull] Edge representative)
    {
      var e = layoutGraph.CreateEdge(groupNode1, groupNode2);
      var groupNode1Ctx = nodeContexts[groupNode1];
      var groupNode2Ctx = nodeContexts[groupNode2];
      HierarchicalLayoutEdgeContext representativeDesc = representative == null ? null : context.GetEdgeContext(representative);
      var connectorContext = new HierarchicalLayoutEdgeContext(representative, (Node)null)
               {
                 Type = HierarchicalLayoutEdgeType.GroupNodeInterconnector,
                 EdgeDescriptor = representativeDesc?.EdgeDescriptor,
                 SourceGroup = groupNode1Ctx.EdgeGroupId,
                 TargetGroup = groupNode2Ctx.EdgeGroupId,
                 SourcePortGroup = representativeDesc?.SourcePortGroup,
                 TargetPortGroup = representativeDesc?.TargetPortGroup,
                 Thickness = representativeDesc?.Thickness ?? 0d,
                 CrossingCost = representativeDesc?.CrossingCost ?? 1d,
                 CriticalEdgePriority = representativeDesc?.CriticalEdgePriority ?? 0d
               };
      edgeContexts[e] = connectorContext;
      return e;
    }

    [NotNull]
    public Edge CreateSameLayerProxyEdge([NotNull] HierarchicalLayoutLayer layer, [NotNull] Edge edge, [NotNull] Node toProxy)
    {
      var atSource = edge.Source == toProxy;
      Node proxy = layoutGraph.CreateNode();
      proxy.Layout.SetSize(0d, 0d);
      Edge proxyEdge;
      HierarchicalLayoutEdgeContext proxyEdgeContext;
      if (atSource)
      {
        proxyEdge = layoutGraph.CreateEdge(toProxy, proxy);
        proxyEdge.SourcePortOffset = edge.SourcePortOffset;
        edge.SourcePortOffset = PointD.Origin;
        layoutGraph.ChangeEdge(edge, proxy, edge.Target);
        // The copy is made after ChangeEdge, so it is based on the edge already re-attached to the
        // proxy.
        proxyEdgeContext = W3.CopiedEdgeContext.CopyWithSourcePorts(edge, context.GetEdgeContext(edge));
      }
      else
      {
        proxyEdge = layoutGraph.CreateEdge(proxy, toProxy);
        proxyEdge.TargetPortOffset = edge.TargetPortOffset;
        edge.TargetPortOffset = PointD.Origin;
        layoutGraph.ChangeEdge(edge, edge.Source, proxy);
        proxyEdgeContext = W3.CopiedEdgeContext.CopyWithTargetPorts(edge, context.GetEdgeContext(edge));
      }
      edgeContexts[proxyEdge] = proxyEdgeContext;
      CreateSameLayerProxyNodeContext(atSource, proxy, edge, toProxy);
      layer.Add(proxy);
      return proxyEdge;
    }

    [NotNull]
    public Edge DestroySameLayerProxyEdge([NotNull] Edge edge)
    {
      var proxyEdge = edge;
      if (context.GetEdgeContext(edge).AssociatedEdge.Source == edge.Target)
      {
        var proxy = edge.Target;
        var source = edge.Source;
        var originalEdge = proxy.FirstOutEdge;
        var portLocation = edge.TargetPortLocation;
        // The point where the proxy edge met the proxy is kept as a bend. Each bend is inserted
        // before the same first path point, which keeps them in their original order ahead of the
        // original edge's own bends.
        proxyEdge.AddBend(portLocation.X, portLocation.Y);
        originalEdge.SourcePortOffset = edge.SourcePortOffset;
        var firstBend = originalEdge.PathPoints.First;
        foreach (var bend in proxyEdge.Bends)
        {
          originalEdge.InsertBend(bend.X, bend.Y, firstBend);
        }
        layoutGraph.ChangeEdge(edge = originalEdge, source, originalEdge.Target);
        layoutGraph.Remove(proxy);
      }
      else
      {
        var proxy = edge.Source;
        var target = edge.Target;
        var originalEdge = proxy.FirstInEdge;
        var portLocation = edge.SourcePortLocation;
        // The target side appends the proxy port location and then the proxy edge's bends after
        // the original edge's existing bends.
        originalEdge.AddBend(portLocation.X, portLocation.Y);
        originalEdge.TargetPortOffset = edge.TargetPortOffset;
        foreach (var bend in proxyEdge.Bends)
        {
          originalEdge.AddBend(bend.X, bend.Y);
        }
        layoutGraph.ChangeEdge(edge = originalEdge, originalEdge.Source, target);
        layoutGraph.Remove(proxy);
      }
      return edge;
    }

    [NotNull]
    internal HierarchicalLayoutNodeContext CreateEdgeGroupNodeContext(
      [NotNull] Node node,
      [NotNull] object groupId,
      bool atSource)
    {
      var ctx = new HierarchicalLayoutNodeContext(
        null,
        null)
      {
        EdgeGroupId = groupId,
        Type = atSource ? HierarchicalLayoutNodeType.SourceGroupNode : HierarchicalLayoutNodeType.TargetGroupNode
      };
      nodeContexts[node] = ctx;
      return ctx;
    }

    /// <summary>
    /// The proxy takes its column from the endpoint opposite the proxied one.
    /// </summary>
    internal HierarchicalLayoutNodeContext CreateSameLayerProxyNodeContext(
      bool atSource,
      Node proxy,
      Edge edge,
      Node proxiedNode)
    {
      var oppositeContext = this.context.GetNodeContext(atSource ? edge.Target : edge.Source);
      HierarchicalLayoutNodeContext nodeContext = new W3.BackLoopProxyNodeContext(atSource, edge, proxiedNode, oppositeContext.Column);
      this.nodeContexts[proxy] = nodeContext;
      return nodeContext;
    }

    [NotNull]
    internal HierarchicalLayoutNodeContext CreateRegularBendNodeContext([NotNull] Node node, [NotNull] Edge edge, [CanBeNull] LayoutGrid.Column column = null)
    {
      if (column == null)
      {
        var edgeContext = context.GetEdgeContext(edge);
        column = context.GetNodeContext(edgeContext.Reversed ? edge.Source : edge.Target).Column;
      }
      var ctx = new HierarchicalLayoutNodeContext(null, column)
      {
        AssociatedEdge = edge,
        Type = HierarchicalLayoutNodeType.Bend
      };
      nodeContexts[node] = ctx;
      return ctx;
    }

    /// <summary>
    /// The center node of a split same-layer edge takes the column of the edge's source.
    /// </summary>
    internal HierarchicalLayoutNodeContext CreateSameLayerSwitchProxyNodeContext(Node node, Edge edge)
    {
      HierarchicalLayoutNodeContext ctx = new W3.SameLayerCenterNodeContext(edge, context.GetNodeContext(edge.Source).Column);
      nodeContexts[node] = ctx;
      return ctx;
    }

    /// <summary>
    /// Replaces a same-layer edge with two edges through a zero-size center node in layer, then
    /// removes the original edge from the graph. Label candidates are divided between the two
    /// halves. Candidates whose pQF.AllowsTargetPort() holds go to the second half, and all others
    /// go to the first.
    /// </summary>
    [NotNull]
    public Node CreateSameLayerSwitchProxy([NotNull] HierarchicalLayoutLayer layer, [NotNull] Edge edge)
    {
      Node node = layoutGraph.CreateNode();
      node.Layout.SetSize(0d, 0d);

      var labels1 = new List<W3.EQJ>();
      var labels2 = new List<W3.EQJ>();
      if (labelCandidates != null)
      {
        var edgeLabels = labelCandidates[edge];
        if (edgeLabels != null)
        {
          for (int i = 0; i < edgeLabels.Length; i++)
          {
            var z = edgeLabels[i];
            if (z.pQF.AllowsTargetPort())
            {
              labels2.Add(z);
            }
            else
            {
              labels1.Add(z);
            }
          }
        }
      }
      var edgeContext1 = context.GetEdgeContext(edge);
      // When spline support is active for the original edge, the shared descriptor's same-layer
      // routing style is set to Orthogonal before the halves copy the context.
      if (splineData.fHb() && splineData.tKY(HierarchicalLayout.GetOriginalEdge(edge, context)))
      {
        edgeContext1.EdgeDescriptor.RoutingStyleDescriptor.SameLayerEdgeRoutingStyle = RoutingStyle.Orthogonal;
      }

      // The first half keeps the source port offset and source port data. The second half, further
      // down, keeps the target's.
      var firstEdge = layoutGraph.CreateEdge(edge.Source, node);
      firstEdge.SourcePortOffset = edge.SourcePortOffset;
      HierarchicalLayoutEdgeContext edgeContext2 = W3.CopiedEdgeContext.CopyWithSourcePorts(edge, edgeContext1);
      if (labelCandidates != null)
      {
        labelCandidates[firstEdge] = labels1.ToArray();
      }
      this.edgeContexts[firstEdge] = edgeContext2;
      
      var secondEdge = layoutGraph.CreateEdge(node, edge.Target);
      secondEdge.TargetPortOffset = edge.TargetPortOffset;
      edgeContext2 = W3.CopiedEdgeContext.CopyWithTargetPorts(edge, edgeContext1);
      if (labelCandidates != null)
      {
        labelCandidates[secondEdge] = labels2.ToArray();
      }
      this.edgeContexts[secondEdge] = edgeContext2;
      CreateSameLayerSwitchProxyNodeContext(node, edge);
      layer.Add(node);
      layoutGraph.Remove(edge);
      return node;
    }

    [NotNull]
    public Edge DestroySameLayerSwitchProxy([NotNull] Node node)
    {
      var edge = context.GetNodeContext(node).AssociatedEdge;

      // A null Graph means the node was removed. It is reinserted and centered on the node that
      // the corresponding half currently connects to.
      if (edge.Source.Graph == null)
      {
        this.layoutGraph.Reinsert(edge.Source);
        edge.Source.Layout.SetCenter(node.FirstInEdge.Source.Layout.Center.X,node.FirstInEdge.Source.Layout.Center.Y);
      }
      if (edge.Target.Graph == null)
      {
        this.layoutGraph.Reinsert(edge.Target);
        edge.Target.Layout.SetCenter(node.FirstOutEdge.Target.Layout.Center.X, node.FirstOutEdge.Target.Layout.Center.Y);
      }
      this.layoutGraph.Reinsert(edge);
      // Old bends are cleared so the path is built only from the halves' current geometry.
      edge.ClearBends();

      var yx = node.FirstInEdge;
      edge.SourcePortOffset = yx.SourcePortOffset;
      foreach (var b in yx.Bends)
      {
        edge.AddBend(b.X, b.Y);
      }
      var center = node.Layout.Center;
      edge.AddBend(center.X, center.Y);
      yx = node.FirstOutEdge;
      foreach (var b in yx.Bends)
      {
        edge.AddBend(b.X, b.Y);
      }
      edge.TargetPortOffset = yx.TargetPortOffset;
      this.layoutGraph.Remove(node);
      return edge;
    }

    [NotNull]
    public HierarchicalLayoutNodeContext CreateNormalNodeContext([NotNull] Node node)
    {
      var nodeDescriptor = nodeDescriptors?[node];
      var column = nodeColumns?[node];
      var g = this.incrementalHints;
      var incrementalNodeHint = g != null ? g[node] : IncrementalNodeHint.None;
      var insets = GetNodeMargin(node);
      HierarchicalLayoutNodeContext nodeContext = new W3.RegularNodeContext(nodeDescriptor,
                                                                        column,
                                                                        incrementalNodeHint,
                                                                        insets);
      nodeContexts[node] = nodeContext;
      return nodeContext;
    }

    /// <summary>
    /// A missing mapper or a null entry falls back to InsetsD.Empty.
    /// </summary>
    private InsetsD GetNodeMargin(Node node)
    {
      var insetsD = nodeMargins?[node];
      return insetsD.HasValue ? insetsD.GetValueOrDefault() : InsetsD.Empty;
    }

    [NotNull]
    public HierarchicalLayoutEdgeContext CreateNormalEdgeContext([NotNull] Edge edge)
    {
      LayoutPortCandidate sourceCandidate = null;
      LayoutPortCandidate targetCandidate = null;
      object sourceEdgeGroup = null;
      object targetEdgeGroup = null;
      object sourcePortGroup = null;
      object targetPortGroup = null;
      HierarchicalLayoutEdgeContext edgeContext;
      HierarchicalLayoutEdgeDescriptor descriptor = null;
      if (sourcePortCandidateMap != null)
      {
        sourceCandidate = sourcePortCandidateMap[edge];
      }
      if (targetPortCandidateMap != null)
      {
        targetCandidate = targetPortCandidateMap[edge];
      }
      var sourceCandidates = sourcePortCandidatesMap?[edge];
      var targetCandidates = targetPortCandidatesMap?[edge];
      if (sourceEdgeGroupIds != null)
      {
        sourceEdgeGroup = sourceEdgeGroupIds[edge];
      }
      if (targetEdgeGroupIds != null)
      {
        targetEdgeGroup = targetEdgeGroupIds[edge];
      }
      if (sourcePortGroupIds != null)
      {
        sourcePortGroup = sourcePortGroupIds[edge];
      }
      if (targetPortGroupIds != null)
      {
        targetPortGroup = targetPortGroupIds[edge];
      }
      var sourceAlignment = sourcePortAlignmentIds?[edge];
      var targetAlignment = targetPortAlignmentIds?[edge];
      int sourceSpread = sourcePortSpreads?[edge] ?? 0;
      int targetSpread = targetPortSpreads?[edge] ?? 0;
      // Fixed candidates are turned into free ones on group nodes. The same side and cost are
      // kept, but the exact position is dropped.
      if (layoutGraph.IsGroupNode(edge.Source))
      {
        sourceCandidates = FreeFixedCandidates(sourceCandidates);
      }
      if (layoutGraph.IsGroupNode(edge.Target))
      {
        targetCandidates = FreeFixedCandidates(targetCandidates);
      }

      var edgeDescriptor = edgeDescriptors?[edge];
      if (edgeDescriptor != null)
      {
        descriptor = edgeDescriptor;
      }
      var thickness = edgeThicknesses == null ? 0 : edgeThicknesses[edge];
      double crossingCost = GetEdgeCrossingCost(edge);
      double criticalPriority = GetCriticalEdgePriority(edge);
      // With port data and groups, g7sL is used. With port data only, the constructor is used and
      // the candidates are assigned afterwards. With groups only, I7sN is used. With neither, the
      // plain constructor with a null edge is used.
      if (sourceCandidate != null || targetCandidate != null || sourceCandidates != null || targetCandidates != null)
      {
        if (sourceEdgeGroup != null || targetEdgeGroup != null)
        {
          edgeContext = DoubleHierarchicalLayoutEdgeContext.g7sL(edge, descriptor, sourceEdgeGroup, targetEdgeGroup, sourceCandidate, sourceCandidates, targetCandidate, targetCandidates, sourcePortGroup, targetPortGroup, sourceAlignment, targetAlignment, sourceSpread, targetSpread, thickness, crossingCost, criticalPriority, true, false);
        }
        else
        {
          edgeContext = new DoubleHierarchicalLayoutEdgeContext(descriptor, thickness, sourcePortGroup, targetPortGroup, sourceAlignment, targetAlignment, sourceSpread, targetSpread, crossingCost, criticalPriority, edge, false)
          {
            SelectedSourcePortCandidate = sourceCandidate,
            SourcePortCandidates = sourceCandidates,
            SelectedTargetPortCandidate = targetCandidate,
            TargetPortCandidates = targetCandidates
          };
        }
      }
      else if (sourceEdgeGroup != null || targetEdgeGroup != null)
      {
        edgeContext = DoubleHierarchicalLayoutEdgeContext.I7sN(descriptor, sourceEdgeGroup, targetEdgeGroup, sourcePortGroup, targetPortGroup, sourceAlignment, targetAlignment, sourceSpread, targetSpread, thickness, crossingCost, criticalPriority);
      }
      else
      {
        edgeContext = new DoubleHierarchicalLayoutEdgeContext(descriptor, thickness, sourcePortGroup, targetPortGroup, sourceAlignment, targetAlignment, sourceSpread, targetSpread, crossingCost, criticalPriority, null, false);
      }
      edgeContexts[edge] = edgeContext;
      return edgeContext;
    }

    /// <summary>
    /// Negative or missing costs fall back to 1. A value of -2 becomes 1, while 0 is kept as 0.
    /// </summary>
    private double GetEdgeCrossingCost([NotNull] Edge edge)
    {
      if (edgeCrossingCosts != null)
      {
        double b = edgeCrossingCosts[edge];
        if (b >= 0d)
        {
          return b;
        }
      }
      return 1d;
    }

    /// <summary>
    /// Crossing a group border defaults to 5, a higher cost than an edge crossing's default of 1.
    /// Negative values also fall back to 5.
    /// </summary>
    private double GetGroupBorderCrossingCost([NotNull] Node groupNode)
    {
      if (groupBorderCrossingCosts != null)
      {
        double b = groupBorderCrossingCosts[groupNode];
        if (b >= 0d)
        {
          return b;
        }
      }
      return 5d;
    }

    /// <summary>
    /// Missing or negative priorities become 0.
    /// </summary>
    private double GetCriticalEdgePriority([NotNull] Edge edge)
    {
      if (criticalEdgePriorities != null)
      {
        double b = criticalEdgePriorities[edge];
        if (b >= 0d)
        {
          return b;
        }
      }
      return 0d;
    }

    /// <summary>
    /// Turns concrete candidates into free ones with the same side and cost and capacity 1, and
    /// lists them before the free candidates that were already there. Input with no concrete
    /// candidate, including null or empty input, is returned unchanged. For example, [concrete Top,
    /// free Left, concrete Bottom] becomes [free Top, free Bottom, free Left].
    /// </summary>
    private static EdgePortCandidates FreeFixedCandidates(EdgePortCandidates candidates)
    {
      List<LayoutPortCandidate> list = null;
      List<LayoutPortCandidate> list2 = null;
      if (candidates != null && !W3.CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(candidates.portCandidates))
      {
        foreach (LayoutPortCandidate e in candidates.portCandidates)
        {
          if (e.IsConcrete)
          {
            if (list == null)
            {
              list = new List<LayoutPortCandidate>();
            }
            list.Add(LayoutPortCandidate.CreateFree(e.Side, e.Cost, 1, null));
          }
          else
          {
            if (list2 == null)
            {
              list2 = new List<LayoutPortCandidate>();
            }
            list2.Add(e);
          }
        }
      }
      if (list != null)
      {
        if (list2 != null)
        {
          list.AddRange(list2);
        }
        return new EdgePortCandidates(list);
      }
      return candidates;
    }

    /// <summary>
    /// Only the edge type is changed. The edge must already have a context, since the Type setter
    /// is called on it.
    /// </summary>
    public void SetDirectlyConnectSameLayerEdge([NotNull] Edge sameLayerEdge)
    {
      edgeContexts[sameLayerEdge].Type = HierarchicalLayoutEdgeType.DirectSameLayerEdge;
    }

    /// <summary>
    /// Sets the selected port candidate at the given end of the edge.
    /// </summary>
    [NotNull]
    internal HierarchicalLayoutEdgeContext SetSelectedPortCandidate([NotNull] Edge edge, bool atSource, LayoutPortCandidate candidate)
    {
      var edgeContext = edgeContexts[edge];
      if(atSource)
      {
        edgeContext.SelectedSourcePortCandidate = candidate;
      }
      else
      {
        edgeContext.SelectedTargetPortCandidate = candidate;
      }
      return edgeContext;
    }

    [NotNull]
    internal void SetCriticalEdgePriority([NotNull] Edge edge, double priority)
    {
      var edgeContext = edgeContexts[edge];
      edgeContext.CriticalEdgePriority = priority;
    }

    [NotNull]
    public HierarchicalLayoutEdgeContext CreateGroupedEdgeContext(
      [NotNull] Edge edge,
      [NotNull] object sourceGroupId,
      [NotNull] object targetGroupId)
    {
      HierarchicalLayoutEdgeContext oldContext = edgeContexts[edge];
      var portCandidate = oldContext.Reversed ? oldContext.SelectedTargetPortCandidate : oldContext.SelectedSourcePortCandidate;
      var portCandidate2 = oldContext.Reversed ? oldContext.SelectedSourcePortCandidate : oldContext.SelectedTargetPortCandidate;
      var candidates = oldContext.Reversed ? oldContext.TargetPortCandidates : oldContext.SourcePortCandidates;
      var candidates2 = oldContext.Reversed ? oldContext.SourcePortCandidates : oldContext.TargetPortCandidates;
      var groupedContext = DoubleHierarchicalLayoutEdgeContext.g7sL(
                              edge,
                              oldContext.EdgeDescriptor,
                              sourceGroupId,
                              targetGroupId,
                              portCandidate,
                              candidates,
                              portCandidate2,
                              candidates2,
                              oldContext.SourcePortGroup,
                              oldContext.TargetPortGroup,
                              oldContext.SourcePortAlignment,
                              oldContext.TargetPortAlignment,
                              oldContext.LastSourcePortPosition,
                              oldContext.LastTargetPortPosition,
                              oldContext.Thickness,
                              oldContext.CrossingCost,
                              oldContext.CriticalEdgePriority,
                              false,
                              oldContext.Reversed);
      edgeContexts[edge] = groupedContext;
      return groupedContext;
    }

    [NotNull]
    internal void SetPortAlignment(
      [NotNull] Edge edge,
      [CanBeNull] object sId,
      [CanBeNull] object tId)
    {
      var edgeContext = edgeContexts[edge];
      edgeContext.SourcePortAlignment = sId;
      edgeContext.TargetPortAlignment = tId;
    }

    [NotNull]
    public Edge CreateGroupBorderEdge([NotNull] Node source, [NotNull] Node target)
    {
      Edge edge = layoutGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
      Node groupNode = context.GetNodeContext(source).GroupNode;
      HierarchicalLayoutEdgeContext borderContext = new HierarchicalLayoutEdgeContext((Edge)null, (Node)null)
      {
        CrossingCost = GetGroupBorderCrossingCost(groupNode),
        SelectedSourcePortCandidate = BottomPortCandidate,
        SelectedTargetPortCandidate = TopPortCandidate,
        Type = HierarchicalLayoutEdgeType.BorderEdge
      };
      edgeContexts[edge] = borderContext;
      return edge;
    }

    [NotNull]
    public Node CreateConnectorProxyForGroup([NotNull] Node groupNode, [NotNull] HierarchicalLayoutLayer layer, [NotNull] Edge edge, bool directContentConnector = false)
    {
      Node node = edge.Opposite(groupNode);
      LayoutGrid.Column column = null;
      var col1 = nodeContexts[node] ;
      if(col1 != null)
      {
        column = col1.Column;
      }
      else if(nodeColumns?[node] != null)
      {
        column = nodeColumns[node];
      }
      var column3 = stripeDescriptor.GetFirstColumn(groupNode);
      var column4 = stripeDescriptor.GetLastColumn(groupNode);
      if (column3 != null && column4 != null)
      {
        if (column != null)
        {
          if (column3.CompareTo(column) > 0)
          {
            column = column3;
          }
          if (column4.CompareTo(column) < 0)
          {
            column = column4;
          }
        }
        else
        {
          // With no far column, the group's first column is used. If the group lacks a first or
          // last column, the proxy gets no column.
          column = column3;
        }
      }
      else
      {
        column = null;
      }
      Node node2 = layoutGraph.CreateNode();
      node2.Layout.SetSize(0d, 0d);
      var proxyContext = W3.EdgeListNodeContext.b7Z6(column, groupNode, layer, edge);
      if (directContentConnector)
      {
        proxyContext.Type = HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup;
      }
      nodeContexts[node2] = proxyContext;
      layer.Add(node2);
      return node2;
    }

    [NotNull]
    internal Node CreateGridComponentBusNode(
      [NotNull] HierarchicalLayoutLayer layer,
      [NotNull] Node groupNode,
      [NotNull] LayoutGrid.Column column)
    {
      Node node = layoutGraph.CreateNode();
      node.Layout.SetSize(4d, 4d);
      CreateGridComponentBusNodeContext(node, groupNode, column);
      if(stripeDescriptor.HasGroups)
      {
        stripeDescriptor.GetGroupData(groupNode).AddMember(node);
      }
      layer.Add(node);
      return node;
    }

    [NotNull]
    internal HierarchicalLayoutNodeContext CreateGridComponentBusNodeContext(
      [NotNull] Node gridComponentBusNode,
      [NotNull] Node groupNode,
      [NotNull] LayoutGrid.Column column)
    {
      HierarchicalLayoutNodeContext t = new HierarchicalLayoutNodeContext(null, column)
      {
        GroupNode = groupNode,
        Type = HierarchicalLayoutNodeType.GridComponentBusNode
      };
      nodeContexts[gridComponentBusNode] = t;
      return t;
    }

    [NotNull]
    internal Edge CreateGridComponentBusEdge(
      [NotNull] Node sourceGridNode,
      [NotNull] Node targetGridNode,
      [NotNull] HierarchicalLayoutEdgeDescriptor edgeDescriptor,
      object groupingId, bool atSource)
    {
      Edge edge = layoutGraph.CreateEdge(sourceGridNode, targetGridNode);
      CreateGridComponentBusEdgeContext(edge, edgeDescriptor, groupingId, atSource);
      return edge;
    }

    [NotNull]
    internal HierarchicalLayoutEdgeContext CreateGridComponentBusEdgeContext(
      [NotNull] Edge gridComponentBusEdge,
      [NotNull] HierarchicalLayoutEdgeDescriptor edgeDescriptor,
      [NotNull] object groupingId,
      bool atSource)
    {
      HierarchicalLayoutEdgeContext t = DoubleHierarchicalLayoutEdgeContext.I7sN(edgeDescriptor, atSource ? groupingId : null, atSource ? null : groupingId, null, null, null, null, 0, 0, 0d, 1d, 100d);
      edgeContexts[gridComponentBusEdge] = t;
      return t;
    }

    [NotNull]
    internal HierarchicalLayoutNodeContext CreateRecursiveBendNodeContext(
      [NotNull] Node node,
      [NotNull] Edge edge,
      LayoutGrid.Column column)
    {
      HierarchicalLayoutNodeContext bendContext = new W3.RecursiveEdgeBendNodeContext(edge, column);
      nodeContexts[node] = bendContext;
      return bendContext;
    }

    [NotNull]
    internal HierarchicalLayoutEdgeContext SetSameLayerEdgeContext(
      [NotNull] Edge edge,
      [NotNull] HierarchicalLayoutEdgeContext originalEdgeContext,
      bool upper)
    {
      originalEdgeContext.UpperSameLayerEdge = upper;
      originalEdgeContext.FallbackUpperSameLayerEdge = upper;
      originalEdgeContext.SourcePortAlignment = null;
      originalEdgeContext.TargetPortAlignment = null;
      edgeContexts[edge] = originalEdgeContext;
      return originalEdgeContext;
    }

    [NotNull]
    public Node CreateGroupBorderNode(
      [NotNull] Node groupNode,
      [NotNull] HierarchicalLayoutLayer layer,
      HierarchicalLayoutNodeType type)
    {
      if (type != HierarchicalLayoutNodeType.GroupBegin && type != HierarchicalLayoutNodeType.GroupEnd)
      {
        throw new ArgumentException("Group border node must be either of type GroupBegin or of type GroupEnd");
      }
      Node node = layoutGraph.CreateNode();
      node.Layout.SetSize(1d, 1d);
      LayoutGrid.Column column = null;
      switch (type)
      {
        case HierarchicalLayoutNodeType.GroupBegin:
          column = stripeDescriptor.GetFirstColumn(groupNode);
          break;
        case HierarchicalLayoutNodeType.GroupEnd:
          column = stripeDescriptor.GetLastColumn(groupNode);
          break;
      }
      HierarchicalLayoutNodeContext borderContext = new W3.GroupBorderNodeContext(column, groupNode, layer, type,
                                                              GetNodeMargin(groupNode));
      nodeContexts[node] = borderContext;
      stripeDescriptor.GetGroupData(groupNode).AddMember(node);
      return node;
    }

    /// <summary>
    /// A snapshot of an edge taken before it is split. SplitNode is filled in afterwards with the
    /// node created for the split.
    /// </summary>
    internal sealed class SplitEdgeInfo
    {
      internal SplitEdgeInfo(Edge edge, IMapper<Edge, HierarchicalLayoutEdgeContext> edgeContexts)
      {
        Edge = edge;
        // The context is read at construction time, so it reflects the edge before SplitEdge
        // rewires or removes it.
        EdgeContext = edgeContexts[edge];
        EdgeContexts = edgeContexts;
        Source = edge.Source;
        Target = edge.Target;
      }

      internal void SetSplitNode(Node node)
      {
        SplitNode = node;
      }

      public IMapper<Edge, HierarchicalLayoutEdgeContext> EdgeContexts { get; }

      public Edge Edge { get; }

      public HierarchicalLayoutEdgeContext EdgeContext { get; }

      public Node Source { get; }

      public Node Target { get; }

      public Node SplitNode { get; private set; }
    }
  }
}
