using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// This class is responsible for building a layout scheme for a given input graph by applying a layout algorithm
  /// to each of its connected components respectively, as well as defining the arrangement for these parts.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The <see cref="ComponentLayout"/> separately examines each connected component of a given input
  /// <see cref="LayoutGraph"/>. The actual node positions and edge routes of each component are then determined by a
  /// dedicated layout algorithm which can be specified via the <see cref="LayoutStageBase.CoreLayout"/> property.
  /// If the <see cref="ComponentLayoutDataKey"/> is registered, its mapper may return a custom algorithm for the
  /// components whose nodes are mapped to that algorithm.
  /// </para>
  /// <para>
  /// After the components have been laid out, they are arranged according to the <see cref="Style"/> setting.
  /// </para>
  /// </remarks>
  /// <see cref="ComponentLayout.GridSpacing"/>
  /// <see cref="LayoutStageBase.CoreLayout"/>
  /// <see cref="ComponentLayout.FromSketchMode"/>
  /// <see cref="ComponentLayout.Style"/>
  public class ComponentLayout : LayoutStageBase
  {
    //////////////////////////////////
    // Component arrangement data
    /////////////////////////////////
    //definition of preferred width and height for the algorithm
    double prefWidth = 400;
    double prefHeight = 400;

    double componentSpacing = 45;
    private double gridSpacing;
    //consideration of grouping in component layout
    private bool cgrouping = true;
    private ComponentArrangementStyle arrangementStyle = ComponentArrangementStyle.Rows;
    private bool fromSketchMode;

    //determines whether node labels should be interpreted as geometric objects in the layout process or not
    private BasicNodeLabelPlacement nodelabelPlacement = BasicNodeLabelPlacement.Consider;
    //determines whether edge labels should be interpreted as geometric objects in the layout process or not
    private BasicEdgeLabelPlacement edgelabelPlacement = BasicEdgeLabelPlacement.Consider;

    // marker for a node without category or for components with mixed categories
    private static readonly Object ColorNotFound = new Object();

    /// <summary>
    /// Creates a new instance of <see cref="ComponentLayout"/>.
    /// </summary>
    /// <param name="coreLayout">
    /// The layout algorithm that is in charge of laying out individual connected components of the input graph.
    /// </param>
    public ComponentLayout([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
    {
      // This sets the same 400 × 400 that the field initializers already hold; a non-positive size
      // cannot be assigned through this setter.
      PreferredSize = new SizeD(400, 400);
    }

    /// <summary>
    /// Gets/sets the preferred size to use for arranging the components.
    /// </summary>
    /// <remarks>
    /// The value is used by the row based arrangement styles and by the packed arrangement styles.
    /// </remarks>
    public SizeD PreferredSize
    {
      get { return new SizeD(prefWidth, prefHeight); }
      set
      {
        // Both sides must be positive, because the row arrangements divide width by height. Zero
        // or negative values are rejected, and the old size stays.
        if (value.Width > 0 && value.Height > 0)
        {
          prefWidth = value.Width;
          prefHeight = value.Height;
        }
        else
        {
          throw new ArgumentException("Width (" + value.Width + ") and height (" + value.Height +
                                      ") must be greater than 0.");
        }
      }
    }

    /// <summary>
    /// Gets/sets the layout algorithm to use for routing inter-component edges.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If set to <see langword="null"/> no algorithm will be used to route the inter-component edges.
    /// Instead the paths of these edges will simply be reset.
    /// </para>
    /// </remarks>
    [CanBeNull]
    public ILayoutAlgorithm InterEdgeRouter { get; set; }

    /// <summary>
    /// Finds the connected components of the <paramref name="graph"/>.
    /// </summary>
    /// <param name="graph">
    /// The graph to inspect.
    /// </param>
    /// <param name="compNumber">
    /// A mapper that is filled with the component index of each node of the given graph.
    /// </param>
    /// <returns>
    /// The number of connected components found.
    /// </returns>
    protected internal virtual int FindGraphComponents([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> compNumber)
    {
      var compIdMapper = graph.Context.GetItemData(ComponentIdDataKey);
      if (compIdMapper != null)
      {
        var groups = new List<IComparable>();
        var ungroupedNodes = new List<Node>();
        var groupedNodes = new Dictionary<IComparable, IList<Node>>();
        foreach (Node node in graph.Nodes)
        {
          var groupId = compIdMapper[node];
          IList<Node> l;
          if (groupId == null)
          {
            l = ungroupedNodes;
          }
          else
          {
            groupedNodes.TryGetValue(groupId, out l);
          }
          // This branch runs only for the first node of a new id. For ungrouped nodes l is never
          // null, so the null key is never added to the dictionary.
          if (l == null)
          {
            l = new List<Node>();
            groupedNodes[groupId] = l;
            groups.Add(groupId);
          }
          l.Add(node);
        }
        // Without ungrouped nodes, the ids alone define the components, and connectivity is
        // ignored completely. Nodes that share an id form one component even if no edge joins
        // them.
        if (ungroupedNodes.Count == 0)
        {
          // Zero or one distinct id means the whole graph is a single component. The early return
          // avoids sorting the ids.
          if (groupedNodes.Count < 2)
          {
            // all nodes belong to a single component
            foreach (Node n in graph.Nodes)
            {
              compNumber[n] = 0;
            }
            return 1;
          }

          // sort ids
          groups.Sort();
          for (int i = 0; i < groups.Count; ++i)
          {
            foreach (Node node in groupedNodes[groups[i]])
              compNumber[node] = i;
          }
          return groups.Count;
        }
        else
        {
          if (groupedNodes.Count == 0)
          {
            return GetConnectedComponentsCount(graph, compNumber);
          }

          // take into account that some components may be formed by some groups only
          int n = GetConnectedComponentsCount(graph, compNumber);
          // possibly nodes that have not been assigned to groups were considered for
          // forming new components although the corresponding group of the other nodes
          // should have been treated as a unit and should not have been broken up
          var ints = new int[n];
          for (int i = 0; i < ints.Length; i++)
          {
            ints[i] = -1;
          }
          // Each connected component that contains a node of group ii is labelled with ii. If one
          // connected component holds nodes of several groups, the group sorted last wins, because
          // later iterations overwrite earlier ones.
          for (int ii = 0; ii < groups.Count; ++ii)
          {
            foreach (Node node in groupedNodes[groups[ii]])
              ints[compNumber[node]] = ii;
          }
          // Components claimed by no group are numbered after the groups. For example, with 3
          // groups and connected components [g0, none, g2, none], the result is [0, 3, 2, 4] and m
          // ends at 5.
          int m = groups.Count;
          for (int i = 0; i < ints.Length; i++)
          {
            if (ints[i] < 0)
            {
              ints[i] = m++;
            }
          }
          // Ungrouped nodes are relabelled through the table. This must happen while compNumber
          // still holds the raw connected-component indices, that is, before the loop below
          // overwrites the grouped nodes.
          foreach (Node node in ungroupedNodes)
          {
            compNumber[node] = ints[compNumber[node]];
          }
          // change order of groups to typical order from above
          for (int i = 0; i < groups.Count; ++i)
          {
            foreach (Node node in groupedNodes[groups[i]])
              compNumber[node] = i;
          }
          // m counts every group plus every connected component left unclaimed, so component
          // indices range from 0 to m - 1.
          return m;
        }
      }
      else
      {
        return GetConnectedComponentsCount(graph, compNumber);
      }
    }

    // computes the number of components and stores the component index of each node in parameter compNumber
    private int GetConnectedComponentsCount(LayoutGraph graph, IMapper<Node, int> compNumber)
    {
      // Without grouping, or with no group nodes present, plain connectivity is enough and no
      // temporary edges are needed.
      if (!ConsiderGrouping || !LayoutGraphHelper.IsGrouped(graph))
        return W3.GraphConnectivity.FindConnectedComponents(graph, compNumber).Length;

      // When grouping is considered, each child gets a temporary edge to its parent. This puts a
      // group node and its content into the same connected component. All temporary edges are
      // removed again before returning, so the caller sees the graph unchanged.
      YList<Edge> temporaryEdges = new YList<Edge>();
      foreach (Node node in graph.Nodes)
      {
        Node parent = graph.GetParent(node);
        if (parent != null)
          temporaryEdges.Push(graph.CreateEdge(node, parent, null, RelativePosition.After, null, RelativePosition.After));
      }
      YList<Node>[] connectedComponents = W3.GraphConnectivity.FindConnectedComponents(graph, compNumber);
      while (temporaryEdges.Count > 0)
      {
        graph.Remove(temporaryEdges.Pop());
      }
      return connectedComponents.Length;
    }

    /// <summary>
    /// Determines the connected components of the given graph and applies the core layout algorithm to each of them.
    /// </summary>
    /// <param name="graph">The graph for which a layout shall be determined.</param>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      if (graph.IsEmpty)
        return;

      var graphLayoutSchemeData = graph.Context.GetItemData(ComponentLayoutDataKey);
      RestoreToken graphLayoutSchemeDataReset = null;
      // While a per-component algorithm runs, the mapper is hidden, and a null layer is pushed. A
      // nested ComponentLayout inside that algorithm therefore does not see the mapper and apply
      // itself again. PopLayer and Restore in the finally block must mirror these two steps in
      // reverse order.
      if (graphLayoutSchemeData != null)
      {
        // prevent confusion about the algorithm to apply
        graphLayoutSchemeDataReset = graph.Context.HideItemData(ComponentLayoutDataKey);
        // prevent recursion of the overridden coreLayout for subgraphs
        graph.Context.PushLayer(null);
      }
      LayoutGraph currentGraph = graph;
      var compNumber = currentGraph.CreateNodeDataMap<int>();
      try
      {
        var hider = new LayoutGraphHider(currentGraph);
        IMapper<Node, IComparable> compIdMapper = graph.Context.GetItemData(ComponentIdDataKey);
        if (compIdMapper != null)
        {
          HideCrossGroupEdges(hider, currentGraph, compIdMapper);
        }
        int numCCs = FindGraphComponents(currentGraph, compNumber);
        if (compIdMapper != null)
        {
          HideInterComponentEdges(hider, currentGraph, compNumber);
        }
        IMapper<Node, bool> modifiedSet = graph.Context.GetItemData(AffectedComponentsDataKey);

        // perform a per-component layout
        SubgraphComponent[] ccs = new SubgraphComponent[numCCs];
        for (int i = 0; i < numCCs; i++)
        {
          ccs[i] = new SubgraphComponent
                    {
                      //consider only components "containing" at least one "modified" node (or all components, if we don't know)
                      modificationFlag = modifiedSet == null
                    };
        }

        LayoutAbortController abortController = graph.Context.LayoutAbortController;

        //test all edges ...
        foreach (Edge edge in currentGraph.Edges)
        {
          ccs[compNumber[edge.Source]].edges.Add(edge);
          //remove all edges if there is more than a single component
          if (numCCs > 1)
            currentGraph.Remove(edge);
        }

        //... and all nodes
        foreach (Node node in currentGraph.Nodes)
        {
          //determine whether a component contains a modified node
          if (modifiedSet != null && modifiedSet[node])
          {
            ccs[compNumber[node]].modificationFlag = true;
          }
          ccs[compNumber[node]].nodes.Add(node);

          //remove all nodes if there is more than a single component
          if (numCCs > 1)
            currentGraph.Remove(node);
        }

        // Time shares are computed only when the abort controller has a finite deadline.
        // TimeSpan.MaxValue stands for no limit.
        bool aggregateTimerShares = (abortController.timeToStopTime() != TimeSpan.MaxValue);

        DictionaryMapper<SubgraphComponent, double> timeSharesNew = aggregateTimerShares ? GetTimerSharePerComponent(ccs) : null;

        //layout each subgraph separately
        foreach (SubgraphComponent scc in ccs)
        {
          //terminate if necessary
          abortController.checkAbortTime();
          //don't exceed deadline defined by time shares
          W3.RestoreTokenCore scopedTimeConstraint = new W3.RestoreTokenCore();
          if (aggregateTimerShares)
          {
            TimeSpan remainingTime = abortController.timeToStopTime();
            // Each component gets the fraction timeSharesNew[scc] of the time that is still left,
            // not of the original budget. Time a component leaves unused therefore stays available
            // to the following components.
            TimeSpan currentTimeSlot =
              TimeSpan.FromMilliseconds(Math.Floor(remainingTime.TotalMilliseconds * timeSharesNew[scc]));
            //ensure a maximum time constraint, which is less than or equal to, remainingTime
            scopedTimeConstraint.AddAction(abortController.registerStopTime(currentTimeSlot));
          }

          //compute the center of the component before the layout
          scc.originalCenter.X = 0;
          scc.originalCenter.Y = 0;

          //restore edges and nodes and evaluate offset
          foreach (Node node in scc.nodes)
          {
            scc.originalCenter.X += node.Layout.CenterX;
            scc.originalCenter.Y += node.Layout.CenterY;
            if (numCCs > 1)
              currentGraph.Reinsert(node);
          }
          scc.originalCenter.X /= scc.nodes.Count;
          scc.originalCenter.Y /= scc.nodes.Count;

          if (numCCs > 1)
          {
            foreach (Edge edge in scc.edges)
            {
              currentGraph.Reinsert(edge);
            }
          }

          // Components without a modified node keep their current geometry. Their bounds and
          // centers are still measured, because the arrangement step needs them.
          if (scc.modificationFlag)
          {
            ILayoutAlgorithm subgraphCoreLayout = GetSubGraphCoreLayout(currentGraph, graphLayoutSchemeData);
            if (subgraphCoreLayout != null)
            {
              // do core layout step
              subgraphCoreLayout.ApplyLayout(currentGraph);
            }
            // move the center of the first node to the origin
            if (CenterNodesAtOrigin())
            {
              Node first = currentGraph.Nodes.FirstOrDefault();
              PointD center = first.Layout.Center;
              W3.LayoutGraphUtil.MoveNodes(currentGraph, currentGraph.Nodes, -center.X, -center.Y);
            }
          }

          // retain component bounds
          RectD localBounds = CalculateComponentBounds(currentGraph);

          //this is the minimum area the algorithm considers for the actual node arrangement
          SizeD size = GetComponentSize(localBounds);

          scc.initialBounds = localBounds;
          scc.extendedBounds.SetShape(localBounds.GetTopLeft(), size);

          // After measuring, the component is taken out again, so the next component is laid out
          // in isolation.
          if (numCCs > 1)
          {
            foreach (Edge edge in scc.edges)
            {
              currentGraph.Remove(edge);
            }
          }
          // The layout center is accumulated into a field that starts at zero. This is correct
          // only because every SubgraphComponent is fresh for each run.
          foreach (Node node in scc.nodes)
          {
            scc.layoutCenter.X += node.Layout.CenterX;
            scc.layoutCenter.Y += node.Layout.CenterY;
            if (numCCs > 1)
              currentGraph.Remove(node);
          }
          scc.layoutCenter.X /= scc.nodes.Count;
          scc.layoutCenter.Y /= scc.nodes.Count;

          scopedTimeConstraint.Restore();
        }

        //add nodes and edges to the subgraphs again
        if (numCCs > 1)
        {
          for (int i = 0; i < numCCs; i++)
          {
            foreach (Node node in ccs[i].nodes)
              currentGraph.Reinsert(node);
            foreach (Edge edge in ccs[i].edges)
              currentGraph.Reinsert(edge);
          }
        }


        //arrange the components
        if (Style != ComponentArrangementStyle.None)
          ArrangeComponents(currentGraph, ccs);

        // Inter-component edges are unhidden only after the arrangement. This way the components
        // are placed first, and the edges between them are routed or reset afterwards.
        if (compIdMapper != null)
        {
          Edge[] edges = hider.HiddenEdges.ToArray();
          hider.UnhideAll();
          RouteInterEdges(currentGraph, edges);
        }
      }
      finally
      {
        // The finally block always disposes the node map. It also undoes the layer push and the
        // key hiding, even when the layout is aborted or throws.
        currentGraph.DisposeDataMap(compNumber);

        if (graphLayoutSchemeDataReset != null)
        {
          graph.Context.PopLayer();
          graphLayoutSchemeDataReset.Restore();
        }
      }
    }

    private bool CenterNodesAtOrigin()
    {
      return !FromSketchMode && (Style == ComponentArrangementStyle.PackedRectangle || Style == ComponentArrangementStyle.PackedCompactRectangle || Style == ComponentArrangementStyle.PackedCircle || Style == ComponentArrangementStyle.PackedCompactCircle);
    }

    // distributes the available time among the components according to their estimated effort
    private static DictionaryMapper<SubgraphComponent, double> GetTimerSharePerComponent(SubgraphComponent[] ccs)
    {
      int summedWeights = 0;
      DictionaryMapper<SubgraphComponent, double> timeSharesNew = new DictionaryMapper<SubgraphComponent, double>(0);
      foreach (SubgraphComponent c in ccs)
      {
        //linear model using quadratic estimate of timer dependence O(edges^2) for layout algorithms
        int weight = c.nodes.Count + c.edges.Count * c.edges.Count;
        timeSharesNew[c] = weight;
        summedWeights += weight;
      }
      foreach (SubgraphComponent c in ccs)
      {
        // The shares of all components add up to 1. If every component has no nodes and no edges,
        // the sum is 0 and the division produces NaN.
        timeSharesNew[c] /= summedWeights;
      }

      return timeSharesNew;
    }

    /// <summary>
    /// Retrieves the <see cref="ILayoutAlgorithm"/> for a connected component.
    /// </summary>
    /// <remarks>
    /// If any node of the component is mapped to a non <see langword="null" /> value, the value of the first
    /// such node is used instead of <see cref="LayoutStageBase.CoreLayout"/>.
    /// </remarks>
    [CanBeNull]
    private ILayoutAlgorithm GetSubGraphCoreLayout([NotNull] LayoutGraph componentGraph, [CanBeNull] IMapper<Node, ILayoutAlgorithm> componentLayoutMap)
    {
      if (componentLayoutMap != null)
      {
        foreach (Node node in componentGraph.Nodes)
        {
          ILayoutAlgorithm layout = componentLayoutMap[node];
          if (layout != null)
          {
            return layout;
          }
        }
      }
      return CoreLayout;
    }

    /// <summary>
    /// Routes the inter-component edges.
    /// </summary>
    /// <remarks>
    /// The default behavior is to check whether <see cref="InterEdgeRouter"/> is <see langword="null"/>. In that case
    /// the paths of the inter-component edges will be reset. Otherwise the <see cref="InterEdgeRouter"/>
    /// will be invoked limiting the routed edges with a mapper added to the
    /// data of the graph under the key <see cref="LayoutKeys.RouteEdgesDataKey"/>.
    /// </remarks>
    /// <param name="graph">The graph (including the inter-component edges). Placements of components have been determined.</param>
    /// <param name="interEdges">The inter-component edges.</param>
    /// <see cref="LayoutKeys.RouteEdgesDataKey"/>
    protected virtual void RouteInterEdges([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Edge> interEdges)
    {
      ILayoutAlgorithm interEdgeRouter = InterEdgeRouter;
      if (interEdgeRouter == null)
      {
        foreach (Edge edge in interEdges)
        {
          // Without a router, inter-component edges lose their bends. The ends are reset as well,
          // since true is passed.
          edge.ResetPath(true);
        }
      }
      else
      {
        HashSet<Edge> edges = new HashSet<Edge>(interEdges);
        // The router sees the whole graph, but the proxy marks only the inter-component edges as
        // ones to route. The proxy is removed again when the using block ends.
        using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, new DataGetter<Edge, bool>(edges.Contains)))
        {
          interEdgeRouter.ApplyLayout(graph);
        }
      }
    }

    // retrieves the single value of the mapped nodes in the list
    static internal Object GetCommonNodeCategory(List<Node> nodes, IMapper<Node, Object> nodeTypeMap)
    {
      if (nodeTypeMap == null) return null;
      // The first node's category serves as the reference. A component counts as one category only
      // if every node maps to that same non-null value.
      Object coll = GetNodeCategory(nodes.FirstOrDefault(), nodeTypeMap);
      if (coll.Equals(ColorNotFound))
        return ColorNotFound;
      foreach (Node node in nodes)
      {
        if (!coll.Equals(GetNodeCategory(node, nodeTypeMap)))
          return ColorNotFound;
      }
      return coll;
    }

    // returns the category of a node or if no category is found a default object
    static Object GetNodeCategory(Node node, IMapper<Node, Object> nodeTypeMap)
    {
      Object nodeStyle = nodeTypeMap[node];
      if (nodeStyle == null)
      {
        return ColorNotFound;
      }
      return nodeStyle;
    }

    /// <summary>
    /// Retrieves the outer bounds of a generated component.
    /// </summary>
    /// <param name="graph">The graph to examine.</param>
    /// <returns>
    /// The <see cref="RectD"/> instance representing the outer bounds.
    /// </returns>
    /// <remarks>
    /// The method computes the minimum rectangle to enclose each element of the given graph.
    /// The containing elements are all nodes, edge bends, node labels and edge labels 
    /// regarding to the current settings.
    /// </remarks>
    /// <see cref="NodeLabelPlacement"/>
    /// <see cref="EdgeLabelPlacement"/>
    protected virtual RectD CalculateComponentBounds([NotNull] LayoutGraph graph)
    {
      return W3.LayoutGraphUtil.GetBounds(graph, graph.Nodes, graph.Edges, 
        ConsiderNodeLabels(), ConsiderEdgeLabels(), true);
    }

    internal bool ConsiderEdgeLabels()
    {
      return EdgeLabelPlacement == BasicEdgeLabelPlacement.Consider;
    }

    internal bool ConsiderNodeLabels()
    {
      return NodeLabelPlacement == BasicNodeLabelPlacement.Consider;
    }


    /// <summary>
    /// Determines whether edge labels are taken into account or not.
    /// </summary>
    /// <remarks>
    /// Affects the calculation of the bounding box for components.
    /// </remarks>
    public BasicEdgeLabelPlacement EdgeLabelPlacement
    {
      get { return edgelabelPlacement; }
      set { edgelabelPlacement = value; }
    }

    /// <summary>
    /// Determines whether node labels are taken into account or not.
    /// </summary>
    public BasicNodeLabelPlacement NodeLabelPlacement
    {
      get { return nodelabelPlacement; }
      set { nodelabelPlacement = value; }
    }

    private SizeD GetComponentSize(RectD bounds)
    {
      if (gridSpacing > 0)
      {
        // With a grid, each side is rounded up to whole cells, plus one extra cell, plus the
        // spacing. For example, width 100 with grid 10 and spacing 45 gives ceil(101 / 10) = 11,
        // then (11 + 1) * 10 = 120, then 120 + 45 = 165.
        return new SizeD(
          (ComponentSpacing + (Math.Ceiling((bounds.Width + 1) / gridSpacing) + 1) * gridSpacing),
          (ComponentSpacing + (Math.Ceiling((bounds.Height + 1) / gridSpacing) + 1) * gridSpacing));
      }
      else if (UseIntegerCoordinates())
      {
        // use integer sizes
        return new SizeD(Math.Ceiling(0.5 + bounds.Width + ComponentSpacing),
          Math.Ceiling(0.5 + bounds.Height + ComponentSpacing));
      }
      else
      {
        return new SizeD(bounds.Width + ComponentSpacing,
          bounds.Height + ComponentSpacing);
      }
    }

    private bool UseIntegerCoordinates()
    {
      switch (Style)
      {
        case ComponentArrangementStyle.MultiRows:
        case ComponentArrangementStyle.MultiRowsCompact:
        case ComponentArrangementStyle.MultiRowsWidthConstraint:
        case ComponentArrangementStyle.MultiRowsWidthConstraintCompact:
        case ComponentArrangementStyle.MultiRowsHeightConstraint:
        case ComponentArrangementStyle.MultiRowsHeightConstraintCompact:
        case ComponentArrangementStyle.MultiRowsTypeSeparated:
          return true;
        default:
          return false;
      }
    }

    // creates the boxes to arrange from the component bounds
    private static ArrangementBox[] CreateArrayRects(LayoutGraph componentGraph, SubgraphComponent[] ccs)
    {
      // create rects from component bounds
      ArrangementBox[] rects = new ArrangementBox[ccs.Length];
      IMapper<Node, object> nodeTypes = componentGraph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
      for (int i = 0; i < rects.Length; i++)
      {
        Object category = GetCommonNodeCategory(ccs[i].nodes, nodeTypes);
        rects[i] = new ArrangementBox(ccs[i].extendedBounds, category);
      }
      return rects;
    }

    /// <summary>
    /// Arranges the given components.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default behavior delegates the arranging to the <see cref="Style"/> setting.
    /// </para>
    /// <para>
    /// Afterwards each component is moved to its assigned location, aligned to the grid if a
    /// <see cref="GridSpacing"/> is set, and the whole graph is moved so that it does not
    /// have negative coordinates.
    /// </para>
    /// </remarks>
    /// <param name="graph">The graph to layout.</param>
    /// <param name="components">The components.</param>
    protected virtual void ArrangeComponents([NotNull] LayoutGraph graph, [NotNull] SubgraphComponent[] components)
    {
      bool typeSeparated = Style == ComponentArrangementStyle.MultiRowsTypeSeparated;
      ArrangementBox[] rects = CreateArrayRects(graph, components);
      switch (Style)
      {
        case ComponentArrangementStyle.PackedRectangle:
          CalculatePackedLayout(graph, components, false, true, FromSketchMode);
          break;
        case ComponentArrangementStyle.PackedCompactRectangle:
          CalculatePackedLayout(graph, components, false, false, FromSketchMode);
          break;
        case ComponentArrangementStyle.PackedCircle:
          CalculatePackedLayout(graph, components, true, true, FromSketchMode);
          break;
        case ComponentArrangementStyle.PackedCompactCircle:
          CalculatePackedLayout(graph, components, true, false, FromSketchMode);
          break;
        default: // be backward compatible => Rows
        case ComponentArrangementStyle.Rows:
          {
            Arrange(rects);
            break;
          }
        case ComponentArrangementStyle.MultiRows:
        case ComponentArrangementStyle.MultiRowsTypeSeparated:
          {
            BoxConstraintType constraintType = BoxConstraintType.None;
            Arrange(rects, false, constraintType, typeSeparated);
            break;
          }
        case ComponentArrangementStyle.MultiRowsCompact:
          {
            Arrange(rects, true, BoxConstraintType.None, typeSeparated);
            break;
          }
        case ComponentArrangementStyle.MultiRowsWidthConstraint:
          {
            BoxConstraintType constraintType = BoxConstraintType.WidthPlusMinusHeight;
            Arrange(rects, false, constraintType, typeSeparated);
            break;
          }
        case ComponentArrangementStyle.MultiRowsHeightConstraint:
          {
            BoxConstraintType constraintType = BoxConstraintType.HeightPlusMinusWidth;
            Arrange(rects, false, constraintType, typeSeparated);
            break;
          }
        case ComponentArrangementStyle.MultiRowsWidthConstraintCompact:
          {
            BoxConstraintType constraintType = BoxConstraintType.WidthPlusMinusHeight;
            Arrange(rects, true, constraintType, typeSeparated);
            break;
          }
        case ComponentArrangementStyle.MultiRowsHeightConstraintCompact:
          {
            BoxConstraintType constraintType = BoxConstraintType.HeightPlusMinusWidth;
            Arrange(rects, true, constraintType, typeSeparated);
            break;
          }
        case ComponentArrangementStyle.SingleRow:
          {
            CalculateRowColumnLayout(graph, components, rects, true, FromSketchMode);
            break;
          }
        case ComponentArrangementStyle.SingleColumn:
          {
            CalculateRowColumnLayout(graph, components, rects, false, FromSketchMode);
            break;
          }
        case ComponentArrangementStyle.KeepCenters:
          {
            foreach (SubgraphComponent scc in components)
            {
              ComputeCenterComponent(scc);
            }
            break;
          }
        case ComponentArrangementStyle.TryKeepCenters:
          {
            foreach (SubgraphComponent scc in components)
            {
              ComputeCenterComponent(scc);
            }

            // there can still be overlaps
            LayoutGraph ocg = new LayoutGraph();
            Node[] nodes = new Node[components.Length];
            for (int i = 0; i < components.Length; i++)
            {
              // Each component's extended box becomes a node in a scratch graph. Overlap removal
              // then moves these boxes, and the new positions are copied back.
              MutableRectangle rect = components[i].extendedBounds;
              nodes[i] = ocg.CreateNode(new RectD(rect.X, rect.Y, rect.Width, rect.Height));
            }

            RemoveOverlapsStage ors = new RemoveOverlapsStage();
            ors.OverlapRemovalPolicy = OverlapRemovalPolicy.Shuffle;
            // The spacing is already part of the extended bounds, so no additional distance is
            // required between boxes.
            ors.MinimumNodeDistance = 0.0;
            ors.HorizontalOverlapCriterion = HorizontalOverlapCriterion.LessMovement;

            ors.ApplyLayout(ocg);
            for (int i = 0; i < components.Length; i++)
            {
              MutableRectangle rect = components[i].extendedBounds;
              NodeLayout layout = nodes[i].Layout;
              rect.SetShape(layout.X, layout.Y, layout.Width, layout.Height);
            }

            break;
          }
      }

      // move the components to their assigned locations
      if (gridSpacing <= 0)
      {
        // translate without rounding if no grid is used
        foreach (SubgraphComponent component in components)
        {
          SetComponentLocation(graph, component,
                               new PointD(
                                 component.extendedBounds.X,
                                 component.extendedBounds.Y));
        }
      }
      else
      {
        foreach (SubgraphComponent component in components)
        {
          MutableRectangle tempRect = component.extendedBounds;
          RectD locCompRect = component.initialBounds;
          //snap the movement to the grid

          double diffx = Math.Floor((tempRect.X - locCompRect.X) / gridSpacing) * gridSpacing;
          double diffy = Math.Floor((tempRect.Y - locCompRect.Y) / gridSpacing) * gridSpacing;
          double newx = locCompRect.X + diffx;
          double newy = locCompRect.Y + diffy;

          //move component to appropriate location
          SetComponentLocation(graph, component, new PointD(newx, newy));
        }
      }

      AlignNodesToRightPosition(graph);
    }

    private void AlignNodesToRightPosition(LayoutGraph graph)
    {
      //align the graphs towards (0|0) to avoid negative coordinates
      //the graph is not supposed to be far away from the origin
      PointD translation = CalculateTranslationOffset(graph);
      if (!(translation.X == 0 && translation.Y == 0))
      {
        W3.LayoutGraphUtil.MoveNodes(graph, graph.Nodes, translation.X, translation.Y);
      }
    }

    private PointD CalculateTranslationOffset(LayoutGraph graph)
    {
      PointD translation;
      if (Style == ComponentArrangementStyle.None
          || Style == ComponentArrangementStyle.KeepCenters
          || Style == ComponentArrangementStyle.TryKeepCenters)
      {
        translation = new PointD(0, 0);
      }
      else
      {
        // The translation moves the top-left corner of the graph to the origin. Styles that keep
        // old positions skip this step, so their coordinates are not shifted.
        RectD bounds = graph.GetBounds(null, null, false, false, false);
        double dx = -bounds.X;
        double dy = -bounds.Y;

        //add spacing in case of grid spacing
        if (gridSpacing > 0)
        {
          dx = GetGridOffset(dx) * gridSpacing;
          dy = GetGridOffset(dy) * gridSpacing;
        }
        translation = new PointD(dx, dy);
      }

      return translation;
    }

    /// <summary>
    /// The offset is rounded up to whole grid steps. For example, d = -23 with grid 10
    /// gives -2, a shift of -20; d = 23 gives 3, a shift of 30. The move therefore always keeps
    /// grid alignment.
    /// </summary>
    private double GetGridOffset(double d)
    {
      if (d < 0)
      {
        return Math.Ceiling(d / gridSpacing);
      }
      return Math.Ceiling(d / gridSpacing);
    }

    // moves the extended bounds of the component so that the component keeps its center from before the layout
    private static void ComputeCenterComponent(SubgraphComponent comp)
    {
      double dx = comp.originalCenter.X - comp.layoutCenter.X;
      double dy = comp.originalCenter.Y - comp.layoutCenter.Y;

      MutableRectangle re = comp.extendedBounds;
      re.SetShape(re.X + dx, re.Y + dy, re.Width, re.Height);
    }

    private void Arrange(ArrangementBox[] rects)
    {
      // This is a single row arrangement guided by the preferred aspect ratio. For example, 400 ×
      // 400 gives ratio 1.
      W3.RectangleArrangement.oXtf(rects, null, prefWidth / prefHeight, W3.ArrangementAlignment.NXqG);
    }

    private void Arrange(ArrangementBox[] rects, bool compact, BoxConstraintType constraintCriterion,
                         bool typeSeparated)
    {
      W3.RectangleArrangement.VXtZ(rects, null, prefWidth, prefHeight, compact, (W3.nXcu) constraintCriterion,
        W3.ArrangementAlignment.NXqG, typeSeparated);
    }

    private void CalculateRowColumnLayout(LayoutGraph graph, SubgraphComponent[] components,
                                          ArrangementBox[] rects, bool setToRows, bool sketchModeEnabled)
    {
      int[] permutation = new int[rects.Length];
      // The largest cross extent is used to center each box across the row or column. For example,
      // heights 40 and 100 put the 40-high box at y = 30.
      double maxExtent = double.MinValue;

      for (int i = 0; i < permutation.Length; ++i)
      {
        permutation[i] = i;
        maxExtent = Math.Max(maxExtent, setToRows ? components[i].initialBounds.Height : components[i].initialBounds.Width);
      }

      // Both tie breakers are optional. Without sketch mode and without at least two node
      // categories, the components keep their index order.
      IMapper<object, int> value = GetNodeTypeOrderMap(graph, rects);
      if (sketchModeEnabled || value != null)
      {
        W3.ArrayHelper.Sort(permutation, new ShortHand(components, sketchModeEnabled, value, setToRows, rects));
      }

      double fillin = 0;
      foreach (int i in permutation)
      {
        MutableRectangle rect = rects[i].GetRectangle();
        if (setToRows)
        {
          // The boxes are placed one after another, starting at 0, without any extra gap. The
          // spacing is already contained in the extended bounds.
          rect.SetShape(fillin, (maxExtent - rect.Height) * 0.5, rect.Width, rect.Height);
          fillin += rect.Width;
        }
        else
        {
          rect.SetShape((maxExtent - rect.Width) * 0.5, fillin, rect.Width, rect.Height);
          fillin += rect.Height;
        }
      }
    }

    private IMapper<object, int> GetNodeTypeOrderMap(LayoutGraph graph, ArrangementBox[] rects)
    {
      // A rank is returned only when node types are registered and at least two categories occur.
      // Components of mixed type share the ColorNotFound category.
      if (graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey) == null) return null;
      List<object> colorList = new List<object>();
      IMapper<object, int> categoryFrequencyMap = Mappers.CreateMapper<object, int>();
      foreach (ArrangementBox r in rects)
      {
        object category = r.GetCategory();
        int frq = categoryFrequencyMap[category];
        if (frq == 0)
        {
          colorList.Add(category);
        }
        categoryFrequencyMap[category] = frq + 1;
      }
      if (colorList.Count < 2) return null;
      // order types by descending number of components of that type
      W3.CollectionUtils.Sort(colorList, (o1, o2) => -categoryFrequencyMap[o1].CompareTo(categoryFrequencyMap[o2]));
      IMapper<object, int> colorRank = Mappers.CreateMapper<object, int>();
      int rank = 1;
      foreach (object c in colorList)
      {
        colorRank[c] = rank++;
      }
      return colorRank;
    }

    /// <summary>
    /// Moves the given component to the given location.
    /// </summary>
    /// <param name="graph">The graph that contains the component.</param>
    /// <param name="component">The component to move.</param>
    /// <param name="location">The new location of the upper left corner of the initial bounds of the component.</param>
    protected virtual void SetComponentLocation([NotNull] LayoutGraph graph, [NotNull] SubgraphComponent component, PointD location)
    {
      RectD bounds = component.initialBounds;
      // One translation is applied to nodes, bends and registered edge labels, so the component
      // moves as a rigid unit. Node labels are expected to follow their nodes.
      double dx = -bounds.X + location.X;
      double dy = -bounds.Y + location.Y;
      foreach (Node node in component.nodes)
      {
        node.Layout.SetLocation(node.Layout.X + dx, node.Layout.Y + dy);
      }
      foreach (Edge edge in component.edges)
      {
        foreach (Bend bend in edge.Bends)
        {
          bend.X = bend.X + dx;
          bend.Y = bend.Y + dy;
        }
      }
      MoveEdgeLabelLayouts(graph, component, location);
    }

    // hides edges between nodes that have different component ids
    private void HideCrossGroupEdges(LayoutGraphHider hider, LayoutGraph graph, IMapper<Node, IComparable> compIdMapper)
    {
      foreach (Edge edge in graph.Edges)
      {
        // Edges with a null id on either end are never hidden here. They may join a grouped node
        // to an ungrouped one within one component.
        if (compIdMapper[edge.Source] != null && compIdMapper[edge.Target] != null
            && !compIdMapper[edge.Source].Equals(compIdMapper[edge.Target]))
        {
          hider.Hide(edge);
        }
      }
    }

    // hides edges that connect different components
    private void HideInterComponentEdges(LayoutGraphHider hider, LayoutGraph graph, IMapper<Node, int> compNumber)
    {
      foreach (Edge edge in graph.Edges)
      {
        // This runs after component numbering, so edges whose ends lie in different components are
        // hidden too. It also catches edges that touch ungrouped nodes.
        if (compNumber[edge.Source] != compNumber[edge.Target])
        {
          hider.Hide(edge);
        }
      }
    }

    // moves the registered edge label layouts of the component together with the component
    private void MoveEdgeLabelLayouts(LayoutGraph graph, SubgraphComponent component, PointD location)
    {
      IMapper<Edge, W3.EQJ[]> edgeLabelLayoutMap = graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
      if (edgeLabelLayoutMap != null)
      {
        RectD bounds = component.initialBounds;
        double dx = -bounds.X + location.X;
        double dy = -bounds.Y + location.Y;
        foreach (Edge edge in component.edges)
        {
          W3.EQJ[] labels = edgeLabelLayoutMap[edge];
          if (labels != null)
          {
            foreach (W3.EQJ label in labels)
            {
              label.mQv(label.VQt() + dx, label.iQk() + dy);
            }
          }
        }
      }
    }

    // compares components by their original center and secondarily by the rank of their type
    private sealed class ShortHand : IComparer<int>
    {
      private readonly SubgraphComponent[] ccs;
      private readonly bool sketchModeEnabled;
      private readonly IMapper<object, int> colorRankMap;
      private readonly bool setToRows;
      private readonly ArrangementBox[] rects;

      internal ShortHand(SubgraphComponent[] ccs, bool sketchModeEnabled, IMapper<object, int> colorRankMap, bool setToRows, ArrangementBox[] rects)
      {
        this.ccs = ccs;
        this.sketchModeEnabled = sketchModeEnabled;
        this.colorRankMap = colorRankMap;
        this.setToRows = setToRows;
        this.rects = rects;
      }

      /// <summary>
      /// In sketch mode components are ordered by their original center along the row or column
      /// axis. The category rank only breaks ties, or orders the components alone when sketch mode
      /// is off.
      /// </summary>
      public int Compare(int a, int b)
      {
        int cmp = 0;
        if (sketchModeEnabled)
        {
          double ca = setToRows ? ccs[a].originalCenter.X : ccs[a].originalCenter.Y;
          double cb = setToRows ? ccs[b].originalCenter.X : ccs[b].originalCenter.Y;

          cmp = ca.CompareTo(cb);
        }
        if (cmp != 0 || colorRankMap == null)
        {
          return cmp;
        }
        object c1 = rects[a].GetCategory();
        object c2 = rects[b].GetCategory();
        return colorRankMap[c1].CompareTo(colorRankMap[c2]);
      }
    }


    /// <summary>
    /// Gets/sets the grid spacing that the components are aligned to.
    /// </summary>
    /// <remarks>
    /// A value of 0 means that no grid is used.
    /// </remarks>
    public double GridSpacing
    {
      get { return gridSpacing; }
      set
      {
        // 0 disables the grid; a negative spacing is rejected.
        if (value < 0d)
          throw new ArgumentException("Negative grid spacing value: " + value);
        gridSpacing = value;
      }
    }

    /// <summary>
    /// Gets/sets the spacing to use between the components.
    /// The default is 45.
    /// </summary>
    public double ComponentSpacing
    {
      get { return componentSpacing; }
      set
      {
        if (value < 0)
          throw new ArgumentException("Negative component spacing: " + value);
        componentSpacing = value;
      }
    }


    /// <summary>
    /// Gets or sets whether the grouping information should be considered.
    /// </summary>
    /// <remarks>
    /// <para>
    /// With this property set to <c>true</c> the nodes of a group and the group node itself
    /// always belong to the same component.
    /// </para>
    /// <para>
    /// The default value is <c>true</c>.
    /// </para>
    /// </remarks>
    public bool ConsiderGrouping
    {
      get { return cgrouping; }
      set
      {
        cgrouping = value;
      }
    }

    /// <summary>
    /// Gets or sets the arrangement policy for the components.
    /// </summary>
    /// <remarks>
    /// <para>The default is <see cref="ComponentArrangementStyle.Rows"/>.</para>
    /// </remarks>
    public ComponentArrangementStyle Style
    {
      get { return arrangementStyle; }
      set { arrangementStyle = value; }
    }

    /// <summary>
    /// Gets or sets whether the layout should consider the initial node positions.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The sketch-mode describes if the arrangement of the connected components should consider
    /// their current positions. With style SingleRow the components are ordered by their horizontal
    /// positions, with style SingleColumn by their vertical positions.
    /// </para>
    /// <para>The default is <code>false</code>.</para>
    /// </remarks>
    public bool FromSketchMode
    {
      get { return fromSketchMode; }
      set { fromSketchMode = value; }
    }

    private CellMap FindFreeCell(LayoutGraph graph, List<Node> componentNodes, List<Edge> componentEdges, double gridSpacingx, double gridSpacingy, bool fillOutline)
    {
      // The bounds of the cell map are collected in longs, so that huge coordinates are caught by
      // the CellMap range check instead of wrapping around silently.
      long MINX = long.MaxValue, MAXX = long.MinValue, MINY = long.MaxValue, MAXY = long.MinValue;

      IMapper<Node, W3.EQJ[]> nodeLabelLayoutMap = graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
      IMapper<Edge, W3.EQJ[]> edgeLabelLayoutMap = graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);

      // With fillOutline the real component is replaced by a closed polygon through its skeleton
      // points, labels included. Only the cells this polygon covers, plus its filled interior,
      // count as occupied.
      if (fillOutline)
      {
        // incorporate label bounds to allocate enough space for them when using grid arrangement
        List<RectD> labelBounds = new List<RectD>();

        if (ConsiderNodeLabels())
        {
          foreach (var node in componentNodes)
          {
            CalculateLabelBounds(node, nodeLabelLayoutMap, labelBounds);
          }
        }

        if (ConsiderEdgeLabels())
        {
          foreach (Edge edge in componentEdges)
          {
            CalculateLabelBounds(edge, edgeLabelLayoutMap, labelBounds);
          }
        }

        IEnumerable<PointD> points = W3.LayoutGraphUtil.GetConvexHull(graph, componentNodes, componentEdges, labelBounds, true);

        // overwrite graph elements by components skeleton
        graph = new LayoutGraph();
        componentNodes = new List<Node>();
        componentEdges = new List<Edge>();

        foreach (PointD p in points)
        {
          componentNodes.Add(graph.CreateNode(new RectD(p.X, p.Y, 1, 1)));
          if (componentNodes.Count > 1)
          {
            componentEdges.Add(graph.CreateEdge(componentNodes.ElementAt(componentNodes.Count - 2), componentNodes.Last(), null, RelativePosition.After, null, RelativePosition.After));
          }
        }
        // Two points give just a single edge; three or more are closed into a ring. This lets
        // FillInterior find the enclosed area.
        if (componentNodes.Count > 2)
        {
          componentEdges.Add(graph.CreateEdge(componentNodes.Last(), componentNodes.First(), null, RelativePosition.After, null, RelativePosition.After));
        }
      }

      MutableRectangle tmpRect = new MutableRectangle(0, 0, 0, 0);
      List<RectD> pseudonodes = ConsiderNodeLabels() || ConsiderEdgeLabels() ? new List<RectD>(): null;
      double halfSpacing = ComponentSpacing * 0.5;
      foreach (Node n in componentNodes)
      {
        NodeLayout layout = n.Layout;
        InsetsD insets = LayoutGraphHelper.GetMargins(graph, n);
        // Each node is grown by its largest inset plus half the component spacing. Two components
        // packed next to each other therefore keep at least the full spacing between them.
        double allInsets = Math.Max(Math.Max(insets.Left, insets.Right), Math.Max(insets.Top, insets.Bottom)) + halfSpacing;
        tmpRect.SetShape(layout.X - allInsets, layout.Y - allInsets, layout.Width + allInsets * 2, layout.Height + allInsets * 2);
        MINX = Math.Min((long)Math.Floor(tmpRect.X / gridSpacingx), MINX);
        MINY = Math.Min((long)Math.Floor(tmpRect.Y / gridSpacingy), MINY);
        MAXX = Math.Max((long)Math.Floor((tmpRect.X + tmpRect.Width) / gridSpacingx), MAXX);
        MAXY = Math.Max((long)Math.Floor((tmpRect.Y + tmpRect.Height) / gridSpacingy), MAXY);

        if (ConsiderNodeLabels())
        {
          CalculateLabelBounds(n, nodeLabelLayoutMap, pseudonodes);
        }
      }
      foreach (Edge e in componentEdges)
      {
        foreach (PointD p in LayoutGraphHelper.GetPointsInclPorts(e))
        {
          MINX = Math.Min(MINX, (long)Math.Floor(p.X / gridSpacingx));
          MAXX = Math.Max(MAXX, (long)Math.Floor(p.X / gridSpacingx));
          MINY = Math.Min(MINY, (long)Math.Floor(p.Y / gridSpacingy));
          MAXY = Math.Max(MAXY, (long)Math.Floor(p.Y / gridSpacingy));
        }

        if (ConsiderEdgeLabels())
        {
          CalculateLabelBounds(e, edgeLabelLayoutMap, pseudonodes);
        }
      }

      if (pseudonodes != null && pseudonodes.Count > 0)
      {
        foreach (RectD tmp in pseudonodes)
        {
          tmpRect.SetShape(tmp.X - halfSpacing, tmp.Y - halfSpacing, tmp.Width + halfSpacing * 2, tmp.Height + halfSpacing * 2);
          MINX = Math.Min((long)Math.Floor(tmpRect.X / gridSpacingx), MINX);
          MINY = Math.Min((long)Math.Floor(tmpRect.Y / gridSpacingy), MINY);
          MAXX = Math.Max((long)Math.Floor((tmpRect.X + tmpRect.Width) / gridSpacingx), MAXX);
          MAXY = Math.Max((long)Math.Floor((tmpRect.Y + tmpRect.Height) / gridSpacingy), MAXY);
        }
      }
      //enlarge by two for safety
      MINX -= 2;
      MINY -= 2;
      MAXX += 2;
      MAXY += 2;

      CellMap fill = new CellMap(MINX, MINY, MAXX - MINX, MAXY - MINY);
      foreach (Node n in componentNodes)
      {
        NodeLayout layout = n.Layout;
        InsetsD insets = LayoutGraphHelper.GetMargins(graph, n);
        double allInsets = Math.Max(Math.Max(insets.Left, insets.Right), Math.Max(insets.Top, insets.Bottom)) + halfSpacing;
        tmpRect.SetShape(layout.X - allInsets, layout.Y - allInsets, layout.Width + allInsets * 2, layout.Height + allInsets * 2);

        // FillRectangle takes exclusive maxima, hence the + 1 added to the floored end cell.
        fill.FillRectangle((int)Math.Floor(tmpRect.X / gridSpacingx), (int)Math.Floor(tmpRect.Y / gridSpacingy),
            1 + (int)Math.Floor((tmpRect.X + tmpRect.Width) / gridSpacingx),
            1 + (int)Math.Floor((tmpRect.Y + tmpRect.Height) / gridSpacingy));
      }
      foreach (Edge e in componentEdges)
      {
        foreach (LineSegment line in LayoutGraphHelper.GetSegments(LayoutGraphHelper.GetPointsInclPorts(e)))
        {
          AddLinesGSTTO(fill, line.FirstEndPoint.X, line.FirstEndPoint.Y, line.SecondEndPoint.X, line.SecondEndPoint.Y,
              gridSpacingx, gridSpacingy);
        }
      }
      if (pseudonodes != null && pseudonodes.Count > 0)
      {
        foreach (RectD tmp in pseudonodes)
        {
          tmpRect.SetShape(tmp.X - halfSpacing, tmp.Y - halfSpacing, tmp.Width + halfSpacing * 2, tmp.Height + halfSpacing * 2);
          fill.FillRectangle((int)Math.Floor(tmpRect.X / gridSpacingx), (int)Math.Floor(tmpRect.Y / gridSpacingy), 1 + (int)Math.Floor((tmpRect.X + tmpRect.Width) / gridSpacingx), 1 + (int)Math.Floor((tmpRect.Y + tmpRect.Height) / gridSpacingy));
        }
      }

      if (fillOutline)
      {
        fill.FillInterior();
      }
      return fill;
    }

    private static void CalculateLabelBounds(Edge edge, IMapper<Edge, W3.EQJ[]> edgeLayoutMap, List<RectD> labelBounds)
    {
      // Once a label layout map is registered, it replaces the labels on the element, even for
      // elements that map to null.
      if (edgeLayoutMap != null)
      {
        AddLabelBoundsFromLabelLayout(edgeLayoutMap[edge], labelBounds);
        return;
      }
      foreach (var label in edge.Labels)
      {
        labelBounds.Add(label.Layout.GetBounds());
      }
    }

    private static void CalculateLabelBounds(Node node, IMapper<Node, W3.EQJ[]> nodeLayoutMap, List<RectD> labelBounds)
    {
      if (nodeLayoutMap != null)
      {
        AddLabelBoundsFromLabelLayout(nodeLayoutMap[node], labelBounds);
        return;
      }
      foreach (var label in node.Labels)
      {
        labelBounds.Add(label.Layout.GetBounds());
      }
    }

    private static void AddLabelBoundsFromLabelLayout(W3.EQJ[] paramList, List<RectD> labelBounds)
    {
      // A null entry means the element has no registered label layouts, and nothing is added.
      if (paramList == null) return;
      foreach (var label in paramList)
      {
        labelBounds.Add(new RectD(label.VQt(), label.iQk(), label.Width, label.Height));
      }
    }

    /// <summary>
    /// Includes cells specified by grid spacing into grid bounding box around line
    /// described by points (x1|y1) and (x2|y2)
    /// </summary>
    /// <param name="fill">the current free cell container</param>
    /// <param name="x1">x-coordinate of the first line point</param>
    /// <param name="y1">y-coordinate of the first line point</param>
    /// <param name="x2">x-coordinate of the second line point</param>
    /// <param name="y2">y-coordinate of the second line point</param>
    /// <param name="gsx">x-grid spacing</param>
    /// <param name="gsy">y-grid spacing</param>
    internal static void AddLinesGSTTO(CellMap fill, double x1, double y1, double x2, double y2, double gsx, double gsy)
    {
      double xdist = x2 - x1;
      double ydist = y2 - y1;
      //the smaller the spacing, the smaller the epsilons (not larger than 1e-5);
      double xeps = 0.1;
      // The epsilon below which a segment counts as vertical or horizontal shrinks with the size
      // of the grid spacing. For example, spacing 25 gives i = 26, 2: two divisions, so 0.001. The
      // cap then limits the epsilon to at most 1e-5.
      if (gsx > 1)
      {
        for (int i = 1 + (int)Math.Round(gsx); i > 0; i /= 10)
        {
          xeps /= 10;
        }
      }
      xeps = Math.Min(xeps, 0.00001);
      double yeps = 0.1;
      if (gsy > 1)
      {
        for (int i = 1 + (int)Math.Round(gsy); i > 0; i /= 10)
        {
          yeps /= 10;
        }
      }
      yeps = Math.Min(yeps, 0.00001);

      int fx = (int)Math.Floor(x1 / gsx);
      int fy = (int)Math.Floor(y1 / gsy);
      int tx = (int)Math.Floor(x2 / gsx);
      int ty = (int)Math.Floor(y2 / gsy);
      int diffx = tx - fx;
      int diffy = ty - fy;

      // Axis-parallel segments, or segments that stay in a single cell column or row, fill a
      // straight strip of cells.
      if (diffx == 0 || Math.Abs(xdist) < xeps)
      {
        fill.FillRectangle(fx, Math.Min(fy, ty), fx + 1, Math.Max(fy, ty) + 1);
      }
      else if (diffy == 0 || Math.Abs(ydist) < yeps)
      {
        fill.FillRectangle(Math.Min(fx, tx), fy, Math.Max(fx, tx) + 1, fy + 1);
      }
      else if (Math.Abs(xdist) > Math.Abs(ydist))
      {
        //more x contacts
        if (fx > tx)
        {
          // For a shallow segment, the walk goes one cell column at a time, from the left end to
          // the right end. In each column it marks the cells where the line enters and leaves. The
          // last column is then marked separately.
          double steigung = ydist / xdist;
          double prevy = y2;
          double nexty = (Math.Floor(x2 / gsx) + 1 - tx) * steigung + y2;
          double rasterschritt = gsx * steigung;
          for (int i = tx; i < fx; ++i)
          {
            int y1s = (int)Math.Floor(prevy / gsy);
            int y2s = (int)Math.Floor(nexty / gsy);
            fill.Set(i, y1s, true);
            if (y1s != y2s && i < fx)
              fill.Set(i, y2s, true);
            prevy = nexty;
            nexty += rasterschritt;
          }
          int lasty = (int)Math.Floor(prevy / gsy);
          fill.Set(fx, lasty, true);
          if (lasty != fy)
            fill.Set(fx, fy, true);
        }
        else
        {
          double steigung = ydist / xdist;
          double prevy = y1;
          double nexty = (Math.Floor(x1 / gsx) + 1 - fx) * steigung + y1;
          double rasterschritt = gsx * steigung;
          for (int i = fx; i < tx; ++i)
          {
            int y1s = (int)Math.Floor(prevy / gsy);
            int y2s = (int)Math.Floor(nexty / gsy);
            fill.Set(i, y1s, true);
            if (y1s != y2s)
              fill.Set(i, y2s, true);
            prevy = nexty;
            nexty += rasterschritt;
          }
          int lasty = (int)Math.Floor(prevy / gsy);
          fill.Set(tx, lasty, true);
          if (lasty != ty)
            fill.Set(tx, ty, true);
        }
      }
      else
      {
        //more y contacts
        if (fy > ty)
        {
          // For a steep segment, the walk goes row by row in the same way, with the roles of x and
          // y swapped.
          double steigung = xdist / ydist;
          double prevx = x2;
          double nextx = (Math.Floor(y2 / gsy) + 1 - ty) * steigung + x2;
          double rasterschritt = gsy * steigung;
          for (int i = ty; i < fy; ++i)
          {
            int y1s = (int)Math.Floor(prevx / gsx);
            int y2s = (int)Math.Floor(nextx / gsx);
            fill.Set(y1s, i, true);
            if (y1s != y2s)
              fill.Set(y2s, i, true);
            prevx = nextx;
            nextx += rasterschritt;
          }
          int lastx = (int)Math.Floor(prevx / gsx);
          fill.Set(lastx, fy, true);
          if (lastx != fx)
            fill.Set(fx, fy, true);
        }
        else
        {
          double steigung = xdist / ydist;
          double prevx = x1;
          double nextx = (Math.Floor(y1 / gsy) + 1 - fy) * steigung + x1;
          double rasterschritt = gsy * steigung;
          for (int i = fy; i < ty; ++i)
          {
            int y1s = (int)Math.Floor(prevx / gsx);
            int y2s = (int)Math.Floor(nextx / gsx);
            fill.Set(y1s, i, true);
            if (y1s != y2s)
              fill.Set(y2s, i, true);
            prevx = nextx;
            nextx += rasterschritt;
          }
          int lastx = (int)Math.Floor(prevx / gsx);
          fill.Set(lastx, ty, true);
          if (lastx != tx)
            fill.Set(tx, ty, true);
        }
      }
    }

    /// <summary>
    /// This is true when a value does not fit into an int. CellMap uses it to reject maps whose
    /// offset, size or cell count would overflow.
    /// </summary>
    internal static bool IsNotLittle(long value)
    {
      return value < int.MinValue || value > int.MaxValue;
    }

    /// <summary>
    /// Utilizes a packing algorithm for arranging connected components.
    /// </summary>
    /// <param name="graph">The graph to arrange.</param>
    /// <param name="components">All components of the graph.</param>
    /// <param name="circular">If <see langword="true" />, the components are placed in circles around the center.</param>
    /// <param name="fillOutline">If <see langword="true" />, the whole outline of each component is considered occupied.</param>
    /// <param name="sketchModeEnabled">If <see langword="true" /> consider previous coordinates of graph elements in merging process.</param>
    private void CalculatePackedLayout([NotNull] LayoutGraph graph, [NotNull] SubgraphComponent[] components, bool circular, bool fillOutline,
                                       bool sketchModeEnabled)
    {
      // Zero or one component needs no packing; the early return leaves it where the layout put
      // it.
      if (components.Length <= 1)
        return;

      double usedGridSpacingx;
      double usedGridSpacingy;
      if (GridSpacing > 0)
      {
        // Grid cells are never smaller than 10. A finer grid is scaled up by a whole factor, so
        // the cells stay aligned with the grid. For example, grid 3 gives factor 4 and cells of
        // 12.
        if (GridSpacing > 10)
        {
          usedGridSpacingx = GridSpacing;
          usedGridSpacingy = GridSpacing;
        }
        else
        {
          int factor = (int)Math.Ceiling(10 / GridSpacing);
          if (factor < 1) factor = 1;
          usedGridSpacingx = usedGridSpacingy = GridSpacing * factor;
        }
      }
      else
      {
        // Without a grid, the cell size is the component spacing, but at least 25.
        usedGridSpacingx = usedGridSpacingy = Math.Max(ComponentSpacing, 25);
      }

      // For large graphs the cell size grows so that the cell maps stay small. For example, a
      // total area of 4e8 with cells of 25 gives floor(20000 / 200 / 25) * 25 = 100.
      double minGridCellSize = Math.Floor(Math.Sqrt(CalculateComponentSizeSum(components)) / (200) / usedGridSpacingx) * usedGridSpacingx;
      usedGridSpacingx = usedGridSpacingy = Math.Max(usedGridSpacingx, minGridCellSize);


      FreeCellResult[] packInfo = new FreeCellResult[components.Length];

      // generate free cell container for each component
      for (int i = 0; i < components.Length; i++)
      {
        var component = components[i];
        packInfo[i] = new FreeCellResult()
                       {
                         Index = i,
                         FreeCell = FindFreeCell(graph, component.nodes, component.edges, usedGridSpacingx, usedGridSpacingy, fillOutline)
                       };

        packInfo[i].Size = packInfo[i].FreeCell.Cells.Cardinality();
      }

      // sort components by descending number of occupied cells
      W3.ArrayHelper.Sort(packInfo, (o1, o2) => o2.Size.CompareTo(o1.Size));

      CellMap positionMap = packInfo[0].FreeCell;
      int? xfill = null, yfill = null;
 

      for (int packid = 1; packid < packInfo.Length; packid++)
      {
        FreeCellResult result = packInfo[packid];

        int sketchX;
        int sketchY;
        double ratio = prefWidth / prefHeight;
        if (sketchModeEnabled)
        {
          RectD componentRect = components[result.Index].initialBounds;
          sketchX = (int)Math.Round((componentRect.X + componentRect.Width * 0.5) / usedGridSpacingx);
          sketchY = (int)Math.Round((componentRect.Y + componentRect.Height * 0.5) / usedGridSpacingy);
        }
        else
        {
          // Outside sketch mode the target is the center of the map packed so far. In sketch mode
          // it is the component's own old center in grid units.
          sketchX = positionMap.MinX + positionMap.Width / 2;
          sketchY = positionMap.MinY + positionMap.Height / 2;
          if (fillOutline)
          {
            // position next map relative to last xfill-yfill position to
            // avoid a staircase effect when packing several components
            CellMap addedMap = new CellMap(positionMap);
            CellMap lineMap = new CellMap(0, 0, 1, 1);
            lineMap.Cells.Set(0);
            lineMap.Place(addedMap, sketchX, sketchY, ratio, circular, xfill, yfill);
            xfill = lineMap.MinX;
            yfill = lineMap.MinY;
          }
        }

        result.FreeCell.Place(positionMap, sketchX, sketchY, ratio, circular, xfill, yfill);

        //Calculate translation
        var idx = result.Index;
        // The grid translation recorded during placement is converted back to coordinates and
        // applied to the component's initial bounds.
        PointD posHere = new PointD(
                    components[idx].initialBounds.X + (result.FreeCell.GetTranslateX() * usedGridSpacingx),
                    components[idx].initialBounds.Y + (result.FreeCell.GetTranslateY() * usedGridSpacingy)
                    );
        SetComponentLocation(graph, components[idx], posHere);
        // The cell map is dropped after its cells have been merged into the base map. This lets it
        // be freed early.
        result.FreeCell = null;

        if (!sketchModeEnabled && fillOutline)
        {
          AccumulateFillIn(positionMap, sketchX, sketchY, ratio, circular, ref xfill, ref yfill);
        }
      }
    }

    private static void AccumulateFillIn(CellMap map, int centerX, int centerY, double ratio, bool circular, ref int? xfill, ref int? yfill)
    {
      int mapCenterX = map.MinX + map.Width / 2;
      int mapCenterY = map.MinY + map.Height / 2;

      // If the center of the packed map has not moved, the fill point stays valid as it is.
      if (mapCenterX == centerX && mapCenterY == centerY)
      {
        return;
      }

      // For circles, the fill point is pushed outward along the direction of the map center at the
      // old fill distance. If the map center is already as far out as that, the fill point is
      // cleared and the next search starts at radius 0.
      if (circular)
      {
        int fillDx = xfill.Value - centerX;
        int fillDy = yfill.Value - centerY;
        double fillDistance = Math.Sqrt(fillDx * fillDx + fillDy * fillDy);
        int mapDx = mapCenterX - centerX;
        int mapDy = mapCenterY - centerY;
        double mapDistance = Math.Sqrt(mapDx * mapDx + mapDy * mapDy);
        if (mapDistance >= (int)fillDistance)
        {
          xfill = null;
          yfill = null;
          return;
        }
        double factor = fillDistance / mapDistance;
        xfill = centerX + (int)Math.Truncate(factor * mapDx);
        yfill = centerY + (int)Math.Truncate(factor * mapDy);
        return;
      }

      int xdiff = Math.Abs(xfill.Value - centerX);
      int ydiff = Math.Abs(yfill.Value - centerY);
      int mapXDiff = Math.Abs(mapCenterX - centerX);
      int mapYDiff = Math.Abs(mapCenterY - centerY);
      // Rectangular case: the fill point is kept on a rectangle whose sides follow the preferred
      // aspect ratio. If ydiff is 0 the quotient is infinite, so the second branch is taken.
      if ((double)xdiff / (double)ydiff <= ratio)
      {
        int diag = (int)(ydiff * ratio);
        if (mapXDiff >= diag || mapYDiff >= ydiff)
        {
          xfill = null;
          yfill = null;
          return;
        }
        xfill = mapCenterX + diag - mapXDiff;
        yfill = mapCenterY + ydiff - mapYDiff;
        return;
      }
      int diagY = (int)(xdiff / ratio);
      if (mapXDiff >= xdiff || mapYDiff >= diagY)
      {
        xfill = null;
        yfill = null;
        return;
      }
      xfill = mapCenterX + xdiff - mapXDiff;
      yfill = mapCenterY + diagY - mapYDiff;
    }

    private double CalculateComponentSizeSum(SubgraphComponent[] components)
    {
      double size = 0;
      foreach (SubgraphComponent c in components)
      {
        RectD bounds = c.initialBounds;
        size += bounds.Height * bounds.Width;
      }
      return size;
    }

    /// <summary>
    /// Provides a data key to retrieve the <see cref="ILayoutAlgorithm"/> for the nodes of the graph.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The algorithm found by querying the mapper with this key is used instead of <see cref="LayoutStageBase.CoreLayout"/>
    /// for a particular connected component of the whole input graph.
    /// </para>
    /// <para>
    /// The first node of a connected component that is mapped to an <see cref="ILayoutAlgorithm"/> determines
    /// the algorithm for this component.
    /// </para>
    /// </remarks>
    [NotNull]
    public static readonly NodeDataKey<ILayoutAlgorithm> ComponentLayoutDataKey = W3.LayoutDataKeys.ComponentLayoutComponentLayoutDataKey;

    /// <summary>
    /// Provides a data key for retrieving a mapper that identifies a node to belong to
    /// a node component.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The mapper must return a <b>component ID</b> object for each node. Nodes connected
    /// by edges and sharing the same <b>node component ID</b> will be considered part of one and the same
    /// component. Furthermore, the <b>component IDs</b> are used to sort the resulting components.
    /// </para>
    /// <para>
    /// Edges between nodes with different component IDs are routed by the <see cref="InterEdgeRouter"/>.
    /// </para>
    /// </remarks>
    [NotNull]
    public static readonly NodeDataKey<IComparable> ComponentIdDataKey = W3.LayoutDataKeys.ComponentLayoutComponentIdDataKey;

    /// <summary>
    /// Provides a data key for retrieving a mapper that indicates whether the
    /// node component that contains the associated node should be considered for re-layout.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A component is laid out if at least one of its nodes is mapped to <code>true</code>. Components without
    /// such a node are not laid out again by the core layout algorithm.
    /// </para>
    /// </remarks>
    [NotNull]
    public static readonly NodeDataKey<bool> AffectedComponentsDataKey = W3.LayoutDataKeys.ComponentLayoutAffectedComponentsDataKey;

    /// <summary>
    /// Represents a connected component of the graph.
    /// </summary>
    public sealed class SubgraphComponent
    {
      internal readonly List<Node> nodes;
      internal readonly List<Edge> edges;
      // the center of the component after the layout
      internal readonly MutablePoint layoutCenter;
      // the center of the component before the layout
      internal readonly MutablePoint originalCenter;

      /// <summary>
      /// The mutable rectangle representing the outer space this component should occupy at most.
      /// </summary>
      internal readonly MutableRectangle extendedBounds;

      /// <summary>
      /// The bounds determined in initial layout process before adding spacing.
      /// </summary>
      internal RectD initialBounds;

      /// <summary>
      /// The flag starts true, and ApplyLayoutImpl overwrites it. It remains true only if no
      /// affected-components mapper is registered.
      /// </summary>
      internal bool modificationFlag = true;

      /// <summary>
      /// Creates a new instance of <see cref="SubgraphComponent"/>.
      /// </summary>
      public SubgraphComponent()
      {
        nodes = new List<Node>();
        edges = new List<Edge>();
        layoutCenter = new MutablePoint();
        originalCenter = new MutablePoint();
        initialBounds = default(RectD);
        ExtendedBoundsInit(out extendedBounds);
      }

      private static void ExtendedBoundsInit(out MutableRectangle rectangle)
      {
        rectangle = new MutableRectangle();
      }

      /// <summary>
      /// The nodes of this component.
      /// </summary>
      [NotNull]
      public IEnumerable<Node> Nodes { get { return nodes; } }

      /// <summary>
      /// The edges of this component.
      /// </summary>
      [NotNull]
      public IEnumerable<Edge> Edges { get { return edges; } }
      
      /// <summary>
      /// The space component graph occupies.
      /// </summary>
      /// <see cref="ComponentSpacing"/>
      /// <seealso cref="CalculateComponentBounds"/>
      public RectD InitialBounds { get { return initialBounds; } }

      /// <summary>
      /// Gets the rectangle value for the space this component might occupy. It should be the actual minimum space of the component plus spacing.
      /// </summary>
      /// <seealso cref="InitialBounds"/>
      /// <seealso cref="ComponentSpacing"/>
      public RectD ExtendedBounds { get { return extendedBounds.ToRectD(); } }
    }

    /// <summary>
    /// CellMap is a row-major bit grid of cells that sits at a grid offset. Cell (x, y) has bit
    /// index (y - MinY) * Width + (x - MinX). TranslateX and TranslateY add up every move made
    /// since construction.
    /// </summary>
    internal sealed class CellMap 
    {
      internal int Width;
      internal int Height;
      internal int MinX;
      internal int MinY;
      internal int TranslateX;
      internal int TranslateY;
      internal BitSet Cells;

      internal CellMap(long x, long y, long width, long height)
      {
        // The product width * height is checked as well, because it sets the size of the bit set.
        // A negative product means the long multiplication has overflowed.
        if (ComponentLayout.IsNotLittle(x) || ComponentLayout.IsNotLittle(y) || ComponentLayout.IsNotLittle(width) || ComponentLayout.IsNotLittle(height)
            || ComponentLayout.IsNotLittle(width * height) || width * height < 0)
        {
          throw new ArgumentException("The specified component arrangement style of the component layout is not able to " + "handle the given input - the problem is likely caused by very large coordinate" + " and/or size values of the graph elements (node locations and sizes, edge " + "segment coordinates, label locations and sizes). Please check those values or " + "use another component arrangement style.");
        }
        Width = (int)width;
        Height = (int)height;
        MinX = (int)x;
        MinY = (int)y;
        TranslateX = 0;
        TranslateY = 0;
        Cells = new BitSet((int)(width * height));
      }

      internal CellMap(CellMap map)
      {
        Width = map.Width;
        Height = map.Height;
        MinX = map.MinX;
        MinY = map.MinY;
        TranslateX = map.TranslateX;
        TranslateY = map.TranslateY;
        Cells = (BitSet)map.Cells.Clone();
      }

      internal int GetTranslateX()
      {
        return TranslateX;
      }

      internal int GetTranslateY()
      {
        return TranslateY;
      }

      /// <summary>
      /// The maxima are exclusive. SetRow takes global x coordinates and passes them on as a
      /// half-open range.
      /// </summary>
      internal void FillRectangle(int minX, int minY, int maxX, int maxY)
      {
        for (int y = minY; y < maxY; y++)
        {
          SetRow(minX, maxX, y, true);
        }
      }

      // marks all cells that are enclosed by occupied cells both horizontally and vertically
      internal void FillInterior()
      {
        // For each row and column, the code records the first and last occupied cell. A cell lies
        // inside when it is between the extremes of both its row and its column.
        int[] rowMin = new int[Height];
        int[] rowMax = new int[Height];
        int[] columnMin = new int[Width];
        int[] columnMax = new int[Width];
        int row;
        for (row = 0; row < rowMin.Length; row++)
        {
          rowMin[row] = Width;
          rowMax[row] = -1;
        }
        int column;
        for (column = 0; column < columnMin.Length; column++)
        {
          columnMin[column] = Height;
          columnMax[column] = -1;
        }
        int index = Cells.NextSetBit(0);
        while (index >= 0)
        {
          int x = index % Width;
          int y = index / Width;
          rowMin[y] = Math.Min(rowMin[y], x);
          columnMin[x] = Math.Min(columnMin[x], y);
          rowMax[y] = Math.Max(rowMax[y], x);
          columnMax[x] = Math.Max(columnMax[x], y);
          index = Cells.NextSetBit(index + 1);
        }
        int rowOffset = 0;
        for (int y = 0; y < Height; y++)
        {
          for (int x = rowMin[y]; x < rowMax[y]; x++)
          {
            if ((columnMin[x] <= y) && (columnMax[x] >= y))
            {
              int end;
              for (end = x + 1; (columnMin[end] <= y) && (columnMax[end] >= y); end++)
              {
              }
              Cells.SetRange(rowOffset + x, rowOffset + end);
            }
          }
          rowOffset += Width;
        }
      }


      /// <summary>
      /// The map is first centered on the ideal cell. It is then searched outward, in circles or
      /// rectangles, until it overlaps nothing, and finally merged into the target.
      /// </summary>
      internal void Place(CellMap target, int idealx, int idealy, double ratio, bool circular, int? fillX = null, int? fillY = null)
      {
        int offsetx = MinX + Width / 2;
        int offsety = MinY + Height / 2;

        Translate(idealx - offsetx, idealy - offsety);

        if (circular)
        {
          // The search starts at the fill distance, so rings already known to be full are skipped.
          // The loop has no upper bound and ends only when a free ring position is found.
          for (int radius = GetStartRadius(idealx, fillX, idealy, fillY); !TryPlaceOnCircle(target, 0, 0, radius); ++radius)
          {
            // nothing to do here
          }
        }
        else
        {
          int rx = 0;
          int ry = 0;
          if (fillX.HasValue && fillY.HasValue)
          {
            rx = Math.Abs(idealx - fillX.Value);
            ry = Math.Abs(idealy - fillY.Value);
          }

          // With a start offset, the first ring is tried at the given distance without widening it
          // first.
          bool startOffset = (rx != 0) || (ry != 0);
          if (!startOffset && TryMove(target, rx, ry))
          {
            target.Merge(this);
            return;
          }
          bool placed = false;
          while (!placed)
          {
            // Of the two sides of the search rectangle, the one is widened that keeps the
            // rectangle closer to the preferred aspect ratio. For example, with ratio 1, rx = 2,
            // ry = 2: xgrad is 1.5 and ygrad is 1.5, so ry grows.
            double xgrad = (double)(rx + 1) / (double)ry / ratio;
            double ygrad = (double)rx / (double)(ry + 1) / ratio;
            if (xgrad < 1)
              xgrad = 1 / xgrad;
            if (ygrad < 1)
              ygrad = 1 / ygrad;

            if (xgrad < ygrad)
            {
              if (!startOffset)
              {
                ++rx;
              }
              else
              {
                startOffset = false;
              }
              placed = TryMove(target, -rx, 0) || TryMove(target, rx, 0);
              for (int i = 1; !placed && i <= ry; ++i)
              {
                placed = TryMove(target, -rx, -i) || TryMove(target, -rx, i) || TryMove(target, rx, -i) || TryMove(target, rx, i);
              }
            }
            else
            {
              if (!startOffset)
              {
                ++ry;
              }
              else
              {
                startOffset = false;
              }
              placed = TryMove(target, 0, -ry) || TryMove(target, 0, ry);
              for (int i = 1; !placed && i <= rx; ++i)
              {
                placed = TryMove(target, i, -ry) || TryMove(target, i, ry) || TryMove(target, -i, -ry) || TryMove(target, -i, ry);
              }
            }
          }
        }

        target.Merge(this);
      }

      // computes the distance from idealx,idealy to fillX,fillY
      private int GetStartRadius(int idealx, int? fillX, int idealy, int? fillY)
      {
        if (!fillX.HasValue || !fillY.HasValue)
        {
          return 0;
        }
        int deltax = fillX.Value - idealx;
        int deltay = fillY.Value - idealy;
        return (int)Math.Floor(Math.Sqrt(deltax * deltax + deltay * deltay));
      }

      // tries the positions on a circle around (x|y) using the midpoint circle algorithm
      internal bool TryPlaceOnCircle(CellMap target, int x, int y, int radius)
      {
        // Radius 0 tests only the center cell. This also keeps the midpoint loop from trying the
        // same cell eight times.
        if (radius == 0)
        {
          return TryMove(target, x, y);
        }

        int a = radius;
        int b = 0;
        int radiusSquared = radius * radius;
        int error = radiusSquared;
        while (a >= b)
        {
          if (TryMove(target, x + a, y + b))
          {
            return true;
          }
          if (TryMove(target, x + a, y - b))
          {
            return true;
          }
          if (TryMove(target, x - a, y + b))
          {
            return true;
          }
          if (TryMove(target, x - a, y - b))
          {
            return true;
          }
          if (TryMove(target, x + b, y + a))
          {
            return true;
          }
          if (TryMove(target, x + b, y - a))
          {
            return true;
          }
          if (TryMove(target, x - b, y + a))
          {
            return true;
          }
          if (TryMove(target, x - b, y - a))
          {
            return true;
          }
          // This is the midpoint circle step. It walks one octant, and the eight mirrored moves
          // cover the full circle.
          if (error < radiusSquared)
          {
            error += 1 + 2 * b;
            b++;
          }
          else
          {
            error += 2 - 2 * a + 2 * b;
            a--;
            b++;
          }
        }
        return false;
      }

      /// <summary>
      /// TryMove shifts the map tentatively and undoes the shift when it overlaps. Only a
      /// successful move is added to the translation.
      /// </summary>
      private bool TryMove(CellMap target, int x, int y)
      {
        MinX += x;
        MinY += y;
        if (!Intersects(target))
        {
          TranslateX += x;
          TranslateY += y;
          return true;
        }
        MinX -= x;
        MinY -= y;
        return false;
      }

      public void Set(int x, int y, bool b)
      {
        if (x < MinX || x >= MinX + Width || y < MinY || y >= MinY + Height)
        {
          throw new IndexOutOfRangeException();
        }
        int i = ((y - MinY) * Width + x - MinX);
        if (b)
        {
          Cells.Set(i);
        }
        else
        {
          Cells.Clear(i);
        }
      }

      public void SetRow(int fromX, int toX, int y, bool b)
      {
        if (fromX < MinX || toX >= MinX + Width || y < MinY || y >= MinY + Height)
        {
          throw new IndexOutOfRangeException();
        }
        int i = ((y - MinY) * Width + fromX - MinX);
        int j = ((y - MinY) * Width + toX - MinX);
        if (b)
        {
          Cells.SetRange(i, j);
        }
        else
        {
          Cells.ClearRange(i, j);
        }
      }

      public void Translate(int dx, int dy)
      {
        MinX += dx;
        MinY += dy;
        TranslateX += dx;
        TranslateY += dy;
      }

      /// <summary>
      /// The target grows first when the other map reaches beyond it. The cells are then copied by
      /// their global coordinates, so the two maps may have different widths.
      /// </summary>
      public void Merge(CellMap other)
      {
        if (other.MinX < MinX || other.MinX >= MinX + Width ||
            other.MinY < MinY || other.MinY >= MinY + Height ||
            other.MinX + other.Width > MinX + Width ||
            other.MinY + other.Height > MinY + Height)
        {
          Resize(Math.Min(other.MinX, MinX), Math.Min(other.MinY, MinY),
              Math.Max(other.MinX + other.Width, MinX + Width),
              Math.Max(other.MinY + other.Height, MinY + Height));
        }

        int j1 = other.Cells.NextSetBit(0);
        while (j1 >= 0)
        {
          int x1 = (j1 % other.Width) + other.MinX;
          int y1 = (j1 / other.Width) + other.MinY;

          int j2 = (x1 - MinX) + (y1 - MinY) * Width;
          Cells.Set(j2);

          j1 = other.Cells.NextSetBit(j1 + 1);
        }
      }

      /// <summary>
      /// Every set bit is moved to its global coordinate in the new frame. The new bounds must
      /// contain all old cells.
      /// </summary>
      internal void Resize(int newminx, int newminy, int newmaxx, int newmaxy)
      {
        int newwidth = newmaxx - newminx;
        BitSet newCells = new BitSet(newwidth * (newmaxy - newminy));
        int i = Cells.NextSetBit(0);
        while (i >= 0)
        {
          int x = (i % Width) + MinX;
          int y = (i / Width) + MinY;
          int j = (x - newminx) + (y - newminy) * newwidth;
          newCells.Set(j);
          i = Cells.NextSetBit(i + 1);
        }
        Cells = newCells;
        MinX = newminx;
        MinY = newminy;
        Width = newwidth;
        Height = newmaxy - newminy;
      }

      /// <summary>
      /// After the bounding boxes are checked, the occupied cells of both maps are walked in their
      /// common range, always advancing the one that is behind.
      /// </summary>
      public bool Intersects(CellMap other)
      {
        if (other.MinX >= MinX + Width || other.MinY >= MinY + Height ||
            other.MinX + other.Width <= MinX || other.MinY + other.Height <= MinY)
        {
          return false;
        }
        CellMap a = this;
        CellMap b = other;
        int minX = Math.Max(a.MinX, b.MinX);
        int maxX = Math.Min(a.MinX + a.Width, b.MinX + b.Width);
        int minY = Math.Max(a.MinY, b.MinY);
        int maxY = Math.Max(a.MinY + a.Height, b.MinY + b.Height);

        if (minX < maxX && minY < maxY)
        {
          int i1 = a.NextCellInRange(minX, minY, minX, minY, maxX, maxY);
          int j1 = b.NextCellInRange(minX, minY, minX, minY, maxX, maxY);
          while (i1 >= 0 && j1 >= 0)
          {
            int x1 = (i1 % a.Width) + a.MinX;
            int x2 = (j1 % b.Width) + b.MinX;
            int y1 = (i1 / a.Width) + a.MinY;
            int y2 = (j1 / b.Width) + b.MinY;
            if (y1 == y2)
            {
              if (x1 == x2)
              {
                return true;
              }
              if (x1 < x2)
              {
                i1 = a.NextCellInRange(x2, y2, minX, minY, maxX, maxY);
              }
              else
              {
                j1 = b.NextCellInRange(x1, y1, minX, minY, maxX, maxY);
              }
            }
            else if (y1 < y2)
            {
              i1 = a.NextCellInRange(x2, y2, minX, minY, maxX, maxY);
            }
            else
            {
              j1 = b.NextCellInRange(x1, y1, minX, minY, maxX, maxY);
            }
          }
          return false;
        }
        return false;
      }

      internal static int FindNextCell(CellMap map, int x, int y, int minX, int minY, int maxX, int maxY)
      {
        int i = x - map.MinX + (y - map.MinY) * map.Width;
        minX -= map.MinX;
        maxX -= map.MinX;
        minY -= map.MinY;
        maxY -= map.MinY;
        bool b = (i >= 0) && (i % map.Width >= minX) && (i % map.Width < maxX) && (i / map.Width >= minY) && (i / map.Width < maxY);
        do
        {
          if (!b)
          {
            if (i % map.Width < minX)
            {
              i += minX - i % map.Width;
            }
            else
            {
              i += map.Width - i % map.Width;
            }
          }
          i = map.Cells.NextSetBit(i);
          if (i < 0)
          {
            return -1;
          }
          b = (i % map.Width >= minX) && (i % map.Width < maxX) && (i / map.Width >= minY) && (i / map.Width < maxY);
        } while (!b);
        return i;
      }

      /// <summary>
      /// This returns the next set bit, in row-major order, that lies inside the given window and
      /// starts at (x, y). When no such bit exists, it returns -1. The window maxima are exclusive.
      /// </summary>
      public int NextCellInRange(int x, int y, int minX, int minY, int maxX, int maxY)
      {
        int i = x - MinX + (y - MinY) * Width;
        minX -= MinX;
        maxX -= MinX;
        minY -= MinY;
        maxY -= MinY;
        bool b = (i >= 0) && (i % Width >= minX) && (i % Width < maxX) && (i / Width >= minY) && (i / Width < maxY);
        do
        {
          if (!b)
          {
            if (i % Width < minX)
            {
              i += minX - i % Width;
            }
            else
            {
              i += Width - i % Width;
            }
          }
          i = Cells.NextSetBit(i);
          if (i < 0)
          {
            return -1;
          }
          b = (i % Width >= minX) && (i % Width < maxX) && (i / Width >= minY) && (i / Width < maxY);
        } while (!b);
        return i;
      }

      /// <summary>
      /// This prints one line per row, with '#' for occupied cells and '.' for free ones. The rows
      /// are preceded by the grid offset.
      /// </summary>
      public override string ToString()
      {
        StringBuilder stringBuilder = new StringBuilder(Width * Height + Height + 1);
        int i = 0;
        for (int j = 0; j < Height; j++)
        {
          for (int k = 0; k < Width; k++)
          {
            if (Cells.Get(i))
            {
              stringBuilder.Append('#');
            }
            else
            {
              stringBuilder.Append('.');
            }
            i++;
          }
          stringBuilder.Append('\n');
        }
        return "x: " + MinX + " y: " + MinY + "\n" + stringBuilder;
      }
    }

    internal sealed class FreeCellResult
    {
      internal int Index; // component index
      internal CellMap FreeCell;
      internal int Size;
    }
  }
}
