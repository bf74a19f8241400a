/*
 * Lays out a grouped graph orthogonally on a routing grid. ApplyLayout runs o24X through the
 * configured stage stack. o24X copies edge descriptors and sorted edge labels into working maps
 * and splits each edge between a group and its own content into two edges joined by a zero-size
 * fake node. It then builds the grid and configures and runs a core layouter with a step runner, a
 * ring replacer, a penalty-ordered edge router, a compaction stage and a label embedder.
 * Afterwards it removes the fake nodes, drops collinear bends and restores or removes the context
 * data it replaced. Per-run state lives in fields set at the start of o24X and cleared at its end.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Router;

namespace W3
{
  /// <summary>
  /// Computes orthogonal layouts of grouped graphs by routing the edges on a grid.
  /// </summary>
  internal class OrthogonalGroupGridLayout : zaldaNia.Layout.ILayoutAlgorithm
  {
    private readonly LayoutStageStack stageStack = new LayoutStageStack();
    /// <summary>
    /// Used for one run only: o24X builds it when null and resets it to null at the end, so a
    /// hierarchy set through B24B applies to the next run alone.
    /// </summary>
    private GroupVisitorTree groupHierarchy;
    /// <summary>
    /// TimeSpan.MaxValue means no limit; any smaller value can switch off crossings, swappings,
    /// sketch mode and orientation in o24X.
    /// </summary>
    private TimeSpan maximumDuration = TimeSpan.MaxValue;
    /// <summary>
    /// Holds the edge chains recorded by SplitGroupEdges; k245 reads them, so it must stay alive
    /// until after k245 has run.
    /// </summary>
    private PlanarEmbeddingData grid;
    private zaldaNia.Layout.Graph.LayoutGraph currentGraph;
    /// <summary>
    /// Snapshot of the input edges taken before any split, so the step runner, ring replacer and
    /// bus assigner see only the caller's edges and not the edges through fake nodes.
    /// </summary>
    private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> originalEdges;
    private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> originalNodes;

    #region Children and Properties

    private bool coreSketchModeEnabled;
    private bool edgeSlotsEnabled;
    private bool sketchModeEnabled = true;
    private bool orientationEnabled;
    private zaldaNia.Layout.Orthogonal.OrthogonalLayoutEdgeDescriptor defaultEdgeDescriptor;
    private int minimumNodeDistance;
    private int minimumEdgeDistance = 1;
    private bool crossingsAllowed = true;
    private bool swappingsAllowed = true;

    /// <summary>
    /// Initializes an orthogonal layouter with default settings.
    /// </summary>
    public OrthogonalGroupGridLayout()
    {
      groupHierarchy = null;
      // A fresh descriptor is needed because GetEdgeDescriptor falls back to it for every edge
      // without its own, and DistributeDescriptors copies it.
      N24z(new OrthogonalLayoutEdgeDescriptor());
      w2z2(25);
      SetupChildAlgorithms();
    }

    private void SetupChildAlgorithms()
    {
      // Defaults are enabled first, and the calls below then switch off group hiding and the
      // parallel edge router and put a NestedGroupComponentLayout in as the component layout.
      LayoutStageStack children = E24E;
      children.EnableDefaults();
      k24S(false);
      E24T(false);
      // The setter uses ReplaceOrRemove on the stack, so this takes the place of the default
      // component layout instead of adding a second one.
      Q24u = new NestedGroupComponentLayout(null);
      w24Q(true);
    }

    /// <summary>
    /// Gets the container for all child algorithms of this layouter.
    /// </summary>
    [NotNull]
    public LayoutStageStack E24E
    {
      get { return stageStack; }
    }

    /// <summary>
    /// Gets the orientation stage.
    /// </summary>
    [NotNull]
    public OrientationStage H24Y
    {
      get { return E24E.Get<OrientationStage>(); }
    }

    /// <summary>
    /// Gets or sets the algorithm for placing unconnected components.
    /// </summary>
    [NotNull]
    public ComponentLayout Q24u
    {
      get { return E24E.Get<ComponentLayout>(); }
      set { E24E.ReplaceOrRemove(value); }
    }

    /// <summary>
    /// Gets the algorithm for routing self-loops.
    /// </summary>
    [NotNull]
    public SelfLoopRouter l24e
    {
      get { return E24E.Get<SelfLoopRouter>(); }
    }

    /// <summary>
    /// Gets the algorithm for routing parallel edges.
    /// </summary>
    [NotNull]
    public ParallelEdgeRouter D24x
    {
      get { return E24E.Get<ParallelEdgeRouter>(); }
    }

    /// <summary>
    /// Gets the algorithm for placing labels of edges and nodes.
    /// </summary>
    [NotNull]
    public GenericLabeling q24P
    {
      get { return E24E.Get<GenericLabeling>(); }
    }

    /// <summary>
    /// Gets the algorithm responsible for hiding and unhiding of group nodes.
    /// </summary>
    [NotNull]
    public GroupHidingStage K24r
    {
      get { return E24E.Get<GroupHidingStage>(); }
    }

    /// <summary>
    /// Gets the algorithm for the layout of subgraphs.
    /// </summary>
    [NotNull]
    public SubgraphLayoutStage u24G
    {
      get { return E24E.Get<SubgraphLayoutStage>(); }
    }

    /// <summary>
    /// Enables or disables the component layout.
    /// </summary>
    public void w24Q(bool enabled)
    {
      Q24u.Enabled = enabled;
    }

    /// <summary>
    /// Enables or disables the group hiding stage.
    /// </summary>
    public void k24S(bool enabled)
    {
      K24r.Enabled = enabled;
    }

    /// <summary>
    /// Enables or disables the orientation stage.
    /// </summary>
    public void X24j(bool enabled)
    {
      H24Y.Enabled = enabled;
    }

    /// <summary>
    /// Returns whether the parallel edge router is enabled.
    /// </summary>
    public bool h24J()
    {
      return D24x.Enabled;
    }

    /// <summary>
    /// Enables or disables the parallel edge router.
    /// </summary>
    public void E24T(bool enabled)
    {
      D24x.Enabled = enabled;
    }

    /// <summary>
    /// Enables or disables the self-loop router.
    /// </summary>
    public void S24U(bool enabled)
    {
      l24e.Enabled = enabled;
    }

    /// <summary>
    /// Enables or disables the labeling.
    /// </summary>
    public void o24H(bool enabled)
    {
      q24P.Enabled = enabled;
    }

    /// <summary>
    /// Enables or disables the subgraph layout stage.
    /// </summary>
    public void p24b(bool enabled)
    {
      u24G.Enabled = enabled;
    }

    /// <summary>
    /// Returns the maximum duration of the layout.
    /// </summary>
    public TimeSpan S249()
    {
      return maximumDuration;
    }

    /// <summary>
    /// Sets the maximum duration of the layout.
    /// </summary>
    public void v24c(TimeSpan duration)
    {
      maximumDuration = duration;
    }

    public bool M24q()
    {
      return coreSketchModeEnabled;
    }

    public void o24k(bool value)
    {
      coreSketchModeEnabled = value;
    }

    public bool p24V()
    {
      return edgeSlotsEnabled;
    }

    public void U24p(bool value)
    {
      edgeSlotsEnabled = value;
    }

    public bool y24f()
    {
      return sketchModeEnabled;
    }

    public void i240(bool value)
    {
      sketchModeEnabled = value;
    }

    public bool F24Z()
    {
      return orientationEnabled;
    }

    public void s24s(bool value)
    {
      orientationEnabled = value;
    }

    /// <summary>
    /// Sets the group hierarchy to use.
    /// </summary>
    public void B24B(GroupVisitorTree hierarchy)
    {
      groupHierarchy = hierarchy;
    }

    /// <summary>
    /// Returns the default descriptor for orthogonal edge routing.
    /// </summary>
    public OrthogonalLayoutEdgeDescriptor u244()
    {
      return defaultEdgeDescriptor;
    }

    /// <summary>
    /// Sets the default descriptor for orthogonal edge routing.
    /// </summary>
    public void N24z(OrthogonalLayoutEdgeDescriptor descriptor)
    {
      defaultEdgeDescriptor = descriptor;
    }

    /// <summary>
    /// Returns the minimum distance between two nodes.
    /// </summary>
    public int r2zW()
    {
      return minimumNodeDistance;
    }

    /// <summary>
    /// Sets the minimum distance between two nodes.
    /// </summary>
    public void w2z2(int distance)
    {
      minimumNodeDistance = distance;
    }

    /// <summary>
    /// Returns the minimum distance between edges.
    /// </summary>
    public int H2zX()
    {
      return minimumEdgeDistance;
    }

    /// <summary>
    /// Sets the minimum distance between edges.
    /// </summary>
    public void n2z5(int distance)
    {
      minimumEdgeDistance = distance;
    }

    public bool g2zL()
    {
      return crossingsAllowed;
    }

    public void H2zm(bool value)
    {
      crossingsAllowed = value;
    }

    public bool y2zE()
    {
      return swappingsAllowed;
    }

    public void r2z3(bool value)
    {
      swappingsAllowed = value;
    }

    #endregion

    #region ILayouter implementation

    /// <summary>
    /// Executes this layout algorithm for the given layout graph.
    /// </summary>
    public void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph layoutGraph)
    {
      // The stage stack and o24X are passed to LinkCoreLayouts and the returned algorithm is
      // applied, so o24X runs inside that call rather than directly.
      LayoutStageStack.LinkCoreLayouts(
        E24E.Stack, o24X)
          .ApplyLayout(layoutGraph);
    }

    /// <summary>
    /// Executes the layout algorithm.
    /// </summary>
    protected internal void o24X(zaldaNia.Layout.Graph.LayoutGraph graph)
    {
      currentGraph = graph;

      // Settings are read into locals so the time limit check below can switch them off for this
      // run without changing the stored settings.
      bool allowCrossings = g2zL();
      bool allowSwappings = y2zE();
      bool fixGroupNodes = y24f();
      bool orientLayout = F24Z();

      // Example: the default MaxValue fails the first test and keeps every setting. A limit of 5
      // seconds passes because it is not zero. A zero limit passes only when the graph has more
      // than 1000 edges, since zero is always below 10 seconds.
      if (S249() < TimeSpan.MaxValue &&
          (S249() != TimeSpan.Zero || (currentGraph.Edges.Count > 1000 &&
                                       S249() < TimeSpan.FromSeconds(10))))
      {
        // disable certain algorithms directly
        allowCrossings = false;
        allowSwappings = false;
        fixGroupNodes = false;
        orientLayout = false;
      }

      // Taken before SplitGroupEdges adds fake nodes and edges, so these lists hold only the
      // caller's items.
      originalNodes = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
      originalEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
      originalNodes.AddAll(currentGraph.Nodes);
      originalEdges.AddAll(currentGraph.Edges);

      // prepare data maps
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptors =
        currentGraph.Context.GetItemData<OrthogonalLayoutEdgeDescriptor>(bXdP.FX7d);
      // Every edge gets a copy of its descriptor, or of the default, under the same context key.
      // DistributeDescriptors then changes only these copies, and the caller's map is put back
      // after the run.
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, OrthogonalLayoutEdgeDescriptor> clonesMap =
        zaldaNia.Utils.Mappers.CreateEdgeMapper<OrthogonalLayoutEdgeDescriptor>();

      foreach (zaldaNia.Layout.Graph.Edge edge in currentGraph.Edges)
      {
        OrthogonalLayoutEdgeDescriptor descriptor = GetEdgeDescriptor(edge, edgeDescriptors);
        if (descriptor != null)
        {
          clonesMap[edge] = descriptor.CreateCopy();
        }
      }
      currentGraph.Context.AddItemData(bXdP.FX7d, clonesMap);

      // Labels of each edge are stable-sorted by r54F rank. Labels that allow the source port but
      // not the center come first, center labels next, and the rest last. For example, input
      // [center, target-only, source-only] becomes [source-only, center, target-only]. Labels with
      // the same rank keep their input order.
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, List<EQJ>> labelMap = currentGraph.CreateEdgeDataMap<List<EQJ>>();
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, EQJ[]> inputLabelMap =
        currentGraph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
      EdgeLabelPlacementAdjuster hider = null;
      if (inputLabelMap != null)
      {
        // The adjuster is set up only when input label data exists, and it is called again on the
        // graph once the run has finished.
        hider = new DefaultEdgeLabelPlacementAdjuster();
        hider.xOf(currentGraph);
        foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
        {
          EQJ[] labels = inputLabelMap[edge];
          if (labels != null)
          {
            var labelList = new List<EQJ>(labels);
            ListHelpers.StableSort(labelList, new r54F());
            labelMap[edge] = labelList;
          }
        }
      }

      if (groupHierarchy == null)
        groupHierarchy = Lgd1.Agdl(currentGraph);

      // adjust group node size to comply with the minimum group node size given
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.SizeD?> minimumNodeSizes =
        currentGraph.Context.GetItemData<zaldaNia.Geometry.SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
      // Each group node is grown to the minimum size in each dimension and never shrunk. For
      // example, a 40 by 100 node with a minimum of 60 by 80 becomes 60 by 100.
      if (minimumNodeSizes != null)
      {
        foreach (zaldaNia.Layout.Graph.Node node in currentGraph.Nodes)
        {
          VisitorNode part = groupHierarchy.tgdL(node);
          if (part != null && part.nNDE() && currentGraph.IsGroupNode(node))
          {
            zaldaNia.Geometry.SizeD? minSize = minimumNodeSizes[node];
            if (minSize != null)
            {
              zaldaNia.Geometry.SizeD nodeSize = new zaldaNia.Geometry.SizeD(node.Layout.Width, node.Layout.Height);
              double finalHeight = System.Math.Max(nodeSize.Height, minSize.Value.Height);
              node.Layout.SetSize(System.Math.Max(nodeSize.Width, minSize.Value.Width), finalHeight);
            }
          }
        }
      }

      grid = new PlanarEmbeddingData(currentGraph, groupHierarchy);
      // Runs before SplitGroupEdges, so only edges present at this point are marked fixed and the
      // edges created by the split are not.
      foreach (zaldaNia.Layout.Graph.Edge edge in grid.GetGraph().Edges)
      {
        grid.MarkFixed(edge);
      }

      // split edges between a group node and its content
      SplitGroupEdges(labelMap, clonesMap);
      // Runs after the split, so edges through fake nodes can be among those marked inserted.
      foreach (zaldaNia.Layout.Graph.Edge edge in GroupwiseBundleFinder.NgWr(grid.GetGraph(), grid.GetHierarchy()))
      {
        grid.MarkInserted(edge);
      }

      vg2I.Ig2Z(grid, labelMap, clonesMap);

      // The bus assigner exists only when edge slots are enabled; otherwise null is passed to the
      // core layouter, the step runner, the compaction stage and the label embedder.
      BusComponentAssigner edgeSlotPartitioning =
        p24V() ? new BusComponentAssigner() : null;
      if (edgeSlotPartitioning != null)
      {
        edgeSlotPartitioning.x2FT(clonesMap);
        // The assigner gets the descriptor copies and a set of the original edges, so edges
        // created by the split are not in that set.
        edgeSlotPartitioning.r2pk(currentGraph, new HashSet<zaldaNia.Layout.Graph.Edge>(originalEdges));
      }

      // All parts and settings must be handed over before ApplyLayout at the end of this block,
      // because the core layouter is configured only through these calls.
      O2Id coreLayouter = new O2Id();
      coreLayouter.V2ZV(edgeSlotPartitioning);
      coreLayouter.O2ZL(r2zW());
      coreLayouter.n2Iz(u244());
      coreLayouter.p2Ia(false);
      coreLayouter.J2ZE(M24q());

      coreLayouter.y2Z5(grid);
      coreLayouter.L2IC(S249());

      OrthogonalLayoutStepRunner sizeAligner = new OrthogonalLayoutStepRunner(grid, originalEdges);
      sizeAligner.MgW0(H2zX());
      sizeAligner.Ag22(edgeSlotPartitioning);
      // The locals are used here, so a time limit that switched them off takes effect even if the
      // stored settings are true.
      sizeAligner.UgWz(allowSwappings);
      sizeAligner.RgW6(allowCrossings);
      coreLayouter.e2Zr(sizeAligner);

      coreLayouter.J2Ic(false);

      GroupNodeRingReplacer stubbingEmbedder = new GroupNodeRingReplacer(grid, originalEdges);
      coreLayouter.U2ZJ(stubbingEmbedder);

      PenaltyOrderedEdgeRouter edgeRouter = new PenaltyOrderedEdgeRouter();
      edgeRouter.G2au(orientLayout);
      edgeRouter.INSs(fixGroupNodes);
      edgeRouter.T2Cz(groupHierarchy);
      edgeRouter.g2CB(grid);
      coreLayouter.u2ZQ(edgeRouter);

      GroupInsetCompactionStage boundingEdges = new GroupInsetCompactionStage();
      boundingEdges.w2Kd(edgeSlotPartitioning);
      // This constant is registered only for the run and removed from the context after the
      // cleanup below.
      currentGraph.Context.AddItemConstantData(OrthogonalCompactionStage.B2KM, 5);
      // The value passed depends on sketch mode as possibly switched off by the time limit: 2 when
      // it stays on and 3 otherwise.
      boundingEdges.K2KA(fixGroupNodes ? 2 : 3);
      coreLayouter.X2ZD(boundingEdges);

      // Each flag is true only when the caller supplied node or edge label data under the
      // translator keys.
      coreLayouter.N2Z8(currentGraph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey) != null);
      coreLayouter.d2ZR(currentGraph.Context.GetItemData<EQJ[]>(
                          LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey) != null);

      Xg2v edgeLabelEmbedder = new Xg2v(labelMap);
      coreLayouter.P2ZU(edgeLabelEmbedder);

      if (edgeSlotPartitioning != null)
      {
        edgeLabelEmbedder.O2V5(edgeSlotPartitioning.w2Fi());
      }

      coreLayouter.H2ZK(null);
      coreLayouter.e2Z9(null);
      coreLayouter.c2Zq(null);

      coreLayouter.c2Z1(true);
      coreLayouter.K2Iq(false);

      coreLayouter.ApplyLayout(currentGraph);

      // Must run before DisposeDataMaps, because k245 finds the fake nodes through the edge chains
      // stored in the grid.
      k245();

      grid.DisposeDataMaps();
      new RemoveCollinearBendsStage().ApplyLayout(currentGraph);

      // The caller's descriptor map goes back under its key, or the key is removed when there was
      // none, so the copies made above never leak out of the run.
      if (edgeDescriptors != null)
      {
        currentGraph.Context.AddItemData(bXdP.FX7d, edgeDescriptors);
      }
      else
      {
        currentGraph.Context.Remove(bXdP.FX7d);
      }
      currentGraph.Context.Remove(OrthogonalCompactionStage.B2KM);

      // The working label map is disposed only when no input label data was present.
      if (inputLabelMap == null)
      {
        currentGraph.DisposeDataMap(labelMap);
      }

      if (hider != null)
      {
        hider.qO0(currentGraph);
      }

      if (edgeSlotPartitioning != null)
      {
        edgeSlotPartitioning.A2ph(currentGraph);
        edgeSlotPartitioning.f2FO(currentGraph);
      }


      // Per-run state is cleared so the next call builds a new grid and hierarchy and holds no
      // references to this graph.
      groupHierarchy = null;
      grid = null;
      currentGraph = null;
      originalEdges = null;
      originalNodes = null;
    }

    /// <summary>
    /// Removes the dummy nodes that were inserted when splitting edges.
    /// </summary>
    internal void k245()
    {
      // For each edge still in the graph that has a recorded chain, the target of the chain's
      // first edge is removed. SplitGroupEdges creates that node as the fake node between the two
      // pieces.
      foreach (zaldaNia.Layout.Graph.Edge edge in currentGraph.Edges)
      {
        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> chain = grid.GetEdgeChain(edge);
        if (chain != null)
        {
          currentGraph.Remove(chain.First.Target);
        }
      }
    }

    /// <summary>
    /// Splits each edge whose source or target part is the common ancestor of both end parts
    /// into two edges joined by a dummy node.
    /// </summary>
    private void SplitGroupEdges(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, List<EQJ>> edgeLabels,
                            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptors)
    {
      // The loop walks the edges backward from the last one.
      zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = currentGraph.Create_Edge_Cursor();
      cursor.ToLast();
      while (cursor.Ok)
      {
        zaldaNia.Layout.Graph.Edge edge = cursor.Current;

        // Self-loops are never split.
        if (edge.Source != edge.Target)
        {
          GraphVisitorNode sourcePart = groupHierarchy.tgdL(edge.Source);
          GraphVisitorNode targetPart = groupHierarchy.tgdL(edge.Target);
          // The edge is split only when one end's part is the common ancestor of both parts,
          // meaning one end is the group that contains the other end.
          GraphVisitorNode groupPart = (GraphVisitorNode)VisitorTreeUtil.Jgdn(sourcePart, targetPart);

          if (groupPart == sourcePart)
          {
            // create a fake node
            GraphVisitorNode papaPart = (GraphVisitorNode)sourcePart.JNDm();
            zaldaNia.Layout.Graph.Node fakeNode = currentGraph.CreateNode(null, null);
            fakeNode.Layout.SetSize(0, 0);

            // The fake node gets its own part under the JNDm part of the group end, so the
            // hierarchy knows it before the grid is routed.
            GraphVisitorNode groupPart2 = groupHierarchy.Igdg(papaPart, fakeNode);
            papaPart.vgdt(groupPart2);

            zaldaNia.Layout.Graph.Edge newSourceEdge = currentGraph.CreateEdge(edge.Source, fakeNode);
            zaldaNia.Layout.Graph.Edge newTargetEdge = currentGraph.CreateEdge(fakeNode, edge.Target);
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> newEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            newEdges.AddLast(newSourceEdge);
            newEdges.AddLast(newTargetEdge);

            DistributeLabels(edge, newEdges, edgeLabels, false);
            DistributeDescriptors(edge, newEdges, edgeDescriptors);

            // The original edge is recorded with its two pieces and then removed from the graph.
            // The chain is what EdgePathRestorer and k245 use later.
            grid.SetEdgeChain(edge, newEdges);
            currentGraph.Remove(edge);
          }
          else if (groupPart == targetPart)
          {
            // create a fake node
            GraphVisitorNode papaPart = (GraphVisitorNode)targetPart.JNDm();
            zaldaNia.Layout.Graph.Node fakeNode = currentGraph.CreateNode(0, 0);

            GraphVisitorNode groupPart2 = groupHierarchy.Igdg(papaPart, fakeNode);
            papaPart.vgdt(groupPart2);

            zaldaNia.Layout.Graph.Edge newSourceEdge = currentGraph.CreateEdge(edge.Source, fakeNode);
            zaldaNia.Layout.Graph.Edge newTargetEdge = currentGraph.CreateEdge(fakeNode, edge.Target);
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> newEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            newEdges.AddLast(newSourceEdge);
            newEdges.AddLast(newTargetEdge);

            DistributeLabels(edge, newEdges, edgeLabels, false);
            DistributeDescriptors(edge, newEdges, edgeDescriptors);

            grid.SetEdgeChain(edge, newEdges);
            currentGraph.Remove(edge);
          }
        }

        cursor.Previous();
      }
    }

    /// <summary>
    /// Distributes the edge labels for a split edge
    /// </summary>
    private void DistributeLabels(zaldaNia.Layout.Graph.Edge edgeToSplit,
                            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> newEdges,
                            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, List<EQJ>> labelMap,
                            bool swap)
    {
      // A missing or empty label list returns without writing entries for the new edges.
      List<EQJ> labels = labelMap[edgeToSplit];
      if (labels == null || CollectionOps.IsNullOrEmpty(labels))
      {
        return;
      }

      var list1 = new List<EQJ>();
      var list2 = new List<EQJ>();

      foreach (EQJ edgeLabel in labels)
      {
        EdgeLabelPreferredPlacement pp = edgeLabel.pQF;

        // Both calls in this class pass false. Then labels allowing the source port or the center
        // go to the first piece, and target-only labels go to the last piece.
        if (swap)
        {
          if (pp.AllowsCenter() || pp.AllowsTargetPort())
            list2.Add(edgeLabel);
          else
            list1.Add(edgeLabel);
        }
        else
        {
          if (pp.AllowsSourcePort() || pp.AllowsCenter())
            list1.Add(edgeLabel);
          else
            list2.Add(edgeLabel);
        }
      }
      labelMap[newEdges.First] = list1;
      labelMap[newEdges.Last] = list2;
    }

    private OrthogonalLayoutEdgeDescriptor GetEdgeDescriptor(zaldaNia.Layout.Graph.Edge edge,
                                                                   zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptors)
    {
      // Falls back to the default descriptor when there is no map or no entry for the edge. In
      // that case every edge shares the same default instance.
      if (edgeDescriptors != null && edgeDescriptors[edge] != null)
      {
        return edgeDescriptors[edge];
      }
      return u244();
    }

    private void DistributeDescriptors(zaldaNia.Layout.Graph.Edge originalEdge, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> newEdges,
                            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptors)
    {
      // Nothing is done when the split edge has no descriptor.
      OrthogonalLayoutEdgeDescriptor mainDescriptor = edgeDescriptors[originalEdge];
      if (mainDescriptor != null)
      {
        int index = 0;
        foreach (zaldaNia.Layout.Graph.Edge edge in newEdges)
        {
          var descriptor = edgeDescriptors[edge];
          if (descriptor != null)
          {
            // Existing descriptors on a piece only ever have their minimum lengths raised to the
            // original edge's values, never lowered.
            double minimumDistantLengthAlongLeft =
              System.Math.Max(descriptor.MinimumSegmentLength, mainDescriptor.MinimumSegmentLength);
            descriptor.MinimumSegmentLength = minimumDistantLengthAlongLeft;
            if (index == 0)
            {
              double minimumDistantLengthFirst =
                System.Math.Max(descriptor.MinimumFirstSegmentLength, mainDescriptor.MinimumFirstSegmentLength);
              descriptor.MinimumFirstSegmentLength = minimumDistantLengthFirst;
            }
            if (index == newEdges.Count - 1)
            {
              double minimumDistantLengthLast =
                System.Math.Max(descriptor.MinimumLastSegmentLength, mainDescriptor.MinimumLastSegmentLength);
              descriptor.MinimumLastSegmentLength = minimumDistantLengthLast;
            }
          }
          else
          {
            // New copies keep the first-segment minimum only on the first piece and the
            // last-segment minimum only on the last piece. For example, with first 10 and last 20
            // over two pieces: piece 0 gets first 10 and last 0, and piece 1 gets first 0 and last
            // 20.
            descriptor = mainDescriptor.CreateCopy();
            if (index > 0)
            {
              descriptor.MinimumFirstSegmentLength = 0;
            }
            if (index < newEdges.Count - 1)
            {
              descriptor.MinimumLastSegmentLength = 0;
            }
            edgeDescriptors[edge] = descriptor;
          }
          index++;
        }
      }
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Orders labels by rank in ascending order and returns 0 for equal ranks, so StableSort keeps
    /// the input order within a rank.
    /// </summary>
    internal sealed class r54F : System.Collections.Generic.IComparer<EQJ>
    {
      public int Compare(EQJ label1, EQJ label2)
      {
        EdgeLabelPreferredPlacement placement1 = label1.pQF;
        EdgeLabelPreferredPlacement placement2 = label2.pQF;

        int p1 = GetRank(placement1);
        int p2 = GetRank(placement2);

        if (p1 < p2)
          return -1;

        if (p1 > p2)
          return 1;

        return 0;
      }

      /// <summary>
      /// Center allowed gives 1. Neither source port nor center gives 2. Source port without center
      /// gives 0.
      /// </summary>
      private int GetRank(EdgeLabelPreferredPlacement placement)
      {
        if (placement.AllowsCenter())
          return 1;
        if (!placement.AllowsSourcePort() && !placement.AllowsCenter())
          return 2;
        else
          return 0;
      }
    }

    #endregion
  }
}
