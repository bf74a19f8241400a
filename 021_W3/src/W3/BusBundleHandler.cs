/*
 * Collects edges at a node into bundles when they share a grid component descriptor, a direction
 * and the parent of their far end. It then lays out the far-end nodes in consecutive layers beside
 * that node, each layer holding one pair of elements split into a part before and a part after a
 * bus line. The work runs in stages that read state stored by earlier ones. init builds bundles
 * and bus group nodes, hideBusEdges detaches the element nodes, assignBusLayers computes pairs and
 * layers, and dummify adds a chain of helper bus nodes. InsertBusEdgeNodes records alignment, and
 * restructureBusInstances and RemoveBusNodes take the helper structure down again.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3;

/// <summary>
/// Gathers the edges that are grouped at a node into bus bundles, distributes the bundle elements into pairs
/// of layers before and after the bus, integrates helper bus nodes into the layering and restores the
/// original structure afterwards.
/// </summary>
internal sealed class BusBundleHandler
{
  private readonly LayoutGraph layoutGraph_;
  private readonly HierarchicalLayoutContext hierarchicalLayoutContext_;
  /// <summary>
  /// Reverses bundle edges that point against their bundle in init, and reverses them back in
  /// restructureBusInstances.
  /// </summary>
  private readonly LayerEdgeReverser busDescriptorProvider_;
  private readonly bool incremental_;
  /// <summary>
  /// Edges reversed in init; restructureBusInstances reverses each of them again so the caller gets
  /// the original directions back.
  /// </summary>
  private YList<Edge> reversedEdges_;
  /// <summary>
  /// Created in dummify only when a port group map is passed; keeps the group arrays assigned to
  /// element edges so copyPortGroup can write them back once the edges return to the
  /// representative.
  /// </summary>
  private IMapper<Edge, EQJ[]> busPortGroupDataProvider_;
  /// <summary>
  /// Groups of reversed bundle edges; isReversed and splitGroupConstraints consult them through
  /// isReversedEdgeGroup.
  /// </summary>
  private FYu<EQJ> reversedEdgeGroups_;
  private FYu<EQJ> busEdgeGroups_;
  /// <summary>
  /// Every edge that became a bundle element in init, consulted by isBusEdge.
  /// </summary>
  private FYu<Edge> busEdges_;
  /// <summary>
  /// Grouping state supplied from outside; hideBusEdges, assignBusLayers, dummify and
  /// isLayerExcludedByConstraints use it without a null check, so it must be set whenever bundles
  /// exist.
  /// </summary>
  private GroupingSupport stateStorage_;
  /// <summary>
  /// Null when init found no bundle; the staged methods then return at once, which leaves the graph
  /// untouched.
  /// </summary>
  private List<BusBundle> busBundles_;
  /// <summary>
  /// Maps each bus group node made by StartBusNode to its bundle.
  /// </summary>
  private DefaultingHashMap<Node, BusBundle> busNodeToBundle_;
  /// <summary>
  /// Edges from element nodes to outside nodes that hideBusEdges reconnected to the representative;
  /// null when there were none.
  /// </summary>
  private YList<Edge> storedEdges_;
  /// <summary>
  /// Between hideBusEdges and assignBusLayers these hold the original endpoints of the stored
  /// edges; inside hideBusEdges they first hold the substitute endpoints and are swapped
  /// afterwards.
  /// </summary>
  private IMapper<Edge, Node> storedSources_;
  private IMapper<Edge, Node> storedTargets_;
  private LayoutGraphHider hider_;
  private IMapper<Node, BusElement> nodeToElement_;
  /// <summary>
  /// One flag per layer, true where a bus group begins; PrepareGroupOrdering skips layers that are
  /// not flagged.
  /// </summary>
  private bool[] busLayers_;
  /// <summary>
  /// Set when init registered root offsets derived from given layer indices, so RemoveBusNodes
  /// removes only data that init added.
  /// </summary>
  private bool removeOffsetDataKey_;
  private readonly double minimumNodeSize_;
  private readonly double nodeMargin_;
  private LayoutGraphGrouping grouping_;
  /// <summary>
  /// Nodes whose before-bus placement was dropped by resolvePlacementConflicts; isPlacedBeforeBus
  /// answers false for them.
  /// </summary>
  private FYu<Node> demotedNodes_;
  /// <summary>
  /// With these defaults and a minimum size and margin of 0, the sketch extent equals the node box:
  /// a node at y 10 with height 20 spans 10 to 30 in getSketchTop and getSketchBottom.
  /// </summary>
  private readonly double nodeScalingFactor_ = 1d;
  private readonly double maximumNodeSize_ = double.MaxValue;

  /// <summary>
  /// The sketch sizing values are copied only from a FromSketchLayerAssigner; with any other
  /// assigner the field defaults stay in place.
  /// </summary>
  internal BusBundleHandler(LayoutGraph layoutGraph, HierarchicalLayoutContext hlContext, LayerEdgeReverser busDescriptorProvider,
    bool incremental, ILayerAssigner layerAssigner)
  {
    layoutGraph_ = layoutGraph;
    hierarchicalLayoutContext_ = hlContext;
    busDescriptorProvider_ = busDescriptorProvider;
    incremental_ = incremental;
    if (layerAssigner is FromSketchLayerAssigner assigner)
    {
      minimumNodeSize_ = assigner.MinimumNodeSize;
      maximumNodeSize_ = assigner.MaximumNodeSize;
      nodeMargin_ = assigner.NodeMargin;
      nodeScalingFactor_ = assigner.NodeScalingFactor;
    }
  }

  /// <summary>
  /// Must be called before the stages that run when bundles exist, since they use the storage
  /// unchecked.
  /// </summary>
  internal void setGraphIntegratorStateStorage(GroupingSupport memento)
  {
    stateStorage_ = memento;
  }

  internal GroupingSupport getGraphIntegratorStateStorage()
  {
    return stateStorage_;
  }

  /// <summary>
  /// Answers false before init created the map and after RemoveBusNodes cleared it.
  /// </summary>
  internal bool isBusNode(Node node)
  {
    return busNodeToBundle_ != null && busNodeToBundle_.VY7(node);
  }

  /// <summary>
  /// Expects a node for which isBusNode holds; PrepareGroupOrdering checks that before calling.
  /// </summary>
  private BusBundle getBusBundle(Node busNode)
  {
    return busNodeToBundle_[busNode];
  }

  /// <summary>
  /// Bundles are found per node, elements shared between bundles are removed, and then each
  /// surviving bundle is set up. Setup splits the bundle into sketch and incremental elements and
  /// adds optional placement data and sketch pair indices. It creates a bus group node that becomes
  /// the parent of the element nodes and reverses edges that point against the bundle direction.
  /// The handler is also registered in the graph context so getFrom can find it.
  /// </summary>
  internal void init(HierarchicalLayoutContext layoutContext, IMapper<Node, IncrementalNodeHint> nodeHints,
    IMapper<Edge, IncrementalEdgeHint> edgeHints)
  {
    // The descriptor of each edge decides, in createBundles, whether the edge joins a bundle and
    // under which key.
    var gdsDp = layoutGraph_.Context.GetItemData<GridComponentDescriptor>(HierarchicalLayout.GridComponentDescriptorDataKey);
    // nothing to do if there are no grid edges at all
    if (gdsDp == null)
    {
      return;
    }

    // Tabular groups and everything inside them are excluded, both as representatives and as far
    // ends of bundle edges.
    var layeredComponents = getLayeredComponents(layoutGraph_);

    // A negative directedness value flips which end of an edge counts for the bundle direction in
    // createBundles.
    var directednessDp = layoutGraph_.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);

    // Used to skip group nodes as representatives and to find the group that holds a bundle's
    // first element node.
    var glg = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph_);
    // Nodes that produced at least one bundle; removeDuplicateElements drops them as elements of
    // other bundles.
    var bundleRepresentatives = new FYu<Node>();
    foreach (Node node in layoutGraph_.Nodes)
    {
      // do not include layered components in the integration of group elements
      if (!layeredComponents.JYr(node) && !glg.IsGroupNode(node)
          && createBundles(node, gdsDp, layeredComponents, directednessDp))
      {
        bundleRepresentatives.hYP(node);
      }
    }

    // createBundles creates the list on the first bundle found, so null means no node had two
    // matching edges.
    if (busBundles_ == null)
    {
      return;
    }

    // Runs before any per-bundle setup, so bus nodes, parent changes and edge reversals are made
    // only for bundles that survive.
    removeDuplicateElements(bundleRepresentatives);

    // Removing duplicates can drop every bundle; resetting to null keeps the later stages
    // returning early.
    if (CollectionOps.IsNullOrEmpty(busBundles_))
    {
      busBundles_ = null;
      return;
    }

    // The copy is changed below, and RemoveBusNodes calls Restore on it.
    grouping_ = LayoutGraphGrouping.CopyGrouping(layoutGraph_);
    busNodeToBundle_ = new DefaultingHashMap<Node, BusBundle>();
    nodeToElement_ = zaldaNia.Utils.Mappers.CreateMapper<Node, BusElement>();

    var edgeGroupsDp = layoutGraph_.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
    var placeBeforeBusDp = layoutGraph_.Context.GetItemData<bool>(GridComponentDescriptor.PlaceBeforeBusDataKey);
    // Registers this handler so getFrom finds it; RemoveBusNodes and Dispose remove the entry
    // again.
    layoutGraph_.Context.AddData<BusBundleHandler>(StateDataKey, this);

    var layerIndices = layoutGraph_.Context.GetItemData<int>(GivenLayersAssigner.LayerIndexDataKey);
    // Given layer indices serve as root offsets only when no offsets were supplied; computePairs
    // then takes the offset path through assignPairsFromOffsets.
    if (layerIndices != null &&
        layoutGraph_.Context.GetItemData<int>(GridComponentDescriptor.RootOffsetDataKey) == null)
    {
      layoutGraph_.Context.AddItemData<int>(GridComponentDescriptor.RootOffsetDataKey,
        new DataGetter<Node, int>(node => layerIndices[node]), null);
      removeOffsetDataKey_ = true;
    }

    busEdges_ = new FYu<Edge>();
    foreach (BusBundle bundle in busBundles_)
    {
      var representative = bundle.Representative;

      YList<Node> sketchNodes = PrepareBusInformation(bundle, nodeHints);

      // A sequence constraint on any element keeps PlaceBeforeBus null, so pairs are later
      // balanced by count instead of by placement.
      if (placeBeforeBusDp != null && !hasSubsequentHint(bundle))
      {
        bundle.PlaceBeforeBus = placeBeforeBusDp;
      }

      // Sketch nodes are collected only in incremental mode, so only then are pair indices taken
      // from the drawing.
      if (sketchNodes.tRP != 0)
      {
        // The pairs are created here so resolvePlacementConflicts and computePairs can index them
        // by the sketch pair indices.
        int pairCount = assignPairIndicesFromSketch(bundle);
        bundle.AddPairs(pairCount);
        if (bundle.PlaceBeforeBus != null)
        {
          resolvePlacementConflicts(bundle, pairCount);
        }
      }

      // The bus node is a 1x1 group node; below, it becomes the parent of every element node and
      // gets the group of the first element as its own parent.
      var busNode = StartBusNode(bundle, layoutContext);
      bundle.BusNode = busNode;
      var grp = glg.GetParent(bundle.Elements[0].Node);
      if (grp != null)
      {
        grouping_.SetParent(busNode, grp);
      }

      foreach (BusElement busElement in bundle.Elements)
      {
        Edge edge = busElement.Edge;
        busEdges_.hYP(edge);

        Node node = busElement.Node;
        // getPairIndex reads the pair of an element node through this map during ordering.
        nodeToElement_[node] = busElement;
        grouping_.SetParent(node, busNode);

        // Optional output: when a map is registered under RepresentativeDataKey, each element node
        // is mapped to its representative.
        var representativeDp = layoutGraph_.Context.GetItemData<Node>(RepresentativeDataKey);
        if (representativeDp != null)
        {
          representativeDp[node] = bundle.Representative;
        }

        // In incremental runs the element edges are marked for incremental sequencing.
        if (incremental_ && edgeHints != null)
        {
          edgeHints[edge] = IncrementalEdgeHint.SequenceIncrementally;
        }

        EQJ[] egs = null;
        // Edge groups of element edges are recorded so isBusEdgeGroup recognizes them later.
        if (edgeGroupsDp != null)
        {
          egs = edgeGroupsDp[edge];
          if (egs != null)
          {
            if (busEdgeGroups_ == null)
            {
              busEdgeGroups_ = new FYu<EQJ>();
            }

            for (int i = 0; i < egs.Length; i++)
            {
              busEdgeGroups_.hYP(egs[i]);
            }
          }
        }

        // edges that point against the direction of the bundle
        if ((!ReferenceEquals(edge.Source, representative) && bundle.IsDirected) ||
            (!ReferenceEquals(edge.Target, representative) && !bundle.IsDirected))
        {
          if (reversedEdges_ == null)
          {
            reversedEdges_ = new YList<Edge>();
          }

          // Edges end up oriented away from the representative in directed bundles and towards it
          // otherwise. Example with representative r: in a directed bundle x→r is reversed to r→x;
          // in an undirected bundle r→x becomes x→r.
          reversedEdges_.Add(edge);
          busDescriptorProvider_.ReverseEdge(layoutGraph_, layoutContext, edge);
          // Groups of reversed edges feed isReversedEdgeGroup.
          if (egs != null)
          {
            if (reversedEdgeGroups_ == null)
            {
              reversedEdgeGroups_ = new FYu<EQJ>();
            }

            for (int i = 0; i < egs.Length; i++)
            {
              reversedEdgeGroups_.hYP(egs[i]);
            }
          }
        }
      }

      // The bus group node takes the combined bounds of the sketch nodes, so it sits where its
      // elements are drawn.
      if (sketchNodes.tRP != 0)
      {
        RectD bounds = LayoutGeometry.GetNodeBounds(sketchNodes.ToArray());
        busNode.Layout.SetSize(bounds.Width, bounds.Height);
        busNode.Layout.SetLocation(bounds.X, bounds.Y);
      }
    }
  }

  /// <summary>
  /// Returns the tabular groups together with all their descendants, or an empty collection when
  /// there are none.
  /// </summary>
  private static FYu<Node> getLayeredComponents(LayoutGraph graph)
  {
    YList<Node> layeredComponents = TabularGroupSupport.CollectTabularGroups(graph);
    if (layeredComponents.tRP == 0)
    {
      return new FYu<Node>();
    }

    FYu<Node> layeredComponentsSet = new FYu<Node>(layeredComponents);
    var glg = LayoutGraphGrouping.CreateReadOnlyView(graph);
    foreach (Node n in layeredComponents)
    {
      foreach (Node descendant in glg.GetDescendants(n))
      {
        layeredComponentsSet.hYP(descendant);
      }
    }

    return layeredComponentsSet;
  }

  /// <summary>
  /// Demotes the elements that should be placed before the bus but lie to the right of an element
  /// that is placed after the bus in the same pair.
  /// </summary>
  private void resolvePlacementConflicts(BusBundle bundle, int pairCount)
  {
    // For each pair this tracks the rightmost center of before-bus elements and the leftmost
    // center of after-bus elements. A pair conflicts when that leftmost after center is not right
    // of the rightmost before center. Example: before centers 10 and 50 with an after center of 30
    // give 30 ≤ 50, so the node at 50 is demoted and the node at 10 keeps its placement.
    double[] maxBeforeX = new double[pairCount];
    double[] minAfterX = new double[pairCount];
    bool[] hasBefore = new bool[pairCount];
    bool[] hasAfter = new bool[pairCount];
    bool[] conflicting = new bool[pairCount];
    bool anyConflict = false;
    foreach (BusElement element in bundle.SketchElements)
    {
      int pairIndex = element.PairIndex;
      Node node = element.Node;
      double centerX = node.Layout.CenterX;
      if (isPlacedBeforeBus(node, bundle))
      {
        if (hasBefore[pairIndex])
        {
          maxBeforeX[pairIndex] = System.Math.Max(maxBeforeX[pairIndex], centerX);
        }
        else
        {
          maxBeforeX[pairIndex] = centerX;
          hasBefore[pairIndex] = true;
        }

        // The comparison is repeated after every update, so the result does not depend on the
        // order of the elements.
        if (hasAfter[pairIndex] && minAfterX[pairIndex] <= maxBeforeX[pairIndex])
        {
          conflicting[pairIndex] = true;
          anyConflict = true;
        }
      }
      else
      {
        if (hasAfter[pairIndex])
        {
          minAfterX[pairIndex] = System.Math.Min(minAfterX[pairIndex], centerX);
        }
        else
        {
          minAfterX[pairIndex] = centerX;
          hasAfter[pairIndex] = true;
        }

        if (hasBefore[pairIndex] && minAfterX[pairIndex] <= maxBeforeX[pairIndex])
        {
          conflicting[pairIndex] = true;
          anyConflict = true;
        }
      }
    }

    // Demotion compares against the final leftmost after-bus center of the pair, so every
    // before-bus node at or right of it in a conflicting pair loses its placement.
    if (anyConflict)
    {
      if (demotedNodes_ == null)
      {
        demotedNodes_ = new FYu<Node>();
      }

      foreach (BusElement element in bundle.SketchElements)
      {
        int pairIndex = element.PairIndex;
        if (conflicting[pairIndex])
        {
          Node node = element.Node;
          if (isPlacedBeforeBus(node, bundle) && node.Layout.CenterX >= minAfterX[pairIndex])
          {
            demotedNodes_.hYP(node);
          }
        }
      }
    }
  }

  /// <summary>
  /// True as soon as the node or edge of an element carries a sequence constraint whose H7wi() is
  /// true; the result decides only whether PlaceBeforeBus is set.
  /// </summary>
  private bool hasSubsequentHint(BusBundle bundle)
  {
    var nodeHintDp = layoutGraph_.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
    var edgeHintDp = layoutGraph_.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
    if (nodeHintDp != null || edgeHintDp != null)
    {
      foreach (BusElement busElement in bundle.Elements)
      {
        if (nodeHintDp != null && nodeHintDp[busElement.Node]?.H7wi() == true)
        {
          return true;
        }

        if (edgeHintDp != null && edgeHintDp[busElement.Edge]?.H7wi() == true)
        {
          return true;
        }
      }
    }

    return false;
  }

  /// <summary>
  /// Without incremental mode, every element counts as incremental and no sketch nodes are
  /// returned. In incremental mode, elements whose node has the LayerIncrementally hint become
  /// incremental and the others become sketch elements. Without hints, every element is a sketch
  /// element. The returned nodes are those of the sketch elements, in element order.
  /// </summary>
  private YList<Node> PrepareBusInformation(BusBundle bundle, IMapper<Node, IncrementalNodeHint> nodeHints)
  {
    if (!incremental_)
    {
      bundle.SketchElements = null;
      bundle.IncrementalElements = bundle.Elements;
    }
    else
    {
      bundle.SketchElements = new List<BusElement>();
      bundle.IncrementalElements = new List<BusElement>();
    }

    YList<Node> sketchNodes = new YList<Node>();
    foreach (BusElement busElement in bundle.Elements)
    {
      Node node = busElement.Node;
      if (incremental_)
      {
        if (nodeHints != null)
        {
          if (nodeHints[node] == IncrementalNodeHint.LayerIncrementally)
          {
            bundle.IncrementalElements.Add(busElement);
          }
          else
          {
            bundle.SketchElements.Add(busElement);
            sketchNodes.Add(node);
          }
        }
        else
        {
          bundle.SketchElements.Add(busElement);
          sketchNodes.Add(node);
        }
      }
    }

    return sketchNodes;
  }

  /// <summary>
  /// @return a new sole bus node
  /// </summary>
  private Node StartBusNode(BusBundle bundle, HierarchicalLayoutContext layoutContext)
  {
    // The node gets a normal node context and is marked as a group in the copied grouping, so init
    // can make it the parent of the element nodes.
    var busNode = layoutGraph_.CreateNode();

    busNode.Layout.SetSize(1, 1);

    layoutContext.ItemFactory.CreateNormalNodeContext(busNode);
    grouping_.SetIsGroupNode(busNode, true);

    busNodeToBundle_[busNode] = bundle;

    return busNode;
  }

  /// <summary>
  /// This lookup and the two after it answer false while their collection has not been created.
  /// </summary>
  internal bool isBusEdgeGroup(EQJ edgeGroup)
  {
    return busEdgeGroups_ != null && busEdgeGroups_.JYr(edgeGroup);
  }

  internal bool isBusEdge(Edge edge)
  {
    return busEdges_ != null && busEdges_.JYr(edge);
  }

  internal bool isReversedEdgeGroup(EQJ edgeGroup)
  {
    return reversedEdgeGroups_ != null && reversedEdgeGroups_.JYr(edgeGroup);
  }

  /// <summary>
  /// Requires bundle.PlaceBeforeBus to be set; a demotion from resolvePlacementConflicts overrides
  /// the stored value.
  /// </summary>
  private bool isPlacedBeforeBus(Node node, BusBundle bundle)
  {
    if (demotedNodes_ != null && demotedNodes_.JYr(node))
    {
      return false;
    }

    return bundle.PlaceBeforeBus[node];
  }

  /// <summary>
  /// Takes the element nodes out of the graph before layering. Edges from an element node to nodes
  /// outside the bundles are first reconnected to the representative, so the outside node stays
  /// connected while the element is hidden. assignBusLayers restores both the nodes and the
  /// original edge ends, which is why it needs this method's hider and stored edges.
  /// </summary>
  internal void hideBusEdges()
  {
    if (busBundles_ == null)
    {
      return;
    }

    // HideGroups and UnhideGroups bracket the edge changes and the node hiding.
    stateStorage_.HideGroups();

    hider_ = new LayoutGraphHider(layoutGraph_);

    storedEdges_ = new YList<Edge>();
    storedSources_ = layoutGraph_.CreateEdgeDataMap<Node>();
    storedTargets_ = layoutGraph_.CreateEdgeDataMap<Node>();

    // Shared across bundles, so a node that belongs to several bundles is collected only once, and
    // edges to nodes collected earlier are not redirected.
    FYu<Node> hiddenNodes = new FYu<Node>();
    YList<Node> orderedNodes = new YList<Node>();
    foreach (var bundle in busBundles_)
    {
      var representative = bundle.Representative;
      var bundleNodes = new YList<Node>();
      foreach (var busElement in bundle.Elements)
      {
        var node = busElement.Node;
        if (!hiddenNodes.JYr(node))
        {
          hiddenNodes.hYP(node);
          bundleNodes.Add(node);
        }
      }

      foreach (Node node in bundleNodes)
      {
        foreach (Edge edge in node.Edges)
        {
          Node opposite = edge.Opposite(node);
          // Edges to the representative or to collected nodes stay as they are, and a null stored
          // source marks an edge not yet stored. Example with representative r and element n: the
          // edge n→x gets r→x, and the edge x→n gets x→r.
          if (!ReferenceEquals(opposite, representative)
              && !hiddenNodes.JYr(opposite)
              && storedSources_[edge] == null)
          {
            storedEdges_.Add(edge);
            storedSources_[edge] = ReferenceEquals(edge.Source, node) ? representative : edge.Source;
            storedTargets_[edge] = ReferenceEquals(edge.Source, node) ? edge.Target : representative;
            bundle.HasExternalEdges = true;
          }
        }
      }

      orderedNodes.Splice(bundleNodes);
    }

    // Each edge is reconnected to its substitute ends, and the maps then keep the original ends
    // for assignBusLayers.
    if (storedEdges_.tRP != 0)
    {
      foreach (Edge edge in storedEdges_)
      {
        Node source = edge.Source;
        Node target = edge.Target;
        layoutGraph_.ChangeEdge(edge, storedSources_[edge], storedTargets_[edge]);
        storedSources_[edge] = source;
        storedTargets_[edge] = target;
      }
    }
    else
    {
      // Nothing was redirected, so the maps are released and assignBusLayers skips the restore.
      storedEdges_ = null;
      layoutGraph_.DisposeDataMap(storedSources_);
      layoutGraph_.DisposeDataMap(storedTargets_);
      storedSources_ = null;
      storedTargets_ = null;
    }

    hider_.HideNodes(orderedNodes);
    stateStorage_.UnhideGroups();
  }

  /// <summary>
  /// Removes the elements whose node is a bundle representative or already belongs to another bundle
  /// and drops all bundles that keep less than two elements.
  /// </summary>
  private void removeDuplicateElements(FYu<Node> bundleRepresentatives)
  {
    FYu<Node> seenNodes = new FYu<Node>();
    // Bundles are processed in creation order, so a node shared by several bundles stays in the
    // first one. Both loops step their index back after RemoveAt so the following item is not
    // skipped.
    for (int i = 0; i < busBundles_.Count; i++)
    {
      BusBundle busBundle = busBundles_[i];
      for (int j = 0; j < busBundle.Elements.Count; j++)
      {
        Node node = busBundle.Elements[j].Node;
        if (bundleRepresentatives.JYr(node) || seenNodes.JYr(node))
        {
          busBundle.Elements.RemoveAt(j--);
        }
        else
        {
          seenNodes.hYP(node);
        }
      }

      // A bus needs at least two elements; smaller bundles are dropped entirely.
      if (busBundle.Elements.Count < 2)
      {
        busBundles_.RemoveAt(i--);
      }
    }
  }

  /// <summary>
  /// Marks the layers that contain the begin of a bus group.
  /// </summary>
  internal void markBusLayers(HierarchicalLayoutContext context)
  {
    // Takes the layers from the stored context but the node types from the passed one. Once a
    // layer is flagged, the check at the top of the inner loop skips the rest of it.
    if (busBundles_ != null)
    {
      IReadOnlyList<HierarchicalLayoutLayer> layers = hierarchicalLayoutContext_.Layers;
      busLayers_ = new bool[layers.Count];
      for (int i = 0; i < layers.Count; i++)
      {
        foreach (Node node in layers[i].Nodes)
        {
          if (busLayers_[i])
          {
            break;
          }

          HierarchicalLayoutNodeContext nodeCtx = context.GetNodeContext(node);
          if (nodeCtx.Type == HierarchicalLayoutNodeType.GroupBegin && isBusNode(nodeCtx.GroupNode))
          {
            busLayers_[i] = true;
          }
        }
      }
    }
  }

  /// <summary>
  /// nodeToIndex is indexed by node index and receives each node's new position within its layer.
  /// </summary>
  internal void PrepareOrdering(YList<Node>[] layers, int[] nodeToIndex)
  {
    if (busBundles_ == null || CollectionOps.IsNullOrEmpty(busBundles_))
    {
      return;
    }

    for (int i = 0; i < layers.Length; i++)
    {
      YList<Node> layer = layers[i];
      PrepareGroupOrdering(layer, nodeToIndex, i);
    }
  }

  /// <summary>
  /// Walks the layer and, between the GroupBegin node of a bus group and the next GroupEnd node,
  /// collects the regular element cells and the bus node cell, then has fixGroupOrder rearrange
  /// them. GroupBegin nodes met while a group is open are ignored.
  /// </summary>
  internal void PrepareGroupOrdering(YList<Node> layer, int[] nodeToIndex, int layerIndex)
  {
    if (busLayers_ == null || !busLayers_[layerIndex])
    {
      return;
    }

    // find bus candidates in a layer and their respective bundles
    BusBundle busBundle = null;
    YList<ListCell<Node>> nodeList = null;
    ListCell<Node> busNode = null;
    for (var node = layer.FirstCell; node != null; node = node.Next)
    {
      Node n = node.Info;
      HierarchicalLayoutNodeContext nodeCtx = hierarchicalLayoutContext_.GetNodeContext(n);
      var type = nodeCtx.Type;
      if (busBundle == null && type == HierarchicalLayoutNodeType.GroupBegin)
      {
        if (isBusNode(nodeCtx.GroupNode))
        {
          busBundle = getBusBundle(nodeCtx.GroupNode);
          nodeList = new YList<ListCell<Node>>();
        }
      }
      else if (busBundle != null && type == HierarchicalLayoutNodeType.GroupEnd)
      {
        fixGroupOrder(layer, busBundle, nodeList, busNode);

        busBundle = null;
        busNode = null;
        nodeList = null;
      }
      else if (busBundle != null)
      {
        if (type == HierarchicalLayoutNodeType.Regular)
        { // bus elements
          nodeList.Add(node);
        }
        else if (type == HierarchicalLayoutNodeType.GridComponentBusNode)
        { // bus node
          busNode = node;
        }
      }
    }

    // Cells may have moved, so positions are renumbered from 0 in list order.
    int index = 0;
    for (ListCell<Node> cell = layer.FirstCell; cell != null; cell = cell.Next)
    {
      nodeToIndex[cell.Info.Index] = index;
      ++index;
    }
  }

  /// <summary>
  /// With placement data, before-bus elements that follow the first after-bus element are moved in
  /// front of it, scanning from the end, and keep their relative order. Example: A(b) B(a) C(b)
  /// D(a) E(b) becomes A C E B D, and the bus goes between E and B. Without placement data, the bus
  /// node follows the first BeforeCount elements of the first node's pair, or leads the group when
  /// that count is 0.
  /// </summary>
  private void fixGroupOrder(YList<Node> layer, BusBundle busBundle, YList<ListCell<Node>> nodeList,
    ListCell<Node> busNode)
  {
    // A group without elements is left as it is, including its bus node.
    if (nodeList.tRP == 0)
    {
      return;
    }

    ListCell<Node> lastNodeBeforeBus = null;
    ListCell<Node> firstNodeAfterBus = null;
    if (busBundle.PlaceBeforeBus != null)
    {
      int lastBeforeIndex = -1;
      int firstAfterIndex = -1;
      int index = 0;
      IForwardIterator<ListCell<Node>> cells = nodeList.hRY();
      while (cells.HasNext)
      {
        ListCell<Node> cell = cells.Next();
        Node next = cell.Info;
        if (isPlacedBeforeBus(next, busBundle))
        {
          lastBeforeIndex = index;
          lastNodeBeforeBus = cell;
        }
        else if (firstAfterIndex == -1)
        {
          firstAfterIndex = index;
          firstNodeAfterBus = cell;
        }

        index++;
      }

      if (firstAfterIndex >= 0 && lastBeforeIndex >= 0 && lastBeforeIndex > firstAfterIndex)
      {
        ListCell<Node> insertBefore = firstNodeAfterBus;
        for (var oppCell = nodeList.LastCell; oppCell != null; oppCell = oppCell.Previous)
        {
          var moveCell = oppCell.Info;
          // Reaching the first after-bus cell ends the moves, since no later cell precedes it.
          if (ReferenceEquals(moveCell, firstNodeAfterBus))
          {
            break;
          }

          Node moveNode = moveCell.Info;
          if (isPlacedBeforeBus(moveNode, busBundle))
          {
            layer.RemoveCell(moveCell);
            layer.InsertCellBefore(moveCell, insertBefore);
            // Each moved cell becomes the new insertion point, so cells moved later land in front
            // of it and the moved cells keep their original order.
            insertBefore = moveCell;
          }
        }
      }
    }
    else if (busNode != null)
    {
      ListCell<Node> first = nodeList.First;
      int pairIndex = getPairIndex(first.Info);
      // bus node behind the elements placed before the bus?
      if (busBundle.BeforeCount(pairIndex) > 0)
      {
        lastNodeBeforeBus = nodeList[busBundle.BeforeCount(pairIndex) - 1];
      }
      else
      {
        // no: then bus node is in front of bus elements
        firstNodeAfterBus = first;
      }
    }

    // The bus node is taken out and reinserted; when no before-bus element exists, it goes in
    // front of the first after-bus element.
    if (busNode != null)
    {
      layer.RemoveCell(busNode);
      if (lastNodeBeforeBus != null)
      {
        layer.InsertCellAfter(busNode, lastNodeBeforeBus);
        return;
      }

      layer.InsertCellBefore(busNode, firstNodeAfterBus);
    }
  }

  /// <summary>
  /// Groups the edges at the representative by BundleKey. An edge qualifies when it has a grid
  /// descriptor, its far end lies outside tabular groups, and both ends pass isInSameCell. Swap is
  /// true when the representative is the source, inverted by a negative directedness: r→x with no
  /// directedness gives true, and x→r with directedness -1 gives true as well. A key enters
  /// bundleKeys when its second edge arrives. Returns whether a bundle was created for this node.
  /// </summary>
  private bool createBundles(Node representative, IMapper<Edge, GridComponentDescriptor> edgeToGrid,
    FYu<Node> layeredComponents, IMapper<Edge, double?> edgeDirectedness)
  {
    Myk<BundleKey, YList<Edge>> keyToEdges = new Myk<BundleKey, YList<Edge>>();
    List<BundleKey> bundleKeys = new List<BundleKey>();
    var nodeToCell = layoutGraph_.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);

    foreach (Edge edge in representative.Edges)
    {
      GridComponentDescriptor gcd = edgeToGrid[edge];
      if (gcd != null && !layeredComponents.JYr(edge.Opposite(representative))
          && isInSameCell(representative, edge, nodeToCell))
      {
        Node opposite = edge.Opposite(representative);
        double? d = edgeDirectedness != null ? edgeDirectedness[edge] : null;
        bool atSource = d.HasValue && d.GetValueOrDefault() < 0;
        bool swap = ReferenceEquals(edge.Source, representative) ^ atSource;
        Node oppositeParent = layoutGraph_.GetParent(opposite);

        BundleKey key = new BundleKey(gcd, swap, oppositeParent);
        if (!keyToEdges.ContainsKey(key))
        {
          keyToEdges[key] = new YList<Edge>(edge);
        }
        else
        {
          YList<Edge> edges = keyToEdges[key];
          Node otherNode = edges.First.Opposite(representative);
          if (ReferenceEquals(layoutGraph_.GetParent(opposite), layoutGraph_.GetParent(otherNode)))
          {
            edges.Add(edge);
            if (edges.Count == 2)
            {
              bundleKeys.Add(key);
            }
          }
        }
      }
    }

    bool busFound = false;
    // Several edges to the same far node are reduced to the first one, and keys that fall below
    // two edges are dropped.
    if (!CollectionOps.IsNullOrEmpty(bundleKeys))
    {
      // remove spurious information
      for (int i = 0; i < bundleKeys.Count; i++)
      {
        FYu<Node> seenTargets = new FYu<Node>();
        YList<Edge> edges = keyToEdges[bundleKeys[i]];
        ListCell<Edge> next;
        for (ListCell<Edge> cell = edges.FirstCell; cell != null; cell = next)
        {
          next = cell.Next;
          Node opposite = cell.Info.Opposite(representative);
          if (seenTargets.JYr(opposite))
          {
            edges.RemoveCell(cell);
          }
          else
          {
            seenTargets.hYP(opposite);
          }
        }

        if (edges.Count < 2)
        {
          bundleKeys.RemoveAt(i--);
        }
      }

      // still bundles after cleanup?
      if (!CollectionOps.IsNullOrEmpty(bundleKeys))
      {
        if (busBundles_ == null)
        {
          busBundles_ = new List<BusBundle>();
        }

        foreach (var key in bundleKeys)
        {
          YList<Edge> edges = keyToEdges[key];
          // The swap flag becomes the direction flag of the bundle.
          busBundles_.Add(new BusBundle(representative, key.Descriptor, key.Swap, edges));
          busFound = true;
        }
      }
    }

    return busFound;
  }

  /// <summary>
  /// Checks whether the opposite node lies in the same grid column and cell as the representative.
  /// </summary>
  private bool isInSameCell(Node representative, Edge currentEdge, IMapper<Node, LayoutGrid.CellDescriptor> nodeToCell)
  {
    // Both nodes must have no column or equal columns. With cell data, a missing or dynamic cell
    // at the representative rejects a far node with a fixed cell, and a fixed far cell must equal
    // the representative's cell. A missing or dynamic far cell passes whenever the columns match.
    Node otherNode = currentEdge.Opposite(representative);

    LayoutGrid.Column column = hierarchicalLayoutContext_.GetNodeContext(representative).Column;
    LayoutGrid.Column oppColumn = hierarchicalLayoutContext_.GetNodeContext(otherNode).Column;
    if (column == null && oppColumn != null || column != null && oppColumn == null)
    {
      return false;
    }

    if (oppColumn != null && oppColumn.CompareTo(column) != 0)
    {
      return false;
    }

    if (nodeToCell != null)
    {
      LayoutGrid.CellDescriptor cellContext = nodeToCell[representative];
      LayoutGrid.CellDescriptor oppCellContext = nodeToCell[otherNode];
      if (cellContext == null || cellContext.IsDynamic)
      {
        if (oppCellContext != null && !oppCellContext.IsDynamic)
        {
          // candidate has a fixed position, we're dynamic
          return false;
        }
      }

      if (oppCellContext != null && !oppCellContext.IsDynamic && !oppCellContext.Equals(cellContext))
      {
        // candidate has a fixed position, too: row and cell must match
        return false;
      }
    }

    return true;
  }

  /// <summary>
  /// Restores the hidden bus elements, distributes them into pairs and assigns them to their layers.
  /// </summary>
  internal void assignBusLayers(HierarchicalLayoutContext layoutContext)
  {
    // Needs the hider and stored edges from hideBusEdges. Once the nodes and original edge ends
    // are back, pairs and extra layers are computed for all bundles before any element is placed.
    // assignElementsToLayers then reads each representative's layer after all insertions. Empty
    // layers are then removed, and incremental elements are relocated when no root offsets exist.
    if (busBundles_ == null)
    {
      return;
    }

    stateStorage_.UpdateGroupLayers(layoutContext);
    hider_.UnhideAll();
    if (storedEdges_ != null)
    {
      foreach (Edge edge in storedEdges_)
      {
        layoutGraph_.ChangeEdge(edge, storedSources_[edge], storedTargets_[edge]);
      }

      layoutGraph_.DisposeDataMap(storedSources_);
      layoutGraph_.DisposeDataMap(storedTargets_);
    }

    // The element nodes of all bundles; neighbors in this collection are ignored when layers and
    // distances are checked.
    var elementNodes = new FYu<Node>();
    foreach (BusBundle bundle in busBundles_)
    {
      foreach (BusElement element in bundle.Elements)
      {
        elementNodes.hYP(element.Node);
      }
    }

    foreach (BusBundle bundle in busBundles_)
    {
      computePairs(bundle, elementNodes);
      insertBusLayers(bundle, layoutContext, elementNodes);
    }

    foreach (BusBundle bundle in busBundles_)
    {
      assignElementsToLayers(bundle);
    }

    // Inserted layers that received no node are removed before the relocation below reads layer
    // distances.
    removeEmptyLayers(layoutContext);

    // Root offsets determine the pairs, so relocation is skipped when they exist.
    if (layoutGraph_.Context.GetItemData<int>(GridComponentDescriptor.RootOffsetDataKey) == null)
    {
      bool changed = false;
      foreach (BusBundle bundle in busBundles_)
      {
        changed |= relocateIncrementalElements(bundle);
      }

      if (changed)
      {
        removeEmptyLayers(layoutContext);
      }
    }

    // integrateBundle moves the element edges of later pairs from the representative to a helper
    // node, so their port candidates at the representative end are cleared here.
    foreach (BusBundle bundle in busBundles_)
    {
      for (int pairIndex = 0; pairIndex < bundle.Size; pairIndex++)
      {
        foreach (BusElement element in bundle.Pair(pairIndex))
        {
          Edge edge = element.Edge;
          if (pairIndex > 0)
          {
            HierarchicalLayoutEdgeContext edgeCtx = layoutContext.GetEdgeContext(edge);
            if (edgeCtx.SourcePortCandidates != null || edgeCtx.TargetPortCandidates != null
                || edgeCtx.SelectedSourcePortCandidate != null || edgeCtx.SelectedTargetPortCandidate != null)
            {
              if (ReferenceEquals(edge.Source, bundle.Representative))
              {
                edgeCtx.SelectedSourcePortCandidate = null;
                edgeCtx.SourcePortCandidates = null;
              }
              else
              {
                edgeCtx.SelectedTargetPortCandidate = null;
                edgeCtx.TargetPortCandidates = null;
              }
            }
          }
        }
      }
    }

    // Called again because layers were inserted and removed above, then the group structure and
    // order are rebuilt.
    stateStorage_.UpdateGroupLayers(layoutContext);
    stateStorage_.RebuildStructure(layoutContext);
    stateStorage_.ApplyGroupOrder(layoutContext);
  }

  /// <summary>
  /// The scan restarts after each removal because removal shifts the indices; it ends when a full
  /// pass removes nothing.
  /// </summary>
  private static void removeEmptyLayers(HierarchicalLayoutContext layoutContext)
  {
    bool removed;
    do
    {
      removed = false;
      for (int i = 0; i < layoutContext.Layers.Count; i++)
      {
        if (layoutContext.Layers[i].Nodes.tRP == 0)
        {
          removed = true;
          layoutContext.RemoveLayer(i);
          break;
        }
      }
    } while (removed);
  }

  /// <summary>
  /// Determines the number of elements before and after the bus and distributes the elements into pairs.
  /// </summary>
  private void computePairs(BusBundle bundle, FYu<Node> elementNodes)
  {
    // With root offsets, the pairs come directly from them. Otherwise the sizes of sketch pairs
    // set lower bounds for MaxBefore and MaxAfter, and sketch elements keep their pair index.
    // Incremental elements are sorted by neighbor distance and placed first-fit into pairs, and a
    // new pair is added when none has room.
    int elementCount = bundle.Elements.Count;
    GridComponentDescriptor descriptor = bundle.Descriptor;
    var offsets = layoutGraph_.Context.GetItemData<int>(GridComponentDescriptor.RootOffsetDataKey);
    if (offsets != null)
    {
      assignPairsFromOffsets(bundle, offsets);
      return;
    }

    List<BusElement> sketchElements = bundle.SketchElements;
    List<BusElement> incrementalElements = bundle.IncrementalElements;
    bool hasBefore = false;
    bool hasAfter = false;
    // hasBefore and hasAfter record whether an element wants each side; they matter only when the
    // limit of a side is 0.
    if (bundle.PlaceBeforeBus != null)
    {
      foreach (BusElement element in bundle.Elements)
      {
        if (isPlacedBeforeBus(element.Node, bundle))
        {
          hasBefore = true;
        }
        else
        {
          hasAfter = true;
        }
      }
    }

    int maxPairSize = 0;
    int maxBeforeSize = 0;
    int maxAfterSize = 0;
    // When sketch elements exist, the pairs already come from assignPairIndicesFromSketch;
    // otherwise one empty pair is created here.
    if (sketchElements != null && !CollectionOps.IsNullOrEmpty(sketchElements))
    {
      int[] pairSizes = new int[bundle.Size];
      int[] beforeSizes = new int[bundle.Size];
      int[] afterSizes = new int[bundle.Size];
      foreach (BusElement element in sketchElements)
      {
        int pairIndex = element.PairIndex;
        pairSizes[pairIndex]++;
        maxPairSize = System.Math.Max(maxPairSize, pairSizes[pairIndex]);
        if (bundle.PlaceBeforeBus != null)
        {
          if (isPlacedBeforeBus(element.Node, bundle))
          {
            beforeSizes[pairIndex]++;
            maxBeforeSize = System.Math.Max(maxBeforeSize, beforeSizes[pairIndex]);
          }
          else
          {
            afterSizes[pairIndex]++;
            maxAfterSize = System.Math.Max(maxAfterSize, afterSizes[pairIndex]);
          }
        }
      }
    }
    else
    {
      bundle.AddPairs(1);
    }

    int maxNodesBefore = descriptor.MaximumNodesBeforeBus;
    int maxNodesAfter = descriptor.MaximumNodesAfterBus;
    // Without limits, each side gets half of an even preferred size. Example: 9 elements give 9 /
    // 2 = 4 in integer division and a square root of 2, so preferredPairSize is 4 and sideSize 2.
    // A sketch pair of 5 raises sideSize to 3, and a sketch side of 4 raises it to 4.
    if (maxNodesBefore == 0 && maxNodesAfter == 0)
    {
      int preferredPairSize = 2 * (int) System.Math.Ceiling(System.Math.Sqrt(elementCount / 2));
      int sideSize = preferredPairSize / 2;
      if (maxPairSize > preferredPairSize)
      {
        sideSize = (int) System.Math.Ceiling(maxPairSize / 2d);
      }

      int maxSideSize = System.Math.Max(maxBeforeSize, maxAfterSize);
      if (maxSideSize > sideSize)
      {
        sideSize = maxSideSize;
      }

      bundle.MaxBefore = sideSize;
      bundle.MaxAfter = sideSize;
    }
    else
    {
      // A side whose limit is 0 gets room for one element when some element needs that side.
      // Example: before limit 0 with a before element and after limit 3 give 1 and 3; a sketch
      // pair of 7 exceeds 4 by 3, so before gains 2 and after 1, ending at 3 and 4.
      int before = maxNodesBefore == 0 && hasBefore ? 1 : maxNodesBefore;
      int after = maxNodesAfter == 0 && hasAfter ? 1 : maxNodesAfter;
      int total = before + after;
      if (maxPairSize > total)
      {
        int excess = maxPairSize - total;
        int half = excess / 2;
        int rest = excess - half;
        before += rest;
        after += half;
      }

      // Sketch side sizes override the limits so every sketch element fits into its pair.
      if (maxBeforeSize > before)
      {
        before = maxBeforeSize;
      }

      if (maxAfterSize > after)
      {
        after = maxAfterSize;
      }

      bundle.MaxBefore = before;
      bundle.MaxAfter = after;
    }

    if (sketchElements != null && !CollectionOps.IsNullOrEmpty(sketchElements))
    {
      foreach (BusElement element in sketchElements)
      {
        // Sketch elements keep their sketch pair; no layer is touched yet, hence null.
        insertIntoPair(bundle, element, element.PairIndex, null);
      }
    }

    if (incrementalElements != null && !CollectionOps.IsNullOrEmpty(incrementalElements))
    {
      int representativeLayer = hierarchicalLayoutContext_.GetNodeContext(bundle.Representative).Layer;
      // The stable sort is ascending, so elements with more distant outside neighbors come later,
      // and degree-one elements, scored int.MaxValue, come last.
      ListHelpers.StableSort<BusElement>(incrementalElements, (o1, o2) => W3.IEnumerableExtensions.Compare(
        maxLayerDistance(o1.Node, elementNodes, representativeLayer),
        maxLayerDistance(o2.Node, elementNodes, representativeLayer)));
      foreach (BusElement element in incrementalElements)
      {
        bool assigned = false;
        for (int pairIndex = 0; pairIndex < bundle.Size; pairIndex++)
        {
          // A current index of -1 means the element is in no pair yet, so nothing is removed.
          if (tryAssignToPair(bundle, element, -1, pairIndex, null, null))
          {
            assigned = true;
            break;
          }
        }

        if (!assigned)
        {
          // No pair had room, so a new pair is appended and the element goes there.
          bundle.AddPair();
          tryAssignToPair(bundle, element, -1, bundle.Size - 1, null, null);
        }
      }
    }
  }

  /// <summary>
  /// Largest distance between the representative's layer and the layer of a neighbor that is not a
  /// bundle element; 0 when all neighbors are elements. Example: representative layer 3 with
  /// neighbors in layers 1 and 6 gives 3.
  /// </summary>
  private int maxLayerDistance(Node node, FYu<Node> elementNodes, int layer)
  {
    if (node.Degree == 1)
    {
      return int.MaxValue;
    }

    int distance = 0;
    foreach (Edge edge in node.Edges)
    {
      Node opposite = edge.Opposite(node);
      if (!elementNodes.JYr(opposite))
      {
        distance = System.Math.Max(distance,
          System.Math.Abs(hierarchicalLayoutContext_.GetNodeContext(opposite).Layer - layer));
      }
    }

    return distance;
  }

  /// <summary>
  /// Groups the sketch elements into pairs of vertically overlapping nodes.
  /// </summary>
  /// <returns>the number of pairs</returns>
  private int assignPairIndicesFromSketch(BusBundle bundle)
  {
    // Sorts by extended top and sweeps. An element overlapping the current extent joins its pair
    // and can push the bottom down, while an element whose top lies below the current bottom
    // starts the next pair. Example: extents 0–10, 5–20 and 25–30 give pair indices 0, 0 and 1.
    // Undirected bundles reverse the numbering so the last run gets 0, here giving 1, 1 and 0.
    List<BusElement> elements = bundle.SketchElements;
    ListHelpers.StableSort<BusElement>(elements, compareBySketchTop);
    int pairIndex = 0;
    // init calls this only when sketch nodes exist, so the list has a first element.
    BusElement first = elements[0];
    double currentBottom = getSketchBottom(first.Node);
    first.PairIndex = pairIndex;
    foreach (BusElement element in elements)
    {
      Node node = element.Node;
      double top = getSketchTop(node);
      double bottom = getSketchBottom(node);
      // An extent whose top equals the current bottom still joins the current pair.
      if (top > currentBottom)
      {
        pairIndex++;
        currentBottom = bottom;
      }
      else if (bottom > currentBottom)
      {
        currentBottom = bottom;
      }

      element.PairIndex = pairIndex;
    }

    if (!bundle.IsDirected)
    {
      foreach (BusElement element in elements)
      {
        element.PairIndex = System.Math.Abs(element.PairIndex - pairIndex);
      }
    }

    return pairIndex + 1;
  }

  /// <summary>
  /// The extent is the node height times the scaling factor, padded by the margin on both sides,
  /// clamped to the size limits and centered on the node. Example: y 10, height 20, margin 5,
  /// factor 1 and no clamping give size 30, so top 5 and bottom 35.
  /// </summary>
  private double getSketchTop(Node node)
  {
    var layout = node.Layout;
    double size = System.Math.Max(minimumNodeSize_,
      System.Math.Min(maximumNodeSize_, nodeMargin_ * 2d + layout.Height * nodeScalingFactor_));
    return layout.Y + 0.5 * (layout.Height - size);
  }

  private double getSketchBottom(Node node)
  {
    var layout = node.Layout;
    double size = System.Math.Max(minimumNodeSize_,
      System.Math.Min(maximumNodeSize_, nodeMargin_ * 2d + layout.Height * nodeScalingFactor_));
    return layout.Y + 0.5 * (layout.Height + size);
  }

  /// <summary>
  /// Distinct offsets, with values below 1 raised to 1, are sorted ascending and become pair
  /// indices 0, 1 and so on. Example: offsets 3, 0, 3 and 5 give distinct values 1, 3 and 5 and
  /// pair indices 1, 0, 1 and 2, so pair sizes are 1, 2 and 1.
  /// </summary>
  private void assignPairsFromOffsets(BusBundle bundle, IMapper<Node, int> offsetDp)
  {
    FYu<int?> seenOffsets = new FYu<int?>();
    List<int> offsets = new List<int>();
    foreach (BusElement element in bundle.Elements)
    {
      int offset = System.Math.Max(1, offsetDp[element.Node]);
      if (!seenOffsets.JYr(offset))
      {
        seenOffsets.hYP(offset);
        offsets.Add(offset);
      }
    }

    offsets.Sort();
    IDictionary<int, int> offsetToPairIndex = new Dictionary<int, int>();
    for (int i = 0; i < offsets.Count; i++)
    {
      offsetToPairIndex[offsets[i]] = i;
    }

    bundle.AddPairs(seenOffsets.IYi());
    int[] pairSizes = new int[seenOffsets.IYi()];
    int maxPairSize = 0;
    foreach (BusElement element in bundle.Elements)
    {
      int pairIndex = offsetToPairIndex[System.Math.Max(1, offsetDp[element.Node])];
      element.PairIndex = pairIndex;
      pairSizes[pairIndex]++;
      if (pairSizes[pairIndex] > maxPairSize)
      {
        maxPairSize = pairSizes[pairIndex];
      }
    }

    // The largest pair size is split between the sides, with the odd element going before the bus:
    // size 2 gives 1 and 1, size 3 gives 1 after and 2 before.
    bundle.MaxAfter = maxPairSize / 2;
    bundle.MaxBefore = maxPairSize - bundle.MaxAfter;
    foreach (BusElement element in bundle.Elements)
    {
      insertIntoPair(bundle, element, element.PairIndex, null);
    }
  }

  /// <summary>
  /// Moves incrementally placed elements into pairs that are closer to their neighbors and fills up
  /// pairs that are not full.
  /// </summary>
  private bool relocateIncrementalElements(BusBundle bundle)
  {
    // For incremental elements with other connections, this tries pairs that bring the element
    // closer to its outside neighbors, in order of summed layer distance. It skips pairs whose
    // layer holds such a neighbor. Degree-one incremental elements act as movable fillers: they
    // can be swapped out to make room, and afterwards they fill pairs below MaxBefore + MaxAfter,
    // starting with the farthest pair. Returns whether an element moved.
    var incrementalElements = bundle.IncrementalElements;
    bool changed = false;

    if (incrementalElements != null && !CollectionOps.IsNullOrEmpty(incrementalElements))
    {
      var movableElements = new List<YList<BusElement>>(bundle.Size);
      var incrementalSet = new FYu<BusElement>(incrementalElements);
      for (int i = 0; i < bundle.Size; i++)
      {
        YList<BusElement> movable = new YList<BusElement>();
        movableElements.Add(movable);
        foreach (BusElement element in bundle.Pair(i))
        {
          if (incrementalSet.JYr(element) && element.Node.Degree == 1)
          {
            movable.Add(element);
          }
        }
      }

      foreach (BusElement element in incrementalElements)
      {
        Edge edge = element.Edge;
        Node node = element.Node;
        // A degree-one element has no edge besides its bundle edge, so there is nothing to move
        // towards.
        if (node.Degree > 1)
        {
          Edge[] connectors = new Edge[node.Degree - 1];
          int size = 0;
          foreach (Edge neighbor in node.Edges)
          {
            if (!ReferenceEquals(neighbor, edge))
            {
              connectors[size++] = neighbor;
            }
          }

          int myLayer = hierarchicalLayoutContext_.GetNodeContext(node).Layer;
          // Example: directed bundle, representative in layer 4, element in layer 6 gives pair
          // index |4 + 1 - 6| = 1.
          int currentPairIndex = getPairIndexOfLayer(bundle, myLayer);

          int[] neighborLayers = new int[connectors.Length];
          bool[] forbidden = new bool[bundle.Size];
          for (int j = 0; j < connectors.Length; j++)
          {
            Edge connector = connectors[j];
            int neighborLayer = hierarchicalLayoutContext_.GetNodeContext(connector.Opposite(node)).Layer;
            neighborLayers[j] = neighborLayer;
            int forbiddenPairIndex = getPairIndexOfLayer(bundle, neighborLayer);
            if (forbiddenPairIndex >= 0 && forbiddenPairIndex < bundle.Size)
            {
              forbidden[forbiddenPairIndex] = true;
            }
          }

          // Example: element in layer 6 with neighbors in layers 2 and 3 gives 4 + 3 = 7; a pair
          // in layer 4 gives 2 + 1 = 3 and becomes a candidate.
          int currentDist = sumOfLayerDistances(myLayer, neighborLayers);

          var pairIndices = new List<int>();
          var pairIndex2Dist = new Dictionary<int, int>();
          for (int j = 0; j < bundle.Size; j++)
          {
            if (j != currentPairIndex && !forbidden[j])
            {
              int dist = sumOfLayerDistances(getLayerOfPair(bundle, j), neighborLayers);
              if (dist < currentDist)
              {
                int pairIndex = j;
                pairIndices.Add(pairIndex);
                pairIndex2Dist[pairIndex] = dist;
              }
            }
          }

          if (!CollectionOps.IsNullOrEmpty(pairIndices))
          {
            // sort by distance
            ListHelpers.StableSort<int>(pairIndices, createDistanceComparison(pairIndex2Dist));

            for (int k = 0; k < pairIndices.Count; k++)
            {
              int pairIndex = pairIndices[k];
              // The first candidate pair that accepts the element, directly or by swapping out a
              // movable element, ends the search.
              if (tryAssignToPair(bundle, element, currentPairIndex, pairIndex, hierarchicalLayoutContext_.Layers,
                    movableElements))
              {
                changed = true;
                break;
              }
            }
          }
        }
      }

      // fill up pairs that are not full yet
      for (int i = 0; i < bundle.Size - 1; i++)
      {
        // The fill-up skips the last pair, which can only give elements.
        YList<object> pair = bundle.Pair(i);
        if (pair.Count < bundle.MaxBefore + bundle.MaxAfter)
        {
          // Sources run from the last pair down to just after i, so fillers move only to pairs
          // with lower index, which lie closer to the representative.
          for (int missing = bundle.MaxBefore + bundle.MaxAfter - pair.Count, source = bundle.Size - 1;
               source > i && missing > 0;
               source--)
          {
            YList<BusElement> available = movableElements[source];
            if (available.tRP != 0)
            {
              for (var cell = available.FirstCell; cell != null && missing > 0; cell = cell.Next)
              {
                BusElement element = cell.Info;
                if (tryAssignToPair(bundle, element, source, i, hierarchicalLayoutContext_.Layers, null))
                {
                  missing--;
                  available.RemoveCell(cell);
                  // The moved element stays movable in its new pair.
                  movableElements[i].Add(element);
                  changed = true;
                }
              }
            }
          }
        }
      }
    }

    return changed;
  }

  /// <summary>
  /// Orders pair indices by ascending summed distance; the stable sort keeps equal distances in
  /// index order.
  /// </summary>
  private static System.Comparison<int> createDistanceComparison(Dictionary<int, int> pairIndex2Dist)
  {
    return (o1, o2) => W3.IEnumerableExtensions.Compare(pairIndex2Dist[o1], pairIndex2Dist[o2]);
  }

  /// <summary>
  /// Try to assign the element to a certain pair
  /// </summary>
  private bool tryAssignToPair(BusBundle bundle, BusElement element, int currentPairIndex, int newPairIndex,
    IReadOnlyList<HierarchicalLayoutLayer> layers, List<YList<BusElement>> movableElements)
  {
    // A pair with room takes the element directly. Otherwise, when movable elements are given, a
    // movable element of the target pair moves out. It goes preferably into the element's current
    // pair as an exchange, or else into the first other pair with room, and the element takes its
    // place.
    if (hasRoomInPair(bundle, element, null, newPairIndex))
    {
      moveToPair(bundle, element, newPairIndex, currentPairIndex, layers);
      return true;
    }

    if (movableElements != null)
    {
      YList<BusElement> replacementCandidates = movableElements[newPairIndex];
      for (var cell = replacementCandidates.FirstCell; cell != null; cell = cell.Next)
      {
        BusElement candidate = cell.Info;
        int targetPairIndex = -1;
        if (hasRoomInPair(bundle, candidate, element, currentPairIndex))
        {
          targetPairIndex = currentPairIndex;
        }
        else
        {
          int pairIndex = candidate.PairIndex;
          for (int j = 0; j < bundle.Size; j++)
          {
            if (j != currentPairIndex && j != pairIndex &&
                hasRoomInPair(bundle, candidate, null, j))
            {
              targetPairIndex = j;
              break;
            }
          }
        }

        if (targetPairIndex != -1)
        {
          moveToPair(bundle, candidate, targetPairIndex, newPairIndex, layers);
          moveToPair(bundle, element, newPairIndex, currentPairIndex, layers);

          // The displaced element stays movable in the pair it moved to.
          movableElements[targetPairIndex].Add(candidate);
          replacementCandidates.RemoveCell(cell);
          return true;
        }
      }
    }

    return false;
  }

  /// <summary>
  /// exchangeElement will leave the pair, so its slot counts as free. With placement data, only the
  /// element's own side is checked against MaxBefore or MaxAfter; otherwise the total is checked
  /// against their sum. Example: with both limits 2, a pair of 4 has no room, but with an exchange
  /// element it counts 3 and has room.
  /// </summary>
  private bool hasRoomInPair(BusBundle bundle, BusElement element, BusElement exchangeElement, int pairIndex)
  {
    if (bundle.PlaceBeforeBus != null)
    {
      int before = bundle.BeforeCount(pairIndex);
      int after = bundle.AfterCount(pairIndex);
      if (exchangeElement != null)
      {
        if (isPlacedBeforeBus(exchangeElement.Node, bundle))
        {
          before--;
        }
        else
        {
          after--;
        }
      }

      bool placedBefore = isPlacedBeforeBus(element.Node, bundle);
      if (placedBefore && before < bundle.MaxBefore)
      {
        return true;
      }

      if (!placedBefore && after < bundle.MaxAfter)
      {
        return true;
      }

      return false;
    }

    return (exchangeElement == null
      ? bundle.Pair(pairIndex).Count
      : bundle.Pair(pairIndex).Count - 1) < bundle.MaxAfter + bundle.MaxBefore;
  }

  /// <summary>
  /// Without placement data, an element goes before the bus when that side is below its limit and
  /// smaller than the after side, or when the after side is full. Example with both limits 2: the
  /// first element goes after (0 &lt; 0 fails), the second before, the third after and the fourth
  /// before. Only the before count is stored; the after count is the pair size minus it.
  /// </summary>
  private void insertIntoPair(BusBundle bundle, BusElement element, int pairIndex,
    IReadOnlyList<HierarchicalLayoutLayer> globalLayers)
  {
    if (globalLayers != null)
    {
      // Layers are passed only during relocation, when the elements already sit in layers.
      globalLayers[getLayerOfPair(bundle, pairIndex)].Add(element.Node);
    }

    if (bundle.PlaceBeforeBus != null)
    {
      if (isPlacedBeforeBus(element.Node, bundle))
      {
        bundle.BeforeCounts[pairIndex] += 1;
      }
    }
    else
    {
      int before = bundle.BeforeCount(pairIndex);
      int after = bundle.AfterCount(pairIndex);
      if (before < bundle.MaxBefore && before < after || after >= bundle.MaxAfter)
      {
        bundle.BeforeCounts[pairIndex] += 1;
      }
    }

    bundle.Pair(pairIndex).Add(element);
    element.PairIndex = pairIndex;
  }

  /// <summary>
  /// Inserts before removing, and the after count of the source is read once the element is gone.
  /// Without placement data, the source's before side loses one when it is at least as large as its
  /// after side. Example: a source with two elements and before count 1 has after count 0 after
  /// removal, so its before count drops to 0.
  /// </summary>
  private void moveToPair(BusBundle bundle, BusElement element, int targetPairIndex, int sourcePairIndex,
    IReadOnlyList<HierarchicalLayoutLayer> globalLayers)
  {
    // insert into new pair
    insertIntoPair(bundle, element, targetPairIndex, globalLayers);

    // remove from previous pair
    if (sourcePairIndex >= 0)
    {
      bundle.Pair(sourcePairIndex).Remove(element);

      if (globalLayers != null)
      {
        globalLayers[getLayerOfPair(bundle, sourcePairIndex)].Remove(element.Node);
      }

      if (bundle.PlaceBeforeBus != null)
      {
        if (isPlacedBeforeBus(element.Node, bundle))
        {
          bundle.BeforeCounts[sourcePairIndex]--;
        }
      }
      else if (bundle.BeforeCount(sourcePairIndex) >= bundle.AfterCount(sourcePairIndex))
      {
        bundle.BeforeCounts[sourcePairIndex]--;
      }
    }
  }

  private static int sumOfLayerDistances(int layer, int[] otherLayers)
  {
    int result = 0;
    for (int i = 0; i < otherLayers.Length; i++)
    {
      result += System.Math.Abs(layer - otherLayers[i]);
    }

    return result;
  }

  /// <summary>
  /// Inserts new layers for the pairs of the bundle where the proposed layers are not usable.
  /// </summary>
  private void insertBusLayers(BusBundle bundle, HierarchicalLayoutContext context, FYu<Node> elementNodes)
  {
    // Directed bundles use the layers after the representative, undirected ones the layers before
    // it, one layer per pair. A new layer is inserted when the next layer does not exist, or when
    // it lies outside the layer range of the bus node's parent group. It is also inserted when an
    // outside neighbor of an element of this or a later pair sits there, which is checked only if
    // hideBusEdges found external edges.
    bool hasExternalEdges = bundle.HasExternalEdges;

    if (bundle.IsDirected)
    {
      int newLayerIndex = hierarchicalLayoutContext_.GetNodeContext(bundle.Representative).Layer + 1;
      for (int i = 0; i < bundle.Size; i++)
      {
        if (newLayerIndex >= context.Layers.Count
            || (hasExternalEdges && hasNeighborInLayer(bundle, i, newLayerIndex, elementNodes))
            || isLayerExcludedByConstraints(bundle, newLayerIndex))
        {
          // The new layer takes newLayerIndex and pushes the checked layer one further, where the
          // loop checks it again for the next pair.
          context.InsertLayer(HierarchicalLayoutLayerType.Regular, newLayerIndex);
        }

        newLayerIndex++;
      }

      return;
    }

    int layerIndex = hierarchicalLayoutContext_.GetNodeContext(bundle.Representative).Layer - 1;
    for (int i = 0; i < bundle.Size; i++)
    {
      if (layerIndex < 0
          || (hasExternalEdges && hasNeighborInLayer(bundle, i, layerIndex, elementNodes))
          || isLayerExcludedByConstraints(bundle, layerIndex))
      {
        // The new layer goes between the checked layer and the representative side; the checked
        // layer keeps its index, so layerIndex is kept and that layer is tried again for the next
        // pair.
        context.InsertLayer(HierarchicalLayoutLayerType.Regular, layerIndex + 1);
      }
      else
      {
        layerIndex--;
      }
    }
  }

  /// <summary>
  /// Without a parent tree node or without both range ends, nothing is excluded. Example: a range
  /// from layer 2 to 5 excludes layer 6 and allows layers 2 through 5.
  /// </summary>
  private bool isLayerExcludedByConstraints(BusBundle bundle, int layer)
  {
    GroupTreeNode descriptor = stateStorage_.GetGroupData(bundle.BusNode).parentTreeNode;
    if (descriptor == null || descriptor.fromLayer == null || descriptor.toLayer == null
        || isLayerInDescriptorRange(layer, descriptor))
    {
      return false;
    }

    return true;
  }

  private static bool isLayerInDescriptorRange(int layer, GroupTreeNode descriptor)
  {
    return layer >= descriptor.fromLayer.Index && !(layer > descriptor.toLayer.Index);
  }

  /// <summary>
  /// Reads the representative's layer after insertBusLayers ran and places pair i in layer
  /// representative + 1 + i when directed, or representative - 1 - i otherwise, as getLayerOfPair
  /// computes. Each element also takes the representative's column when it has none.
  /// </summary>
  private void assignElementsToLayers(BusBundle bundle)
  {
    Node representative = bundle.Representative;
    HierarchicalLayoutNodeContext representativeCtx = hierarchicalLayoutContext_.GetNodeContext(representative);
    int layerIndex = bundle.IsDirected ? representativeCtx.Layer + 1 : representativeCtx.Layer - 1;
    for (int i = 0; i < bundle.Size; i++)
    {
      HierarchicalLayoutLayer layer = hierarchicalLayoutContext_.Layers[layerIndex];
      foreach (BusElement element in bundle.Pair(i))
      {
        Node node = element.Node;
        inheritContextDataFromExistingBus(hierarchicalLayoutContext_.GetNodeContext(node), representativeCtx);
        layer.Add(node);
      }

      if (bundle.IsDirected)
      {
        layerIndex++;
      }
      else
      {
        layerIndex--;
      }
    }
  }

  /// <summary>
  /// Checks the given pair and every later pair for a neighbor in the layer; neighbors that are the
  /// representative or a bundle element do not count.
  /// </summary>
  private bool hasNeighborInLayer(BusBundle bundle, int pairIndex, int layer, FYu<Node> elementNodes)
  {
    Node representative = bundle.Representative;
    for (int index = pairIndex; index < bundle.Size; index++)
    {
      foreach (BusElement element in bundle.Pair(index))
      {
        Node node = element.Node;
        foreach (Edge neighbor in node.Edges)
        {
          Node opposite = neighbor.Opposite(node);
          if (!ReferenceEquals(opposite, representative) && !elementNodes.JYr(opposite)
              && hierarchicalLayoutContext_.GetNodeContext(opposite).Layer == layer)
          {
            return true;
          }
        }
      }
    }

    return false;
  }

  /// <summary>
  /// Creates the bus nodes and connects them with the bundles
  /// </summary>
  internal void dummify(HierarchicalLayoutContext layoutContext,
    IMapper<Edge, EQJ[]> egDp, IMapper<Edge, IncrementalEdgeHint> edgeHints)
  {
    // Needs the pairs from assignBusLayers. Each bundle gets an id built from its position in the
    // bundle list, and integrateBundle builds its helper chain. The port group map is created only
    // when a group map is passed, which matches splitGroupConstraints doing nothing without one.
    if (busBundles_ == null)
    {
      return;
    }

    int index = 0;
    if (egDp != null)
    {
      busPortGroupDataProvider_ = layoutGraph_.CreateEdgeDataMap<EQJ[]>();
    }

    IEnumerator<BusBundle> busGroups = busBundles_.GetEnumerator();
    while (busGroups.MoveNext())
    {
      object busId = getBusId(busGroups.Current.Representative, null, index);

      integrateBundle(busGroups.Current, busId, layoutContext, egDp, edgeHints);
      ++index;
    }

    stateStorage_.RebuildStructure(layoutContext);
    stateStorage_.ApplyGroupOrder(layoutContext);
  }

  private object getBusId(Node n, YList<Edge> busEdges, int idx)
  {
    return "Bus.Id." + idx;
  }

  /// <summary>
  /// Creates all necessary nodes and edges to build the bus and connects the elements of each pair to it.
  /// </summary>
  /// <param name="bundle">the bundle</param>
  /// <param name="busId">the associated bus id</param>
  /// <param name="layoutContext">the layout context</param>
  /// <param name="busPortGroupDp"> the ports dp</param>
  /// <param name="edgeHints">the indications for incremental bus placement </param>
  private void integrateBundle(BusBundle bundle, object busId, HierarchicalLayoutContext layoutContext,
    IMapper<Edge, EQJ[]> busPortGroupDp, IMapper<Edge, IncrementalEdgeHint> edgeHints)
  {
    // Pair 0 stays attached to the representative. For each later pair, a helper bus node is
    // created and joined to the previous chain node by a bus edge, and that pair's element edges
    // are reconnected to run between the helper and their element node. A bundle with a single
    // pair gets one helper node and bus edge, while its element edges stay on the representative.
    // Every element edge also gets a grouped edge context with the bus id on the representative
    // side.
    IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
    var itemFactory = layoutContext.ItemFactory;

    var representative = bundle.Representative;
    var representativeContext = layoutContext.GetNodeContext(representative);

    Node busNode = representative;
    bundle.BusPathNodes = new Node[bundle.Size];
    var busEdgeDescriptor = createBusEdgeDescriptor(bundle);
    // Only the first chain edge keeps the minimum segment lengths; later chain edges use a copy
    // with both set to 0.
    var copyBusEdgeDescriptor = busEdgeDescriptor.CreateCopy();
    copyBusEdgeDescriptor.MinimumLastSegmentLength = 0;
    copyBusEdgeDescriptor.MinimumFirstSegmentLength = 0;
    // nextLayer trails one pair behind, so the helper of pair i is created in the layer of pair i
    // - 1. Example: pairs in layers 5, 6 and 7 get helpers for pairs 1 and 2 in layers 5 and 6.
    int nextLayer = layoutContext.GetNodeContext(((BusElement) bundle.Pair(0).First).Node).Layer;
    Edge revEdge = null;
    for (int index = 0; index < bundle.Size; index++)
    {
      if (index > 0)
      {
        var column = representativeContext.Column;
        Node m = itemFactory.CreateGridComponentBusNode(layers[nextLayer], bundle.BusNode, column);
        inheritContextDataFromExistingBus(layoutContext.GetNodeContext(m), representativeContext);

        var edgeDescriptor = index == 1 ? busEdgeDescriptor : copyBusEdgeDescriptor;
        // Directed bundles run the chain away from the representative and undirected ones towards
        // it, matching the edge orientation set in init.
        Edge edge = bundle.IsDirected ?
          itemFactory.CreateGridComponentBusEdge(busNode, m, edgeDescriptor, busId, true) :
          itemFactory.CreateGridComponentBusEdge(m, busNode, edgeDescriptor, busId, false);

        if (edgeHints != null)
        {
          edgeHints[edge] = IncrementalEdgeHint.SequenceIncrementally;
        }

        if (index == 1)
        {
          // The first chain edge collects the port groups that are split off the element edges of
          // later pairs.
          revEdge = edge;
        }

        if (index < bundle.Size - 1)
        {
          nextLayer = layoutContext.GetNodeContext(((BusElement) bundle.Pair(index).First).Node).Layer;
        }

        foreach (BusElement element in bundle.Pair(index))
        {
          var valueOrNull = element.Edge;
          if (bundle.IsDirected)
          {
            layoutGraph_.ChangeEdge(valueOrNull, m, element.Node);
            // The port offset at the new helper end is reset to the origin.
            valueOrNull.SourcePortOffset = PointD.Origin;
          }
          else
          {
            layoutGraph_.ChangeEdge(valueOrNull, element.Node, m);
            valueOrNull.TargetPortOffset = PointD.Origin;
          }

          // Groups in split[0] stay on the element edge, which gets an empty array when that entry
          // is null, while groups in split[1] are appended to those of the first chain edge. The
          // element edge's groups are also kept in busPortGroupDataProvider_ for copyPortGroup.
          EQJ[][] split = splitGroupConstraints(bundle, valueOrNull, busPortGroupDp);
          if (split != null)
          {
            var isSplit = split[0];
            var isNotSplit = split[1];

            EQJ[] previous = busPortGroupDp[revEdge];

            busPortGroupDp[valueOrNull] = isSplit ?? new EQJ[0];
            if (previous == null || previous.Length == 0)
            {
              busPortGroupDp[revEdge] = isNotSplit;
            }
            else
            {
              EQJ[] copy = new EQJ[isNotSplit.Length + previous.Length];
              System.Array.Copy(previous, 0, copy, 0, previous.Length);
              System.Array.Copy(isNotSplit, 0, copy, previous.Length, isNotSplit.Length);
              busPortGroupDp[revEdge] = copy;
            }

            busPortGroupDataProvider_[valueOrNull] = busPortGroupDp[valueOrNull];
          }
        }

        // restructureBusInstances later removes these helpers and reconnects their edges.
        bundle.BusPathNodes[index] = m;

        busNode = m;
      }
      else if (bundle.Size == 1)
      {
        var col = representativeContext.Column;
        Node m = itemFactory.CreateGridComponentBusNode(layers[nextLayer], bundle.BusNode, col);
        inheritContextDataFromExistingBus(layoutContext.GetNodeContext(m), representativeContext);

        Edge edge = bundle.IsDirected ?
          itemFactory.CreateGridComponentBusEdge(representative, m, busEdgeDescriptor, busId, true) :
          itemFactory.CreateGridComponentBusEdge(m, representative, busEdgeDescriptor, busId, false);

        if (edgeHints != null)
        {
          edgeHints[edge] = IncrementalEdgeHint.SequenceIncrementally;
        }

        bundle.BusPathNodes[index] = m;
      }

      foreach (BusElement element in bundle.Pair(index))
      {
        Edge edge = element.Edge;
        var oldCtx = layoutContext.GetEdgeContext(edge);
        if (bundle.IsDirected)
        {
          itemFactory.CreateGroupedEdgeContext(edge, busId, oldCtx.TargetGroup);
        }
        else
        {
          itemFactory.CreateGroupedEdgeContext(edge, oldCtx.SourceGroup, busId);
        }
      }
    }
  }

  /// <summary>
  /// Sorts the groups of the edge by whether their preferred placement allows the source end or the
  /// center, for directed non-reversed or undirected reversed groups, or else the target end or the
  /// center. Returns null when there are no groups or none qualifies, and [null, all groups] when
  /// all qualify. Otherwise it returns [non-qualifying, qualifying].
  /// </summary>
  private EQJ[][] splitGroupConstraints(BusBundle bundle, Edge edge, IMapper<Edge, EQJ[]> edgeToPortGroupDp)
  {
    if (edgeToPortGroupDp != null)
    {
      EQJ[] groups = edgeToPortGroupDp[edge];

      if (groups != null && groups.Length != 0)
      {
        var splittedLeft = new YList<EQJ>();
        var splittedRight = new YList<EQJ>();
        for (int i = 0; i < groups.Length; i++)
        {
          EQJ eg = groups[i];
          bool reversed = isReversedEdgeGroup(eg);
          EdgeLabelPreferredPlacement place = eg.pQF;
          if ((bundle.IsDirected && !reversed) || (!bundle.IsDirected && reversed))
          {
            if (place.AllowsSourcePort() || place.AllowsSource() || place.AllowsCenter())
            {
              splittedLeft.Add(eg);
            }
            else
            {
              splittedRight.Add(eg);
            }
          }
          else
          {
            if (place.AllowsTargetPort() || place.AllowsTarget() || place.AllowsCenter())
            {
              splittedLeft.Add(eg);
            }
            else
            {
              splittedRight.Add(eg);
            }
          }
        }

        EQJ[][] r = new EQJ[2][];
        if (splittedLeft.Count == groups.Length)
        {
          r[1] = groups;
          return r;
        }
        if (splittedLeft.Count > 0)
        {
          r[0] = splittedRight.ToArray();
          r[1] = splittedLeft.ToArray();
          return r;
        }
      }
    }
    return null;
  }

  /// <summary>
  /// Raises the priority of the bus edges and records for each element the element of the previous pair.
  /// </summary>
  internal void InsertBusEdgeNodes(HierarchicalLayoutContext layoutContext)
  {
    // Needs the helper chain from dummify. Pairs are first sorted by position, and the chain edges
    // at each helper get a critical priority of at least 100. Consecutive pairs are then matched
    // side by side, and each matched node pair goes into a map registered under
    // CoordinateAssignerNodeToAlignWithDataKey, which RemoveBusNodes removes again.
    if (busBundles_ == null)
    {
      return;
    }
    IMapper<Node, Node> busEdgeDataMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Node>();
    layoutGraph_.Context.AddItemData<Node>(LayoutDataKeys.CoordinateAssignerNodeToAlignWithDataKey, busEdgeDataMap);
    var itemFactory = layoutContext.ItemFactory;

    foreach (BusBundle capsule in busBundles_)
    {
      sortPairs(capsule);
      if (capsule.Size >= 2)
      {
        for (int i = 1; i < capsule.Size; i++)
        {
          Node pathNode = capsule.BusPathNodes[i];
          Edge incomingEdge = pathNode.FirstInEdge;
          if (incomingEdge != null)
          {
            double criticalPriority = layoutContext.GetEdgeContext(incomingEdge).CriticalEdgePriority;
            // Example: a priority of 40 becomes 100, while 250 stays 250.
            itemFactory.SetCriticalEdgePriority(incomingEdge, System.Math.Max(100, criticalPriority));
          }

          Edge outgoingEdge = pathNode.FirstOutEdge;
          if (outgoingEdge != null)
          {
            double criticalPriority = layoutContext.GetEdgeContext(outgoingEdge).CriticalEdgePriority;
            itemFactory.SetCriticalEdgePriority(outgoingEdge, System.Math.Max(100, criticalPriority));
          }
        }

        for (int i = 0; i < capsule.Size - 1; i++)
        {
          ListCell<object>[] cells = capsule.GetSplitCells(i);
          ListCell<object>[] nextCells = capsule.GetSplitCells(i + 1);
          // cells[0] is the first after-bus cell and cells[1] the last before-bus cell, as
          // GetSplitCells returns them. The first loop walks forward from the former and the
          // second backward from the latter, so matching starts next to the bus on each side and
          // stops when the shorter side runs out.
          ListCell<object> before = cells[0];
          ListCell<object> nextBefore = nextCells[0];
          ListCell<object> after = cells[1];
          ListCell<object> nextAfter = nextCells[1];
          while (before != null && nextBefore != null)
          {
            BusElement end1 = (BusElement) before.Info;
            BusElement end2 = (BusElement) nextBefore.Info;
            if (capsule.IsDirected)
            {
              // Directed: the element node of pair i + 1 is mapped to the element node of pair i
              // at the same rank.
              busEdgeDataMap[end2.Edge.Target] = end1.Edge.Target;
            }
            else
            {
              // Undirected: the mapping runs from the element node of pair i to that of pair i +
              // 1, taken from the source ends.
              busEdgeDataMap[end1.Edge.Source] = end2.Edge.Source;
            }

            before = before.Next;
            nextBefore = nextBefore.Next;
          }

          while (after != null && nextAfter != null)
          {
            BusElement end1 = (BusElement) after.Info;
            BusElement end2 = (BusElement) nextAfter.Info;
            if (capsule.IsDirected)
            {
              busEdgeDataMap[end2.Edge.Target] = end1.Edge.Target;
            }
            else
            {
              busEdgeDataMap[end1.Edge.Source] = end2.Edge.Source;
            }

            after = after.Previous;
            nextAfter = nextAfter.Previous;
          }
        }
      }
    }
  }

  /// <summary>
  /// Sorts the elements of each pair by their position in the layer.
  /// </summary>
  private void sortPairs(BusBundle bundle)
  {
    // Each pair sits in one layer, so the positions of its nodes are comparable.
    for (int i = 0; i < bundle.Size; i++)
    {
      bundle.Pair(i).Sort(compareByPosition);
    }
  }

  /// <summary>
  /// Reconnects the bundle edges with their representative, moving the bends of the bus edges onto them,
  /// removes the helper nodes and restores the reversed edges.
  /// </summary>
  internal void restructureBusInstances(IMapper<Edge, EQJ[]> busPortGroupDp)
  {
    // Needs the helpers from dummify, and processes them in chain order so bends accumulate. In a
    // directed bundle, the incoming path of helper i, minus its last point, is prepended to each
    // outgoing edge. That includes the chain edge to helper i + 1, which is therefore already
    // attached to the representative when that helper is handled. Undirected bundles do the
    // mirrored steps. Helpers and bus nodes are then removed, and edges reversed in init are
    // reversed back.
    if (busBundles_ == null)
    {
      return;
    }

    foreach (BusBundle bundle in busBundles_)
    {
      if (bundle.Size > 1)
      {
        Node representative = bundle.Representative;
        for (int i = 1; i < bundle.Size; i++)
        {
          var helper = bundle.BusPathNodes[i];
          if (bundle.IsDirected)
          {
            YList<PointD> points = GraphPathHelpers.GetPathList(helper.FirstInEdge);
            points.PopLast();
            // The out edges are copied into a list first, because ChangeEdge moves each edge off
            // the helper while the loop runs.
            foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList(helper.OutEdges))
            {
              YList<PointD> newPoints = GraphPathHelpers.GetPathList(edge);
              for (var cell = points.LastCell; cell != null; cell = cell.Previous)
              {
                // Adding in reverse order at the front keeps the points in path order.
                newPoints.AddFirst(cell.Info);
              }

              layoutGraph_.ChangeEdge(edge, representative, edge.Target);
              GraphPathHelpers.SetPath(edge, newPoints);

              // The edge gets back the port groups recorded for it in integrateBundle.
              copyPortGroup(edge, busPortGroupDp);
            }
          }
          else
          {
            YList<PointD> points = GraphPathHelpers.GetPathList(helper.FirstOutEdge);
            points.Pop();
            foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList(helper.InEdges))
            {
              YList<PointD> oldPoints = GraphPathHelpers.GetPathList(edge);
              oldPoints.PopLast();
              oldPoints.AddAll(points);

              layoutGraph_.ChangeEdge(edge, edge.Source, representative);
              GraphPathHelpers.SetPath(edge, oldPoints);

              copyPortGroup(edge, busPortGroupDp);
            }
          }

          layoutGraph_.Remove(helper);
        }
      }
      else
      {
        // A single-pair bundle has only the helper created at index 0 in integrateBundle.
        layoutGraph_.Remove(bundle.BusPathNodes[0]);
      }

      layoutGraph_.Remove(bundle.BusNode);
    }

    if (reversedEdges_ != null)
    {
      foreach (Edge edge in reversedEdges_)
      {
        busDescriptorProvider_.ReverseEdge(layoutGraph_, hierarchicalLayoutContext_, edge);
      }
    }
  }

  private void copyPortGroup(Edge edge, IMapper<Edge, EQJ[]> busPortGroupDp)
  {
    if (busPortGroupDataProvider_ != null)
    {
      EQJ[] egs = busPortGroupDataProvider_[edge];
      if (egs != null)
      {
        busPortGroupDp[edge] = egs;
      }
    }
  }

  /// <summary>
  /// Final cleanup. It removes the alignment map and, when init added them, the root offsets; it
  /// calls Restore on the copied grouping, disposes the port group map and clears the per-run
  /// fields. It returns early without bundles, in which case init added nothing to the context.
  /// </summary>
  public void RemoveBusNodes()
  {
    if (busBundles_ == null)
    {
      return;
    }

    layoutGraph_.Context.Remove<Node>(LayoutDataKeys.CoordinateAssignerNodeToAlignWithDataKey);

    grouping_?.Restore();
    grouping_ = null;

    if (busPortGroupDataProvider_ != null)
    {
      layoutGraph_.DisposeDataMap(busPortGroupDataProvider_);
    }

    hider_ = null;
    busPortGroupDataProvider_ = null;
    reversedEdgeGroups_ = null;
    busEdgeGroups_ = null;
    stateStorage_ = null;
    busEdges_ = null;
    nodeToElement_ = null;
    busBundles_ = null;
    busNodeToBundle_ = null;
    demotedNodes_ = null;
    busLayers_ = null;
    if (removeOffsetDataKey_)
    {
      layoutGraph_.Context.Remove<int>(GridComponentDescriptor.RootOffsetDataKey);
    }
    layoutGraph_.Context.Remove<BusBundleHandler>(StateDataKey);
  }

  /// <summary>
  /// Only a context without a column takes the one from the representative; an existing column is
  /// kept.
  /// </summary>
  private static void inheritContextDataFromExistingBus(HierarchicalLayoutNodeContext toContext,
    HierarchicalLayoutNodeContext fromContext)
  {
    if (fromContext.Column != null && toContext.Column == null)
    {
      toContext.Column = fromContext.Column;
    }
  }

  /// <summary>
  /// Hides all bus nodes and the parents that contain hidden nodes only.
  /// </summary>
  internal void hideBusNodesFromGraph(LayoutGraphHider layoutGraphHider)
  {
    // After hiding each bus node, walks up from its parent and hides each ancestor whose
    // descendants all have no graph. It stops at the first ancestor that still has such a
    // descendant, or at one that is itself out of the graph.
    if (busBundles_ != null)
    {
      YList<Node> parents = new YList<Node>();
      foreach (BusBundle busBundle in busBundles_)
      {
        layoutGraphHider.Hide(busBundle.BusNode);
        parents.Add(stateStorage_.GetParent(busBundle.BusNode));
      }

      foreach (var parent in parents)
      {
        Node runner = parent;
        while (runner != null && runner.Graph != null)
        {
          if (!hasOnlyHiddenChildren(runner))
          {
            break;
          }

          layoutGraphHider.Hide(runner);
          runner = stateStorage_.GetParent(runner);
        }
      }
    }
  }

  private bool hasOnlyHiddenChildren(Node folderNode)
  {
    foreach (Node descendant in stateStorage_.GetDescendants(folderNode))
    {
      if (descendant.Graph != null)
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>
  /// Copies the routing style of the first element edge and takes, over all element edges, the
  /// largest minimum length, octilinear segment length, slope and distance.
  /// </summary>
  private HierarchicalLayoutEdgeDescriptor createBusEdgeDescriptor(BusBundle bundle)
  {
    var exEdge = bundle.Elements[0].Edge;
    HierarchicalLayoutEdgeDescriptor exEdgeDescriptor =
      hierarchicalLayoutContext_.GetEdgeContext(exEdge).EdgeDescriptor;
    HierarchicalLayoutEdgeDescriptor busEdgeDescriptor =
      new HierarchicalLayoutEdgeDescriptor
      {
        RoutingStyleDescriptor = exEdgeDescriptor.RoutingStyleDescriptor,
        RecursiveEdgePolicy = RecursiveEdgePolicy.Off,
        DirectGroupContentEdgeRouting = false
      };

    // The first variable is the largest segment length required at the representative's end of the
    // element edges, the second the largest at the element's end.
    double preferredSrcPortLen = 0;
    double preferredTgtPortLen = 0;
    double minimumLen = 0;
    double octilinearLen = 0;
    double minSlope = 0;
    double minDistance = 0;
    Node representative = bundle.Representative;
    foreach (BusElement busElement in bundle.Elements)
    {
      Edge edge = busElement.Edge;
      HierarchicalLayoutEdgeDescriptor descr = hierarchicalLayoutContext_.GetEdgeContext(edge).EdgeDescriptor;
      bool sourceIsRepresentative = ReferenceEquals(edge.Source, representative);
      preferredSrcPortLen = System.Math.Max(preferredSrcPortLen,
        sourceIsRepresentative ? descr.MinimumFirstSegmentLength : descr.MinimumLastSegmentLength);
      preferredTgtPortLen = System.Math.Max(preferredTgtPortLen,
        sourceIsRepresentative ? descr.MinimumLastSegmentLength : descr.MinimumFirstSegmentLength);
      minimumLen = System.Math.Max(minimumLen, descr.MinimumLength);
      octilinearLen = System.Math.Max(octilinearLen, descr.MinimumOctilinearSegmentLength);
      minSlope = System.Math.Max(minSlope, descr.MinimumSlope);
      minDistance = System.Math.Max(minDistance, descr.MinimumDistance);
    }

    // Directed bundles use the representative-end length as first segment length; undirected ones
    // use the element-end length as last segment length.
    if (bundle.IsDirected)
    {
      busEdgeDescriptor.MinimumFirstSegmentLength = preferredSrcPortLen;
      busEdgeDescriptor.MinimumLastSegmentLength = 0;
    }
    else
    {
      busEdgeDescriptor.MinimumFirstSegmentLength = 0;
      busEdgeDescriptor.MinimumLastSegmentLength = preferredTgtPortLen;
    }

    busEdgeDescriptor.MinimumLength = minimumLen;
    busEdgeDescriptor.MinimumOctilinearSegmentLength = octilinearLen;
    busEdgeDescriptor.MinimumSlope = minSlope;
    busEdgeDescriptor.MinimumDistance = minDistance;
    return busEdgeDescriptor;
  }

  /// <returns>the layer index of the given pair</returns>
  private int getLayerOfPair(BusBundle bundle, int index)
  {
    // Example: with the representative in layer 4, pair 2 lies in layer 7 when directed and in
    // layer 1 otherwise.
    int representativeLayer = hierarchicalLayoutContext_.GetNodeContext(bundle.Representative).Layer;
    if (bundle.IsDirected)
    {
      return representativeLayer + 1 + index;
    }
    return representativeLayer - 1 - index;
  }

  /// <returns>the pair index that belongs to the given layer</returns>
  private int getPairIndexOfLayer(BusBundle bundle, int layerIndex)
  {
    // Inverse of getLayerOfPair. Example: with the representative in layer 4, layer 7 gives 2 when
    // directed and layer 1 gives 2 otherwise.
    return System.Math.Abs(hierarchicalLayoutContext_.GetNodeContext(bundle.Representative).Layer
                           + (bundle.IsDirected ? 1 : -1) - layerIndex);
  }

  private int getPairIndex(Node node)
  {
    // Valid for element nodes registered in init; PairIndex holds the last pair assignment.
    return nodeToElement_[node].PairIndex;
  }

  /// <summary>
  /// Determines whether the edge is reversed, taking the reversal of bundle edges into account.
  /// </summary>
  internal static bool isReversed(HierarchicalLayoutContext hlContext, BusBundleHandler bundleHandler, Edge edge, EQJ group)
  {
    // For a bus edge group, the result is whether this handler reversed that group, overriding the
    // context flag. Example: a context flag of false for a group reversed in init gives true.
    // Other groups, or a missing handler, keep the context flag.
    bool reversed = hlContext.GetEdgeContext(edge).Reversed;
    if (bundleHandler != null && bundleHandler.isBusEdgeGroup(group)
        && bundleHandler.isReversedEdgeGroup(group) != reversed)
    {
      return !reversed;
    }

    return reversed;
  }

  internal static BusBundleHandler getFrom(LayoutGraph graph)
  {
    // Finds the handler registered in init; after RemoveBusNodes or Dispose the entry is gone.
    return graph.Context.GetData<BusBundleHandler>(StateDataKey);
  }

  private static readonly ValueDataKey<BusBundleHandler> StateDataKey = bXdP.SXW0;
  internal static readonly NodeDataKey<Node> RepresentativeDataKey = bXdP.qXWI;

  private int compareBySketchTop(BusElement first, BusElement second)
  {
    return W3.IEnumerableExtensions.Compare(getSketchTop(first.Node), getSketchTop(second.Node));
  }

  private int compareByPosition(object first, object second)
  {
    Node firstNode = ((BusElement) first).Node;
    Node secondNode = ((BusElement) second).Node;
    return W3.IEnumerableExtensions.Compare(hierarchicalLayoutContext_.GetNodeContext(firstNode).Position,
      hierarchicalLayoutContext_.GetNodeContext(secondNode).Position);
  }

  /// <summary>
  /// identifies the edges at a node that form one bundle
  /// </summary>
  private class BundleKey
  {
    internal readonly GridComponentDescriptor Descriptor;
    internal readonly bool Swap;
    internal readonly object Parent;

    internal BundleKey(GridComponentDescriptor descriptor, bool swap, object parent)
    {
      Descriptor = descriptor;
      Swap = swap;
      Parent = parent;
    }

    /// <summary>
    /// Keys are equal when swap, descriptor and parent match, with two nulls counting as equal;
    /// GetHashCode combines the same fields, so equal keys hash alike.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(this, obj))
        return true;
      if (obj == null || GetType() != obj.GetType())
        return false;
      BundleKey other = (BundleKey) obj;

      if (Swap != other.Swap)
        return false;

      if (Descriptor != null ? !Descriptor.Equals(other.Descriptor) : other.Descriptor != null)
        return false;

      if (Parent != null ? !Parent.Equals(other.Parent) : other.Parent != null) return false;

      return true;
    }

    public override int GetHashCode()
    {
      return System.HashCode.Combine(Descriptor, Swap, Parent);
    }
  }

  private sealed class BusBundle
  {
    /// <summary>
    /// One element per edge, with the far end as its node. Pairs start empty, and five before-count
    /// slots are preallocated and grown by AddPair.
    /// </summary>
    internal BusBundle(Node representative, GridComponentDescriptor descriptor, bool directed, YList<Edge> edges)
    {
      Representative = representative;
      Elements = new List<BusElement>(edges.Count);
      this.Descriptor = descriptor;
      foreach (var edge in edges)
      {
        Node opposite = edge.Opposite(representative);
        var info = new BusElement(edge, opposite);
        Elements.Add(info);
      }

      this.directed_ = directed;
      pairs_ = new List<YList<object>>(5);
      BeforeCounts = new int[5];
    }

    internal void AddPairs(int count)
    {
      for (int i = 0; i < count; i++)
      {
        AddPair();
      }
    }

    internal int Size
    {
      get { return pairs_.Count; }
    }

    internal YList<object> Pair(int index)
    {
      return pairs_[index];
    }

    /// <summary>
    /// Keeps BeforeCounts at least as long as the pair list, with five spare slots. Example: adding
    /// a sixth pair to an array of length 5 creates an array of length 11 holding the old counts.
    /// </summary>
    internal void AddPair()
    {
      int newSize = Size + 1;
      pairs_.Add(new YList<object>());
      if (BeforeCounts.Length < newSize)
      {
        int[] newArray = new int[newSize + 5];
        for (int i = 0; i < BeforeCounts.Length; i++)
        {
          newArray[i] = BeforeCounts[i];
        }

        BeforeCounts = newArray;
      }
    }

    /// <returns>the first cell after the bus and the last cell before the bus of the given pair</returns>
    internal ListCell<object>[] GetSplitCells(int index)
    {
      // Treats the first BeforeCount cells as the before-bus part. Example: five elements with
      // BeforeCount 2 give the third cell and the second cell; with BeforeCount 0 they give the
      // first cell and null; with no after-bus elements they give null and the last cell.
      ListCell<object>[] result = new ListCell<object>[2];
      YList<object> pair = Pair(index);
      var before = BeforeCount(index);
      var after = AfterCount(index);
      ListCell<object> afterCell = null;
      ListCell<object> beforeCell = null;
      if (before == 0)
      {
        afterCell = pair.FirstCell;
      }
      else if (after == 0)
      {
        beforeCell = pair.LastCell;
      }
      else
      {
        afterCell = pair.GetCell(before);
        beforeCell = afterCell.Previous;
      }

      result[0] = afterCell;
      result[1] = beforeCell;
      return result;
    }

    internal int BeforeCount(int index)
    {
      return BeforeCounts[index];
    }

    internal int AfterCount(int index)
    {
      return Pair(index).Count - BeforeCounts[index];
    }

    internal bool IsDirected
    {
      get { return directed_; }
    }

    internal readonly Node Representative;
    internal readonly GridComponentDescriptor Descriptor;

    internal readonly List<BusElement> Elements;
    /// <summary>
    /// Both set in PrepareBusInformation; SketchElements is null outside incremental mode.
    /// </summary>
    internal List<BusElement> IncrementalElements;
    internal List<BusElement> SketchElements;
    /// <summary>
    /// Set in hideBusEdges when an element had edges to outside nodes; only then does
    /// insertBusLayers check neighbor layers.
    /// </summary>
    internal bool HasExternalEdges;

    /// <summary>
    /// Group node made in init that holds the element nodes.
    /// </summary>
    internal Node BusNode;
    /// <summary>
    /// Helper nodes per pair from integrateBundle; index 0 is set only for single-pair bundles.
    /// </summary>
    internal Node[] BusPathNodes;
    private readonly bool directed_;
    /// <summary>
    /// Null when no placement data applies; insertIntoPair then balances the sides by count.
    /// </summary>
    internal IMapper<Node, bool> PlaceBeforeBus;
    private readonly List<YList<object>> pairs_;
    /// <summary>
    /// Before-bus count per pair; the array can be longer than the pair list.
    /// </summary>
    internal int[] BeforeCounts;
    /// <summary>
    /// Side capacities per pair, set in computePairs or assignPairsFromOffsets.
    /// </summary>
    internal int MaxBefore;
    internal int MaxAfter;
  }

  private sealed class BusElement
  {
    internal readonly Edge Edge;
    internal readonly Node Node;
    /// <summary>
    /// Set first from the sketch or from offsets, then updated by insertIntoPair.
    /// </summary>
    internal int PairIndex;

    internal BusElement(Edge edge, Node node)
    {
      this.Edge = edge;
      this.Node = node;
    }
  }

  /// <summary>
  /// Ends the run: the integrator is no longer found through getFrom, even when the run stopped
  /// before restructureBusInstances.
  /// </summary>
  internal void Dispose()
  {
    layoutGraph_.Context.Remove<BusBundleHandler>(StateDataKey);
  }
}
